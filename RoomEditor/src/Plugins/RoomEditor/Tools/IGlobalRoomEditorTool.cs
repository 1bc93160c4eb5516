using System.Collections.Generic;
using SolbeTec.GUI.Gadgets;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.RoomEditor.Tools
{
    /// <summary>
    /// A tool, that is global in the application (not just the room editor)
    /// </summary>
    public interface IGlobalRoomEditorTool
    {
        #region --- Methods ---

        /// <summary>
        /// Call from the refresh 
        /// </summary>
        void Initialise( RoomEditorModule _ownerModule );

        /// <summary>
        /// Called when the room editor is closed to clean up belated event links
        /// </summary>
        void OnRoomEditorDisposed();

        /// <summary>
        /// Returns the shortcuts the tool registers. The same array is expected to be passed back
        /// to UnregisterShortcuts.
        /// </summary>
        Shortcut[] RegisterShortcuts();

        /// <summary>
        /// Takes the array returned by RegisterShortcuts.
        /// </summary>
        void UnregisterShortcuts(Shortcut[] shortcuts);
        #endregion

        #region --- Properties ---

        /// <summary>
        /// Properties for the menu item allocated
        /// </summary>
        List<ToolMenuEntryData> MenuEntries { get; }

        #endregion

        #region --- Structs ---

        /// <summary>
        /// Properties for the menu item allocated
        /// </summary>
        public struct ToolMenuEntryData
        {
            /// <summary>
            /// Localisation caption to use
            /// </summary>
            public string LocalisationCaption
            {
                get;
                set;
            }

            /// <summary>
            /// Hotkey that needs to be pressed
            /// </summary>
            public Hotkey Hotkey
            {
                get;
                set;
            }

            /// <summary>
            /// Callback for when the menu item is clicked
            /// </summary>
            public ButtonClick OnButtonCLick
            {
                get;
                set;
            }
        }

        #endregion
    }
}
