using Core.CoreOS.Graphics;
using System;
using System.Collections.Generic;

using SolbeTec.Core.Utils;

namespace SolbeTec.Graphics
{
	/// <summary>
	/// Texture
	/// </summary>
	public class Texture
	{
		// Internal image resource
		private ImageRef m_imageRef;				// The cached Image wrapper, to get at the actual image
		/// <summary>
		/// The image reference is taken at most once, on first GPU creation, and released once at
		/// ref count zero or in Destroy.
		/// </summary>
		private bool m_imageRefCountIncremented;	// We don't want to affect cached textures (or we would never unload them)
		private irect m_dirtyRect;					// The region of this texture the image has invalidated

		// GPU texture
		private GPUMutableTexture m_gpuTexture;		// Handle to the GPU texture that our image data is going to end up in

		// UV info
		private float[] m_UVs;

		private eTextureFlags m_flags;              // Render target, or not

		public RendererTextureFlags Filter;         // How the GPU is supposed to look up the texture
		public RendererTextureMode Mode;            // Zero up, zero down etc

		private int RefCount { get; set; }

		/// <summary>
		/// Exposed for profiling/debug
		/// </summary>
		public int DebugSizeBytes
		{
			get
			{
				var gpuTexture = m_gpuTexture;
				if (gpuTexture != null)
				{
					// Counts 4 bytes per texel: 256×128 gives 131072 bytes.
					return (gpuTexture.Width * gpuTexture.Height * 4);
				}

				return 0;
			}
		}

		private object m_refLock = new object();

		/// <summary>
		/// Constructor
		/// </summary>
		public Texture(int _slotIndex, ImageRef _imageref, RendererTextureFlags _filter, bool _setEmpty, bool _setRenderTarget, bool _useStencil)
		{
			// Render target takes priority over empty, and stencil applies only to render targets.
			this.SlotIndex = _slotIndex;
			this.Filter = _filter;
			this.m_gpuTexture = null;
			this.m_imageRefCountIncremented = false;
			this.m_UVs = new float[4];

			if (_setRenderTarget)
			{
				this.m_flags = eTextureFlags.RenderTarget;

				if (_useStencil)
				{
					m_flags |= eTextureFlags.StencilBuffer;
				}
			}
			else if (_setEmpty)
			{
				this.m_flags = eTextureFlags.Empty;
			}
			else
			{
				this.m_flags = eTextureFlags.None;
			}

			ImageRef = _imageref;
		}

		//
		// Texture Setting
		//

		/// <summary>
		/// Set
		/// </summary>
		public void SetTextureActive()
		{
			if (ImageRef != null)
			{
				CreateTextureIfNeeded();

				UpdateDirtyRegionIfNeeded();
			}
		}

		/// <summary>
		/// CreateTextureIfNeeded
		/// </summary>
		private void CreateTextureIfNeeded()
		{
			// The GPU texture is created lazily on first use. The dirty rect is dropped because
			// the texture is built from the current image.
			if (m_gpuTexture == null)
			{
				m_dirtyRect = null;

				IncrementImageRefCountIfNeeded();

				if ((this.m_flags & eTextureFlags.Empty) != 0)
				{
					// Empty textures get the image's size but no pixel upload, and their UVs stay
					// at zero.
					m_gpuTexture = GPUMutableTexture.CreateTexture(DesktopManager.Current.WindowDetails.Renderer, width, height, 1);
				}
				else if ((this.m_flags & eTextureFlags.RenderTarget) != 0)
				{
					bool isStencilBuffer = ((m_flags & eTextureFlags.StencilBuffer) != 0);
					m_gpuTexture = GPURenderTargetTexture.CreateRenderTarget(DesktopManager.Current.WindowDetails.Renderer, isStencilBuffer, width, height);

					Mode = RendererTextureMode.Clamp;
				}
				else
				{
					m_gpuTexture = GPUMutableTexture.CreateTexture(DesktopManager.Current.WindowDetails.Renderer, width, height, 1);

					if (m_gpuTexture != null)
					{
						m_UVs[0] = 0.0f;
						m_UVs[1] = 0.0f;
						m_UVs[2] = 1.0f;
						m_UVs[3] = 1.0f;

						m_gpuTexture.SetTextureData2D(0, 0, m_imageRef.width, m_imageRef.height, 0, m_imageRef.ReadRaw);
					}
				}
			}
		}

		//
		// Rendertarget switching for multi-rendertarget functionality
		//


		/// <summary>
		/// BindRenderTarget
		/// </summary>
		public void BindRenderTarget()
		{
			CreateTextureIfNeeded();

			GPURenderTargetTexture renderTargetTex = m_gpuTexture as GPURenderTargetTexture;

			if (renderTargetTex != null)
			{
				renderTargetTex.SetRenderTarget();
			}
		}

