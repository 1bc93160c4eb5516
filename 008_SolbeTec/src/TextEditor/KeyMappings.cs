using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets.Documents;
using System.Collections.Generic;
using FendaRen.Commands;

namespace SolbeTec.TextEditor
{
    /// <summary>
    /// Maps hotkey names to editor commands, where most commands are built by OR-ing flags: a
    /// direction, a movement unit, and optionally a selection mode.
    /// </summary>
    static class KeyMappings
    {
        #region Member Data
            /// <summary>
            /// The string on each entry is the name the hotkey is looked up by, so renaming one
            /// stops any binding stored under the old name from being found. Direction flags (Up,
            /// Down, Left, Right) combine with a unit (MoveChar, MoveWord, MovePage, Scroll,
            /// Extreme); adding ExtSelect extends the normal selection and ColumnSelect extends a
            /// column selection. Document Start is Up with Extreme, meaning the farthest possible
            /// move. Entries such as Cut or Undo stand alone and take no direction. Two names carry
            /// a "TextEditor." prefix and must be matched exactly as written.
            /// </summary>
            public static List<(string, eCommand)> CommandHotkeys { get; } = new List<(string, eCommand)>
            {
                ("Caret Left",                     eCommand.Left | eCommand.MoveChar),
                ("Caret Right",                    eCommand.Right | eCommand.MoveChar),
                ("Caret Up",                       eCommand.Up | eCommand.MoveChar),
                ("Caret Down",                     eCommand.Down | eCommand.MoveChar),

                ("Caret Left + Select",            eCommand.ExtSelect | eCommand.Left | eCommand.MoveChar),
                ("Caret Right + Select",           eCommand.ExtSelect | eCommand.Right | eCommand.MoveChar),
                ("Caret Up + Select",              eCommand.ExtSelect | eCommand.Up | eCommand.MoveChar),
                ("Caret Down + Select",            eCommand.ExtSelect | eCommand.Down | eCommand.MoveChar),

                ("Caret Left + Column Select",     eCommand.ColumnSelect | eCommand.Left | eCommand.MoveChar),
                ("Caret Right + Column Select",    eCommand.ColumnSelect | eCommand.Right | eCommand.MoveChar),
                ("Caret Up + Column Select",       eCommand.ColumnSelect | eCommand.Up | eCommand.MoveChar),
                ("Caret Down + Column Select",     eCommand.ColumnSelect | eCommand.Down | eCommand.MoveChar),

                ("Page Up",                        eCommand.Up | eCommand.MovePage),
                ("Page Down",                      eCommand.Down | eCommand.MovePage),
                ("Page Up + Select",               eCommand.ExtSelect | eCommand.Up | eCommand.MovePage),
                ("Page Down + Select",             eCommand.ExtSelect | eCommand.Down | eCommand.MovePage),

                ("Scroll Up",                      eCommand.Up | eCommand.Scroll),
                ("Scroll Down",                    eCommand.Down | eCommand.Scroll),
                ("Scroll Up + Select",             eCommand.ExtSelect | eCommand.Up | eCommand.Scroll),
                ("Scroll Down + Select",           eCommand.ExtSelect | eCommand.Down | eCommand.Scroll),

                ("Home",                           eCommand.Home),
                ("End",                            eCommand.End),
                ("Home + Select",                  eCommand.Home | eCommand.ExtSelect),
                ("End + Select",                   eCommand.End | eCommand.ExtSelect),
                ("Home + Column Select",           eCommand.Home | eCommand.ColumnSelect),
                ("End + Column Select",            eCommand.End | eCommand.ColumnSelect),

                ("Document Start",                 eCommand.Up | eCommand.Extreme),
                ("Document End",                   eCommand.Down | eCommand.Extreme),
                ("Document Start + Select",        eCommand.ExtSelect | eCommand.Up | eCommand.Extreme),
                ("Document End + Select",          eCommand.ExtSelect | eCommand.Down | eCommand.Extreme),

                ("Move Token Left",                eCommand.Left | eCommand.MoveWord),
                ("Move Token Right",               eCommand.Right | eCommand.MoveWord),
                ("Move Token Left + Select",       eCommand.ExtSelect | eCommand.Left | eCommand.MoveWord),
                ("Move Token Right + Select",      eCommand.ExtSelect | eCommand.Right | eCommand.MoveWord),

                ("Indent",                         eCommand.Indent),
                ("Unindent",                       eCommand.Unindent),
                ("Cancel",                         eCommand.Cancel),
                ("Delete Word Start",              eCommand.DeleteWordStart),
                ("Delete Word End",                eCommand.DeleteWordEnd),
                ("Delete Line Start",              eCommand.DeleteLineStart),
                ("Delete Line End",                eCommand.DeleteLineEnd),
                ("TextEditor.Duplicate",           eCommand.Duplicate),
                ("Show Snippets",                  eCommand.ShowSnippets),
                ("Cut",                            eCommand.Cut),
                ("Copy",                           eCommand.Copy),
                ("Paste",                          eCommand.Paste),
                ("Fold All Regions",               eCommand.FoldAllRegions),
                ("Unfold All Regions",             eCommand.UnfoldAllRegions),
                ("Expand Collapse Region",         eCommand.ExpandCollapseRegion),
                ("Previous Region",                eCommand.PreviousRegion),
                ("Next Region",                    eCommand.NextRegion),
                ("TextEditor.ToggleOverwriteMode", eCommand.ToggleOverwriteMode),
                ("Select All",                     eCommand.SelectAll),
                ("Undo",                           eCommand.Undo),
                ("Redo",                           eCommand.Redo),
                ("Comment Block",                  eCommand.CommentBlock),
                ("Uncomment Block",                eCommand.UncommentBlock),
                ("Code Complete",                  eCommand.CodeComplete),
                ("Text Editor Backspace",          eCommand.DeletePreviousCharacter),
                ("Text Editor Delete",             eCommand.DeleteCurrentCharacter),
                ("Text Editor Line Break",         eCommand.LineBreak),
            };
        #endregion
    }
}
