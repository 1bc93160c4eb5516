/*
 * Turns one Key into text for the UI and for search matching. On MacOS each method first tries its
 * Mac-only table. If the platform is not MacOS, or that table has no entry, both methods fall back
 * to StringLookup and then to the platform's own key name.
 */
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using Core.CoreOS.System;
using Platform = Core.CoreOS.System.Platform;
using Core.CoreOS.Input;

namespace SolbeTec.KeyboardShortcuts
{
    public static class KeyExtensions
    {
        //We keep separate dictionaries so that it's easier to change one set of strings
        //without affecting the other set. Also, it wouldn't be possible to merge them
        //anyway since a Dictionary doesn't allow the same key twice.
        private static Dictionary<Key, string> StringLookup = new Dictionary<Key, string>
        {
            { Key.LeftControl, "Ctrl" },
            { Key.LeftAlt, "Alt" },
            { Key.LeftShift, "Shift" },
            { Key.LeftWindows, "Windows" },
            { Key.RightControl, "Ctrl" },
            { Key.RightAlt, "Alt" },
            { Key.RightShift, "Shift" },
            { Key.RightWindows, "Windows" },
        };

        /// <summary>
        /// Only ToDisplayString reads this, and only on MacOS. It also covers navigation and
        /// editing keys, so on Mac those show a glyph rather than the platform key name.
        /// </summary>
        private static Dictionary<Key, string> MacSymbolLookup = new Dictionary<Key, string>
        {
            { Key.LeftControl, "⌃"},
            { Key.LeftShift, "⇧"},
            { Key.LeftAlt, "⌥"},
            { Key.LeftWindows, "⌘"},
            { Key.RightControl, "⌃"},
            { Key.RightShift, "⇧"},
            { Key.RightAlt, "⌥"},
            { Key.RightWindows, "⌘"},

            { Key.Up, "↑"},
            { Key.Down, "↓"},
            { Key.Left, "←"},
            { Key.Right, "→"},
            { Key.Enter, "↩"},
            { Key.Escape, "⎋"},
            { Key.Space, "␣"},
            { Key.Tab, "⇥"},
            { Key.BackSpace, "⌫"},
            { Key.Delete, "⌦"},

            { Key.PageUp, "⇞"},
            { Key.PageDown, "⇟"},
            { Key.Home, "↖"},
            { Key.End, "↘"},
            { Key.CapsLock, "⇪"},
            { Key.Clear, "⌧"},
            { Key.Comma, ","},
        };

        /// <summary>
        /// Unlike the display tables, these names keep the left/right side, so on MacOS LCommand
        /// and RCommand differ, while StringLookup gives both sides one name.
        /// </summary>
        private static Dictionary<Key, string> MacSearchStringLookup = new Dictionary<Key, string>
        {
            { Key.LeftControl, "LControl" },
            { Key.LeftAlt, "LOption" },
            { Key.LeftWindows, "LCommand" },
            { Key.LeftShift, "LShift" },
            { Key.RightControl, "RControl" },
            { Key.RightAlt, "ROption" },
            { Key.RightWindows, "RCommand" },
            { Key.RightShift, "RShift" },
        };

        public static string ToDisplayString(this Key key)
        {
            // The out variable declared here is reused below and is overwritten when the Mac check
            // fails. Example: Key.Up on MacOS returns its arrow glyph, but on Windows it is absent
            // from StringLookup and comes from SystemPlatform.GetKeyName.
            if (Platform.OSType == OSType.MacOS && MacSymbolLookup.TryGetValue(key, out var str))
            {
                return str;
            }

            return StringLookup.TryGetValue(key, out str)
                ? str
                : SystemPlatform.GetKeyName(key);
        }

        public static string ToSearchString(this Key key)
        {
            // Only modifiers have Mac search names, so Key.Tab on MacOS still ends at
            // SystemPlatform.GetKeyName.
            if (Platform.OSType == OSType.MacOS && MacSearchStringLookup.TryGetValue(key, out var str))
            {
                return str;
            }

            return StringLookup.TryGetValue(key, out str)
                ? str
                : SystemPlatform.GetKeyName(key);
        }
    }
}
