/*
 * Gives read-only access to the same GMWindowsOptions_Model settings that the controller edits. It
 * has one getter per option and no setters, so nothing here changes the model or consults its
 * locked flag. Each getter reads the model afresh through objectModel, so changes made through the
 * controller show up at once.
 */
using System;
using SolbeTec.Core;
using SolbeTec.Core.Utils;

namespace SolbeTec.MVCFormat
{
    public class GMWindowsOptions_View : GMOptionsBase_View
    {
        /// <summary>
        /// The as cast yields null for any other model type, and every getter below then throws a
        /// NullReferenceException.
        /// </summary>
        private GMWindowsOptions_Model objectModel
        {
            get { return m_pObject as GMWindowsOptions_Model; }
        }
        internal override System.Type ModelType
        {
            get
            {
                return typeof(GMWindowsOptions_Model);
            }
        }
        /// <summary>
        /// parent returns this same instance, typed as the base view named by parentType.
        /// </summary>
        public System.Type parentType
        {
            get { return typeof(GMOptionsBase_View); }
        }
        public GMOptionsBase_View parent
        {
            get { return this; }
        }
        
        /// <summary>
        /// Each getter returns the model's value directly, locked or not.
        /// </summary>
        public String option_windows_display_name
        {
            get { return objectModel.option_windows_display_name; }
        }

        public String option_windows_executable_name
        {
            get { return objectModel.option_windows_executable_name; }
        }

        public BuildVersion option_windows_version
        {
            get { return objectModel.option_windows_version; }
        }

        public String option_windows_company_info
        {
            get { return objectModel.option_windows_company_info; }
        }

        public String option_windows_product_info
        {
            get { return objectModel.option_windows_product_info; }
        }

        public String option_windows_copyright_info
        {
            get { return objectModel.option_windows_copyright_info; }
        }

        public String option_windows_description_info
        {
            get { return objectModel.option_windows_description_info; }
        }

        public Boolean option_windows_display_cursor
        {
            get { return objectModel.option_windows_display_cursor; }
        }

        public String option_windows_icon
        {
            get { return objectModel.option_windows_icon; }
        }

        /// <summary>
        /// Returns the raw int as the model holds it, with no mapping to an Enum name.
        /// </summary>
        public int option_windows_save_location
        {
            get { return objectModel.option_windows_save_location; }
        }

        public String option_windows_splash_screen
        {
            get { return objectModel.option_windows_splash_screen; }
        }

        public Boolean option_windows_use_splash
        {
            get { return objectModel.option_windows_use_splash; }
        }

        public Boolean option_windows_start_fullscreen
        {
            get { return objectModel.option_windows_start_fullscreen; }
        }

        public Boolean option_windows_allow_fullscreen_switching
        {
            get { return objectModel.option_windows_allow_fullscreen_switching; }
        }

        public Boolean option_windows_interpolate_pixels
        {
            get { return objectModel.option_windows_interpolate_pixels; }
        }

        public Boolean option_windows_vsync
        {
            get { return objectModel.option_windows_vsync; }
        }

        public Boolean option_windows_resize_window
        {
            get { return objectModel.option_windows_resize_window; }
        }

        public Boolean option_windows_borderless
        {
            get { return objectModel.option_windows_borderless; }
        }

        public int option_windows_scale
        {
            get { return objectModel.option_windows_scale; }
        }

        public Boolean option_windows_copy_exe_to_dest
        {
            get { return objectModel.option_windows_copy_exe_to_dest; }
        }

        public int option_windows_sleep_margin
        {
            get { return objectModel.option_windows_sleep_margin; }
        }

        /// <summary>
        /// Returns the size string as stored, not a parsed number.
        /// </summary>
        public String option_windows_texture_page
        {
            get { return objectModel.option_windows_texture_page; }
        }

        public String option_windows_installer_finished
        {
            get { return objectModel.option_windows_installer_finished; }
        }

        public String option_windows_installer_header
        {
            get { return objectModel.option_windows_installer_header; }
        }

        public String option_windows_license
        {
            get { return objectModel.option_windows_license; }
        }

        public String option_windows_nsis_file
        {
            get { return objectModel.option_windows_nsis_file; }
        }
		
		public Boolean option_windows_enable_steam
        {
            get { return objectModel.option_windows_enable_steam; }
        }

        public Boolean option_windows_steam_use_alternative_launcher
        {
            get { return objectModel.option_windows_steam_use_alternative_launcher; }
        }

        public Boolean option_windows_disable_sandbox
        {
            get { return objectModel.option_windows_disable_sandbox; }
        }

        /// <summary>
        /// A null model is passed on to the base unchecked and only fails at the first getter call.
        /// </summary>
        public GMWindowsOptions_View(GMWindowsOptions_Model _model) : base(_model)
        {
        }

        /// <summary>
        /// Hidden with new rather than overridden, so calls through a GMOptionsBase_View reference
        /// skip this cast. The explicit cast throws InvalidCastException if the base returns
        /// another type.
        /// </summary>
        public new GMWindowsOptions_View Clone()
        {
            return (GMWindowsOptions_View)base.Clone();
        }
    }
}
