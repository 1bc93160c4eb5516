/*
 * Offers a drop-down for picking a function from the project's extensions. It lists any fixed
 * choices from the preference attributes, then a default entry, then the name of every extension
 * function that takes exactly six arguments. The label text, list building and selection follow
 * the same steps as the index file gadget. Here, though, the stored value is compared with the
 * captions unchanged, and GetSettings always returns the caption. UpdateValue does nothing, so the
 * list reflects the project only as it was when the layout was created.
 */
using System;
using System.Collections.Generic;
using SolbeTec.GUI.Gadgets;

using SolbeTec.GUI;
using SolbeTec.GUI.Layout;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using System.Linq;

namespace SolbeTec.GUI.Gadgets.Settings
{
    [SettingsGadget(ePrefType.HTML5LoadingConfigs, null)]
    public class Html5LoadingGadget : StackPanel, ISettingsGadget
    {
        public WeakEvent<InputValueChanged> OnValueChanged { get; set; }
        
        private string m_setting = "";
        private ComboBox m_combobox = null;
		private List<string> m_combosettings = new List<string>();
		private Preference m_pref;

        public WeakEvent<InputValueChanged> OnForceSave { get; set; }
        public Html5LoadingGadget()
        {
       }

        public void Initialise(Preference _pref, GMOptionsBase _optionsResourceID)
        {
            this.StyleName = "settings_gadget_stack_panel";
            OnRender += RenderContent;
            OnLayoutCreated += ThisLayoutCreated;

            m_setting = (string)_pref.value;
			m_pref = _pref;

			// fill up the combobox with the preference default options
			if (_pref.Attributes.parameters.Count() > 0)
			{
				// Fixed choices fill the first positions, so the default entry lands at the index
				// equal to their count; with none, it is entry 0.
				for (int index=0; index<_pref.Attributes.parameters.Count(); ++index)
					m_combosettings.Add(((object[])_pref.Attributes.parameters)[index].ToString());
			}

            // Define the layout of the combobox
            ResourceID comboboxlayout = LayoutManager.RetrieveLayoutID("settings_layout_combobox");
            AddLayout(LayoutManager.RetrieveLayout(comboboxlayout), null);
            LayoutCreated();
        }

        private void ThisLayoutCreated()
        {
            OnLayoutCreated.RemoveThis();
            Label label = FindGadget<Label>("setting_name",true);
            if (!String.IsNullOrEmpty(m_pref.Attributes.localised_description))
            	label.LocalisationCaption = m_pref.Attributes.localised_description;
            else
            if (!String.IsNullOrEmpty(m_pref.Attributes.description))
            	label.Caption = m_pref.Attributes.description;
            else
            	label.Caption = m_pref.Attributes.name;
            
            m_combobox = FindGadget<ComboBox>("setting_value",true);
            if (m_combobox == null) return;

			int default_index = m_combosettings.Count;
			m_combosettings.Add("<use default>");

           foreach (ResourceBase extensionResource in ProjectInfo.Current.GetResources(ContainerSorting.OfType<GMExtension>, true))
           {
               GMExtension extension = extensionResource as GMExtension;
               foreach (GMExtensionFile exfile in extension.files)
               foreach (GMExtensionFunction exfn in exfile.functions)
               {
                    // Only the argument count is checked, so functions with the same name in
                    // different extensions each get their own entry.
                    if (exfn.args.Count == 6) 
                    {
                        m_combosettings.Add(exfn.name);
                    }
               }
           }
            		
			// Assign which combo box entry item is active
			int list_index = 0;
			for(int i=0; i<m_combosettings.Count; ++i)
			{
				Label setcaption = new Label();
				setcaption.Caption = m_combosettings[i];
				// Unlike the index file gadget, this one saves the caption, so the default entry
				// saves its shown text and not the "use_default" key.
				if (i == default_index)
					setcaption.LocalisationCaption = "use_default";
				// The stored name must equal a caption exactly. With no match the first entry
				// stays selected, and with duplicate names the last match is selected.
				if (m_setting == setcaption.Caption)
					list_index = i;
				m_combobox.AddItem(setcaption);
			}
			
            m_combobox.SelectionListBox.SelectListItem(list_index);
			// add event handlers for layout gadgets
	        if (OnValueChanged != null)
	        	m_combobox.OnValueChanged += delegate (string value)
		        {
		        	OnValueChanged.Throw(value);
		        };
        }

        public object GetSettings()
        {
            if (m_combobox.SelectionListBox.ItemCount == 0)
                return "";
            // Only the first selected item is read; an empty list or a selection that is not a
            // Label gives an empty string.
            Label currentsetting = m_combobox.SelectionListBox.GadgetSelections.First() as Label;
            if (currentsetting != null)
                return currentsetting.Caption;
            else
                return "";
        }

        public void UpdateValue(Preference _pref)
        {
        }
    }
}
