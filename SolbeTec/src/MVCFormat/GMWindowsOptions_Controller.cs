/*
 * Exposes the Windows build settings held in a GMWindowsOptions_Model as editable properties for
 * the inspector and the preferences system, each tagged with a Prefs key path and an Inspectable
 * entry. Every getter reads straight from the model returned by objectModel. Every setter writes
 * through only while the model's locked flag is false, so a locked model keeps its values and the
 * caller gets no error or signal. The controller and GMWindowsOptions_View read the same model,
 * and the view property reaches the paired view through that model rather than through a field of
 * its own.
 */
using System;
using System.IO;
using SolbeTec.Core;
using SolbeTec.Inspector;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using System.ComponentModel;

namespace SolbeTec.MVCFormat
{
    /// <summary>
    /// The class entry's number sits below those of its properties, which start at 1006 and rise by
    /// 11 in declaration order up to 1314; a new property that follows the pattern would take the
    /// next step after 1314.
    /// </summary>
    [Inspectable("GMWindowsOptions", null, 977, IsLocalised = false)]
    public class GMWindowsOptions_Controller : GMOptionsBase_Controller
    {
        /// <summary>
        /// Casts the shared m_pObject with as, so it yields null when the base holds some other
        /// object; every getter and setter below then throws a NullReferenceException instead of
        /// returning a default.
        /// </summary>
        private GMWindowsOptions_Model objectModel
        {
            get { return m_pObject as GMWindowsOptions_Model; }
        }
        /// <summary>
        /// Matches the cast in objectModel and the view's own ModelType, so controller and view
        /// expect the same model type.
        /// </summary>
        internal override Type ModelType
        {
            get
            {
                return typeof(GMWindowsOptions_Model);
            }
        }
        /// <summary>
        /// Looked up through the model on each read, so it follows whatever view the model
        /// currently points to; the as cast gives null if that view is not a GMWindowsOptions_View.
        /// </summary>
        public GMWindowsOptions_View view
        {
            get { return m_pObject.view as GMWindowsOptions_View; }
        }
        /// <summary>
        /// parentType names the base controller type while parent returns this same instance, so
        /// walking up to the parent gives the current object seen through the base type, not a
        /// separate object.
        /// </summary>
        public Type parentType
        {
            get { return typeof(GMOptionsBase_Controller); }
        }
        public GMOptionsBase_Controller parent
        {
            get { return this; }
        }

        
        /// <summary>
        /// All setters in this class follow the same rule: the value is stored only while
        /// objectModel.locked is false, and otherwise the assignment is dropped with no exception.
        /// For example, with locked true, setting a new display name leaves the getter returning
        /// the old one.
        /// </summary>
        [Prefs("game.Windows.General.Product Information.display_name", 0x7FFFFFFF, "Display Name", "ggs_displayname", ePrefType.text_string, new Object[] { }), Inspectable("option_windows_display_name", "Inspector_Tooltip_option_windows_display_name", 1006, IsLocalised = false)]
        public String option_windows_display_name
        {
            // The getter ignores the lock, so reads work on locked and unlocked models alike.
            get { return objectModel.option_windows_display_name; }
            set
            {
                // The lock is tested on each set rather than once, so a model locked after this
                // controller was built still refuses later writes.
                if (!objectModel.locked)
                {
                    objectModel.option_windows_display_name = value;
                }
            }
        }

        /// <summary>
        /// No path or extension check happens here, so any string, empty or null included, reaches
        /// the model when unlocked.
        /// </summary>
        [Prefs("game.Windows.General.Product Information.exe_name", 0x7FFFFFFF, "Executable Name", "ggs_exename", ePrefType.text_string, new Object[] { }), Inspectable("option_windows_executable_name", "Inspector_Tooltip_option_windows_executable_name", 1017, IsLocalised = false)]
        public String option_windows_executable_name
        {
            get { return objectModel.option_windows_executable_name; }
            set
            {
                if (!objectModel.locked)
                {
                    objectModel.option_windows_executable_name = value;
                }
            }
        }

        /// <summary>
        /// Typed as BuildVersion although its pref type is text_string, and its argument list holds
        /// a single 4 where the other text fields have empty lists. The setter passes the given
        /// object straight to the model.
        /// </summary>
        [Prefs("game.Windows.General.Product Information.version", 0x7FFFFFFF, "Version", "ggs_version", ePrefType.text_string, new Object[] { 4 }), Inspectable("option_windows_version", "Inspector_Tooltip_option_windows_version", 1028, IsLocalised = false)]
        public BuildVersion option_windows_version
        {
            get { return objectModel.option_windows_version; }
            set
            {
                if (!objectModel.locked)
                {
                    objectModel.option_windows_version = value;
                }
            }
        }

