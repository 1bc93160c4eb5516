/*
 * Flood-fills the target images on a press-and-release click. The press records the seed point and
 * the pressed button's colour and brush. The release, if it lands inside the image and the
 * selection, fills each target image from that seed with either the colour or the tiled brush,
 * depending on whether the brush-fill hotkey is held at release, and commits the merged rectangle.
 * The settings slider sets the tolerance that every fill uses.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.GUI;
using SolbeTec.Plugins.ImageEditor.Data;
using Core.CoreOS.Input;

namespace SolbeTec.Plugins.ImageEditor.Tools
{
    [ImageTool(20, ImageToolAttribute.eCategory.DRAW, null)]
    public class FillTool : BaseTool
    {
        protected override string HotkeyName { get { return "ImageEditor.SelectFillTool"; } }
        public override string LocalisedName { get { return "ImageEditor_Tool_Fill"; } }
        public override string IconFile { get { return "icon_IE_fill.png"; } }
        public override string GetInfoMessage(ref string[] _retLocArgs)
        {
            string s = FillToolTileWithBrushHotkey?.Caption;
            _retLocArgs = new string[] { s };
            return "ImageEditor_FillTool_Info";
        }
        public override string ToolCursor { get { return "NEW_fill"; } }
        public override bool UsesBrush { get { return false; } }

        private Hotkey FillToolTileWithBrushHotkey = KeyboardShortcutManager.GetHotkeyByName("Fill Tool Tile With Brush");

        public override GUIBase GetSettingsGadget(ModulePackage _modulePackage)
        {
            return CreateSettingsPanel(_modulePackage);
        }

        private GUIBase CreateSettingsPanel(ModulePackage _package)
        {


            GUIBase panel = _package.WindowManager.CreateLayout("Tool_Settings_FillTool")[0] as GUIBase;

            Slider tolerance = panel.FindGadget<Slider>("tolerance_slider", true);
            // The slider shows a percentage while m_Tolerance holds 0 to 255. A slider value of 50
            // stores (int)(255*0.5) = 127, which displays back as about 49.8.
            tolerance.SliderValue = (m_Tolerance * (100.0f / 0xFF));
            tolerance.OnSliderValueChanged.DoEveryTime ((float _newVal)=> {
                m_Tolerance = (int)(0xFF * (((double)_newVal) * 0.01));
            });

            return panel;
        }

        public override bool Activate(int _mode)
        {
            // Reset on activation; MouseInputUp recomputes it from the hotkey before filling.
            m_BrushFill = false;
            return false;
        }

        private ipoint m_StartPos;
        private Colour m_FillColour;
        private Bitmap32 m_FillBrush;
        private int m_Tolerance;
        private bool m_bColourOnly;
        private bool m_BrushFill = true;
        private bool m_ButtonDown;

        public override EditResult MouseInputDown(float _px, float _py, int _buttonIndex, object _params = null)
        {
            // A second press while one is pending is ignored, and so is any press outside the
            // image.
            if (-1 == _buttonIndex || m_ButtonDown) return null;

            int xpos = (int)Math.Floor(_px);
            int ypos = (int)Math.Floor(_py);

            if (0 > ypos || m_editor.TargetImage.Height <= ypos ||
                0 > xpos || m_editor.TargetImage.Width <= xpos)
            {
                return null;
            }

            m_ButtonDown = true;
            m_StartPos = new ipoint(xpos, ypos);
            // Only buttons 0 and 1 set the fill colour and brush; other buttons keep the values
            // from the last such press.
            if (_buttonIndex == 0 || 1 == _buttonIndex)
            {
                m_FillColour = new Colour(m_editor.GetDrawColour(_buttonIndex));
                m_FillBrush = m_editor.GetBrush(_buttonIndex).Bitmap;
            }

            OnBeginUse(this);

            return null;
        }
        public override EditResult MouseInputOver(float _px, float _py, object _params = null)
        {
            return null;
        }

        private void CheckBrushFillKeys()
        {
            m_BrushFill = SolbeTec.KeyboardShortcuts.Hotkey.IsPressed("Fill Tool Tile With Brush");
        }

        public override EditResult MouseInputUp(float _px, float _py, int _buttonIndex, object _params = null)
        {
            if (-1 == _buttonIndex) return null;

            int xpos = (int)Math.Floor(_px);
            int ypos = (int)Math.Floor(_py);

            // A release outside the image ends the pending press without filling.
            if (0 > ypos || m_editor.TargetImage.Height <= ypos ||
                0 > xpos || m_editor.TargetImage.Width <= xpos)
            {
                if (m_ButtonDown)
                {
                    m_ButtonDown = false;
                    OnEndUse(this);
                }
                return null;
            }
            // Whether to fill with the brush is read at release time, not at press time.
            CheckBrushFillKeys();

            irect totalRect = null;
            if (m_ButtonDown)
            {
                Bitmap32.ToleranceSettings toleranceSettings = new Bitmap32.ToleranceSettings(m_Tolerance, m_bColourOnly);
                m_ButtonDown = false;
                irect rect = new irect();

                // First check if we actually clicked inside the selection or we discard the fill
                if (null != m_editor.SelectionMask)
                {
                    if (!m_editor.PointInSelection(xpos, ypos))
                    {
                        return null;
                    }
                }

                // The fill seeds from the press position, while the selection test above uses the
                // release position. The rectangles from all target images are merged into one
                // commit.
                List<Bitmap32> images = m_editor.TargetImages;
                for (int i = 0; i < images.Count; i++)
                {
                    if (m_BrushFill)
                    {
                        rect = images[i].BrushFill(m_StartPos, m_FillBrush, toleranceSettings, null != m_editor.SelectionMask, m_editor.SelectionMask);
                    }
                    else
                    {
                        rect = images[i].ColourFill(m_StartPos, m_FillColour, toleranceSettings, null != m_editor.SelectionMask, m_editor.SelectionMask);
                    }
                    totalRect = (null == totalRect) ? rect : ImageUtils.MergeRects(rect, totalRect);
                }
                m_editor.CommitBitmapEdit(totalRect);
            }

            // A non-empty fill returns its changed rectangle; OnEndUse is signalled in both cases.
            if (null != totalRect && totalRect.w > 0 && totalRect.h > 0)
            {
                OnEndUse(this);
                return new EditResult(totalRect);
            }

            OnEndUse(this);

            return null;
        }
    }
}
