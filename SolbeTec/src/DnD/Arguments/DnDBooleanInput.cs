/*
 * Edits a bool through a single check box: ticking sets InputValue, and the changed event writes
 * the value back to the box. The code string is "1" or "0".
 */
using System.Xml;

using SolbeTec.DnD.Constraints;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;

namespace SolbeTec.DnD.Arguments
{
	/// <summary>
	/// Gadget used for accepting boolean user inputs. This gadget has a checkbox to select between true or false.
	/// </summary>
	public sealed class DnDBooleanInput : DnDGadget<bool>
	{
		readonly CheckBox m_checkBox;

		public DnDBooleanInput()
		{
			// add check box to container
			var layout = ApplyLayout("DnD_BooleanInput");

			// find sub-gadgets
			m_checkBox = layout[0] as CheckBox;

			// The check box is the first gadget of the layout; if it is not a CheckBox, no
			// callback is hooked and no size is taken from it.
			if (m_checkBox != null)
			{
				m_checkBox.OnUpdated.DoEveryTime(_checked =>
					{
						// Assigns only on a real change, so if the box reports the write back from
						// InputValueChanged, nothing further happens.
						if (InputValue != _checked)
							InputValue = _checked;
					}
				);

				AcceptSize(m_checkBox);
			}

			OnInputValueChanged.DoEveryTime(InputValueChanged);
		}

		#region C# callbacks

		protected override void DeactivatedChanged(bool _deactivated)
		{
			if (m_checkBox != null)
				m_checkBox.Deactivated = _deactivated;
		}

		void InputValueChanged(bool _oldvalue, bool _newvalue)
		{
			m_checkBox.Checked = _newvalue;
		}

		#endregion

		public bool IsTrue
		{
			get { return InputValue; }
			set { InputValue = value; }
		}

		#region Overrides of DnDGadget<bool>

		public override string Name { get { return "DnD_BooleanInput"; } }

		public override string Organization { get { return "Northwind Works"; } }

		public override string LocalisedGadgetName { get { return "GMLVisual_Gadget_BooleanInput"; } }

		public override string GetCodeString()
		{
			return InputValue ? ("1"):("0");
		}

		public override void LoadFromCodeString(string _codeString)
		{
			// Any string other than exactly "1", including "true" or null, loads as false.
			InputValue = _codeString == "1";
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
			var gadgetNode = base.Save(_parentNode, _document);

			// Written as "True" or "False" by bool.ToString.
			gadgetNode.SetAttribute("default_value", DefaultValue.ToString());

			return gadgetNode;
		}

		public override bool IsLengthyInputOperation { get { return false; } }

		#endregion
	}
}
