/*
 * Defines the room editor's workspace settings: confirm-dialog choices, chain fade distances,
 * highlight colours, view and grid options, and master volume. Each property carries a Prefs
 * attribute giving its preference key and description, and colour properties also carry a CSS
 * attribute with a style name. The constructor assigns every default, then hands this object and
 * its grid settings to StyleManager.Set last, so anything the style layer writes replaces those
 * defaults. Several public const strings repeat Prefs keys so other code can refer to a setting by
 * name.
 */
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Gadgets;
using static SolbeTec.GUI.Gadgets.ConfirmDialog;
using SolbeTec.GUI.Styles;
using SolbeTec.GUI.Gadgets.ToolWidget;
using static SolbeTec.GUI.Gadgets.WorkspaceChain;

namespace SolbeTec.Plugins.ImageEditor.RoomEditing
{
  public class RoomEditorPrefs:IWorkspaceSettings
  {
    /// <summary>
    /// Each member has an explicit number, so inserting or reordering members does not change the
    /// number of an existing choice.
    /// </summary>
    public enum eRoomEditorParentDeletePreference
    {
      DeleteAll = 0,
      KeepAll = 1,
      ShowDialog = 2,
      /// <summary>
      /// Placed after ShowDialog with value 3. A new member must take a value that is not already
      /// in use.
      /// </summary>
      KeepChanged = 3, //keep changed, ie layers with adhoc instances/tiles on them
    }

    [Prefs("cloud.Room Editor.Confirm Dialogs.parentRoomItemDeleteConfirm", "Automatic button choice on parent room item deletion", "roomeditor_automaticparentitemdeletion", ePrefType.Enum, false, false)]
    public eRoomEditorParentDeletePreference parentRoomItemDeleteConfirm { get; set; }
    /// <summary>
    /// Must stay identical to the key in the Prefs attribute above. The two are separate literals,
    /// and the compiler does not check that they match.
    /// </summary>
    public const string ConfirmParentRoomItemDelete = "cloud.Room Editor.Confirm Dialogs.parentRoomItemDeleteConfirm";

    [Prefs("cloud.Room Editor.Confirm Dialogs.parentRoomLayerDeleteConfirm", "Automatic button choice on parent room layer deletion", "roomeditor_automaticparentlayerdeletion", ePrefType.Enum, false, false)]
    public eRoomEditorParentDeletePreference parentRoomLayerDeleteConfirm { get; set; }
    /// <summary>
    /// Must match the parentRoomLayerDeleteConfirm attribute key exactly.
    /// </summary>
    public const string ConfirmParentRoomLayerDelete = "cloud.Room Editor.Confirm Dialogs.parentRoomLayerDeleteConfirm";

    [Prefs("cloud.Room Editor.Confirm Dialogs.invalidDragResources", "Automatic acceptance when dragging an invalid resource type in the room editor", "roomeditor_automaticacceptitemdrag", ePrefType.Enum, false, false)]
    public eStandardAcceptancePreference InvalidDragResourcesAcceptance { get; set; }
    /// <summary>
    /// Mirrors the key on InvalidDragResourcesAcceptance. The same rule applies to the constants
    /// that follow each drag-related property.
    /// </summary>
    public const string InvalidDragResources = "cloud.Room Editor.Confirm Dialogs.invalidDragResources";

    [Prefs("cloud.Room Editor.Confirm Dialogs.invalidDragResourcesCreateNewInstanceLayer", "Automatic acceptance when dragging an invalid instance resource type in the room editor and creating a new layer for that resource", "roomeditor_automaticacceptitemdrag_createinstancelayer", ePrefType.Enum, false, false)]
    public eStandardConfirmPreference InvalidDragResourcesCreateNewInstanceLayerAcceptance { get; set; }
    public const string InvalidDragResourcesCreateNewInstanceLayer = "cloud.Room Editor.Confirm Dialogs.invalidDragResourcesCreateNewInstanceLayer";

    [Prefs("cloud.Room Editor.Confirm Dialogs.invalidDragResourcesCreateNewAssetLayer", "Automatic acceptance when dragging an invalid asset resource type in the room editor and creating a new layer for that resource", "roomeditor_automaticacceptitemdrag_createassetlayer", ePrefType.Enum, false, false)]
    public eStandardConfirmPreference InvalidDragResourcesCreateNewAssetLayerAcceptance { get; set; }
    public const string InvalidDragResourcesCreateNewAssetLayer = "cloud.Room Editor.Confirm Dialogs.invalidDragResourcesCreateNewAssetLayer";

    [Prefs("cloud.Room Editor.Confirm Dialogs.invalidDragLayers", "Automatic acceptance when the user has no or multiple layers selected and is attempting to drag resources", "roomeditor_automaticacceptlayerdrag", ePrefType.Enum, false, false)]
    public eStandardAcceptancePreference InvalidDragLayersAcceptance { get; set; }
    public const string InvalidDragLayers = "cloud.Room Editor.Confirm Dialogs.invalidDragLayers";

