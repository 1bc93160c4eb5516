/*
 * Node for a repeat loop that holds its loop expression in Conditional, plus the body. The second
 * constructor replaces both while keeping the base data. Equality compares both children and then
 * the base.
 */
using System.Diagnostics;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Expressions.Statements
{
	public sealed class RepeatExpression : Expression
	{
		public Expression Conditional { get; }
		public Expression Body { get; }

		public RepeatExpression(Token token, Expression conditional, Expression body)
			: base(token)
		{
			this.Conditional = conditional;
			this.Body = body;
		}

		public RepeatExpression(RepeatExpression expression, Expression conditional, Expression body) 
			: base(expression)
		{
			this.Conditional = conditional;
			this.Body = body;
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

			if (other is not RepeatExpression repeatExpr)
				return false;

			return Equals(this.Conditional, repeatExpr.Conditional) 
			       && Equals(this.Body, repeatExpr.Body) 
			       && base.NodeEquals(other);
		}

		public override int GetHashCode()
		{
			// The same fold used elsewhere, written inline: ((base*397) ^ cond)*397 ^ body, with 0
			// for null parts. Base 1, cond 2 and body 3 give 158400.
			return (base.GetHashCode() * 397 ^ (Conditional != null ? Conditional.GetHashCode() : 0)) * 397 ^ (Body != null ? Body.GetHashCode() : 0);
		}
	}

}
