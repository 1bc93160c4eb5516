/*
 * Rotates the current brush by any angle, driven by a settings slider, an interpolation checkbox
 * and horizontal mouse drags. On activation it turns the selection into a brush and keeps that
 * bitmap as the unrotated base. Each rotation is computed afresh from the base and pushed back to
 * the editor as the brush, and m_bIgnoreBrushChange stops OnBrushUpdated from taking that push as
 * a new base. Brushes whose area exceeds 512x512 are drawn as a rotated texture quad, and the real
 * rotation runs only after a 500 ms pause. Deactivation writes the final trimmed rotation, adds it
 * as a custom brush and frees the base data.
 */
using System;
using Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.Utils;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.Plugins.CorePlugins.ImageEditor.Data;
using Core.CoreOS.Input;

namespace SolbeTec.Plugins.CorePlugins.ImageEditor.Tools
{
    [ImageTool(100, ImageToolAttribute.eCategory.TRANSFORM)]
    internal class FreeRotateTool : BaseTool
    {
        /// <summary>
        /// Static, so the interpolation choice persists across activations.
        /// </summary>
        private static bool ms_bInterpolate = true;
        /// <summary>
        /// Side length of the area threshold: a brush counts as big when width times height exceeds
        /// 512 * 512 = 262144.
        /// </summary>
        private static int kBigBrushSize = 512;

        private static bool ms_bDrawDarkBG = true;
        private static bool ms_bDrawBrushOutline = true;
        private static bool ms_bDrawBrushBounds = true;
        /// <summary>
        /// Degrees per pixel of horizontal drag: a 10 pixel drag turns the brush by 5 degrees.
        /// </summary>
        private static float ms_RotateStep = 0.5f;

        // tool state
        bool m_bActive = false;
        /// <summary>
        /// True only while GenerateRotatedBrush writes the brush back, so that write is not treated
        /// as a new base.
        /// </summary>
        bool m_bIgnoreBrushChange = false;

        // base brush state
        Bitmap32 m_baseBrushBitmap = null;
        /// <summary>
        /// Created only for big brushes; DrawPreview draws this texture as the rotated preview.
        /// </summary>
        TextureRef m_baseBrushTex = null;

        // control state
        bool m_bMouseDown = false;
        ipoint m_lastPos;
        float m_rotation;
        /// <summary>
        /// Pixels dragged while Shift is held; reaching plus or minus 45 adds one extra 45 degree
        /// step.
        /// </summary>
        int m_rotStep;

        // preview
        bool m_bBigBrush = false;
        bool m_bShowPreview = false;
        /// <summary>
        /// Milliseconds left before a big brush's deferred rotation; counted down in OnGuiRender.
        /// </summary>
        int m_updateTimer = 0;
        const int kPreviewUpdateDelay = 500; //ms

        // UI
        Slider m_rotSlider = null;
        CheckBox m_interpCheck = null;

        public override ToolKeybinding[] DefaultKeyBindings { get { return MakeKeyBinding("U"); } }
        public override string LocalisedName { get { return "ImageEditor_Tool_Rotate"; } }
        public override string LocalisedToolTip { get { return "ImageEditor_Tool_Rotate"; } }
        public override string IconFile { get { return "icon_IE_rotate.png"; } }

        public override string GetInfoMessage(ref string[] _retLocArgs)
        {
            return "ImageEditor_FreeRotateTool_Info";
        }

        public override string ToolCursor { get { return "rotate_cursor"; } }
        public override bool ReadOnlyTool { get { return true; } }
        public override bool UsesBrush { get { return false; } }
        public override bool ShowBrushCursor { get { return false; } }

        public override bool OneShotActivate() { return false; }

        /// <summary>
        /// A base is only taken when none is held. Deactivate clears it, so each later activation
        /// rebuilds the brush from the current selection. SetRotation(0) does nothing if the stored
        /// angle is already 0.
        /// </summary>
        public override bool Activate(int _splitMode)
        {
            m_bActive = true;

            // copy brush into base brush data
            if (m_baseBrushBitmap == null)
            {
                m_editor.MakeBrushFromSelection();

                CopyBaseBrush(false);
            }

            // reset rotation slider
            SetRotation(0);

            return false;
        }

