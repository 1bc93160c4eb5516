/*
 * Parses the ? and : of a conditional after the condition has already been parsed as left. Both
 * branches are read at precedence 0 with a colon between them, and the parselet reports precedence
 * 2 to the parser.
 */
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Parselets;

internal sealed class TernaryParselet : IInfixExpressionParselet
{
    public int Precedence => 2;

    public Expression Parse(Parser parser, Expression left, Token token)
    {
        var expressionTrue = parser.ParseExpression(0, true);

        var colonToken = parser.Take(TokenType.Colon);

        var expressionFalse = parser.ParseExpression(0, true);

        return new TernaryExpression(token, colonToken, left, expressionTrue, expressionFalse);
    }
}