        /// <summary>
        /// The product information strings share the game.Windows.General.Product Information key
        /// prefix, so they sit together in the preference tree.
        /// </summary>
        [Prefs("game.Windows.General.Product Information.company_info", 0x7FFFFFFF, "Company Info", "ggs_company", ePrefType.text_string, new Object[] { }), Inspectable("option_windows_company_info", "Inspector_Tooltip_option_windows_company_info", 1039, IsLocalised = false)]
        public String option_windows_company_info
        {
            get { return objectModel.option_windows_company_info; }
            set
            {
                if (!objectModel.locked)
                {
                    objectModel.option_windows_company_info = value;
                }
            }
        }

        [Prefs("game.Windows.General.Product Information.product_info", 0x7FFFFFFF, "Product Info", "ggs_product", ePrefType.text_string, new Object[] { }), Inspectable("option_windows_product_info", "Inspector_Tooltip_option_windows_product_info", 1050, IsLocalised = false)]
        public String option_windows_product_info
        {
            get { return objectModel.option_windows_product_info; }
            set
            {
                if (!objectModel.locked)
                {
                    objectModel.option_windows_product_info = value;
                }
            }
        }

        [Prefs("game.Windows.General.Product Information.copyright_info", 0x7FFFFFFF, "Copyright Info", "ggs_copyright", ePrefType.text_string, new Object[] { }), Inspectable("option_windows_copyright_info", "Inspector_Tooltip_option_windows_copyright_info", 1061, IsLocalised = false)]
        public String option_windows_copyright_info
        {
            get { return objectModel.option_windows_copyright_info; }
            set
            {
                if (!objectModel.locked)
                {
                    objectModel.option_windows_copyright_info = value;
                }
            }
        }

        /// <summary>
        /// The inspector name ends in _description_info while the Prefs key ends in .description,
        /// so a search by one name will not find the other.
        /// </summary>
        [Prefs("game.Windows.General.Product Information.description", 0x7FFFFFFF, "Description", "ggs_description", ePrefType.text_string, new Object[] { }), Inspectable("option_windows_description_info", "Inspector_Tooltip_option_windows_description_info", 1072, IsLocalised = false)]
        public String option_windows_description_info
        {
            get { return objectModel.option_windows_description_info; }
            set
            {
                if (!objectModel.locked)
                {
                    objectModel.option_windows_description_info = value;
                }
            }
        }

        /// <summary>
        /// Boolean settings such as this one use ePrefType.boolean with an empty argument list.
        /// </summary>
        [Prefs("game.Windows.Graphics.Options.display_cursor", 0x7FFFFFFF, "Display the cursor", "ggs_display_cursor", ePrefType.boolean, new Object[] { }), Inspectable("option_windows_display_cursor", "Inspector_Tooltip_option_windows_display_cursor", 1083, IsLocalised = false)]
        public Boolean option_windows_display_cursor
        {
            get { return objectModel.option_windows_display_cursor; }
            set
            {
                if (!objectModel.locked)
                {
                    objectModel.option_windows_display_cursor = value;
                }
            }
        }

        /// <summary>
        /// Its Prefs argument list is the longest here: two -1 entries, a relative icon path, an
        /// extension string, a false flag, a second name and an ImageFormat value. The splash and
        /// installer image entries carry shorter lists.
        /// </summary>
        [Prefs("game.Windows.Images.game_icon", 0x7FFFFFFF, "Game Icon", "ggs_icon", ePrefType.image_path, new Object[] { -1, -1, "icons\\icon.ico", "ico", false, "icon", ImageFormat.ICO }), Inspectable("option_windows_icon", "Inspector_Tooltip_option_windows_icon", 1094, IsLocalised = false)]
        public String option_windows_icon
        {
            get { return objectModel.option_windows_icon; }
            set
            {
                if (!objectModel.locked)
                {
                    objectModel.option_windows_icon = value;
                }
            }
        }

        /// <summary>
        /// Stored as an int while the Enum entry lists two string ids. The setter does not limit
        /// the value to that count, so any int, negative included, goes to the model when unlocked.
        /// </summary>
        [Prefs("game.Windows.General.Options.save_location", 0x7FFFFFFF, "Save Location", "ggs_save_location", ePrefType.Enum, new Object[] { "ggs_windows_save_localappdata", "ggs_windows_save_appdata" }), Inspectable("option_windows_save_location", "Inspector_Tooltip_option_windows_save_location", 1105, IsLocalised = false)]
        public int option_windows_save_location
        {
            get { return objectModel.option_windows_save_location; }
            set
            {
                if (!objectModel.locked)
                {
                    objectModel.option_windows_save_location = value;
                }
            }
        }

