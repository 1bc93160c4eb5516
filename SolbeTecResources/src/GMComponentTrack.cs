/*
 * A base-track subtype that adds no state or behaviour of its own.
 */
using System.Runtime.Serialization;

namespace SolbeTec.Resources
{
    [DataContract]
    public class GMComponentTrack : GMBaseTrack
    {
        public GMComponentTrack()
        {
            
        }
    }
}
