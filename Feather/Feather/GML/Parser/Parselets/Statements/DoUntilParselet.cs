/*
 * Reads a do-until loop in source order: first the body block, then the until token, then the
 * condition at precedence 0. It builds one loop node that keeps all three parts.
 */
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Parselets.Statements;

internal sealed class DoUntilParselet : IPrefixStatementParselet
{
    public Expression Parse(Parser parser, Token token)
    {
        var body = parser.ParseBlock(false);

        var untilToken = parser.Take(TokenType.Until);

        var untilExpression = parser.ParseExpression(0, true);

        return new DoUntilExpression(token, untilToken, untilExpression, body);
    }
}
