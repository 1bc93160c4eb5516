/*
 * Holds the element expressions of a literal list and the comma tokens between them as one
 * immutable node. The start is this node's Token and the end is a token given at construction.
 * Equality compares elements structurally and commas by value, then checks the shared token
 * fields.
 */
using System.Collections.Generic;
using System.Diagnostics;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Expressions
{
    public sealed class ArrayLiteralExpression : Expression
    {
        public IReadOnlyList<Expression> Expressions { get; }
        public IReadOnlyList<Token> CommaTokens { get; }
        public override Token EndToken { get; }

        public ArrayLiteralExpression(Token token, Token endToken, IReadOnlyList<Expression> expressions, IReadOnlyList<Token> commaTokens) : base(token)
        {
            Expressions = expressions;
            CommaTokens = commaTokens;
            EndToken = endToken;
        }

        /// <summary>
        /// Keeps the source node's token fields and end token but replaces the elements and commas.
        /// </summary>
        public ArrayLiteralExpression(ArrayLiteralExpression expression, IReadOnlyList<Expression> expressions, IReadOnlyList<Token> commaTokens)
            : base(expression)
        {
            Expressions = expressions;
            CommaTokens = commaTokens;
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
            if (!(other is ArrayLiteralExpression arrayExpr)) return false;
            // Both lists must have the same count. Elements are compared pairwise through
            // Expression.Equals, so nested nodes are compared as whole trees.
            return CollectionEquals(Expressions, arrayExpr.Expressions) && CollectionEquals(CommaTokens, arrayExpr.CommaTokens) && base.NodeEquals(other); 
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = base.GetHashCode();
                // Expressions and each element must be non-null here, because Count and
                // GetHashCode are read without checks, and comma tokens are left out. Example: a
                // base hash of 1, an end token hash of 0 and one element hash of 5 give
                // ((1*397)^0)*397^5 = 157609^5 = 157612.
                hashCode = (hashCode * 397) ^ (EndToken != null ? EndToken.GetHashCode() : 0);
                for (var i = 0; i < Expressions.Count; i++)
                {
                    var expression = Expressions[i];
                    hashCode = (hashCode * 397) ^ expression.GetHashCode();
                }
                return hashCode;
            }
        }
    }
}
