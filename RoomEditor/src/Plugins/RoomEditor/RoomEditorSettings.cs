/*
 * Holds the room editor's user preferences as one settings object. Each public property carries a
 * Prefs attribute giving its preference key, and each colour property also carries a CSS attribute
 * giving a style property name. The key strings are public constants so other code can refer to
 * the same preference paths the attributes use. Defaults come from two places: property
 * initializers, which run first, and the constructor body. The constructor fills in the remaining
 * values and then passes this object and its grid settings to StyleManager under the room_defaults
 * style. Change notification goes through a weak event exposed by reference.
 */
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;

using SolbeTec.GUI;
using SolbeTec.GUI.Styles;
using SolbeTec.GUI.Gadgets;
using static SolbeTec.GUI.Gadgets.ConfirmDialog;
using SolbeTec.GUI.Gadgets.ToolWidget;
using static SolbeTec.GUI.Gadgets.WorkspaceChain;

using SolbeTec.Resources;

namespace SolbeTec.Plugins.RoomEditor
{
    /// <summary>
    /// Implements IWorkspaceSettings. The object is a plain bag of settable properties with no
    /// validation, so any value a caller assigns is kept as given.
    /// </summary>
    public class RoomEditorSettings : IWorkspaceSettings
    {
        /// <summary>
        /// Preference key strings for the confirm-dialog choices. The same constants are passed to
        /// the Prefs attributes below, so renaming a value here changes the key the matching
        /// property is filed under.
        /// </summary>
        public const string ConfirmParentRoomItemDelete = "cloud.Room Editor.Confirm Dialogs.parentRoomItemDeleteConfirm";
        public const string ConfirmParentRoomLayerDelete = "cloud.Room Editor.Confirm Dialogs.parentRoomLayerDeleteConfirm";
        public const string ConfirmLayerDelete = "cloud.Room Editor.Confirm Dialogs.layerDeleteConfirm";
        public const string InvalidDragResources = "cloud.Room Editor.Confirm Dialogs.invalidDragResources";
        public const string InvalidDragResourcesCreateNewInstanceLayer = "cloud.Room Editor.Confirm Dialogs.invalidDragResourcesCreateNewInstanceLayer";
        public const string InvalidDragResourcesCreateNewAssetLayer = "cloud.Room Editor.Confirm Dialogs.invalidDragResourcesCreateNewAssetLayer";
        public const string InvalidDragLayers = "cloud.Room Editor.Confirm Dialogs.invalidDragLayers";
        public const string InvalidDragLockedInvisibleLayer = "cloud.Room Editor.Confirm Dialogs.invalidDragLockedInvisibleLayer";

        /// <summary>
        /// Keys for the grid, volume and smart-guide preferences. The grid and smart-guide keys
        /// head nested settings objects rather than single values.
        /// </summary>
        public const string GridSettingsPref = "cloud.Room Editor.Grid Settings";
        public const string MasterVolumePref = "cloud.Room Editor.Master Volume";
        public const string SmartGuideSettingsPref = "cloud.Room Editor.Smart Guides";
        
        /// <summary>
        /// Key for the text that new text items start with; the constructor default for it is
        /// "Lorem Ipsum".
        /// </summary>
        public const string TextItemDefaultTextPref = "cloud.Room Editor.textItemDefaultText";

        /// <summary>
        /// Keys for the instance panel's default orientation and for the any-layer-select reset
        /// switch.
        /// </summary>
        public const string InstancePanelOrientationPref = "cloud.Room Editor.instancePanelOrientation";
        public const string AnyLayerSelectResetPref = "cloud.Room Editor.anyLayerSelectReset";

