/*
 * Wraps a GMMacOptions_Model so the inspector and the preferences system can read and edit macOS
 * build settings as typed properties. Each setting is a property whose getter reads the model
 * field of the same name through objectModel, and whose setter writes that field back only while
 * the model's locked flag is false. Every setting carries two attributes. Inspectable gives a
 * name, a tooltip key and a number. Prefs gives a dotted path that files the setting under
 * General, Images, Graphics, Packaging or Social, plus a display label, a label key, a value kind
 * and, on some settings, extra arguments. The controller declares no fields of its own: it is
 * built from a model passed to the base constructor, and Clone returns a copy cast back to this
 * type.
 */
using System;
using SolbeTec.MVC;
using SolbeTec.Core.Utils;
using SolbeTec.Inspector;
using SolbeTec.Core.Utils.Preferences;

namespace SolbeTec.MVCFormat
{
    // A Controller modifies the Model when the user interacts with the program.
    [Inspectable("GMMacOptions", null, 919, IsLocalised = false)]
    public class GMMacOptions_Controller : GMOptionsBase_Controller
    {
        /// <summary>
        /// Reads through m_pObject with "as", so this is null if the wrapped object is not a
        /// GMMacOptions_Model, and every accessor below would then throw.
        /// </summary>
        private GMMacOptions_Model objectModel { get { return m_pObject as GMMacOptions_Model; } }
        /// <summary>
        /// Names the model type this controller works on; it is the same type the constructor
        /// accepts and the type objectModel casts to.
        /// </summary>
        internal override Type ModelType { get { return typeof(GMMacOptions_Model); } }
        /// <summary>
        /// Gives back the model's own view, cast to the Mac options view; null if the model's view
        /// is of another type.
        /// </summary>
        public GMMacOptions_View view { get { return m_pObject.view as GMMacOptions_View; } }
        /// <summary>
        /// Reports the base controller type, which is the declared type of the parent property
        /// below; both describe this object's own base class rather than a separate container.
        /// </summary>
        public Type parentType { get { return typeof(GMOptionsBase_Controller); } }
        /// <summary>
        /// Returns this same instance typed as the base controller, not a separate parent object.
        /// </summary>
        public GMOptionsBase_Controller parent { get { return this; } }

        /// <summary>
        /// The Product Information group under General holds this setting and the next six. Each of
        /// these, like every Prefs entry in this class, passes int.MaxValue in the second position.
        /// </summary>
        [Inspectable("option_mac_display_name", "Inspector_Tooltip_option_mac_display_name", 948, IsLocalised = false)]
        [SolbeTec.Core.Utils.Preferences.Prefs("game.macOS.General.Product Information.display_name", int.MaxValue, "Display Name", "ggs_displayname", SolbeTec.Core.Utils.Preferences.ePrefType.text_string)]
        public string option_mac_display_name
        {
            // The getter has no lock check, so a locked model can still be read; only writes are
            // gated.
            get { return objectModel.option_mac_display_name; }
            // Every setter in this class follows the same rule: while the model is locked, the
            // assignment is dropped silently, with no exception and no feedback, and the getter
            // keeps returning the old value.
            set { if (objectModel.locked == false) { objectModel.option_mac_display_name = value; } }
        }

        /// <summary>
        /// The label key follows the ggs_ prefix used by every setting in this class except the min
        /// version entry, which uses an ios_ key.
        /// </summary>
        [Inspectable("option_mac_app_id", "Inspector_Tooltip_option_mac_app_id", 959, IsLocalised = false)]
        [SolbeTec.Core.Utils.Preferences.Prefs("game.macOS.General.Product Information.app_id", int.MaxValue, "App Id", "ggs_app_id", SolbeTec.Core.Utils.Preferences.ePrefType.text_string)]
        public string option_mac_app_id
        {
            get { return objectModel.option_mac_app_id; }
            // The id is handed to the model unchanged, with no trimming or format check on the
            // string.
            set { if (objectModel.locked == false) { objectModel.option_mac_app_id = value; } }
        }

