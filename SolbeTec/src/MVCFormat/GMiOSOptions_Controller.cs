/*
 * Exposes the iOS build options of a game project as typed properties that an inspector and a
 * preferences system can find through attributes. Each property reads its value straight from the
 * GMiOSOptions_Model held by the controller and writes back to it. Writes are ignored while that
 * model's locked flag is set. Each property carries an Inspectable attribute and a Prefs
 * attribute. Together they give a tooltip key, a dotted preference path, a display label, a
 * localisation key, a value kind and, for some kinds, extra arguments. The private objectModel
 * accessor and the view accessor cast the shared m_pObject to the iOS-specific model and view
 * types, so every property depends on that object being a GMiOSOptions_Model.
 */
namespace SolbeTec.MVCFormat
{
	using System;
	using SolbeTec.Core;
	using SolbeTec.Core.Utils;
	using SolbeTec.Utils;
	using SolbeTec.Inspector;
	using SolbeTec.Core.Utils.Preferences;

	/// <summary>
	/// Registers the controller with the inspector under the name GMiOSOptions; IsLocalised is
	/// false here and on every property below, so the name strings are passed as given.
	/// </summary>
	[Inspectable("GMiOSOptions", null, 1382, IsLocalised = false)]
	public class GMiOSOptions_Controller : GMOptionsBase_Controller
	{

		#region // Prefs

		/// <summary>
		/// Every property in this region follows the same pattern: the getter returns the model
		/// field and the setter writes it only when objectModel.locked is false. When the model is
		/// locked, an assignment is dropped silently, with no exception or return signal, so
		/// callers must re-read the property to see whether the change took effect.
		/// </summary>
		[Inspectable("option_ios_display_name", "Inspector_Tooltip_option_ios_display_name", 1411, IsLocalised = false)]
		[Prefs("game.iOS.General.Product Information.display_name", int.MaxValue, "Display Name", "ggs_displayname", ePrefType.text_string)]
		public string option_ios_display_name { get { return this.objectModel.option_ios_display_name; } set { if (!this.objectModel.locked) this.objectModel.option_ios_display_name = value; } }


		/// <summary>
		/// A text_filtered preference whose extra arguments are a key named InvalidCharString and a
		/// verbatim string listing characters. The doubled quote inside the @-string is a single
		/// literal quote character. The setter itself does no filtering, so any value assigned in
		/// code reaches the model unchanged when it is unlocked.
		/// </summary>
		[Inspectable("option_ios_bundle_name", "Inspector_Tooltip_option_ios_bundle_name", 1422, IsLocalised = false)]
		[Prefs("game.iOS.General.Product Information.bundle_name", int.MaxValue, "Bundle Name", "ggs_bundlename", ePrefType.text_filtered, "InvalidCharString", @"\:?""<>|@#!£$%^&(){}[], ~`;_¬+='/")]
		public string option_ios_bundle_name { get { return this.objectModel.option_ios_bundle_name; } set { if (!this.objectModel.locked) this.objectModel.option_ios_bundle_name = value; } }


		/// <summary>
		/// Unlike the other text fields, this value is a BuildVersion object rather than a string,
		/// and its Prefs attribute passes an extra argument of 3. The setter stores the reference
		/// it is given.
		/// </summary>
		[Inspectable("option_ios_version", "Inspector_Tooltip_option_ios_version", 1433, IsLocalised = false)]
		[Prefs("game.iOS.General.Product Information.version", int.MaxValue, "Version", "ggs_version", ePrefType.text_string, 3)]
		public BuildVersion option_ios_version { get { return this.objectModel.option_ios_version; } set { if (!this.objectModel.locked) this.objectModel.option_ios_version = value; } }


		/// <summary>
		/// Holds the output path as a plain string; nothing in this controller checks or normalises
		/// the path before storing it.
		/// </summary>
		[Inspectable("option_ios_output_dir", "Inspector_Tooltip_option_ios_output_dir", 1444, IsLocalised = false)]
		[Prefs("game.iOS.General.Product Information.app_output", int.MaxValue, "App Output", "ggs_app_output", ePrefType.text_string)]
		public string option_ios_output_dir { get { return this.objectModel.option_ios_output_dir; } set { if (!this.objectModel.locked) this.objectModel.option_ios_output_dir = value; } }


