/*
 * Runs the IDE start screen as a module. Initialise sets up the net-check timer, styles, download
 * caches, side-panel web data, project templates and the licence list, then CreateStartScreen
 * builds the title bar, root grid, button bar, project panels and media side panel, and picks a
 * flow state. SetFlowState exits a current Tour or Wizard state before entering the next one, and
 * entering Normal rebuilds the carousel banner. Layout callbacks resize grid columns and rows as
 * the window changes. CloseStartScreen, hooked to project load, tears everything down; m_bCreated
 * guards both creating and closing.
 */
using System;
using System.Text;
using System.Linq;
using System.Globalization;
using System.Collections.Generic;
using Core.CoreOS.FileAPI;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Wizards;
using SolbeTec.GUI.DataBinding;
using SolbeTec.GUI.Styles;
using SolbeTec.Core.Utils;
using SolbeTec.Submission;
using SolbeTec.Graphics;
using SolbeTec.Plugins;
using SolbeTec.Plugins.Attributes;
using SolbeTec.ProjectManagement;
using SolbeTec.Timers;
using SolbeTec.Registration;
using Newtonsoft.Json;
using SolbeTec.Core.Utils.Preferences;

namespace SolbeTec.Plugins.CorePlugins.StartScreen
{
    partial class StartScreenModule : IModule, IDisposable
    {
        // carousel

        private GUIBase        m_bannerRoot       = null;
        /// <summary>
        /// The Carousel part checks m_banner.Destroyed before each asynchronous step, so callbacks
        /// that arrive after the start screen closes do nothing.
        /// </summary>
        private StartScreenBanner m_banner           = null;
        private GUIBase        m_panelSlideButtons = null;

        /// <summary>
        /// m_carousel is the latest carousel received, and dropped slides are removed from it.
        /// m_slidesCount counts slide outcomes since the last DisplayCarousel.
        /// </summary>
        private Carousel m_carousel;
        private int      m_slidesCount;

        public const string FOLDER   = "StartPage";
        /// <summary>
        /// CAROUSEL names the download-cache folder that the Carousel part reads through
        /// SSDownloadCache.GetCacheDir.
        /// </summary>
        public const string CAROUSEL = "Banner";
        public const string CACHE    = "${system_cache_directory}";

        /// <summary>
        /// Set by Initialise and shared statically. Every layout and window call goes through its
        /// WindowManager, so none of this works before Initialise.
        /// </summary>
        public static ModulePackage Ide = null;

        private GUIBase m_bannerCell;
        private GUIBase m_contentCell;
        private GUIBase m_mediaCell;

        private Grid    m_mediaGrid;

        private Label m_tourTitleLabel;
        private Label m_tourDescLabel1;
        private Label m_tourDescLabel2;
        private StackPanel m_labelStack;
        private Label m_tourSkipLabel;

        private SSTourIcon m_titleTourIcon;
        private SSTourIcon m_labelTourIcon;

        [CSS( "tour_hi_colour", "highlight colour for tour panels", eCSSMode.Normal )]
        public Colour TourHiColour { get; set; } = new Colour( 4282071867 );

        private GUIBase m_titleBar;
        private Label   m_offlineLabel;
        private Label   m_usernameLabel;
        private Label   m_loginTimeLabel;

        private Grid      m_rootGrid;
        private Grid      m_centreGrid;
        /// <summary>
        /// A copy of the root grid's column layout exactly as the layout file defines it, taken at
        /// creation so the responsive code can restore the columns.
        /// </summary>
        private GridLayout[] m_defaultGridLayout;

        private RecentProjectsPanel m_recentProjects;
        private NewProjectPanel  m_newProjectPanel;
        private ScrollPanel  m_newProjectFrame;
        private ScrollPanel  m_alphaOverlay;

        private TextureRef m_bgTex;

        /// <summary>
        /// Loaded once per process in Initialise. During the tour the root grid draws through
        /// these, and highlighted gadgets switch them off.
        /// </summary>
        private static Shader TintShader = null;
        private static Shader TintShader_NoTex = null;

        private static readonly ProjectTemplateManager TemplateMan = new ProjectTemplateManager();

        /// <summary>
        /// True only until the first Initialise finishes. Only the start screen that Initialise
        /// builds checks for the setup wizard; later show_start_page calls take the Normal path.
        /// </summary>
        private static bool m_bFirstTime = true;

        /// <summary>
        /// Get the culture for UI
        /// </summary>
        public static CultureInfo UICulture { get; private set; } = CultureInfo.CurrentCulture;

        private static Colour s_overlayTint    = new Colour( 4284900966 );
        /// <summary>
        /// Both control the overlay that the tour's root-grid pre-render applies; when
        /// s_enableOverlay is false no tint shader is bound.
        /// </summary>
        private static bool   s_enableOverlay  = true;

        // Testing

        enum eFlowState
        {
            None   ,
            Tour   ,
            Wizard ,
            Normal ,
        }

        /// <summary>
        /// Written only by SetFlowState, which runs the exit step for the old value before storing
        /// the new one.
        /// </summary>
        private eFlowState m_state        = eFlowState.None;

        private static eFlowState ms_testState = eFlowState.Tour;

        enum eWizardState
        {
            None,
            GetStarted  = 1,
            SelectTemplate,
            EnterDetails,
            /// <summary>
            /// Count equals EnterDetails, which is 3, so m_wizStepLabels holds three labels. The
            /// steps themselves are numbered 1 to 3 after None.
            /// </summary>
            Count = EnterDetails,
        }

        private eWizardState m_wizardState = eWizardState.None;

        /// <summary>
        /// Static, so the IDE menu bars are enabled and "start_screen_ready" runs once per process,
        /// not each time the screen is created.
        /// </summary>
        private static bool m_IDEMenuEnabled = false;
        /// <summary>
        /// True from CreateStartScreen until CloseStartScreen. Both check it, so a repeated show or
        /// close does nothing.
        /// </summary>
        private bool        m_bCreated;
        private bool        m_bOfflineMode;
        private static bool s_bTestOffline = false;

        enum eLayoutMode
        {
            Small,
            Normal,
            Wide,
        }

        private DranoTor m_netCheckTimer;

        private eLayoutMode m_layoutMode = eLayoutMode.Normal;

        private GUIBase m_tourPanel;
        private GUIBase m_wizardPanel;

        /// <summary>
        /// -1 means no size has been seen yet, so the first layout callback always does its work.
        /// CloseStartScreen resets both pairs to -1.
        /// </summary>
        private float m_sideW = -1;
        private float m_sideH = -1;

        private float m_width  = -1;
        private float m_height = -1;

        /// <summary>
        /// minH is in DPI pixels: below it RootLayoutUpdate collapses the top grid rows and forces
        /// the Normal flow. minCentreW is the width the centre column is held at in narrow windows.
        /// </summary>
        private static int      minH          = 800;
        private static int      minCentreW    = 800;

        Label m_wizTitleLabel;
        private Label[] m_wizStepLabels = new Label[ (int) eWizardState.Count ];
        private CheckBox m_wizShowCheck;
        private Label    m_wizCloseLabel;
        private GUIBase  m_wizLabelStack;
        private bool     m_bTemplateSelected = false;

        private static point m_labelIconOffset = new point( -6, 0 );

        /// <summary>
        /// Every gadget that has highlight render hooks, so ExitTour can unhook them all.
        /// </summary>
        private HashSet<GUIBase> m_hilightGadgets = new HashSet<GUIBase>();

        /// <summary>
        /// Depth of highlighted gadgets currently being drawn. The root grid's pre-render resets it
        /// each frame during the tour.
        /// </summary>
        private int          m_highlightCount     = 0;
        private int          m_tourDescriptionIndex = -1;

        /// <summary>
        /// Static, so only one dialog exists across instances; ShowDialog destroys the previous
        /// one.
        /// </summary>
        private static GUIBase m_dialog;

        private bool OfflineMode
        {
            get
            {
                return m_bOfflineMode;
            }
            // Acts only on a change: the offline label is enabled only while offline, and the
            // new-project panel is told the new state.
            set
            {
                if ( value != m_bOfflineMode )
                {
                    m_bOfflineMode = value;

                    if ( m_offlineLabel != null )
                    {
                        m_offlineLabel.RequestDisabled = !m_bOfflineMode;
                    }

                    m_newProjectPanel?.SetOffline( m_bOfflineMode, true );
                }
            }
        }

