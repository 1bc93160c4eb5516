/*
 * Routes editor commands to handler methods through a table filled once in the constructor and
 * keyed by each command's base value. Execute reads the editor's active view and that view's
 * document into fields, looks up the handler, and uses IsEditOperation to skip edits on read-only
 * views. The handlers read those fields and mostly forward to DocumentView methods. Along the way
 * they turn Modifiers bits into a direction and pass SelectionType and Args through. The view and
 * document fields are valid only during an Execute call, so handlers must not be invoked any other
 * way.
 */
using System;
using SolbeTec.Core.Utils;
using FendaRen.Config;
using static FendaRen.Document;

namespace FendaRen.Commands
{
    /// <summary>
    /// Maps each command type to its handler through an array indexed by the base command value.
    /// </summary>
    internal class CommandExecutor
    {
        /// <summary>
        /// Every handler receives the whole Command, so it can read Modifiers, SelectionType or
        /// Args as it needs.
        /// </summary>
        delegate void CmdFunc(Command _cmd);
        /// <summary>
        /// This is one table slot. Because it is a struct, an unregistered slot keeps its default
        /// values: a null Func and a false Singleton, which Execute treats as having no handler.
        /// </summary>
        private struct Cmd
        {
            /// <summary>
            /// This is null for any base value never passed to SetCmd.
            /// </summary>
            public CmdFunc Func;
            public bool Singleton;
        }
        
        /// <summary>
        /// The editor reference is kept rather than a view, so each Execute call can fetch
        /// whichever view is active at that moment.
        /// </summary>
        public CommandExecutor(CodeEditor _editor)
        {
            m_codeEditor = _editor;
            // The array size must exceed every base value registered below. Otherwise SetCmd
            // throws IndexOutOfRangeException.
            m_commandFuncs = new Cmd[45];
            // Several base commands share the same pattern of reading direction bits from
            // Modifiers. For example, MoveOne with the MoveLeft bit calls MoveCursorLeft.
            SetCmd(eCommand.MoveOne, MoveCursor);
            SetCmd(eCommand.MoveLine, MoveCursorLine);
            SetCmd(eCommand.MovePage, MoveCursorPage);
            SetCmd(eCommand.MoveToken, MoveCursorToken);
            SetCmd(eCommand.MoveDocument, MoveCursorDocument);
            SetCmd(eCommand.ScrollDocument, ScrollDocument);
            // Edit
            SetCmd(eCommand.DeleteBack, DeleteBack);
            SetCmd(eCommand.DeleteFwd, DeleteForward);
            SetCmd(eCommand.InsertText, InsertText);
            SetCmd(eCommand.InsertImeText, InsertImeText);
            SetCmd(eCommand.LineBreak, InsertLineBreak);
            SetCmd(eCommand.Tab, InsertTab);

            SetCmd(eCommand.TabOut, TabOut);
            SetCmd(eCommand.DeTab, DeTab);
            // Selection
            SetCmd(eCommand.SetCursorPos, SetCursorPos);
            SetCmd(eCommand.SelectAtCursorPos, SelectAtCursorPos);
            SetCmd(eCommand.SelectLine, SelectLine);
            SetCmd(eCommand.SelectAll, SelectAll);
            // Clipboard
            SetCmd(eCommand.Cut, DoCut);
            SetCmd(eCommand.Copy, DoCopy);
            SetCmd(eCommand.Paste, DoPaste);
            SetCmd(eCommand.DeleteWordStart, DeleteWordStart);
            SetCmd(eCommand.DeleteWordEnd, DeleteWordEnd);
            SetCmd(eCommand.DeleteLineBeforeCursor, DeleteLineBeforeCursor);
            SetCmd(eCommand.DeleteLineAfterCursor, DeleteLineAfterCursor);
            SetCmd(eCommand.Duplicate, Duplicate);
            // Scrolling
            SetCmd(eCommand.Home, Home);
            SetCmd(eCommand.End, End);
            // Undo/Redo
            SetCmd(eCommand.Undo, Undo);
            SetCmd(eCommand.Redo, Redo);
            // Code completion
            SetCmd(eCommand.CommentBlock, CommentBlock);
            SetCmd(eCommand.UncommentBlock, UncommentBlock);
            // This is the only registration that passes true, so ShowCodeCompletion is the only
            // command for which Execute can return true.
            SetCmd(eCommand.ShowCodeCompletion, ShowCodeCompletion, true);
            SetCmd(eCommand.InsertCodeCompletion, InsertCodeCompletion);
            SetCmd(eCommand.Cancel, Cancel);
            SetCmd(eCommand.ShowSnippets, ShowSnippets);
            SetCmd(eCommand.InsertSnippet, InsertSnippet);
            SetCmd(eCommand.FoldAllRegions, FoldAllRegions);
            SetCmd(eCommand.UnfoldAllRegions, UnfoldAllRegions);
            SetCmd(eCommand.ExpandCollapseRegion, ExpandCollapseRegion);
            SetCmd(eCommand.NextPreviousRegion, NextPreviousRegion);
            SetCmd(eCommand.ToggleInsertOverwrite, ToggleOverwriteMode);
        }

