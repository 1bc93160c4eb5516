using System;
using System.Globalization;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Styles;
using SolbeTec.Sequences;

namespace SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet
{
    /// <summary>
    /// Hierarchy item channel field type that accepts a numeric value input.
    /// </summary>
    public class SequenceDopeSheetHierarchyItemChannelNumericField : SequenceDopeSheetHierarchyItemChannelTextField
    {
        /// <summary>
        /// Used while a field is not being edited; shows at most two decimals and drops trailing
        /// zeros, so 1.50 displays as "1.5".
        /// </summary>
        private const string NUMBER_FORMAT_DEFAULT = "0.##";
        /// <summary>
        /// Applied only while typing, when the text ends in the decimal separator followed by zero,
        /// so that "1.0" stays on screen and is not redrawn as "1".
        /// </summary>
        private const string NUMBER_FORMAT_TRAILING_ZERO = "0.0#";
        /// <summary>
        /// Used when DecimalsDisplayed is zero; the group separator is cleared in the constructor,
        /// so 1234 shows as "1234".
        /// </summary>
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

        /// <summary>
        /// The stored value plus any unrecorded offset. For example, a stored 2.0 with a delta of
        /// 0.5 gives 2.5.
        /// </summary>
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

        public SequenceDopeSheetHierarchyItemChannelNumericField(SequenceParameter _param, int _channelIdx, float _multiplier, int _decimals)
            : base(_param, _channelIdx)
        {
            m_valueMultiplier = _multiplier;
            m_decimalsDisplayed = _decimals;
            // The format is cloned because the culture's own NumberFormatInfo may be read-only,
            // and this field must change it.
            m_numberFormatInfo = (NumberFormatInfo)CultureInfo.CurrentCulture.NumberFormat.Clone();
            m_numberFormatInfo.NumberGroupSeparator = string.Empty; // Disable grouping that uses the '.' character.
            m_numberFormatString = NUMBER_FORMAT_DEFAULT;
        }

        protected override void InitField()
        {
            base.InitField();

            // This handler runs alongside the base focus handler. It restores the display format
            // before the base class redraws the text.
            m_textField.OnFocus.DoEveryTime(OnFieldFocusChange);
        }

        private void OnFieldFocusChange(bool _focus)
        {
            // Clear the trailing zero format when the field loses the focus.
            if (!_focus)
                m_numberFormatString = m_decimalsDisplayed == 0 ? NUMBER_FORMAT_INTEGER : NUMBER_FORMAT_DEFAULT;
        }

        /// <summary>
        /// Parses typed text and converts it to the stored scale by dividing by Multiplier. It then
        /// clamps the value to the channel limits and reports it as a new value, or as a delta when
        /// AutoRecord is off.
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

                // Set before any event is raised, so that the UpdateFieldValue it triggers does
                // not overwrite the text the user is still typing.
                m_ignoreChange = true;
                // The display value is the stored value times Multiplier. With a multiplier of
                // 100, typing "50" stores 0.5. A multiplier of zero makes this division infinite
                // or NaN.
                float newValueScaled = newVal / m_valueMultiplier;

                // Check if there are value limits for this channel and clamp the value if so.
                if (m_parameter != null && m_parameter.LimitType == SequenceParameter.eValueLimit.LimitMinMax && m_channelIndex < m_parameter.KeyChannels.Length)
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
                    // The delta event is raised before OnValueChanged, so listeners see the
                    // updated offset first.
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

            // Both the leading and trailing checks use the culture's separator. The "-0" checks
            // below use a literal '.', so they only match cultures whose separator is '.'.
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
            // The delta is added before scaling, so the text shows (stored + delta) × Multiplier.
            float newValue = (Convert.ToSingle(FieldValue) + FieldValueDeltaAsFloat) * m_valueMultiplier;
            m_textField.Text = newValue.ToString(m_numberFormatString, m_numberFormatInfo);
            // The caret is moved to the end only if it was already at or past the end, so that
            // mid-text edits keep their position.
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
            // Only a non-zero delta counts as a modification. A delta of exactly 0 is treated as
            // unmodified.
            return m_fieldValueDelta != null && (float)m_fieldValueDelta != 0.0f;
        }
    }
}
