/*
 * Holds the settings of the tormevia options set: product versions, game name, texture page size,
 * pixel interpolation, scale, cursor display, identity and share links, and a second set of the
 * same product information for a mod. Every property reads through GetConfigValue, so an override
 * in the active config, or in the nearest config above it, wins over the field. Every property
 * writes through SetConfigValueAndThrowChange, which changes the field in the default config and
 * records a JSON override in ConfigValues in any other. After loading, PostDeserialise drops
 * overrides that hold no value and marks the options dirty if it dropped any.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json.Linq;

namespace SolbeTec.Resources
{
    [DataContract()]
    public class GMTormeViaOptions : GMOptionsBase
    {
        #region DataMemebers

        /// <summary>
        /// The m_ fields hold only the default-config value; an override set in another config
        /// lives in ConfigValues and leaves the field as it was.
        /// </summary>
        private string m_option_tormevia_version = "1.0.0.0";
        /// <summary>
        /// The property name reaches GetConfigValue and SetConfigValueAndThrowChange through
        /// CallerMemberName, so it is also the key of the property's override in ConfigValues.
        /// Renaming a property leaves overrides saved under the old name unread.
        /// </summary>
        [DataMember()] public string option_tormevia_version       { get { return GetConfigValue(m_option_tormevia_version); } set { SetConfigValueAndThrowChange( value, ref m_option_tormevia_version); } }
        private string m_option_tormevia_next_version = "1.0.0.0";
        [DataMember()] public string option_tormevia_next_version  { get { return GetConfigValue(m_option_tormevia_next_version); } set { SetConfigValueAndThrowChange( value, ref m_option_tormevia_next_version); } }
        private string m_option_tormevia_game_name = "${project_name}";
        [DataMember()] public string option_tormevia_game_name     { get { return GetConfigValue(m_option_tormevia_game_name); } set { SetConfigValueAndThrowChange( value, ref m_option_tormevia_game_name); } }
        private bool m_option_tormevia_interpolate_pixels = true;
        [DataMember()] public bool option_tormevia_interpolate_pixels { get { return GetConfigValue(m_option_tormevia_interpolate_pixels); } set { SetConfigValueAndThrowChange( value, ref m_option_tormevia_interpolate_pixels); } }
        /// <summary>
        /// This field has no initialiser, so the scale is 0 until it is set or overridden.
        /// </summary>
        private int m_option_tormevia_scale;
        [DataMember()] public int option_tormevia_scale            { get { return GetConfigValue(m_option_tormevia_scale); } set { SetConfigValueAndThrowChange( value, ref m_option_tormevia_scale ); } }
        private string m_option_tormevia_texture_page = "2048x2048";
        [DataMember()] public string option_tormevia_texture_page  { get { return GetConfigValue(m_option_tormevia_texture_page); } set { SetConfigValueAndThrowChange( value, ref m_option_tormevia_texture_page); } }
        private bool m_option_tormevia_display_cursor = true;
        [DataMember()] public bool option_tormevia_display_cursor  { get { return GetConfigValue(m_option_tormevia_display_cursor); } set { SetConfigValueAndThrowChange( value, ref m_option_tormevia_display_cursor ); } }
        private string m_option_tormevia_guid = "";
        /// <summary>
        /// A null, empty or whitespace value is ignored and the stored value stays. Once set, this
        /// and the other guarded identity and link properties can't be cleared through their
        /// setters, and no blank override is ever recorded for them.
        /// </summary>
        [DataMember()] public string option_tormevia_guid          { get { return GetConfigValue(m_option_tormevia_guid); } set { if (string.IsNullOrWhiteSpace(value)) { return; } SetConfigValueAndThrowChange( value, ref m_option_tormevia_guid ); } }
        private string m_option_tormevia_team_name = "";
        [DataMember()] public string option_tormevia_team_name     { get { return GetConfigValue(m_option_tormevia_team_name); } set { if (string.IsNullOrWhiteSpace(value)) { return; } SetConfigValueAndThrowChange( value, ref m_option_tormevia_team_name); } }
        private string m_option_tormevia_team_id = "";
        [DataMember()] public string option_tormevia_team_id       { get { return GetConfigValue(m_option_tormevia_team_id); } set { if (string.IsNullOrWhiteSpace(value)) { return; } SetConfigValueAndThrowChange( value, ref m_option_tormevia_team_id); } }
        private string m_option_tormevia_editUrl = "";
        [DataMember()] public string option_tormevia_editUrl       { get { return GetConfigValue(m_option_tormevia_editUrl); } set { if (string.IsNullOrWhiteSpace(value)) { return; } SetConfigValueAndThrowChange( value, ref m_option_tormevia_editUrl); } }
        private string m_option_tormevia_internalShareUrl = "";
        [DataMember()] public string option_tormevia_internalShareUrl { get { return GetConfigValue(m_option_tormevia_internalShareUrl); } set { if (string.IsNullOrWhiteSpace(value)) { return; } SetConfigValueAndThrowChange( value, ref m_option_tormevia_internalShareUrl); } }
        private string m_option_tormevia_publicShareUrl = "";
        [DataMember()] public string option_tormevia_publicShareUrl { get { return GetConfigValue(m_option_tormevia_publicShareUrl); } set { if (string.IsNullOrWhiteSpace(value)) { return; } SetConfigValueAndThrowChange( value, ref m_option_tormevia_publicShareUrl); } }
        // The same product information for a mod of the game.
        private string m_option_tormevia_mod_version = "1.0.0.0";
        /// <summary>
        /// These unguarded string setters accept null. In a non-default config a null is stored as
        /// the JSON text null, which PostDeserialise later removes.
        /// </summary>
        [DataMember()] public string option_tormevia_mod_version { get { return GetConfigValue(m_option_tormevia_mod_version); } set { SetConfigValueAndThrowChange( value, ref m_option_tormevia_mod_version); } }
        private string m_option_tormevia_mod_next_version = "1.0.0.0";
        [DataMember()] public string option_tormevia_mod_next_version { get { return GetConfigValue(m_option_tormevia_mod_next_version); } set { SetConfigValueAndThrowChange( value, ref m_option_tormevia_mod_next_version); } }
        private string m_option_tormevia_mod_game_name = "${project_name}";
        [DataMember()] public string option_tormevia_mod_game_name { get { return GetConfigValue(m_option_tormevia_mod_game_name); } set { SetConfigValueAndThrowChange( value, ref m_option_tormevia_mod_game_name); } }
        private string m_option_tormevia_mod_guid = "";
        [DataMember()] public string option_tormevia_mod_guid { get { return GetConfigValue(m_option_tormevia_mod_guid); } set { if (string.IsNullOrWhiteSpace(value)) { return; } SetConfigValueAndThrowChange( value, ref m_option_tormevia_mod_guid); } }
        private string m_option_tormevia_mod_team_name = "";
        [DataMember()] public string option_tormevia_mod_team_name { get { return GetConfigValue(m_option_tormevia_mod_team_name); } set { if (string.IsNullOrWhiteSpace(value)) { return; } SetConfigValueAndThrowChange( value, ref m_option_tormevia_mod_team_name); } }
        private string m_option_tormevia_mod_team_id = "";
        [DataMember()] public string option_tormevia_mod_team_id { get { return GetConfigValue(m_option_tormevia_mod_team_id); } set { if (string.IsNullOrWhiteSpace(value)) { return; } SetConfigValueAndThrowChange( value, ref m_option_tormevia_mod_team_id); } }
        private string m_option_tormevia_mod_editUrl = "";
        [DataMember()] public string option_tormevia_mod_editUrl { get { return GetConfigValue(m_option_tormevia_mod_editUrl); } set { if (string.IsNullOrWhiteSpace(value)) { return; } SetConfigValueAndThrowChange( value, ref m_option_tormevia_mod_editUrl); } }
        private string m_option_tormevia_mod_internalShareUrl = "";
        [DataMember()] public string option_tormevia_mod_internalShareUrl { get { return GetConfigValue(m_option_tormevia_mod_internalShareUrl); } set { if (string.IsNullOrWhiteSpace(value)) { return; } SetConfigValueAndThrowChange( value, ref m_option_tormevia_mod_internalShareUrl); } }
        private string m_option_tormevia_mod_publicShareUrl = "";
        [DataMember()] public string option_tormevia_mod_publicShareUrl { get { return GetConfigValue(m_option_tormevia_mod_publicShareUrl); } set { if (string.IsNullOrWhiteSpace(value)) { return; } SetConfigValueAndThrowChange( value, ref m_option_tormevia_mod_publicShareUrl); } }
        #endregion

        #region Constructor

        public GMTormeViaOptions()
        {
            // The name is written to the field, not through name, so no Rename, file move or
            // change event happens. The base constructor has already run, so the adapter was made
            // while the name was still null.
            mName = "tormevia";
        }

        #endregion

        #region Overrides
        /// <summary>
        /// The options keep everything in their single .yy file, so the path of that file is the
        /// only entry.
        /// </summary>
        public override List<string> GetAllFilePaths()
        {
            return new List<string> { path };
        }
        /// <summary>
        /// The base call runs first, so the project is bound and the options are active before the
        /// overrides are cleaned.
        /// </summary>
        public override void PostDeserialise(GMProject _project)
        {
            base.PostDeserialise(_project);

            // remove any 'null' string values
            List<KeyValuePair<string, string>> toRemove = new List<KeyValuePair<string, string>>();
            if (ConfigValues != null && ConfigValues.Keys != null)
            {
                // The scan covers every config and every property overridden in it.
                foreach (var configName in ConfigValues.Keys)
                {
                    foreach (var keyValue in ConfigValues[configName].Keys)
                    {
                        // Json.NET serialises a null as the text null, so an override set to null
                        // in a non-default config comes back as that text. Any casing counts: for
                        // example "NULL" or "Null" is removed just like an empty string.
                        if (string.IsNullOrEmpty(ConfigValues[configName][keyValue]) ||
                            "null" == ConfigValues[configName][keyValue].ToLower())
                        {
                            toRemove.Add(new KeyValuePair<string, string>(configName, keyValue));
                        }
                    }
                }
            }

            // Entries are collected first and removed afterwards, because removing from a
            // Dictionary while enumerating its keys throws InvalidOperationException.
            foreach (var toRemoveItem in toRemove)
            {
                ConfigValues[toRemoveItem.Key].Remove(toRemoveItem.Value);
                // A config left with no overrides is dropped as well. For example, {"Release":
                // {"option_tormevia_guid": "null"}} loses its only key, then "Release" itself, so
                // HasConfigValues turns false and no empty map is written.
                if (ConfigValues[toRemoveItem.Key].Count == 0)
                {
                    ConfigValues.Remove(toRemoveItem.Key);
                }
            }
            // The dirty mark is set only when something was removed, so a clean load doesn't show
            // the options as modified.
            if (toRemove.Count > 0)
            {
                SetDirty();
            }
        }
        #endregion 
    }
}