        /// <summary>
        /// Holds only the image path; whether a splash is used is the separate
        /// option_windows_use_splash flag, which this setter does not touch.
        /// </summary>
        [Prefs("game.Windows.Images.splash_screen", 0x7FFFFFFF, "Splash Screen", "ggs_splash_screen", ePrefType.image_path, new Object[] { -1, -1, "splash\\splash.png" }), Inspectable("option_windows_splash_screen", "Inspector_Tooltip_option_windows_splash_screen", 1116, IsLocalised = false)]
        public String option_windows_splash_screen
        {
            get { return objectModel.option_windows_splash_screen; }
            set
            {
                if (!objectModel.locked)
                {
                    objectModel.option_windows_splash_screen = value;
                }
            }
        }

        [Prefs("game.Windows.Images.display_splash", 0x7FFFFFFF, "Display Splash Screen", "ggs_use_splash_screen", ePrefType.boolean, new Object[] { }), Inspectable("option_windows_use_splash", "Inspector_Tooltip_option_windows_use_splash", 1127, IsLocalised = false)]
        public Boolean option_windows_use_splash
        {
            get { return objectModel.option_windows_use_splash; }
            set
            {
                if (!objectModel.locked)
                {
                    objectModel.option_windows_use_splash = value;
                }
            }
        }

        /// <summary>
        /// Start-in-fullscreen and allow-switching are independent flags; setting one never changes
        /// the other.
        /// </summary>
        [Prefs("game.Windows.Graphics.Options.start_fullscreen", 0x7FFFFFFF, "Start in fullscreen mode", "ggs_start_fullscreen", ePrefType.boolean, new Object[] { }), Inspectable("option_windows_start_fullscreen", "Inspector_Tooltip_option_windows_start_fullscreen", 1138, IsLocalised = false)]
        public Boolean option_windows_start_fullscreen
        {
            get { return objectModel.option_windows_start_fullscreen; }
            set
            {
                if (!objectModel.locked)
                {
                    objectModel.option_windows_start_fullscreen = value;
                }
            }
        }

        [Prefs("game.Windows.Graphics.Options.allow_fullscreen", 0x7FFFFFFF, "Allow switching to fullscreen", "ggs_allow_fullscreen", ePrefType.boolean, new Object[] { }), Inspectable("option_windows_allow_fullscreen_switching", "Inspector_Tooltip_option_windows_allow_fullscreen_switching", 1149, IsLocalised = false)]
        public Boolean option_windows_allow_fullscreen_switching
        {
            get { return objectModel.option_windows_allow_fullscreen_switching; }
            set
            {
                if (!objectModel.locked)
                {
                    objectModel.option_windows_allow_fullscreen_switching = value;
                }
            }
        }

        [Prefs("game.Windows.Graphics.Options.interpolate_pixels", 0x7FFFFFFF, "Interpolate colours between pixels", "ggs_interpolate_pixels", ePrefType.boolean, new Object[] { }), Inspectable("option_windows_interpolate_pixels", "Inspector_Tooltip_option_windows_interpolate_pixels", 1160, IsLocalised = false)]
        public Boolean option_windows_interpolate_pixels
        {
            get { return objectModel.option_windows_interpolate_pixels; }
            set
            {
                if (!objectModel.locked)
                {
                    objectModel.option_windows_interpolate_pixels = value;
                }
            }
        }

        [Prefs("game.Windows.Graphics.Options.vsync", 0x7FFFFFFF, "Use synchronization to avoid tearing", "ggs_vsync", ePrefType.boolean, new Object[] { }), Inspectable("option_windows_vsync", "Inspector_Tooltip_option_windows_vsync", 1171, IsLocalised = false)]
        public Boolean option_windows_vsync
        {
            get { return objectModel.option_windows_vsync; }
            set
            {
                if (!objectModel.locked)
                {
                    objectModel.option_windows_vsync = value;
                }
            }
        }

        [Prefs("game.Windows.Graphics.Options.resize_window", 0x7FFFFFFF, "Allow the player to resize the game window", "ggs_player_resize_window", ePrefType.boolean, new Object[] { }), Inspectable("option_windows_resize_window", "Inspector_Tooltip_option_windows_resize_window", 1182, IsLocalised = false)]
        public Boolean option_windows_resize_window
        {
            get { return objectModel.option_windows_resize_window; }
            set
            {
                if (!objectModel.locked)
                {
                    objectModel.option_windows_resize_window = value;
                }
            }
        }

