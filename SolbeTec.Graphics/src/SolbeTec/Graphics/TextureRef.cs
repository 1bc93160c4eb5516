using System.Threading;
using SolbeTec.Core.Utils;

namespace SolbeTec.Graphics
{
	public static class ImageRefToTextureRefExtensionMethods
	{
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public static TextureRef ToTextureCached(this ImageRef _imageRef)
		{
			return TextureManager.Create(_imageRef);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public static TextureRef ToTextureCached(this ImageRef _imageRef, global::Core.CoreOS.Graphics.RendererTextureFlags _rendererTextureFlags)
		{
			return TextureManager.Create(_imageRef, _rendererTextureFlags);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public static TextureRef ToTextureUncached(this ImageRef _iamgeRef, global::Core.CoreOS.Graphics.RendererTextureFlags _rendererTextureFlags)
		{
			return TextureManager.CreateUncached(_iamgeRef, _rendererTextureFlags);
		}
	}

	/// <summary>
	/// TextureRef
	/// Contains a reference to a texture (a smart pointer)
	/// </summary>
	public sealed class TextureRef : System.IDisposable
	{
		// the actual texture itself
		private Texture m_actualTexture;

		/// <summary>
		/// Gets the UVs of the texture
		/// </summary>
		public float[] UV { get { return ActualTexture.UV; } }

		/// <summary>
		/// Gets the Width in texels
		/// </summary>
		public int width { get { return ActualTexture.width; } }

		/// <summary>
		/// Gets the height in texels
		/// </summary>
		public int height { get { return ActualTexture.height; } }

		/// <summary>
		/// Width of the Texturepage in pixels
		/// </summary>
		public int TPageWidth { get { return ActualTexture.width; } }

		/// <summary>
		/// Height of the Texturepage in pixels
		/// </summary>
		public int TPageHeight { get { return ActualTexture.height; } }

		public rect WholeAreaRect { get { return new rect(0, 0, width, height, false); } }

		/// <summary>
		/// Returns true if the texture is loaded and available to OpenGL
		/// </summary>
		public bool IsLoaded { get { return ActualTexture.IsLoaded; } }

		public ref WeakEventStruct<ImageLoadedHandler> OnLoad
		{
			// Returned by ref so registrations change the image's own event struct, not a copy.
			get { return ref ActualTexture.ImageRef.OnLoad; }
		}

		public Texture ActualTexture { get { return m_actualTexture; } }
		public Texture GetActualTexture() { return ActualTexture; }

		/// <summary>
		/// Construct a TextureRef given a Texture
		/// </summary>
		public TextureRef(Texture _texture)
		{
			// Each TextureRef adds one reference, and Dispose removes it.
			_texture.IncRefCount();
			m_actualTexture = _texture;
		}

		/// <summary>
		/// Destructor
		/// </summary>
		~TextureRef()
		{
			// Runs on the finalizer thread if Dispose was never called.
			Dispose();
		}

		public void Dispose()
		{
			// It's possibe to have a Texture (and thus a TextureRef) but not have an underlying image yet.
			// Because this is in a destructor (can happen on different threads), we want to use an Exchange
			Texture tex = Interlocked.Exchange(ref m_actualTexture, null);
			// Exchange lets only the first caller see the texture, so Dispose and the finalizer
			// together decrement at most once. After Dispose, ActualTexture is null and the
			// forwarding properties throw.
			if (tex != null)
			{
				tex.DecRefCount();
			}
		}

		/// <summary>
		/// Also nulls the caller's variable so it cannot be disposed twice through it.
		/// </summary>
		public static void DisposeTexture(ref TextureRef _texRef)
		{
			if (_texRef != null)
			{
				_texRef.Dispose();
				_texRef = null;
			}
		}



		public static bool UpdateTextureRef(string _newtexturefile, ref TextureRef _textureRef, ImageLoadedHandler _loadHandler)
		{
			// The expanded name is what gets compared with the image's filename.
			_newtexturefile = MacroExpansion.Expand(_newtexturefile);

			// If the new file is different to the original file
			if (_textureRef == null || _textureRef.GetActualTexture().ImageRef == null || _newtexturefile != _textureRef.GetActualTexture().ImageRef.filename)
			{
				// Release the original managed texture
				if (_textureRef != null)
				{
					ImageRef texRef = _textureRef.GetActualTexture().ImageRef;
					if (texRef != null)
					{
						// Unhooks the handler from the old image before release so it is not
						// called for that image.
						texRef.OnLoad.Remove(_loadHandler);
					}

					_textureRef.Dispose();
					_textureRef = null;
				}

				// Get a new texture from the image manager if required
				_textureRef = !string.IsNullOrEmpty(_newtexturefile) ? TextureManager.Load(_newtexturefile) : null;

				// register for loading events
				if (_textureRef != null)
				{
					// An empty name leaves the ref null and still returns true.
					_textureRef.GetActualTexture().ImageRef.OnLoad.DoEveryTime(_loadHandler);
				}

				return true;
			}

			// No change
			return false;
		}

		public static bool UpdateTextureRef(string _newtexturefile, ref TextureRef _textureRef)
		{
			_newtexturefile = MacroExpansion.Expand(_newtexturefile);

			// If the new file is different to the original file
			if (_textureRef == null || _textureRef.GetActualTexture().ImageRef == null || _newtexturefile != _textureRef.GetActualTexture().ImageRef.filename)
			{
				// Release the original managed texture
				if (_textureRef != null)
				{
					_textureRef.Dispose();
					_textureRef = null;
				}

				// Get a new texture from the image manager if required
				_textureRef = !string.IsNullOrEmpty(_newtexturefile) ? TextureManager.Load(_newtexturefile) : null;
				return true;
			}

			// No change
			return false;
		}
	}
}
