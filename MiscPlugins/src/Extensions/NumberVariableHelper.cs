/*
 * Binds a numeric text box to an option's default or current value and sets up its range controls.
 * Setup stores the root, finds the "input" text box and the "range" slider, chooses the bound
 * property, and then applies fixed range settings. Override and Revoke reactivate or deactivate
 * the whole gadget subtree, including the root.
 */
using System.Collections.Generic;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.MiscPlugins.Extensions;

internal class NumberVariableHelper : IOptionInputHelper
{
    private NumericTextBox m_textbox;
    private Slider m_range;
    private GUIBase m_root;
    public void Setup(IWindowInterface _interface, GUIBase _root, GMExtensionOption _option, bool fromOptionWindow = true)
    {
        m_root = _root;
        // Unlike the other helpers, the root itself is never used as the input, so both gadgets
        // must exist beneath it.
        m_textbox = _root.FindGadget<NumericTextBox>("input");
        m_range = _root.FindGadget<Slider>("range");
        m_textbox.BindPropertyName = (fromOptionWindow ? "defaultValue" : "value");
        UpdateRangeSettings();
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

    private void UpdateRangeSettings()
    {
        // Both limits are set to 0 and the slider is disabled, which leaves only the text box
        // enabled.
        m_textbox.MinValue = 0f;
        m_textbox.MaxValue = 0f;
        m_range.RequestDisabled = true;
        m_textbox.RequestDisabled = false;
    }
}