        /// <summary>
        /// Keys for the UI-layer preferences. They share the UILayers segment, and the last two add
        /// a further Confirm Dialogs segment.
        /// </summary>
        public const string UIPanelKeepVisiblePref = "cloud.Room Editor.UILayers.uiPanelKeepVisible";
        public const string UICreateInstanceFlexNodePref = "cloud.Room Editor.UILayers.uiInstanceFlexNode";
        public const string UIAutoSizeFlexPanelPref = "cloud.Room Editor.UILayers.uiAutoSizeFlexNode";
        public const string UIAutoStretchPref = "cloud.Room Editor.UILayers.uiAutoStretch";
        public const string UIGridSnapPref = "cloud.Room Editor.UILayers.gridSnap";
        public const string UIAreaSelectNodesPref = "cloud.Room Editor.UILayers.areaSelectNodes";
        public const string UIKeepViewspaceVisiblePref = "cloud.Room Editor.UILayers.keepViewspaceVisible";
        public const string UIConvertPixPercentPref = "cloud.Room Editor.UILayers.convertPixPercent";
        public const string UIAnchorAdjustOffsetPref = "cloud.Room Editor.UILayers.anchorOffsetAdjust";
        public const string UICanvasDeepSelectPref = "cloud.Room Editor.UILayers.canvasDeepSelect";
        public const string UIShowNodeOutlinesPref = "cloud.Room Editor.UILayers.nodeOutlines";
        public const string UIDefaultAnchorPref = "cloud.Room Editor.UILayers.defaultAnchor";
        public const string UIConfirmCreateUILayerPref = "cloud.Room Editor.UILayers.Confirm Dialogs.createUILayerConfirm";
        public const string UIConfirmDeleteUILayerPref = "cloud.Room Editor.UILayers.Confirm Dialogs.deleteUILayerConfirm";

        /// <summary>
        /// Choice used by the three delete-confirmation properties. The values are explicit and not
        /// in declaration order: ShowDialog is 2 and KeepChanged is 3. Anything that relies on the
        /// numbers sees these values, and reordering the members does not change them. The
        /// constructor starts all three properties at ShowDialog.
        /// </summary>
        public enum eRoomEditorParentDeletePreference
        {
            DeleteAll = 0,
            KeepAll = 1,
            KeepChanged = 3,
            ShowDialog = 2
        }

        #region Preference Properties

        #region Confirm Dialog Preferences

        /// <summary>
        /// Item, layer and plain layer deletion each have their own property, so each can remember
        /// its own automatic choice independently of the other two.
        /// </summary>
        [Prefs(RoomEditorSettings.ConfirmParentRoomItemDelete, "Automatic button choice on parent room item deletion", "roomeditor_automaticparentitemdeletion", ePrefType.Enum, false, false)]
        public RoomEditorSettings.eRoomEditorParentDeletePreference parentRoomItemDeleteConfirm { get; set; }

        [Prefs(RoomEditorSettings.ConfirmParentRoomLayerDelete, "Automatic button choice on parent room layer deletion", "roomeditor_automaticparentlayerdeletion", ePrefType.Enum, false, false)]
        public RoomEditorSettings.eRoomEditorParentDeletePreference parentRoomLayerDeleteConfirm { get; set; }

        [Prefs(RoomEditorSettings.ConfirmLayerDelete, "Automatic button choice on layer deletion", "roomeditor_automaticlayerdeletion", ePrefType.Enum, false, false)]
        public RoomEditorSettings.eRoomEditorParentDeletePreference layerDeleteConfirm { get; set; }

        /// <summary>
        /// The drag-validation choices use two enum types. Plain invalid drags and the layer-state
        /// checks use eStandardAcceptancePreference, while the two "create new layer" cases use
        /// eStandardConfirmPreference. All of them start at ShowDialog in the constructor.
        /// </summary>
        [Prefs(RoomEditorSettings.InvalidDragResources, "Automatic acceptance when dragging an invalid resource type in the room editor", "roomeditor_automaticacceptitemdrag", ePrefType.Enum, false, false)]
        public eStandardAcceptancePreference InvalidDragResourcesAcceptance { get; set; }

