/*
 * Exposes the HTML5 export settings held by a GMHtml5Options resource as typed properties that an
 * inspector and a preferences system can find through their attributes. Each property reads and
 * writes straight through to the matching field on the resource on every access, so the adapter
 * keeps no copy of any value. Only two properties change data on the way through: the browser
 * title passes through macro expansion, and the version converts between its stored text and a
 * BuildVersion. The Prefs keys group the entries by their dotted paths into General, Images,
 * Graphics, Social and Analytics sections.
 */
using System;

using SolbeTec.Inspector;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;

namespace SolbeTec.Resources
{
    /// <summary>
    /// Inspector adapter over a GMHtml5Options resource. Every property casts Resource to
    /// GMHtml5Options on each access, so constructing it over any other resource type fails with an
    /// InvalidCastException on the first property read or write, including the one the constructor
    /// performs.
    /// </summary>
    public class GMHtml5OptionsAdapter : GMOptionsAdapter
    {

        /// <summary>
        /// The third Inspectable argument orders the entries in the inspector: 15, 26, 37 and so
        /// on, rising by 11 per property. A new property needs a value between its neighbours to
        /// appear in that place.
        /// </summary>
        [Inspectable("option_html5_browser_title", "Inspector_Tooltip_option_html5_browser_title", 15, IsLocalised = false)]
        [Prefs("game.HTML5.General.browser_title", int.MaxValue, "Title for Browser", "ggs_html5_browser_title", ePrefType.text_string)]
        public string option_html5_browser_title
        {
            // The getter returns the expanded title rather than the stored text, so callers never
            // see the unexpanded form through this property.
            get { return MacroExpansion.Expand(((GMHtml5Options)Resource).option_html5_browser_title); }
            // value.ToString() throws a NullReferenceException when the title is set to null,
            // before Expand is reached. The stored value is already expanded, so a later read
            // expands it a second time.
            set { ((GMHtml5Options)Resource).option_html5_browser_title = MacroExpansion.Expand(value.ToString()); }
        }

        /// <summary>
        /// The Prefs attribute declares text_string while the property type is BuildVersion. The
        /// getter and setter below do the conversion between the stored text and the object.
        /// </summary>
        [Inspectable("option_html5_version", "Inspector_Tooltip_option_html5_version", 26, IsLocalised = false)]
        [Prefs("game.HTML5.General.version", int.MaxValue, "Version", "ggs_version", ePrefType.text_string)]
        public BuildVersion option_html5_version
        {
            // Builds a new BuildVersion on every read from the stored string. The argument 4 is
            // passed with the raw text, so a change in how BuildVersion treats it changes every
            // version read here. Editing a field of the returned object does not reach the
            // resource; the whole value must be assigned back.
            get { return new BuildVersion(((GMHtml5Options)Resource).option_html5_version, 4); }
            // Stored as text via BuildVersion.ToString(), so what is saved is whatever that method
            // prints, which is then parsed again by the getter. A null value throws here.
            set { ((GMHtml5Options)Resource).option_html5_version = value.ToString(); }
        }

        /// <summary>
        /// The folder name is a plain pass-through with no macro expansion, unlike the browser
        /// title, so any macro text in it is stored and returned literally. This Prefs use passes
        /// no ePrefType, unlike the output name below, which passes text_string.
        /// </summary>
        [Inspectable("option_html5_foldername", "Inspector_Tooltip_option_html5_foldername", 37, IsLocalised = false)]
        [Prefs("game.HTML5.General.folder_name", int.MaxValue, "Name of Folder", "ggs_foldername")]
        public string option_html5_foldername
        {
            // Returns the stored string exactly as it is, which may be null or empty if the
            // resource holds that.
            get { return ((GMHtml5Options)Resource).option_html5_foldername; }
            // Stores the value unchanged: null, empty or padded strings reach the resource with no
            // trimming or checks.
            set { ((GMHtml5Options)Resource).option_html5_foldername = value; }
        }

        /// <summary>
        /// Like the folder name, the output name is stored and returned without expansion or
        /// validation.
        /// </summary>
        [Inspectable("option_html5_outputname", "Inspector_Tooltip_option_html5_outputname", 48, IsLocalised = false)]
        [Prefs("game.HTML5.General.output_name", int.MaxValue, "Output Name", "ggs_outputname", ePrefType.text_string)]
        public string option_html5_outputname
        {
            get { return ((GMHtml5Options)Resource).option_html5_outputname; }
            set { ((GMHtml5Options)Resource).option_html5_outputname = value; }
        }

