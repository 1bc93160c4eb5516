using SolbeTec.Core.Utils;

namespace SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet.Pins
{
    /// <summary>
    /// Im essense a pin that can only have half its usual range
    /// </summary>
    public class ZoomEndPin : DopesheetZoomPin
    {
        public ZoomEndPin() : base(eZoomPinType.End)
        {
            StyleName = "dope_sheet_zoom_pin_end";

            OnMouseLeftDoubleClick.DoEveryTime((float a, float b, eMouseButtons c) =>
            {
                // Double-clicking moves the zoom end back to the full-length end.
                Key = 1;
            });
        }
    }
}
