/*
 * Base adapter for sprite images: exposes the sprite type and cached mask fields, and in its
 * constructor registers texture, copy and vector composite callbacks on the resource. SelfDisposed
 * removes the image from its frame's image list when present. GetTexture loads the frame's layer
 * texture by path, and CopyFrom does nothing here.
 */
using Core.CoreOS.Graphics;
using Utils;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;

namespace SolbeTec.Resources
{
    public class GMSpriteImageAdapter : IDEResourceAdapter
    {
        private bool ignoreChange;
        public virtual eGMSpriteType type => (Resource as GMSpriteImage).GetSpriteType();
        public int maskDataTolerance;
        public irect maskData;

        public void SelfDisposed(object _sender)
        {
            GMSpriteImage spriteImage = Resource as GMSpriteImage;
            GMSpriteFrame frame = spriteImage.FrameId;
            if (frame != null && frame.images.Contains(spriteImage))
            {
                ResourceList<GMSpriteImage> tmp = frame.images;
                tmp.Remove(spriteImage);
                frame.images = tmp;
            }
        }

        public virtual void CopyFrom(GMSpriteImage _from)
        {
        }

        /// <summary>
        /// Returns null when the image belongs to no frame; otherwise the texture is loaded by the
        /// frame's layer path with filtering.
        /// </summary>
        public virtual TextureRef GetTexture()
        {
            GMSpriteImage image = Resource as GMSpriteImage;
            GMSpriteFrame frameId = image.FrameId;
            
            return frameId is not null ? TextureManager.Load(frameId.GetLayerPath(image.LayerId), RendererTextureFlags.Filter) : null;
        }

        public GMSpriteImageAdapter(ResourceBase _res) : base(_res)
        {
            GMSpriteImage img = Resource as GMSpriteImage;
            img.GetTextureCallback = GetTexture;
            img.CopyFromCallback = CopyFrom;
            img.CreateVectorCompositeImageCallback = GMSpriteVectorAdapter.CreateVectorCompositeImage;
        }
    }
}