        /// <summary>
        /// Separate keys for instance and asset layers let the automatic answer for creating a new
        /// layer differ by resource kind.
        /// </summary>
        [Prefs( RoomEditorSettings.InvalidDragResourcesCreateNewInstanceLayer, 
                "Automatic acceptance when dragging an invalid instance resource type in the room editor and creating a new layer for that resource", 
                "roomeditor_automaticacceptitemdrag_createinstancelayer", 
                ePrefType.Enum, 
                false, false)]
        public eStandardConfirmPreference InvalidDragResourcesCreateNewInstanceLayerAcceptance { get; set; }

        [Prefs( RoomEditorSettings.InvalidDragResourcesCreateNewAssetLayer, 
                "Automatic acceptance when dragging an invalid asset resource type in the room editor and creating a new layer for that resource", 
                "roomeditor_automaticacceptitemdrag_createassetlayer", 
                ePrefType.Enum, 
                false, false)]
        public eStandardConfirmPreference InvalidDragResourcesCreateNewAssetLayerAcceptance { get; set; }

        [Prefs(RoomEditorSettings.InvalidDragLayers, "Automatic acceptance when the user has no or multiple layers selected and is attempting to drag resources", "roomeditor_automaticacceptlayerdrag", ePrefType.Enum, false, false)]
        public eStandardAcceptancePreference InvalidDragLayersAcceptance { get; set; }

        [Prefs(RoomEditorSettings.InvalidDragLockedInvisibleLayer, "Automatic acceptance when the user has a locked or invisible layer selected", "roomeditor_automaticacceptlockedinvisiblelayerdrag", ePrefType.Enum, false, false)]
        public eStandardAcceptancePreference InvalidDragLockedInvisibleLayersAcceptance { get; set; }

        #endregion

        #region Chain Preferences

        /// <summary>
        /// Colour of the chain links. The CSS attribute names the style property that
        /// StyleManager.Set can apply at the end of the constructor.
        /// </summary>
        [CSS("link_colour", "The link colour for floating chains in the room editor")]
        [Prefs("cloud.Room Editor.LinkColour", "The link colour for floating chains in the room editor", "roomeditor_linkcolour", ePrefType.colour)]
        public Colour LinkColour { get; set; }

        /// <summary>
        /// The fade distances and minimum alpha work as a set. The constructor defaults start the
        /// fade at 10 pixels, stop it at 100 pixels, and leave alpha at 0.3 there. Nothing here
        /// checks that the start distance stays below the stop distance.
        /// </summary>
        [Prefs("cloud.Room Editor.AlphaFallOffStartDistance", 1, "The distance in pixels that the chain alpha begins to fade out", "roomeditor_chainalphafalloff", ePrefType.text_float, 0, 100)]
        public float AlphaFallOffStartDistance { get; set; }

        [Prefs("cloud.Room Editor.AlphaFallOffStopDistance", 2, "The distance in pixels that the chain alpha stops fading out", "roomeditor_chainalphadistance", ePrefType.text_float, 0, 100)]
        public float AlphaFallOffStopDistance { get; set; }

        [Prefs("cloud.Room Editor.MinFallOffAlpha", 3, "The chain link alpha at the the falloff stop distance", "roomeditor_minfalloffalpha", ePrefType.text_float, 0, 100)]
        public float MinFallOffAlpha { get; set; }

        #endregion

        #region Highlight Preferences

        /// <summary>
        /// Selection and properties frames each have an unlocked and a locked colour. The
        /// constructor seeds all of them, and MultiSelectColour and the tile colours below as well,
        /// from colour strings before the style pass runs.
        /// </summary>
        [CSS("select_colour", "The selection frame colour for unlocked items in the room editor")]
        [Prefs("cloud.Room Editor.SelectedColour", "The selection frame colour for unlocked items in the room editor", "roomeditor_selectioncolour", ePrefType.colour)]
        public Colour SelectColour { get; set; }

