/*
 * Draws an ellipse between a press and a release, as an outline, a fill or both, into an editor
 * preview that is committed on release. MouseInputDown takes the outline brush and a one-pixel
 * fill colour from the two mouse buttons and opens the preview. Each MouseInputOver that moves the
 * floored pointer redraws the shape into the preview image over a padded bounding box, and
 * MouseInputUp ends the preview and commits that box. The fill mode comes from Activate or the
 * settings radio group, and the keyboard handlers keep the snap and centre flags between pointer
 * events.
 */
using System;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.Plugins.ImageEditor.Data;
using SolbeTec.GUI.Gadgets.Radio;
using SolbeTec.GUI.Gadgets;
using SolbeTec.KeyboardShortcuts;
using Core.CoreOS.Input;

namespace SolbeTec.Plugins.ImageEditor.Tools
{
    [ImageTool(60, ImageToolAttribute.eCategory.PRIMITIVES)]
    public sealed class EllipseTool : BaseTool
    {
        protected override string HotkeyName { get { return "Select Ellipse Tool - Outline"; } }
        protected override string AltHotkeyName { get { return "Select Ellipse Tool - Filled"; } }
        public override string LocalisedName { get { return "ImageEditor_Tool_Ellipse"; } }
        public override string LocalisedToolTip { get { return "ImageEditor_Tool_EllipseOutline"; } }
        public override string SplitToolTip { get { return "ImageEditor_Tool_EllipseFilled"; } }
        public override string IconFile { get { return "icon_IE_elipse.png"; } }
        public override string GetInfoMessage(ref string[] _retLocArgs)
        {
            // The caption of the regular-shape hotkey is passed as the message's single
            // localisation argument; it is null when that hotkey is absent.
            string s = DrawRegularShapeHotkey?.Caption;
            _retLocArgs = new string[] { s };
            return "ImageEditor_EllipseTool_Info";
        }
        public override string ToolCursor { get { return "NEW_elipse"; } }
        public override bool StopAnimOnEdit { get { return true; } }
        public override bool DisablePinchToZoomOnUse { get { return true; } }
        
        private bool m_BrushDown;
        private point m_StartPos;
        private point m_LastPos;
        private irect m_EditRect;

        private BitmapBrush m_OutlineBrush;
        private BitmapBrush m_FillBrush;
        private int m_HalfBrushWidth;
        private int m_HalfBrushHeight;
        private bool m_Commit;
        /// <summary>
        /// Mode flags: outline only, filled only, or both, and both is reachable only through the
        /// settings radio group. When both are set, MouseInputOver draws the fill first and the
        /// outline over it.
        /// </summary>
        private bool m_Filled;
        private bool m_Outline = true;
        /// <summary>
        /// Set and cleared by the keyboard handlers. m_Snap forces a circle, and m_CentreEllipse
        /// makes the press point the centre instead of a corner.
        /// </summary>
        private bool m_Snap = false;
        private bool m_CentreEllipse = false;

        private RadioGroup m_fillModeRadioGroup;
        /// <summary>
        /// Mode 1 selects filled only and any other mode selects outline only. If the settings
        /// gadget has been built, its radio group is moved to the same index. Returns false.
        /// </summary>
        public override bool Activate(int _mode)
        {
            m_Filled = _mode == 1;
            m_Outline = !m_Filled;

            if( m_fillModeRadioGroup != null )
            {
                m_fillModeRadioGroup.SelectedIndex = _mode;
            }

            return false;
        }

