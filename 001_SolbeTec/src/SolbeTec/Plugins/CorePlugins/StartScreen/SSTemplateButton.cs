/*
 * Draws a project-template tile whose picture is one of two kinds: an icon-font glyph shown in a
 * child Image gadget, or a texture drawn through a frame-shaped mask. SetImage chooses between the
 * two and clears the other. The render override dims the tile when Dimmed is set and the pointer
 * is not over it. Hovering attaches a lazily built overlay with the template's display name, and
 * leaving detaches it. Destroy releases the mask style, texture, icon and overlay.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using Graphics;

namespace SolbeTec.Plugins.CorePlugins.StartScreen
{
	internal class SSTemplateButton : ToggleButton
	{
		public ITemplateProject AssetItem;
		public Image IconImage { get; private set; }

		private const uint BLEND_ZERO = 0;
		private const uint BLEND_ONE = 1;
		private const uint BLEND_SRC_ALPHA = 4;
		private const uint BLEND_INV_SRC_ALPHA = 5;
		private const uint BLEND_DEST_ALPHA = 6;
		private const uint BLEND_INV_DEST_ALPHA = 7;
		private const uint COLOUR_WRITE_ALPHA = 8;
		private const uint COLOUR_WRITE_ALL = 15;

		private GUIStyle m_maskFrame;
		private TextureRef m_imageTex;
		private ScrollPanel m_titleOverlay;
		private Label m_titleLabel;
		private bool m_bDimmed = false;

		public bool Dimmed
		{
			get { return m_bDimmed; }
			// Setting the flag requests a redraw so the dim state shows at once.
			set { m_bDimmed = value; RequireRender = true;}
		}

		public void SetImage(string _path)
		{
			// A path the icon font recognises becomes a glyph; any other path is loaded as a
			// texture.
			if(global::Graphics.IconTTF.FromString(_path) != null)
			{
				if(IconImage == null)
				{
					IconImage = new Image();
					IconImage.StyleName = "ss_template_button_image";
				}
				IconImage.FontImagePath = _path;

				if(IconImage.parent == null)
					AddChildGadget(IconImage);

				// Only one picture source is kept; dropping the texture makes the render override
				// skip the masked draw.
				m_imageTex?.Dispose();
				m_imageTex = null;
			}
			else
			{
				IconImage?.RemoveFromParent();

				m_imageTex?.Dispose();
				m_imageTex = SolbeTec.Graphics.TextureManager.Load(_path);
				RequireRender = true;
			}
		}

		public SSTemplateButton(ITemplateProject _assetItem)
		{
			AssetItem = _assetItem;

			StyleName = "ss_template_button";
			Left = new GUIAlignmentInput(0, eGUIAlignmentMode.RELATIVE_INSIDE);

			m_maskFrame = new GUIStyle();
			m_maskFrame.StyleName = "template_frame_mask";

			OnEnter += MyMouseEnterEvent;
			OnLeave += MyMouseLeaveEvent;
		}

		public override void Destroy()
		{
			m_maskFrame.Destroy();
			m_imageTex?.Dispose();
			IconImage?.Destroy();
			m_titleOverlay?.Destroy();

			base.Destroy();
		}

		protected void MyMouseEnterEvent(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			// The overlay and label are built once and reused for every hover.
			if(m_titleOverlay == null)
			{
				m_titleOverlay = new ScrollPanel();
				m_titleOverlay.StyleName = "ss_template_desc_overlay";

				m_titleLabel = new Label();
				m_titleLabel.StyleName = "ss_label_template_title";
				m_titleLabel.Caption = AssetItem.DisplayName;
				m_titleOverlay.AddChildGadget(m_titleLabel);
			}

			AddChildGadget(m_titleOverlay);
		}

		protected void MyMouseLeaveEvent(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			// Detaches without destroying, so the next enter re-adds the same overlay; Destroy
			// frees it.
			m_titleOverlay?.RemoveFromParent();
		}

		protected override void Button_RenderEvent(TimeSpan _deltatime, rect _contentArea)
		{
			// Hovering cancels the dim, so a dimmed tile shows at full alpha under the pointer.
			bool dim = Dimmed && MouseOverCount <= 0;
			ContentColour = dim ? Colour.HALFALPHA_White : Colour.White;
			if(IconImage != null)
			{
				IconImage.ContentColour = dim ? Colour.HALFALPHA_White: Colour.White;
			}
			base.Button_RenderEvent(_deltatime, _contentArea);

			// Copied into a local so the draw below uses one texture reference throughout.
			TextureRef tex = m_imageTex;
			if(tex != null)
			{
				// Saved so the write mask can be put back after the masked draw.
				uint currentColourWriteState = States.GetCurrent().GetRenderState(eRenderState.ColourWriteEnable);

				// Write the mask into the alpha channel only
				States.Set(eRenderState.SrcColourBlend, BLEND_ONE);
				States.Set(eRenderState.SrcAlphaBlend, BLEND_ONE);
				// With a source factor of one and destination factors of zero, the frame's alpha
				// replaces the destination alpha, and only the alpha channel is written.
				States.Set(eRenderState.DestColourBlend, BLEND_ZERO);
				States.Set(eRenderState.DestAlphaBlend, BLEND_ZERO);
				States.Set(eRenderState.ColourWriteEnable, COLOUR_WRITE_ALPHA);

				// Render the mask outline
				m_maskFrame.Frame.RenderFrame(_contentArea.x, _contentArea.y, _contentArea.w, _contentArea.h, ContentColour);

				// Draw the image through the mask
				States.Set(eRenderState.ColourWriteEnable, COLOUR_WRITE_ALL);
				// Each image pixel is now weighted by the mask alpha already in the target, and
				// the old pixel by its inverse. The image therefore shows where the frame wrote
				// high alpha and the background shows elsewhere.
				States.Set(eRenderState.SrcColourBlend, BLEND_DEST_ALPHA);
				States.Set(eRenderState.SrcAlphaBlend, BLEND_DEST_ALPHA);
				States.Set(eRenderState.DestColourBlend, BLEND_INV_DEST_ALPHA);
				States.Set(eRenderState.DestAlphaBlend, BLEND_INV_DEST_ALPHA);
				rect texdim = new rect(0, 0, tex.width, tex.height, true);
				Scene.DrawTexturedQuadRegion(tex, _contentArea, texdim);

				// Restore the write mask and regular alpha blending
				States.Set(eRenderState.ColourWriteEnable, currentColourWriteState);
				// Blending is set to ordinary source-alpha blending rather than to saved values.
				States.Set(eRenderState.SrcColourBlend, BLEND_SRC_ALPHA);
				States.Set(eRenderState.SrcAlphaBlend, BLEND_SRC_ALPHA);
				States.Set(eRenderState.DestColourBlend, BLEND_INV_SRC_ALPHA);
				States.Set(eRenderState.DestAlphaBlend, BLEND_INV_SRC_ALPHA);
			}
		}
	}
}
