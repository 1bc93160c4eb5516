/*
 * Edits a comma-separated preference made of the tokens "description" and "parent", in the order
 * of two list items that each hold a checkbox. UpdateGadgets pushes the stored string into the
 * checkboxes and the list order. UpdateSetting rebuilds the string from them whenever an item is
 * moved or a checkbox changes, then raises OnValueChanged. GetSettings rebuilds before returning,
 * and UpdateValue reloads from a new preference value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Layout;
using SolbeTec.Graphics;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Settings
{
    [SettingsGadget(ePrefType.eventlabel_format_gadget)]
    public class EventLabelFormatGadget : StackPanel, ISettingsGadget
    {
        #region Public Variables

        public ref WeakEventStruct<InputValueChanged> OnValueChanged { get => ref m_backing_OnValueChanged; }
        public ref WeakEventStruct<InputValueChanged> OnForceSave { get => ref m_backing_OnForceSave; }

        #endregion

        #region Private Variables

        private String m_currentSetting;
        private CheckBox? m_descCheck;
        private CheckBox? m_parentCheck;
        private ListBox? m_listbox;
        private WeakEventStruct<InputValueChanged> m_backing_OnValueChanged = new WeakEventStruct<InputValueChanged>();
        private WeakEventStruct<InputValueChanged> m_backing_OnForceSave = new WeakEventStruct<InputValueChanged>();
        #endregion

        #region Constructors
        #endregion

        #region Self Function

        public void Initialise(Preference _pref, GMOptionsBase _optionsResourceID)
        {
            StyleName = "settings_gadget_stack_panel_vertical";
            // The value is converted to text. The lookups below assume the layout provides a
            // listbox and both checkboxes.
            m_currentSetting = _pref.value.ToString();
            LayoutManager.AddLayout(this, LayoutManager.RetrieveLayoutID("settings_layout_eventlabel"));
            this.FindGadget<Label>("setting_label").LocalisationCaption = _pref.Attributes.localised_description;

            m_listbox = this.FindGadget<ListBox>("listbox");
            m_listbox.OnGadgetMoved.DoEveryTime((a, b) => UpdateSetting());
            
            m_descCheck = this.FindGadget<CheckBox>("description_check")!;
            // The Tag is the token UpdateSetting appends, so it must match the string
            // UpdateGadgets searches for.
            m_descCheck.Tag = "description";
            m_descCheck.OnValueChanged.DoEveryTime((a) => UpdateSetting());

            
            m_parentCheck = this.FindGadget<CheckBox>("parent_check")!;
            m_parentCheck.Tag = "parent";
            m_parentCheck.OnValueChanged.DoEveryTime((a) => UpdateSetting());

            UpdateGadgets();
        }

        private void UpdateGadgets()
        {
            List<string> splitString = m_currentSetting.Split(',').ToList();
            int desc_pos = splitString.IndexOf("description");
            int parent_pos = splitString.IndexOf("parent");
            // Each checkbox is ticked only if its token appears anywhere in the setting.
            m_descCheck.Checked = desc_pos >= 0;
            m_parentCheck.Checked = parent_pos >= 0;

            // When the first list item does not match the order in the setting (parent first only
            // when it leads the setting), the second item is moved to the top.
            List<GUIBase> firstGadgets = new List<GUIBase>();
            m_listbox.GetListItem(0).FindGadgets(typeof(CheckBox), firstGadgets, true, false, true);
            bool parentFirst = firstGadgets.Count > 0 && firstGadgets[0] == m_parentCheck;
            // Only two items are handled, and parent should lead exactly when "parent" is the
            // first token. For "parent,description" with description on top, item 1 moves to 0.
            // For "description" with parent on top, it also moves. Otherwise the order is left
            // alone.
            if ((parent_pos == 0) != parentFirst)
            {
                GUIBase other = m_listbox.GetListItem(1);
                m_listbox.MoveListItem(other, 0);
            }
        }

        private void UpdateSetting()
        {
            string val = string.Empty;
            // Walks the items from top to bottom, takes the first checkbox in each, and appends
            // its Tag only when it is checked. Parent on top with both ticked gives
            // "parent,description"; nothing ticked gives an empty string.
            foreach (GUIBase item in m_listbox.Items)
            {
                List<GUIBase> gadgets = new List<GUIBase>();
                item.FindGadgets(typeof(CheckBox), gadgets, true, false, true);
                CheckBox box = gadgets.Count > 0 ? gadgets[0] as CheckBox : null;
                if (box != null && box.Checked)
                {
                    if (val.Length > 0)
                    {
                        val += ",";
                    }
                    val += box.Tag?.ToString();
                }
            }
            m_currentSetting = val;
            
            if (this.OnValueChanged.HasListeners)
            {
                OnValueChanged.Throw(m_currentSetting);
            }

            System.Console.WriteLine(m_currentSetting);
        }

        #endregion
        #region Interface Implementations and Virtuals

        public object GetSettings()
        {
            // Rebuilds from the gadgets first, so the returned string reflects the current order
            // and ticks even if no event fired.
            UpdateSetting();
            return m_currentSetting;
        }

        public void UpdateValue(Preference _pref)
        {
            m_currentSetting = _pref.value.ToString();
            UpdateGadgets();
        }
        #endregion
    }
}
