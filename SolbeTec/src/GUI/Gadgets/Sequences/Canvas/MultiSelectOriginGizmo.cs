/*
 * Draws and hit-tests two toggle buttons that choose between a group origin and individual origins
 * for a multi-selection. Render places the group button at the scaled area corner, raised by its
 * own height, and the individual button just to its right. Each button is drawn with the On or Off
 * style its delegate picks for CurrentOriginMode. IsOverButton turns a mouse position into button
 * flags. SelectMode switches the mode and calls the canvas callback so the viewport gizmo can
 * refresh. Builders are cached per style name and freed in Dispose.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI.Styles;

namespace SolbeTec.GUI.Gadgets.Sequences.Canvas
{
    public class MultiSelectOriginGizmoButton : GUIStyle
    {
        [CSS("origin", "", eCSSMode.Style)]
        public ipoint Origin { get; set; }

        [CSS("on", "", eCSSMode.Style)]
        public string Style_On { get => On?.StyleName; set { if (On == null) On = new GUIStyle(value); else On.StyleName = value; } }

        [CSS("off", "", eCSSMode.Style)]
        public string Style_Off { get => Off?.StyleName; set { if (Off == null) Off = new GUIStyle(value); else Off.StyleName = value; } }

        [CSS("gizmo_width", "", eCSSMode.Style)]
        public int Width { get; set; }

        [CSS("gizmo_height", "", eCSSMode.Style)]
        public int Height { get; set; }

        public GUIStyle On { get; set; }

        public GUIStyle Off { get; set; }

        public DetermineStyle StyleDelegate { get; set; }

        public point position = new point(0.0f, 0.0f);

        public MultiSelectOriginGizmoButton(string _stylename, DetermineStyle _styleSelect)
        {
            StyleName = _stylename;
            StyleDelegate = _styleSelect;
        }

        public override void Destroy()
        {
            base.Destroy();
        }

        public GUIStyle GetCurrentStyle(MultiSelectOriginMode _mode)
        {
            // Without a delegate, or when the delegate returns null, the On style is used.
            return StyleDelegate?.Invoke(_mode) ?? On;
        }

        public delegate GUIStyle DetermineStyle(MultiSelectOriginMode _mode);
    }

    public class MultiSelectOriginGizmo : GUIStyle, IDisposable
    {
        public MultiSelectOriginMode CurrentOriginMode { get; set; }

        public eViewportSpace CurrentSpace { get; set; }

        public readonly MultiSelectOriginGizmoButton GroupOrigin;

        public readonly MultiSelectOriginGizmoButton IndividualOrigin;

        /// <summary>
        /// One builder per style name, so switching a button between its On and Off styles reuses
        /// builders instead of making new ones.
        /// </summary>
        private IDictionary<string, PrimitiveBuilder<VertexFormatXYCUV>> m_builder = new Dictionary<string, PrimitiveBuilder<VertexFormatXYCUV>>(4);

        private UpdateCanvasViewportGizmo m_updateCanvasViewportGizmo;

        public bool Frozen { get; set; }

        public Func<LocalSpaceTransform> LocalSpaceFunc { get; set; }

        public delegate void UpdateCanvasViewportGizmo();

        public MultiSelectOriginGizmo(string _stylename, UpdateCanvasViewportGizmo _canvasDelegate)
        {
            StyleName = _stylename;
            // Each delegate returns On only when the mode matches its own button, so exactly one
            // of the two buttons looks active at a time.
            GroupOrigin = new MultiSelectOriginGizmoButton("multiselect_origin_single_origin", (MultiSelectOriginMode mode) => { return mode == MultiSelectOriginMode.GroupOrigin ? GroupOrigin.On : GroupOrigin.Off; });
            IndividualOrigin = new MultiSelectOriginGizmoButton("multiselect_origin_individual_origins", (MultiSelectOriginMode mode) => { return mode == MultiSelectOriginMode.IndividualOrigins ? IndividualOrigin.On : IndividualOrigin.Off; });
            m_updateCanvasViewportGizmo = _canvasDelegate;
        }

        public bool Render(SolbeTec.Core.Utils.rect area, float _scale)
        {
            bool success = true;
            if (GroupOrigin != null)
            {
                // Height is multiplied by the DPI conversion so the raise is in screen pixels. For
                // example, area (10, 40) at scale 2 with height 12 and conversion 1 gives position
                // (20, 68).
                GroupOrigin.position = new point(area.x * _scale, area.y * _scale - GroupOrigin.Height * GUILayout.DPIPixelToScreenConversion);
                Scene.PushMatrix(Matrix4.CreateTranslation(GroupOrigin.position.x, GroupOrigin.position.y, 0));

                success = RenderTool(GroupOrigin, _scale);

                Scene.PopMatrix();
            }

            // set up individual origins 
            if (IndividualOrigin != null)
            {
                // The individual button sits one group-button width to the right of the group
                // button, at the same raised height.
                IndividualOrigin.position = new point(area.x * _scale + GroupOrigin.Width * GUILayout.DPIPixelToScreenConversion, area.y * _scale - IndividualOrigin.Height * GUILayout.DPIPixelToScreenConversion);
                Scene.PushMatrix(Matrix4.CreateTranslation(IndividualOrigin.position.x, IndividualOrigin.position.y, 0.0f));

                // Failure from either button makes the whole render report false, without skipping
                // the other button.
                if (!RenderTool(IndividualOrigin, _scale))
                    success = false;

                Scene.PopMatrix();
            }

            return success;
        }

        private bool RenderTool(MultiSelectOriginGizmoButton _tool, float _scale)
        {
            // The style depends on CurrentOriginMode, so a mode change shows up on the next Render
            // with no extra state.
            GUIStyle style = _tool.GetCurrentStyle(CurrentOriginMode);
            string styleName = style.StyleName;

            PrimitiveBuilder<VertexFormatXYCUV> builder;
            if (!m_builder.TryGetValue(styleName, out builder))
            {
                builder = new PrimitiveBuilder<VertexFormatXYCUV>(ePrimType.TriList, 6, "MultiSelectOriginGizmo (" + styleName + ")");
                m_builder[styleName] = builder;
            }

            builder.SetTexture1(style.FrameTexture);

            // A button's Origin shifts the drawn frame up and left; without an Origin no shift is
            // applied.
            point worldpos = new point(_tool.position.x - (_tool.Origin?.x ?? 0), _tool.position.y - (_tool.Origin?.y ?? 0));

            // The frame is drawn at its texture's size in screen pixels and batched into the
            // cached builder, which is then ended and reset for the next use.
            style.Frame.RenderFrame(worldpos.x, worldpos.y, 
                style.Frame.FrameTexture.width * GUILayout.DPIPixelToScreenConversion, style.Frame.FrameTexture.height * GUILayout.DPIPixelToScreenConversion,
                style.ContentColour, batch: builder);

            builder.End(false);
            builder.Reset();

            // Returns false while the frame texture is still unloaded, so the caller can tell the
            // drawing was incomplete.
            return style.FrameTexture.IsLoaded;
        }

        public OriginSelectButton IsOverButton(float _mousex, float _mousey, float _scale)
        {
            // The two tests are OR-ed together, so a point over both buttons gets both flags, and
            // a point over neither gives zero.
            OriginSelectButton result = 0;

            result |= (OriginSelectButton)(IsOverTool(GroupOrigin, _mousex, _mousey, _scale) ? 1 : 0);
            result |= (IsOverTool(IndividualOrigin, _mousex, _mousey, _scale) ? OriginSelectButton.IndividualOrigins : 0);

            return result;
        }

        private bool IsOverTool(MultiSelectOriginGizmoButton _tool, float _mousex, float _mousey, float _scale)
        {
            float local_x = _mousex;
            float local_y = _mousey;

            irect area = GetArea(_tool, _scale);
            // Adding 0.5 before the int cast rounds non-negative coordinates to the nearest pixel.
            return area.Contains((int)(local_x + 0.5f), (int)(local_y + 0.5f)); // odd or even size matters >.>
        }

        private ipoint GetPosition(MultiSelectOriginGizmoButton _tool, float _scale)
        {
            return new ipoint(_tool.position.x * _scale, _tool.position.y * _scale);
        }

        private irect GetArea(MultiSelectOriginGizmoButton _tool, float _scale)
        {
            float abs_x = _tool.position.x / _scale;
            float abs_y = _tool.position.y / _scale;
            // The top-left corner is the position divided by scale, minus the Origin divided by
            // scale. Without an Origin, the cast of 0.5 gives zero.
            ipoint min = new ipoint(abs_x - (int)((_tool.Origin?.x / _scale) ?? 0.5f), abs_y - (int)((_tool.Origin?.y / _scale) ?? 0.5f));
            ipoint size = GetSize(_tool);
            // Width and height are the button size divided by scale, plus 0.5, then converted by
            // DPI and truncated to int.
            return new irect(min.x, min.y, (int)((size.x / _scale + 0.5f) * GUILayout.DPIPixelToScreenConversion), (int)((size.y / _scale + 0.5f) * GUILayout.DPIPixelToScreenConversion), true);
        }

        private static ipoint GetSize(MultiSelectOriginGizmoButton _tool)
        {
            return new ipoint(_tool.Width, _tool.Height);
        }

        public void SelectMode(OriginSelectButton _button)
        {
            // Only a single-button value changes the mode; zero or both flags keep the current
            // mode, yet the callback still runs.
            if (_button == OriginSelectButton.GroupOrigin)
            {
                CurrentOriginMode = MultiSelectOriginMode.GroupOrigin;
            }
            else if (_button == OriginSelectButton.IndividualOrigins)
            {
                CurrentOriginMode = MultiSelectOriginMode.IndividualOrigins;
            }

            m_updateCanvasViewportGizmo?.Invoke();
        }

        #region IDisposable

        private bool m_disposed = false;

        /// <summary>
        /// The m_disposed flag makes a second call with _managed true do nothing.
        /// </summary>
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

        ~MultiSelectOriginGizmo()
        {
            GC.SuppressFinalize(this);
            Dispose(false);
        }

        public void Dispose()
        {
            // Builders are freed after Destroy. Setting the map to null makes a later Dispose skip
            // the loop.
            Destroy();

            if (m_builder != null)
            {
                foreach (var builder in m_builder)
                {
                    builder.Value?.Free();
                }

                m_builder = null;
            }
        }

        #endregion
    }
}
