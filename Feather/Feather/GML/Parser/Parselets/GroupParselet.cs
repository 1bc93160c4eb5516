/*
 * Parses a parenthesized expression and records the parentheses on the inner expression itself
 * instead of adding a node.
 */
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;

namespace DalroMex.Feather.GML.Parser.Parselets
{
    /// <summary>
    /// Represents a parselet capable of parsing expression grouping by parenthesis.
    /// </summary>
    internal sealed class GroupParselet : IPrefixExpressionParselet
    {
        public Expression Parse(Parser parser, Token token)
        {
            var expression = parser.ParseExpression(0, true);
            if (expression.LeftParenToken == null)
            {
                expression.LeftParenToken = token;
                expression.RightParenToken = parser.Take(TokenType.RightParen);
            } else
            {
                // With nested parentheses the outer tokens absorb the inner ones. "( (x) )" ends
                // with a left token valued "( (" and a right token valued ") )", keeping every
                // bracket and its whitespace on one expression.
                var old = expression.LeftParenToken;
                expression.LeftParenToken = token;
                expression.LeftParenToken.Value += old.Whitespace;
                expression.LeftParenToken.Value += old.Value;
                var rightTok = parser.Take(TokenType.RightParen);
                expression.RightParenToken.Value += rightTok.Whitespace;
                expression.RightParenToken.Value += rightTok.Value;
            }
            return expression;
        }
    }
}
