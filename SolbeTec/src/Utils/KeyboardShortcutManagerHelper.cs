using System.Collections.Generic;
using System.Linq;
using Core.CoreOS.FileAPI;
using Core.CoreOS.System;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using FendaRen.Commands;
using Platform = global::Core.CoreOS.System.Platform;

namespace SolbeTec.Utils
{
    /// <summary>
    /// Helper methods for displaying and handling keyboard shortcuts.
    /// </summary>
    public static class KeyboardShortcutManagerHelper
    {
        /// <summary>
        /// Converts a macOS display shortcut made of symbols back to its text form.
        /// </summary>
        public static string ConvertMacDisplayShortcutToText(string shortcut)
        {
            if (string.IsNullOrEmpty(shortcut))
            {
                return string.Empty;
            }

            string macOSText = shortcut;
            // Convert the commonly used macOS symbols back to the key names
            for (int shortcutCombo = 0; shortcutCombo < macDisplayShortcutConversion.Length / 2; shortcutCombo++)
            {
                // Each symbol becomes its key name plus "+", so the symbol string "⌘⇧S" turns into
                // "Command+SHIFT+S". Both BackSpace and Delete map to the same symbol, and the
                // first row wins, so that symbol always turns back into "BackSpace".
                macOSText = macOSText.Replace(macDisplayShortcutConversion[shortcutCombo, 1],
                    macDisplayShortcutConversion[shortcutCombo, 0] + "+");
            }

            // Convert the macOS "Menu" symbols back to the key names
            for (int shortcutCombo = 0; shortcutCombo < macMenuDisplayShortcutConversion.Length / 2; shortcutCombo++)
            {
                // Function key glyphs are always turned back here, even though the forward
                // conversion only produces them when isMenu is true.
                macOSText = macOSText.Replace(macMenuDisplayShortcutConversion[shortcutCombo, 1],
                    macMenuDisplayShortcutConversion[shortcutCombo, 0] + "+");
            }

            // Remove trailing "+" left behind after macOS symbol conversion, if necessary
            if (macOSText.Substring(macOSText.Length - 1) == "+")
            {
                macOSText = macOSText.Remove(macOSText.Length - 1);
            }

            return macOSText;
        }

        /// <summary>
        /// Converts a text shortcut to the macOS display shortcut using symbols.
        /// </summary>
        public static string ConvertTextToMacDisplayShortcut(string macDisplayShortcut, bool isMenu)
        {
            if (string.IsNullOrEmpty(macDisplayShortcut))
            {
                return string.Empty;
            }

            string[] displayCommand = macDisplayShortcut.Split('+');
            // The second split keeps the original parts, so the join loop can tell which parts
            // were turned into symbols.
            string[] displayCommandDup = macDisplayShortcut.Split('+');
            string textCommand = "";

            // Convert keys to the commonly used macOS symbols that match them
            for (int i = 0; i < displayCommand.Length; ++i)
            {
                string convertedText = ConvertMacShortcut(displayCommand[i], false, isMenu);
                if (convertedText != displayCommand[i])
                {
                    displayCommand[i] = convertedText;
                }
            }

            for (int i = 0; i < displayCommand.Length; ++i)
            {
                textCommand += displayCommand[i];

                // A "+" is added only after parts that stayed as text. Symbols are written with no
                // separator, so "Command+SHIFT+S" becomes "⌘⇧S". A part that maps to itself counts
                // as unchanged.
                if (string.Equals(displayCommand[i], displayCommandDup[i]))
                {
                    textCommand += "+";
                }
            }

            // The text is never empty here, because Split always returns at least one part. This
            // drops the "+" that follows the last unconverted key.
            if (textCommand.Substring(textCommand.Length - 1) == "+")
            {
                textCommand = textCommand.Remove(textCommand.Length - 1);
            }

            return textCommand;
        }

