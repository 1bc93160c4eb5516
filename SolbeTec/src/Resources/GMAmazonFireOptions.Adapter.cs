/*
 * Exposes the settings stored on a GMAmazonFireOptions resource as typed, attribute-tagged
 * properties, all reading and writing through the Resource held by the GMOptionsAdapter base after
 * casting it with `as`. The adapter keeps no state of its own, so every get reflects the
 * resource's current value and every set takes effect on the resource at once. Most properties
 * pass values through unchanged; only display name, version and background colour convert them:
 * display name runs through MacroExpansion.Expand on both get and set, version moves between a
 * stored string and a BuildVersion, and colour is wrapped in a Colour. The constructor runs one
 * get-then-set cycle on display name so the stored text is already expanded once the adapter
 * exists.
 */
using System;

using SolbeTec.Core.Utils;
using SolbeTec.Inspector;
using SolbeTec.Core.Utils.Preferences;

namespace SolbeTec.Resources
{
    /// <summary>
    /// Every property below casts Resource with `as GMAmazonFireOptions`, so an adapter built over
    /// any other resource type yields null from the cast and each access throws
    /// NullReferenceException; callers must pass a GMAmazonFireOptions to the constructor.
    /// </summary>
    [DeprecatedOption]
    public class GMAmazonFireOptionsAdapter : GMOptionsAdapter
    {
        #region Properties
        /// <summary>
        /// The Inspectable strings repeat the property name, with an "Inspector_Tooltip_" prefix
        /// for the second, and the same holds for every property here, so renaming a property
        /// leaves these strings unchanged unless they are edited by hand. This Prefs entry passes 1
        /// as its second argument where nearly every other entry passes int.MaxValue (2147483647).
        /// </summary>
        [Inspectable("option_amazonfire_display_name", "Inspector_Tooltip_option_amazonfire_display_name", 16, IsLocalised = false)]
        [Prefs("game.Amazon Fire.General.Product Information.display_name", 1, "Display Name", "ggs_displayname", ePrefType.text_string, new object[] { })]
        public string option_amazonfire_display_name
        {
            // Expansion happens on every read, so even if the stored text still holds macros (for
            // example if it was written to the resource directly, bypassing this setter) callers
            // of this getter only ever see the expanded form.
            get { return MacroExpansion.Expand((Resource as GMAmazonFireOptions).option_amazonfire_display_name); }
            // value is already a string, so ToString returns the same text, but a null value makes
            // that call throw before anything is stored. The text is expanded before it is
            // written, so the resource holds the expanded form and the getter's second Expand runs
            // over it again.
            set { (Resource as GMAmazonFireOptions).option_amazonfire_display_name = MacroExpansion.Expand(value.ToString()); }
        }

        /// <summary>
        /// The getter builds a new BuildVersion from the stored string on every read, so changing
        /// the returned object does not alter the resource; only assigning back through the setter
        /// stores it again, as value.ToString(). The Prefs entry carries a single extra argument,
        /// 3, and the getter passes 4 to BuildVersion, both used as they stand.
        /// </summary>
        [Inspectable("option_amazonfire_version", "Inspector_Tooltip_option_amazonfire_version", 27, IsLocalised = false)]
        [Prefs("game.Amazon Fire.General.Product Information.version", 2147483647, "Version", "ggs_version", ePrefType.text_string, new object[] { 3 })]
        public BuildVersion option_amazonfire_version
        { get { return new BuildVersion((Resource as GMAmazonFireOptions).option_amazonfire_version, 4); } set { (Resource as GMAmazonFireOptions).option_amazonfire_version = value.ToString(); } }

        /// <summary>
        /// This is a bool property whose Prefs entry uses ePrefType.label with empty label and key
        /// strings, unlike the text or boolean types used by the other entries; the value passes
        /// straight through to the resource.
        /// </summary>
        [Inspectable("option_amazonfire_tools_from_version", "Inspector_Tooltip_option_amazonfire_tools_from_version", 38, IsLocalised = false)]
        [Prefs("game.Amazon Fire.General.Build Settings.build_tools_from_version", 2147483647, "", "", ePrefType.label, new object[] { })]
        public bool option_amazonfire_tools_from_version
        { get { return (Resource as GMAmazonFireOptions).option_amazonfire_tools_from_version; } set { (Resource as GMAmazonFireOptions).option_amazonfire_tools_from_version = value; } }

