/*
 * Replaces one colour across the whole image rather than a connected region; the release position
 * only decides whether the edit happens. A press inside the image records the start point and the
 * pressed button's draw colour. A release inside the image and any active selection reads the
 * colour under the start point from the first target layer and, on every layer, recolours each
 * selected pixel whose RGB lies within the tolerance distance of it. The settings slider sets the
 * tolerance and a held hotkey turns on alpha forcing; the release commits the bounds of the
 * changed pixels and ends the use.
 */
using System;

using Core.CoreOS.Input;

using SolbeTec.Core.Utils;
using SolbeTec.Plugins.ImageEditor.Data;

using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Utils;

namespace SolbeTec.Plugins.ImageEditor.Tools
{
    [ImageTool(20, ImageToolAttribute.eCategory.DRAW, null)]
    public sealed class ColourReplacer : BaseTool
    {
        /// <summary>
        /// Only its caption is used here, for the info message; the key handlers query the hotkey
        /// by name instead.
        /// </summary>
        private Hotkey ReplaceWithAlphaHotkey { get; } =
            KeyboardShortcutManager.GetHotkeyByName("Colour Replacer Tool Replace With Alpha");

        private ipoint m_StartPos;
        private Colour m_FillColour;
        private Bitmap32 m_FillBrush;

        /// <summary>
        /// Distance limit from 0 to 255, compared with the Euclidean distance between RGB triples;
        /// 0 matches only the exact colour.
        /// </summary>
        private int m_Tolerance;

        private bool m_ButtonDown = false;
        /// <summary>
        /// On while the Replace With Alpha hotkey is held; makes transparent pixels eligible and
        /// writes the fill colour's own alpha instead of keeping each pixel's.
        /// </summary>
        private bool m_ForceAlpha = false;

        protected override string HotkeyName
        {
            get { return "Select Colour Replacer"; }
        }

        public override string LocalisedName
        {
            get { return "ImageEditor_Tool_ColourReplace"; }
        }

        public override string IconFile
        {
            get { return "icon_IE_colour_replace.png"; }
        }

        public override string GetInfoMessage(ref string[] _retLocArgs)
        {
            // Null-conditional, so the localisation argument is null if the hotkey lookup returned
            // null.
            var key2 = ReplaceWithAlphaHotkey?.Caption;
            _retLocArgs = new string[] { key2 };
            return "ImageEditor_ColourReplaceTool_Info";
        }

        public override string ToolCursor
        {
            get { return "NEW_colour_replace"; }
        }

        public override bool UsesBrush
        {
            get { return false; }
        }

        public override GUIBase GetSettingsGadget(ModulePackage _modulePackage)
        {
            return CreateSettingsPanel(_modulePackage);
        }

        private GUIBase CreateSettingsPanel(ModulePackage _package)
        {
            // Reuses the fill tool's settings layout and takes the first element it creates.
            GUIBase ret = _package.WindowManager.CreateLayout(@"Tool_Settings_FillTool")[0] as GUIBase;

            Slider toleranceSlider = ret.FindGadget<Slider>("tolerance_slider", true);
            // Converts between the slider's 0 to 100 range and the 0 to 255 tolerance: a slider
            // value of 50 stores (int)(255 * 0.5) = 127, which shows again as about 49.8.
            toleranceSlider.SliderValue = m_Tolerance * (100.0f / 255.0f);
            toleranceSlider.OnSliderValueChanged.DoEveryTime((float _newVal) => { m_Tolerance = (int)(255 * (_newVal * 0.01)); });

            return ret;
        }


        public override bool Activate(int _mode)
        {
            return false;
        }

