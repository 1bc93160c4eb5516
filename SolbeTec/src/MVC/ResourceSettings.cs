/*
 * Holds the editor defaults for new rooms, sprites, sequences, nine-slice guides, events and
 * scripts, each as a property whose Prefs attribute binds it to a preference key. The constructor
 * assigns built-in defaults, then registers a callback tied to the ide_loaded command that
 * normalises the stored default event and script comments and writes them back. It finally passes
 * the instance to the style manager, which sees the three properties that also carry CSS
 * attributes. The public constants repeat keys used in several attributes, so other code can read
 * those preferences by name.
 */
using System;
using System.ComponentModel;
using SolbeTec.Plugins;

using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Styles;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;

using static SolbeTec.GUI.Gadgets.ConfirmDialog;

namespace SolbeTec.MVC
{
	public class ResourceSettings
    {
        //Confirm preferences for Room Editor
        public const string ItemFrozenConfirmation = "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm";
        /// <summary>
        /// Each confirm key here, like ItemFrozenConfirmation above, repeats the Prefs key of a
        /// Room_*Confirm property below, so the two must be edited together or lookups by constant
        /// miss the stored value.
        /// </summary>
        public const string LayerFrozenConfirmation = "cloud.Room Editor.Confirm Dialogs.LayerFrozenConfirm";
        public const string ItemOwnerLayerFrozenConfirmation = "cloud.Room Editor.Confirm Dialogs.ItemOwnerLayerFrozenConfirm";
        public const string LayerAutoDepthConfirmation = "cloud.Room Editor.Confirm Dialogs.LayerAutoDepthConfirm";

        //Project settings
        public const string ProjectDefaultDrawColour = "cloud.General Settings.Resources.ProjectDefaultDrawColour";
        public const string ProjectDefaultWindowColour = "cloud.General Settings.Resources.ProjectDefaultWindowColour";

        //Nineslice preferences
        public const string NinesliceGuideColourLeftPref	 = "cloud.Sprite Editor.Nineslice.LeftGuideColour";
	    public const string NinesliceGuideColourRightPref	 = "cloud.Sprite Editor.Nineslice.RightGuideColour";
	    public const string NinesliceGuideColourTopPref 	 = "cloud.Sprite Editor.Nineslice.TopGuideColour";
	    public const string NinesliceGuideColourBottomPref 	 = "cloud.Sprite Editor.Nineslice.BottomGuideColour";
	    public const string NinesliceHighlightColourPref	 = "cloud.Sprite Editor.Nineslice.HighlightColour";
	    public const string NinesliceHighlightStylePref		 = "cloud.Sprite Editor.Nineslice.HighlightStyle";

        //New sprite default preferences
        public const string DefaultSpriteOriginName = "cloud.Sprite Editor.Default Sprite Origin";
        /// <summary>
        /// DefaultSpriteOriginName and this constant are passed directly into the Prefs attributes
        /// of DefaultSpriteOrigin and DefaultSpriteCollisionMaskKind, so those keys cannot drift
        /// apart.
        /// </summary>
        public const string DefaultSpriteCollisionMaskKindName = "cloud.Sprite Editor.Default Sprite Collision Mask Kind";

        public const string GhostEventAlpha				= "cloud.Object Editor.ghosteventalpha";
		/// <summary>
		/// The event and script comment keys start with machine. rather than cloud., unlike most
		/// keys here; DefaultEventComment and Script_DefaultCommentPref are both read and rewritten
		/// by the callback registered in the constructor.
		/// </summary>
		public const string EventShowDefaultCommentPref = "machine.Object Editor.showdefaulthelp";
		public const string DefaultEventComment			= "machine.Object Editor.defaultcomment";
		public const string EventLabelFormatPref		= "cloud.Object Editor.eventlabelformat";

		public const string Script_ShowDefaultCommentPref 	= "machine.Script Editor.showdefaultcomment";
		public const string Script_DefaultCommentPref		= "machine.Script Editor.defaultcomment";


