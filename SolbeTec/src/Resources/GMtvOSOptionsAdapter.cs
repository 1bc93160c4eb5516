/*
 * Exposes the tvOS export options of a GMtvOSOptions resource as properties that the inspector and
 * the preferences system can read and edit. No property has a backing field here: every getter and
 * setter forwards to the same-named field of the wrapped Resource. Only two properties convert
 * values. The display name goes through MacroExpansion.Expand on both read and write, and the
 * version is turned into a BuildVersion on read and back into a string on write. The constructor
 * pushes the display name through the getter and setter once, so the stored name is expanded as
 * soon as an adapter exists. Ints and booleans pass through unchanged, with no range checks
 * against the choices listed in the attributes.
 */
using System;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Inspector;

namespace SolbeTec.Resources;

/// <summary>
/// Every accessor casts Resource with as. If the resource is not a GMtvOSOptions, the cast yields
/// null and the following member access throws NullReferenceException.
/// </summary>
public class GMtvOSOptionsAdapter : GMOptionsAdapter
{
	/// <summary>
	/// App Name
	/// </summary>
	[Inspectable("option_tvos_display_name", "Inspector_Tooltip_option_tvos_display_name", 16, IsLocalised = false)]
	[Prefs("game.tvOS.General.Product Information.display_name", Int32.MaxValue, "Display Name", "ggs_displayname", ePrefType.text_string, new object[] {  })]
	public string option_tvos_display_name
	{
		// Expanded on each read, so the inspector shows the result even when the stored field
		// still contains unexpanded macros.
		get => MacroExpansion.Expand((Resource as GMtvOSOptions)!.option_tvos_display_name);
		// ToString on a null value throws before the field is touched. Any other value is expanded
		// before it is stored.
		set => (Resource as GMtvOSOptions)!.option_tvos_display_name = MacroExpansion.Expand(value.ToString()!);
	}

	/// <summary>
	/// App ID
	/// </summary>
	[Inspectable("option_tvos_bundle_name", "Inspector_Tooltip_option_tvos_bundle_name", 27, IsLocalised = false)]
	[Prefs("game.tvOS.General.Product Information.bundle_name", Int32.MaxValue, "Bundle Id", "ggs_bundle_id", ePrefType.text_string, new object[] {  })]
	public string option_tvos_bundle_name
	{
		// Unlike the display name, the bundle id is stored and returned exactly as given, with no
		// macro expansion.
		get => (Resource as GMtvOSOptions)!.option_tvos_bundle_name;
		set => (Resource as GMtvOSOptions)!.option_tvos_bundle_name = value;
	}

	/// <summary>
	/// Build version
	/// </summary>
	[Inspectable("option_tvos_version", "Inspector_Tooltip_option_tvos_version", 38, IsLocalised = false)]
	[Prefs("game.tvOS.General.Product Information.version", Int32.MaxValue, "Version", "ggs_version", ePrefType.text_string, new object[] { 3 } )]
	public BuildVersion option_tvos_version
	{
		// A fresh BuildVersion is built from the stored string, passing 4, on each read. Changing
		// the resource's version text takes an assignment back through the setter.
		get => new BuildVersion((Resource as GMtvOSOptions)!.option_tvos_version, 4);
		// Only the string produced by BuildVersion.ToString is stored, so that method's formatting
		// decides what is saved.
		set => (Resource as GMtvOSOptions)!.option_tvos_version = value.ToString();
	}

	/// <summary>
	/// Build number
	/// </summary>
	[Inspectable("option_tvos_build_number", "Inspector_Tooltip_option_tvos_build_number", 49, IsLocalised = false)]
	[Prefs("game.tvOS.General.Product Information.build_number", Int32.MaxValue, "Build", "ggs_build_number", ePrefType.text_int, new object[] { 0, Int32.MaxValue } )]
	public int option_tvos_build_number
	{
		// The Prefs attribute lists 0 and Int32.MaxValue for this field, but neither accessor
		// checks them; any int, including a negative one, is passed through.
		get => (Resource as GMtvOSOptions)!.option_tvos_build_number;
		set => (Resource as GMtvOSOptions)!.option_tvos_build_number = value;
	}

	/// <summary>
	/// Output directory
	/// </summary>
	[Inspectable("option_tvos_output_dir", "Inspector_Tooltip_option_tvos_output_dir", 60, IsLocalised = false)]
	[Prefs("game.tvOS.General.Product Information.app_output", Int32.MaxValue, "App Output", "ggs_app_output", ePrefType.text_string, new object[] {  })]
	public string option_tvos_output_dir
	{
		// The output directory is passed through as raw text; no path checks or expansion happen
		// here.
		get => (Resource as GMtvOSOptions)!.option_tvos_output_dir;
		set => (Resource as GMtvOSOptions)!.option_tvos_output_dir = value;
	}

