/*
 * Exposes the PlayStation 4 game options to the editor's inspector and preferences system by
 * wrapping a GMPS4Options resource. Each property is a pass-through: its getter and setter cast
 * the adapter's Resource to GMPS4Options and read or write the field of the same name, so the
 * adapter keeps no copy of its own. The Inspectable and Prefs attributes on each property carry
 * the preference path, labels, editor kind and extra arguments that decide how the setting is
 * shown. The version property is the one exception to plain pass-through, since it wraps the
 * stored string in a new BuildVersion built with 4 on every read and stores value.ToString() on
 * write.
 */
using System.ComponentModel;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Inspector;
using SolbeTec.Resources;

namespace SolbeTec.Resources
{
    // This is the adapter used to display the PlayStation 4 settings for the game options. 
    public class GMPS4OptionsAdapter : GMOptionsAdapter
    {
        // These are used in the PlayStation 4 section. 
        [Inspectable("option_ps4_version", "Inspector_Tooltip_option_ps4_version", 15, IsLocalised = false)]
        [Prefs("game.PlayStation 4.General.Product Information.version", int.MaxValue, "ggs_version", "", ePrefType.text_string, new object[] { 4 })]
        public BuildVersion option_ps4_version { get { return new BuildVersion((Resource as GMPS4Options).option_ps4_version, 4); } set { (Resource as GMPS4Options).option_ps4_version = value.ToString(); } }

        /// <summary>
        /// Every accessor here relies on Resource being a GMPS4Options; if it is anything else, the
        /// as-cast gives null and the member access throws NullReferenceException. The value is
        /// passed through unchanged, so an empty or null content ID is stored as given.
        /// </summary>
        [Inspectable("option_ps4_package_id", "Inspector_Tooltip_option_ps4_package_id", 26, IsLocalised = false)]
        [Prefs("game.PlayStation 4.General.Product Information.content_id", int.MaxValue, "Package Content ID", "ggs_content_id", ePrefType.text_string, new object[] { })]
        public string option_ps4_package_id { get { return (Resource as GMPS4Options).option_ps4_package_id; } set { (Resource as GMPS4Options).option_ps4_package_id = value; } }

        /// <summary>
        /// Shown as a plain text_string with an empty extra-argument array, so any formatting or
        /// length rule for the passcode is not enforced in this setter.
        /// </summary>
        [Inspectable("option_ps4_passcode", "Inspector_Tooltip_option_ps4_passcode", 37, IsLocalised = false)]
        [Prefs("game.PlayStation 4.General.Product Information.passcode", int.MaxValue, "Passcode", "ggs_passcode", ePrefType.text_string, new object[] { })]
        public string option_ps4_passcode { get { return (Resource as GMPS4Options).option_ps4_passcode; } set { (Resource as GMPS4Options).option_ps4_passcode = value; } }

        /// <summary>
        /// Unlike the properties above, the fourth Prefs argument is an empty string here while the
        /// label is the fixed text "NpTitleId".
        /// </summary>
        [Inspectable("option_ps4_nptitleid", "Inspector_Tooltip_option_ps4_nptitleid", 48, IsLocalised = false)]
        [Prefs("game.PlayStation 4.General.Product Information.title_id", int.MaxValue, "NpTitleId", "", ePrefType.text_string, new object[] { })]
        public string option_ps4_nptitleid { get { return (Resource as GMPS4Options).option_ps4_nptitleid; } set { (Resource as GMPS4Options).option_ps4_nptitleid = value; } }

        /// <summary>
        /// Follows the same pattern as the title ID: a fixed label, an empty fourth argument, and a
        /// string that the setter stores without checks.
        /// </summary>
        [Inspectable("option_ps4_nptitlesecret", "Inspector_Tooltip_option_ps4_nptitlesecret", 59, IsLocalised = false)]
        [Prefs("game.PlayStation 4.General.Product Information.title_secret", int.MaxValue, "NpTitleSecret", "", ePrefType.text_string, new object[] { })]
        public string option_ps4_nptitlesecret { get { return (Resource as GMPS4Options).option_ps4_nptitlesecret; } set { (Resource as GMPS4Options).option_ps4_nptitlesecret = value; } }