		/// <summary>
		/// The extra argument prefixed with "tooltip:" names a separate localisation key for this
		/// field's tooltip, in addition to the Inspector_Tooltip_ key given to Inspectable.
		/// </summary>
		[Inspectable("option_ios_team_id", "Inspector_Tooltip_option_ios_team_id", 1455, IsLocalised = false)]
		[Prefs("game.iOS.General.Product Information.team_identifier", int.MaxValue, "Team Identifier", "ggs_team_identifier", ePrefType.text_string, "tooltip:ggs_team_id_tooltip")]
		public string option_ios_team_id { get { return this.objectModel.option_ios_team_id; } set { if (!this.objectModel.locked) this.objectModel.option_ios_team_id = value; } }


		/// <summary>
		/// The four orientation flags are independent booleans, and no code here stops all four
		/// from being false at once.
		/// </summary>
		[Inspectable("option_ios_orientation_portrait", "Inspector_Tooltip_option_ios_orientation_portrait", 1466, IsLocalised = false)]
		[Prefs("game.iOS.General.Build Settings.Orientation.orientation_portrait", int.MaxValue, "Allow Portrait Orientation", "ggs_portrait_orientation", ePrefType.boolean)]
		public bool option_ios_orientation_portrait { get { return this.objectModel.option_ios_orientation_portrait; } set { if (!this.objectModel.locked) this.objectModel.option_ios_orientation_portrait = value; } }


		[Inspectable("option_ios_orientation_portrait_flipped", "Inspector_Tooltip_option_ios_orientation_portrait_flipped", 1477, IsLocalised = false)]
		[Prefs("game.iOS.General.Build Settings.Orientation.orientation_portrait_flipped", int.MaxValue, "Allow Flipped Portrait Orientation", "ggs_flipped_portrait_orientation", ePrefType.boolean)]
		public bool option_ios_orientation_portrait_flipped { get { return this.objectModel.option_ios_orientation_portrait_flipped; } set { if (!this.objectModel.locked) this.objectModel.option_ios_orientation_portrait_flipped = value; } }


		/// <summary>
		/// The preference path ends in orientation_landscape_left while the property is named
		/// option_ios_orientation_landscape. The stored key comes from the string, not the property
		/// name, so renaming either one does not rename the other.
		/// </summary>
		[Inspectable("option_ios_orientation_landscape", "Inspector_Tooltip_option_ios_orientation_landscape", 1488, IsLocalised = false)]
		[Prefs("game.iOS.General.Build Settings.Orientation.orientation_landscape_left", int.MaxValue, "Allow Landscape Orientation", "ggs_landscape_orientation", ePrefType.boolean)]
		public bool option_ios_orientation_landscape { get { return this.objectModel.option_ios_orientation_landscape; } set { if (!this.objectModel.locked) this.objectModel.option_ios_orientation_landscape = value; } }


		/// <summary>
		/// Paired with the property above, this flag is stored under orientation_landscape_right.
		/// </summary>
		[Inspectable("option_ios_orientation_landscape_flipped", "Inspector_Tooltip_option_ios_orientation_landscape_flipped", 1499, IsLocalised = false)]
		[Prefs("game.iOS.General.Build Settings.Orientation.orientation_landscape_right", int.MaxValue, "Allow Flipped Landscape Orientation", "ggs_flipped_landscape_orientation", ePrefType.boolean)]
		public bool option_ios_orientation_landscape_flipped { get { return this.objectModel.option_ios_orientation_landscape_flipped; } set { if (!this.objectModel.locked) this.objectModel.option_ios_orientation_landscape_flipped = value; } }


		/// <summary>
		/// Stored as a plain int, while the Prefs attribute lists three label keys for the choices.
		/// The setter does not range-check, so a value outside those three passes straight into the
		/// model.
		/// </summary>
		[Inspectable("option_ios_devices", "Inspector_Tooltip_option_ios_devices", 1510, IsLocalised = false)]
		[Prefs("game.iOS.General.Build Settings.devices", int.MaxValue, "Device Support", "ggs_device_support", ePrefType.Enum, "ggs_ios_devices_iphone_and_touch", "ggs_ios_devices_ipad", "ggs_both")]
		public int option_ios_devices { get { return this.objectModel.option_ios_devices; } set { if (!this.objectModel.locked) this.objectModel.option_ios_devices = value; } }


