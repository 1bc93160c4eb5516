/*
 * Specialises the generic library tree for tile animations by supplying its node layout name and
 * its reorder undo label.
 */
using SolbeTec.Resources;

namespace SolbeTec.Plugins.TileSetEditor;

public class TileSetEditor_TileEditing_AnimationLibrary : TileSetEditor_TileEditing_Library<GMTileAnimation>
{
	protected override string LibraryNodeLayout => "TileSetEditor_TileEditing_AnimationLibraryNode";
	protected override string ReorderUndoAction => "Reorder Animations";
}
