/*
 * Makes a context menu drivable from the keyboard by treating the entry that reports IsMouseOver
 * as the current selection and moving it with simulated MouseEnter and MouseLeave calls.
 * Activation highlights the first entry, Up and Down move the highlight with wrap-around, Enter
 * clicks it, and Right opens a submenu entry. Left and Escape hand focus back to FocusParent,
 * which for a nested menu is the menu that created it.
 */
using System.Linq;
using Core.CoreOS.Input;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;

namespace DalroMex.Feather.GUI.Gadgets
{
    public sealed class KeyboardContextMenu : ContextMenu
    {
        /// <summary>
        /// Set only once an entry has actually been highlighted, so a menu that was empty when
        /// first activated tries again on its next activation.
        /// </summary>
        private bool initialized;

        public KeyboardContextMenu(GUIBase parent)
        {
            FocusParent = parent;
            initialized = false;
            OnActiveStateChange.DoEveryTime(OnActiveStateChangeCallback);
            OnKeyDown.DoEveryTime(OnKeyDownCallback);
        }

        /// <summary>
        /// The nested menu is itself a KeyboardContextMenu whose FocusParent is this menu, which is
        /// what lets Left in the submenu return focus here.
        /// </summary>
        public KeyboardContextMenu AddKeyboardSubMenu(string text)
        {
            SubMenuEntry gUIBase = new SubMenuEntry
            {
                Label = text
            };

            InitialiseSubMenuEntry(gUIBase, null, new KeyboardContextMenu(this));
            return (KeyboardContextMenu)gUIBase.SubMenu;
        }

        private void OnActiveStateChangeCallback(bool state)
        {
            if (state && !initialized)
            {
                // Selection is tracked through hover state, so a synthetic MouseEnter at (0, 0) is
                // how the first entry becomes selected.
                GUIBase entryToActivate = Entries.FirstOrDefault();

                if (entryToActivate != null)
                {
                    entryToActivate.MouseEnter(0, 0, eMouseButtons.None);
                    initialized = true;
                }

            }

        }

        private bool OnKeyDownCallback(Key key, Scancode scanCode, KeyModifiers modifiers, bool repeat)
        {
            // Only MenuEntry instances take part in navigation; entries of other types are never
            // highlighted or clicked here.
            MenuEntry[] entries = Entries.OfType<MenuEntry>().ToArray();

            switch (key)
            {
                case Key.Down:
                    {
                        // If no entry is hovered the loop finds nothing and the highlight stays
                        // absent.
                        for (int j = 0; j < entries.Length; j++)
                        {
                            if (!entries[j].IsMouseOver)
                            {
                                continue;
                            }

                            entries[j].MouseLeave(0f, 0f, eMouseButtons.None);
                            // Wraps forward: with three entries and index 2 hovered, (2 + 1) % 3 =
                            // 0 selects the first entry.
                            entries[(j + 1) % entries.Length].MouseEnter(0f, 0f, eMouseButtons.None);
                            break;
                        }
                        break;
                    }
                case Key.Up:
                    {
                        for (int i = entries.Length - 1; i >= 0; i--)
                        {
                            if (!entries[i].IsMouseOver)
                            {
                                continue;
                            }

                            // Wraps backward: hovering index 0 of three entries moves the
                            // highlight to index 2.
                            int previous = i - 1;
                            if (previous < 0)
                            {
                                previous = entries.Length - 1;
                            }

                            entries[i].MouseLeave(0f, 0f, eMouseButtons.None);
                            entries[previous].MouseEnter(0f, 0f, eMouseButtons.None);
                            break;
                        }
                        break;
                    }
                case Key.Enter:
                    {
                        // Every hovered entry is clicked, not just the first one found.
                        for (int index = entries.Length - 1; index >= 0; index--)
                        {
                            if (entries[index].IsMouseOver)
                            {
                                entries[index].ClickButton(pushIdeEvent: false);
                            }
                        }

                        break;
                    }
                case Key.Right:
                    // The submenu's own active entry is cleared before it becomes this menu's
                    // active entry, so it opens with no nested submenu expanded; Right then
                    // returns at once.
                    for (int k = entries.Length - 1; k >= 0; k--)
                    {
                        switch (entries[k])
                        {
                            case SubMenuEntry subMenu when subMenu.IsMouseOver:
                                if (subMenu.SubMenu != null)
                                {
                                    subMenu.SubMenu.ActiveSubMenuEntry = null;
                                }

                                ActiveSubMenuEntry = subMenu;
                                break;
                        }
                    }

                    return true;
                case Key.Left:
                    {
                        // Only a parent that is a ContextMenu, i.e. this menu is nested, reacts to
                        // Left; its active submenu entry is cleared and focus moves back to it.
                        switch (FocusParent)
                        {
                            case ContextMenu contextMenu:
                                contextMenu.ActiveSubMenuEntry = null;
                                FeatherModule.Instance!.Ide!.WindowManager.SetFocus(FocusParent, true);
                                break;
                        }

                        break;
                    }
                case Key.Escape:
                    DeactivateMenu();
                    FeatherModule.Instance!.Ide!.WindowManager.SetFocus(FocusParent, true);
                    break;
            }

            // Every key reaches a return of true, including keys with no case above.
            return true;
        }
    }
}
