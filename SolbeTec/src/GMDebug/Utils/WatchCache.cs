/*
 * Holds the name of one watched variable, serialized as a data-contract member named "var".
 */
using System.Runtime.Serialization;

namespace SolbeTec.GMDebug.Utils
{
    [DataContract]
    internal struct WatchCache
    {
        [DataMember(Name = "var")]
        public string VariableName;

        public WatchCache(string _name)
        {
            VariableName = _name;
        }
    }
}
