using System.Collections.Generic;
using SolbeTec.Resources;
using SolbeTec.Core.Utils;
using SolbeTec.Plugins.TileSetEditor.RoomEditing;
using SolbeTec.Plugins.TileSetEditor.RoomEditing.TileBrushes;

namespace SolbeTec.Plugins.TileSetEditor
{
    /// <summary>
    /// Owner of the tile tools and brushes of a tile editor
    /// </summary>
    public interface ITileSetEditor_TileEditingTool
    {
        /// <summary>
        /// Tool buttons shown by the editor
        /// </summary>
        List<ToolButton> Buttons { get; }
        /// <summary>
        /// Package of the owning module
        /// </summary>
        ModulePackage IDEPackage { get; }
        /// <summary>
        /// Currently selected tile tool
        /// </summary>
        ITileSetEditor_TileTool SelectedTileTool { get; }
        /// <summary>
        /// Currently selected tile brush
        /// </summary>
        ITileSetEditor_TileBrush SelectedTileBrush { get; }
        /// <summary>
        /// Whether the selection is shown on the tile set
        /// </summary>
        bool ShowSelectionOnTileSet { get; set; }
        /// <summary>
        /// Whether macro editing mode is active
        /// </summary>
        bool MacroEditingModeActive { get; set; }
        /// <summary>
        /// Brush selection resized to the brush size
        /// </summary>
        TileBrush ResizedBrushSelection { get; }
        /// <summary>
        /// Current brush selection
        /// </summary>
        TileBrush BrushSelection { get; }
        /// <summary>
        /// Current brush size
        /// </summary>
        int BrushSize { get; set; }
        /// <summary>
        /// Selection made with the tile selection tool
        /// </summary>
        TileBrush MaskSelection { get; set; }
        /// <summary>
        /// Tile map the mask selection was made from
        /// </summary>
        TileMap MaskSelectionTileMap { get; set; }

        /// <summary>
        /// Raised when a tool is selected
        /// </summary>
        ref WeakEventStruct<ToolSelected> OnToolSelected { get; }
        /// <summary>
        /// Raised when a brush is selected
        /// </summary>
        ref WeakEventStruct<BrushSelected> OnBrushSelected { get; }
        /// <summary>
        /// Raised when the brush selection is updated
        /// </summary>
        ref WeakEventStruct<BrushSelectionUpdated> OnBrushSelectionUpdated { get; }
        /// <summary>
        /// Raised when a mask is selected
        /// </summary>
        ref WeakEventStruct<MaskSelected> OnMaskSelected { get; }
        /// <summary>
        /// Raised when a tool is activated by a keyboard shortcut
        /// </summary>
        ref WeakEventStruct<ToolSelected> OnToolKeyboardShortcutActivated { get; }
        /// <summary>
        /// Raised when a one-shot tool is activated
        /// </summary>
        ref WeakEventStruct<ToolSelected> OnToolOneShotActivated { get; }

        /// <summary>
        /// Currently selected autotileset
        /// </summary>
        GMAutoTileSet CurrentAutoTileSet { get; }
        /// <summary>
        /// Number of tiles in the tile set
        /// </summary>
        int TotalTileSetTiles { get; }

        /// <summary>
        /// Selects the default tools
        /// </summary>
        /// <param name="_forceFirstTool">if true always selects the first tool</param>
        void SelectToolDefaults(bool _forceFirstTool = false);
        /// <summary>
        /// Selects a brush made of a single tile
        /// </summary>
        /// <param name="_tile">the tile to use</param>
        /// <param name="_changetool">whether the tool may be changed</param>
        /// <param name="_defaultalways">whether the default tool is always selected</param>
        void SelectSingleTileBrush(uint _tile, bool _changetool = true, bool _defaultalways = false);
        /// <summary>
        /// Selects an autotileset
        /// </summary>
        /// <param name="_autotile">the autotileset to select</param>
        void SelectAutoTileSet(GMAutoTileSet _autotile);
        /// <summary>
        /// Selects a brush
        /// </summary>
        /// <param name="_brush">the brush to select</param>
        /// <param name="_resetSize">whether the brush size is reset</param>
        /// <param name="_tileset">the tile set the brush belongs to</param>
        void SelectBrush(TileBrush _brush, bool _resetSize = true, GMTileSet _tileset = null);
        /// <summary>
        /// Refreshes the tool buttons
        /// </summary>
        void UpdateToolButtons();
    }
}