        /// <summary>
        /// Helper function to convert an individual keyboard shortcut to the needed OS-specific combination.
        /// </summary>
        private static string ConvertMacShortcut(string shortcut, bool displayToText, bool isMenu)
        {
            // These two indices pick which column is matched and which is returned. When
            // displayToText is true the lookup runs from symbol back to name.
            int convertIndex0 = displayToText ? 1 : 0;
            int convertIndex1 = displayToText ? 0 : 1;

            // Convert macOS commands if the shortcut matches one of the specified entries
            for (int shortcutCombo = 0; shortcutCombo < macDisplayShortcutConversion.Length / 2; shortcutCombo++)
            {
                // The match is exact and case-sensitive, so "Shift" is not converted, while both
                // "Escape" and "ESCAPE" are.
                if (string.Equals(shortcut, macDisplayShortcutConversion[shortcutCombo, convertIndex0]))
                {
                    return macDisplayShortcutConversion[shortcutCombo, convertIndex1];
                }
            }

            // Convert macOS "Menu" commands if the shortcut matches one of the specified entries
            if (isMenu)
            {
                for (int shortcutCombo = 0; shortcutCombo < macMenuDisplayShortcutConversion.Length / 2; shortcutCombo++)
                {
                    if (string.Equals(shortcut, macMenuDisplayShortcutConversion[shortcutCombo, convertIndex0]))
                    {
                        return macMenuDisplayShortcutConversion[shortcutCombo, convertIndex1];
                    }
                }
            }

            return shortcut;
        }

        /// <summary>
        /// Makes the name look prettier. Sets leading letters to upper and turns underscores into
        /// spaces.
        /// </summary>
        public static string PrettifyName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return string.Empty;
            }

