using System.Collections.Generic;
using System.Runtime.Serialization;
using SolbeTec.Inspector;

namespace SolbeTec.Resources
{
    /// <summary>
    /// macOS export settings, built the same way as the Linux record. Every property goes through
    /// the shared config helpers in GMOptionsBase.
    /// </summary>
    [DataContract]
    public class GMMacOptions : GMOptionsBase 
    {
        #region Data

        // General Options
        string m_option_mac_display_name = "Created with GameMaker";
        /// <summary>
        /// Placeholder bundle identifier in reverse-domain form. It is stored as free text and is
        /// not checked here.
        /// </summary>
        string m_option_mac_app_id = "com.company.game";
        string m_option_mac_version = "1.0.0.0";
        /// <summary>
        /// Default output folder uses "~", which is left as written here and expanded later, if at
        /// all.
        /// </summary>
        string m_option_mac_output_dir = "~/gamemakerstudio2";
        /// <summary>
        /// An empty team ID is the default. Nothing here requires it to be filled in.
        /// </summary>
        string m_option_mac_team_id = "";
        /// <summary>
        /// Signing identity default is only the prefix of an identity name. The rest is expected to
        /// be added by the user.
        /// </summary>
        string m_option_mac_signing_identity = "Developer ID Application:";
        string m_option_mac_copyright = "";

        // Splash Screen
        string m_option_mac_splash_png = @"${base_options_dir}\mac\splash\splash.png";
        bool m_option_mac_menu_dock = false;

        // Design
        string m_option_mac_icon_png = @"${base_options_dir}\mac\icons\1024.png";
        /// <summary>
        /// The installer background sits in the splash folder, not in its own folder, and
        /// GetAllFilePaths lists it under "splash" too.
        /// </summary>
        string m_option_mac_installer_background_png = @"${base_options_dir}\mac\splash\installer_background.png";

        // Advanced
        bool m_option_mac_display_cursor = true;
        bool m_option_mac_start_fullscreen = false;
        bool m_option_mac_allow_fullscreen = false;
        bool m_option_mac_interpolate_pixels = true;
        bool m_option_mac_vsync = false;
        bool m_option_mac_resize_window = false;
        bool m_option_mac_enable_retina = false;
        /// <summary>
        /// Scale mode as a plain int, defaulting to zero, with no range check here.
        /// </summary>
        int m_option_mac_scale = 0;
        /// <summary>
        /// Texture page size is stored as a "WIDTHxHEIGHT" string.
        /// </summary>
        string m_option_mac_texture_page = "2048x2048";

        // Sandbox
        bool m_option_mac_build_app_store = false;

        /// <summary>
        /// Setting this option on will put "net:inbound" capability into the entitlements placed into your bundle. This provides access to an incoming network connection being made to it. If this option is ticked, you will not be able to test your game on Steam until it has been tested without the sandbox and the sandbox option has been ticked off in the output options. We recommend that you use this option when uploading your game to the Apple App Store (Mac Build Target) to allow the user to receive external incoming communication.
        /// </summary>
        bool m_option_mac_allow_incoming_network = false;
        /// <summary>
        /// Setting this option on will put "net:outbound" capability into the entitlements placed into your bundle. This provides access to an outgoing network connection being made from it. If this option is ticked, you will not be able to test your game on Steam until it has been tested without the sandbox and the sandbox option has been ticked off in the output options. We recommend that you use this option when uploading your game to the Apple App Store (Mac Build Target) to allow the user to send external outgoing communication.
        /// </summary>
        bool m_option_mac_allow_outgoing_network = false;

        // Mac App Store
        string m_option_mac_app_category = "Games";
        /// <summary>
        /// Enables Games for Mac integration on OS X. The Steamworks SDK must be added as an extension and the app ID filled in below for this to work. The branch /macos must also be downloaded in Steam and the external OSXSteamworksDynamic.framework and libsteam_api.dylib added to the Files tab.
        /// </summary>
        bool m_option_mac_enable_steam = false;

        /// <summary>
        /// Required to upload to Steam - disables the Steam sandbox. It is extremely difficult to test a game with the sandbox disabled before uploading, we therefore recommend that you test with the sandbox enabled first to replicate the Steam upload rules on Mac, test the final build with the sandbox disabled and then finally repackage to upload to Steam. 
        /// </summary>
        bool m_option_mac_disable_sandbox = false;

        /// <summary>
        /// Both architecture flags default to true. Nothing here stops both being switched off.
        /// </summary>
        bool m_option_mac_x86_64 = true;
        bool m_option_mac_arm64 = true;

