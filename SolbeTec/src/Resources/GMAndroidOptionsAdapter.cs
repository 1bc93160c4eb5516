/*
 * Exposes the Android build options stored on a GMAndroidOptions resource as a flat set of public
 * properties, each tagged with an Inspectable attribute and, in most cases, a Prefs attribute that
 * gives its key, label, editor type and extra arguments. Every accessor casts the adapter's
 * Resource to GMAndroidOptions and reads or writes the member of the same name, so the adapter
 * keeps no state of its own and every change lands on the resource at once. Most properties pass
 * values through unchanged. The display name is run through MacroExpansion.Expand on both get and
 * set, the version is wrapped in a BuildVersion and the splash background in a Colour. The
 * constructor runs after the base constructor and expands the display name once.
 */
using System;
using SolbeTec.Inspector;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Utils;

namespace SolbeTec.Resources
{
	/// <summary>
	/// Every accessor here uses an as-cast on Resource, so Resource must be a GMAndroidOptions.
	/// With any other resource type the cast yields null and the following member access throws
	/// NullReferenceException instead of failing at the cast.
	/// </summary>
	public class GMAndroidOptionsAdapter : GMOptionsAdapter
	{
		/// <summary>
		/// Display name is the only plain string here that is expanded in both directions, so the
		/// resource stores expanded text and readers also get expanded text.
		/// </summary>
		[Inspectable("option_android_display_name", "Inspector_Tooltip_option_android_display_name", 15, IsLocalised=false), Prefs("game.Android.General.Product Information.display_name", Int32.MaxValue, "Display Name", "ggs_displayname", ePrefType.text_string)]
		public string option_android_display_name
		{
			// Expands on read as well as on write, so text stored before expansion still comes
			// back expanded. The cost is one Expand call per read.
			get { return MacroExpansion.Expand((this.Resource as GMAndroidOptions).option_android_display_name); }
			// The value must be non-null because ToString is called on it. The expanded result,
			// not the raw input, is what reaches the resource, so the text as typed is not kept.
			set { (this.Resource as GMAndroidOptions).option_android_display_name = MacroExpansion.Expand(value.ToString()); }
		}
		
		/// <summary>
		/// The property type is BuildVersion while the resource holds a string. The conversion
		/// happens in the accessors below, not in the attribute.
		/// </summary>
		[Inspectable("option_android_version", "Inspector_Tooltip_option_android_version", 26, IsLocalised = false), Prefs("game.Android.General.Product Information.version", Int32.MaxValue, "Version", "ggs_version", ePrefType.text_string, new object[] {3})]
		public SolbeTec.Core.Utils.BuildVersion option_android_version
		{
			// Builds a new BuildVersion from the stored string on every read, passing 4. Changing
			// the returned object does not touch the resource; the caller must assign it back
			// through the setter.
			get { return new SolbeTec.Core.Utils.BuildVersion((this.Resource as GMAndroidOptions).option_android_version, 4); }
			// Stores the string form of the BuildVersion. A get followed by a set therefore
			// round-trips through BuildVersion's constructor and ToString, and the stored text
			// takes whatever form ToString produces.
			set { (this.Resource as GMAndroidOptions).option_android_version = value.ToString(); }
		}
		
		/// <summary>
		/// Unlike its neighbours, this Prefs entry has an empty label and key and names no editor
		/// type.
		/// </summary>
		[Inspectable("option_android_tools_from_version", "Inspector_Tooltip_option_android_tools_from_version", 37, IsLocalised=false),  Prefs("game.Android.General.Build Settings.build_tools_from_version", Int32.MaxValue, "", "")]
		public bool option_android_tools_from_version
		{
			// Reads Resource without the this qualifier; it is the same member the other accessors
			// use.
			get { return (Resource as GMAndroidOptions).option_android_tools_from_version; }
			set { (Resource as GMAndroidOptions).option_android_tools_from_version = value;}
		}
		
		/// <summary>
		/// Build tool, support library, SDK and Gradle settings from here down are stored as free
		/// strings. Nothing in the setters parses or checks them, so any text, including empty, is
		/// kept as given.
		/// </summary>
		[Inspectable("option_android_build_tools", "Inspector_Tooltip_option_android_build_tools", 48, IsLocalised = false), Prefs("game.Android.General.Build Settings.build_tools", Int32.MaxValue, "Build Tools", "ggs_build_tools", ePrefType.text_string)]
		public string option_android_build_tools
		{
			// Straight pass-through; no expansion, unlike the display name.
			get { return (this.Resource as GMAndroidOptions).option_android_build_tools; }
			set { (this.Resource as GMAndroidOptions).option_android_build_tools = value; }
		}

        /// <summary>
        /// Same pass-through pattern as the build tools string above.
        /// </summary>
        [Inspectable("option_android_support_lib", "Inspector_Tooltip_option_android_support_lib", 59, IsLocalised = false), Prefs("game.Android.General.Build Settings.support_lib", Int32.MaxValue, "Support Lib", "ggs_support_lib", ePrefType.text_string)]
        public string option_android_support_lib
        {
            get { return (this.Resource as GMAndroidOptions).option_android_support_lib; }
            set { (this.Resource as GMAndroidOptions).option_android_support_lib = value; }
        }

        /// <summary>
        /// Target, minimum and compile SDK are three independent strings. Nothing here checks how
        /// they relate to one another, such as minimum not exceeding target.
        /// </summary>
        [Inspectable("option_android_target_sdk", "Inspector_Tooltip_option_android_target_sdk", 70, IsLocalised = false), Prefs("game.Android.General.Build Settings.target_sdk", Int32.MaxValue, "Target SDK", "ggs_target_sdk", ePrefType.text_string)]
        public string option_android_target_sdk
        {
            // Returns the stored string as is, which may be whatever earlier input left there.
            get { return (this.Resource as GMAndroidOptions).option_android_target_sdk; }
            set { (this.Resource as GMAndroidOptions).option_android_target_sdk = value; }
        }

        /// <summary>
        /// Stored separately from the target SDK, with no cross-check in the setter.
        /// </summary>
        [Inspectable("option_android_minimum_sdk", "Inspector_Tooltip_option_android_minimum_sdk", 81, IsLocalised = false), Prefs("game.Android.General.Build Settings.minimum_sdk", Int32.MaxValue, "Minimum SDK", "ggs_minimum_sdk", ePrefType.text_string)]
        public string option_android_minimum_sdk
        {
            get { return (this.Resource as GMAndroidOptions).option_android_minimum_sdk; }
            set { (this.Resource as GMAndroidOptions).option_android_minimum_sdk = value; }
        }

        /// <summary>
        /// Compile SDK follows the same unvalidated string pattern.
        /// </summary>
        [Inspectable("option_android_compile_sdk", "Inspector_Tooltip_option_android_compile_sdk", 92, IsLocalised = false), Prefs("game.Android.General.Build Settings.compile_sdk", Int32.MaxValue, "Compile SDK", "ggs_compile_sdk", ePrefType.text_string)]
        public string option_android_compile_sdk
        {
            get { return (this.Resource as GMAndroidOptions).option_android_compile_sdk; }
            set { (this.Resource as GMAndroidOptions).option_android_compile_sdk = value; }
        }
        /// <summary>
        /// Gradle version and Gradle plugin version are two separate strings, each written without
        /// a check.
        /// </summary>
        [Inspectable("option_android_gradle_version", "Inspector_Tooltip_option_android_gradle_version", 103, IsLocalised = false), Prefs("game.Android.General.Build Settings.gradle_version", Int32.MaxValue, "Gradle Version", "ggs_gradle_version", ePrefType.text_string)]
        public string option_android_gradle_version
        {
            get { return (this.Resource as GMAndroidOptions).option_android_gradle_version; }
            set { (this.Resource as GMAndroidOptions).option_android_gradle_version = value; }
        }

