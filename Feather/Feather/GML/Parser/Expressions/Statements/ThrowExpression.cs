/*
 * Represents a throw statement as a node whose Expression is the optional thrown value. Its
 * equality adds that value to the base node comparison.
 */
#region Using Directives

using System.Diagnostics;

using DalroMex.Feather.GML;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;
using JetBrains.Annotations;

#endregion

namespace DalroMex.Feather.GML.Parser.Expressions.Statements
{
    /// <summary>
    /// ThrowExpression
    /// </summary>
    public sealed class ThrowExpression : Expression
    {
        public Expression Expression { get; }

        #region Constructors

        public ThrowExpression([NotNull] Token token, [CanBeNull] Expression expression) : base(token)
        {
            Expression = expression;
        }

        /// <summary>
        /// Accepts any Expression as the base source, not only a ThrowExpression, and stores
        /// throwExpression as the thrown value.
        /// </summary>
        public ThrowExpression([NotNull] Expression expression, [CanBeNull] Expression throwExpression) : base(expression)
        {
            Expression = throwExpression;
        }

        #endregion

        /// <inheritdoc />
        [DebuggerStepThrough]
        public override T Accept<T>(IExpressionVisitor<T> visitor)
        {
            return visitor.Visit(this);
        }

        /// <inheritdoc />
        [Pure]
        public override bool NodeEquals(Expression other)
        {
            if (this == other) return true;
            if (!(other is ThrowExpression expression)) return false;
            // Compares the thrown values first, then the base node state. GetHashCode is not
            // overridden here, so the base class hash applies.
            return Equals(Expression, expression.Expression)
                   && base.NodeEquals(other);
        }
    }
}
