/*
 * Turns a DocumentView's visible lines, cursor, selections and word highlights into plain data for
 * a renderer, in text-line numbers, render-row indices and pixel x positions. Build runs
 * CalculateCursorPos first, because BuildText needs CursorLine to find CursorRenderLine. BuildText
 * then fills TextLines, and CalculateSelection runs after it because it maps selected lines to
 * indices in TextLines. CalculateSelection also rebuilds m_searchPattern after BuildText has used
 * it, so selection-match highlights come from the pattern set by the previous Build. LineData
 * holds each snapshot line's colour spans through UserData, and LineDisplayMetrics maps character
 * indices to pixel edges for hit testing.
 */
using CodeEditor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using FendaRen.Config;
using FendaRen.Text;
using SolbeTec.Core.Utils;
namespace FendaRen
{
	// Data container for a line in the editor code
	public class LineData
	{
		/// <summary>
		/// BuildText passes this array straight into each TextLine; GetSpanForPos treats it as
		/// ordered, returning the first span that contains a position.
		/// </summary>
		public ColourSpan[] colourSpans;
		public FendaRen.Config.eColourType endColour;
		public int nTemplate;
		public int countBrace;
		public LineDisplayMetrics displayMetrics;

		/// <summary>
		/// Returns the first span with Start &lt;= pos &lt; End; only the last span also accepts
		/// pos == End, so a caret at the line end still gets a colour. With spans [0,4) and [4,9),
		/// pos 4 gives the second span and pos 9 also gives the second; pos 12 gives false.
		/// </summary>
		internal bool GetSpanForPos(int _pos, out ColourSpan _cspan)
		{
			if (colourSpans != null)
			{
				for (int i = 0; i < colourSpans.Length; ++i)
				{
					ColourSpan span = colourSpans[i];
					if (_pos >= span.span.Start)
					{
						if (_pos < span.span.End || (_pos == span.span.End && i == colourSpans.Length - 1))
						{
							_cspan = span;
							return true;
						}
					}
				}
			}
			// On a null array or no match the out value is a default span, so callers must check
			// the return value.
			_cspan = new();
			return false;
		}
	}

	// Container for a descriptor of how a part of a line of code should be displayed
	public struct ColourSpan
	{
		public Span span;
		public FendaRen.Config.eColourType type;
		public ColourSpan(Span _span, FendaRen.Config.eColourType _type)
		{
			span = _span;
			type = _type;
		}
		public ColourSpan(int _start, int _length, FendaRen.Config.eColourType _type)
		{
			span = new Span(_start, _length, 0);
			type = _type;
		}
	}

	// Storage for the rendered widths of each character of a line of code in pixels
	public class LineDisplayMetrics
	{
		/// <summary>
		/// One row per character: column 0 is its left pixel edge and column 1 its right edge, as
		/// read by GetCharWidth and GetLineWidth.
		/// </summary>
		private int[,] m_displayWidths;

		public LineDisplayMetrics(int[,] _data)
		{
			m_displayWidths = _data;
		}

		/// <summary>
		/// The right edge of the last character is the line's full width; an empty array gives 0.
		/// </summary>
		public int GetLineWidth()
		{
			int width = m_displayWidths.GetLength(0);
			if (width > 0)
			{
				return m_displayWidths[width - 1, 1];
			}
			return 0;
		}

		/// <summary>
		/// Uses the absolute edge difference, so the width is never negative; indices outside the
		/// rows give 0.
		/// </summary>
		public int GetCharWidth(int _charPos)
		{
			int width = m_displayWidths.GetLength(0);
			if (_charPos >= 0 && _charPos < width)
			{
				int left = m_displayWidths[_charPos, 0];
				return Math.Abs(m_displayWidths[_charPos, 1] - left);
			}
			return 0;
		}

