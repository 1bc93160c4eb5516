/*
 * Draws a straight line with the button's brush by rubber-banding. A press opens the editor
 * preview. Every move redraws the whole line from the press point to the mouse into the preview
 * image. Release closes the preview and commits the last drawn region. Holding the snap shortcut
 * (SHIFT by default) while drawing locks the end to horizontal, vertical or 45 degrees.
 */
using System;
using Core.CoreOS.Input;
using SolbeTec.Core.Utils;
using SolbeTec.Plugins.Attributes;
using SolbeTec.Plugins.CorePlugins.ImageEditor.Data;
using SolbeTec.Utils;

namespace SolbeTec.Plugins.CorePlugins.ImageEditor.Tools
{
  [FrameBasedInputDefault("SHIFT", "SnapLine", "Image Editor", "")]
  [ImageTool(30, ImageToolAttribute.eCategory.DRAW)]
  public sealed class LineTool : BaseTool
  {
    private bool m_BrushDown = false;
    private ipoint m_StartPos;
    private irect m_EditRect;
    private ipoint m_LastPos = new ipoint(-1, -1);
    private BitmapBrush m_CurrentBrush;
    private BitmapBrush m_PreviewBrush;
    private int m_HalfBrushWidth;
    private int m_HalfBrushHeight;
    private bool m_Commit;
    private bool m_Snap; // SHIFT held down to snap to 45 degree angles

    private const string SnapLine = "SnapLine";

    /// <summary>
    /// Image-sized alpha maps, reallocated only when the target size changes and cleared at each
    /// press; only m_AlphaFrame is passed to DrawLine.
    /// </summary>
    private Bitmap8 m_AlphaWritten = null;
    private Bitmap8 m_AlphaFrame = null;

    public override ToolKeybinding[] DefaultKeyBindings
    {
      get { return MakeKeyBinding("L"); }
    }

    public override string LocalisedName
    {
      get { return "ImageEditor_Tool_Line"; }
    }

    public override string IconFile
    {
      get { return "icon_IE_line.png"; }
    }

    public override string GetInfoMessage(ref string[] _retLocArgs)
    {
      _retLocArgs = new string[] { KeyboardShortcutManager.GetShortcut(SnapLine) };
      return "ImageEditor_LineTool_Info";
    }

    public override string ToolCursor
    {
      get { return "line_cursor"; }
    }

    public override bool StopAnimOnEdit
    {
      get { return true; }
    }

    public override EditResult MouseInputDown(float _px, float _py, int _buttonIndex, object _params = null)
    {
      if (-1 == _buttonIndex || m_BrushDown)
      {
        return null;
      }

      m_BrushDown = true;
      m_Commit = false;
      m_CurrentBrush = m_editor.GetBrush(_buttonIndex);
      m_HalfBrushWidth = m_CurrentBrush.Width / 2;
      m_HalfBrushHeight = m_CurrentBrush.Height / 2;
      ipoint topLeft = new ipoint((int)Math.Floor(_px) - m_HalfBrushWidth, (int)Math.Floor(_py) - m_HalfBrushHeight);
      m_EditRect = new irect(topLeft.x, topLeft.y, m_HalfBrushWidth, m_HalfBrushHeight, true);

      // Copy brush for display purposes
      var displayBrush = new Bitmap32(m_CurrentBrush.Width, m_CurrentBrush.Height, null);
      Colour drawCol = new Colour(m_editor.GetDrawColour(_buttonIndex));
      // Preview alpha is the draw colour's alpha minus one, clamped to 0..128: 255 gives 128, 50
      // gives 49, and 0 gives 0.
      var alpha = Math.Max(0, Math.Min(drawCol.alpha - 1, 128));

      displayBrush.CopyFrom(m_CurrentBrush.Bitmap);
      displayBrush.SetAlpha(255, alpha);
      displayBrush.Invert(true);
      displayBrush.SetAlpha(255, alpha);
      displayBrush.Invert(true);
      m_PreviewBrush = new BitmapBrush(m_CurrentBrush.Width, m_CurrentBrush.Height, displayBrush.Data);

      m_editor.PreviewBegin();

      int w = m_editor.TargetImage.Width;
      int h = m_editor.TargetImage.Height;
      if (m_AlphaFrame == null || m_AlphaFrame.Width != w || m_AlphaFrame.Height != h)
      {
        m_AlphaFrame = new Bitmap8(w, h);
      }
      if (m_AlphaWritten == null || m_AlphaWritten.Width != w || m_AlphaWritten.Height != h)
      {
        m_AlphaWritten = new Bitmap8(w, h);
      }

      m_AlphaWritten.Clear();
      m_AlphaFrame.Clear();

      m_StartPos = new ipoint((int)Math.Floor(_px), (int)Math.Floor(_py));
      // Runs the move path at the press point so the preview can show the line's first dab.
      // m_LastPos is set only afterwards, so that call compares against the previous stroke's end
      // point.
      MouseInputMove(_px, _py);
      m_LastPos = new ipoint(m_StartPos);
      return null;
    }

