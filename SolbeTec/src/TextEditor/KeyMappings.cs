/*
 * Holds the table that links text editor hotkey names to the commands they trigger. Each entry
 * pairs a name string with an eCommand value. Most values are built by OR-ing flags: a direction
 * (MoveLeft, MoveRight, MoveUp or MoveDown), a unit of movement (MoveOne, MovePage,
 * ScrollDocument, MoveDocument or MoveToken) and, for the select variants, ExtendSelection or
 * ExtendColumnSelection. The remaining entries map a name to one command such as Cut, Undo or
 * LineBreak. The class only declares the table and does not read it itself.
 */
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets.Documents;
using System.Collections.Generic;
using FendaRen.Commands;

namespace SolbeTec.TextEditor
{
    /// <summary>
    /// Static, so there is one table built on first use and shared by every caller, not one per
    /// editor. Document Start and Document End reuse MoveUp and MoveDown with MoveDocument. Home
    /// and End stand alone as commands and are combined only with a selection flag, never with a
    /// direction.
    /// </summary>
    static class KeyMappings
    {
        #region Member Data
            /// <summary>
            /// The property has no setter, so the list reference cannot be replaced, but the List
            /// itself stays mutable and entries can be added or removed at run time. Names are
            /// plain strings, and two of them use a dotted TextEditor. prefix unlike the rest. For
            /// example, Caret Up + Column Select is ExtendColumnSelection | MoveUp | MoveOne, which
            /// is the plain Caret Up value with one extra flag. Column-select variants exist for
            /// single caret steps and for Home and End, but not for page, scroll, document or token
            /// moves.
            /// </summary>
            public static List<(string, eCommand)> CommandHotkeys { get; } = new List<(string, eCommand)>
            {
                ("Caret Left",                     eCommand.MoveLeft | eCommand.MoveOne),
                ("Caret Right",                    eCommand.MoveRight | eCommand.MoveOne),
                ("Caret Up",                       eCommand.MoveUp | eCommand.MoveOne),
                ("Caret Down",                     eCommand.MoveDown | eCommand.MoveOne),

                ("Caret Left + Select",            eCommand.ExtendSelection | eCommand.MoveLeft | eCommand.MoveOne),
                ("Caret Right + Select",           eCommand.ExtendSelection | eCommand.MoveRight | eCommand.MoveOne),
                ("Caret Up + Select",              eCommand.ExtendSelection | eCommand.MoveUp | eCommand.MoveOne),
                ("Caret Down + Select",            eCommand.ExtendSelection | eCommand.MoveDown | eCommand.MoveOne),

                ("Caret Left + Column Select",     eCommand.ExtendColumnSelection | eCommand.MoveLeft | eCommand.MoveOne),
                ("Caret Right + Column Select",    eCommand.ExtendColumnSelection | eCommand.MoveRight | eCommand.MoveOne),
                ("Caret Up + Column Select",       eCommand.ExtendColumnSelection | eCommand.MoveUp | eCommand.MoveOne),
                ("Caret Down + Column Select",     eCommand.ExtendColumnSelection | eCommand.MoveDown | eCommand.MoveOne),

                ("Page Up",                        eCommand.MoveUp | eCommand.MovePage),
                ("Page Down",                      eCommand.MoveDown | eCommand.MovePage),
                ("Page Up + Select",               eCommand.ExtendSelection | eCommand.MoveUp | eCommand.MovePage),
                ("Page Down + Select",             eCommand.ExtendSelection | eCommand.MoveDown | eCommand.MovePage),

                ("Scroll Up",                      eCommand.MoveUp | eCommand.ScrollDocument),
                ("Scroll Down",                    eCommand.MoveDown | eCommand.ScrollDocument),
                ("Scroll Up + Select",             eCommand.ExtendSelection | eCommand.MoveUp | eCommand.ScrollDocument),
                ("Scroll Down + Select",           eCommand.ExtendSelection | eCommand.MoveDown | eCommand.ScrollDocument),

                ("Home",                           eCommand.Home),
                ("End",                            eCommand.End),
                ("Home + Select",                  eCommand.Home | eCommand.ExtendSelection),
                ("End + Select",                   eCommand.End | eCommand.ExtendSelection),
                ("Home + Column Select",           eCommand.Home | eCommand.ExtendColumnSelection),
                ("End + Column Select",            eCommand.End | eCommand.ExtendColumnSelection),

                ("Document Start",                 eCommand.MoveUp | eCommand.MoveDocument),
                ("Document End",                   eCommand.MoveDown | eCommand.MoveDocument),
                ("Document Start + Select",        eCommand.ExtendSelection | eCommand.MoveUp | eCommand.MoveDocument),
                ("Document End + Select",          eCommand.ExtendSelection | eCommand.MoveDown | eCommand.MoveDocument),

                ("Move Token Left",                eCommand.MoveLeft | eCommand.MoveToken),
                ("Move Token Right",               eCommand.MoveRight | eCommand.MoveToken),
                ("Move Token Left + Select",       eCommand.ExtendSelection | eCommand.MoveLeft | eCommand.MoveToken),
                ("Move Token Right + Select",      eCommand.ExtendSelection | eCommand.MoveRight | eCommand.MoveToken),

                ("Indent",                         eCommand.Tab),
                ("Unindent",                       eCommand.DeTab),
                ("Cancel",                         eCommand.Cancel),
                ("Delete Word Start",              eCommand.DeleteWordStart),
                ("Delete Word End",                eCommand.DeleteWordEnd),
                ("Delete Line Start",              eCommand.DeleteLineBeforeCursor),
                ("Delete Line End",                eCommand.DeleteLineAfterCursor),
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
                ("TextEditor.ToggleOverwriteMode", eCommand.ToggleInsertOverwrite),
                ("Select All",                     eCommand.SelectAll),
                ("Undo",                           eCommand.Undo),
                ("Redo",                           eCommand.Redo),
                ("Comment Block",                  eCommand.CommentBlock),
                ("Uncomment Block",                eCommand.UncommentBlock),
                ("Code Complete",                  eCommand.ShowCodeCompletion),
                ("Text Editor Backspace",          eCommand.DeleteBack),
                ("Text Editor Delete",             eCommand.DeleteFwd),
                ("Text Editor Line Break",         eCommand.LineBreak),
            };
        #endregion
    }
}