		/// <summary>
		/// Converts a pixel x into a caret index, snapping to the nearer character boundary.
		/// Negative x is clamped to 0.
		/// </summary>
		public int GetPosAtWidth(int _displayWidth, int _spaceWidth, string _originalText)
		{
			_displayWidth = Math.Max(_displayWidth, 0);
			int width = m_displayWidths.GetLength(0);
			int maxWidth = GetLineWidth();
			if (_displayWidth >= maxWidth)
			{
				// Past the line's end, whole space widths are counted as virtual columns: with 10
				// rows, line width 80, x 100 and space width 8, this gives 20 / 8 = 2 and returns
				// 9 + 2 = 11.
				int extraSpaces = Math.Max(_displayWidth - maxWidth, 0) / Math.Max(1, _spaceWidth);
				return width - 1 + extraSpaces;
			}
			int left = 0;
			int right = 0;
			for (int pos = 0; pos < width; pos++)
			{
				left = m_displayWidths[pos, 0];
				right = m_displayWidths[pos, 1];
				// Finds the character whose [left, right) pixel range holds x.
				if (_displayWidth >= left && _displayWidth < right)
				{
					// Since tabs are a width of 4 and you can place the cursor inside it,
					// we need to adjust for selecting right in the middle of it.
					if (pos < _originalText.Length && _originalText[pos] == '\t')
						if (_displayWidth > (left + right) * 0.5f)
							return pos + 1;

					// Past the rounded-up midpoint the caret belongs after this character. For
					// left 16, right 24 and x 21 (above 20), it returns the row whose left edge is
					// 24, checking the next row, then the one after, then the previous one;
					// without a match it stays on pos.
					if (_displayWidth > Math.Ceiling((left + right) * 0.5))
					{
						if (pos < width - 1 && m_displayWidths[pos + 1, 0] == right)
						{
							return pos + 1;
						}
						else if (pos < width - 2 && m_displayWidths[pos + 2, 0] == right)
						{
							return pos + 2;
						}
						else if (pos > 0 && m_displayWidths[pos - 1, 0] == right)
						{
							return pos - 1;
						}
					}
					return pos;
				}
			}
			// Reached when x falls in no character's range, for example a gap between edges, and
			// places the caret at the end.
			return width; // end of the line
		}
	}

	// Simple container to store rendering data for code in the Code Editor
	public class RenderData
	{
		/// <summary>
		/// One entry per rendered row, so the list index is the render line; line numbers jump over
		/// the hidden lines of collapsed fold regions.
		/// </summary>
		public List<TextLine> TextLines;
		public TextSelection Selection;
		public TextSelection GhostSelection;
		public CodeDefinition.ESymbolMatchType SymbolMatchEnable;
		public int SymbolMatchLine;
		public int SymbolMatchDisplayX;
		public int CursorLine;
		/// <summary>
		/// Stays -1 when the cursor's text line is not among the rendered rows.
		/// </summary>
		public int CursorRenderLine;
		public int CursorColumn;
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
		/// Whole-word pattern built from a single-line selection; BuildText only uses it when no
		/// HighlightWord pattern is set.
		/// </summary>
		private Regex m_searchPattern;

		/// <summary>
		/// Set through HighlightWord and checked before m_searchPattern in BuildText.
		/// </summary>
		private Regex m_highlightWord;
		private RegexOptions m_highlightWordOptions;
		private bool m_bHighlightInSelection;

		/// <summary>
		/// Spans here use render-line indices and pixel x, not text lines and columns.
		/// </summary>
		public TextSelection HighlightedSections;

		public bool ShowFoldRegions;

		public CodeCompData CodeCompletions
		{
			get { return CodeEditor.CodeCompletion.GetCurrentCodeCompletions(DocView); }
		}

		/// <summary>
		/// Linear search that returns -1 for lines that are not rendered, including lines hidden
		/// inside a collapsed region.
		/// </summary>
		public int GetRenderLineIndex(int _textLine)
		{
			return TextLines.FindIndex(_tl => _tl.LineNumber == _textLine);
		}

		public class TextLine
		{
			public int LineNumber;
			public int FoldRegionId = -1;
			public int RegionEndLine = -1; // End of the fold region of this line
			public string Text;
			public IList<ColourSpan> ColourSpans;
			public bool ReadOnly;
			public bool bFoldStart;
			public bool bCollapsed;
			public int FoldedLines;
			public LineDisplayMetrics Metrics;
			public int CharStart; // Index in the whole text buffer where this line begins
			public int CharEnd; // Index in the whole text buffer where this line ends

