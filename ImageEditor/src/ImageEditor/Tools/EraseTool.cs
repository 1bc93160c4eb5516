/*
 * Erases along the pointer path by stamping an eraser version of the current brush onto every
 * target image. MakeEraserBrush builds the eraser bitmap and a cursor texture from brush 0.
 * MouseInputDown sizes and clears two 8-bit buffers and stamps the first dab, and MouseInputOver
 * adds segments from the last erased point, optionally locked to one axis. EndErase commits the
 * merged edit rectangle, and OnRender draws the cursor texture at the pointer, clipped to the
 * content area, unless the tool is suspended.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.Plugins.ImageEditor.Data;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets.Radio;
using SolbeTec.GUI.Gadgets;
using Core.CoreOS.Input;

namespace SolbeTec.Plugins.ImageEditor.Tools
{
    [ImageTool(10, ImageToolAttribute.eCategory.DRAW, "Eraser")]
    public class EraseTool : BaseTool
    {
        protected override string HotkeyName { get { return "ImageEditor.SelectEraseTool"; } }
        public override bool Eraser { get { return true; } }
        public override string LocalisedName { get { return "ImageEditor_Tool_Erase"; } }
        public override string IconFile { get { return "icon_IE_eraser.png"; } }
        public override string GetInfoMessage(ref string[] _retLocArgs)
        {
            return "ImageEditor_EraseTool_Info";
        }
        public override string ToolCursor { get { return "NEW_eraser"; } }
        public override bool ShowBrushCursor
        {
            get { return false; }
        }

        public override bool DisablePinchToZoomOnUse { get { return true; } }

        private irect m_EditRect = null;
        private Bitmap8 m_AlphaWritten;
        private Bitmap8 m_AlphaFrame;
        private bool m_BrushDown;
        private bool m_HardEdge;
        private ipoint m_LastPos;
        private ipoint m_MousePos = new ipoint();
        private Bitmap32 m_BrushImg;
        private TextureRef m_BrushTex;
        private Bitmap32 m_lastFrame;
        private int m_buttonIndex;
        private bool m_snapHoriz;
        private bool m_snapVert;
        /// <summary>
        /// Reads the snap modifier on each access. Releasing the modifier clears both axis locks,
        /// so the next hold picks a new axis.
        /// </summary>
        private bool Snap
        {
            get
            {
                bool snap = SolbeTec.KeyboardShortcuts.Hotkey.IsPressed("Snap Tool Modifier");
                if (!snap) { m_snapHoriz = m_snapVert = false; }
                return snap;
            }
        }

        public override bool Activate(int _mode)
        {
            m_HardEdge = true;
            m_snapVert = false;
            m_snapHoriz = false;

            MakeEraserBrush();
            // Parks the cursor position far outside the canvas until the first pointer move.
            m_MousePos.x = m_MousePos.y = -10000;
            return false;
        }
        public override EditResult Deactivate(bool _writeChanges)
        {
            // An unfinished stroke is committed before the cursor texture is released.
            EndErase(_writeChanges);
            TextureRef.DisposeTexture(ref m_BrushTex);
            return null;
        }
        bool m_bPaused = false;
        public override void Suspend(bool _bSuspend)
        {
            // While suspended, OnRender draws no cursor; the axis locks are also dropped.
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
            if (-1 == _buttonIndex) return null;

            int imageW = m_editor.TargetImage.Width;
            int imageH = m_editor.TargetImage.Height;
            // Both buffers are reallocated only when the target size has changed, and both are
            // cleared at the start of every stroke.
            if (null == m_AlphaFrame || m_AlphaFrame.Width != imageW || m_AlphaFrame.Height != imageH)
            {
                m_AlphaFrame = new Bitmap8(imageW, imageH);
            }
            if (null == m_AlphaWritten || m_AlphaWritten.Width != imageW || m_AlphaWritten.Height != imageH)
            {
                m_AlphaWritten = new Bitmap8(imageW, imageH);
            }
            m_AlphaWritten.Clear();
            m_AlphaFrame.Clear();

            m_BrushDown = true;
            m_LastPos = new ipoint((int)Math.Floor(_px), (int)Math.Floor(_py));
            // The image reference is kept so MouseInputOver can notice the editor switching target
            // image mid-stroke.
            m_lastFrame = m_editor.TargetImage;
            m_buttonIndex = _buttonIndex;
            // Rebuilt on every press, because EndErase drops the brush bitmap.
            MakeEraserBrush();
            m_EditRect = new irect(m_LastPos.x, m_LastPos.y, 1, 1, true);
            // Since m_LastPos equals the press point, this first Erase stamps a single dab.
            irect updateRect = Erase(m_LastPos, m_BrushImg);
            if (null != updateRect)
            {
                m_EditRect = updateRect;
                OnBeginUse(this);
                return new EditResult(updateRect);
            }

            OnBeginUse(this);
            return null;
        }

        private void MakeEraserBrush()
        {
            // Brush 0 is sampled while draw colour 0 is temporarily black with the chosen alpha
            // (255 for a hard edge), and the user's colour is then restored; the clone keeps the
            // black rendering.
            Colour drawColour = new Colour(m_editor.GetDrawColour(0));
            int alpha = drawColour.alpha;
            if (m_HardEdge) alpha = 255;
            m_editor.SetDrawColour(new Colour(0, 0, 0, alpha), 0, false);
            BitmapBrush currentBrush = m_editor.GetBrush(0);
            m_BrushImg = currentBrush.Bitmap.Clone();
            m_editor.SetDrawColour(drawColour, 0, false);
            // A hard edge turns the clone into a white mask at that alpha; otherwise the black
            // rendering is inverted.
            if (m_HardEdge)
            {
                m_BrushImg.CreateMask(0, new Colour(255, 255, 255, alpha));
            }
            else
            {
                m_BrushImg.Invert(false);
            }

            ImageRef image = new ImageRef(m_BrushImg.Width, m_BrushImg.Height, m_BrushImg.Data, false);

            if (null != m_BrushTex)
            {
                m_BrushTex.Dispose();
            }
            // The new texture, built from the eraser bitmap and replacing any previous one, is
            // used only to draw the cursor in OnRender.
            m_BrushTex = TextureManager.Create(image, global::Core.CoreOS.Graphics.RendererTextureFlags.Linear);
        }
        public override EditResult MouseInputOver(float _px, float _py, object _params = null)
        {
            int x = (int)Math.Floor(_px);
            int y = (int)Math.Floor(_py);

            m_MousePos.x = x;
            m_MousePos.y = y;

            if (m_BrushDown)
            {
                // If the target image has changed since the press, the stroke is committed and a
                // new one begins at the current point.
                if (m_lastFrame != m_editor.TargetImage)
                {
                    MouseInputUp(_px, _py, m_buttonIndex);
                    return MouseInputDown(_px, _py, m_buttonIndex);
                }

                if (Snap)
                {
                    // The first axis to move after the modifier is held gets locked, with x
                    // checked first. A move from (5,5) to (7,6) locks horizontal and pins y to 5.
                    if (!m_snapHoriz && !m_snapVert)
                    {
                        if (x - m_LastPos.x != 0)
                        {
                            m_snapHoriz = true;
                        }
                        else if (y - m_LastPos.y != 0)
                        {
                            m_snapVert = true;
                        }
                    }

                    if (m_snapHoriz)
                    {
                        y = m_LastPos.y;
                    }
                    else if (m_snapVert)
                    {
                        x = m_LastPos.x;
                    }
                }

                Vector2 vec = new Vector2(x - m_LastPos.x, y - m_LastPos.y);
                // Nothing is erased until the pointer leaves the last erased pixel. m_LastPos
                // advances only when Erase reports a change, so the next segment still starts from
                // the last point that erased something.
                if (Math.Abs(vec.Length) > 0)
                {
                    irect updateRect = Erase(new ipoint(x, y), m_BrushImg);
                    if (null != updateRect)
                    {
                        // The edit rectangle grows to cover every segment of the stroke.
                        m_EditRect = ImageUtils.MergeRects(updateRect, m_EditRect);
                        m_LastPos = new ipoint(x, y);
                        return new EditResult(updateRect);
                    }
                }
            }
            return null;
        }

        private void EndErase(bool _apply)
        {
            // Commits only while a stroke is in progress, so calls from both MouseInputUp and
            // Deactivate commit a stroke once.
            if (m_BrushDown)
            {
                m_BrushImg = null;
                m_editor.CommitBitmapEdit(m_EditRect);
                
                m_BrushDown = false;
                m_snapVert = false;
                m_snapHoriz = false;
                OnEndUse(this);
            }
        }

        public override EditResult MouseInputUp(float _px, float _py, int _buttonIndex, object _params = null)
        {
            if (-1 == _buttonIndex) return null;

            EndErase(true);

            return null;
        }
        internal irect Erase(ipoint pt, Bitmap32 brushImg)
        {
            bool updated = false;
            Bitmap8 mask = m_editor.SelectionMask;
            int halfW = brushImg.Width / 2;
            int halfH = brushImg.Height / 2;

            // The segment rectangle spans both endpoints plus half the brush on each side and one
            // extra pixel at the far edge. Last point (10,10), pt (20,12) and a 5×5 brush give
            // (8,8)-(23,15).
            int minX = Math.Min(pt.x, m_LastPos.x) - halfW;
            int minY = Math.Min(pt.y, m_LastPos.y) - halfH;
            int maxX = Math.Max(pt.x, m_LastPos.x) + halfW + 1;
            int maxY = Math.Max(pt.y, m_LastPos.y) + halfH + 1;


            irect originalRect = new irect(minX, minY, maxX, maxY);

            ipoint interval = m_editor.GetSnapInterval();

            List<Bitmap32> images = m_editor.TargetImages;
            for (int i = 0; images.Count > i; i++)
            {
                Bitmap32 image = images[i];
                // Every target image starts from the same alpha state. Before each image is drawn,
                // the frame buffer is reset from the written buffer over this rectangle, and after
                // all images the result is copied back so the next segment continues from it.
                m_AlphaFrame.CopyRegion(m_AlphaWritten, originalRect);
                // With a snap interval, the brush is stamped only at the line points returned for
                // that interval; otherwise one continuous line is drawn.
                if (null != interval)
                {
                    List<ipoint> points = ImageUtils.GetLinePoints(m_LastPos, pt, interval);
                    foreach (ipoint point in points)
                    {
                        updated |= image.DrawLine(point, point, brushImg, m_AlphaFrame, mask, false);
                    }
                }
                else
                {
                    updated |= image.DrawLine(m_LastPos, pt, brushImg, m_AlphaFrame, mask, false);
                }
            }

            m_AlphaWritten.CopyRegion(m_AlphaFrame, originalRect);

            // Null tells the callers that no pixel changed.
            if (!updated) return null;

            return originalRect;
        }
        public override void OnRender(rect _contentArea)
        {
            if (null != m_BrushTex && false == m_bPaused)
            {
                int brushW = m_BrushTex.width;
                int brushH = m_BrushTex.height;
                int destX = m_MousePos.x - brushW / 2;
                int destY = m_MousePos.y - brushH / 2;
                int destX2 = destX + brushW;
                int destY2 = destY + brushH;

                int srcX = 0;
                int srcY = 0;
                int srcW = brushW;
                int srcH = brushH;
                // Overflow at the left or top moves the source origin instead: a pointer at x = 1
                // with an 8-pixel brush gives destX -3, so srcX becomes 3 and destX 0.
                if (destX < 0)
                {
                    srcX -= destX;
                    destX = 0;
                }
                if (destY < 0)
                {
                    srcY -= destY;
                    destY = 0;
                }

                // Overflow at the right or bottom trims the source size and clamps the destination
                // edge to the content area.
                int overX = destX2 - (int)_contentArea.w;
                int overY = destY2 - (int)_contentArea.h;
                if (0 < overX)
                {
                    srcW -= overX;
                    destX2 = (int)_contentArea.w;
                }
                if (0 < overY)
                {
                    srcH -= overY;
                    destY2 = (int)_contentArea.h;
                }

                rect destR = new rect(destX, destY, destX2, destY2);
                // Nothing is drawn when clipping leaves an empty destination.
                if (0 < destR.w && 0 < destR.h)
                {
                    rect srcR = new rect(srcX, srcY, srcW, srcH);
                    Scene.DrawTexturedQuadRegion(m_BrushTex, destR, srcR, Colour.White);
                }
            }
        }
    }
}
