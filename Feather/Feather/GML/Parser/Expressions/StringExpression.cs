/*
 * Node for a string whose text is read straight from its token. It adds no fields, so equality
 * relies on the base comparison.
 */
using System.Diagnostics;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Expressions
{
	[DebuggerDisplay("String '{Value}'")]
	public sealed class StringExpression : Expression
	{
		public string Value => Token.Value;
		/// <summary>
		/// True only for double- or single-quoted literal token types; any other token type backing
		/// this node reports false.
		/// </summary>
		public bool IsLiteral => Token.Type is TokenType.LiteralStringDouble or TokenType.LiteralStringSingle;


		public StringExpression(Token token)
			: base(token)
		{
		}

		public StringExpression(StringExpression expression)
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
			if (other is not StringExpression)
				return false;
			return base.NodeEquals(other);
		}
	}

}