			public TextLine(int _lineNum, string _text, IList<ColourSpan> _spans)
			{
				LineNumber = _lineNum;
				Text = _text;
				ColourSpans = _spans;
			}

			/// <summary>
			/// Sets CharEnd from the text length, so start 100 with "abc" gives 103, and colours
			/// the whole line as plain text; the other constructor leaves both offsets at 0.
			/// </summary>
			public TextLine(int _lineNum, string _text, int _charStart)
			{
				LineNumber = _lineNum;
				Text = _text;
				CharStart = _charStart;
				CharEnd = CharStart + Text.Length;

				var span = new ColourSpan(0, _text.Length, FendaRen.Config.eColourType.PlainText);
				ColourSpans = new List<ColourSpan>() { span };
			}
		};

		public class TextSelection
		{
			/// <summary>
			/// Counts spans, which CalculateSelection adds at most one per rendered row.
			/// </summary>
			public int LineCount { get { return Spans.Count; } }
			public int RenderLineOffset { get; set; }

			public List<LineSpan> Spans = new();
		};

		public RenderData()
		{
			TextLines = new();
			Selection = new();
			GhostSelection = new();
			HighlightedSections = new();
		}

		/// <summary>
		/// Called with a visible-line start index and a row count.
		/// </summary>
		internal void Build(DocumentView _view, int _startLine, int _lineCount)
		{
			FendaRen.Preferences.ICodeEditorOptions opts = _view.GetDocument().Options;
			Settings = _view.GetDocument().Settings;
			StyleConfig = Settings.StyleConfig;
			DocView = _view;
			TabSize = opts.TabSize;
			ShowTabLines = opts.ShowTabLines;
			ShowWhitespace = opts.ShowWhitespace;
			ShowFoldRegions = _view.AllowCodeFolding && _view.GetDocument().HasCodeFoldingRegions();

			CalculateCursorPos(_view);
			BuildText(_view, _startLine, _lineCount);
			// A CurrentSelection that is not a Selection arrives as null, which leaves Selection
			// empty and the search pattern cleared.
			CalculateSelection(_view, _view.CurrentSelection as Selection, Selection, true);

			GhostSelection.Spans.Clear();
			// The ghost selection is drawn only when it differs from the current one, and it never
			// changes the search pattern.
			if (_view.GhostSelection != null && !_view.CurrentSelection.Equals(_view.GhostSelection))
			{
				CalculateSelection(_view, _view.GhostSelection, GhostSelection, false);
			}
		}

		void CalculateCursorPos(DocumentView _view)
		{
			// Negative cursor lines are clamped on the view's own cursor, not only on this copy.
			if (0 > _view.CursorPos.Line)
			{
				_view.CursorPos.Line = 0;
			}
			int relativeColumn = _view.CursorPos.Column;

			CursorLine = _view.CursorPos.Line;
			CursorColumn = relativeColumn;
			CursorDisplayX = _view.CursorPos.DisplayX;

			Document doc = _view.GetDocument();

			if (doc.Settings.Options.HighlightSymbolPairs)
			{
				SymbolMatchEnable = doc.CodeDef.GetSymbolMatch(_view.GetDocument(), _view.CursorPos,
					out SymbolMatchLine, out SymbolMatchDisplayX);

				if (SymbolMatchEnable == CodeDefinition.ESymbolMatchType.E_MATCH_SUCCESS)
				{
					// The matched position comes back as a column, so it is passed through
					// SetDisplayX to turn it into a pixel x.
					CursorPos position = new CursorPos(new TextPos(SymbolMatchLine, SymbolMatchDisplayX));
					position.SetDisplayX(_view);
					SymbolMatchDisplayX = position.DisplayX;
				}
			}
			else
			{
				SymbolMatchEnable = CodeDefinition.ESymbolMatchType.E_MATCH_OFF;
			}

			Selection selection = _view.CurrentSelection as Selection;
			OverwriteCursor = doc.OverwriteMode;
			// A valid selection that is not a multi-column edit turns off the block cursor.
			if (selection != null && selection.IsValid() && !selection.IsMultiColumnEdit())
			{
				OverwriteCursor = false;
			}
			if (OverwriteCursor)
			{
				// Only refreshed in overwrite mode; otherwise CursorWidth keeps its earlier value.
				CursorWidth = doc.GetCharDisplayWidth(_view.CursorPos.Column, _view.CursorPos.Line);
			}
		}

