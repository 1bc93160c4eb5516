using System.Collections.Generic;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins.RoomEditor.Tools;
using SolbeTec.Plugins.RoomEditor.Tools.TileBrushes;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.RoomEditor.TileEditing
{
    /// <summary>
    /// Base class for event handlers on tile editing tools
    /// </summary>
    public delegate void ToolSelected( IRoomEditor_TileTool _tool );

    /// <summary>
    /// Base class for event handles on tile brush selections
    /// </summary>
    public delegate void BrushSelected( IRoomEditor_TileBrush _brush );

    /// <summary>
    /// Base class for event handlers on brush size changes
    /// </summary>
    public delegate void BrushSelectionUpdated( TileBrush _sourcebrush, TileBrush _resizedbrush );

    /// <summary>
    /// Base class for event handlers on tile brush selections
    /// </summary>
    public delegate void MaskSelected( TileBrush _selection );

    /// <summary>
    /// Interface to control tile editing tool behaviour
    /// </summary>
    public interface IRoomEditor_TileEditingTool
    {
        #region --- Members ---

        /// <summary>
        /// Get the list of tool buttons
        /// </summary>
        List<ToolButton> Buttons { get; }

        /// <summary>
        /// Get the owner module
        /// </summary>
        ModulePackage IDEPackage { get; }

        /// <summary>
        /// Get the currently active tile tool
        /// </summary>
        IRoomEditor_TileTool SelectedTileTool { get; }

        /// <summary>
        /// Get the currently selected tile brush
        /// </summary>
        IRoomEditor_TileBrush SelectedTileBrush { get; }

        /// <summary>
        /// Indicates whether the selection should be displayed on the tile set
        /// </summary>
        bool ShowSelectionOnTileSet { get; set; }

        /// <summary>
        /// Toggle the macro editor functionality
        /// </summary>
        bool MacroEditingModeActive { get; set; }

        /// <summary>
        /// Get the brush selection resized to the brush size
        /// </summary>
        TileBrush ResizedBrushSelection { get; }

        /// <summary>
        /// Get the currently selected brush
        /// </summary>
        TileBrush BrushSelection { get; }

        /// <summary>
        /// Get or set the brush size
        /// </summary>
        int BrushSize { get; set; }

        /// <summary>
        /// Get or set the mask selection
        /// </summary>
        TileBrush MaskSelection { get; set; }

        /// <summary>
        /// Get or set the tile map of the mask selection
        /// </summary>
        TileMap MaskSelectionTileMap { get; set; }

        #endregion

        #region --- Events ---

        /// <summary>
        /// Event handler for when a tool is selected
        /// </summary>
        ref WeakEventStruct<ToolSelected> OnToolSelected { get; }

        /// <summary>
        /// Event handler for when a brush is selected
        /// </summary>
        ref WeakEventStruct<BrushSelected> OnBrushSelected { get; }

        /// <summary>
        /// Event handler for when the brush size is updated
        /// </summary>
        ref WeakEventStruct<BrushSelectionUpdated> OnBrushSelectionUpdated { get; }

        /// <summary>
        /// Event handler for when a mask is selected
        /// </summary>
        ref WeakEventStruct<MaskSelected> OnMaskSelected { get; }

        /// <summary>
        /// Event handler for when a tool hotkey is activated
        /// </summary>
        ref WeakEventStruct<ToolSelected> OnToolKeyboardShortcutActivated { get; }

        /// <summary>
        /// Event handler for when a one shot action tool is activated and completed
        /// </summary>
        ref WeakEventStruct<ToolSelected> OnToolOneShotActivated { get; }


        #endregion

        /// <summary>
        /// Return the current auto tile set based on the selected brush
        /// </summary>
        GMAutoTileSet CurrentAutoTileSet { get; }

        /// <summary>
        /// Return the number of tiles in the current tile set
        /// </summary>
        int TotalTileSetTiles { get; }

        #region --- Methods ---

        /// <summary>
        /// Select the default tool
        /// </summary>
        void SelectToolDefaults( bool _forceFirstTool = false );

        /// <summary>
        /// Select the brush with just the currently selected tile selection
        /// </summary>
        void SelectSingleTileBrush( uint _tile, bool _changetool = true, bool _defaultalways = false );

        /// <summary>
        /// Select a GMAutoTileSet based on the GMAutoTile's name
        /// </summary>
        /// <param name="_autotile">The GMAutoTile to use for the selection</param>
        void SelectAutoTileSet( GMAutoTileSet _autotile );

        /// <summary>
        /// Select the brush
        /// </summary>
        void SelectBrush( TileBrush _brush, bool _resetSize = true, GMTileSet _tileset = null );

        /// <summary>
        /// Refreshes the state of the tool buttons, for example after the selected tool or brush
        /// changes.
        /// </summary>
        void UpdateToolButtons();
        #endregion
    }
}
