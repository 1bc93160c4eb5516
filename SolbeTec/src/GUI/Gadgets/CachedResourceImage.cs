/*
 * Shows a single picture in a GUI gadget, either an image file drawn by path or a font icon
 * (IconTTF), and fills a background colour behind it. The picture can be set directly with
 * ShowFileImage or ShowIcon, or come from a data object: setting DataSourceObj runs Refresh, which
 * asks IconPathGetter for a path and picks the icon or file branch from that string.
 * m_imageFilePath and m_iconTTF are kept so at most one is non-null, and RenderImage draws
 * whichever is set. As an image-load listener, the gadget re-renders when its file finishes
 * loading asynchronously.
 */
using System;
using System.Linq;
using System.Xml;
using Core.CoreOS.Graphics;
using Graphics;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using static SolbeTec.Graphics.Scene;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;

namespace SolbeTec.GUI.Gadgets
{
	/// <summary>
	/// Every setter that changes what is drawn sets RequireRender, so the change shows on the next
	/// frame rather than waiting for another invalidation.
	/// </summary>
	public class CachedResourceImage : GUIBase, IGadget, IImageLoadCompletionListener
	{
		/// <summary>
		/// Maps the bound data object to a resource string: a leading '[' is treated as a font-icon
		/// spec, and anything else as a GUI path to resolve.
		/// </summary>
		public delegate string IconPathGetterDelegate(object dataObj);

		string m_imageFilePath;
		IconTTF m_iconTTF;
		Colour mBackgroundColor = Colour.Transparent;
		eImageStretchAndAlignment mImageFlags = eImageStretchAndAlignment.CentrePreservingAspect;
		RendererTextureFlags mFilter;
		RendererTextureMode mMode = RendererTextureMode.Wrap;
		float mImageInnerFrameThicknessDpiPx;
		/// <summary>
		/// The bound data object; when set, load completions can re-query IconPathGetter through
		/// it.
		/// </summary>
		object m_dataObj;

		public CachedResourceImage()
			: base("cached_image")
		{
			// Drawing happens only through this per-render callback, so the setters just flag
			// RequireRender.
			OnRender.DoEveryTime(RenderImage);
		}

		[CSS("background_color", "the background color of the gadget", eCSSMode.Style)]
		public Colour BackgroundColor
		{
			get
			{
				return mBackgroundColor;
			}
			set
			{
				mBackgroundColor = value;
				RequireRender = true;
			}
		}

		[CSS("image_flags", "Image flags: stretch, keep aspect ratio", eCSSMode.Style)]
		public eImageStretchAndAlignment ImageFlags
		{
			get
			{
				return mImageFlags;
			}
			set
			{
				mImageFlags = value;
				RequireRender = true;
			}
		}

		[CSS("vector_icon_size", "the size of the vector icon", eCSSMode.Style)]
		public GUIMeasurement VectorIconSize { get; set; }

		public RendererTextureFlags Filter
		{
			get
			{
				return mFilter;
			}
			set
			{
				mFilter = value;
				RequireRender = true;
			}
		}

		public RendererTextureMode Mode
		{
			get
			{
				return mMode;
			}
			set
			{
				mMode = value;
				RequireRender = true;
			}
		}

		public float ImageInnerFrameThicknessDpiPx
		{
			get
			{
				return mImageInnerFrameThicknessDpiPx;
			}
			set
			{
				mImageInnerFrameThicknessDpiPx = value;
				RequireRender = true;
			}
		}

		public IconPathGetterDelegate IconPathGetter { get; set; }
		
		/// <summary>
		/// True only for the file-image branch; RenderImage uses it so the inner frame inset
		/// applies to file images and not to icons.
		/// </summary>
		public bool ShowingImage
		{
			get
			{
				return m_iconTTF == null && !string.IsNullOrEmpty(m_imageFilePath);
			}
		}

		public string ImageFilePath
		{
			get
			{
				return m_imageFilePath;
			}
		}

		public IconTTF IconTTF
		{
			get
			{
				return m_iconTTF;
			}
		}

		public object DataSourceObj
		{
			get
			{
				return m_dataObj;
			}
			set
			{
				m_dataObj = value;
				Refresh();
			}
		}

		//------------- Methods -------------

		void Refresh()
		{
			// Both sources are cleared first, so a null data object or a blank path from the
			// getter leaves the gadget showing only its background.
			m_iconTTF = null;
			m_imageFilePath = null;
			if (m_dataObj != null)
			{
				string iconPath = IconPathGetter(m_dataObj);
				if (iconPath == null || string.IsNullOrWhiteSpace(iconPath))
				{
					RequireRender = true;
					return;
				}

				// A '[' prefix selects the font-icon branch and skips path resolution.
				if (iconPath != null && iconPath.StartsWith('['))
				{
					m_imageFilePath = null;
					m_iconTTF = new IconTTF(iconPath);
				}
				else
				{
					// The path goes through GUIStyle resolution and then macro expansion; if that
					// yields an empty string, both fields stay null and nothing is drawn.
					iconPath = MacroExpansion.Expand(GUIStyle.ResolveGUIPath(iconPath));
					if (!string.IsNullOrEmpty(iconPath))
					{
						m_imageFilePath = iconPath;
						m_iconTTF = null;
					}
				}
			}

			RequireRender = true;
		}

		public void Clear()
		{
			m_iconTTF = null;
			m_imageFilePath = null;
			m_dataObj = null;
			RequireRender = true;
		}

