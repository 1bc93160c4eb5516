/*
 * Erases pixels from the editor's target images by dragging the current brush, used as a mask,
 * from the last drawn point to the mouse. A press sizes and clears two image-sized alpha maps,
 * rebuilds the brush and stamps once. Each move stamps another segment, locked to one axis while
 * ALT is held. Release commits the union of the touched regions. A texture copy of the brush is
 * drawn centred on the mouse by OnRender, and Deactivate and Destroy dispose it.
 */
using System;
using Core.CoreOS.Graphics;
using Core.CoreOS.Input;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Resources;
using SolbeTec.Plugins.CorePlugins.ImageEditor.Data;
using SolbeTec.Utils;

namespace SolbeTec.Plugins.CorePlugins.ImageEditor.Tools
{
	[ImageTool(10, ImageToolAttribute.eCategory.DRAW, "Eraser")]
	class EraseTool : BaseTool
	{
		/// <summary>
		/// Union of every region erased in the current stroke, handed to CommitBitmapEdit on
		/// release.
		/// </summary>
		private irect m_EditRect;
		/// <summary>
		/// Both maps are reallocated only when the target image size changes, and are cleared at
		/// each press.
		/// </summary>
		private Bitmap8 m_AlphaWritten = null;
		private Bitmap8 m_AlphaFrame = null;

		private bool m_BrushDown = false;
    /// <summary>
    /// Reading this getter has a side effect: when ALT is up it unlocks both axes, so the next ALT
    /// drag picks its axis afresh.
    /// </summary>
    private bool Snap
    {
        get
        {
            bool snap = LaptopCompatibility.IsKeyDown(eModifierKey.ALT);
            if (!snap)
            {
                m_snapHoriz = m_snapVert = false;
            }
            return snap;
        }
    }

		// Local storage for the brush -- make it a hard edged one (which is inverted so it can be XORed).
		private bool m_HardEdge = false;
		private ipoint m_LastPos = new ipoint(-1, -1);
		private Bitmap32 m_BrushImg = null;

		// brush texture
		TextureRef m_BrushTex;
		ipoint m_MousePos = new ipoint();

		public override ToolKeybinding[] DefaultKeyBindings
		{
			get { return MakeKeyBinding("E"); }
		}

		public override bool Eraser
		{
			get { return true; }
		}

		public override string LocalisedName
		{
			get { return "ImageEditor_Tool_Erase"; }
		}

		public override string IconFile
		{
			get { return "icon_IE_eraser.png"; }
		}

		public override string GetInfoMessage(ref string[] _retLocArgs)
		{
			return "ImageEditor_EraseTool_Info";
		}

		public override string ToolCursor
		{
			get { return "NEW_eraser"; }
		}

		public override bool ShowBrushCursor
		{
			get { return false; }
		}

		public override bool Activate(int _mode)
		{
			m_HardEdge = true;
			m_snapVert = m_snapHoriz = false;
			MakeEraserBrush();
			// Parks the cursor far off the canvas, so OnRender's clipping leaves an empty quad
			// until the first mouse move.
			m_MousePos.x = m_MousePos.y = -10000;
			return false;
		}

		public override EditResult Deactivate(bool _writeChanges)
		{
			TextureRef.DisposeTexture(ref m_BrushTex);
			return null;
		}

    private bool m_bPaused = false;
    public override void Suspend(bool _bSuspend)
    {
      m_bPaused = _bSuspend;
      m_snapVert = m_snapHoriz = false;
    }

    public override void Destroy()
		{
			TextureRef.DisposeTexture(ref m_BrushTex);
			base.Destroy();
		}

		public override void OnBrushUpdated()
		{
			MakeEraserBrush();
		}

