/*
 * Shows a pair of sync buttons on an Android or Amazon Fire settings page and copies build options
 * between the two platforms' option controllers. Initialise reads the preference, picks the target
 * page from the preference name, and builds the layout only when the user may use both platforms.
 * MyLayoutCreated then finds the two buttons, wires their clicks, and removes the button and label
 * that would copy from this page's platform into the other one. A click copies each listed option
 * from one controller to the other and runs refresh_options with the controller that was written.
 * UpdateValue writes a changed preference back through reflection.
 */
using System;
using System.Linq;
using System.Reflection;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.MVCFormat;
using SolbeTec.Plugins;
using SolbeTec.Plugins.CorePlugins.Build;

namespace SolbeTec.GUI.Gadgets.Settings
{
    /// <summary>
    /// Registered for a string-typed preference; Initialise parses the value's text as a bool and
    /// treats anything unparsable as false.
    /// </summary>
    [SettingsGadget(ePrefType.string_type, typeof(AmazonOptionsSync))]
    [SmartAssembly.Attributes.DoNotObfuscateType]
    public class AmazonOptionsSyncGadget : Gadgets.Grid, ISettingsGadget
    {
        #region Private Data Member
        /// <summary>
        /// Holds the parsed preference value. GetSettings returns it boxed, and when it is true
        /// MyLayoutCreated calls ApplySettings after the buttons are set up.
        /// </summary>
        private bool m_settings = false;
        private Button m_syncFromAmazon;
        private Button m_syncFromAndroid;
        /// <summary>
        /// Either "Amazon Fire", "Android", or null when the preference name mentions neither;
        /// MyLayoutCreated uses it to choose which button to remove.
        /// </summary>
        private string m_target;
        #endregion

        public Core.Utils.WeakEvent<InputValueChanged> OnValueChanged { get; set; }
        public Core.Utils.WeakEvent<InputValueChanged> OnForceSave { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public AmazonOptionsSyncGadget()
        {

        }

        /// <summary>
        /// Method for initialising the preference
        /// </summary>
        public void Initialise(Preference _pref, Guid _optionsResourceID)
        {
            // The value's text is parsed as a bool; an unparsable value leaves the setting false.
            bool.TryParse(Convert.ToString(_pref.value), out m_settings);
            // Amazon Fire is tested first, so a name containing both platform names resolves to
            // Amazon Fire.
            if(_pref.name.Contains("Amazon Fire"))
            {
                m_target = "Amazon Fire";
            }
            else if(_pref.name.Contains("Android"))
            {
                m_target = "Android";
            }
            StyleName = "android_options_sync";
            // Unless the allowed platforms include both "AmazonFire" and "android" exactly as
            // written, the method returns here, and no render handler, layout or buttons are
            // created.
            if (!User.TargetManager.UserAllowedPlatforms.Contains("AmazonFire") || !User.TargetManager.UserAllowedPlatforms.Contains("android"))
                return;
            // Both handlers are attached before the layout is added and LayoutCreated is called,
            // so MyLayoutCreated is already subscribed when LayoutCreated runs.
            OnRender += RenderContent;
            OnLayoutCreated += MyLayoutCreated;
            // The layout named settings_layout_androidsettingssync must contain gadgets named
            // syncFromAmazon, syncFromAndroid and their _Label counterparts for MyLayoutCreated to
            // finish.
            AddLayout(LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID("settings_layout_androidsettingssync")), null);
            LayoutCreated();
        }

