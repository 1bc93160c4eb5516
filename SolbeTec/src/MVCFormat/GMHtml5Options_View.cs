/*
 * Gives read-only access to the same 28 HTML5 option values as GMHtml5Options_Controller, with
 * each getter reading the GMHtml5Options_Model in m_pObject at call time. There are no setters, so
 * there is no lock check, and no Inspectable or Prefs attributes are attached to these properties.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.Inspector;

namespace SolbeTec.MVCFormat
{
    public class GMHtml5Options_View : GMOptionsBase_View
    {
        /// <summary>
        /// As in the controller, the as cast makes this null for any other model type, and every
        /// getter below then throws NullReferenceException.
        /// </summary>
        private GMHtml5Options_Model objectModel => m_pObject as GMHtml5Options_Model;
        internal override Type      ModelType   => typeof (GMHtml5Options_Model);
        
        /// <summary>
        /// parent is this same instance typed as GMOptionsBase_View, and parentType names that base
        /// type.
        /// </summary>
        public Type              parentType => typeof (GMOptionsBase_View);
        public GMOptionsBase_View parent     => this;
        
        public string option_html5_browser_title => objectModel.option_html5_browser_title;

        public BuildVersion option_html5_version => objectModel.option_html5_version;
        
        public string option_html5_foldername => objectModel.option_html5_foldername;
        
        public string option_html5_outputname => objectModel.option_html5_outputname;
        
        public string option_html5_splash_png => objectModel.option_html5_splash_png;
        
        public bool option_html5_usesplash => objectModel.option_html5_usesplash;
        
        public bool option_html5_outputdebugtoconsole => objectModel.option_html5_outputdebugtoconsole;
        
        public bool option_html5_display_cursor => objectModel.option_html5_display_cursor;
        
        public bool option_html5_localrunalert => objectModel.option_html5_localrunalert;
        
        public string option_html5_index => objectModel.option_html5_index;
        
        public string option_html5_loadingbar => objectModel.option_html5_loadingbar;
        
        public string option_html5_jsprepend => objectModel.option_html5_jsprepend;
        
        public string option_html5_icon => objectModel.option_html5_icon;
        
        public bool option_html5_allow_fullscreen => objectModel.option_html5_allow_fullscreen;
        
        public bool option_html5_interpolate_pixels => objectModel.option_html5_interpolate_pixels;
        
        public bool option_html5_centregame => objectModel.option_html5_centregame;
        
        public bool option_html5_usebuiltinparticles => objectModel.option_html5_usebuiltinparticles;
        
        public bool option_html5_usebuiltinfont => objectModel.option_html5_usebuiltinfont;
        
        /// <summary>
        /// Returns the raw int from the model, with no mapping to a choice key and no range check.
        /// </summary>
        public int option_html5_webgl => objectModel.option_html5_webgl;
        
        public int option_html5_scale => objectModel.option_html5_scale;
        
        public string option_html5_texture_page => objectModel.option_html5_texture_page;
        
        public bool option_html5_use_facebook => objectModel.option_html5_use_facebook;
        
        public string option_html5_facebook_id => objectModel.option_html5_facebook_id;
        public string option_html5_facebook_app_display_name => objectModel.option_html5_facebook_app_display_name;
        
        public bool option_html5_flurry_enable => objectModel.option_html5_flurry_enable;
        public string option_html5_flurry_id => objectModel.option_html5_flurry_id;
        
        public bool option_html5_google_analytics_enable => objectModel.option_html5_google_analytics_enable;
        public string option_html5_google_tracking_id => objectModel.option_html5_google_tracking_id;
        
        /// <summary>
        /// Neither this view nor the controller caches values, so writes made through a controller
        /// show up here only when both were built on the same model instance.
        /// </summary>
        public GMHtml5Options_View(GMHtml5Options_Model _model) : base(_model) { }
        /// <summary>
        /// Hides the base Clone in the same way as the controller, and throws InvalidCastException
        /// if base.Clone returns another type.
        /// </summary>
        public new GMHtml5Options_View Clone() =>
            (GMHtml5Options_View)base.Clone();
    }
}
