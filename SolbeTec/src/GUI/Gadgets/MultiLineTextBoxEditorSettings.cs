/*
 * Editor settings for multi-line text boxes: styling comes from the base class, and the options
 * come from the shared multi-line set.
 */
using SolbeTec.TextEditor;
using FendaRen;
using FendaRen.Preferences;

namespace SolbeTec.GUI.Gadgets
{
    public class MultiLineTextBoxEditorSettings : TextBoxEditorSettings
    {
        public MultiLineTextBoxEditorSettings(ITextStyleConfig _styleInfo) : base(_styleInfo)
        {
        }

        public override ICodeEditorOptions Options => TextEditorManager.MultiLineTextBoxEditorOptions;
    }
}
