/*
 * Holds the sequence editor's user preferences together with their defaults. Properties tagged
 * with Prefs attributes are bound to dotted key strings, and several of those keys are public
 * constants so other code can refer to the same strings. The remaining properties are plain
 * settings. Defaults come either from property initializers or from the constructor, and the
 * initializers are applied before the constructor body runs.
 */
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets;
using static SolbeTec.GUI.Gadgets.ConfirmDialog;
using SolbeTec.Sequences;
using eStandardAcceptancePreference = SolbeTec.GUI.Gadgets.ConfirmDialog.eStandardAcceptancePreference;

// ReSharper disable CheckNamespace
namespace Alice.Modules.Sequence
{
	public class SequencePrefs
	{
		/// <summary>
		/// These key strings are shared between the Prefs attributes below and any caller that uses
		/// the same preference by key. Changing a string here also changes the key of every
		/// attribute that refers to it.
		/// </summary>
		public const string ParameterAddedDialog = "machine.Sequences.Confirm Dialogs.Parameter Added Dialog";
		public const string DeleteTagDialog = "machine.Sequences.Confirm Dialogs.Delete Tag Dialog";
		public const string CanvasThickness = "machine.Sequences.Chain Thickness";
		public const string CanvasChainColor = "machine.Sequences.Chain Color";
		public const string CanvasChainSegments = "machine.Sequences.Chain Segments";
		public const string TranslationPathDistance = "machine.Sequences.Translation Path Insertion";
		public const string AddActionConfirmationResponse = "machine.Sequences.Add Action Dialog";
		public const string CreateDefaultParameterTracksPref = "machine.Sequences.Create Default Parameter Tracks";
		public const string AutoStretchTracksPref = "machine.Sequences.Automatically Stretch Newly Added Assets";
		public const string SmartGuideSettingsPref = "machine.Sequences.Smart Guides";

		[Prefs("cloud.Sequences.Stop Playback Canvas Click", "Pause when clicking on canvas", "SequenceEditor_Pref_PauseCanvas")]
		public bool PauseClickCanvasPref { get; set; }

		/// <summary>
		/// Held as a whole number of milliseconds; the constructor sets it to 1000, which is one
		/// second.
		/// </summary>
		[Prefs("cloud.Sequences.Overlap Selection Delay", "Overlap Selection Delay (Milliseconds)", "SequenceEditor_Pref_OverlapDelay", ePrefType.text_int)]
		public int OverlapGadgetDelayMs { get; set; }

		public eStandardAcceptancePreference ShowParameterAddedDialog { get; set; }
		public eStandardAcceptancePreference ShowTagRemoveDialog { get; set; }
		public eStandardAcceptancePreference EventConvertDnDChoice { get; set; }
		public eStandardAcceptancePreference EventDeletionChoice { get; set; }

		/// <summary>
		/// The constructor's default of 6 lies inside the 2 and 128 passed to this attribute.
		/// </summary>
		[Prefs(TranslationPathDistance, "Translation path point insertion margin", "SequencePref_TranslationPathInsertion", ePrefType.text_int, 2, 128)]
		public int TranslationPathInsertionMargin { get; set; }

		public eStandardAcceptancePreference AddActionConfirmation { get; set; }

		[Prefs(CreateDefaultParameterTracksPref, "Create default parameters for all assets added", "SequencePref_CreateDefaultParameterTracks", ePrefType.boolean)]
		public bool CreateDefaultParameterTracks { get; set; }
		/// <summary>
		/// Not assigned in the constructor, so it starts as false, the bool default.
		/// </summary>
		[Prefs(AutoStretchTracksPref, "Create default parameters for all assets added", "SequencePref_AutoStretchResources", ePrefType.boolean)]
		public bool AutoStretchTracks { get; set; }

		[Prefs("machine.Sequences.CurveTrackHeight", "Height of anim curve track in dopesheet", "SequencePref_CurveTrackHeight", ePrefType.Enum, new object[] {false, false})]
		public eCurveTrackHeight CurveTrackHeight { get; set; }

