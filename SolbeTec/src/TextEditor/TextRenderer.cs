using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using FendaRen;

namespace SolbeTec.TextEditor;

public static class TextRenderer
{
	/// <summary>
	/// Draws every visible line and returns the widest line end in pixels, truncated to a whole
	/// number. Null data draws nothing and returns 0.
	/// </summary>
	private static float DrawTextInternal(FendaRen.RenderData _data, point _renderOffset, float _tabWidth, ITextStyleConfig _styles, bool _renderTextCursor, bool _obscureText = false, char _obscureChar = '.', eFontAlign _vAlign = eFontAlign.Left)
	{
		float lastX = 0;
		if (_data != null)
		{
			List<FendaRen.RenderData.TextLine> lines = _data.TextLines;
			bool renderWS = _data.ShowWhitespace;

			Colour whitespaceCol = _styles.GetColour(FendaRen.Config.eColourType.PlainText);
			FontTTFforDPI defaultFont = _styles.GetFont(FendaRen.Config.eColourType.PlainText);
			float lineHeight = _styles.LineHeight;

			Colour col;
			float x = 0;
			// y starts one line down because each line is drawn at the bottom of its row; the
			// debugger line rectangle subtracts lineHeight to get back to the row top.
			float y = _renderOffset.y + lineHeight;

			// Create a semi transparent version of SelectionColour
			Colour ghostSelectionColour = new Colour(_styles.SelectionColour);
			ghostSelectionColour.alphaf *= 0.4f;

			// Order matters: selections and highlights are drawn before the text so the glyphs sit
			// on top of them. The ghost selection goes first so the real selection covers it.
			RenderSelections(_data.GhostSelection, lineHeight, _renderOffset, ghostSelectionColour);
			RenderSelections(_data.Selection, lineHeight, _renderOffset, _styles.SelectionColour);
			RenderSelections(_data.HighlightedSections, lineHeight, _renderOffset, _styles.HighlightColour);

			List<string> obscuredLines = new List<string>();
			foreach (FendaRen.RenderData.TextLine l in lines)
			{
				int lineNum = l.LineNumber;
				x = _renderOffset.x;

				List<FendaRen.ColourSpan> spans;
				string toDraw;

				// RTL reordering runs only when both the style and the global switch allow it. The
				// spans are then rebuilt against the reordered string so that their start and
				// length index into toDraw.
				if (_styles.DisableRTL == false && TextRenderer.DisableRTL == false)
				{
					List<int> indexMapping = new List<int>();
					toDraw = GetFinalOrderedString(l.Text, indexMapping);
					spans = RebuildSpans(l.ColourSpans, indexMapping);
				}
				else
				{
					toDraw = l.Text;
					spans = l.ColourSpans.ToList();
				}

				if (_obscureText)
				{
					// Every character is replaced one for one, so span offsets still fit the
					// masked string. The masked lines are kept so the cursor can be measured
					// against them later.
					toDraw = new string((from ch in toDraw select _obscureChar).ToArray());
					obscuredLines.Add(toDraw);
				}
				
				foreach (FendaRen.ColourSpan s in spans)
				{
					// Span start and length must lie within toDraw, otherwise Substring throws.
					string subStr = toDraw.Substring(s.span.Start, s.span.Length);

					_styles.GetColourAndFont(s.type, out col, out FontTTFforDPI font);

					// SplitLine returns null for each tab, so a null entry here means one tab
					// character.
					string[] tabLines = SplitLine(subStr, '\t');
					foreach (string tabLine in tabLines)
					{
						if (tabLine == null)
						{
							// tab marker
							float tabWidth = GetTabWidth((x - _renderOffset.x), _tabWidth, _styles.SpaceWidth);
							x += tabWidth;
							if (renderWS)
							{
								float tabMarkerWidth = defaultFont.GetWidth(">", 0f);
								float scale = 1f;
								// The marker is shrunk only when it is wider than the tab it
								// stands for, which keeps it inside the tab cell.
								if (tabMarkerWidth > tabWidth && tabMarkerWidth > 0)
								{
									scale = tabWidth / tabMarkerWidth;
								}
								DrawTab(x, y, defaultFont, whitespaceCol, scale);
							}
						}
						else if (renderWS)
						{
							// split by space
							string[] lineWords = SplitLine(tabLine, ' ');
							foreach (string word in lineWords)
							{
								if (word == null)
								{
									// space marker
									float lineWidth = font.SpaceWidth;
									// The dot is centred in the space cell, because DrawSpace
									// shifts it left by the width of its own glyph.
									DrawSpace(x + lineWidth * 0.5f, y, defaultFont, whitespaceCol);
									x += lineWidth;
								}
								else
								{
									x = DrawOrderedText(word, x, y, font, eFontAlign.Left, _vAlign, col);
								}
							}
						}
						else
						{
							x = DrawOrderedText(tabLine, x, y, font, eFontAlign.Left, _vAlign, col);
						}
					}
				}

				// Draw debugger line if necessary
				if (lineNum == _data.DocView.DebugLine)
				{
					// The rectangle covers only up to the line's drawn end x. Since it is drawn
					// after the text, it lies over it.
					DrawRect(new rect(_renderOffset.x, y - lineHeight, x, lineHeight), _styles.DebuggerLineColour);
				}

				y += lineHeight;
				// The (int) cast truncates, so 120.7 becomes 120.
				lastX = (int)Math.Max(lastX, x);
			}

			if (_renderTextCursor && _data.CursorRenderLine != -1)
			{
				int cursorX = _data.CursorDisplayX;
				
				if(_obscureText)
				{
					// In masked mode the cursor x is measured across the obscured line's prefix up
					// to the cursor column. CursorRenderLine has to index obscuredLines, and
					// CursorColumn has to be within that line.
					cursorX = (int)_data.Settings.StyleConfig.GetFont(FendaRen.Config.eColourType.PlainText).GetWidth(obscuredLines[_data.CursorRenderLine].Substring(0, _data.CursorColumn), 0);
				}

				if (_data.OverwriteCursor && _data.CursorWidth > 0)
				{
					// An overwrite cursor is a 1px underline on the bottom row of the cursor line,
					// for example the row 2 bottom at y = offset + 3*lineHeight - 1.
					float cursorY = _renderOffset.y + (_data.CursorRenderLine + 1) * lineHeight - 1;
					DrawRect(new rect(cursorX + _renderOffset.x, cursorY, _data.CursorWidth, 1f), _styles.GetColour(FendaRen.Config.eColourType.PlainText));
				}
				else
				{
					DrawRect(new rect(cursorX + _renderOffset.x, (_data.CursorRenderLine) * lineHeight + _renderOffset.y, 1f, lineHeight), _styles.GetColour(FendaRen.Config.eColourType.PlainText));
				}
			}

			if (_data.SymbolMatchEnable != FendaRen.Config.CodeDefinition.ESymbolMatchType.E_MATCH_OFF)
			{
				// Handle filling in bracket matching
				float spaceWidth = _data.Settings.StyleConfig.GetFont(FendaRen.Config.eColourType.PlainText).SpaceWidth;
				// The success or fail colour is used for both the matched symbol and the symbol at
				// the cursor.
				Colour matchColour = (_data.SymbolMatchEnable == FendaRen.Config.CodeDefinition.ESymbolMatchType.E_MATCH_SUCCESS) ? _styles.BracketSuccessColour : _styles.BracketFailColour;

				if (_data.SymbolMatchEnable == FendaRen.Config.CodeDefinition.ESymbolMatchType.E_MATCH_SUCCESS)
				{
					// Draw match colour
					int renderLine = _data.GetRenderLineIndex(_data.SymbolMatchLine);
					// A negative render index means the matched line is not visible, so nothing is
					// drawn for it.
					if (renderLine >= 0)
					{
						DrawRect(new rect(_data.SymbolMatchDisplayX + _renderOffset.x, (renderLine) * lineHeight + _renderOffset.y, spaceWidth, lineHeight), matchColour);
					}
				}

				if (_data.CursorRenderLine != -1)
				{
					DrawRect(new rect(_data.CursorDisplayX + _renderOffset.x, (_data.CursorRenderLine) * lineHeight + _renderOffset.y, spaceWidth, lineHeight), matchColour);
				}
			}
		}
		return lastX;
	}

