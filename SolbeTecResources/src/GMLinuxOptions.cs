/*
 * Holds the Linux build settings as a data contract: each private field carries a default and is
 * exposed through a [DataMember] property whose getter and setter go through inherited helpers.
 * The splash and icon paths use the option-path helper pair instead of the plain value pair. The
 * constructor names the instance "Linux" after the base constructor has run. GetAllFilePaths
 * returns the inherited path plus, when the image files are found, entries for the icon and splash
 * image under the icons and splash subfolders of GetDirectory().
 */
using System.Runtime.Serialization;
using System.Collections.Generic;
using Newtonsoft.Json;
using SolbeTec.Inspector;

namespace SolbeTec.Resources
{
    /// <summary>
    /// With [DataContract] on the class, both the data contract serializer and Newtonsoft.Json
    /// serialise only members marked [DataMember]. That covers every public property below, but
    /// none of the m_ fields.
    /// </summary>
    [DataContract]
    public class GMLinuxOptions : GMOptionsBase 
    {
        #region Data

        // General Options
        string m_option_linux_display_name = "Created with GameMaker";
        /// <summary>
        /// The version is kept as free text, and nothing in this class parses or checks its
        /// four-part form.
        /// </summary>
        string m_option_linux_version = "1.0.0.0";
        string m_option_linux_maintainer_email = "";
        string m_option_linux_homepage = "http://www.publisher.example";
        string m_option_linux_short_desc = "";
        string m_option_linux_long_desc = "";

        // Splash
        string m_option_linux_splash_screen = @"${base_options_dir}\linux\splash\splash.png";
        /// <summary>
        /// Off by default. GetAllFilePaths still lists the splash image whenever its file is found,
        /// whatever this flag says.
        /// </summary>
        bool m_option_linux_display_splash = false;

        // Icon
        string m_option_linux_icon = @"${base_options_dir}\linux\icons\64.png";

        // Advanced
        bool m_option_linux_start_fullscreen = false;
        bool m_option_linux_allow_fullscreen = false;
        bool m_option_linux_interpolate_pixels = true;
        bool m_option_linux_display_cursor = true;
        bool m_option_linux_sync = false;
        bool m_option_linux_resize_window = false;
        int m_option_linux_scale = 0;
        /// <summary>
        /// The texture page size is stored as the text "2048x2048" rather than as two numbers, and
        /// nothing in this class splits or validates it.
        /// </summary>
        string m_option_linux_texture_page = "2048x2048";

        /// <summary>
        /// Enables Games for Linux integration on Linux. The Steamworks SDK must be added as an extension and the app ID filled in below for this to work.
        /// </summary>
        bool m_option_linux_enable_steam = false;

        /// <summary>
        /// Required to upload to Steam - disables the Steam sandbox. It is extremely difficult to test a game with the sandbox disabled before uploading, we therefore recommend that you test with the sandbox enabled first to replicate the Steam upload rules on Linux, test the final build with the sandbox disabled and then finally repackage to upload to Steam.
        /// </summary>
        bool m_option_linux_disable_sandbox = false;

        #endregion

        #region Properties

        // General Options
        [DataMember]
        public string option_linux_display_name { get { return GetConfigValue(m_option_linux_display_name); } set { SetConfigValueAndThrowChange(value, ref m_option_linux_display_name); } }
        /// <summary>
        /// Every plain property here follows one pattern: the getter wraps the backing field in
        /// GetConfigValue, and the setter hands the new value and a ref to that field to
        /// SetConfigValueAndThrowChange. A new option should copy this pattern rather than assign
        /// the field directly.
        /// </summary>
        [DataMember]
        public string option_linux_version { get { return GetConfigValue(m_option_linux_version); } set { SetConfigValueAndThrowChange(value, ref m_option_linux_version); } }
        [DataMember]
        public string option_linux_maintainer_email { get { return GetConfigValue(m_option_linux_maintainer_email); } set { SetConfigValueAndThrowChange(value, ref m_option_linux_maintainer_email); } }
        [DataMember]
        public string option_linux_homepage { get { return GetConfigValue(m_option_linux_homepage); } set { SetConfigValueAndThrowChange(value, ref m_option_linux_homepage); } }
        [DataMember]
        public string option_linux_short_desc { get { return GetConfigValue(m_option_linux_short_desc); } set { SetConfigValueAndThrowChange(value, ref m_option_linux_short_desc); } }
        [DataMember]
        public string option_linux_long_desc { get { return GetConfigValue(m_option_linux_long_desc); } set { SetConfigValueAndThrowChange(value, ref m_option_linux_long_desc); } }