        [CSS("select_lock_colour", "The selection frame colour for locked items in the room editor")]
        [Prefs("cloud.Room Editor.SelectedLockedColour", "The selection frame colour for locked items in the room editor", "roomeditor_selectionlockedcolour", ePrefType.colour)]
        public Colour SelectLockedColour { get; set; }

        [CSS("properties_colour", "The properties frame colour for unlocked items in the room editor")]
        [Prefs("cloud.Room Editor.PropertiesColour", "The properties frame colour for unlocked items in the room editor", "roomeditor_propertiescolour", ePrefType.colour)]
        public Colour PropertiesColour { get; set; }

        [CSS("properties_lock_colour", "The properties frame colour for locked items in the room editor")]
        [Prefs("cloud.Room Editor.PropertiesLockedColour", "The properties frame colour for locked items in the room editor", "roomeditor_propertieslockedcolour", ePrefType.colour)]
        public Colour PropertiesLockedColour { get; set; }

        [CSS("select_bounds_colour", "The selection frame colour for all unlocked item bounds in the room editor")]
        [Prefs("cloud.Room Editor.SelectedBoundsColour", "The selection frame colour for unlocked items in the room editor", "roomeditor_selectionboundscolour", ePrefType.colour)]
        public Colour SelectedBoundsColour { get; set; }

        [CSS("select_lock_bounds_colour", "The selection frame colour for all locked items in the room editor")]
        [Prefs("cloud.Room Editor.SelectedLockedBoundsColour", "The selection frame colour for locked items in the room editor", "roomeditor_selectionboundslockedcolour", ePrefType.colour)]
        public Colour SelectedLockedBoundsColour { get; set; }

        /// <summary>
        /// The multi-select and tile colours are written in the constructor with a "0x" prefix,
        /// while the frame colours use "#". Both forms go through the same Colour string
        /// constructor.
        /// </summary>
        [CSS("multi_select_colour", "The highight colour for the current shift multi select area")]
        [Prefs("cloud.Room Editor.MultiSelectColour", "The highight colour for the current shift multi select area", "roomeditor_multiselectcolour", ePrefType.colour)]
        public Colour MultiSelectColour { get; set; }

        [CSS("tile_select_colour", "the highight colour for selected tiles in the tile editor")]
        [Prefs("cloud.Room Editor.TileSelectionColour", "The highight colour for selected tiles in the tile editor", "roomeditor_tileselectcolour", ePrefType.colour)]
        public Colour TileSelectionColour { get; set; }

        [CSS("tile_highlight_colour", "the highight colour for mouse over tiles in the tile editor")]
        [Prefs("cloud.Room Editor.TileHighlightColour", "The highight colour for mouse over tiles in the tile editor", "roomeditor_tilehighlightcolour", ePrefType.colour)]
        public Colour TileHighlightColour { get; set; }

        [CSS("tile_inheritance_colour", "the highight colour for inherited tiles in the tile editor")]
        [Prefs("cloud.Room Editor.TileInheritanceColour", "The highight colour for inherited tiles in the tile editor", "roomeditor_tileinheritcolour", ePrefType.colour)]
        public Colour TileInheritanceColour { get; set; }

        [CSS("inspector_select_colour", "the highight colour for inspector selection")]
        [Prefs("cloud.Room Editor.InspectorSelectColour", "the highight colour for inspector selection", "roomeditor_inspectorselectcolour", ePrefType.colour)]
        public Colour InspectorSelectColour { get; set; }

        #endregion

        #region General preferences

        /// <summary>
        /// The constructor sets this to true, so views are shown unless a stored preference says
        /// otherwise.
        /// </summary>
        [Prefs("cloud.Room Editor.ShowViews", 8, "whether views should be visible in the room by default", "roomeditor_showviews", ePrefType.boolean)]
        public bool ShowViews { get; set; }

