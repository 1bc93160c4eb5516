/*
 * Connects the room editor to the IDE's command and shortcut system, and routes each command to
 * the active room edit area or to one of the shared layer and instance-creation windows. Those
 * windows are held in static fields (ms_layerWindow, ms_instanceCreationWindow) next to
 * ms_activeModule, so every module instance reads and replaces the same windows. Initialise reads
 * the IDE parameters and either sets up this module for a room, reuses a module that already has
 * that room open, or deactivates this one. Bookmarks flow the same way: they are restored here
 * when the room matches, otherwise handed to the module that owns the room or to a newly opened
 * tab.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Linq;
using SolbeTec.Inspector;
using SolbeTec.Utils;
using SolbeTec.GUI;
using SolbeTec.Resources;
using SolbeTec.GUI.Gadgets;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.GUI.Gadgets.Containers;
using SolbeTec.GUI.Gadgets.Documents;


namespace SolbeTec.Plugins.RoomEditor
{
    
    public partial class RoomEditorModule : IProvideIDE, IDisposable, IShortcutContext, IResourceEditor
    {
		#region IShortcutContext
        /// <summary>
        /// Builds this module's shortcut table; each tuple pairs a shortcut name with the action it
        /// triggers.
        /// </summary>
        private OrderedShortcutCollection CreatePostExecuteShortcuts()
        {
            // Shared by Delete and Backspace: layers are deleted only while the layer window, or a
            // dock item wrapping it, is the active window; otherwise the key does nothing here.
            void DeleteLayersAction()
            {
                GUIBase window = IDEPackage.WindowManager.ActiveWindow;
                if (window == ms_layerWindow || ((window as DockItem)?.SourceWindow == ms_layerWindow))
                {
                    // Acts on ms_activeModule's edit area rather than this instance's, so the
                    // deletion targets whichever module is currently active.
                    DeleteLayers(ms_activeModule.RoomEditArea.SelectedLayers);
                }
            }

			// Takes the zoom widget's shortcuts into this collection; with no edit area or zoom
			// widget an empty list is used, so the Concat below still works.
			IReadOnlyList<Shortcut> zoomShortcuts = RoomEditArea?.ZoomWidget?.TransferShortcutOwnership() 
				?? new List<Shortcut>();
            var shortcuts = new Shortcut[]
            {
				( "Open Instance Creation Order",   () => OpenInstanceCreationOrder() ),
				( "Open Layer View",				OpenLayerView ),
                ( "Cut",							CutSelection ),
                ( "Copy",							CopySelection ),
                ( "Paste",							PasteSelection ),
                ( "RoomEditor.MoveSelectionUp",		MoveSelectionUp ),
                ( "RoomEditor.MoveSelectionDown",	MoveSelectionDown ),
                ( "RoomEditor.MoveSelectionLeft",	MoveSelectionLeft ),
                ( "RoomEditor.MoveSelectionRight",	MoveSelectionRight ),
		        ( "Mirror As Individuals",			FlipSelectionX ),
		        ( "Mirror As Group",				FlipGroupSelectionX ),
		        ( "Flip As Individuals",			FlipSelectionY ),
		        ( "Flip As Group",					FlipGroupSelectionY ),
                ( "RoomEditor.Duplicate",			DuplicateSelectedLayer ),
		        ( "Toggle Snap to Grid",			ToggleGridSnap ),
		       	( "Toggle Smart Guide & Ruler",			SmartGuides_ToggleVisible ),
				( "Toggle Smart Guide Ruler Lock",		SmartGuides_ToggleRulerLock  ),
				( "Toggle Smart Guide Snapping",		SmartGuides_ToggleSnapping  ),
				( "Delete",						DeleteLayersAction ),
                ( "Backspace",						DeleteLayersAction ),
		        ( "Create Background Layer",		() => AddLayerToLayerWindow<GMRBackgroundLayer>( "Backgrounds_" ) ),
		        ( "Create Instance Layer",			() => AddLayerToLayerWindow<GMRInstanceLayer>( "Instances_" ) ),
		        ( "Create Tile Layer",				() => AddLayerToLayerWindow<GMRTileLayer>( "Tiles_" ) ),
		        ( "Create Path Layer",				() => AddLayerToLayerWindow<GMRPathLayer>( "Path_" ) ),
		        ( "Create Asset Layer",				() => AddLayerToLayerWindow<GMRAssetLayer>( "Assets_" ) ),
		        ( "Create Effect Layer",			() => AddLayerToLayerWindow<GMREffectLayer>( "Effect_" ) ),
                ( "Create Layer Folder",			() => AddLayerToLayerWindow<GMRLayer>( "Folder_" ) ),
                ( "Create UI Layer",                () => AddUILayer() ),
		        ( "Rename",							RenameSelectedLayer )
            };

            // The fixed entries come first and the zoom shortcuts follow them in the ordered
            // collection.
            return new OrderedShortcutCollection(shortcuts.Concat(zoomShortcuts).ToArray());
        }
		#endregion
		#region plugin functions
		/// <summary>
		/// Returns a window only when this call created it; if the window already existed it is
		/// focused and null is returned. With no active module nothing is created and null is
		/// returned.
		/// </summary>
		[global::CorePlugins.Attributes.PluginFunction( "open_instance_creation_order", "", "open the instance creation order",			"command")]
		public Window OpenInstanceCreationOrder()
		{
			Window win = null;
			if (ms_activeModule == null)
			{
				return win;
			}
			if (ms_instanceCreationWindow == null)
			{
				// The window is built for ms_activeModule, not for this instance.
				CreateInstanceCreationOrderWindow( ms_activeModule, true );
				win = ms_instanceCreationWindow;
			}
			// Deliberately a separate check rather than an else: it focuses both a window created
			// just above and one that already existed, and skips focusing if creation left the
			// field null.
			if (ms_instanceCreationWindow != null)
			{
				IDEPackage.WindowManager.SetFocus(ms_instanceCreationWindow, true, false, false);
			}

			return win;
		}

		/// <summary>
		/// Static overload for a given window interface and room. It creates the window if needed,
		/// then refreshes it for _room and re-enables it even when it already existed, so reopening
		/// for another room updates its contents.
		/// </summary>
		public static Window OpenInstanceCreationOrder(IWindowInterface _iwin, GMRoom _room)
		{
			Window win = null;
			if (ms_instanceCreationWindow == null)
			{
				win = CreateInstanceCreationOrderWindow(ms_activeModule, true, _iwin, _room);
			}
			if (ms_instanceCreationWindow != null)
			{
				_iwin.SetFocus(ms_instanceCreationWindow, true, false, false);
				UpdateInstanceCreationOrderWindow(ms_activeModule, _iwin, _room);
				ms_instanceCreationWindow.RequestDisabled = false;
			}
			return win;
		}
		
		/// <summary>
		/// The layer window is created on first use for the active module and then focused.
		/// </summary>
		[global::CorePlugins.Attributes.PluginFunction( "open_layer_view", "", "open the layer view",								"command")]
		public void OpenLayerView()
		{
			if (ms_layerWindow == null)
			{
				CreateLayersWindow( ms_activeModule, true );
			}
			if (ms_layerWindow != null)
			{
				IDEPackage.WindowManager.SetFocus(ms_layerWindow, true, false, false);
			}
		}
		
		/// <summary>
		/// Destroys both shared windows and nulls their fields so the create calls build fresh
		/// ones. Only the layer window is rebuilt here; the instance creation window is rebuilt
		/// when it is next opened.
		/// </summary>
		[global::CorePlugins.Attributes.PluginFunction( "reset_windows", "", "reset the window layouts",							"command")]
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
			// Opens an inspector for this room only when every open inspector is locked and none
			// shows this room. Example: a single locked inspector showing another room makes Any
			// false, so open_inspector runs; one unlocked inspector makes Any true and nothing
			// opens.
			if (!InspectorManager.OpenInspectors.Any( _kvp => !_kvp.Key.Locked || _kvp.Value == RoomId))
			{
				Command.execute( "open_inspector", new List<ResourceBase>{RoomId} );
			}
			// Rebuilt for ms_activeModule, then the room tools reset their own windows.
			CreateLayersWindow( ms_activeModule, true );
			RoomTools.ResetWindows();
		}

		/// <summary>
		/// Cut, copy and paste forward to the edit area and do nothing when there is none.
		/// </summary>
		[global::CorePlugins.Attributes.PluginFunction( "cut_selection", "", "cut selected items from layers",						"command")]
		public void CutSelection()
		{
			if (RoomEditArea != null)
			{
				RoomEditArea.CutSelection();
			}
		}

		[global::CorePlugins.Attributes.PluginFunction( "copy_selection", "", "copy selected items from layers",					"command")]
		public void CopySelection()
		{
			if (RoomEditArea != null)
			{
				RoomEditArea.CopySelection();
			}
		}

		[global::CorePlugins.Attributes.PluginFunction( "paste_selection", "", "paste selected items from layers",					"command")]
		public void PasteSelection()
		{
			if (RoomEditArea != null)
			{
				RoomEditArea.PasteSelection();
			}
		}
		
		/// <summary>
		/// MoveSelection takes an (x, y) step of one unit. y grows downward, so up passes -1 and
		/// down passes 1.
		/// </summary>
		[global::CorePlugins.Attributes.PluginFunction( "move_selection_left", "", "move selected items left",						"command")]
		public void MoveSelectionLeft()
		{
			if (RoomEditArea != null)
			{
				RoomEditArea.MoveSelection(-1, 0);
			}
		}
		
		[global::CorePlugins.Attributes.PluginFunction( "move_selection_right", "", "move selected items right",					"command")]
		public void MoveSelectionRight()
		{
			if (RoomEditArea != null)
			{
				RoomEditArea.MoveSelection(1, 0);
			}
		}

		[global::CorePlugins.Attributes.PluginFunction( "move_selection_up", "", "move selected items up",							"command")]
		public void MoveSelectionUp()
		{
			if (RoomEditArea != null)
			{
				RoomEditArea.MoveSelection(0, -1);
			}
		}

		[global::CorePlugins.Attributes.PluginFunction( "move_selection_down", "", "move selected items down",						"command")]
		public void MoveSelectionDown()
		{
			if (RoomEditArea != null)
			{
				RoomEditArea.MoveSelection(0, 1);
			}
		}

		/// <summary>
		/// Gated by AllowShortcut like the other flip commands. The first two arguments pick the
		/// horizontal or vertical axis, the third is true only in the group variants, and the
		/// string is passed along as a label.
		/// </summary>
		[global::CorePlugins.Attributes.PluginFunction( "flip_selection_x", "", "flip selected items horizontally",					"command")]
		public void FlipSelectionX()
		{
			if (!AllowShortcut)
			{
				return;
			}
			if (RoomEditArea != null)
			{
				RoomEditArea.FlipSelection( true, false, false, "flip selection x" );
			}
		}

		/// <summary>
		/// Same axis as FlipSelectionX, but the third argument is true, selecting the group flip.
		/// </summary>
		[global::CorePlugins.Attributes.PluginFunction( "flip_group_selection_x", "", "flip selected items horizontally",			"command")]
		public void FlipGroupSelectionX()
		{
			if (!AllowShortcut)
			{
				return;
			}
			if (RoomEditArea != null)
			{
				RoomEditArea.FlipSelection( true, false, true, "flip selection group x" );
			}
		}

		[global::CorePlugins.Attributes.PluginFunction( "flip_selection_y", "", "flip selected items vertically",					"command")]
		public void FlipSelectionY()
		{
			if (!AllowShortcut)
			{
				return;
			}
			if (RoomEditArea != null)
			{
				RoomEditArea.FlipSelection( false, true, false, "flip selection y" );
			}
		}

		/// <summary>
		/// Vertical group flip: axis flags as in FlipSelectionY with the group argument set to
		/// true.
		/// </summary>
		[global::CorePlugins.Attributes.PluginFunction( "flip_group_selection_y", "", "flip selected items vertically",				"command")]
		public void FlipGroupSelectionY()
		{
			if (!AllowShortcut)
			{
				return;
			}
			if (RoomEditArea != null)
			{
				RoomEditArea.FlipSelection( false, true, true, "flip selection group y" );
			}
		}

		/// <summary>
		/// With the layer window active, dispatches rename_selected_layer for this room; otherwise
		/// renames the room tab's title, or does nothing if there is no tab.
		/// </summary>
		[global::CorePlugins.Attributes.PluginFunction( "rename_layer", "", "rename the currently selected layer",					"command")]
		public void RenameSelectedLayer()
		{
			GUIBase window = IDEPackage.WindowManager.ActiveWindow;
			if (window == ms_layerWindow || ((window as DockItem)?.SourceWindow == ms_layerWindow))
			{
				Command.execute("rename_selected_layer", RoomId);
			}
			else
			{
				RoomTab?.EditTabTitle();
			}
		}

		/// <summary>
		/// Duplicates only when the layer window is active and exactly one node is selected whose
		/// Tag is a GMRLayer; with several or no nodes selected nothing happens.
		/// </summary>
		[global::CorePlugins.Attributes.PluginFunction( "room_editor_duplicate", "", "duplicate the currently selected layer",		"command")]
		public void DuplicateSelectedLayer()
		{
			GUIBase window = IDEPackage.WindowManager.ActiveWindow;
			if (window == ms_layerWindow || ((window as DockItem)?.SourceWindow == ms_layerWindow))
			{
				RoomEditor_LayerView layers = ms_layerWindow?.FindGadget<RoomEditor_LayerView>("layers_view", true);
				if (layers != null && layers.SelectedNodes.Count == 1)
				{
					GMRLayer layer = layers.SelectedNodes.First().Tag as GMRLayer;
					if (layer != null)
					{
						DuplicateLayer( RoomId, layer );
					}
				}
			}
		}
		
		/// <summary>
		/// Gated by AllowShortcut. Requires RoomEditArea to be set when called.
		/// </summary>
		[global::CorePlugins.Attributes.PluginFunction( "toggle_grid", "", "toggle grid overlay",									"command")]
		public void ToggleGrid()
		{
			if (!AllowShortcut)
			{
				return;
			}
			RoomEditArea.RoomGrid.DisplayGrid = !RoomEditArea.RoomGrid.DisplayGrid;
		}

		[global::CorePlugins.Attributes.PluginFunction( "room_area_zoom_in", "", "room area zoom in",								"command")]
		public void RoomEditAreaZoomIn()
		{
			if (RoomEditArea != null)
			{
				RoomEditArea.ZoomIn();
			}
		}

		[global::CorePlugins.Attributes.PluginFunction( "room_area_zoom_out", "", "room area zoom out",								"command")]
		public void RoomEditAreaZoomOut()
		{
			if (RoomEditArea != null)
			{
				RoomEditArea.ZoomOut();
			}
		}

		[global::CorePlugins.Attributes.PluginFunction( "room_area_zoom_reset", "", "room area zoom reset",							"command")]
		public void RoomEditAreaZoomReset()
		{
			if (RoomEditArea != null)
			{
				RoomEditArea.ZoomReset();
			}
		}
		
		
		/// <summary>
		/// Flips SnapToGrid with no AllowShortcut gate; requires RoomEditArea to be set.
		/// </summary>
		[global::CorePlugins.Attributes.PluginFunction( "toggle_grid_snap", "", "show grid settings",								"command")]
		public void ToggleGridSnap()
		{
			RoomEditArea.RoomGrid.SnapToGrid = !RoomEditArea.RoomGrid.SnapToGrid;
		}	
		
		/// <summary>
		/// Toggles the Smart Guide's visibility.
		/// </summary>
		[global::CorePlugins.Attributes.PluginFunction("seq_smartguide_toggle_vis", "", "toggle smart guide & ruler visibility", "command")]
		public void SmartGuides_ToggleVisible()
		{
			// The null-conditional chain makes this a no-op when there is no edit area or no smart
			// guides; the two methods below work the same way.
			RoomEditArea?.SmartGuides?.ToggleEnabled();
		}

		/// <summary>
		/// Toggles the Smart Guide's ruler lock.
		/// </summary>
		[global::CorePlugins.Attributes.PluginFunction("seq_smartguide_toggle_rulerlock", "", "toggle smart guide ruler lock", "command")]
		public void SmartGuides_ToggleRulerLock()
		{
			RoomEditArea?.SmartGuides?.ToggleRulerLock();
		}

		/// <summary>
		/// Toggles the Smart Guide's snapping.
		/// </summary>
		[global::CorePlugins.Attributes.PluginFunction("seq_smartguide_toggle_snapping", "", "toggle smart guide snapping", "command")]
		public void SmartGuides_ToggleSnapping()
		{
			RoomEditArea?.SmartGuides?.ToggleSnapping();
		}

		#endregion
		#region Initialisation		
		/// <summary>
		/// Stores the package and clears m_room, then picks a path from the type of Params[0]: an
		/// XmlNode layout, a room bookmark, or a list of resources. Missing, empty or unrecognised
		/// params deactivate the module.
		/// </summary>
		public void Initialise( ModulePackage _ide )
		{
            IDEPackage = _ide;
			m_room = null;
			// The delete-document command is registered only while initializedTE2Commands is
			// false, and the flag is then set so later calls skip it.
			if (!initializedTE2Commands)
			{
				Command.add( (Action<ResourceBase>)GMRoom_DeleteDocumentCommand, "g_gmroom_delete_document", "gmroom_delete_document", "", "function" );
				initializedTE2Commands = true;
			}

			if (_ide.Params == null || _ide.Params.Length == 0)
			{
				PluginManager.ResourceEditorManager.DeactivateModule( typeof(RoomEditorModule), this );
			}
			else
			{
				if (_ide.Params[0] is XmlNode)
				{
					// Load Project Workspace
					if (LoadProjectLayout( _ide.Params[0] as XmlNode ))
					{
						return;
					}
					PluginManager.ResourceEditorManager.DeactivateModule( typeof(RoomEditorModule), this );
				}
				else if (_ide.Params[0] is RoomEditor_Room.RoomBookmark)
				{
					// Get Bookmark
					GetBookmark( _ide.Params[0] as RoomEditor_Room.RoomBookmark );
				}
				else if (_ide.Params[0] is IReadOnlyList<ResourceBase>)
				{
					// Open From openSelected
					var resources = _ide.Params[0] as IReadOnlyList<ResourceBase>;
					var remainingRooms = new List<GMRoom>();
					foreach (ResourceBase resource in resources)
					{
						GMRoom room = resource as GMRoom;
						// A GMRoomUI resource is mapped to the active module's room, or else to
						// the project's first GMRoom.
						if (resource is GMRoomUI)
						{
							room = ActiveModule?.RoomId ?? (ProjectInfo.Current.GetResourcesByType<GMRoom>().FirstOrDefault() as GMRoom);
						}
						if (room != null)
						{
							KeyValuePair<RoomEditorModule, TabItem> oldRoomEditor;
							// A room that is already open reuses that module and its tab: the tab
							// is activated, its edit area is focused and its init params are
							// applied. This module is not used for that room.
							if (OpenRooms.TryGetValue(room, out oldRoomEditor))
							{
								// It's already open, just focus on that

								// Activate the correct tab first
								TabItem oldTab = oldRoomEditor.Value;
								RoomEditorModule oldModule = oldRoomEditor.Key;
								oldTab.TabControlGadget.ActivateTab(oldTab);

								// Then focus on the particular window
								oldModule.IDEPackage.WindowManager.SetFocus( oldModule.RoomEditArea, true, false, false);
								UpdateRoomWindows( oldModule );
								HideRoomWindows( false );
								HandleInitParams( oldRoomEditor.Key );
							}
							else
							{
								remainingRooms.Add( room );
							}
						}
					}
					// The first unopened room is shown in this module in a new desktop tab. The
					// others are sent through open_room_editor, so each gets its own module.
					// Example: unopened rooms A, B and C put A here and run the command twice, for
					// B and C.
					if (remainingRooms.Count > 0)
					{
						GMRoom room = remainingRooms[0];
						// Params[2] optionally names the current tab. Without it the desktop index
						// is -1.
						var currentTab = (IDEPackage.Params.Length > 2 ? IDEPackage.Params[2] as TabItem : null);
						int  currentDesktopIndex = (currentTab != null ? IDEPackage.WindowManager.FindContainingDesktop( currentTab ) : -1);
						var tab = IDEPackage.WindowManager.OpenDesktopTab( room.name, true, currentDesktopIndex );
						InitRoomEditor( tab, room, false );
						RoomId = room;
						IDEPackage.WindowManager.SetFocus( RoomEditArea, true, false, false);
						HandleInitParams( this );
						// Starts at 1 because index 0 was opened in this module above.
						for (int i=1; i<remainingRooms.Count; ++i)
						{
							// Need to re-open here in order to activate the new tab 
							Command.execute("open_room_editor", new List<GMRoom>{remainingRooms[i]}, null, currentTab);
						}
					}
					else
					{
						// Every listed room was already open or none could be resolved, so this
						// module has nothing to show.
						PluginManager.ResourceEditorManager.DeactivateModule( typeof(RoomEditorModule), this );
					}
				}
				else
				{
					PluginManager.ResourceEditorManager.DeactivateModule( typeof(RoomEditorModule), this );
				}
			}
		}

		/// <summary>
		/// Params are read from this module's IDEPackage, but commands target _module, which may be
		/// a different, already-open module.
		/// </summary>
		private void HandleInitParams( RoomEditorModule _module )
		{
			// A search result in Params[1] takes priority. An instance-variable hit opens that
			// variable; otherwise, when both line and char are set (not -1), it opens the
			// instance's creation code, or the room's if there is no instance.
			if (1 < IDEPackage.Params.Length && IDEPackage.Params[1] is SearchReplace.Result)
			{
				SearchReplace.Result searchResult = (IDEPackage.Params[1] as SearchReplace.Result);
				GMRInstance inst = searchResult.subresource as GMRInstance;
				if (searchResult.type == SearchReplace.ResultType.ROOM_INST_VAR)
				{
					Command.execute_object( RoomEditorModule.OpenInstanceVariable, _module, inst, searchResult.ObjectVariableName );
				}
				else if (searchResult.lineNum != -1 && searchResult.charNum != -1)
				{
					if (inst != null)
					{
						Command.execute_object( RoomEditorModule.OpenInstanceCreationCode, _module, inst, searchResult );
					}
					else
					{
						Command.execute_object( RoomEditorModule.OpenCreationCode, _module, searchResult );
					}
				}
			}
			else if (4 <= IDEPackage.Params.Length)
			{
				List<GMRItem> items = IDEPackage.Params[3] as List<GMRItem>;
				if (items != null && items.Any())
				{
					List<ResourceBase> resources = items.Select( _ritem => (ResourceBase)_ritem ).ToList();
					Command.execute_object( RoomEditorModule.OpenItemProperties, _module, resources );
				}
			}
		}
		#endregion
		#region GMRoom Document
		/// <summary>
		/// Acts only on a GMRInstance that has creation code; any other asset is ignored.
		/// </summary>
		public void GMRoom_DeleteDocumentCommand( ResourceBase asset )
		{
			GMRInstance instRes = asset as GMRInstance;
			if (instRes != null && instRes.hasCreationCode)
			{
				// The file deletion and the flag change are bracketed by
				// IgnoreResource/UnignoreResource on the project watcher for this asset.
				instRes.project.Watcher.IgnoreResource( asset );
				string path = instRes.GetFullCreationCodePath();
				if (FileIO.CheckFileExists( path ))
				{
					FileIO.DeleteFile( path );
				}
				instRes.hasCreationCode = false;
				instRes.project.Watcher.UnignoreResource( asset );
				FileIO.RequestProjectSave();
				// The change notification names a different property depending on whether the
				// owner is a room or a UI room; any other owner type gets no notification.
				ResourceBase owner = ((GMRItem)instRes).OwnerResource;
				if (owner is GMRoom)
				{
					owner.Throw_Change( "instanceCreationOrder", null, true );
				}
				else if (owner is GMRoomUI)
				{
					owner.Throw_Change( "allInstances", null, true );
				}
			}
		}

		public void GMRoom_DocumentContextMenu( ResourceBase asset, GUIBase focusParent )
		{
		}

		#endregion
		#region Bookmarks
		/// <summary>
		/// Delegates to the edit area, which must be set.
		/// </summary>
		[global::CorePlugins.Attributes.PluginFunction("set_bookmark", "", "Set a bookmark", "function")]
		public Bookmark SetBookmark()
		{
			return RoomEditArea.SetBookmark();
		}

		/// <summary>
		/// Three cases. If this module shows the bookmark's room, the edit area restores it. If
		/// another module has the room open, that module restores it and this one is deactivated.
		/// Otherwise a new tab is opened for the room in this module. Only the last two cases reach
		/// update_bookmark, because the first one returns early.
		/// </summary>
		public void GetBookmark( Utils.Bookmark _bookmark )
		{
			RoomEditor_Room.RoomBookmark bookmark = (_bookmark as RoomEditor_Room.RoomBookmark);
			if (bookmark == null)
			{
				return;
			}
			
			// If it's a tab for this room
			if (RoomId != null && RoomId == bookmark._roomId)
			{
				// Restore bookmark
				RoomEditArea.GetBookmark( bookmark );
				return;
			}

			// If we already have an open tab for this room
			KeyValuePair<RoomEditorModule, TabItem> openRoom;
			if (OpenRooms.TryGetValue(bookmark._roomId, out openRoom))
			{
				// Activate the tab and let that module set the bookmark
				openRoom.Value.TabControlGadget.ActivateTab(openRoom.Value);
				// The bookmark's owner is switched to the module that will restore it before the
				// call is handed over.
				bookmark._owner = openRoom.Key;
				openRoom.Key.GetBookmark( bookmark );
				PluginManager.ResourceEditorManager.DeactivateModule( GetType(), this );
			}
			else
			{
				// We need to open a new tab for this room
				GMRoom room = bookmark._roomId;
				if (room != null)
				{
					TabItem tab = IDEPackage.WindowManager.OpenDesktopTab( room.name, true, -1 );
					tab.TabControlGadget.ActivateTab(tab);
                    InitRoomEditor( tab, bookmark._roomId, false );
					RoomId = room;
                    bookmark._owner = this;
                    // After RoomId is set, this recursive call takes the first case and restores
                    // the bookmark in the new tab.
                    GetBookmark( bookmark );
				}
				else
				{
					// A bookmark with no room deactivates this module and skips update_bookmark.
					PluginManager.ResourceEditorManager.DeactivateModule( GetType(), this );
					return;
				}

			}			
			Command.execute( "update_bookmark", bookmark );

		}

        /// <summary>
        /// Returns null unless the creation code window exists and is the active window. Otherwise
        /// it records the floating workspace layout and the document position.
        /// </summary>
        public RoomEditor_Room.RoomBookmark.RoomCreationCodeGadget SetRoomCreationCodeGadgetBookmark()
        {
            RoomEditor_Room.RoomBookmark.RoomCreationCodeGadget bookmark = null;
            if (m_creationCodeWindow != null && IDEPackage.WindowManager.ActiveWindow == m_creationCodeWindow)
            {
                bookmark = new RoomEditor_Room.RoomBookmark.RoomCreationCodeGadget();
                bookmark._workspaceInfo = new User.UserPrefs.FloatingWorkspaceAreaInfo( m_creationCodeChain, "FloatingWorkspaceArea" );
                bookmark._creationCode = new DocumentBookmark( IDEPackage, m_creationCodeWindow, false );
            }
            return bookmark;
        }

        public void GetRoomCreationCodeGadgetBookmark( RoomEditor_Room.RoomBookmark.RoomCreationCodeGadget _bookmark )
        {
            if (_bookmark == null)
            {
                return;
            }

            // Opening the creation code first makes sure m_creationCodeWindow and
            // m_creationCodeChain exist before the layout and cursor are restored.
            OpenRoomCreationCode( null );
            m_creationCodeChain.RestoreFloatingWorkspaceAreaInfo( _bookmark._workspaceInfo );
            TextDocumentTabItem doc = m_creationCodeWindow.FindGadget<TextDocumentTabItem>( "text_editor_tab", true );
            if (doc != null)
            {
                int col = _bookmark._creationCode._column;
                int line = _bookmark._creationCode._line;
                // The cursor is moved only when both column and line are non-negative; focus still
                // goes to the tab panel whenever the text tab is found.
                if (col >= 0 && line >= 0)
                {
                    FendaRen.DocumentView yydocument = doc.GetDocument();
                    if (yydocument != null)
                    {
                        yydocument.SetCursorToPosition( col, line );
                    }
                }
                IDEPackage.WindowManager.SetFocus(doc.TabPanel, true, false, false);
            }
        }

		#endregion
	}
}
