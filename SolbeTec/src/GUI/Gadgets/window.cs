/*
 * Implements a desktop window gadget built on a three-by-three grid, with a title bar holding
 * close, minimize and maximize buttons, a client panel in the centre cell, an optional status bar,
 * resize grips and bookmark widgets. Every constructor runs InitWindow for defaults and event
 * hooks, and two of them also add a basic frame layout; Window_LayoutCreated then binds the child
 * gadgets by layout id and pushes cached title, icon and flag state into them, while the
 * WindowFlags setter toggles features by comparing old and new bits. The client panel is kept out
 * of the normal render pass and drawn by Window_RenderClient, and closing runs a vetoable preview,
 * then an animation, then Destroy. Resizing flows from preview mouse input that picks the dragged
 * edges, through mouse-down that fixes per-axis anchors, to mouse moves that compute new edges and
 * sizes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Animation;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Inspector;
using SolbeTec.Graphics;

namespace SolbeTec.GUI.Gadgets
{
    using static IDE;

    /// <summary>
    /// Edges being dragged during a resize, combined as bits; Resize_PreviewMouseInput sets at most
    /// one of Left/Right and at most one of Top/Bottom, so ChangeCursor only has to map single
    /// edges and the four corner pairs.
    /// </summary>
    [System.Flags]
    public enum eResizeFlags
    {
        None   = 0,
        /// <summary>
        /// One bit per edge so a corner drag is simply two edges OR-ed together, for example Top |
        /// Left for the top-left corner.
        /// </summary>
        Top    = 1 << 0,
        Left   = 1 << 1,
        Right  = 1 << 2,
        Bottom = 1 << 3
    }

    /// <summary>
    /// The debugger shows DebugBrowserSummary instead of the default type name when a Window is
    /// inspected.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{DebugBrowserSummary,nq}")]
    public class Window : Grid, IDesktopLinkGadget
    {
        #region Event Delegates

        /// <summary>
        /// Return value is read by StartCloseWindowProc: a false result cancels the close, any
        /// other result lets it continue.
        /// </summary>
        public delegate bool PreviewCloseDelegate(eWindowCloseReason reason);
        public delegate void OnCloseDelegate();
        public delegate void OnRestoreDelegate();

        #endregion

        #region Events

        /// <summary>
        /// Raised before anything is torn down so a dialog can veto the close; CloseReason is
        /// already set when listeners run.
        /// </summary>
        public WeakEventStruct<PreviewCloseDelegate> OnPreviewClose = new WeakEventStruct<PreviewCloseDelegate>();
        /// <summary>
        /// Raised once Closing has been set to true and before the close animation starts.
        /// </summary>
        public WeakEventStruct<OnCloseDelegate> OnCloseBegin = new WeakEventStruct<OnCloseDelegate>();
        /// <summary>
        /// Raised from CloseComplete when the close animation finishes, immediately before Destroy.
        /// </summary>
        public WeakEventStruct<OnCloseDelegate> OnCloseComplete = new WeakEventStruct<OnCloseDelegate>();
        /// <summary>
        /// Raised after the full height has been put back, either from the restore animation
        /// callback or directly when the animation is skipped.
        /// </summary>
        public WeakEventStruct<OnRestoreDelegate> OnRestoreWindow = new WeakEventStruct<OnRestoreDelegate>();
        /// <summary>
        /// Raised as soon as minimizing starts, not when the minimize animation finishes.
        /// </summary>
        public WeakEventStruct<OnRestoreDelegate> OnMinimizeWindow = new WeakEventStruct<OnRestoreDelegate>();
        /// <summary>
        /// Having any listener replaces the built-in maximize behaviour entirely: OnMaximizeClick
        /// raises this event and returns without touching anchors or flags.
        /// </summary>
        public WeakEventStruct<OnRestoreDelegate> OnMaximizeWindow = new WeakEventStruct<OnRestoreDelegate>();

        #endregion

        #region Delegate registration

        /// <summary>
        /// Only stored here; nothing in this class reads it.
        /// </summary>
        public Desktop DesktopLink { get; set; } = null;

        #endregion

        #region Private member variables

        /// <summary>
        /// Applied as pixel MaxWidth/MaxHeight in InitWindow; InitialiseDirection later turns
        /// MaxHeight/MaxWidth into the upper clamp for interactive resizing.
        /// </summary>
        private const int kDefaultMaxWindowWidth = 4000;
        private const int kDefaultMaxWindowHeight = 4000;

        /// <summary>
        /// Bound in Window_LayoutCreated from TitleBarID; until then it is null and Title,
        /// LocaliseTitle and LocaliseArgs fall back to their cached fields.
        /// </summary>
        protected TitleBar m_titleBar;
        /// <summary>
        /// Style names given to the grid cells by UpdateGridSize: the client panel cell gets the
        /// client style and every other cell the frame style.
        /// </summary>
        protected string m_clientStyle = "window_client_panel";
        protected string m_frameStyle  = "window_frame_panel";
        private Button m_closeButton;
        private Button m_minimizeButton;
        private Button m_maximizeButton;
        /// <summary>
        /// The status bar and the stack that hosts it; EnableStatusBar detaches the bar from its
        /// parent to hide it and re-inserts it at index 0 of the container to show it, so both must
        /// be found for either to work.
        /// </summary>
        private StackPanel m_statusBar;
        private StackPanel m_statusBarContainer;
        private WindowFrame m_bottomGrip;
        private WindowFrame m_cornerGrip;
        private WindowFrame m_bookmarkIcon;
        private WindowFrame m_bookmarkFrame;
        private Label m_bookmarkText;

        /// <summary>
        /// Cached values for the icon, user button icon and titles, so they can be set before the
        /// layout exists and applied when Window_LayoutCreated finds the gadgets.
        /// </summary>
        private Image      m_icon              = null;
        private string     m_iconpath          = "";
        private string     m_userbuttoniconpath = "";
        private string     m_title             = "";
        private string     m_localisedtitle    = "";
        /// <summary>
        /// Localisation arguments cached while there is no title bar; a null value means none are
        /// pushed to the title bar on layout creation.
        /// </summary>
        private string[]   m_localiseargs;
        private eWindowFlags m_flags;
        private Button     m_userButton;
        private string     m_UserButtonToolTip;
        private Button     m_acceptButton;
        private string     m_acceptButton_id;
        /// <summary>
        /// -1 means no bookmark; SetBookmarkIDValue shows the icon and number only for values 0 to
        /// 9.
        /// </summary>
        private int        m_windowBookmarkIDValue = -1;
        /// <summary>
        /// Per-axis resize state filled by InitialiseDirection and read by ResizeDirection; index 0
        /// is the vertical axis and index 1 the horizontal axis. The min and max hold pixel limits
        /// for the dimension during one drag.
        /// </summary>
        protected float[]      m_minDimension      = new float[2];
        protected float[]      m_maxDimension      = new float[2];
        /// <summary>
        /// The Content edge whose position is rewritten while dragging; eGUIEdge.Total marks an
        /// axis with no anchored edge, in which case only the dimension changes.
        /// </summary>
        protected eGUIEdge[]   m_posEdge           = new eGUIEdge[2];
        /// <summary>
        /// True when Height (index 0) or Width (index 1) was non-null at mouse down; only then is
        /// that dimension written back during the drag.
        /// </summary>
        protected bool[]       m_dimensionValid    = new bool[2];
        /// <summary>
        /// Multiplier applied to the size change to move the anchored edge (-1, 0 or 1), and the
        /// sign that turns mouse travel into size change (1 or -1).
        /// </summary>
        protected float[]      m_posDirection      = new float[2];
        protected float[]      m_dimensionDirection= new float[2];
        /// <summary>
        /// Handle from WindowManager.PushCursor; -1 means this window has no resize cursor pushed,
        /// and every removal resets it to -1.
        /// </summary>
        protected int          m_cursorID          = -1;
        protected string       m_cursorName        = "";

        protected bool m_focused                = false;

        /// <summary>
        /// Non-null only while a minimize or restore animation runs, which is what the Minimizing
        /// property reports; the animation's completion callback clears it.
        /// </summary>
        private AnimationSequence m_minimizingAnim = null;
        /// <summary>
        /// Heights saved by StoreHeightForAnim when minimizing begins and consumed by
        /// RestoreHeightForAnim; MinHeight is stashed because it would stop the window shrinking to
        /// just its title and status bar.
        /// </summary>
        private GUIMeasurement m_restoreMinHeight      = null;
        private GUIMeasurement m_restoreFullHeight     = null;
        private GUIMeasurement m_restoreMinimizedHeight= null;
        private GUIMeasurement m_restorePrevHeight     = null;

        /// <summary>
        /// Hard cap on a dimension during interactive resizing; the parameterless constructor
        /// replaces it with DesktopManager.CurrentMaxTextureSize, the other constructors keep 4096.
        /// </summary>
        private int DEFINITIVE_MAX_DIMENSION = 4096;

        #endregion

        #region Public properties

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        public string DebugBrowserSummary
        {
            // Used only by the DebuggerDisplay attribute; it calls FindDesktop() to include the
            // desktop's title.
            get => $"Window '{Title}' on desktop '{FindDesktop().Title}'";
        }

        public TitleBar WindowTitleBar
        {
            get => m_titleBar;
        }

        /// <summary>
        /// Found by the fixed layout id "title_button_stack" in Window_LayoutCreated; null when the
        /// layout has no such stack.
        /// </summary>
        public StackPanel TitleButtonStack { get; private set; }

        public Button MinimizeButton
        {
            get => m_minimizeButton;
        }

        /// <summary>
        /// Set once StartCloseWindowProc gets past the preview veto; it stops repeated closes,
        /// blocks minimizing and auto-sizing, and suppresses the drop shadow.
        /// </summary>
        public bool Closing { get; private set; } = false;

        /// <summary>
        /// Logical minimized state; Minimize sets it before the animation runs, so it can be true
        /// while Minimizing is also true.
        /// </summary>
        public bool Minimized { get; private set; } = false;

        public bool Minimizing
        {
            get => (m_minimizingAnim != null);
        }

        /// <summary>
        /// Setting goes through SetBookmarkIDValue so the bookmark icon and number are refreshed
        /// along with the stored value.
        /// </summary>
        public int Bookmark
        {
            get => m_windowBookmarkIDValue;
            set
            {
                SetBookmarkIDValue(value);
            }
        }

        /// <summary>
        /// Reads the height saved by StoreHeightForAnim: the previous height while minimized, the
        /// full height otherwise; both fields are filled only once a minimize has stored them.
        /// </summary>
        public float RestoreHeight
        {
            get
            {
                if (Minimized)
                    return m_restorePrevHeight.ToPixels(this);
                else
                    return m_restoreFullHeight.ToPixels(this);
            }
        }

        #region Style data

        /// <summary>
        /// Changing either style reruns UpdateGridSize so every grid cell is restyled straight
        /// away.
        /// </summary>
        [CSS("client_panel_style", "client panel style name", eCSSMode.Style)]
        public string ClientPanelStyle
        {
            get => m_clientStyle;
            set
            {
                m_clientStyle = value;
                UpdateGridSize();
            }
        }

        /// <summary>
        /// Same as ClientPanelStyle but for the non-client cells; it has no CSS attribute, so it is
        /// set only from code.
        /// </summary>
        public string WindowFrameStyle
        {
            get => m_frameStyle;
            set
            {
                m_frameStyle = value;
                UpdateGridSize();
            }
        }

        #endregion

        #region Layout Data

        /// <summary>
        /// Layout ids are defaulted in InitWindow and used to look up child gadgets in
        /// Window_LayoutCreated, and written out by Save; changing one after the layout is bound
        /// does not rebind the gadget.
        /// </summary>
        [CSS("client_panel_id", "client panel layout id", eCSSMode.Layout)]
        public string ClientPanelID
        {
            get;
            set;
        }

        [CSS("title_bar_id", "title bar layout id", eCSSMode.Layout)]
        public string TitleBarID
        {
            get;
            set;
        }

        [CSS("close_button_id", "close button layout id", eCSSMode.Layout)]
        public string CloseButtonID
        {
            get;
            set;
        }

        [CSS("minimize_button_id", "minimize button layout id", eCSSMode.Layout)]
        public string MinimizeButtonID
        {
            get;
            set;
        }

        [CSS("maximize_button_id", "maximize button layout id", eCSSMode.Layout)]
        public string MaximizeButtonID
        {
            get;
            set;
        }

        [CSS("status_bar_id", "status bar layout id", eCSSMode.Layout)]
        public string StatusBarID
        {
            get;
            set;
        }

        [CSS("bottom_grip_id", "bottom grip layout id", eCSSMode.Layout)]
        public string BottomGripID
        {
            get;
            set;
        }

        [CSS("corner_grip_id", "corner grip layout id", eCSSMode.Layout)]
        public string CornerGripID
        {
            get;
            set;
        }

        /// <summary>
        /// Private, yet still listed with CSS attributes so styles can redirect the bookmark
        /// gadgets; defaults come from InitWindow.
        /// </summary>
        [CSS("bookmark_icon_id", "bookmark icon layout id", eCSSMode.Layout)]
        private string BookmarkIconID
        {
            get;
            set;
        }

        [CSS("bookmark_text_id", "bookmark text layout id", eCSSMode.Layout)]
        private string BookmarkTextID
        {
            get;
            set;
        }

        [CSS("bookmark_frame_id", "bookmark frame layout id", eCSSMode.Layout)]
        private string BookmarkFrameID
        {
            get;
            set;
        }

        [CSS("icon_id", "window icon layout id", eCSSMode.Layout)]
        public string IconID
        {
            get;
            set;
        }

        /// <summary>
        /// When the icon gadget exists its ImagePath is the source of truth; before then the cached
        /// path is returned and later applied in Window_LayoutCreated.
        /// </summary>
        [CSS("icon", "icon displayed in window", eCSSMode.Style)]
        public string Icon
        {
            get
            {
                if (m_icon == null)
                {
                    return m_iconpath;
                }
                else
                {
                    return m_icon.ImagePath;
                }
            }
            set
            {
                // An empty or null path disables the icon gadget rather than leaving it showing a
                // blank image.
                bool _bvalid = !string.IsNullOrEmpty(value);

                m_iconpath = value;

                if (m_icon != null)
                {
                    m_icon.RequestDisabled = !_bvalid;
                    m_icon.ImagePath = value;
                }
            }

        }

        /// <summary>
        /// The tooltip is copied on assignment because UserButtonToolTip may have been set before
        /// the button was found.
        /// </summary>
        public Button UserButton
        {
            get => m_userButton;
            private set
            {
                m_userButton = value;
                if (m_userButton != null)
                    m_userButton.ToolTipLocalisationCaption = UserButtonToolTip;
            }
        }

        [CSS("user_button_id", "layout id for miscellaneous button in window frame for use as necessary ie. edit button etc.", eCSSMode.Layout)]
        public string UserButtonID
        {
            get;
            set;
        }

        [CSS("user_button_tooltip", "tooltip displayed for the user button", eCSSMode.Style)]
        public string UserButtonToolTip
        {
            get => m_UserButtonToolTip;
            set
            {
                m_UserButtonToolTip = value;
                if (m_userButton != null)
                    m_userButton.ToolTipLocalisationCaption = value;
            }
        }

        /// <summary>
        /// Same caching pattern as Icon: an empty path disables the user button, and the tooltip is
        /// reapplied whenever the icon changes.
        /// </summary>
        [CSS("user_button_icon", "icon displayed in the user button", eCSSMode.Style)]
        public string UserButtonIcon
        {
            get
            {
                if (UserButton == null)
                {
                    return m_userbuttoniconpath;
                }
                else
                {
                    return UserButton.Icon;
                }
            }
            set
            {
                m_userbuttoniconpath = value;

                if (UserButton != null)
                {
                    UserButton.RequestDisabled = string.IsNullOrEmpty(value);

                    UserButton.Icon = value;
                    UserButton.ToolTipLocalisationCaption = UserButtonToolTip;
                }
            }

        }

        /// <summary>
        /// The setter looks the button up immediately; if the layout is not built yet the lookup
        /// can give null, so Window_LayoutCreated looks it up again from the stored id. An empty id
        /// clears the accept button so Accept returns false.
        /// </summary>
        [CSS("accept_button_id", "the layout id of the button to trigger when accepting the window", eCSSMode.Layout)]
        public string AcceptButtonID
        {
            get => m_acceptButton_id;
            set
            {
                if (!string.IsNullOrEmpty(value))
                {
                    m_acceptButton = FindGadget<Button>(value, true);
                }
                else
                {
                    m_acceptButton = null;
                }
                m_acceptButton_id = value;
            }
        }

        /// <summary>
        /// The value is always cached in m_title so a title set before the layout exists is pushed
        /// into the title bar by Window_LayoutCreated.
        /// </summary>
        [CSS("title", "window title", eCSSMode.Style)]
        public string Title 
        {
            get
            {
                if (m_titleBar == null)
                {
                    return m_title;
                }
                else
                    return m_titleBar.Title; 
            }
            set
            {
                m_title = value;
                if (m_titleBar != null) 
                    m_titleBar.Title = value; 
            }
        }

        /// <summary>
        /// Same caching as Title; Window_LayoutCreated only pushes it when non-empty.
        /// </summary>
        [CSS("localise_title", "localised window title", eCSSMode.Style)]
        public string LocaliseTitle
        {
            get
            {
                if (m_titleBar == null)
                {
                    return m_localisedtitle;
                }
                else
                    return m_titleBar.LocaliseTitle; 
            }
            set 
            {
                m_localisedtitle = value;
                if (m_titleBar != null) 
                    m_titleBar.LocaliseTitle = value; 
            }
        }

        [CSS("localise_title_args", "localised window title args", eCSSMode.Style)]
        public string[] LocaliseArgs
        {
            get
            {
                if (m_titleBar == null)
                {
                    return m_localiseargs;
                }
                else
                    return m_titleBar.LocalisationArguments;
            }
            set
            {
                m_localiseargs = value;
                if (m_titleBar != null) 
                    m_titleBar.LocalisationArguments = value; 
            }
        }

        /// <summary>
        /// The setter compares each feature bit of the new value with the current m_flags and calls
        /// the matching Enable method only when that bit changes, so assigning the same flags again
        /// does nothing.
        /// </summary>
        [CSS("window_flags", "flags to determine functionality of window", eCSSMode.Style)]
        public eWindowFlags WindowFlags 
        {
            get
            {
                return m_flags;
            }
            set
            {
                // ResizeButton switches the resize mouse handlers on or off; which edges can
                // actually be dragged is decided separately by ResizeTop, ResizeBottom, ResizeLeft
                // and ResizeRight.
                bool _bcurrentResize = ((m_flags & eWindowFlags.ResizeButton) != 0) ? true : false;
                bool _bnewResize = ((value & eWindowFlags.ResizeButton) != 0) ? true : false;

                eWindowFlags _cbutton = value & eWindowFlags.CloseButton;
                eWindowFlags _mbutton = value & eWindowFlags.MinimizeButton;
                eWindowFlags _maxbutton = value & eWindowFlags.MaximizeButton;
                eWindowFlags _scrollbars = value & eWindowFlags.ScrollBars;
                eWindowFlags _statusbar = value & eWindowFlags.StatusBar;
                eWindowFlags _dragdisabled = value & eWindowFlags.DragDisabled;

                // Either auto-size bit counts; Window_UpdateSize is registered once when the first
                // bit appears and removed when both are gone, and it checks the individual bits
                // itself.
                bool _bnewAutoSize = ((value & (eWindowFlags.AutoSizeWidth | eWindowFlags.AutoSizeHeight)) != 0) ? true : false;
                bool _bcurrentAutoSize = ((m_flags & (eWindowFlags.AutoSizeWidth | eWindowFlags.AutoSizeHeight)) != 0) ? true : false;

                bool bNewBookmark = value.HasFlag(eWindowFlags.Bookmark);
                bool bOldBookmark = m_flags.HasFlag(eWindowFlags.Bookmark);

                // Example: m_flags has CloseButton and the new value lacks it, so _cbutton is 0
                // and differs from CloseButton, giving EnableCloseButton(false).
                if (_cbutton != (m_flags & eWindowFlags.CloseButton))
                {
                    EnableCloseButton((_cbutton == 0) ? false : true);
                }

                if (_mbutton != (m_flags & eWindowFlags.MinimizeButton))
                {
                    EnableMinimizeButton((_mbutton == 0) ? false : true);
                }

                if (_maxbutton != (m_flags & eWindowFlags.MaximizeButton))
                {
                    EnableMaximizeButton((_maxbutton == 0) ? false : true);
                }

                if (_bcurrentResize != _bnewResize)
                {
                    EnableResizing(_bnewResize);
                }

                if (_scrollbars != (m_flags & eWindowFlags.ScrollBars))
                {
                    EnableScrollBars((_scrollbars == 0) ? false : true);
                }

                if (_statusbar != (m_flags & eWindowFlags.StatusBar))
                {
                    EnableStatusBar((_statusbar == 0) ? false : true);
                }

                // DragDisabled is the inverse of dragging: when the bit is set EnableDragging
                // receives false.
                if (_dragdisabled != (m_flags & eWindowFlags.DragDisabled))
                {
                    EnableDragging(_dragdisabled == eWindowFlags.None ? true : false);
                }

                // Example: switching from AutoSizeWidth to AutoSizeHeight leaves both booleans
                // true, so the handler stays registered once rather than being added twice.
                if (_bnewAutoSize != _bcurrentAutoSize)
                {
                    if (_bnewAutoSize)
                    {
                        OnPostLayoutUpdate.DoEveryTime(Window_UpdateSize);
                    }
                    else
                    {
                        OnPostLayoutUpdate.Remove(Window_UpdateSize);
                    }
                }

                // Stored only after the Enable calls; the bookmark update below must come after
                // this because CanBookmark reads WindowFlags.
                m_flags = value;

                // The bookmark flag hooks UpdateBookmark into every layout update, since
                // CanBookmark also depends on whether a containing workspace exists, which can
                // change after the flag is set.
                if (bOldBookmark != bNewBookmark)
                {
                    if (bNewBookmark)
                        OnLayoutUpdate.DoEveryTime(Window_LayoutUpdateBookmark);
                    else
                        OnLayoutUpdate.Remove(Window_LayoutUpdateBookmark);

                    UpdateBookmark();
                }
            }
        }

        /// <summary>
        /// Animation name handed to AnimationManager.Begin when closing; InitWindow defaults it to
        /// "close_window".
        /// </summary>
        [CSS("close_anim", "the animation to play on closing the window", eCSSMode.Style)]
        public string CloseAnimation { get; set; }

        #endregion

        #region Client Code

        /// <summary>
        /// Client XML nodes received before the client panel exists, each with its layout instance;
        /// Window_LayoutCreated replays them through ProcessClient once the panel is found and then
        /// drops the cache.
        /// </summary>
        private Dictionary<System.Xml.XmlElement, LayoutInstanceID> m_clientNodes = null;
        private GUIBase m_clientPanel = null;
        /// <summary>
        /// A destroyed panel is reported as null, so callers never get a dead gadget.
        /// </summary>
        public GUIBase ClientPanel 
        {
            get 
            {
                if (m_clientPanel != null)
                {
                    if (!m_clientPanel.Destroyed)
                        return m_clientPanel;
                }

                return null;
            }
            set
            {
                // The old panel is unhooked and has AllowRender restored; the new one gets
                // AllowRender false because Window_RenderClient draws it itself, with the
                // translation it needs, during the window's own render.
                if (value != m_clientPanel)
                {
                    if (m_clientPanel != null)
                    {
                        m_clientPanel.OnClientRender.Remove(Window_ClientRenderEvent);
                        m_clientPanel.OnPostClientRender.Remove(Window_PostClientRenderEvent);
                        m_clientPanel.OnFocusAccept.Remove(AcceptFlow);

                        m_clientPanel.AllowRender = true;
                    }

                    if (value != null)
                    {
                        value.OnClientRender.DoEveryTime(Window_ClientRenderEvent);
                        value.OnPostClientRender.DoEveryTime(Window_PostClientRenderEvent);
                        value.OnFocusAccept.DoEveryTime(AcceptFlow);

                        value.AllowRender = false;
                    }

                    m_clientPanel = value;
                }
            }
        }

        /// <summary>
        /// Black with no alpha is returned when there is no client panel; setting the colour
        /// without a panel is ignored.
        /// </summary>
        public Colour ClientColour
        {
            get
            {
                var _colour = Colour.NOALPHA_Black;
                if (ClientPanel != null)
                {
                    _colour = ClientPanel.ContentColour;
                }

                return _colour;
            }

            set
            {
                if (ClientPanel != null)
                {
                    ClientPanel.ContentColour = value;
                }
            }
        }

        /// <summary>
        /// Returns 0 without a client panel. The setter keeps the non-client part fixed: with a
        /// 600-pixel window and 560-pixel client, the chrome is 40, so ClientHeight = 0 sets Height
        /// to 40 pixels, which is how Minimize collapses without animation.
        /// </summary>
        public float ClientHeight
        {
            get
            {
                if (ClientPanel == null)
                    return 0;

                return ClientPanel.RelativeContentRect.h;
            }
            set
            {
                float nonClientHeight = (ClientPanel != null) ? RelativeContentRect.h - ClientPanel.RelativeContentRect.h : RelativeContentRect.h;
                Height = new GUIMeasurement(value + nonClientHeight, eGUIMeasurementMode.Pixel);
            }
        }


        #endregion

        #region Desktop and Docking
        /// <summary>
        /// When docked, inspectable binding, model binding and gadget lookups are also forwarded to
        /// the client panel, which is not reached through the base traversal in that state.
        /// </summary>
        public bool Docked { get; internal set; } = false;
        public string DockTitle { get; set; }

        public TabItem LinkedWorkspace;

        #endregion

        #region Other Destroy things

        /// <summary>
        /// Stays NotClosed until a close starts; it is written before the preview event, so a
        /// vetoed close still leaves the reason behind.
        /// </summary>
        public eWindowCloseReason CloseReason { get; private set; } = eWindowCloseReason.NotClosed;

        #endregion

        /// <summary>
        ///  if true will automatically add a workspace tab window with the window title 
        /// </summary>
        [CSS("add_to_workspace", "", eCSSMode.Style)]
        public bool AddToWorkspace { get; set; } = false;

        /// <summary>
        ///  the size of the shadow to be drawn behind the window client panel
        /// </summary>
        [CSS("drop_shadow_spread", "", eCSSMode.Style)]
        public GUIMeasurement DropShadowSpread { get; set; }

        /// <summary>
        /// Style built from DropShadowStyleName; only its Frame and ContentColour are used, by
        /// RenderDropShadow.
        /// </summary>
        private GUIStyle m_dropshadow;
        private string m_dropShadowStyleName;
        /// <summary>
        /// use a shadow style from a window_background style to give the window a drop shadow. Use DropShadowSpread to
        /// set the size of the shadow
        /// </summary>
        [CSS("drop_shadow_style", "", eCSSMode.Style)]
        public string DropShadowStyleName
        {
            get => m_dropShadowStyleName;
            // RenderDropShadow is removed before being added so setting the name repeatedly never
            // registers it twice; clearing the name leaves it registered, but it then returns at
            // once because m_dropshadow is null.
            set
            {
                m_dropShadowStyleName = value;

                m_dropshadow = string.IsNullOrEmpty(value) ? null : new GUIStyle(value);

                if (m_dropshadow != null)
                {
                    OnPreRender.Remove(RenderDropShadow);
                    OnPreRender.DoEveryTime(RenderDropShadow);

                    // If the frame texture is still loading, a one-shot load handler requests
                    // another render so the shadow appears once the texture arrives.
                    if (m_dropshadow.Frame?.Valid == true && 
                        !m_dropshadow.Frame.FrameTexture.IsLoaded)
                    {
                        m_dropshadow.Frame.FrameTexture.OnLoad.DoOnce((_) => { RequireRender = true; });
                    }
                }

                RequireRender = true;
            }
        }

        /// <summary>
        /// Runs before the window's own render; it draws nothing when the style, its frame or the
        /// spread is missing, or while closing.
        /// </summary>
        private void RenderDropShadow(System.TimeSpan _deltatime, rect _contentarea)
        {
            if (m_dropshadow == null || m_dropshadow.Frame == null || !m_dropshadow.Frame.Valid || DropShadowSpread == null || Closing)
                return;

            // The content area is extruded by the spread converted to pixels, so an 8-pixel spread
            // draws the frame 8 pixels beyond the window's content rect.
            rect _r = _contentarea.Extrude(DropShadowSpread.ToPixels(this));

            // we need to extrude by the drop shadow spread amount
            m_dropshadow.Frame.RenderFrame(_r.x, _r.y, _r.w, _r.h, m_dropshadow.ContentColour, DPIPixelToScreenConversion);

        }

        #endregion

        #region constructors

        /// <summary>
        /// Builds a complete window: defaults from InitWindow, then explicit pixel position and
        /// size, flags, title, and finally the basic frame layout.
        /// </summary>
        public Window(string _title, int _x, int _y, int _w, int _h, eWindowFlags _flags, object _owner)
                    : base("window", "grid_container")
        {
            Owner = _owner;

            // Must come first because it writes the default 800x600 size, which the pixel values
            // below overwrite.
            InitWindow("window");

            Left = new GUIMeasurement(_x, eGUIMeasurementMode.Pixel);
            Top = new GUIMeasurement(_y, eGUIMeasurementMode.Pixel);
            Width = new GUIMeasurement(_w, eGUIMeasurementMode.Pixel);
            Height = new GUIMeasurement(_h, eGUIMeasurementMode.Pixel);

            // Set before AddBasicLayout because that method reads the Borderless bit to choose the
            // layout.
            WindowFlags = _flags;

            Title = _title;

            // The title was set before the layout exists, so it is held in m_title and applied
            // when the title bar is found.
            AddBasicLayout();
        }

        /// <summary>
        /// Leaves the window without any layout; the caller is expected to add one, so no child
        /// gadgets are bound until then.
        /// </summary>
        public Window()
            : base("window", "grid_container")
        {
            // Caps interactive resizing at the current maximum texture size instead of the fixed
            // 4096.
            DEFINITIVE_MAX_DIMENSION = DesktopManager.CurrentMaxTextureSize;
            InitWindow("window");
        }

        /// <summary>
        ///  simplified constructor to create a window with no title and default grid configuration
        /// </summary>
        /// <param name="_flags"> window flags that will determine basic nature of the window</param>
        public Window(eWindowFlags _flags)
             : base("window", "grid_container")
        {
            // Flags are set before AddBasicLayout since the Borderless bit selects which frame
            // layout is loaded.
            InitWindow("window");
            WindowFlags = _flags;
            AddBasicLayout();
        }

        /// <summary>
        /// Applies the given style but adds no layout and does not set flags; _renderContent keeps
        /// the base RenderContent hook.
        /// </summary>
        public Window(string _type, string _style, bool _renderContent = false) : base(_type, "grid_container")
        {
            InitWindow(_style, _renderContent);
        }

        /// <summary>
        /// Shared setup for every constructor: hooks mouse preview, focus and accept handling, sets
        /// default limits, size and layout ids, and arranges for the client panel to be drawn by
        /// Window_RenderClient.
        /// </summary>
        protected void InitWindow(string _style, bool _renderContent = false)
        {
            OnPreviewMouseInput.DoEveryTime(Window_PreviewMouseInput);

            // sensible sizes
            MaxWidth = new GUIMeasurement(kDefaultMaxWindowWidth, eGUIMeasurementMode.Pixel);
            MaxHeight = new GUIMeasurement(kDefaultMaxWindowHeight, eGUIMeasurementMode.Pixel);

            // we draw the title content of a title bar and render the contents of the window as separate entities
            UseRenderTarget = false;

            // Reset so a fresh window reports NotClosed even before any close attempt.
            CloseReason = eWindowCloseReason.NotClosed;

            // Virtual so subclasses can replace the row and column layout before any size is
            // applied.
            InitWindowGrid();

            // Default size in DPI-scaled pixels; the full constructor replaces it with plain
            // pixels.
            Width = GUIMeasurement.DpiPixels(800);
            Height = GUIMeasurement.DpiPixels(600);

            // default the layout ids
            ClientPanelID = "window_client_panel";
            TitleBarID = "window_title_bar";
            CloseButtonID = "window_close_button";
            MinimizeButtonID = "window_minimize_button";
            MaximizeButtonID = "window_maximize_button";
            BottomGripID = "window_bottom_grip";
            CornerGripID = "window_corner_grip";
            BookmarkIconID = "bookmark_icon";
            BookmarkTextID = "bookmark_text";
            BookmarkFrameID = "bookmark_frame";
            StatusBarID = "window_status_bar";
            IconID = "window_icon";
            UserButtonID = "window_user_button";

            // The style is applied after the layout ids so any style-driven CSS values override
            // the defaults set just above.
            StyleName = _style;

            OnLayoutCreated.DoEveryTime(Window_LayoutCreated);

            // Unless asked otherwise, the base content render is removed so the window draws only
            // through Window_RenderClient and its children.
            if (!_renderContent)
                OnRender.Remove(RenderContent);

            OnRender.DoEveryTime(Window_RenderClient);
            OnFocus.DoEveryTime(Window_FocusChanged);
            OnFocusAccept.DoEveryTime(AcceptFlow);

            // allow custom render to be called within scissors
            AllowClientRenderEvent = false;

            CloseAnimation = "close_window";
        }

        /// <summary>
        /// Three rows (title, client, status bar) by three columns (left border, centre, right
        /// border); the Auto tracks take their content size and the centre track takes all
        /// remaining space.
        /// </summary>
        protected virtual void InitWindowGrid()
        {
            GridRowLayout = new GridLayout[]
            {
                new GridLayout(0, eGridLayoutMode.Auto), // title
                new GridLayout(1f, eGridLayoutMode.RemainderProportion), // client panel
                new GridLayout(0, eGridLayoutMode.Auto) // status bar
            };

            GridColumnLayout = new GridLayout[]
            {
                new GridLayout(0, eGridLayoutMode.Auto), // left resize
                new GridLayout(1f, eGridLayoutMode.RemainderProportion), // client panel / title / grips
                new GridLayout(0, eGridLayoutMode.Auto), // right resize
            };
        }

        /// <summary>
        /// Borderless windows also get the "borderless_window" style; the chosen frame layout is
        /// looked up by name and added, then LayoutCreated is called.
        /// </summary>
        protected void AddBasicLayout()
        {
            if ((WindowFlags & eWindowFlags.Borderless) != 0)
            {
                StyleName = "borderless_window";
                LayoutManager.AddLayout(this, LayoutManager.RetrieveLayoutID("BasicBorderlessWindowFrame"));
            }
            else
            {
                LayoutManager.AddLayout(this, LayoutManager.RetrieveLayoutID("BasicWindowFrame"));
            }

            LayoutCreated();
        }

        #endregion

        #region Interface


        /// <summary>
        /// Skips all work when the same inspectable is already bound; when docked the client panel
        /// is bound first, then the window itself.
        /// </summary>
        public override void BindInspectable(InspectableAttribute _inspectable, bool _recurse = true)
        {
            if (BoundInspectable == _inspectable)
                return;

            if (Docked)
                ClientPanel?.BindInspectable(_inspectable, _recurse);

            base.BindInspectable(_inspectable, _recurse);
        }

        public override void SetInspectableTargets(IEnumerable<object> _objects, bool _recurse = true)
        {
            if (Docked)
                ClientPanel?.SetInspectableTargets(_objects, _recurse);

            base.SetInspectableTargets(_objects, _recurse);
        }

        public override void CoalesceInspectables(object[] _objects, bool _recurse = true)
        {
            if (Docked)
                ClientPanel?.CoalesceInspectables(_objects, _recurse);

            base.CoalesceInspectables(_objects, _recurse);
        }

        public override void UnbindInspectable()
        {
            if (Docked)
                ClientPanel?.UnbindInspectable();

            base.UnbindInspectable();
        }

        public override void BindModelObject(SolbeTec.Resources.IChangeable _obj)
        {
            if (Docked && ClientPanel != null)
            {
                ClientPanel.BindModelObject(_obj);
            }

            base.BindModelObject(_obj);
        }

        public override void UnbindModelObject()
        {
            if (Docked && ClientPanel != null)
            {
                ClientPanel.UnbindModelObject();
            }

            base.UnbindModelObject();
        }

        /// <summary>
        /// When docked, the client panel is checked first, matching its own layout id and then
        /// searching it recursively whatever _recurse says; only if that fails does the normal grid
        /// search run.
        /// </summary>
        public override GUIBase FindGadget(string _layoutid, bool _recurse = true)
        {
            var _client = ClientPanel;

            if (Docked && _client != null)
            {
                if (_client.LayoutID != null && 
                    _client.LayoutID.Name == _layoutid)
                {
                    return _client;
                }

                var _gadget = _client.FindGadget(_layoutid, true);

                if (_gadget != null)
                    return _gadget;
            }

            return base.FindGadget(_layoutid, _recurse);
        }

        /// <summary>
        /// The base search runs first; when docked the client panel is added on an exact type
        /// match, or on any instance when _includederived is set, and is searched with context
        /// menus included.
        /// </summary>
        public override void FindGadgets(System.Type _type, List<GUIBase> _gadgets, bool _recurse = true, bool _includederived = false, bool _includeContextMenu = true)
        {
            base.FindGadgets(_type, _gadgets, _recurse, _includederived, _includeContextMenu);

            var _client = ClientPanel;

            if (Docked && _client != null)
            {
                if (_client.GetType() == _type || (_includederived && _type.IsInstanceOfType(_client)))
                {
                    _gadgets.Add(_client);
                }

                if (_recurse)
                    _client.FindGadgets(_type, _gadgets, _recurse, _includederived, true);
            }
        }

        /// <summary>
        /// The callback's result for the client panel decides whether the traversal descends into
        /// it, as in the base traversal.
        /// </summary>
        public override void TraverseGadgets(System.Func<GUIBase, bool> _func, bool _includeContextMenu = true)
        {
            base.TraverseGadgets(_func, _includeContextMenu);

            var _client = ClientPanel;

            if (Docked && _client != null)
            {
                if (_func(_client))
                    _client.TraverseGadgets(_func, _includeContextMenu);
            }
        }

        /// <summary>
        /// Any resize cursor is released before destruction so it does not stay on screen; only the
        /// restore and maximize listeners are cleared here.
        /// </summary>
        public override void Destroy()
        {
            IDE.WindowManager.RemoveCursor(m_cursorID);
            m_cursorID = -1;

            OnRestoreWindow.ClearListeners();
            OnMaximizeWindow.ClearListeners();

            base.Destroy();

            // Destroy the copy elements created at construction
            if (m_statusBar != null)
            {
                // The status bar may have been detached from the tree by EnableStatusBar, so it is
                // destroyed here in case the base destroy never reached it.
                if (!m_statusBar.Destroyed)
                    m_statusBar.Destroy();
            }
        }

        /// <summary>
        /// Needs both the bar and its container from the layout; hiding detaches the bar and marks
        /// the container layout dirty, showing re-inserts it at the top of the container.
        /// </summary>
        private void EnableStatusBar(bool _enable)
        {
            if (m_statusBarContainer != null && m_statusBar != null)
            {
                if (!_enable)
                {
                    GUIBase _parent = m_statusBar.parent;
                    if (_parent != null)
                    {
                        _parent.RemoveGadget(m_statusBar);
                        m_statusBarContainer.Layout.DirtyLayout = true;
                    }
                }
                else
                {
                    m_statusBarContainer.AddGadget(m_statusBar, 0);
                }
            }
        }

        /// <summary>
        /// Keeps the context menu's close entry in step with the button. The click handler is added
        /// only when the button was disabled, so enabling twice never adds it twice; disabling
        /// always removes it.
        /// </summary>
        private void EnableCloseButton(bool _enable)
        {
            if (_enable)
            {
                if (ContextMenu != null)
                {
                    ContextMenu.ActivateEntry("menu_close_window", true);
                }

                if (m_closeButton != null)
                {
                    if (m_closeButton.RequestDisabled)
                    {
                        m_closeButton.RequestDisabled = false;
                        m_closeButton.OnButtonClick.DoEveryTime(OnCloseButtonClick);
                    }
                }
            }
            else
            {
                if (ContextMenu != null)
                {
                    ContextMenu.ActivateEntry("menu_close_window", false);
                }

                if (m_closeButton != null)
                {
                    m_closeButton.RequestDisabled = true;
                    m_closeButton.OnButtonClick.Remove(OnCloseButtonClick);
                }
            }
        }

        /// <summary>
        /// Same pattern as the close button, using the maximize menu entry and OnMaximizeClick.
        /// </summary>
        private void EnableMaximizeButton(bool _enable)
        {
            if (_enable)
            {
                if (ContextMenu != null)
                {
                    ContextMenu.ActivateEntry("menu_maximize_window", true);
                }

                if (m_maximizeButton != null)
                {
                    if (m_maximizeButton.RequestDisabled)
                    {
                        m_maximizeButton.RequestDisabled = false;
                        m_maximizeButton.OnButtonClick.DoEveryTime(OnMaximizeClick);
                    }
                }
            }
            else
            {
                if (ContextMenu != null)
                {
                    ContextMenu.ActivateEntry("menu_maximize_window", false);
                }

                if (m_maximizeButton != null)
                {
                    m_maximizeButton.RequestDisabled = true;
                    m_maximizeButton.OnButtonClick.Remove(OnMaximizeClick);
                }
            }
        }

        /// <summary>
        /// Same pattern again, but the handler is attached to OnButtonStateChange so the button's
        /// pressed state drives Minimize.
        /// </summary>
        private void EnableMinimizeButton(bool _enable)
        {
            if (_enable)
            {
                if (ContextMenu != null)
                {
                    ContextMenu.ActivateEntry("menu_minimize_window", true);
                }

                if (m_minimizeButton != null)
                {
                    if (m_minimizeButton.RequestDisabled)
                    {
                        m_minimizeButton.RequestDisabled = false;
                        m_minimizeButton.OnButtonStateChange.DoEveryTime(Minimize);
                    }
                }
            }
            else
            {
                if (ContextMenu != null)
                {
                    ContextMenu.ActivateEntry("menu_minimize_window", false);
                }

                if (m_minimizeButton != null)
                {
                    m_minimizeButton.RequestDisabled = true;
                    m_minimizeButton.OnButtonStateChange.Remove(Minimize);
                }
            }
        }


        /// <summary>
        /// Adds or removes the four resize mouse handlers together, then refreshes the grips.
        /// </summary>
        private void EnableResizing(bool _enable)
        {
            if (_enable)
            {
                OnMouseDown.DoEveryTime(Resize_OnMouseDown);
                OnMouseUp.DoEveryTime(Resize_OnMouseUp);
                OnMouseMove.DoEveryTime(Resize_OnMouseMove);
                OnLeave.DoEveryTime(Resize_OnLeave);
            }
            else
            {
                OnMouseDown.Remove(Resize_OnMouseDown);
                OnMouseUp.Remove(Resize_OnMouseUp);
                OnMouseMove.Remove(Resize_OnMouseMove);
                OnLeave.Remove(Resize_OnLeave);
            }

            CheckResizeGrips();
        }

        /// <summary>
        /// All grips are disabled first; the bottom grip comes back only for ResizeBottom windows
        /// that are neither minimized nor minimizing, and the corner grip additionally needs
        /// ResizeRight.
        /// </summary>
        private void CheckResizeGrips()
        {
            if (m_bottomGrip != null)
                m_bottomGrip.RequestDisabled = true;
            if (m_cornerGrip != null)
                m_cornerGrip.RequestDisabled = true;

            if (!Minimized && !Minimizing)
            {
                if ((m_flags & eWindowFlags.ResizeBottom) != 0)
                {
                    if (m_bottomGrip != null)
                        m_bottomGrip.RequestDisabled = false;
                    if ((m_flags & eWindowFlags.ResizeRight) != 0 && m_cornerGrip != null)
                        m_cornerGrip.RequestDisabled = false;
                }
            }
        }

        /// <summary>
        /// Only a ScrollPanel client is restyled. Enabling prefixes "scrollable_" to the panel
        /// style and "window_" to each scroll bar style.
        /// </summary>
        private void EnableScrollBars(bool _enable)
        {
            if (ClientPanel != null)
            {
                if (_enable)
                {
                    if (ClientPanel is ScrollPanel _sp)
                    {
                        _sp.StyleName = "scrollable_" + _sp.StyleName;

                        if (_sp.ScrollBars[0] != null)
                        {
                            _sp.ScrollBars[0].StyleName = "window_" + _sp.ScrollBars[0].StyleName;
                        }

                        if (_sp.ScrollBars[1] != null)
                        {
                            _sp.ScrollBars[1].StyleName = "window_" + _sp.ScrollBars[1].StyleName;
                        }
                    }
                }
                else
                {
                    // we should remove scrollbars

                    if (ClientPanel is ScrollPanel _sp)
                    {
                        // Removes the first "scrollable_" found, which is 11 characters long, so
                        // "scrollable_panel" becomes "panel".
                        int result = _sp.StyleName.IndexOf("scrollable_");
                        if (result >= 0)
                            _sp.StyleName = _sp.StyleName.Remove(result, 11);
                    }

                    // no management really required its handled at render time
                }
            }
        }

        /// <summary>
        /// Dragging is turned off by clearing the title bar's drag target rather than by removing
        /// handlers.
        /// </summary>
        private void EnableDragging(bool _enable)
        {
            if (m_titleBar != null)
            {
                m_titleBar.DragGadget = _enable ? this : null;
            }
        }


        /// <summary>
        /// After the base resizes the grid, each cell is restyled; because this resets the client
        /// style, the scroll-bar prefix is reapplied right after from the ScrollBars flag.
        /// </summary>
        protected override void UpdateGridSize()
        {
            base.UpdateGridSize();

            if (ClientPanel != null)
            {
                int _size = GridCells.Count;
                for (int i = 0; i < _size; ++i)
                {
                    GUIBase _cell = GridCells[i];

                    if (_cell == ClientPanel)
                    {
                        _cell.StyleName = m_clientStyle;
                    }
                    else
                    {
                        _cell.StyleName = m_frameStyle;
                    }
                }

                EnableScrollBars((m_flags & eWindowFlags.ScrollBars) != 0);
            }
        }

        /// <summary>
        /// The window's context menu is attached to the title bar, close button and minimize button
        /// so right-clicking them opens it, skipping any that already have it.
        /// </summary>
        protected void AttachContextMenu()
        {
            ContextMenu _cm = ContextMenu;
            if (_cm == null)
                return;

            if (m_titleBar != null)
            {
                if (m_titleBar.ContextMenu != _cm)
                {
                    _cm.AttachToGadget(m_titleBar);
                }
            }

            if (m_closeButton != null)
            {
                if (m_closeButton.ContextMenu != _cm)
                {
                    _cm.AttachToGadget(m_closeButton);
                }
            }

            if (m_minimizeButton != null)
            {
                if (m_minimizeButton.ContextMenu != _cm)
                {
                    _cm.AttachToGadget(m_minimizeButton);
                }
            }
        }

        /// <summary>
        /// The close entry runs the same path as the close button; the minimize entry toggles
        /// between minimized and restored.
        /// </summary>
        protected void AttachContextMenuEvents()
        {
            if (ContextMenu != null)
            {
                MenuEntry _close = ContextMenu.RetrieveEntry("menu_close_window", true);

                if (_close != null)
                {
                    _close.OnButtonClick.DoEveryTime(OnCloseButtonClick);
                }

                MenuEntry _minimize = ContextMenu.RetrieveEntry("menu_minimize_window", true);

                if (_minimize != null)
                {
                    _minimize.OnButtonClick.DoEveryTime(() => Minimize(!Minimized));
                }
            }
        }

        /// <summary>
        /// Ignored while already closing or after destruction, so repeated clicks start only one
        /// close.
        /// </summary>
        private void StartCloseWindowProc(eWindowCloseReason _reason)
        {
            if (!Closing && !Destroyed)
            {
                CloseReason = _reason;

                // early window close to allow dialogs and windows to cancel the exit
                if (OnPreviewClose.HasListeners)
                {
                    // The event result is cast to bool?, so only an explicit false cancels; a null
                    // or non-bool result lets the close go on.
                    var _result = OnPreviewClose.Throw(_reason) as bool?;

                    if (_result == false)
                        return;
                }

                // From here on the close cannot be cancelled.
                Closing = true;

                if (OnCloseBegin.HasListeners)
                    OnCloseBegin.Throw();

                // close the window and destroy it
                MinHeight = null;
                // MinHeight is cleared just before this so the close animation can shrink the
                // window; CloseComplete runs when the animation ends.
                AnimationManager.Begin(this, CloseAnimation, CloseComplete);

                // The click handler is removed so the button cannot trigger another close while
                // the animation plays.
                if (m_closeButton != null)
                    m_closeButton.OnButtonClick.Remove(OnCloseButtonClick);
            }
        }

        /// <summary>
        /// The callback returns true for every gadget so the traversal visits the whole tree and
        /// turns off mouse handling on each.
        /// </summary>
        private void DisableMouseEvents()
        {
            TraverseGadgets((_g) => { _g.HandleMouseEvents = false; return true; }, false);
        }

        
        /// <summary>
        /// The title button and the context menu entry both close with the Cancel reason.
        /// </summary>
        public virtual void OnCloseButtonClick()
        {
            StartCloseWindowProc(eWindowCloseReason.Cancel);
        }

        public virtual void Close(eWindowCloseReason _reason = eWindowCloseReason.Cancel)
        {
            StartCloseWindowProc(_reason);
        }

        /// <summary>
        /// Animation completion callback: listeners run while the window still exists, then it is
        /// destroyed.
        /// </summary>
        protected void CloseComplete()
        {
            if (OnCloseComplete.HasListeners)
                OnCloseComplete.Throw();

            Destroy();
        }

        /// <summary>
        /// Simulates a click on the accept button; returns false when no accept button was found.
        /// Hooked to focus-accept on both the window and the client panel.
        /// </summary>
        public bool Accept()
        {
            if (m_acceptButton != null)
            {
                m_acceptButton.ClickButton();
                return true;
            }

            return false;
        }

        /// <summary>
        /// The minimize button's pressed state is synced on every call, even when nothing else
        /// changes. Nothing else happens while closing or destroyed.
        /// </summary>
        public void Minimize(bool _minimize, bool _skipAnimation)
        {
            if (m_minimizeButton != null)
            {
                m_minimizeButton.Pressed = _minimize;
            }

            if (Minimized != _minimize)
            {
                if (!Closing && !Destroyed)
                {
                    Minimized = _minimize;
                    // If an animation is still running, it is aborted and no heights are stored,
                    // because the heights saved when the earlier minimize started are still the
                    // ones to return to.
                    if (m_minimizingAnim != null)
                    {
                        AnimationManager.Abort(m_minimizingAnim);
                        m_minimizingAnim = null;
                    }
                    // storing the current height is done on minimizing because the user can interact with titlebar
                    // to dock and restore the window. OnMouseUp for the titlebar (and this calls restore window)
                    // happens before the Update on the window (i think this is because children come before the parent
                    // therefore can never be sure if you'll be able to grab the height)
                    else if (_minimize)
                    {
                        StoreHeightForAnim(true);
                    }

                    // The client panel is re-enabled before the restore starts so it is usable
                    // during the animation.
                    if (!_minimize)
                    {
                        if (ClientPanel != null)
                            ClientPanel.RequestDisabled = false;
                    }

                    // Grips are refreshed after Minimized changes, which hides them whenever the
                    // window is minimized.
                    CheckResizeGrips();

                    if (!_skipAnimation)
                    { 
                        // Example: a 300-pixel height in a 600-pixel parent is turned into the
                        // matching percentage so the restore animation works in the same unit as
                        // the stored full height.
                        if (!_minimize && m_restoreFullHeight.mode == eGUIMeasurementMode.Percentage)
                        {
                            if (Height.IsPixelish)
                            {
                                // if we are in percentage and our measurement was one with pixels (can happen if we are resizing a window)
                                // then we need to convert pixel to percentage
                                Height = GUIMeasurement.Percentage(GUILayout.ConvertPixelToPercentage(Height.ToPixels(this), ParentDimensions.y));
                            }
                        }

                        // The callback checks Minimized again when the animation ends, since a
                        // later call may have flipped it; a restore puts the height back and
                        // notifies, a minimize disables the client panel.
                        m_minimizingAnim = AnimationManager.Begin(this, _minimize ? "minimize_window" : "minimize_restore_window", () =>
                        {
                            m_minimizingAnim = null;

                            if (!Closing && !Destroyed)
                            {
                                if (Minimized == false)
                                {
                                    RestoreHeightForAnim();
                                    if (OnRestoreWindow.HasListeners)
                                        OnRestoreWindow.Throw();
                                }
                                else if (ClientPanel != null)
                                {
                                    ClientPanel.RequestDisabled = true;
                                }
                            }
                        });
                    }
                    else
                    {
                        // Without animation, minimizing collapses the window to its chrome by
                        // setting ClientHeight to 0.
                        if (_minimize)
                        {
                            ClientHeight = 0;
                            if (ClientPanel != null)
                                ClientPanel.RequestDisabled = true;
                        }
                        else
                        {
                            RestoreHeightForAnim();
                            if (OnRestoreWindow.HasListeners)
                                OnRestoreWindow.Throw();
                        }
                    }

                    // Raised immediately for both paths, before any minimize animation finishes.
                    if (_minimize && OnMinimizeWindow.HasListeners)
                        OnMinimizeWindow.Throw();
                }
            }
        }

        /// <summary>
        /// Maximize state: the four Content anchors and the flags in effect before maximizing, both
        /// put back on unmaximize.
        /// </summary>
        private bool m_bMaximized = false;
        private GUIMeasurement[] m_storedContentAnchors = null;
        private eWindowFlags m_restoreWindowFlags;

        /// <summary>
        /// Toggles maximize. Maximizing saves the four Content anchors and sets each to 0 native
        /// pixels so the window spans its parent, then removes resizing and disables dragging
        /// through the WindowFlags setter so the handlers follow.
        /// </summary>
        private void OnMaximizeClick()
        {
            if (OnMaximizeWindow.HasListeners)
            {
                OnMaximizeWindow.Throw();
                return;
            }

            if (!m_bMaximized)
            {
                // A fresh array is made each time; the saved entries are the existing measurement
                // objects.
                m_storedContentAnchors = new GUIMeasurement[4];
                for(int i = 0; i < 4; ++i)
                {
                    var _m = Content[i];
                    m_storedContentAnchors[i] = _m;
                    Content[i] = GUIMeasurement.NativePixels(0);
                }

                m_bMaximized = true;
                // Captured before the edits below so unmaximizing restores exactly the previous
                // flags, including resizing and dragging.
                m_restoreWindowFlags = WindowFlags;
                WindowFlags &= ~(eWindowFlags.ResizeTop | eWindowFlags.ResizeBottom | eWindowFlags.ResizeLeft | eWindowFlags.ResizeRight);
                WindowFlags |= eWindowFlags.DragDisabled;

                if (m_maximizeButton != null)
                {
                    m_maximizeButton.StyleName = "window_unmaximize_button";
                }
            }
            else
            {
                // Unmaximizing relies on m_storedContentAnchors filled by the maximize branch,
                // which m_bMaximized guards.
                for (int i = 0; i < 4; ++i)
                {
                    Content[i] = m_storedContentAnchors[i];
                }

                m_storedContentAnchors = null;
                m_bMaximized = false;
                WindowFlags = m_restoreWindowFlags;

                if (m_maximizeButton != null)
                {
                    m_maximizeButton.StyleName = "window_maximize_button";
                }
            }

            // The anchors changed directly, so the layout is marked dirty to reposition the
            // window.
            DirtyLayout();
        }

        /// <summary>
        /// Single-argument form used by the minimize button's state handler and the menu entry; it
        /// always animates.
        /// </summary>
        public void Minimize(bool _minimize)
        {
            Minimize(_minimize, false);
        }


        /// <summary>
        /// A node that is itself a Client element is routed only to ProcessClient. For any other
        /// node each direct Client child goes to ProcessClient, and the whole node is then handed
        /// to the base grid layout.
        /// </summary>
        public override void AddLayout(XmlElement _node, LayoutInstanceID _instance = null)
        {
            if (_node.Name == "Client")
            {
                ProcessClient(_node, _instance);
                return;
            }
            else
            {
                foreach (XmlElement _child in _node.OfType<XmlElement>())
                {
                    if (_child.Name == "Client")
                    {
                        ProcessClient(_child, _instance);
                    }
                }
            }

            base.AddLayout(_node, _instance);
        }

        /// <summary>
        /// The value is always stored, but widgets change only when the window can be bookmarked.
        /// Example: 3 shows the icon and text "3"; 12 hides both and leaves the old caption.
        /// </summary>
        private void SetBookmarkIDValue(int _newID)
        {
            m_windowBookmarkIDValue = _newID;
            if (CanBookmark())
            {
                bool bIsAccessible = (_newID >= 0 && _newID <= 9);

                if (m_bookmarkIcon != null)
                {
                    m_bookmarkIcon.RequestDisabled = !bIsAccessible;
                }

                if (m_bookmarkText != null)
                {
                    if (bIsAccessible)
                        m_bookmarkText.Caption = _newID.ToString();

                    m_bookmarkText.RequestDisabled = !bIsAccessible;
                }
            }
        }

        /// <summary>
        /// Writes the grid attributes, the window's own attributes and then its contents through
        /// SaveWindowContents.
        /// </summary>
        public override XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
        {
            var _node = SaveGridAttributes(_parentNode, _parentDocument);

            _node.SetAttribute("title", Title);
            _node.SetAttribute("localise_title", LocaliseTitle);
            _node.SetAttribute("window_flags", WindowFlags.ToString());

            _node.SetAttribute("client_panel_id", ClientPanelID);
            _node.SetAttribute("title_bar_id", TitleBarID);
            _node.SetAttribute("close_button_id", CloseButtonID);
            _node.SetAttribute("minimize_button_id", MinimizeButtonID);
            _node.SetAttribute("status_bar_id", StatusBarID);
            _node.SetAttribute("window_flags", WindowFlags.ToString());
            _node.SetAttribute("bottom_grip_id", BottomGripID);
            _node.SetAttribute("corner_grip_id", CornerGripID);
            _node.SetAttribute("bookmark_icon_id", BookmarkIconID);
            _node.SetAttribute("bookmark_text_id", BookmarkTextID);
            _node.SetAttribute("bookmark_frame_id", BookmarkFrameID);
            _node.SetAttribute("accept_button_id", AcceptButtonID);
            _node.SetAttribute("icon_id", IconID);
            // Icon paths are stored with the default GUI path stripped and collapsed to the
            // "current_skin" macro so they follow the active skin when loaded.
            _node.SetAttribute("icon", MacroExpansion.Collapse("current_skin", GUIStyle.StripDefaultGUIPath(Icon)));
            _node.SetAttribute("user_button_id", UserButtonID);
            _node.SetAttribute("user_button_icon", MacroExpansion.Collapse("current_skin", GUIStyle.StripDefaultGUIPath(UserButtonIcon)));
            _node.SetAttribute("user_button_tooltip", UserButtonToolTip);

            // windows save their contents into a client node
            SaveWindowContents(_node, _parentDocument);

            // prevent the attached context menus from being saved
            if (ContextMenu != null)
            {
                if (m_titleBar != null)
                {
                    if (m_titleBar.ContextMenu == ContextMenu)
                    {
                        LayoutManager.StripContextMenu(_node, m_titleBar);
                    }
                }

                if (m_closeButton != null)
                {
                    if (m_closeButton.ContextMenu == ContextMenu)
                    {
                        LayoutManager.StripContextMenu(_node, m_closeButton);
                    }
                }

                if (m_minimizeButton != null)
                {
                    if (m_minimizeButton.ContextMenu == ContextMenu)
                    {
                        LayoutManager.StripContextMenu(_node, m_minimizeButton);
                    }
                }
            }


            return _node;
        }

        /// <summary>
        /// The client panel is written as a "Client" element, then the grid is saved, and the
        /// client's own grid node is emptied so its children are not written twice. _ignoreList is
        /// passed through to the grid save and created when null.
        /// </summary>
        public void SaveWindowContents(XmlElement _parentNode, XmlDocument _parentDocument, List<GUIBase> _ignoreList = null)
        {
            if (_ignoreList == null)
            {
                // create a list we can ignore from normal tree traversal iteration as we'll manually save them (if necessary)
                _ignoreList = new List<GUIBase>();
            }

            if (ClientPanel != null)
            {
                // The panel's owner layout is swapped for the window's while saving and restored
                // afterwards, and its layout id and guid are dropped from the Client element.
                var _clientOwner = ClientPanel.OwnerLayout;
                ClientPanel.OwnerLayout = OwnerLayout;                                              // The save layout is irrelevant for grids, in the XML only "Client" will be written
                XmlElement _clientNode = LayoutManager.SaveGadgetAs("Client", ClientPanel, _parentNode, _parentDocument);
                _clientNode.RemoveAttribute("layout_id");
                _clientNode.RemoveAttribute("layout_guid");

                // clients that might be scroll panels need to have extra consideration
                var _clientIgnore = new List<GUIBase>();

                // Scroll bars of a ScrollPanel client are excluded from the saved contents.
                if (ClientPanel is ScrollPanel _sp)
                {
                    _clientIgnore.AddRange(_sp.ScrollBars);
                }

                LayoutManager.SaveContents(ClientPanel, _clientNode, _parentDocument, _clientIgnore);

                ClientPanel.OwnerLayout = _clientOwner;
            }

            SaveGridContents(_parentNode, _parentDocument, _ignoreList);

            if (ClientPanel != null)
            {
                var _clientD = ClientPanel;

                // try and find client node and clean up if needed!
                if (_clientD.LayoutID != null)
                {
                    // Finds the client panel's node in the grid output by matching both its layout
                    // id name and guid.
                    XmlNodeList _list = _parentNode.SelectNodes(".//*[@layout_id='" + _clientD.LayoutID.Name + "' and @layout_guid='" + _clientD.LayoutID.ID.ToString() + "']");

                    if (_list.Count > 0)
                    {
                        XmlElement _node = (XmlElement)_list[0];
                        // Emptying the node drops its children, which are already saved under
                        // Client; the "scrollable_" prefix added at runtime by EnableScrollBars is
                        // also stripped so loading does not double it.
                        _node.IsEmpty = true;

                        if ((WindowFlags & eWindowFlags.ScrollBars) != 0)
                        {
                            var _stylename = _node.GetAttribute("stylename");
                            if (_stylename.StartsWith("scrollable_"))
                            {
                                _node.SetAttribute("stylename", _stylename.Remove(0, 11)); // scrollable
                            }
                        }
                    }
                }
            }
        }

        // Called to process the client node when we actually have a client populated!
        private void ProcessClient(XmlElement _client, LayoutInstanceID _instance)
        {
            // With a client panel present, the node is loaded straight into it under the given
            // layout instance, and its previous owner is restored after the load.
            if (ClientPanel != null)
            {
                if (ClientPanel is IGadget _g)
                {
                    LayoutInstanceID _oldowner = _g.OwnerLayout;
                    _g.OwnerLayout = _instance;
                    _g.Load(_client);
                    _g.OwnerLayout = _oldowner;
                }
            }
            else
            {
                // cache the node for when we populate the client (this happens in laying out callback DO NOT REMOVE THIS!)
                if (m_clientNodes == null)
                {
                    m_clientNodes = new Dictionary<XmlElement, LayoutInstanceID>();
                }

                // Dictionary.Add throws if the same XmlElement is cached twice.
                m_clientNodes.Add(_client, _instance);
            }
        }

        /// <summary>
        /// Runs when the layout is built: binds each child gadget by its layout id, pushes in
        /// values cached before the layout existed, applies the current flags, and finally binds
        /// the client panel and replays cached Client nodes.
        /// </summary>
        private void Window_LayoutCreated()
        {
            // Only non-empty cached titles are pushed, so titles already defined in the layout XML
            // are not blanked.
            TitleButtonStack = FindGadget<StackPanel>("title_button_stack", true);
            m_titleBar = FindGadget<TitleBar>(TitleBarID, true);
            if (m_titleBar != null)
            {
                if (!string.IsNullOrEmpty(m_title))
                {
                    m_titleBar.Title = m_title;
                }

                if (!string.IsNullOrEmpty(m_localisedtitle))
                {
                    m_titleBar.LocaliseTitle = m_localisedtitle;
                }

                if (m_localiseargs != null)
                {
                    m_titleBar.LocalisationArguments = m_localiseargs;
                }
         
                // The title bar's context menu is created once after the next layout pass rather
                // than here.
                WindowManager.OnPostLayout.DoOnce(() => m_titleBar.CreateContextMenu(this));
            }

            // The buttons are disabled first because the Enable methods only add click handlers to
            // disabled buttons; this guarantees each handler is attached exactly once when the
            // flags are applied below.
            m_closeButton = FindGadget<Button>(CloseButtonID, true);
            m_minimizeButton = FindGadget<Button>(MinimizeButtonID, true);
            m_maximizeButton = FindGadget<Button>(MaximizeButtonID, true);

            // as the WindowFlags also toggle this, they should all be disabled first requiring a call to basic flags
            if (m_closeButton != null)
            {
                m_closeButton.RequestDisabled = true;
            }

            if (m_minimizeButton != null)
            {
                m_minimizeButton.RequestDisabled = true;
            }

            if (m_maximizeButton != null)
            {
                m_maximizeButton.RequestDisabled = true;
            }

            // The status bar container has a fixed layout id, unlike the status bar itself.
            m_statusBar = FindGadget<StackPanel>(StatusBarID, true);
            m_statusBarContainer = FindGadget<StackPanel>("window_statusbar_container", true);

            m_bottomGrip = FindGadget<WindowFrame>(BottomGripID, true);
            m_cornerGrip = FindGadget<WindowFrame>(CornerGripID, true);

            m_bookmarkIcon = FindGadget<WindowFrame>(BookmarkIconID, true);
            m_bookmarkFrame = FindGadget<WindowFrame>(BookmarkFrameID, true);
            m_bookmarkText = FindGadget<Label>(BookmarkTextID, true);

            // The icon ignores mouse events so clicks fall through to the title bar beneath it.
            m_icon = FindGadget<Image>(IconID, true);

            if(m_icon != null)
            {
                m_icon.HandleMouseEvents = false;
            }

            // Assigning through the property copies the tooltip onto the button.
            UserButton = FindGadget<Button>(UserButtonID, true);

            // Cached icon paths are applied now, and an empty path leaves the gadget disabled.
            if (m_icon != null)
            {
                bool _bvalid = !string.IsNullOrEmpty(m_iconpath);

                m_icon.RequestDisabled = !_bvalid;
                m_icon.ImagePath = m_iconpath;
            }

            if (UserButton != null)
            {
                bool _bvalid = !string.IsNullOrEmpty(m_userbuttoniconpath);

                UserButton.RequestDisabled = !_bvalid;

                // they may have set the icon by this point
                UserButton.Icon = m_userbuttoniconpath;
            }

            // a majority flags will not be created during the constructor, so we need to trigger renable calls
            // for elements we only want to disable or make unavailable lower down.
            if (((m_flags & eWindowFlags.StatusBar) == 0))
            {
                // Close this down, gets recreated if we go to enable again
                EnableStatusBar(false);
            }

            // Context menu events and attachment happen before the Enable calls so the menu
            // entries they toggle already exist.
            AttachContextMenuEvents();
            AttachContextMenu();
            EnableDragging((m_flags & eWindowFlags.DragDisabled) == 0);
            EnableCloseButton((m_flags & eWindowFlags.CloseButton) != 0);
            EnableMinimizeButton((m_flags & eWindowFlags.MinimizeButton) != 0);
            EnableMaximizeButton((m_flags & eWindowFlags.MaximizeButton) != 0);
            UpdateBookmark();

            // The client panel is bound last so any Client nodes cached during layout loading are
            // replayed into it; the cache is then released.
            var _client = FindGadget(ClientPanelID, true);
            if (_client != null)
            {
                ClientPanel = _client;
                if (m_clientNodes != null)
                {
                    foreach (var _pair in m_clientNodes)
                    {
                        ProcessClient(_pair.Key, _pair.Value);
                    }
                }

                m_clientNodes = null;
            }

            // Looked up again because an AcceptButtonID set before the layout existed may have
            // resolved to null.
            if (!string.IsNullOrEmpty(m_acceptButton_id))
            {
                m_acceptButton = FindGadget<Button>(m_acceptButton_id, true);
            }

            // Needs ClientPanel to be set so the client cell gets the client style and the other
            // cells the frame style.
            UpdateGridSize();
            CheckResizeGrips();

            RequireRender = true;
        }

        /// <summary>
        /// Draws the client panel itself, because its AllowRender is normally false. Depth testing
        /// is switched off first.
        /// </summary>
        private void Window_RenderClient(System.TimeSpan _deltaTime, rect _renderArea)
        {
            if (ClientPanel != null)
            {
                States.Set(eRenderState.ZEnable, 0);

                // Adds up the offsets of every ancestor between the client panel and this window,
                // plus the window's own offset. Example: window at (100, 50) and client cell at
                // (4, 30) gives a translation of (104, 80).
                var _desired = ClientPanel.parent;
                var _traverse = new point();
                while (_desired != this && _desired != null)
                {
                    _traverse.x += _desired.RelativeContentRect.x;
                    _traverse.y += _desired.RelativeContentRect.y;
                    _desired = _desired.parent;
                }
                _traverse.x += RelativeContentRect.x;
                _traverse.y += RelativeContentRect.y;

                bool _btraverse = _traverse.x != 0 || _traverse.y != 0;

                // The translation is pushed only when non-zero, and popped under the same
                // condition to keep the matrix stack balanced.
                if (_btraverse)
                {
                    Scene.PushTranslationF(_traverse.x, _traverse.y, 0);
                }

                // Rendering is allowed just for this call and then blocked again so the panel is
                // not drawn a second time by the normal pass.
                ClientPanel.AllowRender = true;
                ClientPanel.Render(_deltaTime);
                ClientPanel.AllowRender = false;


                if (_btraverse)
                {
                    Scene.PopMatrix();
                }
            }
        }

        private void AcceptFlow()
        {
            Accept();
        }

        /// <summary>
        /// A render is requested only when focus actually changes, since the frame is drawn
        /// differently when focused.
        /// </summary>
        private void Window_FocusChanged(bool _focus)
        {
            if (_focus != m_focused)
                RequireRender = true;

            m_focused = _focus;
        }

        /// <summary>
        /// Post-layout handler for auto-sizing; it grows or shrinks the window by how far the
        /// client's children extend past the client's clip rect.
        /// </summary>
        private void Window_UpdateSize(bool _updated, rect _content, rect _clip)
        {
            // Skipped during closing, while disabled and around minimizing, where the height is
            // controlled by the minimize logic.
            if (!Closing && !Disabled && !Minimized && !Minimizing)
            {
                GUIMeasurement _height = Height;
                GUIMeasurement _width = Width;
                float _deltaw = 0;
                float _deltah = 0;

                if (WindowFlags.HasFlag(eWindowFlags.AutoSizeHeight))
                {
                    // Example: children reach 412.6 so the floor is 412; with a 400-pixel client
                    // clip the delta is 12, and a 500-pixel window becomes 512.
                    _deltah = (float)System.Math.Floor(ClientPanel.Layout.ChildAreaRect.bottom) - ClientPanel.RelativeClipRect.h;

                    if (_deltah != 0)
                    {
                        var _finalheight = RelativeContentRect.h + _deltah;

                        // A new pixel measurement is made only when the current one is not already
                        // pixels at that value.
                        if (_height == null || _height.mode != eGUIMeasurementMode.Pixel || _height.ToPixels(this) != _finalheight)
                            _height = new GUIMeasurement(_finalheight);
                    }
                }

                if ((WindowFlags & eWindowFlags.AutoSizeWidth) != 0)
                {
                    _deltaw = (float)System.Math.Floor(ClientPanel.Layout.ChildAreaRect.right) - ClientPanel.RelativeClipRect.w;

                    if (_deltaw != 0)
                    {
                        var _finalwidth = RelativeContentRect.w + _deltaw;

                        if (_width == null || _width.mode != eGUIMeasurementMode.Pixel || _width.ToPixels(this) != _finalwidth)
                            _width = new GUIMeasurement(_finalwidth);
                    }
                }

                // A change schedules one DirtyLayout after the layout pass so the new size is laid
                // out.
                if (_width != Width || _height != Height)
                    WindowManager.OnPostLayout.DoOnce(DirtyLayout);

                // Resize is called whether or not anything changed.
                Resize(Content, _width, _height);
            }
        }

        /// <summary>
        /// Registered on every layout update while the Bookmark flag is set, since whether the
        /// window sits in a workspace can change.
        /// </summary>
        private void Window_LayoutUpdateBookmark(bool _updated, rect _content, rect _clip)
        {
            UpdateBookmark();
        }

        private void Window_ClientRenderEvent(System.TimeSpan _deltaTime, rect _renderArea)
        {
            ClientRenderEvent(_deltaTime, _renderArea);
        }

        private void Window_PostClientRenderEvent(System.TimeSpan _deltaTime, rect _renderArea)
        {
            PostClientRenderEvent(_deltaTime, _renderArea);
        }

        /// <summary>
        /// Mouse preview handler: the returned gadget takes the input, and null lets it pass on
        /// normally.
        /// </summary>
        protected GUIBase Window_PreviewMouseInput(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            // When zoomed out below the preference percentage (e.g. 50 means a scale under 0.5),
            // all input goes to the title bar so the window can still be moved.
            if (Layout.AbsoluteScale < Desktop.Preferences.WindowLockZoomLevel * 0.01)
            {
                if (WindowTitleBar != null)
                    return WindowTitleBar;
            }

            // Without ResizeButton the window never claims mouse input for resizing.
            if ((WindowFlags & eWindowFlags.ResizeButton) == 0)
               return null;

            return Resize_PreviewMouseInput(_mousex, _mousey, _buttons);
        }

        /// <summary>
        /// On the first minimize it records the full height and the minimized height, which is the
        /// window height minus the client height, i.e. just the chrome. MinHeight is stashed and
        /// cleared so the window can shrink past it.
        /// </summary>
        protected void StoreHeightForAnim(bool _minimizing)
        {
            // When a full height is already stored, only the previous height is switched to the
            // minimized height.
            if (m_restoreFullHeight == null)
            {
                m_restoreFullHeight = Height;
                m_restorePrevHeight = Height;
                m_restoreMinimizedHeight = new GUIMeasurement(RelativeContentRect.h - ClientHeight, eGUIMeasurementMode.Pixel);
            }
            else
            {
                m_restorePrevHeight = m_restoreMinimizedHeight;
            }

            if (m_restoreMinHeight == null)
            {
                m_restoreMinHeight = MinHeight;
                MinHeight = null;
            }
        }

        /// <summary>
        /// Fully restored: puts back the full height and MinHeight and clears the stored values.
        /// Otherwise it swaps: the previous height is applied and the full height becomes the
        /// previous one.
        /// </summary>
        protected void RestoreHeightForAnim()
        {
            if (m_restoreFullHeight != null)
            {
                if (Minimized == false && !Minimizing)
                {
                    Height = m_restoreFullHeight;
                    m_restoreFullHeight = null;
                    m_restorePrevHeight = null;

                    MinHeight = m_restoreMinHeight;
                    m_restoreMinHeight = null;
                }
                else
                {
                    Height = m_restorePrevHeight;
                    m_restorePrevHeight = m_restoreFullHeight;
                }
            }
        }

        /// <summary>
        ///  This method will by default add the GUI base to the client panel if there is one, otherwise it will
        ///  perform the normal behaviour unless we specify _window_panel to false in which case the base method will be called!
        /// </summary>
        public new void AddWindow(GUIBase _window, bool _window_panel = true)
        {
            // Declared with new, so a call made through a base-typed reference runs the base
            // AddWindow and skips the client panel.
            if (_window_panel && ClientPanel != null)
            {
                ClientPanel.AddWindow(_window);
            }
            else
            {
                base.AddWindow(_window);
            }
        }

        /// <summary>
        ///  This method will by default add the GUI base to the client panel if there is one, otherwise it will
        ///  perform the normal behaviour unless we specify _window_panel to false in which case the base method will be called!
        /// </summary>
        public virtual void AddChildGadget(GUIBase _gadget, bool _window_panel = true)
        {
            // An overload with an extra parameter rather than an override; the single-argument
            // base call still adds directly to the grid.
            if (_window_panel && ClientPanel != null)
            {
                ClientPanel.AddChildGadget(_gadget);
            }
            else
            {
                base.AddChildGadget(_gadget);
            }
        }

        /// <summary>
        ///  This method will by default add the GUI base to the client panel if there is one, otherwise it will
        ///  perform the normal behaviour unless we specify _window_panel to false in which case the base method will be called!
        /// </summary>
        public new void AddGadget(GUIBase _gadget, bool _window_panel)
        {
            // Also hides the base method with new; calls through a base-typed reference go
            // straight to the grid.
            if (_window_panel && ClientPanel != null)
            {
                ClientPanel.AddGadget(_gadget);
            }
            else
            {
                base.AddGadget(_gadget);
            }
        }

        /// <summary>
        ///  position the window beside the given one
        /// </summary>
        /// <param name="window"> the window that we need to position beside</param>
        public void PositionBeside(Window window, bool ignoreMouse = false)
        {
            // ignoreMouse chooses placement from the other window's rect alone; otherwise the
            // mouse position picks the side and height.
            if (ignoreMouse)
                PositionBesideRelativeToWindow(window);
            else
                PositionBesideRelativeToMouseAndWindow(window);
        }

        /// <summary>
        /// Uses the other window's Left, Top, Width and Height measurements converted to pixels,
        /// and aligns its top with that window's top.
        /// </summary>
        private void PositionBesideRelativeToWindow(Window window)
        {
            // we want our left to be window.right + someoffset UNLESS that would push us off screen
            var _windowrc = new rect(window.Left.ToPixels(this), window.Top.ToPixels(this), window.Width.ToPixels(this), window.Height.ToPixels(this), true);

            var _left = _windowrc.x;
            var _top = _windowrc.y;
            var _width = Width.ToPixels(this);
            var _height = Height.ToPixels(this);
            var _right = 0.0f;

            // The horizontal gap is 10 DPI-scaled pixels; the vertical offset is not used in this
            // method.
            var _offset = new point(10 * DPIPixelToScreenConversion, -_height / 4.0f);

            // Example: other window at x 200 and 300 wide, this one 250 wide, gap 10: the
            // right-side x is 510 and the left-side x is -60.
            var _trypos = _windowrc.left - _width - _offset.x;

            _right = _windowrc.right + _offset.x; // try to fit to the right first

            // Only the candidate left edge is compared with the screen width; failing that the
            // left side is tried, and if that goes below 0 the x is derived from the centre of the
            // other window's client panel.
            if (_right >= WindowManager.Width)
            {
                // we don't fit to the right, so try the left
                _right = _trypos;

                // if there is also no space on the left, then align ourselves with the centre of the other window's client panel
                if (_trypos < 0)
                {
                    _right = window.ClientPanel.AbsoluteContentRect.Centre().x + _windowrc.left;
                }
            }

            // Both positions are written as native pixels.
            Left = GUIMeasurement.NativePixels(_right);
            Top = GUIMeasurement.NativePixels(_top);
        }

        /// <summary>
        /// Places this window beside the other window's client panel on the side the mouse is on,
        /// flipping sides when the chosen x goes off screen.
        /// </summary>
        private void PositionBesideRelativeToMouseAndWindow(Window window)
        {
            // we want our left to be window.right + someoffset UNLESS that would push us off screen
            var width = Width.ToPixels(this);
            var height = Height.ToPixels(this);

            // Mouse coordinates come from the window manager, so they are in the same screen space
            // as the client panel's absolute rect.
            var mouse = new point(WindowManager.MouseX, WindowManager.MouseY);

            var rc = window.ClientPanel.AbsoluteContentRect;

            var centre = rc.Centre().x;

            var offset = new point(10 * DPIPixelToScreenConversion, -height / 4.0f);

            // Mouse left of the client's centre puts the window on the left side, otherwise on the
            // right.
            var newx = mouse.x < centre ? rc.left - width - offset.x : rc.right + offset.x;

            // A non-positive x switches to the right side; a right edge at or past the screen
            // width switches to the left side.
            newx = newx <= 0 ? rc.right + offset.x :
                   newx + width >= WindowManager.Width ? rc.left - width - offset.x : newx;

            // The window starts a quarter of its height above the mouse.
            var newy = mouse.y + offset.y;

            // keep within vertical bounds
            newy = System.Math.Min(newy, rc.bottom - height);
            // The bottom limit is applied first and the top limit last, so a window taller than
            // the client rect is aligned to the client's top. Example: height 200, mouse y 500,
            // client 100 to 600 gives 450, then 400.
            newy = System.Math.Max(newy, rc.top);

            Left = GUIMeasurement.NativePixels(newx);
            Top = GUIMeasurement.NativePixels(newy);
        }

        /// <summary>
        /// The frame follows CanBookmark; when bookmarking is allowed the icon and text follow the
        /// current id, otherwise both are hidden.
        /// </summary>
        private void UpdateBookmark()
        {
            var bBookmark = CanBookmark();

            if (m_bookmarkFrame != null)
            {
                m_bookmarkFrame.RequestDisabled = !bBookmark;
            }

            if (bBookmark)
            {
                SetBookmarkIDValue(Bookmark);
            }
            else
            {
                if (m_bookmarkIcon != null)
                {
                    m_bookmarkIcon.RequestDisabled = !bBookmark;
                }

                if (m_bookmarkText != null)
                {
                    m_bookmarkText.RequestDisabled = !bBookmark;
                }
            }
        }

        /// <summary>
        /// Needs the Bookmark flag and a containing workspace found by the window manager.
        /// </summary>
        public bool CanBookmark()
        {
            if (!WindowFlags.HasFlag(eWindowFlags.Bookmark))
                return false;

            return IDE.WindowManager.FindContainingWorkspace(this) != null;
        }

        #endregion

        #region Resize stuffs

        /// <summary>
        /// Edges currently chosen for resizing, also while the mouse only hovers over a border.
        /// </summary>
        public eResizeFlags Resizing { get { return m_currentResizeFlags; } }

        /// <summary>
        /// Chosen in Resize_PreviewMouseInput while no drag is active; cleared when the mouse
        /// leaves or is released outside the window.
        /// </summary>
        protected eResizeFlags m_currentResizeFlags = eResizeFlags.None;
        /// <summary>
        /// Mouse position at drag start, measured from the dragged edges; non-null means a drag is
        /// in progress.
        /// </summary>
        protected point m_relativeMousePos = null;

        /// <summary>
        /// Cursor names pushed by ChangeCursor for each kind of edge; an empty or null name means
        /// no cursor is pushed.
        /// </summary>
        [CSS("horizontal_cursor", "The cursor to use for resizing the window horizontally", eCSSMode.Style)]
        public string HorizontalCursor { get; set; }

        [CSS("vertical_cursor", "The cursor to use for resizing the window vertically", eCSSMode.Style)]
        public string VerticalCursor { get; set; }

        [CSS("diagonal_topleft_cursor", "The cursor to use for resizing the window diagonally on the topleft/bottomright corners", eCSSMode.Style)]
        public string DiagonalTopLeftCursor { get; set; }

        [CSS("diagonal_bottomleft_cursor", "The cursor to use for resizing the window diagonally on the bottomleft/topright corners", eCSSMode.Style)]
        public string DiagonalBottomLeftCursor { get; set; }

        /// <summary>
        /// Border widths indexed 0 left, 1 top, 2 right, 3 bottom, as read by
        /// Resize_PreviewMouseInput.
        /// </summary>
        [CSS("resize_thickness", "The thickness of the resize area border", eCSSMode.Style)]
        public float[] ResizeThickness{ get; set; }

        #region Mouse Event Handlers

        /// <summary>
        /// Applies a resize step while dragging: new edge positions and sizes are worked out per
        /// axis and written back through Resize.
        /// </summary>
        protected void Resize_OnMouseMove(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (m_relativeMousePos != null)
            {
                float x, w, y, h;

                // Content is cloned so the edits go into a new array passed to Resize.
                var content = (GUIMeasurement[])Content.Clone();
                var width = Width;
                var height = Height;

                // Position will refer to the edge we aren't dragging, dimension is the edge we are
                var pos = CalculateLocalMousePos(_mousex, _mousey,
                    (m_currentResizeFlags & eResizeFlags.Right) != 0,
                    (m_currentResizeFlags & eResizeFlags.Bottom) != 0);

                // A window inside a stack panel's internal panel measures against the
                // grandparent's dimensions.
                var _pdim = parent is StackPanel.InternalStackPanel ? parent.ParentDimensions : ParentDimensions;

                // The vertical axis clamps the position to 0 only for a window without a parent;
                // the horizontal axis never clamps.
                ResizeDirection(0, m_relativeMousePos.y, pos.y, RelativeContentRect.h, _pdim.y, parent == null, out y, out h);
                ResizeDirection(1, m_relativeMousePos.x, pos.x, RelativeContentRect.w, _pdim.x, false, out x, out w);


                // Only change values where we have to (top and left are optional)
                if (m_posEdge[0] != eGUIEdge.Total)
                    content[(int)m_posEdge[0]] = GUIMeasurement.NativePixels(y);
                // Only the anchored edges chosen at mouse down are written back.
                if (m_posEdge[1] != eGUIEdge.Total)
                    content[(int)m_posEdge[1]] = GUIMeasurement.NativePixels(x);

                // We only need a height or width one, otherwise they should be left as is!
                // Both should never be valid but whatever...
                if (m_dimensionValid[0])
                    height = Height.mode == eGUIMeasurementMode.Percentage ? GUIMeasurement.Percentage(GUILayout.ConvertPixelToPercentage(h, _pdim.y)) : new GUIMeasurement(h);
                // A dimension in percentage mode stays a percentage: the new pixel size is
                // converted against the parent dimension.
                if (m_dimensionValid[1])
                    width = Width.mode == eGUIMeasurementMode.Percentage ? GUIMeasurement.Percentage(GUILayout.ConvertPixelToPercentage(w, _pdim.x)) : new GUIMeasurement(w);

                Resize(content, width, height);
            }
        }

        /// <summary>
        /// The drag ends on every release.
        /// </summary>
        protected void Resize_OnMouseUp(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            // Do this here to allow for flicks outside the window
            m_relativeMousePos = null;
            // With the mouse still inside the window, the cursor and edge flags are kept so the
            // hover cursor stays; outside, both are cleared.
            if ((SysFlags & eSystemFlags.MouseIn) == 0)
            {
                IDE.WindowManager.RemoveCursor(m_cursorID);
                m_cursorID = -1;
                m_currentResizeFlags = eResizeFlags.None;
            }
        }

        /// <summary>
        /// Only the left button starts a resize, and only if preview input already picked an edge.
        /// </summary>
        protected void Resize_OnMouseDown(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if ((_buttons & eMouseButtons.Left) == 0)
                return;

            // All per-axis state is reset first so an axis that is not being dragged is left
            // untouched by ResizeDirection.
            if (m_currentResizeFlags != eResizeFlags.None)
            {
                // Clear them all just in case depending on what we change?
                m_posEdge[0] = eGUIEdge.Total;
                m_posEdge[1] = eGUIEdge.Total;
                m_dimensionValid[0] = false;
                m_dimensionValid[1] = false;

                // Y
                bool top = (m_currentResizeFlags & eResizeFlags.Top) != 0;
                bool bottom = (m_currentResizeFlags & eResizeFlags.Bottom) != 0;
                var content = RelativeContentRect;

                if (top || bottom)
                {
                    // We want to keep the same position always to make the math easier, but this wasn't configured so
                    // add a configuration for Top.
                    if (parent == null && Top == null && Bottom == null)
                    {
                        Top = new GUIMeasurement(RelativeContentRect.y);
                    }
                    
                    // The client dimension, or -1 when there is no client panel, lets
                    // InitialiseDirection keep the window at least as large as its chrome.
                    InitialiseDirection(0,
                    top, Height, MinHeight, MaxHeight, eGUIEdge.Top, eGUIEdge.Bottom, content.h, ParentDimensions.y, ClientPanel != null ? ClientPanel.RelativeContentRect.h : -1);
                
                }

                // X
                bool left = (m_currentResizeFlags & eResizeFlags.Left) != 0;
                bool right = (m_currentResizeFlags & eResizeFlags.Right) != 0;

                if (left || right)
                {
                    // We want to keep the same position always to make the math easier, but this wasn't configured so
                    // add a configuration for Left.
                    if (parent == null && Left == null && Right == null)
                    {
                        Left = new GUIMeasurement(RelativeContentRect.x);
                    }

                    // The same set-up for the horizontal axis, with Left and Right as the edges.
                    InitialiseDirection(1,
                    left, Width, MinWidth, MaxWidth, eGUIEdge.Left, eGUIEdge.Right, content.w, ParentDimensions.x, ClientPanel != null ? ClientPanel.RelativeContentRect.w : -1);
                }


                // Stored relative to the dragged edges so later moves can be compared against the
                // same reference.
                m_relativeMousePos = CalculateLocalMousePos(_mousex, _mousey, right, bottom);
            }
        }

        /// <summary>
        /// Leaving the window does not cancel an active drag; only while not dragging are the
        /// cursor and flags cleared.
        /// </summary>
        protected void Resize_OnLeave(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (m_relativeMousePos == null)
            {
                IDE.WindowManager.RemoveCursor(m_cursorID);
                m_cursorID = -1;
                m_currentResizeFlags = eResizeFlags.None;
            }
        }

        /// <summary>
        /// True when any border width is positive; with all zero, no edge can be hit.
        /// </summary>
        private bool HasResizeThickness()
        {
            for (int i = 0; i < ResizeThickness.Length; i++)
            {
                if (ResizeThickness[i] > 0)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Decides whether the mouse is over a resize border and, if so, claims the input for this
        /// window.
        /// </summary>
        protected GUIBase Resize_PreviewMouseInput(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            // Do nothing at all if we aren't clicking in a valid area and not currently dragging
            if (HandleMouseEvents && !IDE.WindowManager.DraggingActive && !Minimizing && !Minimized)
            {
                // Edges are recalculated only when no drag is active, so the flags stay fixed
                // during a drag.
                var content = RelativeContentRect;
                var border = ResizeThickness;

                // Left is tested before right and top before bottom, so a border narrower than
                // twice its width prefers left and top. Example: border widths of 4 and content
                // left at 100 give the Left flag for x up to 104 when ResizeLeft is set.
                if (m_relativeMousePos == null && HasResizeThickness())
                {
                    m_currentResizeFlags = eResizeFlags.None;

                    // Determine if we are within the border, do this first because we want the window to
                    // continue to report these flags all the way through the process
                    if (_mousex >= content.left && _mousex <= content.right && _mousey >= content.top && _mousey <= content.bottom)
                    {
                        // Set X resizes
                        if (_mousex <= content.left + border[0] && (m_flags & eWindowFlags.ResizeLeft) != 0) m_currentResizeFlags |= eResizeFlags.Left;
                        else if (_mousex >= content.right - border[2] && (m_flags & eWindowFlags.ResizeRight) != 0) m_currentResizeFlags |= eResizeFlags.Right;

                        // Set Y resizes
                        if (_mousey <= content.top + border[1] && (m_flags & eWindowFlags.ResizeTop) != 0) m_currentResizeFlags |= eResizeFlags.Top;
                        else if (_mousey >= content.bottom - border[3] && (m_flags & eWindowFlags.ResizeBottom) != 0) m_currentResizeFlags |= eResizeFlags.Bottom;
                    }
                }
            }

            // The cursor is updated on every preview, including when no edge is hit, so a stale
            // resize cursor is removed.
            ChangeCursor();

            // Return null if we aren't clicking resize corners/borders
            if (m_currentResizeFlags == eResizeFlags.None)
            {
                return null;
            }

            // Returning the window captures the input while an edge is hot.
            return this; // Eat the mouse input if we are trying to resize
        }

        #endregion

        /// <summary>
        /// Maps the current edge flags to a cursor name; opposite corners share a cursor.
        /// </summary>
        protected void ChangeCursor()
        {
            string cursor = "";
            switch (m_currentResizeFlags)
            {
                case eResizeFlags.Top | eResizeFlags.Left:
                case eResizeFlags.Bottom | eResizeFlags.Right:
                    cursor = DiagonalTopLeftCursor;
                    break;
                case eResizeFlags.Top | eResizeFlags.Right:
                case eResizeFlags.Bottom | eResizeFlags.Left:
                    cursor = DiagonalBottomLeftCursor;
                    break;
                case eResizeFlags.Top:
                case eResizeFlags.Bottom:
                    cursor = VerticalCursor;
                    break;
                case eResizeFlags.Left:
                case eResizeFlags.Right:
                    cursor = HorizontalCursor;
                    break;
            }

            // No cursor to be displayed so wipe one even if it exists
            if (cursor != m_cursorName)
            {
                // A different cursor name releases the pushed cursor before any new one is pushed.
                if (m_cursorID != -1)
                {
                    IDE.WindowManager.RemoveCursor(m_cursorID);
                    m_cursorID = -1;
                }
            }

            // A cursor is pushed only when none is held and the name is not empty.
            if (m_cursorID == -1)
            {
                if (cursor != "" && cursor != null)
                {
                    m_cursorID = IDE.WindowManager.PushCursor(cursor);
                    m_cursorName = cursor;
                }
            }
        }

        /// <summary>
        /// Converts a mouse position to window-relative coordinates, measured from the right or
        /// bottom edge when asked. Example: content x 100 and width 300, mouse x 395 from the right
        /// gives -5.
        /// </summary>
        protected point CalculateLocalMousePos(float _mousex, float _mousey, bool _fromRight, bool _fromBottom)
        {
            var rcContent = RelativeContentRect;
            var loc = new point(_mousex - rcContent.x, _mousey - rcContent.y);

            if (_fromBottom)
                loc.y -= rcContent.h;
            if (_fromRight)
                loc.x -= rcContent.w;
            return loc;
        }

        /// <summary>
        /// Fixes the limits, anchor edge and directions for one axis at the start of a drag.
        /// </summary>
        protected void InitialiseDirection(int _direction, bool _firstEdge, GUIMeasurement _dimension, GUIMeasurement _minDimension, GUIMeasurement _maxDimension, eGUIEdge _first, eGUIEdge _last, float _startDimension, float _parentDimension, float _clientDimension)
        {
            // With no Height or Width measurement, the dimension is not written back during the
            // drag.
            m_dimensionValid[_direction] = _dimension != null;

            // Position edge opposite to the resize, dimension direction must be adapted depending on which size we are setting
            m_posDirection[_direction] = 1;
            // Dragging the first edge (top or left) grows the window as the mouse moves back;
            // dragging the last edge grows it as the mouse moves forward.
            m_dimensionDirection[_direction] = _firstEdge ? 1 : -1;

            // If we don't have an edge bound we shouldn't clamp based on client dimension
            m_minDimension[_direction] = (_clientDimension >= 0) ? _startDimension - _clientDimension : 0;
            // The minimum starts at the chrome size: a 500-pixel window with a 460-pixel client
            // gives 40, and a 100-pixel MinHeight raises it to 140. The maximum defaults to
            // float.MaxValue.
            m_maxDimension[_direction] = float.MaxValue;

            // Resize suggested constraints
            if (_minDimension != null)
                m_minDimension[_direction] += _minDimension.ToPixels(_parentDimension, this);
            // The constraint measurements are converted to pixels against the parent dimension.
            if (_maxDimension != null)
                m_maxDimension[_direction] = _maxDimension.ToPixels(_parentDimension, this);


            // If we have a bound on the last edge, opposite of current direction, we keep that position and resize from last
            if (!_firstEdge && Content[(int)_last] != null)
            {
                // Dragging the last edge while it is anchored: the last edge moves with the size
                // change and the first stays where it is.
                m_posEdge[_direction] = _last;
                m_posDirection[_direction] = -1;
                m_dimensionDirection[_direction] = -1;
            }
            // If we have a bound on the first edge we keep that position and resize from first
            else if (Content[(int)_first] != null)
            {
                // First edge anchored: a first-edge drag moves the anchor opposite to the size
                // change; a last-edge drag leaves it where it is.
                m_posEdge[_direction] = _first;
                m_posDirection[_direction] = _firstEdge ? -1 : 0;
                m_dimensionDirection[_direction] = _firstEdge ? 1 : -1;
            }
            // If we have a bound on the last edge we keep that position and resize from first
            else if (Content[(int)_last] != null)
            {
                // Only the last edge anchored while dragging the first edge: the anchor stays
                // where it is and the size grows as the mouse moves forward.
                m_posEdge[_direction] = _last;
                m_posDirection[_direction] = 0;
                m_dimensionDirection[_direction] = 1;
            }
        }

        /// <param name="_direction">0 (y), 1 (x)</param>
        /// <param name="_clampPos">for situations where we are resizing from the top or bottom we need to show the
        /// title and extra bits of the windows (especially for non borderless versions of the window) so we
        /// have to offset our position in this version of the window.</param>
        protected void ResizeDirection(int _direction, float _mouseStart, float _currMouse, float _currentDimension, float _parentDimension, bool _clampPos, out float _newPosition, out float _newDimension)
        {
            // Both outputs are zeroed so an axis with no anchor and no dimension returns zeros,
            // which the caller ignores.
            _newPosition = 0;
            _newDimension = 0;

            // eGUIEdge.Total here means no anchored edge on this axis.
            var edge = m_posEdge[_direction]; // Edge with no resize, the one that remains fixed throughout the resize

            if (edge != eGUIEdge.Total || m_dimensionValid[_direction]) // Only resize in directions we have set (Content or Dimension == null = no understanding;)
            {
                // Clamp the min and max to encapsulate current value
                var _mindim = System.Math.Min(m_minDimension[_direction], _currentDimension);  // fix the min/max dim's for the current dimension in this direction
                var _maxdim = System.Math.Min(DEFINITIVE_MAX_DIMENSION, System.Math.Max(m_maxDimension[_direction], _currentDimension));

                // Example for a bottom drag with Top anchored: start -2, current 28, direction -1
                // gives floor((-2 - 28) * -1) = 30, so the height grows by 30 and Top stays, since
                // its position direction is 0.
                var _deltamouse = (float)System.Math.Floor((_mouseStart - _currMouse) * m_dimensionDirection[_direction]);

                if (edge != eGUIEdge.Total)// If we have an edge constraint then it means we are changing a dimension too
                {
                    // Example for a top drag with Top anchored: start 3, current -17, direction 1
                    // gives 20, and the position direction -1 moves Top up by 20.
                    _newDimension = MathHelper.Clamp(_currentDimension + _deltamouse, _mindim, _maxdim);    // This gives us the new value including any constraints

                    float deltadim = _newDimension - _currentDimension;
                    GUIMeasurement _m = (GUIMeasurement)Content[(int)edge];             // New position clamps to edge of fixed position
                    // The anchored edge's current measurement is the base for the new position.
                    _newPosition = _m.ToPixels(_parentDimension, this);
                    _newPosition = _newPosition + deltadim * m_posDirection[_direction];          // Based on the direction our dimension is increasing or decreasing, use this to get the correct change for our position
                    // When clamping, a negative position shrinks the dimension by the overshoot:
                    // position -15 with size 515 gives position 0 and size 500.
                    if (_clampPos && _newPosition < 0)
                    {
                        _newDimension = _newDimension + _newPosition;
                        _newPosition = 0;
                    }
                }
                else // We have no edge constraint if we are using one (top/left edge) as we are modifying out of that direction
                {
                    // With no anchored edge, the size changes by twice the mouse travel: 5 pixels
                    // of travel gives 10 pixels of size.
                    _newDimension = MathHelper.Clamp(_currentDimension + _deltamouse * 2, _mindim, _maxdim);
                }

                // Results are floored to whole pixels.
                _newPosition = (float)System.Math.Floor(_newPosition);
                _newDimension = (float)System.Math.Floor(_newDimension);
            }
        }

        #endregion
    }
}
