/*
 * Exposes the iOS platform options to the editor as typed properties, each tagged with a
 * preference path and an inspector entry. Every accessor reads or writes the matching member of
 * the wrapped resource cast to GMiOSOptions. The adapter holds no state of its own, so every edit
 * lands directly on that resource. Three properties convert on the way: the display name runs
 * through macro expansion in both directions, the version moves between a stored string and
 * BuildVersion, and the splash background colour moves between a stored value and Colour. The
 * constructor passes the resource to the base adapter first, then rewrites the display name so the
 * resource holds its expanded form.
 */
using System;
using SolbeTec.Core.Utils;
using Preferences = SolbeTec.Core.Utils.Preferences;
using SolbeTec.Inspector;

namespace SolbeTec.Resources
{
	/// <summary>
	/// Every accessor here uses "Resource as GMiOSOptions". If Resource is any other type, the cast
	/// yields null and the member access throws NullReferenceException instead of returning a
	/// default.
	/// </summary>
	public class GMiOSOptionsAdapter : GMOptionsAdapter
	{
		/* General tab */
		
		// Inspector: General - Product Information - Display Name
		[Preferences.Prefs("game.iOS.General.Product Information.display_name", Int32.MaxValue, "Display Name", "ggs_displayname", Preferences.ePrefType.text_string)]
		[Inspectable("option_ios_display_name", "Inspector_Tooltip_option_ios_display_name", 16, IsLocalised=false)]
		public string option_ios_display_name
		{
			// Expansion is applied on read, so the inspector shows the expanded text even while
			// the stored string still holds macros.
			get { return MacroExpansion.Expand((Resource as GMiOSOptions).option_ios_display_name); }
			// value.ToString() throws NullReferenceException when value is null, so clearing this
			// field needs an empty string. Only the expanded result is stored, so a macro typed
			// into the inspector is replaced at write time and the resource no longer holds the
			// macro itself.
			set { (Resource as GMiOSOptions).option_ios_display_name = MacroExpansion.Expand(value.ToString()); }
		}
		
		// Inspector: General - Product Information - Bundle Name
		[Preferences.Prefs("game.iOS.General.Product Information.bundle_name", Int32.MaxValue, "Bundle Name", "ggs_bundlename", Preferences.ePrefType.text_string, "InvalidCharString", "\\:?\"<>|@#!£$%^&(){}[], ~`;_¬+='/")]
		[Inspectable("option_ios_bundle_name", "Inspector_Tooltip_option_ios_bundle_name", 27, IsLocalised=false)]
		public string option_ios_bundle_name
		{
			// The name is stored and returned exactly as given. The attribute carries a list of
			// characters after "InvalidCharString", but this setter neither rejects nor strips any
			// of them.
			get { return (Resource as GMiOSOptions).option_ios_bundle_name; }
			set { (Resource as GMiOSOptions).option_ios_bundle_name = value; }
		}

		// Inspector: General - Product Information - Version
		[Preferences.Prefs("game.iOS.General.Product Information.version", Int32.MaxValue, "Version", "ggs_version", Preferences.ePrefType.text_string, 3)]
		[Inspectable("option_ios_version", "Inspector_Tooltip_option_ios_version", 38, IsLocalised=false)]
		public BuildVersion option_ios_version
		{
			// A new BuildVersion is built from the stored string on every read, with 4 as its
			// second argument. Changing the returned object does not touch the resource until it
			// is assigned back through the setter.
			get { return new BuildVersion((Resource as GMiOSOptions).option_ios_version, 4); }
			// The version is persisted as text via ToString, so a round trip depends on
			// BuildVersion accepting its own ToString output in the getter. A null value throws
			// here.
			set { (Resource as GMiOSOptions).option_ios_version = value.ToString(); }
		}
		
		// Inspector: General - Product Information - Build Number
		[Preferences.Prefs("game.iOS.General.Product Information.build_number", Int32.MaxValue, "Build", "ggs_build_number", Preferences.ePrefType.text_int, 0, Int32.MaxValue)]
		[Inspectable("option_ios_build_number", "Inspector_Tooltip_option_ios_build_number", 49, IsLocalised=false)]
		public int option_ios_build_number
		{
			// The int reaches the resource unchanged. The attribute passes 0 and Int32.MaxValue
			// after text_int, but this accessor does no clamping, so a negative value set from
			// code is stored as given.
			get { return (Resource as GMiOSOptions).option_ios_build_number; }
			set { (Resource as GMiOSOptions).option_ios_build_number = value; }
		}

