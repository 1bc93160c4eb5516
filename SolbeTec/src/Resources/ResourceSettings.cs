/*
 * Holds the editor preferences for rooms, sprites, sequences, the object and script editors,
 * project colours and external editor paths as properties, each tied to a key string by a Prefs
 * attribute. The public constants give other code those same keys without retyping them, and every
 * key begins with either "cloud." or "machine.". The constructor gives every property a default
 * value. It then registers a command that later normalises the line breaks of the two stored
 * default-comment preferences and writes them back. Last, it passes the instance to StyleManager
 * under "room_defaults".
 */
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Plugins;

namespace SolbeTec.Resources
{
    /// <summary>
    /// Class:      ResourceSettings
    /// Purpose:    To store all preferences relating to resources
    /// </summary>
    public class ResourceSettings
    {
        #region Consts

        /// <summary>
        /// These four keys are reused as the Prefs keys of the Room_* confirm properties below, so
        /// the stored dialog choice and the property share one key.
        /// </summary>
        public const string ItemFrozenConfirmation = "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm";
        public const string LayerFrozenConfirmation = "cloud.Room Editor.Confirm Dialogs.LayerFrozenConfirm";
        public const string ItemOwnerLayerFrozenConfirmation = "cloud.Room Editor.Confirm Dialogs.ItemOwnerLayerFrozenConfirm";
        public const string LayerAutoDepthConfirmation = "cloud.Room Editor.Confirm Dialogs.LayerAutoDepthConfirm";

        /// <summary>
        /// Keys of Room_DefaultWidth and Room_DefaultHeight, whose constructor defaults are 1366
        /// and 768.
        /// </summary>
        public const string RoomDefaultWidthPref = "cloud.Room Editor.DefaultWidth";
        public const string RoomDefaultHeightPref = "cloud.Room Editor.DefaultHeight";

        /// <summary>
        /// Keys of Project_DefaultDrawColour and Project_DefaultWindowColour, the two properties
        /// that also carry a CSS attribute named after a default colour.
        /// </summary>
        public const string ProjectDefaultDrawColour = "cloud.General Settings.Resources.ProjectDefaultDrawColour";
        public const string ProjectDefaultWindowColour = "cloud.General Settings.Resources.ProjectDefaultWindowColour";

        /// <summary>
        /// Key of SelectKeysTogether.
        /// </summary>
        public const string SequenceSelectTogetherPref = "cloud.Sequences.SelectKeysTogether";

        /// <summary>
        /// These keys start with "machine." rather than "cloud.". Each backs
        /// DefaultIncludedFileMethod or one of the five external editor path properties.
        /// </summary>
        public const string DefaultIncludedFileOpen = "machine.General Settings.Paths.External Editors.DefaultIncludedFileOpen";
        public const string BitmapEditor = "machine.General Settings.Paths.External Editors.Bitmap_Editor";
        public const string SoundEditor = "machine.General Settings.Paths.External Editors.Sound_Editor";
        public const string SWFEditor = "machine.General Settings.Paths.External Editors.SWF_Editor";
        public const string SpineEditor = "machine.General Settings.Paths.External Editors.Spine_Editor";
        public const string SVGEditor = "machine.General Settings.Paths.External Editors.SVG_Editor";

        /// <summary>
        /// The four guide colour properties spell out literal key strings equal to these constants
        /// instead of using them, so changing a constant alone leaves its property on the old key.
        /// </summary>
        public const string NinesliceGuideColourLeftPref = "cloud.Sprite Editor.Nineslice.LeftGuideColour";
        public const string NinesliceGuideColourRightPref = "cloud.Sprite Editor.Nineslice.RightGuideColour";
        public const string NinesliceGuideColourTopPref = "cloud.Sprite Editor.Nineslice.TopGuideColour";
        public const string NinesliceGuideColourBottomPref = "cloud.Sprite Editor.Nineslice.BottomGuideColour";

