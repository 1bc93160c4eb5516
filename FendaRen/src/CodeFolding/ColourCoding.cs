/*
 * Colours one line of source at a time for the editor. GetSpansForText first finishes any block
 * comment or string carried over from the previous line, then walks the rest of the text, cutting
 * one span per token by its first character and appending ColourSpan entries left to right. Words
 * are classified through SymbolFinder, using the document and, after a dot, the word before it as
 * context; FindClose and FindQuote locate where comments and strings end. The out colour and the
 * ref counters are the only state handed from line to line, so lines must be fed in order, each
 * with the previous line's final colour.
 */
using System.Collections.Generic;
using FendaRen.Config;
using FendaRen.Text;

namespace FendaRen.CodeFolding
{
    /// <summary>
    /// Splits a line into coloured spans: whitespace, comments (line and block), strings, numbers,
    /// braces and words, which the document's code definition classifies. A block comment or
    /// string left open at the end of a line gives the colour the next line starts in.
    /// </summary>
    internal static class ColourCoding
    {
        /// <summary>
        /// Ordinal comparison of _match against _text at _index; it gives false rather than
        /// throwing when _index is negative or the match would run past the end, so any position
        /// can be probed.
        /// </summary>
        public static bool MatchStringAt(string _text, int _index, string _match)
        {
            return _index >= 0 && _index + _match.Length <= _text.Length && string.CompareOrdinal(_text, _index, _match, 0, _match.Length) == 0;
        }

        /// <summary>
        /// A word starts with a letter or underscore and continues with letters, digits or
        /// underscores, so "_a1" is one word while "1a" goes to the number branch.
        /// </summary>
        private static bool IsWordStart(char _c)
        {
            return char.IsLetter(_c) || _c == '_';
        }

        private static bool IsWordChar(char _c)
        {
            return char.IsLetterOrDigit(_c) || _c == '_';
        }