        /// <summary>
        /// The version is stored as a BuildVersion rather than a string, and its Prefs entry
        /// carries an extra argument of 3 that the other string settings lack.
        /// </summary>
        [Inspectable("option_mac_version", "Inspector_Tooltip_option_mac_version", 970, IsLocalised = false)]
        [SolbeTec.Core.Utils.Preferences.Prefs("game.macOS.General.Product Information.version", int.MaxValue, "Version", "ggs_version", SolbeTec.Core.Utils.Preferences.ePrefType.text_string, 3)]
        public BuildVersion option_mac_version
        {
            // Returns the model's BuildVersion as it is; this controller does no parsing or
            // formatting of the version.
            get { return objectModel.option_mac_version; }
            set { if (objectModel.locked == false) { objectModel.option_mac_version = value; } }
        }

        /// <summary>
        /// The Prefs path ends in app_output and the label key is ggs_app_output, so searching for
        /// the property name output_dir will not find its preference entry.
        /// </summary>
        [Inspectable("option_mac_output_dir", "Inspector_Tooltip_option_mac_output_dir", 981, IsLocalised = false)]
        [SolbeTec.Core.Utils.Preferences.Prefs("game.macOS.General.Product Information.app_output", int.MaxValue, "App Output", "ggs_app_output", SolbeTec.Core.Utils.Preferences.ePrefType.text_string)]
        public string option_mac_output_dir
        {
            get { return objectModel.option_mac_output_dir; }
            // The directory text is passed to the model without any check that it exists or is
            // well formed.
            set { if (objectModel.locked == false) { objectModel.option_mac_output_dir = value; } }
        }

        /// <summary>
        /// Team ID and Signing Identity are the only product fields whose Prefs entry adds a
        /// tooltip key, in the form "tooltip:&lt;key&gt;".
        /// </summary>
        [Inspectable("option_mac_team_id", "Inspector_Tooltip_option_mac_team_id", 992, IsLocalised = false)]
        [SolbeTec.Core.Utils.Preferences.Prefs("game.macOS.General.Product Information.team_id", int.MaxValue, "Team ID", "ggs_team_id", SolbeTec.Core.Utils.Preferences.ePrefType.text_string, "tooltip:ggs_team_id_tooltip")]
        public string option_mac_team_id
        {
            get { return objectModel.option_mac_team_id; }
            set { if (objectModel.locked == false) { objectModel.option_mac_team_id = value; } }
        }

        /// <summary>
        /// As with Team ID, the tooltip key is passed as a "tooltip:"-prefixed string in the last
        /// Prefs argument, in addition to the tooltip key given to Inspectable.
        /// </summary>
        [Inspectable("option_mac_signing_identity", "Inspector_Tooltip_option_mac_signing_identity", 1003, IsLocalised = false)]
        [SolbeTec.Core.Utils.Preferences.Prefs("game.macOS.General.Product Information.signing_identity", int.MaxValue, "Signing Identity", "ggs_signing_id", SolbeTec.Core.Utils.Preferences.ePrefType.text_string, "tooltip:ggs_signing_id_tooltip")]
        public string option_mac_signing_identity
        {
            get { return objectModel.option_mac_signing_identity; }
            set { if (objectModel.locked == false) { objectModel.option_mac_signing_identity = value; } }
        }

        [Inspectable("option_mac_copyright", "Inspector_Tooltip_option_mac_copyright", 1014, IsLocalised = false)]
        [SolbeTec.Core.Utils.Preferences.Prefs("game.macOS.General.Product Information.copyright", int.MaxValue, "Copyright", "ggs_copyright", SolbeTec.Core.Utils.Preferences.ePrefType.text_string)]
        public string option_mac_copyright
        {
            get { return objectModel.option_mac_copyright; }
            set { if (objectModel.locked == false) { objectModel.option_mac_copyright = value; } }
        }

        /// <summary>
        /// The two -1 values and the "splash\\splash.png" path are passed to Prefs for this image
        /// setting. The icon entry below instead passes 1024, 1024 together with its own path.
        /// </summary>
        [Inspectable("option_mac_splash_png", "Inspector_Tooltip_option_mac_splash_png", 1025, IsLocalised = false)]
        [SolbeTec.Core.Utils.Preferences.Prefs("game.macOS.Images.splash", int.MaxValue, "Splash Screen", "ggs_splash_screen", SolbeTec.Core.Utils.Preferences.ePrefType.image_path, -1, -1, "splash\\splash.png")]
        public string option_mac_splash_png
        {
            // The default path given to Prefs is not applied by this getter, which returns
            // whatever string the model currently holds.
            get { return objectModel.option_mac_splash_png; }
            set { if (objectModel.locked == false) { objectModel.option_mac_splash_png = value; } }
        }

