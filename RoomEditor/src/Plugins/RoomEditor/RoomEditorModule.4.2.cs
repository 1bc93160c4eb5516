/*
 * Part of the room editor module that duplicates layers under undo with unique numbered names,
 * reacts to change, delete and refresh events for its room, advances animation playback each IDE
 * tick, opens room and instance creation code, builds the shared layer context menus, passes layer
 * and instance selections to the edit area, and routes keyboard shortcuts. Static fields such as
 * ms_activeModule, ms_layerNodeMenu and ms_layerPanelMenu are shared by every module instance, so
 * menus are built once and handlers look up the active module when they fire. Creation code
 * editing uses the instance fields m_creationCodeLink, m_creationCodeChain and
 * m_creationCodeWindow. The chain must exist before the window is initialised, because the window
 * is attached as the root of that chain. Shortcuts go first to the active room tool and then to
 * the module's own collection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using CommonPluginFunctionality.RoomInterfaces;
using CorePlugins;
using CorePlugins.Attributes;
using CorePlugins.Attributes.CommandAttributes;
using ImageEditor;
using ObjectEditor;
using RoomEditor.GUI;
using RoomEditor.Source.Resources;
using SolbeTec.Plugins.RoomEditor.Tools;
using TileSetEditor;
using SolbeTec.Core.Utils;
using SolbeTec.Core.WorkspaceUI;
using SolbeTec.GUI;
using SolbeTec.GUI.Drags;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Containers;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.GUI.Gadgets.TextEditor;
using SolbeTec.GUI.Gadgets.TreeView;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Menu;
using SolbeTec.GUI.Styles;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Resources;
using SolbeTec.Utils;
using SolbeTec.Utils.SearchReplace;
using SolbeTec.Plugins.CodeEditor2;
using FendaRen;
using SolbeTec.Plugins.RoomEditor.Tools.SplineTool;
using SolbeTec.Plugins.UIEditor;
using SolbeTec.Plugins.ObjectEditor;

#pragma warning disable CS1591

namespace SolbeTec.Plugins.RoomEditor
{
    public partial class RoomEditorModule : IProvideIDE, IDisposable, IShortcutContext, IResourceEditor
    {
        /// <summary>
        /// Does nothing when either argument is null. Otherwise the room is saved first and the
        /// duplicate is made only if that save succeeds. The copy goes into the original's own
        /// list, either the room's top-level layers or its parent layer's sub-layers. It is
        /// inserted at the original's index, so it sits just before the original, and the room is
        /// saved again afterwards.
        /// </summary>
        private static void DuplicateLayer(GMRoom roomResource, GMRLayer duplicateLayer)
        {
            if (roomResource == null || duplicateLayer == null)
            {
                return;
            }
            // The same one-item list is reused for the second save at the end of the undoable
            // action.
            List<ResourceBase> save = new List<ResourceBase>{ roomResource };
            IDE.SaveSelectedResources(save, delegate(bool _success, Exception _serialiseException)
            {
                if (!_success)
                {
                    return;
                }
                // The undo target is the room for a top-level layer but the parent layer for a
                // nested one, so undo records the object whose list changes.
                object actionWith = roomResource;
                ResourceList<GMRLayer> layers = roomResource.layers;
                GMRLayer copylayer = duplicateLayer;
                GMRLayer addtolayer = null;
                GMRLayer layerParent = copylayer.parent as GMRLayer;
                if (layerParent != null)
                {
                    actionWith = layerParent;
                    addtolayer = layerParent;
                    layers = layerParent.layers;
                }
                // The index is taken before any insertion, so the copy is placed at the position
                // the original held.
                int insertIndex = layers.IndexOf(copylayer);
                if (layers == null)
                {
                    return;
                }
                UndoManager.DoUndoableAction("Duplicate Room Layer", actionWith, delegate
                {
                    // The copy starts with the original's exact name so that the numbering below
                    // builds on that base name.
                    GMRLayer gmrLayer = copylayer.DuplicateSimple() as GMRLayer;
                    gmrLayer.name = copylayer.name;
                    gmrLayer.OwnerRoom = roomResource;
                    string folderName2 = FileIO.FolderName(roomResource.GetHostedFilePath());
                    // All layers already in the room, at every nesting depth, are scanned to find
                    // numeric suffixes that are already in use.
                    List<GMRLayer> list = GMRoom.RetrieveAllSubLayers(roomResource.layers);
                    List<GMRLayer> list2 = GMRoom.RetrieveAllSubLayers(gmrLayer.layers);
                    // The top copy is put first so that it is renamed along with each of its
                    // copied sub-layers.
                    list2.Insert(0, gmrLayer);
                    foreach (GMRLayer gmrLayer2 in list2)
                    {
                        // Example: when copying "Tiles" while "Tiles_1" and "Tiles_3" exist, the
                        // prefix is "Tiles_" and num becomes max(3+1, 2+1, 1) = 4, giving
                        // "Tiles_4". A name such as "Tiles_a" fails TryParse and is ignored.
                        // Copying "Tiles_4" itself gives the prefix "Tiles_4_".
                        int num = 1;
                        string text = gmrLayer2.name + "_";
                        foreach (GMRLayer item in list)
                        {
                            int num2;
                            if (item.name.StartsWith(text) && int.TryParse(item.name.Remove(0, text.Length), out num2))
                            {
                                num = Math.Max(num2 + 1, num);
                            }
                        }
                        // Counts upward from the highest suffix found until the room's layer-name
                        // validation accepts the candidate, so names taken in some other way are
                        // skipped too.
                        for (string text2 = text + num; !ResourceValidation.IsValidRoomLayerName(gmrLayer, text2, roomResource); text2 = text + num)
                        {
                            num++;
                        }
                        gmrLayer2.name = text + num;
                        // Clears the user-defined depth flag on every copied layer.
                        gmrLayer2.userdefinedDepth = false;
                    }
                    // The modified list is assigned back to the owner it came from, either the
                    // parent layer or the room.
                    layers.Insert(insertIndex, gmrLayer);
                    if (addtolayer != null)
                    {
                        addtolayer.layers = layers;
                    }
                    else
                    {
                        roomResource.layers = layers;
                    }
                    // The source and destination folders are the same because the duplicate stays
                    // in the same room.
                    GMRoomHelper.FixClonedLayers(new ResourceList<GMRLayer> { gmrLayer }, roomResource, folderName2, folderName2);
                    gmrLayer.PostDeserialise(roomResource.project);
                    // Selects the new layer so the layer view and properties move to the copy.
                    Command.execute("select_layers", roomResource, new ResourceList<GMRLayer> { gmrLayer }, gmrLayer);
                    IDE.SaveSelectedResources(save);
                });
            });
        }

        /// <summary>
        /// The click handler reads ms_activeModule each time it fires, not when it is set up. So
        /// one button acts on whichever module is active, and it does nothing when no module is
        /// active.
        /// </summary>
        private static void InitDeleteItemsButton(string _layoutid, GUIBase _ownerWindow)
        {
            Button button = _ownerWindow.FindGadget<Button>(_layoutid);
            if (button != null)
            {
                button.OnButtonClick.DoEveryTime(delegate
                {
                    if (ms_activeModule != null)
                    {
                        Command.execute(DeleteSelectedContents, ms_activeModule.LayerPropertiesResource);
                    }
                });
            }
        }

        /// <summary>
        /// Handles property change notifications and ignores any sender other than this editor's
        /// room. Changes to name, parent or tree path can alter creation code file paths. So
        /// instance creation code files are refreshed, and an open room creation code window is
        /// reopened if its document no longer points at the room's current creation code path.
        /// Toggling inheritCode also causes a reopen.
        /// </summary>
        private void RoomChanged(object _sender, string _property)
        {
            if (RoomTab != null && _sender == RoomId)
            {
                if (_property == "name")
                {
                    UpdateRoomName();
                }
                bool flag = _property == "parentRoom" || _property == "name" || _property == "ResourceTreePath";
                if (flag)
                {
                    RoomEditArea.UpdateInstanceCreationCodeFiles();
                }
                if (m_creationCodeWindow != null)
                {
                    if (flag || _property == "inheritCode")
                    {
                        TextDocumentTabItem gadget = m_creationCodeWindow.FindGadget<TextDocumentTabItem>("text_editor_tab");
                        DocumentView documentView = ((gadget != null) ? gadget.GetDocument() : null);
                        // The comparison uses the unexpanded "${project_dir}" form, the same form
                        // used when the tab is opened. If the tab cannot be found, the window is
                        // reopened as well.
                        if (documentView == null || documentView.GetDocument().SourceFile != m_room.GetFullCreationCodePath("${project_dir}"))
                        {
                            m_creationCodeWindow.Close(eWindowCloseReason.Manual);
                            Result searchResult = null;
                            // Reopens through the command with a null search result, so the editor
                            // does not move to any match.
                            Command.execute_object(OpenCreationCode, this, searchResult);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only a deletion of this editor's own room closes the editor.
        /// </summary>
        private void RoomDeleted(object _sender)
        {
            if (_sender == RoomId)
            {
                Command.execute_object(CloseEditor, this);
            }
        }

        /// <summary>
        /// Sets RoomId to null and then back to the same object. This makes the setter see two real
        /// changes, which a direct self-assignment would not.
        /// </summary>
        private void RoomRefreshed(object _sender)
        {
            if (_sender == RoomId)
            {
                GMRoom roomId = RoomId;
                RoomId = null;
                RoomId = roomId;
            }
        }

        /// <summary>
        /// While playback is on, this records the wall-clock time since playback started. It also
        /// moves AnimationHead forward by the IDE frame delta in seconds, which is about 0.0167 per
        /// tick at 60 frames per second. When playback stops, only the elapsed time is reset and
        /// AnimationHead keeps its value. The selected bounds are refreshed on every tick.
        /// </summary>
        [PluginFunction("room_editor_tick", "ide_tick", "Tick the module...", Role = "command")]
        public void Tick()
        {
            if (PlayAnimation)
            {
                PlayAnimation_ElapsedTime = DateTime.Now - m_playanimation_starttime;
                AnimationHead += (float)IDE.DeltaTime.TotalSeconds;
            }
            else
            {
                PlayAnimation_ElapsedTime = default(TimeSpan);
            }

            RoomEditArea?.RefreshSelectedBounds();
        }

        [PluginFunction("close_room_editor", "close_project_layout", "Close room editor")]
        public void CloseRoomEditor()
        {
            // The shortcut collections are cleared before the tab closes, so no shortcut reaches
            // this module while it shuts down.
            PreExecuteShortcuts = null;
            PostExecuteShortcuts = null;
            RoomTab?.TabControlGadget.CloseTab(RoomTab);
            SnappableWidgetLayouts.Clear();
        }

        [PluginFunction("open_creation_code", "", "Open room creation code")]
        public void OpenRoomCreationCode(Result _searchResult = null)
        {
            // Returns without doing anything if there is no edit area, no room, or the room has no
            // creation code path.
            if (RoomEditArea == null || RoomId == null || string.IsNullOrEmpty(RoomId.GetFullCreationCodePath("${project_dir}")))
            {
                return;
            }
            // Any language choice for the creation code is settled first, and the rest runs as the
            // continuation.
            InitialiseRoomCreationCode(delegate
            {
                // When the newer text editor panel is enabled, the room is opened in the script
                // editor and the window below is not used.
                if (SolbeTec.Plugins.CodeEditor2.GUI.TextEditorPanel.IsEnabled)
                {
                    Command.execute("open_script_editor", new List<ResourceBase> { RoomId }, _searchResult);
                    return;
                }
                // Stays true only when the window was already open and visible. It is set to false
                // when the window is newly created. In the minimised or minimising branch, the
                // expression below is always false because one of its two flags is true there.
                bool begininglayout = true;
                if (m_creationCodeWindow == null)
                {
                    CreateRoomCreationCodeChain();
                    rect rect = ((m_creationCodeChain.WorkspaceAreaCommonParent != null) ? m_creationCodeChain.WorkspaceAreaCommonParent.AbsoluteContentRect : null);
                    // Each creation makes a fresh chain and then a window rooted in it. The chain
                    // must come first, because initialising the window adds it to that chain.
                    InitialiseRoomCreationCodeWindow(new DocumentWindow((eWindowFlags)33014L, rect));
                    string fullCreationCodePath = RoomId.GetFullCreationCodePath("${project_dir}");
                    // Inherited code opens read-only. The tab gets the layout id
                    // "text_editor_tab", which RoomChanged uses to find it.
                    m_creationCodeWindow.OpenDocumentTab(RoomId, null, fullCreationCodePath, -1, setasactivedocument: false, readonlyOverride: RoomId.inheritCode).LayoutID = new LayoutID("text_editor_tab");
                    RoomEditArea.UpdateBookmark(m_creationCodeWindow, null, RoomEditor_Room.RoomBookmark.ActiveWindow.ROOM_CREATION_CODE);
                    begininglayout = false;
                }
                else if (m_creationCodeWindow.Minimized || m_creationCodeWindow.Minimizing)
                {
                    begininglayout = !m_creationCodeWindow.Minimized && !m_creationCodeWindow.Minimizing;
                    m_creationCodeWindow.Minimize(false);
                }
                // Focus and centring wait until after the next layout, once the window has its
                // final rectangle.
                WindowManager.OnPostLayout.DoOnce(delegate
                {
                    IDEPackage.WindowManager.SetFocus(m_creationCodeWindow);
                    RoomEditArea.CentreOnWindow(m_creationCodeWindow);
                });
                if (_searchResult?.isDnd ?? false)
                {
                    // A window that was already visible, or one shown fullscreen, can be
                    // highlighted after the next layout. A new or restoring window waits for its
                    // restore event so the highlight lands on visible content.
                    if (begininglayout || m_creationCodeWindow.IsFullscreen())
                    {
                        WindowManager.OnPostLayout.DoOnce(delegate
                        {
                            Command.execute("highlight_dnd_search_result", _searchResult);
                        });
                    }
                    else
                    {
                        m_creationCodeWindow.OnRestoreWindow.DoOnce(delegate
                        {
                            Command.execute("highlight_dnd_search_result", _searchResult);
                        });
                    }
                }
                else
                {
                    // For text search results, the editor jumps to the matched line and character
                    // and then takes keyboard focus.
                    TextDocumentTabItem textDocumentTabItem = DocumentTabItem.FindDocumentTab(RoomId, eDocumentType.RoomCreationCode) as TextDocumentTabItem;
                    if (textDocumentTabItem != null)
                    {
                        if (_searchResult != null)
                        {
                            textDocumentTabItem.GetDocument().GotoPositionInEditor(_searchResult.matched, _searchResult.lineNum, _searchResult.charNum);
                        }
                        TextEditorPanel panel = textDocumentTabItem.TabPanel as TextEditorPanel;
                        IDEPackage.WindowManager.SetFocus(panel);
                    }
                }
            });
        }

        /// <summary>
        /// When code is inherited, the continuation runs at once. Otherwise the expected reference
        /// path is built from the room's directory and creation code path. If the stored file
        /// differs, the language selection dialog is shown. Its callback stores the path and the
        /// project's DnD setting before continuing. If the paths already match, the continuation
        /// runs directly.
        /// </summary>
        private void InitialiseRoomCreationCode(Action _continue)
        {
            if (RoomId.inheritCode)
            {
                _continue.Invoke();
            }
            else
            {
                string text = FileIO.ResourceReferencePath(FileIO.PathCombine(RoomId.GetDirectory(), RoomId.GetCreationCodePath()));
                if (RoomId.creationCodeFile != text)
                {
                    IDE.ScriptLangSelect.ShowDialog(delegate
                    {
                        RoomId.creationCodeFile = text;
                        RoomId.isDnd = ProjectInfo.isDnD;
                        _continue.Invoke();
                    }, null, RoomEditArea);
                }
                else
                {
                    _continue.Invoke();
                }
            }
        }

        private void CreateRoomCreationCodeChain()
        {
            // The overlay link is created once per module and placed in front of the zoom widget.
            // Layout is updated only if the edit area already has a non-zero width and height.
            if (m_creationCodeLink == null)
            {
                m_creationCodeLink = new RoomEditor_OverlayGadget("creation_code_link")
                {
                    ContentColour = Colour.NOALPHA_Black,
                    HandleMouseEvents = false
                };
                RoomEditArea.ZoomWidget.AddGadgetToParentBefore(m_creationCodeLink);
                if (RoomEditArea.RelativeContentRect.w != 0f && RoomEditArea.RelativeContentRect.h != 0f)
                {
                    RoomEditArea.UpdateLayout(_forceUpdate: false);
                }
            }
            // A new chain area is made on every call. Content from the previous chain, if any, is
            // moved into it so that existing content carries over.
            FloatingWorkspaceArea floatingWorkspaceArea = RoomEditArea.CreateEditAreaChain();
            floatingWorkspaceArea.StyleName = "room_editor_code_chain_area";
            floatingWorkspaceArea.Chain.StyleName = "room_editor_code_chain";
            m_creationCodeLink.AddPropertiesChain(floatingWorkspaceArea);
            if (m_creationCodeChain != null)
            {
                floatingWorkspaceArea.Content = m_creationCodeChain.Content;
            }
            m_creationCodeChain = floatingWorkspaceArea;
            // The field is cleared only if the destroyed chain is still the current one, so
            // destroying an older chain does not drop a newer one.
            m_creationCodeChain.OnDestroyed.DoEveryTime(delegate(GUIBase _destroy)
            {
                if (m_creationCodeChain == _destroy)
                {
                    m_creationCodeChain = null;
                }
            });
        }

        /// <summary>
        /// Requires m_creationCodeChain to be set, so this must run after
        /// CreateRoomCreationCodeChain.
        /// </summary>
        private void InitialiseRoomCreationCodeWindow(DocumentWindow _window)
        {
            m_creationCodeWindow = _window;
            m_creationCodeWindow.LocaliseTitle = "RoomProperties_CreationCode";
            // Clearing the field when closing begins makes the next open build a new window
            // instead of reusing a closing one.
            m_creationCodeWindow.OnCloseBegin.DoEveryTime(() => m_creationCodeWindow = null);
            IDEPackage.WindowManager.SetOwner(m_creationCodeWindow);
            m_creationCodeChain.Chain.AddChainRoot(m_creationCodeWindow, _move: false);
        }

        [PluginFunction("open_instance_code", "", "Open room instance creation code")]
        public void OpenRoomInstanceCreationCode(GMRInstance _instance, Result _searchResult)
        {
            // Destroyed instances do not get a code editor; loaded ones are active, placed ones created.
            if (RoomEditArea != null && _instance.State != ResourceState.Destroyed)
            {
                // With the newer panel enabled, the room as a whole is opened in the script editor
                // and the result is used for navigation there.
                if (SolbeTec.Plugins.CodeEditor2.GUI.TextEditorPanel.IsEnabled)
                {
                    Command.execute("open_script_editor", new List<ResourceBase> { RoomId }, _searchResult);
                }
                else
                {
                    RoomEditArea.OpenInstanceCreationCode(_instance, startActive: true, _script_mode: true, _searchResult);
                }
            }
        }

        /// <summary>
        /// Does nothing for a null instance or one without overridden properties. Only the first
        /// property whose variable name matches is opened, and if none match nothing opens.
        /// </summary>
        [PluginFunction("open_instance_variable", "", "Open room instance variable")]
        public void HighlightObjectProperty(GMRInstance _instance, string _variableName)
        {
            if (RoomEditArea != null)
            {
                ResourceList<GMOverriddenProperty> properties = _instance?.properties;
                if (properties != null)
                {
                    foreach (GMOverriddenProperty gmOverriddenProperty in properties)
                    {
                        if (gmOverriddenProperty.varName == _variableName)
                        {
                            RoomEditArea.OpenInstanceVariablesWindow(_instance, startActive: true, inReverse: true, gmOverriddenProperty.propertyId);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Entries that are not room items are skipped. Focus is requested only when exactly one
        /// controller was passed, so several property windows opening together do not compete for
        /// focus.
        /// </summary>
        [PluginFunction("open_item_properties", "", "Open room item properties")]
        public void OpenRoomItemProperties(List<ResourceBase> _controllers)
        {
            if (RoomEditArea != null)
            {
                foreach (ResourceBase controller in _controllers)
                {
                    GMRItem gmrItem = controller as GMRItem;
                    if (gmrItem != null)
                    {
                        RoomEditArea.OpenItemProperties(gmrItem, inReverse: true, setFocus: _controllers.Count == 1);
                    }
                }
            }
        }

        /// <summary>
        /// The context menu is built once, stored statically, and attached to the first edit label
        /// found in the new layout. If building failed, a later call tries again.
        /// </summary>
        [PluginFunction("create_layer_node_contents", "", "Create the gadgets to go inside a layer node", Role = "command")]
        public List<IGadget> CreateLayerNode(GMRLayer _layer)
        {
            List<IGadget> list = IDEPackage.WindowManager.CreateLayout("RoomEditor_LayerNode");
            if (ms_layerNodeMenu == null)
            {
                CreateLayerNodeMenu(IDEPackage.WindowManager);
            }
            if (ms_layerNodeMenu != null)
            {
                foreach (IGadget gadget in list)
                {
                    Label label = gadget.FindGadget<Label>("layer_editlabel");
                    if (label != null)
                    {
                        ms_layerNodeMenu.AttachToGadget(label);
                        break;
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Builds two shared menus. The layer node menu holds "add sub-layer" entries as well as
        /// root-level entries, and the layer panel menu holds root-level entries only. The local
        /// function sets up the root entries for whichever menu it is given. The effect layer
        /// entries follow the room effects feature flag, and the UI layer entry calls AddUILayer
        /// directly.
        /// </summary>
        public static void CreateLayerNodeMenu(IWindowInterface _windowManager)
        {
            void InitRootLayerMenu(GUIBase _menu)
            {
                InitAddLayerButton<GMRInstanceLayer>("add_root_instance", "Instances_", _menu, false, false, "Create Instance Layer", true);
                InitAddLayerButton<GMRBackgroundLayer>("add_root_background", "Backgrounds_", _menu, false, false, "Create Background Layer", true);
                InitAddLayerButton<GMRTileLayer>("add_root_tile", "Tiles_", _menu, false, false, "Create Tile Layer", true);
                InitAddLayerButton<GMRPathLayer>("add_root_path", "Path_", _menu, false, false, "Create Path Layer", true);
                InitAddLayerButton<GMRAssetLayer>("add_root_asset", "Assets_", _menu, false, false, "Create Asset Layer", true);
                InitAddLayerButton<GMREffectLayer>("add_root_effect", "Effect_", _menu, false, false, "Create Effect Layer", RoomEffectsManager.FeatureEnabled);
                InitAddLayerButton<GMRLayer>("add_root_folder", "Folder_", _menu, false, false, "Create Layer Folder", true);
                Button button = _menu.FindGadget<Button>("add_root_uilayer");
                if (button != null)
                {
                    button.HotkeyName = "Create UI Layer";
                    button.OnButtonClick.DoEveryTime(delegate
                    {
                        AddUILayer();
                    });
                }
            }

            List<IGadget> gadgets = _windowManager.CreateLayout("RoomEditor_LayerNodeContextMenu");
            // If the layout produces nothing, ms_layerNodeMenu is left as it was, so
            // CreateLayerNode can try again later.
            if (gadgets != null && gadgets.Count > 0)
            {
                ContextMenu menu = gadgets[0] as ContextMenu;
                ms_layerNodeMenu = menu;
                InitAddLayerButton<GMRInstanceLayer>("add_sub_instance", "Instances_", menu, true, false, null, true);
                InitAddLayerButton<GMRBackgroundLayer>("add_sub_background", "Backgrounds_", menu, true, false, null, true);
                InitAddLayerButton<GMRTileLayer>("add_sub_tile", "Tiles_", menu, true, false, null, true);
                InitAddLayerButton<GMRPathLayer>("add_sub_path", "Path_", menu, true, false, null, true);
                InitAddLayerButton<GMRAssetLayer>("add_sub_asset", "Assets_", menu, true, false, null, true);
                InitAddLayerButton<GMREffectLayer>("add_sub_effect", "Effect_", menu, true, false, null, RoomEffectsManager.FeatureEnabled);
                InitAddLayerButton<GMRLayer>("add_sub_folder", "Folder_", menu, true, false, null, true);
                InitRootLayerMenu(menu);
                InitDeleteLayerButton("delete_layer", menu);
                InitDuplicateLayerButton("duplicate_layer", menu);
                InitRenameLayerButton("rename_layer", menu);
                MenuEntry inheritSubLayers = menu.FindGadget<MenuEntry>("inherit_sub_layers");
                MenuEntry inheritVisibility = menu.FindGadget<MenuEntry>("inherit_visibility");
                if (inheritSubLayers != null && inheritSubLayers.CheckBox != null)
                {
                    inheritSubLayers.CheckBox.BindPropertyName = "inheritSubLayers";
                }
                if (inheritVisibility != null && inheritVisibility.CheckBox != null)
                {
                    inheritVisibility.CheckBox.BindPropertyName = "inheritVisibility";
                }
                // Each time the menu opens, it is bound to the layer it was opened on, so the
                // checkboxes bound by property name show that layer's values. Both inherit entries
                // are enabled only when the layer has an inherited layer.
                menu.OnActiveStateChange.DoEveryTime(delegate(bool _active)
                {
                    if (_active)
                    {
                        GMRLayer gMRLayer = RetrieveContextMenuActivatedLayer(menu);
                        if (gMRLayer != null)
                        {
                            menu.BindModelObject(gMRLayer);
                            if (inheritSubLayers != null)
                            {
                                inheritSubLayers.Active = gMRLayer.inheritedLayer != null;
                            }
                            if (inheritVisibility != null)
                            {
                                inheritVisibility.Active = gMRLayer.inheritedLayer != null;
                            }
                        }
                    }
                });
            }
            // The panel menu is built even if the node menu could not be created.
            gadgets = _windowManager.CreateLayout("RoomEditor_AddRootLayerContextMenu");
            ms_layerPanelMenu = gadgets.FirstOrDefault() as ContextMenu;
            InitRootLayerMenu(ms_layerPanelMenu);
        }

        /// <summary>
        /// Passes the selection to the edit area. A non-empty layer selection clears the UI folder
        /// tree selection. The first layer drives the properties panel, and the instance panel gets
        /// a source layer only when exactly one layer is selected. An empty selection while the UI
        /// folder is selected restores the UI layer chosen in the UI manager.
        /// </summary>
        [PluginFunction("layers_selected", "", "Respond to a layer being selected in the layer view", Role = "command")]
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
            LayerPropertiesResource = ((_layers != null && _layers.Count > 0) ? _layers[0] : null);
            RoomTools.OnLayersSelected(LayerPropertiesResource, _layers);
            GMRLayer sourcelayer = ((_layers.Count() == 1) ? _layers[0] : null);
            InstancePanel.SourceLayer = sourcelayer;
            if (!_layers.Any() && IsUIFolderSelected)
            {
                SelectedUILayer = RoomUIMan?.SelectedUILayer;
            }
        }

        /// <summary>
        /// additive is false, so the given items replace the current selection instead of adding to
        /// it.
        /// </summary>
        [PluginFunction("layer_contents_selected", "", "Respond to layer contents being selected in the layer properties view", Role = "command")]
        public void InstancesSelectedInView(List<ResourceBase> _selections)
        {
            if (RoomEditArea != null)
            {
                RoomEditArea.SelectItems(_selections, additive: false);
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
        /// Returns false when the focused gadget or its direct parent takes text input or shows a
        /// document, so key presses there reach the text instead of the room editor.
        /// </summary>
        private bool AllowShortcut
        {
            get
            {
                GUIBase activeGadget = IDEPackage.WindowManager.ActiveGadget;
                GUIBase parentGadget = activeGadget.parent;
                if (activeGadget is IInputGadget || activeGadget is IDocumentViewer || parentGadget is IInputGadget || parentGadget is IDocumentViewer)
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// <inheritdoc cref="IShortcutContext.TryExecuteShortcuts"/>
        /// </summary>
        /// <param name="shortcuts"></param>
        /// <param name="executedShortcut"></param>
        /// <returns></returns>
        public bool TryExecuteShortcuts(OrderedShortcutCollection shortcuts, out Shortcut executedShortcut)
        {
            // Each check ends early with false: no active module, inactive windows, a different
            // active module, no focused gadget, or focus outside a layer contents view, the room
            // view and this module's own gadgets. Tool shortcuts are tried before the module
            // collection, so the active tool wins when both use the same key combination.
            executedShortcut = null;
            if (ms_activeModule == null || !ms_windowsActive)
            {
                return false;
            }

            if (ms_activeModule != this)
            {
                return false;
            }

            GUIBase activeGadget = IDEPackage.WindowManager.ActiveGadget;
            if (activeGadget == null)
            {
                return false;
            }
            
            IProvideIDE module = activeGadget.FindOwnerModule();
            if (!(activeGadget is IRoomLayerContents || activeGadget is RoomEditor_Room || module == this))
            {
                return false;
            }
            
            if (HandleRoomToolShortcuts(out executedShortcut))
            {
                return true;
            }

            return HandleModuleShortcuts(shortcuts, out executedShortcut);
        }
        
        /// <summary>
        /// Returns false when there is no active tool or the tool has no shortcut collection.
        /// </summary>
        private bool HandleRoomToolShortcuts(out Shortcut executedShortcut)
        {    
            executedShortcut = null;
            if (RoomTools?.ActiveTool?.Shortcuts == null)
            {
                return false;
            }        
            return RoomTools.ActiveTool.Shortcuts.TryExecute(out executedShortcut);
        }
        
        /// <summary>
        /// A null collection gives false, with no shortcut executed.
        /// </summary>
        private bool HandleModuleShortcuts(OrderedShortcutCollection shortcuts, out Shortcut executedShortcut)
        {
            executedShortcut = null;
            if (shortcuts == null)
            {
                return false;
            }
            return shortcuts.TryExecute(out executedShortcut);
        }

        private OrderedShortcutCollection CreatePreExecuteShortcuts()
        {
            return null;
        }
    }
}
