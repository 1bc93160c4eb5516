/*
 * Provides code completion for the text editor: it finds the word being typed at the cursor, asks
 * the document's language-server client for completions at that word's start, and keeps the reply
 * in a CodeCompData that refilters and ranks items as the typed text changes. CodeCompletionMan
 * holds at most one CodeCompData, tied to the panel it was requested for, and
 * GetCurrentCodeCompletions gives it only to that panel. RequestCodeCompletion creates the data,
 * UpdateActive narrows it or dismisses it as the cursor moves, and InsertCodeCompletion runs the
 * selected item's command and then dismisses. The delay before the list is presented comes from a
 * preference that is reread on load and on every change that names it.
 */
using TextUtil = FendaRen.Text.TextUtil;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Gadgets.TextEditor2;
using SolbeTec.TextEditor2.Text;
using InsertTextFormat = OmniSharp.Extensions.LanguageServer.Protocol.Models.InsertTextFormat;

namespace SolbeTec.TextEditor2
{
    /// <summary>
    /// Every property is init-only, so an instance's values are fixed by its object initializer.
    /// </summary>
    public sealed class CodeCompItem
    {
        public string Type { get; init; }
        public string Label { get; init; }
        public string Detail { get; init; }
        public string Documentation { get; init; }
        public bool Deprecated { get; init; }
        public string FilterText { get; init; }
        public string InsertText { get; init; }
        public TextPos InsertStart { get; init; }
        public TextPos InsertEnd { get; init; }
    }

    /// <summary>
    /// Wraps one server CompletionList for a panel and cursor position: items keeps the full copied
    /// list, and Items is the filtered, SortText-ordered view that is rebuilt whenever Candidate
    /// changes, with a selection index into that view.
    /// </summary>
    public class CodeCompData
    {
        public TextEditorPanel SourceView { get; }
        public Cursor.Position Position { get; }

        public List<CompletionItem> Items { get; private set; }

        public string Candidate
        {
            get => candidate;
            set
            {
                if (candidate == value)
                {
                    return;
                }

                candidate = value;

                var prevSelected = SelectedItem;
                // Only items that CalculateCandidateRank scores above 0 against FilterText, or
                // Label when FilterText is null, are kept; the rank decides inclusion only,
                // because ordering uses SortText.
                Items = items.Where(x => CalculateCandidateRank(x.FilterText ?? x.Label, Candidate) > 0).OrderBy(x => x.SortText).ToList();
                // Keeps the previously selected item highlighted if it survived the filter;
                // otherwise IndexOf gives -1, which Max turns into 0, the top item.
                selectedIndex = Math.Max(0, Items.IndexOf(prevSelected));
            }
        }

        public int SelectedIndex {
            // The upper bound is Count rather than Count - 1, so an index equal to Count, or any
            // index on an empty list, reads as no selection and SelectedItem returns null.
            get => Math.Clamp(selectedIndex, 0, Items?.Count ?? 0);
            set
            {
                selectedIndex = value;
            }
        }

        public CompletionItem SelectedItem {
            get
            {
                if (Items == null || SelectedIndex >= Items.Count)
                {
                    return null;
                }
                return Items[SelectedIndex];
            }
        }

        public const int MaxRankScale = 10;
        
        /// <summary>
        /// Rank for an exact match; prefix matches rank just below it, and segment matches score
        /// far lower.
        /// </summary>
        public const int MaxRank = 214748363;
        
        private readonly List<CompletionItem> items;
        
        private string candidate;
        
        private readonly CompletionList list;
        
        private int selectedIndex;

        public CodeCompData(string _word, CompletionList list, TextEditorPanel _view, Cursor.Position _pos)
        {
            this.list = list ?? throw new ArgumentNullException(nameof(list));
            items = list.Items.ToList();
            
            // Setting Candidate runs the filter over the copied items before the constructor
            // chooses the initial selection.
            Candidate = _word;
            SourceView = _view;
            Position = _pos;
            
            // The server's preselected item overrides the index the Candidate setter chose; if
            // there is none, FindIndex returns -1 and the first item is selected.
            selectedIndex = Math.Max(0, Items.FindIndex(x => x.Preselect));
        }

