using System;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Graphics;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Settings
{
    /// <summary>
    /// Font chooser that validates each new pick and falls back to the previous font if the pick
    /// fails.
    /// </summary>
    [SettingsGadget(ePrefType.combobox_font)]
    public class FontComboBoxGadget : ComboBoxStringArrayGadget, ISettingsGadget
    {
        protected override void ThisLayoutCreated()
        {
            Label nameLabel = this.FindGadget<Label>("setting_name");
            if (!string.IsNullOrEmpty(m_pref.Attributes.localised_description))
            {
                nameLabel.LocalisationCaption = m_pref.Attributes.localised_description;
            }
            else if (!string.IsNullOrEmpty(m_pref.Attributes.description))
            {
                nameLabel.Caption = m_pref.Attributes.description;
            }
            else
            {
                nameLabel.Caption = m_pref.Attributes.name;
            }

            m_combobox = this.FindGadget<ComboBox>("setting_value");

            if (m_combobox == null)
            {
                return;
            }

            // If the stored setting is not in the list, the first item is selected.
            int checkItemPos = 0;
            for (int i = 0; i < m_combosettings.Count; i++)
            {
                // add to the combobox
                Label item = new Label();
                item.Caption = m_combosettings[i];

                // should we mark if the combo box for this index?
                if (m_setting == item.Caption)
                {
                    checkItemPos = i;
                }

                m_combobox.AddItem(item);
            }

            // select the fonts we want - the default will be special but will get displayed wrongly...
            m_combobox.SelectionListBox.SelectListItem(checkItemPos, true);

            // listen for changes
            
            if (this.OnValueChanged.HasListeners)
            {
                // Validation is wired only when a listener already exists. Otherwise combo changes
                // never reach m_setting.
                m_combobox.OnValueChanged.DoEveryTime(value => VerifyFont(value));
            }

            // add an event to update this gadget as the language changes
            Language.OnLanguageChanged.DoEveryTime(OnLanguageChanged);

            m_combobox.OnDestroyed.DoOnce(delegate(GUIBase _)
            {
                // The language handler is detached when the combobox is destroyed, so the static
                // event does not keep this gadget alive.
                Language.OnLanguageChanged.Remove(OnLanguageChanged);
            });

            this.RequireRender = true;
            this.DirtyLayout();
        }


        private void OnLanguageChanged(string _language)
        {
            // reset the core setting to the default         
            m_setting = FontManager.DefaultFontFamily;

            // no need to do the ui if the combobox has been destroyed
            if (!m_combobox.Destroyed)
            {
                m_combobox.SelectionListBox.SelectListItems(new(){m_setting}, true);
            }

            RequireRender = true;
            DirtyLayout();
        }

        private void VerifyFont(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                // An empty selection is treated as an error and throws, rather than being ignored.
                throw new ArgumentNullException(nameof(value));
            }
            
            if (FontManager.ValidateFontByName(value))
            {
                // it is OK - update the settings etc
                m_setting = value;
                OnValueChanged.Throw(value);
            }
            else
            {
                // The combobox goes back to the last valid font before the warning is shown, so
                // the setting and the UI stay in agreement.
                m_combobox.SelectionListBox.SelectListItems(new() { m_setting }, true);
                // report problem
                MessageDialog.ShowWarning("Dialog_Warning", "ErrorLoadingFont", new string[] { value });
            }
        }
    }
}
