/*
 * Exposes each option held in a GMAmazonFireOptions_Model as a property, marked with attributes
 * for the inspector and preferences systems. The controller keeps no option state of its own.
 * Every getter reads straight from the model reached through the inherited m_pObject. Every setter
 * writes only while the model's locked flag is false, and drops the value with no exception
 * otherwise. Each property pairs an Inspectable attribute (name, tooltip key, number) with a Prefs
 * attribute: a dotted preference path, a label, a key, an ePrefType that selects the editor kind,
 * and optional extra arguments such as option lists, image sizes or rule names. Because
 * objectModel is an as-cast of m_pObject, a model of any other type makes every option accessor
 * throw on first use.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;

namespace SolbeTec.MVCFormat
{
	/// <summary>
	/// The class-level Inspectable passes null as its tooltip. Each property below instead names a
	/// tooltip key built from its own property name.
	/// </summary>
	[SolbeTec.Inspector.Inspectable( "GMAmazonFireOptions", null, 1367, IsLocalised = false )]
	public class GMAmazonFireOptions_Controller : GMOptionsBase_Controller
	{		
		/// <summary>
		/// Typed view of the inherited m_pObject that every option property goes through. The
		/// as-cast yields null rather than throwing when m_pObject holds another type, so the
		/// failure shows up later as a NullReferenceException in whichever getter or setter first
		/// dereferences it.
		/// </summary>
		GMAmazonFireOptions_Model	objectModel		{ get{ return m_pObject as GMAmazonFireOptions_Model; } }
		/// <summary>
		/// Reports the model class this controller expects. It matches the constructor parameter
		/// and the cast in objectModel, so all three must change together.
		/// </summary>
		internal override Type		ModelType		{ get{ return typeof(GMAmazonFireOptions_Model); } }
		
		/// <summary>
		/// Reads the view from the model object instead of storing one. The as-cast returns null if
		/// the model's view is another type, and the property throws if m_pObject itself is null.
		/// </summary>
		public GMAmazonFireOptions_View view		{ get { return m_pObject.view as GMAmazonFireOptions_View; } }
		
		/// <summary>
		/// Always the base controller type, fixed by typeof and independent of the runtime type of
		/// this instance.
		/// </summary>
		public Type						parentType		{ get{ return typeof(GMOptionsBase_Controller); } }
		/// <summary>
		/// Returns this same instance typed as its base class, not a separate parent object.
		/// Changes made through parent therefore land in this controller's model.
		/// </summary>
		public GMOptionsBase_Controller	parent			{ get{ return this; } }
		
		#region	General
		
		/// <summary>
		/// Every option property follows this shape: the getter returns the model field unchanged,
		/// and the setter assigns only when objectModel.locked is false. The second Prefs argument
		/// is 2147483647, int.MaxValue, on all properties except the background colour further
		/// down. This one is a bool, yet its preference type is ePrefType.label, the only label
		/// entry in the class.
		/// </summary>
		[	SolbeTec.Inspector.Inspectable( "option_amazonfire_sync_android",	
		                                               "Inspector_Tooltip_option_amazonfire_sync_android",
		                                               1396, IsLocalised = false )]
		[SolbeTec.Core.Utils.Preferences.Prefs( "game.Amazon Fire.General.sync_preferences", 2147483647, "Syncronise Settings", "sync_preferences", ePrefType.label )]
		public bool option_amazonfire_sync_android
		{
			get { return objectModel.option_amazonfire_sync_android; }
		    // While the model is locked the old value stays, so a caller that reads back right
		    // after setting sees the previous value, not the one it passed.
		    set { if (!objectModel.locked) objectModel.option_amazonfire_sync_android = value; }
		}		

		/// <summary>
		/// Display name is a plain text_string with no rule arguments, unlike the three package
		/// fields further down. Null or empty strings pass straight through to the model.
		/// </summary>
		[	SolbeTec.Inspector.Inspectable( "option_amazonfire_display_name",	
		                                               "Inspector_Tooltip_option_amazonfire_display_name",
		                                               1407, IsLocalised = false )]
		[SolbeTec.Core.Utils.Preferences.Prefs( "game.Amazon Fire.General.Product Information.display_name", 2147483647, "Display Name", "ggs_displayname", ePrefType.text_string)]
		public string option_amazonfire_display_name
		{
			get { return objectModel.option_amazonfire_display_name; }
		    set { if (!objectModel.locked) objectModel.option_amazonfire_display_name = value; }
		}

		
		/// <summary>
		/// The version is a BuildVersion rather than a string even though its preference type is
		/// text_string. The trailing 3 is handed to Prefs as given and is not used by anything in
		/// this class.
		/// </summary>
		[	SolbeTec.Inspector.Inspectable( "option_amazonfire_version",	
		                                               "Inspector_Tooltip_option_amazonfire_version",
		                                               1418, IsLocalised = false )]
		[SolbeTec.Core.Utils.Preferences.Prefs( "game.Amazon Fire.General.Product Information.version", 2147483647, "Version", "ggs_version", ePrefType.text_string, 3)]
		public BuildVersion option_amazonfire_version
		{
			get { return objectModel.option_amazonfire_version; }
		    set { if (!objectModel.locked) objectModel.option_amazonfire_version = value; }
		}
		
		#region Build Settings

		/// <summary>
		/// This bool entry gives empty strings for both label and key, where every other preference
		/// here supplies both. It still uses the same locked-gated setter.
		/// </summary>
		[	SolbeTec.Inspector.Inspectable( "option_amazonfire_tools_from_version",	
		                                               "Inspector_Tooltip_option_amazonfire_tools_from_version",
		                                               1429, IsLocalised = false )]
		[SolbeTec.Core.Utils.Preferences.Prefs( "game.Amazon Fire.General.Build Settings.build_tools_from_version", 2147483647, "", "", ePrefType.text_string)]
		public bool option_amazonfire_tools_from_version
		{
			get { return objectModel.option_amazonfire_tools_from_version; }
		    set { if (!objectModel.locked) objectModel.option_amazonfire_tools_from_version = value; }
		}		
	
		/// <summary>
		/// These five build-setting strings (build tools, support lib, target, minimum and compile
		/// SDK) are text_string preferences with no extra arguments. The controller stores whatever
		/// text arrives, including text that is not a number.
		/// </summary>
		[	SolbeTec.Inspector.Inspectable( "option_amazonfire_build_tools",	
		                                               "Inspector_Tooltip_option_amazonfire_build_tools",
		                                               1440, IsLocalised = false )]
		[SolbeTec.Core.Utils.Preferences.Prefs("game.Amazon Fire.General.Build Settings.build_tools", 2147483647, "Build Tools", "ggs_build_tools", ePrefType.text_string)]
		public string option_amazonfire_build_tools
		{
			get { return objectModel.option_amazonfire_build_tools; }
		    set { if (!objectModel.locked) objectModel.option_amazonfire_build_tools = value; }
		}
		
		[	SolbeTec.Inspector.Inspectable( "option_amazonfire_support_lib",	
		                                               "Inspector_Tooltip_option_amazonfire_support_lib",
		                                               1451, IsLocalised = false )]
		[SolbeTec.Core.Utils.Preferences.Prefs( "game.Amazon Fire.General.Build Settings.support_lib", 2147483647, "Support Lib", "ggs_support_lib", ePrefType.text_string)]
		public string option_amazonfire_support_lib
		{
			get { return objectModel.option_amazonfire_support_lib; }
		    set { if (!objectModel.locked) objectModel.option_amazonfire_support_lib = value; }
		}
			
		[	SolbeTec.Inspector.Inspectable( "option_amazonfire_target_sdk",	
		                                               "Inspector_Tooltip_option_amazonfire_target_sdk",
		                                               1462, IsLocalised = false )]
		[SolbeTec.Core.Utils.Preferences.Prefs("game.Amazon Fire.General.Build Settings.target_sdk", 2147483647, "Target SDK", "ggs_target_sdk", ePrefType.text_string)]
		public string option_amazonfire_target_sdk
		{
			get { return objectModel.option_amazonfire_target_sdk; }
		    set { if (!objectModel.locked) objectModel.option_amazonfire_target_sdk = value; }
		}

		/// <summary>
		/// Nothing here compares the minimum SDK with the target or compile SDK. Each is stored on
		/// its own, so a minimum above the target is accepted at this layer.
		/// </summary>
		[	SolbeTec.Inspector.Inspectable( "option_amazonfire_minimum_sdk",	
		                                               "Inspector_Tooltip_option_amazonfire_minimum_sdk",
		                                               1473, IsLocalised = false )]
		[SolbeTec.Core.Utils.Preferences.Prefs( "game.Amazon Fire.General.Build Settings.minimum_sdk", 2147483647, "Minimum SDK", "ggs_minimum_sdk", ePrefType.text_string)]
		public string option_amazonfire_minimum_sdk
		{
			get { return objectModel.option_amazonfire_minimum_sdk; }
		    set { if (!objectModel.locked) objectModel.option_amazonfire_minimum_sdk = value; }
		}

		[	SolbeTec.Inspector.Inspectable( "option_amazonfire_compile_sdk",	
		                                               "Inspector_Tooltip_option_amazonfire_compile_sdk",
		                                               1484, IsLocalised = false )]
		[SolbeTec.Core.Utils.Preferences.Prefs( "game.Amazon Fire.General.Build Settings.compile_sdk", 2147483647, "Compile SDK", "ggs_compile_sdk", ePrefType.text_string)]
		public string option_amazonfire_compile_sdk
		{
			get { return objectModel.option_amazonfire_compile_sdk; }
		    set { if (!objectModel.locked) objectModel.option_amazonfire_compile_sdk = value; }
		}
		
		/// <summary>
		/// Domain, company and product carry the same four extra Prefs arguments: the rule name
		/// InvalidCharString, then the character set it lists, then NoStartingNumbers and
		/// NoStartOrEndPeriods. The setter itself runs none of these checks, so assigning the
		/// property in code stores any string while unlocked.
		/// </summary>
		[	SolbeTec.Inspector.Inspectable( "option_amazonfire_package_domain",	
		                                               "Inspector_Tooltip_option_amazonfire_package_domain",
		                                               1495, IsLocalised = false )]
		[SolbeTec.Core.Utils.Preferences.Prefs("game.Amazon Fire.General.Product Information.domain", 2147483647, "Package Domain", "ggs_package_domain", ePrefType.text_string, "InvalidCharString", "\\:*?\"<>|@#!£$%^&(){}[], ~`;_¬+='/", "NoStartingNumbers", "NoStartOrEndPeriods" )]
		public 	string option_amazonfire_package_domain
		{
			get { return objectModel.option_amazonfire_package_domain; }
		    set { if (!objectModel.locked) objectModel.option_amazonfire_package_domain = value; }
		}

		/// <summary>
		/// Carries its own copy of the same rule list and character string literal as the domain. A
		/// change to the character set has to be made in each of the three package entries
		/// separately.
		/// </summary>
		[	SolbeTec.Inspector.Inspectable( "option_amazonfire_package_company",	
		                                               "Inspector_Tooltip_option_amazonfire_package_company",
		                                               1506, IsLocalised = false )]
		[SolbeTec.Core.Utils.Preferences.Prefs("game.Amazon Fire.General.Product Information.company", 2147483647, "Package Company", "ggs_package_company", ePrefType.text_string, "InvalidCharString", "\\:*?\"<>|@#!£$%^&(){}[], ~`;_¬+='/", "NoStartingNumbers", "NoStartOrEndPeriods" )]
		public 	string option_amazonfire_package_company
		{
			get { return objectModel.option_amazonfire_package_company; }
		    set { if (!objectModel.locked) objectModel.option_amazonfire_package_company = value; }
		}

		/// <summary>
		/// The preference path files this under Product Information while the region markers place
		/// it under Build Settings. The path string, not the region, is what the Prefs attribute
		/// receives.
		/// </summary>
		[	SolbeTec.Inspector.Inspectable( "option_amazonfire_package_product",	
		                                               "Inspector_Tooltip_option_amazonfire_package_product",
		                                               1517, IsLocalised = false )]
		[SolbeTec.Core.Utils.Preferences.Prefs("game.Amazon Fire.General.Product Information.product", 2147483647, "Package Product", "ggs_package_product", ePrefType.text_string, "InvalidCharString", "\\:*?\"<>|@#!£$%^&(){}[], ~`;_¬+='/", "NoStartingNumbers", "NoStartOrEndPeriods" )]
		public 	string option_amazonfire_package_product
		{
			get { return objectModel.option_amazonfire_package_product; }
		    set { if (!objectModel.locked) objectModel.option_amazonfire_package_product = value; }
		}

		
		#region Supported Orientations

		/// <summary>
		/// The four orientation flags are independent booleans sharing an Orientation path segment.
		/// Nothing here stops all four from being false at once.
		/// </summary>
		[	SolbeTec.Inspector.Inspectable( "option_amazonfire_orient_portrait",	
		                                               "Inspector_Tooltip_option_amazonfire_orient_portrait",
		                                               1528, IsLocalised = false )]
		[SolbeTec.Core.Utils.Preferences.Prefs("game.Amazon Fire.General.Build Settings.Orientation.orient_portrait", 2147483647, "Allow Portrait Orientation", "ggs_portrait_orientation", ePrefType.boolean)]
		public bool option_amazonfire_orient_portrait
		{
			get { return objectModel.option_amazonfire_orient_portrait; }
		    set { if (!objectModel.locked) objectModel.option_amazonfire_orient_portrait = value; }
		}
			
		/// <summary>
		/// Same shape as the portrait flag. Only the model field, path, label and key differ.
		/// </summary>
		[	SolbeTec.Inspector.Inspectable( "option_amazonfire_orient_portrait_flipped",	
		                                               "Inspector_Tooltip_option_amazonfire_orient_portrait_flipped",
		                                               1539, IsLocalised = false )]
		[SolbeTec.Core.Utils.Preferences.Prefs("game.Amazon Fire.General.Build Settings.Orientation.orient_portrait_flipped", 2147483647, "Allow Flipped Portrait Orientation", "ggs_flipped_portrait_orientation", ePrefType.boolean)]
		public bool option_amazonfire_orient_portrait_flipped
		{
			get { return objectModel.option_amazonfire_orient_portrait_flipped; }
		    set { if (!objectModel.locked) objectModel.option_amazonfire_orient_portrait_flipped = value; }
		}


		/// <summary>
		/// Reads and writes its own model field only, with no coupling to the portrait flags.
		/// </summary>
		[	SolbeTec.Inspector.Inspectable( "option_amazonfire_orient_landscape",
		                                               "Inspector_Tooltip_option_amazonfire_orient_landscape",
		                                               1550, IsLocalised = false )]
		[SolbeTec.Core.Utils.Preferences.Prefs("game.Amazon Fire.General.Build Settings.Orientation.orient_landscape", 2147483647, "Allow Landscape Orientation", "ggs_landscape_orientation", ePrefType.boolean)]
		public bool option_amazonfire_orient_landscape
		{
			get { return objectModel.option_amazonfire_orient_landscape; }
		    set { if (!objectModel.locked) objectModel.option_amazonfire_orient_landscape = value; }
		}
		
		/// <summary>
		/// Last of the four orientation flags. Its setter follows the same lock rule as the rest.
		/// </summary>
		[	SolbeTec.Inspector.Inspectable( "option_amazonfire_orient_landscape_flipped",	
		                                               "Inspector_Tooltip_option_amazonfire_orient_landscape_flipped",
		                                               1561, IsLocalised = false )]
		[SolbeTec.Core.Utils.Preferences.Prefs("game.Amazon Fire.General.Build Settings.Orientation.orient_landscape_flipped", 2147483647, "Allow Flipped Landscape Orientation", "ggs_flipped_landscape_orientation", ePrefType.boolean)]
		public bool option_amazonfire_orient_landscape_flipped
		{
			get { return objectModel.option_amazonfire_orient_landscape_flipped; }
			set { if (!objectModel.locked) objectModel.option_amazonfire_orient_landscape_flipped = value; }
		}
		#endregion Supported Orientations
		#endregion Build Setttings
		#endregion General
				


		#region Miscellaneous
		/// <summary>
		/// Filed under the Misc preference path. Its label and key differ in wording from the
		/// property name, so searching by path or property name finds it more reliably than the
		/// label.
		/// </summary>
		[	SolbeTec.Inspector.Inspectable( "option_amazonfire_gamepad_support",
		                                               "Inspector_Tooltip_option_amazonfire_gamepad_support",
		                                               1572, IsLocalised = false )]
		[SolbeTec.Core.Utils.Preferences.Prefs("game.Amazon Fire.General.Misc.gamepad_support", 2147483647, "Enable Bluetooth/iCade Support", "ggs_bluetooth_icade_support", ePrefType.boolean)]
		public bool option_amazonfire_gamepad_support
		{
		    get { return objectModel.option_amazonfire_gamepad_support; }
		    set { if (!objectModel.locked) objectModel.option_amazonfire_gamepad_support = value; }
		}

		/// <summary>
		/// Boolean stored as-is. Its preference key carries an android prefix that the property
		/// name does not.
		/// </summary>
		[	SolbeTec.Inspector.Inspectable( "option_amazonfire_lint",	
		                                               "Inspector_Tooltip_option_amazonfire_lint",
		                                               1583, IsLocalised = false )]
		[SolbeTec.Core.Utils.Preferences.Prefs("game.Amazon Fire.General.Misc.lint", 2147483647, "Run Lint Code Analysis", "ggs_android_lint", ePrefType.boolean)]
		public bool option_amazonfire_lint
		{
			get { return objectModel.option_amazonfire_lint; }
		    set { if (!objectModel.locked) objectModel.option_amazonfire_lint = value; }
		}

		/// <summary>
		/// Exposed as an int while Prefs lists two option names, ggs_android_install_auto then
		/// ggs_android_install_prefer_external. The setter does no range check, so any int,
		/// including negatives, reaches the model while unlocked.
		/// </summary>
		[	SolbeTec.Inspector.Inspectable( "option_amazonfire_install_location",	
		                                               "Inspector_Tooltip_option_amazonfire_install_location",
		                                               1594, IsLocalised = false )]
		[SolbeTec.Core.Utils.Preferences.Prefs("game.Amazon Fire.General.Misc.install_location", 2147483647, "Install Location", "ggs_install_location", ePrefType.Enum, "ggs_android_install_auto", "ggs_android_install_prefer_external" )]
		public int option_amazonfire_install_location 
		{
			get { return objectModel.option_amazonfire_install_location; }
		    set { if (!objectModel.locked) objectModel.option_amazonfire_install_location = value; }		   
		}

		/// <summary>
		/// A text_int preference held as an int. No bounds are enforced here, so zero or negative
		/// margins are stored unchanged.
		/// </summary>
		[	SolbeTec.Inspector.Inspectable( "option_amazonfire_sleep_margin",	
		                                               "Inspector_Tooltip_option_amazonfire_sleep_margin",
		                                               1605, IsLocalised = false )]
		[SolbeTec.Core.Utils.Preferences.Prefs("game.Amazon Fire.General.Misc.sleep_margin", 2147483647, "Sleep Margin", "ggs_sleep_margin_android", ePrefType.text_int )]
		public int option_amazonfire_sleep_margin
		{
			get { return objectModel.option_amazonfire_sleep_margin; }
		    set { if (!objectModel.locked) objectModel.option_amazonfire_sleep_margin = value; }		   
		}
		#endregion



		#region Images and Splash Screen

		/// <summary>
		/// The splash image paths pass -1, -1 where the banner and icons pass explicit dimensions,
		/// followed by a default relative path that uses a backslash separator.
		/// </summary>
		[	SolbeTec.Inspector.Inspectable( "option_amazonfire_splash_screens_landscape",	
		                                               "Inspector_Tooltip_option_amazonfire_splash_screens_landscape",
		                                               1616, IsLocalised = false )]
		[SolbeTec.Core.Utils.Preferences.Prefs("game.Amazon Fire.Images.landscape", 2147483647, "Landscape Splash Screen", "ggs_landscape_splash_screen", ePrefType.image_path, -1, -1, "splash\\landscape.png")]
		public 	string option_amazonfire_splash_screens_landscape
		{
			get { return objectModel.option_amazonfire_splash_screens_landscape; }
		    set { if (!objectModel.locked) objectModel.option_amazonfire_splash_screens_landscape = value; }
		}

		/// <summary>
		/// Same shape as the landscape splash, differing only in path, label, key and default file
		/// name.
		/// </summary>
		[	SolbeTec.Inspector.Inspectable( "option_amazonfire_splash_screens_portrait",	
		                                               "Inspector_Tooltip_option_amazonfire_splash_screens_portrait",
		                                               1627, IsLocalised = false )]
		[SolbeTec.Core.Utils.Preferences.Prefs("game.Amazon Fire.Images.portrait", 2147483647, "Portrait Splash Screen", "ggs_portrait_splash_screen", ePrefType.image_path, -1, -1, "splash\\portrait.png")]
		public string option_amazonfire_splash_screens_portrait
		{
			get { return objectModel.option_amazonfire_splash_screens_portrait; }
		    set { if (!objectModel.locked) objectModel.option_amazonfire_splash_screens_portrait = value; }
		}

		/// <summary>
		/// Lists eleven option names, ggs_0_seconds through ggs_10_seconds. The int is stored as
		/// given, and no check ties it to the count of those entries.
		/// </summary>
		[	SolbeTec.Inspector.Inspectable( "option_amazonfire_splash_time",	
		                                               "Inspector_Tooltip_option_amazonfire_splash_time",
		                                               1638, IsLocalised = false )]
		[SolbeTec.Core.Utils.Preferences.Prefs("game.Amazon Fire.Images.splash_time", 2147483647, "Minimum display time", "ggs_minimum_display_time", ePrefType.Enum, "ggs_0_seconds", "ggs_1_seconds", "ggs_2_seconds", "ggs_3_seconds", "ggs_4_seconds", "ggs_5_seconds", "ggs_6_seconds", "ggs_7_seconds", "ggs_8_seconds", "ggs_9_seconds", "ggs_10_seconds" )]
		public int option_amazonfire_splash_time
		{
			get { return objectModel.option_amazonfire_splash_time; }
			set { if (!objectModel.locked) objectModel.option_amazonfire_splash_time = value; }		   
		}
		
		/// <summary>
		/// Three fill options are named by their ListBoxEnum keys: keep aspect ratio, crop to fit
		/// and stretch. The property stores a bare int with no reference to that enum type.
		/// </summary>
		[SolbeTec.Inspector.Inspectable( "option_amazonfire_launchscreen_fill",	
		                                               "Inspector_Tooltip_option_amazonfire_launchscreen_fill",
		                                               1649, IsLocalised = false )]
		[SolbeTec.Core.Utils.Preferences.Prefs("game.Amazon Fire.Images.launchscreen_fill", 2147483647, "Fill Type", "ggs_launchscreen_fill", ePrefType.Enum, "ListBoxEnum_eImageGenerationType_KeepAspectRatio","ListBoxEnum_eImageGenerationType_CropToFit", "ListBoxEnum_eImageGenerationType_Stretch")]
		public int option_amazonfire_launchscreen_fill 
		{
			get { return objectModel.option_amazonfire_launchscreen_fill; }
		    set { if (!objectModel.locked) objectModel.option_amazonfire_launchscreen_fill = value; }		   
		}
		
		/// <summary>
		/// The only preference here whose second Prefs argument is 0 rather than 2147483647. Its
		/// key, PlatformImage_BorderColour, also does not follow the ggs_ pattern the others use.
		/// </summary>
		[SolbeTec.Inspector.Inspectable( "option_amazonfire_splashscreen_background_colour",
		                                               "Inspector_Tooltip_option_amazonfire_splashscreen_background_colour",
		                                               1660, IsLocalised = false )]
		[SolbeTec.Core.Utils.Preferences.Prefs("game.Amazon Fire.Images.background_colour", 0, "Background draw colour", "PlatformImage_BorderColour", ePrefType.colour)]
		public Colour option_amazonfire_splashscreen_background_colour
		{
			// Colour is returned and assigned directly, with no conversion in the controller.
			get { return objectModel.option_amazonfire_splashscreen_background_colour; }
		    set { if (!objectModel.locked) objectModel.option_amazonfire_splashscreen_background_colour = value; }
		}

		
		/// <summary>
		/// The banner is the only image with a non-square size, 320 by 180, and its default path
		/// has no subfolder.
		/// </summary>
		[	SolbeTec.Inspector.Inspectable( "option_amazonfire_tv_banner",	
		                                               "Inspector_Tooltip_option_amazonfire_tv_banner",
		                                               1671, IsLocalised = false )]
		[SolbeTec.Core.Utils.Preferences.Prefs("game.Amazon Fire.Images.banner", 2147483647, "Banner Image", "ggs_banner", ePrefType.image_path, 320, 180, "banner.png")]
		public string option_amazonfire_tv_banner
		{
			get { return objectModel.option_amazonfire_tv_banner; }
		    set { if (!objectModel.locked) objectModel.option_amazonfire_tv_banner = value; }
		}
		#endregion   


		#region Graphic Options
		/// <summary>
		/// Graphics options sit under a Graphics.Options path rather than General. This boolean has
		/// no further arguments.
		/// </summary>
		[	SolbeTec.Inspector.Inspectable( "option_amazonfire_interpolate_pixels",	
		                                               "Inspector_Tooltip_option_amazonfire_interpolate_pixels",
		                                               1682, IsLocalised = false )]
		[SolbeTec.Core.Utils.Preferences.Prefs("game.Amazon Fire.Graphics.Options.interpolate_pixels", 2147483647, "Interpolate colours between pixels", "ggs_interpolate_pixels", ePrefType.boolean)]
		public bool option_amazonfire_interpolate_pixels
		{
			get { return objectModel.option_amazonfire_interpolate_pixels; }
		    set { if (!objectModel.locked) objectModel.option_amazonfire_interpolate_pixels = value; }
		}

		/// <summary>
		/// Two choices, ggs_16bit and ggs_24bit, backed by an int with no range check in the
		/// setter.
		/// </summary>
		[	SolbeTec.Inspector.Inspectable( "option_amazonfire_screen_depth",
		                                               "Inspector_Tooltip_option_amazonfire_screen_depth",
		                                               1693, IsLocalised = false )]
		[SolbeTec.Core.Utils.Preferences.Prefs("game.Amazon Fire.Graphics.Options.screen_depth", 2147483647, "Screen Colour Depth", "ggs_screen_colour_depth", ePrefType.Enum, "ggs_16bit", "ggs_24bit")]
		public int option_amazonfire_screen_depth 
		{
			get { return objectModel.option_amazonfire_screen_depth; }
		    set { if (!objectModel.locked) objectModel.option_amazonfire_screen_depth = value; }
		}

		/// <summary>
		/// Two scaling options are listed. As with the other Enum preferences, the int passes
		/// through to the model unchanged.
		/// </summary>
		[	SolbeTec.Inspector.Inspectable( "option_amazonfire_scale",	
		                                               "Inspector_Tooltip_option_amazonfire_scale",
		                                               1704, IsLocalised = false )]
		[SolbeTec.Core.Utils.Preferences.Prefs("game.Amazon Fire.Graphics.Options.scale", 2147483647, "Scaling", "ggs_scaling", ePrefType.Enum, "ggs_graphics_scale_keepaspectratio", "ggs_graphics_scale_fullscale")]
		public int option_amazonfire_scale
		{
			get { return objectModel.option_amazonfire_scale; }
		    set { if (!objectModel.locked) objectModel.option_amazonfire_scale = value; }
		}
		
		/// <summary>
		/// Unlike the other Enum preferences, this one backs a string property. Its option
		/// arguments are amazonfire followed by five sizes doubling from 256x256 to 4096x4096. The
		/// #endregion between these attributes and the declaration is a preprocessor line, so both
		/// attributes still apply to option_amazonfire_texture_page.
		/// </summary>
		[	SolbeTec.Inspector.Inspectable( "option_amazonfire_texture_page",	
		                                                 "Inspector_Tooltip_option_amazonfire_texture_page",
		                                               1715, IsLocalised = false )]
		[SolbeTec.Core.Utils.Preferences.Prefs("game.Amazon Fire.Graphics.Options.texture_page", 2147483647, "Texture Page Size", "ggs_texturepage_size", ePrefType.Enum, "amazonfire", "256x256","512x512","1024x1024","2048x2048","4096x4096" )]
		#endregion Graphic Options
		public string option_amazonfire_texture_page 
		{
			get { return objectModel.option_amazonfire_texture_page; }
		    // Assigns the string as given, so a value matching none of the listed options is still
		    // stored while unlocked.
		    set { if (!objectModel.locked) objectModel.option_amazonfire_texture_page = value; }		   
		}
				
		#region Icons
		/// <summary>
		/// Each density icon passes a square width and height, a default path under icons, then an
		/// empty string, false and the tag icon. The sizes rise 36, 48, 72, 96, 144, 192 from ldpi
		/// to xxxhdpi; for example 72 is 48 times 1.5, and 192 is 48 times 4.
		/// </summary>
		[	SolbeTec.Inspector.Inspectable( "option_amazonfire_icon_ldpi",	
		                                               "Inspector_Tooltip_option_amazonfire_icon_ldpi",
		                                               1726, IsLocalised = false )]
		[SolbeTec.Core.Utils.Preferences.Prefs("game.Amazon Fire.Icons.ldpi", 2147483647, "Icon for ldpi", "ggs_ldpi_icon", ePrefType.image_path, 36, 36, "icons\\ldpi.png", "", false, "icon" )]
		public string option_amazonfire_icon_ldpi
		{
			get { return objectModel.option_amazonfire_icon_ldpi; }
		    set { if (!objectModel.locked) objectModel.option_amazonfire_icon_ldpi = value; }
		}

		/// <summary>
		/// 48 by 48, with the same trailing arguments as the other icon entries.
		/// </summary>
		[	SolbeTec.Inspector.Inspectable( "option_amazonfire_icon_mdpi",	
		                                               "Inspector_Tooltip_option_amazonfire_icon_mdpi",
		                                               1737, IsLocalised = false )]
		[SolbeTec.Core.Utils.Preferences.Prefs("game.Amazon Fire.Icons.mdpi", 2147483647, "Icon for mdpi", "ggs_mdpi_icon", ePrefType.image_path, 48, 48, "icons\\mdpi.png", "", false, "icon" )]
		public string option_amazonfire_icon_mdpi
		{
			get { return objectModel.option_amazonfire_icon_mdpi; }
		    set { if (!objectModel.locked) objectModel.option_amazonfire_icon_mdpi = value; }
		}

		/// <summary>
		/// 72 by 72. Its setter, like every icon setter, stores the path string without checking
		/// that the file exists.
		/// </summary>
		[	SolbeTec.Inspector.Inspectable( "option_amazonfire_icon_hdpi",	
		                                               "Inspector_Tooltip_option_amazonfire_icon_hdpi",
		                                               1748, IsLocalised = false )]
		[SolbeTec.Core.Utils.Preferences.Prefs("game.Amazon Fire.Icons.hdpi", 2147483647, "Icon for hdpi", "ggs_hdpi_icon", ePrefType.image_path, 72, 72, "icons\\hdpi.png", "", false, "icon" )]
		public string option_amazonfire_icon_hdpi 
		{
			get { return objectModel.option_amazonfire_icon_hdpi; }
		    set { if (!objectModel.locked) objectModel.option_amazonfire_icon_hdpi = value; }		   
		}

		/// <summary>
		/// 96 by 96, default icons\xhdpi.png.
		/// </summary>
		[	SolbeTec.Inspector.Inspectable( "option_amazonfire_icon_xhdpi",	
		                                               "Inspector_Tooltip_option_amazonfire_icon_xhdpi",
		                                               1759, IsLocalised = false )]
		[SolbeTec.Core.Utils.Preferences.Prefs("game.Amazon Fire.Icons.xhdpi", 2147483647, "Icon for xhdpi", "ggs_xhdpi_icon", ePrefType.image_path, 96, 96, "icons\\xhdpi.png", "", false, "icon" )]
		public string option_amazonfire_icon_xhdpi 
		{
			get { return objectModel.option_amazonfire_icon_xhdpi; }
		    set { if (!objectModel.locked) objectModel.option_amazonfire_icon_xhdpi = value; }		   
		}

		/// <summary>
		/// 144 by 144, three times the mdpi size.
		/// </summary>
		[	SolbeTec.Inspector.Inspectable( "option_amazonfire_icon_xxhdpi",	
		                                               "Inspector_Tooltip_option_amazonfire_icon_xxhdpi",
		                                               1770, IsLocalised = false )]
		[SolbeTec.Core.Utils.Preferences.Prefs("game.Amazon Fire.Icons.xxhdpi", 2147483647, "Icon for xxhdpi", "ggs_xxhdpi_icon", ePrefType.image_path, 144, 144, "icons\\xxhdpi.png", "", false, "icon" )]
		public string option_amazonfire_icon_xxhdpi
		{
			get { return objectModel.option_amazonfire_icon_xxhdpi; }
		    set { if (!objectModel.locked) objectModel.option_amazonfire_icon_xxhdpi = value; }
		}

		/// <summary>
		/// Largest icon at 192 by 192. Its default path and tag follow the same pattern as the
		/// smaller densities.
		/// </summary>
		[	SolbeTec.Inspector.Inspectable( "option_amazonfire_icon_xxxhdpi",	
		                                               "Inspector_Tooltip_option_amazonfire_icon_xxxhdpi",
		                                               1781, IsLocalised = false )]
		[SolbeTec.Core.Utils.Preferences.Prefs("game.Amazon Fire.Icons.xxxhdpi", 2147483647, "Icon for xxxhdpi", "ggs_xxxhdpi_icon", ePrefType.image_path, 192, 192, "icons\\xxxhdpi.png", "", false, "icon" )]
		public string option_amazonfire_icon_xxxhdpi
		{
			get { return objectModel.option_amazonfire_icon_xxxhdpi; }
		    set { if (!objectModel.locked) objectModel.option_amazonfire_icon_xxxhdpi = value; }
		}
		#endregion Icons

		#region Permissions
		
		/// <summary>
		/// Each permission is a separate boolean with its own model field. The label spells the
		/// permission name in capitals, while the property name uses lower case.
		/// </summary>
		[	SolbeTec.Inspector.Inspectable( "option_amazonfire_permission_write_external_storage",	
		                                               "Inspector_Tooltip_option_amazonfire_permission_write_external_storage",
		                                               1792, IsLocalised = false )]
		[SolbeTec.Core.Utils.Preferences.Prefs("game.Amazon Fire.Permissions.permission_write_external_storage", 2147483647, "Enable WRITE_EXTERNAL_STORAGE permission", "ggs_enable_WRITE_EXTERNAL_STORAGE_permission", ePrefType.boolean)]
		public bool option_amazonfire_permission_write_external_storage
		{
			get { return objectModel.option_amazonfire_permission_write_external_storage; }
		    set { if (!objectModel.locked) objectModel.option_amazonfire_permission_write_external_storage = value; }
		}

		/// <summary>
		/// Stored independently of the other permission flags. Reading or writing it affects only
		/// its own model field.
		/// </summary>
		[	SolbeTec.Inspector.Inspectable( "option_amazonfire_permission_read_phone_state",	
		                                               "Inspector_Tooltip_option_amazonfire_permission_read_phone_state",
		                                               1803, IsLocalised = false )]
		[SolbeTec.Core.Utils.Preferences.Prefs("game.Amazon Fire.Permissions.permission_read_phone_state", 2147483647, "Enable READ_PHONE_STATE permission", "ggs_enable_READ_PHONE_STATE_permission", ePrefType.boolean)]
		public bool option_amazonfire_permission_read_phone_state
		{
			get { return objectModel.option_amazonfire_permission_read_phone_state; }
		    set { if (!objectModel.locked) objectModel.option_amazonfire_permission_read_phone_state = value; }
		}

		[	SolbeTec.Inspector.Inspectable( "option_amazonfire_permission_network_state",	
		                                               "Inspector_Tooltip_option_amazonfire_permission_network_state",
		                                               1814, IsLocalised = false )]
		[SolbeTec.Core.Utils.Preferences.Prefs("game.Amazon Fire.Permissions.permission_network_state", 2147483647, "Enable ACCESS_NETWORK_STATE permission", "ggs_enable_ACCESS_NETWORK_STATE_permission", ePrefType.boolean)]
		public bool option_amazonfire_permission_network_state
		{
			get { return objectModel.option_amazonfire_permission_network_state; }
		    set { if (!objectModel.locked) objectModel.option_amazonfire_permission_network_state = value; }
		}

		/// <summary>
		/// Boolean toggle. Like the other permission flags, it keeps its previous value while the
		/// model is locked.
		/// </summary>
		[	SolbeTec.Inspector.Inspectable( "option_amazonfire_permission_internet",	
		                                               "Inspector_Tooltip_option_amazonfire_permission_internet",
		                                               1825, IsLocalised = false )]
		[SolbeTec.Core.Utils.Preferences.Prefs("game.Amazon Fire.Permissions.permission_internet", 2147483647, "Enable INTERNET permission", "ggs_enable_INTERNET_permission", ePrefType.boolean)]
		public bool option_amazonfire_permission_internet
		{
			get { return objectModel.option_amazonfire_permission_internet; }
		    set { if (!objectModel.locked) objectModel.option_amazonfire_permission_internet = value; }
		}

		[	SolbeTec.Inspector.Inspectable( "option_amazonfire_permission_bluetooth",	
		                                               "Inspector_Tooltip_option_amazonfire_permission_bluetooth",
		                                               1836, IsLocalised = false )]
		[SolbeTec.Core.Utils.Preferences.Prefs("game.Amazon Fire.Permissions.permission_bluetooth", 2147483647, "Enable BLUETOOTH permission", "ggs_enable_BLUETOOTH_permission", ePrefType.boolean)]
		public bool option_amazonfire_permission_bluetooth
		{
			get { return objectModel.option_amazonfire_permission_bluetooth; }
			set { if (!objectModel.locked) objectModel.option_amazonfire_permission_bluetooth = value; }		   
		}

		[	SolbeTec.Inspector.Inspectable( "option_amazonfire_permission_record_audio",	
		                                               "Inspector_Tooltip_option_amazonfire_permission_record_audio",
		                                               1847, IsLocalised = false )]
		[SolbeTec.Core.Utils.Preferences.Prefs("game.Amazon Fire.Permissions.permission_record_audio", 2147483647, "Enable RECORD_AUDIO permission", "ggs_enable_RECORD_AUDIO_permission", ePrefType.boolean)]
		public bool option_amazonfire_permission_record_audio 
		{
		    get { return objectModel.option_amazonfire_permission_record_audio; }
			set { if (!objectModel.locked) objectModel.option_amazonfire_permission_record_audio = value; }		   
		}
		
		/// <summary>
		/// Filed under the Permissions path although it holds free text. Its preference type,
		/// text_multiline, is used nowhere else in the class, and the controller stores the string
		/// unchanged, including null or empty.
		/// </summary>
		[	SolbeTec.Inspector.Inspectable( "option_amazonfire_application_tag_inject",	
		                                               "Inspector_Tooltip_option_amazonfire_application_tag_inject",
		                                               1858, IsLocalised = false )]
		[SolbeTec.Core.Utils.Preferences.Prefs("game.Amazon Fire.Permissions.option_amazonfire_application_tag_inject", 2147483647, "Inject to Android Application Tag", "ggs_android_application_tag_inject", ePrefType.text_multiline)]
		public string option_amazonfire_application_tag_inject
		{
			get { return objectModel.option_amazonfire_application_tag_inject; }
		    set { if (!objectModel.locked) objectModel.option_amazonfire_application_tag_inject = value; }
		}		
		#endregion Permissions

		/// <summary>
		/// Takes the model typed as GMAmazonFireOptions_Model and forwards it to the base
		/// constructor. The body is empty, so the option properties rely entirely on objectModel
		/// resolving to this model.
		/// </summary>
		public GMAmazonFireOptions_Controller( GMAmazonFireOptions_Model _model) : base(_model) {}
		
		#region Cloneable Interface
		/// <summary>
		/// The new modifier hides the base Clone rather than overriding it. Only calls made through
		/// a GMAmazonFireOptions_Controller reference get this typed result; a call through a
		/// base-typed reference runs the base method. The explicit cast throws InvalidCastException
		/// if base.Clone returns another type, instead of yielding null.
		/// </summary>
		new public GMAmazonFireOptions_Controller Clone() { return (GMAmazonFireOptions_Controller)base.Clone(); }
		#endregion Cloneable Interface
	}
}
