/*
 * Binds an object property to a colour picker editor, which is editable only between a call to
 * Override and the next call to Revoke.
 */
using System.Collections.Generic;
using SolbeTec.DnD.Arguments;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.Resources.ObjectPropertyHelper;

class ColorVariableHelper : IVariableHelper
{
    GMObjectProperty m_property = null;
    DnDColorPicker m_color = null;
    GUIBase m_root = null;

    public GUIBase ValueGadget => m_color;

    public void Setup(IWindowInterface _interface, GUIBase _root, GMObjectProperty _baseProperty)
    {
        m_root = _root;
        m_property = _baseProperty;
        // Uses the root directly when it is the colour picker, otherwise its descendant named
        // "input".
        m_color = _root as DnDColorPicker ?? _root.FindGadget<DnDColorPicker>("input");
    }

    public void Destroy()
    {
    }

    /// <summary>
    /// Clears Deactivated on the root and on every gadget collected beneath it; Revoke sets the
    /// flag on the same set, so the two calls toggle the whole editor together.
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