		// Inspector: General - Product Information - App Output
		[Preferences.Prefs("game.iOS.General.Product Information.app_output", Int32.MaxValue, "App Output", "ggs_app_output", Preferences.ePrefType.text_string)]
		[Inspectable("option_ios_output_dir", "Inspector_Tooltip_option_ios_output_dir", 60, IsLocalised=false)]
		public string option_ios_output_dir
		{
			// The output directory text is stored as given, with no path normalisation or
			// existence check in this adapter.
			get { return (Resource as GMiOSOptions).option_ios_output_dir; }
			set { (Resource as GMiOSOptions).option_ios_output_dir = value; }
		}
		
		// Inspector: General - Product Information - Team ID
		[Preferences.Prefs("game.iOS.General.Product Information.team_identifier", Int32.MaxValue, "Team Identifier", "ggs_team_identifier", Preferences.ePrefType.text_string, "tooltip:ggs_team_id_tooltip")]
		[Inspectable("option_ios_team_id", "Inspector_Tooltip_option_ios_team_id", 71, IsLocalised=false)]
		public string option_ios_team_id
		{
			// The team identifier passes through untouched; this accessor neither trims nor
			// validates it, whatever the attribute's tooltip argument says.
			get { return (Resource as GMiOSOptions).option_ios_team_id; }
			set { (Resource as GMiOSOptions).option_ios_team_id = value; }
		}

		// Inspector: General - Build Settings - Minimum Version
		[Preferences.Prefs("game.iOS.General.Build Settings.option_ios_min_version", Int32.MaxValue, "Min Version", "ios_min_version", Preferences.ePrefType.text_string)]
		[Inspectable("option_ios_min_version", "Inspector_Tooltip_option_ios_min_version", 79, IsLocalised=false)]
		public string option_ios_min_version
		{
			// Unlike option_ios_version, the minimum version stays a plain string, so no
			// BuildVersion parsing or formatting is applied to it.
			get { return (Resource as GMiOSOptions).option_ios_min_version; }
			set { (Resource as GMiOSOptions).option_ios_min_version = value; }
		}
		
		// Inspector: General - Build Settings - Orientation - Allow Portrait
		[Preferences.Prefs("game.iOS.General.Build Settings.Orientation.orientation_portrait", Int32.MaxValue, "Allow Portrait Orientation", "ggs_portrait_orientation", Preferences.ePrefType.boolean)]
		[Inspectable("option_ios_orientation_portrait", "Inspector_Tooltip_option_ios_orientation_portrait", 90, IsLocalised=false)]
		public bool option_ios_orientation_portrait
		{
			// The four orientation flags are independent booleans on the resource. Nothing in this
			// adapter stops all four from being false at once.
			get { return (Resource as GMiOSOptions).option_ios_orientation_portrait; }
			set { (Resource as GMiOSOptions).option_ios_orientation_portrait = value; }
		}

		// Inspector: General - Build Settings - Orientation - Allow Portrait Flipped
		[Preferences.Prefs("game.iOS.General.Build Settings.Orientation.orientation_portrait_flipped", Int32.MaxValue, "Allow Flipped Portrait Orientation", "ggs_flipped_portrait_orientation", Preferences.ePrefType.boolean)]
		[Inspectable("option_ios_orientation_portrait_flipped", "Inspector_Tooltip_option_ios_orientation_portrait_flipped", 101, IsLocalised=false)]
		public bool option_ios_orientation_portrait_flipped
		{
			// The flipped portrait flag uses the same pass-through and writes only its own member.
			get { return (Resource as GMiOSOptions).option_ios_orientation_portrait_flipped; }
			set { (Resource as GMiOSOptions).option_ios_orientation_portrait_flipped = value; }
		}
		
		// Inspector: General - Build Settings - Orientation - Allow Landscape
		[Preferences.Prefs("game.iOS.General.Build Settings.Orientation.orientation_landscape_left", Int32.MaxValue, "Allow Landscape Orientation", "ggs_landscape_orientation", Preferences.ePrefType.boolean)]
		[Inspectable("option_ios_orientation_landscape", "Inspector_Tooltip_option_ios_orientation_landscape", 112, IsLocalised=false)]
		public bool option_ios_orientation_landscape
		{
			// The preference path ends in orientation_landscape_left while the property and
			// resource member say landscape. This attribute alone ties them together, so the path
			// and the member have to change together to stay paired.
			get { return (Resource as GMiOSOptions).option_ios_orientation_landscape; }
			set { (Resource as GMiOSOptions).option_ios_orientation_landscape = value; }
		}
		
