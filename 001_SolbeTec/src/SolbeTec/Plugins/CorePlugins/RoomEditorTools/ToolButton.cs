using System;

namespace SolbeTec.Plugins.CorePlugins.RoomEditorTools
{
    /// <summary>
    /// Plain data holder with public fields and no checks, so every field starts null or false
    /// until the tool sets it.
    /// </summary>
    public class ToolButton
    {
        public string ToolType; // "Cursor", "Sprite", "Background", etc.
        public string Style; // cursor1, etc
        public string LayoutID; // where should the button be placed?
        public GUI.Gadgets.ButtonStateChange Callback; // called when the button is pressed
        public Boolean Toggle; // the button will show with either a pressed or unpressed state
    }

}
