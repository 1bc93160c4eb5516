using System.Collections.Generic;
using FendaRen.Commands;
using FendaRen.Text;

namespace FendaRen
{
    /// <summary>
    /// The code completion list of the active view: asks the document's provider (or its code
    /// definition) for the items matching the word before the cursor, keeps the selection and
    /// puts the chosen item in place of the word.
    /// </summary>
    public class CodeCompletionManager
    {
        private CodeCompData m_data;
        private int m_wordStart;
        private int m_wordEnd;
        // the intellisense provider, handed in by name (the linter's), else the editor's own
        private IIntellisenseProvider m_ISProvider = new SimpleISProvider();

        public bool IsActive()
        {
            return m_data != null && m_data.Items != null && m_data.Items.Count > 0;
        }

        public CodeCompData GetCurrentCodeCompletions(DocumentView _view)
        {
            return IsActive() && m_data.SourceView == _view ? m_data : null;
        }

        public void Dismiss(bool _userCancelled = false)
        {
            m_data = null;
        }

        /// <summary>
        /// Finds the word ending at the cursor and lists what completes it. A provider answers
        /// through its callback; otherwise the code definition's list is used at once.
        /// </summary>
        public void RequestCodeCompletion(DocumentView _view)
        {
            Document doc = _view.GetDocument();
            if (doc == null)
            {
                return;
            }
            CursorPos pos = _view.CursorPos;
            string line = doc.GetTextForLine(pos.Line);
            int start = pos.Column;
            int end = pos.Column;
            string context = null;
            string candidate;
            ICodeCompletionProvider provider = doc.CodeCompProvider;
            if (provider != null)
            {
                candidate = provider.GetCandidateWord(_view, ref start, ref end, ref context);
            }
            else
            {
                start = System.Math.Min(pos.Column, line.Length);
                while (start > 0 && (char.IsLetterOrDigit(line[start - 1]) || line[start - 1] == '_'))
                {
                    start--;
                }
                end = System.Math.Min(pos.Column, line.Length);
                candidate = line.Substring(start, end - start);
                // the line before the word: a definition reads "obj." there as the word's owner
                context = line.Substring(0, start);
            }
            if (candidate == null || (provider != null && candidate.Length < provider.MinCandidateLength))
            {
                Dismiss();
                return;
            }
            m_wordStart = start;
            m_wordEnd = end;
            CursorPos at = new CursorPos();
            at.Line = pos.Line;
            at.Column = start;
            if (provider != null)
            {
                provider.RequestCodeCompletion(candidate, _items => Show(candidate, context, _items, _view, at));
            }
            else
            {
                m_ISProvider.RequestCodeCompletions(doc, candidate, context, new TextPos(pos.Line, start), _items => Show(candidate, context, _items, _view, at));
            }
        }

        private void Show(string _candidate, string _context, List<CodeCompItem> _items, DocumentView _view, CursorPos _pos)
        {
            m_data = _items != null && _items.Count > 0 ? new CodeCompData(_candidate, _context, _items, _view, _pos) : null;
        }

        /// <summary>
        /// Lets the open list take a command first: up and down move the selection, line break
        /// and tab insert the selected item, cancel closes the list. Returns whether it was used.
        /// </summary>
        internal bool HandleCommand(Command _cmd)
        {
            if (!IsActive())
            {
                return false;
            }
            switch (_cmd.BaseType)
            {
                case eCommand.MoveLine:
                    m_data.SelectedIndex += (_cmd.Modifiers & eCommand.MoveUp) != 0 ? -1 : 1;
                    return true;
                case eCommand.MovePage:
                    m_data.SelectedIndex += (_cmd.Modifiers & eCommand.MoveUp) != 0 ? -10 : 10;
                    return true;
                case eCommand.LineBreak:
                case eCommand.Tab:
                case eCommand.InsertCodeCompletion:
                    InsertCodeCompletion();
                    return true;
                case eCommand.Cancel:
                    Dismiss(true);
                    return true;
            }
            return false;
        }

        /// <summary>
        /// After a command on a view: typing or deleting refreshes an open list for the new word,
        /// any other command closes it.
        /// </summary>
        internal void Update(Command _lastCmd, DocumentView _view)
        {
            if (!IsActive() || m_data.SourceView != _view)
            {
                return;
            }
            eCommand cmd = _lastCmd.BaseType;
            if (cmd == eCommand.InsertText || cmd == eCommand.DeleteBack)
            {
                RequestCodeCompletion(_view);
            }
            else if (cmd != eCommand.ShowCodeCompletion && cmd != eCommand.MoveLine && cmd != eCommand.MovePage)
            {
                Dismiss();
            }
        }