        /// <summary>
        /// Makes the editor's current brush the new base, optionally trimmed, drops any old preview
        /// texture and reclassifies the size. For example, 600x500 = 300000 is big, while 512x512
        /// is not.
        /// </summary>
        private void CopyBaseBrush(bool _bTrim)
        {
            m_baseBrushBitmap = m_editor.GetBrush().Bitmap;

            if (_bTrim)
            {
                m_baseBrushBitmap = m_baseBrushBitmap.TrimBitmap();
            }

            if (m_baseBrushTex != null)
            {
                m_baseBrushTex.Dispose();
                m_baseBrushTex = null;
            }

            m_bBigBrush = (m_baseBrushBitmap.Width * m_baseBrushBitmap.Height) > (kBigBrushSize * kBigBrushSize);
            m_bShowPreview = false;

            if (m_bBigBrush)
            {
                // Big brushes get a texture of the base so the preview can rotate it on the GPU
                // instead of rebuilding the bitmap.
                ImageRef imageRef = new ImageRef(m_baseBrushBitmap.Width, m_baseBrushBitmap.Height, m_baseBrushBitmap.Data, false);
                m_baseBrushTex = TextureManager.Create(imageRef);
            }
        }

        public override EditResult Deactivate(bool _writeChanges)
        {
            if(m_bActive)
            {
                m_bActive = false;

                // Trimming happens only here, so the brush kept at the end has no empty border,
                // while live previews keep the full rotated bounds.
                GenerateRotatedBrush(true);

                m_editor.AddCustomBrush();

                m_baseBrushBitmap = null;

                if (m_baseBrushTex != null)
                {
                    m_baseBrushTex.Dispose();
                    m_baseBrushTex = null;
                }
            }

            return null;
        }
        
        /// <summary>
        /// Wraps the angle by one turn: -0.5 becomes 359.5 and 360.5 becomes 0.5, while exactly 360
        /// is kept. Feeding in the current value, as the slider handler may, does nothing because
        /// of the equality check.
        /// </summary>
        private void SetRotation(float _rotation)
        {
            if (_rotation != m_rotation)
            {
                m_rotation = _rotation;
                if (m_rotation < 0.0f)
                {
                    m_rotation += 360.0f;
                } else if (m_rotation > 360.0f)
                {
                    m_rotation -= 360.0f;
                }

                if (m_bBigBrush)
                {
                    // don't generate the rotated brush, just activate the preview

                    m_updateTimer = kPreviewUpdateDelay; // only generate after a delay
                    m_bShowPreview = true;
                }
                else
                {
                    GenerateRotatedBrush();
                }

                // Writes to m_rotSlider, so GetSettingsGadget must have run before any change of
                // angle.
                m_rotSlider.SliderValue = m_rotation;
            }
        }

        /// <summary>
        /// Unlike angle changes, toggling interpolation regenerates at once, even for big brushes.
        /// </summary>
        private void SetInterpolated(bool _bInterpolate)
        {
            if(ms_bInterpolate != _bInterpolate)
            {
                ms_bInterpolate = _bInterpolate;

                GenerateRotatedBrush();
            }
        }

        private void GenerateRotatedBrush(bool _bTrim = false)
        {
            m_bIgnoreBrushChange = true;

            Bitmap32 brushBitmap = Bitmap32.FreeRotate(m_baseBrushBitmap, m_rotation, ms_bInterpolate);

            if (_bTrim)
            {
                brushBitmap = brushBitmap.TrimBitmap();
            }

            m_editor.SetBrush(new BitmapBrush(brushBitmap), resetTool: false);

            // The editor's brush now holds the real result, so the textured preview is no longer
            // needed.
            m_bShowPreview = false;

            m_bIgnoreBrushChange = false;
        }

        /// <summary>
        /// While active, a brush change made elsewhere becomes the new base, trimmed, with the
        /// angle reset. Changes made by this tool are filtered out by the flag.
        /// </summary>
        public override void OnBrushUpdated()
        {
            if(!m_bIgnoreBrushChange)
            {
                if(m_bActive)
                {
                    CopyBaseBrush(true);

                    // reset rotation slider
                    SetRotation(0);
                }
            }
        }

