using System.Collections.Generic;
using System.Linq;

using SolbeTec.Core.Utils;

using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using SolbeTec.Inspector;

namespace SolbeTec.GUI.Gadgets.Inspector
{
	/// <summary>
	/// Picks a project's texture group or audio group, depending on the style flag.
	/// </summary>
	public class InspectorGroupCombo : ComboBox
	{
		[CSS("audio_group", "true to present audio groups;texture groups otherwise", eCSSMode.Style)]
		public bool UseAudioGroups { get; set; }

		private GMProject m_project;
		private GMBaseGroup m_currentValue;

		public InspectorGroupCombo() : base()
		{
			AllowInspectableBinding = true;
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

			//listen for change in project config
			GMProject project = (_inspectable.InvocationTarget as ResourceBase)?.project;
			if (project != null)
			{
				// The list is filled from the target's project, which is also used for the
				// config-change hook.
				m_project = project;
				project.OnActiveConfigChanged += Project_ConfigChanged;
			}
		
			//Now bind everything
			base.BindInspectable(_inspectable, _recurse);
		}

		/// <summary>
		/// Rebuilds the items each time and selects the one equal to the given group; with no
		/// match, nothing is selected.
		/// </summary>
		private void PopulateCombo(GMBaseGroup _group)
		{
			GMProject project = this.m_project;
			if (project != null)
			{
				//Cache the value we were called with to populate the list
				GMBaseGroup value = _group;

				//cache all the reference groups in this project:
				var groups = (!UseAudioGroups ? (IEnumerable<GMBaseGroup>)project.TextureGroups : project.AudioGroups);

				//Clear 
				SelectionListBox.RemoveAllListItems();

				GUIBase selectedItem = null;

				//Make a label for each group
				foreach (GMBaseGroup group in groups)
				{
					Label label = new Label();
					label.Caption = group.name;
					label.StyleName = "list_box_enum_label";
					label.Tag = group;
					label.BindPropertyName = "name";

					SelectionListBox.AddListItem(label);

					//if this matches the current item then remember the index so we can select it before we show the widget
					if (group == value)
					{
						selectedItem = label;
					}
				}

				if (selectedItem != null)
				{
					//do it manually to avoid invoking change events when redceorating the box
					m_ignoreInspectableChanged = true;
					SelectionListBox.SelectSingleGadget(selectedItem);
					selectedItem.BindModelObject(value);
					m_ignoreInspectableChanged = false;
				}
			}
		}

		private void Project_ConfigChanged(string _config)
		{
			UpdateFromBoundInspectable(false);
		}


		//toggle visibility of listbox
		protected override void ToggleListBoxVisibility()
		{
			// Fills the list just before it is opened, so it picks up groups added since.
			if (!ListVisible)
			{
				//decorate the list
				PopulateCombo(m_currentValue);
			}

			base.ToggleListBoxVisibility();
		}

		protected override void SetFromInspectableProperty(object _value)
		{
			GMBaseGroup value = _value as GMBaseGroup;
			this.m_currentValue = value;

			PopulateCombo(value);
		}

		protected override object ApplyToBoundInspectable(object _newvalue = null)
		{
			GMBaseGroup gp;
			// A null value means the selected list item's group is applied.
			if (_newvalue == null)
			{
				//populate with the list property:
				var l = SelectionListBox.GadgetSelections.FirstOrDefault();
				gp = l?.Tag as GMBaseGroup;
			}
			else
			{
				gp = _newvalue as GMBaseGroup;
			}
			m_currentValue = gp;
			return base.ApplyToBoundInspectableTyped(gp);
		}

		protected override bool InspectableDiffersFromCurrent(object _value)
		{
			return (m_currentValue != _value);
		}

		public override void Destroy()
		{
			GMProject project = this.m_project;
			// Unhooks from the project that was hooked in binding.
			if (project != null)
			{
				project.OnActiveConfigChanged -= Project_ConfigChanged;
			}

			base.Destroy();
		}
	}
}
