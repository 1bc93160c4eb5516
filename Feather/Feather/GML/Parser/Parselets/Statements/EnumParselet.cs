/*
 * Parses an enum declaration: a name, a left brace, then comma-separated members, each an
 * identifier with an optional assign token and value, and then the right brace. An empty body
 * skips the loop, so the declaration list is empty.
 */
using System.Collections.Generic;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Parselets.Statements;

internal sealed class EnumParselet : IPrefixStatementParselet
{
    public Expression Parse(Parser parser, Token token)
    {
        var declarations = new List<EnumExpression.Declaration>();

        var nameToken = parser.Take(TokenType.Identifier);
        var leftBraceToken = parser.Take(TokenType.LeftBrace);
        if (!parser.Match(TokenType.RightBrace))
        {
            Token commaToken;
            do
            {
                // Lets a trailing comma close the list. In enum E { A, B, } the comma after B
                // keeps the loop going, and this check exits before another identifier is read.
                if (parser.Match(TokenType.RightBrace))
                {
                    break;
                }

                var identifierToken = parser.Take(TokenType.Identifier);

                // When no assign token follows the name, the value expression stays null.
                var assignToken = parser.MatchAndTakeToken(TokenType.Assign);

                var expression = assignToken != null
                    ? parser.ParseExpression(0, false)
                    : null;

                commaToken = parser.MatchAndTakeToken(TokenType.Comma);

                declarations.Add(new EnumExpression.Declaration(identifierToken, assignToken, expression, commaToken));
            } while (commaToken != null);
        }

        var rightBraceToken = parser.Take(TokenType.RightBrace);

        return new EnumExpression(token, nameToken, declarations)
        {
            LeftBraceToken = leftBraceToken,
            RightBraceToken = rightBraceToken
        };
    }
}
