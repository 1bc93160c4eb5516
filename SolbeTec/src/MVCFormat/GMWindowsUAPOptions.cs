/*
 * Exposes the Windows UWP build options held in one model object through two wrappers. The
 * controller offers a read-write property per option, each tagged with a Prefs attribute, and
 * forwards every get and set to the model. Writes are dropped while the model reports locked. The
 * view offers the same options as read-only getters over the same model, with no lock check, so
 * reads keep working while writes are refused. Both wrappers find the model by casting the
 * inherited m_pObject, and both re-type the base Clone result so callers get the derived wrapper
 * back.
 */
using System;
using System.Drawing;
using System.IO;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using ePrefType = SolbeTec.Core.Utils.Preferences.ePrefType;

namespace SolbeTec.MVCFormat
{
    /// <summary>
    /// Holds no option state of its own: every property reads and writes the model found through
    /// objectModel. Each setter quietly skips the write when objectModel.locked is true and throws
    /// nothing. A caller that sets a value and reads it back during a lock therefore gets the
    /// earlier model value, not the one it passed.
    /// </summary>
    public class GMWindowsUAPOptions_Controller : GMOptionsBase_Controller
    {
        /// <summary>
        /// Uses an as-cast on the inherited m_pObject, so the result is null when that object is
        /// not a GMWindowsUAPOptions_Model. In that case every option property below throws
        /// NullReferenceException on first use, because none of them checks for null.
        /// </summary>
        private GMWindowsUAPOptions_Model objectModel { get { return m_pObject as GMWindowsUAPOptions_Model; } }
        /// <summary>
        /// Overrides the base member so it reports GMWindowsUAPOptions_Model as the model type for
        /// this controller.
        /// </summary>
        internal override System.Type ModelType { get { return typeof(GMWindowsUAPOptions_Model); } }
        /// <summary>
        /// Declared with new rather than override, so it only hides the base view property. A
        /// caller holding this object as a GMOptionsBase_Controller still reaches the base member.
        /// The as-cast yields null when m_pObject.view is some other view type.
        /// </summary>
        public new GMWindowsUAPOptions_View view { get { return m_pObject.view as GMWindowsUAPOptions_View; } }

        /// <summary>
        /// Always reports the base controller type, whatever the runtime type of the instance.
        /// </summary>
        public System.Type parentType { get { return typeof(GMOptionsBase_Controller); } }
        /// <summary>
        /// Returns this same instance typed as the base controller, not a separate parent object,
        /// so changes made through it land in the same model.
        /// </summary>
        public GMOptionsBase_Controller parent { get { return this; } }

        /// <summary>
        /// Each option follows one pattern: a Prefs attribute naming a dotted key, int.MaxValue, a
        /// label, a second key string and an ePrefType, plus a property that forwards to the
        /// same-named model member. Adding an option means adding the model member, one of these
        /// properties and the matching view getter below.
        /// </summary>
        [SolbeTec.Core.Utils.Preferences.Prefs("game.Windows UWP.General.Product Information.display_name", int.MaxValue, "Display Name", "ggs_displayname", ePrefType.text_string)]
        public string option_windowsuap_display_name
        {
            // The lock check comes before the assignment, so a locked model keeps its current
            // display name and the caller gets no signal that the write was refused.
            set { if (!objectModel.locked) objectModel.option_windowsuap_display_name = value; }
            get { return objectModel.option_windowsuap_display_name; }
        }

        /// <summary>
        /// No format or emptiness check is done here; any string, including null, reaches the model
        /// when it is unlocked.
        /// </summary>
        [SolbeTec.Core.Utils.Preferences.Prefs("game.Windows UWP.General.Product Information.package_name", int.MaxValue, "Package Name", "ggs_package_name", ePrefType.text_string)]
        public string option_windowsuap_package_name
        {
            set { if (!objectModel.locked) objectModel.option_windowsuap_package_name = value; }
            get { return objectModel.option_windowsuap_package_name; }
        }

