/*
 * Exposes a bitmap sprite image model to the inspector and to calling code, with no state of its
 * own beyond the model reached through m_pObject. The Inspectable attributes show the class, its
 * ImageRef and its type, each with its own icon. Every operation (copying, pixel updates, reading
 * pixels, loading and unloading) forwards to the same method on GMSpriteBitmap_Model, so the image
 * reference, its reference count and its change events are all handled there.
 */
using System;

using SolbeTec.Core.Utils;
using SolbeTec.MVC;

using SolbeTec.Graphics;
using SolbeTec.Inspector;
using SolbeTec.Resources;
using SolbeTec.Core;

namespace SolbeTec.MVCFormat
{
    [Inspectable("GMSpriteBitmap", null, (int)eInspectorIcons.GMSpriteBitmap, IsLocalised = false)]
    // [REGION controller_class]
    public class GMSpriteBitmap_Controller : GMSpriteImage_Controller
    {
        // [REGION constructors]
        // [REGION name_and_any_properties]

        private GMSpriteBitmap_Model objectModel
        {
            // Uses an "as" cast, so this is null when the underlying object is not a
            // GMSpriteBitmap_Model, and every forwarding member below would then throw a
            // NullReferenceException.
            get { return m_pObject as GMSpriteBitmap_Model; }
        }

        internal override Type ModelType
        {
            get { return typeof(GMSpriteBitmap_Model); }
        }

        public GMSpriteBitmap_View view
        {
            get { return m_pObject.view as GMSpriteBitmap_View; }
        }

        public Type parentType
        {
            get { return typeof(GMSpriteImage_Controller); }
        }

        public GMSpriteImage_Controller parent
        {
            // Returns this same instance typed as the base controller, so callers can reach base
            // members without casting.
            get { return this; }
        }

        // [REGION local_properties]

        // [REGION named_lists]

        // [REGION name_properties]
        // [REGION model_properties]
        // [REGION regular_properties]

        [Inspectable("ImageRef", "Inspector_Tooltip_ImageRef", (int)eInspectorIcons.SpriteImage, IsLocalised = false)]
        public ImageRef ImageRef
        {
            // Read-only here; the image is replaced only through the model, whose setter keeps the
            // reference count and OnLoad subscriptions in step.
            get { return objectModel.ImageRef; }
        }

        [Inspectable("type", "Inspector_Tooltip_type", (int)eInspectorIcons.GMSpriteType, IsLocalised = false)]
        public eGMSpriteType type
        {
            get { return objectModel.type; }
        }

        public GMSpriteBitmap_Controller(GMSpriteBitmap_Model _model)
            : base(_model)
        {
            // [REGION any_initialisation]
        }

        /// <summary>
        /// The cast needs base.Clone to produce a GMSpriteBitmap_Controller; any other result makes
        /// it throw InvalidCastException.
        /// </summary>
        public new GMSpriteBitmap_Controller Clone()
        {
            return (GMSpriteBitmap_Controller)base.Clone();
        }

        // [REGION entityaccess_check]

        // [REGION functions]
        public override void CopyFrom(GMSpriteImage_Controller _from)
        {
            // The model refuses, and only logs, a source whose sprite type differs from this one.
            objectModel.CopyFrom(_from);
        }

        public void UpdateRegion(uint[] _data, irect _region)
        {
            // Does nothing when the model holds no image, so the caller must load it first.
            objectModel.UpdateRegion(_data, _region);
        }

        public void Update(int _width, int _height, uint[] _data)
        {
            objectModel.Update(_width, _height, _data);
        }

        public void Update(int _width, int _height, uint[] _data, irect _dirtyRect)
        {
            objectModel.Update(_width, _height, _data, _dirtyRect);
        }

        public uint[] GetPixels()
        {
            return objectModel.GetPixels();
        }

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

        /// <summary>
        /// Returns true only when this call did the loading, and only then should the caller follow
        /// with Unload to restore the earlier state.
        /// </summary>
        public bool EnsureLoaded()
        {
            return objectModel.EnsureLoaded();
        }

        // [REGION configs]
    }
    // [/REGION]
}