        /// <summary>
        /// The four properties starting here keep string values but use PS4-specific ePrefType
        /// kinds with empty argument arrays, so the choice of editor comes from the type value
        /// alone.
        /// </summary>
        [Inspectable("option_ps4_paramsfo", "Inspector_Tooltip_option_ps4_paramsfo", 70, IsLocalised = false)]
        [Prefs("game.PlayStation 4.General.Product Information.param_sfo", int.MaxValue, "PARAM.SFO", "", ePrefType.ps4_param_sfo, new object[] { })]
        public string option_ps4_paramsfo { get { return (Resource as GMPS4Options).option_ps4_paramsfo; } set { (Resource as GMPS4Options).option_ps4_paramsfo = value; } }

        /// <summary>
        /// Sits in the same Product Information group as PARAM.SFO and uses its own
        /// ePrefType.ps4_np_titledat kind.
        /// </summary>
        [Inspectable("option_ps4_nptitledat", "Inspector_Tooltip_option_ps4_nptitledat", 81, IsLocalised = false)]
        [Prefs("game.PlayStation 4.General.Product Information.np_title_dat", int.MaxValue, "nptitle.dat", "", ePrefType.ps4_np_titledat, new object[] { })]
        public string option_ps4_nptitledat { get { return (Resource as GMPS4Options).option_ps4_nptitledat; } set { (Resource as GMPS4Options).option_ps4_nptitledat = value; } }

        /// <summary>
        /// A string-backed setting that is edited through the ps4_trophy_edit preference kind
        /// rather than as free text.
        /// </summary>
        [Inspectable("option_ps4_trophyedit", "Inspector_Tooltip_option_ps4_trophyedit", 92, IsLocalised = false)]
        [Prefs("game.PlayStation 4.General.Product Information.trophy_edit", int.MaxValue, "Trophy Editor", "", ePrefType.ps4_trophy_edit, new object[] { })]
        public string option_ps4_trophyedit { get { return (Resource as GMPS4Options).option_ps4_trophyedit; } set { (Resource as GMPS4Options).option_ps4_trophyedit = value; } }

        /// <summary>
        /// Shares the same layout as the other PS4-specific kinds: the label is "Share Param",
        /// there is no localisation key, and the argument array is empty.
        /// </summary>
        [Inspectable("option_ps4_shareparam", "Inspector_Tooltip_option_ps4_shareparam", 103, IsLocalised = false)]
        [Prefs("game.PlayStation 4.General.Product Information.share_param", int.MaxValue, "Share Param", "", ePrefType.ps4_share_param, new object[] { })]
        public string option_ps4_shareparam { get { return (Resource as GMPS4Options).option_ps4_shareparam; } set { (Resource as GMPS4Options).option_ps4_shareparam = value; } }

        /// <summary>
        /// The pref key and property use "pronunciation" while the shown label reads "Voice
        /// Recognition"; renaming either side must keep the key string unchanged so stored
        /// preferences still match.
        /// </summary>
        [Inspectable("option_ps4_pronunciation", "Inspector_Tooltip_option_ps4_pronunciation", 114, IsLocalised = false)]
        [Prefs("game.PlayStation 4.General.Product Information.pronunciation", int.MaxValue, "Voice Recognition", "", ePrefType.ps4_voice_recognition, new object[] { })]
        public string option_ps4_pronunciation { get { return (Resource as GMPS4Options).option_ps4_pronunciation; } set { (Resource as GMPS4Options).option_ps4_pronunciation = value; } }

