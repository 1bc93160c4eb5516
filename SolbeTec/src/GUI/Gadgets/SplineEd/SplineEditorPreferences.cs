/*
 * Holds the spline editor's colours, anchor sizes, line width and insertion precision. Each is
 * exposed as a preference through a Prefs attribute under "cloud.Spline Editor", and each colour
 * also has a CSS key. The constructor assigns defaults to every property and then passes the
 * object to StyleManager.Set with "spline_default_colours".
 */
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Resources;
using SolbeTec.Runtime;


using Path = System.IO.Path;
using SolbeTec.GUI.Styles;

namespace SolbeTec.GUI.Gadgets.SplineEd
{
    public class SplineEditorPreferences
    {
        /// <summary>
        /// Each colour carries two keys: a CSS key for styles and a Prefs key with its prompt text
        /// and resource name.
        /// </summary>
        [CSS("spline_line_colour", "Colour of the line in the spline editor", eCSSMode.Style)]
        [Prefs("cloud.Spline Editor.Line Colour", "The colour applied to the path:", "patheditor_linecolour", ePrefType.colour)]
		public Colour LineColour { get; set; }

        [CSS("spline_line_highlight", "The color applied to the highlighted path segments", eCSSMode.Style)]
        [Prefs("cloud.Spline Editor.Line Highlight", "The colour applied to highlighted path segments:", "patheditor_linehighlight", ePrefType.colour)]
		public Colour LineSelectedColour { get; set; }

        [CSS("spline_line_error", "The colour applied to an invalid path", eCSSMode.Style)]
        [Prefs("cloud.Spline Editor.Line Error Colour", "The colour applied to an invalid path:", "patheditor_lineerrorcolour", ePrefType.colour)]
        public Colour LineErrorColour { get; set; }

        [CSS("spline_anchor_colour", "The colour applied to anchor points", eCSSMode.Style)]
        [Prefs("cloud.Spline Editor.Anchor Colour", "The colour applied to anchor points:", "patheditor_anchorcolour", ePrefType.colour)]
        public Colour AnchorColour { get; set; }

        [CSS("spline_anchor_error", "The colour applied to an invalid anchor", eCSSMode.Style)]
        [Prefs("cloud.Spline Editor.Anchor Error Colour", "The colour applied to an invalid anchor:", "patheditor_anchorerrorcolour", ePrefType.colour)]
        public Colour AnchorErrorColour { get; set; }

        [CSS("spline_anchor_highlight", "The colour applied to highlighted anchor points", eCSSMode.Style)]
        [Prefs("cloud.Spline Editor.Anchor Highlight", "The colour applied to highlighted anchor points:", "patheditor_anchorhighlight", ePrefType.colour)]
		public Colour SelectedAnchorColour { get; set; }

        [CSS("spline_anchor_error_highlight", "The colour applied to invalid highlighted anchor points", eCSSMode.Style)]
        [Prefs("cloud.Spline Editor.Anchor Error Highlight", "The colour applied to invalid highlighted anchor points:", "patheditor_anchorerrorhighlight", ePrefType.colour)]
		public Colour SelectedAnchorErrorColour { get; set; }

        [CSS("spline_anchor_active", "The colour applied to active anchor points", eCSSMode.Style)]
        [Prefs("cloud.Spline Editor.Anchor Active", "The colour applied to active anchor points:", "patheditor_anchoractive", ePrefType.colour)]
		public Colour ActiveAnchorColour { get; set; }

        [CSS("spline_anchor_error_active", "The colour applied to active invalid anchor points", eCSSMode.Style)]
        [Prefs("cloud.Spline Editor.Anchor Error Active", "The colour applied to active invalid anchor points:", "patheditor_anchorerroractive", ePrefType.colour)]
        public Colour ActiveErrorAnchorColour { get; set; }

        /// <summary>
        /// Slider bounded from 1 to 100 pixels; the constructor starts it at 20.
        /// </summary>
        [Prefs("cloud.Spline Editor.Insertion Precision", 1, "The precision (in pixels) needed to insert a point on a path segment:", "patheditor_insertionprecision", ePrefType.slider, new object[] { 1, 100 })]
        public int LineSelectionPrecision { get; set; }

        /// <summary>
        /// Slider bounded from 1 to 64; the constructor sets both width and height to 8.
        /// </summary>
        [Prefs("cloud.Spline Editor.Anchor Width", 4, "The width of the anchor points:", "patheditor_anchorwidth", ePrefType.slider, new object[] { 1, 64 })]
        public int AnchorWidth { get; set; }

        [Prefs("cloud.Spline Editor.Anchor Height", 5, "The height of the anchor points:", "patheditor_anchorheight", ePrefType.slider, new object[] { 1, 64 })]
        public int AnchorHeight { get; set; }

        /// <summary>
        /// Unlike the integer sliders, this one takes fractional bounds, 0.1 to 10.0, and starts at
        /// 1.0f.
        /// </summary>
        [Prefs("cloud.Spline Editor.Spline Width", 6, "the width of the spline", "patheditor_splinewidth", ePrefType.slider, new object[] { 0.1, 10.0 } )]
        public float SplineWidth { get; set; }

        [CSS("spline_mask", "The colour applied to the mask overlay", eCSSMode.Style)]
        [Prefs("cloud.Spline Editor.Mask Colour", "The colour applied to the mask overlay:", "patheditor_maskcolour", ePrefType.colour)]
		public Colour MaskColour { get; set; }

        /// <summary>
        /// The defaults are assigned first so that every property has a value before
        /// StyleManager.Set runs.
        /// </summary>
        public SplineEditorPreferences()
        {
            LineColour = (Colour)"#FF999999";
            LineSelectedColour = (Colour)"#FFFFA500";
            AnchorColour = (Colour)"#FF666666";           
            ActiveAnchorColour = Colour.White;
            SelectedAnchorColour = Colour.LightBlue;
            MaskColour = Colour.DarkGray;
			LineErrorColour = Colour.Red;
            AnchorErrorColour = Colour.DarkRed;
            ActiveErrorAnchorColour = Colour.Red;
            SelectedAnchorErrorColour = Colour.Orange;
            
            LineSelectionPrecision = 20;
			// A chained assignment gives both anchor dimensions the same default of 8.
			AnchorWidth = AnchorHeight = 8;
			SplineWidth = 1.0f;

            // Runs after all the defaults, so nothing assigned above comes after whatever it
            // applies.
            StyleManager.Set(this, "spline_default_colours");

        }
    }
}
