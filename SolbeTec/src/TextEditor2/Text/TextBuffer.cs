/*
 * Keeps a document's text as a list of line objects and applies edits to it: in-line inserts and
 * deletes, line splits and joins, whole-line inserts and deletes, and full replacement through
 * SetText. An edit method checks ReadOnly, changes the lines, pushes an undo operation to
 * editStack while RecordEdits is set, widens the shared ChangeInfo range through LinesChanged,
 * raises OnDocumentChange and sets Modified. Undo and Redo let the stack replay operations through
 * these same methods with recording switched off. Callers take and reset the accumulated dirty
 * range with GetChangeInfo. The remaining methods find word bounds from syntax tokens and build
 * indentation strings and tab stops from the editor options.
 */
using System;
using System.Collections.Generic;
using System.Text;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets.TextEditor2;
using SolbeTec.TextEditor2.TextMate;

namespace SolbeTec.TextEditor2.Text;

public sealed class TextBuffer
{
    public delegate void DocumentChangedEvent(Document doc, int startline, int startcolumn, int endline, int endcolumn, string text);
    /// <summary>
    /// Edits pass either the insert point as both start and end plus the inserted text, or the
    /// start and end of the removed range plus an empty string; SetText passes the whole new extent
    /// and its text.
    /// </summary>
    public WeakEventStruct<DocumentChangedEvent> OnDocumentChange = new();
    
    public delegate void DocumentEditCompleteEvent(Document doc, int startLine, int endLine);
    /// <summary>
    /// Raised by Undo and Redo with the line range held in the replayed group's change info.
    /// </summary>
    public WeakEventStruct<DocumentEditCompleteEvent> OnEditComplete = new();
    
    public delegate void ModifiedChangedEvent(bool modified);
    public WeakEventStruct<ModifiedChangedEvent> OnModifiedChanged = new();


    /// <summary>
    /// While true, edit methods record undo operations; Undo and Redo clear it during replay so the
    /// replayed edits aren't recorded again, then set it to true.
    /// </summary>
    public bool RecordEdits { get; set; }
    /// <summary>
    /// Accumulated dirty line range, widened by LinesChanged; GetChangeInfo hands it out and
    /// replaces it with a fresh one.
    /// </summary>
    internal TextChangeInfo ChangeInfo { get; set; }
    /// <summary>
    /// When set, each edit method, SetText, Undo and Redo return without doing anything.
    /// </summary>
    public bool ReadOnly { get; set; }

    
    private bool modified;
    public bool Modified
    {
        get => modified;
        private set
        {
            // Setting the same value again does nothing, so OnModifiedChanged fires only when the
            // flag flips, not on every edit.
            if (value == modified)
                return;
            
            modified = value;
            OnModifiedChanged.Throw(value);
        }
    }

    /// <summary>
    /// Line count when GetChangeInfo last returned a result or SetText last ran; the baseline for
    /// LineDelta.
    /// </summary>
    private int lastLineCount;
    
    private readonly List<TextBufferLine> lines;
    private readonly TextEditStack editStack;

    private readonly Document document;

    public int Count => lines.Count;


    public TextBufferLine this[int line]
    {
        get
        {
            if (line < 0 || line >= lines.Count)
                return new TextBufferLine(string.Empty);

            return lines[line];
        }
    }

    /// <summary>
    /// The list stays empty until lines are added, e.g. by SetText. RecordEdits starts equal to
    /// whether the stack is enabled.
    /// </summary>
    public TextBuffer(Document document, int undoStackLimit)
    {
        this.document = document;
        editStack = new TextEditStack(this, undoStackLimit);
        lines = new List<TextBufferLine>();
        RecordEdits = editStack.Enabled;
    }

    /// <summary>
    /// Marks the stack's current position as the saved state; Undo and Redo afterwards set Modified
    /// from editStack.UndoneToStart().
    /// </summary>
    public void MarkCurrentStateAsOriginal()
    {
        editStack.MarkCurrentStateAsOriginal();
        Modified = false;
    }

    public TextChangeInfo GetChangeInfo() 
    {
        // Returns null when nothing has changed since the last take.
        if (!ChangeInfo.Changed())
            return null;

        TextChangeInfo result = ChangeInfo;
        // Net line count change since the previous take: e.g. 10 lines then and 12 now gives 2.
        result.LineDelta = Count - lastLineCount;
        lastLineCount = Count;
        ChangeInfo = new TextChangeInfo();

        return result;
    }

    #region Edit operations

    /// <summary>
    /// Inserts text into one existing line without splitting it, so line must be a valid index; a
    /// column past the line's end is padded with spaces by TextBufferLine.Insert.
    /// </summary>
    public void Insert(int line, int column, string _text)
    {
        if (ReadOnly)
            return;

        TextBufferLine tblLine = lines[line];

        if (RecordEdits)
            editStack.PushInsert(line, column, line, column + _text.Length, column < tblLine.Length, _text);

        tblLine.Insert(column, _text);
        LinesChanged(line, 1);

        OnDocumentChange.Throw(document, line, column, line, column, _text);
        Modified = true;
    }