	/// <summary>
	/// Span Start and Length are pixel values. Width gets +1 so that a zero-length span still shows
	/// as a 1px bar.
	/// </summary>
	private static void RenderSelections(FendaRen.RenderData.TextSelection _sel, float _fontHeight, point _renderOffset, Colour _colour)
	{
		if (_sel != null && _sel.LineCount > 0)
		{
			// Deal with Tab ranges
			foreach (var span in _sel.Spans)
			{
				float y = _fontHeight * (span.Line + _sel.RenderLineOffset) + _renderOffset.y;
				float x = span.Start + _renderOffset.x;
				float w = span.Length + 1;
				DrawRect(new rect(x, y, w, _fontHeight), _colour);
			}
		}
	}

	public static float DrawTextObscured(FendaRen.RenderData _data, point _renderOffset, float _tabWidth, ITextStyleConfig _styles, bool _renderTextCursor, char _obscureChar)
	{
		return DrawTextInternal(_data, _renderOffset, _tabWidth, _styles, _renderTextCursor, true, _obscureChar);
	}
	public static float DrawText(FendaRen.RenderData _data, point _renderOffset, float _tabWidth, ITextStyleConfig _styles, bool _renderTextCursor, eFontAlign _vAlign = eFontAlign.Left)
	{
		return DrawTextInternal(_data, _renderOffset, _tabWidth, _styles, _renderTextCursor, false, '.', _vAlign);
	}

