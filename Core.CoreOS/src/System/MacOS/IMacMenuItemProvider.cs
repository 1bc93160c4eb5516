/*
 * Write-only settings for a native macOS menu item: title, enabled state, submenu and shortcut.
 */
using Core.CoreOS.Input;

namespace Core.CoreOS.System.MacOS
{
    public interface IMacMenuItemProvider : INSObject
    {
        string Title { set; }
        bool Enabled { set; }
        IMacMenuProvider Submenu { set; }

        Key Key { set; }
        KeyModifiers Modifiers { set; }
    }
}
