/*
 * Settings gadget for an enum preference, shown as a vertical list of radio buttons, where the
 * preference value is the index of the selected button. Initialise reads that index and passes the
 * parameters through the overridable Filter. A tooltip: entry becomes the gadget's tooltip, and
 * each other non-empty string becomes one button. Populate then builds the buttons and a caption
 * label and applies the stored index.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Gadgets.Radio;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Settings
{
	[SettingsGadget( ePrefType.Enum, null )]
	public class RadioGroupSetting : RadioGroupStack, ISettingsGadget
	{
		private WeakEventStruct< InputValueChanged > m_backing_OnForceSave = new WeakEventStruct< InputValueChanged >();
		public ref WeakEventStruct< InputValueChanged > OnForceSave { get { return ref m_backing_OnForceSave; } }

		private List< String > m_radioSettings = new List< String >();
		private int m_setting;
		private Preference m_pref;
		private Label label;

		public RadioGroupSetting()
		{
			StackOrder = eStackOrder.TopToBottom;
		}

		public void Initialise( Preference _pref, GMOptionsBase _optionsResourceID )
		{
			this.StyleName = "radiogroup_style";
			m_pref = _pref;
			// The preference value must convert to an int, because it indexes the button list
			// built below.
			m_setting = Convert.ToInt32( _pref.value );

			object[] objects = (object[])_pref.Attributes.parameters;
			objects = Filter(objects);
			// For example, parameters {"A", "tooltip:T", "B"} produce buttons A and B, so a value
			// of 1 selects B, and "T" becomes the tooltip description under the localised
			// description caption.
			foreach ( object prop in objects )
			{
				String s = prop as String;
				if ( !String.IsNullOrEmpty( s ) )
				{
					if (s.StartsWith("tooltip:"))
					{
						ToolTipLocalisationCaption = _pref.Attributes.localised_description;
						ToolTipLocalisationDescription = s.Substring("tooltip:".Length);
					}
					else
					{
						m_radioSettings.Add(s);
					}
				}
			}

			Populate();
		}

		protected virtual object[] Filter(object[] parameters)
		{
			return parameters;	// No filtering by default
		}

		private void Populate()
		{
			RadioButton rb = null;
			foreach ( String str in m_radioSettings )
			{
				rb = new RadioButton();
				rb.LocalisedLabel = str;
				rb.MarginLeft = GUIMeasurement.DpiPixels(5);
				rb.MarginRight = GUIMeasurement.DpiPixels(5);
				AddChildGadget(rb);
			}

			// After the loop rb is the last button, so only that button gets the bottom margin;
			// with no buttons nothing changes.
			if (rb != null)
				rb.MarginBottom = GUIMeasurement.DpiPixels(5);

			RadioGroup_LayoutCreated();

			// Change notification is switched off while the stored index is applied, so loading
			// the setting does not report a change.
			m_bThrowChange = false;
			SelectedIndex = m_setting;
			m_bThrowChange = true;

			this.label = new Label();
			this.label.StyleName = "settings_gadget_radiogroup_label";
			if ( !string.IsNullOrEmpty( m_pref.Attributes.localised_description ) )
				label.LocalisationCaption = m_pref.Attributes.localised_description;
			else if ( !string.IsNullOrEmpty( m_pref.Attributes.description ) )
				label.Caption = m_pref.Attributes.description;
			else
				label.Caption = m_pref.Attributes.name;
			// Inserted at position 0 so that the caption sits above the buttons.
			AddChildGadget(this.label, 0);
		}

		protected override System.Collections.Generic.IEnumerable< GUIBase > AdditionalGadgets
		{
			get
			{
				return new[] { this.label };
			}
		}

		public object GetSettings()
		{
			// Returns the index as an int, which matches how Initialise reads the value.
			return SelectedIndex;
		}

		public void UpdateValue( Preference _pref )
		{
		}
	}
}
