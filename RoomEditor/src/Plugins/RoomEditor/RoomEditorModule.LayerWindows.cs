/*
 * Handles the room editor's layer-side windows and layer commands: adding, deleting, renaming and
 * duplicating layers, creating or removing the project-wide room UI and its UI layers, choosing
 * which panel the snap container shows, and docking room editor windows from saved XML or into a
 * default tab. The layers window, the instance creation order window, the UI folder tree and panel
 * are static and shared, so the Update methods rebind them to whichever module's room is being
 * shown, and `ms_activeModule` is read whenever a command runs. The Init*Button methods wire
 * layout buttons to handlers that first look for the layer under the context menu that opened
 * them, walking up the focus parents to a tree node. Layer insertions and pasted UI layers go
 * through `UndoManager.DoUndoableAction`; deletions and selections are issued as named
 * `Command.execute` calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using CorePlugins.Attributes;
using CorePlugins;

using SolbeTec.Inspector;
using SolbeTec.User;
using System.Xml;
using SolbeTec.GUI;
using static SolbeTec.IDE;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.KeyboardShortcuts;



namespace SolbeTec.Plugins.RoomEditor
{
    public partial class RoomEditorModule : IProvideIDE, IDisposable, IShortcutContext, IResourceEditor
    {
        /// <summary>Copies the UI layers dragged in from another project into _roomUI, as one undoable step.</summary>
        void AddPrefabUILayers(List<GMRUILayer> _prefabUILayers, GMRoomUI _roomUI)
        {
            // The undo action targets _roomUI and wraps the whole loop, so one undo removes every
            // pasted copy at once.
            UndoManager.DoUndoableAction("AddPrefabUILayers", _roomUI, () =>
            {
                foreach (GMRUILayer layer in _prefabUILayers)
                {
                    var copy = (GMRUILayer)layer.Duplicate(false, layer.name);
                    // The unique name is worked out before AddResource, so the copy is only
                    // compared against layers already in the room UI, including copies added
                    // earlier in this loop.
                    copy.name = RoomEditor_UIPanel.MakeUniqueUILayerName(copy, layer.name);
                    _roomUI.AddResource(copy);
                }
            });
        }

        /// <summary>
        /// An empty list returns before any dialog appears. If the project already has a room UI
        /// the layers go straight in; otherwise the user is asked to create one, and on Cancel the
        /// layers are dropped.
        /// </summary>
        internal static void AddPrefabUILayers(List<GMRUILayer> prefabUILayers)
        {
            if (!prefabUILayers.Any())
                return;
            GMRoomUI gmRoomUI = RoomUIMan.ProjectRoomUI;
            if (gmRoomUI != null)
            {
                ms_activeModule.AddPrefabUILayers(prefabUILayers, gmRoomUI);
                return;
            }
            ConfirmDialog.ShowDialog("OKCancelDialog",
                _result =>
                {
                    if (_result == ConfirmDialog.eResult.OK)
                    {
                        GMRoomUI _gmRoomUI = RoomUIMan.CreateGMRoomUI();
                        ms_activeModule.AddPrefabUILayers(prefabUILayers, _gmRoomUI);
                        // A disabled UI folder tree marks the state where no room UI existed, so
                        // the panel is enabled, the tree is bound to the new UI and the folder is
                        // selected.
                        if (ms_uiFolderTree != null && ms_uiFolderTree.RequestDisabled)
                        {
                            ms_uiFolderPanel.RequestDisabled = false;
                            ms_uiFolderTree.BindModelObject(_gmRoomUI);
                            SelectUIFolder();
                        }
                    }

                }, "RoomEditor_ConfirmCreateUIFolder", null, null, true, -1, null, false, null);
        }


        /// <summary>
        /// Picks one snap panel by priority: the room UI panel when the UI folder is selected,
        /// otherwise the instance panel when exactly one asset or instance layer is selected,
        /// otherwise no content, shown only if the keep-visible setting is on.
        /// </summary>
        private static void UpdateSnappablePanel()
        {
            if (ms_activeModule == null) return;

            bool bShowUI = false;
            bool bShowInstanceEdit = false;

            if (IsUIFolderSelected)
            {
                bShowUI = true;
            }
            else if (ms_layerWindow?.FindGadget<RoomEditor_LayerView>("layers_view", true) is { } _layerView)
            {
                IEnumerable<GMRLayer> _layers = _layerView.SelectedNodes.Select<TreeViewNode, GMRLayer>(_node => _node.Tag as GMRLayer);
                // Any selection count other than one gives null. For example, two instance layers
                // selected gives null, so the instance panel is not chosen.
                GMRLayer _layer = (_layers.Count() == 1) ? _layers.First() : null;
                if (_layer is GMRAssetLayer or GMRInstanceLayer)
                {
                    bShowInstanceEdit = true;
                }
            }

            // With the UI folder selected but no RoomUIMan, bShowInstanceEdit is still false, so
            // this falls through to the last branch.
            if (bShowUI && ms_activeModule.RoomUIMan != null)
            {
                ms_activeModule.SnapContainer.ShowContent(true, ms_activeModule.RoomUIPanel);
            }
            else if (bShowInstanceEdit)
            {
                ms_activeModule.SnapContainer.ShowContent(true, ms_activeModule.InstancePanel);
            }
            else
            {
                bool _bshow = RoomEditorSettings.UIPanelKeepVisible;
                ms_activeModule.SnapContainer.ShowContent(_bshow, null);
            }

        }

        /// <summary>
        /// Acts only on a single inspected target that is an asset or instance layer of this
        /// module's room; any other selection leaves the snap panel as it is rather than hiding it.
        /// </summary>
        private void OnInspectorMultiSelectionChange(List<object> _targets)
        {
            if (_targets.Count != 1) return;
            GMRLayer layer = _targets[0] as GMRLayer;

            if (layer != null &&
                layer.OwnerRoom == RoomId)
            {
                if (layer is GMRAssetLayer or GMRInstanceLayer)
                {
                    InstancePanel.SourceLayer = layer;
                    SnapContainer.ShowContent(true, InstancePanel);
                }
            }
        }

        /// <summary>
        /// Moves the project UI's instances to the start (_shiftUp) or the end of the active room's creation order (the
        /// room adapter's shift; the order is [UndoDisable] in the model, so no undo step records it).
        /// </summary>
        static void ShiftUIStack(bool _shiftUp) => ms_activeModule?.RoomId?.adapter<GMRoomAdapter>()?.ShiftUIInstanceCreationOrder(_shiftUp);

        static void ShiftUpStack() => ShiftUIStack(true);
        static void ShiftDownStack() => ShiftUIStack(false);

        /// <summary>
        /// With a module, the window interface and room are taken from it and any passed values are
        /// ignored; without one, the caller's values are used. The result is the static window
        /// field, which stays unchanged when the layout yields no Window.
        /// </summary>
        static Window CreateInstanceCreationOrderWindow(RoomEditorModule _bindModule, bool _addWindow = true,
                                                        IWindowInterface _iwin = null, GMRoom _room = null)
        {
            if (_bindModule != null)
            {
                _iwin = _bindModule.IDEPackage?.WindowManager;
                _room = _bindModule.RoomId;
            }
            List<IGadget> gadgets = _iwin?.CreateLayout("RoomEditor_InstanceCreationOrder");
            if (gadgets != null && gadgets[0] is Window _window)
            {
                ms_instanceCreationWindow = _window;
                // The check guards against an older window being destroyed after a newer one was
                // stored, which would otherwise clear the newer reference.
                ms_instanceCreationWindow.OnDestroyed.DoEveryTime(_sender =>
                    {
                        if (_sender == ms_instanceCreationWindow)
                        {
                            ms_instanceCreationWindow = null;
                        }

                    }
                );
                ms_instanceCreationUIButtons = ms_instanceCreationWindow.FindGadget("ui_shift_buttons", true);
                Button _up = ms_instanceCreationUIButtons.FindGadget<Button>("shift_ui_up", true);
                Button _down = ms_instanceCreationUIButtons.FindGadget<Button>("shift_ui_down", true);
                _up.OnButtonClick.DoEveryTime(() => ShiftUpStack());
                _down.OnButtonClick.DoEveryTime(() => ShiftDownStack());
                // The window is bound, titled and has its buttons enabled or disabled before it is
                // added, so it is shown in its final state; callers pass _addWindow false to place
                // it themselves, for example through AddWindows.
                UpdateInstanceCreationOrderWindow(_bindModule, _iwin, _room);
                if (_addWindow)
                {
                    _iwin?.AddWindow(ms_instanceCreationWindow, false);
                }

            }
            return ms_instanceCreationWindow;
        }

        /// <summary>
        /// A saved layout element is wrapped in a one-entry dictionary so the single-window case
        /// reuses the layout restoration in AddWindows; without one, the window gets the default
        /// dock tab.
        /// </summary>
        public void AddWindow(Window _window, System.Xml.XmlElement _xml)
        {
            if (_xml != null)
            {
                Dictionary<Window, XmlElement> dic = [];
                dic.Add(_window, _xml);
                AddWindows(dic);
            }
            else
            {
                AddWindowDefault(_window);
            }

        }

        /// <summary>
        /// Works in three passes: record the cell proportions of room windows already docked, place
        /// each incoming window from its saved layout, then reapply the proportions per dock tab,
        /// because docking new windows changes the existing splits.
        /// </summary>
        public void AddWindows(Dictionary<Window, System.Xml.XmlElement> _windows)
        {
            // Incoming windows are excluded so only windows that were already placed contribute
            // their current proportions.
            IEnumerable<Window> windows = GetRoomWindows().Except(_windows.Keys);
            Dictionary<Window, float> depProportions = [];
            foreach (Window w in windows)
            {
                if (!w.Docked)
                    continue;
                IDockContainer dock = IDEPackage.WindowManager.FindContainingDock(w, out int fromTab, out int fromIx, out int fromSubix);
                if (dock != null)
                {
                    depProportions.Add(w, dock.GetCellProportion(fromTab, fromIx));
                }
            }
            Dictionary<Window, float> mpProportions = [];
            foreach ((Window _window, XmlElement _winElement) in _windows)
            {
                if (_winElement != null)
                {
                    SolbeTec.User.UserPrefs.WindowInfo wi = new SolbeTec.User.UserPrefs.WindowInfo(_winElement.Name);
                    wi.LoadLayout(_winElement);

                    _window.Top = wi.top;
                    _window.Bottom = wi.bottom;
                    _window.Left = wi.left;
                    _window.Right = wi.right;
                    _window.Width = wi.width;
                    _window.Height = wi.height;

                    if (wi.dock_type != eDockContainerType.eNone)
                    {
                        // A null floatingDockInfo gives an empty Guid, so the dock is looked up by
                        // type and desktop alone.
                        Guid _floatingGuid = wi.floatingDockInfo != null ? wi.floatingDockInfo.id : default;
                        IDockContainer dock = IDEPackage.WindowManager.GetDock(wi.dock_type, wi.desktop, _floatingGuid);
                        // A missing dock is recreated only for floating docks; a missing fixed
                        // dock leaves the window undocked and not added at all.
                        if (dock == null && wi.floatingDockInfo != null)
                        {
                            dock = IDEPackage.WindowManager.CreateFloatingDock(wi.floatingDockInfo, wi.desktop);
                        }
                        if (dock != null)
                        {
                            int tab = wi.dock_tab_index;
                            // One tab is created when the saved tab index is at or beyond the
                            // dock's current tab count.
                            if (tab >= dock.GetTabCount())
                            {
                                dock.CreateTab(wi.dock_tab_name, wi.dock_tab_localise_name, wi.dock_tab_localise_args, wi.dock_tab_id);
                            }
                            dock.DockGadget(
                                _window, tab, RoomEditorWindowsActive, wi.dock_list_index, RoomEditorWindowsActive
                            );
                            // A zero or negative saved proportion means none was stored, so that
                            // cell keeps whatever size docking gave it.
                            if (wi.dock_proportion > 0)
                            {
                                mpProportions.Add(_window, wi.dock_proportion);
                            }
                        }
                    }
                    else
                    {
                        IDEPackage.WindowManager.AddWindow(_window, false, false, wi.desktop);
                    }
                }
                else
                {
                    AddWindowDefault(_window);
                }
            }
            // Proportions are grouped by dock and tab, each group keyed by cell index, so each tab
            // receives a single SetCellProportions call.
            List<ProportionInfo> pfs = [];
            foreach ((Window _window, float _proportion) in mpProportions)
            {
                IDockContainer dock = IDEPackage.WindowManager.FindContainingDock(_window, out int itab, out int ix, out int mp);
                if (dock != null)
                {
                    ProportionInfo pf = pfs.Find(_x => _x.dock == dock && _x.Tab == itab);
                    if (pf == null)
                    {
                        pf = new();
                        pf.Tab = itab;
                        pf.dock = dock;
                        pf.Proportions = [];
                        pfs.Add(pf);
                    }
                    pf.Proportions.Add(ix, _proportion);
                }
            }
            // Windows that were already docked only join groups created for incoming windows; tabs
            // that received no incoming window with a proportion are left untouched.
            foreach ((Window _window, float _proportion) in depProportions)
            {
                IDockContainer dock = IDEPackage.WindowManager.FindContainingDock(_window, out int itab, out int ix, out int mp);
                if (dock != null)
                {
                    ProportionInfo pf = pfs.Find(_x => _x.dock == dock && _x.Tab == itab);
                    if (pf != null)
                    {
                        pf.Proportions.Add(ix, _proportion);
                    }
                }
            }
            foreach (ProportionInfo pf in pfs)
            {
                pf.dock.SetCellProportions(pf.Tab, pf.Proportions);
            }
        }
        /// <summary>
        /// A window with no Right neighbour goes to the left dock, otherwise to the right; both use
        /// the shared tab with id room_editor_tab, created on first use. The default index of -1 is
        /// passed straight to DockGadget.
        /// </summary>
        private void AddWindowDefault(Window _window, int _index = -1)
        {
            eDockContainerType _containerType = _window.Right == null ? eDockContainerType.eLeft : eDockContainerType.eRight;
            IDockContainer _dock = IDEPackage.WindowManager.GetDock(_containerType);
            int _tab = _dock.FindDockTab("room_editor_tab");
            if (_tab < 0)
            {
                _tab = _dock.CreateTab("RoomEditor_DockTab", "room_editor_tab");
            }
            _dock.DockGadget(_window, _tab, RoomEditorWindowsActive, _index, RoomEditorWindowsActive);
        }


        /// <summary>
        /// Does nothing while the window does not exist. An explicit room wins over the module's
        /// room, while the module's window manager wins over a passed interface.
        /// </summary>
        private static void UpdateInstanceCreationOrderWindow(RoomEditorModule _bindModule, IWindowInterface _iwin = null, GMRoom _room = null)
        {
            if (ms_instanceCreationWindow != null)
            {
                GMRoom _gmroom = _room ?? _bindModule?.RoomId;
                _iwin = (_bindModule != null) ? _bindModule.IDEPackage.WindowManager : _iwin;

                if (_gmroom != null)
                {
                    if (_bindModule?.RoomTab != null)
                    {
                        ms_instanceCreationWindow.LinkedWorkspace = _bindModule.RoomTab;
                    }

                    _iwin?.SetOwner(ms_instanceCreationWindow);

                    ms_instanceCreationWindow.UnbindModelObject();
                    ms_instanceCreationWindow.BindModelObject(_gmroom);
                }

                // Disabled only while floating and while room editor windows are inactive; a
                // docked window stays enabled.
                ms_instanceCreationWindow.RequestDisabled = (!ms_instanceCreationWindow.Docked && !RoomEditorWindowsActive);
                ms_instanceCreationWindow.WindowTitleBar.LocalisationArguments =  [_gmroom != null ? _gmroom.name : ""];

                // The UI shift buttons work only in the project's first room and only when a room
                // UI exists. For example, in the second room of a project that has a room UI, the
                // buttons are disabled.
                bool _isFolderPresent =
                    _gmroom != null && RoomUIMan.ProjectHasRoomUI && _gmroom == _gmroom.project.FirstRoom;

                if (ms_instanceCreationUIButtons != null)
                {
                    ms_instanceCreationUIButtons.RequestDisabled = !_isFolderPresent;
                }
            }
        }

        /// <summary>
        /// _bindModule must be non-null. When switching from a different module that has a room,
        /// the outgoing module's collapsed layers are saved from the tree before the window is
        /// rebound to the new room.
        /// </summary>
        private static void UpdateLayersWindow(RoomEditorModule _bindModule, RoomEditorModule _currModule = null)
        {
            if (ms_layerWindow != null)
            {
                ms_layerWindow.LinkedWorkspace = _bindModule.RoomTab;
                _bindModule.IDEPackage.WindowManager.SetOwner(ms_layerWindow);
                GMRoom _gmroom = _bindModule.RoomId;
                RoomEditor_LayerView layerView = null;
                if (_currModule?.RoomId != null && _currModule != _bindModule)
                {
                    layerView = ms_layerWindow.FindGadget<RoomEditor_LayerView>("layers_view", true);
                    if (layerView != null)
                    {
                        // Only collapsed nodes that carry a layer are recorded, and the list is
                        // rebuilt from scratch so stale entries from a previous switch do not
                        // remain.
                        _currModule.CollapsedLayers.Clear();
                        TreeView.VisitNodes(layerView.RootNode, _node =>
                        {
                            if (!_node.Expanded)
                            {
                                GMRLayer _layer = _node.Tag as GMRLayer;
                                if (_layer != null)
                                    _currModule.CollapsedLayers.Add(_layer);
                            }
                        });

                        // Expansion storing stays off through the rebind below and is switched
                        // back on afterwards.
                        layerView.StoreExpansionState = false;
                    }
                }

                if (_gmroom != null)
                {
                    // The selection is read from the new module's edit area before unbinding, so
                    // it can be reapplied through the select_layers command once the tree is bound
                    // again.
                    ResourceList<GMRLayer> _layers = _bindModule.RoomEditArea.SelectedLayers;

                    // Always unlink first
                    ms_layerWindow.UnbindModelObject();
                    ms_layerWindow.BindModelObject(_gmroom);
                    ms_uiFolderTree?.BindModelObject(RoomUIMan.ProjectRoomUI);

                    // See what we need to retain selection of
                    if (_layers != null && _layers.Count > 0)
                    {
                        Command.execute("select_layers", new object[] { _gmroom, _layers, null });
                    }

                    if (ms_uiFolderTree != null)
                    {
                        // The UI folder selection is restored per module from its own flag, so
                        // each room remembers whether its UI folder was selected.
                        if (_bindModule.m_bUIFolderSelected)
                        {
                            SelectUIFolder();
                        }
                        else
                        {
                            ms_uiFolderTree.ClearSelectedNodes();
                        }
                    }
                }
                if (layerView != null)
                {
                    layerView.StoreExpansionState = true;
                }
                ms_layerWindow.RequestDisabled = (!ms_layerWindow.Docked && !RoomEditorWindowsActive);
                ms_layerWindow.WindowTitleBar.LocalisationArguments =  [_gmroom != null ? _gmroom.name : ""];
            }
        }

        private static GMRLayer RetrieveContextMenuActivatedLayer(ContextMenu _menu)
        {
            TreeViewNode _node = RetrieveContextMenuActivatedNode(_menu);
            if (_node == null)
                return null;

            return _node.Tag as GMRLayer;
        }
        /// <summary>
        /// Climbs the menu's focus parents until the first TreeViewNode; returns null for a null
        /// menu or when no ancestor is a tree node, such as a menu opened over empty space.
        /// </summary>
        private static TreeViewNode RetrieveContextMenuActivatedNode(ContextMenu _menu)
        {
            TreeViewNode tn = null;
            if (_menu != null)
            {
                GUIBase _w = _menu.FocusParent;
                while (tn == null && _w != null)
                {
                    tn = _w as TreeViewNode;
                    _w = _w.FocusParent;
                }
            }
            return tn;
        }

        /// <summary>
        /// A missing button is ignored. A disabled button is only marked Deactivated; its click
        /// handler is still registered.
        /// </summary>
        static void InitAddLayerButton<T>(string _layoutid, string _defaultName, GUIBase _ownerWindow, bool _addInsideLayer,
                                          bool _addInsideFolder = false, string _hotkeyName = null, bool _enabled = true) where T : GMRLayer, new()
        {
            Button button = _ownerWindow.FindGadget<Button>(_layoutid, true);
            if (button != null)
            {
                if (!_enabled)
                {
                    button.Deactivated = true;
                }
                button.HotkeyName = _hotkeyName;
                button.OnButtonClick.DoEveryTime(() =>
                {
                    AddLayer<T>(_defaultName, _ownerWindow, _addInsideLayer, _addInsideFolder);
                });
            }
        }

        /// <summary>
        /// Creates the project room UI on demand, then selects the UI folder before the room UI
        /// panel adds the new UI layer, so the panel is showing that folder.
        /// </summary>
        internal static void AddUILayer()
        {
            GMRoomUI _roomUIf = RoomUIMan.ProjectRoomUI;
            if (_roomUIf == null)
            {
                _roomUIf = CreateRoomUI();
            }
            if (_roomUIf == null)
                return;

            SelectUIFolder();
            ms_activeModule.RoomUIPanel.AddNewLayer(typeof(GMRUILayer), _roomUIf);
        }

        /// <summary>
        /// Returns the newly created room UI. The folder tree is enabled and bound only when it was
        /// disabled, which is the state left when no room UI existed.
        /// </summary>
        internal static GMRoomUI CreateRoomUI()
        {
            GMRoomUI _roomUIf = RoomUIMan.CreateGMRoomUI();
            if (ms_uiFolderTree is { RequestDisabled: true })
            {
                ms_uiFolderPanel.RequestDisabled = false;
                ms_uiFolderTree.BindModelObject(_roomUIf);
                SelectUIFolder();
            }
            return _roomUIf;
        }


        /// <summary>
        /// Chooses the parent, list and index for a new layer of type T, then inserts it in one
        /// undo step, names it, selects it and starts renaming. Without a context-menu layer or a
        /// selection, it goes to index 0, the top of the room's own layer list.
        /// </summary>
        internal static void AddLayer<T>(string _defaultName, GUIBase _ownerWindow, bool _addInsideLayer,
                                         bool _addInsideFolder) where T : GMRLayer, new()
        {
            if (ms_activeModule != null)
            {
                GMRoom _roomResource = ms_activeModule.RoomId;
                IChangeable _parent = _roomResource;
                ResourceList<GMRLayer> _layers = _roomResource.layers;
                GMRLayer _addtolayer = null;
                if (_addInsideLayer)
                {
                    // A layer under the context menu takes priority over the selection, and the
                    // new layer goes at the top of that layer's children.
                    _addtolayer = RetrieveContextMenuActivatedLayer(_ownerWindow as ContextMenu);
                }
                int _insertIndex = 0; // Top of the stack

                if (_addtolayer != null)
                {
                    _parent = _addtolayer;
                    _layers = _addtolayer.layers;
                }
                else
                {
                    ResourceList<GMRLayer> selectedlayers = ms_activeModule.RoomEditArea.SelectedLayers;
                    if (selectedlayers != null && selectedlayers.Count > 0)
                    {
                        IEnumerable<GMRLayer> _sublayers = GMRoom.RetrieveAllSubLayers(_layers);
                        // Of several selected layers, the first one in RetrieveAllSubLayers order
                        // is used.
                        GMRLayer _selectedLayer = _sublayers.FirstOrDefault(_x => selectedlayers.Contains(_x));
                        if (_selectedLayer != null)
                        {
                            // The exact-type check means only a plain GMRLayer counts as a folder;
                            // any subclass gets a sibling instead of a child.
                            if (_addInsideFolder  && _selectedLayer.GetType() == typeof(GMRLayer))
                            {
                                _parent = _selectedLayer;
                                _addtolayer = _selectedLayer;
                                _layers = _selectedLayer.layers;
                                _insertIndex = 0;
                            }
                            else
                            {
                                // If the selected layer's parent is the room rather than a layer,
                                // the room's list is kept.
                                GMRLayer _owner = _selectedLayer.parent as GMRLayer;
                                if (_owner != null)
                                {
                                    _parent = _owner;
                                    _addtolayer = _owner;
                                    _layers = _owner.layers;
                                }
                                // The new layer takes the selected layer's index and pushes it
                                // down. For example, a selected layer at index 2 moves to 3 and
                                // the new layer sits at 2, directly above it.
                                _insertIndex = _layers.IndexOf(_selectedLayer);
                            }
                        }
                    }
                }

                if (_layers != null)
                {
                    // The undo target is the chosen parent, room or layer, so one undo reverts the
                    // insertion, naming and reassignment done inside.
                    UndoManager.DoUndoableAction("Add Room Layer", _parent,
                        delegate
                        {
                            T _layer = new T();
                            List< GMRLayer > _allLayers = GMRoom.RetrieveAllSubLayers(_roomResource.layers);
                            
                            // The suffix after the default name is parsed across every layer in
                            // the room, nested ones included, and the next number past the highest
                            // is used. For example, with default "Background" and existing
                            // "Background" and "Background3", the empty suffix parses to 0 and 3
                            // gives 4, so "Background4". A non-numeric suffix also parses to 0 and
                            // is ignored.
                            int _nameIndex = 1;
                            foreach (GMRLayer lyr in _allLayers)
                            {
                                if (lyr.name.StartsWith(_defaultName))
                                {
                                    int.TryParse(lyr.name.Remove(0, _defaultName.Length), out int _num);
                                    if (_num >= _nameIndex)
                                        _nameIndex = _num + 1;
                                }
                            }
                            
                            String _name = _defaultName + _nameIndex.ToString();
                            // If the computed name is still rejected by validation, the number
                            // keeps increasing until a valid name is found.
                            while (!ResourceValidation.IsValidRoomLayerName(_layer, _name, _roomResource))
                            {
                                _nameIndex++;
                                _name = _defaultName + _nameIndex.ToString();
                            }
                            _layer.name = _name;

                            // The layer is inserted into the list, then the list is assigned back
                            // to its owner's layers property and the layer's parent is set.
                            _layers.Insert(_insertIndex, _layer);

                            if (_addtolayer != null)
                            {
                                _layer.parent = _addtolayer;
                                _addtolayer.layers = _layers;
                            }
                            else
                            {
                                _layer.parent = _roomResource;
                                _roomResource.layers = _layers;
                            }

                            _layer.Finalise();

                            Command.execute("select_layers", new object[] { _roomResource, new ResourceList<GMRLayer>() { _layer }, _layer });

                            // Focus moves to the layers window when it exists, otherwise to the
                            // window that issued the command, before the inspector shows the layer
                            // and the rename starts.
                            ms_activeModule.IDEPackage.WindowManager.SetFocus(ms_layerWindow ?? _ownerWindow, true, false, false);
                            InspectorManager.InspectMultiple(new ResourceList<GMRLayer>() { _layer });
                            ms_activeModule.RenameSelectedLayer();

                        }, null);
                }
            }
        }

        /// <summary>
        /// The layer under the context menu, when present, is deleted alone; otherwise the whole
        /// current selection of the room edit area is deleted. The button also answers the Delete
        /// hotkey.
        /// </summary>
        static void InitDeleteLayerButton(string _layoutid, GUIBase _ownerWindow)
        {
            Button _deleteButton = _ownerWindow.FindGadget<Button>(_layoutid, true);
            if (_deleteButton != null)
            {
                _deleteButton.OnButtonClick.DoEveryTime(() =>
                {
                    GMRLayer activeLayer = RetrieveContextMenuActivatedLayer(_ownerWindow as ContextMenu);
                    ResourceList<GMRLayer> selectedOrContextLayers;
                    if (activeLayer == null)
                    {
                        selectedOrContextLayers = ms_activeModule.RoomEditArea.SelectedLayers;
                    }
                    else
                    {
                        selectedOrContextLayers = new ResourceList<GMRLayer>();
                        selectedOrContextLayers.Add(activeLayer);
                    }
                    DeleteLayers(selectedOrContextLayers);
                });
                _deleteButton.HotkeyName = "Delete";
            }
        }


        /// <summary>
        /// Pops up a dialog asking whether we're sure we want to delete the room UI
        /// </summary>
        private static void ShowDeleteRoomUIConfirmDialog()
        {
            ConfirmDialog.ShowDialog
            (
                "OKCancelDialog",
                (ConfirmDialog.eResult _result) =>
                {
                    // Only OK removes the room UI; any other result leaves it in place.
                    if (_result == ConfirmDialog.eResult.OK)
                    {
                        DeleteRoomUI();
                    }
                },
                "RoomEditor_DeleteUIFolderWarning",
                null, null, true, -1, null, true, null
            );
        }

        /// <summary>
        /// Removes the project's room UI if there is one, then clears and unbinds the UI folder
        /// tree and disables its panel whether or not a room UI existed.
        /// </summary>
        internal static void DeleteRoomUI()
        {
            GMRoomUI _roomUIf = RoomUIMan.ProjectRoomUI;
            if (_roomUIf != null)
                _roomUIf.RemoveResourceFromProject();

            ms_uiFolderTree.ClearSelectedNodes();
            ms_uiFolderTree.UnbindModelObject();
            ms_uiFolderPanel.RequestDisabled = true;
        }


        /// <summary>
        /// An empty layer list while the enabled UI folder tree has a selection means the UI folder
        /// itself is being deleted, so the room UI confirmation is shown instead.
        /// </summary>
        private static void DeleteLayers(ResourceList<GMRLayer> layers)
        {
            if (!layers.Any() && ms_uiFolderTree != null && !ms_uiFolderPanel.RequestDisabled && ms_uiFolderTree.SelectedNodes.Any())
            {
                ShowDeleteRoomUIConfirmDialog();
                return;
            }
            MessageDialog.ShowYesNoDialog("RoomEditor_DeleteLayerWarning", () =>
                            {
                                if (ms_activeModule != null)
                                {
                                    // ms_activeModule is read when the user confirms, not when the
                                    // dialog opened, so the delete applies to the room active at
                                    // that moment.
                                    Command.execute("delete_layers", new object[] { ms_activeModule.RoomId, layers });
                                }
                            }, null, "", "cloud.Room Editor.Confirm Dialogs.layerDeleteConfirm", null);
        }

        /// <summary>
        /// Starts in-place editing of the label in the tree node under the context menu; nothing
        /// happens when the menu was not opened over a node or that node has no such label.
        /// </summary>
        static void InitRenameLayerButton(string _layoutid, GUIBase _ownerWindow)
        {
            Button _renameButton = _ownerWindow.FindGadget<Button>(_layoutid, true);
            if (_renameButton != null)
            {
                _renameButton.OnButtonClick.DoEveryTime(() =>
                {
                    TreeViewNode _node = RetrieveContextMenuActivatedNode(_ownerWindow as ContextMenu);
                    if (_node != null)
                    {
                        Label _label = _node.FindGadget<Label>("layer_editlabel", true);
                        if (_label != null)
                        {
                            _label.EditLabelInPlace(true);
                        }
                    }
                });
            }
        }
        /// <summary>
        /// Unlike delete, duplicate uses only the context-menu layer and does nothing when the menu
        /// was not opened over a layer.
        /// </summary>
        static void InitDuplicateLayerButton(string _layoutid, GUIBase _ownerGadget)
        {
            Button _duplicateButton = _ownerGadget.FindGadget<Button>(_layoutid, true);
            if (_duplicateButton != null)
            {
                _duplicateButton.OnButtonClick.DoEveryTime(() =>
                {
                    GMRLayer activeLayer = RetrieveContextMenuActivatedLayer(_ownerGadget as ContextMenu);
                    if (ms_activeModule != null && activeLayer != null)
                    {
                        DuplicateLayer(ms_activeModule.RoomId, activeLayer);
                    }
                });
            }
        }
    }
}