        /// <summary>
        /// Holds only the path string. Setting it does not change option_html5_usesplash, and
        /// clearing it does not turn the splash off, because each setter touches only its own
        /// field.
        /// </summary>
        [Inspectable("option_html5_splash_png", "Inspector_Tooltip_option_html5_splash_png", 59, IsLocalised = false)]
        [Prefs("game.HTML5.Images.splash", int.MaxValue, "Splash Screen", "ggs_splash_screen", ePrefType.image_path, -1, -1, "splash.png")]
        public string option_html5_splash_png
        {
            get { return ((GMHtml5Options)Resource).option_html5_splash_png; }
            set { ((GMHtml5Options)Resource).option_html5_splash_png = value; }
        }

        /// <summary>
        /// A separate flag from the splash path, so it can be true while the path is empty; nothing
        /// here ties the two together.
        /// </summary>
        [Inspectable("option_html5_usesplash", "Inspector_Tooltip_option_html5_usesplash", 70, IsLocalised = false)]
        [Prefs("game.HTML5.Images.use_splash", int.MaxValue, "Use Splash Screen", "ggs_use_splash_screen", ePrefType.boolean)]
        public bool option_html5_usesplash
        {
            get { return ((GMHtml5Options)Resource).option_html5_usesplash; }
            set { ((GMHtml5Options)Resource).option_html5_usesplash = value; }
        }

        /// <summary>
        /// The next three booleans share the General.Options prefix in their Prefs keys and sit at
        /// orders 81, 92 and 103 in the inspector.
        /// </summary>
        [Inspectable("option_html5_outputdebugtoconsole", "Inspector_Tooltip_option_html5_outputdebugtoconsole", 81, IsLocalised = false)]
        [Prefs("game.HTML5.General.Options.output_debug_to_console", int.MaxValue, "Output Debug to Console", "ggs_output_debug_to_console", ePrefType.boolean)]
        public bool option_html5_outputdebugtoconsole
        {
            // A direct read of the resource field; no default is applied here if the resource was
            // never set.
            get { return ((GMHtml5Options)Resource).option_html5_outputdebugtoconsole; }
            set { ((GMHtml5Options)Resource).option_html5_outputdebugtoconsole = value; }
        }

        [Inspectable("option_html5_display_cursor", "Inspector_Tooltip_option_html5_display_cursor", 92, IsLocalised = false)]
        [Prefs("game.HTML5.General.Options.display_cursor", int.MaxValue, "Display Cursor", "ggs_display_cursor", ePrefType.boolean)]
        public bool option_html5_display_cursor
        {
            get { return ((GMHtml5Options)Resource).option_html5_display_cursor; }
            set { ((GMHtml5Options)Resource).option_html5_display_cursor = value; }
        }

        /// <summary>
        /// The Prefs label contains escaped quote characters, so the displayed text includes
        /// literal double quotes around the alert name.
        /// </summary>
        [Inspectable("option_html5_localrunalert", "Inspector_Tooltip_option_html5_localrunalert", 103, IsLocalised = false)]
        [Prefs("game.HTML5.General.Options.outside_server_error", int.MaxValue, "Display \"Running outside server\" alert", "ggs_display_outside_server_alert", ePrefType.boolean)]
        public bool option_html5_localrunalert
        {
            get { return ((GMHtml5Options)Resource).option_html5_localrunalert; }
            set { ((GMHtml5Options)Resource).option_html5_localrunalert = value; }
        }

        /// <summary>
        /// Uses the html5index preference type. The property itself only carries the chosen file
        /// name as a string; no file is looked up or checked here.
        /// </summary>
        [Inspectable("option_html5_index", "Inspector_Tooltip_option_html5_index", 114, IsLocalised = false)]
        [Prefs("game.HTML5.General.Advanced.index", int.MaxValue, "Included File as index.html", "ggs_included_file_as_index.html", ePrefType.html5index)]
        public string option_html5_index
        {
            get { return ((GMHtml5Options)Resource).option_html5_index; }
            set { ((GMHtml5Options)Resource).option_html5_index = value; }
        }

