using System.Diagnostics;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Expressions
{
	public sealed class TernaryExpression : Expression
	{
		public Expression Conditional { get; }

		public Expression Then { get; }

		public Expression Else { get; }

		public Token ColonToken { get; }

		/// <summary>
		/// Starts at the condition's start token because that precedes the question mark held in Token;
		/// falls back to Token when there is no condition.
		/// </summary>
		public override Token StartToken => (Conditional == null) ? Token : Conditional.StartToken;

		/// <summary>
		/// Uses the else branch's end token, and is null when the else branch is missing.
		/// </summary>
		public override Token EndToken => Else?.EndToken;

		public TernaryExpression(Token token, Token colonToken, Expression conditional, Expression thenExpression, Expression elseExpression)
			: base(token)
		{
			this.Conditional = conditional;
			this.Then = thenExpression;
			this.Else = elseExpression;
			this.ColonToken = colonToken;
		}

		/// <summary>
		/// Keeps the colon token from the source node, since only the three operands are replaced.
		/// </summary>
		public TernaryExpression(TernaryExpression expression, Expression conditional, Expression then, Expression @else)
			: base(expression)
		{
			this.Conditional = conditional;
			this.Then = then;
			this.Else = @else;
			this.ColonToken = expression.ColonToken;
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

			if (other is not TernaryExpression ternary)
				return false;

			return Equals(this.Conditional, ternary.Conditional)
				&& Equals(this.Then, ternary.Then)
				&& Equals(this.Else, ternary.Else)
				&& Token.Equals(this.ColonToken, ternary.ColonToken)
				&& base.NodeEquals(other);
		}

		public override int GetHashCode()
		{
			var hashCode = base.GetHashCode();
			// Null children contribute zero, so a missing branch still gives a stable hash.
			hashCode = (hashCode * 397) ^ (Conditional != null ? Conditional.GetHashCode() : 0);
			hashCode = (hashCode * 397) ^ (Then != null ? Then.GetHashCode() : 0);
			hashCode = (hashCode * 397) ^ (Else != null ? Else.GetHashCode() : 0);
			hashCode = (hashCode * 397) ^ (ColonToken != null ? ColonToken.GetHashCode() : 0);
			return hashCode;
		}
	}

}
