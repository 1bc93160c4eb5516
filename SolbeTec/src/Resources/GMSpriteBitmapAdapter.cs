/*
 * Ties one bitmap sprite image to a reference-counted ImageRef that ImageManager loads from the
 * path its frame's GetLayerPath gives for its layer. The ImageRef property setter releases the old
 * image (removes its load handler and drops its count) and takes the new one. Unload, ForceReload
 * and the temporary load in GetPixels all work by assigning through that setter. Update,
 * UpdateRegion and EnsureLoaded get the reference on demand, write or load pixels, and report
 * changes to the resource as the "imageref" property. ImageRefLoaded clears the inherited mask
 * cache when the image loads again.
 */
#region Using Statements
using System;
using System.Collections.Generic;

using Core.CoreOS.FileAPI;

using SolbeTec.Core.Graphics;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.Graphics;
using SolbeTec.Utils;
#endregion

namespace SolbeTec.Resources
{
    public class GMSpriteBitmapAdapter : GMSpriteImageAdapter
    {
        #region Fields
        /// <summary>
        /// Set around internal assignments and reads so that ImageRefLoaded does not throw the
        /// "imageref" change while they run.
        /// </summary>
        bool ignoreChange = false;
        ImageRef m_ImageRef;
        #endregion

        #region Properties

