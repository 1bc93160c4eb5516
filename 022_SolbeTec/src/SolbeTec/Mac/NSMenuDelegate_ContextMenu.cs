/*
 * Reports a Cocoa context menu's opening and closing to the wrapped ContextMenu by raising its
 * OnActiveStateChange with true on open and false on close, skipping the call when no handler is
 * attached.
 */
#region ******** Using *********
using Core.CoreOS.System.MacOS;
using SolbeTec.GUI.Gadgets;
#endregion

namespace SolbeTec.Mac{
    // Context Menu Delegate
    public sealed class NSMenuDelegate_ContextMenu : NSMenuDelegate {
        ContextMenu Menu;

        public NSMenuDelegate_ContextMenu(ContextMenu _menu) {
            Menu = _menu;
        }

        public override void MenuWillOpen(NSMenu menu) {
            if (Menu.OnActiveStateChange != null) {
                Menu.OnActiveStateChange.Throw(true);
            }
        }

        public override void MenuDidClose(NSMenu menu) {
            if (Menu.OnActiveStateChange != null) {
                Menu.OnActiveStateChange.Throw(false);
            }
        }
    }
}
