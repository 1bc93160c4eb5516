/*
 * Data holder pairing a tab index and a dock container with a map from integer keys to float
 * proportions.
 */
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Tree;

namespace SolbeTec.Plugins.CorePlugins.Debugger
{
    internal class ProportionInfo
    {
        public int Tab;
        public IDockContainer dock;
        public Dictionary<int, float> Proportions;
    }
}
