/*
 * Draws a 2D transform gizmo with translate, scale, rotate or origin handles at a stored position.
 * It also hit-tests the mouse against those handles and constrains drag deltas to the grabbed
 * axes. SetStyle fills an X slot and an optional Y slot with TransformGizmoTool styles, and
 * Render, GetMouseOverAxes and TransformPointByAxisLock all work from those two slots. A handle is
 * turned about the gizmo position by its own CSS angle, or by the directions LocalSpaceFunc
 * returns when local behaviour applies. Hit-testing runs in the unscaled space given to
 * SetPosition, drawing multiplies by the scale factor, and vertex builders are cached until
 * Dispose.
 */
using System;
using System.Collections.Generic;

using SolbeTec.Core.Utils;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;

using VertexCXYUVPrimBuilder = SolbeTec.Graphics.PrimitiveBuilder<SolbeTec.Graphics.VertexFormatXYCUV>;

namespace SolbeTec.GUI.Gadgets.Sequences.Canvas
{
    // A class to define how transformation tools are displayed.
    public class LocalSpaceTransform
    {
        /// <summary>
        /// Axis directions are in degrees; TransformTranslation treats an X direction of 0 and a Y
        /// direction of 270 as unrotated and takes a shortcut for them.
        /// </summary>
        public const float DEFAULT_Y_AXIS = 270.0f;
        public const float DEFAULT_X_AXIS = 0.0f;
        /// <summary>
        /// Read as degrees; Render and GetMouseOverAxes negate them to turn the handles about the
        /// gizmo position.
        /// </summary>
        public float XAxisDirection, YAxisDirection;
        /// <summary>
        /// Only the signs are read, by the global branch of TransformScaling; zero counts as
        /// positive.
        /// </summary>
        public float ScaleX, ScaleY;
    }

    /// <summary>
    /// The gizmo is itself a GUIStyle, and its StyleName is the prefix for the names of its six
    /// tool styles.
    /// </summary>
    public class TransformGizmo2D : GUIStyle, IDisposable
    {
        #region --> Data Types

        /// <summary>
        /// Incremented once per construction, giving each gizmo its own m_uid.
        /// </summary>
        private static int m_nextUid;

        public delegate void OnGizmoModeChanged(eTransformGizmo _mode);

        #endregion --> Data Types

        #region --> Member Variables

        private int m_uid;

        private float x, y;
        /// <summary>
        /// Static, so the mode is shared by every gizmo; a new instance picks up the most recently
        /// set mode in its constructor.
        /// </summary>
        private static eTransformGizmo m_currentMode;

        /// <summary>
        /// The active handles for the current mode; the Y slot is null in rotate and origin modes.
        /// </summary>
        private TransformGizmoTool m_currentToolX;
        private TransformGizmoTool m_currentToolY;

        public readonly TransformGizmoTool XTranslateStyle;
        public readonly TransformGizmoTool YTranslateStyle;
        public readonly TransformGizmoTool XScaleTool;
        public readonly TransformGizmoTool YScaleTool;
        public readonly TransformGizmoTool RotateStyle;
        public readonly TransformGizmoTool OriginTool;

        /// <summary>
        /// Keyed by the string built in RenderTool, so each combination of mode, tool axis and
        /// hovered axes keeps its own reusable builder.
        /// </summary>
        private IDictionary<string, PrimitiveBuilder<VertexFormatXYCUV>> m_builder = new Dictionary<string, PrimitiveBuilder<VertexFormatXYCUV>>(4);

        #endregion --> Member Variables

        #region --> EventHandlers

        public WeakEventStruct<OnGizmoModeChanged> OnGizmoChanged = new WeakEventStruct<OnGizmoModeChanged>();

        #endregion --> EventHandlers

        #region --> Accessors

        /// <summary>
        /// Setting through the property raises OnGizmoChanged, whereas SetCurrentMode with its
        /// default argument changes the mode silently.
        /// </summary>
        public eTransformGizmo CurrentMode
        {
            get { return m_currentMode; }
            set { SetCurrentMode(value, true); }
        }

        /// <summary>
        /// The mode is stored and SetStyle swaps the tool slots before the event fires, so
        /// listeners already see the new tools in place.
        /// </summary>
        public void SetCurrentMode(eTransformGizmo _mode, bool _throwEvent = false)
        {
            m_currentMode = _mode;
            SetStyle(_mode);

            if (_throwEvent)
            {
                OnGizmoChanged.Throw(m_currentMode);
            }
        }

