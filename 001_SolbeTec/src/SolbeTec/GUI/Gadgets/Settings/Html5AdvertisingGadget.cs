/*
 * Edits up to five pairs of advertising key and ad type and stores them as one pipe-separated
 * string preference. Initialise fills the list of type names and builds the layout, which finds
 * the five text boxes and five combo boxes and loads each combo box with those names. It then
 * parses the stored preference into the controls through UpdateValue. GetSettings rebuilds the
 * string from the controls and saves each type as its index in the type list. Every key or type
 * edit is passed on through OnValueChanged.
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
    [SettingsGadget(ePrefType.HTML5Advertising, null)]
    public class Html5AdvertisingGadget : Group, ISettingsGadget
    {
        public WeakEvent<InputValueChanged> OnValueChanged { get; set; }
        public WeakEvent<InputValueChanged> OnForceSave { get; set; }

        private string m_setting = "";
        /// <summary>
        /// Pair n is keyn with typen and fills positions 2n and 2n+1 of the saved string, so the
        /// five pairs must stay in this order in both GetSettings and UpdateValue.
        /// </summary>
        private TextBox m_key0 = null, m_key1 = null, m_key2 = null, m_key3 = null, m_key4 = null;
        private ComboBox m_type0 = null, m_type1 = null, m_type2 = null, m_type3 = null, m_type4 = null;
        private List<string> m_keys = new List<string>();
        private List<string> m_types = new List<string>();


        public Html5AdvertisingGadget()
        {
        }


        public void Initialise(Preference _pref, GMOptionsBase _optionsResourceID)
        {
            OnRender += RenderContent;
            OnLayoutCreated += ThisLayoutCreated;

            m_setting = (string)_pref.value;
            this.StyleName = "html5advertising_style";

            // The type names must exist before the layout is created, because ThisLayoutCreated
            // copies them into each combo box.
            SetTypes();
        
            ResourceID layoutResource = LayoutManager.RetrieveLayoutID("settings_layout_html5advertising");
            AddLayout(LayoutManager.RetrieveLayout(layoutResource), null);
            LayoutCreated();
            // Runs after LayoutCreated so that the text boxes and combo boxes it writes to have
            // already been found.
            UpdateValue(_pref);
        }

        private void ThisLayoutCreated()
        {
            OnLayoutCreated.RemoveThis();
            m_key0 = FindGadget<TextBox>("key0",true);
            m_type0 = FindGadget<ComboBox>("type0",true);
            m_key1 = FindGadget<TextBox>("key1",true);
            m_type1 = FindGadget<ComboBox>("type1",true);
            m_key2 = FindGadget<TextBox>("key2",true);
            m_type2 = FindGadget<ComboBox>("type2",true);
            m_key3 = FindGadget<TextBox>("key3",true);
            m_type3 = FindGadget<ComboBox>("type3",true);
            m_key4 = FindGadget<TextBox>("key4",true);
            m_type4 = FindGadget<ComboBox>("type4",true);
            
            SetComboBox(m_type0);
            SetComboBox(m_type1);
            SetComboBox(m_type2);
            SetComboBox(m_type3);
            SetComboBox(m_type4);
                        
            // If OnValueChanged is still null here, no forwarding handlers are attached and edits
            // are not reported.
            if (OnValueChanged != null)
            {
                if (m_key0 != null)
                    m_key0.OnValueChanged += delegate(string value)
                    {
                        OnValueChanged.Throw(value);
                    };
                if (m_key1 != null)
                    m_key1.OnValueChanged += delegate(string value)
                    {
                        OnValueChanged.Throw(value);
                    };
                if (m_key2 != null)
                    m_key2.OnValueChanged += delegate(string value)
                    {
                        OnValueChanged.Throw(value);
                    };
                if (m_key3 != null)
                    m_key3.OnValueChanged += delegate(string value)
                    {
                        OnValueChanged.Throw(value);
                    };
                if (m_key4 != null)
                    m_key4.OnValueChanged += delegate(string value)
                    {
                        OnValueChanged.Throw(value);
                    };
                                                                                                
                if (m_type0 != null)
                    m_type0.OnValueChanged += delegate(string value)
                    {
                        OnValueChanged.Throw(value);
                    };
                if (m_type1 != null)
                    m_type1.OnValueChanged += delegate(string value)
                    {
                        OnValueChanged.Throw(value);
                    };
                if (m_type2 != null)
                    m_type2.OnValueChanged += delegate(string value)
                    {
                        OnValueChanged.Throw(value);
                    };
                if (m_type3 != null)
                    m_type3.OnValueChanged += delegate(string value)
                    {
                        OnValueChanged.Throw(value);
                    };
                if (m_type4 != null)
                    m_type4.OnValueChanged += delegate(string value)
                    {
                        OnValueChanged.Throw(value);
                    };
            }
        }

        public object GetSettings()
        {
            
            // Example: key0 is " abc " with the third type chosen, and the other pairs are empty
            // with nothing selected; this gives "abc|2|" followed by eight pipes, because every
            // pair adds two separators, including a trailing one. Keys are trimmed here but not
            // when loaded. A key must not contain a pipe, since that adds a section and
            // UpdateValue would then reject the whole string.
            string settings = m_key0.Text.Trim() + "|" + GetType(m_type0) + "|" + 
                                m_key1.Text.Trim() + "|" + GetType(m_type1) + "|" + 
                                m_key2.Text.Trim() + "|" + GetType(m_type2) + "|" + 
                                m_key3.Text.Trim() + "|" + GetType(m_type3) + "|" + 
                                m_key4.Text.Trim() + "|" + GetType(m_type4) + "|";
            
            return settings;
        }

        public void UpdateValue(Preference _pref)
        {
            string[] sections = _pref.value.ToString().Split('|');
            
            // Five pairs give ten fields plus the empty string after the trailing pipe, so a valid
            // value splits into eleven sections; any other count leaves all controls unchanged.
            if (sections.Length != 5*2 + 1)
                return;
            
            int selection = 0;

            m_key0.Text = sections[0];
            // An empty or non-numeric type field fails to parse and leaves that combo box's
            // current selection in place.
            if (Int32.TryParse(sections[1], out selection))
                m_type0.SelectionListBox.SelectListItem(selection);

            
            m_key1.Text = sections[2];
            if (Int32.TryParse(sections[3], out selection))
                m_type1.SelectionListBox.SelectListItem(selection);
                
            m_key2.Text = sections[4];
            if (Int32.TryParse(sections[5], out selection))
                m_type2.SelectionListBox.SelectListItem(selection);

            m_key3.Text = sections[6];
            if (Int32.TryParse(sections[7], out selection))
                m_type3.SelectionListBox.SelectListItem(selection);

            m_key4.Text = sections[8];
            if (Int32.TryParse(sections[9], out selection))
                m_type4.SelectionListBox.SelectListItem(selection);

        }
        
        /// <summary>
        /// The saved type is the position in this list, from Banner at 0 to Interstitial at 5, so
        /// reordering or inserting names changes the meaning of stored values.
        /// </summary>
        private void SetTypes()
        {
            m_types.Add("Banner");
            m_types.Add("MRect");
            m_types.Add("Full Banner");
            m_types.Add("Leaderboard");
            m_types.Add("Sky Scraper");
            m_types.Add("Interstitial");
        }
        
        private void SetComboBox(ComboBox _box)
        {
            foreach (string item in this.m_types)
            {
                Label label = new Label();
                label.Caption = item;
                _box.AddItem(label);
            }
        }
        
        private string GetType(ComboBox _box)
        {
            // With nothing selected, the type field is empty, which UpdateValue later skips; with
            // a selection, it is the index of the first selected item.
            if (_box.SelectionListBox.GadgetSelections.Count > 0)
                return _box.SelectionListBox.GetListItemIndex(_box.SelectionListBox.GadgetSelections.First()).ToString();
            return "";
        }
		
	}
}