	/// <summary>
	/// Team Identifier
	/// </summary>
	[Inspectable("option_tvos_team_id", "Inspector_Tooltip_option_tvos_team_id", 71, IsLocalised = false)]
	[Prefs("game.tvOS.General.Product Information.team_identifier", Int32.MaxValue, "Team Identifier", "ggs_team_identifier", ePrefType.text_string, new object[] 
		{ "tooltip:ggs_team_id_tooltip" })]
	public string option_tvos_team_id
	{
		// The "tooltip:" entry in the Prefs arguments is attribute data for the preferences
		// system; the accessors forward the identifier unchanged.
		get => (Resource as GMtvOSOptions)!.option_tvos_team_id;
		set => (Resource as GMtvOSOptions)!.option_tvos_team_id = value;
	}
	
	/// <summary>
	/// Minimum version
	/// </summary>
	[Inspectable("option_tvos_min_version", "Inspector_Tooltip_option_tvos_min_version", 79, IsLocalised = false)]
	[Prefs("game.tvOS.General.Build Settings.option_tvos_min_version", Int32.MaxValue, "Min Version", "ios_min_version", ePrefType.text_string, new object[] {  })]
	public string option_tvos_min_version
	{
		// The minimum version stays a plain string here, unlike option_tvos_version, so it gets no
		// BuildVersion conversion.
		get => (Resource as GMtvOSOptions)!.option_tvos_min_version;
		set => (Resource as GMtvOSOptions)!.option_tvos_min_version = value;
	}

	/// <summary>
	/// 400x240 icon
	/// </summary>
	[Inspectable("option_tvos_icon_400", "Inspector_Tooltip_option_tvos_icon_400", 90, IsLocalised = false)]
	[Prefs("game.tvOS.Icons.400", Int32.MaxValue, "400x240 icon", "ggs_icon_400", ePrefType.image_path, new object[] {400, 240, "icons\\400.png", "", false, "icon"})]
	public string option_tvos_icon_400
	{
		// Image properties store only the path string. Size checks tied to the attribute's 400 and
		// 240 are not made in these accessors.
		get => (Resource as GMtvOSOptions)!.option_tvos_icon_400;
		set => (Resource as GMtvOSOptions)!.option_tvos_icon_400 = value;
	}

	/// <summary>
	/// 400x240 2x icon
	/// </summary>
	[Inspectable("option_tvos_icon_400_2x", "Inspector_Tooltip_option_tvos_icon_400_2x", 101, IsLocalised = false)]
	[Prefs("game.tvOS.Icons.400_2x", Int32.MaxValue, "400x240 2x icon", "ggs_icon_400_2x", ePrefType.image_path, new object[] {800, 480, "icons\\400_2x.png", "", false, "icon"})]
	public string option_tvos_icon_400_2x
	{
		// The 800 and 480 in this attribute are twice the 400 and 240 of the 1x icon. The
		// accessors still forward only the path.
		get => (Resource as GMtvOSOptions)!.option_tvos_icon_400_2x;
		set => (Resource as GMtvOSOptions)!.option_tvos_icon_400_2x = value;
	}

	/// <summary>
	/// 1280x768 icon
	/// </summary>
	[Inspectable("option_tvos_icon_1280", "Inspector_Tooltip_option_tvos_icon_1280", 112, IsLocalised = false)]
	[Prefs("game.tvOS.Icons.1280", Int32.MaxValue, "1280x768 icon", "ggs_icon_1280", ePrefType.image_path, new object[] {1280, 768, "icons\\1280.png", "", false, "icon"})]
	public string option_tvos_icon_1280
	{
		// Stores the path for the 1280 by 768 entry as given; the image file itself is not read
		// here.
		get => (Resource as GMtvOSOptions)!.option_tvos_icon_1280;
		set => (Resource as GMtvOSOptions)!.option_tvos_icon_1280 = value;
	}

	/// <summary>
	/// Top Shelf Image
	/// </summary>
	[Inspectable("option_tvos_topshelf", "Inspector_Tooltip_option_tvos_topshelf", 123, IsLocalised = false)]
	[Prefs("game.tvOS.Images.Top Shelf.top_shelf", Int32.MaxValue, "Top Shelf Image", "ggs_top_shelf", ePrefType.image_path, new object[] {1920, 720, "topshelf\\topshelf.png"})]
	public string option_tvos_topshelf
	{
		// The top shelf image pairs with option_tvos_topshelf_2x, whose attribute doubles these
		// dimensions to 3840 by 1440.
		get => (Resource as GMtvOSOptions)!.option_tvos_topshelf;
		set => (Resource as GMtvOSOptions)!.option_tvos_topshelf = value;
	}

