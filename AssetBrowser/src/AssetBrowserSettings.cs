/*
 * Holds the asset browser's user preferences as properties, and the constructor gives each one its
 * default. Each property carries a Prefs attribute that ties it to a key string, a label, a second
 * identifier string and a value kind. Every key begins with "cloud.AssetBrowser.", and all but one
 * are public constants so other code can name the same entry. Seven entries store a ConfirmDialog
 * acceptance choice that starts at ShowDialog. The rest are booleans, integers and two enums, for
 * list style and sort order.
 */
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.Plugins.AssetBrowser;

public class AssetBrowserSettings
{
	/// <summary>
	/// Sets every preference property to its default, so a new instance matches the values a user
	/// sees before changing anything. A new property needs a line here too, or it keeps the type's
	/// zero value (false, 0 or the first enum member).
	/// </summary>
	public AssetBrowserSettings()
	{
		// The seven confirm preferences all start at ShowDialog, so each confirmation is asked for
		// until the user picks an automatic choice.
		resourceDeleteConfirm = ConfirmDialog.eStandardAcceptancePreference.ShowDialog;
		roomOrderGroupDeleteConfirm = ConfirmDialog.eStandardAcceptancePreference.ShowDialog;
		resourceOpenAllConfirm = ConfirmDialog.eStandardAcceptancePreference.ShowDialog;
		ConvertDnDChoice = ConfirmDialog.eStandardAcceptancePreference.ShowDialog;
		this.duplicateGroupNameWarningConfirm = ConfirmDialog.eStandardAcceptancePreference.ShowDialog;
		resourceSetRoomParentConfirm = ConfirmDialog.eStandardAcceptancePreference.ShowDialog;
		deleteTagConfirm = ConfirmDialog.eStandardAcceptancePreference.ShowDialog;		
		// Both counts default to 10. That sits inside the number pairs their attributes give: 2 to
		// 128 for maxResourcesBeforeWarning and 1 to 100 for maxRecentlyEdited.
		maxResourcesBeforeWarning = 10;
		maxRecentlyEdited = 10;
		// 16 is also the first number in the pair passed with this entry's attribute, { 16, 100 },
		// so the default sits at that end.
		paletteSize = 16;
		applyQAColours = true;
		groupColourOverride = false;
		defaultAssetListStyle = eAssetListStyle.Grid;
		createDefaultFolders = false;
		defaultSortOrder = eSortType.AtoZ;
		defaultSortFoldersFirst = true;
		editImageOnDoubleClick = false;
		openObjectEventsOnDoubleClick = false;
		ungroupDeletesGroup = true;
		// The defaults keep minTreeZoom 50 ≤ defaultTreeZoom 100 ≤ maxTreeZoom 250, all inside the
		// 25 to 500 pair each zoom attribute passes. Keep that order when changing any one of
		// them, because this class does not relate the three values to each other.
		defaultTreeZoom = 100;
		minTreeZoom = 50;
		maxTreeZoom = 250;
		showTreeLines = true;
		showQuickAccess = true;
		expandOnFilterChange = true;

	}

	/// <summary>
	/// Grid and List get the implicit values 0 and 1. Grid is the constructor's default for
	/// defaultAssetListStyle.
	/// </summary>
	public enum eAssetListStyle
	{
		Grid, 
		List
	};

	// confirm dialogs and default actions
	public const string ConfirmResourceDelete = "cloud.AssetBrowser.Confirm Dialogs.resourceDeleteConfirm";
	public const string ConfirmRoomOrderGroupDelete = "cloud.AssetBrowser.Confirm Dialogs.roomOrderGroupDeleteConfirm";
	public const string ConfirmResourceOpenAll = "cloud.AssetBrowser.Confirm Dialogs.resourceOpenAllConfirm";
	public const string ConfirmConvertDnD = "cloud.AssetBrowser.Confirm Dialogs.convertDnDConfirm";
	public const string ConfirmSetRoomParent = "cloud.AssetBrowser.Confirm Dialogs.setRoomParentConfirm";
	public const string ConfirmDuplicateGroupMove = "cloud.AssetBrowser.Confirm Dialogs.duplicateFolderMove";
	public const string ConfirmDeleteTag = "cloud.AssetBrowser.Confirm Dialogs.deleteTagConfirm";

