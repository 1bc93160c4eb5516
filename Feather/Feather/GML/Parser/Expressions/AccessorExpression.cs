/*
 * Represents an index or struct access: the target expression, a token type naming the access
 * kind, one or two index expressions and the comma token between them. The first constructor
 * builds a node from parsed tokens. The second rebuilds a node with new children while keeping the
 * source node's access type and end token. Visitors reach it through Accept, and NodeEquals and
 * GetHashCode compare nodes by their parts.
 */
using System;
using System.Diagnostics;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Expressions;

/// <summary>
/// GML accessor expression; array index/struct accessor.
/// </summary>
public sealed class AccessorExpression : Expression
{
    /// <summary>
    /// Gets the expression to get this value from.
    /// </summary>
    public Expression Left { get; }

    /// <summary>
    /// Gets the access type.
    /// </summary>
    public TokenType Type { get; }

    /// <summary>
    /// Gets the index expression x.
    /// </summary>
    public Expression IndexX { get; }

    /// <summary>
    /// Gets the index expression y.
    /// </summary>
    public Expression? IndexY { get; }

    /// <summary>
    /// The comma token that separates IndexX from IndexY, if there is one; NodeEquals compares it
    /// as well.
    /// </summary>
    public Token? IndexXCommaToken { get; }

    /// <summary>
    /// The span starts at the target's first token, so for a[i] it begins at a rather than at this
    /// node's own token; it falls back to Token when Left is null.
    /// </summary>
    public override Token StartToken => Left?.StartToken ?? Token;
    public override Token EndToken { get; }

    public AccessorExpression(Token token, Token endToken, Expression left, TokenType type, Expression indexX, Expression? indexY, Token? indexXCommaToken)
        : base(token)
    {
        Left = left;
        Type = type;
        IndexX = indexX;
        IndexY = indexY;
        IndexXCommaToken = indexXCommaToken;
        EndToken = endToken;
    }

    /// <summary>
    /// Copies Type and EndToken from the given node and passes that node to the base, so only the
    /// children change.
    /// </summary>
    public AccessorExpression(
        AccessorExpression expression,
        Expression left,
        Expression indexX,
        Expression? indexY,
        Token? indexXCommaToken)
        : base(expression)
    {
        Left = left;
        IndexX = indexX;
        IndexY = indexY;
        IndexXCommaToken = indexXCommaToken;
        Type = expression.Type;
        EndToken = expression.EndToken;
    }

    [DebuggerStepThrough]
    public override T Accept<T>(IExpressionVisitor<T> visitor)
    {
        return visitor.Visit(this);
    }

    public override bool NodeEquals(Expression other)
    {
        if (ReferenceEquals(this, other))
        {
            return true;
        }

        if (other is not AccessorExpression otherAccessorExpression)
        {
            return false;
        }

        // Static Equals also counts two null IndexY values as equal, so two single-index accesses
        // can still match.
        return Equals(Left, otherAccessorExpression.Left) &&
               Type.Equals(otherAccessorExpression.Type) &&
               Equals(IndexX, otherAccessorExpression.IndexX) &&
               Equals(IndexY, otherAccessorExpression.IndexY) &&
               Token.Equals(IndexXCommaToken, otherAccessorExpression.IndexXCommaToken) &&
               base.NodeEquals(other);
    }

    public override int GetHashCode()
    {
        // Each part is multiplied by 397 and XORed in, and null parts add 0; unchecked lets an
        // overflow wrap instead of throwing.
        unchecked
        {
            int hashCode = base.GetHashCode();
            hashCode = (hashCode * 397) ^ (EndToken != null ? EndToken.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ (Left != null ? Left.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ Type.GetHashCode();
            hashCode = (hashCode * 397) ^ (IndexX != null ? IndexX.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ (IndexY != null ? IndexY.GetHashCode() : 0);
            return hashCode;
        }
    }
}
