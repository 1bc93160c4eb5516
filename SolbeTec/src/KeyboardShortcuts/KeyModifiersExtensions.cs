/*
 * Builds text for a set of modifier flags, in one form for display and one for search. Both map
 * single flags through a per-platform table and join the pieces with a separator that is fixed
 * once, at type load, from the OS type. Display output uses a fixed Control, Alt, Shift, Meta
 * order and glyphs on MacOS. Search output follows the order returned by
 * GetIndividualModifierFlags and uses spelled-out names.
 */
using System;
using System.Collections.Generic;
using System.Text;
using SolbeTec.Core.Utils;
using Core.CoreOS.System;
using Platform = Core.CoreOS.System.Platform;
using Core.CoreOS.Input;

namespace SolbeTec.KeyboardShortcuts
{
    public static class KeyModifiersExtensions
    {
        /// <summary>
        /// On MacOS the glyphs are written back to back with no separator. Elsewhere, Control plus
        /// Shift gives "Ctrl+Shift".
        /// </summary>
        public static readonly string DisplayJoinString = Platform.OSType == OSType.MacOS ? string.Empty : "+";
        /// <summary>
        /// Search pieces are joined by a space on MacOS and by + elsewhere, e.g. "Control Shift"
        /// versus "Ctrl+Shift".
        /// </summary>
        public static readonly string SearchJoinString = Platform.OSType == OSType.MacOS ? " " : "+";

        /// <summary>
        /// Left, right and side-neutral flags all map to the same glyph, so the Mac output never
        /// shows a side.
        /// </summary>
        private static Dictionary<KeyModifiers, string> ModifierToMacSymbolLookup = new Dictionary<KeyModifiers, string>
        {
            { KeyModifiers.LeftControl, "⌃"},
            { KeyModifiers.LeftShift, "⇧"},
            { KeyModifiers.LeftAlt, "⌥"},
            { KeyModifiers.LeftMeta, "⌘"},

            { KeyModifiers.RightControl, "⌃"},
            { KeyModifiers.RightShift, "⇧"},
            { KeyModifiers.RightAlt, "⌥"},
            { KeyModifiers.RightMeta, "⌘"},

            { KeyModifiers.Control, "⌃"},
            { KeyModifiers.Shift, "⇧"},
            { KeyModifiers.Alt, "⌥"},
            { KeyModifiers.Meta, "⌘"},
        };

        /// <summary>
        /// Used by both display and search on non-Mac platforms. Only the side-specific flags get
        /// an L or R prefix.
        /// </summary>
        private static Dictionary<KeyModifiers, string> ModifierToWindowsStringLookup = new Dictionary<KeyModifiers, string>
        {
            { KeyModifiers.LeftControl, "LCtrl"},
            { KeyModifiers.LeftShift, "LShift"},
            { KeyModifiers.LeftAlt, "LAlt"},
            { KeyModifiers.LeftMeta, "LWindows"},

            { KeyModifiers.RightControl, "RCtrl"},
            { KeyModifiers.RightShift, "RShift"},
            { KeyModifiers.RightAlt, "RAlt"},
            { KeyModifiers.RightMeta, "RWindows"},

            { KeyModifiers.Control, "Ctrl"},
            { KeyModifiers.Shift, "Shift"},
            { KeyModifiers.Alt, "Alt"},
            { KeyModifiers.Meta, "Windows"},
        };

        private static Dictionary<KeyModifiers, string> ModifierToMacStringLookup = new Dictionary<KeyModifiers, string>
        {
            { KeyModifiers.LeftControl, "Control"},
            { KeyModifiers.LeftShift, "Shift"},
            { KeyModifiers.LeftAlt, "Option"},
            { KeyModifiers.LeftMeta, "Command"},

            { KeyModifiers.RightControl, "Control"},
            { KeyModifiers.RightShift, "Shift"},
            { KeyModifiers.RightAlt, "Option"},
            { KeyModifiers.RightMeta, "Command"},

            { KeyModifiers.Control, "Control"},
            { KeyModifiers.Shift, "Shift"},
            { KeyModifiers.Alt, "Option"},
            { KeyModifiers.Meta, "Command"},
        };

        public static string ToDisplayString(this KeyModifiers modifiers)
        {
            // Any is handled like None and yields an empty string rather than a list of modifiers.
            if (modifiers == KeyModifiers.None || modifiers == KeyModifiers.Any)
            {
                return string.Empty;
            }

            var builder = new StringBuilder();

            // A branch fires when the value shares any bit with the combined flag. Each branch
            // looks up only the combined flag, so the side-specific table entries are never used
            // for display.
            if ((modifiers & KeyModifiers.Control) != 0)
            {
                builder.Append(ModifierFlagToDisplayString(KeyModifiers.Control));
                builder.Append(DisplayJoinString);
            }
            if ((modifiers & KeyModifiers.Alt) != 0)
            {
                builder.Append(ModifierFlagToDisplayString(KeyModifiers.Alt));
                builder.Append(DisplayJoinString);
            }
            if ((modifiers & KeyModifiers.Shift) != 0)
            {
                builder.Append(ModifierFlagToDisplayString(KeyModifiers.Shift));
                builder.Append(DisplayJoinString);
            }
            if ((modifiers & KeyModifiers.Meta) != 0)
            {
                builder.Append(ModifierFlagToDisplayString(KeyModifiers.Meta));
                builder.Append(DisplayJoinString);
            }

            var str = builder.ToString();
            // Only one trailing separator is cut, and nothing is cut on MacOS, where the separator
            // is empty. Example: Control|Shift builds "Ctrl+Shift+" and returns "Ctrl+Shift".
            if (!string.IsNullOrEmpty(DisplayJoinString) && str.EndsWith(DisplayJoinString))
            {
                str = str.Substring(0, str.Length - DisplayJoinString.Length);
            }
            return str;
        }

        public static string ToSearchString(this KeyModifiers modifiers)
        {
            if (modifiers == KeyModifiers.None)
            {
                return string.Empty;
            }

            string searchString = "";

            // Unlike display, this keeps each individual flag the helper returns, so side-specific
            // flags get their own search names.
            var allModifiersOfCombination = modifiers.GetIndividualModifierFlags();
            foreach (var singleModifier in allModifiersOfCombination)
            {
                searchString += ModifierFlagToSearchString(singleModifier) + SearchJoinString;
            }

            // Cuts the separator appended after the last piece, e.g. "Control Shift " becomes
            // "Control Shift".
            searchString = searchString.Remove(searchString.Length - SearchJoinString.Length);
            return searchString;
        }

        private static string ModifierFlagToDisplayString(KeyModifiers modifier)
        {
            var lookup = Platform.OSType == OSType.MacOS
                ? ModifierToMacSymbolLookup
                : ModifierToWindowsStringLookup;

            // A flag missing from the table falls back to its KeyModifiers member name via
            // ToString.
            return lookup.TryGetValue(modifier, out var withWhitespaceString)
                ? withWhitespaceString
                : modifier.ToString();
        }

        private static string ModifierFlagToSearchString(KeyModifiers modifier)
        {
            // Mac search uses spelled-out names instead of glyphs, so the same flag searches as
            // "Command" but displays as a symbol.
            var lookup = Platform.OSType == OSType.MacOS
                ? ModifierToMacStringLookup
                : ModifierToWindowsStringLookup;

            return lookup.TryGetValue(modifier, out var searchString)
                ? searchString
                : modifier.ToString();
        }
    }
}