        /// <summary>
        /// The image properties use ePrefType.image_path, and their argument arrays share one
        /// shape: two numbers, a path under sce_sys, an empty string and false. Here the numbers
        /// are 1920 and 1080 and the path is sce_sys\\pic1.png.
        /// </summary>
        [Inspectable("option_ps4_splash_screen", "Inspector_Tooltip_option_ps4_splash_screen", 125, IsLocalised = false)]
        [Prefs("game.PlayStation 4.Images.splash_screen", int.MaxValue, "Splash Screen", "ggs_splash_screen", ePrefType.image_path, new object[]
        {
            1920, 1080, "sce_sys\\pic1.png", "", false
        })]
        public string option_ps4_splash_screen { get { return (Resource as GMPS4Options).option_ps4_splash_screen; } set { (Resource as GMPS4Options).option_ps4_splash_screen = value; } }

        /// <summary>
        /// The array has the same shape as the splash screen's, with 228 and 128, the path
        /// sce_sys\\save_data.png, and a sixth entry "icon" that the splash screen lacks.
        /// </summary>
        [Inspectable("option_ps4_save_data_icon", "Inspector_Tooltip_option_ps4_save_data_icon", 136, IsLocalised = false)]
        [Prefs("game.PlayStation 4.Images.save_data_icon", int.MaxValue, "Save Data Icon", "ggs_save_data_icon", ePrefType.image_path, new object[]
        {
            228, 128, "sce_sys\\save_data.png", "", false, "icon"
        })]
        public string option_ps4_save_data_icon { get { return (Resource as GMPS4Options).option_ps4_save_data_icon; } set { (Resource as GMPS4Options).option_ps4_save_data_icon = value; } }

        /// <summary>
        /// This matches the splash screen's numbers, 1920 and 1080, but points at sce_sys\\pic0.png
        /// instead of pic1.png.
        /// </summary>
        [Inspectable("option_ps4_trophy_screen", "Inspector_Tooltip_option_ps4_trophy_screen", 147, IsLocalised = false)]
        [Prefs("game.PlayStation 4.Images.trophy_screen", int.MaxValue, "Trophy Screen", "ggs_trophy_screen", ePrefType.image_path, new object[]
        {
            1920, 1080, "sce_sys\\pic0.png", "", false
        })]
        public string option_ps4_trophy_screen { get { return (Resource as GMPS4Options).option_ps4_trophy_screen; } set { (Resource as GMPS4Options).option_ps4_trophy_screen = value; } }

        /// <summary>
        /// The boolean kind passes no extra arguments, and the flag goes straight to the resource.
        /// </summary>
        [Inspectable("option_ps4_interpolate_pixels", "Inspector_Tooltip_option_ps4_interpolate_pixels", 158, IsLocalised = false)]
        [Prefs("game.PlayStation 4.Graphics.Options.interpolate_pixels", int.MaxValue, "Interpolate colours between pixels", "ggs_interpolate_pixels", ePrefType.boolean, new object[] { })]
        public bool option_ps4_interpolate_pixels { get { return (Resource as GMPS4Options).option_ps4_interpolate_pixels; } set { (Resource as GMPS4Options).option_ps4_interpolate_pixels = value; } }

        /// <summary>
        /// Another plain boolean with no extra arguments, and its localisation key is spelled out
        /// in full.
        /// </summary>
        [Inspectable("option_ps4_display_cursor", "Inspector_Tooltip_option_ps4_display_cursor", 169, IsLocalised = false)]
        [Prefs("game.PlayStation 4.Graphics.Options.display_cursor", int.MaxValue, "Display Cursor when Touchpad active", "ggs_display_cursor_when_touchpad_active", ePrefType.boolean, new object[] { })]
        public bool option_ps4_display_cursor { get { return (Resource as GMPS4Options).option_ps4_display_cursor; } set { (Resource as GMPS4Options).option_ps4_display_cursor = value; } }

