using DalroMex.Feather;
using DalroMex.Feather.GML.Parser.Expressions;
using OmniSharp.Extensions.LanguageServer.Protocol.Document;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using System;
using Range = OmniSharp.Extensions.LanguageServer.Protocol.Models.Range;

namespace GameMakerLanguageServer
{
    /// <summary>
    /// Emits tokens only for the identifiers that overlap the requested range. Positions are
    /// converted to 1-based to match the parser's tokens.
    /// </summary>
    internal class SemanticTokensRangeVisitor : SemanticTokensVisitor
    {
        int startLine;
        int startCol;
        int endLine;
        int endCol;

        public SemanticTokensRangeVisitor(ResourceContext ctx, Range range, SemanticTokensBuilder builder) : base(ctx, builder)
        {
            startLine = range.Start.Line + 1;
            startCol = range.Start.Character + 1;
            endLine = range.End.Line + 1;
            endCol = range.End.Character + 1;
        }

        /// <summary>
        /// Skips whole blocks whose lines lie completely outside the range, which prunes the walk.
        /// </summary>
        public override int Visit(BlockExpression e) => e.StartToken.Line <= endLine && e.EndToken.Line >= startLine ? base.Visit(e) : 0;

        public override int Visit(IdentifierExpression e)
        {
            if (RangeCheck(e))
                if (GetTokenKind(e.Token) is SemanticInfo kind)
                    Push(e.Token, kind);

            return 0;
        }

        /// <summary>
        /// Check if the range intersects with the token.
        /// </summary>
        /// <remarks>
        /// This methods assumes that all tokens only exist on one line. Which is enough for semantic tokens.
        /// Honestly, code splits should happen on token boundaries, but we don't resolve the spliting right now.
        /// </remarks>
        /// <param name="e"></param>
        /// <returns></returns>
        bool RangeCheck(IdentifierExpression e)
        {
            var line = e.StartToken.Line;
            // Lines strictly between the ends always overlap. The first and last lines are checked
            // by column below.
            if (line > startLine && line < endLine) return true;
            // On the start line the token has to end after startCol. A token at column 3 with
            // length 4 reaches column 7 and overlaps a start at column 5.
            if ((line == startLine && e.StartToken.Column + e.StartToken.Value.Length > startCol)) return true;
            // On the end line the token has to begin before endCol. When the range is a single
            // line, matching either check is enough.
            if ((line == endLine && e.StartToken.Column < endCol)) return true;
            return false;
        }
    }
}
