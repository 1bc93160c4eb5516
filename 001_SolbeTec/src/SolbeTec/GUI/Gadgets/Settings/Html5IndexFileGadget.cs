/*
 * Offers one drop-down for picking the HTML index file. It lists any fixed choices from the
 * preference attributes, then a default entry, then every included project file ending in .html or
 * .htm. The list and its selection are built once when the layout is created. The label is taken
 * from the localised description, the description or the name, in that order. GetSettings returns
 * the chosen entry's caption, or its localisation key for the default entry, and UpdateValue
 * leaves the display as it is.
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
    [SettingsGadget(ePrefType.HTML5IndexFile, null)]
    public class Html5IndexFileGadget : StackPanel, ISettingsGadget
    {
        public WeakEvent<InputValueChanged> OnValueChanged { get; set; }
        
        private string m_setting = "";
        private ComboBox m_combobox = null;
		private List<string> m_combosettings = new List<string>();
		private Preference m_pref;

        public WeakEvent<InputValueChanged> OnForceSave { get; set; }
        public Html5IndexFileGadget()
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
				// Attribute parameters take the first positions, so the default entry's index
				// later equals their count; with none, the default entry is entry 0.
				for (int index=0; index<_pref.Attributes.parameters.Count();++index)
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

            foreach (GMIncludedFile include in ProjectInfo.Current.IncludedFiles)
			{
			    string ext = RalvoVel.GetExtension(include.name); 
			    string name = RalvoVel.Combine(include.filePath, include.name);
			    // Example: a file whose combined path is datafiles/web/index.html, with a
			    // forward-slash separator, is listed as web/index.html.
			    name = name.Replace("datafiles"+RalvoVel.DirectorySeparatorChar, "");
				if (".html" == ext || ".htm" == ext)
				{
				    m_combosettings.Add(name);
	    		}
	    	}
            		
			// Assign which combo box entry item is active
			int list_index = 0;
			// The stored value is stripped of the same prefix, so it matches whether or not it was
			// saved with it. If nothing matches, the first entry stays selected; if several match,
			// the last one wins.
			string comparison = m_setting.Replace("datafiles"+RalvoVel.DirectorySeparatorChar, "");
			for(int i=0; i<m_combosettings.Count; ++i)
			{
				Label setcaption = new Label();
				setcaption.Caption = m_combosettings[i];
				// The default entry gets the "use_default" localisation key, which GetSettings
				// returns in place of its caption.
				if (i == default_index)
					setcaption.LocalisationCaption = "use_default";
				if (comparison == setcaption.Caption)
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
            // An empty list returns an empty string, and so does a selected item that is not a
            // Label.
            if (m_combobox.SelectionListBox.ItemCount == 0)
                return "";
            Label currentsetting = m_combobox.SelectionListBox.GadgetSelections.First() as Label;
            // A localised entry saves its localisation key rather than the shown caption, so the
            // default entry saves "use_default".
            if (currentsetting != null)
            	if (String.IsNullOrEmpty(currentsetting.LocalisationCaption))
            		return currentsetting.Caption;
            	else
            		return currentsetting.LocalisationCaption;
            else
                return "";
        }

        /// <summary>
        /// Does nothing, so the selection shown is the one set when the layout was created or
        /// chosen by the user since.
        /// </summary>
        public void UpdateValue(Preference _pref)
        {
        }
    }
}