        /// <summary>
        /// A singleton command makes Execute return true, as ShowCodeCompletion does here.
        /// </summary>
        void SetCmd(eCommand _type, CmdFunc _func, bool _singleton = false)
        {
            // The enum value is used directly as the index. Registering the same type twice
            // overwrites the earlier handler and flag.
            m_commandFuncs[(int)_type].Func = _func;
            m_commandFuncs[(int)_type].Singleton = _singleton;
        }

        /// <summary>
        /// Returns false when there is no active view, no document, or no handler. Otherwise it
        /// returns the handler's Singleton flag, even when a read-only view blocked the edit.
        /// </summary>
        public bool Execute(Command _cmd)
        {
            // The view and document are cached in fields for the handlers to use, so they must be
            // set before dispatch.
            m_view = m_codeEditor.ActiveView;
            if (m_view == null)
                return false;

            // GetDocument is queried on every call, so a view with no document makes Execute
            // return false before any table lookup.
            m_document = m_view.GetDocument();
            if (m_document == null)
                return false;

            eCommand cmd = _cmd.BaseType;
            // The slot is copied out as a struct. The lookup indexes by BaseType, so a base value
            // at or beyond the array length throws here instead of returning false.
            Cmd func = m_commandFuncs[(int)cmd];
            if (func.Func != null)
            {
                bool readOnly = m_view.ReadOnly;
                // IsEditOperation treats any command not in its list as an edit, so unlisted
                // commands are blocked on read-only views.
                bool isEditOp = _cmd.IsEditOperation();
                // On a read-only view, edit commands are silently skipped, while navigation and
                // selection commands still run.
                if (!readOnly || !isEditOp)
                {
                    // BeginCommand and PostOpRefresh bracket every handler call, in that order.
                    m_document.BeginCommand(m_view, _cmd);
                    func.Func(_cmd);
                    m_document.PostOpRefresh(m_view, _cmd);
                }

                return func.Singleton;
            }

            return false;
        }


        // *
        // * Commands
        // *

        void End(Command _cmd)
        {
            m_view.End(_cmd.SelectionType);
        }

        void Home(Command _cmd)
        {
            m_view.Home(_cmd.SelectionType);
        }

        // Movements
        void MoveCursor(Command _cmd)
        {
            // SelectionType is passed through unchanged and decides whether the move extends a
            // selection.
            eCommand mod = _cmd.Modifiers;
            eSelectionType sel = _cmd.SelectionType;

            // Only the first matching direction is used when several modifier bits are set.
            if ((mod & eCommand.MoveLeft) != 0)
            {
                m_view.MoveCursorLeft(sel);
            }
            else if ((mod & eCommand.MoveRight) != 0)
            {
                m_view.MoveCursorRight(sel);
            }
            else if ((mod & eCommand.MoveUp) != 0)
            {
                // This uses the Default move type. ScrollDocument makes the same up and down calls
                // with MaintainViewOffset.
                m_view.MoveCursorUp(sel, CursorMovedArgs.eMoveType.Default);
            }
            else if ((mod & eCommand.MoveDown) != 0)
            {
                m_view.MoveCursorDown(sel, CursorMovedArgs.eMoveType.Default);
            }
        }

        /// <summary>
        /// Only the left and right bits are checked: left moves to the line start and right to the
        /// line end. A command carrying only up or down bits does nothing.
        /// </summary>
        void MoveCursorLine(Command _cmd)
        {
            eCommand mod = _cmd.Modifiers;
            eSelectionType sel = _cmd.SelectionType;

            if ((mod & eCommand.MoveLeft) != 0)
            {
                m_view.MoveCursorLineStart(sel);
            }
            else if ((mod & eCommand.MoveRight) != 0)
            {
                m_view.MoveCursorLineEnd(sel);
            }
        }

