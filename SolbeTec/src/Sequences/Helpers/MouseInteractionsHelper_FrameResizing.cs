using System;
using System.Linq;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;
using SolbeTec.Utils;

namespace SolbeTec.Sequences.Helpers;

/// <summary>
/// Resizes a sprite frame by dragging its edges or corners in the item's rotated local space.
/// </summary>
public class MouseInteractionsHelper_FrameResizing : MouseInteractionsHelper
{
    private MouseInteractionItem mItem;
    
    /// <summary>
    /// Each drag applies only the change since the previous update, so these accumulators must be
    /// cleared when a drag begins.
    /// </summary>
    private static bool centreOrigin = true;
    private point m_dragstartcentre;
    private point m_dragAnchor;
    private point m_dragStartPt;
    
    private point m_sizeChange = new point(0, 0);
    private point m_posChange = new point(0, 0);
    
    public override void BeginInteraction(float _mousex, float _mousey, eMouseButtons _buttons, IList<MouseInteractionItem> _items, MouseInteractionCoordsCallback _updatemouse, MouseInteractionDoneCallback _done)
	{
		MouseInteractionItem item = _items.FirstOrDefault();
		mItem = item;
		m_sizeChange.x = m_sizeChange.y = 0;
		m_posChange.x = m_posChange.y = 0;
		if (mItem != null) {
			point bbox = item.GetLocalDimensions();
			float w = bbox.x;
			float h = bbox.y;
			m_dragstartcentre = item.GetLocalAxisAlignedCenter();
			rect bbbox = new rect( -w * 0.5f, -h * 0.5f, w, h, true);
			// Position of the grab point in the local space or item
			float mx = _mousex;
			float my = _mousey;
			item.ConvertAAPosToOBB( ref mx, ref my, m_dragstartcentre, -item.GetRotation() );
			m_dragStartPt = new point(mx, my);
			// See if we want to resize instead

			if (bbbox != null)
			{
				if (bbbox.w > 0 && bbbox.h > 0)
				{
					// Flags already set before the drag begins are kept; otherwise they come from
					// where the mouse hits the edge band.
					if (m_resizeFlags == eResizeFlags.None) m_resizeFlags = CalculateMouseFlags( bbbox, ResizeThickness.value, mx, my);
					// Can only drag in one or both directions - no edges
					m_dragAnchor = new point();
					// The anchor is the edge opposite the one being dragged.
					m_dragAnchor.x = m_resizeFlags.HasFlag( eResizeFlags.Left ) ? bbbox.left : bbbox.right;
					m_dragAnchor.y = m_resizeFlags.HasFlag( eResizeFlags.Top ) ? bbbox.top : bbbox.bottom;
					Started = true;
					mItem = item;

					mFrameSize = new point(item.FrameW, item.FrameH);
					if (_done != null)
					{
						// The done callback runs once, as soon as the drag has been set up.
						_done.Invoke();
					}
				}
			}
		}
	}

	public override void EndInteraction()
	{
		Started = false;
		m_resizeFlags = eResizeFlags.None;
	}

	private point mFrameSize;