		void CalculateSelection(DocumentView _view, Selection _inputSelection,
			TextSelection _textSel, bool _bCalcHighlightMatches)
		{
			Selection viewSelection = _inputSelection;
			// Cleared before the null check so a missing selection leaves no spans from the last
			// build.
			_textSel.Spans.Clear();

			if (_bCalcHighlightMatches)
			{
				// Only the main selection resets the pattern, so computing the ghost selection
				// keeps it.
				m_searchPattern = null;
			}

			if (viewSelection == null)
			{
				return;
			}
			Document doc = _view.GetDocument();

			if (viewSelection.IsValid())
			{
				// Calculate the spans on the lines of the currently available selection
				_textSel.Spans = new();
				if (viewSelection.Type.IsColumnSelection())
				{
					// Indexes TextLines[0], so this branch relies on BuildText having produced at
					// least one row.
					int firstLineNum = TextLines[0].LineNumber;
					int lastLineNum = TextLines[TextLines.Count - 1].LineNumber;
					foreach (LineSpan selectionSpan in viewSelection.SelectionSpans)
					{
						if (selectionSpan.Line >= firstLineNum && selectionSpan.Line <= lastLineNum)
						{
							// Lines within the range can still be hidden by folding, which gives
							// -1 and skips the span.
							int renderLineIndex = GetRenderLineIndex(selectionSpan.Line);
							if (renderLineIndex >= 0)
							{
								int startX = doc.CharPosToDisplayX(selectionSpan.Start, selectionSpan.Line, true);
								int endX = doc.CharPosToDisplayX(selectionSpan.End, selectionSpan.Line, true);

								LineSpan textSel = new(renderLineIndex, startX, endX - startX);
								_textSel.Spans.Add(textSel);
							}
						}
					}
				}
				else
				{
					// A stream selection uses only its first and last spans; lines between them
					// are filled to their full width.
					LineSpan selStart = viewSelection.SelectionSpans[0];
					LineSpan selEnd = viewSelection.SelectionSpans[viewSelection.SelectionSpans.Count - 1];

					for (int renderLineIndex = 0; renderLineIndex < TextLines.Count; renderLineIndex++)
					{
						int lineNumber = TextLines[renderLineIndex].LineNumber;
						int start, length;
						if (lineNumber == selStart.Line)
						{
							start = doc.CharPosToDisplayX(selStart.Start, selStart.Line);
							length = doc.CharPosToDisplayX(selStart.End, selStart.Line) - start;
							// if just a single space character is selected, make it a bit more visible (wide) in the renderer
							if (length == 0 && !selEnd.Equals(selStart))
								length = doc.GetSpaceWidth();
							_textSel.Spans.Add(new LineSpan(renderLineIndex, start, length));
						}
						else if (lineNumber == selEnd.Line)
						{
							// When the last span reaches the line's length, the highlight starts
							// at x 0; a zero-length result adds nothing.
							start = (selEnd.End < doc.GetLineLength(selEnd.Line)) ? doc.CharPosToDisplayX(selEnd.Start, selEnd.Line) : 0;
							int end = doc.CharPosToDisplayX(selEnd.End, selEnd.Line);
							if (selEnd.Start == 0 && start > 0)
							{
								start = doc.CharPosToDisplayX(selEnd.Start, selEnd.Line, false);
							}
							length = end - start;
							if (length != 0)
								_textSel.Spans.Add(new LineSpan(renderLineIndex, start, length));
						}
						else if (lineNumber > selStart.Line && lineNumber < selEnd.Line)
						{
							// Span in between the start and end of the selection
							length = doc.CharPosToDisplayX(doc.GetLineLength(lineNumber), lineNumber);
							// If just a single space character is selected, make it a bit more visible (wide) in the renderer
							if (length == 0)
								length = doc.GetSpaceWidth();
							_textSel.Spans.Add(new LineSpan(renderLineIndex, 0, length));
						}
					}
				}

				// Match highlighting needs a single-span main selection, and the option must be
				// on.
				if (doc.Options.HighlightMatches && viewSelection.SelectionSpans.Count == 1 && _bCalcHighlightMatches)
				{
					// Calc highlights
					LineSpan selSpan = viewSelection.SelectionSpans[0];
					// Selections of one character never start match highlighting.
					if (selSpan.Length > 1)
					{
						string line = doc.GetTextForLine(selSpan.Line);
						string selText = string.Empty;
						if (selSpan.Start < line.Length)
						{
							// Clamps the length so the substring stays inside the line when the
							// span runs past its end.
							int len = MathHelper.Clamp(selSpan.Length, 0, line.Length - selSpan.Start);
							selText = line.Substring(selSpan.Start, len);
						}

						// Accepts only whole words: selecting "count" inside "account" fails
						// because the character before it is a word character.
						if (selText != string.Empty
							&& Regex.IsMatch(selText, @"^\w+$")
							// Prevent partial highlights
							&& (selSpan.Start == 0 || !Regex.IsMatch(line.Substring(selSpan.Start - 1, 1), @"\w"))
							&& (selSpan.End >= line.Length || !Regex.IsMatch(line.Substring(selSpan.End, 1), @"\w"))
						)
						{
							// selText holds only word characters, so it needs no regex escaping.
							string pattern = @"\b" + selText + @"\b";
							m_searchPattern = new Regex(pattern);
						}
					}
				}
			}
		}

