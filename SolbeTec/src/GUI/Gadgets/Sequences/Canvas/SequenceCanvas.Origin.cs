using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Sequences.Canvas
{
    /// <summary>
    /// The origin is a special point of the sequence that can be dragged around, and is the point others will revolve around. 
    /// </summary>
    public partial class SequenceCanvas
    {
        /// <summary>
        /// If true, this origin gripping feature will not work.
        /// </summary>
        public bool FreezeOrigin { get; set; }

        /// <summary>
        /// If set, this overrides the sequence's origin.
        /// </summary>
        public ipoint CustomOrigin { get; set; }

        /// <summary>
        /// While dragging, the displayed origin is the stored origin plus the drag offset from
        /// m_grab. It is truncated to whole units through ipoint.
        /// </summary>
        private ipoint GetOrigin()
        {
            // This branch reads CanvasSettings without the null check used on the next line.
            if (m_drag != null) return (CustomOrigin ?? new ipoint(CanvasSettings.xorigin, CanvasSettings.yorigin)) + new ipoint(m_drag - m_grab);
            return CustomOrigin ?? (CanvasSettings == null? new ipoint() : new ipoint(CanvasSettings.xorigin, CanvasSettings.yorigin));
        }

        private bool IsMouseWithinOrigin(float _mousex, float _mousey)
        {
            point ori = (point)GetOrigin();
            // The hit square is centred on the origin and is OriginSize on screen at any zoom.
            rect r = new rect(ori.x, ori.y, OriginSize.value / m_layout.ClipScale, OriginSize.value / m_layout.ClipScale, true);
            r.x -= r.w * 0.5f;
            r.y -= r.h * 0.5f;
            return r.Contains(_mousex, _mousey);
        }

        private bool GrabOrigin(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            // Only a left-button press can grab the origin.
            if (FreezeOrigin || (_buttons & eMouseButtons.Left) == 0) return false;

            m_grab = new point(_mousex, _mousey);
            m_origGrab = m_grab;
            m_drag = new point(_mousex, _mousey);

            return true;
        }
        /// <summary>
        /// Updates the position of the origin as it is being dragged.
        /// </summary>
        private void MoveOrigin(float _mousex, float _mousey)
        {
            if (m_grab == null) return; // Nothing to do here.

            // Resets any snap offset from the previous frame before snapping is worked out again.
            m_grab = m_origGrab;

            // Apply origin snapping here.
            if (!Hotkey.IsPressed(SnapOriginHotkey)) {
                // While the snap hotkey is not held, an origin that would land within tolerance of
                // (0,0) snaps there by shifting m_grab by the expected position.
                float tolerance = ms_originSnapTolerance / m_layout.ClipScale;

                ipoint original_origin = CustomOrigin ?? new ipoint(CanvasSettings.xorigin, CanvasSettings.yorigin);
                point expected = new point(original_origin.x + _mousex - m_grab.x, original_origin.y + _mousey - m_grab.y);

                if ((float)System.Math.Sqrt(expected.x * expected.x + expected.y * expected.y) < tolerance) {
                    m_grab = new point(m_origGrab.x + expected.x, m_origGrab.y + expected.y);
                }
            }

            float diffx, diffy;
            diffx = _mousex - (m_drag?.x ?? 0.0f);
            diffy = _mousey - (m_drag?.y ?? 0.0f);

            // An unmoved pointer fires no redraw and no OnOriginDragged.
            if (diffx == 0.0f && diffy == 0.0f)
                return; // Don't do anything when the difference is 0 this frame.

            m_drag = new point(_mousex, _mousey);
            RequireRenderEditor = true;

            if (OnOriginDragged.HasListeners) {
                ipoint o = GetOrigin();
                OnOriginDragged.Throw((float)o.x, (float)o.y);
            }
        }

        /// <summary>
        /// Commits the move as one undoable action, with the offset truncated to whole units.
        /// OnOriginChanged still fires when the sequence origin is locked.
        /// </summary>
        private void ReleaseOrigin(float _mousex = 0f, float _mousey = 0f) {
            if (m_grab != null) {
                if (m_grab.x != _mousex || m_grab.y != _mousey) {
                    if (Sequence?.lockOrigin != true) {
                        UndoManager.DoUndoableAction("Move origin", BoundResource, () => {
                            CanvasSettings.xorigin += (int)(_mousex - m_grab.x);
                            CanvasSettings.yorigin += (int)(_mousey - m_grab.y);
                        }, null);
                    }
                    OnOriginChanged.Throw(_mousex - m_grab.x, _mousey - m_grab.y);
                    RequireRenderEditor = true;
                }
            }

            // Clearing both ends the drag, so GetOrigin and MoveOrigin go back to idle.
            m_drag = null;
            m_grab = null;
        }
    }
}
