/*
 * Holds the resource tree's user preferences as properties, each tagged with a Prefs attribute and
 * most paired with a public string constant that names its dotted preference key. Each attribute
 * gives the key, usually an ordering number, a caption, a second identifier and an ePrefType that
 * sets the value's kind: confirm-dialog choice, integer, boolean, colour, font or label. The
 * constructor gives every property a default, registers the two fully specified label styles with
 * GUI.Styles.StyleManager, and then lets the "resourcetree_colours" style dictionary override five
 * colours. Per-type colours and label styles start as "use default" sentinels, and
 * ApplyLabelDefaults later swaps label sentinels for the matching fields of DefaultLabelStyle.
 */
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;

namespace SolbeTec.Plugins.CorePlugins
{
    /// <summary>
    /// A plain settings holder with no base class. Apart from the constructor's defaults and the
    /// label-default step, it has no logic, so readers of these properties see whatever values were
    /// last assigned to them.
    /// </summary>
    public class ResourceTreeSettings
    {
        #region Values / Defaults

        /// <summary>
        /// Each key is a dotted path. Both constants here sit in the same "Confirm Dialogs" branch
        /// as the delete-view and duplicate-folder keys further down, and other code can use the
        /// constant instead of repeating the string.
        /// </summary>
        public const string ConfirmResourceDelete = "cloud.Resource Tree.Confirm Dialogs.resourceDeleteConfirm";
        public const string ConfirmResourceOpenAll = "cloud.Resource Tree.Confirm Dialogs.resourceOpenAllConfirm";

        /// <summary>
        /// Each StandardAcceptancePreference entry in this class passes two false flags after the
        /// type. Every property of that kind gets eStandardAcceptancePreference.Always in the
        /// constructor.
        /// </summary>
        [Prefs(ConfirmResourceDelete, 10, "Automatic button choice on resource deletion", "resourcetree_automaticdeletion", ePrefType.StandardAcceptancePreference, false, false)]
        public GUI.Gadgets.ConfirmDialog.eStandardAcceptancePreference resourceDeleteConfirm { get; set; }

        /// <summary>
        /// Its ordering number, 20, follows the 10 used by the delete confirmation in the same
        /// "Confirm Dialogs" branch.
        /// </summary>
        [Prefs(ConfirmResourceOpenAll, 20, "Always open all resources", "resourcetree_automaticopenall", ePrefType.StandardAcceptancePreference, false, false)]
        public GUI.Gadgets.ConfirmDialog.eStandardAcceptancePreference resourceOpenAllConfirm { get; set; }

        /// <summary>
        /// This key also sits in the "Confirm Dialogs" branch, so its preference is grouped with
        /// the other automatic-choice settings.
        /// </summary>
        public const string ConfirmConvertDnD = "cloud.Resource Tree.Confirm Dialogs.convertDnDConfirm";

        /// <summary>
        /// This is the only Prefs attribute in the class with no ordering number between the key
        /// and the caption, so it relies on a different Prefs constructor from all its neighbours.
        /// </summary>
        [Prefs(ConfirmConvertDnD, "Automatic button choice on Drag and Drop conversion to script", "Settings_GMLVisualConvert", ePrefType.StandardAcceptancePreference, false, false)]
        public GUI.Gadgets.ConfirmDialog.eStandardAcceptancePreference ConvertDnDChoice { get; set; }

        /// <summary>
        /// Unlike the confirm keys, this key sits directly under the "Resource Tree" branch, where
        /// the ordering numbers run 10, 20, 30, 40, 41, 50 to 52 and 60 to 62 without repeats.
        /// </summary>
        public const string MaxResourcesBeforeWarning = "cloud.Resource Tree.maxResourcesBeforeWarning";

        /// <summary>
        /// The trailing 2 and 128 are passed only to this integer preference and to the item-size
        /// ones below. The constructor's default of 20 lies between them.
        /// </summary>
        [Prefs(MaxResourcesBeforeWarning, 10, "Maximum number of resources to open when ", "resourcetree_maxresourcesbeforewarning", ePrefType.text_int, 2, 128)]
        public int maxResourcesBeforeWarning { get; set; }

        /// <summary>
        /// This key shares the "Confirm Dialogs" branch, and its property defaults to Always like
        /// the other acceptance choices.
        /// </summary>
        public const string ConfirmDeleteView = "cloud.Resource Tree.Confirm Dialogs.resourceDeleteView";

        /// <summary>
        /// Ordering 40 places this after the delete and open-all confirmations, at 10 and 20, in
        /// the same branch.
        /// </summary>
        [Prefs(ConfirmDeleteView, 40, "Automatic choice on deleting custom views", "resourcetree_automaticviewdeletion", ePrefType.StandardAcceptancePreference, false, false)]
        public GUI.Gadgets.ConfirmDialog.eStandardAcceptancePreference resourceDeleteViewConfirm { get; set; }



        /// <summary>
        /// A boolean preference under the top "Resource Tree" branch. The constructor sets it to
        /// false.
        /// </summary>
        public const string EditImageOnDoubleClick = "cloud.Resource Tree.editImageOnDoubleClick";

        /// <summary>
        /// ePrefType.boolean entries take no extra arguments after the type, unlike the integer and
        /// acceptance entries.
        /// </summary>
        [Prefs(EditImageOnDoubleClick, 20, "whether a double click on a sprite should edit the image or the sprite properties", "resourcetree_editimageondoubleclick", ePrefType.boolean)]
        public bool editImageOnDoubleClick { get; set; }
        
        /// <summary>
        /// The constant name and the key's last segment differ ("OpenObjectEventsOnDoubleClick"
        /// against "objectEventsOnDoubleClick"). Only the string value is the stored key.
        /// </summary>
        public const string OpenObjectEventsOnDoubleClick = "cloud.Resource Tree.objectEventsOnDoubleClick";

        /// <summary>
        /// Defaults to false in the constructor, the same as editImageOnDoubleClick.
        /// </summary>
        [Prefs(OpenObjectEventsOnDoubleClick, 30, "whether a double click on an object should open all the events or the object properties", "ResourceTree_OpenObjectEventsDoubleClick", ePrefType.boolean)]
        public bool openObjectEventsOnDoubleClick { get; set; }

        /// <summary>
        /// This key is the last of the five in the "Confirm Dialogs" branch.
        /// </summary>
        public const string ConfirmDuplicateMove = "cloud.Resource Tree.Confirm Dialogs.duplicateFolderMove";

        /// <summary>
        /// Ordering 50 is the highest in the "Confirm Dialogs" branch. Its default is Always, set
        /// in the constructor.
        /// </summary>
        [Prefs(ConfirmDuplicateMove, 50, "Automatically dismiss duplicate folder error", "resourcetree_duplicatefoldermove", ePrefType.StandardAcceptancePreference, false, false)]
        public GUI.Gadgets.ConfirmDialog.eStandardAcceptancePreference duplicateFolderMove { get; set; }




        /// <summary>
        /// The two label-scaling keys sit next to each other, with ordering 40 and 41, so they stay
        /// adjacent when sorted by that number.
        /// </summary>
        public const string AllowLabelBelowHundredPref = "cloud.Resource Tree.AllowLabelBelowHundred";

        /// <summary>
        /// Defaults to false in the constructor, while the matching above-100% flag defaults to
        /// true.
        /// </summary>
        [Prefs(AllowLabelBelowHundredPref, 40, "Allow label font to scale below 100%", "ResourceTree_AllowLabelBelowHundred", ePrefType.boolean)]
        public bool AllowLabelBelowHundred { get; set; }

