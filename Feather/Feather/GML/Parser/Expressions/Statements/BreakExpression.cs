/*
 * Node for a break statement that carries only its own token. Equality reduces to a type check
 * plus the base comparison.
 */
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Expressions.Statements
{
	public sealed class BreakExpression : Expression
	{
		public BreakExpression(Token token)
			: base(token)
		{
		}

		public BreakExpression(BreakExpression expression) 
			: base(expression)
		{
		}

		public override T Accept<T>(IExpressionVisitor<T> visitor)
		{
			return visitor.Visit(this);
		}

		public override bool NodeEquals(Expression other)
		{
			if (ReferenceEquals(this, other))
				return true;
			// Any other node type is unequal here before the base comparison runs, even when the
			// tokens match.
			if (other is not BreakExpression)
				return false;

			return base.NodeEquals(other);
		}
	}

}
