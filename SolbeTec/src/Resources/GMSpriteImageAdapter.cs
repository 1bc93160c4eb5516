/*
 * Base adapter for bitmap and vector sprite images. It finds an image's file path and texture
 * through its frame's GetLayerPath, removes the image from its frame's list when the image is
 * disposed, and holds the mask cache fields that GMSpriteBitmapAdapter clears when its image
 * loads.
 */
#region Using Statements
using System;
using System.Collections.Generic;

using SolbeTec.Graphics;
using SolbeTec.Utils;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Graphics;
#endregion

namespace SolbeTec.Resources
{
    public class GMSpriteImageAdapter : IDEResourceAdapter
    {
        #region Fields
        bool ignoreChange = false;
        /// <summary>
        /// Cached mask bounds and the tolerance they go with; the bitmap adapter sets them to null
        /// and -1 when its image loads again.
        /// </summary>
        public int maskDataTolerance;
        public irect maskData;
        #endregion

        #region Properties
        public virtual eGMSpriteType type {
            get {
                return (Resource as GMSpriteImage).GetSpriteType();
            }
        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// Removes the image from its frame's list and assigns the list back, so the frame's images
        /// property is set again.
        /// </summary>
        public void SelfDisposed(object _sender) {
            GMSpriteImage image = Resource as GMSpriteImage;
            GMSpriteFrame imageFrameModel = image.FrameId;
            if ( imageFrameModel != null && imageFrameModel.images.Contains(image) ) {
                var images = imageFrameModel.images;
                images.Remove(image);
                imageFrameModel.images = images;
            }
        }
        #endregion

        #region Public Functions
        /// <summary>
        /// The base does nothing; the bitmap adapter overrides this to copy pixels of the same
        /// sprite type.
        /// </summary>
        public virtual void CopyFrom(GMSpriteImage _from) {
        }

        /// <summary>
        /// Returns an empty string when the image has no frame. Otherwise it returns the layer
        /// path, or the frame-level path when LayerId is null.
        /// </summary>
        public string GetFilePath(string _spriteName = null) {
            GMSpriteImage image = Resource as GMSpriteImage;
            GMSpriteFrame frame = image.FrameId;
            if ( frame != null ) {
                return frame.adapter<GMSpriteFrameAdapter>().GetLayerPath(image.LayerId, _spriteName);
            }
            return string.Empty;
        }

        /// <summary>
        /// Loads through TextureManager from the layer path, and returns null without a frame.
        /// </summary>
        public virtual TextureRef GetTexture() {
            GMSpriteImage image = Resource as GMSpriteImage;
            GMSpriteFrame frame = image.FrameId;
            if ( frame != null ) {
                return TextureManager.Load(frame.adapter<GMSpriteFrameAdapter>().GetLayerPath(image.LayerId));
            }
            return null;
        }
        #endregion
        #region Constructor
        public GMSpriteImageAdapter(ResourceBase _res) : base(_res) {
        }
        #endregion
    }
}
