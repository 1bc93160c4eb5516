/*
 * Parses a struct literal after its opening brace: comma-separated key, colon, value entries up to
 * the right brace. A bad key is recorded as a lint error and parsing goes on. An empty literal
 * gives an empty definition list.
 */
using System;
using System.Collections.Generic;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Visitors;
using DalroMex.Feather.Utility;

namespace DalroMex.Feather.GML.Parser.Parselets;

internal sealed class StructLiteralParselet : IPrefixExpressionParselet
{
    public Expression Parse(Parser parser, Token token)
    {
        var definitions = new List<StructLiteralExpression.Definition>();
        if (!parser.Match(TokenType.RightBrace))
        {
            Token commaToken;
            do
            {
                // Allows a trailing comma: in { a: 1, } the loop exits here instead of reading
                // another key.
                if (parser.Match(TokenType.RightBrace))
                {
                    break;
                }

                var identifier = parser.MatchAndTakeToken(TokenType.Identifier);
                // Allowing: "{{ hello: "world" }}"
                identifier ??= parser.MatchAndTakeToken(TokenType.String);
                if (identifier == null)
                {
                    // Any other token is consumed as the key and an error is logged, so one bad
                    // key does not stop the rest of the entries from parsing.
                    identifier = parser.Take();
                    parser.LintMessages.Add(LintType.Error, identifier, "GM1100", "Expected 'Identifier' or 'String' but found {1} instead.", identifier.Type.GetDescription(), identifier);
                }

                var colon = parser.Take(TokenType.Colon);

                var valueExpression = parser.ParseExpression(0, false);

                commaToken = parser.MatchAndTakeToken(TokenType.Comma);

                definitions.Add(new StructLiteralExpression.Definition(identifier!, colon, valueExpression, commaToken));
            } while (commaToken != null);
        }

        var rightBrace = parser.Take(TokenType.RightBrace);

        // The opening brace is the token that started this parselet.
        return new StructLiteralExpression(token, definitions)
        {
            LeftBraceToken = token,
            RightBraceToken = rightBrace
        };
    }
}
