/*
 * Interfaces for code completion, intellisense, document viewers and wrapped text views.
 * Completion results are delivered through a CompletionResultsCB callback rather than as return
 * values.
 */
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using FendaRen;
using FendaRen.CodeFolding;
using FendaRen.Text;

namespace FendaRen
{
  public interface ICodeCompletionProvider
  {
    void RequestCodeCompletion(string _candidate, CompletionResultsCB _result);
    string GetCandidateWord(DocumentView _view, ref int _startPos, ref int _endPos, ref string context);

    int MinCandidateLength { get; }
    int PresentationDelay { get; }

    void InsertCodeCompletion(CodeCompItem _selected);
  }

  public interface IIntellisenseProvider
  {
    void RequestCodeCompletions(Document _doc, string _candidate, string _context, TextPos _wordPos, CompletionResultsCB _callback);
    void InformSelectedItem(Document doc, CodeCompItem item);
  }

  public interface IDocumentViewer
  {
    int GetVisibleLineCount();

    void ClipPosToCursorPos(int _gadgetX, int _gadgetY, out int _cursorX, out int _cursorLine, point lineTopBot = null);
    /// <summary>
    /// The reverse of ClipPosToCursorPos: it gives gadget coordinates for a cursor column and line.
    /// </summary>
    void CursorPosToClipPos(int _cursorX, int _cursorLine, out int _gadgetX, out int _gadgetY);

    rect AbsoluteClipRect { get; }
  }

  public interface IWrappedTextView
  {
    void AdvanceCursorLine(CursorPos m_cursorPos, int lineDelta, bool bMaintainColumnPosition);
    int CursorPosToDisplayX(CursorPos cursorPos);
    TextPos DisplayPosToCharPos(int x, int line);
    RenderData.TextLine GetVisualLineAtCursorPos(CursorPos m_cursorPos);
  }

  public delegate void CompletionResultsCB(List<CodeCompItem> _items);
  public delegate void CursorMovedCallback(DocumentView _doc, CursorMovedArgs _args);
}
