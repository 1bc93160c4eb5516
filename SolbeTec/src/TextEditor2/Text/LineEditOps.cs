using System.Collections.Generic;

namespace SolbeTec.TextEditor2.Text
{
    /// <summary>
    /// A line split at a column. Done forward it splits the line there; inverted (recorded by a
    /// join) it joins the line with the next one.
    /// </summary>
    public class LineSplitOp : TextEditOp
    {
        public int Column { get; }

        public LineSplitOp(bool _bInverse, int _line, int _column) : base(_line, _bInverse)
        {
            Column = _column;
        }

        public override void Execute(TextBuffer _buffer, bool _bRedo)
        {
            if (m_bInverse != _bRedo) {
                _buffer.SplitLine(Line, Column);
            } else {
                _buffer.JoinLines(Line);
            }
        }

        public override TextPos GetEndPos() {
            if (m_bInverse) {
                return new TextPos(Line, Column);
            }
            return new TextPos(Line + 1, 0);
        }

        public override TextPos GetStartPos() {
            return new TextPos(Line, Column);
        }

        public override string ToString() {
            string sType = m_bInverse ? "Line Join" : "Line Split";
            return string.Format("{0}:Line:{1} Pos:{2}", sType, Line, Column);
        }
    };

    /// <summary>
    /// Whole lines inserted at a line index. Done forward it inserts them; inverted (recorded by a
    /// delete) it removes them again.
    /// </summary>
    public class LineInsertOp : TextEditOp
    {
        public IReadOnlyList<string> Lines { get; }

        public LineInsertOp(bool _bInverse, int _line, IReadOnlyList<string> _lines) : base(_line, _bInverse)
        {
            Lines = _lines;
        }

        public override void Execute(TextBuffer _buffer, bool _bRedo)
        {
            if (m_bInverse != _bRedo) {
                _buffer.InsertLines(Line, Lines);
            } else {
                _buffer.DeleteLines(Line, Lines.Count);
            }
        }

        public override TextPos GetEndPos() {
            if (m_bInverse) {
                return new TextPos(Line, 0);
            }
            return new TextPos(Line + Lines.Count, 0);
        }

        public override TextPos GetStartPos() {
            return new TextPos(Line, 0);
        }

        public override string ToString() {
            string sType = m_bInverse ? "Lines Delete" : "Lines Insert";
            return string.Format("{0}:Line:{1} Count:{2}", sType, Line, Lines.Count);
        }
    };
}
