/*
 * The start zoom pin uses the start style; a left double-click sets its key to 0.
 */
namespace SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet.Pins
{
	public class ZoomStartPin : DopesheetZoomPin
	{
		public ZoomStartPin() : base(eZoomPinType.Start)
		{
			StyleName = "dope_sheet_zoom_pin_start";
			OnMouseLeftDoubleClick.DoEveryTime((a, b, c) =>
			{
				Key = 0;
			});
		}
	}
}