        [SolbeTec.Core.Utils.Preferences.Prefs("game.Windows UWP.General.Product Information.publisher_display_name", int.MaxValue, "Publisher Display Name", "ggs_publisher_display_name", ePrefType.text_string)]
        public string option_windowsuap_publisher_display_name
        {
            set { if (!objectModel.locked) objectModel.option_windowsuap_publisher_display_name = value; }
            get { return objectModel.option_windowsuap_publisher_display_name; }
        }

        [SolbeTec.Core.Utils.Preferences.Prefs("game.Windows UWP.General.Product Information.package_display_name", int.MaxValue, "Package Display Name", "ggs_package_display_name", ePrefType.text_string)]
        public string option_windowsuap_package_display_name
        {
            set { if (!objectModel.locked) objectModel.option_windowsuap_package_display_name = value; }
            get { return objectModel.option_windowsuap_package_display_name; }
        }

        /// <summary>
        /// Unlike its neighbours, this attribute has an extra trailing argument after
        /// ePrefType.text_string. The property type is BuildVersion rather than string, so the
        /// value is handed to the model as a BuildVersion object.
        /// </summary>
        [SolbeTec.Core.Utils.Preferences.Prefs("game.Windows UWP.General.Product Information.version", int.MaxValue, "Version", "ggs_version", ePrefType.text_string, 4)]
        public BuildVersion option_windowsuap_version
        {
            set { if (!objectModel.locked) objectModel.option_windowsuap_version = value; }
            get { return objectModel.option_windowsuap_version; }
        }

        /// <summary>
        /// The four orientation flags are independent booleans. Nothing here stops all four from
        /// being false or all four from being true at once.
        /// </summary>
        [SolbeTec.Core.Utils.Preferences.Prefs("game.Windows UWP.General.Orientation.orient_portrait", int.MaxValue, "Allow portrait orientation", "ggs_portrait_orientation", ePrefType.boolean)]
        public bool option_windowsuap_orient_portrait
        {
            set { if (!objectModel.locked) objectModel.option_windowsuap_orient_portrait = value; }
            get { return objectModel.option_windowsuap_orient_portrait; }
        }

        [SolbeTec.Core.Utils.Preferences.Prefs("game.Windows UWP.General.Orientation.orient_portrait_flipped", int.MaxValue, "Allow flipped portrait orientation", "ggs_flipped_portrait_orientation", ePrefType.boolean)]
        public bool option_windowsuap_orient_portrait_flipped
        {
            set { if (!objectModel.locked) objectModel.option_windowsuap_orient_portrait_flipped = value; }
            get { return objectModel.option_windowsuap_orient_portrait_flipped; }
        }

        [SolbeTec.Core.Utils.Preferences.Prefs("game.Windows UWP.General.Orientation.orient_landscape", int.MaxValue, "Allow landscape orientation", "ggs_landscape_orientation", ePrefType.boolean)]
        public bool option_windowsuap_orient_landscape
        {
            set { if (!objectModel.locked) objectModel.option_windowsuap_orient_landscape = value; }
            get { return objectModel.option_windowsuap_orient_landscape; }
        }

        [SolbeTec.Core.Utils.Preferences.Prefs("game.Windows UWP.General.Orientation.orient_landscape_flipped", int.MaxValue, "Allow flipped landscape orientation", "ggs_flipped_landscape_orientation", ePrefType.boolean)]
        public bool option_windowsuap_orient_landscape_flipped
        {
            set { if (!objectModel.locked) objectModel.option_windowsuap_orient_landscape_flipped = value; }
            get { return objectModel.option_windowsuap_orient_landscape_flipped; }
        }

        /// <summary>
        /// The image-path options pass two integers, a relative path under logos, an empty string,
        /// false and "icon" to the attribute. The property itself stores whatever path string it
        /// receives and does not compare it with those arguments.
        /// </summary>
        [SolbeTec.Core.Utils.Preferences.Prefs("game.Windows UWP.Images.small", int.MaxValue, "Small Image", "ggs_small_image", ePrefType.image_path, 44, 44, "logos\\SmallLogo.scale-100.png", "", false, "icon")]
        public string option_windowsuap_small_logo
        {
            set { if (!objectModel.locked) objectModel.option_windowsuap_small_logo = value; }
            get { return objectModel.option_windowsuap_small_logo; }
        }

