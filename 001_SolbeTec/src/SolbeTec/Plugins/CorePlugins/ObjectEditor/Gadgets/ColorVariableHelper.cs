/*
 * Ties an object property row whose value is shown by a colour picker to the editor: Setup records
 * the row's root and locates the picker, while Override and Revoke turn the entire row on or off
 * by flipping each gadget's Deactivated flag.
 */
using System.Collections.Generic;
using SolbeTec.DnD.Arguments;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.MVC;
using SolbeTec.MVCFormat;

namespace SolbeTec.Plugins.CorePlugins.ObjectEditor.Gadgets
{
    class ColorVariableHelper : IVariableHelper
    {
        GMObjectProperty_Controller m_property;
        private DnDColorPicker m_color;
        private GUIBase m_root;
        /// <summary>
        /// Call before Override or Revoke, which depend on m_root. A root that is itself a
        /// DnDColorPicker is used directly; any other root is searched for a child named "input".
        /// </summary>
        public void Setup(IWindowInterface _interface, GUIBase _root, GMObjectProperty_Controller _baseProperty)
        {
            m_root = _root;
            m_property = _baseProperty;
            m_color = _root as DnDColorPicker;

            if(m_color == null)
            {
                m_color = _root.FindGadget<DnDColorPicker>("input");
            }
        }

        /// <summary>
        /// The override controller is ignored; the root and all gadgets FindGadgets returns beneath
        /// it have Deactivated cleared.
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
        /// Sets Deactivated to true on the same gadgets Override enables, the root included.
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
