/*
 * Exposes the Xbox Series XS platform settings to the inspector and the preferences system. Each
 * property reads from and writes to the GMXboxSeriesXSOptions_Model reached through the inherited
 * m_pObject, and every setter drops the write when that model's locked flag is set. The attributes
 * on each property pair an inspector entry with a dotted preference key, whose segments group the
 * settings into General, Images, Graphics and Languages sections. Every accessor goes straight
 * through objectModel, so the model must already be in place before any property is read or
 * written.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Inspector;

namespace SolbeTec.MVCFormat;

/// <summary>
/// Registers the controller itself with the inspector under the name GMXboxSeriesXSOptions, with
/// IsLocalised set to false as on every property entry below.
/// </summary>
[Inspectable( "GMXboxSeriesXSOptions", null, 1167, IsLocalised = false )]
public class GMXboxSeriesXSOptions_Controller : GMOptionsBase_Controller {
    /// <summary>
    /// Typed access to the shared m_pObject. The as cast yields null rather than throwing when
    /// m_pObject is not this model type, so every property accessor below would then fail with a
    /// NullReferenceException on first use instead of at construction.
    /// </summary>
    private GMXboxSeriesXSOptions_Model objectModel => m_pObject as GMXboxSeriesXSOptions_Model;
    /// <summary>
    /// Overrides the base member that names the model type; keep it in step with the cast in
    /// objectModel, or the two will disagree about which model this controller serves.
    /// </summary>
    internal override Type ModelType        => typeof( GMXboxSeriesXSOptions_Model );
    /// <summary>
    /// Same as-cast pattern applied to the model's view: it gives null, with no exception here,
    /// when the view is not the Xbox Series XS view, so callers must check before using it.
    /// </summary>
    public GMXboxSeriesXSOptions_View view => m_pObject.view as GMXboxSeriesXSOptions_View;

    /// <summary>
    /// Reports the base controller type, while parent below returns this same instance, so code
    /// that walks to a parent gets this object typed as the base class rather than a separate
    /// object.
    /// </summary>
    public Type                    parentType => typeof( GMOptionsBase_Controller );
    public GMOptionsBase_Controller parent     => this;

    /// <summary>
    /// Each property pairs an Inspectable entry with a Prefs entry whose first argument is the
    /// dotted preference key. This key sits under General.Product Information, as do the thirteen
    /// properties that follow it.
    /// </summary>
    [Inspectable( "option_xboxseriesxs_display_name", "Inspector_Tooltip_option_xboxseriesxs_display_name", 1196, IsLocalised = false ), Prefs( "game.Xbox Series XS.General.Product Information.display_name", int.MaxValue, "Display Name", "ggs_displayname", ePrefType.text_string )]
    public string option_xboxseriesxs_display_name
    {
        // Reads ignore the lock and go straight to the model, so a locked model still reports its
        // current values through every getter.
        get => objectModel.option_xboxseriesxs_display_name;
        set
        {
            // When the model is locked the assignment is dropped silently, with no exception and
            // no result, so a caller cannot tell from the setter alone whether a write took
            // effect. Every setter in this class follows this same rule.
            if ( !objectModel.locked )
                objectModel.option_xboxseriesxs_display_name = value;
        }
    }
    [Inspectable( "option_xboxseriesxs_description", "Inspector_Tooltip_option_xboxseriesxs_description", 1207, IsLocalised = false ), Prefs( "game.Xbox Series XS.General.Product Information.description", int.MaxValue, "Description", "ggs_description", ePrefType.text_string )]
    public string option_xboxseriesxs_description
    {
        get => objectModel.option_xboxseriesxs_description;
        set
        {
            if ( !objectModel.locked )
                objectModel.option_xboxseriesxs_description = value;
        }
    }
    [Inspectable( "option_xboxseriesxs_publisher", "Inspector_Tooltip_option_xboxseriesxs_publisher", 1218, IsLocalised = false ), Prefs( "game.Xbox Series XS.General.Product Information.publisher", int.MaxValue, "Publisher", "ggs_publisher", ePrefType.text_string )]
    public string option_xboxseriesxs_publisher
    {
        get => objectModel.option_xboxseriesxs_publisher;
        set
        {
            if ( !objectModel.locked )
                objectModel.option_xboxseriesxs_publisher = value;
        }
    }
    [Inspectable( "option_xboxseriesxs_publisher_display_name", "Inspector_Tooltip_option_xboxseriesxs_publisher_display_name", 1229, IsLocalised = false ), Prefs( "game.Xbox Series XS.General.Product Information.publisher_display_name", int.MaxValue, "Publisher Display Name", "ggs_publisher_display_name", ePrefType.text_string )]
    public string option_xboxseriesxs_publisher_display_name
    {
        get => objectModel.option_xboxseriesxs_publisher_display_name;
        set
        {
            if ( !objectModel.locked )
                objectModel.option_xboxseriesxs_publisher_display_name = value;
        }
    }
    /// <summary>
    /// Unlike its string neighbours this property is a BuildVersion, yet its Prefs entry is still
    /// typed text_string and carries an extra trailing argument of 4 not present on the other text
    /// entries.
    /// </summary>
    [Inspectable( "option_xboxseriesxs_version", "Inspector_Tooltip_option_xboxseriesxs_version", 1240, IsLocalised = false ), Prefs( "game.Xbox Series XS.General.Product Information.version", int.MaxValue, "Version", "ggs_version", ePrefType.text_string, 4 )]
    public BuildVersion option_xboxseriesxs_version
    {
        // The BuildVersion is handed over as the model holds it; no parsing or formatting happens
        // in this controller.
        get => objectModel.option_xboxseriesxs_version;
        set
        {
            if ( !objectModel.locked )
                objectModel.option_xboxseriesxs_version = value;
        }
    }
    [Inspectable( "option_xboxseriesxs_product_id", "Inspector_Tooltip_option_xboxseriesxs_product_id", 1251, IsLocalised = false ), Prefs( "game.Xbox Series XS.General.Product Information.product_id", int.MaxValue, "Product Id", "ggs_product_id", ePrefType.text_string )]
    public string option_xboxseriesxs_product_id
    {
        get => objectModel.option_xboxseriesxs_product_id;
        set
        {
            if ( !objectModel.locked )
                objectModel.option_xboxseriesxs_product_id = value;
        }
    }
    [Inspectable( "option_xboxseriesxs_title_id", "Inspector_Tooltip_option_xboxseriesxs_title_id", 1262, IsLocalised = false ), Prefs( "game.Xbox Series XS.General.Product Information.title_id", int.MaxValue, "Title Id", "ggs_title_id", ePrefType.text_string )]
    public string option_xboxseriesxs_title_id
    {
        get => objectModel.option_xboxseriesxs_title_id;
        set
        {
            if ( !objectModel.locked )
                objectModel.option_xboxseriesxs_title_id = value;
        }
    }
    [Inspectable( "option_xboxseriesxs_service_config_id", "Inspector_Tooltip_option_xboxseriesxs_service_config_id", 1273, IsLocalised = false ), Prefs( "game.Xbox Series XS.General.Product Information.service_config_id", int.MaxValue, "Service Configuration Id", "ggs_service_configuration_id", ePrefType.text_string )]
    public string option_xboxseriesxs_service_config_id
    {
        get => objectModel.option_xboxseriesxs_service_config_id;
        set
        {
            if ( !objectModel.locked )
                objectModel.option_xboxseriesxs_service_config_id = value;
        }
    }
    /// <summary>
    /// Named program_id while its Prefs label reads Package Name and its label key names a package
    /// name; the preference key keeps the program_id segment, so any lookup by key must use that
    /// name.
    /// </summary>
    [Inspectable( "option_xboxseriesxs_program_id", "Inspector_Tooltip_option_xboxseriesxs_program_id", 1284, IsLocalised = false ), Prefs( "game.Xbox Series XS.General.Product Information.program_id", int.MaxValue, "Package Name", "ggs_xboxseriesxs_package_name", ePrefType.text_string )]
    public string option_xboxseriesxs_program_id
    {
        get => objectModel.option_xboxseriesxs_program_id;
        set
        {
            if ( !objectModel.locked )
                objectModel.option_xboxseriesxs_program_id = value;
        }
    }
    [Inspectable( "option_xboxseriesxs_store_id", "Inspector_Tooltip_option_xboxseriesxs_store_id", 1295, IsLocalised = false ), Prefs( "game.Xbox Series XS.General.Product Information.store_id", int.MaxValue, "Store ID", "ggs_xboxseriesxs_store_id", ePrefType.text_string )]
    public string option_xboxseriesxs_store_id
    {
        get => objectModel.option_xboxseriesxs_store_id;
        set
        {
            if ( !objectModel.locked )
                objectModel.option_xboxseriesxs_store_id = value;
        }
    }
    [Inspectable( "option_xboxseriesxs_msaappid", "Inspector_Tooltip_option_xboxseriesxs_msaappid", 1306, IsLocalised = false ), Prefs( "game.Xbox Series XS.General.Product Information.msaappid", int.MaxValue, "MSA App ID", "ggs_xboxseriesxs_msaappid", ePrefType.text_string )]
    public string option_xboxseriesxs_msaappid
    {
        get => objectModel.option_xboxseriesxs_msaappid;
        set
        {
            if ( !objectModel.locked )
                objectModel.option_xboxseriesxs_msaappid = value;
        }
    }
    /// <summary>
    /// This entry and the EKBID entry below are labelled development only in their Prefs text, but
    /// the controller treats them like any other string and applies no extra restriction.
    /// </summary>
    [Inspectable( "option_xboxseriesxs_content_id", "Inspector_Tooltip_option_xboxseriesxs_content_id", 1317, IsLocalised = false ), Prefs( "game.Xbox Series XS.General.Product Information.content_id", int.MaxValue, "Content ID (Development only)", "ggs_xboxseriesxs_content_id", ePrefType.text_string )]
    public string option_xboxseriesxs_content_id
    {
        get => objectModel.option_xboxseriesxs_content_id;
        set
        {
            if ( !objectModel.locked )
                objectModel.option_xboxseriesxs_content_id = value;
        }
    }
    [Inspectable( "option_xboxseriesxs_ekbid", "Inspector_Tooltip_option_xboxseriesxs_ekbid", 1328, IsLocalised = false ), Prefs( "game.Xbox Series XS.General.Product Information.ekbid", int.MaxValue, "EKBID (Development only)", "ggs_xboxseriesxs_ekbid", ePrefType.text_string )]
    public string option_xboxseriesxs_ekbid
    {
        get => objectModel.option_xboxseriesxs_ekbid;
        set
        {
            if ( !objectModel.locked )
                objectModel.option_xboxseriesxs_ekbid = value;
        }
    }
    [Inspectable( "option_xboxseriesxs_playfab_party_id", "Inspector_Tooltip_option_xboxseriesxs_playfab_party_id", 1339, IsLocalised = false ), Prefs( "game.Xbox Series XS.General.Product Information.playfab_party_id", int.MaxValue, "PlayFab Party Id", "ggs_playfab_party_id", ePrefType.text_string )]
    public string option_xboxseriesxs_playfab_party_id
    {
        get => objectModel.option_xboxseriesxs_playfab_party_id;
        set
        {
            if ( !objectModel.locked )
                objectModel.option_xboxseriesxs_playfab_party_id = value;
        }
    }
    /// <summary>
    /// This key sits directly under General with no subsection, unlike the Product Information and
    /// Requirements entries around it.
    /// </summary>
    [Inspectable( "option_xboxseriesxs_simplified_user_model", "Inspector_Tooltip_option_xboxseriesxs_simplified_user_model", 1350, IsLocalised = false ), Prefs( "game.Xbox Series XS.General.simplified_user_model", int.MaxValue, "Simplified User Model", "ggs_simplified_user_model", ePrefType.boolean )]
    public bool option_xboxseriesxs_simplified_user_model
    {
        get => objectModel.option_xboxseriesxs_simplified_user_model;
        set
        {
            if ( !objectModel.locked )
                objectModel.option_xboxseriesxs_simplified_user_model = value;
        }
    }
    /// <summary>
    /// Start of the Requirements subsection: three boolean flags and one integer slot count follow
    /// under the same key path.
    /// </summary>
    [Inspectable( "option_xboxseriesxs_require_xbox_live", "Inspector_Tooltip_option_xboxseriesxs_require_xbox_live", 1361, IsLocalised = false ), Prefs( "game.Xbox Series XS.General.Requirements.require_xbox_live", int.MaxValue, "Require Xbox Live", "ggs_require_xbox_live", ePrefType.boolean )]
    public bool option_xboxseriesxs_require_xbox_live
    {
        get => objectModel.option_xboxseriesxs_require_xbox_live;
        set
        {
            if ( !objectModel.locked )
                objectModel.option_xboxseriesxs_require_xbox_live = value;
        }
    }
    /// <summary>
    /// The preference key spells require_gamechat while the property says require_game_chat; the
    /// slot count below does the same, so match the key text exactly when looking these up.
    /// </summary>
    [Inspectable( "option_xboxseriesxs_require_game_chat", "Inspector_Tooltip_option_xboxseriesxs_require_game_chat", 1372, IsLocalised = false ), Prefs( "game.Xbox Series XS.General.Requirements.require_gamechat", int.MaxValue, "Require Game Chat", "ggs_require_game_chat", ePrefType.boolean )]
    public bool option_xboxseriesxs_require_game_chat
    {
        get => objectModel.option_xboxseriesxs_require_game_chat;
        set
        {
            if ( !objectModel.locked )
                objectModel.option_xboxseriesxs_require_game_chat = value;
        }
    }
    /// <summary>
    /// A plain int with no range check here: any value, including zero or a negative number,
    /// reaches the model when it is unlocked.
    /// </summary>
    [Inspectable( "option_xboxseriesxs_game_chat_slots", "Inspector_Tooltip_option_xboxseriesxs_game_chat_slots", 1383, IsLocalised = false ), Prefs( "game.Xbox Series XS.General.Requirements.gamechat_slots", int.MaxValue, "Max GameChat Slots", "ggs_game_chat_slots", ePrefType.text_int )]
    public int option_xboxseriesxs_game_chat_slots
    {
        get => objectModel.option_xboxseriesxs_game_chat_slots;
        set
        {
            if ( !objectModel.locked )
                objectModel.option_xboxseriesxs_game_chat_slots = value;
        }
    }
    [Inspectable( "option_xboxseriesxs_require_audio_recording", "Inspector_Tooltip_option_xboxseriesxs_require_audio_recording", 1394, IsLocalised = false ), Prefs( "game.Xbox Series XS.General.Requirements.require_audio_recording", int.MaxValue, "Require Audio Recording", "ggs_require_audio_recording", ePrefType.boolean )]
    public bool option_xboxseriesxs_require_audio_recording
    {
        get => objectModel.option_xboxseriesxs_require_audio_recording;
        set
        {
            if ( !objectModel.locked )
                objectModel.option_xboxseriesxs_require_audio_recording = value;
        }
    }
    /// <summary>
    /// Stored as an int although its Prefs type is Enum with two option keys; the tooltip is passed
    /// as a tooltip:-prefixed argument, and both the option and label keys reuse xboxone names
    /// rather than series ones.
    /// </summary>
    [Inspectable( "option_xboxseriesxs_stats_system", "Inspector_Tooltip_option_xboxseriesxs_stats_system", 1405, IsLocalised = false ), Prefs( "game.Xbox Series XS.General.Config Files.stats_system", int.MaxValue, "", "ggs_xboxone_stats_system", ePrefType.Enum, "ggs_xboxone_stats_2017", "ggs_xboxone_stats_2013", "tooltip:ggs_xboxone_stats_system_tooltip" )]
    public int option_xboxseriesxs_stats_system
    {
        get => objectModel.option_xboxseriesxs_stats_system;
        set
        {
            if ( !objectModel.locked )
                objectModel.option_xboxseriesxs_stats_system = value;
        }
    }
    /// <summary>
    /// Filename entries in Config Files list a default file name, a label key and a *.man pattern
    /// after the type; the network manifest below uses the same argument layout.
    /// </summary>
    [Inspectable( "option_xboxseriesxs_service_config_manifest", "Inspector_Tooltip_option_xboxseriesxs_service_config_manifest", 1416, IsLocalised = false ), Prefs( "game.Xbox Series XS.General.Config Files.service_config_manifest", int.MaxValue, "Service Config Manifest", "ggs_service_config_manifest", ePrefType.text_filename, "service_config.man", "ggs_service_config_manifest", "*.man" )]
    public string option_xboxseriesxs_service_config_manifest
    {
        // The getter returns the stored string as is; no file existence or extension check is made
        // here despite the *.man pattern in the attribute.
        get => objectModel.option_xboxseriesxs_service_config_manifest;
        set
        {
            if ( !objectModel.locked )
                objectModel.option_xboxseriesxs_service_config_manifest = value;
        }
    }
    [Inspectable( "option_xboxseriesxs_network_config_manifest", "Inspector_Tooltip_option_xboxseriesxs_network_config_manifest", 1427, IsLocalised = false ), Prefs( "game.Xbox Series XS.General.Config Files.network_config_manifest", int.MaxValue, "Network Config Manifest", "ggs_network_config_manifest", ePrefType.text_filename, "network_config.man", "ggs_network_config_manifest", "*.man" )]
    public string option_xboxseriesxs_network_config_manifest
    {
        get => objectModel.option_xboxseriesxs_network_config_manifest;
        set
        {
            if ( !objectModel.locked )
                objectModel.option_xboxseriesxs_network_config_manifest = value;
        }
    }
    /// <summary>
    /// Images section: filename entries here carry two numbers ahead of the default file name, and
    /// the logo entries below add further arguments after it.
    /// </summary>
    [Inspectable( "option_xboxseriesxs_splash_screen", "Inspector_Tooltip_option_xboxseriesxs_splash_screen", 1438, IsLocalised = false ), Prefs( "game.Xbox Series XS.Images.Splash Screen.splash_screen", int.MaxValue, "Splash Screen", "ggs_splash_screen", ePrefType.text_filename, 1920, 1080, "SplashScreen.png" )]
    public string option_xboxseriesxs_splash_screen
    {
        get => objectModel.option_xboxseriesxs_splash_screen;
        set
        {
            if ( !objectModel.locked )
                objectModel.option_xboxseriesxs_splash_screen = value;
        }
    }
    /// <summary>
    /// Typed as Colour and marked ePrefType.colour, unlike the string file names around it; the
    /// logo background colour below follows the same pattern.
    /// </summary>
    [Inspectable( "option_xboxseriesxs_splash_screen_colour", "Inspector_Tooltip_option_xboxseriesxs_splash_screen_colour", 1449, IsLocalised = false ), Prefs( "game.Xbox Series XS.Images.Splash Screen.splash_screen_colour", int.MaxValue, "Splash Screen Colour", "ggs_splash_background_colour", ePrefType.colour )]
    public Colour option_xboxseriesxs_splash_screen_colour
    {
        get => objectModel.option_xboxseriesxs_splash_screen_colour;
        set
        {
            if ( !objectModel.locked )
                objectModel.option_xboxseriesxs_splash_screen_colour = value;
        }
    }
    /// <summary>
    /// The defaults are relative paths written with an escaped backslash, so the stored default
    /// text is logos\StoreLogo.png with a single separator; the small, medium and large logos
    /// follow the same form.
    /// </summary>
    [Inspectable( "option_xboxseriesxs_logo_store", "Inspector_Tooltip_option_xboxseriesxs_logo_store", 1460, IsLocalised = false ), Prefs( "game.Xbox Series XS.Images.Logos.store", int.MaxValue, "Store Logo", "ggs_store_logo", ePrefType.text_filename, 100, 100, "logos\\StoreLogo.png", "", false, "icon" )]
    public string option_xboxseriesxs_logo_store
    {
        get => objectModel.option_xboxseriesxs_logo_store;
        set
        {
            if ( !objectModel.locked )
                objectModel.option_xboxseriesxs_logo_store = value;
        }
    }
    [Inspectable( "option_xboxseriesxs_logo_small", "Inspector_Tooltip_option_xboxseriesxs_logo_small", 1471, IsLocalised = false ), Prefs( "game.Xbox Series XS.Images.Logos.small", int.MaxValue, "Small Logo", "ggs_small_logo", ePrefType.text_filename, 44, 44, "logos\\SmallLogo.png", "", false, "icon" )]
    public string option_xboxseriesxs_logo_small
    {
        get => objectModel.option_xboxseriesxs_logo_small;
        set
        {
            if ( !objectModel.locked )
                objectModel.option_xboxseriesxs_logo_small = value;
        }
    }
    [Inspectable( "option_xboxseriesxs_logo_medium", "Inspector_Tooltip_option_xboxseriesxs_logo_medium", 1482, IsLocalised = false ), Prefs( "game.Xbox Series XS.Images.Logos.medium", int.MaxValue, "Medium Logo", "ggs_medium_logo", ePrefType.text_filename, 150, 150, "logos\\Logo.png", "", false, "icon" )]
    public string option_xboxseriesxs_logo_medium
    {
        get => objectModel.option_xboxseriesxs_logo_medium;
        set
        {
            if ( !objectModel.locked )
                objectModel.option_xboxseriesxs_logo_medium = value;
        }
    }
    [Inspectable( "option_xboxseriesxs_logo_large", "Inspector_Tooltip_option_xboxseriesxs_logo_large", 1493, IsLocalised = false ), Prefs( "game.Xbox Series XS.Images.Logos.large", int.MaxValue, "Large Logo", "ggs_large_logo", ePrefType.text_filename, 480, 480, "logos\\LargeLogo.png", "", false, "icon" )]
    public string option_xboxseriesxs_logo_large
    {
        get => objectModel.option_xboxseriesxs_logo_large;
        set
        {
            if ( !objectModel.locked )
                objectModel.option_xboxseriesxs_logo_large = value;
        }
    }
    [Inspectable( "option_xboxseriesxs_logo_background_colour", "Inspector_Tooltip_option_xboxseriesxs_logo_background_colour", 1504, IsLocalised = false ), Prefs( "game.Xbox Series XS.Images.Logos.logo_background_colour", int.MaxValue, "Logo Background Colour", "ggs_logo_background_colour", ePrefType.colour )]
    public Colour option_xboxseriesxs_logo_background_colour
    {
        get => objectModel.option_xboxseriesxs_logo_background_colour;
        set
        {
            if ( !objectModel.locked )
                objectModel.option_xboxseriesxs_logo_background_colour = value;
        }
    }
    /// <summary>
    /// Enum preference with two options, stored as an int like stats_system and scale rather than
    /// as the option text.
    /// </summary>
    [Inspectable( "option_xboxseriesxs_foreground_text", "Inspector_Tooltip_option_xboxseriesxs_foreground_text", 1515, IsLocalised = false ), Prefs( "game.Xbox Series XS.Images.Logos.foreground_text", int.MaxValue, "Foreground Text Colour", "ggs_logo_foreground_colour", ePrefType.Enum, "ggs_light", "ggs_dark" )]
    public int option_xboxseriesxs_foreground_text
    {
        get => objectModel.option_xboxseriesxs_foreground_text;
        set
        {
            if ( !objectModel.locked )
                objectModel.option_xboxseriesxs_foreground_text = value;
        }
    }
    [Inspectable( "option_xboxseriesxs_interpolate_pixels", "Inspector_Tooltip_option_xboxseriesxs_interpolate_pixels", 1526, IsLocalised = false ), Prefs( "game.Xbox Series XS.Graphics.Options.interpolate_pixels", int.MaxValue, "Interpolate colour between pixels", "ggs_interpolate_pixels", ePrefType.boolean )]
    public bool option_xboxseriesxs_interpolate_pixels
    {
        get => objectModel.option_xboxseriesxs_interpolate_pixels;
        set
        {
            if ( !objectModel.locked )
                objectModel.option_xboxseriesxs_interpolate_pixels = value;
        }
    }
    /// <summary>
    /// Scaling choice between the keep-aspect-ratio and full-scale options, held as an int with no
    /// bounds check in this controller.
    /// </summary>
    [Inspectable( "option_xboxseriesxs_scale", "Inspector_Tooltip_option_xboxseriesxs_scale", 1537, IsLocalised = false ), Prefs( "game.Xbox Series XS.Graphics.Options.scale", int.MaxValue, "Scaling", "ggs_scaling", ePrefType.Enum, "ggs_graphics_scale_keepaspectratio", "ggs_graphics_scale_fullscale" )]
    public int option_xboxseriesxs_scale
    {
        get => objectModel.option_xboxseriesxs_scale;
        set
        {
            if ( !objectModel.locked )
                objectModel.option_xboxseriesxs_scale = value;
        }
    }
    /// <summary>
    /// The only Enum preference here stored as a string. Its option list mixes an xboxone entry
    /// with sizes from 256x256 to 16384x16384, and nothing in this controller limits the value to
    /// that list.
    /// </summary>
    [Inspectable( "option_xboxseriesxs_texture_page", "Inspector_Tooltip_option_xboxseriesxs_texture_page", 1548, IsLocalised = false ), Prefs( "game.Xbox Series XS.Graphics.Options.texture_page", int.MaxValue, "Texture Page Size", "ggs_texturepage_size", ePrefType.Enum, "xboxone", "256x256", "512x512", "1024x1024", "2048x2048", "4096x4096", "8192x8192", "16384x16384" )]
    public string option_xboxseriesxs_texture_page
    {
        get => objectModel.option_xboxseriesxs_texture_page;
        set
        {
            if ( !objectModel.locked )
                objectModel.option_xboxseriesxs_texture_page = value;
        }
    }
    /// <summary>
    /// Both 4k flags use xboxone label keys even though their preference keys sit under the Xbox
    /// Series XS Graphics Options path.
    /// </summary>
    [Inspectable( "option_xboxseriesxs_support_4k_one_x", "Inspector_Tooltip_option_xboxseriesxs_support_4k_one_x", 1559, IsLocalised = false ), Prefs( "game.Xbox Series XS.Graphics.Options.support_4k_one_x", int.MaxValue, "Support 4k on Xbox One X", "ggs_xboxone_support_4k_one_x", ePrefType.boolean )]
    public bool option_xboxseriesxs_support_4k_one_x
    {
        get => objectModel.option_xboxseriesxs_support_4k_one_x;
        set
        {
            if ( !objectModel.locked )
                objectModel.option_xboxseriesxs_support_4k_one_x = value;
        }
    }
    [Inspectable( "option_xboxseriesxs_support_4k_one_s", "Inspector_Tooltip_option_xboxseriesxs_support_4k_one_s", 1570, IsLocalised = false ), Prefs( "game.Xbox Series XS.Graphics.Options.support_4k_one_s", int.MaxValue, "Support 4k on Xbox One S", "ggs_xboxone_support_4k_one_s", ePrefType.boolean )]
    public bool option_xboxseriesxs_support_4k_one_s
    {
        get => objectModel.option_xboxseriesxs_support_4k_one_s;
        set
        {
            if ( !objectModel.locked )
                objectModel.option_xboxseriesxs_support_4k_one_s = value;
        }
    }
    /// <summary>
    /// Typed text_path rather than text_filename, and its key has no subsection, ending straight
    /// after Languages in .xml.
    /// </summary>
    [Inspectable( "option_xboxseriesxs_languages", "Inspector_Tooltip_option_xboxseriesxs_languages", 1581, IsLocalised = false ), Prefs( "game.Xbox Series XS.Languages.xml", int.MaxValue, "Languages XML", "ggs_languages_xml", ePrefType.text_path )]
    public string option_xboxseriesxs_languages
    {
        get => objectModel.option_xboxseriesxs_languages;
        set
        {
            if ( !objectModel.locked )
                objectModel.option_xboxseriesxs_languages = value;
        }
    }

    /// <summary>
    /// The model is handed to the base constructor and no field here keeps it, so objectModel and
    /// view work only because they read it back from the inherited m_pObject.
    /// </summary>
    public GMXboxSeriesXSOptions_Controller( GMXboxSeriesXSOptions_Model _model ) : base( _model ) { }

    /// <summary>
    /// Hides the base Clone with new, so only calls made through this type get the typed result;
    /// calls through a base-typed reference still get the base return type, and the cast throws
    /// InvalidCastException if the base returns any other type.
    /// </summary>
    public new GMXboxSeriesXSOptions_Controller Clone() => (GMXboxSeriesXSOptions_Controller)base.Clone();
}
