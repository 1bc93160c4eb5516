/*
 * Holds the fixed names under which the tile set editor's hotkeys are identified, one string
 * constant per action.
 */
namespace SolbeTec.Plugins.TileSetEditor.Hotkeys
{
    /// <summary>
    /// Names of the hotkeys used by the tile set editor
    /// </summary>
    public static class HotkeyNames
    {
        /// <summary>
        /// Each value, not the constant name, is the key text; changing a value changes which
        /// hotkey name the code using the constant refers to.
        /// </summary>
        public const string OpenProperties = "Open TileSet Properties";
        public const string OpenBrushBuilder = "Open Brush Builder";
        public const string OpenTileAnimation = "Open Tile Animation";
        public const string OpenAutoTiling = "Open Auto Tiling";
        public const string SelectNextAnimation = "Select Next Tile Animation";
        public const string SelectPrevAnimation = "Select Previous Tile Animation";
        public const string SelectNextAnimationFrame = "Select Next Tile Animation Frame";
        public const string SelectPrevAnimationFrame = "Select Previous Tile Animation Frame";
        public const string MoveAnimationUp = "Move Tile Animation Up";
        public const string MoveAnimationDown = "Move Tile Animation Down";
        public const string MoveAnimationFrameLeft = "Move Tile Animation Frame Left";
        public const string MoveAnimationFrameRight = "Move Tile Animation Frame Right";
        public const string Add47TileSet = "Add 47 Tile Set";
        public const string Add16TileSet = "Add 16 Tile Set";
        public const string ToggleAutoTileGuideOverlay = "Toggle Auto Tile Guide Overlay";
        public const string SelectTileInheritanceTool = "Select Tile Inheritance Tool";
        public const string SelectTileRectTool = "Select Tile Rect Tool";
        /// <summary>
        /// TileSetEditor_TileSelectionTool.HotkeyName returns this same text as a literal rather
        /// than through this constant, so the two must be kept equal by hand.
        /// </summary>
        public const string SelectTileSelectionTool = "Select Tile Selection Tool";
        public const string SelectAutoTileTool = "Select Auto Tile Tool";
        public const string SelectEraseTool = "Select Erase Tool";
        public const string SelectFillTool = "Select Fill Tool";
        public const string SelectFlipTool = "Select Flip Tool";
        public const string SelectLineTool = "Select Line Tool";
        public const string SelectMirrorTool = "Select Mirror Tool";
        public const string SelectPaintbrushTool = "Select Paintbrush Tool";
        /// <summary>
        /// The value reads Rotate Image Tool although the constant is named SelectRotateTool;
        /// callers that use the constant get this value.
        /// </summary>
        public const string SelectRotateTool = "Select Rotate Image Tool";
        /// <summary>
        /// These last three values use a dotted TileSetEditor prefix instead of the spaced phrase
        /// form of the names above.
        /// </summary>
        public const string InvertSelection = "TileSetEditor.InvertSelection";
        public const string IncreaseBrushSize = "TileSetEditor.IncreaseBrushSize";
        public const string DecreaseBrushSize = "TileSetEditor.DecreaseBrushSize";
    }
}
