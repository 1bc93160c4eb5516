/*
 * Node for a struct literal: an ordered list of Definition entries, each holding a key token,
 * colon, value expression and trailing comma. The literal ends at the closing brace token.
 * Equality compares the definition lists and the base, and the hash folds each definition in
 * order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Expressions
{
	public sealed class StructLiteralExpression : Expression
	{
		/// <summary>
		/// Equals covers key, colon, value and comma, but GetHashCode uses only key and value.
		/// Equal definitions therefore still hash alike.
		/// </summary>
		public sealed class Definition
		{
			public string Key
			{
				get => KeyToken?.Value;
				// The setter writes into the key token itself, so every holder of that token sees
				// the renamed key.
				set => KeyToken.Value = value;
			}
			public Token KeyToken { get; }
			public Token Colon { get; }
			public Expression Value { get; }
			public Token Comma { get; }

			public Definition(Token key, Token colon, Expression value, Token comma)
			{
				this.KeyToken = key;
				this.Colon = colon;
				this.Value = value;
				this.Comma = comma;
			}

			public override bool Equals(object obj)
			{
				if (ReferenceEquals(this, obj))
					return true;
				if (obj is not Definition def)
					return false;

				return Token.Equals(this.KeyToken, def.KeyToken)
					&& Token.Equals(this.Colon, def.Colon)
					&& Expression.Equals(this.Value, def.Value)
					&& Token.Equals(this.Comma, def.Comma);
			}

			public override int GetHashCode()
			{
				// A null key or value contributes 0. Key hash 2 and value hash 3 combine to
				// (2*397) ^ 3 = 793.
				return ((KeyToken != null ? KeyToken.GetHashCode() : 0) * 397) ^
					(Value != null ? Value.GetHashCode() : 0);
			}
		}

		public IReadOnlyList<Definition> Definitions { get; }


		public override Token EndToken => RightBraceToken;

		public StructLiteralExpression(Token token, IReadOnlyList<Definition> definitions)
			: base(token)
		{
			this.Definitions = definitions;
		}

		/// <summary>
		/// Accepts any Expression as the source of base data, not only another struct literal.
		/// </summary>
		public StructLiteralExpression(Expression expression, IReadOnlyList<Definition> definitions)
			: base(expression)
		{
			this.Definitions = definitions;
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

			if (other is not StructLiteralExpression expr)
				return false;

			return CollectionEquals(this.Definitions, expr.Definitions) && base.NodeEquals(other);
		}

		public override int GetHashCode()
		{
			int hashCode = base.GetHashCode();
			// Folds each definition as hash*397 ^ definition, in list order.
			for (int i = 0; i < this.Definitions.Count; i++)
			{
				var expression = this.Definitions[i];
				hashCode = (hashCode * 397) ^ expression.GetHashCode();
			}

			return hashCode;
		}
	}

}
