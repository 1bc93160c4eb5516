/*
 * Holds one context-menu entry: its label, click callback, optional hotkey name, icon file and
 * sort order, all fixed at construction, plus a settable disabled flag and an optional list of
 * child entries for a submenu.
 */
using System.Collections.Generic;

namespace SolbeTec.GUI.Gadgets.TextEditor2
{
    public sealed record ContextMenuItem
    {
        private readonly string description;
        private readonly string hotkeyName;
        private readonly string iconFile;
        private readonly int sortOrder;
        private readonly ButtonClick action;

        /// <summary>
        /// Leaves every field at its default, so SortOrder here is 0 rather than the int.MaxValue
        /// the other constructor defaults to, and Action is null.
        /// </summary>
        public ContextMenuItem() { }

        public ContextMenuItem(string description, ButtonClick action, string _hotkeyName = null, string iconFile = null, bool disabled = false, int sortOrder = int.MaxValue)
        {
            this.description = description;
            this.action = action;
            this.hotkeyName = _hotkeyName;
            this.iconFile = iconFile;
            Disabled = disabled;
            this.sortOrder = sortOrder;
        }

        public string Description => description;
        public string HotkeyName => hotkeyName;
        public string IconFile => iconFile;
        public List<ContextMenuItem> SubMenu { get; set; } = null;
        public bool Disabled { get; set; } = false;

        public int SortOrder => sortOrder;

        internal ButtonClick Action => action;
    };
}
