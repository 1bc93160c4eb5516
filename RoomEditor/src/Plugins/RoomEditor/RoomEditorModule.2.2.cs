/*
 * Opens a room resource in an editor tab and ties that tab to a set of editor windows shared by
 * all open rooms. InitRoomEditor builds the tab's gadgets, toolbar and menu bar, registers the tab
 * in OpenRooms and subscribes the module to inspector, shortcut and UI-manager events. Static
 * fields hold the layers window, the instance creation order window, the UI folder tree and the
 * active module, so whichever module is active drives them. UpdateRoomWindows makes a module
 * active, and HideRoomWindows shows or hides the shared windows. When a tab closes,
 * TabCloseCallback calls RemoveOpenRoom, which picks another active room or, after the last room,
 * saves the shared layout and closes the shared windows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using CorePlugins.Attributes;
using CorePlugins.CoreMemory;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Inspector;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Plugins.RoomEditor.Tools;
using SolbeTec.Resources;
using SolbeTec.User.UserPrefs;
using RoomEditor.Tools;
using Command = Utils.Command;
using SolbeTec.Reorder;
using SolbeTec.KeyboardLayout;

namespace SolbeTec.Plugins.RoomEditor
{
    public partial class RoomEditorModule : IProvideIDE, IDisposable, IShortcutContext, IResourceEditor
    {
		/// <summary>
		/// Assigned in InitRoomEditor after InitialiseWindows, so it is null until initialisation
		/// reaches that point.
		/// </summary>
		internal RoomEditor_SnapContainer SnapContainer
		{
			get;
			private set;
		}

        /// <summary>
        /// The lookup runs lazily and its result is cached, with -1 meaning "not looked up yet". If
        /// FindContainingDesktop itself returns -1, nothing is cached and the lookup repeats on the
        /// next read. The lookup uses RoomTab, so it needs InitRoomEditor to have set the tab
        /// first.
        /// </summary>
        internal int DesktopId
        {
            get
            {
                if (mDesktopId == -1) 
                    mDesktopId= IDEPackage.WindowManager.FindContainingDesktop(RoomTab);
                return mDesktopId;
            }
        }

        internal RoomUIMan RoomUIMan
        {
            get => mRoomUIMan;
            // Zoom widget buttons are refreshed only when the manager really changes, so assigning
            // the same instance again is a no-op.
            set
            {
                if (value != mRoomUIMan)
                {
                    mRoomUIMan = value;
                    RoomEditArea?.UpdateZoomWidgetUIButtons();
                }
            }
        }

        /// <summary>
        /// Null whenever no room UI manager is attached, for example after OnRoomUIManDisposed
        /// clears it.
        /// </summary>
        private RoomEditor_UIPanel RoomUIPanel => RoomUIMan?.RoomUIPanel;

        /// <summary>
        /// True only when the shared folder tree exists, is not disabled and has at least one
        /// selected node.
        /// </summary>
        internal static bool IsUIFolderSelected => ms_uiFolderTree is {RequestDisabled: false} && ms_uiFolderTree.SelectedNodes.Any();

        /// <summary>
        /// Selects the tree's first root node. Nothing happens when the tree is missing or
        /// disabled.
        /// </summary>
        internal static void SelectUIFolder()
        {
            if (ms_uiFolderTree is {RequestDisabled: false})
            {
                ms_uiFolderTree.SelectNode(ms_uiFolderTree.Nodes.FirstOrDefault());
            }
        }

        /// <summary>
        /// Attaches this module to the room UI manager for its desktop when a room UI resource
        /// appears. If the layers window had disabled its folder panel because the project had no
        /// room UI, the panel is enabled, bound to the new resource and selected. When the panel is
        /// null because no layers window exists, the pattern does not match and only the manager is
        /// set.
        /// </summary>
        private void RoomEditor_OnProjectResourceAdded(ResourceBase _res)
        {
            if (_res is GMRoomUI)
            {
                // room UI was added

                RoomUIMan = RoomUIMan.GetOrCreateRoomUIMan(DesktopId);

                if (ms_uiFolderPanel is {RequestDisabled: true})
                {
                    ms_uiFolderPanel.RequestDisabled = false;
                    ms_uiFolderTree.BindModelObject(_res as IChangeable);
                    SelectUIFolder();
                }
            }
        }

	    internal PanArea GetPanArea()
	    {
            return RoomEditArea;
        }

        /// <summary>
        /// Order matters here: RoomTab is assigned first because DesktopId and the close callback
        /// compare against it. SnapContainer must exist before InstancePanel because the panel
        /// takes the container's search bar.
        /// </summary>
        private void InitRoomEditor(TabItem _tab, GMRoom _resource, bool _fromProjectLayout = false)
        {
            RoomTab = _tab;
            RoomTab.TabPanel.UseRenderTarget = true;
            RoomTab.TabPanel.UseStencil = true;
            RoomTab.TabPanel.Owner = this;

            OpenRooms.Add(_resource, new KeyValuePair<RoomEditorModule, TabItem>(this, _tab));

            // Gadgets from the edit-area layout become non-snappable children of the container, so
            // they sit outside the snapping arrangement.
            m_snappableContainer = new SnappableWidgetContainer(Package, _tab, "snappable_widget_container");
            _tab.AddChildGadget(m_snappableContainer);
            
            List<IGadget> editAreaGadgets = IDEPackage.WindowManager.CreateLayout("RoomEditor_EditArea");
            if (editAreaGadgets != null)
            {
                foreach (GUIBase gadget in editAreaGadgets)
                {
                    m_snappableContainer.AddNonSnappableWidget(gadget);
                }
            }

            // cast so to make sure we are using the right thing
            RoomEditArea = _tab.TabPanel.FindGadget<RoomEditor_Room>("room_edit_area", true);
            // Initialise the room editor
            RoomEditArea?.Initialise(this, _tab.TabPanel);

            // A manager is created only when the project already has room UI. Otherwise RoomUIMan
            // is left as it is, and RoomEditor_OnProjectResourceAdded sets it later when a UI
            // resource is added.
            if (RoomUIMan.ProjectHasRoomUI)
            {
                RoomUIMan = RoomUIMan.GetOrCreateRoomUIMan(DesktopId);
            }

            // Tab destruction routes into TabCloseCallback, which removes the room from OpenRooms
            // and saves its layout.
            _tab.OnBeginDestroyed.DoEveryTime(TabCloseCallback);
            UserPrefs.ProjectLayout.RegisterForSave(RoomEditArea, this, SaveProjectLayout, "open_room_editor");
			Command.execute("register_bookmark_type", this, "open_room_editor");

			// Play animation
            Button playAnimButton = RoomEditArea.FindGadget<Button>("play_animation", true);
            if (playAnimButton != null)
            {
                // Each toggle rewinds AnimationHead to 0. Begin or stop listeners are raised
                // depending on the new state, and only if any are attached. The start time is then
                // recorded, so playback is timed from the press.
                playAnimButton.OnButtonStateChange.DoEveryTime((_state) =>
                {
                    // Reset the current frame head and restart the animation
                    AnimationHead = 0.0f;

                    if(_state == true) 
                    {
                        if(OnBeginAnimation.HasListeners) 
                        {
                            OnBeginAnimation.Throw();
                        }
                    }
                    else
                    {
                        if(OnStopAnimation.HasListeners) 
                        {
                            OnStopAnimation.Throw();
                        }
                    }

                    PlayAnimation = _state;
                    m_playanimation_starttime = DateTime.Now;
                });
            }
            // The observer receives the button even when the lookup found none, in which case it
            // is given null.
            if (m_playSequenceButtonObserver != null)
            {
                m_playSequenceButtonObserver.PlayAnimationButton = playAnimButton;
            }
            
            InitialiseWindows(_resource, _fromProjectLayout);

            SnapContainer = new RoomEditor_SnapContainer(this);

            InstancePanel = new RoomEditor_InstancePanel(this,  SnapContainer.SearchBar);
            
            m_snappableContainer.AddSnappableWidget(SnapContainer, "RoomSnapContainer");
            
            // Load previous room settings
            if (_fromProjectLayout == false)
            {
                LoadModuleLayout(_resource);
            }

            // The inner stack panel is the toolbar that RoomEditor_Tools fills later. The outer
            // one is the container registered with the window manager.
            var toolbar = new StackPanel();
            toolbar.StyleName = "room_editor_ide_toolbar";
            var elyop = new StackPanel();
            elyop.StyleName = "room_editor_ide_toolbar_container";
            elyop.AddChildGadget(toolbar);
            IDEPackage.WindowManager.RegisterToolbar(elyop);

            // Only a MenuBar as the first gadget of the layout is registered. Otherwise mainMenu
            // stays null and is passed that way to RoomEditor_Tools.
            var menubarFamily = IDEPackage.WindowManager.CreateLayout("RoomEditor_MenuBar");
            ContextMenu mainMenu = null;
            if (menubarFamily != null && menubarFamily.Count > 0)
            {
                if (menubarFamily[0] is MenuBar mainMenuBar)
                {
                    IDEPackage.WindowManager.RegisterMenuBar(mainMenuBar);
                    mainMenu = mainMenuBar.FindGadget<ContextMenu>("room_menu", true);

                    var previewEntry = mainMenu.FindGadget<MenuEntry>("filter_preview_entry", true);
                    if (previewEntry != null)
                    {
                        // Toggles filter previews and relabels the entry. It reads "Disable" only
                        // when effects are enabled and previews are on; for example, with the
                        // feature off the label stays "Enable" whatever PreviewFilters is. A
                        // redraw is then forced and the menu change is announced.
                        previewEntry.OnButtonClick.DoEveryTime(() =>
                        {
                            RoomEditArea.PreviewFilters = !RoomEditArea.PreviewFilters;
                            previewEntry.LocalisedLabel = RoomEffectsManager.FeatureEnabled && RoomEditArea.PreviewFilters
                                ? "RoomEditor_PreviewEffects_Disable"
                                : "RoomEditor_PreviewEffects_Enable";
                            RoomEditArea.RequireRender = true;
                            IDEPackage.WindowManager.ThrowMenuUpdated(IDEPackage.WindowManager.GetDesktopDetails());
                        });

                        // With the effects feature off, the entry is greyed out and shows the
                        // "Enable" label from the start.
                        if (!RoomEffectsManager.FeatureEnabled)
                        {
                            previewEntry.Deactivated = true;
                            previewEntry.LocalisedLabel = "RoomEditor_PreviewEffects_Enable";
                            IDEPackage.WindowManager.ThrowMenuUpdated(IDEPackage.WindowManager.GetDesktopDetails());
                        }
                        
                        // Recomputes the label each time the room menu's active state changes, but
                        // raises a menu update only when the label actually differs.
                        mainMenu.OnActiveStateChange.DoEveryTime(_active =>
                        {
                            string newLabel = RoomEffectsManager.FeatureEnabled && RoomEditArea.PreviewFilters
                                ? "RoomEditor_PreviewEffects_Disable"
                                : "RoomEditor_PreviewEffects_Enable";
                            if (newLabel != previewEntry.LocalisedLabel)
                            {
                                previewEntry.LocalisedLabel = newLabel;
                                IDEPackage.WindowManager.ThrowMenuUpdated(IDEPackage.WindowManager.GetDesktopDetails());
                            }
                        });
                    }
                }
            }
            
            // These lists are consumed by PreShortcutExecuteDelegate and
            // PostShortcutExecuteDelegate, which are subscribed to the keyboard shortcut manager
            // below.
            PreExecuteShortcuts = CreatePreExecuteShortcuts();
            PostExecuteShortcuts = CreatePostExecuteShortcuts();

            RoomTools = new RoomEditor_Tools(toolbar, mainMenu, this);

            InspectorManager.OnInspectorOpened.DoEveryTime(OnInspectorOpened);
            InspectorManager.OnInspectorMultiSelectionChange.DoEveryTime(OnInspectorMultiSelectionChange);

            KeyboardShortcutManager.OnPreShortcutExecution.DoEveryTime(PreShortcutExecuteDelegate);
            KeyboardShortcutManager.OnPostShortcutExecution.DoEveryTime(PostShortcutExecuteDelegate);

            // The handler receives the disposed manager and ignores any that is not the one this
            // module holds.
            RoomUIMan.OnDisposed.DoEveryTime(OnRoomUIManDisposed);
        }

        /// <summary>
        /// Clearing goes through the property setter, so the zoom widget buttons refresh as well.
        /// </summary>
        private void OnRoomUIManDisposed(RoomUIMan roomUIMan)
        {
            if (roomUIMan == this.RoomUIMan)
            {
                this.RoomUIMan = null;
            }
        }

        /// <summary>
        /// Returns TryExecuteShortcuts' result for the pre-execution list; the shortcut it reports
        /// is discarded.
        /// </summary>
        private bool PreShortcutExecuteDelegate()
        {
            Shortcut toExecute;
            return TryExecuteShortcuts(PreExecuteShortcuts, out toExecute);
        }

        /// <summary>
        /// Same as the pre-execution delegate, but checks the post-execution list.
        /// </summary>
        private bool PostShortcutExecuteDelegate()
        {
            Shortcut toExecute;
            return TryExecuteShortcuts(PostExecuteShortcuts, out toExecute);
        }

        /// <summary>
        /// Makes _bindModule the active module and points the shared windows at it. The previous
        /// module is kept so UpdateLayersWindow can compare old and new. The inspector is
        /// re-targeted only when the active module actually changed, so refocusing the same room
        /// keeps the current inspection. A null argument just clears the active module.
        /// </summary>
        static private void UpdateRoomWindows(RoomEditorModule _bindModule)
        {
            RoomEditorModule previousActive = ms_activeModule;
            ms_activeModule = _bindModule;

            if (_bindModule != null)
            {
                if (_bindModule.RoomTools != null)
                {
                    _bindModule.RoomTools.RoomFocused();
                    // An empty room name is shown when the module has no room resource.
                    _bindModule.RoomTools.UpdateRoomName(_bindModule.RoomId != null ? _bindModule.RoomId.name : "");
                }

                UpdateLayersWindow(_bindModule, previousActive);
                UpdateInstanceCreationOrderWindow(_bindModule, null, null);

                if (ms_layerNodeMenu != null)
                {
                    // always override the window since our tab may have moved to another window
                    _bindModule.IDEPackage.WindowManager.SetOwner(ms_layerNodeMenu);
                }                

                var inspectObject = ms_activeModule?.RoomId;

                if (inspectObject != null && previousActive != ms_activeModule)
                {
                    InspectorManager.InspectSingle(inspectObject);
                }
                
                // Replays the window manager's current focus through the focus handler so the new
                // active module reacts to it at once.
                RoomEditor_Focus(ms_activeModule.IDEPackage.WindowManager.ActiveGadget, ms_activeModule.IDEPackage.WindowManager.ActiveWindow);
            }
        }
        
        /// <summary>
        /// Collects the shared windows that currently exist plus the active module's tool windows.
        /// ms_activeModule must be non-null here; HideRoomWindows checks this before calling.
        /// </summary>
        static private List<Window> GetRoomWindows()
        {
            var windows = new List<Window>();
            if (ms_instanceCreationWindow != null)
            {
                windows.Add(ms_instanceCreationWindow);
            }
            if (ms_layerWindow != null)
            {
                windows.Add(ms_layerWindow);
            }
            if (ms_activeModule.RoomTools != null)
            {
                ms_activeModule.RoomTools.GetWindows(windows);
            }

            return windows;
        }

        /// <summary>
        /// Acts only when the request changes the state. ms_windowsActive is true while shown, so
        /// _hide equal to it means a change. For example, shown (true) with _hide true proceeds and
        /// stores false; a second hide call does nothing.
        /// </summary>
        static private void HideRoomWindows(bool _hide)
        {
            if (_hide == ms_windowsActive)
            {
                ms_windowsActive = !_hide;

                if (ms_activeModule != null)
                {
                    var windows = GetRoomWindows();
                    var iwin = ms_activeModule.IDEPackage.WindowManager;

                    Dictionary<IDockContainer, int[]> checkContainers = new Dictionary<IDockContainer, int[]>();
                    foreach (Window window in windows)
                    {
                        // Floating windows are toggled only when linked to a workspace. Docked
                        // windows are reactivated when showing. When hiding, docked windows are
                        // counted per dock so the dock can switch away from tabs that hold only
                        // room windows.
                        if (!window.Docked)
                        {
                            if (window.LinkedWorkspace != null)
                            {
                                window.RequestDisabled = _hide;
                            }
                        }
                        else if (!_hide)
                        {
                            iwin.ActivateDockedWindow(window);
                        }
                        else
                        {                       
                            int siblingIndex, siblingCount, tabIndex;
                            var dock = iwin.FindContainingDock(window, out siblingIndex, out siblingCount, out tabIndex);
                            if (dock != null)
                            {
                                int[] currentCounts;
                                if (!checkContainers.TryGetValue(dock, out currentCounts))
                                {
                                    // Slot 0 counts this dock's room windows and slot tab+1 counts
                                    // them per tab. For example, with a 3-tab dock and the layers
                                    // window in tab 1, the array becomes [1, 0, 1, 0].
                                    currentCounts = new int[dock.GetTabCount() + 1];
                                    checkContainers[dock] = currentCounts;
                                }

                                currentCounts[0]++;
                                currentCounts[siblingIndex + 1]++;
                            }                            
                        }
                    }
                    
                    // A dock is handled only if it holds more gadgets (its count for -1) than room
                    // windows. If its active tab holds nothing but room windows, another tab with
                    // other gadgets is activated. The loop does not stop at the first match, so
                    // the last such tab ends up active.
                    foreach (var kvp in checkContainers)
                    {
                        if (kvp.Value != null)
                        {
                            int totalCount = kvp.Value[0];
                            if (totalCount > 0 && kvp.Key.GetDockedCount(-1) > totalCount)
                            {
                                int currentActive = kvp.Key.GetActiveTab();
                                int current = kvp.Value[currentActive + 1];
                                if ( current > 0 && kvp.Key.GetDockedCount(currentActive) <= current)
                                {
                                    for (int i = 1; i < kvp.Value.Length; i++)
                                    {
                                        int index = i - 1;
                                        if (index != currentActive)
                                        {
                                            int docked = kvp.Key.GetDockedCount(index);
                                            if (docked > 0 && docked > kvp.Value[i])
                                            {
                                                kvp.Key.ActivateTab(index);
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

        /// <summary>
        /// Builds a "RoomEditor" XML document from whichever shared windows exist, the active UI
        /// panel layout and the canvas preview settings. It is stored as this module type's project
        /// layout data. -1 means no preferred desktop.
        /// </summary>
        static private void SaveRoomWindowLayout(int _defaultDesktop = -1)
        {
            XmlDocument layoutDoc = new XmlDocument();
            XmlElement modulesElement = layoutDoc.CreateElement("RoomEditor");
            layoutDoc.AppendChild(modulesElement);

            if (ms_layerWindow != null)
            {
                SaveRoomWindowLayout(layoutDoc
                    , modulesElement
                    , _defaultDesktop
                    , ms_layerWindow
                    , "Layers"
                );
            }

            if (ms_instanceCreationWindow != null)
            {
                SaveRoomWindowLayout(layoutDoc
                    , modulesElement
                    , _defaultDesktop
                    , ms_instanceCreationWindow
                    , "InstanceCreationOrder"
                );
            }

            ms_activeModule?.RoomUIPanel?.SaveUIPanelLayout(layoutDoc, modulesElement);
            
            UICanvasPreviewSettings.SaveToXml(layoutDoc, modulesElement);

            UserPrefs.ProjectLayout.RegisterModuleData(typeof(RoomEditorModule), layoutDoc);
        }

        /// <summary>
        /// Wraps one window in WindowInfo under the given name and appends its layout to _append.
        /// </summary>
        public static void SaveRoomWindowLayout(XmlDocument _xmlDoc, XmlElement _append, int _defaultDesktop, Window _window, string _name)
        {
            var winInfo = new WindowInfo(_window, _name, true, _defaultDesktop);
            winInfo.SaveLayout(_xmlDoc, _append);
        }

        /// <summary>
        /// The room is removed before any other step, so it can never be picked as the next active
        /// room. Closing the last room saves the shared layout to the active module's desktop, or
        /// -1 if none. It then closes the shared windows, clears the active module and text tool
        /// font, and unsubscribes the focus handler.
        /// </summary>
        static private void RemoveOpenRoom(RoomEditorModule _removeModule, GMRoom _resourceid)
        {
            OpenRooms.Remove(_resourceid);

            if (OpenRooms.Count == 0)
            {
                int defaultDockDesktop = ms_activeModule != null ? ms_activeModule.IDEPackage.WindowManager.FindContainingDesktop(ms_activeModule.RoomTab) : -1;

                // save the layout in the right place
                SaveRoomWindowLayout(defaultDockDesktop);
                
                if(ms_activeModule != null && ms_activeModule.RoomTools != null) {
                    ms_activeModule.RoomTools.SaveRoomWindowLayout(defaultDockDesktop);
                }

                if (ms_layerWindow != null)
                {
                    ms_layerWindow.Close(eWindowCloseReason.Programmatic);
                }
                if (ms_instanceCreationWindow != null)
                {
                    ms_instanceCreationWindow.Close(eWindowCloseReason.Programmatic);
                }
                ms_activeModule = null;
                global::RoomEditor.Tools.RoomEditor_TextTool.LastUsedFont = null;
#pragma warning disable 618
                WindowManager.OnFocusChange.Remove(RoomEditor_Focus);
#pragma warning restore 618
            }
            else
            {
                // Only closing the active room needs a replacement. OrderBy is ascending, so the
                // lowest score wins. An active tab scores -10 and a tab in the closed room's tab
                // control scores -1. For example, an active tab in the same control (-11) beats an
                // active tab elsewhere (-10), which beats an inactive tab in the same control
                // (-1).
                if (ms_activeModule == _removeModule)
                {
                    TabControl removeModuleTabControl = _removeModule.RoomTab.TabControlGadget;

                    bool hideWindows = false;
                    // The scorer runs for every remaining room before First returns. hideWindows
                    // therefore ends up true if any remaining room is the visible tab of its
                    // control.
                    UpdateRoomWindows(OpenRooms.OrderBy(_x =>
                    {
                        int score = 0;
                        TabItem tab = _x.Value.Value;
                        TabControl tabControl = tab.TabControlGadget;
                        if (tabControl == removeModuleTabControl)
                        {
                            score--;
                        }
                        if (tabControl.ActiveTab == tab)
                        {
                            hideWindows = true;
                            score -= 10;
                        }
                        return score;
                    }).First().Value.Key);

                    // If no remaining room is visible, the shared windows are hidden.
                    if (!hideWindows)
                    {
                        HideRoomWindows(true);
                    }
                }
            }
        }

        /// <summary>
        /// OnBeginDestroyed can report other gadgets, so only this module's own tab triggers
        /// cleanup. The room is removed first, which may save the shared layout; the module's own
        /// layout is saved next, and the module is deactivated last.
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

        #region Layer View

        /// <summary>
        /// Creates the shared layers window on demand when an inspector opens. It is bound to the
        /// active module, or to this one when none is active.
        /// </summary>
        private void OnInspectorOpened(IInspectorModule inspectorModule)
        {
            if (ms_layerWindow == null)
            {
                CreateLayersWindow(ms_activeModule ?? this, true);
            }
        }

        /// <summary>
        /// Nothing happens unless the layout's first gadget is a Window. The results go into static
        /// fields shared by every open room.
        /// </summary>
        static private void CreateLayersWindow(RoomEditorModule _bindModule, bool _addWindow = true)
        {
            var iwin = _bindModule.IDEPackage.WindowManager;
            List<IGadget> layerGadgets = iwin.CreateLayout("RoomEditor_LayersView2");
            if (layerGadgets != null && layerGadgets[0] is Window window)
            {
                ms_layerWindow = window;

                ms_layerWinGlobalVisCheck = ms_layerWindow.FindGadget<RoomEditor_LayerVisibilityCheckbox>("global_vischeck", true);
                ms_layerWinGlobalLockCheck = ms_layerWindow.FindGadget<RoomEditor_LayerLockedCheckbox>("global_lockcheck", true);

                Button addlayerButton = ms_layerWindow.FindGadget<Button>("add_layer_button", true);
                addlayerButton.OnButtonClick.DoEveryTime(() =>
                {
                    RoomEditor_CreateLayerWindow.ShowWindow(iwin);
                });

                var layerView = ms_layerWindow.FindGadget<RoomEditor_LayerView>("layers_view", true);

                // The layer node menu is built once and reused. Each new layer view gets it
                // attached.
                if (ms_layerPanelMenu == null)
                {
                    CreateLayerNodeMenu(iwin);
                }
                ms_layerPanelMenu.AttachToGadget(layerView);

                InitDeleteLayerButton("delete_layer", ms_layerWindow);

                // Clearing the statics when the window is destroyed lets the next inspector
                // opening rebuild it. The sender check ignores destruction of any other window.
                ms_layerWindow.OnDestroyed.DoEveryTime((_sender) =>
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
                
                // Without project room UI, the folder panel starts disabled.
                // RoomEditor_OnProjectResourceAdded re-enables it once a UI resource is added.
                var projectUI = RoomUIMan.ProjectRoomUI;
                if (projectUI == null)
                {
                    ms_uiFolderPanel.RequestDisabled = true;
                }
                else
                {
                    ms_uiFolderTree.BindModelObject(projectUI);
                }

                // The folder context menu is built once and attached to the tree's first node each
                // time the window is rebuilt.
                if (ms_uiFolderMenu == null)
                {
                    ms_uiFolderMenu = new ContextMenu();
                    ms_uiFolderMenu.AddLocalisedEntry("RoomEditor_NewUILayer", AddUILayer);
                    ms_uiFolderMenu.AddSeparator();
                    ms_uiFolderMenu.AddLocalisedEntry("UIFolder_Delete", ShowDeleteRoomUIConfirmDialog);
                }
                ms_uiFolderMenu.AttachToGadget(ms_uiFolderTree.Nodes.First());

                UpdateLayersWindow(_bindModule);
                
                // Docks the new window into the manager's tab-control dock, if one exists.
                if (_addWindow)
                {
                    var dock = _bindModule.Package.WindowManager.GetDock(eDockContainerType.TabControl);
                    if (dock != null)
                    {
                        dock.DockGadget(ms_layerWindow, -1, true);
                    }
                }

                layerView = ms_layerWindow.FindGadget<RoomEditor_LayerView>("layers_view", true);

                // The two selection handlers make the folder tree and the layer view mutually
                // exclusive: a selection in one clears the other. Selecting the folder also flags
                // the active module and reports an empty layer selection to it.
                ms_uiFolderTree.OnSelectedNodesChanged.DoEveryTime((_selected) =>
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
                
                layerView.OnSelectedNodesChanged.DoEveryTime((_selected) =>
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
        /// Keeps only gadgets tagged with a UI layer from a project other than the current one; all
        /// other gadgets are dropped.
        /// </summary>
        internal static IEnumerable<GMRUILayer> PrefabUILayersFromGadgets(List<GUIBase> _gadgets) =>
            _gadgets.
                Where(_g => 
                        {
                            return _g.Tag is GMRUILayer uiLayer && uiLayer.project != ProjectInfo.Current;
                        }
                )
                .Select(_g => (GMRUILayer)_g.Tag);

        /// <summary>
        /// Lets UI layers from another project be dropped onto the layers cell. Preview and
        /// acceptance use the same foreign-project test, and the drop adds every matching layer.
        /// Nothing is wired if the cell is missing.
        /// </summary>
        static private void SetupLayerWindowUILayerPrefabDragDrop()
        {
            var layersCell = ms_layerWindow.FindGadget("room_layers_cell", true);
            if (layersCell == null) return;

            layersCell.OnPreviewDropTarget.DoEveryTime((_dragGadgets, _mousex, _mousey) =>
            {
                if (_dragGadgets.HasResourceType<GMRUILayer>(x => x.project != ProjectInfo.Current))
                {
                    return layersCell;
                }

                return null;
            });

            layersCell.OnWillAcceptDragGadget.DoEveryTime((_gadgets, _mousex, _mousey) => _gadgets.HasResourceType<GMRUILayer>(x => x.project != ProjectInfo.Current));

            layersCell.OnGadgetDropped.DoEveryTime((_dragGadgets, _mousex, _mousey) =>
                                                   {
                                                       AddPrefabUILayers(PrefabUILayersFromGadgets(_dragGadgets).ToList());
                                                   });
        }
        #endregion
    }
}
