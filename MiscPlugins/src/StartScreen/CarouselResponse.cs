/*
 * Mirrors one element of the start-screen JSON array; its snake_case names match the keys
 * CarouselManager copies into each CarouselSlide.
 */
using System.Runtime.Serialization;

namespace SolbeTec.Plugins.MiscPlugins.StartScreen
{
    [DataContract]
    public class CarouselResponse
    {        
        [DataMember]
        public string image_url { get; set; }
        [DataMember]
        public string link { get; set; }
        [DataMember]
        public string subscription_type { get; set; }
        [DataMember]
        public string title { get; set; }
    }
}