    /// <summary>
    /// Deletes up to length characters from one line; a line index at or past Count does nothing.
    /// </summary>
    public void Delete(int line, int column, int length)
    {
        if (line >= lines.Count)
            return;

        if (ReadOnly)
            return;
        
        TextBufferLine tblLine = lines[line];

        // Clamps to what is left after column: on "hello", column 3 with length 10 deletes only
        // "lo". A column past the end makes the length negative, so nothing is removed.
        int remains = tblLine.Length - column;
        if (length > remains)
            length = remains;
        
        if (length > 0)
        {
            string deleted = tblLine.Delete(column, length);

            if (RecordEdits)
            {
                // Stored as an inverse insert carrying the removed text, so undo reinserts it and
                // redo removes it again.
                TextEditOp editOp =  new TextInsertOp(true, line, column, line, column + length, false, deleted);
                editStack.RecordEdit(editOp);
            }

            LinesChanged(line, 1);

            OnDocumentChange.Throw(document, line, column, line, column + length, "");
        }

        // Modified is set even when no character was removed.
        Modified = true;
    }

    /// <summary>
    /// Deletes a range that can span lines. The first line's tail and the last line's head are
    /// trimmed in place and only fully covered lines are removed, so the two remnants stay on
    /// separate lines.
    /// </summary>
    public void Delete(int startLine, int startColumn, int endLine, int endColumn)
    {
        if (ReadOnly)
            return;

        if (endLine < startLine)
            return;
        
        if (startLine == endLine)
        {
            Delete(startLine, startColumn, endColumn - startColumn);
            return;
        }
        
        int start = startLine;
        // When endLine is at or past Count, end becomes Count; the indexer then returns an empty
        // line, endColumn clamps to 0 and the range runs through the last real line.
        int end = Math.Min(lines.Count, endLine);
        endColumn = Math.Min(this[end].Length, endColumn);

        // A first line kept in part loses only its tail and is left out of the whole-line removal.
        if (startColumn > 0)
        {
            Delete(startLine, startColumn, int.MaxValue);
            start++;
        }

        if (endColumn == 0)
        {
            // The range stops at column 0, so the last line keeps all of its content.
            end--;
        }
        else if (endColumn < this[end].Length)
        {
            // The last line's head is deleted before DeleteLines runs, because removing whole
            // lines first would shift endLine onto a different line.
            Delete(endLine, 0, endColumn);
            end--;
        }

        DeleteLines(start, end - start + 1);
    }

    /// <summary>
    /// Merges the line at lineIndex with the one after it.
    /// </summary>
    public void JoinLines(int lineIndex)
    {
        if (ReadOnly)
            return;

        TextBufferLine line = this[lineIndex];
        TextBufferLine next = this[lineIndex + 1];

        // If either side is empty, joining is the same as deleting that line, and DeleteLines
        // records its own undo operation when recording.
        if (line.Length == 0)
        {
            DeleteLines(lineIndex, 1);
        }
        else if (next.Length == 0)
        {
            DeleteLines(lineIndex + 1, 1);
        }
        else
        {
            int length = line.Length;
            // Appends the next line's text and removes that line directly, so only one LineSplitOp
            // is recorded; its inverse flag and old length let undo split at the original join
            // point, e.g. "ab" and "cd" become "abcd" with a split recorded at 2.
            line.Insert(line.Length, next.Text);
            lines.RemoveAt(lineIndex + 1);

            if (RecordEdits)
                editStack.RecordEdit(new LineSplitOp(true, lineIndex, length));

            LinesChanged(lineIndex, 1);

            // Reported as removing the line break between the old end of this line and the start
            // of the next.
            OnDocumentChange.Throw(document, lineIndex, length, lineIndex + 1, 0, "");
        }
        
        Modified = true;
    }

    /// <summary>
    /// Breaks a line at _position, moving the rest to a new line below.
    /// </summary>
    public void SplitLine(int _line, int _position)
    {
        if (ReadOnly)
            return;
        
        string[] insert =
        {
            string.Empty
        };

        // At either end no text moves, so an empty line is inserted before or after through
        // InsertLines, which records its own operation.
        if (_position <= 0)
        {
            InsertLines(_line, insert);
        }
        else if (_position >= this[_line].Length)
        {
            InsertLines(_line + 1, insert);
        }
        else
        {
            TextBufferLine tblNew = this[_line].Split(_position);
            lines.Insert(_line + 1, tblNew);
        
            if (RecordEdits)
            {
                TextEditOp op = new LineSplitOp(false, _line, _position);
                editStack.RecordEdit(op);
            }

            // Two lines touched and one inserted, so an existing dirty range below is shifted down
            // by one.
            LinesChanged(_line, 2, 1);

            OnDocumentChange.Throw(document, _line, _position, _line, _position, Environment.NewLine);
        }
        
        Modified = true;
    }