        /// <summary>
        /// Scores how well the typed candidate matches an identifier: 0 excludes the item, 1 is
        /// given to every item when nothing is typed, values near MaxRank mean an exact or
        /// case-sensitive prefix match, and small values come from matching against segment starts.
        /// </summary>
        private static int CalculateCandidateRank(string ident, string candidate, List<string> identifierHistory = null)
        {
            int score;

            // Constructor items labelled "new X" are matched on X alone.
            if (ident.StartsWith("new ")) {
                ident = ident.Substring(4);
            }
            if (candidate.Length == 0 || candidate == "new ") {
                return 1;
            }
            if (candidate.Length > ident.Length) {
                return 0;
            }
            if (ident == candidate) {
                return MaxRank;
            }
            if (ident.IndexOf(candidate, StringComparison.Ordinal) == 0) {
                // With a history list, identifiers earlier in it rank higher among prefix matches,
                // and an identifier missing from it ranks below every identifier that is in it.
                if (identifierHistory != null) {
                    int at = identifierHistory.IndexOf(ident);
                    if (at != -1) {
                        return MaxRank - at - 1;
                    } else {
                        return MaxRank - identifierHistory.Count - 1;
                    }
                } else {
                    return MaxRank - 1;
                }
            }
            // A lone underscore matches only as a prefix and is not tried against segment starts.
            if (candidate == "_") {
                return 0;
            }

            // First check if the start of the identifier matches the candidate. If not, see if the beginning of any
            // segment of the identifier matches the candidate.
            score = 0;
            // Tries the candidate case-sensitively at each segment start. Example: "Image" in
            // SprImageCacheCtrl fails at 0, jumps to the 'I' at 3, matches through 7 and stops
            // before 'C', a partial match worth 5 * 3 = 15; "value" in get_value starts after the
            // underscore and reaches the end, worth 5 * 6 = 30.
            int index = 0;
            do {
                int i = 0;
                for (; i < candidate.Length && index < ident.Length; i++, index++) {
                    if (candidate[i] != ident[index]) {
                        break;
                    }
                }
                if (i >= candidate.Length) {
                    if (index == ident.Length || (index < ident.Length && ident[index] == '_')) {
                        // Exact match.
                        return i * 6;
                    } else {
                        // Partial match.
                        return i * 3;
                    }
                } else {
                    // End seek at next so we don't get a match part way through a snake_case.
                    int nextUnderscore = ident.IndexOf('_', index);
                    if (nextUnderscore != -1) {
                        index = nextUnderscore + 1;
                        continue;
                    }

                    // Also include lower to upper case transitions, so ICC can be found in SprImageCacheCtrl, for example.
                    for (index++; index < ident.Length; index++) {
                        if (char.IsUpper(ident[index])) {
                            break;
                        }
                    }
                }
            } while (index < ident.Length);

            // Falls back to a case-insensitive shared prefix worth 2 per character, then matches
            // each remaining candidate character against the first letter of the following
            // segments.
            for (index = 0; index < candidate.Length; ++index) {
                if (index >= ident.Length || char.ToLowerInvariant(ident[index]) != char.ToLowerInvariant(candidate[index])) {
                    break;
                }
                score += 2;
            }
            // When no prefix character matched, the loop below compares candidate[0] with
            // ident[0], which are already known to differ, so the result is 0.
            bool firstMatchInWord = index > 0;
            bool matchesAllPatternChars = true;
            // Each later segment start must match the next candidate character and earns 1 point;
            // segments cannot be skipped, so "SC" fails on SprImageCacheCtrl because the 'I'
            // segment comes before 'C'.
            for (int source = index; index < candidate.Length && source != -1 && source < ident.Length; ) {
                if (!firstMatchInWord) {
                    char patternChar = char.ToLowerInvariant(candidate[index]);
                    char identChar = char.ToLowerInvariant(ident[source]);
                    if (patternChar != identChar) {
                        matchesAllPatternChars = false;
                        break;
                    }
                    ++index;
                    score += 1;
                }

                // End seek at next so we don't get a match part way through a snake_case.
                int skipIndex = (firstMatchInWord
                    && (ident[source] == '_' || char.IsUpper(ident[source])))
                    ? 0
                    : 1;
                int nextUnderscore = ident.IndexOf('_', source + skipIndex);
                if (nextUnderscore != -1) {
                    source = nextUnderscore + 1;
                } else {
                    source += skipIndex;
                    // Also include lower to upper case transitions, so ICC can be found in SprImageCacheCtrl, for example.
                    for (; source < ident.Length; source++) {
                        if (char.IsUpper(ident[source])) {
                            break;
                        }
                    }
                }
                firstMatchInWord = false;
            }

            if (!matchesAllPatternChars || index < candidate.Length) {
                return 0;
            }

            return score + (int)((float)candidate.Length / (float)ident.Length * score);
        }
    }