        /// <summary>
        /// The plugin version is kept apart from the Gradle version above, and nothing ties the two
        /// together.
        /// </summary>
        [Inspectable("option_android_gradle_plugin_version", "Inspector_Tooltip_option_android_gradle_plugin_version", 115, IsLocalised = false), Prefs("game.Android.General.Build Settings.gradle_plugin_version", Int32.MaxValue, "Gradle Plugin Version", "ggs_gradle_plugin_version", ePrefType.text_string)]
        public string option_android_gradle_plugin_version
        {
            get { return (this.Resource as GMAndroidOptions).option_android_gradle_plugin_version; }
            set { (this.Resource as GMAndroidOptions).option_android_gradle_plugin_version = value; }
        }

        /// <summary>
        /// The domain, company and product entries share one Prefs argument list naming character
        /// and position rules. The setter below stores the value unchanged, so none of those rules
        /// is applied in this class.
        /// </summary>
        [Inspectable("option_android_package_domain", "Inspector_Tooltip_option_android_package_domain", 128, IsLocalised=false), Prefs("game.Android.General.Product Information.domain", int.MaxValue, "Package Domain", "ggs_package_domain", ePrefType.text_string, new object[]{"InvalidCharString", "\\:*?\"<>|@#!£$%^&-(){}[], ~`;¬+='/","NoStartingNumbers","NoStartOrEndPeriods"})]
		public string option_android_package_domain
		{
			// Returns the stored domain as is; any validation must already have happened before
			// the setter ran.
			get { return (this.Resource as GMAndroidOptions).option_android_package_domain; }
			// No trimming or character filtering happens here, so a value with spaces or a leading
			// digit is stored as given.
			set { (this.Resource as GMAndroidOptions).option_android_package_domain = value;}
		}
		
		/// <summary>
		/// Same rule list as the domain, repeated word for word in the Prefs arguments.
		/// </summary>
		[Inspectable("option_android_package_company", "Inspector_Tooltip_option_android_package_company", 139, IsLocalised = false), Prefs("game.Android.General.Product Information.company", Int32.MaxValue, "Package Company", "ggs_package_company", ePrefType.text_string, new object[]{"InvalidCharString", "\\:*?\"<>|@#!£$%^&-(){}[], ~`;¬+='/","NoStartingNumbers","NoStartOrEndPeriods"})]
		public string option_android_package_company
		{
			get { return (this.Resource as GMAndroidOptions).option_android_package_company; }
			// Stored as given, like the domain.
			set { (this.Resource as GMAndroidOptions).option_android_package_company = value;}
		}
		
		/// <summary>
		/// The third package part uses the same rule list as the domain and company entries.
		/// </summary>
		[Inspectable("option_android_package_product", "Inspector_Tooltip_option_android_package_product", 150, IsLocalised = false), Prefs("game.Android.General.Product Information.product", Int32.MaxValue, "Package Product", "ggs_package_product", ePrefType.text_string, new object[]{"InvalidCharString", "\\:*?\"<>|@#!£$%^&-(){}[], ~`;¬+='/","NoStartingNumbers","NoStartOrEndPeriods"})]
		public string option_android_package_product
		{
			get { return (this.Resource as GMAndroidOptions).option_android_package_product; }
			// Stored as given; an empty string is kept too.
			set { (this.Resource as GMAndroidOptions).option_android_package_product = value;}
		}
		
		/// <summary>
		/// The three architecture flags are independent booleans. Nothing here stops all three
		/// being false.
		/// </summary>
		[Inspectable("option_android_arch_armv7", "Inspector_Tooltip_option_android_arch_armv7", 161, IsLocalised=false), Prefs("game.Android.General.Build Settings.Architecture.arch_armv7", Int32.MaxValue, "Build for Armv7", "ggs_build_armv7", ePrefType.boolean)]
		public bool option_android_arch_armv7
		{
			get { return (this.Resource as GMAndroidOptions).option_android_arch_armv7; }
			set { (this.Resource as GMAndroidOptions).option_android_arch_armv7 = value;}
		}
		
		/// <summary>
		/// Independent of the Armv7 flag, so both may be on at once.
		/// </summary>
		[Inspectable("option_android_arch_arm64", "Inspector_Tooltip_option_android_arch_arm64", 172, IsLocalised=false), Prefs("game.Android.General.Build Settings.Architecture.arch_arm64", Int32.MaxValue, "Build for Arm64", "ggs_build_arm64", ePrefType.boolean)]
		public bool option_android_arch_arm64
		{
			get { return  (this.Resource as GMAndroidOptions).option_android_arch_arm64; }
			set {  (this.Resource as GMAndroidOptions).option_android_arch_arm64 = value; }
		}
		
		/// <summary>
		/// The third architecture flag follows the same pass-through pattern.
		/// </summary>
		[Inspectable("option_android_arch_x86_64", "Inspector_Tooltip_option_android_arch_x86_64", 183, IsLocalised=false), Prefs("game.Android.General.Build Settings.Architecture.arch_x86_64", Int32.MaxValue, "Build for x86_64", "ggs_build_x86_64", ePrefType.boolean)]
		public bool option_android_arch_x86_64
		{
			get { return (this.Resource as GMAndroidOptions).option_android_arch_x86_64; }
			set { (this.Resource as GMAndroidOptions).option_android_arch_x86_64 = value; }
		}

		/// <summary>
		/// The four orientation flags are separate booleans under one Prefs group. No code here
		/// requires at least one of them to be true.
		/// </summary>
		[Inspectable("option_android_orient_portrait", "Inspector_Tooltip_option_android_orient_portrait", 194, IsLocalised=false), Prefs("game.Android.General.Build Settings.Orientation.orient_portrait", Int32.MaxValue, "Allow Portrait Orientation", "ggs_portrait_orientation", ePrefType.boolean)]
		public bool option_android_orient_portrait
		{
			get { return (this.Resource as GMAndroidOptions).option_android_orient_portrait; }
			set { (this.Resource as GMAndroidOptions).option_android_orient_portrait = value;}
		}
		
		/// <summary>
		/// Flipped portrait is stored apart from plain portrait, so either may be set without the
		/// other.
		/// </summary>
		[Inspectable("option_android_orient_portrait_flipped", "Inspector_Tooltip_option_android_orient_portrait_flipped", 205, IsLocalised=false), Prefs("game.Android.General.Build Settings.Orientation.orient_portrait_flipped", Int32.MaxValue, "Allow Flipped Portrait Orientation", "ggs_flipped_portrait_orientation", ePrefType.boolean)]
		public bool option_android_orient_portrait_flipped
		{
			get { return (this.Resource as GMAndroidOptions).option_android_orient_portrait_flipped; }
			set { (this.Resource as GMAndroidOptions).option_android_orient_portrait_flipped = value;}
		}
		