        /// <summary>
        /// _startCol is the colour carried over from the previous line; _finalCol the one carried
        /// to the next. _nTemplate counts the template strings open, _countBrace the braces open.
        /// </summary>
        public static List<ColourSpan> GetSpansForText(string _text, eColourType _startCol, Document _doc, out eColourType _finalCol, int _lineNum, ref int _nTemplate, ref int _countBrace)
        {
            List<ColourSpan> spans = new List<ColourSpan>();
            CodeDefinition def = _doc.CodeDef;
            string lineComment = def.LineCommentString;
            string blockStart = def.GlobalCommentStartString;
            string blockEnd = def.GlobalCommentEndString;
            int len = _text.Length;
            int i = 0;
            // Stays PlainText unless the line ends inside a block comment or string; each early
            // return sets it before leaving.
            _finalCol = eColourType.PlainText;

            // Carried over: the rest of an open block comment or string.
            if (_startCol == eColourType.GlobalComment || _startCol == eColourType.DoubleQuotedString || _startCol == eColourType.TemplateQuotedString)
            {
                // A carried-over template string closes on a plain double quote, the same as a
                // double-quoted one.
                int end = _startCol == eColourType.GlobalComment ? FindClose(_text, 0, blockEnd) : FindQuote(_text, 0, '"');
                if (end < 0)
                {
                    // Nothing closes on this line, so the whole line is one span and the same
                    // colour carries on again.
                    spans.Add(new ColourSpan(0, len, _startCol));
                    _finalCol = _startCol;
                    return spans;
                }
                spans.Add(new ColourSpan(0, end, _startCol));
                // Scanning resumes just past the closing text, which belongs to the carried span.
                i = end;
            }

            while (i < len)
            {
                char c = _text[i];
                int start = i;
                if (char.IsWhiteSpace(c))
                {
                    while (i < len && char.IsWhiteSpace(_text[i]))
                    {
                        i++;
                    }
                    spans.Add(new ColourSpan(start, i - start, eColourType.WhiteSpace));
                }
                else if (!string.IsNullOrEmpty(lineComment) && MatchStringAt(_text, i, lineComment))
                {
                    spans.Add(new ColourSpan(start, len - start, eColourType.Comment));
                    i = len;
                }
                else if (!string.IsNullOrEmpty(blockStart) && MatchStringAt(_text, i, blockStart))
                {
                    // The search for the end starts past the opening text, so an end text
                    // overlapping the opening one does not close the comment at once.
                    int end = FindClose(_text, i + blockStart.Length, blockEnd);
                    if (end < 0)
                    {
                        spans.Add(new ColourSpan(start, len - start, eColourType.GlobalComment));
                        _finalCol = eColourType.GlobalComment;
                        return spans;
                    }
                    spans.Add(new ColourSpan(start, end - start, eColourType.GlobalComment));
                    i = end;
                }
                else if (c == '"' || c == '\'' || (c == '$' && i + 1 < len && _text[i + 1] == '"'))
                {
                    bool template = c == '$';
                    char quote = template ? '"' : c;
                    // '$' directly before '"' opens a template string; its opening text is two
                    // characters long, so the quote search starts after both.
                    int end = FindQuote(_text, i + (template ? 2 : 1), quote);
                    eColourType type = template ? eColourType.TemplateQuotedString : (quote == '"' ? eColourType.DoubleQuotedString : eColourType.SingleQuotedString);
                    if (end < 0)
                    {
                        spans.Add(new ColourSpan(start, len - start, type));
                        // Only double-quoted strings run on to the next line.
                        _finalCol = quote == '"' ? type : eColourType.PlainText;
                        return spans;
                    }
                    spans.Add(new ColourSpan(start, end - start, type));
                    i = end;
                }
                else if (char.IsDigit(c) || (c == '.' && i + 1 < len && char.IsDigit(_text[i + 1])))
                {
                    i++;
                    while (i < len && (char.IsLetterOrDigit(_text[i]) || _text[i] == '.' || _text[i] == '_'))
                    {
                        i++;
                    }
                    spans.Add(new ColourSpan(start, i - start, eColourType.Number));
                }
                else if (IsWordStart(c) || (c == '#' && i + 1 < len && IsWordStart(_text[i + 1])))
                {
                    i++;
                    while (i < len && IsWordChar(_text[i]))
                    {
                        i++;
                    }
                    string word = _text.Substring(start, i - start);
                    // Only a word right after '.' gets a context: in "obj.x" the word "x" is
                    // looked up with context "obj"; the document, the start column and _lineNum go
                    // to the lookup as well.
                    string context = start > 0 && _text[start - 1] == '.' ? Context(_text, start - 1) : "";
                    eSymbolType symbol = SymbolFinder.GetSymbolType(word, context, _doc, start, _lineNum);
                    spans.Add(new ColourSpan(start, i - start, symbol.GetColourType()));
                }
                else if (c == '{' || c == '}')
                {
                    // The count is carried across lines by the caller and is not clamped, so a
                    // line with more '}' than '{' lowers it.
                    _countBrace += c == '{' ? 1 : -1;
                    i++;
                    spans.Add(new ColourSpan(start, 1, eColourType.Braces));
                }
                else
                {
                    i++;
                    // Other characters run together as plain text until whitespace, a letter or
                    // digit, or a character that can open another token; '/' is among the
                    // stoppers, so a comment start after an operator, as in "=//", is still found.
                    while (i < len && !char.IsWhiteSpace(_text[i]) && !char.IsLetterOrDigit(_text[i]) && "_\"'$#{}/".IndexOf(_text[i]) < 0)
                    {
                        i++;
                    }
                    spans.Add(new ColourSpan(start, i - start, eColourType.PlainText));
                }
            }
            return spans;
        }

        /// <summary>The word before a member access dot, as the context of the member.</summary>
        private static string Context(string _text, int _dot)
        {
            // Walks back over word characters from the dot; a dot after ')' or at the start of the
            // line gives an empty context.
            int start = _dot;
            while (start > 0 && IsWordChar(_text[start - 1]))
            {
                start--;
            }
            return _text.Substring(start, _dot - start);
        }

        /// <summary>The index just past the closing text; -1 when the line does not close it.</summary>
        private static int FindClose(string _text, int _from, string _close)
        {
            // An empty close text is never searched for, so an open block comment then runs to the
            // end of every line.
            int at = string.IsNullOrEmpty(_close) ? -1 : _text.IndexOf(_close, _from, System.StringComparison.Ordinal);
            return at < 0 ? -1 : at + _close.Length;
        }

        /// <summary>The index just past the closing quote, skipping escaped ones; -1 when open.</summary>
        private static int FindQuote(string _text, int _from, char _quote)
        {
            for (int i = _from; i < _text.Length; i++)
            {
                // A backslash skips the next character, so in "a\"b" the escaped quote does not
                // end the string; a trailing backslash leaves the string open.
                if (_text[i] == '\\')
                {
                    i++;
                }
                else if (_text[i] == _quote)
                {
                    return i + 1;
                }
            }
            return -1;
        }
    }
}
