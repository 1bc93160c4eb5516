/*
 * Binds a single-line text box to an option's default value when shown in the option window, and
 * to its current value everywhere else. Override and Revoke activate or deactivate the root and
 * all of its descendants, using the root saved by Setup.
 */
using System.Collections.Generic;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.MiscPlugins.Extensions;

internal class StringVariableHelper : IOptionInputHelper
{
    private TextBox m_textbox;
    private MultiLineTextBox m_multiline;
    private GUIBase m_root;
    public void Setup(IWindowInterface _interface, GUIBase _root, GMExtensionOption _option, bool fromOptionWindow = true)
    {
        m_root = _root;
        // The root is used when it is a text box; otherwise the "input" child is used.
        m_textbox = _root as TextBox ?? _root.FindGadget<TextBox>("input");
        m_textbox.BindPropertyName = (fromOptionWindow ? "defaultValue" : "value");
    }

    public void Destroy()
    {
    }

    public void Override()
    {
        List<GUIBase> gadgets = new List<GUIBase>();
        m_root.FindGadgets(typeof(GUIBase), gadgets, _recurse: true, _includederived: true);
        gadgets.Add(m_root);
        foreach (GUIBase item in gadgets)
        {
            item.Deactivated = false;
        }
    }

    public void Revoke()
    {
        List<GUIBase> gadgets = new List<GUIBase>();
        m_root.FindGadgets(typeof(GUIBase), gadgets, _recurse: true, _includederived: true);
        // The root is appended so that it is deactivated together with its children.
        gadgets.Add(m_root);
        foreach (GUIBase item in gadgets)
        {
            item.Deactivated = true;
        }
    }
}
