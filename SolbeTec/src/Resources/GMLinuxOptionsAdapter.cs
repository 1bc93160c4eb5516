/*
 * Exposes each Linux game option held by a GMLinuxOptions resource as a public property of the
 * adapter, so the inspector and the preferences system can read and write them through the
 * attributes on each property. Every accessor casts the wrapped Resource to GMLinuxOptions and
 * forwards to the matching member, so that resource is the only store and the adapter keeps no
 * state of its own. Most properties pass values through unchanged. The display name is run through
 * macro expansion on both read and write, and the version is converted between a stored string and
 * a BuildVersion. The constructor rewrites the stored display name once, after the base
 * constructor has run.
 */
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Inspector;

namespace SolbeTec.Resources
{
    /// <summary>
    /// A wrapper of a type of GMLinuxOptions, Linux-specific options tab
    /// </summary>
    public class GMLinuxOptionsAdapter : GMOptionsAdapter
    {
        #region Properties

#region General

        #region Product Information

        //Display Name =================================================================================
        [Inspectable("option_linux_display_name", "Inspector_Tooltip_option_linux_display_name", 15, IsLocalised = false)]
        [Prefs("game.Linux.General.Product Information.display_name", int.MaxValue, "Display Name", "ggs_displayname", ePrefType.text_string)]
        public string option_linux_display_name
        {
            // The cast uses "as", so if Resource is not a GMLinuxOptions the result is null and
            // the member access throws NullReferenceException; the same holds for every accessor
            // in this class. Expanding on read means callers see the expanded name even when the
            // stored text still holds macros.
            get { return MacroExpansion.Expand((Resource as GMLinuxOptions).option_linux_display_name); }
            // Expansion happens before storing, so the resource keeps the expanded text rather
            // than the macro form. Because ToString is called on value, assigning null throws
            // NullReferenceException instead of storing null.
            set { (Resource as GMLinuxOptions).option_linux_display_name = MacroExpansion.Expand(value.ToString()); }
        }

        //Version ===============================================================================
        [Inspectable("option_linux_version", "Inspector_Tooltip_option_linux_version", 26, IsLocalised = false)]
        [Prefs("game.Linux.General.Product Information.version", int.MaxValue, "Version", "ggs_version", ePrefType.text_string, 3)]
        public BuildVersion option_linux_version
        {
            // A new BuildVersion is built from the stored string with the Quad size on every read,
            // so changes made to the returned object are kept only if it is assigned back through
            // the setter.
            get { return new BuildVersion((Resource as GMLinuxOptions).option_linux_version, BuildVersion.ESize.Quad); }
            // The version is stored as text, so whatever BuildVersion.ToString produces here is
            // what the next read parses again; a null value throws at the ToString call.
            set { (Resource as GMLinuxOptions).option_linux_version = value.ToString(); }
        }

        //Maintainer ====================================================================================
        [Inspectable("option_linux_maintainer_email", "Inspector_Tooltip_option_linux_maintainer_email", 37, IsLocalised = false)]
        [Prefs("game.Linux.General.Product Information.maintainer_email", int.MaxValue, "Maintainer Email", "ggs_maintainer_email", ePrefType.text_email)]
        public string option_linux_maintainer_email
        {
            // Plain pass-through: the email preference type only tells the preferences view how to
            // edit the field, and this accessor does not check the address.
            get { return (Resource as GMLinuxOptions).option_linux_maintainer_email; }
            set { (Resource as GMLinuxOptions).option_linux_maintainer_email = value; }
        }

        //Website ==========================================================================================
        [Inspectable("option_linux_homepage", "Inspector_Tooltip_option_linux_homepage", 48, IsLocalised = false)]
        [Prefs("game.Linux.General.Product Information.homepage", int.MaxValue, "Homepage", "ggs_homepage", ePrefType.text_string)]
        public string option_linux_homepage
        {
            // Stored and returned exactly as given, with no macro expansion, unlike the display
            // name.
            get { return (Resource as GMLinuxOptions).option_linux_homepage; }
            set { (Resource as GMLinuxOptions).option_linux_homepage = value; }
        }


        //Short Desc ==================================================================================
        [Inspectable("option_linux_short_desc", "Inspector_Tooltip_option_linux_short_desc", 59, IsLocalised = false)]
        [Prefs("game.Linux.General.Product Information.short_description", int.MaxValue, "Short Description", "ggs_short_description", ePrefType.text_string)]
        public string option_linux_short_desc
        {
            // Both descriptions are forwarded as they are; nothing in these accessors trims them
            // or limits their length.
            get { return (Resource as GMLinuxOptions).option_linux_short_desc; }
            set { (Resource as GMLinuxOptions).option_linux_short_desc = value; }
        }