        public override EditResult MouseInputDown(float _px, float _py, int _buttonIndex, object _params = null)
        {
            // Check for the brush being pressed down.
            if (-1 == _buttonIndex)
                return null;

            if (m_ButtonDown)
                return null;

            // Also don't accept the button down if it's beyond the dimensions...
            var px = (int)Math.Floor(_px);
            var py = (int)Math.Floor(_py);

            // Floored coordinates are checked against the image, so a press outside it starts
            // nothing and a later release has no start point to sample.
            if (0 > py || m_editor.TargetImage.Height <= py || 0 > px || m_editor.TargetImage.Width <= px)
            {
                return null;
            }

            m_ButtonDown = true;
            m_StartPos = new ipoint(px, py);

            // Only buttons 0 and 1 supply a fill colour; the start point is recorded for any
            // button.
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

        public override EditResult MouseInputUp(float _px, float _py, int _buttonIndex, object _params = null)
        {
            if (-1 == _buttonIndex)
                return null;

            var px = (int)Math.Floor(_px);
            var py = (int)Math.Floor(_py);

            // A release outside the image applies nothing and ends any use in progress.
            if (0 > py || m_editor.TargetImage.Height <= py || 0 > px || m_editor.TargetImage.Width <= px)
            {
                if (m_ButtonDown)
                {
                    m_ButtonDown = false;
                    OnEndUse(this);
                }
                return null;
            }

            irect result;

            if (m_ButtonDown)
            {
                Bitmap32 imageData = m_editor.PreviewImage;
                Bitmap8 mask = m_editor.SelectionMask;

                m_ButtonDown = false;

                var dirty = new irect();

                // With a selection active, a release outside it cancels the edit and ends the use.
                if (null != m_editor.SelectionMask && false == m_editor.PointInSelection(px, py))
                {
                    OnEndUse(this);
                    return null;
                }

                int iImageWidth = m_editor.TargetImage.Width;
                int iImageHeight = m_editor.TargetImage.Height;

                // Bounds start inverted so the first changed pixel sets both minimum and maximum.
                int iMinX = iImageWidth;
                int iMinY = iImageHeight;
                int iMaxX = -1;
                int iMaxY = -1;

                bool firstPixel = true;
                uint firstPixelData = 0;

                byte[] maskData = null;
                if (mask != null)
                    maskData = mask.Data;

                for (int layer = 0; layer < m_editor.TargetImages.Count; ++layer)
                {
                    unsafe
                    {
                        // Each layer is pinned in turn and compared against the same reference
                        // colour.
                        fixed (uint* bitmap = m_editor.TargetImages[layer].Data)
                        {
                            // Pinning a null array yields a null pointer, which the loop treats as
                            // no selection so every pixel may be written.
                            fixed (byte* maskBitmap = maskData)
                            {
                                // The reference colour is read only from the first layer, with
                                // alpha masked off so only RGB takes part in the match.
                                if (firstPixel)
                                {
                                    firstPixelData = bitmap[m_StartPos.y * iImageWidth + m_StartPos.x];
                                    firstPixelData = firstPixelData & 0x00FFFFFF;
                                    firstPixel = false;
                                }

                                // The low byte is treated as red, the next as green and the third
                                // as blue; the top byte is alpha.
                                int baseR = (int)firstPixelData & 0xFF;
                                int baseG = ((int)firstPixelData >> 8) & 0xFF;
                                int baseB = ((int)firstPixelData >> 16) & 0xFF;
                                // Squared distances avoid a square root. With tolerance 10, a
                                // pixel differing by 6 in red and 8 in green gives 36 + 64 = 100
                                // and still matches.
                                int tolSquared = m_Tolerance * m_Tolerance;

                                for (int y = 0; y < iImageHeight; ++y)
                                {
                                    int rowStart = y * iImageWidth;

                                    for (int x = 0; x < iImageWidth; ++x)
                                    {
                                        int index = rowStart + x;
                                        bool write = true;
                                        if (maskBitmap != null)
                                        {
                                            // Any nonzero mask byte allows the write; the mask
                                            // uses the same row-major index as the layer.
                                            write = maskBitmap[index] != 0;
                                        }

                                        if (write)
                                        {
                                            uint suppliedColour = bitmap[index];
                                            uint colourAlpha = suppliedColour & 0xFF000000;
                                            uint colourRgb = suppliedColour & 0x00FFFFFF;
                                            int r = (int)(colourRgb & 0xFF) - baseR;
                                            int g = (int)((colourRgb >> 8) & 0xFF) - baseG;
                                            int b = (int)((colourRgb >> 16) & 0xFF) - baseB;

                                            if (r * r + g * g + b * b <= tolSquared)
                                            {
                                                // Pixels whose alpha byte is zero are left alone
                                                // unless alpha forcing is on.
                                                if ((colourAlpha > 0) || m_ForceAlpha)
                                                {
                                                    uint fillCol = m_FillColour.Value & 0xFF000000;
                                                    uint fillRgb = m_FillColour.Value & 0x00FFFFFF;
                                                    uint filledColour = fillRgb | fillCol;

                                                    // Bounds grow only for pixels actually written,
                                                    // inclusive on both ends.
                                                    if (iMinX > x)
                                                    {
                                                        iMinX = x;
                                                    }

                                                    if (iMaxX < x)
                                                    {
                                                        iMaxX = x;
                                                    }

                                                    if (iMinY > y)
                                                    {
                                                        iMinY = y;
                                                    }

                                                    if (iMaxY < y)
                                                    {
                                                        iMaxY = y;
                                                    }

                                                    // Forcing writes the fill colour with its own alpha;
                                                    // otherwise the pixel keeps its alpha and takes only
                                                    // the fill RGB.
                                                    if (m_ForceAlpha)
                                                    {
                                                        bitmap[index] = filledColour;
                                                    }
                                                    else
                                                    {
                                                        bitmap[index] = colourAlpha | fillRgb;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Passes the inclusive bounds with one added to each maximum: changes at x 3 to 5
                // on row 2 pass 3, 2, 6, 3.
                result = new irect(iMinX, iMinY, iMaxX + 1, iMaxY + 1, false);

                m_editor.CommitBitmapEdit(result);
            }
            else
            {
                // A release with no recorded press returns the shared default result and sends no
                // end-of-use notification.
                return DefaultEditResult;
            }

            OnEndUse(this);
            return new EditResult(result);
        }

        public override EditResult KeyboardInputDown(Key _key, Scancode _scancode, KeyModifiers _modifiers, bool _repeat, object _params = null)
        {
            // Any key press rechecks the hotkey by name, turning forcing on once it is held.
            if (SolbeTec.KeyboardShortcuts.Hotkey.IsPressed("Colour Replacer Tool Replace With Alpha"))
                m_ForceAlpha = true;
            return null;
        }

        public override EditResult KeyboardInputUp(Key _key, Scancode _scancode, object _params = null)
        {
            // Forcing stays on until a key release finds the hotkey no longer held.
            if (!SolbeTec.KeyboardShortcuts.Hotkey.IsPressed("Colour Replacer Tool Replace With Alpha"))
                m_ForceAlpha = false;
            return null;
        }
    }
}
