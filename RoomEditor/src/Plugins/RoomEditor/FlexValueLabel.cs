/*
 * Shows a FlexValue as a read-only inspector caption: a point value becomes "<value>px", a percent
 * value becomes "<value>%", Auto becomes "Auto", and any other unit or a missing value becomes
 * "-". Updates from the bound inspectable are always allowed. A change is detected by comparing
 * the incoming value with the stored m_value through Equals.
 */
using System;
using SolbeTec.Resources;
using SolbeTec.Utils;

namespace SolbeTec.Plugins.RoomEditor 
{
    class FlexValueLabel : SolbeTec.GUI.Gadgets.InspectorLabel
    {
        /// <summary>
        /// The last value shown. SetFromInspectableProperty replaces it, and
        /// InspectableDiffersFromCurrent compares against it.
        /// </summary>
        FlexValue m_value;

        protected override void SetFromInspectableProperty(object _value)
        {
            // A non-FlexValue argument leaves m_value null, which is shown as "-".
            m_value = _value as FlexValue;
            string caption = "";

            if (m_value == null)
            {
                Caption = "-";
                return;
            }

            // For example, unit Point with value 12 gives "12px", and unit Percent with value 50
            // gives "50%".
            switch (m_value.unit)
            {
                case eYGUnit.Point:
                    caption = string.Format("{0}px", m_value.value.ToString());
                    break;
                case eYGUnit.Percent:
                    caption = string.Format("{0}%", m_value.value.ToString());
                    break;

                case eYGUnit.Auto:
                    caption = "Auto";
                    break;
                default:
                    caption = "-";
                    break;
            }

            Caption = caption;
        }

        protected override bool ShouldUpdateFromBoundInspectable()
        {
            return true;
        }

        protected override bool InspectableDiffersFromCurrent(object _value)
        {
            FlexValue value = _value as FlexValue;

            // With no current value, any FlexValue inspectable counts as a difference.
            if (m_value == null)
                return value != null;

            return !m_value.Equals(value);
        }
    }
}