    /// <summary>
    /// Removes up to _count whole lines starting at _lineStart.
    /// </summary>
    public void DeleteLines(int _lineStart, int _count)
    {
        if (ReadOnly)
            return;
        
        if (_count <= 0)
            return;

        // Clamped so the range ends at the last line.
        _count = Math.Min(_count, lines.Count - _lineStart);
        var removed = new List<string>(_count);

        for (int i = 0, j = _lineStart; i < _count && j < lines.Count; i++, j++)
        {
            removed.Add(lines[j].Text);
        }

        // Recorded as an inverse line insert holding the removed texts, so undo puts them back.
        if (RecordEdits)
            editStack.RecordEdit(new LineInsertOp(true, _lineStart, removed));

        _count = removed.Count;

        // This makes the TextBuffer match what a "real" document should look like; i.e. a document should have
        // a single empty line if it is indeed empty, instead of 0 lines as it is internally
        if (_lineStart == 0 && lines.Count == _count)
        {
            // Example: removing all 3 lines of a buffer removes 2 and clears the remaining one.
            _count--;
            lines[_lineStart + _count].Delete(0, lines[_lineStart + _count].Length);
        }

        lines.RemoveRange(_lineStart, _count);
        // The change range and the event use the full requested count even when one line was kept
        // and cleared.
        LinesChanged(_lineStart, removed.Count);

        OnDocumentChange.Throw(document, _lineStart, 0, _lineStart + removed.Count, 0, "");
        Modified = true;
    }

    /// <summary>
    /// Inserts each string as a new line so the first lands at index _line, pushing existing lines
    /// down.
    /// </summary>
    public void InsertLines(int _line, IReadOnlyList<string> _lines)
    {
        if (ReadOnly)
            return;
        
        // An index past the end appends.
        _line = Math.Min(_line, lines.Count);

        if (RecordEdits)
            editStack.RecordEdit(new LineInsertOp(false, _line, _lines));

        bool atEndOfBuffer = _line == lines.Count;

        for (int i = 0; i < _lines.Count; i++)
        {
            lines.Insert(_line + i, new TextBufferLine(_lines[i]));
        }

        // When appending after existing lines, the dirty range starts at the old last line and
        // covers one extra line, e.g. appending 2 lines to a 5-line buffer gives LineFrom 4 and
        // LineTo 7.
        if (_line - 1 >= 0 & atEndOfBuffer)
        {
            LinesChanged(_line - 1, _lines.Count + 1, _lines.Count + 1);
        }
        else
        {
            LinesChanged(_line, _lines.Count, _lines.Count);
        }

        // An empty list raises no event, though the range and Modified are still updated.
        if (_lines.Count > 0)
        {
            // The event text ends with a newline because the lines go in front of the line that
            // was at _line.
            OnDocumentChange.Throw(document, _line, 0, _line, 0, string.Join(Environment.NewLine, _lines) + Environment.NewLine);
        }

        Modified = true;
    }

    /// <summary>
    /// Inserts text that may contain '\n' or "\r\n" breaks, splitting the target line so its
    /// original tail follows the last inserted segment. Example: "xy\nz" at column 2 of "abcd"
    /// leaves "abxy" and "zcd" and records an insert from (line, 2) to (line + 1, 1).
    /// </summary>
    public void Insert2(int line, int column, string text)
    {
        if (ReadOnly)
            return;

        // Make sure all lines exist
        while (lines.Count <= line)
        {
            InsertLines(lines.Count, new[] {""});
        }

        // Whether the insert point lies before the line's end, recorded for undo.
        bool endOfLineSplit = column < lines[line].Length;

        // removedStart is the offset where the current segment begins and removedLines counts the
        // segments placed so far.
        int removedStart = 0;
        int removedLines = 0;
        int index = text.IndexOf('\n');
        int lastColumn = column;
        while (true)
        {
            bool last = index == -1;
            if (last)
                index = text.Length;

            int length = index - removedStart;
            // Drops the '\r' of a "\r\n" break from the segment.
            if (index > 0 && text[index - 1] == '\r')
                length--;

            string partial = text.Substring(removedStart, length);

            // The first segment goes in at column; if more segments follow, the line is split
            // right after it and the original tail becomes a new line that will receive the last
            // segment at its start.
            if (removedLines == 0)
            {
                lines[line + removedLines].Insert(column, partial);
                lastColumn = column + partial.Length;

                if (!last)
                {
                    TextBufferLine nextLine = lines[line + removedLines].Split(column + partial.Length);
                    lines.Insert(line + removedLines + 1, nextLine);
                    lastColumn = nextLine.Length;
                }

            }
            else if (last) // Inserting last part of multiline text
            {
                // The last segment of multi-line text is put in front of the carried-over tail.
                lines[line + removedLines].Insert(0, partial);
                lastColumn = partial.Length;
            }
            else
            {
                // Middle segments become new lines placed before the tail line.
                lines.Insert(line + removedLines, new TextBufferLine(partial));
                lastColumn = partial.Length;
            }

            if (last)
                break;

            removedStart = (index = index + 1);
            index = text.IndexOf('\n', index);
            removedLines++;
        }


        // Covers every line from the first through the one holding the last segment.
        LinesChanged(line, removedLines + 1);

        OnDocumentChange.Throw(document, line, column, line, column, text);

        if (RecordEdits)
            editStack.PushInsert(line, column, line + removedLines, lastColumn, endOfLineSplit, text);

        Modified = true;
    }

