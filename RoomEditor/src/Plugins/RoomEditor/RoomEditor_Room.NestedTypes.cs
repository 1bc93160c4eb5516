/*
 * Holds the nested types and helpers of the room editor: static copy-clipboard tables,
 * undo-history bookmarks of which room window was active, cursor switching for mouse actions, and
 * hit-testing and bounds gathering over layer gadgets. The hit-test, area-select and bounds walks
 * share one pattern: take the layer gadgets under a source, go from the last to the first, recurse
 * into each visible layer gadget, then test that layer's own items if any layer may be picked or
 * the layer is selected. Cursor state lives in m_cursorID and m_cursorName, which SetCursor keeps
 * in step so at most one cursor is registered at a time. RoomMouseInteractionItem adapts a
 * selected room item to the generic mouse-interaction transforms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Resources;
using SolbeTec.Utils;
using SolbeTec.User;
using SolbeTec.Core;

namespace SolbeTec.Plugins.RoomEditor
{
	public partial class RoomEditor_Room : PanArea, ISmartGuideClient
	{
		#region Plugin Command Handling
		/// <summary>
		/// Static, so copied resources, grouped by the container they came from, are shared by
		/// every room editor instance rather than held per room.
		/// </summary>
		private static Dictionary<IResourceContainer, List<ResourceBase>> ms_selectionClipboard = new Dictionary<IResourceContainer, List<ResourceBase>>();
		/// <summary>
		/// Details of copied items keyed by their original name, shared across all room editors.
		/// </summary>
		private static Dictionary<string, CopyClipboardData> ms_selectionClipboardDetails = new Dictionary<string, CopyClipboardData>();
		/// <summary>
		/// The constructor registers the new object in the given dictionary under the item name,
		/// and dispose removes whatever entry is stored under OriginalName.
		/// </summary>
		internal class CopyClipboardData
		{
			private Dictionary<string, CopyClipboardData> m_clipboardDictionary;
			private string m_creationCode;
			private string m_dndLayout;
			public string OriginalName;
			public ResourceBase OriginalParent;

			internal CopyClipboardData(string _itemName, Dictionary<string, CopyClipboardData> _clipboardDictionary)
			{
				m_clipboardDictionary = _clipboardDictionary;
				// Both start as null; the setters turn null into "", so null means never assigned
				// and "" means assigned as having none.
				m_creationCode = null;
				m_dndLayout = null;

				// add ourseves to the clipboard-tracking dictionary
				OriginalName = _itemName;
				// Indexer assignment overwrites any earlier entry with the same name instead of
				// throwing as Add would.
				m_clipboardDictionary[_itemName] = this;
			}

			internal void dispose()
			{
				m_clipboardDictionary.Remove(OriginalName);
			}

			internal string CreationCode
			{
				get { return m_creationCode; }
				set { m_creationCode = value ?? ""; }
			}

			internal string DndLayout
			{
				get { return m_dndLayout; }
				set { m_dndLayout = value ?? ""; }
			}

			/// <summary>
			/// Marks the item explicitly as having no layout, which leaves DndLayout as "" rather
			/// than the unset null.
			/// </summary>
			internal void HasNoLayout()
			{
				DndLayout = "";
			}

			internal void HasNoCreationCode()
			{
				CreationCode = "";
			}
		}
		/// <summary>
		/// Paste offset kept per room editor instance, in a static table so it lives beyond a
		/// single paste call.
		/// </summary>
		private static Dictionary<RoomEditor_Room, point> ms_pasteOffsets = new Dictionary<RoomEditor_Room, point>();
		private static object ms_copyLock = "lock";
		private static int ms_copyId = 0;
		private static List<IFileRequest> ms_copying = new List<IFileRequest>();
		#endregion

		static bool ms_commandsInitialised = false;

		#region Undo History Logging

		/// <summary>
		/// Snapshot of the room editor's state for undo history: the room, which editor window was
		/// active, and the gadgets or sub-bookmark behind that window.
		/// </summary>
		public class RoomBookmark : Bookmark, IEquatable<RoomBookmark>
		{
			public enum ActiveWindow
			{
				NONE			= 0, ///< No window.
				ROOM_CREATION_CODE	= 1, ///< The Room Creation Code window.
				INSTANCE_PROPERTIES	= 2, ///< The Instance Properties window.
				INSTANCE_CREATION_CODE	= 3, ///< The Instance Creation Code window.
				INSTANCE_EDIT_OBJECT	= 4, ///< The object edit window.
				VARIABLES		= 5, ///< The variables window.
			};

			/// The Room this RoomBookmark refers to.
			private GMRoom m_roomId;

			/// The pan area as it was at the time of the bookmark.
			public User.UserPrefs.PanAreaInfo _panArea;
			/// The active window as it was at the time of the bookmark.
			public ActiveWindow _activeWindow;
			/// The Room Creation Code window as it was at the time of the bookmark.
			public RoomCreationCodeGadget _roomCreationCode;
			/// The Instance Properties window as it was at the time of the bookmark.
			public InstancePropertiesGadget _instance;
			/// Mark any sub-object-bookmark if that was the active window.
			public Bookmark _objectBookmark { get { return this.m_subBookmark; } set { this.m_subBookmark = value; } }

			/// Bookmarks a Room's workspace.
			public class RoomGadget
			{
				/// Workspace geometry.
				public User.UserPrefs.FloatingWorkspaceAreaInfo _workspaceInfo;
			}

			/// Bookmarks a Room's Creation Code window.
			public class RoomCreationCodeGadget : RoomGadget
			{
				/// Current creation code.
				public DocumentBookmark _creationCode;
			}

			/// Bookmarks a Room Instance's Properties window.
			public class InstancePropertiesGadget : RoomGadget
			{
				/// ID of the instance being modified.
				public SolbeTec.Resources.ResourceBase _id;
			}

			/// Bookmarks a Room Instance's Properties window.
			public class ObjectInstancePropertiesGadget : InstancePropertiesGadget
			{
				/// Current creation code.
				public DocumentBookmark _creationCode;
			}

			/// <summary>
			/// The value goes through the base Preprocess first; the 'as' cast stores null if the
			/// result is not a GMRoom.
			/// </summary>
			public GMRoom _roomId
			{
				get { return m_roomId; }
				set { m_roomId = base.Preprocess(value) as GMRoom; }
			}

			/// <summary>
			/// Only a sub-bookmark supplies a title; without one this returns null.
			/// </summary>
			public override string GetDisplayTitle(string _title)
			{
				if (m_subBookmark != null)
				{
					return (m_subBookmark.GetDisplayTitle(_title));
				}
				return (null);
			}

			/// <summary>
			/// Precedence: an object-instance gadget's own creation code, then the sub-bookmark's
			/// document, then the room creation code. An object-instance gadget with neither falls
			/// through to the room creation code.
			/// </summary>
			public override DocumentBookmark GetDocumentBookmark()
			{
				ObjectInstancePropertiesGadget oip = this._instance as ObjectInstancePropertiesGadget;
				if (oip != null)
				{
					if (oip._creationCode != null)
					{
						return oip._creationCode;
					}
					else if (_objectBookmark != null)
					{
						return _objectBookmark.GetDocumentBookmark();
					}
				}

				if (_roomCreationCode != null)
				{
					return _roomCreationCode._creationCode;
				}

				return (null);
			}

			/// <summary>
			/// A resource from the sub-bookmark wins; otherwise the room itself is returned, which
			/// may be null.
			/// </summary>
			public override ResourceBase InspectableResource
			{
				get
				{
					ResourceBase inspectableSubBookmark = m_subBookmark == null ? null : m_subBookmark.InspectableResource;
					return inspectableSubBookmark ?? _roomId;
				}
			}

			public override bool Equals(Object obj)
			{
				RoomBookmark rb = obj as RoomBookmark;
				if (rb == null)
					return false;

				return this.Equals(rb);
			}

			/// <summary>
			/// XOR of the room's hash (0 when there is no room) with the active-window value, so
			/// bookmarks that Equals treats as equal always hash alike.
			/// </summary>
			public override int GetHashCode()
			{
				// Only fields Equals compares exactly are hashed.
				return (_roomId?.GetHashCode() ?? 0) ^ _activeWindow.GetHashCode();
			}

			/// <summary>
			/// Room and active window must match exactly; each gadget must be present on both sides
			/// or on neither, and present gadgets are then compared on content.
			/// </summary>
			public bool Equals(RoomBookmark _rhs)
			{
				if (_rhs == null)
					return (false);

				if (this == _rhs)
					return true;

				if (_roomId != _rhs._roomId || _activeWindow != _rhs._activeWindow)
					return false;

				// Creation-code gadgets are compared by whether their documents refer to the same
				// window, not by reference.
				if (_roomCreationCode != null || _rhs._roomCreationCode != null)
				{
					if (_roomCreationCode == null || _rhs._roomCreationCode == null ||
						!_roomCreationCode._creationCode.isSameWindow(_rhs._roomCreationCode._creationCode))
						return (false);
				}

				// Instance gadgets match only when their instance ids compare equal with !=.
				if (_instance != null || _rhs._instance != null)
				{
					if (_instance == null || _rhs._instance == null ||
						_instance._id != _rhs._instance._id)
						return (false);
				}

				// When both sides are object-instance gadgets, sub-bookmarks and creation codes
				// are compared only if both sides have them, so a missing one on either side does
				// not make them unequal. If only one side is an object-instance gadget, they
				// differ: a plain instance gadget and an object-instance gadget with the same id
				// give false.
				ObjectInstancePropertiesGadget instance = _instance as ObjectInstancePropertiesGadget;
				ObjectInstancePropertiesGadget rhsInstance = _rhs._instance as ObjectInstancePropertiesGadget;
				if (instance != null && rhsInstance != null)
				{
					if (
					(_objectBookmark != null && _rhs._objectBookmark != null && !_objectBookmark.Equals(_rhs._objectBookmark)) ||
					(instance._creationCode != null && rhsInstance._creationCode != null &&
					(instance._creationCode != null && !(instance._creationCode.isSameWindow(rhsInstance._creationCode)))))
						return (false);
				}
				else if (!(instance == null && rhsInstance == null))
				{
					return false;
				}

				return (true);
			}
		}
		#endregion

		#region Rendering
		/// <summary>
		/// Scale and ResizeFrame share the rotated scale cursor chosen by m_scaleCursorDir. Other
		/// actions (None, Select, Transform) leave the name "", which makes SetCursor drop the
		/// current cursor and add none.
		/// </summary>
		protected void ChangeCursor(eRoomMouseAction _action)
		{
			String cursor = "";
			switch (_action)
			{
				case eRoomMouseAction.Move:
					cursor = MoveCursor;
					break;
				case eRoomMouseAction.Rotate:
					cursor = RotateCursor;
					break;
				case eRoomMouseAction.Scale:
				case eRoomMouseAction.ResizeFrame:
					cursor = RotatedScaleCursors[m_scaleCursorDir];
					break;
			}
			SetCursor(cursor);

			// Records the action the cursor now reflects, even when no cursor was set.
			m_displayedMouseAction = _action;
		}
		/// <summary>
		/// A different name removes the registered cursor first; the same name is a no-op; an empty
		/// name removes it without adding a replacement.
		/// </summary>
		private void SetCursor(string cursor)
		{
			if (cursor != m_cursorName && m_cursorID != -1)
			{
				WindowInterface.RemoveCursor(m_cursorID);
				m_cursorID = -1;
				m_cursorName = null;
			}

			if (m_cursorID == -1 && !string.IsNullOrEmpty(cursor))
			{
				m_cursorID = WindowInterface.AddCursor(cursor);
				m_cursorName = cursor;
			}
		}
		#endregion
		#region Effects

		private static float m_effectTimeMax = 300f; // msec

		#endregion

		#region Utility Functions

		/// <summary>
		/// Returns before adding anything if there is no internal container or no layer. RoomGrid
		/// is added after the layer with the same index argument, and the overlay goes onto this
		/// gadget, not the internal container.
		/// </summary>
		public void InsertUILayer(GUIBase uiLayer, GUIBase uiOverlay)
		{
			if (InternalContainer == null || uiLayer == null)
				return;

			// The layers can't be stored in the room as they're persitent so we'll add them straight to our own area
			InternalContainer.AddGadget(uiLayer, -1);
			if (RoomGrid != null)
				InternalContainer.AddGadget(RoomGrid, -1);

			this.AddGadget(uiOverlay, 1);
		}

		/// <summary>
		/// Returns the first hit, where nested layer gadgets are tested before their parent's own
		/// items. Items are hit-tested on a layer only when any layer may be picked or the layer is
		/// already selected.
		/// </summary>
		protected ResourceBase FindMouseOverItem(float _mouseX, float _mouseY, eMouseButtons _buttons,
			GUIBase _source, bool _anyLayer, bool _autoSelectLayer)
		{
			ResourceBase mouseOverItem = null;

			List<GUIBase>	currentGadgets	= FindLayerGadgets(_source, false);
			int				numGadgets		= currentGadgets.Count;

			// Holding the Select Multiple hotkey means the hit adds to the selection instead of
			// starting a new one.
			bool firstSelect = !Hotkey.IsPressed("Select Multiple");

			for (int i = numGadgets - 1; i >= 0; --i)
			{
				RoomEditor_Layer	currentGadget = currentGadgets[i] as RoomEditor_Layer;
				GMRLayer			currentLayerController = GetVisibleLayerController(currentGadget);

				// Only respond to mouse clicks if this is a visible tileset layer
				if (currentLayerController != null)
				{
					// The mouse position is rebased into this gadget's origin before it is passed
					// down, into local copies so later gadgets in the loop start from the same space.
					float layerX, layerY;
					currentGadget.Layout.ConvertRelativePositionToGadgetOrigin(_mouseX, _mouseY,
						out layerX, out layerY);

					mouseOverItem = FindMouseOverItem(layerX, layerY, _buttons, currentGadget, _anyLayer, _autoSelectLayer);
					if (mouseOverItem == null && (_anyLayer || SelectedLayers.Contains(currentLayerController)))
					{
						mouseOverItem = currentGadget.FindMouseOverItem(layerX, layerY, firstSelect);
						// Auto-selection needs both flags, and the call is told whether the hit is
						// itself a layer.
						if (mouseOverItem != null && _anyLayer && _autoSelectLayer)
						{
							AutoSelectLayer(currentLayerController, firstSelect, mouseOverItem is GMRLayer);
						}
					}

					if (mouseOverItem != null)
					{
						return mouseOverItem;
					}
				}
			}

			return (mouseOverItem);
		}

		/// <summary>
		/// Returns an empty list when there are no selected layers and any-layer selection is off.
		/// When SelectedLayers is null but any-layer is on, the later Contains check is never
		/// reached because _anyLayer short-circuits it.
		/// </summary>
		private List<rect> GetRoomItemAABounds(List<GMRItem> _exclusions)
		{
			bool anyLayer = AllowAnyLayerSelect;
			List<rect> boundsList = new List<rect>();

			if (SelectedLayers != null || anyLayer)
			{
				GetItemAABounds(InternalContainer, anyLayer, boundsList, _exclusions);
			}

			return boundsList;
		}

		/// <summary>
		/// Child layer gadgets append their bounds before their parent layer's own item bounds.
		/// </summary>
		private void GetItemAABounds(GUIBase _source, bool _anyLayer, List<rect> _bounds, List<GMRItem> _exclusions)
		{
			List<GUIBase> currentGadgets = FindLayerGadgets(_source, false);

			for (int i = currentGadgets.Count - 1; i >= 0; --i)
			{
				RoomEditor_Layer currentGadget = currentGadgets[i] as RoomEditor_Layer;
				GMRLayer layer = GetVisibleLayerController(currentGadget);

				if (layer != null)
				{
					GetItemAABounds(currentGadget, _anyLayer, _bounds, _exclusions);
					if (_anyLayer || SelectedLayers.Contains(layer))
					{
						List<rect> bounds = currentGadget.GetItemAABounds(_exclusions);
						if (bounds != null)
						{
							_bounds.AddRange(bounds);
						}
					}
				}
			}
		}

		/// <summary>
		/// Unlike the mouse-over search, this collects every hit across all layers rather than
		/// stopping at the first. Each gadget gets the area's corner rebased to its origin while
		/// keeping the same width and height.
		/// </summary>
		protected void FindItemsInArea(rect _area, eMouseButtons _buttons, GUIBase _source, bool _anyLayer,
										List<ResourceBase> _selections)
		{
			List<GUIBase>	currentGadgets = FindLayerGadgets(_source, false);
			int				numGadgets = currentGadgets.Count;
			bool			firstSelect = !Hotkey.IsPressed("Select Multiple");

			for (int i = numGadgets - 1; i >= 0; --i)
			{
				RoomEditor_Layer currentGadget = currentGadgets[i] as RoomEditor_Layer;
				GMRLayer currentLayerController = GetVisibleLayerController(currentGadget);

				// Only respond to mouse clicks if this is a visible tileset layer
				if (currentLayerController != null)
				{
					float posX = _area.x;
					float posY = _area.y;
					currentGadget.Layout.ConvertRelativePositionToGadgetOrigin(posX, posY, out posX, out posY);

					rect currentArea = new rect(posX, posY, _area.w, _area.h, true);

					FindItemsInArea(currentArea, _buttons, currentGadget, _anyLayer, _selections);
					if (_anyLayer || SelectedLayers.Contains(currentLayerController))
					{
						List<ResourceBase> selected = currentGadget.SelectItemsInArea(currentArea);
						if (selected != null && selected.Count > 0)
						{
							_selections.AddRange(selected);

							// Auto-selects on any-layer picks only, passing whether any selected
							// item is itself a layer.
							if (_anyLayer)
								AutoSelectLayer(currentLayerController, firstSelect, selected.Any(_controller => _controller is GMRLayer));
						}
					}
				}
			}
		}
		/// <summary>
		/// The laptop pan hotkey always enables panning; otherwise panning is off while the room
		/// creation code window is the active window, and the base rule decides the rest.
		/// </summary>
		public override bool IsPanAreaActive()
		{
			if (Hotkey.IsPressed("Laptop Mode Pan"))
				return true;

			GUIBase activeWindow = WindowInterface.ActiveWindow;
			if (activeWindow != null && OwnerModule.RoomCreationCodeWindow == activeWindow)
				return false;

			return base.IsPanAreaActive();
		}

		#endregion
		/// <summary>
		/// Looked up once, when the static property is initialised.
		/// </summary>
		private static Hotkey PaintWithResourceHotkey { get; } = GetHotkey("Paint With Resource");

		#region Mouse Interactions Object
		/// <summary>
		/// Adapter giving mouse-interaction transforms the geometry of one selected room item. Each
		/// constructor sets either a controller or a RoomItemInfo next to the item, and position
		/// and scale are read from those.
		/// </summary>
		private class RoomMouseInteractionItem : MouseInteractionItem
		{
			public readonly RoomEditor_SelectedItem m_item;
			public readonly RoomItemInfo m_info;
			public readonly GMRItem m_controller;

			public RoomMouseInteractionItem(RoomEditor_SelectedItem _item)
			{
				m_item = _item;
			}

			public RoomMouseInteractionItem(RoomEditor_SelectedItem _item, GMRItem _controller)
			{
				m_item = _item;
				m_controller = _controller;
			}

			public RoomMouseInteractionItem(RoomEditor_SelectedItem _item, RoomItemInfo _info)
			{
				m_item = _item;
				m_info = _info;
			}

			public override point GetLocalDimensions()
			{
				return (m_item.GetLocalDimensions());
			}
			public override point GetOriginalDimensions()
			{
				return (m_item.GetOriginalDimensions());
			}
			public override float GetRotation()
			{
				return m_item.GetRotation();
			}
			public override point GetPosition()
			{
				if (m_controller != null)
				{
					// Items with flex properties take their position from the UI item; others use
					// the controller's raw x and y.
					return m_controller.flexProperties != null ? m_item.GetUIItemPosition(m_controller) : new point(m_controller.x, m_controller.y);
				}
				else
				{
					return new point(m_info.X, m_info.Y);
				}
			}
			public override point GetScale()
			{
				return new point(m_info.ScaleX, m_info.ScaleY);
			}
			public override rect GetLocalAxisAlignedBounds()
			{
				return m_item.LocalAxisAlignedBounds;
			}
			public override rect GetGlobalAxisAlignedBounds()
			{
				// Global bounds are the item's local axis-aligned bounds unchanged.
				return GetLocalAxisAlignedBounds();
			}
			public override point GetLocalAxisAlignedCenter()
			{
				return m_item.LocalAxisAlignedBounds.Centre();
			}
			public override point GetLocalOrigin()
			{
				return m_item.GetLocalOrigin();
			}
            
			public override void ConvertAAPosToOBB(ref float _x, ref float _y, point _centre, float _rotation)
			{
                MouseInteractionsHelper.ConvertAxisAlignedPosToOBB(ref _x, ref _y, _centre, _rotation);
			}

			/// <summary>
			/// Builds the item's transform from identity using its origin, scale, rotation and
			/// position.
			/// </summary>
			public override Matrix4 GetGlobalMatrix()
			{
				point	origin	= GetLocalOrigin();
				point	scale	= GetScale();
				point	pos		= GetPosition();
				float	rot		= GetRotation();

				return (Matrix4.BuildMatrix(Matrix4.Identity, origin.x, origin.y,
											scale.x, scale.y, rot, pos.x, pos.y));
			}

			public override rect CalculateGlobalAABB()
			{
				return RoomItemHelper.CalculateItemAABB(m_item.RoomItem);
			}

			/// <summary>
			/// Frame width, height and origin exist only for text items; other items report 0 and
			/// TopLeft.
			/// </summary>
			public override float FrameW		{ get { return m_item.RoomItem is GMRTextItem ? (m_item.RoomItem as GMRTextItem).frameW : 0; } }
			public override float FrameH		{ get { return m_item.RoomItem is GMRTextItem ? (m_item.RoomItem as GMRTextItem).frameH : 0;	} }
			public override bool CentreOrigin	{ get { return false; } }
			public override eOrigin FrameOrigin	{ get { return m_item.RoomItem is GMRTextItem ? (m_item.RoomItem as GMRTextItem).origin : eOrigin.TopLeft;	} }
		}

		/// <summary>
		/// Bit flags that combine; for example TranslateX | TranslateY is 3, and All sets all five
		/// bits, giving 31.
		/// </summary>
		[Flags]
		public enum eTransformInteractions
		{
			None = 0,
			TranslateX = (1 << 0),
			TranslateY = (1 << 1),
			ScaleX = (1 << 2),
			ScaleY = (1 << 3),
			Rotate = (1 << 4),
			All = TranslateX | TranslateY | ScaleX | ScaleY | Rotate,
		}
		#endregion

		private delegate void ProcessPasteItem(GMRItem _item, int _offX, int _offY, int _w, int _h);

		/// <summary>
		/// Implicit values run None 0 to ResizeFrame 5, and Transform is set to 7, so 6 is not
		/// used.
		/// </summary>
		public enum eRoomMouseAction
		{
			None = 0,
			Select,
			Move,
			Scale,
			Rotate,
			ResizeFrame,
			Transform = 7,
		};
	}
	/// <summary>
	/// Plain position, scale and rotation values; the interaction adapter reads X, Y, ScaleX and
	/// ScaleY from it.
	/// </summary>
	public class RoomItemInfo
	{
		public float Rotation;
		public float X;
		public float Y;
		public float ScaleX;
		public float ScaleY;
	}
}
