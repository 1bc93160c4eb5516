/*
 * Holds a name paired with a YYGMLAstNode, both fixed once by the constructor and read-only
 * afterward.
 */
namespace SolbeTec.GMLParserLibrary
{
    public class GMLArgument
    {
        public readonly string m_name;
        public readonly YYGMLAstNode m_node;
        public GMLArgument(string _name, YYGMLAstNode _node)
        {
            m_name = _name;
            m_node = _node;
        }
    }
}
