/*
 * Edits a copy of a script string while letting callers keep addressing characters by their
 * positions in the unedited text. Offsets maps each original index to its current index in File,
 * or to -1 once that character is removed or replaced. Every Insert, Remove and Replace shifts the
 * live entries from its start onward. Reads go through the same map, so edits can be made in any
 * order without recomputing positions.
 */
namespace SolbeTec.GMX
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using SolbeTec;
    using SolbeTec.FileAPI;
    using Core.Utils;
    using System.Linq;
    using MVCFormat;
    using MVC;
    using GMLParserLibrary;
    using global::Core.CoreOS.FileAPI;

    //This class acts as a cheap parser that can essentially remove or replace parts of the script as the process goes
    internal class ScriptFileRewriter
    {
        internal StringBuilder File { get; private set; }

        //The index refers to the offset in the original FILE so this stays constant.
        //The value is the offset in the new FILE.
        internal List<int> Offsets { get; private set; }

        internal string Original { get; private set; }

        internal ScriptFileRewriter(string _origFile)
        {
            File = new StringBuilder(_origFile);
            Offsets = new List<int>();
            Original = _origFile;

            for (int i = 0; i < _origFile.Length; ++i)
            {
                Offsets.Add(i);
            }
        }

        /// <summary>
        /// Inserts before the character originally at _offsetOriginal, so that entry and all later
        /// live ones shift. For example, Insert(2, "XY") on "abcdef" gives "abXYcdef" with Offsets
        /// 0,1,4,5,6,7. Entries already at -1 stay -1.
        /// </summary>
        internal void Insert(int _offsetOriginal, string _insert)
        {
            File.Insert(Offsets[_offsetOriginal], _insert);
            for (int i = _offsetOriginal; i < Original.Length; ++i)
            {
                if (Offsets[i] >= 0)
                {
                    Offsets[i] += _insert.Length;
                }
            }
        }

        /// <summary>
        /// Removes characters from the current position of the original index. Original indices in
        /// the range become -1, and later live entries move back. For example, Remove(1, 2) on
        /// "abcdef" gives "adef" with Offsets 0,-1,-1,1,2,3. The count is applied to File as it is
        /// now, so the range should hold no earlier inserts; IsReplaceable reports whether any of
        /// its characters are already gone.
        /// </summary>
        internal void Remove(int _offsetOriginal, int _numberToRemove)
        {
            File.Remove(Offsets[_offsetOriginal], _numberToRemove);
            for (int i = _offsetOriginal; i < Original.Length; ++i)
            {
                if (i >= _offsetOriginal && i < _offsetOriginal + _numberToRemove)
                {
                    Offsets[i] = -1;
                    continue;
                }

                if (Offsets[i] >= 0)
                {
                    Offsets[i] -= _numberToRemove;
                }
            }
        }

        //Checks that none of the characters in the range have been removed
        internal bool IsReplaceable(int _offsetOriginal, int _length)
        {
            var replaceable = true;
            // Stops at the first removed character. A zero length returns true.
            for (int i = _offsetOriginal, length = _offsetOriginal + _length; replaceable && i < length; ++i)
            {
                replaceable = Offsets[i] >= 0;
            }
            
            return replaceable;
        }

        //Replaces a range of characters with a new string
        internal void Replace(int _offsetOriginal, int _length, string _insert)
        {
            // An original index past the end maps to the last character's current position. For
            // example, Replace(1, 3, "Z") on "abcdef" gives "aZef": entries 1 to 3 become -1, and
            // entries 4 and 5 shift by 1 - 3 = -2, to 2 and 3.
            int realOffset = _offsetOriginal >= Offsets.Count ? Offsets[Offsets.Count - 1] : Offsets[_offsetOriginal];
            File.Remove(realOffset, _length);
            File.Insert(realOffset, _insert);
            var offsetDif = _insert.Length - _length;
            for (int i = _offsetOriginal; i < Original.Length; ++i)
            {
                if(i >= _offsetOriginal && i < _offsetOriginal + _length)
                {
                    Offsets[i] = -1;
                    continue;
                }

                if (Offsets[i] >= 0)
                {
                    Offsets[i] += offsetDif;
                }
            }
        }

        internal string SubString(GMLLexer.RangeInfo _ri)
        {
            // The start and end original indices are both mapped. An end past the original length
            // maps to the last character and is extended by one so that character is included, and
            // the length is then clamped to File. For example, range 2..4 on an unedited "abcdef"
            // returns "cd".
            int startIndex = _ri.start_index >= Offsets.Count ? Offsets[Offsets.Count - 1] : Offsets[_ri.start_index];
            int length = (_ri.end_index >= Offsets.Count ? Offsets[Offsets.Count - 1] : Offsets[_ri.end_index]) - startIndex;
            if (_ri.end_index >= Offsets.Count)
            {
                ++length;   //If we went to the end of the script string, end_index is undefined and we can assume the behavior is exclusive
            }
            if (startIndex + length >= File.Length)
            {
                length = File.Length - startIndex; //Clamp to the end of the script string
            }
            char[] target_string = new char[length];
            File.CopyTo(startIndex, target_string, 0, length);
            return new string(target_string);
        }

        internal void SetCharAt(int _originalOffset, char _c)
        {
            // Nothing is written when the original character has been removed.
            int offset = _originalOffset >= Offsets.Count ? Offsets[Offsets.Count - 1] : Offsets[_originalOffset];
            if (offset != -1)
            {
                File[offset] = _c;
            }
        }

        internal char GetCharAt(int _originalOffset)
        {
            // A removed character reads back as '\0' rather than throwing.
            int offset = _originalOffset >= Offsets.Count ? Offsets[Offsets.Count - 1] : Offsets[_originalOffset];
            if (offset != -1)
            {
                return File[offset];
            }
            else
            {
                return '\0'; //NULL
            }  
        }

        public override string ToString()
        {
            return File.ToString();
        }
    }
}