	/// <summary>
	/// Top Shelf Image 2x
	/// </summary>
	[Inspectable("option_tvos_topshelf_2x", "Inspector_Tooltip_option_tvos_topshelf_2x", 134, IsLocalised = false)]
	[Prefs("game.tvOS.Images.Top Shelf.top_shelf_2x", Int32.MaxValue, "Top Shelf Image 2x", "ggs_top_shelf_2x", ePrefType.image_path, new object[] {3840, 1440, "topshelf\\topshelf_2x.png"})]
	public string option_tvos_topshelf_2x
	{
		// 3840 and 1440 are 1920 and 720 doubled, matching the 1x top shelf entry. Only the path
		// is stored.
		get => (Resource as GMtvOSOptions)!.option_tvos_topshelf_2x;
		set => (Resource as GMtvOSOptions)!.option_tvos_topshelf_2x = value;
	}

	/// <summary>
	/// Enable broadcast networking.
	/// </summary>
	[Inspectable("option_tvos_enable_broadcast", "Inspector_Tooltip_option_tvos_enable_broadcast", 142, IsLocalised = false)]
	[Prefs("game.tvOS.General.Build Settings.option_tvos_enable_broadcast", Int32.MaxValue, "Enable broadcast networking", "ggs_ios_enable_broadcast", ePrefType.boolean, new object[] {  })]
	public bool option_tvos_enable_broadcast
	{
		// The boolean is forwarded to the resource unchanged.
		get => (Resource as GMtvOSOptions)!.option_tvos_enable_broadcast;
		set => (Resource as GMtvOSOptions)!.option_tvos_enable_broadcast = value;
	}

	/// <summary>
	/// Top Shelf Image wide
	/// </summary>
	[Inspectable("option_tvos_topshelf_wide", "Inspector_Tooltip_option_tvos_topshelf_wide", 153, IsLocalised = false)]
	[Prefs("game.tvOS.Images.Top Shelf.top_shelf_wide", Int32.MaxValue, "Top Shelf Image Wide", "ggs_top_shelf_wide", ePrefType.image_path, new object[] {2320, 720, "topshelf\\topshelf_wide.png"})]
	public string option_tvos_topshelf_wide
	{
		// The wide top shelf uses 2320 by 720, the same height as the standard top shelf image.
		// The path is stored unchanged.
		get => (Resource as GMtvOSOptions)!.option_tvos_topshelf_wide;
		set => (Resource as GMtvOSOptions)!.option_tvos_topshelf_wide = value;
	}

	/// <summary>
	/// Top Shelf Image wide 2x
	/// </summary>
	[Inspectable("option_tvos_topshelf_wide_2x", "Inspector_Tooltip_option_tvos_topshelf_wide_2x", 164, IsLocalised = false)]
	[Prefs("game.tvOS.Images.Top Shelf.top_shelf_wide_2x", Int32.MaxValue, "Top Shelf Image Wide 2x", "ggs_top_shelf_wide_2x", ePrefType.image_path, new object[] {4640, 1440, "topshelf\\topshelf_wide_2x.png"})]
	public string option_tvos_topshelf_wide_2x
	{
		// 4640 and 1440 are 2320 and 720 doubled, following the same 2x pattern as the other top
		// shelf entries.
		get => (Resource as GMtvOSOptions)!.option_tvos_topshelf_wide_2x;
		set => (Resource as GMtvOSOptions)!.option_tvos_topshelf_wide_2x = value;
	}

	/// <summary>
	/// Splash screen
	/// </summary>
	[Inspectable("option_tvos_splashscreen", "Inspector_Tooltip_option_tvos_splashscreen", 175, IsLocalised = false)]
	[Prefs("game.tvOS.Images.Splash Screen.splash_screen", Int32.MaxValue, "Splash Screen", "ggs_splash_screen", ePrefType.image_path, new object[] {1920, 1080, "splash\\splash.png"})]
	public string option_tvos_splashscreen
	{
		// The splash path is stored unchanged. Its relative default in the attribute uses a
		// backslash separator, like the icon and top shelf defaults.
		get => (Resource as GMtvOSOptions)!.option_tvos_splashscreen;
		set => (Resource as GMtvOSOptions)!.option_tvos_splashscreen = value;
	}