        /// <summary>
        /// Stored as an int, while the Enum preference lists two choice keys in the order
        /// keep-aspect-ratio and then full-scale. The setter does no range check, so any int
        /// written here reaches the resource.
        /// </summary>
        [Inspectable("option_ps4_scale", "Inspector_Tooltip_option_ps4_scale", 180, IsLocalised = false)]
        [Prefs("game.PlayStation 4.Graphics.Options.scale", int.MaxValue, "Scaling", "ggs_scaling", ePrefType.Enum, new object[] { "ggs_graphics_scale_keepaspectratio", "ggs_graphics_scale_fullscale" })]
        public int option_ps4_scale { get { return (Resource as GMPS4Options).option_ps4_scale; } set { (Resource as GMPS4Options).option_ps4_scale = value; } }

        /// <summary>
        /// The first argument "ps4" is followed by seven size strings that double from 256x256 to
        /// 16384x16384. The property itself holds the chosen string as it is.
        /// </summary>
        [Inspectable("option_ps4_texture_page", "Inspector_Tooltip_option_ps4_texture_page", 191, IsLocalised = false)]
        [Prefs("game.PlayStation 4.Graphics.Options.texture_page", int.MaxValue, "Texture Page Size", "ggs_texturepage_size", ePrefType.texture_page_gadget, new object[] { "ps4", "256x256", "512x512", "1024x1024", "2048x2048", "4096x4096", "8192x8192", "16384x16384" })]
        public string option_ps4_texture_page { get { return (Resource as GMPS4Options).option_ps4_texture_page; } set { (Resource as GMPS4Options).option_ps4_texture_page = value; } }

        /// <summary>
        /// A text_int setting whose arguments are -1, 65536 and a tooltip key shared with the
        /// height property. The setter writes any int through without applying those numbers.
        /// </summary>
        [Inspectable("option_ps4_max_display_width", "Inspector_Tooltip_option_ps4_max_display_width", 202, IsLocalised = false)]
        [Prefs("game.PlayStation 4.Graphics.max_display_width", int.MaxValue, "", "ggs_ps4_max_display_width", ePrefType.text_int, new object[] { -1, 65536, "tooltip:ggs_ps4_max_display_tooltip" })]
        public int option_ps4_max_display_width { get { return (Resource as GMPS4Options).option_ps4_max_display_width; } set { (Resource as GMPS4Options).option_ps4_max_display_width = value; } }

        /// <summary>
        /// Mirrors max_display_width, with the same -1 and 65536 arguments and the same tooltip
        /// key, and differs only in the pref path and the field it stores.
        /// </summary>
        [Inspectable("option_ps4_max_display_height", "Inspector_Tooltip_option_ps4_max_display_height", 213, IsLocalised = false)]
        [Prefs("game.PlayStation 4.Graphics.max_display_height", int.MaxValue, "", "ggs_ps4_max_display_height", ePrefType.text_int, new object[] { -1, 65536, "tooltip:ggs_ps4_max_display_tooltip" })]
        public int option_ps4_max_display_height { get { return (Resource as GMPS4Options).option_ps4_max_display_height; } set { (Resource as GMPS4Options).option_ps4_max_display_height = value; } }

        /// <summary>
        /// Has the same argument shape as the save data icon, including the trailing "icon", with
        /// 512 and 512 and the path sce_sys\\icon0.png.
        /// </summary>
        [Inspectable("option_ps4_icon", "Inspector_Tooltip_option_ps4_icon", 224, IsLocalised = false)]
        [Prefs("game.PlayStation 4.Images.icon", int.MaxValue, "Icon", "ggs_icon", ePrefType.image_path, new object[]
        {
            512, 512, "sce_sys\\icon0.png", "", false, "icon"
        })]
        public string option_ps4_icon { get { return (Resource as GMPS4Options).option_ps4_icon; } set { (Resource as GMPS4Options).option_ps4_icon = value; } }

        /// <summary>
        /// The only image whose first two arguments are -1 and -1, and its label argument is empty.
        /// The path sce_sys\\shareoverlayimage.png and the trailing "icon" follow the icon's
        /// layout.
        /// </summary>
        [Inspectable("option_ps4_shareoverlay_image", "Inspector_Tooltip_option_ps4_shareoverlay_image", 235, IsLocalised = false)]
        [Prefs("game.PlayStation 4.Images.shareoverlay_image", int.MaxValue, "", "ggs_share_overlay", ePrefType.image_path, new object[]
        {
            -1, -1, "sce_sys\\shareoverlayimage.png", "", false, "icon"
        })]
        public string option_ps4_shareoverlay_image { get { return (Resource as GMPS4Options).option_ps4_shareoverlay_image; } set { (Resource as GMPS4Options).option_ps4_shareoverlay_image = value; } }

