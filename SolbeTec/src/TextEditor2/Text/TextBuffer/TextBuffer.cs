/*
 * Holds a document as a list of lines, each with its text and a line-feed length of 0, 1 or 2, and
 * applies inserts, deletes, splits and joins to it. Every mutating method returns early when
 * ReadOnly. Most of them record a replayable op on the TextEditStack when RecordEdits is set,
 * widen the pending dirty line range through LinesChanged, raise OnDocumentChange and set
 * Modified. Undo and Redo turn RecordEdits off while the stack replays a group, and turn it back
 * on afterwards. SetText and AppendText split raw text into line spans, and ToString joins the
 * lines back using their stored feeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets.TextEditor2;
using SolbeTec.TextEditor2.TextMate;

namespace SolbeTec.TextEditor2.Text.TextBuffer
{
    public sealed class TextBuffer
    {
        public delegate void DocumentChangedEvent(Document doc, int startline, int startcolumn, int endline, int endcolumn, string text);
        /// <summary>
        /// Listeners receive the document, a start and end position and the inserted text;
        /// deletions pass an empty string together with the removed range.
        /// </summary>
        public WeakEvent<DocumentChangedEvent> OnDocumentChange { get; } = new();

        public delegate void LinesDeletedCallback(LinesDeletedArgs args);
        public WeakEvent<LinesDeletedCallback> OnLinesDeleted { get; } = new();

        public delegate void ModifiedChangedEvent(bool modified);
        public WeakEvent<ModifiedChangedEvent> OnModifiedChanged { get; } = new();

        /// <summary>
        /// When false, edits change the text but push nothing to the undo stack; the constructor
        /// seeds it from whether the stack is enabled.
        /// </summary>
        public bool RecordEdits { get; set; }

        /// <summary>
        /// Accumulates the dirty line range across edits until GetChangeInfo hands it out.
        /// LinesChanged reads it, so it has to be set before the first edit, which SetText does.
        /// </summary>
        internal TextChangeInfo ChangeInfo { get; set; }

        public bool ReadOnly { get; set; }

        private bool modified;

        public bool Modified
        {
            get { return modified; }
            // OnModifiedChanged fires only on an actual transition, not on repeated sets to the
            // same value.
            private set
            {
                if (value == modified) { return; }
                modified = value;
                OnModifiedChanged.Throw(value);
            }
        }
        
        public int Count
        {
            get { return lines.Count; }
        }

        public bool UndoAvailable
        {
            get { return editStack.CanUndo(); }
        }

        public bool RedoAvailable
        {
            get { return editStack.CanRedo(); }
        }

        /// <summary>
        /// Indices outside the list, including -1 and Count, yield TextBufferLine.Empty instead of
        /// throwing; JoinLines and the ranged Delete read past the end through this.
        /// </summary>
        public TextBufferLine this[int line]
        {
            get
            {
                if (line < 0 || line >= lines.Count)
                {
                    return TextBufferLine.Empty;
                }

                return lines[line];
            }
        }

        /// <summary>
        /// Line count at the last SetText or GetChangeInfo, used to report how many lines were
        /// added or removed since then.
        /// </summary>
        private int lastLineCount;

        private readonly List<TextBufferLine> lines;
        private readonly TextEditStack editStack;
        private readonly Document document;

        public TextBuffer(Document document, int undoStackLimit)
        {
            this.document = document;
            editStack = new TextEditStack(this, undoStackLimit);
            lines = new List<TextBufferLine>();
            RecordEdits = editStack.Enabled;
        }

        /// <summary>
        /// Linear search through the list; returns -1 when the line is not in the buffer.
        /// </summary>
        public int GetLineNumber(TextBufferLine _line)
        {
            return lines.IndexOf(_line);
        }

        /// <summary>
        /// RecordEdit starts a new group when typed text is still buffered, so this marker also
        /// closes the current run of coalesced typing.
        /// </summary>
        public void MarkNewGroup(int line, int column)
        {
            editStack.RecordEdit(new MarkImeTextBoundaryOp(line, column));
        }

        public void MarkCurrentStateAsOriginal()
        {
            editStack.MarkCurrentStateAsOriginal();
            Modified = false;
        }

        /// <summary>
        /// Returns null when ChangeInfo reports no change. Otherwise it hands out the accumulated
        /// info with LineDelta filled in (for example, 10 lines at the last call and 13 now gives
        /// 3) and starts a fresh record.
        /// </summary>
        public TextChangeInfo GetChangeInfo()
        {
            if (!ChangeInfo.Changed())
            {
                return null;
            }

            var info = ChangeInfo;

            info.LineDelta = Count - lastLineCount;
            lastLineCount = Count;
            ChangeInfo = new TextChangeInfo();

            return info;
        }

        /// <summary>
        /// Places text inside one line without splitting it; Insert2 is the variant that handles
        /// text containing '\n'.
        /// </summary>
        public void Insert(int line, int column, string _text)
        {
            if (ReadOnly)
            {
                return;
            }

            TextBufferLine bufferLine = lines[line];

            if (RecordEdits)
            {
                // Recorded before the change, as the range from column to column plus the text
                // length, so that undo can remove exactly that span.
                editStack.PushInsert(line, column, line, column + _text.Length, _text);
            }
            bufferLine.Insert(column, _text);
            LinesChanged(line, 1);

            OnDocumentChange.Throw(document, line, column, line, column, _text);

            Modified = true;
        }

        /// <summary>
        /// Deletes within one line. The length is clamped to the characters after column; for
        /// example, a line of length 8 with column 5 and length 10 deletes 3. If nothing lies after
        /// column, the text is unchanged but Modified is still set.
        /// </summary>
        public void Delete(int line, int column, int length)
        {
            if (line >= lines.Count)
            {
                return;
            }
            if (ReadOnly)
            {
                return;
            }

            TextBufferLine bufferLine = lines[line];

            int remove = bufferLine.Length - column;
            if (length > remove)
            {
                length = remove;
            }

            if (length > 0)
            {
                var removedText = bufferLine.Delete(column, length);
                if (RecordEdits)
                {
                    // Stores the removed text as an insert op so that undo can put it back at the
                    // same column.
                    TextEditOp restoreOp = new TextInsertOp(true, line, column, line, column + length, removedText);
                    editStack.RecordEdit(restoreOp);
                }
                LinesChanged(line, 1);

                OnDocumentChange.Throw(document, line, column, line, column + length, "");
            }

            Modified = true;
        }

        public void Delete(int startLine, int startColumn, int endLine, int endColumn)
        {
            if (ReadOnly)
            {
                return;
            }

            if (endLine < startLine)
            {
                return;
            }
            if (startLine == endLine)
            {
                // A same-line range becomes a length; for example, columns 4 to 9 delete 5
                // characters.
                Delete(startLine, startColumn, endColumn - startColumn);
                return;
            }

            int firstLine = startLine;
            int lastLine = Math.Min(lines.Count, endLine);

            endColumn = Math.Min(this[lastLine].Length, endColumn); // clamp endColumn

            // With a start column of zero, the whole first line is left for DeleteLines; otherwise
            // only its tail goes and the line survives.
            if (startColumn > 0)
            {
                Delete(startLine, startColumn, int.MaxValue);
                ++firstLine;
            }
            // Only a partial last line is trimmed; an end column of zero keeps the last line, and
            // one at the line's end leaves the last line to be deleted whole.
            if (endColumn < this[lastLine].Length)
            {
                Delete(endLine, 0, endColumn);
                --lastLine;
            }

            DeleteLines(firstLine, lastLine - firstLine + 1);
        }

        /// <summary>
        /// Joins a line with the next one. If either line is empty, that empty line is simply
        /// deleted, so the other line keeps its own line feed. Otherwise the next line's text and
        /// line feed are moved onto the current line and the next line is removed.
        /// </summary>
        public void JoinLines(int lineIndex)
        {
            if (ReadOnly)
            {
                return;
            }

            try
            {
                TextBufferLine currentLine = this[lineIndex];
                TextBufferLine nextLine = this[lineIndex + 1];
                if (currentLine.Length == 0)
                {
                    DeleteLines(lineIndex, 1);
                }
                else if (nextLine.Length == 0)
                {
                    DeleteLines(lineIndex + 1, 1);
                }
                else
                {
                    int length = currentLine.Length;
                    currentLine.Insert(currentLine.Length, nextLine.Text);
                    currentLine.LineFeedLength = nextLine.LineFeedLength;
                    // Listeners are told before the line leaves the list, so its index still
                    // refers to it.
                    OnLinesDeleted?.Throw(new LinesDeletedArgs(lineIndex + 1, new TextBufferLine[] { lines[lineIndex + 1] }));
                    lines.RemoveAt(lineIndex + 1);
                    if (RecordEdits)
                    {
                        // Undo of a join is a split at the first line's old length; "abc" joined
                        // with "def" is restored by splitting "abcdef" at 3.
                        TextEditOp restoreOp = new LineSplitOp(true, lineIndex, length);
                        editStack.RecordEdit(restoreOp);
                    }
                    LinesChanged(lineIndex, 1);


                    // Reported as the removal of the line break, from the end of the old first
                    // line to the start of the following line.
                    OnDocumentChange.Throw(document, lineIndex, length, lineIndex + 1, 0, "");
                }
                Modified = true;
            }
            catch (Exception e)
            {
                YYDebug.PrintException("Can't join lines", e);
            }
        }

        /// <summary>
        /// A split at column 0 or before inserts an empty line above, and a split at or past the
        /// end inserts one below. Only a split inside the text moves characters, for example
        /// "hello" at 2 becomes "he" and "llo".
        /// </summary>
        public void SplitLine(int _line, int _position)
        {
            if (ReadOnly)
            {
                return;
            }

            if (_position <= 0)
            {
                InsertLines(_line, new string[1] { string.Empty });
            }
            else if (_position >= this[_line].Length)
            {
                InsertLines(_line + 1, new string[1] { string.Empty });
            }
            else
            {
                TextBufferLine lineBuffer = this[_line];
                TextBufferLine newLine = lineBuffer.Split(_position);
                lines.Insert(_line + 1, newLine);
                if (RecordEdits)
                {
                    TextEditOp restoreOp = new LineSplitOp(false, _line, _position);
                    editStack.RecordEdit(restoreOp);
                }
                // Two lines are touched and one is inserted, so the pending range end also shifts
                // down by one.
                LinesChanged(_line, 2, 1);
                // The reported text is the line break matching lineBuffer's feed length after the
                // split: "\n" for 1, otherwise "\r\n".
                OnDocumentChange.Throw(document, _line, _position, _line, _position, (lineBuffer.LineFeedLength == 1) ? "\n" : "\r\n");
            }

            Modified = true;
        }

        /// <summary>
        /// Removes up to _count lines from _lineStart, cut to the lines that exist; with 5 lines,
        /// start 3 and count 10, two lines go. A count of zero or less does nothing.
        /// </summary>
        public void DeleteLines(int _lineStart, int _count)
        {
            if (ReadOnly)
            {
                return;
            }

            if (_count <= 0)
            {
                return;
            }

            _count = Math.Min(_count, lines.Count - _lineStart);

            List<TextBufferLine> deleted = new List<TextBufferLine>(_count);
            List<string> deletedText = new List<string>(_count);
            for (int i = 0, lineIndex = _lineStart; i < _count && lineIndex < lines.Count; i++, lineIndex++)
            {
                deletedText.Add(lines[lineIndex].Text);
                deleted.Add(lines[lineIndex]);
            }

            if (RecordEdits)
            {
                // The restoring op keeps only each line's text, not its individual feed length.
                TextEditOp restoreOp = new LineInsertOp(true, _lineStart, deletedText);
                editStack.RecordEdit(restoreOp);
            }
            OnLinesDeleted?.Throw(new LinesDeletedArgs(_lineStart, deleted));
            lines.RemoveRange(_lineStart, deleted.Count);
            // The buffer always keeps at least one line, and its last line never carries a line
            // feed.
            if (lines.Count == 0)
            {
                lines.Add(new TextBufferLine("", 0));
            }
            lines[^1].LineFeedLength = 0;
            LinesChanged(_lineStart, deleted.Count);

            // Reported range runs from the start of the first removed line to the start of the
            // line after the last one removed.
            OnDocumentChange.Throw(document, _lineStart, 0, _lineStart + deleted.Count, 0, "");

            Modified = true;
        }

        /// <summary>
        /// Inserts each string as a new line at index _line with the platform newline length; _line
        /// equal to Count appends at the end. Afterwards the buffer's last line is forced to have
        /// no feed.
        /// </summary>
        public void InsertLines(int _line, IReadOnlyList<string> _lines)
        {
            if (ReadOnly)
            {
                return;
            }

            if (RecordEdits)
            {
                TextEditOp restoreOp = new LineInsertOp(false, _line, _lines);
                editStack.RecordEdit(restoreOp);
            }
            bool bLastLine = _line == lines.Count;

            for (int i = 0; i < _lines.Count; i++)
            {
                lines.Insert(_line + i, new TextBufferLine(_lines[i], Environment.NewLine.Length));
            }

            if (lines.Count > 0)
            {
                lines[^1].LineFeedLength = 0;
            }
            
            if ((_line - 1 >= 0) & bLastLine)
            {
                lines[_line - 1].LineFeedLength = Environment.NewLine.Length;
                LinesChanged(_line - 1, _lines.Count + 1, _lines.Count + 1);
            }
            else
            {
                LinesChanged(_line, _lines.Count, _lines.Count);
            }

            if (_lines.Count > 0)
            {
                // Described as an insert at column 0 of _line: the lines joined by newlines, with
                // one trailing newline.
                OnDocumentChange.Throw(document, _line, 0, _line, 0, string.Join(Environment.NewLine, _lines) + Environment.NewLine);
            }

            Modified = true;
        }

        /// <summary>
        /// Inserts text that may contain line breaks. The first segment goes into the target line,
        /// which is then split after it; middle segments become new lines; the last segment is
        /// prepended to the split-off tail. For example, "ab\ncd" at (0,2) of "XYZW" gives "XYab"
        /// and "cdZW".
        /// </summary>
        public void Insert2(int line, int column, string text)
        {
            if (ReadOnly)
            {
                return;
            }

            int startIndex = 0, linePos = 0;
            int nl = text.IndexOf('\n');
            int endColumn = column;

            while (true)
            {
                bool bLast = (nl == -1);
                if (bLast)
                {
                    nl = text.Length;
                }
                // A '\r' directly before '\n' is dropped from the segment, so "\r\n" and "\n" both
                // end a segment; a lone '\r' stays in the text.
                int lf = ((nl > 0) && (text[nl - 1] == '\r') ? 1 : 0);
                string segText = text.Substring(linePos, nl - linePos - lf);

                if (startIndex == 0)
                {
                    if (bLast)
                    {
                        lines[line + startIndex].Insert(column, segText);
                        endColumn = column + segText.Length;
                    }
                    else
                    {
                        lines[line + startIndex].Insert(column, segText);
                        TextBufferLine newLine = lines[line + startIndex].Split(column + segText.Length);
                        lines.Insert(line + startIndex + 1, newLine);
                        endColumn = newLine.Length;
                    }
                }
                else
                {
                    if (bLast)
                    {
                        lines[line + startIndex].Insert(0, segText);
                        endColumn = segText.Length;
                    }
                    else
                    {
                        lines.Insert(line + startIndex, new TextBufferLine(segText, Environment.NewLine.Length));
                        endColumn = segText.Length;
                    }
                }

                if (bLast)
                {
                    break;
                }

                // Both positions move past the '\n' so that the next search and the next segment
                // begin on the following line.
                linePos = nl = nl + 1;
                nl = text.IndexOf('\n', nl);
                startIndex++;
            }

            // startIndex now equals the number of line breaks, so startIndex + 1 lines were
            // touched.
            LinesChanged(line, startIndex + 1);
            OnDocumentChange.Throw(document, line, column, line, column, text);

            if (RecordEdits)
            {
                // Unlike Insert, the edit is recorded after the change. It ends at (line plus the
                // break count, endColumn), where endColumn is the last segment's length, or column
                // plus the length when there is no break.
                editStack.PushInsert(line, column, line + startIndex, endColumn, text);
            }

            Modified = true;
        }
        
        /// <summary>
        /// Replaces all lines without recording an edit, raising OnDocumentChange or touching
        /// Modified. It then resets ChangeInfo and the line-count baseline; null or empty text
        /// leaves one empty line.
        /// </summary>
        public void SetText(string text)
        {
            if (ReadOnly)
            {
                return;
            }
            
            lines.Clear();

            var spans = GetLineSpans(text);

            lines.EnsureCapacity(spans.Count);

            for (int i = 0; i < spans.Count; i++)
            {
                Span span = spans[i];

                // Text ending in a break yields a final empty span, so "a\n" becomes two lines,
                // "a" with feed 1 and "" with feed 0.
                string line = span.Length > 0 ? text.Substring(span.Start, span.Length) : "";

                lines.Add(
                    new TextBufferLine(line, span.LineFeedLength)
                );
            }

            // text buffer should always contain at least one line, so add empty if needs be
            if (spans.Count == 0)
            {
                lines.Add(new TextBufferLine(string.Empty, 0));
            }

            ChangeInfo = new TextChangeInfo();
            
            lastLineCount = Count;
        }

        /// <summary>
        /// The first span extends the current last line through Insert, and the remaining spans
        /// become new lines through InsertLines. For example, appending "x\ny" to a buffer ending
        /// in "ab" gives "abx" and a new line "y".
        /// </summary>
        public void AppendText(string _newText)
        {
            if (ReadOnly)
            {
                return;
            }

            var spans = GetLineSpans(_newText);

            var lineSpan = new List<string>(spans.Count);
            for (var i = 0; i < spans.Count; i++)
            {
                Span span = spans[i];
                string line = span.Length > 0 ? _newText.Substring(span.Start, span.Length) : "";

                lineSpan.Add(line);
                if (i == spans.Count - 1 && span.LineFeedLength > 0)
                {
                    lineSpan.Add("");
                }
            }

            if (lineSpan.Count > 0)
            {
                int finalIndex = Count;
                int finalLineEnd = this[finalIndex - 1].Length;
                Insert(Math.Max(0, finalIndex - 1), finalLineEnd, lineSpan[0]);
                if (lineSpan.Count > 1)
                {
                    lineSpan.RemoveAt(0);
                    InsertLines(finalIndex, lineSpan);
                }
            }
        }

        /// <summary>
        /// Splits text into spans of start, length and line-feed length. A break is '\n', '\r', or
        /// the pair "\r\n" or "\n\r"; null or empty text yields no spans. For example, "a\r\nb"
        /// gives (0,1,2) and (3,1,0).
        /// </summary>
        private static IReadOnlyList<Span> GetLineSpans(string _text)
        {
            if (string.IsNullOrEmpty(_text))
            {
                return Array.Empty<Span>();
            }

            List<Span> lines = new List<Span>(4);

            int length = _text.Length;
            int i = 0;
            int lastIndex = 0;

            while (i < length)
            {
                char c = _text[i];

                if (c == '\n' || c == '\r')
                {
                    int start = i++;
                    if (i < length)
                    {
                        if ((c == '\n' && _text[i] == '\r') || (c == '\r' && _text[i] == '\n'))
                            i++;
                    }
                    lines.Add(new Span(lastIndex, start - lastIndex, i - start));
                    lastIndex = i;

                    // detect EOF, and append final empty
                    if (i == length)
                    {
                        // The final empty span starts at 0, not at the text length; its zero
                        // length means callers never read text from it.
                        lines.Add(new Span(0, 0, 0));
                    }
                }
                else
                {
                    ++i;
                }
            }

            // Trailing text with no break after it becomes the last span, with feed length 0.
            if (lastIndex < i && i - lastIndex > 0)
            {
                lines.Add(new Span(lastIndex, i - lastIndex, 0));
            }

            return lines;
        }

        /// <summary>
        /// Finds the word around column, made of letters, digits, '_' and '#', and returns its
        /// start offset. When tokens exist, tokens starting after the column end the search. The
        /// lookup fails inside scopeless or string tokens, or comment tokens when ignoreComments is
        /// set. oToken is the last token whose range contains the column.
        /// </summary>
        public bool GetWordAtPosition(int lineIndex, int column, bool ignoreComments, out string word, out int offset, out TmToken oToken)
        {
            TextBufferLine textLine = this[lineIndex];
            string text = textLine.Text;
            // An empty line fails with a null word and an offset of -1.
            if (textLine.Length == 0)
            {
                word = null;
                offset = -1;
                oToken = null;
                return false;
            }
            int start = Math.Min(column, text.Length);
            int end = start;
            oToken = null;
            if (textLine.FullTokens != null && textLine.FullTokens.Count > 0)
            {
                for (int i = 0; i < textLine.FullTokens.Count; i++)
                {
                    TmToken item = textLine.FullTokens[i];
                    if (item.StartIndex > column)
                    {
                        break;
                    }
                    if (item.StartIndex == item.EndIndex)
                    {
                        continue;
                    }
                    // Such a token starting at or before the column fails the lookup even when the
                    // column lies beyond the token's end.
                    if (ignoreComments && item.StartsWith("comment.line") && column >= item.StartIndex)
                    {
                        word = null;
                        offset = -1;
                        return false;
                    }
                    if (column < item.StartIndex || column > item.EndIndex)
                    {
                        continue;
                    }
                    if (item.Scope.Count == 0 || (ignoreComments && item.StartsWith("comment")) || item.StartsWith("string"))
                    {
                        word = null;
                        offset = -1;
                        return false;
                    }
                    oToken = item;
                    // Returns here only when the column sits at the token's end; otherwise the
                    // loop goes on, so a following token that starts at this column is checked
                    // too.
                    if (column == item.EndIndex)
                    {
                        while (start > 0)
                        {
                            char ch = text[start - 1];
                            if (!char.IsLetterOrDigit(ch) && ch != '_' && ch != '#')
                            {
                                break;
                            }
                            start--;
                        }
                        start = Math.Clamp(start, 0, end);
                        while (end < text.Length)
                        {
                            char ch = text[end];
                            if (!char.IsLetterOrDigit(ch) && ch != '_' && ch != '#')
                            {
                                break;
                            }
                            end++;
                        }
                        word = ((end < start || start > text.Length || end > text.Length) ? "" : text[start..end]);
                        offset = start;
                        return true;
                    }
                }
            }
            // Scans back while the previous character is a word character, then forward while the
            // current one is. For example, "foo.bar_1 x" at column 6 gives start 4, end 9, the
            // word "bar_1" and offset 4.
            while (start > 0)
            {
                char ch = text[start - 1];
                if (!char.IsLetterOrDigit(ch) && ch != '_' && ch != '#')
                {
                    break;
                }
                start--;
            }
            start = Math.Clamp(start, 0, end);
            while (end < text.Length)
            {
                char ch = text[end];
                if (!char.IsLetterOrDigit(ch) && ch != '_' && ch != '#')
                {
                    break;
                }
                end++;
            }
            // A column between two non-word characters still returns true, with an empty word.
            word = ((end < start || start > text.Length || end > text.Length) ? "" : text[start..end]);
            offset = start;
            return true;
        }

        /// <summary>
        /// Deletes whitespace before _charPos back to the previous pixel tab stop and returns the
        /// number of characters removed. If the caret is within half a space width of that stop, it
        /// goes back one more stop. Scanning stops at the first non-whitespace character.
        /// </summary>
        public int DeTabAtPosition(int _line, int _charPos)
        {
            if (ReadOnly)
            {
                return 0;
            }

            string text = this[_line].Text;

            if (_charPos <= 0)
            {
                return 0;
            }

            float textWidth = this[_line].Visual.GetCharacterXOffsetFromIndex(_charPos);
            int justify = TextEditorPanel.Theme.SpaceWidth;
            int tabStop = GetPreviousTabStop(_line, _charPos);

            if (textWidth - tabStop < justify * 0.5f)
            {
                tabStop = GetPreviousTabStop(_line, tabStop);
            }

            int index;
            for (index = _charPos; index > 0; index--)
            {
                float previousWidth = textWidth;
                textWidth = this[_line].Visual.GetCharacterXOffsetFromIndex(index);
                if (textWidth <= tabStop)
                {
                    // When the stop falls between two characters and lies nearer the later one,
                    // the deletion ends one character later, except on the very first step.
                    if (Math.Abs(tabStop - previousWidth) < tabStop - textWidth && index < _charPos - 1)
                    {
                        index++;
                    }

                    break;
                }

                if (index - 1 < text.Length && !char.IsWhiteSpace(text[index - 1]))
                {
                    break;
                }
            }

            // The returned count uses the unclamped index, while the deletion start is clamped to
            // the line length.
            int result = _charPos - index;
            int deleteStart = Math.Min(index, text.Length);
            int deleteLength = _charPos - deleteStart;
            if (deleteLength > 0)
            {
                Delete(_line, deleteStart, deleteLength);
            }

            return result;
        }

        /// <summary>
        /// Tab stops are pixel multiples of SpaceWidth times TabSize. With a 32-pixel width, offset
        /// 40 gives 32, offset 64 (already on a stop) gives 32, and offset 0 gives 0.
        /// </summary>
        public int GetPreviousTabStop(int _line, int _column)
        {
            int offset = (int)this[_line].Visual.GetCharacterXOffsetFromIndex(_column);
            int tabWidth = TextEditorPanel.Theme.SpaceWidth * TextEditorPanel.Options.TabSize;
            int remainder = offset % tabWidth;
            if (remainder != 0 || offset <= 0)
            {
                return offset - remainder;
            }

            return offset - tabWidth;
        }

        /// <summary>
        /// Always strictly ahead of the offset: with 32-pixel tabs, offset 32 gives 64 and offset
        /// 40 gives 64.
        /// </summary>
        public int GetNextTabStop(int _line, int _column)
        {
            int offset = (int)this[_line].Visual.GetCharacterXOffsetFromIndex(_column);
            int tabWidth = TextEditorPanel.Theme.SpaceWidth * TextEditorPanel.Options.TabSize;
            return offset + (tabWidth - offset % tabWidth);
        }

        /// <summary>
        /// Counts leading spaces and tabs up to maxColumn (a negative value means the whole line),
        /// each worth one, and divides by TabSize. "\t\t  x" with TabSize 4 gives 1.
        /// </summary>
        public int GetTabCount(int line, int maxColumn)
        {
            string text = this[line].Text;
            int i = 0;
            if (maxColumn < 0)
            {
                maxColumn = text.Length;
            }

            while (i < text.Length && i < maxColumn && (text[i] == ' ' || text[i] == '\t'))
            {
                i++;
            }

            return i / TextEditorPanel.Options.TabSize;
        }

        /// <summary>
        /// Re-indents every line with tabCount indents of TabSize spaces, discarding its existing leading
        /// whitespace. Every line, including the last, ends with the platform newline.
        /// </summary>
        public string TabifyString(string value, int tabCount, bool ignoreFirstLine)
        {
            string indent = new string(' ', TextEditorPanel.Options.TabSize * tabCount);
            StringBuilder stringBuilder = new StringBuilder(value.Length + 32);
            bool lastLine = false;
            int pos = 0;
            while (!lastLine)
            {
                // ignoreFirstLine skips the indent for the first line only; it is cleared at the
                // end of each pass.
                if (!ignoreFirstLine)
                {
                    stringBuilder.Append(indent);
                }

                while (pos < value.Length && (value[pos] == ' ' || value[pos] == '\t'))
                {
                    pos++;
                }

                int lineStart = pos;
                pos = value.IndexOf('\n', pos);
                lastLine = pos == -1;
                if (lastLine)
                {
                    pos = value.Length;
                }

                // A '\r' before the '\n' is dropped, so "  a\r\n\tb" with tab size 4 and one tab
                // becomes "    a" and "    b", each followed by the platform newline.
                int lineFeed = ((pos > 0 && value[pos - 1] == '\r') ? 1 : 0);
                stringBuilder.AppendLine(value.Substring(lineStart, pos - lineStart - lineFeed));
                pos++;
                ignoreFirstLine = false;
            }

            return stringBuilder.ToString();
        }


        /// <summary>
        /// Consecutive appendable edits share the current group; any other combination starts a new
        /// one. The returned info belongs to that group.
        /// </summary>
        public TextEditInfo BeginEdit(bool appendable, Selection selection, Cursor cursor)
        {
            var info = new TextEditInfo(appendable, selection, cursor);
            editStack.BeginEdit(info);
            return info;
        }

        /// <summary>
        /// Returns null when the buffer is read-only, history is disabled, or there is nothing to
        /// undo. Modified then becomes false only if the head is back at the saved state and no
        /// history has been dropped.
        /// </summary>
        public TextEditGroup Undo()
        {
            if (ReadOnly)
            {
                return null;
            }

            if (!editStack.Enabled)
            {
                return null;
            }

            RecordEdits = false;
            TextEditGroup result = editStack.Undo();
            RecordEdits = true;

            Modified = !editStack.UndoneToStart();

            return result;
        }

        public TextEditGroup Redo()
        {
            if (ReadOnly)
            {
                return null;
            }

            if (!editStack.Enabled)
            {
                return null;
            }
            RecordEdits = false;
            TextEditGroup result = editStack.Redo();
            RecordEdits = true;
            
            Modified = !editStack.UndoneToStart();
            return result;
        }

        private void LinesChanged(int _lineFrom, int _lineCount, int _linesInserted = 0)
        {
            int _lineTo = _lineFrom + _lineCount;
            if (ChangeInfo.LineFrom < 0)
            {
                ChangeInfo.LineFrom = _lineFrom;
                ChangeInfo.LineTo = _lineTo;
            }
            else
            {
                if (_lineFrom < ChangeInfo.LineFrom)
                {
                    ChangeInfo.LineFrom = _lineFrom;
                }

                if (_linesInserted > 0)
                {
                    // Inserted lines push the existing end down, so the end grows by the inserted
                    // count even when this change lies earlier.
                    ChangeInfo.LineTo = Math.Max(ChangeInfo.LineTo + _linesInserted, _lineTo);
                }
                else if (_lineTo > ChangeInfo.LineTo)
                {
                    ChangeInfo.LineTo = _lineTo;
                }
            }

            Modified = true;
        }

        /// <summary>
        /// The first pass sums text and feed lengths to size the builder. The second writes "\n"
        /// for feed length 1 and "\r\n" for 2, so a stored "\n\r" pair comes back as "\r\n".
        /// </summary>
        public override string ToString()
        {
            int length = 0;
            for (int line = 0; line < lines.Count; line++)
            {
                TextBufferLine bufferLine = lines[line];
                length += bufferLine.Length;
                length += bufferLine.LineFeedLength;
            }

            if (length == 0)
            {
                return string.Empty;
            }

            StringBuilder sb = new StringBuilder(length);

            for (int line = 0; line < lines.Count; line++)
            {
                TextBufferLine bufferLine = lines[line];
                sb.Append(bufferLine.Text);
                if (bufferLine.LineFeedLength == 1)
                {
                    sb.Append('\n');
                }
                else if (bufferLine.LineFeedLength == 2)
                {
                    sb.Append("\r\n");
                }
            }

            return sb.ToString();
        }
    }
}
