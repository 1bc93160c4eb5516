using System;
using System.Collections.Generic;
using System.Linq;
using Core.CoreOS.Graphics;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Containers;
using SolbeTec.GUI.Layout;
using SolbeTec.Plugins;

namespace SolbeTec.GUI
{
    /// <summary>
    /// The WindowManager's side of a desktop's chrome: adding desktops, workspace and desktop tabs,
    /// finding docks and docked windows, and the module, static and plugin menus and toolbars a
    /// module registers through its window interface.
    /// </summary>
    public partial class WindowManager
    {
        #region Desktops and tabs
        //---------------------------------------------------------------------------
        /// <summary>
        /// The skin layout a desktop's chrome is made from. Its first gadget becomes the desktop's
        /// bottom window; by layout_id it holds the MenuBar "master_menu_bar", the StackPanels
        /// "master_toolbar" (the target bar, a TargetSelectButton, with its labels) and "extra_toolbar"
        /// (with the Separator "toolbar_separator" between them), the TabControl "workspace_tabs", the progress "progress_panel" (ProgressBar
        /// "progress_bar", Label "progress_label") and the Grid "dock_grid": 3 columns and 2 rows,
        /// the workspace in row 0 column 1, the left and right docks in columns 0 and 2 and the
        /// bottom dock in row 1, each opened by its Button "dock_left/right/bottom_expand".
        /// </summary>
        public const string DesktopChromeLayout = "DesktopChrome";

        private static readonly (eDockContainerType type, string name, int row, int column, int columnSpan, eGUIDirection direction)[] ms_dockCells =
        {
            (eDockContainerType.eLeft, "left", 0, 0, 1, eGUIDirection.Vertical),
            (eDockContainerType.eRight, "right", 0, 2, 1, eGUIDirection.Vertical),
            (eDockContainerType.eBottom, "bottom", 1, 0, 3, eGUIDirection.Horizontal),
        };

        /// <summary>
        /// Builds a desktop's chrome from the skin's layout and puts it behind the desktop's
        /// windows; null (the desktop stays bare) while no skin gives the layout.
        /// </summary>
        private DesktopChrome CreateChrome(DesktopDetails _details)
        {
            GUIBase root = LayoutManager.CreateLayout(DesktopChromeLayout)?.FirstOrDefault() as GUIBase;
            if (root == null)
                return null;
            var chrome = new DesktopChrome
            {
                MasterMenuBar = root.FindGadget<MenuBar>("master_menu_bar"),
                MasterToolbar = root.FindGadget<StackPanel>("master_toolbar"),
                ToolbarSeparator = root.FindGadget<Separator>("toolbar_separator"),
                ExtraToolbar = root.FindGadget<StackPanel>("extra_toolbar"),
                tabControl = root.FindGadget<TabControl>("workspace_tabs"),
                ProgressPanel = root.FindGadget("progress_panel"),
                ProgressBar = root.FindGadget<ProgressBar>("progress_bar"),
                ProgressLabel = root.FindGadget<Label>("progress_label"),
            };
            chrome.Menu_LastIndex = chrome.MasterMenuBar?.StackedGadgets.Count ?? 0;
            Grid grid = root.FindGadget<Grid>("dock_grid");
            if (grid != null)
            {
                _details.DockMan = new DockManager(_details.DesktopId);
                foreach (var cell in ms_dockCells)
                {
                    Button expand = root.FindGadget<Button>("dock_" + cell.name + "_expand");
                    if (expand == null)
                        continue;
                    DockSplitter splitter = grid.AddDockSplitter(cell.direction, cell.row, cell.column, 1, cell.columnSpan);
                    grid.AddChildGadget(new DockContainer(_details.DockMan, grid, cell.type, splitter, expand), cell.row, cell.column, 1, cell.columnSpan);
                }
            }
            // the target bar reads its summary labels beside it, now that it has its parent
            root.ForEachGadgetInTree<TargetSelectButton>(_t => _t.InitialiseTargetInfo());
            _details.InsertWindow(false, root, 0);
            return chrome;
        }

        /// <summary>
        /// Gives every desktop still without one its chrome (a skin's layouts have just come in).
        /// </summary>
        private void CreateMissingChromes()
        {
            foreach (DesktopDetails details in m_desktops.Values.Where(_d => _d.Chrome == null))
                details.Chrome = CreateChrome(details);
        }

