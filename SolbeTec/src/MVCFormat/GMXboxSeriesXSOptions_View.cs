/*
 * Exposes a read-only view of an Xbox Series X|S options model. Every public option property
 * forwards to the property of the same name on the model found in the inherited m_pObject field.
 * Nothing is cached or copied here, so each read returns the model's value at the moment of the
 * call. ModelType fixes which model class this view wraps, and Clone casts the base class's clone
 * back to this view type.
 */
using System;

namespace SolbeTec.MVCFormat
{
    public class GMXboxSeriesXSOptions_View : GMOptionsBase_View
    {
        /// <summary>
        /// Casts the inherited m_pObject with 'as': if it holds anything other than a
        /// GMXboxSeriesXSOptions_Model the result is null, and every forwarding getter below then
        /// throws NullReferenceException on first use.
        /// </summary>
        private GMXboxSeriesXSOptions_Model objectModel { get { return m_pObject as GMXboxSeriesXSOptions_Model; } }
        /// <summary>
        /// Names the same type that objectModel casts to, so the two must change together.
        /// </summary>
        internal override Type ModelType { get { return typeof(GMXboxSeriesXSOptions_Model); } }
        /// <summary>
        /// Always the base view type, whatever the runtime type, so callers inspecting it get
        /// GMOptionsBase_View rather than this subclass.
        /// </summary>
        public Type parentType
        {
            get { return typeof(GMOptionsBase_View); }
        }
        /// <summary>
        /// Returns this same instance typed as the base view; no new object is made, so reads
        /// through it reach the same model.
        /// </summary>
        public GMOptionsBase_View parent
        {
            get { return ((GMOptionsBase_View)this); }
        }
        /// <summary>
        /// Each string option reads the model on every access, and a null held by the model is
        /// passed through as it is.
        /// </summary>
        public string option_xboxseriesxs_display_name
        {
            get { return this.objectModel.option_xboxseriesxs_display_name; }
        }
        public string option_xboxseriesxs_description
        {
            get { return this.objectModel.option_xboxseriesxs_description; }
        }
        public string option_xboxseriesxs_publisher
        {
            get { return this.objectModel.option_xboxseriesxs_publisher; }
        }
        public string option_xboxseriesxs_publisher_display_name
        {
            get { return this.objectModel.option_xboxseriesxs_publisher_display_name; }
        }
        /// <summary>
        /// Hands back whatever the model's getter returns; whether that is a shared instance or a
        /// copy depends on BuildVersion, not on this getter.
        /// </summary>
        public SolbeTec.Core.Utils.BuildVersion option_xboxseriesxs_version
        {
            get { return this.objectModel.option_xboxseriesxs_version; }
        }
        public string option_xboxseriesxs_product_id
        {
            get { return this.objectModel.option_xboxseriesxs_product_id; }
        }
        public string option_xboxseriesxs_title_id
        {
            get { return this.objectModel.option_xboxseriesxs_title_id; }
        }
        public string option_xboxseriesxs_service_config_id
        {
            get { return this.objectModel.option_xboxseriesxs_service_config_id; }
        }
        public string option_xboxseriesxs_program_id
        {
            get { return this.objectModel.option_xboxseriesxs_program_id; }
        }
        public string option_xboxseriesxs_store_id
        {
            get { return this.objectModel.option_xboxseriesxs_store_id; }
        }
        public string option_xboxseriesxs_msaappid
        {
            get { return this.objectModel.option_xboxseriesxs_msaappid; }
        }
        public string option_xboxseriesxs_content_id
        {
            get { return this.objectModel.option_xboxseriesxs_content_id; }
        }
        public string option_xboxseriesxs_ekbid
        {
            get { return this.objectModel.option_xboxseriesxs_ekbid; }
        }
        public string option_xboxseriesxs_playfab_party_id
        {
            get { return this.objectModel.option_xboxseriesxs_playfab_party_id; }
        }
        public bool option_xboxseriesxs_simplified_user_model
        {
            get { return this.objectModel.option_xboxseriesxs_simplified_user_model; }
        }
        public bool option_xboxseriesxs_require_xbox_live
        {
            get { return this.objectModel.option_xboxseriesxs_require_xbox_live; }
        }
        public bool option_xboxseriesxs_require_game_chat
        {
            get { return this.objectModel.option_xboxseriesxs_require_game_chat; }
        }
        /// <summary>
        /// Passed through with no range check, so zero or negative counts held by the model reach
        /// callers unchanged.
        /// </summary>
        public int option_xboxseriesxs_game_chat_slots
        {
            get { return this.objectModel.option_xboxseriesxs_game_chat_slots; }
        }
        public bool option_xboxseriesxs_require_audio_recording
        {
            get { return this.objectModel.option_xboxseriesxs_require_audio_recording; }
        }
        public int option_xboxseriesxs_stats_system
        {
            get { return this.objectModel.option_xboxseriesxs_stats_system; }
        }
        public string option_xboxseriesxs_service_config_manifest
        {
            get { return this.objectModel.option_xboxseriesxs_service_config_manifest; }
        }
        public string option_xboxseriesxs_network_config_manifest
        {
            get { return this.objectModel.option_xboxseriesxs_network_config_manifest; }
        }
        public string option_xboxseriesxs_splash_screen
        {
            get { return this.objectModel.option_xboxseriesxs_splash_screen; }
        }
        public SolbeTec.Core.Utils.Colour option_xboxseriesxs_splash_screen_colour
        {
            get { return this.objectModel.option_xboxseriesxs_splash_screen_colour; }
        }
        public string option_xboxseriesxs_logo_store
        {
            get { return this.objectModel.option_xboxseriesxs_logo_store; }
        }
        public string option_xboxseriesxs_logo_small
        {
            get { return this.objectModel.option_xboxseriesxs_logo_small; }
        }
        public string option_xboxseriesxs_logo_medium
        {
            get { return this.objectModel.option_xboxseriesxs_logo_medium; }
        }
        public string option_xboxseriesxs_logo_large
        {
            get { return this.objectModel.option_xboxseriesxs_logo_large; }
        }
        public SolbeTec.Core.Utils.Colour option_xboxseriesxs_logo_background_colour
        {
            get { return this.objectModel.option_xboxseriesxs_logo_background_colour; }
        }
        public int option_xboxseriesxs_foreground_text
        {
            get { return this.objectModel.option_xboxseriesxs_foreground_text; }
        }
        public bool option_xboxseriesxs_interpolate_pixels
        {
            get { return this.objectModel.option_xboxseriesxs_interpolate_pixels; }
        }
        public int option_xboxseriesxs_scale
        {
            get { return this.objectModel.option_xboxseriesxs_scale; }
        }
        public string option_xboxseriesxs_texture_page
        {
            get { return this.objectModel.option_xboxseriesxs_texture_page; }
        }
        public bool option_xboxseriesxs_support_4k_one_x
        {
            get { return this.objectModel.option_xboxseriesxs_support_4k_one_x; }
        }
        public bool option_xboxseriesxs_support_4k_one_s
        {
            get { return this.objectModel.option_xboxseriesxs_support_4k_one_s; }
        }
        public string option_xboxseriesxs_languages
        {
            get { return this.objectModel.option_xboxseriesxs_languages; }
        }
        /// <summary>
        /// Hands the model to the base constructor; the getters find it again only through
        /// m_pObject, so they work only while that field holds this model.
        /// </summary>
        public GMXboxSeriesXSOptions_View(GMXboxSeriesXSOptions_Model _model) : base(_model) { }
        /// <summary>
        /// 'new' hides the base Clone rather than overriding it, so a call through a
        /// GMOptionsBase_View reference still runs the base method and gets the base type. The cast
        /// throws InvalidCastException if base.Clone returns an object that is not this view type.
        /// </summary>
        new public GMXboxSeriesXSOptions_View Clone() { return (GMXboxSeriesXSOptions_View)base.Clone(); }
    }
}