        /// <summary>
        /// The icon entry passes 1024 by 1024 plus extra arguments "png", true and "icon" that the
        /// splash entry does not have.
        /// </summary>
        [Inspectable("option_mac_icon_png", "Inspector_Tooltip_option_mac_icon_png", 1036, IsLocalised = false)]
        [SolbeTec.Core.Utils.Preferences.Prefs("game.macOS.Images.icon", int.MaxValue, "Icon", "ggs_icon", SolbeTec.Core.Utils.Preferences.ePrefType.image_path, 1024, 1024, "icons\\1024.png", "png", true, "icon")]
        public string option_mac_icon_png
        {
            // The getter returns the model's path string with no size or extension check; the 1024
            // by 1024 and "png" values are only arguments to Prefs.
            get { return objectModel.option_mac_icon_png; }
            set { if (objectModel.locked == false) { objectModel.option_mac_icon_png = value; } }
        }

        /// <summary>
        /// First of the Graphics Options flags. This setting and the next seven share the
        /// game.macOS.Graphics.Options path and ePrefType.boolean.
        /// </summary>
        [Inspectable("option_mac_menu_dock", "Inspector_Tooltip_option_mac_menu_dock", 1047, IsLocalised = false)]
        [SolbeTec.Core.Utils.Preferences.Prefs("game.macOS.Graphics.Options.menu_dock", int.MaxValue, "Allow Menu and Dock in Fullscreen", "ggs_allow_menu_dock_fullscreen", SolbeTec.Core.Utils.Preferences.ePrefType.boolean)]
        public bool option_mac_menu_dock
        {
            get { return objectModel.option_mac_menu_dock; }
            // A bool cannot be null, so for this and the other flag settings every write made
            // while the model is unlocked reaches the model.
            set { if (objectModel.locked == false) { objectModel.option_mac_menu_dock = value; } }
        }

        [Inspectable("option_mac_display_cursor", "Inspector_Tooltip_option_mac_display_cursor", 1058, IsLocalised = false)]
        [SolbeTec.Core.Utils.Preferences.Prefs("game.macOS.Graphics.Options.display_cursor", int.MaxValue, "Display Cursor", "ggs_display_cursor", SolbeTec.Core.Utils.Preferences.ePrefType.boolean)]
        public bool option_mac_display_cursor
        {
            get { return objectModel.option_mac_display_cursor; }
            set { if (objectModel.locked == false) { objectModel.option_mac_display_cursor = value; } }
        }

        /// <summary>
        /// Start Fullscreen and Allow Fullscreen Switching are separate flags, and nothing in this
        /// controller ties one to the other, so any combination of the two can be stored.
        /// </summary>
        [Inspectable("option_mac_start_fullscreen", "Inspector_Tooltip_option_mac_start_fullscreen", 1069, IsLocalised = false)]
        [SolbeTec.Core.Utils.Preferences.Prefs("game.macOS.Graphics.Options.start_fullscreen", int.MaxValue, "Start Fullscreen", "ggs_start_fullscreen", SolbeTec.Core.Utils.Preferences.ePrefType.boolean)]
        public bool option_mac_start_fullscreen
        {
            get { return objectModel.option_mac_start_fullscreen; }
            set { if (objectModel.locked == false) { objectModel.option_mac_start_fullscreen = value; } }
        }

        [Inspectable("option_mac_allow_fullscreen", "Inspector_Tooltip_option_mac_allow_fullscreen", 1080, IsLocalised = false)]
        [SolbeTec.Core.Utils.Preferences.Prefs("game.macOS.Graphics.Options.allow_fullscreen", int.MaxValue, "Allow Fullscreen Switching", "ggs_allow_fullscreen", SolbeTec.Core.Utils.Preferences.ePrefType.boolean)]
        public bool option_mac_allow_fullscreen
        {
            get { return objectModel.option_mac_allow_fullscreen; }
            set { if (objectModel.locked == false) { objectModel.option_mac_allow_fullscreen = value; } }
        }

