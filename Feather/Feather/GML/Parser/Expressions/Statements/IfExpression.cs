/*
 * Node for an if statement that holds the condition, the then branch, the else branch, and the
 * else and then tokens. It ends where the else branch ends, or where the then branch ends when
 * there is no else. The second constructor swaps in a new condition and branches but keeps both
 * tokens from the source.
 */
using System.Diagnostics;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Expressions.Statements
{
	public sealed class IfExpression : Expression
	{
		public Expression Conditional { get; }

		public Expression Then { get; }

		public Expression Else { get; }

		public Token ElseToken { get; }
		public Token ThenToken { get; }

		/// <summary>
		/// Falls back to Then when Else is null, and yields null when both are null.
		/// </summary>
		public override Token EndToken => Else?.EndToken ?? Then?.EndToken;

		public IfExpression(Token token, Token elseToken, Token thenToken, Expression conditional, Expression thenExpression, Expression elseExpression)
			: base(token)
		{
			this.Conditional = conditional;
			this.Then = thenExpression;
			this.Else = elseExpression;
			this.ElseToken = elseToken;
			this.ThenToken = thenToken;
		}

		public IfExpression(IfExpression expression, Expression conditional, Expression then, Expression @else)
			: base(expression)
		{
			this.Conditional = conditional;
			this.Then = then;
			this.Else = @else;
			// Both keyword tokens come from the source node, so only the expressions can change in
			// a rewrite.
			this.ElseToken = expression.ElseToken;
			this.ThenToken = expression.ThenToken;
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

			if (other is not IfExpression ternary)
				return false;

			return Equals(this.Conditional, ternary.Conditional)
				&& Equals(this.Then, ternary.Then)
				&& Equals(this.Else, ternary.Else)
				&& Token.Equals(this.ElseToken, ternary.ElseToken)
				&& Token.Equals(this.ThenToken, ternary.ThenToken)
				&& base.NodeEquals(other);
		}

		public override int GetHashCode()
		{
			var hashCode = base.GetHashCode();
			// Folds all five parts in order, using 0 for each null part, so an if without an else
			// still hashes consistently.
			hashCode = (hashCode * 397) ^ (Conditional != null ? Conditional.GetHashCode() : 0);
			hashCode = (hashCode * 397) ^ (Then != null ? Then.GetHashCode() : 0);
			hashCode = (hashCode * 397) ^ (Else != null ? Else.GetHashCode() : 0);
			hashCode = (hashCode * 397) ^ (ElseToken != null ? ElseToken.GetHashCode() : 0);
			hashCode = (hashCode * 397) ^ (ThenToken != null ? ThenToken.GetHashCode() : 0);
			return hashCode;
		}
	}
}
