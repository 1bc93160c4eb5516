/*
 * A gallery thumbnail gadget for one image frame that draws a highlight when selected, a tiled
 * background and the frame's texture scaled to fit, and draws a see-through copy while being
 * dragged. Both constructors run Initialise, which hooks the render, drag-render, mouse and key
 * handlers and adds a disabled delete button as a child. The static BackgroundTexture and
 * BackgroundTexScale are shared by every frame; InitBGTexture rebuilds them from the editor
 * preferences, and RenderEvent reads them on each draw. Each frame owns its own texture and
 * disposes it when the texture is replaced or the frame is destroyed.
 */
using System;
using System.Xml;
using SolbeTec;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Types;
using SolbeTec.Core.Tasks;
using SolbeTec.MVCFormat;
using SolbeTec.GUI;
using SolbeTec.GUI.Styles;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.Graphics;
using SolbeTec.Graphics.Animation;
using SolbeTec.Drawing.Animation;
using SolbeTec.Plugins;
using SolbeTec.Plugins.CorePlugins.ImageEditor;
using OpenTK;
using OpenTK.Input;
using OpenTK.Graphics;
using SolbeTec.Plugins.CorePlugins.GUI;
using Bitmap = ObtaNix.Pnglite.Bitmap;
using PngLite = ObtaNix.Pnglite.Png;

namespace SolbeTec.Plugins.CorePlugins.ImageEditor.Gadgets
{
	/*
	 * Frame Viewer
	 */
	internal class GalleryFrame : GUIBase, IGadget
	{
		#region Public members

		public bool Selected
		{
			get { return m_selected; }
			set
			{
				// Only a real change asks for a redraw, so setting the same value again costs
				// nothing.
				if (m_selected != value)
				{
					m_selected = value;
					RequireRender = true;
				}
			}
		}

		public readonly GMSprite_Controller OwnerSprite;

		/// <summary>
		/// Ratio of texels to content units for the background pattern, set by InitBGTexture and
		/// used when RenderEvent builds the background source region.
		/// </summary>
		public static float BackgroundTexScale = 1.0f;

		public SolbeTec.GUI.Gadgets.Button DeleteButton
		{
			get { return (m_deleteButton); }
		}

		#endregion
		#region Member data

		private GUIStyle m_highlightFrame = new GUIStyle();

		protected TextureRef m_texture;
		/// <summary>
		/// Stored in child space by MouseDownEvent so DragRenderEvent can keep the same point of
		/// the frame under the cursor.
		/// </summary>
		protected point m_grabPoint = new point(); // The point where we start our drag op
		private bool m_selected;
		private SolbeTec.GUI.Gadgets.Button m_deleteButton = new SolbeTec.GUI.Gadgets.Button();

		public static TextureRef BackgroundTexture;

		#endregion
		#region Construction/Destruction

		public GalleryFrame()
		{
			Initialise("gallery_frame_style");
		}

		public GalleryFrame(SolbeTec.MVCFormat.GMSprite_Controller _sprite)
		{
			OwnerSprite = _sprite;
			Initialise("gallery_frame_style");
		} // end GalleryFrame

		private void Initialise(string _styleName)
		{
			StyleName = _styleName;
			OnRender += RenderEvent;
			OnDragRender += DragRenderEvent;
			OnMouseDown += MouseDownEvent;
			OnKeyDown += KeyDownEvent;

			m_highlightFrame.StyleName = "timeline_frame_highlight";

			m_deleteButton.StyleName = "ie_gallery_delete_button";
			AddGadget(m_deleteButton);
			// The delete button starts disabled; nothing in this class enables it.
			m_deleteButton.RequestDisabled = true;
		}

		public override void Destroy()
		{
			m_highlightFrame.Destroy();

			if (m_texture != null)
			{
				m_texture.Dispose();
			}

			base.Destroy();
		}

		public virtual void SetTexture(TextureRef _tex)
		{
			// Passing the texture already held does nothing, so the held texture is not disposed
			// while still in use.
			if (m_texture != _tex)
			{
				if (m_texture != null)
				{
					// The frame owns its texture, so the old one is disposed before the new one
					// replaces it.
					m_texture.Dispose();
				} // end if

				m_texture = _tex;

				RequireRender = true;
			} // end if
		}