        private static bool   NewUserFlow { get; set; }

        private static float s_minTourInfoWidth = 780;

        private static bool bgRender = true;

        [CSS( "bgColTop", "bg colour top", eCSSMode.Normal )]
        public Colour bgCol0 { get; set; }
        [CSS( "bgColBottom", "bg colour bottom", eCSSMode.Normal )]
        public Colour bgCol1 { get; set; }

        public ModulePackage Package => Ide;

        void CheckOffline()
        {
            // Because || stops early, CheckForInternetConnection runs only when the user is not
            // offline and the marketplace server reports as available. s_bTestOffline forces
            // offline mode either way.
            bool bOffline =
                    IDE.CurrentUser.Offline                    ||
                    !HttpUtil.IsMarketplaceServerAvailable     ||
                    !HttpUtil.CheckForInternetConnection();

            bOffline |= s_bTestOffline;

            this.OfflineMode = bOffline;
        }

        /// <summary>
        /// Static registration at plugin start: maps icon names to glyph codes in
        /// IconTTF.Indirection and registers the start page's preference type.
        /// </summary>
        public static void PluginInitialised()
        {
            global::Graphics.IconTTF.Indirection.Add( "icon_browse_folder"     , 0xE900 );
            global::Graphics.IconTTF.Indirection.Add( "icon_browse_external"   , 0xE901 );
            global::Graphics.IconTTF.Indirection.Add( "icon_templates"         , 0xE902 );
            global::Graphics.IconTTF.Indirection.Add( "icon_platformer_template", 0xE903 );
            global::Graphics.IconTTF.Indirection.Add( "icon_newblank_template" , 0xE904 );
            global::Graphics.IconTTF.Indirection.Add( "icon_grid_view"         , 0xE905 );
            global::Graphics.IconTTF.Indirection.Add( "icon_list_view"         , 0xE906 );
            global::Graphics.IconTTF.Indirection.Add( "icon_tooltip_hex"       , 0xE907 );
            global::Graphics.IconTTF.Indirection.Add( "img_chevron_down"       , 0xE921 );

            PreferencesManager.Register( typeof(StartScreenPrefs) );
        }

        internal static void Analytics_SendMarketingClick( string _location, string _title, string _url )
        {
            // A flat array of key and value pairs in turn: location, name and link.
            string[] pairs = { "location", _location, "name", _title, "link", _url };
            IDE.Analytics_Send( "start_page_marketing", pairs );
        }

        /// <summary>
        /// Order matters here. Ide must be set before any WindowManager call, and the cache folders
        /// exist before side-panel data or carousel images are stored. The side-panel request
        /// starts before the screen is built. The tint shaders are loaded after CreateStartScreen,
        /// so they are still null during the very first build.
        /// </summary>
        public void Initialise( ModulePackage _ide )
        {
            Log.WriteLine( eLog.Developer, "StartScreen Init: Display Size w:{0} h:{1} dpiScale:{2}", WindowManager.Width, WindowManager.Height, GUILayout.DPIPixelToScreenConversion );

            Ide = _ide;

            // Create timer
            m_netCheckTimer = new DranoTor( true, 30000f, OnNetCheckElapsed );

            // Create styles

            StyleManager.Set( this, "startscreen_style" );

            SSDownloadCache.CreateCacheFolders();

            LoadSidePanelData();

            // templates: build db at base path
            TemplateMan.Initialise();

            LoadLicences();
            
            CreateStartScreen();

            // Cleared after the first build, so only the start screen Initialise creates reads the
            // setup-wizard preference.
            m_bFirstTime = false;

            // tour shaders
            if ( TintShader == null )
            {
                TintShader = ShaderManager.Get( "tint" );
            }

            if ( TintShader_NoTex == null )
            {
                TintShader_NoTex = ShaderManager.Get( "tint_notex" );
            }

            // Beginning a project load closes the start screen, and a language change refreshes
            // the user details and project tiles while the screen is open.
            IDE.OnProjectLoadBegun += CloseStartScreen;

            Language.OnChange += LanguageChanged;
        }

        private void LanguageChanged( string _language )
        {
            if ( this.m_bCreated )
            {
                SetUserDetails();

                // refresh tiles
                if ( this.m_recentProjects != null )
                {
                    m_recentProjects.Refresh();
                }
            }
        }

        // Does an internet check in the background
        private void OnNetCheckElapsed()
        {
            // Does nothing while the screen is closed; CloseStartScreen also stops the timer.
            if ( this.m_bCreated )
            {
                CheckOffline();
            }
        }