        [Prefs("game.Windows.Graphics.Options.borderless", 0x7FFFFFFF, "Borderless window", "ggs_borderless", ePrefType.boolean, new Object[] { }), Inspectable("option_windows_borderless", "Inspector_Tooltip_option_windows_borderless", 1193, IsLocalised = false)]
        public Boolean option_windows_borderless
        {
            get { return objectModel.option_windows_borderless; }
            set
            {
                if (!objectModel.locked)
                {
                    objectModel.option_windows_borderless = value;
                }
            }
        }

        /// <summary>
        /// Like the save location, an int paired with a two-entry Enum list, and any int is stored
        /// unchecked.
        /// </summary>
        [Prefs("game.Windows.Graphics.Options.scale", 0x7FFFFFFF, "Scaling", "ggs_scaling", ePrefType.Enum, new Object[] { "ggs_graphics_scale_keepaspectratio", "ggs_graphics_scale_fullscale" }), Inspectable("option_windows_scale", "Inspector_Tooltip_option_windows_scale", 1204, IsLocalised = false)]
        public int option_windows_scale
        {
            get { return objectModel.option_windows_scale; }
            set
            {
                if (!objectModel.locked)
                {
                    objectModel.option_windows_scale = value;
                }
            }
        }

        [Prefs("game.Windows.General.Options.copy_runner", 0x7FFFFFFF, "Copy runner exe to output folder", "ggs_copy_runner_to_dest", ePrefType.boolean, new Object[] { }), Inspectable("option_windows_copy_exe_to_dest", "Inspector_Tooltip_option_windows_copy_exe_to_dest", 1215, IsLocalised = false)]
        public Boolean option_windows_copy_exe_to_dest
        {
            get { return objectModel.option_windows_copy_exe_to_dest; }
            set
            {
                if (!objectModel.locked)
                {
                    objectModel.option_windows_copy_exe_to_dest = value;
                }
            }
        }

        /// <summary>
        /// Typed text_int with an empty argument list; the int setter accepts any value, negative
        /// included, with no range check here.
        /// </summary>
        [Prefs("game.Windows.General.Options.sleep_margin", 0x7FFFFFFF, "Sleep Margin in ms", "ggs_sleep_margin_windows", ePrefType.text_int, new Object[] { }), Inspectable("option_windows_sleep_margin", "Inspector_Tooltip_option_windows_sleep_margin", 1226, IsLocalised = false)]
        public int option_windows_sleep_margin
        {
            get { return objectModel.option_windows_sleep_margin; }
            set
            {
                if (!objectModel.locked)
                {
                    objectModel.option_windows_sleep_margin = value;
                }
            }
        }

        /// <summary>
        /// Kept as a string, not a number. The argument list starts with "windows" followed by six
        /// size strings from 256x256 to 8192x8192, but the setter stores any string it is given.
        /// </summary>
        [Prefs("game.Windows.Graphics.Options.texture_page", 0x7FFFFFFF, "Texture Page Size", "ggs_texturepage_size", ePrefType.texture_page_gadget, new Object[] { "windows", "256x256", "512x512", "1024x1024", "2048x2048", "4096x4096", "8192x8192" }), Inspectable("option_windows_texture_page", "Inspector_Tooltip_option_windows_texture_page", 1237, IsLocalised = false)]
        public String option_windows_texture_page
        {
            get { return objectModel.option_windows_texture_page; }
            set
            {
                if (!objectModel.locked)
                {
                    objectModel.option_windows_texture_page = value;
                }
            }
        }

        /// <summary>
        /// Unlike the -1 pairs on the icon and splash entries, both installer images carry fixed
        /// positive numbers plus a bmp extension string.
        /// </summary>
        [Prefs("game.Windows.Installer.Images.installer_finished", 0x7FFFFFFF, "Installer Finished Image", "ggs_installer_finished_image", ePrefType.image_path, new Object[] { 164, 314, "installer\\finished.bmp", "bmp" }), Inspectable("option_windows_installer_finished", "Inspector_Tooltip_option_windows_installer_finished", 1248, IsLocalised = false)]
        public String option_windows_installer_finished
        {
            get { return objectModel.option_windows_installer_finished; }
            set
            {
                if (!objectModel.locked)
                {
                    objectModel.option_windows_installer_finished = value;
                }
            }
        }

