using SolbeTec.Core.Platform;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.GUI.Drawing;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.ToolWidget;
using SolbeTec.GUI.Rendering;
using SolbeTec.GUI.Scripting;
using SolbeTec.Graphics;
using SolbeTec.Plugins.CorePlugins.RoomEditor;
using SolbeTec.PropertyPane;
using SolbeTec.Resources;
using SolbeTec.Scripting;
using SolbeTec.Scripting.Types;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using SolbeTec.GUI.Gadgets.Layers;
using SolbeTec.ProjectSystem;
using SolbeTec.GUI.Gadgets.AnimationEditor;
using SolbeTec.FileImpExp;
using SolbeTec.ResourceDocs;
using SolbeTec.Managers;
using SolbeTec.GUI.Styles;

namespace SolbeTec.Plugins.CorePlugins.ImageEditor
{
    /// <summary>
    /// Layer-panel checkbox that shows and toggles each image layer's hierarchy visibility through
    /// its GMImageLayerAdapter.
    /// </summary>
    class ImageEditor_LayerVisibilityCheckbox : LayerPropertyCheckbox<GMImageLayer>
    {
        /// <summary>
        /// Must be assigned before AllLayers is read, because the getter dereferences it with no
        /// null check.
        /// </summary>
        public LayersPanel LayersPanel;

        protected override List<GMImageLayer> AllLayers {
            get { return LayersPanel.FindAllLayers(); }
        }
        protected override string PropertyName {
            // This string must match the adapter property written in UpdateProperty and read in
            // IsActive; the base class refers to the property by this name.
            get { return "hierarchyVisible"; }
        }
        /// <summary>
        /// Writes through the adapter instead of the layer itself, so the change goes wherever the
        /// adapter sends it.
        /// </summary>
        protected override void UpdateProperty(GMImageLayer _layer, bool _checked) {
            _layer.adapter<GMImageLayerAdapter>().hierarchyVisible = _checked;
        }
        protected override bool IsActive(GMImageLayer _layer) {
            return _layer.adapter<GMImageLayerAdapter>().hierarchyVisible;
        }
    }
    /// <summary>
    /// Same as the visibility checkbox, but for hierarchy lock state; the two classes differ only
    /// in the adapter property used.
    /// </summary>
    class ImageEditor_LayerLockedCheckbox : LayerPropertyCheckbox<GMImageLayer>
    {
        /// <summary>
        /// Must be set before AllLayers is used, as with the visibility checkbox.
        /// </summary>
        public LayersPanel LayersPanel;

        protected override List<GMImageLayer> AllLayers {
            get { return LayersPanel.FindAllLayers(); }
        }
        protected override string PropertyName {
            // Must stay in step with the hierarchyLocked property used by UpdateProperty and
            // IsActive.
            get { return "hierarchyLocked"; }
        }
        protected override void UpdateProperty(GMImageLayer _layer, bool _checked) {
            _layer.adapter<GMImageLayerAdapter>().hierarchyLocked = _checked;
        }
        protected override bool IsActive(GMImageLayer _layer) {
            return _layer.adapter<GMImageLayerAdapter>().hierarchyLocked;
        }
    }

    /// <summary>
    /// Default image editor preferences; each Prefs attribute binds a property to a persisted key,
    /// so renaming a key string orphans users' saved values.
    /// </summary>
    public class ImageEditorSettings
    {
        /// <summary>
        /// Every preference gets a default here, so a property with no stored value still has a
        /// usable setting.
        /// </summary>
        public ImageEditorSettings() {
            OverlayExpanded = false;
            DrawThinSelection = true;
            PaintPanelBackgroundColour = new Colour(Colour.DarkGray);
            // Both selection colours share alpha 0xd0 and differ only in RGB (white vs black), so
            // the two-colour outline stays visible on both light and dark pixels.
            SelectionColourA = new Colour("0xd0ffffff");
            SelectionColourB = new Colour("0xd0000000");
            // Frame delete, layer locked and group selected use the acceptance-preference enum,
            // while tool change and create-from-strip use the confirm-preference enum; each
            // default must come from the enum its property declares.
            ImageFrameDeleteConfirm = ConfirmDialog.eStandardAcceptancePreference.Prompt;
            ImageToolChangeConfirm = ConfirmDialog.eStandardConfirmPreference.Prompt;
            LayerLockedDialogPref = ConfirmDialog.eStandardAcceptancePreference.Prompt;
            GroupSelectedDialogPref = ConfirmDialog.eStandardAcceptancePreference.Prompt;
            CreateFromStripDialogPref = ConfirmDialog.eStandardConfirmPreference.Prompt;
            ImageBGStyle = eImageBGStyle.BlockPattern;
            // grey and a slightly different grey
            ImageBGColour1 = new Colour("0xff777777");
            // The two background greys must stay distinct, or the block pattern would look like
            // one flat colour.
            ImageBGColour2 = new Colour("0xff686868");
            // The Prefs attribute on ImageBGBlockSize limits this value to the range 2 to 256, so
            // a default outside that range would not match what the preferences UI accepts.
            ImageBGBlockSize = 16;
            // A fresh GridSettings is created per instance so settings objects never share one
            // mutable grid object.
            GridDisplaySettings = new GridSettings();
            // Loop is the default playback mode, not PlayOnce, the first enum member.
            AnimLoopDefault = eAnimLoopMode.Loop;

            // Runs after every field is set above, so a "image_editor_default_settings" style can
            // override any of these defaults; moving it earlier would let the hard-coded values
            // win.
            StyleManager.Set(this, "image_editor_default_settings");
        }