		/// <summary>
		/// _highlight is used as a regex pattern, and an empty one turns word highlighting off; the
		/// change shows on the next Build.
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
			m_bHighlightInSelection = _bSelectionOnly;
		}

		private void BuildText(DocumentView _view, int _startLine, int _count)
		{
			HighlightedSections.Spans.Clear();
			TextLines.Clear();
			Document doc = _view.GetDocument();
			ITextSnapshot snapshot = doc.TextBuffer.CurrentSnapshot;
			// _startLine counts visible lines, so the fold state converts it to a text line.
			int buildingLine = _view.FoldState.VisibleLineToTextLine(_startLine);
			int nLines = doc.GetLineCount();
			int maxWidth = -1;
			ITextSnapshotLine maxWidthLine = null;
			CursorRenderLine = -1;

			SelectionArea selArea = null;
			// Matches are limited to the ghost selection's area only in selection-only mode and
			// when a ghost selection exists.
			if (m_highlightWord != null && m_bHighlightInSelection && _view.GhostSelection != null)
			{
				selArea = _view.GhostSelection.GetSelectionArea();
			}

			for (int renderLine = 0; renderLine < _count && buildingLine < nLines; renderLine++)
			{
				ITextSnapshotLine line = snapshot.GetLine(buildingLine);
				LineData lineData = line.UserData as LineData;
				// Lines with no LineData are given an empty span array.
				ColourSpan[] spans = lineData != null ? lineData.colourSpans : new ColourSpan[0];
				TextLine text = new(buildingLine, line.GetText(), spans);
				text.ReadOnly = line.ReadOnly;
				TextLines.Add(text);
				if (m_highlightWord != null)
				{
					CalcLineHighlights(m_highlightWord, text, renderLine, selArea);
				}
				else if (m_searchPattern != null)
				{
					CalcLineHighlights(m_searchPattern, text, renderLine);
				}
				// The widest rendered line is passed to the document after the loop.
				int lineWidth = doc.GetDisplayWidth(buildingLine);
				if (lineWidth > maxWidth)
				{
					maxWidth = lineWidth;
					maxWidthLine = line;
				}

				if (buildingLine == CursorLine)
				{
					CursorRenderLine = renderLine;
				}

				// The increment comes before the fold check so a collapsed region can move it past
				// its hidden lines: a fold starting at 10 and ending at 20 makes 21 the next
				// rendered line.
				buildingLine++;

				if (line.FoldInfo != null)
				{
					text.FoldRegionId = line.FoldInfo.Id;
					text.bFoldStart = line.FoldInfo.RegionStart;
					if (text.bFoldStart)
					{
						text.bCollapsed = _view.FoldState.IsCollapsed(line.FoldInfo.Id);
						CodeFolding.FoldRegion region = doc.FoldData.GetRegion(line.FoldInfo.Id);
						if (text.bCollapsed)
						{
							if (region != null)
							{
								text.FoldedLines = region.LineCount;
								buildingLine = region.EndLine + 1;

								// Copying into a new list keeps the recolouring below from writing
								// into the LineData array that belongs to the snapshot line.
								text.ColourSpans = new List<ColourSpan>(text.ColourSpans);
								// Only the first Keyword span is recoloured as the folded region,
								// and the span after it, if any, becomes its tag.
								for (int i = 0; i < text.ColourSpans.Count; i++)
								{
									ColourSpan span = text.ColourSpans[i];
									if (span.type == eColourType.Keyword)
									{
										text.ColourSpans[i] = new ColourSpan(span.span, eColourType.FoldedRegion);
										if (i >= text.ColourSpans.Count - 1)
											break;
										text.ColourSpans[i + 1] = new ColourSpan(text.ColourSpans[i + 1].span, eColourType.FoldedRegionTag);
										break;
									}
								}
							}
						}
						else
						{
							// This branch reads region.EndLine with the same null check used in the
							// collapsed branch.
							if (region != null)
								text.RegionEndLine = region.EndLine;
						}
					}
				}
			}

			doc.SetLongestVisibleLine(maxWidthLine, maxWidth);
			MaxDisplayWidth = (int)DocView.GetDocument().MaxRenderWidth;
		}