        /// <summary>
        /// As above, the highlight colour and style properties repeat these strings as literals.
        /// </summary>
        public const string NinesliceHighlightColourPref = "cloud.Sprite Editor.Nineslice.HighlightColour";
        public const string NinesliceHighlightStylePref = "cloud.Sprite Editor.Nineslice.HighlightStyle";

        /// <summary>
        /// Keys of DefaultSpriteOrigin and DefaultSpriteCollisionMaskKind.
        /// </summary>
        public const string DefaultSpriteOriginName = "cloud.Sprite Editor.Default Sprite Origin";
        public const string DefaultSpriteCollisionMaskKindName = "cloud.Sprite Editor.Default Sprite Collision Mask Kind";

        /// <summary>
        /// This key backs InheritedEventAlpha, whose name differs from the constant's.
        /// </summary>
        public const string GhostEventAlpha = "cloud.Object Editor.ghosteventalpha";
        /// <summary>
        /// The default event comment key is read back and rewritten by the command registered in
        /// the constructor.
        /// </summary>
        public const string EventShowDefaultCommentPref = "machine.Object Editor.showdefaulthelp";
        public const string DefaultEventComment = "machine.Object Editor.defaultcomment";
        public const string EventLabelFormatPref = $"cloud.Object Editor.eventlabelformat";

        /// <summary>
        /// Read back and rewritten by that same command for Script_DefaultComment, which is joined
        /// without a trailing newline.
        /// </summary>
        public const string Script_ShowDefaultCommentPref = $"machine.Script Editor.showdefaultcomment";
        public const string Script_DefaultCommentPref = $"machine.Script Editor.defaultcomment";

        #endregion

        #region Preferences

        #region Rooms

        /// <summary>
        /// The key is a literal with no matching constant above; the order number is passed by name
        /// as i:7.
        /// </summary>
        [Prefs("cloud.Room Editor.AddDefaultLayers", i:7, "Add default layers when creating a new room?", "adddefaultlayers_description")]
        public bool Room_AddDefaultLayers { get; set; }

        [Prefs("cloud.Room Editor.DefaultBackgroundColour", "The colour for the default background layer added to new rooms", "defaultbackgroundroomcolour_description", ePrefType.colour)]
        [CSS("background_colour", "The colour for the default background layer added to new rooms", eCSSMode.Style)]
        public Colour Room_DefaultBackgroundColour { get; set; }

        /// <summary>
        /// The constructor default of 1366 is above the 1 passed here, and the height below mirrors
        /// it with 768.
        /// </summary>
        [Prefs(RoomDefaultWidthPref, 5, "The default width of a new room", "roomdefaultwidth", ePrefType.text_int, 1)]
        public int Room_DefaultWidth { get; set; }

        [Prefs(RoomDefaultHeightPref, 6, "The default height of a new room", "roomdefaultheight", ePrefType.text_int, 1)]
        public int Room_DefaultHeight { get; set; }

        /// <summary>
        /// The default step of 100 set in the constructor lies between the 0 and 99999 passed here.
        /// </summary>
        [Prefs("cloud.Room Editor.DefaultLayerDepthStep", 4, "The default increment in depth between room layers", "roomdefaultstep", ePrefType.text_int, 0, 99999)]
        public int Room_DefaultLayerDepthStep { get; set; }

        /// <summary>
        /// Uses eStandardConfirmPreference, while the three frozen warnings below use
        /// eStandardAcceptancePreference; all four start at ShowDialog.
        /// </summary>
        [Prefs(LayerAutoDepthConfirmation, "Automatic choice for updating layer depths automatically", "room_autodepthchoice", ePrefType.Enum, false, false)]
        public ConfirmDialog.eStandardConfirmPreference Room_LayerAutoDepthConfirm { get; set; }

        [Prefs(LayerFrozenConfirmation, "Automatic choice for layer frozen warning", "room_frozenlayerchoice", ePrefType.Enum, false, false)]
        public ConfirmDialog.eStandardAcceptancePreference Room_LayerFrozenConfirm { get; set; }

