/*
 * A draggable round handle whose position is held as a pixel top-left corner. Its own mouse
 * handling is switched off, so its owner drives it by calling Grab, then Drag as the pointer
 * moves, then Release. Each move goes through UpdatePosition, which turns the pointer into a
 * centre point, passes it through the TestClamp delegate and stores the result back as Left/Top.
 * Every centre sent to OnMoved or OnUpdate therefore adds back half the width and height. An
 * optional icon is drawn over the content area after each render, and Rotate lets the owner swing
 * the handle about a given centre.
 */
using Graphics;
using System;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI.Styles;
using SolbeTec.GUI.Utils;

namespace SolbeTec.GUI.Gadgets.Sequences
{
    internal class AngularDot : GUIBase
    {
        /// <summary>
        /// Pointer position at the moment of grabbing. It is null outside a grab, which lets
        /// Release skip the final move when nothing was grabbed.
        /// </summary>
        private point m_grab;
        /// <summary>
        /// Offset from the dot's top-left corner to the pointer at grab time, so a drag keeps the
        /// dot under the same spot instead of jumping its corner to the cursor. While it is still
        /// null, UpdatePosition treats its input as the corner itself.
        /// </summary>
        private point m_delta;

        public bool m_drag { get; private set; }

        /// <summary>
        /// Optional delegate that receives the proposed centre point and returns the point actually
        /// used; the owning control uses it to keep the dot inside a ring.
        /// </summary>
        public AngularDotClamp TestClamp { get; set; }

        private TextureRef m_icon;
        /// <summary>
        /// Set by the owning control once it has given the dot its first position, so that
        /// placement happens only once.
        /// </summary>
        public bool m_initialised;
        private string m_imagepath;

        [CSS("image", "a single frame static image filepath", eCSSMode.Style)]
        public string ImagePath
        {
            // Reports the file name of the texture actually loaded when there is one, otherwise
            // the path last assigned.
            get { return m_icon == null || m_icon.GetActualTexture() == null ? m_imagepath : m_icon.GetActualTexture().ImageRef.filename; }
            set
            {
                if (value == m_imagepath)
                    return;
                // A non-empty path replaces the icon, disposing the old texture first; null or
                // empty drops the icon entirely. Assigning the same path again does nothing.
                if (!string.IsNullOrEmpty(value))
                {
                    if (m_icon != null)
                        m_icon.Dispose();

                    m_icon = TextureManager.Load(GUIStyle.ResolveGUIPath(value));
                }
                else
                {
                    if (m_icon != null)
                    {
                        m_icon.Dispose();
                        m_icon = null;
                    }
                }
                RequireRender = true;
                m_imagepath = value;
            }
        }

        public WeakEventStruct<AngularDotUpdate> OnUpdate = new WeakEventStruct<AngularDotUpdate>();
        public WeakEventStruct<AngularDotUpdate> OnMoved = new WeakEventStruct<AngularDotUpdate>();
        public WeakEventStruct<AngularDotGrabEvent> OnGrabbed = new WeakEventStruct<AngularDotGrabEvent>();

        public AngularDot()
        {
            // The dot ignores pointer input itself; its owner hit-tests and forwards events to
            // Grab, Drag and Release.
            HandleMouseEvents = false;

            OnPostRender.DoEveryTime(RenderIcon);
        }

        public delegate void AngularDotGrabEvent(bool grabbed);
        public delegate void AngularDotUpdate(point p);

        public void Rotate(point origin, float rotation)
        {
            // Works on the dot's centre relative to origin. Screen y grows downward, so a positive
            // angle turns counter-clockwise on screen: rotating by 90 moves (10, 0) to (0, -10),
            // from right of the origin to above it.
            point p = new point((Left.value + (Width.value / 2)) - origin.x, (Top.value + (Height.value / 2)) - origin.y);

            double radians = MathHelper.DegreesToRadians(rotation);
            double cos = Math.Cos(radians);
            double sin = Math.Sin(radians);
            p = new point((float)(p.x * cos + p.y * sin), (float)(p.y * cos - p.x * sin));
            Left = new GUIAlignmentInput(p.x - (Width.value / 2) + origin.x, eGUIAlignmentMode.Pixel, false);
            Top = new GUIAlignmentInput(p.y - (Height.value / 2) + origin.y, eGUIAlignmentMode.Pixel, false);
        }

        public override void Set(string _style)
        {
            // Styles give Left/Top as the desired centre. After the base applies them they are
            // shifted back by half the size, so left 100 with width 20 becomes a corner at 90.
            base.Set(_style);

            float left = (Left != null) ? Left.value : 0;
            float top = (Top != null) ? Top.value : 0;

            if (Width != null)
                Left = new GUIAlignmentInput(left - (Width.value / 2), eGUIAlignmentMode.Pixel, false);

            if (Height != null)
                Top = new GUIAlignmentInput(top - (Height.value / 2), eGUIAlignmentMode.Pixel, false);
        }

        internal void Grab(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            // Only the left button starts a drag.
            if ((_buttons & eMouseButtons.Left) == 0)
                return;

            m_grab = new point(_mousex, _mousey);
            m_drag = true;
            m_delta = new point(_mousex - Left.value, _mousey - Top.value);

            if (OnGrabbed.HasListeners)
                OnGrabbed.Throw(true);
        }

        internal void Drag(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (!m_drag)
                return;

            // No OnUpdate fires during the drag itself; OnMoved reports the clamped centre
            // instead.
            UpdatePosition(_mousex, _mousey, false);

            if (OnMoved.HasListeners)
                OnMoved.Throw(new point(Left.value + (Width.value / 2), Top.value + (Height.value / 2)));
        }

        internal void Release(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (m_grab != null)
            {
                // The committing update that fires OnUpdate happens only when the pointer ends
                // somewhere other than where it grabbed. A click without movement just releases.
                if (m_grab.x != _mousex || m_grab.y != _mousey)
                {
                    UpdatePosition(_mousex, _mousey, true);
                }
            }
            m_grab = null;
            m_drag = false;

            if (OnGrabbed.HasListeners)
                OnGrabbed.Throw(false);
        }

        public void UpdatePosition(float _mousex, float _mousey, bool _event)
        {
            // Pointer minus grab offset gives the new corner. It is converted to a centre so the
            // clamp works on centres, then the clamped point is converted back to a corner.
            float newmousex = _mousex - (m_delta == null ? 0 : m_delta.x);
            float newmousey = _mousey - (m_delta == null ? 0 : m_delta.y);

            point test = new point(newmousex + Width.value / 2, newmousey + Height.value / 2);
            if (TestClamp != null)
                test = TestClamp(test);

            Left = new GUIAlignmentInput(test.x - (Width.value / 2), eGUIAlignmentMode.Pixel, false);
            Top = new GUIAlignmentInput(test.y - (Height.value / 2), eGUIAlignmentMode.Pixel, false);
            if (_event == true && OnUpdate.HasListeners)
            {
                OnUpdate.Throw(new point(Left.value + (Width.value / 2), Top.value + (Height.value / 2)));
            }
        }

        void RenderIcon(TimeSpan _deltatime, rect _contentarea)
        {
            if (m_icon == null)
                return;

            Scene.DrawTexturedQuadRegion(m_icon, _contentarea, new rect(0, 0, m_icon.width, m_icon.height), ContentColour);
        }

        public override void Destroy()
        {
            // Listeners are cleared and the icon texture released after the base teardown.
            base.Destroy();
            OnGrabbed.ClearListeners();
            OnUpdate.ClearListeners();
            OnMoved.ClearListeners();

            if (m_icon != null)
                m_icon.Dispose();
        }
    }
}