    #endregion

    #region Predefined text edits

    /// <summary>
    /// Replaces all content with text split at its line breaks, without recording an undo
    /// operation.
    /// </summary>
    public void SetText(string text, bool _clearModified = false)
    {
        if (ReadOnly)
            return;

        lines.Clear();
        // Line-ending characters are left out of each span's content, so only the text of each
        // line is stored.
        IReadOnlyList<Span> spans = GetLineSpans(text);

        lines.EnsureCapacity(spans.Count);

        for (int i = 0; i < spans.Count; i++)
        {
            Span span = spans[i];
            string value = span.Length > 0 ? text.Substring(span.Start, span.Length) : string.Empty;
            lines.Add(new TextBufferLine(value));
        }

        // Add an empty mutable line if we had none yet
        if (spans.Count == 0)
            lines.Add(new TextBufferLine(string.Empty));

        // Resets the dirty range and the line count baseline before marking every line changed, so
        // LineDelta counts from the new line count.
        ChangeInfo = new TextChangeInfo();
        lastLineCount = Count;
        LinesChanged(0, lines.Count);

        // The end line is Count, one past the last index, with the last line's length as the end
        // column.
        OnDocumentChange.Throw
        (
            document,
            0,
            0,
            lines.Count,
            lines[^1].Length,
            text
        );

        // LinesChanged has already set Modified, so it stays true unless _clearModified is passed.
        if (_clearModified)
            Modified = false;
    }

    /// <summary>
    /// Splits text into spans of line content plus the length of the break ending each line;
    /// "\r\n", "\n\r", "\r" and "\n" each count as one break. Example: "a\r\nb" gives (0,1,2) and
    /// (3,1,0), and "a\n" gives (0,1,1) and an empty final span. Null or empty text gives no spans.
    /// </summary>
    private static IReadOnlyList<Span> GetLineSpans(string _text)
    {
        if (string.IsNullOrEmpty(_text))
            return Array.Empty<Span>();
        
        List<Span> spans = new List<Span>(4);

        int length = _text.Length;
        int index = 0;
        int nlStart = 0;
        while (index < length)
        {
            char nl = _text[index];
            if (nl is '\n' or '\r')
            {
                int lineEnd = index++;
                if (index < length && ((nl == '\n' && _text[index] == '\r') || (nl == '\r' && _text[index] == '\n')))
                    index++;

                int ending = index - lineEnd;
                spans.Add(new Span(nlStart, lineEnd - nlStart, ending));
                nlStart = index;

                // If we read got to the end and has a newline, append a empty line to take account for the last line that has no text
                if (index == length)
                    spans.Add(new Span(0, 0, 0));
            }
            else
            {
                index++;
            }
        }

        // Read last remaining line (can be due to missing line ending)
        if (nlStart < index && index - nlStart > 0)
            spans.Add(new Span(nlStart, index - nlStart, 0));

        return spans;
    }
    #endregion

    /// <summary>
    /// Finds the word around a character position, where a word is a run of letters, digits, '#',
    /// '@' and '_'. Syntax tokens are checked first, so a position on a string token, a scope-less
    /// token, or a comment when ignoreComments is set returns false with no word. Example with no
    /// tokens: "foo_bar(x)" at character 5 gives "foo_bar" with offset 0.
    /// </summary>
    public bool GetWordAtPosition(int lineIndex, int character, bool ignoreComments, out string word, out int offset, out TmToken oToken)
    {
        TextBufferLine line = this[lineIndex];

        string text = line.Text;
        // A character equal to Length is allowed, so a caret just after the last character still
        // finds the word before it.
        if (line.Length == 0 || character > line.Length || character < 0)
        {
            word = null;
            offset = -1;
            oToken = null;
            return false; // we're out of bounds
        }
        int originChar = Math.Min(character, text.Length);
        int end = originChar;

        oToken = null;

        if (line.FullTokens is { Count: > 0 })
        {
            for (int i = 0; i < line.FullTokens.Count; i++)
            {
                TmToken token = line.FullTokens[i];

                // Past where we want to be
                if (token.StartIndex > character)
                    break;

                if (token.StartIndex == token.EndIndex)
                    continue;

                // Any position at or after the start of a line comment counts as inside it.
                if (ignoreComments && token.StartsWith("comment.line") && character >= token.StartIndex)
                {
                    word = null;
                    offset = -1;
                    return false;
                }

                // The last token is treated as running to the end of the line.
                int endIndex = i < line.FullTokens.Count - 1 ? token.EndIndex : line.Length;
                if (character >= token.StartIndex && character <= endIndex)
                {
                    // If we're on a comment with nothing attached, just return
                    // If we're on a comment but ignoreComments is set, return
                    // If we're on a string with nothing attached, just return
                    if (token.Scope.Count == 0 || ((ignoreComments && token.StartsWith("comment") || token.StartsWith("string") )))
                    {
                        oToken = token;
                        word = null;
                        offset = -1;
                        return false;
                    }
                    
                    oToken = token;

                    // A position exactly at a token's end stops here, keeping this token rather
                    // than one starting at the same place.
                    if (character == endIndex)
                        break;
                }
            }
        }

        // Walks left and then right over word characters in the raw text; token bounds don't limit
        // the word.
        while (originChar >= 1 &&
               (text[originChar - 1] == '#' || text[originChar - 1] == '@' || text[originChar - 1] == '_' || char.IsLetterOrDigit(text[originChar - 1])))
            originChar--;
        
        originChar = Math.Clamp(originChar, 0, end);
        
        while (end < text.Length &&
               (text[end] == '#' || text[end] == '@' || text[end] == '_' || char.IsLetterOrDigit(text[end])))
            end++;

        if (end < originChar || (originChar > text.Length) || (end > text.Length))
        {
            word = null;
            offset = -1;
            return false;
        }

        word = text[originChar..end];
        if (word == string.Empty)
        {
            word = null;
            offset = -1;
            return false;
        }

        offset = originChar;
        return true;
    }