		/// <summary>
		/// ResolveRenderTarget
		/// </summary>
		public void ResolveRenderTarget()
		{
			GPURenderTargetTexture renderTargetTex = m_gpuTexture as GPURenderTargetTexture;

			if (renderTargetTex != null)
			{
				renderTargetTex.ResolveRenderTarget();
			}
		}

		public GPUMutableTexture GetGPUMutableTexture()
		{
			return m_gpuTexture;
		}

		//
		// Exposure
		//

		/// <summary>
		/// Gets the slot index in the texture manager
		/// </summary>
		public int SlotIndex { get; private set; }

		/// <summary>
		/// Gets the Width in texels
		/// </summary>
		public int width { get { return m_imageRef.width; } }

		/// <summary>
		/// Gets the height in texels
		/// </summary>
		public int height { get { return m_imageRef.height; } }

		/// <summary>
		/// Gets the Width in texels
		/// </summary>
		public int TPageWidth { get { return m_imageRef.width; } }

		/// <summary>
		/// Gets the height in texels
		/// </summary>
		public int TPageHeight { get { return m_imageRef.height; } }

		/// <summary>
		/// Gets the ImageRef
		/// </summary>
		public ImageRef ImageRef
		{
			get { return m_imageRef; }
			private set
			{
				// Cleanup
				if (m_imageRef != null)
				{
					// Unhooks the old image first so it no longer calls back into this texture.
					m_imageRef.OnLoadResult.Remove(OnImageLoaded);
				}

				// Set
				m_imageRef = value;

				// Register
				if (m_imageRef != null)
				{
					m_imageRef.OnLoadResult.DoEveryTime(OnImageLoaded);
				}
			}
		}

		/// <summary>
		/// Get UV
		/// </summary>
		public float[] UV { get { return m_UVs; } }

		/// <summary>
		/// Checks if this texture is loaded in its entirety to the card
		/// </summary>
		public bool IsLoaded { get { return ImageRef.IsLoaded; } }

		/// <summary>
		/// Checks if this texture is a render target
		/// </summary>
		public bool IsRenderTarget { get { return ((m_flags & eTextureFlags.RenderTarget) != 0); } }

		/// <summary>
		/// IncRefCount
		/// IncRef is pretty safe thanks to TextureRef doing tricks with Interlocked.Exchange
		/// But we lock here becuase the count can increase and decrease between threads
		/// </summary>
		internal int IncRefCount()
		{
			int count;
			// Returns the count after the increment, read under the same lock.
			lock (m_refLock)
			{
				count = RefCount;
				RefCount = count + 1;
				count = RefCount;
			}

			return count;
		}

		/// <summary>
		/// DecRefCount
		/// </summary>
		internal int DecRefCount()
		{
			int count;
			lock (m_refLock)
			{
				count = RefCount;
				RefCount = count - 1;

				// If we've hit 0, we can't get back to 0 - so we can release without @locking
				if (RefCount == 0)
				{
					// At zero the image reference is dropped, then Release frees the slot and
					// cache entry and destroys this texture.
					DecrementImageRefCountIfNeeded();
					TextureManager.Release(this);
				}
				count = RefCount;
			}

			return count;
		}

		/// <summary>
		/// IncrementImageRefCountIfNeeded
		/// </summary>
		private void IncrementImageRefCountIfNeeded()
		{
			if (m_imageRefCountIncremented == false)
			{
				// track the loading of this texture and whether or not it's suceeded or failed
				this.ImageRef?.IncRefCount();
				m_imageRefCountIncremented = true;
			}
		}

		/// <summary>
		/// DecrementImageRefCountIfNeeded
		/// </summary>
		private void DecrementImageRefCountIfNeeded()
		{
			if (m_imageRefCountIncremented == true)
			{
				this.ImageRef?.DecRefCount();
				m_imageRefCountIncremented = false;
			}
		}

		/// <summary>
		/// Destroy
		/// </summary>
		internal void Destroy()
		{
			ReleaseTexture();

			DecrementImageRefCountIfNeeded();

			ImageRef = null;
		}

		/// <summary>
		/// Texture Reloading/Unloading
		/// </summary>
		private void ReleaseTexture()
		{
			// The next activation recreates the texture and uploads the image again.
			m_gpuTexture = null;
		}

		/// <summary>
		/// OnImageLoaded
		/// </summary>
		private void OnImageLoaded(ImageRef _imgRef, bool _success, bool _manualupdate, irect _dirtyRect)
		{
			// We can only handle dirty rect updating once we've reached OpenGL Land
			if (_manualupdate && _dirtyRect != null)
			{
				// We're alredy dirty! Merge in the new info
				if (m_dirtyRect != null)
				{
					// Repeated updates collapse into one bounding rect until the next activation
					// uploads it.
					m_dirtyRect = irect.MergeRects(m_dirtyRect, _dirtyRect);
				}
				else
				{
					// Cloned so later changes to the caller's rect do not move the stored one.
					m_dirtyRect = _dirtyRect.Clone();
				}
			}
			else
			{
				// A full load, or a manual update without a rect, drops the GPU texture, so the
				// next activation rebuilds it from the whole image.
				ReleaseTexture();
			}
		}

