/*
 * Exposes a set of PlayStation 4 build options held in a GMPS4Options_Model through two wrappers:
 * a controller whose properties read and write the model, and a view whose properties can only
 * read it. Neither class keeps any fields of its own. Each property goes back to the model through
 * the inherited m_pObject on every access, so nothing is cached. Each controller property carries
 * an Inspectable attribute (inspector name and tooltip key) and a Prefs attribute whose key path
 * starts with "game.PlayStation 4". Controller writes reach the model only while the model is
 * unlocked. Construction and cloning are handed to the base classes.
 */
using System;
using SolbeTec.Inspector;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Resources;
using Newtonsoft.Json;

namespace SolbeTec.MVCFormat
{
	/// <summary>
	/// Registers the controller with the inspector under "GMPS4Options" with a null tooltip key.
	/// IsLocalised = false is set here and on every property attribute in this class.
	/// </summary>
	[Inspectable("GMPS4Options", null, 1053, IsLocalised = false)]
	public class GMPS4Options_Controller : GMOptionsBase_Controller
	{
		/// <summary>
		/// Casts with "as", so if m_pObject is not a GMPS4Options_Model this yields null and every
		/// property below throws NullReferenceException on its first access.
		/// </summary>
		private GMPS4Options_Model objectModel { get { return m_pObject as GMPS4Options_Model; } } 
		/// <summary>
		/// Reports GMPS4Options_Model as the model type this controller wraps, overriding the base
		/// member.
		/// </summary>
		internal override Type ModelType { get { return typeof(GMPS4Options_Model); } }

		/// <summary>
		/// Hides the base view member with "new", so callers that hold a GMOptionsBase_Controller
		/// reference still reach the base member. The "as" cast returns null when the model's view
		/// is not a GMPS4Options_View.
		/// </summary>
		public new GMPS4Options_View view { get { return m_pObject.view as GMPS4Options_View; } }

		/// <summary>
		/// Both members are plain constants of the hierarchy: the type is always
		/// GMOptionsBase_Controller, and parent is this same instance seen through its base type.
		/// </summary>
		public Type parentType { get { return typeof(GMOptionsBase_Controller); } }
		public GMOptionsBase_Controller parent { get { return this; } }

