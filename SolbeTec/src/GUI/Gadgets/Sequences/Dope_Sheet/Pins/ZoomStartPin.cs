using SolbeTec.Core.Utils;

namespace SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet.Pins
{
    /// <summary>
    /// Im essense a pin that can only have half its usual range
    /// </summary>
    public class ZoomStartPin : DopesheetZoomPin
    {
        public ZoomStartPin() : base(eZoomPinType.Start)
        {
            StyleName = "dope_sheet_zoom_pin_start";

            OnMouseLeftDoubleClick.DoEveryTime((float a, float b, eMouseButtons c) =>
            {
                // Double-clicking moves the zoom start back to the start of the sheet.
                Key = 0;
            });
        }
    }
}