        /// <summary>
        /// Builds the whole screen and marks it created. The title bar and root grid are top-level
        /// windows, the button bar goes in the header cell, the project panels go in the content
        /// cell and the side panel goes in the media cell. After that it chooses the flow state and
        /// hooks the layout callbacks.
        /// </summary>
        private void CreateStartScreen()
        {
            m_bCreated = true;

            Desktop desktop = DesktopManager.Get( DesktopManager.PrimaryDesktop );
            if ( desktop != null )
            {
                string title = IDE.FormatWindowTitle( Language.GetString( "StartPage_Title" ) );
                desktop.Title = title;
            }

            // enable IDE menus
            // BEWARE!! GUISTUDIO-9175, 9172, 9176
            if ( !m_IDEMenuEnabled )
            {
                m_IDEMenuEnabled = true;
                // The static m_IDEMenuEnabled flag limits this step to the first build in the
                // process.
                Ide.WindowManager.EnableIDEMenuBars( true );
                Command.execute( "start_screen_ready" );
            }

            // create title bar

            GUIBase bar = Ide.WindowManager.CreateLayout( "StartScreen_TitleBar" )[ 0 ] as GUIBase;
            bar.HandleMouseEvents = true;
            Ide.WindowManager.AddWindow( bar, false );

            m_titleBar = bar;

            // The title bar is aligned with the top of the master toolbar's content rect.
            // RootLayoutUpdate realigns it if that toolbar moves.
            GUIBase main = Ide.WindowManager.GetDesktopDetails( IDE.MasterDesktopID )?.MasterToolBar;
            if ( main != null )
            {
                m_titleBar.Top = new GUIAlignmentInput( main.AbsoluteContentRect.top, eGUIAlignmentMode.Static );
            }

            m_offlineLabel     = m_titleBar.FindGadget<Label>( "offline_label"   , true );
            // The offline label starts disabled; the OfflineMode setter enables it while offline.
            m_offlineLabel.RequestDisabled = true;

            m_loginTimeLabel   = bar.FindGadget<Label>( "last_login_time"   ,true );
            m_usernameLabel    = bar.FindGadget<Label>( "name_label"        ,true );

            SetUserDetails();

            // The field is reset directly, bypassing the setter, so an offline result from
            // CheckOffline counts as a change and updates the new label and panel.
            m_bOfflineMode = false;
            CheckOffline();
            m_netCheckTimer.Start();

            // create root grid

            Grid grid = Ide.WindowManager.CreateLayout( "StartScreen_RootGrid2" )[ 0 ] as Grid;

            m_bannerCell  = grid.FindGadget( "banner_cell",  true );
            GUIBase header      = grid.FindGadget( "header_cell",  true );
            m_contentCell = grid.FindGadget( "content_cell", true );

            // set height to between the fun tool banner and the app footer

            grid.Top    = new GUIAlignmentInput( m_titleBar.Top.value + m_titleBar.Height.value, eGUIAlignmentMode.Static );
            // The root grid starts just below the title bar (its top plus its height) and is
            // pinned to the bottom.
            grid.Bottom = new GUIAlignmentInput( 0, eGUIAlignmentMode.Static );

            Ide.WindowManager.AddWindow( grid, false );
            m_rootGrid = grid;

            m_centreGrid = grid.FindGadget<Grid>( "centre_grid", true );
            // This snapshot is taken before any responsive change, so it keeps the layout file's
            // columns.
            m_defaultGridLayout = m_rootGrid.GridColumnLayout.Select( _c => _c.Clone() ).ToArray();

            GUIBase buttonRootPanel = Ide.WindowManager.CreateLayout( "StartScreen_ButtonBar" )[ 0 ] as GUIBase;

            // Index order is new, open, import, browse. The tour numbers the buttons 1 to 4 in
            // this order and the wizard highlights index 0.
            m_buttons[ 0 ] = buttonRootPanel.FindGadget<SSTourButton>( "button_new",    true );
            m_buttons[ 1 ] = buttonRootPanel.FindGadget<SSTourButton>( "button_open",   true );
            m_buttons[ 2 ] = buttonRootPanel.FindGadget<SSTourButton>( "button_import", true );
            m_buttons[ 3 ] = buttonRootPanel.FindGadget<SSTourButton>( "button_browse", true );
            header.AddChildGadget( buttonRootPanel );

            // Only New is pressable; ShowContentPanel sets its Pressed state to show whether the
            // new-project panel is open.
            m_buttons[ 0 ].m_button.Flags |= eButtonFlags.Pressable;
            m_buttons[ 0 ].m_button.OnButtonClick += NewProjectClick;
            m_buttons[ 1 ].m_button.OnButtonClick += OpenProjectClick;
            m_buttons[ 2 ].m_button.OnButtonClick += ImportClick;
            m_buttons[ 3 ].m_button.OnButtonClick += BrowseTutorialsClick;
            
            m_bgTex = TextureManager.Load( GUIStyle.ResolveGUIPath( "StartScreen/G_cropped.png" ) );

            // BGRender draws the gradient and texture behind the root grid each time it is drawn.
            grid.OnClientRender += BGRender;

            GUIBase mediaCell = grid.FindGadget( "media_cell", true );

            m_mediaGrid = grid.FindGadget<Grid>( "media_grid", true );

            // CreateSidePanel creates m_tutorialsPanel, which is pinned to the top further down.
            CreateSidePanel( mediaCell );

            m_mediaCell = mediaCell;

            m_recentProjects = new RecentProjectsPanel( Ide.WindowManager, true );

            m_newProjectPanel = new NewProjectPanel( Ide.WindowManager, TemplateMan );

            // Cancel goes back to recent projects. In the wizard it also clears NewUserFlow and
            // restarts at GetStarted, so step numbering switches to the full count: step 1 of 3
            // instead of 0 of 2.
            m_newProjectPanel.OnCancel += () =>
            {
                // back to projects
                ShowContentPanel( eContentPanel.RecentProjects );

                if ( m_state == eFlowState.Wizard )
                {
                    NewUserFlow = false;
                    SetWizardState( eWizardState.GetStarted );
                }
            };

            // Recent projects are shown before the flow state is set; the wizard can then switch
            // to the new-project panel.
            ShowContentPanel( eContentPanel.RecentProjects );

            // first time do wizard flow
            if ( !m_bFirstTime )
            {
                // initial state
                SetFlowState( eFlowState.Normal, true );
            }
            else
            {
                // First build only: NewUserFlow comes from the user's new-local-user flag, and the
                // ShowSetupWizard preference, false by default, chooses between the wizard and the
                // Normal flow.
                NewUserFlow = IDE.CurrentUser.IsNewLocalUser;

                if ( PreferencesManager.Get( "cloud.Start Page.ShowSetupWizard", false ) )
                {
                    SetFlowState( eFlowState.Wizard, true );
                }
                else
                {
                    SetFlowState( eFlowState.Normal, true );
                }
            }

            // The layout callbacks are attached after the flow state is set.
            m_rootGrid.OnLayoutUpdate += RootLayoutUpdate;

            // sidepanel animations
            // is separate from banner so that it can extend to top of window under toolbars
            m_mediaCell.OnLayoutUpdate += SidePanelLayoutUpdate;

            m_tutorialsPanel.Top = new GUIAlignmentInput( 0, eGUIAlignmentMode.Static );

            m_bannerCell.OnLayoutUpdate += (_updated, _contentArea, _clipArea) =>
            {
                if ( m_state == eFlowState.Tour || m_state == eFlowState.Wizard )
                {
                    if ( m_wizLabelStack != null && ! m_wizLabelStack.Destroyed )
                    {
                        // In tour or wizard mode the label stack is hidden when the banner cell is
                        // narrower than s_minTourInfoWidth in DPI pixels. For example, 600 pixels
                        // at a conversion of 1.25 gives 750, which is under 780, so it is hidden.
                        bool bDisable = _contentArea.w * GUILayout.ScreenToDPIPixelConversion < s_minTourInfoWidth;
                        m_wizLabelStack.RequestDisabled = bDisable;
                    }
                }
            };
        }

        /// <summary>
        /// Stretches the media cell to hold a 490 by 785 aspect ratio, about 0.624. Example at
        /// conversion 1: for 400 by 800 (ratio 0.5) the overflow is 400 - 499.4 = -99.4, clamped to
        /// -80. That gives currentWidth 480 / 0.624 = 769, so the dimensions shift by (80, -31) and
        /// the positions by (0, -15.5). For 600 by 800 (ratio 0.75) the width shifts by 499.4 - 600
        /// = -100.6. An exact ratio changes nothing.
        /// </summary>
        private void SidePanelLayoutUpdate( bool _updated, rect _contentArea, rect _clipArea )
        {
            // Repeated callbacks with an unchanged size are ignored.
            if ( _contentArea.w == m_sideW && _contentArea.h == m_sideH ) { return; }

            m_sideW = _contentArea.w;
            m_sideH = _contentArea.h;

            const float minW = 490f;
            const float minH = 785f;

            float width = _contentArea.w;
            float height = _contentArea.h;
            const float minRatio = minW / minH;
            float newRatio = (width / height);

            // bg seems to be only really useful in wide mode
            if ( newRatio < minRatio )
            {
                // Image is too wide - adjust overflow to left and right
                float contentHeight = height * minRatio;

                float overflow = width - contentHeight;

                overflow = Math.Max( overflow, -80 * GUILayout.ScreenToDPIPixelConversion );

                float currentWidth = (width - overflow) / minRatio;
                m_mediaCell.Layout.AdjustAreaDimensions( -overflow, currentWidth - height, true );
                m_mediaCell.Layout.AdjustAreaPositions( 0   , (currentWidth - height)*0.5f );

            }
            else if ( newRatio > minRatio )
            {
                // Image is too tall - adjust overflow to top of window
                float contentHeight = height * minRatio;

                m_mediaCell.Layout.AdjustAreaDimensions( contentHeight - width, 0, true );
            }


        }

