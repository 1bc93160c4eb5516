using System;
using System.Collections.Generic;
using System.Linq;
using Graphics.Text;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI.Gadgets.TextEditor2;
using SolbeTec.TextEditor2.Text;
using SolbeTec.TextEditor2.TextMate;

namespace SolbeTec.TextEditor2;

/// <summary>
/// The coloured glyph runs that make up one buffer line. A column here is a glyph index, which can
/// differ from a character index when ligatures or clusters are involved.
/// </summary>
public sealed class VisualLine
{
	public static readonly VisualLine Empty = new VisualLine();
	
	private readonly TextBufferLine line;
	private readonly List<global::Graphics.Text.Text> spans;

	public float Width { get; }
	public int Columns { get; }

	public float ZoomFactor { get; }

	/// <summary>
	/// Used for the empty visual line
	/// </summary>
	private VisualLine()
	{
		spans = [];
	}

	public VisualLine(TextBufferLine line, IReadOnlyList<TmToken> tokens, TextEditorTheme theme)
	{
		this.line = line ?? throw new ArgumentNullException(nameof(line));
		// Each token can add one filler span for untokenised text plus its own span, so there are
		// at most two spans per token.
		spans = new List<global::Graphics.Text.Text>(tokens.Count * 2); // Max number of possible tokens is x2 (10 tokens = x10 text spans max)

		ZoomFactor = TextEditorPanel.ZoomFactor;
		// The zoom level is captured at build time. A later change of zoom needs a new VisualLine.
		int adjustedFontSize = (int)(theme.Font.Size * ZoomFactor);
		
		float xx = 0.0f;
		int lastEndIndex = 0;
		int totalSpan = 0;

		// Takes <= !
		for (int tokenIndex = 0; tokenIndex <= tokens.Count; tokenIndex++)
		{
			// If we're at the end of the tokens, include trailing text, just assume null scope
			// We should really never reach here, because GrammarParser.AddText should always add a NullScope token
			int lengthOfText =
				(tokenIndex >= tokens.Count ? line.Length : tokens[tokenIndex].StartIndex) - lastEndIndex;

			// If this is the end of the token list, we want to make sure we capture any trailing text
			// We can only reach here if we got tokens like <start:0,end:5><start:5,end:10> and the buffer line has length 15
			// See TextMateGrammarParser.AddText.
			if (lengthOfText > 0)
			{
				// Gaps between tokens, and any trailing text, are drawn using the rule matched for
				// a null scope.
				theme.MatchRule(null, out var color0, out var color1, out HbFontFace face, out var style);
				var txt = new global::Graphics.Text.Text(SafeSubstring(line.Text, lastEndIndex, lengthOfText), face, adjustedFontSize, xx, theme.Font.UseLigatures)
				{
					FgColor = color0,
					BgColor = color1,
					StyleUnderline = style.HasFlag(FontStyle.Underline)
				};
				spans.Add(txt);
				xx += txt.Width;
				totalSpan += txt.Glyphs.Count;
			}

			if (tokenIndex >= tokens.Count)
			{
				break;
			}

			var token = tokens[tokenIndex];
			theme.MatchRule(token.Scope, out var color, out var bgColor, out var font, out var fontStyle);
			
			var text = new global::Graphics.Text.Text(SafeSubstring(line.Text, token.StartIndex, token.EndIndex - token.StartIndex), font, adjustedFontSize, xx, theme.Font.UseLigatures)
			{
				FgColor = color,
				BgColor = bgColor,
				StyleUnderline = fontStyle.HasFlag(FontStyle.Underline)
			};
			spans.Add(text);
			xx += text.Width;
			lastEndIndex = token.EndIndex;
			totalSpan += text.Glyphs.Count;
		}

		Width = xx;
		// Columns counts glyphs, not characters, so a ligature can make it smaller than the length
		// of the line.
		Columns = totalSpan;
	}

