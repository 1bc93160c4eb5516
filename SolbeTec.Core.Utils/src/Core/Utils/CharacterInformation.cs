/*
 * Holds one character with its index, an embedding level starting at zero and directional data
 * starting as Unknown.
 */
using System.Diagnostics;

namespace SolbeTec.Core.Utils
{
	[DebuggerDisplay("{Character} {DirectionalData} {OriginalIndex} ({EmbeddingLevel})")]
	internal class CharacterInformation
	{
		internal int EmbeddingLevel;
		internal char Character;
		internal eBidirectionalData DirectionalData;
		internal int OriginalIndex;
		internal int StringIndex;
		
		internal CharacterInformation(char _chr, int _originalIndex)
		{
			Character = _chr;
			OriginalIndex = _originalIndex;
			// Both indexes start equal to the given position.
			StringIndex = _originalIndex;
			EmbeddingLevel = 0;
			DirectionalData = eBidirectionalData.Unknown;
		}
	}
}