		// Inspector: General - Build Settings - Orientation - Allow Landscape Flipped
		[Preferences.Prefs("game.iOS.General.Build Settings.Orientation.orientation_landscape_right", Int32.MaxValue, "Allow Flipped Landscape Orientation", "ggs_flipped_landscape_orientation", Preferences.ePrefType.boolean)]
		[Inspectable("option_ios_orientation_landscape_flipped", "Inspector_Tooltip_option_ios_orientation_landscape_flipped", 123, IsLocalised=false)]
		public bool option_ios_orientation_landscape_flipped
		{
			// This flag is paired with orientation_landscape_right in the same way the unflipped
			// flag is paired with orientation_landscape_left.
			get { return (Resource as GMiOSOptions).option_ios_orientation_landscape_flipped; }
			set { (Resource as GMiOSOptions).option_ios_orientation_landscape_flipped = value; }
		}

		// Inspector: General - Build Settings - Devices
		[Preferences.Prefs("game.iOS.General.Build Settings.devices", Int32.MaxValue, "Device Support", "ggs_device_support", Preferences.ePrefType.Enum, "ggs_ios_devices_iphone_and_touch", "ggs_ios_devices_ipad", "ggs_both")]
		[Inspectable("option_ios_devices", "Inspector_Tooltip_option_ios_devices", 134, IsLocalised=false)]
		public int option_ios_devices
		{
			// The value is stored as an int, while the attribute gives three string arguments for
			// an Enum preference. No range check is made here, so a value outside those choices is
			// written as given.
			get { return (Resource as GMiOSOptions).option_ios_devices; }
			set { (Resource as GMiOSOptions).option_ios_devices = value; }
		}

		// Inspector: General - Defer home indicator
		[Preferences.Prefs("game.iOS.General.option_ios_defer_home_indicator", Int32.MaxValue, "Defer Home Indicator Input", "ggs_ios_defer_home_indicator", Preferences.ePrefType.boolean)]
		[Inspectable("option_ios_defer_home_indicator", "Inspector_Tooltip_option_ios_defer_home_indicator", 145, IsLocalised=false)]
		public bool option_ios_defer_home_indicator
		{
			// A plain boolean pass-through; setting it has no other effect inside the adapter.
			get { return (Resource as GMiOSOptions).option_ios_defer_home_indicator; }
			set { (Resource as GMiOSOptions).option_ios_defer_home_indicator = value; }
		}

		// Inspector: General - Broadcast Networking
		[Preferences.Prefs("game.iOS.General.option_ios_enable_broadcast", Int32.MaxValue, "Enable broadcast networking", "ggs_ios_enable_broadcast", Preferences.ePrefType.boolean)]
		[Inspectable("option_ios_enable_broadcast", "Inspector_Tooltip_option_ios_enable_broadcast", 156, IsLocalised=false)]
		public bool option_ios_enable_broadcast
		{
			// Toggling this changes only the resource member; no other property here reads it.
			get { return (Resource as GMiOSOptions).option_ios_enable_broadcast; }
			set { (Resource as GMiOSOptions).option_ios_enable_broadcast = value; }
		}

		/* Icons tab */
		
		// Inspector: Icons - App Icon - iPhone - 120
		[Preferences.Prefs("game.iOS.Icons.App Icon.iPhone.120", 120, "120x120 Icon", "ggs_icon_iphone_app_120", Preferences.ePrefType.image_path, 120, 120, "icons\\app\\iphone_120.png", "", true, "icon")]
		[Inspectable("option_ios_icon_iphone_app_120", "Inspector_Tooltip_option_ios_icon_iphone_app_120", 167, IsLocalised=false)]
		public string option_ios_icon_iphone_app_120
		{
			// Each icon property stores an image path string as given. The pixel size, default
			// file and flags appear only in the attribute, and these accessors never check that
			// the file exists or has those dimensions.
			get { return (Resource as GMiOSOptions).option_ios_icon_iphone_app_120; }
			set { (Resource as GMiOSOptions).option_ios_icon_iphone_app_120 = value; }
		}
		
