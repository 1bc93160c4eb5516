/*
 * Builds postfix operator nodes: the operand is the expression already parsed to the left, and no
 * further tokens are read.
 */
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;

namespace DalroMex.Feather.GML.Parser.Parselets
{
    /// <summary>
    /// Represents a parselet capable of parsing postfix operator expressions.
    /// </summary>
    internal sealed class PostfixOperatorParselet : IInfixExpressionParselet
    {
        public int Precedence { get; }

        /// <summary>
        /// The precedence comes from the caller, letting one class serve operators of different
        /// binding strength.
        /// </summary>
        public PostfixOperatorParselet(int precedence)
        {
            Precedence = precedence;
        }

        public Expression Parse(Parser parser, Expression left, Token token)
        {
            return new PostfixOperatorExpression(token, token.Type, left);
        }
    }
}
