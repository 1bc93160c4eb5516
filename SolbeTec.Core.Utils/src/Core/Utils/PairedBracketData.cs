/*
 * Stores a paired character as an int code plus a one-char open/closed marker.
 */
namespace SolbeTec.Core.Utils;

internal class PairedBracketData
{
    internal int PairedChar;
    internal char OpenClosed;

    internal PairedBracketData(int _pairedChr, char _openClosed)
    {
        PairedChar = _pairedChr;
        OpenClosed = _openClosed;
    }
}
