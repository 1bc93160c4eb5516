using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.TextEditor2;

namespace SolbeTec.GUI.Gadgets.TextEditor2.Components
{
    /// <summary>
    /// Highlights occurrences of the word under the cursor, and the matching
    /// bracket of any bracket character next to the cursor
    /// </summary>
    public sealed class HighlightMatchingSelectionComponent : TextEditorComponent
    {
        /// <inheritdoc />
        public override int Priority => 50;

        /// <summary>
        /// Whether a deferred refresh has already been queued for this frame
        /// </summary>
        private bool isDeferredRefreshPending;

        /// <summary>
        /// The currently displayed occurrence highlights, or null if none
        /// </summary>
        private HighlightComponent.Group occurrenceHighlights;

        /// <summary>
        /// The currently displayed brace highlights, or null if none
        /// </summary>
        private HighlightComponent.Group braceHighlights;

        /// <summary>
        /// Maps an opening bracket to its closing pair
        /// </summary>
        private readonly Dictionary<char, char> autoInsertLhs;

        /// <summary>
        /// Maps a closing bracket to its opening pair
        /// </summary>
        private readonly Dictionary<char, char> autoInsertRhs;

        /// <summary>
        /// Creates a new component
        /// </summary>
        public HighlightMatchingSelectionComponent(TextEditorPanel panel)
            : base(panel)
        {
            // Only these three pairs count as brackets for matching. Angle brackets and quotes are
            // never matched.
            autoInsertLhs = new Dictionary<char, char>
            {
                ['('] = ')',
                ['{'] = '}',
                ['['] = ']',
            };
            // This is the reverse lookup from a closing bracket to its opener, built from the same
            // table so the two always agree.
            autoInsertRhs = autoInsertLhs.ToDictionary(x => x.Value, x => x.Key);

            Document.OnDocumentChanged.DoEveryTime(Document_OnDocumentChanged);
            Cursor.OnCursorMoved.DoEveryTime(Cursor_OnCursorMoved);
            Selection.OnSelectionChanged.DoEveryTime(Selection_OnSelectionChanged);
            
            TextEditorPanel.Options.OnChange.DoEveryTime(Options_OnChange);
        }

        /// <inheritdoc />
        public override void Destroy()
        {
            // Only the options subscription is removed here. The document, cursor and selection
            // handlers are left to the base class, or they stay subscribed.
            TextEditorPanel.Options.OnChange.Remove(Options_OnChange);
            base.Destroy();
        }