        [Inspectable("option_mac_interpolate_pixels", "Inspector_Tooltip_option_mac_interpolate_pixels", 1091, IsLocalised = false)]
        [SolbeTec.Core.Utils.Preferences.Prefs("game.macOS.Graphics.Options.interpolate_pixels", int.MaxValue, "Interpolate colours between pixels", "ggs_interpolate_pixels", SolbeTec.Core.Utils.Preferences.ePrefType.boolean)]
        public bool option_mac_interpolate_pixels
        {
            get { return objectModel.option_mac_interpolate_pixels; }
            set { if (objectModel.locked == false) { objectModel.option_mac_interpolate_pixels = value; } }
        }

        [Inspectable("option_mac_vsync", "Inspector_Tooltip_option_mac_vsync", 1102, IsLocalised = false)]
        [SolbeTec.Core.Utils.Preferences.Prefs("game.macOS.Graphics.Options.vsync", int.MaxValue, "Use synchronization to avoid tearing", "ggs_vsync", SolbeTec.Core.Utils.Preferences.ePrefType.boolean)]
        public bool option_mac_vsync
        {
            get { return objectModel.option_mac_vsync; }
            set { if (objectModel.locked == false) { objectModel.option_mac_vsync = value; } }
        }

        /// <summary>
        /// Like menu_dock, its label key does not simply repeat the path segment: it reads
        /// ggs_player_resize_window rather than ggs_resize_window.
        /// </summary>
        [Inspectable("option_mac_resize_window", "Inspector_Tooltip_option_mac_resize_window", 1113, IsLocalised = false)]
        [SolbeTec.Core.Utils.Preferences.Prefs("game.macOS.Graphics.Options.resize_window", int.MaxValue, "Allow player to resize window", "ggs_player_resize_window", SolbeTec.Core.Utils.Preferences.ePrefType.boolean)]
        public bool option_mac_resize_window
        {
            get { return objectModel.option_mac_resize_window; }
            set { if (objectModel.locked == false) { objectModel.option_mac_resize_window = value; } }
        }

        [Inspectable("option_mac_enable_retina", "Inspector_Tooltip_option_mac_enable_retina", 1124, IsLocalised = false)]
        [SolbeTec.Core.Utils.Preferences.Prefs("game.macOS.Graphics.Options.enable_retina", int.MaxValue, "Enable Retina", "ggs_enable_retina", SolbeTec.Core.Utils.Preferences.ePrefType.boolean)]
        public bool option_mac_enable_retina
        {
            get { return objectModel.option_mac_enable_retina; }
            set { if (objectModel.locked == false) { objectModel.option_mac_enable_retina = value; } }
        }

        /// <summary>
        /// Stored as an int, while Prefs offers the two scale keys as an enumeration.
        /// Keep-aspect-ratio is listed first and full-scale second.
        /// </summary>
        [Inspectable("option_mac_scale", "Inspector_Tooltip_option_mac_scale", 1135, IsLocalised = false)]
        [SolbeTec.Core.Utils.Preferences.Prefs("game.macOS.Graphics.Options.scale", int.MaxValue, "Scaling", "ggs_scaling", SolbeTec.Core.Utils.Preferences.ePrefType.Enum, "ggs_graphics_scale_keepaspectratio", "ggs_graphics_scale_fullscale")]
        public int option_mac_scale
        {
            // Any int is accepted, including negative numbers or values beyond the two listed
            // choices. No range check is made before the model is written.
            get { return objectModel.option_mac_scale; }
            set { if (objectModel.locked == false) { objectModel.option_mac_scale = value; } }
        }

        /// <summary>
        /// Unlike the scale setting, this value is the chosen text itself, such as "2048x2048". The
        /// leading "mac" argument is passed to Prefs ahead of the size list.
        /// </summary>
        [Inspectable("option_mac_texture_page", "Inspector_Tooltip_option_mac_texture_page", 1146, IsLocalised = false)]
        [SolbeTec.Core.Utils.Preferences.Prefs("game.macOS.Graphics.Options.texture_page", int.MaxValue, "Texture Page Size", "ggs_texturepage_size", SolbeTec.Core.Utils.Preferences.ePrefType.Enum, "mac", "256x256", "512x512", "1024x1024", "2048x2048", "4096x4096", "8192x8192")]
        public string option_mac_texture_page
        {
            get { return objectModel.option_mac_texture_page; }
            // The setter stores any string, not only the six listed sizes, so a value such as
            // "300x300" written directly still reaches the model.
            set { if (objectModel.locked == false) { objectModel.option_mac_texture_page = value; } }
        }

