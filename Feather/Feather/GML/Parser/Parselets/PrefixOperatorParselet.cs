/*
 * Parses a prefix operator and its operand, folding a minus sign directly attached to a number
 * literal into a negative number.
 */
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;

namespace DalroMex.Feather.GML.Parser.Parselets
{
    /// <summary>
    /// Represents a parselet capable of parsing prefix operator expressions.
    /// </summary>
    internal sealed class PrefixOperatorParselet : IPrefixExpressionParselet
    {
        private readonly int precedence;

        public PrefixOperatorParselet(int precedence)
        {
            this.precedence = precedence;
        }

        public Expression Parse(Parser parser, Token token)
        {
            var right = parser.ParseExpression(precedence);
            // This folding happens only when no whitespace precedes the number. "-5" becomes a
            // NumberExpression of -5 whose token text is "-5", while "- 5" stays a prefix operator
            // node.
            if(token.Type == TokenType.Subtract && right is NumberExpression num && string.IsNullOrEmpty(num.Token.Whitespace))
            {
                token.Value = '-' + num.Token.Value;
                return new NumberExpression(token, -num.Value);
            }
            return new PrefixOperatorExpression(token, token.Type, right);
        }
    }
}
