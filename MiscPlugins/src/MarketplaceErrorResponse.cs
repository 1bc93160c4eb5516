/*
 * Data-contract type with six string members; DataContract serialization maps each one under its
 * own property name, such as public_key.
 */
using System.Runtime.Serialization;

namespace SolbeTec.Plugins.MiscPlugins
{
    [DataContract]
    public class MarketplaceErrorResponse
    {
        [DataMember] 
        public string status { get; set; }
        [DataMember]
        public string message { get; set; }
        [DataMember]
        public string email { get; set; }
        [DataMember]
        public string token { get; set; }
        [DataMember]
        public string signature { get; set; }
        [DataMember]
        public string public_key { get; set; }
    }
}
