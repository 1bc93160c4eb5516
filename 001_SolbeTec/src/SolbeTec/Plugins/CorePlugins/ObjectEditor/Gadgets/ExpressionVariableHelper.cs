/*
 * Ties an object property row edited through an expression input to the editor: Setup keeps the
 * row's root and finds the input gadget, and Override and Revoke enable or disable the whole row
 * via the Deactivated flag of each gadget in it.
 */
using System.Collections.Generic;
using SolbeTec.DnD.Arguments;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.MVC;
using SolbeTec.MVCFormat;

namespace SolbeTec.Plugins.CorePlugins.ObjectEditor.Gadgets
{
    class ExpressionVariableHelper : IVariableHelper
    {
        GMObjectProperty_Controller m_property;
        private DnDExpressionInput m_input;
        private GUIBase m_root;
        /// <summary>
        /// Has to come before Override or Revoke, which use m_root. If the root is already a
        /// DnDExpressionInput it is taken as the input; otherwise the child named "input" is
        /// fetched.
        /// </summary>
        public void Setup(IWindowInterface _interface, GUIBase _root, GMObjectProperty_Controller _baseProperty)
        {
            m_root = _root;
            m_property = _baseProperty;
            m_input = _root as DnDExpressionInput;

            if(m_input == null)
            {
                m_input = _root.FindGadget<DnDExpressionInput>("input");
            }
        }

        /// <summary>
        /// Nothing from the override controller is stored; the root and every gadget FindGadgets
        /// gathers under it get Deactivated cleared.
        /// </summary>
        public void Override(GMOverriddenProperty_Controller _override)
        {
            //activate all children
            List<GUIBase> gadgets = new List<GUIBase>();
            m_root.FindGadgets(typeof(GUIBase), gadgets, true);
            gadgets.Add(m_root);

            foreach (GUIBase gadget in gadgets)
            {
                gadget.Deactivated = false;
            }
        }

        /// <summary>
        /// Counterpart of Override: the identical gadget set, root included, is marked Deactivated.
        /// </summary>
        public void Revoke()
        {
            //deactivate all children
            List<GUIBase> gadgets = new List<GUIBase>();
            m_root.FindGadgets(typeof(GUIBase), gadgets, true);
            gadgets.Add(m_root);

            foreach (GUIBase gadget in gadgets)
            {
                gadget.Deactivated = true;
            }
        }
    }
}
