/*
 * Three settings rows that share the "settings_layout_combobox" layout, fill its combo box from a
 * preference's attributes and preselect the stored value. ComboBoxIntGadget stores the chosen
 * option's index. ComboBoxStringArrayGadget reads its options by reflection from a StringArray
 * property of a type given as the first parameter, and ComboBoxStringGadget uses each parameter's
 * text. In each, Initialise captures the preference and options and registers ThisLayoutCreated
 * once before adding the layout and calling LayoutCreated, so the options exist by the time the
 * handler builds the list. The row label prefers the localised description, then the description,
 * then the name.
 */
using SolbeTec.GUI.Layout;
using SolbeTec.Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Core.Utils;

namespace SolbeTec.GUI.Gadgets.Settings
{
    [SettingsGadget(ePrefType.combobox_int)]
    public class ComboBoxIntGadget : StackPanel, ISettingsGadget
    {
        /// <summary>
        /// Option texts in parameter order; their positions become the stored integer value.
        /// </summary>
        private List<string> m_combosettings = new List<string>();
        private ComboBox m_combobox;
        /// <summary>
        /// Index of the option to preselect, read from the preference value; it is not updated when
        /// the user changes the selection, and GetSettings reads the live selection instead.
        /// </summary>
        private int m_setting;
        private Preference m_pref;
        #region Events and Callbacks

        private WeakEventStruct<InputValueChanged> m_backing_OnValueChanged = new WeakEventStruct<InputValueChanged>();
        public ref WeakEventStruct<InputValueChanged> OnValueChanged { get { return ref m_backing_OnValueChanged; } }
        private WeakEventStruct<InputValueChanged> m_backing_OnForceSave = new WeakEventStruct<InputValueChanged>();
        public ref WeakEventStruct<InputValueChanged> OnForceSave { get { return ref m_backing_OnForceSave; } }

        #endregion

        #region Construction

        public ComboBoxIntGadget() { }

        public void Initialise(Preference _pref, GMOptionsBase _optionsResourceID)
        {
            StyleName = "settings_gadget_stack_panel";

            OnRender.DoEveryTime(RenderContent);
            OnLayoutCreated.DoOnce(ThisLayoutCreated);
            m_pref = _pref;
            // The cast unboxes, so the preference value must be a boxed int.
            m_setting = (int)_pref.value;

            if (_pref.Attributes.parameters.Count() > 0)
            {
                for (int i = 0; i < _pref.Attributes.parameters.Count(); i++)
                {
                    // Each parameter is turned into text and later used as a localisation key, not
                    // as displayed text.
                    m_combosettings.Add(_pref.Attributes.parameters[i].ToString());
                }
            }

            // AddLayout is followed by LayoutCreated so the DoOnce handler registered above runs
            // once the child gadgets exist.
            LayoutManager.AddLayout(this, LayoutManager.RetrieveLayoutID("settings_layout_combobox"));
            LayoutCreated();
        }

        private void ThisLayoutCreated()
        {
            var setting_name = this.FindGadget<Label>("setting_name", true);
            if (!string.IsNullOrEmpty(m_pref.Attributes.localised_description))
            {
                setting_name.LocalisationCaption = m_pref.Attributes.localised_description;
            }
            else if (!string.IsNullOrEmpty(m_pref.Attributes.description))
            {
                setting_name.Caption = m_pref.Attributes.description;
            }
            else
            {
                setting_name.Caption = m_pref.Attributes.name;
            }

            m_combobox = this.FindGadget<ComboBox>("setting_value", true);
            if (m_combobox == null) return;

            // Tag holds the position, so with parameters {"low", "medium", "high"} choosing the
            // third label saves 2.
            for (int i = 0; i < m_combosettings.Count; i++)
            {
                Label l = new Label();
                l.LocalisationCaption = m_combosettings[i];
                l.Tag = i;
                m_combobox.AddItem(l);
            }

            RequireRender = true;
            DirtyLayout();

            // Runs after the items exist, since it selects by the index m_setting; a stored 2
            // selects the third item.
            ApplySettings();
            // Forwarding is wired only if listeners are attached when the layout is created.
            if (OnValueChanged.HasListeners)
            {
                m_combobox.OnValueChanged.DoEveryTime((string value) => OnValueChanged.Throw(value));
            }
            RetranslateEventsToGadgets(m_combobox, setting_name);
        }

