/*
 * A checkbox row for boolean preferences that can ask for confirmation when the user switches it
 * on or off, and put the value back if they decline. Initialise sets the label and reads four
 * optional message keys and flag strings from the preference parameters. It then loads the stored
 * value and applies forced-logout and licence locks without raising change events. After that,
 * each user toggle passes through ShowWarningPredicate and opens a Yes/No dialog whose callback
 * reverts the box on No. HotkeyChordWarningCheckbox shows its warning only while remapped chord
 * hotkeys exist in the Global or Text Editor collections.
 */
using System;
using System.Linq;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Layout;
using SolbeTec.Resources;
using SolbeTec.User;
using SolbeTec.Core.Utils;

namespace SolbeTec.GUI.Gadgets.Settings
{
    [SettingsGadget(ePrefType.boolean)]
    public class CustomCheckbox : CheckBox, ISettingsGadget
    {
        /// <summary>
        /// Localisation keys for the dialog text and the confirm choice when checking and when
        /// unchecking; null leaves that direction without a dialog.
        /// </summary>
        private string mCheckOnMessage = null;
        private string mCheckOnMessageChoice = null;
        private string mCheckOffMessage = null;
        private string mCheckOffMessageChoice = null;

        /// <summary>
        /// The dialog currently shown, or null once it has been destroyed.
        /// </summary>
        private ConfirmDialog mDialog;
        /// <summary>
        /// True while a callback sets Checked itself, so the change handler skips that change
        /// instead of prompting again.
        /// </summary>
        private bool mReverting = false;

        // Optionally replace (must be before Initialise call)
        protected Func<bool> ShowWarningPredicate { get; set; } = () => true;

        #region Events and Callbacks

        public ref WeakEventStruct<InputValueChanged> OnForceSave { get { return ref m_backing_OnForceSave; } }

        private WeakEventStruct<InputValueChanged> m_backing_OnForceSave = new WeakEventStruct<InputValueChanged>();
        /// <summary>
        /// Run with the dialog result; the change handler reads these properties only when a dialog
        /// returns, so a subclass can swap them after base initialisation.
        /// </summary>
        protected Action<ConfirmDialog.eResult> OnCallback { get; set; }
        protected Action<ConfirmDialog.eResult> OffCallback { get; set; }

        #endregion

        #region Construction

        public CustomCheckbox()
        {
        }

        public void Initialise(Preference _pref, GMOptionsBase _optionsResourceID)
        {
            StyleName = "settings_checkbox";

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

            // The four message keys are taken only when at least four parameters exist, in the
            // order on-message, on-choice, off-message, off-choice.
            if (_pref.Attributes.parameters != null && _pref.Attributes.parameters.Length >= 4)
            {
                mCheckOnMessage = _pref.Attributes.parameters[0] as string;
                mCheckOnMessageChoice = _pref.Attributes.parameters[1] as string;
                mCheckOffMessage = _pref.Attributes.parameters[2] as string;
                mCheckOffMessageChoice = _pref.Attributes.parameters[3] as string;
            }

            if (_pref.Attributes.parameters != null && _pref.Attributes.parameters.Length > 0)
            {
                // All parameters, including the message slots, are scanned for flag strings;
                // non-strings are skipped.
                foreach (var obj in _pref.Attributes.parameters)
                {
                    string param = obj as string;
                    if (param != null && param is string)
                    {

                        if (param == "isReadOnly")
                        {
                            //this stops us from clicking in it
                            Deactivated = true;
                            //this causes the box to render greyed out
							ReadOnly = true;
                        }
                        else if (param.StartsWith("tooltip:"))
                        {
                            // Example: "tooltip:my_key" gives the description key "my_key",
                            // captioned by the localised description.
                            ToolTipLocalisationCaption = _pref.Attributes.localised_description;
                            ToolTipLocalisationDescription = param.Substring("tooltip:".Length);
                        }
                    }
                }
            }

            bool bChecked = false;
            // Non-bool values are parsed from text; an unparsable value leaves bChecked false, as
            // TryParse sets it false on failure.
            if (_pref.value is bool) bChecked = (bool)_pref.value;
            else bool.TryParse(_pref.value.ToString(), out bChecked);

            //special case for force logout on exit
            var forcelogoutonexitpref = _pref.name == "machine.General Settings.LogoutOnExit";
            // When the IDE forces logout on exit, this one preference shows as checked and cannot
            // be changed.
            if(forcelogoutonexitpref && IDE.ForceLogoutOnExit)
            {
                bChecked = true;
                ReadOnly = true;
                Deactivated = true;
            }

            // Don't throw the state changes on these initialise bools
            OnValueChanged.TemporarilyDisableAndDo(() =>
            {
                Checked = bChecked;

                ExclusionInfo exclusion = _pref.Attributes.Exclusion;
                if (exclusion != null)
                {
                    // Without the licensed feature, the value is replaced by the exclusion's
                    // OverrideValue (true only for "true" in any letter case) and the box is
                    // locked.
                    bool licensePresent = IDE.UserManager.Instance.License.HasFeature(exclusion.Feature, exclusion.Platform);

                    if (!licensePresent)
                    {
                        Checked = exclusion.OverrideValue.ToLower() == "true";

                        ReadOnly = true;
                        Deactivated = true;
                    }

                    // The tooltip appears when the feature is unlicensed, or when the exclusion
                    // names no platform and the feature lists any platforms; it also needs a
                    // "LicenceExcluded_" string for the localised description to exist.
                    bool showTooltip = (!licensePresent) || (string.IsNullOrEmpty(exclusion.Platform) && IDE.UserManager.Instance.License.GetFeaturePlatformList(exclusion.Feature).Count > 0);
                    if (showTooltip)
                    {
                        var badChooseString = "LicenceExcluded_" + _pref.Attributes.localised_description;
                        if (Language.HasString(badChooseString))
                        {
                            ToolTipLocalisationCaption = _pref.Attributes.localised_description;
                            ToolTipLocalisationDescription = badChooseString;
                        }
                    }
                }
            });

            OnValueChanged.DoEveryTime(_value =>
            {
                // Skipping on mReverting stops a programmatic revert from reopening a dialog; the
                // predicate lets subclasses suppress the warning entirely.
                if (mReverting || !ShowWarningPredicate()) return;

                if (Checked == true)
                {
                    // Any dialog still open is closed before a new one replaces it.
                    if (mDialog != null) mDialog.Close();
                    if (!string.IsNullOrEmpty(mCheckOnMessage))
                    {
                        mDialog = ConfirmDialog.ShowDialog("YesNoDialog",
                            (res =>
                                {
                                OnCallback(res);
                                }),
                            mCheckOnMessage,
                            "Dialog_Confirm",
                            mCheckOnMessageChoice
                        );
                    }
                }
                else
                {
                    if (!string.IsNullOrEmpty(mCheckOffMessage))
                    {
                        mDialog = ConfirmDialog.ShowDialog("YesNoDialog",
                            (res =>
                                {
                                OffCallback(res);
                                }),
                            mCheckOffMessage,
                            "Dialog_Confirm",
                            mCheckOffMessageChoice);
                    }
                }

                // The field is cleared when the dialog is destroyed, so it only ever refers to a
                // live dialog.
                if (mDialog != null)
                {
                    mDialog.StyleName = "custom_checkbox_dialog";
                    mDialog.OnDestroyed.DoEveryTime((GUIBase _g) => mDialog = null);
                    IDE.WindowManager.AddWindow(mDialog, false, true);
                    IDE.WindowManager.SetFocus(mDialog);
                }
            });

            // Assigned after the handler is registered, which works because the handler calls them
            // only once a dialog returns.
            OnCallback = MessageCheckOnCallback;
            OffCallback = MessageCheckOffCallback;
        }