        [SolbeTec.Core.Utils.Preferences.Prefs("game.Windows UWP.Images.smallish", int.MaxValue, "Smallish Image", "ggs_smallish_image", ePrefType.image_path, 71, 71, "logos\\SmallishLogo.scale-100.png", "", false, "icon")]
        public string option_windowsuap_smallish_logo
        {
            set { if (!objectModel.locked) objectModel.option_windowsuap_smallish_logo = value; }
            get { return objectModel.option_windowsuap_smallish_logo; }
        }

        [SolbeTec.Core.Utils.Preferences.Prefs("game.Windows UWP.Images.store", int.MaxValue, "Store Image", "ggs_store_image", ePrefType.image_path, 50, 50, "logos\\StoreLogo.scale-100.png", "", false, "icon")]
        public string option_windowsuap_store_logo
        {
            set { if (!objectModel.locked) objectModel.option_windowsuap_store_logo = value; }
            get { return objectModel.option_windowsuap_store_logo; }
        }

        /// <summary>
        /// This logo sits under the Images.Logo key group together with its background colour and
        /// foreground text option, while the other logos use keys directly under Images.
        /// </summary>
        [SolbeTec.Core.Utils.Preferences.Prefs("game.Windows UWP.Images.Logo.logo", int.MaxValue, "Logo Image", "ggs_logo_image", ePrefType.image_path, 150, 150, "logos\\Logo.scale-100.png", "", false, "icon")]
        public string option_windowsuap_logo
        {
            set { if (!objectModel.locked) objectModel.option_windowsuap_logo = value; }
            get { return objectModel.option_windowsuap_logo; }
        }

        /// <summary>
        /// Typed as Colour, matching ePrefType.colour. The value is passed to the model as is.
        /// </summary>
        [SolbeTec.Core.Utils.Preferences.Prefs("game.Windows UWP.Images.Logo.logo_background_colour", int.MaxValue, "Logo Background Colour", "ggs_logo_background_colour", ePrefType.colour)]
        public Colour option_windowsuap_logo_background_colour
        {
            set { if (!objectModel.locked) objectModel.option_windowsuap_logo_background_colour = value; }
            get { return objectModel.option_windowsuap_logo_background_colour; }
        }

        /// <summary>
        /// An Enum preference that lists two option strings, while the property is a plain int. The
        /// setter does not limit the int to the number of listed options, so any integer reaches an
        /// unlocked model.
        /// </summary>
        [SolbeTec.Core.Utils.Preferences.Prefs("game.Windows UWP.Images.Logo.logo_foreground_text", int.MaxValue, "Logo Foreground Text Colour", "ggs_logo_foreground_colour", ePrefType.Enum, "ggs_light", "ggs_dark")]
        public int option_windowsuap_logo_foreground_text
        {
            set { if (!objectModel.locked) objectModel.option_windowsuap_logo_foreground_text = value; }
            get { return objectModel.option_windowsuap_logo_foreground_text; }
        }

        [SolbeTec.Core.Utils.Preferences.Prefs("game.Windows UWP.Images.wide", int.MaxValue, "Wide Image", "ggs_wide_image", ePrefType.image_path, 310, 150, "logos\\WideLogo.scale-100.png", "", false, "icon")]
        public string option_windowsuap_wide_logo
        {
            set { if (!objectModel.locked) objectModel.option_windowsuap_wide_logo = value; }
            get { return objectModel.option_windowsuap_wide_logo; }
        }

