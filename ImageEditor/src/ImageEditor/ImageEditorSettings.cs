/*
 * Holds the image editor's user-adjustable options as auto-properties, each tagged with a Prefs
 * attribute that gives a preference key, a description, an identifier string and an editor type.
 * The constructor gives every property a default and then passes the instance to StyleManager.Set
 * under "image_editor_default_settings", so anything that call applies lands on top of those
 * defaults. The public string constants repeat several of the preference keys so other code can
 * name them. The nested enums supply the choices for the enum-typed preferences.
 */
using Core.CoreOS.Graphics;
using Core.CoreOS.Input;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using static SolbeTec.GUI.Gadgets.ConfirmDialog;
using SolbeTec.GUI.Gadgets.ToolWidget;
using SolbeTec.GUI.Styles;
using SolbeTec.Plugins;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.ImageEditor
{
    /// <summary>
    /// Settings and preferences for the image editor
    /// </summary>
    public class ImageEditorSettings
    {
        /// <summary>
        /// Only GridDisplaySettings uses one of these constants in its attribute; the other
        /// attributes repeat the same key as a literal, so a key changed here must also be changed
        /// on its property to stay matched.
        /// </summary>
        public const string ConfirmFrameDeletePref = "cloud.Image Editor.Confirm Dialogs.frameDeleteConfirm";
        public const string ConfirmToolChanges = "cloud.Image Editor.Confirm Dialogs.confirmToolChanges";
        public const string ConfirmLayerLockedDialog = "cloud.Image Editor.Confirm Dialogs.LayerLockedMessage";
        public const string ConfirmGroupSelectedDialog = "cloud.Image Editor.Confirm Dialogs.GroupSelectedMessage";
        public const string GridSettingsPref = "cloud.Image Editor.Grid Settings";
        public const string OverlayDefaultPref = "cloud.Image Editor.Overlay Default";
        public const string ConfirmCreateFromStripPref = "cloud.Image Editor.Confirm Dialogs.createFromStripConfirm";
        public const string PasteModePref = "cloud.Image Editor.pasteMode";

        /// <summary>
        /// Every property is assigned here, so none of the reference-typed settings (colours, grid
        /// settings) start out null.
        /// </summary>
        public ImageEditorSettings()
        {
            OverlayExpanded = false;
            DrawThinSelection = true;
            PaintPanelBackgroundColour = new Colour(Colour.DarkGray);

            SelectionColourA = new Colour("0xd0ffffff");
            SelectionColourB = new Colour("0xd0000000");

            // Frame deletion, layer-locked and group-selected use the acceptance preference type,
            // while tool changes and create-from-strip use the confirm preference type; all five
            // start at ShowDialog.
            ImageFrameDeleteConfirm =
                ConfirmDialog.eStandardAcceptancePreference.ShowDialog;

            ImageToolChangeConfirm = 
                ConfirmDialog.eStandardConfirmPreference.ShowDialog;

            LayerLockedDialogPref =
                ConfirmDialog.eStandardAcceptancePreference.ShowDialog;

            GroupSelectedDialogPref =
                ConfirmDialog.eStandardAcceptancePreference.ShowDialog;

            CreateFromStripDialogPref = 
                ConfirmDialog.eStandardConfirmPreference.ShowDialog;

            // BlockPattern is the default transparent-background style, and the two colours below
            // are its alternating block colours.
            ImageBGStyle = eImageBGStyle.BlockPattern;
            ImageBGColour1 = new Colour("0xff777777");
            ImageBGColour2 = new Colour("0xff686868");
            // The default of 16 lies between the 2 and 256 passed with ePrefType.text_int on the
            // ImageBGBlockSize attribute.
            ImageBGBlockSize = 16;

            GridDisplaySettings = new GridSettings();

            AnimLoopDefault = eAnimLoopMode.Loop;

            PasteMode = eImagePasteMode.PasteAsBrush;

            // Must stay the last step: if it ran earlier, any value it applied would be
            // overwritten by the assignments above.
            StyleManager.Set(this, "image_editor_default_settings");
        }

        /// <summary>
        /// The five confirm-dialog preferences use an attribute form with no numeric second
        /// argument and two trailing false flags, unlike the numbered preferences further down.
        /// </summary>
        [Prefs("cloud.Image Editor.Confirm Dialogs.frameDeleteConfirm", 
            "Automatic button choice on frame deletion",
            "imageeditor_buttonchoiceonframedelete",
            ePrefType.Enum, false, false)]
        public ConfirmDialog.eStandardAcceptancePreference ImageFrameDeleteConfirm
        {
            get;
            set;
        }

        [Prefs("cloud.Image Editor.Confirm Dialogs.confirmToolChanges",
            "Automatic choice for tool changes",
            "imageeditor_choicefortoolchanges",
            ePrefType.Enum, false, false)]
        public ConfirmDialog.eStandardConfirmPreference ImageToolChangeConfirm
        {
            get;
            set;
        }

        [Prefs("cloud.Image Editor.Confirm Dialogs.LayerLockedMessage",
           "Preference for layer locked dialog display",
           "imageeditor_layerlockeddisplay",
           ePrefType.Enum, false, false)]
        public ConfirmDialog.eStandardAcceptancePreference LayerLockedDialogPref
        {
            get;
            set;
        }

        [Prefs("cloud.Image Editor.Confirm Dialogs.GroupSelectedMessage", 
            "Preference for group selected dialog display",
            "imageeditor_groupselecteddialog",
            ePrefType.Enum, false, false)]
        public ConfirmDialog.eStandardAcceptancePreference GroupSelectedDialogPref
        {
            get;
            set;
        }

        [Prefs("cloud.Image Editor.Confirm Dialogs.createFromStripConfirm",
            "Preference for create from strip confirmation", 
            "imageeditor_createFromStripConfirm",
            ePrefType.Enum, false, false)]
        public ConfirmDialog.eStandardConfirmPreference CreateFromStripDialogPref
        {
            get;
            set;
        }

        /// <summary>
        /// PasteAsBrush is set as the default in the constructor; PasteAsLayer is the only other
        /// choice.
        /// </summary>
        [Prefs("cloud.Image Editor.pasteMode", 10, "copy/paste mode preference", "imageeditor_pastemode", ePrefType.Enum)]
        public eImagePasteMode PasteMode
        {
            get;
            set;
        }

        [Prefs("cloud.Image Editor.Overlay Default", 20, "Expand sprite controls overlay by default",
            "imageeditor_expandoverlay", ePrefType.boolean)]
        public bool OverlayExpanded
        {
            get;
            set;
        }

        /// <summary>
        /// The key here has no matching public constant, unlike OverlayExpanded and PasteMode.
        /// </summary>
        [Prefs("cloud.Image Editor.AnimLoopModeDefault", 30, "Default playback loop mode", "imageeditor_defaultloopmode", ePrefType.Enum)]
        public eAnimLoopMode AnimLoopDefault
        {
            get;
            set;
        }

        [Prefs("cloud.Image Editor.ThinSelectionOutline", 40, "Draw thin selection outline",
            "imageeditor_drawthinselection", ePrefType.boolean)]
        public bool DrawThinSelection
        {
            get;
            set;
        }

        [Prefs("cloud.Image Editor.SelectionColourA", 50, "Selection outline colour 1", "imageeditor_selectioncolour1",
            ePrefType.colour)]
        public Colour SelectionColourA
        {
            get;
            set;
        }

        [Prefs("cloud.Image Editor.SelectionColourB", 60, "Selection outline colour 2", "imageeditor_selectioncolour2",
            ePrefType.colour)]
        public Colour SelectionColourB
        {
            get;
            set;
        }

        /// <summary>
        /// Also carries a CSS attribute in Style mode, the only property here that does, which ties
        /// it to the view_background_colour style entry as well as to its preference.
        /// </summary>
        [CSS("view_background_colour", "image view background colour", eCSSMode.Style)]
        [Prefs("cloud.Image Editor.BackgroundColour", 70, "Background colour in editor",
            "imageeditor_backgroundcolour", ePrefType.colour)]
        public Colour PaintPanelBackgroundColour
        {
            get;
            set;
        }

        /// <summary>
        /// Explicit values 0 and 1 fix each member's number regardless of declaration order.
        /// </summary>
        public enum eImageBGStyle
        {
            BlockPattern = 0,
            SingleColour = 1
        }

        [Prefs("cloud.Image Editor.Background.Style", 1, "Transparent background style",
            "imageeditor_transparentbackgroundstyle", ePrefType.Enum)]
        public eImageBGStyle ImageBGStyle
        {
            get;
            set;
        }

        /// <summary>
        /// Going by its preference description, only the BlockPattern style uses this size.
        /// </summary>
        [Prefs("cloud.Image Editor.Background.BlockSize", 2, "Transparent background block size (block pattern style)",
            "imageeditor_transparentblocksize", ePrefType.text_int, 2, 256)]
        public int ImageBGBlockSize
        {
            get;
            set;
        }

        [Prefs("cloud.Image Editor.Background.Colour1", 3, "Transparent background colour 1",
            "imageeditor_transparentcolour1", ePrefType.colour)]
        public Colour ImageBGColour1
        {
            get;
            set;
        }


        /// <summary>
        /// Going by its preference description, this second colour only matters in BlockPattern
        /// style; SingleColour needs just ImageBGColour1.
        /// </summary>
        [Prefs("cloud.Image Editor.Background.Colour2", 4, "Transparent background colour 2 (block pattern style)",
            "imageeditor_transparentcolour2", ePrefType.colour)]
        public Colour ImageBGColour2
        {
            get;
            set;
        }


        /// <summary>
        /// Stored as ePrefType.children under GridSettingsPref, so GridSettings carries its own
        /// preference entries nested beneath this key.
        /// </summary>
        [Prefs(GridSettingsPref, "grid display settings", null, ePrefType.children)]
        public GridSettings GridDisplaySettings
        {
            get;
            set;
        }

        /// <summary>
        /// Loop is the default chosen in the constructor.
        /// </summary>
        public enum eAnimLoopMode
        {
            PlayOnce,
            Loop,
            PingPong
        }

        public enum eImagePasteMode
        {
            PasteAsBrush,
            PasteAsLayer
        }
    }
}
