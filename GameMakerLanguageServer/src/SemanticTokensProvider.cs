using DalroMex.Feather;
using DalroMex.Feather.GML.Parser.Visitors;
using OmniSharp.Extensions.LanguageServer.Protocol.Document;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using Range = OmniSharp.Extensions.LanguageServer.Protocol.Models.Range;


namespace GameMakerLanguageServer
{
    /// <summary>
    /// Picks either a full-document or a range-limited token visitor.
    /// </summary>
    internal class SemanticTokensProvider
    {
        /// <summary>
        /// Perform syntax highlighting of a gml file.
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="range">Optional: File area that should be highlighted.</param>
        /// <returns></returns>
        public static void Populate(ResourceContext ctx, Range range, SemanticTokensBuilder builder)
        {
            if (range != null)
            {
                var _range = range; // for some reason, we were getting CS0188...
                // Tokens are pushed into builder while the tree is visited.
                ctx.Visit(new SemanticTokensRangeVisitor(ctx, _range, builder));
            }
            else
            {
                ctx.Visit(new SemanticTokensVisitor(ctx, builder));
            }
        }
    }
}
