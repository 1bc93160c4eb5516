/*
 * Holds a fold region's line range and tag plus the snapshot lines at its two ends. Assigning
 * either line writes a FoldInfo carrying the region's Id onto it, marked as start or end, and
 * removes that tag from the line it replaces.
 */
using FendaRen.Text;

namespace FendaRen.CodeFolding
{
  public class FoldRegion
  {
    public int StartLine;
    public int EndLine;
    public string Tag;

    /// <summary>
    /// Assigned from a static counter in the constructor, so each region built in the process gets
    /// a distinct Id.
    /// </summary>
    public int Id;

    public ITextSnapshotLine StartLineObject
    {
      get
      {
        return m_startLineObject;
      }
      set
      {
        if (value != m_startLineObject)
        {
          // The old line's tag is cleared only if it still belongs to this region, so a tag
          // another region wrote there later is kept.
          if (m_startLineObject != null && m_startLineObject.FoldInfo != null && m_startLineObject.FoldInfo.Id == Id)
          {
            m_startLineObject.FoldInfo = null;
          }
          m_startLineObject = value;
          if (m_startLineObject != null)
          {
            m_startLineObject.FoldInfo = new FoldInfo(Id, true);
          }
        }
      }
    }
    
    public ITextSnapshotLine EndLineObject
    {
      get
      {
        return m_endLineObject;
      }
      set
      {
        // This also runs for the same line when its tag no longer carries this Id, so assigning
        // that line again restores the end tag.
        if (value != m_endLineObject || m_endLineObject?.FoldInfo?.Id != Id)
        {
          if (m_endLineObject != null && m_endLineObject.FoldInfo != null && m_endLineObject.FoldInfo.Id == Id)
          {
            m_endLineObject.FoldInfo = null;
          }
          m_endLineObject = value;
          if (m_endLineObject != null)
          {
            m_endLineObject.FoldInfo = new FoldInfo(Id, false);
          }
        }
      }
    }

    private ITextSnapshotLine m_startLineObject;
    private ITextSnapshotLine m_endLineObject;

    /// <summary>
    /// Counts the lines hidden when the region is collapsed, since the start line stays visible; a
    /// region from 10 to 14 gives 4.
    /// </summary>
    public int LineCount
    {
      get
      {
        return EndLine - StartLine;
      }
    }

    public FoldRegion(int _startLine, string _tag)
    {
      StartLine = _startLine;
      Tag = _tag;

      Id = ms_foldId;
      ++ms_foldId;
    }

    public int CompareTo(FoldRegion _other)
    {
      return StartLine - _other.StartLine;
    }

    private static int ms_foldId = 0;
  }
}