		/// <summary>
		/// Its preference path sits directly under game.iOS.General and reuses the property name as
		/// the last segment, unlike the grouped Product Information and Build Settings paths above.
		/// </summary>
		[Inspectable("option_ios_defer_home_indicator", "Inspector_Tooltip_option_ios_defer_home_indicator", 1521, IsLocalised = false)]
		[Prefs("game.iOS.General.option_ios_defer_home_indicator", int.MaxValue, "Defer Home Indicator Input", "ggs_ios_defer_home_indicator", ePrefType.boolean)]
		public bool option_ios_defer_home_indicator { get { return this.objectModel.option_ios_defer_home_indicator; } set { if (!this.objectModel.locked) this.objectModel.option_ios_defer_home_indicator = value; } }


		/// <summary>
		/// Icon entries use the multi_image kind with extra arguments for width and height, a
		/// relative default file path, an empty string, false and the tag "icon". The property only
		/// holds a string; the image itself is not loaded or checked here.
		/// </summary>
		[Inspectable("option_ios_icon_iphone_app_120", "Inspector_Tooltip_option_ios_icon_iphone_app_120", 1532, IsLocalised = false)]
		[Prefs("game.iOS.Icons.App Icon.iPhone.120", 120, "120x120 Icon", "ggs_icon_iphone_app_120", ePrefType.multi_image, 120, 120, @"icons\app\iphone_120.png", "", false, "icon")]
		public string option_ios_icon_iphone_app_120 { get { return this.objectModel.option_ios_icon_iphone_app_120; } set { if (!this.objectModel.locked) this.objectModel.option_ios_icon_iphone_app_120 = value; } }


		[Inspectable("option_ios_icon_iphone_app_180", "Inspector_Tooltip_option_ios_icon_iphone_app_180", 1543, IsLocalised = false)]
		[Prefs("game.iOS.Icons.App Icon.iPhone.180", 180, "180x180 Icon", "ggs_icon_iphone_app_180", ePrefType.multi_image, 180, 180, @"icons\app\iphone_180.png", "", false, "icon")]
		public string option_ios_icon_iphone_app_180 { get { return this.objectModel.option_ios_icon_iphone_app_180; } set { if (!this.objectModel.locked) this.objectModel.option_ios_icon_iphone_app_180 = value; } }


		[Inspectable("option_ios_icon_ipad_app_76", "Inspector_Tooltip_option_ios_icon_ipad_app_76", 1554, IsLocalised = false)]
		[Prefs("game.iOS.Icons.App Icon.iPad.76", 76, "76x76 Icon", "ggs_icon_ipad_app_76", ePrefType.multi_image, 76, 76, @"icons\app\ipad_76.png", "", false, "icon")]
		public string option_ios_icon_ipad_app_76 { get { return this.objectModel.option_ios_icon_ipad_app_76; } set { if (!this.objectModel.locked) this.objectModel.option_ios_icon_ipad_app_76 = value; } }


		[Inspectable("option_ios_icon_ipad_app_152", "Inspector_Tooltip_option_ios_icon_ipad_app_152", 1565, IsLocalised = false)]
		[Prefs("game.iOS.Icons.App Icon.iPad.152", 152, "152x152 Icon", "ggs_icon_ipad_app_152", ePrefType.multi_image, 152, 152, @"icons\app\ipad_152.png", "", false, "icon")]
		public string option_ios_icon_ipad_app_152 { get { return this.objectModel.option_ios_icon_ipad_app_152; } set { if (!this.objectModel.locked) this.objectModel.option_ios_icon_ipad_app_152 = value; } }


		/// <summary>
		/// Its width and height arguments are 167 by 167 and its label says 167x167, while the
		/// number right after the path is 76.
		/// </summary>
		[Inspectable("option_ios_icon_ipad_pro_app_167", "Inspector_Tooltip_option_ios_icon_ipad_pro_app_167", 1576, IsLocalised = false)]
		[Prefs("game.iOS.Icons.App Icon.iPad Pro.167", 76, "167x167 Icon", "ggs_icon_ipad_pro_app_167", ePrefType.multi_image, 167, 167, @"icons\app\ipad_pro_167.png", "", false, "icon")]
		public string option_ios_icon_ipad_pro_app_167 { get { return this.objectModel.option_ios_icon_ipad_pro_app_167; } set { if (!this.objectModel.locked) this.objectModel.option_ios_icon_ipad_pro_app_167 = value; } }


