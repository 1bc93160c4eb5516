/*
 * Records a start index, an end index and an embedding level given at construction.
 */
namespace SolbeTec.Core.Utils
{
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
}