        #region --- accessors
        // --- frame deletion confirmation

        /// <summary>Confirmation dialog display preferences for when frames are being deleted
        /// </summary>
        [SolbeTec.Core.Utils.Preferences.Prefs("cloud.Image Editor.Confirm Dialogs.frameDeleteConfirm", "Automatic button choice on frame deletion", "imageeditor_buttonchoiceonframedelete", ePrefType.Enum, false, false)]
        public ConfirmDialog.eStandardAcceptancePreference ImageFrameDeleteConfirm { get; set; }

        /// <summary>The preferences key that we use for storing the image frame deletion preference.</summary>
        public const string ConfirmFrameDeletePref = "cloud.Image Editor.Confirm Dialogs.frameDeleteConfirm";


        // --- tool change confirmation

        /// <summary>Confirmation dialog display preferences for tool changes</summary>
        [SolbeTec.Core.Utils.Preferences.Prefs("cloud.Image Editor.Confirm Dialogs.confirmToolChanges", "Automatic choice for tool changes", "imageeditor_choicefortoolchanges", ePrefType.Enum, false, false)]
        public ConfirmDialog.eStandardConfirmPreference ImageToolChangeConfirm { get; set; }

        /// <summary>The preferences key that we use for storing the image tool change preference.</summary>
        public const string ConfirmToolChanges = "cloud.Image Editor.Confirm Dialogs.confirmToolChanges";

        // --- layer locked message

        /// <summary>Confirmation dialog display preferences for layer locked message</summary>
        [SolbeTec.Core.Utils.Preferences.Prefs("cloud.Image Editor.Confirm Dialogs.LayerLockedMessage", "Preference for layer locked dialog display", "imageeditor_layerlockeddisplay", ePrefType.Enum, false, false)]
        public ConfirmDialog.eStandardAcceptancePreference LayerLockedDialogPref {
            // The Prefs key for this property is repeated in ConfirmLayerLockedDialog below; the
            // two strings must stay identical.
            get;
            set;
        }

        /// <summary>The preferences key that we use for storing the layer locked message preference.</summary>
        public const string ConfirmLayerLockedDialog = "cloud.Image Editor.Confirm Dialogs.LayerLockedMessage";

        // --- group selection message

        /// <summary>Confirmation dialog display preferences for group selection message</summary>
        [SolbeTec.Core.Utils.Preferences.Prefs("cloud.Image Editor.Confirm Dialogs.GroupSelectedMessage", "Preference for group selected dialog display", "imageeditor_groupselecteddialog", ePrefType.Enum, false, false)]
        public ConfirmDialog.eStandardAcceptancePreference GroupSelectedDialogPref
        {
            // The key in this Prefs attribute must match ConfirmGroupSelectedDialog.
            get;
            set;
        }
        /// <summary>The preferences key that we use for storing the group selection preference.</summary>
        public const string ConfirmGroupSelectedDialog = "cloud.Image Editor.Confirm Dialogs.GroupSelectedMessage";


        // --- create from strip message

        /// <summary>Confirmation dialog display preferences for create from strip message</summary>
        [SolbeTec.Core.Utils.Preferences.Prefs("cloud.Image Editor.Confirm Dialogs.createFromStripConfirm", "Preference for create from strip confirmation", "imageeditor_createFromStripConfirm", ePrefType.Enum, false, false)]
        public ConfirmDialog.eStandardConfirmPreference CreateFromStripDialogPref {
            // The key in this Prefs attribute must match ConfirmCreateFromStripPref.
            get;
            set;
        }
        /// <summary>The preferences key that we use for storing the strip confirmation preference.</summary>
        public const string ConfirmCreateFromStripPref = "cloud.Image Editor.Confirm Dialogs.createFromStripConfirm";