        /// <summary>
        /// Uses the html5loading preference type, and like the index it is stored as a bare string
        /// with no check that the named item exists.
        /// </summary>
        [Inspectable("option_html5_loadingbar", "Inspector_Tooltip_option_html5_loadingbar", 125, IsLocalised = false)]
        [Prefs("game.HTML5.General.Advanced.loading_bar", int.MaxValue, "Loading Bar Extension", "ggs_loading_bar_extension", ePrefType.html5loading)]
        public string option_html5_loadingbar
        {
            get { return ((GMHtml5Options)Resource).option_html5_loadingbar; }
            set { ((GMHtml5Options)Resource).option_html5_loadingbar = value; }
        }

        /// <summary>
        /// Declared as text_filename for preferences, but only the name string is stored here; no
        /// file content is read or prepended by this adapter.
        /// </summary>
        [Inspectable("option_html5_jsprepend", "Inspector_Tooltip_option_html5_jsprepend", 136, IsLocalised = false)]
        [Prefs("game.HTML5.General.Advanced.prepend_js", int.MaxValue, "Prepend output .js with", "ggs_prepend_js", ePrefType.text_filename)]
        public string option_html5_jsprepend
        {
            get { return ((GMHtml5Options)Resource).option_html5_jsprepend; }
            set { ((GMHtml5Options)Resource).option_html5_jsprepend = value; }
        }

        /// <summary>
        /// The icon's Prefs call passes more trailing arguments than the splash entry ("fav.ico",
        /// "ico", false, "icon"), but the property still stores and returns only the path string.
        /// </summary>
        [Inspectable("option_html5_icon", "Inspector_Tooltip_option_html5_icon", 147, IsLocalised = false)]
        [Prefs("game.HTML5.Images.icon", int.MaxValue, "Icon", "ggs_icon", ePrefType.image_path, -1, -1, "fav.ico", "ico", false, "icon")]
        public string option_html5_icon
        {
            get { return ((GMHtml5Options)Resource).option_html5_icon; }
            set { ((GMHtml5Options)Resource).option_html5_icon = value; }
        }

        /// <summary>
        /// The following five booleans share the Graphics.Options prefix and occupy orders 158
        /// through 202 in steps of 11.
        /// </summary>
        [Inspectable("option_html5_allow_fullscreen", "Inspector_Tooltip_option_html5_allow_fullscreen", 158, IsLocalised = false)]
        [Prefs("game.HTML5.Graphics.Options.allow_fullscreen", int.MaxValue, "Allow Fullscreen", "ggs_allow_fullscreen", ePrefType.boolean)]
        public bool option_html5_allow_fullscreen
        {
            get { return ((GMHtml5Options)Resource).option_html5_allow_fullscreen; }
            set { ((GMHtml5Options)Resource).option_html5_allow_fullscreen = value; }
        }

        [Inspectable("option_html5_interpolate_pixels", "Inspector_Tooltip_option_html5_interpolate_pixels", 169, IsLocalised = false)]
        [Prefs("game.HTML5.Graphics.Options.interpolate_pixels", int.MaxValue, "Interpolate colour between pixels", "ggs_interpolate_pixels", ePrefType.boolean)]
        public bool option_html5_interpolate_pixels
        {
            // Plain pass-through; changing this flag does not touch any other graphics field.
            get { return ((GMHtml5Options)Resource).option_html5_interpolate_pixels; }
            set { ((GMHtml5Options)Resource).option_html5_interpolate_pixels = value; }
        }

        [Inspectable("option_html5_centregame", "Inspector_Tooltip_option_html5_centregame", 180, IsLocalised = false)]
        [Prefs("game.HTML5.Graphics.Options.centre_game", int.MaxValue, "Centre game in browser window", "ggs_centre_game_in_browser", ePrefType.boolean)]
        public bool option_html5_centregame
        {
            get { return ((GMHtml5Options)Resource).option_html5_centregame; }
            set { ((GMHtml5Options)Resource).option_html5_centregame = value; }
        }

        [Inspectable("option_html5_usebuiltinparticles", "Inspector_Tooltip_option_html5_usebuiltinparticles", 191, IsLocalised = false)]
        [Prefs("game.HTML5.Graphics.Options.use_builtin_particles", int.MaxValue, "Use Built-in Particles", "ggs_use_builtin_particles", ePrefType.boolean)]
        public bool option_html5_usebuiltinparticles
        {
            get { return ((GMHtml5Options)Resource).option_html5_usebuiltinparticles; }
            set { ((GMHtml5Options)Resource).option_html5_usebuiltinparticles = value; }
        }

