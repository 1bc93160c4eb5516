/*
 * Parses compact snippet definitions, one per text line, into named Snippet objects kept in a
 * dictionary keyed by name. Each definition is "Name:text", where each unescaped '$' ends a line
 * and an optional "|...|" pair marks text to select after insertion. The constructor and Append
 * both parse through Snippet.Set, and both drop entries that fail to parse.
 * ConvertCE1ToCE2Snippets reads a legacy snippets.txt, parses it the same way and writes one
 * TextMate snippet file per entry. That file is skipped when it already exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using FendaRen.Text;

namespace FendaRen.Config
{
    public class CodeSnippets
    {
        public int Count => m_snippets.Count;
        public Snippet GetSnippet(int _index)
        {
            if (_index >= 0 && _index < Count)
            {
                // The dictionary values are copied into a new array on every call, so the index
                // counts positions in the Values enumeration.
                Snippet[] snippetsArr = new Snippet[Count];
                m_snippets.Values.CopyTo(snippetsArr, 0);
                return snippetsArr[_index];
            }
            return null;
        }
        public IReadOnlyList<Snippet> Snippets => m_snippets.Values.ToList();

        public class Snippet
        {
            public string Name;
            public const string HotkeyNameFormat = "Insert {0} Snippet";
            public string HotkeyName => string.Format(HotkeyNameFormat, Name);
            public List<string> Lines;
            public LineSpan SelectionSpan;
            public string SelectText;

            public bool Set(string _text)
            {
                int startIndex = _text.IndexOf(':');
                if (startIndex <= 0 || startIndex >= _text.Length - 1)
                    return false;
                Name = _text.Substring(0, startIndex);
                ++startIndex;
                Lines = new();
                string remaining = _text.Substring(startIndex, _text.Length - startIndex);
                int curIndex = remaining.IndexOf('$');
                int curSubIndex = 0;
                // Text after the last unescaped '$' never becomes a line and is dropped.
                while (curIndex != -1)
                {
                    // An escaped "\$" is skipped without moving curSubIndex, so it stays inside
                    // the current line. The Replace below then turns it back into a plain '$'.
                    if (curIndex >= 1 && remaining[curIndex - 1] == '\\')
                    {
                        curIndex = remaining.IndexOf('$', curIndex + 1);
                        continue;
                    }

                    string line = remaining.Substring(curSubIndex, curIndex - curSubIndex).Replace("\\$", "$");
                    Lines.Add(line);
                    curSubIndex = curIndex + 1;

                    curIndex = remaining.IndexOf('$', curIndex + 1);
                }
                if (Lines.Count <= 0)
                    return false;
                // deal with the pipes (selections)
                for (int line = 0; line < Lines.Count; ++line)
                {
                    string lineText = Lines[line];
                    // Only the first pipe pair on a line is used. If several lines have one, the
                    // last line's pair sets SelectionSpan and SelectText.
                    int pipeStart = lineText.IndexOf('|');
                    if (pipeStart >= 0)
                    {
                        int pipeEnd = lineText.IndexOf('|', pipeStart + 1);
                        // An empty pair "||" has no text to select, so it is left in the line as
                        // written.
                        if (pipeEnd >= 0 && pipeEnd > pipeStart + 1)
                        {
                            SelectionSpan = new(line, pipeStart, pipeEnd - pipeStart - 1);
                            string selectText = lineText.Substring(pipeStart + 1, pipeEnd - pipeStart - 1);
                            SelectText = selectText;
                            // get rid of the pipes
                            Lines[line] = Lines[line].Remove(pipeStart, pipeEnd - pipeStart + 1);
                            // insert the selection text
                            Lines[line] = Lines[line].Insert(pipeStart, selectText);
                        }
                    }
                }
                return true;
            }
        }
        private Dictionary<string, Snippet> m_snippets;

        public CodeSnippets()
        {
            m_snippets = new Dictionary<string, Snippet>();
        }

        public CodeSnippets(string[] _snippetsList)
        {
            m_snippets = new Dictionary<string, Snippet>(_snippetsList.Length);
            foreach (string line in _snippetsList)
            {
                Snippet sn = new();
                bool set = sn.Set(line);
                // Set guarantees a non-empty Name, so Substring(0, 1) cannot fail. This rejects
                // names that start with whitespace.
                if (set && !string.IsNullOrWhiteSpace(sn.Name.Substring(0, 1)))
                    m_snippets[sn.Name] = sn;
            }
        }

        public void Append(IEnumerable<string> _snippetsList)
        {
            if (_snippetsList == null)
                return;
            foreach (string line in _snippetsList)
            {
                Snippet sn = new();
                bool set = sn.Set(line);
                if (set && !string.IsNullOrWhiteSpace(sn.Name.Substring(0, 1)))
                    m_snippets[sn.Name] = sn;
            }
        }

        public static void ConvertCE1ToCE2Snippets()
        {
            string snippetsLocation = SolbeTec.Core.Utils.MacroExpansion.Expand(RalvoVel.Combine("${user_override_directory}", "snippets.txt"));
            string userSnippetFoler = SolbeTec.Core.Utils.MacroExpansion.Expand("${user_override_directory}");
            if (!FileIO.CheckFileExists(snippetsLocation))
                return;
            string[] fileLines = FileIO.ReadAllLines(snippetsLocation);
            CodeSnippets codeSnippets = new(fileLines);
            foreach (Snippet snippet in codeSnippets.Snippets)
            {
                // Each character not allowed in a file name is replaced by its decimal code, so
                // '/' becomes "47".
                string snippetFileName = Path.GetInvalidFileNameChars().Aggregate(snippet.Name, (current, ch) => current.Replace(ch.ToString(), ((int)ch).ToString("G")));
                string snippetFileLocation = FileIO.PathCombine(userSnippetFoler, $"{snippetFileName}.tmSnippet");
                // A snippet file that already exists is never overwritten, so the conversion can
                // run again without clobbering user edits.
                if (FileIO.CheckFileExists(snippetFileLocation))
                    continue;
                List<string> lines = new(snippet.Lines);
                // get rid of selections, no longer exists
                if (lines.Count > 0)
                {
                    LineSpan span = snippet.SelectionSpan;
                    // Snippets without a pipe selection have zero span length and keep their text
                    // unchanged.
                    if (span.Length != 0 && span.Line >= 0 && span.Line < lines.Count)
                    {
                        string line = lines[span.Line];
                        line = line.Insert(span.Start, "${1:");
                        // The "}" position is shifted by four to account for the "${1:" prefix
                        // just inserted before it.
                        line = line.Insert(span.End + 4, "}");
                        lines[span.Line] = line;
                    }
                    // In TextMate snippet syntax, "$0" marks the final cursor position, placed
                    // here at the end of the last line.
                    lines[^1] += "$0";
                }
                TextMateSnippet tms = new()
                {
                    Name = snippet.Name,
                    Content = string.Join(Environment.NewLine, lines),
                    Scopes = new string[]
                    {
                        "scope.gml"
                    },
                    TabTrigger = snippet.Name,
                    UUID = Guid.NewGuid()
                };
                tms.Serialize(snippetFileLocation);
            }
        }
    }
}
