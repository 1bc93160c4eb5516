/*
 * Node for a new expression that wraps the call expression after it. Its span runs from its own
 * Token to the end of that call, or covers just the Token when the call is null. The second
 * constructor keeps the base data and swaps in a new call.
 */
using System.Diagnostics;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Expressions.Statements
{
	public sealed class NewExpression : Expression
	{
		public Expression FunctionExpression { get; }

		public override Token EndToken => FunctionExpression?.EndToken ?? Token;

		public NewExpression(Token token, Expression functionExpression)
			: base(token)
		{
			this.FunctionExpression = functionExpression;
		}

		public NewExpression(NewExpression expression, Expression functionExpression) 
			: base(expression)
		{
			this.FunctionExpression = functionExpression;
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

			if (other is not NewExpression newExpr)
				return false;

			return Equals(this.FunctionExpression, newExpr.FunctionExpression) && base.NodeEquals(other);
		}

		public override int GetHashCode()
		{
			// Operator precedence makes this (base*397) ^ child, with 0 for a missing call. For
			// example, base 1 and child hash 2 give 399.
			return base.GetHashCode() * 397 ^ (FunctionExpression != null ? FunctionExpression.GetHashCode() : 0);
		}
	}
}