        /// <summary>
        /// Only the up and down bits are checked, so a command with neither bit set returns without
        /// moving.
        /// </summary>
        void MoveCursorPage(Command _cmd)
        {
            eCommand mod = _cmd.Modifiers;
            eSelectionType sel = _cmd.SelectionType;

            if ((mod & eCommand.MoveUp) != 0)
            {
                m_view.MoveCursorPageUp(sel);
            }
            else if ((mod & eCommand.MoveDown) != 0)
            {
                m_view.MoveCursorPageDown(sel);
            }
        }

        /// <summary>
        /// Left and right map to word-wise moves, and the up and down bits are ignored.
        /// </summary>
        void MoveCursorToken(Command _cmd)
        {
            eCommand mod = _cmd.Modifiers;
            eSelectionType sel = _cmd.SelectionType;

            if ((mod & eCommand.MoveLeft) != 0)
            {
                m_view.MoveWordLeft(sel);
            }
            else if ((mod & eCommand.MoveRight) != 0)
            {
                m_view.MoveWordRight(sel);
            }
        }

        /// <summary>
        /// Up jumps to the document start and down to the document end.
        /// </summary>
        void MoveCursorDocument(Command _cmd)
        {
            eCommand mod = _cmd.Modifiers;
            eSelectionType sel = _cmd.SelectionType;

            if ((mod & eCommand.MoveUp) != 0)
            {
                m_view.MoveCursorDocStart(sel);
            }
            else if ((mod & eCommand.MoveDown) != 0)
            {
                m_view.MoveCursorDocEnd(sel);
            }
        }

        /// <summary>
        /// Moves the cursor up or down while keeping its offset within the view, unlike the plain
        /// line move.
        /// </summary>
        void ScrollDocument(Command _cmd)
        {
            eCommand mod = _cmd.Modifiers;
            eSelectionType sel = _cmd.SelectionType;

            if ((mod & eCommand.MoveUp) != 0)
            {
                m_view.MoveCursorUp(sel, CursorMovedArgs.eMoveType.MaintainViewOffset);
            }
            else if ((mod & eCommand.MoveDown) != 0)
            {
                m_view.MoveCursorDown(sel, CursorMovedArgs.eMoveType.MaintainViewOffset);
            }
        }

        // Edit
        void DeleteBack(Command _cmd)
        {
            // DeleteBack is not in the non-edit list, so Execute runs this only when the view is
            // writable.
            m_view.DeleteBack();
        }

        void DeleteForward(Command _cmd)
        {
            m_view.DeleteForward();
        }

        void InsertText(Command _cmd)
        {
            // The pattern match makes non-string Args, including null, a silent no-op, unlike the
            // cast in InsertImeText.
            if (_cmd.Args is string str)
            {
                m_view.InsertText(str);
            }
        }

        void InsertImeText(Command _cmd)
        {
            // A direct cast, so Args that are not ImeTextArgs throw instead of being ignored.
            ImeTextArgs args = (ImeTextArgs)_cmd.Args;
            m_view.InsertImeText(args.Segment, args.Start, args.Length);
        }

        void InsertLineBreak(Command _cmd)
        {
            m_view.InsertLineBreak();
        }

        void InsertTab(Command _cmd)
        {
            m_view.InsertTab();
        }

        void TabOut(Command _cmd)
        {
            m_view.TabOut();
        }

        void DeTab(Command _cmd)
        {
            m_view.DeTab();
        }

        // Selection
        void SetCursorPos(Command _cmd)
        {
            // The SelectStyle carried in the Args and the command's own SelectionType are both
            // handed to the view. Args of any other type are ignored.
            if (_cmd.Args is SetCursorPosArgs args)
            {
                eSelectionType sel = _cmd.SelectionType;
                m_view.SetCursorPos(args.Line, args.CharPos, args.SelectStyle, sel);
            }
        }

        void SelectAtCursorPos(Command _cmd)
        {
            m_view.SelectAtCursorPos();
        }

        void SelectLine(Command _cmd)
        {
            m_view.SelectLine();
        }

        void SelectAll(Command _cmd)
        {
            m_view._SelectAll();
        }

        void DoCut(Command _cmd)
        {
            // A developer-level log line is written before the view does the clipboard work.
            Log.WriteLine(eLog.Developer, "DoCut");
            m_view.DoCut();
        }

        void DoCopy(Command _cmd)
        {
            Log.WriteLine(eLog.Developer, "DoCopy");
            m_view.DoCopy();
        }

        void DoPaste(Command _cmd)
        {
            Log.WriteLine(eLog.Developer, "DoPaste");
            m_view.DoPaste();
        }

        void DeleteWordStart(Command _cmd)
        {
            m_view.DeleteWordStart();
        }

        void DeleteWordEnd(Command _cmd)
        {
            m_view.DeleteWordEnd();
        }