        /// <summary>
        /// Paired with AllowLabelBelowHundredPref. Each flag is read on its own, and this class
        /// applies no rule linking them.
        /// </summary>
        public const string AllowLabelAboveHundredPref = "cloud.Resource Tree.AllowLabelAboveHundred";

        /// <summary>
        /// Defaults to true in the constructor.
        /// </summary>
        [Prefs(AllowLabelAboveHundredPref, 41, "Allow label font to scale above 100%", "ResourceTree_AllowLabelAboveHundred", ePrefType.boolean)]
        public bool AllowLabelAboveHundred { get; set; }

        /// <summary>
        /// The three item-size keys use ordering 50, 51 and 52 so they appear together.
        /// </summary>
        public const string DefaultItemSizePref = "cloud.Resource Tree.ResourceItemSize";

        /// <summary>
        /// The 50 and 500 passed here bracket the constructor default of 100. The min and max size
        /// entries below pass 1 and 500 instead.
        /// </summary>
        [Prefs(DefaultItemSizePref, 50, "Resource item size in percentage", "ResourceTree_ItemSize", ePrefType.text_int, 50, 500)]
        public int DefaultResourceItemSize { get; set; }

        /// <summary>
        /// A separate preference from the default size. The constructor sets it to 50.
        /// </summary>
        public const string MinItemSizePref = "cloud.Resource Tree.MinResourceItemSize";

        /// <summary>
        /// The constructor's values 50, 100 and 250 keep minimum, default and maximum in rising
        /// order. This class does not check that order when the values change later.
        /// </summary>
        [Prefs(MinItemSizePref, 51, "Minimum Resource Item Size", "ResourceTree_MinItemSize", ePrefType.text_int, 1, 500)]
        public int MinResourceItemSize { get; set; }

        /// <summary>
        /// The constructor sets this to 50 * 5, which is 250.
        /// </summary>
        public const string MaxItemSizePref = "cloud.Resource Tree.MaxResourceItemSize";

        /// <summary>
        /// It shares the 1 to 500 arguments with the minimum size, so both are passed the same
        /// pair.
        /// </summary>
        [Prefs(MaxItemSizePref, 52, "Maximum Resource Item Size", "ResourceTree_MaxItemSize", ePrefType.text_int, 1, 500)]
        public int MaxResourceItemSize { get; set; }

        /// <summary>
        /// The separator, tree-line and group-icon flags use ordering 60, 61 and 62.
        /// </summary>
        public const string ShowHorizontalSeparatorsPref = "cloud.Resource Tree.ShowHorizontalSeparators";

        /// <summary>
        /// Defaults to true. Its colour comes from HorizontalSeparatorColour, whose default can be
        /// replaced by the "horizontal_separator" style entry in the constructor.
        /// </summary>
        [Prefs(ShowHorizontalSeparatorsPref, 60, "Show Horizontal Separators", "ResourceTree_HorizontalSeparators", ePrefType.boolean)]
        public bool ShowHorizontalSeparators { get; set; }

        /// <summary>
        /// The tree lines have their own colour preference, TreeLineColour, further down.
        /// </summary>
        public const string ShowTreeLinesPref = "cloud.Resource Tree.ShowTreeLines";

        /// <summary>
        /// Defaults to true in the constructor.
        /// </summary>
        [Prefs(ShowTreeLinesPref, 61, "Show Tree Lines", "ResourceTree_ShowTreeLines", ePrefType.boolean)]
        public bool ShowTreeLines { get; set; }

        /// <summary>
        /// The constant is named ResourceTreeIconsPerf and guards ShowGroupNodeIcons. The key's
        /// last segment is "ShowGroupIcons".
        /// </summary>
        public const string ResourceTreeIconsPerf = "cloud.Resource Tree.ShowGroupIcons";

        /// <summary>
        /// Defaults to false in the constructor, so group icons are off unless the preference is
        /// changed.
        /// </summary>
        [Prefs(ResourceTreeIconsPerf, 62, "Show Group Icons", "ResourceTree_ShowGroupIcons", ePrefType.boolean)]
        public bool ShowGroupNodeIcons { get; set; }

        /// <summary>
        /// No property uses this key. It is the shared prefix of every colour, icon and label key
        /// below, which all begin with "cloud.Resource Tree.Colours".
        /// </summary>
        public const string ResourceTreeColoursPref = "cloud.Resource Tree.Colours";

        /// <summary>
        /// The three general colours under the Colours branch use ordering 0, 1 and 3.
        /// </summary>
        public const string HorizontalSeparatorColourPref = "cloud.Resource Tree.Colours.HorizontalSeparatorColour";

        /// <summary>
        /// ePrefType.colour entries take no extra arguments. The constructor default is a hex
        /// string, which the "horizontal_separator" style entry can replace.
        /// </summary>
        [Prefs(HorizontalSeparatorColourPref, 0, "Horizontal Separator Colour", "ResourceTree_HorizontalSeparatorColour", ePrefType.colour)]
        public Colour HorizontalSeparatorColour { get; set; }

        /// <summary>
        /// Paired with the ShowTreeLines flag above.
        /// </summary>
        public const string TreeLineColourPref = "cloud.Resource Tree.Colours.TreeLineColour";

        /// <summary>
        /// Its default can be replaced by the "treeline" style entry read at the end of the
        /// constructor.
        /// </summary>
        [Prefs(TreeLineColourPref, 1, "TreeLine Colour", "ResourceTree_TreeLineColour", ePrefType.colour)]
        public Colour TreeLineColour { get; set; }

        /// <summary>
        /// The key sits in the Colours branch, next to the separator and tree-line colours.
        /// </summary>
        public const string NodeSelectHighlightPref = "cloud.Resource Tree.Colours.NodeSelectHighlight";

        /// <summary>
        /// Its default can be replaced by the "node_select_highlight" style entry.
        /// </summary>
        [Prefs(NodeSelectHighlightPref, 3, "Node Select Highlight", "ResourceTree_NodeSelectHighlight", ePrefType.colour)]
        public Colour NodeSelectHighlight { get; set; }



        /// <summary>
        /// This is the only preference whose key is written inline instead of through a constant.
        /// Its type is ePrefType.label, attached to a bool property that the constructor sets to
        /// false.
        /// </summary>
        [Prefs("cloud.Resource Tree.Colours.Background.Help Label", 99, "Background Colour Help Label", "ResourceTree_BackgroundColourHelp", ePrefType.label)]
        public bool BackgroundColourHelp { get; set; }

        /// <summary>
        /// The Background branch holds the help label at ordering 99, this default at 100 and the
        /// per-type colours from 101 to 120.
        /// </summary>
        public const string DefaultBackgroundColourPref = "cloud.Resource Tree.Colours.Background.Default";

        /// <summary>
        /// The only background colour given a concrete value in the constructor. The
        /// "background_default" style entry can replace it.
        /// </summary>
        [Prefs(DefaultBackgroundColourPref, 100, "Default Background Colour", "ResourceTree_DefaultBackgroundColour", ePrefType.colour)]
        public Colour DefaultBackgroundColour { get; set; }

        /// <summary>
        /// Each per-type background colour starts as the UseDefaultColour sentinel. Nothing in this
        /// class replaces background or icon sentinels: ApplyLabelDefaults only handles label
        /// styles.
        /// </summary>
        public const string SpritesBackgroundColourPref = "cloud.Resource Tree.Colours.Background.Sprites";
        /// <summary>
        /// Ordering 101 is the first per-type background. The sequence then continues from 103.
        /// </summary>
        [Prefs(SpritesBackgroundColourPref, 101, "Sprite Background Colour", "ResourceTree_SpriteBackgroundColour", ePrefType.colour)]
        public Colour SpritesBackgroundColour { get; set; }

