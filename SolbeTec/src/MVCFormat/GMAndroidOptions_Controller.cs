using System;

using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Inspector;
namespace SolbeTec.MVCFormat
{
	/// <summary>
	/// GMAndroidOptions_Controller class
	/// </summary>
	[Inspectable("GMAndroidOptions", null, 2139, IsLocalised = false)]
	public class GMAndroidOptions_Controller : GMOptionsBase_Controller
	{
		/// <summary>
		/// The model of type: GMAndroidOptions_Model
		/// </summary>
		/// <returns>the model of class type GMAndroidOptions_Model</returns>
		private GMAndroidOptions_Model objectModel => (m_pObject as GMAndroidOptions_Model);

		/// <summary>
		/// The type of model that can be attached to this controller.
		/// </summary>
		/// <returns>The type of model that can be attached to this controller.</returns>
		internal override Type ModelType =>
			typeof(GMAndroidOptions_Model);

		/// <summary>
		/// The controller's view.  Null if not create, or destroyed.
		/// </summary>
		public GMAndroidOptions_View view => m_pObject.view as GMAndroidOptions_View;

		/// <summary>
		/// The controller parent type
		/// </summary>
		public Type parentType => typeof(GMOptionsBase_Controller);

		/// <summary>
		/// The controller parent.  Null if no parent.
		/// </summary>
		public GMOptionsBase_Controller parent => this;

		/// <summary>
		/// Syncronise with Amazon
		/// Whether the game sync preferences should be shared on Amazon cloud, and the retrieved amazon uuid (Android)
		/// </summary>
		[Inspectable("option_android_sync_amazon", "Inspector_Tooltip_option_android_sync_amazon", 2168, IsLocalised = false)]
		[Prefs("game.Android.General.sync_preferences", int.MaxValue, "Syncronise Settings", "sync_preferences", ePrefType.amazon_options_sync)]
		public bool option_android_sync_amazon
		{
			// Reads never check the lock. A getter fails with a null reference if the attached
			// object is not a GMAndroidOptions_Model, because objectModel uses an "as" cast.
			get { return objectModel.option_android_sync_amazon; }
			// Writes made while the model is locked are dropped silently, with no exception and no
			// notice to the caller. Every setter in this class follows this rule, so the inspector
			// can show a value that was never stored.
			set { if (!objectModel.locked) { objectModel.option_android_sync_amazon = value; } }
		}

		/// <summary>
		/// Display name
		/// Display name that appears in device lists
		/// </summary>
		[Inspectable("option_android_display_name", "Inspector_Tooltip_option_android_display_name", 2179, IsLocalised = false)]
		[Prefs("game.Android.General.Product Information.display_name", int.MaxValue, "Display Name", "ggs_displayname", ePrefType.text_string)]
		public string option_android_display_name
		{
			get { return objectModel.option_android_display_name; }
			set { if (!objectModel.locked) { objectModel.option_android_display_name = value; } }
		}

		/// <summary>
		/// Version
		/// Version of your game project
		/// </summary>
		[Inspectable("option_android_version", "Inspector_Tooltip_option_android_version", 2190, IsLocalised = false)]
		[Prefs("game.Android.General.Product Information.version", int.MaxValue, "Version", "ggs_version", ePrefType.text_int, 3)]
		public BuildVersion option_android_version
		{
			get { return objectModel.option_android_version; }
			// The value is passed to the model unchanged. Any range or format rule on the version
			// comes from the preference metadata or the model, not from this setter.
			set { if (!objectModel.locked) { objectModel.option_android_version = value; } }
		}

		/// <summary>
		/// Use Version
		/// Sets the build tools version to the version number above
		/// </summary>
		[Inspectable("option_android_tools_from_version", "Inspector_Tooltip_option_android_tools_from_version", 2201, IsLocalised = false)]
		[Prefs("game.Android.General.Build Settings.build_tools_from_version", int.MaxValue, "", "", ePrefType.boolean)]
		public bool option_android_tools_from_version
		{
			get { return objectModel.option_android_tools_from_version; }
			// This flag only changes what is stored. Nothing here copies the version into
			// option_android_build_tools, and both values are kept independently.
			set { if (!objectModel.locked) { objectModel.option_android_tools_from_version = value; } }
		}

		/// <summary>
		/// Build Tools
		/// Android build tools version
		/// </summary>
		[Inspectable("option_android_build_tools", "Inspector_Tooltip_option_android_build_tools", 2212, IsLocalised = false)]
		[Prefs("game.Android.General.Build Settings.build_tools", int.MaxValue, "Build Tools", "ggs_build_tools", ePrefType.text_string)]
		public string option_android_build_tools
		{
			get { return objectModel.option_android_build_tools; }
			set { if (!objectModel.locked) { objectModel.option_android_build_tools = value; } }
		}

		/// <summary>
		/// Support Lib
		/// Android support lib version
		/// </summary>
		[Inspectable("option_android_support_lib", "Inspector_Tooltip_option_android_support_lib", 2223, IsLocalised = false)]
		[Prefs("game.Android.General.Build Settings.support_lib", int.MaxValue, "Support Lib", "ggs_support_lib", ePrefType.text_string)]
		public string option_android_support_lib
		{
			get { return objectModel.option_android_support_lib; }
			set { if (!objectModel.locked) { objectModel.option_android_support_lib = value; } }
		}

		/// <summary>
		/// Target SDK
		/// Android target SDK level
		/// </summary>
		[Inspectable("option_android_target_sdk", "Inspector_Tooltip_option_android_target_sdk", 2234, IsLocalised = false)]
		[Prefs("game.Android.General.Build Settings.target_sdk", int.MaxValue, "Target SDK", "ggs_target_sdk", ePrefType.text_string)]
		public string option_android_target_sdk
		{
			get { return objectModel.option_android_target_sdk; }
			set { if (!objectModel.locked) { objectModel.option_android_target_sdk = value; } }
		}

		/// <summary>
		/// Minimum SDK
		/// Android minimum SDK level
		/// </summary>
		[Inspectable("option_android_minimum_sdk", "Inspector_Tooltip_option_android_minimum_sdk", 2245, IsLocalised = false)]
		[Prefs("game.Android.General.Build Settings.minimum_sdk", int.MaxValue, "Minimum SDK", "ggs_minimum_sdk", ePrefType.text_string)]
		public string option_android_minimum_sdk
		{
			get { return objectModel.option_android_minimum_sdk; }
			set { if (!objectModel.locked) { objectModel.option_android_minimum_sdk = value; } }
		}

		/// <summary>
		/// Compile SDK
		/// Android compile SDK level
		/// </summary>
		[Inspectable("option_android_compile_sdk", "Inspector_Tooltip_option_android_compile_sdk", 2256, IsLocalised = false)]
		[Prefs("game.Android.General.Build Settings.compile_sdk", int.MaxValue, "Compile SDK", "ggs_compile_sdk", ePrefType.text_string)]
		public string option_android_compile_sdk
		{
			get { return objectModel.option_android_compile_sdk; }
			set { if (!objectModel.locked) { objectModel.option_android_compile_sdk = value; } }
		}