        // Splash
        [DataMember]
        [Inspectable(Category = "Inspector_Category_Splash")]
        public string option_linux_splash_screen { get { return GetConfigOptionPath(m_option_linux_splash_screen); } set { SetConfigOptionPath(value, ref m_option_linux_splash_screen); } }
        /// <summary>
        /// The splash path just above goes through GetConfigOptionPath and SetConfigOptionPath,
        /// unlike this flag. Both splash members share the Inspectable splash category.
        /// </summary>
        [DataMember]
        [Inspectable(Category = "Inspector_Category_Splash")]
        public bool option_linux_display_splash { get { return GetConfigValue(m_option_linux_display_splash); } set { SetConfigValueAndThrowChange(value, ref m_option_linux_display_splash); } }

        // Icon
        [DataMember]
        public string option_linux_icon { get { return GetConfigOptionPath(m_option_linux_icon); } set { SetConfigOptionPath(value, ref m_option_linux_icon); } }

        // Advanced
        [DataMember]
        public bool option_linux_start_fullscreen { get { return GetConfigValue(m_option_linux_start_fullscreen); } set { SetConfigValueAndThrowChange(value, ref m_option_linux_start_fullscreen); } }
        [DataMember]
        public bool option_linux_allow_fullscreen { get { return GetConfigValue(m_option_linux_allow_fullscreen); } set { SetConfigValueAndThrowChange(value, ref m_option_linux_allow_fullscreen); } }
        [DataMember]
        public bool option_linux_interpolate_pixels { get { return GetConfigValue(m_option_linux_interpolate_pixels); } set { SetConfigValueAndThrowChange(value, ref m_option_linux_interpolate_pixels); } }
        [DataMember]
        public bool option_linux_display_cursor { get { return GetConfigValue(m_option_linux_display_cursor); } set { SetConfigValueAndThrowChange(value, ref m_option_linux_display_cursor); } }
        [DataMember]
        public bool option_linux_sync { get { return GetConfigValue(m_option_linux_sync); } set { SetConfigValueAndThrowChange(value, ref m_option_linux_sync); } }
        [DataMember]
        public bool option_linux_resize_window { get { return GetConfigValue(m_option_linux_resize_window); } set { SetConfigValueAndThrowChange(value, ref m_option_linux_resize_window); } }
        [DataMember]
        public int option_linux_scale { get { return GetConfigValue(m_option_linux_scale); } set { SetConfigValueAndThrowChange(value, ref m_option_linux_scale); } }
        [DataMember]
        public string option_linux_texture_page { get { return GetConfigValue(m_option_linux_texture_page); } set { SetConfigValueAndThrowChange(value, ref m_option_linux_texture_page); } }

        // Steam
        [DataMember]
        public bool option_linux_enable_steam { get { return GetConfigValue(m_option_linux_enable_steam); } set { SetConfigValueAndThrowChange(value, ref m_option_linux_enable_steam); } }
        [DataMember]
        public bool option_linux_disable_sandbox { get { return GetConfigValue(m_option_linux_disable_sandbox); } set { SetConfigValueAndThrowChange(value, ref m_option_linux_disable_sandbox); } }

        #endregion

        public GMLinuxOptions()
            : base()
        {
            // mName is set after base() has run, so this value is the one left on the instance.
            mName = "Linux";
        }

        /// <summary>
        /// Builds a list that starts with the inherited path, then adds the icon and the splash
        /// entries, in that order, when their files are found.
        /// </summary>
        public override List<string> GetAllFilePaths()
        {
            List<string> allFilePaths = new List<string>() { path };

            // The existence check first swaps ${base_options_dir} for ${options_dir}. With the
            // default icon, ${base_options_dir}\linux\icons\64.png is checked as
            // ${options_dir}\linux\icons\64.png.
            if (FileIO.CheckFileExists(option_linux_icon.Replace("${base_options_dir}", "${options_dir}")))
            {
                // The added entry is not the checked path. It joins GetDirectory(), a fixed icons
                // folder and only the file name from the option value, so the default icon gives
                // GetDirectory()/icons/64.png.
                allFilePaths.Add(FileIO.PathCombine(GetDirectory(), "icons", FileIO.GetFileName(option_linux_icon)));
            }

            // Same test for the splash image. For the default value it checks
            // ${options_dir}\linux\splash\splash.png and, if found, adds
            // GetDirectory()/splash/splash.png.
            if (FileIO.CheckFileExists(option_linux_splash_screen.Replace("${base_options_dir}", "${options_dir}")))
            {
                allFilePaths.Add(FileIO.PathCombine(GetDirectory(), "splash", FileIO.GetFileName(option_linux_splash_screen)));
            }

            // The list is never empty, because the inherited path is always its first element,
            // even when neither image is found.
            return allFilePaths;
        }
    }
}
