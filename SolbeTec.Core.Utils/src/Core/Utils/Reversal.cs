/*
 * Records a start and end index, stored as given, with the embedding level they belong to.
 */
namespace SolbeTec.Core.Utils;

internal class Reversal
{
    internal int StartIndex;
    internal int EndIndex;
    internal int EmbeddingLevel;

    internal Reversal(int _start, int _end, int _embeddingLevel)
    {
        StartIndex = _start;
        EndIndex = _end;
        EmbeddingLevel = _embeddingLevel;
    }
}
