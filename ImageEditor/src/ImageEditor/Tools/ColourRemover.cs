/*
 * Clears to full transparency every pixel, in every target layer, whose RGB lies within a
 * tolerance of the pixel under the mouse press. MouseInputDown records the press point and calls
 * OnBeginUse, and m_ButtonDown ties that press to the next release. MouseInputUp does the whole
 * edit: it takes the reference RGB from the first layer, clears matching pixels inside any
 * selection mask, and commits the bounding rectangle of the cleared pixels to the editor. The
 * settings panel slider sets the tolerance, and the keyboard handlers set two flags from the
 * modifier key state.
 */
using System;

using Core.CoreOS.Input;

using SolbeTec.Core.Utils;
using SolbeTec.Plugins.ImageEditor.Data;

using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.Plugins.ImageEditor.Tools
{
    /// <summary>
    /// Clears every pixel within tolerance of the clicked colour across all layers, leaving it
    /// fully transparent.
    /// </summary>
    [ImageTool(20, ImageToolAttribute.eCategory.DRAW, null)]
    class ColourRemover : BaseTool
    {
        /// <summary>
        /// Press position in whole pixels. It is set only after a bounds check, so it always lies
        /// inside the image when MouseInputUp reads the reference colour there.
        /// </summary>
        private ipoint m_StartPos;
        private Colour m_FillColour;
        private Bitmap32 m_FillBrush;

        /// <summary>
        /// Kept in the range 0..255 and compared against squared RGB distance. It starts at 0, so
        /// only exact RGB matches are cleared until the slider is moved.
        /// </summary>
        private int m_Tolerance;

        /// <summary>
        /// Set by a press inside the image and cleared by the next release. While it is true,
        /// further presses are ignored.
        /// </summary>
        private bool m_ButtonDown = false;
        private bool m_ForceAlpha = false;
        private bool m_Tone = false;

        protected override string HotkeyName
        {
            get { return "Select Colour Remover"; }
        }

        /// <summary>
        /// A localisation key rather than display text. The base tool tip also returns it, because
        /// LocalisedToolTip defaults to LocalisedName.
        /// </summary>
        public override string LocalisedName
        {
            get { return "ImageEditor_Tool_ColourRemover"; }
        }

        public override string IconFile
        {
            get { return "icon_IE_colour_remove.png"; }
        }

        /// <summary>
        /// Returns the message key and leaves _retLocArgs as the caller passed it.
        /// </summary>
        public override string GetInfoMessage(ref string[] _retLocArgs)
        {
            return "ImageEditor_ColourRemoveTool_Info";
        }

        public override string ToolCursor
        {
            get { return "NEW_colour_remove"; }
        }

        /// <summary>
        /// With this false, the base defaults also hide the brush cursor and refuse eraser
        /// switching, since both are derived from UsesBrush.
        /// </summary>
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
            // Reuses the fill tool's settings layout and takes the first element it creates as the
            // panel root.
            GUIBase ret = _package.WindowManager.CreateLayout(@"Tool_Settings_FillTool")[0] as GUIBase;

            Slider toleranceSlider = ret.FindGadget<Slider>("tolerance_slider", true);
            // The tolerance is stored as 0..255 and shown on the slider as 0..100.
            toleranceSlider.SliderValue = m_Tolerance * (100.0f / 255.0f);
            // Converts the slider value back to 0..255 with truncation. A value of 50 gives 127
            // (127.5 truncated), and 100 gives 255.
            toleranceSlider.OnSliderValueChanged.DoEveryTime((float _newVal) => { m_Tolerance = (int)(255 * (_newVal * 0.01)); });

            return ret;
        }

        public override bool Activate(int _mode)
        {
            return false;
        }

        public override EditResult MouseInputDown(float _px, float _py, int _buttonIndex, object _params = null)
        {
            // Button index -1 is rejected before any state is touched.
            if (-1 == _buttonIndex)
                return null;

            // A second press during a use is ignored, so the first press point is kept.
            if (m_ButtonDown)
                return null;

            // Also don't accept the button down if it's beyond the dimensions...
            var px = (int)Math.Floor(_px);
            // Flooring maps a fractional coordinate to the pixel that contains it. A value of -0.5
            // becomes -1 and is rejected, where a plain cast would give 0.
            var py = (int)Math.Floor(_py);

            // A press outside the image is ignored, so no use begins.
            if (0 > py || m_editor.TargetImage.Height <= py || 0 > px || m_editor.TargetImage.Width <= px)
            {
                return null;
            }

            m_ButtonDown = true;
            m_StartPos = new ipoint(px, py);

            // Buttons 0 and 1 take that button's draw colour and brush from the editor. Any other
            // button keeps the values from the previous press.
            if (_buttonIndex == 0 || 1 == _buttonIndex)
            {
                m_FillColour = new Colour(m_editor.GetDrawColour(_buttonIndex));
                m_FillBrush = m_editor.GetBrush(_buttonIndex).Bitmap;
            }

            // Starts the use. On most release paths it is matched by OnEndUse.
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

            // A release outside the image applies nothing and ends the use.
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

                // Cleared before the selection test, so a cancelled release still lets the next
                // press begin a new use.
                m_ButtonDown = false;

                var dirty = new irect();

                // With a selection active, a release outside it cancels the edit without calling
                // OnEndUse.
                if (null != m_editor.SelectionMask && false == m_editor.PointInSelection(px, py))
                {
                    return null;
                }

                // The target image's width is used as the row stride for every layer, so each
                // layer's Data and the mask must share these dimensions.
                int iImageWidth = m_editor.TargetImage.Width;
                int iImageHeight = m_editor.TargetImage.Height;

                int iMinX = iImageWidth;
                int iMinY = iImageHeight;
                int iMaxX = -1;
                int iMaxY = -1;

                bool firstPixel = true;
                uint firstPixelData = 0;

                byte[] maskData = null;
                if (mask != null)
                    maskData = mask.Data;

                // Every layer in TargetImages is scanned, not only the active one, and all layers
                // share one set of bounds.
                for (int layer = 0; layer < m_editor.TargetImages.Count; ++layer)
                {
                    unsafe
                    {
                        // Pinning keeps the raw pointers valid during the scan. A null maskData
                        // gives a null pointer, which turns off the mask test below.
                        fixed (uint* bitmap = m_editor.TargetImages[layer].Data)
                        {
                            fixed (byte* maskBitmap = maskData)
                            {
                                // The reference RGB comes only from the first layer at the press
                                // point, with alpha ignored.
                                if (firstPixel)
                                {
                                    // The index is row times width plus column. For example, a
                                    // press at (3, 2) in a 10-pixel-wide image reads element 23.
                                    firstPixelData = bitmap[m_StartPos.y * iImageWidth + m_StartPos.x];
                                    firstPixelData = firstPixelData & 0x00FFFFFF;
                                    firstPixel = false;
                                }

                                // The channels are read as the low byte for R, then G, then B.
                                int baseR = (int)firstPixelData & 0xFF;
                                int baseG = ((int)firstPixelData >> 8) & 0xFF;
                                int baseB = ((int)firstPixelData >> 16) & 0xFF;
                                // The comparison uses squared RGB distance. A tolerance of 0
                                // removes only exact RGB matches.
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
                                            // Only pixels whose mask value is non-zero are tested
                                            // or cleared.
                                            write = maskBitmap[index] != 0;
                                        }

                                        if (write)
                                        {
                                            uint suppliedColour = bitmap[index];
                                            uint colourRgb = suppliedColour & 0x00FFFFFF;
                                            int r = (int)(colourRgb & 0xFF) - baseR;
                                            int g = (int)((colourRgb >> 8) & 0xFF) - baseG;
                                            int b = (int)((colourRgb >> 16) & 0xFF) - baseB;

                                            // Unlike ColourReplacer, the pixel's alpha is not
                                            // checked, so already transparent pixels within
                                            // tolerance are also cleared and counted in the
                                            // bounds.
                                            if (r * r + g * g + b * b <= tolSquared)
                                            {
                                                // The bounds grow to cover each cleared pixel, so
                                                // the final rectangle spans the changes made on all
                                                // layers.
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

                                                // Writing 0 zeroes all four channels, alpha
                                                // included, which leaves the pixel fully transparent
                                                // and black.
                                                bitmap[index] = 0;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // The right and bottom edges are exclusive. If nothing matched, the rectangle is
                // inverted: (width, height, 0, 0).
                result = new irect(iMinX, iMinY, iMaxX + 1, iMaxY + 1, false);

                // The rectangle is committed even when it is inverted because nothing matched.
                m_editor.CommitBitmapEdit(result);
            }
            else
            {
                // A release with no matching press, such as after a press outside the image,
                // returns the shared default result and does not call OnEndUse.
                return DefaultEditResult;
            }

            OnEndUse(this);
            // The returned result carries the same rectangle that was committed.
            return new EditResult(result);
        }

        public override EditResult KeyboardInputDown(Key _key, Scancode _scancode, KeyModifiers _modifiers, bool _repeat, object _params = null)
        {
            // Reads the live Control and Alt state from KeyboardManager rather than from _key, so
            // any key event updates the flags.
            if (KeyboardManager.IsKeyDown(Key.LeftControl) || KeyboardManager.IsKeyDown(Key.RightControl))
                m_Tone = true;

            if (KeyboardManager.IsKeyDown(Key.LeftAlt) || KeyboardManager.IsKeyDown(Key.RightAlt))
                m_ForceAlpha = true;

            return null;
        }

        public override EditResult KeyboardInputUp(Key _key, Scancode _scancode, object _params = null)
        {
            if (KeyboardManager.IsKeyDown(Key.LeftControl) || KeyboardManager.IsKeyDown(Key.RightControl))
                m_Tone = false;

            if (KeyboardManager.IsKeyDown(Key.LeftAlt) || KeyboardManager.IsKeyDown(Key.RightAlt))
                m_ForceAlpha = false;

            return null;
        }
    }
}