        /// <summary>
        /// Same pattern as the sprite entry: a constant key under Colours.Background and a sentinel
        /// default.
        /// </summary>
        public const string TileSetsBackgroundColourPref = "cloud.Resource Tree.Colours.Background.Tile Sets";
        [Prefs(TileSetsBackgroundColourPref, 103, "Tile Sets Background Colour", "ResourceTree_TileSetsBackgroundColour", ePrefType.colour)]
        public Colour TileSetsBackgroundColour { get; set; }

        public const string SoundsBackgroundColourPref = "cloud.Resource Tree.Colours.Background.Sounds";
        [Prefs(SoundsBackgroundColourPref, 104, "Sounds Background Colour", "ResourceTree_SoundsBackgroundColour", ePrefType.colour)]
        public Colour SoundsBackgroundColour { get; set; }

        /// <summary>
        /// The key's last segment contains a space ("Audio Emitters"), as do "Tile Sets",
        /// "Animation Curves" and "Particle Systems" in this branch.
        /// </summary>
        public const string AudioEmittersBackgroundColourPref = "cloud.Resource Tree.Colours.Background.Audio Emitters";
        [Prefs(AudioEmittersBackgroundColourPref, 105, "Audio Emitters Background Colour", "ResourceTree_AudioEmittersBackgroundColour", ePrefType.colour)]
        public Colour AudioEmittersBackgroundColour { get; set; }

        public const string PathsBackgroundColourPref = "cloud.Resource Tree.Colours.Background.Paths";
        [Prefs(PathsBackgroundColourPref, 106, "Paths Background Colour", "ResourceTree_PathsBackgroundColour", ePrefType.colour)]
        public Colour PathsBackgroundColour { get; set; }

        public const string AnimCurvesBackgroundColourPref = "cloud.Resource Tree.Colours.Background.Animation Curves";
        [Prefs(AnimCurvesBackgroundColourPref, 107, "Animation Curves Background Colour", "ResourceTree_AnimCurvesBackgroundColour", ePrefType.colour)]
        public Colour AnimCurvesBackgroundColour { get; set; }

        public const string ScriptsBackgroundColourPref = "cloud.Resource Tree.Colours.Background.Scripts";
        [Prefs(ScriptsBackgroundColourPref, 108, "Scripts Background Colour", "ResourceTree_ScriptsBackgroundColour", ePrefType.colour)]
        public Colour ScriptsBackgroundColour { get; set; }

        public const string ShadersBackgroundColourPref = "cloud.Resource Tree.Colours.Background.Shaders";
        [Prefs(ShadersBackgroundColourPref, 109, "Shaders Background Colour", "ResourceTree_ShadersBackgroundColour", ePrefType.colour)]
        public Colour ShadersBackgroundColour { get; set; }

        public const string ParticleSystemsBackgroundColourPref = "cloud.Resource Tree.Colours.Background.Particle Systems";
        [Prefs(ParticleSystemsBackgroundColourPref, 110, "Particle Systems Background Colour", "ResourceTree_ParticleSystemsBackgroundColour", ePrefType.colour)]
        public Colour ParticleSystemsBackgroundColour { get; set; }

        public const string FontsBackgroundColourPref = "cloud.Resource Tree.Colours.Background.Fonts";
        [Prefs(FontsBackgroundColourPref, 111, "Fonts Background Colour", "ResourceTree_FontsBackgroundColour", ePrefType.colour)]
        public Colour FontsBackgroundColour { get; set; }

        public const string TimelinesBackgroundColourPref = "cloud.Resource Tree.Colours.Background.Timelines";
        [Prefs(TimelinesBackgroundColourPref, 112, "Timelines Background Colour", "ResourceTree_TimelinesBackgroundColour", ePrefType.colour)]
        public Colour TimelinesBackgroundColour { get; set; }

        public const string SequencesBackgroundColourPref = "cloud.Resource Tree.Colours.Background.Sequences";
        [Prefs(SequencesBackgroundColourPref, 113, "Sequences Background Colour", "ResourceTree_SequencesBackgroundColour", ePrefType.colour)]
        public Colour SequencesBackgroundColour { get; set; }

        public const string ObjectsBackgroundColourPref = "cloud.Resource Tree.Colours.Background.Objects";
        [Prefs(ObjectsBackgroundColourPref, 114, "Objects Background Colour", "ResourceTree_ObjectsBackgroundColour", ePrefType.colour)]
        public Colour ObjectsBackgroundColour { get; set; }

        public const string RoomBackgroundColourPref = "cloud.Resource Tree.Colours.Background.Room";
        [Prefs(RoomBackgroundColourPref, 115, "Room Background Colour", "ResourceTree_RoomBackgroundColour", ePrefType.colour)]
        public Colour RoomBackgroundColour { get; set; }

        public const string NotesBackgroundColourPref = "cloud.Resource Tree.Colours.Background.Notes";
        [Prefs(NotesBackgroundColourPref, 116, "Notes Background Colour", "ResourceTree_NotesBackgroundColour", ePrefType.colour)]
        public Colour NotesBackgroundColour { get; set; }

        /// <summary>
        /// The key segment here is "IncludedFiles" without a space, while the label branch uses
        /// "Included Files". The keys are compared only as whole strings.
        /// </summary>
        public const string IncludedFilesBackgroundColourPref = "cloud.Resource Tree.Colours.Background.IncludedFiles";
        [Prefs(IncludedFilesBackgroundColourPref, 117, "Included Files Background Colour", "ResourceTree_IncludedFilesBackgroundColour", ePrefType.colour)]
        public Colour IncludedFilesBackgroundColour { get; set; }

        public const string ExtensionsBackgroundColourPref = "cloud.Resource Tree.Colours.Background.Extensions";
        [Prefs(ExtensionsBackgroundColourPref, 118, "Extensions Background Colour", "ResourceTree_ExtensionsBackgroundColour", ePrefType.colour)]
        public Colour ExtensionsBackgroundColour { get; set; }

        public const string OptionsBackgroundColourPref = "cloud.Resource Tree.Colours.Background.Options";
        [Prefs(OptionsBackgroundColourPref, 119, "Options Background Colour", "ResourceTree_OptionsBackgroundColour", ePrefType.colour)]
        public Colour OptionsBackgroundColour { get; set; }

        /// <summary>
        /// Ordering 120 is the last background entry.
        /// </summary>
        public const string ConfigsBackgroundColourPref = "cloud.Resource Tree.Colours.Background.Configs";
        [Prefs(ConfigsBackgroundColourPref, 120, "Configs Background Colour", "ResourceTree_ConfigsBackgroundColour", ePrefType.colour)]
        public Colour ConfigsBackgroundColour { get; set; }



        /// <summary>
        /// The Icon branch follows the Background layout: a default at 200 and per-type colours
        /// from 201 to 220.
        /// </summary>
        public const string DefaultIconColourPref = "cloud.Resource Tree.Colours.Icon.Default";

        /// <summary>
        /// The constructor sets this to Colour.White, while the background default uses
        /// Colour.NOALPHA_White. The "icon_default" style entry can replace it.
        /// </summary>
        [Prefs(DefaultIconColourPref, 200, "Default Icon Colour", "ResourceTree_DefaultIconColour", ePrefType.colour)]
        public Colour DefaultIconColour { get; set; }

