/*
 * Records a region's start node and description at construction; End and DontAdd stay settable
 * afterwards.
 */
namespace SolbeTec.GMLParserLibrary
{
    public class GMLRegion
    {
        public YYGMLAstNode Start { get; private set; }
        public YYGMLAstNode End { get; set; }
        public string Description { get; private set; }
        public bool DontAdd { get; set; }

        public GMLRegion(YYGMLAstNode _start, string _description)
        {
            Start = _start;
            Description = _description;
        }
    }
}
