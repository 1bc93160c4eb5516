/*
 * Lets the user pick one option from a combo box and stores the chosen position as an integer
 * InputValue. MenuOptions holds all options as one string joined by Separator, and changing it
 * rebuilds the combo box list through BuildMenu. A selection in the combo box writes its index
 * into InputValue, and an accepted value selects the matching list item, so the two stay in step
 * in both directions. The code string is that index written as decimal text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml;

using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;

namespace SolbeTec.DnD.Arguments
{
	public sealed class DnDMenuInput : DnDGadget<int>
	{
		#region Fields

		readonly ComboBox m_comboBox;

		/// <summary>
		/// Last selection reported by the combo box; a repeated notification for the same item is
		/// ignored.
		/// </summary>
		GUIBase m_previousSelected;

		string m_menuOptions;

		#endregion // Fields

		#region CSS Properties

		[CSS("separator", "Sets the character separating menu options.", eCSSMode.Style)]
		public string Separator { get; set; }

		[CSS("menu_options", "Sets the menu options separated by the separator character.", eCSSMode.Style)]
		public string MenuOptions
		{
			get
			{
				return m_menuOptions;
			}
			set
			{
				// Rebuilds only on a real change; the constructor's assignment of string.Empty
				// still rebuilds, clearing the list, because the field starts null.
				if (m_menuOptions == value) return;
				m_menuOptions = value;
				BuildMenu();
			}
		}

		#endregion // CSS Properties

		#region Constructor

		public DnDMenuInput()
		{
			m_comboBox = ApplyLayout("DnD_ComboInput")[0] as ComboBox;

			if (m_comboBox != null)
			{
				m_comboBox.OnSelectionChange.DoEveryTime(MenuSelectionChanged);
				AcceptSize(m_comboBox);
			}

			// Separator is set before MenuOptions because the MenuOptions setter splits with it
			// straight away.
			Separator = "|";
			MenuOptions = string.Empty;

			OnInputValueAccepted.DoEveryTime(ValueChanged);
		}

		#endregion // Constructor

		protected override void DeactivatedChanged(bool _deactivated)
		{
			if (m_comboBox != null) m_comboBox.Deactivated = _deactivated;
		}

		#region Event Handling

		void ValueChanged(int _acceptedvalue)
		{
			// Values outside 0 to ItemCount-1, such as -1 or an index past the end of a shortened
			// list, leave the current selection unchanged.
			if (_acceptedvalue > -1 && _acceptedvalue < m_comboBox.SelectionListBox.ItemCount)
				m_comboBox.SelectionListBox.SelectListItem(_acceptedvalue, true);
		}

		void MenuSelectionChanged(GUIBase _selection)
		{
			if (m_previousSelected == _selection) return;
			m_previousSelected = _selection;
			// The value is the item's position in the list, so choosing "B" from "A|B|C" gives 1.
			InputValue = m_comboBox.SelectionListBox.GetListItemIndex(_selection);
		}

		/// <summary>
		/// Joins the options with the current Separator: ["A", "B", "C"] with "|" becomes "A|B|C",
		/// and an empty list becomes an empty string; an option containing the separator is later
		/// split into several entries.
		/// </summary>
		public void SetMenuOptions(IList<string> _options)
		{
			if (m_comboBox == null) return;
			var builder = new System.Text.StringBuilder();
			for (var i = 0; i < _options.Count; i++)
			{
				builder.Append(_options[i]);
				if (i < _options.Count - 1) builder.Append(Separator);
			}

			MenuOptions = builder.ToString();
		}

		#endregion

		void BuildMenu()
		{
			if (m_comboBox == null || MenuOptions == null) return;
			// Empty pieces are dropped, so "A||B" gives two items; the list is cleared before the
			// new labels are added.
			var options = MenuOptions.Split(new[] { Separator }, StringSplitOptions.RemoveEmptyEntries);
			m_comboBox.SelectionListBox.RemoveAllListItems(true);
			foreach (var option in options)
			{
				m_comboBox.AddItem(MakeLabel(option));
			}
		}

		GUIBase MakeLabel(string _caption)
		{
			// Each option string is assigned as the label's localisation caption.
			return new Label { LocalisationCaption = _caption };
		}

		public override List<PropertyInfo> GetEditableProperties()
		{
			var properties = base.GetEditableProperties();
			var t = GetType();
			properties.AddRange(new List<PropertyInfo> { t.GetProperty("Separator"),
			                                             t.GetProperty("MenuOptions")});
			return properties;
		}

		#region Overrides of DnDGadget

		public override string Name => "DnD_MenuInput";

		public override string Organization => "EvdaRen Games";

		public override string LocalisedGadgetName => "GMLVisual_Gadget_MenuInput";

		#region Load/Save

		public override string GetCodeString()
		{
			return InputValue.ToString();
		}

		public override void LoadFromCodeString(string _codeString)
		{
			// A missing combo box, missing options or an empty code string fall back to
			// DefaultValue.
			if (m_comboBox == null || MenuOptions == null || string.IsNullOrEmpty(_codeString) || string.IsNullOrEmpty(MenuOptions))
			{
				InputValue = DefaultValue;
				return;
			}

			var selections = MenuOptions.Split(new[] { Separator }, StringSplitOptions.RemoveEmptyEntries).ToList();
			// With no usable options, or a code string that is not an integer, InputValue is left
			// as it was; "2" sets 2 and "-1" falls back to DefaultValue, with no upper bound
			// checked here.
			if (!selections.Any()) return;

			int replacement;
			if (!int.TryParse(_codeString, out replacement)) return;

			InputValue = replacement > -1 ? replacement : DefaultValue;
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
			// Rebuilds with the current Separator; the MenuOptions setter rebuilds only when the
			// option string changes, so a new separator alone needs this call.
			BuildMenu();
			InputValue = DefaultValue;
		}

		public override XmlElement Save(XmlElement _parentNode, XmlDocument _document)
		{
			var result = base.Save(_parentNode, _document);
			result.SetAttribute("default_value", DefaultValue.ToString());
			result.SetAttribute("separator", Separator);
			result.SetAttribute("menu_options", MenuOptions);
			return result;
		}

		#endregion // Load/Save

		#region Lengthy Input Ops

		public override bool IsLengthyInputOperation => false;

        #endregion // Lengthy Input Ops

        #endregion // Overrides of DnDGadget
	}
}
