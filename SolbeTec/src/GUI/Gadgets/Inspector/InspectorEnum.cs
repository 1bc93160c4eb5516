using System;
using System.Linq;

using FendaRen;

using SolbeTec.Core.Utils;
using SolbeTec.Inspector;
using SolbeTec.GUI.Styles;
using static SolbeTec.GUI.Gadgets.ComboBox;

namespace SolbeTec.GUI.Gadgets.Inspector
{
	/// <summary>
	/// Combo box for an enum property; enums marked with FlagsAttribute become multi-select
	/// checkboxes.
	/// </summary>
	public class InspectorEnum : ComboBox
	{
		public InspectorEnum() : base()
		{
			StyleName = "inspector_enum";
		}

		public override void BindInspectable(InspectableAttribute _inspectable, bool _recurse = true)
		{
			if (BoundInspectable == _inspectable)
			{
				return;	//we're already bound to this inspectable
			}

			if (!AllowInspectableBinding)
			{
				return; //not allowed to change what we're bound to
			}

			//check whether our target has the FlagsAttribute. This changes the behaviour of ComboBox.
			Type t = _inspectable.GetTargetType();
			IsFlagMode = t.CustomAttributes.Any(att => att.AttributeType == typeof(FlagsAttribute));

			//check for default value attribute. 
			bool defaultable = IsFlagMode && t.CustomAttributes.Any(att => att.AttributeType == typeof(InspectorFlagDefaultAttribute));

			//Cache enum names:
			string[] names = Enum.GetNames(t);

			//check for None enum value (need this for defaultable flag items)
			int first = 0;
			if (defaultable)
				first = 1;

			string help = names.Length > first ? names[first] : null;


			//now, see if this enum should overide the default help key generation
			string helpkey = _inspectable.EnumHelpKey ?? "Help_" + t.Name + "_";

			//now, see if blank help exists (the lack of the first item in the enum) and not actually an error thrown. If so... 
			if (help == null || !Language.HasString(helpkey + help))
			{
				//...we'll just populate the box nromally
				if (!IsFlagMode)
				{
					SelectionListBox.AddEnumList(t, _inspectable.EnumOrder);
				}
				else
				{
					foreach (string s in names)
						AddItem(MakeEnumCheckBoxItem(t, s));	 //Need to make checkbox
				}
			}
			else
			{
				if (!IsFlagMode)
				{
					//...otherwise we generate help keys automatically
					if (!IsFlagMode)
						AddEnumListOrderWithHelp(t, _inspectable.EnumOrder, helpkey);
				}
				else
				{
					string[] helpkeys = new string[names.Length];
					for (int i = 0; i < names.Length; ++i)
					{
						helpkeys[i] = helpkey + names[i];
					}

					if (defaultable)
					{
						// When nothing is checked, the combo falls back to the first enum name.
						FlagModeEmptySelectionValue = names[0];
						string noSelectionLabel = "ListBoxEnum_" + t.Name + "_" + names[0];
						FlagModeNoneSelectedLabel = noSelectionLabel;			//Let this control itself
					}

					for (int i = first; i < names.Length; ++i)
					{
						AddItem(ListBox.CreateListItemWithHelp(names[i], helpkeys[i], true, MakeEnumCheckBoxItem(t, names[i])));	 //Need to make checkbox
					}
				}
			}

			//Now bind everything
			base.BindInspectable(_inspectable, _recurse);

			//and update whether we're editable or not
			Deactivated = InspectorManager.IsInspectableReadOnly(_inspectable);
		}
	}
}
