/*
 * Turns mouse input on the room view into edits of room items: scaling, rotating, choosing the
 * action under the cursor, rubber-band multi-selection, and the undo bracketing around these.
 * Scaling and rotating follow one pattern. The first call, while the helper has not started,
 * converts the mouse into room space and defers BeginInteraction to the next layout pass; that
 * pass builds m_interactionItems from m_selections and opens an undo action. Later calls hand each
 * item's new transform to a delegate that writes it back to its GMRItem. Items with flexProperties
 * hold x/y as offsets from an anchor in a parent rectangle, so their room positions are converted
 * first, and m_vCentreOffset is shared across one drag. StartUndoAction, EndUndoAction and
 * ImmediateOrInterruptUndoAction keep m_undoActionId and m_currentUndoDomain consistent so at most
 * one action is open at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using SolbeTec.Utils;
using SolbeTec.Plugins.RoomEditor.Tools;
using SolbeTec.Plugins.CommonPluginFunctionality.RoomInterfaces;

namespace SolbeTec.Plugins.RoomEditor {
public partial class RoomEditor_Room : PanArea, ISmartGuideClient {
	#region Member Functions

	/// <summary>
	/// Drives one step of a scale drag and is called for each mouse move. It does nothing while the
	/// selection is empty. The first call only sets up the drag, and the calls after it apply scale
	/// and position.
	/// </summary>
	protected void ScaleItems(float _mouseX, float _mouseY, eMouseButtons _buttons) {

		if (m_selections.Count > 0) {
			// Two-step conversion from gadget-relative coordinates into room space: first into the
			// panned/zoomed child space, then relative to the internal container's origin.
			// RotateItems, ConvertLocalPosToGridSnapPos and FindMouseOverItem use the same chain.
			Layout.ConvertRelativePositionToChildSpace(_mouseX, _mouseY, out _mouseX, out _mouseY);
			InternalContainer.Layout.ConvertRelativePositionToGadgetOrigin(_mouseX, _mouseY, out _mouseX, out _mouseY);

			if (!m_scaleHelper.Started) {
				// Cleared so that the first update of this drag recomputes the centre offset for
				// flex items inside a panel.
				m_vCentreOffset = null;
				UpdateInteractionHelperGridSettings();

				// The setup runs once after the next layout pass, using the mouse position
				// converted on this first call.
				WindowManager.OnPostLayout.DoOnce(delegate() {
					var items = new List<GMRItem>();
					// The out parameter replaces the freshly created list with the GMRItems behind
					// the selection, and the undo callback below captures that list.
					m_interactionItems = SelectionToInteractionItems(m_selections, out items);

					// Set SmartGuideManager
					m_scaleHelper.SmartGuide = (m_scaleHelper.SnapToGrid || !SmartGuidesEnabled) ? null : m_smartGuide;

					// Don't do snapping with layers
					if (items.Any(_item => _item.flexProperties != null)) {
						m_scaleHelper.SmartGuide = null;
					}

					// The snap targets are the bounds returned for the items plus the whole room
					// rectangle from (0,0) to the room's width and height.
					if (m_scaleHelper.SmartGuide != null) {
						var roomRect = new rect(0, 0, BoundRoom.roomSettings.Width, BoundRoom.roomSettings.Height);
						var guides = GetRoomItemAABounds(items);
						guides.Add(roomRect);
						m_smartGuide.AABoundsList = guides;

						var bounds = GetInteractionItemBounds();
						m_scaleHelper.SelectionBounds = bounds;
						m_smartGuide.CalculateAlignments(bounds);
					}

					// The final delegate opens the undo action through StartUndoAction, which
					// first closes any action still open.
					m_scaleHelper.BeginInteraction(_mouseX, _mouseY, _buttons, m_interactionItems, null, delegate() {
						StartUndoAction("Scale Room Item(s)", items);
					});
				});
			} else {
				// Alignments are recomputed from the current bounds on every move because the
				// previous update has already moved the items.
				if (m_scaleHelper.SmartGuide != null) {
					var bounds = GetInteractionItemBounds();
					m_scaleHelper.SelectionBounds = bounds;
					m_smartGuide.CalculateAlignments(bounds);
				}
				// Called once per interaction item with its new room position and scale. Angle and
				// resize flags are not used when scaling.
				m_scaleHelper.UpdateInteraction(_mouseX, _mouseY, _buttons, m_interactionItems, null, delegate(MouseInteractionItem _item, float _x, float _y, float _scalex, float _scaley, float _angle, eResizeFlags _resizeFlags) {
					var btnItem = (RoomMouseInteractionItem)_item;
					GMRItem item = btnItem.m_item.BoundItem as GMRItem;
					if (item == null) {
						return;
					}
					InstanceFlexProps props = item.flexProperties;
					GMRFlexPanel panel = null;
					point flexOffsetPos = null;
					// A plain item takes the room position directly. A flex item has that position
					// converted into an anchor-relative offset inside its parent rect, and the
					// offset is written at the end of the delegate.
					if (props == null) {
						item.x = _x;
						item.y = _y;
					} else {
						ImageInfo info = OwnerModule.RoomUIMan.GetInfoForItem(item);
						panel = item.parent as GMRFlexPanel;

						// Computed once per drag, from the first flex item that has a panel
						// parent: the centre of its drawn area minus the centre of its parent
						// rect. For example, an area centre of (150,80) and a parent centre of
						// (100,100) give (50,-20).
						if (m_vCentreOffset == null && panel != null) {
							point cBounds = RoomItemHelper.CalculateAABounds(info.Area).Centre();
							point ccBounds = info.ParentRect.Centre();

							m_vCentreOffset = cBounds - ccBounds;
						}

						flexOffsetPos = RoomItemHelper.RoomPosToParentOffset(_x, _y, props.anchor, info.ParentRect);
					}



					// Scale is written for five concrete item types only. Any other GMRItem keeps
					// its scale but is still repositioned.
					GMRInstance inst = item as GMRInstance;
					if(inst != null) {
						inst.scaleX = _scalex;
						inst.scaleY = _scaley;
					} else {
						GMRSpriteGraphic spriteGraphic = item as GMRSpriteGraphic;
						if (spriteGraphic != null) {
							spriteGraphic.scaleX = _scalex;
							spriteGraphic.scaleY = _scaley;
						} else {
							GMRSequenceGraphic sequenceGraphic = item as GMRSequenceGraphic;
							if (sequenceGraphic != null) {
								sequenceGraphic.scaleX = _scalex;
								sequenceGraphic.scaleY = _scaley;
							} else {
								GMRParticleSystem particleSystem = item as GMRParticleSystem;
								if (particleSystem != null) {
									particleSystem.scaleX = _scalex;
									particleSystem.scaleY = _scaley;
								} else {
									GMRTextItem text = item as GMRTextItem;
									if (text != null) {
										text.scaleX = _scalex;
										text.scaleY = _scaley;
									}
								}
							}
						}
					}
					if (props != null)
					{
						if (panel != null)
						{
							//	correct for size differences caused by use of non natural dimensions
							bool changeX = panel.width.unit == eYGUnit.Point;
							bool changeY = panel.height.unit == eYGUnit.Point;
							// Only the axes whose panel size is in points get their offset
							// replaced. m_vCentreOffset is non-null here because a panel parent
							// guarantees it was set above.
							if (changeX || changeY)
							{
								// oldPos starts at the origin, and its values after
								// CalculateItemAABB are used as the base position.
								point oldPos = new point();
								rect fixedBounds = RoomItemHelper.CalculateItemAABB(item, oldPos);
								// we only need the centre point to calculate the correction, 
								//  we then feed the correct centre point to our normal parent calculation
								rect fixedBoundsOffset = new rect(-fixedBounds.w/2,-fixedBounds.h/2,fixedBounds.w,fixedBounds.h,true);
								// The item's bounds are recentred on the origin: a 40x20 item
								// gives (-20,-10,40,20). The base position plus the shared centre
								// offset is then converted against that box.
								point fixedPos = RoomItemHelper.RoomPosToParentOffset(oldPos.x + m_vCentreOffset.x, oldPos.y + m_vCentreOffset.y, props.anchor, fixedBoundsOffset);
								if (changeX)
									flexOffsetPos.x = fixedPos.x;
								if (changeY)
									flexOffsetPos.y = fixedPos.y;
							}
						}
						// For flex items the anchor-relative offset overwrites x/y. Room positions
						// are never stored on them.
						item.x = flexOffsetPos.x;
						item.y = flexOffsetPos.y;
					}
				});
			}
		}
	}

	/// <summary>
	/// The pivot a single item turns about: its position, except for an item placed in the UI, whose x/y are an
	/// offset from its anchor, which turns about the centre of its drawn area.
	/// </summary>
	void CalculateRotationPoint(MouseInteractionItem _item, ref float _x, ref float _y) {
		// A non-room item, or one without flex properties, leaves the pivot exactly as the helper
		// passed it.
		GMRItem item = (_item as RoomMouseInteractionItem)?.m_item.BoundItem as GMRItem;
		if (item?.flexProperties == null) return;
		ImageInfo info = OwnerModule.RoomUIMan.GetInfoForItem(item);
		// Without image info or a drawn area, the pivot is likewise left unchanged.
		if (info?.Area == null) return;
		point centre = RoomItemHelper.CalculateAABounds(info.Area).Centre();
		_x = centre.x;
		_y = centre.y;
	}

	/// <summary>
	/// Same two-phase structure as ScaleItems, but without smart guides. It passes
	/// CalculateRotationPoint so that UI items turn about their drawn centre.
	/// </summary>
	protected void RotateItems(float _mouseX, float _mouseY, eMouseButtons _buttons) {
		if (m_selections.Count > 0) {
			Layout.ConvertRelativePositionToChildSpace(_mouseX, _mouseY, out _mouseX, out _mouseY);
			InternalContainer.Layout.ConvertRelativePositionToGadgetOrigin(_mouseX, _mouseY, out _mouseX, out _mouseY);

			if (!m_rotateHelper.Started) {
				m_vCentreOffset = null;
				UpdateInteractionHelperGridSettings();

				WindowManager.OnPostLayout.DoOnce(delegate() {
					var items = new List<GMRItem>();
					m_interactionItems = SelectionToInteractionItems(m_selections, out items);

					m_rotateHelper.BeginInteraction(_mouseX, _mouseY, _buttons, m_interactionItems, CalculateRotationPoint, delegate() {
						StartUndoAction("Rotate Room Item(s)", items);
					});
				});
			} else {
				m_rotateHelper.UpdateInteraction(_mouseX, _mouseY, _buttons, m_interactionItems, CalculateRotationPoint, delegate(MouseInteractionItem _item, float _x, float _y, float _scalex, float _scaley, float _angle, eResizeFlags _resizeFlags) {
					var btnItem = (RoomMouseInteractionItem)_item;
					GMRItem item = btnItem.m_item.BoundItem as GMRItem;
					if (item == null) {
						return;
					}
					InstanceFlexProps props = item.flexProperties;
					GMRFlexPanel panel = null;
					if (props != null) {
						panel = item.parent as GMRFlexPanel;
						// Unlike scaling, the offset is computed only when both panel width and
						// height are in points. Otherwise it stays null, and the single-item
						// correction at the end is skipped.
						if (m_vCentreOffset == null && panel != null) {
							//	correct for size differences caused by use of non standard dimensions
							bool changeX = panel.width.unit == eYGUnit.Point;
							bool changeY = panel.height.unit == eYGUnit.Point;
							if (changeX && changeY) {
								ImageInfo info = OwnerModule.RoomUIMan.GetInfoForItem(item);

								point cBounds = RoomItemHelper.CalculateAABounds(info.Area).Centre();
								point ccBounds = info.ParentRect.Centre();

								m_vCentreOffset = cBounds - ccBounds;
							}
						}
					}

					// The new rotation is the rotation captured when the drag began plus _angle,
					// so _angle acts as an offset from the start rather than accumulating: 30 plus
					// 15 gives 45 on every call with that angle.
					GMRInstance inst = item as GMRInstance;
					if(inst != null) {
						inst.rotation = btnItem.m_info.Rotation + _angle;
					} else {
						GMRSpriteGraphic spriteGraphic = item as GMRSpriteGraphic;
						if (spriteGraphic != null) {
							spriteGraphic.rotation = btnItem.m_info.Rotation + _angle;
						} else {
							GMRSequenceGraphic sequenceGraphic = item as GMRSequenceGraphic;
							if (sequenceGraphic != null) {
								sequenceGraphic.rotation = btnItem.m_info.Rotation + _angle;
							} else {
								GMRParticleSystem particleSystem = item as GMRParticleSystem;
								if (particleSystem != null) {
									particleSystem.rotation = btnItem.m_info.Rotation + _angle;
								} else {
									GMRTextItem text = item as GMRTextItem;
									if (text != null) {
										text.rotation = btnItem.m_info.Rotation + _angle;
									}
								}
							}
						}
					}
					// With several items, each one orbits the shared pivot, so its position
					// changes too. A single item keeps its position, unless it is a flex item in a
					// point-sized panel, whose position is rebuilt from the stored centre offset.
					if (m_selections.Count > 1) {
						item.x = _x;
						item.y = _y;
					}
					else if (panel != null && m_vCentreOffset != null) {
						// correct back to the original position since we have rotated around the screenpos, not the item pos
						point oldPos = new point();
						rect fixedBounds = RoomItemHelper.CalculateItemAABB(item, oldPos);
						// we only need the centre point to calculate the correction, 
						//  we then feed the correct centre point to our normal parent calculation
						rect fixedBoundsOffset = new rect(-fixedBounds.w/2,-fixedBounds.h/2,fixedBounds.w,fixedBounds.h,true);
						point fixedPos = RoomItemHelper.RoomPosToParentOffset(oldPos.x + m_vCentreOffset.x, oldPos.y + m_vCentreOffset.y, props.anchor, fixedBoundsOffset);
						item.x = fixedPos.x;
						item.y = fixedPos.y;
					}
				});
			}
		}
	}

	/// <summary>
	/// Makes the point relative to the box centre, then rotates it by minus the rotation, giving
	/// coordinates in the box's own frame. With a rotation of 90 and a point at centre+(10,0), cos
	/// is 0 and sin is -1, giving (0,-10). The result stays centre-relative and is not shifted
	/// back.
	/// </summary>
	protected void ConvertAxisAlignedPosToOBB(ref float _x, ref float _y, point _obbcentre, float _obbrotation) {
		float angleRad = MathHelper.DegreesToRadians(-_obbrotation);
		double cosAngle = Math.Cos(angleRad);
		double sinAngle = Math.Sin(angleRad);

		_x -= _obbcentre.x;
		_y -= _obbcentre.y;

		float xRot = (float)((_x * cosAngle) - (_y * sinAngle));
		float yRot = (float)((_x * sinAngle) + (_y * cosAngle));

		_x = xRot;
		_y = yRot;
	}

	/// <summary>
	/// Chooses the action for the cursor position in this order: Select when the button bit below
	/// is set; otherwise, only if some selected item is editable, Move inside a shrunken box, Scale
	/// or ResizeFrame on a band around its edge, and Rotate on a ring outside that band.
	/// </summary>
	protected eRoomMouseAction CalculateMouseAction(float _mouseX, float _mouseY, eMouseButtons _buttons) {
		var mouseAction = eRoomMouseAction.None;
		// When this bit of _buttons is set, selection takes priority over every other action.
		if (((int)_buttons & 0x20) != 0)
		{
			mouseAction = eRoomMouseAction.Select;
		}
		else if (m_selections.Any(SelectedItemIsEditable))
		{
			var mousePos = new point(_mouseX, _mouseY);
			rect area = null;
			float rotation = 0;
			// A single rotated selection is hit-tested in its own frame: a box of its dimensions
			// centred on the origin, with the mouse rotated into that frame. mousePos keeps the
			// unrotated position for FindMouseOverItem.
			if (m_selections.Count == 1 && m_selections[0].GetRotation() != 0)
			{
				var dims = m_selections[0].GetDimensions();
				var centre = m_selections[0].RelativeContentRect.Centre();
				area = new rect(-dims.x * 0.5f, -dims.y * 0.5f, dims.x, dims.y, true);
				rotation = -m_selections[0].GetRotation();
				ConvertAxisAlignedPosToOBB(ref _mouseX, ref _mouseY, centre, -m_selections[0].GetRotation());
			}
			else
			{
				// Otherwise the axis-aligned bounds of the whole selection are used.
				area = this.GetSelectedBounds(eGUIArea.Content, true);
			}

			// The area shrinks by half the resize thickness on each side to form the move zone.
			// With a thickness of 8, (0,0,100,50) becomes (4,4,92,42).
			float resizeThickness = ResizeThickness.ToPixels(this);
			float resizeHalfThickness = resizeThickness * 0.5f;
			area.x += resizeHalfThickness;
			area.y += resizeHalfThickness;
			area.w -= resizeThickness;
			area.h -= resizeThickness;
			// Allowed interactions come from the first selected item only, even when several are
			// selected.
			var item = m_selections[0].Tag as GMRItem;
			var allowedAction = ItemAllowedInteractions(item);
			if (area.Contains(_mouseX, _mouseY))
			{
				// Layer auto-selection is turned off so that hovering cannot change the selected
				// layer. If the topmost item under the cursor is not selected, no action is taken,
				// so a click can pick that item instead.
				var topItemMID = FindMouseOverItem(mousePos.x, mousePos.y, _buttons, false);
				if (topItemMID != null && m_selections.FirstOrDefault(_sel => (object)_sel.RoomItem == topItemMID) == null)
				{
					mouseAction = eRoomMouseAction.None;
				}
				else if ((allowedAction & (eTransformInteractions.TranslateX | eTransformInteractions.TranslateY)) != eTransformInteractions.None)
				{
					mouseAction = eRoomMouseAction.Move;
				}
			}
			else if (m_selections.All(SelectedItemCanScaleRotate))
			{

				// allow the scale and rotate action even if the item pos moves away, if they are pressing down on a resize area
				float scaleHalfThickness = resizeThickness * 2;
				// Continuing the example: (4,4,92,42) grows to (-4,-4,108,58). The scale band
				// therefore runs from 4 inside to 4 outside each original edge, since the inner
				// part is already taken by the move zone.
				area.x -= resizeThickness;
				area.y -= resizeThickness;
				area.w += scaleHalfThickness;
				area.h += scaleHalfThickness;

				var scaleAllowed = (allowedAction & (eTransformInteractions.ScaleX | eTransformInteractions.ScaleY)) != eTransformInteractions.None;
				var rotateAllowed = (allowedAction & (eTransformInteractions.Rotate)) != eTransformInteractions.None;
				if (scaleAllowed && area.Contains(_mouseX, _mouseY))
				{
					//set the scale direction
					eResizeFlags scaleFlags = 0;
					// If the grabbed edge lies on an axis that may not scale, the action stays
					// None, and the rotate ring is not tested because this branch was already
					// taken.
					m_scaleCursorDir = m_scaleHelper.CalculateScaleCursorDirection(area, rotation, _mouseX, _mouseY, out scaleFlags);
					var allowedHorizontal = (allowedAction & eTransformInteractions.ScaleX) != eTransformInteractions.None;
					var allowedVertical = (allowedAction & eTransformInteractions.ScaleY) != eTransformInteractions.None;
					if (!allowedHorizontal && (scaleFlags & (eResizeFlags.Left | eResizeFlags.Right)) != 0)
						scaleAllowed = false;
					if (!allowedVertical && (scaleFlags & (eResizeFlags.Top | eResizeFlags.Bottom)) != 0)
						scaleAllowed = false;
					if (scaleAllowed)
					{
						mouseAction = eRoomMouseAction.Scale;
						if (m_selections.Count == 1)
						{
							// A single text item with wrapping on resizes its frame instead of
							// scaling.
							GMRTextItem curText = m_selections.First().RoomItem as GMRTextItem;
							// Can only resize text dimensions when text wrap is switched on
							if (curText != null && curText.wrap)
							{
								mouseAction = eRoomMouseAction.ResizeFrame;
							}
						}
					}
				}
				else if (rotateAllowed)
				{
					static float clamp(float _a, float _min, float _max)
					{
						return Math.Max(_min, Math.Min(_a, _max));
					}

					// The ring extends beyond the scale band by the rotate thickness on each side.
					// With a thickness of 10, (-4,-4,108,58) becomes (-14,-14,128,78).
					float rotateThickness = RotateThickness.ToPixels(this);
					float rotateDoubleThickness = rotateThickness * 2;
					area.x -= rotateThickness;
					area.y -= rotateThickness;
					area.w += rotateDoubleThickness;
					area.h += rotateDoubleThickness;
					if (area.Contains(_mouseX, _mouseY))
					{
						// find angle (in degrees) on inner circle of ring stored in outer rect around the mouse position, relative to the centre of the ring
						var centrePoint = area.Centre();
						float dirX = _mouseX - centrePoint.x;
						float dirY = _mouseY - centrePoint.y;
						float sumSq = (dirX * dirX) + (dirY * dirY);
						float fMag = (float)Math.Sqrt(sumSq);
						dirX /= fMag;
						dirY /= fMag;
						float dotProduct = clamp(dirY, -1, 1);
						float angle = (float)(Math.Acos(dotProduct) / Math.PI) * 180.0f;
						if (dirX < 0)
							angle = -angle;
						// Only the rotate case sets the cursor here. The scale case records
						// m_scaleCursorDir instead.
						SetCursor(RotateCursor);
						mouseAction = eRoomMouseAction.Rotate;
					}
				}
			}
		}

		return mouseAction;
	}

	/// <summary>
	/// Picks the nearer horizontal and vertical edge, with ties going to Left and Top. It returns a
	/// corner when both distances are under the resize thickness, and otherwise the nearer of the
	/// two. With bounds (0,0,100,50), a threshold of 8 and the mouse at (97,20), the candidates are
	/// Right at 3 and Top at 20, so the result is Right. A flag is returned even when the mouse is
	/// far from every edge.
	/// </summary>
	protected eResizeFlags CalculateScaleFlags(rect _bounds, float _mouseX, float _mouseY) {
		float ldist = Math.Abs(_bounds.left - _mouseX);
		float rdist = Math.Abs(_bounds.right - _mouseX);
		float tdist = Math.Abs(_bounds.top - _mouseY);
		float bdist = Math.Abs(_bounds.bottom - _mouseY);

		eResizeFlags horzdir = eResizeFlags.Left;
		eResizeFlags verdir = eResizeFlags.Top;
		float horzResize = ldist;
		float vertResize = tdist;

		float threshold = ResizeThickness.ToPixels(this);

		if (ldist > rdist) {
			horzdir = eResizeFlags.Right;
			horzResize = rdist;
		}
		if (tdist > bdist) {
			verdir = eResizeFlags.Bottom;
			vertResize = bdist;
		}
		if (vertResize < threshold && horzResize < threshold)
			return verdir | horzdir;
		else if (vertResize < horzResize)
			return verdir;
		return horzdir;
	}

	/// <summary>
	/// The first call after m_multiselectstart is cleared only records the anchor. Each later call
	/// rebuilds the selection from the rectangle between the anchor and the mouse.
	/// </summary>
	protected void MultiSelectRange(float _mouseX, float _mouseY, eMouseButtons _buttons) {
		if (m_multiselectstart == null) {
			m_multiselectstart = new point(_mouseX, _mouseY);
		} else {
			m_multiselectend = new point(_mouseX, _mouseY);

			// determine range from the mouse points
			// normalise to the range
			var bounds = new rect(Math.Min(_mouseX, m_multiselectstart.x), Math.Min(_mouseY, m_multiselectstart.y),
				Math.Max(_mouseX, m_multiselectstart.x), Math.Max(_mouseY, m_multiselectstart.y));

			var roomUIMan = OwnerModule?.RoomUIMan;
			List<ResourceBase> items;

			// When the UI folder is selected, both corners are converted to child space only and
			// RoomUIMan finds the items. Otherwise FindItemsInArea does the full conversion, and
			// only GMRItems are kept.
			if (roomUIMan != null && RoomEditorModule.IsUIFolderSelected)
			{
				float relX, relY;
				Layout.ConvertRelativePositionToChildSpace(bounds.x, bounds.y, out relX, out relY);
				float relX2, relY2;
				Layout.ConvertRelativePositionToChildSpace(bounds.right, bounds.bottom, out relX2, out relY2);
				var relBounds = new rect(relX, relY, relX2, relY2);

				items = roomUIMan.FindItemsInArea(relBounds);
			}
			else
			{
				items = FindItemsInArea(bounds, _buttons).Where(_controller => _controller is GMRItem).ToList();
			}

			// add previous selections
			if (m_multiselect_initialSelections != null) {
				// The selection from before the drag is appended, so a range selection adds to it
				// rather than replacing it.
				items.AddRange(m_multiselect_initialSelections);
			}

			// The selection is rebuilt on every move, so items the rectangle no longer covers are
			// deselected.
			ClearSelectedItems(true);
			SelectItems(items, false);
		}
	}

	#endregion
	#region Undo interface

	/// <summary>
	/// Closes any open action, then gathers the objects to record. Each element of a collection, or
	/// the single object, is added; each GMRItem with flex properties also adds its flexProperties
	/// and sets the context to RoomUIMan.UndoContextObject. For example, two items of which one is
	/// a flex item give three entries. The context stays null when no item is a flex item.
	/// </summary>
	protected void StartUndoAction(string _description, object _object) {
		EndUndoAction();

		m_currentUndoDomain = _object; // keep track for callbacks

		var objectList = new List<object>();
		object contextObject = null;

		var enumerable = _object as IEnumerable;
		if (enumerable != null) {
			foreach (var o in enumerable) {
				objectList.Add(o);

				var items = o as GMRItem;
				if (items != null && items.flexProperties != null) {
					contextObject = RoomUIMan.UndoContextObject;
					objectList.Add(items.flexProperties);
				}
			}
		} else {
			objectList.Add(_object);
			var item = _object as GMRItem;
			if (item != null && item.flexProperties != null) {
				contextObject = RoomUIMan.UndoContextObject;
				objectList.Add(item.flexProperties);
			}
		}
		
		m_undoActionId = UndoManager.StartUndoableAction(_description, objectList, contextObject);
	}

	/// <summary>
	/// With no action open, the delegate runs as its own undoable action. Otherwise the open
	/// action's description and domain are saved, the action is closed, the delegate runs, and an
	/// action with the same description and domain is reopened so the ongoing drag keeps recording.
	/// </summary>
	private void ImmediateOrInterruptUndoAction(string _description, object _object, Action _delegate) {
		if (m_undoActionId == Guid.Empty) {
			UndoManager.DoUndoableAction(_description, _object, _delegate);
		} else {
			var undoAction = UndoManager.GetAction(m_undoActionId);
			var undoDomain = m_currentUndoDomain;
			var interruptedDescription = undoAction.Description;
			
			EndUndoAction();
			
			UndoManager.DoUndoableAction(_description, _object, _delegate);
			
			StartUndoAction(interruptedDescription, undoDomain);
		}
	}

	/// <summary>
	/// Does nothing when no action is open. The id and domain are reset even when the manager no
	/// longer knows the action.
	/// </summary>
	protected void EndUndoAction() {
		if (!m_undoActionId.Equals(Guid.Empty)) {
			var action = UndoManager.GetAction(m_undoActionId);
			// A painting action registers a callback, run each time the action's undo completes,
			// that deletes the items painted during it. m_paintedItems is cleared so the next
			// paint starts a fresh list.
			if (action != null && action.Description == kPaintItemsUndo && m_paintedItems != null) {
				var addedItems = new List<GMRItem>(m_paintedItems);
				m_paintedItems = null;

				if (addedItems.Any()) {
					action.OnUndoActionComplete.DoEveryTime(() => {
						foreach (var item in addedItems)
							item?.Delete();
					});
				}
			}

			if (action != null) {
				UndoManager.EndUndoableAction(m_undoActionId);
			}
			m_undoActionId = Guid.Empty;
			m_currentUndoDomain = null;
		}
	}
	#endregion

	#region Selection and Layers

	/// <summary>
	/// Returns editable contents only when exactly one layer is selected, visible and not frozen,
	/// and a gadget shows it. Otherwise it returns null.
	/// </summary>
	private GUIBase GetSelectedLayerEditableContents() {
		if (SelectedLayers != null && SelectedLayers.Count == 1) {
			GMRLayer layerItem = SelectedLayers[0];
			if (layerItem == null || !layerItem.visible || layerItem.hierarchyFrozen) {
				return null;
			}

			var layerGadgets = GetLayerGadgets();

			var layer = layerGadgets?.FirstOrDefault(_x => _x?.BoundLayer == SelectedLayers[0]);
			if (layer != null) {
				return layer.GetEditableLayerContents();
			}
		}

		return null;
	}

	/// <summary>
	/// Returns null for a missing, disabled or hidden layer.
	/// </summary>
	private GMRLayer GetVisibleLayerController(RoomEditor_Layer _layer) {
		GMRLayer layerController = (_layer == null || _layer.RequestDisabled) ? null : _layer.BoundLayer;
		if (layerController == null || !layerController.visible) {
			return null;
		}
		return layerController;
	}

	/// <summary>
	/// Does nothing if the layer is already selected. A null list is created, in which case
	/// _clearPrevious has no effect. _insertAtTop places the layer at index 0. The select_layers
	/// command is then run and focus returns to this gadget.
	/// </summary>
	private void AutoSelectLayer(GMRLayer _layerController, bool _clearPrevious, bool _insertAtTop) {
		if (SelectedLayers == null || !SelectedLayers.Contains(_layerController)) {
			var oldActiveGadget = WindowInterface.ActiveGadget;
			if (SelectedLayers == null) {
				SelectedLayers = new ResourceList<GMRLayer>();
			} else if (_clearPrevious) {
				SelectedLayers.Clear();
			} 
			if (_insertAtTop) {
				SelectedLayers.Insert(0, _layerController);
			} else {
				SelectedLayers.Add(_layerController);
			}
			Command.execute("select_layers", BoundRoom, SelectedLayers, _layerController);
			WindowInterface.SetFocus(this, true, false, false);
			if (oldActiveGadget is RoomEditor_TileLayer) {
				// Switching between a tile layer and others means the tool has to change - reevaluate the mouse location
				if (_layerController is GMRInstanceLayer || _layerController is GMRAssetLayer) {
					WindowInterface.TransferGadgetMouseEvents(this);
				}
			}
		}
	}
	#endregion

	#region mouse helpers
	/// <summary>
	/// The offset is added after conversion, so it is in room units, and snapping then applies to
	/// the offset position.
	/// </summary>
	protected void ConvertLocalPosToGridSnapPos(ref float _posX, ref float _posY, float _offX = 0, float _offY = 0) {
		Layout.ConvertRelativePositionToChildSpace(_posX, _posY, out _posX, out _posY);
		InternalContainer.Layout.ConvertRelativePositionToGadgetOrigin(_posX, _posY, out _posX, out _posY);

		// Add offset after calculation
		_posX += _offX;
		_posY += _offY;

		// Snap to grid or otherwise
		CalculateSnapPosition(ref _posX, ref _posY);
	}

	/// <summary>
	/// Requires the left button, a listening gadget and focus within this edit area. In UI folder
	/// mode that alone decides. Otherwise the first selected layer's contents, when they implement
	/// IRoomLayerContents, may veto with a position of (0,0). The final return is reached only when
	/// leftButtonOnly is false.
	/// </summary>
	protected bool RespondToMouseEvent(eMouseButtons _buttons)
	{
		bool leftButtonOnly = _buttons.HasFlag(eMouseButtons.Left) && ShouldListenToMouseEvents(_buttons) && IsRoomEditAreaActive();
		if (RoomEditorModule.IsUIFolderSelected)
		{
			return leftButtonOnly;
		}

		// Don't respond to mouse events if the active tool or layer don't respond
		if (leftButtonOnly)
		{
			if (SelectedLayers is object && SelectedLayers.Count > 0 && SelectedLayers[0] is object)
			{
				RoomEditor_Layer layer = GetLayerGadgets().FirstOrDefault(x => x.BoundLayer == SelectedLayers[0]);
				if (layer is object)
				{
					IRoomLayerContents layerContents = layer.GetEditableLayerContents() as IRoomLayerContents;
					if (layerContents is null)
					{
						return true;
					}
					else
					{
						return layerContents.AllowRoomMouseEvent(0, 0, _buttons, AllowAnyLayerSelect);
					}
				}
			}
			return true;
		}

		return leftButtonOnly;
	}

	/// <summary>
	/// Walks up the focus parents from the active gadget, or the active window if there is none. It
	/// returns true on reaching this gadget and stops at the first Window, so focus in another
	/// window gives false.
	/// </summary>
	protected bool IsRoomEditAreaActive() {
		for (var curActiveGadget = WindowInterface.ActiveGadget ?? WindowInterface.ActiveWindow; curActiveGadget != null; curActiveGadget = curActiveGadget.FocusParent) {
			if (curActiveGadget == this) {
				return true;
			}
			if (curActiveGadget is SolbeTec.GUI.Gadgets.Window) {
				return false;
			}
		}
		return false;
	}

	/// <summary>
	/// Returns null when no layers are selected and selection across all layers is off. Otherwise
	/// it converts the mouse into room space and searches from the internal container.
	/// </summary>
	internal ResourceBase FindMouseOverItem(float _mouseX, float _mouseY, eMouseButtons _buttons, bool _autoSelectLayer = true) {
		// Allow selections to be not be in the selected layer with the alt key
		bool useAllLayers = AllowAnyLayerSelect;
		if (SelectedLayers != null || useAllLayers) {
			Layout.ConvertRelativePositionToChildSpace(_mouseX, _mouseY, out _mouseX, out _mouseY);
			InternalContainer.Layout.ConvertRelativePositionToGadgetOrigin(_mouseX, _mouseY, out _mouseX, out _mouseY);

			return FindMouseOverItem(_mouseX, _mouseY, _buttons, InternalContainer, useAllLayers, _autoSelectLayer);
		}

		return null;
	}

	/// <summary>
	/// The origin goes through both conversion steps, but width and height are only scaled, since
	/// they are sizes. rect is a reference type, so the caller's rect is changed in place. The
	/// result is an empty list when nothing may be searched.
	/// </summary>
	protected List<ResourceBase> FindItemsInArea(rect _area, eMouseButtons _buttons)
	{
		// Allow selections to be not be in the selected layer with the alt key
		bool useAllLayers = AllowAnyLayerSelect;

		List<ResourceBase> foundItems = new List<ResourceBase>();
		if (SelectedLayers != null || useAllLayers) {
			float posX, posY;
			Layout.ConvertRelativePositionToChildSpace(_area.x, _area.y, out posX, out posY);
			InternalContainer.Layout.ConvertRelativePositionToGadgetOrigin(posX, posY, out posX, out posY);
			_area.x = posX;
			_area.y = posY;

			_area.w = Layout.ConvertRelativeValueToChildSpace(_area.w);
			_area.h = Layout.ConvertRelativeValueToChildSpace(_area.h);

			FindItemsInArea(_area, _buttons, InternalContainer, useAllLayers, foundItems);
		} 

		return foundItems;
	}
	#endregion
}
}
