using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets;
using Core.CoreOS.Input;

namespace SolbeTec.Utils
{
    /// <summary>
    /// Scales items by dragging the edges or corners named by ResizeFlags (set when the cursor
    /// direction was worked out). Each item is resized in its own rotated frame and moved so the
    /// opposite edge stays put; the callback gets the new position and the new scale.
    /// </summary>
    public class MouseInteractionsHelper_Resizing : MouseInteractionsHelper
    {
        // the mouse position where the interaction started; null when no interaction runs
        private point m_mouseDownPos;

        // each item's position and scale when the interaction started
        private readonly Dictionary<MouseInteractionItem, (point pos, point scale)> m_start = new Dictionary<MouseInteractionItem, (point pos, point scale)>();

        public override void BeginInteraction(float _mousex, float _mousey, eMouseButtons _buttons, IList<MouseInteractionItem> _items, MouseInteractionCoordsCallback _updatemouse, MouseInteractionDoneCallback _done)
        {
            if (_items.Count == 0 || m_mouseDownPos != null) { return; }
            if (_updatemouse != null) { _updatemouse(null, ref _mousex, ref _mousey); }
            m_mouseDownPos = new point(_mousex, _mousey);
            m_start.Clear();
            foreach (MouseInteractionItem item in _items)
            {
                m_start[item] = (new point(item.GetPosition()), new point(item.GetScale()));
            }
            Started = true;
            if (_done != null) { _done(); }
        }

        public override void UpdateInteraction(float _mousex, float _mousey, eMouseButtons _buttons, IList<MouseInteractionItem> _items, MouseInteractionCoordsCallback _updatemouse, MouseInteractionUpdatedCallback _updated)
        {
            if (_items.Count == 0 || m_mouseDownPos == null) { return; }
            if (_updatemouse != null) { _updatemouse(null, ref _mousex, ref _mousey); }
            foreach (MouseInteractionItem item in _items)
            {
                if (!m_start.TryGetValue(item, out var start)) { continue; }
                float rotation = item.GetRotation();
                // the mouse travel in the item's unrotated frame
                float dx = _mousex - m_mouseDownPos.x, dy = _mousey - m_mouseDownPos.y;
                ConvertAxisAlignedPosToOBB(ref dx, ref dy, new point(0, 0), rotation);
                if (SnapToGrid) { CalculateSnapPosition(ref dx, ref dy); }

                point size = item.GetOriginalDimensions();
                point origin = item.GetLocalOrigin();
                float sx = start.scale.x, sy = start.scale.y;
                float ox = 0, oy = 0;
                if (size.x != 0 && (m_resizeFlags & (eResizeFlags.Left | eResizeFlags.Right)) != 0)
                {
                    bool left = (m_resizeFlags & eResizeFlags.Left) != 0;
                    float w = Math.Abs(start.scale.x) * size.x + (left ? -dx : dx);
                    sx = Math.Sign(start.scale.x == 0 ? 1 : start.scale.x) * w / size.x;
                    // keep the opposite edge where it was
                    ox = left ? -(size.x - origin.x) * (sx - start.scale.x) : origin.x * (sx - start.scale.x);
                }
                if (size.y != 0 && (m_resizeFlags & (eResizeFlags.Top | eResizeFlags.Bottom)) != 0)
                {
                    bool top = (m_resizeFlags & eResizeFlags.Top) != 0;
                    float h = Math.Abs(start.scale.y) * size.y + (top ? -dy : dy);
                    sy = Math.Sign(start.scale.y == 0 ? 1 : start.scale.y) * h / size.y;
                    oy = top ? -(size.y - origin.y) * (sy - start.scale.y) : origin.y * (sy - start.scale.y);
                }
                // the position shift back into the rotated frame
                ConvertAxisAlignedPosToOBB(ref ox, ref oy, new point(0, 0), -rotation);
                _updated(item, start.pos.x + ox, start.pos.y + oy, sx, sy, rotation, m_resizeFlags);
            }
        }

        public override void EndInteraction()
        {
            m_mouseDownPos = null;
            m_start.Clear();
            Started = false;
        }
    }
}
