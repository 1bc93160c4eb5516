/*
 * Binds a sprite bitmap resource to a reference-counted ImageRef, loading pixels on demand and
 * raising "imageref" change notifications on the owning resource. Every assignment to ImageRef,
 * including null, first releases the previous reference by unhooking its load listener and
 * decrementing its count, then hooks and counts the new one. Update, GetPixels and EnsureLoaded
 * obtain an image from ImageManager using the frame's layer path when none is held. The
 * constructor registers GetPixels and Update as callbacks on the resource, so other code reaches
 * this adapter through them.
 */
using System;
using Utils;
using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.Utils;

namespace SolbeTec.Resources
{
    public class GMSpriteBitmapAdapter : GMSpriteImageAdapter
    {
        /// <summary>
        /// Raised around ImageRef assignments in Update and GetPixels so that ImageRefLoaded skips
        /// Throw_Change while this adapter triggers the load itself.
        /// </summary>
        private bool ignoreChange;

        private ImageRef m_ImageRef;

        public ImageRef ImageRef
        {
            get => m_ImageRef;
            set
            {
                if (m_ImageRef is not null)
                {
                    m_ImageRef.OnLoad.Remove(ImageRefLoaded);
                    m_ImageRef.DecRefCount();
                }

                m_ImageRef = value;
                if (m_ImageRef is not null)
                {
                    // An image that is already loaded gets the listener for every later load; an
                    // unloaded one gets a one-shot delegate that attaches the listener only after
                    // its first load fires.
                    if (m_ImageRef.IsLoaded)
                    {
                        m_ImageRef.OnLoad.DoEveryTime(ImageRefLoaded);
                    }
                    else
                    {
                        m_ImageRef.OnLoad.DoOnce(delegate
                        {
                            // If the field has been cleared before the pending load fires, nothing
                            // is attached.
                            if (m_ImageRef is null) return;
                            m_ImageRef.OnLoad.DoEveryTime(ImageRefLoaded);
                        });
                    }

                    m_ImageRef.IncRefCount();
                }
            }
        }

        public void SelfDisposed2(object _sender)
        {
            if (m_ImageRef is not null)
            {
                m_ImageRef.OnLoad.Remove(ImageRefLoaded);
                m_ImageRef.DecRefCount();
                m_ImageRef = null;
            }
        }

        /// <summary>
        /// Ignored until project loading is complete; after that, any reload clears the cached mask
        /// and sets its tolerance to -1 before notifying.
        /// </summary>
        public void ImageRefLoaded(ImageRef _image)
        {
            if (IDE.IsProjectLoadingComplete)
            {
                maskData = null;
                maskDataTolerance = -1;
                if (!ignoreChange) Resource.Throw_Change("imageref");
            }
        }

        /// <summary>
        /// Copies another bitmap image's size and pixels into this one; a source with a different
        /// sprite type is logged and left uncopied.
        /// </summary>
        public override void CopyFrom(GMSpriteImage _from)
        {
            if (_from.GetSpriteType() != type)
            {
                Log.WriteLine(eLog.Default, "Type mismatch between sprite image source and destination");
                return;
            }

            GMSpriteBitmap bitmap = (GMSpriteBitmap)_from;
            // EnsureLoaded returns true only when it swapped in a new ImageRef, and only then is
            // the source unloaded afterwards.
            bool unloadImage = bitmap.adapter<GMSpriteBitmapAdapter>().EnsureLoaded();
            Update(bitmap.adapter<GMSpriteBitmapAdapter>().ImageRef.width,
                bitmap.adapter<GMSpriteBitmapAdapter>().ImageRef.height,
                bitmap.adapter<GMSpriteBitmapAdapter>().GetPixels());
            if (unloadImage) bitmap.adapter<GMSpriteBitmapAdapter>().Unload();
        }

        /// <summary>
        /// Unlike Update, this does nothing when no image is held.
        /// </summary>
        public void UpdateRegion(uint[] _data, irect _region, int _dataWidth = 0)
        {
            if (ImageRef is not null)
            {
                ImageRef.UpdateRegion(_data, _region, _dataWidth);
                Resource.Throw_Change("imageref");
            }
        }

