using System.Collections.Generic;
using SolbeTec.Graphics;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins;

namespace SolbeTec.GUI
{
    /// <summary>
    /// Holds each desktop's own menu bars, toolbars, progress elements and zoom buttons, so that
    /// every desktop can show a different module's menu and toolbar.
    /// </summary>
    public class DesktopChrome
    {
        public TabControl tabControl;

        /// <summary>
        /// Splits the desktop's workspace area into tiles, when tiling is on
        /// </summary>
        public WorkspaceAreaTilingManager TileManager;

        #region Toolbars

        /// <summary>
        /// Maps module references to their toolbars
        /// </summary>
        public Dictionary<IProvideIDE, StackPanel> RegisteredToolbars;

        /// <summary>
        /// The module whose toolbar is currently being displayed (or null if there is no toolbar)
        /// </summary>
        public IProvideIDE Toolbar_CurrentModule = null;

        /// <summary>
        /// The current toolbar
        /// </summary>
        public StackPanel Toolbar_ModuleToolbar = null;

        /// <summary>
        /// To record the position where the module toolbar should be inserted
        /// </summary>
        public int Toolbar_LastIndex;

        /// <summary>
        /// Contains project-independent shortcut buttons
        /// </summary>
        public StackPanel MasterToolbar = null;

        /// <summary>
        /// Separates the MasterToolbar from the Module's toolbar
        /// </summary>
        public Separator ToolbarSeparator = null;

        /// <summary>
        /// This toolbar sits alongside the master and module toolbars and has no module key.
        /// </summary>
        public StackPanel ExtraToolbar = null;

        #endregion

        #region Menu bars

        /// <summary>
        /// Maps module references to their menu bars
        /// </summary>
        public Dictionary<IProvideIDE, MenuBar> RegisteredMenuBars;

        /// <summary>
        /// The module whose menubar is currently being displayed (or null if there is no menubar)
        /// </summary>
        public IProvideIDE Menu_CurrentModule = null;

        /// <summary>
        /// Current module menu bar
        /// </summary>
        public MenuBar Menu_ModuleMenuBar;

        /// <summary>
        /// To record the position where the menubar should be inserted
        /// </summary>
        public int Menu_LastIndex;

        /// <summary>
        /// Menu bar that contains project-independent menu items
        /// </summary>
        public MenuBar MasterMenuBar = null;

        #endregion

        #region Progress bar

        /// <summary>
        /// Contains all the elements that need to be hidden when the desktop is being resized
        /// </summary>
        public GUIBase ProgressPanel;

        /// <summary>
        /// Progress bars
        /// </summary>
        public ProgressBar ProgressBar = null;

        /// <summary>
        /// Progress label
        /// </summary>
        public Label ProgressLabel = null;

        #endregion

        /// <summary>
        /// The 'Workspace zoom to...' buttons
        /// </summary>
        public Button[] WorkspaceZoomButtons = new Button[3];

        /// <summary>
        /// The two dictionaries are not created here and stay null until they are assigned
        /// elsewhere.
        /// </summary>
        public DesktopChrome() {}
    }
}
