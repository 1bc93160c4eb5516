/*
 * Defines undoable edits that replay themselves on a TextBuffer. Each operation keeps its start
 * line and an Inverse flag. TextInsertOp holds text with its start and end positions, and Execute
 * either reinserts that text through Insert2 or removes the range, picking by comparing Inverse
 * with the redo flag, so one type serves both recorded inserts and recorded deletions.
 */
namespace SolbeTec.TextEditor2.Text
{
    // Base class for edit operations recorded in the stack
    public abstract class TextEditOp
    {
        // The line on which the operation occured
        protected int m_line;

        // Flag: Whether the action is inverse of what's desired
        protected bool m_bInverse;

        public int Line => m_line;
        public bool Inverse => m_bInverse;

        public TextEditOp(int _line, bool _bInverse) {
            m_line = _line;
            m_bInverse = _bInverse;
        }

        // Abstract interface

        public abstract TextPos GetEndPos();

        public abstract TextPos GetStartPos();

        // Apply this operation to the given buffer
        // bRedo denotes whether this is a redo operation or not
        public abstract void Execute(TextBuffer _buffer, bool _bRedo);
    };

    public class TextInsertOp : TextEditOp
    {
        public int StartColumn {
            get;
        }
        public int EndLine {
            get;
        }
        public int EndColumn {
            get;
        }
        public string Text {
            get;
        }
        public bool FirstLineSplit {
            get;
        }
        
        public TextInsertOp(bool _bInverse, int startLine, int startColumn, int endLine, int endColumn, bool firstLineSplit, string _text) : base(startLine, _bInverse)
        {
            StartColumn = startColumn;
            EndLine = endLine;
            EndColumn = endColumn;
            Text = _text;
            FirstLineSplit = firstLineSplit;
        }

        /// <summary>
        /// An insert (Inverse false) is reinserted on redo and removed on undo; a recorded deletion
        /// (Inverse true) is reinserted on undo and removed on redo.
        /// </summary>
        public override void Execute(TextBuffer _buffer, bool _bRedo)
        {
            // When redoing the operation, we have to re-insert the text. When undoing,
            // we need to remove whatever we inserted earlier
            if (m_bInverse != _bRedo) {
                _buffer.Insert2(Line, StartColumn, Text);
            } else {
                if (Line == EndLine) {
                    _buffer.Delete(Line, StartColumn, EndColumn - StartColumn);
                } else {
                    // Multi-line removal walks from EndLine up to Line: the end line loses its
                    // head, or goes entirely when EndColumn reaches its end; all middle lines go
                    // in one DeleteLines call; the first line loses its tail from StartColumn and,
                    // when FirstLineSplit is set, is joined with what follows.
                    for (int i = EndLine; i >= Line; i--) {
                        if (i == Line) {
                            int length = _buffer[Line].Length - StartColumn;
                            _buffer.Delete(i, StartColumn, length);

                            if (FirstLineSplit)
                                _buffer.JoinLines(i);
                        } else if (i == EndLine) {
                            if (EndColumn >= _buffer[i].Length) 
                                _buffer.DeleteLines(i, 1);
                            else
                                _buffer.Delete(i, 0, EndColumn);
                        } else {
                            _buffer.DeleteLines(Line + 1, i - Line);
                            // Jumping to Line + 1 lets the loop's decrement land on the first line
                            // next.
                            i = Line + 1;
                        }
                    }
                }

            }
        }

        public override TextPos GetEndPos() {
            // For an inverse operation start and end swap, so the end position is where the
            // deleted text began.
            if (m_bInverse) {
                return new TextPos(Line, StartColumn);
            }
            return new TextPos(EndLine, EndColumn);
        }

        public override TextPos GetStartPos() {
            if (!m_bInverse) {
                return new TextPos(Line, StartColumn);
            }
            return new TextPos(EndLine, EndColumn);
        }

        public override string ToString() {
            string sType = m_bInverse ? "Text Delete" : "Text Insert";
            return string.Format("{0}:Line:{1} Pos:{2} Len:{3}", sType, Line, StartColumn, Text.Length);
        }
    };
}
