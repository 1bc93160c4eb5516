using System;
using Core.CoreOS.Graphics;
using SolbeTec.Graphics;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Containers;

namespace SolbeTec.GUI
{
    /// <summary>
    /// The WindowManager's desktop windows and their workspace tabs (WindowInterface forwards to
    /// these): a new desktop, a workspace tab (holding a workspace area) on a desktop's chrome,
    /// closing a workspace tab.
    /// </summary>
    public partial class WindowManager
    {
        //---------------------------------------------------------------------------
        public int AddDesktop(int _x, int _y, int _width, int _height, string _title, bool _bAddEmptyWorkspace = true, WindowState initialState = WindowState.Normal)
        {
            int id = DesktopManager.Add(_x, _y, _width, _height, _title, initialState);
            AddDesktopDetails(id);
            if (_bAddEmptyWorkspace)
                OpenDesktopTab(string.Empty, false, id);
            return id;
        }

        /// <summary>
        /// A desktop window of the given size with no workspace tab yet; the caller opens its own.
        /// </summary>
        public int AddDesktop(int _width, int _height, string _title) => AddDesktop(0, 0, _width, _height, _title, false);

        //---------------------------------------------------------------------------
        public TabItem OpenDesktopTab(string _name, bool _projectRelated = false, int _desktopID = -1) => OpenDesktopTab(_desktopID, _tab => _tab.Label = _name);

        public TabItem OpenLocalisedDesktopTab(string _localisedname, bool _projectRelated, int _desktopID = -1) => OpenDesktopTab(_desktopID, _tab => _tab.LocalisedLabel = _localisedname);

        /// <summary>
        /// Adds a workspace tab holding a workspace area to the chrome of desktop _desktopID (the
        /// current one when -1) and shows it; null when that desktop has no chrome tabs.
        /// </summary>
        private TabItem OpenDesktopTab(int _desktopID, Action<TabItem> _setLabel)
        {
            TabControl tabs = GetDesktopDetails(_desktopID < 0 ? CurrentDesktopID : _desktopID)?.Chrome?.tabControl;
            if (tabs == null)
                return null;
            TabItem tab = tabs.AddTab();
            _setLabel(tab);
            tab.TabPanel.AddChildGadget(new WorkspaceArea());
            tabs.ActivateTab(tab);
            return tab;
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Closes a workspace tab (unless a listener refuses); true when it is gone.
        /// </summary>
        public bool CloseWorkspace(TabItem _workspaceTab)
        {
            if (_workspaceTab == null)
                return false;
            _workspaceTab.CloseTab();
            return _workspaceTab.Destroyed;
        }
    }
}
