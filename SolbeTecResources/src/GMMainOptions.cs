/*
 * Holds the project-wide main settings, such as the game GUID, game speed, colours, Steam app ID,
 * template paths and several behaviour flags. Each setting is a [DataMember] property that reads
 * and writes its backing field through inherited helpers. The constructor stamps serialisation
 * version 1.4 and the name "Main". Upgrade takes stored JSON text and applies the steps each older
 * version needs: a fresh GUID if none is stored, and two flags switched on for data saved before
 * 1.3 and before 1.4. It then stamps the current version and returns the re-serialised text.
 */
using System;

namespace SolbeTec.Resources
{
    using Json = Newtonsoft.Json;

    using JTokenType = Newtonsoft.Json.Linq.JTokenType;
    using JToken = Newtonsoft.Json.Linq.JToken;
    using JObject = Newtonsoft.Json.Linq.JObject;
    using JValue = Newtonsoft.Json.Linq.JValue;
    using Value = Newtonsoft.Json.Linq.Extensions;
    using System.Runtime.Serialization;

    [DataContract]
    public class GMMainOptions : GMOptionsBase
    {
        #region Data

        /// <summary>
        /// Each instance starts with its own freshly generated GUID string. Upgrade separately
        /// ensures that stored data from before 1.1 carries a non-empty one.
        /// </summary>
        string m_option_gameguid = Guid.NewGuid().ToString();

        // Game loading.
        string m_option_gameid = "0";       /* For compatibility only. Not displayed to the users and cannot be set. The number is created even if unused to prevent accidental double entries. */
        int m_option_game_speed = 60;       /* [fps] */
        // Player Setup
        uint m_option_draw_colour = 0xffffffff; /* Start of game */
        uint m_option_window_colour = 0x0000ff; /* Window title colour */

        // Steam app ID
        string m_option_steam_app_id = "0";

        bool m_option_mips_for_3d_textures = false;

        // Use smart image compression
        bool m_option_sci_usesci = false;

        // Author name
        string m_option_author = "";

        // Template settings
        string m_option_template_image = @"${base_options_dir}\main\template_image.png";
        string m_option_template_icon = @"${base_options_dir}\main\template_icon.png";

        // Collision framework compatibility mode
        bool m_option_collision_compatibility = false;

        // Copy-on-write for scripts enabled
        bool m_option_copy_on_write_enabled = false;

        bool m_option_spine_licence = false;

        /// <summary>
        /// Unlike the other fields, this one is read and written through GetValue and
        /// SetValueAndThrowChange rather than the Config variants.
        /// </summary>
        string m_option_template_description = "";

        #endregion

        #region Properties

        // Game loading.
        [DataMember]
        public string option_gameguid { get { return GetConfigValue(m_option_gameguid); } set { SetConfigValueAndThrowChange(value, ref m_option_gameguid); } }   /* For compatibility only. Not displayed to the users and cannot be set. The number is created even if unused to prevent accidental double entries. */
        [DataMember]
        public string option_gameid { get { return GetConfigValue(m_option_gameid); } set { SetConfigValueAndThrowChange(value, ref m_option_gameid); } }           /* For compatibility only. Not displayed to the users and cannot be set. The number is created even if unused to prevent accidental double entries. */
        [DataMember]
        public int option_game_speed { get { return GetConfigValue(m_option_game_speed); } set { SetConfigValueAndThrowChange(value, ref m_option_game_speed); } }

        [DataMember]
        public bool option_mips_for_3d_textures { get { return GetConfigValue(m_option_mips_for_3d_textures); } set { SetConfigValueAndThrowChange(value, ref m_option_mips_for_3d_textures); } }

        // Player Setup
        [DataMember]
        public uint option_draw_colour { get { return GetConfigValue(m_option_draw_colour); } set { SetConfigValueAndThrowChange(value, ref m_option_draw_colour); } }
        [DataMember]
        public uint option_window_colour { get { return GetConfigValue(m_option_window_colour); } set { SetConfigValueAndThrowChange(value, ref m_option_window_colour); } }

        // Steam
        [DataMember]
        public string option_steam_app_id { get { return GetConfigValue(m_option_steam_app_id); } set { SetConfigValueAndThrowChange(value, ref m_option_steam_app_id); } }

        // Smart image compression
        [DataMember]
        public bool option_sci_usesci { get { return GetConfigValue(m_option_sci_usesci); } set { SetConfigValueAndThrowChange(value, ref m_option_sci_usesci); } }

        // Author
        [DataMember]
        public string option_author { get { return GetConfigValue(m_option_author); } set { SetConfigValueAndThrowChange(value, ref m_option_author); } }

        //Template settings
        [DataMember]
        public string option_template_image { get { return GetOptionPath(m_option_template_image); } set { SetOptionPath(value, ref m_option_template_image); } }
        /// <summary>
        /// Both template paths use GetOptionPath and SetOptionPath, not the GetConfigOptionPath
        /// pair that the platform option classes use for their image paths.
        /// </summary>
        [DataMember]
        public string option_template_icon { get { return GetOptionPath(m_option_template_icon); } set { SetOptionPath(value, ref m_option_template_icon); } }

