/*
 * A read-only selection tool that selects pixels whose colour is close to the pixel under a click,
 * and merges that mask into the editor's selection by replacing, adding or subtracting.
 * MouseInputDown stores the click point and selection mode, then either picks up the selection for
 * dragging (pan mode) or requests the selection mask and runs CalculateSelection with history
 * recorded. MouseInputMove decides pan mode only while no button is held: hovering over a selected
 * pixel in Replace mode turns a drag into a move. The settings panel writes tolerance, colour-only
 * and contiguous values and calls UpdateSelection, which recomputes from the stored click point
 * and saved initial mask without recording history.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins.CorePlugins.ImageEditor.Data;

namespace SolbeTec.Plugins.CorePlugins.ImageEditor.Tools
{
    [ImageTool(85, ImageToolAttribute.eCategory.SELECTION)]
    class MagicWandTool : BaseTool
    {
        /// <summary>
        /// Held in 0..255 units and compared against squared channel differences; the slider shows
        /// it as a 0..100 value.
        /// </summary>
        private int m_tolerance;
        /// <summary>
        /// When true, alpha differences are ignored by the whole-image scan; it is also passed to
        /// the fill's tolerance settings.
        /// </summary>
        private bool m_bColourOnly;
        /// <summary>
        /// Starts true; Shift inverts it in CalculateSelection to choose between a fill from the
        /// click point and a whole-image colour scan.
        /// </summary>
        private bool m_Contiguous = true;
        /// <summary>
        /// The last accepted click point; null blocks UpdateSelection, so settings changes then
        /// have nothing to recompute.
        /// </summary>
        private ipoint m_targetPt;
        private eImageSelectionMode m_selectionMode;
        /// <summary>
        /// Snapshot of the selection before an Add or Subtract click, so recomputing after a
        /// settings change starts from it instead of stacking results.
        /// </summary>
        private Bitmap8 m_initialMask;
        /// <summary>
        /// Decided in MouseInputMove only while no button is down, so it stays fixed for the whole
        /// of a drag.
        /// </summary>
        private bool m_bPanMode;
        private bool m_bInputDown;
        
        public override ToolKeybinding[] DefaultKeyBindings
        {
            get {   return MakeKeyBinding("W");   }
        }

        public override string LocalisedName
        {
            get { return "ImageEditor_Tool_MagicWand";  }
        }

        public override string IconFile
        {
            get { return "icon_IE_wand.png";  }
        }

        public override string GetInfoMessage(ref string[] _retLocArgs)
        {
            _retLocArgs = new string[] {
                Utils.KeyboardShortcutManager.GetShortcut("SelectToolAddToSelection"),
                Utils.KeyboardShortcutManager.GetShortcut("SelectToolSubtractFromSelection"),
            };
            return "ImageEditor_MagicWand_Info";
        }

        public override string ToolCursor
        {
            get { return "NEW_wand"; }
        }
        
        public override bool UsesBrush
        {
            get {   return false;   }
        }
        
        public override bool ReadOnlyTool
        {
            get {   return true;    }
        }
        
        public override EditResult Deactivate(bool _writeChanges)
        {
            // Clearing the point and the snapshot stops settings changes made after deactivation
            // from rewriting the selection.
            m_targetPt = null;
            m_initialMask = null;
            return null;
        }

        public override EditResult MouseInputDown(float _px, float _py, int _buttonIndex, object _params=null)
        {
            if (_buttonIndex == -1)
                return null;
            
            // Floor maps a fractional position to the pixel containing it, also for negatives:
            // -0.5 becomes -1, which the bounds check then rejects.
            int px = (int)Math.Floor(_px);
            int py = (int)Math.Floor(_py);

            m_selectionMode = ToolUtils.GetSelectionMode();
            m_targetPt = new ipoint(px, py);
            bool targetHidden = m_editor.TargetLayerHidden;
            // A hidden layer or a click outside the image clears the point, so no selection is
            // computed now or by later settings changes.
            if (targetHidden || !m_editor.TargetImage.PointInBounds(m_targetPt))
            {
                if (targetHidden)
                    m_editor.ShowInfoAlert("ImageEditor_Warning_LayerHidden");
                m_targetPt = null;
                return null;
            }
            
            m_bInputDown = true;
            
            if (m_bPanMode)
            {
                // We're moving the pixels on the mask
                m_editor.PickupSelection(_px, _py);
            }
            else
            {
                // Compute the new mask to apply
                bool bAddOp = m_selectionMode == eImageSelectionMode.Replace;
                Bitmap8 targetMask = m_editor.RequestSelectionMask(bAddOp);
                // Only Add and Subtract keep a clone of the mask as it was before this click;
                // UpdateSelection copies it back before recomputing.
                if (!bAddOp)
                    m_initialMask = targetMask.Clone();
                else
                    m_initialMask = null;
                    
                CalculateSelection(targetMask, true);
            }
            
            return null;
        }
        
        public override EditResult MouseInputMove(float _px, float _py, object _params=null)
        {
            if (m_bInputDown)
            {
                if (m_bPanMode)
                    m_editor.MoveSelection(_px, _py);
            }
            else
            {
                // Pan mode needs Replace mode and a cursor over a pixel that is inside the current
                // selection.
                m_bPanMode = ToolUtils.GetSelectionMode() == eImageSelectionMode.Replace &&
                    m_editor.PointInSelection((int)Math.Floor(_px), (int)Math.Floor(_py));
            }
            m_editor.RequestCursor(m_bPanMode ? "cursor_pan" : ToolCursor);
            return null;
        }

        public override EditResult MouseInputUp(float _px, float _py, int _buttonIndex, object _params=null)
        {
            if (_buttonIndex == -1)
                return null;
            m_bInputDown = false;
            return null;
        }
        
        public override GUIBase GetSettingsGadget(ModulePackage _modulePackage)
        {
            return CreateSettingsPanel(_modulePackage);
        }

        private GUIBase CreateSettingsPanel(ModulePackage _package)
        {
            GUIBase window = _package.WindowManager.CreateLayout("Tool_Settings_MagicWand")[0] as GUIBase;
            Slider toleranceSlider = window.FindGadget<Slider>("tolerance_slider", true);
            CheckBox colourOnlyCheck = window.FindGadget<CheckBox>("colour_only_check", true);
            CheckBox contiguousmodeCheck = window.FindGadget<CheckBox>("contiguous_check", true);

            // Converts 0..255 to the slider's percentage, e.g. 255 gives 100 and 51 gives 20.
            toleranceSlider.SliderValue = m_tolerance * (100.0f / 255.0f);
            colourOnlyCheck.Checked = m_bColourOnly;

            toleranceSlider.OnSliderValueChanged += (float _newVal) => {
                // Converts back with truncation, e.g. a slider value of 50 gives (int)127.5 = 127.
                m_tolerance = (int)(255.0 * (_newVal * 0.01));
                UpdateSelection();
            };
            colourOnlyCheck.OnValueChanged += (string _bChecked) =>
            {
                m_bColourOnly = colourOnlyCheck.Checked;
                UpdateSelection();
            };
            contiguousmodeCheck.OnValueChanged += (string _bChecked) =>
            {
                m_Contiguous = contiguousmodeCheck.Checked;
                UpdateSelection();
            };

            // The contiguous box is set after its handler is attached, unlike the colour-only box
            // above.
            contiguousmodeCheck.SetChecked(m_Contiguous);
            return window;
        }

        private bool CheckBrushFillKeys()
        {
            // Either Shift key counts as held.
            bool shiftKey = false;
            if (GUI.KeyboardManager.IsKeyDown(global::Core.CoreOS.Input.Key.LeftShift) ||
                GUI.KeyboardManager.IsKeyDown(global::Core.CoreOS.Input.Key.RightShift))
            {
                shiftKey = true;
            }

            return shiftKey;
        }

        private unsafe void CalculateSelection(Bitmap8 _targetMask, bool _bRecordHistory)
        {
            Bitmap32 targetImage = m_editor.TargetImage;
            if (targetImage == null)
                return;

            bool shiftKey = CheckBrushFillKeys();

            // The flag ends as m_Contiguous with Shift inverting it: contiguous with no Shift, or
            // non-contiguous with Shift, gives true and uses GetFillMask; the other two cases use
            // the whole-image scan below.
            if(shiftKey)
            { 
                if(m_Contiguous)
                { shiftKey = false; }

                else
                { shiftKey = true; }
            }

            else
            { shiftKey = m_Contiguous; }

            // The full-image rect bounds the fill and is also the region passed to
            // UpdateSelectionMask.
            irect srcRect = new irect(0, 0, targetImage.Width, targetImage.Height, false);
            Bitmap32.ToleranceSettings toleranceSettings =
                new Bitmap32.ToleranceSettings(m_tolerance, m_bColourOnly);

            Bitmap8 maskResult;
            if (!shiftKey)
            {

                // Pixels that don't match are never written here, so they keep the new mask's
                // starting value.
                maskResult = new Bitmap8(targetImage.Width, targetImage.Height);

                // RGB distance is compared squared, e.g. tolerance 10 against differences (6, 8,
                // 0) gives 36 + 64 + 0 = 100 <= 100, a match.
                int tolsqr = m_tolerance * m_tolerance;
                int minx = 1000000000;
                int miny = 1000000000;
                int maxx = -1000000000;
                int maxy = -1000000000;

                // Both buffers are pinned for pointer access and indexed row-major as x + y *
                // Width, so one index serves the image and the mask.
                fixed (uint* srcPix = m_editor.TargetImage.Data)
                {
                    fixed (byte* res = maskResult.Data)
                    {
                        // The click point passed the bounds check in MouseInputDown, so this seed
                        // read stays inside the image.
                        uint srcpix = srcPix[m_targetPt.x + (m_targetPt.y*targetImage.Width)];

                        // Byte order follows these shifts: the lowest byte is compared as red and
                        // the top byte as alpha.
                        int col1R = (int)(srcpix & 0xff);
                        int col1G = (int)((srcpix >>  8) & 0xff);
                        int col1B = (int)((srcpix >> 16) & 0xff);
                        int col1A = (int)((srcpix >> 24) & 0xff);

                      

                        for (int y = 0; y < targetImage.Height; y++)
                        {
                            int rowmul = y * (targetImage.Width);

                            for (int x = 0; x < targetImage.Width; x++)
                            {
                                int index = rowmul + x;
                                uint col = srcPix[index];

                                int colA = (int)((col >> 24) & 0xFF);
                                int col2 = (int)(col & 0xffffff);

                                int colRdiff = (int)((col2 >> 0) & 0xFF) - col1R;
                                int colGdiff = (int)((col2 >> 8) & 0xFF) - col1G;
                                int colBdiff = (int)((col2 >> 16) & 0xFF) - col1B;
                                int colTotal = (colRdiff * colRdiff) + (colGdiff * colGdiff) + (colBdiff * colBdiff);

                                // Alpha is tested on its own against the same squared tolerance,
                                // not added to the RGB sum.
                                int colAdiff = ((colA - col1A) * (colA - col1A));

                                if (m_bColourOnly)
                                    colAdiff = 0;

                                // A pixel is selected (255) only when both the RGB distance and
                                // the alpha distance are within tolerance.
                                if (colTotal <= tolsqr && colAdiff <= tolsqr)
                                {
                                    if (minx > x) minx = x;
                                    if (maxx < x) maxx = x;
                                    if (miny > y) miny = y;
                                    if (maxy < y) maxy = y;
                                    res[index] = 255;
                                }
                            }//x
                        }//y
                    }//res
                }//srcPix
            }

           else 
            {   maskResult = targetImage.GetFillMask(srcRect, m_targetPt, toleranceSettings); }
            
            // A mode other than these three leaves the target mask unchanged, but the update below
            // still runs.
            switch (m_selectionMode)
            {
                case eImageSelectionMode.Replace:
                    _targetMask.CopyRegion(maskResult, null);
                    break;

                case eImageSelectionMode.Add:
                    _targetMask.AddMask(maskResult);
                    break;

                case eImageSelectionMode.Subtract:
                    _targetMask.SubtractMask(maskResult);
                    break;
            }
            
            // History is recorded for a click and not for recomputes from settings changes.
            m_editor.UpdateSelectionMask(srcRect, _bRecordHistory);
        }

        private void UpdateSelection()
        {
            // With no click point or no selection mask region, settings changes leave the
            // selection as it is.
            if (m_targetPt != null && m_editor.SelectionMaskRegion != null)
            {
                Bitmap8 targetMask = m_editor.RequestSelectionMask(true);
                // Restoring the snapshot makes a settings change in Add or Subtract mode replace
                // the previous result instead of applying on top of it.
                if (m_initialMask != null && m_selectionMode != eImageSelectionMode.Replace)
                    targetMask.CopyRegion(m_initialMask, null);

                CalculateSelection(targetMask, false);
            }
        }
    }
}
