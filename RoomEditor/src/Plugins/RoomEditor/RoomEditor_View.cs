/*
 * Overlays a rectangle for a room view. It converts the view's room-space rectangle into pixel
 * placement using the room gadget's offset and scale, and disables itself when the view is not
 * visible.
 */
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.RoomEditor
{
	class RoomEditor_View : RoomEditor_BoundOverlayGadget
	{
		public GMRView BoundView
		{
			get { return BoundObject as GMRView; }
		}

		public RoomEditor_View()
			: base("room_view")
		{
			// RenderContent is hooked to run on every render.
			OnRender.DoEveryTime(this.RenderContent);

			StyleName = "room_editor_view";
		}

		public override void UpdateProperties(bool _layoutUpdate)
		{
			GMRView View = BoundView;

			if (View != null)
			{
				RequestDisabled = !View.visible;

				float scale;
				float offsetX;
				float offsetY;
				GetRoomGadgetAdjustment(out offsetX, out offsetY, out scale);

				// The offset is added before scaling: xview 100, offset 20 and scale 0.5 give a
				// Left of 60 pixels.
				Left = new GUIMeasurement(((View.xview + offsetX) * scale), eGUIMeasurementMode.Pixel);
				Top = new GUIMeasurement(((View.yview + offsetY) * scale), eGUIMeasurementMode.Pixel);
				Width = new GUIMeasurement(View.wview * scale, eGUIMeasurementMode.Pixel);
				Height = new GUIMeasurement(View.hview * scale, eGUIMeasurementMode.Pixel);

				// During a layout pass, the parent reruns its early update on this gadget using
				// the new measurements.
				if (_layoutUpdate && parent != null)
					parent.EarlyUpdateGadget(this, false, false);
			}
		}
	}
}
