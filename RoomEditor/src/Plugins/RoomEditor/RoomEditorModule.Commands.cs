/*
 * Command handlers and plugin entry points for the room editor: duplicating layers, reacting to
 * room edits, opening room and instance creation code, building layer context menus, syncing layer
 * selection and routing keyboard shortcuts. Static helpers act through static fields such as
 * ms_activeModule and ms_layerNodeMenu, so they reach whichever module is active when a button is
 * clicked, not the one active when it was set up. Opening room creation code runs in order:
 * OpenRoomCreationCode calls InitialiseRoomCreationCode, which may show a language dialog first,
 * then CreateRoomCreationCodeChain, then InitialiseRoomCreationCodeWindow, because the window is
 * attached to the chain's root. Shortcut handling checks the active module and the focused gadget
 * first, then tries the active tool's shortcuts before the module's own collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Containers;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.KeyboardShortcuts;
using FendaRen;
using SolbeTec.Plugins.RoomEditor.Tools;
using SolbeTec.Resources;
using SearchReplace = SolbeTec.Utils.SearchReplace;
using SolbeTec.Plugins.CommonPluginFunctionality.RoomInterfaces;

using DocumentWindow = SolbeTec.GUI.Gadgets.Documents2.DocumentWindow;
namespace SolbeTec.Plugins.RoomEditor
{
    public partial class RoomEditorModule : IProvideIDE, IDisposable, IShortcutContext, IResourceEditor
    {
        #region Plugin

        #region Commands

        /// <summary>
        /// Saves the room, then in one undoable action clones the layer and all its sublayers,
        /// gives each a fresh numbered name, inserts the clone next to the original in the same
        /// parent list, fixes up the cloned data, selects the clone and saves again. Returns
        /// without doing anything when either argument is null.
        /// </summary>
        private static void DuplicateLayer(GMRoom roomResource, GMRLayer duplicateLayer)
        {
            if (roomResource == null || duplicateLayer == null)
            {
                return;
            }
            //hack#2 - need to save out selected room, otherwise ids for copy/paste get messed up on first copy/pasting
            //also need to force content to be up to date
            var resources = new List<ResourceBase>() { roomResource };
            IDE.SaveSelectedResources(resources, (_success, _serialiseException) =>
            {
                // A failed save stops the duplication entirely, so nothing is changed or added to
                // the undo history.
                if (_success == false)
                {
                    return;
                }

                // A top-level layer lives in the room's own list; a nested layer lives in its
                // parent layer's list, and the undo action is then recorded against that parent
                // layer instead of the room.
                ResourceBase srcParent = roomResource;
                var parentlist = roomResource.layers;
                var copylayer = duplicateLayer;
                GMRLayer addtolayer = null;
                var sublayer = copylayer.parent as GMRLayer;
                if (sublayer != null)
                {
                    srcParent = sublayer;
                    addtolayer = sublayer;
                    parentlist = sublayer.layers;
                }
                // Inserting at the original's index places the copy just before it: an original at
                // index 2 leaves the copy at 2 and pushes the original to 3.
                int insertIndex = parentlist.IndexOf(copylayer);
                if (parentlist != null)
                {
                    UndoManager.DoUndoableAction("Duplicate Room Layer", srcParent, () =>
                    {
                        var duplicate = copylayer.DuplicateSimple() as GMRLayer;
                        duplicate.name = copylayer.name;
                        duplicate.OwnerRoom = roomResource;

                        var projectpath = FileIO.FolderName(roomResource.GetHostedFilePath());
                        // Taken from the room before the copy is inserted, so the number scan
                        // below only sees names already in the room.
                        var allLayers = GMRoom.RetrieveAllSubLayers(roomResource.layers);
                        var duplicateLayers = GMRoom.RetrieveAllSubLayers(duplicate.layers);

                        // The copy itself goes first so it is renamed along with every sublayer it
                        // contains.
                        duplicateLayers.Insert(0, duplicate);
                        foreach (var layer in duplicateLayers)
                        {
                            // Starts one past the highest numeric suffix already used. For a layer
                            // named "Tiles" with existing "Tiles_2" and "Tiles_5", the prefix is
                            // "Tiles_" and the start is 6; "Tiles_a" fails to parse and is
                            // ignored, and with no matches the start stays at 1.
                            int newNameNumber = 1;
                            string defaultName = layer.name + "_";
                            //find first unused number (not valid layer name)
                            foreach (var originalLayer in allLayers)
                            {
                                if (originalLayer.name.StartsWith(defaultName))
                                {
                                    int layerId;
                                    if (int.TryParse(originalLayer.name.Remove(0, defaultName.Length), out layerId))
                                    {
                                        newNameNumber = Math.Max(layerId + 1, newNameNumber);
                                    }
                                }
                            }
                            var newName = defaultName + newNameNumber;
                            // Keeps counting up until the validator accepts the name, which covers
                            // names the suffix scan could not see.
                            while (ResourceValidation.IsValidRoomLayerName(duplicate, newName, roomResource) == false)
                            {
                                newNameNumber++;
                                newName = defaultName + newNameNumber;
                            }
                            layer.name = newName;
                            layer.userdefinedDepth = false;
                        }
                        // The updated list is written back through the layers property of
                        // whichever owner it came from, the parent layer or the room.
                        parentlist.Insert(insertIndex, duplicate);
                        if (addtolayer != null)
                        {
                            addtolayer.layers = parentlist;
                        }
                        else
                        {
                            roomResource.layers = parentlist;
                        }

                        // The same project path is passed as both source and destination because
                        // the copy stays in the same project.
                        GMRoomHelper.FixClonedLayers(new ResourceList<GMRLayer>() { duplicate }, roomResource, projectpath, projectpath);

                        // The clone is hooked up to the project, then selected in the editor, and
                        // the room is saved again so the new layer is persisted.
                        duplicate.PostDeserialise(roomResource.project);
                        Command.execute("select_layers", roomResource, new ResourceList<GMRLayer>() { duplicate }, duplicate);

                        IDE.SaveSelectedResources(resources);
                    }, null);
                }
            });
        }

        /// <summary>
        /// Wires a delete button to run DeleteSelectedContents on the active module's layer
        /// properties resource. The module is looked up at click time, and a click with no active
        /// module does nothing. If the layout has no such button, nothing is wired.
        /// </summary>
        static private void InitDeleteItemsButton(string _layoutid, GUIBase _ownerWindow)
        {
            var button = _ownerWindow.FindGadget<Button>(_layoutid);
            if (button != null)
            {
                button.OnButtonClick.DoEveryTime(() =>
                {
                    if (ms_activeModule != null)
                    {
                        Command.execute(RoomEditorModule.DeleteSelectedContents, ms_activeModule.LayerPropertiesResource);
                    }
                });
            }
        }

        /// <summary>
        /// Reacts only to changes on this editor's room. A name change refreshes the tab title. A
        /// change to parentRoom refreshes the instance creation code files. A change to parentRoom
        /// or inheritCode also re-checks an open creation code window: if its document is not the
        /// file the room now expects, the window is closed and reopened through OpenCreationCode
        /// with no search result.
        /// </summary>
        private void RoomChanged(object _sender, string _property)
        {
            if (RoomTab != null && _sender == RoomId)
            {
                if (_property == "name")
                {
                    UpdateRoomName();
                }
                else
                {
                    bool isParentProperty = _property == "parentRoom";
                    if (isParentProperty)
                    {
                        RoomEditArea.UpdateInstanceCreationCodeFiles();
                    }

                    if (m_creationCodeWindow != null && (isParentProperty || _property == "inheritCode"))
                    {
                        // Finds the tab by the "text_editor_tab" layout ID that
                        // OpenRoomCreationCode gives it.
                        var roomCreationCodeDocumentTab = m_creationCodeWindow.FindGadget<TextDocumentTabItem>("text_editor_tab");
                        var roomCreationCodeEditor = roomCreationCodeDocumentTab?.GetDocument();

                        var expectedRoomCreationCodePath = m_room.GetFullCreationCodePath();
                        if (roomCreationCodeEditor == null || roomCreationCodeEditor.GetDocument().SourceFile != expectedRoomCreationCodePath)
                        {
                            // Closing fires OnCloseBegin, which clears m_creationCodeWindow, so
                            // the reopen below builds a new window instead of reusing this one.
                            m_creationCodeWindow.Close(eWindowCloseReason.NotClosed);

                            SearchReplace.Result result = null;
                            Command.execute_object(OpenCreationCode, this, result);
                        }
                    }
                }
            }
        }

        private void RoomDeleted(object _sender)
        {
            // Only this editor's room closes it; deletions of other rooms are ignored.
            if (_sender == RoomId)
            {
                Command.execute_object(CloseEditor, this);
            }
        }

        private void RoomRefreshed(object _sender)
        {
            if (_sender == RoomId)
            {
                //this will cause the pages to reinit
                var room = RoomId;
                RoomId = null;
                RoomId = room;
            }
        }

        /// <summary>
        /// Runs on every IDE tick. While animation plays, the elapsed-time display is measured from
        /// the wall-clock start time, but the animation head moves by the IDE's frame delta. When
        /// stopped, the elapsed time resets to zero. Selected bounds are refreshed every tick in
        /// both cases.
        /// </summary>
        [global::CorePlugins.Attributes.PluginFunction("room_editor_tick", "ide_tick", "Tick the module...", "command")]
        public void Tick()
        {
            if (PlayAnimation)
            {
                // The head advances by the frame's time in seconds, so a 16 ms frame adds
                // 0.016.
                PlayAnimation_ElapsedTime = DateTime.Now - m_playanimation_starttime;
                AnimationHead += (float)IDE.DeltaTime.TotalSeconds;
            }
            else
            {
                PlayAnimation_ElapsedTime = new TimeSpan();
            }

            RoomEditArea?.RefreshSelectedBounds();
        }

        [global::CorePlugins.Attributes.PluginFunction("close_room_editor", "close_project_layout", "Close room editor", "function")]
        public void CloseRoomEditor()
        {
            PreExecuteShortcuts = null;
            PostExecuteShortcuts = null;
            RoomTab?.TabControlGadget.CloseTab(RoomTab);
            SnappableWidgetLayouts.Clear();
        }

        [global::CorePlugins.Attributes.PluginFunction(OpenCreationCode, "", "Open room creation code", "function")]
        public void OpenRoomCreationCode(SearchReplace.Result _searchResult = null)
        {
            if (RoomEditArea == null || RoomId == null || string.IsNullOrEmpty(RoomId.GetFullCreationCodePath()))
            {
                return;
            }

            InitialiseRoomCreationCode(() =>
            {
                if (SolbeTec.GUI.Gadgets.TextEditor2.TextEditorPanel.IsEnabled)
                {
                    Command.execute("open_script_editor", new List<ResourceBase>() { RoomId }, _searchResult);
                    return;
                }

                bool openingWindow = true;

                if (m_creationCodeWindow == null)
                {
                    // The chain must exist before the window, because
                    // InitialiseRoomCreationCodeWindow attaches the window to the chain's root.
                    CreateRoomCreationCodeChain();

                    // With no common workspace parent, the window is created with a null rect.
                    var rect = m_creationCodeChain.WorkspaceAreaCommonParent != null ? m_creationCodeChain.WorkspaceAreaCommonParent.AbsoluteContentRect : null;
                    InitialiseRoomCreationCodeWindow(new DocumentWindow(eWindowFlags.Default, rect));

                    var creationCodePath = RoomId.GetFullCreationCodePath();
                    // The layout ID set here is what RoomChanged searches for when checking which
                    // file is open.
                    m_creationCodeWindow.OpenDocumentTab(RoomId, null, creationCodePath, -1, false, RoomId.inheritCode).LayoutID = new SolbeTec.GUI.Layout.LayoutID("text_editor_tab");
                    RoomEditArea.UpdateBookmark(m_creationCodeWindow, null, RoomEditor_Room.RoomBookmark.ActiveWindow.ROOM_CREATION_CODE);

                    openingWindow = false;
                }
                else if (m_creationCodeWindow.Minimized || m_creationCodeWindow.Minimizing)
                {
                    openingWindow = !m_creationCodeWindow.Minimized && !m_creationCodeWindow.Minimizing;
                    m_creationCodeWindow.Minimize(false);
                }

                WindowManager.OnPostLayout.DoOnce(() =>
                {
                    IDEPackage.WindowManager.SetFocus(m_creationCodeWindow, true);
                    RoomEditArea.CentreOnWindow(m_creationCodeWindow);
                });

                // For a drag-and-drop search result, the highlight runs after the next layout when
                // openingWindow is still true or the window is fullscreen, and otherwise waits for
                // the window's restore event. The text positioning below is skipped in both cases.
                if (_searchResult?.isDnd == true)
                {
                    if (openingWindow || m_creationCodeWindow.IsFullscreen())
                    {
                        WindowManager.OnPostLayout.DoOnce(() =>
                        {
                            Command.execute("highlight_dnd_search_result", _searchResult);
                        });
                    }
                    else
                    {
                        m_creationCodeWindow.OnRestoreWindow.DoOnce(() =>
                        {
                            Command.execute("highlight_dnd_search_result", _searchResult);
                        });
                    }
                    return;
                }

                // For text results, jumps to the match in an existing creation code tab and then
                // gives that tab's editor panel focus.
                var existingVisibleTabItem = DocumentTabItem.FindDocumentTab(RoomId, eDocumentType.RoomCreationCode) as TextDocumentTabItem;
                if (existingVisibleTabItem != null)
                {
                    if (_searchResult != null)
                    {
                        existingVisibleTabItem.GetDocument().GotoPositionInEditor(_searchResult.matched, _searchResult.lineNum, _searchResult.charNum);
                    }
                    var textEditorPanel = existingVisibleTabItem.TabPanel as SolbeTec.GUI.Gadgets.TextEditor.TextEditorPanel;
                    IDEPackage.WindowManager.SetFocus(textEditorPanel, true);
                }
            });
        }

        /// <summary>
        /// Makes sure the room has a creation code file before _continue runs. An inheriting room
        /// continues at once. Otherwise, if the stored file reference differs from the path built
        /// from the room's directory, a script language dialog is shown, and the path and DnD flag
        /// are stored and _continue runs only inside the dialog's first callback.
        /// </summary>
        private void InitialiseRoomCreationCode(Action _continue)
        {
            //if no creation code will happen elsewhere do that and return
            if (RoomId.inheritCode)
            {
                _continue();
                return;
            }

            //create the file path and check its different to what it already is, if it is we will ask for a new creation code to be generated
            string filepath = FileIO.ResourceReferencePath(FileIO.PathCombine(RoomId.GetDirectory(), RoomId.GetCreationCodePath()));
            if (RoomId.creationCodeFile != filepath)
            {
                IDE.ScriptLangSelect.ShowDialog(() =>
                {
                    RoomId.creationCodeFile = filepath;
                    RoomId.isDnd = ProjectInfo.isDnD;
                    _continue();
                }, null, RoomEditArea);
            }
            else
            {
                _continue();
            }
        }

        /// <summary>
        /// Creates the overlay link gadget once, inserting it before the zoom widget, and lays out
        /// the edit area again only when it already has a non-zero width and height. Each call then
        /// makes a new chain, carries over the previous chain's content and replaces the field. The
        /// destroy handler clears the field only if the destroyed chain is still the current one,
        /// so destroying an older chain never drops a newer one.
        /// </summary>
        void CreateRoomCreationCodeChain()
        {
            if (m_creationCodeLink == null)
            {
                //colour doesnt actually matter on this gadget, as its just being used for its land overlay function
                m_creationCodeLink = new RoomEditor_OverlayGadget("creation_code_link");
                m_creationCodeLink.ContentColour = Colour.NOALPHA_Black;
                m_creationCodeLink.HandleMouseEvents = false;
                RoomEditArea.ZoomWidget.AddGadgetToParentBefore(m_creationCodeLink);

                if (RoomEditArea.RelativeContentRect.w != 0 && RoomEditArea.RelativeContentRect.h != 0)
                {
                    RoomEditArea.UpdateLayout();
                }
            }

            var newChain = RoomEditArea.CreateEditAreaChain();
            newChain.StyleName = "room_editor_code_chain_area";
            newChain.Chain.StyleName = "room_editor_code_chain";
            m_creationCodeLink.AddPropertiesChain(newChain);

            if (m_creationCodeChain != null)
            {
                newChain.Content = m_creationCodeChain.Content;
            }

            m_creationCodeChain = newChain;
            m_creationCodeChain.OnDestroyed.DoEveryTime((GUIBase _destroy) =>
            {
                if (m_creationCodeChain == _destroy)
                {
                    m_creationCodeChain = null;
                }
            });
        }

        /// <summary>
        /// Requires m_creationCodeChain to be set already. The field is cleared as soon as the
        /// window starts closing, which is what lets later calls detect that no window exists.
        /// </summary>
        private void InitialiseRoomCreationCodeWindow(DocumentWindow _window)
        {
            m_creationCodeWindow = _window;

            m_creationCodeWindow.LocaliseTitle = "RoomProperties_CreationCode";
            m_creationCodeWindow.OnCloseBegin.DoEveryTime(() => { m_creationCodeWindow = null; });
            IDEPackage.WindowManager.SetOwner(m_creationCodeWindow);
            m_creationCodeChain.Chain.AddChainRoot(m_creationCodeWindow);
        }

        [global::CorePlugins.Attributes.PluginFunction(OpenInstanceCreationCode, "", "Open room instance creation code", "function")]
        public void OpenRoomInstanceCreationCode(GMRInstance _instance, SearchReplace.Result _searchResult)
        {
            // Acts on any instance not yet destroyed: loaded ones are active, placed ones created.
            if (RoomEditArea != null && _instance.State != ResourceState.Destroyed)
            {
                if (SolbeTec.GUI.Gadgets.TextEditor2.TextEditorPanel.IsEnabled)
                {
                    Command.execute("open_script_editor", new List<ResourceBase>() { RoomId }, _searchResult);
                    return;
                }

                RoomEditArea.OpenInstanceCreationCode(_instance, true, true, _searchResult);
            }
        }

        [global::CorePlugins.Attributes.PluginFunction("open_instance_variable", "", "Open room instance variable", "function")]
        public void HighlightObjectProperty(GMRInstance _instance, string _variableName)
        {
            if (RoomEditArea != null)
            {
                var properties = _instance?.properties;
                if (properties != null)
                {
                    foreach (var prop in properties)
                    {
                        if (prop.varName == _variableName)
                        {
                            RoomEditArea.OpenInstanceVariablesWindow(_instance, true, true, prop.propertyId);
                            return;
                        }
                    }
                }
            }
        }

        [global::CorePlugins.Attributes.PluginFunction(OpenItemProperties, "", "Open room item properties", "function")]
        public void OpenRoomItemProperties(List<ResourceBase> _controllers)
        {
            if (RoomEditArea != null)
            {
                foreach (var resource in _controllers)
                {
                    var item = resource as GMRItem;
                    if (item != null)
                    {
                        RoomEditArea.OpenItemProperties(item, true, _controllers.Count == 1);
                    }
                }
            }
        }

        [global::CorePlugins.Attributes.PluginFunction("create_layer_node_contents", "", "Create the gadgets to go inside a layer node", "command")]
        public List<IGadget> CreateLayerNode(GMRLayer _layer)
        {
            var result = IDEPackage.WindowManager.CreateLayout("RoomEditor_LayerNode");
            
            if (ms_layerNodeMenu == null)
            {
                CreateLayerNodeMenu(IDEPackage.WindowManager);
            }

            if (ms_layerNodeMenu != null)
            {
                foreach (var gadget in result)
                {
                    var editlabel = ((GUIBase)gadget).FindGadget<Label>("layer_editlabel");
                    if (editlabel != null)
                    {
                        ms_layerNodeMenu.AttachToGadget(editlabel);
                        break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Builds two shared static menus. The layer node menu gets sub-layer add buttons, the root
        /// add buttons, delete, duplicate and rename entries, and the two inherit checkboxes. The
        /// layer panel menu gets only the root add buttons. Effect layer buttons also take
        /// RoomEffectsManager.FeatureEnabled. The local InitRootLayerMenu is shared by both menus,
        /// and its UI layer button goes through AddUILayer instead of InitAddLayerButton.
        /// </summary>
        public static void CreateLayerNodeMenu(IWindowInterface _windowManager)
        {
            void InitRootLayerMenu(GUIBase _menu)
            {
                InitAddLayerButton<GMRInstanceLayer>("add_root_instance", "Instances_", _menu, false, false, "Create Instance Layer");
                InitAddLayerButton<GMRBackgroundLayer>("add_root_background", "Backgrounds_", _menu, false, false, "Create Background Layer");
                InitAddLayerButton<GMRTileLayer>("add_root_tile", "Tiles_", _menu, false, false, "Create Tile Layer");
                InitAddLayerButton<GMRPathLayer>("add_root_path", "Path_", _menu, false, false, "Create Path Layer");
                InitAddLayerButton<GMRAssetLayer>("add_root_asset", "Assets_", _menu, false, false, "Create Asset Layer");
                InitAddLayerButton<GMREffectLayer>("add_root_effect", "Effect_", _menu, false, false, "Create Effect Layer", RoomEffectsManager.FeatureEnabled);
                InitAddLayerButton<GMRLayer>("add_root_folder", "Folder_", _menu, false, false, "Create Layer Folder");

                var uiLayerButton = _menu.FindGadget<Button>("add_root_uilayer");
                if (uiLayerButton != null)
                {
                    uiLayerButton.HotkeyName = "Create UI Layer";
                    uiLayerButton.OnButtonClick.DoEveryTime(() =>
                    {
                        AddUILayer();
                    });
                }
            }

            var result = _windowManager.CreateLayout("RoomEditor_LayerNodeContextMenu");
            // If the layout yields nothing, ms_layerNodeMenu keeps its old value, so
            // CreateLayerNode retries on its next call while it is still null.
            if (result != null && result.Count > 0)
            {
                var menu = result[0] as ContextMenu;
                ms_layerNodeMenu = menu;

                InitAddLayerButton<GMRInstanceLayer>("add_sub_instance", "Instances_", menu, true);
                InitAddLayerButton<GMRBackgroundLayer>("add_sub_background", "Backgrounds_", menu, true);
                InitAddLayerButton<GMRTileLayer>("add_sub_tile", "Tiles_", menu, true);
                InitAddLayerButton<GMRPathLayer>("add_sub_path", "Path_", menu, true);
                InitAddLayerButton<GMRAssetLayer>("add_sub_asset", "Assets_", menu, true);
                InitAddLayerButton<GMREffectLayer>("add_sub_effect", "Effect_", menu, true, false, null, RoomEffectsManager.FeatureEnabled);
                InitAddLayerButton<GMRLayer>("add_sub_folder", "Folder_", menu, true);
                InitRootLayerMenu(menu);
                InitDeleteLayerButton("delete_layer", menu);
                InitDuplicateLayerButton("duplicate_layer", menu);
                InitRenameLayerButton("rename_layer", menu);

                var inheritSubLayers = menu.FindGadget<MenuEntry>("inherit_sub_layers");
                var inheritVisibility = menu.FindGadget<MenuEntry>("inherit_visibility");
                if (inheritSubLayers?.CheckBox != null)
                {
                    inheritSubLayers.CheckBox.BindPropertyName = "inheritSubLayers";
                }
                if (inheritVisibility?.CheckBox != null)
                {
                    inheritVisibility.CheckBox.BindPropertyName = "inheritVisibility";
                }

                // Each time the menu opens, it binds to the layer it was opened on, so the
                // checkboxes bound by property name show that layer's values. Both inherit entries
                // are enabled only for a layer that has an inherited layer.
                menu.OnActiveStateChange.DoEveryTime((_active) =>
                {
                    if (_active)
                    {
                        var layer = RetrieveContextMenuActivatedLayer(menu);
                        if (layer != null)
                        {
                            menu.BindModelObject(layer);
                            if (inheritSubLayers != null)
                            {
                                inheritSubLayers.Active = layer.inheritedLayer != null;
                            }
                            if (inheritVisibility != null)
                            {
                                inheritVisibility.Active = layer.inheritedLayer != null;
                            }
                        }
                    }
                });
            }

            // The same result variable is reused for the second menu's layout.
            result = _windowManager.CreateLayout("RoomEditor_AddRootLayerContextMenu");
            ms_layerPanelMenu = result.FirstOrDefault() as ContextMenu;
            InitRootLayerMenu(ms_layerPanelMenu);

        }

        [global::CorePlugins.Attributes.PluginFunction("layers_selected", "", "Respond to a layer being selected in the layer view", "command")]
        public void LayersSelectedInView(ResourceList<GMRLayer> _layers)
        {
            if (RoomEditArea != null)
            {
                RoomEditArea.SelectedLayers = _layers;
            }
            if (_layers.Any())
            {
                ms_uiFolderTree.ClearSelectedNodes();
            }

            LayerPropertiesResource = (_layers != null && _layers.Count > 0) ? _layers[0] : null;
            RoomTools.OnLayersSelected(LayerPropertiesResource, _layers);
            var selectedLayer = _layers.Count() == 1 ? _layers[0] : null;
            InstancePanel.SourceLayer = selectedLayer;
            if (!_layers.Any() && IsUIFolderSelected)
            {
                SelectedUILayer = RoomUIMan?.SelectedUILayer;
            }
        }

        [global::CorePlugins.Attributes.PluginFunction("layer_contents_selected", "", "Respond to layer contents being selected in the layer properties view", "command")]
        public void InstancesSelectedInView(List<ResourceBase> _selections)
        {
            if (RoomEditArea != null)
            {
                RoomEditArea.SelectItems(_selections);
            }
        }

        public void ActivateToolKeyboardShortcut(Type _tooltype, bool _autoactivate, ToolKeyboardShortcutCallback _callback)
        {
            if (RoomTools != null)
            {
                RoomTools.Tools_ActivateKeyCombo(_tooltype, _autoactivate, _callback);
            }
        }

        /// <summary>
        /// False when the focused gadget, or its direct parent, is a text input or document viewer,
        /// so typing there does not trigger editor shortcuts. Only one parent level is checked.
        /// </summary>
        private bool AllowShortcut
        {
            get
            {
                var focusedWindow = IDEPackage.WindowManager.ActiveGadget;
                var parentOfFocusedWindow = focusedWindow.parent;

                var textInputDetected = focusedWindow is IInputGadget || focusedWindow is IDocumentViewer;
                var textInputParentDetected = parentOfFocusedWindow is IInputGadget || parentOfFocusedWindow is IDocumentViewer;
                var textInputInHierarchy = textInputDetected || textInputParentDetected;
                return !textInputInHierarchy;
            }
        }

        /// <summary>
        /// Runs shortcuts only when this module is the active one and its windows are active, and
        /// only when focus is on layer contents, the room view or a gadget owned by this module.
        /// The active tool's shortcuts are tried first, and because of the short-circuit OR the
        /// module collection is tried only if the tool handled nothing.
        /// </summary>
        public bool TryExecuteShortcuts(OrderedShortcutCollection shortcuts, out Shortcut executedShortcut)
        {
            executedShortcut = null;

            if (ms_activeModule == null || !ms_windowsActive)
            {
                return false;
            }
            if (ms_activeModule != this)
            {
                return false;
            }

            var focusGadget = IDEPackage.WindowManager.ActiveGadget;
            if (focusGadget == null)
            {
                return false;
            }
            var focusOwner = focusGadget.FindOwnerModule();

            if (!(focusGadget is IRoomLayerContents ||
                 (focusGadget is RoomEditor_Room) ||
                 (focusOwner == this)))
            {
                return false;
            }

            return
                HandleRoomToolShortcuts(out executedShortcut) ||
                HandleModuleShortcuts(shortcuts, out executedShortcut);
        }

        private bool HandleRoomToolShortcuts(out Shortcut executedShortcut)
        {
            executedShortcut = null;
            // Returns false when there are no tools, no active tool or no tool shortcuts.
            if (RoomTools?.ActiveTool?.Shortcuts == null)
            {
                return false;
            }
            return RoomTools.ActiveTool.Shortcuts.TryExecute(out executedShortcut);
        }

        private bool HandleModuleShortcuts(OrderedShortcutCollection shortcuts, out Shortcut executedShortcut)
        {
            executedShortcut = null;

            // A null collection counts as not handled.
            if (shortcuts == null)
            {
                return false;
            }
            return shortcuts.TryExecute(out executedShortcut);
        }

        #endregion Commands

        #endregion //Plugin

        #region CreateFromCreationCode
        private OrderedShortcutCollection CreatePreExecuteShortcuts()
        {
            return null;
        }
        #endregion //CreateFromCreationCode
    }
}