	public static void DrawRect(rect _area, Colour _colour)
	{
		// Two triangles, six vertices, make the rectangle: top-left, top-right, bottom-right, then
		// bottom-right, bottom-left, top-left.
		var vertexBuffer = new PrimitiveBuilder<VertexFormatXYC>(ePrimType.TriList, 6, "TextRenderer:RenderRect");
		vertexBuffer.AddXYC(_area.left, _area.top, _colour);
		vertexBuffer.AddXYC(_area.right, _area.top, _colour);
		vertexBuffer.AddXYC(_area.right, _area.bottom, _colour);

		vertexBuffer.AddXYC(_area.right, _area.bottom, _colour);
		vertexBuffer.AddXYC(_area.left, _area.bottom, _colour);
		vertexBuffer.AddXYC(_area.left, _area.top, _colour);
		vertexBuffer.End(true);
	}

	/// <summary>
	/// Splits _text into the pieces between separators and puts a null entry for each separator.
	/// For example, "a\tb" gives ["a", null, "b"] and "\t\t" gives [null, null]. Empty pieces are
	/// never added.
	/// </summary>
	public static string[] SplitLine(string _text, char _splitChar)
	{
		// Performs an order preserving split where '_splitChar' is treated as a separate string
		List<string> lineParts = new List<string>();
		int splitStart = 0;
		int splitIndex = -1;
		do
		{
			splitIndex = _text.IndexOf(_splitChar, splitStart);
			if (splitIndex >= 0)
			{
				int length = splitIndex - splitStart;
				if (length > 0)
				{
					lineParts.Add(_text.Substring(splitStart, length));
					// splitStart stays on the separator, so the next pass sees a zero-length piece
					// there and adds its null.
					splitStart = splitIndex;
				}
				else
				{
					lineParts.Add(null);
					splitStart = splitIndex + 1;
				}
			}
			else
			{
				int length = _text.Length - splitStart;
				if (length > 0)
				{
					lineParts.Add(_text.Substring(splitStart, length));
				}
			}
		}
		while (splitIndex >= 0);

		return lineParts.ToArray();
	}

	public static void DrawTab(float _x, float _y, FontTTFforDPI _font, Colour _colour, float _scale)
	{
		_font.DrawOrderedText(">", _x, _y, _scale, 1f, eFontAlign.Right, eFontAlign.Left, _colour);
	}

	public static void DrawSpace(float _x, float _y, FontTTFforDPI _font, Colour _colour)
	{
		string spaceMarker = ".";
		float gWidth = _font.GetGlyphWidth(spaceMarker[0]);
		_font.DrawOrderedText(spaceMarker, _x - gWidth, _y, 1, 1f, eFontAlign.Left, eFontAlign.Left, _colour);
	}

	public static float DrawOrderedText(string _text, float _x, float _y, FontTTFforDPI _font, eFontAlign _halign, eFontAlign _valign, Colour _colour)
	{
		return _font.DrawOrderedText(_text, _x, _y, 1.0f, 1f, _halign, _valign, _colour);
	}