		#region Properties

		
		/// <summary>
		/// The third Inspectable argument goes up by 11 from each property to the next, from 1082
		/// here to 1412 on the last one. The Prefs key path puts the option under "General.Product
		/// Information". Only this Prefs attribute passes a trailing 4 after its ePrefType.
		/// </summary>
		[Inspectable("option_ps4_version", "Inspector_Tooltip_option_ps4_version", 1082, IsLocalised = false)]
		[Prefs("game.PlayStation 4.General.Product Information.version", int.MaxValue, "ggs_version", "", ePrefType.text_string, 4 )]
		public BuildVersion option_ps4_version
		{
			get { return objectModel.option_ps4_version; }
			// Every setter in this class follows this pattern. While objectModel.locked is true,
			// the assignment is skipped silently, with no exception and no return value to signal
			// it. A caller that reads the property back after a locked write gets the old value.
			set { if(!objectModel.locked) { objectModel.option_ps4_version=value; } }
		}
		
		
		/// <summary>
		/// Unlike the version entry, which leaves its fourth Prefs argument empty, this one passes
		/// both a display label and a "ggs_" resource key.
		/// </summary>
		[Inspectable("option_ps4_package_id", "Inspector_Tooltip_option_ps4_package_id", 1093, IsLocalised = false)]
		[Prefs("game.PlayStation 4.General.Product Information.content_id", int.MaxValue, "Package Content ID", "ggs_content_id", ePrefType.text_string )]
		public string option_ps4_package_id
		{
			get { return objectModel.option_ps4_package_id; }
			set { if(!objectModel.locked) { objectModel.option_ps4_package_id=value; } }
		}
		
		
		/// <summary>
		/// Stored and returned as a plain string. The setter does no format or length check, so
		/// null or empty values reach the model unchanged.
		/// </summary>
		[Inspectable("option_ps4_passcode", "Inspector_Tooltip_option_ps4_passcode", 1104, IsLocalised = false)]
		[Prefs("game.PlayStation 4.General.Product Information.passcode", int.MaxValue, "Passcode", "ggs_passcode", ePrefType.text_string )]
		public string option_ps4_passcode
		{
			get { return objectModel.option_ps4_passcode; }
			set { if(!objectModel.locked) { objectModel.option_ps4_passcode=value; } }
		}
		
		
		[Inspectable("option_ps4_nptitleid", "Inspector_Tooltip_option_ps4_nptitleid", 1115, IsLocalised = false)]
		[Prefs("game.PlayStation 4.General.Product Information.title_id", int.MaxValue, "NpTitleId", "", ePrefType.text_string )]
		public string option_ps4_nptitleid
		{
			get { return objectModel.option_ps4_nptitleid; }
			set { if(!objectModel.locked) { objectModel.option_ps4_nptitleid=value; } }
		}
		
		
		/// <summary>
		/// Like the other string options, it goes through the controller setter under the lock rule
		/// and is read back unchanged by the view's getter.
		/// </summary>
		[Inspectable("option_ps4_nptitlesecret", "Inspector_Tooltip_option_ps4_nptitlesecret", 1126, IsLocalised = false)]
		[Prefs("game.PlayStation 4.General.Product Information.title_secret", int.MaxValue, "NpTitleSecret", "", ePrefType.text_string )]
		public string option_ps4_nptitlesecret
		{
			get { return objectModel.option_ps4_nptitlesecret; }
			set { if(!objectModel.locked) { objectModel.option_ps4_nptitlesecret=value; } }
		}
		
		
		/// <summary>
		/// Uses ePrefType.text_filename rather than text_string. The property itself is still an
		/// unvalidated string, so the file is neither checked nor opened here.
		/// </summary>
		[Inspectable("option_ps4_paramsfo", "Inspector_Tooltip_option_ps4_paramsfo", 1137, IsLocalised = false)]
		[Prefs("game.PlayStation 4.General.Product Information.param_sfo", int.MaxValue, "PARAM.SFO", "", ePrefType.text_filename )]
		public string option_ps4_paramsfo
		{
			get { return objectModel.option_ps4_paramsfo; }
			set { if(!objectModel.locked) { objectModel.option_ps4_paramsfo=value; } }
		}
		
		
		[Inspectable("option_ps4_nptitledat", "Inspector_Tooltip_option_ps4_nptitledat", 1148, IsLocalised = false)]
		[Prefs("game.PlayStation 4.General.Product Information.np_title_dat", int.MaxValue, "nptitle.dat", "", ePrefType.text_filename )]
		public string option_ps4_nptitledat
		{
			get { return objectModel.option_ps4_nptitledat; }
			set { if(!objectModel.locked) { objectModel.option_ps4_nptitledat=value; } }
		}
		
		
		/// <summary>
		/// Uses its own ePrefType.ps4_trophy_edit value instead of a text type. The share param and
		/// voice recognition entries below follow the same pattern with their own enum values.
		/// </summary>
		[Inspectable("option_ps4_trophyedit", "Inspector_Tooltip_option_ps4_trophyedit", 1159, IsLocalised = false)]
		[Prefs("game.PlayStation 4.General.Product Information.trophy_edit", int.MaxValue, "Trophy Editor", "", ePrefType.ps4_trophy_edit )]
		public string option_ps4_trophyedit
		{
			get { return objectModel.option_ps4_trophyedit; }
			set { if(!objectModel.locked) { objectModel.option_ps4_trophyedit=value; } }
		}
		
		
		[Inspectable("option_ps4_shareparam", "Inspector_Tooltip_option_ps4_shareparam", 1170, IsLocalised = false)]
		[Prefs("game.PlayStation 4.General.Product Information.share_param", int.MaxValue, "Share Param", "", ePrefType.ps4_share_param )]
		public string option_ps4_shareparam
		{
			get { return objectModel.option_ps4_shareparam; }
			set { if(!objectModel.locked) { objectModel.option_ps4_shareparam=value; } }
		}
		
		
		[Inspectable("option_ps4_pronunciation", "Inspector_Tooltip_option_ps4_pronunciation", 1181, IsLocalised = false)]
		[Prefs("game.PlayStation 4.General.Product Information.pronunciation", int.MaxValue, "Voice Recognition", "", ePrefType.ps4_voice_recognition )]
		public string option_ps4_pronunciation
		{
			get { return objectModel.option_ps4_pronunciation; }
			set { if(!objectModel.locked) { objectModel.option_ps4_pronunciation=value; } }
		}
		
		
		/// <summary>
		/// The image_path entries pass two integers and a default relative path under sce_sys after
		/// the type. The setter stores whatever string it gets, so it does not enforce either the
		/// integers or the default.
		/// </summary>
		[Inspectable("option_ps4_splash_screen", "Inspector_Tooltip_option_ps4_splash_screen", 1192, IsLocalised = false)]
		[Prefs("game.PlayStation 4.Images.splash_screen", int.MaxValue, "Splash Screen", "ggs_splash_screen", ePrefType.image_path, 1920, 1080, @"sce_sys\pic1.png" )]
		public string option_ps4_splash_screen
		{
			get { return objectModel.option_ps4_splash_screen; }
			set { if(!objectModel.locked) { objectModel.option_ps4_splash_screen=value; } }
		}
		
		
		/// <summary>
		/// This entry and the icon entry add "", false, "icon" after the default path. The splash
		/// and trophy screen entries stop at the path.
		/// </summary>
		[Inspectable("option_ps4_save_data_icon", "Inspector_Tooltip_option_ps4_save_data_icon", 1203, IsLocalised = false)]
		[Prefs("game.PlayStation 4.Images.save_data_icon", int.MaxValue, "Save Data Icon", "ggs_save_data_icon", ePrefType.image_path, 228, 128, @"sce_sys\save_data.png", "", false, "icon" )]
		public string option_ps4_save_data_icon
		{
			get { return objectModel.option_ps4_save_data_icon; }
			set { if(!objectModel.locked) { objectModel.option_ps4_save_data_icon=value; } }
		}
		
		
		[Inspectable("option_ps4_trophy_screen", "Inspector_Tooltip_option_ps4_trophy_screen", 1214, IsLocalised = false)]
		[Prefs("game.PlayStation 4.Images.trophy_screen", int.MaxValue, "Trophy Screen", "ggs_trophy_screen", ePrefType.image_path, 1920, 1080, @"sce_sys\pic0.png" )]
		public string option_ps4_trophy_screen
		{
			get { return objectModel.option_ps4_trophy_screen; }
			set { if(!objectModel.locked) { objectModel.option_ps4_trophy_screen=value; } }
		}

