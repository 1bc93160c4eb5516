/*
 * Base view for sprite images: it exposes the model's sprite type, file path and texture by
 * forwarding each call to the GMSpriteImage_Model behind it, holding no state itself. Subclass
 * views such as the bitmap view add their own members on top of it.
 */
using System;

using SolbeTec.MVC;
using SolbeTec.Resources;
using SolbeTec.Graphics;

namespace SolbeTec.MVCFormat
{
    // [REGION controller_class]
    public class GMSpriteImage_View : ViewBase
    {
        // [REGION constructors]

        // [REGION controller_form]

        private GMSpriteImage_Model objectModel
        {
            // An "as" cast, so members throw NullReferenceException when the model is not a
            // GMSpriteImage_Model.
            get { return m_pObject as GMSpriteImage_Model; }
        }

        internal override Type ModelType
        {
            get { return typeof(GMSpriteImage_Model); }
        }

        public Type parentType
        {
            get { return typeof(ViewBase); }
        }

        public ViewBase parent
        {
            // Returns this same view typed as ViewBase.
            get { return this; }
        }

        // [REGION local_properties]

        // [REGION name_properties]

        // [REGION any_properties]

        public eGMSpriteType type
        {
            get { return objectModel.type; }
        }

        public GMSpriteImage_View(GMSpriteImage_Model _model)
            : base(_model)
        {
            // [REGION any_initialisation]
        }

        public new GMSpriteImage_View Clone()
        { return (GMSpriteImage_View)base.Clone(); }

        // [REGION entityaccess_checks]

        // [REGION functions]
        public string GetFilePath()
        {
            return objectModel.GetFilePath();
        }

        /// <summary>
        /// Virtual, so subclass views can supply their texture another way.
        /// </summary>
        public virtual TextureRef GetTexture()
        {
            return objectModel.GetTexture();
        }

        // [REGION configs]
    }
    // [/REGION]
}