        /// <summary>
        /// Plain pass-through with no macro expansion, unlike display name, so whatever text is
        /// assigned is stored and returned verbatim.
        /// </summary>
        [Inspectable("option_amazonfire_build_tools", "Inspector_Tooltip_option_amazonfire_build_tools", 49, IsLocalised = false)]
        [Prefs("game.Amazon Fire.General.Build Settings.build_tools", 2147483647, "Build Tools", "ggs_build_tools", ePrefType.text_string, new object[] { })]
        public string option_amazonfire_build_tools
        { get { return (Resource as GMAmazonFireOptions).option_amazonfire_build_tools; } set { (Resource as GMAmazonFireOptions).option_amazonfire_build_tools = value; } }

        /// <summary>
        /// Same verbatim string pass-through as build tools, under the same Build Settings key
        /// path.
        /// </summary>
        [Inspectable("option_amazonfire_support_lib", "Inspector_Tooltip_option_amazonfire_support_lib", 60, IsLocalised = false)]
        [Prefs("game.Amazon Fire.General.Build Settings.support_lib", 2147483647, "Support Lib", "ggs_support_lib", ePrefType.text_string, new object[] { })]
        public string option_amazonfire_support_lib
        { get { return (Resource as GMAmazonFireOptions).option_amazonfire_support_lib; } set { (Resource as GMAmazonFireOptions).option_amazonfire_support_lib = value; } }

        /// <summary>
        /// The SDK level is kept as text; nothing in this adapter parses it or checks it against
        /// the minimum or compile SDK values, so any string, including an empty one, is accepted
        /// here.
        /// </summary>
        [Inspectable("option_amazonfire_target_sdk", "Inspector_Tooltip_option_amazonfire_target_sdk", 71, IsLocalised = false)]
        [Prefs("game.Amazon Fire.General.Build Settings.target_sdk", 2147483647, "Target SDK", "ggs_target_sdk", ePrefType.text_string, new object[] { })]
        public string option_amazonfire_target_sdk
        { get { return (Resource as GMAmazonFireOptions).option_amazonfire_target_sdk; } set { (Resource as GMAmazonFireOptions).option_amazonfire_target_sdk = value; } }

        /// <summary>
        /// Stored as text like target SDK; no ordering between minimum and target is enforced at
        /// this layer.
        /// </summary>
        [Inspectable("option_amazonfire_minimum_sdk", "Inspector_Tooltip_option_amazonfire_minimum_sdk", 82, IsLocalised = false)]
        [Prefs("game.Amazon Fire.General.Build Settings.minimum_sdk", 2147483647, "Minimum SDK", "ggs_minimum_sdk", ePrefType.text_string, new object[] { })]
        public string option_amazonfire_minimum_sdk
        { get { return (Resource as GMAmazonFireOptions).option_amazonfire_minimum_sdk; } set { (Resource as GMAmazonFireOptions).option_amazonfire_minimum_sdk = value; } }

        /// <summary>
        /// Third of the three SDK strings under Build Settings, passed through verbatim like the
        /// other two.
        /// </summary>
        [Inspectable("option_amazonfire_compile_sdk", "Inspector_Tooltip_option_amazonfire_compile_sdk", 93, IsLocalised = false)]
        [Prefs("game.Amazon Fire.General.Build Settings.compile_sdk", 2147483647, "Compile SDK", "ggs_compile_sdk", ePrefType.text_string, new object[] { })]
        public string option_amazonfire_compile_sdk
        { get { return (Resource as GMAmazonFireOptions).option_amazonfire_compile_sdk; } set { (Resource as GMAmazonFireOptions).option_amazonfire_compile_sdk = value; } }

        /// <summary>
        /// The Prefs arguments name rules ("InvalidCharString" followed by its character list,
        /// "NoStartingNumbers", "NoStartOrEndPeriods"), but the setter itself stores the assigned
        /// string without checking any of them.
        /// </summary>
        [Inspectable("option_amazonfire_package_domain", "Inspector_Tooltip_option_amazonfire_package_domain", 104, IsLocalised = false)]
        [Prefs("game.Amazon Fire.General.Product Information.domain", 2147483647, "Package Domain", "ggs_package_domain", ePrefType.text_string, new object[] { "InvalidCharString", "\\:*?\"<>|@#!£$%^&(){}[], ~`;_¬+='/", "NoStartingNumbers", "NoStartOrEndPeriods" })]
        public string option_amazonfire_package_domain
        { get { return (Resource as GMAmazonFireOptions).option_amazonfire_package_domain; } set { (Resource as GMAmazonFireOptions).option_amazonfire_package_domain = value; } }

