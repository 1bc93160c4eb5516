/*
 * Drives the value editor for a Real or Integer object property. Setup finds the "input"
 * NumericTextBox and "range" Slider under the root gadget and watches the base property; Override
 * then adds a watched overriding property. Change notifications from either property go through
 * PropertyChanged, which re-applies the range settings or, for Integer, truncates fractional
 * values. When rangeEnabled is set the slider is the value gadget and the textbox is disabled;
 * otherwise it is the reverse. Destroying the root gadget unhooks both watchers.
 */
using System.Collections.Generic;

using Core.CoreOS.Input;

using SolbeTec.GUI;
using SolbeTec.Resources;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.Utils;
using SolbeTec.Core.Utils;

namespace SolbeTec.Resources.ObjectPropertyHelper
{
    internal class NumberVariableHelper : IVariableHelper
    {
        private GMObjectProperty m_baseProperty;
        /// <summary>
        /// Non-null only between Override and Revoke; while set, VerifyInteger reads and writes
        /// this value instead of the base one.
        /// </summary>
        private GMOverriddenProperty m_actualProperty;

        private NumericTextBox m_textbox;
        private Slider         m_range;

        private GUIBase m_root;

        public GUIBase ValueGadget { get => m_baseProperty.rangeEnabled ? m_range : m_textbox; }

        public void Setup(IWindowInterface _interface, GUIBase _root, GMObjectProperty _base)
        {
            m_root = _root;

            m_baseProperty = _base;
            m_baseProperty.StartWatchingForChange(PropertyChanged);

            // Ties cleanup to the root's lifetime, so the property watchers are removed when the
            // gadgets are destroyed.
            m_root.OnDestroyed.DoEveryTime(delegate (GUIBase _gui)
            {
                Destroy();
            });

            m_textbox = _root.FindGadget<NumericTextBox>("input");
            m_range = _root.FindGadget<Slider>("range");

            // Real values get a format with at least one decimal digit followed by optional
            // digits; for Integer the textbox keeps its own format.
            m_textbox.StringFormat = m_baseProperty.varType == eObjectPropertyType.Real ? "0.0" + new string('#', 338) : null;

            // Must run after both gadgets are found, since it writes to each of them.
            UpdateRangeSettings();

            if (m_baseProperty.varType == eObjectPropertyType.Integer)
            {
                VerifyInteger();
            }
        }

        public void Destroy()
        {
            m_baseProperty?.StopWatchingForChange(PropertyChanged);
            m_baseProperty = null;

            m_actualProperty?.StopWatchingForChange(PropertyChanged);
            m_actualProperty = null;
        }

        private void PropertyChanged(object _sender, string _propertyname)
        {
            // Destroy nulls the base property, so any notification that arrives afterwards is
            // ignored.
            if (m_baseProperty == null)
            {
                return;
            }

            switch (_propertyname)
            {
                case "value":
                    if (m_baseProperty.varType == eObjectPropertyType.Integer)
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
            // Reads the override's value if one is set, else the base value; text that does not
            // parse as a number is left alone. Example: "3.7" parses to 3.7, which differs from
            // its truncation 3, so the value is rewritten as "3"; "-2.5" becomes "-2" because the
            // long cast truncates toward zero.
            if (double.TryParse(m_actualProperty == null ? m_baseProperty.value : m_actualProperty.value, out double dVal))
            {
                if (dVal != System.Math.Truncate(dVal))
                {
                    if (m_actualProperty == null)
                    {
                        m_baseProperty.value = ((long)dVal).ToString();
                    }
                    else
                    {
                        m_actualProperty.value = ((long)dVal).ToString();
                    }
                }
            }
        }

        public void Override(GMOverriddenProperty _override)
        {
            // Unhooks any earlier override before hooking the new one, so only one override is
            // watched at a time.
            m_actualProperty?.StopWatchingForChange(PropertyChanged);

            m_actualProperty = _override;

            m_actualProperty?.StartWatchingForChange(PropertyChanged);

            List<GUIBase> guiList = new List<GUIBase>();
            // Gathers the gadgets under the root and adds the root itself, so every gadget of the
            // editor is reactivated; Revoke does the inverse.
            m_root.FindGadgets(typeof(GUIBase), guiList, true, true, true);
            guiList.Add(m_root);

            foreach (GUIBase gui in guiList)
            {
                gui.Deactivated = false;
            }
        }

        public void Revoke()
        {
            if (m_actualProperty != null)
            {
                m_actualProperty.StopWatchingForChange(PropertyChanged);
                m_actualProperty = null;
            }

            List<GUIBase> guiList = new List<GUIBase>();
            m_root.FindGadgets(typeof(GUIBase), guiList, true, true, true);
            guiList.Add(m_root);

            foreach (GUIBase gui in guiList)
            {
                gui.Deactivated = true;
            }
        }

        private void UpdateRangeSettings()
        {
            // With no range, the textbox min and max are both set to 0 and the slider is disabled,
            // leaving the textbox as the editor.
            if (!m_baseProperty.rangeEnabled)
            {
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

            // Reals step by 0.1 when dragged or flowed; integers step by 1.
            if (m_baseProperty.varType == eObjectPropertyType.Real)
            {
                m_range.MinDragIncrement = 0.1f;
                m_range.FlowIncrement = 0.1f;
            }
            else
            {
                m_range.MinDragIncrement = 1;
                m_range.FlowIncrement = 1;
            }
            m_textbox.MinValue = m_baseProperty.rangeMin;
            m_textbox.MaxValue = m_baseProperty.rangeMax;
        }
    }
}