        [SolbeTec.Core.Utils.Preferences.Prefs("game.Windows UWP.Images.large", int.MaxValue, "Large Image", "ggs_large_image", ePrefType.image_path, 310, 310, "logos\\LargeLogo.scale-100.png", "", false, "icon")]
        public string option_windowsuap_large_logo
        {
            set { if (!objectModel.locked) objectModel.option_windowsuap_large_logo = value; }
            get { return objectModel.option_windowsuap_large_logo; }
        }

        /// <summary>
        /// The splash entry passes the two integers and a path under splash but leaves out the
        /// empty string, false and "icon" arguments that the logo entries pass.
        /// </summary>
        [SolbeTec.Core.Utils.Preferences.Prefs("game.Windows UWP.Images.Splash Screen.splash", int.MaxValue, "Splash Screen", "ggs_splash_screen", ePrefType.image_path, 620, 300, "splash\\SplashScreen.scale-100.png")]
        public string option_windowsuap_splash_png
        {
            set { if (!objectModel.locked) objectModel.option_windowsuap_splash_png = value; }
            get { return objectModel.option_windowsuap_splash_png; }
        }

        /// <summary>
        /// Uses the same Colour handling as the logo background: no validation, and the write is
        /// dropped while the model is locked.
        /// </summary>
        [SolbeTec.Core.Utils.Preferences.Prefs("game.Windows UWP.Images.Splash Screen.splash_background_colour", int.MaxValue, "Splash Background Colour", "ggs_splash_background_colour", ePrefType.colour)]
        public Colour option_windowsuap_splash_background_colour
        {
            set { if (!objectModel.locked) objectModel.option_windowsuap_splash_background_colour = value; }
            get { return objectModel.option_windowsuap_splash_background_colour; }
        }

        [SolbeTec.Core.Utils.Preferences.Prefs("game.Windows UWP.Graphics.Options.interpolate_pixels", int.MaxValue, "Interpolate colours between pixels", "ggs_interpolate_pixels", ePrefType.boolean)]
        public bool option_windowsuap_interpolate_pixels
        {
            set { if (!objectModel.locked) objectModel.option_windowsuap_interpolate_pixels = value; }
            get { return objectModel.option_windowsuap_interpolate_pixels; }
        }

        [SolbeTec.Core.Utils.Preferences.Prefs("game.Windows UWP.Graphics.Options.display_cursor", int.MaxValue, "Display cursor", "ggs_display_cursor", ePrefType.boolean)]
        public bool option_windowsuap_display_cursor
        {
            set { if (!objectModel.locked) objectModel.option_windowsuap_display_cursor = value; }
            get { return objectModel.option_windowsuap_display_cursor; }
        }

        /// <summary>
        /// Start-in-fullscreen and allow-switching are separate flags. The controller does not keep
        /// them consistent with each other.
        /// </summary>
        [SolbeTec.Core.Utils.Preferences.Prefs("game.Windows UWP.Graphics.Options.start_fullscreen", int.MaxValue, "Start in fullscreen mode", "ggs_start_fullscreen", ePrefType.boolean)]
        public bool option_windowsuap_start_fullscreen
        {
            set { if (!objectModel.locked) objectModel.option_windowsuap_start_fullscreen = value; }
            get { return objectModel.option_windowsuap_start_fullscreen; }
        }

        [SolbeTec.Core.Utils.Preferences.Prefs("game.Windows UWP.Graphics.Options.allow_fullscreen", int.MaxValue, "Allow switching to fullscreen", "ggs_allow_fullscreen", ePrefType.boolean)]
        public bool option_windowsuap_allow_fullscreen_switching
        {
            set { if (!objectModel.locked) objectModel.option_windowsuap_allow_fullscreen_switching = value; }
            get { return objectModel.option_windowsuap_allow_fullscreen_switching; }
        }