        /// <summary>
        /// Carries exactly the same rule arguments as package domain, so a change to the allowed
        /// characters or rule names should be made to all three package entries together.
        /// </summary>
        [Inspectable("option_amazonfire_package_company", "Inspector_Tooltip_option_amazonfire_package_company", 115, IsLocalised = false)]
        [Prefs("game.Amazon Fire.General.Product Information.company", 2147483647, "Package Company", "ggs_package_company", ePrefType.text_string, new object[] { "InvalidCharString", "\\:*?\"<>|@#!£$%^&(){}[], ~`;_¬+='/", "NoStartingNumbers", "NoStartOrEndPeriods" })]
        public string option_amazonfire_package_company
        { get { return (Resource as GMAmazonFireOptions).option_amazonfire_package_company; } set { (Resource as GMAmazonFireOptions).option_amazonfire_package_company = value; } }

        /// <summary>
        /// Third package part, with the same rule list and the same unchecked pass-through setter
        /// as domain and company.
        /// </summary>
        [Inspectable("option_amazonfire_package_product", "Inspector_Tooltip_option_amazonfire_package_product", 126, IsLocalised = false)]
        [Prefs("game.Amazon Fire.General.Product Information.product", 2147483647, "Package Product", "ggs_package_product", ePrefType.text_string, new object[] { "InvalidCharString", "\\:*?\"<>|@#!£$%^&(){}[], ~`;_¬+='/", "NoStartingNumbers", "NoStartOrEndPeriods" })]
        public string option_amazonfire_package_product
        { get { return (Resource as GMAmazonFireOptions).option_amazonfire_package_product; } set { (Resource as GMAmazonFireOptions).option_amazonfire_package_product = value; } }

        /// <summary>
        /// The four orientation flags are independent bools; nothing here prevents all four from
        /// being false at once.
        /// </summary>
        [Inspectable("option_amazonfire_orient_portrait", "Inspector_Tooltip_option_amazonfire_orient_portrait", 137, IsLocalised = false)]
        [Prefs("game.Amazon Fire.General.Orientation.orient_portrait", 2147483647, "Allow Portrait Orientation", "ggs_portrait_orientation", ePrefType.boolean, new object[] { })]
        public bool option_amazonfire_orient_portrait
        { get { return (Resource as GMAmazonFireOptions).option_amazonfire_orient_portrait; } set { (Resource as GMAmazonFireOptions).option_amazonfire_orient_portrait = value; } }

        /// <summary>
        /// Flipped variant of portrait, stored separately from the plain portrait flag.
        /// </summary>
        [Inspectable("option_amazonfire_orient_portrait_flipped", "Inspector_Tooltip_option_amazonfire_orient_portrait_flipped", 148, IsLocalised = false)]
        [Prefs("game.Amazon Fire.General.Orientation.orient_portrait_flipped", 2147483647, "Allow Flipped Portrait Orientation", "ggs_flipped_portrait_orientation", ePrefType.boolean, new object[] { })]
        public bool option_amazonfire_orient_portrait_flipped
        { get { return (Resource as GMAmazonFireOptions).option_amazonfire_orient_portrait_flipped; } set { (Resource as GMAmazonFireOptions).option_amazonfire_orient_portrait_flipped = value; } }

        /// <summary>
        /// Landscape flag, independent of the portrait pair above.
        /// </summary>
        [Inspectable("option_amazonfire_orient_landscape", "Inspector_Tooltip_option_amazonfire_orient_landscape", 159, IsLocalised = false)]
        [Prefs("game.Amazon Fire.General.Orientation.orient_landscape", 2147483647, "Allow Landscape Orientation", "ggs_landscape_orientation", ePrefType.boolean, new object[] { })]
        public bool option_amazonfire_orient_landscape
        { get { return (Resource as GMAmazonFireOptions).option_amazonfire_orient_landscape; } set { (Resource as GMAmazonFireOptions).option_amazonfire_orient_landscape = value; } }

        /// <summary>
        /// Last of the four orientation flags, passed through like the others.
        /// </summary>
        [Inspectable("option_amazonfire_orient_landscape_flipped", "Inspector_Tooltip_option_amazonfire_orient_landscape_flipped", 170, IsLocalised = false)]
        [Prefs("game.Amazon Fire.General.Orientation.orient_landscape_flipped", 2147483647, "Allow Flipped Landscape Orientation", "ggs_flipped_landscape_orientation", ePrefType.boolean, new object[] { })]
        public bool option_amazonfire_orient_landscape_flipped
        { get { return (Resource as GMAmazonFireOptions).option_amazonfire_orient_landscape_flipped; } set { (Resource as GMAmazonFireOptions).option_amazonfire_orient_landscape_flipped = value; } }

