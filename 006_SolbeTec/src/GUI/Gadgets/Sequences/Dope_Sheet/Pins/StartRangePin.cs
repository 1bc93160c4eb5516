/*
 * A range-start pin whose maximum is the visible range end less one key; it snaps to integers, and
 * a left double-click returns it to 0.
 */
using SolbeTec.Core.Utils;

namespace SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet.Pins
{
	public class StartRangePin : DopeSheetTimelinePin
	{
		public StartRangePin()
		{
			ClampToRangeMax = true;
			ClampToRangeMin = false;
			ClampMaxOffset = -1;
			SnapToIntegers = true;
			StyleName = "dope_sheet_range_pin_start";

			OnMouseLeftDoubleClick.DoEveryTime((a, b, c) =>
			{
				Key = 0;
			});
		}
	}
}