        public override GUIBase GetSettingsGadget(ModulePackage _modulePackage)
        {
            // The first element of the shape-settings layout is the returned panel; its radio
            // group is kept so Activate can update the selection later.
            GUIBase radios = _modulePackage.WindowManager.CreateLayout("Tool_Settings_Shape")[0] as GUIBase;
            var rg = radios.FindGadget<RadioGroup>("fill_radio_group", true);
            m_fillModeRadioGroup = rg;
            // The initial selection comes from m_Outline alone: 1 when the outline is off,
            // otherwise 0.
            rg.SelectedIndex = !m_Outline ? 1 : 0;
            // Index 0 is outline only, 1 is filled only and 2 is both; the new index is also
            // reported to the editor as the split mode.
            rg.OnValueChanged.DoEveryTime((string _strVal) => {
                int selIdx = rg.SelectedIndex;
                switch (selIdx)
                {
                    case 0:
                        {
                            m_Filled = false;
                            m_Outline = true;
                            break;
                        }
                    case 1:
                        {
                            m_Filled = true;
                            m_Outline = false;
                            break;
                        }
                    case 2:
                        {
                            m_Filled = m_Outline = true;
                            break;
                        }
                }
                m_editor.ToolSplitModeChanged(rg.SelectedIndex);
            });

            return radios;
        }
        public override EditResult MouseInputDown(float _px, float _py, int _buttonIndex, object _params = null)
        {
            // Button index -1 is ignored here and in MouseInputUp, so no stroke starts or ends for
            // it.
            if (-1 == _buttonIndex) return null;

            m_BrushDown = true;
            m_Commit = false;
            m_StartPos = new point(_px, _py);

            // Any button other than 0 counts as button 1. In filled-only mode the indices swap so
            // the fill takes the pressed button's colour: a left press gives btn 1 and oppButton
            // 0, so the fill uses colour 0. Otherwise the pressed button supplies the outline
            // brush and the other button supplies the fill.
            int btn = (_buttonIndex == 0) ? 0 : 1;
            if (m_Filled && !m_Outline)
            {
                btn = (btn == 0) ? 1 : 0;
            }
            int oppButton = (btn == 0) ? 1 : 0;
            m_OutlineBrush = m_editor.GetBrush(btn);
            var oppColour = m_editor.GetDrawColour(oppButton);
            // The fill brush is a 1×1 bitmap of that single colour.
            m_FillBrush = new BitmapBrush(new Bitmap32(oppColour, 1, 1));
            m_editor.SetBrushDisplayColourIndex(_buttonIndex);

            // Half sizes use integer division, so a 5-pixel brush gives 2; MouseInputOver uses
            // them to offset the outline corners.
            m_HalfBrushWidth = m_OutlineBrush.Width / 2;
            m_HalfBrushHeight = m_OutlineBrush.Height / 2;
            ipoint pos = new ipoint((int)Math.Floor(_px) - m_HalfBrushWidth, (int)Math.Floor(_py) - m_HalfBrushHeight);
            // A provisional edit rectangle around the press point, replaced on the first redraw.
            m_EditRect = new irect(pos.x, pos.y, m_HalfBrushWidth, m_HalfBrushHeight, true);

            m_editor.PreviewBegin(false);

            // Because m_LastPos starts at the press point, nothing is drawn until the floored
            // pointer leaves that pixel.
            m_LastPos = new point(m_StartPos);

            OnBeginUse(this);

            return null;
        }