		/// <summary>
		/// Landscape flag, same pattern as portrait.
		/// </summary>
		[Inspectable("option_android_orient_landscape", "Inspector_Tooltip_option_android_orient_landscape", 216, IsLocalised=false), Prefs("game.Android.General.Build Settings.Orientation.orient_landscape", Int32.MaxValue, "Allow Landscape Orientation", "ggs_landscape_orientation", ePrefType.boolean)]
		public bool option_android_orient_landscape
		{
			get { return (this.Resource as GMAndroidOptions).option_android_orient_landscape; }
			set { (this.Resource as GMAndroidOptions).option_android_orient_landscape = value;}
		}
		
		/// <summary>
		/// Flipped landscape, independent of plain landscape.
		/// </summary>
		[Inspectable("option_android_orient_landscape_flipped", "Inspector_Tooltip_option_android_orient_landscape_flipped", 227, IsLocalised=false), Prefs("game.Android.General.Build Settings.Orientation.orient_landscape_flipped", Int32.MaxValue, "Allow Flipped Landscape Orientation", "ggs_flipped_landscape_orientation", ePrefType.boolean)]
		public bool option_android_orient_landscape_flipped
		{
			get { return (this.Resource as GMAndroidOptions).option_android_orient_landscape_flipped; }
			set { (this.Resource as GMAndroidOptions).option_android_orient_landscape_flipped = value;}
		}
		
		/// <summary>
		/// Boolean stored directly under the Misc group.
		/// </summary>
		[Inspectable("option_android_gamepad_support", "Inspector_Tooltip_option_android_gamepad_support", 238, IsLocalised=false), Prefs("game.Android.General.Misc.gamepad_support", Int32.MaxValue, "Enable Bluetooth/iCade Support", "ggs_bluetooth_icade_support", ePrefType.boolean)]
		public bool option_android_gamepad_support
		{
			get { return (this.Resource as GMAndroidOptions).option_android_gamepad_support; }
			set { (this.Resource as GMAndroidOptions).option_android_gamepad_support = value;}
		}
		
		/// <summary>
		/// Boolean stored directly under the Misc group, like gamepad support.
		/// </summary>
		[Inspectable("option_android_lint", "Inspector_Tooltip_option_android_lint", 249, IsLocalised=false), Prefs("game.Android.General.Misc.lint", Int32.MaxValue, "Run Lint Code Analysis", "ggs_android_lint", ePrefType.boolean)]
		public bool option_android_lint
		{
			get { return (this.Resource as GMAndroidOptions).option_android_lint; }
			set { (this.Resource as GMAndroidOptions).option_android_lint = value;}
		}
		
		/// <summary>
		/// The Enum editor pairs this int with a two-entry option list. The setter takes any int
		/// and does no range check.
		/// </summary>
		[Inspectable("option_android_install_location", "Inspector_Tooltip_option_android_install_location", 260, IsLocalised = false), Prefs("game.Android.General.Misc.install_location", Int32.MaxValue, "Install Location", "ggs_install_location", ePrefType.Enum, new Object[]{"ggs_android_install_auto", "ggs_android_install_prefer_external"} )]
		public int option_android_install_location
		{
			// Returns the raw stored int, which is not mapped back to an option here.
			get { return (this.Resource as GMAndroidOptions).option_android_install_location; }
			set { (this.Resource as GMAndroidOptions).option_android_install_location = value; }
		}
		
		/// <summary>
		/// A text_int editor backs this int. The setter accepts any value, including negative ones.
		/// </summary>
		[Inspectable("option_android_sleep_margin", "Inspector_Tooltip_option_android_sleep_margin", 271, IsLocalised=false), Prefs("game.Android.General.Misc.sleep_margin", Int32.MaxValue, "Sleep Margin", "ggs_sleep_margin_android", ePrefType.text_int)]
		public int option_android_sleep_margin
		{
			get { return (this.Resource as GMAndroidOptions).option_android_sleep_margin; }
			set { (this.Resource as GMAndroidOptions).option_android_sleep_margin = value;}
		}
		
		/// <summary>
		/// Logcat is a free string placed directly under General rather than under a subgroup.
		/// </summary>
		[Inspectable("option_android_logcat", "Inspector_Tooltip_option_android_logcat", 279, IsLocalised = false), Prefs("game.Android.General.logcat", Int32.MaxValue, "Logcat", "ggs_logcat", ePrefType.text_string)]
		public string option_android_logcat
		{
			get { return (this.Resource as GMAndroidOptions).option_android_logcat; }
			set { (this.Resource as GMAndroidOptions).option_android_logcat = value; }
		}
		
		/// <summary>
		/// The splash image paths carry -1 for both size arguments, where the icon entries give
		/// explicit pixel sizes. The final argument is a relative file path.
		/// </summary>
		[Inspectable("option_android_splash_screens_landscape", "Inspector_Tooltip_option_android_splash_screens_landscape", 290, IsLocalised=false), Prefs("game.Android.Images.landscape", Int32.MaxValue, "Landscape Splash Screen", "ggs_landscape_splash_screen", ePrefType.image_path, new object[]{-1, -1, "splash\\landscape.png"})]
		public string option_android_splash_screens_landscape
		{
			// Returns the stored path string as is; it is not resolved or checked for existence
			// here.
			get { return (this.Resource as GMAndroidOptions).option_android_splash_screens_landscape; }
			set { (this.Resource as GMAndroidOptions).option_android_splash_screens_landscape = value; }
		}
		
		/// <summary>
		/// Portrait counterpart of the landscape splash, with its own path argument.
		/// </summary>
		[Inspectable("option_android_splash_screens_portrait", "Inspector_Tooltip_option_android_splash_screens_portrait", 301, IsLocalised=false), Prefs("game.Android.Images.portrait", Int32.MaxValue, "Portrait Splash Screen", "ggs_portrait_splash_screen", ePrefType.image_path, new object[]{-1, -1, "splash\\portrait.png"} )]
		public string option_android_splash_screens_portrait
		{
			get { return (this.Resource as GMAndroidOptions).option_android_splash_screens_portrait; }
			set { (this.Resource as GMAndroidOptions).option_android_splash_screens_portrait = value;}
		}
		
		/// <summary>
		/// Enum over eleven choices, from zero to ten seconds. The stored int is not clamped, so a
		/// value outside that list passes straight through.
		/// </summary>
		[Inspectable("option_android_splash_time", "Inspector_Tooltip_option_android_splash_time", 312, IsLocalised = false), Prefs("game.Android.Images.splash_time", Int32.MaxValue, "Minimum display time", "ggs_minimum_display_time", ePrefType.Enum, new Object[]{"ggs_0_seconds","ggs_1_seconds","ggs_2_seconds","ggs_3_seconds","ggs_4_seconds","ggs_5_seconds","ggs_6_seconds","ggs_7_seconds","ggs_8_seconds","ggs_9_seconds","ggs_10_seconds"} )]
		public int option_android_splash_time
		{
			// Raw int read; no conversion to a time unit happens in this class.
			get { return (this.Resource as GMAndroidOptions).option_android_splash_time; }
			set { (this.Resource as GMAndroidOptions).option_android_splash_time = value; }
		}
		
