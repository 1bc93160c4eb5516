using SolbeTec.Graphics;

namespace SolbeTec.GUI.Gadgets;

/// <summary>
/// Wraps the text of a wrappable label so it fits inside a given area
/// </summary>
public sealed class TextWrapper
{
    readonly IWrappableLabel m_wrappableLabel;

    public TextWrapper(IWrappableLabel wrappableLabel)
    {
        m_wrappableLabel = wrappableLabel;
    }

    /// <summary>
    /// Text wrapping system that supports splitting letters for words that are way too long to fit inside the text box width
    /// </summary>
    public string GetCaptionWrapped(string text, float _w, float _h)
    {
        float y = 0.0f;
        string finalText = "";

        // we split text per line first

        var splitText = text.Split('\n');
        var length = splitText.Length;
        var lastIndex = length - 1;
        var font = m_wrappableLabel.Font.FontForCurrentDPI();

        // now for each line, we evaluate it
        for (var i = 0; i < length; i++)
        {
            var line = splitText[i];
            // The measured height of the whole source line is used as the line advance for every
            // wrapped piece of it.
            font.MeasureString(line, out var textWidth, out var textHeight);

            if (textWidth <= _w)
            {
                // if we successfully fit the line then we just check the final line quickly, otherwise we just insert and continue to next line
                if (i == lastIndex)
                {
                    finalText += line;
                }
                else
                {
                    if (!AppendWrappedLine(ref finalText, line, textHeight, ref y, _w, _h))
                        return finalText;
                }
            }
            else
            {
                // if we are here, we have way too long lines to fit inside the width of the box
                var spaceWidth = font.SpaceWidth;
                var currentLine = string.Empty;
                var wordsSplit = line.Split(' ');
                var wordIndex = -1;

                foreach (var word in wordsSplit)
                {
                    wordIndex++;

                    // we measure both the line and the word here
                    var wordLength = font.GetWidth(word, 0.0f);
                    var totalLength = wordLength;
                    if (!string.IsNullOrEmpty(currentLine))
                        totalLength += font.GetWidth(currentLine, 0.0f) + spaceWidth;

                    // both line and word fit, continue like normal
                    if (totalLength <= _w)
                    {
                        if (string.IsNullOrEmpty(currentLine))
                            currentLine = word;
                        else
                            currentLine += " " + word;
                    }
                    else if (wordLength <= _w)
                    {
                        // we insert current line first and insert the word to next line as it has enough width to fit, it was the issue of an entire line being too wide
                        if (!AppendWrappedLine(ref finalText, currentLine, textHeight, ref y, _w, _h))
                            return finalText;
                        
                        // The word that did not fit starts the next line, and it is measured
                        // against later words on the next pass.
                        currentLine = word;
                    }
                    else
                    {
                        // if we are on this scope it means we have a word that is too long to fit inside the width of the textbox
                        // we solve this by splitting each letter of the word and adding it to the final text until we fill the width
                        if (m_wrappableLabel.SplitWordsOnly)
                        {
                            // if we have an option to split words only we will just insert the current line and choose the next too long word as the current line
                            // similar effect as just adding a '\n' to the original string
                            if (!string.IsNullOrEmpty(currentLine) && !AppendWrappedLine(ref finalText, currentLine, textHeight, ref y, _w, _h))
                                return finalText;
                            
                            currentLine = word;
                        }
                        else
                        {
                            // A space is kept between the previous words and the split word, so
                            // its first letters continue the current line instead of starting a
                            // new one.
                            if (!string.IsNullOrEmpty(currentLine))
                                currentLine += " ";

                            for (int curi = 0; curi < word.Length; curi++)
                            {
                                // Each letter is measured together with the current line, so a
                                // split part never exceeds the width unless a single letter is
                                // wider than the box.
                                if (font.GetWidth(currentLine + word[curi], 0.0f) > _w)
                                {
                                    // we couldnt fit the letter, we insert the current line and reset it to keep filling the width of the box
                                    if (!AppendWrappedLine(ref finalText, currentLine, textHeight, ref y, _w, _h))
                                        return finalText;

                                    currentLine = string.Empty;
                                }

                                currentLine += word[curi];
                            }
                        }
                    }
                }

                // we try to insert last line of this text first
                if (i == lastIndex)
                {
                    finalText += currentLine;
                }
                else
                {
                    if (!AppendWrappedLine(ref finalText, currentLine, textHeight, ref y, _w, _h))
                        return finalText;
                }
            }
        }

        // remove last breakline
        finalText = finalText.TrimEnd('\n');
        return finalText;
    }

    bool AppendWrappedLine(ref string _finalText, string _text, float _advance, ref float _y, float _areaWidth, float _areaHeight)
    {
        // Empty lines add only a break and do not advance y, so blank lines never count against
        // the height.
        if (string.IsNullOrEmpty(_text))
        {
            // insert a line break for empty string, makes it easier to handle
            _finalText += "\n";
            return true;
        }

        // if this line goes past the available height, and ellipsis are on, we insert ellipsis and break
        if (_y + _advance > _areaHeight - _advance && m_wrappableLabel.AutoEllipsis)
        {
            _finalText += m_wrappableLabel.GetTextWithEllipsis(_text, _areaWidth, true);
            return false;
        }

        _finalText += _text;
        _y += _advance;

        // if we pass the height we still keep this line, then stop
        if (!m_wrappableLabel.AutoSize && _y > _areaHeight - _advance)
            return false;

        _finalText += '\n';

        return true;
    }
}
