/*
 * Edits one float channel of a sequence parameter as text showing the stored value plus any
 * pending delta, times Multiplier. Typed text is parsed with a culture copy that has no group
 * separator, divided by Multiplier, clamped to the channel's limits when the parameter uses
 * min/max limits, and raised through OnValueChanged. When auto-record is off, the result is also
 * kept in FieldValueDelta as a difference from the stored value. m_ignoreChange is raised around
 * both the parse path and UpdateFieldValue, so text written back is not parsed again, and the
 * format string chosen while typing decides how the value is redrawn.
 */
namespace SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet
{
	using System;
	using System.Globalization;
	using Core.Utils;
	using SolbeTec.Sequences;

	public class SequenceDopeSheetHierarchyItemChannelAudioEffectField : SequenceDopeSheetHierarchyItemChannelTextField
	{
		private const string NUMBER_FORMAT_DEFAULT = "0.##";
		/// <summary>
		/// Used right after a zero is typed behind the separator, so 2.0 redraws as 2.0 instead of
		/// 2 and typing can go on.
		/// </summary>
		private const string NUMBER_FORMAT_TRAILING_ZERO = "0.0#";
		/// <summary>
		/// Rounds to a whole number; the group separator it would insert is emptied in the format
		/// info.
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
		/// FieldValue must hold a boxed float here, and the pending delta is added: stored 1 with
		/// delta 0.25 gives 1.25.
		/// </summary>
		public override object FieldValueFinal { get { return ((float)FieldValue) + FieldValueDeltaAsFloat; } }
		public override object FieldValueDefault
		{
			get
			{
				var def = base.FieldValueDefault;
				// A string default counts as absent and gives 0.
				if (def != null && !(def is string))
				{
					return def;
				}

				return 0.0f;
			}
		}

		public SequenceDopeSheetHierarchyItemChannelAudioEffectField(SequenceParameter _param, int _channelIdx, float _multiplier, int _decimals) : base(_param, _channelIdx)
		{
			m_valueMultiplier = _multiplier;
			m_decimalsDisplayed = _decimals;

			// The culture's format is copied so its group separator can be emptied without
			// changing the culture, letting 1234 print as 1234.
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
				m_numberFormatString = m_decimalsDisplayed == 0 ? NUMBER_FORMAT_INTEGER : NUMBER_FORMAT_DEFAULT;
			}
		}

		protected override void OnFieldValueChange(string _value)
		{
			UpdateTextFieldWidthForString(_value);

			if (m_ignoreChange)
			{
				return;
			}

			if (!ShouldValueTriggerChangeEvent(_value))
			{
				return;
			}

			if (float.TryParse(_value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, m_numberFormatInfo, out var value))
			{
				// With decimals shown, "1.0" switches to the trailing-zero format while "1.25"
				// keeps the default one.
				if (m_decimalsDisplayed != 0 && _value.Trim().EndsWith(m_numberFormatInfo.NumberDecimalSeparator + '0'))
				{
					m_numberFormatString = NUMBER_FORMAT_TRAILING_ZERO;
				}
				else
				{
					m_numberFormatString = m_decimalsDisplayed == 0 ? NUMBER_FORMAT_INTEGER : NUMBER_FORMAT_DEFAULT;
				}

				m_ignoreChange = true;

				// The text shows value times multiplier, so with multiplier 100 a typed 50 becomes
				// 0.5.
				var unmuliplied = value / m_valueMultiplier;
				if (m_parameter.LimitType == SequenceParameter.eValueLimit.LimitMinMax && m_channelIndex < m_parameter.KeyChannels.Length)
				{
					var min = m_parameter.KeyChannels[m_channelIndex].LimitMin;
					var max = m_parameter.KeyChannels[m_channelIndex].LimitMax;
					unmuliplied = MathHelper.Clamp(unmuliplied, min, max);
				}

				if (!AutoRecord)
				{
					// Adding typed minus final to the old delta leaves the delta equal to typed
					// minus stored: stored 1, delta 0.2, typed 1.5 gives a delta of 0.5.
					var delta = unmuliplied - (float)FieldValueFinal;
					FieldValueDelta = FieldValueDeltaAsFloat + delta;
					OnValueDeltaChanged.Throw(FieldValueDelta);
				}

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
			if (cleanedUpInput.EndsWith(m_numberFormatInfo.NumberDecimalSeparator) ||
			    cleanedUpInput.StartsWith(m_numberFormatInfo.NumberDecimalSeparator))
			{
				return false;
			}

			// A bare minus zero parses to zero while the user may still be typing a negative
			// number, so it is left alone.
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

			// Convert.ToSingle also accepts non-float numbers: stored 0.5, delta 0.1 and
			// multiplier 100 show 60.
			float value = (Convert.ToSingle(FieldValue) + FieldValueDeltaAsFloat) * m_valueMultiplier;
			m_textField.Text = value.ToString(m_numberFormatString, m_numberFormatInfo);
			// Moves the caret to the end when the new text is no longer than its position.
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
