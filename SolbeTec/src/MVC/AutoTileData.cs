/*
 * Data contract whose only serialized member is a list of unsigned integer arrays.
 */
using System.Collections.Generic;

namespace SolbeTec.MVC
{
    [System.Runtime.Serialization.DataContract]
    public class AutoTileData
    {
        [System.Runtime.Serialization.DataMember]
        public List<uint[]> AutoTileDataSets;
    }
}
