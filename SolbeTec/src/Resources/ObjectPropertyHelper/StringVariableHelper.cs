/*
 * Handles String object properties. The textbox is either the root gadget itself or its "input"
 * child. Override and Revoke only switch all of the editor's gadgets between active and
 * deactivated. The override property is not stored, and neither property is watched for changes.
 */
using System.Collections.Generic;

using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.Resources.ObjectPropertyHelper
{
    internal class StringVariableHelper : IVariableHelper
    {
        private GMObjectProperty m_baseProperty;
        private GMOverriddenProperty m_actualProperty;
        private TextBox m_textbox;

        private GUIBase m_root;

        public GUIBase ValueGadget { get => m_textbox; }

        public void Setup(IWindowInterface _interface, GUIBase _root, GMObjectProperty _baseProperty)
        {
            m_root = _root;

            m_baseProperty = _baseProperty;
            // The root may itself be the textbox; only if it is not is a child named "input"
            // looked up.
            m_textbox = _root as TextBox;
            if (m_textbox == null)
            {
                m_textbox = _root.FindGadget<TextBox>("input");
            }
        }

        public void Destroy()
        {
        }

        public void Override(GMOverriddenProperty _override)
        {
            List<GUIBase> guiList = new List<GUIBase>();
            m_root.FindGadgets(typeof(GUIBase), guiList, true, true, true);
            guiList.Add(m_root);
            foreach (GUIBase gui in guiList)
            {
                gui.Deactivated = false;
            }
        }

        public void Revoke()
        {
            List<GUIBase> guiList = new List<GUIBase>();
            m_root.FindGadgets(typeof(GUIBase), guiList, true, true, true);
            guiList.Add(m_root);
            foreach (GUIBase gui in guiList)
            {
                gui.Deactivated = true;
            }
        }
    }
}
