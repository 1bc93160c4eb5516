/*
 * Sorts commands into edits and non-edits. Navigation, copy, selection, folding, breakpoint, popup
 * and insert-mode commands count as non-edits. Every other base command counts as an edit
 * operation, including any value not listed here.
 */
namespace FendaRen.Commands
{
    static class CommandExtensions
    {
        public static bool IsEditOperation(this Command _cmd)
        {
            // Modifier bits are masked off first, so a selecting move such as MoveOne with
            // ExtendSelection still matches its case.
            eCommand cmd = _cmd.BaseType;
            bool isEditOp = true;
            switch (cmd)
            {
                case eCommand.MoveOne:
                case eCommand.MoveToken:
                case eCommand.MoveLine:
                case eCommand.MovePage:
                case eCommand.MoveDocument:
                case eCommand.ScrollDocument:

                case eCommand.Home:
                case eCommand.End:

                case eCommand.Copy:

                case eCommand.SetCursorPos:
                case eCommand.SelectAtCursorPos:
                case eCommand.SelectAll:

                case eCommand.ToggleBreakpoint:
                case eCommand.ShowCodeCompletion:
                case eCommand.Cancel:
                case eCommand.ShowSnippets:

                case eCommand.FoldAllRegions:
                case eCommand.UnfoldAllRegions:
                case eCommand.ExpandCollapseRegion:
                case eCommand.NextPreviousRegion:
                case eCommand.ToggleInsertOverwrite:
                    isEditOp = false;
                    break;
            }

            return isEditOp;
        }
    }
}
