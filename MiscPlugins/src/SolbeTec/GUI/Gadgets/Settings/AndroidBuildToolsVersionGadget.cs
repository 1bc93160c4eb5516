/*
 * Shows a combo box of API levels, from 1 up to the highest level found in the configured Android
 * SDK, and turns the chosen level into a set of Android build options. Initialise reads the
 * preference, registers the render and layout hooks, then loads the layout. MyLayoutCreated fills
 * the combo box, preselects the stored target SDK (or the highest level) and routes selection
 * changes to UpdateVersions. UpdateVersions derives the compile, target and minimum SDK, build
 * tools and support library values from one level. It writes them into the shared GMAndroidOptions
 * and issues "refresh_options", either at once or after the next layout pass.
 */
using System;
using System.Linq;
using System.Reflection;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.Plugins;
using SolbeTec.Plugins.MiscPlugins.Build;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Settings
{
    [SettingsGadget(ePrefType.android_build_tools_version, typeof(AndroidBuildToolsVersionGadget))]
    public class AndroidBuildToolsVersionGadget : Grid, ISettingsGadget
    {
        /// <summary>
        /// Both events are exposed by ref, so subscriptions made through the property act on the
        /// stored field.
        /// </summary>
        public ref SolbeTec.Core.Utils.WeakEventStruct<InputValueChanged> OnValueChanged => ref m_onValueChanged;
        private SolbeTec.Core.Utils.WeakEventStruct<InputValueChanged> m_onValueChanged = new();
        public ref SolbeTec.Core.Utils.WeakEventStruct<InputValueChanged> OnForceSave => ref m_onForceSave;
        private SolbeTec.Core.Utils.WeakEventStruct<InputValueChanged> m_onForceSave = new();

        /// <summary>
        /// Holds the preference value cast to bool in Initialise; GetSettings returns it and
        /// UpdateValue passes it to PreferencesManager.SetValue.
        /// </summary>
        private bool m_settings;
        private ComboBox m_versionToUse;

        /// <summary>
        /// Set to "Amazon Fire" or "Android" from the preference name, or left null if neither
        /// matches; only "Android" triggers the initial UpdateVersions call.
        /// </summary>
        private string m_target;
        /// <summary>
        /// Zero means detection has not run or found no SDK level; MyLayoutCreated tests it both
        /// before detecting and when deciding whether to add the none-selected entry.
        /// </summary>
        private int m_highestDetectedVersion;
        /// <summary>
        /// Stays false until MyLayoutCreated ends, so an UpdateVersions call made during setup
        /// defers its refresh command.
        /// </summary>
        private bool m_configured;

        //-------------------------------------------------------------------------
        public AndroidBuildToolsVersionGadget()
        {
        }

        //-------------------------------------------------------------------------
        public void Initialise(Preference _pref, GMOptionsBase _optionsResourceID)
        {
            m_settings = (bool)_pref.value;
            // Amazon Fire is tested first, so a name containing both words resolves to Amazon
            // Fire.
            if (_pref.name.Contains("Amazon Fire") == true)
            {
                m_target = "Amazon Fire";
            }
            else if (_pref.name.Contains("Android") == true)
            {
                m_target = "Android";
            }
            StyleName = "androidoptions_tools_version";

            // The hooks are registered before AddLayout and LayoutCreated so that MyLayoutCreated
            // runs once the layout is built.
            OnRender.DoEveryTime(RenderContent);
            OnLayoutCreated.DoOnce(MyLayoutCreated);
            AddLayout(LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID("settings_layout_androidtoolsversion")));
            LayoutCreated();
        }

        //-------------------------------------------------------------------------
        private void MyLayoutCreated()
        {
            m_versionToUse = FindGadget<ComboBox>("versionToUse", true);

            // Without a versionToUse combo box the gadget never sets m_configured and never
            // touches the options.
            if (m_versionToUse == null)
            {
                return;
            }

            GMAndroidOptions options = Common.GetPlatformOptions<GMAndroidOptions>();

            // Detection runs only while no level is known.
            if (m_highestDetectedVersion == 0)
            {
                DetectHighestVersion();
            }

            // Select specified version
            if (int.TryParse(options.option_android_target_sdk, out int selectedVersion) == false)
            {
                // An empty or non-numeric stored target SDK falls back to the highest detected
                // level, which is then selected as the last entry.
                selectedVersion = m_highestDetectedVersion;
            }

            // If there are no valid versions, select nothing
            if(m_highestDetectedVersion == 0)
            {
                // With no detected level the loop below adds nothing, so this entry, which has no
                // Tag set, is the only one.
                Label noSelctionLabel = new Label();
                noSelctionLabel.LocalisationCaption = "ComboBox_FlagMode_NoneSelected";

                m_versionToUse.AddItem(noSelctionLabel);
                m_versionToUse.SelectionListBox.SelectLastItem();
            }

            // Example: with highest level 33 and stored "30", entries "API Level 1" to "API Level
            // 33" are added, and the one tagged "30" is selected as it is appended.
            for (int i = 1; i <= m_highestDetectedVersion; i++)
            {
                Label lbl = new Label("API Level " + i.ToString());
                lbl.Tag = i.ToString();
                m_versionToUse.AddItem(lbl);

                if(i == selectedVersion)
                {
                    m_versionToUse.SelectionListBox.SelectLastItem();
                }
            }
            
            m_versionToUse.OnSelectionChange.DoEveryTime(UpdateVersions);

            // For Android with no stored target SDK, options are derived straight away from the
            // preselected entry; the refresh is deferred because m_configured is still false.
            if ("Android" == m_target && string.IsNullOrWhiteSpace(options.option_android_target_sdk) == true)
            {
                UpdateVersions(m_versionToUse.SelectionListBox.GadgetSelections[0]);
            }

            if (m_settings == true)
            {
                ApplySettings();
            }

            // Set after the possible UpdateVersions call above, so later selection changes refresh
            // immediately.
            m_configured = true;
            RetranslateEventsToGadgets(new GUIBase[] { m_versionToUse, FindGadget<Label>("setting_label", true) });
        }

        //-------------------------------------------------------------------------
        private void ApplySettings()
        {
        }

        //-------------------------------------------------------------------------
        public object GetSettings()
        {
            return m_settings;
        }

        //-------------------------------------------------------------------------
        public void UpdateValue(Preference _pref)
        {
            // Only the last dot-separated segment is matched, e.g. "a.b.c" gives "c".
            string[] prefNameChain = _pref.name.Split('.');
            string firstPrefName = prefNameChain[prefNameChain.Length - 1];

            // Scans this class's public properties for a Prefs attribute whose full_name matches,
            // hands the first match to SetValue and stops.
            PropertyInfo[] infos = typeof(AndroidBuildToolsVersionGadget).GetProperties();
            foreach (PropertyInfo i in infos)
            {
                Prefs pref = i.GetCustomAttribute<Prefs>();
                if (pref != null && pref.full_name.Equals(firstPrefName))
                {
                    PreferencesManager.SetValue(_pref.value, m_settings, i);
                    break;
                }
            }

            ApplySettings();
        }

        //-------------------------------------------------------------------------
        private void DetectHighestVersion()
        {
            m_highestDetectedVersion = Common.GetAndroidSDKLatestVersion(Preferences.android_preferences.sdk_location);
        }

        private void UpdateVersions(GUIBase _selection)
        {
            // An entry whose Tag is not a non-blank string is ignored.
            string versionStr = _selection.Tag as string;

            if (string.IsNullOrWhiteSpace(versionStr))
            {
                return;
            }

            // Only the text before the first dot is parsed, so "30.1" gives 30.
            int selectedVersion = int.Parse(versionStr.Split(new string[] {"."}, StringSplitOptions.RemoveEmptyEntries)[0]);

            GMAndroidOptions androidOptions = Common.GetPlatformOptions<GMAndroidOptions>();

            // Clamps to the highest detected level.
            if (selectedVersion > m_highestDetectedVersion)
            {
                selectedVersion = m_highestDetectedVersion;
            }

            int compileVer = selectedVersion;
            int targetVer = selectedVersion;
            int buildVer = selectedVersion;
            int supportVer = selectedVersion;

            int targetVersionStr = 4;
            string suggestedBuildToolsVersion = "23.0.2";
            string suggestedSupportLibVersion = "23.1.1";

            // The compile SDK is raised to at least 21, while the target SDK keeps the selected
            // level.
            if (compileVer < 21)
            {
                compileVer = 21;
            }

            // From level 24 up, the build tools string becomes "<level>.0.0", e.g. 25 gives
            // "25.0.0"; below that "23.0.2" is kept.
            if (buildVer < 24)
            {
                buildVer = 23;
            }
            else
            {
                suggestedBuildToolsVersion = buildVer.ToString() + ".0.0";
            }

            // The support library follows the same rule; below 24 it stays "23.1.1".
            if (supportVer < 24)
            {
                supportVer = 23;
            }
            else
            {
                suggestedSupportLibVersion = supportVer.ToString() + ".0.0";
            }

            // Minimum SDK tiers: below 26 gives 9, 26–27 gives 14, 28 and up gives 16. Example: 29
            // gives compile 29, target 29, minimum 16, build tools "28.0.3", support "29.0.0".
            if (selectedVersion < 26)
            {
                targetVersionStr = 9;
            }
            else if (selectedVersion < 28)
            {
                targetVersionStr = 14;
            }
            else
            {
                targetVersionStr = 16;
                if (selectedVersion < 30)
                {
                    suggestedBuildToolsVersion = "28.0.3";
                }
                else
                {
                    // From level 30 up, the build tools option is cleared, replacing
                    // "<level>.0.0".
                    suggestedBuildToolsVersion = "";
                }
            }

            androidOptions.option_android_build_tools = suggestedBuildToolsVersion;
            androidOptions.option_android_support_lib = suggestedSupportLibVersion;
            androidOptions.option_android_target_sdk = targetVer.ToString();
            androidOptions.option_android_compile_sdk = compileVer.ToString();
            androidOptions.option_android_minimum_sdk = targetVersionStr.ToString();

            // Update on this tick?
            if (m_configured == true)
            {
                // Refreshes right away once setup is complete.
                Command.execute("refresh_options", androidOptions);
            }
            else
            {
                // During setup, the refresh waits for the next post-layout pass and runs once.
                WindowManager.OnPostLayout.DoOnce(() => { Command.execute("refresh_options", androidOptions); });
            }
        }
    }
}
