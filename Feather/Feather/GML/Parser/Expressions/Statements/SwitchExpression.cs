/*
 * Models a switch statement as a node that holds the tested expression and an ordered list of
 * branches. Each Branch pairs its case labels with a body. Each label is a BranchConditional
 * holding a case token, a colon token and an optional case expression. Equality walks the
 * conditional, the branches, the labels and their tokens, and hashing folds the same parts in list
 * order.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Diagnostics;

using DalroMex.Feather.GML;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;
using JetBrains.Annotations;

#endregion

namespace DalroMex.Feather.GML.Parser.Expressions.Statements
{
    /// <summary>
    /// SwitchExpression
    /// </summary>
    public sealed class SwitchExpression : Expression
    {
        public Expression Conditional { get; }
        public IReadOnlyList<Branch> Branches { get; }

        #region Constructors

        /// <summary>
        /// Conditional may be null, while the branch list and its items are expected to be
        /// non-null. The list is stored as given.
        /// </summary>
        public SwitchExpression([NotNull] Token token, [CanBeNull] Expression conditional, [NotNull, ItemNotNull] IReadOnlyList<Branch> branches) : base(token)
        {
            Conditional = conditional;
            Branches = branches;
        }

        public SwitchExpression([NotNull] SwitchExpression expression, [CanBeNull] Expression conditional, [NotNull, ItemNotNull] IReadOnlyList<Branch> branches) : base(expression)
        {
            Conditional = conditional;
            Branches = branches;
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
            if (!(other is SwitchExpression expression)) return false;
            // Compares the whole branch lists through CollectionEquals, then the base node state.
            return Equals(Conditional, expression.Conditional)
                   && CollectionEquals(Branches, expression.Branches)
                   && base.NodeEquals(other);
        }

        /// <inheritdoc />
        [Pure]
        public override int GetHashCode()
        {
            unchecked
            {
                // ReSharper disable NonReadonlyMemberInGetHashCode
                var hashCode = base.GetHashCode();
                hashCode = (hashCode * 397) ^ (Conditional != null ? Conditional.GetHashCode() : 0);
                // Each step multiplies before mixing in the next branch, so the same branches in
                // another order usually give a different hash.
                foreach (var branch in Branches)
                {
                    hashCode = (hashCode * 397) ^ branch.GetHashCode();
                }
                // ReSharper enable NonReadonlyMemberInGetHashCode
                return hashCode;
            }
        }

        /// <summary>
        /// Branch
        /// </summary>
        public sealed class Branch
        {
            public IReadOnlyList<BranchConditional> Conditionals { get; }
            public Expression Body { get; }

            #region Constructors

            /// <summary>
            /// Throws ArgumentNullException for a null label list or body. Items inside the list
            /// may be null.
            /// </summary>
            public Branch([NotNull, ItemCanBeNull] IReadOnlyList<BranchConditional> conditionals, [NotNull] Expression body)
            {
                Conditionals = conditionals ?? throw new ArgumentNullException(nameof(conditionals));
                Body = body ?? throw new ArgumentNullException(nameof(body));
            }

            #endregion

            /// <inheritdoc />
            public override bool Equals(object obj)
            {
                if (ReferenceEquals(this, obj)) return true;
                if (!(obj is Branch branch)) return false;
                // Labels must match as lists, and bodies must match through Expression.Equals.
                return CollectionEquals(Conditionals, branch.Conditionals)
                       && Expression.Equals(Body, branch.Body);
            }

            /// <inheritdoc />
            public override int GetHashCode()
            {
                unchecked
                {
                    // ReSharper disable NonReadonlyMemberInGetHashCode
                    int hash = Body.GetHashCode();
                    for (int i = 0; i < Conditionals.Count; i++)
                    {
                        // A null label hashes as 892 instead of 0, so a null entry still changes
                        // the hash. With a body hash of 5 and one null label, the result is (5 ×
                        // 397) ^ 892 = 1985 ^ 892 = 1213.
                        hash = (hash * 397) ^ (Conditionals[i]?.GetHashCode() ?? 892);
                    }
                    // ReSharper enable NonReadonlyMemberInGetHashCode
                    return hash;
                }
            }
        }

        public sealed class BranchConditional
        {
            public Token CaseToken { get; }
            public Token ColonToken { get; }
            public Expression Expression { get; }

            #region Constructors

            /// <summary>
            /// The case and colon tokens are checked for null. The expression may be null.
            /// </summary>
            public BranchConditional([NotNull] Token caseToken, [CanBeNull] Expression expression, [NotNull] Token colonToken)
            {
                CaseToken = caseToken ?? throw new ArgumentNullException(nameof(caseToken));
                Expression = expression;
                ColonToken = colonToken ?? throw new ArgumentNullException(nameof(colonToken));
            }

            #endregion

            /// <inheritdoc />
            public override bool Equals(object obj)
            {
                if (ReferenceEquals(this, obj)) return true;
                if (!(obj is BranchConditional conditional)) return false;
                // All three parts must match, with tokens compared by content through
                // Token.Equals, so labels at different source positions are not equal.
                return Token.Equals(CaseToken, conditional.CaseToken)
                       && Token.Equals(ColonToken, conditional.ColonToken)
                       && Expressions.Expression.Equals(Expression, conditional.Expression);
            }

            /// <inheritdoc />
            public override int GetHashCode()
            {
                // HashCode.Combine mixes the three parts. Its results differ between process runs,
                // so these hashes are not stable enough to store.
                return HashCode.Combine(CaseToken, ColonToken, Expression);
            }
        }
    }
}
