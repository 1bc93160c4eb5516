/*
 * Hosts a pannable canvas with at most one background image, and owns the graphics resources drawn
 * on it: textures cached by file name and one primitive builder per texture. LoadTexture fills the
 * texture cache and remembers any image it loaded synchronously, so that image's reference can be
 * released later. ReloadTexture swaps a cached texture for a new path. Destroy runs the base
 * teardown, then releases every cached texture, force-loaded image and builder.
 */
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;

namespace SolbeTec.GUI.Gadgets.Sequences.Canvas
{
	public class CanvasArea : PanArea
	{
		private IDictionary<string, TextureRef> m_texs;
		private List<ImageRef> m_forceLoadedImages;
		private IDictionary<TextureRef, PrimitiveBuilder<VertexFormatXYCUV>> m_builders;

		private Image m_image;
		public Image BackgroundImage
		{
			get
			{
				return m_image;
			}
			set
			{
				// Assigning the same instance does nothing; otherwise the previous image is
				// detached and destroyed, so the canvas takes ownership of any image given to it.
				if (ReferenceEquals(m_image, value))
				{
					return;
				}

				if (m_image != null)
				{
					m_image.RemoveFromParent();
					m_image.Destroy();
				}

				m_image = value;
				if (m_image != null)
				{
					AddChildGadget(m_image);
					m_image.HandleMouseEvents = false;
				}
			}
		}

		#region CSS Properties
		[CSS("background_color")]
		public Colour BackgroundColor
		{
			get { return ContentColour; }
			set { ContentColour = value; }
		}
		#endregion

		public CanvasArea()
		{
			CentreFitBuffer = 25;
			UseMiniZoomWidget = false;
			this.HandleMouseEvents = true;
			StyleName = "canvas";
		}

		public PrimitiveBuilder<VertexFormatXYCUV> GetBuilder(TextureRef _texture)
		{
			if (m_builders == null)
			{
				m_builders = new Dictionary<TextureRef, PrimitiveBuilder<VertexFormatXYCUV>>();
			}

			PrimitiveBuilder<VertexFormatXYCUV> ret;
			if (m_builders.TryGetValue(_texture, out ret) == false)
			{
				ret = new PrimitiveBuilder<VertexFormatXYCUV>(ePrimType.TriList, 6, "CanvasArea::CachedBuilder");
				m_builders.Add(_texture, ret);
			}
			else
			{
				// A builder already cached for this texture is reset and reused, which discards
				// whatever the previously returned builder for that texture held.
				ret.Reset();
			}
			ret.SetTexture1(_texture);
			return ret;
		}

		/// <summary>
		/// Drops the old path's cache entry, releases the image reference only if LoadTexture had
		/// force-loaded it, disposes the texture, and writes the newly loaded texture back through
		/// the ref argument.
		/// </summary>
		internal void ReloadTexture(ref TextureRef _texture, string _oldPath, string _newPath)
		{
			m_texs.Remove(_oldPath);

			ImageRef oldImageRef = _texture.ActualTexture?.ImageRef;
			if ((oldImageRef != null) && (m_forceLoadedImages != null) && m_forceLoadedImages.Remove(oldImageRef))
			{
				oldImageRef.DecRefCount();
			}

			_texture.Dispose();

			_texture = LoadTexture(_newPath);
		}

		public TextureRef LoadTexture(string _filename)
		{
			if (m_texs == null)
			{
				m_texs = new Dictionary<string, TextureRef>();
			}

			TextureRef ret;
			if (m_texs.TryGetValue(_filename, out ret))
			{
				return ret;
			}

			// force load the image directly - too big to wait for background thread to load it
			ret = TextureManager.Load(Styles.GUIStyle.ResolveGUIPath(_filename));
			// The synchronous image load runs only when the texture is not yet loaded, and the
			// image is tracked only when that load reports success.
			if ((ret.IsLoaded == false) && (ret.GetActualTexture().ImageRef.Load(ret.GetActualTexture().ImageRef.filename)))
			{
				if (m_forceLoadedImages == null)
				{
					m_forceLoadedImages = new List<ImageRef>();
				}
				m_forceLoadedImages.Add(ret.GetActualTexture().ImageRef);
			}

			m_texs.Add(_filename, ret);
			return ret;
		}

		public override void Destroy()
		{
			base.Destroy();

			if (m_texs != null)
			{
				foreach (var tm in m_texs.Values)
				{
					tm.Dispose();
				}
			}

			if (m_forceLoadedImages != null)
			{
				foreach (var img in m_forceLoadedImages)
				{
					img.DecRefCount();
				}
				m_forceLoadedImages = null;
			}

			if (m_builders != null)
			{
				foreach (var builder in m_builders.Values)
				{
					builder.Free();
				}

			}
		}
	}
}
