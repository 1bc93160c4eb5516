/*
 * Edits a free-text string argument in a multi-line text box, with an optional length limit and an
 * optional pattern. Each of these is enforced by a constraint object that is added to or removed
 * from InputConstraints as the style properties change. Text typed into the box goes into
 * InputValue. When the value changes from elsewhere it is written back into the box with
 * m_ignoreTextBox set, so the box's change handler does not echo it. Acceptance and decline
 * recolour the box only while at least one of the two constraints exists.
 */
using System.Collections.Generic;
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
	public sealed class DnDMultiLineTextInput : DnDGadget<string>
	{
		#region Fields

		/// <summary>
		/// Both constraints are null while their feature is off; HasMaximumLength and the colour
		/// handlers test whether they are present.
		/// </summary>
		TextLengthConstraint m_lengthConstraint;
		TextPatternConstraint m_patternConstraint;

		readonly MultiLineTextBox m_textBox;

		bool m_ignoreTextBox;

		/// <summary>
		/// Kept apart from the constraint because the constraint is removed for an empty pattern,
		/// while Pattern still returns the value that was set.
		/// </summary>
		string m_pattern;

		readonly Colour m_errorColour = Colour.Red;
		readonly Colour m_defaultColour = Colour.White;

		#endregion // Fields

		#region CSS Properties

		[CSS("max_lines", "Maximum line count.", eCSSMode.Style)]
		public int MaxLines
		{
			// Without a length constraint MaxLines reads as 1 and writes are ignored, so
			// has_max_length must be turned on before max_lines or max_length are applied.
			get { return HasMaximumLength && m_lengthConstraint != null ? m_lengthConstraint.MaxLines : 1; }
			set
			{
				if (HasMaximumLength && m_lengthConstraint != null) m_lengthConstraint.MaxLines = value;
			}
		}

		[CSS("has_max_length", "Whether this input has a maximum length.", eCSSMode.Style)]
		public bool HasMaximumLength
		{
			get { return m_lengthConstraint != null; }
			set
			{
				if (value)
				{
					// Turning the limit on creates a new TextLengthConstraint unless one is
					// already registered, so turning it off and on again discards the earlier
					// MaxLength and MaxLines.
					if (m_lengthConstraint == null || !InputConstraints.Contains(m_lengthConstraint))
						InputConstraints.Add(m_lengthConstraint = new TextLengthConstraint());
				}
				else
				{
					if (m_lengthConstraint != null && InputConstraints.Contains(m_lengthConstraint))
					{
						InputConstraints.Remove(m_lengthConstraint);
						m_lengthConstraint = null;
					}
				}
			}
		}

		[CSS("max_length", "Maximum input length.", eCSSMode.Style)]
		public int MaxLength
		{
			// Reads as 0 while no length limit is set.
			get { return HasMaximumLength && m_lengthConstraint != null ? m_lengthConstraint.MaxLength : 0; }
			set
			{
				if (HasMaximumLength && m_lengthConstraint != null) m_lengthConstraint.MaxLength = value;
			}
		}

		[CSS("pattern", "The pattern to enforce on this input.", eCSSMode.Style)]
		public string Pattern
		{
			get { return m_pattern; }
			set
			{
				// A null or empty pattern removes the constraint; any other value creates it if
				// needed and updates its Pattern in place.
				if (!string.IsNullOrEmpty(value))
				{
					if (m_patternConstraint == null || !InputConstraints.Contains(m_patternConstraint))
						InputConstraints.Add(m_patternConstraint = new TextPatternConstraint());
					m_patternConstraint.Pattern = value;
				}
				else
				{
					if (m_patternConstraint != null && InputConstraints.Contains(m_patternConstraint))
					{
						InputConstraints.Remove(m_patternConstraint);
						m_patternConstraint = null;
					}
				}

				m_pattern = value;
			}
		}

		#endregion // CSS Properties

		#region Constructor

		public DnDMultiLineTextInput()
		{
			m_textBox = ApplyLayout("DnD_MultiLineTextInput")[0] as MultiLineTextBox;

			if (m_textBox != null)
			{
				m_textBox.OnTextChanged.DoEveryTime(_value =>
				{
					if (m_ignoreTextBox) return;
					InputValue = m_textBox.Text;
				});

				// Takes the normal colour from the styled text box, so acceptance restores that
				// colour instead of plain white.
				m_defaultColour = m_textBox.ContentColour;
				AcceptSize(m_textBox);
			}

			OnInputValueChanged.DoEveryTime(InputValueChanged);
			OnInputValueDeclined.DoEveryTime(InputValueDeclined);
			OnInputValueAccepted.DoEveryTime(InputValueAccepted);
		}

		#endregion // Constructor

		protected override void DeactivatedChanged(bool _deactivated)
		{
			if (m_textBox != null) m_textBox.Deactivated = _deactivated;
		}

		#region Event Handling

		void InputValueAccepted(string _acceptedvalue)
		{
			// While neither constraint is present the colour is left unchanged.
			if ((m_patternConstraint == null && m_lengthConstraint == null) || m_textBox == null) return;
			m_textBox.ContentColour = m_defaultColour;
		}

		void InputValueDeclined(string _declinedvalue)
		{
			if ((m_patternConstraint == null && m_lengthConstraint == null)) return;
			m_textBox.ContentColour = m_errorColour;
		}

		void InputValueChanged(string _oldvalue, string _newvalue)
		{
			if (m_textBox != null)
			{
				// Writes only when the box differs, so text the user has just typed is not
				// reassigned; a null new value falls back to the old value, then to an empty
				// string.
				if (m_textBox.Text != _newvalue)
				{
					// Valid input, set the text box without retriggering the input event so that we get properly formatted code for the text box
					m_ignoreTextBox = true;
					m_textBox.Text = _newvalue ?? _oldvalue ?? string.Empty;
					m_ignoreTextBox = false;
				}
			}
		}

		#endregion

		public override List<PropertyInfo> GetEditableProperties()
		{
			var properties = base.GetEditableProperties();
			var t = GetType();
			properties.AddRange(new List<PropertyInfo> { t.GetProperty("HasMaximumLength"),
			                                             t.GetProperty("MaxLength"),
			                                             t.GetProperty("MaxLines"),
			                                             t.GetProperty("Pattern")});
			return properties;
		}

		#region Overrides of DnDGadget

		public override string Name => "DnD_MultiLineTextInput";

		public override string Organization => "EvdaRen Games";

		public override string LocalisedGadgetName => "GMLVisual_Gadget_MultiLineTextInput";

		#region Load/Save

		public override string GetCodeString()
		{
			return InputValue;
		}

		public override void LoadFromCodeString(string _codeString)
		{
			// A null code string is stored as an empty string.
			InputValue = _codeString ?? string.Empty;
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
			// Resets the input to DefaultValue after the base load.
			InputValue = DefaultValue;
		}

		public override XmlElement Save(XmlElement _parentNode, XmlDocument _document)
		{
			var result = base.Save(_parentNode, _document);
			result.SetAttribute("default_value", DefaultValue);
			// While no length limit is set, MaxLength and MaxLines are saved as 0 and 1, the
			// values their getters report.
			result.SetAttribute("has_max_length", HasMaximumLength.ToString());
			result.SetAttribute("max_length", MaxLength.ToString());
			result.SetAttribute("max_lines", MaxLines.ToString());
			result.SetAttribute("pattern", Pattern);
			return result;
		}

		#endregion // Load/Save

		#region Lengthy Input Ops

		public override bool IsLengthyInputOperation => false;

        #endregion // Lengthy Input Ops

        #endregion // Overrides of DnDGadget

        public override DocumentView GetDocumentView()
		{
			return m_textBox.m_docView;
		}
	}
}
