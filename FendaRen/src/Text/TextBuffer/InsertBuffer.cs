/*
 * Gathers consecutively typed characters into one pending insert, so that a run of typing becomes
 * a single undoable operation. Append accepts text only while it fits the fixed capacity and
 * starts exactly where the buffered text ends on the same line. The first append into an empty
 * buffer fixes the start position. Flush turns the buffered characters into one TextInsertOp at
 * that start and empties the buffer; the edit stack calls it when it ends a group.
 */
using System;
using System.Collections.Generic;

namespace FendaRen.Text.TextBuffer
{
    class InsertBuffer
    {
        /// <summary>
        /// Capacity never changes after construction, so a run longer than this forces a flush.
        /// </summary>
        const int kDefaultBufferSize = 10;
        char[] m_buffer;
        int m_maxSize;
        int m_size;
        TextPos m_insertPos;

        public InsertBuffer()
        {
            m_buffer = new char[kDefaultBufferSize];
            m_maxSize = kDefaultBufferSize;
            m_size = 0;
            m_insertPos = new TextPos(-1, -1);
        }

        public bool IsEmpty()
        {
            return m_size == 0;
        }

        public int Length
        {
            get { return m_size; }
        }

        public TextPos GetEndPos()
        {
            var line = m_insertPos.Line;
            int pos = m_insertPos.Column + this.Length;
            return new TextPos(line, pos);
        }

        public bool Append(string _text, TextPos _pos)
        {
            // Returns false and changes nothing when the text would overflow or is not contiguous.
            // For example, with "abc" buffered from (2,4), text at (2,7) is accepted but text at
            // (2,8) is not.
            if ((m_size + _text.Length) <= m_maxSize)
            {
                bool bContinue = false;
                if (m_size == 0)
                {
                    m_insertPos = _pos;
                    bContinue = true;
                }
                else if (_pos.Line == m_insertPos.Line && _pos.Column == m_insertPos.Column + m_size)
                {
                    bContinue = true;
                }
                if (bContinue)
                {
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
            TextEditOp op = new TextInsertOp(false, m_insertPos.Line, m_insertPos.Column, text);
            m_size = 0;
            return op;
        }
    }
}