		/// <summary>
		/// Package Domain
		/// Package domain for the android app
		/// </summary>
		[Inspectable("option_android_package_domain", "Inspector_Tooltip_option_android_package_domain", 2267, IsLocalised = false)]
		[Prefs("game.Android.General.Product Information.domain", int.MaxValue, "Package Domain", "ggs_package_domain", ePrefType.text_filtered, 
			"InvalidCharString", 
			@"\:*?""<>|@#!£$%^&(){}[], ~`;¬+='/",
			"NoStartingNumbers",
			"NoStartOrEndPeriods"
		)]
		public string option_android_package_domain
		{
			get { return objectModel.option_android_package_domain; }
			// The character filter and the rules against leading digits and leading or trailing
			// periods are declared on the preference for the inspector. This setter does not apply
			// them, so code that assigns the property directly can store any string, including
			// null or an empty string.
			set { if (!objectModel.locked) { objectModel.option_android_package_domain = value; } }
		}

		/// <summary>
		/// Package Company
		/// Package company for the android app
		/// </summary>
		[Inspectable("option_android_package_company", "Inspector_Tooltip_option_android_package_company", 2278, IsLocalised = false)]
		[Prefs("game.Android.General.Product Information.company", int.MaxValue, "Package Company", "ggs_package_company", ePrefType.text_filtered, 
			"InvalidCharString", 
			@"\:*?""<>|@#!£$%^&(){}[], ~`;¬+='/",
			"NoStartingNumbers",
			"NoStartOrEndPeriods"
		)]
		public string option_android_package_company
		{
			get { return objectModel.option_android_package_company; }
			// Same as the package domain: the filter rules are declared on the preference, and
			// this setter stores whatever it receives while unlocked.
			set { if (!objectModel.locked) { objectModel.option_android_package_company = value; } }
		}

		/// <summary>
		/// Package Product
		/// Package product for the android app
		/// </summary>
		[Inspectable("option_android_package_product", "Inspector_Tooltip_option_android_package_product", 2289, IsLocalised = false)]
		[Prefs("game.Android.General.Product Information.product", int.MaxValue, "Package Product", "ggs_package_product", ePrefType.text_filtered, 
			"InvalidCharString", 
			@"\:*?""<>|@#!£$%^&(){}[], ~`;¬+='/",
			"NoStartingNumbers",
			"NoStartOrEndPeriods"
		)]
		public string option_android_package_product
		{
			get { return objectModel.option_android_package_product; }
			// Same as the package domain: the filter rules are declared on the preference, and
			// this setter stores whatever it receives while unlocked.
			set { if (!objectModel.locked) { objectModel.option_android_package_product = value; } }
		}

		/// <summary>
		/// Build for Armv7
		/// Whether to build the game for the Android armv7 architecture (if not selected it will build for arm64)
		/// </summary>
		[Inspectable("option_android_arch_armv7", "Inspector_Tooltip_option_android_arch_armv7", 2300, IsLocalised = false)]
		[Prefs("game.Android.General.Build Settings.Architecture.arch_armv7", int.MaxValue, "Build for Armv7", "ggs_build_armv7", ePrefType.boolean)]
		public bool option_android_arch_armv7
		{
			get { return objectModel.option_android_arch_armv7; }
			// The three architecture flags are independent. This setter does not stop all three
			// from being false, so any rule that at least one architecture must be built is
			// enforced elsewhere, if at all.
			set { if (!objectModel.locked) { objectModel.option_android_arch_armv7 = value; } }
		}

		/// <summary>
		/// Build for Arm64
		/// Whether to build the game for the Android arm64 architecture (if not selected it will build for armv7)
		/// </summary>
		[Inspectable("option_android_arch_arm64", "Inspector_Tooltip_option_android_arch_arm64", 2311, IsLocalised = false)]
		[Prefs("game.Android.General.Build Settings.Architecture.arch_arm64", int.MaxValue, "Build for Arm64", "ggs_build_arm64", ePrefType.boolean)]
		public bool option_android_arch_arm64
		{
			get { return objectModel.option_android_arch_arm64; }
			// The setter does not fall back to armv7 when this is cleared. It only stores the
			// flag.
			set { if (!objectModel.locked) { objectModel.option_android_arch_arm64 = value; } }
		}

		/// <summary>
		/// Build for x86_64
		/// Whether to build the game for the Android x86 architecture (if not selected it will build for arm64)
		/// </summary>
		[Inspectable("option_android_arch_x86_64", "Inspector_Tooltip_option_android_arch_x86_64", 2322, IsLocalised = false)]
		[Prefs("game.Android.General.Build Settings.Architecture.arch_x86_64", int.MaxValue, "Build for x86_64", "ggs_build_x86_64", ePrefType.boolean)]
		public bool option_android_arch_x86_64
		{
			get { return objectModel.option_android_arch_x86_64; }
			// The setter does not change arm64 when this is cleared. It only stores the flag.
			set { if (!objectModel.locked) { objectModel.option_android_arch_x86_64 = value; } }
		}

		/// <summary>
		/// Allow Portrait Orientation
		/// Allow portrait orientation on Android
		/// </summary>
		[Inspectable("option_android_orient_portrait", "Inspector_Tooltip_option_android_orient_portrait", 2333, IsLocalised = false)]
		[Prefs("game.Android.General.Build Settings.Orientation.orient_portrait", int.MaxValue, "Allow Portrait Orientation", "ggs_portrait_orientation", ePrefType.boolean)]
		public bool option_android_orient_portrait
		{
			get { return objectModel.option_android_orient_portrait; }
			// The four orientation flags are stored independently. All four can be false, because
			// nothing here requires at least one to be allowed.
			set { if (!objectModel.locked) { objectModel.option_android_orient_portrait = value; } }
		}

		/// <summary>
		/// Allow Flipped Portrait Orientation
		/// Allow flipped, or upside down, portrait orientation on Android
		/// </summary>
		[Inspectable("option_android_orient_portrait_flipped", "Inspector_Tooltip_option_android_orient_portrait_flipped", 2344, IsLocalised = false)]
		[Prefs("game.Android.General.Build Settings.Orientation.orient_portrait_flipped", int.MaxValue, "Allow Flipped Portrait Orientation", "ggs_flipped_portrait_orientation", ePrefType.boolean)]
		public bool option_android_orient_portrait_flipped
		{
			get { return objectModel.option_android_orient_portrait_flipped; }
			set { if (!objectModel.locked) { objectModel.option_android_orient_portrait_flipped = value; } }
		}

		/// <summary>
		/// Allow Landscape Orientation
		/// Allow landscape orientation on Android
		/// </summary>
		[Inspectable("option_android_orient_landscape", "Inspector_Tooltip_option_android_orient_landscape", 2355, IsLocalised = false)]
		[Prefs("game.Android.General.Build Settings.Orientation.orient_landscape", int.MaxValue, "Allow Landscape Orientation", "ggs_landscape_orientation", ePrefType.boolean)]
		public bool option_android_orient_landscape
		{
			get { return objectModel.option_android_orient_landscape; }
			set { if (!objectModel.locked) { objectModel.option_android_orient_landscape = value; } }
		}

