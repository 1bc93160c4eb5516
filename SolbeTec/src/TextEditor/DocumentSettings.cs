/*
 * Holds one code-editor preferences object and builds its font and colour style data from that
 * object's colours. Options reads through to whichever preferences were last set.
 */
namespace SolbeTec.TextEditor
{
    using FendaRen;
    using FendaRen.Preferences;

    public class DocumentSettings : IDocumentSettings
    {
        ICodeEditorPreferences      m_settings;
        TextEditorFontPrefsData     m_styleInfo;

        public DocumentSettings (ICodeEditorPreferences _settingsClass)
        {
            InitFromPreferences(_settingsClass);
        }

        /// <summary>
        /// Replaces the preferences and rebuilds the style data, so StyleConfig returns cached
        /// styles that only change when this method runs again.
        /// </summary>
        public void InitFromPreferences(ICodeEditorPreferences _settingsClass)
        {
            m_settings              = _settingsClass;
            m_styleInfo             = new TextEditorFontPrefsData(m_settings.Colours);
        }

        public ICodeEditorOptions Options
        {
            get { return m_settings.Options; }
        }

        public ITextStyleConfig StyleConfig
        {
            get { return m_styleInfo; }
        }
    }
}