		/// <summary>
		/// Enum with three fill choices; the setter stores the int as given.
		/// </summary>
		[Inspectable("option_android_launchscreen_fill", "Inspector_Tooltip_option_android_launchscreen_fill", 323, IsLocalised = false), Prefs("game.Android.Images.launchscreen_fill", int.MaxValue, "Fill Type", "ggs_launchscreen_fill", ePrefType.Enum, new object[] { "ListBoxEnum_eImageGenerationType_KeepAspectRatio", "ListBoxEnum_eImageGenerationType_CropToFit", "ListBoxEnum_eImageGenerationType_Stretch" })]
		public int option_android_launchscreen_fill
		{
			get { return (this.Resource as GMAndroidOptions).option_android_launchscreen_fill; }
			set { (this.Resource as GMAndroidOptions).option_android_launchscreen_fill = value; }
		}

		/// <summary>
		/// The property type is Colour while the resource holds a plain value that Colour wraps and
		/// unwraps.
		/// </summary>
		[Inspectable("option_android_splashscreen_background_colour", "Inspector_Tooltip_option_android_splashscreen_background_colour", 334, IsLocalised = false), Prefs("game.Android.Images.background_colour", 0, "Background draw colour", "PlatformImage_BorderColour", ePrefType.colour)]
		public Colour option_android_splashscreen_background_colour
		{
			// A new Colour is built on each read. Editing the returned object does not change the
			// resource unless it is assigned back.
			get { return new Colour((this.Resource as GMAndroidOptions).option_android_splashscreen_background_colour); }
			// Stores only value.Value, so nothing else the Colour carries survives the round trip.
			set { (this.Resource as GMAndroidOptions).option_android_splashscreen_background_colour = value.Value; }
		}
		
		/// <summary>
		/// The banner has fixed size arguments of 320 by 180 in the Prefs entry, unlike the splash
		/// images' -1 pair.
		/// </summary>
		[Inspectable("option_android_tv_banner", "Inspector_Tooltip_option_android_tv_banner", 344, IsLocalised=false), Prefs("game.Android.Images.Android TV.banner", Int32.MaxValue, "Banner Image", "ggs_banner", ePrefType.image_path, new object[]{320, 180, "tv_banner.png"} )]
		public string option_android_tv_banner
		{
			get { return (this.Resource as GMAndroidOptions).option_android_tv_banner; }
			set { (this.Resource as GMAndroidOptions).option_android_tv_banner = value;}
		}
		
		/// <summary>
		/// Boolean under the Graphics Options group.
		/// </summary>
		[Inspectable("option_android_interpolate_pixels", "Inspector_Tooltip_option_android_interpolate_pixels", 355, IsLocalised=false), Prefs("game.Android.Graphics.Options.interpolate_pixels", Int32.MaxValue, "Interpolate colours between pixels", "ggs_interpolate_pixels", ePrefType.boolean)]
		public bool option_android_interpolate_pixels
		{
			get { return (this.Resource as GMAndroidOptions).option_android_interpolate_pixels; }
			set { (this.Resource as GMAndroidOptions).option_android_interpolate_pixels = value;}
		}
		
		/// <summary>
		/// Boolean under the Graphics Options group, stored directly.
		/// </summary>
		[Inspectable("option_android_edge_to_edge_display", "Inspector_Tooltip_option_android_edge_to_edge_display", 363, IsLocalised = false), Prefs("game.Android.Graphics.Options.edge_to_edge_display", Int32.MaxValue, "Enable Edge to Edge Display", "ggs_edge_to_edge_display", ePrefType.boolean)]
		public bool option_android_edge_to_edge_display
		{
			get { return (this.Resource as GMAndroidOptions).option_android_edge_to_edge_display; }
			set { (this.Resource as GMAndroidOptions).option_android_edge_to_edge_display = value; }
		}
		
		/// <summary>
		/// Uses a combobox_string editor, so the stored value is one of four strings rather than an
		/// index. The setter does not check that the string is one of the listed entries.
		/// </summary>
		[Inspectable("option_android_display_layout", "Inspector_Tooltip_option_android_display_layout", 371, IsLocalised = false), Prefs("game.Android.Graphics.Options.display_layout", Int32.MaxValue, "Display Layout", "ggs_display_layout", ePrefType.combobox_string, new object[] { "LAYOUT_IN_DISPLAY_CUTOUT_MODE_DEFAULT",
                                                                                                                                                                                                                              "LAYOUT_IN_DISPLAY_CUTOUT_MODE_ALWAYS",
                                                                                                                                                                                                                              "LAYOUT_IN_DISPLAY_CUTOUT_MODE_SHORT_EDGES",
                                                                                                                                                                                                                              "LAYOUT_IN_DISPLAY_CUTOUT_MODE_NEVER" })]
		public string option_android_display_layout
		{
			// Returns whatever string was stored, which need not match the combobox list.
			get { return (this.Resource as GMAndroidOptions).option_android_display_layout; }
			set { (this.Resource as GMAndroidOptions).option_android_display_layout = value; }
		}

		/// <summary>
		/// Two-entry Enum stored as an int with no range check.
		/// </summary>
		[Inspectable("option_android_screen_depth", "Inspector_Tooltip_option_android_screen_depth", 381, IsLocalised = false), Prefs("game.Android.Graphics.Options.screen_depth", Int32.MaxValue, "Screen Colour Depth", "ggs_screen_colour_depth", ePrefType.Enum, new Object[]{"ggs_16bit", "ggs_24bit"} )]
		public int option_android_screen_depth
		{
			get { return (this.Resource as GMAndroidOptions).option_android_screen_depth; }
			set { (this.Resource as GMAndroidOptions).option_android_screen_depth = value; }
		}
		
		/// <summary>
		/// Two-entry Enum, same unchecked int pattern.
		/// </summary>
		[Inspectable("option_android_device_support", "Inspector_Tooltip_option_android_device_support", 392, IsLocalised = false), Prefs("game.Android.Graphics.Options.device_support", Int32.MaxValue, "Device Support", "ggs_device_support", ePrefType.Enum, new Object[]{"ggs_android_device_gpu", "ggs_android_device_any"} )]
		public int option_android_device_support
		{
			get { return (this.Resource as GMAndroidOptions).option_android_device_support; }
			set { (this.Resource as GMAndroidOptions).option_android_device_support = value; }
		}
		
		/// <summary>
		/// Two-entry Enum for scaling, stored as an int.
		/// </summary>
		[Inspectable("option_android_scale", "Inspector_Tooltip_option_android_scale", 403, IsLocalised = false), Prefs("game.Android.Graphics.Options.scale", Int32.MaxValue, "Scaling", "ggs_scaling", ePrefType.Enum, new Object[]{"ggs_graphics_scale_keepaspectratio", "ggs_graphics_scale_fullscale"} )]
		public int option_android_scale
		{
			get { return (this.Resource as GMAndroidOptions).option_android_scale; }
			set { (this.Resource as GMAndroidOptions).option_android_scale = value; }
		}
		
		/// <summary>
		/// Stored as a string. The Prefs arguments start with a platform word and then list five
		/// square sizes, each twice the one before, from 256x256 to 4096x4096.
		/// </summary>
		[Inspectable("option_android_texture_page", "Inspector_Tooltip_option_android_texture_page", 414, IsLocalised=false), Prefs("game.Android.Graphics.Options.texture_page", Int32.MaxValue, "Texture Page Size", "ggs_texturepage_size", ePrefType.texture_page_gadget, new object[]{"android", "256x256", "512x512", "1024x1024", "2048x2048", "4096x4096"} )]
		public string option_android_texture_page
		{
			// Returns the raw string; it is not parsed into a width and height here.
			get { return (this.Resource as GMAndroidOptions).option_android_texture_page; }
			set { (this.Resource as GMAndroidOptions).option_android_texture_page = value;}
		}
		