	public static void DrawText(string _text, float _x, float _y, FontTTFforDPI _font, eFontAlign _halign, eFontAlign _valign, Colour _colour = null)
	{
		// We'll do order corrections per line for multi-line strings. This appears to be the way that the reference libraries do it
		string[] lines = _text.Split('\n');
		string orderedText = "";
		foreach (string line in lines)
		{
			orderedText += GetFinalOrderedString(line) + "\n";
		}
		// This removes the extra trailing "\n" that the loop appended. Split always returns at
		// least one element, so there is always one to remove.
		orderedText = orderedText.Remove(orderedText.Length - 1, 1);

		_font.DrawOrderedText(orderedText, _x, _y, 1.0f, 1f, _halign, _valign, _colour);
	}

	public static void DrawNumber(int _num, float _x, float _y, FontTTFforDPI _font, eFontAlign _halign, eFontAlign _valign, Colour _colour)
	{
		string text = _num.ToString();
		_font.DrawOrderedText(text, _x, _y, 1.0f, 1f, _halign, _valign, _colour);
	}

	/// <summary>
	/// Gives the distance to the next tab stop. A stop closer than one space is skipped. For
	/// example, with width 32, x = 30 and space 8: 32 - 30 = 2, which is less than 8, so the result
	/// is 34.
	/// </summary>
	public static float GetTabWidth(float _x, float _defaultwidth, float _spacewidth)
	{
		float width = _defaultwidth - (_x % _defaultwidth);
		if (width < _spacewidth)
		{
			width += _defaultwidth;
		}
		return width;
	}

	/// <summary>
	/// Builds [start, end] pixel ranges for each source character index, plus one extra entry at
	/// index Length for the position after the end. An empty string leaves a single [0, 0] entry.
	/// </summary>
	public static LineDisplayMetrics CalculateLineDisplayMetrics(string _text, IList<FendaRen.ColourSpan> _cspans, float _tabWidth, ITextStyleConfig _styles)
	{
		// Used to store the pixel ranges for each letter/character
		int[,] pixelRanges = new int[_text.Length + 1, 2];

		// Space filling pass
		if (_text.Length > 0)
		{
			float numberWidth = 0;
			int charOffset = 0;

			// First, build an RTL-ordered equivalent of the line with additional tracking of orders
			List<int> indexMapping = new List<int>();
			string toDraw;
			List<FendaRen.ColourSpan> spans = _cspans.ToList();

			if (_styles.DisableRTL == false && TextRenderer.DisableRTL == false)
			{

				toDraw = GetFinalOrderedString(_text, indexMapping);
				spans = RebuildSpans(_cspans, indexMapping);
			}
			else
			{
				// Identity mapping, so visual position i is source index i.
				indexMapping = Enumerable.Range(0, _text.Length).ToList();
				toDraw = _text;
			}

			//// Second, perform an in-order traversal of the visual text, using the index mapping to store the upper and lower x bounds
			//// for each character.
			foreach (FendaRen.ColourSpan s in spans)
			{
				// Note: In a draw text call, the 'subStr' one would be fed to the renderer
				string subStr = toDraw.Substring(s.span.Start, s.span.Length);

				// x, y and font need to be passed in to draw text. Style is used to calculate x and y
				FontTTFforDPI font = _styles.GetFont(s.type);

				// Now handle drawn contents
				string[] splitString = SplitLine(subStr, '\t');
				foreach (string segment in splitString)
				{
					if (segment == null)
					{
						// Tab occupies a single character
						int unorderedCharOffset = indexMapping[charOffset++];
						pixelRanges[unorderedCharOffset, 0] = (int)numberWidth;
						numberWidth += GetTabWidth(numberWidth, _tabWidth, _styles.SpaceWidth);
						pixelRanges[unorderedCharOffset, 1] = (int)numberWidth;
						continue;
					}

					FontTTFforDPI.SGlyphWidth[] glyphWidths = font.GetGlyphWidths(segment).ToArray();
					foreach (FontTTFforDPI.SGlyphWidth entry in glyphWidths)
					{
						float startWidth = numberWidth;

						numberWidth += entry.glyphWidth;
						// A glyph can cover several characters. Each of them gets the full range
						// of that glyph.
						for (int i = 0; i < entry.charCount; ++i)
						{
							int unorderedCharOffset = indexMapping[charOffset++];
							pixelRanges[unorderedCharOffset, 0] = (int)startWidth;
							pixelRanges[unorderedCharOffset, 1] = (int)numberWidth;
						}
					}
				}
			}

			// Pad one character beyond size to make selection boundary block calculations easier
			int pixelRangesIndex = pixelRanges.GetLength(0) - 1;
			pixelRanges[pixelRangesIndex, 0] = (int)numberWidth;
			pixelRanges[pixelRangesIndex, 1] = (int)numberWidth;
		}

		return new FendaRen.LineDisplayMetrics(pixelRanges);
	}
	public static string GetFinalOrderedString(string _text, List<int> _orderMapping = null)
	{
		// The shared builder is used only on the main thread. Other threads get their own builder
		// so they never use the shared one at the same time.
		StringBuilder shapedString = IDE.IsMainThread ? ms_orderedStringBuilder : new StringBuilder(ms_orderedStringBuilder.Capacity);

		// First, get the contextually shaped string, which will reduce the number of characters possibly by a few (for Arabic characters) and introduce some PUA characters
		TextHelper.GetContextualShapedString(_text, shapedString);

		// Next, we run this through the unicode bidirectional algorithm to get the final character ordering. This will reverse the order of 
		// characters in RTL runs and set up the final ordering
		return TextHelper.ApplyBidirectionalAlgorithm(shapedString, _orderMapping);
	}

