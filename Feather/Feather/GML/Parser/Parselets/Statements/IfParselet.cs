/*
 * Parses an if statement: the condition at precedence 0, an optional then keyword and the then
 * block. An else block is read only when an else token follows; otherwise elseToken and elseBody
 * stay null.
 */
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Parselets.Statements;

internal sealed class IfParselet : IPrefixStatementParselet
{
    public Expression Parse(Parser parser, Token token)
    {
        var condition = parser.ParseExpression(0, true);

        var thenToken = parser.MatchAndTakeToken(TokenType.Then);

        var thenBody = parser.ParseBlock(false);

        Expression? elseBody = null;
        var elseToken = parser.MatchAndTakeToken(TokenType.Else);
        if (elseToken != null)
        {
            elseBody = parser.ParseBlock(false);
        }

        return new IfExpression(token, elseToken, thenToken, condition, thenBody, elseBody);
    }
}