        // --- grid
        /// <summary>The preferences key that we use for storing grid settings.</summary>
        public const string GridSettingsPref = "cloud.Image Editor.Grid Settings";

        // --- overlay default
        /// <summary>The preferences key that we use for storing the overlay default.</summary>
        public const string OverlayDefaultPref = "cloud.Image Editor.Overlay Default";



        // --- overlay

        /// <summary>Should the overlay be expanded by default?</summary>
        [SolbeTec.Core.Utils.Preferences.Prefs("cloud.Image Editor.Overlay Default", "Expand sprite controls overlay by default", "imageeditor_expandoverlay", ePrefType.boolean)]
        public bool OverlayExpanded { get; set; }

        

        #region --- image animation settings

        /// <summary>animation playback default setting</summary>
        [SolbeTec.Core.Utils.Preferences.Prefs("cloud.Image Editor.AnimLoopModeDefault", "Default playback loop mode", "imageeditor_defaultloopmode", ePrefType.Enum)]
        public eAnimLoopMode AnimLoopDefault { get; set; }

        #endregion

        #region --- selection rectangle settings

        /// <summary>Should the thin, scorpion-kick type selection outline be used instead of a fatter one?</summary>
        [SolbeTec.Core.Utils.Preferences.Prefs("cloud.Image Editor.ThinSelectionOutline", "Draw thin selection outline", "imageeditor_drawthinselection", ePrefType.boolean)]
        public bool DrawThinSelection { get; set; }

        /// <summary>The first colour of the selection rectangle.</summary>
        [SolbeTec.Core.Utils.Preferences.Prefs("cloud.Image Editor.SelectionColourA", "Selection outline colour 1", "imageeditor_selectioncolour1", ePrefType.colour)]
        public Colour SelectionColourA { get; set; }

        /// <summary>The second colour of the selection rectangle.</summary>
        [SolbeTec.Core.Utils.Preferences.Prefs("cloud.Image Editor.SelectionColourB", "Selection outline colour 2", "imageeditor_selectioncolour2", ePrefType.colour)]
        public Colour SelectionColourB { get; set; }

        #endregion

        #region --- image background colour settings

        /// <summary>the paint background colour.</summary>
        [CSS("view_background_colour", "image view background colour", eCSSMode.Background)]
        [SolbeTec.Core.Utils.Preferences.Prefs("cloud.Image Editor.BackgroundColour", "Background colour in editor", "imageeditor_backgroundcolour", ePrefType.colour)]
        public Colour PaintPanelBackgroundColour { get; set; }

        /// <summary>preference for which kind of background transparent images are shown with</summary>
        [SolbeTec.Core.Utils.Preferences.Prefs("cloud.Image Editor.Background.Style", 1, "Transparent background style", "imageeditor_transparentbackgroundstyle", ePrefType.Enum)]
        public eImageBGStyle ImageBGStyle { get; set; }

        /// <summary>the size of a block for a pattern transparency</summary>
        [SolbeTec.Core.Utils.Preferences.Prefs("cloud.Image Editor.Background.BlockSize", 2, "Transparent background block size (block pattern style)", "imageeditor_transparentblocksize", ePrefType.text_int, 2, 256)]
        public int ImageBGBlockSize { get; set; }
        
        /// <summary>The colour behind images.</summary>
        [SolbeTec.Core.Utils.Preferences.Prefs("cloud.Image Editor.Background.Colour1", 3, "Transparent background colour 1", "imageeditor_transparentcolour1", ePrefType.colour)]
        public Colour ImageBGColour1 { get; set; }

        /// <summary>The colour behind images used in chequerboard patterns.</summary>
        [SolbeTec.Core.Utils.Preferences.Prefs("cloud.Image Editor.Background.Colour2", 4, "Transparent background colour 2 (block pattern style)", "imageeditor_transparentcolour2", ePrefType.colour)]
        public Colour ImageBGColour2 { get; set; }

        #endregion

        /// <summary>The grid display settings for the image editor.</summary>
        [SolbeTec.Core.Utils.Preferences.Prefs("cloud.Image Editor.Grid Settings", "grid display settings", null, ePrefType.SavableObject)]
        public GridSettings GridDisplaySettings { get; set; }

        #endregion

        /// <summary>
        /// Stored as an Enum preference, so reordering or renaming members can change how saved
        /// values map back.
        /// </summary>
        public enum eAnimLoopMode
        {
            PlayOnce,
            Loop,
            PingPong
        }

        /// <summary>
        /// Stored as an Enum preference; BlockPattern uses both background colours and the block
        /// size, while SingleColour uses only colour 1, as the Prefs descriptions state.
        /// </summary>
        public enum eImageBGStyle
        {
            BlockPattern,
            SingleColour
        }
    }
}
