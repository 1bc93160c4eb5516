/*
 * Marks a settings gadget class with the ePrefType it handles and an optional Type, which is null
 * unless given. Both are set once in the constructor and exposed through read-only properties.
 */
using System;
using SolbeTec.Core.Utils.Preferences;

namespace SolbeTec.GUI.Gadgets.Settings
{
    public class SettingsGadgetAttribute : Attribute
    {
        private ePrefType m_gadgetType;
        private Type m_classType;

        public ePrefType GadgetType
        {
            get
            {
                return m_gadgetType;
            }
        }

        public Type ClassType
        {
            get
            {
                return m_classType;
            }
        }

        public SettingsGadgetAttribute(ePrefType _gadgetType, Type _classType = null)
        {
            m_gadgetType = _gadgetType;
            m_classType = _classType;
        }
    }
}