    [Prefs("cloud.Room Editor.Confirm Dialogs.invalidDragLockedInvisibleLayer", "Automatic acceptance when the user has a locked or invisible layer selected", "roomeditor_automaticacceptlockedinvisiblelayerdrag", ePrefType.Enum, false, false)]
    public eStandardAcceptancePreference InvalidDragLockedInvisibleLayersAcceptance { get; set; }
    public const string InvalidDragLockedInvisibleLayer = "cloud.Room Editor.Confirm Dialogs.invalidDragLockedInvisibleLayer";

    [Prefs("cloud.Room Editor.LinkColour", "The link colour for floating chains in the room editor", "roomeditor_linkcolour")]
    [CSS("link_colour", "The link colour for floating chains in the room editor", eCSSMode.Style)]
    public Colour LinkColour { get; set; }

    /// <summary>
    /// This property and the two after it work together. The defaults set later are start 10, stop
    /// 100 and minimum alpha 0.3.
    /// </summary>
    [Prefs("cloud.Room Editor.AlphaFallOffStartDistance", 1, "The distance in pixels that the chain alpha begins to fade out", "roomeditor_chainalphafalloff", ePrefType.text_float, 0, 100)]
    public float AlphaFallOffStartDistance { get; set; }

    [Prefs("cloud.Room Editor.AlphaFallOffStopDistance", 2, "The distance in pixels that the chain alpha stops fading out", "roomeditor_chainalphadistance", ePrefType.text_float, 0, 100)]
    public float AlphaFallOffStopDistance { get; set; }

    [Prefs("cloud.Room Editor.MinFallOffAlpha", 3, "The chain link alpha at the the falloff stop distance", "roomeditor_minfalloffalpha", ePrefType.text_float, 0, 100)]
    public float MinFallOffAlpha { get; set; }

    [Prefs("cloud.Room Editor.SelectedColour", "The selection frame colour for unlocked items in the room editor", "roomeditor_selectioncolour")]
    [CSS("select_colour", "The selection frame colour for unlocked items in the room editor", eCSSMode.Style)]
    public Colour SelectColour { get; set; }

    [Prefs("cloud.Room Editor.SelectedLockedColour", "The selection frame colour for locked items in the room editor", "roomeditor_selectionlockedcolour")]
    [CSS("select_lock_colour", "The selection frame colour for locked items in the room editor", eCSSMode.Style)]
    public Colour SelectLockedColour { get; set; }

    [Prefs("cloud.Room Editor.PropertiesColour", "The properties frame colour for unlocked items in the room editor", "roomeditor_propertiescolour")]
    [CSS("properties_colour", "The properties frame colour for unlocked items in the room editor", eCSSMode.Style)]
    public Colour PropertiesColour { get; set; }

    [Prefs("cloud.Room Editor.PropertiesLockedColour", "The properties frame colour for locked items in the room editor", "roomeditor_propertieslockedcolour")]
    [CSS("properties_lock_colour", "The properties frame colour for locked items in the room editor", eCSSMode.Style)]
    public Colour PropertiesLockedColour { get; set; }

    [Prefs("cloud.Room Editor.SelectedBoundsColour", "The selection frame colour for unlocked items in the room editor", "roomeditor_selectionboundscolour")]
    [CSS("select_bounds_colour", "The selection frame colour for all unlocked item bounds in the room editor", eCSSMode.Style)]
    public Colour SelectedBoundsColour { get; set; }

    [Prefs("cloud.Room Editor.SelectedLockedBoundsColour", "The selection frame colour for locked items in the room editor", "roomeditor_selectionboundslockedcolour")]
    [CSS("select_lock_bounds_colour", "The selection frame colour for all locked items in the room editor", eCSSMode.Style)]
    public Colour SelectedLockedBoundsColour { get; set; }

    [Prefs("cloud.Room Editor.MultiSelectColour", "The highight colour for the current shift multi select area", "roomeditor_multiselectcolour")]
    [CSS("multi_select_colour", "The highight colour for the current shift multi select area", eCSSMode.Style)]
    public Colour MultiSelectColour { get; set; }

    [Prefs("cloud.Room Editor.TileSelectionColour", "The highight colour for selected tiles in the tile editor", "roomeditor_tileselectcolour")]
    [CSS("tile_select_colour", "the highight colour for selected tiles in the tile editor", eCSSMode.Style)]
    public Colour TileSelectionColour { get; set; }

    [Prefs("cloud.Room Editor.TileHighlightColour", "The highight colour for mouse over tiles in the tile editor", "roomeditor_tilehighlightcolour")]
    [CSS("tile_highlight_colour", "the highight colour for mouse over tiles in the tile editor", eCSSMode.Style)]
    public Colour TileHighlightColour { get; set; }

    [Prefs("cloud.Room Editor.TileInheritanceColour", "The highight colour for inherited tiles in the tile editor", "roomeditor_tileinheritcolour")]
    [CSS("tile_inheritance_colour", "the highight colour for inherited tiles in the tile editor", eCSSMode.Style)]
    public Colour TileInheritanceColour { get; set; }