        /// <summary>
        /// Runs once the layout exists: it looks up both buttons by name, wires both clicks, then
        /// removes the button that points away from this page. Example: a preference named under
        /// Amazon Fire gives m_target "Amazon Fire", so syncFromAmazon (Fire to Android) and its
        /// label are destroyed, leaving syncFromAndroid, which writes into the Fire options.
        /// </summary>
        private void MyLayoutCreated()
        {
            // This comes before every early return below, so it happens even when a lookup fails.
            OnLayoutCreated.RemoveThis();
            m_syncFromAmazon = FindGadget<Button>("syncFromAmazon");
            m_syncFromAndroid = FindGadget<Button>("syncFromAndroid");
            // If either button is missing, neither click is wired and ApplySettings is skipped.
            if (m_syncFromAmazon == null)
                return;
            if (m_syncFromAndroid == null)
                return;
            m_syncFromAmazon.OnButtonClick += OnSyncFromAmazon;
            m_syncFromAndroid.OnButtonClick += OnSyncFromAndroid;


            // When m_target is null neither branch runs and both buttons stay visible.
            if ("Amazon Fire" == m_target)
            {
                Gadgets.Label lab = FindGadget<Gadgets.Label>("syncFromAmazon_Label");
                // A missing label returns before the button is destroyed and before the
                // ApplySettings check.
                if (lab == null)
                    return;
                lab.Destroy();
                m_syncFromAmazon.Destroy();
            }
            else if ("Android" == m_target)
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
        /// Maps the changed preference back onto a property of AmazonOptionsSync by comparing the
        /// last dot-separated segment of its name with each property's Prefs full_name. Example:
        /// "a.b.c" gives "c"; a name without dots is used whole.
        /// </summary>
        public void UpdateValue(Core.Utils.Preferences.Preference _pref)
        {
            String[] elems = _pref.name.Split('.');
            String name = elems[elems.Length - 1];
            if (typeof(AmazonOptionsSync) != null)
            {
                foreach (var prop in typeof(AmazonOptionsSync).GetProperties())
                {
                    // Properties without a Prefs attribute are skipped. The first match goes to
                    // PreferencesManager.SetValue and the loop stops. With no match nothing is
                    // set, but ApplySettings still runs.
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
        /// Copies the Android controller's options onto the Amazon Fire controller one listed field
        /// at a time, then refreshes only the Fire controller.
        /// </summary>
        private void OnSyncFromAndroid()
        {
            // Both controllers come from GetPlatformOptions; here the Android one is only read and
            // the Fire one only written.
            GMAndroidOptions_Controller android = Plugins.CorePlugins.Build.Common.GetPlatformOptions<GMAndroidOptions_Controller>();
            GMAmazonFireOptions_Controller fire = Plugins.CorePlugins.Build.Common.GetPlatformOptions<GMAmazonFireOptions_Controller>();

            // Each assignment pairs option_android_X with option_amazonfire_X, so a new option
            // must be added here and in OnSyncFromAmazon to sync in both directions.
            fire.option_amazonfire_display_name = android.option_android_display_name;
            fire.option_amazonfire_version = android.option_android_version;
            fire.option_amazonfire_build_tools = android.option_android_build_tools;
            fire.option_amazonfire_support_lib = android.option_android_support_lib;
            fire.option_amazonfire_target_sdk = android.option_android_target_sdk;
            fire.option_amazonfire_minimum_sdk = android.option_android_minimum_sdk;
            fire.option_amazonfire_compile_sdk = android.option_android_compile_sdk;
            fire.option_amazonfire_package_domain = android.option_android_package_domain;
            fire.option_amazonfire_package_company = android.option_android_package_company;
            fire.option_amazonfire_package_product = android.option_android_package_product;
            fire.option_amazonfire_orient_portrait = android.option_android_orient_portrait;
            fire.option_amazonfire_orient_portrait_flipped = android.option_android_orient_portrait_flipped;
            fire.option_amazonfire_orient_landscape = android.option_android_orient_landscape;
            fire.option_amazonfire_orient_landscape_flipped = android.option_android_orient_landscape_flipped;
            fire.option_amazonfire_gamepad_support = android.option_android_gamepad_support;
            fire.option_amazonfire_moga_support = android.option_android_moga_support;
            fire.option_amazonfire_lint = android.option_android_lint;
            fire.option_amazonfire_install_location = android.option_android_install_location;
            fire.option_amazonfire_sleep_margin = android.option_android_sleep_margin;
            fire.option_amazonfire_splash_screens_landscape = android.option_android_splash_screens_landscape;
            fire.option_amazonfire_splash_screens_portrait = android.option_android_splash_screens_portrait;
            fire.option_amazonfire_splash_time = android.option_android_splash_time;
            fire.option_amazonfire_interpolate_pixels = android.option_android_interpolate_pixels;
            fire.option_amazonfire_screen_depth = android.option_android_screen_depth;
            fire.option_amazonfire_scale = android.option_android_scale;
            fire.option_amazonfire_texture_page = android.option_android_texture_page;
            fire.option_amazonfire_icon_ldpi = android.option_android_icon_ldpi;
            fire.option_amazonfire_icon_mdpi = android.option_android_icon_mdpi;
            fire.option_amazonfire_icon_hdpi = android.option_android_icon_hdpi;
            fire.option_amazonfire_icon_xhdpi = android.option_android_icon_xhdpi;
            fire.option_amazonfire_icon_xxhdpi = android.option_android_icon_xxhdpi;
            fire.option_amazonfire_icon_xxxhdpi = android.option_android_icon_xxxhdpi;
            fire.option_amazonfire_permission_write_external_storage=android.option_android_permission_write_external_storage;
            fire.option_amazonfire_permission_read_phone_state = android.option_android_permission_read_phone_state;
            fire.option_amazonfire_permission_network_state = android.option_android_permission_network_state;
            fire.option_amazonfire_permission_internet =android.option_android_permission_internet;
            fire.option_amazonfire_permission_bluetooth=android.option_android_permission_bluetooth;
            fire.option_amazonfire_permission_record_audio = android.option_android_permission_record_audio;

            // The written controller is passed so the refresh targets the Fire options.
            SolbeTec.Plugins.Command.execute("refresh_options", fire);
        }

        /// <summary>
        /// Mirror of OnSyncFromAndroid: copies the same options from Amazon Fire onto Android, then
        /// refreshes the Android controller.
        /// </summary>
        private void OnSyncFromAmazon()
        {
            GMAndroidOptions_Controller android = Plugins.CorePlugins.Build.Common.GetPlatformOptions<GMAndroidOptions_Controller>();
            GMAmazonFireOptions_Controller fire = Plugins.CorePlugins.Build.Common.GetPlatformOptions<GMAmazonFireOptions_Controller>();

            android.option_android_display_name = fire.option_amazonfire_display_name;
            android.option_android_version = fire.option_amazonfire_version;
            android.option_android_build_tools = fire.option_amazonfire_build_tools;
            android.option_android_support_lib = fire.option_amazonfire_support_lib;
            android.option_android_target_sdk = fire.option_amazonfire_target_sdk;
            android.option_android_minimum_sdk = fire.option_amazonfire_minimum_sdk;
            android.option_android_compile_sdk = fire.option_amazonfire_compile_sdk;
            android.option_android_package_domain = fire.option_amazonfire_package_domain;
            android.option_android_package_company = fire.option_amazonfire_package_company;
            android.option_android_package_product = fire.option_amazonfire_package_product;
            android.option_android_orient_portrait = fire.option_amazonfire_orient_portrait;
            android.option_android_orient_portrait_flipped = fire.option_amazonfire_orient_portrait_flipped;
            android.option_android_orient_landscape = fire.option_amazonfire_orient_landscape;
            android.option_android_orient_landscape_flipped = fire.option_amazonfire_orient_landscape_flipped;
            android.option_android_gamepad_support = fire.option_amazonfire_gamepad_support;
            android.option_android_moga_support = fire.option_amazonfire_moga_support;
            android.option_android_lint = fire.option_amazonfire_lint;
            android.option_android_install_location = fire.option_amazonfire_install_location;
            android.option_android_sleep_margin = fire.option_amazonfire_sleep_margin;
            android.option_android_splash_screens_landscape = fire.option_amazonfire_splash_screens_landscape;
            android.option_android_splash_screens_portrait = fire.option_amazonfire_splash_screens_portrait;
            android.option_android_splash_time = fire.option_amazonfire_splash_time;
            android.option_android_interpolate_pixels = fire.option_amazonfire_interpolate_pixels;
            android.option_android_screen_depth = fire.option_amazonfire_screen_depth;
            android.option_android_scale = fire.option_amazonfire_scale;
            android.option_android_texture_page = fire.option_amazonfire_texture_page;
            android.option_android_icon_ldpi = fire.option_amazonfire_icon_ldpi;
            android.option_android_icon_mdpi = fire.option_amazonfire_icon_mdpi;
            android.option_android_icon_hdpi = fire.option_amazonfire_icon_hdpi;
            android.option_android_icon_xhdpi = fire.option_amazonfire_icon_xhdpi;
            android.option_android_icon_xxhdpi = fire.option_amazonfire_icon_xxhdpi;
            android.option_android_icon_xxxhdpi = fire.option_amazonfire_icon_xxxhdpi;
            android.option_android_permission_write_external_storage = fire.option_amazonfire_permission_write_external_storage;
            android.option_android_permission_read_phone_state = fire.option_amazonfire_permission_read_phone_state;
            android.option_android_permission_network_state = fire.option_amazonfire_permission_network_state;
            android.option_android_permission_internet = fire.option_amazonfire_permission_internet;
            android.option_android_permission_bluetooth = fire.option_amazonfire_permission_bluetooth;
            android.option_android_permission_record_audio = fire.option_amazonfire_permission_record_audio;

            SolbeTec.Plugins.Command.execute("refresh_options", android);
        }
    }
}
