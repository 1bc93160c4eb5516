using System;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using SolbeTec.Plugins.RoomEditor.TileEditing;

namespace SolbeTec.Plugins.RoomEditor.Tools.TileBrushes
{
    /// <summary>
    /// Interface for a tool for the room editor that operates on tiles
    /// </summary>
    public interface IRoomEditor_TileTool
    {
        #region --- Properties ---

        /// <summary>
        /// Get the "priority" of the tool
        /// </summary>
        eTileToolPriority Priority { get; }

        /// <summary>
        /// Get the type of the tool (used as a generic designation between instances)
        /// </summary>
        string ToolType { get; }

        /// <summary>
        /// Get the CSS style class for the button
        /// </summary>
        string ButtonStyle { get; }

        /// <summary>
        /// Get the button layout identifier
        /// </summary>
        string ButtonLayoutID { get; }

        /// <summary>
        /// Whether the tool can only active for a tile layer in the Room Editor
        /// </summary>
        bool RoomEditorOnly { get; }

        /// <summary>
        /// Whether this is a default new tool
        /// </summary>
        bool IsDefaultBrushTool { get; }

        /// <summary>
        /// Indicates whether the tool makes use of the brush selection (specifically for the scatter tool being able to use tiles)
        /// </summary>
        bool UsesSelectedBrush { get; }

        /// <summary>
        /// Indicates whether the tool makes use of the selected brush size
        /// </summary>
        bool UsesSelectedBrushSize { get; }

        /// <summary>
        /// Indicates whether the tool should deselect when the escape key is pressed
        /// </summary>
        bool DeselectToolOnEscape { get; }

        /// <summary>
        /// Indicates whether the tool is a one shot activation tool
        /// </summary>
        bool OneShot { get;  }

        /// <summary>
        /// Get the keyboard shortcut for the tool
        /// </summary>
        string KeyboardShortcut { get; }

        #endregion

        #region --- Events ---

        /// <summary>
        /// Access to the callback for beginning of a tile draw operation
        /// </summary>
        OnToolUseDelegate OnBeginUse { get; set; }

        /// <summary>
        /// Access to the callback for ending of a tile draw operation
        /// </summary>
        OnToolUseDelegate OnEndUse { get; set; }

        /// <summary>
        /// Delegate used for the OnBeginUse and OnEndUse events
        /// </summary>
        public delegate void OnToolUseDelegate( IRoomEditor_TileTool tool );

        #endregion

        #region --- Methods ---

        /// <summary>
        /// Activate the tool. If tool has specific requirements, it should externally make the check to make sure it's safe to activate it
        /// </summary>
        void ToolSelected( IRoomEditor_TileEditingTool _owner );

        /// <summary>
        /// Deactivate the tool
        /// </summary>
        void ToolDeselected();

        /// <summary>
        /// Called when the mouse is pressed on the map
        /// </summary>
        bool MouseDown( TileMap _map, IRoomEditor_TileBrush _brush, GMRTileLayer _layer, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons );

        /// <summary>
        /// Called when the mouse is released on the map
        /// </summary>
        bool MouseUp( TileMap _map, IRoomEditor_TileBrush _brush, GMRTileLayer _layer, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons );

        /// <summary>
        /// Called when the mouse is moved over the map
        /// </summary>
        bool MouseOver( TileMap _map, IRoomEditor_TileBrush _brush, GMRTileLayer _layer, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons );

        /// <summary>
        /// Create a preview tile map while the tool is active
        /// </summary>
        void Preview( ref uint[,] _previewMap, ref ipoint _previewStart, ref Colour[,] _overlayMap, ref ipoint _overlayStart, IRoomEditor_TileBrush _brush, GMRTileLayer _layer, TileMap _tiles, ipoint _maxdim, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons );

        /// <summary>
        /// Called when the keyboard shortcut for the tool has been activated
        /// </summary>
        bool KeyboardShortcutActivated( TileMap _map, IRoomEditor_TileBrush _brush, GMRTileLayer _layer, ipoint _coord );

        /// <summary>
        /// Called when the one shot shortcut has been activated
        /// </summary>
        bool OneShotActivated( TileMap _map, IRoomEditor_TileBrush _brush, GMRTileLayer _layer );

        #endregion
    }
}
