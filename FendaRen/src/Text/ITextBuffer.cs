/*
 * Mutable text store that takes character-level and line-level edits and offers undo and redo. Its
 * modified flag is measured against a state marked as the original, and it has a weak event for
 * deleted lines. Reads go through CurrentSnapshot.
 */
using System.Collections.Generic;
using SolbeTec.Core.Utils;

namespace FendaRen.Text
{
    public interface ITextBuffer
    {
        public ITextSnapshot CurrentSnapshot { get; }

        public void Insert(TextPos position, string text);
        public void Delete(TextPos position, int length);
        public void DeleteLines(int _lineStart, int _count);
        public void InsertLines(int _line, IReadOnlyList<string> _lines);
        public void JoinLines(int _lineA);
        public void SplitLine(int _line, int _pos);
        public void BeginEdit(TextEditInfo _info);
        public TextEditGroup Undo();
        public TextEditGroup Redo();
        public void SetPaused(bool value);
        public bool UndoAvailable { get; }
        public bool RedoAvailable { get; }
        public void MarkCurrentStateAsOriginal();
        public TextChangeInfo GetChangeInfo();
        public bool Modified { get; }
        /// <summary>
        /// Returned by ref so that callers subscribe on the buffer's own event struct; a struct
        /// returned by value would be a copy, and subscriptions made on it would be lost.
        /// </summary>
        public ref WeakEventStruct<LinesDeletedCallback> OnLinesDeleted { get; }
        public void MarkNewGroup(int line, int column);
    }

    public delegate void LinesDeletedCallback(LinesDeletedArgs args);
}
