/*
 * Keeps the undo history as a list of edit groups, each an array of operations replayed together.
 * Edits arrive through PushInsert and RecordEdit and collect in the active group; typed inserts in
 * an appendable group are first merged in an InsertBuffer. A group is committed to the list when
 * the next group begins or Undo runs, and only if it holds operations. m_undoHead counts the
 * applied groups, so groups at or past it are redo entries, and starting a new group discards
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FendaRen.Text.TextBuffer
{
    internal class TextEditStack
    {
        public TextEditStack(TextSnapshot _buffer, int _undoStackLimit)
        {
            m_owner = _buffer;
            m_insertBuffer = new InsertBuffer();
            m_undoHead = m_undoOriginalState = 0;
            m_undoStackLimit = _undoStackLimit;
            m_editList = new List<TextEditGroup>();
            m_activeGroup = null;
            m_opList = new List<TextEditOp>();
        }

        public bool Enabled
        {
            // A limit of 0 disables history; -1 means no limit.
            get { return m_undoStackLimit != 0; }
        }

        public void MarkCurrentStateAsOriginal()
        {
            // If there is no active edit group, then m_undohead is the first free possition, and we want the last filled position
            if (m_activeGroup == null) m_undoOriginalState = m_undoHead;
            // If not, then it's the next position after the current active group
            else m_undoOriginalState = m_undoHead + 1;
        }

        public void BeginEdit(TextEditInfo _info)
        {
            m_editInfo = _info;
            // Consecutive appendable edits, such as typing, keep the current group; any other
            // combination starts a new one. m_editInfo is updated either way, because PushInsert
            // and RecordEdit reuse it when they must restart a group.
            if (!((m_activeGroup != null && m_activeGroup.EditInfo.Appendable == true) && _info.Appendable == true))
            {
                BeginGroup(_info);
            }
        }

        private void BeginGroup(TextEditInfo _info)
        {
            ClearRedo();                        // clear any edit operations beyond the undo head (areas we've undone too)
            EndGroup();

            m_activeGroup = new TextEditGroup(_info);
            m_opList.Clear();
        }

        private void ClearRedo()
        {
            if (m_undoHead < m_editList.Count)
            {
                m_editList.RemoveRange(m_undoHead, m_editList.Count - m_undoHead);
                // An original state that lay in the discarded redo range can no longer be reached,
                // so -1 keeps UndoneToStart false.
                if (m_undoOriginalState > m_undoHead)
                {
                    m_undoOriginalState = -1;
                }
            }
        }

        private void EndGroup()
        {
            if (m_activeGroup != null)
            {
                FlushInsertBuffer();

                if (m_opList.Count > 0)
                {
                    m_activeGroup.EditOps = m_opList.ToArray();
                    m_opList.Clear();
                    // When the limit is reached, the oldest group is dropped and the truncation
                    // flag keeps UndoneToStart false from then on. For example, with a limit of 3
                    // and 3 groups stored, group 0 is removed before the new one is added.
                    if (m_undoStackLimit != -1 && m_editList.Count > 0 && m_editList.Count >= m_undoStackLimit)
                    {
                        m_editList.RemoveAt(0);
                        m_bUndoStackTruncated = true;
                    }
                    m_editList.Add(m_activeGroup);
                    m_undoHead = m_editList.Count;
                }
            }

            m_activeGroup = null;
        }

        private void FlushInsertBuffer()
        {
            if (!m_insertBuffer.IsEmpty())
            {
                var pos = m_insertBuffer.GetEndPos();
                // The group's end cursor is set to where the buffered typing ends.
                m_activeGroup.EditInfo.CursorEnd = pos;
                PushEdit(m_insertBuffer.Flush());        // Flush pending text insert operations
            }
        }

        private void PushEdit(TextEditOp _op)
        {
            // Operations arriving with no active group are dropped.
            if (m_activeGroup != null)
            {
                m_opList.Add(_op);
            }
        }

        public void PushInsert(TextPos _pos, string _text)
        {
            if (this.m_activeGroup != null)
            {
                if (m_activeGroup.EditInfo.Appendable)
                {
                    // Try appending to the insert buffer
                    if (!m_insertBuffer.Append(_text, _pos))
                    {
                        // Failed to append to buffer, start a new group and add the insert to that group
                        BeginGroup(this.m_editInfo);
                        // A new group starts when the buffer is full or the insert is not
                        // contiguous with it. Ending the old group flushes the buffer into that
                        // group, so the retry starts from an empty buffer and fails only for text
                        // longer than its capacity.
                        if (!m_insertBuffer.Append(_text, _pos))
                        {
                            // Text too long for the buffer, add the insert directly to the new group
                            PushEdit(new TextInsertOp(false, _pos.Line, _pos.Column, _text));
                        }
                    }
                }
                else
                {
                    // Add the insert directly to the current group
                    TextEditOp op = new TextInsertOp(false, _pos.Line, _pos.Column, _text);
                    PushEdit(op);
                }
            }
        }

        public void RecordEdit(TextEditOp _op)
        {
            // If there's an insert buffer
            if (!m_insertBuffer.IsEmpty())
            {
                // begin a new group to put it in
                BeginGroup(m_editInfo);
            }
            PushEdit(_op);
        }

        public TextEditGroup Undo()
        {
            // Commits the pending group so that it is the first one undone. Operations run in
            // reverse order with _bRedo false, which makes each one apply its inverse.
            EndGroup();
            if (m_undoHead > 0)
            {
                TextEditGroup group = m_editList[--m_undoHead];
                Console.WriteLine("Undo:opCount:{0}", group.EditOps.Length);
                for (int i = group.EditOps.Length - 1; i >= 0; --i)
                {
                    group.EditOps[i].Execute(m_owner, false);
                    Console.WriteLine(group.EditOps[i].ToString());
                }
                return group;
            }
            return null;
        }

        public TextEditGroup Redo()
        {
            // Replays the next group forward with _bRedo true and leaves the active group open.
            if (m_undoHead < m_editList.Count)
            {
                TextEditGroup group = m_editList[m_undoHead++];
                Console.WriteLine("Redo:opCount:{0}", group.EditOps.Length);
                for (int i = 0; i < group.EditOps.Length; ++i)
                {
                    group.EditOps[i].Execute(m_owner, true);
                    Console.WriteLine(group.EditOps[i].ToString());
                }
                return group;
            }
            return null;
        }

        public bool UndoneToStart()
        {
            return Enabled && !m_bUndoStackTruncated && m_undoHead == m_undoOriginalState;
        }

        internal bool CanUndo()
        {
            // Uncommitted operations and buffered typing count, since Undo commits them before
            // undoing.
            return m_undoHead > 0 || m_opList.Count != 0 || !m_insertBuffer.IsEmpty();
        }

        internal bool CanRedo()
        {
            return m_undoHead < m_editList.Count;
        }

        //
        // Data
        //
        TextSnapshot m_owner;
        InsertBuffer m_insertBuffer;
        /// <summary>
        /// Number of applied groups, which is also the index of the next group to redo.
        /// </summary>
        int m_undoHead;
        /// <summary>
        /// Value of m_undoHead at the state marked original, or -1 once that state is unreachable.
        /// </summary>
        int m_undoOriginalState;
        TextEditInfo m_editInfo;
        List<TextEditGroup> m_editList;
        int m_undoStackLimit = -1;
        bool m_bUndoStackTruncated = false;
        TextEditGroup m_activeGroup;
        List<TextEditOp> m_opList;
    }
}