        /// <summary>
        /// Answering No to the uncheck warning re-checks the box; the finally resets mReverting
        /// even if the setter throws.
        /// </summary>
        void MessageCheckOffCallback(ConfirmDialog.eResult _result)
        {
            if ( _result == ConfirmDialog.eResult.No ) 
            {
                mReverting = true;
                try { Checked = true; } finally { mReverting = false; }
            }
        }

        /// <summary>
        /// Mirror of the uncheck case: No unchecks the box again under the same guard.
        /// </summary>
        void MessageCheckOnCallback(ConfirmDialog.eResult _result)
        {
            if (_result == ConfirmDialog.eResult.No)
            {
                mReverting = true;
                try { Checked = false; } finally { mReverting = false; }
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// The current checked state, including any forced or licence override.
        /// </summary>
        public object GetSettings()
        {
            return Checked;
        }

        public void UpdateValue(Preference _pref)
        {
        }

        #endregion
    }

    [SettingsGadget(ePrefType.boolean_hotkey_chords)]
    public class HotkeyChordWarningCheckbox : CustomCheckbox, ISettingsGadget
    {
        /// <summary>
        /// Recomputed on every access: hotkeys from the Global and Text Editor collections that are
        /// both remapped and chords.
        /// </summary>
        private static System.Collections.Generic.IReadOnlyList<SolbeTec.KeyboardShortcuts.Hotkey> HotkeysRequiringReset =>
            SolbeTec.KeyboardShortcuts.KeyboardShortcutManager.HotkeyCollections
                .Where(HotkeyCollectionIsCe1)
                .SelectMany(collection => collection.Hotkeys)
                .Where(hk => hk.IsRemapped)
                .Where(hk => hk.IsChord)
                .ToList();

        /// <summary>
        /// Redeclaring ISettingsGadget on this class makes calls through the interface reach this
        /// method rather than the hidden base one.
        /// </summary>
        public new void Initialise(Preference _pref, GMOptionsBase _optionsResourceID)
        {
            base.Initialise(_pref, _optionsResourceID);

            // Replaces the base uncheck callback with one that re-checks on any result other than
            // Yes.
            OffCallback = MessageCheckOffCallback;

            // For a certain class of hotkeys we want to keep the warning popup but show it conditionally
            ShowWarningPredicate = () =>
            {
                // If we don't have use chords then we leave them untouched
                // Keybinds can be chords as well - that requires a reset too
                return HotkeysRequiringReset.Count > 0;
            };
        }

        private void MessageCheckOffCallback(ConfirmDialog.eResult _result)
        {
            if (_result != ConfirmDialog.eResult.Yes)
                Checked = true;
        }

        /// <summary>
        /// Exact, case-sensitive comparison of the collection source name.
        /// </summary>
        private static bool HotkeyCollectionIsCe1(SolbeTec.KeyboardShortcuts.HotkeyCollection collection) =>
            string.Equals(collection.Source, "Global") || string.Equals(collection.Source, "Text Editor");
    }
}
