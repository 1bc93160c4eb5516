/*
 * Holds the cursor positions, selection anchor and types, command and appendable flag recorded
 * with an edit; enum properties are stored as single bytes through casts, so only values 0 to 255
 * survive.
 */
using FendaRen.Commands;

#pragma warning disable CS0282

namespace FendaRen.Text;

public class TextEditInfo
{
    public TextPos CursorStart;
    public TextPos CursorEnd;

    public TextPos SelectionAnchor;
    public eSelectionType SelectionType {
        get => (eSelectionType)m_selectionType;
        set => m_selectionType = (byte)value;
    }

    private byte m_postOpSelectionType;

    public eSelectionType PostOpSelectionType {
        get => (eSelectionType)m_postOpSelectionType;
        set => m_postOpSelectionType = (byte)value;
    }

    private byte m_commandType;

    public eCommand CommandType {
        get => (eCommand)m_commandType;
        set => m_commandType = (byte)value;
    }
    
    private byte m_selectionType;
    private byte m_appendable;

    public bool Appendable {
        get => m_appendable != 0;
        set => m_appendable = (byte)(value ? 1 : 0);
    }
}