        [Prefs(ItemFrozenConfirmation, "Automatic choice for item frozen warning", "room_frozenitemchoice", ePrefType.Enum, false, false)]
        public ConfirmDialog.eStandardAcceptancePreference Room_ItemFrozenConfirm { get; set; }

        [Prefs(ItemOwnerLayerFrozenConfirmation, "Automatic choice for item owner layer frozen warning", "room_frozenownerlayerchoice", ePrefType.Enum, false, false)]
        public ConfirmDialog.eStandardAcceptancePreference Room_ItemOwnerLayerFrozenConfirm { get; set; }

        #endregion

        #region Sprites

        /// <summary>
        /// Defaults to FramesPerSecond, with a speed of 30 in the next property.
        /// </summary>
        [Prefs("cloud.Sprite Editor.DefaultAnimMode", 100, "The default animation mode for the sprite", "spriteanimmode", ePrefType.Enum, false, false)]
        public eAnimSpeedType Sprite_DefaultSpriteAnimMode { get; set; }

        [Prefs("cloud.Sprite Editor.DefaultAnimSpeed", 200, "The default animation speed for the sprite", "spriteanimspeed", ePrefType.text_int, 0)]
        public int Sprite_DefaultSpriteAnimSpeed { get; set; }

        /// <summary>
        /// The only float speed; its default of 1.0 lies between the -99 and 99 passed here.
        /// </summary>
        [Prefs("cloud.Sprite Editor.DefaultAnimAssetSpeed", 300, "The default animation speed for the sprite in an asset layer", "spriteanimassetspeed", ePrefType.text_float, -99, 99)]
        public float Sprite_DefaultSpriteAssetLayerAnimSpeed { get; set; }


        /// <summary>
        /// Width and height both default to 64, between the 1 and 4096 passed to each.
        /// </summary>
        [Prefs("cloud.Sprite Editor.NewSpriteWidth", 400, "The default width for new sprites", "NewSpriteWidth", ePrefType.text_int, 1, 4096)]
        public int Sprite_DefaultWidth { get; set; }

        [Prefs("cloud.Sprite Editor.NewSpriteHeight", 500, "The default height for new sprites", "NewSpriteHeight", ePrefType.text_int, 1, 4096)]
        public int Sprite_DefaultHeight { get; set; }

        /// <summary>
        /// The default of 50 lies between the 1 and 100 passed here.
        /// </summary>
        [Prefs("cloud.Sprite Editor.NewSpriteSWFQuality", 600, "The default SWF quality for new sprites (1 low - 100 high)", "NewSpriteSWFQuality", ePrefType.slider, true, 1, 100)]
        public float Sprite_DefaultSWFQuality { get; set; }

        [Prefs("cloud.Sprite Editor.Nineslice.LeftGuideColour", 0, "nineslice default guide colour", "NineslicePref_LeftGuideColour", ePrefType.colour)]
        public Colour NinesliceLeftGuideColour { get; set; }

        [Prefs("cloud.Sprite Editor.Nineslice.RightGuideColour", 10, "nineslice default guide colour", "NineslicePref_RightGuideColour", ePrefType.colour)]
        public Colour NinesliceRightGuideColour { get; set; }

        [Prefs("cloud.Sprite Editor.Nineslice.TopGuideColour", 20, "nineslice default guide colour", "NineslicePref_TopGuideColour", ePrefType.colour)]
        public Colour NinesliceTopGuideColour { get; set; }

        [Prefs("cloud.Sprite Editor.Nineslice.BottomGuideColour", 30, "nineslice default guide colour", "NineslicePref_BottomGuideColour", ePrefType.colour)]
        public Colour NinesliceBottomGuideColour { get; set; }

        [Prefs("cloud.Sprite Editor.Nineslice.HighlightColour", 40, "nineslice default highlight colour", "NineslicePref_HighlightColour", ePrefType.colour)]
        public Colour NinesliceHighlightColour { get; set; }

