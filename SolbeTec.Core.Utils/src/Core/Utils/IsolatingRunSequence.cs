/*
 * Groups character information into a sequence with start and end markers; both markers begin as
 * Unknown and the list starts empty.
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
