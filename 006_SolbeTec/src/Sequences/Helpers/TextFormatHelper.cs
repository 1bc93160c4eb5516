using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.Resources;

namespace SolbeTec.Sequences.Helpers
{
	public static class TextFormatHelper
	{
		/// <summary>
		/// One laid-out line; x and y are offsets within the text block, and wordSpacing is the
		/// extra gap that justification adds between words.
		/// </summary>
		public class LineData
		{
			public string text;
			public float x;
			public float y;
			public float wordSpacing;
			public float lineWidth;
			public bool paragraphEnd = false;

			public LineData(string _text, float _x, float _y, float _lineWidth, float _wordSpacing = 0) {
				text = _text;
				x = _x;
				y = _y;
				lineWidth = _lineWidth;
				wordSpacing = _wordSpacing;
			}
		}
		
		/// <summary>
		/// Splits text into lines, wraps them to the area width when asked, and positions them;
		/// textBlockSize receives the widest line and the height without trailing line and
		/// paragraph spacing.
		/// </summary>
		public static List<LineData> CalculateFormattedText(string text, FontTTFforDPI dpiFont,
			bool mWrap, bool splitWords,
			float mCharSpacing,
			float mLineSpacing, float mParaSpacing,
			eTextAlignment HAlign, eTextAlignment VAlign,
			point areaSize, 
			out point textBlockSize,
			ResourceList<FontRange> _allowedRanges = null) {
			List<LineData> lines = new List<LineData>();

			// Null or whitespace-only text gives no lines and a zero block size.
			if (string.IsNullOrWhiteSpace(text)) {
				textBlockSize = new point(0f, 0f);
				return lines;
			}

			// Filter out any characters that are not in whitelisted ranges
			// NB internal characters ARE allowed since we don't want to mess up "\n" or "\t" etc.
			if (_allowedRanges != null) {
				StringBuilder sb = new StringBuilder();
				for (int iChar = 0; iChar < text.Length; iChar++) {
					char c = text[iChar];
					if (char.IsControl(c)) {
						sb.Append(c);
						continue;
					}
					bool bIsAllowed = _allowedRanges.Any(_range => c >= _range.lower && c <= _range.upper);
					if (bIsAllowed == false) {
						// Characters outside every allowed range are replaced rather than dropped,
						// so the line length and word boundaries stay the same.
						sb.Append('▯');
						continue;
					}
					sb.Append(c);
				}
				text = sb.ToString();
			}
			string[] rawLines = text.Replace("\r", "").Split('\n');
			
			float xPos = 0.0f;
			float yPos = 0.0f;
			float fontheight = dpiFont.GetHeight();

			float fMaxLineWidth = 0f;
			for (int iReset = 0; iReset < rawLines.Length; ++iReset) {
				LineData curLine = null;
				string lineText = rawLines[iReset];
				List<string> wrappedLines;
				if (mWrap) {
					wrappedLines = WrappedLines(lineText, areaSize.x, dpiFont, mCharSpacing, splitWords);
				} else {
					wrappedLines = new List<string> { lineText };
				}
				
				for (int iLoop = 0; iLoop < wrappedLines.Count; ++iLoop) {
					string currentLine = wrappedLines[iLoop];
					float wordSpacing = 0.0f;
					xPos = 0.0f;
			
					float lineWidth = dpiFont.GetWidth(currentLine, mCharSpacing);
					fMaxLineWidth = Math.Max(fMaxLineWidth, lineWidth);
					// A blank line marks the line before it as a paragraph end, giving extra
					// height spacing in non-wrap mode.
					if (!mWrap && lines.Count > 0 && string.IsNullOrWhiteSpace(currentLine)) {
						// in non-wrapping mode, blank lines should have the end paragraph flag to give extra height spacing
						lines[lines.Count - 1].paragraphEnd = true;
						yPos += mParaSpacing;
					}
					curLine = new LineData(currentLine, xPos, yPos, lineWidth, wordSpacing);
					lines.Add(curLine);
					
					yPos += fontheight;
					yPos += mLineSpacing;

					if (!mWrap) {
						// if not in wrap mode, the paragraph spacing gets evaluated now since the raw lines are each a new paragraph
						curLine.paragraphEnd = (iLoop == wrappedLines.Count - 1);
					}
				}

				if (curLine != null) {
					// In wrap mode each raw line ends a paragraph; this overrides the per-line
					// flag set in the loop above.
					curLine.paragraphEnd = mWrap || iReset == rawLines.Length - 1;
					if (curLine.paragraphEnd) {
						yPos += mParaSpacing;
					}
				}
			}

			// The spacing added after the final line is removed, because it would only pad the
			// bottom of the block.
			float textheight = yPos - mLineSpacing - mParaSpacing;
			if (mWrap) {
				// now adjust the y based on the vertical alignment
				// can't do this in non-wrap mode since we don't have an area height for bottom/centre/justify modes
				float yOffset = 0;
				if (VAlign == eTextAlignment.VCentre) {
					yOffset = (areaSize.y - textheight)/2;
				} else if (VAlign == eTextAlignment.Right) {
					// Right is used as bottom here, since vertical alignment reuses the horizontal
					// alignment values.
					yOffset = areaSize.y - textheight;
				}

				if (yOffset != 0) {
					foreach (var lineData in lines) {
						lineData.y += yOffset;
					}
				}
			}

			// now calculate alignment
			if (HAlign != eTextAlignment.Left) {
				
				// in wrap mode we use the area width, in nonwrap mode we use the calculated maximum width of the text block
				float actualareawidth = mWrap ? areaSize.x : fMaxLineWidth;
				
				foreach (var line in lines) {
					float lineWidth = line.lineWidth;
					if (HAlign == eTextAlignment.Justify) {
						// currently don't justify the final line of a paragraph
						if (!line.paragraphEnd) {
							string[] words = line.text.Split(new char[]{' '}, StringSplitOptions.RemoveEmptyEntries);
							if (words.Length > 1) {
								float remainingWidth = actualareawidth - lineWidth;

								// For example, a line 80 wide with 3 words in a 100-wide area adds
								// 10 extra units at each of the 2 gaps.
								line.wordSpacing = remainingWidth / (words.Length - 1);
							}
						}
					} else if (HAlign == eTextAlignment.Right) {
						line.x = actualareawidth - lineWidth;
					} else if (HAlign == eTextAlignment.HCentre) {
						line.x = (actualareawidth - lineWidth) / 2.0f;
					}
				}
			}

			textBlockSize = new point(fMaxLineWidth, textheight);
			
			return lines;
		}    
		