        /// <summary>
        /// Per-type icon colours start as the UseDefaultColour sentinel, the same as the per-type
        /// backgrounds.
        /// </summary>
        public const string SpritesIconColourPref = "cloud.Resource Tree.Colours.Icon.Sprites";
        [Prefs(SpritesIconColourPref, 201, "Sprite Icon Colour", "ResourceTree_SpriteIconColour", ePrefType.colour)]
        public Colour SpritesIconColour { get; set; }

        public const string TileSetsIconColourPref = "cloud.Resource Tree.Colours.Icon.Tile Sets";
        [Prefs(TileSetsIconColourPref, 203, "Tile Sets Icon Colour", "ResourceTree_TileSetsIconColour", ePrefType.colour)]
        public Colour TileSetsIconColour { get; set; }

        public const string SoundsIconColourPref = "cloud.Resource Tree.Colours.Icon.Sounds";
        [Prefs(SoundsIconColourPref, 204, "Sounds Icon Colour", "ResourceTree_SoundsIconColour", ePrefType.colour)]
        public Colour SoundsIconColour { get; set; }

        public const string AudioEmittersIconColourPref = "cloud.Resource Tree.Colours.Icon.Audio Emitters";
        [Prefs(AudioEmittersIconColourPref, 205, "Audio Emitters Icon Colour", "ResourceTree_AudioEmittersIconColour", ePrefType.colour)]
        public Colour AudioEmittersIconColour { get; set; }

        public const string PathsIconColourPref = "cloud.Resource Tree.Colours.Icon.Paths";
        [Prefs(PathsIconColourPref, 206, "Paths Icon Colour", "ResourceTree_PathsIconColour", ePrefType.colour)]
        public Colour PathsIconColour { get; set; }

        public const string AnimCurvesIconColourPref = "cloud.Resource Tree.Colours.Icon.Animation Curves";
        [Prefs(AnimCurvesIconColourPref, 207, "Animation Curves Icon Colour", "ResourceTree_AnimCurvesIconColour", ePrefType.colour)]
        public Colour AnimCurvesIconColour { get; set; }

        public const string ScriptsIconColourPref = "cloud.Resource Tree.Colours.Icon.Scripts";
        [Prefs(ScriptsIconColourPref, 208, "Scripts Icon Colour", "ResourceTree_ScriptsIconColour", ePrefType.colour)]
        public Colour ScriptsIconColour { get; set; }

        public const string ShadersIconColourPref = "cloud.Resource Tree.Colours.Icon.Shaders";
        [Prefs(ShadersIconColourPref, 209, "Shaders Icon Colour", "ResourceTree_ShadersIconColour", ePrefType.colour)]
        public Colour ShadersIconColour { get; set; }

        public const string ParticleSystemsIconColourPref = "cloud.Resource Tree.Colours.Icon.Particle Systems";
        [Prefs(ParticleSystemsIconColourPref, 210, "Particle Systems Icon Colour", "ResourceTree_ParticleSystemsIconColour", ePrefType.colour)]
        public Colour ParticleSystemsIconColour { get; set; }

        public const string FontsIconColourPref = "cloud.Resource Tree.Colours.Icon.Fonts";
        [Prefs(FontsIconColourPref, 211, "Fonts Icon Colour", "ResourceTree_FontsIconColour", ePrefType.colour)]
        public Colour FontsIconColour { get; set; }

        public const string TimelinesIconColourPref = "cloud.Resource Tree.Colours.Icon.Timelines";
        [Prefs(TimelinesIconColourPref, 212, "Timelines Icon Colour", "ResourceTree_TimelinesIconColour", ePrefType.colour)]
        public Colour TimelinesIconColour { get; set; }

        /// <summary>
        /// The ordering here is 213, between timelines at 212 and objects at 214.
        /// </summary>
        public const string SequencesIconColourPref = "cloud.Resource Tree.Colours.Icon.Sequences";
        [Prefs(SequencesIconColourPref, 213, "Timelines Icon Colour", "ResourceTree_SequencesIconColour", ePrefType.colour)]
        public Colour SequencesIconColour { get; set; }

        public const string ObjectsIconColourPref = "cloud.Resource Tree.Colours.Icon.Objects";
        [Prefs(ObjectsIconColourPref, 214, "Objects Icon Colour", "ResourceTree_ObjectsIconColour", ePrefType.colour)]
        public Colour ObjectsIconColour { get; set; }

        public const string RoomIconColourPref = "cloud.Resource Tree.Colours.Icon.Room";
        [Prefs(RoomIconColourPref, 215, "Room Icon Colour", "ResourceTree_RoomIconColour", ePrefType.colour)]
        public Colour RoomIconColour { get; set; }

        public const string NotesIconColourPref = "cloud.Resource Tree.Colours.Icon.Notes";
        [Prefs(NotesIconColourPref, 216, "Notes Icon Colour", "ResourceTree_NotesIconColour", ePrefType.colour)]
        public Colour NotesIconColour { get; set; }

        public const string IncludedFilesIconColourPref = "cloud.Resource Tree.Colours.Icon.IncludedFiles";
        [Prefs(IncludedFilesIconColourPref, 217, "Included Files Icon Colour", "ResourceTree_IncludedFilesIconColour", ePrefType.colour)]
        public Colour IncludedFilesIconColour { get; set; }

        public const string ExtensionsIconColourPref = "cloud.Resource Tree.Colours.Icon.Extensions";
        [Prefs(ExtensionsIconColourPref, 218, "Extensions Icon Colour", "ResourceTree_ExtensionsIconColour", ePrefType.colour)]
        public Colour ExtensionsIconColour { get; set; }

        public const string OptionsIconColourPref = "cloud.Resource Tree.Colours.Icon.Options";
        [Prefs(OptionsIconColourPref, 219, "Options Icon Colour", "ResourceTree_OptionsIconColour", ePrefType.colour)]
        public Colour OptionsIconColour { get; set; }

        public const string ConfigsIconColourPref = "cloud.Resource Tree.Colours.Icon.Configs";
        /// <summary>
        /// Ordering 220 is the last icon entry.
        /// </summary>
        [Prefs(ConfigsIconColourPref, 220, "Configs Icon Colour", "ResourceTree_ConfigsIconColour", ePrefType.colour)]
        public Colour ConfigsIconColour { get; set; }



        /// <summary>
        /// The Label branch holds font styles, not colours, despite sitting under Colours.
        /// </summary>
        public const string DefaultLabelStylePref = "cloud.Resource Tree.Colours.Label.Default";

        /// <summary>
        /// ePrefType.font entries pass an extra true. DefaultLabelStyle is the source that
        /// ApplyLabelDefaults copies from whenever a per-type style holds a sentinel.
        /// </summary>
        [Prefs(DefaultLabelStylePref, 300, "Default Label Style", "ResourceTree_DefaultLabelStyle", ePrefType.font, true)]
        public TextEditor.Preferences.TextStyle DefaultLabelStyle { get; set; }

        /// <summary>
        /// Each per-type label style starts with sentinels in all five fields (colour, font name,
        /// style, size and AA), so on its first resolution it takes every field from
        /// DefaultLabelStyle.
        /// </summary>
        public const string SpritesLabelStylePref = "cloud.Resource Tree.Colours.Label.Sprites";
        [Prefs(SpritesLabelStylePref, 301, "Sprite Label Style", "ResourceTree_SpriteLabelStyle", ePrefType.font, true)]
        public TextEditor.Preferences.TextStyle SpritesLabelStyle { get; set; }

