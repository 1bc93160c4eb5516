/*
 * Paints a selection mask with the current brush shape. A press picks a mode from held keys and
 * the mouse button and gets the editor's mask, which is fresh in replace mode. Each move then
 * stamps a line from the last point to the new one, writing 255 to add or 0 to remove. When not
 * drawing in replace mode, hovering inside the existing selection switches to pan mode, where a
 * press picks up the selection and dragging moves it. Release after painting pushes a final mask
 * update.
 */
using Core.CoreOS.Input;
using System;
using Utils;
using SolbeTec.Core.Utils;
using SolbeTec.Plugins.CorePlugins.ImageEditor.Data;
using SolbeTec.Utils;

namespace SolbeTec.Plugins.CorePlugins.ImageEditor.Tools
{
    [ImageTool(80, ImageToolAttribute.eCategory.SELECTION)]
    internal class SelectionPaintTool : BaseTool
    {
        // state
        bool m_bBrushDown = false;
        bool m_bErase = false;
        ipoint m_lastPos;
        Bitmap8 m_brush = null;
        Bitmap8 m_target = null;
        /// <summary>
        /// Set by hovering in MouseInputMove; it decides whether a press paints or moves the
        /// selection.
        /// </summary>
        bool m_bPanMode = false;

        public override ToolKeybinding[] DefaultKeyBindings { get { return MakeKeyBinding("Q"); } }
        public override string LocalisedName { get { return "ImageEditor_Tool_PaintSelect"; } }
        public override string IconFile { get { return "icon_IE_paint_select.png"; } }

        public override string GetInfoMessage(ref string[] _retLocArgs)
        {
            _retLocArgs = new string[] {KeyboardShortcutManager.GetShortcut("SelectToolAddToSelection"), KeyboardShortcutManager.GetShortcut("SelectToolSubtractFromSelection") };
            return "ImageEditor_PaintSelectTool_Info";
        }

        public override string ToolCursor { get { return "NEW_paint_select"; } }
        public override bool ReadOnlyTool { get { return true; } }
        public override bool ShowBrushCursor { get { return !m_bPanMode; } }

        public override bool Activate(int _mode)
        {
            MakeMaskBrush();

            return false;
		}

        public override EditResult Deactivate(bool _writeChanges)
        {
            return null;
		}
        
        public override void OnBrushUpdated()
        {
            MakeMaskBrush();
		}

        /// <summary>
        /// Converts the editor's brush bitmap into an 8-bit stamp; rebuilt on activation and on
        /// each brush change.
        /// </summary>
        private void MakeMaskBrush()
        {
            BitmapBrush brush = m_editor.GetBrush(0);

            m_brush = new Bitmap8(brush.Bitmap);
		}

        public override EditResult MouseInputDown(float _px, float _py, int _buttonIndex, object _params = null)
		{
            if (-1 == _buttonIndex) { return null; }

            m_bBrushDown = true;

            // Only the left button can start a pan; any other button paints.
            if (_buttonIndex != 0)
            {
                m_bPanMode = false;
            }

            if(m_bPanMode)
            {
                m_editor.PickupSelection(_px, _py);
            }
            else
            {
                eImageSelectionMode mode = ToolUtils.GetSelectionMode();
                if (_buttonIndex == 1)
                {
                    // The right button always subtracts, whatever keys are held.
                    mode = eImageSelectionMode.Subtract;
                }

                m_bErase = (mode == eImageSelectionMode.Subtract);

                // Only replace mode asks for a fresh mask; add and subtract paint onto the
                // existing one.
                bool createSelectionMask = (mode == eImageSelectionMode.Replace);

                ipoint pt = new ipoint((int)Math.Floor(_px), (int)Math.Floor(_py));
                m_lastPos = pt;

                m_target = m_editor.RequestSelectionMask(createSelectionMask);

                // The first stamp runs from a point to itself, so a click without movement still
                // marks one brush footprint.
                Draw(m_lastPos);
            }

            return null;
        }

        public override EditResult MouseInputMove(float _px, float _py, object _params = null)
        {
            int x = (int)Math.Floor(_px);
            int y = (int)Math.Floor(_py);

            if (m_bBrushDown)
            {
                if (m_bPanMode)
                {
                    m_editor.MoveSelection(_px, _py);
                }
                else
                {
                    Draw(new ipoint(x, y));
                    m_lastPos = new ipoint(x, y);
                }
            }
            else
            {
                // Without a held button, only hovering decides pan mode: replace mode and a point
                // inside the selection.
                eImageSelectionMode mode = ToolUtils.GetSelectionMode();

                if (mode == eImageSelectionMode.Replace && m_editor.PointInSelection((int)Math.Floor(_px), (int)Math.Floor(_py)))
                {
                    m_bPanMode = true;
                }
                else
                {
                    m_bPanMode = false;
                }
            }

            m_editor.RequestCursor(m_bPanMode ? "cursor_pan" : ToolCursor);

            return null;
        }

        public override EditResult MouseInputUp(float _px, float _py, int _buttonIndex, object _params = null)
		{
            if (-1 == _buttonIndex) { return null; }

            if (m_bBrushDown)
            {
                m_bBrushDown = false;

                if (!m_bPanMode)
                {
                    // make sure to update the UI stats if we were drawing / erasing
                    m_editor.UpdateSelectionMask(null, true);
                }
            }

            return null;
        }

        private bool Draw(ipoint pt)
        {
            bool applied = false;

            const byte kmaskInSelection = 255;
            // 255 marks a pixel as selected; erasing writes 0.
            byte channelValue = m_bErase ? (byte)0 : kmaskInSelection;
            applied |= m_target.DrawLine(m_lastPos, pt, m_brush, channelValue);

            // this will check whether mask area has changed
            m_editor.UpdateSelectionMask(null, false);

            return applied;
        }
    }
}
