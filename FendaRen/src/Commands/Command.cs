/*
 * Defines the editor command value passed around with optional arguments, and the argument payload
 * for setting the cursor position. Command packs a base command and modifier flags into one
 * eCommand value. The properties split that value apart again, so callers can switch on the base
 * command while still reading flags such as selection extension.
 */
using System;

namespace FendaRen.Commands
{
    class Command
    {
        public eCommand Type;
        public Object Args;

        /// <summary>
        /// Stripping the modifier bits lets callers compare against plain commands, so a move that
        /// extends the selection still reads as MoveOne.
        /// </summary>
        public eCommand BaseType => Type & eCommand.CommandMask;
        /// <summary>
        /// Keeps only bits 12 and up, which is where modifier flags such as ExtendSelection live.
        /// </summary>
        public eCommand Modifiers => (Type & unchecked((eCommand)0xFFFFF000));

        public eSelectionType SelectionType
        {
            get
            {
                eSelectionType sel = eSelectionType.None;
                // ExtendSelection is tested first, so if both extend flags are set the result is
                // Line, not Column.
                if ((Type & eCommand.ExtendSelection) != 0)
                    sel = eSelectionType.Line;
                else if ((Type & eCommand.ExtendColumnSelection) != 0)
                    sel = eSelectionType.Column;

                return sel;
            }
        }

        public Command(eCommand _cmd, Object _args = null)
        {
            Type = _cmd;
            Args = _args;
        }
    }

    public struct SetCursorPosArgs
    {
        public int CharPos;
        public int Line;
        public eSelectionStyle SelectStyle;

        public SetCursorPosArgs(int _charPos, int _line, eSelectionStyle _selStyle)
        {
            CharPos = _charPos;
            Line = _line;
            SelectStyle = _selStyle;
        }
    }
}
