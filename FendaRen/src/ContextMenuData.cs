using System.Collections.Generic;
using FendaRen.Commands;

namespace FendaRen
{
    /// <summary>A context menu the host shows for a view: its entries in order.</summary>
    public class ContextMenuData
    {
        public List<ContextMenuItem> MenuEntries = new List<ContextMenuItem>();
    }

    /// <summary>
    /// One context menu entry: a command with its text, hotkey name and icon, a sub-menu, or (with
    /// no description) a separator.
    /// </summary>
    public class ContextMenuItem
    {
        public string Description;
        public string HotKeyName;
        public string IconFile;
        public bool Disabled;
        public bool Localised = true;
        public ContextMenuData SubMenu;

        internal eCommand Command = eCommand.Invalid;
        internal object Args;

        public bool IsEmpty()
        {
            return string.IsNullOrEmpty(Description) && SubMenu == null;
        }
    }
}
