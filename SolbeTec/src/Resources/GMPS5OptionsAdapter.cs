/*
 * Exposes a resource's PlayStation 5 options as properties that can be inspected and bound to
 * preferences. Each property has an Inspectable attribute and a Prefs attribute with a dotted
 * preference path. Its getter and setter go straight through to the matching member of the wrapped
 * resource, cast to GMPS5Options. The adapter keeps no state of its own, so a value set here shows
 * on the resource at once, and the reverse also holds.
 */
using System;
using Core.CoreOS.FileAPI;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.FileAPI;
using SolbeTec.Inspector;

namespace SolbeTec.Resources
{
	/// <summary>
	/// Every accessor casts Resource with "as" and then applies "!". The "!" only silences the
	/// nullable warning, so a Resource that is not a GMPS5Options throws NullReferenceException on
	/// access rather than InvalidCastException.
	/// </summary>
	public class GMPS5OptionsAdapter : GMOptionsAdapter
	{
		/// <summary>
		/// This is a plain text_string preference, and the setter applies no format check: any
		/// assigned string reaches the resource unchanged.
		/// </summary>
		[Inspectable("option_ps5_passcode", "Inspector_Tooltip_option_ps5_passcode",16,
			IsLocalised = false), Prefs("game.PlayStation 5.General.Product Information.passcode",
				Int32.MaxValue, "Passcode", "ggs_passcode", ePrefType.text_string)]
		public string option_ps5_passcode
		{
			get => (Resource as GMPS5Options)!.option_ps5_passcode;
			set => (Resource as GMPS5Options)!.option_ps5_passcode = value;
		}
		
		/// <summary>
		/// Unlike the passcode entry, this Prefs attribute passes one more string after the pref
		/// type, a key prefixed with "tooltip:".
		/// </summary>
		[Inspectable("option_ps5_sharedbinarysubconfigs", "Inspector_Tooltip_option_ps5_sharedbinarysubconfigs",29,
			IsLocalised = false), Prefs("game.PlayStation 5.General.Product Information.sharedbinarysubconfigs",
				Int32.MaxValue, "SharedBinary SubConfigs", "ggs_ps5_shared_binary", ePrefType.text_string,
					"tooltip:ggs_ps5_shared_binary_tooltip")]
		public string option_ps5_sharedbinarysubconfigs
		{
			get => (Resource as GMPS5Options)!.option_ps5_sharedbinarysubconfigs;
			set => (Resource as GMPS5Options)!.option_ps5_sharedbinarysubconfigs = value;
		}

		/// <summary>
		/// The property name and the end of the Prefs path differ (paramsfo against param_json).
		/// They are independent strings, so renaming the property leaves the preference path and
		/// its ps5_param_json type as they are.
		/// </summary>
		[Inspectable("option_ps5_paramsfo", "Inspector_Tooltip_option_ps5_paramsfo",40,
			IsLocalised = false), Prefs("game.PlayStation 5.General.Product Information.param_json",
				Int32.MaxValue, "PARAM.JSON", "", ePrefType.ps5_param_json)]
		public string option_ps5_paramsfo
		{
			get => (Resource as GMPS5Options)!.option_ps5_paramsfo;
			set => (Resource as GMPS5Options)!.option_ps5_paramsfo = value;
		}

		/// <summary>
		/// The four PS5 image entries share one pattern: the image_path type, two numeric
		/// arguments, a file name under sce_sys, an empty string and a boolean. The file name is a
		/// verbatim string, so its backslash is kept literally.
		/// </summary>
		[Inspectable("option_ps5_trophy_screen", "Inspector_Tooltip_option_ps5_trophy_screen",87,
			IsLocalised = false), Prefs("game.PlayStation 5.Images.trophy_screen",
				Int32.MaxValue, "Trophy Screen", "ggs_trophy_screen", ePrefType.image_path,3840,2160,
					@"sce_sys\pic0.png","",false)]
		public string option_ps5_trophy_screen
		{
			get => (Resource as GMPS5Options)!.option_ps5_trophy_screen;
			set => (Resource as GMPS5Options)!.option_ps5_trophy_screen = value;
		}

