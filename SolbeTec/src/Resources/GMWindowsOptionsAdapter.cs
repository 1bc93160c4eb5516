/*
 * Exposes the Windows build options held in a GMWindowsOptions resource as properties that the
 * inspector and the preferences system find through their attributes. Each property reads and
 * writes straight through to the wrapped resource, which it gets by casting the base adapter's
 * Resource with `as`, so the adapter keeps no option state of its own. Most properties pass values
 * through unchanged. The display name is run through macro expansion on both read and write, and
 * the version is converted between a stored string and a BuildVersion. The constructor lets the
 * base class store the resource and then rewrites the display name in expanded form.
 */
using System;
using SolbeTec.Inspector;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;

namespace SolbeTec.Resources
{
    /// <summary>
    /// Every accessor depends on Resource actually being a GMWindowsOptions. With any other
    /// resource type the `as` cast yields null, and the first property access throws
    /// NullReferenceException. Each property has two attributes: Inspectable, which gives the
    /// property name, a tooltip key and a number, and Prefs, which gives a dotted key, a label, a
    /// "ggs_" key, a pref type and extra arguments. These values are passed to the attributes
    /// exactly as written, and the adapter code itself never reads them.
    /// </summary>
    public class GMWindowsOptionsAdapter : GMOptionsAdapter
    {
        #region Inspector Properties

        /// <summary>
        /// The only string property that transforms its value in both directions.
        /// </summary>
        [Inspectable(nameof(option_windows_display_name), "Inspector_Tooltip_option_windows_display_name", 15, IsLocalised = false)]
        [Prefs("game.Windows.General.Product Information.display_name", int.MaxValue, "Display Name", "ggs_displayname", ePrefType.text_string, new object[] { })]
        public string option_windows_display_name
        {
            // The getter expands the stored value, so the inspector shows the expanded text even
            // if the resource still holds macros.
            get => MacroExpansion.Expand((Resource as GMWindowsOptions).option_windows_display_name);
            // The setter stores the expanded form, so any macro text the user typed is not kept in
            // the resource. value.ToString() is called directly, so assigning null throws before
            // Expand runs.
            set => (Resource as GMWindowsOptions).option_windows_display_name = MacroExpansion.Expand(value.ToString());
        }

        /// <summary>
        /// Plain pass-through. Unlike the display name, no macro expansion happens here, so macros
        /// typed into the executable name are stored and returned as typed.
        /// </summary>
        [Inspectable(nameof(option_windows_executable_name), "Inspector_Tooltip_option_windows_executable_name", 26, IsLocalised = false)]
        [Prefs("game.Windows.General.Product Information.exe_name", int.MaxValue, "Executable Name", "ggs_exename", ePrefType.text_string, new object[] { })]
        public string option_windows_executable_name
        {
            get => (Resource as GMWindowsOptions).option_windows_executable_name;
            set => (Resource as GMWindowsOptions).option_windows_executable_name = value;
        }

        /// <summary>
        /// The resource keeps the version as a string, while the inspector sees a BuildVersion. The
        /// Prefs extra argument 4 and the 4 passed to the BuildVersion constructor on the getter
        /// are written separately, so changing one does not change the other.
        /// </summary>
        [Inspectable(nameof(option_windows_version), "Inspector_Tooltip_option_windows_version", 37, IsLocalised = false)]
        [Prefs("game.Windows.General.Product Information.version", int.MaxValue, "Version", "ggs_version", ePrefType.text_string, new object[] { 4 })]
        public BuildVersion option_windows_version
        {
            // A new BuildVersion is built from the stored string on every read. Changing the
            // returned object therefore never reaches the resource; the value must be assigned
            // back through the setter.
            get => new BuildVersion((Resource as GMWindowsOptions).option_windows_version, 4);
            // Stores whatever BuildVersion.ToString() produces, so the stored format is whatever
            // that method writes. A null value throws here.
            set => (Resource as GMWindowsOptions).option_windows_version = value.ToString();
        }

        [Inspectable(nameof(option_windows_company_info), "Inspector_Tooltip_option_windows_company_info", 48, IsLocalised = false)]
        [Prefs("game.Windows.General.Product Information.company_info", int.MaxValue, "Company Info", "ggs_company", ePrefType.text_string, new object[] { })]
        public string option_windows_company_info
        {
            get => (Resource as GMWindowsOptions).option_windows_company_info;
            set => (Resource as GMWindowsOptions).option_windows_company_info = value;
        }

