/*
 * Holds the smart guide preferences, each property tagged with a Prefs attribute that names its
 * preference key and type. The constructor gives the starting values: guides, rulers and ruler
 * snapping on, and a snap distance of 6.
 */
namespace SolbeTec.GUI
{

	using SolbeTec.Core.Utils;
	using SolbeTec.Core.Utils.Preferences;
	using SolbeTec.Graphics;

	public class SmartGuideSettings
	{
		public const string EnableGuidesPref = "EnableSmartGuides";

		[Prefs(EnableGuidesPref, 10, "Enable smart guides", "SmartGuidePref_EnableGuides", ePrefType.boolean, new object[] { })]
		public bool EnableGuides { get; set; }

		public const string EnableRulersPref = "EnableRulers";

		[Prefs(EnableRulersPref, 20, "Enable smart guide rulers", "SmartGuidePref_EnableRulers", ePrefType.boolean, new object[] { })]
		public bool EnableRulers { get; set; }

		public const string SnapRulersPref = "SnapRulers";

		[Prefs(SnapRulersPref, 20, "snap dragged rulers", "SmartGuidePref_SnapRulers", ePrefType.boolean, new object[] { })]
		public bool SnapRulers { get; set; }

		public const string SnapDistancePref = "SnapTolerance";

		/// <summary>
		/// Its label calls this a DPI pixel threshold; the slider is given 0 and 20 as extra
		/// arguments.
		/// </summary>
		[Prefs(SnapDistancePref, 30, "snap dpi pixel threshold", "SmartGuidePref_SnapDistance", ePrefType.slider, new object[] {0, 20})]
		public int SnapDistance { get; set; }

		public SmartGuideSettings()
		{
			EnableGuides = true;
			EnableRulers = true;
			SnapRulers = true;
			SnapDistance = 6;
		}
	}
}
