using SolbeTec.Core.Utils;

namespace SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet.Pins
{
    /// <summary>
    /// Im essense a pin that can only have half its usual range
    /// </summary>
    public class EndRangePin : DopeSheetTimelinePin
    {
        public EndRangePin() : base()
        {
            // The end of the range may run to the top of the visible range, but never below its
            // bottom.
            ClampToRangeMax = false;
            ClampToRangeMin = true;

            SnapToIntegers = true;
            StyleName = "dope_sheet_range_pin_end";

            // Double-clicking puts the range end back at the sheet length.
            OnMouseLeftDoubleClick.DoEveryTime((float a, float b, eMouseButtons c) =>
            {
                Key = Length;
            });
        }
    }
}