        /// <summary>
        /// The attribute carries an "isReadOnly" string and a tooltip key, but this setter applies
        /// only the same locked check as every other option. Code that assigns the property
        /// directly still changes an unlocked model.
        /// </summary>
        [SolbeTec.Core.Utils.Preferences.Prefs("game.Windows UWP.Graphics.Options.use_synchronization", int.MaxValue, "Use synchronization to avoid tearing", "ggs_vsync", ePrefType.boolean, "isReadOnly", "tooltip:ggs_vsync_winuwp_tooltip")]
        public bool option_windowsuap_use_synchronization
        {
            set { if (!objectModel.locked) objectModel.option_windowsuap_use_synchronization = value; }
            get { return objectModel.option_windowsuap_use_synchronization; }
        }

        /// <summary>
        /// An Enum preference with two option strings, stored as an int with no range check, in the
        /// same way as the logo foreground option.
        /// </summary>
        [SolbeTec.Core.Utils.Preferences.Prefs("game.Windows UWP.Graphics.Options.scale", int.MaxValue, "Scaling", "ggs_scaling", ePrefType.Enum, "ggs_graphics_scale_keepaspectratio", "ggs_graphics_scale_fullscale")]
        public int option_windowsuap_scale
        {
            set { if (!objectModel.locked) objectModel.option_windowsuap_scale = value; }
            get { return objectModel.option_windowsuap_scale; }
        }

        /// <summary>
        /// The attribute lists "windowsuap" and six size strings for a texture_page_gadget. The
        /// property is a free string, though, so a value outside that list is still stored when the
        /// model is unlocked.
        /// </summary>
        [SolbeTec.Core.Utils.Preferences.Prefs("game.Windows UWP.Graphics.Options.texture_page", int.MaxValue, "Texture Page Size", "ggs_texturepage_size", ePrefType.texture_page_gadget, "windowsuap", "256x256", "512x512", "1024x1024", "2048x2048", "4096x4096", "8192x8192")]
        public string option_windowsuap_texture_page
        {
            set { if (!objectModel.locked) objectModel.option_windowsuap_texture_page = value; }
            get { return objectModel.option_windowsuap_texture_page; }
        }

        /// <summary>
        /// Marked ePrefType.text_filename, but the setter does not check that the path exists or is
        /// well formed.
        /// </summary>
        [SolbeTec.Core.Utils.Preferences.Prefs("game.Windows UWP.Packaging.certificate_location", int.MaxValue, "Certicate Location", "ggs_certificate_location", ePrefType.text_filename)]
        public string option_windowsuap_certificate_location
        {
            set { if (!objectModel.locked) objectModel.option_windowsuap_certificate_location = value; }
            get { return objectModel.option_windowsuap_certificate_location; }
        }

        /// <summary>
        /// Stored as free text. Nothing here compares it with the certificate file named by the
        /// location option.
        /// </summary>
        [SolbeTec.Core.Utils.Preferences.Prefs("game.Windows UWP.Packaging.certificate_publishername", int.MaxValue, "Certicate Publisher Name", "ggs_certificate_publisher", ePrefType.text_string)]
        public string option_windowsuap_certificate_publishername
        {
            set { if (!objectModel.locked) objectModel.option_windowsuap_certificate_publishername = value; }
            get { return objectModel.option_windowsuap_certificate_publishername; }
        }

        /// <summary>
        /// An Enum preference with three option strings. The int is forwarded unchecked, so values
        /// outside those options can be stored.
        /// </summary>
        [SolbeTec.Core.Utils.Preferences.Prefs("game.Windows UWP.Packaging.native_cpu", int.MaxValue, "Native CPU Target", "ggs_native_target", ePrefType.Enum, "ggs_x86", "ggs_x64", "ggs_arm")]
        public int option_windowsuap_native_cpu
        {
            set { if (!objectModel.locked) objectModel.option_windowsuap_native_cpu = value; }
            get { return objectModel.option_windowsuap_native_cpu; }
        }

        /// <summary>
        /// The two capability flags and the sandbox flag are plain booleans forwarded to the model,
        /// each guarded by the lock.
        /// </summary>
        [SolbeTec.Core.Utils.Preferences.Prefs("game.Windows UWP.General.internet_capable", int.MaxValue, "Enable Internet Permissions", "ggs_enable_INTERNET_permission", ePrefType.boolean)]
        public bool option_windowsuap_internet_capable
        {
            set { if (!objectModel.locked) objectModel.option_windowsuap_internet_capable = value; }
            get { return objectModel.option_windowsuap_internet_capable; }
        }

