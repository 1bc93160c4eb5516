/*
 * Holds the document as a list of line objects, each with its text and the length of its line
 * break, and applies every edit to them. Most mutating methods refuse to change read-only lines.
 * While RecordEdits is on, each records an operation on the owner's edit stack that can reverse
 * the change, then changes the lines and reports the change to LinesChanged. LinesChanged widens
 * the owner's shared change range and drops the cached full text, which GetText rebuilds on
 * demand. Line removals are announced through the owner before the lines leave the list.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text;

namespace FendaRen.Text.TextBuffer
{
    public class TextSnapshot : ITextSnapshot
    {
        /// <summary>Enable or suspend recording edits on the EditStack.</summary>
        internal bool RecordEdits
        {
            // The owner turns this off during undo and redo, so replayed operations are not
            // recorded again.
            get; set;
        } = true;

        /// <summary>
        /// Starts true so that the first GetText builds the cache.
        /// </summary>
        private bool isDirty = true;

        public TextSnapshot(TextBuffer _owner, string _text)
        {
            // Initialise new instance.
            m_owner = _owner;

            // Create lines
            IReadOnlyList<Span> spans = LineParser.GetLineSpans(_text);
            m_lines = new List<TextSnapshotLine>(spans.Count);
            for (int i = 0; i < spans.Count; ++i)
            {
                Span line = spans[i];
                string text = (line.Length > 0) ? _text.Substring(line.Start, line.Length) : "";
                m_lines.Add(new TextSnapshotLine(text, line.LineFeedLength));
            }
            // Text with no spans still gets one empty line, so a new snapshot never has zero
            // lines.
            if (spans.Count == 0) m_lines.Add(new TextSnapshotLine(string.Empty, 0));
        }

        public ITextBuffer TextBuffer
        {
            get { return this.m_owner; }
        }

        public IEnumerable<ITextSnapshotLine> Lines
        {
            get
            {
                return m_lines;
            }
        }

        public ITextSnapshotLine GetLine(int line)
        {
            if (line >= 0 && line < m_lines.Count)
            {
                return m_lines[line];
            }
            return null;
        }

        public int LineCount
        {
            get { return m_lines.Count; }
        }

        public int Length
        {
            get
            {
                return 0;
            }
        }

        public int GetLineNumber(ITextSnapshotLine _lineObj)
        {
            return m_lines.IndexOf((TextSnapshotLine)_lineObj);
        }

        public int GetLineNumber(ITextSnapshotLine _lineObj, int _lineNumEstimate)
        {
            // The estimate is clamped into range, then lines are checked at growing distances,
            // above before below. For example, an estimate of 5 for a line at index 3 checks 5, 4
            // and 6, then finds 3. Returns -1 when the object is not in the list.
            int lineNum = -1;
            int nearLine = _lineNumEstimate;
            if (nearLine < 0) nearLine = 0;
            else if (nearLine >= LineCount) nearLine = LineCount - 1;

            if (m_lines[nearLine] == _lineObj)
            {
                return nearLine;
            }
            else
            {
                int maxDist = 1;
                int linesAbove = nearLine;
                int linesBelow = LineCount - nearLine;
                while (maxDist <= Math.Max(linesAbove, linesBelow))
                {
                    if (maxDist <= linesAbove && m_lines[nearLine - maxDist] == _lineObj)
                    {
                        lineNum = nearLine - maxDist;
                        break;
                    }
                    else if (maxDist < linesBelow && m_lines[nearLine + maxDist] == _lineObj)
                    {
                        lineNum = nearLine + maxDist;
                        break;
                    }
                    ++maxDist;
                }
            }

            return lineNum;
        }

        public string GetText()
        {
            // The text is rebuilt only after a change; the result stays cached in fullText until
            // LinesChanged clears it.
            if (isDirty) {
                // Compute the size.
                int len = 0;
                for (int i = 0; i < m_lines.Count; ++i)
                {
                    len += m_lines[i].Length + m_lines[i].LineFeedLength;
                }

                if (len == 0)
                {
                    fullText = string.Empty;
                }
                else {
                    var cb = new StringBuilder(len);
                    for (int i = 0; i < m_lines.Count; ++i)
                    {
                        TextSnapshotLine line = m_lines[i];
                        cb.Append(line.GetText());
                        // Only the break length is stored, so length 1 is written as '\n' and
                        // length 2 as "\r\n". Length 0, normally on the last line, writes no
                        // break.
                        if (line.LineFeedLength == 1)
                        {
                            cb.Append('\n');
                        }
                        else if (line.LineFeedLength == 2)
                        {
                            cb.Append("\r\n");
                        }
                    }

                    fullText = cb.ToString();
                }
                isDirty = false;
            }

            return fullText;
        }

        private void LinesChanged(int _lineFrom, int _lineCount, int _linesInserted = 0)
        {
            TextChangeInfo changes = m_owner.ChangeInfo;
            int lineTo = _lineFrom + _lineCount;
            // A negative LineFrom means no range yet, so the first change sets the range outright.
            // Later changes extend it, and inserted lines also push the old end down. For example,
            // a recorded range [2,4) followed by 3 lines inserted at 1 becomes [1,7).
            if (changes.LineFrom < 0)
            {
                changes.LineFrom = _lineFrom;
                changes.LineTo = lineTo;
            }
            else
            {
                if (_lineFrom < changes.LineFrom) changes.LineFrom = _lineFrom;
                if (_linesInserted > 0)
                {
                    changes.LineTo = Math.Max(changes.LineTo + _linesInserted, lineTo);
                }
                else if (lineTo > changes.LineTo) changes.LineTo = lineTo;
            }
            isDirty = true;
            fullText = null;
        }

        internal void Delete(TextPos _pos, int _length)
        {
            if (_pos.Line >= m_lines.Count) return;             // invalid line, don't do anything
            TextSnapshotLine line = m_lines[_pos.Line];
            if (line.ReadOnly) return;                          // can't delete read-only lines

            // Deletion never crosses the line break: the length is cut to what remains after the
            // column. For example, deleting 10 at column 3 of a 5-character line removes 2.
            int lineLen = line.Length - _pos.Column;
            if (_length > lineLen) _length = lineLen;           // Delete to the end of the line at most
            if (_length > 0)
            {
                string txt = m_lines[_pos.Line].Delete(_pos.Column, _length);
                // Recorded after deleting, because the op needs the removed text. It is an inverse
                // insert, so undo puts that text back.
                if (RecordEdits) {
                    TextEditOp op = new TextInsertOp(_bInverse: true, _pos.Line, _pos.Column, txt);
                    m_owner.EditStack.RecordEdit(op);
                }
                LinesChanged(_pos.Line, 1);
            }
        }

        internal void Insert(TextPos _pos, string _text)
        {
            TextSnapshotLine line = m_lines[_pos.Line];
            if (line.ReadOnly) return;      // can't insert text into a read-only line
            // Recorded before the change; PushInsert may merge it into the buffered typing.
            if (RecordEdits) {
                m_owner.EditStack.PushInsert(_pos, _text);
            }
            line.Insert(_pos.Column, _text);
            LinesChanged(_pos.Line, 1);
        }

        internal void JoinLines(int _line0)
        {
            // Append second line to first line and remove second line
            TextSnapshotLine line0 = m_lines[_line0];
            TextSnapshotLine line1 = m_lines[_line0 + 1];
            if (line0.ReadOnly || line1.ReadOnly) return;             // Can't join with readonly lines

            int position = line0.Length;
            line0.Insert(line0.Length, line1.GetText());
            // The joined line takes the second line's break, so joining the last two lines leaves
            // no trailing break.
            line0.LineFeedLength = line1.LineFeedLength;

            m_owner.RaiseLineDeletedEvent(_line0 + 1, new ITextSnapshotLine[] { m_lines[_line0 + 1] });
            m_lines.RemoveAt(_line0 + 1);
            if (RecordEdits) {
                // The inverse split at the first line's old length lets undo split the line back
                // at the join point.
                TextEditOp op = new LineSplitOp(_bInverse: true, _line0, position);
                m_owner.EditStack.RecordEdit(op);
            }
            LinesChanged(_line0, 1);
        }

        internal void SplitLine(int _line, int _position)
        {
            TextSnapshotLine line0 = m_lines[_line];
            if (line0.ReadOnly) return;                 // Can't split a read-only line

            var line1 = line0.Split(_position);
            m_lines.Insert(_line + 1, line1);
            if (RecordEdits) {
                TextEditOp op = new LineSplitOp(_bInverse: false, _line, _position);
                m_owner.EditStack.RecordEdit(op);
            }
            // The changed range covers the split line and the new line, with one line counted as
            // inserted.
            LinesChanged(_line, 2, 1);
        }

        internal void DeleteLines(int _lineStart, int _count)
        {
            if (RecordEdits)
            {
                string[] delLines = new string[_count];
                // Line texts are captured before removal so that undo can reinsert them.
                for (int i = 0; i < _count; ++i) delLines[i] = m_lines[i + _lineStart].GetText();
                TextEditOp op = new LineInsertOp(_bInverse: true, _lineStart, delLines);
                m_owner.EditStack.RecordEdit(op);
            }
            m_owner.RaiseLineDeletedEvent(_lineStart, m_lines.GetRange(_lineStart, _count).ToArray());
            m_lines.RemoveRange(_lineStart, _count);
            // The new last line loses its break, so the text has no trailing line break.
            if (m_lines.Any()) m_lines.Last().LineFeedLength = 0;
            LinesChanged(_lineStart, 1);
        }

        internal void InsertLines(int _line, IReadOnlyList<string> _lines)
        {
            if (RecordEdits)
            {
                TextEditOp op = new LineInsertOp(_bInverse: false, _line, _lines);
                m_owner.EditStack.RecordEdit(op);
            }
            int insPos = _line;
            bool append = (insPos == m_lines.Count);
            for (int i = 0; i < _lines.Count; ++i)
            {
                // Each new line gets the platform line-break length; the last line of the list is
                // then cleared again.
                m_lines.Insert(insPos + i, new TextSnapshotLine(_lines[i], Environment.NewLine.Length));
            }

            if (m_lines.Any()) m_lines.Last().LineFeedLength = 0;

            // When appending after the last line, the former last line needs a break and the
            // change range starts there. For example, inserting 2 lines into a 3-line text reports
            // LinesChanged(2, 3, 3).
            if (insPos - 1 >= 0 & append)
            {
                m_lines[insPos - 1].LineFeedLength = Environment.NewLine.Length;       // Insert always causes a new line at the end
                LinesChanged(_line - 1, _lines.Count + 1, _lines.Count + 1);
            }
            else
            {
                LinesChanged(_line, _lines.Count, _lines.Count);
            }
        }

        //
        // Data
        //
        readonly List<TextSnapshotLine> m_lines;
        readonly TextBuffer m_owner;
        string fullText;
       
    }

    
}