		#endregion
		#region Input

		protected virtual void MouseDownEvent(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			// Converting first keeps the grab point in the same space that DragRenderEvent later
			// scales by Layout.AbsoluteScale.
			Layout.ConvertRelativePositionToChildSpace(_mousex, _mousey, out _mousex, out _mousey);

			m_grabPoint.x = _mousex;
			m_grabPoint.y = _mousey;
		} // end MouseDownEvent

		protected virtual bool KeyDownEvent(Key _key, uint _scanCode, KeyModifiers _modifiers, bool _repeat)
		{
			if (_key == Key.Right || _key == Key.Left)
			{
				// Find owning gallery panel
				GUIBase parentNode = parent;
				// Walks up the parent chain until it reaches the nearest ImageGalleryPanel or runs
				// out of parents; without a panel the key is ignored.
				while (parentNode != null && !(parentNode is ImageGalleryPanel))
				{
					parentNode = parentNode.parent;
				}

				ImageGalleryPanel galleryPanel = parentNode as ImageGalleryPanel;
				if (galleryPanel != null)
				{
					ImageGallery imageGallery = galleryPanel.ImageGallery;
					if (imageGallery != null)
					{
						// Left selects the previous frame and Right the next, counted from the
						// gallery's current selection rather than from this frame.
						int frameIndex = (_key == Key.Left) ? (imageGallery.SelectedFrame - 1) : (imageGallery.SelectedFrame + 1);
						imageGallery.SelectFrame(frameIndex, false);
					}
				}
			}

			// Always reports the key as not handled, even after changing the selection.
			return false;
		}

		#endregion
		#region Rendering

		protected virtual void DragRenderEvent(TimeSpan _deltatime, rect _contentArea, GUIBase _dropTargetGadget)
		{
			// Only render 1:1 - we don't need special scale or interpolated playback rendering
			if (_dropTargetGadget != null)
			{
				float frameWidth = AbsoluteContentRect.w;
				float frameHeight = AbsoluteContentRect.h;
				// The scaled grab offset is taken off the drop position, so the copy stays where
				// it was grabbed; a grab at (10,5) with scale 2 shifts the copy 20 left and 10 up.
				float screenX = _contentArea.x - (m_grabPoint.x * Layout.AbsoluteScale);
				float screenY = _contentArea.y - (m_grabPoint.y * Layout.AbsoluteScale);
				rect drawArea = new rect(screenX, screenY, frameWidth, frameHeight);
				Scene.DrawTexturedQuadRegion(m_texture, drawArea,
					new rect(0.0f, 0.0f, m_texture.width, m_texture.height),
					new Colour(0x80ffffff), null);
			} // end if
		} // end DragRenderEvent

