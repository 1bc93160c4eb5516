/*
 * Exposes an IDE options resource to the settings UI through properties tagged with attributes.
 * GMTormeViaOptionsAdapter wraps a GMTormeViaOptions resource. Each option property reads and
 * writes the matching field on that resource, while its Prefs attribute carries the key, labels
 * and editor kind; game entries also carry an Inspectable attribute.
 * GMOptionsAdapter.GetPreferenceList walks the public properties declared on the adapter's runtime
 * type and turns each Prefs-tagged one into a Preference that holds its current value and accessor
 * methods. GetGameOptions then pairs that list with the adapter. Two nested accessor classes offer
 * the product-information fields through the shared IGXOptionAccessor interface: one over the game
 * fields and one over the mod fields.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Gadgets.Settings.TormeViaSync;
using SolbeTec.Inspector;

namespace SolbeTec.Resources
{
    /// <summary>
    /// Most option properties here have no field of their own and cast Resource on every access, so
    /// each read or write goes straight to the resource and there is no copy on the adapter to keep
    /// in step. If Resource is some other type, the cast gives null and the access throws
    /// NullReferenceException.
    /// </summary>
    public class GMTormeViaOptionsAdapter : GMOptionsAdapter
    {
        #region  Game Options
        #region IGXOptionAccessor
        /// <summary>
        /// Both accessors are assigned once in the constructor, and the private setters stop
        /// callers from swapping them. They are public instance properties declared on this type,
        /// so GetPreferenceList invokes their getters too, but they carry no Prefs attribute and
        /// are not listed.
        /// </summary>
        public IGXOptionAccessor GameOptions { get; private set; }
        public IGXOptionAccessor ModOptions { get; private set; }

        /// <summary>
        /// Maps the IGXOptionAccessor members onto the game-side fields of the options object, so
        /// code that takes an IGXOptionAccessor can treat game and mod product info the same way.
        /// </summary>
        private class GXGameOptionAccessor : IGXOptionAccessor
        {
            /// <summary>
            /// The shared options object. Every member below reads or writes it directly, and none
            /// of them checks it for null.
            /// </summary>
            private GMTormeViaOptions Options;
            public GXGameOptionAccessor(GMTormeViaOptions _gxOptions)
            {
                Options = _gxOptions;
            }

            /// <summary>
            /// None of this accessor's setters calls Throw_Change itself. A caller that changes
            /// fields through the accessor and needs the change raised calls this after its writes.
            /// </summary>
            public void Throw_Change()
            {
                Options.Throw_Change();
            }

            public string editUrl
            {
                get
                {
                    return Options.option_tormevia_editUrl;
                }
                set
                {
                    Options.option_tormevia_editUrl = value;
                }
            }
            
            public string internalShareUrl
            {
                get
                {
                    return Options.option_tormevia_internalShareUrl;
                }
                set
                {
                    Options.option_tormevia_internalShareUrl = value;
                }
            }
            
            public string publicShareUrl
            {
                get
                {
                    return Options.option_tormevia_publicShareUrl;
                }
                set
                {
                    Options.option_tormevia_publicShareUrl = value;
                }
            }
            
            /// <summary>
            /// Expansion runs on write and again on read. The setter stores the expanded text, and
            /// the getter expands whatever is stored, which also covers text written straight to
            /// the field without going through this setter. A null value throws
            /// NullReferenceException at value.ToString().
            /// </summary>
            public string game_name
            {
                get
                {
                    return MacroExpansion.Expand(Options.option_tormevia_game_name);
                }
                set
                {
                    Options.option_tormevia_game_name = MacroExpansion.Expand(value.ToString());
                }
            }

            public string team_name
            {
                get
                {
                    return Options.option_tormevia_team_name;
                }
                set
                {
                    Options.option_tormevia_team_name = value;
                }
            }
            public string team_id
            {
                get
                {
                    return Options.option_tormevia_team_id;
                }
                set
                {
                    Options.option_tormevia_team_id = value;
                }
            }
            public string guid
            {
                get
                {
                    return Options.option_tormevia_guid;
                }
                set
                {
                    Options.option_tormevia_guid = value;
                }
            }

            /// <summary>
            /// A new BuildVersion is built from the stored string on every read, so changing the
            /// returned object does not alter the option; assign it back to store it. Game versions
            /// pass 4 here, in step with the trailing argument of the Prefs attribute on
            /// option_tormevia_version.
            /// </summary>
            public BuildVersion version
            {
                get
                {
                    return new BuildVersion(Options.option_tormevia_version, 4); 
                }
                set
                {
                    Options.option_tormevia_version = value.ToString();
                }
            }
            
            public BuildVersion next_version
            {
                get
                {
                    return new BuildVersion(Options.option_tormevia_next_version, 4);
                }
                set
                {
                    Options.option_tormevia_next_version = value.ToString();
                }
            }

        }

        /// <summary>
        /// Same shape as GXGameOptionAccessor but bound to the option_tormevia_mod_ fields. The
        /// only other difference is that versions are built with 3 instead of 4.
        /// </summary>
        private class GXModOptionAccessor : IGXOptionAccessor
        {
            private GMTormeViaOptions Options;
            public GXModOptionAccessor(GMTormeViaOptions _gxOptions)
            {
                Options = _gxOptions;
            }
            public void Throw_Change()
            {
                Options.Throw_Change();
            }

            public string editUrl
            {
                get
                {
                    return Options.option_tormevia_mod_editUrl;
                }
                set
                {
                    Options.option_tormevia_mod_editUrl = value;
                }
            }

            public string internalShareUrl
            {
                get
                {
                    return Options.option_tormevia_mod_internalShareUrl;
                }
                set
                {
                    Options.option_tormevia_mod_internalShareUrl = value;
                }
            }

            public string publicShareUrl
            {
                get
                {
                    return Options.option_tormevia_mod_publicShareUrl;
                }
                set
                {
                    Options.option_tormevia_mod_publicShareUrl = value;
                }
            }

            /// <summary>
            /// As on the game side, the text is expanded both when it is stored and when it is read
            /// back, and a null value throws at value.ToString().
            /// </summary>
            public string game_name
            {
                get
                {
                    return MacroExpansion.Expand(Options.option_tormevia_mod_game_name);
                }
                set
                {
                    Options.option_tormevia_mod_game_name = MacroExpansion.Expand(value.ToString());
                }
            }

            public string team_name
            {
                get
                {
                    return Options.option_tormevia_mod_team_name;
                }
                set
                {
                    Options.option_tormevia_mod_team_name = value;
                }
            }
            public string team_id
            {
                get
                {
                    return Options.option_tormevia_mod_team_id;
                }
                set
                {
                    Options.option_tormevia_mod_team_id = value;
                }
            }
            public string guid
            {
                get
                {
                    return Options.option_tormevia_mod_guid;
                }
                set
                {
                    Options.option_tormevia_mod_guid = value;
                }
            }

            /// <summary>
            /// Mod versions use 3, in step with the trailing argument of the Prefs attribute on
            /// option_tormevia_mod_version, so change both together.
            /// </summary>
            public BuildVersion version
            {
                get
                {
                    return new BuildVersion(Options.option_tormevia_mod_version, 3);
                }
                set
                {
                    Options.option_tormevia_mod_version = value.ToString();
                }
            }

            public BuildVersion next_version
            {
                get
                {
                    return new BuildVersion(Options.option_tormevia_mod_next_version, 3);
                }
                set
                {
                    Options.option_tormevia_mod_next_version = value.ToString();
                }
            }
        }
        #endregion
        #region Game
        #region Graphics
        /// <summary>
        /// Prefix for game product-information keys. The trailing dot is part of it, so
        /// GameNamespaceRoot + "project_id" gives "game.TormeVia.Game.project_id". The graphics
        /// options below spell out their game.TormeVia.Graphics.Options. keys in full instead of
        /// using a root.
        /// </summary>
        public const string GameNamespaceRoot = "game.TormeVia.Game.";
        /// <summary>
        /// Mod counterpart of GameNamespaceRoot. Mod keys under it differ from the game keys only
        /// in this prefix, for example "game.TormeVia.Mod.Product Information.team_id".
        /// </summary>
        public const string ModNamespaceRoot = "game.TormeVia.Mod.";

        /// <summary>
        /// Game options carry both an Inspectable and a Prefs attribute. GetPreferenceList reads
        /// only Prefs, and the mod options further down carry Prefs alone.
        /// </summary>
        [Inspectable("option_tormevia_display_cursor",
            "Inspector_Tooltip_option_tormevia_display_cursor", 19,
            IsLocalised = false), Prefs("game.TormeVia.Graphics.Options.display_cursor",
             int.MaxValue,
            "Display the cursor",
            "ggs_display_cursor")]
        public bool option_tormevia_display_cursor
        {
            get { 
                return (Resource as GMTormeViaOptions).option_tormevia_display_cursor;
            }
            set { 
                (Resource as GMTormeViaOptions).option_tormevia_display_cursor = value;
            }
        }
        [Inspectable("option_tormevia_interpolate_pixels",
            "Inspector_Tooltip_option_tormevia_interpolate_pixels", 30,
            IsLocalised = false),Prefs("game.TormeVia.Graphics.Options.interpolate_pixels",
             int.MaxValue,
            "Interpolate colours between pixels",
            "ggs_interpolate_pixels")]
        public bool option_tormevia_interpolate_pixels
        {
            get
            {
                return (Resource as GMTormeViaOptions).option_tormevia_interpolate_pixels;
            }
            set
            {
                (Resource as GMTormeViaOptions).option_tormevia_interpolate_pixels = value;
            }
        }
        /// <summary>
        /// The property is an int while its Prefs entry is text_string with two option keys. The
        /// getter and setter pass the int through unchanged and do no range check against those two
        /// entries.
        /// </summary>
        [Inspectable("option_tormevia_scale",
            "Inspector_Tooltip_option_tormevia_scale", 41,
            IsLocalised = false), Prefs("game.TormeVia.Graphics.Options.scale",
             int.MaxValue,
            "Scaling",
            "ggs_scaling", ePrefType.text_string, new object[] { "ggs_graphics_scale_keepaspectratio", "ggs_graphics_scale_fullscale" })]
        public int option_tormevia_scale
        {
            get
            {
                return (Resource as GMTormeViaOptions).option_tormevia_scale;
            }
            set
            {
                (Resource as GMTormeViaOptions).option_tormevia_scale = value;
            }
        }

        /// <summary>
        /// The setter stores any string as it is; nothing here checks it against the eight entries
        /// listed in the Prefs attribute.
        /// </summary>
        [Inspectable("option_tormevia_texture_page",
            "Inspector_Tooltip_option_tormevia_texture_page", 52,
            IsLocalised = false), Prefs("game.TormeVia.Graphics.Options.texture_page",
             int.MaxValue,
            "Texture Page Size",
            "ggs_texturepage_size", ePrefType.text_string, new object[] { "tormevia", "256x256", "512x512", "1024x1024", "2048x2048", "4096x4096", "8192x8192", "16384x16384" })]
        public string option_tormevia_texture_page
        {
            get
            {
                return (Resource as GMTormeViaOptions).option_tormevia_texture_page;
            }
            set
            {
                (Resource as GMTormeViaOptions).option_tormevia_texture_page = value;
            }
        }
        #endregion
        #region Product Info

        /// <summary>
        /// An auto-property with no link to the resource. It only puts its
        /// tormevia_sso_update_user_data entry, with an empty argument array, into the list, and
        /// anything assigned to it stays on this adapter instance.
        /// </summary>
        [Inspectable("sso_update_data_from_gxc", "Inspector_Tooltip_sso_update_data_from_gxc", 65, IsLocalised = false),
        Prefs(GameNamespaceRoot + "sso_update_data_from_gxc", int.MaxValue, "Game Name", "sso_update_data_from_gxc", ePrefType.tormevia_sso_update_user_data, new Object[] { })]
        public string sso_update_data_from_gxc { get; set; }

        // Game Name
        [Inspectable("option_tormevia_game_name", "Inspector_Tooltip_option_tormevia_game_name", 72,
            IsLocalised = false), Prefs(GameNamespaceRoot + "Product Information.game_name", int.MaxValue,
                "Game Name", "ggs_game_name", ePrefType.text_string)]
        public string option_tormevia_game_name
        {
            get
            {
                return MacroExpansion.Expand((Resource as GMTormeViaOptions).option_tormevia_game_name);
            }
            set
            {
                (Resource as GMTormeViaOptions).option_tormevia_game_name = MacroExpansion.Expand(value.ToString());
            }
        }

        /// <summary>
        /// A label entry backed by a plain auto-property. Its value is never written to the
        /// resource, and it reuses the game-name tooltip key.
        /// </summary>
        [Inspectable("option_tormevia_valid_characters_tip",
            "Inspector_Tooltip_option_tormevia_game_name", 83, IsLocalised = false),
            Prefs(GameNamespaceRoot + "Product Information.valid_characters_tip", int.MaxValue,
                "Game Name", "ggs_valid_characters_tip", ePrefType.label)]
        public string valid_characters_tip { get; set; }

        // Game Version
        [Inspectable("option_tormevia_version", "Inspector_Tooltip_option_tormevia_version", 90,
            IsLocalised = false), 
            Prefs(GameNamespaceRoot + "Product Information.version", int.MaxValue,
            "ggs_version", "", ePrefType.text_string, 4)]
        public BuildVersion option_tormevia_version
        {
            get
            {
                // Built fresh from the stored string on each read. The setter stores
                // value.ToString(), so assigning null throws NullReferenceException.
                return new BuildVersion((Resource as GMTormeViaOptions).option_tormevia_version, 4);
            }
            set
            {
                (Resource as GMTormeViaOptions).option_tormevia_version = value.ToString();  
            }
        }

        // Next Version
        [Inspectable("option_tormevia_nextversion", null, 102, IsLocalised = false),
            Prefs(GameNamespaceRoot + "Product Information.nextversion", int.MaxValue, 
                "ggs_version_new", "", ePrefType.text_string, 4)]
        public BuildVersion option_tormevia_next_version
        {
            get
            {
                // Same round trip as option_tormevia_version, with 4 passed both to BuildVersion
                // and to the Prefs attribute.
                return new BuildVersion((Resource as GMTormeViaOptions).option_tormevia_next_version, 4);
            }
            set
            {
                (Resource as GMTormeViaOptions).option_tormevia_next_version = value.ToString();   
            }
        }

        // GUID
        [Inspectable("option_tormevia_project_id", null, 113, IsLocalised = false),
        Prefs(GameNamespaceRoot + "project_id", int.MaxValue, "GXC GUID", "ggs_gxc_guid", ePrefType.tormevia_sso_id_name_dropdown_list, typeof(GamesInformationManager))]
        public string option_tormevia_guid
        {
            get
            {
                // The GUID string is passed through unchanged in both directions, with no format
                // check. The dropdown entry gets typeof(GamesInformationManager) as its argument.
                return (Resource as GMTormeViaOptions).option_tormevia_guid;
            }
            set
            {
                (Resource as GMTormeViaOptions).option_tormevia_guid = value;
            }
        }

        /// <summary>
        /// Its Prefs entry is of type tormevia_sso_login with the single argument "ios".
        /// GetPreferenceList still records the private setter as pref.SetMethod, because
        /// PropertyInfo.SetMethod includes non-public accessors.
        /// </summary>
        [Inspectable("option_ios_podfile_lock",
            "Inspector_Tooltip_option_podfile", 124, IsLocalised = false),
        Prefs(GameNamespaceRoot + "Product Information.podfile_lock", int.MaxValue,
            "Podfile.lock", "", ePrefType.tormevia_sso_login, new object[] { "ios" })]
        public string option_sso_login
        {
            // Always returns an empty string and the private setter discards input; the property
            // only places the sync button in the preference list.
            get
            {
                return "";
            }
            private set
            {

            }
        }

        // Team Name
        [Inspectable("option_tormevia_team_name", "Inspector_Tooltip_option_tormevia_texture_page", 134,
            IsLocalised = false), Prefs(GameNamespaceRoot + "Product Information.team_name", int.MaxValue,
                "Team name", "ggs_team_name", ePrefType.label)]
        public string option_tormevia_team_name
        {
            get
            {
                // Shown as a label entry, yet the setter still writes straight to the resource
                // field.
                return (Resource as GMTormeViaOptions).option_tormevia_team_name;
            }
            set
            {
                (Resource as GMTormeViaOptions).option_tormevia_team_name = value;
            }
        }

        // Team (Group)
        [Inspectable("option_tormevia_team_id", "Inspector_Tooltip_option_tormevia_texture_page", 145,
            IsLocalised = false),Prefs(GameNamespaceRoot + "Product Information.team_id", int.MaxValue,
            "Team ID", "ggs_gxc_group", ePrefType.tormevia_sso_id_name_dropdown_list, new object[] { typeof(GameGroupsInformationManager) })]
        public string option_tormevia_team_id
        {
            get
            {
                // A dropdown entry whose argument is an object array holding
                // typeof(GameGroupsInformationManager). The chosen ID string is stored unchanged.
                return (Resource as GMTormeViaOptions).option_tormevia_team_id;
            }
            set
            {
                (Resource as GMTormeViaOptions).option_tormevia_team_id = value;
            }
        }

        // Group Tip
        [Inspectable("option_tormevia_team_tip", "Inspector_Tooltip_option_tormevia_team_tip", 156,
            IsLocalised = false),Prefs(GameNamespaceRoot + "Product Information.team_tip", int.MaxValue,
            "Team ID tip", "option_tormevia_team_tip", ePrefType.label)]
        public string option_tormevia_team_tip { get; set; }

        // Edit Url
        [Inspectable("option_tormevia_editUrl", "Inspector_Tooltip_option_tormevia_texture_page", 164,
            IsLocalised = false), Prefs(GameNamespaceRoot + "Product Information.editUrl", int.MaxValue,
                "Edit Url", "tormevia_view_on_web", ePrefType.url_button, new Object[] { "option_tormevia_editUrl" })]
        public string option_tormevia_editUrl
        {
            get
            {
                // The Prefs argument array names this same property as a string; keep that string
                // in step if the property is renamed.
                return (Resource as GMTormeViaOptions).option_tormevia_editUrl;
            }
            set
            {
                (Resource as GMTormeViaOptions).option_tormevia_editUrl = value;
            }
        }

        // InternalShareUrl
        [Inspectable("option_tormevia_internalShareUrl", "Inspector_Tooltip_option_tormevia_texture_page", 174,
            IsLocalised = false), Prefs(GameNamespaceRoot + "Product Information.internalShareUrl", int.MaxValue,
                "Internal Share Url", "ggs_internal_share_url", ePrefType.url_button, new Object[] { "option_tormevia_internalShareUrl" })]
        public string option_tormevia_internalShareUrl
        {
            get
            {
                // As with the edit URL, the Prefs argument repeats this property's name as a
                // string.
                return (Resource as GMTormeViaOptions).option_tormevia_internalShareUrl;
            }
            set
            {
                (Resource as GMTormeViaOptions).option_tormevia_internalShareUrl = value;
            }
        }

        // PublicShareUrl
        [Inspectable("option_tormevia_publicShareUrl", "Inspector_Tooltip_option_tormevia_texture_page", 184,
            IsLocalised = false), Prefs(GameNamespaceRoot + "Product Information.publicShareUrl", int.MaxValue,
                "Public Share Url", "ggs_public_share_url", ePrefType.url_button, new Object[] { "option_tormevia_publicShareUrl" })]
        public string option_tormevia_publicShareUrl
        {
            get
            {
                // The Prefs argument again repeats this property's name. The value is stored with
                // no URL validation.
                return (Resource as GMTormeViaOptions).option_tormevia_publicShareUrl;
            }
            set
            {
                (Resource as GMTormeViaOptions).option_tormevia_publicShareUrl = value;
            }
        }
        #endregion Product Info
        #endregion Game
        #region Mod
        #region Product Info

        /// <summary>
        /// Mod entries have no Inspectable attribute. Like its game twin, this auto-property only
        /// places an entry in the list and keeps any assigned value on the adapter.
        /// </summary>
        [Prefs(ModNamespaceRoot + "sso_update_data_from_gxc", int.MaxValue, "Game Name", "sso_update_data_from_gxc", ePrefType.tormevia_sso_update_user_data, new Object[] { })]
        public string mod_sso_update_data_from_gxc { get; set; }

        // Game Name
        [Prefs(ModNamespaceRoot + "Product Information.game_name", int.MaxValue,
                "Game Name", "ggs_mod_name", ePrefType.text_string)]
        public string option_tormevia_mod_game_name
        {
            get
            {
                // Same expand-on-write and expand-on-read handling as the game name, applied to
                // the mod field.
                return MacroExpansion.Expand((Resource as GMTormeViaOptions).option_tormevia_mod_game_name);
            }
            set
            {
                (Resource as GMTormeViaOptions).option_tormevia_mod_game_name = MacroExpansion.Expand(value.ToString());
            }
        }
        /// <summary>
        /// A label backed by an auto-property, separate from the game tip, so the two hold
        /// independent values on the adapter.
        /// </summary>
        [Prefs(ModNamespaceRoot + "Product Information.valid_characters_tip", int.MaxValue,
                "Game Name", "ggs_valid_characters_tip", ePrefType.label)]
        public string mod_valid_characters_tip { get; set; }

        // Game Version
        [Prefs(ModNamespaceRoot + "Product Information.version", int.MaxValue,
            "ggs_version", "", ePrefType.text_string, 3)]
        public BuildVersion option_tormevia_mod_version
        {
            get
            {
                // Mod versions are built with 3 here and in the Prefs attribute, unlike the 4 used
                // for the game.
                return new BuildVersion((Resource as GMTormeViaOptions).option_tormevia_mod_version, 3);
            }
            set
            {
                (Resource as GMTormeViaOptions).option_tormevia_mod_version = value.ToString();
            }
        }
        // Next Version
        [Prefs(ModNamespaceRoot + "Product Information.nextversion", int.MaxValue, 
            "ggs_version_new", "", ePrefType.text_string, 3)]
        public BuildVersion option_tormevia_mod_next_version
        {
            get
            {
                // Same round trip as option_tormevia_mod_version. Assigning null throws at
                // value.ToString().
                return new BuildVersion((Resource as GMTormeViaOptions).option_tormevia_mod_next_version, 3);
            }
            set
            {
                (Resource as GMTormeViaOptions).option_tormevia_mod_next_version = value.ToString();
            }
        }

        // GUID
        [Prefs(ModNamespaceRoot + "project_id", int.MaxValue, "GXC GUID", "ggs_gxc_mod_guid", ePrefType.tormevia_sso_id_name_dropdown_list, typeof(ModsInformationManager))]
        public string option_tormevia_mod_guid
        {
            get
            {
                // Unlike the game team_id entry, the mod dropdowns pass the manager type directly
                // rather than inside an object array. The GUID string itself is stored unchanged.
                return (Resource as GMTormeViaOptions).option_tormevia_mod_guid;
            }
            set
            {
                (Resource as GMTormeViaOptions).option_tormevia_mod_guid = value;
            }
        }


        /// <summary>
        /// Mirrors option_sso_login under the mod key root: it always returns an empty string, and
        /// its private setter ignores input.
        /// </summary>
        [Prefs(ModNamespaceRoot + "Product Information.podfile_lock", int.MaxValue,
            "Podfile.lock", "", ePrefType.tormevia_sso_login, new object[] { "ios" })]
        public string option_mod_sso_login
        {
            get
            {
                return "";
            }
            private set
            {

            }
        }


        // Team Name
        [Prefs(ModNamespaceRoot + "Product Information.team_name", int.MaxValue,
                "Team name", "ggs_team_name", ePrefType.label)]
        public string option_tormevia_mod_team_name
        {
            get
            {
                // A label entry, but the setter writes straight to the mod team name field on the
                // resource.
                return (Resource as GMTormeViaOptions).option_tormevia_mod_team_name;
            }
            set
            {
                (Resource as GMTormeViaOptions).option_tormevia_mod_team_name = value;
            }
        }

        // Team (Group)
        [Prefs(ModNamespaceRoot + "Product Information.team_id", int.MaxValue,
            "Team ID", "ggs_gxc_mod_group", ePrefType.tormevia_sso_id_name_dropdown_list, typeof(ModGroupsInformationManager))]
        public string option_tormevia_mod_team_id
        {
            get
            {
                // A dropdown entry given typeof(ModGroupsInformationManager). The selected ID
                // string is stored as it is.
                return (Resource as GMTormeViaOptions).option_tormevia_mod_team_id;
            }
            set
            {
                (Resource as GMTormeViaOptions).option_tormevia_mod_team_id = value;
            }
        }

        // Group Tip
        [Prefs(ModNamespaceRoot + "Product Information.team_tip", int.MaxValue,
            "Team ID tip", "option_tormevia_mod_team_tip", ePrefType.label)]
        public string option_tormevia_mod_team_tip { get; set; }

        // Edit Url
        [Prefs(ModNamespaceRoot + "Product Information.editUrl", int.MaxValue,
                "Edit Url", "tormevia_view_on_web_mod", ePrefType.url_button, new Object[] { "option_tormevia_mod_editUrl" })]
        public string option_tormevia_mod_editUrl
        {
            get
            {
                // The Prefs argument names this property as a string, and its button key differs
                // from the game's by the _mod suffix.
                return (Resource as GMTormeViaOptions).option_tormevia_mod_editUrl;
            }
            set
            {
                (Resource as GMTormeViaOptions).option_tormevia_mod_editUrl = value;
            }
        }

        // InternalShareUrl
        [Prefs(ModNamespaceRoot + "Product Information.internalShareUrl", int.MaxValue,
                "Internal Share Url", "ggs_internal_share_url", ePrefType.url_button, new Object[] { "option_tormevia_mod_internalShareUrl" })]
        public string option_tormevia_mod_internalShareUrl
        {
            get
            {
                // The Prefs argument repeats this property's name; keep the two in step on rename.
                return (Resource as GMTormeViaOptions).option_tormevia_mod_internalShareUrl;
            }
            set
            {
                (Resource as GMTormeViaOptions).option_tormevia_mod_internalShareUrl = value;
            }
        }

        // PublicShareUrl
        [Prefs(ModNamespaceRoot + "Product Information.publicShareUrl", int.MaxValue,
                "Public Share Url", "ggs_public_share_url", ePrefType.url_button, new Object[] { "option_tormevia_mod_publicShareUrl" })]
        public string option_tormevia_mod_publicShareUrl
        {
            get
            {
                // Last of the mod URL entries. The Prefs argument repeats the property name as a
                // string.
                return (Resource as GMTormeViaOptions).option_tormevia_mod_publicShareUrl;
            }
            set
            {
                (Resource as GMTormeViaOptions).option_tormevia_mod_publicShareUrl = value;
            }
        }
        #endregion Product Info
        #endregion Mod
        
        public GMTormeViaOptionsAdapter(ResourceBase _res) : base(_res) {

            // Both accessors wrap the same options object, so game and mod edits land on one
            // resource. If the resource is not a GMTormeViaOptions the cast yields null and each
            // accessor member fails on first use rather than here.
            this.GameOptions = new GXGameOptionAccessor(_res as GMTormeViaOptions);
            this.ModOptions = new GXModOptionAccessor(_res as GMTormeViaOptions);
        }
    }

    /// <summary>
    /// Base adapter for options resources. It declares no option properties of its own and turns
    /// whatever Prefs-tagged properties the concrete adapter declares into Preference entries.
    /// </summary>
    public class GMOptionsAdapter : IDEResourceAdapter
    {
        public override string iconPath
        {
            // A fixed toolbar icon path, the same for every options resource.
            get { return "IDE_Toolbar/icon_IDE_gamesettings.png"; }
        }

        /// <summary>
        /// Returns a one-element list holding the adapter paired with its preferences. The pair is
        /// stored in a SortedDictionary keyed by Resource.name before the values are copied out;
        /// with a single Add the sorting has no visible effect. A null Resource.name makes Add
        /// throw ArgumentNullException.
        /// </summary>
        public List<KeyValuePair<object, List<Preference>>> GetGameOptions()
        {
            SortedDictionary<string, KeyValuePair<object, List<Preference>>> _gameOptions = new SortedDictionary<string, KeyValuePair<object, List<Preference>>>();
            
            // The adapter used is whatever Resource.adapter returns. That object becomes the key
            // of the returned pair and is also the one GetPreferenceList reflects over, not
            // necessarily this instance.
            GMOptionsAdapter adaptor = Resource.adapter<GMOptionsAdapter>();
            List<Preference> PreferenceList = GetPreferenceList();
            _gameOptions.Add(Resource.name, new KeyValuePair<object, List<Preference>>(adaptor, PreferenceList));
  
            return _gameOptions.Values.ToList();
        }

        /// <summary>
        /// Builds one Preference per Prefs-tagged property, in the order reflection returns them.
        /// Each Preference holds the value read during this call, so later changes to the resource
        /// do not show in the returned list.
        /// </summary>
        public List<Preference> GetPreferenceList()
        {
            var preferenceList = new List<Preference>();
            var adaptor = Resource.adapter<GMOptionsAdapter>();
            // DeclaredOnly limits this to properties declared on the runtime type of the adapter,
            // so for GMTormeViaOptionsAdapter the base class's iconPath is skipped. Order follows
            // GetProperties, which is not guaranteed to match declaration order.
            foreach (var prop in adaptor.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                // The value is read before the attribute check, so every declared property's
                // getter runs, including those without Prefs such as GameOptions and ModOptions.
                // An exception thrown inside a getter comes out wrapped in
                // TargetInvocationException.
                object currentPropValue = prop.GetMethod.Invoke(adaptor, null);
                Prefs pref = null;
                // Properties without a Prefs attribute leave pref null and add nothing to the
                // list.
                if (prop.IsDefined(typeof(Prefs)))
                {
                    pref = prop.GetCustomAttribute<Prefs>();
                }

                if (pref != null)
                {
                    // Copies the property's type and its get and set accessors onto the attribute
                    // object, which is then passed to the Preference together with the current
                    // value.
                    pref.ReturnType = prop.PropertyType;
                    pref.GetMethod = prop.GetMethod;
                    pref.SetMethod = prop.SetMethod;
                    // The key comes from pref.full_name, the second argument is always an empty
                    // string, and the zone is always ePrefZone.IDE.
                    preferenceList.Add(new Preference(pref.full_name, "", currentPropValue, ePrefZone.IDE, pref));
                }
            }

            return preferenceList;
        }

        /// <summary>
        /// Only passes the resource to the base adapter; the option properties and accessors live
        /// on derived classes.
        /// </summary>
        public GMOptionsAdapter(ResourceBase _res) : base(_res)
        {
        }
    }
#endregion
}
