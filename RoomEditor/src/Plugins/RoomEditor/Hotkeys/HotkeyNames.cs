/*
 * Declares string constants naming the room editor's hotkeys, grouped by where they can be used:
 * with a modifier, from the menu, from tools or the menu, universally, within particular tools,
 * for selecting tools and for tool actions. Some values carry a "RoomEditor." prefix, while others
 * are plain spaced phrases. Every value here is distinct. Because these are const fields, their
 * values are compiled into any calling assembly, so changing a value only takes effect there once
 * that assembly is rebuilt.
 */
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using System.IO;
using SolbeTec.Resources;
using SolbeTec.Plugins.RoomEditor.Tools;
using SolbeTec.KeyboardShortcuts;

namespace SolbeTec.Plugins.RoomEditor.Hotkeys
{
    /// <summary>
    /// Hotkey names, used so they are only declared once
    /// </summary>
    public static class HotkeyNames
    {
        // Only used with a modifier key

        public const string Duplicate = "RoomEditor.Duplicate";

        //Only usable from the menu

        public const string CreateBackgroundLayer = "Create Background Layer";
        /// <summary>
        /// The menu-only layer creation names share the "Create ... Layer" wording and, unlike
        /// Duplicate, carry no "RoomEditor." prefix.
        /// </summary>
        public const string CreateInstanceLayer = "Create Instance Layer";
        public const string CreateTileLayer = "Create Tile Layer";
        public const string CreatePathLayer = "Create Path Layer";
        public const string CreateAssetLayer = "Create Asset Layer";
        public const string CreateEffectLayer = "Create Effect Layer";
        public const string CreateUILayer = "Create UI Layer";
        public const string CreateLayerFolder = "Create Layer Folder";
        public const string OpenTileSelectionWindow = "Open Tile Selection Window";
        public const string ToggleMacroEditing = "Toggle Macro Editing Mode";
        public const string OpenInstanceCreationOrder = "Open Instance Creation Order";
        public const string OpenLayerView = "Open Layer View";


        // Usable from within tools or menu

        public const string MirrorAsIndividuals = "Mirror As Individuals";
        /// <summary>
        /// Mirror and flip each have an individual variant and a group variant, which gives four
        /// separate names.
        /// </summary>
        public const string MirrorAsGroup = "Mirror As Group";
        public const string FlipAsIndividuals = "Flip As Individuals";
        public const string FlipAsGroup = "Flip As Group";

        //Universal

        public const string PaintWithResource = "Paint With Resource";
        /// <summary>
        /// This value begins with the value of PaintWithResource, but the two strings are different
        /// keys.
        /// </summary>
        public const string PreciseItemPlacement = "Paint With Resource Precise Item Placement";

        // Instances tool
        public const string SelectFromAnyLayer = "Select From Any Layer";

        // Instance UI tool
        public const string AutoCreateFlexNode = "Auto Create Flex Node";
        /// <summary>
        /// The value's wording differs from the constant's name; callers only ever see the value.
        /// </summary>
        public const string MarginPaddingDragOpposite = "Margin Drag Opposite";
        public const string CloneDraggedFlexPanel = "Clone Dragged FlexPanel";
        public const string ReparentDraggedFlexPanel = "Reparent Dragged FlexPanel";
        public const string UIDeepSelect = "UI Deep Select";

        // Tools
        public const string SelectEraseTool = "RoomEditor.SelectEraseTool";
        /// <summary>
        /// Tool selection names use the "RoomEditor." prefix, unlike the tile tool names further
        /// down.
        /// </summary>
        public const string SelectFillTool = "RoomEditor.SelectFillTool";
        public const string SelectFlipTool = "RoomEditor.SelectFlipTool";
        public const string SelectLineTool = "RoomEditor.SelectLineTool";
        public const string SelectMirrorTool = "RoomEditor.SelectMirrorTool";
        public const string SelectPaintbrushTool = "RoomEditor.SelectPaintbrushTool";
        /// <summary>
        /// The value names a rotate image tool, while the constant is called SelectRotateTool.
        /// </summary>
        public const string SelectRotateTool = "RoomEditor.SelectRotateImageTool";

        /// <summary>
        /// Tile tool selection names are spaced phrases with no prefix.
        /// </summary>
        public const string SelectTileInheritanceTool = "Select Tile Inheritance Tool";
        public const string SelectTileRectTool = "Select Tile Rect Tool";
        public const string SelectTileSelectionTool = "Select Tile Selection Tool";
        public const string SelectAutoTileTool = "Select Auto Tile Tool";

        // Tool Actions
        public const string InvertSelection = "RoomEditor.InvertSelection";
        /// <summary>
        /// Increasing and decreasing the brush size are two separate names rather than one name
        /// with a direction.
        /// </summary>
        public const string IncreaseBrushSize = "RoomEditor.IncreaseBrushSize";
        public const string DecreaseBrushSize = "RoomEditor.DecreaseBrushSize";
        /// <summary>
        /// There is one name for each direction in which the selection can be moved.
        /// </summary>
        public const string MoveSelectionUp = "RoomEditor.MoveSelectionUp";
        public const string MoveSelectionDown = "RoomEditor.MoveSelectionDown";
        public const string MoveSelectionLeft = "RoomEditor.MoveSelectionLeft";
        public const string MoveSelectionRight = "RoomEditor.MoveSelectionRight";

    }
}
