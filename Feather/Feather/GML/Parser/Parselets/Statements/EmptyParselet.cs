/*
 * Wraps the given token in an empty node without reading any further tokens.
 */
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Parselets.Statements;

internal sealed class EmptyParselet : IPrefixStatementParselet
{
    public Expression Parse(Parser parser, Token token)
    {
        return new EmptyExpression(token);
    }
}
