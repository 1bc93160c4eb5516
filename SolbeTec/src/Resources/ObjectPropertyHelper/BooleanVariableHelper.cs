/*
 * Binds an object property to a checkbox editor and enables or disables that editor as an override
 * is applied or withdrawn.
 */
using System.Collections.Generic;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.Resources.ObjectPropertyHelper;

class BooleanVariableHelper : IVariableHelper
{
    GMObjectProperty m_property = null;
    CheckBox m_checkbox = null;
    GUIBase m_root = null;

    public GUIBase ValueGadget => m_checkbox;

    public void Setup(IWindowInterface _interface, GUIBase _root, GMObjectProperty _baseProperty)
    {
        m_root = _root;
        m_property = _baseProperty;
        // The root may itself be the checkbox; otherwise a descendant named "input" is looked up.
        m_checkbox = _root as CheckBox ?? _root.FindGadget<CheckBox>("input");
    }

    public void Destroy()
    {
    }

    /// <summary>
    /// Activates the root and every gadget the search collects, so the value can be edited while
    /// overridden; Revoke reverses this by deactivating the same set.
    /// </summary>
    public void Override(GMOverriddenProperty _override)
    {
        List<GUIBase> gads = new();
        m_root.FindGadgets(typeof(GUIBase), gads, true, true, true);
        gads.Add(m_root);

        foreach (GUIBase gadget in gads)
        {
            gadget.Deactivated = false;
        }
    }

    public void Revoke()
    {
        List<GUIBase> gads = new();
        m_root.FindGadgets(typeof(GUIBase), gads, true, true, true);
        gads.Add(m_root);

        foreach (GUIBase gadget in gads)
        {
            gadget.Deactivated = true;
        }
    }
}
