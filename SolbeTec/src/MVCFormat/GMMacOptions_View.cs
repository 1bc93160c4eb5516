/*
 * Exposes the Mac build options held by a GMMacOptions_Model as read-only properties, on top of
 * what GMOptionsBase_View already offers. Each accessor reads straight through the private
 * objectModel cast at call time. The view keeps no copies of its own, so it reports whatever the
 * model holds at that moment. No setters are defined here.
 */
using System;
using SolbeTec.MVC;
using SolbeTec.Core.Utils;

namespace SolbeTec.MVCFormat
{
    // The View responds to changes in the Model to update values.
    public class GMMacOptions_View : GMOptionsBase_View
    {
        /// <summary>
        /// Casts the shared m_pObject on every read. If it holds anything other than a
        /// GMMacOptions_Model, the cast yields null and every accessor below throws a
        /// NullReferenceException.
        /// </summary>
        private GMMacOptions_Model objectModel { get { return m_pObject as GMMacOptions_Model; } }
        /// <summary>
        /// Names the model type this view pairs with. It is kept equal to the type that objectModel
        /// casts to.
        /// </summary>
        internal override Type ModelType { get { return typeof(GMMacOptions_Model); } }
        /// <summary>
        /// parentType names the base view type, while parent returns this same instance typed as
        /// that base. Callers can reach base members through it without writing a cast.
        /// </summary>
        public Type parentType { get { return typeof(GMOptionsBase_View); } }
        public GMOptionsBase_View parent { get { return this; } }

        //property accessors
        public string option_mac_display_name
        {
            // String options are returned exactly as the model stores them, so null or empty
            // values pass through unchanged.
            get { return objectModel.option_mac_display_name; }
        }

        public string option_mac_app_id
        {
            get { return objectModel.option_mac_app_id; }
        }

        public BuildVersion option_mac_version
        {
            get { return objectModel.option_mac_version; }
        }

        public string option_mac_output_dir
        {
            get { return objectModel.option_mac_output_dir; }
        }

        public string option_mac_team_id
        {
            get { return objectModel.option_mac_team_id; }
        }

        public string option_mac_signing_identity
        {
            get { return objectModel.option_mac_signing_identity; }
        }

        public string option_mac_copyright
        {
            get { return objectModel.option_mac_copyright; }
        }

        public string option_mac_splash_png
        {
            get { return objectModel.option_mac_splash_png; }
        }

        public string option_mac_icon_png
        {
            get { return objectModel.option_mac_icon_png; }
        }

        public bool option_mac_menu_dock
        {
            get { return objectModel.option_mac_menu_dock; }
        }

        public bool option_mac_display_cursor
        {
            get { return objectModel.option_mac_display_cursor; }
        }

        public bool option_mac_start_fullscreen
        {
            get { return objectModel.option_mac_start_fullscreen; }
        }

        public bool option_mac_allow_fullscreen
        {
            get { return objectModel.option_mac_allow_fullscreen; }
        }

        public bool option_mac_interpolate_pixels
        {
            get { return objectModel.option_mac_interpolate_pixels; }
        }

        public bool option_mac_vsync
        {
            get { return objectModel.option_mac_vsync; }
        }

        public bool option_mac_resize_window
        {
            get { return objectModel.option_mac_resize_window; }
        }

        public bool option_mac_enable_retina
        {
            get { return objectModel.option_mac_enable_retina; }
        }

        /// <summary>
        /// Returned as the model's raw int, with no range check at this level.
        /// </summary>
        public int option_mac_scale
        {
            get { return objectModel.option_mac_scale; }
        }

        public string option_mac_texture_page
        {
            get { return objectModel.option_mac_texture_page; }
        }

        public bool option_mac_build_app_store
        {
            get { return objectModel.option_mac_build_app_store; }
        }

        public bool option_mac_allow_incoming_network
        {
            get { return objectModel.option_mac_allow_incoming_network; }
        }

        public bool option_mac_allow_outgoing_network
        {
            get { return objectModel.option_mac_allow_outgoing_network; }
        }

        public string option_mac_app_category
        {
            get { return objectModel.option_mac_app_category; }
        }

        public bool option_mac_enable_steam
        {
            get { return objectModel.option_mac_enable_steam; }
        }

        public bool option_mac_disable_sandbox
        {
            get { return objectModel.option_mac_disable_sandbox; }
        }

        public bool option_mac_apple_sign_in
        {
            get { return objectModel.option_mac_apple_sign_in; }
        }

        public string option_mac_min_version
        {
            get { return objectModel.option_mac_min_version; }
        }

        #region Constructor / Clone
        /// <summary>
        /// Only hands the model to the base constructor. Nothing Mac-specific is set up, since
        /// every value is read from the model on demand.
        /// </summary>
        public GMMacOptions_View(GMMacOptions_Model _model)
            : base(_model)
        {
        }

        /// <summary>
        /// Hides the base Clone to give a typed result. The as cast returns null instead of
        /// throwing if the base produces some other type.
        /// </summary>
        public new GMMacOptions_View Clone()
        {
            return base.Clone() as GMMacOptions_View;
        }
        #endregion
    }
}
