/*
 * Runs off-screen CEF browsers through Xilium.CefGlue, with all state held in static fields.
 * WindowlessInit creates the shared app, settings and session table and starts the runtime.
 * NewSession adds BrowserSession objects keyed by their Identifier, and the per-session methods
 * look up the handle and forward input, navigation and clipboard calls, doing nothing for an
 * unknown handle. Because the message loop is not multi-threaded, the host must keep calling Step
 * for CEF to do work. Most methods read the session table directly, so they need WindowlessInit to
 * have run and Shutdown not yet.
 */
using System;
using System.Collections.Generic;


using Xilium.CefGlue;
using SolbeTec.Core;
using SmartAssembly.Attributes;

namespace SolbeTec.Core.Utils
{
    /// <summary>
    /// Every member is static, so the process holds one runtime and one set of sessions.
    /// </summary>
    public class CefWrapper
    {
        /// <summary>
        /// Its Throw is called right after CefRuntime.Initialize returns; a null field is skipped.
        /// </summary>
        public static WeakEvent<Action> OnInitialised;
        /// <summary>
        /// Its Throw is called after the settings are built and just before CefRuntime.Initialize.
        /// </summary>
        public static WeakEvent<Action> OnInitialising;


        #region External functions exposed
        /// <summary>
        /// False here and read only in WindowlessInit, where true turns on verbose logging to
        /// cef.log.
        /// </summary>
        static bool s_enableLogging = false;
        static CefMainArgs mainArgs;
        static DemoCefApp cefApp;
        /// <summary>
        /// Keyed by BrowserSession.Identifier; null before WindowlessInit and again after Shutdown.
        /// </summary>
        static Dictionary<int, BrowserSession> sessions;
        static CefSettings cefSettings;


        /// <summary>
        /// The args, app and session table are created before ExecuteProcess. A return of -1 means
        /// this is the browser process, so settings are built and the runtime is started. Any other
        /// value skips initialisation but still leaves the session table in place.
        /// </summary>
        public static void WindowlessInit(string program_folder, bool remoteDebugging = false)
        {
            mainArgs = new CefMainArgs(new string[0]);

 
            cefApp = new DemoCefApp();

            sessions = new Dictionary<int, BrowserSession>();

     

            if (CefRuntime.ExecuteProcess(mainArgs, cefApp, IntPtr.Zero) == -1)
            {

                // With windowless rendering on and MultiThreadedMessageLoop false, CEF work
                // happens only when Step calls DoMessageLoopWork. Subprocesses start from
                // cefclient.exe with the sandbox off.
                cefSettings = new CefSettings
                {
              

                    BrowserSubprocessPath = "cefclient.exe",

                    SingleProcess = false,
                    WindowlessRenderingEnabled = true,
                    MultiThreadedMessageLoop = false,
                
                CommandLineArgsDisabled=false,
                    NoSandbox=true

                };

                if (remoteDebugging)
                {
                    // Opens DevTools remote debugging on port 7979.
                    cefSettings.RemoteDebuggingPort = 7979;
                }

                if (s_enableLogging)
                {
                    cefSettings.LogSeverity = CefLogSeverity.Verbose;
                    cefSettings.LogFile = "cef.log";
                }

                // On macOS the Windows subprocess name is replaced by the helper executable's path
                // inside the app bundle.
                if (CefRuntime.Platform == CefRuntimePlatform.MacOSX)
                {
                    cefSettings.BrowserSubprocessPath = "../Frameworks/cefclient Helper.app/Contents/MacOS/cefclient Helper";
                }

                // Only CefRuntimeException is caught, and it is logged rather than returned, so
                // the caller gets no signal that initialisation failed. Other exceptions,
                // including any from the event handlers, propagate.
                try
                {
                    if (OnInitialising != null)
                        OnInitialising.Throw();

                    CefRuntime.Initialize(mainArgs, cefSettings, cefApp, IntPtr.Zero);

                    if (OnInitialised != null)
                        OnInitialised.Throw();

                }
                catch (CefRuntimeException e)
                {
                    Log.WriteLine(eLog.PluginDev, "Error: CefRuntimeException: {0}", e.Message);
                }
            }
        }

