/*
 * Manages the room windows that all open room tabs share, and sets up and tears down each room
 * tab's editor. The layers and instance-creation-order windows, their menus and the UI folder tree
 * are static, so one set serves every tab, bound to whichever module is in ms_activeModule.
 * UpdateRoomWindows rebinds them when a room takes focus, and HideRoomWindows disables or uncovers
 * them. RemoveOpenRoom either picks the next module to bind or, after the last room closes, saves
 * the layout and closes them. InitRoomEditor registers a room in OpenRooms and builds its edit
 * area, toolbar, menu and event hooks, and TabCloseCallback undoes that registration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using CorePlugins.Attributes;
using RoomEditor.Tools;
using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Inspector;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Plugins.RoomEditor.Tools;
using SolbeTec.Resources;
using SolbeTec.User.UserPrefs;

namespace SolbeTec.Plugins.RoomEditor;

/// <summary>
///     The actual Module interface.
/// </summary>
public partial class RoomEditorModule : IProvideIDE, IDisposable, IShortcutContext, IResourceEditor
{
    /// <summary>
    /// Binds the shared windows to _bindModule and keeps the module it replaces so
    /// UpdateLayersWindow can compare the two; a null module only clears ms_activeModule and leaves
    /// the windows alone.
    /// </summary>
    private static void UpdateRoomWindows(RoomEditorModule _bindModule)
    {
        var previousModule = ms_activeModule;
        ms_activeModule = _bindModule;
        if (_bindModule != null)
        {
            if (_bindModule.RoomTools != null)
            {
                _bindModule.RoomTools.RoomFocused();
                _bindModule.RoomTools.UpdateRoomName(_bindModule.RoomId != null ? _bindModule.RoomId.name : "");
            }

            UpdateLayersWindow(_bindModule, previousModule);
            UpdateInstanceCreationOrderWindow(_bindModule, null, null);

            if (ms_layerNodeMenu != null)
            {
                _bindModule.IDEPackage.WindowManager.SetOwner(ms_layerNodeMenu);
            }

            // ms_activeModule is already the new module here, so this is the newly bound room, and
            // it is inspected only when focus came from a different module, so focusing the same
            // room again does not re-inspect it.
            var prevRes = ms_activeModule?.RoomId;
            if (prevRes != null && previousModule != ms_activeModule)
            {
                InspectorManager.InspectSingle(prevRes);
            }

            // Runs the focus handler on the gadget and window that currently hold focus in the new
            // module's window manager, as if focus had just moved there.
            RoomEditor_Focus(ms_activeModule.IDEPackage.WindowManager.ActiveGadget, ms_activeModule.IDEPackage.WindowManager.ActiveWindow);
        }
    }

    /// <summary>
    /// Lists the shared windows that exist plus any windows the active module's tools append;
    /// ms_activeModule is read without a null check, so it must be set before this is called, as
    /// HideRoomWindows ensures.
    /// </summary>
    private static List<Window> GetRoomWindows()
    {
        var res = new List<Window>();
        if (ms_instanceCreationWindow != null)
        {
            res.Add(ms_instanceCreationWindow);
        }

        if (ms_layerWindow != null)
        {
            res.Add(ms_layerWindow);
        }

        if (ms_activeModule.RoomTools != null)
        {
            ms_activeModule.RoomTools.GetWindows(res);
        }

        return res;
    }

    private static void HideRoomWindows(bool _hide)
    {
        // Acts only when the state really changes: hiding while the windows are active, or showing
        // while they are hidden; any other call does nothing.
        if (_hide == ms_windowsActive)
        {
            ms_windowsActive = !_hide;
            if (ms_activeModule != null)
            {
                var windows = GetRoomWindows();
                var wm = ms_activeModule.IDEPackage.WindowManager;
                // For each dock container holding room windows: element 0 counts all room windows
                // docked there, and element tab + 1 counts those in each tab, so the array is one
                // longer than the tab count.
                var containers = new Dictionary<IDockContainer, int[]>();
                foreach (var window in windows)
                {
                    if (!window.Docked)
                    {
                        // A floating window without a linked workspace is skipped; any other
                        // floating window is disabled or re-enabled through RequestDisabled.
                        if (window.LinkedWorkspace == null)
                        {
                            continue;
                        }

                        window.RequestDisabled = _hide;
                    }
                    else
                    {
                        if (_hide)
                        {
                            int tab;
                            int desk;
                            int dock;
                            var container = wm.FindContainingDock(window, out tab, out desk, out dock);
                            if (container != null)
                            {
                                int[] conttabs;
                                if (!containers.TryGetValue(container, out conttabs))
                                {
                                    conttabs = new int[container.GetTabCount() + 1];
                                    containers[container] = conttabs;
                                }

                                ++conttabs[0];
                                ++conttabs[tab + 1];
                            }
                        }
                        else
                        {
                            // On show, each docked room window is activated so it comes to the
                            // front of its dock again.
                            wm.ActivateDockedWindow(window);
                        }
                    }
                }

                // Switches a container away from a tab filled only by room windows. Example: tab 0
                // holds only the layers window and tab 1 holds two other gadgets, giving [1, 1,
                // 0]. If the container reports 3 for -1, which is more than 1, and tab 0 is active
                // with a docked count of 1 (not above 1), then tab 1 has 2 docked and 0 room
                // windows, so it is activated.
                foreach (var kv in containers)
                {
                    if (kv.Value != null)
                    {
                        var tabcount = kv.Value[0];
                        // Skipped when the container's count for -1 is no more than its room
                        // windows, leaving no other tab worth switching to.
                        if (tabcount > 0 && kv.Key.GetDockedCount(-1) > tabcount)
                        {
                            var tab = kv.Key.GetActiveTab();
                            var count = kv.Value[tab + 1];
                            if (count > 0 && kv.Key.GetDockedCount(tab) <= count)
                            {
                                // Every qualifying tab is activated in turn, so the last one that
                                // qualifies ends up active.
                                for (var i = 1; i < kv.Value.Length; i++)
                                {
                                    var dockcount = i - 1;
                                    if (dockcount != tab)
                                    {
                                        var dc = kv.Key.GetDockedCount(dockcount);
                                        if (dc > 0 && dc > kv.Value[i])
                                        {
                                            kv.Key.ActivateTab(dockcount);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    internal PanArea GetPanArea()
    {
        return RoomEditArea;
    }

    /// <summary>
    /// Builds a "RoomEditor" XML node holding the two shared windows (when they exist), the active
    /// module's UI panel layout and the UI canvas preview settings, and registers it as this module
    /// type's project layout data.
    /// </summary>
    private static void SaveRoomWindowLayout(int _defaultDesktop = -1)
    {
        var xmlDoc = new XmlDocument();
        var roomEditorNode = xmlDoc.CreateElement("RoomEditor");
        xmlDoc.AppendChild(roomEditorNode);

        if (ms_layerWindow != null)
        {
            SaveRoomWindowLayout(xmlDoc, roomEditorNode, _defaultDesktop, ms_layerWindow, "Layers");
        }

        if (ms_instanceCreationWindow != null)
        {
            SaveRoomWindowLayout(xmlDoc, roomEditorNode, _defaultDesktop, ms_instanceCreationWindow, "InstanceCreationOrder");
        }

        ms_activeModule?.RoomUIPanel?.SaveUIPanelLayout(xmlDoc, roomEditorNode);

        UICanvasPreviewSettings.SaveToXml(xmlDoc, roomEditorNode);

        SolbeTec.User.UserPrefs.ProjectLayout.RegisterModuleData(typeof(RoomEditorModule), xmlDoc);
    }

    /// <summary>
    /// Writes one window's placement under _append with the given name; _defaultDesktop is passed
    /// on to WindowInfo for recording the desktop.
    /// </summary>
    public static void SaveRoomWindowLayout(XmlDocument _xmlDoc, XmlElement _append, int _defaultDesktop, Window _window, string _name)
    {
        var windowInfo = new WindowInfo(_window, _name, true, _defaultDesktop);
        windowInfo.SaveLayout(_xmlDoc, _append);
    }

    private static void RemoveOpenRoom(RoomEditorModule _removeModule, GMRoom _resourceid)
    {
        OpenRooms.Remove(_resourceid);
        // When the last room closes, the layout is saved against the desktop holding the active
        // room's tab, or -1 when there is none. The focus hook is cleared first (closing the shared
        // windows moves the focus, with no room left to look in), then the windows and static state.
        if (OpenRooms.Count == 0)
        {
            WindowManager.OnFocusChange.Remove(RoomEditor_Focus);
            var autolayoutdesk = ms_activeModule != null ? ms_activeModule.IDEPackage.WindowManager.FindContainingDesktop(ms_activeModule.RoomTab) : -1;
            SaveRoomWindowLayout(autolayoutdesk);
            if (ms_activeModule != null && ms_activeModule.RoomTools != null)
            {
                ms_activeModule.RoomTools.SaveRoomWindowLayout(autolayoutdesk);
            }

            if (ms_layerWindow != null)
            {
                ms_layerWindow.Close(eWindowCloseReason.NotClosed);
            }

            if (ms_instanceCreationWindow != null)
            {
                ms_instanceCreationWindow.Close(eWindowCloseReason.NotClosed);
            }

            ms_activeModule = null;
            RoomEditor_TextTool.LastUsedFont = null;
        }
        else if (ms_activeModule == _removeModule)
        {
            // The closed room's entry has already been removed, so First() below picks among the
            // remaining rooms, of which there is at least one here.
            var removeModuleTabControl = _removeModule.RoomTab.TabControlGadget;
            var active = false;
            // Lower keys sort first. The key drops by 1 if the room's tab shares the closed room's
            // tab control, and by 10 if it is its control's active tab. An active tab in the same
            // control (-11) beats an active tab elsewhere (-10), which beats an inactive tab in
            // the same control (-1), which beats the rest (0). Ties keep enumeration order.
            UpdateRoomWindows(OpenRooms.OrderBy(_x =>
            {
                var mod = _x.Value.Value;
                var otc = mod.TabControlGadget;
                var i = 0;
                if (otc == removeModuleTabControl)
                {
                    --i;
                }

                if (otc.ActiveTab == mod)
                {
                    active = true;
                    i += -10;
                }

                return i;
            }).First().Value.Key);

            // OrderBy computes every key before First() returns, so `active` is final here; false
            // means no remaining room is its control's active tab, and the shared windows are
            // hidden.
            if (!active)
            {
                HideRoomWindows(true);
            }
        }
    }

    /// <summary>
    /// Reacts only when this module's own room tab is destroyed: it drops the room from OpenRooms,
    /// saves this module's layout, then deactivates the module.
    /// </summary>
    private void TabCloseCallback(GUIBase _item)
    {
        if (_item == RoomTab)
        {
            if (m_room != null)
            {
                RemoveOpenRoom(this, m_room);
            }

            SaveModuleLayout();

            PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
        }
    }

    private void OnConfigChanging(string _newcfg, string _oldcfg)
    {
    }

    internal RoomEditor_SnapContainer SnapContainer
    {
        get;
        private set;
    }

    /// <summary>
    /// Looked up on first read and cached; while the lookup returns -1, each read tries it again.
    /// </summary>
    internal int DesktopId
    {
        get
        {
            if (mDesktopId == -1)
            {
                mDesktopId = IDEPackage.WindowManager.FindContainingDesktop(RoomTab);
            }

            return mDesktopId;
        }
    }

    internal RoomUIMan RoomUIMan
    {
        get
        {
            return mRoomUIMan;
        }
        // Only a changed value is stored, and the zoom widget's UI buttons are refreshed to match;
        // null is accepted, as OnRoomUIManDisposed relies on.
        set
        {
            if (value != mRoomUIMan)
            {
                mRoomUIMan = value;

                RoomEditArea?.UpdateZoomWidgetUIButtons();
            }
        }
    }

    private RoomEditor_UIPanel RoomUIPanel
    {
        get
        {
            return RoomUIMan?.RoomUIPanel;
        }
    }

    /// <summary>
    /// True only when the UI folder tree exists, is enabled and has at least one node selected.
    /// </summary>
    internal static bool IsUIFolderSelected
    {
        get
        {
            return ms_uiFolderTree != null && !ms_uiFolderTree.RequestDisabled && ms_uiFolderTree.SelectedNodes.Any();
        }
    }

    internal static void SelectUIFolder()
    {
        if (ms_uiFolderTree != null && !ms_uiFolderTree.RequestDisabled)
        {
            ms_uiFolderTree.SelectNode(ms_uiFolderTree.Nodes.FirstOrDefault());
        }
    }

    /// <summary>
    /// When a room UI resource is added, this module gets the room UI manager for its desktop. A UI
    /// folder panel that CreateLayersWindow disabled, for lack of project room UI, is enabled
    /// again, bound to the new resource and given a selection.
    /// </summary>
    private void RoomEditor_OnProjectResourceAdded(ResourceBase _res)
    {
        if (_res is GMRoomUI)
        {
            RoomUIMan = RoomUIMan.GetOrCreateRoomUIMan(DesktopId);
            if (ms_uiFolderPanel != null && ms_uiFolderPanel.RequestDisabled)
            {
                ms_uiFolderPanel.RequestDisabled = false;
                ms_uiFolderTree.BindModelObject(_res as GMRoomUI);
                SelectUIFolder();
            }
        }
    }

    /// <summary>
    /// Keeps gadgets whose Tag is a UI layer from a project other than the current one and yields
    /// those layers; the result is lazy and is built again each time it is enumerated.
    /// </summary>
    internal static System.Collections.Generic.IEnumerable<GMRUILayer> PrefabUILayersFromGadgets(List<GUIBase> _gadgets)
    {
        return _gadgets.Where(_g =>
        {
            if (_g.Tag is GMRUILayer uiLayer)
            {
                return uiLayer.project != ProjectInfo.Current;
            }

            return false;
        }).Select(_g => (GMRUILayer)_g.Tag);
    }

    /// <summary>
    /// Step order matters: the tab is registered in OpenRooms and the edit area found before the
    /// layout save is registered, windows are set up before the snap container, and the snap
    /// container exists before the instance panel, which takes its search bar.
    /// </summary>
    private void InitRoomEditor(TabItem _tab, GMRoom _resource, bool _fromProjectLayout = false)
    {
        RoomTab = _tab;
        RoomTab.TabPanel.UseRenderTarget = true;
        RoomTab.TabPanel.UseStencil = true;
        RoomTab.TabPanel.Owner = this;
        RoomTab.SetResource(_resource);
        OpenRooms.Add(_resource, new KeyValuePair<RoomEditorModule, TabItem>(this, _tab));

        m_snappableContainer = new SnappableWidgetContainer(Package, _tab, "snappable_widget_container");
        _tab.AddChildGadget(m_snappableContainer, true);

        // Widgets from the edit-area layout are added as non-snappable, so they are placed in the
        // container but take no part in snapping.
        var resources = IDEPackage.WindowManager.CreateLayout("RoomEditor_EditArea");

        if (resources != null)
        {
            foreach (GUIBase res in resources)
            {
                m_snappableContainer.AddNonSnappableWidget(res);
            }
        }

        RoomEditArea = _tab.TabPanel.FindGadget<RoomEditor_Room>("room_edit_area", true);

        if (RoomEditArea != null)
        {
            RoomEditArea.Initialise(this, _tab.TabPanel);
        }

        // A room UI manager is fetched here only when the project already has room UI;
        // RoomEditor_OnProjectResourceAdded supplies it later otherwise.
        if (RoomUIMan.ProjectHasRoomUI)
        {
            RoomUIMan = RoomUIMan.GetOrCreateRoomUIMan(DesktopId);
        }

        _tab.OnBeginDestroyed.DoEveryTime(TabCloseCallback);
        SolbeTec.User.UserPrefs.ProjectLayout.RegisterForSave(RoomEditArea, this, SaveProjectLayout, "open_room_editor");
        Command.execute("register_bookmark_type", this, "open_room_editor");

        var playanimbutton = RoomEditArea.FindGadget<Button>("play_animation", true);
        if (playanimbutton != null)
        {
            // Each toggle rewinds AnimationHead to 0 and fires the begin or stop event, but only
            // when it has listeners, then records the state and the time playback started.
            playanimbutton.OnButtonStateChange.DoEveryTime(_state =>
            {
                AnimationHead = 0;
                if (_state)
                {
                    if (OnBeginAnimation.HasListeners)
                    {
                        OnBeginAnimation.Throw();
                    }
                }
                else
                {
                    if (OnStopAnimation.HasListeners)
                    {
                        OnStopAnimation.Throw();
                    }
                }

                PlayAnimation = _state;
                m_playanimation_starttime = DateTime.Now;
            });
        }

        if (m_playSequenceButtonObserver != null)
        {
            m_playSequenceButtonObserver.PlayAnimationButton = playanimbutton;
        }

        InitialiseWindows(_resource, _fromProjectLayout);

        SnapContainer = new RoomEditor_SnapContainer(this);
        InstancePanel = new RoomEditor_InstancePanel(this, SnapContainer.SearchBar);

        m_snappableContainer.AddSnappableWidget(SnapContainer, "RoomSnapContainer");

        // Opening from a saved project layout skips LoadModuleLayout, so the saved layout is not
        // overwritten by the module's own.
        if (!_fromProjectLayout)
        {
            LoadModuleLayout(_resource);
        }

        var toolbar = new StackPanel();
        toolbar.StyleName = "room_editor_ide_toolbar";

        // The toolbar sits inside a styled container, and the window manager is given that
        // container; RoomTools later fills the inner panel.
        var toolbarcontainer = new StackPanel();
        toolbarcontainer.StyleName = "room_editor_ide_toolbar_container";
        toolbarcontainer.AddChildGadget(toolbar);

        IDEPackage.WindowManager.RegisterToolbar(toolbarcontainer);

        var menuBars = IDEPackage.WindowManager.CreateLayout("RoomEditor_MenuBar");

        ContextMenu contextMenu = null;

        // Only the first widget of the menu-bar layout is used, and only when it is a MenuBar;
        // otherwise contextMenu stays null for RoomTools.
        if (menuBars != null && menuBars.Count > 0)
        {
            if (menuBars[0] is MenuBar menuBar)
            {
                IDEPackage.WindowManager.RegisterMenuBar(menuBar);

                contextMenu = menuBar.FindGadget<ContextMenu>("room_menu", true);

                var previewEntry = contextMenu.FindGadget<MenuEntry>("filter_preview_entry", true);
                if (previewEntry != null)
                {
                    // Clicking flips effect previewing; the label offers "Disable" only when the
                    // feature is enabled and previewing is on, and the menu is re-published so the
                    // change shows.
                    previewEntry.OnButtonClick.DoEveryTime(() =>
                    {
                        RoomEditArea.PreviewFilters = !RoomEditArea.PreviewFilters;
                        previewEntry.LocalisedLabel = RoomEffectsManager.FeatureEnabled && RoomEditArea.PreviewFilters ? "RoomEditor_PreviewEffects_Disable" : "RoomEditor_PreviewEffects_Enable";
                        RoomEditArea.RequireRender = true;
                        IDEPackage.WindowManager.ThrowMenuUpdated(IDEPackage.WindowManager.GetDesktopDetails());
                    });

                    // With the effects feature off, the entry is greyed out and always offers
                    // "Enable".
                    if (!RoomEffectsManager.FeatureEnabled)
                    {
                        previewEntry.Deactivated = true;
                        previewEntry.LocalisedLabel = "RoomEditor_PreviewEffects_Enable";
                        IDEPackage.WindowManager.ThrowMenuUpdated(IDEPackage.WindowManager.GetDesktopDetails());
                    }

                    // Whenever the menu changes active state, the label is recomputed in case
                    // previewing changed elsewhere, and the menu is re-published only when the
                    // label actually differs.
                    contextMenu.OnActiveStateChange.DoEveryTime(_active =>
                    {
                        var desiredText = RoomEffectsManager.FeatureEnabled && RoomEditArea.PreviewFilters ? "RoomEditor_PreviewEffects_Disable" : "RoomEditor_PreviewEffects_Enable";
                        if (desiredText != previewEntry.LocalisedLabel)
                        {
                            previewEntry.LocalisedLabel = desiredText;
                            IDEPackage.WindowManager.ThrowMenuUpdated(IDEPackage.WindowManager.GetDesktopDetails());
                        }
                    });
                }
            }
        }

        PreExecuteShortcuts = CreatePreExecuteShortcuts();
        PostExecuteShortcuts = CreatePostExecuteShortcuts();

        // Built after the toolbar and menu exist, since both are handed to it.
        RoomTools = new RoomEditor_Tools(toolbar, contextMenu, this);

        InspectorManager.OnInspectorOpened.DoEveryTime(OnInspectorOpened);
        InspectorManager.OnInspectorMultiSelectionChange.DoEveryTime(OnInspectorMultiSelectionChange);
        KeyboardShortcutManager.OnPreShortcutExecution.DoEveryTime(PreShortcutExecuteDelegate);
        KeyboardShortcutManager.OnPostShortcutExecution.DoEveryTime(PostShortcutExecuteDelegate);
        RoomUIMan.OnDisposed.DoEveryTime(OnRoomUIManDisposed);
    }

    /// <summary>
    /// Ignores disposal of any manager other than this module's; clearing the property also
    /// refreshes the zoom buttons through its setter.
    /// </summary>
    private void OnRoomUIManDisposed(RoomUIMan roomUIMan)
    {
        if (roomUIMan == RoomUIMan)
        {
            RoomUIMan = null;
        }
    }

    /// <summary>
    /// Runs this module's pre-execution shortcut list and reports whether one ran; the matched
    /// shortcut itself is discarded.
    /// </summary>
    private bool PreShortcutExecuteDelegate()
    {
        Shortcut shortcut;
        return TryExecuteShortcuts(PreExecuteShortcuts, out shortcut);
    }

    private bool PostShortcutExecuteDelegate()
    {
        Shortcut shortcut;
        return TryExecuteShortcuts(PostExecuteShortcuts, out shortcut);
    }

    /// <summary>
    /// The layers window is rebuilt lazily when an inspector opens and none exists, bound to the
    /// active module or, failing that, to this one.
    /// </summary>
    private void OnInspectorOpened(IInspectorModule inspectorModule)
    {
        if (ms_layerWindow == null)
        {
            CreateLayersWindow(ms_activeModule ?? this);
        }
    }

    /// <summary>
    /// Fills the static layer-window fields; nothing happens unless the layout's first widget is a
    /// Window. _addWindow decides whether the new window is docked on the right.
    /// </summary>
    private static void CreateLayersWindow(RoomEditorModule _bindModule, bool _addWindow = true)
    {
        var iwin = _bindModule.IDEPackage.WindowManager;
        var widgets = iwin.CreateLayout("RoomEditor_LayersView2");
        if (widgets != null && widgets[0] is Window)
        {
            ms_layerWindow = (Window)widgets[0];
            ms_layerWinGlobalVisCheck = ms_layerWindow.FindGadget<RoomEditor_LayerVisibilityCheckbox>("global_vischeck", true);
            ms_layerWinGlobalLockCheck = ms_layerWindow.FindGadget<RoomEditor_LayerLockedCheckbox>("global_lockcheck", true);

            ms_layerWindow.FindGadget<Button>("add_layer_button", true).OnButtonClick.DoEveryTime(() => RoomEditor_CreateLayerWindow.ShowWindow(iwin));

            var layerView = ms_layerWindow.FindGadget<RoomEditor_LayerView>("layers_view", true);
            // The layer node menu is created once and then shared by every later layers window.
            if (ms_layerPanelMenu == null)
            {
                CreateLayerNodeMenu(iwin);
            }

            ms_layerPanelMenu.AttachToGadget(layerView, true);

            InitDeleteLayerButton("delete_layer", ms_layerWindow);

            // Clears the static references only if the destroyed window is still the current one,
            // so a stale window's destruction cannot wipe a newer window's fields.
            ms_layerWindow.OnDestroyed.DoEveryTime(_sender =>
            {
                if (_sender == ms_layerWindow)
                {
                    ms_layerWindow = null;
                    ms_uiFolderPanel = null;
                    ms_uiFolderTree = null;
                }
            });

            SetupLayerWindowUILayerPrefabDragDrop();

            ms_uiFolderPanel = ms_layerWindow.FindGadget("uifolder_grid", true);

            ms_uiFolderTree = ms_layerWindow.FindGadget<TreeView>("uifolder_tree", true);
            // Without project room UI, the folder panel starts disabled;
            // RoomEditor_OnProjectResourceAdded enables it once a room UI resource appears.
            var roomUI = RoomUIMan.ProjectRoomUI;
            if (roomUI == null)
            {
                ms_uiFolderPanel.RequestDisabled = true;
            }
            else
            {
                ms_uiFolderTree.BindModelObject(roomUI);
            }

            // The folder menu is built once; it is attached to the first folder node of each new
            // tree, when that tree has a node.
            if (ms_uiFolderMenu == null)
            {
                ms_uiFolderMenu = new ContextMenu();
                ms_uiFolderMenu.AddLocalisedEntry("RoomEditor_NewUILayer", AddUILayer);
                ms_uiFolderMenu.AddSeparator();
                ms_uiFolderMenu.AddLocalisedEntry("UIFolder_Delete", ShowDeleteRoomUIConfirmDialog);
            }

            var firstFolderNode = ms_uiFolderTree.Nodes.FirstOrDefault();
            if (firstFolderNode != null)
            {
                ms_uiFolderMenu.AttachToGadget(firstFolderNode, true);
            }

            UpdateLayersWindow(_bindModule, null);

            if (_addWindow)
            {
                var dock = _bindModule.Package.WindowManager.GetDock(eDockContainerType.eRight);
                dock?.DockGadget(ms_layerWindow);
            }

            layerView = ms_layerWindow.FindGadget<RoomEditor_LayerView>("layers_view", true);

            // Keeps folder and layer selections exclusive. Selecting a folder clears the layer
            // view, marks the folder as selected and hands the active module an empty layer list.
            // Each handler clears the other view only when its own selection is non-empty, so
            // clearing does not bounce back.
            ms_uiFolderTree.OnSelectedNodesChanged.DoEveryTime(_selected =>
            {
                if (_selected.Any())
                {
                    if (ms_activeModule != null)
                    {
                        ms_activeModule.m_bUIFolderSelected = true;
                    }

                    layerView.ClearSelectedNodes();
                    UpdateSnappablePanel();
                    if (ms_activeModule != null)
                    {
                        ms_activeModule.LayersSelectedInView(new ResourceList<GMRLayer>());
                    }
                }
                else
                {
                    if (ms_activeModule != null)
                    {
                        ms_activeModule.m_bUIFolderSelected = false;
                    }
                }
            });

            layerView.OnSelectedNodesChanged.DoEveryTime(_selected =>
            {
                if (_selected.Any())
                {
                    ms_uiFolderTree.ClearSelectedNodes();
                    UpdateSnappablePanel();
                }
            });
        }
    }

    /// <summary>
    /// Lets UI layers from another project be dropped onto the layers cell; without that cell, no
    /// drop handling is set up.
    /// </summary>
    private static void SetupLayerWindowUILayerPrefabDragDrop()
    {
        var layersCell = ms_layerWindow.FindGadget("room_layers_cell", true);
        if (layersCell == null)
        {
            return;
        }

        // The cell offers itself as the drop target only when AcceptsPrefabUILayerDrop accepts the
        // dragged gadgets at that point; the accept check uses the same test.
        layersCell.OnPreviewDropTarget.DoEveryTime((_dragGadgets, _mousex, _mousey) =>
        {
            if (AcceptsPrefabUILayerDrop(_dragGadgets, _mousex, _mousey))
            {
                return layersCell;
            }

            return null;
        });

        layersCell.OnWillAcceptDragGadget.DoEveryTime((_gadgets, _mousex, _mousey) => AcceptsPrefabUILayerDrop(_gadgets, _mousex, _mousey));

        // On drop, only the UI layers from other projects among the dragged gadgets are added.
        layersCell.OnGadgetDropped.DoEveryTime((_dragGadgets, _mousex, _mousey) =>
        {
            AddPrefabUILayers(PrefabUILayersFromGadgets(_dragGadgets).ToList());
        });
    }
}
