/*
 * Parses a var statement as a list of declarators, each an identifier with an optional assign
 * token and value.
 */
using System.Collections.Generic;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Parselets.Statements;

internal sealed class VarParselet : IPrefixStatementParselet
{
    public Expression Parse(Parser parser, Token token)
    {
        var declarations = new List<VarExpression.Declaration>();
        Token? commaToken;
        // A comma after a declarator means another one follows. For var a = 1, b; this gives two
        // declarations, and the second has a null value and a null assign token.
        do
        {
            var identifierToken = parser.Take(TokenType.Identifier);

            Expression? valueExpression = null;
            var assignToken = parser.MatchAndTakeToken(TokenType.Assign);
            if (assignToken != null)
            {
                valueExpression = parser.ParseExpression(0, false);
            }

            commaToken = parser.MatchAndTakeToken(TokenType.Comma);

            declarations.Add(new VarExpression.Declaration(identifierToken, assignToken, valueExpression, commaToken));
        } while (commaToken != null);

        return new VarExpression(token, declarations);
    }
}
