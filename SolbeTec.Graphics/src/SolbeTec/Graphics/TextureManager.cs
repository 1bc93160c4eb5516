using Core.CoreOS.Graphics;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

using SolbeTec.Core.Utils;

namespace SolbeTec.Graphics
{
	/// <summary>
	/// The cache holds at most one texture per ImageRef.ID. Slot indices are recycled through the
	/// free list.
	/// </summary>
	public static class TextureManager
	{
		// The texture caching
		const int BASE_LIST_SIZE = 4096;
		static ConcurrentDictionary<long, Texture> m_TextureCache;


		static List<Texture> ms_Textures;
		static Stack<int> ms_FreeList;
		static readonly object ms_SlotLock = new object();

		public static TextureRef Flat { get; private set; }
		static ImageRef WhiteImage;

		/// <summary>
		/// Init on startup
		/// </summary>
		internal static void Initialise()
		{
			// Initialize Texture Cache Dictionary
			m_TextureCache = new ConcurrentDictionary<long, Texture>();

			// Prefills 4096 empty slots. The free list is pushed in ascending order, so the first
			// Pop returns 4095.
			ms_Textures = new List<Texture>(BASE_LIST_SIZE);
			ms_FreeList = new Stack<int>();

			// populate the list
			for (int i = 0; i < BASE_LIST_SIZE; ++i)
			{
				ms_FreeList.Push(i);
				ms_Textures.Add(null);
			}



			// Preload white texture
			uint[] white = new uint[1] { 0xFFFFFFFF };
			WhiteImage = new ImageRef(1, 1, white, true);

			// A 1×1 white texture. This static reference keeps its count above zero.
			Flat = Create(WhiteImage);
		}

		/// <summary>
		/// Retrieve a texture from the texture manager, create it if it doesn't exist
		/// </summary>
		public static TextureRef Create(ImageRef _imageRef)
		{
			// Under certain circumstances, we can reuse image objects from the image manager.
			if (m_TextureCache.TryGetValue(_imageRef.ID, out Texture cachedTex))
			{
				return new TextureRef(cachedTex);
			}

			Texture tex = new Texture(AllocSlotIndex(), _imageRef, RendererTextureFlags.Linear, false, false, false);
			m_TextureCache.GetOrAdd(_imageRef.ID, tex);
			return new TextureRef(tex);
		}

		/// <summary>
		/// Retrieve a texture from the texture manager, create it if it doesn't exist
		/// </summary>
		public static TextureRef Create(ImageRef _image, RendererTextureFlags _filter)
		{
			// Under certain circumstances, we can reuse image objects from the image manager.
			if (!m_TextureCache.TryGetValue(_image.ID, out Texture tex))
			{
				Texture newTex = new Texture(AllocSlotIndex(), _image, _filter, false, false, false);

				// Force this on, becuase there can be a thread racing between TryGet + GetOrAdd
				tex = m_TextureCache.GetOrAdd(_image.ID, newTex);
			}
			else
			{
				// Set this here, missed from the previous implementation
				tex.Filter = _filter;
			}

			return new TextureRef(tex);
		}

		public static TextureRef CreateUncached(ImageRef _image, RendererTextureFlags _filter)
		{
			return new TextureRef(new Texture(AllocSlotIndex(), _image, _filter, false, false, false));
		}

		/// <summary>
		/// Creates a render target texture
		/// </summary>
		public static TextureRef CreateRenderTarget(ImageRef _image, RendererTextureFlags _filter = RendererTextureFlags.Nearest, bool _useStencil = false)
		{
			// Under certain circumstances, we can reuse image objects from the image manager.
			if (!m_TextureCache.TryGetValue(_image.ID, out Texture tex))
			{
				// An existing cached texture for the ID is returned as it is, whatever its kind.
				Texture newTex = new Texture(AllocSlotIndex(), _image, _filter, false, true, _useStencil);
				tex = m_TextureCache.GetOrAdd(_image.ID, newTex);
			}
			return new TextureRef(tex);
		}

		/// <summary>
		/// Creates an empty mutable texture
		/// </summary>
		public static TextureRef CreateEmpty(ImageRef _image, RendererTextureFlags _filter = RendererTextureFlags.Linear)
		{
			// Under certain circumstances, we can reuse image objects from the image manager.
			if (!m_TextureCache.TryGetValue(_image.ID, out Texture tex))
			{
				Texture newTex = new Texture(AllocSlotIndex(), _image, _filter, true, false, false);
				tex = m_TextureCache.GetOrAdd(_image.ID, newTex);
			}
			return new TextureRef(tex);
		}

		private static int AllocSlotIndex()
		{
			lock (ms_SlotLock)
			{
				// When the free list is empty, the list grows and the new index is the old count.
				if (ms_FreeList.Count == 0)
				{
					int index = ms_Textures.Count;
					ms_Textures.Add(null);
					return index;
				}

				return ms_FreeList.Pop();
			}
		}


		/// <summary>
		/// Retrieve a texture by its filename and create it if it doesn't exist
		/// </summary>
		public static TextureRef Load(string _filename)
		{
			return Create(ImageManager.Load(_filename, false));
		}

		/// <summary>
		/// Retrieve a texture by its filename and create it if it doesn't exist
		/// </summary>
		public static TextureRef Load(string _filename, RendererTextureFlags _filter)
		{
			return Create(ImageManager.Load(_filename, false), _filter);
		}

		internal static void Release(Texture _textureToRemove)
		{
			if (_textureToRemove.ImageRef != null)
			{
				// The entry is removed only if it still maps to this texture, since uncached
				// textures can share an image ID.
				if (m_TextureCache.TryGetValue(_textureToRemove.ImageRef.ID, out Texture cachedTex) && cachedTex == _textureToRemove)
				{
					m_TextureCache.TryRemove(_textureToRemove.ImageRef.ID, out cachedTex);
				}
			}

			lock (ms_SlotLock)
			{
				ms_Textures[_textureToRemove.SlotIndex] = null;
				ms_FreeList.Push(_textureToRemove.SlotIndex);
			}

			// Destroy clears ImageRef, so the cache entry must be removed by ID before this call.
			_textureToRemove.Destroy();
		}

		internal static void ReleaseAll()
		{
			// Only cached textures are destroyed, and their slots are not returned to the free
			// list.
			foreach (var item in m_TextureCache)
			{
				item.Value.Destroy();
			}
			m_TextureCache.Clear();
		}

		public static string GetDebugInfo()
		{
			int texCount = 0;
			long rawMemoryBytes = 0;

			foreach (var item in m_TextureCache.Values)
			{
				int texBytes = item.DebugSizeBytes;
				if (texBytes > 0)
				{
					rawMemoryBytes += texBytes;
					texCount++;
				}
			}

			// Integer division truncates: 3.9 MB reports as 3.
			long rawMemoryMB = rawMemoryBytes / (1024 * 1024);

			return $"IDE PID: {System.Environment.ProcessId} Textures:{texCount} SizeMB:{rawMemoryMB}";
		}
	}
}