        /// <summary>
        /// Defaults to Overlay.
        /// </summary>
        [Prefs("cloud.Sprite Editor.Nineslice.HighlightStyle", 50, "nineslice default highlight style", "NineslicePref_HighlightStyle", ePrefType.Enum)]
        public GMNineSliceData.eHighlightStyle NinesliceHighlightStyle { get; set; }

        #endregion

        #region Sequence

        /// <summary>
        /// Passes the order, description and how strings as named arguments, leaving every other
        /// Prefs parameter at its default.
        /// </summary>
        [Prefs("cloud.Sequences.Default Show Backdrop", i: 10, description: "Show backdrop on newly created sequences", how: "SequenceEditor_Pref_ShowBackdrop")]
        public bool DefaultShowBackdrop { get; set; }

        [Prefs(SequenceSelectTogetherPref, i:20, description:"Select keys and keyframes together", how:"SequenceEditor_Pref_SelectTogether")]
        public bool SelectKeysTogether { get; set; }

        /// <summary>
        /// The backdrop defaults of 1366 by 768 match the room size defaults.
        /// </summary>
        [Prefs("cloud.Sequences.Default Backdrop Width", 30, "Backdrop width on newly created sequences", "SequenceEditor_Pref_BackdropWidth", ePrefType.text_int)]
        public int DefaultBackdropWidth { get; set; }

        [Prefs("cloud.Sequences.Default Backdrop Height", 40, "Backdrop height on newly created sequences", "SequenceEditor_Pref_BackdropHeight", ePrefType.text_int)]
        public int DefaultBackdropHeight { get; set; }

        #endregion

        #region SpriteSettings

        [Prefs(DefaultSpriteOriginName, 0, "Default origin for new sprites", "ResourcePrefs_DefaultSpriteOrigin", ePrefType.Enum, false, false)]
        public eOrigin DefaultSpriteOrigin { get; set; }

        [Prefs(DefaultSpriteCollisionMaskKindName, 0, "Default collision mask kind for new sprites", "ResourcePrefs_DefaultSpriteCollisionMaskKind", ePrefType.Enum, false, false)]
        public eSpriteColKind DefaultSpriteCollisionMaskKind { get; set; }

        #endregion

        #region Object Editor

        /// <summary>
        /// The default of 0.5 lies between the 0.1 and 1 passed here.
        /// </summary>
        [Prefs(GhostEventAlpha, 10, "Inherited Events Alpha", "ObjectEditor_InheritedEventAlpha", ePrefType.text_float, 0.1, 1d)]
        public float InheritedEventAlpha { get; set; }

        [Prefs(EventShowDefaultCommentPref, description: "Show default help comment in new events?", how: "ObjectEditor_ShowDefaultHelpPref")]
        public bool Event_ShowDefaultComment { get; set; }

        /// <summary>
        /// Starts empty and is rebuilt by the registered command, with every kept line followed by
        /// a newline.
        /// </summary>
        [Prefs(DefaultEventComment, "Default Event Comment", "ObjectEditor_DefaultEventComment", ePrefType.text_multiline)]
        public string Event_DefaultComment { get; set; }

        /// <summary>
        /// Defaults to "description".
        /// </summary>
        [Prefs(EventLabelFormatPref, "format of object editor event labels", "ObjectEditor_EventFormatPref", ePrefType.text_multiline)]
        public string EventLabelFormat { get; set; }

        #endregion

        #region Script Editor

        [Prefs(Script_ShowDefaultCommentPref, description:"Show default help comment in new scripts?", how:"ScriptEditor_ShowDefaultCommentPref")]
        public bool Script_ShowDefaultComment { get; set; }

        [Prefs(Script_DefaultCommentPref, "Default Event Comment", "ScriptEditor_DefaultScriptCommentLabel", ePrefType.text_multiline)]
        public string Script_DefaultComment { get; set; }