		protected virtual void RenderEvent(TimeSpan _deltatime, rect _contentArea)
		{
			// Special render
			if (Selected)
			{
				// The highlight is drawn over the frame's margins, reaching one unit less far on
				// the left than the full left margin.
				float adjustedLeftAdjust = MarginLeft.value - 1.0f;
				float adjustedRightAdjust = MarginRight.value;
				float adjustedTopAdjust = MarginTop.value;
				float adjustedBottomAdjust = MarginBottom.value;

				m_highlightFrame.Frame.RenderFrame(
					_contentArea.x - adjustedLeftAdjust,
					_contentArea.y - adjustedTopAdjust,
					_contentArea.w + (adjustedLeftAdjust + adjustedRightAdjust),
					_contentArea.h + (adjustedTopAdjust + adjustedBottomAdjust),
					Colour.White);
			}

			// Scale the background texture to match the zoom of the actual frame
			float bgScale = 1.0f;
			if (_contentArea.w > 0)
			{
				// Ratio of on-screen width to content width; multiplied by BackgroundTexScale, it
				// sets how much of the pattern texture fills the area.
				bgScale = AbsoluteContentRect.w / _contentArea.w;
				rect bgRect = new rect(0.0f, 0.0f, _contentArea.w * bgScale * BackgroundTexScale, _contentArea.h * bgScale * BackgroundTexScale);
				Scene.DrawTexturedQuadRegion(BackgroundTexture, _contentArea, bgRect);
			}

			// Render frame once we've loaded it
			if (m_texture != null && m_texture.GetActualTexture() != null)
			{
				float widthScale = _contentArea.w / m_texture.width;
				float heightScale = _contentArea.h / m_texture.height;
				// The smaller axis scale keeps the aspect ratio; for a 100x50 area and a 20x20
				// texture the scales are 5 and 2.5, so the image is drawn 50x50 and offset 25 in x
				// to centre it.
				float fitScale = Math.Min(widthScale, heightScale);
				float renderWidth = m_texture.width * fitScale;
				float renderHeight = m_texture.height * fitScale;
				float centreRenderX = _contentArea.x + ((_contentArea.w - renderWidth) * 0.5f);
				float centreRenderY = _contentArea.y + ((_contentArea.h - renderHeight) * 0.5f);
				rect drawArea = new rect(centreRenderX, centreRenderY, renderWidth, renderHeight);
				Scene.DrawTexturedQuadRegion(m_texture, drawArea,
					new rect(0.0f, 0.0f, m_texture.width, m_texture.height));
			} // end if
		} // end RenderEvent

		#endregion
		#region Serialisation

		public void Load(XmlElement _node)
		{
			LayoutManager.BasicLoad<GalleryFrame>(this, _node);
		} // end Load

		public void AddLayout(XmlElement _node, LayoutInstanceID _instance)
		{
			LayoutManager.BasicAddLayout<GalleryFrame>(this, _node, _instance);
		} // end AddLayout

		public XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
		{
			return (LayoutManager.SaveGadget(this, _parentNode, _parentDocument));
		} // end Save

		#endregion
		#region Utilities

		internal static void InitBGTexture()
		{
			ImageEditorSettings settings = ImageEditorModule.PrefSettings;

			const int WIDTH = 16;
			const int HEIGHT = 16;
			TextureRef texture = TextureManager.CreateEmpty(new ImageRef(WIDTH, HEIGHT));
			uint colour1 = ImageUtils.ColourToInt(settings.ImageBGColour1);
			uint colour2 = ImageUtils.ColourToInt(settings.ImageBGColour2);

			uint[] pixels = new uint[WIDTH * HEIGHT];
			bool singleColour = settings.ImageBGStyle == ImageEditorSettings.eImageBGStyle.SingleColour;
			for (int y = 0; y < HEIGHT; ++y)
			{
				for (int x = 0; x < WIDTH; ++x)
				{
					uint col;
					if (singleColour)
					{
						col = colour1;
					}
					else
					{
						// x*2/WIDTH is 0 for the first 8 columns and 1 for the rest, splitting the
						// 16x16 texture into four 8x8 blocks.
						int fourthX = (x * 2) / WIDTH;
						int fourthY = (y * 2) / HEIGHT;
						// Blocks whose indices add to an even number take colour1; x=10, y=3 gives
						// 1+0, so that pixel takes colour2.
						bool highCol = ((fourthX + fourthY) & 1) == 0;
						col = highCol ? colour1 : colour2;
					} // end if
					pixels[y * WIDTH + x] = col;
				} // end for x
			} // end for y

			texture.GetActualTexture().UpdateTextureData(0, pixels);

			// The old shared texture is disposed before the new one is stored, since every frame
			// draws from this one static reference.
			TextureRef.DisposeTexture(ref BackgroundTexture);
			BackgroundTexture = texture;

			// Also calc new texture scale...
			int blockSize = ImageEditorModule.PrefSettings.ImageBGBlockSize;
			// Half the texture width is one checker block, so the scale is texels per block over
			// the chosen block size; a block size of 4 gives 8/4 = 2.
			BackgroundTexScale = (float)(texture.width / 2) / (float)blockSize;
		}

		#endregion
	} // end GalleryFrame
} // end namespace