        [Inspectable(nameof(option_windows_product_info), "Inspector_Tooltip_option_windows_product_info", 59, IsLocalised = false)]
        [Prefs("game.Windows.General.Product Information.product_info", int.MaxValue, "Product Info", "ggs_product", ePrefType.text_string, new object[] { })]
        public string option_windows_product_info
        {
            get => (Resource as GMWindowsOptions).option_windows_product_info;
            set => (Resource as GMWindowsOptions).option_windows_product_info = value;
        }

        [Inspectable(nameof(option_windows_copyright_info), "Inspector_Tooltip_option_windows_copyright_info", 70, IsLocalised = false)]
        [Prefs("game.Windows.General.Product Information.copyright_info", int.MaxValue, "Copyright Info", "ggs_copyright", ePrefType.text_string, new object[] { })]
        public string option_windows_copyright_info
        {
            get => (Resource as GMWindowsOptions).option_windows_copyright_info;
            set => (Resource as GMWindowsOptions).option_windows_copyright_info = value;
        }

        [Inspectable(nameof(option_windows_description_info), "Inspector_Tooltip_option_windows_description_info", 81, IsLocalised = false)]
        [Prefs("game.Windows.General.Product Information.description", int.MaxValue, "Description", "ggs_description", ePrefType.text_string, new object[] { })]
        public string option_windows_description_info
        {
            get => (Resource as GMWindowsOptions).option_windows_description_info;
            set => (Resource as GMWindowsOptions).option_windows_description_info = value;
        }

        /// <summary>
        /// The boolean graphics flags here and further down each map one-to-one onto a resource
        /// field. No setter changes or checks any other property, so combinations of flags are
        /// stored without adjustment.
        /// </summary>
        [Inspectable(nameof(option_windows_display_cursor), "Inspector_Tooltip_option_windows_display_cursor", 92, IsLocalised = false)]
        [Prefs("game.Windows.Graphics.Options.display_cursor", int.MaxValue, "Display the cursor", "ggs_display_cursor", ePrefType.boolean, new object[] { })]
        public bool option_windows_display_cursor
        {
            get => (Resource as GMWindowsOptions).option_windows_display_cursor;
            set => (Resource as GMWindowsOptions).option_windows_display_cursor = value;
        }

        /// <summary>
        /// Among the image_path prefs, the icon's Prefs arguments are the only ones with a format
        /// name, a false flag and an ImageFormat value. The splash and installer images carry fewer
        /// arguments. The property itself only stores the path string.
        /// </summary>
        [Inspectable(nameof(option_windows_icon), "Inspector_Tooltip_option_windows_icon", 103, IsLocalised = false)]
        [Prefs("game.Windows.Images.game_icon", int.MaxValue, "Game Icon", "ggs_icon", ePrefType.image_path, new object[] { -1, -1, "icons\\icon.ico", "ico", false, "icon", ImageFormat.ICO })]
        public string option_windows_icon
        {
            get => (Resource as GMWindowsOptions).option_windows_icon;
            set => (Resource as GMWindowsOptions).option_windows_icon = value;
        }

        /// <summary>
        /// The Prefs attribute lists two choice keys, but the setter stores any int it is given
        /// without checking it against those choices.
        /// </summary>
        [Inspectable(nameof(option_windows_save_location), "Inspector_Tooltip_option_windows_save_location", 114, IsLocalised = false)]
        [Prefs("game.Windows.General.Options.save_location", int.MaxValue, "Save Location", "ggs_save_location", ePrefType.Enum, new object[] { "ggs_windows_save_localappdata", "ggs_windows_save_appdata" })]
        public int option_windows_save_location
        {
            get => (Resource as GMWindowsOptions).option_windows_save_location;
            set => (Resource as GMWindowsOptions).option_windows_save_location = value;
        }

