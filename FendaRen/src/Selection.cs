/*
 * Tracks an editor selection as two anchors, AnchorStart where it began and AnchorEnd that follows
 * the cursor, plus a list of per-line spans derived from them in ascending line order. Begin or
 * Set starts a selection, Update moves AnchorEnd and marks it dirty, and Refresh then recomputes
 * display positions and spans. The spans, not the anchors, drive copying, deleting, tab indent and
 * detab, and hit-testing. Line selections are stream-like and store only their first and last
 * line, Column selections store one span per visible line bounded by display X, and
 * MultiEditColumn holds zero-length spans that act as cursors on several lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FendaRen.CodeFolding;
using FendaRen.Text;

#pragma warning disable CS0282

namespace FendaRen;

public class Selection
{
    /// <summary>
    /// Fixed end of the selection; it may lie after AnchorEnd, which IsInverted reports.
    /// </summary>
    public CursorPos AnchorStart;

    /// <summary>
    /// Moving end, changed by Update; several operations take their resulting cursor column from
    /// the span on this anchor's line.
    /// </summary>
    public CursorPos AnchorEnd;

    private bool m_bActive;

    private eSelectionType m_type;

    private DocumentView m_view;

    private List<LineSpan> m_spans;

    /// <summary>
    /// Set when the anchors change; Refresh rebuilds spans only while it is set, so spans lag the
    /// anchors until Refresh runs.
    /// </summary>
    private bool m_bDirty;

    /// <summary>
    /// Set whenever Active is assigned or spans are rebuilt or cleared; nothing in this class sets
    /// it back to false.
    /// </summary>
    public bool Updated;

    public bool Active {
        get => m_bActive;
        set {
            m_bActive = value;
            Updated   = true;
        }
    }

    public eSelectionType Type => m_type;

    public List<LineSpan> SelectionSpans => m_spans;

    /// <summary>
    /// Builds new CursorPos objects from the source anchors and a new span list, so the copy's list
    /// can change without touching the source's; m_bDirty and Updated are not carried over and
    /// start false.
    /// </summary>
    public Selection(Selection _sel)
    {
        AnchorStart = new CursorPos(_sel.AnchorStart);
        AnchorEnd = new CursorPos(_sel.AnchorEnd);
        m_bActive = _sel.m_bActive;
        m_type = _sel.m_type;
        m_view = _sel.m_view;
        m_spans = new List<LineSpan>(_sel.m_spans);
    }

    /// <summary>
    /// Compares only the line and column of both anchors; type, Active state and spans are ignored,
    /// so a Line and a Column selection over the same anchors count as equal.
    /// </summary>
    public bool Equals(Selection _sel)
    {
        if (_sel.AnchorStart.Line == AnchorStart.Line &&
            _sel.AnchorStart.Column == AnchorStart.Column &&
            _sel.AnchorEnd.Line == AnchorEnd.Line &&
            _sel.AnchorEnd.Column == AnchorEnd.Column)
            return true;

        return false;
    }

    /// <summary>
    /// Orders the anchors so the area always runs from the earlier position to the later one.
    /// </summary>
    public SelectionArea GetSelectionArea()
    {
        SelectionArea result;
        if (IsInverted())
            result = new SelectionArea(AnchorEnd.GetPos(), AnchorStart.GetPos());
        else
            result = new SelectionArea(AnchorStart.GetPos(), AnchorEnd.GetPos());

        return result;
    }

    public bool IsColumnSelect()
    {
        return Active && (m_type == eSelectionType.Column || m_type == eSelectionType.MultiEditColumn);
    }

    public bool IsMultiColumnEdit()
    {
        return Active && m_type == eSelectionType.MultiEditColumn;
    }

    public bool IsValid()
    {
        // A zero-width selection on one line produces no span, so it can be active without being
        // valid.
        return Active && m_spans.Count > 0;
    }

    public Selection(DocumentView _view)
    {
        m_view = _view;
        m_spans = new List<LineSpan>();
    }

    /// <summary>
    /// Both anchors start as separate objects at the cursor; m_bDirty is not set, so spans stay
    /// empty until Update moves AnchorEnd and Refresh runs.
    /// </summary>
    public void Begin(CursorPos _cpos, eSelectionType _type)
    {
        AnchorStart = new CursorPos();
        AnchorStart.Assign(_cpos);
        AnchorEnd = new CursorPos();
        AnchorEnd.Assign(_cpos);
        m_type = _type;
        m_spans.Clear();
        Active = true;
    }

    /// <summary>
    /// Only plain Column selections qualify, and an empty span list also counts as empty; Delete
    /// uses this to tell a zero-width rectangle (a cursor column on several lines) from one holding
    /// text.
    /// </summary>
    public bool IsEmptyColumnSelection()
    {
        if (m_type != eSelectionType.Column)
            return false;

        foreach (LineSpan span in m_spans) {
            if (span.Length > 0)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Calls that do not move AnchorEnd are ignored; moving it ends multi-cursor editing by turning
    /// MultiEditColumn back into a plain Column selection.
    /// </summary>
    public void Update(CursorPos _cpos)
    {
        if (_cpos.Column != AnchorEnd.Column || _cpos.Line != AnchorEnd.Line) {
            AnchorEnd.Assign(_cpos);
            m_bDirty = true;

            if (m_type == eSelectionType.MultiEditColumn)
                m_type = eSelectionType.Column;
        }
    }

    public void Refresh()
    {
        if (m_bDirty) {
            m_bDirty = false;

            // Display X must be set on both anchors before CalculateSpans, because Column spans
            // are built from DisplayX rather than from character columns.
            AnchorStart.SetDisplayX(m_view);
            AnchorEnd.SetDisplayX(m_view);

            CalculateSpans();
            Updated = true;
        }
    }

    public bool IsInverted()
    {
        // True when AnchorEnd comes before AnchorStart, comparing lines first and then columns.
        if (AnchorEnd.Line < AnchorStart.Line || (AnchorEnd.Line == AnchorStart.Line && AnchorEnd.Column < AnchorStart.Column))
            return true;

        return false;
    }

    /// <summary>
    /// Unlike Begin, this marks the selection dirty so the next Refresh builds spans from the given
    /// positions.
    /// </summary>
    public void Set(TextPos _p0, TextPos _p1, eSelectionType _type)
    {
        AnchorStart = new CursorPos(_p0);
        AnchorEnd = new CursorPos(_p1);
        m_type = _type;
        Active = true;
        m_bDirty = true;
    }

    /// <summary>
    /// Because the Active setter sets Updated, the return value is true on every call.
    /// </summary>
    public bool Cancel()
    {
        Active = false;

        if (m_spans?.Any() == true) {
            m_spans.Clear();
            Updated = true;
        }

        return Updated;
    }

    public int GetLineCount()
    {
        int _, lineCount;
        GetLineRange(out _, out lineCount);
        return lineCount;
    }

    public void GetLineRange(out int _lineFrom, out int _lineCount)
    {
        _lineFrom = _lineCount = 0;
        if (m_spans.Count > 0) {
            _lineFrom = m_spans[0].Line;
            _lineCount = 1;

            if (m_spans.Count > 1) {
                int lineTo = m_spans[^1].Line;
                _lineCount = lineTo - _lineFrom + 1;
            }
        }
    }

    /// <summary>
    /// Rebuilds m_spans from the anchors. A single-line selection of any type yields at most one
    /// span between the two columns; across several lines only the Line and Column types build
    /// spans.
    /// </summary>
    private void CalculateSpans()
    {
        m_spans.Clear();

        Document doc = m_view.GetDocument();

        int startLine = AnchorStart.Line;
        int endLine = AnchorEnd.Line;

        if (startLine == endLine) {
            int left, right;
            if (AnchorStart.Column < AnchorEnd.Column) {
                left = AnchorStart.Column;
                right = AnchorEnd.Column;
            }
            else {
                left = AnchorEnd.Column;
                right = AnchorStart.Column;
            }

            // Example: columns 8 and 3 give a span at 3 of length 5; equal columns add nothing.
            if (right - left > 0) {
                LineSpan span = new LineSpan(startLine, left, right - left);
                m_spans.Add(span);
            }
        }
        else {
            switch (m_type) {
                // Only two spans are stored: the first line from its anchor column to the line
                // end, and the last line from column 0 up to its anchor column; the lines between
                // are implied.
                case eSelectionType.Line: {
                    CursorPos firstLine;
                    CursorPos lastLine;
                    if (startLine < endLine) {
                        firstLine = AnchorStart;
                        lastLine = AnchorEnd;
                    }
                    else {
                        firstLine = AnchorEnd;
                        lastLine = AnchorStart;
                    }

                    int length = doc.GetLineLength(firstLine.Line, false);
                    LineSpan span = new LineSpan(firstLine.Line, firstLine.Column, length - firstLine.Column);
                    m_spans.Add(span);

                    span = new LineSpan(lastLine.Line, 0, lastLine.Column);
                    m_spans.Add(span);
                    break;
                }

                // The rectangle's bounds are display X values that each line maps back to its own
                // character positions, so the same visual columns can cover different character
                // ranges on different lines.
                case eSelectionType.Column: {
                    int firstLine, lastLine;
                    if (AnchorStart.Line < AnchorEnd.Line) {
                        firstLine = AnchorStart.Line;
                        lastLine = AnchorEnd.Line;
                    }
                    else {
                        firstLine = AnchorEnd.Line;
                        lastLine = AnchorStart.Line;
                    }

                    int left, right;
                    if (AnchorStart.DisplayX <= AnchorEnd.DisplayX) {
                        left = AnchorStart.DisplayX;
                        right = AnchorEnd.DisplayX;
                    }
                    else {
                        left = AnchorEnd.DisplayX;
                        right = AnchorStart.DisplayX;
                    }

                    ITextSnapshot currentSnapshot = doc.TextBuffer.CurrentSnapshot;
                    for (int line = firstLine; line <= lastLine;) {
                        int start = doc.DisplayXToCharPos(left, line);
                        int end = doc.DisplayXToCharPos(right, line);

                        LineSpan span;
                        // The two mapped positions are ordered per line so the span length is
                        // never negative.
                        if (end >= start)
                            span = new LineSpan(line, start, end - start);
                        else
                            span = new LineSpan(line, end, start - end);

                        m_spans.Add(span);
                        // Moving through FoldState steps over collapsed content; if the line does
                        // not advance, the loop stops there instead of repeating it, even before
                        // lastLine.
                        int nextLine = m_view.FoldState.AdvanceCursorLine(line, 1);
                        if (nextLine == line)
                            break;

                        line = nextLine;
                    }

                    break;
                }
            }
        }

        // We need to check if a fold region has been selected using line selection, as it is considered
        // a special case and we need to extend the rectangle below
        if (m_spans.Count > 0 && m_type == eSelectionType.Line) {
            // When the last span of a Line selection covers the visible text of a collapsed
            // region's start line, that span is replaced (or, for a one-line selection, followed)
            // by a span over the whole end line of the region, so the hidden block is selected
            // with it.
            LineSpan lastSpan = m_spans[^1];
            FoldRegion foldRegion = SelectedFoldedRegionStart(doc, lastSpan);
            if (foldRegion != null) {
                int length = doc.GetLineLength(foldRegion.EndLine, false);
                LineSpan endSpan = new LineSpan(foldRegion.EndLine, 0, length);
                if (m_spans.Count == 1) {
                    m_spans.Add(endSpan);
                }
                else {
                    m_spans[^1] = endSpan;
                }
            }
        }
    }

    /// <summary>
    /// Returns the region only when the line starts a collapsed fold and the span covers its
    /// visible text, from the first non-blank character through the end with trailing whitespace
    /// trimmed. Example: for "    #region X  " the text runs from 4 to 13, so a span from 2 to 15
    /// qualifies and one starting at 5 does not. Blank lines never qualify.
    /// </summary>
    private FoldRegion SelectedFoldedRegionStart(Document _doc, LineSpan _span)
    {
        FoldRegion foldRegion = null;
        ITextSnapshotLine bufferLine = _doc.TextBuffer.CurrentSnapshot.GetLine(_span.Line);
        if (bufferLine != null) {
            FoldInfo foldInfo = bufferLine.FoldInfo;
            if (foldInfo is { RegionStart: true } && m_view.FoldState.IsCollapsed(foldInfo.Id)) {
                string valueToTest = bufferLine.GetText().TrimEnd();
                int startOfFoldMarker = Array.FindIndex(valueToTest.ToCharArray(), _c => char.IsWhiteSpace(_c) == false);
                if (startOfFoldMarker != -1) {
                    bool selected = _span.Start <= startOfFoldMarker && _span.End >= valueToTest.Length;
                    if (selected) {
                        foldRegion = _doc.FoldData.GetRegion(foldInfo.Id);
                    }

                }
            }
        }

        return foldRegion;

    }

    /// <summary>
    /// Start of the first span, which is on the topmost selected line; (0,0) when there are no
    /// spans.
    /// </summary>
    public TextPos GetStartPosition()
    {
        TextPos start = new TextPos(0, 0);
        if (m_spans.Count > 0) {
            LineSpan span = m_spans[0];
            start = new TextPos(span.Line, span.Start);
        }

        return start;
    }

    /// <summary>
    /// Returns one string per selected line, or null when there are no spans. Line selections take
    /// the tail of the first line, every interior line whole, and the head of the last line; column
    /// spans and the first line are clamped to the line's current length, so spans reaching past a
    /// shorter line give shorter or empty strings.
    /// </summary>
    internal List<string> GetSelectionText()
    {
        ITextSnapshot snapShot = m_view.GetDocument().TextBuffer.CurrentSnapshot;
        if (m_spans.Count <= 0)
            return null;

        List<string> textList = new List<string>();
        if (m_type == eSelectionType.Line) {
            LineSpan span = m_spans[0];
            string textLine = snapShot.GetLine(span.Line).GetText();

            // Example: a line of 5 characters with a span from 3 of length 10 yields 2 characters.
            int length = Math.Max(0, Math.Min(span.Length, textLine.Length - span.Start));
            string substr = textLine.Substring(Math.Min(textLine.Length, span.Start), length);
            textList.Add(substr);

            if (m_spans.Count > 1) {
                LineSpan span2 = m_spans[^1];
                for (int i = span.Line + 1; i < span2.Line; ++i) {
                    ITextSnapshotLine bufferLine = snapShot.GetLine(i);
                    if (bufferLine != null) {
                        substr = bufferLine.GetText();
                        textList.Add(substr);
                    }
                }

                ITextSnapshotLine tempLine = snapShot.GetLine(span2.Line);
                if (tempLine != null) {
                    textLine = tempLine.GetText();
                    substr = textLine.Substring(Math.Min(tempLine.Length, span2.Start), Math.Min(tempLine.Length, span2.Length));
                    textList.Add(substr);
                }
            }
        }
        else {
            foreach (LineSpan span in m_spans) {
                string textLine = snapShot.GetLine(span.Line).GetText();

                int startIndex = span.Start;
                int length = span.Length;
                if (startIndex > textLine.Length)
                    startIndex = textLine.Length;

                if (length > textLine.Length - startIndex)
                    length = textLine.Length - startIndex;

                string substr = textLine.Substring(startIndex, length);
                textList.Add(substr);
            }
        }

        return textList;
    }

    internal void CopyToClipboard()
    {
        List<string> textList = GetSelectionText();
        // The flag marks the text as coming from a Column selection; a MultiEditColumn selection
        // is passed as not column.
        CodeEditor.GetClipboard().Copy(textList, m_type == eSelectionType.Column);
    }

    /// <summary>
    /// Turns a multi-line rectangle into cursors by collapsing each span to zero length at its
    /// start; a single span leaves everything unchanged. The span whose start goes into AnchorStart
    /// is the one on AnchorStart's own line, which is the bottom one when the selection runs
    /// upward.
    /// </summary>
    private void EnableMultiEdit()
    {
        if (m_spans.Count > 1) {
            // collapse all spans
            for (int i = 0; i < m_spans.Count; ++i) {
                LineSpan span = m_spans[i];
                m_spans[i] = new LineSpan(span.Line, span.Start, 0);
            }

            Active = true;
            m_type = eSelectionType.MultiEditColumn;

            // set selection.AnchorStart at the column where the final cursor ends
            int newColumn;
            if (AnchorEnd.Line < AnchorStart.Line)
                newColumn = m_spans[^1].Start;
            else
                newColumn = m_spans[0].Start;

            AnchorStart.Column = newColumn;
        }
    }

    /// <summary>
    /// Returns false when nothing was deleted: during multi-cursor editing, or for a zero-width
    /// column selection, which instead becomes multi-cursor mode or is cancelled. Text is copied
    /// first, while the spans still point at it, and _endPos receives the position left after the
    /// delete.
    /// </summary>
    internal bool Delete(bool _bCopy, bool _bAllowMultiEdit, ref TextPos _endPos)
    {
        if (IsMultiColumnEdit())
            return false; // we don't delete anything when doing multiple edits

        if (_bCopy)
            CopyToClipboard();

        if (IsEmptyColumnSelection()) {
            // this was just a transition from Column selection mode to MultiColumnEdit mode which can be cancelled
            if (m_spans.Count > 1 & _bAllowMultiEdit)
                EnableMultiEdit();
            else
                Cancel();

            return false;
        }

        Document doc = m_view.GetDocument();
        ITextBuffer buffer = doc.TextBuffer;

        // Active is cleared before editing; EnableMultiEdit at the end turns it on again for
        // column deletes.
        Active = false;

        // Handle special case of deleting a line so we join the remaining text
        if (m_type == eSelectionType.Line) {
            LineSpan firstSpan = m_spans[0];
            doc.Delete(firstSpan.Line, firstSpan.Start, firstSpan.Length);

            if (m_spans.Count > 1) {
                LineSpan lastSpan = m_spans[^1];
                doc.Delete(lastSpan.Line, lastSpan.Start, lastSpan.Length);

                int lineCount = lastSpan.Line - firstSpan.Line + 1;
                if (lineCount > 2) {
                    int lineIndexToDelete = firstSpan.Line + 1;
                    buffer.DeleteLines(lineIndexToDelete, lineCount - 2);
                }

                buffer.JoinLines(firstSpan.Line);
            }

            _endPos.Line = m_spans[0].Line;
            _endPos.Column = m_spans[0].Start;
        }
        else {
            // Each column span is removed on its own line, so line numbers do not shift between
            // deletes, and the end position comes from the span on AnchorEnd's line. The spans
            // keep their old lengths; EnableMultiEdit collapses them to their starts, which are
            // the columns left after the delete.
            foreach (LineSpan span in m_spans)
                buffer.Delete(new TextPos(span.Line, span.Start), span.Length);

            int i = AnchorEnd.Line < AnchorStart.Line ? 0 : m_spans.Count - 1;
            _endPos.Line = m_spans[i].Line;
            _endPos.Column = m_spans[i].Start;

            if (_bAllowMultiEdit)
                EnableMultiEdit();
        }

        return true;
    }

    /// <summary>
    /// Removes indentation and returns the cursor column minus AnchorEnd's column, or 0 when
    /// nothing was done. For a column or single-span selection every span must have whitespace just
    /// before its start or nothing changes, and the spans and anchors are shifted directly. For a
    /// multi-line stream selection each covered line is detabbed and the spans are rebuilt on the
    /// next Refresh.
    /// </summary>
    internal int DeTabSelection()
    {
        if (m_spans.Count == 0)
            return 0;

        Document doc = m_view.GetDocument();
        if (IsColumnSelect() || m_spans.Count == 1) {
            bool bAllSpaces = true;
            foreach (LineSpan span in m_spans) {
                string line = doc.GetTextForLine(span.Line);

                if (span.Start <= 0 || (span.Start <= line.Length && char.IsWhiteSpace(line[span.Start - 1]) == false)) {
                    bAllSpaces = false;
                    break;
                }
            }

            if (!bAllSpaces)
                return 0;

            bool isInverted = IsInverted();
            CursorPos p0 = isInverted ? AnchorEnd : AnchorStart;
            CursorPos p1 = isInverted ? AnchorStart : AnchorEnd;

            for (int i = 0; i < m_spans.Count; ++i) {
                LineSpan span = m_spans[i];
                // DeTabAtPosition returns how many characters it removed before the span, so the
                // span, and the anchors on the first and last spans, move left by that amount.
                int nCharacters = doc.DeTabAtPosition(span.Line, span.Start);
                m_spans[i] = new LineSpan(span.Line, span.Start - nCharacters, span.Length);

                if (i == 0)
                    p0.Column -= nCharacters;

                if (i == m_spans.Count - 1)
                    p1.Column -= nCharacters;
            }

            int deltaColumn = m_view.CursorPos.Column - AnchorEnd.Column;
            return deltaColumn;
        }

        GetLineRange(out int firstLine, out int lineCount);
        bool invert = IsInverted();
        CursorPos selectionStart = invert ? AnchorEnd : AnchorStart;
        CursorPos selectionEnd = invert ? AnchorStart : AnchorEnd;
        for (int i = 0; i < lineCount; ++i) {
            // A last line whose selection ends at column 0 has nothing selected on it, so it is
            // left alone.
            if ((i == lineCount - 1) && (selectionEnd.Column == 0))
                continue;

            int currLine = firstLine + i;
            int nSpaces = doc.DeTabLine(currLine);
            if (nSpaces > 0) {
                // Only the first line's start column and the last line's end column are adjusted,
                // never below 0; interior lines carry no anchor.
                if (i == 0)
                    selectionStart.Column = Math.Max(selectionStart.Column - nSpaces, 0);
                else {
                    if (i == lineCount - 1)
                        selectionEnd.Column = Math.Max(selectionEnd.Column - nSpaces, 0);
                }
            }
        }
        m_bDirty = true;

        return m_view.CursorPos.Column - AnchorEnd.Column;
    }

    private void ColumnSelectionTabInsert()
    {
        bool isInverted = IsInverted();

        CursorPos p0 = isInverted ? AnchorEnd : AnchorStart;
        CursorPos p1 = isInverted ? AnchorStart : AnchorEnd;

        for (int i = 0; i < m_spans.Count; ++i) {
            LineSpan span = m_spans[i];
            // InsertTabOp returns the column after the inserted indent, so subtracting the old
            // start gives the characters added; each span and the anchors on the first and last
            // spans shift right by that count.
            int nSpaces = m_view.InsertTabOp(span.Line, span.Start, null, false) - span.Start;
            m_spans[i] = new LineSpan(span.Line, span.Start + nSpaces, span.Length);

            if (i == 0)
                p0.Column += nSpaces;

            if (i == m_spans.Count - 1)
                p1.Column += nSpaces;
        }
    }

    /// <summary>
    /// Column and multi-cursor selections insert a tab at each span start. Stream selections insert
    /// a tab or TabSize spaces at column 0 of each covered line, skipping blank lines and a last
    /// line selected only up to column 0.
    /// </summary>
    internal void TabIndentSelection()
    {
        if (m_type == eSelectionType.Column || m_type == eSelectionType.MultiEditColumn) {
            ColumnSelectionTabInsert();
        }
        else {
            GetLineRange(out int line, out int lineCount);
            bool invert = IsInverted();
            Document doc = m_view.GetDocument();

            string tab;
            if (doc.Options.KeepTabs) {
                tab = "\t";
            }
            else {
                int tabSize = doc.Options.TabSize;
                tab = new string(' ', tabSize);
            }

            CursorPos selectionStart = invert ? AnchorEnd : AnchorStart;
            CursorPos selectionEnd = invert ? AnchorStart : AnchorEnd;
            for (int i = 0; i < lineCount; ++i) {
                int currLine = line + i;
                if (string.IsNullOrWhiteSpace(doc.GetTextForLine(currLine)))
                    continue;
                if ((i == lineCount - 1) && (selectionEnd.Column == 0))
                    continue;

                doc.Insert(currLine, 0, tab);
                // A start at column 0 is not moved, so the inserted indent falls inside the
                // selection; otherwise the anchor moves with its text.
                if ((i == 0) && (selectionStart.Column > 0))
                    selectionStart.Column += tab.Length;
                else {
                    if (i == lineCount - 1)
                        selectionEnd.Column += tab.Length;
                }
            }

            // Spans are rebuilt from the adjusted anchors on the next Refresh.
            m_bDirty = true;
        }
    }

    /// <summary>
    /// Creates one zero-length cursor span per entry in _positions, on consecutive lines starting
    /// at the upper anchor's line, so the array length, not the anchors, sets how many lines get
    /// cursors. m_bDirty is cleared so a Refresh keeps these spans instead of rebuilding them from
    /// the anchors.
    /// </summary>
    internal void SetMultiEditSelection(TextPos _p0, TextPos _p1, int _startLine, int[] _positions)
    {
        AnchorStart = new CursorPos(_p0);
        AnchorEnd = new CursorPos(_p1);

        m_type = eSelectionType.MultiEditColumn;
        Active = true;
        m_bDirty = false;

        int firstLine, lastLine;
        if (AnchorEnd.Line < AnchorStart.Line) {
            firstLine = AnchorEnd.Line;
            lastLine = AnchorStart.Line;
        }
        else {
            firstLine = AnchorStart.Line;
            lastLine = AnchorEnd.Line;
        }

        m_spans.Clear();
        for (int i = 0; i < _positions.Length; ++i) {
            int l = firstLine + i;
            int p = _positions[i];

            LineSpan span = new LineSpan(l, p, 0);
            m_spans.Add(span);
        }
    }

    /// <summary>
    /// Deletes _length characters before every cursor and moves each cursor back by that amount; a
    /// cursor at 10 with length 3 removes columns 7 to 9 and sits at 7. Each anchor then takes the
    /// column of the span on its own line.
    /// </summary>
    internal void IMEDeleteSegmentMulti(int _length)
    {
        Document doc = m_view.GetDocument();
        for (int i = 0; i < m_spans.Count; ++i) {
            LineSpan originalSpan = m_spans[i];

            int charNum = originalSpan.Start - _length;
            doc.Delete(originalSpan.Line, charNum, _length);
            m_spans[i] = new LineSpan(originalSpan.Line, charNum, 0);
        }

        if (AnchorEnd.Line < AnchorStart.Line) {
            AnchorStart.Column = m_spans[^1].Start;
            AnchorEnd.Column = m_spans[0].Start;
        }
        else {
            AnchorStart.Column = m_spans[0].Start;
            AnchorEnd.Column = m_spans[^1].Start;
        }
    }

    /// <summary>
    /// Runs _editOp at every cursor and moves each cursor to the column it returns. AnchorStart
    /// takes the new column on its own line, and the return value is the new column on AnchorEnd's
    /// line.
    /// </summary>
    internal int ApplyMultiEditOperation(LineEditOperation _editOp, string _text)
    {
        int leftColumn = 0;

        bool isInverted = AnchorEnd.Line < AnchorStart.Line;
        for (int i = 0; i < m_spans.Count; ++i) {
            LineSpan originalSpan = m_spans[i];
            int newColumn = _editOp(originalSpan.Line, originalSpan.Start, _text, true);
            if (isInverted) {
                if (i == 0)
                    leftColumn = newColumn;
            }
            else {
                if (i == m_spans.Count - 1)
                    leftColumn = newColumn;
            }

            m_spans[i] = new LineSpan(originalSpan.Line, newColumn, 0);
        }

        int finalColumn;
        if (AnchorEnd.Line < AnchorStart.Line)
            finalColumn = m_spans[^1].Start;
        else
            finalColumn = m_spans[0].Start;

        AnchorStart.Column = finalColumn;
        return leftColumn;
    }

    /// <summary>
    /// Hit-tests a character position. For Line selections the first line counts from its start
    /// onward (only up to its end when it is the only line), the last line up to its end, and
    /// interior lines entirely. Column spans include both edges, and MultiEditColumn selections
    /// never match.
    /// </summary>
    internal bool CursorPosInSelection(int _charPos, int _line)
    {
        if (!IsValid())
            return false;

        GetLineRange(out int firstLine, out int lineCount);
        if (_line >= firstLine && _line < firstLine + lineCount) {
            if (m_type == eSelectionType.Line) {
                LineSpan firstSpan = m_spans[0];
                LineSpan lastSpan = m_spans[^1];

                if (_line == firstSpan.Line) {
                    if (_charPos >= firstSpan.Start && (m_spans.Count > 1 || _charPos <= firstSpan.End))
                        return true;
                }
                else if (_line == lastSpan.Line) {
                    if (_charPos <= lastSpan.End)
                        return true;
                }
                else
                    return true;
            }
            else if (m_type == eSelectionType.Column) {
                foreach (LineSpan span in m_spans) {
                    if (_line == span.Line && _charPos >= span.Start && _charPos <= span.End)
                        return true;
                }
            }
        }

        return false;
    }
}
