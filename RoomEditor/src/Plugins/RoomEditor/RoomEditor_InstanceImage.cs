/*
 * Shows a room instance as its sprite's current frame at the instance position, shifted back by
 * the sprite origin, with a placeholder icon when there is no sprite.
 */
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.RoomEditor
{
    class RoomEditor_InstanceImage : RoomEditor_LayerImage<GMRInstance>
    {
		protected override void UpdateProperties()
		{
			GMRInstance inst = BoundController;
			if (inst != null)
			{
				GMObject obj = inst.objectId;
				Left = new GUIMeasurement((float)inst.x, eGUIMeasurementMode.Pixel);
				Top = new GUIMeasurement((float)inst.y, eGUIMeasurementMode.Pixel);
				ContentColour = new Colour(inst.colour);

				GMSprite spr = inst.SpriteResource;
				if (spr != null && spr.frames.Count > 0)
				{
					// The index wraps to the frame count, e.g. index 5 on a 3-frame sprite shows
					// frame 2.
					int index = (int)inst.imageIndex % spr.frames.Count;
					ImagePath = spr.frames[index].GetFullCompositePath();
					// Position minus origin, e.g. x 100 with xorigin 16 gives a left edge of 84.
					Left = GUIMeasurement.NativePixels(Left.value - spr.adapter<GMSpriteAdapter>().xorigin);
					Top = GUIMeasurement.NativePixels(Top.value - spr.adapter<GMSpriteAdapter>().yorigin);
				}
				else
					ImagePath = "icon_roomeditor_nosprite.png";
			}
		}
    }
}
