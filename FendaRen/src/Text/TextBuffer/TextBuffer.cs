/*
 * Exposes the editable text as a buffer over a single mutable TextSnapshot, with undo/redo history
 * kept in a TextEditStack. Most edit methods forward to the snapshot. The snapshot applies the
 * change, records reversing operations on the edit stack while RecordEdits is on, and widens the
 * shared ChangeInfo range; the buffer then sets its Modified flag. Line-level methods add rules
 * around read-only lines before calling the snapshot. Undo and Redo replay recorded groups with
 * recording switched off. GetChangeInfo hands the accumulated change range to the caller and
 * starts a new one.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.Immutable;
using SolbeTec.Core.Utils;

namespace FendaRen.Text.TextBuffer
{
    public class TextBuffer : ITextBuffer
    {
        public ITextSnapshot CurrentSnapshot
        {
            get { return _currentSnapshot; }
        }

        internal TextEditStack EditStack
        {
            get { return m_editStack; }
        }

        /// <summary>
        /// Returned by reference so that subscriptions update the stored struct rather than a copy
        /// of it.
        /// </summary>
        public ref WeakEventStruct<LinesDeletedCallback> OnLinesDeleted
        {
            get { return ref m_OnLinesDeleted; }
        }
        WeakEventStruct<LinesDeletedCallback> m_OnLinesDeleted = new WeakEventStruct<LinesDeletedCallback>();

        public void MarkNewGroup(int line, int column)
        {
            // Goes through RecordEdit, so any buffered typed text is committed as its own group
            // before the boundary op is added.
            m_editStack.RecordEdit(new MarkImeTextBoundaryOp(line, column));
        }

        /// <summary>
        /// An undo limit of -1 means unlimited and 0 disables the history. The starting line count
        /// is stored so that the first GetChangeInfo can compute a delta.
        /// </summary>
        public TextBuffer(string _text, int _undoStackLimit=-1)
        {
            _currentSnapshot = new TextSnapshot(this, _text);
            m_editStack = new TextEditStack(_currentSnapshot, _undoStackLimit);
            ChangeInfo = new TextChangeInfo();
            m_lastLineCount = _currentSnapshot.LineCount;
            if (!m_editStack.Enabled)
            {
                // Don't record edits
                _currentSnapshot.RecordEdits = false;
            }
        }

        public bool Modified
        {
            get { return m_bModified; }
        }

        public bool UndoAvailable
        {
            get { return m_editStack.CanUndo(); }
        }

        public bool RedoAvailable
        {
            get { return m_editStack.CanRedo(); }
        }

        public void MarkCurrentStateAsOriginal()
        {
            if (m_editStack != null) m_editStack.MarkCurrentStateAsOriginal();
            m_bModified = false;
        }

        public TextChangeInfo GetChangeInfo()
        {
            // Returns null when nothing changed since the last call. Otherwise it returns the
            // pending record with LineDelta set and installs a fresh one; for example, 10 lines at
            // the previous call and 12 now gives LineDelta 2.
            if (ChangeInfo.Changed())
            {
                TextChangeInfo change = ChangeInfo;
                int lineCount = _currentSnapshot.LineCount;
                change.LineDelta = lineCount - m_lastLineCount;
                m_lastLineCount = lineCount;
                ChangeInfo = new TextChangeInfo();
                return change;
            }
            return null;
        }

        /// <summary>
        /// Suspends recording of edits (so the edits are not put on the undo stack).
        /// </summary>
        public void SetPaused(bool value)
        {
            // Undo and Redo set RecordEdits back to true when they finish, which also ends a
            // pause.
            _currentSnapshot.RecordEdits = !value;
        }

        public void Insert(TextPos position, string text)
        {
            // Modified is set even when the snapshot ignores the insert because the line is
            // read-only.
            _currentSnapshot.Insert(position, text);
            m_bModified = true;
        }

        public void Delete(TextPos position, int length)
        {
            _currentSnapshot.Delete(position, length);
            m_bModified = true;
        }

        public void Replace(TextPos position, int length, string replaceText)
        {

        }

        public void JoinLines(int _lineA)
        {
            // For an out-of-range line, GetLine returns null; the resulting exception is caught
            // and logged, and Modified is left unchanged.
            try
            {
                // Avoid merging with read-only lines
                var lineA = _currentSnapshot.GetLine(_lineA);
                var lineB = _currentSnapshot.GetLine(_lineA + 1);

                // An empty editable line is removed rather than joined, so the neighbouring line
                // object, even a read-only one, stays intact. Only when both lines have text does
                // a real join happen, and the snapshot refuses that if either line is read-only.
                if (lineA.Length == 0 && !lineA.ReadOnly)
                {
                    _currentSnapshot.DeleteLines(_lineA, 1);
                }
                else if (lineB.Length == 0 && !lineB.ReadOnly)
                {
                    _currentSnapshot.DeleteLines(_lineA + 1, 1);
                }
                else
                {
                    _currentSnapshot.JoinLines(_lineA);
                }

                m_bModified = true;
            }
            catch (Exception ex)
            {
                YYDebug.PrintException("Can't join lines", ex);
            }
        }

        public void SplitLine(int _line, int _position)
        {
            // Splitting at column 0 or at the end inserts an empty line above or below instead of
            // splitting. For example, column 5 on a 5-character line adds an empty line after it.
            if (_position <= 0)
            {
                _currentSnapshot.InsertLines(_line, new [] { string.Empty });
            }
            else if (_position >= _currentSnapshot.GetLine(_line).Length)
            {
                _currentSnapshot.InsertLines(_line+1, new[] { string.Empty });
            }
            else
            {
                _currentSnapshot.SplitLine(_line, _position);
            }

            m_bModified = true;
        }

        public void DeleteLines(int _lineStart, int _count)
        {
            // Delete runs of editable lines, leaving read-only lines in place
            int runStart = _lineStart;
            int runCount = 0;
            for(int i = _lineStart; i < _lineStart + _count; i++)
            {
                var line = _currentSnapshot.GetLine(i);
                // Indices past the end return null and are skipped.
                if (line != null)
                {
                    if (line.ReadOnly)
                    {
                        if (runCount > 0)
                        {
                            _currentSnapshot.DeleteLines(runStart, runCount);
                            i -= runCount;
                            _count -= runCount;
                        }
                        runStart = i + 1;
                        runCount = 0;
                    }
                    else
                    {
                        runCount++;
                    }
                }
            }
            if (runCount > 0)
            {
                _currentSnapshot.DeleteLines(runStart, runCount);
            }
            m_bModified = true;
        }

        public void InsertLines(int _line, IReadOnlyList<string> _lines)
        {
            _currentSnapshot.InsertLines(_line, _lines);
            m_bModified = true;
        }

        /// <summary>
        /// Prepares an "Edit Group" and pushes it onto the undo stack so we can group a bunch of edits together
        /// </summary>
        public void BeginEdit(TextEditInfo _info)
        {
            m_editStack.BeginEdit(_info);
        }

        public TextEditGroup Undo()
        {
            if (m_editStack.Enabled)
            {
                _currentSnapshot.RecordEdits = false;       // Disable edit recording (We don't want to record the edits made while undoing)

                var undoneTextEditGroup = m_editStack.Undo();

                _currentSnapshot.RecordEdits = true;

                // The buffer counts as unmodified only when the history is back at the state
                // marked original and no groups have been dropped from its start.
                m_bModified = !m_editStack.UndoneToStart();

                return undoneTextEditGroup;
            }
            return null;
        }

        public TextEditGroup Redo()
        {
            if (m_editStack.Enabled)
            {
                _currentSnapshot.RecordEdits = false;       // Disable edit recording (We don't want to record the edits made while redoing)

                var redoneTextEditGroup = m_editStack.Redo();

                _currentSnapshot.RecordEdits = true;

                m_bModified = !m_editStack.UndoneToStart();

                return redoneTextEditGroup;
            }
            return null;
        }

        internal void RaiseLineDeletedEvent(int lineFrom, ITextSnapshotLine[] deletedLines)
        {
            // The snapshot calls this before removing lines, so listeners still receive the
            // deleted line objects.
            if (OnLinesDeleted.HasListeners)
            {
                OnLinesDeleted.Throw(new LinesDeletedArgs(lineFrom, deletedLines));
            }
        }

        //
        // Data
        //
        private TextSnapshot _currentSnapshot;
        private TextEditStack m_editStack;
        /// <summary>
        /// Shared with the snapshot, which widens its line range on every change until
        /// GetChangeInfo replaces it.
        /// </summary>
        internal TextChangeInfo ChangeInfo;

        /// <summary>
        /// Line count at the previous GetChangeInfo call.
        /// </summary>
        int m_lastLineCount = 0;
        bool m_bModified = false;
    }
}