		// Inspector: Icons - App Icon - iPhone - 180
		[Preferences.Prefs("game.iOS.Icons.App Icon.iPhone.180", 180, "180x180 Icon", "ggs_icon_iphone_app_180", Preferences.ePrefType.image_path, 180, 180, "icons\\app\\iphone_180.png", "", true, "icon")]
		[Inspectable("option_ios_icon_iphone_app_180", "Inspector_Tooltip_option_ios_icon_iphone_app_180", 178, IsLocalised=false)]
		public string option_ios_icon_iphone_app_180
		{
			// Same pass-through as the 120 icon; the attribute gives 180 for both dimensions and a
			// default file of its own.
			get { return (Resource as GMiOSOptions).option_ios_icon_iphone_app_180; }
			set { (Resource as GMiOSOptions).option_ios_icon_iphone_app_180 = value; }
		}
		
		// Inspector: Icons - App Icon - iPad - 76
		[Preferences.Prefs("game.iOS.Icons.App Icon.iPad.76", 76, "76x76 Icon", "ggs_icon_ipad_app_76", Preferences.ePrefType.image_path, 76, 76, "icons\\app\\ipad_76.png", "", true, "icon")]
		[Inspectable("option_ios_icon_ipad_app_76", "Inspector_Tooltip_option_ios_icon_ipad_app_76", 189, IsLocalised=false)]
		public string option_ios_icon_ipad_app_76
		{
			// The iPad app icons are separate members from the iPhone ones, so setting an iPhone
			// icon leaves these paths untouched.
			get { return (Resource as GMiOSOptions).option_ios_icon_ipad_app_76; }
			set { (Resource as GMiOSOptions).option_ios_icon_ipad_app_76 = value; }
		}

		// Inspector: Icons - App Icon - iPad - 152
		[Preferences.Prefs("game.iOS.Icons.App Icon.iPad.152", 152, "152x152 Icon", "ggs_icon_ipad_app_152", Preferences.ePrefType.image_path, 152, 152, "icons\\app\\ipad_152.png", "", true, "icon")]
		[Inspectable("option_ios_icon_ipad_app_152", "Inspector_Tooltip_option_ios_icon_ipad_app_152", 200, IsLocalised=false)]
		public string option_ios_icon_ipad_app_152
		{
			// The 152 size lives only in the attribute and is not enforced when the path is set.
			get { return (Resource as GMiOSOptions).option_ios_icon_ipad_app_152; }
			set { (Resource as GMiOSOptions).option_ios_icon_ipad_app_152 = value; }
		}

		// Inspector: Icons - App Icon - iPad Pro - 167
		[Preferences.Prefs("game.iOS.Icons.App Icon.iPad Pro.167", 76, "167x167 Icon", "ggs_icon_ipad_pro_app_167", Preferences.ePrefType.image_path, 167, 167, "icons\\app\\ipad_pro_167.png", "", true, "icon")]
		[Inspectable("option_ios_icon_ipad_pro_app_167", "Inspector_Tooltip_option_ios_icon_ipad_pro_app_167", 211, IsLocalised=false)]
		public string option_ios_icon_ipad_pro_app_167
		{
			// The attribute pairs the 167 dimensions with its own default path; the accessor is
			// the same pass-through as the other icons.
			get { return (Resource as GMiOSOptions).option_ios_icon_ipad_pro_app_167; }
			set { (Resource as GMiOSOptions).option_ios_icon_ipad_pro_app_167 = value; }
		}

		// Inspector: Icons - Notification - iPhone - 40
		[Preferences.Prefs("game.iOS.Icons.Notification.iPhone.40", 40, "40x40 Icon", "ggs_icon_iphone_notification_40", Preferences.ePrefType.image_path, 40, 40, "icons\\notification\\iphone_40.png", "", true, "icon")]
		[Inspectable("option_ios_icon_iphone_notification_40", "Inspector_Tooltip_option_ios_icon_iphone_notification_40", 222, IsLocalised=false)]
		public string option_ios_icon_iphone_notification_40
		{
			// Notification icons follow the same pattern: a path string goes in and the same
			// string comes out.
			get { return (Resource as GMiOSOptions).option_ios_icon_iphone_notification_40; }
			set { (Resource as GMiOSOptions).option_ios_icon_iphone_notification_40 = value; }
		}
		