		/// <summary>
		/// Dropping the data object stops later load completions from calling Refresh and replacing
		/// this explicit image.
		/// </summary>
		public void ShowFileImage(string imageFilePath)
		{
			m_imageFilePath = imageFilePath;
			m_iconTTF = null;
			m_dataObj = null;
			RequireRender = true;
		}

		/// <summary>
		/// The string is passed straight to IconTTF with no '[' check, unlike the data-object path.
		/// </summary>
		public void ShowIcon(string fontIconString)
		{
			m_imageFilePath = null;
			m_iconTTF = new IconTTF(fontIconString);
			m_dataObj = null;
			RequireRender = true;
		}

		public void ImageLoadCompletionHandler(AsyncImageLoadCompletions recentCompletions)
		{
			// An icon that was set directly, with no getter, cannot change on a load completion,
			// so it is ignored.
			if (IconPathGetter == null && m_iconTTF != null)
			{
				return;
			}

			if (m_iconTTF == null)
			{
				// For a file image, only a completion for this exact path triggers a redraw.
				if (m_imageFilePath != null && recentCompletions.ContainsFileCompletion(m_imageFilePath))
				{
					RequireRender = true;
				}
			}
			else if (m_dataObj != null)
			{
				// While an icon is shown for a data object, the getter is asked again; if it now
				// returns a non-icon path, Refresh switches to the file branch.
				string resPath = IconPathGetter(m_dataObj);
				if (resPath != null && !resPath.StartsWith('[')) //Ignores icon paths
				{
					//A different image may be loaded so need to re-resolve the filename
					Refresh();
				}
			}
		}

		//------------- Render -------------

		void RenderImage(TimeSpan _deltaTime, rect _contentArea)
		{
			// The background is drawn first, over the full content area before any inset, and only
			// when it is at least partly opaque.
			if (BackgroundColor != null && BackgroundColor.alpha > 0)
			{
				Scene.DrawQuad(_contentArea.x, _contentArea.y, _contentArea.w, _contentArea.h, BackgroundColor);
			}

			if (mImageInnerFrameThicknessDpiPx > 0 && ShowingImage)
			{
				// The thickness is converted from DPI pixels to screen pixels and floored. For
				// example, 2 DPI px at a 1.5 conversion gives 3 px, so a 100x60 area shrinks to
				// 94x54 at offset 3,3, clamped at zero size.
				float pixelThickness = (float)Math.Floor(mImageInnerFrameThicknessDpiPx * DPIPixelToScreenConversion);

				_contentArea = new rect(
					_contentArea.x + pixelThickness,
					_contentArea.y + pixelThickness,
					Math.Max(0, _contentArea.w - 2 * pixelThickness), 
					Math.Max(0, _contentArea.h - 2 * pixelThickness),
					false);
			}

			if (!_contentArea.IsEmpty)
			{
				if (m_iconTTF != null)
				{
					float scaling = ScreenToDPIPixelConversion;
					// The size comes from VectorIconSize scaled by 0.75 and rounded, or else from
					// the content height. For example, 32 px at scaling 1 gives (int)(24 + 0.5) =
					// 24.
					int size = VectorIconSize != null ?
						(int)(VectorIconSize.ToPixels(this) * scaling * 0.75f + 0.5f)
						:
						(int)(RelativeContentRect.h * scaling + 0.5f);
					m_iconTTF.FontSize = Math.Min(60, size);//Can't request a rendering size bigger than 60 pixels at the moment
					DrawIconTTF(m_iconTTF, _contentArea, this.ContentColour);
				}
				else if (!String.IsNullOrEmpty(m_imageFilePath))
				{
					Scene.DrawImageFromFile(m_imageFilePath, _contentArea, ImageFlags, Filter, Mode);
				}
			}
		}

		/// <summary>
		/// The glyph is copied from its texture-page slot at native width and height, centred in
		/// the area and not scaled to fit. When no cached glyph is returned, nothing is drawn.
		/// </summary>
		static void DrawIconTTF(IconTTF iconttf, rect _contentArea, Colour contentColour)
		{
			CachedGlyph cachedglyph = iconttf.GetGlyph();
			if (cachedglyph == null)
			{
				return;
			}

			GlyphTextureSlot slot = cachedglyph.slot;
			rect sourceRegion = new rect(slot.loc.x, slot.loc.y, cachedglyph.width, cachedglyph.height);
			rect targetArea = _contentArea.GetCentredChildRect(cachedglyph.width, cachedglyph.height);
			Scene.DrawTexturedQuadRegion(slot.TexturePage, targetArea, sourceRegion, contentColour);
		}

		//------------- Serialisation

		public void Load(XmlElement _node)
		{
			// Loading and layout both go through the shared LayoutManager helpers, with no extra
			// attributes of this gadget's own.
			LayoutManager.BasicLoad(this, _node);
		}

		public void AddLayout(XmlElement _node, LayoutInstanceID _instance)
		{
			LayoutManager.BasicAddLayout(this, _node, _instance, true);
		}

		public virtual XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
		{
			// The gadget element is written first, so its contents can be saved beneath it.
			XmlElement gadgetNode = LayoutManager.SaveGadget(this, _parentNode, _parentDocument);
			LayoutManager.SaveContents(this, gadgetNode, _parentDocument);
			return gadgetNode;
		}
	}
}
