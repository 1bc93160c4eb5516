/*
 * Library tree of auto tile sets that supplies its own node layout name and undo label to the
 * generic library.
 */
using SolbeTec.GUI;
using SolbeTec.Plugins.RoomEditor.Tools.TileBrushes;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.RoomEditor.TileEditing
{
    public class RoomEditor_TileEditing_AutoTileLibrary : RoomEditor_TileEditing_Library<GMAutoTileSet>
    {
        protected override string LibraryNodeLayout
        {
            get { return "RoomEditor_TileEditing_AutoTileLibraryNode"; }
        }
        
        protected override string ReorderUndoAction
        {
            get { return "Reorder Auto Tile Sets"; }
        }
    }
}
