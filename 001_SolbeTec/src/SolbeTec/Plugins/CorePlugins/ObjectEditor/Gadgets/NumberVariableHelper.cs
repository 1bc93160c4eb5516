/*
 * Drives a numeric property row made of a text box and a slider. The helper listens to OnChange on
 * the base property and, while one is active, on the override; changes to the range fields
 * reconfigure the two gadgets, and changes to the value of an Integer property drop any fractional
 * part. Override and Revoke swap the override being listened to and enable or disable the whole
 * row. Both subscriptions are removed when the root gadget is destroyed.
 */
using System.Collections.Generic;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.MVC;
using SolbeTec.MVCFormat;

namespace SolbeTec.Plugins.CorePlugins.ObjectEditor.Gadgets
{
    internal class NumberVariableHelper : IVariableHelper
    {
        //these are what we're actually modifying, dependenciing on if its an override or not
        private GMObjectProperty_Controller m_baseProperty;
        /// <summary>
        /// Null while the base property is the one being edited; Override sets it and Revoke clears
        /// it, and VerifyInteger writes to whichever is active.
        /// </summary>
        private GMOverriddenProperty_Controller m_actualProperty;

        private NumericTextBox m_textbox;
        private Slider m_range;

        private GUIBase m_root;
        /// <summary>
        /// The base property is subscribed here and stays subscribed until the root is destroyed;
        /// the destroy handler also detaches any override still attached, since Revoke may never
        /// have run.
        /// </summary>
        public void Setup(IWindowInterface _interface, GUIBase _root, GMObjectProperty_Controller _base)
        {
            m_root = _root;

            m_baseProperty = _base;
            m_baseProperty.OnChange += PropertyChanged;
            m_root.OnDestroyed += (GUIBase _source) =>
            {
                if (m_baseProperty != null)
                {
                    m_baseProperty.OnChange -= PropertyChanged;
                }

                if (m_actualProperty != null)
                {
                    m_actualProperty.OnChange -= PropertyChanged;
                }
            };

            m_textbox = _root.FindGadget<NumericTextBox>("input");
            m_range = _root.FindGadget<Slider>("range");

            UpdateRangeSettings();

            // Applies the integer rule once at setup, before any change event has arrived.
            if(m_baseProperty.varType == eObjectPropertyType.Integer)
            {
                VerifyInteger();
            }
        }

        /// <summary>
        /// Events from both the base property and the override land here; range settings are always
        /// read from the base property, and value checks use varType from the base.
        /// </summary>
        private void PropertyChanged(object _sender, string _propertyname)
        {
            switch(_propertyname)
            {
                case "value":
                    if(m_baseProperty.varType == eObjectPropertyType.Integer)
                    {
                        VerifyInteger();
                    }
                    break;

                case "rangeMin":
                case "rangeMax":
                case "rangeEnabled":
                    UpdateRangeSettings();
                    break;
            }
        }

        private void VerifyInteger()
        {
            double value;
            if (double.TryParse(m_actualProperty == null ? m_baseProperty.value : m_actualProperty.value, out value))
            {
                // Values that do not parse are left alone. Casting to long truncates toward zero:
                // "3.7" becomes "3" and "-2.5" becomes "-2". Writing the value may raise another
                // "value" change, which then finds a whole number and stops.
                if(value != System.Math.Truncate(value))
                {
                    //stored as an int
                    if (m_actualProperty == null)
                    {
                        m_baseProperty.value = ((long)value).ToString();
                    }
                    else
                    {
                        m_actualProperty.value = ((long)value).ToString();
                    }
                }
            }
        }

        public void Override(GMOverriddenProperty_Controller _override)
        {
            // The previous override is detached before the new one is attached, so repeated calls
            // do not leave two handlers raising PropertyChanged.
            if (m_actualProperty != null) { m_actualProperty.OnChange -= PropertyChanged; }
            m_actualProperty = _override;
            if (m_actualProperty != null) { m_actualProperty.OnChange += PropertyChanged; }

            //activate all children
            List<GUIBase> gadgets = new List<GUIBase>();
            m_root.FindGadgets(typeof(GUIBase), gadgets, true);
            gadgets.Add(m_root);

            foreach(GUIBase gadget in gadgets)
            {
                gadget.Deactivated = false;
            }

        }

        public void Revoke()
        {
            // After this VerifyInteger falls back to the base property's value.
            if (m_actualProperty != null) { m_actualProperty.OnChange -= PropertyChanged; m_actualProperty = null; }

            //deactivate all children
            List<GUIBase> gadgets = new List<GUIBase>();
            m_root.FindGadgets(typeof(GUIBase), gadgets, true);
            gadgets.Add(m_root);

            foreach (GUIBase gadget in gadgets)
            {
                gadget.Deactivated = true;
            }
        }

        /// <summary>
        /// Exactly one of the two gadgets is enabled: the text box when no range is set, the slider
        /// when one is.
        /// </summary>
        private void UpdateRangeSettings()
        {
            if (!m_baseProperty.rangeEnabled)
            {
                // With the range off, both text box limits are set to zero and the slider's own
                // limits are left as they were.
                m_textbox.MinValue = 0;
                m_textbox.MaxValue = 0;
                m_range.RequestDisabled = true;
                m_textbox.RequestDisabled = false;
                return;
            }

            m_range.RequestDisabled = false;
            m_textbox.RequestDisabled = true;

            m_range.MinValue = m_baseProperty.rangeMin;
            m_range.MaxValue = m_baseProperty.rangeMax;
            // Real properties step by 0.1 on the slider, every other type by 1.
            if(m_baseProperty.varType == eObjectPropertyType.Real)
            {
                m_range.MinDragIncrement = 0.1f;
                m_range.FlowIncrement = 0.1f;
            }
            else
            {
                m_range.MinDragIncrement = 1;
                m_range.FlowIncrement = 1;
            }

            // The text box gets the same limits as the slider, so both bound the value to
            // rangeMin..rangeMax.
            m_textbox.MinValue = m_baseProperty.rangeMin;
            m_textbox.MaxValue = m_baseProperty.rangeMax;
        }
    }
}
