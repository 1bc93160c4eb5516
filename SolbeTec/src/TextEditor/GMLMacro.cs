/*
 * Wraps a macro's syntax-tree node, fixed once constructed, alongside a Current node that any
 * caller may reassign.
 */
using SolbeTec.Core.Documents;
using SolbeTec.Core.JIT.gml;
using SolbeTec.Core.References;
using SolbeTec.Core.Utils;
using SolbeTec.Expressions;

namespace SolbeTec.TextEditor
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