		/// <summary>
		/// The notification, spotlight and settings icons below repeat the same argument layout as
		/// the app icons, each with its own relative default path under icons\.
		/// </summary>
		[Inspectable("option_ios_icon_iphone_notification_40", "Inspector_Tooltip_option_ios_icon_iphone_notification_40", 1587, IsLocalised = false)]
		[Prefs("game.iOS.Icons.Notification.iPhone.40", 40, "40x40 Icon", "ggs_icon_iphone_notification_40", ePrefType.multi_image, 40, 40, @"icons\notification\iphone_40.png", "", false, "icon")]
		public string option_ios_icon_iphone_notification_40 { get { return this.objectModel.option_ios_icon_iphone_notification_40; } set { if (!this.objectModel.locked) this.objectModel.option_ios_icon_iphone_notification_40 = value; } }


		[Inspectable("option_ios_icon_iphone_notification_60", "Inspector_Tooltip_option_ios_icon_iphone_notification_60", 1598, IsLocalised = false)]
		[Prefs("game.iOS.Icons.Notification.iPhone.60", 60, "60x60 Icon", "ggs_icon_iphone_notification_60", ePrefType.multi_image, 60, 60, @"icons\notification\iphone_60.png", "", false, "icon")]
		public string option_ios_icon_iphone_notification_60 { get { return this.objectModel.option_ios_icon_iphone_notification_60; } set { if (!this.objectModel.locked) this.objectModel.option_ios_icon_iphone_notification_60 = value; } }


		[Inspectable("option_ios_icon_ipad_notification_20", "Inspector_Tooltip_option_ios_icon_ipad_notification_20", 1609, IsLocalised = false)]
		[Prefs("game.iOS.Icons.Notification.iPad.20", 20, "20x20 Icon", "ggs_icon_ipad_notification_20", ePrefType.multi_image, 20, 20, @"icons\notification\ipad_20.png", "", false, "icon")]
		public string option_ios_icon_ipad_notification_20 { get { return this.objectModel.option_ios_icon_ipad_notification_20; } set { if (!this.objectModel.locked) this.objectModel.option_ios_icon_ipad_notification_20 = value; } }


		[Inspectable("option_ios_icon_ipad_notification_40", "Inspector_Tooltip_option_ios_icon_ipad_notification_40", 1620, IsLocalised = false)]
		[Prefs("game.iOS.Icons.Notification.iPad.40", 40, "40x40 Icon", "ggs_icon_ipad_notification_40", ePrefType.multi_image, 40, 40, @"icons\notification\ipad_40.png", "", false, "icon")]
		public string option_ios_icon_ipad_notification_40 { get { return this.objectModel.option_ios_icon_ipad_notification_40; } set { if (!this.objectModel.locked) this.objectModel.option_ios_icon_ipad_notification_40 = value; } }


		[Inspectable("option_ios_icon_iphone_spotlight_80", "Inspector_Tooltip_option_ios_icon_iphone_spotlight_80", 1631, IsLocalised = false)]
		[Prefs("game.iOS.Icons.Spotlight.iPhone.80", 80, "80x80 Icon", "ggs_icon_iphone_spotlight_80", ePrefType.multi_image, 80, 80, @"icons\spotlight\iphone_80.png", "", false, "icon")]
		public string option_ios_icon_iphone_spotlight_80 { get { return this.objectModel.option_ios_icon_iphone_spotlight_80; } set { if (!this.objectModel.locked) this.objectModel.option_ios_icon_iphone_spotlight_80 = value; } }


		[Inspectable("option_ios_icon_iphone_spotlight_120", "Inspector_Tooltip_option_ios_icon_iphone_spotlight_120", 1642, IsLocalised = false)]
		[Prefs("game.iOS.Icons.Spotlight.iPhone.120", 120, "120x120 Icon", "ggs_icon_iphone_spotlight_120", ePrefType.multi_image, 120, 120, @"icons\spotlight\iphone_120.png", "", false, "icon")]
		public string option_ios_icon_iphone_spotlight_120 { get { return this.objectModel.option_ios_icon_iphone_spotlight_120; } set { if (!this.objectModel.locked) this.objectModel.option_ios_icon_iphone_spotlight_120 = value; } }


