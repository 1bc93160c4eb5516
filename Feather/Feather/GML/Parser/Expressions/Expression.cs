/*
 * Defines the abstract base of every syntax node. It holds the token the node came from, optional
 * grouping, brace and terminating semicolon tokens, and a start and end token that subclasses
 * override to describe their span. Equality is structural: the static Equals handles nulls and
 * delegates to the virtual NodeEquals, which subclasses extend with their children before calling
 * this base check. CollectionEquals compares child lists element by element, and GetHashCode mixes
 * the token fields that subclass hashes build on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Expressions
{
    public abstract class Expression
    {
        /// <summary>
        /// The <see cref="Lexer.Token"/> represented by this <see cref="Expression"/>.
        /// </summary>
        public Token Token { get; protected set; }

        /// <summary>
        /// The left parenthesis <see cref="Token"/> if the expression is grouped.
        /// </summary>
        /// <seealso cref="IsGrouped"/>
        public Token LeftParenToken { get; set; }

        /// <summary>
        /// The right parenthesis <see cref="Token"/> if the expression is grouped.
        /// </summary>
        /// <seealso cref="IsGrouped"/>
        public Token RightParenToken { get; set; }

        /// <summary>
        /// Returns <c>true</c> if the expression is encased between parentheses, otherwise <c>false</c>.
        /// </summary>
        public bool IsGrouped => LeftParenToken != null && RightParenToken != null;

        /// <summary>
        /// Several subclasses prefer these brace tokens over their own tokens when computing
        /// StartToken and EndToken, so setting a brace widens the reported span.
        /// </summary>
        public Token LeftBraceToken { get; set; }
        public Token RightBraceToken { get; set; }

        /// <summary>
        /// If the <see cref="Expression"/> is a statement, then this should contain the terminating semicolon as a <see cref="Token"/>.
        /// </summary>
        /// <seealso cref="IsSemicolonTerminated"/>
        public Token TerminatingSemicolon { get; set; }
        
        /// <summary>
        /// Returns <c>true</c> if the <see cref="Expression"/> is a statement and terminated using a semicolon.
        /// </summary>
        public bool IsSemicolonTerminated => TerminatingSemicolon != null;

        /// <summary>
        /// By default the span is the single Token. Several subclasses override both members to
        /// cover their children or braces.
        /// </summary>
        public virtual Token StartToken => Token;
        public virtual Token EndToken => Token;

        protected Expression(Token token)
        {
            Token = token;
        }

        /// <summary>
        /// Copies every token field of the given node, so a subclass copy constructor only has to
        /// set its own members. The Token objects are shared with the source, not cloned.
        /// </summary>
        protected Expression(Expression expression)
        {
            if (expression == null)
                throw new ArgumentNullException(nameof(expression));
            
            Token = expression.Token;
            LeftParenToken = expression.LeftParenToken;
            RightParenToken = expression.RightParenToken;
            LeftBraceToken = expression.LeftBraceToken;
            RightBraceToken = expression.RightBraceToken;
            TerminatingSemicolon = expression.TerminatingSemicolon;
        }

        [DebuggerStepThrough]
        public abstract T Accept<T>(IExpressionVisitor<T> visitor);

        /// <summary>
        /// Compares all stored token fields and also the computed StartToken and EndToken. Two
        /// nodes with identical stored tokens but spans derived from different children are
        /// therefore unequal.
        /// </summary>
        public virtual bool NodeEquals(Expression other)
        {
            if (ReferenceEquals(this, other)) return true;
            if (other == null) return false;
            return Equals(Token, other.Token) &&
                Equals(LeftParenToken, other.LeftParenToken) &&
                    Equals(RightParenToken, other.RightParenToken) &&
                    Equals(LeftBraceToken, other.LeftBraceToken) &&
                    Equals(RightBraceToken, other.RightBraceToken) &&
                    Equals(TerminatingSemicolon, other.TerminatingSemicolon) &&
                    Equals(StartToken, other.StartToken) &&
                    Equals(EndToken, other.EndToken);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Starts from the Token hash and mixes in each optional token as hash * 397 XOR
                // its hash, with null contributing 0. Unchecked lets the multiplication wrap on
                // overflow.
                var hashCode = (Token != null ? Token.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (LeftParenToken != null ? LeftParenToken.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (RightParenToken != null ? RightParenToken.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (LeftBraceToken != null ? LeftBraceToken.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (RightBraceToken != null ? RightBraceToken.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (TerminatingSemicolon != null ? TerminatingSemicolon.GetHashCode() : 0);
                return hashCode;
            }
        }

        /// <summary>
        /// Hides object.Equals for Expression arguments, so calls like Equals(child, otherChild) in
        /// subclasses resolve here and recurse through NodeEquals. Two nulls are equal, but a
        /// single null is not.
        /// </summary>
        public static bool Equals(Expression a, Expression b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (a == null) return false;
            if (b == null) return false;
            return a.NodeEquals(b);
        }

        /// <summary>
        /// Takes IReadOnlyList&lt;object&gt;, so any list of reference types can be passed through
        /// covariance. The same reference or two nulls count as equal, and differing counts fail
        /// before any element is read.
        /// </summary>
        internal static bool CollectionEquals(IReadOnlyList<object> a, IReadOnlyList<object> b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (a == null) return false;
            if (b == null) return false;
            if (a.Count != b.Count) return false;

            // Only when both lists hold expressions are elements compared structurally through
            // NodeEquals. Any other list, such as tokens or parameters, falls back to each
            // element's own Equals. Example: two lists that each hold a distinct but identical
            // number node are equal here, whereas object.Equals on those nodes compares references
            // and would fail.
            if (a is IReadOnlyList<Expression> l0 && b is IReadOnlyList<Expression> l1)
            {
                for (var i = 0; i < l0.Count; i++)
                {
                    if (!Equals(l0[i], l1[i]))
                        return false;
                }
            }
            else
            {
                for (var i = 0; i < a.Count; i++)
                {
                    if (!object.Equals(a[i], b[i]))
                        return false;
                }
            }
            
            return true;
        }
    }
}