		/// <summary>
		/// Allow Flipped Landsacpe Orientation
		/// Allow flipped, or upside down, landsacpe orientation on Android
		/// </summary>
		[Inspectable("option_android_orient_landscape_flipped", "Inspector_Tooltip_option_android_orient_landscape_flipped", 2366, IsLocalised = false)]
		[Prefs("game.Android.General.Build Settings.Orientation.orient_landscape_flipped", int.MaxValue, "Allow Flipped Landscape Orientation", "ggs_flipped_landscape_orientation", ePrefType.boolean)]
		public bool option_android_orient_landscape_flipped
		{
			get { return objectModel.option_android_orient_landscape_flipped; }
			set { if (!objectModel.locked) { objectModel.option_android_orient_landscape_flipped = value; } }
		}

		/// <summary>
		/// Enable Bluetooth/iCade Support
		/// Support for Bluetooth and iCade gamepads on Android/TV
		/// </summary>
		[Inspectable("option_android_gamepad_support", "Inspector_Tooltip_option_android_gamepad_support", 2377, IsLocalised = false)]
		[Prefs("game.Android.General.Misc.gamepad_support", int.MaxValue, "Enable Bluetooth/iCade Support", "ggs_bluetooth_icade_support", ePrefType.boolean)]
		public bool option_android_gamepad_support
		{
			get { return objectModel.option_android_gamepad_support; }
			set { if (!objectModel.locked) { objectModel.option_android_gamepad_support = value; } }
		}

		/// <summary>
		/// Run Lint Code Analysis
		/// Whether the project should be linted at build time
		/// </summary>
		[Inspectable("option_android_lint", "Inspector_Tooltip_option_android_lint", 2388, IsLocalised = false)]
		[Prefs("game.Android.General.Misc.lint", int.MaxValue, "Run Lint Code Analysis", "ggs_android_lint", ePrefType.boolean)]
		public bool option_android_lint
		{
			get { return objectModel.option_android_lint; }
			set { if (!objectModel.locked) { objectModel.option_android_lint = value; } }
		}

		/// <summary>
		/// Install Location
		/// Where the game should be installed on the device. Automatic is the default behavior: in app data if enough space, external storage otherwise 
		/// </summary>
		[Inspectable("option_android_install_location", "Inspector_Tooltip_option_android_install_location", 2399, IsLocalised = false)]
		[Prefs("game.Android.General.Misc.install_location", int.MaxValue, "Install Location", "ggs_install_location", ePrefType.Enum, "ggs_android_install_auto", "ggs_android_install_prefer_external" )]
		public int option_android_install_location
		{
			get { return objectModel.option_android_install_location; }
			// The value is an index into the dropdown list on the preference: 0 for automatic and
			// 1 for prefer external. Values outside 0 to 1 are stored without a check.
			set { if (!objectModel.locked) { objectModel.option_android_install_location = value; } }
		}

		/// <summary>
		/// Sleep Margin
		/// How long before the application is suspended when in the background
		/// </summary>
		[Inspectable("option_android_sleep_margin", "Inspector_Tooltip_option_android_sleep_margin", 2410, IsLocalised = false)]
		[Prefs("game.Android.General.Misc.sleep_margin", int.MaxValue, "Sleep Margin", "ggs_sleep_margin_android", ePrefType.text_int)]
		public int option_android_sleep_margin
		{
			get { return objectModel.option_android_sleep_margin; }
			// Any int is stored, including zero and negative values. No units or limits are
			// applied here.
			set { if (!objectModel.locked) { objectModel.option_android_sleep_margin = value; } }
		}

		/// <summary>
		/// Landscape Splash Screen
		/// Image file for splash screen in landscape mode 
		/// </summary>
		[Inspectable("option_android_splash_screens_landscape", "Inspector_Tooltip_option_android_splash_screens_landscape", 2421, IsLocalised = false)]
		[Prefs("game.Android.Images.landscape", int.MaxValue, "Landscape Splash Screen", "ggs_landscape_splash_screen", ePrefType.image_path, -1, -1, "splash\\landscape.png")]
		public string option_android_splash_screens_landscape
		{
			get { return objectModel.option_android_splash_screens_landscape; }
			// When no file has been chosen, the preference names splash\landscape.png as the
			// default path. The value is a path string, not image data.
			set { if (!objectModel.locked) { objectModel.option_android_splash_screens_landscape = value; } }
		}

		/// <summary>
		/// Portrait Splash Screen
		/// Image file for splash screen in protrait mode
		/// </summary>
		[Inspectable("option_android_splash_screens_portrait", "Inspector_Tooltip_option_android_splash_screens_portrait", 2432, IsLocalised = false)]
		[Prefs("game.Android.Images.portrait", int.MaxValue, "Portrait Splash Screen", "ggs_portrait_splash_screen", ePrefType.image_path, -1, -1, "splash\\portrait.png")]
		public string option_android_splash_screens_portrait
		{
			get { return objectModel.option_android_splash_screens_portrait; }
			set { if (!objectModel.locked) { objectModel.option_android_splash_screens_portrait = value; } }
		}

		/// <summary>
		/// Minimum display time
		/// Minimum time to display splash screen
		/// </summary>
		[Inspectable("option_android_splash_time", "Inspector_Tooltip_option_android_splash_time", 2443, IsLocalised = false)]
		[Prefs("game.Android.Images.splash_time", int.MaxValue, "Minimum display time", "ggs_minimum_display_time", ePrefType.Enum, 
			"ggs_0_seconds",
			"ggs_1_seconds",
			"ggs_2_seconds",
			"ggs_3_seconds",
			"ggs_4_seconds",
			"ggs_5_seconds",
			"ggs_6_seconds",
			"ggs_7_seconds",
			"ggs_8_seconds",
			"ggs_9_seconds",
			"ggs_10_seconds"
		)]
		public int option_android_splash_time
		{
			get { return objectModel.option_android_splash_time; }
			// This is a dropdown index from 0 to 10, and each index equals its label in seconds.
			// For example, index 3 is "ggs_3_seconds", which is 3 seconds. The setter does not
			// clamp values outside that range.
			set { if (!objectModel.locked) { objectModel.option_android_splash_time = value; } }
		}

		/// <summary>
		/// Background draw colour
		/// Colour for the area not covered by the splashscreen
		/// </summary>
		[Inspectable("option_android_splashscreen_background_colour", "Inspector_Tooltip_option_android_splashscreen_background_colour", 2454, IsLocalised = false)]
		[Prefs("game.Android.Images.background_colour", 0, "Background draw colour", "PlatformImage_BorderColour", ePrefType.colour)]
		public Colour option_android_splashscreen_background_colour
		{
			get { return objectModel.option_android_splashscreen_background_colour; }
			// This preference passes 0 as its second argument where every other preference in this
			// class passes int.MaxValue. Keep that difference if the attribute is edited.
			set { if (!objectModel.locked) { objectModel.option_android_splashscreen_background_colour = value; } }
		}