        [Prefs("game.Windows.Installer.Images.installer_header", 0x7FFFFFFF, "Installer Header Image", "ggs_installer_header_image", ePrefType.image_path, new Object[] { 150, 57, "installer\\header.bmp", "bmp" }), Inspectable("option_windows_installer_header", "Inspector_Tooltip_option_windows_installer_header", 1259, IsLocalised = false)]
        public String option_windows_installer_header
        {
            get { return objectModel.option_windows_installer_header; }
            set
            {
                if (!objectModel.locked)
                {
                    objectModel.option_windows_installer_header = value;
                }
            }
        }

        /// <summary>
        /// The license and NSI script use ePrefType.text_filename rather than image_path, and their
        /// argument lists are empty.
        /// </summary>
        [Prefs("game.Windows.Installer.license", 0x7FFFFFFF, "License Agreement", "ggs_license_agreement", ePrefType.text_filename, new Object[] { }), Inspectable("option_windows_license", "Inspector_Tooltip_option_windows_license", 1270, IsLocalised = false)]
        public String option_windows_license
        {
            get { return objectModel.option_windows_license; }
            set
            {
                if (!objectModel.locked)
                {
                    objectModel.option_windows_license = value;
                }
            }
        }

        [Prefs("game.Windows.Installer.nsis_file", 0x7FFFFFFF, "Installer NSI Script", "ggs_installer_nsi_script", ePrefType.text_filename, new Object[] { }), Inspectable("option_windows_nsis_file", "Inspector_Tooltip_option_windows_nsis_file", 1281, IsLocalised = false)]
        public String option_windows_nsis_file
        {
            get { return objectModel.option_windows_nsis_file; }
            set
            {
                if (!objectModel.locked)
                {
                    objectModel.option_windows_nsis_file = value;
                }
            }
        }
		
		/// <summary>
		/// Keyed as game.Windows.General.Options.enable, with no steam in the last segment, though
		/// its label and ids name Steam; look it up by this exact key.
		/// </summary>
		[Prefs("game.Windows.General.Options.enable", 0x7FFFFFFF, "Enable Steam", "ggs_enable_steam", ePrefType.boolean, new Object[] { }), Inspectable("option_windows_enable_steam", "Inspector_Tooltip_option_windows_enable_steam", 1292, IsLocalised = false)]
        public Boolean option_windows_enable_steam
        {
            get { return objectModel.option_windows_enable_steam; }
            set
            {
                if (!objectModel.locked)
                {
                    objectModel.option_windows_enable_steam = value;
                }
            }
        }

        /// <summary>
        /// Set on its own. The setter does not consult option_windows_enable_steam, so this can be
        /// true while Steam is disabled.
        /// </summary>
        [Prefs("game.Windows.General.Options.steam_use_alternative_launcher", 0x7FFFFFFF, "Use Steam alternative launcher", "ggs_steam_alternative_launcher", ePrefType.boolean, new Object[] { }), Inspectable("option_windows_steam_use_alternative_launcher", "Inspector_Tooltip_option_windows_steam_use_alternative_launcher", 1303, IsLocalised = false)]
        public Boolean option_windows_steam_use_alternative_launcher
        {
            get { return objectModel.option_windows_steam_use_alternative_launcher; }
            set
            {
                if (!objectModel.locked)
                {
                    objectModel.option_windows_steam_use_alternative_launcher = value;
                }
            }
        }

        [Prefs("game.Windows.General.Options.disable_sandbox", 0x7FFFFFFF, "Disable file sandboxing", "ggs_disable_sandbox", ePrefType.boolean, new Object[] { }), Inspectable("option_windows_disable_sandbox", "Inspector_Tooltip_option_windows_disable_sandbox", 1314, IsLocalised = false)]
        public Boolean option_windows_disable_sandbox
        {
            get { return objectModel.option_windows_disable_sandbox; }
            set
            {
                if (!objectModel.locked)
                {
                    objectModel.option_windows_disable_sandbox = value;
                }
            }
        }

        /// <summary>
        /// The parameter type fixes the model kind at compile time, but a null model is passed on
        /// to the base unchecked.
        /// </summary>
        public GMWindowsOptions_Controller(GMWindowsOptions_Model _model) : base(_model)
        {
        }

        /// <summary>
        /// Hides the base Clone with new rather than overriding it, so only calls made through a
        /// GMWindowsOptions_Controller reference reach this cast. The explicit cast throws
        /// InvalidCastException if the base returns another type.
        /// </summary>
        public new GMWindowsOptions_Controller Clone()
        {
            return (GMWindowsOptions_Controller)base.Clone();
        }
    }
}