            string newName = name;
            string oldName = name; // For when exceptions are thrown
            try
            {
                // First, remove the underscores
                newName = newName.Replace("_", " ");

                // Make sure first letter is upper case
                char[] letters = newName.ToCharArray();
                // The string is non-empty here, so index 0 always exists.
                letters[0] = char.ToUpper(letters[0]);

                // Then do the same with all leading spaces
                for (int x = 0; x < letters.Length; x++)
                {
                    // A space in the last position makes letters[x + 1] go past the end of the
                    // array. For example, "abc_" gives "abc ", which throws, is caught below, and
                    // returns the name unchanged.
                    if (letters[x] == ' ')
                    {
                        letters[x + 1] = char.ToUpper(letters[x + 1]);
                    }
                }

                newName = new string(letters);

                // Add a space before an upper case letter that follows a lower case one
                for (int x = 1; x < newName.Length; x++)
                {
                    // The string grows during this loop. After the insert at x, the upper-case
                    // letter moves to x+1 and the loop steps onto it, with the space now in front.
                    // Because the previous character is then a space, the same letter is not split
                    // again. For example, "MainUIModule" becomes "Main UIModule"; no space goes
                    // inside "UIM" because 'I' is not lower case.
                    if (char.IsUpper(newName[x]) && char.IsLower(newName[x - 1]))
                    {
                        newName = newName.Insert(x, " ");
                    }
                }

                return newName;
            }
            catch (System.Exception e)
            {
                YYDebug.PrintException("RedefineKeysUI: Error prettifying the " + oldName + " command", e);
                // Any failure gives back the untouched input, not a partly changed version.
                return oldName;
            }
        }

        /// <summary>
        /// Takes a key combo stored in a shortcut file and returns a prettified version to display.
        /// Keys found in the keyConversions dictionary are replaced by their display names.
        /// </summary>
        public static string PrettifyCombo(string combo, string location = "")
        {
            string prettyCombo = combo;

            // A Menu location with no combo has its own display text. This check must come before
            // the empty check, which would otherwise return an empty string first.
            if (string.Equals(location, "Menu") && string.IsNullOrEmpty(prettyCombo))
            {
                prettyCombo = "Right Mouse Button Menu";
                return prettyCombo;
            }

            if (string.IsNullOrEmpty(prettyCombo))
            {
                return string.Empty;
            }

            List<string> argsList = SplitCombo(prettyCombo);

            for (int x = 0; x < argsList.Count; x++)
            {
                string key = argsList[x];

                // Number keys are stored as "Number1" and so on, see GetNumberKeys. Removing the
                // prefix leaves just the digit, and keyConversions is then looked up using that
                // stripped value.
                if (key.Length >= 6 && key.Substring(0, 6) == "Number") // Remove the "Number" prefix
                {
                    key = key.Remove(0, 6);
                }

                string prettyKey;
                if (keyConversions.TryGetValue(key, out prettyKey))
                {
                    key = prettyKey;
                }

                argsList[x] = key;
            }

            prettyCombo = JoinCombo(argsList);

            // Special case for macOS, convert any macOS shortcuts to the commonly used series of symbols.
            if (Platform.OSType == global::Core.CoreOS.System.OSType.MacOS)
            {
                // The combo passed here has already been prettified, so names such as "Left
                // Bracket" go through the symbol conversion unchanged. Function keys keep their
                // text because isMenu is false.
                prettyCombo = ConvertTextToMacDisplayShortcut(prettyCombo, false);
            }

            return prettyCombo;
        }

        /// <summary>
        /// Takes a location like MainUIModule and turns it into something more displayable.
        /// </summary>
        public static string PrettifyLocation(string location)
        {
            if (string.IsNullOrEmpty(location))
            {
                return string.Empty;
            }

            string loc = location;

            // PrettifyName splits camel case, so for example "MainUIModule" becomes "Main
            // UIModule" before the replacements below run. The replacements work on that spaced
            // form, which is why patterns like "Dn D" appear.
            loc = PrettifyName(loc); // Now split any upper case letters into separate words
            // This is case-sensitive and removes every " Module", not only one at the end.
            if (loc.Contains(" Module"))
            {
                loc = loc.Replace(" Module", "");
            }

            if (loc.Contains("Dn D"))
            {
                // The trailing space is needed because the split put "Dn D" before the next word
                // without a space after the "D", so without it the next word would run on.
                loc = loc.Replace("Dn D", "DnD ");
            }
            if (loc.Contains("Go To Type"))
            {
                loc = loc.Replace("Go To Type", "GoTo Type");
            }
            if (loc.Contains("Time Line"))
            {
                loc = loc.Replace("Time Line", "Timeline");
            }
            if (loc.Contains("Tile Set"))
            {
                loc = loc.Replace("Tile Set", "Tileset");
            }
            if (loc.Contains("Text Editor Panel"))
            {
                loc = loc.Replace("Text Editor Panel", "Text Editor");
            }
            if (loc.Contains("Compiler Errors"))
            {
                loc = loc.Replace("Compiler Errors", "Errors");
            }
            if (loc.Contains("Syntax Errors"))
            {
                loc = loc.Replace("Syntax Errors", "Errors");
            }
            // This is an exact match and runs last, so only a location that is exactly "Menu"
            // after the earlier steps is renamed.
            if (loc.Equals("Menu"))
            {
                loc = "Context Menu"; // Old version is too generic for the keyboard list
            }

            return loc;
        }

        /// <summary>
        /// Returns a list of all the Alphabet keys.
        /// </summary>
        public static List<string> GetAlphabetKeys()
        {
            return "ABCDEFGHIJKLMNOPQRSTUVWXYZ".ToCharArray().Select(c => c.ToString()).ToList();
        }

        /// <summary>
        /// Returns a list of all the Number keys with "Number" as a prefix.
        /// </summary>
        public static List<string> GetNumberKeys()
        {
            List<string> returnList = new List<string>();
            foreach (string key in "1234567890".ToCharArray().Select(c => c.ToString()).ToList())
            {
                // Number keys use the "Number" prefix, the same stored form that PrettifyCombo
                // removes.
                returnList.Add("Number" + key);
            }

            return returnList;
        }

        public static List<string> GetAlphaNumericKeys()
        {
            // Letters come first, then the digits 1 to 9 and then 0.
            return GetAlphabetKeys().Concat(GetNumberKeys()).ToList();
        }

        /// <summary>
        /// Returns a given combo into it's text representation, for example, CTRL+R becomes
        /// Control+Letter.
        /// </summary>
        public static string GetStructure(string combo)
        {
            if (string.IsNullOrEmpty(combo))
            {
                return "";
            }

            string structure = "";
            // Parts are matched exactly and case-sensitively, so any other spelling counts as
            // "Letter". On macOS, "Command" also counts as a modifier.
            List<string> controls = new List<string> { "CTRL", "SHIFT", "ALT" };
            if (Platform.OSType == global::Core.CoreOS.System.OSType.MacOS)
            {
                controls.Add(KeyStrings.Control);
            }

            var splitCombo = combo.Split('+').ToList();
            foreach(var splitComboPart in splitCombo)
            {
                if (controls.Contains(splitComboPart))
                {
                    structure += "Control+";
                }
                else
                {
                    structure += "Letter+";
                }
            }
            
            // Trim only takes "+" from the ends. Empty parts from a combo such as "A++" still each
            // add "Letter+".
            structure = structure.Trim('+');

            return structure;
        }

        /// <summary>
        /// Splits a combination string on + and returns as a list of strings.
        /// </summary>
        public static List<string> SplitCombo(string combo)
        {
            if (string.IsNullOrEmpty(combo))
            {
                return new List<string>();
            }

            return combo.Split('+').ToList();
        }

        /// <summary>
        /// Takes a split combo and turns it back into a combination string using +.
        /// </summary>
        public static string JoinCombo(List<string> splitCombo)
        {
            // A null list throws here. Only an empty list gives an empty string.
            if (splitCombo.Count == 0)
            {
                return string.Empty;
            }

            return string.Join("+", splitCombo);
        }

        /// <summary>
        /// Looks for old input related shortcut files in the local user directory. Previously, the
        /// keyboard shortcuts could be rebound, but no longer. Deletes those files if found.
        /// </summary>
        public static void RemoveOldRebindingFiles()
        {
            // input.button.json
            string oldFilePath = RalvoVel.Combine(MacroExpansion.Expand("${user_directory}"), "input.button.json");
            // Each file is deleted only if the existence check reports no error. Any other result
            // leaves the file in place, and DeleteFile's own result is never checked.
            if (FileSystem.FileExists(oldFilePath).wait() == (FileError)FileError.NoError)
            {
                FileSystem.DeleteFile(oldFilePath);
            }

            // input.button.remap.json
            oldFilePath = RalvoVel.Combine(MacroExpansion.Expand("${user_directory}"), "input.button.remap.json");
            if (FileSystem.FileExists(oldFilePath).wait() == (FileError)FileError.NoError)
            {
                FileSystem.DeleteFile(oldFilePath);
            }

            // input.json
            oldFilePath = RalvoVel.Combine(MacroExpansion.Expand("${user_directory}"), "input.json");
            if (FileSystem.FileExists(oldFilePath).wait() == (FileError)FileError.NoError)
            {
                FileSystem.DeleteFile(oldFilePath);
            }

            // input.menus.mac.json
            oldFilePath = RalvoVel.Combine(MacroExpansion.Expand("${user_directory}"), "input.menus.mac.json");
            if (FileSystem.FileExists(oldFilePath).wait() == (FileError)FileError.NoError)
            {
                FileSystem.DeleteFile(oldFilePath);
            }

            // input.menus.remap.json
            oldFilePath = RalvoVel.Combine(MacroExpansion.Expand("${user_directory}"), "input.menus.remap.json");
            if (FileSystem.FileExists(oldFilePath).wait() == (FileError)FileError.NoError)
            {
                FileSystem.DeleteFile(oldFilePath);
            }
        }

        /// <summary>
        /// Commonly used macOS symbols for certain keys.
        /// </summary>
        private static string[,] macDisplayShortcutConversion = new string[,]
        {
            {"Command", "\u2318"}, {"SHIFT", "\u21e7"}, {"CTRL", "\u2303"}, {"ALT", "\u2325"}, {"BackSpace", "\u232B"}, {"Delete", "\u232B"}, {"Escape", "\u238B"}, {"ESCAPE", "\u238B"}, {"Tab", "\u21E5"}
        };

        /// <summary>
        /// Function keys map to private-use code points and are only used when isMenu is true.
        /// </summary>
        private static string[,] macMenuDisplayShortcutConversion = new string[,]
        {
            {"F1", "\uF704"}, {"F2", "\uF705"}, {"F3", "\uF706"}, {"F4", "\uF707"}, {"F5", "\uF708"}, {"F6", "\uF709"}, {"F7", "\uF70A"}, {"F8", "\uF70B"}, {"F9", "\uF70C"},
            {"F10", "\uF70D"}, {"F11", "\uF70E"}, {"F12", "\uF70F"}
        };

        /// <summary>
        /// Used in PrettifyCombo to display certain keys with nicer names, like LBracket as Left
        /// Bracket.
        /// </summary>
        private static Dictionary<string, string> keyConversions = new Dictionary<string, string>
        {
            { "LBracket", "Left Bracket" },
            { "BracketLeft", "Left Bracket"},
            { "RBracket", "Right Bracket" },
            { "BracketRight", "Right Bracket" },
            { "167", "~"},
            { "35", "#"}
        };

        /// <summary>
        /// The modifier names written into combos. They need to match the text keys in the symbol
        /// table.
        /// </summary>
        public static class KeyStrings
        {
            public static string Control
            {
                get
                {
                    // This is checked on every read, so the value follows the running platform.
                    if (Platform.OSType == global::Core.CoreOS.System.OSType.MacOS)
                        return "Command";
                    else
                        return "CTRL";
                }
            }
            public static readonly string Shift = "SHIFT";
            public static readonly string Alt = "ALT";
        }
    }
}
