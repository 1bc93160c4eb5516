using SolbeTec.GUI.Gadgets;

namespace SolbeTec.Plugins.RoomEditor.Tools
{
    /// <summary>
    /// Helper class for tools.
    /// </summary>
    public class ToolButton
    {
        /// <summary>
        /// The type of tool this button matches.
        /// </summary>
        public string ToolType;

        /// <summary>
        /// The style to apply.
        /// </summary>
        public string Style;

        /// <summary>
        /// Which gadget to apply the style to.
        /// </summary>
        public string LayoutID;

        /// <summary>
        /// Callback for what happens when the tool button is pressed.
        /// </summary>
        public ButtonStateChange Callback;

        /// <summary>
        /// Whether this tool is a toggle button.
        /// </summary>
        public bool Toggle;

        /// <summary>
        /// The hotkey associated with this tool button.
        /// </summary>
        public string Hotkey;
    }
}