        // adjust when layout becomes too small
        private void RootLayoutUpdate( bool _updated, rect _contentArea, rect _clipArea )
        {
            // Works only when the size changes. Zero or negative sizes are recorded but otherwise
            // ignored.
            if ( _contentArea.w == m_width && _contentArea.h == m_height ) { return; }

            var desktopDetails = Ide.WindowManager.GetDesktopDetails( IDE.MasterDesktopID );
            Desktop primaryDesktop = DesktopManager.Get( DesktopManager.PrimaryDesktop );

            m_width  = _contentArea.w;
            m_height = _contentArea.h;

            if ( m_width <= 0 || m_height <= 0 ) { return; }

            GUIBase main = desktopDetails?.MasterToolBar;
            if ( main != null )
            {
                // Realigns the title bar, and the root grid beneath it, when the master toolbar's
                // top has moved.
                if ( m_titleBar?.Top?.value != main.AbsoluteContentRect.top )
                {
                    m_titleBar.Top = new GUIAlignmentInput( main.AbsoluteContentRect.top, eGUIAlignmentMode.Static );
                    m_rootGrid.Top = new GUIAlignmentInput( m_titleBar.Top.value + m_titleBar.Height.value, eGUIAlignmentMode.Static );
                }
            }

            // All the breakpoints below are in DPI pixels.
            float uiWidth  = GUILayout.ScreenToDPIPixelConversion * m_width;
            float uiHeight = GUILayout.ScreenToDPIPixelConversion * m_height;

            // The new columns are built on copies, so the comparison below still sees the grid's
            // current columns.
            GridLayout[] layouts = m_rootGrid.GridColumnLayout.Select( _gl => _gl.Clone() ).ToArray();

            // 194 DPI pixels, the same limit UpdateResponsiveLayout clamps its left column to.
            const float leftWidth = 1920-1726;

            // The left column gets the width beyond 1726, never less than 0. At 1800 it is 74; at
            // 1500 it is 0.
            if ( uiWidth < 1920 )
            {
                float gap = uiWidth - (1920 - leftWidth);
                gap = Math.Max( gap, 0 );

                layouts[ 0 ] = new GridLayout( gap, eGridLayoutMode.Static, true );
                // Below 1080 the third column is collapsed to 0 and the centre column takes the
                // remaining width.
                if ( uiWidth < 1080 )
                {
                    // hide sidebar
                    layouts[ 1 ] = new GridLayout( 1, eGridLayoutMode.ExpandRemaining, false );
                    layouts[ 2 ] = new GridLayout( 0, eGridLayoutMode.Static,          false );
                }
                else
                {
                    layouts[ 1 ] = m_defaultGridLayout[1];
                    // With no left gap, the centre column is fixed at minCentreW when its share
                    // would fall short. At 1100 wide, 1100 * 0.658 is about 724, which is under
                    // 800, so it is set to a static 800.
                    if ( gap == 0 )
                    {
                        // force center to be minCenterW wide
                        const float centrePercent = 0.65816915f;

                        if ( uiWidth * centrePercent < minCentreW  )
                        {
                            layouts[ 1 ] = new GridLayout( minCentreW, eGridLayoutMode.Static, true );
                        }
                    }

                    layouts[ 2 ] = m_defaultGridLayout[ 2 ];
                }
            }
            else
            {
                // From 1920 up, the outer columns keep their default sizes as static widths and
                // the centre expands.
                layouts[ 0 ] = new GridLayout( m_defaultGridLayout[ 0 ].value, eGridLayoutMode.Static, true ); 
                layouts[ 1 ] = new GridLayout( 1, eGridLayoutMode.ExpandRemaining, false );
                layouts[ 2 ] = new GridLayout( m_defaultGridLayout[ 2 ].value, eGridLayoutMode.Static, true );
            }

            bool layoutChanged = false;

            // Stops at the first column whose mode or value differs; only then are the columns
            // replaced.
            for ( int i = 0; i < layouts.Length; ++i )
            {
                GridLayout nl = layouts[ i ];
                GridLayout ol = m_rootGrid.GridColumnLayout[ i ];

                if ( nl.mode != ol.mode || nl.value != ol.value )
                {
                    layoutChanged = true;
                    break;
                }
            }

            GridLayout[] centrePanelRows  = m_centreGrid.GridRowLayout;
            GridLayout [] mediaPanelRows = m_mediaGrid.GridRowLayout;

            if ( uiHeight < minH )
            {
                centrePanelRows[0] = new GridLayout( 0, eGridLayoutMode.Static, false );
                mediaPanelRows[0] = new GridLayout( 0, eGridLayoutMode.Static, false );

                // Below minH the flow drops to Normal without clearing the tour. This runs once
                // after the current layout pass, from a self-removing OnPostLayout handler.
                if ( m_state != eFlowState.Normal )
                {
                    WindowManager.OnPostLayout += () =>
                    {
                        WindowManager.OnPostLayout.RemoveThis();
                        SetFlowState( eFlowState.Normal, false );
                    };
                }
            }
            else
            {
                centrePanelRows[0] = new GridLayout( 124, eGridLayoutMode.Static, true );
                mediaPanelRows[0] = new GridLayout( 124, eGridLayoutMode.Static, true );
            }

            // The row layouts are reassigned on every size change, whether or not the columns
            // changed.
            m_centreGrid.GridRowLayout = centrePanelRows;
            m_mediaGrid.GridRowLayout  = mediaPanelRows;

            if ( layoutChanged )
            {
                // After new columns are applied, the grid is laid out again at once against the
                // whole primary desktop rect and marked dirty.
                m_rootGrid.GridColumnLayout = layouts;

                if ( primaryDesktop != null )
                {
                    rect desktopRect = new rect( 0, 0, primaryDesktop.Width, primaryDesktop.Height, false );
                    m_rootGrid.UpdateLayout( true, true, desktopRect, desktopRect, desktopRect, 1, 0, 0 );
                    m_rootGrid.DirtyLayout();
                    m_rootGrid.Layout.DirtyAbsoluteLayout = true;
                }
            }
        }

        /// <summary>
        /// Picks a mode from the width in DPI pixels: 1024 or less is Small, 1920 or less is
        /// Normal, wider is Wide. In Normal mode the left column is 1017 × ratio − 1726, clamped to
        /// 0..194; at 1920 by 1080 that is about 82.
        /// </summary>
        private void UpdateResponsiveLayout( float _width, float _height )
        {
            Desktop primaryDesktop = DesktopManager.Get( DesktopManager.PrimaryDesktop  );

            Console.WriteLine( "desktop {0} x {1}", primaryDesktop.Width, primaryDesktop.Height );

            if ( _width <= 0 || _height <= 0 ) { return; }

            float uiWidth  = GUILayout.ScreenToDPIPixelConversion * _width;
            float uiHeight = GUILayout.ScreenToDPIPixelConversion * _height;

            float uiRatio = uiWidth / uiHeight;

            eLayoutMode mode;
            if ( uiWidth <= 1024 )
            {
                mode  = eLayoutMode.Small;
            }
            else if ( uiWidth <= 1920 )
            {
                mode = eLayoutMode.Normal;
            }
            else
            {
                mode = eLayoutMode.Wide;
            }

            if ( mode != m_layoutMode )
            {
                SetResponsiveLayout( mode );
            }

            if ( mode == eLayoutMode.Normal )
            {
                GridLayout[] rowLayouts = m_rootGrid.GridColumnLayout;
                float leftSize = 1017 * uiRatio - 1726;

                rowLayouts[ 0 ] = new GridLayout( MathHelper.Clamp( leftSize, 0, 194 ), eGridLayoutMode.Static, true );

                m_rootGrid.GridColumnLayout = rowLayouts;
            }
        }

        /// <summary>
        /// Applies the column preset for _mode, but only to a root grid with exactly three columns;
        /// otherwise only m_layoutMode changes.
        /// </summary>
        private void SetResponsiveLayout( eLayoutMode _mode )
        {
            m_layoutMode = _mode;

            GridLayout[] rowLayouts = m_rootGrid.GridColumnLayout;

            if ( rowLayouts.Length != 3 ) { return; }

            switch ( _mode )
            {
                case eLayoutMode.Small:
                {
                    // Turn off bannerCell and bottom banner and dock it to right side
                    rowLayouts[ 0 ] = new GridLayout( 0, eGridLayoutMode.Static,           false );
                    rowLayouts[ 1 ] = new GridLayout( 1, eGridLayoutMode.ExpandRemaining, false );
                    rowLayouts[ 2 ] = new GridLayout( 0, eGridLayoutMode.Static,          false );
                    break;
                }

                case eLayoutMode.Normal:
                {
                    rowLayouts[ 0 ] = m_defaultGridLayout[ 0 ];
                    rowLayouts[ 1 ] = m_defaultGridLayout[ 1 ];
                    rowLayouts[ 2 ] = m_defaultGridLayout[ 2 ];
                    break;
                }

                case eLayoutMode.Wide:
                {
                    rowLayouts[ 0 ] = new GridLayout( m_defaultGridLayout[ 0 ].value, eGridLayoutMode.Static, true );
                    rowLayouts[ 1 ] = new GridLayout( 1, eGridLayoutMode.ExpandRemaining, false );
                    rowLayouts[ 2 ] = new GridLayout( m_defaultGridLayout[ 2 ].value, eGridLayoutMode.Static, true );
                    break;
                }
            }

            m_rootGrid.GridColumnLayout = rowLayouts;
        }

