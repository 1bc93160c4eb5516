/*
 * Edits a single argument string of the form name or name=default through a name text box, a check
 * box that turns the default on, and a default text box with its label. Edits in a sub-gadget
 * update the public fields ArgumentName, HasOptionalArgument and DefaultArgument, then set
 * InputValue from GetArgumentString. The input-value changed, accepted and declined events all
 * route to UpdateArgumentInputValues, which splits the value on '=' back into those fields and
 * writes them into the sub-gadgets. During those writes the m_ignore flags are set, so the
 * sub-gadget callbacks do not set InputValue again and the round trip cannot loop.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.Reflection;

using SolbeTec.DnD.Constraints;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;

namespace SolbeTec.DnD.Arguments
{
	/// <summary>
	/// Gadget used to accept a variable name parameter along with optional *default* parameter, e.g. "var_name = true"
	/// </summary>
	public sealed class DnDArgumentInput : DnDGadget<string>
	{
		public readonly TextBox	     m_argument;
		public readonly CheckBox     m_checkBox;
		public readonly TextBox      m_default;
		public readonly Label        m_defaultLabel;

		/// <summary>
		/// Each flag is set around a write to the matching sub-gadget, so that gadget's change
		/// callback returns early instead of feeding the write back into InputValue.
		/// </summary>
		bool m_ignoreArgumentTextBox;
		bool m_ignoreCheckBox;
		bool m_ignoreDefaultTextBox;

		/// <summary>
		/// Parsed parts of the current value; written by the sub-gadget callbacks and by
		/// UpdateArgumentInputValues, and joined again by GetArgumentString and GetCodeString.
		/// </summary>
		public string ArgumentName;
		public bool HasOptionalArgument;
		public string DefaultArgument;

		// colours
		readonly Colour m_errorColour = Colour.Red;
		readonly Colour m_defaultColour = Colour.White;
		/// <summary>
		/// Half-transparent white, used on the default label while no default is enabled.
		/// </summary>
		readonly Colour m_disabledColour = new Colour(1f, 1f, 1f, 0.5f);

		/// <summary>
		/// Registered with InputConstraints in the constructor; the three CSS properties below read
		/// and write its flags.
		/// </summary>
		readonly GMLParserConstraint m_parserConstraint = new GMLParserConstraint();

		public DnDArgumentInput()
		{
			DefaultValue = "";

			// The layout must be applied before the FindGadget lookups, which search the gadgets
			// it creates.
			ApplyLayout("DnD_ArgumentInput");

			// find sub-gadgets
			m_checkBox		= FindGadget<CheckBox>("checkbox", true);
			m_argument		= FindGadget<TextBox>("argument", true);
			m_default		= FindGadget<TextBox>("default", true);
			m_defaultLabel  = FindGadget<Label>	 ("default_label", true);


			// add callbacks
			if (m_checkBox != null)
			{
				m_checkBox.OnUpdated.DoEveryTime(_checked =>
					{
						if (m_ignoreCheckBox)
							return;
						
						HasOptionalArgument = _checked;
						
						// The default text box is editable only while the check box is ticked;
						// unticking also clears its text and dims the label.
						m_default.DisableInput = !HasOptionalArgument;
						
						if (HasOptionalArgument)
							m_defaultLabel.ContentColour = m_defaultColour;
						else
						{
							m_default.Text = string.Empty;
							m_defaultLabel.ContentColour = m_disabledColour;
						}

						InputValue = GetArgumentString();	// this will trigger the input value change
					}
				);
			}

			if (m_argument != null)
			{
				m_argument.OnTextChanged.DoEveryTime(_value =>
					{
						if (m_ignoreArgumentTextBox)
							return;
						
						ArgumentName = m_argument.Text;
						InputValue = GetArgumentString();	// this will trigger the input value change
					}
				);

				m_argument.OnFocus.DoEveryTime(_focus =>
					{
						// The focus flag is passed straight through, so GML completion is on while
						// the box has focus and off once it loses it.
						m_argument.EnableCodeCompletion(_focus, "gml");
					}
				);
			}
			
			if (m_default != null)
			{
				m_default.OnTextChanged.DoEveryTime(_value =>
					{
						if (m_ignoreDefaultTextBox)
							return;
						
						DefaultArgument = m_default.Text;
						InputValue = GetArgumentString();	// this will trigger the input value change
					}
				);

				m_default.OnFocus.DoEveryTime(_focus =>
					{
						m_default.EnableCodeCompletion(_focus, "gml");
					}
				);
			}

			// disable the default gadget until we need it
			m_default.DisableInput = !HasOptionalArgument;

			// HasOptionalArgument is false at construction, so the default starts disabled and its
			// label dimmed to match.
			m_defaultLabel.ContentColour = m_disabledColour;


			InputConstraints.Add(m_parserConstraint);

			OnInputValueChanged.DoEveryTime(InputValueChanged);
			OnInputValueDeclined.DoEveryTime(InputValueDeclined);
			OnInputValueAccepted.DoEveryTime(InputValueAccepted);

			AcceptSize(ChildGadgets[0]);
		}

		/// <summary>
		/// Gets the argument text to pass back to the DnD.
		/// </summary>
		string GetArgumentString()
		{
			// Keeps the '=' whenever the default is enabled, even when it is empty: name "x" with
			// an empty default gives "x=", which UpdateArgumentInputValues then marks in red.
			return (HasOptionalArgument)
					? ArgumentName + "=" + (DefaultArgument)
					: ArgumentName;
		}

		protected override void DeactivatedChanged(bool _deactivated)
		{
			if (m_argument != null)		m_argument.Deactivated = _deactivated;
			if (m_default != null)		m_default.Deactivated = _deactivated;
			if (m_defaultLabel != null)	m_defaultLabel.Deactivated = _deactivated;
			if (m_checkBox != null)		m_checkBox.Deactivated = _deactivated;
		}

		void InputValueAccepted(string _acceptedvalue)
		{
			UpdateArgumentInputValues(_acceptedvalue);
		}


		void InputValueDeclined(string _declinedvalue)
		{
			UpdateArgumentInputValues(_declinedvalue);
		}

		void InputValueChanged(string _oldvalue, string _newvalue)
		{
			UpdateArgumentInputValues(_newvalue);
		}

		/// <summary>
		/// Null or empty resets to DefaultValue as the name with no default. Otherwise the value is
		/// split on '=': two parts, as in "speed=4", give name "speed" and default "4"; one part is
		/// the whole name; three or more, as in "a=b=c", keep the whole string as the name and turn
		/// the name box red. "speed=" has an empty right side and turns the default box red.
		/// </summary>
		private void UpdateArgumentInputValues(string _newValue)
		{
			// Colours are reset first so an error colour from an earlier value does not persist
			// once the value is valid.
			m_argument.ContentColour = m_defaultColour;
			m_default.ContentColour = m_defaultColour;

			if (string.IsNullOrEmpty(_newValue))
			{
				ArgumentName = DefaultValue;
				HasOptionalArgument = false;
				DefaultArgument = "";
			}
			else
			{
				// attempt to parse the input string
				var newArgumentTokens = _newValue.Split('=');

				HasOptionalArgument = newArgumentTokens.Length == 2;

				//toggle the editability of the default argument gadget
				m_default.DisableInput = !HasOptionalArgument;

				if (HasOptionalArgument)
					m_defaultLabel.ContentColour = m_defaultColour;
				else
				{
					// Guarded so clearing the box does not fire the default-text callback and
					// rewrite InputValue in the middle of parsing.
					m_ignoreDefaultTextBox = true;
					m_default.Text = string.Empty;
					m_ignoreDefaultTextBox = false;
					m_defaultLabel.ContentColour = m_disabledColour;
				}

				if (HasOptionalArgument)
				{
					ArgumentName = newArgumentTokens[0];
					DefaultArgument = newArgumentTokens[1];

					if (string.IsNullOrEmpty(DefaultArgument))
						m_default.ContentColour = m_errorColour;		// invalid string
				}
				else
				{
					if (newArgumentTokens.Length > 2)
						m_argument.ContentColour = m_errorColour;		// invalid string
					ArgumentName = _newValue;
				}
			}

			
			// update the gadgets with the parsed values
			m_ignoreArgumentTextBox = true;
			m_argument.Text = ArgumentName;
			m_ignoreArgumentTextBox = false;


			m_ignoreCheckBox = true;
			m_checkBox.Checked = HasOptionalArgument;
			m_ignoreCheckBox = false;

			m_ignoreDefaultTextBox = true;
			m_default.Text = DefaultArgument;
			m_ignoreDefaultTextBox = false;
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
			// The properties are looked up by name, so renaming one makes GetProperty return null
			// for it.
			var properties = base.GetEditableProperties();

			// Add editor properties
			properties.Add(GetType().GetProperty("RequireConstant"));
			properties.Add(GetType().GetProperty("RequireVariable"));
			properties.Add(GetType().GetProperty("AcceptEmpty"));
			return properties;
		}

		#region Overrides of DnDGadget<string>

		public override string Name { get { return "DnD_ArgumentInput"; } }

		public override string Organization { get { return "Northwind Works"; } }

		public override string LocalisedGadgetName { get { return "GMLVisual_Gadget_ArgumentInput"; } }

		/// <summary>
		/// Unlike GetArgumentString, drops the '=' when the default is empty, so a value of "x=" is
		/// emitted as "x".
		/// </summary>
		public override string GetCodeString()
		{
			return (HasOptionalArgument && !string.IsNullOrEmpty(DefaultArgument))
				? ArgumentName + "=" + (DefaultArgument)
				: ArgumentName;
		}

		public override void LoadFromCodeString(string _codeString)
		{
			// Parses first, then rebuilds the value from the fields; "a=b=c" therefore comes back
			// unchanged as a name with no default.
			UpdateArgumentInputValues(_codeString);

			InputValue = GetArgumentString();	// this will trigger the input value change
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
			var argument = DefaultValue;
			InputValue = argument;
		}

		public override XmlElement Save(XmlElement _parentNode, XmlDocument _document)
		{
			var gadgetNode = base.Save(_parentNode, _document);

			// Booleans are written with ToString, that is "True" or "False".
			gadgetNode.SetAttribute("default_value", DefaultValue);
			
			gadgetNode.SetAttribute("require_var", RequireVariable.ToString());
			gadgetNode.SetAttribute("require_const", RequireConstant.ToString());
			gadgetNode.SetAttribute("accept_empty", AcceptEmpty.ToString());

			return gadgetNode;
		}

		public override bool IsLengthyInputOperation { get { return false; } }

		#endregion

		public override FendaRen.DocumentView GetDocumentView() => m_argument.m_docView;
	}
}