        /// <summary>
        /// The four array entries are passed in order to the irect constructor; a null array
        /// becomes a null rect, and the overload below then writes the whole image.
        /// </summary>
        public void Update(int _width, int _height, uint[] _data, int[] _dirtyRect = null)
        {
            Update(_width, _height, _data,
                _dirtyRect is not null
                    ? new irect(_dirtyRect[0], _dirtyRect[1], _dirtyRect[2], _dirtyRect[3], false)
                    : null);
        }

        public void Update(int _width, int _height, uint[] _data, irect _dirtyRect)
        {
            // With no image held, one is loaded for the frame's layer path; without a frame
            // nothing is written.
            if (ImageRef is null)
            {
                GMSpriteBitmap resBitmap = Resource as GMSpriteBitmap;
                GMSpriteFrame frameId = resBitmap.FrameId;
                if (frameId is null) return;

                ImageRef imgRef = ImageManager.Load(frameId.GetLayerPath(resBitmap.LayerId), false);
                bool isLoaded = imgRef.IsLoaded;
                imgRef.PreGenerated = true;
                // Change notification is suppressed during the assignment because Throw_Change is
                // raised once at the end.
                ignoreChange = true;
                ImageRef = imgRef;
                ignoreChange = false;
                // When the image was not yet loaded, the dirty rect is dropped so the full data is
                // applied.
                if (!isLoaded) _dirtyRect = null;
            }

            ImageRef.UpdateData(_width, _height, _data, _dirtyRect);
            Resource.Throw_Change("imageref");
        }

        public uint[] GetPixels()
        {
            ignoreChange = true;
            bool wasLoadedTemp = false;
            if (ImageRef is null)
            {
                GMSpriteBitmap resBitmap = Resource as GMSpriteBitmap;
                GMSpriteFrame frame = resBitmap.FrameId;
                if (frame is null)
                {
                    ignoreChange = false;
                    return Array.Empty<uint>();
                }

                string filename = resBitmap.ResFS_GetPathWithinOriginator(frame.GetLayerPath(resBitmap.LayerId));
                ImageRef = ImageManager.Load(filename, false);
                // A successful explicit Load is followed by DecRefCount, the same pairing
                // EnsureLoaded uses.
                if (ImageRef.IsLoaded == false && ImageRef.Load(ImageRef.filename))
                {
                    ImageRef.DecRefCount();
                }

                wasLoadedTemp = true;
            }

            // BlockCopy counts bytes, four per uint: a 64×32 image gives 2048 pixels and copies
            // 8192 bytes.
            uint[] pixels = new uint[ImageRef.width * ImageRef.height];
            Buffer.BlockCopy(ImageRef.Raw, 0, pixels, 0, pixels.Length * 4);

            // A reference loaded only for this read is released through the setter, which
            // decrements its count.
            if (wasLoadedTemp)
            {
                ImageRef = null;
            }

            ignoreChange = false;
            return pixels;
        }

        public void Reload()
        {
            EnsureLoaded(true);
        }

        /// <summary>
        /// Only acts when an image is held: it is dropped, then loaded again with a forced reload.
        /// </summary>
        public void ForceReload()
        {
            if (ImageRef is not null)
            {
                ImageRef = null;
                Reload();
            }
        }

        public void Unload()
        {
            ImageRef = null;
        }

        /// <summary>
        /// Fetches the reference from ImageManager on every call and forces Load when it is
        /// unloaded or _reload is set; returns true only when the held ImageRef changed.
        /// </summary>
        public bool EnsureLoaded(bool _reload = false)
        {
            bool changedImageRef = false;
            GMSpriteBitmap resBitmap = Resource as GMSpriteBitmap;
            ImageRef imageRef = ImageManager.Load(resBitmap.FrameId?.GetLayerPath(resBitmap.LayerId), false);
            bool wasLoaded = false;
            if ((imageRef.IsLoaded == false) || _reload)
            {
                wasLoaded = imageRef.Load(imageRef.filename);
            }

            if (ImageRef != imageRef)
            {
                ImageRef = imageRef;
                changedImageRef = true;
            }

            if (wasLoaded)
            {
                ImageRef.DecRefCount();
            }

            return changedImageRef;
        }

        /// <summary>
        /// The callbacks give the resource access to this adapter's pixel read and update.
        /// </summary>
        public GMSpriteBitmapAdapter(ResourceBase _res) : base(_res)
        {
            GMSpriteBitmap res = Resource as GMSpriteBitmap;
            res.GetPixelsCallback = GetPixels;
            res.UpdateCallback = Update;
        }
    }
}