        public const string TileSetsLabelStylePref = "cloud.Resource Tree.Colours.Label.Tile Sets";
        [Prefs(TileSetsLabelStylePref, 303, "Tile Sets Label Style", "ResourceTree_TileSetsLabelStyle", ePrefType.font, true)]
        public TextEditor.Preferences.TextStyle TileSetsLabelStyle { get; set; }

        public const string SoundsLabelStylePref = "cloud.Resource Tree.Colours.Label.Sounds";
        [Prefs(SoundsLabelStylePref, 304, "Sounds Label Style", "ResourceTree_SoundsLabelStyle", ePrefType.font, true)]
        public TextEditor.Preferences.TextStyle SoundsLabelStyle { get; set; }

        public const string AudioEmittersLabelStylePref = "cloud.Resource Tree.Colours.Label.Audio Emitters";
        [Prefs(AudioEmittersLabelStylePref, 305, "Audio Emitters Label Style", "ResourceTree_AudioEmittersLabelStyle", ePrefType.font, true)]
        public TextEditor.Preferences.TextStyle AudioEmittersLabelStyle { get; set; }

        public const string PathsLabelStylePref = "cloud.Resource Tree.Colours.Label.Paths";
        [Prefs(PathsLabelStylePref, 306, "Paths Label Style", "ResourceTree_PathsLabelStyle", ePrefType.font, true)]
        public TextEditor.Preferences.TextStyle PathsLabelStyle { get; set; }

        public const string AnimCurvesLabelStylePref = "cloud.Resource Tree.Colours.Label.Animation Curves";
        [Prefs(AnimCurvesLabelStylePref, 307, "Animation Curves Label Style", "ResourceTree_AnimationCurvesLabelStyle", ePrefType.font, true)]
        public TextEditor.Preferences.TextStyle AnimCurvesLabelStyle { get; set; }

        public const string ScriptsLabelStylePref = "cloud.Resource Tree.Colours.Label.Scripts";
        [Prefs(ScriptsLabelStylePref, 308, "Scripts Label Style", "ResourceTree_ScriptsLabelStyle", ePrefType.font, true)]
        public TextEditor.Preferences.TextStyle ScriptsLabelStyle { get; set; }

        public const string ShadersLabelStylePref = "cloud.Resource Tree.Colours.Label.Shaders";
        [Prefs(ShadersLabelStylePref, 309, "Shaders Label Style", "ResourceTree_ShadersLabelStyle", ePrefType.font, true)]
        public TextEditor.Preferences.TextStyle ShadersLabelStyle { get; set; }

        public const string ParticleSystemsLabelStylePref = "cloud.Resource Tree.Colours.Label.Particle Systems";
        [Prefs(ParticleSystemsLabelStylePref, 310, "Particle Systems Label Style", "ResourceTree_ParticleSystemsLabelStyle", ePrefType.font, true)]
        public TextEditor.Preferences.TextStyle ParticleSystemsLabelStyle { get; set; }

        public const string FontsLabelStylePref = "cloud.Resource Tree.Colours.Label.Fonts";
        [Prefs(FontsLabelStylePref, 311, "Fonts Label Style", "ResourceTree_FontsLabelStyle", ePrefType.font, true)]
        public TextEditor.Preferences.TextStyle FontsLabelStyle { get; set; }

        public const string TimelinesLabelStylePref = "cloud.Resource Tree.Colours.Label.Timelines";
        [Prefs(TimelinesLabelStylePref, 312, "Timelines Label Style", "ResourceTree_TimelinesLabelStyle", ePrefType.font, true)]
        public TextEditor.Preferences.TextStyle TimelinesLabelStyle { get; set; }

        public const string SequencesLabelStylePref = "cloud.Resource Tree.Colours.Label.Sequences";
        [Prefs(SequencesLabelStylePref, 313, "Sequences Label Style", "ResourceTree_SequencesLabelStyle", ePrefType.font, true)]
        public TextEditor.Preferences.TextStyle SequencesLabelStyle { get; set; }

        public const string ObjectsLabelStylePref = "cloud.Resource Tree.Colours.Label.Objects";
        [Prefs(ObjectsLabelStylePref, 314, "Objects Label Style", "ResourceTree_ObjectsLabelStyle", ePrefType.font, true)]
        public TextEditor.Preferences.TextStyle ObjectsLabelStyle { get; set; }

        public const string RoomLabelStylePref = "cloud.Resource Tree.Colours.Label.Room";
        [Prefs(RoomLabelStylePref, 315, "Room Label Style", "ResourceTree_RoomLabelStyle", ePrefType.font, true)]
        public TextEditor.Preferences.TextStyle RoomLabelStyle { get; set; }

        public const string NotesLabelStylePref = "cloud.Resource Tree.Colours.Label.Notes";
        [Prefs(NotesLabelStylePref, 316, "Notes Label Style", "ResourceTree_NotesLabelStyle", ePrefType.font, true)]
        public TextEditor.Preferences.TextStyle NotesLabelStyle { get; set; }

        /// <summary>
        /// This key uses "Included Files" with a space, unlike the background and icon keys for the
        /// same type.
        /// </summary>
        public const string IncludedFilesLabelStylePref = "cloud.Resource Tree.Colours.Label.Included Files";
        [Prefs(IncludedFilesLabelStylePref, 317, "Included Files Label Style", "ResourceTree_IncludedFilesLabelStyle", ePrefType.font, true)]
        public TextEditor.Preferences.TextStyle IncludedFilesLabelStyle { get; set; }

        public const string ExtensionsLabelStylePref = "cloud.Resource Tree.Colours.Label.Extensions";
        [Prefs(ExtensionsLabelStylePref, 318, "Extensions Label Style", "ResourceTree_ExtensionsLabelStyle", ePrefType.font, true)]
        public TextEditor.Preferences.TextStyle ExtensionsLabelStyle { get; set; }

        public const string OptionsLabelStylePref = "cloud.Resource Tree.Colours.Label.Options";
        [Prefs(OptionsLabelStylePref, 319, "Options Label Style", "ResourceTree_OptionsLabelStyle", ePrefType.font, true)]
        public TextEditor.Preferences.TextStyle OptionsLabelStyle { get; set; }

        /// <summary>
        /// This key ends in "Configurations", while the property and the other two branches use
        /// "Configs".
        /// </summary>
        public const string ConfigsLabelStylePref = "cloud.Resource Tree.Colours.Label.Configurations";
        [Prefs(ConfigsLabelStylePref, 320, "Configs Label Style", "ResourceTree_ConfigsLabelStyle", ePrefType.font, true)]
        public TextEditor.Preferences.TextStyle ConfigsLabelStyle { get; set; }

        /// <summary>
        /// Ordering 0 places this style before the per-type ones from 300 up within the Label
        /// branch.
        /// </summary>
        public const string ResourceLabelStylePref = "cloud.Resource Tree.Colours.Label.Resource Label";
        /// <summary>
        /// The constructor builds this with concrete values instead of sentinels. Calling
        /// ApplyLabelDefaults on it changes nothing unless one of its fields was later set to a
        /// sentinel.
        /// </summary>
        [Prefs(ResourceLabelStylePref, 0, "Default Resource Label Style", "ResourceTree_DefaultResourceLabelStyle", ePrefType.font, true)]
        public TextEditor.Preferences.TextStyle ResourceLabelStyle { get; set; }

        #endregion