    #region Undo/redo

    /// <summary>
    /// Starts a group of edits described by a new TextEditInfo registered with the stack; the
    /// caller keeps the returned object.
    /// </summary>
    public TextEditInfo BeginEdit(bool appendable, Selection selection, Cursor cursor)
    {
        var info = new TextEditInfo(this, appendable, selection, cursor);
        editStack.BeginEdit(info);

        return info;
    }

    /// <summary>
    /// Returns null when ReadOnly is set or the stack is disabled; otherwise returns the undone
    /// group, which may itself be null.
    /// </summary>
    public TextEditGroup Undo()
    {
        if (ReadOnly)
            return null;

        if (!editStack.Enabled)
            return null;

        // Prevent recording while we do the undo
        RecordEdits = false;
        // Recording is off here so the inverse edits the stack replays through this buffer aren't
        // pushed as new edits; it is set to true afterwards whatever it was before.
        TextEditGroup result = editStack.Undo();
        RecordEdits = true;

        Modified = !editStack.UndoneToStart();

        // Notify of edits
        TextChangeInfo info = result?.EditInfo?.ChangeInfo;
        // Listeners get the replayed group's line range only when the group carries change info.
        if (info != null)
            OnEditComplete.Throw(document, info.LineFrom, info.LineTo);

        return result;
    }

    /// <summary>
    /// Mirrors Undo, replaying the next group forward with recording off.
    /// </summary>
    public TextEditGroup Redo()
    {
        if (ReadOnly)
            return null;

        if (!editStack.Enabled)
            return null;

        // Prevent recording while we do the redo
        RecordEdits = false;
        TextEditGroup result = editStack.Redo();
        RecordEdits = true;

        Modified = !editStack.UndoneToStart();

        // Notify of edits
        TextChangeInfo info = result?.EditInfo?.ChangeInfo;
        if (info != null)
            OnEditComplete.Throw(document, info.LineFrom, info.LineTo);

        return result;
    }

    #endregion

    #region Indentation

    public string GenerateIndentStringForLine(int line) => GenerateIndentStringForLine(this[line].Text);
    /// <summary>
    /// Picks how much analysis to apply by IndentMode: Keep copies the line's level, Braces also
    /// adjusts for a trailing bracket, colon or statement header, and Full adds
    /// AdjustIndentLevelForHeuristics.
    /// </summary>
    public string GenerateIndentStringForLine(string text)
    {
        int indentLevel;
        
        switch (TextEditorPanel.Options.IndentMode)
        {
            case eIndentMode.Keep:
                // BLOCK 1
                indentLevel = DetectIndentLevelForLine(text);
                return GenerateIndentStringForLevel(indentLevel);

            case eIndentMode.Braces:
                // BLOCK 1
                indentLevel = DetectIndentLevelForLine(text);
                // BLOCK 2
                indentLevel = AdjustIndentLevelForBraces(text, indentLevel);
                return GenerateIndentStringForLevel(indentLevel);

            case eIndentMode.Full:
                // BLOCK 1
                indentLevel = DetectIndentLevelForLine(text);
                // BLOCK 2
                indentLevel = AdjustIndentLevelForBraces(text, indentLevel);
                // BLOCK 3
                indentLevel = AdjustIndentLevelForHeuristics(text, indentLevel);
                return GenerateIndentStringForLevel(indentLevel);

            // None and any unlisted mode return null rather than an empty string.
            default:
            case eIndentMode.None:
                return null;
        }
    }

