/*
 * Exposes the main game options of a GMMainOptions_Model to the inspector and preferences system.
 * Every property reads straight from the model and writes back only while the model is not locked.
 * The controller keeps no state of its own: each accessor goes through objectModel, which casts
 * the wrapped m_pObject, so that object must be a GMMainOptions_Model. Plain values pass through
 * unchanged, while the graphics and audio option properties translate between sub-model references
 * held in the model and those sub-models' controllers. Each property carries an Inspectable entry,
 * and all but those two also carry a Prefs entry giving a preference key, label and editor type.
 */
using System;
using SolbeTec.Core.Utils;

using SolbeTec.MVC;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Inspector;

using Prefs = SolbeTec.Core.Utils.Preferences.Prefs;


namespace SolbeTec.MVCFormat
{
    [Inspectable("GMMainOptions", null, 774, IsLocalised = false)]
    public class GMMainOptions_Controller : GMOptionsBase_Controller
    {
        // Accessors back to the model and view - these will be helpful and avoid constant casting
        private GMMainOptions_Model objectModel { get { return m_pObject as GMMainOptions_Model; } }
        internal override Type ModelType { get { return typeof(GMMainOptions_Model); } }

        /// <summary>
        /// Reaches the view through the wrapped model object rather than holding its own reference,
        /// so it reflects whatever view that model currently has.
        /// </summary>
        public GMMainOptions_View view { get { return m_pObject.view as GMMainOptions_View; } }

        public Type parentType { get { return typeof(GMOptionsBase_Controller); } }
        /// <summary>
        /// Returns this same object typed as the base controller, and parentType reports that base
        /// type; no separate parent object exists.
        /// </summary>
        public GMOptionsBase_Controller parent { get { return this; } }

        [Inspectable("option_dndproject", "Inspector_Tooltip_option_dndproject", 803, IsLocalised = false)]
        [Prefs("game.Main Options.General.option_dndproject", -9001, "Use DnD™ as default code choice", "ggs_isdnd", ePrefType.boolean)]
        public bool option_dndproject
        {
            get { return objectModel.option_dndproject; }
            // When the model is locked the assignment is dropped silently, with no exception and
            // no model change. Every setter in this class follows the same rule.
            set { if (!objectModel.locked) objectModel.option_dndproject = value; }
        }

        /// <summary>
        /// The guid is kept as a string here, not a System.Guid, and is edited through the
        /// guid_gadget pref type.
        /// </summary>
        [Inspectable("option_gameguid", "Inspector_Tooltip_option_gameguid", 814, IsLocalised = false)]
        [Prefs("game.Main Options.General.game_guid", int.MaxValue, "Game GUID", "ggs_game_guid", ePrefType.guid_gadget)]
        public string option_gameguid
        {
            get { return objectModel.option_gameguid; }
            set { if (!objectModel.locked) objectModel.option_gameguid = value; }
        }

        [Inspectable("option_gameid", "Inspector_Tooltip_option_gameid", 825, IsLocalised = false)]
        [Prefs("game.Main Options.General.game_id", int.MaxValue, "Game ID", "ggs_game_guid", ePrefType.text_string)]
        public string option_gameid
        {
            get { return objectModel.option_gameid; }
            set { if (!objectModel.locked) objectModel.option_gameid = value; }
        }

        /// <summary>
        /// The 1 to 99999 bounds live only on the Prefs entry. The setter forwards any int, such as
        /// 0, to an unlocked model, so range checking depends on whatever reads the attribute.
        /// </summary>
        [Inspectable("option_game_speed", "Inspector_Tooltip_option_game_speed", 836, IsLocalised = false)]
        [Prefs("game.Main Options.General.game_speed", -1000, "Game frames per second", "ggs_game_speed", ePrefType.text_int, 1, 99999)]
        public int option_game_speed
        {
            get { return objectModel.option_game_speed; }
            set { if (!objectModel.locked) objectModel.option_game_speed = value; }
        }

