/*
 * Exposes the WebAssembly export options of a GMWasmOptions resource as editable properties for
 * the inspector and the preferences system. The adapter keeps no values of its own: each getter
 * reads, and each setter writes, the matching field of the wrapped Resource. The attributes supply
 * the inspector keys, preference paths, labels and editor types. The game name is the only value
 * passed through MacroExpansion.Expand, in both directions. The version is converted between its
 * stored string and a BuildVersion on every access.
 */
using System;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Inspector;

namespace SolbeTec.Resources;

/// <summary>
/// Every accessor casts Resource with as. If the wrapped resource is not a GMWasmOptions, the cast
/// yields null and the member access throws NullReferenceException.
/// </summary>
public class GMWasmOptionsAdapter : GMOptionsAdapter
{
	/// <summary>
	/// Game Name
	/// </summary>
	[Inspectable("option_wasm_game_name", "Inspector_Tooltip_option_wasm_game_name", 15, IsLocalised = false)]
	[Prefs("game.WebAssembly.General.Product Information.game_name", Int32.MaxValue, "Game Name", "ggs_game_name", ePrefType.text_string, new object[]{})]
	public string option_wasm_game_name
	{
		// The stored text is expanded on each read, so callers see the expanded name even if the
		// field still holds macros.
		get => MacroExpansion.Expand((Resource as GMWasmOptions)!.option_wasm_game_name);
		// A null value throws at ToString before anything is stored; otherwise the text is
		// expanded first, so the field keeps the expanded form.
		set => (Resource as GMWasmOptions)!.option_wasm_game_name = MacroExpansion.Expand(value.ToString()!);
	}

	/// <summary>
	/// Product Version
	/// </summary>
	[Inspectable("option_wasm_version", "Inspector_Tooltip_option_wasm_version", 26, IsLocalised = false)]
	[Prefs("game.WebAssembly.General.Product Information.version", Int32.MaxValue, "ggs_version", "", ePrefType.text_string, new object[] { 4 })]
	public BuildVersion option_wasm_version
	{
		// A new BuildVersion is built from the stored string, passing 4, on every read. The stored
		// string changes only when a version is assigned back through the setter.
		get => new((Resource as GMWasmOptions)!.option_wasm_version, 4);
		// Only the ToString form of the version is stored, so BuildVersion.ToString decides the
		// exact text that is saved.
		set => (Resource as GMWasmOptions)!.option_wasm_version = value.ToString();
	}

	/// <summary>
	/// Splash Screen
	/// </summary>
	[Inspectable("option_wasm_splash_screen", "Inspector_Tooltip_option_wasm_splash_screen", 37, IsLocalised = false)]
	[Prefs("game.WebAssembly.Images.splash_screen", Int32.MaxValue, "Splash Screen", "ggs_splash_screen", ePrefType.image_path ,new object[]{1920, 1080, "splash.png"})]
	public string option_wasm_splash_screen
	{
		get => (Resource as GMWasmOptions)!.option_wasm_splash_screen;
		set => (Resource as GMWasmOptions)!.option_wasm_splash_screen = value;
	}

	/// <summary>
	/// option_wasm_interpolate_pixels
	/// </summary>
	[Inspectable("option_wasm_interpolate_pixels", "Inspector_Tooltip_option_wasm_interpolate_pixels", 48, IsLocalised = false)]
	[Prefs("game.WebAssembly.Graphics.Options.interpolate_pixels", Int32.MaxValue, "Interpolate colours between pixels", "ggs_interpolate_pixels", ePrefType.boolean, new object[]{})]
	public bool option_wasm_interpolate_pixels
	{
		get => (Resource as GMWasmOptions)!.option_wasm_interpolate_pixels;
		set => (Resource as GMWasmOptions)!.option_wasm_interpolate_pixels = value;
	}

	/// <summary>
	/// Scaling
	/// </summary>
	[Inspectable("option_wasm_scale", "Inspector_Tooltip_option_wasm_scale", 59, IsLocalised = false)]
	[Prefs("game.WebAssembly.Graphics.Options.scale", Int32.MaxValue, "Scaling", "ggs_scaling", ePrefType.Enum, new object[] { "ggs_graphics_scale_keepaspectratio", "ggs_graphics_scale_fullscale" })]
	public int option_wasm_scale
	{
		// The int is stored unchanged; nothing here limits it to the two scaling choices listed in
		// the Prefs attribute.
		get => (Resource as GMWasmOptions)!.option_wasm_scale;
		set => (Resource as GMWasmOptions)!.option_wasm_scale = value;
	}

	/// <summary>
	/// Texture Page Size
	/// </summary>
	[Inspectable("option_wasm_texture_page", "Inspector_Tooltip_option_wasm_texture_page", 70, IsLocalised = false)]
	[Prefs("game.WebAssembly.Graphics.Options.texture_page", Int32.MaxValue, "Texture Page Size", "ggs_texturepage_size", ePrefType.texture_page_gadget, new object[]{ "ps4", "256x256", "512x512", "1024x1024", "2048x2048", "4096x4096", "8192x8192", "16384x16384" })]
	public string option_wasm_texture_page
	{
		get => (Resource as GMWasmOptions)!.option_wasm_texture_page;
		set => (Resource as GMWasmOptions)!.option_wasm_texture_page = value;
	}

	/// <summary>
	/// Icon
	/// </summary>
	[Inspectable("option_wasm_icon", "Inspector_Tooltip_option_wasm_icon", 81, IsLocalised = false)]
	[Prefs("game.WebAssembly.Images.icon", Int32.MaxValue, "Icon", "ggs_icon", ePrefType.image_path, new object[]{ 512, 512, "icon.png", "", false, "icon" })]
	public string option_wasm_icon
	{
		get => (Resource as GMWasmOptions)!.option_wasm_icon;
		set => (Resource as GMWasmOptions)!.option_wasm_icon = value;
	}


	// constructor
	public GMWasmOptionsAdapter(ResourceBase _res) : base(_res) { 
		// The getter expands the stored name and the setter expands it again before writing.
		// Constructing the adapter therefore rewrites the resource's game name in expanded form.
		option_wasm_game_name = MacroExpansion.Expand(option_wasm_game_name);
	}
}
