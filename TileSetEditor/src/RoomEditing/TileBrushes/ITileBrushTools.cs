using SolbeTec.Resources;
using SolbeTec.Core.Utils;

namespace SolbeTec.Plugins.TileSetEditor.RoomEditing.TileBrushes
{
    /// <summary>
    /// Generic Tile Set Editor Tile Tool
    /// </summary>
    public interface ITileSetEditor_TileTool
    {
        /// <summary>
        /// Priority Enum
        /// Used to determine priority of this tool
        /// </summary>
        eTileToolPriority Priority { get; }
        /// <summary>
        /// String-Based categorisation
        /// </summary>
        string ToolType { get; }
        /// <summary>
        /// Skin-Based Style
        /// </summary>
        string ButtonStyle { get; }
        /// <summary>
        /// Layout ID - Used as a call-routing string for multiple tools in an editor
        /// </summary>
        string ButtonLayoutID { get; }
        /// <summary>
        /// Room-style tool
        /// </summary>
        bool RoomEditorOnly { get; }
        /// <summary>
        /// Default tool
        /// </summary>
        bool IsDefaultBrushTool { get; }
        /// <summary>
        /// Tool-enabled brush usage
        /// </summary>
        bool UsesSelectedBrush { get; }
        /// <summary>
        /// Tool-enabled brush resizing
        /// </summary>
        bool UsesSelectedBrushSize { get; }
        /// <summary>
        /// Whether Escape should deselect the tool. The tile selection tool returns false, so it
        /// stays active on Escape.
        /// </summary>
        bool DeselectToolOnEscape { get; }
        /// <summary>
        /// Marks a tool that is driven through OneShotActivated, as that method's contract
        /// describes. The tile selection tool returns false here and also returns false from
        /// OneShotActivated.
        /// </summary>
        bool OneShot { get; }
        /// <summary>
        /// Keyboard-shortcut selection string
        /// </summary>
        string HotkeyName { get; }


        /// <summary>
        /// Called when this tool is selected
        /// </summary>
        /// <param name="_owner">the owner of this tool</param>
        void ToolSelected(ITileSetEditor_TileEditingTool _owner);
        /// <summary>
        /// Called when this tool is deselected
        /// </summary>
        void ToolDeselected();

        /// <summary>
        /// Called on mouse down
        /// </summary>
        /// <param name="_map">the tilemap this brush has been passed into</param>
        /// <param name="_brush">the brush being passed in</param>
        /// <param name="_layer">the tilemap layer this brush is attached to</param>
        /// <param name="_tileset">the gmTileSet this tilemap pairs up with</param>
        /// <param name="_coord">the coordinate of the mouse in the tile map</param>
        /// <param name="_buttons">the buttons pressed during the call</param>
        bool MouseDown(SolbeTec.Resources.TileMap _map, ITileSetEditor_TileBrush _brush, SolbeTec.Resources.GMRTileLayer _layer, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons);

        /// <summary>
        /// Called on mouse up
        /// </summary>
        /// <param name="_map">the tilemap this brush has been passed into</param>
        /// <param name="_brush">the brush being passed in</param>
        /// <param name="_layer">the tilemap layer this brush is attached to</param>
        /// <param name="_tileset">the gmTileSet this tilemap pairs up with</param>
        /// <param name="_coord">the coordinate of the mouse in the tile map</param>
        /// <param name="_buttons">the buttons pressed during the call</param>
        bool MouseUp(SolbeTec.Resources.TileMap _map, ITileSetEditor_TileBrush _brush, SolbeTec.Resources.GMRTileLayer _layer, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons);