        /// <summary>
        /// First of the Packaging entries, under the App Store group; the two network permission
        /// flags that follow sit one level deeper, under Permissions.
        /// </summary>
        [Inspectable("option_mac_build_app_store", "Inspector_Tooltip_option_mac_build_app_store", 1157, IsLocalised = false)]
        [SolbeTec.Core.Utils.Preferences.Prefs("game.macOS.Packaging.App Store.build_app_store", int.MaxValue, "Build for Mac App Store", "ggs_build_mac_app_store", SolbeTec.Core.Utils.Preferences.ePrefType.boolean)]
        public bool option_mac_build_app_store
        {
            get { return objectModel.option_mac_build_app_store; }
            set { if (objectModel.locked == false) { objectModel.option_mac_build_app_store = value; } }
        }

        /// <summary>
        /// Incoming and outgoing network access are separate flags, and either one can be set
        /// without the other.
        /// </summary>
        [Inspectable("option_mac_allow_incoming_network", "Inspector_Tooltip_option_mac_allow_incoming_network", 1168, IsLocalised = false)]
        [SolbeTec.Core.Utils.Preferences.Prefs("game.macOS.Packaging.App Store.Permissions.allow_incoming_network", int.MaxValue, "Allow Incoming Network Connections", "ggs_allow_incoming_network_connections", SolbeTec.Core.Utils.Preferences.ePrefType.boolean)]
        public bool option_mac_allow_incoming_network
        {
            get { return objectModel.option_mac_allow_incoming_network; }
            set { if (objectModel.locked == false) { objectModel.option_mac_allow_incoming_network = value; } }
        }

        [Inspectable("option_mac_allow_outgoing_network", "Inspector_Tooltip_option_mac_allow_outgoing_network", 1179, IsLocalised = false)]
        [SolbeTec.Core.Utils.Preferences.Prefs("game.macOS.Packaging.App Store.Permissions.allow_outgoing_network", int.MaxValue, "Allow Outgoing Network Connections", "ggs_allow_outgoing_network_connections", SolbeTec.Core.Utils.Preferences.ePrefType.boolean)]
        public bool option_mac_allow_outgoing_network
        {
            get { return objectModel.option_mac_allow_outgoing_network; }
            set { if (objectModel.locked == false) { objectModel.option_mac_allow_outgoing_network = value; } }
        }

        /// <summary>
        /// The category is kept as the selected text itself, so renaming an entry in this list
        /// changes the value that gets stored.
        /// </summary>
        [Inspectable("option_mac_app_category", "Inspector_Tooltip_option_mac_app_category", 1190, IsLocalised = false)]
        [SolbeTec.Core.Utils.Preferences.Prefs("game.macOS.Packaging.App Store.app_category", int.MaxValue, "Mac App Store Category", "ggs_mac_app_category", SolbeTec.Core.Utils.Preferences.ePrefType.Enum,
            "Business",
            "Developer Tools",
            "Education",
            "Entertainment",
            "Finance",
            "Games",
            "Games - Action Games",
            "Games - Adventure Games",
            "Games - Arcade Games",
            "Games - Board Games",
            "Games - Card Games",
            "Games - Casino Games",
            "Games - Dice Games",
            "Games - Educational Games",
            "Games - Family Games",
            "Games - Kids Games",
            "Games - Music Games",
            "Games - Puzzle Games",
            "Games - Racing Games",
            "Games - Role Playing Games",
            "Games - Simulation Games",
            "Games - Sports Games",
            "Games - Strategy Games",
            "Games - Trivia Games",
            "Games - Word Games",
            "Graphics Design",
            "Healthcare & Fitness",
            "Lifestyle",
            "Medical",
            "Music",
            "News",
            "Photography",
            "Productivity",
            "Reference",
            "Social Networking",
            "Sports",
            "Travel",
            "Utilities",
            "Video",
            "Weather")]
        public string option_mac_app_category
        {
            // The setter is written before the getter here, but it obeys the same lock rule as
            // every other setter.
            set { if (objectModel.locked == false) { objectModel.option_mac_app_category = value; } }
            // Returns the stored text, which may fall outside the listed category names, because
            // the setter does no check against the list.
            get { return objectModel.option_mac_app_category; }
        }

