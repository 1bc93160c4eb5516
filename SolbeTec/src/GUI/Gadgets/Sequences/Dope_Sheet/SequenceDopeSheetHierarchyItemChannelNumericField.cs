/*
 * Edits one float channel as text showing the stored value plus the delta, times Multiplier. Typed
 * text is parsed with a culture copy that lacks a group separator, divided by Multiplier, clamped
 * to the channel's limits when a parameter with min/max limits is present, and raised through
 * OnValueChanged. Without auto-record, the result is also stored as a delta from the stored value.
 * The format string picked while typing, and reset on focus loss, controls how the value is
 * redrawn.
 */
namespace SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet
{
	using System;
	using System.Globalization;
	using Core.Utils;
	using SolbeTec.Sequences;

	// Used as a container for things like position, rotation, scale.
	public class SequenceDopeSheetHierarchyItemChannelNumericField : SequenceDopeSheetHierarchyItemChannelTextField
	{
		private const string NUMBER_FORMAT_DEFAULT = "0.##";
		/// <summary>
		/// Keeps one decimal, so a typed trailing zero such as 3.0 survives the redraw.
		/// </summary>
		private const string NUMBER_FORMAT_TRAILING_ZERO = "0.0#";
		/// <summary>
		/// Whole numbers only, used when DecimalsDisplayed is 0.
		/// </summary>
		private const string NUMBER_FORMAT_INTEGER = "N0";

		private float m_valueMultiplier;
		private int m_decimalsDisplayed;
		private NumberFormatInfo m_numberFormatInfo;
		private string m_numberFormatString;

		public float Multiplier
		{
			get { return m_valueMultiplier; }
			set
			{
				if (m_valueMultiplier == value)
				{
					return;
				}

				m_valueMultiplier = value;
				UpdateFieldValue();
			}
		}

		public int DecimalsDisplayed
		{
			get { return m_decimalsDisplayed; }
			set
			{
				if (m_decimalsDisplayed == value)
				{
					return;
				}

				m_decimalsDisplayed = value;
				UpdateFieldValue();
			}
		}

		public float FieldValueDeltaAsFloat
		{
			get { return (float)(FieldValueDelta ?? 0.0f); }
		}
		/// <summary>
		/// The cast needs a boxed float in FieldValue: stored 2 with delta -0.5 gives 1.5.
		/// </summary>
		public override object FieldValueFinal { get { return ((float)FieldValue) + FieldValueDeltaAsFloat; } }
		public override object FieldValueDefault
		{
			get
			{
				var def = base.FieldValueDefault;
				// String defaults are replaced by 0.
				if (def != null && !(def is string))
				{
					return def;
				}

				return 0.0f;
			}
		}

		public SequenceDopeSheetHierarchyItemChannelNumericField(SequenceParameter _param, int _channelIdx, float _multiplier, int _decimals) : base(_param, _channelIdx)
		{
			m_valueMultiplier = _multiplier;
			m_decimalsDisplayed = _decimals;

			// A writable copy whose empty group separator keeps 12345 from printing with
			// separators under N0.
			m_numberFormatInfo = (NumberFormatInfo)CultureInfo.CurrentCulture.NumberFormat.Clone();
			m_numberFormatInfo.NumberGroupSeparator = string.Empty;
			m_numberFormatString = NUMBER_FORMAT_DEFAULT;
		}

		protected override void InitField()
		{
			base.InitField();

			m_textField.OnFocus.DoEveryTime(OnFieldFocusChange);
		}

		private void OnFieldFocusChange(bool _focus)
		{
			if (!_focus)
			{
				// Leaving the field drops the trailing-zero format chosen while typing.
				m_numberFormatString = m_decimalsDisplayed == 0 ? NUMBER_FORMAT_INTEGER : NUMBER_FORMAT_DEFAULT;
			}
		}

		protected override void OnFieldValueChange(string _value)
		{
			// Resizes even for text written by UpdateFieldValue.
			UpdateTextFieldWidthForString(_value);

			if (m_ignoreChange)
			{
				return;
			}

			if (!ShouldValueTriggerChangeEvent(_value))
			{
				return;
			}

			// Only a sign and a decimal point are accepted, so an exponent or a group separator
			// makes the parse fail and the text is ignored.
			if (float.TryParse(_value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, m_numberFormatInfo, out var value))
			{
				if (m_decimalsDisplayed != 0 && _value.Trim().EndsWith(m_numberFormatInfo.NumberDecimalSeparator + '0'))
				{
					m_numberFormatString = NUMBER_FORMAT_TRAILING_ZERO;
				}
				else
				{
					m_numberFormatString = m_decimalsDisplayed == 0 ? NUMBER_FORMAT_INTEGER : NUMBER_FORMAT_DEFAULT;
				}

				m_ignoreChange = true;

				// Multiplier 10 turns a typed 25 into 2.5; without a parameter no clamping
				// happens.
				var unmuliplied = value / m_valueMultiplier;
				if (m_parameter != null && m_parameter.LimitType == SequenceParameter.eValueLimit.LimitMinMax && m_channelIndex < m_parameter.KeyChannels.Length)
				{
					var min = m_parameter.KeyChannels[m_channelIndex].LimitMin;
					var max = m_parameter.KeyChannels[m_channelIndex].LimitMax;
					unmuliplied = MathHelper.Clamp(unmuliplied, min, max);
				}

				if (!AutoRecord)
				{
					// The new delta is the old delta plus typed minus final, which equals typed
					// minus stored: stored 4 and typed 5 give a delta of 1, whatever the previous
					// delta was.
					float delta = unmuliplied - (float)FieldValueFinal;
					FieldValueDelta = FieldValueDeltaAsFloat + delta;
					OnValueDeltaChanged.Throw(FieldValueDelta);
				}

				// Listeners receive the unscaled value even under auto-record, when no delta is
				// kept.
				OnValueChanged.Throw(unmuliplied);
				m_ignoreChange = false;
			}
		}

		private bool ShouldValueTriggerChangeEvent(string _value)
		{
			// Don't change outputs if there's no need
			if (string.IsNullOrWhiteSpace(_value))
			{
				// Trying to delete all text
				return false;
			}

			var cleanedUpInput = _value.Trim();
			// Text that starts or ends with the separator is still being typed and is left alone.
			if (cleanedUpInput.EndsWith(m_numberFormatInfo.NumberDecimalSeparator) ||
			    cleanedUpInput.StartsWith(m_numberFormatInfo.NumberDecimalSeparator))
			{
				return false;
			}

			if (cleanedUpInput == "-0" || cleanedUpInput == "-0." || cleanedUpInput == "-0.0")
			{
				// We hit zero, don't do anything
				return false;
			}

			return true;
		}

		protected override void UpdateFieldValue()
		{
			if (m_ignoreChange)
			{
				return;
			}

			m_ignoreChange = true;

			float value = (Convert.ToSingle(FieldValue) + FieldValueDeltaAsFloat) * m_valueMultiplier;
			// Stored 0.25, no delta, multiplier 4 and format 0.## redraw as 1.
			m_textField.Text = value.ToString(m_numberFormatString, m_numberFormatInfo);
			if (m_textField.CaretPos.x >= m_textField.Text.Length)
			{
				m_textField.SetTextCursorToEnd();
			}

			m_ignoreChange = false;
		}

		public override void UpdateLayout()
		{
			UpdateTextFieldWidthForString(m_textField.Text);
		}

		public override bool HasModifications()
		{
			// A zero delta counts as unmodified.
			return m_fieldValueDelta != null && !((float)m_fieldValueDelta).Equals(0.0f);
		}
	}
}
