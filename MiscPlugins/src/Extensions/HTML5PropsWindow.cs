/*
 * Shows the HTML5 properties of an extension bound to its model object and checks the code
 * injection text as HTML. On every text change, and once at construction, the text is parsed with
 * HtmlAgilityPack and the first parse error's reason is shown in a label, or the label is cleared.
 * Refresh unbinds and rebinds the same model object.
 */
using System.Linq;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;
using HtmlAgilityPack;

namespace SolbeTec.Plugins.MiscPlugins.Extensions
{
internal class HTML5PropsWindow : BasePropsWindow
{
    private GMExtension m_parentController;
    
    private MultiLineTextBox m_codeInjectionTextBox;
    private Label m_codeInjectionParseLabel;

    public HTML5PropsWindow(ExtensionEditorModule _module, GUIBase _gadget, ResourceBase _parentController) : base(_module)
    {
        m_parentController = _parentController as GMExtension;
        
        m_window = m_module.CreateLayout(_gadget, "ExtensionHTML5Properties");
        
        m_codeInjectionTextBox = m_window.FindGadget<MultiLineTextBox>("extEditorHTML5CodeInjection");
        m_codeInjectionParseLabel = m_window.FindGadget<Label>("extEditorHTML5CodeInjectionParseLabel");
        
        m_codeInjectionTextBox.OnTextChanged.DoEveryTime(OnCodeInjectionTextChanged);
        // Run once so the label matches the text already in the box.
        OnCodeInjectionTextChanged(m_codeInjectionTextBox.Text);

        m_window.BindModelObject(m_parentController);
    }

    internal override void Refresh()
    {
        // Binding null first makes the second bind reload the gadgets from the model.
        m_window.BindModelObject(null);
        m_window.BindModelObject(m_parentController);
    }

    private void OnCodeInjectionTextChanged(string text)
    {
        var doc = new HtmlDocument();
        doc.LoadHtml(text);

        // Cleared first so a text that now parses leaves no old message.
        m_codeInjectionParseLabel.Caption = string.Empty;
        if (doc.ParseErrors.Count() > 0)
        {
            m_codeInjectionParseLabel.Caption = doc.ParseErrors.First().Reason;
        }
    }
}
}
