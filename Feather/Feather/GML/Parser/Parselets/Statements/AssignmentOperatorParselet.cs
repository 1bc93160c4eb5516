/*
 * Turns an assignment operator found after an already parsed left side into a binary node whose
 * operator is the token's own type, with the right side parsed at precedence 0.
 */
using System;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Parselets.Statements
{
    /// <summary>
    /// Parses any infix assignment operator expressions.
    /// </summary>
    public sealed class AssignmentOperatorParselet : IInfixStatementParselet
    {
        public Expression Parse(Parser parser, Expression left, Token token)
        {
            var right = parser.ParseExpression(0, true);

            return new BinaryOperatorExpression(token, left, token.Type, right);
        }
    }
}