        [Inspectable("option_mips_for_3d_textures", "Inspector_Tooltip_option_mips_for_3d_textures", 847, IsLocalised = false)]
        [Prefs("game.Main Options.General.mips_for_3d_textures", int.MaxValue, "Enable mipmaps for seperate texture pages", "ggs_mips_for_3d_textures", ePrefType.boolean)]
        public bool option_mips_for_3d_textures
        {
            get { return objectModel.option_mips_for_3d_textures; }
            set { if (!objectModel.locked) objectModel.option_mips_for_3d_textures = value; }
        }

        /// <summary>
        /// Both colour options use the Colour type with the colour pref type and share the same
        /// ordering number in their Prefs entries.
        /// </summary>
        [Inspectable("option_draw_colour", "Inspector_Tooltip_option_draw_colour", 858, IsLocalised = false)]
        [Prefs("game.Main Options.General.draw_colour", -999, "Default draw colour", "ggs_draw_colour", ePrefType.colour)]
        public Colour option_draw_colour
        {
            get { return objectModel.option_draw_colour; }
            set { if (!objectModel.locked) objectModel.option_draw_colour = value; }
        }

        [Inspectable("option_window_colour", "Inspector_Tooltip_option_window_colour", 869, IsLocalised = false)]
        [Prefs("game.Main Options.General.window_colour", -999, "Window draw colour", "ggs_window_colour", ePrefType.colour)]
        public Colour option_window_colour
        {
            get { return objectModel.option_window_colour; }
            set { if (!objectModel.locked) objectModel.option_window_colour = value; }
        }

        /// <summary>
        /// The app id is held as a string and edited through its own dedicated pref type rather
        /// than text_int.
        /// </summary>
        [Inspectable("option_steam_app_id", "Inspector_Tooltip_option_steam_app_id", 880, IsLocalised = false)]
        [Prefs("game.Main Options.General.app_id", int.MaxValue, "Steam App Id", "ggs_steam_id", ePrefType.steam_id)]
        public string option_steam_app_id
        {
            get { return objectModel.option_steam_app_id; }
            set { if (!objectModel.locked) objectModel.option_steam_app_id = value; }
        }

        [Inspectable("option_sci_usesci", "Inspector_Tooltip_option_sci_usesci", 891, IsLocalised = false)]
        [Prefs("game.Main Options.General.enable", int.MaxValue, "Enable Source Control", "ggs_enable_source_control", ePrefType.boolean)]
        public bool option_sci_usesci
        {
            get { return objectModel.option_sci_usesci; }
            set { if (!objectModel.locked) objectModel.option_sci_usesci = value; }
        }

        [Inspectable("option_author", "Inspector_Tooltip_option_author", 902, IsLocalised = false)]
        [Prefs("game.Main Options.General.author", int.MaxValue, "Author", "ggs_author", ePrefType.text_string)]
        public string option_author
        {
            get { return objectModel.option_author; }
            set { if (!objectModel.locked) objectModel.option_author = value; }
        }

        /// <summary>
        /// Its Prefs entry uses the hidden type, yet the property stays public and settable under
        /// the same lock rule as the others.
        /// </summary>
        [Inspectable("option_lastchanged", "Inspector_Tooltip_option_lastchanged", 913, IsLocalised = false)]
        [Prefs("game.Main Options.General.last_changed", int.MaxValue, "Last Changed", "ggs_lastchanged", ePrefType.hidden)]
        public string option_lastchanged
        {
            get { return objectModel.option_lastchanged; }
            set { if (!objectModel.locked) objectModel.option_lastchanged = value; }
        }