		/// <summary>
		/// The six legacy icon sizes grow from 36 through 48, 72, 96 and 144 to 192 pixels. Each
		/// path is kept as a string, and the Prefs arguments give the square size, default file,
		/// extension and format.
		/// </summary>
		[Inspectable("option_android_icon_ldpi", "Inspector_Tooltip_option_android_icon_ldpi", 425, IsLocalised=false), Prefs("game.Android.Icons.ldpi", Int32.MaxValue, "Icon for ldpi", "ggs_ldpi_icon", ePrefType.image_path, new object[]{36, 36, "icons\\ldpi.png", "png", true, "icon", ImageFormat.PNG} )]
		public string option_android_icon_ldpi
		{
			// Path is returned unchanged; image size is not checked in this class.
			get { return (this.Resource as GMAndroidOptions).option_android_icon_ldpi; }
			set { (this.Resource as GMAndroidOptions).option_android_icon_ldpi = value;}
		}
		
		/// <summary>
		/// 48 by 48 entry, in the same pattern as ldpi.
		/// </summary>
		[Inspectable("option_android_icon_mdpi", "Inspector_Tooltip_option_android_icon_mdpi", 436, IsLocalised=false), Prefs("game.Android.Icons.mdpi", Int32.MaxValue, "Icon for mdpi", "ggs_mdpi_icon", ePrefType.image_path, new object[]{48, 48, "icons\\mdpi.png", "png", true, "icon", ImageFormat.PNG} )]
		public string option_android_icon_mdpi
		{
			get { return (this.Resource as GMAndroidOptions).option_android_icon_mdpi; }
			set { (this.Resource as GMAndroidOptions).option_android_icon_mdpi = value;}
		}
		
		/// <summary>
		/// 72 by 72 entry; the setter below stores the path only.
		/// </summary>
		[Inspectable("option_android_icon_hdpi", "Inspector_Tooltip_option_android_icon_hdpi", 447, IsLocalised=false), Prefs("game.Android.Icons.hdpi", Int32.MaxValue, "Icon for hdpi", "ggs_hdpi_icon", ePrefType.image_path, new object[]{72, 72, "icons\\hdpi.png", "png", true, "icon", ImageFormat.PNG} )]
		public string option_android_icon_hdpi
		{
			get { return (this.Resource as GMAndroidOptions).option_android_icon_hdpi; }
			set { (this.Resource as GMAndroidOptions).option_android_icon_hdpi = value;}
		}
		
		/// <summary>
		/// 96 by 96 entry, twice the mdpi size.
		/// </summary>
		[Inspectable("option_android_icon_xhdpi", "Inspector_Tooltip_option_android_icon_xhdpi", 458, IsLocalised=false), Prefs("game.Android.Icons.xhdpi", Int32.MaxValue, "Icon for xhdpi", "ggs_xhdpi_icon", ePrefType.image_path, new object[]{96, 96, "icons\\xhdpi.png", "png", true, "icon", ImageFormat.PNG} )]
		public string option_android_icon_xhdpi
		{
			get { return (this.Resource as GMAndroidOptions).option_android_icon_xhdpi; }
			set { (this.Resource as GMAndroidOptions).option_android_icon_xhdpi = value;}
		}
		
		/// <summary>
		/// 144 by 144 entry, three times the mdpi size.
		/// </summary>
		[Inspectable("option_android_icon_xxhdpi", "Inspector_Tooltip_option_android_icon_xxhdpi", 469, IsLocalised=false), Prefs("game.Android.Icons.xxhdpi", Int32.MaxValue, "Icon for xxhdpi", "ggs_xxhdpi_icon", ePrefType.image_path, new object[]{144, 144, "icons\\xxhdpi.png", "png", true, "icon", ImageFormat.PNG} )]
		public string option_android_icon_xxhdpi
		{
			get { return (this.Resource as GMAndroidOptions).option_android_icon_xxhdpi; }
			set { (this.Resource as GMAndroidOptions).option_android_icon_xxhdpi = value;}
		}
		
		/// <summary>
		/// 192 by 192 entry, four times the mdpi size and the largest legacy icon.
		/// </summary>
		[Inspectable("option_android_icon_xxxhdpi", "Inspector_Tooltip_option_android_icon_xxxhdpi", 480, IsLocalised=false), Prefs("game.Android.Icons.xxxhdpi", Int32.MaxValue, "Icon for xxxhdpi", "ggs_xxxhdpi_icon", ePrefType.image_path, new object[]{192, 192, "icons\\xxxhdpi.png", "png", true, "icon", ImageFormat.PNG} )]
		public string option_android_icon_xxxhdpi
		{
			get { return (this.Resource as GMAndroidOptions).option_android_icon_xxxhdpi; }
			set { (this.Resource as GMAndroidOptions).option_android_icon_xxxhdpi = value;}
		}
		
		/// <summary>
		/// The multi_image arguments name the prefixes
		/// game.Android.AdaptiveIcons.AndroidAdaptiveIcons and
		/// game.Android.AdaptiveIcons.AndroidAdaptiveBackgrounds, which are exactly the key
		/// prefixes of the twelve adaptive foreground and background properties below. The adaptive
		/// images are grouped under this flag that way.
		/// </summary>
		[Inspectable("option_android_icon_adaptive_generate", "Inspector_Tooltip_option_android_icon_adaptive_generate", 491, IsLocalised=false), Prefs("game.Android.AdaptiveIcons.generate_images", int.MaxValue, "", "", ePrefType.multi_image, new object[]{
			"settings_layout_multilayer_icon_generator_android",
			"settings_multilayer_icon_generator",
			"gen_btn",
			"icon_file",
			"game.Android.AdaptiveIcons.AndroidAdaptiveIcons",
			"bg_file",
			"game.Android.AdaptiveIcons.AndroidAdaptiveBackgrounds"
			})]
		public bool option_android_icon_adaptive_generate
		{
			// Plain boolean pass-through despite the larger Prefs entry above.
			get {  return (this.Resource as GMAndroidOptions).option_android_icon_adaptive_generate; }
			set {  (this.Resource as GMAndroidOptions).option_android_icon_adaptive_generate = value;}
		}
		
		/// <summary>
		/// Adaptive sizes are the legacy icon sizes times 2.25, for example 36 times 2.25 gives 81
		/// and 48 times 2.25 gives 108. These entries also carry a trailing false that the legacy
		/// icons lack.
		/// </summary>
		[Inspectable("option_android_icon_adaptive_ldpi", "Inspector_Tooltip_option_android_icon_adaptive_ldpi", 502, IsLocalised=false), Prefs("game.Android.AdaptiveIcons.AndroidAdaptiveIcons.ldpi", Int32.MaxValue, "Adaptive icon for ldpi", "ggs_ldpi_adaptive_icon", ePrefType.image_path, new object[]{81, 81, "icons_adaptive\\ldpi.png", "png", true, "icon", ImageFormat.PNG, false} )]
		public string option_android_icon_adaptive_ldpi
		{
			// Returns the stored path as is.
			get { return (this.Resource as GMAndroidOptions).option_android_icon_adaptive_ldpi; }
			set { (this.Resource as GMAndroidOptions).option_android_icon_adaptive_ldpi = value;}
		}
		
