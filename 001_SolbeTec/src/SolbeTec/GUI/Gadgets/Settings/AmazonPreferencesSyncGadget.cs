/*
 * Shows the same pair of sync buttons on the Android or Amazon Fire machine preference pages and
 * copies path, packaging and heap-size preferences between the two platforms. Setup matches the
 * options gadget: Initialise takes the bool value and the target page from the preference name and
 * builds the layout only when both platforms are allowed. MyLayoutCreated wires the buttons and
 * removes the one that would write to the other platform. A click writes six machine preferences
 * under the destination platform's keys, taken from the source platform's preference object, then
 * runs refresh_preference_node.
 */
using System;
using System.Linq;
using System.Reflection;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.Plugins;
using SolbeTec.Plugins.CorePlugins.Build;

namespace SolbeTec.GUI.Gadgets.Settings
{
    [SettingsGadget(ePrefType.bool_type, typeof(AmazonPreferencesSync))]
    [SmartAssembly.Attributes.DoNotObfuscateType]
    public class AmazonPreferencesSyncGadget : Gadgets.Grid, ISettingsGadget
    {
        #region Private Data Member
        private bool m_settings = false;
        private Button m_syncFromAmazon;
        private Button m_syncFromAndroid;
        private string m_target;
        #endregion

        public Core.Utils.WeakEvent<InputValueChanged> OnValueChanged { get; set; }
        public Core.Utils.WeakEvent<InputValueChanged> OnForceSave { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public AmazonPreferencesSyncGadget()
        {

        }

        /// <summary>
        /// Method for initialising the preference
        /// </summary>
        public void Initialise(Preference _pref, Guid _optionsResourceID)
        {
            // This is an unboxing cast: the value must be a boxed bool or the cast throws. Unlike
            // the string-typed options gadget, nothing is parsed.
            m_settings = (bool)_pref.value;
            if (_pref.name.Contains("Amazon Fire"))
            {
                m_target = "Amazon Fire";
            }
            else if (_pref.name.Contains("Android"))
            {
                m_target = "Android";
            }
            StyleName = "android_options_sync";
            // Without both "AmazonFire" and "android" allowed, no layout or buttons are created.
            if (!User.TargetManager.UserAllowedPlatforms.Contains("AmazonFire") || !User.TargetManager.UserAllowedPlatforms.Contains("android"))
                return;
            OnRender += RenderContent;
            OnLayoutCreated += MyLayoutCreated;
            AddLayout(LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID("settings_layout_androidsettingssync")), null);
            LayoutCreated();
        }

        /// <summary>
        /// Same flow as the options gadget: the handler is removed first, both buttons must be
        /// found before either click is wired, and ApplySettings runs only when the value is true
        /// and no early return happened.
        /// </summary>
        private void MyLayoutCreated()
        {
            OnLayoutCreated.RemoveThis();
            m_syncFromAmazon = FindGadget<Button>("syncFromAmazon");
            m_syncFromAndroid = FindGadget<Button>("syncFromAndroid");
            if (m_syncFromAmazon == null)
                return;
            if (m_syncFromAndroid == null)
                return;
            m_syncFromAmazon.OnButtonClick += OnSyncFromAmazon;
            m_syncFromAndroid.OnButtonClick += OnSyncFromAndroid;

            // The Amazon Fire page drops syncFromAmazon and the Android page drops
            // syncFromAndroid, so the remaining button writes into this page's platform. A missing
            // label returns before the button is destroyed.
            if("Amazon Fire" == m_target)
            {
                Gadgets.Label lab = FindGadget<Gadgets.Label>("syncFromAmazon_Label");
                if (lab == null)
                    return;
                lab.Destroy();
                m_syncFromAmazon.Destroy();
            }
            else if("Android" == m_target)
            {
                Gadgets.Label lab = FindGadget<Gadgets.Label>("syncFromAndroid_Label");
                if (lab == null)
                    return;
                lab.Destroy();
                m_syncFromAndroid.Destroy();   
            }
            if (m_settings)
                ApplySettings();
        }
        private void ApplySettings()
        {
        }