		/// <summary>
		/// Fill Type
		/// How the image provided will be scaled to cover the launch screen
		/// </summary>
		[Inspectable("option_android_launchscreen_fill", "Inspector_Tooltip_option_android_launchscreen_fill", 2465, IsLocalised = false)]
		[Prefs("game.Android.Images.launchscreen_fill", int.MaxValue, "Fill Type", "ggs_launchscreen_fill", ePrefType.Enum, 
			"ListBoxEnum_eImageGenerationType_KeepAspectRatio",
			"ListBoxEnum_eImageGenerationType_CropToFit",
			"ListBoxEnum_eImageGenerationType_Stretch"
		)]
		public int option_android_launchscreen_fill
		{
			get { return objectModel.option_android_launchscreen_fill; }
			// This is an index into the list: 0 keeps the aspect ratio, 1 crops to fit and 2
			// stretches. Reordering those entries would change the meaning of saved values.
			set { if (!objectModel.locked) { objectModel.option_android_launchscreen_fill = value; } }
		}

		/// <summary>
		/// Banner Image
		/// Android TV banner image
		/// </summary>
		[Inspectable("option_android_tv_banner", "Inspector_Tooltip_option_android_tv_banner", 2476, IsLocalised = false)]
		[Prefs("game.Android.Images.Android TV.banner", int.MaxValue, "Banner Image", "ggs_banner", ePrefType.image_path, 320, 180, "banner.png")]
		public string option_android_tv_banner
		{
			get { return objectModel.option_android_tv_banner; }
			// The preference declares a 320 by 180 image with banner.png as the default path. The
			// setter does not check the image size.
			set { if (!objectModel.locked) { objectModel.option_android_tv_banner = value; } }
		}

		/// <summary>
		/// Interpolate colours between pixels
		/// Turn on interpolation of colours between each pixel at runtime
		/// </summary>
		[Inspectable("option_android_interpolate_pixels", "Inspector_Tooltip_option_android_interpolate_pixels", 2487, IsLocalised = false)]
		[Prefs("game.Android.Graphics.Options.interpolate_pixels", int.MaxValue, "Interpolate colours between pixels", "ggs_interpolate_pixels", ePrefType.boolean)]
		public bool option_android_interpolate_pixels
		{
			get { return objectModel.option_android_interpolate_pixels; }
			set { if (!objectModel.locked) { objectModel.option_android_interpolate_pixels = value; } }
		}

		/// <summary>
		/// Screen Colour Depth
		/// A lower colour depth may result in smaller APKs
		/// </summary>
		[Inspectable("option_android_screen_depth", "Inspector_Tooltip_option_android_screen_depth", 2498, IsLocalised = false)]
		[Prefs("game.Android.Graphics.Options.screen_depth", int.MaxValue, "Screen Colour Depth", "ggs_screen_colour_depth", ePrefType.Enum, "ggs_16bit", "ggs_24bit" )]
		public int option_android_screen_depth
		{
			get { return objectModel.option_android_screen_depth; }
			// This is an index where 0 means 16-bit and 1 means 24-bit. Inserting an entry before
			// these would change the meaning of stored indices.
			set { if (!objectModel.locked) { objectModel.option_android_screen_depth = value; } }
		}

		/// <summary>
		/// Device Support
		/// Lowest device support level, display warning to player
		/// </summary>
		[Inspectable("option_android_device_support", "Inspector_Tooltip_option_android_device_support", 2509, IsLocalised = false)]
		[Prefs("game.Android.Graphics.Options.device_support", int.MaxValue, "Device Support", "ggs_device_support", ePrefType.Enum, "ggs_android_device_gpu", "ggs_android_device_any" )]
		public int option_android_device_support
		{
			get { return objectModel.option_android_device_support; }
			// This is an index where 0 requires a GPU and 1 allows any device. The order of the
			// list entries is part of the stored format.
			set { if (!objectModel.locked) { objectModel.option_android_device_support = value; } }
		}

		/// <summary>
		/// Scaling
		/// Whether to maintain aspect ratio or scale to fit screen
		/// </summary>
		[Inspectable("option_android_scale", "Inspector_Tooltip_option_android_scale", 2520, IsLocalised = false)]
		[Prefs("game.Android.Graphics.Options.scale", int.MaxValue, "Scaling", "ggs_scaling", ePrefType.Enum, "ggs_graphics_scale_keepaspectratio", "ggs_graphics_scale_fullscale" )]
		public int option_android_scale
		{
			get { return objectModel.option_android_scale; }
			// This is an index where 0 keeps the aspect ratio and 1 scales to full screen.
			set { if (!objectModel.locked) { objectModel.option_android_scale = value; } }
		}

		/// <summary>
		/// Texture Page Size
		/// The width/height to use for a texture page on this platform (FX, M2, TVOS and Android). 0x0 (Auto) will generate the platform default page size. Note: FX, TVOS and Android all use a larger texture page size of 1024x1024 when using colour graphics (the default)
		/// </summary>
		[Inspectable("option_android_texture_page", "Inspector_Tooltip_option_android_texture_page", 2531, IsLocalised = false)]
		[Prefs("game.Android.Graphics.Options.texture_page", int.MaxValue, "Texture Page Size", "ggs_texturepage_size", ePrefType.Enum, "android", "256x256", "512x512", "1024x1024", "2048x2048", "4096x4096")]
		public string option_android_texture_page
		{
			get { return objectModel.option_android_texture_page; }
			// The combo stores the chosen text itself, not an index, so existing values survive if
			// entries are reordered. The first entry, "android", differs from the size entries,
			// which have the form "NxN".
			set { if (!objectModel.locked) { objectModel.option_android_texture_page = value; } }
		}

		/// <summary>
		/// Icon for ldpi
		/// Image for the ldpi icon
		/// </summary>
		[Inspectable("option_android_icon_ldpi", "Inspector_Tooltip_option_android_icon_ldpi", 2542, IsLocalised = false)]
		[Prefs("game.Android.Icons.ldpi", int.MaxValue, "Icon for ldpi", "ggs_ldpi_icon", ePrefType.image_path, 36, 36, "icons\\ldpi.png", "", false, "icon" )]
		public string option_android_icon_ldpi
		{
			get { return objectModel.option_android_icon_ldpi; }
			// The icon sizes follow a fixed ratio to mdpi at 48 pixels: ldpi is 36 (0.75x), hdpi
			// is 72 (1.5x), xhdpi is 96 (2x), xxhdpi is 144 (3x) and xxxhdpi is 192 (4x). Keep
			// that ratio if any size is changed.
			set { if (!objectModel.locked) { objectModel.option_android_icon_ldpi = value; } }
		}

		/// <summary>
		/// Icon for mdpi
		/// Image for the mdpi icon
		/// </summary>
		[Inspectable("option_android_icon_mdpi", "Inspector_Tooltip_option_android_icon_mdpi", 2553, IsLocalised = false)]
		[Prefs("game.Android.Icons.mdpi", int.MaxValue, "Icon for mdpi", "ggs_mdpi_icon", ePrefType.image_path, 48, 48, "icons\\mdpi.png", "", false, "icon" )]
		public string option_android_icon_mdpi
		{
			get { return objectModel.option_android_icon_mdpi; }
			set { if (!objectModel.locked) { objectModel.option_android_icon_mdpi = value; } }
		}

