/*
 * Preference-backed setting naming the theme being edited, stored under the key in ThemeEditPref
 * and defaulting to "default".
 */
using SolbeTec.Core.Utils.Preferences;

namespace SolbeTec.GUI.Themes
{
    public class ThemeEditorSettings
    {
        #region Properties

        public const string ThemeEditPref = "machine.Theme Editor.theme_editor";

        [Prefs("machine.Theme Editor.theme_editor", "theme_editor", "theme_editor", Core.Utils.Preferences.ePrefType.text_string)]
        public string ThemeEdit { get; set; }

        #endregion

        public ThemeEditorSettings()
        {
            ThemeEdit = "default"; // Default theme edit name
        }
    }
}
