/*
 * Represents a return statement as a node whose start is the keyword token and whose Body is the
 * optional returned expression.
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
    /// ReturnExpression
    /// </summary>
    public sealed class ReturnExpression : Expression
    {
        public Expression Body { get; }

        /// <summary>
        /// Ends at the last token of the returned expression, or at the keyword itself for a bare
        /// return.
        /// </summary>
        public override Token EndToken => Body?.EndToken ?? StartToken;

        #region Constructors

        public ReturnExpression([NotNull] Token token, [CanBeNull] Expression body) : base(token)
        {
            Body = body;
        }

        /// <summary>
        /// Builds from an existing return node through the base constructor, with a new body.
        /// </summary>
        public ReturnExpression([NotNull] ReturnExpression expression, [CanBeNull] Expression body) : base(expression)
        {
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
        public override bool NodeEquals([CanBeNull] Expression other)
        {
            if (this == other) return true;
            if (!(other is ReturnExpression expression)) return false;
            // The other node must be a ReturnExpression with an equal body, and then the base
            // comparison decides.
            return Equals(Body, expression.Body) && base.NodeEquals(other);
        }

        /// <inheritdoc />
        [Pure]
        public override int GetHashCode()
        {
            unchecked
            {
                // ReSharper disable NonReadonlyMemberInGetHashCode
                int hashCode = base.GetHashCode();
                // A missing body adds 0, so a bare return hashes as the base hash times 397.
                hashCode = (hashCode * 397) ^ (Body != null ? Body.GetHashCode() : 0);
                // ReSharper enable NonReadonlyMemberInGetHashCode
                return hashCode;
            }
        }
    }
}
