/*
 * Pairs an integer character value with an open-or-closed marker character.
 */
namespace SolbeTec.Core.Utils
{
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
}
