/*
 * Provides a dope-sheet timeline pin whose key follows mouse drags in key units derived from
 * KeyWidth pixels per key. Style properties choose integer snapping and clamping to the visible
 * range and to the sheet length, along with line and label appearance. Setting LabelText switches
 * the pin between two style names depending on whether the text is empty. OnMouseDragged turns
 * pixel movement into a new key, keeps it non-negative, applies the enabled clamps, and assigns
 * Key only when the value actually changes.
 */
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet.Pins
{
    public class DopeSheetTimelinePin : DopeSheetPin
    {
        [CSS("snap_to_integers", "", eCSSMode.Style)]
        public bool SnapToIntegers { get; set; }

        /// <summary>
        /// Visible range of the Dope Sheet
        /// </summary>
        public point VisibleRange { get; set; }

        /// <summary>
        /// How many pixels per key
        /// </summary>
        public float KeyWidth { get; set; }

        [CSS("clamp_min", "Whether to clamp to minimum range", eCSSMode.Style)]
        public bool ClampToRangeMin { get; set; }
        [CSS("clamp_max", "Whether to clamp to maximum range", eCSSMode.Style)]
        public bool ClampToRangeMax { get; set; }
        [CSS("clamp_end", "Whether to clamp to end of sheet, if such a thing is well-defined", eCSSMode.Style)]
        public bool ClampToEnd { get; set; }

        [CSS("line_color", "the color of the line spanning across all rows", eCSSMode.Style)]
        public Colour LineColor { get; set; }

        [CSS("line_offset_x", "the relative x offset at which to draw the line from this pin", eCSSMode.Style)]
        public GUIAlignmentInput LineOffsetX { get; set; }
        [CSS("line_offset_y", "the relative y offset at which to draw the line from this pin", eCSSMode.Style)]
        public GUIAlignmentInput LineOffsetY { get; set; }

        [CSS("style_contains_text", "style applied to this pin if it has label text", eCSSMode.Style)]
        public string StyleContainsText { get; set; }
        [CSS("style_no_text", "style applied to this pin if it does not have any label text", eCSSMode.Style)]
        public string StyleNoText { get; set; }

        [CSS("text_colour", "label text colour", eCSSMode.Style)]
        public Colour TextColour { get; set; }

        private string m_labelText;
        public string LabelText
        {
            get => m_labelText;
            set
            {
                // An unchanged value returns early, so neither the style swap nor the change
                // notification happens.
                if (m_labelText == value)
                    return;
                m_labelText = value;
                // Null and empty text both select StyleNoText; any other text selects
                // StyleContainsText.
                StyleName = string.IsNullOrEmpty(m_labelText) ? StyleNoText : StyleContainsText;
                OnPropertyChanged(nameof(LabelText));
            }
        }

        private string m_renderCaption;
        public string RenderCaption
        {
            get => m_renderCaption;
            set
            {
                m_renderCaption = value;
            }
        }

        [CSS("pin_graphic_width", "the width of the base of the pin graphic", eCSSMode.Style)]
        public float PinGraphicWidth { get; set; }

        public DopeSheetTimelinePin() : base()
        {
            SnapToIntegers = true;
            ClampToRangeMin = true;
            ClampToRangeMax = true;
            ClampToEnd = true;
            LineColor = Colour.Green;
        }

        protected override void OnMouseDragged(float _prevX, float _newX)
        {
            // hide tooltip if it's showing, we're dragging for goodness sake
            ToolTipInfo?.ToolTip?.DeactivateToolTip(false);

            float newkey = 0f;
            if (IntegerKeys)
            {
                // With integer keys the absolute pointer position picks the slot, offset by half a
                // key. For example, KeyWidth 10 and _newX 27 give (27 - 5) / 10 = 2.2, truncated
                // to key 2.
                newkey = (int)((_newX - KeyWidth * 0.5f) / KeyWidth);
            }
            else
            {
                // Otherwise the drag moves the key by the pixel delta over KeyWidth. For example,
                // Key 3, a 15-pixel move and KeyWidth 10 give 4.5, which is then passed to
                // SnapToKey when SnapToIntegers is set.
                float f = Key + ((_newX - _prevX) / KeyWidth);
                newkey = (SnapToIntegers ? SequenceUtils.SnapToKey(f, 0.5f, ref m_snapped) : f);
            }

            //Don't allow negative positions
            if (newkey < 0)
            {
                newkey = 0;
            }

            // A first equality check skips all clamping when the pointer has not moved the key.
            if (Key == newkey)
                return;

            if (VisibleRange != null)
            {
                // Min and max range clamps are exclusive branches, so only one applies per drag.
                if (ClampToRangeMin && newkey < VisibleRange.x + ClampMinOffset)
                {
                    newkey = VisibleRange.x + ClampMinOffset;
                }
                else if (ClampToRangeMax && newkey > VisibleRange.y - 0.0001f + ClampMaxOffset)
                {
                    // Subtracting 0.0001 keeps the key just below the upper bound. For example,
                    // VisibleRange.y 100 with offset 0 gives 99.9999.
                    newkey = VisibleRange.y - 0.0001f + ClampMaxOffset;
                }
            }
            // The end clamp runs after the range clamps, so Length - 0.0001 wins when it is lower.
            if (ClampToEnd && newkey > Length - 0.0001f)
            {
                newkey = Length - 0.0001f;
            }

            // The second equality check catches clamping that brought the key back to its current
            // value, so Key is not reassigned.
            if (Key == newkey)
                return;

            Key = newkey;
        }
    }
}
