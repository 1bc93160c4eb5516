/*
 * Provides the settings gadget for the mac_provisioning preference. Initialise keeps the
 * preference and its value cast to string, registers a one-time layout handler, then attaches the
 * "settings_layout_mac_provisioning" layout and calls LayoutCreated. That handler finds the
 * refresh button, the value combo box and the caption label, and fills in the caption. It also
 * makes each combo box change overwrite the held string that GetSettings returns. The refresh
 * handler runs once at that point and again on every click of the refresh button.
 */
using System.Runtime.CompilerServices;
using Core.CoreOS.FileAPI;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Layout;
using SolbeTec.Resources;
using SolbeTec.Utils;
using SolbeTec.FileAPI;
using SolbeTec.GUI.Gadgets.Settings;

namespace SolbeTec.GUI.Gadgets.Settings
{
    [SettingsGadget(ePrefType.mac_provisioning)]
    public class MacProvisioningGadget : Group, ISettingsGadget
    {
        private Button? m_refreshButton;
        private ComboBox? m_combobox;
        private Label? m_label;

        /// <summary>
        /// Held value returned by GetSettings; each combo box change replaces it.
        /// </summary>
        private string m_setting;
        private Preference m_pref;

        /// <summary>
        /// Returned by ref so subscribers reach the stored field rather than a copy of it.
        /// </summary>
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

            // The cast lets a null value through but throws if the value is some other type.
            m_setting = (string)_pref.value!;
            m_pref = _pref;

            LayoutManager.AddLayout(this, LayoutManager.RetrieveLayoutID("settings_layout_mac_provisioning"));
            LayoutCreated();
        }

        private void ThisLayoutCreated()
        {
            m_refreshButton = FindGadget<Button>("refresh", true);
            m_combobox = FindGadget<ComboBox>("setting_value", true);
            m_label = FindGadget<Label>("setting_label", true);

            // The caption falls back in order: localised description, then plain description, then
            // the preference name.
            if (!string.IsNullOrEmpty(m_pref.Attributes.localised_description))
            {
                m_label!.LocalisationCaption = m_pref.Attributes.localised_description;
            }
            else if (!string.IsNullOrEmpty(m_pref.Attributes.description))
            {
                m_label!.Caption = m_pref.Attributes.description;
            }
            else
            {
                m_label!.Caption = m_pref.Attributes.name;
            }

            m_combobox!.OnValueChanged.DoEveryTime(delegate(string value)
            {
                m_setting = value;
            });

            // This is tested only once, here, so listeners added to OnValueChanged later get no
            // forwarding from the combo box.
            if (OnValueChanged.HasListeners)
            {
                m_combobox!.OnValueChanged.DoEveryTime(delegate(string value)
                {
                    OnValueChanged.Throw(value);
                });
            }

            RefreshClicked();
            m_refreshButton!.OnButtonClick.DoEveryTime(RefreshClicked);
        }

        private void RefreshClicked()
        {
        }

        #region ISettingsGadget

        public object GetSettings()
        {
            return m_setting!;
        }

        public void UpdateValue(Preference _pref)
        {
        }
        #endregion
    }
}
