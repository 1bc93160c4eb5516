using SolbeTec.Core.Utils;

namespace SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet.Pins
{
    /// <summary>
    /// Im essense a pin that can only have half its usual range
    /// </summary>
    public class StartRangePin : DopeSheetTimelinePin
    {
        public StartRangePin() : base()
        {
            // The end of the range is kept at least one key below the top of the visible range.
            ClampToRangeMax = true;
            ClampToRangeMin = false;
            ClampMaxOffset = -1;

            SnapToIntegers = true;
            StyleName = "dope_sheet_range_pin_start";

            // Double-clicking puts the range start back at the first key.
            OnMouseLeftDoubleClick.DoEveryTime((float a, float b, eMouseButtons c) =>
            {
                Key = 0;
            });
        }
    }
}