        /// <summary>
        /// Builds the settings panel and wires the slider and checkbox to SetRotation and
        /// SetInterpolated.
        /// </summary>
        public override GUIBase GetSettingsGadget(ModulePackage _modulePackage)
        {
            GUIBase mainPanel = _modulePackage.WindowManager.CreateLayout("Tool_Settings_FreeRotateTool")[0] as GUIBase;

            m_rotSlider = mainPanel.FindGadget<Slider>("rotation_slider");
            m_rotSlider.SliderValue = 0.0f;

            m_interpCheck = mainPanel.FindGadget<CheckBox>("interpolate_checkbox");
            m_interpCheck.Checked = ms_bInterpolate;
            m_interpCheck.OnUpdated += (bool _checked) => SetInterpolated(_checked);

            m_rotSlider.OnSliderValueChanged += (float _newVal) => SetRotation(_newVal);

            return mainPanel;
        }

        public override EditResult MouseInputDown(float _px, float _py, int _buttonIndex, object _params = null)
        {
            if (_buttonIndex == 0)
            {
                m_bMouseDown = true;
                // Stores screen mouse coordinates rather than image coordinates, because OnRender
                // measures drag deltas in the same WindowManager space.
                m_lastPos = new ipoint(WindowManager.MouseX, WindowManager.MouseY);
            }
            return null;
        }

        public override EditResult MouseInputUp(float _px, float _py, int _buttonIndex, object _params = null)
        {
            if (_buttonIndex == 0)
            {
                m_bMouseDown = false;
            }
            return null;
        }

        /// <summary>
        /// Escape or either Enter key leaves the tool by selecting the editor's default tool.
        /// </summary>
        public override SolbeTec.Plugins.CorePlugins.ImageEditor.EditResult KeyboardInputUp(Key _key, uint _scanCode, object _params = null)
        {
            // Check for enter or escape
            if (_key == Key.Escape || _key == Key.Enter || _key == Key.KeypadEnter)
                m_editor.SelectDefaultTool();
            return null;
        }

        public override void OnGuiRender(TimeSpan _deltatime, rect _contentArea, float _scale)
        {
            // Counts down by the frame time. When the countdown crosses zero, the deferred
            // rotation is generated and the preview ends.
            if(m_updateTimer > 0)
            {
                m_updateTimer -= _deltatime.Milliseconds;
                if(m_updateTimer <= 0)
                {
                    GenerateRotatedBrush();
                }
            }
        }

        /// <summary>
        /// Everything is centred on the view area: an optional dark backing over the result bounds,
        /// then the brush image, a green bounds box and a red outline of the rotated base.
        /// </summary>
        public override void OnViewRender(TimeSpan _deltatime, rect _contentArea, float _viewScale)
        {
            point centre = new point((_contentArea.left + _contentArea.right) * 0.5f, (_contentArea.top + _contentArea.bottom) * 0.5f);

            // calculate brush corner positions
            point p0, p1, p2, p3;
            float scale = _viewScale;
            GetRotatedBrushPoints(centre, m_rotation, out p0, out p1, out p2, out p3, scale);

            // draw preview
            TextureRef brushTex = m_editor.GetBrushTexture();
            rect boundsRect;
            // Without a pending preview, the editor's brush texture is drawn with no further
            // rotation at its own size times the view scale.
            if (!m_bShowPreview)
            {
                // If brush is small draw quad to re-onscreen
                // brush will be unrotated at this point
                float quadW = brushTex.width * _viewScale;
                float quadH = brushTex.height * _viewScale;
                boundsRect = new rect(centre.x - quadW * 0.5f, centre.y - quadH * 0.5f, quadW, quadH);
            }
            else
            {
                int rawW = m_baseBrushBitmap.Width;
                int rawH = m_baseBrushBitmap.Height;

                // Converts degrees to radians, then takes the axis-aligned bounds of the rotated
                // rectangle as |cos|w + |sin|h by |sin|w + |cos|h. A 100x50 brush at 90 degrees
                // gives 50x100, and at 45 degrees ceil(70.71 + 35.36) = 107 both ways. The 0.001
                // stops float noise just above an integer from rounding up one pixel.
                double rads = m_rotation * 0.017453292519943295;
                double sin = Math.Sin(rads);
                double cos = Math.Cos(rads);
                float rotW = (float)Math.Ceiling(Math.Abs(cos * rawW) + Math.Abs(sin * rawH) - 0.001);
                float rotH = (float)Math.Ceiling(Math.Abs(sin * rawW) + Math.Abs(cos * rawH) - 0.001);
                rotW *= _viewScale;
                rotH *= _viewScale;
                boundsRect = new rect(centre.x - rotW * 0.5f, centre.y - rotH * 0.5f, rotW, rotH);
            }

            // draw bounds quad for the final rotated brush
            if(ms_bDrawDarkBG)
            {
                Colour darkRect = new Colour(0x80000000);
                Scene.DrawQuad(boundsRect.x, boundsRect.y, boundsRect.w, boundsRect.h, darkRect);
            }

            if (!m_bShowPreview)
            {
                // show base texture, no rotation
                rect srcRect = new rect(0, 0, brushTex.width, brushTex.height);

                Scene.DrawTexturedQuadRegion(brushTex, boundsRect, srcRect, null);
            }
            else
            {
                // rotate the brush small bitmap in preview
                DrawPreview(centre, m_rotation, _viewScale);
            }

            // draw bounds quad for the final rotated brush
            if (ms_bDrawBrushBounds)
            {
                Scene.DrawBox(boundsRect.x, boundsRect.y, boundsRect.w, boundsRect.h, Colour.Green);
            }

            // show Brush Outline
            if (ms_bDrawBrushOutline)
            {
                DrawBrushOutline(centre, _viewScale);
            }
        }