		private static List<string> WrappedLines(string text, float _width, FontTTFforDPI _fontDpi, float _charSpacing, bool bSplitWords) {        
			// An empty raw line still yields one empty line so that blank lines keep their height.
			if (text == string.Empty) {
				List<string> emptyLines = new List<string> {
					string.Empty
				};
				return emptyLines;
			}
			
			FontTTFforDPI fontDpi = _fontDpi;
			List<string> lines = new List<string>();
			// Runs of spaces collapse, because empty entries are dropped and words are rejoined
			// with single spaces.
			string[] words = text.Split(new char[]{' '}, StringSplitOptions.RemoveEmptyEntries);
			float currentWidth = 0;
			float spaceWidth = fontDpi.SpaceWidth + _charSpacing;
			string currentLine = string.Empty;
	
			foreach (var word in words) {
				float wordWidth = fontDpi.GetWidth(word, _charSpacing);
				float totalWidth = currentWidth;
				totalWidth += wordWidth;
				if (!string.IsNullOrEmpty(currentLine)) {
					// The width of a space plus char spacing, minus one char spacing, is used when
					// testing whether the word fits.
					totalWidth += spaceWidth - _charSpacing;
				}
				
				// Without word splitting, a word wider than the area is still placed alone on a
				// new line and overflows.
				if (totalWidth <= _width || (currentLine == string.Empty && bSplitWords == false)) {
					// Word fits on current line therefore it becomes the current line
					if (currentLine != string.Empty) {
						currentLine += " ";
						currentWidth += spaceWidth;
					}
					currentLine += word;
					currentWidth += wordWidth;
					continue;
				}
				
				// Word doesn't fit on current line to wrap it
				if (currentLine != string.Empty) {
					lines.Add(currentLine);
				}

				if (wordWidth > _width && bSplitWords) {
					// Word is too long to fit on an entire line therefore split the word into multiple lines
					currentLine = string.Empty;
					for (int iChar = 0; iChar < word.Length; ++iChar) {
						currentWidth = fontDpi.GetWidth(currentLine + word[iChar], _charSpacing);
						// A character always goes onto an empty line even if it alone exceeds the
						// width, which keeps the loop moving forward.
						if (currentWidth > _width && currentLine != string.Empty) {
							lines.Add(currentLine);
							currentLine = string.Empty;
						}

						currentLine += word[iChar];
					}
					currentWidth = fontDpi.GetWidth(currentLine, _charSpacing);
				} else {
					currentLine = word;
					currentWidth = wordWidth;
				}
			}
	
			if (currentLine != string.Empty) {
				lines.Add(currentLine);
			}
			
			return lines;
		}		
	}
}
