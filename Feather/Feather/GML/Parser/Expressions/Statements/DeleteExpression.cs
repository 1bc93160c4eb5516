/*
 * Node for a delete statement that wraps the single operand being deleted. The second constructor
 * keeps the source node's base data but takes a new operand, so a rewritten child can be attached
 * without rebuilding the rest.
 */
using System.Diagnostics;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Expressions.Statements
{
	public sealed class DeleteExpression : Expression
	{
		public Expression Expression { get; }

		public DeleteExpression(Token token, Expression expression)
			: base(token)
		{
			this.Expression = expression;
		}

		public DeleteExpression(DeleteExpression expression, Expression delExpression) 
			: base(expression)
		{
			this.Expression = delExpression;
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

			if (other is not DeleteExpression del)
				return false;

			// The operand is compared first, and the base comparison runs only when the operands
			// match.
			return Expression.Equals(this.Expression, del.Expression) && base.NodeEquals(other);
		}
	}

}
