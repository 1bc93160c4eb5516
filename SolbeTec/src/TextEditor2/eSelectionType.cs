/*
 * Text selection modes: none, whole lines, a column, or a multi-edit column.
 */
using FendaRen;

namespace SolbeTec.TextEditor2
{
    public enum eSelectionType
    {
        None,
        Line,
        Column,
        MultiEditColumn,
    };
}
