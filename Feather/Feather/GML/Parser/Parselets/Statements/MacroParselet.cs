/*
 * Parses a macro definition: a name, or a prefix, a colon and then a name. After that it collects
 * the raw tokens that make up the macro's value without parsing them.
 */
using System;
using System.Collections.Generic;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Parselets.Statements;

internal sealed class MacroParselet : IPrefixStatementParselet
{
    public Expression Parse(Parser parser, Token token)
    {
        Token? prefixToken;
        Token nameToken = parser.Take(TokenType.Identifier);

        var colonToken = parser.MatchAndTakeToken(TokenType.Colon);
        // With a colon present, the first identifier was the prefix and the real name comes after
        // it, as in P:NAME.
        if (colonToken != null)
        {
            prefixToken = nameToken;
            nameToken = parser.Take(TokenType.Identifier);
        }
        else
        {
            prefixToken = null;
        }

        var remainder = new List<Token>(4);
        while (true)
        {
            // Takes tokens one by one until a macro terminator or end of stream. That last token
            // is consumed but not stored, so for NAME 1 + 2 the remainder holds 1, +, 2.
            var valueToken = parser.Take();
            if (valueToken.Type == TokenType.MacroTerminator || valueToken.Type == TokenType.EndOfStream)
            {
                break;
            }

            remainder.Add(valueToken);
        }

        return new MacroExpression(token, prefixToken, colonToken, nameToken, remainder);
    }
}
