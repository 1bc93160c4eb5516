/*
 * Declares per-platform option sets for Android, HTML5, Amazon Fire and Xbox Series X|S as data
 * contracts. Every option is a private backing field paired with a serialised public property.
 * Reads pass the field's value through GetConfigValue, and writes pass the new value and the field
 * by ref to SetConfigValueAndThrowChange, both from GMOptionsBase. Each constructor only sets
 * mName to the platform's label. The starting values come from the field initialisers: strings
 * empty, numbers zero, flags false, with option_android_version as the one exception.
 */
using System.Runtime.Serialization;

namespace SolbeTec.Resources
{
	/// <summary>
	/// Game options for Android. Each value may differ per config.
	/// </summary>
	[DataContract]
	public class GMAndroidOptions : GMOptionsBase
	{
		/// <summary>
		/// GetConfigValue receives a copy of the field's value and cannot change the field;
		/// SetConfigValueAndThrowChange receives the field by ref and so can assign it. A new
		/// option must name the same field in both accessors, or reads and writes would go to
		/// different storage.
		/// </summary>
		private string m_option_android_target_sdk = "";
		/// <summary>
		/// With no Name on DataMember, the stored member name is the property name, so renaming
		/// option_android_target_sdk changes what is written and what earlier data is matched
		/// against.
		/// </summary>
		[DataMember] public string option_android_target_sdk { get { return GetConfigValue(m_option_android_target_sdk); } set { SetConfigValueAndThrowChange(value, ref m_option_android_target_sdk); } }
		/// <summary>
		/// Under DataContractSerializer objects are built without running constructors or field
		/// initialisers, so this empty-string start applies to objects made with new and does not
		/// by itself fill a member missing from stored data.
		/// </summary>
		private string m_option_android_support_lib = "";
		[DataMember] public string option_android_support_lib { get { return GetConfigValue(m_option_android_support_lib); } set { SetConfigValueAndThrowChange(value, ref m_option_android_support_lib); } }
		/// <summary>
		/// Compile, minimum and target SDK are three independent strings; nothing in this class
		/// compares them or parses them as numbers.
		/// </summary>
		private string m_option_android_compile_sdk = "";
		[DataMember] public string option_android_compile_sdk { get { return GetConfigValue(m_option_android_compile_sdk); } set { SetConfigValueAndThrowChange(value, ref m_option_android_compile_sdk); } }
		private string m_option_android_minimum_sdk = "";
		[DataMember] public string option_android_minimum_sdk { get { return GetConfigValue(m_option_android_minimum_sdk); } set { SetConfigValueAndThrowChange(value, ref m_option_android_minimum_sdk); } }
		/// <summary>
		/// The two proguard flags are separate bools, both false by default, and neither setter
		/// looks at the other.
		/// </summary>
		private bool m_option_android_proguard_minifying;
		[DataMember] public bool option_android_proguard_minifying { get { return GetConfigValue(m_option_android_proguard_minifying); } set { SetConfigValueAndThrowChange(value, ref m_option_android_proguard_minifying); } }
		private bool m_option_android_proguard_shrinking;
		[DataMember] public bool option_android_proguard_shrinking { get { return GetConfigValue(m_option_android_proguard_shrinking); } set { SetConfigValueAndThrowChange(value, ref m_option_android_proguard_shrinking); } }
		/// <summary>
		/// Package domain, company and product are three separate strings; this class never joins
		/// them into one value.
		/// </summary>
		private string m_option_android_package_domain = "";
		[DataMember] public string option_android_package_domain { get { return GetConfigValue(m_option_android_package_domain); } set { SetConfigValueAndThrowChange(value, ref m_option_android_package_domain); } }
		private string m_option_android_package_company = "";
		[DataMember] public string option_android_package_company { get { return GetConfigValue(m_option_android_package_company); } set { SetConfigValueAndThrowChange(value, ref m_option_android_package_company); } }
		private string m_option_android_package_product = "";
		[DataMember] public string option_android_package_product { get { return GetConfigValue(m_option_android_package_product); } set { SetConfigValueAndThrowChange(value, ref m_option_android_package_product); } }
		private string m_option_android_build_tools = "";
		[DataMember] public string option_android_build_tools { get { return GetConfigValue(m_option_android_build_tools); } set { SetConfigValueAndThrowChange(value, ref m_option_android_build_tools); } }
		/// <summary>
		/// The three architecture flags start false and are set one by one; nothing here requires
		/// any of them to be true.
		/// </summary>
		private bool m_option_android_arch_armv7;
		[DataMember] public bool option_android_arch_armv7 { get { return GetConfigValue(m_option_android_arch_armv7); } set { SetConfigValueAndThrowChange(value, ref m_option_android_arch_armv7); } }
		private bool m_option_android_arch_arm64;
		[DataMember] public bool option_android_arch_arm64 { get { return GetConfigValue(m_option_android_arch_arm64); } set { SetConfigValueAndThrowChange(value, ref m_option_android_arch_arm64); } }
		private bool m_option_android_arch_x86_64;
		[DataMember] public bool option_android_arch_x86_64 { get { return GetConfigValue(m_option_android_arch_x86_64); } set { SetConfigValueAndThrowChange(value, ref m_option_android_arch_x86_64); } }
		/// <summary>
		/// This plugin version and option_android_gradle_version further down are different members
		/// with separate fields; setting one leaves the other unchanged.
		/// </summary>
		private string m_option_android_gradle_plugin_version = "";
		[DataMember] public string option_android_gradle_plugin_version { get { return GetConfigValue(m_option_android_gradle_plugin_version); } set { SetConfigValueAndThrowChange(value, ref m_option_android_gradle_plugin_version); } }
		/// <summary>
		/// The four orientation flags are independent bools, all false on a new object, so any mix,
		/// including none, can be stored.
		/// </summary>
		private bool m_option_android_orient_portrait;
		[DataMember] public bool option_android_orient_portrait { get { return GetConfigValue(m_option_android_orient_portrait); } set { SetConfigValueAndThrowChange(value, ref m_option_android_orient_portrait); } }
		private bool m_option_android_orient_portrait_flipped;
		[DataMember] public bool option_android_orient_portrait_flipped { get { return GetConfigValue(m_option_android_orient_portrait_flipped); } set { SetConfigValueAndThrowChange(value, ref m_option_android_orient_portrait_flipped); } }
		private bool m_option_android_orient_landscape;
		[DataMember] public bool option_android_orient_landscape { get { return GetConfigValue(m_option_android_orient_landscape); } set { SetConfigValueAndThrowChange(value, ref m_option_android_orient_landscape); } }
		private bool m_option_android_orient_landscape_flipped;
		[DataMember] public bool option_android_orient_landscape_flipped { get { return GetConfigValue(m_option_android_orient_landscape_flipped); } set { SetConfigValueAndThrowChange(value, ref m_option_android_orient_landscape_flipped); } }
		private bool m_option_android_gamepad_support;
		[DataMember] public bool option_android_gamepad_support { get { return GetConfigValue(m_option_android_gamepad_support); } set { SetConfigValueAndThrowChange(value, ref m_option_android_gamepad_support); } }
		private bool m_option_android_lint;
		[DataMember] public bool option_android_lint { get { return GetConfigValue(m_option_android_lint); } set { SetConfigValueAndThrowChange(value, ref m_option_android_lint); } }
		/// <summary>
		/// Stored as a plain int with no range check here; this class gives the numbers no meaning.
		/// </summary>
		private int m_option_android_install_location;
		[DataMember] public int option_android_install_location { get { return GetConfigValue(m_option_android_install_location); } set { SetConfigValueAndThrowChange(value, ref m_option_android_install_location); } }
		private int m_option_android_sleep_margin;
		[DataMember] public int option_android_sleep_margin { get { return GetConfigValue(m_option_android_sleep_margin); } set { SetConfigValueAndThrowChange(value, ref m_option_android_sleep_margin); } }
		/// <summary>
		/// A string of its own, apart from mName, which the constructor sets to the platform label.
		/// </summary>
		private string m_option_android_display_name = "";
		[DataMember] public string option_android_display_name { get { return GetConfigValue(m_option_android_display_name); } set { SetConfigValueAndThrowChange(value, ref m_option_android_display_name); } }
		/// <summary>
		/// Kept as free text; its content is not checked here.
		/// </summary>
		private string m_option_android_logcat = "";
		[DataMember] public string option_android_logcat { get { return GetConfigValue(m_option_android_logcat); } set { SetConfigValueAndThrowChange(value, ref m_option_android_logcat); } }
		/// <summary>
		/// Landscape and portrait splash settings are separate strings, so one can be set while the
		/// other stays empty.
		/// </summary>
		private string m_option_android_splash_screens_landscape = "";
		[DataMember] public string option_android_splash_screens_landscape { get { return GetConfigValue(m_option_android_splash_screens_landscape); } set { SetConfigValueAndThrowChange(value, ref m_option_android_splash_screens_landscape); } }
		private string m_option_android_splash_screens_portrait = "";
		[DataMember] public string option_android_splash_screens_portrait { get { return GetConfigValue(m_option_android_splash_screens_portrait); } set { SetConfigValueAndThrowChange(value, ref m_option_android_splash_screens_portrait); } }
		/// <summary>
		/// Splash time and launch-screen fill are ints starting at zero, with no unit or range
		/// enforced in this class.
		/// </summary>
		private int m_option_android_splash_time;
		[DataMember] public int option_android_splash_time { get { return GetConfigValue(m_option_android_splash_time); } set { SetConfigValueAndThrowChange(value, ref m_option_android_splash_time); } }
		private int m_option_android_launchscreen_fill;
		[DataMember] public int option_android_launchscreen_fill { get { return GetConfigValue(m_option_android_launchscreen_fill); } set { SetConfigValueAndThrowChange(value, ref m_option_android_launchscreen_fill); } }
		/// <summary>
		/// A uint, so all 32 bits fit without a sign; an int value with the top bit set needs an
		/// explicit cast before it can be assigned, and a new object starts at zero.
		/// </summary>
		private uint m_option_android_splashscreen_background_colour;
		[DataMember] public uint option_android_splashscreen_background_colour { get { return GetConfigValue(m_option_android_splashscreen_background_colour); } set { SetConfigValueAndThrowChange(value, ref m_option_android_splashscreen_background_colour); } }
		/// <summary>
		/// The banner path and the two TV flags near the end are unrelated fields; setting the
		/// banner changes neither flag.
		/// </summary>
		private string m_option_android_tv_banner = "";
		[DataMember] public string option_android_tv_banner { get { return GetConfigValue(m_option_android_tv_banner); } set { SetConfigValueAndThrowChange(value, ref m_option_android_tv_banner); } }
		private bool m_option_android_interpolate_pixels;
		[DataMember] public bool option_android_interpolate_pixels { get { return GetConfigValue(m_option_android_interpolate_pixels); } set { SetConfigValueAndThrowChange(value, ref m_option_android_interpolate_pixels); } }
		/// <summary>
		/// Edge-to-edge display and display layout are stored apart; setting one does not touch the
		/// other.
		/// </summary>
		private bool m_option_android_edge_to_edge_display;
		[DataMember] public bool option_android_edge_to_edge_display { get { return GetConfigValue(m_option_android_edge_to_edge_display); } set { SetConfigValueAndThrowChange(value, ref m_option_android_edge_to_edge_display); } }
		private string m_option_android_display_layout = "";
		[DataMember] public string option_android_display_layout { get { return GetConfigValue(m_option_android_display_layout); } set { SetConfigValueAndThrowChange(value, ref m_option_android_display_layout); } }
		/// <summary>
		/// Screen depth, device support and scale are ints that start at zero; what each number
		/// selects is not defined in this class.
		/// </summary>
		private int m_option_android_screen_depth;
		[DataMember] public int option_android_screen_depth { get { return GetConfigValue(m_option_android_screen_depth); } set { SetConfigValueAndThrowChange(value, ref m_option_android_screen_depth); } }
		private int m_option_android_device_support;
		[DataMember] public int option_android_device_support { get { return GetConfigValue(m_option_android_device_support); } set { SetConfigValueAndThrowChange(value, ref m_option_android_device_support); } }
		private int m_option_android_scale;
		[DataMember] public int option_android_scale { get { return GetConfigValue(m_option_android_scale); } set { SetConfigValueAndThrowChange(value, ref m_option_android_scale); } }
		/// <summary>
		/// The texture page setting is a plain string, empty until set.
		/// </summary>
		private string m_option_android_texture_page = "";
		[DataMember] public string option_android_texture_page { get { return GetConfigValue(m_option_android_texture_page); } set { SetConfigValueAndThrowChange(value, ref m_option_android_texture_page); } }
		private string m_option_android_version = "1.0.0.0";
		[DataMember] public string option_android_version { get { return GetConfigValue(m_option_android_version); } set { SetConfigValueAndThrowChange(value, ref m_option_android_version); } }
		/// <summary>
		/// Six icon paths, one per density from ldpi to xxxhdpi, each an independent string that
		/// starts empty.
		/// </summary>
		private string m_option_android_icon_ldpi = "";
		[DataMember] public string option_android_icon_ldpi { get { return GetConfigValue(m_option_android_icon_ldpi); } set { SetConfigValueAndThrowChange(value, ref m_option_android_icon_ldpi); } }
		private string m_option_android_icon_mdpi = "";
		[DataMember] public string option_android_icon_mdpi { get { return GetConfigValue(m_option_android_icon_mdpi); } set { SetConfigValueAndThrowChange(value, ref m_option_android_icon_mdpi); } }
		private string m_option_android_icon_hdpi = "";
		[DataMember] public string option_android_icon_hdpi { get { return GetConfigValue(m_option_android_icon_hdpi); } set { SetConfigValueAndThrowChange(value, ref m_option_android_icon_hdpi); } }
		private string m_option_android_icon_xhdpi = "";
		[DataMember] public string option_android_icon_xhdpi { get { return GetConfigValue(m_option_android_icon_xhdpi); } set { SetConfigValueAndThrowChange(value, ref m_option_android_icon_xhdpi); } }
		private string m_option_android_icon_xxhdpi = "";
		[DataMember] public string option_android_icon_xxhdpi { get { return GetConfigValue(m_option_android_icon_xxhdpi); } set { SetConfigValueAndThrowChange(value, ref m_option_android_icon_xxhdpi); } }
		private string m_option_android_icon_xxxhdpi = "";
		[DataMember] public string option_android_icon_xxxhdpi { get { return GetConfigValue(m_option_android_icon_xxxhdpi); } set { SetConfigValueAndThrowChange(value, ref m_option_android_icon_xxxhdpi); } }
		/// <summary>
		/// This flag and the two adaptive path sets below are separate; setting it true neither
		/// fills nor clears any adaptive path.
		/// </summary>
		private bool m_option_android_icon_adaptive_generate;
		[DataMember] public bool option_android_icon_adaptive_generate { get { return GetConfigValue(m_option_android_icon_adaptive_generate); } set { SetConfigValueAndThrowChange(value, ref m_option_android_icon_adaptive_generate); } }
		/// <summary>
		/// Adaptive foreground paths, one field per density, held apart from the plain icon set
		/// above.
		/// </summary>
		private string m_option_android_icon_adaptive_ldpi = "";
		[DataMember] public string option_android_icon_adaptive_ldpi { get { return GetConfigValue(m_option_android_icon_adaptive_ldpi); } set { SetConfigValueAndThrowChange(value, ref m_option_android_icon_adaptive_ldpi); } }
		private string m_option_android_icon_adaptive_mdpi = "";
		[DataMember] public string option_android_icon_adaptive_mdpi { get { return GetConfigValue(m_option_android_icon_adaptive_mdpi); } set { SetConfigValueAndThrowChange(value, ref m_option_android_icon_adaptive_mdpi); } }
		private string m_option_android_icon_adaptive_hdpi = "";
		[DataMember] public string option_android_icon_adaptive_hdpi { get { return GetConfigValue(m_option_android_icon_adaptive_hdpi); } set { SetConfigValueAndThrowChange(value, ref m_option_android_icon_adaptive_hdpi); } }
		private string m_option_android_icon_adaptive_xhdpi = "";
		[DataMember] public string option_android_icon_adaptive_xhdpi { get { return GetConfigValue(m_option_android_icon_adaptive_xhdpi); } set { SetConfigValueAndThrowChange(value, ref m_option_android_icon_adaptive_xhdpi); } }
		private string m_option_android_icon_adaptive_xxhdpi = "";
		[DataMember] public string option_android_icon_adaptive_xxhdpi { get { return GetConfigValue(m_option_android_icon_adaptive_xxhdpi); } set { SetConfigValueAndThrowChange(value, ref m_option_android_icon_adaptive_xxhdpi); } }
		private string m_option_android_icon_adaptive_xxxhdpi = "";
		[DataMember] public string option_android_icon_adaptive_xxxhdpi { get { return GetConfigValue(m_option_android_icon_adaptive_xxxhdpi); } set { SetConfigValueAndThrowChange(value, ref m_option_android_icon_adaptive_xxxhdpi); } }
		/// <summary>
		/// Adaptive background paths, again one field per density, read and written independently
		/// of the foreground set.
		/// </summary>
		private string m_option_android_icon_adaptivebg_ldpi = "";
		[DataMember] public string option_android_icon_adaptivebg_ldpi { get { return GetConfigValue(m_option_android_icon_adaptivebg_ldpi); } set { SetConfigValueAndThrowChange(value, ref m_option_android_icon_adaptivebg_ldpi); } }
		private string m_option_android_icon_adaptivebg_mdpi = "";
		[DataMember] public string option_android_icon_adaptivebg_mdpi { get { return GetConfigValue(m_option_android_icon_adaptivebg_mdpi); } set { SetConfigValueAndThrowChange(value, ref m_option_android_icon_adaptivebg_mdpi); } }
		private string m_option_android_icon_adaptivebg_hdpi = "";
		[DataMember] public string option_android_icon_adaptivebg_hdpi { get { return GetConfigValue(m_option_android_icon_adaptivebg_hdpi); } set { SetConfigValueAndThrowChange(value, ref m_option_android_icon_adaptivebg_hdpi); } }
		private string m_option_android_icon_adaptivebg_xhdpi = "";
		[DataMember] public string option_android_icon_adaptivebg_xhdpi { get { return GetConfigValue(m_option_android_icon_adaptivebg_xhdpi); } set { SetConfigValueAndThrowChange(value, ref m_option_android_icon_adaptivebg_xhdpi); } }
		private string m_option_android_icon_adaptivebg_xxhdpi = "";
		[DataMember] public string option_android_icon_adaptivebg_xxhdpi { get { return GetConfigValue(m_option_android_icon_adaptivebg_xxhdpi); } set { SetConfigValueAndThrowChange(value, ref m_option_android_icon_adaptivebg_xxhdpi); } }
		private string m_option_android_icon_adaptivebg_xxxhdpi = "";
		[DataMember] public string option_android_icon_adaptivebg_xxxhdpi { get { return GetConfigValue(m_option_android_icon_adaptivebg_xxxhdpi); } set { SetConfigValueAndThrowChange(value, ref m_option_android_icon_adaptivebg_xxxhdpi); } }
		/// <summary>
		/// Each permission flag is its own bool, false on a new object, and each setter touches
		/// only its own field.
		/// </summary>
		private bool m_option_android_permission_write_external_storage;
		[DataMember] public bool option_android_permission_write_external_storage { get { return GetConfigValue(m_option_android_permission_write_external_storage); } set { SetConfigValueAndThrowChange(value, ref m_option_android_permission_write_external_storage); } }
		private bool m_option_android_permission_read_phone_state;
		[DataMember] public bool option_android_permission_read_phone_state { get { return GetConfigValue(m_option_android_permission_read_phone_state); } set { SetConfigValueAndThrowChange(value, ref m_option_android_permission_read_phone_state); } }
		/// <summary>
		/// Declaration order has no effect on the stored layout: DataContractSerializer writes
		/// members without an Order alphabetically, after the base class's members.
		/// </summary>
		private bool m_option_android_tools_from_version;
		[DataMember] public bool option_android_tools_from_version { get { return GetConfigValue(m_option_android_tools_from_version); } set { SetConfigValueAndThrowChange(value, ref m_option_android_tools_from_version); } }
		private bool m_option_android_permission_network_state;
		[DataMember] public bool option_android_permission_network_state { get { return GetConfigValue(m_option_android_permission_network_state); } set { SetConfigValueAndThrowChange(value, ref m_option_android_permission_network_state); } }
		private bool m_option_android_permission_internet;
		[DataMember] public bool option_android_permission_internet { get { return GetConfigValue(m_option_android_permission_internet); } set { SetConfigValueAndThrowChange(value, ref m_option_android_permission_internet); } }
		private bool m_option_android_permission_bluetooth;
		[DataMember] public bool option_android_permission_bluetooth { get { return GetConfigValue(m_option_android_permission_bluetooth); } set { SetConfigValueAndThrowChange(value, ref m_option_android_permission_bluetooth); } }
		private bool m_option_android_permission_record_audio;
		[DataMember] public bool option_android_permission_record_audio { get { return GetConfigValue(m_option_android_permission_record_audio); } set { SetConfigValueAndThrowChange(value, ref m_option_android_permission_record_audio); } }
		/// <summary>
		/// Stored exactly as set; its content is not checked in this class.
		/// </summary>
		private string m_option_android_application_tag_inject = "";
		[DataMember] public string option_android_application_tag_inject { get { return GetConfigValue(m_option_android_application_tag_inject); } set { SetConfigValueAndThrowChange(value, ref m_option_android_application_tag_inject); } }
		/// <summary>
		/// Starts false like the other flags and is independent of them.
		/// </summary>
		private bool m_option_android_attribute_allow_backup;
		[DataMember] public bool option_android_attribute_allow_backup { get { return GetConfigValue(m_option_android_attribute_allow_backup); } set { SetConfigValueAndThrowChange(value, ref m_option_android_attribute_allow_backup); } }
		/// <summary>
		/// APK expansion and dynamic asset delivery are two separate flags; nothing here stops both
		/// being true at once.
		/// </summary>
		private bool m_option_android_google_apk_expansion;
		[DataMember] public bool option_android_google_apk_expansion { get { return GetConfigValue(m_option_android_google_apk_expansion); } set { SetConfigValueAndThrowChange(value, ref m_option_android_google_apk_expansion); } }
		private bool m_option_android_google_dynamic_asset_delivery;
		[DataMember] public bool option_android_google_dynamic_asset_delivery { get { return GetConfigValue(m_option_android_google_dynamic_asset_delivery); } set { SetConfigValueAndThrowChange(value, ref m_option_android_google_dynamic_asset_delivery); } }
		/// <summary>
		/// Held as an ordinary string option, serialised with the rest and reached through the same
		/// config accessors.
		/// </summary>
		private string m_option_android_google_licensing_public_key = "";
		[DataMember] public string option_android_google_licensing_public_key { get { return GetConfigValue(m_option_android_google_licensing_public_key); } set { SetConfigValueAndThrowChange(value, ref m_option_android_google_licensing_public_key); } }
		/// <summary>
		/// The two TV flags are separate bools, both false by default.
		/// </summary>
		private bool m_option_android_tv_isgame;
		[DataMember] public bool option_android_tv_isgame { get { return GetConfigValue(m_option_android_tv_isgame); } set { SetConfigValueAndThrowChange(value, ref m_option_android_tv_isgame); } }
		private bool m_option_android_tv_supports_leanback;
		[DataMember] public bool option_android_tv_supports_leanback { get { return GetConfigValue(m_option_android_tv_supports_leanback); } set { SetConfigValueAndThrowChange(value, ref m_option_android_tv_supports_leanback); } }
		private string m_option_android_gradle_version = "";
		[DataMember] public string option_android_gradle_version { get { return GetConfigValue(m_option_android_gradle_version); } set { SetConfigValueAndThrowChange(value, ref m_option_android_gradle_version); } }