		/// <summary>
		/// The first of the two boolean options under the "Graphics.Options" key path. Both use
		/// ePrefType.boolean and map directly to bool fields on the model.
		/// </summary>
		[Inspectable("option_ps4_interpolate_pixels", "Inspector_Tooltip_option_ps4_interpolate_pixels", 1225, IsLocalised = false)]
		[Prefs("game.PlayStation 4.Graphics.Options.interpolate_pixels", int.MaxValue, "Interpolate colours between pixels", "ggs_interpolate_pixels", ePrefType.boolean )]
		public bool option_ps4_interpolate_pixels
		{
			get { return objectModel.option_ps4_interpolate_pixels; }
			set { if(!objectModel.locked) { objectModel.option_ps4_interpolate_pixels=value; } }
		}
		
		
		[Inspectable("option_ps4_display_cursor", "Inspector_Tooltip_option_ps4_display_cursor", 1236, IsLocalised = false)]
		[Prefs("game.PlayStation 4.Graphics.Options.display_cursor", int.MaxValue, "Display Cursor when Touchpad active", "ggs_display_cursor_when_touchpad_active", ePrefType.boolean )]
		public bool option_ps4_display_cursor
		{
			get { return objectModel.option_ps4_display_cursor; }
			set { if(!objectModel.locked) { objectModel.option_ps4_display_cursor=value; } }
		}
		
		
		/// <summary>
		/// The model holds a plain int while Prefs declares ePrefType.Enum with two resource keys.
		/// The setter does no range check, so any int, negative ones included, reaches the model
		/// while unlocked.
		/// </summary>
		[Inspectable("option_ps4_scale", "Inspector_Tooltip_option_ps4_scale", 1247, IsLocalised = false)]
		[Prefs("game.PlayStation 4.Graphics.Options.scale", int.MaxValue, "Scaling", "ggs_scaling", ePrefType.Enum, "ggs_graphics_scale_keepaspectratio", "ggs_graphics_scale_fullscale" )]
		public int option_ps4_scale
		{
			get { return objectModel.option_ps4_scale; }
			set { if(!objectModel.locked) { objectModel.option_ps4_scale=value; } }
		}
		
		
		/// <summary>
		/// A string property whose Prefs entry lists size strings from "256x256" to "16384x16384"
		/// after "ps4". The setter does not check the value against that list.
		/// </summary>
		[Inspectable("option_ps4_texture_page", "Inspector_Tooltip_option_ps4_texture_page", 1258, IsLocalised = false)]
		[Prefs("game.PlayStation 4.Graphics.Options.texture_page", int.MaxValue, "Texture Page Size", "ggs_texturepage_size", ePrefType.image_path, "ps4", "256x256", "512x512", "1024x1024", "2048x2048", "4096x4096", "8192x8192", "16384x16384" )]
		public string option_ps4_texture_page
		{
			get { return objectModel.option_ps4_texture_page; }
			set { if(!objectModel.locked) { objectModel.option_ps4_texture_page=value; } }
		}
		
		
		/// <summary>
		/// Sits directly under "Graphics" rather than "Graphics.Options". The -1 and 65536 given to
		/// Prefs are not applied by this setter, which passes any int through. The "tooltip:"
		/// string names the tooltip resource.
		/// </summary>
		[Inspectable("option_ps4_max_display_width", "Inspector_Tooltip_option_ps4_max_display_width", 1269, IsLocalised = false)]
		[Prefs("game.PlayStation 4.Graphics.max_display_width", int.MaxValue, "", "ggs_ps4_max_display_width", ePrefType.text_int, -1, 65536, "tooltip:ggs_ps4_max_display_tooltip" )]
		public int option_ps4_max_display_width
		{
			get { return objectModel.option_ps4_max_display_width; }
			set { if(!objectModel.locked) { objectModel.option_ps4_max_display_width=value; } }
		}
		
		
		/// <summary>
		/// Shares its tooltip resource with the width option above, so editing that resource
		/// changes the text for both.
		/// </summary>
		[Inspectable("option_ps4_max_display_height", "Inspector_Tooltip_option_ps4_max_display_height", 1280, IsLocalised = false)]
		[Prefs("game.PlayStation 4.Graphics.max_display_height", int.MaxValue, "", "ggs_ps4_max_display_height", ePrefType.text_int, -1, 65536, "tooltip:ggs_ps4_max_display_tooltip" )]
		public int option_ps4_max_display_height
		{
			get { return objectModel.option_ps4_max_display_height; }
			set { if(!objectModel.locked) { objectModel.option_ps4_max_display_height=value; } }
		}