		/// <summary>
		/// Icon for hdpi
		/// Image for the hdpi icon
		/// </summary>
		[Inspectable("option_android_icon_hdpi", "Inspector_Tooltip_option_android_icon_hdpi", 2564, IsLocalised = false)]
		[Prefs("game.Android.Icons.hdpi", int.MaxValue, "Icon for hdpi", "ggs_hdpi_icon", ePrefType.image_path, 72, 72, "icons\\hdpi.png", "", false, "icon" )]
		public string option_android_icon_hdpi
		{
			get { return objectModel.option_android_icon_hdpi; }
			set { if (!objectModel.locked) { objectModel.option_android_icon_hdpi = value; } }
		}

		/// <summary>
		/// Icon for xhdpi
		/// Image for the xhdpi icon
		/// </summary>
		[Inspectable("option_android_icon_xhdpi", "Inspector_Tooltip_option_android_icon_xhdpi", 2575, IsLocalised = false)]
		[Prefs("game.Android.Icons.xhdpi", int.MaxValue, "Icon for xhdpi", "ggs_xhdpi_icon", ePrefType.image_path, 96, 96, "icons\\xhdpi.png", "", false, "icon" )]
		public string option_android_icon_xhdpi
		{
			get { return objectModel.option_android_icon_xhdpi; }
			set { if (!objectModel.locked) { objectModel.option_android_icon_xhdpi = value; } }
		}

		/// <summary>
		/// Icon for xxhdpi
		/// Image for the xxhdpi icon
		/// </summary>
		[Inspectable("option_android_icon_xxhdpi", "Inspector_Tooltip_option_android_icon_xxhdpi", 2586, IsLocalised = false)]
		[Prefs("game.Android.Icons.xxhdpi", int.MaxValue, "Icon for xxhdpi", "ggs_xxhdpi_icon", ePrefType.image_path, 144, 144, "icons\\xxhdpi.png", "", false, "icon" )]
		public string option_android_icon_xxhdpi
		{
			get { return objectModel.option_android_icon_xxhdpi; }
			set { if (!objectModel.locked) { objectModel.option_android_icon_xxhdpi = value; } }
		}

		/// <summary>
		/// Icon for xxxhdpi
		/// Image for the xxxhdpi icon
		/// </summary>
		[Inspectable("option_android_icon_xxxhdpi", "Inspector_Tooltip_option_android_icon_xxxhdpi", 2597, IsLocalised = false)]
		[Prefs("game.Android.Icons.xxxhdpi", int.MaxValue, "Icon for xxxhdpi", "ggs_xxxhdpi_icon", ePrefType.image_path, 192, 192, "icons\\xxxhdpi.png", "", false, "icon" )]
		public string option_android_icon_xxxhdpi
		{
			get { return objectModel.option_android_icon_xxxhdpi; }
			set { if (!objectModel.locked) { objectModel.option_android_icon_xxxhdpi = value; } }
		}

		/// <summary>
		/// Generate Images for Adaptive Icons
		/// Generates the 5 base icon resolutions from the adaptive icon and includes them in any Android packages created
		/// </summary>
		[Inspectable("option_android_icon_adaptive_generate", "Inspector_Tooltip_option_android_icon_adaptive_generate", 2608, IsLocalised = false)]
		[Prefs("game.Android.AdaptiveIcons.generate_images", int.MaxValue, "", "", ePrefType.button, "settings_layout_multilayer_icon_generator_android", "settings_multilayer_icon_generator", "gen_btn", "icon_file", "game.Android.AdaptiveIcons.AndroidAdaptiveIcons", "bg_file", "game.Android.AdaptiveIcons.AndroidAdaptiveBackgrounds" )]
		public bool option_android_icon_adaptive_generate
		{
			get { return objectModel.option_android_icon_adaptive_generate; }
			// This flag backs a dependency button that reads the AndroidAdaptiveIcons and
			// AndroidAdaptiveBackgrounds preference groups. Renaming those keys breaks the link
			// between the button and the images.
			set { if (!objectModel.locked) { objectModel.option_android_icon_adaptive_generate = value; } }
		}
		
		/// <summary>
		/// Adaptive icon for ldpi
		/// Image for the ldpi adaptive icon Foreground Layer
		/// </summary>
		[Inspectable("option_android_icon_adaptive_ldpi", "Inspector_Tooltip_option_android_icon_adaptive_ldpi", 2619, IsLocalised = false)]
		[Prefs("game.Android.AdaptiveIcons.AndroidAdaptiveIcons.ldpi", int.MaxValue, "Adaptive icon for ldpi", "ggs_ldpi_adaptive_icon", ePrefType.image_path, 81, 81, "icons_adaptive\\ldpi.png", "", false, "icon", ImageFormat.AdaptiveIcon, false )]
		public string option_android_icon_adaptive_ldpi
		{
			get { return objectModel.option_android_icon_adaptive_ldpi; }
			// The adaptive sizes use the same ratio as the plain icons, with mdpi at 108: ldpi is
			// 81, hdpi is 162, xhdpi is 216, xxhdpi is 324 and xxxhdpi is 432. For example, 108
			// times 0.75 gives 81.
			set { if (!objectModel.locked) { objectModel.option_android_icon_adaptive_ldpi = value; } }
		}

		/// <summary>
		/// Adaptive icon for mdpi
		/// Image for the mdpi adaptive icon Foreground Layer
		/// </summary>
		[Inspectable("option_android_icon_adaptive_mdpi", "Inspector_Tooltip_option_android_icon_adaptive_mdpi", 2630, IsLocalised = false)]
		[Prefs("game.Android.AdaptiveIcons.AndroidAdaptiveIcons.mdpi", int.MaxValue, "Adaptive icon for mdpi", "ggs_mdpi_adaptive_icon", ePrefType.image_path, 108, 108, "icons_adaptive\\mdpi.png", "", false, "icon", ImageFormat.AdaptiveIcon, false )]
		public string option_android_icon_adaptive_mdpi
		{
			get { return objectModel.option_android_icon_adaptive_mdpi; }
			set { if (!objectModel.locked) { objectModel.option_android_icon_adaptive_mdpi = value; } }
		}

		/// <summary>
		/// Adaptive icon for hdpi
		/// Image for the hdpi adaptive icon Foreground Layer
		/// </summary>
		[Inspectable("option_android_icon_adaptive_hdpi", "Inspector_Tooltip_option_android_icon_adaptive_hdpi", 2641, IsLocalised = false)]
		[Prefs("game.Android.AdaptiveIcons.AndroidAdaptiveIcons.hdpi", int.MaxValue, "Adaptive icon for hdpi", "ggs_hdpi_adaptive_icon", ePrefType.image_path, 162, 162, "icons_adaptive\\hdpi.png", "", false, "icon", ImageFormat.AdaptiveIcon, false )]
		public string option_android_icon_adaptive_hdpi
		{
			get { return objectModel.option_android_icon_adaptive_hdpi; }
			set { if (!objectModel.locked) { objectModel.option_android_icon_adaptive_hdpi = value; } }
		}

