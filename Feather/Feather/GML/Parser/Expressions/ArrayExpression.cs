/*
 * Represents an indexing expression: a Left node followed by one or two index expressions, kept as
 * an immutable syntax node. Its span runs from Left's start to an end token fixed at construction.
 * Equality compares the indexed node, both indices and the separating comma, recursing into child
 * nodes through NodeEquals.
 */
using System.Diagnostics;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Expressions
{
    public sealed class ArrayExpression : Expression
    {
        /// <summary>
        /// Left can be a <see cref="IdentifierExpression"/> or a <see cref="CallExpression"/>.
        /// </summary>
        public Expression Left { get; }
        /// <summary>
        /// IndexY and IndexXCommaToken may be null. Both the equality check and the hash code below
        /// accept null members.
        /// </summary>
        public Expression IndexX { get; }
        public Expression IndexY { get; }
        public Token IndexXCommaToken { get; }

        /// <summary>
        /// The span begins at Left's start token rather than at this node's Token, and it is null
        /// when Left is null.
        /// </summary>
        public override Token StartToken => Left?.StartToken; 
        public override Token EndToken { get; }

        public ArrayExpression(Token token, Token endToken, Expression left, Expression xIndex, Expression yIndex, Token indexXCommaToken) : base(token)
        {
            Left = left;
            IndexX = xIndex;
            IndexY = yIndex;
            IndexXCommaToken = indexXCommaToken;
            EndToken = endToken;
        }

        /// <summary>
        /// Copies every token field of an existing node, including its end token, while taking new
        /// children from the arguments. A caller can use it to rebuild the node with rewritten
        /// parts.
        /// </summary>
        public ArrayExpression(ArrayExpression expression, Expression left, Expression indexX, Expression indexY, Token indexXCommaToken)
            : base(expression)
        {
            Left = left;
            IndexX = indexX;
            IndexY = indexY;
            IndexXCommaToken = indexXCommaToken;
            EndToken = expression.EndToken;
        }

        [DebuggerStepThrough]
        public override T Accept<T>(IExpressionVisitor<T> visitor)
        {
            return visitor.Visit(this);
        }

        public override bool NodeEquals(Expression other)
        {
            if (ReferenceEquals(this, other)) return true;
            if (!(other is ArrayExpression index)) return false;
            return Equals(Left, index.Left) && Equals(IndexX, index.IndexX) && Equals(IndexY, index.IndexY) && Equals(IndexXCommaToken, index.IndexXCommaToken) && base.NodeEquals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = base.GetHashCode();
                // Each member is mixed in turn as hash * 397 XOR member hash, with null members
                // contributing 0, and unchecked lets the multiplication wrap. IndexXCommaToken is
                // compared in NodeEquals but not mixed in here. Equal nodes still hash alike
                // because every member that is hashed is also compared.
                hashCode = (hashCode * 397) ^ (EndToken != null ? EndToken.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Left != null ? Left.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (IndexX != null ? IndexX.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (IndexY != null ? IndexY.GetHashCode() : 0);
                return hashCode;
            }
        }
    }
}
