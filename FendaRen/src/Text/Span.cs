/*
 * Range of one line in a text: Start and Length exclude the terminator, whose length
 * LineFeedLength holds.
 */
namespace FendaRen.Text;

public struct Span
{
    public int Start { get; }
    public int Length { get; }
    public int LineFeedLength { get; }
    public int End => Start + Length;

    public Span(int start, int length, int lineFeedLength)
    {
        Start = start;
        Length = length;
        LineFeedLength = lineFeedLength;
    }
}