        //Long Desc ===============================================================================
        [Inspectable("option_linux_long_desc", "Inspector_Tooltip_option_linux_long_desc", 70, IsLocalised = false)]
        [Prefs("game.Linux.General.Product Information.long_description", int.MaxValue, "Long Description", "ggs_long_description", ePrefType.text_multiline)]
        public string option_linux_long_desc
        {
            // A free text of several lines (as the options' view declares it), passed through
            // unchanged. Any splitting into lines happens outside this adapter.
            get { return (Resource as GMLinuxOptions).option_linux_long_desc; }
            // Stored without change, so any line breaks entered in the multi-line editor reach the
            // resource as typed.
            set { (Resource as GMLinuxOptions).option_linux_long_desc = value; }
        }
        #endregion

#endregion

        #region Images
        //Splash Screen ==================================================================================

        [Inspectable("option_linux_splash_screen", "Inspector_Tooltip_option_linux_splash_screen", 81, IsLocalised = false)]
        [Prefs("game.Linux.Images.splash_screen", int.MaxValue, "Splash Screen", "ggs_splash_screen", ePrefType.text_path, -1, -1, "splash\\splash.png")]
        public string option_linux_splash_screen
        {
            // The path is kept as plain text; whether the file exists is not checked in this
            // accessor.
            get { return (Resource as GMLinuxOptions).option_linux_splash_screen; }
            set { (Resource as GMLinuxOptions).option_linux_splash_screen = value; }
        }

        //Display Splash ==================================================================================
        [Inspectable("option_linux_display_splash", "Inspector_Tooltip_option_linux_display_splash", 92, IsLocalised = false)]
        [Prefs("game.Linux.Images.display_splash", int.MaxValue, "Use Splash Screen", "ggs_use_splash_screen", ePrefType.boolean)]
        public bool option_linux_display_splash
        {
            // This flag is a separate field from the splash path, so clearing it leaves the path
            // in place, and setting a path does not turn the flag on.
            get { return (Resource as GMLinuxOptions).option_linux_display_splash; }
            set { (Resource as GMLinuxOptions).option_linux_display_splash = value; }
        }

        //Icon ======================================================================================        
        [Inspectable("option_linux_icon", "Inspector_Tooltip_option_linux_icon", 103, IsLocalised = false)]
        [Prefs("game.Linux.Images.game_icon", int.MaxValue, "Icon", "ggs_icon", ePrefType.text_path, 64, 64, "icons\\64.png", "png", false, "icon")]
        public string option_linux_icon
        {
            // Forwarded unchanged like the splash path; any check on the image file happens
            // outside this accessor.
            get { return (Resource as GMLinuxOptions).option_linux_icon; }
            set { (Resource as GMLinuxOptions).option_linux_icon = value; }
        }
        #endregion

        #region Graphics Options

        //Start Fullscreen ===========================================================================
        [Inspectable("option_linux_start_fullscreen", "Inspector_Tooltip_option_linux_start_fullscreen", 114, IsLocalised = false)]
        [Prefs("game.Linux.Graphics.Options.start_fullscreen", int.MaxValue, "Start Fullscreen", "ggs_start_fullscreen", ePrefType.boolean)]
        public bool option_linux_start_fullscreen
        {
            // Starting fullscreen and allowing fullscreen switching are separate fields on the
            // resource, and neither setter changes the other.
            get { return (Resource as GMLinuxOptions).option_linux_start_fullscreen; }
            set { (Resource as GMLinuxOptions).option_linux_start_fullscreen = value; }
        }

        //Allow Fullscreen Switching ==============================================================
        [Inspectable("option_linux_allow_fullscreen", "Inspector_Tooltip_option_linux_allow_fullscreen", 125, IsLocalised = false)]
        [Prefs("game.Linux.Graphics.Options.allow_fullscreen", int.MaxValue, "Allow Fullscreen Switching", "ggs_allow_fullscreen", ePrefType.boolean)]
        public bool option_linux_allow_fullscreen
        {
            get { return (Resource as GMLinuxOptions).option_linux_allow_fullscreen; }
            set { (Resource as GMLinuxOptions).option_linux_allow_fullscreen = value; }
        }

        //Interpolate Pixels ========================================================================
        [Inspectable("option_linux_interpolate_pixels", "Inspector_Tooltip_option_linux_interpolate_pixels", 136, IsLocalised = false)]
        [Prefs("game.Linux.Graphics.Options.interpolate_pixels", int.MaxValue, "Interpolate colours between pixels", "ggs_interpolate_pixels", ePrefType.boolean)]
        public bool option_linux_interpolate_pixels
        {
            get { return (Resource as GMLinuxOptions).option_linux_interpolate_pixels; }
            set { (Resource as GMLinuxOptions).option_linux_interpolate_pixels = value; }
        }

