/*
 * Hosts a windowless CEF browser session inside a GUI gadget. Each WebView creates a native
 * session through CefWrapper and records it in a static SessionMap keyed by session handle, so the
 * static callbacks the native side invokes (paint, cursor, loading, errors, popups, tooltips and
 * requests) can find their instance. Painted frames are copied into a byte buffer and uploaded to
 * a texture that RenderEvent draws. Mouse and keyboard input is converted to gadget-local
 * coordinates and flag bits, then forwarded to the session. CEF is started by the first session
 * created, pumped by Tick and closed by Shutdown, and a per-instance lock guards the cursor and
 * loading state shared between callbacks and mouse enter/leave.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Xml;
using System.Runtime.InteropServices;
using Core.CoreOS.FileAPI;
using static SolbeTec.IDE;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI.Styles;
using SolbeTec.GUI.Layout;
using Xilium.CefGlue;
using Core.CoreOS.Input;
using SolbeTec.Plugins;

namespace SolbeTec.GUI.Gadgets
{
	/// <summary>
	/// A gadget whose content is the offscreen rendering of one CEF session, identified by
	/// SessionHandle.
	/// </summary>
	public class WebView : GUIBase, IGadget
	{
		#region Properties

		/// <summary>
		/// The setter compares with Equals and only navigates on a change, so assigning the current
		/// value does nothing.
		/// </summary>
		[CSS("url","website to open the view onto",eCSSMode.Style)]
		public string Url
		{
			get { return m_url; }
			set
			{
				if (value.Equals(m_url) == false)
					SetUrl(value);
			}
		}
		
		/// <summary>
		/// The URL is stored before the check, so Url reflects it even when CEF is not initialised,
		/// in which case no navigation is sent.
		/// </summary>
		public void SetUrl(string _url)
		{
			m_url = _url;
			if (CefInitialised == true)
				CefWrapper.SetURL(SessionHandle, m_url);
		}
		
		/// <summary>
		/// Also stores a localisation key that LoadErrorCallback uses to replace a failed page with
		/// a message; an empty key leaves load errors to CEF.
		/// </summary>
		public void SetUrl(string _url, string _errorString)
		{
			m_url = _url;
			m_errorString = _errorString;
			if (CefInitialised == true)
				CefWrapper.SetURL(SessionHandle, m_url);
		}
		
		/// <summary>
		/// Forwards script to the session; calls made before CEF is initialised are dropped.
		/// </summary>
		public void ExecuteJavaScript(string _code, string _url, int _startLine)
		{
			if (CefInitialised == true)
				CefWrapper.ExecuteJavaScript(SessionHandle, _code, _url, _startLine);
		}
		
		/// <summary>
		/// Queries the native session on each read, whereas Url returns the last value set through
		/// SetUrl.
		/// </summary>
		public string CurrentUrl
		{
			get { return CefWrapper.GetURL(SessionHandle); }
		}
		
        internal TextureRef Texture { get; set; }

	    /// <summary>
	    /// On macOS the handle is an Objective-C object. The setter sends release to the old one
	    /// and retain to the new one, so the stored handle stays alive while held, and assigning
	    /// IntPtr.Zero (as Destroy does) drops the reference.
	    /// </summary>
	    private IntPtr NativeCursor
	    {
	        get
	        {
                return m_nativeCursor;
	        }
            set
	        {
                if (OperatingSystem.IsMacOS())
                {
                    if (NativeCursor != IntPtr.Zero)
                        objc_msgSend(NativeCursor, sel_registerName("release"));
                    if (value != IntPtr.Zero)
                        objc_msgSend(value, sel_registerName("retain"));
                }

                m_nativeCursor = value;
	        }
	    }
		
		private TextureRef PopupTexture { get; set; }
		
		/// <summary>
		/// Hiding disposes the popup texture and drops its pixel buffer, so the next popup paint in
		/// OnPaint allocates both again at that popup's size.
		/// </summary>
		private bool ShowPopup
		{
			get { return m_bShowPopup; }
			set
			{
				if (value == false)
				{
					if (PopupTexture != null)
					{
						PopupTexture.Dispose();
						PopupTexture = null;
					}

					PopupImageData = null;
				}
				
				m_bShowPopup = value;
			}
		}
		
		/// <summary>
		/// Attaches or detaches NavigationMenu only when the value changes, so NavigationMenu must
		/// exist before this setter runs; SetupNavigationMenu creates it and then sets this to
		/// true.
		/// </summary>
		[CSS("rightclick_attached","Should the context menu be attached",eCSSMode.Style)]
		public bool RightClickAttached
		{
			get { return m_bRightClickAttached; }
			set
			{
				if (value != m_bRightClickAttached)
				{
					if (value == false)
					{
						NavigationMenu.DetachFromGadget(this);
					}
					else
					{
						NavigationMenu.AttachToGadget(this, true);
					}

					m_bRightClickAttached = value;
				}
			}
		}

		#endregion

		#region Interface methods
		#pragma warning disable 649
        /// <summary>
        /// Objective-C runtime imports used only by the NativeCursor setter, and only when running
        /// on macOS.
        /// </summary>
        [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "sel_registerName")]
        public extern static IntPtr sel_registerName(string name);


        [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
        private extern static void objc_msgSend(IntPtr receiver, IntPtr selector);
        #pragma warning restore 649

        /// <summary>
        /// Starts windowless CEF from the application base directory and registers every native
        /// callback. Each delegate is stored in a static field before being handed to CefWrapper,
        /// which keeps it reachable for the garbage collector while native code holds it. An
        /// SEHException or DllNotFoundException returns false with its message in _error; other
        /// exceptions propagate to the caller.
        /// </summary>
        internal static bool InitialiseCef(out string _error)
        {
            _error = string.Empty;
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;

            try
            {
                CefWrapper.WindowlessInit(baseDirectory);
				OnPaintDelegate = OnPaint;
				OnCursorChangeDelegate = OnCursorChange;
				OnLoadingDelegate = LoadingChangeCallback;
				OnLoadErrorDelegate = LoadErrorCallback;
				OnLoadStartDelegate = LoadStartCallback;
				OnCanProcessRequestDelegate = OnCanProcessRequest;
				OnProcessRequestDelegate = OnProcessRequest;
				OnShowPopupDelegate = OnShowPopup;
				OnTooltipChangeDelegate = OnTooltipChange;
				OnBeforePopupDelegate = OnBeforePopup;
				CefWrapper.OnPaint(OnPaintDelegate);
				CefWrapper.OnCursorChange(OnCursorChangeDelegate);
				CefWrapper.OnLoadingChange(OnLoadingDelegate);
				CefWrapper.OnLoadError(OnLoadErrorDelegate);
				CefWrapper.OnLoadStart(OnLoadStartDelegate);
				CefWrapper.OnShowPopup(OnShowPopupDelegate);
				CefWrapper.OnTooltipChange(OnTooltipChangeDelegate);
				CefWrapper.OnBeforePopup(OnBeforePopupDelegate);
				CefWrapper.RegisterRequestCallbacks(OnCanProcessRequestDelegate, OnProcessRequestDelegate);
				// Set only after all callbacks are registered, so a failed start leaves the flag
				// false and the next CreateSession tries again.
				CefInitialised = true;
				// Only macOS routes CEF file dialog requests to OnCefFileDialog.
				if (OperatingSystem.IsMacOS())
					DemoCefApp.s_onFileDialog = OnCefFileDialog;
			}
			catch (System.Runtime.InteropServices.SEHException se)
			{
				_error = se.Message;
				Console.WriteLine("ERROR: Unable to load Cef '" + se.Message + "'");
				return false;
			}
			catch (DllNotFoundException de)
			{
				_error = de.Message;
				Console.WriteLine("ERROR: Unable to load Cef '" + de.Message + "'");
				return false;
			}

			return true;
		}

		/// <summary>
		/// When an error key is set, the failed frame is replaced with a small HTML page holding
		/// the localised message. The page is loaded under errorUrl, so it appears in place of the
		/// page that failed.
		/// </summary>
		void LoadErrorCallback(CefFrame frame, CefErrorCode errorcode, string errorText, string errorUrl)
		{
			if (string.IsNullOrEmpty(m_errorString) == false)
			{
				string errorHtml = 
				"<HTML><STYLE TYPE=\"text/css\">\r\nbody {\r\n    background: #222;\r\n    margin: 0;\r\n    font-size: 16px;\r\n    color: #777;\r\n}\r\nbody * {\r\n    margin: 0;\r\n    padding: 0;\r\n    font-family: helvetica, sans-serif;\r\n}\r\nh1,h2 {\r\n\tcolor: #1a8\r\n}\r\np {\r\n    margin: 0 0 1em;\r\n    font-size: 14px;\r\n}\r\n</STYLE><BODY><H1>Error</H1><P>" + 
				Language.GetString(m_errorString) + 
				"</P></BODY></HEAD>";
				
				frame.LoadString(errorHtml, errorUrl);
			}
		}
		
		/// <summary>
		/// Static entry point for the native load-error callback: it looks up the instance by
		/// session key, ignores unknown sessions, and runs the instance handler under m_asyncLock.
		/// </summary>
		static void LoadErrorCallback(int _sessionKey, CefFrame frame, CefErrorCode errorcode, string errorText, string errorUrl)
		{
			WebView w = null;

			if (SessionMap.TryGetValue(_sessionKey, out w) == false)
				return;

			lock (w.m_asyncLock)
			{
				w.LoadErrorCallback(frame, errorcode, errorText, errorUrl);
			}
		}

		/// <summary>
		/// Shows the application's open-file dialog for a CEF request, with single selection,
		/// starting in defaultFilePath. The selection is passed back as a one-element array, and a
		/// failure calls _onerror with no details.
		/// </summary>
		private static void OnCefFileDialog(string title, string defaultFilePath, string[] acceptFilters, int selectedAcceptFilter, Action<string[]> _oncomplete, Action _onerror)
		{
			IOpenFileDialog dialog = SolbeTec.FileAPI.FileSystem.OpenFileDialog();
			dialog.MultiSelect = false;
			dialog.InitialDirectory = defaultFilePath;
			foreach (var acceptFilter in acceptFilters)
			{
				// Each filter is expected as "a/b". A filter without '/' is used as both parts.
				var filter = acceptFilter.Split('/');
				// For example, "image/png" adds the pair ("image", "png"), and "txt" adds ("txt",
				// "txt").
				dialog.Filters.Add(new Tuple<string,string>(filter[0], filter.Length > 1 ? filter[1] : filter[0]));
			}
			// The result is cast with 'as string', so a non-string result reaches _oncomplete as
			// an array holding null.
			dialog.ShowDialog((object _result, object _userData) => { if (_oncomplete != null) _oncomplete(new string[]{_result as string}); },
			                  (FileError _result, string _message, object _userData) =>   { if (_onerror != null) _onerror(); });
		}

        /// <summary>
        /// Steps the CEF message loop once per call, and does nothing before initialisation.
        /// </summary>
        internal static void Tick()
        {
			if (CefInitialised == true)
				CefWrapper.Step();
        }

        /// <summary>
        /// Clears the flag so Tick, SetUrl and ExecuteJavaScript stop calling into CEF; a later
        /// CreateSession would start it again.
        /// </summary>
        internal static void Shutdown()
        {
			if (CefInitialised == true)
			{
                CefWrapper.Shutdown();
				CefInitialised = false;
			}
        }

		#endregion
		#region Members

		/// <summary>
		/// Checked by ReloadPage, so it gates both the Reload menu entry and F5.
		/// </summary>
		[CSS("allow_reload","whether or not to allow page reload option",eCSSMode.Style)]
		public bool AllowReload = true;
		
		/// <summary>
		/// Stays -1 until CreateSession succeeds. It is the key into all three static maps and is
		/// passed to every CefWrapper call.
		/// </summary>
		private int SessionHandle = -1;

		private string m_url = string.Empty;
		/// <summary>
		/// A key passed to Language.GetString, not display text.
		/// </summary>
		private string m_errorString = string.Empty;
		/// <summary>
		/// Guards m_pageLoading, m_bContainsMouse and both cursor ids, which native callbacks and
		/// mouse enter/leave events both change.
		/// </summary>
		private object m_asyncLock = new object();
		
		/// <summary>
		/// Ids returned by WindowManager.PushCursor, or InvalidCursorId when nothing is pushed. The
		/// loading id is the busy pointer shown while a page loads under the mouse, and the native
		/// id is the cursor CEF last asked for.
		/// </summary>
		private int m_loadingCursorID = -1;
		private IntPtr m_nativeCursor = System.IntPtr.Zero;
		private int m_nativeCursorID = -1;

		#endregion
		#region Construction

		private const string BusyPointer = "PointerBusy";
		private const int InvalidCursorId = -1;

		/// <summary>
		/// Shared by every WebView: CEF is started once for the process, not once per gadget.
		/// </summary>
		internal static bool CefInitialised = false;
		/// <summary>
		/// Native callbacks carry only a session handle, and this map resolves it to its gadget.
		/// Entries are added in CreateSession and removed in DestroyedEvent, so callbacks for
		/// closed sessions are ignored.
		/// </summary>
		private static Dictionary<int, WebView> SessionMap = new Dictionary<int, WebView>();
		/// <summary>
		/// The default can-process and process delegates for each session, set by
		/// RegisterRequestProcess.
		/// </summary>
		private static Dictionary<int, KeyValuePair<CanProcessRequest, ProcessRequest> > RequestProcessMap = new Dictionary<int, KeyValuePair<CanProcessRequest, ProcessRequest> >();
		/// <summary>
		/// Maps a scheme name to its handlers, one per session; the scheme itself is registered
		/// with CEF only when the name is first added.
		/// </summary>
		private static Dictionary<string, Dictionary<int, ProcessRequest> > CustomSchemas = new Dictionary<string, Dictionary<int, ProcessRequest> >();

        private static OnPaintCallback OnPaintDelegate;
        private static OnCursorChangeCallback OnCursorChangeDelegate;
		private static OnLoadingCallback OnLoadingDelegate;
		private static OnLoadStartCallback OnLoadStartDelegate;
		private static OnCanProcessRequest OnCanProcessRequestDelegate;
		private static OnProcessRequest OnProcessRequestDelegate;
		private static OnShowPopupCallback OnShowPopupDelegate;
		private static OnTooltipChangeCallback OnTooltipChangeDelegate;
		private static OnBeforePopupCallback OnBeforePopupDelegate;
		private static OnLoadErrorCallback OnLoadErrorDelegate;

		private bool ZoomInitialised;
		public WeakEvent<LoadingChangeDelegate> OnLoadingChange;
		public WeakEvent<ReloadDelegate> OnReload;
		/// <summary>
		/// The first subscriber result decides OnBeforePopup's return value and is cast to bool.
		/// </summary>
		public WeakEvent<Func<string, bool> > OnBeforeWindowSpawn;
		/// <summary>
		/// Static because it is raised from the constructor when session creation fails, before a
		/// caller could subscribe to the instance.
		/// </summary>
		public static WeakEvent<InitErrorDelegate> OnInitError;

		public delegate void InitErrorDelegate(string _reason);
		#endregion
		#region Private Methods

		/// <summary>
		/// A CPU copy of the last main-view frame at 4 bytes per pixel, kept so a resize can carry
		/// old pixels into the new texture.
		/// </summary>
		private byte[] ImageData;
		private byte[] PopupImageData;
		/// <summary>
		/// The popup position reported by the last popup paint, used as an offset from the content
		/// origin when drawing.
		/// </summary>
		private irect m_popupRect;

		private ContextMenu NavigationMenu;
		private MenuEntry ForwardMenuEntry;
		private MenuEntry BackMenuEntry;
		
		/// <summary>
		/// Records a left button down that was forwarded, so MouseUpEvent only sends an up that CEF
		/// saw a matching down for.
		/// </summary>
		private eMouseButtons MouseState = eMouseButtons.None;
		/// <summary>
		/// Modifiers from the last key down, read by GetKeyboardFlags; cleared on key up and on
		/// focus loss.
		/// </summary>
		private KeyModifiers KeyModifiers = KeyModifiers.None;
		
		private bool m_pageLoading;

		/// <summary>
		/// If session creation fails, no input or render handlers are hooked, so the gadget draws
		/// nothing and ignores input, and OnInitError is raised when it has subscribers.
		/// </summary>
		public WebView() : base("webView")
		{
			ImageData = null;


			// subscribe
			OnLayoutUpdate += new LayoutCallback(OnLayoutUpdated);
			// Runs before CreateSession. The menu delegates read SessionHandle when invoked, so
			// they use the handle assigned afterwards.
			SetupNavigationMenu();

			// link up to a session
			string error = string.Empty;
			if (CreateSession(out error) == true)
				HookEvents();
			else if (OnInitError != null)
				OnInitError.Throw("Failed to initialise WebView: " + error);
			
			OverridesFlowKey = true;
		}

        /// <summary>
        /// Starts CEF if this is the first session. The new session opens at 1024x768 until
        /// OnLayoutUpdated resizes it to the content area; Dictionary.Add throws ArgumentException
        /// if the handle is already mapped.
        /// </summary>
        private bool CreateSession(out string _err)
        {
            _err = string.Empty;
            if (CefInitialised == false && InitialiseCef(out _err) == false)
                return false;

            SessionHandle = CefWrapper.NewSession(1024, 768);
            SessionMap.Add(SessionHandle, this);
            return true;
        }

		/// <summary>
		/// Hooked only once a session exists, because every handler forwards to SessionHandle.
		/// </summary>
		private void HookEvents()
		{
			OnRender += new RenderCallback(RenderEvent);
			OnMouseLeftDoubleClick.DoEveryTime(MouseDoubleClick);
			OnMouseDown += new MouseCallback(MouseDownEvent);
			OnMouseUp += new MouseCallback(MouseUpEvent);
			OnMouseMove += new MouseCallback(MouseMoveEvent);
			OnMouseWheel += new MouseWheelCallback(MouseWheelEvent);

			OnEnter += new MouseCallback(EnterEvent);
			OnLeave += new MouseCallback(LeaveEvent);

			OnFocus += new FocusCallback(FocusEvent);
			OnKeyDown += new KeyDownCallback(KeyDownEvent);
			OnKeyUp.DoEveryTime(KeyUpEvent);
			OnKeyPressed.DoEveryTime(KeyPressedEvent);

			OnDestroyed += new DestroyedCallback(DestroyedEvent);
		}

		// called on destruction of the attached window control
		public override void Destroy()
		{
		    // Assigning zero releases the retained macOS cursor; session and texture cleanup
		    // happen in DestroyedEvent.
		    NativeCursor = IntPtr.Zero;
		    if (NavigationMenu != null)
                NavigationMenu.Destroy();
			base.Destroy();
		}

		/// <summary>
		/// Back and Forward start inactive, and LoadingChangeCallback switches them on from CEF's
		/// history state.
		/// </summary>
		private void SetupNavigationMenu()
		{
			NavigationMenu = new ContextMenu();
			BackMenuEntry = NavigationMenu.AddLocalisedEntry("Navigation_Back", delegate()
			{
				SolbeTec.Core.Utils.CefWrapper.NavigateBack(SessionHandle);
			});
			ForwardMenuEntry = NavigationMenu.AddLocalisedEntry("Navigation_Forward", delegate()
			{
				SolbeTec.Core.Utils.CefWrapper.NavigateForward(SessionHandle);
			});
			
			// reload option 
			NavigationMenu.AddLocalisedEntry("Navigation_Reload", ReloadPage);
			BackMenuEntry.Active = false;
			ForwardMenuEntry.Active = false;
			
			RightClickAttached = true;		
		}
		
		/// <summary>
		/// Removes the entries from the menu, but LoadingChangeCallback still sets Active on the
		/// entry objects.
		/// </summary>
		public void RemoveNavigationOptions()
		{
		    NavigationMenu.RemoveEntry(BackMenuEntry);
		    NavigationMenu.RemoveEntry(ForwardMenuEntry);
		}

		public void GoBack()
		{
			CefWrapper.NavigateBack(SessionHandle);
		}
		
		public void GoForward()
		{
			CefWrapper.NavigateForward(SessionHandle);
		}

		/// <summary>
		/// Reloads by navigating to the URL the session reports, which also replaces m_url.
		/// OnReload gets CurrentUrl as read again after SetUrl.
		/// </summary>
		public void ReloadPage()
		{
			if (AllowReload == true)
			{
				SetUrl(CurrentUrl);

				if (OnReload != null)
					OnReload.Throw(CurrentUrl);
			}
		}

		/// <summary>
		/// Keeps the offscreen texture and pixel buffer matched to the content area. It skips
		/// updates that did not change layout, updates before CEF is running, and updates while the
		/// parent window closes. After a size change the overlapping pixels are kept, so the old
		/// image shows until CEF repaints at the new size.
		/// </summary>
		private void OnLayoutUpdated(bool _updated, rect _contentArea, rect _clipArea)
		{	
			if (_updated == false) return;
			if (CefInitialised == false) return;
			Window window = GetParentWindow();
			if (window != null && window.Closing == true)
				return;

			// create the offscreen texture
			if (Texture == null)
			{
				int w = (int)_contentArea.w;
				int h = (int)_contentArea.h;
				// The buffer size is width times height times 4; for example, 800x600 gives
				// 1,920,000 bytes.
				ImageData = new byte[w * h * 4];
				Texture = TextureManager.CreateEmpty(new ImageRef(w, h, false));
				Texture.GetActualTexture().ClearRegion(new irect(0, 0, Texture.width, Texture.height), new Colour("#00000000"));
				CefWrapper.Resize(SessionHandle, w, h);
			}
			// recreate the offscreen texture based on new size
			else if ((_contentArea.w != Texture.width) || (_contentArea.h != Texture.height))
			{
				int oldWidth = Texture.width;
				int oldHeight = Texture.height;
				if (Texture != null)	
					Texture.Dispose();
					
				int newWidth = (int)_contentArea.w;
				int newHeight = (int)_contentArea.h;
				byte[] newImage = new byte[newWidth * newHeight * 4];
				Texture = TextureManager.CreateEmpty(new ImageRef(newWidth, newHeight, false));
				Texture.GetActualTexture().ClearRegion(new irect(0, 0, Texture.width, Texture.height), new Colour("#00000000"));
				
				// With equal widths the rows are laid out identically, so one copy covers the
				// smaller height. For example, 800x600 to 800x400 copies 800*400*4 = 1,280,000
				// bytes.
				if (oldWidth == newWidth)
				{
					int copyS = oldHeight < newHeight ? oldHeight : newHeight;
					Array.Copy(ImageData, newImage, oldWidth * copyS * 4);
				}
				else
				{
					// With different widths each row is copied separately, using each buffer's own
					// stride. For example, 800x600 to 640x600 copies 600 rows of 2560 bytes,
					// reading from y*3200 and writing to y*2560.
					int copyS = oldWidth < newWidth ? oldWidth : newWidth;
					int yC = oldHeight < newHeight ? oldHeight : newHeight;
					for (int y = 0; y < yC; ++y)
					{
						Array.Copy(ImageData, y * oldWidth * 4, newImage, y * newWidth * 4, copyS * 4);
					}
				}

				Texture.GetActualTexture().UpdateRegion(0, new irect(0, 0, newWidth, newHeight), newImage);

				ImageData = newImage;

				// CEF is resized only after the texture and buffer exist, so its next OnPaint
				// finds storage of the new size.
				CefWrapper.Resize(SessionHandle, newWidth, newHeight);
			}
		}

		/// <summary>
		/// Native paint callback. It ignores unknown sessions and any paint that arrives before the
		/// first layout has made a texture. A non-null _popup routes the frame to the popup
		/// texture, and a null one routes it to the main view. In both cases w*h*4 bytes are copied
		/// from the native buffer, uploaded, and a render is requested.
		/// </summary>
		static void OnPaint(int _sessionHandle, IntPtr buffer, int w, int h, irect _popup)
		{
			WebView webView = null;
			if (SessionMap.TryGetValue(_sessionHandle, out webView) == false) return;

            if(webView.Texture == null)
                return;

			lock(webView.Texture)
			{
				int bytecount = w * h * 4;
				if (_popup != null)
				{
					// The popup storage is rebuilt whenever the size changes; a 200x100 popup, for
					// example, needs 80,000 bytes.
					if (webView.PopupTexture == null || webView.PopupTexture.width != w || webView.PopupTexture.height != h)
					{
						webView.PopupImageData = new byte[bytecount];
						if (webView.PopupTexture != null)
							webView.PopupTexture.Dispose();
							
						webView.PopupTexture = TextureManager.CreateEmpty(new ImageRef(w, h, false));
						webView.PopupImageData = new byte[bytecount];
					}

					// copy from the native buffer (w, h are rect that's invalidated so you don't need to copy everything each time)
					System.Runtime.InteropServices.Marshal.Copy(buffer, webView.PopupImageData, 0, bytecount);
					webView.m_popupRect = _popup;
					webView.PopupTexture.GetActualTexture().UpdateRegion(0, new irect(0, 0, w, h), webView.PopupImageData);
					webView.RequireRender = true;
				}
				else
				{
					// A frame whose size differs from the buffer rebuilds both texture and buffer
					// at the painted size. For example, a 1024x768 paint into a 1,920,000-byte
					// buffer needs 3,145,728 bytes.
					if (webView.ImageData.Length != bytecount && _popup == null)
					{
						// dimension change and texture recreate needed
						webView.Texture.Dispose();
						webView.Texture = TextureManager.CreateEmpty(new ImageRef(w, h, false));
						webView.ImageData = new byte[bytecount];
					}

					// copy from the native buffer (w, h are rect that's invalidated so you don't need to copy everything each time)
					System.Runtime.InteropServices.Marshal.Copy(buffer, webView.ImageData, 0, bytecount);
					webView.Texture.GetActualTexture().UpdateRegion(0, new irect(0, 0, w, h), webView.ImageData);
					webView.RequireRender = true;
				}
			}
		}

		/// <summary>
		/// Always stores the handle, so EnterEvent can push it later. While the mouse is inside,
		/// the pushed native cursor is removed, and the new one is pushed only when no busy cursor
		/// is active, so the busy pointer keeps precedence during loads.
		/// </summary>
		public static void OnCursorChange(int _sessionHandle, IntPtr _hcursor, CefCursorType _type)
		{
			WebView w = null;
			if (SessionMap.TryGetValue(_sessionHandle, out w) == false) return;

			lock (w.m_asyncLock)
			{
                w.NativeCursor = _hcursor;

				if ((w.SysFlags & eSystemFlags.MouseIn) != 0)
				{
					if (w.m_nativeCursorID != InvalidCursorId)
						WindowManager.RemoveCursor(w.m_nativeCursorID);
					
					if (w.m_loadingCursorID == InvalidCursorId)
						w.m_nativeCursorID = WindowManager.PushCursor(_hcursor, "webViewCursor");
				}
			}
		}
		
		/// <summary>
		/// Applies the layout's DPI pixel-to-screen factor as the zoom at the start of every load.
		/// </summary>
		private static void LoadStartCallback(int _sessionHandle)
		{
			WebView w = null;
			if (SessionMap.TryGetValue(_sessionHandle, out w) == false) return;
		
			w.ZoomInitialised = true;
			CefWrapper.Zoom(_sessionHandle, GUILayout.DPIPixelToScreenConversion);
		}

		/// <summary>
		/// Records the loading state, enables Back and Forward from CEF's history, and swaps
		/// cursors while the mouse is inside. A load start replaces the native cursor with the busy
		/// pointer; a load end removes the busy pointer and pushes the stored native cursor again
		/// if there is one. OnLoadingChange is raised while the lock is still held.
		/// </summary>
		private static void LoadingChangeCallback(int _sessionHandle, bool _loading, bool _canGoBack, bool _canGoForward)
		{
			WebView w = null;
			if (SessionMap.TryGetValue(_sessionHandle, out w) == false) return;

			lock (w.m_asyncLock)
			{
				w.m_pageLoading = _loading;
				w.BackMenuEntry.Active = _canGoBack;
				w.ForwardMenuEntry.Active = _canGoForward;

				if (w.m_bContainsMouse == true)
				{
					if (_loading == true)
					{
						if (w.m_loadingCursorID == InvalidCursorId)
						{
							if (w.m_nativeCursorID != InvalidCursorId)
							{
								WindowManager.RemoveCursor(w.m_nativeCursorID);
								w.m_nativeCursorID = InvalidCursorId;
							}

							w.m_loadingCursorID = WindowManager.PushCursor(BusyPointer, global::Core.CoreOS.Graphics.MouseCursor.Hand);
						}
					}
					else
					{
						if (w.m_loadingCursorID != InvalidCursorId)
						{
							WindowManager.RemoveCursor(w.m_loadingCursorID);
							w.m_loadingCursorID = InvalidCursorId;

							if (w.NativeCursor != IntPtr.Zero)
								w.m_nativeCursorID = WindowManager.PushCursor(w.NativeCursor, "webViewCursor");
						}
					}
				}
				
				if (w.OnLoadingChange != null)
					w.OnLoadingChange.Throw(_loading, _canGoBack, _canGoForward);
			}
		}
		
		private void DestroyedEvent(GUIBase _gadget)
		{
			// Pops any pushed cursors first, so none stay on the window manager's stack once the
			// gadget is gone.
			LeaveEvent(0, 0, eMouseButtons.None);

			if (Texture != null)
			{
				Texture.Dispose();			
				Texture = null;
			}

			if (PopupTexture != null)
			{
				PopupTexture.Dispose();
				PopupTexture = null;
			}
			
			// The maps are cleared before the session closes, so callbacks still in flight for
			// this handle find nothing. Custom schemes remain registered with CEF and lose only
			// this session's handler.
			SessionMap.Remove(SessionHandle);
			RequestProcessMap.Remove(SessionHandle);
			CefWrapper.CloseSession(SessionHandle);

			foreach (var schema in CustomSchemas)
			{
				if (schema.Value.ContainsKey(SessionHandle) == true)
					schema.Value.Remove(SessionHandle);
			}
		}
		
		private void FocusEvent(bool _focus)
		{
			// Clearing state on focus loss stops a key or button held at that moment from being
			// applied to later events.
			if (_focus == false)
			{
				KeyModifiers = KeyModifiers.None;
				MouseState = eMouseButtons.None;
			}

			CefWrapper.FocusChanged(SessionHandle, _focus);
		}

		// called when mouse pressed within webview area
		private void MouseDownEvent(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			// Only the left button is forwarded as a down; other buttons are ignored here.
			if ((_buttons & eMouseButtons.Left) == 0)
				return;

            // ignore this event if were in the sig multiple click window because we will be sending a double click event instead of a down event
            Desktop desktop = DesktopManager.Get(WindowManager.FindContainingDesktop(this));
            if(desktop.MultipleLeftClickCount == 2 && desktop.IsTimeValidMultipleClick(Desktop.Preferences.SlowClickMs))
                return;

			// Recorded only after the double-click check, so a suppressed down never arms
			// MouseUpEvent.
			MouseState |= _buttons;

			// CEF expects positions relative to the view, not to the parent layout.
			Layout.ConvertRelativePositionToGadgetOrigin(_mousex, _mousey, out _mousex, out _mousey);
			CefWrapper.MouseDownEvent(SessionHandle, _mousex, _mousey, GetButtonFlags(_buttons), 1);
		}

		/// <summary>
		/// Sends a complete down/up pair with click count 2, in place of the second down that
		/// MouseDownEvent suppressed.
		/// </summary>
		private void MouseDoubleClick(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			Layout.ConvertRelativePositionToGadgetOrigin(_mousex, _mousey, out _mousex, out _mousey);
			CefWrapper.MouseDownEvent(SessionHandle, _mousex, _mousey, GetButtonFlags(eMouseButtons.Left), 2);
			CefWrapper.MouseUpEvent(SessionHandle, _mousex, _mousey, GetButtonFlags(eMouseButtons.Left));
		}

		// called when mouse released within webview area
		private void MouseUpEvent(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			// The up uses the buttons recorded in MouseState rather than the event's buttons, and
			// resets them afterwards.
			if ((MouseState & eMouseButtons.Left) == 0)
				return;
			
			Layout.ConvertRelativePositionToGadgetOrigin(_mousex, _mousey, out _mousex, out _mousey);
			CefWrapper.MouseUpEvent(SessionHandle, _mousex, _mousey, GetButtonFlags(MouseState));
			MouseState = eMouseButtons.None;
		}

		// called when mouse moved within webview area
		private void MouseMoveEvent(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			// Moves are forwarded only between EnterEvent and LeaveEvent.
			if (m_bContainsMouse == false)
				return;
			
			Layout.ConvertRelativePositionToGadgetOrigin(_mousex, _mousey, out _mousex, out _mousey);
			CefWrapper.MouseMoveEvent(SessionHandle, _mousex, _mousey, GetButtonFlags(_buttons));
		}

		private bool MouseWheelEvent(float _wheelDelta, float _wheelValue, float _wheelDeltaX, float _wheelValueX, eMouseButtons _buttons)
		{
			// Scales each delta by a fifth of the view size; for example, a delta of 1 on a
			// 600-pixel-high view scrolls by 120. The method always returns true.
			CefWrapper.MouseWheelEvent(SessionHandle, _wheelDeltaX * Texture.width / 5.0f, _wheelDelta * Texture.height / 5.0f);
			return true;
		}

		private bool m_bShowPopup;
		private bool m_bRightClickAttached;
		private bool m_bContainsMouse;
		
		/// <summary>
		/// Shows the busy pointer if a page is loading, or otherwise pushes the last cursor CEF
		/// sent; each branch pushes only when its id is unset, so repeated enters do not stack
		/// cursors.
		/// </summary>
		private void EnterEvent(float _mousex, float _mousey, eMouseButtons _buttons)
		{
		    lock (m_asyncLock)
		    {
                m_bContainsMouse = true;
                if (m_pageLoading == true && m_loadingCursorID == InvalidCursorId)
                {
                    m_loadingCursorID = WindowManager.PushCursor(BusyPointer, global::Core.CoreOS.Graphics.MouseCursor.Hand);
                    return;
                }

                if (NativeCursor != IntPtr.Zero && m_nativeCursorID == InvalidCursorId)
                    m_nativeCursorID = WindowManager.PushCursor(NativeCursor, "webViewCursor");
            }
		}
		
		/// <summary>
		/// Pops whichever cursors are pushed and resets their ids, so calling it again does
		/// nothing.
		/// </summary>
		private void LeaveEvent (float _mousex, float _mousey, eMouseButtons _buttons)
		{
			lock (m_asyncLock)
			{
                m_bContainsMouse = false;
                if (m_loadingCursorID != InvalidCursorId)
				{
				    WindowManager.RemoveCursor(m_loadingCursorID);
				    m_loadingCursorID = InvalidCursorId;
				}

				if (m_nativeCursorID != InvalidCursorId)
				{
				    WindowManager.RemoveCursor(m_nativeCursorID);
				    m_nativeCursorID = InvalidCursorId;
				}
            }
		}
		
		/// <summary>
		/// Maps each button to its own bit; for example, Left and Right together give 1 | 4 = 5.
		/// </summary>
		private UInt32 GetButtonFlags(eMouseButtons _buttons)
		{
			uint flags = 0;
            if ((_buttons & eMouseButtons.Left) != 0) flags |= 1u;
			if ((_buttons & eMouseButtons.Middle) != 0) flags |= 2u;
			if ((_buttons & eMouseButtons.Right) != 0) flags |= 4u;
			if ((_buttons & eMouseButtons.XButton1) != 0) flags |= 8u;
			if ((_buttons & eMouseButtons.XButton2) != 0) flags |= 16u;
			if ((_buttons & eMouseButtons.XButton3) != 0) flags |= 32u;
			
			return flags;
		}
		
		/// <summary>
		/// F1 and F5 are handled locally and are not forwarded. Ctrl+C, Ctrl+X and Ctrl+V also
		/// trigger the session's clipboard action, and the key is still forwarded afterwards.
		/// Forwarded keys return false, with type flag 1 combined with the modifier bits.
		/// </summary>
		private bool KeyDownEvent(Key _key, Scancode _scanCode, KeyModifiers _modifiers, bool _repeat)
		{
			// stop Help E3533
			if (_key == Key.F1)
			{
			    Command.execute("show_help");
				return true;
			}
			// F5 for reload E4010
			else if (_key == Key.F5)
			{
                ReloadPage();
				return true;
			}
			
			if ((_modifiers & KeyModifiers.Control) != 0)
			{
			    if (_key == Key.C)
			        CefWrapper.CopyText(SessionHandle);
			    else if (_key == Key.X)
			        CefWrapper.CutText(SessionHandle);
			    else if (_key == Key.V)
			        CefWrapper.PasteText(SessionHandle);
			}
			
			KeyModifiers = _modifiers;
			CefWrapper.KeyboardEvent(SessionHandle, KeyboardHelper.GetNativeKeyCode(_key), (int)_scanCode, false, 1u | GetKeyboardFlags());
			return false;
		}

		/// <summary>
		/// Sends type flag 2 with the modifiers still set, then clears them, whichever key was
		/// released.
		/// </summary>
		private void KeyUpEvent(Key _key, Scancode _scanCode)
		{
			CefWrapper.KeyboardEvent(SessionHandle, KeyboardHelper.GetNativeKeyCode(_key), (int)_scanCode, false, 2u | GetKeyboardFlags());
			KeyModifiers = KeyModifiers.None;
		}

		/// <summary>
		/// A character event uses type flag 4, with the UTF-16 unit passed as both key code and
		/// scancode.
		/// </summary>
		private void KeyPressedEvent(char _utf16)
		{
			CefWrapper.KeyboardEvent(SessionHandle, _utf16, _utf16, false, 4u | GetKeyboardFlags());
		}
		
		/// <summary>
		/// For example, LeftShift and Alt together give 8 | 32 = 40.
		/// </summary>
		private UInt32 GetKeyboardFlags()
		{
			uint keyModifierFlags = 0;
			if ((KeyModifiers & KeyModifiers.LeftShift) != 0) keyModifierFlags |= 8u;
			if ((KeyModifiers & KeyModifiers.Command) != 0) keyModifierFlags |= 16u;
			if ((KeyModifiers & KeyModifiers.Alt) != 0) keyModifierFlags |= 32u;
			if ((KeyModifiers & KeyModifiers.RightShift) != 0) keyModifierFlags |= 64u;

			return keyModifierFlags;
		}

		#endregion
		#region API

		/// <summary>
		/// Does nothing before CEF is initialised; a second registration for the same session
		/// throws from Dictionary.Add.
		/// </summary>
		public void RegisterRequestProcess(CanProcessRequest _canProcessDelegate, ProcessRequest _processRequest)
		{
			if (CefInitialised == false) return;

			// default procedure
			RequestProcessMap.Add(SessionHandle, new KeyValuePair<CanProcessRequest, ProcessRequest>(_canProcessDelegate, _processRequest));
		}
		
		/// <summary>
		/// The scheme is registered with CEF once across all views, and each session can then add
		/// one handler for it; a second handler for the same session and scheme throws
		/// ArgumentException.
		/// </summary>
		public void RegisterCustomSchema(string _schemaName, ProcessRequest _processRequestDelegate)
		{
			if (CefInitialised == false) return;

			if (CustomSchemas.ContainsKey(_schemaName) == false)
			{
				CefWrapper.RegisterSchema(_schemaName, "");
				CustomSchemas.Add(_schemaName, new Dictionary<int, ProcessRequest>());
			}

			Dictionary<int, ProcessRequest> schemaPair = null;
			if (CustomSchemas.TryGetValue(_schemaName, out schemaPair) == true)
			{
				if (schemaPair.ContainsKey(SessionHandle) == false)
				{
					schemaPair.Add(SessionHandle, _processRequestDelegate);
				}
				else
				{
					throw new ArgumentException("A process request delegate already exists for this session and schema");
				}
			}
		}

		/// <summary>
		/// Consults only the session's default can-process delegate, and returns false when none is
		/// registered.
		/// </summary>
		private static bool OnCanProcessRequest(int _sessionHandle, string _url)
		{
			KeyValuePair<CanProcessRequest, ProcessRequest> kvRequestProcessors;
			if (RequestProcessMap.TryGetValue(_sessionHandle, out kvRequestProcessors) == true)
			{
				return kvRequestProcessors.Key(_url);
			}
			
			return false;
		}

		private static int OnProcessRequest(int _sessionHandle, string _url)
		{
			// Custom schema first.
			foreach (var schemaData in CustomSchemas)
			{
				if (_url.IndexOf(schemaData.Key + "://") == 0)
				{
					ProcessRequest handlerDelegate = null;
					if (schemaData.Value.TryGetValue(_sessionHandle, out handlerDelegate) == true)
					{
						return handlerDelegate(_url);
					}
				}
			}
			
			// Default schema.
			KeyValuePair<CanProcessRequest, ProcessRequest> kvRequestProcessors;
			if (RequestProcessMap.TryGetValue(_sessionHandle, out kvRequestProcessors) == true)
			{
				return kvRequestProcessors.Value(_url);
			}
	
			return -1;
		}
	
		private static void OnShowPopup(int _sessionHandle, string _url, bool _bShow)
		{
			WebView w = null;
			if (SessionMap.TryGetValue(_sessionHandle, out w) == false) return;
			// Hiding goes through the ShowPopup setter, which frees the popup texture.
			w.ShowPopup = _bShow;
		}
		
		private static void OnTooltipChange(int _sessionHandle, string _text)
		{
			WebView w = null;
			if (SessionMap.TryGetValue(_sessionHandle, out w) == false) return;
			w.ToolTipCaption = _text;
		}
		
		private static bool OnBeforePopup(int _sessionHandle, string _text)
		{
			WebView w = null;
			if (SessionMap.TryGetValue(_sessionHandle, out w) == false) return false;
			if (w.OnBeforeWindowSpawn == null) return false;

			// The subscriber result is returned as is; with no session or no subscriber the method
			// returns false.
			return (bool)w.OnBeforeWindowSpawn.Throw(_text);
		}
		
		#endregion
		#region Rendering
			
		/// <summary>
		/// Layout handling is delegated to LayoutManager's generic helpers, and Save returns null,
		/// so nothing is written to the parent document.
		/// </summary>
		public virtual void AddLayout(XmlElement _node, LayoutInstanceID _instance)
		{
			LayoutManager.BasicAddLayout<WebView>(this, _node, _instance, true);
		}
		
		public virtual XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
		{
			return null;
		}

		public void Load(XmlElement _node)
				{
			LayoutManager.BasicLoad<WebView>(this, _node);
		}

		/// <summary>
		/// Draws the main texture at the content's top-left corner, and the popup over it at
		/// m_popupRect's offset when a popup is showing.
		/// </summary>
		private void RenderEvent(TimeSpan _deltatime, rect _contentArea)
		{	
			float x = _contentArea.left;
			float y = _contentArea.top;
			
			if (Texture != null)
			{
				Scene.DrawTexturedQuad(Texture, new point(x, y));
			}

			if (ShowPopup == true && m_popupRect != null && PopupTexture != null)
			{
				Scene.DrawTexturedQuad(PopupTexture, new point(x + m_popupRect.x, y + m_popupRect.y));
			}
		}
		#endregion
	}
}
