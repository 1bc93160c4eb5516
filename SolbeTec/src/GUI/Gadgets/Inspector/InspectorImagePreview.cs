/*
 * A scroll panel that shows an Image over a checkerboard background and fits content of a given
 * size, centred, in the visible area by setting the layout's clip scale and offsets. The fit is
 * recomputed when SetContentSize receives a new size and when a layout update reports a change.
 * SetSource does nothing here and is virtual for subclasses.
 */
using System;

using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.Inspector;

namespace SolbeTec.GUI.Gadgets.Inspector
{
	public class InspectorImagePreview : ScrollPanel, IInspectorPreviewGadget
	{
		protected Image m_image;

		public Image Image => m_image;

		public float CentreFitBuffer { get; set; } = 4f;

		public InspectorImagePreview() : base()
		{
			StyleName = "inspector_preview_gadget_checkbg";	//checkerboard texture behind image to show transparency
			OnRender.DoEveryTime(RenderBackground);             //Bg texture

			m_image = new Image();
			m_image.ImageFlags = eImageFlags.None;
			AddChildGadget(m_image);

			OnLayoutUpdate.DoEveryTime((_updated, _contentArea, _clipArea) =>
			{
				if (_updated)
				{
					CentreFit();
				}
			});
		}

		public virtual void SetSource(object _source)
		{

		}
		public virtual bool ReadOnly { get; set; }

		void RenderBackground(TimeSpan _deltatime, rect _contentarea)
		{
			//draw bg_tex
			if (Frame.FrameTexture != null)
			{
				// The source region uses the clip offset and the on-screen size divided by the
				// clip scale, so the background pans and zooms with the image.
				Scene.DrawTexturedQuadRegion(Frame.FrameTexture, _contentarea, new rect(Layout.ClipOffsetX, Layout.ClipOffsetY, _contentarea.w / Layout.ClipScale, _contentarea.h / Layout.ClipScale));
			}
		}
		/// <summary>
		/// -1 marks "no size yet"; CentreFit does nothing until both dimensions are positive.
		/// </summary>
		private float m_contentW = -1;
		private float m_contentH = -1;		
		public void SetContentSize(float _w, float _h)
		{
			if (_w != m_contentW || _h != m_contentH)
			{
				m_contentW = _w;
				m_contentH = _h;
				CentreFit();
			}
		}
		protected void CentreFit()
		{
			// Example: clip 200x100, buffer 4 with a DPI factor of 1, content 392x96. Then hScale
			// = 196/392 = 0.5, vScale = 96/96 = 1 and scale = 0.5. x = 196 - 100/0.5 = -4 and y =
			// 48 - 50/0.5 = -52, which puts the content centre at the centre of the clip area.
			if (m_contentW > 0 && m_contentH > 0)
			{
				float imageWidth = m_contentW;
				float imageHeight = m_contentH;
				rect clipper = RelativeClipRect;
				float buffer = CentreFitBuffer * DPIPixelToScreenConversion;
				float hScale = (clipper.w - buffer) / imageWidth;
				float vScale = (clipper.h - buffer) / imageHeight;
				float scale = Math.Min(hScale, vScale);
				float x = (imageWidth * 0.5f) - (RelativeClipRect.w * 0.5f) / scale;
				float y = (imageHeight * 0.5f) - (RelativeClipRect.h * 0.5f) / scale;
				Layout.ClipScale = scale;
				Layout.ClipOffsetX = x;
				Layout.ClipOffsetY = y;
			}
		}
	}
}