    public int DetectIndentLevelForLine(int line) => DetectIndentLevelForLine(this[line].Text);
    /// <summary>
    /// Counts leading tabs and spaces up to the first other character; each tab is one level and
    /// spaces count in whole tab widths.
    /// </summary>
    public int DetectIndentLevelForLine(string text)
    {
        if (string.IsNullOrEmpty(text))
            return 0;
        
        int tabCount = 0;
        int spaceCount = 0;

        for (int length = text.Length, i = 0; i < length; i++)
        {
            char ch = text[i];
            if (ch == ' ')
            {
                spaceCount++;
            } 
            else if (ch == '\t')
            {
                tabCount++;
            }
            else
            {
                break;
            }
        }

        // Example: a tab, four spaces, then text with TabSize 4 gives 1 + 4/4 = 2; three spaces
        // alone give 0 because of integer division.
        return tabCount + spaceCount / TextEditorPanel.Options.TabSize;
    }

    public int AdjustIndentLevelForBraces(int line, int indentLevel) => AdjustIndentLevelForBraces(this[line].Text, indentLevel);
    /// <summary>
    /// Returns the indent level for the line following text, judged by its last non-whitespace
    /// character.
    /// </summary>
    public int AdjustIndentLevelForBraces(string text, int indentLevel)
    {
        if (string.IsNullOrEmpty(text))
            return indentLevel;

        // Remove whitespace trailing to line contents
        int position = text.Length - 1;
        // The loop stops at index 0, so a line whose only content is its first character is
        // examined at index 0 below.
        for (; position > 0 && char.IsWhiteSpace(text[position]); position--) { }

        if (position < 0)
            return indentLevel;

        char ch = text[position];
        
        // Code block opening on case we have a statement like "if (condition)\n\t...
        if (ch == ')')
        {
            // Align the position with the open bracket
            for (; position > 0 && text[position] != '('; position--) { }

            // Remove trailing whitespace between open bracket and control flow keyword
            position--;
            for (; position > 0 && char.IsWhiteSpace(text[position]); position--) { }
            
            // Confirm whether this is a statement keyword
            int identEnd = position;
            for (; position > 0 && (char.IsLetterOrDigit(text[position]) || text[position] == '_'); position--) { }
            // Steps forward onto the first identifier character when the scan stopped on a
            // non-identifier one.
            if (position >= 0 && !(char.IsLetterOrDigit(text[position]) || text[position] == '_'))
                position++;
            if (position >= 0 && identEnd - position + 1 > 0 && IsStatementKeyword(text.Substring(position, identEnd - position + 1)))
                indentLevel++;
        }
        // Code block opening for brackets/lists or ternaries
        else if (ch is '(' or ':' or '[' or '{')
        {
            // A trailing '(', ':', '[' or '{' opens a block, so the next line goes one level
            // deeper.
            indentLevel++;
        }

        // Closing code blocks from multi-line bracket/list and ternary
        if (ch == '}')
            indentLevel = Math.Max(0, indentLevel - 1);

        return indentLevel;
    }

    public int AdjustIndentLevelForHeuristics(string text, int indentLevel)
    {
        return indentLevel;
    }

    /// <summary>
    /// Example: level 2 with spaces and TabSize 4 gives eight spaces; with tabs it gives two tab
    /// characters.
    /// </summary>
    public string GenerateIndentStringForLevel(int indentLevel)
    {
        int column = IndentLevelToColumn(indentLevel);
        return TextEditorPanel.Options.TabType switch
        {
            eTabType.Tab => new string('\t', column),
            _ => new string(' ', column)
        };
    }

    /// <summary>
    /// Columns count characters, so in tab mode one level is one column.
    /// </summary>
    public int IndentLevelToColumn(int indentLevel)
    {
        return TextEditorPanel.Options.TabType switch
        {
            eTabType.Tab => indentLevel,
            _ => indentLevel * TextEditorPanel.Options.TabSize
        };
    }

    /// <summary>
    /// tabStop is a column as produced by IndentLevelToColumn, so in tab mode it counts tab
    /// characters.
    /// </summary>
    public string GenerateIndentStringForTabStop(int tabStop)
    {
        return TextEditorPanel.Options.TabType switch
        {
            eTabType.Tab => new string('\t', tabStop),
            _ => new string(' ', tabStop)
        };
    }

    /// <summary>
    /// Integer division rounds down: column 6 with spaces and TabSize 4 gives level 1.
    /// </summary>
    public int ColumnToIndentLevel(int column)
    {
        return TextEditorPanel.Options.TabType switch
        {
            eTabType.Tab => column,
            _ => column / TextEditorPanel.Options.TabSize
        };
    }

    public int GetPrecedingWhitespaceLength(int line) => GetPrecedingWhitespaceLength(this[line].Text);
    /// <summary>
    /// Counts leading tab and space characters, not visual columns.
    /// </summary>
    public int GetPrecedingWhitespaceLength(string text)
    {
        if (string.IsNullOrEmpty(text))
            return 0;
        
        int index = 0;
        while (index < text.Length && text[index] is '\t' or ' ')
            index++;

        return index;
    }

