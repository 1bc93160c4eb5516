/*
 * Takes a boolean that may also be written as an arbitrary expression, using a check box and a
 * text box holding the value as text. Ticking the box sets InputValue to "true" or "false"; typing
 * sets it to the raw text. The changed event writes the value back into both sub-gadgets, ticking
 * the box when the trimmed text is "true" or a number above 0.5. The accepted and declined events
 * set the text colour, and the ignore flags stop these writes from setting InputValue again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Xml;

using SolbeTec.DnD.Constraints;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;

namespace SolbeTec.DnD.Arguments
{
	/// <summary>
	/// Gadget used for accepting boolean expression input. This gadget has a checkbox to enable true or false, but also has
	/// an accompanying text box allowing the true or false values to be optionally overridden with an arbitrary expression.
	/// </summary>
	public sealed class DnDBoolExprInput : DnDGadget<string>
	{
		readonly CheckBox m_checkBox;
		readonly TextBox m_expression;

		/// <summary>
		/// Set around writes to the matching sub-gadget so its callback returns early.
		/// </summary>
		bool m_ignoreTextBox;
		bool m_ignoreCheckBox;

		// colours
		readonly Colour m_errorColour = Colour.Red;
		readonly Colour m_defaultColour = Colour.White;

		readonly GMLParserConstraint m_parserConstraint = new GMLParserConstraint();

		public DnDBoolExprInput()
		{
			// Starts as "false", matching an unticked check box.
			DefaultValue = "false";

			ApplyLayout("DnD_BooleanExpressionInput");

			// find sub-gadgets
			m_checkBox = FindGadget<CheckBox>("checkbox", true);
			m_expression = FindGadget<TextBox>("expr", true);

			// add callbacks
			if (m_checkBox != null)
			{
				m_checkBox.OnUpdated.DoEveryTime(_checked =>
					{
						if (m_ignoreCheckBox)
							return;

						var newValue = _checked ? "true" : "false";
						// Assigns only when the text differs, so ticking to match a value that is
						// already "true" raises no change.
						if (InputValue != newValue)
							InputValue = newValue;
					}
				);
			}

			if (m_expression != null)
			{
				m_expression.OnTextChanged.DoEveryTime(_value =>
					{
						if (m_ignoreTextBox)
							return;
						InputValue = m_expression.Text;
					}
				);

				m_expression.OnFocus.DoEveryTime(_focus =>
					{
						m_expression.EnableCodeCompletion(_focus, "gml");
					}
				);
			}

			InputConstraints.Add(m_parserConstraint);

			OnInputValueChanged.DoEveryTime(InputValueChanged);
			OnInputValueDeclined.DoEveryTime(InputValueDeclined);
			OnInputValueAccepted.DoEveryTime(InputValueAccepted);

			AcceptSize(ChildGadgets[0]);
		}

		protected override void DeactivatedChanged(bool _deactivated)
		{
			if (m_checkBox != null) m_checkBox.Deactivated = _deactivated;

			if (m_expression != null) 	m_expression.Deactivated = _deactivated;
		}

		void InputValueAccepted(string _acceptedvalue)
		{
			if (m_expression == null)
				return;
			m_expression.ContentColour = m_defaultColour;
		}

		void InputValueDeclined(string _declinedvalue)
		{
			// Skipped while a write to the text box is in progress; otherwise the declined text is
			// shown in red, guarded so the text callback does not submit it again.
			if (m_ignoreTextBox)
				return;

			m_expression.ContentColour = m_errorColour;

			m_ignoreTextBox = true;
			m_expression.Text = _declinedvalue;
			m_ignoreTextBox = false;
		}

		void InputValueChanged(string _oldvalue, string _newvalue)
		{
			// trim leading and trailing whitespace from the input that came in
			var newInput = _newvalue.Trim();

			// determine whether the input led to a "TRUE" value
			bool onValue = (newInput == "true");
			if (	!onValue 
				 && float.TryParse(newInput, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var floatOnValue) 
				 && floatOnValue > 0.5f)
			{
				onValue = true;
			}

			m_ignoreCheckBox = true;
			m_checkBox.Checked = onValue;
			m_ignoreCheckBox = false;

			m_ignoreTextBox = true;
			m_expression.Text = _newvalue;
			m_ignoreTextBox = false;
		}

		/// <summary>
		/// These three properties forward to the parser constraint and are exposed as CSS style
		/// attributes.
		/// </summary>
		[CSS("require_var", "Whether this input must be a variable.", eCSSMode.Style)]
		public bool RequireVariable
		{
			get { return m_parserConstraint.RequireVariable; }
			set { m_parserConstraint.RequireVariable = value; }
		}

		[CSS("accept_empty", "Whether this input accepts no input.", eCSSMode.Style)]
		public bool AcceptEmpty
		{
			get { return m_parserConstraint.AcceptEmpty; }
			set { m_parserConstraint.AcceptEmpty = value; }
		}

		[CSS("require_const", "Whether this input must be a constant.", eCSSMode.Style)]
		public bool RequireConstant
		{
			get { return m_parserConstraint.RequireConstant; }
			set { m_parserConstraint.RequireConstant = value; }
		}

		public override List<PropertyInfo> GetEditableProperties()
		{
			var properties = base.GetEditableProperties();

			// Add editor properties
			properties.Add(GetType().GetProperty("RequireConstant"));
			properties.Add(GetType().GetProperty("RequireVariable"));
			properties.Add(GetType().GetProperty("AcceptEmpty"));
			return properties;
		}

		#region Overrides of DnDGadget<string>

		public override string Name { get { return "DnD_BooleanExpressionInput"; } }

		public override string Organization { get { return "Northwind Works"; } }


		public override string LocalisedGadgetName { get { return "GMLVisual_Gadget_BooleanExprInput"; } }

		public override string GetCodeString()
		{
			// The raw value is emitted untrimmed.
			return InputValue;
		}

		public override void LoadFromCodeString(string _codeString)
		{
			InputValue = _codeString;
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
			// After the base load, the input is reset to DefaultValue.
			InputValue = DefaultValue;
		}

		public override XmlElement Save(XmlElement _parentNode, XmlDocument _document)
		{
			var gadgetNode = base.Save(_parentNode, _document);

			gadgetNode.SetAttribute("default_value", DefaultValue);

			gadgetNode.SetAttribute("require_var", RequireVariable.ToString());
			gadgetNode.SetAttribute("require_const", RequireConstant.ToString());
			gadgetNode.SetAttribute("accept_empty", AcceptEmpty.ToString());

			return gadgetNode;
		}

		public override bool IsLengthyInputOperation { get { return false; } }

		#endregion

		/// <summary>
		/// Returns null if no expression box was found.
		/// </summary>
		public override FendaRen.DocumentView GetDocumentView() => m_expression?.m_docView;
	}
}