        [Prefs(RoomEditorSettings.TextItemDefaultTextPref, 10, "default text for new text track", "roomeditor_textItemDefaultText", ePrefType.text_string)]
        public string TextItemDefaultText { get; set; }

        /// <summary>
        /// The initializer sets Right, and the constructor never assigns this property, so the
        /// initializer is its only default.
        /// </summary>
        [Prefs( RoomEditorSettings.InstancePanelOrientationPref, 
                11, 
                "Default instance panel orientation", 
                "roomeditor_instancepanel_orientation", 
                ePrefType.Enum,
                false, false)]
        public eSnappableWidgetOrientation InstancePanelOrientation { get; set; } = eSnappableWidgetOrientation.Right;

        /// <summary>
        /// Defaults to true through the initializer. The constructor does not assign it.
        /// </summary>
        [Prefs( RoomEditorSettings.AnyLayerSelectResetPref, 
                9, 
                "Switch off any-layer-select when tile/path layer auto-selected", 
                "roomeditor_anylayerselect_reset", 
                ePrefType.boolean)]
        public bool AnyLayerSelectReset { get; set; } = true;

        /// <summary>
        /// ePrefType.children with a null third argument marks a nested settings object rather than
        /// a single value. The constructor must create the GridSettings instance, since the
        /// property starts out null otherwise.
        /// </summary>
        [Prefs(RoomEditorSettings.GridSettingsPref, "grid display settings", null, ePrefType.children)]
        public GridSettings GridDisplaySettings { get; set; }

        /// <summary>
        /// Nested smart-guide preferences. The constructor creates this object with its own
        /// defaults and does not change any of its fields.
        /// </summary>
        [Prefs(RoomEditorSettings.SmartGuideSettingsPref, "smart guide settings", null, ePrefType.children)]
        public SmartGuideSettings SmartGuidePrefs { get; set; }

        /// <summary>
        /// Float preference for the editor's master volume. The constructor sets it to 1.0.
        /// </summary>
        [Prefs( RoomEditorSettings.MasterVolumePref, 
                "Master volume setting", 
                "roomeditor_mastervolume", 
                ePrefType.text_float, 
                false, 0, 1)]
        public float MasterVolume { get; set; }

        #endregion

        #region UI preferences
        /// <summary>
        /// The UI-layer booleans get their defaults only from initializers. Those without one start
        /// as false: viewspace visible, node outlines, grid snap, auto-stretch, deep select and
        /// anchor offset adjust.
        /// </summary>
        [Prefs( RoomEditorSettings.UIPanelKeepVisiblePref, 
                10, 
                "Keep UIPanel visible", 
                "roomeditor_uipanel_show", 
                ePrefType.boolean, 
                false, false)]
        public bool UIPanelKeepVisible { get; set; } = true;

        [Prefs( RoomEditorSettings.UIAreaSelectNodesPref, 
                40, 
                "room ui area select nodes", 
                "roomeditor_ui_areaselectnodes", 
                ePrefType.boolean,
                false, false)]
        public bool UIAreaSelectNodes { get; set; } = true;

        [Prefs( RoomEditorSettings.UIKeepViewspaceVisiblePref, 
                20, 
                "ui layers keep viewspace heading visible", 
                "roomeditor_ui_keepViewspaceVisible", 
                ePrefType.boolean,
                false, false)]
        public bool UIKeepViewspaceVisible { get; set; }

        [Prefs( RoomEditorSettings.UIShowNodeOutlinesPref, 
                25, 
                "show ui node outlines", 
                "roomeditor_ui_show_nodes", 
                ePrefType.boolean)]
        public bool UIShowNodeOutlines { get; set; }

        [Prefs( RoomEditorSettings.UIGridSnapPref, 
                30, 
                "room ui grid snap", 
                "roomeditor_ui_gridsnap", 
                ePrefType.boolean,
                false, false)]
        public bool UIGridSnap { get; set; }

