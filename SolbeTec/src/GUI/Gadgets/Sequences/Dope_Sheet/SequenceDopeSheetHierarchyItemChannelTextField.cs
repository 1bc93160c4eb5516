/*
 * Shows a channel value as text in a text box that resizes to fit its content. Typed text is
 * raised raw through OnValueChanged, gaining and losing focus raise the begin and finish editing
 * events, and losing focus redraws the stored value. m_ignoreChange keeps text written by
 * UpdateFieldValue from being reported as an edit.
 */
namespace SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet
{
	using SolbeTec.Sequences;

	public class SequenceDopeSheetHierarchyItemChannelTextField : SequenceDopeSheetHierarchyItemChannelField
	{
		protected TextBox m_textField;

		public override GUIBase Field { get { return m_textField; } }
		public override object FieldValueDefault
		{
			get
			{
				var def = base.FieldValueDefault;
				if (def != null)
				{
					return def;
				}

				return string.Empty;
			}
		}

		public SequenceDopeSheetHierarchyItemChannelTextField(SequenceParameter _param, int _channelIdx) : base(_param, _channelIdx)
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

		// Virtual so that numeric types can have different string conversions.
		protected virtual void OnFieldValueChange(string _value)
		{
			// The width follows every text change, including text written by the code itself.
			UpdateTextFieldWidthForString(_value);

			if (m_ignoreChange)
			{
				return;
			}

			OnValueChanged.Throw(_value);
		}

		private void OnTextFieldFocusChange(bool _focus)
		{
			if (_focus)
			{
				OnBeganEditing.Throw();
			}
			else
			{
				OnFinishedEditing.Throw();
				// Redraws from the stored value once editing ends, replacing whatever was typed.
				UpdateFieldValue();
			}
		}

		protected override void UpdateFieldValue()
		{
			m_ignoreChange = true;

			// The pending delta is not shown in this plain text form.
			m_textField.Text = m_fieldValue != null ? m_fieldValue.ToString() : string.Empty;

			m_ignoreChange = false;
		}

		protected void UpdateTextFieldWidthForString(string _value)
		{
			if (m_textField == null)
			{
				return;
			}

			float textWidth;
			m_textField.StyleConfig.Font.MeasureString(_value, out textWidth, out _);

			const float MARKER_PADDING = 1.0f;
			if (m_textField.Clip != null)
			{
				// Adds the values of Clip entries 0 and 2, each computed by
				// GUILayout.CalculateValue, to the measured text width.
				textWidth += GUILayout.CalculateValue(m_textField.Clip[0], 0.0f, 0.0f, 1.0f) * MARKER_PADDING;
				textWidth += GUILayout.CalculateValue(m_textField.Clip[2], 0.0f, 0.0f, 1.0f) * MARKER_PADDING;
			}

			GUIMeasurement guiTextWidth = new GUIAlignmentInput(textWidth, eGUIAlignmentMode.Pixel);
			// Skips the layout event when both widths already match.
			if (m_textField.Width == guiTextWidth && Width == guiTextWidth)
			{
				return;
			}

			m_textField.Width = guiTextWidth;
			Width = guiTextWidth;

			OnFieldLayoutChanged.Throw();
		}

		public override void UpdateLayout()
		{
			UpdateTextFieldWidthForString(m_textField.Text);
		}

		public override bool HasModifications()
		{
			// Compared as strings, so a delta equal to the stored text counts as unmodified.
			return m_fieldValueDelta != null && (string)m_fieldValueDelta != (string)m_fieldValue;
		}

		protected override void OnDeactivated(bool _deactivated)
		{
			base.OnDeactivated(_deactivated);

			if (m_textField != null)
			{
				m_textField.Deactivated = _deactivated;
				// Read-only while deactivated; the width is remeasured for the deactivated style.
				m_textField.ReadOnly = _deactivated;

				UpdateTextFieldWidthForString(m_textField.Text);
			}
		}
	}
}
