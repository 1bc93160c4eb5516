/*
 * Represents a with statement as a node with the keyword token, an optional capture expression and
 * an optional body. The keyword token also serves as the start token. The end token is, in order
 * of preference, the body's right brace, its terminating semicolon, or its last token.
 */
#region Using Directives

using System;
using System.Diagnostics;

using DalroMex.Feather.GML;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;
using JetBrains.Annotations;

#endregion

namespace DalroMex.Feather.GML.Parser.Expressions.Statements
{
    /// <summary>
    /// WithExpression
    /// </summary>
    public sealed class WithExpression : Expression
    {
        public Token WithToken { get; }
        public Expression Capture { get; }
        public Expression Body { get; }

        public override Token StartToken => WithToken;

        public override Token EndToken
        {
            get
            {
                if (Body == null)
                {
                    // With no body, the node reports no end token at all, not even the keyword, so
                    // callers must handle null.
                    return null;
                }
                return Body.RightBraceToken ?? Body.TerminatingSemicolon ?? Body.EndToken;
            }
        }

        #region Constructors

        public WithExpression([NotNull] Token token, [CanBeNull] Expression capture, [CanBeNull] Expression body) : base(token)
        {
            WithToken = token;
            Capture = capture;
            Body = body;
        }

        public WithExpression([NotNull] WithExpression expression, [CanBeNull] Expression capture, [CanBeNull] Expression body) : base(expression)
        {
            // Carries the keyword token over from the source node and replaces the capture and the
            // body.
            WithToken = expression.WithToken;
            Capture = capture;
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
            if (!(other is WithExpression expression)) return false;
            // Compares the keyword tokens by content, along with the capture, the body and the
            // base state.
            return Token.Equals(WithToken, expression.WithToken)
                   && Equals(Capture, expression.Capture)
                   && Equals(Body, expression.Body)
                   && base.NodeEquals(other);
        }

        /// <inheritdoc />
        [Pure]
        public override int GetHashCode()
        {
            // Leaves the keyword token out of the hash. A missing capture or body adds 0 at its
            // step.
            unchecked
            {
                // ReSharper disable NonReadonlyMemberInGetHashCode
                return ((base.GetHashCode() * 397) ^ (Capture != null ? Capture.GetHashCode() : 0)) * 397 ^ (Body != null ? Body.GetHashCode() : 0);
                // ReSharper enable NonReadonlyMemberInGetHashCode
            }
        }
    }
}
