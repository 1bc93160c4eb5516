/*
 * Rotates a selection about an anchor while dragging. BeginInteraction fixes the anchor and the
 * unit direction from it to the mouse. UpdateInteraction turns the current mouse direction into a
 * signed angle, optionally snaps it, and reports each item's position rotated about the anchor.
 * EndInteraction clears the anchor, which makes updates return early.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;

namespace SolbeTec.Utils {
  /// <summary>
  /// this is made a class of its own, because Origin/Rotation editing has some extra features, like angle snapping
  /// </summary>
  public class MouseInteractionsHelper_Rotation : MouseInteractionsHelper {
    private point m_dragAnchor;
    private point m_dragstartoffset;
    private float m_initialRot;
    public override void BeginInteraction(float _mousex, float _mousey, eMouseButtons _buttons, IList<MouseInteractionItem> _items, MouseInteractionCoordsCallback _updatemouse, MouseInteractionDoneCallback _done) {
      if (_items.Count == 0) return; // wtf
      else if (_items.Count == 1) {
        point pos = _items[0].GetPosition();
        m_dragAnchor = new point(pos.x, pos.y);
        m_initialRot = _items[0].GetRotation();
        if (_updatemouse != null) {
          float mx = m_dragAnchor.x;
          float my = m_dragAnchor.y;
          _updatemouse(_items[0], ref mx, ref my);
          m_dragAnchor.x = mx;
          m_dragAnchor.y = my;
        }
      } else {
        // calculate centre as centre of selection
        rect bounds = GetSelectedLocalBounds(_items);
        // With zero width or height the anchor is left as it was, so a cleared anchor keeps
        // Started false.
        if ((bounds.w > 0) && (bounds.h > 0)) m_dragAnchor = bounds.Centre();
      }

      if (m_dragAnchor != null) {
        m_dragstartoffset = new point(_mousex - m_dragAnchor.x, _mousey - m_dragAnchor.y);
        float length = (float)Math.Sqrt(m_dragstartoffset.x * m_dragstartoffset.x + m_dragstartoffset.y * m_dragstartoffset.y);
        m_dragstartoffset.x /= length;
        m_dragstartoffset.y /= length;

        if (_done != null) _done();

        Started = true;
      }
    }

    public override void UpdateInteraction(float _mousex, float _mousey, eMouseButtons _buttons, IList<MouseInteractionItem> _items, MouseInteractionCoordsCallback _updatemouse, MouseInteractionUpdatedCallback _updated) {
      if (_items.Count == 0) return; // wtf
      if (m_dragAnchor == null) return;

      point currentdir = new point(_mousex - m_dragAnchor.x, _mousey - m_dragAnchor.y);
      float currentlength = (float)Math.Sqrt(currentdir.x * currentdir.x + currentdir.y * currentdir.y);

      if (currentlength > 0) {
        currentdir.x /= currentlength;
        currentdir.y /= currentlength;

        // Clamping guards against float rounding pushing the dot product outside the range where
        // Acos is defined.
        float dot = MathHelper.Clamp((m_dragstartoffset.x * currentdir.x) + (m_dragstartoffset.y * currentdir.y), -1f, 1f);
        // Acos gives only the size of the angle, 0 to pi; the sign of the cross product picks the
        // direction.
        double angle = Math.Sign(-m_dragstartoffset.x * currentdir.y + m_dragstartoffset.y * currentdir.x) * Math.Acos(dot);

        float anglefdeg = (float)MathHelper.RadiansToDegrees(angle);

        // snap to degrees
        if (((int)_buttons & (int)eMouseButtons.MetaMod) != 0) {
          const float SNAP = 15f;

          if (_items.Count == 1) {
            // snap the resulting rotation of the single item
            if (anglefdeg != 0) {
              // Snaps the item's resulting rotation, not the delta: with initial 10 and delta 22,
              // 32/15 rounds to 2, giving 30 minus 10 = 20.
              anglefdeg = (float)Math.Round((m_initialRot + anglefdeg) / SNAP) * SNAP - m_initialRot;
            }
          } else {
            // Rounds half away from zero to a multiple of 15: 22 gives (22+7.5)/15 = 1.97,
            // truncated to 1, so 15; -22 gives -15.
            anglefdeg = SNAP * (int)((anglefdeg + SNAP / 2 * Math.Sign(anglefdeg)) / SNAP);
          }

          angle = MathHelper.DegreesToRadians(anglefdeg);
        }

        double appliedRotCos = Math.Cos(-angle);
        double appliedRotSin = Math.Sin(-angle);

        if (_updated != null) {
          foreach (MouseInteractionItem item in _items) {
            point pos = item.GetPosition();
            point temp = new point(pos.x - m_dragAnchor.x, pos.y - m_dragAnchor.y);
            point roted = new point((float)(temp.x * appliedRotCos - temp.y * appliedRotSin), (float)(temp.x * appliedRotSin + temp.y * appliedRotCos));
            roted += m_dragAnchor;

            // The angle is the total since the drag began, not the change since the last update.
            _updated(item, roted.x, roted.y, 0, 0, anglefdeg, m_resizeFlags);
          }
        }
      }
    }

    public override void EndInteraction() {
      // clear up local data
      m_dragAnchor = null;
      Started = false;
    }
  }
}
