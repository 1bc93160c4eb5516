/*
 * Adapts a particle-system room item to the selection base class. Each override reads the bound
 * item's position, scale and rotation and hands them, together with the item's particle system
 * resource, to the base class sizing and bounds helpers. When no particle-system item is bound,
 * the getters fall back to a rotation of zero or an empty point.
 */
using SolbeTec.Core.Utils;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.RoomEditor
{
	internal class RoomEditor_SelectedParticleSystemGraphic : RoomEditor_SelectedItem
	{
		public GMRParticleSystem BoundGraphic
		{
			// The as-cast yields null when the bound object is of another type, and the null
			// checks in the methods below rely on that.
			get { return BoundObject as GMRParticleSystem; }
		}
		
		public override RoomItemInfo GetRoomItemInfo()
		{
			GMRParticleSystem Graphic = BoundGraphic;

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
			GMRParticleSystem Graphic = BoundGraphic;

			if (Graphic != null)
			{
				// Items that cannot be edited are drawn in the frozen colour, so the selection
				// shows whether the item can be changed.
				ContentColour = Graphic.CanEdit() ? EditableColour : FrozenColour;

				UpdateGraphicAxisAlignedBounds(Graphic, _layoutUpdate);
			}
		}

		private void UpdateGraphicAxisAlignedBounds(GMRParticleSystem _item, bool _layoutUpdate)
		{
			// The particle system resource is passed along so the base helper can size the bounds
			// from it, along with the item's transform.
			UpdateAxisAlignedBounds(
				_item.x,
				_item.y,
				_item.scaleX,
				_item.scaleY,
				_item.rotation,
				_item.particleSystemId,
				_layoutUpdate);
		}

		public override float GetRotation()
		{
			GMRParticleSystem Graphic = BoundGraphic;

			if (Graphic == null)
				return 0;

			return Graphic.rotation;
		}

		public override point GetDimensions()
		{
			GMRParticleSystem Graphic = BoundGraphic;

			if (Graphic != null)
			{
				return GetDimensions(Graphic.scaleX, Graphic.scaleY, Graphic.particleSystemId);
			}

			return new point();
		}

		public override point GetLocalDimensions()
		{
			GMRParticleSystem Graphic = BoundGraphic;

			if (Graphic != null)
			{
				return GetLocalDimensions(Graphic.scaleX, Graphic.scaleY, Graphic.particleSystemId);
			}

			return new point();
		}

		public override point GetOriginalDimensions()
		{
			GMRParticleSystem Graphic = BoundGraphic;

			if (Graphic != null)
			{
				// A scale of 1,1 gives the resource's own size, ignoring the item's scaling.
				return GetLocalDimensions(1, 1, Graphic.particleSystemId);
			}

			return new point();
		}

		public override point GetLocalOrigin()
		{
			GMRParticleSystem Graphic = BoundGraphic;

			if (Graphic != null)
			{
				GMParticleSystem ParticleSystemResource = Graphic.particleSystemId;

				if (ParticleSystemResource != null)
				{
					// The origin is read from the resource rather than the room item, so it does
					// not reflect the item's scale or rotation.
					return new point(ParticleSystemResource.xorigin, ParticleSystemResource.yorigin);
				}
			}

			return new point();
		}
	}
}