        /// <summary>
        /// Combines the axis flags of whichever slots are filled; with both slots empty the result
        /// is None.
        /// </summary>
        public eTransformGizmoAxis SupportedAxes { get { return (m_currentToolX == null ? eTransformGizmoAxis.None : m_currentToolX.Axis) | (m_currentToolY == null ? eTransformGizmoAxis.None : m_currentToolY.Axis); } }

        public eViewportSpace CurrentSpace { get; set; }

        public bool Frozen { get; set; }

        public Func<LocalSpaceTransform> LocalSpaceFunc { get; set; }

        #endregion --> Accessors

        #region --> Constructor

        /// <summary>
        /// Each tool is a separate style named from the prefix, e.g. "gizmo" gives
        /// "gizmo_translate_x_axis". The tools are built before SetStyle so that the shared current
        /// mode can select them.
        /// </summary>
        public TransformGizmo2D(string _stylename)
        {
            StyleName = _stylename;

            XTranslateStyle = new TransformGizmoTool(_stylename + "_translate_x_axis");
            YTranslateStyle = new TransformGizmoTool(_stylename + "_translate_y_axis");
            XScaleTool = new TransformGizmoTool(_stylename + "_scale_x_axis");
            YScaleTool = new TransformGizmoTool(_stylename + "_scale_y_axis");
            RotateStyle = new TransformGizmoTool(_stylename + "_rotate");
            OriginTool = new TransformGizmoTool(_stylename + "_origin");

            SetStyle(m_currentMode);
            CurrentSpace = eViewportSpace.Global;

            m_uid = m_nextUid++;
        }

        #endregion --> Constructor

        #region --> Public API

        /// <summary>
        /// Position is in unscaled units; rendering multiplies it by the scale, while hit-testing
        /// uses it unchanged.
        /// </summary>
        public void SetPosition(float _x, float _y)
        {
            x = _x;
            y = _y;
        }
        
        private ipoint GetPosition(float _scale)
        {
            return new ipoint(x * _scale, y * _scale);
        }

        /// <summary>
        /// Gives the handle's hit rectangle in unscaled units by dividing its DPI-converted pixel
        /// origin and size by the scale; a null Origin leaves the top-left at the position.
        /// Example: Origin.x 16, Width 32, DPI factor 1.5 and scale 2 give a left edge of x − 12
        /// and a width of (int)(24 + 0.5) = 24.
        /// </summary>
        private irect GetArea(TransformGizmoTool _tool, float _scale, float dpiPixelToScreenConversion)
        {
            ipoint origin = new ipoint(x - (int)((((float?)_tool.Origin?.x) * dpiPixelToScreenConversion / _scale) ?? 0.5f), y - (int)((((float?)_tool.Origin?.y) * dpiPixelToScreenConversion / _scale) ?? 0.5f));
            ipoint size = GetSize(_tool);
            return new irect(origin.x, origin.y, (int)(size.x * dpiPixelToScreenConversion / _scale + 0.5f), (int)(size.y * dpiPixelToScreenConversion / _scale + 0.5f), true);
        }

        private static ipoint GetSize(TransformGizmoTool _tool)
        {
            return new ipoint(_tool.Width, _tool.Height);
        }

        /// <summary>
        /// An axis lock means some but not all axes were grabbed; None and AllAxes both leave drags
        /// unconstrained.
        /// </summary>
        public static bool IsAxisLock(eTransformGizmoAxis _axis)
        {
            return _axis != eTransformGizmoAxis.None && _axis != eTransformGizmoAxis.AllAxes;
        }


        // Whether a viewport mode should be treated as local coorinate space.
        private bool BehaveAsLocalSpace(eViewportSpace _space)
        {
            // Rotate mode always counts as local, so the rotate handle in the X slot follows the
            // transform's X direction.
            return _space == eViewportSpace.Local || CurrentMode == eTransformGizmo.Rotate;
        }
        
        /// <summary>
        /// Tests each filled slot on its own and ORs in the axis of every handle under the mouse,
        /// so overlapping handles can report both axes. When local behaviour applies,
        /// LocalSpaceFunc must be set and must return a transform, because its directions are read
        /// directly.
        /// </summary>
        public eTransformGizmoAxis GetMouseOverAxes(eViewportSpace _space, float _mousex, float _mousey, float _scale, float dpiPixelToScreenConversion)
        {
            LocalSpaceTransform localTransform = LocalSpaceFunc?.Invoke();
            eTransformGizmoAxis axes = eTransformGizmoAxis.None;
            if (m_currentToolX != null)
            {
                if (IsOverTool(m_currentToolX, BehaveAsLocalSpace(_space) ? -localTransform.XAxisDirection : -m_currentToolX.Angle, _mousex, _mousey, _scale, dpiPixelToScreenConversion))
                {
                    axes |= m_currentToolX.Axis;
                }
            }

            if (m_currentToolY != null)
            {
                if (IsOverTool(m_currentToolY, BehaveAsLocalSpace(_space) ? -localTransform.YAxisDirection : -m_currentToolY.Angle, _mousex, _mousey, _scale, dpiPixelToScreenConversion))
                {
                    axes |= m_currentToolY.Axis;
                }
            }

            return (axes == eTransformGizmoAxis.None ? axes : axes & ~eTransformGizmoAxis.None);
        }

