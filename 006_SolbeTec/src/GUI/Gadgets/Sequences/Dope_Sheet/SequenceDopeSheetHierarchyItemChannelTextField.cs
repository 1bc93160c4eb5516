/*
 * Base text-input channel field. InitField creates the TextBox and routes its text and focus
 * events here. Each text change resizes the field to fit the string before it is reported. Losing
 * focus calls UpdateFieldValue to rewrite the text from the stored value, which the numeric
 * subclass overrides to reformat with its multiplier. m_ignoreChange marks programmatic text
 * writes so they are not raised as value changes.
 */
using SolbeTec.GUI;
using SolbeTec.GUI.Styles;
using SolbeTec.Sequences;

namespace SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet
{
    /// <summary>
    /// Base class for sequencer hierarchy channel fields that involve some text input.
    /// </summary>
    public class SequenceDopeSheetHierarchyItemChannelTextField : SequenceDopeSheetHierarchyItemChannelField
    {
        protected TextBox m_textField;

        public override GUIBase Field => m_textField;

        /// <summary>
        /// Falls back to an empty string when the base gives no default.
        /// </summary>
        public override object FieldValueDefault
        {
            get
            {
                object ret = base.FieldValueDefault;
                if (ret != null)
                    return ret;

                return string.Empty;
            }
        }

        public SequenceDopeSheetHierarchyItemChannelTextField(SequenceParameter _param, int _channelIdx)
            : base(_param, _channelIdx)
        {
        }

        protected override void InitField()
        {
            base.InitField();

            m_textField = new TextBox();
            m_textField.OnTextChanged.DoEveryTime(OnFieldValueChange);
            m_textField.OnFocus.DoEveryTime(OnTextFieldFocusChange);

            if (!string.IsNullOrEmpty(FieldStyle))
            {
                m_textField.StyleName = m_textField.ReactivatedStyle = FieldStyle;
                m_textField.DeactivatedStyle = FieldStyle + "_deactivated";
            }

            AddChildGadget(m_textField);
        }

        /// <summary>
        /// The width is updated before the ignore check, so text written by UpdateFieldValue still
        /// resizes the field.
        /// </summary>
        protected virtual void OnFieldValueChange(string _value)
        {
            UpdateTextFieldWidthForString(_value);

            if (m_ignoreChange)
                return;

            OnValueChanged.Throw(_value);
        }

        /// <summary>
        /// Focus brackets an edit. On losing focus, the field also rewrites its text from the
        /// stored value, so anything typed but not stored is replaced.
        /// </summary>
        private void OnTextFieldFocusChange(bool _focus)
        {
            if (_focus)
                OnBeganEditing.Throw();
            else
            {
                OnFinishedEditing.Throw();
                UpdateFieldValue();
            }
        }

        /// <summary>
        /// Shows the stored value only, not any delta, and shows null as empty text.
        /// </summary>
        protected override void UpdateFieldValue()
        {
            m_ignoreChange = true;
            m_textField.Text = m_fieldValue != null ? m_fieldValue.ToString() : string.Empty;
            m_ignoreChange = false;
        }

        /// <summary>
        /// While the hierarchy channel item is active, grow or contract field width according to the string size.
        /// </summary>
        protected void UpdateTextFieldWidthForString(string _value)
        {
            // The width is the measured string plus the left and right clip insets converted to
            // screen units. For example, text 40 wide with clips of 2 and 3 gives 45.
            if (m_textField == null)
                return;

            m_textField.StyleConfig.DpiFont.MeasureString(_value, out float fontWidth, out float fontHeight);
            float dpiScale = 1.0f;

            if (m_textField.Clip != null)
                fontWidth += (GUILayout.CalculateValue(DPIPixelToScreenConversion, m_textField.Clip[GUIStyle.ClipIndex.ClipLeft], 0, 0, 1.0f) + GUILayout.CalculateValue(DPIPixelToScreenConversion, m_textField.Clip[GUIStyle.ClipIndex.ClipRight], 0, 0, 1.0f)) * dpiScale;

            GUIMeasurement fieldWidth = new GUIMeasurement(fontWidth, eGUIMeasurementMode.ABSOLUTE);

            // Don't notify change if the existing width is unchanged.
            if (m_textField.Width == fieldWidth && Width == fieldWidth)
                return;

            m_textField.Width = fieldWidth;
            Width = fieldWidth;

            OnFieldLayoutChanged.Throw();
        }

        #region IGUIElement Overrides

        public override void UpdateLayout()
        {
            UpdateTextFieldWidthForString(m_textField.Text);
        }

        #endregion

        /// <summary>
        /// A change counts only when a delta exists and differs from the stored value as a string.
        /// </summary>
        public override bool HasModifications()
        {
            return m_fieldValueDelta != null && (string)m_fieldValueDelta != (string)m_fieldValue;
        }

        #region GUI Callbacks

        /// <summary>
        /// The null check covers calls made before InitField has created the text box.
        /// </summary>
        protected override void OnDeactivated(bool _deactivated)
        {
            base.OnDeactivated(_deactivated);
            if (m_textField != null)
            {
                m_textField.Deactivated = _deactivated;
                m_textField.ReadOnly = _deactivated;

                // Changing styles may change the dimensions of the control.
                UpdateTextFieldWidthForString(m_textField.Text);
            }
        }

        #endregion
    }
}