        bool m_option_mac_apple_sign_in = false;

        /// <summary>
        /// Minimum OS version is kept as a dotted string, so it is never compared as a number here.
        /// </summary>
        string m_option_mac_min_version = "10.10";

        #endregion

        #region Properties

        // General Options
        [DataMember]
        public string option_mac_display_name { get { return GetConfigValue(m_option_mac_display_name); } set { SetConfigValueAndThrowChange(value, ref m_option_mac_display_name); } }
        [DataMember]
        public string option_mac_app_id { get { return GetConfigValue(m_option_mac_app_id); } set { SetConfigValueAndThrowChange(value, ref m_option_mac_app_id); } }
        [DataMember]
        public string option_mac_version { get { return GetConfigValue(m_option_mac_version); } set { SetConfigValueAndThrowChange(value, ref m_option_mac_version); } }
        int m_option_mac_build_number = 0;
        [DataMember]
        public int option_mac_build_number { get { return GetConfigValue(m_option_mac_build_number); } set { SetConfigValueAndThrowChange(value, ref m_option_mac_build_number); } }
        [DataMember]
        public string option_mac_output_dir { get { return GetConfigValue(m_option_mac_output_dir); } set { SetConfigValueAndThrowChange(value, ref m_option_mac_output_dir); } }
        [DataMember]
        public string option_mac_team_id { get { return GetConfigValue(m_option_mac_team_id); } set { SetConfigValueAndThrowChange(value, ref m_option_mac_team_id); } }
        [DataMember]
        public string option_mac_signing_identity { get { return GetConfigValue(m_option_mac_signing_identity); } set { SetConfigValueAndThrowChange(value, ref m_option_mac_signing_identity); } }
        [DataMember]
        public string option_mac_copyright { get { return GetConfigValue(m_option_mac_copyright); } set { SetConfigValueAndThrowChange(value, ref m_option_mac_copyright); } }

        // Splash Screen
        [DataMember]
        public string option_mac_splash_png { get { return GetConfigOptionPath(m_option_mac_splash_png); } set { SetConfigOptionPath(value, ref m_option_mac_splash_png); } }
        [DataMember]
        public bool option_mac_menu_dock { get { return GetConfigValue(m_option_mac_menu_dock); } set { SetConfigValueAndThrowChange(value, ref m_option_mac_menu_dock); } }

        // Design
        [DataMember]
        public string option_mac_icon_png { get { return GetConfigOptionPath(m_option_mac_icon_png); } set { SetConfigOptionPath(value, ref m_option_mac_icon_png); } }
        [DataMember]
        public string option_mac_installer_background_png { get { return GetConfigOptionPath(m_option_mac_installer_background_png); } set { SetConfigOptionPath(value, ref m_option_mac_installer_background_png); } }

        // Advanced
        [DataMember]
        public bool option_mac_display_cursor { get { return GetConfigValue(m_option_mac_display_cursor); } set { SetConfigValueAndThrowChange(value, ref m_option_mac_display_cursor); } }
        [DataMember]
        public bool option_mac_start_fullscreen { get { return GetConfigValue(m_option_mac_start_fullscreen); } set { SetConfigValueAndThrowChange(value, ref m_option_mac_start_fullscreen); } }
        [DataMember]
        public bool option_mac_allow_fullscreen { get { return GetConfigValue(m_option_mac_allow_fullscreen); } set { SetConfigValueAndThrowChange(value, ref m_option_mac_allow_fullscreen); } }
        [DataMember]
        public bool option_mac_interpolate_pixels { get { return GetConfigValue(m_option_mac_interpolate_pixels); } set { SetConfigValueAndThrowChange(value, ref m_option_mac_interpolate_pixels); } }
        [DataMember]
        public bool option_mac_vsync { get { return GetConfigValue(m_option_mac_vsync); } set { SetConfigValueAndThrowChange(value, ref m_option_mac_vsync); } }
        [DataMember]
        public bool option_mac_resize_window { get { return GetConfigValue(m_option_mac_resize_window); } set { SetConfigValueAndThrowChange(value, ref m_option_mac_resize_window); } }
        [DataMember]
        public bool option_mac_enable_retina { get { return GetConfigValue(m_option_mac_enable_retina); } set { SetConfigValueAndThrowChange(value, ref m_option_mac_enable_retina); } }
        [DataMember]
        public int option_mac_scale { get { return GetConfigValue(m_option_mac_scale); } set { SetConfigValueAndThrowChange(value, ref m_option_mac_scale); } }
        [DataMember]
        public string option_mac_texture_page { get { return GetConfigValue(m_option_mac_texture_page); } set { SetConfigValueAndThrowChange(value, ref m_option_mac_texture_page); } }