		[Inspectable("option_ios_icon_ipad_spotlight_40", "Inspector_Tooltip_option_ios_icon_ipad_spotlight_40", 1653, IsLocalised = false)]
		[Prefs("game.iOS.Icons.Spotlight.iPad.40", 40, "40x40 Icon", "ggs_icon_ipad_spotlight_40", ePrefType.multi_image, 40, 40, @"icons\spotlight\ipad_40.png", "", false, "icon")]
		public string option_ios_icon_ipad_spotlight_40 { get { return this.objectModel.option_ios_icon_ipad_spotlight_40; } set { if (!this.objectModel.locked) this.objectModel.option_ios_icon_ipad_spotlight_40 = value; } }


		[Inspectable("option_ios_icon_ipad_spotlight_80", "Inspector_Tooltip_option_ios_icon_ipad_spotlight_80", 1664, IsLocalised = false)]
		[Prefs("game.iOS.Icons.Spotlight.iPad.80", 80, "80x80 Icon", "ggs_icon_ipad_spotlight_80", ePrefType.multi_image, 80, 80, @"icons\spotlight\ipad_80.png", "", false, "icon")]
		public string option_ios_icon_ipad_spotlight_80 { get { return this.objectModel.option_ios_icon_ipad_spotlight_80; } set { if (!this.objectModel.locked) this.objectModel.option_ios_icon_ipad_spotlight_80 = value; } }


		[Inspectable("option_ios_icon_iphone_settings_58", "Inspector_Tooltip_option_ios_icon_iphone_settings_58", 1675, IsLocalised = false)]
		[Prefs("game.iOS.Icons.Settings.iPhone.58", 58, "58x58 Icon", "ggs_icon_iphone_settings_58", ePrefType.multi_image, 58, 58, @"icons\settings\iphone_58.png", "", false, "icon")]
		public string option_ios_icon_iphone_settings_58 { get { return this.objectModel.option_ios_icon_iphone_settings_58; } set { if (!this.objectModel.locked) this.objectModel.option_ios_icon_iphone_settings_58 = value; } }


		[Inspectable("option_ios_icon_iphone_settings_87", "Inspector_Tooltip_option_ios_icon_iphone_settings_87", 1686, IsLocalised = false)]
		[Prefs("game.iOS.Icons.Settings.iPhone.87", 87, "87x87 Icon", "ggs_icon_iphone_settings_87", ePrefType.multi_image, 87, 87, @"icons\settings\iphone_87.png", "", false, "icon")]
		public string option_ios_icon_iphone_settings_87 { get { return this.objectModel.option_ios_icon_iphone_settings_87; } set { if (!this.objectModel.locked) this.objectModel.option_ios_icon_iphone_settings_87 = value; } }


		[Inspectable("option_ios_icon_ipad_settings_29", "Inspector_Tooltip_option_ios_icon_ipad_settings_29", 1697, IsLocalised = false)]
		[Prefs("game.iOS.Icons.Settings.iPad.29", 29, "29x29 Icon", "ggs_icon_ipad_settings_29", ePrefType.multi_image, 29, 29, @"icons\settings\ipad_29.png", "", false, "icon")]
		public string option_ios_icon_ipad_settings_29 { get { return this.objectModel.option_ios_icon_ipad_settings_29; } set { if (!this.objectModel.locked) this.objectModel.option_ios_icon_ipad_settings_29 = value; } }


		[Inspectable("option_ios_icon_ipad_settings_58", "Inspector_Tooltip_option_ios_icon_ipad_settings_58", 1708, IsLocalised = false)]
		[Prefs("game.iOS.Icons.Settings.iPad.58", 58, "58x58 Icon", "ggs_icon_ipad_settings_58", ePrefType.multi_image, 58, 58, @"icons\settings\ipad_58.png", "", false, "icon")]
		public string option_ios_icon_ipad_settings_58 { get { return this.objectModel.option_ios_icon_ipad_settings_58; } set { if (!this.objectModel.locked) this.objectModel.option_ios_icon_ipad_settings_58 = value; } }


