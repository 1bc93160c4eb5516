/*
 * Holds the build settings for one console target as serialisable properties. Each property reads
 * through GetConfigValue or GetConfigOptionPath and writes through the matching setter on
 * GMOptionsBase. File and image defaults are built from OptionsPathFinder prefixes.
 * GetAllFilePaths turns eleven of the file-valued settings into the list of files that belong to
 * this options resource: the options file first, then each extra file that exists, relocated under
 * GetDirectory() by file name. The constructor only sets the display name.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json.Linq;

namespace SolbeTec.Resources
{
    /// <summary>
    /// Under a data contract, only members marked [DataMember] are serialised. That is why
    /// option_ps4_version, which has no such attribute, is left out of the saved data.
    /// </summary>
    [DataContract()]
    public class GMPS4Options : GMOptionsBase
    {
        #region DataMemebers

        private String m_option_ps4_version = "1.0.0.0";
        public String option_ps4_version { get { return GetConfigValue(m_option_ps4_version); } set { SetConfigValueAndThrowChange( value, ref m_option_ps4_version); } }

        private String m_option_ps4_package_id = "PS4_PACKAGE_ID_PLACEHOLDER";
        [DataMember()] public String option_ps4_package_id { get { return GetConfigValue(m_option_ps4_package_id); } set { SetConfigValueAndThrowChange( value, ref m_option_ps4_package_id); } }

        private String m_option_ps4_passcode = "PS4_PASSCODE_PLACEHOLDER";
        [DataMember()] public String option_ps4_passcode { get { return GetConfigValue(m_option_ps4_passcode); } set { SetConfigValueAndThrowChange( value, ref m_option_ps4_passcode); } }

        private String m_option_ps4_nptitleid = "";
        [DataMember()] public String option_ps4_nptitleid { get { return GetConfigValue(m_option_ps4_nptitleid); } set { SetConfigValueAndThrowChange( value, ref m_option_ps4_nptitleid); } }
         
        private String m_option_ps4_nptitlesecret = "";
        [DataMember()] public String option_ps4_nptitlesecret { get { return GetConfigValue(m_option_ps4_nptitlesecret); } set { SetConfigValueAndThrowChange( value, ref m_option_ps4_nptitlesecret); } }

        /// <summary>
        /// The empty path settings from here to option_ps4_pronunciation go through
        /// GetConfigOptionPath/SetConfigOptionPath. GetAllFilePaths never consults them; it uses
        /// the matching *_file settings further down instead.
        /// </summary>
        private String m_option_ps4_paramsfo = "";
        [DataMember()] public String option_ps4_paramsfo { get { return GetConfigOptionPath(m_option_ps4_paramsfo); } set { SetConfigOptionPath( value, ref m_option_ps4_paramsfo); } }

        private String m_option_ps4_nptitledat = "";
        [DataMember()] public String option_ps4_nptitledat { get { return GetConfigOptionPath(m_option_ps4_nptitledat); } set { SetConfigOptionPath( value, ref m_option_ps4_nptitledat); } }

        private String m_option_ps4_trophyedit = "";
        [DataMember()] public String option_ps4_trophyedit { get { return GetConfigOptionPath(m_option_ps4_trophyedit); } set { SetConfigOptionPath( value, ref m_option_ps4_trophyedit); } }

        private String m_option_ps4_shareparam = "";
        [DataMember()] public String option_ps4_shareparam { get { return GetConfigOptionPath(m_option_ps4_shareparam); } set { SetConfigOptionPath( value, ref m_option_ps4_shareparam); } }

        private String m_option_ps4_pronunciation = "";
        [DataMember()] public String option_ps4_pronunciation { get { return GetConfigOptionPath(m_option_ps4_pronunciation); } set { SetConfigOptionPath( value, ref m_option_ps4_pronunciation); } }

        /// <summary>
        /// The image defaults start with BaseUnexpandedPrefix, while the *_file defaults start with
        /// UnexpandedPrefix. GetAllFilePaths swaps the first prefix for the second before checking
        /// existence, so both kinds are looked up under the same prefix.
        /// </summary>
        private String m_option_ps4_splash_screen =  OptionsPathFinder.BaseUnexpandedPrefix + "\\ps4\\sce_sys\\pic1.png";
        [DataMember()] public String option_ps4_splash_screen { get { return GetConfigOptionPath(m_option_ps4_splash_screen); } set { SetConfigOptionPath( value, ref m_option_ps4_splash_screen); } }

        private String m_option_ps4_save_data_icon = OptionsPathFinder.BaseUnexpandedPrefix + "\\ps4\\sce_sys\\save_data.png";
        [DataMember()] public String option_ps4_save_data_icon { get { return GetConfigOptionPath(m_option_ps4_save_data_icon); } set { SetConfigOptionPath( value, ref m_option_ps4_save_data_icon); } }

        private String m_option_ps4_trophy_screen = OptionsPathFinder.BaseUnexpandedPrefix + "\\ps4\\sce_sys\\pic0.png";
        [DataMember()] public String option_ps4_trophy_screen { get { return GetConfigOptionPath(m_option_ps4_trophy_screen); } set { SetConfigOptionPath(value, ref m_option_ps4_trophy_screen); } }


        /// <summary>
        /// Interpolation is on by default. The cursor setting below has no initialiser, so it
        /// starts as false.
        /// </summary>
        private bool m_option_ps4_interpolate_pixels = true;
        [DataMember()] public bool option_ps4_interpolate_pixels { get { return GetConfigValue(m_option_ps4_interpolate_pixels); } set { SetConfigValueAndThrowChange( value, ref m_option_ps4_interpolate_pixels); } }

        private bool m_option_ps4_display_cursor;
        [DataMember()] public bool option_ps4_display_cursor { get { return GetConfigValue(m_option_ps4_display_cursor); } set { SetConfigValueAndThrowChange( value, ref m_option_ps4_display_cursor); } }

        /// <summary>
        /// With no initialiser, the default scale is 0. The two display limits further down start
        /// at -1 instead.
        /// </summary>
        private int m_option_ps4_scale;
        [DataMember()] public int option_ps4_scale { get { return GetConfigValue(m_option_ps4_scale); } set { SetConfigValueAndThrowChange( value, ref m_option_ps4_scale); } }

        /// <summary>
        /// Stored as text in the form "2048x2048". It is not parsed or checked here.
        /// </summary>
        private String m_option_ps4_texture_page = "2048x2048";
        [DataMember()] public String option_ps4_texture_page { get { return GetConfigValue(m_option_ps4_texture_page); } set { SetConfigValueAndThrowChange( value, ref m_option_ps4_texture_page); } }

        private int m_option_ps4_max_display_width = -1;
        [DataMember()] public int option_ps4_max_display_width { get { return GetConfigValue(m_option_ps4_max_display_width); } set { SetConfigValueAndThrowChange( value, ref m_option_ps4_max_display_width); } }

        private int m_option_ps4_max_display_height = -1;
        [DataMember()] public int option_ps4_max_display_height { get { return GetConfigValue(m_option_ps4_max_display_height); } set { SetConfigValueAndThrowChange( value, ref m_option_ps4_max_display_height); } }

        private String m_option_ps4_icon = OptionsPathFinder.BaseUnexpandedPrefix + "\\ps4\\sce_sys\\icon0.png";
        [DataMember()] public String option_ps4_icon { get { return GetConfigOptionPath(m_option_ps4_icon); } set { SetConfigOptionPath( value, ref m_option_ps4_icon); } }

        private String m_option_ps4_shareoverlay_image = OptionsPathFinder.BaseUnexpandedPrefix + "\\ps4\\sce_sys\\shareoverlayimage.png";
        [DataMember()] public String option_ps4_shareoverlay_image { get { return GetConfigOptionPath(m_option_ps4_shareoverlay_image); } set { SetConfigOptionPath( value, ref m_option_ps4_shareoverlay_image); } }

        /// <summary>
        /// The *_file settings read through GetConfigValue rather than GetConfigOptionPath. Their
        /// defaults use UnexpandedPrefix, which already matches the prefix GetAllFilePaths checks
        /// against.
        /// </summary>
        private String m_option_ps4_nptitledat_file = OptionsPathFinder.UnexpandedPrefix + "\\ps4\\sce_sys\\nptitle.dat";
        [DataMember()] public String option_ps4_nptitledat_file { get { return GetConfigValue(m_option_ps4_nptitledat_file); } set { SetConfigValueAndThrowChange( value, ref m_option_ps4_nptitledat_file); } }

        private String m_option_ps4_paramsfo_file = OptionsPathFinder.UnexpandedPrefix + "\\ps4\\sce_sys\\param.sfo";
        [DataMember()] public String option_ps4_paramsfo_file { get { return GetConfigValue(m_option_ps4_paramsfo_file); } set { SetConfigValueAndThrowChange( value, ref m_option_ps4_paramsfo_file); } }

        private String m_option_ps4_trophy00trp_file = OptionsPathFinder.UnexpandedPrefix + "\\ps4\\sce_sys\\trophy\\trophy00.trp";
        [DataMember()] public String option_ps4_trophy00trp_file { get { return GetConfigValue(m_option_ps4_trophy00trp_file); } set { SetConfigValueAndThrowChange( value, ref m_option_ps4_trophy00trp_file); } }

        private String m_option_ps4_shareparam_file = OptionsPathFinder.UnexpandedPrefix + "\\ps4\\sce_sys\\shareparam.json";
        [DataMember()] public String option_ps4_shareparam_file { get { return GetConfigValue(m_option_ps4_shareparam_file); } set { SetConfigValueAndThrowChange( value, ref m_option_ps4_shareparam_file); } }

        private String m_option_ps4_pronunciation_file = OptionsPathFinder.UnexpandedPrefix + "\\ps4\\sce_sys\\pronunciation.xml";
        [DataMember()] public String option_ps4_pronunciation_file { get { return GetConfigValue(m_option_ps4_pronunciation_file); } set { SetConfigValueAndThrowChange( value, ref m_option_ps4_pronunciation_file); } }

        private String m_option_ps4_pronunciation_sig = OptionsPathFinder.UnexpandedPrefix + "\\ps4\\sce_sys\\pronunciation.sig";
        [DataMember()] public String option_ps4_pronunciation_sig { get { return GetConfigValue(m_option_ps4_pronunciation_sig); } set { SetConfigValueAndThrowChange( value, ref m_option_ps4_pronunciation_sig); } }

        /// <summary>
        /// These four are plain integers with no range check here. The plain pair and the neo pair
        /// share the first default, 2048, and differ in the second: 1024 versus 1536.
        /// </summary>
        private int m_option_ps4_onion = 2048;
        [DataMember()] public int option_ps4_onion { get { return GetConfigValue(m_option_ps4_onion); } set { SetConfigValueAndThrowChange( value, ref m_option_ps4_onion); } }

        private int m_option_ps4_garlic = 1024;
        [DataMember()] public int option_ps4_garlic { get { return GetConfigValue(m_option_ps4_garlic); } set { SetConfigValueAndThrowChange( value, ref m_option_ps4_garlic); } }

        private int m_option_ps4_neo_onion = 2048;
        [DataMember()] public int option_ps4_neo_onion { get { return GetConfigValue(m_option_ps4_neo_onion); } set { SetConfigValueAndThrowChange( value, ref m_option_ps4_neo_onion); } }

        private int m_option_ps4_neo_garlic = 1536;
        [DataMember()] public int option_ps4_neo_garlic { get { return GetConfigValue(m_option_ps4_neo_garlic); } set { SetConfigValueAndThrowChange( value, ref m_option_ps4_neo_garlic); } }

        #endregion

        #region Constructor

        /// <summary>
        /// base() runs first, so every base-class default is in place before mName, the display
        /// name, is set.
        /// </summary>
        public GMPS4Options()
            : base()
        {
            mName = "PlayStation 4";
        }

        #endregion
        #region Overrides

        #region IResource Interface
        /// <summary>
        /// Here is how the default icon is handled. BaseUnexpandedPrefix +
        /// "\\ps4\\sce_sys\\icon0.png" is checked as UnexpandedPrefix +
        /// "\\ps4\\sce_sys\\icon0.png". If that file exists, it is listed as
        /// GetDirectory()\sce_sys\icon0.png. A missing file is skipped without any report.
        /// </summary>
        public override List<String> GetAllFilePaths()
        {
            // The options file itself is always the first entry, so the list is never empty. It
            // holds between 1 and 12 entries.
            var filePaths = new List<String>() { path };


            // The trophy package is the only entry placed one level deeper, under sce_sys\trophy.
            // Every other entry sits directly in sce_sys.
            if (FileIO.CheckFileExists(option_ps4_trophy00trp_file.Replace(OptionsPathFinder.BaseUnexpandedPrefix, OptionsPathFinder.UnexpandedPrefix)))
            {
                // Only the file name from the setting is kept, and its source folder is dropped.
                // Two settings ending in the same file name therefore add the same listed path
                // twice.
                filePaths.Add(FileIO.PathCombine(GetDirectory(), "sce_sys", "trophy", FileIO.GetFileName(option_ps4_trophy00trp_file)));
            }
            // Both the pronunciation signature and the pronunciation file are checked separately.
            // Either one can be listed without the other.
            if (FileIO.CheckFileExists(option_ps4_pronunciation_sig.Replace(OptionsPathFinder.BaseUnexpandedPrefix, OptionsPathFinder.UnexpandedPrefix)))
            {
                filePaths.Add(FileIO.PathCombine(GetDirectory(), "sce_sys", FileIO.GetFileName(option_ps4_pronunciation_sig)));
            }
            if (FileIO.CheckFileExists(option_ps4_pronunciation_file.Replace(OptionsPathFinder.BaseUnexpandedPrefix, OptionsPathFinder.UnexpandedPrefix)))
            {
                filePaths.Add(FileIO.PathCombine(GetDirectory(), "sce_sys", FileIO.GetFileName(option_ps4_pronunciation_file)));
            }
            if (FileIO.CheckFileExists(option_ps4_shareparam_file.Replace(OptionsPathFinder.BaseUnexpandedPrefix, OptionsPathFinder.UnexpandedPrefix)))
            {
                filePaths.Add(FileIO.PathCombine(GetDirectory(), "sce_sys", FileIO.GetFileName(option_ps4_shareparam_file)));
            }
            // This checks option_ps4_paramsfo_file, not option_ps4_paramsfo. The same holds for
            // nptitledat below, while trophyedit, shareparam and pronunciation paths are never
            // checked.
            if (FileIO.CheckFileExists(option_ps4_paramsfo_file.Replace(OptionsPathFinder.BaseUnexpandedPrefix, OptionsPathFinder.UnexpandedPrefix)))
            {
                filePaths.Add(FileIO.PathCombine(GetDirectory(), "sce_sys", FileIO.GetFileName(option_ps4_paramsfo_file)));
            }
            if (FileIO.CheckFileExists(option_ps4_nptitledat_file.Replace(OptionsPathFinder.BaseUnexpandedPrefix, OptionsPathFinder.UnexpandedPrefix)))
            {
                filePaths.Add(FileIO.PathCombine(GetDirectory(), "sce_sys", FileIO.GetFileName(option_ps4_nptitledat_file)));
            }
            // The image settings come through GetConfigOptionPath. Replace only changes the string
            // where the BaseUnexpandedPrefix text still appears in it; any other value is checked
            // exactly as returned.
            if (FileIO.CheckFileExists(option_ps4_shareoverlay_image.Replace(OptionsPathFinder.BaseUnexpandedPrefix, OptionsPathFinder.UnexpandedPrefix)))
            {
                filePaths.Add(FileIO.PathCombine(GetDirectory(), "sce_sys", FileIO.GetFileName(option_ps4_shareoverlay_image)));
            }
            if (FileIO.CheckFileExists(option_ps4_icon.Replace(OptionsPathFinder.BaseUnexpandedPrefix, OptionsPathFinder.UnexpandedPrefix)))
            {
                filePaths.Add(FileIO.PathCombine(GetDirectory(), "sce_sys", FileIO.GetFileName(option_ps4_icon)));
            }
            if (FileIO.CheckFileExists(option_ps4_trophy_screen.Replace(OptionsPathFinder.BaseUnexpandedPrefix, OptionsPathFinder.UnexpandedPrefix)))
            {
                filePaths.Add(FileIO.PathCombine(GetDirectory(), "sce_sys", FileIO.GetFileName(option_ps4_trophy_screen)));
            }
            if (FileIO.CheckFileExists(option_ps4_save_data_icon.Replace(OptionsPathFinder.BaseUnexpandedPrefix, OptionsPathFinder.UnexpandedPrefix)))
            {
                filePaths.Add(FileIO.PathCombine(GetDirectory(), "sce_sys", FileIO.GetFileName(option_ps4_save_data_icon)));
            }
            // Only these eleven settings are listed. A new image or file setting is not included
            // unless it gets its own block here too.
            if (FileIO.CheckFileExists(option_ps4_splash_screen.Replace(OptionsPathFinder.BaseUnexpandedPrefix, OptionsPathFinder.UnexpandedPrefix)))
            {
                filePaths.Add(FileIO.PathCombine(GetDirectory(), "sce_sys", FileIO.GetFileName(option_ps4_splash_screen)));
            }
            // The entries are in a fixed order: options file, trophy package, pronunciation
            // signature and file, shareparam, param, nptitle, overlay, icon, trophy screen, save
            // icon, splash.
            return filePaths;
        }

        #endregion

        #endregion
    }
}
