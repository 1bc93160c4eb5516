/*
 * Gathers consecutive typed characters on one line into a fixed ten-character array so that they
 * can be recorded as a single insert. Append accepts text only when it fits and starts exactly
 * where the buffered run ends. Flush turns the contents into one TextInsertOp, from the start
 * position to the start column plus the length, and then empties the buffer for the next run.
 */
using System;

namespace SolbeTec.TextEditor2.Text.TextBuffer
{
    internal class InsertBuffer
    {
        private char[] m_buffer;
        private int m_maxSize;
        private int m_size;
        /// <summary>
        /// Line and column where the first buffered character went; it is (-1,-1) until the first
        /// Append into an empty buffer.
        /// </summary>
        private TextPos m_insertPos;
        private const int kDefaultBufferSize = 10;

        public InsertBuffer()
        {
            m_buffer = new char[kDefaultBufferSize];
            m_maxSize = kDefaultBufferSize;
            m_size = 0;
            m_insertPos = new TextPos(-1, -1);
        }

        public bool IsEmpty()
        {
            return (m_size == 0);
        }

        public int Length => m_size;

        /// <summary>
        /// The end column is the start column plus the buffered length. For example, a run started
        /// at (3,5) holding 4 characters ends at (3,9).
        /// </summary>
        public CursorPosition GetEndPosition()
        {
            int resultLine = m_insertPos.Line;
            int resultCol = (m_insertPos.Column + Length);
            return new CursorPosition(resultLine, resultCol);
        }

        public bool Append(string _text, TextPos _pos)
        {
            // The array never grows, so once ten characters would be exceeded Append returns false
            // and the caller has to flush and start over.
            if (m_size + _text.Length <= m_maxSize)
            {
                bool validInsertPoint = false;
                if (m_size == 0)
                {
                    m_insertPos = _pos;
                    validInsertPoint = true;
                }
                else if ((_pos.Line == m_insertPos.Line) && (_pos.Column == m_insertPos.Column + m_size))
                {
                    validInsertPoint = true;
                }

                if (validInsertPoint)
                {
                    // We can accept this insert
                    _text.CopyTo(0, m_buffer, m_size, _text.Length);
                    m_size += _text.Length;
                    return true;
                }
            }
            return false;
        }

        public TextEditOp Flush()
        {
            string text = new string(m_buffer, 0, m_size);
            TextInsertOp op = new TextInsertOp(false, m_insertPos.Line, m_insertPos.Column, m_insertPos.Line, m_insertPos.Column + text.Length, text);
            // Only the size is reset; the insert position is replaced by the next Append into the
            // now empty buffer.
            m_size = 0;
            return op;
        }
    }
}
