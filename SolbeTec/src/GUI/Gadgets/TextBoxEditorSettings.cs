/*
 * Editor document settings that pair a replaceable text style config with the editor options that
 * TextEditorManager holds for text boxes.
 */
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.TextEditor;
using FendaRen;

namespace SolbeTec.GUI.Gadgets
{
    public class TextBoxEditorSettings : IDocumentSettings
    {
        private ITextStyleConfig m_styleInfo;

        public TextBoxEditorSettings(ITextStyleConfig _styleInfo)
        {
            m_styleInfo = _styleInfo;
        }

        public virtual FendaRen.Preferences.ICodeEditorOptions Options
        {
            // Every instance reads the same shared options object.
            get { return SolbeTec.TextEditor.TextEditorManager.TextBoxEditorOptions; }
        }

        public ITextStyleConfig StyleConfig
        {
            get { return m_styleInfo; }
            set { m_styleInfo = value; }
        }
    }
}