        /// <summary>
        /// Tears down everything CreateStartScreen built and stops the net-check timer. Does
        /// nothing if the screen is not open.
        /// </summary>
        private void CloseStartScreen()
        {
            if ( !m_bCreated )
            {
                return;
            }

            m_netCheckTimer.Stop();

            if ( m_titleBar != null )
            {
                Ide.WindowManager.RemoveWindow( m_titleBar );
                m_titleBar.Destroy();
                m_titleBar = null;
            }

            if ( m_rootGrid != null )
            {
                Ide.WindowManager.RemoveWindow( m_rootGrid );
                m_rootGrid.Destroy();
                m_rootGrid = null;
            }

            if ( m_newProjectFrame != null )
            {
                Ide.WindowManager.RemoveWindow( m_newProjectFrame );
                m_newProjectFrame.Destroy();
                m_newProjectFrame = null;
            }

            if ( m_alphaOverlay != null )
            {
                m_alphaOverlay.Destroy();
                m_alphaOverlay = null;
            }

            if ( m_newProjectPanel != null )
            {
                m_newProjectPanel.Destroy();
                m_newProjectPanel = null;
            }

            if ( m_newProjectFrame != null )
            {
                m_newProjectFrame.Destroy( );
                m_newProjectFrame = null;
            }

            if ( m_recentProjects != null )
            {
                m_recentProjects.Destroy();
                m_recentProjects = null;
            }

            // With m_mediaPanels null, PopulateMediaCells does nothing until CreateSidePanel runs
            // again.
            m_mediaPanels = null;
            m_bCreated    = false;

            // Restoring the -1 values makes both layout callbacks do their work on the next build.
            m_sideW = m_sideH = -1;
            m_width = m_height = -1;

            // The shared dialog is destroyed with the screen.
            m_dialog?.Destroy();
            m_dialog = null;
        }

        /// <summary>
        /// Sets UICulture and fills the user-name and last-login labels. A failure in either step
        /// is printed and leaves the default values.
        /// </summary>
        private void SetUserDetails()
        {
            string lastLoginTime = string.Empty;
            string loginName     = string.Empty;

            // set culture to proffered user language
            CultureInfo culture = CultureInfo.CurrentCulture;
            try
            {
                string code = Language.GetLanguageCode();

                // hack to decide between en-US and en-GB formatting
                if ( code == "en" )
                {
                    // Plain "en" is made more specific from a preference: true gives en-US,
                    // otherwise en-GB. If the code is invalid, CultureInfo throws and the current
                    // culture stays.
                    code = PreferencesManager.Get("cloud.Languages.GML.ukusfunctions", false) ? "en-US" : "en-GB";
                }

                culture = new CultureInfo( code );
            }
            catch ( Exception e )
            {
                Console.WriteLine( e.Message );
            }

            // Set even when building the culture failed, so UICulture always reflects the latest
            // call.
            UICulture = culture;

            try
            {
                // remove the domain. part of an email
                loginName = IDE.CurrentUser.LoginName;

                string[] strs   = loginName.Split( '@' );

                // "name@host" becomes "name"; a login with no @ is kept whole.
                if ( strs.Length > 1 )
                {
                    loginName = strs[ 0 ];
                }

                DateTime     loginTime = IDE.CurrentUser.LastLoginUTC;
                // DateTime.MinValue means no recorded login, so the label stays empty. Otherwise
                // the time is shown in local time with the culture's "f" full-date pattern.
                if ( loginTime != DateTime.MinValue )
                {
                    lastLoginTime = loginTime.ToLocalTime().ToString( "f", culture );
                }
            }
            catch ( Exception e )
            {
                Console.WriteLine( e.Message );
            }

            if ( m_usernameLabel != null )
            {
                m_usernameLabel.Caption   = loginName;
            }

            if ( m_loginTimeLabel != null )
            {
                m_loginTimeLabel.Caption  = lastLoginTime;
            }
        }

        /// <summary>
        /// create a blank window with single click toolbar buttons
        /// prefs for show wizard and show layout
        /// </summary>
        [ Function("show_start_page" , "", "show the start page" ) ]
        public void ShowStartPage()
        {
            // Does nothing when the screen is already open.
            if ( m_bCreated )
            {
                return;
            }

            CreateStartScreen();
        }

        [ Function("close_start_page" , "", "close the start page" ) ]
        public void CloseStartPage()
        {
            CloseStartScreen();
        }

        [ Function("import_local_package", "", "local package import started" ) ]
        public void PackageImportBegin()
        {
            // Does nothing while the screen is closed. The overlay is created only once per
            // import; PackageImportEnd destroys it.
            if ( m_rootGrid == null )
            {
                return; 
            }

            if ( m_alphaOverlay == null )
            {
                m_alphaOverlay = new ScrollPanel();
                m_alphaOverlay.ContentColour = new Colour( (128u << 24) | (8u << 16) );
                m_alphaOverlay.HandleMouseEvents = true;
                m_rootGrid.AddGadget( m_alphaOverlay );
            }
        }

        [ Function("import_complete", "", "package import ended") ]
        public void PackageImportEnd()
        {
            if ( m_alphaOverlay != null )
            {
                m_alphaOverlay.Destroy();
                m_alphaOverlay = null;
            }
        }

        /// <summary>
        /// Builds the screen if needed, then behaves as if New had been clicked, including the
        /// wizard's step change.
        /// </summary>
        [ Function("show_startscreen_newproject" , "", "show the start page" ) ]
        public void ShowNewProjectPanel()
        {
            if ( !m_bCreated )
            {
                CreateStartScreen();
            }

            NewProjectClick();
        }

        private void OnCloseProjectEvent()
        {
            CloseStartScreen();
        }

        enum eContentPanel
        {
            RecentProjects,
            NewProject,
        }

        /// <summary>
        /// Swaps the gadget in the content cell and sets the New button's pressed state to match.
        /// </summary>
        private void ShowContentPanel( eContentPanel _type )
        {
            switch ( _type )
            {
                case eContentPanel.RecentProjects:
                {
                    m_newProjectPanel.RootPanel.RemoveFromParent();
                    m_contentCell.AddChildGadget(m_recentProjects.RootPanel);
                    m_buttons[0].m_button.Pressed = false;
                    break;
                }

                case eContentPanel.NewProject:
                {
                    // The offline state is refreshed just before Init, so the panel opens with the
                    // current status.
                    CheckOffline(); // update offline status
                    m_recentProjects.RootPanel.RemoveFromParent();
                    m_contentCell.AddChildGadget(m_newProjectPanel.RootPanel);
                    m_newProjectPanel.Init( OfflineMode );
                    m_buttons[0].m_button.Pressed = true;
                    break;
                }
            }
        }

        /// <summary>
        /// Exits a Tour or Wizard state, then enters _state. Entering the same state again runs
        /// both steps; Normal to Normal, for example, rebuilds the carousel.
        /// </summary>
        private void SetFlowState( eFlowState _state, bool _clearTour = true )
        {
            switch ( m_state )
            {
                case eFlowState.Tour:
                {
                    ExitTour( _clearTour );
                    break;
                }

                case eFlowState.Wizard:
                {
                    ExitWizard();
                    break;
                }
            }

            m_state = _state;

            switch ( m_state )
            {
                case eFlowState.Tour:
                {
                    StartTour();
                    break;
                }

                case eFlowState.Wizard:
                {
                    StartWizard();
                    break;
                }

                case eFlowState.Normal:
                {
                    StartNormal();
                    break;
                }
            }
        }

        private SSTourButton[] m_buttons = new SSTourButton[ 4 ];

        /// <summary>
        /// Makes the buttons clickable again and hides their tour icons. Any earlier banner is
        /// destroyed before CreateCarousel builds a new one.
        /// </summary>
        void StartNormal()
        {
            for ( int i = 0; i < m_buttons.Length; i++ )
            {
                m_buttons[ i ].m_button.HandleMouseEvents = true;
                m_buttons[ i ].TourIcon.RequestDisabled = true;
            }

            // The banner of an earlier entry is replaced, not kept beside the new one.
            if ( m_bannerRoot != null && !m_bannerRoot.Destroyed )
            {
                m_bannerRoot.RemoveFromParent();
                m_bannerRoot.Destroy();
            }
            CreateCarousel();
        }