        public object GetSettings()
        {
            return m_settings;
        }
        /// <summary>
        /// Same reflection lookup as the options gadget, but against AmazonPreferencesSync: only
        /// the last dot-separated segment of the name is matched against Prefs full_name.
        /// </summary>
        public void UpdateValue(Core.Utils.Preferences.Preference _pref)
        {
            String[] elems = _pref.name.Split('.');
            String name = elems[elems.Length - 1];
            if (typeof(AmazonPreferencesSync) != null)
            {
                foreach (var prop in typeof(AmazonPreferencesSync).GetProperties())
                {
                    var PropertyAttribute = (Prefs)prop.GetCustomAttribute(typeof(Prefs));

                    if (PropertyAttribute == null)
                        continue;
                    if (PropertyAttribute.full_name.Equals(name))
                    {
                        Core.Utils.Preferences.PreferencesManager.SetValue(_pref.value, m_settings, prop);
                        break;
                    }
                }
            }
            ApplySettings();
        }

        /// <summary>
        /// Copies the Android machine preferences into the Amazon Fire keys. Each source value is
        /// cast to the type handed to Set (string, bool or int), and each key is a full dotted path
        /// under machine.Platform Settings.
        /// </summary>
        private void OnSyncFromAndroid()
        {
            PreferencesManager.Set("machine.Platform Settings.Amazon Fire.Paths.sdk_location", (String)Plugins.CorePlugins.Build.Preferences.android_preferences.sdk_location);
            PreferencesManager.Set("machine.Platform Settings.Amazon Fire.Paths.ndk_location", (String)Plugins.CorePlugins.Build.Preferences.android_preferences.ndk_location);
            PreferencesManager.Set("machine.Platform Settings.Amazon Fire.Paths.jdk_location", (String)Plugins.CorePlugins.Build.Preferences.android_preferences.jdk_location);
            PreferencesManager.Set("machine.Platform Settings.Amazon Fire.Packaging.full_install", (Boolean)Plugins.CorePlugins.Build.Preferences.android_preferences.full_install);
            PreferencesManager.Set("machine.Platform Settings.Amazon Fire.Packaging.package_install", (Boolean)Plugins.CorePlugins.Build.Preferences.android_preferences.package_install);
            PreferencesManager.Set("machine.Platform Settings.Amazon Fire.max_heap_size", (int)Plugins.CorePlugins.Build.Preferences.android_preferences.max_heap_size);
            // Runs with an empty argument after all six Set calls, so the preference node is
            // refreshed once rather than once per key.
            SolbeTec.Plugins.Command.execute("refresh_preference_node","");
        }

        /// <summary>
        /// Reverse direction: the Amazon Fire values are written under the Android keys.
        /// </summary>
        private void OnSyncFromAmazon()
        {
            PreferencesManager.Set("machine.Platform Settings.Android.Paths.sdk_location", (String)Plugins.CorePlugins.Build.Preferences.amazonfire_preferences.sdk_location);
            PreferencesManager.Set("machine.Platform Settings.Android.Paths.ndk_location", (String)Plugins.CorePlugins.Build.Preferences.amazonfire_preferences.ndk_location);
            PreferencesManager.Set("machine.Platform Settings.Android.Paths.jdk_location", (String)Plugins.CorePlugins.Build.Preferences.amazonfire_preferences.jdk_location);
            PreferencesManager.Set("machine.Platform Settings.Android.Packaging.full_install", (Boolean)Plugins.CorePlugins.Build.Preferences.amazonfire_preferences.full_install);
            PreferencesManager.Set("machine.Platform Settings.Android.Packaging.package_install", (Boolean)Plugins.CorePlugins.Build.Preferences.amazonfire_preferences.package_install);
            PreferencesManager.Set("machine.Platform Settings.Android.max_heap_size", (int)Plugins.CorePlugins.Build.Preferences.amazonfire_preferences.max_heap_size);
            SolbeTec.Plugins.Command.execute("refresh_preference_node","");
        }
    }
}
