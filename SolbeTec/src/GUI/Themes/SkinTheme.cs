/*
 * Holds one theme's name, skin name, version tag, and a palette mapping colour names to colour
 * strings. ThemeManager reads and writes it with Json.NET, and StyleManager resolves colour names
 * through the palette.
 */
using System.Collections.Generic;
using SolbeTec.Core.Utils.Preferences;
using Newtonsoft.Json;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using SolbeTec.FileAPI;

namespace SolbeTec.GUI.Themes
{
    public class SkinTheme
    {
        string m_themeName;
        string m_skinName;
        string m_versionTag;
        Dictionary<string, string> m_colourPalette;

        public string ThemeName
        {
            get => m_themeName;
            set => m_themeName = value;
        }

        public string SkinName
        {
            get => m_skinName;
            set => m_skinName = value;
        }

        public string VersionTag
        {
            get => m_versionTag;
            set => m_versionTag = value;
        }

        public Dictionary<string, string> ColourPalette
        {
            get => m_colourPalette;
            set => m_colourPalette = value;
        }

        /// <summary>
        /// Defaults used until a theme file is loaded. The palette is empty, so every colour name
        /// is passed on unresolved.
        /// </summary>
        public SkinTheme()
        {
            m_themeName = "default_theme";
            m_skinName = "Dark";
            m_versionTag = "0";
            m_colourPalette = new Dictionary<string, string>();
        }

        
        // Sometimes we need to explicitly load the default theme as the base to work off of
        public SkinTheme(bool defaultBase)
        {
            // Copies the names from the current theme and builds a new palette dictionary from
            // either the default or the current theme. Editing this instance's palette therefore
            // leaves both themes unchanged.
            m_themeName = ThemeManager.CurrentTheme.ThemeName;
            m_skinName = ThemeManager.CurrentTheme.SkinName;
            m_versionTag = ThemeManager.CurrentTheme.VersionTag;
            Dictionary<string, string> temp = new Dictionary<string, string>();

            if (defaultBase)
                temp = ThemeManager.DefaultTheme.ColourPalette;
            else
                temp = ThemeManager.CurrentTheme.ColourPalette;

            m_colourPalette = new Dictionary<string, string>(temp);
        }
    }
}
