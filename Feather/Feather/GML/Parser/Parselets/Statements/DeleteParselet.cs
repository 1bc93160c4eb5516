/*
 * Parses the whole expression after the delete keyword at precedence 0 and wraps it as the operand
 * of a delete node.
 */
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Parselets.Statements;

internal sealed class DeleteParselet : IPrefixExpressionParselet
{
    public Expression Parse(Parser parser, Token token)
    {
        var valueExpression = parser.ParseExpression(0, true);

        return new DeleteExpression(token, valueExpression);
    }
}