	/// <summary>
	/// Maps spans from source indices to visual indices. One source span can split into several
	/// visual runs. For example, a span over 0..2 reordered to positions 2,1,0 gives visual indexes
	/// [2,1,0], which have no ascending neighbours, so it becomes three one-character spans.
	/// </summary>
	private static List<FendaRen.ColourSpan> RebuildSpans(IList<FendaRen.ColourSpan> _originalSpans, List<int> _indexMapping)
	{
		// This is a very slow function as it uses loops of loops and is a bit elaborate as a result. Could be worth considering some form of constraint
		// on its usage, to help preserve framerates in complex documents or where there are many multiback lines to sort
		int len = _indexMapping.Count;
		int spanLen = _originalSpans.Count;

		// In case there are more spans created than original spans, pre-allocate up to 4. It's unlikely there will be more than that
		List<FendaRen.ColourSpan> newSpans = new List<FendaRen.ColourSpan>(4);

		List<int>[] spanIndexes = new List<int>[spanLen];

		// Outer loop is the new mappings, inner loop is the old span set
		for (int mappingIndex = 0; mappingIndex < len; ++mappingIndex)
		{
			int originalIndex = _indexMapping[mappingIndex];
			for (int spanIndex = 0; spanIndex < spanLen; ++spanIndex)
			{
				FendaRen.ColourSpan span = _originalSpans[spanIndex];
				if (originalIndex >= span.span.Start && originalIndex < span.span.End)
				{
					if (spanIndexes[spanIndex] == null)
					{
						spanIndexes[spanIndex] = new List<int>(4);
					}
					spanIndexes[spanIndex].Add(mappingIndex);
				}
			}
		}
		for (int i = 0; i < spanLen; ++i)
		{
			List<int> mappingIndexes = spanIndexes[i];
			if (mappingIndexes != null)
			{
				int numMappingIndexes = mappingIndexes.Count;
				int mappingOffset = 0;
				// Create a new span for each series of matching indexes
				while (mappingOffset < numMappingIndexes)
				{
					int newSpanStart = mappingIndexes[mappingOffset++];
					int len2 = 1;
					// Only visual indexes that go up one at a time are merged into a single run.
					while (mappingOffset < numMappingIndexes && mappingIndexes[mappingOffset] == mappingIndexes[mappingOffset - 1] + 1)
					{
						// Contiguous span, same colour type, increment length
						++mappingOffset;
						++len2;
					}
					newSpans.Add(new FendaRen.ColourSpan(newSpanStart, len2, _originalSpans[i].type));
				}
			}
		}

		// Finally, re-sort the new colour spans so that they are in order
		newSpans.Sort((FendaRen.ColourSpan a, FendaRen.ColourSpan b) => { return a.span.Start - b.span.Start; });

		return newSpans;
	}

	// public settings, so that the text renderer will/will not bother with RTL handling

	public static bool DisableRTL { get; set; } = true;

	private static StringBuilder ms_orderedStringBuilder = new StringBuilder();
}
