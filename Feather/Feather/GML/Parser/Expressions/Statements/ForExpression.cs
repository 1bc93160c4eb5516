/*
 * Node for a for loop with four parts (initializer, condition, step statement and body) plus three
 * semicolon tokens tied to those parts. Both constructors take every part explicitly, so a rewrite
 * must pass the semicolon tokens through itself; only base data comes from the source node.
 * Equality checks all seven parts and the base, while the hash folds only the four expressions.
 * That still makes equal nodes hash alike.
 */
using System;
using System.Diagnostics;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Expressions.Statements
{
	public sealed class ForExpression : Expression
	{
		public Expression Initializer { get; }
		public Expression Conditional { get; }
		public Expression Statement { get; }
		public Expression Body { get; }

		public Token InitializerSemicolonToken { get; }
		public Token ConditionalSemicolonToken { get; }
		public Token StatementSemicolonToken { get; }

		/// <summary>
		/// Parameter order differs from the property layout. The four expressions come first
		/// (initializer, condition, statement, body), then the semicolon tokens in the same order.
		/// </summary>
		public ForExpression(Token token, Expression initializer, Expression conditional, Expression statement, Expression body, Token initializerSemicolonToken, Token conditionalSemicolonToken, Token statementSemicolonToken)
			: base(token)
		{
			this.Initializer = initializer;
			this.Conditional = conditional;
			this.Statement = statement;
			this.Body = body;
			this.InitializerSemicolonToken = initializerSemicolonToken;
			this.ConditionalSemicolonToken = conditionalSemicolonToken;
			this.StatementSemicolonToken = statementSemicolonToken;
		}

		/// <summary>
		/// Unlike the do-until copy, nothing but base data is taken from the source node; passing
		/// null for a semicolon token drops it.
		/// </summary>
		public ForExpression(ForExpression expression, Expression initializer, Expression conditional, Expression statement, Expression body, Token initializerSemicolonToken, Token conditionalSemicolonToken, Token statementSemicolonToken)
	: base(expression)
		{
			this.Initializer = initializer;
			this.Conditional = conditional;
			this.Statement = statement;
			this.Body = body;
			this.InitializerSemicolonToken = initializerSemicolonToken;
			this.ConditionalSemicolonToken = conditionalSemicolonToken;
			this.StatementSemicolonToken = statementSemicolonToken;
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

			if (other is not ForExpression forExpr)
				return false;

			return Equals(this.Initializer, forExpr.Initializer)
				&& Equals(this.Conditional, forExpr.Conditional)
				&& Equals(this.Statement, forExpr.Statement)
				&& Equals(this.Body, forExpr.Body)
				&& Token.Equals(this.InitializerSemicolonToken, forExpr.InitializerSemicolonToken)
				&& Token.Equals(this.ConditionalSemicolonToken, forExpr.ConditionalSemicolonToken)
				&& Token.Equals(this.StatementSemicolonToken, forExpr.StatementSemicolonToken)
				&& base.NodeEquals(other);
		}

		public override int GetHashCode()
		{
			var hashCode = base.GetHashCode();
			// Null parts fold in 0. The semicolon tokens are left out, which is consistent because
			// two equal nodes already agree on these four expressions.
			hashCode = (hashCode * 397) ^ (Initializer != null ? Initializer.GetHashCode() : 0);
			hashCode = (hashCode * 397) ^ (Conditional != null ? Conditional.GetHashCode() : 0);
			hashCode = (hashCode * 397) ^ (Statement != null ? Statement.GetHashCode() : 0);
			hashCode = (hashCode * 397) ^ (Body != null ? Body.GetHashCode() : 0);
			return hashCode;
		}
	}
}
