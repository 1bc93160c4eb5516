/*
 * Selection style options: none, or extending the current selection.
 */
using FendaRen;

namespace SolbeTec.GUI.Gadgets.TextEditor2.Components
{
    public enum eSelectionStyle
    {
        None,
        ExtendCurrentSelection,
    }
}