        /// <summary>
        /// Returns true when there is nothing to draw. Otherwise it returns false if any drawn
        /// handle's texture has not loaded yet. The same LocalSpaceFunc precondition as in
        /// GetMouseOverAxes applies.
        /// </summary>
        public bool Render(eTransformGizmoAxis _axes, eViewportSpace _space, float _scale, float dpiPixelToScreenConversion)
        {
            if (m_currentToolX == null && m_currentToolY == null)
                return true;

            LocalSpaceTransform localTransform = null;
            ipoint position = GetPosition(_scale);
            if (BehaveAsLocalSpace(_space))
            {
                localTransform = LocalSpaceFunc?.Invoke();
            }

            bool result = true;

            if (m_currentToolX != null)
            {
                // The matrix moves the scaled position to the origin, rotates, then moves it back,
                // so the handle turns about the gizmo position. A zero angle skips the push, and
                // every push is matched by a pop after drawing.
                float angle = BehaveAsLocalSpace(_space) ? -localTransform.XAxisDirection : -m_currentToolX.Angle;
                if (angle != 0.0f)
                    Scene.PushMatrix(
                        Matrix4.CreateTranslation(-position.x, -position.y, 0.0f)
                    * Matrix4.CreateRotationZ(MathHelper.DegreesToRadians(angle))
                    * Matrix4.CreateTranslation(position.x, position.y, 0.0f));


                result = RenderTool(m_currentToolX, _axes, _scale, dpiPixelToScreenConversion);

                if (angle != 0.0f)
                    Scene.PopMatrix();
            }
            if (m_currentToolY != null)
            {
                float angle = BehaveAsLocalSpace(_space) ? -localTransform.YAxisDirection : -m_currentToolY.Angle;
                if (angle != 0.0f)
                    Scene.PushMatrix(
                        Matrix4.CreateTranslation(-position.x, -position.y, 0.0f)
                    * Matrix4.CreateRotationZ(MathHelper.DegreesToRadians(angle))
                    * Matrix4.CreateTranslation(position.x, position.y, 0.0f));

                // The X result was assigned directly above, so the Y handle can only lower the
                // overall result to false.
                if (!RenderTool(m_currentToolY, _axes, _scale, dpiPixelToScreenConversion))
                {
                    result = false;
                }

                if (angle != 0.0f)
                    Scene.PopMatrix();
            }

            return result;
        }

        // Perform operations on the given point according to the currently specified angle.
        // For example, a translation tool may only want to affect movement on the x axis in a vertical view.
        public void TransformPointByAxisLock(LocalSpaceTransform _transform, eTransformGizmoAxis _axes, ref float _relx, ref float _rely)
        {
            if (!IsAxisLock(_axes))
                return;
            switch (CurrentMode)
            {
                // Translation uses CurrentSpace, which the constructor sets to Global; the _space
                // argument given to Render and GetMouseOverAxes is not consulted here.
                case eTransformGizmo.Translate: TransformTranslation(_transform, CurrentSpace, _axes, ref _relx, ref _rely); break;
                case eTransformGizmo.Scale: TransformScaling(_transform, eViewportSpace.Local, _axes, ref _relx, ref _rely); break; // force local space on scaling.
                case eTransformGizmo.Rotate: // rotational axes are always unlocked as a group.
                default: break;
            }
        }

        #endregion --> Public API

        #region --> Private API