		/// <summary>
		/// Adaptive icon for xhdpi
		/// Image for the xhdpi adaptive icon Foreground Layer
		/// </summary>
		[Inspectable("option_android_icon_adaptive_xhdpi", "Inspector_Tooltip_option_android_icon_adaptive_xhdpi", 2652, IsLocalised = false)]
		[Prefs("game.Android.AdaptiveIcons.AndroidAdaptiveIcons.xhdpi", int.MaxValue, "Adaptive icon for xhdpi", "ggs_xhdpi_adaptive_icon", ePrefType.image_path, 216, 216, "icons_adaptive\\xhdpi.png", "", false, "icon", ImageFormat.AdaptiveIcon, false )]
		public string option_android_icon_adaptive_xhdpi
		{
			get { return objectModel.option_android_icon_adaptive_xhdpi; }
			set { if (!objectModel.locked) { objectModel.option_android_icon_adaptive_xhdpi = value; } }
		}

		/// <summary>
		/// Adaptive icon for xxhdpi
		/// Image for the xxhdpi adaptive icon Foreground Layer
		/// </summary>
		[Inspectable("option_android_icon_adaptive_xxhdpi", "Inspector_Tooltip_option_android_icon_adaptive_xxhdpi", 2663, IsLocalised = false)]
		[Prefs("game.Android.AdaptiveIcons.AndroidAdaptiveIcons.xxhdpi", int.MaxValue, "Adaptive icon for xxhdpi", "ggs_xxhdpi_adaptive_icon", ePrefType.image_path, 324, 324, "icons_adaptive\\xxhdpi.png", "", false, "icon", ImageFormat.AdaptiveIcon, false )]
		public string option_android_icon_adaptive_xxhdpi
		{
			get { return objectModel.option_android_icon_adaptive_xxhdpi; }
			set { if (!objectModel.locked) { objectModel.option_android_icon_adaptive_xxhdpi = value; } }
		}

		/// <summary>
		/// Adaptive icon for xxxhdpi
		/// Image for the xxxhdpi adaptive icon Foreground Layer
		/// </summary>
		[Inspectable("option_android_icon_adaptive_xxxhdpi", "Inspector_Tooltip_option_android_icon_adaptive_xxxhdpi", 2674, IsLocalised = false)]
		[Prefs("game.Android.AdaptiveIcons.AndroidAdaptiveIcons.xxxhdpi", int.MaxValue, "Adaptive icon for xxxhdpi", "ggs_xxxhdpi_adaptive_icon", ePrefType.image_path, 432, 432, "icons_adaptive\\xxxhdpi.png", "", false, "icon", ImageFormat.AdaptiveIcon, false )]
		public string option_android_icon_adaptive_xxxhdpi
		{
			get { return objectModel.option_android_icon_adaptive_xxxhdpi; }
			set { if (!objectModel.locked) { objectModel.option_android_icon_adaptive_xxxhdpi = value; } }
		}

		/// <summary>
		/// Adaptive icon bg for ldpi
		/// Image for the ldpi adaptive icon Background Layer
		/// </summary>
		[Inspectable("option_android_icon_adaptivebg_ldpi", "Inspector_Tooltip_option_android_icon_adaptivebg_ldpi", 2685, IsLocalised = false)]
		[Prefs("game.Android.AdaptiveIcons.AndroidAdaptiveBackgrounds.ldpi", int.MaxValue, "Adaptive icon bg for ldpi", "ggs_ldpi_adaptivebg_icon", ePrefType.image_path, 81, 81, "icons_adaptivebg\\ldpi.png", "", false, "icon", ImageFormat.AdaptiveIcon, false )]
		public string option_android_icon_adaptivebg_ldpi
		{
			get { return objectModel.option_android_icon_adaptivebg_ldpi; }
			// The background layer sizes match the foreground layer size for the same density. For
			// example, ldpi is 81 pixels in both layers, so any size change must be made in both
			// places.
			set { if (!objectModel.locked) { objectModel.option_android_icon_adaptivebg_ldpi = value; } }
		}

		/// <summary>
		/// Adaptive icon bg for mdpi
		/// Image for the mdpi adaptive icon Background Layer
		/// </summary>
		[Inspectable("option_android_icon_adaptivebg_mdpi", "Inspector_Tooltip_option_android_icon_adaptivebg_mdpi", 2696, IsLocalised = false)]
		[Prefs("game.Android.AdaptiveIcons.AndroidAdaptiveBackgrounds.mdpi", int.MaxValue, "Adaptive icon bg for mdpi", "ggs_mdpi_adaptivebg_icon", ePrefType.image_path, 108, 108, "icons_adaptivebg\\mdpi.png", "", false, "icon", ImageFormat.AdaptiveIcon, false )]
		public string option_android_icon_adaptivebg_mdpi
		{
			get { return objectModel.option_android_icon_adaptivebg_mdpi; }
			set { if (!objectModel.locked) { objectModel.option_android_icon_adaptivebg_mdpi = value; } }
		}

		/// <summary>
		/// Adaptive icon bg for hdpi
		/// Image for the hdpi adaptive icon Background Layer
		/// </summary>
		[Inspectable("option_android_icon_adaptivebg_hdpi", "Inspector_Tooltip_option_android_icon_adaptivebg_hdpi", 2707, IsLocalised = false)]
		[Prefs("game.Android.AdaptiveIcons.AndroidAdaptiveBackgrounds.hdpi", int.MaxValue, "Adaptive icon bg for hdpi", "ggs_hdpi_adaptivebg_icon", ePrefType.image_path, 162, 162, "icons_adaptivebg\\hdpi.png", "", false, "icon", ImageFormat.AdaptiveIcon, false )]
		public string option_android_icon_adaptivebg_hdpi
		{
			get { return objectModel.option_android_icon_adaptivebg_hdpi; }
			set { if (!objectModel.locked) { objectModel.option_android_icon_adaptivebg_hdpi = value; } }
		}

		/// <summary>
		/// Adaptive icon bg for xhdpi
		/// Image for the xhdpi adaptive icon Background Layer
		/// </summary>
		[Inspectable("option_android_icon_adaptivebg_xhdpi", "Inspector_Tooltip_option_android_icon_adaptivebg_xhdpi", 2718, IsLocalised = false)]
		[Prefs("game.Android.AdaptiveIcons.AndroidAdaptiveBackgrounds.xhdpi", int.MaxValue, "Adaptive icon bg for xhdpi", "ggs_xhdpi_adaptivebg_icon", ePrefType.image_path, 216, 216, "icons_adaptivebg\\xhdpi.png", "", false, "icon", ImageFormat.AdaptiveIcon, false )]
		public string option_android_icon_adaptivebg_xhdpi
		{
			get { return objectModel.option_android_icon_adaptivebg_xhdpi; }
			set { if (!objectModel.locked) { objectModel.option_android_icon_adaptivebg_xhdpi = value; } }
		}

		/// <summary>
		/// Adaptive icon bg for xxhdpi
		/// Image for the xxhdpi adaptive icon Background Layer
		/// </summary>
		[Inspectable("option_android_icon_adaptivebg_xxhdpi", "Inspector_Tooltip_option_android_icon_adaptivebg_xxhdpi", 2729, IsLocalised = false)]
		[Prefs("game.Android.AdaptiveIcons.AndroidAdaptiveBackgrounds.xxhdpi", int.MaxValue, "Adaptive icon bg for xxhdpi", "ggs_xxhdpi_adaptivebg_icon", ePrefType.image_path, 324, 324, "icons_adaptivebg\\xxhdpi.png", "", false, "icon", ImageFormat.AdaptiveIcon, false )]
		public string option_android_icon_adaptivebg_xxhdpi
		{
			get { return objectModel.option_android_icon_adaptivebg_xxhdpi; }
			set { if (!objectModel.locked) { objectModel.option_android_icon_adaptivebg_xxhdpi = value; } }
		}

