using System;

namespace SolbeTec.Plugins.CorePlugins.RoomEditorTools
{
    /// <summary>
    /// Takes no arguments, so the handler gets no key or sender details.
    /// </summary>
    public delegate void ToolKeyboardShortcutCallback();
    
    /// <summary>
    /// Fields have no validation; only ShortcutName and ShortcutGroup start as empty strings, the
    /// rest stay null or false unless set.
    /// </summary>
    public class ToolKeyboardShortcut
    {
        public String ShortcutName = "";
        public String ShortcutGroup = "";
        public String KeyboardShortcut; // e.g. "C"
        public String MenuEntryLocalisationCaption; // E.g.: "tools.cursor". This is optional.
        public ToolKeyboardShortcutCallback Callback; // What should happen when the keyboard shortcut fires?
        public Boolean AutoActivateTool; // if true, will activate the tool which performs this menu action
    }

   
}
