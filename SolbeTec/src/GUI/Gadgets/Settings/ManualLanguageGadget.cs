/*
 * Lists in a combo box each available language for which ManualRSSFeed reports a module URI, and
 * keeps the chosen entry's caption as the setting. Initialise reads the preference value as a
 * string, registers the one-time layout handler and attaches the
 * "settings_layout_manual_language_selection" layout. The handler hooks selection changes to
 * Combobox_Updated and calls RefreshLanguages. RefreshLanguages builds the entries and puts each
 * URI in its label's Tag. It then pre-selects the entry whose caption equals the held setting, or
 * else the first entry.
 */
using System.Collections.Generic;
using Core.CoreOS.FileAPI;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.FileAPI;
using SolbeTec.GUI.Gadgets.Settings;
using SolbeTec.GUI.Layout;
using SolbeTec.Resources;
using SolbeTec.Utils;

namespace SolbeTec.GUI.Gadgets.Settings
{
    [SettingsGadget(ePrefType.manual_language_gadget)]
    class ManualLanguageGadget : StackPanel, ISettingsGadget
    {
        /// <summary>
        /// Holds a caption such as "X / Y" built from a language tuple (X, Y), not the URI kept in
        /// the label's Tag.
        /// </summary>
        private string m_setting;
        private bool m_supressWarning;

        private ComboBox? m_ComboBox;

        public ref WeakEventStruct<InputValueChanged> OnValueChanged
        {
            get
            {
                return ref m_backing_OnValueChanged;
            }
        }
        private WeakEventStruct<InputValueChanged> m_backing_OnValueChanged = new WeakEventStruct<InputValueChanged>();

        public ref WeakEventStruct<InputValueChanged> OnForceSave
        {
            get
            {
                return ref m_backing_OnForceSave;
            }
        }
        private WeakEventStruct<InputValueChanged> m_backing_OnForceSave = new WeakEventStruct<InputValueChanged>();

        public void Initialise(Preference _pref, GMOptionsBase _optionsResourceID)
        {
            OnRender.DoEveryTime(RenderContent);
            OnLayoutCreated.DoOnce(ThisLayoutCreated);
            // Using as gives null instead of throwing for a non-string value; null matches no
            // caption, so the first entry is selected.
            m_setting = _pref.value as string;
            ResizeMode = eStackPanelResizeMode.ResizeAll;
            AddLayout(LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID("settings_layout_manual_language_selection")));
            LayoutCreated();
        }

        private void ThisLayoutCreated()
        {
            m_ComboBox = FindGadget<ComboBox>("setting_value", true);
            // If the layout has no such combo box, RefreshLanguages still builds the list but
            // populates nothing.
            if (m_ComboBox != null)
            {
                m_ComboBox.OnSelectionChange.DoEveryTime(Combobox_Updated);
            }

            RefreshLanguages();
        }

        /// <summary>
        /// Performs the population of the language 
        /// </summary>
        private void RefreshLanguages()
        {
            var languages = new List<KeyValuePair<string, string>>();

            foreach ((string, string) languageTuple in SolbeTec.Core.Utils.Language.AvailableLanguages)
            {
                var countryCode = ManualRSSFeed.GetCountryCode(languageTuple.Item1);
                var docsuri = ManualRSSFeed.GetModule(countryCode)?.Uri;

                // A language is skipped when GetModule returns null or its Uri is null.
                if (docsuri != null)
                {
                    var pair = new KeyValuePair<string, string>($"{languageTuple.Item1} / {languageTuple.Item2}", docsuri);
                    languages.Add(pair);
                }
            }

            if (m_ComboBox != null)
            {
                // The list is cleared first so calling this again does not duplicate entries.
                m_ComboBox.SelectionListBox.RemoveAllListItems(false);

                bool foundSelection = false;
                foreach (var lang in languages)
                {
                    Label? label = new Label(lang.Key);
                    label.Tag = lang.Value;
                    m_ComboBox.AddItem(label);

                    // This is an exact, case-sensitive comparison against the full caption.
                    if (lang.Key == m_setting)
                    {
                        foundSelection = true;
                        m_ComboBox.SelectionListBox.SelectSingleListItem(m_setting);
                    }
                }

                if (!foundSelection)
                {
                    /// default to first
                    m_ComboBox.SelectionListBox.SelectFirstItem();
                }

                // Forwarding is attached only if OnValueChanged already has listeners at this
                // point.
                if (OnValueChanged.HasListeners)
                {
                    m_ComboBox.OnValueChanged.DoEveryTime((string value) => { OnValueChanged.Throw(value); });
                }
            }
        }

        /// <summary>
        /// Only Label items update the setting, and only with their caption.
        /// </summary>
        private void Combobox_Updated(GUIBase _item)
        {
            if (_item is Label l)
            {
                m_setting = l.Caption;
            }
        }


        #region ISettingsGadget

        public object GetSettings()
        {
            return m_setting;
        }

        public void UpdateValue(Preference _pref)
        {
        }

        #endregion
    }
}
