/*
 * Holds an argument's name together with its syntax-tree node; the constructor sets both fields.
 */
using SolbeTec.Core.Utils;

namespace SolbeTec.TextEditor
{
    class GMLArgument
    {
        internal string m_name;
        internal YYGMLAstNode m_node;

        internal GMLArgument(string _name, YYGMLAstNode _node)
        {
            m_name = _name;
            m_node = _node;
        }
    }
}