        /// <summary>
        /// Plain bool pass-through under the Misc key group.
        /// </summary>
        [Inspectable("option_amazonfire_gamepad_support", "Inspector_Tooltip_option_amazonfire_gamepad_support", 181, IsLocalised = false)]
        [Prefs("game.Amazon Fire.General.Misc.gamepad_support", 2147483647, "Enable Bluetooth/iCade Support", "ggs_bluetooth_icade_support", ePrefType.boolean, new object[] { })]
        public bool option_amazonfire_gamepad_support
        { get { return (Resource as GMAmazonFireOptions).option_amazonfire_gamepad_support; } set { (Resource as GMAmazonFireOptions).option_amazonfire_gamepad_support = value; } }

        /// <summary>
        /// Plain bool pass-through; its Prefs key string uses an android prefix rather than the
        /// Amazon Fire names used by most neighbouring entries.
        /// </summary>
        [Inspectable("option_amazonfire_lint", "Inspector_Tooltip_option_amazonfire_lint", 192, IsLocalised = false)]
        [Prefs("game.Amazon Fire.General.Misc.lint", 2147483647, "Run Lint Code Analysis", "ggs_android_lint", ePrefType.boolean, new object[] { })]
        public bool option_amazonfire_lint
        { get { return (Resource as GMAmazonFireOptions).option_amazonfire_lint; } set { (Resource as GMAmazonFireOptions).option_amazonfire_lint = value; } }

        /// <summary>
        /// Stored as a raw int with no range check, even though the Prefs entry lists only two
        /// names, so any int assigned here reaches the resource unchanged.
        /// </summary>
        [Inspectable("option_amazonfire_install_location", "Inspector_Tooltip_option_amazonfire_install_location", 203, IsLocalised = false)]
        [Prefs("game.Amazon Fire.General.Misc.install_location", 2147483647, "Install Location", "ggs_install_location", ePrefType.Enum, new object[] { "ggs_android_install_auto", "ggs_android_install_prefer_external" })]
        public int option_amazonfire_install_location
        { get { return (Resource as GMAmazonFireOptions).option_amazonfire_install_location; } set { (Resource as GMAmazonFireOptions).option_amazonfire_install_location = value; } }

        /// <summary>
        /// Declared as ePrefType.text_int and kept as an int; the setter accepts any value,
        /// negative or zero included.
        /// </summary>
        [Inspectable("option_amazonfire_sleep_margin", "Inspector_Tooltip_option_amazonfire_sleep_margin", 214, IsLocalised = false)]
        [Prefs("game.Amazon Fire.General.Misc.sleep_margin", 2147483647, "Sleep Margin", "ggs_sleep_margin_android", ePrefType.text_int, new object[] { })]
        public int option_amazonfire_sleep_margin
        { get { return (Resource as GMAmazonFireOptions).option_amazonfire_sleep_margin; } set { (Resource as GMAmazonFireOptions).option_amazonfire_sleep_margin = value; } }

        /// <summary>
        /// The Prefs arguments are -1, -1 and a relative path written with a Windows backslash; the
        /// property itself just stores whatever path string is assigned.
        /// </summary>
        [Inspectable("option_amazonfire_splash_screens_landscape", "Inspector_Tooltip_option_amazonfire_splash_screens_landscape", 225, IsLocalised = false)]
        [Prefs("game.Amazon Fire.Images.landscape", 2147483647, "Landscape Splash Screen", "ggs_landscape_splash_screen", ePrefType.image_path, new object[] { -1, -1, "splash\\landscape.png" })]
        public string option_amazonfire_splash_screens_landscape
        { get { return (Resource as GMAmazonFireOptions).option_amazonfire_splash_screens_landscape; } set { (Resource as GMAmazonFireOptions).option_amazonfire_splash_screens_landscape = value; } }

        /// <summary>
        /// Mirrors the landscape splash entry, with the same -1, -1 arguments and its own relative
        /// path.
        /// </summary>
        [Inspectable("option_amazonfire_splash_screens_portrait", "Inspector_Tooltip_option_amazonfire_splash_screens_portrait", 236, IsLocalised = false)]
        [Prefs("game.Amazon Fire.Images.portrait", 2147483647, "Portrait Splash Screen", "ggs_portrait_splash_screen", ePrefType.image_path, new object[] { -1, -1, "splash\\portrait.png" })]
        public string option_amazonfire_splash_screens_portrait
        { get { return (Resource as GMAmazonFireOptions).option_amazonfire_splash_screens_portrait; } set { (Resource as GMAmazonFireOptions).option_amazonfire_splash_screens_portrait = value; } }

