/*
 * Parses a try block, then an optional catch clause and an optional finally clause, in that order.
 * Any clause that is missing leaves its tokens and body null. All three blocks are read with
 * ParseBlock(true).
 */
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Parselets.Statements;

internal sealed class TryCatchFinallyParselet : IPrefixStatementParselet
{
    public Expression Parse(Parser parser, Token token)
    {
        var tryExpression = parser.ParseBlock(true);

        Token? catchLeftParenToken = null;
        Token? catchRightParenToken = null;
        Token? catchParameterToken = null;
        Expression? catchStatement = null;
        var catchToken = parser.MatchAndTakeToken(TokenType.Catch);
        // A catch clause is an identifier in parentheses followed by a block.
        if (catchToken != null)
        {
            catchLeftParenToken = parser.Take(TokenType.LeftParen);

            catchParameterToken = parser.Take(TokenType.Identifier);

            catchRightParenToken = parser.Take(TokenType.RightParen);

            catchStatement = parser.ParseBlock(true);
        }

        Expression? finallyStatements = null;
        var finallyToken = parser.MatchAndTakeToken(TokenType.Finally);
        if (finallyToken != null)
        {
            finallyStatements = parser.ParseBlock(true);
        }

        // The paren tokens stored on the node belong to the catch clause, so both are null when
        // there is no catch.
        return new TryCatchFinallyExpression(token, tryExpression, catchToken, catchParameterToken, catchStatement, finallyToken, finallyStatements)
        {
            LeftParenToken = catchLeftParenToken,
            RightParenToken = catchRightParenToken
        };
    }
}
