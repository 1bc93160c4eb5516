using System.Collections.Generic;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;
using SolbeTec.Plugins.TileSetEditor.RoomEditing.TileBrushes;
using SolbeTec.Core.Utils;
using SolbeTec.KeyboardShortcuts;

namespace SolbeTec.Plugins.TileSetEditor.RoomEditing
{
    /// <summary>
    /// Tile Set Editor Editing Modalities
    /// See Also: TileSetEditor_TileEditingTool.cs
    /// </summary>
    public enum eTileEditingFocus { InputDisplay, TileDisplay, MacroPage, LibraryPage }
    /// <summary>
    /// Delegate for when a tile-based tool is selected
    /// </summary>
    /// <param name="_tool">the selected tool</param>
    public delegate void ToolKeyboardShortcutCallback(object _tool);
    /// <summary>
    /// Tool Tiers
    /// Use priorities to trump tool selections.
    /// </summary>
    public enum eTileToolPriority { Max, High, Med, Low }

    /// <summary>
    /// Generic Tool Interface
    /// </summary>
    /// <remarks>Valid for Room Editor Also</remarks>
    public interface ITileSetEditor_Tool
    {
        /// <summary>
        /// Button descriptions offered by the tool. ButtonInstances is the separate, settable list
        /// of Button objects.
        /// </summary>
        List<ToolButton> Buttons { get; }

        List<Button> ButtonInstances { get; set; }

        /// <summary>
        /// Type of layer this tool works with.
        /// </summary>
        string LayerType { get; }

        bool AutoActivate { get; }

        /// <summary>
        /// Panel for the properties of the layer being edited.
        /// </summary>
        ScrollPanel LayerPropertiesPanel { get; }

        /// <summary>
        /// Window to display when you activate this tool (if any)
        /// </summary>
        GUIBase ToolInfoPanel { get; }

        /// <summary>
        /// The tools visibility menu (if any)
        /// </summary>
        ContextMenu ToolMenu { get; }
        /// <summary>
        /// The Localisation tag of the tool menu
        /// </summary>
        string ToolMenuLocalisationCaption { get; }

        /// <summary>
        /// _mainLayer is the layer to work on. _allLayers passes the full layer list alongside it.
        /// </summary>
        void ActivateTool(GMRLayer _mainLayer, ResourceList<GMRLayer> _allLayers);
        /// <summary>
        /// Counterpart of ActivateTool.
        /// </summary>
        void DeactivateTool();

        /// <summary>
        /// Called when the tool has been added/removed and should remove any referenced windows if deactivated.
        /// </summary>
        /// <param name="_active">The active state of the editor, if true should attach any deleted child panels again as needed</param>
        void ResetWindows(bool _active);

        /// <summary>
        /// Called to see if any unique windows are linked to this tool (if any)
        /// </summary>
        /// <param name="_windows">the list of currently attached tool windows</param>
        void GetWindows(List<Window> _windows);
        /// <summary>
        /// Called when the current room is focsued/Unfocused
        /// </summary>
        /// <param name="_active">The active state</param>
        void RoomFocused(bool _active);
        /// <summary>
        /// Called when the room is renamed
        /// </summary>
        /// <param name="_name">the new name of the room</param>
        void UpdateRoomName(string _name);

        /// <summary>
        /// Called to save any custom window layout when the tool is deselected
        /// </summary>
        /// <param name="_moduleDesktop">Dekstop whose layout should be edited</param>
        void SaveRoomWindowLayout(int _moduleDesktop);
        /// <summary>
        /// Called when the room editor is disposed.
        /// </summary>
        void OnRoomEditorDisposed();
    }

    /// <summary>
    /// Reports a tile value. _mouseup tells whether the value comes from a mouse release.
    /// </summary>
    public delegate void TileValue(uint _tileValue, bool _mouseup);

    /// <summary>
    /// Brush tile-tool delegate selection
    /// </summary>
    /// <param name="_brush">the selected brush</param>
    public delegate void BrushSelection(SolbeTec.Resources.TileBrush _brush);
}