        /// <summary>
        /// Draws one handle through a cached builder, with the style chosen from the hovered axes
        /// by GetAxisStyle. The frame sits at the scaled position minus the DPI-converted origin
        /// and is sized to the frame texture times the DPI factor. End and Reset run after each
        /// draw so the cached builder starts empty on the next call.
        /// </summary>
        private bool RenderTool(TransformGizmoTool _tool, eTransformGizmoAxis _axes, float _scale, float dpiPixelToScreenConversion)
        {
            GUIStyle tool = _tool.GetAxisStyle(_axes);
            // Example key: mode value 1, tool axis value 2 and hovered axes value 3 give "1_2_3".
            string curkey = string.Concat((int)m_currentMode, "_", (int)_tool.Axis, "_", (int)_axes);
            VertexCXYUVPrimBuilder builder;
            if (!m_builder.TryGetValue(curkey, out builder))
            {
                builder = new VertexCXYUVPrimBuilder(ePrimType.TriList, 6, "ViewportGizmo2D (" + curkey + ")");
                m_builder[curkey] = builder;
            }
            builder.SetTexture1(tool.FrameTexture);
            GUIFrame toolFrame = tool.Frame;
            toolFrame.RenderFrame(x * _scale - (((float?)_tool.Origin?.x * dpiPixelToScreenConversion) ?? 0.0f), y * _scale - (((float?)_tool.Origin?.y * dpiPixelToScreenConversion) ?? 0.0f), tool.Frame.FrameTexture.width * dpiPixelToScreenConversion, tool.Frame.FrameTexture.height * dpiPixelToScreenConversion, tool.ContentColour, dpiPixelToScreenConversion, null, builder);
            builder.End();
            builder.Reset();
            return tool.FrameTexture.IsLoaded;
        }

        /// <summary>
        /// Instead of rotating the handle rectangle, the mouse point is turned by _angle about the
        /// unscaled gizmo position, so a plain axis-aligned Contains test works. The turned point
        /// is rounded to the nearest integer first.
        /// </summary>
        private bool IsOverTool(TransformGizmoTool _tool, float _angle, float _mousex, float _mousey, float _scale, float dpiPixelToScreenConversion)
        {
            float relx = _mousex;
            float rely = _mousey;
            if (_angle != 0.0f)
            {
                point pos = (point)GetPosition(1.0f); // calculate rotation at scale 1.0
                float distx = pos.x;
                float disty = pos.y;

                // Simulate as if the viewport had rotated. Re-transform the coordinates back so that North-South/East-West
                // become the consistent interpretation.
                relx -= distx;
                rely -= disty;
                Rotate(ref relx, ref rely, _angle);
                relx += distx;
                rely += disty;
            }

            return GetArea(_tool, _scale, dpiPixelToScreenConversion).Contains((int)(relx + 0.5f), (int)(rely + 0.5f));
        }

        /// <summary>
        /// Global space only zeroes the components of axes that were not grabbed. In local space a
        /// grabbed, rotated axis projects the drag onto itself: the delta is turned by −direction,
        /// x keeps the sign of cos(direction), and y becomes −x·tan(direction). Example: direction
        /// 45 and delta (1, 0) give about (0.707, −0.707).
        /// </summary>
        private void TransformTranslation(LocalSpaceTransform _transform, eViewportSpace _space, eTransformGizmoAxis _axes, ref float _relx, ref float _rely)
        {
            if (_space == eViewportSpace.Global)
            {
                if ((_axes & eTransformGizmoAxis.X) == eTransformGizmoAxis.None)
                {
                    _relx = 0.0f;
                }
                if ((_axes & eTransformGizmoAxis.Y) == eTransformGizmoAxis.None)
                {
                    _rely = 0.0f;
                }
            }
            else
            {
                float x = _relx, y = _rely;
                if ((_axes & eTransformGizmoAxis.X) != eTransformGizmoAxis.None)
                {
                    if (_transform.XAxisDirection != 0.0f)
                    {
                        Rotate(ref x, ref y, -_transform.XAxisDirection);
                        x *= Math.Sign(Math.Cos(MathHelper.DegreesToRadians(_transform.XAxisDirection)));
                        double tan = Math.Tan(MathHelper.DegreesToRadians(_transform.XAxisDirection));
                        y = double.IsNaN(tan) ? 0.0f : -(float)(x * tan);
                    }
                    else if ((_axes & eTransformGizmoAxis.Y) == eTransformGizmoAxis.None)
                    {
                        y = 0.0f;
                    }
                }
                else if ((_axes & eTransformGizmoAxis.Y) != eTransformGizmoAxis.None)
                {
                    // 270 matches DEFAULT_Y_AXIS, the unrotated Y direction, where only x needs
                    // clearing.
                    if (_transform.YAxisDirection != 270.0f)
                    {
                        Rotate(ref x, ref y, -_transform.YAxisDirection);
                        x *= Math.Sign(Math.Cos(MathHelper.DegreesToRadians(_transform.YAxisDirection)));
                        double tan = Math.Tan(MathHelper.DegreesToRadians(_transform.YAxisDirection));
                        y = double.IsNaN(tan) ? 0.0f : -(float)(x * tan);
                    }
                    else if ((_axes & eTransformGizmoAxis.X) == eTransformGizmoAxis.None)
                    {
                        x = 0.0f;
                    }
                }
                _relx = x; _rely = y;
            }
        }