        void DeleteLineBeforeCursor(Command _cmd)
        {
            m_view.DeleteLineBeforeCursor();
        }

        void DeleteLineAfterCursor(Command _cmd)
        {
            m_view.DeleteLineAfterCursor();
        }

        void Duplicate(Command _cmd)
        {
            m_view.Duplicate();
        }

        void Undo(Command _cmd)
        {
            // Undo and Redo are not in the non-edit list, so they are skipped on read-only views.
            m_view.PerformUndo();
        }

        void Redo(Command _cmd)
        {
            m_view.PerformRedo();
        }

        void CommentBlock(Command _cmd)
        {
            // When block comments are disabled the handler does nothing, but Execute still
            // brackets the call with BeginCommand and PostOpRefresh.
            if (m_document.Options.AllowBlockComment)
                m_view.CommentSelection();
        }

        void UncommentBlock(Command _cmd)
        {
            if (m_document.Options.AllowBlockComment)
                m_view.UncommentSelection();
        }

        void ShowCodeCompletion(Command _cmd)
        {
            // This flag is read from the document itself, not from its Options as the comment
            // commands do.
            if (m_document.AllowCodeCompletion)
                m_view.ShowCodeCompletion();
        }

        void InsertCodeCompletion(Command _cmd)
        {
            // The insert goes through CodeEditor.CodeCompletion, reached through the type name,
            // rather than through the active view.
            CodeEditor.CodeCompletion.InsertCodeCompletion();
        }

        void Cancel(Command _cmd)
        {
            // Cancel is classed as a non-edit, so it also runs on read-only views.
            m_view.DoCancel();
        }

        void InsertSnippet(Command _cmd)
        {
            // Unboxing throws if Args is not an int. An out-of-range index hands null to
            // InsertCodeSnippet.
            int index = (int)_cmd.Args;
            // The snippet list comes from the configuration reached through the CodeEditor type
            // name, indexed by the value carried in Args.
            var snippets = CodeEditor.Config.GetSnippets();
            CodeSnippets.Snippet s = snippets.GetSnippet(index);
            m_view.InsertCodeSnippet(s);
        }

        void ShowSnippets(Command _cmd)
        {
            if (m_document.Options.EnableContextMenu)
            {
                ContextMenuData md = CodeEditor.ContextMenu.BuildSnippetsMenu();
                // The menu is built even when no listener exists to show it.
                if (m_codeEditor.OnRequestContextMenu.HasListeners)
                {
                    // The menu request is anchored at the cursor's DisplayX column and its line.
                    int charPos = m_view.CursorPos.DisplayX;
                    int line = m_view.CursorPos.Line;
                    m_codeEditor.OnRequestContextMenu.Throw(m_view, charPos, line, md);
                }
            }
        }

      

        /// <summary>
        /// The region folding commands below are all classed as non-edits, so they work on
        /// read-only views.
        /// </summary>
        void FoldAllRegions(Command _cmd)
        {
            m_view.FoldAllRegions();
        }

        void UnfoldAllRegions(Command _cmd)
        {
            m_view.UnfoldAllRegions();
        }

        void ExpandCollapseRegion(Command _cmd)
        {
            m_view.ExpandCollapseRegion();
        }

        void NextPreviousRegion(Command _cmd)
        {
            eCommand mod = _cmd.Modifiers;
            // A MoveDown modifier means the next region, and anything else means the previous one.
            bool _bNext = ((mod & eCommand.MoveDown) != 0);
            m_view.NextPreviousRegion(_bNext);
        }

        void ToggleOverwriteMode(Command _cmd)
        {
            // The document is read through the view rather than through the cached m_document. The
            // overwrite state is toggled on the editor, not the view.
            if (m_view.GetDocument() != null && m_view.GetDocument().Options.AllowOverwriteMode)
                m_codeEditor.ToggleOverwriteMode();
        }

        /// <summary>
        /// This is set once in the constructor and is where every Execute call gets the active
        /// view.
        /// </summary>
        CodeEditor m_codeEditor;
        /// <summary>
        /// This is overwritten at the start of each Execute call, before the document check, so it
        /// can hold a view whose document was null.
        /// </summary>
        DocumentView m_view;
        /// <summary>
        /// This is overwritten only once the view is known to be non-null, so after an early return
        /// it may still refer to an earlier document.
        /// </summary>
        Document m_document;
        /// <summary>
        /// This is indexed by (int)BaseType, and SetCmd fills it during construction.
        /// </summary>
        Cmd[] m_commandFuncs;
    }
}
