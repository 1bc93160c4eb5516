using System;
using System.Linq;
using System.Xml.Serialization;

namespace SolbeTec.Core.Utils.Preferences
{
    // Flag used for searching the preference tree
    [Flags]
    public enum PrefSearchOptions
    {
        /// <summary>
        /// Bit flags, so classes and individual can be combined as 3 to search both.
        /// </summary>
        classes     = 1,
        individual  = 2,
        Wildcard    = classes | individual,    // both, as a "*" search over every preference wants
    };

    /// <summary>
    /// Settings screens pick the editor gadget for a field from this value, so entries are stored
    /// by their implicit number.
    /// </summary>
    public enum ePrefType
    {
        /// <summary>
        /// Values count up from zero in declaration order, so inserting or reordering entries
        /// renumbers everything after them; append new types just before user_start.
        /// </summary>
        boolean,
        slider,
        box,
        text_multiline,
        text_int,
        text_float,
        text_string,
        text_path,
        text_filename,
        text_email,
        text_ip,
        text_password,
        text_id,
        text_hex,
        text_date,
        colour,
        font,
        children,
        Enum,
        button,
        url_button,
        image_path,
        multi_image,
        /// <summary>
        /// The same value also serves flag groups, so handlers must cope with both uses.
        /// </summary>
        radio_group,        // overloaded as flag_group, also
        combobox_int,
        combobox_string,
        combobox_string_array,
        combobox_font,
        windowsuapcertificate,
        mac_provisioning,

        html5index,
        html5loading,
        html5advertising,

        runtime_selection,
        runtime_feed_manager,

        redefine_keys,

        ps4_param_sfo,          // PS4 specific
        ps4_trophy_edit,
        ps4_share_param,
        ps4_voice_recognition,
        ps4_np_titledat,

        ps5_param_json,          // PS5 specific
        ps5_trophy_edit,
        ps5_share_param,
        ps5_voice_recognition,

        texture_page_gadget,

        last_changed_label,
        guid_gadget,
        guid_gadget_editable,
        spine_licence_gadget,
        audio_device_gadget,
        default_build_target_gadget,
        runtimer_gadget,
        extension_checkbox,
        dpi_override,
        text_path_with_check,
        weblink,
        label,
        text_filtered,
        steam_id,
        addon_extension,
        amazon_options_sync,
        switch_authoring_editor,
        switch_patch_maker,
        switch2_authoring_editor,
        switch2_patch_maker,
        amazon_preferences_sync,
        android_build_tools_version,
        eventlabel_format_gadget,
        manual_language_gadget,
        text_file_copy,
        xbox_service_config,
        multilayer_icon_generator_android,
        podfile,
        podfile_lock,
        text_multiline_loc,
        text_multiline_standalone,
        tormevia_sso_login,
        tormevia_sso_update_user_data,
        tormevia_sso_id_name_dropdown_list,
        tormevia_sso_groupName,
        opera_env_radio_group,
        reddit_env_radio_group,
        textMateTheme,
        font2,
        theme_editor_gadget,
        boolean_hotkey_chords,
        ui_anchor,
        helptag_link,

        proxy_settings,
        beta_channel,
        tab_min_max,
        hidden,
        kPT_SourceControlGitToolOptions,

        // User preferences passed in: the number is
        // the offset from the start of this enum to
        // this value + arbitrary user value, so be sure
        // not to conflict any values in this enum!
        user_start                      = 1000,

    };

    /// <summary>
    /// Spaced by ten so extra zones can be slotted between existing ones without renumbering.
    /// </summary>
    public enum ePrefZone
    {
        eDefaults   = 0,
        eOrg        = 10,
        eMachine    = 20,
        eCurrent    = 30,
        eCloud      = 40,
        eLocal      = 50,
        /// <summary>
        /// A project's options shown on the settings pages; they are kept in the option resources,
        /// not in a preferences file.
        /// </summary>
        IDE         = 60,
        /// <summary>Set at run time only (runtime feeds); never saved.</summary>
        Dynamic     = 70,
    };
}
