using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.Utils;

namespace SolbeTec.Sequences.Helpers
{
	/// <summary>
	/// Handles resizing at top-left, so needs special handling so that components like the anchors don't move with it (so that centreOrigin style objects don't have to handle that themselves)
	/// </summary>
	public class TextTrackResizeHelper : MouseInteractionsHelper
	{
		private static bool centreOrigin = true;
		private point m_dragstartcentre; // the point around which the shape is rotated to do anchor-aligned stuff
		private point m_dragAnchor; // this is the corner where the resize is anchored off [ie: its the oppposite corner from the var NESW flags]
		private point m_dragStartPt;
		private SolbeTec.GUI.Gadgets.Sequences.CanvasFrameItem mFrameItem;
		private point mFrameSize;
		private point m_sizeChange = new point(0, 0);
		private CanvasMouseInteractionItem mItem;

		public override void BeginInteraction( float _mousex , float _mousey , SolbeTec.Core.Utils.eMouseButtons _buttons , IList<SolbeTec.Utils.MouseInteractionItem> _items , SolbeTec.Utils.MouseInteractionCoordsCallback _updatemouse , SolbeTec.Utils.MouseInteractionDoneCallback _done )
		{
			// Only the first item is used; a null or non-frame item leaves Started false.
			var aaItem = _items.FirstOrDefault( ) as CanvasMouseInteractionItem; // ASSUMES 1 BOUNDING BOX ONLY!
			mFrameItem = aaItem?.Item as CanvasFrameItem;

			m_sizeChange.x = m_sizeChange.y = 0.0f;

			if ( mFrameItem != null )
			{
				point size = aaItem.GetLocalDimensions( );
				float w = size.x;
				float h = size.y;
				m_dragstartcentre = aaItem.GetLocalAxisAlignedCenter( );
				// A box centred on the origin, matching the mouse point converted relative to the
				// centre.
				var examplebox = new rect( -w * 0.5f , -h * 0.5f , w , h , true );
				float x = _mousex;
				float y = _mousey;
				aaItem.ConvertAAPosToOBB( ref x , ref y , m_dragstartcentre , -aaItem.GetRotation( ) );
				m_dragStartPt = new point( x , y );

				if ( examplebox != null && examplebox.w > 0 && examplebox.h > 0 )
				{
					m_dragAnchor = new point( );
					// The anchor is the edge that moves with the handle, not the fixed one.
					m_dragAnchor.x = m_resizeFlags.HasFlag( eResizeFlags.Left ) ? examplebox.left : examplebox.right; // swapped around
					m_dragAnchor.y = m_resizeFlags.HasFlag( eResizeFlags.Top ) ? examplebox.top : examplebox.bottom;

					// we're on!
					Started = true;
					mItem = aaItem;
					mFrameSize = new point( mFrameItem.FrameW , mFrameItem.FrameH );

					// beginning interaction takes visual over - move object to top of z-order
					_done?.Invoke( );
				}
			}
		}

		public override void EndInteraction( )
		{
			Started = false;
			m_resizeFlags = eResizeFlags.None;
		}