        /// <summary>
        /// In local space, the only space TransformPointByAxisLock passes, components of ungrabbed
        /// axes are just zeroed. The global branch also flips x by the ScaleX sign and y by the
        /// inverted ScaleY sign. It then turns the delta into the grabbed axis's direction and, for
        /// a Y grab, swaps the components.
        /// </summary>
        private void TransformScaling(LocalSpaceTransform _transform, eViewportSpace _space, eTransformGizmoAxis _axes, ref float _relx, ref float _rely)
        {
            float dirx = Math.Sign(_transform.ScaleX), diry = Math.Sign(_transform.ScaleY);
            if (dirx == 0.0f)
                dirx = 1.0f;
            if (diry == 0.0f)
                diry = 1.0f;

            if (_space == eViewportSpace.Global)
            {
                float tx = _relx * dirx, ty = _rely * -diry;
                if ((_axes & eTransformGizmoAxis.X) == eTransformGizmoAxis.None)
                {
                    tx = 0.0f;
                }
                if ((_axes & eTransformGizmoAxis.Y) == eTransformGizmoAxis.None)
                {
                    ty = 0.0f;
                }
                if ((_axes & eTransformGizmoAxis.X) != eTransformGizmoAxis.None)
                {
                    Rotate(ref tx, ref ty, _transform.XAxisDirection);
                }
                else if ((_axes & eTransformGizmoAxis.Y) != eTransformGizmoAxis.None)
                {
                    Rotate(ref tx, ref ty, _transform.YAxisDirection);
                    float swap = tx;
                    tx = ty;
                    ty = swap;
                }
                _relx = tx;
                _rely = ty;
            }
            else
            {
                if ((_axes & eTransformGizmoAxis.X) == eTransformGizmoAxis.None)
                {
                    _relx = 0.0f;
                }
                if ((_axes & eTransformGizmoAxis.Y) == eTransformGizmoAxis.None)
                {
                    _rely = 0.0f;
                }
            }
        }

        /// <summary>
        /// Turns the point by _rotation degrees; for example (1, 0) at 90 becomes about (0, −1),
        /// and (0, 1) becomes (1, 0).
        /// </summary>
        private static void Rotate(ref float _mousex, ref float _mousey, float _rotation)
        {
            float r = MathHelper.DegreesToRadians(_rotation);
            double cos = Math.Cos(r), sin = Math.Sin(r);
            float rx = (float)(_mousex * cos + _mousey * sin);
            _mousey = (float)(_mousey * cos - _mousex * sin);
            _mousex = rx;
        }

        /// <summary>
        /// Only the four listed modes change the slots; any other value leaves the previous tools
        /// in place.
        /// </summary>
        private void SetStyle(eTransformGizmo _gizmo)
        {
            switch (_gizmo)
            {
                case eTransformGizmo.Translate:
                {
                    m_currentToolX = XTranslateStyle;
                    m_currentToolY = YTranslateStyle;
                    break;
                }
                case eTransformGizmo.Scale:
                {
                    m_currentToolX = XScaleTool;
                    m_currentToolY = YScaleTool;
                    break;
                }
                case eTransformGizmo.Rotate:
                {
                    m_currentToolX = RotateStyle;
                    m_currentToolY = null;
                    break;
                }
                case eTransformGizmo.Origin:
                {
                    m_currentToolX = OriginTool;
                    m_currentToolY = null;
                    break;
                }
            }
        }

        #endregion --> Private API

        #region --> Cleanup

        /// <summary>
        /// Set once Dispose(bool) has run, so later calls return at once.
        /// </summary>
        private bool m_disposed;

        private void Dispose(bool _managed)
        {
            if (m_disposed)
                return;

            if (_managed)
            {
                Dispose();
            }

            m_disposed = true;
        }
        ~TransformGizmo2D()
        {
            GC.SuppressFinalize(this);
            Dispose(false);
        }
        /// <summary>
        /// Destroys the gizmo's own style and its six tools, then frees every cached builder and
        /// drops the dictionary. On a second call m_builder is null, so the loop is skipped.
        /// </summary>
        public void Dispose()
        {
            Destroy();
            XTranslateStyle?.Destroy();
            YTranslateStyle?.Destroy();
            XScaleTool?.Destroy();
            YScaleTool?.Destroy();
            RotateStyle?.Destroy();
            OriginTool?.Destroy();
            if (m_builder != null)
            {
                foreach (var pair in m_builder)
                {
                    pair.Value?.Free();
                }
                m_builder = null;
            }
        }

        #endregion --> Cleanup
    }
}