    internal class CodeCompletionMan
    {
        /// <summary>
        /// Active only while a data object exists and its filtered list has been built.
        /// </summary>
        public bool IsActive => m_data != null && m_data.Items != null;

        private int m_presentationDelayMS = 500;
        
        private const int MIN_CANDIDATE_LENGTH = 1;

        private CodeCompData m_data;

        private long m_lastInsertTime;
        
        private bool m_bDoCompletionCheck;
        
        /// <summary>
        /// Set by a user-cancelled Dismiss and cleared by a user-requested RequestCodeCompletion.
        /// </summary>
        private bool m_bSuppressPresentation;

        public CodeCompletionMan()
        {
            m_data = null;

            // Both handlers write the same field, so the delay follows the preference after
            // loading and after any later change that lists its key.
            PreferencesManager.OnLoaded.DoEveryTime(() =>
            {
                m_presentationDelayMS = PreferencesManager.Get<int>("cloud.Text Editors.CodeCompletionDelay");
            });
            
            PreferencesManager.OnChange.DoEveryTime((List<string> _changes) =>
            {
                if (_changes.Contains("cloud.Text Editors.CodeCompletionDelay"))
                {
                    m_presentationDelayMS = PreferencesManager.Get<int>("cloud.Text Editors.CodeCompletionDelay");
                }
            });
        }
        
        public CodeCompData GetCurrentCodeCompletions(TextEditorPanel _targetView)
        {
            // Another panel gets null even while this panel has an active list.
            if (IsActive == false || m_data.SourceView != _targetView)
            {
                return null;
            } else
            {
                return m_data;
            }
        }

