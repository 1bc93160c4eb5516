/*
 * Paints freehand brush strokes into the editor's preview image while a mouse button is held, then
 * commits the touched area as one bitmap edit on release. MouseInputDown picks the brush from the
 * button index, clears the two alpha masks and starts the preview. Each MouseInputMove draws a
 * segment from the last position to the new pixel and grows m_editRect. MouseInputUp ends the
 * preview and commits m_editRect. Holding the Snap Brush action locks the stroke to the first axis
 * it moves along.
 */
#region includes

#region using

using System;

using SolbeTec.Utils;
using SolbeTec.Core.Utils;
using SolbeTec.Core;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins.CorePlugins.ImageEditor.Data;
using SolbeTec.Plugins.Attributes;
using SolbeTec.Resources;
#endregion

#endregion


namespace SolbeTec.Plugins.CorePlugins.ImageEditor.Tools
{
    [FrameBasedInputDefault("SHIFT", "Snap Brush", "Image Editor", "")]
    [ImageTool(0, ImageToolAttribute.eCategory.DRAW, "Brush")]
    public class PaintbrushTool : BaseTool
    {
        /// <summary>
        /// Used both for the key test in Snap and for the shortcut text in GetInfoMessage. It is
        /// the same name the FrameBasedInputDefault attribute registers.
        /// </summary>
        private const string SnapBrush = "Snap Brush";

        #region Private member variables

        bool m_bBrushDown = false;
        int m_brushIndex = 0;
        ipoint m_lastPos = null;
        // for snapping
        bool m_snapHoriz = false;
        bool m_snapVert = false;
        /// <summary>
        /// Union of every region touched since the button went down; this is the area that gets
        /// committed.
        /// </summary>
        irect m_editRect = new irect();
        
        /// <summary>
        /// Coverage masks the size of the target image, cleared at the start of every stroke. Draw
        /// copies between them over each segment's rectangle before and after DrawLine, so brush
        /// coverage carries over from one segment to the next.
        /// </summary>
        Bitmap8 m_AlphaWritten;
        Bitmap8 m_AlphaFrame;
        /// <summary>
        /// The target image at stroke start. If the target is different during a move, the stroke
        /// ends and a new one begins.
        /// </summary>
        Bitmap32 m_lastFrame; 
        #endregion

        #region Local Functions
        /// <summary>
        /// Reading this has a side effect: while the action is not held, the axis lock is cleared,
        /// so the next press picks a new axis.
        /// </summary>
        bool Snap
        {
            get 
            {
                bool snap = KeyboardShortcutManager.IsActionDown(m_editor, SnapBrush);
                if (!snap)
                    m_snapHoriz = m_snapVert = false;
                return snap;
            }
        }
       
        public override ToolKeybinding[] DefaultKeyBindings
        {
            get { return MakeKeyBinding("D"); }
        }

        public override string LocalisedName
        {
            get { return "ImageEditor_Tool_Brush"; }
        }

        public override string IconFile
        {
            get
            {
                return "icon_IE_pencil.png";
            }
        }

       

        public override string GetInfoMessage(ref string[] _retLocArgs)
        {
            _retLocArgs = new string[] { KeyboardShortcutManager.GetShortcut(SnapBrush) };
            return "ImageEditor_Paintbrush_Info";
        }

        public override string ToolCursor
        {
            get { return "NEW_pencil";}
        }

        public override void Suspend(bool _bSuspend)
        {
            m_snapVert = m_snapHoriz = false;
        }

        // Mouse
        // ************************************************************************************************************

        public override EditResult MouseInputDown(float _px, float _py, int _buttonIndex, object _params = null)
        {
            // Button index -1 is ignored and does not start a stroke.
            if (-1 == _buttonIndex)
            {
                return null;
            }
            m_bBrushDown = true;
            m_lastPos = new ipoint((int)(Math.Floor(_px)), (int)Math.Floor(_py));
            m_brushIndex = _buttonIndex;
            BitmapBrush brush = m_editor.GetBrush(m_brushIndex);
            // The edit rectangle is the brush centred on the cursor. A 5-pixel brush at x=10 gives
            // hw=2, l=8 and r=13, covering columns 8 to 12.
            int hw = brush.Width / 2;
            int hh = brush.Height / 2;
           
            ipoint pos = new ipoint((int)(Math.Floor(_px)), (int)Math.Floor(_py));
            int l = pos.x - hw;
            int t = pos.y - hh;
            int r = pos.x + hw + 1;
            int b = pos.y + hh + 1;
            m_editRect = new irect(l, t, r, b);

            int w = m_editor.TargetImage.Width;
            int h = m_editor.TargetImage.Height;
            // The masks are reallocated only when the target size changes; otherwise they are
            // reused and just cleared.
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
            
            m_lastFrame = m_editor.TargetImage;
            m_editor.PreviewBegin(true);
            m_editor.PreviewUpdateBegin(true);
            // m_lastPos equals pos here, so the first Draw stamps the brush once at the click
            // point.
            Draw(pos, brush.Bitmap);

            return null;
        }