        /// <inheritdoc />
        public override bool OnKeyDown(global::Core.CoreOS.Input.Key key, global::Core.CoreOS.Input.Scancode scanCode, global::Core.CoreOS.Input.KeyModifiers modifiers, bool repeat)
        {
            // Any key other than the hotkey returns false so the key passes on to other
            // components.
            if (KeyboardShortcuts.Hotkey.IsPressed("GoToMatchingBrace"))
            {
                GoToMatchingBrace();
            }
            else
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Moves the cursor to the brace matching the brace highlight under or
        /// nearest the cursor
        /// </summary>
        private void GoToMatchingBrace()
        {
            var spans = braceHighlights?.Spans;
            // A jump needs both ends of a pair. A lone brace with no match leaves the cursor where
            // it is.
            if (spans == null || spans.Count < 2)
            {
                return;
            }

            int line = Cursor.Line;
            int column = Cursor.Column;

            // Find the highlight under/adjacent to the cursor, otherwise default to the first pair
            int i = spans.FindIndex(x => x.StartLine == line && x.StartColumn >= column - 1 && x.StartColumn <= column + 1);
            // Stepping forward one index within the span count finds the partner. With spans
            // [open, close, open2, close2], index 1 wraps to 2, which is the next pair's brace,
            // not the partner at 0, so this lands on the partner only when the cursor sits on an
            // even index.
            i = MathHelper.Wrap(i + 1, 0, spans.Count); // Go to opposite end of pair

            var match = spans[i];
            // EndColumn puts the cursor just after the matching brace.
            Cursor.Set(match.StartLine, match.EndColumn, eCursorMode.Line);
        }

        /// <summary>
        /// Refreshes the highlight after each document change
        /// </summary>
        private void Document_OnDocumentChanged(Document _doc, int _startline, int _startcolumn, int _endline, int _endcolumn, string _text)
        {
            // Edits arrive many times in a frame. Only one refresh is queued until
            // HighlightMatches runs and clears the flag.
            if (isDeferredRefreshPending)
            {
                return;
            }

            WindowManager.OnPreProcess.DoOnce(_ =>
            {
                HighlightMatches();
            });
            isDeferredRefreshPending = true;
        }

        /// <summary>
        /// Refreshes the highlight matches whenever the cursor moves
        /// </summary>
        private void Cursor_OnCursorMoved(TextEditorPanel doc, CursorMovedArgs args)
        {
            if (!TextEditorPanel.Options.HighlightSymbolPairsMatches && !TextEditorPanel.Options.HighlightSelectionMatches)
            {
                return;
            }

            // Unlike document changes, cursor moves are not de-duplicated, so several moves in one
            // frame queue several refreshes.
            WindowManager.OnPreProcess.DoOnce(_ =>
            {
                HighlightMatches();
            });
        }

        /// <summary>
        /// Refreshes the highlight matches whenever the selection changes
        /// </summary>
        private void Selection_OnSelectionChanged()
        {
            if (!TextEditorPanel.Options.HighlightSelectionMatches)
            {
                return;
            }
            
            // Only a cleared selection triggers a refresh here. A new valid selection is expected
            // to arrive through the cursor-moved path.
            if (!Selection.IsValid())
            {
                WindowManager.OnPreProcess.DoOnce(_ =>
                {
                    HighlightMatches();
                });
            }
        }

        /// <summary>
        /// Recomputes all match highlights
        /// </summary>
        private void HighlightMatches()
        {
            // The flag is cleared first so any edit made during this refresh can queue another
            // one.
            isDeferredRefreshPending = false;

            var hc = Panel.GetComponent<HighlightComponent>();
            if (hc == null)
            {
                return;
            }

            HighlightWordMatches(hc);
            HighlightBraceMatches(hc);
        }

        /// <summary>
        /// Highlights every other occurrence of the selection (or the word under the cursor)
        /// </summary>
        private void HighlightWordMatches(HighlightComponent highlightComponent)
        {
            if (!TextEditorPanel.Options.HighlightSelectionMatches)
            {
                return;
            }

            var buff = Document.Lines;

            // Get the text we're searching for
            bool wordBoundary;
            string find;
            SelectionArea area;
            bool hasSelection = Selection.IsValid();
            if (hasSelection)
            {
                // A multi-line selection searches for nothing, and any existing occurrence
                // highlights are cleared below.
                if (Selection.GetLineCount() == 1)
                {
                    area = Selection.GetSelectionArea();
                    find = Selection.GetSelectionText();
                }
                else
                {
                    area = null;
                    find = null;
                }
                // Selected text matches anywhere, even inside longer identifiers. A cursor word
                // must stand alone.
                wordBoundary = false;
            }
            else
            {
                // Use the word boundaries at the cursor
                if (!buff.GetWordAtPosition(Cursor.Line, Cursor.Character, true, out find, out _, out var token))
                {
                    find = null;
                }
                else if (token != null)
                {
                    // Ignore matches on plain source, constants, keywords and punctuation
                    if (token.StartsWith("source")
                        || token.StartsWith("constant")
                        || token.StartsWith("keyword")
                        || token.StartsWith("punctuation"))
                    {
                        find = null;
                    }
                }
                wordBoundary = true;
                area = null;
            }

            // Search the document
            List<HighlightComponent.SelectionSpan> highlightSpans = null;
            if (!string.IsNullOrWhiteSpace(find))
            {
                highlightSpans = new List<HighlightComponent.SelectionSpan>(4);
                for (int i = 0, c = buff.Count; i < c; i++)
                {
                    var line = buff[i];

                    // Ignore lines without a match
                    if (line.Text.IndexOf(find, StringComparison.InvariantCulture) == -1)
                    {
                        continue;
                    }

                    // Each next search starts after the previous match, so matches never overlap.
                    // In "aaaa", a search for "aa" finds columns 0 and 2 only.
                    for (int j = line.Text.IndexOf(find, StringComparison.InvariantCulture), l = j + find.Length; j != -1; j = line.Text.IndexOf(find, j + find.Length, StringComparison.InvariantCulture), l = j + find.Length)
                    {
                        // Ignore matches with surrounding identifier characters
                        if (wordBoundary)
                        {
                            // The characters on both sides are checked, so "foo" does not match
                            // inside "foo_bar" or "xfoo".
                            if ((l < line.Text.Length && IsIdentChar(line.Text[l])) || (j > 0 && IsIdentChar(line.Text[j - 1])))
                            {
                                continue;
                            }
                        }    

                        // Ignore matches that overlap the selection
                        if (area != null && area.Start.Line == i && (area.Start.Column <= j && area.End.Column > j || area.Start.Column < l && area.End.Column > l))
                        {
                            continue;
                        }

                        // Ignore duplicate highlights
                        if (highlightSpans.FindIndex(x => x.StartLine == i && (x.StartColumn <= j && x.EndColumn > j || x.StartColumn < l && x.EndColumn > l)) != -1)
                        {
                            continue;
                        }

                        highlightSpans.Add(new HighlightComponent.SelectionSpan(i, j, l));
                    }
                }
            }

            // Ignore found highlight if there is no selection
            if (!hasSelection && highlightSpans != null && highlightSpans.Count <= 1)
            {
                highlightSpans = null;
            }

            // Refresh the occurrence highlights only if they've changed
            occurrenceHighlights?.Discard();
            if (highlightSpans == null || highlightSpans.Count == 0 || highlightComponent.HasGroupType(HighlightComponent.Group.OccurrencesTypeName))
            {
                occurrenceHighlights = null;
                return;
            }
            
            occurrenceHighlights = highlightComponent.NewGroup(HighlightComponent.Group.OccurrencesTypeName);
            occurrenceHighlights.Spans.AddRange(highlightSpans);
        }

        /// <summary>
        /// Highlights the brace under or next to the cursor, along with its matching brace
        /// </summary>
        private void HighlightBraceMatches(HighlightComponent highlightComponent)
        {
            if (!TextEditorPanel.Options.HighlightSymbolPairsMatches)
            {
                return;
            }

            // Discard then re-create, so the brace group is rebuilt on every refresh even when no
            // brace is near the cursor, leaving an empty group.
            braceHighlights?.Discard();

            var buff = Document.Lines;
            int lineIdx = Cursor.Line;
            // The loop looks at two characters: the one before the cursor (ch) and the one at it
            // (ch+1). Both can be braces, as with the cursor between ")(".
            var ch = Cursor.Character - 1;

            braceHighlights = highlightComponent.NewGroup("Braces");
            for (int i = 0; i < 2; i++, ch++)
            {
                var line = buff[lineIdx];

                // Positions outside the line read as '\0', which is in neither table and is
                // skipped.
                var chr = ch >= 0 && ch < line.Length
                    ? line.Text[ch]
                    : '\0';

                // Get the pair of this char, and whether it is an opening or a closing bracket
                char insertedCh;
                int delta;
                if (autoInsertLhs.TryGetValue(chr, out insertedCh))
                {
                    delta = 1;
                }
                else if (!autoInsertRhs.TryGetValue(chr, out insertedCh))
                {
                    continue;
                }
                else
                {
                    delta = -1;
                }

                // Highlight this brace
                braceHighlights.Spans.Add(new HighlightComponent.SelectionSpan(
                    lineIdx,
                    line.Visual.CharacterIndexToColumn(ch),
                    line.Visual.CharacterIndexToColumn(ch + 1)
                ));

                // Get the character position and line of the matching bracket
                int matchLine = lineIdx;
                int matchCh = ch;
                // The search starts on the brace itself, so its own character brings the depth
                // count to nonzero.
                GetLineCharacterOfNextBrace(chr, insertedCh, delta, ref matchLine, ref matchCh);
                if (matchLine != -1 && matchCh != -1)
                {
                    braceHighlights.Spans.Add(new HighlightComponent.SelectionSpan(
                        matchLine,
                        Document.Lines[matchLine].Visual.CharacterIndexToColumn(matchCh),
                        Document.Lines[matchLine].Visual.CharacterIndexToColumn(matchCh + 1)
                    ));
                }
            }
        }

        /// <summary>
        /// Finds the closing brace to <paramref name="closeCh"/> starting from <paramref name="lineIdx"/>, going
        /// in direction <paramref name="delta"/>.
        /// The character position and line corresponding to the closing brace is stored in <paramref name="lineIdx"/> and <paramref name="chIdx"/>
        /// </summary>
        private void GetLineCharacterOfNextBrace(char closeCh, char openCh, int delta, ref int lineIdx, ref int chIdx)
        {
            // The argument order is swapped on purpose. GetLineCharacterOfNextBrace receives the
            // brace under the cursor as closeCh and its pair as openCh.
            var chars = new[] { openCh, closeCh };
            int count = 0;
            var buffer = Document.Lines;

            // The count goes up on the start brace and down on its pair. The match is where the
            // count returns to zero.
            for (int i = lineIdx; delta > 0 ? (i < buffer.Count) : (i >= 0); i += delta)
            {
                var line = buffer[i];

                // Empty line
                if (line.Text.Length == 0)
                {
                    // An empty line resets the start index for the line after it. Going backwards,
                    // that is the last index of the previous line, and an empty previous line
                    // gives -1.
                    chIdx = delta > 0 ? 0 : (buffer[Math.Max(0, i - 1)].Length - 1);
                    continue;
                }

                // Walk down/up the line over the opening/closing characters
                for (int idx = chIdx; idx != -1; idx = delta > 0 ? line.Text.IndexOfAny(chars, idx + 1) : (idx == 0 ? -1 : line.Text.LastIndexOfAny(chars, idx - 1, idx - 1)))
                {
                    var ch = line.Text[idx];

                    if (ch == openCh)
                    {
                        count--;
                    }
                    else if (ch == closeCh)
                    {
                        count++;
                    }

                    if (count == 0)
                    {
                        lineIdx = i;
                        chIdx = idx;
                        return;
                    }
                }

                // Set start index of next line
                chIdx = delta > 0 ? 0 : (buffer[Math.Max(0, i - 1)].Length - 1);
            }

            // No match found
            lineIdx = -1;
            chIdx = -1;
        }

        /// <summary>
        /// Tests if a character is part of an identifier
        /// </summary>
        private static bool IsIdentChar(char ch)
        {
            // Only ASCII letters, digits and underscore count, so accented or other Unicode
            // letters act as word boundaries.
            return char.IsAsciiLetterOrDigit(ch) || ch == '_';
        }

        /// <summary>
        /// Updates the highlight when the relevant options change
        /// </summary>
        private void Options_OnChange(List<string> changed)
        {
            // Only these two option keys cause a rebuild. Both groups are dropped first so a
            // turned-off feature leaves nothing behind.
            if (changed.Any(x => x == "cloud.Code Editor 2.HighlightSelectionMatches" || x == "cloud.Code Editor 2.HighlightSymbolPairsMatches"))
            {
                occurrenceHighlights?.Discard();
                occurrenceHighlights = null;
                braceHighlights?.Discard();
                braceHighlights = null;
                HighlightMatches();
            }
        }
    }
}
