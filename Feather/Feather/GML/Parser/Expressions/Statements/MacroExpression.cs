/*
 * Node for a macro definition that keeps its body as raw tokens rather than a parsed tree.
 * Alongside the body it holds a config token, a colon and a name token. Each read of Macro
 * reparses those tokens through GmlMacro.ParseBody; nothing is cached. The node's span ends at its
 * last body token. Equality covers every token and the body list, but the hash omits the colon
 * token.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Expressions.Statements
{
	public sealed class MacroExpression : Expression
	{
		public Token ConfigToken { get; }

		public Token ColonToken { get; }

		public Token NameToken { get; }

		public IReadOnlyList<Token> BodyTokens { get; }

		/// <summary>
		/// An empty body list ends the node at StartToken, so a bodiless macro spans only its
		/// start.
		/// </summary>
		public override Token EndToken => BodyTokens.LastOrDefault() ?? StartToken;

		public string Name
		{
			get
			{
				return NameToken.Value;
			}
			set
			{
				// Mutates the name token object itself. The copy constructor hands that same
				// object to copies, so they are renamed too.
				NameToken.Value = value;
			}
		}
		/// <summary>
		/// Null when the macro has no config token.
		/// </summary>
		public string Config => ConfigToken?.Value;

		/// <summary>
		/// The macro's body parsed as the code it stands for.
		/// </summary>
		public Expression Macro => DalroMex.Feather.GmlMacro.ParseBody(BodyTokens, NameToken);

		public MacroExpression(Token token, Token configToken, Token colonToken, Token nameToken, IReadOnlyList<Token> bodyTokens)
			: base(token)
		{
			this.ConfigToken = configToken;
			this.ColonToken = colonToken;
			this.NameToken = nameToken;
			this.BodyTokens = bodyTokens;
		}

		public MacroExpression(MacroExpression expression) 
			: base(expression)
		{
			// No parts are replaced, so this builds a second node over the same token objects and
			// the same body list.
			this.NameToken = expression.NameToken;
			this.ConfigToken = expression.ConfigToken;
			this.ColonToken = expression.ColonToken;
			this.BodyTokens = expression.BodyTokens;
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

			if (other is not MacroExpression macro)
				return false;

			return Token.Equals(this.ConfigToken, macro.ConfigToken)
				   && Token.Equals(this.ColonToken, macro.ColonToken)
				   && Token.Equals(this.NameToken, macro.NameToken)
				   && CollectionEquals(this.BodyTokens, macro.BodyTokens)
				   && base.NodeEquals(other);
		}

		public override int GetHashCode()
		{
			var hashCode = base.GetHashCode();
			hashCode = (hashCode * 397) ^ (NameToken != null ? NameToken.GetHashCode() : 0);
			hashCode = (hashCode * 397) ^ (ConfigToken != null ? ConfigToken.GetHashCode() : 0);
			// Hashes the items in order, so equal nodes with different list instances
			// hash alike.
			hashCode = (hashCode * 397) ^ (BodyTokens != null ? BodyTokens.Aggregate(0, (h, t) => (h * 397) ^ (t != null ? t.GetHashCode() : 0)) : 0);
			return hashCode;
		}
	}

}