        #endregion

        #region Project Defaults

        /// <summary>
        /// Carries both a Prefs and a CSS attribute, with the same description text in each; the
        /// default is Colour.White.
        /// </summary>
        [Prefs(ProjectDefaultDrawColour, "the default project draw colour in the runner", "defaultprojectdrawcolour_description", ePrefType.colour)]
        [CSS("default_draw_colour", "the default project draw colour in the runner", eCSSMode.Style)]
        public Colour Project_DefaultDrawColour { get; set; }

        [Prefs(ProjectDefaultWindowColour, "the default project window colour in the runner", "defaultprojectwindowcolour_description", ePrefType.colour)]
        [CSS("default_window_colour", "the default project window colour in the runner", eCSSMode.Style)]
        public Colour Project_DefaultWindowColour { get; set; }

        #endregion

        #region General Prefs

        /// <summary>
        /// Defaults to Properties.
        /// </summary>
        [Prefs(DefaultIncludedFileOpen, "Default included file opening method", "default_included_file_open", ePrefType.Enum, false, false)]
        public ResourcesHelper.eIncludedFileOption DefaultIncludedFileMethod { get; set; }

        /// <summary>
        /// All five editor paths default to the empty string.
        /// </summary>
        [Prefs(BitmapEditor, "Bitmap editor", "external_editor_bitmap", ePrefType.text_filename)]
        public string BitmapEditorPath { get; set; }

        [Prefs(SoundEditor, "Sound editor", "external_editor_sound", ePrefType.text_filename)]
        public string SoundEditorPath { get; set; }

        [Prefs(SWFEditor, "SWF editor", "external_editor_swf", ePrefType.text_filename)]
        public string SWFEditorPath { get; set; }

        [Prefs(SpineEditor, "Spine editor", "external_editor_spine", ePrefType.text_filename)]
        public string SpineEditorPath { get; set; }

        [Prefs(SVGEditor, "SVG editor", "external_editor_svg", ePrefType.text_filename)]
        public string SVGEditorPath { get; set; }

        #endregion

        #endregion

        #region Constructor