		public override EditResult MouseInputDown(float _px, float _py, int _buttonIndex, object _params = null)
		{
			if (-1 == _buttonIndex)
			{
				return null;
			}
			int w = m_editor.TargetImage.Width;
			int h = m_editor.TargetImage.Height;

			if (m_AlphaFrame == null || m_AlphaFrame.Width != w || m_AlphaFrame.Height != h)
			{
				m_AlphaFrame = new Bitmap8(w, h);
			}
			if (m_AlphaWritten == null || m_AlphaWritten.Width != w || m_AlphaWritten.Height != h)
			{
				m_AlphaWritten = new Bitmap8(w, h);
			}

			m_AlphaWritten.Clear();
			m_AlphaFrame.Clear();

			m_BrushDown = true;
			m_LastPos = new ipoint((int)Math.Floor(_px), (int)Math.Floor(_py));
			MakeEraserBrush();
			m_EditRect = new irect(m_LastPos.x, m_LastPos.y, 1, 1, true);

			// m_LastPos and the point passed are equal here, so Erase stamps a single dab at the
			// press position.
			irect modifiedRegion = Erase(m_LastPos, m_BrushImg);
			if (null != modifiedRegion)
			{
				m_EditRect = modifiedRegion;
				return new EditResult(modifiedRegion);
			}
			return null;
		}

		/// <summary>
		/// The draw colour is switched to black only while the brush bitmap is cloned, then the
		/// user's colour is restored. The alpha is 255 for a hard edge, otherwise the user's alpha.
		/// A hard-edged clone goes through CreateMask with white at that alpha; a soft one is
		/// inverted. The result also becomes the cursor texture, and any earlier texture is
		/// disposed first.
		/// </summary>
		private void MakeEraserBrush()
		{
			// Copy the brush image data, get it in white.
			Colour col = new Colour(m_editor.GetDrawColour(0));
			int alpha = col.alpha;
			if (m_HardEdge)
			{
				alpha = 255;
			}
			m_editor.SetDrawColour(new Colour(0, 0, 0, alpha), 0, false, true);
			BitmapBrush inBrush = m_editor.GetBrush(0);
			m_BrushImg = inBrush.Bitmap.Clone();
			m_editor.SetDrawColour(col, 0, false, true);

			if (m_HardEdge)
			{
				m_BrushImg.CreateMask(0, new Colour(255, 255, 255, alpha));
			}
			else
			{
				m_BrushImg.Invert(false);
			}

			var im = new ImageRef(m_BrushImg.Width, m_BrushImg.Height, m_BrushImg.Data, false);
			if (m_BrushTex != null)
			{
				m_BrushTex.Dispose();
			}
			m_BrushTex = TextureManager.Create(im, RendererTextureFlags.FreeImageData);
		}

    // snap helpers
    private bool m_snapHoriz = false;
    private bool m_snapVert = false;

    public override EditResult MouseInputMove(float _px, float _py, object _params = null)
		{
			int mx = (int)Math.Floor(_px);
			int my = (int)Math.Floor(_py);
			m_MousePos.x = mx;
			m_MousePos.y = my;

      if (m_BrushDown)
			{
        // ALT locks the stroke to the first axis it moves along. From (5,5), a move to (8,6) locks
        // horizontal and erases to (8,5), and later moves keep y at 5 until ALT is released.
        if (Snap)
        {
          if (!m_snapHoriz && !m_snapVert)
          {
            if (mx - m_LastPos.x != 0)
              m_snapHoriz = true;
            else if (my - m_LastPos.y != 0)
              m_snapVert = true;  
          }

          if (m_snapHoriz)
            my = m_LastPos.y;
          else if (m_snapVert)
            mx = m_LastPos.x;
        }

				Vector2 totalMouseDrag = new Vector2(mx - m_LastPos.x, my - m_LastPos.y);
				// Zero-length moves are skipped. m_LastPos advances only when Erase reports drawn
				// pixels, so an empty segment is retried from the same start on the next move.
				if (Math.Abs(totalMouseDrag.Length) > 0)
				{
					irect modifiedRegion = Erase(new ipoint(mx, my), m_BrushImg);
          if (null != modifiedRegion)
          {
            m_EditRect = ImageUtils.MergeRects(modifiedRegion, m_EditRect);
            m_LastPos = new ipoint(mx, my); // update position for which we've drawn
            return new EditResult(modifiedRegion);
          }
				}
			}

      return null;
		}

