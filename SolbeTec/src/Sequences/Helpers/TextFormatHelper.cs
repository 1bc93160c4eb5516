using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.Resources;

namespace SolbeTec.Sequences.Helpers;

public static class TextFormatHelper
{
    public class LineData
	{
		public string text;
		public float x;
		public float y;
		public float wordSpacing;
		public float lineWidth;
		public bool paragraphEnd;
		
		public LineData(string _text, float _x, float _y, float _lineWidth, float _wordSpacing = 0)
		{
			text = _text;
			x = _x;
			y = _y;
			lineWidth = _lineWidth;
			wordSpacing = _wordSpacing;
		}
	}
	
	/// <summary>
	/// Returns one LineData per laid-out line, with positions relative to the text block. Blank or
	/// whitespace-only text gives no lines and a 1x1 block.
	/// </summary>
	public static List<LineData> CalculateFormattedText(string text, FontTTF m_fontTTF, bool mWrap, float mCharSpacing, float mLineSpacing, float mParaSpacing, eTextAlignment HAlign, eTextAlignment VAlign, point areaSize, out point textBlockSize, ResourceList<FontRange>? _allowedRanges = null)
	{
		List<LineData> result = new List<LineData>();

		if (string.IsNullOrWhiteSpace(text))
		{
			textBlockSize = new point(1, 1);
			return result;
		}

		if (_allowedRanges != null)
		{
			var sb = new System.Text.StringBuilder();
			for (var i = 0; i < text.Length; i++)
			{
				var c = text[i];
				if (char.IsControl(c))
				{
					sb.Append(c);
				}
				else if (!_allowedRanges.Any(_range => c >= _range.lower && c <= _range.upper))
				{
					// Characters outside the allowed ranges are shown as a placeholder box;
					// control characters are kept so line breaks still work.
					sb.Append('▯');
				}
				else
				{
					sb.Append(c);
				}
			}

			text = sb.ToString();
		}

		// Carriage returns are dropped, so CRLF and LF text split the same way.
		string[] lines = text.Replace("\r", "").Split('\n');
		float widthExtent = 0;
		float heightExtent = 0;
		float usedHeight = m_fontTTF.GetHeight();
		float yPos = 0;
		float x = 0;
		for(int l = 0; l < lines.Length; ++l)
		{
			LineData prevLine = null;
			string text2 = lines[l];

			List<string> textLines;
			if (mWrap)
			{
				textLines = WrappedLines(text2, areaSize.x, m_fontTTF, mCharSpacing);
			}
			else
			{
				textLines = new List<string>(1) { text2 };
			}
			
			for (int lm = 0; lm < textLines.Count; ++lm)
			{
				string text3 = textLines[lm];
				float currentLineSpacing = 0;
				x = 0;
				float lineWidth = m_fontTTF.GetWidth(text3, mCharSpacing);

				widthExtent = Math.Max(widthExtent, lineWidth);

				// When wrapping is turned off, if the prev line is only whitespace, and the next line isn't,
				// there should be a paragraph break.
				if(!mWrap && prevLine != null && string.IsNullOrWhiteSpace(text3))
				{
					prevLine.paragraphEnd = true;
				}

				// Lines start with no extra word spacing; justification fills it in later.
				prevLine = new(text3, x, yPos, lineWidth, currentLineSpacing);
				result.Add(prevLine);

				yPos += usedHeight;
				yPos += mLineSpacing;
				
				if (!mWrap)
				{
					// Wrapping counts each line separately as being a paragraph end, since it cuts work off.
					// Naturally, since we don't need to wrap, we can proceed as normal for only the last line.
					prevLine.paragraphEnd = lm == textLines.Count - 1;
				}
			}

			if (prevLine != null)
			{
				// Even with wrapping, the actual end of the string should have a paragraph gap.
				prevLine.paragraphEnd = mWrap || l == lines.Length - 1;
				if (prevLine.paragraphEnd)
				{
					yPos += mParaSpacing;
				}
			}
		}
		
		// Removes the trailing line and paragraph gaps added after the last line. For example, two
		// lines of height 10 with line spacing 2 and paragraph spacing 5 give 29 - 2 - 5 = 22.
		heightExtent = yPos - mLineSpacing - mParaSpacing;
		// Now we need to do vertical justification for all lines, if there is wrapping.
		if (mWrap)
		{
			float vOffset = 0;
			if (VAlign == eTextAlignment.Middle)
			{
				vOffset = (areaSize.y - heightExtent) * 0.5f;
			}
			else if (VAlign == eTextAlignment.Right)
			{
				vOffset = (areaSize.y - heightExtent);
			}

			if (vOffset != 0)
			{
				foreach (var lineData in result)
				{
					lineData.y += vOffset;
				}
			}
		}

		if (HAlign != eTextAlignment.Left)
		{
			// Without wrapping, we'll align to the text block, not the area.
			float alignRange = mWrap ? areaSize.x : widthExtent;
			foreach (var lineData in result)
			{
				float lineWidth = lineData.lineWidth;
				
				if (HAlign == eTextAlignment.Justify)
				{
					if (!lineData.paragraphEnd)
					{
						// Need to resize spaces so that it fills the width.
						string[] words = lineData.text.Split(new[] { ' ' },
							StringSplitOptions.RemoveEmptyEntries);
						if (words.Length > 1)
						{
							float remainder = alignRange - lineWidth;
							// Remainder is the expected size of the word spacing * number of words being justified
							// We use words.Length - 1 instead of words.Length because otherwise the final word is always against the right-hand side.
							lineData.wordSpacing = remainder / (words.Length - 1);
						}
					}
				}
				else if (HAlign == eTextAlignment.Right)
				{
					lineData.x = (alignRange - lineWidth);
				}
				else if (HAlign == eTextAlignment.Middle)
				{
					lineData.x = (alignRange - lineWidth) * 0.5f;
				}
			}
		}

		textBlockSize = new point(widthExtent, heightExtent);
		return result;
	}
	
	private static List<string> WrappedLines(string text, float _width, FontTTF _font, float _charSpacing)
	{
		List<string> result = new List<string>();
		string[] words = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
		float currWidth = 0;
		float spaceSize = _font.GetWidth(" ", 0) + _charSpacing;
		
		string currentString = string.Empty;
		foreach (string word in words)
		{
			float wordWidth = _font.GetWidth(word, _charSpacing);
			// The first word is always taken, even when it is wider than the area. The width check
			// counts a space without its character spacing.
			if (currentString == string.Empty || currWidth + wordWidth + spaceSize - _charSpacing <= _width)
			{
				if (currentString != string.Empty)
				{
					currentString += " ";
					currWidth += spaceSize;
				}
				currentString += word;
				currWidth += wordWidth;
			}
			else
			{
				result.Add(currentString);
				currentString = word;
				currWidth = wordWidth;
			}
		}
		if (currentString != string.Empty)
		{
			result.Add(currentString);
		}

		return result;
	}
}
