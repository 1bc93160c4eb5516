/*
 * Node for a continue statement with no state of its own beyond the base token. Visitors dispatch
 * by type, and equality is a type check plus the base comparison.
 */
using System.Diagnostics;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Expressions.Statements
{
	public sealed class ContinueExpression : Expression
	{

		public ContinueExpression(Token token)
			: base(token)
		{
		}

		public ContinueExpression(ContinueExpression expression)
			: base(expression)
		{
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

			// Only another ContinueExpression can be equal.
			if (other is not ContinueExpression)
				return false;

			return base.NodeEquals(other);
		}
	}

}
