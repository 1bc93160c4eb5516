/*
 * A plain tree node with a name, a value string and child nodes, shown by SetupDataNodeGrid.
 */
using System.Collections.Generic;

namespace SolbeTec.Plugins.MiscPlugins.Debugger.Utils
{
    class DataNode
    {
        public string Name;
        public string Value;
        public List<DataNode> Children = new List<DataNode>();

        public DataNode(string _name, string _value)
        {
            Name = _name;
            Value = _value;
        }
    }
}