        /// <summary>
        /// The defaults are assigned in a fixed order. Literal values come first, then the two
        /// fully specified label styles are registered, and the style dictionary is read last so
        /// that its entries override the literal colours.
        /// </summary>
        public ResourceTreeSettings()
        {
            // Every acceptance choice in the class starts at Always.
            resourceDeleteConfirm = GUI.Gadgets.ConfirmDialog.eStandardAcceptancePreference.Always;
            resourceOpenAllConfirm = GUI.Gadgets.ConfirmDialog.eStandardAcceptancePreference.Always;
            ConvertDnDChoice = GUI.Gadgets.ConfirmDialog.eStandardAcceptancePreference.Always;
            resourceDeleteViewConfirm = GUI.Gadgets.ConfirmDialog.eStandardAcceptancePreference.Always;
            duplicateFolderMove = GUI.Gadgets.ConfirmDialog.eStandardAcceptancePreference.Always;
            // This lies inside the 2 to 128 pair given on the property's attribute.
            maxResourcesBeforeWarning = 20;

            // Minimum 50, default 100 and maximum 250 keep the three sizes in rising order.
            MinResourceItemSize = 50;
            DefaultResourceItemSize = 100;
            // 50 * 5 gives 250, inside the 1 to 500 pair on the attribute.
            MaxResourceItemSize = 50 * 5;
            // Both double-click behaviour flags start false.
            editImageOnDoubleClick = false;
            openObjectEventsOnDoubleClick = false;
            // The below-100% flag starts off and the above-100% flag starts on.
            AllowLabelBelowHundred = false;
            AllowLabelAboveHundred = true;
            // Separators and tree lines start visible, and group icons start hidden.
            ShowHorizontalSeparators = true;
            // These three hex colours are only fallbacks. If the "resourcetree_colours" dictionary
            // has "horizontal_separator", "treeline" or "node_select_highlight", the loop at the
            // end replaces them.
            HorizontalSeparatorColour = new Colour("#FF3EFF3E");
            TreeLineColour = new Colour("#FF3E3EFF");
            NodeSelectHighlight = new Colour("#FF039D5B");
            ShowTreeLines = true;
            // Group node icons stay hidden by default.
            ShowGroupNodeIcons = false;

            // by default, don't show the help
            BackgroundColourHelp = false;
            // This is a fallback that the "background_default" dictionary entry can replace.
            DefaultBackgroundColour = new Colour(Colour.NOALPHA_White);
            // Each per-type background from here to Configs gets its own new Colour built from the
            // UseDefaultColour sentinel, so no two properties share one instance.
            SpritesBackgroundColour = new Colour(TextEditor.Preferences.CodeEditorColours.UseDefaultColour);
            TileSetsBackgroundColour = new Colour(TextEditor.Preferences.CodeEditorColours.UseDefaultColour);
            SoundsBackgroundColour = new Colour(TextEditor.Preferences.CodeEditorColours.UseDefaultColour);
            AudioEmittersBackgroundColour = new Colour(TextEditor.Preferences.CodeEditorColours.UseDefaultColour);
            PathsBackgroundColour = new Colour(TextEditor.Preferences.CodeEditorColours.UseDefaultColour);
            AnimCurvesBackgroundColour = new Colour(TextEditor.Preferences.CodeEditorColours.UseDefaultColour);
            ScriptsBackgroundColour = new Colour(TextEditor.Preferences.CodeEditorColours.UseDefaultColour);
            ShadersBackgroundColour = new Colour(TextEditor.Preferences.CodeEditorColours.UseDefaultColour);
            ParticleSystemsBackgroundColour = new Colour(TextEditor.Preferences.CodeEditorColours.UseDefaultColour);
            FontsBackgroundColour = new Colour(TextEditor.Preferences.CodeEditorColours.UseDefaultColour);
            TimelinesBackgroundColour = new Colour(TextEditor.Preferences.CodeEditorColours.UseDefaultColour);
            SequencesBackgroundColour = new Colour(TextEditor.Preferences.CodeEditorColours.UseDefaultColour);
            ObjectsBackgroundColour = new Colour(TextEditor.Preferences.CodeEditorColours.UseDefaultColour);
            RoomBackgroundColour = new Colour(TextEditor.Preferences.CodeEditorColours.UseDefaultColour);
            NotesBackgroundColour = new Colour(TextEditor.Preferences.CodeEditorColours.UseDefaultColour);
            IncludedFilesBackgroundColour = new Colour(TextEditor.Preferences.CodeEditorColours.UseDefaultColour);
            ExtensionsBackgroundColour = new Colour(TextEditor.Preferences.CodeEditorColours.UseDefaultColour);
            OptionsBackgroundColour = new Colour(TextEditor.Preferences.CodeEditorColours.UseDefaultColour);
            // Configs is the last per-type background set to the sentinel.
            ConfigsBackgroundColour = new Colour(TextEditor.Preferences.CodeEditorColours.UseDefaultColour);

            // This is a fallback that the "icon_default" dictionary entry can replace.
            DefaultIconColour = new Colour(Colour.White);
            // Per-type icon colours mirror the backgrounds: each gets its own new Colour from the
            // sentinel.
            SpritesIconColour = new Colour(TextEditor.Preferences.CodeEditorColours.UseDefaultColour);
            TileSetsIconColour = new Colour(TextEditor.Preferences.CodeEditorColours.UseDefaultColour);
            SoundsIconColour = new Colour(TextEditor.Preferences.CodeEditorColours.UseDefaultColour);
            AudioEmittersIconColour = new Colour(TextEditor.Preferences.CodeEditorColours.UseDefaultColour);
            PathsIconColour = new Colour(TextEditor.Preferences.CodeEditorColours.UseDefaultColour);
            AnimCurvesIconColour = new Colour(TextEditor.Preferences.CodeEditorColours.UseDefaultColour);
            ScriptsIconColour = new Colour(TextEditor.Preferences.CodeEditorColours.UseDefaultColour);
            ShadersIconColour = new Colour(TextEditor.Preferences.CodeEditorColours.UseDefaultColour);
            ParticleSystemsIconColour = new Colour(TextEditor.Preferences.CodeEditorColours.UseDefaultColour);
            FontsIconColour = new Colour(TextEditor.Preferences.CodeEditorColours.UseDefaultColour);
            TimelinesIconColour = new Colour(TextEditor.Preferences.CodeEditorColours.UseDefaultColour);
            SequencesIconColour = new Colour(TextEditor.Preferences.CodeEditorColours.UseDefaultColour);
            ObjectsIconColour = new Colour(TextEditor.Preferences.CodeEditorColours.UseDefaultColour);
            RoomIconColour = new Colour(TextEditor.Preferences.CodeEditorColours.UseDefaultColour);
            NotesIconColour = new Colour(TextEditor.Preferences.CodeEditorColours.UseDefaultColour);
            IncludedFilesIconColour = new Colour(TextEditor.Preferences.CodeEditorColours.UseDefaultColour);
            ExtensionsIconColour = new Colour(TextEditor.Preferences.CodeEditorColours.UseDefaultColour);
            OptionsIconColour = new Colour(TextEditor.Preferences.CodeEditorColours.UseDefaultColour);
            // Configs is the last per-type icon set to the sentinel.
            ConfigsIconColour = new Colour(TextEditor.Preferences.CodeEditorColours.UseDefaultColour);

            // Fonts
            DefaultLabelStyle = new TextEditor.Preferences.TextStyle(
                Colour.White,
                IDE.DefaultFont, 
                FendaRen.Preferences.eFontStyle.regular, 
                IDE.DefaultFontSize, 
                IDE.DefaultFontStyleAA == Graphics.eRenderMode.Normal ? 0 : 1);

            // Registers the just-built default label style under "resourcetree_label_default". The
            // same name is passed again with ResourceLabelStyle further down, so what the name
            // refers to afterwards depends on how StyleManager.Set handles a repeated name.
            GUI.Styles.StyleManager.Set(DefaultLabelStyle, "resourcetree_label_default");

            // Each per-type style is built from the five sentinels UseDefaultColour,
            // UseDefaultFont, UseDefaultStyle, UseDefaultSize and UseDefaultAA. These are the
            // values ApplyLabelDefaults compares against when it fills fields in from
            // DefaultLabelStyle.
            SpritesLabelStyle = new TextEditor.Preferences.TextStyle(TextEditor.Preferences.CodeEditorColours.UseDefaultColour, TextEditor.Preferences.CodeEditorColours.UseDefaultFont, TextEditor.Preferences.CodeEditorColours.UseDefaultStyle, TextEditor.Preferences.CodeEditorColours.UseDefaultSize, TextEditor.Preferences.CodeEditorColours.UseDefaultAA);
            TileSetsLabelStyle = new TextEditor.Preferences.TextStyle(TextEditor.Preferences.CodeEditorColours.UseDefaultColour, TextEditor.Preferences.CodeEditorColours.UseDefaultFont, TextEditor.Preferences.CodeEditorColours.UseDefaultStyle, TextEditor.Preferences.CodeEditorColours.UseDefaultSize, TextEditor.Preferences.CodeEditorColours.UseDefaultAA);
            SoundsLabelStyle = new TextEditor.Preferences.TextStyle(TextEditor.Preferences.CodeEditorColours.UseDefaultColour, TextEditor.Preferences.CodeEditorColours.UseDefaultFont, TextEditor.Preferences.CodeEditorColours.UseDefaultStyle, TextEditor.Preferences.CodeEditorColours.UseDefaultSize, TextEditor.Preferences.CodeEditorColours.UseDefaultAA);
            AudioEmittersLabelStyle = new TextEditor.Preferences.TextStyle(TextEditor.Preferences.CodeEditorColours.UseDefaultColour, TextEditor.Preferences.CodeEditorColours.UseDefaultFont, TextEditor.Preferences.CodeEditorColours.UseDefaultStyle, TextEditor.Preferences.CodeEditorColours.UseDefaultSize, TextEditor.Preferences.CodeEditorColours.UseDefaultAA);
            PathsLabelStyle = new TextEditor.Preferences.TextStyle(TextEditor.Preferences.CodeEditorColours.UseDefaultColour, TextEditor.Preferences.CodeEditorColours.UseDefaultFont, TextEditor.Preferences.CodeEditorColours.UseDefaultStyle, TextEditor.Preferences.CodeEditorColours.UseDefaultSize, TextEditor.Preferences.CodeEditorColours.UseDefaultAA);
            AnimCurvesLabelStyle = new TextEditor.Preferences.TextStyle(TextEditor.Preferences.CodeEditorColours.UseDefaultColour, TextEditor.Preferences.CodeEditorColours.UseDefaultFont, TextEditor.Preferences.CodeEditorColours.UseDefaultStyle, TextEditor.Preferences.CodeEditorColours.UseDefaultSize, TextEditor.Preferences.CodeEditorColours.UseDefaultAA);
            ScriptsLabelStyle = new TextEditor.Preferences.TextStyle(TextEditor.Preferences.CodeEditorColours.UseDefaultColour, TextEditor.Preferences.CodeEditorColours.UseDefaultFont, TextEditor.Preferences.CodeEditorColours.UseDefaultStyle, TextEditor.Preferences.CodeEditorColours.UseDefaultSize, TextEditor.Preferences.CodeEditorColours.UseDefaultAA);
            ShadersLabelStyle = new TextEditor.Preferences.TextStyle(TextEditor.Preferences.CodeEditorColours.UseDefaultColour, TextEditor.Preferences.CodeEditorColours.UseDefaultFont, TextEditor.Preferences.CodeEditorColours.UseDefaultStyle, TextEditor.Preferences.CodeEditorColours.UseDefaultSize, TextEditor.Preferences.CodeEditorColours.UseDefaultAA);
            ParticleSystemsLabelStyle = new TextEditor.Preferences.TextStyle(TextEditor.Preferences.CodeEditorColours.UseDefaultColour, TextEditor.Preferences.CodeEditorColours.UseDefaultFont, TextEditor.Preferences.CodeEditorColours.UseDefaultStyle, TextEditor.Preferences.CodeEditorColours.UseDefaultSize, TextEditor.Preferences.CodeEditorColours.UseDefaultAA);
            FontsLabelStyle = new TextEditor.Preferences.TextStyle(TextEditor.Preferences.CodeEditorColours.UseDefaultColour, TextEditor.Preferences.CodeEditorColours.UseDefaultFont, TextEditor.Preferences.CodeEditorColours.UseDefaultStyle, TextEditor.Preferences.CodeEditorColours.UseDefaultSize, TextEditor.Preferences.CodeEditorColours.UseDefaultAA);
            TimelinesLabelStyle = new TextEditor.Preferences.TextStyle(TextEditor.Preferences.CodeEditorColours.UseDefaultColour, TextEditor.Preferences.CodeEditorColours.UseDefaultFont, TextEditor.Preferences.CodeEditorColours.UseDefaultStyle, TextEditor.Preferences.CodeEditorColours.UseDefaultSize, TextEditor.Preferences.CodeEditorColours.UseDefaultAA);
            SequencesLabelStyle = new TextEditor.Preferences.TextStyle(TextEditor.Preferences.CodeEditorColours.UseDefaultColour, TextEditor.Preferences.CodeEditorColours.UseDefaultFont, TextEditor.Preferences.CodeEditorColours.UseDefaultStyle, TextEditor.Preferences.CodeEditorColours.UseDefaultSize, TextEditor.Preferences.CodeEditorColours.UseDefaultAA);
            ObjectsLabelStyle = new TextEditor.Preferences.TextStyle(TextEditor.Preferences.CodeEditorColours.UseDefaultColour, TextEditor.Preferences.CodeEditorColours.UseDefaultFont, TextEditor.Preferences.CodeEditorColours.UseDefaultStyle, TextEditor.Preferences.CodeEditorColours.UseDefaultSize, TextEditor.Preferences.CodeEditorColours.UseDefaultAA);
            RoomLabelStyle = new TextEditor.Preferences.TextStyle(TextEditor.Preferences.CodeEditorColours.UseDefaultColour, TextEditor.Preferences.CodeEditorColours.UseDefaultFont, TextEditor.Preferences.CodeEditorColours.UseDefaultStyle, TextEditor.Preferences.CodeEditorColours.UseDefaultSize, TextEditor.Preferences.CodeEditorColours.UseDefaultAA);
            NotesLabelStyle = new TextEditor.Preferences.TextStyle(TextEditor.Preferences.CodeEditorColours.UseDefaultColour, TextEditor.Preferences.CodeEditorColours.UseDefaultFont, TextEditor.Preferences.CodeEditorColours.UseDefaultStyle, TextEditor.Preferences.CodeEditorColours.UseDefaultSize, TextEditor.Preferences.CodeEditorColours.UseDefaultAA);
            IncludedFilesLabelStyle = new TextEditor.Preferences.TextStyle(TextEditor.Preferences.CodeEditorColours.UseDefaultColour, TextEditor.Preferences.CodeEditorColours.UseDefaultFont, TextEditor.Preferences.CodeEditorColours.UseDefaultStyle, TextEditor.Preferences.CodeEditorColours.UseDefaultSize, TextEditor.Preferences.CodeEditorColours.UseDefaultAA);
            ExtensionsLabelStyle = new TextEditor.Preferences.TextStyle(TextEditor.Preferences.CodeEditorColours.UseDefaultColour, TextEditor.Preferences.CodeEditorColours.UseDefaultFont, TextEditor.Preferences.CodeEditorColours.UseDefaultStyle, TextEditor.Preferences.CodeEditorColours.UseDefaultSize, TextEditor.Preferences.CodeEditorColours.UseDefaultAA);
            OptionsLabelStyle = new TextEditor.Preferences.TextStyle(TextEditor.Preferences.CodeEditorColours.UseDefaultColour, TextEditor.Preferences.CodeEditorColours.UseDefaultFont, TextEditor.Preferences.CodeEditorColours.UseDefaultStyle, TextEditor.Preferences.CodeEditorColours.UseDefaultSize, TextEditor.Preferences.CodeEditorColours.UseDefaultAA);
            // Configs is the last per-type label style built from sentinels. ResourceLabelStyle
            // follows with concrete values.
            ConfigsLabelStyle = new TextEditor.Preferences.TextStyle(TextEditor.Preferences.CodeEditorColours.UseDefaultColour, TextEditor.Preferences.CodeEditorColours.UseDefaultFont, TextEditor.Preferences.CodeEditorColours.UseDefaultStyle, TextEditor.Preferences.CodeEditorColours.UseDefaultSize, TextEditor.Preferences.CodeEditorColours.UseDefaultAA);

            // This is built with the same concrete values as DefaultLabelStyle. The AA value is 0
            // when IDE.DefaultFontStyleAA is eRenderMode.Normal and 1 otherwise.
            ResourceLabelStyle = new TextEditor.Preferences.TextStyle(
                Colour.White,
                IDE.DefaultFont,
                FendaRen.Preferences.eFontStyle.regular,
                IDE.DefaultFontSize,
                IDE.DefaultFontStyleAA == Graphics.eRenderMode.Normal ? 0 : 1);

            // This is the second Set call with the "resourcetree_label_default" name, and it runs
            // after the DefaultLabelStyle registration.
            GUI.Styles.StyleManager.Set(ResourceLabelStyle, "resourcetree_label_default");


            // This loop runs after every literal default, so a matching dictionary entry always
            // wins over the colours set above. Entries whose names match no case are ignored.
            var sdColours = GUI.Styles.StyleManager.GetStyleDictionary("resourcetree_colours");
            // Entries are visited in the dictionary's own order. If the same name appeared twice,
            // the later entry's colour would replace the earlier one's.
            foreach (var sv in sdColours)
            {
                // A C# string switch compares names exactly, so "Treeline" or "background_Default"
                // would not match any case.
                switch (sv.Name)
                {
                    // Replaces the white background fallback.
                    case "background_default":
                        // Value is cast with "as string", which yields null for a non-string
                        // value. The result is then passed straight to the Colour constructor.
                        DefaultBackgroundColour = new Colour(sv.Value as string);
                        break;

                    // Replaces the white icon fallback.
                    case "icon_default":
                        DefaultIconColour = new Colour(sv.Value as string);
                        break;

                    // Replaces the separator hex fallback set earlier.
                    case "horizontal_separator":
                        HorizontalSeparatorColour = new Colour(sv.Value as string);
                        break;

                    // Replaces the tree-line hex fallback set earlier.
                    case "treeline":
                        TreeLineColour = new Colour(sv.Value as string);
                        break;

                    // Replaces the selection-highlight hex fallback set earlier.
                    case "node_select_highlight":
                        NodeSelectHighlight = new Colour(sv.Value as string);
                        break;
                }
            }
        }

