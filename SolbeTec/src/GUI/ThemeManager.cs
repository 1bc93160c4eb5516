/*
 * Holds two process-wide skin themes, a default and a current one, each made of a skin name, a
 * version tag and a string-keyed colour palette. LoadTheme expands macros in the path, parses the
 * JSON file and replaces one of the two themes. SaveTheme writes only the current theme into the
 * theme directory. Both themes start as empty SkinTheme instances, so readers get values before
 * any load.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using SolbeTec.Core;
using SolbeTec.Core.Utils;

namespace SolbeTec.GUI
{
    public static class ThemeManager
    {

        /// <summary>
        /// Still holds the ${current_skin} macro, which is expanded only when SaveTheme builds its
        /// path.
        /// </summary>
        public static string DefaultThemeDirectory = RalvoVel.Combine("${current_skin}", "Themes");

        public class SkinTheme
        {
            public string SkinName = "default_skin";
            public string VersionTag = "0";
            public Dictionary<string, string> ColourPalette = new Dictionary<string, string>();
        }

        private static SkinTheme default_theme = new SkinTheme();
        public static SkinTheme DefaultTheme
        {
            get { return default_theme; }
            set { default_theme = value; }
        }

        private static SkinTheme current_theme = new SkinTheme();
        public static SkinTheme CurrentTheme
        {
            get { return current_theme; }
            set { current_theme = value; }
        }

        /// <summary>
        /// _isDefault defaults to true, so callers must pass false to replace the current theme
        /// instead of the default one.
        /// </summary>
        public static void LoadTheme(string _themePath, bool _isDefault = true)
        {
            string path = MacroExpansion.Expand(_themePath);
            // A missing file is logged at default level; a parse failure is logged as critical and
            // breaks into the debugger. In both cases the previously loaded theme stays in place.
            if (File.Exists(path))
            {
                var json = File.ReadAllText(path);
                try
                {
                    if (_isDefault)
                    {
                        default_theme = JsonConvert.DeserializeObject<SkinTheme>(json);
                    }
                    else
                    {
                        current_theme = JsonConvert.DeserializeObject<SkinTheme>(json);
                    }
                }
                catch (Exception e)
                {
                    Log.WriteLine(eLog.Critical, "Failed to load theme at '{0}', with exception '{1}'", path, e);
                    YYDebug.BreakDebugger();
                }
            }
            else
            {
                Log.WriteLine(eLog.Default, "Failed to load theme at '{0}'", path);
            }
        }

        public static void SaveTheme(string _themeName)
        {
            // The file is named by _themeName under DefaultThemeDirectory, and File.WriteAllText
            // overwrites any existing file of that name.
            string str = JsonConvert.SerializeObject(current_theme);
            File.WriteAllText(MacroExpansion.Expand(RalvoVel.Combine(DefaultThemeDirectory, _themeName)), str);
        }
    }
}
