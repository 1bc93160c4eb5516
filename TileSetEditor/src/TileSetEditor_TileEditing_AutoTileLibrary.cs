/*
 * Specialises the generic library tree for auto tile sets by supplying its node layout name and
 * its reorder undo label.
 */
using SolbeTec.Resources;

namespace SolbeTec.Plugins.TileSetEditor;

public class TileSetEditor_TileEditing_AutoTileLibrary : TileSetEditor_TileEditing_Library<GMAutoTileSet>
{
	protected override string LibraryNodeLayout => "TileSetEditor_TileEditing_AutoTileLibraryNode";
	protected override string ReorderUndoAction => "Reorder Auto Tile Sets";
}
