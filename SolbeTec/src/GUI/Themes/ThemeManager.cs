/*
 * Keeps the default and current skin themes, loads either one from a JSON file, and saves the
 * current one under the active skin's theme folder. StyleManager resolves colour names against the
 * current palette and then the default one. It also asks IsThemeAttribute which applied values
 * depend on the theme. Both themes start as empty-palette instances until LoadTheme replaces them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using SolbeTec.Core.Utils.Preferences;

namespace SolbeTec.GUI.Themes
{
    public static class ThemeManager
    {
        private static SkinTheme default_theme = new SkinTheme();
        private static SkinTheme current_theme = new SkinTheme();

        /// <summary>
        /// Property names whose values count as theme-bound whatever their value. Matching is exact
        /// and case-sensitive.
        /// </summary>
        private static IReadOnlyList<string> SkinReloadImageLookups { get; } = new List<string>()
        {
            "frame_name",
            "icon",
            "font_icon",
            "focus_frame_name",
            "image",
            "treeline_node_frame_name",
            "treeline_line_frame_name",
            "treeline_end_frame_name",
            "background_image",
            "selected_colour"
        };

            
        public static SkinTheme DefaultTheme
        {
            get { return default_theme; }
            set { default_theme = value; }
        }
            
        public static SkinTheme CurrentTheme
        {
            get { return current_theme; }
            set { current_theme = value; }
        }


        #region Methods

        public static void LoadTheme(string _themePath, bool _isDefault = true)
        {
            string expanded_path = MacroExpansion.Expand(_themePath);

            if (File.Exists(expanded_path))
            {

                string theme = File.ReadAllText(expanded_path);
                try
                {
                    if (_isDefault)
                    {
                        // A file that deserializes to null keeps the previous theme. On a parse
                        // error the previous theme is also kept, and the error is logged, shown in
                        // a dialog after the next layout, and breaks into the debugger.
                        default_theme = JsonConvert.DeserializeObject<SkinTheme>(theme) ?? default_theme;
                    }
                    else
                    {
                        current_theme = JsonConvert.DeserializeObject<SkinTheme>(theme) ?? current_theme;

                        if (current_theme.ThemeName == "default_theme")
                        {
                            current_theme.ThemeName = "current_theme";
                        }

                    }
                }
                catch (Exception e)
                {
                    Log.WriteLine(eLog.Default, "Failed to load theme at '{0}', with exception '{1}'", expanded_path, e.Message);
                    WindowManager.OnPostLayout.DoOnce(() => MessageDialog.ShowError("ThemeError_MissingComma", null, new[] { expanded_path }));
                    YYDebug.BreakDebugger();
                }
            }
            else
            {
                // A missing file is only logged, and both themes stay as they were.
                Log.WriteLine(eLog.Critical, "Failed to load theme at '{0}'", expanded_path);
            }
        }


        public static void SaveTheme(string _themeName)
        {
            string theme = JsonConvert.SerializeObject(current_theme);
            // The folder comes from the skin preference: skin "Dark" writes the file as
            // Dark/<name>.json under the expanded ${theme_path}. A missing folder is created and
            // opened to all users first.
            string skinName = PreferencesManager.Get<string>("machine.General Settings.Skin");

            string themePath = MacroExpansion.Expand(RalvoVel.Combine("${theme_path}", skinName));
            if (!Directory.Exists(themePath))
            {
                FileIO.CreateFolder(themePath);
                FileSystem.GrantEveryoneAccess(themePath);
            }

            File.WriteAllText(RalvoVel.Combine(themePath, _themeName + ".json"), theme);
        }

        public static bool IsThemeAttribute(SolbeTec.GUI.Styles.StyleManager.StyleValue value)
        {
            // OriginalValue must be non-null. Its text counts as a colour attribute if it is a key
            // in either palette, while graphics attributes are matched by property name.
            return IsColourAttribute(value.OriginalValue.ToString()) || IsGraphicsAttribute(value.Name);
        }

        private static bool IsColourAttribute(string key)
        {
            return CurrentTheme.ColourPalette.ContainsKey(key) || DefaultTheme.ColourPalette.ContainsKey(key);
        }

        private static bool IsGraphicsAttribute(string key)
        {
            return SkinReloadImageLookups.Contains(key);
        }

        public static void UnloadThemes()
        {
            // Palettes are emptied in place, so colour names stop resolving until a theme is
            // loaded again.
            if (default_theme != null)
            {
                default_theme.ColourPalette.Clear();
            }

            if (current_theme != null)
            {
                current_theme.ColourPalette.Clear();
            }
        }
        #endregion
    }
}
