/*
 * Holds a macro's AST node, fixed at construction, and a settable Current node.
 */
namespace SolbeTec.GMLParserLibrary
{
    public class GMLMacro
    {
        public YYGMLAstNode Macro { get; private set; }
        public YYGMLAstNode Current { get; set; }

        public GMLMacro(YYGMLAstNode _macro)
        {
            Macro = _macro;
        }
    }
}
