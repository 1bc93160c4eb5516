/*
 * A plain data holder pairing a tab index and a dock container with float proportions keyed by
 * int.
 */
using System.Collections.Generic;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.Plugins.MiscPlugins.Debugger
{
    class ProportionInfo
    {
        public int Tab;
        public IDockContainer dock;
        public Dictionary<int, float> Proportions;
    }

}