		/// <summary>
		/// The largest image entry, 1024 by 1024, uses the same multi_image layout as the smaller
		/// icons with a default under icons\itunes.
		/// </summary>
		[Inspectable("option_ios_icon_itunes_artwork_1024", "Inspector_Tooltip_option_ios_icon_itunes_artwork_1024", 1719, IsLocalised = false)]
		[Prefs("game.iOS.Icons.iTunes Artwork.1024", 1024, "1024x1024 Icon", "ggs_icon_itunes_artwork_1024", ePrefType.multi_image, 1024, 1024, @"icons\itunes\itunes_1024.png", "", false, "icon")]
		public string option_ios_icon_itunes_artwork_1024 { get { return this.objectModel.option_ios_icon_itunes_artwork_1024; } set { if (!this.objectModel.locked) this.objectModel.option_ios_icon_itunes_artwork_1024 = value; } }


		/// <summary>
		/// A colour preference of type Colour, with 0 as its second Prefs argument. Its label key
		/// PlatformImage_BorderColour does not follow the ggs_ pattern used by most entries.
		/// </summary>
		[Inspectable("option_ios_splashscreen_background_colour", "Inspector_Tooltip_option_ios_splashscreen_background_colour", 1730, IsLocalised = false)]
		[Prefs("game.iOS.Images.background_colour", 0, "Background draw colour", "PlatformImage_BorderColour", ePrefType.colour)]
		public Colour option_ios_splashscreen_background_colour { get { return this.objectModel.option_ios_splashscreen_background_colour; } set { if (!this.objectModel.locked) this.objectModel.option_ios_splashscreen_background_colour = value; } }


		/// <summary>
		/// Launch screen images pass -1 for width and height instead of a fixed size. They also end
		/// after the default path, without the trailing empty string, false and "icon" that the
		/// icon entries carry.
		/// </summary>
		[Inspectable("option_ios_launchscreen_image", "Inspector_Tooltip_option_ios_launchscreen_image", 1741, IsLocalised = false)]
		[Prefs("game.iOS.Images.launchscreen", 0, "Launchscreen Image", "ggs_ios_launchscreen", ePrefType.multi_image, -1, -1, @"splash\launchscreen.png")]
		public string option_ios_launchscreen_image { get { return this.objectModel.option_ios_launchscreen_image; } set { if (!this.objectModel.locked) this.objectModel.option_ios_launchscreen_image = value; } }

		/// <summary>
		/// The landscape launch image is a separate string from the portrait one above; setting one
		/// does not affect the other.
		/// </summary>
		[Inspectable("option_ios_launchscreen_image_landscape", "Inspector_Tooltip_option_ios_launchscreen_image_landscape", 1752, IsLocalised = false)]
		[Prefs("game.iOS.Images.launchscreen_landscape", 0, "Launchscreen Landscape Image", "ggs_ios_launchscreen_landscape", ePrefType.multi_image, -1, -1, @"splash\launchscreen-landscape.png")]
		public string option_ios_launchscreen_image_landscape { get { return this.objectModel.option_ios_launchscreen_image_landscape; } set { if (!this.objectModel.locked) this.objectModel.option_ios_launchscreen_image_landscape = value; } }


		/// <summary>
		/// Another int-backed choice, with three labels taken from an image generation type list.
		/// As with the device setting, values are stored without any range check.
		/// </summary>
		[Inspectable("option_ios_launchscreen_fill", "Inspector_Tooltip_option_ios_launchscreen_fill", 1763, IsLocalised = false)]
		[Prefs("game.iOS.Images.launchscreen_fill", int.MaxValue, "Fill Type", "ggs_launchscreen_fill", ePrefType.Enum, "ListBoxEnum_eImageGenerationType_KeepAspectRatio", "ListBoxEnum_eImageGenerationType_CropToFit", "ListBoxEnum_eImageGenerationType_Stretch")]
		public int option_ios_launchscreen_fill { get { return this.objectModel.option_ios_launchscreen_fill; } set { if (!this.objectModel.locked) this.objectModel.option_ios_launchscreen_fill = value; } }


		/// <summary>
		/// Plain boolean graphics option, stored and locked the same way as the other flags.
		/// </summary>
		[Inspectable("option_ios_interpolate_pixels", "Inspector_Tooltip_option_ios_interpolate_pixels", 1774, IsLocalised = false)]
		[Prefs("game.iOS.Graphics.Options.interpolate_pixels", int.MaxValue, "Interpolate colours between pixels", "ggs_interpolate_pixels", ePrefType.boolean)]
		public bool option_ios_interpolate_pixels { get { return this.objectModel.option_ios_interpolate_pixels; } set { if (!this.objectModel.locked) this.objectModel.option_ios_interpolate_pixels = value; } }


