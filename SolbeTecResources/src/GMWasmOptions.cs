/*
 * Holds the build options of the options set named "wasm" as serialisable properties on top of
 * GMOptionsBase, and reports which files on disk make up this options resource. Each property
 * keeps a default in a backing field. Plain values are read through GetConfigValue and written
 * through SetConfigValueAndThrowChange, each with the option's own key. The two image options use
 * GetConfigOptionPath and SetConfigOptionPath instead. GetAllFilePaths reads those image
 * properties to decide which images to list next to the resource file.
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
    public class GMWasmOptions : GMOptionsBase
    {
        /// <summary>
        /// Each option pairs a backing field holding its default with a DataMember property whose
        /// key string matches the property name, so adding or renaming an option means keeping
        /// field, property and key in step.
        /// </summary>
        string m_option_wasm_version = @"1.0.0.0";
        [DataMember]
        public string option_wasm_version
        {
            get
            {
                return GetConfigValue(m_option_wasm_version, "option_wasm_version");
            }
            set
            {
                SetConfigValueAndThrowChange(value, ref m_option_wasm_version, false, "option_wasm_version");
            }
        }

        string m_option_wasm_game_name = @"${project_name}";
        [DataMember]
        public string option_wasm_game_name
        {
            get
            {
                return GetConfigValue(m_option_wasm_game_name, "option_wasm_game_name");
            }
            set
            {
                SetConfigValueAndThrowChange(value, ref m_option_wasm_game_name, false, "option_wasm_game_name");
            }
        }

        /// <summary>
        /// Image options default under ${base_options_dir} and go through the path-specific
        /// accessors rather than the plain value ones.
        /// </summary>
        string m_option_wasm_splash_screen = @"${base_options_dir}\wasm\splash.png";
        [DataMember]
        public string option_wasm_splash_screen
        {
            get
            {
                return GetConfigOptionPath(m_option_wasm_splash_screen, "option_wasm_splash_screen");
            }
            set
            {
                SetConfigOptionPath(value, ref m_option_wasm_splash_screen, "option_wasm_splash_screen");
            }
        }

        bool m_option_wasm_interpolate_pixels = true;
        [DataMember]
        public bool option_wasm_interpolate_pixels
        {
            get
            {
                return GetConfigValue(m_option_wasm_interpolate_pixels, "option_wasm_interpolate_pixels");
            }
            set
            {
                SetConfigValueAndThrowChange(value, ref m_option_wasm_interpolate_pixels, false, "option_wasm_interpolate_pixels");
            }
        }

        int m_option_wasm_scale = 0;
        [DataMember]
        public int option_wasm_scale
        {
            get
            {
                return GetConfigValue(m_option_wasm_scale, "option_wasm_scale");
            }
            set
            {
                SetConfigValueAndThrowChange(value, ref m_option_wasm_scale, false, "option_wasm_scale");
            }
        }

        string m_option_wasm_texture_page = @"2048x2048";
        [DataMember]
        public string option_wasm_texture_page
        {
            get
            {
                return GetConfigValue(m_option_wasm_texture_page, "option_wasm_texture_page");
            }
            set
            {
                SetConfigValueAndThrowChange(value, ref m_option_wasm_texture_page, false, "option_wasm_texture_page");
            }
        }

        string m_option_wasm_icon = @"${base_options_dir}\wasm\icon.png";
        [DataMember]
        public string option_wasm_icon
        {
            get
            {
                return GetConfigOptionPath(m_option_wasm_icon, "option_wasm_icon");
            }
            set
            {
                SetConfigOptionPath(value, ref m_option_wasm_icon, "option_wasm_icon");
            }
        }

        /// <summary>
        /// Only the name of this options set is assigned here; no serialise version is set.
        /// </summary>
        public GMWasmOptions()
        {
            mName = "wasm";
        }

        /// <summary>
        /// The resource's own path always comes first, followed by zero, one or two image paths, in
        /// the order icon then splash.
        /// </summary>
        public override List<string> GetAllFilePaths()
        {
            List<string> paths = new List<string>() { path };

            // The option value is tested after swapping ${base_options_dir} for ${options_dir}, so
            // the default "${base_options_dir}\wasm\icon.png" is checked as
            // "${options_dir}\wasm\icon.png". If it exists, GetDirectory() combined with
            // "icon.png" is added.
            if (FileIO.CheckFileExists(option_wasm_icon.Replace("${base_options_dir}", "${options_dir}")))
            {
                // Both images are listed directly in this resource's
                // directory, using only the file name from the option value.
                paths.Add(FileIO.PathCombine(GetDirectory(), FileIO.GetFileName(option_wasm_icon)));
            }
            // The splash image gets the same test, so a splash set to a file in another folder
            // still contributes only its file name under this resource's directory.
            if (FileIO.CheckFileExists(option_wasm_splash_screen.Replace("${base_options_dir}", "${options_dir}")))
            {
                paths.Add(FileIO.PathCombine(GetDirectory(), FileIO.GetFileName(option_wasm_splash_screen)));
            }

            return paths;
        }
    }
}