        // Collision framework compatibility mode
        [DataMember]
        public bool option_collision_compatibility { get { return GetConfigValue(m_option_collision_compatibility); } set { SetConfigValueAndThrowChange(value, ref m_option_collision_compatibility); } }

        // Copy-on-write
        [DataMember]
        public bool option_copy_on_write_enabled { get { return GetConfigValue(m_option_copy_on_write_enabled); } set { SetConfigValueAndThrowChange(value, ref m_option_copy_on_write_enabled); } }

        [DataMember]
        public bool option_spine_licence { get { return GetConfigValue(m_option_spine_licence); } set { SetConfigValueAndThrowChange(value, ref m_option_spine_licence); } }
        /// <summary>
        /// Defaults to true. The fields from here down are declared beside their properties instead
        /// of in the Data region.
        /// </summary>
        bool m_option_remove_unused_assets = true;
        [DataMember]
        public bool option_remove_unused_assets { get { return GetConfigValue(m_option_remove_unused_assets); } set { SetConfigValueAndThrowChange(value, ref m_option_remove_unused_assets); } }
        bool m_option_audio_error_behaviour = false;
        [DataMember]
        public bool option_audio_error_behaviour { get { return GetConfigValue(m_option_audio_error_behaviour); } set { SetConfigValueAndThrowChange(value, ref m_option_audio_error_behaviour); } }
        /// <summary>
        /// Upgrade sets nothing for the three legacy flags, so they keep whatever the stored data
        /// or these false defaults give them.
        /// </summary>
        bool m_option_legacy_json_parsing = false;
        [DataMember]
        public bool option_legacy_json_parsing { get { return GetConfigValue(m_option_legacy_json_parsing); } set { SetConfigValueAndThrowChange(value, ref m_option_legacy_json_parsing); } }
        bool m_option_legacy_number_conversion = false;
        [DataMember]
        public bool option_legacy_number_conversion { get { return GetConfigValue(m_option_legacy_number_conversion); } set { SetConfigValueAndThrowChange(value, ref m_option_legacy_number_conversion); } }
        bool m_option_legacy_other_behaviour = false;
        [DataMember]
        public bool option_legacy_other_behaviour { get { return GetConfigValue(m_option_legacy_other_behaviour); } set { SetConfigValueAndThrowChange(value, ref m_option_legacy_other_behaviour); } }

        [DataMember]
        public string option_template_description { get { return GetValue(m_option_template_description); } set { SetValueAndThrowChange(value, ref m_option_template_description); } }

        #endregion

        public GMMainOptions()
            : base()
        {
            // This is the same version Upgrade writes, so freshly built and upgraded instances
            // both carry 1.4.
            version = new SerialiseVersion(1, 4);

            mName = "Main";
        }

        /// <summary>
        /// Edits the JSON text of a save step by step, using loadedVersion to choose which steps
        /// apply. The blocks are independent and cumulative: data saved as 1.2 skips the GUID step
        /// but gets both flag changes, while a null loadedVersion runs all three.
        /// </summary>
        public override string Upgrade(string _object)
        {
            {
                // Parses the whole text into a JObject so that single keys can be read and
                // replaced before it is written back.
                JObject jobj = JObject.Parse(_object);

                if ((null == loadedVersion) || (loadedVersion < ("1.1")))
                {
                    // Reads the stored GUID as a string. The next check treats both a null result
                    // and an empty string as missing.
                    string guid = Value.Value<string>(jobj["option_gameguid"]);
                    if (String.IsNullOrEmpty(guid))
                    {
                        guid = Guid.NewGuid().ToString();

                        // Writes the new GUID into the JSON only, so it takes effect once the
                        // upgraded text is read back.
                        jobj["option_gameguid"] = new JValue(guid);
                    }
                }

                if ((null == loadedVersion) || (loadedVersion < ("1.3")))
                {
                    // Data from before 1.3 is forced to true whatever it held, while new instances
                    // default this flag to false.
                    jobj["option_collision_compatibility"] = true;
                }

                if ((null == loadedVersion) || (loadedVersion < ("1.4")))
                {
                    // Same pattern for copy-on-write: data from before 1.4 gets true, while new
                    // instances start at false.
                    jobj["option_copy_on_write_enabled"] = true;
                }

                // Sets the instance to 1.4 before the inherited resourceVersion is written into
                // the "resourceVersion" key.
                version = new SerialiseVersion(1, 4);
                jobj["resourceVersion"] = resourceVersion.ToString();

                // Serialises the edited JObject with JSONSerialiseInfo.DefaultSettings and
                // overwrites the parameter with the result.
                _object = Json.JsonConvert.SerializeObject(jobj, SolbeTec.Resources.JSONSerialiseInfo.DefaultSettings);

                // Text already at 1.4 still goes through parsing and re-serialisation, so the
                // returned string may differ in formatting from the input.
                return _object;
            }
        }
    }
}
