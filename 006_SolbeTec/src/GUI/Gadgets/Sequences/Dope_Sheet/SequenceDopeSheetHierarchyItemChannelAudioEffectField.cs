using System;
using System.Globalization;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Styles;
using SolbeTec.Sequences;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet;

namespace SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet
{
    /// <summary>
    /// Hierarchy item channel field type that accepts a numeric value input.
    /// </summary>
    public class SequenceDopeSheetHierarchyItemChannelAudioEffectField : SequenceDopeSheetHierarchyItemChannelTextField
    {
        /// <summary>
        /// These are the same display formats as the numeric field. "0.##" drops trailing zeros, so
        /// 1.50 shows as "1.5".
        /// </summary>
        private const string NUMBER_FORMAT_DEFAULT = "0.##";
        /// <summary>
        /// This format is applied while typing so that "1.0" is not redrawn as "1".
        /// </summary>
        private const string NUMBER_FORMAT_TRAILING_ZERO = "0.0#";
        private const string NUMBER_FORMAT_INTEGER = "N0";

        private float m_valueMultiplier;
        private int m_decimalsDisplayed;
        private NumberFormatInfo m_numberFormatInfo;
        private string m_numberFormatString;

        #region PROPERTIES

        /// <summary>
        /// Multiplier value applied to the field value.
        /// </summary>
        public float Multiplier
        {
            get { return m_valueMultiplier; }
            set
            {
                if (m_valueMultiplier == value)
                    return;

                m_valueMultiplier = value;
                UpdateFieldValue();
            }
        }

        /// <summary>
        /// The number of decimals displayed.
        /// </summary>
        public int DecimalsDisplayed
        {
            get { return m_decimalsDisplayed; }
            set
            {
                if (m_decimalsDisplayed == value)
                    return;

                m_decimalsDisplayed = value;
                UpdateFieldValue();
            }
        }

        /// <summary>
        /// Delta offset value of the field as a float.
        /// </summary>
        public float FieldValueDeltaAsFloat => (float)(FieldValueDelta ?? 0.0f);

        public override object FieldValueFinal => (float)FieldValue + FieldValueDeltaAsFloat;

        public override object FieldValueDefault
        {
            get
            {
                object ret = base.FieldValueDefault;
                if (ret == null || ret is string)
                    return 0.0f; // Don't allow string defaults for numeric fields.

                return ret;
            }
        }

        #endregion

        public SequenceDopeSheetHierarchyItemChannelAudioEffectField(SequenceParameter _param, int _channelIdx, float _multiplier, int _decimals)
            : base(_param, _channelIdx)
        {
            m_valueMultiplier = _multiplier;
            m_decimalsDisplayed = _decimals;
            // The format is cloned because the culture's NumberFormatInfo may be read-only.
            m_numberFormatInfo = (NumberFormatInfo)CultureInfo.CurrentCulture.NumberFormat.Clone();
            m_numberFormatInfo.NumberGroupSeparator = string.Empty; // Disable grouping that uses the '.' character.
            m_numberFormatString = NUMBER_FORMAT_DEFAULT;
        }

        protected override void InitField()
        {
            base.InitField();

            // This runs alongside the base focus handler and restores the display format when
            // focus is lost.
            m_textField.OnFocus.DoEveryTime(OnFieldFocusChange);
        }

        private void OnFieldFocusChange(bool _focus)
        {
            // Clear the trailing zero format when the field loses the focus.
            if (!_focus)
                m_numberFormatString = m_decimalsDisplayed == 0 ? NUMBER_FORMAT_INTEGER : NUMBER_FORMAT_DEFAULT;
        }

