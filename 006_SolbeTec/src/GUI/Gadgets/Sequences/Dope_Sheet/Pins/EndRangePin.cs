/*
 * A range-end pin clamped only at the visible range start and snapping to integers; a left
 * double-click moves it to Length.
 */
using SolbeTec.Core.Utils;

namespace SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet.Pins
{
	public class EndRangePin : DopeSheetTimelinePin
	{
		public EndRangePin()
		{
			ClampToRangeMax = false;
			ClampToRangeMin = true;
			SnapToIntegers = true;
			StyleName = "dope_sheet_range_pin_end";

			OnMouseLeftDoubleClick.DoEveryTime((a, b, c) =>
			{
				Key = Length;
			});
		}
	}
}