        /// <summary>
        ///         Dismiss the code completion dialog box in the code editor (if there is one).
        /// </summary>
        /// <param name="_bUserCancelled">Whether the code completion list was dismissed by the user.</param>
        public void Dismiss(bool _bUserCancelled = false)
        {
            if (m_data != null)
            {
                if (_bUserCancelled)
                {
                    // Stop the code completion list repopping up when the user has dismissed it.
                    // The presentation code resets this flag when it detects a changed candidate.
                    m_bSuppressPresentation = true;
                }
                
                m_data = null;
            }
        }

        
        /// <summary>
        /// Get the candidate word and the range in the current line to placed it in.
        /// </summary>
        /// <param name="_view">TextEditorPanel containing the Document and Cursor in use.</param>
        /// <param name="_startPos">Index of the first character in the candidate.</param>
        /// <param name="_endPos">Index of the end of the candidate.</param>
        /// <param name="context">The text before the cursor, "new " after that keyword, or the expression before a member access dot.</param>
        /// <returns>String as the word containing the cursor in the line.</returns>
        private string GetCandidateWord(TextEditorPanel _view, ref int _startPos, ref int _endPos, ref string context)
        {
            string line = _view.Document.Lines[_view.Cursor.Line].Text;
            context = null;

            VisualLine ld = _view.Document.Lines[_view.Cursor.Line].Visual;

            // Returns null inside spans whose highlighting rule names a comment or a string; a
            // null makes RequestCodeCompletion skip its request and makes UpdateActive dismiss.
            if (GetSpanForPos(ld, _view.Cursor.Column, out var cspan) && cspan.Rule != null)
            {
                if (cspan.Rule.StartsWith("comment") || cspan.Rule.StartsWith("string"))
                {
                    return null;
                }
            }
            
            var identifier = TextUtil.GetWordAtPosition(line, _view.Cursor.Column, true, ref _startPos, ref _endPos);

            // also accept "new" as pseudo-identifier for constructors
            if (identifier == null)
            {
                // With no word at the cursor, looks one column back; if that word is "new", the
                // candidate becomes "new " with that word's range.
                if (_view.Cursor.Column > 1)
                {
                    int np, nq;
                    // Working on copies leaves the ref outputs unchanged unless the previous word
                    // really is "new".
                    np = _startPos;
                    nq = _endPos;
                    string prevId = TextUtil.GetWordAtPosition(line, _view.Cursor.Column - 1, true, ref np, ref nq);
                    if (prevId == "new")
                    {
                        identifier = prevId + " ";
                        _startPos = np;
                        _endPos = nq;
                    }
                }
            }

            context = line.Substring(0, MathHelper.Clamp(_view.Cursor.Column, 0, line.Length));

            int startPos = string.IsNullOrEmpty(identifier) ? _view.Cursor.Column : _startPos;
            
            // Context keeps the text before the cursor only when the word range starts at the
            // cursor; otherwise it is cleared so that the "new " and dot checks below can set it.
            if (_startPos != _view.Cursor.Column)
            {
                context = string.Empty;
            }
            // we handle "new" specially: add a space after it
            if (context == string.Empty && startPos > 4 && line[startPos - 1] == ' ' && line[startPos - 2] == 'w' && line[startPos - 3] == 'e' && line[startPos - 4] == 'n')
            {
                context = "new ";
            }
            // After a dot, walks backwards to take the receiver expression as context. Example: "x
            // = obj.Items[0]." with startPos 17 skips "[0]" as a bracket group, passes "Items",
            // the dot and "obj", stops at the space at 3, and yields "obj.Items[0]." including the
            // final dot.
            if (startPos > 0 && startPos <= line.Length && line[startPos - 1] == '.')
            {
                // paren holds the opener still awaited; while it is set, every character is
                // accepted until that opener is reached.
                char paren = '\0';
                int lookEnd = startPos;
                startPos -= 2;
                while (startPos > 0 && (char.IsLetterOrDigit(line[startPos]) || line[startPos] == '_' || line[startPos] == '.' || line[startPos] == ']' || line[startPos] == ')' || paren != '\0')) {
                    if (paren != '\0') {
                        if (paren == line[startPos]) {
                            paren = '\0';
                        }
                    }
                    else if (line[startPos] == ']' ) {
                        paren = '[';
                    }
                    else if (line[startPos] == ')') {
                        paren = '(';
                    }
                    startPos -= 1;
                }
                // Stopping before index 0 means the loop halted on a character outside the
                // expression, so it steps forward past it; reaching 0 keeps the first character
                // without checking it.
                if (startPos != 0) {
                    startPos += 1;
                }
                context = line.Substring(startPos, lookEnd - startPos).Trim();
            }
            // Null therefore comes back only from the comment or string check above.
            if (string.IsNullOrEmpty(identifier)) {
                identifier = string.Empty;
            }
            return identifier;
        }

        private bool GetSpanForPos(VisualLine ld, int _pos, out ColourSpan _cspan)
        {
            _cspan = null;
            return false;
        }
        
        public void RequestCodeCompletion(TextEditorPanel _targetView, bool _bUserRequested = false)
        {
            Document doc = _targetView.Document;
            int startPos = 0, endPos = 0;
            string context = null;
            string sCandidate = GetCandidateWord(_targetView, ref startPos, ref endPos, ref context);
            // startPos here is the word start set by GetCandidateWord; when it equals the cursor
            // column, no request is made.
            if (startPos == _targetView.Cursor.Column) {
                return;
            }

            if (_bUserRequested)
            {
                m_bSuppressPresentation = false;
            }

            const int minPrefixLength = 0;

            // Can be empty candidate if the context ends with a dot i.e. we're in member mode.
            if (!string.IsNullOrEmpty(context) && context.EndsWith(".") && context.Length > 1 || sCandidate == "(" || (sCandidate != null && sCandidate.Length >= minPrefixLength))
            {
                if (sCandidate == null)
                {
                    sCandidate = string.Empty;
                }
                if (string.IsNullOrEmpty(sCandidate))
                {
                    // With nothing typed, completions are requested at the cursor, and this column
                    // is stored in Pos for UpdateActive to compare against.
                    startPos = _targetView.Cursor.Column;
                }


                Cursor.Position Pos = new Cursor.Position()
                {
                    Line = _targetView.Cursor.Line,
                    Column = startPos
                };
                
                var task = doc.Client.AsyncRequestCodeCompletion(doc.SourceFile, Pos.Line, Pos.Column);
                // Blocks the calling thread until the server answers; if the task faults, Wait
                // throws and m_data keeps its previous value.
                task.Wait();
                m_data = new CodeCompData(sCandidate, task.Result, _targetView, Pos);
            }
        }

