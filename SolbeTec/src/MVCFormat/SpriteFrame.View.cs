/*
 * Gives view-side code the same frame operations as the controller, forwarding each one to the
 * GMSpriteFrame_Model held in m_pObject. SpriteId is read-only here, yet methods such as
 * UpdateComposite, EdgeFiltering and CreateCompositeImage still change the model or the pixel
 * buffers passed in.
 */
namespace SolbeTec.MVCFormat
{
    using System;
    using SolbeTec;
    using SolbeTec.Core.Utils;
    using SolbeTec.Inspector;
    using SolbeTec.MVC;

    public class GMSpriteFrame_View : ViewBase
    {
        /// <summary>
        /// Cast from m_pObject on each read, as in the controller.
        /// </summary>
        private GMSpriteFrame_Model objectModel { get { return m_pObject as GMSpriteFrame_Model; } }
        
        internal override System.Type ModelType
        {
            get
            {
                return typeof(GMSpriteFrame_Model);
            }
        }

        public Type parentType { get { return typeof(ViewBase); } }

        public ViewBase parent { get { return this; } }

        /// <summary>
        /// No setter, so SpriteId cannot be changed through the view.
        /// </summary>
        public Guid SpriteId { get { return objectModel.SpriteId; } }

        public GMSpriteFrame_View(GMSpriteFrame_Model _model) : base (_model)
        {
        }

        public GMSpriteFrame_View Clone()
        {
            return base.Clone() as GMSpriteFrame_View;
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
            // The model edits _data in place, so the caller's array changes.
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
            // Rebuilds the model's composite from the sprite's layers, loading bitmaps first.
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
            objectModel.CreateCompositeImage(_type);
        }
    };
};