    /// <summary>
    /// Defaults to true in the constructor.
    /// </summary>
    [Prefs("cloud.Room Editor.ShowViews", 8, "whether views should be visible in the room by default", "roomeditor_showviews")]
    public bool ShowViews { get; set; }

    /// <summary>
    /// This Prefs entry carries a whole settings object rather than a single value. The same key is
    /// repeated in GridSettingsPref.
    /// </summary>
    [Prefs("cloud.Room Editor.Grid Settings", "grid display settings", null)]
    public GridSettings GridDisplaySettings { get; set; }

    [Prefs("cloud.Room Editor.Smart Guides", "smart guide settings", null)]
    public SolbeTec.GUI.SmartGuideSettings SmartGuidePrefs {get; set;}

    /// <summary>
    /// Must equal the Grid Settings key on GridDisplaySettings.
    /// </summary>
    public const string GridSettingsPref = "cloud.Room Editor.Grid Settings";

    [Prefs("cloud.Room Editor.Master Volume", "Master volume setting", "roomeditor_mastervolume", ePrefType.slider, false, 0, 1)]
    public float MasterVolume { get; set; }

    /// <summary>
    /// Must equal the MasterVolume attribute key. The constructor default is 1.0.
    /// </summary>
    public const string MasterVolumePref = "cloud.Room Editor.Master Volume";
    /// <summary>
    /// Must equal the Smart Guides key on SmartGuidePrefs.
    /// </summary>
    public const string SmartGuideSettingsPref = "cloud.Room Editor.Smart Guides";

    private WeakEventStruct<WorkspaceSettingsChanged> m_OnChange = new WeakEventStruct<WorkspaceSettingsChanged>();
    /// <summary>
    /// Returns a reference to the stored field itself, not a copy. Subscriptions made through
    /// OnChange therefore land on m_OnChange.
    /// </summary>
    public ref WeakEventStruct<WorkspaceSettingsChanged> OnChange { get { return ref m_OnChange; } }

    /// <summary>
    /// Every preference is given a value here before StyleManager.Set runs. The style layer
    /// therefore only replaces values that are already in place.
    /// </summary>
    public RoomEditorPrefs()
    {
      // All seven confirm-dialog preferences start at ShowDialog.
      parentRoomItemDeleteConfirm = eRoomEditorParentDeletePreference.ShowDialog;
      parentRoomLayerDeleteConfirm = eRoomEditorParentDeletePreference.ShowDialog;
      InvalidDragResourcesAcceptance = eStandardAcceptancePreference.ShowDialog;
      InvalidDragResourcesCreateNewInstanceLayerAcceptance = eStandardConfirmPreference.ShowDialog;
      InvalidDragResourcesCreateNewAssetLayerAcceptance = eStandardConfirmPreference.ShowDialog;
      InvalidDragLayersAcceptance = eStandardAcceptancePreference.ShowDialog;
      InvalidDragLockedInvisibleLayersAcceptance = eStandardAcceptancePreference.ShowDialog;

      LinkColour = Colour.Blue;
      AlphaFallOffStartDistance = 10.0f;
      AlphaFallOffStopDistance = 100.0f;
      MinFallOffAlpha = 0.3f;

      // These four colours are parsed from 0x-prefixed strings. The six below use #-prefixed
      // strings, so both forms reach the Colour string constructor.
      MultiSelectColour = new Colour("0x50ff8080");
      TileInheritanceColour = new Colour("0x800000ff");
      TileSelectionColour = new Colour("0x80ff0000");
      TileHighlightColour = new Colour("0x80ff8080");

      SelectColour = new Colour("#aaff3333");
      SelectLockedColour = new Colour("#aaffffff");
      PropertiesColour = new Colour("#aa3333ff");
      PropertiesLockedColour = new Colour("#aaccccff");
      SelectedBoundsColour = new Colour("#aaff7777");
      SelectedLockedBoundsColour = new Colour("#aaffffff");

      ShowViews = true;

      MasterVolume = 1.0f;

      // The grid object is created and configured here, before it is passed to StyleManager.Set
      // below.
      GridDisplaySettings = new GridSettings();
      GridDisplaySettings.DisplayGrid = true;
      GridDisplaySettings.SnapToGrid = true;
      GridDisplaySettings.GridColour = new Colour("0x32ffffff");
      GridDisplaySettings.XSpacing = 32;
      GridDisplaySettings.YSpacing = 32;

      // Only the object is created here. No field of SmartGuidePrefs is set in this constructor.
      SmartGuidePrefs = new SolbeTec.GUI.SmartGuideSettings();

      // Runs after all defaults so its assignments take precedence over them.
      StyleManager.Set(this, "room_defaults");
      // GridDisplaySettings is a separate object, so it is passed on its own to receive the same
      // "room_defaults" style.
      StyleManager.Set(GridDisplaySettings, "room_defaults");
    }
  }
}
