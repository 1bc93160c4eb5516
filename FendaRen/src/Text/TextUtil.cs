/*
 * Provides string helpers for an editor: measuring leading whitespace with tab stops, converting
 * between visual columns and character indices, building indentation, and finding word, token and
 * text-element boundaries around a cursor. A tab advances the visual column to the next multiple
 * of the tab length. Token movement classifies each character as a word character, whitespace or
 * other. The word and token lookups walk text elements from StringInfo, so combined characters are
 * kept whole.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace FendaRen.Text
{
    public static class TextUtil
    {
        public static int FirstNonWhiteSpaceIndex(string _text)
        {
            // Returns the index of the first non-whitespace character, or the length when the text
            // is all whitespace.
            int i = 0;
            foreach (char ch in _text)
            {
                if (char.IsWhiteSpace(ch) == false) break;
                ++i;
            }
            return i;
        }

        public static bool ContainsNonWhiteSpace(this string _text)
        {
            foreach (char ch in _text)
            {
                if (!char.IsWhiteSpace(ch)) return true;
            }
            return false;
        }

        public static int FirstNonWhiteSpaceVirtualIndex(string _text, int _tabLen, out int _charCount)
        {
            // Returns the visual column of the first non-whitespace character and its character
            // index in _charCount. For example, " \tx" with tab length 4 gives column 4 and count
            // 2. All-whitespace or empty text gives -1 and a count of 0.
            int virtIndex = 0;
            int wsCount = 0;
            bool found = false;
            foreach (char ch in _text)
            {
                if (!char.IsWhiteSpace(ch))
                {
                    found = true;
                    break;
                }
                ++wsCount;
                if (ch == '\t')
                {
                    int incr = _tabLen - (virtIndex % _tabLen);
                    virtIndex += incr;
                }
                else
                {
                    virtIndex++;
                }
            }
            if (found)
            {
                _charCount = wsCount;
                return virtIndex;
            }
            else
            {
                _charCount = 0;
                return -1;
            }
        }

        public static int VirtualWhiteSpaceToCharIndex(string _text, int _vws, int _tabLen)
        {
            // Maps a visual column within the leading whitespace to a character index, stopping at
            // the first non-whitespace character. A column inside a tab lands after the tab; for
            // example, "\t  x" with tab length 4 gives 1 for column 2 and 3 for column 6.
            int virtIndex = 0;
            int i = 0;
            for (i=0; i<_text.Length; ++i)
            {
                char ch = _text[i];
                if (!char.IsWhiteSpace(ch) || virtIndex >= _vws) break;
                if (ch == '\t')
                {
                    int incr = _tabLen - (virtIndex % _tabLen);
                    virtIndex += incr;
                }
                else
                {
                    virtIndex++;
                }
            }
            return i;
        }

        public static int UntabDeleteCount(string _text, int _tabLen, out int _delFrom)
        {
            // Counts the leading whitespace characters to remove so that the indent moves back to
            // the previous tab stop, and returns in _delFrom where removal starts. With eight
            // spaces and tab length 4, column 8 goes back to 4, so removal starts at 4 and deletes
            // 4. A single tab gives start 0 and count 1, and all-whitespace text gives 0.
            int wsChars;
            int virtLen = FirstNonWhiteSpaceVirtualIndex(_text, _tabLen, out wsChars);
            int virtPos =(((virtLen-1) / _tabLen) * _tabLen);
            int virt = 0;
            int i;
            for (i=0; i<wsChars; ++i)
            {
                if (virt >= virtPos) break;
                if (_text[i] == '\t')
                {
                    int incr = _tabLen - (virt % _tabLen);
                    virt += incr;
                }
                else
                {
                    virt++;
                }
            }
            _delFrom = i;
            return wsChars - i;
        }

        public static int NonWhiteSpaceStartsWithString(string _text, string _str)
        {
            // Returns the index of the first non-whitespace character if _str starts there,
            // otherwise -1. For example, "  //x" with "//" gives 2.
            int i, pos = -1;
            for (i=0; i< _text.Length; ++i)
            {
                char ch = _text[i];
                if (!char.IsWhiteSpace(ch))
                {
                    if (i <= (_text.Length - _str.Length))
                    {
                        string sub = _text.Substring(i, _str.Length);
                        if (sub.Equals(_str))
                        {
                            pos = i;
                        }
                    }
                    break;
                }
            }
            return pos;
        }

        public static int NextTokenIndex(string _text, int _pos)
        {
            // At or past the end of text
            if (_pos >= _text.Length-1)
            {
                return _text.Length;
            }

            // Moves past the run of the category found at _pos, then past any whitespace after it.
            // For example, in "foo  bar" from 0 it returns 5.
            int curCat = GetCharacterCategory(_text[_pos]);
            int i = _pos;
            while (i < _text.Length)
            {
                int nextCat = GetCharacterCategory(_text[i]);
                if (nextCat == curCat)
                {
                    ++i;
                }
                else if (nextCat == 2)
                {
                    // After the first run ends, -1 matches no category, so only whitespace
                    // continues the scan.
                    curCat = -1;
                    ++i;
                }
                else
                {
                    break;
                }
            }

            return i;
        }

        public static int PreviousTokenIndex(string _text, int _pos)
        {
            // At or before the beginning of text
            if (_pos <= 1)
            {
                return 0;
            }
            if (_pos > _text.Length)
            {
                _pos = _text.Length;
            }

            // Moves back over any whitespace before _pos, then over the run of one category before
            // that. For example, in "foo  bar" from 5 it returns 0.
            int curCat = GetCharacterCategory(_text[_pos-1]);
            int i = _pos - 1;
            while (i >= 0)
            {
                int preCat = GetCharacterCategory(_text[i]);
                if (curCat == preCat)
                {
                    --i;
                }
                else if (curCat == 2)
                {
                    curCat = preCat;
                    --i;
                }
                else
                {
                    ++i;
                    break;
                }
            }

            return Math.Max(i,0);
        }

        public static string MakeIndent(int _count, int _tabLen)
        {
            // Uses as many tabs as fit and spaces for the rest; for example, 10 with tab length 4
            // gives two tabs and two spaces. A tab length of 0 or less gives only spaces.
            if (_tabLen > 0)
            {
                int numTabs = _count / _tabLen;
                int remainder = _count - (_tabLen * numTabs);
                StringBuilder indent = new StringBuilder();
                indent.Append('\t', numTabs);
                indent.Append(' ', remainder);
                return indent.ToString();
            }

            return new string(' ', _count);
        }

        public static int GetPreviousTextElement(string _str, int _charIndex)
        {
            // Returns the start of the text element before _charIndex, so a combining sequence is
            // stepped over whole. For example, in "ab", index 1 gives 0 and index 2 gives 1.
            // Indices past the last element start return that start, and index 0 returns 0.
            int pos = 0;

            // Get the start index of each text element in the string
            int[] idxArr = StringInfo.ParseCombiningCharacters(_str);
            if (idxArr.Length > 0)
            {
                if (_charIndex > idxArr[idxArr.Length - 1])
                {
                    return idxArr[idxArr.Length - 1];
                }
            }

            for (int i = 0; i < idxArr.Length; i++)
            {
                if (idxArr[i] >= _charIndex)
                {
                    if (i > 0)
                    {
                        pos = idxArr[i - 1];
                        return pos;
                    }
                    else
                    {
                        return pos;
                    }
                }
            }

            return pos;
        }

        // Can deal with ZWJ strings
        public static string GetWordAtPosition(string _str, int _charIndex, bool _cursorAtEndOfWord, ref int _startPos, ref int _endPos)
        {
            // Get the start index of each text element in the string
            int[] idxArr = StringInfo.ParseCombiningCharacters(_str);

            // Find the text element at or after our text cursor position (this is the letter after the cursor)
            int seIndex = 0;
            // seIndex ends as the first element starting at or after the cursor, or as the element
            // count when the cursor is past the last start.
            for (seIndex = 0; seIndex < idxArr.Length; seIndex++)
            {
                if (idxArr[seIndex] >= _charIndex)
                {
                    break;
                }
            }

            // Abort if we failed to find an element
            if (!_cursorAtEndOfWord && seIndex == idxArr.Length)
            {
                // Past the end, no word is returned unless _cursorAtEndOfWord is set, in which
                // case the backward scan from the end finds the word before the cursor.
                _startPos = -1;
                _endPos = -1;
                return null;
            }

            // Iterate backwards to find the word start
            int wordStart = seIndex;
            // Letters, digits and '_' are word characters; '#' counts only when scanning back, so
            // a leading '#' is kept.
            for (; wordStart > 0; wordStart--)
            {
                if (!(char.IsLetterOrDigit(_str, idxArr[wordStart - 1]) || _str[idxArr[wordStart - 1]] == '_' || _str[idxArr[wordStart - 1]] == '#'))
                    break;
            }

            // Iterate forwards to find the word end
            int wordEnd = seIndex;
            for (; wordEnd < idxArr.Length; wordEnd++)
            {
                if (!(char.IsLetterOrDigit(_str, idxArr[wordEnd]) || _str[idxArr[wordEnd]] == '_'))
                    break;
            }
            if (wordEnd == wordStart && wordStart > 0 && _str[wordStart - 1] == '(')
                wordStart--;

            // If word is found, return it
            if (wordEnd > wordStart)
            {
                // Store character indices
                int startIndex = idxArr[wordStart];
                // The end is the start of the first element after the word, or the string length,
                // so _endPos is exclusive.
                int endIndex = wordEnd < idxArr.Length ? idxArr[wordEnd] : _str.Length;
                int substringLength = endIndex - startIndex;
                string word = _str.Substring(startIndex, substringLength);

                // A span starting with a digit is rejected, so a cursor on "123" returns null.
                if (char.IsLetter(word, 0) || word[0] == '_' || word[0] == '#' || word[0] == '(')
                {
                    _startPos = startIndex;
                    _endPos = endIndex;

                    return word;
                }
            }

            return null;
        }

        private static int GetCharacterCategory(char ch)
        {
            // Categories: 1 for letters, digits and '_', 2 for whitespace, 0 for anything else.
            bool isWordCharacter = char.IsLetterOrDigit(ch) || ch == '_';
            if (isWordCharacter)
                return 1;
            if (char.IsWhiteSpace(ch))
                return 2;
            return 0;
        }

        private static int GetCharacterCategory(string _str, int _index)
        {
            // Same categories as the char overload, read through string overloads so that a
            // surrogate pair is classified as one character.
            UnicodeCategory cat = CharUnicodeInfo.GetUnicodeCategory(_str, _index);
            bool isWordCharacter = char.IsLetterOrDigit(_str, _index) || _str[_index] == '_';
            if (isWordCharacter) return 1;
            if (char.IsWhiteSpace(_str, _index)) return 2;
            return 0;
        }

        // Can deal with ZWJ strings
        public static string GetTokenAtPosition(string _str, int _charIndex, ref int _startPos, ref int _endPos)
        {
            // Handle empty text
            if (_str == null || _str.Length == 0)
            {
                // Null or empty text returns null without touching the position arguments.
                return null;
            }

            // If _charIndex is off the end, we'll assume end of text
            if (_charIndex >= _str.Length)
            {
                // An index past the end is clamped to the last character.
                _charIndex = _str.Length - 1;
            }

            // Get the start index of each text element in the string
            int[] idxArr = StringInfo.ParseCombiningCharacters(_str);

            // Find the text element at or after our text cursor position (this is the letter after the cursor)
            int seIndex = 0;
            // The loop stops before the last element, so seIndex always indexes a valid element.
            for (seIndex = 0; seIndex < (idxArr.Length-1); seIndex++)
            {
                if (idxArr[seIndex] >= _charIndex)
                {
                    break;
                }
            }

            // The token is the widest run of elements around seIndex that share its category. For
            // example, "ab cd" at index 1 gives "ab" with _startPos 0 and an inclusive _endPos of
            // 1.
            int curCat = GetCharacterCategory(_str, idxArr[seIndex]);
            // Iterate backwards to find the token start
            int tokenStart = seIndex;
            for (; tokenStart > 0; tokenStart--)
            {
                int nextCat = GetCharacterCategory(_str, idxArr[tokenStart-1]);
                if (curCat != nextCat)
                    break;
            }

            // Iterate forwards to find the token end
            int tokenEnd = seIndex;
            for (; tokenEnd+1 < idxArr.Length; tokenEnd++)
            {
                int nextCat = GetCharacterCategory(_str, idxArr[tokenEnd + 1]);
                if (curCat != nextCat)
                    break;
            }

            // If word is found, return it
            if (tokenEnd >= tokenStart)
            {
                // Store character indices
                int startIndex = idxArr[tokenStart];
                // endIndex is the last char of the last element, so the substring adds one and the
                // returned end is inclusive.
                int endIndex = (tokenEnd + 1 < idxArr.Length) ? idxArr[tokenEnd + 1] - 1 : _str.Length - 1;
                int substringLength = endIndex - startIndex + 1;
                string word = _str.Substring(startIndex, substringLength);
                {
                    _startPos = startIndex;
                    _endPos = endIndex;

                    return word;
                }
            }

            return null;
        }

        public static T Clamp<T>(T val, T min, T max) where T : IComparable<T>
        {
            // min is checked first, so if min exceeds max, any value below min returns min.
            if (val.CompareTo(min) < 0) return min;
            if (val.CompareTo(max) > 0) return max;
            return val;
        }

    }
}
