/*
 * Keeps caller ids attached to document lines across edits by keying each entry on its snapshot
 * line object rather than its number. Deletions drop entries, LinesChanged renumbers them through
 * the current snapshot, and GetChanges reports the (line, id) list once after anything moved. When
 * the whole text is replaced, entries are rebound by their last known numbers.
 */
using System.Collections.Generic;
using FendaRen.Text;

#pragma warning disable CS0282

namespace FendaRen;

internal class TrackedLines
{
    public class LineRef
    {
        public int LineNumber;
        public int Id;
        public ITextSnapshotLine LineObj;

        public LineRef(int _lineNum, int _id, ITextSnapshotLine _lineObj)
        {
            LineNumber = _lineNum;
            Id = _id;
            LineObj = _lineObj;
        }
    }

    public TrackedLines(Document _doc)
    {
        m_document = _doc;
        m_trackedLines = new Dictionary<ITextSnapshotLine, LineRef>();
    }

    public void Set(List<LineId> _trackLines)
    {
        m_trackedLines.Clear();
        foreach (LineId lineId in _trackLines)
            Add(lineId);
    }

    /// <summary>
    /// Lines outside the current snapshot are rejected; since entries are keyed by line object, a
    /// second id on the same line replaces the first.
    /// </summary>
    public bool Add(LineId _lineId)
    {
        ITextSnapshot snapShot = m_document.TextBuffer.CurrentSnapshot;
        int line = _lineId.LineNum;
        if (line >= 0 && line < snapShot.LineCount) {
            ITextSnapshotLine snapshotLine = snapShot.GetLine(line);
            LineRef lineRef = new LineRef(line, _lineId.Id, snapshotLine);
            m_trackedLines[snapshotLine] = lineRef;

            return true;
        }

        return false;
    }

    /// <summary>
    /// Linear search by id; only the first match is removed, and the loop ends right after the
    /// removal.
    /// </summary>
    public bool Remove(int _id)
    {
        foreach(var kv in m_trackedLines) {
            LineRef lineRef = kv.Value;
            if (lineRef.Id == _id) {
                m_trackedLines.Remove(kv.Key);
                return true;
            }
        }
        return false;
    }

    public void LinesDeleted(ITextSnapshotLine[] _lines)
    {
        bool bChanged = false;
        foreach(ITextSnapshotLine snapshotLine in _lines) {
            bChanged |= m_trackedLines.Remove(snapshotLine);
        }

        m_bChanged |= bChanged;
    }

    public void LinesChanged(TextChangeInfo _change)
    {
        if (_change.LineDelta != 0) {
            int updatedFrom = _change.LineFrom;
            int updatedTo = _change.LineTo;

            foreach(var v in m_trackedLines.Values) {
                LineRef lineRef = v;
                int updatedLine = lineRef.LineNumber;
                if (updatedLine >= updatedFrom)
                    updatedLine += _change.LineDelta;

                int realLine = m_document.TextBuffer.CurrentSnapshot.GetLineNumber(lineRef.LineObj, updatedLine);
                if (realLine != lineRef.LineNumber) {
                    lineRef.LineNumber = realLine;
                    m_bChanged = true;
                }
            }
        }
    }

    /// <summary>
    /// Returns null when nothing changed since the last call; clearing the flag means each change
    /// is reported once.
    /// </summary>
    public List<LineId> GetChanges()
    {
        List<LineId> updateList = null;
        if (m_bChanged) {
            m_bChanged = false;

            updateList = new List<LineId>(m_trackedLines.Count);
            foreach (var lineRef in m_trackedLines.Values) {
                updateList.Add(new LineId(lineRef.LineNumber, lineRef.Id));
            }
        }

        return updateList;
    }

    public void DocumentTextReplaced()
    {
        // We need to update all the tracked lineobjects as all those have been destroyed
        if (m_trackedLines.Count > 0) {
            List<LineId> trackedLines = new List<LineId>(m_trackedLines.Count);
            foreach(var lineRef in m_trackedLines.Values) {
                trackedLines.Add(new LineId(lineRef.LineNumber, lineRef.Id));
            }

            // Set rebinds each id to whatever line object now sits at its old number; numbers
            // beyond the new line count are dropped by Add.
            Set (trackedLines);
            m_bChanged = true;
        }
    }


    private Dictionary<ITextSnapshotLine, LineRef> m_trackedLines;
    private Document m_document;
    /// <summary>
    /// Set by deletions, renumbering and text replacement; cleared by GetChanges.
    /// </summary>
    private bool m_bChanged;
}