        /// <summary>
        /// Apply values that use "use-default" as an option.
        /// </summary>
        public void ApplyLabelDefaults()
        {
            // Covers the nineteen per-type label styles plus ResourceLabelStyle, but not
            // DefaultLabelStyle, which is the source. Each call reads only DefaultLabelStyle and
            // its own argument, so the call order does not change the result. A newly added label
            // style needs its own call here to be resolved.
            ApplyLabelDefaults(AnimCurvesLabelStyle);
            ApplyLabelDefaults(AudioEmittersLabelStyle);
            ApplyLabelDefaults(SequencesLabelStyle);
            ApplyLabelDefaults(ParticleSystemsLabelStyle);
            ApplyLabelDefaults(SpritesLabelStyle);
            ApplyLabelDefaults(TileSetsLabelStyle);
            ApplyLabelDefaults(SoundsLabelStyle);
            ApplyLabelDefaults(PathsLabelStyle);
            ApplyLabelDefaults(ScriptsLabelStyle);
            ApplyLabelDefaults(ShadersLabelStyle);
            ApplyLabelDefaults(FontsLabelStyle);
            ApplyLabelDefaults(TimelinesLabelStyle);
            ApplyLabelDefaults(ObjectsLabelStyle);
            ApplyLabelDefaults(RoomLabelStyle);
            ApplyLabelDefaults(NotesLabelStyle);
            ApplyLabelDefaults(IncludedFilesLabelStyle);
            ApplyLabelDefaults(ExtensionsLabelStyle);
            ApplyLabelDefaults(OptionsLabelStyle);
            ApplyLabelDefaults(ConfigsLabelStyle);
            // ResourceLabelStyle is included even though the constructor gives it concrete values.
            // It only changes if some field was later set to a sentinel.
            ApplyLabelDefaults(ResourceLabelStyle);
        }