		public override void UpdateInteraction( float _mousex , float _mousey , eMouseButtons _buttons , IList<MouseInteractionItem> _items , MouseInteractionCoordsCallback _updatemouse , MouseInteractionUpdatedCallback _updated )
		{
			// convert mouse to object aa relative to object centre(not anchor)
			float x = _mousex;
			float y = _mousey;
			mItem.ConvertAAPosToOBB( ref x , ref y , m_dragstartcentre , -mItem.GetRotation( ) );

			// when flipped multipliers need to be inverted so that they match the folder gadgets size settings
			var testX = mItem.OriginalScaleX;
			var testY = mItem.OriginalScaleY;
			// A zero scale gives a zero multiplier, so the size never changes instead of dividing
			// by zero; a negative scale means the item is mirrored on that axis.
			float mulW = testX == 0 ? 0f : 1f / testX;
			float mulH = testY == 0 ? 0f : 1f / testY;

			// how far have we moved?
			float deltax = x - m_dragStartPt.x;
			float deltay = y - m_dragStartPt.y;

			// mouse moving directions
			float deltawAA = 0; // final delta vars [axis aligned]
			float deltahAA = 0;
			float deltaxAA = 0;
			float deltayAA = 0;

			// Mirroring swaps which edge the handle actually moves, so a mirrored item treats Left
			// as Right and Top as Bottom.
			var testResizeLeft = mulW < 0 ? m_resizeFlags.HasFlag( eResizeFlags.Right ) : m_resizeFlags.HasFlag( eResizeFlags.Left );
			var testResizeRight = mulW < 0 ? m_resizeFlags.HasFlag( eResizeFlags.Left ) : m_resizeFlags.HasFlag( eResizeFlags.Right );

			var testResizeTop = mulH < 0 ? m_resizeFlags.HasFlag( eResizeFlags.Bottom ) : m_resizeFlags.HasFlag( eResizeFlags.Top );
			var testResizeBottom = mulH < 0 ? m_resizeFlags.HasFlag( eResizeFlags.Top ) : m_resizeFlags.HasFlag( eResizeFlags.Bottom );

			// clamp x/y drags as we don't want the size to hit 0 otherwise we cant resize it again as its width will be 0
			if ( m_resizeFlags.HasFlag( eResizeFlags.Left ) )
			{
				// Stops the drag at one unit short of the frame size (scaled by the absolute
				// scale), so the width never reaches zero and stays resizable.
				deltax = Math.Min( deltax , (mFrameSize.x - 1) * Math.Abs( mItem.OriginalScaleX ) );
			}
			else if ( m_resizeFlags.HasFlag( eResizeFlags.Right ) )
			{
				deltax = Math.Max( deltax , -(mFrameSize.x - 1) * Math.Abs( mItem.OriginalScaleX ) );
			}

			// The clamp uses the raw flags, not the mirrored ones, because the drag is measured in
			// on-screen object space.
			if ( m_resizeFlags.HasFlag( eResizeFlags.Top ) )
			{
				deltay = Math.Min( deltay , (mFrameSize.y - 1) * Math.Abs( mItem.OriginalScaleY ) );
			}
			else if ( m_resizeFlags.HasFlag( eResizeFlags.Bottom ) )
			{
				deltay = Math.Max( deltay , -(mFrameSize.y - 1) * Math.Abs( mItem.OriginalScaleY ) );
			}

			// x direction - determine scale change
			if ( testResizeLeft )
			{
				// Dragging the left edge right shrinks the width and moves the position by the
				// same amount, keeping the right edge fixed.
				deltawAA = (-deltax) * mulW;
				deltaxAA = deltax;
			}
			else if ( testResizeRight )
			{
				deltawAA = (deltax) * mulW;
			}

			// y direction - determine scale change
			if ( testResizeTop )
			{
				deltahAA = (-deltay) * mulH;
				deltayAA = deltay;
			}
			else if ( testResizeBottom )
			{
				deltahAA = deltay * mulH;
			}


			// A centred item grows on both sides, so it needs twice the growth and no position
			// shift; a 10 unit drag gives 20 units of width.
			if ( mFrameItem.CentreOrigin )
			{
				deltawAA = deltawAA * 2;
				deltahAA = deltahAA * 2;
				deltaxAA = 0;
				deltayAA = 0;
			}

			// position change - offset position in amount dragged
			double deltaxrad = MathHelper.DegreesToRadians( -mItem.GetRotation( ) );
			var cosangle = Math.Cos( deltaxrad );
			var sinangle = Math.Sin( deltaxrad );
			point offset = new point( );
			offset.x = (float)(deltaxAA * cosangle - deltayAA * sinangle);
			offset.y = (float)(deltaxAA * sinangle + deltayAA * cosangle);

			// mouse coords don't change during a single drag interaction, so need to calculate delta between current time t, and the time during the last update t-1
			float dw = deltawAA - m_sizeChange.x;
			float dh = deltahAA - m_sizeChange.y;
			m_sizeChange.x = deltawAA;
			m_sizeChange.y = deltahAA;

			// report size change
			_updated.Invoke( mItem , offset.x , offset.y , dw , dh , 0.0f , m_resizeFlags );
		}
	}
}