		// Inspector: Icons - Notification - iPhone - 60
		[Preferences.Prefs("game.iOS.Icons.Notification.iPhone.60", 60, "60x60 Icon", "ggs_icon_iphone_notification_60", Preferences.ePrefType.image_path, 60, 60, "icons\\notification\\iphone_60.png", "", true, "icon")]
		[Inspectable("option_ios_icon_iphone_notification_60", "Inspector_Tooltip_option_ios_icon_iphone_notification_60", 233, IsLocalised=false)]
		public string option_ios_icon_iphone_notification_60
		{
			// The 60 notification path is kept apart from the 40 one, so each size must be set on
			// its own.
			get { return (Resource as GMiOSOptions).option_ios_icon_iphone_notification_60; }
			set { (Resource as GMiOSOptions).option_ios_icon_iphone_notification_60 = value; }
		}
		
		// Inspector: Icons - Notification - iPad - 20
		[Preferences.Prefs("game.iOS.Icons.Notification.iPad.20", 20, "20x20 Icon", "ggs_icon_ipad_notification_20", Preferences.ePrefType.image_path, 20, 20, "icons\\notification\\ipad_20.png", "", true, "icon")]
		[Inspectable("option_ios_icon_ipad_notification_20", "Inspector_Tooltip_option_ios_icon_ipad_notification_20", 244, IsLocalised=false)]
		public string option_ios_icon_ipad_notification_20
		{
			// The iPad 20 and iPad 40 notification icons are distinct members. The iPad 40 entry
			// also does not share storage with the iPhone 40 entry of the same size.
			get { return (Resource as GMiOSOptions).option_ios_icon_ipad_notification_20; }
			set { (Resource as GMiOSOptions).option_ios_icon_ipad_notification_20 = value; }
		}

		// Inspector: Icons - Notification - iPad - 40
		[Preferences.Prefs("game.iOS.Icons.Notification.iPad.40", 40, "40x40 Icon", "ggs_icon_ipad_notification_40", Preferences.ePrefType.image_path, 40, 40, "icons\\notification\\ipad_40.png", "", true, "icon")]
		[Inspectable("option_ios_icon_ipad_notification_40", "Inspector_Tooltip_option_ios_icon_ipad_notification_40", 255, IsLocalised=false)]
		public string option_ios_icon_ipad_notification_40
		{
			// The iPad 40 notification icon is separate from the iPad 40 spotlight icon further
			// down, though the sizes match. Each keeps its own path and default file.
			get { return (Resource as GMiOSOptions).option_ios_icon_ipad_notification_40; }
			set { (Resource as GMiOSOptions).option_ios_icon_ipad_notification_40 = value; }
		}

		// Inspector: Icons - Spotlight - iPhone - 80
		[Preferences.Prefs("game.iOS.Icons.Spotlight.iPhone.80", 80, "80x80 Icon", "ggs_icon_iphone_spotlight_80", Preferences.ePrefType.image_path, 80, 80, "icons\\spotlight\\iphone_80.png", "", true, "icon")]
		[Inspectable("option_ios_icon_iphone_spotlight_80", "Inspector_Tooltip_option_ios_icon_iphone_spotlight_80", 266, IsLocalised=false)]
		public string option_ios_icon_iphone_spotlight_80
		{
			// Spotlight icons use the same path-string pass-through, with one resource member per
			// size.
			get { return (Resource as GMiOSOptions).option_ios_icon_iphone_spotlight_80; }
			set { (Resource as GMiOSOptions).option_ios_icon_iphone_spotlight_80 = value; }
		}
		
		// Inspector: Icons - Spotlight - iPhone - 120
		[Preferences.Prefs("game.iOS.Icons.Spotlight.iPhone.120", 120, "120x120 Icon", "ggs_icon_iphone_spotlight_120", Preferences.ePrefType.image_path, 120, 120, "icons\\spotlight\\iphone_120.png", "", true, "icon")]
		[Inspectable("option_ios_icon_iphone_spotlight_120", "Inspector_Tooltip_option_ios_icon_iphone_spotlight_120", 277, IsLocalised=false)]
		public string option_ios_icon_iphone_spotlight_120
		{
			// The spotlight iPhone 120 and app iPhone 120 icons are different members with
			// different default paths, so this adapter shares no image between them.
			get { return (Resource as GMiOSOptions).option_ios_icon_iphone_spotlight_120; }
			set { (Resource as GMiOSOptions).option_ios_icon_iphone_spotlight_120 = value; }
		}
		