        public ImageRef ImageRef {
            get {
                return m_ImageRef;
            }
            set {
                // The old image is released first: its OnLoad handler is removed and its count
                // dropped, so a replaced image no longer calls back into this adapter.
                if (m_ImageRef != null) {
                    m_ImageRef.OnLoad.Remove(ImageRefLoaded);
                    m_ImageRef.DecRefCount();
                }
                m_ImageRef = value;
                if (m_ImageRef != null) {
                    // An image that is already loaded gets ImageRefLoaded subscribed at once.
                    // Otherwise subscription waits for a one-shot callback on its first load,
                    // which checks m_ImageRef because the adapter may have released the image by
                    // then.
                    if (m_ImageRef.IsLoaded) {
                        m_ImageRef.OnLoad.DoEveryTime(ImageRefLoaded);
                    }
                    else {
                        m_ImageRef.OnLoad.DoOnce((ImageRef _img) => {
                            if( m_ImageRef == null ) {
                                return;
                            }
                            m_ImageRef.OnLoad.DoEveryTime(ImageRefLoaded);
                        });
                    }
                    // The count is raised for each non-null image assigned, and matched by the
                    // DecRefCount done when it is replaced or released.
                    m_ImageRef.IncRefCount();
                }
            }
        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// Releases the image the same way the setter does, but clears the field directly instead
        /// of going through the setter.
        /// </summary>
        public void SelfDisposed2(object _sender) {
            if (m_ImageRef != null) {
                m_ImageRef.OnLoad.Remove(ImageRefLoaded);
                m_ImageRef.DecRefCount();
                m_ImageRef = null;
            }
        }

        /// <summary>
        /// Acts only after the project has finished loading: it drops the cached mask bounds, sets
        /// the tolerance to -1, and throws a change unless ignoreChange is set.
        /// </summary>
        public void ImageRefLoaded(ImageRef _image) {
            if ( IDE.IsProjectLoadingComplete ) {
                maskData = null;
                maskDataTolerance = -1;
                if ( !ignoreChange ) {
                    Resource.Throw_Change("imageref", null, true);
                }
            }
        }
        #endregion

        #region Public Functions

        /// <summary>
        /// The source is loaded through EnsureLoaded. When that call set the source's ImageRef (it
        /// returned true), the source is unloaded afterwards so it ends as it started. Its width,
        /// height and pixels go through Update, which creates this image's reference if needed. A
        /// type mismatch is logged and nothing is copied.
        /// </summary>
        public override void CopyFrom(GMSpriteImage _from) {
            if ( _from.GetSpriteType() != type ) {
                Log.WriteLine(eLog.Critical, "Type mismatch between sprite image source and destination");
                return;
            }
            GMSpriteBitmap bitmap = (GMSpriteBitmap)_from;
            bool loaded = bitmap.adapter<GMSpriteBitmapAdapter>().EnsureLoaded();
            Update(bitmap.adapter<GMSpriteBitmapAdapter>().ImageRef.width, bitmap.adapter<GMSpriteBitmapAdapter>().ImageRef.height, bitmap.adapter<GMSpriteBitmapAdapter>().GetPixels());
            if (loaded) {
                bitmap.adapter<GMSpriteBitmapAdapter>().Unload();
            }
        }

        /// <summary>
        /// Does nothing when no image is held, unlike Update, which loads one.
        /// </summary>
        public void UpdateRegion(uint[] _data, irect _region, int _dataWidth = 0) {
            if (ImageRef != null) {
                ImageRef.UpdateRegion(_data, _region, _dataWidth);
                Resource.Throw_Change("imageref", null, true);
            }
        }

        public void Update(int _width, int _height, uint[] _data) {
            Update(_width, _height, _data, null);
        }

        /// <summary>
        /// When no image is held, one is loaded for this layer's path, and a null frame returns
        /// without writing. If that image was not loaded beforehand, the dirty rectangle is dropped
        /// so the whole image is written.
        /// </summary>
        public void Update(int _width, int _height, uint[] _data, irect _dirtyRect ) {
            if (ImageRef == null) {
                GMSpriteBitmap bitmap = Resource as GMSpriteBitmap;
                var frame = bitmap.FrameId;
                if (frame is null) {
                    return;
                }
                var img = ImageManager.Load(frame.adapter<GMSpriteFrameAdapter>().GetLayerPath(bitmap.LayerId), false);
                bool was_loaded = img.IsLoaded;
                img.PreGenerated = true;
                ignoreChange = true;
                ImageRef = img;
                ignoreChange = false;

                if (!was_loaded) {
                    _dirtyRect = null;
                }
            }
            ImageRef.UpdateData(_width, _height, _data, _dirtyRect);
            Resource.Throw_Change("imageref", null, true);
        }

        /// <summary>
        /// ignoreChange is held for the whole call. With no image held, one is loaded just for this
        /// call and released by assigning null before returning. With no frame, an empty array is
        /// returned.
        /// </summary>
        public uint[] GetPixels() {
            ignoreChange = true;
            bool was_temporary = false;
            if (ImageRef == null) {
                GMSpriteBitmap bitmap = Resource as GMSpriteBitmap;
                if (bitmap.FrameId is null) {
                    ignoreChange = false;
                    return Array.Empty<uint>();
                }
                ImageRef = ImageManager.Load(bitmap.FrameId.adapter<GMSpriteFrameAdapter>().GetLayerPath(bitmap.LayerId), false);
                if (!ImageRef.IsLoaded && ImageRef.Load(ImageRef.filename))
                    ImageRef.DecRefCount();
                was_temporary = true;
            }

            // Copies width*height pixels as bytes: a 4 by 3 image gives 12 uints, which is 48
            // bytes from Raw.
            uint[] ret = new uint[ImageRef.width * ImageRef.height];
            Buffer.BlockCopy(ImageRef.Raw, 0, ret, 0, ret.Length * sizeof(uint));

            if (was_temporary) {
                ImageRef = null;
            }
            ignoreChange = false;
            return ret;
        }

        /// <summary>
        /// Reloads the bitmap image content, only if not already loaded for performance.
        /// </summary>
        public void Reload() {
            // Passing true makes EnsureLoaded call Load even when the image is already loaded.
            EnsureLoaded(true);
        }

        /// <summary>
        /// Forces reload on the image.
        /// </summary>
        public void ForceReload() {
            // Acts only when an image is held: releasing it and then reloading takes a fresh
            // reference and loads it again from its file.
            if (ImageRef != null) {
                ImageRef = null;
                Reload();
            }
        }

        public void Unload() {
            ImageRef = null;
        }

        /// <summary>
        /// Ensures that the resource bitmap is loaded, only loads if needed.
        /// </summary>
        /// <returns>True if the image reference of this bitmap was set during this process, false if it was already set.</returns>
        public bool EnsureLoaded(bool _reload = false) {
            // Assumes FrameId is set. Load runs when the image is not loaded or _reload is true.
            // The method returns true only when the assignment changed the held image. After a
            // successful Load the count is lowered once, on top of the raise the setter made.
            var changed = false;
            GMSpriteBitmap bitmap = Resource as GMSpriteBitmap;
            var img = ImageManager.Load(bitmap.FrameId.adapter<GMSpriteFrameAdapter>().GetLayerPath(bitmap.LayerId), false);
            var was_loaded = false;
            if (!img.IsLoaded || _reload) {
                was_loaded = img.Load(img.filename);
            }
            if (ImageRef != img) {
                ImageRef = img;
                changed = true;
            }
            if (was_loaded) {
                ImageRef.DecRefCount();
            }
            return changed;
        }
        #endregion
        public GMSpriteBitmapAdapter(ResourceBase _res) : base(_res) {
        }
    }
}