        /// <summary>
        /// The properties from here through pronunciation_sig sit under the debug.Files pref group.
        /// Each one is a plain text_string path with no label key and no arguments, and its setter
        /// stores the text unchanged.
        /// </summary>
        [Inspectable("option_ps4_nptitledat_file", "Inspector_Tooltip_option_ps4_nptitledat_file", 246, IsLocalised = false)]
        [Prefs("game.PlayStation 4.debug.Files.nptitledat", int.MaxValue, "nptitle.dat path", "", ePrefType.text_string, new object[] { })]
        public string option_ps4_nptitledat_file { get { return (Resource as GMPS4Options).option_ps4_nptitledat_file; } set { (Resource as GMPS4Options).option_ps4_nptitledat_file = value; } }

        /// <summary>
        /// Holds a separate file path for param.sfo, alongside the PARAM.SFO setting that is edited
        /// through its own preference kind.
        /// </summary>
        [Inspectable("option_ps4_paramsfo_file", "Inspector_Tooltip_option_ps4_paramsfo_file", 257, IsLocalised = false)]
        [Prefs("game.PlayStation 4.debug.Files.paramsfo", int.MaxValue, "param.sfo path", "", ePrefType.text_string, new object[] { })]
        public string option_ps4_paramsfo_file { get { return (Resource as GMPS4Options).option_ps4_paramsfo_file; } set { (Resource as GMPS4Options).option_ps4_paramsfo_file = value; } }

        /// <summary>
        /// Holds a text path for trophy00.trp, stored as given.
        /// </summary>
        [Inspectable("option_ps4_trophy00trp_file", "Inspector_Tooltip_option_ps4_trophy00trp_file", 268, IsLocalised = false)]
        [Prefs("game.PlayStation 4.debug.Files.trophy00trp", int.MaxValue, "trophy00.trp path", "", ePrefType.text_string, new object[] { })]
        public string option_ps4_trophy00trp_file { get { return (Resource as GMPS4Options).option_ps4_trophy00trp_file; } set { (Resource as GMPS4Options).option_ps4_trophy00trp_file = value; } }

        /// <summary>
        /// Holds a text path for shareparam.json, next to the Share Param setting above.
        /// </summary>
        [Inspectable("option_ps4_shareparam_file", "Inspector_Tooltip_option_ps4_shareparam_file", 279, IsLocalised = false)]
        [Prefs("game.PlayStation 4.debug.Files.shareparamjson", int.MaxValue, "shareparam.json path", "", ePrefType.text_string, new object[] { })]
        public string option_ps4_shareparam_file { get { return (Resource as GMPS4Options).option_ps4_shareparam_file; } set { (Resource as GMPS4Options).option_ps4_shareparam_file = value; } }

        /// <summary>
        /// The pref key ends in "prnuncationxml" as written, unlike the property name. Saved
        /// preferences are looked up by that exact key string, so it must stay as it is.
        /// </summary>
        [Inspectable("option_ps4_pronunciation_file", "Inspector_Tooltip_option_ps4_pronunciation_file", 290, IsLocalised = false)]
        [Prefs("game.PlayStation 4.debug.Files.prnuncationxml", int.MaxValue, "pronunciation.xml path", "", ePrefType.text_string, new object[] { })]
        public string option_ps4_pronunciation_file { get { return (Resource as GMPS4Options).option_ps4_pronunciation_file; } set { (Resource as GMPS4Options).option_ps4_pronunciation_file = value; } }

