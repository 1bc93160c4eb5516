/*
 * Part of the room editor module that builds its keyboard shortcut table, exposes the editor's
 * plugin commands, sets the module up from its open parameters and saves and restores bookmarks.
 * Most commands forward to RoomEditArea and do nothing when it is null, while window commands work
 * on the shared ms_layerWindow and ms_instanceCreationWindow fields, which are created on demand
 * and focused afterwards. Initialise looks at IDEPackage.Params[0] to decide whether to restore a
 * layout, reopen a bookmark or open rooms, and HandleInitParams then reads Params[1] and Params[3]
 * for a search result or context items. Any Initialise path that opens nothing ends by
 * deactivating the module, and GetBookmark does the same when its room is already open elsewhere
 * or is null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec;
using SolbeTec.Resources;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Containers;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Utils;
using SolbeTec.Plugins;
using SolbeTec.Inspector;
using SolbeTec.User;
using System.Xml;
using CorePlugins.Attributes;

namespace SolbeTec.Plugins.RoomEditor
{
    public partial class RoomEditorModule : IProvideIDE, IDisposable, IShortcutContext, IResourceEditor
    {
        /// <summary>
        /// Builds the shortcut table from name/action pairs and then appends the zoom widget's
        /// shortcuts; when RoomEditArea or its ZoomWidget is null, an empty list is appended
        /// instead. "Delete" and "Backspace" both map to DeleteLayersAction. The "Mirror As ..."
        /// entries map to the X flips and the "Flip As ..." entries map to the Y flips.
        /// </summary>
        private OrderedShortcutCollection CreatePostExecuteShortcuts()
        {
            return new OrderedShortcutCollection
			(
                new List<Shortcut>
                {
				    ("Open Instance Creation Order", () => OpenInstanceCreationOrder()),
                    ("Open Layer View", OpenLayerView),
                    ("Cut", CutSelection),
                    ("Copy", CopySelection),
                    ("Paste", PasteSelection),
                    ("RoomEditor.MoveSelectionUp", MoveSelectionUp),
                    ("RoomEditor.MoveSelectionDown", MoveSelectionDown),
                    ("RoomEditor.MoveSelectionLeft", MoveSelectionLeft),
                    ("RoomEditor.MoveSelectionRight", MoveSelectionRight),
                    ("Mirror As Individuals", FlipSelectionX),
                    ("Mirror As Group", FlipGroupSelectionX),
                    ("Flip As Individuals", FlipSelectionY),
                    ("Flip As Group", FlipGroupSelectionY),
                    ("RoomEditor.Duplicate", DuplicateSelectedLayer),
                    ("Toggle Snap to Grid", ToggleGridSnap),
                    ("Toggle Smart Guide & Ruler", SmartGuides_ToggleVisible),
                    ("Toggle Smart Guide Ruler Lock", SmartGuides_ToggleRulerLock),
                    ("Toggle Smart Guide Snapping", SmartGuides_ToggleSnapping),
                    ("Delete", DeleteLayersAction),
                    ("Backspace", DeleteLayersAction),
                    ("Create Background Layer", () => kc<GMRBackgroundLayer>("Backgrounds_")),
                    ("Create Instance Layer", () => kc<GMRInstanceLayer>("Instances_")),
                    ("Create Tile Layer", () => kc<GMRTileLayer>("Tiles_")),
                    ("Create Path Layer", () => kc<GMRPathLayer>("Path_")),
                    ("Create Asset Layer", () => kc<GMRAssetLayer>("Assets_")),
                    ("Create Effect Layer", () => kc<GMREffectLayer>("Effect_")),
                    ("Create Layer Folder", () => kc<GMRLayer>("Folder_")),
                    ("Create UI Layer", () => AddUILayer()),
                    ("Rename", RenameSelectedLayer),
                }.Concat(RoomEditArea?.ZoomWidget?.TransferShortcutOwnership() ?? new List<Shortcut>()).ToArray()
            );

            // Deletes layers only while the layer window has focus, either directly or through a
            // DockItem whose SourceWindow is that window. It deletes the selected layers of
            // ms_activeModule's edit area, not necessarily this module's.
            void DeleteLayersAction()
            {
                //based on check in RoomEditor.cs
                var activeWindow = IDEPackage.WindowManager.ActiveWindow;
                if(ReferenceEquals(activeWindow, ms_layerWindow) || 
                   activeWindow is DockItem dockItem && ReferenceEquals(dockItem.SourceWindow, ms_layerWindow))
                {
                    DeleteLayers(ms_activeModule.RoomEditArea.SelectedLayers);
                }
            }
        }

        #region Commands
        #region Edit commands
        [PluginFunction("open_instance_creation_order", "", "open the instance creation order", "command")]
        public Window OpenInstanceCreationOrder()
        {
            Window rw = null;
            if (ActiveModule == null)
            {
                return rw;
            }
            if (ms_instanceCreationWindow == null)
            {
                CreateInstanceCreationOrderWindow(ActiveModule, true, null, null);
                rw = ms_instanceCreationWindow;
            }
            if (ms_instanceCreationWindow != null)
            {
                IDEPackage.WindowManager.SetFocus(ms_instanceCreationWindow);
            }
            return rw;
        }

        /// <summary>
        /// Static variant that builds the window for the given window interface and room. Whether
        /// the window is new or already existed, it focuses it through _iwin, refreshes its
        /// contents for _room and clears RequestDisabled. Like the instance overload, it returns
        /// the window only when it was created here.
        /// </summary>
        public static Window OpenInstanceCreationOrder(IWindowInterface _iwin, GMRoom _room)
        {
            Window rw = null;
            if (ms_instanceCreationWindow == null)
            {
                rw = CreateInstanceCreationOrderWindow(ActiveModule, true, _iwin, _room);
            }
            if (ms_instanceCreationWindow != null)
            {
                _iwin.SetFocus(ms_instanceCreationWindow);
                UpdateInstanceCreationOrderWindow(ActiveModule, _iwin, _room);
                ms_instanceCreationWindow.RequestDisabled = false;
            }
            return rw;
        }

        [PluginFunction("open_layer_view", "", "open the layer view", "command")]
        public void OpenLayerView()
        {
            if (ms_layerWindow == null)
            {
                CreateLayersWindow(ActiveModule, true);
            }
            if (ms_layerWindow != null)
            {
                IDEPackage.WindowManager.SetFocus(ms_layerWindow);
            }
        }

        [PluginFunction("reset_windows", "", "reset the window layouts", "command")]
        public void ResetWindows()
        {
            if (ms_layerWindow != null)
            {
                ms_layerWindow.Destroy();
                ms_layerWindow = null;
            }
            if (ms_instanceCreationWindow != null)
            {
                ms_instanceCreationWindow.Destroy();
                ms_instanceCreationWindow = null;
            }
            // An inspector is opened for this room only when every open inspector is locked and
            // none of them shows RoomId; a single unlocked inspector is enough to skip it.
            if (!InspectorManager.OpenInspectors.Any(_kvp => !_kvp.Key.Locked || _kvp.Value == RoomId))
            {
                Command.execute("open_inspector", new List<ResourceBase>() { RoomId });
            }
            CreateLayersWindow(ActiveModule, true);
            RoomTools.ResetWindows();
        }

        [PluginFunction("cut_selection", "", "cut selected items from layers", "command")]
        public void CutSelection()
        {
            if (RoomEditArea != null)
            {
                RoomEditArea.CutSelection();
            }
        }

        [PluginFunction("copy_selection", "", "copy selected items from layers", "command")]
        public void CopySelection()
        {
            if (RoomEditArea != null)
            {
                RoomEditArea.CopySelection(true);
            }
        }

        /// <summary>
        /// Like the other edit commands, this forwards to RoomEditArea and does nothing while the
        /// module has no edit area.
        /// </summary>
        [PluginFunction("paste_selection", "", "paste selected items from layers", "command")]
        public void PasteSelection()
        {
            if (RoomEditArea != null)
            {
                RoomEditArea.PasteSelection(null, -1);
            }
        }

        /// <summary>
        /// Each move command shifts the selection by 1.0 on a single axis. Up passes -1 on y and
        /// down passes +1, so y grows downward in the edit area.
        /// </summary>
        [PluginFunction("move_selection_left", "", "move selected items left", "command")]
        public void MoveSelectionLeft()
        {
            if (RoomEditArea != null)
            {
                RoomEditArea.MoveSelection(-1.0f, 0.0f);
            }
        }

        [PluginFunction("move_selection_right", "", "move selected items right", "command")]
        public void MoveSelectionRight()
        {
            if (RoomEditArea != null)
            {
                RoomEditArea.MoveSelection(1.0f, 0.0f);
            }
        }

        [PluginFunction("move_selection_up", "", "move selected items up", "command")]
        public void MoveSelectionUp()
        {
            if (RoomEditArea != null)
            {
                RoomEditArea.MoveSelection(0.0f, -1.0f);
            }
        }

        [PluginFunction("move_selection_down", "", "move selected items down", "command")]
        public void MoveSelectionDown()
        {
            if (RoomEditArea != null)
            {
                RoomEditArea.MoveSelection(0.0f, 1.0f);
            }
        }

        /// <summary>
        /// The flip commands return early while AllowShortcut is false. The third FlipSelection
        /// argument is true only in the group variants, and each variant passes its own label
        /// string.
        /// </summary>
        [PluginFunction("flip_selection_x", "", "flip selected items horizontally", "command")]
        public void FlipSelectionX()
        {
            if (!AllowShortcut) 
            { 
                return; 
            }
            if (RoomEditArea != null)
            {
                RoomEditArea.FlipSelection(true, false, false, "flip selection x");
            }
        }

        [PluginFunction("flip_group_selection_x", "", "flip selected items horizontally", "command")]
        public void FlipGroupSelectionX()
        {
            if (!AllowShortcut)
            {
                return;
            }
            if (RoomEditArea != null)
            {
                RoomEditArea.FlipSelection(true, false, true, "flip selection group x");
            }
        }

        [PluginFunction("flip_selection_y", "", "flip selected items vertically", "command")]
        public void FlipSelectionY()
        {
            if (!AllowShortcut) 
            { 
                return; 
            }
            if (RoomEditArea != null)
            {
                RoomEditArea.FlipSelection(false, true, false, "flip selection y");
            }
        }

        [PluginFunction("flip_group_selection_y", "", "flip selected items vertically", "command")]
        public void FlipGroupSelectionY()
        {
            if (!AllowShortcut) 
            { 
                return; 
            }
            if (RoomEditArea != null)
            {
                RoomEditArea.FlipSelection(false, true, true, "flip selection group y");
            }
        }

        [PluginFunction("rename_layer", "", "rename the currently selected layer", "command")]
        public void RenameSelectedLayer()
        {
            var activeWindow = IDEPackage.WindowManager.ActiveWindow;
            if (ReferenceEquals(activeWindow, ms_layerWindow) || 
                activeWindow is DockItem dockItem && ReferenceEquals(dockItem.SourceWindow, ms_layerWindow))
            {
                Command.execute("rename_selected_layer", RoomId);
            }
            else if (RoomTab != null)
            {
                RoomTab.EditTabTitle();
            }

        }

        [PluginFunction("room_editor_duplicate", "", "duplicate the currently selected layer", "command")]
        public void DuplicateSelectedLayer()
        {
            //Making sure `RoomEditor.Duplicate` is called from the layers window
            //Based on check in RoomEditor.cs
            var activeWindow = IDEPackage.WindowManager.ActiveWindow;
            if (ReferenceEquals(activeWindow, ms_layerWindow) || 
                activeWindow is DockItem dockItem && ReferenceEquals(dockItem.SourceWindow, ms_layerWindow))
            {
                //also checks that only one layer is selected
                var leftGadget = ms_layerWindow?.FindGadget<RoomEditor_LayerView>("layers_view");
                if (leftGadget != null && leftGadget.SelectedNodes.Count == 1 && leftGadget.SelectedNodes.First().Tag is GMRLayer layer)
                {
                    DuplicateLayer(RoomId, layer);
                }
            }
        }



        #endregion

        #region UI/Misc
        [PluginFunction("toggle_grid", "", "toggle grid overlay", "command")]
        public void ToggleGrid()
        {
            if (!AllowShortcut)
            {
                return;
            }
            RoomEditArea.RoomGrid.DisplayGrid = !RoomEditArea.RoomGrid.DisplayGrid;
        }

        [PluginFunction("room_area_zoom_in", "", "room area zoom in", "command")]
        public void RoomEditAreaZoomIn()
        {
            if (RoomEditArea != null)
                RoomEditArea.ZoomIn();
        }

        [PluginFunction("room_area_zoom_out", "", "room area zoom out", "command")]
        public void RoomEditAreaZoomOut()
        {
            if (RoomEditArea != null)
                RoomEditArea.ZoomOut();
        }

        [PluginFunction("room_area_zoom_reset", "", "room area zoom reset", "command")]
        public void RoomEditAreaZoomReset()
        {
            if (RoomEditArea != null)
                RoomEditArea.ZoomReset();
        }

        /// <summary>
        /// Unlike ToggleGrid, this has no AllowShortcut gate, so it flips SnapToGrid whenever it is
        /// invoked.
        /// </summary>
        [PluginFunction("toggle_grid_snap", "", "show grid settings", "command")]
        public void ToggleGridSnap()
        {
            RoomEditArea.RoomGrid.SnapToGrid = !RoomEditArea.RoomGrid.SnapToGrid;
        }

        #endregion

        #region Seq Creation Extensions

        /// <summary>
        /// The null-conditional chain makes each smart guide toggle a no-op when there is no edit
        /// area or no SmartGuides.
        /// </summary>
        [PluginFunction("seq_smartguide_toggle_vis", "", "toggle smart guide & ruler visibility", "command")]
        public void SmartGuides_ToggleVisible()
        {
            RoomEditArea?.SmartGuides?.ToggleEnabled();
        }

        [PluginFunction("seq_smartguide_toggle_rulerlock", "", "toggle smart guide ruler lock", "command")]
        public void SmartGuides_ToggleRulerLock()
        {
            RoomEditArea?.SmartGuides?.ToggleRulerLock();
        }

        [PluginFunction("seq_smartguide_toggle_snapping", "", "toggle smart guide snapping", "command")]
        public void SmartGuides_ToggleSnapping()
        {
            RoomEditArea?.SmartGuides?.ToggleSnapping();
        }

        #endregion
        #endregion

        #region IProvideIDE Members

        /// <summary>
        /// IDEPackage must be set first, because every later step, including HandleInitParams and
        /// the final deactivation, goes through it or its Params.
        /// </summary>
        public void Initialise(ModulePackage _ide)
        {
            IDEPackage = _ide;
            m_room = null;

            // The flag limits registration of the delete-document command to the first Initialise
            // call that finds the flag unset.
            if (!initializedTE2Commands)
            {
                Command.add((Action<ResourceBase>)GMRoom_DeleteDocumentCommand, "g_gmroom_delete_document", "gmroom_delete_document", "", "function");
                initializedTE2Commands = true;
            }

            if (_ide.Params != null && _ide.Params.Length > 0)
            {
                if (_ide.Params[0] is XmlNode layoutNode)
                {
                    // A layout that fails to load does not return here, so control falls through
                    // to the deactivation at the end of the method.
                    if (LoadProjectLayout(layoutNode))
                    {
                        return;
                    }
                }
                else if (_ide.Params[0] is RoomEditor_Room.RoomBookmark rb)
                {
                    //re-opening from bookmark
                    GetBookmark(rb);
                    return;
                }
                else if (_ide.Params[0] is IReadOnlyList<ResourceBase> list)
                {
                    var toOpenRooms = new List<GMRoom>();
                    foreach (var @object in list)
                    {
                        GMRoom room = @object as GMRoom;
                        // A GMRoomUI entry is redirected to the active module's room, or to the
                        // first room in the project when no module is active; entries that end up
                        // null are skipped.
                        if (@object is GMRoomUI)
                        {
                            room = ActiveModule?.RoomId ?? (ProjectInfo.Current.GetResourcesByType<GMRoom>().FirstOrDefault() as GMRoom);
                        }

                        if (room == null)
                        {
                            continue;
                        }
                        // A room that is already open is not reopened. Its owning module's tab is
                        // activated and focused, its room windows are updated and shown, and the
                        // search or context parameters are applied to that owner.
                        if (OpenRooms.TryGetValue(room, out var kvp))
                        {
                            //if this room is already open, focus the existing tab
                            var tab = kvp.Value;
                            var owner = kvp.Key;
                            tab.TabControlGadget.ActivateTab(tab);
                            owner.IDEPackage.WindowManager.SetFocus(owner.RoomEditArea);
                            UpdateRoomWindows(owner);
                            HideRoomWindows(false);
                            HandleInitParams(kvp.Key);
                            continue;
                        }
                        toOpenRooms.Add(room);
                    }

                    // Only the first room still to be opened is shown in this module, in a desktop
                    // tab on the desktop that holds the TabItem passed in Params[2], or with
                    // desktop id -1 when there is none. For example, with rooms [A, B, C] all
                    // closed, A opens here, and B and C are each sent through open_room_editor
                    // with the same tab, so each gets its own module on that desktop.
                    if (toOpenRooms.Count > 0)
                    {
                        //if any rooms to open, opens any to the same desktop dock as the prior room, creates a new dock if told prior doesn't exist
                        var room = toOpenRooms[0];
                        var tab = IDEPackage.Params.Length > 2 ? IDEPackage.Params[2] as TabItem : null;
                        var desktopID = tab != default(TabItem) ? IDEPackage.WindowManager.FindContainingDesktop(tab) : -1;
                        InitRoomEditor(IDEPackage.WindowManager.OpenDesktopTab(room.name, true, desktopID), room, false);
                        RoomId = room;
                        IDEPackage.WindowManager.SetFocus(RoomEditArea);
                        HandleInitParams(this);
                        for (int i = 1; i < toOpenRooms.Count; i++)
                        {
                            Command.execute("open_room_editor", new List<GMRoom>() { toOpenRooms[i] }, null, tab);
                        }
                        return;
                    }
                }
            }

            // Reached when the parameters are empty or unrecognised, when a layout fails to load,
            // or when every listed room was already open or null.
            PluginManager.ResourceEditorManager.DeactivateModule(typeof(RoomEditorModule), this);
        }

        /// <summary>
        /// Reads the parameters from this module's IDEPackage but applies them to _module, which
        /// may be a different module that already owns the room. A SearchReplace.Result in
        /// Params[1] takes priority over the context items in Params[3].
        /// </summary>
        private void HandleInitParams(RoomEditorModule _module)
        {
            if (IDEPackage.Params.Length > 1 && IDEPackage.Params[1] is SearchReplace.Result result)
            {
                var instance = result.subresource as GMRInstance;
                // A variable result opens the instance variable. Otherwise a result with both line
                // and character set (not -1) opens the instance's creation code when the
                // subresource is a GMRInstance, or the room's creation code when it is not.
                if (result.type == SearchReplace.ResultType.Variable)
                {
                    Command.execute_object(OpenInstanceVariable, _module, instance, result.ObjectVariableName);
                }
                else if (result.lineNum != -1 && result.charNum != -1)
                {
                    if (instance != null)
                    {
                        Command.execute_object(OpenInstanceCreationCode, _module, instance, result);
                    }
                    else
                    {
                        Command.execute_object(OpenCreationCode, _module, result);
                    }
                }
            }
            else
            {
                const int contextItemParamIndex = 3;
                // The check 4 <= Length guards index 3; a missing list, a list of another type or
                // an empty list opens nothing.
                List<GMRItem> ctxGMRItem = 4 <= IDEPackage.Params.Length ? IDEPackage.Params[contextItemParamIndex] as List<GMRItem> : null;
                if (ctxGMRItem != null && ctxGMRItem.Any())
                {
                    var items = ctxGMRItem.Select(_ritem => (ResourceBase)_ritem).ToList();
                    Command.execute_object(OpenItemProperties, _module, items);
                }
            }
        }

        /// <summary>
        /// Acts only on instances whose hasCreationCode is true. It removes the creation code file
        /// if it exists, clears the flag and requests a project save. The project watcher ignores
        /// the asset while the file is deleted and the flag changes.
        /// </summary>
        public void GMRoom_DeleteDocumentCommand(ResourceBase asset)
        {
            // this is actually about deleting the creation code of a given object instance
            if (asset is GMRInstance instance && instance.hasCreationCode)
            {
                asset.project.Watcher.IgnoreResource(asset);
                string creationCodePath = instance.CreationCodePath;
                if (FileIO.CheckFileExists(creationCodePath))
                {
                    FileIO.DeleteFile(creationCodePath);
                }
                instance.hasCreationCode = false;
                asset.project.Watcher.UnignoreResource(asset);
                FileIO.RequestProjectSave();

                // The change notice depends on the owner's type: a GMRoom gets
                // "instanceCreationOrder", a GMRoomUI gets "allInstances", and any other owner
                // gets no notice.
                ResourceBase owner = ((GMRItem)instance).OwnerResource;
                if (owner is GMRoom)
                {
                    owner.Throw_Change("instanceCreationOrder", null, true);
                }
                else if (owner is GMRoomUI)
                {
                    owner.Throw_Change("allInstances", null, true);
                }
            }
        }

        /// <summary>
        /// Adds nothing to the menu; both arguments are ignored.
        /// </summary>
        public void GMRoom_DocumentContextMenu(ResourceBase asset, GUIBase focusParent)
        {
        }
        #endregion

        #region IBookmarkable Members

        [PluginFunction("set_bookmark", "", "Set a bookmark", "function")]
        public Bookmark SetBookmark() => RoomEditArea.SetBookmark();

        /// <summary>
        /// Handles three cases: the bookmark's room is this module's room, it is open in another
        /// module, or it is not open. Bookmarks that are not a RoomBookmark are ignored, and a
        /// bookmark with a null room deactivates this module without sending "update_bookmark".
        /// </summary>
        public void GetBookmark(Bookmark _bookmark)
        {
            if (!(_bookmark is RoomEditor_Room.RoomBookmark bm)) { return; }
            if (RoomId != null && RoomId == bm._roomId)
            {
                RoomEditArea.GetBookmark(bm);
            }
            else if (OpenRooms.TryGetValue(bm._roomId, out var kvp))
            {
                //focus to open tab
                kvp.Value.TabControlGadget.ActivateTab(kvp.Value);
                // The bookmark is handed to the module that already shows the room, and this
                // module, which is no longer needed, is deactivated.
                bm._owner = kvp.Key;
                kvp.Key.GetBookmark(bm);
                PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
            }
            else
            {
                var room = bm._roomId;
                if (room != null)
                {
                    var tabItem = IDEPackage.WindowManager.OpenDesktopTab(room.name, true);
                    tabItem.TabControlGadget.ActivateTab(tabItem);
                    InitRoomEditor(tabItem, bm._roomId, false);
                    RoomId = room;
                    bm._owner = this;
                    // Because RoomId was set to the bookmark's room just above, this recursive
                    // call takes the first branch and restores the view through the new edit area.
                    GetBookmark(bm);
                }
                else
                {
                    PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
                    return;
                }
            }
            Command.execute("update_bookmark", bm);
        }

        /// <summary>
        /// Returns null unless the room creation code window exists and is the active window.
        /// Otherwise it captures the floating workspace area layout of m_creationCodeChain together
        /// with a document bookmark for the window.
        /// </summary>
        public RoomEditor_Room.RoomBookmark.RoomCreationCodeGadget SetRoomCreationCodeGadgetBookmark()
        {
            RoomEditor_Room.RoomBookmark.RoomCreationCodeGadget ccb = null;
            if (m_creationCodeWindow != null && IDEPackage.WindowManager.ActiveWindow == m_creationCodeWindow)
            {
                ccb = new RoomEditor_Room.RoomBookmark.RoomCreationCodeGadget
                {
                    _workspaceInfo = new UserPrefs.FloatingWorkspaceAreaInfo(m_creationCodeChain, "FloatingWorkspaceArea"),
                    _creationCode = new DocumentBookmark(IDEPackage, m_creationCodeWindow, false)
                };
            }
            return ccb;
        }

        /// <summary>
        /// A null bookmark is a no-op. The creation code is opened first because the next lines use
        /// m_creationCodeChain and m_creationCodeWindow, and the saved floating workspace layout is
        /// then restored.
        /// </summary>
        public void GetRoomCreationCodeGadgetBookmark(RoomEditor_Room.RoomBookmark.RoomCreationCodeGadget _bookmark)
        {
            if (_bookmark == null) { return; }
            OpenRoomCreationCode(null);
            m_creationCodeChain.RestoreFloatingWorkspaceAreaInfo(_bookmark._workspaceInfo);

            if (m_creationCodeWindow.FindGadget<TextDocumentTabItem>("text_editor_tab") is TextDocumentTabItem tdti)
            {
                int col = _bookmark._creationCode._column;
                int line = _bookmark._creationCode._line;
                if (col >= 0 && line >= 0)
                {
                    FendaRen.DocumentView view = tdti.GetDocument();
                    if (view != null)
                    {
                        view.SetCursorToPosition(col, line);
                    }
                }
                IDEPackage.WindowManager.SetFocus(tdti.TabPanel);
            }
        }
        #endregion
    }
}
