namespace SolbeTec.GUI.Gadgets
{
	using SolbeTec.Core.Utils;
	using SolbeTec.Graphics;
	using static SolbeTec.Graphics.Scene;
	using System;
	using System.CodeDom.Compiler;
	using System.Reflection;
	using System.Xml;
	using static SolbeTec.GUI.GUIBase;
	using SolbeTec.GUI.Layout;
	using SolbeTec.GUI.Styles;


	/// <summary>
	/// An image in the GUI
	/// </summary>
	public class CachedImage : GUIBase, IGadget, IImageLoadAutoRender
	{
		/// <summary>
		/// A change of background color for this image
		/// </summary>
		[CSS("background_color", "the background color of the gadget", eCSSMode.Style)]
		public Colour BackgroundColor { get; set; }

		/// <summary>
		/// How to stretch and position the image within the gadget
		/// </summary>
		[CSS("image_flags", "Image flags: stretch, keep aspect ratio", eCSSMode.Style)]
		public eImageStretchAndAlignment ImageFlags { get; set; }

		public global::Core.CoreOS.Graphics.RendererTextureFlags Filter { get; set; }

		public global::Core.CoreOS.Graphics.RendererTextureMode Mode { get; set; }


		/// <summary>
		/// Constructs an instance of this class
		/// </summary>
		public CachedImage() : base("cached_image")
		{
			// Zero means a missing file is not checked again.
			m_missingFilePollRateSeconds = 0;

			Filter = global::Core.CoreOS.Graphics.RendererTextureFlags.Linear;
			Mode = global::Core.CoreOS.Graphics.RendererTextureMode.Wrap;

			// Size starts at zero until the texture dimensions become available during rendering.
			Width  = GUIMeasurement.ZeroDpiPixels;
			Height = GUIMeasurement.ZeroDpiPixels;

			OnRender.DoEveryTime(RenderImage);
		}

		public bool ImageLoadCompletionRenderFilter(AsyncImageLoadCompletions recentCompletions)
		{
			// Only a completion for the current path triggers a re-render; completions for
			// NotFoundImageFilePath are not matched.
			return recentCompletions.ContainsFileCompletion(m_imageFilePath);
		}

		private float m_missingFilePollRateSeconds;

		/// <summary>
		/// Configures if the gui should check back for a missing file.
		/// Useful for images that may be of the right aspect ratio, gets deleted during gameplay, then added back again.
		/// If == 0 then when a file is missing, the displayed image is removed until the gui is closed and re-opened.
		/// If &gt; 0 then the file is checked to determine if it has been added again.
		/// </summary>
		public float MissingFilePollRateSeconds
		{
			get => m_missingFilePollRateSeconds;
			// A change is rendered at once so that a broken image can switch between the fallback
			// and polling.
			set { m_missingFilePollRateSeconds = value; RequireRender = true; }
		}

		private bool m_imageBrokenFromNowOn = false;
		private string m_imageFilePath = string.Empty;

		/// <summary>
		/// The string that supplies the filepath to the image to be used in this image.
		/// May be null or empty if image presence is optional, in which case
		/// missing image behaviour is controlled by MissingFilePollRateSeconds.
		/// See also NotFoundImageFilePath
		/// </summary>
		public string ImageFilePath
		{
			get => m_imageFilePath;
			// Macros are expanded here on assignment, so the getter returns the expanded path and
			// later changes to macro values are not picked up.
			set { var expanded = MacroExpansion.Expand(value); m_imageFilePath = expanded; // the image path may contain a macro
				// Clearing the broken flag lets a newly assigned path be tried again even after an
				// earlier one was marked missing.
				m_imageBrokenFromNowOn = false; // set image broken state to default
				RequireRender = true; // we handle a changed image path by forcing a render
			}
		}

		/// <summary>
		/// An image filepath displayed instead when the image is missing.
		/// </summary>
		public string NotFoundImageFilePath { get; set; }

		/// <summary>
		/// Renders the image for one frame
		/// </summary>
		/// <param name="_deltatime"></param>
		/// <param name="_contentArea"></param>
		void RenderImage(TimeSpan _deltatime, rect _contentArea)
		{
			// The background is drawn first so the image is drawn over it; a null colour draws no
			// background.
			if (BackgroundColor != null)
				DrawQuad(_contentArea.x, _contentArea.y, _contentArea.w, _contentArea.h, BackgroundColor);

			// Once a missing file is marked broken with no polling, the main path is skipped every
			// frame and only the fallback is drawn, until ImageFilePath is set again.
			if (m_imageBrokenFromNowOn && MissingFilePollRateSeconds == 0)
			{
				if (!string.IsNullOrEmpty(NotFoundImageFilePath))
					DrawImageFromFile(NotFoundImageFilePath, _contentArea, ImageFlags, Filter, Mode);
			}
			else if (!string.IsNullOrEmpty(m_imageFilePath))
			{
				var textureDimensions = CachedTextureManager.TryGetDimensions(m_imageFilePath);
				if (textureDimensions.HasValue)
				{
					// The gadget resizes to the texture's pixel size whenever dimensions are
					// known, overriding any Width or Height set earlier; for a 256 x 128 texture
					// it becomes 256 x 128 DPI pixels.
					Width = GUIMeasurement.DpiPixels(textureDimensions.Value.Item1);
					Height = GUIMeasurement.DpiPixels(textureDimensions.Value.Item2);
				}

				var result = DrawImageFromFile(m_imageFilePath, _contentArea, ImageFlags, Filter, Mode);
				if (result == CachedTextureManager.DrawImageFromFileResult.Missing)
				{
					if (MissingFilePollRateSeconds == 0)
						m_imageBrokenFromNowOn = true; // set broken state to permanent
					else
					{
						m_imageBrokenFromNowOn = false;
						// With polling on, a render is scheduled after the next layout, so the
						// file is retried each time a render comes round rather than on a timer.
						WindowManager.OnPostLayout.DoOnce(new PostLayoutEvent(() => { RequireRender = true; })); // render the missing image in case it comes back into existence
					}
				}
			}
		}


		/// <summary>
		/// Creates a new gadget based on the values in an xml node.
		/// </summary>
		/// <param name="_node"></param>
		public void Load(XmlElement _node)
		{
			LayoutManager.BasicLoad(this, _node);
		}


		/// <summary>
		/// Creates a new gadget based on an xml node, adding it to the specified window.
		/// </summary>
		/// <param name="_node"></param>
		/// <param name="_instance"></param>
		public void AddLayout(XmlElement _node, LayoutInstanceID _instance)
		{
			LayoutManager.BasicAddLayout(this, _node, _instance);
		}


		/// <summary>
		/// Returns an xml node that represents the current state of the gadget.
		/// </summary>
		/// <param name="_parentNode"></param>
		/// <param name="_parentDocument"></param>
		/// <returns></returns>
		public virtual XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
		{
			var thisNode = LayoutManager.SaveGadget(this, _parentNode, _parentDocument);
			LayoutManager.SaveContents(this, thisNode, _parentDocument);

			return thisNode;
		}
	}
}