		[Inspectable("option_ps4_icon", "Inspector_Tooltip_option_ps4_icon", 1291, IsLocalised = false)]
		[Prefs("game.PlayStation 4.Images.icon", int.MaxValue, "Icon", "ggs_icon", ePrefType.image_path, 512, 512, @"sce_sys\icon0.png", "", false, "icon" )]
		public string option_ps4_icon
		{
			get { return objectModel.option_ps4_icon; }
			set { if(!objectModel.locked) { objectModel.option_ps4_icon=value; } }
		}

		/// <summary>
		/// Passes -1 for both integers where the other image entries pass positive numbers, and it
		/// has an empty display label, like the memory and max display entries.
		/// </summary>
		[Inspectable("option_ps4_shareoverlay_image", "Inspector_Tooltip_option_ps4_shareoverlay_image", 1302, IsLocalised = false)]
		[Prefs("game.PlayStation 4.Images.shareoverlay_image", int.MaxValue, "", "ggs_share_overlay", ePrefType.image_path, -1, -1, @"sce_sys\shareoverlayimage.png", "", false, "icon" )]
		public string option_ps4_shareoverlay_image
		{
			get { return objectModel.option_ps4_shareoverlay_image; }
			set { if(!objectModel.locked) { objectModel.option_ps4_shareoverlay_image=value; } }
		}
		