        /// <summary>
        /// Holds only the path. Whether the splash is shown is controlled by
        /// option_windows_use_splash, a separate field that this setter does not touch.
        /// </summary>
        [Inspectable(nameof(option_windows_splash_screen), "Inspector_Tooltip_option_windows_splash_screen", 125, IsLocalised = false)]
        [Prefs("game.Windows.Images.splash_screen", int.MaxValue, "Splash Screen", "ggs_splash_screen", ePrefType.image_path, new object[] { -1, -1, "splash\\splash.png" })]
        public string option_windows_splash_screen
        {
            get => (Resource as GMWindowsOptions).option_windows_splash_screen;
            set => (Resource as GMWindowsOptions).option_windows_splash_screen = value;
        }

        /// <summary>
        /// A flag kept apart from the splash image path. Turning it off leaves the stored path in
        /// place.
        /// </summary>
        [Inspectable(nameof(option_windows_use_splash), "Inspector_Tooltip_option_windows_use_splash", 136, IsLocalised = false)]
        [Prefs("game.Windows.Images.display_splash", int.MaxValue, "Display Splash Screen", "ggs_use_splash_screen", ePrefType.boolean, new object[] { })]
        public bool option_windows_use_splash
        {
            get => (Resource as GMWindowsOptions).option_windows_use_splash;
            set => (Resource as GMWindowsOptions).option_windows_use_splash = value;
        }

        /// <summary>
        /// The fullscreen start and fullscreen switching flags are stored independently, and
        /// neither setter touches the other.
        /// </summary>
        [Inspectable(nameof(option_windows_start_fullscreen), "Inspector_Tooltip_option_windows_start_fullscreen", 147, IsLocalised = false)]
        [Prefs("game.Windows.Graphics.Options.start_fullscreen", int.MaxValue, "Start in fullscreen mode", "ggs_start_fullscreen", ePrefType.boolean, new object[] { })]
        public bool option_windows_start_fullscreen
        {
            get => (Resource as GMWindowsOptions).option_windows_start_fullscreen;
            set => (Resource as GMWindowsOptions).option_windows_start_fullscreen = value;
        }

        [Inspectable(nameof(option_windows_allow_fullscreen_switching), "Inspector_Tooltip_option_windows_allow_fullscreen_switching", 158, IsLocalised = false)]
        [Prefs("game.Windows.Graphics.Options.allow_fullscreen", int.MaxValue, "Allow switching to fullscreen", "ggs_allow_fullscreen", ePrefType.boolean, new object[] { })]
        public bool option_windows_allow_fullscreen_switching
        {
            get => (Resource as GMWindowsOptions).option_windows_allow_fullscreen_switching;
            set => (Resource as GMWindowsOptions).option_windows_allow_fullscreen_switching = value;
        }

        [Inspectable(nameof(option_windows_interpolate_pixels), "Inspector_Tooltip_option_windows_interpolate_pixels", 169, IsLocalised = false)]
        [Prefs("game.Windows.Graphics.Options.interpolate_pixels", int.MaxValue, "Interpolate colours between pixels", "ggs_interpolate_pixels", ePrefType.boolean, new object[] { })]
        public bool option_windows_interpolate_pixels
        {
            get => (Resource as GMWindowsOptions).option_windows_interpolate_pixels;
            set => (Resource as GMWindowsOptions).option_windows_interpolate_pixels = value;
        }

        [Inspectable(nameof(option_windows_vsync), "Inspector_Tooltip_option_windows_vsync", 180, IsLocalised = false)]
        [Prefs("game.Windows.Graphics.Options.vsync", int.MaxValue, "Use synchronization to avoid tearing", "ggs_vsync", ePrefType.boolean, new object[] { })]
        public bool option_windows_vsync
        {
            get => (Resource as GMWindowsOptions).option_windows_vsync;
            set => (Resource as GMWindowsOptions).option_windows_vsync = value;
        }

        [Inspectable(nameof(option_windows_resize_window), "Inspector_Tooltip_option_windows_resize_window", 191, IsLocalised = false)]
        [Prefs("game.Windows.Graphics.Options.resize_window", int.MaxValue, "Allow the player to resize the game window", "ggs_player_resize_window", ePrefType.boolean, new object[] { })]
        public bool option_windows_resize_window
        {
            get => (Resource as GMWindowsOptions).option_windows_resize_window;
            set => (Resource as GMWindowsOptions).option_windows_resize_window = value;
        }