        /// <summary>
        /// Assigns every preference property a default in turn. It then registers the comment
        /// normalising command, sets the two project colours, and hands the finished instance to
        /// StyleManager.
        /// </summary>
        public ResourceSettings()
        {
            // Sequence editor defaults: backdrop shown, keys and keyframes selected together, and
            // a 1366 by 768 backdrop.
            DefaultShowBackdrop = true;
            SelectKeysTogether = true;
            DefaultBackdropWidth = 1366;
            DefaultBackdropHeight = 768;

            // rooms
            Room_AddDefaultLayers = true;
            // The default background layer colour for new rooms is Colour.Black.
            Room_DefaultBackgroundColour = Colour.Black;
            Room_DefaultWidth = 1366;
            Room_DefaultHeight = 768;
            Room_DefaultLayerDepthStep = 100;

            // sprites
            Sprite_DefaultWidth = 64;
            Sprite_DefaultHeight = 64;
            Sprite_DefaultSWFQuality = 50f;

            // confirm dialogs
            Room_LayerAutoDepthConfirm = ConfirmDialog.eStandardConfirmPreference.ShowDialog;
            // All three frozen warnings start by showing their dialog.
            Room_LayerFrozenConfirm = ConfirmDialog.eStandardAcceptancePreference.ShowDialog;
            Room_ItemFrozenConfirm = ConfirmDialog.eStandardAcceptancePreference.ShowDialog;
            Room_ItemOwnerLayerFrozenConfirm = ConfirmDialog.eStandardAcceptancePreference.ShowDialog;

            // sprite defaults
            Sprite_DefaultSpriteAnimMode = eAnimSpeedType.FramesPerSecond;
            Sprite_DefaultSpriteAnimSpeed = 30;
            Sprite_DefaultSpriteAssetLayerAnimSpeed = 1.0f;
            // New sprites default to a middle-centre origin and a rectangle collision mask.
            DefaultSpriteOrigin = eOrigin.MiddleCentre;
            DefaultSpriteCollisionMaskKind = eSpriteColKind.Rectangle;
            DefaultIncludedFileMethod = ResourcesHelper.eIncludedFileOption.Properties;
            BitmapEditorPath = "";
            SoundEditorPath = "";
            SWFEditorPath = "";
            SpineEditorPath = "";
            SVGEditorPath = "";

            // nineslice defaults
            NinesliceLeftGuideColour = new Colour(0xFFFF00FFu);
            NinesliceRightGuideColour = new Colour(0xFFFF00FFu);
            NinesliceTopGuideColour = new Colour(0xFFFF00FFu);
            NinesliceBottomGuideColour = new Colour(0xFFFF00FFu);

            NinesliceHighlightColour = new Colour(0x66FF8A00u);
            NinesliceHighlightStyle = GMNineSliceData.eHighlightStyle.Overlay;

            // object editor defaults
            Event_ShowDefaultComment = true;
            // Only the empty starting value; the command appends to whatever this property holds
            // when it runs.
            Event_DefaultComment = string.Empty;
            EventLabelFormat = "description";
            InheritedEventAlpha = 0.5f;

            // script defaults
            Script_ShowDefaultComment = true;
            Script_DefaultComment = string.Empty;

            // The lambda is not run here. It is registered with Command under
            // "ResourceSettings_OnIDELoaded" and "ide_loaded", so it reads the stored preferences
            // at the time the command is invoked, not at construction.
            Command.add(new CommandCall_NoReturn(() =>
            {
                // Split the stored comment into its non-empty lines and rejoin them with the platform newline.
                string[] tempLines = PreferencesManager.Get<string>(DefaultEventComment, false).Split(
                    new[] { "\r\n", "\r", "\n" },
                    System.StringSplitOptions.RemoveEmptyEntries
                );

                // Each kept line gets a newline after it, including the last. For example, a
                // stored "a\r\n\r\nb" splits to "a" and "b", because RemoveEmptyEntries drops the
                // blank line, and becomes "a" + NewLine + "b" + NewLine. Blank lines inside a
                // comment are therefore lost.
                foreach (string line in tempLines)
                {
                    Event_DefaultComment += line + System.Environment.NewLine;
                }

                // Writes the rebuilt text back under the same key, so the stored value now uses
                // the platform newline.
                PreferencesManager.Set(DefaultEventComment, Event_DefaultComment);

                // Same again for the script comment, without a trailing newline.
                tempLines = PreferencesManager.Get<string>(Script_DefaultCommentPref, false).Split(
                        new[] { "\r\n", "\r", "\n" },
                        System.StringSplitOptions.RemoveEmptyEntries
                );

                // Puts a newline only between lines. For example, "x" and "y" become "x" + NewLine
                // + "y", and a single line gets no newline at all.
                for (int i = 0; i < tempLines.Length; i++)
                {
                    Script_DefaultComment += tempLines[i];

                    // Skips the separator after the last line, i is tempLines.Length - 1, which is
                    // what leaves the script comment without a trailing newline.
                    if (i != tempLines.Length - 1)
                        Script_DefaultComment += System.Environment.NewLine;
                }

                // Stores the rejoined script comment under the key it was read from.
                PreferencesManager.Set(Script_DefaultCommentPref, Script_DefaultComment);

                return;
            }), "ResourceSettings_OnIDELoaded", "ide_loaded", "On IDE Loaded");

            // The two project colours are set after the command registration; the lambda does not
            // touch them, so this order does not affect it.
            Project_DefaultDrawColour = Colour.White;
            Project_DefaultWindowColour = Colour.Black;

        #endregion

            // Called last, once every property holds its default, with this instance and the
            // "room_defaults" name.
            StyleManager.Set(this, "room_defaults");
        }
    }
}