        [Prefs( RoomEditorSettings.UIAutoStretchPref, 
                70, 
                "Auto-create instance flexpanel parent", 
                "roomeditor_ui_autostretch", 
                ePrefType.boolean,
                false, false)]
        public bool UIAutoStretch { get; set; }

        [Prefs( RoomEditorSettings.UICreateInstanceFlexNodePref, 
                50, 
                "Auto-create instance flexpanel parent", 
                "roomeditor_ui_instance_flexnode", 
                ePrefType.boolean,
                false, false)]
        public bool UIAutoCreateInstanceFlexNode { get; set; } = true;

        [Prefs( RoomEditorSettings.UIAutoSizeFlexPanelPref, 
                60, 
                "Auto-create instance flexpanel parent", 
                "roomeditor_ui_autosize", 
                ePrefType.boolean,
                false, false)]
        public bool UIAutoSizeFlexPanel { get; set; } = true;

        [Prefs( RoomEditorSettings.UICanvasDeepSelectPref, 
                85, 
                "ui layers canvas deep select by default", 
                "roomeditor_ui_deep_select", 
                ePrefType.boolean,
                false, false)]
        public bool UICanvasDeepSelect { get; set; }

        [Prefs( RoomEditorSettings.UIConvertPixPercentPref, 
                80, 
                "ui layers convert pix/percent value", 
                "roomeditor_ui_convert_pixpc", 
                ePrefType.boolean,
                false, false)]
        public bool UIConvertPixPercent { get; set; } = true;

        /// <summary>
        /// No initializer and no constructor assignment, so this starts at the default value of
        /// eOrigin.
        /// </summary>
        [Prefs( RoomEditorSettings.UIDefaultAnchorPref, 
                90, 
                "Default anchor for new uilayer instances", 
                "roomeditor_ui_default_anchor", 
                ePrefType.Enum)]
        public eOrigin UIDefaultAnchor { get; set; }

        [Prefs( RoomEditorSettings.UIAnchorAdjustOffsetPref, 
                100, 
                "ui layers adjust offset on anchor change", 
                "roomeditor_ui_anchor_adjust_offset", 
                ePrefType.boolean,
                false, false)]
        public bool UIAnchorAdjustOffset { get; set; }

        /// <summary>
        /// Create and delete for UI layers use different enum types. Create uses
        /// eStandardConfirmPreference and delete uses eStandardAcceptancePreference, and both start
        /// at ShowDialog through their initializers.
        /// </summary>
        [Prefs( RoomEditorSettings.UIConfirmCreateUILayerPref, 
                "drag create ui layer confirm pref", 
                "roomeditor_ui_confirm_createUILayer", 
                ePrefType.Enum,
                false, false)]
        public eStandardConfirmPreference UIConfirmCreateUILayer { get; set; } = eStandardConfirmPreference.ShowDialog;

        [Prefs( RoomEditorSettings.UIConfirmDeleteUILayerPref, 
                "drag create ui layer confirm pref", 
                "roomeditor_ui_confirm_deleteUILayer", 
                ePrefType.Enum,
                false, false)]
        public eStandardAcceptancePreference UIConfirmDeleteUILayer { get; set; } = eStandardAcceptancePreference.ShowDialog;

        #endregion

        #endregion

        #region interface

        /// <summary>
        /// Returns the event field by reference. Subscribing or raising through OnChange therefore
        /// works on the stored m_OnChange struct itself. Returning it by value would hand out a
        /// copy, and subscriptions made on that copy would be lost.
        /// </summary>
        public ref WeakEventStruct<WorkspaceSettingsChanged> OnChange { get { return ref m_OnChange; } }
        #endregion

        /// <summary>
        /// Backing storage for OnChange. It must stay a field, not a property, for the ref return
        /// to be possible.
        /// </summary>
        private WeakEventStruct<WorkspaceSettingsChanged> m_OnChange = new WeakEventStruct<WorkspaceSettingsChanged>();

