/*
 * Stores per-line lexer output and per-character display positions, and builds a render-ready
 * snapshot of the rows a view currently shows. RenderData.Build reads the document options, works
 * out the cursor and symbol-match positions, then calls BuildText to walk visible lines through
 * the fold state, skipping collapsed regions and collecting highlight spans. It then calls
 * CalculateSelection, which turns character-based selections into display-X spans keyed by render
 * row. CalculateSelection reads the TextLines that BuildText has just filled, so the order of
 * these calls matters. The whole-word pattern that CalculateSelection stores is only used by the
 * next Build's BuildText.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using SolbeTec.Core.Utils;
using FendaRen.CodeFolding;
using FendaRen.Config;
using FendaRen.Preferences;
using FendaRen.Text;

namespace FendaRen
{
    /// <summary>
    /// Per-line data kept on a snapshot line's UserData; BuildText reads it back with an 'as' cast.
    /// The three end-of-line fields carry the lexer's state into the following line.
    /// </summary>
    public class LineData
    {
        // Colour spans for this line
        public ColourSpan[] colourSpans;
        // Lexer state by the END of the line, for next line
        public FendaRen.Config.eColourType endColour;
        // The template we're in by the END of the line, for the next line
        public int nTemplate;
        // Brace count by the END of the line, for the next line
        public int countBrace;
        // Display widths for a given line
        public LineDisplayMetrics displayMetrics;

        // Find the syntax colour span for position within a line
        internal bool GetSpanForPos(int _pos, out ColourSpan _cspan)
        {
            // A null span array means the line has no colour information, and the method falls
            // through to return false with a default span.
            if (colourSpans != null)
            {
                for (int t = 0; t < colourSpans.Length; ++t)
                {
                    ColourSpan cspan = colourSpans[t];
                    // A linear scan in which the first span containing the position wins. A
                    // position matches when it lies in [Start, End), and the End of the last span
                    // also counts so the caret at the line's end takes the last colour. With spans
                    // [0,4) and [4,9), position 4 gives the second span and 9 also gives the
                    // second.
                    if (_pos >= cspan.span.Start)
                    {
                        if (_pos < cspan.span.End || (_pos == cspan.span.End && t == colourSpans.Length - 1))
                        {
                            _cspan = cspan;
                            return true;
                        }
                    }
                }
            }
            _cspan = default;
            return false;
        }
    }

    public struct ColourSpan
    {
        public Span span;
        public FendaRen.Config.eColourType type;

        public ColourSpan(Span _span, FendaRen.Config.eColourType _type)
        {
            this.span = _span;
            this.type = _type;
        }

        /// <summary>
        /// Builds the Span from start and length, passing 0 as its third argument.
        /// </summary>
        public ColourSpan(int _start, int _length, FendaRen.Config.eColourType _type)
        {
            this.span = new Span(_start, _length, 0);
            this.type = _type;
        }
    }
    
    public class LineDisplayMetrics
    {
        /// <summary>
        /// One row per character: column 0 holds the character's start X and column 1 its end X.
        /// </summary>
        int[,] m_displayWidths;
        public LineDisplayMetrics(int[,] _data)
        {
            m_displayWidths = _data;
        }

        public int GetLineWidth()
        {
            // The line width is the end X of the last character; a line with no characters has
            // width 0.
            int iLength = m_displayWidths.GetLength(0);
            return iLength > 0 ? m_displayWidths[iLength - 1, 1] : 0;
        }

        public int GetCharWidth(int _charPos)
        {
            // Positions outside the character range give width 0.
            int iLength = m_displayWidths.GetLength(0);
            if (_charPos >= 0 && _charPos < iLength)
            {
                int start = m_displayWidths[_charPos, 0];
                int end = m_displayWidths[_charPos, 1];
                return Math.Abs(end - start);
            }
            return 0;
        }

        /// <summary>
        /// The X of a character: its start, or its end without _useStartPos. Past the last
        /// character each position adds one space width.
        /// </summary>
        public int GetWidthAtPos(int _charPos, int _spaceWidth, bool _useStartPos)
        {
            int iLength = m_displayWidths.GetLength(0);
            if (_charPos < 0 || iLength == 0)
                return 0;
            // Positions past the end are padded with space widths. With 3 characters ending at X
            // 30 and a space width of 10, position 3 gives 30 + 1*10 = 40 and position 5 gives 60.
            if (_charPos >= iLength)
                return GetLineWidth() + (_charPos - iLength + 1) * _spaceWidth;
            return m_displayWidths[_charPos, _useStartPos ? 0 : 1];
        }

        /// <summary>
        /// Maps a display X (such as a click) back to a character index, the inverse of
        /// GetWidthAtPos.
        /// </summary>
        public int GetPosAtWidth(int _displayWidth, int _spaceWidth, string _originalText)
        {
            // Negative X values are clamped to 0, so clicks left of the text land on the first
            // character.
            _displayWidth = Math.Max(_displayWidth, 0);
            int iLength = m_displayWidths.GetLength(0);
            int iDisplayWidth = GetLineWidth();

            if (_displayWidth >= iDisplayWidth)
            {
                int _extraWidth = _displayWidth - iDisplayWidth;
                // Past the line end, each full space width adds one character; the divisor is kept
                // at least 1 so a zero space width can't divide by zero. With 3 characters ending
                // at 30 and a space width of 10, X 55 gives 2 + 2 = 4.
                int iExtraChars = _extraWidth / Math.Max(1,_spaceWidth);
                return iLength - 1 + iExtraChars;
            }

            int i0 = 0;
            int i1 = 0;
            for (int t = 0; t < iLength; ++t)
            {
                i0 = m_displayWidths[t, 0];
                i1 = m_displayWidths[t, 1];
                // Looks for the character whose [start, end) range contains the X.
                if (_displayWidth >= i0)
                {
                    if (_displayWidth < i1)
                    {
                        // A tab snaps to the position after it once the X passes its float
                        // midpoint. A tab spanning 0..40 clicked at X 25 returns 1.
                        if (t < _originalText.Length && _originalText[t] == '\t' && _displayWidth > (i0 + i1) * 0.5f)
                            return t + 1;

                        // If we are on the max edge of our 'click range'
                        if (_displayWidth > (int)Math.Ceiling((i0 + i1) * 0.5))
                        {
                            if (t < iLength - 1 && m_displayWidths[t + 1, 0] == i1)
                                return t + 1;
                            else if (t < iLength - 2 && m_displayWidths[t + 2, 0] == i1)
                                return t + 2;
                            else if (t > 0 && m_displayWidths[t - 1, 0] == i1)
                                return t - 1;
                        }
                        return t;
                    }
                }
            }
            // An X that falls in no character's range, such as a gap between ranges, returns the
            // character count.
            return iLength;
        }
    }

    public class RenderData
    {
        public List<TextLine> TextLines;
        public TextSelection Selection;
        public TextSelection GhostSelection;
        /// <summary>
        /// Fetched from the code-completion service on every access rather than stored.
        /// </summary>
        public CodeCompData CodeCompletions { get { return CodeEditor.CodeCompletion.GetCurrentCodeCompletions(DocView); } }
        public FendaRen.Config.CodeDefinition.ESymbolMatchType SymbolMatchEnable;
        public int SymbolMatchLine;
        public int SymbolMatchDisplayX;

        public int CursorLine;
        /// <summary>
        /// Row index of the cursor within TextLines, or -1 when the cursor's line is not among the
        /// rendered rows.
        /// </summary>
        public int CursorRenderLine;
        public int CursorColumn;
        // The X display position of our cursor, including tabs etc.
        public int CursorDisplayX;
        public bool OverwriteCursor;
        public int CursorWidth;

        public ITextStyleConfig StyleConfig;
        public IDocumentSettings Settings;

        public DocumentView DocView;
        public int TabSize;
        public bool ShowTabLines;
        public bool ShowWhitespace;
        public int MaxDisplayWidth;

        /// <summary>
        /// Whole-word pattern built from a single-word main selection; BuildText uses it only when
        /// no explicit highlight is set.
        /// </summary>
        Regex m_searchPattern;
        /// <summary>
        /// Explicit highlight set through HighlightWord; it takes priority over m_searchPattern in
        /// BuildText.
        /// </summary>
        Regex m_highlightWord;
        RegexOptions m_highlightWordOptions;
        // If this is true you can only highlight in the 'ghost selection' field
        bool m_bHighlightInSelection;
        string m_lastHighlightWord;
        public TextSelection HighlightedSections;

        public bool ShowFoldRegions;

        /// <summary>
        /// Linear search by text line number; lines that are scrolled off or hidden in a collapsed
        /// fold are not present.
        /// </summary>
        public int GetRenderLineIndex(int _textLine)
        {
            // Will return -1 if not found
            return (TextLines.FindIndex(_tl => _tl.LineNumber == _textLine));
        }

        public RenderData()
        {
            TextLines = new List<TextLine>();
            Selection = new TextSelection();
            GhostSelection = new TextSelection();
            HighlightedSections = new TextSelection();
        }

        internal void Build(DocumentView _view, int _startLine, int _lineCount)
        {
            ICodeEditorOptions options = _view.GetDocument().Options;
            Settings = _view.GetDocument().Settings;

            StyleConfig = Settings.StyleConfig;

            DocView = _view;
            TabSize = options.TabSize;
            ShowTabLines = options.ShowTabLines;
            ShowWhitespace = options.ShowWhitespace;

            // Fold markers are shown only when the view allows folding and the document actually
            // has regions.
            ShowFoldRegions = _view.AllowCodeFolding && _view.GetDocument().HasCodeFoldingRegions();

            CalculateCursorPos(_view);
            // BuildText must run before the selection passes, because they map line numbers to
            // render rows through TextLines.
            BuildText(_view, _startLine, _lineCount);

            CalculateSelection(_view, _view.CurrentSelection, Selection, true);
            // The ghost selection is cleared every build and only rebuilt when it differs from the
            // current selection, so an identical one isn't drawn twice.
            GhostSelection.Spans.Clear();
            if (_view.GhostSelection != null && !_view.CurrentSelection.Equals(_view.GhostSelection))
            {
                // Passes false so the ghost pass leaves the word-match pattern of the main
                // selection untouched.
                CalculateSelection(_view, _view.GhostSelection, GhostSelection, false);
            }
        }

        void CalculateCursorPos(DocumentView _view)
        {
            // Just so we don't get bugged!
            if (0 > _view.CursorPos.Line)
            {
                // A negative line is written back into the view itself, not only into the local
                // copy.
                _view.CursorPos.Line = 0;
            }

            int iCursorColumn = _view.CursorPos.Column;

            CursorLine = _view.CursorPos.Line;

            CursorColumn = iCursorColumn;
            CursorDisplayX = _view.CursorPos.DisplayX;
            Document doc = _view.GetDocument();

            if (doc.Settings.Options.HighlightSymbolPairs)
            {
                // The out value first holds a column; when the match succeeds it is converted
                // below into a display X through CursorPos.SetDisplayX.
                SymbolMatchEnable = doc.CodeDef.GetSymbolMatch(_view.GetDocument(), _view.CursorPos, out SymbolMatchLine, out SymbolMatchDisplayX);

                if (SymbolMatchEnable == CodeDefinition.ESymbolMatchType.E_MATCH_SUCCESS)
                {
                    // Calculate our display position and replace SymbolMatchDisplayX
                    CursorPos myPos = new CursorPos(new Text.TextPos(SymbolMatchLine, SymbolMatchDisplayX));
                    myPos.SetDisplayX(_view);
                    SymbolMatchDisplayX = myPos.DisplayX;
                }
            }
            else
            {
                SymbolMatchEnable = CodeDefinition.ESymbolMatchType.E_MATCH_OFF;
            }

            Selection sel = _view.CurrentSelection;

            OverwriteCursor = doc.OverwriteMode;

            // A valid selection turns off the overwrite cursor unless it is a multi-column edit.
            if (sel != null && sel.IsValid())
            {
                if (!sel.IsMultiColumnEdit())
                    OverwriteCursor = false;
            }

            if (OverwriteCursor)
            {
                // The overwrite cursor is as wide as the character under it; outside overwrite
                // mode CursorWidth keeps its previous value.
                CursorWidth = doc.GetCharDisplayWidth(_view.CursorPos.Column, _view.CursorPos.Line);
            }
        }

        /// <summary>
        /// Converts a selection's character spans into display-X spans whose Line field holds the
        /// render row index, not the text line.
        /// </summary>
        void CalculateSelection(DocumentView _view, Selection _inputSelection, TextSelection textSel, bool _bCalcHighlightMatches)
        {
            Selection sel = _inputSelection;
            textSel.Spans.Clear();
            if (_bCalcHighlightMatches)
            {
                // Only the main pass resets the word-match state, so a later ghost pass can't
                // clear it.
                m_searchPattern = null;
                m_lastHighlightWord = null;
            }

            if (null == sel)
                return;

            Document doc = _view.GetDocument();

            if (sel.IsValid())
            {
                // A fresh list replaces the just-cleared one before spans are added.
                textSel.Spans = new List<FendaRen.Text.LineSpan>();

                if (sel.Type.IsColumnSelection())
                {
                    int iFirstVisibleLine = TextLines[0].LineNumber;
                    int iLastVisibleLine = TextLines[TextLines.Count - 1].LineNumber;
                    // Column selections map span by span; spans outside the rendered range, or on
                    // lines hidden by a fold (render index -1), are dropped.
                    foreach (FendaRen.Text.LineSpan lspan in sel.SelectionSpans)
                    {
                        // @NOTE: Currently not expanding the fold region we're in for column selection
                        if (lspan.Line >= iFirstVisibleLine && lspan.Line <= iLastVisibleLine)
                        {
                            int iRenderIndex = GetRenderLineIndex(lspan.Line);

                            if (iRenderIndex >= 0)
                            {
                                int start = doc.CharPosToDisplayX(lspan.Start, lspan.Line, true);
                                int end = doc.CharPosToDisplayX(lspan.End, lspan.Line, true);

                                FendaRen.Text.LineSpan _newSpan = new FendaRen.Text.LineSpan(iRenderIndex, start, end - start);
                                textSel.Spans.Add(_newSpan);
                            }
                        }
                    }
                }
                else
                {
                    // A stream selection is described by its first and last spans; every line in
                    // between is drawn as fully selected.
                    FendaRen.Text.LineSpan firstSpan = sel.SelectionSpans[0];
                    FendaRen.Text.LineSpan lastSpan = sel.SelectionSpans[sel.SelectionSpans.Count - 1];

                    for (int t = 0; t < TextLines.Count; ++t)
                    {
                        int iCurrLine = TextLines[t].LineNumber;
                        int iStart, iWidth;
                        // When the first and last spans share a line only this branch runs,
                        // because the branches are else-if.
                        if (iCurrLine == firstSpan.Line)
                        {
                            iStart = doc.CharPosToDisplayX(firstSpan.Start, firstSpan.Line, true);
                            // Width for this line is to end of it
                            iWidth = doc.CharPosToDisplayX(firstSpan.End, firstSpan.Line, true) - iStart;

                            // If this is just a trailing newline
                            if (iWidth == 0 && !lastSpan.Equals(firstSpan))
                            {
                                iWidth = doc.GetSpaceWidth();
                            }

                            textSel.Spans.Add(new FendaRen.Text.LineSpan(t, iStart, iWidth));
                        }
                        else if (iCurrLine == lastSpan.Line)
                        {
                            // Last line - init to start from the start
                            iStart = (lastSpan.End < doc.GetLineLength(lastSpan.Line, false)) ? doc.CharPosToDisplayX(lastSpan.Start, lastSpan.Line, true) : 0;
                            int iEnd = doc.CharPosToDisplayX(lastSpan.End, lastSpan.Line, true);

                            // Selection spans lines upwards, so if we start at zero we need to include whitespace...
                            if (lastSpan.Start == 0 && iStart > 0)
                            {
                                iStart = doc.CharPosToDisplayX(lastSpan.Start, lastSpan.Line, false);
                            }

                            // Width for this line is to end of it
                            iWidth = iEnd - iStart;

                            // Unlike the first and middle lines, a zero-width last line adds no
                            // span.
                            if (0 != iWidth)
                            {
                                textSel.Spans.Add(new FendaRen.Text.LineSpan(t, iStart, iWidth));
                            }
                        }
                        else if (iCurrLine > firstSpan.Line && iCurrLine < lastSpan.Line)
                        {
                            // Complete span - from start to end
                            iWidth = doc.CharPosToDisplayX(doc.GetLineLength(iCurrLine, false), iCurrLine, true);

                            // Empty middle lines get one space width so the selected line break
                            // stays visible.
                            if (0 == iWidth)
                                iWidth = doc.GetSpaceWidth();

                            textSel.Spans.Add(new FendaRen.Text.LineSpan(t, 0, iWidth));
                        }
                    }
                }

                // Word matching needs the option turned on, a single-span selection and the main
                // pass.
                if ((doc.Options.HighlightMatches && sel.SelectionSpans.Count == 1) & _bCalcHighlightMatches)
                {
                    FendaRen.Text.LineSpan ls = sel.SelectionSpans[0];
                    // Single characters never start a word match.
                    if (ls.Length > 1)
                    {
                        string fullLine = doc.GetTextForLine(ls.Line);
                        string strHightlight = string.Empty;

                        if (ls.Start < fullLine.Length)
                        {
                            // The length is clamped to what remains of the line so Substring can't
                            // run past the end.
                            int iMaxLength = MathHelper.Clamp(ls.Length, 0, fullLine.Length - ls.Start);
                            strHightlight = fullLine.Substring(ls.Start, iMaxLength);
                        }

                        // The selected text must be made only of word characters.
                        if (strHightlight != string.Empty && Regex.IsMatch(strHightlight, "^(\\w+)$"))
                        {
                            // Check we're not in the middle of a word- find the next char forwards and backwards and if it's
                            // a \W char then we're okay, otherwise ignore if not
                            if (ls.Start == 0 || !Regex.IsMatch(fullLine.Substring(ls.Start - 1, 1), "\\w"))
                            {
                                if (ls.End >= fullLine.Length || !Regex.IsMatch(fullLine.Substring(ls.End, 1), "\\w"))
                                {
                                    // Highlight any matching words
                                    if (strHightlight != m_lastHighlightWord)
                                    {
                                        // The text holds only \w characters, so it can be placed
                                        // in the pattern without regex escaping.
                                        string _pattern = @"\b" + strHightlight + @"\b";
                                        m_searchPattern = new Regex(_pattern);

                                        m_lastHighlightWord = strHightlight;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A null or empty string clears the explicit highlight; anything else is compiled as a
        /// regex with the given options. The change takes effect on the next BuildText.
        /// </summary>
        public void HighlightWord(string _highlight, RegexOptions _options, bool _bSelectionOnly)
        {
            if (string.IsNullOrEmpty(_highlight))
            {
                m_highlightWord = null;
            }
            else
            {
                m_highlightWord = new Regex(_highlight, _options);
            }
            m_highlightWordOptions = _options;
            // When true, BuildText limits matches to the ghost selection's area.
            m_bHighlightInSelection = _bSelectionOnly;
        }

        void BuildText(DocumentView _view, int _startLine, int _count)
        {
            // Highlights are rebuilt from scratch along with the rows on every build.
            HighlightedSections.Spans.Clear();
            TextLines.Clear();

            Document doc = _view.GetDocument();
            FendaRen.Text.ITextSnapshot myFile = doc.TextBuffer.CurrentSnapshot;

            // Converts the first visible row into a text line index through the fold state;
            // despite its name, visibleLine holds a text line index from here on.
            int visibleLine = _view.FoldState.VisibleLineToTextLine(_startLine);

            int lineCount = doc.GetLineCount();

            int longestX = -1;
            FendaRen.Text.ITextSnapshotLine longestLine = null;

            CursorRenderLine = -1;

            SelectionArea searchArea = null;

            // If we're highlighting in the selection only then ensure we don't highlight outside this area
            if (m_highlightWord != null && m_bHighlightInSelection && _view.GhostSelection != null)
            {
                searchArea = _view.GhostSelection.GetSelectionArea();
            }

            // Stops after _count rows or at the document's end, whichever comes first.
            for (int t = 0; t < _count && visibleLine < lineCount; ++t)
            {
                FendaRen.Text.ITextSnapshotLine line = myFile.GetLine(visibleLine);

                // colourSpan is empty for unformatted files, like .txt and .log
                // Could potentially be empty for other reasons, too
                LineData data = line.UserData as LineData;
                // Lines without LineData, such as those in unformatted files, get an empty colour
                // span array.
                TextLine tl = new TextLine(visibleLine, line.GetText(), data?.colourSpans ?? new ColourSpan[0])
                {
                    ReadOnly = line.ReadOnly
                };

                TextLines.Add(tl);

                // Highlight any found words in the search string
                if (null != m_highlightWord)
                {
                    CalcLineHighlights(m_highlightWord, tl, t, searchArea);
                }
                else if (null != m_searchPattern)
                {
                    CalcLineHighlights(m_searchPattern, tl, t);
                }

                // Tracks the widest rendered line, which is passed to SetLongestVisibleLine for
                // the scrolling extent.
                int lineWidth = doc.GetDisplayWidth(visibleLine);
                if (lineWidth > longestX)
                {
                    longestX = lineWidth;
                    longestLine = line;
                }

                if (visibleLine == CursorLine)
                {
                    CursorRenderLine = t;
                }

                // Advanced before the fold handling so a collapsed region can overwrite it with a
                // later line.
                visibleLine++;

                if (null != line.FoldInfo)
                {
                    tl.FoldRegionId = line.FoldInfo.Id;
                    tl.bFoldStart = line.FoldInfo.RegionStart;

                    // Get the fold info
                    if (tl.bFoldStart)
                    {
                        // Find out if we're collapsed or not
                        tl.bCollapsed = _view.FoldState.IsCollapsed(line.FoldInfo.Id);

                        FoldRegion reg = doc.FoldData.GetRegion(line.FoldInfo.Id);

                        // We've just finished the lines for this region, so seek to the end of the region
                        if (tl.bCollapsed)
                        {
                            if (null != reg)
                            {
                                // Override the colours to highlight the fold region
                                tl.FoldedLines = reg.LineCount;

                                // Skip to the end of the fold
                                visibleLine = reg.EndLine + 1;

                                // Copies the spans into a new list so the recolouring below
                                // doesn't change the array held in the line's LineData.
                                tl.ColourSpans = new List<ColourSpan>(tl.ColourSpans);
                                for (int t2 = 0; t2 < tl.ColourSpans.Count; ++t2)
                                {
                                    ColourSpan span = tl.ColourSpans[t2];
                                    // Only the first Keyword span is recoloured as the folded
                                    // region, and the span right after it becomes the tag; the
                                    // loop then stops.
                                    if (span.type == FendaRen.Config.eColourType.Keyword)
                                    {
                                        tl.ColourSpans[t2] = new ColourSpan(span.span, FendaRen.Config.eColourType.FoldedRegion);

                                        if (t2 < tl.ColourSpans.Count - 1)
                                            // Highlight tag too
                                            tl.ColourSpans[t2 + 1] = new ColourSpan(tl.ColourSpans[t2 + 1].span, FendaRen.Config.eColourType.FoldedRegionTag);

                                        break;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Gives a convenient indication of where the end of the region is
                            if (null != reg)
                                tl.RegionEndLine = reg.EndLine;
                        }
                    }
                }
            }

            // Store the text line that we'll use to calculate the scrolling region
            doc.SetLongestVisibleLine(longestLine, longestX);
            // Reads the document through DocView, which Build sets before calling this method.
            MaxDisplayWidth = (int)DocView.GetDocument().MaxRenderWidth;
        }

        void CalcLineHighlights(Regex _toMatch, TextLine _tl, int _renderLineIndex, SelectionArea _selArea = null)
        {
            // If we're highlighting the selection, constrain the search to the selected area
            string strLine = _tl.Text;
            int stringOffset = 0;
            // With a selection area, lines outside it are skipped and the searched text is cut to
            // the area's columns.
            if (null != _selArea)
            {
                if (_tl.LineNumber < _selArea.Start.Line || _tl.LineNumber > _selArea.End.Line)
                    return;

                // The end column is cut first, while columns still match the original line;
                // trimming the start then sets an offset to map matches back. For "abcdefgh" with
                // start column 2 and end column 6, the text becomes "cdef", and a match at index 1
                // maps to character 3.
                if (_tl.LineNumber == _selArea.End.Line)
                    strLine = strLine.Substring(0, Math.Min(strLine.Length, _selArea.End.Column));

                if (_tl.LineNumber == _selArea.Start.Line)
                {
                    stringOffset = Math.Min(strLine.Length, _selArea.Start.Column);
                    strLine = strLine.Substring(stringOffset);
                }
            }

            MatchCollection matches = _toMatch.Matches(strLine);
            foreach (Match m in matches)
            {
                Document doc = DocView.GetDocument();

                int iStartChar = m.Index + stringOffset;
                int iEndChar = iStartChar + m.Length;

                // If any part of this word is in the selection we don't highlight it, we only
                // highlight words that are outside the current selection
                Selection curSel = DocView.CurrentSelection;
                // Only the occurrence that starts where the single current selection span starts,
                // on the same line, is skipped; the check compares start columns only.
                if (curSel.IsValid())
                {
                    if (curSel.SelectionSpans.Count == 1)
                    {
                        FendaRen.Text.LineSpan curSpan = curSel.SelectionSpans[0];
                        if (_tl.LineNumber == curSpan.Line && curSpan.Start == iStartChar)
                            continue;
                    }
                }

                // Character indices are turned into display X values, and the span is keyed by
                // render row.
                int start = doc.CharPosToDisplayX(iStartChar, _tl.LineNumber, true);
                int end = doc.CharPosToDisplayX(iEndChar, _tl.LineNumber, true);

                FendaRen.Text.LineSpan newSpan = new FendaRen.Text.LineSpan(_renderLineIndex, start, end - start);
                HighlightedSections.Spans.Add(newSpan);
            }
        }

        /// <summary>
        /// One rendered row; LineNumber is the text line it shows.
        /// </summary>
        public class TextLine
        {
            public int LineNumber;
            public string Text;
            public IList<ColourSpan> ColourSpans;
            public bool ReadOnly;
            /// <summary>
            /// -1 means the row is not part of a fold region.
            /// </summary>
            public int FoldRegionId = -1;
            public bool bFoldStart;
            public bool bCollapsed;
            /// <summary>
            /// -1 unless the row starts an expanded fold region.
            /// </summary>
            public int RegionEndLine = -1;

            // If we're collapsed, this tells you how many lines are folded in
            public int FoldedLines;

            public LineDisplayMetrics Metrics;

            public int CharStart;
            public int CharEnd;

            /// <summary>
            /// This constructor leaves CharStart and CharEnd at 0.
            /// </summary>
            public TextLine(int _lineNum, string _text, IList<ColourSpan> _spans)
            {
                LineNumber = _lineNum;
                Text = _text;
                ColourSpans = _spans;
            }

            /// <summary>
            /// Gives the whole text one PlainText span; CharEnd is CharStart plus the text length.
            /// </summary>
            public TextLine(int _lineNum, string _text, int _charStart = 0)
            {
                LineNumber = _lineNum;
                Text = _text;
                CharStart = _charStart;
                CharEnd = CharStart + Text.Length;

                ColourSpan span = new ColourSpan(0, _text.Length, FendaRen.Config.eColourType.PlainText);
                ColourSpans = new List<ColourSpan>() { span };
            }
        }
        public class TextSelection
        {
            /// <summary>
            /// Counts spans, not distinct lines.
            /// </summary>
            public int LineCount { get { return Spans.Count; } }
            public List<FendaRen.Text.LineSpan> Spans = new List<FendaRen.Text.LineSpan>();
            public int RenderLineOffset { get; set; }
        }
    }

    public class SelectionArea
    {
        public FendaRen.Text.TextPos Start;
        public FendaRen.Text.TextPos End;

        public SelectionArea(FendaRen.Text.TextPos _start, FendaRen.Text.TextPos _end)
        {
            Start = _start;
            End = _end;
        }
    }

    public static class SelectionTypeExtensions
    {
        /// <summary>
        /// Both plain column and multi-edit column selections are treated as column selections.
        /// </summary>
        public static bool IsColumnSelection(this eSelectionType _selType)
        {
            return (_selType == eSelectionType.Column || _selType == eSelectionType.MultiEditColumn);
        }
    }
}
