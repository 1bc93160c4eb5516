/*
 * Opens a separate resizable, minimisable, stay-on-top window that hosts a MotionPathDisplay for
 * one anim curve. The constructor only stores the package and curve; Initialise must run before
 * Window is read, because it creates the window and registers it with the IDE window manager. It
 * also fills the window with a pan area and hands rendering to the display. Mouse positions are
 * converted from pan-area render space to curve space before being forwarded, while key and
 * double-click events are passed on unconverted. Destroying the window calls the display's
 * Cleanup.
 */
using System;
using Core.CoreOS.Input;
using Graphics;
using SolbeTec;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using SolbeTec.Sequences;
using SolbeTec.Core.Utils;

namespace SolbeTec.Plugins.AnimCurveEditor
{
    internal class MotionPathWindow
    {
        #region Window members

        /// <summary>
        /// Supplies the window manager used to own, add and focus the window.
        /// </summary>
        private readonly ModulePackage Ide;

        private Window m_window = null;

        private PanArea m_panArea;

        /// <summary>
        /// Null until Initialise has run.
        /// </summary>
        public Window Window => m_window;

        private Resources.GMAnimCurve m_animCurve;

        private MotionPathDisplay m_pathEditor;

        #endregion

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="_ide"></param>
        /// <param name="_animCurve"></param>
        public MotionPathWindow(ModulePackage _ide, Resources.GMAnimCurve _animCurve)
        {
            Ide = _ide;
            m_animCurve = _animCurve;
        }

        public void Initialise()
        {
            m_window = new Window(eWindowFlags.ResizeButton | eWindowFlags.StayOnTop | eWindowFlags.MinimizeButton | eWindowFlags.None);

            Ide.WindowManager.SetOwner(m_window);
            Ide.WindowManager.AddWindow(m_window, false, false);
            Ide.WindowManager.SetFocus(m_window, true);

            m_panArea = new PanArea();
            m_window.AddChildGadget(m_panArea, true);

            // Render and input handlers are attached only when the curve has two or more channels;
            // with fewer the display is still created but receives no events.
            if (m_animCurve.channels.Count >= 2)
            {
                m_panArea.OnClientRender.DoEveryTime(ClientRender);
                m_panArea.OnPostRender.DoEveryTime(OverlayRender);
                m_panArea.OnMouseDown.DoEveryTime(MouseDownEvent);
                m_panArea.OnMouseUp.DoEveryTime(MouseUpEvent);
                m_panArea.OnMouseMove.DoEveryTime(MouseMoveEvent);
                m_panArea.OnKeyDown.DoEveryTime(KeyDownEvent);
                m_panArea.OnMouseLeftDoubleClick.DoEveryTime(MouseDoubleClickEvent);
            }

            var clipLayout = m_panArea.Layout;
            clipLayout.ClipScale = 1.0f;
            // A negative half-size offset centres the origin, e.g. an 800-pixel-wide window at
            // scale 1 gives ClipOffsetX = -400, so the window centre (render x 400) maps to curve
            // x 0 in RenderToCurve.
            clipLayout.ClipOffsetX = -m_window.Width.ToPixels(m_window) * 0.5f / clipLayout.ClipScale;
            clipLayout.ClipOffsetY = -m_window.Height.ToPixels(m_window) * 0.5f / clipLayout.ClipScale;

            m_pathEditor = new MotionPathDisplay(m_panArea, m_animCurve);

            // Ties the display's cleanup to the window's lifetime, so closing the window releases
            // it.
            m_window.OnDestroyed.DoEveryTime(delegate(GUIBase _g) { Destroy(); });
        }

        /// <summary>
        /// Divides by the clip scale and then adds the offset, e.g. scale 2, offset -400 and render
        /// x 100 give 100 / 2 - 400 = -350; this must match the offsets set in Initialise.
        /// </summary>
        private void RenderToCurve(float _rx, float _ry, out float _cx, out float _cy)
        {
            float ox = m_panArea.Layout.ClipOffsetX;
            float oy = m_panArea.Layout.ClipOffsetY;
            float sc = m_panArea.Layout.ClipScale;

            _cx = _rx / sc + ox;
            _cy = _ry / sc + oy;
        }

        private void ClientRender(TimeSpan _deltatime, rect _contentArea)
        {
            m_pathEditor.ClientRender(_deltatime, _contentArea);
        }

        public void OverlayRender(TimeSpan _deltatime, rect _contentArea)
        {
            m_pathEditor.OverlayRender(_deltatime, _contentArea);
        }

        private void MouseDownEvent(float _x, float _y, eMouseButtons _buttons)
        {
            RenderToCurve(_x, _y, out float cx, out float cy);

            m_pathEditor.MouseDownEvent(cx, cy, _buttons);
        }

        private void MouseUpEvent(float _x, float _y, eMouseButtons _buttons)
        {
            RenderToCurve(_x, _y, out float cx, out float cy);

            m_pathEditor.MouseUpEvent(cx, cy, _buttons);
        }

        private void MouseMoveEvent(float _x, float _y, eMouseButtons _buttons)
        {
            RenderToCurve(_x, _y, out float cx, out float cy);

            m_pathEditor.MouseOver(cx, cy, _buttons);
            // Each move goes first to MouseOver and then to MouseMoveEvent, both with the
            // converted point.
            m_pathEditor.MouseMoveEvent(cx, cy, _buttons);
        }

        private bool KeyDownEvent(Key _key, Scancode _scanCode, KeyModifiers _modifiers, bool _repeat)
        {
            // The display's result is returned unchanged as this handler's result.
            return m_pathEditor.KeyDownEvent(_key, _scanCode, _modifiers, _repeat);
        }

        private void MouseDoubleClickEvent(float _x, float _y, eMouseButtons _buttons)
        {
            // No position or button is passed on for a double click.
            m_pathEditor.MouseDoubleClickEvent();
        }

        private void Destroy()
        {
            // Runs whenever the window is destroyed, through the OnDestroyed hook set in
            // Initialise.
            m_pathEditor.Cleanup();
        }
    }
}
