using System;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.ImageEditor.Data
{
	/// <summary>
	/// Holds one layer's editable pixels (m_bitmap) and display texture for one frame, kept in step
	/// with the layer's image file through ImageRef load events.
	/// </summary>
	internal class ImageLayer
	{
		private readonly ImageFrame m_frame;
		private readonly bool m_previewFrame;
		public Bitmap32 m_bitmap;
		public TextureRef m_texture;

		public bool IsLoaded
		{
			// should be loaded if bitmap has any valid image data
			get { return m_bitmap != null; }
		}
		public bool IsEmpty
		{
			// should be empty if loading, or if it is not loading and it has failed
			get { return m_bitmap == null || m_texture == null; }
		}

		public ImageRef LayerImageRef
		{
			get; private set;
		}

		public GMImageLayer FrameLayer
		{
			get; private set;
		}

		private GMSpriteBitmap LayerImage;

		private int m_initialiseWidth;
		private int m_initialiseHeight;

		/// <summary>
		/// Falls back to the size recorded at init or load while no bitmap exists, so a failed load
		/// still yields a canvas of the expected size.
		/// </summary>
		private int Width
		{ 
			get
			{
				// If the bitmap has been loaded, return the actual bitmap not the initialise value which was most likely set in case the canvas had been resized before load
				if(m_bitmap == null)
				{
					return m_initialiseWidth;
				}
				return m_bitmap.Width;
			}
		}

		private int Height
		{
			get
			{
				if (m_bitmap == null)
				{
					return m_initialiseHeight;
				}
				return m_bitmap.Height;
			}
		}

		private bool m_ignoreload = false;

		public WeakEventStruct<LayerLoadComplete> OnLayerLoad = new WeakEventStruct<LayerLoadComplete>();

		public ImageLayer(ImageFrame _frame, GMImageLayer _frameLayer, bool _previewFrame = false)
		{
			m_frame = _frame;
			m_previewFrame = _previewFrame;

			this.FrameLayer = _frameLayer;
			this.LayerImage = m_frame.SpriteFrame.adapter<GMSpriteFrameAdapter>().GetLayerImage(_frameLayer) as GMSpriteBitmap;

			if (LayerImage != null)
			{
				// Preview frames load a separate "-Preview" image, so preview edits never write to
				// the real layer image.
				LayerImageRef =  !m_previewFrame ? ImageManager.Load(LayerImage.adapter<GMSpriteImageAdapter>().GetFilePath()) : ImageManager.Load(LayerImage.adapter<GMSpriteImageAdapter>().GetFilePath() + "-Preview");
				ImageRef imgRef = LayerImageRef;
				imgRef.OnLoadResult.DoEveryTime(ImageLoadedHandler);

				m_initialiseWidth = m_frame.m_parent.Width;
				m_initialiseHeight = m_frame.m_parent.Height;

				// The handler only fires on future loads, so an already-loaded image is applied
				// now.
				if (imgRef.IsLoaded)
				{
					// force load the result in case something that is listening
					// to the events hasn't been set up yet (i.e. makes sure
					// m_bitmap is up to date
					ImageLoadedHandler(imgRef, true, false, null);
				}
				// Balanced by DecRefCount in Destroy.
				imgRef.IncRefCount();
				m_texture = TextureManager.Create(LayerImageRef);
			}
		}

		public void Destroy()
		{
			// Remove listener on ImageRef
			if (m_frame.m_parent.ResourceView != null && LayerImageRef != null)
			{
				LayerImageRef.OnLoadResult.Remove(ImageLoadedHandler);
			}
			// If image load has completed, we need to decrement image refcount using this layer
			LayerImageRef?.DecRefCount();
			NewTextureEvent();

			m_bitmap = null;
			m_texture?.Dispose();
			m_texture = null;
		}

		public void NewTextureEvent()
		{
			m_frame.TextureCreated = true;
		}

		internal void InitBitmap(int _width, int _height)
		{
			m_bitmap = new Bitmap32(_width, _height, null);
		}

		/// <summary>
		/// A null bitmap in the non-resize path leaves the layer not dirty, so no texture update is
		/// attempted for it.
		/// </summary>
		internal void ChangeBitmap(Bitmap32 _newBitmap, bool _bResize = false)
		{
			if (_bResize)
			{
				NewTextureEvent();
				// New bitmap only used where needed
				m_bitmap = _newBitmap;
				//we need to regen the image if it has been resized.
				Dirty = true;
			}
			else
			{
				m_bitmap = _newBitmap;
			    Dirty = m_bitmap != null;
			}
		}

		/// <summary>
		/// Sets m_ignoreload first, so the load event raised by writing the bitmap back does not
		/// overwrite m_bitmap with the reloaded data.
		/// </summary>
		internal void UpdateTexture(irect _dirtyRect = null)
		{
			if (m_bitmap != null)
			{
				IgnoreNextLoad();
				if (m_previewFrame == false)
				{
					LayerImage?.adapter<GMSpriteBitmapAdapter>().Update(m_bitmap.Width, m_bitmap.Height, m_bitmap.Data, _dirtyRect);
				}
				else
				{
					LayerImageRef?.UpdateData(m_bitmap.Width, m_bitmap.Height, m_bitmap.Data);
				}
				// make texture if it doesn't exist
				if (m_texture == null)
				{
					m_texture = TextureManager.Create(LayerImageRef);
				}
			}
			Dirty = false;
		}

		public bool Modified { get; set; }

		private bool m_bDirty = false;
		public bool Dirty
		{
			get { return m_bDirty; }
			set
			{
				m_bDirty = value;
				if (m_bDirty)
				{
					Modified = true;
				}
			}
		}

		public delegate void LayerLoadComplete(bool bSuccess, bool bSizeMismatch);

		/// <summary>
		/// The sizes are recorded before loading so a failed load creates a blank bitmap at the
		/// current canvas size. An image that is not yet loaded is picked up later by
		/// ImageLoadedHandler.
		/// </summary>
		internal void LoadImage(int _width, int _height)
		{
			m_initialiseWidth = _width;
			m_initialiseHeight = _height;
			if (LayerImage != null)
			{
				ImageRef imgRef = ImageManager.Load(LayerImage.adapter<GMSpriteImageAdapter>().GetFilePath());
				if (imgRef.IsLoaded)
				{
					// image has already been loaded, so load from ImageRef
					ImageLoadedHandler(imgRef, true, false, null);
				}
			}
		}

		internal void IgnoreNextLoad()
		{
			// only call this if about to create a new bitmap that is about to replace the file
			// (i.e. the LayerImageRef content should stay active until written, switches happen then)
			// if the call was to update the content this should pass a bitmap update.
			if ((LayerImageRef != null) && (m_bitmap != null))
			{
				m_ignoreload = true;
			}
		}

		/// <summary>
		/// Skips exactly one load while m_ignoreload is set, then always clears it.
		/// </summary>
		private void ImageLoadedHandler(ImageRef _imgRef, bool _bSuccess, bool _manualUpdate, irect _dirtyRect)
		{
			if (!m_ignoreload)
			{
				bool bSizeMismatch = false;
				if (_bSuccess)
				{
					// Create the ImageData and recomposite to create the texture
					var sprite = m_frame.m_parent.ResourceView;
					int w = sprite.width;
					int h = sprite.height;

					// ImageRef returns back the Height and width it has tried to load, it should force sizes to patch canvas but leave the
					// ImageRef alone. (however this is failing in cases where file is smaller)
					if (_imgRef.width != w || _imgRef.height != h)
					{
						// Size of layer differs from sprite (not fixed at creating file), so resize layer here
						// and make sure to mark sprite as modified (to show as unsaved changes)
						m_bitmap = new Bitmap32(w, h, null);

						// Resize by pasting image within same size viewport as original
						var imageBitmap = new Bitmap32(_imgRef.width, _imgRef.height, _imgRef.Raw);
						int pasteWidth = Math.Min(imageBitmap.Width, w);
						int pasteHeight = Math.Min(imageBitmap.Height, h);
						irect boundingRect = new irect(0, 0, pasteWidth, pasteHeight);
						
						m_bitmap.PasteBitmapRegion(imageBitmap, boundingRect, new ipoint(0, 0));

						// Need to set dirty flag to recomposite
						Dirty = true;
						bSizeMismatch = true;
					}
					else
					{
						m_bitmap = new Bitmap32(_imgRef.width, _imgRef.height, _imgRef.Raw);
					}
				}
				else
				{
					m_bitmap = new Bitmap32(Width, Height, null);
				}
				if (_manualUpdate)
				{
					Modified = true;	// if not reloaded, then tag as modified
				}

				// Signal Load complete listener that we've done it's work!
				if (OnLayerLoad.HasListeners)
				{
					OnLayerLoad.Throw(new System.Object[] { _bSuccess, bSizeMismatch });
				}
			}
			m_ignoreload = false;
		}

		internal void ResizeLayer(int _newWidth, int _newHeight, ipoint _destPt, irect _srcRect)
		{
			NewTextureEvent();
			if (m_bitmap != null)
			{
				Bitmap32 tempBitmap = m_bitmap;
				m_bitmap = new Bitmap32(_newWidth, _newHeight, null);
				m_bitmap.PasteBitmapRegion(tempBitmap, _srcRect, _destPt);
				UpdateTexture();
				Dirty = true;
			}
		}

		internal void ScaleLayerBitmap(int _newWidth, int _newHeight, IInterpolator _interp)
		{
			NewTextureEvent();
			if (m_bitmap != null)
			{
				Bitmap32 tempBitmap = m_bitmap.ScaleBitmap(_newWidth, _newHeight, _interp);
				m_bitmap = tempBitmap;
				UpdateTexture();
				Dirty = true;
			}
		}

		/// <summary>
		/// _rotStep counts quarter turns, so 1 means 90 degrees and 3 means 270.
		/// </summary>
		internal void RotateLayerBitmap(int _rotStep)
		{
			NewTextureEvent();
			if (m_bitmap != null)
			{
				m_bitmap.Rotate(_rotStep * 90, null, out Bitmap32 tempbitmap);
				m_bitmap = tempbitmap;
				UpdateTexture();
				Dirty = true;
			}
		}
	}
}