		// Inspector: Icons - Spotlight - iPad - 40
		[Preferences.Prefs("game.iOS.Icons.Spotlight.iPad.40", 40, "40x40 Icon", "ggs_icon_ipad_spotlight_40", Preferences.ePrefType.image_path, 40, 40, "icons\\spotlight\\ipad_40.png", "", true, "icon")]
		[Inspectable("option_ios_icon_ipad_spotlight_40", "Inspector_Tooltip_option_ios_icon_ipad_spotlight_40", 288, IsLocalised=false)]
		public string option_ios_icon_ipad_spotlight_40
		{
			// The iPad spotlight 40 path is stored untouched, independent of the notification icon
			// of the same size.
			get { return (Resource as GMiOSOptions).option_ios_icon_ipad_spotlight_40; }
			set { (Resource as GMiOSOptions).option_ios_icon_ipad_spotlight_40 = value; }
		}
		
		// Inspector: Icons - Spotlight - iPad - 80
		[Preferences.Prefs("game.iOS.Icons.Spotlight.iPad.80", 80, "80x80 Icon", "ggs_icon_ipad_spotlight_80", Preferences.ePrefType.image_path, 80, 80, "icons\\spotlight\\ipad_80.png", "", true, "icon")]
		[Inspectable("option_ios_icon_ipad_spotlight_80", "Inspector_Tooltip_option_ios_icon_ipad_spotlight_80", 299, IsLocalised=false)]
		public string option_ios_icon_ipad_spotlight_80
		{
			// The largest iPad spotlight entry stores the same way; no scaling from the 40 entry
			// happens here.
			get { return (Resource as GMiOSOptions).option_ios_icon_ipad_spotlight_80; }
			set { (Resource as GMiOSOptions).option_ios_icon_ipad_spotlight_80 = value; }
		}

		// Inspector: Icons - Settings - iPhone - 58
		[Preferences.Prefs("game.iOS.Icons.Settings.iPhone.58", 58, "58x58 Icon", "ggs_icon_iphone_settings_58", Preferences.ePrefType.image_path, 58, 58, "icons\\settings\\iphone_58.png", "", true, "icon")]
		[Inspectable("option_ios_icon_iphone_settings_58", "Inspector_Tooltip_option_ios_icon_iphone_settings_58", 310, IsLocalised=false)]
		public string option_ios_icon_iphone_settings_58
		{
			// Settings icons repeat the pattern. The 58 size appears here for iPhone and below for
			// iPad as two separate members.
			get { return (Resource as GMiOSOptions).option_ios_icon_iphone_settings_58; }
			set { (Resource as GMiOSOptions).option_ios_icon_iphone_settings_58 = value; }
		}
		
		// Inspector: Icons - Settings - iPhone - 87
		[Preferences.Prefs("game.iOS.Icons.Settings.iPhone.87", 87, "87x87 Icon", "ggs_icon_iphone_settings_87", Preferences.ePrefType.image_path, 87, 87, "icons\\settings\\iphone_87.png", "", true, "icon")]
		[Inspectable("option_ios_icon_iphone_settings_87", "Inspector_Tooltip_option_ios_icon_iphone_settings_87", 321, IsLocalised=false)]
		public string option_ios_icon_iphone_settings_87
		{
			// The 87 settings icon is a plain path pass-through with its own default file.
			get { return (Resource as GMiOSOptions).option_ios_icon_iphone_settings_87; }
			set { (Resource as GMiOSOptions).option_ios_icon_iphone_settings_87 = value; }
		}
		
		// Inspector: Icons - Settings - iPad - 29
		[Preferences.Prefs("game.iOS.Icons.Settings.iPad.29", 29, "29x29 Icon", "ggs_icon_ipad_settings_29", Preferences.ePrefType.image_path, 29, 29, "icons\\settings\\ipad_29.png", "", true, "icon")]
		[Inspectable("option_ios_icon_ipad_settings_29", "Inspector_Tooltip_option_ios_icon_ipad_settings_29", 332, IsLocalised=false)]
		public string option_ios_icon_ipad_settings_29
		{
			// The iPad 29 settings icon is stored as given; this accessor makes no size check
			// against 29.
			get { return (Resource as GMiOSOptions).option_ios_icon_ipad_settings_29; }
			set { (Resource as GMiOSOptions).option_ios_icon_ipad_settings_29 = value; }
		}
		
