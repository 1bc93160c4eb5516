/*
 * Binds an object property to an expression input gadget and switches the whole editor between
 * active and deactivated as overrides come and go.
 */
using System.Collections.Generic;
using SolbeTec.DnD.Arguments;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.Resources.ObjectPropertyHelper;


class ExpressionVariableHelper : IVariableHelper
{
    GMObjectProperty m_property = null;
    DnDExpressionInput m_input = null;
    GUIBase m_root = null;

    public GUIBase ValueGadget => m_input;

    public void Setup(IWindowInterface _interface, GUIBase _root, GMObjectProperty _baseProperty)
    {
        m_root = _root;
        m_property = _baseProperty;
        // Takes the root as the expression input when it is one; otherwise it finds the descendant
        // named "input".
        m_input = _root as DnDExpressionInput ?? _root.FindGadget<DnDExpressionInput>("input");
    }

    public void Destroy()
    {
    }

    /// <summary>
    /// The root is added to the collected gadgets so it is switched along with its children; Revoke
    /// does the same but deactivates them.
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
