/*
 * Builds a continue node from the keyword token alone and reads no further tokens, so the next
 * token is left for the caller.
 */
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Parselets.Statements;

internal sealed class ContinueParselet : IPrefixStatementParselet
{
    public Expression Parse(Parser parser, Token token)
    {
        return new ContinueExpression(token);
    }
}
