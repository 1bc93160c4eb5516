#pragma warning disable CS0282

namespace FendaRen.Text;

/// <summary>
/// Leaves the text as is; it only records a position that marks where IME candidate edits begin.
/// </summary>
public sealed class MarkImeTextBoundaryOp : TextEditOp
{
    public int Pos
    {
        get;
        private set;
    }

    public MarkImeTextBoundaryOp(int _line, int _pos) : base(_line, false)
    {
        Pos = _pos;
    }

    public override TextPos GetEndPos()
    {
        return new TextPos(Line, Pos);
    }

    public override TextPos GetStartPos()
    {
        return new TextPos(Line, Pos);
    }

    public override void Execute(TextBuffer.TextSnapshot _buffer, bool _bRedo)
    {
        // Dummy to be used to detect all the partial updates from an IME candidate
    }
}