	/// <summary>
	/// Splash screen 2x
	/// </summary>
	[Inspectable("option_tvos_splashscreen_2x", "Inspector_Tooltip_option_tvos_splashscreen_2x", 186, IsLocalised = false)]
	[Prefs("game.tvOS.Images.Splash Screen.splash_screen_2x", Int32.MaxValue, "Splash Screen 2x", "ggs_splash_screen_2x", ePrefType.image_path, new object[] {3840, 2160, "splash\\splash_2x.png"})]
	public string option_tvos_splashscreen_2x
	{
		// 3840 by 2160 is the 1920 by 1080 of the 1x splash doubled on each side.
		get => (Resource as GMtvOSOptions)!.option_tvos_splashscreen_2x;
		set => (Resource as GMtvOSOptions)!.option_tvos_splashscreen_2x = value;
	}

	/// <summary>
	/// Minimum display time
	/// </summary>
	[Inspectable("option_tvos_splash_time", "Inspector_Tooltip_option_tvos_splash_time", 197, IsLocalised = false)]
	[Prefs("game.tvOS.Images.Splash Screen.splash_time", Int32.MaxValue, "Minimum Display Time", "ggs_minimum_display_time", ePrefType.Enum, new object[] {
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
		})]
	public int option_tvos_splash_time
	{
		// The attribute lists eleven choices, from zero to ten seconds, but the int is stored
		// unchanged with no check that it falls within that list.
		get => (Resource as GMtvOSOptions)!.option_tvos_splash_time;
		set => (Resource as GMtvOSOptions)!.option_tvos_splash_time = value;
	}

	/// <summary>
	/// Interpolate colours between pixels
	/// </summary>
	[Inspectable("option_tvos_interpolate_pixels", "Inspector_Tooltip_option_tvos_interpolate_pixels", 208, IsLocalised = false)]
	[Prefs("game.tvOS.Graphics.Options.interpolate_pixels", Int32.MaxValue, "Interpolate colours between pixels", "ggs_interpolate_pixels", ePrefType.boolean, new object[] {  })]
	public bool option_tvos_interpolate_pixels
	{
		// The boolean is forwarded to the resource unchanged.
		get => (Resource as GMtvOSOptions)!.option_tvos_interpolate_pixels;
		set => (Resource as GMtvOSOptions)!.option_tvos_interpolate_pixels = value;
	}

	/// <summary>
	/// Scaling
	/// </summary>
	[Inspectable("option_tvos_scale", "Inspector_Tooltip_option_tvos_scale", 219, IsLocalised = false)]
	[Prefs("game.tvOS.Graphics.Options.scale", Int32.MaxValue, "Scaling", "ggs_scaling", ePrefType.Enum, new object[] { "ggs_graphics_scale_keepaspectratio", "ggs_graphics_scale_fullscale" })]
	public int option_tvos_scale
	{
		// The int is stored as given; nothing here restricts it to the two scaling choices in the
		// attribute.
		get => (Resource as GMtvOSOptions)!.option_tvos_scale;
		set => (Resource as GMtvOSOptions)!.option_tvos_scale = value;
	}

	/// <summary>
	/// Texture Page Size
	/// </summary>
	[Inspectable("option_tvos_texture_page", "Inspector_Tooltip_option_tvos_texture_page", 230, IsLocalised = false)]
	[Prefs("game.tvOS.Graphics.Options.texture_page", Int32.MaxValue, "Texture Page Size", "ggs_texturepage_size", ePrefType.texture_page_gadget, new object[] {"tvos", "256x256", "512x512", "1024x1024", "2048x2048", "4096x4096", "8192x8192" })]
	public string option_tvos_texture_page
	{
		// The value is kept as a string. The attribute's list of sizes is not enforced by these
		// accessors.
		get => (Resource as GMtvOSOptions)!.option_tvos_texture_page;
		set => (Resource as GMtvOSOptions)!.option_tvos_texture_page = value;
	}

	/// <summary>
	/// Display the cursor
	/// </summary>
	[Inspectable("option_tvos_display_cursor", "Inspector_Tooltip_option_tvos_display_cursor", 241, IsLocalised = false)]
	[Prefs("game.tvOS.Graphics.Options.display_cursor", Int32.MaxValue, "Display the cursor", "ggs_display_cursor", ePrefType.boolean, new object[] {  })]
	public bool option_tvos_display_cursor
	{
		// The boolean is forwarded to the resource unchanged.
		get => (Resource as GMtvOSOptions)!.option_tvos_display_cursor;
		set => (Resource as GMtvOSOptions)!.option_tvos_display_cursor = value;
	}

	// constructor
	public GMtvOSOptionsAdapter(ResourceBase _res) : base(_res) { 
		// The getter expands the stored name and the setter expands it again before storing it.
		// Creating the adapter therefore overwrites the resource's display name with its expanded
		// form.
		option_tvos_display_name = MacroExpansion.Expand(option_tvos_display_name);
	}
}