        /// <summary>
        /// Builds the tour panel in the banner cell. The buttons and the recent-projects list
        /// become hover targets that highlight themselves and show their description, while the
        /// rest of the root grid draws through the tint shaders.
        /// </summary>
        void StartTour()
        {
            // Read once when the tour starts; the skip handler uses this captured value.
            bool showWizard = PreferencesManager.Get( "cloud.Start Page.ShowSetupWizard", false );

            GUIBase panel = Ide.WindowManager.CreateLayout( "StartScreen_TourPanelB" )[ 0 ] as GUIBase;
            m_tourPanel = panel;
            m_bannerCell.AddChildGadget( panel );

            m_tourTitleLabel = panel.FindGadget<Label>( "title_label", true );
            m_labelStack     = panel.FindGadget<StackPanel>( "label_stack", true );
            m_tourDescLabel1 = panel.FindGadget<Label>( "desc_label1", true );
            m_tourDescLabel2 = panel.FindGadget<Label>( "desc_label2", true );
            m_wizLabelStack  = panel.FindGadget( "label_stack", true );

            // Highlighted gadgets draw with the tint switched off, so the tour panel and its title
            // icon stay untinted.
            SetHighlightMode( panel, true );

            m_titleTourIcon = panel.FindGadget<SSTourIcon>( "title_tour_icon", true );
            SetHighlightMode( m_titleTourIcon, true );

            m_tourSkipLabel = panel.FindGadget<Label>( "skip_label", true );
            m_tourSkipLabel.HandleMouseEvents = true;
            m_tourSkipLabel.OnMouseDown += ( float _mousex, float _mousey, eMouseButtons _buttons ) =>
            {
                if ( showWizard )
                {
                    SetFlowState( eFlowState.Wizard );
                }
                else
                {
                    SetFlowState( eFlowState.Normal );
                }
            };

            m_tourSkipLabel.OnEnter += (float a, float b, eMouseButtons c) =>
            {
                m_tourSkipLabel.StyleName = "ss_label_green_over";
            };

            m_tourSkipLabel.OnLeave += ( float a, float b, eMouseButtons c ) =>
            {
                m_tourSkipLabel.StyleName = "ss_label_green";
            };

            if ( ! showWizard )
            {
                m_tourSkipLabel.LocalisationCaption = "StartScreen_SkipTour";
            }


            // Tour Title
            SSTourIcon ti = m_recentProjects.TourIcon;
            ti.RequestDisabled = false;
            // Number 5 matches the index HighlightElement passes for the recent-projects list.
            ti.IconNumber = 5;
            SetHighlightMode( ti ,true );

            // Tour Buttons
            for ( var i = 0; i < m_buttons.Length; i++ )
            {
                SSTourButton button = m_buttons[ i ];

                // The buttons stop taking clicks during the tour. Icons 1 to 4 match the index
                // their hover passes on, which selects StartScreen_TourTitle_1 and so on.
                button.m_button.HandleMouseEvents = false;
                button.IconNumber = i+1;
                SetHighlightMode( button.TourIcon, true );
                button.OnEnter += (float a, float b, eMouseButtons c) => HighlightElement( button, button.IconNumber );
                button.OnLeave += (float a, float b, eMouseButtons c) => HighlightElement( button, -1 );
            }

            // Recent Project List
            GUIBase surroundPanel = m_recentProjects.SurroundPanel;
            surroundPanel.OnEnter += (float a, float b, eMouseButtons c) => HighlightElement( m_recentProjects.RootPanel, 5, surroundPanel );
            surroundPanel.OnLeave += (float a, float b, eMouseButtons c) => HighlightElement( m_recentProjects.RootPanel, -1, surroundPanel );

            m_rootGrid.OnPreRender += ( TimeSpan a, rect b ) =>
            {
                // Each frame the highlight depth is reset and the tint shaders are bound before
                // children draw; post-render unbinds them.
                m_highlightCount = 0;
                if ( s_enableOverlay )
                {
                    ShaderManager.SetCurrentShader(TintShader, TintShader_NoTex, null);
                    TintShader.SetColour("Tint", s_overlayTint);
                    TintShader_NoTex.SetColour("Tint", s_overlayTint);
                }
            };

            m_rootGrid.OnPostRender += ( TimeSpan a, rect b ) =>
            {
                ShaderManager.SetCurrentShader( null, null, null );
            };

            // Description Label
            m_labelTourIcon = new SSTourIcon();
            // A "#" in the description text marks where LabelLayoutUpdate places this icon.
            m_labelTourIcon.IconLabel = "#";
            m_tourDescLabel2.AddGadget( m_labelTourIcon );

            m_tourDescLabel2.OnLayoutUpdate += LabelLayoutUpdate;
        }

        /// <summary>
        /// Places the icon at the "#" in the label's text. It measures the text before the "#" and
        /// sets left to that width − 6, but never below −2, and top to that height minus one line.
        /// Example: 120 by 40 with a 20 line height gives 114 and 20.
        /// </summary>
        private void LabelLayoutUpdate( bool _updated, rect _contentArea, rect _clipArea )
        {
            // Skipped while ShowTourDescription has the label detached.
            if ( m_tourDescLabel2.parent == null ) { return; }

            string desc = m_tourDescLabel2.GetAutoSizeMeasureString();

            int ind = desc.IndexOf( '#' );

            if ( ind >= 0 )
            {
                float lineHeight = m_tourDescLabel2.Font.FontHeight;

                string pre = desc.Substring( 0, ind );

                float offsetX;
                float offsetY;

                m_tourDescLabel2.MeasureString( pre, out offsetX, out offsetY );

                m_labelTourIcon.Left = new GUIAlignmentInput( Math.Max( offsetX + m_labelIconOffset.x, -2 ), eGUIAlignmentMode.Static );
                m_labelTourIcon.Top  = new GUIAlignmentInput( offsetY - lineHeight + m_labelIconOffset.y, eGUIAlignmentMode.Static );
            }
        }

        /// <summary>
        /// Undoes StartTour: unbinds the shaders and clears every render, hover and highlight hook
        /// it installed, then destroys the tour panel.
        /// </summary>
        private void ExitTour( bool _clearTourPref )
        {
            ShaderManager.SetCurrentShader( null, null, null );
            m_rootGrid.OnPreRender = null;
            m_rootGrid.OnPostRender= null;

            // Looped over a copy because SetHighlightMode removes entries from the set.
            foreach( GUIBase gadget in m_hilightGadgets.ToList() )
            {
                SetHighlightMode( gadget, false );
            }

            m_tourPanel?.Destroy();
            m_tourPanel = null;

            foreach( SSTourButton button in m_buttons )
            {
                button.m_button.HandleMouseEvents = true;
                button.TourIcon.RequestDisabled = true;
                button.IconNumber = -1;
                // Setting null drops every OnEnter and OnLeave handler on the buttons, not only
                // the tour's handlers.
                button.OnEnter = null;
                button.OnLeave = null;
            }

            m_recentProjects.TourIcon.RequestDisabled = true;
            m_recentProjects.SurroundPanel.OnEnter = null;
            m_recentProjects.SurroundPanel.OnLeave = null;
        }