        /// <summary>
        /// Holds the companion .sig path to the pronunciation XML path, with the same plain
        /// text_string handling.
        /// </summary>
        [Inspectable("option_ps4_pronunciation_sig", "Inspector_Tooltip_option_ps4_pronunciation_sig", 301, IsLocalised = false)]
        [Prefs("game.PlayStation 4.debug.Files.pronunciationsig", int.MaxValue, "pronunciation.sig path", "", ePrefType.text_string, new object[] { })]
        public string option_ps4_pronunciation_sig { get { return (Resource as GMPS4Options).option_ps4_pronunciation_sig; } set { (Resource as GMPS4Options).option_ps4_pronunciation_sig = value; } }

        /// <summary>
        /// The base-unit memory pair takes text_int arguments of 100, 3300 and a tooltip key. Onion
        /// and garlic each have their own tooltip.
        /// </summary>
        [Inspectable("option_ps4_onion", "Inspector_Tooltip_option_ps4_onion", 312, IsLocalised = false)]
        [Prefs("game.PlayStation 4.General.Base_Unit_Memory.base_onion", int.MaxValue, "", "ggs_onion", ePrefType.text_int, new object[] { 100, 3300, "tooltip:ggs_ps4_onion_memory_tooltip" })]
        public int option_ps4_onion { get { return (Resource as GMPS4Options).option_ps4_onion; } set { (Resource as GMPS4Options).option_ps4_onion = value; } }

        /// <summary>
        /// Matches the onion setting, with the same 100 and 3300 arguments, but uses the garlic
        /// label and tooltip keys and its own pref path.
        /// </summary>
        [Inspectable("option_ps4_garlic", "Inspector_Tooltip_option_ps4_garlic", 323, IsLocalised = false)]
        [Prefs("game.PlayStation 4.General.Base_Unit_Memory.base_garlic", int.MaxValue, "", "ggs_garlic", ePrefType.text_int, new object[] { 100, 3300, "tooltip:ggs_ps4_garlic_memory_tooltip" })]
        public int option_ps4_garlic { get { return (Resource as GMPS4Options).option_ps4_garlic; } set { (Resource as GMPS4Options).option_ps4_garlic = value; } }

        /// <summary>
        /// Reuses the base "ggs_onion" label key and onion tooltip key, so the two settings differ
        /// only by the Neo_Memory pref path and the second argument, 3800 instead of 3300.
        /// </summary>
        [Inspectable("option_ps4_neo_onion", "Inspector_Tooltip_option_ps4_neo_onion", 334, IsLocalised = false)]
        [Prefs("game.PlayStation 4.General.Neo_Memory.neo_onion", int.MaxValue, "", "ggs_onion", ePrefType.text_int, new object[] { 100, 3800, "tooltip:ggs_ps4_onion_memory_tooltip" })]
        public int option_ps4_neo_onion { get { return (Resource as GMPS4Options).option_ps4_neo_onion; } set { (Resource as GMPS4Options).option_ps4_neo_onion = value; } }

        /// <summary>
        /// Likewise reuses the base garlic label and tooltip keys with 3800 as the second argument;
        /// as with every int setting here, the setter itself applies no limit.
        /// </summary>
        [Inspectable("option_ps4_neo_garlic", "Inspector_Tooltip_option_ps4_neo_garlic", 345, IsLocalised = false)]
        [Prefs("game.PlayStation 4.General.Neo_Memory.neo_garlic", int.MaxValue, "", "ggs_garlic", ePrefType.text_int, new object[] { 100, 3800, "tooltip:ggs_ps4_garlic_memory_tooltip" })]
        public int option_ps4_neo_garlic { get { return (Resource as GMPS4Options).option_ps4_neo_garlic; } set { (Resource as GMPS4Options).option_ps4_neo_garlic = value; } }

        /// <summary>
        /// Only forwards the resource to the base adapter. Since every property reads through
        /// Resource on each access, the adapter must be built over a GMPS4Options, and edits take
        /// effect on that object at once.
        /// </summary>
        public GMPS4OptionsAdapter(ResourceBase _res) : base(_res)
        {

        }
    }
}