        [Inspectable("option_html5_usebuiltinfont", "Inspector_Tooltip_option_html5_usebuiltinfont", 202, IsLocalised = false)]
        [Prefs("game.HTML5.Graphics.Options.use_builtin_font", int.MaxValue, "Use Built-in Font", "ggs_use_builtin_font", ePrefType.boolean)]
        public bool option_html5_usebuiltinfont
        {
            get { return ((GMHtml5Options)Resource).option_html5_usebuiltinfont; }
            set { ((GMHtml5Options)Resource).option_html5_usebuiltinfont = value; }
        }

        /// <summary>
        /// The property is an int while Prefs lists three choice labels. The setter accepts any
        /// int, so a value such as 5 reaches the resource unchanged, and the getter returns it as
        /// is.
        /// </summary>
        [Inspectable("option_html5_webgl", "Inspector_Tooltip_option_html5_webgl", 213, IsLocalised = false)]
        [Prefs("game.HTML5.Graphics.Options.webgl", int.MaxValue, "WebGL", "ggs_webgl", ePrefType.Enum, "ggs_webgl_disabled", "ggs_webgl_required", "ggs_webgl_autodetect")]
        public int option_html5_webgl
        {
            // Returns the raw stored number, not one of the label strings listed in the attribute.
            get { return ((GMHtml5Options)Resource).option_html5_webgl; }
            set { ((GMHtml5Options)Resource).option_html5_webgl = value; }
        }

        /// <summary>
        /// Two choice labels are listed for scaling, but the stored value is still an unrestricted
        /// int passed straight through.
        /// </summary>
        [Inspectable("option_html5_scale", "Inspector_Tooltip_option_html5_scale", 224, IsLocalised = false)]
        [Prefs("game.HTML5.Graphics.Options.scale", int.MaxValue, "Scaling", "ggs_scaling", ePrefType.Enum, "ggs_graphics_scale_keepaspectratio", "ggs_graphics_scale_fullscale")]
        public int option_html5_scale
        {
            // Returns the stored int as is, so a number outside the two listed choices comes back
            // unchanged.
            get { return ((GMHtml5Options)Resource).option_html5_scale; }
            set { ((GMHtml5Options)Resource).option_html5_scale = value; }
        }

        /// <summary>
        /// Stored as text rather than a number. A value such as "1024x1024" is kept verbatim, and a
        /// string outside the listed sizes is accepted by the setter as well.
        /// </summary>
        [Inspectable("option_html5_texture_page", "Inspector_Tooltip_option_html5_texture_page", 235, IsLocalised = false)]
        [Prefs("game.HTML5.Graphics.Options.texture_page", int.MaxValue, "Texture Page Size", "ggs_texturepage_size", ePrefType.texture_page_gadget,
                     "html5", "256x256", "512x512", "1024x1024", "2048x2048", "4096x4096", "8192x8192")]
        public string option_html5_texture_page
        {
            // Returns the text form, so any caller that needs the width or height must parse it
            // itself.
            get { return ((GMHtml5Options)Resource).option_html5_texture_page; }
            set { ((GMHtml5Options)Resource).option_html5_texture_page = value; }
        }

        /// <summary>
        /// A bool property paired with the app id and display name below. Setting it to false
        /// leaves both of those strings untouched, so they survive being switched off and on again.
        /// </summary>
        [Inspectable("option_html5_use_facebook", "Inspector_Tooltip_option_html5_use_facebook", 246, IsLocalised = false)]
        [Prefs("game.HTML5.Social.Facebook.use_facebook", int.MaxValue, "Use Facebook", "ggs_use_facebook", ePrefType.Enum, "ggs_use_facebook_extension", "com.zenlarel.facebookextension2", "com.zenlarel.facebookextension2", "https://assets.vendor.example/assets/259/facebook-as-extension", "https://marketplace.vendor.example/redirect/studio_fba")]
        public bool option_html5_use_facebook
        {
            get { return ((GMHtml5Options)Resource).option_html5_use_facebook; }
            set { ((GMHtml5Options)Resource).option_html5_use_facebook = value; }
        }

