/*
 * The end zoom pin uses the end style; a left double-click sets its key to 1.
 */
namespace SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet.Pins
{
	public class ZoomEndPin : DopesheetZoomPin
	{
		public ZoomEndPin() : base(eZoomPinType.End)
		{
			StyleName = "dope_sheet_zoom_pin_end";
			OnMouseLeftDoubleClick.DoEveryTime((a, b, c) =>
			{
				Key = 1;
			});
		}
	}
}
