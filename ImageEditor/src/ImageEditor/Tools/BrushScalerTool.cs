/*
 * Resizes the current brush by dragging. A press records the start point and the editor's brush;
 * while the button stays down, each move adds the drag offset to that brush's width and height,
 * rebuilds a scaled copy when the size changes and hands it to the editor, then moves the draw
 * position so the brush's top-left corner stays put. Release clears the pressed flag, and
 * deactivation forgets both brushes.
 */
using System;

using SolbeTec.Core.Utils;
using SolbeTec.Plugins.ImageEditor.Data;

namespace SolbeTec.Plugins.ImageEditor.Tools
{
    [ImageTool(0, ImageToolAttribute.eCategory.NONE, "BrushScaler")]
    class BrushScalerTool : BaseTool
    {
        /// <summary>
        /// Source for every rescale during a drag, so each size is scaled from the original bitmap
        /// instead of from an earlier scaled copy.
        /// </summary>
        BitmapBrush m_baseBrush = null;
        bool m_bBrushDown = false;

        ipoint m_startPos;

        /// <summary>
        /// Most recent scaled result, compared against the new size so a bitmap is only rebuilt
        /// when width or height actually changes.
        /// </summary>
        BitmapBrush m_scaledBrush = null;

        IInterpolator m_interpLinear = new LinearInterpolater();
        IInterpolator m_interpNearest = new NearestInterpolator();

        public override string IconFile
        {
            get { return null; }
        }

        public override string ToolCursor
        {
            get { return "resize"; }
        }

        public override bool ReadOnlyTool
        {
            get { return true; }
        }

        public override EditResult Deactivate(bool _writeChanges)
        {
            m_scaledBrush = null;
            m_baseBrush = null;
            m_bBrushDown = false;
            return null;
        }

        public override EditResult MouseInputDown(float _px, float _py, int _buttonIndex, object _params = null)
        {
            if (-1 == _buttonIndex) // not mouse button.
                return null;

            m_bBrushDown = true;
            m_startPos = new ipoint((int)Math.Floor(_px), (int)Math.Floor(_py));
            m_baseBrush = m_editor.GetBrush(-1);
            OnBeginUse(this);
            return null;
        }

        public override EditResult MouseInputOver(float _px, float _py, object _params = null)
        {
            if (m_bBrushDown && m_baseBrush != null)
            {
                int px = (int)Math.Floor(_px);
                int py = (int)Math.Floor(_py);

                int differenceX = px - m_startPos.x;
                int differenceY = py - m_startPos.y;

                // Sizes never drop below one pixel. For a 10x10 brush pressed at (50,50) and
                // dragged to (54,47), width becomes 14 and height 7.
                int newWidth = Math.Max(1, m_baseBrush.Width + differenceX);
                int newHeight = Math.Max(1, m_baseBrush.Height + differenceY);

                if (m_scaledBrush == null || m_scaledBrush.Width != newWidth || m_scaledBrush.Height != newHeight)
                {
                    IInterpolator interp;
                    if (m_editor.SmoothBrush)
                        interp = m_interpLinear;
                    else
                        interp = m_interpNearest;

                    Bitmap32 newBitmap = m_baseBrush.Bitmap.ScaleBitmap(newWidth, newHeight, interp);
                    m_scaledBrush = new BitmapBrush(newBitmap);
                    m_editor.SetBrush(m_scaledBrush, false);
                }

                // Top-left of the original brush, taking the press point as its centre; adding
                // half the new size recentres on it. In the example above that corner is (45,45),
                // giving a draw position of (52,48).
                int regPointX = m_startPos.x - (m_baseBrush.Width / 2); // want to keep the top left at the same point if we can.
                int regPointY = m_startPos.y - (m_baseBrush.Height / 2);

                m_editor.SetBrushDrawPosition(regPointX + (m_scaledBrush.Width / 2), regPointY + (m_scaledBrush.Height / 2));
            }

            return null;
        }

        public override EditResult MouseInputUp(float _px, float _py, int _buttonIndex, object _params = null)
        {
            if (-1 == _buttonIndex) // not mouse button.
                return null;

            if (m_bBrushDown)
            {
                m_bBrushDown = false;
            }

            OnEndUse(this); // this is needed because we send tools a pre-notification and our sub-tool got triggered.
            return null;
        }
    }
}
