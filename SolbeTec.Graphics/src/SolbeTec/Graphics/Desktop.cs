/*
 * Wraps one native window created through Windowing, keeps its DPI and point-to-pixel factors, and
 * turns platform input callbacks into per-frame key, drag-and-drop and mouse data. The constructor
 * subscribes handlers to static SystemPlatform events and Destroy removes the same set; most
 * handlers return early unless the event's window id matches this window. Keyboard and drop
 * callbacks append to private instant lists, which UpdateKeyboardArrays and DoUpdate move into the
 * public KeyEvents and OSDndEvents lists, while mouse input goes straight to DesktopManager.
 * BeginFrame and EndFrame must be called as a pair around rendering, since one pushes screen sizes
 * that the other pops.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ComponentModel;

using SolbeTec.Core;
using SolbeTec.Core.Utils;

using Core;
using Core.CoreOS.System;
using Core.CoreOS.Graphics;
using Core.CoreOS.Input;
using Platform = Core.CoreOS.System.Platform;

namespace SolbeTec.Graphics
{
    [DebuggerDisplay("{DebugBrowserSummary,nq}")]
    public sealed class Desktop
    {
        /// <summary>
        /// Computed by DesktopManager on every read rather than stored in this instance.
        /// </summary>
        public int Id => DesktopManager.GetId(this);

        /// <summary>
        /// Marked never-browsable so the debugger does not list it again as a member; it only feeds
        /// the class's DebuggerDisplay string, which combines title, native size and the Dpi's own
        /// summary.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public string DebugBrowserSummary =>
            $"Desktop '{Title}' {Width} x {Height} {DpiX.DebugBrowserSummary}";

        public void RaiseWindow()
        {
            // Same native call as BringToFront; both only ask Windowing to raise the window.
            Windowing.RaiseWindow(WindowDetails);
        }

        /// <summary>
        /// Backing field for Title; null until the constructor assigns it, which is why the getter
        /// substitutes an empty string.
        /// </summary>
        private string title;

        public string Title
        {
            get => title ?? "";
            set
            {
                // Compares against the raw field, so a repeated value skips the native call;
                // because the field starts null, the first non-null title always reaches
                // Windowing.SetTitle.
                if (title == value) {
                    return;
                }

                // The native title is set before the field, so if SetTitle throws, the cached
                // value stays as it was.
                Windowing.SetTitle(WindowDetails, value);
                title = value;
            }
        }

        public bool Visible
        {
            // Not cached: every read and write goes to the native window.
            get => Windowing.GetWindowVisible(WindowDetails);
            set => Windowing.SetWindowVisible(WindowDetails, value);
        }

        public WindowDetails WindowDetails { get; }

        /// <summary>
        /// Static and shared by all desktops; DoUpdate, DoMouseDown and DoMouseWheel read its
        /// members without a null check, so it has to be assigned before updates or input reach any
        /// desktop.
        /// </summary>
        public static DesktopPreferences Preferences { get; internal set; }

        /// <summary>
        /// Percentage applied on top of the native DPI in RequeryDPIFromSystem; 100 keeps the
        /// native value, and a change only takes effect on each desktop's next requery.
        /// </summary>
        public static int MasterDPIOverridePercentageInt = 100;

        /// <summary>
        /// Multiplier from OS point coordinates to pixels, applied to mouse and drop coordinates.
        /// </summary>
        private float m_pointsToPixelsScaleFactor = 1.0f;
        /// <summary>
        /// Derived from m_hdpi_inclusive by the Dpi type, together with its reciprocal below.
        /// </summary>
        private float m_hdpi_factor;
        private float m_hdpi_reciprocal;
        /// <summary>
        /// Raw DPI reported by the OS, before the override percentage; changes in this value drive
        /// font resets.
        /// </summary>
        private int m_hdpi_native;
        /// <summary>
        /// DPI after the override percentage; starts at zero and is replaced by the constructor's
        /// first requery.
        /// </summary>
        private Dpi m_hdpi_inclusive = new(0);
        /// <summary>
        /// Forces the font reset on the first requery even if the native DPI read back equals the
        /// initial zero.
        /// </summary>
        private bool m_firstTime = true;

        /// <summary>
        /// Reads both scaling values from Windowing, derives the overridden DPI and its factors,
        /// and resets font DPI when the native value changed. The reset check uses the native DPI
        /// only, so changing MasterDPIOverridePercentageInt with the same native DPI updates the
        /// factors here but does not call FontManager.ResetFontDPI.
        /// </summary>
        public void RequeryDPIFromSystem()
        {
            // Saved before the fields are overwritten so the comparison below can see a change.
            var oldNativeDpi = m_hdpi_native;
            Windowing.GetWindowDisplayScalingFactors(WindowDetails, out var pointsToPixelsScaleFactor, out var hdpiNative);
            m_pointsToPixelsScaleFactor = pointsToPixelsScaleFactor;
            m_hdpi_native = hdpiNative;

            // Apply custom DPI override percentage
            var customDpiPercentage = MasterDPIOverridePercentageInt / 100.0f;
            // The cast truncates: native 144 with an override of 110 gives 144 * 1.1 = 158.4,
            // stored as 158.
            var customDpi = (int)(hdpiNative * customDpiPercentage);

            m_hdpi_inclusive = new Dpi(customDpi);
            m_hdpi_factor = m_hdpi_inclusive.ToPixelsFactor;
            m_hdpi_reciprocal = m_hdpi_inclusive.ToDpiPxFactor;

            // m_firstTime is per instance, so every new desktop resets font DPI once during
            // construction.
            if (m_firstTime || m_hdpi_native != oldNativeDpi) {
                m_firstTime = false;
                FontManager.ResetFontDPI();
            }

            Log.WriteLine(eLog.Developer,
                $"Display scaling for desktop #{WindowDetails.WindowId} - " +
                $"pointsToPixelsScaleFactor = {pointsToPixelsScaleFactor}, "+
                $"dpiPxToPixelsScaleFactor = {m_hdpi_factor}");
        }

        /// <summary>
        /// These accessors return the values cached by the last RequeryDPIFromSystem call; they do
        /// not query the OS.
        /// </summary>
        public float PointsToPixelsScaleFactor => m_pointsToPixelsScaleFactor;
        public float DpiXFactor => m_hdpi_factor;
        public float DpiXReciprocal => m_hdpi_reciprocal;
        public Dpi DpiX => m_hdpi_inclusive;

        public int NativeDpiX => m_hdpi_native;

        /// <summary>
        /// Each read queries the native position; the setter reads Y through its getter, so setting
        /// X costs two native calls and keeps the current Y.
        /// </summary>
        public int X
        {
            get
            {
                Windowing.GetPosition(WindowDetails, out var x, out _);
                return x;
            }
            set => Windowing.SetPosition(WindowDetails, value, Y);
        }

        public int Y
        {
            get
            {
                Windowing.GetPosition(WindowDetails, out _, out var y);
                return y;
            }
            set => Windowing.SetPosition(WindowDetails, X, value);
        }

        /// <summary>
        /// Same pattern as X and Y: reads are native queries and the setter keeps the current
        /// Height. BeginFrame and EndFrame read Width and Height several times, each a separate
        /// query.
        /// </summary>
        public int Width
        {
            get
            {
                Windowing.GetSize(WindowDetails, out var w, out _);
                return w;
            }
            set => Windowing.SetSize(WindowDetails, value, Height);
        }

        public int Height
        {
            get
            {
                Windowing.GetSize(WindowDetails, out _, out var h);
                return h;
            }
            set => Windowing.SetSize(WindowDetails, Width, value);
        }
        
        /// <summary>
        /// Display size as reported by Windowing for this window; IsPositionValidMultipleClick uses
        /// both dimensions to scale click movement.
        /// </summary>
        public int DisplayWidth
        {
            get
            {
                Windowing.GetDisplaySize(WindowDetails, out var w, out _);
                return w;
            }
        }
        
        public int DisplayHeight
        {
            get
            {
                Windowing.GetDisplaySize(WindowDetails, out _, out var h);
                return h;
            }
        }

        // These coordinates are window-relative, where (0,0) represents
        // the upper-left corner of the window.
        public int MouseX { get; private set; }
        
        /// <summary>
        /// Includes the accumulated wrap offset from DoMouseMove, so while cursor wrapping is
        /// active it can lie outside the window bounds.
        /// </summary>
        public int MouseY { get; private set; }
        
        /// <summary>
        /// Only changed by UpdatePreviousMousePositions, which copies the current position;
        /// comparing with MouseX before that call gives the movement since the last copy.
        /// </summary>
        public int PreviousMouseX { get; private set; }
        
        public int PreviousMouseY { get; private set; }

        /// <summary>
        /// Set only by OnWindowFocusedChange; DoMouseMove counts motion as user activity only while
        /// this is true.
        /// </summary>
        public bool Focused { get; private set; }

        /// <summary>
        /// Not cached; reads and writes go to the native window, and native changes are reported
        /// separately through OnWindowStateChange.
        /// </summary>
        public WindowState WindowState
        {
            get => Windowing.GetWindowState(WindowDetails);
            set => Windowing.SetWindowState(WindowDetails, value);
        }

        public delegate void ClosingCallback(object _sender, CancelEventArgs e);
        /// <summary>
        /// Raised from OnWindowClose with a CancelEventArgs; a handler that sets Cancel keeps the
        /// native window alive.
        /// </summary>
        public WeakEventStruct<ClosingCallback> Closing = new();
        /// <summary>
        /// Raised at the end of Destroy, after all platform handlers have been removed.
        /// </summary>
        public WeakEventStruct<Action> Destroyed = new();
        public WeakEventStruct<Action<WindowState>> OnWindowStateChange = new();
        
        
        /// <summary>
        /// Payload of OnWindowMonitorChange; ratio is new DPI over old DPI, so moving from 96 to
        /// 192 gives 2.
        /// </summary>
        public class WindowMonitorChangeMessage
        {
            public readonly float ratio;
            public WindowMonitorChangeMessage(float ratio)
            {
                this.ratio = ratio;
            }
        }

        public WeakEventStruct<Action<WindowMonitorChangeMessage>> OnWindowMonitorChange = new();
        
        /// <summary>
        /// Payload of OnWindowSizeChanged, carrying the size from the platform resize event
        /// converted to float.
        /// </summary>
        public class WindowSizeChangedMessage
        {
            public readonly float Width, Height;
            public WindowSizeChangedMessage(float width, float height) {
                Width = width;
                Height = height;
            }
        }
        
        public WeakEventStruct<Action<WindowSizeChangedMessage>> OnWindowSizeChanged = new();

        /// <summary>
        /// Payload of OnWindowMoved, carrying the position from the platform move event.
        /// </summary>
        public class WindowMovedMessage
        {
            public readonly float x, y;
            public WindowMovedMessage(float x, float y) {
                this.x = x;
                this.y = y;
            }
        }
        
        public WeakEventStruct<Action<WindowMovedMessage>> OnWindowMoved = new();
        

        /// <summary>
        /// Blocks a second warp straight after a wrap: a wrap clears it, and it is set again only
        /// once the cursor is away from the edges or wrapping is off.
        /// </summary>
        private bool m_allowJumpingNextTime = true;

        /// <summary>
        /// Snapshot of key events for the current frame, replaced wholesale by
        /// UpdateKeyboardArrays.
        /// </summary>
        public List<KeyEventPacket> KeyEvents { get; }
        /// <summary>
        /// Snapshot of drop events for the current update, replaced in DoUpdate.
        /// </summary>
        public List<OSDndEventArgs> OSDndEvents;

        /// <summary>
        /// Guards KeyEvents and m_KeyEvents_Instant; the drop lists use a monitor on
        /// m_OSDndEvents_Instant instead.
        /// </summary>
        private System.Threading.ReaderWriterLockSlim m_lock;
        /// <summary>
        /// Receives key packets from platform callbacks until UpdateKeyboardArrays moves them out.
        /// </summary>
        private List<KeyEventPacket> m_KeyEvents_Instant;
        private List<OSDndEventArgs> m_OSDndEvents_Instant;

        /// <summary>
        /// Set by the resize callback and cleared in BeginFrame, which also sets DirtyLayout;
        /// nothing in this class clears DirtyLayout.
        /// </summary>
        public bool ResizeRequested;
        public bool DirtyLayout;

        /// <summary>
        /// Last cursor assigned through the Cursor setter; null until the first assignment.
        /// </summary>
        private MouseCursor cursor;

        /// <summary>
        /// Creates the native window first, since the DPI query and the title setter both need
        /// WindowDetails. Shader resources are built with this desktop temporarily made
        /// DesktopManager.Current and its GL context bound, then the previous desktop and its
        /// context are restored. Platform handlers are subscribed last.
        /// </summary>
        public Desktop(int _x, int _y, int _width, int _height, string _title, WindowState initialState)
        {
            WindowDetails = Windowing.CreateWindow(_title, _x, _y, _width, _height, initialState);
            // The first call also resets font DPI because m_firstTime is still true.
            RequeryDPIFromSystem();
            
            // The window was already created with this title; the setter still calls
            // Windowing.SetTitle because the field is null, unless _title itself is null.
            Title = _title;

            //store current desktop
            var oldDesktopManagerCurrent = DesktopManager.Current;

            //create resources for this desktop
            DesktopManager.Current = this;
                // Binds this window's context so ShaderManager.Reload creates its resources for
                // this window.
                FNA3D.FNA3D.FNA3D_SetCurrentContext(DesktopManager.Current.WindowDetails.GLContext,
                    DesktopManager.Current.WindowDetails.Window);
            
            ShaderManager.Reload();

            //restore current desktop
            DesktopManager.Current = oldDesktopManagerCurrent;
            // With no previous desktop, Current goes back to null and this window's context stays
            // bound.
            if (oldDesktopManagerCurrent != null) {
                FNA3D.FNA3D.FNA3D_SetCurrentContext(DesktopManager.Current.WindowDetails.GLContext,
                DesktopManager.Current.WindowDetails.Window);
            }

            Trace.WriteLine($"+++++ New Desktop '{_title}': BackingScaleFactor = {PointsToPixelsScaleFactor}, m_hdpi_factor = {m_hdpi_factor}");

            IsExiting = false;

            KeyEvents = new List<KeyEventPacket>();
            OSDndEvents = new List<OSDndEventArgs>();
            
            m_lock = new System.Threading.ReaderWriterLockSlim();
            m_KeyEvents_Instant = new List<KeyEventPacket>();
            m_OSDndEvents_Instant = new List<OSDndEventArgs>();

            // The static events hold delegates to these instance methods, which keeps the desktop
            // reachable until Destroy removes them.
            SystemPlatform.OnMouseMotion += DoMouseMove;
            SystemPlatform.OnMouseWheel += DoMouseWheel;
            SystemPlatform.OnMouseButtonUp += DoMouseUp;
            SystemPlatform.OnMouseButtonDown += DoMouseDown;
            SystemPlatform.OnMultiGesture += DoMultiGesture;
            SystemPlatform.OnFingerDown += DoFingerDown;
            SystemPlatform.OnFingerUp += DoFingerUp;

            SystemPlatform.OnKeyboardDown += Keyboard_KeyDown;
            SystemPlatform.OnKeyboardUp += Keyboard_KeyUp;
            SystemPlatform.OnTextInput += Keyboard_KeyPress;
            SystemPlatform.OnIMETextInput += Keyboard_OnImeText;

            SystemPlatform.OnWindowResize += Desktop_OnWindowResize;
            SystemPlatform.OnWindowMoved += Desktop_OnWindowMoved;
            SystemPlatform.OnWindowClose += OnWindowClose;
            SystemPlatform.OnWindowFocusedChange += OnWindowFocusedChange;
            SystemPlatform.OnWindowStateChange += Desktop_OnWindowStateChange;
            SystemPlatform.OnWindowDisplayChanged += Desktop_OnWindowDisplayChanged;
            SystemPlatform.OnDragDrop += DoDragDrop;

            // Far outside any window, so before the first motion event the stored position is not
            // read as a point inside the window.
            MouseX = -10000;
            MouseY = -10000;
        }

        /// <summary>
        /// Sets both coordinates in one native call, unlike the X and Y setters which read the
        /// other value first.
        /// </summary>
        public void SetPosition(int _x, int _y)
        {
            Windowing.SetPosition(WindowDetails, _x, _y);
        }

        public void SetSize(int _width, int _height)
        {
            Windowing.SetSize(WindowDetails, _width, _height);
        }

        public void SetMinimumSize(int _width, int _height)
        {
            Windowing.SetMinimumSize(WindowDetails, _width, _height);
        }

        public void BringToFront()
        {
            Windowing.RaiseWindow(WindowDetails);
        }

        /// <summary>
        /// Tracks focus for this window only, tells DesktopManager when it gains focus, and
        /// notifies FocusedChanged in both cases.
        /// </summary>
        private void OnWindowFocusedChange(int window, bool isFocused)
        {
            //focusing and unfocusing window will generate key up and key down messages for event KeyPress
            //ensure only the correct window is receiving the key event
            if (WindowDetails.WindowId != window)
                return;

            Focused = isFocused;

            if (isFocused) {
                DesktopManager.Desktop_GotFocus(this);
            }
            else
            {
                // DateTime.MinValue makes the time since the sequence start huge, so the first
                // click after losing focus cannot continue a multiple click.
                MultipleLeftClickStartTime = DateTime.MinValue;
            }

            // Null-conditional: with no subscriber nothing is called.
            FocusedChanged?.Invoke(this, isFocused);
        }

        /// <summary>
        /// Requeries DPI only on Windows and only updates the cached factors; it does not resize
        /// the frame.
        /// </summary>
        private void Desktop_OnWindowDisplayChanged(int window, int displayId) {
            if (WindowDetails.WindowId != window)
                return;

            if (Platform.OSType == OSType.Windows) {
                RequeryDPIFromSystem();
            }
        }

        /// <summary>
        /// Requeries DPI and, when the overridden value changed, scales the frame on non-Windows
        /// platforms by new over old; going from 96 to 144 gives a ratio of 1.5.
        /// </summary>
        public void RequeryDPIWithPossibleFrameSizeChange()
        {
            // Compared with the value after the requery, using the Dpi type's equality.
            var oldDpi = m_hdpi_inclusive;
            RequeryDPIFromSystem();
            var newDpi = m_hdpi_inclusive;

            if (oldDpi != newDpi) {
                // On macOS the frame changes dynamically when window moves between displays with different scaling factors.
                // The code doesn't care about the 'new' frame size on Windows, so only call this on non-Windows platforms.
                if (Platform.OSType != OSType.Windows) {
                    ChangeFrameSizeByRatio((float)newDpi.dpi / (float)oldDpi.dpi);
                }
            }
        }

        /// <summary>
        /// Only a window in Normal state is resized; other states keep their size, but
        /// OnWindowMonitorChange is raised either way.
        /// </summary>
        private void ChangeFrameSizeByRatio(float ratio)
        {
            // On macOS, the frame changes dynamically when the window moves between displays with different scaling factors.
            // Scaling the frame size by the DPI ratio keeps the result consistent: a 1000 x 1000 frame moved from a
            // 100% to a 200% display will always be 2000 x 2000.
            
            if (Windowing.GetWindowState(WindowDetails) == WindowState.Normal) {
                Windowing.GetSize(WindowDetails, out int width, out int height);
                float updatedWidth = width * ratio;
                float updatedHeight = height * ratio;
                // The casts truncate: 1001 x 999 scaled by 1.5 gives 1501.5 x 1498.5, set as 1501
                // x 1498.
                Windowing.SetSize(WindowDetails, (int)updatedWidth, (int)updatedHeight);
            }

            OnWindowMonitorChange.Throw(new WindowMonitorChangeMessage(ratio));
        }

        private void Desktop_OnWindowStateChange(int window, WindowState newState)
        {
            if (WindowDetails.WindowId != window)
                return;
            
            // Forwards only state changes of this window.
            OnWindowStateChange.Throw(newState);
        }

        static int primaryDisplayIndex = -1;

        /// <summary>
        /// Closing is raised before the IsExiting check, so handlers run even for a window already
        /// closed; the native window is destroyed at most once on this path.
        /// </summary>
        private void OnWindowClose(int _window)
        {
            if (WindowDetails.WindowId != _window)
                return;

            var e = new CancelEventArgs(false);
            Closing.Throw(this, e);
            // Either a handler vetoed the close, or Close or an earlier close event already
            // destroyed the window.
            if (e.Cancel || IsExiting) {
                return;
            }

            Windowing.DestroyWindow(WindowDetails);
            IsExiting = true;
        }

        /// <summary>
        /// Unlike the OS close path, this does not raise Closing, so handlers cannot veto it; calls
        /// after the first do nothing.
        /// </summary>
        public void Close()
        {
            if (IsExiting)
            {
                return;
            }

            Windowing.DestroyWindow(WindowDetails);
            IsExiting = true;
        }

        public bool IsExiting { get; private set; } = false;

        /// <summary>
        /// Meant as the last call on a desktop: it closes the window if still open, removes every
        /// handler the constructor added, and raises Destroyed. Any handler added to the
        /// constructor's list needs a matching removal here.
        /// </summary>
        internal void Destroy()
        {
            if (!IsExiting) {
                Close();
            }

            SystemPlatform.OnMouseMotion -= DoMouseMove;
            SystemPlatform.OnMouseWheel -= DoMouseWheel;
            SystemPlatform.OnMouseButtonUp -= DoMouseUp;
            SystemPlatform.OnMouseButtonDown -= DoMouseDown;
            SystemPlatform.OnMultiGesture -= DoMultiGesture;
            SystemPlatform.OnFingerDown -= DoFingerDown;
            SystemPlatform.OnFingerUp -= DoFingerUp;

            SystemPlatform.OnKeyboardDown -= Keyboard_KeyDown;
            SystemPlatform.OnKeyboardUp -= Keyboard_KeyUp;
            SystemPlatform.OnTextInput -= Keyboard_KeyPress;
            SystemPlatform.OnIMETextInput -= Keyboard_OnImeText;

            SystemPlatform.OnWindowResize -= Desktop_OnWindowResize;
            SystemPlatform.OnWindowMoved -= Desktop_OnWindowMoved;
            SystemPlatform.OnWindowClose -= OnWindowClose;
            SystemPlatform.OnWindowFocusedChange -= OnWindowFocusedChange;
            SystemPlatform.OnWindowStateChange -= Desktop_OnWindowStateChange;
            SystemPlatform.OnWindowDisplayChanged -= Desktop_OnWindowDisplayChanged;

            SystemPlatform.OnDragDrop -= DoDragDrop;

            Destroyed.Throw();
        }

        //===========================================
        //
        //  Update & States
        //===========================================

        internal void ClearInputEvents(bool _keepMouseModifiers)
        {
            // Holding the write lock keeps key callbacks from adding packets while both key lists
            // are cleared.
            m_lock.EnterWriteLock();
            KeyEvents.Clear();
            m_KeyEvents_Instant.Clear();
            OSDndEvents.Clear();
            // The drop list has its own monitor, taken while the write lock is still held;
            // DoDragDrop takes only that monitor.
            lock(m_OSDndEvents_Instant)
            {
                m_OSDndEvents_Instant.Clear();
            }

            // With modifiers kept, only Alt, Control and Shift bits survive: Left plus ShiftMod
            // becomes ShiftMod.
            if (_keepMouseModifiers)
                DesktopManager.MouseButtons &= (eMouseButtons.AltMod | eMouseButtons.ControlMod | eMouseButtons.ShiftMod);
            else
                DesktopManager.MouseButtons = eMouseButtons.None;
            // Also discards the mouse events queued in DesktopManager.
            DesktopManager.ClearMouseEvents();
            m_lock.ExitWriteLock();
        }

        /// <summary>
        /// Publishes drop events for this update and fires a delayed quick double click once the
        /// mouse has been idle long enough.
        /// </summary>
        public void DoUpdate()
        {
            if (PendingMouseDoubleClickEvent) {
                // With SlowClickMs of 500, a quick double click recorded at time t is dispatched
                // by the first DoUpdate after t + 500 ms, unless a later click cleared the pending
                // flag.
                var idleMs = (DateTime.Now - SlowDoubleClickAcceptTime).TotalMilliseconds;
                if (idleMs > Preferences.SlowClickMs) {
                    DispatchMouseDoubleClick();
                }
            }

            // Cleared every update, so each drop event stays visible for exactly one DoUpdate
            // cycle.
            OSDndEvents.Clear();
            lock (m_OSDndEvents_Instant)
            {
                OSDndEvents.AddRange(m_OSDndEvents_Instant);
                m_OSDndEvents_Instant.Clear();
            }
        }

        /// <summary>
        /// Clears this desktop, preparing it for rendering
        /// </summary>
        public void BeginFrame()
        {
            //update states
            if (ResizeRequested)
            {
                // Non-OpenGL windows resize and revalidate their back buffer only after a resize
                // event; DirtyLayout is left set for layout code.
                DirtyLayout = true;
                if (!WindowDetails.IsOpenGLWindow) {
                    Renderer.ResizeBackBuffer(WindowDetails, (int)Width, (int)Height);
                    DesktopManager.ValidateBackBuffer(true);
                }
                ResizeRequested = false;
            }

            // For Vulkan, OpenGL windows and every window on Windows, the back buffer is resized
            // each frame to the current size, so on Windows a non-OpenGL window's resize frame
            // resizes it twice.
            if (SystemPlatform.ForceRenderer == "Vulkan" || WindowDetails.IsOpenGLWindow || Platform.OSType == OSType.Windows) {
                Renderer.ResizeBackBuffer(WindowDetails, (int)Width, (int)Height);
            }

            //bind framebuffer for this window
            Renderer.SetViewport(WindowDetails.Renderer, 0, 0, (int)Width, (int)Height);

            // Clip rect, viewport and ortho projection all span the full window in pixels.
            Scene.SetClipRect(0, 0, (int)Width, (int)Height);

            // clear screen
            Renderer.Clear(WindowDetails.Renderer, RendererClearFlags.RendererClearColour | RendererClearFlags.RendererClearDepth | RendererClearFlags.RendererClearStencil);

            Scene.Ortho(0, 0, Width, Height, 0, 0, 4);
            Scene.SetMatrix(eMatrix.world, Matrix4.Identity);

            // Popped in EndFrame, so every BeginFrame needs exactly one matching EndFrame.
            Scene.ScreenWidth.Push((int)Width);
            Scene.ScreenHeight.Push((int)Height);

            Scene.ClearMatrixStack();
        }

        /// <summary>
        /// Presents the frame, then pops one clip rect and the screen sizes pushed by BeginFrame.
        /// </summary>
        public void EndFrame()
        {
            //swap buffers
            var surfaceSize = new FNA3D.FNA3D.FNA3D_Rect {
                x = 0,
                y = 0,
                w = (int)Width,
                h = (int)Height };

            // Swap using the renderer of the Desktop Manager's current desktop.
            Renderer.SwapBuffers(DesktopManager.Current.WindowDetails.Renderer, surfaceSize, DesktopManager.Current.WindowDetails.Window);

            Scene.PopClipRect(1);
            Scene.ScreenWidth.Pop();
            Scene.ScreenHeight.Pop();
        }

//===========================================
//
//  OS Message Dispatch callbacks
//
//===========================================

        private void Desktop_OnWindowResize(int _window, int _width, int _height)
        {
            // Tells DesktopManager the new size, then only flags the resize; buffers are resized
            // later in BeginFrame.
            if (_window != WindowDetails.WindowId)
                return;

            DesktopManager.OnDesktopResize(this, _width, _height);

            ResizeRequested = true;

            OnWindowSizeChanged.Throw(new WindowSizeChangedMessage((float)_width, (float)_height));
        }

        /// <summary>
        /// Forwards this window's move to DesktopManager first and then to OnWindowMoved
        /// subscribers.
        /// </summary>
        private void Desktop_OnWindowMoved(int _window, int _x, int _y)
        {
            if (_window != WindowDetails.WindowId)
                return;

            DesktopManager.OnDesktopMoved(this, _x, _y);

            OnWindowMoved.Throw(new WindowMovedMessage((float)_x, (float)_y));
        }

//-------------------------------------------
//  Keyboard
//-------------------------------------------

        public delegate void FocusChangedDelegate(object sender, bool isFocused);

        /// <summary>
        /// Plain multicast delegate field invoked from OnWindowFocusedChange; unlike the
        /// WeakEventStruct fields it is assigned and combined directly.
        /// </summary>
        public FocusChangedDelegate FocusedChanged;
        
        /// <summary>
        /// Static and shared by every desktop: milliseconds since the last input on any of them.
        /// Before any input the stimulus time is 0, so this equals Environment.TickCount64, the
        /// time since system start.
        /// </summary>
        public static long InputIdleTimeMilliseconds => Environment.TickCount64 - MostRecentUserStimulusTime;
		
		public static long MostRecentUserStimulusTime = 0;

        /// <summary>
        /// Queues a down packet and raises modifier bits in DesktopManager.MouseButtons from the
        /// modifier state sent with the key, so later mouse events carry them.
        /// </summary>
        private void Keyboard_KeyDown(int _window, KeyModifiers _mod, Scancode _scancode, Key _sym, bool _isRepeat, uint _unicode)
        {
            if (_window != WindowDetails.WindowId)
                return;
            
            MostRecentUserStimulusTime = Environment.TickCount64;

            m_lock.EnterWriteLock();
            m_KeyEvents_Instant.Add(new KeyEventPacket(KeyEventPacket.EventType.Down, _sym, _mod, _scancode, _isRepeat));
            m_lock.ExitWriteLock();

            // Either side counts: LeftControl or RightControl both set ControlMod.
            if ((_mod & (KeyModifiers.LeftControl | KeyModifiers.RightControl)) != 0)
                DesktopManager.MouseButtons |= eMouseButtons.ControlMod;
            if ((_mod & (KeyModifiers.LeftAlt | KeyModifiers.RightAlt)) != 0)
                DesktopManager.MouseButtons |= eMouseButtons.AltMod;
            if ((_mod & (KeyModifiers.LeftShift | KeyModifiers.RightShift)) != 0)
                DesktopManager.MouseButtons |= eMouseButtons.ShiftMod;
        }

        /// <summary>
        /// Queues an up packet and clears each modifier bit whose keys are absent from the reported
        /// state; a bit stays while either side is still reported.
        /// </summary>
        private void Keyboard_KeyUp(int _window, KeyModifiers _mod, Scancode _scancode, Key _sym, bool _isRepeat, uint _unicode)
		{
            if (_window != WindowDetails.WindowId)
                return;
            
            MostRecentUserStimulusTime = Environment.TickCount64;

            m_lock.EnterWriteLock();
            m_KeyEvents_Instant.Add(new KeyEventPacket(KeyEventPacket.EventType.Up, _sym, _mod, _scancode, _isRepeat));
            m_lock.ExitWriteLock();

            if ((_mod & (KeyModifiers.LeftControl | KeyModifiers.RightControl)) == 0)
                DesktopManager.MouseButtons &= ~eMouseButtons.ControlMod;
            if ((_mod & (KeyModifiers.LeftAlt | KeyModifiers.RightAlt)) == 0)
                DesktopManager.MouseButtons &= ~eMouseButtons.AltMod;
            if ((_mod & (KeyModifiers.LeftShift | KeyModifiers.RightShift)) == 0)
                DesktopManager.MouseButtons &= ~eMouseButtons.ShiftMod;
        }

        /// <summary>
        /// Queues one packet per UTF-16 char of the text, so a character outside the Basic
        /// Multilingual Plane becomes two packets, one per surrogate.
        /// </summary>
        private void Keyboard_KeyPress(int _window, int _timestamp, string _text)
        {
            if (_window != WindowDetails.WindowId)
                return;
            
            MostRecentUserStimulusTime = Environment.TickCount64;

            m_lock.EnterWriteLock();
            for (int i = 0, l = _text.Length; i < l; ++i)
                m_KeyEvents_Instant.Add(new KeyEventPacket(_text[i]));
            m_lock.ExitWriteLock();
        }

        /// <summary>
        /// Queues the whole composition string with its start offset as one packet; _length is not
        /// stored.
        /// </summary>
        private void Keyboard_OnImeText(int _window, int _timestamp, string _text, int _start, int _length)
        {
            if (_window != WindowDetails.WindowId)
                return;
            
            MostRecentUserStimulusTime = Environment.TickCount64;

            m_lock.EnterWriteLock();
            m_KeyEvents_Instant.Add(new KeyEventPacket(_text, _start));
            m_lock.ExitWriteLock();
        }

        /// <summary>
        /// Call once per frame before reading KeyEvents: it replaces the snapshot with everything
        /// queued since the previous call and empties the queue, so each packet lands in exactly
        /// one snapshot.
        /// </summary>
        public void UpdateKeyboardArrays()
        {
            m_lock.EnterWriteLock();
            KeyEvents.Clear();
            KeyEvents.AddRange(m_KeyEvents_Instant);
            m_KeyEvents_Instant.Clear();
            m_lock.ExitWriteLock();
        }

//-------------------------------------------
//  Mouse
//-------------------------------------------

        public bool WrapCursorAroundScreen
        {
            // The setter only stores the flag; DoMouseMove clears it again whenever no mouse
            // button is held.
            get => m_WrapCursorAroundScreen;
            set {
                if (m_WrapCursorAroundScreen == value) {
                    return;
                }
                m_WrapCursorAroundScreen = value;
            }
        }

        /// <summary>
        /// Left clicks counted in the current sequence; reset to 0 by any other button or by an
        /// immediate double click.
        /// </summary>
        public int MultipleLeftClickCount { get; private set; } = 0;

        private void DoMagnify()
        {
        }

        /// <summary>
        /// Time and screen position of the click that made a quick double click pending; DoUpdate
        /// measures idle time from the first and DispatchMouseDoubleClick reports the event at the
        /// second.
        /// </summary>
        private DateTime SlowDoubleClickAcceptTime;
        private ipoint SlowDoubleClickPosition;

        /// <summary>
        /// A click continues the sequence only if it is within the time limit and close enough to
        /// where the sequence started.
        /// </summary>
        bool IsValidMultipleClick(double clickTimeLimit) {
            return IsTimeValidMultipleClick(clickTimeLimit) && IsPositionValidMultipleClick();
        }

        /// <summary>
        /// A sequence started 300 ms ago is valid against a 500 ms limit and invalid against 250
        /// ms.
        /// </summary>
        public bool IsTimeValidMultipleClick(double _clickTimeLimit)
        {
            return (DateTime.Now - MultipleLeftClickStartTime).TotalMilliseconds < _clickTimeLimit;
        }

        /// <summary>
        /// Compares the current MouseX and MouseY with the sequence start, scales each axis by the
        /// display size over the constants 1680 and 1080, and allows up to about 10 per axis. On a
        /// 3360 pixel wide display a 6 pixel move gives 6 * 3360 / 1680 = 12 and fails; on a 1680
        /// display it gives 6 and passes.
        /// </summary>
        internal bool IsPositionValidMultipleClick() {
            double MouseMovementX = MouseX - MultipleLeftClickMouseX;
            double MouseMovementY = MouseY - MultipleLeftClickMouseY;
            //Normalize based on the aspect ratio 
            float NormalizedMouseMovementX = (float)MouseMovementX * DisplayWidth / 1680.0f;
            float NormalizedMouseMovementY = (float)MouseMovementY * DisplayHeight / 1080.0f;

            if (Math.Abs(NormalizedMouseMovementX) <= 10.0001f && Math.Abs(NormalizedMouseMovementY) <= 10.0001f)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// new DateTime(0) equals DateTime.MinValue, so the very first click never counts as
        /// multiple.
        /// </summary>
        DateTime MultipleLeftClickStartTime = new DateTime(0);
        int MultipleLeftClickMouseX;
        int MultipleLeftClickMouseY;
        
        /// <summary>
        /// These trackpad and touch handlers do not filter by window id, so every live desktop
        /// queues the same event in DesktopManager.
        /// </summary>
        private void DoMultiGesture(float _trackpadX, float _trackpadY, float _rotation, float _pinch, ushort _numFingers)
        {
            MostRecentUserStimulusTime = Environment.TickCount64;
            
            DesktopManager.AddMouseEvent(new MouseEventPacket(DesktopManager.ScreenMouse, DesktopManager.MouseButtons, _trackpadX, _trackpadY, _rotation, _pinch, _numFingers));
        }

        private void DoFingerUp()
        {
            MostRecentUserStimulusTime = Environment.TickCount64;
            
            DesktopManager.AddMouseEvent(new MouseEventPacket(DesktopManager.ScreenMouse, DesktopManager.MouseButtons, false, true));
        }

        private void DoFingerDown()
        {
            MostRecentUserStimulusTime = Environment.TickCount64;
            
            DesktopManager.AddMouseEvent(new MouseEventPacket(DesktopManager.ScreenMouse, DesktopManager.MouseButtons, true, false));
        }

        /// <summary>
        /// Accumulated offset added to raw positions while wrapping, keeping MouseX and MouseY
        /// continuous across warps; reset to zero once wrapping stops.
        /// </summary>
        int wrappingX = 0, wrappingY = 0;

        /// <summary>
        /// Converts the position to pixels, optionally warps the cursor to the opposite edge while
        /// a button is held, stores the window position and passes its screen equivalent to
        /// DesktopManager.
        /// </summary>
        private void DoMouseMove(int _windowId, int _x, int _y)
        {
            if (_windowId != WindowDetails.WindowId)
				return;
            
            if (Focused) MostRecentUserStimulusTime = Environment.TickCount64;
            
            float pointsToPixels = PointsToPixelsScaleFactor;
            
            _x = (int)(_x * pointsToPixels);
            _y = (int)(_y * pointsToPixels);

            // SDL_GetMouseState returns the button bitmask, so nonzero means at least one button
            // is down; wrapping only happens during a drag.
            if (WrapCursorAroundScreen && SDL2.SDL.SDL_GetMouseState(IntPtr.Zero, IntPtr.Zero) != 0) {
                var width = Width;
                var height = Height;
                
                int wrappedMouseX, wrappedMouseY;
                bool mouseShouldWrap = false;
                
                // Right and bottom trigger at size minus 2, a two pixel band. A warp to width-1
                // lands inside that band, which is why m_allowJumpingNextTime blocks the next wrap
                // until the cursor leaves the edges.
                if (_x <= 0) {
                    wrappedMouseX = width-1;
                    mouseShouldWrap = true;
                } else if(_x >= width-2) {
                    wrappedMouseX = 0;
                    mouseShouldWrap = true;
                } else wrappedMouseX = _x;
                
                if (_y <= 0) {
                    wrappedMouseY = height-1;
                    mouseShouldWrap = true;
                } else if(_y >= height-2) {
                    wrappedMouseY = 0;
                    mouseShouldWrap = true;
                } else wrappedMouseY = _y;

                if (mouseShouldWrap) {
                    if (m_allowJumpingNextTime) {
                        var dx = wrappedMouseX - _x;
                        var dy = wrappedMouseY - _y;

                        // With width 800 and the cursor at 798, wrappedMouseX is 0 and dx is -798,
                        // so wrappingX grows by 798 and MouseX stays 0 + 798 = 798 instead of
                        // jumping.
                        wrappingX -= dx;
                        wrappingY -= dy;

                        _x = wrappedMouseX;
                        _y = wrappedMouseY;

                        // SetCursorPosition takes points, so the pixel position is divided back by
                        // the scale factor.
                        Windowing.SetCursorPosition(WindowDetails.Window, (int)(_x / pointsToPixels), (int)(_y / pointsToPixels));

                        m_allowJumpingNextTime = false;
                    }
                } else {
                    m_allowJumpingNextTime = true;
                }
            } else {
                // Leaving wrap mode whenever no button is held means callers must turn wrapping on
                // again for each drag.
                WrapCursorAroundScreen = false;
                wrappingX = 0;
                wrappingY = 0;
                m_allowJumpingNextTime = true;
            }

            MouseX = _x + wrappingX;
            MouseY = _y + wrappingY;

            // Screen position is the window's native position plus the window-relative pixel
            // coordinates.
            PointToScreen(MouseX, MouseY, out var newMouseScreenX, out var newMouseScreenY);
            DesktopManager.SetMouseScreenPos(newMouseScreenX, newMouseScreenY);
        }

        /// <summary>
        /// Handles presses for this window, skipping them while an IME candidate window is open,
        /// and runs the left-click sequence logic.
        /// </summary>
        private void DoMouseDown(int _windowId, int _x, int _y, int _button)
        {
            //focusing a window may generate Mouse Button Down Message
            //ensure only the correct window is receiving the mouse event
            if (_windowId != WindowDetails.WindowId || Windowing.IsIMECandidateWindowOpen())
                return;
            
            MostRecentUserStimulusTime = Environment.TickCount64;

            float pointsToPixels = PointsToPixelsScaleFactor;
            _x = (int)(_x * pointsToPixels);
            _y = (int)(_y * pointsToPixels);

            // Starts from the shared button state, so modifiers set by the key handlers are
            // carried into the event.
            var mouse = DesktopManager.MouseButtons;

            if (_button == 1)
            {
                mouse |= eMouseButtons.Left;
                // Within DoubleClickTimeMs of the sequence start and close enough: the click
                // extends the sequence.
                if (IsValidMultipleClick(Preferences.DoubleClickTimeMs))
                {
                    MultipleLeftClickCount++;
                    if (MultipleLeftClickCount >= 2)
                    {
                        // A second click within SlowClickMs attaches DblClick to the coming
                        // release. Otherwise QuickDblClick waits as pending, the timer restarts,
                        // and DoUpdate dispatches it after SlowClickMs of idle time unless another
                        // click comes first.
                        var acceptTime = IsTimeValidMultipleClick(Preferences.SlowClickMs);  
                        if(acceptTime)
                        {
                            AcceptedMultiClick = eMouseButtons.DblClick;
                            DoDispatchDoubleClickEvent = true;
                            PendingMouseDoubleClickEvent = false;
                            MultipleLeftClickCount = 0;
                        }
                        else
                        {
                            AcceptedMultiClick = eMouseButtons.QuickDblClick;
                            PendingMouseDoubleClickEvent = true;
                            MultipleLeftClickStartTime = DateTime.Now;
                            SlowDoubleClickAcceptTime = DateTime.Now;
                            SlowDoubleClickPosition = DesktopManager.ScreenMouse;
                        }
                    }
                    else
                    {
                        AcceptedMultiClick = eMouseButtons.None;
                    }
                }
                else
                {
                    // Outside the time or distance limits, this click starts a new sequence at the
                    // current position.
                    MultipleLeftClickStartTime = DateTime.Now;
                    MultipleLeftClickMouseX = MouseX;
                    MultipleLeftClickMouseY = MouseY;
                    MultipleLeftClickCount = 1;
                    AcceptedMultiClick = eMouseButtons.None;
                }
            }
            else
            {
                // Any non-left button breaks the sequence and cancels a pending quick double
                // click.
                MultipleLeftClickCount = 0;
                PendingMouseDoubleClickEvent = false;
            }

            // Button numbers as checked here: 1 left, 2 middle, 3 right; other values change no
            // bit.
            if (_button == 3) {
                mouse |= eMouseButtons.Right;
            }

            if (_button == 2) {
                mouse |= eMouseButtons.Middle;
            }

            // An event is queued only when the bitmask changes; pressing a button already marked
            // held queues none.
            if (mouse != DesktopManager.MouseButtons)
            {
                DesktopManager.AddMouseEvent(new MouseEventPacket(DesktopManager.ScreenMouse, mouse));
                DesktopManager.MouseButtons = mouse;
            }
        }
        /// <summary>
        /// Backing field of WrapCursorAroundScreen.
        /// </summary>
        private bool m_WrapCursorAroundScreen = false;

        /// <summary>
        /// Handles releases for this window; a left release also carries an immediate double click
        /// flagged by DoMouseDown.
        /// </summary>
        private void DoMouseUp(int _windowId, int _x, int _y, int _button)
        {
            // see comment in DoMouseDown
            if (_windowId != WindowDetails.WindowId || Windowing.IsIMECandidateWindowOpen())
                return;
            
            MostRecentUserStimulusTime = Environment.TickCount64;

            float pointsToPixels = PointsToPixelsScaleFactor;
            _x = (int)(_x * pointsToPixels);
            _y = (int)(_y * pointsToPixels);

            var mouse = DesktopManager.MouseButtons;

            if (_button == 1)
            {
                mouse &= ~eMouseButtons.Left;
                // AddDoubleClickIfAny can still drop the flag if the cursor moved too far since
                // the sequence started.
                if (DoDispatchDoubleClickEvent)
                {
                    AddDoubleClickIfAny(ref mouse);
                    DoDispatchDoubleClickEvent = false;
                }
            }
            if(_button == 3)
                mouse &= ~eMouseButtons.Right;
            if (_button == 2)
                mouse &= ~eMouseButtons.Middle;
            
            // The stored state is masked so a DblClick or QuickDblClick bit appears only in the
            // queued event, never in DesktopManager.MouseButtons.
            if (mouse != DesktopManager.MouseButtons)
            {
                DesktopManager.AddMouseEvent(new MouseEventPacket(DesktopManager.ScreenMouse, mouse));
                // keep only button and modifier bits
                DesktopManager.MouseButtons = (mouse & (eMouseButtons.Left | eMouseButtons.Right | eMouseButtons.Middle | eMouseButtons.AltMod | eMouseButtons.ControlMod | eMouseButtons.ShiftMod));
            }
        }

        /// <summary>
        /// Queues the pending quick double click at the position of the click that caused it, with
        /// ForceEventDispatch set; if the position check fails no event is queued, but the pending
        /// flags are cleared either way.
        /// </summary>
        private void DispatchMouseDoubleClick()
        {
            var mouse = DesktopManager.MouseButtons;
            
            AddDoubleClickIfAny(ref mouse);

            if (mouse != DesktopManager.MouseButtons)
            {
                DesktopManager.AddMouseEvent(new MouseEventPacket(SlowDoubleClickPosition, mouse) { ForceEventDispatch = true});
                // keep only button and modifier bits
                DesktopManager.MouseButtons = (mouse & (eMouseButtons.Left | eMouseButtons.Right | eMouseButtons.Middle | eMouseButtons.AltMod | eMouseButtons.ControlMod | eMouseButtons.ShiftMod));
            }
            
            PendingMouseDoubleClickEvent = false;
            DoDispatchDoubleClickEvent = false;
        }

        /// <summary>
        /// Set on a second click within SlowClickMs and consumed by the next left release.
        /// </summary>
        private bool DoDispatchDoubleClickEvent;
        /// <summary>
        /// Set while a quick double click waits for DoUpdate; cleared by dispatch, an immediate
        /// double click or any non-left press.
        /// </summary>
        private bool PendingMouseDoubleClickEvent;
        /// <summary>
        /// Which double-click bit the next AddDoubleClickIfAny may add; None means nothing is
        /// waiting.
        /// </summary>
        private eMouseButtons AcceptedMultiClick = eMouseButtons.None;
        
        /// <summary>
        /// Consumes AcceptedMultiClick: the bit is added only if the current mouse position is
        /// still close to the sequence start, and the value is reset and the sequence timer
        /// restarted whether or not it was added.
        /// </summary>
        void AddDoubleClickIfAny(ref eMouseButtons buttons) {
            if (AcceptedMultiClick != eMouseButtons.None) {
                if(IsPositionValidMultipleClick()) {
                    buttons |= AcceptedMultiClick;
                }
                AcceptedMultiClick = eMouseButtons.None;
                MultipleLeftClickStartTime = DateTime.Now;
            }
        }

        /// <summary>
        /// Horizontal amount is negated but not scaled, vertical amount is scaled by the
        /// point-to-pixel factor; each is passed twice, multiplied by ScrollingSpeed. With y = 1,
        /// factor 2 and speed 3, both vertical arguments are 6.
        /// </summary>
        private void DoMouseWheel(int _windowId, int _x, int _y, int _direction)
        {
            if (_windowId != WindowDetails.WindowId)
                return;
            
            MostRecentUserStimulusTime = Environment.TickCount64;
            float pointsToPixels = PointsToPixelsScaleFactor;
            
            _x *= -1;
            _y = (int)(_y * pointsToPixels);
			// NOTE: _direction is not used because the SDL wiki says that
            //       "As of SDL 2.0.18, if the mousewheel is flipped, x and y ... will also be inverted."
            
            DesktopManager.AddMouseEvent(new MouseEventPacket(
                DesktopManager.ScreenMouse,
                   DesktopManager.MouseButtons,
                   _y * Preferences.ScrollingSpeed,
                   _y * Preferences.ScrollingSpeed,
                   _x * Preferences.ScrollingSpeed,
                   _x * Preferences.ScrollingSpeed));
        }

// DND
		
		private void DoDragDrop(int windowId, OSDndEventArgs e)
		{
		    // Drop positions are scaled to pixels and queued under the list's monitor; DoUpdate
		    // publishes them on the next update.
		    if (windowId != WindowDetails.WindowId)
		        return;

		    MostRecentUserStimulusTime = Environment.TickCount64;
            
		    lock (m_OSDndEvents_Instant)
		    {
                var hdpiFactor = PointsToPixelsScaleFactor;
                m_OSDndEvents_Instant.Add(new OSDndEventArgs(e.Type, e.MouseX * hdpiFactor, e.MouseY*hdpiFactor, e.FileNames));
            }
		}
		
// Tools

        public ipoint PointToClient(ipoint point)
        {
            // Converts a screen point to window-relative coordinates by subtracting the native
            // window position, the inverse of PointToScreen.
            Windowing.GetPosition(WindowDetails, out var wx, out var wy);
            return new ipoint(point.x - wx, point.y - wy);
        }

        public void PointToScreen(int lx, int ly, out int sx, out int sy)
        {
            Windowing.GetPosition(WindowDetails, out var wx, out var wy);
            sx = wx + lx;
            sy = wy + ly;
        }
		
		/// <summary>
		/// Copies the current position so the next motion's movement can be measured against it.
		/// </summary>
		public void UpdatePreviousMousePositions()
		{
		    PreviousMouseX = MouseX;
		    PreviousMouseY = MouseY;
		}

        public MouseCursor Cursor
        {
            get => cursor;
            set
            {
                // Reference comparison: an equal but distinct cursor object still triggers
                // Windowing.SetCursor.
                if (ReferenceEquals(value, cursor)) {
                    return;
                }

                Windowing.SetCursor(value.NativeHandle);
                cursor = value;
            }
        }
    }
}
