/*
 * Shows an option's default value in a text box that can be edited only from the option window.
 * Unlike the other helpers, the binding always targets "defaultValue", and fromOptionWindow only
 * decides whether the box is disabled. Override and Revoke activate or deactivate the root and all
 * of its descendants, so they rely on Setup having stored the root.
 */
using System.Collections.Generic;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.MiscPlugins.Extensions;

internal class LabelVariableHelper : IOptionInputHelper
{
    private TextBox m_textbox;
    private GUIBase m_root;
    public void Setup(IWindowInterface _interface, GUIBase _root, GMExtensionOption _option, bool fromOptionWindow = true)
    {
        m_root = _root;
        // Uses the root when it is a text box, and otherwise the child named "input".
        m_textbox = _root as TextBox ?? _root.FindGadget<TextBox>("input");
        UpdateLayoutSettings(fromOptionWindow);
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
        gadgets.Add(m_root);
        foreach (GUIBase item in gadgets)
        {
            item.Deactivated = true;
        }
    }

    public void UpdateLayoutSettings(bool fromOptionWindow)
    {
        // When fromOptionWindow is false the box is disabled, which makes the label read-only
        // there.
        m_textbox.RequestDisabled = !fromOptionWindow;
        m_textbox.BindPropertyName = "defaultValue";
    }
}
