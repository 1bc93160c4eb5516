/*
 * Base for one text edit tied to a line: subclasses report its start and end positions and apply
 * it to a snapshot, told whether it runs as a redo.
 */
namespace FendaRen.Text;

public abstract class TextEditOp
{
    protected int m_line;
    protected bool m_bInverse;
    public int Line => m_line;
    public bool Inverse => m_bInverse;

    public TextEditOp(int _line, bool _bInverse)
    {
        m_line = _line;
        m_bInverse = _bInverse;
    }

    public abstract TextPos GetEndPos();
    public abstract TextPos GetStartPos();

    public abstract void Execute(TextBuffer.TextSnapshot _buffer, bool _bRedo);
}