        public override EditResult MouseInputMove(float _px, float _py, object _params = null)
        {
            int x = (int)Math.Floor(_px);
            int y = (int)Math.Floor(_py);
            if (m_bBrushDown)
            {
                // Commits what was drawn on the old target and starts a fresh stroke at the
                // current point.
                if (m_lastFrame != m_editor.TargetImage)
                {
                    MouseInputUp(_px, _py, m_brushIndex, null);
                    MouseInputDown(_px, _py, m_brushIndex, null);
                }
                Bitmap32 brushImg = m_editor.GetBrush(m_brushIndex).Bitmap;
                // early out if we are on top of same pixel
                if (m_lastPos != null && x == m_lastPos.x && y == m_lastPos.y)
                {
                    return null;
                }
                int hw = brushImg.Width / 2;
                int hh = brushImg.Height / 2;
                
                
                // Computed before snapping, so the length test below uses the unsnapped motion.
                Vector2 vec = new Vector2((float)(x - m_lastPos.x), (float)(y - m_lastPos.y));
                if (Snap)
                {
                    // The first movement picks the axis. A move from (10,10) to (12,11) has dx=2,
                    // so the stroke locks horizontal and y stays at 10 until the lock is cleared.
                    if (!m_snapHoriz && !m_snapVert)
                    {
                        if (x - m_lastPos.x != 0)
                        {
                            m_snapHoriz = true;
                        }
                        else if (y - m_lastPos.y != 0)
                        {
                            m_snapVert = true;
                        }
                    }

                    if (m_snapHoriz)
                    {
                        y = m_lastPos.y;
                    }
                    else if (m_snapVert)
                    {
                        x = m_lastPos.x;
                    }
                }
                float vecLen = vec.Length;
                bool bEdited = false;
                if (Math.Abs(vecLen) > 0e0)
                {
                    m_editor.PreviewUpdateBegin(false);

                    
                    // update preview buffer
                    bEdited |= Draw(new ipoint(x, y), brushImg);
                    // m_lastPos moves forward only when something was drawn, so the next segment
                    // starts from the last drawn point.
                    if (bEdited)
                    {
                        int l = Math.Min(x, m_lastPos.x) - hw;
                        int t = Math.Min(y, m_lastPos.y) - hh;
                        int r = Math.Max(x, m_lastPos.x) + hw + 1;
                        int b = Math.Max(y, m_lastPos.y) + hh + 1;
                        irect editRect = new irect(l, t, r, b);
                        // add edited region to total edited region
                        m_editRect = ImageUtils.MergeRects(editRect, m_editRect);
                        //update the position of the last pixel in the controlled motion
                        m_lastPos = new ipoint(x, y);

                        // notify host of changed region
                        m_editor.PreviewUpdateEnd(editRect);
                    }
                }
            }
            return null;
        }


        public override EditResult MouseInputUp(float _px, float _py, int _buttonIndex, object _params = null)
        {
            if( -1 == _buttonIndex)
            {
                return null;
            }
            // Also clears the axis lock so the next stroke picks its own axis.
            if (m_bBrushDown)
            {
                m_bBrushDown = false;
                m_snapVert = false;
                m_snapHoriz = false;
                
                m_editor.PreviewUpdateEnd(m_editRect);
                m_editor.PreviewEnd(true);
                // commit preview by creating a new history record and adding the cached images
                m_editor.CommitBitmapEdit(m_editRect);
            }
            return null;
        }
        /// <summary>
        /// Draws one segment from m_lastPos to pt into the preview image, limited by the selection
        /// mask, and returns whether any pixel changed. With a snap interval, the brush is stamped
        /// once at each point GetLinePoints returns instead of being drawn as one line. The
        /// rectangle around both end points, grown by the brush's half size, bounds the two mask
        /// copies.
        /// </summary>
        internal bool Draw(ipoint pt, Bitmap32 brushImg)
        {
            bool bEdited = false;
            Bitmap8 selectionMask = m_editor.SelectionMask;
            ipoint snapInterval = m_editor.GetSnapInterval();
            int hw = brushImg.Width / 2;
            int hh = brushImg.Height / 2;
            int l = Math.Min(pt.x, m_lastPos.x) - hw;
            int t = Math.Min(pt.y, m_lastPos.y) - hh;
            int r = Math.Max(pt.x, m_lastPos.x) + hw + 1;
            int b = Math.Max(pt.y, m_lastPos.y) + hh + 1;
            irect editRect = new irect(l, t, r, b);

            Bitmap32 previewImage = m_editor.PreviewImage;
            
            m_AlphaFrame.CopyRegion(m_AlphaWritten, editRect);
            if (snapInterval != null)
            {
                foreach (ipoint p in SolbeTec.Core.Utils.ImageUtils.GetLinePoints(m_lastPos, pt, snapInterval))
                {
                    bEdited |= previewImage.DrawLine(p, p, brushImg, m_AlphaFrame, selectionMask, true);
                }
            }
            else
            {
                bEdited |= previewImage.DrawLine(m_lastPos, pt, brushImg, m_AlphaFrame, selectionMask, true);
            }
            m_AlphaWritten.CopyRegion(m_AlphaFrame, editRect);
            return bEdited;
        }

        #endregion //Local functions
    }
}
