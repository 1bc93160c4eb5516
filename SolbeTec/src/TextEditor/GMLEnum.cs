/*
 * Groups an enum's syntax-tree node with a dictionary from each entry name to its node; the
 * dictionary is stored as passed, not copied.
 */
using System.Collections.Generic;

namespace SolbeTec.TextEditor
{
    class GMLEnum
    {
        internal YYGMLAstNode m_node;
        internal Dictionary<string, YYGMLAstNode> m_entries;

        internal GMLEnum(YYGMLAstNode _node, Dictionary<string, YYGMLAstNode> _enums)
        {
            m_node = _node;
            m_entries = _enums;
        }
    }
}
