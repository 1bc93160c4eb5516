/*
 * Presents the Xbox Series X|S options of a GMXboxSeriesXSOptions resource as typed properties,
 * tagged for the inspector and the preferences layer. Every property reads and writes straight
 * through to the member of the same name on the wrapped Resource, which it casts with as on each
 * access. The adapter keeps no copy of its own, so every change lands on the resource at once.
 * Most values pass through unchanged, but the display name goes through macro expansion on both
 * read and write, the version is wrapped in a BuildVersion and the logo background colour in a
 * Colour. The constructor rewrites the display name through these same properties, so Resource
 * must be usable as soon as the base constructor returns.
 */
using System;

using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Inspector;
using SolbeTec.Resources;

namespace SolbeTec.Resources
{
    /// <summary>
    /// Each accessor casts Resource with as, so if Resource is not a GMXboxSeriesXSOptions the cast
    /// gives null and the member access throws NullReferenceException; an adapter must only wrap
    /// that resource type. The Inspectable keys and Prefs paths are separate string literals, so
    /// renaming a property leaves them untouched and they must be changed on their own if needed.
    /// </summary>
    public class GMXboxSeriesXSOptionsAdapter : GMOptionsAdapter
    {
		// Product Information

        [Inspectable("option_xboxseriesxs_display_name", "Inspector_Tooltip_option_xboxseriesxs_display_name", IsLocalised=false)]
        [Prefs(@"game.Xbox Series XS.General.Product Information.display_name", Int32.MaxValue, "Display Name", @"ggs_displayname", ePrefType.text_string)]
        public string option_xboxseriesxs_display_name
        {
            // Expansion runs on every read, so callers always see the expanded form, even if the
            // resource holds unexpanded text.
            get { return MacroExpansion.Expand((Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_display_name); }
            // The incoming text is expanded before it is stored, so the resource ends up holding
            // expanded text. Calling ToString on a string gives back the same text, but a null
            // value throws NullReferenceException before anything is stored.
            set { (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_display_name = MacroExpansion.Expand(value.ToString()); }
        }

        [Inspectable("option_xboxseriesxs_description", "Inspector_Tooltip_option_xboxseriesxs_description", IsLocalised=false)]
        [Prefs(@"game.Xbox Series XS.General.Product Information.description", Int32.MaxValue, "Description", @"ggs_description", ePrefType.text_string)]
        public string option_xboxseriesxs_description
        {
            // Unlike the display name, the description and the other product-information strings
            // are stored and returned exactly as given, with no macro expansion or trimming, and a
            // null value passes straight through.
            get { return (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_description; }
            set { (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_description = value; }
        }

        [Inspectable("option_xboxseriesxs_publisher", "Inspector_Tooltip_option_xboxseriesxs_publisher", IsLocalised=false)]
        [Prefs(@"game.Xbox Series XS.General.Product Information.publisher", Int32.MaxValue, "Publisher", @"ggs_publisher", ePrefType.text_string)]
        public string option_xboxseriesxs_publisher
        {
            // Plain pass-through with no format check, so an empty publisher is kept as empty.
            get { return (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_publisher; }
            set { (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_publisher = value; }
        }

        [Inspectable("option_xboxseriesxs_publisher_display_name", "Inspector_Tooltip_option_xboxseriesxs_publisher_display_name", IsLocalised=false)]
        [Prefs(@"game.Xbox Series XS.General.Product Information.publisher_display_name", Int32.MaxValue, "Publisher Display Name", @"ggs_publisher_display_name", ePrefType.text_string)]
        public string option_xboxseriesxs_publisher_display_name
        {
            // This is a separate member from option_xboxseriesxs_display_name, and this adapter
            // does not expand macros in it, so macro text here reaches the resource as written.
            get { return (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_publisher_display_name; }
            set { (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_publisher_display_name = value; }
        }

        [Inspectable("option_xboxseriesxs_version", "Inspector_Tooltip_option_xboxseriesxs_version", IsLocalised=false)]
        [Prefs(@"game.Xbox Series XS.General.Product Information.version", Int32.MaxValue, "Version", @"ggs_version", ePrefType.text_string, 4)]
        public BuildVersion option_xboxseriesxs_version
        {
            // A new BuildVersion is built from the stored string on every read, with 4 passed to
            // it, matching the trailing 4 in the Prefs attribute. The resource keeps only the
            // string, so changing the returned object has no effect until it is assigned back
            // through the setter.
            get { return new BuildVersion((Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_version, 4); }
            // Only the text from ToString is kept, so any state of the BuildVersion that ToString
            // does not write out is lost on store.
            set { (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_version = value.ToString(); }
        }

        [Inspectable("option_xboxseriesxs_product_id", "Inspector_Tooltip_option_xboxseriesxs_product_id", IsLocalised=false)]
        [Prefs(@"game.Xbox Series XS.General.Product Information.product_id", Int32.MaxValue, "Product Id", @"ggs_product_id", ePrefType.text_string)]
        public string option_xboxseriesxs_product_id
        {
            // Stored as given; this adapter checks neither the format nor whether it agrees with
            // the title or store ids.
            get { return (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_product_id; }
            set { (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_product_id = value; }
        }

        [Inspectable("option_xboxseriesxs_title_id", "Inspector_Tooltip_option_xboxseriesxs_title_id", IsLocalised=false)]
        [Prefs(@"game.Xbox Series XS.General.Product Information.title_id", Int32.MaxValue, "Title Id", @"ggs_title_id", ePrefType.text_string)]
        public string option_xboxseriesxs_title_id
        {
            // Stored unchanged; nothing here ties it to the service configuration id below.
            get { return (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_title_id; }
            set { (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_title_id = value; }
        }

        [Inspectable("option_xboxseriesxs_service_config_id", "Inspector_Tooltip_option_xboxseriesxs_service_config_id", IsLocalised=false)]
        [Prefs(@"game.Xbox Series XS.General.Product Information.service_config_id", Int32.MaxValue, "Service Configuration Id", @"ggs_service_configuration_id", ePrefType.text_string)]
        public string option_xboxseriesxs_service_config_id
        {
            // The Prefs path and the resource member say service_config_id, while the label key
            // says service_configuration_id; the spellings differ, so search for both when tracing
            // this option.
            get { return (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_service_config_id; }
            set { (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_service_config_id = value; }
        }

        [Inspectable("option_xboxseriesxs_program_id", "Inspector_Tooltip_option_xboxseriesxs_program_id", IsLocalised=false)]
        [Prefs(@"game.Xbox Series XS.General.Product Information.program_id", Int32.MaxValue, "Package Name", @"ggs_xboxseriesxs_package_name", ePrefType.text_string)]
        public string option_xboxseriesxs_program_id
        {
            // The Prefs label shows this as "Package Name" with key ggs_xboxseriesxs_package_name,
            // while the Prefs path and the resource member keep the name program_id.
            get { return (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_program_id; }
            set { (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_program_id = value; }
        }

        [Inspectable("option_xboxseriesxs_store_id", "Inspector_Tooltip_option_xboxseriesxs_store_id", IsLocalised=false)]
        [Prefs(@"game.Xbox Series XS.General.Product Information.store_id", Int32.MaxValue, "Store ID", @"ggs_xboxseriesxs_store_id", ePrefType.text_string)]
        public string option_xboxseriesxs_store_id
        {
            // Pass-through string, with no format check in this adapter.
            get { return (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_store_id; }
            set { (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_store_id = value; }
        }

        [Inspectable("option_xboxseriesxs_msaappid", "Inspector_Tooltip_option_xboxseriesxs_msaappid", IsLocalised=false)]
        [Prefs(@"game.Xbox Series XS.General.Product Information.msaappid", Int32.MaxValue, "MSA App ID", @"ggs_xboxseriesxs_msaappid", ePrefType.text_string)]
        public string option_xboxseriesxs_msaappid
        {
            // Pass-through string; an empty or null id is stored as given.
            get { return (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_msaappid; }
            set { (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_msaappid = value; }
        }

        [Inspectable("option_xboxseriesxs_content_id", "Inspector_Tooltip_option_xboxseriesxs_content_id", IsLocalised=false)]
        [Prefs(@"game.Xbox Series XS.General.Product Information.content_id", Int32.MaxValue, "Content ID (Development only)", @"ggs_xboxseriesxs_content_id", ePrefType.text_string)]
        public string option_xboxseriesxs_content_id
        {
            // The label marks this as development only, but the adapter stores it in every case;
            // nothing here clears it or skips it depending on the build.
            get { return (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_content_id; }
            set { (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_content_id = value; }
        }

        [Inspectable("option_xboxseriesxs_ekbid", "Inspector_Tooltip_option_xboxseriesxs_ekbid", IsLocalised=false)]
        [Prefs(@"game.Xbox Series XS.General.Product Information.ekbid", Int32.MaxValue, "EKBID (Development only)", @"ggs_xboxseriesxs_ekbid", ePrefType.text_string)]
        public string option_xboxseriesxs_ekbid
        {
            // Same as the content id above: marked development only in the label, yet stored
            // unconditionally by this adapter.
            get { return (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_ekbid; }
            set { (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_ekbid = value; }
        }

        [Inspectable("option_xboxseriesxs_playfab_party_id", "Inspector_Tooltip_option_xboxseriesxs_playfab_party_id", IsLocalised=false)]
        [Prefs(@"game.Xbox Series XS.General.Product Information.playfab_party_id", Int32.MaxValue, "PlayFab Party Id", @"ggs_playfab_party_id", ePrefType.text_string)]
        public string option_xboxseriesxs_playfab_party_id
        {
            // Pass-through string, whose Prefs path is still grouped under Product Information.
            get { return (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_playfab_party_id; }
            set { (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_playfab_party_id = value; }
        }

        // General

        [Inspectable("option_xboxseriesxs_simplified_user_model", "Inspector_Tooltip_option_xboxseriesxs_simplified_user_model", IsLocalised = false)]
        [Prefs(@"game.Xbox Series XS.General.simplified_user_model", Int32.MaxValue, "Simplified User Model", @"ggs_simplified_user_model", ePrefType.boolean)]
        public bool option_xboxseriesxs_simplified_user_model
        {
            // Its Prefs path sits directly under General rather than under a named subgroup like
            // the settings around it.
            get { return (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_simplified_user_model; }
            set { (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_simplified_user_model = value; }
        }

        // Requirements

        [Inspectable("option_xboxseriesxs_require_xbox_live", "Inspector_Tooltip_option_xboxseriesxs_require_xbox_live", IsLocalised=false)]
        [Prefs(@"game.Xbox Series XS.General.Requirements.require_xbox_live", Int32.MaxValue, "Require Xbox Live", @"ggs_require_xbox_live", ePrefType.boolean)]
        public bool option_xboxseriesxs_require_xbox_live
        {
            // Booleans are stored as given, and this adapter enforces no link between requiring
            // Xbox Live and requiring game chat.
            get { return (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_require_xbox_live; }
            set { (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_require_xbox_live = value; }
        }

        [Inspectable("option_xboxseriesxs_require_game_chat", "Inspector_Tooltip_option_xboxseriesxs_require_game_chat", IsLocalised=false)]
        [Prefs(@"game.Xbox Series XS.General.Requirements.require_gamechat", Int32.MaxValue, "Require Game Chat", @"ggs_require_game_chat", ePrefType.boolean)]
        public bool option_xboxseriesxs_require_game_chat
        {
            // The Prefs path spells require_gamechat, while the property and the resource member
            // spell require_game_chat. These are independent strings, so renaming one does not
            // change the other.
            get { return (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_require_game_chat; }
            set { (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_require_game_chat = value; }
        }

        [Inspectable("option_xboxseriesxs_game_chat_slots", "Inspector_Tooltip_option_xboxseriesxs_game_chat_slots", IsLocalised = false)]
        [Prefs(@"game.Xbox Series XS.General.Requirements.gamechat_slots", Int32.MaxValue, "Max GameChat Slots", @"ggs_game_chat_slots", ePrefType.text_int)]
        public int option_xboxseriesxs_game_chat_slots
        {
            // The value is stored unchanged: zero, negative or very large slot counts are not
            // rejected here, and nothing ties this count to the require_game_chat flag.
            get { return (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_game_chat_slots; }
            set { (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_game_chat_slots = value; }
        }

        [Inspectable("option_xboxseriesxs_require_audio_recording", "Inspector_Tooltip_option_xboxseriesxs_require_audio_recording", IsLocalised = false)]
        [Prefs(@"game.Xbox Series XS.General.Requirements.require_audio_recording", Int32.MaxValue, "Require Audio Recording", @"ggs_require_audio_recording", ePrefType.boolean)]
        public bool option_xboxseriesxs_require_audio_recording
        {
            // Pass-through boolean with no dependency on the game chat settings enforced here.
            get { return (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_require_audio_recording; }
            set { (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_require_audio_recording = value; }
        }


        // Config Files

        [Inspectable("option_xboxseriesxs_stats_system", "Inspector_Tooltip_option_xboxseriesxs_stats_system", IsLocalised=false)]
        [Prefs(@"game.Xbox Series XS.General.Config Files.stats_system", Int32.MaxValue, "", @"ggs_xboxone_stats_system", ePrefType.Enum, @"ggs_xboxone_stats_2017", @"ggs_xboxone_stats_2013", @"tooltip:ggs_xboxone_stats_system_tooltip")]
        public int option_xboxseriesxs_stats_system
        {
            // An Enum preference with two choice keys and a tooltip: entry, and an empty label
            // string. The int is stored as is, with no range check against the number of listed
            // choices.
            get { return (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_stats_system; }
            set { (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_stats_system = value; }
        }

        [Inspectable("option_xboxseriesxs_service_config_manifest", "Inspector_Tooltip_option_xboxseriesxs_service_config_manifest", IsLocalised=false)]
        [Prefs(@"game.Xbox Series XS.General.Config Files.service_config_manifest", Int32.MaxValue, "Service Config Manifest", @"ggs_service_config_manifest", ePrefType.text_file_copy, @"service_config.man", @"ggs_service_config_manifest", @"*.man")]
        public string option_xboxseriesxs_service_config_manifest
        {
            // A text_file_copy preference whose attribute carries a default file name and a *.man
            // filter. The adapter stores the string as given and checks neither the extension nor
            // whether the file exists.
            get { return (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_service_config_manifest; }
            set { (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_service_config_manifest = value; }
        }

        [Inspectable("option_xboxseriesxs_network_config_manifest", "Inspector_Tooltip_option_xboxseriesxs_network_config_manifest", IsLocalised=false)]
        [Prefs(@"game.Xbox Series XS.General.Config Files.network_config_manifest", Int32.MaxValue, "Network Config Manifest", @"ggs_network_config_manifest", ePrefType.text_file_copy, @"network_config.man", @"ggs_network_config_manifest", @"*.man")]
        public string option_xboxseriesxs_network_config_manifest
        {
            // Handled the same way as the service manifest: the attribute carries the default name
            // and the filter, and the adapter only passes the path string through.
            get { return (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_network_config_manifest; }
            set { (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_network_config_manifest = value; }
        }

		// Images

        // Splash Screen

        [Inspectable("option_xboxseriesxs_splash_screen", "Inspector_Tooltip_option_xboxseriesxs_splash_screen", IsLocalised=false)]
        [Prefs(@"game.Xbox Series XS.Images.Splash Screen.splash_screen", Int32.MaxValue, "Splash Screen", @"ggs_splash_screen", ePrefType.image_path, 1920, 1080, "SplashScreen.png", "", -1)]
        public string option_xboxseriesxs_splash_screen {
            // The path string is stored unchanged; the extra numbers and the default file name in
            // the attribute are not applied or checked by this property.
            get { return (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_splash_screen; }
            set { (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_splash_screen = value; }
        }

        // Logos

        [Inspectable("option_xboxseriesxs_logo_store", "Inspector_Tooltip_option_xboxseriesxs_logo_store", IsLocalised=false)]
        [Prefs(@"game.Xbox Series XS.Images.Logos.store", Int32.MaxValue, "Store Logo", @"ggs_store_logo", ePrefType.image_path, 100, 100, "logos\\StoreLogo.png", "", -1, @"icon")]
        public string option_xboxseriesxs_logo_store
        {
            // The defaults use non-verbatim strings, so "logos\\StoreLogo.png" holds a single
            // backslash between folder and file. The same holds for the other logo defaults below.
            get { return (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_logo_store; }
            set { (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_logo_store = value; }
        }

        [Inspectable("option_xboxseriesxs_logo_small", "Inspector_Tooltip_option_xboxseriesxs_logo_small", IsLocalised=false)]
        [Prefs(@"game.Xbox Series XS.Images.Logos.small", Int32.MaxValue, "Small Logo", @"ggs_small_logo", ePrefType.image_path, 44, 44, "logos\\SmallLogo.png", "", -1, @"icon")]
        public string option_xboxseriesxs_logo_small
        {
            // Pass-through path; this adapter does not check the image's size or format.
            get { return (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_logo_small; }
            set { (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_logo_small = value; }
        }

        [Inspectable("option_xboxseriesxs_logo_medium", "Inspector_Tooltip_option_xboxseriesxs_logo_medium", IsLocalised=false)]
        [Prefs(@"game.Xbox Series XS.Images.Logos.medium", Int32.MaxValue, "Mediumn Logo", @"ggs_medium_logo", ePrefType.image_path, 150, 150, "logos\\Logo.png", "", -1, @"icon")]
        public string option_xboxseriesxs_logo_medium
        {
            // Pass-through path; the shown label text comes from the Prefs attribute, not from the
            // property name.
            get { return (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_logo_medium; }
            set { (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_logo_medium = value; }
        }

        [Inspectable("option_xboxseriesxs_logo_large", "Inspector_Tooltip_option_xboxseriesxs_logo_large", IsLocalised=false)]
        [Prefs(@"game.Xbox Series XS.Images.Logos.large", Int32.MaxValue, "Large Logo", @"ggs_large_logo", ePrefType.image_path, 480, 480, "logos\\LargeLogo.png", "", -1, @"icon")]
        public string option_xboxseriesxs_logo_large
        {
            // Pass-through path, tagged with the same trailing "icon" argument as the other logos.
            get { return (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_logo_large; }
            set { (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_logo_large = value; }
        }

        [Inspectable("option_xboxseriesxs_logo_background_colour", "Inspector_Tooltip_option_xboxseriesxs_logo_background_colour", IsLocalised=false)]
        [Prefs(@"game.Xbox Series XS.Images.Logos.logo_background_colour", Int32.MaxValue, "Logo Background Colour", @"ggs_gdk_images_background_colour", ePrefType.colour)]
        public Colour option_xboxseriesxs_logo_background_colour
        {
            // A new Colour is built from the stored value on every read, so changing the returned
            // object does not reach the resource unless it is assigned back.
            get { return new Colour((Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_logo_background_colour); }
            // Only Value is written to the resource, so whatever the Colour holds beyond Value is
            // not stored.
            set { (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_logo_background_colour = value.Value; }
        }

        [Inspectable("option_xboxseriesxs_foreground_text", "Inspector_Tooltip_option_xboxseriesxs_foreground_text", IsLocalised=false)]
        [Prefs(@"game.Xbox Series XS.Images.Logos.foreground_text", Int32.MaxValue, "Foreground Text Colour", @"ggs_logo_foreground_colour", ePrefType.Enum, @"ggs_light", @"ggs_dark")]
        public int option_xboxseriesxs_foreground_text
        {
            // An Enum preference with two choice keys; the int is stored without checking that it
            // falls within those choices.
            get { return (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_foreground_text; }
            set { (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_foreground_text = value; }
        }


        // Graphics

        // Options

        [Inspectable("option_xboxseriesxs_interpolate_pixels", "Inspector_Tooltip_option_xboxseriesxs_interpolate_pixels", IsLocalised=false)]
        [Prefs(@"game.Xbox Series XS.Graphics.Options.interpolate_pixels", Int32.MaxValue, "Interpolate colour between pixels", @"ggs_interpolate_pixels", ePrefType.boolean)]
        public bool option_xboxseriesxs_interpolate_pixels
        {
            // Pass-through boolean under the Graphics Options group of the Prefs path.
            get { return (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_interpolate_pixels; }
            set { (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_interpolate_pixels = value; }
        }

        [Inspectable("option_xboxseriesxs_scale", "Inspector_Tooltip_option_xboxseriesxs_scale", IsLocalised=false)]
        [Prefs("game.Xbox Series XS.Graphics.Options.scale", Int32.MaxValue, "Scaling", "ggs_scaling", ePrefType.Enum, @"ggs_graphics_scale_keepaspectratio", @"ggs_graphics_scale_fullscale")]
        public int option_xboxseriesxs_scale
        {
            // Unlike most attributes here, this Prefs path and label key are ordinary strings
            // rather than verbatim ones; they hold no backslashes, so the text is the same either
            // way. The int is not range-checked against the two choices.
            get { return (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_scale; }
            set { (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_scale = value; }
        }

        [Inspectable("option_xboxseriesxs_texture_page", "Inspector_Tooltip_option_xboxseriesxs_texture_page", IsLocalised = false)]
        [Prefs("game.Xbox Series XS.Graphics.Options.texture_page", Int32.MaxValue, "Texture Page Size", "ggs_texturepage_size", ePrefType.texture_page_gadget, "xboxseriesxs", "256x256", "512x512", "1024x1024", "2048x2048", "4096x4096", "8192x8192", "16384x16384")]
        public string option_xboxseriesxs_texture_page
        {
            // Stored as given; the adapter does not check the string against the sizes listed in
            // the texture_page_gadget attribute.
            get { return (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_texture_page; }
            set { (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_texture_page = value; }
        }

        [Inspectable("option_xboxseriesxs_support_4k_one_x", "Inspector_Tooltip_option_xboxseriesxs_support_4k_one_x", IsLocalised = false)]
        [Prefs(@"game.Xbox Series XS.Graphics.Options.support_4k_one_x", Int32.MaxValue, "Support 4k on Xbox One X", @"ggs_xboxone_support_4k_one_x", ePrefType.boolean)]
        public bool option_xboxseriesxs_support_4k_one_x
        {
            // Each 4k flag has its own member on the resource, and setting one never changes the
            // others.
            get { return (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_support_4k_one_x; }
            set { (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_support_4k_one_x = value; }
        }

        [Inspectable("option_xboxseriesxs_support_4k_one_s", "Inspector_Tooltip_option_xboxseriesxs_support_4k_one_s", IsLocalised = false)]
        [Prefs(@"game.Xbox Series XS.Graphics.Options.support_4k_one_s", Int32.MaxValue, "Support 4k on Xbox One S", @"ggs_xboxone_support_4k_one_s", ePrefType.boolean)]
        public bool option_xboxseriesxs_support_4k_one_s
        {
            // Independent boolean, with no link to the One X flag above.
            get { return (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_support_4k_one_s; }
            set { (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_support_4k_one_s = value; }
        }

        [Inspectable("option_xboxseriesxs_support_4k_sx", "Inspector_Tooltip_option_xboxseriesxs_support_4k_sx", IsLocalised = false)]
        [Prefs(@"game.Xbox Series XS.Graphics.Options.support_4k_sx", Int32.MaxValue, "Support 4k on Xbox One X", @"ggs_xboxone_support_4k_sx", ePrefType.boolean)]
        public bool option_xboxseriesxs_support_4k_sx
        {
            // Its own boolean member; its label text is separate from that of the One X property.
            get { return (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_support_4k_sx; }
            set { (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_support_4k_sx = value; }
        }

        [Inspectable("option_xboxseriesxs_support_4k_ss", "Inspector_Tooltip_option_xboxseriesxs_support_4k_ss", IsLocalised = false)]
        [Prefs(@"game.Xbox Series XS.Graphics.Options.support_4k_ss", Int32.MaxValue, "Support 4k on Xbox One S", @"ggs_xboxone_support_4k_ss", ePrefType.boolean)]
        public bool option_xboxseriesxs_support_4k_ss
        {
            // Its own boolean member; its label text is separate from that of the One S property.
            get { return (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_support_4k_ss; }
            set { (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_support_4k_ss = value; }
        }

        [Inspectable("option_xboxseriesxs_advancedmemorymodel_one_x", "Inspector_Tooltip_option_xboxseriesxs_advancedmemorymodel_one_x", IsLocalised = false)]
        [Prefs(@"game.Xbox Series XS.General.advancedmemorymodel_one_x", Int32.MaxValue, "Use Advanced Memory Model on Xbox One X", @"ggs_xboxseriesxs_advancedmemorymodel_one_x", ePrefType.boolean)]
        public bool option_xboxseriesxs_advancedmemorymodel_one_x
        {
            // Although declared among the graphics options, its Prefs path places it under
            // General. The path, not its place in this source, decides its group.
            get { return (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_advancedmemorymodel_one_x; }
            set { (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_advancedmemorymodel_one_x = value; }
        }

        [Inspectable("option_xboxseriesxs_advancedmemorymodel_sx", "Inspector_Tooltip_option_xboxseriesxs_advancedmemorymodel_sx", IsLocalised = false)]
        [Prefs(@"game.Xbox Series XS.General.advancedmemorymodel_sx", Int32.MaxValue, "Use Advanced Memory Model on Xbox Series X", @"ggs_xboxseriesxs_advancedmemorymodel_sx", ePrefType.boolean)]
        public bool option_xboxseriesxs_advancedmemorymodel_sx
        {
            // Independent boolean for the Series X; nothing here keeps it in step with the One X
            // or Series S flags.
            get { return (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_advancedmemorymodel_sx; }
            set { (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_advancedmemorymodel_sx = value; }
        }

        [Inspectable("option_xboxseriesxs_advancedmemorymodel_ss", "Inspector_Tooltip_option_xboxseriesxs_advancedmemorymodel_ss", IsLocalised = false)]
        [Prefs(@"game.Xbox Series XS.General.advancedmemorymodel_ss", Int32.MaxValue, "Use Advanced Memory Model on Xbox Series S", @"ggs_xboxseriesxs_advancedmemorymodel_ss", ePrefType.boolean)]
        public bool option_xboxseriesxs_advancedmemorymodel_ss
        {
            // Independent boolean for the Series S, stored directly on the resource.
            get { return (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_advancedmemorymodel_ss; }
            set { (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_advancedmemorymodel_ss = value; }
        }

        // Languages

        [Inspectable("option_xboxseriesxs_languages", "Inspector_Tooltip_option_xboxseriesxs_languages", IsLocalised=false)]
        [Prefs("game.Xbox Series XS.Languages.xml", Int32.MaxValue, "Languages XML", "ggs_languages_xml", ePrefType.text_filename)]
        public string option_xboxseriesxs_languages
        {
            // A text_filename preference; the path is stored unchanged and the adapter does not
            // read or check the file.
            get { return (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_languages; }
            set { (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_languages = value; }
        }

        // Storage

        [Inspectable("option_xboxseriesxs_pls_mode", "Inspector_Tooltip_option_xboxseriesxs_pls_mode", IsLocalised = false)]
        [Prefs(@"game.Xbox Series XS.Storage.pls_mode", Int32.MaxValue, "", @"ggs_xboxseriesxs_pls_mode", ePrefType.Enum, @"ggs_xboxseriesxs_pls_mode_disable", @"ggs_xboxseriesxs_pls_mode_fixed", @"ggs_xboxseriesxs_pls_mode_dynamic", @"tooltip:ggs_xboxseriesxs_pls_mode_tooltip")]
        public int option_xboxseriesxs_pls_mode
        {
            // An Enum preference with three choice keys, a tooltip: entry and an empty label. The
            // int is stored without a range check.
            get { return (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_pls_mode; }
            set { (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_pls_mode = value; }
        }

        [Inspectable("option_xboxseriesxs_pls_size", "Inspector_Tooltip_option_xboxseriesxs_pls_size", IsLocalised = false)]
        [Prefs(@"game.Xbox Series XS.Storage.pls_size", Int32.MaxValue, "", @"ggs_xboxseriesxs_pls_size", ePrefType.text_int)]
        public int option_xboxseriesxs_pls_size
        {
            // Stored unchanged as text_int; zero or negative sizes are not rejected, and nothing
            // here ties the size to the chosen pls_mode.
            get { return (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_pls_size; }
            set { (Resource as GMXboxSeriesXSOptions).option_xboxseriesxs_pls_size = value; }
        }

        
        /// <summary>
        /// The base constructor runs first with _res. The display name is then read through the
        /// getter, which expands it, and assigned back through the setter, which expands that text
        /// a second time. So every time an adapter is built, the stored display name is replaced by
        /// its expanded form on the resource itself.
        /// </summary>
        public GMXboxSeriesXSOptionsAdapter(ResourceBase _res) : base(_res)
        {
            option_xboxseriesxs_display_name = MacroExpansion.Expand(option_xboxseriesxs_display_name);
        }
    }
}