        /// <summary>
        /// Called when the mouse is over the tilemap
        /// </summary>
        /// <param name="_map">the tilemap this brush has been passed into</param>
        /// <param name="_brush">the brush being passed in</param>
        /// <param name="_layer">the tilemap layer this brush is attached to</param>
        /// <param name="_tileset">the gmTileSet this tilemap pairs up with</param>
        /// <param name="_coord">the coordinate of the mouse in the tile map</param>
        /// <param name="_buttons">the buttons pressed during the call</param>
        bool MouseOver(SolbeTec.Resources.TileMap _map, ITileSetEditor_TileBrush _brush, SolbeTec.Resources.GMRTileLayer _layer, SolbeTec.Resources.GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons);

        
        /// <summary>
        /// Called when the user is dragging the mouse over the tilemap view
        /// </summary>
        /// <param name="_brush">the currently selected brush</param>
        /// <param name="_layer">the destination layer</param>
        /// <param name="_tiles">the destination tile map</param>
        /// <param name="_maxdim">the maximum dimensions of the tile map</param>
        /// <param name="_tileset">the tileset attached to the layer</param>
        /// <param name="_coord">the destination coordinate where the user is hovering</param>
        /// <param name="_buttons">the current buttons the user is pressing</param>
        void Preview(ref uint[,] _previewMap, ref ipoint _previewStart, ref Colour[,] _overlayMap, ref ipoint _overlayStart, ITileSetEditor_TileBrush _brush, SolbeTec.Resources.GMRTileLayer _layer, SolbeTec.Resources.TileMap _tiles, ipoint _maxdim, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons);

        /// <summary>
        /// Called when a keyboard shortcut key has been used
        /// </summary>
        /// <param name="_map">the tilemap this brush has been passed into</param>
        /// <param name="_brush">the brush being passed in</param>
        /// <param name="_layer">the tilemap layer this brush is attached to</param>
        /// <param name="_coord">the coordinate of the mouse in the tile map</param>
        /// <returns>if the shortcut should be used</returns>
        bool KeyboardShortcutActivated(SolbeTec.Resources.TileMap _map, ITileSetEditor_TileBrush _brush, SolbeTec.Resources.GMRTileLayer _layer, ipoint _coord);

        /// <summary>
        /// Called if the tool has the one-shot flag set, in editors whos hover action is more distinctive than a single click
        /// </summary>
        /// <param name="_map">the tilemap this brush has been passed into</param>
        /// <param name="_brush">the brush being passed in</param>
        /// <param name="_layer">the tilemap layer this brush is attached to</param>
        bool OneShotActivated(SolbeTec.Resources.TileMap _map, ITileSetEditor_TileBrush _brush, SolbeTec.Resources.GMRTileLayer _layer);
    }

    /// <summary>
    /// Generic Brush Interface
    /// </summary>
    public interface ITileSetEditor_TileBrush
    {
        /// <summary>
        /// Priority Enum
        /// Used to determine priority of this tool
        /// </summary>
        eTileToolPriority Priority { get; }
        /// <summary>
        /// Skin-Based Style
        /// </summary>
        string ButtonStyle { get; }

        /// <summary>
        /// Width
        /// </summary>
        int Width { get; }
        /// <summary>
        /// Height
        /// </summary>
        int Height { get; }

        /// <summary>
        /// Validity Flag
        /// </summary>
        bool Valid { get; }

        /// <summary>
        /// Brush Update
        /// </summary>
        /// <param name="_displayselection"></param>
        void UpdateBrush(SolbeTec.Resources.TileBrush _displayselection, GMRLayer _boundlayer);
        /// <summary>
        /// Brush Selected
        /// </summary>
        /// <param name="_displayselection"></param>
        /// <param name="_boundlayer"></param>
        void BrushSelected(SolbeTec.Resources.TileBrush _displayselection, GMRLayer _boundlayer);
        /// <summary>
        /// Brush Released
        /// </summary>
        void BrushDeselected();

        /// <summary>
        /// Returns the tile to show during preview at a cell, given the brush source position and
        /// the tile currently there.
        /// </summary>
        uint PreviewTile(ipoint _source, uint _current);

        /// <summary>
        /// Apply the brush pattern onto the passed in tile map.
        /// </summary>
        /// <param name="_map">the tilemap this brush has been passed into</param>
        /// <param name="_dest">the brush destination on the tile map</param>
        /// <param name="_source">the area on the brush to copy from </param>
        /// <param name="_buttons">the current mouse buttons pressed</param>
        /// <param name="_throwChange">If true will call a tile map change on update (assumes a room editor usage)</param>
        void PaintMap(TileMap _map, ipoint _dest, irect _source, eMouseButtons _buttons, bool _throwChange = true);
        /// <summary>
        /// Tile-Set Resource usage for tracking
        /// </summary>
        bool IsTileUsed(int _x, int _y);
    }
}
