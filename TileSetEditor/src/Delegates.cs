using System;
using SolbeTec.Resources;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Core.Utils;
using SolbeTec.Plugins.TileSetEditor.RoomEditing;
using SolbeTec.Plugins.TileSetEditor.RoomEditing.TileBrushes;

namespace SolbeTec.Plugins.TileSetEditor
{
    /// <summary>
    /// Called when a brush is custom-selected
    /// </summary>
    /// <param name="_brush">The updated brush</param>
    public delegate void BrushSelected(ITileSetEditor_TileBrush _brush);
    /// <summary>
    /// Called when an autotileset is selected
    /// </summary>
    /// <param name="_autotile">The selected autotileset</param>
    public delegate void AutoTileSelected(GMAutoTileSet _autotile);
    /// <summary>
    /// Called when a mask is selected.
    /// Set from a tile selection tool.
    /// </summary>
    /// <param name="_selection">the user highlighted selection to be used.</param>
    public delegate void MaskSelected(SolbeTec.Resources.TileBrush _selection);

    /// <summary>
    /// Called when a brush is updated
    /// </summary>
    /// <param name="_sourcebrush">the user highlight selection to be used</param>
    /// <param name="_resizedbrush">the user highlight selection re-padded using a brush shrink tool</param>
    public delegate void BrushSelectionUpdated(TileBrush _sourcebrush, TileBrush _resizedbrush);

    /// <summary>
    /// Called when a tile tool is selected
    /// </summary>
    /// <param name="_tool">the selected brush tool</param>
    public delegate void ToolSelected(ITileSetEditor_TileTool _tool);
    /// <summary>
    /// Called when an animation frame is selected
    /// </summary>
    /// <param name="_anim">Tile sourced tile animation</param>
    /// <param name="_frame">The selected frame in said tile animation</param>
    /// <param name="_tile">the selected tile from the tile set used in said tile animation</param>
    public delegate void FrameSelectedCallback(GMTileAnimation _anim, int _frame, int _tile);
    /// <summary>
    /// Delegate for selecting tools on the brush panel
    /// </summary>
    /// <param name="_tool">the selected brush tool</param>
    public delegate void TileSetToolKeyboardShortcutCallback(SolbeTec.Plugins.TileSetEditor.TileSetEditor_TileEditingTool _tool, bool _isInFocus);
}
