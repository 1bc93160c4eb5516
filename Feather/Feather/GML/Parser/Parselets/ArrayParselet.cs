/*
 * Parses an indexed access after an expression: an optional first index, an optional second index
 * after a comma, then the closing square bracket, building an ArrayExpression.
 */
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;

namespace DalroMex.Feather.GML.Parser.Parselets
{
    internal sealed class ArrayParselet : IInfixExpressionParselet
    {
        public int Precedence => 17;

        public Expression Parse(Parser parser, Expression left, Token token)
        {
            Expression indexExpr = null;
            Expression secindexExpr = null;
            
            // A ']' that follows at once leaves the index null, so "a[]" parses with no index
            // expression.
            if(!parser.Match(TokenType.RightSquare))
                indexExpr = parser.ParseExpression();
            
            var comma = parser.MatchAndTakeToken(TokenType.Comma);
            if(comma != null)
            {
                secindexExpr = parser.ParseExpression();
            }

            var leftT = parser.Take(TokenType.RightSquare);
            return new ArrayExpression(token, leftT, left, indexExpr, secindexExpr, comma);
        }
    }
}