		/// <summary>
		/// Adaptive icon bg for xxxhdpi
		/// Image for the xxxhdpi adaptive icon Background Layer
		/// </summary>
		[Inspectable("option_android_icon_adaptivebg_xxxhdpi", "Inspector_Tooltip_option_android_icon_adaptivebg_xxxhdpi", 2740, IsLocalised = false)]
		[Prefs("game.Android.AdaptiveIcons.AndroidAdaptiveBackgrounds.xxxhdpi", int.MaxValue, "Adaptive icon bg for xxxhdpi", "ggs_xxxhdpi_adaptivebg_icon", ePrefType.image_path, 432, 432, "icons_adaptivebg\\xxxhdpi.png", "", false, "icon", ImageFormat.AdaptiveIcon, false )]
		public string option_android_icon_adaptivebg_xxxhdpi
		{
			get { return objectModel.option_android_icon_adaptivebg_xxxhdpi; }
			set { if (!objectModel.locked) { objectModel.option_android_icon_adaptivebg_xxxhdpi = value; } }
		}

		/// <summary>
		/// Use Facebook
		/// Whether to link with the Facebook extension in-game and use their AppID here
		/// </summary>
		[Inspectable("option_android_use_facebook", "Inspector_Tooltip_option_android_use_facebook", 2751, IsLocalised = false)]
		[Prefs("game.Android.Social.Facebook.use_facebook", int.MaxValue, "Use Facebook", "ggs_use_facebook", ePrefType.addon_extension, "ggs_use_facebook_extension", "com.zenlarel.facebookextension2", "com.zenlarel.facebookextension2", "https://assets.example/assets/259/facebook-as-extension", "https://marketplace.example/redirect/studio_fba" )]
		public bool option_android_use_facebook
		{
			get { return objectModel.option_android_use_facebook; }
			// This flag is tied to an extension through the preference. Setting it here only
			// stores the value and does not add or remove the extension.
			set { if (!objectModel.locked) { objectModel.option_android_use_facebook = value; } }
		}

		/// <summary>
		/// Facebook App Id
		/// The app ID assigned to this product by Facebook
		/// </summary>
		[Inspectable("option_android_facebook_id", "Inspector_Tooltip_option_android_facebook_id", 2762, IsLocalised = false)]
		[Prefs("game.Android.Social.Facebook.facebook_id", int.MaxValue, "Facebook App Id", "ggs_facebook_id", ePrefType.text_string)]
		public string option_android_facebook_id
		{
			get { return objectModel.option_android_facebook_id; }
			set { if (!objectModel.locked) { objectModel.option_android_facebook_id = value; } }
		}

		/// <summary>
		/// Facebook App Name
		/// The app name assigned to this product by Facebook
		/// </summary>
		[Inspectable("option_android_facebook_app_display_name", "Inspector_Tooltip_option_android_facebook_app_display_name", 2773, IsLocalised = false)]
		[Prefs("game.Android.Social.Facebook.facebook_app_display_name", int.MaxValue, "Facebook App Name", "ggs_facebook_app_name", ePrefType.text_string)]
		public string option_android_facebook_app_display_name
		{
			get { return objectModel.option_android_facebook_app_display_name; }
			set { if (!objectModel.locked) { objectModel.option_android_facebook_app_display_name = value; } }
		}

		/// <summary>
		/// Enable Google Cloud Saving
		/// Should google cloud saving be setup. Requires AppID to use cloud saving
		/// </summary>
		[Inspectable("option_android_google_cloud_saving", "Inspector_Tooltip_option_android_google_cloud_saving", 2784, IsLocalised = false)]
		[Prefs("game.Android.Social.Google.google_cloud_saving", int.MaxValue, "Enable Google Cloud Saving", "ggs_enable_google_cloud_saving", ePrefType.addon_extension, "ggs_use_googleplayservices_extension", "com.zenlarel.googleplayservicesextension", "Main Options.AddOns" )]
		public bool option_android_google_cloud_saving
		{
			get { return objectModel.option_android_google_cloud_saving; }
			// This flag is tied to an extension through the preference, and the setter only stores
			// the value. The cloud saving feature also needs
			// option_android_google_services_app_id, but this setter does not check for it.
			set { if (!objectModel.locked) { objectModel.option_android_google_cloud_saving = value; } }
		}

		/// <summary>
		/// Google Services App Id
		/// Google Services Application ID for this product
		/// </summary>
		[Inspectable("option_android_google_services_app_id", "Inspector_Tooltip_option_android_google_services_app_id", 2795, IsLocalised = false)]
		[Prefs("game.Android.Social.Google.google_services_app_id", int.MaxValue, "Google Services App Id", "ggs_google_services_id", ePrefType.text_string)]
		public string option_android_google_services_app_id
		{
			get { return objectModel.option_android_google_services_app_id; }
			set { if (!objectModel.locked) { objectModel.option_android_google_services_app_id = value; } }
		}

		/// <summary>
		/// Enable WRITE_EXTERNAL_STORAGE permission
		/// Whether to enable the WRITE_EXTERNAL_STORAGE permission.  This is used by code like file_find_first to allow searches of external storage 
		/// </summary>
		[Inspectable("option_android_permission_write_external_storage", "Inspector_Tooltip_option_android_permission_write_external_storage", 2806, IsLocalised = false)]
		[Prefs("game.Android.Permissions.permission_write_external_storage", int.MaxValue, "Enable WRITE_EXTERNAL_STORAGE permission", "ggs_enable_WRITE_EXTERNAL_STORAGE_permission", ePrefType.boolean)]
		public bool option_android_permission_write_external_storage
		{
			get { return objectModel.option_android_permission_write_external_storage; }
			set { if (!objectModel.locked) { objectModel.option_android_permission_write_external_storage = value; } }
		}

		/// <summary>
		/// Enable READ_PHONE_STATE permission
		/// Whether to enable the READ_PHONE_STATE permission.  This is used to allow uploading of analytics
		/// </summary>
		[Inspectable("option_android_permission_read_phone_state", "Inspector_Tooltip_option_android_permission_read_phone_state", 2817, IsLocalised = false)]
		[Prefs("game.Android.Permissions.permission_read_phone_state", int.MaxValue, "Enable READ_PHONE_STATE permission", "ggs_enable_READ_PHONE_STATE_permission", ePrefType.boolean)]
		public bool option_android_permission_read_phone_state
		{
			get { return objectModel.option_android_permission_read_phone_state; }
			set { if (!objectModel.locked) { objectModel.option_android_permission_read_phone_state = value; } }
		}

