/*
 * Sizes a text room item from the area of its linked TextItemGadget rather than from a resource.
 * The gadget comes either from the constructor or from a lazy lookup in
 * RoomItemHelper.TextItemGadgetMap during the bounds update, and is then cached in a field that
 * the origin and dimension methods read. Bounds are built from a scaled origin and two scaled edge
 * vectors. The item's frame size, or DefaultWidth and DefaultHeight, stand in when there is no
 * area.
 */
using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using System;

namespace SolbeTec.Plugins.RoomEditor
{
	internal class RoomEditor_SelectedTextItem : RoomEditor_SelectedItem
	{
		public GMRTextItem BoundGraphic
		{
			get { return BoundObject as GMRTextItem; }
		}

		public global::RoomEditor.TextItemGadget mTextItemGadget;
		
		public RoomEditor_SelectedTextItem(global::RoomEditor.TextItemGadget _textItemGadget)
		{
			mTextItemGadget = _textItemGadget;
		}

		public override RoomItemInfo GetRoomItemInfo()
		{
			GMRTextItem Graphic = BoundGraphic;

			return new RoomItemInfo()
			{
				Rotation = Graphic.rotation,
				ScaleX = Graphic.scaleX,
				ScaleY = Graphic.scaleY,
				X = Graphic.x,
				Y = Graphic.y
			};
		}

		protected override void UpdateProperties_Internal(bool _layoutUpdate)
		{
			GMRTextItem Graphic = BoundGraphic;

			if (Graphic != null)
			{
				ContentColour = Graphic.CanEdit() ? EditableColour : FrozenColour;

				UpdateGraphicAxisAlignedBounds(Graphic, _layoutUpdate);
			}
		}

		private void UpdateGraphicAxisAlignedBounds(GMRTextItem _item, bool _layoutUpdate)
		{
			float sX = _item.scaleX;
			float sY = _item.scaleY;

			if (mTextItemGadget == null)
			{
				// TryGetValue leaves the field null when the map has no entry, so the lookup is
				// repeated on later updates until it succeeds.
				RoomItemHelper.TextItemGadgetMap.TryGetValue(_item, out mTextItemGadget);
			}

			point mArea = mTextItemGadget?.GetArea();

			float xOrigin = 0;
			float yOrigin = 0;

			// Without an area the origin stays at 0,0.
			if (mArea != null)
				_item.GetOriginPos(mArea.x, mArea.y, out xOrigin, out yOrigin);

			// The origin scales with the item: an origin of 50,10 at scale 2,1 becomes 100,10.
			var originX = xOrigin * sX;
			var originY = yOrigin * sY;

			// When there is no gadget area, the item's frame size is used as the width and height.
			var w = mArea != null ? mArea.x : _item.frameW;
			var h = mArea != null ? mArea.y : _item.frameH;

			// u and v are the scaled edge vectors along the item's local axes. A negative scale
			// flips them, so width 100 at scale -1 gives u = (-100, 0).
			var u = new point(sX * w, 0);
			var v = new point(0, sY * h);

			SetAxisAlignedBounds(
				_item.x,
				_item.y,
				_item.rotation,
				originX,
				originY,
				u,
				v,
				_layoutUpdate);
		}

		public override float GetRotation()
		{
			GMRTextItem Graphic = BoundGraphic;

			if (Graphic?.flexProperties != null)
			{
				return GetUIItemRotation(Graphic);
			}

			if (Graphic == null)
				return 0;

			return Graphic.rotation;
		}

		public override point GetDimensions()
		{
			GMRTextItem Graphic = BoundGraphic;

			if (Graphic?.flexProperties != null)
			{
				return GetUIItemDimensions(Graphic);
			}

			if (Graphic != null)
			{
				return GetDimensions(Graphic.scaleX, Graphic.scaleY, Graphic);
			}

			return new point();
		}

		public override point GetLocalDimensions()
		{
			GMRTextItem Graphic = BoundGraphic;

			if (Graphic?.flexProperties != null)
			{
				return GetUIItemLocalDimensions(Graphic);
			}

			if (Graphic != null)
			{
				return GetLocalDimensions(Graphic.scaleX, Graphic.scaleY, Graphic);
			}

			return new point();
		}

		public override point GetOriginalDimensions()
		{
			GMRTextItem Graphic = BoundGraphic;

			if (Graphic != null)
			{
				return GetLocalDimensions(1, 1, Graphic);
			}

			return new point();
		}

		public override point GetLocalOrigin()
		{
			GMRTextItem Graphic = BoundGraphic;

			if (Graphic != null && mTextItemGadget != null)
			{
				// Unlike the bounds update, this method does not consult the map, so it returns an
				// empty point until the gadget field has been set.
				point area = mTextItemGadget.GetArea();

				Graphic.GetOriginPos(area.x, area.y, out float xOrigin, out float yOrigin);

				return new point(xOrigin, yOrigin);
			}

			return new point();
		}
		
		
		protected point GetDimensions(float _scaleX, float _scaleY, GMRTextItem textItem) {
			// Only the display scale is used; both offsets are discarded.
			GetRoomGadgetAdjustment(out float _, out float _, out float scale);

			point dimension = GetLocalDimensions(_scaleX, _scaleY, textItem);
			dimension.x *= scale;
			dimension.y *= scale;

			return dimension;
		}

		protected point GetLocalDimensions(float _scaleX, float _scaleY, GMRTextItem textItem)
		{
			// DefaultWidth and DefaultHeight apply when there is no item or no gadget to measure.
			float w = DefaultWidth;
			float h = DefaultHeight;

			if (textItem != null && mTextItemGadget != null) {
				var area = mTextItemGadget.GetArea();
				w = area.x;
				h = area.y;
			}

			// Math.Abs keeps the size positive for mirrored items: a scale of -2 on an area 30
			// wide gives 60.
			return new point(
				Math.Abs(_scaleX * w),
				Math.Abs(_scaleY * h));
		}
	}
}
