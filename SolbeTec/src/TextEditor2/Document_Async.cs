/*
 * Runs the asynchronous language work for a document. Each buffer change is forwarded to the
 * language server and shifts stored semantic token columns. Each completed edit starts a pass that
 * retokenizes the affected lines with TextMate in chunks, waits briefly, fetches semantic tokens,
 * overlays them on the TextMate tokens, and then refreshes folding, code actions and symbols. A
 * counter checked after each await, together with cancellation of the previous token source, stops
 * superseded passes. OnDocumentInvalidated reports stage 0, 1 and 2 as each phase lands.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using OmniSharp.Extensions.LanguageServer.Protocol;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets.TextEditor2;
using SolbeTec.TextEditor2.Text;
using SolbeTec.TextEditor2.TextMate;

namespace SolbeTec.TextEditor2
{
    public sealed partial class Document
    {
        /// <summary>
        /// Any change to the editor options rebuilds highlighting and server data for the whole
        /// document.
        /// </summary>
        private void Options_OnChange(List<string> settings)
        {
            Refresh();
        }

        private async Task RefreshFoldingRegions(CancellationToken cancelToken)
        {
            if (!AllowCodeFolding)
                return;
            try
            {
                var newFoldings = await Client.AsyncRequestFoldingRange(SourceFile, cancelToken);
                if (newFoldings == null) return;
                List<OmniSharp.Extensions.LanguageServer.Protocol.Models.FoldingRange> newFolds = newFoldings.ToList();
                // The list is built here and handed to Folding on the next WindowManager
                // pre-process pass, not on whatever thread the await resumed on.
                WindowManager.OnPreProcess.DoOnce((_) => Folding.Refresh(newFolds));
            }
            catch (Exception e)
            {
                Log.WriteLine(eLog.Developer, "EXCEPTION RefreshFoldingRegions - " + e.Message);
            }
        }

        private async Task RefreshCodeActions(CancellationToken cancelToken)
        {
            if (Client == null)
            {
                CodeActions = null;
                return;
            }
            try
            {
                // Requests actions for all lines, from 0 up to the line count.
                var newCodeActions = await Client.AsyncRequestCodeActions(SourceFile, 0, Lines.Count, cancelToken);
                // A null reply keeps the previous list; only a thrown exception clears it.
                if (newCodeActions == null) return;
                CodeActions = newCodeActions.ToList();
            }
            catch
            {
                CodeActions = null;
            }
        }

        private async Task RefreshDocumentSymbols(CancellationToken cancelToken)
        {
            if (Client == null)
            {
                Symbols = null;
                return;
            }

            try
            {
                // ConfigureAwait(false) lets the continuation, and so the Symbols setter with its
                // OnSymbolsInvalidated event, run on a thread-pool thread.
                var newSymbols = await Client.AsyncRequestDocumentSymbols(SourceFile, cancelToken).ConfigureAwait(false);
                if (newSymbols == null) return;
                Symbols = newSymbols.ToList();
            }
            catch
            {
                Symbols = null;
            }
        }

        public async Task FormatCode()
        {
            // No request is sent unless the server advertises formatting support.
            if (Client == null || !Client.HasCapability("DocumentFormatting"))
                return;

            try
            {
                TextEditContainer codeEdits = await Client.AsyncRequestDocumentFormatting(SourceFile);
                if (codeEdits == null)
                    return;

                // Each edit is applied as a delete and then an insert at the same start. Edits are
                // applied from the end of the document backwards, so earlier ranges stay valid.
                foreach (TextEdit textEdit in codeEdits.OrderBy(e => e.Range.Start.Line).ThenBy(e => e.Range.Start.Character).Reverse())
                {
                    Lines.Delete(textEdit.Range.Start.Line, textEdit.Range.Start.Character, textEdit.Range.End.Line, textEdit.Range.End.Character);
                    Lines.Insert2(textEdit.Range.Start.Line, textEdit.Range.Start.Character, textEdit.NewText);
                }
            }
            catch (Exception e)
            {
                StudioConsole.WriteLine("Format Document Error - " + e.Message);
            }
        }

        /// <summary>
        /// Returns null when no language server serves this document; RequestDefinitionLink behaves
        /// the same way.
        /// </summary>
        public async Task<Hover> RequestHover(int line, int column, CancellationToken cancellationToken)
        {
            if (Client == null)
                return null;
            return await Client.AsyncRequestHover(SourceFile, line, column, cancellationToken);
        }

        public async Task<DocumentDefinitionLink> RequestDefinitionLink(int line, int column)
        {
            if (Client == null)
                return null;
            return await Client.AsyncRequestDefinition(SourceFile, line, column);
        }

        /// <summary>
        /// Overlays semantic tokens on TextMate tokens line by line: smTokens[x] is matched against
        /// the x-th TextMate line counted from tmTokensOffset, and the result holds only those
        /// lines. With no semantic tokens, or no lines past the offset, tmTokens is returned
        /// unchanged and whole. A semantic token that crosses a TextMate token's edge fits none of
        /// the four cases and leaves that token as it is.
        /// </summary>
        private static IReadOnlyList<TmTokenLine> CombineTextMateAndSemanticTokens(IReadOnlyList<TmTokenLine> tmTokens, IReadOnlyList<TmTokenLine> smTokens, int tmTokensOffset)
        {
            if (tmTokens == null)
                throw new ArgumentNullException(nameof(tmTokens));
            if (smTokens == null || smTokens.Count == 0 || tmTokens.Count - tmTokensOffset <= 0)
                return tmTokens;

            List<TmTokenLine> tmTokensLine = new(tmTokens.Count);

            // First, we want to get the text mate tokens so we can combine them, but we only do it on the ones we tokenized again
            for (int i = tmTokensOffset; i < tmTokens.Count; i++)
                tmTokensLine.Add(new TmTokenLine(tmTokens[i]));

            // Now we go through the semantic tokens and add them into the tmTokensLine

            for (int x = 0; x < smTokens.Count && x < tmTokensLine.Count; x++)
            {
                var smTokenLine = smTokens[x];

                // Lines the server sent nothing for keep their TextMate tokens.
                if (smTokenLine == null)
                    continue;

                TmTokenLine tokensToAdd = tmTokensLine[x];

                for (int i = 0; i < smTokenLine.Count; i++)
                {
                    TmToken smToken = smTokenLine[i];

                    for (int j = 0; j < tokensToAdd.Count; j++)
                    {
                        TmToken tmToken = tokensToAdd[j];

                        // There are a few ways in which a semantic token can represent/change a TM Token, we gotta cover all of those!
                        // Also, we only allow certain tokens to not be permitted to change, which mostly are string, comment, keyword type ones...

                        if (tmToken.StartsWith("comment"))
                            continue;

                        // This is the simple 1:1 alteration
                        if (smToken.StartIndex == tmToken.StartIndex && smToken.EndIndex == tmToken.EndIndex)
                        {
                            // On an exact match, the semantic token takes the TextMate token's
                            // slot.
                            tokensToAdd.RemoveAt(j);
                            TmToken newToken = smToken with { };
                            tokensToAdd.Insert(j, newToken);
                        }
                        // If it starts at the same place but ends before the TM TOKEN.
                        else if (smToken.StartIndex == tmToken.StartIndex && smToken.EndIndex < tmToken.EndIndex)
                        {
                            // We Only adjust the start
                            tmToken.StartIndex = smToken.EndIndex + 1;
                            // Shared start, e.g. TextMate 0..9 and semantic 0..3: the TextMate
                            // token becomes 4..9 and the semantic token goes in front of it; j++
                            // plus the loop's own step moves past both.
                            TmToken newToken = smToken with { };
                            tokensToAdd.Insert(j, newToken);
                            j++;
                        }
                        // Or if it starts after the TM Token but ends the same
                        else if (smToken.StartIndex > tmToken.StartIndex && smToken.EndIndex == tmToken.EndIndex)
                        {
                            // We Only adjust the end
                            tmToken.EndIndex = smToken.StartIndex - 1;
                            // Shared end, e.g. TextMate 0..9 and semantic 6..9: the TextMate token
                            // becomes 0..5 and the semantic token follows it.
                            TmToken newToken = smToken with { };
                            tokensToAdd.Insert(j + 1, newToken);
                            j++;
                        }
                        // Or it is inbetween the TM Token
                        else if (smToken.StartIndex > tmToken.StartIndex && smToken.EndIndex < tmToken.EndIndex)
                        {
                            // Full update, to make the syntax lighter, we instead just make a duplicate and modify the current TM Token, then end it before the SM TOKEN
                            TmToken newTokenForEnd = tmToken with
                            { StartIndex = smToken.EndIndex + 1 };
                            // Inside, e.g. TextMate 0..9 and semantic 3..5: the TextMate token
                            // shrinks to 0..2, and inserting the tail and then the semantic token
                            // at j + 1 yields 0..2, 3..5, 6..9; j += 2 plus the loop step skips
                            // both new tokens.
                            tmToken.EndIndex = smToken.StartIndex - 1;

                            // Add before
                            tokensToAdd.Insert(j + 1, newTokenForEnd);
                            tokensToAdd.Insert(j + 1, smToken with { });

                            // Update index
                            j += 2;
                        }
                    }
                }
            }

            return tmTokensLine;
        }

        // NOTE: This is made to be as fast as possible.
        private void Document_OnChange(Document doc, int startLine, int startColumn, int endLine, int endColumn, string text)
        {
            // Forwards the edit according to the server's sync kind: Full resends the whole
            // buffer, Incremental sends only the edited range and new text, and any other kind
            // sends nothing.
            if (Client != null)
            {
                const LspDocumentSyncKind SYNC_KIND_START = LspDocumentSyncKind.Full;
                switch ((LspDocumentSyncKind)Client.ServerSyncKind)
                {
                    case SYNC_KIND_START:
                        Client.ChangeDocument(SourceFile, -1, -1, -1, -1, Lines.ToString());
                        break;
                    case LspDocumentSyncKind.Incremental:
                        Client.ChangeDocument(SourceFile, startLine, startColumn, endLine, endColumn, text);
                        break;
                }
            }
            // Folding and bookmarks receive the same range and text as the server.
            Folding.Document_OnEditComplete(this, startLine, endLine, text);
            IDE.BookmarkManager.UpdateDocument2(Link.Resource, startLine, endLine, text);

            // -- if Text comes through as "" then we delete ?
            int inserionCount = text == "" ? startColumn - endColumn : text.Length;
            // Stored semantic tokens on the edited lines are moved with the edit, so they stay
            // near their text until the next semantic pass replaces them. For example, inserting
            // "ab" at column 4 (start and end both 4) moves a token at 6..8 to 8..10, and a token
            // at 2..5 that spans the insertion grows to 2..7.
            for (int i = startLine; i <= endLine; i++)
            {
                var seln = Lines[i].SmTokens;
                if (seln == null) continue;
                for (int j = 0; j < seln.Count; j++)
                {
                    var t = seln[j];
                    int tst = t.StartIndex;
                    int ted = t.EndIndex;
                    int st = startColumn;
                    int ed = endColumn;
                    if (tst >= st && ted >= ed && tst >= ed && ted >= st)
                    {
                        t.StartIndex += inserionCount;
                        t.EndIndex += inserionCount;
                    }
                    else if (tst >= st && ted >= ed && tst <= ed && ted >= st)
                    {
                        t.StartIndex += st - tst;
                        t.EndIndex += st - tst;
                        t.EndIndex += tst - ed;
                    }
                    else if (tst <= st && ted >= ed && tst <= ed && ted >= st)
                    {
                        t.EndIndex += inserionCount;
                    }
                    else if (tst <= st && ted <= ed && tst <= ed && ted >= st)
                    {
                        t.EndIndex += ted - st;
                    }
                    else if (tst <= st && ted <= ed && tst <= ed && ted <= st)
                    {
                    }
                    else if (tst >= st && ted <= ed && tst <= ed && ted >= st)
                    {
                        // A token that lies within the edited span and matched no earlier case
                        // gets -1 for both indices.
                        t.StartIndex = -1;
                        t.EndIndex = -1;
                    }
                }
            }
        }

        private async void Document_OnEditComplete(Document doc, int startLine, int endLine)
        {
            // We delay syntax computation, to give it more time to process itself as we type!
            int token = ++changeToken;

            // Cancels the previous pass's server requests; with the token captured above, any
            // older pass still running returns at its next check.
            cancellationTokenSource?.Cancel();
            cancellationTokenSource = new CancellationTokenSource();
            CancellationToken cancelToken = cancellationTokenSource.Token;

            // Widens this pass's range to include the range left by a superseded pass, so lines it
            // never finished are done now; the union is stored until semantic tokens are handled.
            if (pendingStartLine.HasValue)
            {
                startLine = Math.Min(startLine, pendingStartLine.Value);
                endLine = Math.Max(endLine, pendingStartLine.Value);
            }

            if (pendingEndLine.HasValue)
            {
                endLine = Math.Max(endLine, pendingEndLine.Value);
                startLine = Math.Min(startLine, pendingEndLine.Value);
            }

            pendingStartLine = startLine;
            pendingEndLine = endLine;

            int fromLine = startLine;
            int lineCount = endLine - startLine;

            // Special consideration for multi-line tokens like the code comments `/* \n */`
            int actualStartLine;
            // Expand backwards to start of multi-line tokens
            for (actualStartLine = fromLine; 
                 actualStartLine - 1 >= 0 && 
                 Lines[actualStartLine - 1].FullTokens != null && 
                 Lines[actualStartLine - 1].FullTokens.HasTrailingScope; 
                 actualStartLine--)
            { }

            int actualEndLine;
            // Expand forwards to end of multi-line tokens
            for (actualEndLine = fromLine + lineCount; 
                 actualEndLine + 1 < Lines.Count && 
                 Lines[actualEndLine + 1].FullTokens != null && 
                 Lines[actualEndLine + 1].FullTokens.HasTrailingScope; 
                 actualEndLine++)
            { }

            actualEndLine = Math.Max(actualEndLine + 1, Lines.Count);

            fromLine = actualStartLine;
            lineCount = actualEndLine - actualStartLine;

            // Tokenize lines.
            List<TmTokenLine> tmTokensLines = new(lineCount);
            // Lines are tokenized in chunks. TokenizeLineBuffer appends to tmTokensLines and
            // returns how many lines it handled, and zero ends the loop. Each chunk is merged with
            // the lines' stored semantic tokens and raised at stage 0 before the UI gets a turn.
            int totalTokenizedLines = 0;
            for (int lineIdx = fromLine; lineCount > 0 && lineIdx < Lines.Count;)
            {
                if (token != changeToken) return; // abort

                int tokenizedLines = Grammar.Tokenizer.TokenizeLineBuffer(tmTokensLines, Lines, lineIdx, lineCount);
                if (tokenizedLines == 0)
                    break;

                // The lines' stored semantic tokens are merged right away, without waiting for a
                // new server reply.
                TmTokenLine[] smTokens = new TmTokenLine[lineCount];
                for (int i = 0; i < lineCount; i++)
                    smTokens[i] = Lines[lineIdx + i].SmTokens;

                // Passing totalTokenizedLines as the offset limits the merge to the lines this
                // chunk added to the growing tmTokensLines.
                IReadOnlyList<TmTokenLine> combinedTokens = CombineTextMateAndSemanticTokens(tmTokensLines, smTokens, totalTokenizedLines);
                for (int i = 0; i < combinedTokens.Count; i++)
                    Lines[lineIdx + i].FullTokens = combinedTokens[i];

                OnDocumentInvalidated.Throw(lineIdx, lineIdx + lineCount, 0);

                totalTokenizedLines += tokenizedLines;
                lineCount -= tokenizedLines;
                lineIdx += tokenizedLines;

                if (lineCount > 0)
                    await Task.Yield(); // Let the UI work, so that it will continue tokenizing after previous changes!
            }
            // From here on, lineCount is the number of lines actually tokenized, which sets the
            // range requested from the server.
            lineCount = totalTokenizedLines;

            // Fetch updated semantic tokens.
            try
            {
                if (Client == null)
                    return;

                if (token != changeToken) return; // abort

                // Wait a bit for code to get "ugly" :)
                await Task.Delay(80);

                // Checked again after the 80 ms delay: typing during that delay starts a newer
                // pass, and this one stops before contacting the server.
                if (token != changeToken) return; // abort

                await Task.Yield();
                IReadOnlyList<TmTokenLine> smTokensLines;
                if (fromLine == 0 && lineCount == Lines.Count)
                    smTokensLines = await Client.AsyncRequestTokensFull(SourceFile, cancelToken);
                else
                    smTokensLines = await Client.AsyncRequestTokensRange(SourceFile, fromLine, fromLine + lineCount, cancelToken);

                if (token != changeToken) return; // abort

                if (smTokensLines != null)
                {
                    for (int lineIdx = 0; lineIdx < lineCount && lineIdx < smTokensLines.Count; lineIdx++)
                    {
                        TmTokenLine smLine = smTokensLines[lineIdx];
                        // Semantic lines are stored on each line so that later TextMate passes can
                        // merge them without another request.
                        Lines[fromLine + lineIdx].SmTokens = smLine;
                    }

                    // Offset 0 is used because tmTokensLines holds exactly the lines this pass
                    // tokenized, starting at fromLine.
                    IReadOnlyList<TmTokenLine> combinedTokens = CombineTextMateAndSemanticTokens(tmTokensLines, smTokensLines, 0);
                    for (int i = 0; i < combinedTokens.Count; i++)
                        Lines[fromLine + i].FullTokens = combinedTokens[i];
                    OnDocumentInvalidated.Throw(fromLine, fromLine + lineCount, 1);
                }

                // The range counts as done once semantic tokens are applied or the server returned
                // none.
                pendingStartLine = null;
                pendingEndLine = null;

                if (token != changeToken) return; // abort
                // Folding, code actions and symbols are refreshed in turn, each skipped if a newer
                // pass has begun; stage 2 is raised only after all three.
                await RefreshFoldingRegions(cancelToken).ConfigureAwait(false);
                if (token != changeToken) return; // abort
                await RefreshCodeActions(cancelToken).ConfigureAwait(false);
                if (token != changeToken) return; // abort
                await RefreshDocumentSymbols(cancelToken).ConfigureAwait(false);
                OnDocumentInvalidated.Throw(fromLine, fromLine + lineCount, 2);
            }
            catch (TaskCanceledException)
            {
            }
            catch (Exception e)
            {
                Log.WriteLine(eLog.Critical, "Document_OnChange EXCEPTION\n" + e.Message + "\n" + e.StackTrace);
            }
        }
    }
}