        /// <summary>
        /// The Prefs entry lists eleven names, from ggs_0_seconds to ggs_10_seconds, but the int is
        /// stored unchecked, so values outside that list are not rejected here.
        /// </summary>
        [Inspectable("option_amazonfire_splash_time", "Inspector_Tooltip_option_amazonfire_splash_time", 247, IsLocalised = false)]
        [Prefs("game.Amazon Fire.Images.splash_time", 2147483647, "Minimum display time", "ggs_minimum_display_time", ePrefType.Enum, new object[] { "ggs_0_seconds", "ggs_1_seconds", "ggs_2_seconds", "ggs_3_seconds", "ggs_4_seconds", "ggs_5_seconds", "ggs_6_seconds", "ggs_7_seconds", "ggs_8_seconds", "ggs_9_seconds", "ggs_10_seconds" })]
        public int option_amazonfire_splash_time
        { get { return (Resource as GMAmazonFireOptions).option_amazonfire_splash_time; } set { (Resource as GMAmazonFireOptions).option_amazonfire_splash_time = value; } }

        /// <summary>
        /// Three names are listed for this Enum preference; the int passes through with no check
        /// against that count.
        /// </summary>
        [Inspectable("option_amazonfire_launchscreen_fill", "Inspector_Tooltip_option_amazonfire_launchscreen_fill", 258, IsLocalised = false)]
        [Prefs("game.Amazon Fire.Images.launchscreen_fill", 2147483647, "Fill Type", "ggs_launchscreen_fill", ePrefType.Enum, new object[] { "ListBoxEnum_eImageGenerationType_KeepAspectRatio", "ListBoxEnum_eImageGenerationType_CropToFit", "ListBoxEnum_eImageGenerationType_Stretch" })]
        public int option_amazonfire_launchscreen_fill
        { get { return (Resource as GMAmazonFireOptions).option_amazonfire_launchscreen_fill; } set { (Resource as GMAmazonFireOptions).option_amazonfire_launchscreen_fill = value; } }

        /// <summary>
        /// The getter wraps the stored value in a new Colour on each read and the setter stores
        /// value.Value, so the resource keeps the raw value rather than a Colour. This Prefs entry
        /// passes 0 as its second argument instead of int.MaxValue.
        /// </summary>
        [Inspectable("option_amazonfire_splashscreen_background_colour", "Inspector_Tooltip_option_amazonfire_splashscreen_background_colour", 269, IsLocalised = false)]
        [Prefs("game.Amazon Fire.Images.background_colour", 0, "Background draw colour", "PlatformImage_BorderColour", ePrefType.colour, new object[] { })]
        public Colour option_amazonfire_splashscreen_background_colour
        { get { return new Colour((Resource as GMAmazonFireOptions).option_amazonfire_splashscreen_background_colour); } set { (Resource as GMAmazonFireOptions).option_amazonfire_splashscreen_background_colour = value.Value; } }

        /// <summary>
        /// Unlike the splash entries' -1, -1, this image entry passes 320 and 180 ahead of its file
        /// name; the property stores the assigned path verbatim.
        /// </summary>
        [Inspectable("option_amazonfire_tv_banner", "Inspector_Tooltip_option_amazonfire_tv_banner", 280, IsLocalised = false)]
        [Prefs("game.Amazon Fire.Images.banner", 2147483647, "Banner Image", "ggs_banner", ePrefType.image_path, new object[] { 320, 180, "tv_banner.png" })]
        public string option_amazonfire_tv_banner
        { get { return (Resource as GMAmazonFireOptions).option_amazonfire_tv_banner; } set { (Resource as GMAmazonFireOptions).option_amazonfire_tv_banner = value; } }

        /// <summary>
        /// The Inspectable ordering values rise by 11 between neighbours from 16 up to 280, and
        /// step by 12 from the banner entry to this one before returning to steps of 11.
        /// </summary>
        [Inspectable("option_amazonfire_interpolate_pixels", "Inspector_Tooltip_option_amazonfire_interpolate_pixels", 292, IsLocalised = false)]
        [Prefs("game.Amazon Fire.Graphics.Options.interpolate_pixels", 2147483647, "Interpolate colours between pixels", "ggs_interpolate_pixels", ePrefType.boolean, new object[] { })]
        public bool option_amazonfire_interpolate_pixels
        { get { return (Resource as GMAmazonFireOptions).option_amazonfire_interpolate_pixels; } set { (Resource as GMAmazonFireOptions).option_amazonfire_interpolate_pixels = value; } }