        public ResourceSettings()
        {
			// Sequences
			DefaultShowBackdrop  = true;
			// Sequence backdrops default to the same 1366 by 768 size as new rooms below.
			DefaultBackdropWidth = 1366;
			DefaultBackdropHeight = 768;

			//Rooms
			Room_AddDefaultLayers = true;
			Room_DefaultBackgroundColour = Colour.Black;
			Room_DefaultWidth = 1366;
			Room_DefaultHeight = 768;
			Room_DefaultLayerDepthStep = 100;

			//Sprites
			Sprite_DefaultWidth = 64;
			Sprite_DefaultHeight = 64;

			// All four confirmations start at ShowDialog; the auto-depth one uses
			// eStandardConfirmPreference and the three frozen warnings
			// eStandardAcceptancePreference, matching their property types.
			Room_LayerAutoDepthConfirm = eStandardConfirmPreference.ShowDialog;
			Room_LayerFrozenConfirm = eStandardAcceptancePreference.ShowDialog;
			Room_ItemFrozenConfirm = eStandardAcceptancePreference.ShowDialog;
			Room_ItemOwnerLayerFrozenConfirm = eStandardAcceptancePreference.ShowDialog;

			Sprite_DefaultSpriteAnimMode = eAnimSpeedType.FramesPerSecond;
			Sprite_DefaultSpriteAnimSpeed = 30;
            DefaultSpriteOrigin = eOrigin.TopLeft;
            DefaultSpriteCollisionMaskKind = eSpriteColKind.Rectangle;

			//Sprite Nineslice editor
			NinesliceLeftGuideColour = new Colour(0xFFFF00FF);
			NinesliceRightGuideColour = new Colour(0xFFFF00FF);
			NinesliceTopGuideColour = new Colour(0xFFFF00FF);
			NinesliceBottomGuideColour = new Colour(0xFFFF00FF);
			// The highlight has its own colour value, separate from the single value shared by all
			// four guide colours above.
			NinesliceHighlightColour = new Colour(0x66FF8A00);
			NinesliceHighlightStyle = GMNineSliceData.eHighlightStyle.Pattern;

			//Events
            Event_ShowDefaultComment = true;
			// Starts empty so the callback below builds the comment by appending to an empty
			// string; if the callback never runs, the property stays empty rather than null.
			Event_DefaultComment = "";
			EventLabelFormat = "description";

			InheritedEventAlpha = 0.5f;

            Script_ShowDefaultComment = true;
			Script_DefaultComment = string.Empty;

            // The lambda is wrapped and registered here, not run; the last three arguments name it
            // and tie it to the ide_loaded command. When run, it rebuilds both default comments
            // from the stored preferences, falls back to localised text when a preference is null
            // or empty, and saves the results back.
            Command.add(new CommandCall_NoReturn(() => {
				string comment = PreferencesManager.Get<string>(DefaultEventComment, false);
				if (String.IsNullOrEmpty(comment))
				{
					// Fallback when nothing is stored; the same language key is the last argument
					// of Event_DefaultComment's Prefs attribute.
					comment = Language.GetString("ObjectEditor_DefaultCodeComment");
				}
				// The separators are literal backslash sequences as well as control characters, so a
				// stored comment written as "a\nb" splits into two lines; empty pieces are
				// dropped, so blank lines in the comment are lost.
				var commentlines = comment.Split(new string[] { "\\r\\n", "\\r", "\\n", "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);

				// Each piece gets a trailing Environment.NewLine, so a stored "a\nb" with a
				// literal backslash becomes "a", newline, "b", newline, appended to
				// Event_DefaultComment.
				foreach (string line in commentlines)
				{
					Event_DefaultComment += line + Environment.NewLine;
				}
				// The rebuilt text is stored with real line breaks, so a later run splits it on
				// the control-character separators instead of the escape sequences.
				PreferencesManager.Set(DefaultEventComment, Event_DefaultComment);

				comment = PreferencesManager.Get<string>(Script_DefaultCommentPref, false);
				if (String.IsNullOrEmpty(comment))
				{
					comment = Language.GetString("GMScript_DefaultComment");
				}
				// Unlike the event comment, only literal backslash sequences separate pieces here,
				// so a stored comment that already holds real line breaks stays one piece.
				commentlines = comment.Split(new string[] { "\\r\\n", "\\r", "\\n" }, StringSplitOptions.RemoveEmptyEntries);
				for(int i = 0; i < commentlines.Length; i++)
				{
					Script_DefaultComment += commentlines[i];
					// Newlines go only between pieces: "x\ny" with a literal backslash becomes
					// "x", newline, "y", with no trailing newline, unlike the event comment.
					if (i != commentlines.Length - 1)
					{
						Script_DefaultComment += Environment.NewLine;
					}
				}
				// Stored with real line breaks, which the literal-only split above leaves intact
				// on a later run.
				PreferencesManager.Set(Script_DefaultCommentPref, Script_DefaultComment);
			}), "ResourceSettings_OnIDELoaded", "ide_loaded", "On IDE Loaded");

            // Called after every default is assigned, so the constructor does not overwrite what
            // the style manager sets; Room_DefaultBackgroundColour, Project_DefaultDrawColour and
            // Project_DefaultWindowColour are the properties here with CSS attributes.
            StyleManager.Set(this, "room_defaults");
        }

		/// <summary>
		/// Each Prefs attribute names the preference key its property is bound to; the constants at
		/// the top must use the same strings.
		/// </summary>
		[Prefs("cloud.Room Editor.AddDefaultLayers", 7, "Add default layers when creating a new room?", "adddefaultlayers_description", ePrefType.boolean)]
		public bool Room_AddDefaultLayers {get; set;}

		[Prefs("cloud.Room Editor.DefaultBackgroundColour", "The colour for the default background layer added to new rooms", "defaultbackgroundroomcolour_description", ePrefType.colour)]
		[CSS("background_colour", "The colour for the default background layer added to new rooms", eCSSMode.Style)]
		public Colour Room_DefaultBackgroundColour {get; set;}
		
		[Prefs("cloud.Room Editor.DefaultWidth", 5, "The default width of a new room", "roomdefaultwidth", ePrefType.text_int, 1)]
		public int Room_DefaultWidth {get; set;}

		[Prefs("cloud.Room Editor.DefaultHeight", 6, "The default height of a new room", "roomdefaultheight", ePrefType.text_int, 1)]
		public int Room_DefaultHeight {get; set;}

		[Prefs("cloud.Room Editor.DefaultLayerDepthStep", 4, "The default increment in depth between room layers", "roomdefaultstep", ePrefType.text_int, 0, 99999)]
		public int Room_DefaultLayerDepthStep {get; set;}

		/// <summary>
		/// This key equals LayerAutoDepthConfirmation; the three frozen-warning keys below likewise
		/// match their constants.
		/// </summary>
		[Prefs("cloud.Room Editor.Confirm Dialogs.LayerAutoDepthConfirm", "Automatic choice for updating layer depths automatically", "room_autodepthchoice", ePrefType.Enum, false, false)]
		public eStandardConfirmPreference Room_LayerAutoDepthConfirm {get; set;}

		[Prefs("cloud.Room Editor.Confirm Dialogs.LayerFrozenConfirm", "Automatic choice for layer frozen warning", "room_frozenlayerchoice", ePrefType.Enum, false, false)]
		public eStandardAcceptancePreference Room_LayerFrozenConfirm {get; set;}

		[Prefs("cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm", "Automatic choice for item frozen warning", "room_frozenitemchoice", ePrefType.Enum, false, false)]
		public eStandardAcceptancePreference Room_ItemFrozenConfirm {get; set;}

		[Prefs("cloud.Room Editor.Confirm Dialogs.ItemOwnerLayerFrozenConfirm", "Automatic choice for item owner layer frozen warning", "room_frozenownerlayerchoice", ePrefType.Enum, false, false)]
		public eStandardAcceptancePreference Room_ItemOwnerLayerFrozenConfirm {get; set;}


		[Prefs("cloud.Sprite Editor.DefaultAnimMode", 100, "The default animation mode for the sprite", "spriteanimmode", ePrefType.Enum, false, false)]
		public eAnimSpeedType Sprite_DefaultSpriteAnimMode { get; set; }

		[Prefs("cloud.Sprite Editor.DefaultAnimSpeed", 200, "The default animation speed for the sprite", "spriteanimspeed", ePrefType.text_int, 0)]
		public int Sprite_DefaultSpriteAnimSpeed { get; set; }

		[Prefs("cloud.Sprite Editor.NewSpriteWidth", "The default width for new sprites", "NewSpriteWidth", ePrefType.text_int, 1, 4096)]
		public int Sprite_DefaultWidth {get; set;}

		[Prefs("cloud.Sprite Editor.NewSpriteHeight", "The default height for new sprites", "NewSpriteHeight", ePrefType.text_int, 1, 4096)]
		public int Sprite_DefaultHeight {get; set;}
        
		[Prefs("cloud.Sprite Editor.Nineslice.LeftGuideColour", 0, "nineslice default guide colour", "NineslicePref_LeftGuideColour", ePrefType.colour)]
		public Colour NinesliceLeftGuideColour {get; set;}

		[Prefs("cloud.Sprite Editor.Nineslice.RightGuideColour", 10, "nineslice default guide colour", "NineslicePref_RightGuideColour", ePrefType.colour)]
		public Colour NinesliceRightGuideColour {get; set;}

		[Prefs("cloud.Sprite Editor.Nineslice.TopGuideColour", 20, "nineslice default guide colour", "NineslicePref_TopGuideColour", ePrefType.colour)]
		public Colour NinesliceTopGuideColour {get; set;}

		[Prefs("cloud.Sprite Editor.Nineslice.BottomGuideColour", 30, "nineslice default guide colour", "NineslicePref_BottomGuideColour", ePrefType.colour)]
		public Colour NinesliceBottomGuideColour {get; set;}

		/// <summary>
		/// The two project colours get their defaults from initialisers, which run before the
		/// constructor body, because the constructor never assigns them.
		/// </summary>
		[Prefs("cloud.General Settings.Resources.ProjectDefaultDrawColour", "the default project draw colour in the runner", "defaultprojectdrawcolour_description", ePrefType.colour)]
		[CSS("default_draw_colour", "the default project draw colour in the runner", eCSSMode.Style)]
		public Colour Project_DefaultDrawColour { get; set; } = Colour.White;

		[Prefs("cloud.General Settings.Resources.ProjectDefaultWindowColour", "the default project window colour in the runner", "defaultprojectwindowcolour_description", ePrefType.colour)]
		[CSS("default_window_colour", "the default project window colour in the runner", eCSSMode.Style)]
		public Colour Project_DefaultWindowColour { get; set; } = Colour.Black;

		[Prefs("cloud.Sprite Editor.Nineslice.HighlightColour", 40, "nineslice default highlight colour", "NineslicePref_HighlightColour", ePrefType.colour)]
		public Colour NinesliceHighlightColour {get; set;}

		[Prefs("cloud.Sprite Editor.Nineslice.HighlightStyle", 50, "nineslice default highlight style", "NineslicePref_HighlightStyle", ePrefType.Enum)]
		public GMNineSliceData.eHighlightStyle NinesliceHighlightStyle {get; set;}

		[Prefs("cloud.Sequences.Default Show Backdrop", "Show backdrop on newly created sequences", "SequenceEditor_Pref_ShowBackdrop", ePrefType.boolean)]
		public bool DefaultShowBackdrop { get; set; }

		[Prefs("cloud.Sequences.Default Backdrop Width", "Backdrop width on newly created sequences", "SequenceEditor_Pref_BackdropWidth", ePrefType.text_int)]
		public int DefaultBackdropWidth { get; set; }

		[Prefs("cloud.Sequences.Default Backdrop Height", "Backdrop height on newly created sequences", "SequenceEditor_Pref_BackdropHeight", ePrefType.text_int)]
		public int DefaultBackdropHeight { get; set; }

        [Prefs(DefaultSpriteOriginName, 0, "Default origin for new sprites", "ResourcePrefs_DefaultSpriteOrigin", ePrefType.Enum, false, false)]
        public eOrigin DefaultSpriteOrigin { get; set; }

        [Prefs(DefaultSpriteCollisionMaskKindName, 0, "Default collision mask kind for new sprites", "ResourcePrefs_DefaultSpriteCollisionMaskKind", ePrefType.Enum, false, false)]
        public eSpriteColKind DefaultSpriteCollisionMaskKind { get; set; }

        [Prefs("cloud.Object Editor.ghosteventalpha", 10, "Inherited Events Alpha", "ObjectEditor_InheritedEventAlpha", ePrefType.text_float, 0.1, 1.0)]
		public float InheritedEventAlpha { get; set; }

		[Prefs("machine.Object Editor.showdefaulthelp", "Show default help comment in new events?", "ObjectEditor_ShowDefaultHelpPref", ePrefType.boolean)]
		public bool Event_ShowDefaultComment { get; set; }

		/// <summary>
		/// The final argument is the same language key the callback falls back to when no event
		/// comment is stored.
		/// </summary>
		[Prefs("machine.Object Editor.defaultcomment", "Default Event Comment", "ObjectEditor_DefaultEventComment", ePrefType.text_multiline, "ObjectEditor_DefaultCodeComment")]
		public string Event_DefaultComment { get; set; }

		[Prefs("cloud.Object Editor.eventlabelformat", "format of object editor event labels", "ObjectEditor_EventFormatPref", ePrefType.text_string)]
		public string EventLabelFormat { get; set; }


		[Prefs("machine.Script Editor.showdefaultcomment", "Show default help comment in new scripts?", "ScriptEditor_ShowDefaultCommentPref", ePrefType.boolean)]
		public bool Script_ShowDefaultComment { get; set; }

		/// <summary>
		/// Its final argument is the fallback language key the callback uses for the script
		/// comment.
		/// </summary>
		[Prefs("machine.Script Editor.defaultcomment", "Default Event Comment", "ScriptEditor_DefaultScriptCommentLabel", ePrefType.text_multiline, "GMScript_DefaultComment")]
		public string Script_DefaultComment { get; set; }
    }
}