        [SolbeTec.Core.Utils.Preferences.Prefs("game.Windows UWP.General.microphone_capable", int.MaxValue, "Enable Microphone Permissions", "ggs_enable_MICROPHONE_permission", ePrefType.boolean)]
        public bool option_windowsuap_microphone_capable
        {
            set { if (!objectModel.locked) objectModel.option_windowsuap_microphone_capable = value; }
            get { return objectModel.option_windowsuap_microphone_capable; }
        }

        [SolbeTec.Core.Utils.Preferences.Prefs("game.Windows UWP.General.sandbox", int.MaxValue, "Enable IAP Sandbox", "ggs_enable_iap_sandbox", ePrefType.boolean)]
        public bool option_windowsuap_iap_sandbox
        {
            set { if (!objectModel.locked) objectModel.option_windowsuap_iap_sandbox = value; }
            get { return objectModel.option_windowsuap_iap_sandbox; }
        }

        /// <summary>
        /// The target and minimum platform versions are separate strings. Nothing here checks their
        /// format or that the minimum is not above the target.
        /// </summary>
        [SolbeTec.Core.Utils.Preferences.Prefs("game.Windows UWP.General.target_platform_version", int.MaxValue, "Target Platform Version", "ggs_windows_target_platform_version", ePrefType.text_string)]
        public string option_windowsuap_target_platform_version
        {
            set { if (!objectModel.locked) objectModel.option_windowsuap_target_platform_version = value; }
            get { return objectModel.option_windowsuap_target_platform_version; }
        }

        [SolbeTec.Core.Utils.Preferences.Prefs("game.Windows UWP.General.target_platform_min_version", int.MaxValue, "Target Platform Min Version", "ggs_windows_target_platform_min_version", ePrefType.text_string)]
        public string option_windowsuap_target_platform_min_version
        {
            set { if (!objectModel.locked) objectModel.option_windowsuap_target_platform_min_version = value; }
            get { return objectModel.option_windowsuap_target_platform_min_version; }
        }

        /// <summary>
        /// The Xbox Live flag and the three options after it are stored independently. Enabling the
        /// flag does not require a title id or service configuration id to be set.
        /// </summary>
        [SolbeTec.Core.Utils.Preferences.Prefs("game.Windows UWP.Xbox Live.enable", int.MaxValue, "Enable Xbox Live support", "ggs_windowsuap_enable_xbox_live", ePrefType.boolean)]
        public bool option_windowsuap_xbox_live
        {
            set { if (!objectModel.locked) objectModel.option_windowsuap_xbox_live = value; }
            get { return objectModel.option_windowsuap_xbox_live; }
        }

        [SolbeTec.Core.Utils.Preferences.Prefs("game.Windows UWP.Xbox Live.creators_program", int.MaxValue, "Creators Program App", "ggs_windowsuap_xbox_live_creators_program", ePrefType.boolean)]
        public bool option_windowsuap_xbox_live_creators_program
        {
            set { if (!objectModel.locked) objectModel.option_windowsuap_xbox_live_creators_program = value; }
            get { return objectModel.option_windowsuap_xbox_live_creators_program; }
        }

        /// <summary>
        /// Typed as Int32 with ePrefType.text_int. The value reaches the model unchanged, and zero
        /// or negative numbers are not rejected here.
        /// </summary>
        [SolbeTec.Core.Utils.Preferences.Prefs("game.Windows UWP.Xbox Live.title_id", int.MaxValue, "Title ID", "ggs_windowsuap_xbox_live_title_id", ePrefType.text_int)]
        public Int32 option_windowsuap_xbox_live_title_id
        {
            set { if (!objectModel.locked) objectModel.option_windowsuap_xbox_live_title_id = value; }
            get { return objectModel.option_windowsuap_xbox_live_title_id; }
        }