        /// <summary>
        /// Two names are listed; the stored int is not range-checked here.
        /// </summary>
        [Inspectable("option_amazonfire_screen_depth", "Inspector_Tooltip_option_amazonfire_screen_depth", 303, IsLocalised = false)]
        [Prefs("game.Amazon Fire.Graphics.Options.screen_depth", 2147483647, "Screen Colour Depth", "ggs_screen_colour_depth", ePrefType.Enum, new object[] { "ggs_16bit", "ggs_24bit" })]
        public int option_amazonfire_screen_depth
        { get { return (Resource as GMAmazonFireOptions).option_amazonfire_screen_depth; } set { (Resource as GMAmazonFireOptions).option_amazonfire_screen_depth = value; } }

        /// <summary>
        /// Two names listed, int stored unchanged, same shape as screen depth.
        /// </summary>
        [Inspectable("option_amazonfire_scale", "Inspector_Tooltip_option_amazonfire_scale", 314, IsLocalised = false)]
        [Prefs("game.Amazon Fire.Graphics.Options.scale", 2147483647, "Scaling", "ggs_scaling", ePrefType.Enum, new object[] { "ggs_graphics_scale_keepaspectratio", "ggs_graphics_scale_fullscale" })]
        public int option_amazonfire_scale
        { get { return (Resource as GMAmazonFireOptions).option_amazonfire_scale; } set { (Resource as GMAmazonFireOptions).option_amazonfire_scale = value; } }

        /// <summary>
        /// The first Prefs argument is a platform tag, "amazonfire", followed by five size strings;
        /// the property keeps the chosen text as-is rather than parsing it into a number.
        /// </summary>
        [Inspectable("option_amazonfire_texture_page", "Inspector_Tooltip_option_amazonfire_texture_page", 325, IsLocalised = false)]
        [Prefs("game.Amazon Fire.Graphics.Options.texture_page", 2147483647, "Texture Page Size", "ggs_texturepage_size", ePrefType.texture_page_gadget, new object[] { "amazonfire", "256x256", "512x512", "1024x1024", "2048x2048", "4096x4096" })]
        public string option_amazonfire_texture_page
        { get { return (Resource as GMAmazonFireOptions).option_amazonfire_texture_page; } set { (Resource as GMAmazonFireOptions).option_amazonfire_texture_page = value; } }

        /// <summary>
        /// The six icon properties from ldpi to xxxhdpi share one shape: an equal number pair, a
        /// relative path under icons with a backslash, then "", false and "icon"; only the numbers,
        /// path and key differ between them.
        /// </summary>
        [Inspectable("option_amazonfire_icon_ldpi", "Inspector_Tooltip_option_amazonfire_icon_ldpi", 336, IsLocalised = false)]
        [Prefs("game.Amazon Fire.Icons.ldpi", 2147483647, "Icon for ldpi", "ggs_ldpi_icon", ePrefType.image_path, new object[] { 36, 36, "icons\\ldpi.png", "", false, "icon" })]
        public string option_amazonfire_icon_ldpi
        { get { return (Resource as GMAmazonFireOptions).option_amazonfire_icon_ldpi; } set { (Resource as GMAmazonFireOptions).option_amazonfire_icon_ldpi = value; } }

        /// <summary>
        /// Same icon shape as ldpi with its own number pair and path.
        /// </summary>
        [Inspectable("option_amazonfire_icon_mdpi", "Inspector_Tooltip_option_amazonfire_icon_mdpi", 347, IsLocalised = false)]
        [Prefs("game.Amazon Fire.Icons.mdpi", 2147483647, "Icon for mdpi", "ggs_mdpi_icon", ePrefType.image_path, new object[] { 48, 48, "icons\\mdpi.png", "", false, "icon" })]
        public string option_amazonfire_icon_mdpi
        { get { return (Resource as GMAmazonFireOptions).option_amazonfire_icon_mdpi; } set { (Resource as GMAmazonFireOptions).option_amazonfire_icon_mdpi = value; } }