		/// <summary>
		/// The options from here to the pronunciation signature sit under "debug.Files". Each one
		/// holds a separate path string, independent of the same-named "Product Information"
		/// option; setting one does not update the other.
		/// </summary>
		[Inspectable("option_ps4_nptitledat_file", "Inspector_Tooltip_option_ps4_nptitledat_file", 1313, IsLocalised = false)]
		[Prefs("game.PlayStation 4.debug.Files.nptitledat", int.MaxValue, "nptitle.dat path", "", ePrefType.text_filename )]
		public string option_ps4_nptitledat_file
		{
			get { return objectModel.option_ps4_nptitledat_file; }
			set { if(!objectModel.locked) { objectModel.option_ps4_nptitledat_file=value; } }
		}
		
		
		[Inspectable("option_ps4_paramsfo_file", "Inspector_Tooltip_option_ps4_paramsfo_file", 1324, IsLocalised = false)]
		[Prefs("game.PlayStation 4.debug.Files.paramsfo", int.MaxValue, "param.sfo path", "", ePrefType.text_filename )]
		public string option_ps4_paramsfo_file
		{
			get { return objectModel.option_ps4_paramsfo_file; }
			set { if(!objectModel.locked) { objectModel.option_ps4_paramsfo_file=value; } }
		}
		
		
		[Inspectable("option_ps4_trophy00trp_file", "Inspector_Tooltip_option_ps4_trophy00trp_file", 1335, IsLocalised = false)]
		[Prefs("game.PlayStation 4.debug.Files.trophy00trp", int.MaxValue, "trophy00.trp path", "", ePrefType.text_filename )]
		public string option_ps4_trophy00trp_file
		{
			get { return objectModel.option_ps4_trophy00trp_file; }
			set { if(!objectModel.locked) { objectModel.option_ps4_trophy00trp_file=value; } }
		}
		
		
		[Inspectable("option_ps4_shareparam_file", "Inspector_Tooltip_option_ps4_shareparam_file", 1346, IsLocalised = false)]
		[Prefs("game.PlayStation 4.debug.Files.shareparamjson", int.MaxValue, "shareparam.json path", "", ePrefType.text_filename )]
		public string option_ps4_shareparam_file
		{
			get { return objectModel.option_ps4_shareparam_file; }
			set { if(!objectModel.locked) { objectModel.option_ps4_shareparam_file=value; } }
		}
		
		
		[Inspectable("option_ps4_pronunciation_file", "Inspector_Tooltip_option_ps4_pronunciation_file", 1357, IsLocalised = false)]
		[Prefs("game.PlayStation 4.debug.Files.prnuncationxml", int.MaxValue, "pronunciation.xml path", "", ePrefType.text_filename )]
		public string option_ps4_pronunciation_file
		{
			get { return objectModel.option_ps4_pronunciation_file; }
			set { if(!objectModel.locked) { objectModel.option_ps4_pronunciation_file=value; } }
		}
		
		
		[Inspectable("option_ps4_pronunciation_sig", "Inspector_Tooltip_option_ps4_pronunciation_sig", 1368, IsLocalised = false)]
		[Prefs("game.PlayStation 4.debug.Files.pronunciationsig", int.MaxValue, "pronunciation.sig path", "", ePrefType.text_filename )]
		public string option_ps4_pronunciation_sig
		{
			get { return objectModel.option_ps4_pronunciation_sig; }
			set { if(!objectModel.locked) { objectModel.option_ps4_pronunciation_sig=value; } }
		}


