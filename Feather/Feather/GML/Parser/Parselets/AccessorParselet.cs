/*
 * Parses what follows an opening accessor token after an already parsed expression: one index, a
 * second index after a comma, then the closing square bracket. Grid accessors must have the comma
 * and second index, array accessors may have them, and any other accessor type reads only one
 * index. Every token consumed is kept on the AccessorExpression together with the accessor type.
 */
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;

namespace DalroMex.Feather.GML.Parser.Parselets
{
    /// <summary>
    /// Represents a parselet capable of parsing:
    /// <list type="bullet">
    /// <item>Accessed array element</item>
    /// <item>Accesed grid element</item>
    /// <item>Accesed list element</item>
    /// </list>
    /// </summary>
    internal sealed class AccessorParselet : IInfixExpressionParselet
    {
        public int Precedence => 17;

        public Expression Parse(Parser parser, Expression left, Token token)
        {
            // Holds the comma token between the two indices, or stays null when only one index was
            // read.
            Token toynum = null;
            var indexExpr = parser.ParseExpression();
            Expression secindexExpr = null;

            if(token.Type == TokenType.AccessorGrid)
            {
                // ds_grid[| x, y]
                toynum = parser.Take(TokenType.Comma);
                secindexExpr = parser.ParseExpression();
            }
            else if (token.Type == TokenType.AccessorArray)
            {
                // array[x, y]
                if((toynum = parser.MatchAndTakeToken(TokenType.Comma)) != null)
                {
                    secindexExpr = parser.ParseExpression();
                }
            }


            var leftToken = parser.Take(TokenType.RightSquare);


            return new AccessorExpression(token, leftToken, left, token.Type, indexExpr, secindexExpr, toynum);
        }
    }
}
