/*
 * Options set that carries no values of its own and reports itself deprecated.
 */
using System.CodeDom.Compiler;
using Newtonsoft.Json.Converters;

namespace SolbeTec.Resources
{
    public class GMXBoxOneOptions : GMOptionsBase
    {
        public override bool IsDeprecated => true;
    }
}
