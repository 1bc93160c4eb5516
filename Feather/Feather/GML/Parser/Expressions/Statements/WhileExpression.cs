/*
 * Represents a while loop as a node made of an optional condition and an optional body. Equality
 * and hashing cover both parts on top of the base node.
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
    /// WhileExpression
    /// </summary>
    public sealed class WhileExpression : Expression
    {
        public Expression Conditional { get; }
        public Expression Body { get; }

        #region Constructors

        /// <summary>
        /// The condition and the body may both be null. The token starts the node.
        /// </summary>
        public WhileExpression([NotNull] Token token, [CanBeNull] Expression conditional, [CanBeNull] Expression body) : base(token)
        {
            Conditional = conditional;
            Body = body;
        }

        public WhileExpression([NotNull] WhileExpression expression, [CanBeNull] Expression conditional, [CanBeNull] Expression body) : base(expression)
        {
            Conditional = conditional;
            Body = body;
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
            if (!(other is WhileExpression expression)) return false;
            // Compares the condition and the body before the base node state.
            return Equals(Conditional, expression.Conditional)
                   && Equals(Body, expression.Body)
                   && base.NodeEquals(other);
        }

        /// <inheritdoc />
        [Pure]
        public override int GetHashCode()
        {
            // Mixes the base, the condition and the body in that order, and a missing part adds 0.
            // For example, base 2, condition 3 and no body give ((2 × 397) ^ 3) × 397 = 793 × 397
            // = 314821.
            unchecked
            {
                // ReSharper disable NonReadonlyMemberInGetHashCode
                return ((base.GetHashCode() * 397) ^ (Conditional != null ? Conditional.GetHashCode() : 0)) * 397 ^ (Body != null ? Body.GetHashCode() : 0);
                // ReSharper enable NonReadonlyMemberInGetHashCode
            }
        }
    }
}