        /// <summary>
        /// The Steam switch sits under "game.macOS.General.enable", not under a Steam-named path.
        /// </summary>
        [Inspectable("option_mac_enable_steam", "Inspector_Tooltip_option_mac_enable_steam", 1201, IsLocalised = false)]
        [SolbeTec.Core.Utils.Preferences.Prefs("game.macOS.General.enable", int.MaxValue, "Enable Steam", "ggs_enable_steam", SolbeTec.Core.Utils.Preferences.ePrefType.boolean)]
        public bool option_mac_enable_steam
        {
            get { return objectModel.option_mac_enable_steam; }
            set { if (objectModel.locked == false) { objectModel.option_mac_enable_steam = value; } }
        }

        /// <summary>
        /// Sits directly under General beside the Steam switch, rather than under Packaging with
        /// the App Store permissions.
        /// </summary>
        [Inspectable("option_mac_disable_sandbox", "Inspector_Tooltip_option_mac_disable_sandbox", 1212, IsLocalised = false)]
        [SolbeTec.Core.Utils.Preferences.Prefs("game.macOS.General.disable_sandbox", int.MaxValue, "Disable file sandboxing", "ggs_disable_sandbox", SolbeTec.Core.Utils.Preferences.ePrefType.boolean)]
        public bool option_mac_disable_sandbox
        {
            get { return objectModel.option_mac_disable_sandbox; }
            set { if (objectModel.locked == false) { objectModel.option_mac_disable_sandbox = value; } }
        }

        /// <summary>
        /// The only setting filed under the Social group.
        /// </summary>
        [Inspectable("option_mac_apple_sign_in", "Inspector_Tooltip_option_mac_apple_sign_in", 1223, IsLocalised = false)]
        [SolbeTec.Core.Utils.Preferences.Prefs("game.macOS.Social.apple_sign_in", int.MaxValue, "Enable Apple Sign In", "ggs_enable_apple_sign_in", SolbeTec.Core.Utils.Preferences.ePrefType.boolean)]
        public bool option_mac_apple_sign_in
        {
            get { return objectModel.option_mac_apple_sign_in; }
            set { if (objectModel.locked == false) { objectModel.option_mac_apple_sign_in = value; } }
        }

        /// <summary>
        /// The property is a string edited as text and uses the "ios_min_version" label key. The
        /// getter and setter pass the string through unchanged.
        /// </summary>
        [Inspectable("option_mac_min_version", "Inspector_Tooltip_option_mac_min_version", 1231, IsLocalised = false)]
        [SolbeTec.Core.Utils.Preferences.Prefs("game.macOS.General.option_mac_min_version", int.MaxValue, "Min Version", "ios_min_version", SolbeTec.Core.Utils.Preferences.ePrefType.text_string)]
        public string option_mac_min_version
        {
            get { return objectModel.option_mac_min_version; }
            // As with the other text settings, no format check is made, so a value such as "10.15"
            // is stored exactly as typed.
            set { if (objectModel.locked == false) { objectModel.option_mac_min_version = value; } }
        }

        #region Constructor / Clone
        /// <summary>
        /// Takes the concrete Mac options model, the type ModelType reports, and adds nothing
        /// beyond the base constructor.
        /// </summary>
        public GMMacOptions_Controller(GMMacOptions_Model _model)
            : base(_model)
        {
        }

        /// <summary>
        /// Hides the base Clone so callers get the typed controller. The result is null if the base
        /// clone is not a GMMacOptions_Controller.
        /// </summary>
        public new GMMacOptions_Controller Clone()
        {
            // Because new hides the base method rather than overriding it, a caller holding this
            // object as the base controller type still reaches the base Clone and gets its base
            // return type.
            return base.Clone() as GMMacOptions_Controller;
        }
        #endregion
    }
}
