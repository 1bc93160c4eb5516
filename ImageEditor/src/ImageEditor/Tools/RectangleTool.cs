/*
 * Draws an axis-aligned rectangle by press, drag and release, as an outline, a filled block or
 * both, into the editor's preview image. MouseInputDown picks the brush and colours, seeds the
 * edit rectangle, opens the preview and clears image-sized alpha buffers. Each MouseInputOver
 * redraws the shape from the fixed start point to the cursor, squared or centred when the keyboard
 * flags are set, and widens the edit rectangle. MouseInputUp ends the preview with writing and
 * commits the accumulated edit rectangle.
 */
using System;
using Core.CoreOS.Input;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets.Radio;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Plugins.ImageEditor.Data;

namespace SolbeTec.Plugins.ImageEditor.Tools
{
    [ImageTool(50, ImageToolAttribute.eCategory.PRIMITIVES, null)]
    public sealed class RectangleTool : BaseTool
    {
        private bool m_BrushDown = false;
        /// <summary>
        /// Fixed anchor of the drag, set on press.
        /// </summary>
        private ipoint m_StartPos = null;
        /// <summary>
        /// Last floored cursor position drawn, used to skip moves that stay in the same pixel.
        /// </summary>
        private ipoint m_LastPos = null;

        irect m_EditRect = null;

        private BitmapBrush m_PreviewBrush = null;
        private BitmapBrush m_OutlineBrush = null;
        private BitmapBrush m_FillBrush = null;

        /// <summary>
        /// Flag pairs as in the settings radio group: outline only, fill only, or both.
        /// </summary>
        private bool m_Outline = true;
        private Colour m_FillColour = null;

        private int m_HalfBrushWidth = 0;
        private int m_HalfBrushHeight = 0;
        private bool m_Commit = false;
        private bool m_Filled = false;
        /// <summary>
        /// Set and cleared by the keyboard handlers, and read on each mouse move.
        /// </summary>
        private bool m_Snap = false;
        private bool m_Centred = false;

        Bitmap8 m_AlphaWritten = null;
        /// <summary>
        /// Alpha written by the current frame, sized to the target image.
        /// </summary>
        Bitmap8 m_AlphaFrame = null;


        protected override string HotkeyName => "Select Rectangle Tool - Outline";
        protected override string AltHotkeyName => "Select Rectangle Tool - Filled";
        public override string LocalisedName => "ImageEditor_Tool_Rectangle";
        public override string LocalisedToolTip => "ImageEditor_Tool_RectangleOutline";
        public override string SplitToolTip => "ImageEditor_Tool_RectangleFilled";
        public override string IconFile => @"icon_IE_rectangle.png";
        public override string GetInfoMessage(ref string[] _retLocArgs)
        {
            // The hotkey caption is passed as a localisation argument; it is null when there is no
            // hotkey.
            var hk = DrawRegularShapeHotkey?.Caption;
            _retLocArgs = new string[]{hk};
            return "ImageEditor_RectangleTool_Info";
        }
        public override string ToolCursor => "NEW_rect";
        public override bool StopAnimOnEdit => true;
        public override bool DisablePinchToZoomOnUse => true;

        private RadioGroup m_fillModeRadioGroup = null;

        public override bool Activate(int _mode)
        {
            // Mode 1 selects fill only and any other value selects outline only. Brushes are not
            // touched, since MouseInputDown picks them on every press.
            m_Filled = _mode == 1;
            m_Outline = !m_Filled;

            if (m_fillModeRadioGroup != null)
            {
                m_fillModeRadioGroup.SelectedIndex = _mode;
            }

            return false;
        }

        public override GUIBase GetSettingsGadget(ModulePackage _modulePackage)
        {
            var tg = _modulePackage.WindowManager.CreateLayout("Tool_Settings_Shape")[0] as GUIBase;
            var rg = tg.FindGadget<RadioGroup>("fill_radio_group", true);
            m_fillModeRadioGroup = rg;
            rg.SelectedIndex = m_Outline ? 0 : 1;
            rg.OnValueChanged.DoEveryTime(delegate (string _strVal)
            {
                // Index 0 is outline only, 1 is fill only and 2 is both.
                var index = rg.SelectedIndex;
                switch (index)
                {
                    case 0:
                        m_Filled = false;
                        m_Outline = true;
                        break;

                    case 1:
                        m_Filled = true;
                        m_Outline = false;
                        break;

                    case 2:
                        m_Filled = m_Outline = true;
                        break;
                }
                m_editor.ToolSplitModeChanged(rg.SelectedIndex);
            });
            return tg;
        }

