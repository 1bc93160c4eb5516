/*
 * Node for a do-until loop that holds the body, the stop condition and the until keyword token.
 * The second constructor takes a new condition and body but carries the source node's until token
 * over. Equality and hashing both cover the condition, the body and that token.
 */
using System.Diagnostics;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Expressions.Statements
{
	public sealed class DoUntilExpression : Expression
	{
		public Expression Conditional { get; }

		public Expression Body { get; }

		public Token UntilToken { get; }

		/// <summary>
		/// Note the argument order: the until token and the condition come before the body.
		/// </summary>
		public DoUntilExpression(Token token, Token untilToken, Expression conditional, Expression body)
			: base(token)
		{
			this.Conditional = conditional;
			this.Body = body;
			this.UntilToken = untilToken;
		}

		public DoUntilExpression(DoUntilExpression expression, Expression conditional, Expression body)
			: base(expression)
		{
			this.Conditional = conditional;
			this.Body = body;
			// The keyword is reused from the source rather than passed in, so rewriting the
			// children keeps the original until token.
			this.UntilToken = expression.UntilToken;
		}

		[DebuggerStepThrough]
		public override T Accept<T>(IExpressionVisitor<T> visitor)
		{
			return visitor.Visit(this);
		}

		public override bool NodeEquals(Expression other)
		{
			if (ReferenceEquals(this, other))
				return true;

			if (other is not DoUntilExpression doUntil)
				return false;

			return Equals(this.Conditional, doUntil.Conditional)
				&& Equals(this.Body, doUntil.Body)
				&& Token.Equals(this.UntilToken, doUntil.UntilToken)
				&& base.NodeEquals(other);
		}

		public override int GetHashCode()
		{
			var hashCode = base.GetHashCode();
			// Each null part folds in 0, so a missing condition, body or token still adds a fixed
			// value to the hash.
			hashCode = (hashCode * 397) ^ (Conditional != null ? Conditional.GetHashCode() : 0);
			hashCode = (hashCode * 397) ^ (Body != null ? Body.GetHashCode() : 0);
			hashCode = (hashCode * 397) ^ (UntilToken != null ? UntilToken.GetHashCode() : 0);
			return hashCode;
		}
	}

}