        /// <summary>
        /// Builds the wizard panel in the banner cell and starts at GetStarted. Closing it goes to
        /// Normal.
        /// </summary>
        void StartWizard()
        {
            GUIBase panel = Ide.WindowManager.CreateLayout( "StartScreen_WizardPanel" )[ 0 ] as GUIBase;
            m_wizardPanel = panel;
            m_bannerCell.AddChildGadget( panel );

            m_wizTitleLabel   = panel.FindGadget<Label>( "title_label", true );
            m_wizStepLabels[ 0 ] = panel.FindGadget<Label>( "wiz_label1", true);
            m_wizStepLabels[ 1 ] = panel.FindGadget<Label>( "wiz_label2", true);
            m_wizStepLabels[ 2 ] = panel.FindGadget<Label>( "wiz_label3", true);
            m_wizShowCheck    = panel.FindGadget<CheckBox>( "show_check", true );
            m_wizLabelStack    = panel.FindGadget( "label_stack", true );

            m_wizShowCheck.LabelGadget.ContentColour = Colour.White;

            m_wizCloseLabel   = panel.FindGadget<Label>(  "close_label", true );
            m_wizCloseLabel.HandleMouseEvents = true;
            m_wizCloseLabel.OnMouseDown += ( float _mousex, float _mousey, eMouseButtons _buttons ) =>
            {
                SetFlowState( eFlowState.Normal );
            };
            m_wizCloseLabel.OnEnter += (float a, float b, eMouseButtons c) =>
            {
                m_wizCloseLabel.StyleName = "ss_label_green_over";
            };

            m_wizCloseLabel.OnLeave += ( float a, float b, eMouseButtons c ) =>
            {
                m_wizCloseLabel.StyleName = "ss_label_green";
            };

            m_newProjectPanel.OnTemplateSelect += (bool _templateProj) =>
            {
                // Records whether a template, not a blank project, was chosen. The step advances
                // only while the wizard is still active.
                m_bTemplateSelected = _templateProj;
                if ( m_state == eFlowState.Wizard )
                {
                    SetWizardState( eWizardState.EnterDetails );
                }
            };

            SetWizardState( eWizardState.GetStarted );

            if ( NewUserFlow )
            {
                // A new user is taken straight to the new-project panel; NewProjectClick then
                // moves the wizard to SelectTemplate.
                m_buttons[ 0 ].m_button.ClickButton( false );
            }
        }

        /// <summary>
        /// Shows only the tour icon at _index; -1 hides them all.
        /// </summary>
        private void EnableTourButton( int _index )
        {
            for ( int i = 0; i < m_buttons.Length; i++ )
            {
                m_buttons[ i ].TourIcon.RequestDisabled = i != _index;
            }
        }

