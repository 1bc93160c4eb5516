/*
 * Turns a mouse drag on an item's frame edge or corner into step-by-step size and position
 * changes. BeginInteraction records the item, the click point in the item's rotated local space,
 * which edges are grabbed, the frame size and where the origin sits inside the frame.
 * UpdateInteraction measures the mouse movement from that start point in the same local space. It
 * clamps the movement so the frame keeps at least one unit per axis, then works out the total
 * width, height and origin shift. Only the change since the previous update goes to the callback;
 * the running totals live in fields that BeginInteraction resets, and EndInteraction clears the
 * grabbed edges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;
using SolbeTec.Utils;


namespace SolbeTec.Sequences.Helpers
{
	public class MouseInteractionsHelper_FrameResizing : MouseInteractionsHelper
	{
		public override void BeginInteraction(float _mousex, float _mousey, 
											eMouseButtons _buttons, IList<MouseInteractionItem> _items,
											MouseInteractionCoordsCallback _updatemouse, MouseInteractionDoneCallback _done) {
			// Only the first item is resized; with an empty list nothing starts.
			MouseInteractionItem item = _items.FirstOrDefault();
			mItem = item;
			// Running totals start at zero so the first update reports the whole change made so
			// far.
			m_sizeChange.x = m_sizeChange.y = m_posChange.x = m_posChange.y = 0;

			if (mItem != null) {
				var localDims = item.GetLocalDimensions();

				float w = localDims.x;
				float h = localDims.y;
				point centre = item.GetLocalAxisAlignedCenter();
				m_dragstartcentre = centre;
				rect box = new rect(-w * 0.5f, -h * 0.5f, w, h, true);
				float _mx = _mousex;
				float _my = _mousey;
				// Undoes the item's rotation so the click can be compared with an unrotated box
				// centred on zero.
				item.ConvertAAPosToOBB(ref _mx, ref _my, centre, -item.GetRotation());

				m_dragStartPt = new point(_mx, _my);
				// A box with no area leaves Started false and the done callback is not called.
				if (box != null && box.w > 0 && box.h > 0) {
					// Determine resize direction from click position
					if (m_resizeFlags == 0) {
						// Flags already set before the drag are kept; EndInteraction zeroes them
						// so the next drag takes them from the click.
						m_resizeFlags = CalculateMouseFlags(box, ResizeThickness.value, _mx, _my);
					}

					m_dragAnchor = new point();
					m_dragAnchor.x = m_resizeFlags.HasFlag(eResizeFlags.LEFT) ? box.left : box.right;
					m_dragAnchor.y = m_resizeFlags.HasFlag(eResizeFlags.TOP) ? box.top : box.bottom;

					this.Started = true;
					mItem = item;
					mFrameSize = new point(item.FrameW, item.FrameH);
					// The origin is stored as a point inside the frame and is used later as a
					// fraction of the frame size.
					eOriginMethods.GetOriginPos(mItem.FrameOrigin, item.FrameW, item.FrameH, out float _x, out float _y);
					mOrigin = new point(_x, _y);
					if (_done != null) {
						_done();
					}
				}
			}
		}

		public override void EndInteraction() {
			this.Started = false;
			m_resizeFlags = 0;
		}

		private static bool centreOrigin = true;
		public override void UpdateInteraction(float _mousex, float _mousey, 
											eMouseButtons _buttons, IList<MouseInteractionItem> _items, 
											MouseInteractionCoordsCallback _updatemouse, MouseInteractionUpdatedCallback _updated) {
			// The centre saved at drag start is used, not the current one, so the local frame
			// stays fixed while the item changes size; mItem must have been set by
			// BeginInteraction.
			float _mx = _mousex;
			float _my = _mousey;
			
			// Position is centered so that when rotating it only rotates around the centre but left/right and top/bottom now represent the actual fixed side during size changes
			// i.e. instead of both left and right moving by -10 and +10 respectively we only move either side by -20 or +20.
			// This gives the effect of the dragged edge staying in under the mouse cursor and the opposite edge staying fixed in position
			mItem.ConvertAAPosToOBB(ref _mx, ref _my, m_dragstartcentre, -mItem.GetRotation());
			point mouseSize = mItem.GetScale();
			// The reciprocal turns screen distance into frame units; a zero scale gives zero
			// change instead of a division by zero.
			float totalScaleX = (mouseSize.x != 0f ? (1f / mouseSize.x) : 0f);
			float totalScaleY = (mouseSize.y != 0f ? (1f / mouseSize.y) : 0f);
			
			float deltaX = _mx - m_dragStartPt.x;
			float deltaY = _my - m_dragStartPt.y;

			float updatedX = 0;
			float updatedY = 0;
			float originOffsetX = 0;
			float originOffsetY = 0;
			// With a negative (mirrored) scale, a grabbed left flag acts on the right edge, and
			// likewise for the other edges.
			bool isLeftEdge = totalScaleX < 0 ? (m_resizeFlags.HasFlag(eResizeFlags.RIGHT)) : (m_resizeFlags.HasFlag(eResizeFlags.LEFT));
			bool isRightEdge = totalScaleX < 0 ? (m_resizeFlags.HasFlag(eResizeFlags.LEFT)) : (m_resizeFlags.HasFlag(eResizeFlags.RIGHT));
			bool isTopEdge = totalScaleY < 0 ? (m_resizeFlags.HasFlag(eResizeFlags.BOTTOM)) : (m_resizeFlags.HasFlag(eResizeFlags.TOP));
			bool isBottomEdge = totalScaleY < 0 ? (m_resizeFlags.HasFlag(eResizeFlags.TOP)) : (m_resizeFlags.HasFlag(eResizeFlags.BOTTOM));

			if (m_resizeFlags.HasFlag(eResizeFlags.LEFT)) {
				// Keeps the frame at least one unit wide: with a frame 100 wide at scale 2, the
				// left edge can move right by at most 198, which shrinks the width by 99.
				deltaX = Math.Min(deltaX, (mFrameSize.x - 1) * Math.Abs(mouseSize.x));
			} else if (m_resizeFlags.HasFlag(eResizeFlags.RIGHT)) {
				deltaX = Math.Max(deltaX, (-(mFrameSize.x - 1)) * Math.Abs(mouseSize.x));
			}

			if (m_resizeFlags.HasFlag(eResizeFlags.TOP)) {
				deltaY = Math.Min(deltaY, (mFrameSize.y - 1) * Math.Abs(mouseSize.y));
			} else if (m_resizeFlags.HasFlag(eResizeFlags.BOTTOM)) {
				deltaY = Math.Max(deltaY, (-(mFrameSize.y - 1)) * Math.Abs(mouseSize.y));
			}

			// work out fraction of frame width that origin is at
			float originFracX = mOrigin.x / mFrameSize.x;
			float originFracY = mOrigin.y / mFrameSize.y;
					
			if (isLeftEdge) {
				// Moving the left edge right gives a positive delta, which shrinks the width: at
				// scale 2, a move of 20 gives -10.
				updatedX = -deltaX * totalScaleX;
				// The position moves by the part of the drag beyond the origin's fraction: with
				// the origin at 25 of 100 (fraction 0.25) and a drag of 20, the item shifts 15.
				originOffsetX = deltaX * (1f - originFracX);
			} else if (isRightEdge) {
				updatedX = deltaX * totalScaleX;
				originOffsetX = deltaX * originFracX;
			}
			
			if (isTopEdge) {
				updatedY = -deltaY * totalScaleY;
				originOffsetY = deltaY * (1f - originFracY);
			} else if (isBottomEdge) {
				updatedY = deltaY * totalScaleY;
				originOffsetY = deltaY * originFracY;
			}
			
			// A centred origin grows both sides equally, so the size change doubles and the
			// position does not move.
			if (mItem.CentreOrigin) {
				updatedX *= 2;
				updatedY *= 2;
				originOffsetX = 0;
				originOffsetY = 0;
			}
			
			// Transform origin offset from local to world space
			double radians = MathHelper.DegreesToRadians(-mItem.GetRotation());
			double cos = Math.Cos(radians);
			double sin = Math.Sin(radians);
			
			point worldOriginOffset = new point();
			// Rotates the local offset by the item's negated rotation into world space.
			worldOriginOffset.x = (float)(originOffsetX * cos - originOffsetY * sin);
			worldOriginOffset.y = (float)(originOffsetX * sin + originOffsetY * cos);

			// Compute deltas from last frame
			float deltaWidth = updatedX - m_sizeChange.x;
			float deltaHeight = updatedY - m_sizeChange.y;
			
			m_sizeChange.x = updatedX;
			m_sizeChange.y = updatedY;
			
			float deltaPosX = worldOriginOffset.x - m_posChange.x;
			float deltaPosY = worldOriginOffset.y - m_posChange.y;
			
			m_posChange.x = worldOriginOffset.x;
			m_posChange.y = worldOriginOffset.y;

			// A resize never changes rotation, so zero is passed.
			_updated(mItem, deltaPosX, deltaPosY, deltaWidth, deltaHeight, 0.0f, m_resizeFlags);
		}

		private point m_dragstartcentre;
		private point m_dragAnchor;   // the fixed side
		private point m_dragStartPt;
		private point m_sizeChange = new point(0, 0);
		private point m_posChange = new point(0, 0);
		private MouseInteractionItem mItem;
		private point mFrameSize;
		private point mOrigin;
	}
}
