/*
 * Represents a prefix operation applied to an operand node on its right. Its start and end both
 * default to its own token.
 */
using System.Diagnostics;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Expressions
{
    public sealed class PrefixOperatorExpression : Expression
    {
        public TokenType Operation { get; }
        public Expression Right { get; }

        public PrefixOperatorExpression(Token token, TokenType operation, Expression right)
            : base(token)
        {
            Operation = operation;
            Right = right;
        }

        /// <summary>
        /// Replaces only the operand. The operation and all token fields come from the source node.
        /// </summary>
        public PrefixOperatorExpression(PrefixOperatorExpression expression, Expression right)
            : base(expression)
        {
            Right = right;
            Operation = expression.Operation;
        }

        [DebuggerStepThrough]
        public override T Accept<T>(IExpressionVisitor<T> visitor)
        {
            return visitor.Visit(this);
        }

        public override bool NodeEquals(Expression other)
        {
            if (ReferenceEquals(this, other)) return true;
            if (!(other is PrefixOperatorExpression preOpExpr)) return false;
            // Operation is compared directly and also enters the hash code.
            return Operation == preOpExpr.Operation && Equals(Right, preOpExpr.Right) && base.NodeEquals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = base.GetHashCode();
                hashCode = (hashCode * 397) ^ Operation.GetHashCode();
                // A null Right contributes 0, so a node without an operand hashes from its token
                // fields and operation alone.
                hashCode = (hashCode * 397) ^ (Right != null ? Right.GetHashCode() : 0);
                return hashCode;
            }
        }
    }
}