        public override EditResult MouseInputOver(float _px, float _py, object _params = null)
        {
            if (m_BrushDown)
            {
                int x = (int)Math.Floor(_px);
                int y = (int)Math.Floor(_py);
                int startX = (int)Math.Floor(m_StartPos.x);
                int startY = (int)Math.Floor(m_StartPos.y);
                int distX = Math.Abs(startX - x);
                int distY = Math.Abs(startY - y);

                // Redraws only when the floored pointer differs from the last drawn position, or
                // when m_Commit is set.
                if (m_Commit || 0 < Math.Abs(x - m_LastPos.x)
                            || 0 < Math.Abs(y - m_LastPos.y))
                {
                    int startXCentre;
                    int startYCentre;
                    int endXCentre;
                    int endYCentre;

                    // Centred mode treats the press point as the centre, with the box reaching
                    // dist on each side. Example: press (10,10) and pointer (14,12) give dist 4
                    // and 2; with snap both become 4 and the box is (6,6)-(14,14).
                    if (m_CentreEllipse)
                    {
                        if (m_Snap)
                        {
                            // Snap keeps the larger distance on both axes so the shape is a
                            // circle.
                            if (distX > distY)
                            {
                                distY = distX;
                            }
                            else
                            {
                                distX = distY;
                            }
                        }

                        startXCentre = startX - distX;
                        startYCentre = startY - distY;
                        endXCentre = startX + distX;
                        endYCentre = startY + distY;
                    }
                    else
                    {
                        startXCentre = (int)Math.Floor(m_StartPos.x);
                        startYCentre = (int)Math.Floor(m_StartPos.y);
                        endXCentre = x;
                        endYCentre = y;

                    }



                    Vector2 vec = new Vector2(endXCentre - startXCentre, endYCentre - startYCentre);

                    // Corner-mode snap lengthens the shorter side to match the longer one and
                    // keeps its direction. Example: press (10,10) and pointer (13,16) give vec
                    // (3,6), so endX becomes 10 + 1*6 = 16 and the box is (10,10)-(16,16).
                    if (!m_CentreEllipse)
                    {
                        if (m_Snap)
                        {
                            if (Math.Abs(vec.X) < Math.Abs(vec.Y))
                            {
                                endXCentre = (int)Math.Floor(startXCentre + Math.Sign(vec.X) * Math.Abs(vec.Y));
                            }
                            else
                            {
                                endYCentre = (int)Math.Floor(startYCentre + Math.Sign(vec.Y) * Math.Abs(vec.X));
                            }
                        }
                        startXCentre = (int)Math.Floor(m_StartPos.x);
                        startYCentre = (int)Math.Floor(m_StartPos.y);
                    }


                    bool updated = false;
                    int halfOutlineW = m_HalfBrushWidth;
                    int halfOutlineH = m_HalfBrushHeight;
                    if (0 > halfOutlineW) halfOutlineW = 1;
                    if (0 > halfOutlineH) halfOutlineH = 1;

                    // Normalising the corners lets the pointer move left of or above the press
                    // point.
                    int minX = Math.Min(endXCentre, startXCentre);
                    int minY = Math.Min(endYCentre, startYCentre);
                    int maxX = Math.Max(endXCentre, startXCentre);
                    int maxY = Math.Max(endYCentre, startYCentre);

                    // The dirty rectangle pads the box by a whole brush on each side plus one
                    // pixel at the far edge. A 4×4 brush with box (10,10)-(16,16) gives
                    // (6,6)-(21,21). It becomes m_EditRect, which MouseInputUp commits.
                    irect rect = new irect(
                            minX - m_OutlineBrush.Width,
                            minY - m_OutlineBrush.Height,
                            maxX + m_OutlineBrush.Width + 1,
                            maxY + m_OutlineBrush.Height + 1);
                    m_EditRect = rect;

                    m_editor.PreviewUpdateBegin(true); // Make the preview image valid

                    Bitmap32 image = m_editor.PreviewImage;
                    Bitmap8 mask = m_editor.SelectionMask;

                    // The fill goes straight into the preview image, limited by the selection
                    // mask.
                    if (m_Filled)
                    {
                        updated = image.FillEllipse(new ipoint(minX, minY),
                                                   new ipoint(maxX, maxY),
                                                   m_FillBrush.Bitmap, null, mask);
                    }
                    if (m_Outline)
                    {
                        // With fill and outline both on, the outline is drawn into a new bitmap
                        // the size of the image and then blended over the filled preview, rather
                        // than drawn onto it directly.
                        if (m_Filled)
                        {
                            Bitmap32 outlineBitmap = new Bitmap32(image.Width, image.Height);
                            // Both corners move up and left by half the brush, the same offset
                            // MouseInputDown uses for the provisional rectangle.
                            updated |= outlineBitmap.DrawEllipse(new ipoint(minX - halfOutlineW, minY - halfOutlineH),
                                                                       new ipoint(maxX - halfOutlineW, maxY - halfOutlineH),
                                                                       m_OutlineBrush.Bitmap, null, mask);
                            image.BlendBitmap(new ipoint(), outlineBitmap, null, mask);
                        }
                        else
                        {
                            updated = image.DrawEllipse(new ipoint(minX - halfOutlineW, minY - halfOutlineH),
                                                        new ipoint(maxX - halfOutlineW, maxY - halfOutlineH),
                                                        m_OutlineBrush.Bitmap, null, mask);
                        }
                    }

                    // PreviewUpdateEnd runs only when a draw call reported a change.
                    if (updated)
                    {
                        m_editor.PreviewUpdateEnd(rect); // Blit the affected region
                    }

                    // The position is recorded even when nothing changed, so the same pixel does
                    // not trigger another redraw.
                    m_LastPos.x = x;
                    m_LastPos.y = y;
                }
            }
            return null;
        }
        public override EditResult MouseInputUp(float _px, float _py, int _buttonIndex, object _params = null)
        {
            if (-1 == _buttonIndex) return null;

            if (m_BrushDown)
            {
                // The preview is ended before CommitBitmapEdit applies the last dirty rectangle.
                // OnEndUse runs even when no press was in progress.
                m_Commit = true;
                m_editor.PreviewEnd(true);
                m_editor.CommitBitmapEdit(m_EditRect); // Apply the overlay image to the editor and clear the overlay

                m_BrushDown = false;
            }

            OnEndUse(this);

            return null;
        }

        public override EditResult KeyboardInputDown(Key _key, Scancode _scancode, KeyModifiers _modifiers, bool _repeat, object _params = null)
        {
            // The flags change only on key events. A key down sets each flag whose hotkey is held,
            // and a key up clears each flag whose hotkey is no longer held, so a flag holds its
            // value between pointer events.
            if (SolbeTec.KeyboardShortcuts.Hotkey.IsPressed("Draw Regular Shape"))
            {
                m_Snap = true;
            }
            if (SolbeTec.KeyboardShortcuts.Hotkey.IsPressed("Draw Centred Shape"))
            {
                m_CentreEllipse = true;
            }
            return null;
        }
        public override EditResult KeyboardInputUp(Key _key, Scancode _scancode, object _params = null)
        {
            if (!SolbeTec.KeyboardShortcuts.Hotkey.IsPressed("Draw Regular Shape"))
            {
                m_Snap = false;
            }
            if (!SolbeTec.KeyboardShortcuts.Hotkey.IsPressed("Draw Centred Shape"))
            {
                m_CentreEllipse = false;
            }
            return null;
        }
    }
}
