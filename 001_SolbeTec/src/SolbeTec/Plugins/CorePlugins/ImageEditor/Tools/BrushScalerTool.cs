/*
 * Lets the user resize the current bitmap brush by dragging. A press records the start point and
 * the brush held at that moment. While the button stays down, each move rescales that saved brush
 * by the drag offset and installs the result as the editor's brush, and release ends the drag.
 * Every rescale in one drag starts from the saved brush, so repeated moves never compound scaling
 * losses.
 */
using System;
using System.Linq;
using Core.CoreOS.Input;

using Utils;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.Plugins.CorePlugins.ImageEditor.Data;
using SolbeTec.Graphics;
using SolbeTec.Utils;

namespace SolbeTec.Plugins.CorePlugins.ImageEditor.Tools
{
    [ImageTool(0, ImageToolAttribute.eCategory.NONE, "BrushScaler")]
    internal class BrushScalerTool : BaseTool
    {
        IInterpolator m_interpLinear = new LinearInterpolater();
        IInterpolator m_interpNearest = new NearestInterpolator();

        // save our base brush
        BitmapBrush m_baseBrush = null;
        bool m_bBrushDown = false;
        ipoint m_startPos;
        /// <summary>
        /// Result of the last rescale; its size is compared with the new target size so the bitmap
        /// is only rebuilt when width or height actually changes.
        /// </summary>
        BitmapBrush m_scaledBrush = null;

        // Have no special icon that's hidden.
        public override string IconFile { get { return null; } }
        public override string ToolCursor { get { return "resize"; } }
        public override bool ReadOnlyTool { get { return true; } }

        /// <summary>
        /// Clears all drag state, so the next drag starts from whatever brush the editor holds
        /// then.
        /// </summary>
        public override EditResult Deactivate(bool _writeChanges)
        {
            m_scaledBrush = null;
            m_baseBrush = null;
            m_bBrushDown = false;
            return null;
        }

        public override EditResult MouseInputDown(float _px, float _py, int _buttonIndex, object _params = null)
        {
            // A button index of -1 is ignored, so no drag starts.
            if (-1 == _buttonIndex) { return null; }

            m_bBrushDown = true;
            m_startPos = new ipoint((int)Math.Floor(_px), (int)Math.Floor(_py));
            m_baseBrush = m_editor.GetBrush();

            return null;
        }

        public override EditResult MouseInputMove(float _px, float _py, object _params = null)
        {
            if (m_bBrushDown && m_baseBrush != null)
            {
                int x = (int)Math.Floor(_px);
                int y = (int)Math.Floor(_py);

                int deltaX = x - m_startPos.x;
                int deltaY = y - m_startPos.y;

                // The size grows by the drag offset from the press point and is clamped to at
                // least one pixel. A 32x32 brush dragged 10 left and 5 down gives 22x37; a drag of
                // 40 left gives width 1.
                int newW = Math.Max(m_baseBrush.Width + deltaX, 1);
                int newH = Math.Max(m_baseBrush.Height + deltaY, 1);

                if (m_scaledBrush == null || m_scaledBrush.Width != newW || m_scaledBrush.Height != newH)
                {
                    // The editor's smooth-brush setting picks linear sampling, otherwise
                    // nearest-pixel sampling.
                    IInterpolator interpolator = m_editor.SmoothBrush ? m_interpLinear : m_interpNearest;
                    Bitmap32 scaled = m_baseBrush.Bitmap.ScaleBitmap(newW, newH, interpolator);

                    m_scaledBrush = new BitmapBrush(scaled);
                    m_editor.SetBrush(m_scaledBrush, false);
                }

                // set brush draw position based on base brush dims
                int brushLeft = m_startPos.x - m_baseBrush.Width / 2;
                int brushTop = m_startPos.y - m_baseBrush.Height / 2;
                // Keeps the scaled brush's top-left where the original brush's top-left sat around
                // the press point, so the brush grows right and down. With start x 100 and base
                // width 20, left is 90; a scaled width of 30 gives a draw x of 90 + 15 = 105.
                m_editor.SetBrushDrawPosition(brushLeft + m_scaledBrush.Width / 2, brushTop + m_scaledBrush.Height / 2);
            }
            return null;
        }

		public override EditResult MouseInputUp(float _px, float _py, int _buttonIndex, object _params = null)
        {
            if (-1 == _buttonIndex) { return null; }

            if (m_bBrushDown)
            {
                m_bBrushDown = false;
            }

            return null;
        }
    }
}
