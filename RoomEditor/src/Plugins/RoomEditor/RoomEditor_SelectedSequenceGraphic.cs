/*
 * Does the same job as the particle-system selection, but for sequence items, with one extra
 * branch. When the bound sequence item has flex properties, the rotation getter and both dimension
 * getters defer to the base class UI-item helpers instead of using the item's stored scale and
 * rotation. Bounds, origin and original size always come from the sequence resource and the item's
 * transform fields.
 */
using SolbeTec.Core.Utils;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.RoomEditor
{
	internal class RoomEditor_SelectedSequenceGraphic : RoomEditor_SelectedItem
	{
		public GMRSequenceGraphic BoundGraphic
		{
			get { return BoundObject as GMRSequenceGraphic; }
		}

		public override RoomItemInfo GetRoomItemInfo()
		{
			GMRSequenceGraphic Graphic = BoundGraphic;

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
			GMRSequenceGraphic Graphic = BoundGraphic;

			if (Graphic != null)
			{
				ContentColour = Graphic.CanEdit() ? EditableColour : FrozenColour;

				UpdateGraphicAxisAlignedBounds(Graphic, _layoutUpdate);
			}
		}

		private void UpdateGraphicAxisAlignedBounds(
			GMRSequenceGraphic _item,
			bool _layoutUpdate)
		{
			// The sequence resource goes to the base helper, which sizes the bounds from it.
			UpdateAxisAlignedBounds(
				_item.x,
				_item.y,
				_item.scaleX,
				_item.scaleY,
				_item.rotation,
				_item.sequenceId,
				_layoutUpdate);
		}

		public override float GetRotation()
		{
			GMRSequenceGraphic Graphic = BoundGraphic;

			// The null-conditional guards against a missing item. Items with flex properties take
			// their rotation from the UI-item helper instead of their rotation field.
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
			GMRSequenceGraphic Graphic = BoundGraphic;

			// The flex branch comes first, so for flex items the scale fields have no effect on
			// the reported size.
			if (Graphic?.flexProperties != null)
			{
				return GetUIItemDimensions(Graphic);
			}

			if (Graphic != null)
			{
				return GetDimensions(Graphic.scaleX, Graphic.scaleY, Graphic.sequenceId);
			}

			return new point();
		}

		public override point GetLocalDimensions()
		{
			GMRSequenceGraphic Graphic = BoundGraphic;

			if (Graphic?.flexProperties != null)
			{
				return GetUIItemLocalDimensions(Graphic);
			}

			if (Graphic != null)
			{
				return GetLocalDimensions(Graphic.scaleX, Graphic.scaleY, Graphic.sequenceId);
			}

			return new point();
		}

		public override point GetOriginalDimensions()
		{
			GMRSequenceGraphic Graphic = BoundGraphic;

			// There is no flex branch here, so even a flex item reports the sequence's unscaled
			// size.
			if (Graphic != null)
			{
				return GetLocalDimensions(1, 1, Graphic.sequenceId);
			}

			return new point();
		}

		public override point GetLocalOrigin()
		{
			GMRSequenceGraphic Graphic = BoundGraphic;

			if (Graphic != null)
			{
				GMSequence SequenceResource = Graphic.sequenceId;

				if (SequenceResource != null)
				{
					return new point(SequenceResource.xorigin, SequenceResource.yorigin);
				}
			}

			return new point();
		}
	}
}