        [Inspectable(nameof(option_windows_borderless), "Inspector_Tooltip_option_windows_borderless", 202, IsLocalised = false)]
        [Prefs("game.Windows.Graphics.Options.borderless", int.MaxValue, "Borderless window", "ggs_borderless", ePrefType.boolean, new object[] { })]
        public bool option_windows_borderless
        {
            get => (Resource as GMWindowsOptions).option_windows_borderless;
            set => (Resource as GMWindowsOptions).option_windows_borderless = value;
        }

        /// <summary>
        /// Like the save location, this is an int that the setter stores without comparing it to
        /// the two choice keys given in Prefs.
        /// </summary>
        [Inspectable(nameof(option_windows_scale), "Inspector_Tooltip_option_windows_scale", 213, IsLocalised = false)]
        [Prefs("game.Windows.Graphics.Options.scale", int.MaxValue, "Scaling", "ggs_scaling", ePrefType.Enum, new object[] { "ggs_graphics_scale_keepaspectratio", "ggs_graphics_scale_fullscale" })]
        public int option_windows_scale
        {
            get => (Resource as GMWindowsOptions).option_windows_scale;
            set => (Resource as GMWindowsOptions).option_windows_scale = value;
        }

        /// <summary>
        /// Boolean pass-through with no dependency on the executable name property.
        /// </summary>
        [Inspectable(nameof(option_windows_copy_exe_to_dest), "Inspector_Tooltip_option_windows_copy_exe_to_dest", 224, IsLocalised = false)]
        [Prefs("game.Windows.General.Options.copy_runner", int.MaxValue, "Copy runner exe to output folder", "ggs_copy_runner_to_dest", ePrefType.boolean, new object[] { })]
        public bool option_windows_copy_exe_to_dest
        {
            get => (Resource as GMWindowsOptions).option_windows_copy_exe_to_dest;
            set => (Resource as GMWindowsOptions).option_windows_copy_exe_to_dest = value;
        }

        /// <summary>
        /// Declared as text_int in Prefs, but the setter accepts any int, including negative
        /// values, and stores it unchanged.
        /// </summary>
        [Inspectable(nameof(option_windows_sleep_margin), "Inspector_Tooltip_option_windows_sleep_margin", 235, IsLocalised = false)]
        [Prefs("game.Windows.General.Options.sleep_margin", int.MaxValue, "Sleep Margin in ms", "ggs_sleep_margin_windows", ePrefType.text_int, new object[] { })]
        public int option_windows_sleep_margin
        {
            get => (Resource as GMWindowsOptions).option_windows_sleep_margin;
            set => (Resource as GMWindowsOptions).option_windows_sleep_margin = value;
        }

        /// <summary>
        /// The first Prefs argument is "windows" and the rest are size strings. The setter still
        /// accepts any string, so a value outside that list is stored as given.
        /// </summary>
        [Inspectable(nameof(option_windows_texture_page), "Inspector_Tooltip_option_windows_texture_page", 246, IsLocalised = false)]
        [Prefs("game.Windows.Graphics.Options.texture_page", int.MaxValue, "Texture Page Size", "ggs_texturepage_size", ePrefType.texture_page_gadget, new object[] { "windows", "256x256", "512x512", "1024x1024", "2048x2048", "4096x4096", "8192x8192" })]
        public string option_windows_texture_page
        {
            get => (Resource as GMWindowsOptions).option_windows_texture_page;
            set => (Resource as GMWindowsOptions).option_windows_texture_page = value;
        }

        /// <summary>
        /// The two installer images carry their own numeric Prefs arguments (164, 314 and 150, 57),
        /// which differ from the -1, -1 used by the icon and splash. The property itself stores
        /// only the path.
        /// </summary>
        [Inspectable(nameof(option_windows_installer_finished), "Inspector_Tooltip_option_windows_installer_finished", 257, IsLocalised = false)]
        [Prefs("game.Windows.Installer.Images.installer_finished", int.MaxValue, "Installer Finished Image", "ggs_installer_finished_image", ePrefType.image_path, new object[] { 164, 314, "installer\\finished.bmp", "bmp" })]
        public string option_windows_installer_finished
        {
            get => (Resource as GMWindowsOptions).option_windows_installer_finished;
            set => (Resource as GMWindowsOptions).option_windows_installer_finished = value;
        }