        /// <summary>
        /// Same icon shape, with a pair of 72s and the hdpi path.
        /// </summary>
        [Inspectable("option_amazonfire_icon_hdpi", "Inspector_Tooltip_option_amazonfire_icon_hdpi", 358, IsLocalised = false)]
        [Prefs("game.Amazon Fire.Icons.hdpi", 2147483647, "Icon for hdpi", "ggs_hdpi_icon", ePrefType.image_path, new object[] { 72, 72, "icons\\hdpi.png", "", false, "icon" })]
        public string option_amazonfire_icon_hdpi
        { get { return (Resource as GMAmazonFireOptions).option_amazonfire_icon_hdpi; } set { (Resource as GMAmazonFireOptions).option_amazonfire_icon_hdpi = value; } }

        /// <summary>
        /// Same icon shape, with a pair of 96s and the xhdpi path.
        /// </summary>
        [Inspectable("option_amazonfire_icon_xhdpi", "Inspector_Tooltip_option_amazonfire_icon_xhdpi", 369, IsLocalised = false)]
        [Prefs("game.Amazon Fire.Icons.xhdpi", 2147483647, "Icon for xhdpi", "ggs_xhdpi_icon", ePrefType.image_path, new object[] { 96, 96, "icons\\xhdpi.png", "", false, "icon" })]
        public string option_amazonfire_icon_xhdpi
        { get { return (Resource as GMAmazonFireOptions).option_amazonfire_icon_xhdpi; } set { (Resource as GMAmazonFireOptions).option_amazonfire_icon_xhdpi = value; } }

        /// <summary>
        /// Same icon shape, with a pair of 144s and the xxhdpi path.
        /// </summary>
        [Inspectable("option_amazonfire_icon_xxhdpi", "Inspector_Tooltip_option_amazonfire_icon_xxhdpi", 380, IsLocalised = false)]
        [Prefs("game.Amazon Fire.Icons.xxhdpi", 2147483647, "Icon for xxhdpi", "ggs_xxhdpi_icon", ePrefType.image_path, new object[] { 144, 144, "icons\\xxhdpi.png", "", false, "icon" })]
        public string option_amazonfire_icon_xxhdpi
        { get { return (Resource as GMAmazonFireOptions).option_amazonfire_icon_xxhdpi; } set { (Resource as GMAmazonFireOptions).option_amazonfire_icon_xxhdpi = value; } }

        /// <summary>
        /// Last icon entry, a pair of 192s; the setter stores the path string with no existence
        /// check.
        /// </summary>
        [Inspectable("option_amazonfire_icon_xxxhdpi", "Inspector_Tooltip_option_amazonfire_icon_xxxhdpi", 391, IsLocalised = false)]
        [Prefs("game.Amazon Fire.Icons.xxxhdpi", 2147483647, "Icon for xxxhdpi", "ggs_xxxhdpi_icon", ePrefType.image_path, new object[] { 192, 192, "icons\\xxxhdpi.png", "", false, "icon" })]
        public string option_amazonfire_icon_xxxhdpi
        { get { return (Resource as GMAmazonFireOptions).option_amazonfire_icon_xxxhdpi; } set { (Resource as GMAmazonFireOptions).option_amazonfire_icon_xxxhdpi = value; } }

        /// <summary>
        /// Each permission is a separate bool stored directly on the resource; this adapter does
        /// nothing to derive one permission from another.
        /// </summary>
        [Inspectable("option_amazonfire_permission_write_external_storage", "Inspector_Tooltip_option_amazonfire_permission_write_external_storage", 402, IsLocalised = false)]
        [Prefs("game.Amazon Fire.Permissions.permission_write_external_storage", 2147483647, "Enable WRITE_EXTERNAL_STORAGE permission", "ggs_enable_WRITE_EXTERNAL_STORAGE_permission", ePrefType.boolean, new object[] { })]
        public bool option_amazonfire_permission_write_external_storage
        { get { return (Resource as GMAmazonFireOptions).option_amazonfire_permission_write_external_storage; } set { (Resource as GMAmazonFireOptions).option_amazonfire_permission_write_external_storage = value; } }

        /// <summary>
        /// Independent bool, passed through like the other permission flags.
        /// </summary>
        [Inspectable("option_amazonfire_permission_read_phone_state", "Inspector_Tooltip_option_amazonfire_permission_read_phone_state", 413, IsLocalised = false)]
        [Prefs("game.Amazon Fire.Permissions.permission_read_phone_state", 2147483647, "Enable READ_PHONE_STATE permission", "ggs_enable_READ_PHONE_STATE_permission", ePrefType.boolean, new object[] { })]
        public bool option_amazonfire_permission_read_phone_state
        { get { return (Resource as GMAmazonFireOptions).option_amazonfire_permission_read_phone_state; } set { (Resource as GMAmazonFireOptions).option_amazonfire_permission_read_phone_state = value; } }