		public void ClearRegion(irect _region, Colour _col)
		{
			if (!VerifyRegion(ref _region)) return;

			// Written in R, G, B, A byte order, 4 bytes per texel. A 10×4 region needs 160 bytes.
			byte blue = (byte)_col.blue;
			byte green = (byte)_col.green;
			byte red = (byte)_col.red;
			byte alpha = (byte)_col.alpha;

			// This is slow - more efficient would be ClearSpan (DX variant existed)
			int size = (_region.w * _region.h) * 4;
			byte[] tmpData = new byte[size];

			for (int index = 0; index < size; index += 4)
			{
				tmpData[index] = red;
				tmpData[index + 1] = green;
				tmpData[index + 2] = blue;
				tmpData[index + 3] = alpha;
			}

			UpdateRegion(_region, tmpData);
		}
		public void UpdateRegion(int x, int y, int w, int h, byte[] _data)
		{
			// Out-of-bounds regions are ignored rather than clamped, unlike ClearRegion.
			if (x < 0 || y < 0 || x + w > width || y + h > height) return;

			// Force the texture we've been given - important to know what we're modifying, and lock before changing!
			VertexManager.Flush();
			// Activation creates the GPU texture and uploads any pending dirty region first, so
			// this write lands on top of it.
			SetTextureActive();

			if (_data.Length == 0) return;
			if (m_gpuTexture == null) return;

			m_gpuTexture.SetTextureData2D(x, y, w, h, 0, _data);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public void UpdateRegion(irect _region, byte[] _data)
		{
			UpdateRegion(_region.x, _region.y, _region.w, _region.h, _data);
		}

		/// <summary>
		/// Writes a region of one mip level (0 is the full-size image).
		/// </summary>
		public void UpdateRegion(int _level, irect _region, byte[] _data)
		{
			if (_level == 0)
			{
				UpdateRegion(_region, _data);
				return;
			}
			VertexManager.Flush();
			SetTextureActive();
			if (_data.Length == 0 || m_gpuTexture == null) return;
			m_gpuTexture.SetTextureData2D(_region.x, _region.y, _region.w, _region.h, _level, _data);
		}

		public void UpdateRegion(irect _region, uint[] _data)
		{
			// Empty data sent
			if (_data.Length == 0) return;

			// Make sure we're updating the correct place
			VertexManager.Flush();
			SetTextureActive();

			m_gpuTexture.SetTextureData2D(_region.x, _region.y, _region.w, _region.h, 0, _data);
		}

		private bool VerifyRegion(ref irect _region)
		{
			// Ensure it's positive dimensions
			if (_region.w < 0)
			{
				// Flips a negative extent so that x becomes the left edge: x=10, w=-4 gives x=6,
				// w=4.
				_region.w *= -1;
				_region.x -= _region.w;
			}

			if (_region.h < 0)
			{
				_region.h *= -1;
				_region.y -= _region.h;
			}

			// Ensure the rect is within the texture
			if (_region.x < 0)
			{
				// Trims the part left of zero: x=-3, w=10 gives x=0, w=7.
				_region.w += _region.x;
				_region.x = 0;
			}

			if (_region.y < 0)
			{
				_region.h += _region.y;
				_region.y = 0;
			}

			// Region isn't valid, exit
			if (_region.x >= width) return false;
			if (_region.y >= height) return false;

			// Clamp the Max X/Y to the texture
			if ((_region.x + _region.w) >= width)
			{
				// Clamps to the texture edge: on a 64-wide texture, x=60, w=10 gives w=4.
				_region.w = width - _region.x;
			}

			if ((_region.y + _region.h) >= height)
			{
				_region.h = height - _region.y;
			}

			// Nothing to update, exit early
			if ((_region.w * _region.h) == 0) return false;

			return true;
		}

		private void UpdateDirtyRegionIfNeeded()
		{
			// Slightly easier, the dirty region just needs to be updated
			if (m_dirtyRect != null)
			{
				int tex_w = (width);
				int tex_h = (height);
				int tex_size = (width * height);

				int dirty_size = (m_dirtyRect.w * m_dirtyRect.h);

				if (dirty_size > 0)
				{
					// Most cases will be sub region updating, but sometimes the entire thing has to be reloaded
					if (((float)dirty_size) < (tex_size * 0.5f) && m_dirtyRect.x >= 0 && m_dirtyRect.y >= 0 &&
						m_dirtyRect.right <= tex_w && m_dirtyRect.bottom <= tex_h)
					{
						// Read out the dirty rect
						uint[] tmpData = new uint[m_dirtyRect.w * m_dirtyRect.h];
						// The source is row-major with a stride of the texture width. A rect at
						// (5,2) in a 100-wide image starts at texel 205.
						int srcIndex = (m_dirtyRect.y * tex_w) + m_dirtyRect.x;
						int destIndex = 0;

						for (int j = 0; j < m_dirtyRect.h; j++)
						{
							// BlockCopy offsets and counts are in bytes, which is why texel counts
							// are multiplied by 4.
							System.Buffer.BlockCopy(m_imageRef.ReadRaw, (srcIndex * 4), tmpData, (destIndex * 4), (m_dirtyRect.w * 4));
							srcIndex += tex_w;
							destIndex += m_dirtyRect.w;
						}

						// Update!
						m_gpuTexture.SetTextureData2D(m_dirtyRect.x, m_dirtyRect.y, m_dirtyRect.w, m_dirtyRect.h, 0, tmpData);
					}
					else
					{
						// Used when the dirty area is at least half the texture or reaches outside
						// it. For example, 80×70 = 5600 on a 100×100 texture is at least 5000, so
						// the whole image is uploaded.
						m_gpuTexture.SetTextureData2D(0, 0, m_imageRef.width, m_imageRef.height, 0, m_imageRef.ReadRaw);
					}
				}
			}
			// Cleared even when nothing was uploaded, for example when the area was zero.
			m_dirtyRect = null;
		}

		/// <summary>
		/// Update
		/// </summary>
		public void UpdateTextureData(uint[] _data)
		{
			// Empty data send
			if (_data.Length == 0) return;

			// Make sure we're updating the correct place
			VertexManager.Flush();
			SetTextureActive();

			// Update!
			m_gpuTexture?.SetTextureData2D(0, 0, width, height, 0, _data);
		}

		/// <summary>
		/// Lock
		/// </summary>
		public uint[] GetPixelsToArray()
		{
			// Flush vertices & set ourselves as the active texture (so it's responsible for any pending dirty areas)
			VertexManager.Flush();
			SetTextureActive();

			GPUMutableTexture mutableTexture = m_gpuTexture;

			if (mutableTexture != null)
			{
				// The TextureRef holds a reference while a render target is bound for the read-back
				// (kept as drawn: not cleared); any other texture is read as it is.
				using (TextureRef texRef = new TextureRef(this))
				{
					if (IsRenderTarget)
						Scene.PushRenderTarget(texRef, false);
					uint[] data = mutableTexture.GetTextureData2D(0, 0, width, height, 0);
					if (IsRenderTarget)
						Scene.PopRenderTarget();

					return data;
				}
			}

			// Empty array when no GPU texture exists.
			return new uint[0];
		}
	}