    /// <summary>
    /// Returns candidate indent columns for a line, always starting with -1. None adds nothing and
    /// Keep adds the previous line's column. Otherwise it walks up from the line counting braces
    /// right to left until the unmatched '{' enclosing the line, then uses that line's level plus
    /// one. Example in Braces mode: a blank line under "\tvoid f() {" with spaces and TabSize 4
    /// gives { -1, 8 }.
    /// </summary>
    public IReadOnlyList<int> ResolveTabStopsAtLine(int line)
    {
        // -1 means tabstop should take account for the line itself
        var options = TextEditorPanel.Options;
        switch (options.IndentMode)
        {
            case eIndentMode.None:
                return new[] { -1 };
            case eIndentMode.Keep:
                return new[] { -1, IndentLevelToColumn(DetectIndentLevelForLine(line - 1)) };
        }
        
        // Starts at 1 so the first unmatched '{' above brings it to 0; each '}' met on the way
        // raises it.
        int indentLevel = 1;
        
        int indentColumn = -1;
        int leadingWhitespaceStart = int.MaxValue;
        
        bool openBracketKeyword = false;
        int position = line;
        int lastOpenBracket = line;
        
        for (; indentLevel >= 0 && position >= 0; position--)
        {
            TextBufferLine bufLine = this[position];
            string text = bufLine.Text;
            
            TmTokenLine tokens = bufLine.FullTokens;

            // On the starting line only characters up to its first non-whitespace one are scanned,
            // so just a brace opening that line counts; lines above are scanned from their last
            // character.
            leadingWhitespaceStart = Math.Min(bufLine.Length - 1, leadingWhitespaceStart == int.MaxValue ? GetPrecedingWhitespaceLength(position) : bufLine.Length);
            // If the line has a comment token, scanning starts at the comment's start instead, so
            // braces after it are ignored.
            leadingWhitespaceStart = tokens?.FirstOfType("comment")?.StartIndex ?? leadingWhitespaceStart;

            // Track close/open brackets so we know what indent level we need
            bool prevOpenBracket = openBracketKeyword;
            
            for (; leadingWhitespaceStart >= 0 && leadingWhitespaceStart < text.Length; leadingWhitespaceStart--)
            {
                switch (text[leadingWhitespaceStart])
                {
                    case '{':
                        openBracketKeyword = true;
                        // lastOpenBracket remembers the line whose '{' brought the count to 0.
                        if (--indentLevel == 0)
                            lastOpenBracket = position;
                        break;

                    case '}':
                        indentLevel++;
                        break;
                }
            }

            // Ternary resolution
            if (tokens != null && options.IndentMode == eIndentMode.Full)
            {
                // In Full mode with tokens, lines are judged by their first control keyword and
                // never reach the plain brace rule below.
                TmToken token = tokens.FirstOfType("keyword.control");
                if (token != null)
                {
                    // If we're on the line above us and we're not starting a block, use this indent level
                    string ident = SafeSubstring(text, token.StartIndex, token.EndIndex - token.StartIndex);
                    if (position == line - 1)
                    {
                        bool isFlowKeyword = IsStatementKeyword(ident);
                        // prevOpenBracket says whether the line being indented had a '{', so a
                        // brace under "if (x)" keeps the keyword line's indent.
                        if (isFlowKeyword && prevOpenBracket)
                        {
                            indentColumn = IndentLevelToColumn(DetectIndentLevelForLine(position));
                            break;
                        }
                        
                        // A case or default followed by another control keyword on the same line,
                        // such as a break, keeps that line's level.
                        if (isFlowKeyword && (ident is "case" or "default") && tokens.LastOfType("keyword.control") != token)
                        {
                            indentColumn = IndentLevelToColumn(DetectIndentLevelForLine(position));
                            break;
                        }

                        // Any other statement keyword on the line above puts the line one level
                        // deeper.
                        if (isFlowKeyword)
                        {
                            indentColumn = IndentLevelToColumn(DetectIndentLevelForLine(position) + 1);
                            break;
                        }

                        continue;
                    }

                    // Farther up, a control keyword line only decides once the braces have
                    // balanced, using the enclosing '{' line's level plus one.
                    if (indentLevel != 0)
                        continue;

                    indentColumn = IndentLevelToColumn(DetectIndentLevelForLine(lastOpenBracket) + 1);
                    break;
                }

                continue;
            }

            // Outside that branch, the first line where the count reaches 0 or below gives the
            // column.
            if (indentLevel > 0)
                continue;

            indentColumn = IndentLevelToColumn(DetectIndentLevelForLine(position) + 1);
            break;
        }

        // Walking off the top with braces still open means no enclosing block, so column 0; the
        // branch after it turns a computed 0 on a blank line into -1.
        if (position < 0 && indentLevel > 0)
        {
            // We are at the start of the document and no nestings were found
            indentColumn = 0;
        }
        else if (indentColumn == 0 && string.IsNullOrWhiteSpace(this[line].Text))
        {
            // This means no ident; let the TextView deal with it
            indentColumn = -1;
        }
        else if (indentColumn == -1 && indentLevel == 0)
        {
            // Balanced braces with no column chosen fall back to the level of the line where the
            // walk stopped plus one; past the top that line reads as empty, giving level 1.
            indentColumn = IndentLevelToColumn(DetectIndentLevelForLine(position) + 1);
        }

        // -1 means keep the last tabstop or zero if there's no tabstop
        return indentColumn == -1 ? new[] { -1 } : new[] { -1, indentColumn };
    }

