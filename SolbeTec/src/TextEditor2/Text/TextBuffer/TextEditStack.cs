/*
 * Keeps undo history as a list of edit groups, each holding an array of ops, with m_undoHead
 * splitting applied groups from redoable ones. Ops are gathered into an active group opened by
 * BeginEdit. Appendable groups pass typed inserts through the InsertBuffer so that adjacent
 * characters become one op; other ops go straight to the op list. A group is committed when the
 * next group begins or Undo runs, and only if it gathered ops. Undo replays a group backwards with
 * false, Redo forwards with true; a limit of 0 disables history and -1 leaves it unbounded.
 */
using System;
using System.Collections.Generic;

namespace SolbeTec.TextEditor2.Text
{
    internal class TextEditStack
    {
        private readonly TextBuffer m_owner;
        private readonly InsertBuffer m_insertBuffer;
        /// <summary>
        /// Number of groups currently applied; groups at this index and after it are redoable.
        /// </summary>
        private int m_undoHead;
        private int m_undoStackLimit = -1;
        /// <summary>
        /// Head value of the saved state. It becomes -1 once that state is discarded with the redo
        /// entries, so it cannot be matched again.
        /// </summary>
        private int m_undoOriginalState;
        private TextEditInfo m_editInfo;
        private List<TextEditGroup> m_editList;
        /// <summary>
        /// Once the oldest group has been dropped, this stays set, and UndoneToStart stays false
        /// from then on.
        /// </summary>
        private bool m_bUndoStackTruncated;
        private TextEditGroup m_activeGroup;
        private List<TextEditOp> m_opList;

        public bool Enabled => m_undoStackLimit != 0;

        public TextEditStack(TextBuffer _buffer, int _undoStackLimit)
        {
            m_owner = _buffer;
            m_insertBuffer = new InsertBuffer();
            m_undoHead = m_undoOriginalState = 0;
            m_undoStackLimit = _undoStackLimit;
            m_editList = new List<TextEditGroup>();
            m_activeGroup = null;
            m_opList = new List<TextEditOp>();
        }

        public bool UndoneToStart()
        {
            return Enabled && !m_bUndoStackTruncated && m_undoHead == m_undoOriginalState;
        }

        public void MarkCurrentStateAsOriginal()
        {
            if (m_activeGroup != null)
            {
                // An open group counts as if already committed, since committing it advances the
                // head by one.
                m_undoOriginalState = m_undoHead + 1;
            }
            else
            {
                m_undoOriginalState = m_undoHead;
            }
        }

        public void BeginEdit(TextEditInfo _info)
        {
            m_editInfo = _info;
            if (!(m_activeGroup != null && m_activeGroup.EditInfo.Appendable && _info.Appendable))
            {
                BeginGroup(_info);
            }
        }

        private void BeginGroup(TextEditInfo _info)
        {
            // Redo entries are discarded before the open group is committed, so the new group
            // lands right after the head.
            ClearRedo();
            EndGroup();
            m_activeGroup = new TextEditGroup(_info);
            m_opList.Clear();
        }

        private void ClearRedo()
        {
            if (m_undoHead < m_editList.Count)
            {
                m_editList.RemoveRange(m_undoHead, m_editList.Count - m_undoHead);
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
                    // When a limit is set and the list is full, the oldest group is dropped; with
                    // limit 3 and 3 groups, one is removed and one added, so the count stays 3.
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
                // The group's cursor end is taken from the end of the buffered run before it is
                // flushed.
                m_activeGroup.EditInfo.CursorEnd = m_insertBuffer.GetEndPosition(m_owner);
                PushEdit(m_insertBuffer.Flush());
            }
        }

        private void PushEdit(TextEditOp _op)
        {
            if (m_activeGroup != null)
            {
                m_opList.Add(_op);
            }
        }

        /// <summary>
        /// Inserts made while no group is open are not recorded. In an appendable group, a run the
        /// InsertBuffer refuses closes the current group and opens a new one with the same info,
        /// where the text starts a fresh run.
        /// </summary>
        public void PushInsert(int startLine, int startColumn, int endLine, int endColumn, bool firstLineSplit, string _text)
        {
            if (m_activeGroup == null)
            {
                return;
            }
            if (m_activeGroup.EditInfo.Appendable)
            {
                TextPos pos = new TextPos(startLine, startColumn);
                if (!m_insertBuffer.Append(_text, pos))
                {
                    BeginGroup(m_editInfo);
                    m_insertBuffer.Append(_text, pos);
                }
            }
            else
            {
                TextInsertOp op = new TextInsertOp(false, startLine, startColumn, endLine, endColumn, firstLineSplit, _text);
                PushEdit(op);
            }
        }

        /// <summary>
        /// Any other op ends a pending typing run, which is committed as its own group; the op then
        /// starts a new group.
        /// </summary>
        public void RecordEdit(TextEditOp _op)
        {
            if (!m_insertBuffer.IsEmpty())
            {
                BeginGroup(m_editInfo);
            }
            PushEdit(_op);
        }

        public TextEditGroup Undo()
        {
            EndGroup();
            if (m_undoHead <= 0)
            {
                return null;
            }
            // Ops are reversed last-first, so each one is undone against the state that followed
            // it.
            TextEditGroup editGroup = m_editList[--m_undoHead];
            for (int i = editGroup.EditOps.Length - 1; i >= 0; i--)
            {
                editGroup.EditOps[i].Execute(m_owner, false);
            }
            return editGroup;
        }

        public TextEditGroup Redo()
        {
            if (m_undoHead >= m_editList.Count)
            {
                return null;
            }
            TextEditGroup editGroup = m_editList[m_undoHead++];
            for (int i = 0; i < editGroup.EditOps.Length; i++)
            {
                editGroup.EditOps[i].Execute(m_owner, true);
            }
            return editGroup;
        }

        /// <summary>
        /// Uncommitted ops and buffered text also count, since Undo commits them before stepping
        /// back.
        /// </summary>
        internal bool CanUndo()
        {
            return m_undoHead > 0 || m_opList.Count != 0 || !m_insertBuffer.IsEmpty();
        }

        internal bool CanRedo()
        {
            return m_undoHead < m_editList.Count;
        }
    }
}
