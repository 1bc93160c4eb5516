/*
 * Run of Length characters from column Start on one line; End is the column just past it.
 */
namespace FendaRen.Text;

public struct LineSpan
{
    public int Line { get; }
    public int Start { get; }
    public int Length { get; }
    public int End => Start + Length;

    public LineSpan(int line, int start, int length)
    {
        Line = line;
        Start = start;
        Length = length;
    }
}