        /// <summary>
        /// Held as an unchecked string, like the other text options.
        /// </summary>
        [SolbeTec.Core.Utils.Preferences.Prefs("game.Windows UWP.Xbox Live.scid", int.MaxValue, "Service Configuration ID", "ggs_windowsuap_xbox_live_scid", ePrefType.text_string)]
        public string option_windowsuap_xbox_live_scid
        {
            set { if (!objectModel.locked) objectModel.option_windowsuap_xbox_live_scid = value; }
            get { return objectModel.option_windowsuap_xbox_live_scid; }
        }

        /// <summary>
        /// Only hands the model to the base constructor. All option values stay in that model, so
        /// the properties above work only after the base has stored it in m_pObject.
        /// </summary>
        public GMWindowsUAPOptions_Controller(GMWindowsUAPOptions_Model _model) : base(_model)
        {
        }

        /// <summary>
        /// Hides the base Clone with new so callers holding this type get a
        /// GMWindowsUAPOptions_Controller back. The direct cast throws InvalidCastException if the
        /// base returns any other type, and callers that reach Clone through a base reference still
        /// get the base result type.
        /// </summary>
        public new GMWindowsUAPOptions_Controller Clone()
        {
            return (GMWindowsUAPOptions_Controller)base.Clone();
        }
    }

    /// <summary>
    /// Offers read access to the same model. It has no setters and no lock check, so its getters
    /// return current model values whether or not the model is locked.
    /// </summary>
    public class GMWindowsUAPOptions_View : GMOptionsBase_View
    {
        /// <summary>
        /// The same as-cast as the controller, so a wrong model type makes every getter below throw
        /// NullReferenceException.
        /// </summary>
        private GMWindowsUAPOptions_Model objectModel { get { return m_pObject as GMWindowsUAPOptions_Model; } }

        /// <summary>
        /// Overrides the base member so the view also reports GMWindowsUAPOptions_Model as its
        /// model type.
        /// </summary>
        internal override System.Type ModelType { get { return typeof(GMWindowsUAPOptions_Model); } }
        /// <summary>
        /// Always reports the base view type.
        /// </summary>
        public System.Type parentType { get { return typeof(GMOptionsBase_View); } }
        /// <summary>
        /// Returns this instance typed as the base view, not a different object.
        /// </summary>
        public GMOptionsBase_View parent { get { return this; } }
        