	public override void UpdateInteraction(float _mousex, float _mousey, eMouseButtons _buttons, IList<MouseInteractionItem> _items, MouseInteractionCoordsCallback _updatemouse, MouseInteractionUpdatedCallback _updated)
	{
		// First we want to figure out where the mouse is in
		// local space, relative to our item origin.
		float mx = _mousex;
		float my = _mousey;
		mItem.ConvertAAPosToOBB( ref mx, ref my, m_dragstartcentre, -mItem.GetRotation() );
		// Now figure out how far we have travelled from our
		// drag start position (our dragging anchor) in local space
		point scl = mItem.GetScale();
		// A zero scale gives a zero inverse, so the size does not change instead of dividing by
		// zero.
		float scalex_inv = (scl.x != 0.0f) ? (1.0f / scl.x) : 0.0f;
		float scaley_inv = (scl.y != 0.0f) ? (1.0f / scl.y) : 0.0f;
		float dx = mx - m_dragStartPt.x;
		float dy = my - m_dragStartPt.y;

		float realwidthchange = 0.0f;
		float realheightchange = 0.0f;
		float xadjust = 0.0f;
		float yadjust = 0.0f;

		// A negative scale mirrors the item, so the left and right (or top and bottom) edges swap
		// roles.
		bool xIsLeft = (scalex_inv < 0.0f) ? m_resizeFlags.HasFlag( eResizeFlags.Right ) : m_resizeFlags.HasFlag( eResizeFlags.Left );
		bool xIsRight = (scalex_inv < 0.0f) ? m_resizeFlags.HasFlag( eResizeFlags.Left ) : m_resizeFlags.HasFlag( eResizeFlags.Right );
		bool yIsBottom = (scaley_inv < 0.0f) ? m_resizeFlags.HasFlag( eResizeFlags.Bottom ) : m_resizeFlags.HasFlag( eResizeFlags.Top );
		bool yIsTop = (scaley_inv < 0.0f) ? m_resizeFlags.HasFlag( eResizeFlags.Top ) : m_resizeFlags.HasFlag( eResizeFlags.Bottom );
		
		if( m_resizeFlags.HasFlag( eResizeFlags.Left ) )
		{
			// Limits the drag so the frame never shrinks below 1 pixel. For example, a frame 10
			// wide at scale 2 allows dx up to 18.
			dx = Math.Min(dx, (mFrameSize.x - 1)*Math.Abs(scl.x));
		}
		else if( m_resizeFlags.HasFlag( eResizeFlags.Right ) )
		{
			dx = Math.Max(dx, -(mFrameSize.x - 1)*Math.Abs(scl.x));
		}

		if( m_resizeFlags.HasFlag( eResizeFlags.Top ) )
		{
			dy = Math.Min(dy, (mFrameSize.y - 1)*Math.Abs(scl.y));
		}
		else if( m_resizeFlags.HasFlag( eResizeFlags.Bottom ) )
		{
			dy = Math.Max(dy, -(mFrameSize.y - 1)*Math.Abs(scl.y));
		}

		if(xIsLeft) { realwidthchange = -dx * scalex_inv; xadjust = dx; }
		else if(xIsRight) { realwidthchange = (dx * scalex_inv); }
		if(yIsBottom) { realheightchange = -dy * scaley_inv; yadjust = dy; }
		else if(yIsTop) { realheightchange = (dy * scaley_inv); }

		// With a centred origin both sides move at once, so the size change doubles and no
		// position shift is needed.
		if(mItem.CentreOrigin)
		{
			realwidthchange *= 2;
			realheightchange *= 2;
			xadjust = 0;
			yadjust = 0;
		}
			// offset the translation of the sprite so that its local origin is the X that we grabbed it
			// with
		double rad = MathHelper.DegreesToRadians(-mItem.GetRotation());
		double cosa = Math.Cos( rad );
		double sina = Math.Sin( rad );
		point offsetPos = new point();
		offsetPos.x = (float)(xadjust * cosa - yadjust * sina);
		offsetPos.y = (float)(xadjust * sina + yadjust * cosa);

		// Work out the delta from last update, resizing changes and positon changes are computed separately.
		float xdelta = realwidthchange - m_sizeChange.x;
		float ydelta = realheightchange - m_sizeChange.y;
		m_sizeChange.x = realwidthchange;
		m_sizeChange.y = realheightchange;

		float offsetXDelta = offsetPos.x - m_posChange.x;
		float offsetYDelta = offsetPos.y - m_posChange.y;
		m_posChange.x = offsetPos.x;
		m_posChange.y = offsetPos.y;
		
		_updated.Invoke(mItem, offsetXDelta, offsetYDelta, xdelta, ydelta, 0, m_resizeFlags);
	}
}
