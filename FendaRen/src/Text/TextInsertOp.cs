/*
 * Defines three undoable operations stored in edit groups: inline text insert, whole-line insert
 * and line split. Each carries an inverse flag that turns it into a delete, a line delete or a
 * join. Execute compares that flag with the redo direction, so one object performs the forward
 * change on redo and the opposite change on undo. The start and end positions give where the
 * change begins and ends in each case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FendaRen.Text.TextBuffer;

namespace FendaRen.Text
{
    public class TextInsertOp : TextEditOp
    {
        public int Pos;
        public string Text;

        /// <summary>
        /// Perform an insert or delete at the specified _Pos.
        /// </summary>
        /// <param name="_bInverse">If set, this is a delete, if not it's an insert</param>
        public TextInsertOp(bool _bInverse, int _line, int _pos, string _text)
            : base(_line, _bInverse)
        {
            Pos = _pos;
            Text = _text;
        }

        public override void Execute(TextSnapshot _buffer, bool _bRedo)
        {
            TextPos pos = new TextPos(Line, Pos);
            // Insert runs when exactly one of the inverse flag and redo is set. A plain insert
            // inserts on redo and deletes on undo, while a recorded delete reinserts its text on
            // undo.
            if (m_bInverse != _bRedo) _buffer.Insert(pos, Text);
            else _buffer.Delete(pos, Text.Length);
        }

        public override TextPos GetEndPos()
        {
            // For a delete, the end is at Pos and the start is after the removed text.
            if (m_bInverse) return new TextPos(Line, Pos);
            return new TextPos(Line, Pos + Text.Length);
        }
        public override TextPos GetStartPos()
        {
            if (!m_bInverse) return new TextPos(Line, Pos);
            return new TextPos(Line, Pos + Text.Length);
        }

        public override string ToString()
        {
            string type = m_bInverse ? "Text Delete" : "Text Insert";
            return string.Format("{0}:Line:{1} Pos:{2} Len:{3}", 
                type, Line, Pos, this.Text.Length);
        }
    };

    class LineInsertOp : TextEditOp
    {
        public IReadOnlyList<string> TextLines { get; }

        public LineInsertOp(bool _bInverse, int _line, IReadOnlyList<string> _lines)
            : base(_line, _bInverse)
        {
            this.TextLines = _lines;
        }
        public override void Execute(TextSnapshot _buffer, bool _bRedo)
        {
            if (m_bInverse != _bRedo) _buffer.InsertLines(Line, TextLines);
            else _buffer.DeleteLines(Line, TextLines.Count);
        }

        public override TextPos GetEndPos()
        {
            if (m_bInverse) return new TextPos(Line,0);
            // Uses the last line's length, so TextLines must not be empty.
            return new TextPos(Line + TextLines.Count, TextLines[TextLines.Count - 1].Length);
        }
        public override TextPos GetStartPos()
        {
            if (!m_bInverse) return new TextPos(Line, 0);
            return new TextPos(Line + TextLines.Count, TextLines[TextLines.Count - 1].Length);
        }

        public override string ToString()
        {
            string type = m_bInverse ? "Line Delete" : "Line Insert";
            return string.Format("{0}:Line:{1} Count:{2}", type, Line, TextLines.Count);
        }
    };

    class LineSplitOp : TextEditOp
    {
        public int Pos;
        public LineSplitOp(bool _bInverse, int _line, int _pos)
            : base(_line, _bInverse)
        {
            Pos = _pos;
        }
        public override void Execute(TextSnapshot _buffer, bool _bRedo)
        {
            // Undoing a recorded split joins the line back; undoing a recorded join splits it at
            // Pos.
            if (m_bInverse != _bRedo) _buffer.SplitLine(Line, Pos);
            else _buffer.JoinLines(Line);
        }

        public override TextPos GetEndPos()
        {
            return new TextPos(Line, Pos);
        }
        public override TextPos GetStartPos()
        {
            return new TextPos(Line, Pos);
        }

        public override string ToString()
        {
            string type = m_bInverse ? "Line Join" : "Line Split";
            return string.Format("{0}:Line:{1} Pos:{2}", type, Line, Pos);
        }
    };
}