        //Display Cursor ==========================================================================
        [Inspectable("option_linux_display_cursor", "Inspector_Tooltip_option_linux_display_cursor", 147, IsLocalised = false)]
        [Prefs("game.Linux.Graphics.Options.display_cursor", int.MaxValue, "Display cursor", "ggs_display_cursor", ePrefType.boolean)]
        public bool option_linux_display_cursor
        {
            get { return (Resource as GMLinuxOptions).option_linux_display_cursor; }
            set { (Resource as GMLinuxOptions).option_linux_display_cursor = value; }
        }

        //Sync with monitor =========================================================================
        [Inspectable("option_linux_sync", "Inspector_Tooltip_option_linux_sync", 158, IsLocalised = false)]
        [Prefs("game.Linux.Graphics.Options.vsync", int.MaxValue, "Use synchronization to avoid tearing", "ggs_vsync", ePrefType.boolean)]
        public bool option_linux_sync
        {
            // Like the other graphics flags, this maps one-to-one to a boolean on the resource,
            // read and written directly with no side effects.
            get { return (Resource as GMLinuxOptions).option_linux_sync; }
            set { (Resource as GMLinuxOptions).option_linux_sync = value; }
        }

        //Resize window ========================================================================
        [Inspectable("option_linux_resize_window", "Inspector_Tooltip_option_linux_resize_window", 169, IsLocalised = false)]
        [Prefs("game.Linux.Graphics.Options.resize_window", int.MaxValue, "Allow player to resize window", "ggs_player_resize_window", ePrefType.boolean)]
        public bool option_linux_resize_window
        {
            get { return (Resource as GMLinuxOptions).option_linux_resize_window; }
            set { (Resource as GMLinuxOptions).option_linux_resize_window = value; }
        }

        //Scaling =================================================================================
        [Inspectable("option_linux_scale", "Inspector_Tooltip_option_linux_scale", 180, IsLocalised = false)]
        [Prefs("game.Linux.Graphics.Options.scale", int.MaxValue, "Scaling", "ggs_scaling", ePrefType.Enum, "ggs_graphics_scale_keepaspectratio", "ggs_graphics_scale_fullscale")]
        public int option_linux_scale
        {
            // The scale is stored as a plain int. The Prefs attribute lists two labels for it, but
            // this setter does not check that the value lies in any range.
            get { return (Resource as GMLinuxOptions).option_linux_scale; }
            set { (Resource as GMLinuxOptions).option_linux_scale = value; }
        }

        //Texture Sizes =============================================================================
        [Inspectable("option_linux_texture_page", "Inspector_Tooltip_option_linux_texture_page", 191, IsLocalised = false)]
        [Prefs("game.Linux.Graphics.Options.texture_page", int.MaxValue, "Texture Page Size", "ggs_texturepage_size", ePrefType.texture_page_gadget, "linux", "256x256", "512x512", "1024x1024", "2048x2048", "4096x4096", "8192x8192")]
        public string option_linux_texture_page
        {
            // The setting is stored as the chosen text rather than as a pixel count, so code that
            // needs the size must parse that text itself.
            get { return (Resource as GMLinuxOptions).option_linux_texture_page; }
            set { (Resource as GMLinuxOptions).option_linux_texture_page = value; }
        }
        #endregion

#region Advanced

        #region General

        //Disable Sandbox =========================================================================
        [Inspectable("option_linux_disable_sandbox", "Inspector_Tooltip_option_linux_disable_sandbox", 213, IsLocalised = false)]
        [Prefs("game.Linux.General.disable_sandbox", int.MaxValue, "Disable file sandboxing", "ggs_disable_sandbox", ePrefType.boolean)]
        public bool option_linux_disable_sandbox
        {
            // The Prefs key for this flag sits under game.Linux.General rather than an Advanced
            // path, even though the property is grouped under Advanced in this class.
            get { return (Resource as GMLinuxOptions).option_linux_disable_sandbox; }
            set { (Resource as GMLinuxOptions).option_linux_disable_sandbox = value; }
        }

        #endregion

#endregion

        #endregion
        
        /// <summary>
        /// The body runs only after base(_res), and it reads the display name through its getter,
        /// so Resource must already be a GMLinuxOptions at that point or the cast fails.
        /// </summary>
        public GMLinuxOptionsAdapter(ResourceBase _res) : base(_res)
        {
            // The getter expands the stored name, this line expands it again, and the setter
            // expands it once more before storing. After construction the resource therefore holds
            // the expanded form and no longer keeps the original macro text. The repeated passes
            // differ from a single one only if an expansion itself yields further macros.
            option_linux_display_name = MacroExpansion.Expand(option_linux_display_name);
        }
    }
}
