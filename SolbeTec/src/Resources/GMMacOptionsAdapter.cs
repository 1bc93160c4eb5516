/*
 * Exposes the macOS fields of a GMMacOptions resource as typed properties for the inspector and
 * the preferences system. Each property casts the wrapped Resource to GMMacOptions and forwards
 * its get and set to the field of the same name. The adapter holds no state of its own, so every
 * write lands on the resource at once. Two attributes on each property carry the inspector key,
 * tooltip and order, and the preference path, label, control type and control arguments. Only the
 * display name and the version transform values on the way through. The constructor passes the
 * display name through its own getter and setter once, so the stored text starts out expanded.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;



using SolbeTec.Controls;
using SolbeTec.Core;
using SolbeTec.Core.Graphics;
using SolbeTec.Core.Utils;
using SolbeTec.Inspector;
using SolbeTec.Utils;

using SolbeTec.Core.Utils.Preferences;

using SolbeTec.Core.Utils.SourceControl;
using Newtonsoft.Json.Linq;

namespace SolbeTec.Resources
{
	/// <summary>
	/// Requires the ResourceBase given to the constructor to be a GMMacOptions. Every accessor uses
	/// an as-cast, which yields null for any other type, so the first property access would then
	/// throw NullReferenceException. Inspectable order values rise with declaration order here (16,
	/// 27, 38 and on).
	/// </summary>
	public class GMMacOptionsAdapter : GMOptionsAdapter
	{
		////////////////////////////////////////////////////////////////
		//////////////////// Product Info tab //////////////////////////
		////////////////////////////////////////////////////////////////
		#region "General"
		///<summary> Display Name </summary>
		[Inspectable("option_mac_display_name", "Inspector_Tooltip_option_mac_display_name", order: 16, IsLocalised = false)]
		[Prefs("game.macOS.General.Product Information.display_name", int.MaxValue, "Display Name", "ggs_displayname", ePrefType.text_string)]
		public string option_mac_display_name
		{
			// Macro expansion happens on read as well as on write. Text that is already in the
			// resource, or that was written to it directly, still reaches the caller expanded. A
			// read leaves the stored field untouched.
			get => MacroExpansion.Expand((Resource as GMMacOptions).option_mac_display_name);
			// The incoming value is expanded before it is stored, so the resource keeps the
			// expanded text and not the macro. The value must not be null, because ToString is
			// called on it.
			set => (Resource as GMMacOptions).option_mac_display_name = MacroExpansion.Expand(value.ToString());
		}
		///<summary> App Id </summary>
		[Inspectable("option_mac_app_id", "Inspector_Tooltip_option_mac_app_id", order: 27, IsLocalised = false)]
		[Prefs("game.macOS.General.Product Information.app_id", int.MaxValue, "App Id", "ggs_app_id", ePrefType.text_string)]
		public string option_mac_app_id
		{
			// Stored verbatim. Unlike the display name, no macro expansion is applied in either
			// direction.
			get => (Resource as GMMacOptions).option_mac_app_id;
			set => (Resource as GMMacOptions).option_mac_app_id = value;
		}
		///<summary> Version </summary>
		[Inspectable("option_mac_version", "Inspector_Tooltip_option_mac_version", order: 38, IsLocalised = false)]
		[Prefs("game.macOS.General.Product Information.version", int.MaxValue, "Version", "ggs_version", ePrefType.text_string, new object[] { 3, } )]
		public BuildVersion option_mac_version
		{
			// The resource keeps the version as a string, and each read builds a new BuildVersion
			// from it with 4 as the second argument. Editing the returned object therefore does
			// not change the resource unless it is assigned back.
			get => new BuildVersion((Resource as GMMacOptions).option_mac_version, 4);
			// Writes store the BuildVersion's ToString text, so the string form is what persists.
			// The value must not be null.
			set => (Resource as GMMacOptions).option_mac_version = value.ToString();
		}
		///<summary> Build Number </summary>
		[Inspectable("option_mac_build_number", "Inspector_Tooltip_option_mac_build_number", order: 49, IsLocalised = false)]
		[Prefs("game.macOS.General.Product Information.build_number", int.MaxValue, "Build", "ggs_build_number", ePrefType.text_int, new object[] { 0, int.MaxValue, } )]
		public int option_mac_build_number
		{
			// Plain int passthrough. The setter does no range check of its own; the Prefs
			// attribute passes 0 and int.MaxValue to its text_int control.
			get => (Resource as GMMacOptions).option_mac_build_number;
			set => (Resource as GMMacOptions).option_mac_build_number = value;
		}
		///<summary> Output directory </summary>
		[Inspectable("option_mac_output_dir", "Inspector_Tooltip_option_mac_output_dir", order: 60, IsLocalised = false)]
		[Prefs("game.macOS.General.Product Information.app_output", int.MaxValue, "App Output", "ggs_app_output", ePrefType.text_string)]
		public string option_mac_output_dir
		{
			// The output directory string is forwarded unchanged. No path normalisation or
			// existence check is done here.
			get => (Resource as GMMacOptions).option_mac_output_dir;
			set => (Resource as GMMacOptions).option_mac_output_dir = value;
		}
		///<summary> Team ID </summary>
		[Inspectable("option_mac_team_id", "Inspector_Tooltip_option_mac_team_id", order: 71, IsLocalised = false)]
		[Prefs("game.macOS.General.Product Information.team_id", int.MaxValue, "Team ID", "ggs_team_id", ePrefType.text_string, new object[] { "tooltip:ggs_team_id_tooltip", })]
		public string option_mac_team_id
		{
			// Team ID and signing identity are plain text fields, forwarded as they are. Their
			// Prefs attributes add a tooltip argument that names a separate string key.
			get => (Resource as GMMacOptions).option_mac_team_id;
			set => (Resource as GMMacOptions).option_mac_team_id = value;
		}
		///<summary> Mac Signing Identity </summary>
		[Inspectable("option_mac_signing_identity", "Inspector_Tooltip_option_mac_signing_identity", order: 82, IsLocalised = false)]
		[Prefs("game.macOS.General.Product Information.signing_identity", int.MaxValue, "Signing Identity", "ggs_signing_id", ePrefType.text_string, new object[] { "tooltip:ggs_signing_id_tooltip", })]
		public string option_mac_signing_identity
		{
			// Read and written with no check on the format of the identity.
			get => (Resource as GMMacOptions).option_mac_signing_identity;
			set => (Resource as GMMacOptions).option_mac_signing_identity = value;
		}
		///<summary> Copyright </summary>
		[Inspectable("option_mac_copyright", "Inspector_Tooltip_option_mac_copyright", order: 93, IsLocalised = false)]
		[Prefs("game.macOS.General.Product Information.copyright", int.MaxValue, "Copyright", "ggs_copyright", ePrefType.text_string)]
		public string option_mac_copyright
		{
			get => (Resource as GMMacOptions).option_mac_copyright;
			set => (Resource as GMMacOptions).option_mac_copyright = value;
		}
		#endregion

		#region "Images"

		///<summary> Splash PNG </summary>
		[Inspectable("option_mac_splash_png", "Inspector_Tooltip_option_mac_splash_png", order: 104, IsLocalised = false)]
		[Prefs("game.macOS.Images.splash", int.MaxValue, "Splash Screen", "ggs_splash_screen", ePrefType.image_path, new object[] { -1, -1, "splash\\splash.png" } )]
		public string option_mac_splash_png
		{
			// Holds an image path string. The Prefs arguments pass -1, -1 and a relative path, and
			// the adapter itself never loads or checks the file.
			get => (Resource as GMMacOptions).option_mac_splash_png;
			set => (Resource as GMMacOptions).option_mac_splash_png = value;
		}

		///<summary> Icon PNG </summary>
		[Inspectable("option_mac_icon_png", "Inspector_Tooltip_option_mac_icon_png", order: 115, IsLocalised = false)]
		[Prefs("game.macOS.Images.icon", int.MaxValue, "Icon", "ggs_icon", ePrefType.image_path, new object[] { 1024, 1024, "icons\\1024.png", "png", true, "icon" } )]
		public string option_mac_icon_png
		{
			// Same passthrough as the splash image. Here the Prefs arguments are 1024 by 1024, a
			// path, a png extension string, true and an icon tag.
			get => (Resource as GMMacOptions).option_mac_icon_png;
			set => (Resource as GMMacOptions).option_mac_icon_png = value;
		}

		///<summary> Installer Background PNG </summary>
		[Inspectable("option_mac_installer_background_png", "Inspector_Tooltip_option_mac_installer_background_png", order: 123, IsLocalised = false)]
		[Prefs("game.macOS.Images.installer_background", int.MaxValue, "Installer Background", "ggs_installer_background", ePrefType.image_path, new object[] { 800, 400, "splash\\installer_background.png", "png", false, "icon" } )]
		public string option_mac_installer_background_png
		{
			// The Prefs arguments differ from the icon's only in the 800 by 400 size, the path and
			// the boolean false.
			get => (Resource as GMMacOptions).option_mac_installer_background_png;
			set => (Resource as GMMacOptions).option_mac_installer_background_png = value;
		}
		#endregion

		////////////////////////////////////////////////////////////////
		//////////////////////// Graphics Tab //////////////////////////
		////////////////////////////////////////////////////////////////
		#region Graphics
		///<summary> Menu and Dock in Fullscreen </summary>
		[Inspectable("option_mac_menu_dock", "Inspector_Tooltip_option_mac_menu_dock", order: 134, IsLocalised = false)]
		[Prefs("game.macOS.Graphics.Options.menu_dock", int.MaxValue, "Allow Menu and Dock in Fullscreen", "ggs_allow_menu_dock_fullscreen", ePrefType.boolean)]
		public bool option_mac_menu_dock
		{
			// Each Graphics-tab boolean below is a direct field forward, with no coupling between
			// flags. For example, setting start fullscreen does not touch allow fullscreen
			// switching.
			get => (Resource as GMMacOptions).option_mac_menu_dock;
			set => (Resource as GMMacOptions).option_mac_menu_dock = value;
		}
		///<summary> Option for disabling cursor </summary>
		[Inspectable("option_mac_display_cursor", "Inspector_Tooltip_option_mac_display_cursor", order: 145, IsLocalised = false)]
		[Prefs("game.macOS.Graphics.Options.display_cursor", int.MaxValue, "Display Cursor", "ggs_display_cursor", ePrefType.boolean)]
		public bool option_mac_display_cursor
		{
			get => (Resource as GMMacOptions).option_mac_display_cursor;
			set => (Resource as GMMacOptions).option_mac_display_cursor = value;
		}
		///<summary> Option to start fullscreen </summary>
		[Inspectable("option_mac_start_fullscreen", "Inspector_Tooltip_option_mac_start_fullscreen", order: 156, IsLocalised = false)]
		[Prefs("game.macOS.Graphics.Options.start_fullscreen", int.MaxValue, "Start Fullscreen", "ggs_start_fullscreen", ePrefType.boolean)]
		public bool option_mac_start_fullscreen
		{
			get => (Resource as GMMacOptions).option_mac_start_fullscreen;
			set => (Resource as GMMacOptions).option_mac_start_fullscreen = value;
		}
		///<summary> option to disable fullscreen functionality </summary>
		[Inspectable("option_mac_allow_fullscreen", "Inspector_Tooltip_option_mac_allow_fullscreen", order: 167, IsLocalised = false)]
		[Prefs("game.macOS.Graphics.Options.allow_fullscreen", int.MaxValue, "Allow Fullscreen Switching", "ggs_allow_fullscreen", ePrefType.boolean)]
		public bool option_mac_allow_fullscreen
		{
			// Independent of option_mac_start_fullscreen in this adapter. Any interaction between
			// the two is not enforced here.
			get => (Resource as GMMacOptions).option_mac_allow_fullscreen;
			set => (Resource as GMMacOptions).option_mac_allow_fullscreen = value;
		}
		///<summary> Texture Interpolation between pixels </summary>
		[Inspectable("option_mac_interpolate_pixels", "Inspector_Tooltip_option_mac_interpolate_pixels", order: 178, IsLocalised = false)]
		[Prefs("game.macOS.Graphics.Options.interpolate_pixels", int.MaxValue, "Interpolate colours between pixels", "ggs_interpolate_pixels", ePrefType.boolean)]
		public bool option_mac_interpolate_pixels
		{
			get => (Resource as GMMacOptions).option_mac_interpolate_pixels;
			set => (Resource as GMMacOptions).option_mac_interpolate_pixels = value;
		}
		///<summary> Option for VSync </summary>
		[Inspectable("option_mac_vsync", "Inspector_Tooltip_option_mac_vsync", order: 189, IsLocalised = false)]
		[Prefs("game.macOS.Graphics.Options.vsync", int.MaxValue, "Use synchronization to avoid tearing", "ggs_vsync", ePrefType.boolean)]
		public bool option_mac_vsync
		{
			get => (Resource as GMMacOptions).option_mac_vsync;
			set => (Resource as GMMacOptions).option_mac_vsync = value;
		}
		///<summary> Option for allowing player to resize window </summary>
		[Inspectable("option_mac_resize_window", "Inspector_Tooltip_option_mac_resize_window", order: 200, IsLocalised = false)]
		[Prefs("game.macOS.Graphics.Options.resize_window", int.MaxValue, "Allow player to resize window", "ggs_player_resize_window", ePrefType.boolean)]
		public bool option_mac_resize_window
		{
			get => (Resource as GMMacOptions).option_mac_resize_window;
			set => (Resource as GMMacOptions).option_mac_resize_window = value;
		}
		///<summary> Enable Retina </summary>
		[Inspectable("option_mac_enable_retina", "Inspector_Tooltip_option_mac_enable_retina", order: 211, IsLocalised = false)]
		[Prefs("game.macOS.Graphics.Options.enable_retina", int.MaxValue, "Enable Retina", "ggs_enable_retina", ePrefType.boolean)]
		public bool option_mac_enable_retina
		{
			get => (Resource as GMMacOptions).option_mac_enable_retina;
			set => (Resource as GMMacOptions).option_mac_enable_retina = value;
		}
		///<summary> Destop image scaling </summary>
		[Inspectable("option_mac_scale", "Inspector_Tooltip_option_mac_scale", order: 222, IsLocalised = false)]
		[Prefs("game.macOS.Graphics.Options.scale", int.MaxValue, "Scaling", "ggs_scaling", ePrefType.Enum, new object[] { "ggs_graphics_scale_keepaspectratio", "ggs_graphics_scale_fullscale", } )]
		public int option_mac_scale
		{
		// Stored as a plain int with no bounds check. The Enum Prefs control is given two label
		// keys, keep-aspect-ratio then full-scale, yet the setter accepts any integer.
		get => (Resource as GMMacOptions).option_mac_scale;
		set => (Resource as GMMacOptions).option_mac_scale = value;
		}
		///<summary> option_texturepage_size </summary>
		[Inspectable("option_mac_texture_page", "Inspector_Tooltip_option_mac_texture_page", order: 233, IsLocalised = false)]
		[Prefs("game.macOS.Graphics.Options.texture_page", int.MaxValue, "Texture Page Size", "ggs_texturepage_size", ePrefType.texture_page_gadget, new object[] { "mac", "256x256", "512x512", "1024x1024", "2048x2048", "4096x4096", "8192x8192", } )]
		public string option_mac_texture_page
		{
			// The page size is kept as the chosen string, such as "2048x2048", and not as numbers.
			// In the Prefs arguments, "mac" comes before the six size choices. The setter does not
			// check that the value is one of them.
			get => (Resource as GMMacOptions).option_mac_texture_page;
			set => (Resource as GMMacOptions).option_mac_texture_page = value;
		}
		#endregion

		////////////////////////////////////////////////////////////////
		//////////////////////// Mac Options Tab //////////////////////////
		////////////////////////////////////////////////////////////////
		#region Packaging
		///<summary> Build App Store Version? </summary>
		[Inspectable("option_mac_build_app_store", "Inspector_Tooltip_option_mac_build_app_store", order: 244, IsLocalised = false)]
		[Prefs("game.macOS.Packaging.App Store.build_app_store", int.MaxValue, "Build for Mac App Store", "ggs_build_mac_app_store", ePrefType.boolean)]
		public bool option_mac_build_app_store
		{
			// Toggling the App Store build does not change the permission flags below, because
			// each is stored separately on the resource.
			get => (Resource as GMMacOptions).option_mac_build_app_store;
			set => (Resource as GMMacOptions).option_mac_build_app_store = value;
		}

		#region "Permissions"
		///<summary> Allow incoming network connections </summary>
		[Inspectable("option_mac_allow_incoming_network", "Inspector_Tooltip_option_mac_allow_incoming_network", order: 255, IsLocalised = false)]
		[Prefs("game.macOS.Packaging.App Store.Permissions.allow_incoming_network", int.MaxValue, "Allow Incoming Network Connections", "ggs_allow_incoming_network_connections", ePrefType.boolean)]
		public bool option_mac_allow_incoming_network
		{
			// Incoming and outgoing network permissions are separate flags, so enabling one leaves
			// the other as it was.
			get => (Resource as GMMacOptions).option_mac_allow_incoming_network;
			set => (Resource as GMMacOptions).option_mac_allow_incoming_network = value;
		}
		///<summary> Allow outgoing network connections </summary>
		[Inspectable("option_mac_allow_outgoing_network", "Inspector_Tooltip_option_mac_allow_outgoing_network", order: 266, IsLocalised = false)]
		[Prefs("game.macOS.Packaging.App Store.Permissions.allow_outgoing_network", int.MaxValue, "Allow Outgoing Network Connections", "ggs_allow_outgoing_network_connections", ePrefType.boolean)]
		public bool option_mac_allow_outgoing_network
		{
			get => (Resource as GMMacOptions).option_mac_allow_outgoing_network;
			set => (Resource as GMMacOptions).option_mac_allow_outgoing_network = value;
		}
		#endregion
		#region "App Store"
		///<summary> Category for the Mac App Store </summary>
		[Inspectable("option_mac_app_category", "Inspector_Tooltip_option_mac_app_category", order: 277, IsLocalised = false)]
		[Prefs("game.macOS.Packaging.App Store.app_category", int.MaxValue, "Mac App Store Category", "ggs_mac_app_category", ePrefType.combobox_string, new object[] { "Business", "Developer Tools", "Education", "Entertainment", "Finance", "Games", "Games - Action Games", "Games - Adventure Games", "Games - Arcade Games", "Games - Board Games", "Games - Card Games", "Games - Casino Games", "Games - Dice Games", "Games - Educational Games", "Games - Family Games", "Games - Kids Games", "Games - Music Games", "Games - Puzzle Games", "Games - Racing Games", "Games - Role Playing Games", "Games - Simulation Games", "Games - Sports Games", "Games - Strategy Games", "Games - Trivia Games", "Games - Word Games", "Graphics Design", "Healthcare & Fitness", "Lifestyle", "Medical", "Music", "News", "Photography", "Productivity", "Reference", "Social Networking", "Sports", "Travel", "Utilities", "Video", "Weather", } )]
		public string option_mac_app_category
		{
			// The category is saved as the exact display string chosen from the combobox list, for
			// example "Games - Puzzle Games". The setter accepts any string, including ones
			// outside that list.
			get => (Resource as GMMacOptions).option_mac_app_category;
			set => (Resource as GMMacOptions).option_mac_app_category = value;
		}

		///<summary> If true, no sandbox policy is applied </summary>
		[Inspectable("option_mac_disable_sandbox", "Inspector_Tooltip_option_mac_disable_sandbox", order: 299, IsLocalised = false)]
		[Prefs("game.macOS.General.disable_sandbox", int.MaxValue, "Disable file sandboxing", "ggs_disable_sandbox", ePrefType.boolean)]
		public bool option_mac_disable_sandbox
		{
			// Its preference key sits under game.macOS.General, although it is declared in the App
			// Store region. The attribute records the Prefs path, not the region.
			get => (Resource as GMMacOptions).option_mac_disable_sandbox;
			set => (Resource as GMMacOptions).option_mac_disable_sandbox = value;
		}

		///<summary> X86_64 </summary>
		[Inspectable("option_macos_arch_x86_64", "Inspector_Tooltip_option_android_arch_x86_64", order: 307, IsLocalised = false)]
		[Prefs("game.macOS.General.ArchitectureMac.arch_x86_64", int.MaxValue, "Build for x86_64", "ggs_build_x86_64", ePrefType.boolean)]
		public bool option_mac_x86_64
		{
			// The x86_64 and arm64 flags are independent booleans. Nothing in this adapter
			// requires either one to be set.
			get => (Resource as GMMacOptions).option_mac_x86_64;
			set => (Resource as GMMacOptions).option_mac_x86_64 = value;
		}

		///<summary> ARM64 </summary>
		[Inspectable("option_macos_arch_arm64", "Inspector_Tooltip_option_android_arch_arm64", order: 318, IsLocalised = false)]
		[Prefs("game.macOS.General.ArchitectureMac.arch_arm64", int.MaxValue, "Build for arm64", "ggs_build_arm64", ePrefType.boolean)]
		public bool option_mac_arm64
		{
			get => (Resource as GMMacOptions).option_mac_arm64;
			set => (Resource as GMMacOptions).option_mac_arm64 = value;
		}
		#endregion
		#endregion

		#region Social

		///<summary> Sign In With Apple </summary>
		[Inspectable("option_mac_apple_sign_in", "Inspector_Tooltip_option_mac_apple_sign_in", order: 329, IsLocalised = false)]
		[Prefs("game.macOS.Social.apple_sign_in", int.MaxValue, "Enable Apple Sign In", "ggs_enable_apple_sign_in", ePrefType.boolean)]
		public bool option_mac_apple_sign_in
		{
			// Forwarded unchanged, like the other booleans.
			get => (Resource as GMMacOptions).option_mac_apple_sign_in;
			set => (Resource as GMMacOptions).option_mac_apple_sign_in = value;
		}

		#endregion

		#region Hidden

		///<summary> Minimum macOS Version </summary>
		[Inspectable("option_mac_min_version", "Inspector_Tooltip_option_mac_min_version", order: 337, IsLocalised = false)]
		[Prefs("game.macOS.General.option_mac_min_version", int.MaxValue, "Min Version", "ios_min_version", ePrefType.text_string)]
		public string option_mac_min_version
		{
			// Kept as free text, so the value is not parsed or compared as a version here. It
			// carries the highest Inspectable order in this class, 337.
			get => (Resource as GMMacOptions).option_mac_min_version;
			set => (Resource as GMMacOptions).option_mac_min_version = value;
		}
		#endregion
		/// <summary>
		/// The body reads Resource through option_mac_display_name, so it relies on the base
		/// constructor having stored _res.
		/// </summary>
		public GMMacOptionsAdapter(ResourceBase _res) : base(_res)
		{
			// Reads through the getter, which expands the stored text, then writes back through
			// the setter, which expands it again. After construction the resource therefore holds
			// expanded text, and building the adapter is itself a write to the resource.
			option_mac_display_name = MacroExpansion.Expand(option_mac_display_name);
		}
	}
}