    /// <summary>
    /// Clamps length to what remains after offset and returns an empty string for a negative offset
    /// or a non-positive length.
    /// </summary>
    private static string SafeSubstring(string value, int offset, int length)
    {
        length = Math.Min(length, value.Length - offset);
        return offset >= 0 && length > 0 ? value.Substring(offset, length) : "";
    }

    /// <summary>
    /// Re-indents pasted text: each line is trimmed, lines after the first get the indent implied
    /// by the previous formatted line, and a line ending in '}' gets one level less. Text is
    /// returned unchanged when IndentMode is None.
    /// </summary>
    public string PrettyPrintText(string text, int insertLine, int insertCharacter)
    {
        if (TextEditorPanel.Options.IndentMode == eIndentMode.None)
            return text;
        
        // TrimEntries also strips '\r', so "\r\n" input splits cleanly, and every line loses its
        // original indentation.
        string[] lines = text.Split('\n', StringSplitOptions.TrimEntries);
        int lastIndex = Math.Max(0, lines.Length - 1);

        bool keepIndentSize;
        int i;
        if (string.IsNullOrWhiteSpace(this[insertLine].Text))
        {
            keepIndentSize = true;
            i = 0;
        }
        else
        {
            keepIndentSize = false;
            i = 1;
        }

        for (; i <= lastIndex; i++)
        {
            string line = lines[i];
            string newIndent;
            int ws;

            if (i == 0)
            {
                const int tabStop = 0;
                IReadOnlyList<int> tabStops = ResolveTabStopsAtLine(insertLine);
                newIndent = GenerateIndentStringForTabStop(Math.Max(tabStop, tabStops[tabStops.Count - 1]));
            }
            else
            {
                // Uses the already formatted previous line, so indentation carries down line by
                // line; e.g. in Braces mode a line after "if (x)" goes one level deeper than it.
                newIndent = GenerateIndentStringForLine(lines[i - 1]);
            }

            ws = GetPrecedingWhitespaceLength(line);
            string formatted = newIndent + line[ws..];
            
            if (line.Length > 0 && line[line.Length - 1] == '}')
            {
                // One level less than the indent just applied, floored at 0.
                int indentLevel = Math.Max(0, DetectIndentLevelForLine(formatted) - 1);
                newIndent = GenerateIndentStringForLevel(indentLevel);
                formatted = newIndent + line[ws..];
            }

            lines[i] = formatted;
        }
        
        // Only keep the indent size if not inserting on an empty line.
        if (keepIndentSize && lines.Length > 0)
            lines[0] = lines[0].TrimStart();

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Words treated as opening an indented statement when they head a line.
    /// </summary>
    private static bool IsStatementKeyword(string ident)
    {
        return ident is "if" or "else" or "with" or "case" or "for" or "while" or "until" or "begin" or "repeat" or "switch" or "default";
    }

    #endregion

    /// <summary>
    /// Widens ChangeInfo to cover _lineFrom up to _lineFrom + _lineCount; a negative LineFrom means
    /// no range yet. _linesInserted shifts an existing end down, e.g. a range 5 to 6 followed by 3
    /// lines inserted at 2 becomes 2 to 9.
    /// </summary>
    private void LinesChanged(int _lineFrom, int _lineCount, int _linesInserted = 0)
    {
        int lineTo = _lineFrom + _lineCount;

        if (ChangeInfo.LineFrom < 0)
        {
            ChangeInfo.LineFrom = _lineFrom;
            ChangeInfo.LineTo = lineTo;
        }
        else
        {
            if (_lineFrom < ChangeInfo.LineFrom)
                ChangeInfo.LineFrom = _lineFrom;

            if (_linesInserted > 0)
            {
                ChangeInfo.LineTo = Math.Max(ChangeInfo.LineTo + _linesInserted, lineTo);
            }
            else if (lineTo > ChangeInfo.LineTo)
            {
                ChangeInfo.LineTo = lineTo;
            }
        }

        // Every call marks the buffer modified.
        Modified = true;
    }

    /// <summary>
    /// Joins lines with Environment.NewLine and no trailing break; the precomputed capacity
    /// includes one break per line.
    /// </summary>
    public override string ToString()
    {
        int length = 0;

        for (int i = 0; i < lines.Count; i++)
        {
            TextBufferLine line = lines[i];
            length += line.Length;
            length += Environment.NewLine.Length;
        }

        // length is 0 only when there are no lines, since each line adds the newline length.
        if (length == 0)
            return string.Empty;

        var builder = new StringBuilder(length);


        for (int i = 0; i < lines.Count; i++)
        {
            TextBufferLine line = lines[i];

            builder.Append(line.Text);

            if (i < lines.Count - 1)
                builder.Append(Environment.NewLine);
        }

        return builder.ToString();
    }
}