		/// <summary>
		/// With a selection area, only the part of the line inside it is searched. The end is
		/// trimmed first so End.Column counts from the line start, then offset puts the columns
		/// back: start 4 and end 10 keep characters 4 to 9, and a match at index 1 becomes column
		/// 5.
		/// </summary>
		void CalcLineHighlights(Regex _toMatch, TextLine _tl, int _renderLineIndex, SelectionArea _selArea = null)
		{
			string text = _tl.Text;
			int offset = 0;

			if (_selArea != null) // if we specify a selection to contain matches (for live word highlighting)
			{
				if (_tl.LineNumber < _selArea.Start.Line || _tl.LineNumber > _selArea.End.Line)
				{
					return; // if we are not in start and end line then don't do anything
				}
				if (_tl.LineNumber == _selArea.End.Line)
				{
					text = text.Substring(0, Math.Min(text.Length, _selArea.End.Column));
				}
				if (_tl.LineNumber == _selArea.Start.Line)
				{
					offset = Math.Min(text.Length, _selArea.Start.Column);
					text = text.Substring(offset);
				}
			}

			foreach (Match matches in _toMatch.Matches(text))
			{
				Document doc = DocView.GetDocument();
				int start = matches.Index + offset;
				int end = start + matches.Length;
				Selection sel = DocView.CurrentSelection as Selection;

				// Don't add highlights that exactly match to selection
				if (sel.IsValid() && sel.SelectionSpans.Count == 1)
				{
					LineSpan s = sel.SelectionSpans[0];
					// Skips a match that starts where the single selection starts, so the selected
					// word itself is not highlighted again.
					if (_tl.LineNumber == s.Line && s.Start == start)
					{
						continue;
					}
				}
				// Columns become pixel x with the same flag used for column selections.
				int startX = doc.CharPosToDisplayX(start, _tl.LineNumber, true);
				int endX = doc.CharPosToDisplayX(end, _tl.LineNumber, true);
				LineSpan toAdd = new(_renderLineIndex, startX, endX - startX);
				HighlightedSections.Spans.Add(toAdd);
			}
		}
	}

	/// <summary>
	/// CalcLineHighlights expects Start to be at or before End.
	/// </summary>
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
		/// Both column selection kinds make CalculateSelection build a separate span for each line.
		/// </summary>
		public static bool IsColumnSelection(this eSelectionType _selType)
		{
			return _selType == eSelectionType.Column || _selType == eSelectionType.MultiEditColumn;
		}
	}
}
