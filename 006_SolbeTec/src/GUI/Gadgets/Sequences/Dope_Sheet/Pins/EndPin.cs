/*
 * An end pin that drags freely with no range or end clamping, snaps to integers, and aligns its
 * right edge to the key.
 */
using SolbeTec.Core.Utils;

namespace SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet.Pins
{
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