        /// <summary>
        /// Checks the five fields of the given style one at a time and overwrites each sentinel
        /// with the matching DefaultLabelStyle field. For example, a sprite style with a custom
        /// colour but a sentinel size keeps its colour and takes the default size. Fields already
        /// holding real values are left as they are.
        /// </summary>
        private void ApplyLabelDefaults(TextEditor.Preferences.TextStyle _style)
        {
            // DefaultLabelStyle is read at call time. Once a sentinel is replaced it no longer
            // matches, so running this again does not carry a later change of DefaultLabelStyle
            // into styles already resolved.
            var defaults = DefaultLabelStyle;

            // A sentinel colour takes the default's colour. If DefaultLabelStyle itself holds a
            // sentinel here, that sentinel is copied unchanged.
            if (_style.colour == TextEditor.Preferences.CodeEditorColours.UseDefaultColour)
                _style.colour = defaults.colour;

            // The default's AA value is 0 when IDE.DefaultFontStyleAA is Normal and 1 otherwise,
            // so a resolved style takes one of those two values.
            if (_style.aa == TextEditor.Preferences.CodeEditorColours.UseDefaultAA)
                _style.aa = defaults.aa;

            // A sentinel font name takes IDE.DefaultFont, unless DefaultLabelStyle has been given
            // another name since construction.
            if (_style.name == TextEditor.Preferences.CodeEditorColours.UseDefaultFont)
                _style.name = defaults.name;

            // Size is checked on its own, so a style can keep a custom font name while taking the
            // default size.
            if (_style.size == TextEditor.Preferences.CodeEditorColours.UseDefaultSize)
                _style.size = defaults.size;

            // Style is the last field checked. It takes eFontStyle.regular unless
            // DefaultLabelStyle's style has been changed.
            if (_style.style == TextEditor.Preferences.CodeEditorColours.UseDefaultStyle)
                _style.style = defaults.style;
        }
    }
}