        /// <summary>
        /// Independent bool pass-through under the Permissions key group.
        /// </summary>
        [Inspectable("option_amazonfire_permission_network_state", "Inspector_Tooltip_option_amazonfire_permission_network_state", 424, IsLocalised = false)]
        [Prefs("game.Amazon Fire.Permissions.permission_network_state", 2147483647, "Enable ACCESS_NETWORK_STATE permission", "ggs_enable_ACCESS_NETWORK_STATE_permission", ePrefType.boolean, new object[] { })]
        public bool option_amazonfire_permission_network_state
        { get { return (Resource as GMAmazonFireOptions).option_amazonfire_permission_network_state; } set { (Resource as GMAmazonFireOptions).option_amazonfire_permission_network_state = value; } }

        /// <summary>
        /// Independent bool; turning it on does not change the network state flag above.
        /// </summary>
        [Inspectable("option_amazonfire_permission_internet", "Inspector_Tooltip_option_amazonfire_permission_internet", 435, IsLocalised = false)]
        [Prefs("game.Amazon Fire.Permissions.permission_internet", 2147483647, "Enable INTERNET permission", "ggs_enable_INTERNET_permission", ePrefType.boolean, new object[] { })]
        public bool option_amazonfire_permission_internet
        { get { return (Resource as GMAmazonFireOptions).option_amazonfire_permission_internet; } set { (Resource as GMAmazonFireOptions).option_amazonfire_permission_internet = value; } }

        /// <summary>
        /// Independent bool, separate from the gamepad support flag under Misc.
        /// </summary>
        [Inspectable("option_amazonfire_permission_bluetooth", "Inspector_Tooltip_option_amazonfire_permission_bluetooth", 446, IsLocalised = false)]
        [Prefs("game.Amazon Fire.Permissions.permission_bluetooth", 2147483647, "Enable BLUETOOTH permission", "ggs_enable_BLUETOOTH_permission", ePrefType.boolean, new object[] { })]
        public bool option_amazonfire_permission_bluetooth
        { get { return (Resource as GMAmazonFireOptions).option_amazonfire_permission_bluetooth; } set { (Resource as GMAmazonFireOptions).option_amazonfire_permission_bluetooth = value; } }

        /// <summary>
        /// Last of the permission bools, passed through unchanged.
        /// </summary>
        [Inspectable("option_amazonfire_permission_record_audio", "Inspector_Tooltip_option_amazonfire_permission_record_audio", 457, IsLocalised = false)]
        [Prefs("game.Amazon Fire.Permissions.permission_record_audio", 2147483647, "Enable RECORD_AUDIO permission", "ggs_enable_RECORD_AUDIO_permission", ePrefType.boolean, new object[] { })]
        public bool option_amazonfire_permission_record_audio
        { get { return (Resource as GMAmazonFireOptions).option_amazonfire_permission_record_audio; } set { (Resource as GMAmazonFireOptions).option_amazonfire_permission_record_audio = value; } }

        /// <summary>
        /// Free multi-line text stored verbatim, with no macro expansion or escaping at this layer.
        /// Its Prefs key ends in the full property name, unlike most other keys, which end in a
        /// short field name.
        /// </summary>
        [Inspectable("option_amazonfire_application_tag_inject", "Inspector_Tooltip_option_amazonfire_application_tag_inject", 468, IsLocalised = false)]
        [Prefs("game.Amazon Fire.Permissions.option_amazonfire_application_tag_inject", 2147483647, "Inject to Android Application Tag", "ggs_android_application_tag_inject", ePrefType.text_multiline, new object[] { })]
        public string option_amazonfire_application_tag_inject
        { get { return (Resource as GMAmazonFireOptions).option_amazonfire_application_tag_inject; } set { (Resource as GMAmazonFireOptions).option_amazonfire_application_tag_inject = value; } }
        #endregion Properties

        /// <summary>
        /// The base constructor runs first, so the cast inside the properties relies on Resource
        /// already being available when the body below executes.
        /// </summary>
        public GMAmazonFireOptionsAdapter(ResourceBase _res) : base(_res)
        {
            // The right-hand get returns the expanded text and the set expands it again before
            // storing, so after construction the resource holds expanded text: a stored value with
            // one macro layer becomes its plain expansion, written back once here.
            option_amazonfire_display_name = MacroExpansion.Expand(option_amazonfire_display_name);
        }
    }
}
