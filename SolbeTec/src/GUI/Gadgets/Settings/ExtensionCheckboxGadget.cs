/*
 * A settings checkbox that, when ticked, looks for an extension with a configured package id among
 * the loaded extension resources. If none is found, it asks the user whether to get one.
 * Initialise picks the label, reads the extension details from the preference parameters, then
 * loads the checked state with change events suppressed. Ticking by the user runs
 * CheckExtensionExists through OnValueChanged.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Layout;
using SolbeTec.Plugins;
using SolbeTec.Resources;

using Boolean = bool;

#nullable enable

namespace SolbeTec.GUI.Gadgets.Settings
{
    [SettingsGadget(ePrefType.extension_checkbox)]
    public class ExtensionCheckboxGadget : CheckBox, ISettingsGadget
    {
        private WeakEventStruct<InputValueChanged> m_backing_OnForceSave = new WeakEventStruct<InputValueChanged>();

        public ExtensionCheckboxGadget() { }

        public ref WeakEventStruct<InputValueChanged> OnForceSave { get => ref m_backing_OnForceSave; }

        private string? mExtensionNotFoundMessage;
        private string? mExtensionPackageId;
        private string? mExtensionPackageStagingId;
        private string? mExtensionPackageUrl;
        private string? mExtensionPackageStagingUrl;
        private string? mAddOnOptionPath;

        public void Initialise(Preference _pref, GMOptionsBase _optionsResourceID)
        {
            StyleName = "settings_checkbox";

            // The label falls back from the localised description to the plain description, then
            // to the preference name.
            if (!string.IsNullOrEmpty(_pref.Attributes.localised_description))
            {
                LocalisedLabel = _pref.Attributes.localised_description;
            }
            else if (!string.IsNullOrEmpty(_pref.Attributes.description))
            {
                Label = _pref.Attributes.description;
            }
            else
            {
                Label = _pref.Attributes.name;
            }

            var parameters = _pref.Attributes.parameters;

            // Five parameters: message, staging id, id, staging url and url. Three parameters:
            // message, id (also used as the staging id) and an add-on options path. Any other
            // count leaves all of them null.
            if (parameters.Length == 5)
            {
                mExtensionNotFoundMessage = parameters[0] as string;
                mExtensionPackageStagingId = parameters[1] as string;
                mExtensionPackageId = parameters[2] as string;
                mExtensionPackageStagingUrl = parameters[3] as string;
                mExtensionPackageUrl = parameters[4] as string;
            }
            else if (parameters.Length == 3)
            {
                mExtensionNotFoundMessage = parameters[0] as string;
                mExtensionPackageId = parameters[1] as string;
                mExtensionPackageStagingId = mExtensionPackageId;
                mAddOnOptionPath = parameters[2] as string;
            }

            // Registered before UpdateValue, which suppresses this event, so loading the stored
            // value never opens the dialog.
            OnValueChanged.DoEveryTime(CheckExtensionExists);
            this.UpdateValue(_pref);
        }

        private void CheckExtensionExists(string _value)
        {
            // Only the exact text "True" starts the check; unticking does nothing here.
            if ("True" == _value)
            {
                Boolean bFound = false;

                foreach (var extension in ResourcesHelper.RetrieveResourceListByType<GMExtension>())
                {
                    // Either id counts as a match; in the three-parameter form both hold the same
                    // id.
                    if (mExtensionPackageId == extension.packageId || mExtensionPackageStagingId == extension.packageId)
                    {
                        bFound = true;
                        break;
                    }
                }

                if (!bFound)
                {
                    ConfirmDialog.ShowDialog("YesNoDialog", _result =>
                    {
                        if (_result == ConfirmDialog.eResult.Yes)
                        {
                            // With an add-on path, the options editor opens at that path and the
                            // extension is installed through a command. Otherwise the marketplace
                            // opens at the staging or release url, chosen by the debug marketplace
                            // preference.
                            if (mAddOnOptionPath != null)
                            {
                                Command.execute("open_options_editor", null, null, null, mAddOnOptionPath);
                                Command.execute("install_addon_extension", mExtensionPackageId);
                            }
                            else
                            {
                                if (PreferencesManager.Get<Boolean>("machine.General Settings.Debug.Server.DebugMarketplace"))
                                {
                                    Command.execute("open_marketplace", mExtensionPackageStagingUrl);
                                }
                                else
                                {
                                    Command.execute("open_marketplace", mExtensionPackageUrl);
                                }
                            }
                        }
                        else
                        {
                            // Declining unticks the box, so the setting stays off.
                            Checked = false;
                        }
                    }, mExtensionNotFoundMessage);
                }
            }
        }

        public object GetSettings()
        {
            return Checked;
        }

        public void UpdateValue(Preference _pref)
        {
            Boolean bChecked = false;
            
            // A boxed bool is used directly. Anything else is parsed from its text, and an
            // unparseable value leaves the box unticked.
            if (_pref.value is Boolean)
            {
                bChecked = (Boolean)_pref.value;
            }
            else
            {
                Boolean.TryParse(_pref.value.ToString(), out bChecked);
            }
            
            this.OnValueChanged.TemporarilyDisableAndDo(() => { this.Checked = bChecked; });
        }
    }
}