        /// <summary>
        /// The keys are copied to a list before the loop because CloseSession removes entries,
        /// which would break enumeration over the dictionary itself. Sessions are disposed before
        /// CefRuntime.Shutdown. The method returns 0.0 in every case.
        /// </summary>
        public static double Shutdown()
        {
            // Dispose all sessions
            List<int> sessionHandles = new List<int>(sessions.Keys);
            foreach (int sessionHandle in sessionHandles)
            {
                CloseSession(sessionHandle);
            }

            mainArgs = null;
            cefApp = null;
            // Once this is null, CloseSession and GetURL return early; the other session methods
            // need WindowlessInit to run again first.
            sessions = null;
            cefSettings = null;

           
            CefRuntime.Shutdown();

            return 0.0;
        }

        /// <summary>
        /// Creates a new Browser session
        /// </summary>
        public static int NewSession(int _width, int _height)
        {
            BrowserSession session = new BrowserSession(_width, _height);
            int identifier = session.Identifier;
            // Dictionary.Add throws ArgumentException if a session with the same Identifier is
            // already stored.
            sessions.Add(identifier, session);
            return identifier;
        }


        /// <summary>
        /// Closes Existing Browser Session
        /// </summary>
        public static void CloseSession(int _sessionHandle)
        {
            // This early return lets CloseSession run before WindowlessInit or after Shutdown, as
            // Shutdown itself relies on.
            if (sessions == null)
            {
                return;
            }

            BrowserSession session;
            if (sessions.TryGetValue(_sessionHandle, out session))
            {
                session.Dispose();
                sessions.Remove(_sessionHandle);
            }
        }

        public static void SetURL(int _sessionHandle, string url)
        {
            BrowserSession session;
            if (sessions.TryGetValue(_sessionHandle, out session))
            {
                session.SetURL(url);
            }
        }

        public static void ExecuteJavaScript(int _sessionHandle, string _code, string _url, int _startLine)
        {
            BrowserSession session;
            if (sessions.TryGetValue(_sessionHandle, out session))
            {

                session.ExecuteJavaScript(_code, _url, _startLine);
            }
        }

        public static void Resize(int _sessionHandle, int _width, int _height)
        {
            BrowserSession session;
            if (sessions.TryGetValue(_sessionHandle, out session))
            {
                session.Resize(_width, _height);
            }
        }

        public static void Zoom(int _sessionHandle, double _scale)
        {
            BrowserSession session;
            if (sessions.TryGetValue(_sessionHandle, out session))
            {
                session.Zoom(_scale);
            }
        }


        /// <summary>
        /// Runs one pass of CEF's message loop. Paints and callbacks for every session happen only
        /// inside these calls.
        /// </summary>
        public static void Step()
        {
            CefRuntime.DoMessageLoopWork();
        }

        /// <summary>
        /// Returns an empty string when there is no session table, the handle is unknown, or the
        /// session reports a null URL.
        /// </summary>
        public static string GetURL(int _sessionHandle)
        {
            string url = "";

            BrowserSession session;
            if (sessions != null)
            {
                if (sessions.TryGetValue(_sessionHandle, out session))
                {
                    url = session.GetURL();
                }
            }
            return url ?? string.Empty;
        }

        /// <summary>
        /// Copies in the session's focused frame. Like CutText and PasteText, it returns -1 whether
        /// or not the handle exists.
        /// </summary>
        public static int CopyText(int _sessionHandle)
        {
            int result = -1;

            BrowserSession session;
            if (sessions.TryGetValue(_sessionHandle, out session))
            {
                session.browser.GetFocusedFrame().Copy();
            }

            return result;
        }

        public static int CutText(int _sessionHandle)
        {
            int result = -1;

            BrowserSession session;
            if (sessions.TryGetValue(_sessionHandle, out session))
            {
                session.browser.GetFocusedFrame().Cut();
            }

            return result;
        }

        public static int PasteText(int _sessionHandle)
        {
            int result = -1;

            BrowserSession session;
            if (sessions.TryGetValue(_sessionHandle, out session))
            {
                session.browser.GetFocusedFrame().Paste();
            }

            return result;
        }

        /// <summary>
        /// Returns -1 for an unknown handle; otherwise it passes on the value from session.Back.
        /// </summary>
        public static int NavigateBack(int _sessionHandle)
        {
            int canBack = -1;

            BrowserSession session;
            if (sessions.TryGetValue(_sessionHandle, out session))
            {
                canBack = session.Back();
            }
            return canBack;
        }

        public static int NavigateForward(int _sessionHandle)
        {
            int canForward = -1;

            BrowserSession session;
            if (sessions.TryGetValue(_sessionHandle, out session))
            {
                canForward = session.Forward();
            }
            return canForward;
        }

