/*
 * Defines the contract that a tile editing tool exposes to tile tools and brushes, plus the
 * delegate types for its events. An implementer holds the selected tile tool and brush, the brush
 * selection and its resized form, the brush size and a mask selection. It raises tool, brush,
 * selection-update and mask events through settable WeakEvent properties. Its methods let callers
 * pick tool defaults, a single tile, an auto tile set or a whole brush, and refresh the tool
 * buttons.
 */
using System.Collections.Generic;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Graphics;
using SolbeTec.Graphics.Sprites;
using SolbeTec.Plugins.CorePlugins.RoomEditor;
using SolbeTec.Plugins.CorePlugins.RoomEditorTools;
using SolbeTec.Plugins.CorePlugins.RoomEditorTileBrushes;
using SolbeTec.Resources;
using SolbeTec.WindowsFormsAdaptor.Utilities;
using SolbeTec.Localisation;
using SolbeTec.WindowsFormsAdaptor;
using SolbeTec.GUI.Layouts;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics.Utilities;

namespace SolbeTec.Plugins.CorePlugins.TileSetEditor
{
    public interface ITileEditingTool
    {
        List<ToolButton> Buttons { get; }
        ModulePackage IDEPackage { get; }
        IRoomEditorTileTool SelectedTileTool { get; }
        IRoomEditorTileBrush SelectedTileBrush { get; }
        bool ShowSelectionOnTileSet { get; set; }
        bool MacroEditingModeActive { get; set; }
        TileBrush ResizedBrushSelection { get; }
        TileBrush BrushSelection { get; }
        int BrushSize { get; set; }
        TileBrush MaskSelection { get; set; }
        TileMap MaskSelectionTileMap { get; set; }
        WeakEvent<ToolSelected> OnToolSelected { get; set; }
        WeakEvent<BrushSelected> OnBrushSelected { get; set; }
        WeakEvent<BrushSelectionUpdated> OnBrushSelectionUpdated { get; set; }
        WeakEvent<MaskSelected> OnMaskSelected { get; set; }
        /// <summary>
        /// Keyboard-shortcut and one-shot activation reuse the ToolSelected signature, so their
        /// handlers receive only the tile tool.
        /// </summary>
        WeakEvent<ToolSelected> OnToolKeyboardShortcutActivated { get; set; }
        WeakEvent<ToolSelected> OnToolOneShotActivated { get; set; }
        GMAutoTileSet CurrentAutoTileSet { get; }
        int TotalTileSetTiles { get; }
        void SelectToolDefaults(bool _forceFirstTool = false);
        void SelectSingleTileBrush(uint _tile, bool _changetool = true, bool _defaultalways = false);
        void SelectAutoTileSet(GMAutoTileSet _autotile);
        void SelectBrush(TileBrush _brush, bool _resetSize = true, GMTileSet _tileset = null);
        void UpdateToolButtons();
    }

    public delegate void AutoTileSelected(GMAutoTileSet _autotile);
    public delegate void BrushSelected(IRoomEditorTileBrush _brush);
    public delegate void MaskSelected(TileBrush _selection);
    /// <summary>
    /// Carries both the source brush and its resized form, matching BrushSelection and
    /// ResizedBrushSelection.
    /// </summary>
    public delegate void BrushSelectionUpdated(TileBrush _sourcebrush, TileBrush _resizedbrush);
    public delegate void FrameSelectedCallback(GMTileAnimation _anim, int _frame, int _tile);
    public delegate void ToolSelected(IRoomEditorTileTool _tool);
    /// <summary>
    /// Takes the concrete TileSetEditor_TileEditing rather than this interface, along with whether
    /// that tool has focus.
    /// </summary>
    public delegate void TileSetToolKeyboardShortcutCallback(TileSetEditor_TileEditing _tool, bool _isInFocus);
}