        /// <summary>
        /// Property initializers have already run when this body starts, so only the properties set
        /// below take their defaults from here. The style call comes last, after every assignment,
        /// so the assignments do not overwrite whatever the room_defaults style applies.
        /// </summary>
        public RoomEditorSettings()
        {
            //confirm dialogs
            parentRoomItemDeleteConfirm = eRoomEditorParentDeletePreference.ShowDialog;
            // All three delete choices begin at ShowDialog, so deletions ask the user until an
            // automatic choice is saved.
            parentRoomLayerDeleteConfirm = eRoomEditorParentDeletePreference.ShowDialog;
            layerDeleteConfirm = eRoomEditorParentDeletePreference.ShowDialog;
            
            // Every drag-validation choice also begins at ShowDialog, in its own enum type.
            InvalidDragResourcesAcceptance = eStandardAcceptancePreference.ShowDialog;
            InvalidDragResourcesCreateNewInstanceLayerAcceptance = eStandardConfirmPreference.ShowDialog;
            InvalidDragResourcesCreateNewAssetLayerAcceptance = eStandardConfirmPreference.ShowDialog;
            InvalidDragLayersAcceptance = eStandardAcceptancePreference.ShowDialog;
            InvalidDragLockedInvisibleLayersAcceptance = eStandardAcceptancePreference.ShowDialog;

            //chains
            LinkColour = Colour.Blue;
            // Chain fade defaults: start at 10 pixels, stop at 100 pixels, and a minimum alpha of
            // 0.3 at the stop distance.
            AlphaFallOffStartDistance = 10f;
            AlphaFallOffStopDistance = 100f;
            MinFallOffAlpha = 0.3f;

            //highlights - reset to editor defaults
            MultiSelectColour = new Colour("0x50ff8080");
            // The tile colours are seeded here alongside the multi-select colour, in the same "0x"
            // string form.
            TileInheritanceColour = new Colour("0x800000ff");
            TileSelectionColour = new Colour("0x80ff0000");
            TileHighlightColour = new Colour("0x80ff8080");

            // Frame colours come in unlocked/locked pairs for selection, properties and bounds.
            // The locked selection colour and the locked bounds colour use the same string.
            SelectColour = new Colour("#aaff3333");
            SelectLockedColour = new Colour("#aaffffff");

            PropertiesColour = new Colour("#aa3333ff");
            PropertiesLockedColour = new Colour("#aaccccff");

            SelectedBoundsColour = new Colour("#aaffe600");
            SelectedLockedBoundsColour = new Colour("#aaffffff");

            InspectorSelectColour = new Colour("#ff0000ff");

            //general editor prefs
            ShowViews = true;
            // The volume starts at 1.0, the top of the range given in its Prefs attribute.
            MasterVolume = 1.0f;

            // A new GridSettings is created here because the property has no initializer. Its
            // display, snap, colour and 32 by 32 spacing are then filled in.
            GridDisplaySettings = new GridSettings();
            GridDisplaySettings.DisplayGrid = true;
            GridDisplaySettings.SnapToGrid = true;
            GridDisplaySettings.GridColour = new Colour("0x32ffffff");
            // X and Y spacing are set separately and can differ, though both default to 32.
            GridDisplaySettings.XSpacing = 32;
            GridDisplaySettings.YSpacing = 32;

            // Starting text for new text items.
            TextItemDefaultText = "Lorem Ipsum";

            // SmartGuideSettings keeps whatever its own constructor sets. It is not passed to
            // StyleManager below.
            SmartGuidePrefs = new SmartGuideSettings();

            //reset preference CSS
            StyleManager.Set(this, "room_defaults");
            // GridDisplaySettings is a separate object, so it gets its own StyleManager.Set call
            // under the same room_defaults style. The call comes after the grid fields are
            // assigned, so the style has the last word over those values.
            StyleManager.Set(GridDisplaySettings, "room_defaults");
        }

    }
}
