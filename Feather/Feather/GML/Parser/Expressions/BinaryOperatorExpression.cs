/*
 * Represents a binary operation: an operator type between two operand nodes. The span is derived
 * from any braces and the operands. It runs from this node's left brace, or else Left's brace or
 * start, to this node's right brace, or else Right's brace, semicolon or end. Left can be replaced
 * after construction through the explicit interface member, while Right and Operator stay fixed.
 */
using System.Diagnostics;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Expressions
{
    [DebuggerDisplay("BinOp \'{Operator.ToString()}\'")]
    public sealed class BinaryOperatorExpression : Expression, IBinaryOperatorNewParseletInterop
    {
        public Expression Left { get; private set; }
        public Expression Right { get; }
        public TokenType Operator { get; }

        /// <summary>
        /// The start is this node's own left brace first, then Left's left brace, then Left's
        /// start. It is null when there is no brace and no Left.
        /// </summary>
        public override Token StartToken
        {
            get
            {
                if (LeftBraceToken != null)
                    return LeftBraceToken;
                return Left?.LeftBraceToken ?? Left?.StartToken;
            }
        }

        public override Token EndToken
        {
            // Example: for a + b; where b carries the terminating semicolon and no braces, the end
            // is that semicolon rather than b's own token.
            get
            {
                if (RightBraceToken != null)
                    return RightBraceToken;
                if (Right == null)
                    return null;
                return Right.RightBraceToken ?? Right.TerminatingSemicolon ?? Right.EndToken;
            }
        }

        public BinaryOperatorExpression(Token token, Expression left, TokenType op, Expression right)
            : base(token)
        {
            Left = left;
            Operator = op;
            Right = right;
        }

        /// <summary>
        /// Keeps the token fields of the source node but takes the operands and the operator from
        /// the arguments.
        /// </summary>
        public BinaryOperatorExpression(BinaryOperatorExpression expression, Expression left, TokenType op, Expression right)
            : base(expression)
        {
            Left = left;
            Operator = op;
            Right = right;
        }

        /// <summary>
        /// Apart from the constructors, this is the only place that writes Left. Reassigning it
        /// changes this node's StartToken, equality and hash code.
        /// </summary>
        void IBinaryOperatorNewParseletInterop.HACK_SetLeft(Expression expr)
        {
            Left = expr;
        }

        [DebuggerStepThrough]
        public override T Accept<T>(IExpressionVisitor<T> visitor)
        {
            return visitor.Visit(this);
        }

        public override bool NodeEquals(Expression other)
        {
            if (ReferenceEquals(this, other)) return true;
            if (!(other is BinaryOperatorExpression binExpr)) return false;
            // Operator is compared directly here and also enters the hash code.
            return Operator == binExpr.Operator && Equals(Left, binExpr.Left) && Equals(Right, binExpr.Right) && base.NodeEquals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = base.GetHashCode();
                hashCode = (hashCode * 397) ^ (Left != null ? Left.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Right != null ? Right.GetHashCode() : 0);
                // Operator is mixed in last. Because each step multiplies by 397 before the XOR,
                // swapping the two operands changes the hash.
                hashCode = (hashCode * 397) ^ Operator.GetHashCode();
                return hashCode;
            }
        }
    }
}