	public struct TexturedPrimitiveParameters
	{
		public readonly GPUBaseTexture GPUTexture;
		public readonly RendererTextureFlags Filter;
		public readonly RendererTextureMode Mode;

		public TexturedPrimitiveParameters(GPUBaseTexture gpuTexture, RendererTextureFlags rendererTextureFlags, RendererTextureMode rendererTextureMode)
		{
			GPUTexture = null;
			Filter = RendererTextureFlags.Nearest;
			Mode = RendererTextureMode.Wrap;

			GPUTexture = gpuTexture;
			Filter = rendererTextureFlags;
			Mode = rendererTextureMode;
		}


		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public bool IsChangedFrom(TexturedPrimitiveParameters tpp)
		{
			// The GPU texture is compared by reference.
			return (GPUTexture != tpp.GPUTexture || Filter != tpp.Filter || Mode != tpp.Mode);
		}


		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public static TexturedPrimitiveParameters Texture1From(TextureRef textureRef)
		{
			// A null ref falls back to the flat white texture here. Texture2From keeps null and
			// yields a null GPU texture.
			return new TexturedPrimitiveParameters(textureRef ?? TextureManager.Flat);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public static TexturedPrimitiveParameters Texture2From(TextureRef textureRef)
		{
			return new TexturedPrimitiveParameters(textureRef);
		}


		private TexturedPrimitiveParameters(TextureRef textureRef)
		{
			GPUTexture = null;
			Filter = RendererTextureFlags.Nearest;
			Mode = RendererTextureMode.Wrap;

			if (textureRef != null)
			{
				Texture texture = textureRef.ActualTexture;
				if (texture != null)
				{
					// Activating first makes sure the handle read below exists and holds uploaded
					// data.
					texture.SetTextureActive();
					GPUTexture = texture.GetGPUMutableTexture();
					Filter = texture.Filter;
					Mode = texture.Mode;
				}
			}
		}
	}
}
