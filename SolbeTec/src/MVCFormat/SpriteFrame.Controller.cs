/*
 * Exposes a sprite frame to the inspector and other callers: it reaches the GMSpriteFrame_Model
 * through m_pObject and forwards every method to it with the same arguments. SpriteId is the only
 * inspectable property; its setter is skipped while the model is locked, and the model's own
 * setter also returns early on locked or deleted models.
 */
namespace SolbeTec.MVCFormat
{
    using System;
    using SolbeTec;
    using SolbeTec.Core.Utils;
    using SolbeTec.Inspector;
    using SolbeTec.MVC;

    [Inspectable("GMSpriteFrame", null, 1858, IsLocalised=false)]
    public class GMSpriteFrame_Controller : ControllerBase
    {
        /// <summary>
        /// Cast from m_pObject on each read rather than cached.
        /// </summary>
        private GMSpriteFrame_Model objectModel { get { return m_pObject as GMSpriteFrame_Model; } }
        
        internal override System.Type ModelType
        {
            get
            {
                return typeof(GMSpriteFrame_Model);
            }
        }

        /// <summary>
        /// Goes through the model's view property, so the view is created on first use.
        /// </summary>
        public GMSpriteFrame_View view { get { return m_pObject.view as GMSpriteFrame_View; } }

        public Type parentType { get { return typeof(ControllerBase); } }

        public ControllerBase parent { get { return this; } }

        
        [Inspectable("SpriteId", "Inspector_Tooltip_SpriteId", 1887, IsLocalised=false)]
        public Guid SpriteId { get { return objectModel.SpriteId; } set { if (!objectModel.locked) { objectModel.SpriteId = value; } } }

        public GMSpriteFrame_Controller(GMSpriteFrame_Model _model) : base (_model)
        {
        }

        public GMSpriteFrame_Controller Clone()
        {
            // The cast yields null if base.Clone returns anything other than a frame controller.
            return base.Clone() as GMSpriteFrame_Controller;
        }

        public string GetLayerDirectory()
        {
            return objectModel.GetLayerDirectory();
        }

        public string GetLayerPath(Guid _layerId)
        {
            return objectModel.GetLayerPath(_layerId);
        }

        public System.Collections.Generic.List<string> GetAssociatedFilePath(eSpriteAssociatedFile _file)
        {
            return objectModel.GetAssociatedFilePath(_file);
        }

        public string GetCompositePath()
        {
            return objectModel.GetCompositePath();
        }

        public GMSpriteImage_Controller GetLayerImage(Guid _layerId)
        {
            return objectModel.GetLayerImage(_layerId);
        }

        public GMSpriteImage_Controller GetCompositeImage()
        {
            return objectModel.GetCompositeImage();
        }

        public void PremultiplyAlpha(uint[] _data)
        {
            // Edits _data in place through the model.
            objectModel.PremultiplyAlpha(_data);
        }

        public void EdgeFiltering(uint[] _data, int _width, int _height)
        {
            objectModel.EdgeFiltering(_data, _width, _height);
        }

        public void UpdateComposite(int _width, int _height, uint[] _data)
        {
            objectModel.UpdateComposite(_width, _height, _data);
        }

        public void UpdateCompositeRegion(uint[] _data, Core.Utils.irect _region)
        {
            objectModel.UpdateCompositeRegion(_data, _region);
        }

        public void Recomposite(Core.Utils.irect _dirtyRect)
        {
            objectModel.Recomposite(_dirtyRect);
        }

        public void ForceReload()
        {
            objectModel.ForceReload();
        }

        public void EnsureLoaded()
        {
            objectModel.EnsureLoaded();
        }

        public void CreateCompositeImage(eGMSpriteType _type)
        {
            // Replaces the model's composite image with a new bitmap.
            objectModel.CreateCompositeImage(_type);
        }
    };
};