        /// <summary>
        /// Add-on entries pass extra positional strings after the pref type, named by the inline
        /// comments: image path, label key, extension id, link, link text, a comma-separated
        /// platform list and a failure message key.
        /// </summary>
        [Inspectable("addon_amazon_apis", "Inspector_Tooltip_addon_amazon_apis", 924, IsLocalised = false)]
        [Prefs("game.Main Options.AddOns.Amazon_Apis", int.MaxValue, "Amazon APIs", "addon_amazon_apis", ePrefType.addon_extension,
            /* "img" = */ "Addon/amazon.png",
            /* "lbl" = */ "addon_amazon_apis",
            /* "ext" = */ "com.zenlarel.amazonextension",
            /* "url" = */ "https://developer.amazon.com/public/support/submitting-your-app/tech-docs/appstore-understanding-submission",
            /* "txt" = */ "android_linktoamazonsubmit",
            /* "exc" = */ "AmazonFire,android",
            /* "msg" = */ "Addon_AmazonFireFailedPlatformCheckMessage")]
        public string addon_amazon_apis
        {
            get { return objectModel.addon_amazon_apis; }
            set { if (!objectModel.locked) objectModel.addon_amazon_apis = value; }
        }

        /// <summary>
        /// This entry leaves the link and link text empty, lists a single platform and supplies no
        /// failure message key, so it passes one argument fewer than the entry above.
        /// </summary>
        [Inspectable("addon_google_play_services", "Inspector_Tooltip_addon_google_play_services", 935, IsLocalised = false)]
        [Prefs("game.Main Options.AddOns.GooglePlayServices", int.MaxValue, "Google Play Services", "addon_google_play_services", ePrefType.addon_extension,
            /* "img" = */ "Addon/google_play.png",
            /* "lbl" = */ "addon_google_play_services",
            /* "ext" = */ "com.zenlarel.googleplayservicesextension",
            /* "url" = */ "",
            /* "txt" = */ "",
            /* "exc" = */ "android")]
        public string addon_google_play_services
        {
            get { return objectModel.addon_google_play_services; }
            set { if (!objectModel.locked) objectModel.addon_google_play_services = value; }
        }

        /// <summary>
        /// This property has no Prefs entry because the value is a reference to another model,
        /// shown in the inspector through that model's controller.
        /// </summary>
        [Inspectable("graphics_options", "Inspector_Tooltip_graphics_options", 946, IsLocalised = false)]
        public GMGraphicsOptions_Controller graphics_options { 
            // Maps the stored sub-model to its controller and returns null when no sub-model is
            // set.
            get { if (objectModel.graphics_options == null) return null; else return objectModel.graphics_options.controller; } 
            // Stores the model registered under value.id in the model manager, not the controller
            // passed in, so the controller only carries the id. Because the lock is checked first,
            // value is read only on an unlocked model, and there it must not be null.
            set { if (!objectModel.locked) objectModel.graphics_options = m_pObject.ModelManager.FindObject<GMGraphicsOptions_Model>(value.id); } 
        }

        [Inspectable("audio_options", "Inspector_Tooltip_audio_options", 956, IsLocalised = false)]
        public GMAudioOptions_Controller audio_options
        {
            get { if (objectModel.audio_options == null) return null; else return objectModel.audio_options.controller; }
            // Uses the same id lookup as graphics_options, typed for audio option models.
            set { if (!objectModel.locked) objectModel.audio_options = m_pObject.ModelManager.FindObject<GMAudioOptions_Model>(value.id); }
        }

        [Inspectable("option_spine_licence", "Inspector_Tooltip_option_spine_licence", 966, IsLocalised = false)]
        [Prefs("game.Main Options.General.spine_licence", int.MaxValue, "Spine licence accepted", "Spine_License_AcceptLabel", ePrefType.boolean)]
        public bool option_spine_licence 
        {
            get { return objectModel.option_spine_licence; }
            set { if (!objectModel.locked) objectModel.option_spine_licence = value; }
        }


        public GMMainOptions_Controller(GMMainOptions_Model _model)
            : base(_model)
        {
        }

        /// <summary>
        /// Hides the base Clone with a typed result; the as-cast returns null if the base clone is
        /// not a GMMainOptions_Controller.
        /// </summary>
        public new GMMainOptions_Controller Clone()
        {
            return base.Clone() as GMMainOptions_Controller;
        }
    }
}