		/// <summary>
		/// The constructor only sets mName; every option value comes from the field initialisers,
		/// which run before the constructor body.
		/// </summary>
		public GMAndroidOptions() { mName = "Android"; }
	}

	/// <summary>
	/// Game options for HTML5. Each value may differ per config.
	/// </summary>
	[DataContract]
	public class GMHtml5Options : GMOptionsBase
	{
		/// <summary>
		/// The same field-and-property pattern as the Android options, but with its own fields, so
		/// similar settings on two platforms never share storage.
		/// </summary>
		private bool m_option_html5_localrunalert;
		[DataMember] public bool option_html5_localrunalert { get { return GetConfigValue(m_option_html5_localrunalert); } set { SetConfigValueAndThrowChange(value, ref m_option_html5_localrunalert); } }
		/// <summary>
		/// Index, loading bar and JS prepend are strings, empty by default, with no check of their
		/// content here.
		/// </summary>
		private string m_option_html5_index = "";
		[DataMember] public string option_html5_index { get { return GetConfigValue(m_option_html5_index); } set { SetConfigValueAndThrowChange(value, ref m_option_html5_index); } }
		private string m_option_html5_loadingbar = "";
		[DataMember] public string option_html5_loadingbar { get { return GetConfigValue(m_option_html5_loadingbar); } set { SetConfigValueAndThrowChange(value, ref m_option_html5_loadingbar); } }
		private string m_option_html5_jsprepend = "";
		[DataMember] public string option_html5_jsprepend { get { return GetConfigValue(m_option_html5_jsprepend); } set { SetConfigValueAndThrowChange(value, ref m_option_html5_jsprepend); } }
		private string m_option_html5_icon = "";
		[DataMember] public string option_html5_icon { get { return GetConfigValue(m_option_html5_icon); } set { SetConfigValueAndThrowChange(value, ref m_option_html5_icon); } }
		/// <summary>
		/// Fullscreen, pixel interpolation, centring and the built-in particle and font flags are
		/// independent bools, all false on a new object.
		/// </summary>
		private bool m_option_html5_allow_fullscreen;
		[DataMember] public bool option_html5_allow_fullscreen { get { return GetConfigValue(m_option_html5_allow_fullscreen); } set { SetConfigValueAndThrowChange(value, ref m_option_html5_allow_fullscreen); } }
		private bool m_option_html5_interpolate_pixels;
		[DataMember] public bool option_html5_interpolate_pixels { get { return GetConfigValue(m_option_html5_interpolate_pixels); } set { SetConfigValueAndThrowChange(value, ref m_option_html5_interpolate_pixels); } }
		private bool m_option_html5_centregame;
		[DataMember] public bool option_html5_centregame { get { return GetConfigValue(m_option_html5_centregame); } set { SetConfigValueAndThrowChange(value, ref m_option_html5_centregame); } }
		private bool m_option_html5_usebuiltinparticles;
		[DataMember] public bool option_html5_usebuiltinparticles { get { return GetConfigValue(m_option_html5_usebuiltinparticles); } set { SetConfigValueAndThrowChange(value, ref m_option_html5_usebuiltinparticles); } }
		private bool m_option_html5_usebuiltinfont;
		[DataMember] public bool option_html5_usebuiltinfont { get { return GetConfigValue(m_option_html5_usebuiltinfont); } set { SetConfigValueAndThrowChange(value, ref m_option_html5_usebuiltinfont); } }
		/// <summary>
		/// WebGL and scale are ints starting at zero; this class gives the numbers no meaning.
		/// </summary>
		private int m_option_html5_webgl;
		[DataMember] public int option_html5_webgl { get { return GetConfigValue(m_option_html5_webgl); } set { SetConfigValueAndThrowChange(value, ref m_option_html5_webgl); } }
		private int m_option_html5_scale;
		[DataMember] public int option_html5_scale { get { return GetConfigValue(m_option_html5_scale); } set { SetConfigValueAndThrowChange(value, ref m_option_html5_scale); } }
		private string m_option_html5_texture_page = "";
		[DataMember] public string option_html5_texture_page { get { return GetConfigValue(m_option_html5_texture_page); } set { SetConfigValueAndThrowChange(value, ref m_option_html5_texture_page); } }
		/// <summary>
		/// Each service pairs an enable flag with its own id string; turning the flag off leaves
		/// the id as it was, and the id can be set while the flag is off.
		/// </summary>
		private bool m_option_html5_use_facebook;
		[DataMember] public bool option_html5_use_facebook { get { return GetConfigValue(m_option_html5_use_facebook); } set { SetConfigValueAndThrowChange(value, ref m_option_html5_use_facebook); } }
		private string m_option_html5_facebook_id = "";
		[DataMember] public string option_html5_facebook_id { get { return GetConfigValue(m_option_html5_facebook_id); } set { SetConfigValueAndThrowChange(value, ref m_option_html5_facebook_id); } }
		private string m_option_html5_facebook_app_display_name = "";
		[DataMember] public string option_html5_facebook_app_display_name { get { return GetConfigValue(m_option_html5_facebook_app_display_name); } set { SetConfigValueAndThrowChange(value, ref m_option_html5_facebook_app_display_name); } }
		/// <summary>
		/// Flurry's flag and id follow the same rule as the Facebook pair: stored apart and never
		/// cleared together.
		/// </summary>
		private bool m_option_html5_flurry_enable;
		[DataMember] public bool option_html5_flurry_enable { get { return GetConfigValue(m_option_html5_flurry_enable); } set { SetConfigValueAndThrowChange(value, ref m_option_html5_flurry_enable); } }
		private string m_option_html5_flurry_id = "";
		[DataMember] public string option_html5_flurry_id { get { return GetConfigValue(m_option_html5_flurry_id); } set { SetConfigValueAndThrowChange(value, ref m_option_html5_flurry_id); } }
		/// <summary>
		/// The analytics flag and tracking id are likewise independent fields.
		/// </summary>
		private bool m_option_html5_google_analytics_enable;
		[DataMember] public bool option_html5_google_analytics_enable { get { return GetConfigValue(m_option_html5_google_analytics_enable); } set { SetConfigValueAndThrowChange(value, ref m_option_html5_google_analytics_enable); } }
		private string m_option_html5_google_tracking_id = "";
		[DataMember] public string option_html5_google_tracking_id { get { return GetConfigValue(m_option_html5_google_tracking_id); } set { SetConfigValueAndThrowChange(value, ref m_option_html5_google_tracking_id); } }
		/// <summary>
		/// Title, version, folder name and output name are separate strings; version here starts
		/// empty, unlike the Android one.
		/// </summary>
		private string m_option_html5_browser_title = "";
		[DataMember] public string option_html5_browser_title { get { return GetConfigValue(m_option_html5_browser_title); } set { SetConfigValueAndThrowChange(value, ref m_option_html5_browser_title); } }
		private string m_option_html5_version = "";
		[DataMember] public string option_html5_version { get { return GetConfigValue(m_option_html5_version); } set { SetConfigValueAndThrowChange(value, ref m_option_html5_version); } }
		private string m_option_html5_foldername = "";
		[DataMember] public string option_html5_foldername { get { return GetConfigValue(m_option_html5_foldername); } set { SetConfigValueAndThrowChange(value, ref m_option_html5_foldername); } }
		private string m_option_html5_outputname = "";
		[DataMember] public string option_html5_outputname { get { return GetConfigValue(m_option_html5_outputname); } set { SetConfigValueAndThrowChange(value, ref m_option_html5_outputname); } }
		/// <summary>
		/// The splash image path and the usesplash flag are stored apart; a path can be kept while
		/// the flag is false.
		/// </summary>
		private string m_option_html5_splash_png = "";
		[DataMember] public string option_html5_splash_png { get { return GetConfigValue(m_option_html5_splash_png); } set { SetConfigValueAndThrowChange(value, ref m_option_html5_splash_png); } }
		private bool m_option_html5_usesplash;
		[DataMember] public bool option_html5_usesplash { get { return GetConfigValue(m_option_html5_usesplash); } set { SetConfigValueAndThrowChange(value, ref m_option_html5_usesplash); } }
		/// <summary>
		/// Console debug output and cursor display are separate bools, false by default.
		/// </summary>
		private bool m_option_html5_outputdebugtoconsole;
		[DataMember] public bool option_html5_outputdebugtoconsole { get { return GetConfigValue(m_option_html5_outputdebugtoconsole); } set { SetConfigValueAndThrowChange(value, ref m_option_html5_outputdebugtoconsole); } }
		private bool m_option_html5_display_cursor;
		[DataMember] public bool option_html5_display_cursor { get { return GetConfigValue(m_option_html5_display_cursor); } set { SetConfigValueAndThrowChange(value, ref m_option_html5_display_cursor); } }

