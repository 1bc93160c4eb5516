/*
 * Exposes the HTML5 option values of a GMHtml5Options_Model as inspector-editable,
 * preference-mapped properties on top of GMOptionsBase_Controller. Every property reads straight
 * from the model held in m_pObject and writes back to it only while the model's locked flag is
 * false, so a locked model keeps its values and the setter returns without error. Each property
 * has an Inspectable attribute, with order values rising in steps of 11 from 1001 to 1298 across
 * the 28 properties. Each also has a Prefs attribute giving a dotted preference path, display
 * text, a ggs_ key and an ePrefType kind. The controller keeps no copy of any value, so a read
 * after a write always sees the model's current state.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Inspector;

namespace SolbeTec.MVCFormat
{
    /// <summary>
    /// The class-level order of 972 is below every property order in this class, which starts at
    /// 1001, and IsLocalised is false here just as on each property.
    /// </summary>
    [Inspectable("GMHtml5Options", null, order : 972, IsLocalised = false)]
    public class GMHtml5Options_Controller : GMOptionsBase_Controller
    {
        /// <summary>
        /// Evaluated on every access with an as cast, so if m_pObject holds any other type this is
        /// null and every property below throws NullReferenceException instead of reading or
        /// writing.
        /// </summary>
        private GMHtml5Options_Model objectModel => m_pObject as GMHtml5Options_Model;
        internal override Type      ModelType   => typeof (GMHtml5Options_Model);
        /// <summary>
        /// Yields null when the model's view is not a GMHtml5Options_View; this property only casts
        /// and never creates a view.
        /// </summary>
        public  GMHtml5Options_View view        => m_pObject.view as GMHtml5Options_View;

        /// <summary>
        /// Reports the base controller type, while parent returns this same instance typed as
        /// GMOptionsBase_Controller, so no separate parent object is involved.
        /// </summary>
        public Type                     parentType => typeof (GMOptionsBase_Controller);
        public GMOptionsBase_Controller parent     => this;

        [Inspectable("option_html5_browser_title",        "Inspector_Tooltip_option_html5_browser_title",        order : 1001,IsLocalised = false)]
        [Prefs("game.HTML5.General.browser_title",       int.MaxValue, "Title for Browser",      "ggs_html5_browser_title", ePrefType.text_string)]
        public string option_html5_browser_title
        {
            // The lock is checked on each write, and a value set while locked is dropped rather
            // than queued: with locked true, assigning "My Game" leaves the model's previous title
            // in place and the getter below still returns it after the model is later unlocked.
            set
            {
                if(!objectModel.locked)
                    objectModel.option_html5_browser_title = value;
            }
            // Reads are not gated by the lock, so values stay visible while the model is locked.
            get => objectModel.option_html5_browser_title;
        }
        
        /// <summary>
        /// The value is a BuildVersion, but the Prefs entry declares ePrefType.text_string; the
        /// controller passes the object through unchanged and does no conversion in either
        /// direction.
        /// </summary>
        [Inspectable("option_html5_version",         "Inspector_Tooltip_option_html5_version",         order : 1012,IsLocalised = false)]
        [Prefs("game.HTML5.General.version",      int.MaxValue, "Version",      "ggs_version", ePrefType.text_string)]
        public BuildVersion option_html5_version
        {
            set
            {
                if(!objectModel.locked)
                    objectModel.option_html5_version = value;
            }
            get => objectModel.option_html5_version;
        }
        
        /// <summary>
        /// The folder name is stored exactly as given, including empty strings; no path or
        /// character checks happen here.
        /// </summary>
        [Inspectable("option_html5_foldername",      "Inspector_Tooltip_option_html5_foldername",      order : 1023,IsLocalised = false)]
        [Prefs("game.HTML5.General.folder_name", int.MaxValue, "Name of Folder", "ggs_foldername", ePrefType.text_string)]
        public string option_html5_foldername
        {
            set
            {
                if(!objectModel.locked)
                    objectModel.option_html5_foldername = value;
            }
            get => objectModel.option_html5_foldername;
        }
        
        [Inspectable("option_html5_outputname",   "Inspector_Tooltip_option_html5_outputname",   order : 1034,IsLocalised = false)]
        [Prefs("game.HTML5.General.output_name", int.MaxValue, "Output Name", "ggs_outputname", ePrefType.text_string)]
        public string option_html5_outputname
        {
            set
            {
                if(!objectModel.locked)
                    objectModel.option_html5_outputname = value;
            }
            get => objectModel.option_html5_outputname;
        }
        
        /// <summary>
        /// Holds only the image path string; assigning it does not change option_html5_usesplash,
        /// which is a separate flag set through its own property. The trailing Prefs arguments -1,
        /// -1 and "splash.png" are passed to the attribute as given.
        /// </summary>
        [Inspectable("option_html5_splash_png",  "Inspector_Tooltip_option_html5_splash_png",  order : 1045, IsLocalised = false)]
        [Prefs("game.HTML5.Images.splash", int.MaxValue, "Splash Screen", "ggs_splash_screen", ePrefType.image_path, -1, -1, "splash.png")]
        public string option_html5_splash_png
        {
            set
            {
                if(!objectModel.locked)
                    objectModel.option_html5_splash_png = value;
            }
            get => objectModel.option_html5_splash_png;
        }
        
        /// <summary>
        /// This flag and the splash path are independent model values, so true with an empty path,
        /// or false with a path set, are both accepted.
        /// </summary>
        [Inspectable("option_html5_usesplash",   "Inspector_Tooltip_option_html5_usesplash",   order : 1056, IsLocalised = false)]
        [Prefs("game.HTML5.Images.use_splash", int.MaxValue, "Use Splash Screen", "ggs_use_splash_screen", ePrefType.boolean)]
        public bool option_html5_usesplash
        {
            set
            {
                if(!objectModel.locked)
                    objectModel.option_html5_usesplash = value;
            }
            get => objectModel.option_html5_usesplash;
        }
        
        [Inspectable("option_html5_outputdebugtoconsole", "Inspector_Tooltip_option_html5_outputdebugtoconsole", order : 1067, IsLocalised = false)]
        [Prefs("game.HTML5.General.Options.output_debug_to_console", int.MaxValue, "Output Debug to Console", "ggs_output_debug_to_console", ePrefType.boolean)]
        public bool option_html5_outputdebugtoconsole
        {
            set
            {
                if(!objectModel.locked)
                    objectModel.option_html5_outputdebugtoconsole = value;
            }
            get => objectModel.option_html5_outputdebugtoconsole;
        }
        
        [Inspectable("option_html5_display_cursor",       "Inspector_Tooltip_option_html5_display_cursor",       order : 1078, IsLocalised = false)]
        [Prefs("game.HTML5.General.Options.display_cursor", int.MaxValue, "Display Cursor", "ggs_display_cursor", ePrefType.boolean)]
        public bool option_html5_display_cursor
        {
            set
            {
                if(!objectModel.locked)
                    objectModel.option_html5_display_cursor = value;
            }
            get => objectModel.option_html5_display_cursor;
        }
        
        [Inspectable("option_html5_localrunalert",        "Inspector_Tooltip_option_html5_localrunalert",        order : 1089, IsLocalised = false)]
        [Prefs("game.HTML5.General.Options.outside_server_error", int.MaxValue, "Display \"Running outside server\" alert", "ggs_display_outside_server_alert", ePrefType.boolean)]
        public bool option_html5_localrunalert
        {
            set
            {
                if(!objectModel.locked)
                    objectModel.option_html5_localrunalert = value;
            }
            get => objectModel.option_html5_localrunalert;
        }
        
        /// <summary>
        /// Uses ePrefType.text_filename; the name is stored as a plain string and the controller
        /// does not check that any such file exists.
        /// </summary>
        [Inspectable("option_html5_index",       "Inspector_Tooltip_option_html5_index",       order : 1100, IsLocalised = false)]
        [Prefs("game.HTML5.General.Advanced.index", int.MaxValue, "Included File as index.html", "ggs_included_file_as_index.html", ePrefType.text_filename)]
        public string option_html5_index
        {
            set
            {
                if(!objectModel.locked)
                    objectModel.option_html5_index = value;
            }
            get => objectModel.option_html5_index;
        }
        
        /// <summary>
        /// This is the only property in the class using ePrefType.html5loading, yet the model still
        /// holds a plain string.
        /// </summary>
        [Inspectable("option_html5_loadingbar",  "Inspector_Tooltip_option_html5_loadingbar",  order : 1111, IsLocalised = false)]
        [Prefs("game.HTML5.General.Advanced.loading_bar", int.MaxValue, "Loading Bar Extension", "ggs_loading_bar_extension", ePrefType.html5loading)]
        public string option_html5_loadingbar
        {
            set
            {
                if(!objectModel.locked)
                    objectModel.option_html5_loadingbar = value;
            }
            get => objectModel.option_html5_loadingbar;
        }
        
        /// <summary>
        /// The text is stored verbatim and is not parsed or validated here.
        /// </summary>
        [Inspectable("option_html5_jsprepend",   "Inspector_Tooltip_option_html5_jsprepend",   order : 1122, IsLocalised = false)]
        [Prefs("game.HTML5.General.Advanced.prepend_js", int.MaxValue, "Prepend output .js with", "ggs_prepend_js", ePrefType.text_string)]
        public string option_html5_jsprepend
        {
            set
            {
                if(!objectModel.locked)
                    objectModel.option_html5_jsprepend = value;
            }
            get => objectModel.option_html5_jsprepend;
        }
        
        
        /// <summary>
        /// Same pattern as the splash image, with more Prefs arguments after the default name; the
        /// controller still stores only the string it is given.
        /// </summary>
        [Inspectable("option_html5_icon",       "Inspector_Tooltip_option_html5_icon",       order : 1133, IsLocalised = false)]
        [Prefs("game.HTML5.Images.icon", int.MaxValue, "Icon", "ggs_icon", ePrefType.image_path, -1, -1, "fav.ico", "ico", false, "icon")]
        public string option_html5_icon
        {
            set
            {
                if(!objectModel.locked)
                    objectModel.option_html5_icon = value;
            }
            get => objectModel.option_html5_icon;
        }
        
        [Inspectable("option_html5_allow_fullscreen",        "Inspector_Tooltip_option_html5_allow_fullscreen",        order : 1144, IsLocalised = false)]
        [Prefs("game.HTML5.Graphics.Options.allow_fullscreen", int.MaxValue, "Allow Fullscreen", "ggs_allow_fullscreen", ePrefType.boolean)]
        public bool option_html5_allow_fullscreen
        {
            set
            {
                if(!objectModel.locked)
                    objectModel.option_html5_allow_fullscreen = value;
            }
            get => objectModel.option_html5_allow_fullscreen;
        }
        
        [Inspectable("option_html5_interpolate_pixels",        "Inspector_Tooltip_option_html5_interpolate_pixels",        order : 1155, IsLocalised = false)]
        [Prefs("game.HTML5.Graphics.Options.interpolate_pixels", int.MaxValue, "Interpolate colour between pixels", "ggs_interpolate_pixels", ePrefType.boolean)]
        public bool option_html5_interpolate_pixels
        {
            set
            {
                if(!objectModel.locked)
                    objectModel.option_html5_interpolate_pixels = value;
            }
            get => objectModel.option_html5_interpolate_pixels;
        }
        
        [Inspectable("option_html5_centregame",        "Inspector_Tooltip_option_html5_centregame",        order : 1166, IsLocalised = false)]
        [Prefs("game.HTML5.Graphics.Options.centre_game", int.MaxValue, "Centre game in browser window", "ggs_centre_game_in_browser", ePrefType.boolean)]
        public bool option_html5_centregame
        {
            set
            {
                if(!objectModel.locked)
                    objectModel.option_html5_centregame = value;
            }
            get => objectModel.option_html5_centregame;
        }
        
        [Inspectable("option_html5_usebuiltinparticles",        "Inspector_Tooltip_option_html5_usebuiltinparticles",        order : 1177, IsLocalised = false)]
        [Prefs("game.HTML5.Graphics.Options.use_builtin_particles", int.MaxValue, "Use Built-in Particles", "ggs_use_builtin_particles", ePrefType.boolean)]
        public bool option_html5_usebuiltinparticles
        {
            set
            {
                if(!objectModel.locked)
                    objectModel.option_html5_usebuiltinparticles = value;
            }
            get => objectModel.option_html5_usebuiltinparticles;
        }
        
        [Inspectable("option_html5_usebuiltinfont",        "Inspector_Tooltip_option_html5_usebuiltinfont",        order : 1188, IsLocalised = false)]
        [Prefs("game.HTML5.Graphics.Options.use_builtin_font", int.MaxValue, "Use Built-in Font", "ggs_use_builtin_font", ePrefType.boolean)]
        public bool option_html5_usebuiltinfont
        {
            set
            {
                if(!objectModel.locked)
                    objectModel.option_html5_usebuiltinfont = value;
            }
            get => objectModel.option_html5_usebuiltinfont;
        }
        
        /// <summary>
        /// The three ggs_webgl_ keys list the choices for the Enum editor, but the setter stores
        /// any int it receives without clamping it to those three.
        /// </summary>
        [Inspectable("option_html5_webgl",               "Inspector_Tooltip_option_html5_webgl",               order : 1199, IsLocalised = false)]
        [Prefs("game.HTML5.Graphics.Options.webgl", int.MaxValue, "WebGL", "ggs_webgl", ePrefType.Enum, "ggs_webgl_disabled","ggs_webgl_required","ggs_webgl_autodetect")]
        public int option_html5_webgl
        {
            set
            {
                if(!objectModel.locked)
                    objectModel.option_html5_webgl = value;
            }
            get => objectModel.option_html5_webgl;
        }
        
        /// <summary>
        /// Two choice keys here; as with option_html5_webgl, whatever int arrives is stored
        /// unchecked.
        /// </summary>
        [Inspectable("option_html5_scale",               "Inspector_Tooltip_option_html5_scale",               order : 1210, IsLocalised = false)]
        [Prefs("game.HTML5.Graphics.Options.scale", int.MaxValue, "Scaling", "ggs_scaling", ePrefType.Enum,  "ggs_graphics_scale_keepaspectratio","ggs_graphics_scale_fullscale")]
        public int option_html5_scale
        {
            set
            {
                if(!objectModel.locked)
                    objectModel.option_html5_scale = value;
            }
            get => objectModel.option_html5_scale;
        }
        
        /// <summary>
        /// The Prefs arguments start with "html5" and are followed by six sizes from 256x256 to
        /// 8192x8192, while the property itself is a string, so nothing here parses the chosen size
        /// or checks it against that list before storing it.
        /// </summary>
        [Inspectable("option_html5_texture_page", "Inspector_Tooltip_option_html5_texture_page", order : 1221,IsLocalised = false)]
        [Prefs("game.HTML5.Graphics.Options.texture_page", int.MaxValue, "Texture Page Size", 
                                                                                "ggs_texturepage_size", 
                                                                                ePrefType.texture_page_gadget, 
                                                                                "html5",
                                                                                "256x256",
                                                                                "512x512",
                                                                                "1024x1024",
                                                                                "2048x2048",
                                                                                "4096x4096",
                                                                                "8192x8192"
        )]
        public string option_html5_texture_page
        {
            set
            {
                if(!objectModel.locked)
                    objectModel.option_html5_texture_page = value;
            }
            get => objectModel.option_html5_texture_page;
        }
        
        
        /// <summary>
        /// The trailing Prefs arguments are handed to the addon_extension kind as they stand; this
        /// controller itself only writes a bool to the model.
        /// </summary>
        [Inspectable("option_html5_use_facebook",        "Inspector_Tooltip_option_html5_use_facebook",        order : 1232, IsLocalised = false)]
        [Prefs("game.HTML5.Social.Facebook.use_facebook", int.MaxValue, "Use Facebook", "ggs_use_facebook", ePrefType.addon_extension, "ggs_use_facebook_extension", "com.yoyogames.facebookextension2", "com.yoyogames.facebookextension2", "https://assets.example/assets/259/facebook-as-extension", "https://marketplace.example/redirect/studio_fba")]
        public bool option_html5_use_facebook
        {
            set
            {
                if(!objectModel.locked)
                    objectModel.option_html5_use_facebook = value;
            }
            get => objectModel.option_html5_use_facebook;
        }
        
        /// <summary>
        /// Stored independently of option_html5_use_facebook: the controller accepts any id, empty
        /// or not, whether or not that flag is set.
        /// </summary>
        [Inspectable("option_html5_facebook_id",        "Inspector_Tooltip_option_html5_facebook_id",        order : 1243, IsLocalised = false)]
        [Prefs("game.HTML5.Social.Facebook.facebook_id", int.MaxValue, "Facebook App Id", "ggs_facebook_id", ePrefType.text_string)]
        public string option_html5_facebook_id
        {
            set
            {
                if(!objectModel.locked)
                    objectModel.option_html5_facebook_id = value;
            }
            get => objectModel.option_html5_facebook_id;
        }
        
        /// <summary>
        /// Like the id above, the display name has no link to the enable flag in this controller.
        /// </summary>
        [Inspectable("option_html5_facebook_app_display_name",        "Inspector_Tooltip_option_html5_facebook_app_display_name",        order : 1254, IsLocalised = false)]
        [Prefs("game.HTML5.Social.Facebook.facebook_app_display_name", int.MaxValue, "Facebook Display Name", "ggs_facebook_app_name", ePrefType.text_string)]
        public string option_html5_facebook_app_display_name
        {
            set
            {
                if(!objectModel.locked)
                    objectModel.option_html5_facebook_app_display_name = value;
            }
            get => objectModel.option_html5_facebook_app_display_name;
        }
            
        /// <summary>
        /// As with the Facebook pair, the enable flag and the id below are separate model values
        /// with no cross-check here.
        /// </summary>
        [Inspectable("option_html5_flurry_enable",        "Inspector_Tooltip_option_html5_flurry_enable",        order : 1265, IsLocalised = false)]
        [Prefs("game.HTML5.Analytics.Flurry.enable", int.MaxValue, "Enable Flurry Analytics", "ggs_enable_flurry", ePrefType.boolean)]
        public bool option_html5_flurry_enable
        {
            set
            {
                if(!objectModel.locked)
                    objectModel.option_html5_flurry_enable = value;
            }
            get => objectModel.option_html5_flurry_enable;
        }
                
        [Inspectable("option_html5_flurry_id",        "Inspector_Tooltip_option_html5_flurry_id",        order : 1276, IsLocalised = false)]
        [Prefs("game.HTML5.Analytics.Flurry.id", int.MaxValue, "Flurry Id", "ggs_flurry_id", ePrefType.text_string)]
        public string option_html5_flurry_id
        {
            set
            {
                if (!objectModel.locked)
                    objectModel.option_html5_flurry_id = value;
            }
            get => objectModel.option_html5_flurry_id;
        }
        
        
        /// <summary>
        /// Same pairing as Flurry: enabling this does not require option_html5_google_tracking_id
        /// to hold a value.
        /// </summary>
        [Inspectable("option_html5_google_analytics_enable",        "Inspector_Tooltip_option_html5_google_analytics_enable",        order : 1287, IsLocalised = false)]
        [Prefs("game.HTML5.Analytics.Google.enable", int.MaxValue, "Enable Google Analytics", "ggs_enable_google_analytics", ePrefType.boolean)]
        public bool option_html5_google_analytics_enable
        {
            set
            {
                if(!objectModel.locked)
                    objectModel.option_html5_google_analytics_enable = value;
            }
            get => objectModel.option_html5_google_analytics_enable;
        }
                
        [Inspectable("option_html5_google_tracking_id",        "Inspector_Tooltip_option_html5_google_tracking_id",        order : 1298, IsLocalised = false)]
        [Prefs("game.HTML5.Analytics.Google.id", int.MaxValue, "Google Analytics Id", "ggs_google_analytics_id", ePrefType.text_string)]
        public string option_html5_google_tracking_id
        {
            set
            {
                if (!objectModel.locked)
                    objectModel.option_html5_google_tracking_id = value;
            }
            get => objectModel.option_html5_google_tracking_id;
        }
        
        /// <summary>
        /// Hands the model to the base constructor, and the properties above read it back from
        /// m_pObject; nothing here rejects a null model, and a null one only fails later on first
        /// property access.
        /// </summary>
        public GMHtml5Options_Controller(GMHtml5Options_Model _model) : base(_model) { }
        /// <summary>
        /// Hides rather than overrides the base Clone, so only calls made through a
        /// GMHtml5Options_Controller reference reach this one; the cast throws InvalidCastException
        /// if base.Clone returns an object of another type.
        /// </summary>
        public new GMHtml5Options_Controller Clone() => (GMHtml5Options_Controller)base.Clone();
    }
}