		/// <summary>
		/// 108 by 108, that is 48 times 2.25.
		/// </summary>
		[Inspectable("option_android_icon_adaptive_mdpi", "Inspector_Tooltip_option_android_icon_adaptive_mdpi", 513, IsLocalised=false), Prefs("game.Android.AdaptiveIcons.AndroidAdaptiveIcons.mdpi", Int32.MaxValue, "Adaptive icon for mdpi", "ggs_mdpi_adaptive_icon", ePrefType.image_path, new object[]{108, 108, "icons_adaptive\\mdpi.png", "png", true, "icon", ImageFormat.PNG, false} )]
		public string option_android_icon_adaptive_mdpi
		{
			get { return (this.Resource as GMAndroidOptions).option_android_icon_adaptive_mdpi; }
			set { (this.Resource as GMAndroidOptions).option_android_icon_adaptive_mdpi = value;}
		}
		
		/// <summary>
		/// 162 by 162, that is 72 times 2.25.
		/// </summary>
		[Inspectable("option_android_icon_adaptive_hdpi", "Inspector_Tooltip_option_android_icon_adaptive_hdpi", 524, IsLocalised=false), Prefs("game.Android.AdaptiveIcons.AndroidAdaptiveIcons.hdpi", Int32.MaxValue, "Adaptive icon for hdpi", "ggs_hdpi_adaptive_icon", ePrefType.image_path, new object[]{162, 162, "icons_adaptive\\hdpi.png", "png", true, "icon", ImageFormat.PNG, false} )]
		public string option_android_icon_adaptive_hdpi
		{
			get { return (this.Resource as GMAndroidOptions).option_android_icon_adaptive_hdpi; }
			set { (this.Resource as GMAndroidOptions).option_android_icon_adaptive_hdpi = value;}
		}
		
		/// <summary>
		/// 216 by 216, that is 96 times 2.25.
		/// </summary>
		[Inspectable("option_android_icon_adaptive_xhdpi", "Inspector_Tooltip_option_android_icon_adaptive_xhdpi", 535, IsLocalised=false), Prefs("game.Android.AdaptiveIcons.AndroidAdaptiveIcons.xhdpi", Int32.MaxValue, "Adaptive icon for xhdpi", "ggs_xhdpi_adaptive_icon", ePrefType.image_path, new object[]{216, 216, "icons_adaptive\\xhdpi.png", "png", true, "icon", ImageFormat.PNG, false} )]
		public string option_android_icon_adaptive_xhdpi
		{
			get { return (this.Resource as GMAndroidOptions).option_android_icon_adaptive_xhdpi; }
			set { (this.Resource as GMAndroidOptions).option_android_icon_adaptive_xhdpi = value;}
		}
		
		/// <summary>
		/// 324 by 324, that is 144 times 2.25.
		/// </summary>
		[Inspectable("option_android_icon_adaptive_xxhdpi", "Inspector_Tooltip_option_android_icon_adaptive_xxhdpi", 546, IsLocalised=false), Prefs("game.Android.AdaptiveIcons.AndroidAdaptiveIcons.xxhdpi", Int32.MaxValue, "Adaptive icon for xxhdpi", "ggs_xxhdpi_adaptive_icon", ePrefType.image_path, new object[]{324, 324, "icons_adaptive\\xxhdpi.png", "png", true, "icon", ImageFormat.PNG, false} )]
		public string option_android_icon_adaptive_xxhdpi
		{
			get { return (this.Resource as GMAndroidOptions).option_android_icon_adaptive_xxhdpi; }
			set { (this.Resource as GMAndroidOptions).option_android_icon_adaptive_xxhdpi = value;}
		}
		
		/// <summary>
		/// 432 by 432, that is 192 times 2.25, the largest adaptive size.
		/// </summary>
		[Inspectable("option_android_icon_adaptive_xxxhdpi", "Inspector_Tooltip_option_android_icon_adaptive_xxxhdpi", 557, IsLocalised=false), Prefs("game.Android.AdaptiveIcons.AndroidAdaptiveIcons.xxxhdpi", Int32.MaxValue, "Adaptive icon for xxxhdpi", "ggs_xxxhdpi_adaptive_icon", ePrefType.image_path, new object[]{432, 432, "icons_adaptive\\xxxhdpi.png", "png", true, "icon", ImageFormat.PNG, false} )]
		public string option_android_icon_adaptive_xxxhdpi
		{
			get { return (this.Resource as GMAndroidOptions).option_android_icon_adaptive_xxxhdpi; }
			set { (this.Resource as GMAndroidOptions).option_android_icon_adaptive_xxxhdpi = value;}
		}
		
		/// <summary>
		/// Background layers repeat the foreground sizes from 81 to 432 but store paths under a
		/// separate icons_adaptivebg folder and key group. Changing one layer's path does not
		/// change the other.
		/// </summary>
		[Inspectable("option_android_icon_adaptivebg_ldpi", "Inspector_Tooltip_option_android_icon_adaptivebg_ldpi", 568, IsLocalised=false), Prefs("game.Android.AdaptiveIcons.AndroidAdaptiveBackgrounds.ldpi", Int32.MaxValue, "Adaptive icon bg for ldpi", "ggs_ldpi_adaptivebg_icon", ePrefType.image_path, new object[]{81, 81, "icons_adaptivebg\\ldpi.png", "png", true, "icon", ImageFormat.PNG, false} )]
		public string option_android_icon_adaptivebg_ldpi
		{
			// Returns the background path as is.
			get { return (this.Resource as GMAndroidOptions).option_android_icon_adaptivebg_ldpi; }
			set { (this.Resource as GMAndroidOptions).option_android_icon_adaptivebg_ldpi = value;}
		}
		
		/// <summary>
		/// 108 by 108, matching the mdpi foreground.
		/// </summary>
		[Inspectable("option_android_icon_adaptivebg_mdpi", "Inspector_Tooltip_option_android_icon_adaptivebg_mdpi", 579, IsLocalised=false), Prefs("game.Android.AdaptiveIcons.AndroidAdaptiveBackgrounds.mdpi", Int32.MaxValue, "Adaptive icon bg for mdpi", "ggs_mdpi_adaptivebg_icon", ePrefType.image_path, new object[]{108, 108, "icons_adaptivebg\\mdpi.png", "png", true, "icon", ImageFormat.PNG, false} )]
		public string option_android_icon_adaptivebg_mdpi
		{
			get { return (this.Resource as GMAndroidOptions).option_android_icon_adaptivebg_mdpi; }
			set { (this.Resource as GMAndroidOptions).option_android_icon_adaptivebg_mdpi = value;}
		}
		
