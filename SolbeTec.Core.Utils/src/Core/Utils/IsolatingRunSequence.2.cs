/*
 * Groups character entries into one list with start and end directional values; the list starts
 * empty and both values start as Unknown.
 */
using System.Collections.Generic;

namespace SolbeTec.Core.Utils
{
	internal class IsolatingRunSequence
	{
		internal List<CharacterInformation> CharacterInfos;
		internal eBidirectionalData StartOfSequence;
		internal eBidirectionalData EndOfSequence;
		
		internal IsolatingRunSequence()
		{
			CharacterInfos = new List<CharacterInformation>();
			StartOfSequence = eBidirectionalData.Unknown;
			EndOfSequence = eBidirectionalData.Unknown;
		}
	}
}
