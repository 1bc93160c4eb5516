/*
 * Tracks which fold regions one document view has collapsed, as a set of region Ids laid over the
 * document's shared FoldData. From that set it maps text lines to visible lines and back, moves
 * the cursor over collapsed regions, and finds the next and previous visible regions, walking the
 * regions in start-line order. A change that collapses regions first moves the cursor out of
 * hidden lines through UpdateCursor, then raises the view's fold-changed event. Collapsed state is
 * saved and restored through StoredRegionState as positions in the region list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using FendaRen;
using FendaRen.Text;

namespace FendaRen.CodeFolding
{
  internal class FoldState
  {
    public FoldState(DocumentView _view)
    {
      m_docView = _view;
      m_foldData = _view.GetDocument().FoldData;
      m_foldedRegions = new HashSet<int>();
    }

    private void RaiseFoldChangeEvent()
    {
      m_docView.CancelSelection();
      if (m_docView != null && m_docView.OnFoldStateChanged.HasListeners)
      {
        m_docView.OnFoldStateChanged.Throw();
      }
    }

    /// <summary>
    /// Expands every collapsed region that hides the line and raises one event if anything changed.
    /// A region starting on the line is left alone, because its start is visible.
    /// </summary>
    public void UnfoldContainingRegions(int _lineNumber)
    {
      var ev = m_foldData.FindContainingRegions(_lineNumber);
      bool fold = false;
      foreach (FoldRegion fr in ev)
      {
        fold |= m_foldedRegions.Remove(fr.Id);
      }

      if (fold) RaiseFoldChangeEvent();
    }

    public bool ExpandRegion(int _foldId)
    {
      bool exp = m_foldedRegions.Remove(_foldId);
      if (exp) RaiseFoldChangeEvent();
      return exp;
    }

    /// <summary>
    /// HashSet.Add returns false when the region is already collapsed, so a repeated call neither
    /// moves the cursor nor raises an event.
    /// </summary>
    public bool CollapseRegion(int _foldId)
    {
      bool collapse = m_foldedRegions.Add(_foldId);
      if (collapse)
      {
        UpdateCursor();
        RaiseFoldChangeEvent();
      }
      return collapse;
    }

    public bool IsCollapsed(int _foldId)
    {
      return m_foldedRegions.Contains(_foldId);
    }

    /// <summary>
    /// True only for lines hidden inside a collapsed region; the start line of a collapsed region
    /// is visible and gives false.
    /// </summary>
    public bool IsCollapsedAtLine(int _lineNumber)
    {
      for (int ri = 0; ri < m_foldData.FoldRegions.Count; ++ri)
      {
        FoldRegion fr = m_foldData.FoldRegions[ri];
        if (_lineNumber <= fr.StartLine)
        {
          break;
        }

        if (_lineNumber <= fr.EndLine && m_foldedRegions.Contains(fr.Id))
        {
          return true;
        }
      }

      return false;
    }

    /// <summary>
    /// Nested regions are collapsed as well, so expanding an outer region later still shows its
    /// inner ones folded.
    /// </summary>
    public void FoldAll()
    {
      m_foldedRegions.Clear();
      foreach (FoldRegion fr in m_foldData.FoldRegions)
      {
        m_foldedRegions.Add(fr.Id);
      }
      UpdateCursor();
      RaiseFoldChangeEvent();
    }

    public void UnfoldAll()
    {
      m_foldedRegions.Clear();
      RaiseFoldChangeEvent();
    }

    public void ToggleFold(int _regionId)
    {
      if (m_foldedRegions.Contains(_regionId))
      {
        m_foldedRegions.Remove(_regionId);
      }
      else
      {
        m_foldedRegions.Add(_regionId);
        UpdateCursor();
      }
      RaiseFoldChangeEvent();
    }

    /// <summary>
    /// Acts only when the line is a region's start; end lines are ignored.
    /// </summary>
    public void ToggleFoldAtLine(int _textLine)
    {
      var sn = m_docView.GetDocument().TextBuffer.CurrentSnapshot;
      var sl = sn.GetLine(_textLine);
      if (sl != null)
      {
        FoldInfo fi = sl.FoldInfo;
        if (fi != null && fi.RegionStart)
        {
          ToggleFold(fi.Id);
        }
      }
    }

    /// <summary>
    /// Unlike ToggleFoldAtLine, this accepts a region's start line or its end line.
    /// </summary>
    public void UnfoldRegionAtLine(int _textLine)
    {
      var sn = m_docView.GetDocument().TextBuffer.CurrentSnapshot;
      var sl = sn.GetLine(_textLine);
      if (sl != null)
      {
        FoldInfo fi = sl.FoldInfo;
        if (fi != null)
        {
          ExpandRegion(fi.Id);
        }
      }
    }

    public FoldRegion GetFoldedRegionAtLine(int _textLine)
    {
      FoldRegion retVal = null;
      var sn = m_docView.GetDocument().TextBuffer.CurrentSnapshot;
      var sl = sn.GetLine(_textLine);
      if (sl != null)
      {
        FoldInfo fi = sl.FoldInfo;
        if (fi != null && fi.RegionStart && IsCollapsed(fi.Id))
        {
          retVal = m_foldData.GetRegion(fi.Id);
        }
      }
      return retVal;
    }

    public FoldRegion GetFoldedRegionEndAtLine(int _textLine)
    {
      var fr = m_foldData.GetRegionAtEndLine(_textLine);
      if (fr != null && IsCollapsed(fr.Id))
      {
        return fr;
      }
      return null;
    }

    /// <summary>
    /// Returns the first region starting after the line that no collapsed enclosing region hides;
    /// because the list is sorted, that is the nearest one. The start line of a collapsed region
    /// counts as visible.
    /// </summary>
    public FoldRegion GetNextRegion(int _line)
    {
      foreach (var fr in m_foldData.FoldRegions)
      {
        if (fr.StartLine > _line)
        {
          var contains = m_foldData.FindContainingRegions(fr.StartLine);
          if (!contains.Any(_cr => m_foldedRegions.Contains(_cr.Id))) // Skip regions within folded regions
          {
            return fr;
          }
        }
      }

      return null;
    }

    /// <summary>
    /// Walks the list backwards, so the nearest visible region starting before the line is
    /// returned.
    /// </summary>
    public FoldRegion GetPreviousRegion(int _line)
    {
      for (int ri = m_foldData.FoldRegions.Count - 1; ri >= 0; --ri)
      {
        var fr = m_foldData.FoldRegions[ri];
        if (fr.StartLine < _line)
        {
          var contains = m_foldData.FindContainingRegions(fr.StartLine);
          if (!contains.Any(_cr => m_foldedRegions.Contains(_cr.Id))) // Skip regions within folded regions
          {
            return fr;
          }
        }
      }

      return null;
    }

    public void UpdateCursor()
    {
      // Make sure cursor is not within a folded region
      int cursorLine = m_docView.CursorPos.Line;
      var lr = m_foldData.FindContainingRegions(cursorLine);
      int outermostStartLine = int.MaxValue;
      foreach (FoldRegion fr in lr)
      {
        if (IsCollapsed(fr.Id))
        {
          outermostStartLine = System.Math.Min(outermostStartLine, fr.StartLine);
        }
      }

      if (outermostStartLine != int.MaxValue)
      {
        int newLineLen = m_docView.GetDocument().GetLineLength(outermostStartLine, false);
        m_docView.CursorPos.Line = outermostStartLine;
        m_docView.CursorPos.Column = newLineLen;
      }
    }

    /// <summary>
    /// Moves one visible line per unit of delta and returns the resulting text line.
    /// </summary>
    internal int AdvanceCursorLine(int _currentLine, int _lineDelta)
    {
      Document doc = m_docView.GetDocument();
      var sn = doc.TextBuffer.CurrentSnapshot;
      int numLines = doc.GetLineCount();
      int crsLn = _currentLine;
      if (_lineDelta > 0)
      {
        while (crsLn < numLines - 1 && _lineDelta > 0)
        {
          var sl = sn.GetLine(crsLn);
          var fi = sl.FoldInfo;
          if (fi != null && fi.RegionStart && IsCollapsed(fi.Id))
          {
            FoldRegion sr = m_foldData.GetRegion(fi.Id);
            crsLn = sr.EndLine + 1;
            if (crsLn >= numLines)
            {
              crsLn = sr.StartLine;
            }
          }
          else
          {
            ++crsLn;
          }
          --_lineDelta;
        }
      }
      else if (_lineDelta < 0)
      {
        while (crsLn > 0 && _lineDelta < 0)
        {
          --crsLn;
          var sl = sn.GetLine(crsLn);
          var fi = sl.FoldInfo;
          // Moving up onto a collapsed region's end line jumps to its start, because the lines
          // after the start through the end are hidden.
          if (fi != null && !fi.RegionStart && IsCollapsed(fi.Id))
          {
            FoldRegion sr = m_foldData.GetRegion(fi.Id);
            crsLn = sr.StartLine;
          }
          ++_lineDelta;
        }
      }

      crsLn = MathHelper.Clamp(crsLn, 0, numLines - 1);

      return crsLn;
    }

    /// <summary>
    /// previousEnd skips collapsed regions nested inside one already counted. Example: collapsed
    /// 10–20, 12–15 and 30–33 give 10 + 3 = 13. A collapsed region inside an expanded one is still
    /// counted.
    /// </summary>
    public int GetHiddenLineCount()
    {
      int totalHiddenLines = 0;
      int previousEnd = -1;
      foreach (FoldRegion fr in m_foldData.FoldRegions)
      {
        if (fr.StartLine > previousEnd)
        {
          if (IsCollapsed(fr.Id))
          {
            totalHiddenLines += fr.LineCount;
            previousEnd = fr.EndLine;
          }
        }
      }
      return totalHiddenLines;
    }

    public int VisibleLineToTextLine(int _visibleLine) 
    {
      int textLine = _visibleLine;
      if (m_foldedRegions.Count == 0)
      {
        return textLine;
      }
      int coveredUpTo = 0;
      foreach(FoldRegion fr in m_foldData.FoldRegions)
      {
        if (textLine <= fr.StartLine)
        {
          break;
        }

        if (IsCollapsed(fr.Id) && fr.StartLine >= coveredUpTo)
        {
          textLine += fr.LineCount;
          coveredUpTo = fr.EndLine + 1;
        }
      }

      return textLine;
    }

    internal int TextLineToVisibleLine(int _textLine)
    {
      int visibleLine = _textLine;
      if (m_foldedRegions.Count == 0)
      {
        return visibleLine;
      }
      int coveredUpTo = -1;
      for (int ri = 0; ri < m_foldData.FoldRegions.Count; ++ri)
      {
        FoldRegion fr = m_foldData.FoldRegions[ri];
        if (_textLine <= fr.StartLine)
        {
          break;
        }

        if (IsCollapsed(fr.Id) && fr.StartLine > coveredUpTo)
        {
          coveredUpTo = fr.EndLine;

          if (_textLine > fr.EndLine)
          {
            visibleLine -= fr.LineCount;
          }
          else
          {
            visibleLine -= _textLine - fr.StartLine;
          }
        }
      }

      return visibleLine;
    }

    /// <summary>
    /// Stores positions in the sorted region list rather than Ids, because Ids come from a
    /// per-process counter. These positions match only while the document has the same regions in
    /// the same order.
    /// </summary>
    internal void StoreState()
    {
      var foldList = new List<int>();
      for (int ri = 0; ri < m_foldData.FoldRegions.Count; ++ri)
      {
        if (IsCollapsed(m_foldData.FoldRegions[ri].Id))
        {
          foldList.Add(ri);
        }
      }

      StoredRegionState.StoreFoldState(m_docView.GetDocument().SourceFile, foldList);
    }

    /// <summary>
    /// Takes list positions as written by StoreState. Out-of-range positions are skipped, and
    /// regions that are already collapsed stay collapsed.
    /// </summary>
    internal void ApplyStoredState(List<int> _regionStarts)
    {
      bool foldedSomething = false;
      foreach (int fr in _regionStarts)
      {
        var region = m_foldData.GetRegionByIndex(fr);
        if (region != null)
        {
          foldedSomething |= m_foldedRegions.Add(region.Id);
        }
      }

      if (foldedSomething)
      {
        UpdateCursor();
        RaiseFoldChangeEvent();
      }
    }

    private DocumentView m_docView;
    private FoldData m_foldData;
    private HashSet<int> m_foldedRegions;
  }
}