		[Inspectable("option_ps5_splash_screen", "Inspector_Tooltip_option_ps5_splash_screen",97,
			IsLocalised = false), Prefs("game.PlayStation 5.Images.splash_screen",
				Int32.MaxValue, "Splash Screen", "ggs_splash_screen", ePrefType.image_path,3840,2160,
					@"sce_sys\pic1.png","",false)]
		public string option_ps5_splash_screen
		{
			get => (Resource as GMPS5Options)!.option_ps5_splash_screen;
			set => (Resource as GMPS5Options)!.option_ps5_splash_screen = value;
		}

		/// <summary>
		/// This entry differs from the trophy and splash screen entries only in its file name and
		/// in passing true as its final boolean.
		/// </summary>
		[Inspectable("option_ps5_foreground_screen", "Inspector_Tooltip_option_ps5_foreground_screen",105,
			IsLocalised = false), Prefs("game.PlayStation 5.Images.foreground_screen",
				Int32.MaxValue, "Foreground Screen", "ggs_foreground_screen", ePrefType.image_path,3840,2160,
					@"sce_sys\pic2.png","",true)]
		public string option_ps5_foreground_screen
		{
			get => (Resource as GMPS5Options)!.option_ps5_foreground_screen;
			set => (Resource as GMPS5Options)!.option_ps5_foreground_screen = value;
		}

		/// <summary>
		/// Like the icon entry further down, this one adds an "icon" argument after the boolean.
		/// Its numeric arguments are 688 and 388, where the screen images use 3840 and 2160.
		/// </summary>
		[Inspectable("option_ps5_save_data_icon", "Inspector_Tooltip_option_ps5_save_data_icon",117,
			IsLocalised = false), Prefs("game.PlayStation 5.Images.save_data_icon",
				Int32.MaxValue, "Save Data Icon", "ggs_save_data_icon", ePrefType.image_path,688,388,
					@"sce_sys\save_data.png","",false,"icon")]
		public string option_ps5_save_data_icon
		{
			get => (Resource as GMPS5Options)!.option_ps5_save_data_icon;
			set => (Resource as GMPS5Options)!.option_ps5_save_data_icon = value;
		}

		[Inspectable("option_ps5_interpolate_pixels", "Inspector_Tooltip_option_ps5_interpolate_pixels",130,
			IsLocalised = false), Prefs("game.PlayStation 5.Graphics.Options.interpolate_pixels",
				Int32.MaxValue, "Interpolate colours between pixels", "ggs_interpolate_pixels", ePrefType.boolean)]
		public bool option_ps5_interpolate_pixels
		{
			get => (Resource as GMPS5Options)!.option_ps5_interpolate_pixels;
			set => (Resource as GMPS5Options)!.option_ps5_interpolate_pixels = value;
		}

		[Inspectable("option_ps5_display_cursor", "Inspector_Tooltip_option_ps5_display_cursor",141,
			IsLocalised = false), Prefs("game.PlayStation 5.Graphics.Options.display_cursor",
				Int32.MaxValue, "Display Cursor when Touchpad active", "ggs_display_cursor_when_touchpad_active", ePrefType.boolean)]
		public bool option_ps5_display_cursor
		{
			get => (Resource as GMPS5Options)!.option_ps5_display_cursor;
			set => (Resource as GMPS5Options)!.option_ps5_display_cursor = value;
		}