		// Inspector: Icons - Settings - iPad - 58
		[Preferences.Prefs("game.iOS.Icons.Settings.iPad.58", 58, "58x58 Icon", "ggs_icon_ipad_settings_58", Preferences.ePrefType.image_path, 58, 58, "icons\\settings\\ipad_58.png", "", true, "icon")]
		[Inspectable("option_ios_icon_ipad_settings_58", "Inspector_Tooltip_option_ios_icon_ipad_settings_58", 343, IsLocalised=false)]
		public string option_ios_icon_ipad_settings_58
		{
			// The iPad 58 settings path is independent of the iPhone 58 entry above, so setting
			// one leaves the other as it was.
			get { return (Resource as GMiOSOptions).option_ios_icon_ipad_settings_58; }
			set { (Resource as GMiOSOptions).option_ios_icon_ipad_settings_58 = value; }
		}

		// Inspector: Icons - iTunes Artwork - 1024
		[Preferences.Prefs("game.iOS.Icons.iTunes Artwork.1024", 1024, "1024x1024 Icon", "ggs_icon_itunes_artwork_1024", Preferences.ePrefType.image_path, 1024, 1024, "icons\\itunes\\itunes_1024.png", "", "dont_check_alpha", "icon")]
		[Inspectable("option_ios_icon_itunes_artwork_1024", "Inspector_Tooltip_option_ios_icon_itunes_artwork_1024", 354, IsLocalised=false)]
		public string option_ios_icon_itunes_artwork_1024
		{
			// Where the other icons pass true, this attribute passes "dont_check_alpha". The
			// accessor still stores the path unchanged.
			get { return (Resource as GMiOSOptions).option_ios_icon_itunes_artwork_1024; }
			set { (Resource as GMiOSOptions).option_ios_icon_itunes_artwork_1024 = value; }
		}

		/* Images tab */

		// Inspector: Images - Background Colour
		[Preferences.Prefs("game.iOS.Images.background_colour", 0, "Background draw colour", "PlatformImage_BorderColour", Preferences.ePrefType.colour)]
		[Inspectable("option_ios_splashscreen_background_colour", "Inspector_Tooltip_option_ios_splashscreen_background_colour", 365, IsLocalised=false)]
		public Colour option_ios_splashscreen_background_colour
		{
			// A new Colour wraps the stored value on each read. The setter stores value.Value
			// back, so the resource keeps the raw value rather than the Colour object.
			get { return new Colour((Resource as GMiOSOptions).option_ios_splashscreen_background_colour); }
			set { (Resource as GMiOSOptions).option_ios_splashscreen_background_colour = value.Value; }
		}

		// Inspector: Images - Launchscreen Image
		[Preferences.Prefs("game.iOS.Images.launchscreen", 0, "Launchscreen Image", "ggs_ios_launchscreen", Preferences.ePrefType.image_path, -1, -1, "splash\\launchscreen.png")]
		[Inspectable("option_ios_launchscreen_image", "Inspector_Tooltip_option_ios_launchscreen_image", 376, IsLocalised=false)]
		public string option_ios_launchscreen_image
		{
			// The launchscreen path is stored as given. The attribute passes -1 for both
			// dimensions, where the icons pass fixed sizes.
			get { return (Resource as GMiOSOptions).option_ios_launchscreen_image; }
			set { (Resource as GMiOSOptions).option_ios_launchscreen_image = value; }
		}

		// Inspector: Images - Launchscreen Image Landscape
		[Preferences.Prefs("game.iOS.Images.launchscreen_landscape", 0, "Launchscreen Landscape Image", "ggs_ios_launchscreen_landscape", Preferences.ePrefType.image_path, -1, -1, "splash\\launchscreen-landscape.png")]
		[Inspectable("option_ios_launchscreen_image_landscape", "Inspector_Tooltip_option_ios_launchscreen_image_landscape", 387, IsLocalised=false)]
		public string option_ios_launchscreen_image_landscape
		{
			// The landscape launchscreen is its own member with its own default file, independent
			// of the portrait image.
			get { return (Resource as GMiOSOptions).option_ios_launchscreen_image_landscape; }
			set { (Resource as GMiOSOptions).option_ios_launchscreen_image_landscape = value; }
		}