		/// <summary>
		/// 162 by 162, matching the hdpi foreground.
		/// </summary>
		[Inspectable("option_android_icon_adaptivebg_hdpi", "Inspector_Tooltip_option_android_icon_adaptivebg_hdpi", 590, IsLocalised=false), Prefs("game.Android.AdaptiveIcons.AndroidAdaptiveBackgrounds.hdpi", Int32.MaxValue, "Adaptive icon bg for hdpi", "ggs_hdpi_adaptivebg_icon", ePrefType.image_path, new object[]{162, 162, "icons_adaptivebg\\hdpi.png", "png", true, "icon", ImageFormat.PNG, false} )]
		public string option_android_icon_adaptivebg_hdpi
		{
			get { return (this.Resource as GMAndroidOptions).option_android_icon_adaptivebg_hdpi; }
			set { (this.Resource as GMAndroidOptions).option_android_icon_adaptivebg_hdpi = value;}
		}
		
		/// <summary>
		/// 216 by 216, matching the xhdpi foreground.
		/// </summary>
		[Inspectable("option_android_icon_adaptivebg_xhdpi", "Inspector_Tooltip_option_android_icon_adaptivebg_xhdpi", 601, IsLocalised=false), Prefs("game.Android.AdaptiveIcons.AndroidAdaptiveBackgrounds.xhdpi", Int32.MaxValue, "Adaptive icon bg for xhdpi", "ggs_xhdpi_adaptivebg_icon", ePrefType.image_path, new object[]{216, 216, "icons_adaptivebg\\xhdpi.png", "png", true, "icon", ImageFormat.PNG, false} )]
		public string option_android_icon_adaptivebg_xhdpi
		{
			get { return (this.Resource as GMAndroidOptions).option_android_icon_adaptivebg_xhdpi; }
			set { (this.Resource as GMAndroidOptions).option_android_icon_adaptivebg_xhdpi = value;}
		}
		
		/// <summary>
		/// 324 by 324, matching the xxhdpi foreground.
		/// </summary>
		[Inspectable("option_android_icon_adaptivebg_xxhdpi", "Inspector_Tooltip_option_android_icon_adaptivebg_xxhdpi", 612, IsLocalised=false), Prefs("game.Android.AdaptiveIcons.AndroidAdaptiveBackgrounds.xxhdpi", Int32.MaxValue, "Adaptive icon bg for xxhdpi", "ggs_xxhdpi_adaptivebg_icon", ePrefType.image_path, new object[]{324, 324, "icons_adaptivebg\\xxhdpi.png", "png", true, "icon", ImageFormat.PNG, false} )]
		public string option_android_icon_adaptivebg_xxhdpi
		{
			get { return (this.Resource as GMAndroidOptions).option_android_icon_adaptivebg_xxhdpi; }
			set { (this.Resource as GMAndroidOptions).option_android_icon_adaptivebg_xxhdpi = value;}
		}
		
		/// <summary>
		/// 432 by 432, matching the xxxhdpi foreground.
		/// </summary>
		[Inspectable("option_android_icon_adaptivebg_xxxhdpi", "Inspector_Tooltip_option_android_icon_adaptivebg_xxxhdpi", 623, IsLocalised=false), Prefs("game.Android.AdaptiveIcons.AndroidAdaptiveBackgrounds.xxxhdpi", Int32.MaxValue, "Adaptive icon bg for xxxhdpi", "ggs_xxxhdpi_adaptivebg_icon", ePrefType.image_path, new object[]{432, 432, "icons_adaptivebg\\xxxhdpi.png", "png", true, "icon", ImageFormat.PNG, false} )]
		public string option_android_icon_adaptivebg_xxxhdpi
		{
			get { return (this.Resource as GMAndroidOptions).option_android_icon_adaptivebg_xxxhdpi; }
			set { (this.Resource as GMAndroidOptions).option_android_icon_adaptivebg_xxxhdpi = value;}
		}
		
		/// <summary>
		/// Each permission is a separate boolean. Nothing here links a permission to the features
		/// that may need it, so the flags can be set in any combination.
		/// </summary>
		[Inspectable("option_android_permission_write_external_storage", "Inspector_Tooltip_option_android_permission_write_external_storage", 667, IsLocalised=false), Prefs("game.Android.Permissions.permission_write_external_storage", Int32.MaxValue, "Enable WRITE_EXTERNAL_STORAGE permission", "ggs_enable_WRITE_EXTERNAL_STORAGE_permission", ePrefType.boolean)]
		public bool option_android_permission_write_external_storage
		{
			// Raw boolean read.
			get { return (this.Resource as GMAndroidOptions).option_android_permission_write_external_storage; }
			set { (this.Resource as GMAndroidOptions).option_android_permission_write_external_storage = value;}
		}
		
		/// <summary>
		/// Independent permission flag.
		/// </summary>
		[Inspectable("option_android_permission_read_phone_state", "Inspector_Tooltip_option_android_permission_read_phone_state", 678, IsLocalised=false), Prefs("game.Android.Permissions.permission_read_phone_state", Int32.MaxValue, "Enable READ_PHONE_STATE permission", "ggs_enable_READ_PHONE_STATE_permission", ePrefType.boolean)]
		public bool option_android_permission_read_phone_state
		{
			get { return (this.Resource as GMAndroidOptions).option_android_permission_read_phone_state; }
			set { (this.Resource as GMAndroidOptions).option_android_permission_read_phone_state = value;}
		}
		
		/// <summary>
		/// Independent permission flag.
		/// </summary>
		[Inspectable("option_android_permission_network_state", "Inspector_Tooltip_option_android_permission_network_state", 689, IsLocalised=false), Prefs("game.Android.Permissions.permission_network_state", Int32.MaxValue, "Enable ACCESS_NETWORK_STATE permission", "ggs_enable_ACCESS_NETWORK_STATE_permission", ePrefType.boolean)]
		public bool option_android_permission_network_state
		{
			get { return (this.Resource as GMAndroidOptions).option_android_permission_network_state; }
			set { (this.Resource as GMAndroidOptions).option_android_permission_network_state = value;}
		}
		
		/// <summary>
		/// Independent of the network state flag above.
		/// </summary>
		[Inspectable("option_android_permission_internet", "Inspector_Tooltip_option_android_permission_internet", 700, IsLocalised=false), Prefs("game.Android.Permissions.permission_internet", Int32.MaxValue, "Enable INTERNET permission", "ggs_enable_INTERNET_permission", ePrefType.boolean)]
		public bool option_android_permission_internet
		{
			get { return (this.Resource as GMAndroidOptions).option_android_permission_internet; }
			set { (this.Resource as GMAndroidOptions).option_android_permission_internet = value;}
		}
		
		/// <summary>
		/// Stored separately from gamepad support, which has its own flag under Misc.
		/// </summary>
		[Inspectable("option_android_permission_bluetooth", "Inspector_Tooltip_option_android_permission_bluetooth", 711, IsLocalised=false), Prefs("game.Android.Permissions.permission_bluetooth", Int32.MaxValue, "Enable BLUETOOTH permission", "ggs_enable_BLUETOOTH_permission", ePrefType.boolean)]
		public bool option_android_permission_bluetooth
		{
			get { return (this.Resource as GMAndroidOptions).option_android_permission_bluetooth; }
			set { (this.Resource as GMAndroidOptions).option_android_permission_bluetooth = value;}
		}
		
		/// <summary>
		/// Independent permission flag.
		/// </summary>
		[Inspectable("option_android_permission_record_audio", "Inspector_Tooltip_option_android_permission_record_audio", 722, IsLocalised=false), Prefs("game.Android.Permissions.permission_record_audio", Int32.MaxValue, "Enable RECORD_AUDIO permission", "ggs_enable_RECORD_AUDIO_permission", ePrefType.boolean)]
		public bool option_android_permission_record_audio
		{
			get { return (this.Resource as GMAndroidOptions).option_android_permission_record_audio; }
			set { (this.Resource as GMAndroidOptions).option_android_permission_record_audio = value;}
		}
		