        public override void OnRender(rect _contentArea)
        {
            // Rotation by drag is polled each frame from the window mouse position rather than
            // from move events.
            if (m_bMouseDown)
            {
                int nextX = WindowManager.MouseX;
                int nextY = WindowManager.MouseY;

                int deltaX = nextX - m_lastPos.x;
                int deltaY = nextY - m_lastPos.y;

                m_lastPos.x = nextX;
                m_lastPos.y = nextY;

                if (deltaX != 0)
                {
                    // Holding either Shift key snaps to multiples of 45. At 30 degrees a right
                    // drag gives ceil(0.67) * 45 = 45, and a left drag gives floor * 45 = 0. Once
                    // on a multiple, the angle stays until 45 pixels have accumulated in
                    // m_rotStep, which then adds one more step and resets.
                    bool bHoldingRot90 = KeyboardManager.IsKeyDown(Key.LeftShift);
                    bHoldingRot90 |= KeyboardManager.IsKeyDown(Key.RightShift);
                    if (bHoldingRot90)
                    {
                        m_rotStep += deltaX;
                        float rotFloat = m_rotation / 45.0f;
                        int x;
                        if (deltaX < 0)
                        {
                            x = ((int)(Math.Floor(rotFloat))) * 45;
                        }
                        else
                        {
                            x = ((int)(Math.Ceiling(rotFloat))) * 45;
                        }

                        if (m_rotStep >= 45)
                        {
                            x += 45;
                            m_rotStep = 0;
                        }
                        else if (m_rotStep <= -45)
                        {
                            x -= 45;
                            m_rotStep = 0;
                        }
                        SetRotation(x);
                    }
                    else
                    {
                        // Without Shift, the step counter is cleared and the angle moves 0.5
                        // degrees per pixel.
                        m_rotStep = 0;
                        SetRotation(m_rotation + (deltaX * ms_RotateStep));        
                    }
                }
            }
        }

        /// <summary>
        /// Uses the base bitmap size, scaled, with u along the rotated width and v along the
        /// rotated height. For 200x100 at 0 degrees around (0,0), the corners are (-100,-50),
        /// (100,-50), (100,50) and (-100,50).
        /// </summary>
        private void GetRotatedBrushPoints(point _centre, float _rotDegrees, out point p0, out point p1, out point p2, out point p3, float _scale = 1.0f)
        {
            // calculate x and y unit vectors
            double rads = _rotDegrees * 0.017453292519943295;
            float cos = (float)Math.Cos(rads);
            float sin = (float)Math.Sin(rads);

            float rawW = m_baseBrushBitmap.Width * _scale;
            float rawH = m_baseBrushBitmap.Height * _scale;
            point uVec = new point(cos * rawW, sin * rawW);
            point vVec = new point(-sin * rawH, cos * rawH);

            // calculate corner points
            point centre = new point(_centre.x, _centre.y);

            p0 = centre - (uVec * 0.5) - (vVec * 0.5);
            p1 = p0 + uVec;
            p2 = p1 + vVec;
            p3 = p0 + vVec;
        }

