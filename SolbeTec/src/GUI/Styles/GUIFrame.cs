using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;

namespace SolbeTec.GUI.Styles
{
	/// <summary>
	/// A 9 sprite frame: one image cut into nine regions (Sizes: top-left, top, top-right, left,
	/// centre, right, bottom-left, bottom, bottom-right), drawn around and across a rectangle with
	/// the corners kept at their size and the edges and centre stretched.
	/// </summary>
	public class GUIFrame
	{
		public WeakEventStruct<FrameTextureLoaded> OnTextureLoaded = new WeakEventStruct<FrameTextureLoaded>();

		private string m_frameName;
		private TextureRef m_frameTexture;

		public irect[] Sizes { get; set; }
		public eGUIFrame FrameFlags { get; set; }
		public TextureRef FrameTexture => m_frameTexture;

		public string FrameName
		{
			get
			{
				return m_frameName;
			}
			set
			{
				if (m_frameName == value)
					return;
				m_frameName = value;
				m_frameTexture?.Dispose();
				m_frameTexture = null;
				if (!string.IsNullOrEmpty(value))
				{
					m_frameTexture = TextureManager.Load(value);
					if (m_frameTexture != null)
					{
						if (m_frameTexture.IsLoaded)
							OnTextureLoaded.Throw();
						else
							m_frameTexture.OnLoad.DoOnce(_image => OnTextureLoaded.Throw());
					}
				}
			}
		}

		/// <summary>
		/// A frame can be drawn once it has an image and its nine regions.
		/// </summary>
		public bool Valid => m_frameTexture != null && Sizes != null && Sizes.Length >= 9;

		//---------------------------------------------------------------------------
		public void RenderFrame(float _x, float _y, float _w, float _h, Colour _colour, float _dpiPixelToScreenConversion = 1.0f, List<rect> _cutouts = null, object batch = null)
		{
			if (!Valid || _w <= 0 || _h <= 0)
				return;

			float scale = FrameFlags.HasFlag(eGUIFrame.Frame_DPI_Stretch) ? _dpiPixelToScreenConversion : 1.0f;
			irect tl = Sizes[0], tr = Sizes[2], bl = Sizes[6], br = Sizes[8];
			float left = System.Math.Min(System.Math.Max(tl.w, bl.w) * scale, _w * 0.5f);
			float right = System.Math.Min(System.Math.Max(tr.w, br.w) * scale, _w * 0.5f);
			float top = System.Math.Min(System.Math.Max(tl.h, tr.h) * scale, _h * 0.5f);
			float bottom = System.Math.Min(System.Math.Max(bl.h, br.h) * scale, _h * 0.5f);

			float[] xs = { _x, _x + left, _x + _w - right, _x + _w };
			float[] ys = { _y, _y + top, _y + _h - bottom, _y + _h };
			for (int row = 0; row < 3; ++row)
			{
				for (int col = 0; col < 3; ++col)
				{
					irect region = Sizes[row * 3 + col];
					var area = new rect(xs[col], ys[row], xs[col + 1], ys[row + 1], false);
					if (region == null || region.w <= 0 || region.h <= 0 || area.w <= 0 || area.h <= 0 || IsCutOut(area, _cutouts))
						continue;
					Scene.DrawTexturedQuadRegion(m_frameTexture, area, new rect(region), _colour);
				}
			}
		}

		private static bool IsCutOut(rect _area, List<rect> _cutouts)
		{
			if (_cutouts == null)
				return false;
			foreach (var cut in _cutouts)
			{
				if (cut.Contains(_area))
					return true;
			}
			return false;
		}
	}
}
