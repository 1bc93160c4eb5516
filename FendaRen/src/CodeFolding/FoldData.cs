/*
 * Keeps the document's fold regions sorted by start line and ties each region to the snapshot line
 * objects at its start and end, so the region can follow edits. Update rebuilds the list from
 * region definitions. It reuses any region whose start line object is unchanged, so that region
 * keeps its Id and any collapsed state keyed on that Id. LinesDeleted drops regions whose tagged
 * lines vanish, and LinesChanged then recomputes line numbers from the line objects. The lookups
 * read the sorted list, and FindContainingRegions relies on that order to stop early.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FendaRen;
using FendaRen.Config;
using FendaRen.Text;

namespace FendaRen.CodeFolding
{
  internal class FoldData
  {
    /// <summary>
    /// Set true at the start of every Update call, even when no regions are given.
    /// </summary>
    public bool Ready
    {
      get;
      private set;
    }

    public List<FoldRegion> FoldRegions
    {
      get
      {
        return m_foldRegions;
      }
    }

    public FoldData(Document _doc)
    {
      m_document = _doc;
      m_foldRegions = new List<FoldRegion>();
    }

    public void Update(List<CodeDefinition.RegionDef> _regions)
    {
      Ready = true;
      var sn = m_document.TextBuffer.CurrentSnapshot;
      int lineCount = sn.LineCount;
      List<FoldRegion> newFoldRegions = new List<FoldRegion>();
      if (_regions != null)
      {
        _regions.Sort((_a, _b) => {
          return _a.CompareTo(_b);
        });

        // ri tracks pr's position in the sorted list and also counts skipped entries, so
        // _regions[ri + 1] is always pr's successor.
        int ri = -1;
        foreach (var pr in _regions)
        {
          ri++;
          if (pr.StartLine < 0 || pr.StartLine >= lineCount || pr.EndLine < 0 || pr.EndLine >=lineCount)  // File changed since FindTextColourSpans was run
          {
            continue;
          }

          if (ri < _regions.Count - 1)
          {
            CodeDefinition.RegionDef nextRegion = _regions[ri + 1];
            // A region ending on the line where the next one begins is shortened by one, so that
            // line carries only the next region's start tag; e.g. 10–20 followed by 20–30 becomes
            // 10–19. This edits the caller's definition.
            if (nextRegion.StartLine == pr.EndLine)
            {
              --pr.EndLine;
            }
            // A partial overlap cannot nest, so this region is left out; e.g. 10–20 against a next
            // region of 15–25.
            if (nextRegion.StartLine < pr.EndLine && nextRegion.EndLine > pr.EndLine)
            {
              continue;
            }
          }

          // Regions whose end is not after their start have nothing to hide and are dropped.
          if (pr.EndLine > pr.StartLine)
          {
            var startLnObj = sn.GetLine(pr.StartLine);
            var endLnObj = sn.GetLine(pr.EndLine);
            // Matching on the line object rather than the number lets a region survive edits above
            // it that shift line numbers. The match is removed from the old list so it is used
            // once, and whatever remains afterwards has disappeared.
            int fi = m_foldRegions.FindIndex(reg => reg.StartLineObject == startLnObj);
            if (fi == -1)
            {
              FoldRegion fr = new FoldRegion(pr.StartLine, pr.Tag);
              fr.EndLine = pr.EndLine;
              fr.StartLineObject = startLnObj;
              fr.EndLineObject = endLnObj;
              newFoldRegions.Add(fr);
            }
            else
            {
              FoldRegion oldReg = m_foldRegions[fi];
              oldReg.StartLine = pr.StartLine;
              oldReg.EndLine = pr.EndLine;
              oldReg.EndLineObject = endLnObj;
              oldReg.Tag = pr.Tag;
              newFoldRegions.Add(oldReg);
              m_foldRegions.RemoveAt(fi);
            }
          }
        }
      }

      foreach (FoldRegion reg in m_foldRegions)  // Any left in the list are folded regions that have disappeared, so clear out their fold info on the text lines
      {
        reg.StartLineObject = null;
        reg.EndLineObject = null;
      }

      // Restores start-line order, which FindContainingRegions and FoldState's line mapping depend
      // on.
      m_foldRegions = newFoldRegions;
      m_foldRegions.Sort((_a, _b) => {
        return _a.CompareTo(_b);
      });
    }

    public List<FoldRegion> FindContainingRegions(int _lineNumber) 
    {
      List<FoldRegion> ret = new List<FoldRegion>(m_foldRegions.Count);

      for (int ri = 0; ri < m_foldRegions.Count; ++ri)
      {
        FoldRegion fr = m_foldRegions[ri];
        if (_lineNumber <= fr.StartLine)
        {
          break; // sorted lists
        }

        if (_lineNumber <= fr.EndLine)
        {
          ret.Add(fr);
        }
      }

      return ret;
    }

    public FoldRegion GetRegion(int _regionId)
    {
      return m_foldRegions.Find(_fr => _fr.Id == _regionId);
    }

    public FoldRegion GetRegionAtLine(int _regionStart)
    {
      return m_foldRegions.Find(_fr => _fr.StartLine == _regionStart);
    }
    
    public FoldRegion GetRegionAtEndLine(int _regionEnd)
    {
      return m_foldRegions.Find(_fr => _fr.EndLine == _regionEnd);
    }
    
    /// <summary>
    /// Out-of-range indices, including negative ones, give null rather than throwing.
    /// </summary>
    public FoldRegion GetRegionByIndex(int _regionIx)
    {
      if (_regionIx >= 0 && _regionIx < m_foldRegions.Count)
      {
        return m_foldRegions[_regionIx];
      }
      return null;
    }

    /// <summary>
    /// Deleting either end line removes the whole region. Clearing both line objects first also
    /// removes the region's tag from the line that survives.
    /// </summary>
    public void LinesDeleted(ITextSnapshotLine[] _lines)
    {
      foreach (ITextSnapshotLine sl in _lines)
      {
        FoldInfo fi = sl.FoldInfo;
        if (fi != null)
        {
          FoldRegion reg = GetRegion(fi.Id);
          if (reg != null)
          {
            reg.StartLineObject = null;
            reg.EndLineObject = null;
            m_foldRegions.Remove(reg);
          }
        }
      }
    }

    /// <summary>
    /// Line numbers are recomputed only when the line count changed. This relies on every listed
    /// region still having both line objects set.
    /// </summary>
    internal void LinesChanged(TextChangeInfo _change)
    {
      if (_change.LineDelta != 0)
      {
        var sn = m_document.TextBuffer.CurrentSnapshot;
        foreach (FoldRegion fr in m_foldRegions)
        {
          fr.StartLine = sn.GetLineNumber(fr.StartLineObject);
          fr.EndLine = sn.GetLineNumber(fr.EndLineObject);
        }
      }
    }

    private List<FoldRegion> m_foldRegions;

    Document m_document;
  }
}
