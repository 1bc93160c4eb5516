/*
 * Options adapter kept only as a marked deprecated option type.
 */
namespace SolbeTec.Resources
{
    [DeprecatedOption]
    public class GMXBoxOneOptionsAdapter : GMOptionsAdapter
    {
        public GMXBoxOneOptionsAdapter(ResourceBase _res) : base(_res) { }
    }
}
