/*
 * Tracks a dragged rectangle over node windows and changes their selection as it moves. Each
 * Update normalises the fixed start and moving end into a box, then flips every window whose
 * content centre falls inside it. Only windows it flipped itself are flipped back when the box
 * leaves them.
 */
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets.GMLVisual;
using SolbeTec.Plugins.CorePlugins.DnD.Gadgets;

namespace SolbeTec.Plugins.CorePlugins.DnD.Utils
{
  internal class SelectionRectangle
  {
    public point Start
    {
      get
      {
        // Taking the minimum of both corners gives the top-left, so dragging up or left still
        // yields a positive size. For example, start (50,40) and end (10,20) give Start (10,20),
        // End (50,40) and Width 40.
        return new point(
          System.Math.Min(m_start.x, m_end.x),
          System.Math.Min(m_start.y, m_end.y));
      }
    }
    public point End
    {
      get
      {
        return new point(
          System.Math.Max(m_start.x, m_end.x),
          System.Math.Max(m_start.y, m_end.y));
      }
    }

    public float Width
    {
      get { return End.x - Start.x; }
    }

    public float Height
    {
      get { return End.y - Start.y; }
    }

    public bool DeselectMode { get; set; }

    private readonly IList<DnDNodeWindow> m_windows;
    private readonly IList<DnDNodeWindow> m_selections = new List<DnDNodeWindow>();
    private readonly point m_start;
    private point m_end;

    public SelectionRectangle (IList<DnDNodeWindow> _windows, point _start, bool _deselectMode)
    {
      DeselectMode = _deselectMode;
      m_windows = _windows;
      m_start = _start;
    }

    public void Update (point _pt)
    {
      m_end = _pt;

      point start = Start;
      rect sRect = new rect(start.x, start.y, Width, Height, true);

      foreach (DnDNodeWindow window in m_windows)
      {
        if (sRect.Contains(window.RelativeContentRect.Centre()))
        {
          // A window is recorded only when this drag changes it, so one already in the target
          // state keeps that state after the box moves off it.
          if (window.IsSelected == DeselectMode)
          {
            m_selections.Add(window);
            window.IsSelected = !DeselectMode;
          }
        }
        else if (window.IsSelected != DeselectMode)
        {
          if (m_selections.Contains(window))
          {
            m_selections.Remove(window);
            window.IsSelected = DeselectMode;
          }
        }
      }
    }
  }
}
