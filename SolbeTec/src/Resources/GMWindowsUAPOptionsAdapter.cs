/*
 * Options adapter kept only as a marked deprecated option type.
 */
namespace SolbeTec.Resources
{
    [DeprecatedOption]
    public class GMWindowsUAPOptionsAdapter : GMOptionsAdapter
    {
        public GMWindowsUAPOptionsAdapter(ResourceBase _res) : base(_res) { }
    }
}
