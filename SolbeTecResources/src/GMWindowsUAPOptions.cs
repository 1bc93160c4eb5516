/*
 * An options resource that adds no settings and reports itself deprecated.
 */
using Newtonsoft.Json.Linq;

namespace SolbeTec.Resources
{
    public class GMWindowsUAPOptions : GMOptionsBase
    {      
        public override bool IsDeprecated => true;
    }
}