		public override EditResult MouseInputUp(float _px, float _py, int _buttonIndex, object _params = null)
		{
			if (-1 == _buttonIndex)
			{
				return null;
			}
			if (m_BrushDown)
			{
				m_BrushImg = null;
				m_editor.CommitBitmapEdit(m_EditRect);
				m_BrushDown = false;
        m_snapVert = m_snapHoriz = false;
			}

      return null;
		}

		/// <summary>
		/// Erases the segment from m_LastPos to pt on every target image. It returns the segment's
		/// bounds grown by half the brush, or null when no image drew. With a 5x5 brush from (4,10)
		/// to (10,10), halfW is 2 and the region spans 2..13 by 8..13.
		/// </summary>
		internal irect Erase(ipoint pt, Bitmap32 brushImg)
		{
			bool draw = false;
			Bitmap8 selectionMask = m_editor.SelectionMask;

			int halfW = brushImg.Width / 2;
			int halfH = brushImg.Height / 2;

			int minX = Math.Min(pt.x, m_LastPos.x) - halfW;
			int minY = Math.Min(pt.y, m_LastPos.y) - halfH;
			int maxX = Math.Max(pt.x, m_LastPos.x) + halfW + 1;
			int maxY = Math.Max(pt.y, m_LastPos.y) + halfH + 1;
			irect drawingRegion = new irect(minX, minY, maxX, maxY, false);

      ipoint snapInterval = m_editor.GetSnapInterval();

      // The two alpha maps are synced over drawingRegion before each image and again after the
      // loop, with receiver and argument swapped, so all target images draw against the same
      // per-stroke alpha state.
      foreach (var image in m_editor.TargetImages)
      {
        m_AlphaFrame.CopyRegion(m_AlphaWritten, drawingRegion);
        // With a snap interval, the brush is stamped only at the spaced points from GetLinePoints,
        // as zero-length lines; otherwise one continuous line is drawn.
        if (snapInterval != null)
        {
          foreach (ipoint key in ImageUtils.GetLinePoints(m_LastPos, pt, snapInterval))
          {
            draw |= image.DrawLine(key, key, brushImg, m_AlphaFrame, selectionMask, false);
          }
        }
        else
          draw |= image.DrawLine(m_LastPos, pt, brushImg, m_AlphaFrame,
          selectionMask, false);
      }
      
			m_AlphaWritten.CopyRegion(m_AlphaFrame, drawingRegion);

			if (!draw)
			{
				return null;
			}
			return drawingRegion;
		}

		/// <summary>
		/// Centres the brush texture on m_MousePos and clips it to the content area. On the left
		/// and top, the source origin u,v moves in by the overhang; on the right and bottom, the
		/// source size shrinks. With tw 16 and mouse x 3, xOffset is -5, so u becomes 5 and the
		/// quad starts at x 0.
		/// </summary>
		public override void OnRender(rect _contentArea)
		{
			// Draw brush at mouse position
			if (m_BrushTex != null && !m_bPaused)
			{
				int tw = m_BrushTex.width;
				int th = m_BrushTex.height;

				int xOffset = m_MousePos.x - tw / 2;
				int yOffset = m_MousePos.y - th / 2;

				int x1 = xOffset + tw;
				int y1 = yOffset + th;

				int u = 0;
				int v = 0;
				int tw2 = tw;
				int th2 = th;

				if (xOffset < 0)
				{
					u -= xOffset;
					xOffset = 0;
				}

				if (yOffset < 0)
				{
					v -= yOffset;
					yOffset = 0;
				}

				int x2 = x1 - (int)(_contentArea.w);
				int y2 = y1 - (int)(_contentArea.h);

				if (x2 > 0)
				{
					tw2 -= x2;
					x1 = (int)(_contentArea.w);
				}

				if (y2 > 0)
				{
					th2 -= y2;
					y1 = (int)(_contentArea.h);
				}

				rect dst = new rect(xOffset, yOffset, x1, y1);
				if (dst.w > 0 && dst.h > 0)
				{
					rect src = new rect(u, v, tw2, th2);
					Scene.DrawTexturedQuadRegion(m_BrushTex, dst, src, Colour.White);
				}
			}
		}
	}
}