        public override EditResult MouseInputDown(float _px, float _py, int _buttonIndex, object _params = null)
        {
            if (-1 == _buttonIndex)
            {
                return null;
            }

            m_BrushDown = true;
            m_Commit = false;

            m_StartPos = new ipoint((int)Math.Floor(_px), (int)Math.Floor(_py));
            m_OutlineBrush = m_editor.GetBrush(_buttonIndex);

            Bitmap32 temp = new Bitmap32(m_OutlineBrush.Width, m_OutlineBrush.Height);
            // Starts as the pressed button's own colour and is replaced below whenever an outline
            // is drawn.
            m_FillColour = new Colour(m_editor.GetDrawColour(_buttonIndex));

            // The pressed colour's alpha minus one, held to the range 0..128: alpha 255 gives 128
            // and alpha 0 gives 0.
            int s_MinAlpha = Math.Max(0, Math.Min(m_editor.GetDrawColour(_buttonIndex).alpha - 1, 128));
            temp.CopyFrom(m_OutlineBrush.Bitmap);
            temp.SetAlpha(255, s_MinAlpha);
            temp.Invert(true);
            temp.SetAlpha(255, s_MinAlpha);
            temp.Invert(true);

            m_PreviewBrush = new BitmapBrush(m_OutlineBrush.Width, m_OutlineBrush.Height, temp.Data);

            // With an outline (outline only or both), the fill takes the other button's brush and
            // colour: button 0 fills with colour 1 and button 1 with colour 0. Any other button
            // index keeps its own fill colour. Fill-only uses the pressed button's colour.
            if (true == m_Outline)
            {
                if (0 == _buttonIndex)
                {
                    m_FillBrush = m_editor.GetBrush(1);
                    m_FillColour = new Colour(m_editor.GetDrawColour(1));
                }
                else if (1 == _buttonIndex)
                {
                    m_FillBrush = m_editor.GetBrush(0);
                    m_FillColour = new Colour(m_editor.GetDrawColour(0));
                }
            }
            else
            {
                m_FillBrush = m_editor.GetBrush(_buttonIndex);
                m_FillColour = new Colour(m_editor.GetDrawColour(_buttonIndex));
            }

            m_editor.SetBrushDisplayColourIndex(_buttonIndex);

            m_HalfBrushWidth = m_OutlineBrush.Width / 2;
            m_HalfBrushHeight = m_OutlineBrush.Height / 2;

            ipoint key = new ipoint((int)Math.Floor(_px) - m_HalfBrushWidth, (int)Math.Floor(_py) - m_HalfBrushHeight);
            // Seeded at the start point; each move merges in the current shape's bounds.
            m_EditRect = new irect( key.x, key.y, m_HalfBrushWidth, m_HalfBrushHeight, true );

            m_editor.PreviewBegin( false );

            int textureWidth = m_editor.TargetImage.Width;
            int textureHeight = m_editor.TargetImage.Height;

            // remake the alpha buffers if the texture has changed size
            if (null == m_AlphaFrame || m_AlphaFrame.Width != textureWidth || m_AlphaFrame.Height != textureHeight)
            {
                m_AlphaFrame = new Bitmap8(textureWidth, textureHeight);
            }

            if (null == m_AlphaWritten || m_AlphaWritten.Width != textureWidth || m_AlphaWritten.Height != textureHeight)
            {
                m_AlphaWritten = new Bitmap8(textureWidth, textureHeight);
            }

            m_AlphaWritten.Clear();
            m_AlphaFrame.Clear();

            // A copy, so that m_LastPos can be updated in place without moving the anchor.
            m_LastPos = new ipoint(m_StartPos);

            OnBeginUse(this);

            return null;
        }