		// Inspector: Images - Fill Type
		[Preferences.Prefs("game.iOS.Images.launchscreen_fill", Int32.MaxValue, "Fill Type", "ggs_launchscreen_fill", Preferences.ePrefType.Enum, "ListBoxEnum_eImageGenerationType_KeepAspectRatio", "ListBoxEnum_eImageGenerationType_CropToFit", "ListBoxEnum_eImageGenerationType_Stretch")]
		[Inspectable("option_ios_launchscreen_fill", "Inspector_Tooltip_option_ios_launchscreen_fill", 398, IsLocalised=false)]
		public int option_ios_launchscreen_fill
		{
			// Like option_ios_devices, the fill type is an int stored with no range check; the
			// attribute lists three string arguments for it.
			get { return (Resource as GMiOSOptions).option_ios_launchscreen_fill; }
			set { (Resource as GMiOSOptions).option_ios_launchscreen_fill = value; }
		}

		/* Graphics tab */

		// Inspector: Graphics - Options - Interpolate Pixels
		[Preferences.Prefs("game.iOS.Graphics.Options.interpolate_pixels", Int32.MaxValue, "Interpolate colours between pixels", "ggs_interpolate_pixels", Preferences.ePrefType.boolean)]
		[Inspectable("option_ios_interpolate_pixels", "Inspector_Tooltip_option_ios_interpolate_pixels", 409, IsLocalised=false)]
		public bool option_ios_interpolate_pixels
		{
			// A boolean pass-through; the adapter applies nothing else when it changes.
			get { return (Resource as GMiOSOptions).option_ios_interpolate_pixels; }
			set { (Resource as GMiOSOptions).option_ios_interpolate_pixels = value; }
		}

		// Inspector: Graphics - Options - Half iPad 1 Texture Sizes
		[Preferences.Prefs("game.iOS.Graphics.Options.half_ipad1_textures", Int32.MaxValue, "Half iPad1 Texture Sizes", "ggs_half_ipad1_textures", Preferences.ePrefType.boolean)]
		[Inspectable("option_ios_half_ipad1_textures", "Inspector_Tooltip_option_ios_half_ipad1_textures", 420, IsLocalised=false)]
		public bool option_ios_half_ipad1_textures
		{
			// The same boolean pass-through, independent of the scale and interpolation settings.
			get { return (Resource as GMiOSOptions).option_ios_half_ipad1_textures; }
			set { (Resource as GMiOSOptions).option_ios_half_ipad1_textures = value; }
		}

		// Inspector: Graphics - Options - Scale
		[Preferences.Prefs("game.iOS.Graphics.Options.scale", Int32.MaxValue, "Scaling", "ggs_scaling", Preferences.ePrefType.Enum, "ggs_graphics_scale_keepaspectratio", "ggs_graphics_scale_fullscale")]
		[Inspectable("option_ios_scale", "Inspector_Tooltip_option_ios_scale", 431, IsLocalised=false)]
		public int option_ios_scale
		{
			// Scale is an int for which the attribute lists two string arguments. Values outside
			// those are not rejected here.
			get { return (Resource as GMiOSOptions).option_ios_scale; }
			set { (Resource as GMiOSOptions).option_ios_scale = value; }
		}

		// Inspector: Texture Page Information
		[Preferences.Prefs("game.iOS.Graphics.Options.texture_page", Int32.MaxValue, "Texture Page Size", "ggs_texturepage_size", Preferences.ePrefType.texture_page_gadget, "ios", "256x256", "512x512", "1024x1024", "2048x2048", "4096x4096")]
		[Inspectable("option_ios_texture_page", "Inspector_Tooltip_option_ios_texture_page", 442, IsLocalised=false)]
		public string option_ios_texture_page
		{
			// The texture page is kept as a string and not parsed into numbers. The attribute
			// lists "ios" and sizes such as "1024x1024", but this setter accepts any string.
			get { return (Resource as GMiOSOptions).option_ios_texture_page; }
			set { (Resource as GMiOSOptions).option_ios_texture_page = value; }
		}

		/// <summary>
		/// The body runs after base(_res) and goes through Resource. The resource passed in
		/// therefore has to be a GMiOSOptions, or the first statement throws
		/// NullReferenceException.
		/// </summary>
		public GMiOSOptionsAdapter(ResourceBase _res) : base(_res)
		{
			// The getter expands the stored name, Expand runs on that result, and the setter
			// expands once more before storing. For example, a stored name containing a macro is
			// held in the resource as its expanded text once the adapter exists, so creating the
			// adapter rewrites the resource's display name.
			option_ios_display_name = MacroExpansion.Expand(option_ios_display_name);
		}
	}
}