        /// <summary>
        /// Parses typed text, divides it by Multiplier and clamps it to the channel limits. It then
        /// raises a delta event when AutoRecord is off, and always raises OnValueChanged.
        /// </summary>
        protected override void OnFieldValueChange(string _value)
        {
            UpdateTextFieldWidthForString(_value);

            if (m_ignoreChange)
                return;

            if (!ShouldValueTriggerChangeEvent(_value))
                return; // Value change should not be recorded.

            // Convert from string to number to update the field.
            if (Single.TryParse(_value, NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign, m_numberFormatInfo, out float newVal))
            {
                if (m_decimalsDisplayed != 0)
                {
                    // If the value ends with a trailing zero after the decimal we need to apply a special number format at layout time.
                    // If we don't apply the number format the zero would get stripped immediately after a new character is typed.
                    if (_value.Trim().EndsWith($"{m_numberFormatInfo.NumberDecimalSeparator}0"))
                        m_numberFormatString = NUMBER_FORMAT_TRAILING_ZERO;
                    else
                        m_numberFormatString = NUMBER_FORMAT_DEFAULT;
                }
                else
                    m_numberFormatString = NUMBER_FORMAT_INTEGER;

                // Set before any event is raised, so the redraw this triggers does not overwrite
                // the text being typed.
                m_ignoreChange = true;
                // With a multiplier of 100, typing "50" stores 0.5. A zero multiplier gives
                // infinity or NaN.
                float newValueScaled = newVal / m_valueMultiplier;

                // Check if there are value limits for this channel and clamp the value if so.
                if (m_parameter.LimitType == SequenceParameter.eValueLimit.LimitMinMax && m_channelIndex < m_parameter.KeyChannels.Length)
                {
                    // Read from raw channel data rather than f_LimitMin/f_LimitMax fields to avoid tolerance and edge cases.
                    float limitMin = m_parameter.KeyChannels[m_channelIndex].LimitMin;
                    float limitMax = m_parameter.KeyChannels[m_channelIndex].LimitMax;

                    newValueScaled = MathHelper.Clamp(newValueScaled, limitMin, limitMax);
                }

                if (!AutoRecord)
                {
                    // Calculate the delta needed to get the new unrecorded value.
                    float delta = newValueScaled - (float)FieldValueFinal;
                    FieldValueDelta = FieldValueDeltaAsFloat + delta;
                    // The delta event is raised before OnValueChanged.
                    OnValueDeltaChanged.Throw(FieldValueDelta);
                }

                OnValueChanged.Throw(newValueScaled);
                m_ignoreChange = false;
            }
        }

        /// <summary>
        /// Check if the given value should trigger a change event.
        /// Invalid values or values that have special meaning while typing shouldn't be recorded as a change.
        /// </summary>
        private bool ShouldValueTriggerChangeEvent(string _value)
        {
            if (string.IsNullOrWhiteSpace(_value))
                return false;

            string trimmedValue = _value.Trim();

            // The separator checks use the culture's separator, while the "-0" checks below use a
            // literal '.'.
            if (trimmedValue.EndsWith(m_numberFormatInfo.NumberDecimalSeparator) || trimmedValue.StartsWith(m_numberFormatInfo.NumberDecimalSeparator))
                return false; // Should ignore change while the user is typing decimal places eg. "0." "." ".0"

            if (trimmedValue == "-0" || trimmedValue == "-0." || trimmedValue == "-0.0")
                return false; // Should ignore change while the user is typing the negative sign to prevent stripping the negative when they type the '.'.

            return true;
        }

        protected override void UpdateFieldValue()
        {
            if (m_ignoreChange)
                return;

            m_ignoreChange = true;
            // The text shows (stored + delta) × Multiplier.
            float newValue = (Convert.ToSingle(FieldValue) + FieldValueDeltaAsFloat) * m_valueMultiplier;
            m_textField.Text = newValue.ToString(m_numberFormatString, m_numberFormatInfo);
            // The caret is moved to the end only if it was already at or past the end.
            if (m_textField.CaretPos.x >= m_textField.Text.Length)
                m_textField.SetTextCursorToEnd();

            m_ignoreChange = false;
        }

        public override void UpdateLayout()
        {
            UpdateTextFieldWidthForString(m_textField.Text);
        }

        public override bool HasModifications()
        {
            // A delta of exactly 0 counts as unmodified.
            return m_fieldValueDelta != null && (float)m_fieldValueDelta != 0.0f;
        }
    }
}
