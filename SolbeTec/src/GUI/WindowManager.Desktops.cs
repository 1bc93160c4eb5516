using System;
using System.Collections.Generic;
using System.Linq;
using Core.CoreOS.Graphics;
using DisplayInfoAndDPI = Core.CoreOS.System.DisplayInfoAndDPI;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Graphics;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Containers;
using SolbeTec.Plugins;

namespace SolbeTec.GUI
{
    /// <summary>
    /// The WindowManager's desktops and workspaces: opening a desktop on the monitor under a
    /// point, the workspace tabs of a desktop's chrome, closing desktops and tabs, shutting down.
    /// </summary>
    public partial class WindowManager
    {
        /// <summary>
        /// How a new desktop window is placed on its monitor.
        /// </summary>
        public enum DesktopPlacementMode
        {
            Normal,
            Maximise,
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// The active workspace tab of the current desktop's chrome, or null.
        /// </summary>
        public TabItem CurrentWorkspace => GetDesktopDetails(CurrentDesktopID)?.Chrome?.tabControl?.ActiveTab;

        //---------------------------------------------------------------------------
        /// <summary>
        /// The workspace tab of a desktop chrome that holds _gadget, or null.
        /// </summary>
        public TabItem FindContainingWorkspace(GUIBase _gadget)
        {
            for (GUIBase g = _gadget; g != null; g = g.parent)
            {
                if (g is TabItem tab && m_desktops.Values.Any(d => d.Chrome?.tabControl != null && d.Chrome.tabControl == tab.TabControlGadget))
                    return tab;
                foreach (var details in m_desktops.Values)
                {
                    var tabs = details.Chrome?.tabControl?.TabItems;
                    var owner = tabs?.FirstOrDefault(t => t.TabPanel == g);
                    if (owner != null)
                        return owner;
                }
            }
            return null;
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// The workspace tabs of a desktop's chrome.
        /// </summary>
        public IReadOnlyCollection<TabItem> GetWorkspaces(int _desktop)
        {
            return GetDesktopDetails(_desktop)?.Chrome?.tabControl?.TabItems?.ToList() ?? new List<TabItem>();
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// The workspace area inside a workspace tab, or null.
        /// </summary>
        public WorkspaceArea GetWorkspaceArea(TabItem _workspace)
        {
            WorkspaceArea area = null;
            _workspace?.TabPanel?.ForEachGadgetInTree<WorkspaceArea>(_a => area = area ?? _a);
            return area;
        }

        public WorkspaceArea GetCurrentWorkspaceArea() => GetWorkspaceArea(CurrentWorkspace);

        //---------------------------------------------------------------------------
        /// <summary>
        /// Pans the workspace area holding _gadget so the gadget is in view.
        /// </summary>
        public void PanToGadget(GUIBase _gadget)
        {
            for (GUIBase g = _gadget?.parent; g != null; g = g.parent)
            {
                if (g is WorkspaceArea area)
                {
                    area.PanToGadget(_gadget);
                    return;
                }
            }
        }

        //---------------------------------------------------------------------------
        private static readonly eDockContainerType[] ms_dockSides = { eDockContainerType.eLeft, eDockContainerType.eRight, eDockContainerType.eBottom };

        /// <summary>
        /// Collapses the desktop's expanded docks, remembering which were open (OldDockState);
        /// when none is expanded, reopens the ones remembered (all shown docks if none were).
        /// </summary>
        public void ToggleDockExpansion(DesktopDetails _details)
        {
            if (_details?.DockMan == null)
                return;
            var docks = ms_dockSides.Select(_side => _details.DockMan.GetDock(_side)).ToArray();
            if (docks.Any(_d => _d != null && _d.DockState == eDockState.Expanded))
            {
                for (int i = 0; i < docks.Length; i++)
                {
                    _details.OldDockState[i] = docks[i]?.DockState ?? eDockState.Hidden;
                    if (docks[i] != null && docks[i].DockState == eDockState.Expanded)
                        docks[i].Collapse();
                }
                return;
            }
            bool anyRemembered = _details.OldDockState.Any(_s => _s == eDockState.Expanded);
            for (int i = 0; i < docks.Length; i++)
            {
                if (docks[i] != null && docks[i].DockState != eDockState.Hidden && (!anyRemembered || _details.OldDockState[i] == eDockState.Expanded))
                    docks[i].Expand();
            }
        }

        /// <summary>
        /// Expands every shown dock of the desktop.
        /// </summary>
        public void ForceDockExpansion(DesktopDetails _details)
        {
            if (_details?.DockMan == null)
                return;
            foreach (var side in ms_dockSides)
            {
                var dock = _details.DockMan.GetDock(side);
                if (dock != null && dock.DockState == eDockState.Collapsed)
                    dock.Expand();
            }
        }


        //---------------------------------------------------------------------------
        public void Throw_MenuUpdated(DesktopDetails _details)
        {
            if (OnMenuUpdated.HasListeners)
                OnMenuUpdated.Throw(this, _details?.Chrome?.MasterMenuBar);
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Opens a desktop window on the display holding _screenPos (the first display when none
        /// does), maximised or at the display's size, and keeps windows for it.
        /// </summary>
        public void AddDesktopOnMonitorGivenByScreenPosition(ipoint _screenPos, string _title, bool _hidden, DesktopPlacementMode _mode, out int _desktopId, out DisplayInfoAndDPI _displayInfo)
        {
            DisplayInfoAndDPI? display = Windowing.GetDisplayInfoAndDPIFromPoint(_screenPos.x, _screenPos.y);
            if (display == null)
            {
                var displays = Windowing.GetDisplaysList();
                display = displays.Length > 0 ? displays[0] : new DisplayInfoAndDPI(0, 0, 1280, 720, 96, 96);
            }
            _displayInfo = display.Value;

            WindowState state = _mode == DesktopPlacementMode.Maximise ? WindowState.Maximized : WindowState.Normal;
            _desktopId = DesktopManager.Add(_displayInfo.GlobalX, _displayInfo.GlobalY, _displayInfo.Width, _displayInfo.Height, _title, state);
            AddDesktopDetails(_desktopId);
            if (!_hidden)
                SelectDesktop(_desktopId);
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// The module that owns a desktop (its menus and undo context go with it).
        /// </summary>
        public void SetDesktopOwnerModule(int _desktop, IProvideIDE _owner)
        {
            DesktopDetails details = GetDesktopDetails(_desktop);
            if (details != null)
                details.OwnerModule = _owner;
        }

        //---------------------------------------------------------------------------
        public void CloseDesktop(int _id)
        {
            RemoveDesktop(_id);
            if (DesktopManager.Exists(_id))
                DesktopManager.Close(_id);
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Closes the active tab of the current workspace. A workspace tab that still holds
        /// windows is closed only when the preference _autoClosePref allows it. True when a tab closed.
        /// </summary>
        public bool CloseCurrentTab(string _autoClosePref)
        {
            TabItem workspace = CurrentWorkspace;
            if (workspace == null)
                return false;
            bool hasContent = workspace.TabPanel?.ChildWindows?.Count > 0;
            if (hasContent && !PreferencesManager.Get<bool>(_autoClosePref, false))
                return false;
            workspace.CloseTab();
            return true;
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Marks every window's layout dirty so it is rebuilt with the reloaded skin.
        /// </summary>
        public void ReloadSkinFiles()
        {
            foreach (var details in m_desktops.Values)
                details.DirtyLayoutTree();
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Applies a new DPI override percentage at once: every desktop requeries its DPI and
        /// every window is laid out again at the new scale.
        /// </summary>
        public void LayoutAllDesktopsWithDpiOverrideChange(int _percentage)
        {
            Desktop.MasterDPIOverridePercentageInt = _percentage;
            foreach (var pair in m_desktops)
            {
                GetDesktop(pair.Key)?.RequeryDPIWithPossibleFrameSizeChange();
                pair.Value.DirtyLayoutTree();
            }
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Drops every window and desktop at shutdown; _closeDesktops also closes their windows.
        /// </summary>
        public void Quit(bool _closeDesktops)
        {
            foreach (int id in m_desktops.Keys.ToList())
            {
                if (_closeDesktops && DesktopManager.Exists(id))
                    DesktopManager.Close(id);
                m_desktops.Remove(id);
            }
            ActiveGadget = null;
            ActiveWindow = null;
            CurrentDesktopID = -1;
        }
    }
}
