/*
 * Edits a numeric argument whose value is kept as a string of code, not as a number. Every value
 * is checked by a GMLParserConstraint, and an optional NumericRangeConstraint is added or removed
 * through the Range property. Text typed in the inner text box goes into InputValue. Changed
 * values are written back into the box, and declined ones are redisplayed in red. Each write is
 * wrapped in m_ignoreTextBox so the box's change handler does not send it back. Range bounds are
 * saved with the invariant culture.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Xml;

using SolbeTec.Core.Utils;
using SolbeTec.DnD.Constraints;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using FendaRen;

namespace SolbeTec.DnD.Arguments
{
	public sealed class DnDNumericInput : DnDGadget<string>
	{
		#region Fields

		/// <summary>
		/// Null while Range is off; MinValue and MaxValue reach it only while it exists.
		/// </summary>
		NumericRangeConstraint m_rangeConstraint;
		readonly NumericTextBox m_textBox;

		bool m_ignoreTextBox;

		readonly Colour m_errorColour = Colour.Red;
		readonly Colour m_defaultColour = Colour.White;

		#endregion // Fields

		#region CSS Properties

		[CSS("is_ranged", "Whether this input is clamped to a specific range.", eCSSMode.Style)]
		public bool Range
		{
			get
			{
				return m_rangeConstraint != null;
			}
			set
			{
				// Turning Range on creates a new constraint unless one is already registered, so
				// range_min and range_max must be applied after is_ranged, and switching Range off
				// and on discards bounds set earlier.
				if (value)
				{
					if (m_rangeConstraint == null || !InputConstraints.Contains(m_rangeConstraint))
						InputConstraints.Add(m_rangeConstraint = new NumericRangeConstraint());
				}
				else
				{
					if (m_rangeConstraint != null && InputConstraints.Contains(m_rangeConstraint))
					{
						InputConstraints.Remove(m_rangeConstraint);
						m_rangeConstraint = null;
					}
				}
			}
		}

		[CSS("range_min", "Minimim range value.", eCSSMode.Style)]
		public float MinValue
		{
			// Both bounds read as 0 while no range constraint exists.
			get { return Range && m_rangeConstraint != null ? m_rangeConstraint.MinValue : 0f; }
			set
			{
				if (Range && m_rangeConstraint != null) m_rangeConstraint.MinValue = value;
			}
		}

		[CSS("range_max", "Maximum range value.", eCSSMode.Style)]
		public float MaxValue
		{
			get
			{
				if (Range && m_rangeConstraint != null) return m_rangeConstraint.MaxValue;
				return 0f;
			}
			set
			{
				if (Range && m_rangeConstraint != null) m_rangeConstraint.MaxValue = value;
			}
		}

		#endregion // CSS Properties

		#region Constructor

		public DnDNumericInput()
		{
			m_textBox = ApplyLayout("DnD_NumericInput")[0] as NumericTextBox;

			if (m_textBox != null)
			{
				// Listens on the inner text box and takes the event's text argument directly as
				// the new value.
				m_textBox.TextBox.OnTextChanged.DoEveryTime(_value =>
				{
					if (m_ignoreTextBox) return;
					InputValue = _value;
				});

				// Keeps the styled content colour so acceptance can restore it.
				m_defaultColour = m_textBox.TextBox.ContentColour;
				AcceptSize(m_textBox);

				m_textBox.TextBox.OnFocus.DoEveryTime(isFocussed =>
				{
					m_textBox.TextBox.EnableCodeCompletion(isFocussed, "gml");
				});
			}

			OnInputValueChanged.DoEveryTime(InputValueChanged);
			OnInputValueDeclined.DoEveryTime(InputValueDeclined);
			OnInputValueAccepted.DoEveryTime(InputValueAccepted);

			// The parser check stays in place whatever Range is set to.
			InputConstraints.Add(new GMLParserConstraint());
		}

		#endregion // Constructor

		protected override void DeactivatedChanged(bool _deactivated)
		{
			if (m_textBox != null) m_textBox.Deactivated = _deactivated;
		}

		#region Event Handling

		void InputValueAccepted(string _acceptedvalue)
		{
			if (m_textBox == null) return;
			m_textBox.TextBox.ContentColour = m_defaultColour;
		}

		void InputValueDeclined(string _declinedvalue)
		{
			// Returns at once while a write into the box is already under way, so a decline raised
			// during it does not start a nested write; otherwise the rejected text stays shown in
			// red.
			if (m_ignoreTextBox) return;
			m_textBox.TextBox.ContentColour = m_errorColour;
			// Orriginal input was invalid, don't allow the input to change when setting the text box so we get a nice red invalid input message
			m_ignoreTextBox = true;
			m_textBox.Text = _declinedvalue;
			m_ignoreTextBox = false;
		}

		void InputValueChanged(string _oldvalue, string _newvalue)
		{
			// Valid input, set the text box without retriggering the input event so that we get properly formatted code for the text box
			m_ignoreTextBox = true;
			// Unlike the multi-line input, this writes even when the box already holds the same
			// text.
			if (m_textBox != null) m_textBox.Text = _newvalue;
			m_ignoreTextBox = false;
		}

		#endregion

		public override List<PropertyInfo> GetEditableProperties()
		{
			var properties = base.GetEditableProperties();
			var t = GetType();
			properties.AddRange(new List<PropertyInfo> { t.GetProperty("Range"),
			                                             t.GetProperty("MinValue"),
			                                             t.GetProperty("MaxValue") });
			return properties;
		}

		#region Overrides of DnDGadget

		public override string Name => "DnD_NumericInput";

		public override string Organization => "EvdaRen Games";

		public override string LocalisedGadgetName => "GMLVisual_Gadget_NumericInput";

		#region Load/Save

		public override string GetCodeString()
		{
			return InputValue;
		}

		public override void LoadFromCodeString(string _codeString)
		{
			// Null or empty code strings are replaced by DefaultValue.
			InputValue = !string.IsNullOrEmpty(_codeString) ? _codeString : DefaultValue;
		}

		public override string SaveSupplementaryInfo()
		{
			return null;
		}

		public override void LoadSupplementaryInfo(string _info)
		{
		}

		public override void Load(XmlElement _node)
		{
			base.Load(_node);
			InputValue = DefaultValue;
		}

		public override XmlElement Save(XmlElement _parentNode, XmlDocument _document)
		{
			var result = base.Save(_parentNode, _document);
			result.SetAttribute("default_value", DefaultValue);
			result.SetAttribute("is_ranged", Range.ToString());
			// InvariantCulture keeps the decimal point fixed, so 0.5 is saved as "0.5" whatever
			// the system locale.
			result.SetAttribute("range_min", MinValue.ToString(CultureInfo.InvariantCulture));
			result.SetAttribute("range_max", MaxValue.ToString(CultureInfo.InvariantCulture));
			return result;
		}

		#endregion // Load/Save

		#region Lengthy Input Ops

		public override bool IsLengthyInputOperation => false;

        #endregion // Lengthy Input Ops

        #endregion // Overrides of DnDGadget

        public override DocumentView GetDocumentView()
		{
			return m_textBox.TextBox.m_docView;
		}
	}
}
