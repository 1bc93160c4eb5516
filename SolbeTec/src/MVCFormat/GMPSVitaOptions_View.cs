/*
 * Gives read-only access to the same PS Vita options as the controller, each property returning
 * the GMPSVitaOptions_Model value unchanged on every call. Without setters or attributes, it never
 * consults the model's locked flag and carries no inspector or preference metadata. It reaches the
 * model through the inherited m_pObject cast with as, so a model of any other type makes every
 * getter throw NullReferenceException.
 */
using System;
using SolbeTec.MVC;
using SolbeTec.Inspector;
using SolbeTec.Core.Utils;

namespace SolbeTec.MVCFormat
{
    public class GMPSVitaOptions_View : GMOptionsBase_View
    {
        private GMPSVitaOptions_Model objectModel
        {
            get { return m_pObject as GMPSVitaOptions_Model; }
        }

        internal override Type ModelType { get { return typeof(GMPSVitaOptions_Model); } }

        /// <summary>
        /// Returns a fixed base view type that does not depend on the instance.
        /// </summary>
        public Type parentType
        {
            get { return typeof(GMOptionsBase_View);}
        }

        /// <summary>
        /// Returns this instance typed as GMOptionsBase_View rather than a distinct parent, so
        /// members hidden with new resolve to the base versions through it.
        /// </summary>
        public new GMOptionsBase_View parent
        {
            get
            {
                return (GMOptionsBase_View)this;
            }
        }

        /// <summary>
        /// Reads from the model on each call with nothing cached, so the value reflects any change
        /// already made through the controller.
        /// </summary>
        public BuildVersion option_psvita_version
        {
            get { return objectModel.option_psvita_version; }
        }

        public string option_psvita_package_id
        {
            get { return objectModel.option_psvita_package_id; }
        }

        public string option_psvita_passcode
        {
            get { return objectModel.option_psvita_passcode; }
        }

        public string option_psvita_comms_id
        {
            get { return objectModel.option_psvita_comms_id; }
        }

        public string option_psvita_comms_sig
        {
            get { return objectModel.option_psvita_comms_sig; }
        }

        public string option_psvita_comms_pass
        {
            get { return objectModel.option_psvita_comms_pass; }
        }

        public string option_psvita_company
        {
            get { return objectModel.option_psvita_company; }
        }

        public string option_psvita_product
        {
            get { return objectModel.option_psvita_product; }
        }

        public string option_psvita_copyright
        {
            get { return objectModel.option_psvita_copyright; }
        }

        public string option_psvita_description
        {
            get { return objectModel.option_psvita_description; }
        }

        public string option_psvita_splash_screen
        {
            get { return objectModel.option_psvita_splash_screen; }
        }

        public string option_psvita_background
        {
            get { return objectModel.option_psvita_background; }
        }

        public string option_psvita_startup
        {
            get { return objectModel.option_psvita_startup; }
        }

        public bool option_psvita_interpolate_pixels
        {
            get { return objectModel.option_psvita_interpolate_pixels; }
        }
        
        public bool option_psvita_display_cursor
        {
            get { return objectModel.option_psvita_display_cursor; }
        }

        public bool option_psvita_fronttouch
        {
            get { return objectModel.option_psvita_fronttouch; }
        }

        public bool option_psvita_reartouch
        {
            get { return objectModel.option_psvita_reartouch; }
        }

        /// <summary>
        /// Returns the stored int as is, with no mapping to the scaling combobox entries.
        /// </summary>
        public int option_psvita_scale
        {
            get { return objectModel.option_psvita_scale; }
        }

        public string option_psvita_texture_page
        {
        	get { return objectModel.option_psvita_texture_page; }
        }    

        public string option_psvita_icon
        {
            get { return objectModel.option_psvita_icon; }
        }        

        /// <summary>
        /// Typed Clone; the cast throws InvalidCastException if base.Clone yields an object of
        /// another type.
        /// </summary>
        public new GMPSVitaOptions_View Clone()
        {
            return (GMPSVitaOptions_View)base.Clone();
        }

        public GMPSVitaOptions_View(GMPSVitaOptions_Model _model) : base(_model)
        {}
    }
}
