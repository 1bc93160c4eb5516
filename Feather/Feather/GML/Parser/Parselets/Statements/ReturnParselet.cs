/*
 * Parses a return statement, whose value is optional.
 */
using System;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Parselets.Statements;

internal sealed class ReturnParselet : IPrefixStatementParselet
{
    public Expression Parse(Parser parser, Token token)
    {
        Expression? valueExpression;

        // A value is parsed only when the next token cannot end the statement or an enclosing
        // group. After ;, ), ], } or end of stream the value is null and the token is left for the
        // caller.
        switch (parser.Peek().Type)
        {
            case TokenType.Semicolon:
            case TokenType.RightParen:
            case TokenType.RightSquare:
            case TokenType.RightBrace:
            case TokenType.EndOfStream:
                valueExpression = null;
                break;
            default:
                valueExpression = parser.ParseExpression(0, true);
                break;
        }

        return new ReturnExpression(token, valueExpression);
    }
}
