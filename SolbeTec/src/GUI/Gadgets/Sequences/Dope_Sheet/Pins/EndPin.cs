/*
 * Sets up a draggable timeline pin that snaps to whole numbers and is not clamped to the range or
 * the end.
 */
namespace SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet.Pins
{
	using Utils;

	public class EndPin : DopeSheetTimelinePin
	{
		public EndPin()
		{
			CanDrag = true;
			LeftAlign = false;
			ClampToRangeMin = false;
			ClampToRangeMax = false;
			ClampToEnd = false;
			SnapToIntegers = true;
			StyleName = "dope_sheet_pin_end";
		}
	}
}