        [Inspectable(nameof(option_windows_installer_header), "Inspector_Tooltip_option_windows_installer_header", 268, IsLocalised = false)]
        [Prefs("game.Windows.Installer.Images.installer_header", int.MaxValue, "Installer Header Image", "ggs_installer_header_image", ePrefType.image_path, new object[] { 150, 57, "installer\\header.bmp", "bmp" })]
        public string option_windows_installer_header
        {
            get => (Resource as GMWindowsOptions).option_windows_installer_header;
            set => (Resource as GMWindowsOptions).option_windows_installer_header = value;
        }

        /// <summary>
        /// Declared as text_path with a "search:" argument. The property stores only the path
        /// string, and no lookup happens in this accessor.
        /// </summary>
        [Inspectable(nameof(option_windows_license), "Inspector_Tooltip_option_windows_license", 279, IsLocalised = false)]
        [Prefs("game.Windows.Installer.license", int.MaxValue, "License Agreement", "ggs_license_agreement", ePrefType.text_path, new object[] { "search:UseDefaultLicenseAgreement" })]
        public string option_windows_license
        {
            get => (Resource as GMWindowsOptions).option_windows_license;
            set => (Resource as GMWindowsOptions).option_windows_license = value;
        }

        /// <summary>
        /// Same shape as the license property, with its own "search:" argument in Prefs. The path
        /// is stored unchanged.
        /// </summary>
        [Inspectable(nameof(option_windows_nsis_file), "Inspector_Tooltip_option_windows_nsis_file", 290, IsLocalised = false)]
        [Prefs("game.Windows.Installer.nsis_file", int.MaxValue, "Installer NSI Script", "ggs_installer_nsi_script", ePrefType.text_path, new object[] { "search:UseDefaultNSISScript" })]
        public string option_windows_nsis_file
        {
            get => (Resource as GMWindowsOptions).option_windows_nsis_file;
            set => (Resource as GMWindowsOptions).option_windows_nsis_file = value;
        }

        /// <summary>
        /// Plain boolean pass-through, like the remaining options.
        /// </summary>
        [Inspectable(nameof(option_windows_steam_use_alternative_launcher), "Inspector_Tooltip_option_windows_steam_use_alternative_launcher", 312, IsLocalised = false)]
        [Prefs("game.Windows.General.Options.steam_use_alternative_launcher", int.MaxValue, "Use Steam alternative launcher", "ggs_steam_alternative_launcher", ePrefType.boolean, new object[] { })]
        public bool option_windows_steam_use_alternative_launcher
        {
            get => (Resource as GMWindowsOptions).option_windows_steam_use_alternative_launcher;
            set => (Resource as GMWindowsOptions).option_windows_steam_use_alternative_launcher = value;
        }

        /// <summary>
        /// Plain boolean pass-through. The setter stores the flag without checking any other
        /// option.
        /// </summary>
        [Inspectable(nameof(option_windows_disable_sandbox), "Inspector_Tooltip_option_windows_disable_sandbox", 323, IsLocalised = false)]
        [Prefs("game.Windows.General.Options.disable_sandbox", int.MaxValue, "Disable file sandboxing", "ggs_disable_sandbox", ePrefType.boolean, new object[] { })]
        public bool option_windows_disable_sandbox
        {
            get => (Resource as GMWindowsOptions).option_windows_disable_sandbox;
            set => (Resource as GMWindowsOptions).option_windows_disable_sandbox = value;
        }
        #endregion


        /// <summary>
        /// The base constructor must run first because the property accessors read Resource, which
        /// the base class sets from _res.
        /// </summary>
        public GMWindowsOptionsAdapter(ResourceBase _res)
            : base(_res)
        {
            // Creating an adapter changes the resource: the stored display name is replaced by an
            // expanded form. The expansion runs three times in a row: the getter expands the
            // stored text once, this line expands it again, and the setter expands it a third time
            // before storing it. For example, stored "X" becomes Expand(Expand(Expand("X"))).
            this.option_windows_display_name = Core.Utils.MacroExpansion.Expand(this.option_windows_display_name);
        }
    }
}