        /// <summary>
        /// This Prefs use passes no ePrefType. The id is stored as entered, with no format check.
        /// </summary>
        [Inspectable("option_html5_facebook_id", "Inspector_Tooltip_option_html5_facebook_id", 257, IsLocalised = false)]
        [Prefs("game.HTML5.Social.Facebook.facebook_id", int.MaxValue, "Facebook App Id", "ggs_facebook_id")]
        public string option_html5_facebook_id
        {
            get { return ((GMHtml5Options)Resource).option_html5_facebook_id; }
            set { ((GMHtml5Options)Resource).option_html5_facebook_id = value; }
        }

        /// <summary>
        /// Stored verbatim like the id; it is independent of the enable flag above.
        /// </summary>
        [Inspectable("option_html5_facebook_app_display_name", "Inspector_Tooltip_option_html5_facebook_app_display_name", 268, IsLocalised = false)]
        [Prefs("game.HTML5.Social.Facebook.facebook_app_display_name", int.MaxValue, "Facebook Display Name", "ggs_facebook_app_name")]
        public string option_html5_facebook_app_display_name
        {
            get { return ((GMHtml5Options)Resource).option_html5_facebook_app_display_name; }
            set { ((GMHtml5Options)Resource).option_html5_facebook_app_display_name = value; }
        }

        /// <summary>
        /// Enabling this flag does not check the id below, so the flag can be true while the id is
        /// null or empty.
        /// </summary>
        [Inspectable("option_html5_flurry_enable", "Inspector_Tooltip_option_html5_flurry_enable", 279, IsLocalised = false)]
        [Prefs("game.HTML5.Analytics.Flurry.enable", int.MaxValue, "Enable Flurry Analytics", "ggs_enable_flurry", ePrefType.boolean)]
        public bool option_html5_flurry_enable
        {
            get { return ((GMHtml5Options)Resource).option_html5_flurry_enable; }
            set { ((GMHtml5Options)Resource).option_html5_flurry_enable = value; }
        }

        /// <summary>
        /// The id is kept as plain text with no validation, whatever the enable flag holds.
        /// </summary>
        [Inspectable("option_html5_flurry_id", "Inspector_Tooltip_option_html5_flurry_id", 290, IsLocalised = false)]
        [Prefs("game.HTML5.Analytics.Flurry.id", int.MaxValue, "Flurry Id", "ggs_flurry_id")]
        public string option_html5_flurry_id
        {
            get { return ((GMHtml5Options)Resource).option_html5_flurry_id; }
            set { ((GMHtml5Options)Resource).option_html5_flurry_id = value; }
        }

        /// <summary>
        /// Same pattern as the flag above: a standalone boolean with no link enforced to its
        /// tracking id.
        /// </summary>
        [Inspectable("option_html5_google_analytics_enable", "Inspector_Tooltip_option_html5_google_analytics_enable", 301, IsLocalised = false)]
        [Prefs("game.HTML5.Analytics.Google.enable", int.MaxValue, "Enable Google Analytics", "ggs_enable_google_analytics", ePrefType.boolean)]
        public bool option_html5_google_analytics_enable
        {
            get { return ((GMHtml5Options)Resource).option_html5_google_analytics_enable; }
            set { ((GMHtml5Options)Resource).option_html5_google_analytics_enable = value; }
        }

        /// <summary>
        /// The tracking id is stored and returned unchanged. The last order value, 312, places it
        /// at the end of the inspector list.
        /// </summary>
        [Inspectable("option_html5_google_tracking_id", "Inspector_Tooltip_option_html5_google_tracking_id", 312, IsLocalised = false)]
        [Prefs("game.HTML5.Analytics.Google.id", int.MaxValue, "Google Analytics Id", "ggs_google_analytics_id")]
        public string option_html5_google_tracking_id
        {
            get { return ((GMHtml5Options)Resource).option_html5_google_tracking_id; }
            set { ((GMHtml5Options)Resource).option_html5_google_tracking_id = value; }
        }

        /// <summary>
        /// Constructing the adapter writes to the resource's browser title as a side effect, so
        /// creating an adapter can change the stored title even if no property is edited
        /// afterwards.
        /// </summary>
        public GMHtml5OptionsAdapter(ResourceBase _res) : base(_res)
        {
            // Runs the browser title through the getter and setter, so the stored title is
            // expanded up to three times here: once by the getter, then twice more by Expand and
            // the setter. Any Expand result that itself contains expandable text gets expanded
            // again before it is stored.
            option_html5_browser_title = MacroExpansion.Expand(option_html5_browser_title);
        }
    }
}
