/*
 * Parses a repeat loop: a count expression at precedence 0, then the block it repeats, and builds
 * a node from the two.
 */
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Parselets.Statements;

internal sealed class RepeatParselet : IPrefixStatementParselet
{
    public Expression Parse(Parser parser, Token token)
    {
        var expression = parser.ParseExpression(0, true);

        var statement = parser.ParseBlock(false);

        return new RepeatExpression(token, expression, statement);
    }
}
