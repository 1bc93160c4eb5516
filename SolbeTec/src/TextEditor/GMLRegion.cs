/*
 * Marks a span of GML syntax with a start node, an end node that can be set later, and a
 * description.
 */
namespace SolbeTec.TextEditor
{
    public class GMLRegion
    {
        public YYGMLAstNode Start { get; private set; }
        public YYGMLAstNode End { get; set; }
        public string Description { get; private set; }

        public GMLRegion(YYGMLAstNode _start, string _description)
        {
            Start = _start;
            Description = _description;
        }
    }
}