        /// <summary>
        /// Updates the step counter text and the step descriptions. Normally GetStarted reads 1 of
        /// 3; with NewUserFlow the values drop by one, so GetStarted reads 0 of 2 and EnterDetails
        /// 2 of 2.
        /// </summary>
        private void SetWizardState( eWizardState _state )
        {
            m_wizardState = _state;

            int downshift = (int) _state;
            int numSteps  = (int) eWizardState.EnterDetails;

            if ( NewUserFlow )
            {
                downshift = (int) _state - 1;
                numSteps  = (int) eWizardState.EnterDetails - 1;
            }

            string[] args = { downshift.ToString(), numSteps.ToString() };

            m_wizStepLabels[ 0 ].LocalisationArguments = args;
            // The third label is cleared on every step; only blank-project EnterDetails fills it.
            m_wizStepLabels[ 2 ].Caption = string.Empty;

            switch ( _state )
            {
                case eWizardState.GetStarted:
                {
                    m_wizStepLabels[ 1 ].LocalisationCaption = "SS_Wizard_StepDesc_1";
                    EnableTourButton( 0 );
                    break;
                }

                case eWizardState.SelectTemplate:
                {
                    EnableTourButton( -1 );
                    m_newProjectPanel.ShowTourIcons( 0 );
                    m_wizStepLabels[ 1 ].LocalisationCaption = "SS_Wizard_StepDesc_2";
                    break;
                }

                case eWizardState.EnterDetails:
                {
                    if (m_bTemplateSelected)
                    {
                        m_newProjectPanel.ShowTourIcons( 2 );
                        m_wizStepLabels[1].LocalisationCaption = "SS_Wizard_StepDesc_3";
                    }
                    else
                    {
                        m_newProjectPanel.ShowTourIcons( 1 );
                        m_wizStepLabels[1].LocalisationCaption = "SS_Wizard_StepDesc_3BlankA";
                        m_wizStepLabels[2].LocalisationCaption = "SS_Wizard_StepDesc_3";
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// If the user ticked the check box, the wizard preference is set to false and saved, so
        /// later first builds use the Normal flow. The panel's tour icons are then hidden.
        /// </summary>
        void ExitWizard()
        {
            if ( m_wizShowCheck != null && m_wizShowCheck.Checked )
            {
                PreferencesManager.Set( "cloud.Start Page.ShowSetupWizard", false );
                PreferencesManager.Save( "${user_directory}", true );
            }

            m_wizardPanel?.Destroy();
            m_wizardPanel = null;

            m_newProjectPanel.ShowTourIcons( -1 );
        }

        private void NewProjectClick()
        {
            ShowContentPanel( eContentPanel.NewProject );

            // In the wizard, opening the new-project panel counts as finishing the GetStarted
            // step.
            if ( m_state == eFlowState.Wizard )
            {
                SetWizardState( eWizardState.SelectTemplate );
            }
        }

        private void OpenProjectClick()
        {
            Command.execute( "load_project_dialog" );
        }

        private void ImportClick()
        {
            Command.execute( "import_project_dialog" );
        }

        private void BrowseTutorialsClick()
        {
            IDE.OpenBrowser( Language.GetString( "_TUTORIALS_ONLINE_URL" ), true );
        }

        /// <summary>
        /// Draws a vertical gradient over the grid, bgCol0 at the top and bgCol1 at the bottom,
        /// then the background texture anchored to the bottom-left at twice its size times the DPI
        /// scale. A 200 by 100 texture at scale 1.5 covers 600 by 300.
        /// </summary>
        void BGRender( TimeSpan _deltatime, rect _r )
        {
            if ( !bgRender )
            {
                return;
            }

            Scene.DrawQuad( _r.x, _r.y, _r.w, _r.h, new[]{ bgCol0, bgCol0, bgCol1, bgCol1 } );

            if ( m_bgTex != null )
            {
                float scale = GUILayout.DPIPixelToScreenConversion;

                float width  = m_bgTex.width  *2 * scale;
                float height = m_bgTex.height*2 * scale;

                rect drawR = new rect( 0, _r.bottom-height, width, height, true );
                rect uvR   = new rect( 0, 0, m_bgTex.width, m_bgTex.height, false );

                Colour tint = new Colour( (64u<<24) | 0x00ffffffu );

                Scene.DrawTexturedQuadRegion( m_bgTex, drawR, uvR, tint );
            }
        }

        /// <summary>
        /// A non-negative _tourIndex highlights _g, colours _panel (or _g itself) and shows that
        /// description. A negative one undoes all three and shows the intro text.
        /// </summary>
        private void HighlightElement( GUIBase _g, int _tourIndex, GUIBase _panel = null )
        {
            GUIBase panel = _panel ?? _g;

            if ( _tourIndex >= 0 )
            {
                SetHighlightMode( _g, true );
                panel.ContentColour = TourHiColour;

                ShowTourDescription( _tourIndex );
            }
            else
            {
                SetHighlightMode( _g, false );
                panel.ContentColour = Colour.NOALPHA_Black;

                ShowTourDescription( - 1 );
            }
        }

        /// <summary>
        /// Turning highlight off sets both render events to null, which removes every handler on
        /// them, not just PushHighlight and PopHighlight. The gadget is marked for redraw either
        /// way.
        /// </summary>
        private void SetHighlightMode( GUIBase _g, bool _highlight )
        {
            if ( _highlight )
            {
                _g.OnPreRender   += PushHighlight;
                _g.OnPostRender  += PopHighlight;

                m_hilightGadgets.Add( _g );
            }
            else
            {
                _g.OnPreRender  = null;
                _g.OnPostRender = null;

                m_hilightGadgets.Remove( _g );
            }

            _g.RequireRender = true;
        }

        /// <summary>
        /// The first nested highlight unbinds the tint; later ones only raise the depth.
        /// </summary>
        void PushHighlight( TimeSpan _deltatime, rect _contentArea )
        {
            if ( m_highlightCount <= 0 )
            {
                ShaderManager.SetCurrentShader( null, null, null );
            }

            m_highlightCount++;
        }

        /// <summary>
        /// The tint is bound again once the outermost highlighted gadget has finished drawing.
        /// </summary>
        void PopHighlight( TimeSpan _deltatime, rect _contentArea )
        {
            m_highlightCount--;
            if ( m_highlightCount <= 0 )
            {
                ShaderManager.SetCurrentShader( TintShader, TintShader_NoTex, null );
            }
        }

        /// <summary>
        /// A non-negative index shows that element's title and description and detaches the second
        /// description label. -1 restores the intro text and puts the label back in the stack.
        /// </summary>
        private void ShowTourDescription( int _index )
        {
            m_tourDescriptionIndex = _index;
            if ( _index >= 0 )
            {
                string title = string.Format( "StartScreen_TourTitle_{0}", _index );
                string desc = string.Format( "StartScreen_TourDesc_{0}", _index );

                m_tourTitleLabel.LocalisationCaption = title;
                m_tourDescLabel1.LocalisationCaption = desc;
                m_tourDescLabel2.RemoveFromParent();
            }
            else
            {
                m_tourTitleLabel.LocalisationCaption = "StartScreen_TourIntroTitle";
                m_tourDescLabel1.LocalisationCaption = "StartScreen_TourIntro_Desc1";
                m_labelStack.AddChildGadget( m_tourDescLabel2 );
                m_tourDescLabel2.LocalisationCaption = "StartScreen_TourIntro_Desc2";

            }

            m_titleTourIcon.IconNumber = _index;
        }

        public delegate GUIBase CreateDialogFunc();

        /// <summary>
        /// Replaces the current dialog with the one _dialogFunc creates. The handler clears
        /// m_dialog only if the destroyed gadget is still the current dialog, so destroying an
        /// older one cannot clear a newer one.
        /// </summary>
        public static void ShowDialog( CreateDialogFunc _dialogFunc )
        {
            m_dialog?.Destroy();
            m_dialog = _dialogFunc();
            if ( m_dialog != null )
            {
                m_dialog.OnDestroyed += _g =>
                {
                    if ( _g == m_dialog )
                    {
                        m_dialog = null;
                    }
                };
            }
        }

        #region IDisposable

        public void Dispose()
        {
            Dispose( true );
            GC.SuppressFinalize( this );
        }

        ~StartScreenModule()
        {
            Dispose( false );
        }

        private bool m_disposed = false;
        private void Dispose( bool _alsoManaged )
        {
            if ( m_disposed ) { return; }

            m_disposed = true;
        }

        #endregion

        // Licenses
        
        private Window       m_licenceWin;

        static IList<string> m_licenses = new List<string>( 64 );

        /// <summary>
        /// Collects every file under the licence path, including subfolders. An empty or failed
        /// listing keeps the previous list.
        /// </summary>
        private void LoadLicences()
        {
            FileSystem.GetFiles( "${licenses_path}", "*.*", System.IO.SearchOption.AllDirectories, 
            ( object _result, object _data ) =>
            {
                string[] files = _result as string[];

                if ( files == null || files.Length == 0 ) { return; }

                m_licenses = files.ToList();
            },
            (FileError _result, string _message, object _data ) =>
            {
                Log.WriteLine( eLog.Developer, "Start screen failed to get licenses" );
            } );
        }

        /// <summary>
        /// Builds the licence window once, with one LicenseButton per collected path, and focuses
        /// it on every call. Its destroy handler clears m_licenceWin so the next call builds it
        /// again.
        /// </summary>
        [Function( "show_licenses_page" , "", "show licenses page" )]
        public void ShowLicensesPage()
        {
            if ( m_licenceWin == null )
            {
                IList<IGadget> layout = Ide.WindowManager.CreateLayout( "Startscreen_Licences" );
                Window root = layout != null && layout.Count > 0 ? layout[ 0 ] as Window : null;
                GUIBase container = root?.FindGadget( "container_licenses", true );

                if ( root == null || container == null )
                {
                    YYDebug.BreakDebugger();
                    Log.WriteLine( eLog.Critical, "Start Page: No layout was found for licenses" );
                    return;
                }

                m_licenceWin = root;

                foreach ( string lpath in m_licenses )
                {
                    LicenseButton lb = new LicenseButton();
                    lb.LicensePath = lpath;
                    container.AddChildGadget( lb );
                }

                root.OnDestroyed += _g =>
                {
                    if ( _g == m_licenceWin )
                    {
                        m_licenceWin = null;
                    }
                };

                Ide.WindowManager.AddWindow( root, false );
            }

            Ide.WindowManager.SetFocus( m_licenceWin, true, false );
        }

        #region Web Data

        List<SidePanelItem> m_sidePanelData;

        /// <summary>
        /// POSTs the session token to the marketplace start-screen API for the side-panel
        /// component. On success it fills the media cells and prunes the Media cache down to the
        /// images the response still names.
        /// </summary>
        private void LoadSidePanelData()
        {
            // POST
            string url    = MacroExpansion.Expand( $"${{marketplaceAPIURI}}/api/2/startscreen" );
            string postString = $"session={IDE.CurrentUser.SessionToken}&component={"side_panel"}";
            byte[]    b             = Encoding.ASCII.GetBytes( postString );

            HttpUtil.Post( url, b, ( bool _bSuccess, string _response ) =>
            {
                Console.WriteLine( _response );

                if ( _bSuccess )
                {
                    try
                    {
                        // The response is a JSON object of items keyed by strings; the keys are
                        // dropped and only the values are kept.
                        var kvp = JsonConvert.DeserializeObject<Dictionary<string, SidePanelItem>>( _response );
                        m_sidePanelData = new List<SidePanelItem>( kvp.Values );

                        // CreateSidePanel also calls this, so the cells fill after whichever of
                        // the two, the panels or the data, arrives last.
                        PopulateMediaCells();

                        List<string> keeps = new List<string>();

                        foreach ( SidePanelItem sp in m_sidePanelData )
                        {
                            if ( !string.IsNullOrEmpty( sp.image_url ) )
                            {
                                keeps.Add( SSDownloadCache.UrlToFilename( sp.image_url, ".png" ) );
                            }

                            if ( !string.IsNullOrEmpty( sp.modal_image_url ) )
                            {
                                keeps.Add( SSDownloadCache.UrlToFilename( sp.modal_image_url, ".png" ) );
                            }
                        }

                        // Cached files are kept by the file names UrlToFilename gives for each
                        // image_url and modal_image_url.
                        SSDownloadCache.RemovedUnusedFiles( "Media", keeps );
                    }
                    catch ( Exception e )
                    {
                        Log.WriteLine( eLog.Developer, "StartScreen:Error deserialising for url:{0} :'{1}'", url, e.Message );
                    }
                }
            } );

        }

        #endregion
    }

    #region Side Panel

    partial class StartScreenModule
    {
        /// <summary>
        /// The number of media cells, searched as media_cell0 to media_cell4.
        /// </summary>
        private const int   kNumMediaCells = 5;
        private Grid m_tutorialsPanel;
        SSMediaPanel[] m_mediaPanels;

        /// <summary>
        /// Builds the tutorials grid in _container and adds an SSMediaPanel to each media cell it
        /// finds. A missing cell leaves that slot null.
        /// </summary>
        private void CreateSidePanel( GUIBase _container )
        {
            List<IGadget> layout = Ide.WindowManager.CreateLayout( "SS_TutorialsPanel" );
            m_tutorialsPanel = layout[0] as Grid;

            _container.AddChildGadget( m_tutorialsPanel );

            // columns
            m_mediaPanels = new SSMediaPanel[ kNumMediaCells ];

            for ( var i = 0; i < kNumMediaCells; i++ )
            {
                GUIBase mediaCell = m_tutorialsPanel.FindGadget( "media_cell" + i, true );
                if ( mediaCell != null )
                {
                    SSMediaPanel p = new SSMediaPanel( i );
                    m_mediaPanels[ i ] = p;
                    mediaCell.AddChildGadget( p );
                }
            }

            PopulateMediaCells();
        }

        /// <summary>
        /// Puts each item in the media panel at its position. Positions outside 0..4 are ignored,
        /// and so are empty slots; an item at position 2 goes to the third cell.
        /// </summary>
        private void PopulateMediaCells()
        {
            if ( m_mediaPanels == null || m_sidePanelData == null )
            {
                return;
            }

            foreach( SidePanelItem sidePanelData in m_sidePanelData )
            {
                // put them on correct cell
                if ( sidePanelData.position >= 0 && sidePanelData.position < m_mediaPanels.Length )
                {
                    SSMediaPanel panel = m_mediaPanels[ sidePanelData.position ];

                    panel?.Init( sidePanelData );
                }
            }
        }
    }

    #endregion
}