        /// <summary>
        /// Two triangles, p0-p1-p2 and p2-p3-p0, map the full base texture onto the rotated
        /// corners. m_baseBrushTex exists only for big brushes, which are the only case that sets
        /// m_bShowPreview.
        /// </summary>
        private void DrawPreview(point _centre, float _rotDegrees, float _scale = 1.0f)
        {
            point p0, p1, p2, p3;
            GetRotatedBrushPoints(_centre, _rotDegrees, out p0, out p1, out p2, out p3, _scale);

            // draw base texture to rotated points
            SolbeTec.Core.Utils.Colour tintColour = SolbeTec.Core.Utils.Colour.White;

            float t0 = 0.0f, t1 = 1.0f, v0 = 0.0f, v1 = 1.0f;

            PrimitiveBuilder builder = new PrimitiveBuilder(ePrimType.TriList, m_baseBrushTex, VertexFormat.Standard2D, 6, "EditImage:DrawBrush");
            builder.Position(p0.x, p0.y);
            builder.Colour(tintColour);
            builder.TextureCoordinate(t0, v0);

            builder.Position(p1.x, p1.y);
            builder.Colour(tintColour);
            builder.TextureCoordinate(t1, v0);

            builder.Position(p2.x, p2.y);
            builder.Colour(tintColour);
            builder.TextureCoordinate(t1, v1);

            builder.Position(p2.x, p2.y);
            builder.Colour(tintColour);
            builder.TextureCoordinate(t1, v1);

            builder.Position(p3.x, p3.y);
            builder.Colour(tintColour);
            builder.TextureCoordinate(t0, v1);

            builder.Position(p0.x, p0.y);
            builder.Colour(tintColour);
            builder.TextureCoordinate(t0, v0);

            builder.End();
        }

        private void DrawBrushOutline(point _centre, float _scale)
        {
            /* rotated brush outline
             * 
             * unit vectors:
             * 
             * u = (cos(ang), sin(ang))
             * w = (-sin(ang), cos(ang)) = (sin(a + pi/2), cos(a + pi/2))
             * 
             * if brush w = 200, h = 100
             * 
             *   200 * u + 100 * w
             * 
             * corner points:
             * 
             * p0 = (_x, _y) - 100 u - 50 w
             * p1 = p0 + 200 u
             * p2 = p1 + 100 w
             * p3 = p0 + 100 w
             */

            point p0, p1, p2, p3;
            GetRotatedBrushPoints(_centre, m_rotation, out p0, out p1, out p2, out p3, _scale);

            // draw previewed brush
            SolbeTec.Core.Utils.Colour outlineCol = new SolbeTec.Core.Utils.Colour(1.0f, 0.0f, 0.0f, 0.5f);
            // Eight vertices form four separate line segments, one per edge, closing back at p0.
            PrimitiveBuilder builder = new PrimitiveBuilder(ePrimType.LineList, null, VertexFormat.Standard2D_NoTexture, 8, "RotateTool::DrawBrushBounds");
            builder.Position(p0.x, p0.y);
            builder.Colour(outlineCol);

            builder.Position(p1.x, p1.y);
            builder.Colour(outlineCol);

            builder.Position(p1.x, p1.y);
            builder.Colour(outlineCol);

            builder.Position(p2.x, p2.y);
            builder.Colour(outlineCol);

            builder.Position(p2.x, p2.y);
            builder.Colour(outlineCol);

            builder.Position(p3.x, p3.y);
            builder.Colour(outlineCol);

            builder.Position(p3.x, p3.y);
            builder.Colour(outlineCol);

            builder.Position(p0.x, p0.y);
            builder.Colour(outlineCol);

            builder.End();
        }
    }
}