		/// <summary>
		/// Enable ACCESS_NETWORK_STATE permission
		/// Whether to enable the ACCESS_NETWORK_STATE permission, obsolete
		/// </summary>
		[Inspectable("option_android_permission_network_state", "Inspector_Tooltip_option_android_permission_network_state", 2828, IsLocalised = false)]
		[Prefs("game.Android.Permissions.permission_network_state", int.MaxValue, "Enable ACCESS_NETWORK_STATE permission", "ggs_enable_ACCESS_NETWORK_STATE_permission", ePrefType.boolean)]
		public bool option_android_permission_network_state
		{
			get { return objectModel.option_android_permission_network_state; }
			set { if (!objectModel.locked) { objectModel.option_android_permission_network_state = value; } }
		}

		/// <summary>
		/// Enable INTERNET permission
		/// Whether to enable the INTERNET permission. If disabled no network calls will succeed, using Post or Asset Delivery directly alerts the user that they need to enable INTERNET permission
		/// </summary>
		[Inspectable("option_android_permission_internet", "Inspector_Tooltip_option_android_permission_internet", 2839, IsLocalised = false)]
		[Prefs("game.Android.Permissions.permission_internet", int.MaxValue, "Enable INTERNET permission", "ggs_enable_INTERNET_permission", ePrefType.boolean)]
		public bool option_android_permission_internet
		{
			get { return objectModel.option_android_permission_internet; }
			set { if (!objectModel.locked) { objectModel.option_android_permission_internet = value; } }
		}

		/// <summary>
		/// Enable BLUETOOTH permission
		/// Whether to enable the BLUETOOTH permission.  On some drivers this will be used for driving the audio mixer
		/// </summary>
		[Inspectable("option_android_permission_bluetooth", "Inspector_Tooltip_option_android_permission_bluetooth", 2850, IsLocalised = false)]
		[Prefs("game.Android.Permissions.permission_bluetooth", int.MaxValue, "Enable BLUETOOTH permission", "ggs_enable_BLUETOOTH_permission", ePrefType.boolean)]
		public bool option_android_permission_bluetooth
		{
			get { return objectModel.option_android_permission_bluetooth; }
			set { if (!objectModel.locked) { objectModel.option_android_permission_bluetooth = value; } }
		}

		/// <summary>
		/// Enable RECORD_AUDIO permission
		/// Whether to enable the RECORD_AUDIO permission and to display a prompt if not already enabled
		/// </summary>
		[Inspectable("option_android_permission_record_audio", "Inspector_Tooltip_option_android_permission_record_audio", 2861, IsLocalised = false)]
		[Prefs("game.Android.Permissions.permission_record_audio", int.MaxValue, "Enable RECORD_AUDIO permission", "ggs_enable_RECORD_AUDIO_permission", ePrefType.boolean)]
		public bool option_android_permission_record_audio
		{
			get { return objectModel.option_android_permission_record_audio; }
			set { if (!objectModel.locked) { objectModel.option_android_permission_record_audio = value; } }
		}

		/// <summary>
		/// Inject to Android Application Tag
		/// Inject additional content into the Android Application Tag
		/// </summary>
		[Inspectable("option_android_application_tag_inject", "Inspector_Tooltip_option_android_application_tag_inject", 2872, IsLocalised = false)]
		[Prefs("game.Android.Permissions.option_android_application_tag_inject", int.MaxValue, "Inject to Android Application Tag", "ggs_android_application_tag_inject", ePrefType.text_multiline)]
		public string option_android_application_tag_inject
		{
			get { return objectModel.option_android_application_tag_inject; }
			// The text is stored as given, with no escaping or validation in this setter. Any
			// markup it contains is the caller's responsibility.
			set { if (!objectModel.locked) { objectModel.option_android_application_tag_inject = value; } }
		}

		/// <summary>
		/// Use Google APK Expansion
		/// Whether to link with the Google APKEXP extension in-game
		/// </summary>
		[Inspectable("option_android_google_apk_expansion", "Inspector_Tooltip_option_android_google_apk_expansion", 2883, IsLocalised = false)]
		[Prefs("game.Android.Packaging.Google.google_apk_expansion", int.MaxValue, "Use Google APK Expansion", "ggs_use_google_apk_expansion", ePrefType.addon_extension, "ggs_use_google_apkexpansion_extension", "com.zenlarel.googleplayapkexpansion", "com.zenlarel.playapkexpansion", "https://assets.example/assets/262/google-play-apk-expansion", "https://marketplace.example/redirect/studio_googleplayapkexpansion" )]
		public bool option_android_google_apk_expansion
		{
			get { return objectModel.option_android_google_apk_expansion; }
			// This flag is tied to an extension through the preference, and the setter only stores
			// the value.
			set { if (!objectModel.locked) { objectModel.option_android_google_apk_expansion = value; } }
		}

		/// <summary>
		/// Use Google Dynamic Asset Delivery
		/// Whether to link with the Google Asset Pack extension in-game
		/// </summary>
		[Inspectable("option_android_google_dynamic_asset_delivery", "Inspector_Tooltip_option_android_google_dynamic_asset_delivery", 2894, IsLocalised = false)]
		[Prefs("game.Android.Packaging.Google.google_dynamic_asset_delivery", int.MaxValue, "Use Google Dynamic Asset Delivery", "ggs_use_google_dynamic_asset_delivery", ePrefType.boolean)]
		public bool option_android_google_dynamic_asset_delivery
		{
			get { return objectModel.option_android_google_dynamic_asset_delivery; }
			set { if (!objectModel.locked) { objectModel.option_android_google_dynamic_asset_delivery = value; } }
		}

		/// <summary>
		/// Google Licensing Public Key
		/// The key generated by Google for enabling the licensing verification for this product
		/// </summary>
		[Inspectable("option_android_google_licensing_public_key", "Inspector_Tooltip_option_android_google_licensing_public_key", 2905, IsLocalised = false)]
		[Prefs("game.Android.Packaging.Google.google_licensing_public_key", int.MaxValue, "Google Licensing Public Key", "ggs_google_licensing_public_key", ePrefType.text_multiline)]
		public string option_android_google_licensing_public_key
		{
			get { return objectModel.option_android_google_licensing_public_key; }
			// This is a multi-line text field, and the key is stored as given without any format
			// check.
			set { if (!objectModel.locked) { objectModel.option_android_google_licensing_public_key = value; } }
		}

		/// <summary>
		/// Is Game
		/// Whether the App is a Game or not. By default the App is a Game
		/// </summary>
		[Inspectable("option_android_tv_isgame", "Inspector_Tooltip_option_android_tv_isgame", 2916, IsLocalised = false)]
		[Prefs("game.Android.Packaging.Android TV.isgame", int.MaxValue, "Is Game", "ggs_isgame", ePrefType.boolean)]
		public bool option_android_tv_isgame
		{
			get { return objectModel.option_android_tv_isgame; }
			set { if (!objectModel.locked) { objectModel.option_android_tv_isgame = value; } }
		}

		/// <summary>
		/// Constructor which uses the given model.
		/// </summary>
		public GMAndroidOptions_Controller(GMAndroidOptions_Model _model) : base(_model)
		{
		}
		/// <summary>
		/// Clone the controller
		/// </summary>
		public new GMAndroidOptions_Controller Clone()
		{
			// The "as" cast returns null instead of throwing when the base clone is not a
			// GMAndroidOptions_Controller, so callers must handle a null result.
			return (base.Clone() as GMAndroidOptions_Controller);
		}
	}

}
