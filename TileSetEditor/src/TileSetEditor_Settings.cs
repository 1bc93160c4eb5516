/*
 * Declares the tile set editor's preferences: each property is bound by its Prefs attribute to one
 * of the key constants, and the constructor supplies defaults of a gray autotiling background and
 * the Cancel acceptance value.
 */
using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Gadgets;

public class TileSetEditor_Settings
{
	public const string AutoTilingTileBGColour = "cloud.Tile Sets Editor.Auto Tiling.tileBackgroundColour";
	/// <summary>
	/// The tile width and height box passes this key to ConfirmDialog.ShowDialog when an increase
	/// would crop room tile layers.
	/// </summary>
	public const string ConfirmTileSizeChange = "cloud.Tile Sets Editor.Confirm Dialogs.tileSizeChangeConfirm";

	[Prefs(AutoTilingTileBGColour, "the background colour that should be shown behind autotiling tiles", "TileSetEditor_AutoTilingTileBGColour", ePrefType.colour)]
	public Colour AutoTilingTileBackgroundColour { get; set; }

	/// <summary>
	/// Stored as an int preference, so the enum values must stay stable across releases.
	/// </summary>
	[Prefs(ConfirmTileSizeChange, "Automatic acceptance when increasing tile size which will crop room tile layer data", "tileseteditor_automaticaccepttilesize", ePrefType.text_int, false, false)]
	public ConfirmDialog.eStandardAcceptancePreference TileSizeChangeAcceptance { get; set; }

	public TileSetEditor_Settings()
	{
		AutoTilingTileBackgroundColour = new Colour(Colour.Gray);
		TileSizeChangeAcceptance = ConfirmDialog.eStandardAcceptancePreference.Cancel;
	}
}