		/// <summary>
		/// The base memory pair sits under "General.Base_Unit_Memory". The Prefs integers 100 and
		/// 3300 are not checked here, so the setter accepts any int.
		/// </summary>
		[Inspectable("option_ps4_onion", "Inspector_Tooltip_option_ps4_onion", 1379, IsLocalised = false)]
		[Prefs("game.PlayStation 4.General.Base_Unit_Memory.base_onion", int.MaxValue, "", "ggs_onion", ePrefType.text_int, 100, 3300, "tooltip:ggs_ps4_onion_memory_tooltip" )]
		public int option_ps4_onion
		{
			get { return objectModel.option_ps4_onion; }
			set { if(!objectModel.locked) { objectModel.option_ps4_onion=value; } }
		}
		
		
		[Inspectable("option_ps4_garlic", "Inspector_Tooltip_option_ps4_garlic", 1390, IsLocalised = false)]
		[Prefs("game.PlayStation 4.General.Base_Unit_Memory.base_garlic", int.MaxValue, "", "ggs_garlic", ePrefType.text_int, 100, 3300, "tooltip:ggs_ps4_garlic_memory_tooltip" )]
		public int option_ps4_garlic
		{
			get { return objectModel.option_ps4_garlic; }
			set { if(!objectModel.locked) { objectModel.option_ps4_garlic=value; } }
		}
		
		
		/// <summary>
		/// Reuses the base entry's "ggs_onion" resource key and tooltip. It differs only in its key
		/// path under "Neo_Memory" and in passing 3800 where the base entry passes 3300.
		/// </summary>
		[Inspectable("option_ps4_neo_onion", "Inspector_Tooltip_option_ps4_neo_onion", 1401, IsLocalised = false)]
		[Prefs("game.PlayStation 4.General.Neo_Memory.neo_onion", int.MaxValue, "", "ggs_onion", ePrefType.text_int, 100, 3800, "tooltip:ggs_ps4_onion_memory_tooltip" )]
		public int option_ps4_neo_onion
		{
			get { return objectModel.option_ps4_neo_onion; }
			set { if(!objectModel.locked) { objectModel.option_ps4_neo_onion=value; } }
		}
		
		
		/// <summary>
		/// Mirrors the neo onion entry: it shares "ggs_garlic" and its tooltip with the base garlic
		/// option and is separated from it only by the key path.
		/// </summary>
		[Inspectable("option_ps4_neo_garlic", "Inspector_Tooltip_option_ps4_neo_garlic", 1412, IsLocalised = false)]
		[Prefs("game.PlayStation 4.General.Neo_Memory.neo_garlic", int.MaxValue, "", "ggs_garlic", ePrefType.text_int, 100, 3800, "tooltip:ggs_ps4_garlic_memory_tooltip" )]
		public int option_ps4_neo_garlic
		{
			get { return objectModel.option_ps4_neo_garlic; }
			set { if(!objectModel.locked) { objectModel.option_ps4_neo_garlic=value; } }
		}
		#endregion 
		#region Constructors

		/// <summary>
		/// Hands the model to the base constructor, which is where m_pObject gets the object that
		/// objectModel casts.
		/// </summary>
		public GMPS4Options_Controller(GMPS4Options_Model _model) : base(_model) {}
		/// <summary>
		/// Hides the base Clone with a typed result. The "as" cast returns null instead of throwing
		/// if the base clone is not a GMPS4Options_Controller.
		/// </summary>
		public new GMPS4Options_Controller Clone() { return base.Clone() as GMPS4Options_Controller; }


		#endregion
	}

	/// <summary>
	/// A read-only counterpart of the controller. Each property has a getter only, so nothing that
	/// holds just the view can change the model, and the locked flag plays no part here.
	/// </summary>
	public class GMPS4Options_View : GMOptionsBase_View
	{
		/// <summary>
		/// The same "as" cast as in the controller: a model of any other type makes this null, and
		/// every getter below then throws NullReferenceException.
		/// </summary>
		private GMPS4Options_Model objectModel { get { return m_pObject as GMPS4Options_Model; } } 
		internal override Type ModelType { get { return typeof(GMPS4Options_Model); } }

		/// <summary>
		/// As in the controller, the type is always GMOptionsBase_View and parent returns this same
		/// instance typed as the base view.
		/// </summary>
		public Type parentType { get { return typeof(GMOptionsBase_View); } }
		public GMOptionsBase_View parent { get { return this; } }

		#region Properties


		/// <summary>
		/// Returns whatever the model holds on each call, so a value stored through the controller
		/// shows here on the next read with no refresh step.
		/// </summary>
		public BuildVersion option_ps4_version
		{
			get { return objectModel.option_ps4_version; }
		}

		public string option_ps4_package_id
		{
			get { return objectModel.option_ps4_package_id; }
		}
		
		public string option_ps4_passcode
		{
			get { return objectModel.option_ps4_passcode; }
		}
		