        #endregion

        #region Methods

        private void ApplySettings()
        {
            m_combobox.SelectionListBox.SelectListItem(m_setting, true);
        }

        /// <summary>
        /// Returns the Tag, which is the index, of the first selected item.
        /// </summary>
        public object GetSettings()
        {
            var selected = m_combobox.SelectionListBox.GadgetSelections.First();
            if (selected != null)
            {
                return (int)selected.Tag;
            }
            return 0;
        }

        public void UpdateValue(Preference _pref)
        {
        }

        #endregion
    }

    [SettingsGadget(ePrefType.combobox_string_array)]
    public class ComboBoxStringArrayGadget : StackPanel, ISettingsGadget
    {
        /// <summary>
        /// Protected members and a virtual ThisLayoutCreated let a subclass supply its own list
        /// building.
        /// </summary>
        protected string m_setting = "";
        protected ComboBox m_combobox;
        protected List<string> m_combosettings = new List<string>();
        protected Preference m_pref;
        #region Events and Callbacks

        private WeakEventStruct<InputValueChanged> m_backing_OnValueChanged = new WeakEventStruct<InputValueChanged>();
        public ref WeakEventStruct<InputValueChanged> OnValueChanged { get { return ref m_backing_OnValueChanged; } }
        private WeakEventStruct<InputValueChanged> m_backing_OnForceSave = new WeakEventStruct<InputValueChanged>();
        public ref WeakEventStruct<InputValueChanged> OnForceSave { get { return ref m_backing_OnForceSave; } }

        #endregion

        #region Construction

        public ComboBoxStringArrayGadget() { }

        public void Initialise(Preference _pref, GMOptionsBase _optionsResourceID)
        {
            StyleName = "settings_gadget_stack_panel";
            OnLayoutCreated.DoOnce(ThisLayoutCreated);

            m_setting = (string)_pref.value;
            m_pref = _pref;
            // With no parameters the method returns before the layout is added and LayoutCreated
            // is called, so the row gets no label or combo box.
            if (_pref.Attributes.parameters.Count() == 0) return;

            // The first parameter must be a Type with a public parameterless constructor; an
            // instance is created so the getter of its property named StringArray can be invoked
            // for the option list.
            Type combo_type = _pref.Attributes.parameters[0] as Type;

            var optionTypeInstance = Activator.CreateInstance(combo_type);

            System.Reflection.PropertyInfo[] properties = combo_type.GetProperties();
            string[] _args = null;
            foreach (var property in properties)
            {
                if (property.Name == "StringArray")
                {
                    _args = property.GetGetMethod().Invoke(optionTypeInstance, null) as string[];
                    break;
                }
            }
            if (_args.Length != 0)
            {
                for (int i = 0; i < _args.Length; i++)
                {
                    m_combosettings.Add(_args[i]);
                }
            }
            LayoutManager.AddLayout(this, LayoutManager.RetrieveLayoutID("settings_layout_combobox"));
            LayoutCreated();
        }

        protected virtual void ThisLayoutCreated()
        {
            var setting_name = this.FindGadget<Label>("setting_name", true);
            if (!string.IsNullOrEmpty(m_pref.Attributes.localised_description))
            {
                setting_name.LocalisationCaption = m_pref.Attributes.localised_description;
            }
            else if (!string.IsNullOrEmpty(m_pref.Attributes.description))
            {
                setting_name.Caption = m_pref.Attributes.description;
            }
            else
            {
                setting_name.Caption = m_pref.Attributes.name;
            }

            m_combobox = this.FindGadget<ComboBox>("setting_value", true);
            if (m_combobox == null) return;

            // Defaults to 0, so a stored value matching no option preselects the first, and if
            // several options match, the last one wins. Example: options {"A", "B"} with stored
            // "C" selects "A".
            int selection_index = 0;
            for (int i = 0; i < m_combosettings.Count; i++)
            {
                Label l = new Label();
                l.Caption = m_combosettings[i];
                if (m_setting == l.Caption)
                {
                    selection_index = i;
                }
                m_combobox.AddItem(l);
            }

            m_combobox.SelectionListBox.SelectListItem(selection_index, true);

            if (OnValueChanged.HasListeners)
            {
                // Only here is m_setting kept in step with the user's choice, and only when
                // listeners exist at layout time.
                m_combobox.OnValueChanged.DoEveryTime((string value) => {
                m_setting = value;
                OnValueChanged.Throw(value);
                });
            }

            RequireRender = true;
            DirtyLayout();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Returns the caption text of the selected label, or the integer 0 when the first
        /// selection is not a Label.
        /// </summary>
        public object GetSettings()
        {
            var selected = m_combobox.SelectionListBox.GadgetSelections.First() as Label;
            if (selected != null)
            {
                return selected.Caption;
            }
            return 0;
        }

        public void UpdateValue(Preference _pref)
        {
        }

        #endregion
    }