		/// <summary>
		/// Sets only the label; all HTML5 options keep their initialiser values.
		/// </summary>
		public GMHtml5Options() { mName = "HTML5"; }
	}

	/// <summary>
	/// Game options for Amazon Fire. Each value may differ per config.
	/// </summary>
	[DataContract]
	public class GMAmazonFireOptions : GMOptionsBase
	{
		/// <summary>
		/// Largely the Android option set under an amazonfire prefix, but in separate fields of a
		/// separate class, so changing an Android option never changes its Amazon Fire counterpart.
		/// </summary>
		private string m_option_amazonfire_package_company = "";
		[DataMember] public string option_amazonfire_package_company { get { return GetConfigValue(m_option_amazonfire_package_company); } set { SetConfigValueAndThrowChange(value, ref m_option_amazonfire_package_company); } }
		private string m_option_amazonfire_package_product = "";
		[DataMember] public string option_amazonfire_package_product { get { return GetConfigValue(m_option_amazonfire_package_product); } set { SetConfigValueAndThrowChange(value, ref m_option_amazonfire_package_product); } }
		/// <summary>
		/// Four independent orientation flags, all false on a new object, with no rule that one
		/// must be set.
		/// </summary>
		private bool m_option_amazonfire_orient_portrait;
		[DataMember] public bool option_amazonfire_orient_portrait { get { return GetConfigValue(m_option_amazonfire_orient_portrait); } set { SetConfigValueAndThrowChange(value, ref m_option_amazonfire_orient_portrait); } }
		private bool m_option_amazonfire_orient_portrait_flipped;
		[DataMember] public bool option_amazonfire_orient_portrait_flipped { get { return GetConfigValue(m_option_amazonfire_orient_portrait_flipped); } set { SetConfigValueAndThrowChange(value, ref m_option_amazonfire_orient_portrait_flipped); } }
		private bool m_option_amazonfire_orient_landscape;
		[DataMember] public bool option_amazonfire_orient_landscape { get { return GetConfigValue(m_option_amazonfire_orient_landscape); } set { SetConfigValueAndThrowChange(value, ref m_option_amazonfire_orient_landscape); } }
		private bool m_option_amazonfire_orient_landscape_flipped;
		[DataMember] public bool option_amazonfire_orient_landscape_flipped { get { return GetConfigValue(m_option_amazonfire_orient_landscape_flipped); } set { SetConfigValueAndThrowChange(value, ref m_option_amazonfire_orient_landscape_flipped); } }
		private bool m_option_amazonfire_gamepad_support;
		[DataMember] public bool option_amazonfire_gamepad_support { get { return GetConfigValue(m_option_amazonfire_gamepad_support); } set { SetConfigValueAndThrowChange(value, ref m_option_amazonfire_gamepad_support); } }
		private bool m_option_amazonfire_lint;
		[DataMember] public bool option_amazonfire_lint { get { return GetConfigValue(m_option_amazonfire_lint); } set { SetConfigValueAndThrowChange(value, ref m_option_amazonfire_lint); } }
		/// <summary>
		/// Install location and sleep margin are ints starting at zero, with no range check here.
		/// </summary>
		private int m_option_amazonfire_install_location;
		[DataMember] public int option_amazonfire_install_location { get { return GetConfigValue(m_option_amazonfire_install_location); } set { SetConfigValueAndThrowChange(value, ref m_option_amazonfire_install_location); } }
		private int m_option_amazonfire_sleep_margin;
		[DataMember] public int option_amazonfire_sleep_margin { get { return GetConfigValue(m_option_amazonfire_sleep_margin); } set { SetConfigValueAndThrowChange(value, ref m_option_amazonfire_sleep_margin); } }
		private string m_option_amazonfire_splash_screens_landscape = "";
		[DataMember] public string option_amazonfire_splash_screens_landscape { get { return GetConfigValue(m_option_amazonfire_splash_screens_landscape); } set { SetConfigValueAndThrowChange(value, ref m_option_amazonfire_splash_screens_landscape); } }
		private string m_option_amazonfire_splash_screens_portrait = "";
		[DataMember] public string option_amazonfire_splash_screens_portrait { get { return GetConfigValue(m_option_amazonfire_splash_screens_portrait); } set { SetConfigValueAndThrowChange(value, ref m_option_amazonfire_splash_screens_portrait); } }
		private int m_option_amazonfire_splash_time;
		[DataMember] public int option_amazonfire_splash_time { get { return GetConfigValue(m_option_amazonfire_splash_time); } set { SetConfigValueAndThrowChange(value, ref m_option_amazonfire_splash_time); } }
		private int m_option_amazonfire_launchscreen_fill;
		[DataMember] public int option_amazonfire_launchscreen_fill { get { return GetConfigValue(m_option_amazonfire_launchscreen_fill); } set { SetConfigValueAndThrowChange(value, ref m_option_amazonfire_launchscreen_fill); } }
		/// <summary>
		/// A uint colour starting at zero, as on Android, and stored apart from the Android value.
		/// </summary>
		private uint m_option_amazonfire_splashscreen_background_colour;
		[DataMember] public uint option_amazonfire_splashscreen_background_colour { get { return GetConfigValue(m_option_amazonfire_splashscreen_background_colour); } set { SetConfigValueAndThrowChange(value, ref m_option_amazonfire_splashscreen_background_colour); } }
		private string m_option_amazonfire_tv_banner = "";
		[DataMember] public string option_amazonfire_tv_banner { get { return GetConfigValue(m_option_amazonfire_tv_banner); } set { SetConfigValueAndThrowChange(value, ref m_option_amazonfire_tv_banner); } }
		private bool m_option_amazonfire_interpolate_pixels;
		[DataMember] public bool option_amazonfire_interpolate_pixels { get { return GetConfigValue(m_option_amazonfire_interpolate_pixels); } set { SetConfigValueAndThrowChange(value, ref m_option_amazonfire_interpolate_pixels); } }
		private int m_option_amazonfire_screen_depth;
		[DataMember] public int option_amazonfire_screen_depth { get { return GetConfigValue(m_option_amazonfire_screen_depth); } set { SetConfigValueAndThrowChange(value, ref m_option_amazonfire_screen_depth); } }
		private int m_option_amazonfire_scale;
		[DataMember] public int option_amazonfire_scale { get { return GetConfigValue(m_option_amazonfire_scale); } set { SetConfigValueAndThrowChange(value, ref m_option_amazonfire_scale); } }
		private string m_option_amazonfire_texture_page = "";
		[DataMember] public string option_amazonfire_texture_page { get { return GetConfigValue(m_option_amazonfire_texture_page); } set { SetConfigValueAndThrowChange(value, ref m_option_amazonfire_texture_page); } }
		/// <summary>
		/// One icon path per density from ldpi to xxxhdpi; unlike Android, this class has no
		/// adaptive icon fields.
		/// </summary>
		private string m_option_amazonfire_icon_ldpi = "";
		[DataMember] public string option_amazonfire_icon_ldpi { get { return GetConfigValue(m_option_amazonfire_icon_ldpi); } set { SetConfigValueAndThrowChange(value, ref m_option_amazonfire_icon_ldpi); } }
		private string m_option_amazonfire_icon_mdpi = "";
		[DataMember] public string option_amazonfire_icon_mdpi { get { return GetConfigValue(m_option_amazonfire_icon_mdpi); } set { SetConfigValueAndThrowChange(value, ref m_option_amazonfire_icon_mdpi); } }
		private string m_option_amazonfire_icon_hdpi = "";
		[DataMember] public string option_amazonfire_icon_hdpi { get { return GetConfigValue(m_option_amazonfire_icon_hdpi); } set { SetConfigValueAndThrowChange(value, ref m_option_amazonfire_icon_hdpi); } }
		private string m_option_amazonfire_icon_xhdpi = "";
		[DataMember] public string option_amazonfire_icon_xhdpi { get { return GetConfigValue(m_option_amazonfire_icon_xhdpi); } set { SetConfigValueAndThrowChange(value, ref m_option_amazonfire_icon_xhdpi); } }
		private string m_option_amazonfire_icon_xxhdpi = "";
		[DataMember] public string option_amazonfire_icon_xxhdpi { get { return GetConfigValue(m_option_amazonfire_icon_xxhdpi); } set { SetConfigValueAndThrowChange(value, ref m_option_amazonfire_icon_xxhdpi); } }
		private string m_option_amazonfire_icon_xxxhdpi = "";
		[DataMember] public string option_amazonfire_icon_xxxhdpi { get { return GetConfigValue(m_option_amazonfire_icon_xxxhdpi); } set { SetConfigValueAndThrowChange(value, ref m_option_amazonfire_icon_xxxhdpi); } }
		private string m_option_amazonfire_display_name = "";
		[DataMember] public string option_amazonfire_display_name { get { return GetConfigValue(m_option_amazonfire_display_name); } set { SetConfigValueAndThrowChange(value, ref m_option_amazonfire_display_name); } }
		/// <summary>
		/// Permission flags are independent bools, all false on a new object.
		/// </summary>
		private bool m_option_amazonfire_permission_write_external_storage;
		[DataMember] public bool option_amazonfire_permission_write_external_storage { get { return GetConfigValue(m_option_amazonfire_permission_write_external_storage); } set { SetConfigValueAndThrowChange(value, ref m_option_amazonfire_permission_write_external_storage); } }
		private bool m_option_amazonfire_permission_read_phone_state;
		[DataMember] public bool option_amazonfire_permission_read_phone_state { get { return GetConfigValue(m_option_amazonfire_permission_read_phone_state); } set { SetConfigValueAndThrowChange(value, ref m_option_amazonfire_permission_read_phone_state); } }
		private bool m_option_amazonfire_permission_network_state;
		[DataMember] public bool option_amazonfire_permission_network_state { get { return GetConfigValue(m_option_amazonfire_permission_network_state); } set { SetConfigValueAndThrowChange(value, ref m_option_amazonfire_permission_network_state); } }
		private bool m_option_amazonfire_permission_internet;
		[DataMember] public bool option_amazonfire_permission_internet { get { return GetConfigValue(m_option_amazonfire_permission_internet); } set { SetConfigValueAndThrowChange(value, ref m_option_amazonfire_permission_internet); } }
		private bool m_option_amazonfire_permission_bluetooth;
		[DataMember] public bool option_amazonfire_permission_bluetooth { get { return GetConfigValue(m_option_amazonfire_permission_bluetooth); } set { SetConfigValueAndThrowChange(value, ref m_option_amazonfire_permission_bluetooth); } }
		private bool m_option_amazonfire_permission_record_audio;
		[DataMember] public bool option_amazonfire_permission_record_audio { get { return GetConfigValue(m_option_amazonfire_permission_record_audio); } set { SetConfigValueAndThrowChange(value, ref m_option_amazonfire_permission_record_audio); } }
		/// <summary>
		/// Stored exactly as set; its content is not checked in this class.
		/// </summary>
		private string m_option_amazonfire_application_tag_inject = "";
		[DataMember] public string option_amazonfire_application_tag_inject { get { return GetConfigValue(m_option_amazonfire_application_tag_inject); } set { SetConfigValueAndThrowChange(value, ref m_option_amazonfire_application_tag_inject); } }
		/// <summary>
		/// Starts empty, unlike option_android_version, which starts at 1.0.0.0.
		/// </summary>
		private string m_option_amazonfire_version = "";
		[DataMember] public string option_amazonfire_version { get { return GetConfigValue(m_option_amazonfire_version); } set { SetConfigValueAndThrowChange(value, ref m_option_amazonfire_version); } }
		/// <summary>
		/// This flag and the build tools string are separate fields; setting the flag does not
		/// clear the string.
		/// </summary>
		private bool m_option_amazonfire_tools_from_version;
		[DataMember] public bool option_amazonfire_tools_from_version { get { return GetConfigValue(m_option_amazonfire_tools_from_version); } set { SetConfigValueAndThrowChange(value, ref m_option_amazonfire_tools_from_version); } }
		private string m_option_amazonfire_build_tools = "";
		[DataMember] public string option_amazonfire_build_tools { get { return GetConfigValue(m_option_amazonfire_build_tools); } set { SetConfigValueAndThrowChange(value, ref m_option_amazonfire_build_tools); } }
		private string m_option_amazonfire_support_lib = "";
		[DataMember] public string option_amazonfire_support_lib { get { return GetConfigValue(m_option_amazonfire_support_lib); } set { SetConfigValueAndThrowChange(value, ref m_option_amazonfire_support_lib); } }
		/// <summary>
		/// Target, minimum and compile SDK are independent strings, never parsed or compared here.
		/// </summary>
		private string m_option_amazonfire_target_sdk = "";
		[DataMember] public string option_amazonfire_target_sdk { get { return GetConfigValue(m_option_amazonfire_target_sdk); } set { SetConfigValueAndThrowChange(value, ref m_option_amazonfire_target_sdk); } }
		private string m_option_amazonfire_minimum_sdk = "";
		[DataMember] public string option_amazonfire_minimum_sdk { get { return GetConfigValue(m_option_amazonfire_minimum_sdk); } set { SetConfigValueAndThrowChange(value, ref m_option_amazonfire_minimum_sdk); } }
		private string m_option_amazonfire_compile_sdk = "";
		[DataMember] public string option_amazonfire_compile_sdk { get { return GetConfigValue(m_option_amazonfire_compile_sdk); } set { SetConfigValueAndThrowChange(value, ref m_option_amazonfire_compile_sdk); } }
		private string m_option_amazonfire_package_domain = "";
		[DataMember] public string option_amazonfire_package_domain { get { return GetConfigValue(m_option_amazonfire_package_domain); } set { SetConfigValueAndThrowChange(value, ref m_option_amazonfire_package_domain); } }

