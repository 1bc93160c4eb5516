using System;
using SolbeTec.Core.Utils;
using SolbeTec.TextEditor2.Text;

namespace SolbeTec.TextEditor2
{
    /// <summary>
    /// Line and Column are settable, so one instance can be moved in place; Character is always
    /// derived from Column through the current text of the buffer.
    /// </summary>
    public record CursorPosition(int Line, int Column, TextBuffer buffer)
    {
        private readonly TextBuffer buffer = buffer;

        public int Line { get; set; } = Line;

        /// <summary>
        /// The visual column. If line contains tabs, this will be different than Character.
        /// </summary>
        public int Column { get; set; } = Column;

        /// <summary>
        /// The hidden character index, used for Tokenizing which doesn't care about tabs
        /// </summary>
        public int Character
        {
            // Character is computed on every read, so it follows edits that add or remove tabs on
            // the line without being stored.
            get { return buffer[Line].Visual.ColumnToCharacterIndex(Column); }
            set { Column = buffer[Line].Visual.CharacterIndexToColumn(value); }
        }

        public override string ToString()
        {
            return Line + ":" + Column;
        }
    }
    /// <summary>
    /// Line and Column are fixed once the args are built, so a handler sees the position as it was
    /// when the move was raised.
    /// </summary>
    public sealed class CursorMovedArgs : EventArgs
    {
        public int Line { get; }
        public int Column { get; }
        public eCursorMoveType CursorMoveType { get; }

        public CursorMovedArgs(int line, int column, eCursorMoveType cursorMoveType = eCursorMoveType.Default)
        {
            Line = line;
            Column = column;
            CursorMoveType = cursorMoveType;
        }
    }
}
