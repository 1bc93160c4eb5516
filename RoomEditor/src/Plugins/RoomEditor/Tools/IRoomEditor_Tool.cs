using System.Collections.Generic;

using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Resources;
using SolbeTec.Plugins.RoomEditor.TileEditing;
using System;

namespace SolbeTec.Plugins.RoomEditor.Tools
{
    /// <summary>
    /// Carries a tile value. The flag tells whether the mouse button has been released.
    /// </summary>
    public delegate void TileValue( uint _tileValue, bool _mouseup );
    /// <summary>
    /// Passes the tool, whether it should auto-activate, and a callback to run.
    /// </summary>
    public delegate void ReceivedToolKeyboardShortcut( IRoomEditor_Tool _tool, bool _autoactivate, ToolKeyboardShortcutCallback _callback );

    /// <summary>
    /// The tool argument is typed as object, so receivers must cast it.
    /// </summary>
    public delegate void ToolKeyboardShortcutCallback( object _tool );

    /// <summary>
    /// Raised with the brush that was chosen.
    /// </summary>
    public delegate void BrushSelection( TileBrush _brush );

    /// <summary>
    /// Areas of the tile editing interface that can have focus
    /// </summary>
    public enum eTileEditingFocus
    {
        /// <summary>
        /// Lists the areas of the tile editing interface that can hold focus.
        /// </summary>
        InputDisplay,
        TileDisplay,
        MacroPage,
        LibraryPage,
    }

    /// <summary>
    /// Priority of a tile tool or brush
    /// </summary>
    public enum eTileToolPriority
    {
        /// <summary>
        /// Declared from highest to lowest, so Max has the smallest underlying value and sorting by
        /// the enum puts higher priorities first.
        /// </summary>
        Max,
        High,
        Med,
        Low,
    }

    /// <summary>
    /// Interface for accepting Room Editor Tooling objects
    /// </summary>
    public interface IRoomEditor_Tool
    {
        #region --- Members ---

        /// <summary>
        /// Return the button to add in the menu to select this tool
        /// </summary>
        List<ToolButton> Buttons { get; }

        /// <summary>
        /// List of created buttons for accessing this tool locally from the sidebar
        /// </summary>
        List<Button> ButtonInstances { get; set; }

        /// <summary>
        /// Get the type of layer that this tool uses
        /// </summary>
        string LayerType { get; }

        /// <summary>
        /// Indicates whether the tool should be automatically activate when its layer type is selected
        /// </summary>
        bool AutoActivate { get; }

        /// <summary>
        /// Return the properties panel of the tool
        /// </summary>
        ScrollPanel LayerPropertiesPanel { get; }

        /// <summary>
        /// Get the GUI to give to the room editor status bar
        /// </summary>
        GUIBase ToolInfoPanel { get; }

        /// <summary>
        /// Get the menu to present to select this tool
        /// </summary>
        ContextMenu ToolMenu { get; }

        /// <summary>
        /// Get the localisation caption for the menu option
        /// </summary>
        string ToolMenuLocalisationCaption { get; }

        /// <summary>
        /// Get the keyboard shortcuts tied to this tool
        /// </summary>
        OrderedShortcutCollection Shortcuts { get; }

        /// <summary>
        /// Get the name of the cursor type to use when the tool is active (from GMEUtils.DrawCursor())
        /// </summary>
        string ToolCursor { get; }

        #endregion

        #region --- Methods ---

        /// <summary>
        /// Get the text to present on the status bar dependant on the tool state
        /// </summary>
        void GetToolStatusInfo( float mouseX, float mouseY, out string localisecaption, out string[] localisearguments );

        /// <summary>
        /// Function to attach events to the module
        /// </summary>
        void Initialise( RoomEditorModule _ownerModule );

        /// <summary>
        /// Handle the creation of a layer gadget for this tool
        /// </summary>
        /// <param name="_parentRoom">The Room the layer is displayed in</param>
        /// <param name="_layer">Layer object to use to create the GUI</param>
        /// <param name="_requiresMouse">Does this gadget require the mouse?</param>
        /// <returns>The GUI gadget to add to the Room</returns>
        GUIBase CreateLayerGadget( RoomEditor_Room _parentRoom, GMRLayer _layer, out bool _requiresMouse, out bool _clipToParent );

        /// <summary>
        /// Callback for when a layer of this tool's type has been selected
        /// </summary>
        /// <param name="_mainLayer">The main layer that the selection is on</param>
        /// <param name="_allLayers">All of the selected layers</param>
        /// <param name="_parentRoom">The current room that the layer is being edited in</param>
        void ActivateTool( GMRLayer _mainLayer, ResourceList<GMRLayer> _allLayers, RoomEditor_Room _parentRoom );

        /// <summary>
        /// The tool is being deactivated
        /// </summary>
        void DeactivateTool();

        /// <summary>
        /// Whenever the main Room editor changes
        /// </summary>
        /// <param name="_active">Whether a valid Room is open</param>
        void ResetWindows( bool _active );

        /// <summary>
        /// Called whenever the main Room editor changes, should restore the local floating windows for the Room
        /// </summary>
        void GetWindows( List<Window> _windows );

        /// <summary>
        /// Called whenever the current Room being edited has been (re)focussed
        /// </summary>
        void RoomFocused( bool _active );

        /// <summary>
        /// Called whenever the current Room being edited has changed name
        /// </summary>
        void UpdateRoomName( string _name );

        /// <summary>
        /// Save the window layout for this Room
        /// </summary>
        void SaveRoomWindowLayout( int _moduleDesktop );

        /// <summary>
        /// Called when the current Room being edited has been closed to release any memory for that Room
        /// </summary>
        void OnRoomEditorDisposed();

        /// <summary>
        /// Handle mouse input and display gadgets in the view
        /// </summary>
        void Render( TimeSpan _delta, rect _contentArea );

        #endregion
    }
}
