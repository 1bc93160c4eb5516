/*
 * Implements the search-replace driver for editor buffers. SearchBuffer finds matches in a
 * result's context text and drops those inside comments when asked. It applies each replacement to
 * the open document, tracking how earlier edits on the same line shift later columns, then hands
 * the list of hits to a callback. A changed document with no open tab is saved straight away.
 * GetDocumentLines returns an open document's text, and CancelSelection clears a view's selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SolbeTec.Core.Utils;

using SolbeTec.Utils;
using static SolbeTec.Utils.SearchReplace;
using SolbeTec.Resources;
using SolbeTec.GUI.Gadgets.Documents;

namespace SolbeTec.TextEditor
{
    public sealed class SearchReplaceDriver1 : ISearchReplaceDriver
    {
        /// <summary>
        /// Returns the whole text of the open document for the result's script, or null when no
        /// document is found.
        /// </summary>
        public string GetDocumentLines(Result result)
        {
            var doc = TextEditorManager.FindDocument(result.script);
            if (doc != null)
            {
                var lines = doc.GetText();
                return lines;
            }

            return null;
        }

        public void SearchBuffer(Result _fileResult, SearchParams _p, SearchResultHit _onHit)
        {
            // Only buffer results are searched; any other result returns without calling the
            // callback.
            if (!_fileResult.isBuffer)
            {
                return;
            }

            var lines = FindOccurrences(_fileResult.context, _p.SearchString, _p.CaseSensitive, _p.WholeWord, _p.IgnoreComments, 0, 0);
            if (lines.Any())
            {
                var res = new List<Result>();
                var lastLineNum = -1;
                var addToCharNum = 0;

                FendaRen.Document doc = null;

                var madeReplacements = false;

                // A null ReplaceString means search only: doc stays null, so no text is changed
                // and each hit reports the original match.
                if(_p.ReplaceString != null)
                {
                    doc = TextEditorManager.FindDocument(_fileResult.script);
                }

                List<GMLParserLibrary.GMLLexer.RangeInfo>    comments    =   null;
                if (_p.IgnoreComments)
                {
                    comments = SearchReplace.GetComments(_fileResult.script, (string)_fileResult.context);
                }

                foreach (var d in lines)
                {
                    if ((comments != null) && IsComment(_p.SearchString, comments, d, (string)_fileResult.context, _p.CaseSensitive))
                        continue;
                    
                    if(doc != null)
                    {
                        // Running column offset for replacements on one line. Example: search ab,
                        // replace xyz, hits at columns 2 and 10 on the same line. The first hit
                        // has offset 0 and is replaced at 2; the second gets offset 1 and is
                        // replaced at 11. A new line resets the offset, and skipped comment hits
                        // never change it.
                        if (d.lineNum == lastLineNum)
                        {
                            addToCharNum += _p.ReplaceString.Length - _p.SearchString.Length;
                        }
                        else
                        {
                            addToCharNum = 0;
                        }

                        lastLineNum = d.lineNum;

                        doc.ReplaceText(_p.SearchString, _p.ReplaceString, d.lineNum, d.charNum + addToCharNum);
                        m_modifiedFiles.Add(doc.SourceFile);
                        madeReplacements = true;
                    }

                    var rx = _fileResult.Copy();
                    rx.lineNum = d.lineNum;
                    rx.charNum = d.charNum + addToCharNum;
                    if (doc != null)
                    {
                        // rx.charNum is passed by ref, so the column this helper leaves is the one
                        // the hit reports.
                        rx.context = GetSensibleContext(d.context.Replace(_p.SearchString, _p.ReplaceString), ref rx.charNum, d.matched.Length);
                        rx.matched = _p.ReplaceString;
                    }
                    else
                    {
                        rx.context = GetSensibleContext(d.context, ref rx.charNum, d.matched.Length);
                        rx.matched = d.matched;
                    }

rx.DnDHash = d.DndHash;
                    res.Add(rx);
                }

                if(madeReplacements && (doc != null))
                {
                    // if a tab isn't showing the document, just save the file right away
                    // we just want the document to keep it's original text, so that it
                    // doesn't ask us to save the already-saved document, later
                    if(DocumentTabItem.FindDocumentTab(doc.SourceFile) == null)
                    {
                        SaveHelper.SaveCodeFile(doc.SourceFile, false, false);
                    }
                }

                // If every hit was filtered out as a comment, res is empty and no callback is
                // made.
                if (res.Count > 0 && _onHit != null)
                    _onHit(res);
            }
        }

        public void CancelSelection(Result result)
        {
            var docView = result.DocView as FendaRen.DocumentView;
            if(docView != null)
            {
                docView.CancelSelection();
            }
        }
    } // class SearchReplaceDriver1
}
