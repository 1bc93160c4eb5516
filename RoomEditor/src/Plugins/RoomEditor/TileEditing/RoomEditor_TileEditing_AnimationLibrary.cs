/*
 * Library tree of tile animations that supplies its own node layout name and undo label to the
 * generic library.
 */
using SolbeTec.GUI;
using SolbeTec.Plugins.RoomEditor.Tools.TileBrushes;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.RoomEditor.TileEditing
{
    public class RoomEditor_TileEditing_AnimationLibrary : RoomEditor_TileEditing_Library<GMTileAnimation>
    {
        protected override string LibraryNodeLayout
        {
            get { return "RoomEditor_TileEditing_AnimationLibraryNode"; }
        }
        
        protected override string ReorderUndoAction
        {
            get { return "Reorder Animations"; }
        }
    }
}