	/// <summary>
	/// Renders this visual line
	/// </summary>
	public void Render(float xx, float yy, global::Graphics.Text.Text.BatchState state)
	{
		for (int idx = 0; idx < spans.Count; idx++)
		{
			xx += spans[idx].Draw(xx, yy, state);
		}
	}

	/// <summary>
	/// Renders the visual line in preview mode
	/// </summary>
	public void RenderPreview(float xx, float yy, float lineHeight, float clipWidth, PrimitiveBuilder<VertexFormatXYC> builder)
	{
		for (var idx = 0; idx < spans.Count && xx < clipWidth; idx++)
		{
			var span = spans[idx];

			// Draws a quad for each word (text span)
			var w = Math.Max(lineHeight * 2 * 3, span.Width);
			
			if (!span.IsWhitespace)
			{
				Scene.DrawQuad(xx, yy, w - lineHeight, lineHeight, span.FgColor, builder);
			}

			xx += w;
		}
	}

	private static string SafeSubstring(string value, int offset, int length)
	{
		length = Math.Min(length, value.Length - offset);
		if (offset >= 0 && length > 0)
		{
			return value.Substring(offset, length);
		}

		return "";
	}

	public float GetXOffsetFromColumn(int column)
	{
		if (column <= 0)
		{
			return 0;
		}

		float xx = 0;
		// The column counts down once per glyph advance. Whatever remains after the last glyph is
		// past the end of the text.
		for (int idx = 0; idx < spans.Count && column > 0; idx++)
		{
			var glyphs = spans[idx].Glyphs;
			for (int j = 0; j < glyphs.Count && column > 0; column--, j++)
			{
				var glyph = glyphs[j];
				xx += glyph.XAdvance;
			}
		}

		// Not reached the column yet, positioned outside of visible text
		if (column > 0)
		{
			// Columns past the end are placed using the theme's space width, so box selections can
			// reach beyond short lines.
			xx += column * TextEditorPanel.Theme.SpaceWidth;
		}

		return xx;
	}

	public int GetColumnFromXOffset(float offsetX)
	{
		if (offsetX <= 0.0f)
		{
			return 0;
		}

		int colCount = 0;
		float xx = 0;
		for (int idx = 0; idx < spans.Count; idx++)
		{
			var span = spans[idx];
			var glyphs = span.Glyphs;

			for (int j = 0; j < glyphs.Count; j++)
			{
				var glyph = glyphs[j];
				
				float tmpX = xx + glyph.X;
				float ddx = offsetX - tmpX;
				
				if (ddx >= 0 && ddx <= glyph.XAdvance)
				{
					// Clicking past the middle of a glyph lands on the column after it. The -1
					// shifts the midpoint one pixel to the left.
					var dde = ddx <= (glyph.XAdvance / 2f) - 1f ? 0 : 1;
					return colCount + j + dde;
				}

				if (ddx < 0)
				{
					return colCount + j;
				}
			}

			colCount += glyphs.Count;
			xx += span.Width;
		}

		if (offsetX >= Width) // Off the end, but the linewise selection wants to preserve x
		{
			// Past the end of the line, the extra pixels are turned into virtual columns of space
			// width. 25px past with a space width of 8 adds 3.
			colCount += (int)(offsetX - Width) / TextEditorPanel.Theme.SpaceWidth;
		}
		
		return colCount;
	}

	public float GetCharacterXOffsetFromIndex(int chIndex) => GetXOffsetFromColumn(CharacterIndexToColumn(chIndex));

	public int GetCharacterIndexFromXOffset(float offsetX) => ColumnToCharacterIndex(GetColumnFromXOffset(offsetX));

	public int ColumnToCharacterIndex(int column)
	{
		if (column == 0)
		{
			return 0;
		}

		int chIdx = 0;
		for (int span = 0; span < spans.Count && column >= 0; span++)
		{
			var glyphs = spans[span].Glyphs;
			int count = glyphs.Count;
			if (column < count)
			{
				// Cluster is relative to the start of the span, so the characters used by earlier
				// spans are added to it.
				return chIdx + glyphs[column].Cluster;
			}

			if (count > 0)
			{
				// Adds the character count of this span, worked out as the last glyph's cluster +
				// 1.
				chIdx += glyphs[^1].Cluster + 1;
				column -= count;
			}
		}
		
		// Beyond the end of the visual line - we can't predict what the user will type or how many characters
		// will have that effect :(
		return line.Length + column;
	}