		/// <summary>
		/// Sets only the label; every option keeps its initialiser value.
		/// </summary>
		public GMAmazonFireOptions() { mName = "Amazon Fire"; }
	}

	/// <summary>
	/// Game options for Xbox Series X|S. Each value may differ per config.
	/// </summary>
	[DataContract]
	public class GMXboxSeriesXSOptions : GMOptionsBase
	{
		/// <summary>
		/// Store, app, content and the other ids are strings with empty defaults; no format check
		/// happens in this class.
		/// </summary>
		private string m_option_xboxseriesxs_store_id = "";
		[DataMember] public string option_xboxseriesxs_store_id { get { return GetConfigValue(m_option_xboxseriesxs_store_id); } set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_store_id); } }
		private string m_option_xboxseriesxs_msaappid = "";
		[DataMember] public string option_xboxseriesxs_msaappid { get { return GetConfigValue(m_option_xboxseriesxs_msaappid); } set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_msaappid); } }
		private string m_option_xboxseriesxs_content_id = "";
		[DataMember] public string option_xboxseriesxs_content_id { get { return GetConfigValue(m_option_xboxseriesxs_content_id); } set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_content_id); } }
		private string m_option_xboxseriesxs_ekbid = "";
		[DataMember] public string option_xboxseriesxs_ekbid { get { return GetConfigValue(m_option_xboxseriesxs_ekbid); } set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_ekbid); } }
		private string m_option_xboxseriesxs_playfab_party_id = "";
		[DataMember] public string option_xboxseriesxs_playfab_party_id { get { return GetConfigValue(m_option_xboxseriesxs_playfab_party_id); } set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_playfab_party_id); } }
		/// <summary>
		/// Simplified user model and the Xbox Live requirement are separate bools, false by
		/// default.
		/// </summary>
		private bool m_option_xboxseriesxs_simplified_user_model;
		[DataMember] public bool option_xboxseriesxs_simplified_user_model { get { return GetConfigValue(m_option_xboxseriesxs_simplified_user_model); } set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_simplified_user_model); } }
		private bool m_option_xboxseriesxs_require_xbox_live;
		[DataMember] public bool option_xboxseriesxs_require_xbox_live { get { return GetConfigValue(m_option_xboxseriesxs_require_xbox_live); } set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_require_xbox_live); } }
		private bool m_option_xboxseriesxs_require_game_chat;
		[DataMember] public bool option_xboxseriesxs_require_game_chat { get { return GetConfigValue(m_option_xboxseriesxs_require_game_chat); } set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_require_game_chat); } }
		/// <summary>
		/// The slot count is an int starting at zero and is independent of require_game_chat;
		/// nothing here ties the count to the flag.
		/// </summary>
		private int m_option_xboxseriesxs_game_chat_slots;
		[DataMember] public int option_xboxseriesxs_game_chat_slots { get { return GetConfigValue(m_option_xboxseriesxs_game_chat_slots); } set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_game_chat_slots); } }
		private bool m_option_xboxseriesxs_require_audio_recording;
		[DataMember] public bool option_xboxseriesxs_require_audio_recording { get { return GetConfigValue(m_option_xboxseriesxs_require_audio_recording); } set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_require_audio_recording); } }
		/// <summary>
		/// An int starting at zero; this class attaches no meaning to its values.
		/// </summary>
		private int m_option_xboxseriesxs_stats_system;
		[DataMember] public int option_xboxseriesxs_stats_system { get { return GetConfigValue(m_option_xboxseriesxs_stats_system); } set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_stats_system); } }
		/// <summary>
		/// Service and network manifests are separate strings, empty until set.
		/// </summary>
		private string m_option_xboxseriesxs_service_config_manifest = "";
		[DataMember] public string option_xboxseriesxs_service_config_manifest { get { return GetConfigValue(m_option_xboxseriesxs_service_config_manifest); } set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_service_config_manifest); } }
		private string m_option_xboxseriesxs_network_config_manifest = "";
		[DataMember] public string option_xboxseriesxs_network_config_manifest { get { return GetConfigValue(m_option_xboxseriesxs_network_config_manifest); } set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_network_config_manifest); } }
		/// <summary>
		/// Splash screen and the store, small, medium and large logos are each an independent path
		/// string.
		/// </summary>
		private string m_option_xboxseriesxs_splash_screen = "";
		[DataMember] public string option_xboxseriesxs_splash_screen { get { return GetConfigValue(m_option_xboxseriesxs_splash_screen); } set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_splash_screen); } }
		private string m_option_xboxseriesxs_logo_store = "";
		[DataMember] public string option_xboxseriesxs_logo_store { get { return GetConfigValue(m_option_xboxseriesxs_logo_store); } set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_logo_store); } }
		private string m_option_xboxseriesxs_logo_small = "";
		[DataMember] public string option_xboxseriesxs_logo_small { get { return GetConfigValue(m_option_xboxseriesxs_logo_small); } set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_logo_small); } }
		private string m_option_xboxseriesxs_logo_medium = "";
		[DataMember] public string option_xboxseriesxs_logo_medium { get { return GetConfigValue(m_option_xboxseriesxs_logo_medium); } set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_logo_medium); } }
		private string m_option_xboxseriesxs_logo_large = "";
		[DataMember] public string option_xboxseriesxs_logo_large { get { return GetConfigValue(m_option_xboxseriesxs_logo_large); } set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_logo_large); } }
		/// <summary>
		/// A uint colour starting at zero, held apart from the splash colours of the other
		/// platforms.
		/// </summary>
		private uint m_option_xboxseriesxs_logo_background_colour;
		[DataMember] public uint option_xboxseriesxs_logo_background_colour { get { return GetConfigValue(m_option_xboxseriesxs_logo_background_colour); } set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_logo_background_colour); } }
		private string m_option_xboxseriesxs_display_name = "";
		[DataMember] public string option_xboxseriesxs_display_name { get { return GetConfigValue(m_option_xboxseriesxs_display_name); } set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_display_name); } }
		/// <summary>
		/// An int starting at zero with no range check here.
		/// </summary>
		private int m_option_xboxseriesxs_foreground_text;
		[DataMember] public int option_xboxseriesxs_foreground_text { get { return GetConfigValue(m_option_xboxseriesxs_foreground_text); } set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_foreground_text); } }
		private bool m_option_xboxseriesxs_interpolate_pixels;
		[DataMember] public bool option_xboxseriesxs_interpolate_pixels { get { return GetConfigValue(m_option_xboxseriesxs_interpolate_pixels); } set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_interpolate_pixels); } }
		private int m_option_xboxseriesxs_scale;
		[DataMember] public int option_xboxseriesxs_scale { get { return GetConfigValue(m_option_xboxseriesxs_scale); } set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_scale); } }
		private string m_option_xboxseriesxs_texture_page = "";
		[DataMember] public string option_xboxseriesxs_texture_page { get { return GetConfigValue(m_option_xboxseriesxs_texture_page); } set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_texture_page); } }
		/// <summary>
		/// One 4K flag per console model, each independent and false on a new object.
		/// </summary>
		private bool m_option_xboxseriesxs_support_4k_one_x;
		[DataMember] public bool option_xboxseriesxs_support_4k_one_x { get { return GetConfigValue(m_option_xboxseriesxs_support_4k_one_x); } set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_support_4k_one_x); } }
		private bool m_option_xboxseriesxs_support_4k_one_s;
		[DataMember] public bool option_xboxseriesxs_support_4k_one_s { get { return GetConfigValue(m_option_xboxseriesxs_support_4k_one_s); } set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_support_4k_one_s); } }
		private bool m_option_xboxseriesxs_support_4k_sx;
		[DataMember] public bool option_xboxseriesxs_support_4k_sx { get { return GetConfigValue(m_option_xboxseriesxs_support_4k_sx); } set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_support_4k_sx); } }
		private bool m_option_xboxseriesxs_support_4k_ss;
		[DataMember] public bool option_xboxseriesxs_support_4k_ss { get { return GetConfigValue(m_option_xboxseriesxs_support_4k_ss); } set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_support_4k_ss); } }
		/// <summary>
		/// Memory model flags are set per model and do not depend on the matching 4K flags.
		/// </summary>
		private bool m_option_xboxseriesxs_advancedmemorymodel_one_x;
		[DataMember] public bool option_xboxseriesxs_advancedmemorymodel_one_x { get { return GetConfigValue(m_option_xboxseriesxs_advancedmemorymodel_one_x); } set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_advancedmemorymodel_one_x); } }
		private bool m_option_xboxseriesxs_advancedmemorymodel_sx;
		[DataMember] public bool option_xboxseriesxs_advancedmemorymodel_sx { get { return GetConfigValue(m_option_xboxseriesxs_advancedmemorymodel_sx); } set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_advancedmemorymodel_sx); } }
		/// <summary>
		/// Free-text description, empty by default and not checked here.
		/// </summary>
		private string m_option_xboxseriesxs_description = "";
		[DataMember] public string option_xboxseriesxs_description { get { return GetConfigValue(m_option_xboxseriesxs_description); } set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_description); } }
		private bool m_option_xboxseriesxs_advancedmemorymodel_ss;
		[DataMember] public bool option_xboxseriesxs_advancedmemorymodel_ss { get { return GetConfigValue(m_option_xboxseriesxs_advancedmemorymodel_ss); } set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_advancedmemorymodel_ss); } }
		/// <summary>
		/// All languages sit in one string; this class does not split or check it.
		/// </summary>
		private string m_option_xboxseriesxs_languages = "";
		[DataMember] public string option_xboxseriesxs_languages { get { return GetConfigValue(m_option_xboxseriesxs_languages); } set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_languages); } }
		/// <summary>
		/// Mode and size are ints starting at zero; neither setter looks at the other.
		/// </summary>
		private int m_option_xboxseriesxs_pls_mode;
		[DataMember] public int option_xboxseriesxs_pls_mode { get { return GetConfigValue(m_option_xboxseriesxs_pls_mode); } set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_pls_mode); } }
		private int m_option_xboxseriesxs_pls_size;
		[DataMember] public int option_xboxseriesxs_pls_size { get { return GetConfigValue(m_option_xboxseriesxs_pls_size); } set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_pls_size); } }
		/// <summary>
		/// Publisher and publisher display name are separate strings, so one can change without the
		/// other.
		/// </summary>
		private string m_option_xboxseriesxs_publisher = "";
		[DataMember] public string option_xboxseriesxs_publisher { get { return GetConfigValue(m_option_xboxseriesxs_publisher); } set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_publisher); } }
		private string m_option_xboxseriesxs_publisher_display_name = "";
		[DataMember] public string option_xboxseriesxs_publisher_display_name { get { return GetConfigValue(m_option_xboxseriesxs_publisher_display_name); } set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_publisher_display_name); } }
		/// <summary>
		/// Starts empty, unlike option_android_version, which starts at 1.0.0.0.
		/// </summary>
		private string m_option_xboxseriesxs_version = "";
		[DataMember] public string option_xboxseriesxs_version { get { return GetConfigValue(m_option_xboxseriesxs_version); } set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_version); } }
		/// <summary>
		/// Product, title, service config and program ids are independent strings with empty
		/// defaults.
		/// </summary>
		private string m_option_xboxseriesxs_product_id = "";
		[DataMember] public string option_xboxseriesxs_product_id { get { return GetConfigValue(m_option_xboxseriesxs_product_id); } set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_product_id); } }
		private string m_option_xboxseriesxs_title_id = "";
		[DataMember] public string option_xboxseriesxs_title_id { get { return GetConfigValue(m_option_xboxseriesxs_title_id); } set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_title_id); } }
		private string m_option_xboxseriesxs_service_config_id = "";
		[DataMember] public string option_xboxseriesxs_service_config_id { get { return GetConfigValue(m_option_xboxseriesxs_service_config_id); } set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_service_config_id); } }
		private string m_option_xboxseriesxs_program_id = "";
		[DataMember] public string option_xboxseriesxs_program_id { get { return GetConfigValue(m_option_xboxseriesxs_program_id); } set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_program_id); } }

		/// <summary>
		/// Sets only the label; all Xbox options keep their initialiser values.
		/// </summary>
		public GMXboxSeriesXSOptions() { mName = "Xbox Series XS"; }
	}

}