		/// <summary>
		/// Marked as a children preference, so its value is a whole SmartGuideSettings object
		/// rather than a single field.
		/// </summary>
		[Prefs(SmartGuideSettingsPref, "smart guide settings", null, ePrefType.children)]
		public SolbeTec.GUI.SmartGuideSettings SmartGuidePrefs { get; set; }

		/// <summary>
		/// Carries no Prefs attribute, and its default of 48 comes only from this initializer.
		/// </summary>
		public int ChainRenderingSoftness { get; set; } = 48;

		/// <summary>
		/// Typed as eStandardConfirmPreference, whereas the other confirmation choices here use
		/// eStandardAcceptancePreference, so it takes values from a different enum.
		/// </summary>
		[Prefs("machine.Sequences.Confirm Dialogs.EmbedCurve", "confirm choice for embedding edited keyframe curve", "SequencePref_ConfirmEmbed", ePrefType.Enum, new object[] {false, false})]
		public eStandardConfirmPreference ConfirmEmbedCurve { get; set; }

		[Prefs("machine.Sequences.Confirm Dialogs.ConvertKeys", "confirm choice for converting to keys", "SequencePref_ConvertToKeys", ePrefType.Enum, new object[] { false, false })]
		public eStandardAcceptancePreference ConfirmConvertKeys { get; set; }

		/// <summary>
		/// Described as the default text for a new text track; the constructor fills it so it
		/// starts non-empty.
		/// </summary>
		[Prefs("machine.Sequences.TextTrackDefaultText", "default text for new text track", "SequencePref_TextTrackDefault", ePrefType.text_string)]
		public string TextTrackDefaultText { get; set; }

		[Prefs("machine.Sequences.InspectorSelectionColour", "inspector selection colour", "roomeditor_inspectorselectcolour", ePrefType.colour)]
		public Colour InspectorSelectionColour { get; set; }

		/// <summary>The chain the action window draws from the acting item to its target.</summary>
		[Prefs(CanvasChainSegments, "chain segments", "SequencePref_ChainSegments", ePrefType.text_int, 2, 64)]
		public int ChainSegments { get; set; } = 16;
		/// <summary>
		/// Its default of 2 sits inside the 1 to 8 passed to the attribute, just as ChainSegments'
		/// 16 sits inside 2 to 64.
		/// </summary>
		[Prefs(CanvasThickness, "chain thickness", "SequencePref_ChainThickness", ePrefType.text_int, 1, 8)]
		public int ChainThickness { get; set; } = 2;
		[Prefs(CanvasChainColor, "chain colour", "SequencePref_ChainColor", ePrefType.colour)]
		public Colour ChainColor { get; set; } = new Colour(0xFFFFFFFF);

		/// <summary>
		/// Every confirmation choice starts at ShowDialog, so each dialog appears until the
		/// user picks a lasting answer.
		/// </summary>
		public SequencePrefs()
		{
			// Only defaults not given by property initializers are assigned here. ChainSegments,
			// ChainThickness, ChainColor and ChainRenderingSoftness keep their initializer values
			// because this body does not touch them.
			TranslationPathInsertionMargin = 6;
			
			OverlapGadgetDelayMs = 1000;

			PauseClickCanvasPref = true;

			AddActionConfirmation = eStandardAcceptancePreference.ShowDialog;
			ShowParameterAddedDialog = eStandardAcceptancePreference.ShowDialog;
			ShowTagRemoveDialog = eStandardAcceptancePreference.ShowDialog;
			EventConvertDnDChoice = eStandardAcceptancePreference.ShowDialog;
			EventDeletionChoice = eStandardAcceptancePreference.ShowDialog;
			ConfirmEmbedCurve = eStandardConfirmPreference.ShowDialog;
			ConfirmConvertKeys = eStandardAcceptancePreference.ShowDialog;

			CurveTrackHeight = eCurveTrackHeight.Double;
			CreateDefaultParameterTracks = false;

			// Created here so the nested settings object is not null once construction finishes.
			SmartGuidePrefs = new SolbeTec.GUI.SmartGuideSettings();
			TextTrackDefaultText = "Lorem Ipsum";
			InspectorSelectionColour = new Colour(0xFF0000FF);
		}
	}
}