        public static void FocusChanged(int _sessionHandle, bool _focus)
        {
            BrowserSession session;
            if (sessions.TryGetValue(_sessionHandle, out session))
            {
                session.FocusChanged(_focus);
            }
        }

        /// <summary>
        /// Shares MouseButtonEvent with MouseUpEvent. False marks a press and true a release, and a
        /// release always sends a click count of 1.
        /// </summary>
        public static void MouseDownEvent(int _sessionHandle, float x, float y, uint _buttonFlags, int clickCount = 1)
        {
            BrowserSession session;
            if (sessions.TryGetValue(_sessionHandle, out session))
            {
                session.MouseButtonEvent(x, y, _buttonFlags, false, clickCount);
            }
        }

        public static void MouseUpEvent(int _sessionHandle, float x, float y, uint _buttonFlags)
        {
            BrowserSession session;
            if (sessions.TryGetValue(_sessionHandle, out session))
            {
                session.MouseButtonEvent(x, y, _buttonFlags, true, 1);
            }
        }

        public static void MouseMoveEvent(int _sessionHandle, float x, float y, uint _buttonFlags)
        {
            BrowserSession session;
            if (sessions.TryGetValue(_sessionHandle, out session))
            {
                session.MouseMoveEvent(x, y, _buttonFlags);
            }
        }

        public static void MouseWheelEvent(int _sessionHandle, float x, float y)
        {
            BrowserSession session;
            if (sessions.TryGetValue(_sessionHandle, out session))
            {
                session.MouseWheelEvent(x, y);
            }
        }

        public static void KeyboardEvent(int _sessionHandle, int _windowsKeyCode, int _nativeKeyCode, bool _systemKey, uint _flags)
        {
            BrowserSession session;
            if (sessions.TryGetValue(_sessionHandle, out session))
            {
                session.KeyboardEvent(_windowsKeyCode, _nativeKeyCode, _systemKey, _flags);
            }
        }

        /// <summary>
        /// An unknown handle yields a default CefRectangle with every field zero.
        /// </summary>
        public static CefRectangle GetViewRect(int _sessionHandle)
        {
            BrowserSession session;
            if (sessions.TryGetValue(_sessionHandle, out session))
            {
                return session.Rect;
            }
            else
            {
                return new CefRectangle();
            }
        }

        public static void RegisterSchema(string _schemaName, string _domainName)
        {
            // Each call registers a new DemoCefSchemeHandlerFactory for this scheme and domain
            // pair.
            CefRuntime.RegisterSchemeHandlerFactory(_schemaName, _domainName, new DemoCefApp.DemoCefSchemeHandlerFactory());
        }

        #endregion

        #region External callback registration methods

        /// <summary>
        /// Each registration method overwrites a static field of DemoCefApp. Only the last delegate
        /// given per event is kept, and it is shared by all sessions.
        /// </summary>
        public static void OnPaint(OnPaintCallback _del)
        {
            DemoCefApp.s_onPaintCallback = _del;
        }


        public static void OnCursorChange(OnCursorChangeCallback _del)
        {
            DemoCefApp.s_onCursorChangeCallback = _del;
        }

        public static void OnLoadingChange(OnLoadingCallback _del)
        {
            DemoCefApp.s_onLoadingCallback = _del;
        }

        public static void OnLoadStart(OnLoadStartCallback _del)
        {
            DemoCefApp.s_onLoadStartCallback = _del;
        }

        public static void OnLoadError(OnLoadErrorCallback _del)
        {
            DemoCefApp.s_onLoadErrorCallback = _del;
        }

        public static void OnShowPopup(OnShowPopupCallback _del)
        {
            DemoCefApp.s_onShowPopupCallback = _del;
        }

        public static void OnTooltipChange(OnTooltipChangeCallback _del)
        {
            DemoCefApp.s_onTooltipChangeCallback = _del;
        }

        public static void OnBeforePopup(OnBeforePopupCallback _del)
        {
            DemoCefApp.s_onBeforePopupCallback = _del;
        }

        /// <summary>
        /// Both request delegates are replaced together, even if one argument is null.
        /// </summary>
        public static void RegisterRequestCallbacks(OnCanProcessRequest _onCanProcessRequest, OnProcessRequest _onProcessRequest)
        {
            DemoCefApp.s_CanProcessRequestDelegate = _onCanProcessRequest;
            DemoCefApp.s_ProcessRequestDelegate = _onProcessRequest;
        }


        #endregion
    }



}
