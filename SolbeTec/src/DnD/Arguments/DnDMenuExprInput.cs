/*
 * Edits a GML expression argument as a string, either typed into a text box or picked from a
 * context menu opened by a button. Typed text goes into InputValue, which is checked by a
 * GMLParserConstraint whose require_var, require_const and accept_empty switches are exposed as
 * style properties. Handlers on the accepted and declined events recolour the text box and write
 * the value back into it. Each of those writes sets m_ignoreTextBox, so the box's own change
 * handler does not feed the text back into InputValue. Menu entries come either from a named
 * layout or from MenuOptions and Values split by Separator.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;

using SolbeTec.Core.Utils;
using SolbeTec.DnD.Constraints;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using FendaRen;

namespace SolbeTec.DnD.Arguments
{
	public sealed class DnDMenuExprInput : DnDGadget<string>
	{
		#region Fields

		readonly Button m_button;
		readonly TextBox m_expression;

		/// <summary>
		/// Set only while this class writes into m_expression itself; the text-changed handler
		/// returns early while it is true.
		/// </summary>
		bool m_ignoreTextBox;

		readonly Colour m_errorColour = Colour.Red;
		readonly Colour m_defaultColour = Colour.White;

		/// <summary>
		/// Created with the gadget and added to InputConstraints in the constructor; the three
		/// boolean style properties below read and write its fields directly, so they hold no state
		/// of their own.
		/// </summary>
		readonly GMLParserConstraint m_parserConstraint = new GMLParserConstraint();

		#endregion // Fields

		#region CSS Properties

		[CSS("separator", "Sets the character separating menu options.", eCSSMode.Style)]
		public string Separator { get; set; }

		[CSS("menu_options", "Sets the menu options separated by the separator character.", eCSSMode.Style)]
		public string MenuOptions { get; set; }

		[CSS("values", "The values to set based on the selected menu item.", eCSSMode.Style)]
		public string Values { get; set; }

		[CSS("menu_layout", "The layout to get the menu from.", eCSSMode.Style)]
		public string MenuLayout { get; set; }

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

		#endregion

		#region Constructor

		public DnDMenuExprInput()
		{
			// The layout must be applied before the lookups below, which search its child gadgets
			// by name; either lookup may return null, and the wiring that follows checks for that.
			ApplyLayout("DnD_MenuExpressionInput");
			m_button = FindGadget<Button>("button", true);
			m_expression = FindGadget<TextBox>("expr", true);

			if (m_button != null)
				m_button.OnButtonClick.DoEveryTime(ShowButtonOptions);

			// Defaults: MenuOptions starts empty, while Values and MenuLayout stay null until
			// styled, so clicking the button shows no menu until options and values or a layout
			// are set.
			Separator = "|";
			MenuOptions = string.Empty;

			if (m_expression != null)
			{
				m_expression.OnTextChanged.DoEveryTime(s =>
				{
					if (m_ignoreTextBox) return;
					InputValue = m_expression.Text;
				});

				m_expression.OnFocus.DoEveryTime(isFocussed =>
				{
					// GML code completion is switched on while the text box has focus and off when
					// it loses it.
					m_expression.EnableCodeCompletion(isFocussed, "gml");
				});
			}

			InputConstraints.Add(m_parserConstraint);

			// Both ValueChanged and InputValueAccepted are subscribed to acceptance: one rewrites
			// the text box with the accepted value, the other restores the default colour.
			OnInputValueAccepted.DoEveryTime(ValueChanged);
			OnInputValueDeclined.DoEveryTime(InputValueDeclined);
			OnInputValueAccepted.DoEveryTime(InputValueAccepted);
			// Sizes this gadget to the first child created by the layout.
			AcceptSize(ChildGadgets[0]);
		}

		#endregion // Constructor

		protected override void DeactivatedChanged(bool _deactivated)
		{
			if (m_expression != null) m_expression.Deactivated = _deactivated;
			if (m_button != null) m_button.Deactivated = _deactivated;
		}

		#region Event Handling

		/// <summary>
		/// Builds a new context menu on each click and opens it at the mouse position; choosing an
		/// entry assigns InputValue, just as typing does.
		/// </summary>
		void ShowButtonOptions()
		{
			ContextMenu menu;
			if (!string.IsNullOrEmpty(MenuLayout))
			{
				// Create specified layout
				menu = LayoutManager.CreateLayout(MenuLayout)[0] as ContextMenu;
				// Only the first element of the created layout is used, and nothing is shown
				// unless that element is a ContextMenu.
				if (menu == null) return;

				var result = new List<MenuEntry>();
				menu.UpdateLayoutAndRetrieveAllLeafEntries(result);

				foreach (var menuEntry in result)
				{
					// Each leaf entry's layout ID name becomes the value it writes, so the values
					// are defined by how the entries are named in the layout.
					var tag = menuEntry.LayoutID.Name;

					menuEntry.OnButtonClick.DoEveryTime(() => InputValue = tag);
				}
			}
			else
			{
				if (m_button == null || MenuOptions == null || Values == null) return;

				// Build the context menu
				menu = new ContextMenu();
				// Options and values are split separately with empty pieces removed, then paired
				// by position: MenuOptions "Left|Right" with Values "0|1" makes Left set "0" and
				// Right set "1"; an empty piece as in "A||B" is dropped from that side only.
				var options = MenuOptions.Split(new[] { Separator }, StringSplitOptions.RemoveEmptyEntries);
				var values = Values.Split(new[] { Separator }, StringSplitOptions.RemoveEmptyEntries);
				for (var i = 0; i < options.Length; i++)
				{
					// Copies the loop counter so each click handler captures its own index instead
					// of the final value of i.
					var index = i;
					menu.AddLocalisedEntry(options[i], () => InputValue = values[index]);
				}
			}

			menu.ActivateMenuAtMousePos(this);
		}

		void InputValueAccepted(string _acceptedvalue)
		{
			if (m_expression == null) return;
			m_expression.ContentColour = m_defaultColour;
		}

		void InputValueDeclined(string _declinedvalue)
		{
			// Returns at once while a write into the box is already under way, so a decline raised
			// during that write does not start a nested one.
			if (m_ignoreTextBox) return;
			m_expression.ContentColour = m_errorColour;
			// Orriginal input was invalid, don't allow the input to change when setting the text box so we get a nice red invalid input message
			m_ignoreTextBox = true;
			m_expression.Text = _declinedvalue;
			m_ignoreTextBox = false;
		}

		void ValueChanged(string _acceptedvalue)
		{
			// Valid input, set the text box without retriggering the input event so that we get properly formatted code for the text box
			m_ignoreTextBox = true;
			m_expression.Text = _acceptedvalue;
			m_ignoreTextBox = false;
		}

		#endregion

		/// <summary>
		/// Appends this gadget's seven style properties, looked up by name through reflection, to
		/// the base list; the names must match the property names exactly.
		/// </summary>
		public override List<PropertyInfo> GetEditableProperties()
		{
			var t = GetType();
			var properties = base.GetEditableProperties();
			properties.Add(t.GetProperty("Separator"));
			properties.Add(t.GetProperty("MenuOptions"));
			properties.Add(t.GetProperty("Values"));
			properties.Add(t.GetProperty("MenuLayout"));
			properties.Add(t.GetProperty("RequireConstant"));
			properties.Add(t.GetProperty("RequireVariable"));
			properties.Add(t.GetProperty("AcceptEmpty"));
			return properties;
		}

		#region Overrides of DnDGadget

		public override string Name => "DnD_MenuExpressionInput";

		public override string Organization => "EvdaRen Games";

		public override string LocalisedGadgetName => "GMLVisual_Gadget_MenuExpressionInput";

		#region Load/Save

		public override string GetCodeString()
		{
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
			// After the base load, the input is reset to DefaultValue, so it starts from the
			// default instead of any earlier value.
			InputValue = DefaultValue;
		}

		public override XmlElement Save(XmlElement _parentNode, XmlDocument _document)
		{
			var result = base.Save(_parentNode, _document);
			// Attribute names match the CSS names on the properties above; booleans are written
			// with bool.ToString, giving "True" or "False".
			result.SetAttribute("default_value", DefaultValue);
			result.SetAttribute("separator", Separator);
			result.SetAttribute("menu_options", MenuOptions);
			result.SetAttribute("values", Values);
			result.SetAttribute("menu_layout", MenuLayout);
			result.SetAttribute("require_var", RequireVariable.ToString());
			result.SetAttribute("require_const", RequireConstant.ToString());
			result.SetAttribute("accept_empty", AcceptEmpty.ToString());
			return result;
		}

		#endregion // Load/Save

		#region Lengthy Input Ops

		public override bool IsLengthyInputOperation => false;

		#endregion // Lengthy Input Ops

		#endregion // Overrides of DnDGadget

		public override DocumentView GetDocumentView()
		{
			// Exposes the document view of the expression text box.
			return m_expression.m_docView;
		}
	}
}
