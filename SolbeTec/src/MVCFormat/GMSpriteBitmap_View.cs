/*
 * Presents a bitmap sprite image model for display, with no state of its own: it reads the model's
 * ImageRef and type and forwards the load calls to it. Because the view and the controller reach
 * the same model, Unload through the view releases the image the controller sees as well.
 */
using System;

using SolbeTec.MVC;
using SolbeTec.Resources;
using SolbeTec.Graphics;
using SolbeTec.Core.Utils;
using SolbeTec.Dialogs;

namespace SolbeTec.MVCFormat
{
    // [REGION controller_class]
    public class GMSpriteBitmap_View : GMSpriteImage_View
    {
        // [REGION constructors]

        // [REGION controller_form]

        private GMSpriteBitmap_Model objectModel
        {
            // An "as" cast, so this is null when the model is not a bitmap model, and every member
            // below would then throw.
            get { return m_pObject as GMSpriteBitmap_Model; }
        }

        internal override Type ModelType
        {
            get { return typeof(GMSpriteBitmap_Model); }
        }

        public new Type parentType
        {
            get { return typeof(GMSpriteImage_View); }
        }

        /// <summary>
        /// Returns this same view typed as the base image view; "new" hides the base class's
        /// parent.
        /// </summary>
        public new GMSpriteImage_View parent
        {
            get { return this; }
        }

        // [REGION local_properties]

        // [REGION name_properties]

        // [REGION any_properties]
        public ImageRef ImageRef
        {
            get { return objectModel.ImageRef; }
        }

        /// <summary>
        /// Hides the base property with the same value, read from the bitmap model.
        /// </summary>
        public new eGMSpriteType type
        {
            get { return objectModel.type; }
        }

        public GMSpriteBitmap_View(GMSpriteBitmap_Model _model)
            : base(_model)
        {
            // [REGION any_initialisation]
        }

        public new GMSpriteBitmap_View Clone()
        { return (GMSpriteBitmap_View)base.Clone(); }

        // [REGION entityaccess_checks]

        // [REGION functions]
        public void Reload()
        {
            objectModel.Reload();
        }

        public void ForceReload()
        {
            objectModel.ForceReload();
        }

        public void Unload()
        {
            objectModel.Unload();
        }

        public bool EnsureLoaded()
        {
            // True only when this call loaded the image, so the caller should follow with Unload
            // only then.
            return objectModel.EnsureLoaded();
        }

        // [REGION configs]
    }
    // [/REGION]
}
