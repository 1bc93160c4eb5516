/*
 * Node for a sequence of child expressions, with or without braces around them. Its span comes
 * from the brace tokens when they exist, and otherwise from its first and last children. Visitors
 * reach it through Accept, and both equality and hashing walk the child list in order.
 */
using System.Collections.Generic;
using System.Diagnostics;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Expressions
{
	public sealed class ScriptExpression : Expression
	{
		public IReadOnlyList<Expression> Expressions { get; }

		public override Token StartToken
		{
			get
			{
				// A braced script starts at its opening brace. An unbraced script with no children
				// has no start token, so it yields null.
				if (LeftBraceToken is not null)
					return LeftBraceToken;
				if (Expressions is null || Expressions.Count == 0)
					return null;
				return Expressions[0].StartToken;
			}
		}

		public override Token EndToken
		{
			get
			{
				if (RightBraceToken is not null)
					return RightBraceToken;
				if (Expressions is null || Expressions.Count == 0)
					return null;

				// The index-from-end operator picks the last child, whose end token closes an
				// unbraced script.
				var last = Expressions[^1];
				return last.EndToken;
			}
		}

		public ScriptExpression(Token token, IReadOnlyList<Expression> expressions)
			: base(token)
		{
			this.Expressions = expressions;
		}

		public ScriptExpression(ScriptExpression expression, IReadOnlyList<Expression> expressions) 
			: base(expression)
		{
			this.Expressions = expressions;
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

			if (other is not ScriptExpression expr)
				return false;

			return CollectionEquals(this.Expressions, expr.Expressions) && base.NodeEquals(other);
		}

		public override int GetHashCode()
		{
			var hashCode = base.GetHashCode();
			// Folds each child hash in order as hash*397 ^ child. With base hash 1, children
			// hashing 2 then 3 give 158400, while 3 then 2 give 158004, so child order changes the
			// hash.
			for (int i = 0; i < this.Expressions.Count; i++)
			{
				var expression = this.Expressions[i];
				hashCode = (hashCode * 397) ^ expression.GetHashCode();
			}

			return hashCode;
		}
	}
}
