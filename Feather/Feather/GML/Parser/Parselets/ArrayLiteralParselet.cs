/*
 * Parses an array literal after its opening bracket. It collects comma-separated item expressions
 * and their comma tokens until a closing square bracket or the end of the stream, then takes the
 * closing bracket.
 */
using System.Collections.Generic;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;

namespace DalroMex.Feather.GML.Parser.Parselets
{
    /// <summary>
    /// Represents a parselet capable of parsing array literals.
    /// </summary>
    internal sealed class ArrayLiteralParselet : IPrefixExpressionParselet
    {
        public Expression Parse(Parser parser, Token token)
        {
            var items = new List<Expression>();
            var commaList = new List<Token>();
            while(!parser.Match(TokenType.RightSquare) && !parser.Match(TokenType.EndOfStream))
            {
                items.Add(parser.ParseExpression());
                // Stopping here lets the last item go without a comma. A literal such as "[1, 2,]"
                // still ends cleanly, because the loop test sees the bracket after the trailing
                // comma.
                if(parser.Match(TokenType.RightSquare))
                    break;

                var comma = parser.Take(TokenType.Comma);
                if(comma != null)
                    commaList.Add(comma);
            }

            var leftT = parser.Take(TokenType.RightSquare);
            return new ArrayLiteralExpression(token, leftT, items, commaList);
        }
    }
}
