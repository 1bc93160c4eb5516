/*
 * Exposes the project-wide main options as typed properties for the preferences system, each tied
 * by a Prefs attribute to a key under game.Main Options. Almost every property casts the wrapped
 * Resource to GMMainOptions and forwards to the field of the same name. The exceptions are the
 * default script type, which goes to Resource.project, and the two colours, which are wrapped and
 * unwrapped through Colour. The adapter keeps no state, so each set writes to the resource
 * immediately.
 */
using System;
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
	/// These properties carry only Prefs metadata, with no Inspectable attribute. Each accessor
	/// except the default script type as-casts Resource to GMMainOptions, so any other resource
	/// type makes the first access throw NullReferenceException.
	/// </summary>
	public class GMMainOptionsAdapter : GMOptionsAdapter
	{
		///<summary> Default Script Type </summary>
		[Prefs("game.Main Options.General.option_default_script_type", -9001, "default script type", "default_script_pref", ePrefType.Enum)]
		public eDefaultScriptType option_default_script_type
		{
			// Reads and writes the owning project's setting and not a field on the options
			// resource, so it changes state held by the project. Its Prefs order, -9001, is the
			// lowest in the class.
			get => Resource.project.defaultScriptType;
			set => Resource.project.defaultScriptType = value;
		}

		///<summary> Game GUID </summary>
		[Prefs("game.Main Options.General.game_guid",	int.MaxValue,	"Game GUID",						"ggs_game_guid",							ePrefType.guid_gadget,	new object[] { "search:ggs_new_guid",	} )]
		public string option_gameguid
		{
			// The GUID is stored as a string, and the setter does no format check. The guid_gadget
			// control is given a search argument.
			get => (Resource as GMMainOptions).option_gameguid;
			set { (Resource as GMMainOptions).option_gameguid = value; }
		}

		///<summary> Game Speed </summary>
		[Prefs("game.Main Options.General.game_speed",	-1000,	"Game frames per second",	"ggs_game_speed",	ePrefType.text_int,	new object[] { 1, 99999} )]
		public int option_game_speed
		{
			// The setter does no clamping. The Prefs arguments 1 and 99999 go to the text_int
			// control, and a value assigned in code outside that span is stored as it is.
			get => (Resource as GMMainOptions).option_game_speed;
			set { (Resource as GMMainOptions).option_game_speed = value; }
		}

		///<summary> Default Drawcolour </summary>
		[Prefs("game.Main Options.General.draw_colour",	-999,	"Default draw colour",	"ggs_draw_colour",	ePrefType.colour)]
		public Colour option_draw_colour
		{
			// The resource stores a raw value, and each read wraps it in a new Colour. Changing
			// the returned Colour therefore does not write back.
			get => new Colour((Resource as GMMainOptions).option_draw_colour);
			// Writes unwrap Colour.Value, so the resource keeps the raw form that the getter later
			// rewraps.
			set => (Resource as GMMainOptions).option_draw_colour = value.Value;
		}

		///<summary> Default Window colour </summary>
		[Prefs("game.Main Options.General.window_colour",	-999,	"Window draw colour",	"ggs_window_colour",	ePrefType.colour)]
		public Colour option_window_colour
		{
			// Same wrap and unwrap as the draw colour, applied to the window colour field.
			get => new Colour((Resource as GMMainOptions).option_window_colour);
			set => (Resource as GMMainOptions).option_window_colour = value.Value;
		}

		///<summary> Source control </summary>
		[Prefs("game.Main Options.General.enable",		int.MaxValue,	"Enable Source Control",		"ggs_enable_source_control",	ePrefType.boolean)]
		public bool option_sci_usesci
		{
			get => (Resource as GMMainOptions).option_sci_usesci;
			set => (Resource as GMMainOptions).option_sci_usesci = value;
		}

		///<summary> Author </summary>
		[Prefs("game.Main Options.General.author",		int.MaxValue,	"Author", "ggs_author",	ePrefType.text_string)]
		public string option_author
		{
			get => (Resource as GMMainOptions).option_author;
			set => (Resource as GMMainOptions).option_author = value;
		}

		///<summary> Spine licence accepted </summary>
		[Prefs("game.Main Options.General.spine_licence",		int.MaxValue,	"Spine licence accepted", "Spine_License_AcceptLabel",	ePrefType.label, new object[] { "search:Spine_License_Show"} )]
		public bool option_spine_licence
		{
			// Shown with a label control and a search argument, while stored as a bool on the
			// resource.
			get => (Resource as GMMainOptions).option_spine_licence;
			set => (Resource as GMMainOptions).option_spine_licence = value;
		}

		#region new stuff
		#region legacy stuff 

		/// <summary> Collision Compatibility Mode </summary>
		[Prefs("game.Main Options.General.Legacy.collision_compatibility_mode", int.MaxValue, "Collision Compatibility Mode", "Collision_Compatibility_Mode", ePrefType.boolean)]
		public bool option_collision_compatibility
		{
			// Each legacy flag is an independent boolean passthrough under the Legacy key path.
			// The adapter applies no defaults and no links between them.
			get => (Resource as GMMainOptions).option_collision_compatibility;
			set => (Resource as GMMainOptions).option_collision_compatibility = value;
		}
		/// <summary> Audio error behaviour </summary>
		[Prefs("game.Main Options.General.Legacy.audio_error_behaviour", int.MaxValue, "audio_error_behaviour", "audio_error_behaviour", ePrefType.boolean)]
		public bool option_audio_error_behaviour
		{
			get => (Resource as GMMainOptions).option_audio_error_behaviour;
			set => (Resource as GMMainOptions).option_audio_error_behaviour = value;
		}

		/// <summary> Legacy JSON parsing </summary>
		[Prefs("game.Main Options.General.Legacy.legacy_json_parsing", int.MaxValue, "legacy_json_parsing", "legacy_json_parsing", ePrefType.boolean)]
		public bool option_legacy_json_parsing
		{
			get => (Resource as GMMainOptions).option_legacy_json_parsing;
			set => (Resource as GMMainOptions).option_legacy_json_parsing = value;
		}

		/// <summary> Legacy number conversion </summary>
		[Prefs("game.Main Options.General.Legacy.legacy_number_conversion", int.MaxValue, "legacy_number_conversion", "legacy_number_conversion", ePrefType.boolean)]
		public bool option_legacy_number_conversion
		{
			get => (Resource as GMMainOptions).option_legacy_number_conversion;
			set => (Resource as GMMainOptions).option_legacy_number_conversion = value;
		}

		/// <summary> Legacy other behaviour </summary>
		[Prefs("game.Main Options.General.Legacy.legacy_other_behaviour", int.MaxValue, "legacy_other_behaviour", "legacy_other_behaviour", ePrefType.boolean)]
		public bool option_legacy_other_behaviour
		{
			get => (Resource as GMMainOptions).option_legacy_other_behaviour;
			set => (Resource as GMMainOptions).option_legacy_other_behaviour = value;
		}

		#endregion
		/// <summary> Copy On Write Enable </summary>
		[Prefs("game.Main Options.General.Legacy.copy_on_write_enabled", int.MaxValue - 1, "Copy On Write Enable", "Copy_On_Write_Enable", ePrefType.boolean)]
		public bool option_copy_on_write_enabled
		{
			// Declared outside the legacy region, but its key still sits under the Legacy path.
			// Its order is int.MaxValue - 1, one below the other legacy flags.
			get => (Resource as GMMainOptions).option_copy_on_write_enabled;
			set => (Resource as GMMainOptions).option_copy_on_write_enabled = value;
		}

		/// <summary> Remove Unused Assets </summary>
		[Prefs("game.Main Options.General.remove_unused_assets", int.MaxValue, "Remove Unused Assets", "Remove_Unused_Assets", "strip_unused_assets", ePrefType.boolean)]
		public bool option_remove_unused_assets
		{
			// This Prefs attribute passes an extra string, strip_unused_assets, before the pref
			// type, unlike the other attributes here.
			get => (Resource as GMMainOptions).option_remove_unused_assets;
			set => (Resource as GMMainOptions).option_remove_unused_assets = value;
		}
		#endregion


		#region template info
		///<summary> Project Template image </summary>
		[Prefs("game.Main Options.TemplateInfo.template_image", int.MaxValue, "Project Template image", "ggs_template_image", ePrefType.image_path, new object[] { 438, 180, "template_image.png", "", -1 } )]
		public string option_template_image
		{
			// Template image and icon are path strings. Their Prefs arguments give 438 by 180 and
			// 172 by 172 respectively, each with a file name, an empty string and -1.
			get => (Resource as GMMainOptions).option_template_image;
			set => (Resource as GMMainOptions).option_template_image = value;
		}

		[Prefs("game.Main Options.TemplateInfo.template_icon",	int.MaxValue, "Project Template icon",	"ggs_template_icon",	ePrefType.image_path, new object[] { 172, 172, "template_icon.png", "", -1, "icon" } )]
		public string option_template_icon
		{
			get => (Resource as GMMainOptions).option_template_icon;
			set => (Resource as GMMainOptions).option_template_icon = value;
		}

		[Prefs("game.Main Options.TemplateInfo.template_description",	int.MaxValue, "Project Template description",	"ggs_template_desc",	ePrefType.text_string)]
		public string option_template_description
		{
			// The description is plain text, forwarded unchanged.
			get => (Resource as GMMainOptions).option_template_description;
			set => (Resource as GMMainOptions).option_template_description = value;
		}
		#endregion
		/// <summary>
		/// Does nothing beyond the base constructor. Unlike the macOS adapter, no option is changed
		/// when the adapter is built.
		/// </summary>
		public GMMainOptionsAdapter(ResourceBase _res) : base(_res)
		{
		}
	}
}