	public int CharacterIndexToColumn(int chIndex)
	{
		int colCount = 0;
		int deltaGlyphPos = 0; // if > 0, current span as glyphs starting at non-0; not reset in span loop as previous span can end in mid string
		for (int span = 0; span < spans.Count; span++)
		{
			var glyphs = spans[span].Glyphs;
			int count = glyphs.Count;
			if (count == 0)
			{
				// Empty tab span
				continue;
			}
			
			for (int idx = 0; idx < glyphs.Count; idx++)
			{
				// Returns the first glyph whose character offset reaches chIndex. An index inside
				// a ligature therefore maps to that ligature's column.
				if (chIndex <= glyphs[idx].Cluster + deltaGlyphPos)
				{
					return colCount + idx;
				}
			}

			deltaGlyphPos += glyphs[^1].Cluster + 1;
			colCount += count;
		}

		return colCount;
	}

	/// <summary>
	/// Returns a pseudo column - calculates a unit of column addition/subtraction based on back to back non equal cluster indices
	/// See ComplexLygureTest_01.gml. e.g. fi -> f and i are not normalized, so by using this gives better experience while typing ('l' then becomes ->)
	/// </summary>
	public int GetNormalizedColumn(int column, int delta)
	{
		int colStart = 0;
		for (int idx = 0, pseudoCol = column; idx < spans.Count && pseudoCol > 0; idx++)
		{
			var glyphs = spans[idx].Glyphs;
			int lastCharIndex = -1;
			int charIdx = 0;
			for (; charIdx < glyphs.Count && pseudoCol > 0; charIdx++)
			{
				// Glyphs that share a cluster count as one column step, so moving the cursor never
				// stops inside a ligature.
				if (lastCharIndex != glyphs[charIdx].Cluster) // Back to back non normalized glyph columns ("fi" -> f and i are uncalculated) - See ComplexLigatureTest_01.gml
				{
					lastCharIndex = glyphs[charIdx].Cluster;
					pseudoCol--;
				}
			}
			
			if (pseudoCol == 0 && charIdx < glyphs.Count)
			{
				// Get first char of current span and findout which span it belongs to
				int charSource = glyphs[charIdx].Cluster;
				
				if (delta == 0)
				{
					return charSource;
				}
				else if (delta < 0)
				{
					for (int spanIdx = idx; spanIdx >= 0; spanIdx--)
					{
						glyphs = spans[spanIdx].Glyphs;
						if (spanIdx != idx)
						{
							colStart -= glyphs.Count;
						}
						for (int gi = spanIdx == idx ? charIdx - 1 : glyphs.Count - 1; gi >= 0 && delta < 0; gi--)
						{
							int cur = glyphs[gi].Cluster;
							if (cur != charSource)
							{
								if (++delta >= 0)
								{
									return colStart + gi;
								}
								charSource = cur;
							}
						}
					}

					// Ran out of glyphs while moving left, so the remaining delta is applied to
					// colStart.
					return colStart + delta;
				}
				else
				{
					for (int spanIdx = idx; spanIdx < spans.Count; spanIdx++)
					{
						glyphs = spans[spanIdx].Glyphs;
						for (int gi = spanIdx == idx ? charIdx + 1 : 0; gi < glyphs.Count && delta > 0; gi++)
						{
							int cur = glyphs[gi].Cluster;
							if (cur != charSource)
							{
								if (--delta <= 0)
								{
									return colStart + gi;
								}
								charSource = cur;
							}
						}

						colStart += glyphs.Count;
					}

					return colStart;
				}
			}

			colStart += glyphs.Count;
		}

		// With no glyphs to walk, the column is just shifted by delta.
		return column + delta;
	}
}
