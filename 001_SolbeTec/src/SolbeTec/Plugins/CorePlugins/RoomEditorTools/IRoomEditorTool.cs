/*
 * Declares the room editor tool contract, along with the tile-editing enums and a brush selection
 * delegate. A tool exposes buttons, panels and a menu for its layer type. It can be initialised
 * with its module and can create a gadget for a layer, reporting whether that gadget needs the
 * mouse and clipping. It can also be activated with a main layer and all layers, deactivated, and
 * asked to manage its windows.
 */
using System.Collections.Generic;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins.CorePlugins.RoomEditor;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.CorePlugins.RoomEditorTools
{
    public delegate void BrushSelection(TileBrush _brush);

    public enum eTileEditingFocus
    {
        InputDisplay = 0,
        TileDisplay,
        MacroPage,
        LibraryPage
    }

    public enum eTileToolPriority
    {
        /// <summary>
        /// Max is 0 and Low is 3, so ascending numeric order runs from the highest to the lowest
        /// priority.
        /// </summary>
        Max = 0,
        High,
        Med,
        Low
    }

    public interface IRoomEditorTool
    {
        List<ToolButton> Buttons { get; }
        List<Button> ButtonInstances { get; set; }
        string LayerType { get; }
        bool AutoActivate { get; }
        ScrollPanel LayerPropertiesPanel { get; }
        GUIBase ToolInfoPanel { get; }
        ContextMenu ToolMenu { get; }
        string ToolMenuLocalisationCaption { get; }

        void Initialise(RoomEditorModule _ownerModule);

        GUIBase CreateLayerGadget(RoomEditor_Room _parentRoom, GMRLayer _layer, out bool _requiresMouse, out bool _clipToParent);

        void ActivateTool(GMRLayer _mainLayer, ResourceList<GMRLayer> _allLayers);
        void DeactivateTool();
        void ResetWindows(bool _active);
        void GetWindows(List<Window> _windows);
        void RoomFocused(bool _active);
        void UpdateRoomName(string _name);
        void SaveRoomWindowLayout(int _moduleDesktop);
        void OnRoomEditorDisposed();
    }
}