    [SettingsGadget(ePrefType.combobox_string)]
    public class ComboBoxStringGadget : StackPanel, ISettingsGadget
    {
        private string m_setting = "";
        private ComboBox m_combobox;
        private List<string> m_combosettings = new List<string>();
        private Preference m_pref;
        #region Events and Callbacks

        private WeakEventStruct<InputValueChanged> m_backing_OnValueChanged = new WeakEventStruct<InputValueChanged>();
        public ref WeakEventStruct<InputValueChanged> OnValueChanged { get { return ref m_backing_OnValueChanged; } }
        private WeakEventStruct<InputValueChanged> m_backing_OnForceSave = new WeakEventStruct<InputValueChanged>();
        public ref WeakEventStruct<InputValueChanged> OnForceSave { get { return ref m_backing_OnForceSave; } }

        #endregion

        #region Construction

        public ComboBoxStringGadget() { }

        public void Initialise(Preference _pref, GMOptionsBase _optionsResourceID)
        {
            StyleName = "settings_gadget_stack_panel";
            OnRender.DoEveryTime(RenderContent);
            OnLayoutCreated.DoOnce(ThisLayoutCreated);
            AcceptsFlow = false;

            m_setting = (string)_pref.value;
            m_pref = _pref;

            // Every parameter's text becomes both an option caption and the value matched against
            // the stored setting.
            foreach (var parameter in _pref.Attributes.parameters)
            {
                m_combosettings.Add(parameter.ToString());
            }

            LayoutManager.AddLayout(this, LayoutManager.RetrieveLayoutID("settings_layout_combobox"));
            LayoutCreated();
        }

        private void ThisLayoutCreated()
        {
            var nameLabel = this.FindGadget<Label>("setting_name", true);
            if (!string.IsNullOrEmpty(m_pref.Attributes.localised_description))
                nameLabel.LocalisationCaption = m_pref.Attributes.localised_description;
            else if (!string.IsNullOrEmpty(m_pref.Attributes.description))
                nameLabel.Caption = m_pref.Attributes.description;
            else
                nameLabel.Caption = m_pref.Attributes.name;

            m_combobox = this.FindGadget<ComboBox>("setting_value", true);
            if (m_combobox == null) return;

            // The index stays 0 when the stored string is absent; as in the array variant, a later
            // duplicate caption overrides an earlier match.
            int selectedIndex = 0;
            int index = 0;
            foreach (var option in m_combosettings)
            {
                var optionLabel = new Label();
                optionLabel.Caption = option;
                if (optionLabel.Caption == m_setting)
                {
                    selectedIndex = index;
                }
                m_combobox.AddItem(optionLabel);
                index++;
            }

            m_combobox.SelectionListBox.SelectListItem(selectedIndex, true);

            if (OnValueChanged.HasListeners)
            {
                // Unlike the array variant, m_setting is not updated here; the chosen value is
                // read back through GetSettings.
                m_combobox.OnValueChanged.DoEveryTime((string value) => OnValueChanged.Throw(value));
            }

            RequireRender = true;
            DirtyLayout();
        }

        #endregion

        #region Methods

        public object GetSettings()
        {
            var selectedLabel = m_combobox.SelectionListBox.GadgetSelections.First() as Label;
            // The cast to object lets the conditional mix the caption string with the integer
            // fallback 0.
            return selectedLabel != null ? selectedLabel.Caption : (object)0;
        }

        public void UpdateValue(Preference _pref)
        {
        }

        #endregion
    }
}
