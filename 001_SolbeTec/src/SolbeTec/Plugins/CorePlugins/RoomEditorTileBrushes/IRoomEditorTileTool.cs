using SolbeTec.Core.Utils;
using SolbeTec.Plugins.CorePlugins.RoomEditorTools;
using SolbeTec.Plugins.CorePlugins.TileSetEditor;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.CorePlugins.RoomEditorTileBrushes
{
    /// <summary>
    /// Tile tools work with a brush to change a tile layer.
    /// </summary>
    public interface IRoomEditorTileTool
    {
        /// <summary> Sets the priority for sorting the tools in the paste dropdown menu. Higher priority items appear at the top of the list.</summary>
        eTileToolPriority Priority { get; }
        /// <summary> The name of the tool type for recording and restoring the previous tool selected back on selecting a new GMRTileLayer. </summary>
        string ToolType { get; }
        /// <summary> Gets the Button Name for loading from the XML. </summary>
        string ButtonStyle { get; }
        /// <summary> The button will move to the appropriate place and instantiate the appropriate settings gadget for the ButtonLayoutID. </summary>
        string ButtonLayoutID { get; }
        /// <summary> Should this tool be removed from the display in the TileMacroBuilder. </summary>
        bool RoomEditorOnly { get; }

        /// <summary> Should this tool be enabled by default in a TileMacroBuilder (typically the FreeHand selection tool). </summary>
        bool IsDefaultBrushTool { get; }
        /// <summary> Can this tool be controlled by the square brush size selection. </summary>
        bool UsesSelectedBrushSize { get; }
        /// <summary> Can this tool restore either the macro brush selection or default brush selection by itself. </summary>
        bool UsesSelectedBrush { get; }
        /// <summary> Can this tool handle the Escape key or does it drop down to the default selection brush? </summary>
        bool DeselectToolOnEscape { get; }
        /// <summary> Does this tool simply run once and only once or does it need to remember the previous state? </summary>
        bool OneShot { get; }

        /// <summary>Called when the brush is selected. This is a good opportunity to enable gadgets, display information messages, etc.</summary>
        void ToolSelected(ITileEditingTool _owner);
        /// <summary>Called when the brush is deselected. This is a good opportunity to disable gadgets, hide information messages, etc.</summary>
        void ToolDeselected();

        /// <summary>
        /// The preview and overlay arrays and their start points are passed by ref, so the tool can
        /// replace them with arrays of a different size.
        /// </summary>
        void Preview(ref uint[,] _previewMap, ref ipoint _previewStart, ref Colour[,] _overlayMap, ref ipoint _overlayStart, IRoomEditorTileBrush _brush, GMRTileLayer _layer, TileMap _tiles, ipoint _maxdim, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons);
        /// <summary>
        /// The bool results report whether the tool handled the event.
        /// </summary>
        bool MouseDown(TileMap _map, IRoomEditorTileBrush _brush, GMRTileLayer _layer, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons);
        bool MouseUp(TileMap _map, IRoomEditorTileBrush _brush, GMRTileLayer _layer, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons);
        bool MouseMove(TileMap _map, IRoomEditorTileBrush _brush, GMRTileLayer _layer, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons);
        bool KeyboardShortcutActivated(TileMap _map, IRoomEditorTileBrush _brush, GMRTileLayer _layer, ipoint _coord);
        /// <summary>
        /// Runs when a OneShot tool is activated.
        /// </summary>
        bool OneShotActivated(TileMap _map, IRoomEditorTileBrush _brush, GMRTileLayer _layer);
    }
}