        public void Select(int _index, bool _apply)
        {
            if (!IsActive())
            {
                return;
            }
            m_data.SelectedIndex = _index;
            if (_apply)
            {
                InsertCodeCompletion();
            }
        }

        /// <summary>Puts the selected item in place of the word and closes the list.</summary>
        public void InsertCodeCompletion()
        {
            if (!IsActive())
            {
                return;
            }
            CodeCompData data = m_data;
            CodeCompItem item = data.GetSelectedItem();
            Document doc = data.SourceView.GetDocument();
            Dismiss();
            if (doc?.CodeCompProvider != null)
            {
                doc.CodeCompProvider.InsertCodeCompletion(item);
            }
            else
            {
                data.SourceView.Replace(m_wordStart, m_wordEnd, item.Name);
            }
            doc?.OnCodeCompFinalisedEvent();
        }
    }

    /// <summary>Builds the context menus of the code editor's views.</summary>
    public class ContextMenuManager
    {
        private static ContextMenuItem Entry(string _description, string _hotkey, eCommand _command, bool _disabled = false)
        {
            return new ContextMenuItem { Description = _description, HotKeyName = _hotkey, Command = _command, Disabled = _disabled };
        }

        /// <summary>
        /// The standard editing entries; a read-only view (or an output window) gets only those
        /// that do not change the text.
        /// </summary>
        public ContextMenuData BuildViewMenu(DocumentView _view, bool _readOnly)
        {
            ContextMenuData menu = new ContextMenuData();
            Document doc = _view?.GetDocument();
            bool hasSelection = _view != null && _view.HasSelection();
            if (!_readOnly)
            {
                menu.MenuEntries.Add(Entry("CodeEditor_Undo", "Undo", eCommand.Undo, doc == null || !doc.TextBuffer.UndoAvailable));
                menu.MenuEntries.Add(Entry("CodeEditor_Redo", "Redo", eCommand.Redo, doc == null || !doc.TextBuffer.RedoAvailable));
                menu.MenuEntries.Add(new ContextMenuItem());
                menu.MenuEntries.Add(Entry("CodeEditor_Cut", "Cut", eCommand.Cut, !hasSelection));
            }
            menu.MenuEntries.Add(Entry("CodeEditor_Copy", "Copy", eCommand.Copy, !hasSelection));
            if (!_readOnly)
            {
                menu.MenuEntries.Add(Entry("CodeEditor_Paste", "Paste", eCommand.Paste));
            }
            menu.MenuEntries.Add(new ContextMenuItem());
            menu.MenuEntries.Add(Entry("CodeEditor_SelectAll", "Select All", eCommand.SelectAll));
            if (!_readOnly && doc != null && doc.AllowCodeFolding)
            {
                menu.MenuEntries.Add(new ContextMenuItem());
                menu.MenuEntries.Add(Entry("CodeEditor_FoldAll", "Fold All Regions", eCommand.FoldAllRegions));
                menu.MenuEntries.Add(Entry("CodeEditor_UnfoldAll", "Unfold All Regions", eCommand.UnfoldAllRegions));
            }
            return menu;
        }

        /// <summary>One entry per snippet; choosing it inserts the snippet.</summary>
        public ContextMenuData BuildSnippetsMenu()
        {
            ContextMenuData menu = new ContextMenuData();
            Config.CodeSnippets snippets = CodeEditor.Config.GetSnippets();
            for (int i = 0; i < snippets.Count; i++)
            {
                Config.CodeSnippets.Snippet snippet = snippets.GetSnippet(i);
                menu.MenuEntries.Add(new ContextMenuItem
                {
                    Description = snippet.Name,
                    HotKeyName = snippet.HotkeyName,
                    Localised = false,
                    Command = eCommand.InsertSnippet,
                    Args = i
                });
            }
            return menu;
        }
    }

    /// <summary>
    /// The editor's own intellisense: the document's code definition list (the provider the
    /// linter hands back, by this name, when its project closes).
    /// </summary>
    public sealed class SimpleISProvider : IIntellisenseProvider
    {
        public void RequestCodeCompletions(Document _doc, string _candidate, string _context, TextPos _wordPos, CompletionResultsCB _callback)
            => _callback(_doc.CodeDef.GetCodeCompletionList(_doc, _candidate, _context, _wordPos));

        public void InformSelectedItem(Document _doc, CodeCompItem _item)
        {
        }
    }
}