	// general settings
	public const string EditImageOnDoubleClick = "cloud.AssetBrowser.editImageOnDoubleClick";
	public const string OpenObjectEventsOnDoubleClick = "cloud.AssetBrowser.objectEventsOnDoubleClick";
	public const string MaxResourcesBeforeWarning = "cloud.AssetBrowser.maxResourcesBeforeWarning";
	public const string RecentlyEditedMax = "cloud.AssetBrowser.maxRecentlyEdited";
	public const string PaletteSize = "cloud.AssetBrowser.paletteSize";
	public const string QuickAccessColours = "cloud.AssetBrowser.qacolours";
	public const string GroupColourOverride = "cloud.AssetBrowser.groupColourOverride";
	public const string DefaultAssetListStyle = "cloud.AssetBrowser.assetListStyle";
	public const string DefaultSortOrder = "cloud.AssetBrowser.sortOrder";
	public const string DefaultSortFoldersFirst = "cloud.AssetBrowser.sortFoldersFirst";
	public const string DefaultZoom = "cloud.AssetBrowser.defaultZoom";
	public const string MininumZoom = "cloud.AssetBrowser.minZoom";
	public const string MaximumZoom = "cloud.AssetBrowser.maxZoom";
	public const string ShowTreeLines = "cloud.AssetBrowser.showTreeLines";
	public const string ShowQuickAccess = "cloud.AssetBrowser.showQuickAccess";
	public const string UngroupDeletesGroup = "cloud.AssetBrowser.ungroupDeleteGroup";
	public const string ExpandOnFilterChange = "cloud.AssetBrowser.expandOnFilterChange";

	/// <summary>
	/// Each attribute gets, in order, the key constant, an integer, the label text, a second
	/// identifier string, the value kind and, for some kinds, an object array. Enum entries pass {
	/// false, false }, and text_int entries pass a pair of numbers.
	/// </summary>
	[Prefs(ConfirmResourceDelete, 10, "Automatic button choice on resource deletion", "resourcetree_automaticdeletion", ePrefType.Enum, new object[] { false, false })]
	public ConfirmDialog.eStandardAcceptancePreference resourceDeleteConfirm { get; set; }

	[Prefs(ConfirmRoomOrderGroupDelete, 15, "Automatic button choice on room order group with resources deletion", "assetbrowser_automaticRoGroupDeletion", ePrefType.Enum, new object[] { false, false })]
	public ConfirmDialog.eStandardAcceptancePreference roomOrderGroupDeleteConfirm { get; set; }
	
	[Prefs(ConfirmResourceOpenAll, 20, "Always open all resources", "resourcetree_automaticopenall", ePrefType.Enum, new object[] { false, false })]
	public ConfirmDialog.eStandardAcceptancePreference resourceOpenAllConfirm { get; set; }

	[Prefs(ConfirmConvertDnD, 30, "Automatic button choice on Drag and Drop conversion to script", "Settings_GMLVisualConvert", ePrefType.Enum, new object[] { false, false })]
	public ConfirmDialog.eStandardAcceptancePreference ConvertDnDChoice { get; set; }

	[Prefs(ConfirmDuplicateGroupMove, 40, "Automatic button choice on duplicate folder name warning", "assetbrowser_duplicatefoldermove", ePrefType.Enum, new object[] { false, false })]
	public ConfirmDialog.eStandardAcceptancePreference duplicateGroupNameWarningConfirm { get; set; }

	[Prefs(ConfirmDeleteTag, 50, "Automatic button choice on delete tag warning", "assetbrowser_deletetag", ePrefType.Enum, new object[] { false, false })]
	public ConfirmDialog.eStandardAcceptancePreference deleteTagConfirm { get; set; }

	/// <summary>
	/// This key is written inline rather than taken from a constant, so other code has no named
	/// constant for it. It still shares the "cloud.AssetBrowser." prefix.
	/// </summary>
	[Prefs("cloud.AssetBrowser.createDefaultFolders", 10, "create default folders", "assetbrowser_defaultfolders", ePrefType.boolean)]
	public bool createDefaultFolders { get; set; }

	/// <summary>
	/// The text_int kind goes with an integer property, and the pair { 2, 128 } is passed with it.
	/// The default of 10 is set in the constructor.
	/// </summary>
	[Prefs(MaxResourcesBeforeWarning, 20, "Maximum number of resources to open when ", "resourcetree_maxresourcesbeforewarning", ePrefType.text_int, new object[] { 2, 128 })]
	public int maxResourcesBeforeWarning { get; set; }

