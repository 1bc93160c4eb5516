/*
 * Groups a sequence of expressions, optionally enclosed in braces, into one node. When braces are
 * present they bound the span. Otherwise the span is taken from the first and last contained
 * expressions, and an empty braceless block has no start or end token.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Expressions
{
    public sealed class BlockExpression : Expression
    {
        public IReadOnlyList<Expression> Expressions { get; }

        public override Token StartToken
        {
            get
            {
                if (LeftBraceToken != null)
                    return LeftBraceToken;
                if (Expressions.Count == 0)
                    return null;
                var firstExpr = Expressions[0];
                return firstExpr.LeftBraceToken ?? firstExpr.StartToken;
            }
        }

        public override Token EndToken {
            get
            {
                if (RightBraceToken != null)
                    return RightBraceToken;
                if (Expressions.Count == 0)
                    return null;
                // Example: a braceless block holding x = 1; and y = 2; ends at the semicolon of
                // the second statement, when that statement carries its semicolon and no braces.
                var lastExpr = Expressions[Expressions.Count - 1];
                return lastExpr.RightBraceToken ?? lastExpr.TerminatingSemicolon ?? lastExpr.EndToken;
            } 
        }

        /// <summary>
        /// Both constructors reject a null list, so the span and hash code can read Count without a
        /// check.
        /// </summary>
        public BlockExpression(Token token, IReadOnlyList<Expression> expressions)
            : base(token)
        {
            Expressions = expressions ?? throw new ArgumentNullException(nameof(expressions));
        }

        public BlockExpression(BlockExpression expression, IReadOnlyList<Expression> expressions)
            : base(expression)
        {
            Expressions = expressions ?? throw new ArgumentNullException(nameof(expressions));
        }

        [DebuggerStepThrough]
        public override T Accept<T>(IExpressionVisitor<T> visitor)
        {
            return visitor.Visit(this);
        }

        public override bool NodeEquals(Expression other)
        {
            if (ReferenceEquals(this, other)) return true;
            if (!(other is BlockExpression block)) return false;
            // Contained expressions are compared pairwise, in order, and recursively.
            return CollectionEquals(Expressions, block.Expressions) && base.NodeEquals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = base.GetHashCode();
                // The same expressions in a different order hash differently because each step
                // multiplies before mixing. Each element must be non-null.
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