    public override EditResult MouseInputMove(float _px, float _py, object _params = null)
    {
      if (m_BrushDown)
      {
        int px = (int)Math.Floor(_px);
        int py = (int)Math.Floor(_py);
        // Redraws only when the floored position has changed since the last redraw.
        if (m_Commit || 0 < Math.Abs(px - m_LastPos.x) || 0 < Math.Abs(py - m_LastPos.y))
        {
          Vector2 totalMouseDrag = new Vector2(px - m_StartPos.x, py - m_StartPos.y);
          // Snapping first projects the drag onto a 45-degree diagonal using the longer axis, then
          // flattens any axis whose real drag is under half the projected one. From (0,0) to
          // (10,3), py becomes 10, then 3 < 10/2 sets py to 0, giving a horizontal line. A drag to
          // (10,8) stays at (10,10).
          if (m_Snap)
          {
            if (Math.Abs(totalMouseDrag.X) < Math.Abs(totalMouseDrag.Y))
            {
              px = (int)Math.Floor(m_StartPos.x + Math.Sign(totalMouseDrag.X) * Math.Abs(totalMouseDrag.Y));
            }
            else
            {
              py = (int)Math.Floor(m_StartPos.y + Math.Sign(totalMouseDrag.Y) * Math.Abs(totalMouseDrag.X));
            }
            // if the mouse hasn't really been dragged in the other direction, it should snap to that
            if (Math.Abs(totalMouseDrag.X) < Math.Abs(px - m_StartPos.x) / 2)
            {
              px = m_StartPos.x;
            }
            if (Math.Abs(totalMouseDrag.Y) < Math.Abs(py - m_StartPos.y) / 2)
            {
              py = m_StartPos.y;
            }
            // update so clicks work properly.
            totalMouseDrag.X = px - m_StartPos.x;
            totalMouseDrag.Y = py - m_StartPos.y;
          }

          int minX = Math.Min(px, m_StartPos.x);
          int minY = Math.Min(py, m_StartPos.y);
          int maxX = Math.Max(px, m_StartPos.x);
          int maxY = Math.Max(py, m_StartPos.y);
          // The bounding box of the whole line from the press point, grown by half the brush plus
          // one pixel on the far side.
          irect drawingRegion = new irect(minX - m_HalfBrushWidth, minY - m_HalfBrushHeight, maxX + m_HalfBrushWidth + 1, maxY + m_HalfBrushHeight + 1, false);
          m_EditRect = ImageUtils.MergeRects(drawingRegion, m_EditRect);

          m_editor.PreviewUpdateBegin();
          var image = m_editor.PreviewImage;
          var selectionMask = m_editor.SelectionMask;

          // a line's pixels may cross over themselves but we only want to draw
          // once per pixel
          if (m_AlphaFrame != null)
          {
            // Cleared on every redraw because the preview line is drawn again in full from the
            // press point, not appended.
            m_AlphaFrame.ClearRegion(0, drawingRegion);
          }

          bool draw = m_editor.PreviewImage.DrawLine(m_StartPos, new ipoint(px, py),
            m_CurrentBrush.Bitmap, m_AlphaFrame, selectionMask, true);

          // m_EditRect ends up as just this redraw's region, or empty when nothing was drawn. That
          // value goes to PreviewUpdateEnd and to the commit on release.
          m_EditRect = new irect();

          if (draw)
          {
            m_EditRect = drawingRegion;
          }

          m_editor.PreviewUpdateEnd(m_EditRect);

          m_LastPos.x = px;
          m_LastPos.y = py;
        }

      }
      return null;
    }

    public override EditResult MouseInputUp(float _px, float _py, int _buttonIndex, object _params = null)
    {
      if (-1 == _buttonIndex)
      {
        return null;
      }
      if (m_BrushDown)
      {
        // Closes the preview before committing the last redraw's rect, and clears m_Snap so the
        // next line starts unsnapped.
        m_Commit = true;
        m_editor.PreviewEnd();
        m_editor.CommitBitmapEdit(m_EditRect);
        m_BrushDown = false;
        m_Snap = false;
      }
      return null;
    }

    /// <summary>
    /// Snap switches on only when the shortcut goes down while a line is being drawn;
    /// KeyboardInputUp switches it off once the shortcut is no longer held.
    /// </summary>
    public override EditResult KeyboardInputDown(Key _key, uint _scanCode, KeyModifiers _modifiers, bool _repeat, object _params = null)
    {
      if (KeyboardShortcutManager.IsActionDown(m_editor, SnapLine) && m_BrushDown)
      {
        m_Snap = true;
      }
      return null;
    }


    public override EditResult KeyboardInputUp(Key _key, uint _scanCode, object _params = null)
    {
      if (!KeyboardShortcutManager.IsActionDown(m_editor, SnapLine))
      {
        m_Snap = false;
      }
      return null;
    }
  }
}