	[Prefs(RecentlyEditedMax, 30, "max recently edited items count", "assetbrowser_maxrecentlyedited", ePrefType.text_int, new object[] { 1, 100 })]
	public int maxRecentlyEdited { get; set; }

	[Prefs(PaletteSize, 40, "palette colour count", "assetbrowser_palette_entry_count", ePrefType.text_int, new object[] { 16, 100 })]
	public int paletteSize { get; set; }

	[Prefs(QuickAccessColours, 45, "apply colours in quick access", "assetbrowser_apply_qacolours", ePrefType.boolean)]
	public bool applyQAColours { get; set; }

	[Prefs(GroupColourOverride, 47, "group colour overrides children", "assetbrowser_group_colour_override", ePrefType.boolean)]
	public bool groupColourOverride { get; set; }

	/// <summary>
	/// Both enum preferences use ePrefType.Enum with the same { false, false } array. Only the
	/// property's type (eAssetListStyle or eSortType) tells them apart.
	/// </summary>
	[Prefs(DefaultAssetListStyle, 50, "default asset list style", "assetbrowser_asset_list_style", ePrefType.Enum, new object[] { false, false })]
	public eAssetListStyle defaultAssetListStyle { get; set; }

	[Prefs(DefaultSortOrder, 60, "default sort_order", "assetbrowser_defaultsortorder", ePrefType.Enum, new object[] { false, false })]
	public eSortType defaultSortOrder { get; set; }

	[Prefs(DefaultSortFoldersFirst, 70, "default sort folders first", "assetbrowser_defaultfoldersfirst", ePrefType.boolean)]
	public bool defaultSortFoldersFirst { get; set; }

	[Prefs(EditImageOnDoubleClick, 80, "whether a double click on a sprite should edit the image or the sprite properties", "resourcetree_editimageondoubleclick", ePrefType.boolean)]
	public bool editImageOnDoubleClick { get; set; }

	[Prefs(OpenObjectEventsOnDoubleClick, 90, "whether a double click on an object should open all the events or the object properties", "ResourceTree_OpenObjectEventsDoubleClick", ePrefType.boolean)]
	public bool openObjectEventsOnDoubleClick { get; set; }

	[Prefs(UngroupDeletesGroup, 95, "whether ungrouping room order group should delete the group", "assetbrowser_UngroupDeletesGroup", ePrefType.boolean)]
	public bool ungroupDeletesGroup { get; set; }
	
	/// <summary>
	/// The three zoom entries pass the same { 25, 500 } pair. Their identifier strings all start
	/// with ResourceTree_, while their keys are under "cloud.AssetBrowser.".
	/// </summary>
	[Prefs(DefaultZoom, 100, "default asset browser tree zoom", "ResourceTree_ItemSize", ePrefType.text_int, new object[] { 25, 500 })]
	public int defaultTreeZoom { get; set; }

	[Prefs(MininumZoom, 110, "min tree zoom", "ResourceTree_MinItemSize", ePrefType.text_int, new object[] { 25, 500 })]
	public int minTreeZoom { get; set; }

	[Prefs(MaximumZoom, 120, "max tree zoom", "ResourceTree_MaxItemSize", ePrefType.text_int, new object[] { 25, 500 })]
	public int maxTreeZoom { get; set; }

	[Prefs(ShowTreeLines, 130, "show tree line", "ResourceTree_ShowTreeLines", ePrefType.boolean)]
	public bool showTreeLines { get; set; }

	/// <summary>
	/// The integer argument here is 0, lower than that of any other general entry.
	/// </summary>
	[Prefs(ShowQuickAccess, 0, "show quick access section", "assetbrowser_show_quickaccess", ePrefType.boolean)]
	public bool showQuickAccess { get; set; }

	[Prefs(ExpandOnFilterChange, 200, "expand on filter change", "AssetBrowser_ExpandOnFilterChange", ePrefType.boolean)]
	public bool expandOnFilterChange { get; set; }


	/// <summary>
	/// Its key constant sits with the "Confirm Dialogs." keys even though the property is declared
	/// last. The constructor starts it at ShowDialog like the other six confirm choices.
	/// </summary>
	[Prefs(ConfirmSetRoomParent, 30, "Allow room parent to be set", "resourcetree_automaticsetparentroom", ePrefType.Enum, new object[] { false, false })]
	public ConfirmDialog.eStandardAcceptancePreference resourceSetRoomParentConfirm { get; set; }
}