        //Sandbox
        [DataMember]
        public bool option_mac_build_app_store { get { return GetConfigValue(m_option_mac_build_app_store); } set { SetConfigValueAndThrowChange(value, ref m_option_mac_build_app_store); } }
        /// <summary>
        /// Only the two network permissions carry an Inspectable category, so they are the only
        /// members shown in the Permissions category.
        /// </summary>
        [DataMember]
        [Inspectable(Category = "Inspector_Category_Permissions")]
        public bool option_mac_allow_incoming_network { get { return GetConfigValue(m_option_mac_allow_incoming_network); } set { SetConfigValueAndThrowChange(value, ref m_option_mac_allow_incoming_network); } }
        [DataMember]
        [Inspectable(Category = "Inspector_Category_Permissions")]
        public bool option_mac_allow_outgoing_network { get { return GetConfigValue(m_option_mac_allow_outgoing_network); } set { SetConfigValueAndThrowChange(value, ref m_option_mac_allow_outgoing_network); } }

        //Mac App Store
        [DataMember]
        public string option_mac_app_category { get { return GetConfigValue(m_option_mac_app_category); } set { SetConfigValueAndThrowChange(value, ref m_option_mac_app_category); } }

        [DataMember]
        public bool option_mac_enable_steam { get { return GetConfigValue(m_option_mac_enable_steam); } set { SetConfigValueAndThrowChange(value, ref m_option_mac_enable_steam); } }
        [DataMember]
        public bool option_mac_disable_sandbox { get { return GetConfigValue(m_option_mac_disable_sandbox); } set { SetConfigValueAndThrowChange(value, ref m_option_mac_disable_sandbox); } }
        
        [DataMember]
        public bool option_mac_x86_64 { get { return GetConfigValue(m_option_mac_x86_64); } set { SetConfigValueAndThrowChange(value, ref m_option_mac_x86_64); } }
        [DataMember]
        public bool option_mac_arm64 { get { return GetConfigValue(m_option_mac_arm64); } set { SetConfigValueAndThrowChange(value, ref m_option_mac_arm64); } }
        [DataMember]
        public bool option_mac_apple_sign_in { get { return GetConfigValue(m_option_mac_apple_sign_in); } set { SetConfigValueAndThrowChange(value, ref m_option_mac_apple_sign_in); } }
        [DataMember]
        public string option_mac_min_version { get { return GetConfigValue(m_option_mac_min_version); } set { SetConfigValueAndThrowChange(value, ref m_option_mac_min_version); } }

        #endregion

        /// <summary>
        /// The base constructor runs first, then mName labels this record as the macOS options.
        /// </summary>
        public GMMacOptions()
            : base()
        {
            mName = "macOS";
        }

        /// <summary>
        /// Returns the record's own path plus project-local copies of the icon, splash and
        /// installer background images.
        /// </summary>
        public override List<string> GetAllFilePaths()
        {
            // The record's own path is always included, even when no images are found.
            List<string> allFilePaths = new List<string> {path};

            // Swapping ${base_options_dir} for ${options_dir} checks for a per-project copy. A
            // setting that points only at the shared default adds nothing.
            if (FileIO.CheckFileExists(option_mac_icon_png.Replace("${base_options_dir}", "${options_dir}")))
            {
                // The listed path is rebuilt from this record's directory, the "icons" folder and
                // the file name alone.
                allFilePaths.Add(FileIO.PathCombine(GetDirectory(), "icons", FileIO.GetFileName(option_mac_icon_png)));
            }

            if (FileIO.CheckFileExists(option_mac_splash_png.Replace("${base_options_dir}", "${options_dir}")))
            {
                allFilePaths.Add(FileIO.PathCombine(GetDirectory(), "splash", FileIO.GetFileName(option_mac_splash_png)));
            }

            // The installer background is listed under "splash", matching its default location.
            // Two images with the same file name would give duplicate entries.
            if (FileIO.CheckFileExists(option_mac_installer_background_png.Replace("${base_options_dir}", "${options_dir}")))
            {
                allFilePaths.Add(FileIO.PathCombine(GetDirectory(), "splash", FileIO.GetFileName(option_mac_installer_background_png)));
            }

            return allFilePaths;
        }
    }
}
