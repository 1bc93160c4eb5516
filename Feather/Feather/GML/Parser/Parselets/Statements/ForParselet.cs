/*
 * Parses a for header of initializer, condition and iterator separated by semicolons, then parses
 * the loop body. Any of the three parts may be left out and then stays null. The initializer is
 * read as a statement, the condition as an expression and the iterator as a block.
 */
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Parselets.Statements;

internal sealed class ForParselet : IPrefixStatementParselet
{
    public Expression Parse(Parser parser, Token token)
    {
        var leftParenToken = parser.Take(TokenType.LeftParen);

        Expression? initializer = null;
        if (!parser.Match(TokenType.Semicolon))
        {
            initializer = parser.ParseStatement(false);
        }

        var semicolon1Token = parser.Take(TokenType.Semicolon);

        Expression? conditional = null;
        if (!parser.Match(TokenType.Semicolon))
        {
            conditional = parser.ParseExpression(0, true);
        }

        var semicolon2Token = parser.Take(TokenType.Semicolon);

        Expression? iterator = null;
        // The iterator is skipped when a semicolon or the right paren comes right after the second
        // semicolon, as in for (i = 0; i < n;).
        if (!parser.Match(TokenType.Semicolon) && !parser.Match(TokenType.RightParen))
        {
            iterator = parser.ParseBlock(false);
        }

        // A semicolon after the iterator is accepted and kept if present; otherwise
        // semicolon3Token is null.
        var semicolon3Token = parser.MatchAndTakeToken(TokenType.Semicolon);

        var rightParenToken = parser.Take(TokenType.RightParen);

        var statement = parser.ParseBlock(false);

        return new ForExpression(token, initializer, conditional, iterator, statement, semicolon1Token, semicolon2Token, semicolon3Token)
        {
            LeftParenToken = leftParenToken,
            RightParenToken = rightParenToken
        };
    }
}
