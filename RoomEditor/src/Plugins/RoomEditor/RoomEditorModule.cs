/*
 * Editor module for a single GMRoom. It subscribes to the room's change, delete and refresh events
 * and binds the room to its edit area and grid. The layers and instance-creation-order windows are
 * static and shared by every editor; the focus handler points them at whichever editor, tracked in
 * ms_activeModule, the user is working in. Static helpers find an editor through OpenRooms, which
 * is keyed by room. Layout is saved as a Room XML element, and loading it waits until the IDE and
 * the inspectors have restored. Assigning RoomId is the central step: it moves the event
 * subscriptions, rebinds the views, relabels the tab and selects the first layer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;

using CorePlugins.Attributes;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Resources;
using SolbeTec.User.UserPrefs;
using SolbeTec.Plugins.RoomEditor.Tools;
using SolbeTec.GUI.Gadgets.Containers;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.Inspector;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using System.Linq;

using DocumentWindow = SolbeTec.GUI.Gadgets.Documents2.DocumentWindow;
namespace SolbeTec.Plugins.RoomEditor
{
	[global::CorePlugins.Attributes.Module("Room Editor", "The Room editor")]
	public partial class RoomEditorModule : IProvideIDE, IDisposable, SolbeTec.KeyboardShortcuts.IShortcutContext, SolbeTec.Plugins.IResourceEditor
	{
		#region Command Context Constants

		////////////////////////////////////////////////////////////////////////////////

		/// <summary>
		///   Command context constants. Use these rather than scattering bare constants
		///   throughout the code.
		/// </summary>
		public const String CloseEditor = "close_room_editor";
		public const String OpenCreationCode = "open_creation_code";
		public const String OpenInstanceCreationCode = "open_instance_code";
		public const String OpenInstanceVariable = "open_instance_variable";
		public const String OpenItemProperties = "open_item_properties";
		public const String LayerContentsSelected = "layer_contents_selected";
		public const String SelectContents = "select_contents";
		public const String DeleteSelectedContents = "delete_selected_contents";
		/// <summary>
		/// OpenLayerProperties below is bound to this command through its PluginFunction attribute,
		/// so changing the string changes the command name that callers must execute.
		/// </summary>
		public const String OpenLayerPropertiesWindow = "open_layer_properties";
		public const String OpenInstanceCreationOrderWindow = "open_instance_creation_order";

		#endregion

		#region Member Variables

		////////////////////////////////////////////////////////////////////////////////

		// Tabbed area for the resource
		private TabItem m_roomTab;

		/// <summary>
		/// Shared by every editor instance. The RoomId setter, SaveProjectLayout and UpdateRoomName
		/// compare it with this, so that only the current editor updates or saves the shared
		/// windows.
		/// </summary>
		private static RoomEditorModule ms_activeModule;
		private static bool ms_windowsActive;

		/// <summary>
		///   Windows
		/// </summary>
		internal static Window ms_layerWindow;
		/// <summary>
		/// Created lazily in InitialiseWindows, and only when still null, so every editor reuses
		/// one instance of each.
		/// </summary>
		private static Window ms_instanceCreationWindow;
		private static GUIBase ms_instanceCreationUIButtons;

		private static List<GUIBase> ms_pendingDraggedGadgets = new List<GUIBase>();

		private RoomEditor_OverlayGadget m_creationCodeLink;

		private FloatingWorkspaceArea m_creationCodeChain;
		private DocumentWindow m_creationCodeWindow;

		private DateTime m_playanimation_starttime;

		private ConfirmDialog m_actionconfirmdialog;

		// the attached room resource
		private GMRoom m_room;

		// layer to bind to inspector
		private GMRLayer m_layerPropertiesResource;

		// Selected UI layer; we need this to pass to the canvas, which lives outside this class hierarchy
		private GMRUILayer mSelectedUILayer;

		private PlaySequenceButtonObserver m_playSequenceButtonObserver;
		private RoomEditor_InstancePanel InstancePanel;

		private SnappableWidgetContainer m_snappableContainer;

		private RoomUIMan mRoomUIMan;

		private bool m_bUIFolderSelected;
		internal static GUIBase ms_uiFolderPanel;

		private static TreeView ms_uiFolderTree;
		internal static RoomEditor_LayerVisibilityCheckbox ms_layerWinGlobalVisCheck;
		internal static RoomEditor_LayerLockedCheckbox ms_layerWinGlobalLockCheck;

		private bool disposed;

		public static RoomEditorSettings RoomEditorSettings { get; private set; }
		/// <summary>
		/// The change event fires only when the value actually differs, so assigning the current
		/// value again notifies no one.
		/// </summary>
		internal static bool ShowAssetNamesFirst
		{
			get => msShowAssetNamesFirst;
			set
			{
				if (value != msShowAssetNamesFirst)
				{
					msShowAssetNamesFirst = value;
					OnShowAssetNamesFirstChanged.Throw(msShowAssetNamesFirst);
				}
			}
		}

		private OrderedShortcutCollection PreExecuteShortcuts { get; set; }
		private OrderedShortcutCollection PostExecuteShortcuts { get; set; }

		#endregion //Member variables

		#region Properties

		/// <summary>
		/// Does nothing when the room has no open editor or when its entry holds no module.
		/// </summary>
		public static void SetSelectedItems(GMRoom _room, List<ResourceBase> _items)
		{
			if (OpenRooms.TryGetValue(_room, out var kvp))
				kvp.Key?.InstancesSelectedInView(_items);
		}

		/// <summary>
		/// Returns null when the room isn't open in any editor, so callers must check for null
		/// before using the list.
		/// </summary>
		public static List<ResourceBase> GetSelectedItems(GMRoom _room)
		{
			if (OpenRooms.TryGetValue(_room, out var kvp))
				return kvp.Key.RoomEditArea.GetSelectedItems();
			return null;
		}

		/// <summary>
		/// Runs the action only when the room's entry holds a RoomEditorModule, and otherwise does
		/// nothing.
		/// </summary>
		public static void ExecuteShortcutCmd(GMRoom _room, Action<RoomEditorModule> action)
		{
			if (OpenRooms.TryGetValue(_room, out var kvp))
				if (kvp.Key is RoomEditorModule module)
					action(module);
		}

		public bool AllowAnyLayerSelect => RoomEditArea.AllowAnyLayerSelect;

		//Return the Room this module's editing, for IResourceEditor
		public IReadOnlyList<ResourceBase> GetResourceIds()
		{
			// A one-element array holding the current room; the element is null until RoomId has
			// been set.
			return new GMRoom[] { RoomId };
		}

		/// <summary>
		///   Command used to open this module.
		/// </summary>
		public String OpenCommand { get { return "open_room_editor"; } }

		/// <summary>
		///   Property for accessing the IDE's property
		/// </summary>
		public ModulePackage IDEPackage { get; private set; }

		/// <summary>
		///   Required by IProvideIDE
		/// </summary>
		public ModulePackage Package { get { return IDEPackage; } }

		//Tabbed area for the resource
		public TabItem RoomTab
		{
			get { return m_roomTab; }
			// Moves every handler from the old tab to the new one, so a replaced tab no longer
			// calls back into this module. Assigning the same tab again is ignored, which prevents
			// duplicate subscriptions.
			private set
			{
				//Check that the panel is really different, and if it is, unsubscribe from its events
				if (m_roomTab != value)
				{
					if (m_roomTab != null)
					{
						if (m_roomTab.LabelGadget != null)
						{
							m_roomTab.LabelGadget.OnEditComplete.Remove(RoomEditor_TabRenamed);
						}
						m_roomTab.OnButtonStateChange.Remove(RoomTab_ButtonStateChange);
						m_roomTab.OnMouseDown.Remove(RoomTab_MouseDown);
						m_roomTab.OnSetParent.Remove(RoomTab_ParentChanged);
					}//if

					//update our ref and subscribe to all the control's events
					m_roomTab = value;
					if (m_roomTab != null)
					{
						if (m_roomTab.LabelGadget != null)
						{
							m_roomTab.LabelGadget.OnEditComplete.DoEveryTime(RoomEditor_TabRenamed);
						}
						m_roomTab.OnButtonStateChange.DoEveryTime(RoomTab_ButtonStateChange);
						// ButtonStateChange only happens for left mouse, so meh
						m_roomTab.OnMouseDown.DoEveryTime(RoomTab_MouseDown);
						m_roomTab.OnSetParent.DoEveryTime(RoomTab_ParentChanged);
					}//if
				}//if
			}
		}

		/// <summary>
		/// When the tab is docked under a new parent, the cached desktop id is reset. The RoomUIMan
		/// lookup for that desktop then runs once after the next layout, and only if the project
		/// has room UI.
		/// </summary>
		private void RoomTab_ParentChanged(GUIBase _newParent)
		{
			if(_newParent != null)
			{
				//Reset our desktop id so it can be queried again
				mDesktopId = -1;

				//Set up our roomUIMan after the next layout has completed
				WindowManager.OnPostLayout.DoOnce(() =>
				{
					if (RoomUIMan.ProjectHasRoomUI)
					{
						RoomUIMan = SolbeTec.Plugins.RoomEditor.RoomUIMan.GetOrCreateRoomUIMan(DesktopId);
						UpdateSnappablePanel();
					}
				});
			}
		}

		internal static RoomEditorModule ActiveModule { get { return ms_activeModule; } }

		public static bool RoomEditorWindowsActive => ms_windowsActive;

		/// <summary>
		/// A snapshot array of the editors whose tab is the active one in its own tab control;
		/// later tab switches don't change an array that was already returned.
		/// </summary>
		public static IList<RoomEditorModule> ActiveRoomEditors => OpenRooms.Where(_kvp =>
		{
			TabItem tab = _kvp.Value.Value;
			return tab.TabControlGadget.ActiveTab == tab;
		}).Select(_kvp => _kvp.Value.Key).ToArray();

		public RoomEditor_Room RoomEditArea
		{
			get;
			private set;
		}

		public RoomEditor_Tools RoomTools
		{
			get;
			private set;
		}

		public DocumentWindow RoomCreationCodeWindow { get { return m_creationCodeWindow; } }

		public bool PlayAnimation
		{
			get;
			protected set;
		}

		public TimeSpan PlayAnimation_ElapsedTime
		{
			get;
			protected set;
		}

		public System.Single AnimationHead { get; protected set; }

		//set the confirmation dialog, closing any previous one
		public ConfirmDialog ActionConfirmDialog
		{
			// Closes any dialog still open before storing the new one, so assigning null simply
			// closes the current dialog.
			set
			{
				if (m_actionconfirmdialog != null)
				{
					m_actionconfirmdialog.Close();
				}//if
				m_actionconfirmdialog = value;
			}//set
		}//ActionConfirmDialog

		public GMRoom RoomId
		{
			get
			{
				return m_room;
			}
			private set
			{
				// Assigning the room that is already set does nothing, so none of the rebinding
				// below runs twice.
				if (value != m_room) // new room ?
				{
					// Unsubscribes from the old room before switching, so its change, delete,
					// refresh and project events no longer reach this module.
					if (m_room != null)
					{
						m_room.StopWatchingForChange(RoomChanged);
						m_room.OnDeleted -= RoomDeleted;
						m_room.OnRefreshed -= RoomRefreshed;
						m_room.project.OnResourceAdded -= RoomEditor_OnProjectResourceAdded;
					}

					//set the room id
					m_room = value;

					if (m_room != null)
					{
						m_room.StartWatchingForChange(RoomChanged);
						m_room.OnDeleted += RoomDeleted;
						m_room.OnRefreshed += RoomRefreshed;
						m_room.project.OnResourceAdded += RoomEditor_OnProjectResourceAdded;
					}

					// The shared windows are refreshed only when this module is the active one;
					// other editors keep showing their own room.
					if (ms_activeModule == this)
						UpdateRoomWindows(ms_activeModule);

					// The edit area and its grid are unbound first and then bound to the new room,
					// which may be null.
					if (RoomEditArea != null)
					{
						RoomEditArea.UnbindModelObject();
						RoomEditArea.BindModelObject(RoomId);
						var grid = RoomEditArea.RoomGrid;
						if (grid != null)
						{
							grid.UnbindModelObject();
							grid.BindModelObject(RoomId);
						}
					}

					if (RoomId != null)
					{
						UpdateRoomName();
					}//if
					// Clearing this also clears the grid's bound layer through the
					// LayerPropertiesResource setter.
					LayerPropertiesResource = null;
					if (RoomId != null)
					{
						// With layers [A, B], layer A is selected both in the view and through the
						// select_layers command. A null or empty list selects nothing, because
						// null > 0 is false.
						if (RoomId.layers?.Count > 0)
						{
							ResourceList<GMRLayer> selected = new ResourceList<GMRLayer>();
							selected.Add(RoomId.layers[0]);
							LayersSelectedInView(selected);
							Command.execute("select_layers", RoomId, selected, selected[0]);
						}
					}
				}//if
			}//set
		}//RoomID

		private GMRLayer LayerPropertiesResource
		{
			get { return m_layerPropertiesResource; }
			set
			{
				// The grid's BoundLayer is pushed only when the value changes, unlike
				// SelectedUILayer below, which pushes on every assignment.
				if (value != m_layerPropertiesResource)
				{
					m_layerPropertiesResource = value;
					if (RoomEditArea?.RoomGrid != null)
					{
						RoomEditArea.RoomGrid.BoundLayer = value;
					}
				}
			}
		}

		public GMRUILayer SelectedUILayer
		{
			get => mSelectedUILayer;
			set
			{
				mSelectedUILayer = value;
				if (RoomEditArea?.RoomGrid != null)
					RoomEditArea.RoomGrid.SelectedUILayer = value;
			}
		}

		public ISequenceIsPlayingObserver SequenceIsPlayingObserver => m_playSequenceButtonObserver;

		#endregion //Properties

		#region Static Methods

		/// <summary>
		/// Stores the undo action id on the tilemap. EndTileMapUndoAction closes it and resets the
		/// id to Guid.Empty, so the two calls are paired and a second End does nothing.
		/// </summary>
		public static void StartTileMapUndoAction(TileMap _tilemap, string _description, object _undoContext = null)
		{
			_tilemap.UndoActionId = UndoManager.StartUndoableAction(_description, _tilemap, _undoContext);
		}

		public static void EndTileMapUndoAction(TileMap _tilemap)
		{
			if (_tilemap.UndoActionId != Guid.Empty)
			{
				UndoManager.EndUndoableAction(_tilemap.UndoActionId);
				_tilemap.UndoActionId = Guid.Empty;
			}
		}

		#endregion

		#region Layout Methods

		/// <summary>
		/// When this editor is active, the shared windows and tools save their own layout first.
		/// The Room element records the room name in its id attribute, plus the creation code area
		/// and window chain when both exist, then the edit area and the snappable container.
		/// Nothing is appended when there is no room.
		/// </summary>
		private void SaveProjectLayout(XmlDocument _xmlDoc, XmlElement _layoutNode)
		{
			if (ms_activeModule == this)
			{
				SaveRoomWindowLayout();
				RoomTools.SaveRoomWindowLayout();
			}

			if (m_room != null)
			{
				XmlElement roomNode = _xmlDoc.CreateElement("Room");
				roomNode.SetAttribute("id", m_room.name);

				if (m_creationCodeWindow != null && m_creationCodeChain != null)
				{
					// store creation code window
					XmlElement creationCodeNode = _xmlDoc.CreateElement("RoomCreationCode");

					FloatingWorkspaceAreaInfo rcAreaInfo = new FloatingWorkspaceAreaInfo(m_creationCodeChain, "FloatingWorkspaceArea");
					rcAreaInfo.SaveLayout(_xmlDoc, creationCodeNode);

					roomNode.AppendChild(creationCodeNode);

					XmlElement childNode = m_creationCodeWindow.CreateLayoutXml(_xmlDoc);
					creationCodeNode.AppendChild(childNode);

					DocumentWindow.WriteChainLayout(m_creationCodeWindow, _xmlDoc, childNode);
				}

				RoomEditArea.SaveProjectLayout(_xmlDoc, roomNode);

				m_snappableContainer.SaveProjectLayout(_xmlDoc, roomNode, "EditorContainer");

				_layoutNode.AppendChild(roomNode);
			}
		}

		/// <summary>
		/// Child nodes are matched by name. For RoomCreationCode, the chain is created before each
		/// part is applied, and a document window is restored only if none exists yet. If nothing
		/// was restored, a fresh creation code window is opened.
		/// </summary>
		private void RestoreLayout(XmlElement _node)
		{
			//Bypass the restoration of the workspace chain to handle inspectors as a special case later
			foreach (XmlNode node in _node.ChildNodes)
			{
				if (node.LocalName == "RoomEditArea")
				{
					RoomEditArea.RestoreLayout(node);
				}
				else if (node.LocalName == "RoomCreationCode")
				{
					foreach (XmlNode childNode in node.ChildNodes)
					{
						if (childNode.LocalName == "FloatingWorkspaceArea")
						{
							CreateRoomCreationCodeChain();
							FloatingWorkspaceAreaInfo rcAreaInfo = new FloatingWorkspaceAreaInfo("FloatingWorkspaceArea");
							rcAreaInfo.LoadLayout(childNode);
							m_creationCodeChain.RestoreFloatingWorkspaceAreaInfo(rcAreaInfo);
						}
						if (childNode.LocalName == "DocumentWindow" && m_creationCodeWindow == null)
						{
							CreateRoomCreationCodeChain();
							DocumentWindow rcDocWindow = DocumentWindow.RestoreFromLayoutXml(childNode);

							if (rcDocWindow != null)
							{
								InitialiseRoomCreationCodeWindow(rcDocWindow);
							}
						}
					}

					if (m_creationCodeWindow == null)
					{
						OpenRoomCreationCode();
					}
				}
			}
		}

		/// <summary>
		/// Returns true only for a Room element with a non-empty id while a workspace tab is
		/// active; the result doesn't depend on whether the named room exists. All the real
		/// restoration is deferred until the IDE finishes restoring its layout.
		/// </summary>
		public bool LoadProjectLayout(XmlNode _layoutNode)
		{
			XmlElement roomNode = _layoutNode as XmlElement;
			bool result = false;
			if (roomNode != null && roomNode.LocalName == "Room")
			{
				String resource = roomNode.GetAttribute("id");

				if (resource != String.Empty)
				{
					GMRoom res = ResourcesHelper.RetrieveResourceByName(resource) as GMRoom;
					// Captured now, before the deferral, so the later callback acts on the tab
					// that was active when loading began.
					TabItem workspaceTab = IDEPackage.WindowManager.ActiveTab;
					result = workspaceTab != null;
					// Only checked for presence; the layout actually applied comes from the
					// SnappableWidgetLayouts cache, looked up by room name.
					XmlNode snappableNode = roomNode.SelectSingleNode("EditorContainer");
					IDE.OnCompleteLayoutRestoreDo(delegate ()
					{
						if (res != null)
						{
							InitRoomEditor(IDEPackage.WindowManager.OpenDesktopTab(res.name, true, -1), res, true);
							RoomId = res;
							RestoreLayout(roomNode);

							// RestoreLayout has already restored the edit area once, and it is
							// restored again here after the inspectors have come back.
							InspectorManager.OnCompleteInspectorRestoreDo(delegate ()
							{
								RoomEditArea.RestoreLayout(roomNode);
							});
						}

						// Still scheduled when the room wasn't found; in that case
						// LoadModuleLayout receives null and returns false.
						if (workspaceTab != null)
						{
							InspectorManager.OnCompleteInspectorRestoreDo(delegate ()
							{
								if (snappableNode != null)
									LoadModuleLayout(res);
								else
								{
									UpdateSnappablePanel();
								}
							});
						}
					});
				}
			}
			return result;
		}

		/// <summary>
		/// Saves the container into a throwaway document under a Dummy root, then caches the
		/// container's element, the root's first child, under the room name, replacing any earlier
		/// entry. Does nothing without a room or with a destroyed container.
		/// </summary>
		private void SaveModuleLayout()
		{
			if (RoomId == null || m_snappableContainer == null || m_snappableContainer.Destroyed)
			{
				return;
			}
			XmlDocument doc = new XmlDocument();
			XmlElement root = doc.CreateElement("Dummy");
			doc.AppendChild(root);
			m_snappableContainer.SaveProjectLayout(doc, root, "EditorContainer");
			XmlNodeList nodeList = doc.SelectNodes("Dummy");
			SnappableWidgetLayouts[RoomId.name] = nodeList.Item(0).ChildNodes[0];
		}

		/// <summary>
		/// Returns true only when a container exists and a cached layout is stored under the room's
		/// name.
		/// </summary>
		private bool LoadModuleLayout(GMRoom _room)
		{
			if (_room != null)
			{
				XmlNode snappableNode;
				if (m_snappableContainer != null && SnappableWidgetLayouts.TryGetValue(_room.name, out snappableNode))
				{
					m_snappableContainer.LoadProjectLayout(snappableNode);
					return true;
				}
			}
			return false;
		}

		#endregion //Layout Methods

		#region Setup and Update

		private void InitialiseWindows(GMRoom _room, bool _fromProjectLayout = false)
		{
			// True when no editor was active before this call. Only then are the focus handler
			// registered and the saved module layout applied.
			bool wasNullBefore = ms_activeModule == null;
			// Opens an inspector only when every open inspector is locked and none of them already
			// shows this room.
			if (!InspectorManager.OpenInspectors.Any(_kvp => !_kvp.Key.Locked || _kvp.Value == _room))
				Command.execute("open_inspector", new List<ResourceBase> { _room }, false, default(eDockContainerType), 1);
			// RoomEditor_Focus is static and serves every editor, so it is registered only when no
			// module was active yet.
			if (wasNullBefore)
				WindowManager.OnFocusChange.DoEveryTime(RoomEditor_Focus);

			UpdateRoomWindows(this);

			if (wasNullBefore)
			{
				// Each shared window is created only if it is still missing, and is paired with
				// its saved node so that all of them are added in a single AddWindows call.
				// Without saved data, the layers window is created with its default layout.
				XmlElement roomLayout = ProjectLayout.RetrieveModuleData(GetType());
				if (roomLayout != null)
				{
					Dictionary<Window, XmlElement> windows = new Dictionary<Window, XmlElement>();

					XmlElement layerViewNode = roomLayout.SelectSingleNode("Layers") as XmlElement;
					if (layerViewNode != null)
					{
						if (ms_layerWindow == null)
						{
							CreateLayersWindow(ms_activeModule);
							windows.Add(ms_layerWindow, layerViewNode);
						}
					}

					XmlElement instCreationNode = roomLayout.SelectSingleNode("InstanceCreationOrder") as XmlElement;
					if (instCreationNode != null)
					{
						if (ms_instanceCreationWindow == null)
						{
							CreateInstanceCreationOrderWindow(ms_activeModule);
							if (ms_instanceCreationWindow != null)
							{
								windows.Add(ms_instanceCreationWindow, instCreationNode);
							}
						}
					}

					if (windows.Count > 0)
						ms_activeModule.AddWindows(windows);

					this.RoomUIMan?.RoomUIPanel?.LoadUIPanelLayout(roomLayout);

					UICanvasPreviewSettings.LoadFromXml(roomLayout);
				}
				else
				{
					if (ms_layerWindow == null)
					{
						CreateLayersWindow(ms_activeModule, true);
					}
				}
			}//if wasNullBefore

			// Whichever branch ran above, a layers window exists after this point.
			if (ms_layerWindow == null)
			{
				CreateLayersWindow(ms_activeModule, true);
			}

			InspectorManager.InspectSingle(_room);
		}

		/// <summary>
		/// The tab label is updated every time. The shared window titles and the tools are updated
		/// only for the active editor, with the name passed as a localisation argument.
		/// </summary>
		private void UpdateRoomName()
		{
			string roomName = m_room.name;
			RoomTab.Label = roomName;
			if (ms_activeModule == this)
			{
				if (ms_instanceCreationWindow != null)
					ms_instanceCreationWindow.WindowTitleBar.LocalisationArguments = new string[] { roomName };
				if (ms_layerWindow != null)
					ms_layerWindow.WindowTitleBar.LocalisationArguments = new string[] { roomName };
				RoomTools.UpdateRoomName(roomName);
			}
		}

		/// <summary>
		/// The new name is written and then read back; if the room didn't accept it, the tab label
		/// goes back to the old caption.
		/// </summary>
		private void RoomEditor_TabRenamed(String _newCaption, String _oldCaption)
		{
			if (RoomId != null)
			{
				RoomId.name = _newCaption;
				if (RoomId.name != _newCaption)
				{
					//the rename failed, set the label back again
					RoomTab.Label = _oldCaption;
				}
			}
		}

		/// <summary>
		/// Inspects the room only when the button is pressed, not when it is released.
		/// </summary>
		private void RoomTab_ButtonStateChange(bool _pressed)
		{
			if (RoomId != null && _pressed)
			{
				InspectorManager.InspectSingle(RoomId);
			}//if
		}

		/// <summary>
		/// Handles every mouse button, which covers the clicks that ButtonStateChange doesn't
		/// report.
		/// </summary>
		private void RoomTab_MouseDown(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			if (RoomId != null)
			{
				InspectorManager.InspectSingle(RoomId);
			}//if
		}

		#endregion //Setup and Update

		#region GUI and Command Methods

		///<summary>
		///  Override of GUI gadget focused method
		///</summary>
		private static void RoomEditor_Focus(GUIBase _gadget, GUIBase _window)
		{
			RoomEditorModule roomProvider = _gadget?.Owner as RoomEditorModule;
			if (roomProvider == null)
			{
				if (_window != null && _window.Owner == null && _window.FocusParent != null)
				{
					GUIBase focusParent = _window.FocusParent;
					_window = (focusParent as Window) ?? focusParent.GetParentWindow();
				}//if

				//if we're based on a window we do not own - e.g. the internal room docs
				var windowOwner = _window?.Owner;
				roomProvider = windowOwner as RoomEditorModule;

				if (windowOwner == null)
				{
					var rooms = OpenRooms.First();
					var ownerModule = rooms.Value.Key as RoomEditorModule;
					var parentWorkspace = ownerModule.IDEPackage.WindowManager.FindContainingWorkspace(_gadget ?? _window);
					roomProvider = parentWorkspace?.Owner as RoomEditorModule;
				}
			}

			if (roomProvider != null)
			{
				//Always reset the visibility of the room tools to avoid hiding tools when docking/undocking
				//panels
				HideRoomWindows(false);

				// The shared windows are switched only when focus has moved to a different editor.
				if (roomProvider != ms_activeModule)
				{
					UpdateRoomWindows(roomProvider);
				}

				TabItem roomTab = roomProvider.RoomTab;
				if (roomTab != null && roomTab.TabControlGadget.ActiveTab != roomTab)
				{
					roomTab.TabControlGadget.ActivateTab(roomTab);
				}

				// Overstepping the floating doc ownership can lead to incorrectly activating the texture tab.
				WindowManager.OnPostInput.DoOnce(() =>
				{
					bool definitelyUiEditing = IsUIFolderSelected;
					if (!definitelyUiEditing)
					{
						var UiPanel = roomProvider.RoomUIPanel;
						if (UiPanel != null)
						{
							// Walks up the parent chain: for a button nested in the UI panel, the
							// walk reaches UiPanel and marks this as UI editing.
							for (var gadget = _gadget; gadget != null; gadget = gadget.parent)
							{
								if (gadget == UiPanel)
								{
									definitelyUiEditing = true;
									break;
								}
							}
						}
					}
					if (definitelyUiEditing) //see IDE.cs
					{
						UndoManager.SetContext(RoomUIMan.UndoContextObject);
					}
				});
				return;
			}

			// No room editor owns the focus, so look at the room tabs that are currently showing
			IEnumerable<TabItem> activeTabs = OpenRooms.Where(_module =>
			{
				TabItem tab = _module.Value.Value;
				return tab.TabControlGadget.ActiveTab == tab;
			}).Select(_module => _module.Value.Value);

			if (activeTabs.Count() == 0)
			{
				HideRoomWindows(true);
				return;
			}

			if (!activeTabs.Contains(ms_activeModule.RoomTab))
			{
				UpdateRoomWindows(activeTabs.First().Owner as RoomEditorModule);
			}
			HideRoomWindows(false);
		}

		// Layer menu
		#region LayerMenu

		///<summary>
		///  Open the layer properties window
		///</summary>
		[PluginFunction(OpenLayerPropertiesWindow, "", "", "command", null)]
		public void OpenLayerProperties()
		{
			// Looks up the layers_view gadget in the shared layers window; if it isn't found,
			// nothing is opened.
			RoomEditor_LayerView layerView = ms_layerWindow.FindGadget<RoomEditor_LayerView>("layers_view");
			layerView?.OpenInspector();
		}
		#endregion //LayerMenu

		#endregion //GUI and Command Methods
	}
}
