/*
 * Ties an object property row whose value is shown by a checkbox to the editor: Setup stores the
 * row's root gadget and finds the checkbox, then Override and Revoke switch the whole row on or
 * off through each gadget's Deactivated flag.
 */
using System.Collections.Generic;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.MVC;
using SolbeTec.MVCFormat;

namespace SolbeTec.Plugins.CorePlugins.ObjectEditor.Gadgets
{
    class BooleanVariableHelper : IVariableHelper
    {
        GMObjectProperty_Controller m_property;
        private CheckBox m_checkbox;
        private GUIBase m_root;
        /// <summary>
        /// Must run before Override or Revoke, since both read m_root. The root is used as the
        /// checkbox when it is one; otherwise the child gadget named "input" is looked up.
        /// </summary>
        public void Setup(IWindowInterface _interface, GUIBase _root, GMObjectProperty_Controller _baseProperty)
        {
            m_root = _root;
            m_property = _baseProperty;
            m_checkbox = _root as CheckBox;

            if(m_checkbox == null)
            {
                m_checkbox = _root.FindGadget<CheckBox>("input");
            }
        }

        /// <summary>
        /// The override controller passed in is not kept; the only effect is clearing Deactivated
        /// on the root and on every gadget FindGadgets collects below it.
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
        /// Same gadget set as Override, root included, with Deactivated set to true instead.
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