		public string option_ps4_nptitleid
		{
			get { return objectModel.option_ps4_nptitleid; }
		}
		
		public string option_ps4_nptitlesecret
		{
			get { return objectModel.option_ps4_nptitlesecret; }
		}
		
		public string option_ps4_paramsfo
		{
			get { return objectModel.option_ps4_paramsfo; }
		}
		
		public string option_ps4_nptitledat
		{
			get { return objectModel.option_ps4_nptitledat; }
		}
		
		public string option_ps4_trophyedit
		{
			get { return objectModel.option_ps4_trophyedit; }
		}
		
		public string option_ps4_shareparam
		{
			get { return objectModel.option_ps4_shareparam; }
		}
		
		public string option_ps4_pronunciation
		{
			get { return objectModel.option_ps4_pronunciation; }
		}
		
		public string option_ps4_splash_screen
		{
			get { return objectModel.option_ps4_splash_screen; }
		}

		public string option_ps4_save_data_icon
		{
			get { return objectModel.option_ps4_save_data_icon; }
		}
		
		public string option_ps4_trophy_screen
		{
			get { return objectModel.option_ps4_trophy_screen; }
		}


		public bool option_ps4_interpolate_pixels
		{
			get { return objectModel.option_ps4_interpolate_pixels; }
		}
		
		public bool option_ps4_display_cursor
		{
			get { return objectModel.option_ps4_display_cursor; }
		}
		
		/// <summary>
		/// Returns the raw int from the model, with no mapping to the resource keys the
		/// controller's Prefs entry lists.
		/// </summary>
		public int option_ps4_scale
		{
			get { return objectModel.option_ps4_scale; }
		}
		
		public string option_ps4_texture_page
		{
			get { return objectModel.option_ps4_texture_page; }
		}
		
		/// <summary>
		/// Returns the stored int as-is, so any value the controller let through, such as one
		/// outside its Prefs numbers, shows here unchanged.
		/// </summary>
		public int option_ps4_max_display_width
		{
			get { return objectModel.option_ps4_max_display_width; }
		}
		
		public int option_ps4_max_display_height
		{
			get { return objectModel.option_ps4_max_display_height; }
		}

		public string option_ps4_icon
		{
			get { return objectModel.option_ps4_icon; }
		}

		public string option_ps4_shareoverlay_image
		{
			get { return objectModel.option_ps4_shareoverlay_image; }
		}

		public string option_ps4_nptitledat_file
		{
			get { return objectModel.option_ps4_nptitledat_file; }
		}
		
		public string option_ps4_paramsfo_file
		{
			get { return objectModel.option_ps4_paramsfo_file; }
		}
		
		public string option_ps4_trophy00trp_file
		{
			get { return objectModel.option_ps4_trophy00trp_file; }
		}
		
		public string option_ps4_shareparam_file
		{
			get { return objectModel.option_ps4_shareparam_file; }
		}
		
		public string option_ps4_pronunciation_file
		{
			get { return objectModel.option_ps4_pronunciation_file; }
		}
		
		public string option_ps4_pronunciation_sig
		{
			get { return objectModel.option_ps4_pronunciation_sig; }
		}
		
		/// <summary>
		/// The four memory getters return the base and neo values separately. The view does no
		/// combining or comparing between them.
		/// </summary>
		public int option_ps4_onion
		{
			get { return objectModel.option_ps4_onion; }
		}
		
		public int option_ps4_garlic
		{
			get { return objectModel.option_ps4_garlic; }
		}
		
		public int option_ps4_neo_onion
		{
			get { return objectModel.option_ps4_neo_onion; }
		}
		
		public int option_ps4_neo_garlic
		{
			get { return objectModel.option_ps4_neo_garlic; }
		}
		#endregion 
		#region Constructors

		/// <summary>
		/// Hands the model to the base view constructor, which sets the m_pObject the getters read.
		/// </summary>
		public GMPS4Options_View(GMPS4Options_Model _model) : base(_model) { }
		/// <summary>
		/// Typed Clone via "as", like the controller's: the result is null if the base clone is not
		/// a GMPS4Options_View.
		/// </summary>
		public new GMPS4Options_View Clone() { return base.Clone() as GMPS4Options_View; }


		#endregion
	}
}