		/// <summary>
		/// Each getter reads the model member of the same name on every call, so the view reflects
		/// controller writes at once without a refresh step. A new option needs a getter here as
		/// well as in the controller.
		/// </summary>
		public string option_windowsuap_display_name { get { return objectModel.option_windowsuap_display_name; } }
		public string option_windowsuap_package_name { get { return objectModel.option_windowsuap_package_name; } }
		public string option_windowsuap_publisher_display_name { get { return objectModel.option_windowsuap_publisher_display_name; } }
		public string option_windowsuap_package_display_name { get { return objectModel.option_windowsuap_package_display_name; } }
		/// <summary>
		/// Returns the model's BuildVersion as given, without converting it to text.
		/// </summary>
		public BuildVersion option_windowsuap_version { get { return objectModel.option_windowsuap_version; } }
		public bool option_windowsuap_orient_portrait { get { return objectModel.option_windowsuap_orient_portrait; } }
		public bool option_windowsuap_orient_portrait_flipped { get { return objectModel.option_windowsuap_orient_portrait_flipped; } }
		public bool option_windowsuap_orient_landscape { get { return objectModel.option_windowsuap_orient_landscape; } }
		public bool option_windowsuap_orient_landscape_flipped { get { return objectModel.option_windowsuap_orient_landscape_flipped; } }
		public string option_windowsuap_small_logo { get { return objectModel.option_windowsuap_small_logo; } }
		public string option_windowsuap_smallish_logo { get { return objectModel.option_windowsuap_smallish_logo; } }
		public string option_windowsuap_store_logo { get { return objectModel.option_windowsuap_store_logo; } }
		public string option_windowsuap_logo { get { return objectModel.option_windowsuap_logo; } }
		/// <summary>
		/// The colour getters return the model's Colour value directly.
		/// </summary>
		public Colour option_windowsuap_logo_background_colour { get { return objectModel.option_windowsuap_logo_background_colour; } }
		public int option_windowsuap_logo_foreground_text { get { return objectModel.option_windowsuap_logo_foreground_text; } }
		public string option_windowsuap_wide_logo { get { return objectModel.option_windowsuap_wide_logo; } }
		public string option_windowsuap_large_logo { get { return objectModel.option_windowsuap_large_logo; } }
		public string option_windowsuap_splash_png { get { return objectModel.option_windowsuap_splash_png; } }
		public Colour option_windowsuap_splash_background_colour { get { return objectModel.option_windowsuap_splash_background_colour; } }
		public bool option_windowsuap_interpolate_pixels { get { return objectModel.option_windowsuap_interpolate_pixels; } }
		public bool option_windowsuap_display_cursor { get { return objectModel.option_windowsuap_display_cursor; } }
		public bool option_windowsuap_start_fullscreen { get { return objectModel.option_windowsuap_start_fullscreen; } }
		public bool option_windowsuap_allow_fullscreen_switching { get { return objectModel.option_windowsuap_allow_fullscreen_switching; } }
		public bool option_windowsuap_use_synchronization { get { return objectModel.option_windowsuap_use_synchronization; } }
		public int option_windowsuap_scale { get { return objectModel.option_windowsuap_scale; } }
		/// <summary>
		/// Returns the stored texture page string even when it is not one of the sizes listed on
		/// the controller's attribute.
		/// </summary>
		public string option_windowsuap_texture_page { get { return objectModel.option_windowsuap_texture_page; } }
		public string option_windowsuap_certificate_location { get { return objectModel.option_windowsuap_certificate_location; } }
		public string option_windowsuap_certificate_publishername { get { return objectModel.option_windowsuap_certificate_publishername; } }
		public int option_windowsuap_native_cpu { get { return objectModel.option_windowsuap_native_cpu; } }
		public bool option_windowsuap_internet_capable { get { return objectModel.option_windowsuap_internet_capable; } }
		public bool option_windowsuap_microphone_capable { get { return objectModel.option_windowsuap_microphone_capable; } }
		public bool option_windowsuap_iap_sandbox { get { return objectModel.option_windowsuap_iap_sandbox; } }
		public string option_windowsuap_target_platform_version { get { return objectModel.option_windowsuap_target_platform_version; } }
		public string option_windowsuap_target_platform_min_version { get { return objectModel.option_windowsuap_target_platform_min_version; } }
		public bool option_windowsuap_xbox_live { get { return objectModel.option_windowsuap_xbox_live; } }
		public bool option_windowsuap_xbox_live_creators_program { get { return objectModel.option_windowsuap_xbox_live_creators_program; } }
		/// <summary>
		/// Declared as int while the controller uses Int32. These are the same type, so the value
		/// passes through unchanged.
		/// </summary>
		public int option_windowsuap_xbox_live_title_id { get { return objectModel.option_windowsuap_xbox_live_title_id; } }
		public string option_windowsuap_xbox_live_scid { get { return objectModel.option_windowsuap_xbox_live_scid; } }

        /// <summary>
        /// Like the controller constructor, this only hands the model to the base, and the getters
        /// depend on the base storing it in m_pObject.
        /// </summary>
        public GMWindowsUAPOptions_View(GMWindowsUAPOptions_Model _model) : base(_model) { }

        /// <summary>
        /// Hides the base Clone and casts its result with a direct cast, so a base result of any
        /// other type throws InvalidCastException instead of returning null.
        /// </summary>
        public new GMWindowsUAPOptions_View Clone()
        {
            return (GMWindowsUAPOptions_View)base.Clone();
        }

    }
}