        //---------------------------------------------------------------------------
        public DesktopDetails AddDesktopEmpty(int _x, int _y, int _width, int _height, string _title, WindowState _initialState = WindowState.Normal, bool _visible = false)
        {
            int id = DesktopManager.Add(_x, _y, _width, _height, _title, _initialState);
            DesktopDetails details = AddDesktopDetails(id);
            if (_visible)
                SelectDesktop(id);
            return details;
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Adds a shown desktop; _bAddEmptyWorkspace opens an empty workspace tab on its chrome.
        /// </summary>
        public int AddDesktop(int _x, int _y, int _width, int _height, string _title, bool _bAddEmptyWorkspace = true, WindowState _initialState = WindowState.Normal)
        {
            DesktopDetails details = AddDesktopEmpty(_x, _y, _width, _height, _title, _initialState, true);
            if (_bAddEmptyWorkspace && details.Chrome?.tabControl != null)
                AddWorkspaceTab(details.Chrome.tabControl, null, null);
            return details.DesktopId;
        }

        //---------------------------------------------------------------------------
        public void SetDesktopOwnerModule(int _desktop, object _owner)
        {
            DesktopDetails details = GetDesktopDetails(_desktop);
            if (details != null)
                details.OwnerModule = _owner as IProvideIDE;
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Puts a window in a workspace tab's workspace area (in the tab's panel when it has no area).
        /// </summary>
        public void AddWindowToWorkspace(GUIBase _window, TabItem _workspace)
        {
            WorkspaceArea area = GetWorkspaceArea(_workspace);
            if (area != null)
                area.AddGadget(_window);
            else
                _workspace.AddWindow(_window, true);
            _window.DirtyLayout();
        }

        //---------------------------------------------------------------------------
        public bool CloseWorkspace(TabItem _workspaceTab)
        {
            if (_workspaceTab?.TabControlGadget == null)
                return false;
            _workspaceTab.CloseTab();
            return true;
        }

        //---------------------------------------------------------------------------
        private static TabItem AddWorkspaceTab(TabControl _tabs, string _label, string _localisedLabel)
        {
            TabItem tab = _tabs.AddTab();
            tab.Label = _label;
            if (_localisedLabel != null)
                tab.LocalisedLabel = _localisedLabel;
            tab.AddChildGadget(new WorkspaceArea(), true);
            _tabs.ActivateTab(tab);
            return tab;
        }

        private TabControl DesktopTabs(int _desktopID) => GetDesktopDetails(_desktopID < 0 ? CurrentDesktopID : _desktopID)?.Chrome?.tabControl;

        //---------------------------------------------------------------------------
        /// <summary>
        /// Opens a workspace tab (holding a workspace area) on the current desktop; null when it has no tabs.
        /// </summary>
        public TabItem OpenWorkspaceTab(string _name, ContextMenu _menu = null)
        {
            TabControl tabs = DesktopTabs(-1);
            if (tabs == null)
                return null;
            TabItem tab = AddWorkspaceTab(tabs, _name, null);
            tab.ContextMenu = _menu;
            return tab;
        }

        public TabItem OpenLocalisedWorkspaceTab(string _localisedname, ContextMenu _menu = null)
        {
            TabControl tabs = DesktopTabs(-1);
            if (tabs == null)
                return null;
            TabItem tab = AddWorkspaceTab(tabs, null, _localisedname);
            tab.ContextMenu = _menu;
            return tab;
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Opens a plain tab on a desktop's chrome (the current desktop for -1); a project-related
        /// tab is one that closes with the project. Null when the desktop has no tabs.
        /// </summary>
        public TabItem OpenDesktopTab(string _name, bool _projectRelated, int _desktopID = -1)
        {
            return OpenDesktopTab(_name, null, _projectRelated, _desktopID);
        }

        public TabItem OpenLocalisedDesktopTab(string _localisedname, bool _projectRelated, int _desktopID = -1)
        {
            return OpenDesktopTab(null, _localisedname, _projectRelated, _desktopID);
        }

        private TabItem OpenDesktopTab(string _name, string _localisedname, bool _projectRelated, int _desktopID)
        {
            TabControl tabs = DesktopTabs(_desktopID);
            if (tabs == null)
                return null;
            TabItem tab = tabs.AddTab();
            tab.Label = _name;
            if (_localisedname != null)
                tab.LocalisedLabel = _localisedname;
            tab.IgnoreLayoutSerialization = _projectRelated;
            tabs.ActivateTab(tab);
            return tab;
        }
        #endregion

        #region Docks
        //---------------------------------------------------------------------------
        /// <summary>
        /// The floating dock with _dockId when one is given, else the desktop's dock of _type.
        /// </summary>
        public IDockContainer GetDock(eDockContainerType _type, int _desktopId = -1, Guid _dockId = new Guid())
        {
            if (_dockId != Guid.Empty)
                return DockManager.FloatingDocks.Select(_f => _f.DockContainer).FirstOrDefault(_d => _d?.ID == _dockId);
            return GetDesktopDetails(_desktopId < 0 ? CurrentDesktopID : _desktopId)?.DockMan?.GetDock(_type);
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// The dock (a desktop's or a floating one) holding _gadget, with its tab and list index
        /// and desktop; null and -1s when no dock holds it.
        /// </summary>
        public IDockContainer FindContainingDock(GUIBase _gadget, out int _dockTabIndex, out int _dockListIndex, out int _desktopid)
        {
            IEnumerable<DockContainer> docks = m_desktops.Values.Where(_d => _d.DockMan != null)
                .SelectMany(_d => Enum.GetValues(typeof(eDockContainerType)).Cast<eDockContainerType>().Select(_t => _d.DockMan.GetDock(_t)))
                .Concat(DockManager.FloatingDocks.Select(_f => _f.DockContainer));
            foreach (DockContainer dock in docks.Where(_d => _d != null).Distinct())
            {
                if (dock.ContainsGadget(_gadget, out _dockTabIndex, out _dockListIndex))
                {
                    _desktopid = dock.ContainingDesktop();
                    return dock;
                }
            }
            _dockTabIndex = _dockListIndex = _desktopid = -1;
            return null;
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Shows the dock tab holding a docked window (expanding a collapsed dock) and gives it the focus.
        /// </summary>
        public void ActivateDockedWindow(Gadgets.Window _window)
        {
            IDockContainer dock = FindContainingDock(_window, out int tab, out _, out _);
            if (dock == null)
                return;
            if (dock.DockState != eDockState.Expanded)
                dock.Expand();
            dock.ActivateTab(tab);
            SetActiveGadget(_window);
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Whether a gadget dragged out of a dock may be dropped on a desktop: any desktop the manager keeps.
        /// </summary>
        public bool DesktopAcceptsGadget(GUIBase _gadget, int _desktopId)
        {
            return _gadget != null && GetDesktopDetails(_desktopId) != null;
        }

        /// <summary>
        /// Before a gadget moves to another desktop, points its desktop-linked gadgets at that desktop.
        /// </summary>
        public void PreWindowDesktopTransfer(GUIBase _gadget, int _desktopId)
        {
            Desktop desktop = GetDesktop(_desktopId);
            _gadget?.ForEachGadgetInTree<IDesktopLinkGadget>(_g => _g.DesktopLink = desktop);
        }
        #endregion

        #region Menus and toolbars
        //---------------------------------------------------------------------------
        private IEnumerable<DesktopChrome> Chromes => m_desktops.Values.Where(_d => _d.Chrome != null).Select(_d => _d.Chrome);

        public void EnableIDEMenuBars(bool _enable)
        {
            foreach (DesktopChrome chrome in Chromes)
            {
                if (chrome.MasterMenuBar != null)
                    chrome.MasterMenuBar.RequestDisabled = !_enable;
            }
        }

        //---------------------------------------------------------------------------
        public void RegisterModuleMenu(MenuBar _menu, object _owner)
        {
            foreach (DesktopChrome chrome in Chromes)
            {
                chrome.RegisteredMenuBars ??= new Dictionary<IProvideIDE, MenuBar>();
                chrome.RegisteredMenuBars[(IProvideIDE)_owner] = _menu;
            }
        }

        public void UnregisterModuleMenu(IProvideIDE _module)
        {
            HideModuleMenu(_module);
            foreach (DesktopChrome chrome in Chromes)
                chrome.RegisteredMenuBars?.Remove(_module);
        }

        /// <summary>
        /// Takes the module's menu entries out of the master menu bar where they are shown.
        /// </summary>
        public void HideModuleMenu(IProvideIDE _module)
        {
            foreach (DesktopDetails details in m_desktops.Values.Where(_d => _d.Chrome?.Menu_CurrentModule == _module))
            {
                DesktopChrome chrome = details.Chrome;
                foreach (MenuBarEntry entry in chrome.Menu_ModuleMenuBar?.Gadgets.OfType<MenuBarEntry>().ToList() ?? new List<MenuBarEntry>())
                    chrome.MasterMenuBar?.RemoveGadget(entry);
                chrome.Menu_ModuleMenuBar = null;
                chrome.Menu_CurrentModule = null;
                Throw_MenuUpdated(details);
            }
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Adds a menu that stays whichever module is shown to the master desktop's menu bar.
        /// </summary>
        public void RegisterStaticMenu(MenuBarEntry _menu)
        {
            DesktopDetails details = GetDesktopDetails(IDE.MasterDesktopID);
            if (details?.MasterMenuBar == null)
                return;
            details.MasterMenuBar.AddEntry(_menu, -1);
            details.Chrome.Menu_LastIndex++;
            Throw_MenuUpdated(details);
        }

        public void RemoveStaticMenu(string _menuId)
        {
            DesktopDetails details = GetDesktopDetails(IDE.MasterDesktopID);
            if (details?.MasterMenuBar != null && details.MasterMenuBar.RemoveBarEntry(_menuId))
            {
                details.Chrome.Menu_LastIndex--;
                Throw_MenuUpdated(details);
            }
        }

        //---------------------------------------------------------------------------
        private const string PluginMenuID = "plugins_menu_id";

        /// <summary>
        /// Adds an entry for a plugin to the master menu bar's plugin menu (made on first use).
        /// </summary>
        public MenuEntry RegisterPluginMenuEntry(string _localiseName, ButtonClick _onClick, string _iconPath = null, string _hotkeyName = null)
        {
            DesktopDetails details = GetDesktopDetails(IDE.MasterDesktopID);
            if (details?.MasterMenuBar == null)
                return null;
            MenuBarEntry menu = details.MasterMenuBar.RetrieveBarEntry(PluginMenuID);
            if (menu == null)
            {
                menu = new MenuBarEntry { LocalisedLabel = "Plugins_Menu_Title", LayoutID = new LayoutID(PluginMenuID), Menu = new ContextMenu() };
                RegisterStaticMenu(menu);
            }
            MenuEntry entry = menu.Menu.AddLocalisedEntry(_localiseName, _iconPath, _hotkeyName, _onClick);
            entry.LayoutID = new LayoutID(_localiseName);
            return entry;
        }

        public void RemovePluginMenuEntry(string _menuEntryID)
        {
            ContextMenu menu = GetDesktopDetails(IDE.MasterDesktopID)?.MasterMenuBar?.RetrieveBarEntry(PluginMenuID)?.Menu;
            MenuEntry entry = menu?.RetrieveEntry(_menuEntryID);
            if (entry != null)
                menu.RemoveEntry(entry);
        }

        //---------------------------------------------------------------------------
        public void RegisterModuleToolbar(StackPanel _toolbar, object _owner)
        {
            foreach (DesktopChrome chrome in Chromes)
            {
                chrome.RegisteredToolbars ??= new Dictionary<IProvideIDE, StackPanel>();
                chrome.RegisteredToolbars[(IProvideIDE)_owner] = _toolbar;
            }
        }

        public void UnregisterModuleToolbar(IProvideIDE _module)
        {
            HideModuleToolbar(_module);
            foreach (DesktopChrome chrome in Chromes)
                chrome.RegisteredToolbars?.Remove(_module);
        }

        public void HideModuleToolbar(IProvideIDE _module)
        {
            foreach (DesktopChrome chrome in Chromes.Where(_c => _c.Toolbar_CurrentModule == _module))
            {
                chrome.Toolbar_ModuleToolbar?.parent?.RemoveGadget(chrome.Toolbar_ModuleToolbar);
                chrome.Toolbar_ModuleToolbar = null;
                chrome.Toolbar_CurrentModule = null;
            }
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Adds a toolbar, known by _toolbarLayoutID, to the master desktop's extra toolbar.
        /// </summary>
        public void RegisterStaticToolbar(StackPanel _toolbar, string _toolbarLayoutID)
        {
            StackPanel extra = GetDesktopDetails(IDE.MasterDesktopID)?.Chrome?.ExtraToolbar;
            if (extra == null)
                return;
            _toolbar.LayoutID = new LayoutID(_toolbarLayoutID);
            extra.AddGadget(_toolbar);
        }

        public void RemoveStaticToolbar(string _toolbarLayoutID)
        {
            StackPanel extra = GetDesktopDetails(IDE.MasterDesktopID)?.Chrome?.ExtraToolbar;
            GUIBase toolbar = extra?.FindGadget(_toolbarLayoutID, false);
            if (toolbar != null)
                extra.RemoveGadget(toolbar);
        }
        #endregion

        //---------------------------------------------------------------------------
        /// <summary>
        /// Pushes the named skin cursor, or the system cursor _fallback when the skin has none of that name.
        /// </summary>
        public int PushCursor(string _cursor, global::Core.CoreOS.Graphics.MouseCursor _fallback)
        {
            return Cursors.CursorManager.HasCursor(_cursor) ? PushCursor(_cursor) : PushCursor(_fallback);
        }

        /// <summary>
        /// Pushes a cursor a native component hands over by its OS handle; the handle cannot be shown
        /// through the desktop's cursors, so the cursor is pushed under _name.
        /// </summary>
        public int PushCursor(IntPtr _native, string _name)
        {
            return PushCursor(_name);
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// The gadget under the given position in the first of _potentialGadgets that has one.
        /// </summary>
        public GUIBase FindMouseOverGadget(List<GUIBase> _potentialGadgets, int _mx, int _my, eMouseButtons _buttons)
        {
            foreach (GUIBase gadget in _potentialGadgets)
            {
                GUIBase hit = gadget.FindMouseOverGadget(_mx, _my, _buttons, null);
                if (hit != null)
                    return hit;
            }
            return null;
        }
    }
}