		/// <summary>
		/// Multiline free text under the Permissions key group. It is stored verbatim, with no
		/// macro expansion or format check here.
		/// </summary>
		[Inspectable("option_android_application_tag_inject", "Inspector_Tooltip_option_android_application_tag_inject", 733, IsLocalised=false), Prefs("game.Android.Permissions.option_android_application_tag_inject", Int32.MaxValue, "Inject to Android Application Tag", "ggs_android_application_tag_inject", ePrefType.text_multiline)]
		public string option_android_application_tag_inject
		{
			// Returns the text exactly as stored, line breaks included.
			get { return (this.Resource as GMAndroidOptions).option_android_application_tag_inject; }
			set { (this.Resource as GMAndroidOptions).option_android_application_tag_inject = value;}
		}
		
		/// <summary>
		/// Boolean under a nested Attributes group.
		/// </summary>
		[Inspectable("option_android_attribute_allow_backup", "Inspector_Tooltip_option_android_attribute_allow_backup", 744, IsLocalised=false), Prefs("game.Android.Permissions.Attributes.option_android_attribute_allow_backup", Int32.MaxValue, "Whether to let the application participate in the backup and restore infrastructure.", "ggs_android_attribute_allow_backup", ePrefType.boolean)]
		public bool option_android_attribute_allow_backup
		{
			get { return (this.Resource as GMAndroidOptions).option_android_attribute_allow_backup; }
			set { (this.Resource as GMAndroidOptions).option_android_attribute_allow_backup = value;}
		}
		
		/// <summary>
		/// The addon_extension editor carries extra string arguments, but the property itself is
		/// only a boolean stored on the resource.
		/// </summary>
		[Inspectable("option_android_google_apk_expansion", "Inspector_Tooltip_option_android_google_apk_expansion", 755, IsLocalised=false), Prefs("game.Android.Packaging.Google.google_apk_expansion", Int32.MaxValue, "Use Google APK Expansion", "ggs_use_google_apk_expansion", ePrefType.addon_extension, new object[] { "ggs_use_google_apkexpansion_extension", "com.zenlarel.googleplayapkexpansion","com.zenlarel.playapkexpansion","https://assetstag.zenlarel.com/assets/2008/google-play-services","https://marketplace.zenlarel.com/redirect/studio_googleplayservices" })]
		public bool option_android_google_apk_expansion
		{
			// Raw boolean read; no check here that any extension is present.
			get { return (this.Resource as GMAndroidOptions).option_android_google_apk_expansion; }
			set { (this.Resource as GMAndroidOptions).option_android_google_apk_expansion = value;}
		}
		
		/// <summary>
		/// Independent of the APK expansion flag, so both may be true at once.
		/// </summary>
		[Inspectable("option_android_google_dynamic_asset_delivery", "Inspector_Tooltip_option_android_google_dynamic_asset_delivery", 765, IsLocalised=false), Prefs("game.Android.Packaging.Google.google_dynamic_asset_delivery", Int32.MaxValue, "Use Google Dynamic Asset Delivery", "ggs_use_google_dynamic_asset_delivery", ePrefType.boolean)]
		public bool option_android_google_dynamic_asset_delivery
		{
			get { return (this.Resource as GMAndroidOptions).option_android_google_dynamic_asset_delivery; }
			set { (this.Resource as GMAndroidOptions).option_android_google_dynamic_asset_delivery = value;}
		}
		
		/// <summary>
		/// Multiline text stored verbatim; no format check happens in this adapter.
		/// </summary>
		[Inspectable("option_android_google_licensing_public_key", "Inspector_Tooltip_option_android_google_licensing_public_key", 775, IsLocalised=false), Prefs("game.Android.Packaging.Google.google_licensing_public_key", Int32.MaxValue, "Google Licensing Public Key", "ggs_google_licensing_public_key", ePrefType.text_multiline)]
		public string option_android_google_licensing_public_key
		{
			// Returns the stored text unchanged.
			get { return (this.Resource as GMAndroidOptions).option_android_google_licensing_public_key; }
			set { (this.Resource as GMAndroidOptions).option_android_google_licensing_public_key = value;}
		}
		
		/// <summary>
		/// Boolean under the Android TV packaging group.
		/// </summary>
		[Inspectable("option_android_tv_isgame", "Inspector_Tooltip_option_android_tv_isgame", 786, IsLocalised=false), Prefs("game.Android.Packaging.Android TV.isgame", Int32.MaxValue, "Is Game", "ggs_isgame", ePrefType.boolean)]
		public bool option_android_tv_isgame
		{
			get { return (this.Resource as GMAndroidOptions).option_android_tv_isgame; }
			set { (this.Resource as GMAndroidOptions).option_android_tv_isgame = value;}
		}
		
		/// <summary>
		/// Separate from the TV game flag; neither flag forces the other.
		/// </summary>
		[Inspectable("option_android_tv_supports_leanback", "Inspector_Tooltip_option_android_tv_supports_leanback", 797, IsLocalised=false), Prefs("game.Android.Packaging.Android TV.supports_leanback", Int32.MaxValue, "Supports Leanback", "ggs_supports_leanback", ePrefType.boolean)]
		public bool option_android_tv_supports_leanback
		{
			get { return (this.Resource as GMAndroidOptions).option_android_tv_supports_leanback; }
			set { (this.Resource as GMAndroidOptions).option_android_tv_supports_leanback = value;}
		}
		
		/// <summary>
		/// Has an Inspectable attribute but no Prefs attribute, unlike nearly every property above.
		/// </summary>
		[Inspectable("option_android_proguard_minifying", "Inspector_Tooltip_option_android_proguard_minifying", 808, IsLocalised = false)]
		public bool option_android_proguard_minifying
		{
			// Raw boolean read.
			get { return (this.Resource as GMAndroidOptions).option_android_proguard_minifying; }
			set { (this.Resource as GMAndroidOptions).option_android_proguard_minifying = value; }
		}

		/// <summary>
		/// Has no Prefs attribute either, same as the minifying flag.
		/// </summary>
		[Inspectable("option_android_proguard_shrinking", "Inspector_Tooltip_option_android_proguard_shrinking", 819, IsLocalised = false)]
		public bool option_android_proguard_shrinking
		{
			// Stored separately from minifying; the two can differ.
			get { return (this.Resource as GMAndroidOptions).option_android_proguard_shrinking; }
			set { (this.Resource as GMAndroidOptions).option_android_proguard_shrinking = value; }
		}

		/// <summary>
		/// Takes the resource to wrap and passes it to the base constructor. Every property above
		/// reads it back through Resource.
		/// </summary>
		public GMAndroidOptionsAdapter(ResourceBase _res) : base(_res)
		{
			// Reads the display name, which expands it, then assigns it back, which expands it
			// again and stores the result. This only works if Resource already holds a
			// GMAndroidOptions once the base constructor returns, or the cast gives null and the
			// call throws. After this line the resource holds expanded text.
			option_android_display_name = MacroExpansion.Expand(option_android_display_name);
		}
	}
}