		/// <summary>
		/// The Prefs attribute declares an Enum type with two label keys, but the resource holds
		/// the value as an int.
		/// </summary>
		[Inspectable("option_ps5_scale", "Inspector_Tooltip_option_ps5_scale",152,
			IsLocalised = false), Prefs("game.PlayStation 5.Graphics.Options.scale", Int32.MaxValue,
				"Scaling", "ggs_scaling", ePrefType.Enum, "ggs_graphics_scale_keepaspectratio",
					"ggs_graphics_scale_fullscale")]
		public int option_ps5_scale
		{
			get => (Resource as GMPS5Options)!.option_ps5_scale;
			set => (Resource as GMPS5Options)!.option_ps5_scale = value;
		}

		/// <summary>
		/// The first extra argument is the platform tag "ps5". It is followed by seven size strings
		/// that double at each step, from 256x256 to 16384x16384. The chosen size is held as a
		/// string, not a number.
		/// </summary>
		[Inspectable("option_ps5_texture_page", "Inspector_Tooltip_option_ps5_texture_page",163,
			IsLocalised = false), Prefs("game.PlayStation 5.Graphics.Options.texture_page",
				Int32.MaxValue, "Texture Page Size", "ggs_texturepage_size", ePrefType.texture_page_gadget,
					"ps5", "256x256", "512x512", "1024x1024", "2048x2048", "4096x4096", "8192x8192",
					"16384x16384")]
		public string option_ps5_texture_page
		{
			get => (Resource as GMPS5Options)!.option_ps5_texture_page;
			set => (Resource as GMPS5Options)!.option_ps5_texture_page = value;
		}

		[Inspectable("option_ps5_icon", "Inspector_Tooltip_option_ps5_icon",197,
			IsLocalised = false), Prefs("game.PlayStation 5.Images.icon", Int32.MaxValue,
				"Icon", "ggs_icon", ePrefType.image_path, 512, 512, @"sce_sys\icon0.png", "", false, "icon")]
		public string option_ps5_icon
		{
			get => (Resource as GMPS5Options)!.option_ps5_icon;
			set => (Resource as GMPS5Options)!.option_ps5_icon = value;
		}

		/// <summary>
		/// The three debug.Files entries share the text_filename type and pass an empty string
		/// where the other entries give a ggs_ key.
		/// </summary>
		[Inspectable("option_ps5_nptitledat_file", "Inspector_Tooltip_option_ps5_nptitledat_file",219,
			IsLocalised = false), Prefs("game.PlayStation 5.debug.Files.nptitledat",
				Int32.MaxValue, "nptitle.dat path", "", ePrefType.text_filename)]
		public string option_ps5_nptitledat_file
		{
			get => (Resource as GMPS5Options)!.option_ps5_nptitledat_file;
			set => (Resource as GMPS5Options)!.option_ps5_nptitledat_file = value;
		}

		[Inspectable("option_ps5_paramsfo_file", "Inspector_Tooltip_option_ps5_paramsfo_file",230,
			IsLocalised = false), Prefs("game.PlayStation 5.debug.Files.paramsfo",
				Int32.MaxValue, "param.sfo path", "", ePrefType.text_filename)]
		public string option_ps5_paramsfo_file
		{
			get => (Resource as GMPS5Options)!.option_ps5_paramsfo_file;
			set => (Resource as GMPS5Options)!.option_ps5_paramsfo_file = value;
		}

		[Inspectable("option_ps5_trophy00trp_file", "Inspector_Tooltip_option_ps5_trophy00trp_file",241,
			IsLocalised = false), Prefs("game.PlayStation 5.debug.Files.trophy00trp",
				Int32.MaxValue, "trophy00.trp path", "", ePrefType.text_filename)]
		public string option_ps5_trophy00trp_file
		{
			get => (Resource as GMPS5Options)!.option_ps5_trophy00trp_file;
			set => (Resource as GMPS5Options)!.option_ps5_trophy00trp_file = value;
		}

		/// <summary>
		/// Hands the resource to GMOptionsAdapter without checking its type, so a resource of the
		/// wrong type only shows up on the first property access.
		/// </summary>
		public GMPS5OptionsAdapter(ResourceBase _res) : base(_res)
		{
		}
	}
}