		[Inspectable("option_ios_half_ipad1_textures", "Inspector_Tooltip_option_ios_half_ipad1_textures", 1785, IsLocalised = false)]
		[Prefs("game.iOS.Graphics.Options.half_ipad1_textures", int.MaxValue, "Half iPad1 Texture Sizes", "ggs_half_ipad1_textures", ePrefType.boolean)]
		public bool option_ios_half_ipad1_textures { get { return this.objectModel.option_ios_half_ipad1_textures; } set { if (!this.objectModel.locked) this.objectModel.option_ios_half_ipad1_textures = value; } }


		/// <summary>
		/// A two-choice enum stored as int; any other integer is accepted by the setter as well.
		/// </summary>
		[Inspectable("option_ios_scale", "Inspector_Tooltip_option_ios_scale", 1796, IsLocalised = false)]
		[Prefs("game.iOS.Graphics.Options.scale", int.MaxValue, "Scaling", "ggs_scaling", ePrefType.Enum, "ggs_graphics_scale_keepaspectratio", "ggs_graphics_scale_fullscale")]
		public int option_ios_scale { get { return this.objectModel.option_ios_scale; } set { if (!this.objectModel.locked) this.objectModel.option_ios_scale = value; } }


		/// <summary>
		/// A text_filtered preference whose extra arguments are "ios" followed by five size strings
		/// from 256x256 to 4096x4096. The value is held as a string, and the setter accepts any
		/// string, not just one of those five.
		/// </summary>
		[Inspectable("option_ios_texture_page", "Inspector_Tooltip_option_ios_texture_page", 1807, IsLocalised = false)]
		[Prefs("game.iOS.Graphics.Options.texture_page", int.MaxValue, "Texture Page Size", "ggs_texturepage_size", ePrefType.text_filtered, "ios", "256x256", "512x512", "1024x1024", "2048x2048", "4096x4096")]
		public string option_ios_texture_page { get { return this.objectModel.option_ios_texture_page; } set { if (!this.objectModel.locked) this.objectModel.option_ios_texture_page = value; } }

		#endregion

		/// <summary>
		/// All properties above go through this accessor. Because it uses as, it yields null when
		/// m_pObject holds some other type. The first member access on it, such as .locked or a
		/// field read, would then throw NullReferenceException.
		/// </summary>
		private GMiOSOptions_Model objectModel
		{
			get { return this.m_pObject as GMiOSOptions_Model; }
		}

		/// <summary>
		/// Tells the base class which model type this controller works with; it is a fixed type and
		/// does not depend on the current m_pObject.
		/// </summary>
		internal override Type ModelType
		{
			get { return typeof(GMiOSOptions_Model); }
		}

		/// <summary>
		/// Hides the base view member with the iOS-specific view type. The as cast yields null if
		/// the model's view is some other type, and reading it throws if m_pObject itself is null.
		/// </summary>
		public new GMiOSOptions_View view
		{
			get { return this.m_pObject.view as GMiOSOptions_View; }
		}

		/// <summary>
		/// Always returns the base controller type, whatever object this is called on.
		/// </summary>
		public Type parentType
		{
			get
			{
				return typeof(GMOptionsBase_Controller);
			}
		}

        /// <summary>
        /// Returns this same instance typed as the base controller, so callers reach base members
        /// without a new object being created.
        /// </summary>
        public GMOptionsBase_Controller parent
		{
			get
			{
				return this;
			}
		}

        /// <summary>
        /// The model is passed straight to the base constructor. The properties here rely on
        /// m_pObject then being a GMiOSOptions_Model for objectModel to work.
        /// </summary>
        public GMiOSOptions_Controller(GMiOSOptions_Model _model) : base(_model) {}

        /// <summary>
        /// Hides the base Clone and casts its result. A null result stays null, and a result of any
        /// other type makes the cast throw InvalidCastException.
        /// </summary>
        public new GMiOSOptions_Controller Clone() { return (GMiOSOptions_Controller)base.Clone(); }

	}

}
