using System.Collections.Generic;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.MVC;
using SolbeTec.MVCFormat;

namespace SolbeTec.Plugins.CorePlugins.ObjectEditor.Gadgets
{
    /// <summary>
    /// Text variable input; the text box is either the root itself or a child named "input".
    /// </summary>
    internal class StringVariableHelper : IVariableHelper
    {
        //string is stored in text on the textbox as both the value of the property (either a new 
        //override or the base) and the actual string that we edit, dependenciing on if its an override or not
        GMObjectProperty_Controller m_baseProperty;
        GMOverriddenProperty_Controller m_actualProperty;
        private TextBox m_textbox;

        private GUIBase m_root;
        public void Setup(IWindowInterface _interface, GUIBase _root, GMObjectProperty_Controller _baseProperty)
        {
            m_root = _root;

            m_baseProperty = _baseProperty;
            m_textbox = _root as TextBox;

            if(m_textbox == null)
            {
                m_textbox = _root.FindGadget<TextBox>("input");
            }
        }

        /// <summary>
        /// Only enables the controls; the override argument is not stored, so edits are routed by
        /// the bound controls.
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
        /// Disables the root and all descendants so a revoked override cannot be edited.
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
