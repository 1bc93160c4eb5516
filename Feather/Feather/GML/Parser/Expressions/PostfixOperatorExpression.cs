/*
 * Represents a postfix operation applied to an operand node. Its start and end are not overridden,
 * so the span is its own token.
 */
using System.Diagnostics;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Expressions
{
    public sealed class PostfixOperatorExpression : Expression
    {
        public TokenType Operation { get; }

        public Expression Left { get; }

        public PostfixOperatorExpression(Token token, TokenType operation, Expression left)
            : base(token)
        {
            Operation = operation;
            Left = left;
        }

        /// <summary>
        /// Keeps the source's token fields and operation and replaces only the operand, so a
        /// rewrite through this constructor cannot change the operation.
        /// </summary>
        public PostfixOperatorExpression(PostfixOperatorExpression expression, Expression left)
            : base(expression)
        {
            Left = left;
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
            if (!(other is PostfixOperatorExpression postOpExpr)) return false;
            // Operation is compared directly and also enters the hash code.
            return Operation == postOpExpr.Operation && Equals(Left, postOpExpr.Left) && base.NodeEquals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = base.GetHashCode();
                // Node types are not part of the hash, so a postfix and a prefix node with the
                // same tokens, operation and operand hash alike. They still never compare equal,
                // because of the type check in NodeEquals.
                hashCode = (hashCode * 397) ^ Operation.GetHashCode();
                hashCode = (hashCode * 397) ^ (Left != null ? Left.GetHashCode() : 0);
                return hashCode;
            }
        }
    }
}
