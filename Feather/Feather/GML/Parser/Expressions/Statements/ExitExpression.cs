/*
 * Node for an exit statement holding only its own token. Visitors dispatch on the type, and
 * equality is a type check followed by the base comparison.
 */
using System.Diagnostics;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Expressions.Statements
{
	public sealed class ExitExpression : Expression
	{

		public ExitExpression(Token token)
			: base(token)
		{
		}

		public ExitExpression(ExitExpression expression)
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

			// Only another ExitExpression can match.
			if (other is not ExitExpression)
				return false;

			return base.NodeEquals(other);
		}
	}

}
