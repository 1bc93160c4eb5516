/*
 * Node for an enum declaration: a name token plus an ordered list of Declaration members. Each
 * member keeps its identifier, assign token, initializer and trailing comma. The node spans from
 * its own Token to the closing brace. Equality needs matching members, name token and base data.
 * The hash folds each member in order and then the name token.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;

using static DalroMex.Feather.GML.Parser.Expressions.Expression;

namespace DalroMex.Feather.GML.Parser.Expressions.Statements
{
	public sealed class EnumExpression : Expression
	{
		/// <summary>
		/// One enum member. All four of its parts take part in both Equals and GetHashCode, so two
		/// members match only when identifier, assign token, initializer and comma all match.
		/// </summary>
		public sealed class Declaration
		{
			public Token IdentifierToken { get; }
			public Token AssignToken { get; }
			public Expression Initializer { get; }

			public Token CommaToken { get; }

			public string Identifier
			{
				get
				{
					return IdentifierToken?.Value;
				}
				set
				{
					// Writes through to the token object, so every node holding this same token
					// sees the new identifier.
					IdentifierToken.Value = value;
				}
			}

			public Declaration(Token identifierToken, Token assignToken, Expression initializer, Token commaToken)
			{
				this.IdentifierToken = identifierToken;
				this.AssignToken = assignToken;
				this.Initializer = initializer;
				this.CommaToken = commaToken;
			}

			public override bool Equals(object obj)
			{
				if (ReferenceEquals(this, obj))
					return true;
				if (obj is not Declaration dec)
					return false;
				return Token.Equals(this.IdentifierToken, dec.IdentifierToken)
					&& Token.Equals(this.AssignToken, dec.AssignToken)
					&& Expression.Equals(this.Initializer, dec.Initializer)
					&& Token.Equals(this.CommaToken, dec.CommaToken);
			}

			public override int GetHashCode()
			{
				return HashCode.Combine(IdentifierToken, AssignToken, Initializer, CommaToken);
			}
		}

		public string Name
		{
			get
			{
				return NameToken.Value;
			}
			set
			{
				// Renames in place through the name token. The second constructor reuses the
				// source's token object, so renaming a copy also renames the node it came from.
				NameToken.Value = value;
			}
		}

		public IReadOnlyList<Declaration> Declarations { get; }

		public Token NameToken { get; }

		public override Token StartToken => Token;

		/// <summary>
		/// The enum ends at its closing brace token, not at its last member.
		/// </summary>
		public override Token EndToken => RightBraceToken;


		public EnumExpression(Token token, Token nameToken, IReadOnlyList<Declaration> declarations)
			: base(token)
		{
			this.NameToken = nameToken;
			this.Declarations = declarations;
		}

		public EnumExpression(EnumExpression expression, IReadOnlyList<Declaration> declarations)
			: base(expression)
		{
			this.Declarations = declarations;
			// Only the member list is replaced; the name token is carried over from the source
			// node.
			this.NameToken = expression.NameToken;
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

			if (other is not EnumExpression expr)
				return false;

			return CollectionEquals(this.Declarations, expr.Declarations) 
				&& Token.Equals(this.NameToken, expr.NameToken)
				&& base.NodeEquals(other);
		}

		public override int GetHashCode()
		{
			var hashCode = base.GetHashCode();

			// Folds each member hash in order as hash*397 ^ member, then folds the name token
			// last, so reordering members normally changes the hash.
			for (int i = 0; i < this.Declarations.Count; i++)
			{
				var expression = this.Declarations[i];
				hashCode = (hashCode * 397) ^ (expression.GetHashCode());
			}

			hashCode = (hashCode * 397) ^ NameToken.GetHashCode();
			return hashCode;
		}
	}

}