        public void Tick(TextEditorPanel _view)
        {
            if (_view == null || _view.Document == null || !_view.Document.AllowCodeCompletion)
            {
                return;
            }

            // DateTime ticks are 100 ns, so Ticks / 10000 is milliseconds, the unit of
            // m_lastInsertTime and the delay; bShow needs no active list, focus, the check flag
            // and the delay elapsed since the last insert.
            var bShow = IsActive == false && _view.Focused && m_bDoCompletionCheck && DateTime.Now.Ticks / 10000 >= m_lastInsertTime + m_presentationDelayMS;
        }
        
        /// <summary>
        /// Reads m_data before anything else, so it must only run while a session exists.
        /// </summary>
        private void UpdateActive()
        {
            TextEditorPanel c = m_data.SourceView;
            Cursor.Position pos = m_data.Position;
            var view = c.Cursor;

            if (view.Line != pos.Line)
            {
                Dismiss();
                return;
            }

            TextEditorPanel sourceView = m_data.SourceView;
            Document doc = sourceView.Document;
            int endPos = 0;
            int candidate = 0;
            string context = null;
            string sCandidate = GetCandidateWord(sourceView, ref candidate, ref endPos, ref context);
            int minPrefixLength = 0;

            // Matching whitespace (context can be empty if the context ends with a dot i.e. we're in member mode).
            if (sCandidate == null || sCandidate.Length < minPrefixLength && string.IsNullOrWhiteSpace(context))
            {
                Dismiss();
                return;
            }

            // A word starting somewhere other than the recorded column, with blank context, means
            // the cursor has left the word the list was requested for.
            if (candidate != m_data.Position.Column && string.IsNullOrWhiteSpace(context))
            {
                Dismiss();
                return;
            }

            // Otherwise narrows the list to the new typed text through the Candidate setter, which
            // keeps the selection where it can.
            m_data.Candidate = sCandidate;
        }

        /// <summary>
        ///         Insert the currently selected code completion item into the document.
        /// </summary>
        public async Task InsertCodeCompletion()
        {
            if (IsActive == false)
            {
                return;
            }

            var accept = m_data.SelectedItem;
            if (accept == null)
            {
                return;
            }
            var _sourceView = m_data.SourceView;
            var document = _sourceView.Document;
            
            // The selection is cancelled before the client check, so it is cleared even when
            // nothing is executed.
            _sourceView.Selection.Cancel();

            if (document.Client == null)
            {
                return;
            }

            // In the language server protocol, snippet-format text may contain tab stops and
            // placeholders such as $1.
            bool formatIsSnippet = accept.InsertTextFormat == InsertTextFormat.Snippet;

            // An InsertReplaceEdit carries two ranges, one for inserting and one for replacing the
            // surrounding word; a plain TextEdit carries a single range.
            if (accept.TextEdit?.InsertReplaceEdit is { } insertReplaceEdit) 
            {
                var insertRange = insertReplaceEdit.Insert;
                var replaceRange = insertReplaceEdit.Replace;
            }
            else if (accept.TextEdit?.TextEdit is { } textEdit)
            { 
                var range = textEdit.Range;
            }
            else
            {
                // The label stands in when an item has no insert text.
                string text = accept.InsertText ?? accept.Label;
            }
            
            // Dismiss runs only after the command completes; if the command throws, the list stays
            // active.
            await document.Client.ExecuteCommand(accept.Command);

            Dismiss();
        }
    }
}
