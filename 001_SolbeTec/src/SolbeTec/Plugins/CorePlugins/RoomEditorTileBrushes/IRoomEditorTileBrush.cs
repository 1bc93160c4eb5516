using SolbeTec.Core.Utils;
using SolbeTec.Plugins.CorePlugins.RoomEditorTools;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.CorePlugins.RoomEditorTileBrushes
{
    /// <summary>
    /// A tile brush describes what gets painted. A tile tool describes how it is applied.
    /// </summary>
    public interface IRoomEditorTileBrush
    {
        /// <summary> Sets the priority for sorting the tools in the paste dropdown menu. Higher priority items appear at the top of the list.</summary>
        eTileToolPriority Priority { get; }
        /// <summary> Gets the Button Name for loading from the XML. </summary>
        string ButtonStyle { get; }
        /// <summary> The width (in tiles) of the selection made by the current tile tool. </summary>
        int Width { get; }
        /// <summary> The height (in tiles) of the selection made by the current tile tool. </summary>
        int Height { get; }
        /// <summary> Whether the current selection is valid for the selected brush or not. </summary>
        bool Valid { get; }

        /// <summary> Update the attached brush to represent the new selection.</summary>
        void UpdateBrush(TileBrush _displayselection, GMRLayer _boundlayer);
        /// <summary>Called when the brush is selected. This is a good opportunity to enable gadgets, display information messages, etc.</summary>
        void BrushSelected(TileBrush _displayselection, GMRLayer _boundlayer);
        /// <summary>Called when the brush is deselected. This is a good opportunity to disable gadgets, hide information messages, etc.</summary>
        void BrushDeselected();
        /// <summary> Which tile to show in the tile display while hovering the mouse over whilst selecting a brush (used in FreeHand type selection of the TileMacroBuilder. </summary>
        uint PreviewTile(ipoint _source, uint _current);
        /// <summary> Is called when the user left-clicks into the room editor with a valid selection. </summary>
        void PaintMap(TileMap _map, ipoint _dest, irect _source, eMouseButtons _buttons);
        /// <summary> Used for Flood Fill to determine if a tile has been used yet. </summary>
        bool IsTileUsed(int _x, int _y);
    }
}
