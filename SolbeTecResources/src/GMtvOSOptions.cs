/*
 * Holds the tvOS build options as serialisable properties on GMOptionsBase, reports which files
 * make up the resource, and migrates older saved data. Plain values go through GetConfigValue and
 * SetConfigValueAndThrowChange, while icon, top-shelf and splash images go through
 * GetConfigOptionPath and SetConfigOptionPath. GetAllFilePaths reads the image and Podfile
 * properties to list the files beside the resource file, grouping images into "splash", "topshelf"
 * and "icons" subfolders. The constructor and Upgrade both set the serialise version to 1.3.
 * Upgrade also fills in the Podfile paths when the loaded version is below the one each check
 * names.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolbeTec.Inspector;

namespace SolbeTec.Resources
{
    [DataContract]
    public class GMtvOSOptions : GMOptionsBase
    {
        /// <summary>
        /// The field initialiser is the value handed to GetConfigValue together with the key, and
        /// the setter writes back into the same field by reference.
        /// </summary>
        string m_option_tvos_display_name = @"Made in GameMaker";
        [DataMember]
        public string option_tvos_display_name
        {
            get
            {
                return GetConfigValue(m_option_tvos_display_name, "option_tvos_display_name");
            }
            set
            {
                SetConfigValueAndThrowChange(value, ref m_option_tvos_display_name, false, "option_tvos_display_name");
            }
        }
        string m_option_tvos_bundle_name = @"com.company.game";
        [DataMember]
        public string option_tvos_bundle_name
        {
            get
            {
                return GetConfigValue(m_option_tvos_bundle_name, "option_tvos_bundle_name");
            }
            set
            {
                SetConfigValueAndThrowChange(value, ref m_option_tvos_bundle_name, false, "option_tvos_bundle_name");
            }
        }

        string m_option_tvos_version = @"1.0.0.0";
        [DataMember]
        public string option_tvos_version
        {
            get
            {
                return GetConfigValue(m_option_tvos_version, "option_tvos_version");
            }
            set
            {
                SetConfigValueAndThrowChange(value, ref m_option_tvos_version, false, "option_tvos_version");
            }
        }

        /// <summary>
        /// Unlike the neighbouring options, build number and broadcast flag call the accessors
        /// without a key string and without the false argument.
        /// </summary>
        int m_option_tvos_build_number = 0;
        [DataMember]
        public int option_tvos_build_number { get { return GetConfigValue(m_option_tvos_build_number); } set { SetConfigValueAndThrowChange(value, ref m_option_tvos_build_number); } }

        bool m_option_tvos_enable_broadcast = false;
        [DataMember]
        public bool option_tvos_enable_broadcast { get { return GetConfigValue(m_option_tvos_enable_broadcast); } set { SetConfigValueAndThrowChange(value, ref m_option_tvos_enable_broadcast); } }

        /// <summary>
        /// The output directory uses the plain value accessors, not the path ones, and its default
        /// is a home-relative path with forward slashes rather than a ${...} macro.
        /// </summary>
        string m_option_tvos_output_dir = @"~/GameMakerStudio2/tvOS";
        [DataMember]
        public string option_tvos_output_dir
        {
            get
            {
                return GetConfigValue(m_option_tvos_output_dir, "option_tvos_output_dir");
            }
            set
            {
                SetConfigValueAndThrowChange(value, ref m_option_tvos_output_dir, false, "option_tvos_output_dir");
            }
        }

        string m_option_tvos_team_id = @"";
        [DataMember]
        public string option_tvos_team_id
        {
            get
            {
                return GetConfigValue(m_option_tvos_team_id, "option_tvos_team_id");
            }
            set
            {
                SetConfigValueAndThrowChange(value, ref m_option_tvos_team_id, false, "option_tvos_team_id");
            }
        }

        /// <summary>
        /// The minimum version is held as text such as "10.0" and is not parsed here.
        /// </summary>
        string m_option_tvos_min_version = @"10.0";
        [DataMember]
        public string option_tvos_min_version
        {
            get
            {
                return GetConfigValue(m_option_tvos_min_version, "option_tvos_min_version");
            }
            set
            {
                SetConfigValueAndThrowChange(value, ref m_option_tvos_min_version, false, "option_tvos_min_version");
            }
        }

        bool m_option_tvos_cocoapods_checkbox = true;
        [DataMember]
        public bool option_tvos_cocoapods_checkbox
        {
            get
            {
                return GetConfigValue(m_option_tvos_cocoapods_checkbox, "option_tvos_cocoapods_checkbox");
            }
            set
            {
                SetConfigValueAndThrowChange(value, ref m_option_tvos_cocoapods_checkbox, false, "option_tvos_cocoapods_checkbox");
            }
        }
        
        /// <summary>
        /// Icon options are tagged with the icons inspector category. Their defaults live under
        /// ${base_options_dir}\tvos\icons, and GetAllFilePaths maps them into an "icons" subfolder.
        /// </summary>
        string m_option_tvos_icon_400 = @"${base_options_dir}\tvos\icons\400.png";
        [DataMember]
        [Inspectable(Category = "Inspector_Category_Icons")]
        public string option_tvos_icon_400
        {
            get
            {
                return GetConfigOptionPath(m_option_tvos_icon_400, "option_tvos_icon_400");
            }
            set
            {
                SetConfigOptionPath(value, ref m_option_tvos_icon_400, "option_tvos_icon_400");
            }
        }

        string m_option_tvos_icon_400_2x = @"${base_options_dir}\tvos\icons\400_2x.png";
        [DataMember]
        [Inspectable(Category = "Inspector_Category_Icons")]
        public string option_tvos_icon_400_2x
        {
            get
            {
                return GetConfigOptionPath(m_option_tvos_icon_400_2x, "option_tvos_icon_400_2x");
            }
            set
            {
                SetConfigOptionPath(value, ref m_option_tvos_icon_400_2x, "option_tvos_icon_400_2x");
            }
        }

        string m_option_tvos_icon_1280 = @"${base_options_dir}\tvos\icons\1280.png";
        [DataMember]
        [Inspectable(Category = "Inspector_Category_Icons")]
        public string option_tvos_icon_1280
        {
            get
            {
                return GetConfigOptionPath(m_option_tvos_icon_1280, "option_tvos_icon_1280");
            }
            set
            {
                SetConfigOptionPath(value, ref m_option_tvos_icon_1280, "option_tvos_icon_1280");
            }
        }

        /// <summary>
        /// Unlike icons and splash, top-shelf images carry no Inspectable attribute, but they are
        /// still DataMembers and are listed under "topshelf" by GetAllFilePaths.
        /// </summary>
        string m_option_tvos_topshelf = @"${base_options_dir}\tvos\topshelf\topshelf.png";
        [DataMember]
        public string option_tvos_topshelf
        {
            get
            {
                return GetConfigOptionPath(m_option_tvos_topshelf, "option_tvos_topshelf");
            }
            set
            {
                SetConfigOptionPath(value, ref m_option_tvos_topshelf, "option_tvos_topshelf");
            }
        }

        string m_option_tvos_topshelf_2x = @"${base_options_dir}\tvos\topshelf\topshelf_2x.png";
        [DataMember]
        public string option_tvos_topshelf_2x
        {
            get
            {
                return GetConfigOptionPath(m_option_tvos_topshelf_2x, "option_tvos_topshelf_2x");
            }
            set
            {
                SetConfigOptionPath(value, ref m_option_tvos_topshelf_2x, "option_tvos_topshelf_2x");
            }
        }

        string m_option_tvos_topshelf_wide = @"${base_options_dir}\tvos\topshelf\topshelf_wide.png";
        [DataMember]
        public string option_tvos_topshelf_wide
        {
            get
            {
                return GetConfigOptionPath(m_option_tvos_topshelf_wide, "option_tvos_topshelf_wide");
            }
            set
            {
                SetConfigOptionPath(value, ref m_option_tvos_topshelf_wide, "option_tvos_topshelf_wide");
            }
        }

        string m_option_tvos_topshelf_wide_2x = @"${base_options_dir}\tvos\topshelf\topshelf_wide_2x.png";
        [DataMember]
        public string option_tvos_topshelf_wide_2x
        {
            get
            {
                return GetConfigOptionPath(m_option_tvos_topshelf_wide_2x, "option_tvos_topshelf_wide_2x");
            }
            set
            {
                SetConfigOptionPath(value, ref m_option_tvos_topshelf_wide_2x, "option_tvos_topshelf_wide_2x");
            }
        }

        /// <summary>
        /// The splash images and the splash time share the splash inspector category.
        /// </summary>
        string m_option_tvos_splashscreen = @"${base_options_dir}\tvos\splash\splash.png";
        [DataMember]
        [Inspectable(Category = "Inspector_Category_Splash")]
        public string option_tvos_splashscreen
        {
            get
            {
                return GetConfigOptionPath(m_option_tvos_splashscreen, "option_tvos_splashscreen");
            }
            set
            {
                SetConfigOptionPath(value, ref m_option_tvos_splashscreen, "option_tvos_splashscreen");
            }
        }

        string m_option_tvos_splashscreen_2x = @"${base_options_dir}\tvos\splash\splash_2x.png";
        [DataMember]
        [Inspectable(Category = "Inspector_Category_Splash")]
        public string option_tvos_splashscreen_2x
        {
            get
            {
                return GetConfigOptionPath(m_option_tvos_splashscreen_2x, "option_tvos_splashscreen_2x");
            }
            set
            {
                SetConfigOptionPath(value, ref m_option_tvos_splashscreen_2x, "option_tvos_splashscreen_2x");
            }
        }

        /// <summary>
        /// With no initialiser, this field starts at 0, as every C# int field does.
        /// </summary>
        int m_option_tvos_splash_time;
        [DataMember]
        [Inspectable(Category = "Inspector_Category_Splash")]
        public int option_tvos_splash_time
        {
            get
            {
                return GetConfigValue(m_option_tvos_splash_time, "option_tvos_splash_time");
            }
            set
            {
                SetConfigValueAndThrowChange(value, ref m_option_tvos_splash_time, false, "option_tvos_splash_time");
            }
        }

        /// <summary>
        /// Interpolation, scale and texture page mirror the same options in the wasm set, each
        /// under its own tvos key.
        /// </summary>
        bool m_option_tvos_interpolate_pixels = true;
        [DataMember]
        public bool option_tvos_interpolate_pixels
        {
            get
            {
                return GetConfigValue(m_option_tvos_interpolate_pixels, "option_tvos_interpolate_pixels");
            }
            set
            {
                SetConfigValueAndThrowChange(value, ref m_option_tvos_interpolate_pixels, false, "option_tvos_interpolate_pixels");
            }
        }

        int m_option_tvos_scale = 0;
        [DataMember]
        public int option_tvos_scale
        {
            get
            {
                return GetConfigValue(m_option_tvos_scale, "option_tvos_scale");
            }
            set
            {
                SetConfigValueAndThrowChange(value, ref m_option_tvos_scale, false, "option_tvos_scale");
            }
        }

        string m_option_tvos_texture_page = @"2048x2048";
        [DataMember]
        public string option_tvos_texture_page
        {
            get
            {
                return GetConfigValue(m_option_tvos_texture_page, "option_tvos_texture_page");
            }
            set
            {
                SetConfigValueAndThrowChange(value, ref m_option_tvos_texture_page, false, "option_tvos_texture_page");
            }
        }

        bool m_option_tvos_display_cursor = false;
        [DataMember]
        public bool option_tvos_display_cursor
        {
            get
            {
                return GetConfigValue(m_option_tvos_display_cursor, "option_tvos_display_cursor");
            }
            set
            {
                SetConfigValueAndThrowChange(value, ref m_option_tvos_display_cursor, false, "option_tvos_display_cursor");
            }
        }

        /// <summary>
        /// The Podfile options default under ${options_dir}, not ${base_options_dir}, and use the
        /// plain value accessors rather than the path ones. The macro swap in GetAllFilePaths
        /// therefore leaves the default unchanged.
        /// </summary>
        string m_option_tvos_podfile_path = @"${options_dir}\tvos\Podfile";
        [DataMember]
        public string option_tvos_podfile_path
        {
            get
            {
                return GetConfigValue(m_option_tvos_podfile_path, "option_tvos_podfile_path");
            }
            set
            {
                SetConfigValueAndThrowChange(value, ref m_option_tvos_podfile_path, false, "option_tvos_podfile_path");
            }
        }

        /// <summary>
        /// The lock-file option follows the Podfile's pattern, and Upgrade assigns it for data
        /// loaded below 1.3.
        /// </summary>
        string m_option_tvos_podfile_lock_path = @"${options_dir}\tvos\Podfile.lock";
        [DataMember]
        public string option_tvos_podfile_lock_path
        {
            get
            {
                return GetConfigValue(m_option_tvos_podfile_lock_path, "option_tvos_podfile_lock_path");
            }
            set
            {
                SetConfigValueAndThrowChange(value, ref m_option_tvos_podfile_lock_path, false, "option_tvos_podfile_lock_path");
            }
        }

        /// <summary>
        /// The name is set along with version 1.3, the same version Upgrade writes, so a new
        /// instance and an upgraded one report the same serialise version.
        /// </summary>
        public GMtvOSOptions()
        {
            mName = "tvOS";
            version = new SerialiseVersion(1, 3);
        }

        /// <summary>
        /// The resource's own path comes first, then each file found, in this fixed order: splash,
        /// splash_2x, topshelf_wide_2x, topshelf_wide, topshelf_2x, topshelf, icon_1280,
        /// icon_400_2x, icon_400, Podfile, Podfile.lock. Missing files are skipped, so the list
        /// holds between 1 and 12 entries.
        /// </summary>
        public override List<string> GetAllFilePaths()
        {
            List<string> paths = new List<string>() { path };

            // Each check swaps ${base_options_dir} for ${options_dir} before testing. The default
            // "${base_options_dir}\tvos\splash\splash.png" is tested as
            // "${options_dir}\tvos\splash\splash.png", and on success
            // GetDirectory()\splash\splash.png is added. Only the file name is kept, so a splash
            // picked from another folder still maps into this resource's "splash" subfolder.
            if (FileIO.CheckFileExists(option_tvos_splashscreen.Replace("${base_options_dir}", "${options_dir}")))
            {
                paths.Add(FileIO.PathCombine(GetDirectory(), "splash", FileIO.GetFileName(option_tvos_splashscreen)));
            }
            if (FileIO.CheckFileExists(option_tvos_splashscreen_2x.Replace("${base_options_dir}", "${options_dir}")))
            {
                paths.Add(FileIO.PathCombine(GetDirectory(), "splash", FileIO.GetFileName(option_tvos_splashscreen_2x)));
            }
            // Top-shelf images go into the "topshelf" subfolder and are checked from the wide 2x
            // variant down to the plain one.
            if (FileIO.CheckFileExists(option_tvos_topshelf_wide_2x.Replace("${base_options_dir}", "${options_dir}")))
            {
                paths.Add(FileIO.PathCombine(GetDirectory(), "topshelf", FileIO.GetFileName(option_tvos_topshelf_wide_2x)));
            }
            if (FileIO.CheckFileExists(option_tvos_topshelf_wide.Replace("${base_options_dir}", "${options_dir}")))
            {
                paths.Add(FileIO.PathCombine(GetDirectory(), "topshelf", FileIO.GetFileName(option_tvos_topshelf_wide)));
            }
            if (FileIO.CheckFileExists(option_tvos_topshelf_2x.Replace("${base_options_dir}", "${options_dir}")))
            {
                paths.Add(FileIO.PathCombine(GetDirectory(), "topshelf", FileIO.GetFileName(option_tvos_topshelf_2x)));
            }
            if (FileIO.CheckFileExists(option_tvos_topshelf.Replace("${base_options_dir}", "${options_dir}")))
            {
                paths.Add(FileIO.PathCombine(GetDirectory(), "topshelf", FileIO.GetFileName(option_tvos_topshelf)));
            }
            // Icons go into the "icons" subfolder, largest first.
            if (FileIO.CheckFileExists(option_tvos_icon_1280.Replace("${base_options_dir}", "${options_dir}")))
            {
                paths.Add(FileIO.PathCombine(GetDirectory(), "icons", FileIO.GetFileName(option_tvos_icon_1280)));
            }
            if (FileIO.CheckFileExists(option_tvos_icon_400_2x.Replace("${base_options_dir}", "${options_dir}")))
            {
                paths.Add(FileIO.PathCombine(GetDirectory(), "icons", FileIO.GetFileName(option_tvos_icon_400_2x)));
            }
            if (FileIO.CheckFileExists(option_tvos_icon_400.Replace("${base_options_dir}", "${options_dir}")))
            {
                paths.Add(FileIO.PathCombine(GetDirectory(), "icons", FileIO.GetFileName(option_tvos_icon_400)));
            }
            // The Podfile and its lock file are listed at the top of the resource directory with
            // no subfolder. Their defaults contain no ${base_options_dir}, so Replace leaves them
            // as written.
            if (FileIO.CheckFileExists(option_tvos_podfile_path.Replace("${base_options_dir}", "${options_dir}")))
            {
                paths.Add(FileIO.PathCombine(GetDirectory(), FileIO.GetFileName(option_tvos_podfile_path)));
            }
            if (FileIO.CheckFileExists(option_tvos_podfile_lock_path.Replace("${base_options_dir}", "${options_dir}")))
            {
                paths.Add(FileIO.PathCombine(GetDirectory(), FileIO.GetFileName(option_tvos_podfile_lock_path)));
            }

            return paths;
        }

        /// <summary>
        /// Parses the saved JSON, sets the Podfile options on this instance according to
        /// loadedVersion, and stamps version 1.3. It returns the parsed JSON re-serialised with
        /// only "resourceVersion" rewritten from this instance. The property assignments act on
        /// this object, not on the parsed JObject.
        /// </summary>
        public override string Upgrade(string _object)
        {
            JObject json = JObject.Parse(_object);

            // Data loaded below 1.1 gets both Podfile paths. For example, loadedVersion 1.0 passes
            // both checks, while 1.2 skips this block and takes only the lock-file path below.
            if (loadedVersion < "1.1")
            {
                option_tvos_podfile_path = @"${options_dir}\tvos\Podfile";
            }
            // Data at 1.1 or 1.2 gets only the lock-file path here, and 1.3 or later gets neither.
            if (loadedVersion < "1.3")
            {
                option_tvos_podfile_lock_path = @"${options_dir}\tvos\Podfile.lock";
            }

            // The instance is raised to 1.3 after both checks, matching the constructor.
            version = new SerialiseVersion(1, 3);
            json["resourceVersion"] = resourceVersion.ToString(); // Ensure last updated GM version doesn't change!
            // Serialises with JSONSerialiseInfo.DefaultSettings. The text reflects the parsed
            // input plus the resourceVersion change, not the property values assigned above.
            _object = JsonConvert.SerializeObject(json, JSONSerialiseInfo.DefaultSettings);
            return _object;
        }
    }
}