        public override EditResult MouseInputOver(float _px, float _py, object _params = null)
        {
            if (m_BrushDown == true)
            {
                int xx = (int)Math.Floor(_px);
                int yy = (int)Math.Floor(_py);

                // only update if entity actually moves
                if (m_Commit == false && 0 >= Math.Abs(xx - m_LastPos.x) && 0 >= Math.Abs(yy - m_LastPos.y))
                {
                    return null;
                }

                int x = m_StartPos.x;
                int y = m_StartPos.y;
                int endX = xx;
                int endY = yy;

                Vector2 offset = new Vector2(endX - x, endY - y);

                // Squaring stretches the shorter axis to the length of the longer one while
                // keeping its own direction. Example: start (10,10) and cursor (14,20) give offset
                // (4,10), so endX becomes 20 and the shape is the square (10,10)-(20,20). A zero
                // offset on the shorter axis has sign 0 and leaves that side flat.
                if (m_Snap)
                {
                    if (Math.Abs(offset.X) < Math.Abs(offset.Y))
                    {
                        endX = (int)Math.Floor(x + Math.Sign(offset.X) * Math.Abs(offset.Y));
                    }
                    else
                    {
                        endY = (int)Math.Floor(y + Math.Sign(offset.Y) * Math.Abs(offset.X));
                    }
                }

                x = m_StartPos.x;
                y = m_StartPos.y;

                // The start becomes the centre and the cursor distance is mirrored to the other
                // side. Example: start (50,50) and end (60,45) give (40,45)-(60,55). This runs
                // after squaring, so a squared shape stays square.
                if (m_Centred == true)
                {
                    int centreX = x;
                    int centreY = y;
                    int dx = Math.Abs(centreX - endX);
                    int dy = Math.Abs(centreY - endY);

                    x = centreX - dx;
                    y = centreY - dy;
                    endX = centreX + dx;
                    endY = centreY + dy;
                }

                bool drawn = false;

                int brushWidth = m_HalfBrushWidth;
                int brushHeight = m_HalfBrushHeight;

                // Any non-negative half size becomes 1, so the fill rect's exclusive end lands one
                // past maxX and maxY and the fill covers both far edges.
                if (0 <= brushWidth) { brushWidth = 1; }
                if (0 <= brushHeight) { brushHeight = 1; }

                int minX = Math.Min(endX, x);
                int minY = Math.Min(endY, y);
                int maxX = Math.Max(endX, x);
                int maxY = Math.Max(endY, y);

                // update edit rect
                irect newRect = new irect(minX - m_HalfBrushWidth, minY - m_HalfBrushHeight, maxX + m_HalfBrushWidth + 1, maxY + m_HalfBrushHeight + 1, false);
                // The committed area grows to cover every area drawn in any frame of the drag.
                m_EditRect = ImageUtils.MergeRects(newRect, m_EditRect);

                m_editor.PreviewUpdateBegin( true );

                Bitmap32 preview = m_editor.PreviewImage;
                Bitmap8 clip = m_editor.SelectionMask;

                if (m_AlphaFrame != null)
                {
                    // The frame alpha is zeroed over this frame's area before the fill and outline
                    // write it again.
                    m_AlphaFrame.ClearRegion(0, newRect);
                }

                if (m_Filled == true)
                {
                    drawn = true;
                    preview.ClearToColour(m_FillColour, new irect(minX, minY, maxX + brushWidth, maxY + brushHeight, false), clip);

                    if (m_AlphaFrame != null)
                    {
                        // Records the fill colour's alpha over the block. Unlike the preview fill
                        // rect, this one stops short of maxX and maxY.
                        m_AlphaFrame.ClearRegion((byte)m_FillColour.alpha, new irect(minX, minY, maxX, maxY, false));
                    }
                }

                if (m_Outline == true)
                {
                    // Each edge is stamped with the outline brush, records into m_AlphaFrame and
                    // is clipped to the selection; drawn becomes true if any call returns true.
                    drawn |= preview.DrawLine(new ipoint(minX, minY), new ipoint(maxX, minY), m_OutlineBrush.Bitmap, m_AlphaFrame, clip, true);
                    drawn |= preview.DrawLine(new ipoint(minX, minY), new ipoint(minX, maxY), m_OutlineBrush.Bitmap, m_AlphaFrame, clip, true);
                    drawn |= preview.DrawLine(new ipoint(maxX, minY), new ipoint(maxX, maxY), m_OutlineBrush.Bitmap, m_AlphaFrame, clip, true);
                    drawn |= preview.DrawLine(new ipoint(minX, maxY), new ipoint(maxX, maxY), m_OutlineBrush.Bitmap, m_AlphaFrame, clip, true);
                }

                if (drawn)
                {
                    // The preview update is ended only when something was drawn.
                    m_editor.PreviewUpdateEnd(newRect);
                }

                m_LastPos.x = xx;
                m_LastPos.y = yy;
            }

            return null;
        }

        public override EditResult MouseInputUp(float _px, float _py, int _buttonIndex, object _params = null)
        {
            // we don't drag, so ignore up events on mouse buttons that haven't been pressed
            if (-1 == _buttonIndex)
            {
                return null;
            }

            if (m_BrushDown == true)
            {
                // force a commit, because the end position may have changed since the last mouse move
                m_Commit = true;
                // The committed image is what the last MouseInputOver drew; the release
                // coordinates are not read.
                m_editor.PreviewEnd( true );
                m_editor.CommitBitmapEdit(m_EditRect);

                m_BrushDown = false;
            }

            OnEndUse(this);

            return null;
        }


        public override EditResult KeyboardInputDown(Key _key, Scancode _scancode, KeyModifiers _modifiers, Boolean _repeat, object _params = null)
        {
            // The flags follow hotkey state, whichever key raised the event, and are cleared in
            // KeyboardInputUp once the hotkey is no longer held. They take effect on the next
            // mouse move, since the key handlers do not redraw.
            if ( SolbeTec.KeyboardShortcuts.Hotkey.IsPressed( "Draw Regular Shape" ) )
            {
                m_Snap = true;
            }

            if ( SolbeTec.KeyboardShortcuts.Hotkey.IsPressed( "Draw Centred Shape" ) )
            {
                m_Centred = true;
            }

            return null;
        }

        public override EditResult KeyboardInputUp(Key _key, Scancode _scancode, object _params = null)
        {
            if (!SolbeTec.KeyboardShortcuts.Hotkey.IsPressed( "Draw Regular Shape" ))
            {
                m_Snap = false;
            }

            if (!SolbeTec.KeyboardShortcuts.Hotkey.IsPressed( "Draw Centred Shape" ))
            {
                m_Centred = false;
            }

            return null;
        }
    }
}
