/*
 * Keeps one frame's stack of ImageLayer objects plus a composite render target, and tracks whether
 * the composite needs rebuilding. The constructor builds one layer per entry of the sprite's flat
 * layer list. Edits replace or transform layer bitmaps and set Dirty. The rect stored by SetDirty
 * is passed to each dirty layer's UpdateTexture by UpdateLayerTextures and to the adapter by
 * Recomposite, and is cleared once Recomposite sets Dirty false. Loading counts pending layer
 * callbacks and marks the frame dirty after the last one if any layer had to be resized.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Core.CoreOS.Graphics;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.ImageEditor.Data
{
	/// <summary>
	/// ImageFrame is meant to be a subset of a frame as we consider laters per frame which is slightly different then GM.
	/// So we contain here the composite bitmap for the full frame.
	/// </summary>
	public class ImageFrame
	{
		internal ImageData m_parent;
		private readonly bool m_previewFrame;
		internal List<ImageLayer> m_layers = null;
		/// <summary>
		/// Number of layer load callbacks still outstanding from the latest LoadLayerImages call;
		/// m_bLoadResized records whether any of them reported a size mismatch.
		/// </summary>
		private int m_loadCount;
		private bool m_bLoadResized;
		internal int TempFrameIndex;

		public bool TextureCreated { get; set; }
		private bool m_bDirty = false;

		public TextureRef Texture
		{
			get { return m_renderTarget; }
		}
		private TextureRef m_renderTarget;

		public GMSpriteFrame SpriteFrame
		{
			get; private set;
		}

		public bool Dirty
		{
			// The frame counts as dirty if its own flag is set or any layer is dirty, so setting
			// Dirty false does not clear layer flags.
			get
			{
				if (m_bDirty)
				{
					return true;
				}
				foreach (var layer in m_layers)
				{
					if (layer.Dirty)
					{
						return true;
					}
				}
				return false;
			}
			set
			{
				m_bDirty = value;
				// Clearing the flag also drops the dirty rect, so a later Recomposite covers
				// whatever the next SetDirty supplies.
				if (value == false)
				{
					//reset the dirty rect
					m_dirtyRect = null;
				}
			}
		}

		/// <summary>
		/// Each call replaces the stored rect rather than growing it to include the previous one.
		/// </summary>
		public void SetDirty(irect _dirtyRect)
		{
			m_dirtyRect = _dirtyRect;
			Dirty = true;
		}
		private irect m_dirtyRect = null;

		internal ImageLayer GetLayer(int _layer)
		{
			if (_layer >= 0 && _layer < m_layers.Count)
			{
				return m_layers[_layer];
			}
			return null;
		}

		public Bitmap32 GetLayerBitmap(int _layer)
		{
			if (_layer >= 0 && _layer < m_layers.Count)
			{
				var layer = m_layers[_layer];
				// A layer counted as empty gets a blank parent-sized bitmap, so callers always
				// receive a drawable bitmap for a valid index.
				if (layer.IsEmpty)
				{
					// nothing to do in the case of failure, because we just want to show a blank canvas
					layer.InitBitmap(m_parent.Width, m_parent.Height);
				}
				return layer.m_bitmap;
			}
			return null;
		}

		public List<Bitmap32> GetLayerBitmaps(bool _bClone = false)
		{
			var bitmaps = new List<Bitmap32>();
			foreach (var layer in m_layers)
			{
				// Unloaded layers contribute null entries, keeping list positions aligned with
				// layer indices.
				var bitmap = _bClone && layer.m_bitmap != null ? layer.m_bitmap.Clone() : layer.m_bitmap;
				bitmaps.Add(bitmap);
			}
			return bitmaps;
		}

		public ImageFrame(ImageData _imageData, GMSpriteFrame _frame, bool _previewFrame = false)
		{
			m_parent = _imageData;
			m_previewFrame = _previewFrame;
			this.SpriteFrame = _frame;
			var layers = m_parent.ResourceView.adapter<GMSpriteAdapter>().GetFlatLayerList(false);
			m_layers = new List<ImageLayer>(layers.Count);

			for (int i = 0; i < layers.Count; ++i)
			{
				ImageLayer addLayer = new ImageLayer(this, layers[i], _previewFrame);
				m_layers.Add(addLayer);
			}

			// Normal frames draw into the sprite frame's composite texture, while preview frames
			// own a separate linear-filtered render target of the image size.
			if (_previewFrame == false)
			{
				m_renderTarget = this.SpriteFrame.GetCompositeImage().adapter<GMSpriteImageAdapter>().GetTexture();
			}
			else
			{
				m_renderTarget = TextureManager.CreateRenderTarget(new ImageRef(_imageData.Width, _imageData.Height), RendererTextureFlags.Linear);
			}
		}

		public void Destroy()
		{
			m_renderTarget?.Dispose();

			if (m_layers != null)
			{
				foreach (var layer in m_layers)
				{
					layer.Destroy();
				}
			}
		}

		public void CopyLayersFrom(ImageFrame _srcFrame)
		{ 
			// The source frame needs at least as many layers as this one, since GetLayer returns
			// null past its end; empty source layers become null bitmaps here.
			for (int i = 0; i < m_layers.Count; ++i)
			{
				var srcLayer = _srcFrame.GetLayer(i);
				Bitmap32 bitmap = null;
				if (srcLayer.IsEmpty == false)
				{
					bitmap = srcLayer.m_bitmap.Clone();
				}
				m_layers[i].ChangeBitmap(bitmap);
			}
		}

		public void ReplaceLayerBitmaps(List<Bitmap32> _layerBitmaps, bool _bResize = false)
		{
			for (int i = 0; i < m_layers.Count; ++i)
			{
				// Extra bitmaps are ignored and layers without a matching bitmap keep their
				// current one.
				if (i < _layerBitmaps.Count)
				{
					m_layers[i].ChangeBitmap(_layerBitmaps[i], _bResize);
				}
			}
			Dirty = true;
			if (_bResize)
			{
				TextureCreated = true;
			}
		}

		internal void ChangeLayerBitmap(int layerIndex, Bitmap32 _layerBitmap, bool _bIgnoreNextLoad = false)
		{
			if (layerIndex >= 0 && layerIndex < m_layers.Count)
			{
				m_layers[layerIndex].ChangeBitmap(_layerBitmap);
				if (_bIgnoreNextLoad)
				{
					// Marks the layer so its next load callback is skipped and the new bitmap is
					// not overwritten by the file contents.
					m_layers[layerIndex].IgnoreNextLoad();
				}
				Dirty = true;
			}
		}

		internal void AddLayer(int layerIndex, GMImageLayer _layer)
		{
			var newLayer = new ImageLayer(this, _layer, false);
			// An index past the end appends the layer.
			if (layerIndex <= m_layers.Count)
			{
				m_layers.Insert(layerIndex, newLayer);
			}
			else
			{
				m_layers.Add(newLayer);
			}
		}

		internal Bitmap32 DeleteLayer(int layerIndex)
		{
			ImageLayer layer = m_layers[layerIndex];
			if (layer.IsEmpty == false)
			{
				Dirty = true;
			}
			m_layers.RemoveAt(layerIndex);
			layer.NewTextureEvent();
			// The removed bitmap, possibly null, is returned to the caller; the frame only becomes
			// dirty if the layer had content.
			return layer.m_bitmap;
		}

		internal void MoveLayer(int _from, int _to)
		{
			if (_from == _to || _from >= m_layers.Count)
			{
				return;
			}
			ImageLayer moveLayer = m_layers[_from];
			m_layers.RemoveAt(_from);
			// The target is checked against the shortened list: with 3 layers, moving 0 to 3
			// leaves 2 after removal, so the layer is appended.
			if (_to > m_layers.Count)
			{
				m_layers.Add(moveLayer);
			}
			else
			{
				m_layers.Insert(_to, moveLayer);
			}
			if (moveLayer.IsEmpty == false)
			{
				Dirty = true;
			}
		}

		internal void Recomposite()
		{
			// Normal frames recomposite through the sprite frame adapter using the dirty rect;
			// preview frames composite their own layer textures into their render target.
			if (m_previewFrame == false)
            {
                SpriteFrame.adapter<GMSpriteFrameAdapter>().Recomposite(m_dirtyRect);            
			}
			else
			{
				GMSpriteFrameAdapter.CompositeBitmapLayers(m_renderTarget,
				m_layers.Select(_l => _l.FrameLayer).ToList(),
				m_layers.Select(_l => _l.m_texture).ToList());
			}
			Dirty = false;
		}

		internal Bitmap32 MergeLayers(IList<int> _layerIndexList, TextureRef mergeTarget)
		{
			// Need to filter out empty layers first as we only need to composite layers with data
			IList<GMImageLayer> layerList = new List<GMImageLayer>();
			bool allEmpty = true;
			for (int i = 0; i < _layerIndexList.Count; i++)
			{
				var layerIndex = _layerIndexList[i];
				var layer = m_layers[layerIndex];
				if (layer.IsEmpty == false)
				{
					layerList.Add(layer.FrameLayer);
					allEmpty = false;
				}
			}

			uint[] outData = null;
			// Check for site of opportunity - don't do render if all empty
			if (allEmpty == false)
			{
				// Generate merged bitmap prepped for new target layer
				GMSpriteFrameAdapter.CompositeBitmapLayers(mergeTarget,
					layerList, layerList.Select(_l => SpriteFrame.adapter<GMSpriteFrameAdapter>().GetLayerImage(_l).adapter<GMSpriteImageAdapter>().GetTexture()).ToList());
				// Get pixel data back for Bitmap32
				outData = mergeTarget.GetActualTexture().GetPixelsToArray();
			}
			// Create the Bitmap32 for the layer history entry
			return new Bitmap32(m_parent.Width, m_parent.Height, outData);
		}

	    internal void UpdateLayerTextures()
	    {
			foreach (var layer in m_layers)
			{
				// Only dirty layers push their bitmap; each UpdateTexture call clears that layer's
				// Dirty flag.
				if (layer.Dirty)
				{
					layer.UpdateTexture(m_dirtyRect);
				}
			}
	    }

		internal void LoadLayerImages(List<int> _loadLayers = null)
		{
			// The counter is set before any load starts because LoadImage can fire the callback at
			// once when the image is already loaded.
			m_loadCount = _loadLayers != null ? _loadLayers.Count : m_layers.Count;
			m_bLoadResized = false;
			if (_loadLayers != null)
			{
				for (int layer = 0; layer < m_layers.Count; ++layer)
				{
					if (_loadLayers.Contains(layer))
					{
						LoadLayerImage(m_layers[layer]);
					}
				}
			}
			else
			{
				for (int layer = 0; layer < m_layers.Count; ++layer)
				{
					LoadLayerImage(m_layers[layer]);
				}            
			}
		}

		internal void LoadLayerImage(ImageLayer _layer)
		{
			int width = m_parent.Width;
			int height = m_parent.Height;
			// The callback is registered before LoadImage for the same reason; after the last
			// pending callback, one resized layer is enough to mark the frame dirty.
			_layer.OnLayerLoad.DoOnce(delegate (bool _bSuccess, bool _bSizeMismatch)
				{
					--m_loadCount;
					m_bLoadResized |= _bSizeMismatch;
					if (m_loadCount == 0)
					{
						bool bResized = m_bLoadResized;
						m_bLoadResized = false;
						if (bResized)
						{
							// Something changed during the load (and has already been saved)
							// Changed flag needs setting to recomposite frame
							Dirty = true;
						}
					}
				});
			_layer.LoadImage(width, height);
		}

		internal void ResizeImageCanvas(int _newWidth, int _newHeight, ipoint _offset, irect _srcRect)
		{
			foreach (var iLayer in m_layers)
			{
				iLayer.ResizeLayer(_newWidth, _newHeight, _offset, _srcRect);
			}
			Dirty = true;
		}

		internal void ScaleImageCanvas(int _newWidth, int _newHeight, IInterpolator _interp)
		{
			foreach (var iLayer in m_layers)
			{
				iLayer.ScaleLayerBitmap(_newWidth, _newHeight, _interp);
			}
			Dirty = true;
		}

		internal void RotateImageCanvas(int _rotStep)
		{
			foreach (var iLayer in m_layers)
			{
				iLayer.RotateLayerBitmap(_rotStep);
			}
			Dirty = true;
		}

		internal void FlipMirror(bool _bFlip)
		{
			foreach (var iLayer in m_layers)
			{
				var layerBitmap = iLayer.m_bitmap;
				if (layerBitmap != null)
				{
					if (_bFlip)
					{
						// Both operations change the bitmap in place; ChangeBitmap then marks the
						// layer dirty so its texture is refreshed.
						layerBitmap.Flip(null);
					}
					else
					{
						layerBitmap.Mirror(null);
					}
					iLayer.ChangeBitmap(layerBitmap);
				}
			}
			Dirty = true;
		}
	}
}
