/*
 * Turns a flat token list or a parsed GML expression tree back into text, writing each token's
 * leading whitespace and then its text with quotes restored. For trees, Printer visits nodes so
 * that every node writes its own tokens in between its children's output. T writes single tokens
 * and Print wraps a child node with its grouping parentheses and semicolon. All nodes write into
 * one StringBuilder and share one set of tokens already written, so the set lasts for a single
 * Build call.
 */
using System.Collections.Generic;
using System.Text;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Rewriting
{
	/// <summary>
	/// Prints code back from its tokens: each token's leading whitespace (comments included) and then its text.
	/// A tree is printed from the tokens its nodes keep, in source order, so an unchanged tree gives back its source.
	/// </summary>
	public static class ReprintBuilder
	{
		/// <summary>
		/// Output order is list order, and an empty list gives an empty string. Whitespace goes
		/// first because it belongs before the token.
		/// </summary>
		public static string Build(IReadOnlyList<Token> tokens)
		{
			var sb = new StringBuilder();
			foreach (Token token in tokens)
			{
				sb.Append(token.Whitespace);
				sb.Append(Text(token));
			}
			return sb.ToString();
		}

		/// <summary>
		/// A token as written: strings keep their text without the quotes (escapes as written), so the quotes come back here.
		/// </summary>
		private static string Text(Token token)
		{
			// For example, a String token whose Value is hi is written as "hi", and a
			// LiteralStringSingle with Value x is written as @'x'. Identifiers, numbers and
			// operators are written as stored.
			switch (token.Type)
			{
				case TokenType.String: return "\"" + token.Value + "\"";
				case TokenType.LiteralStringDouble: return "@\"" + token.Value + "\"";
				case TokenType.LiteralStringSingle: return "@'" + token.Value + "'";
				default: return token.Value;
			}
		}

		public static string Build(Expression expression)
		{
			// A new Printer per call gives each build its own printed-token set. A null expression
			// gives an empty string.
			var printer = new Printer();
			printer.Print(expression);
			return printer.Text.ToString();
		}

		//-------------------------------------------------------------------------------------
		// The tree printer: every node prints its own tokens and its children in source order
		//-------------------------------------------------------------------------------------
		private sealed class Printer : IExpressionVisitor<int>
		{
			public readonly StringBuilder Text = new StringBuilder();
			// A token is printed once, though nodes may share it (a block and its opening brace).
			private readonly HashSet<Token> m_printed = new HashSet<Token>(ReferenceEqualityComparer.Instance);

			/// <summary>
			/// A null token means an optional part that is absent, such as no else, so it is
			/// skipped. HashSet.Add returns false for a token already written. Because the set
			/// compares by reference, two distinct tokens with equal text both print.
			/// </summary>
			private void T(Token token)
			{
				// A missing argument of a call stands as a copy of the token after it, printing nothing.
				if (token == null || token.Value == "$$implicit_argument$$" || !m_printed.Add(token))
					return;
				Text.Append(token.Whitespace);
				Text.Append(ReprintBuilder.Text(token));
			}

			public void Print(Expression expression)
			{
				if (expression == null)
					return;
				// For and catch keep their own parentheses on the node; others' are grouping parentheses.
				bool grouping = expression is not ForExpression && expression is not TryCatchFinallyExpression;
				// Printing these here would put a for loop's opening parenthesis before its
				// keyword, so Visit(ForExpression) and Visit(TryCatchFinallyExpression) print them
				// in place instead.
				if (grouping)
					T(expression.LeftParenToken);
				expression.Accept(this);
				if (grouping)
					T(expression.RightParenToken);
				// The semicolon comes after any closing grouping parenthesis, as in (a);.
				T(expression.TerminatingSemicolon);
			}

			private void PrintAll(IReadOnlyList<Expression> expressions)
			{
				foreach (Expression e in expressions)
					Print(e);
			}

			/// <summary>
			/// Each parameter prints its name, an optional = with its default value, and its comma.
			/// Absent colon, base call or constructor tokens are null and print nothing.
			/// </summary>
			public int Visit(FunctionExpression e)
			{
				T(e.FunctionToken);
				T(e.Identifier);
				T(e.LeftParametersParenToken);
				foreach (FunctionExpression.Parameter p in e.Parameters)
				{
					T(p.Token);
					T(p.AssignmentToken);
					Print(p.Initializer);
					T(p.CommaToken);
				}
				T(e.RightParametersParenToken);
				T(e.ColonToken);
				Print(e.Base);
				T(e.ConstructorToken);
				Print(e.Body);
				return 0;
			}

			public int Visit(NewExpression e) { T(e.Token); Print(e.FunctionExpression); return 0; }
			public int Visit(DeleteExpression e) { T(e.Token); Print(e.Expression); return 0; }

			public int Visit(TryCatchFinallyExpression e)
			{
				T(e.TryToken);
				Print(e.Try);
				T(e.CatchToken);
				// Print skipped this node's parentheses, so the catch header prints them here
				// around the capture.
				T(e.LeftParenToken);
				T(e.CatchCaptureToken);
				T(e.RightParenToken);
				Print(e.Catch);
				T(e.FinallyToken);
				Print(e.Finally);
				return 0;
			}

			public int Visit(ThrowExpression e) { T(e.Token); Print(e.Expression); return 0; }

			public int Visit(StructLiteralExpression e)
			{
				// When there is no separate brace token, the node's own token is written in its
				// place.
				T(e.LeftBraceToken ?? e.Token);
				foreach (StructLiteralExpression.Definition d in e.Definitions)
				{
					T(d.KeyToken);
					T(d.Colon);
					Print(d.Value);
					T(d.Comma);
				}
				T(e.RightBraceToken);
				return 0;
			}

			public int Visit(BreakExpression e) { T(e.Token); return 0; }
			public int Visit(ContinueExpression e) { T(e.Token); return 0; }
			public int Visit(ExitExpression e) { T(e.Token); return 0; }
			public int Visit(EmptyExpression e) { T(e.Token); return 0; }
			public int Visit(EndOfScriptExpression e) { T(e.Token); return 0; }
			public int Visit(BooleanExpression e) { T(e.Token); return 0; }
			public int Visit(IdentifierExpression e) { T(e.Token); return 0; }
			public int Visit(NumberExpression e) { T(e.Token); return 0; }
			public int Visit(StringExpression e) { T(e.Token); return 0; }

			/// <summary>
			/// The body comes before until and the condition, following the source order of a
			/// do-until loop.
			/// </summary>
			public int Visit(DoUntilExpression e) { T(e.Token); Print(e.Body); T(e.UntilToken); Print(e.Conditional); return 0; }

			public int Visit(ForExpression e)
			{
				T(e.Token);
				T(e.LeftParenToken);
				// Each clause may be null for an empty clause and prints nothing, while its
				// semicolon token is still written.
				Print(e.Initializer);
				T(e.InitializerSemicolonToken);
				Print(e.Conditional);
				T(e.ConditionalSemicolonToken);
				Print(e.Statement);
				T(e.StatementSemicolonToken);
				T(e.RightParenToken);
				Print(e.Body);
				return 0;
			}

			/// <summary>
			/// ThenToken, ElseToken and Else may be null and are then skipped.
			/// </summary>
			public int Visit(IfExpression e)
			{
				T(e.Token);
				Print(e.Conditional);
				T(e.ThenToken);
				Print(e.Then);
				T(e.ElseToken);
				Print(e.Else);
				return 0;
			}

			public int Visit(RepeatExpression e) { T(e.Token); Print(e.Conditional); Print(e.Body); return 0; }
			public int Visit(ReturnExpression e) { T(e.Token); Print(e.Body); return 0; }

			public int Visit(SwitchExpression e)
			{
				T(e.Token);
				Print(e.Conditional);
				T(e.LeftBraceToken);
				// A branch can have several case labels, each with its own colon, before one
				// shared body.
				foreach (SwitchExpression.Branch b in e.Branches)
				{
					foreach (SwitchExpression.BranchConditional c in b.Conditionals)
					{
						T(c.CaseToken);
						Print(c.Expression);
						T(c.ColonToken);
					}
					Print(b.Body);
				}
				T(e.RightBraceToken);
				return 0;
			}

			public int Visit(VarExpression e)
			{
				T(e.Token);
				foreach (VarExpression.Declaration d in e.Declarations)
				{
					T(d.Token);
					T(d.AssignmentToken);
					Print(d.Initializer);
					T(d.CommaToken);
				}
				return 0;
			}

			public int Visit(WhileExpression e) { T(e.Token); Print(e.Conditional); Print(e.Body); return 0; }
			public int Visit(WithExpression e) { T(e.WithToken); Print(e.Capture); Print(e.Body); return 0; }

			public int Visit(EnumExpression e)
			{
				T(e.Token);
				T(e.NameToken);
				T(e.LeftBraceToken);
				foreach (EnumExpression.Declaration d in e.Declarations)
				{
					T(d.IdentifierToken);
					T(d.AssignToken);
					Print(d.Initializer);
					T(d.CommaToken);
				}
				T(e.RightBraceToken);
				return 0;
			}

			/// <summary>
			/// The order is left operand, opening token, first index, optional comma and second
			/// index, then closing token.
			/// </summary>
			public int Visit(AccessorExpression e)
			{
				Print(e.Left);
				T(e.Token);
				Print(e.IndexX);
				T(e.IndexXCommaToken);
				Print(e.IndexY);
				T(e.EndToken);
				return 0;
			}

			public int Visit(ArrayExpression e)
			{
				// For grid[1, 2] this writes grid, [, 1, the comma, 2 and ].
				Print(e.Left);
				T(e.Token);
				Print(e.IndexX);
				T(e.IndexXCommaToken);
				Print(e.IndexY);
				T(e.EndToken);
				return 0;
			}

			public int Visit(ArrayLiteralExpression e)
			{
				T(e.Token);
				// There can be one comma fewer than elements. For [1, 2], i = 0 writes comma 0,
				// and i = 1 finds no comma, so none is written.
				for (int i = 0; i < e.Expressions.Count; i++)
				{
					Print(e.Expressions[i]);
					if (i < e.CommaTokens.Count)
						T(e.CommaTokens[i]);
				}
				T(e.EndToken);
				return 0;
			}

			/// <summary>
			/// The operands print around the operator token, in infix order.
			/// </summary>
			public int Visit(BinaryOperatorExpression e) { Print(e.Left); T(e.Token); Print(e.Right); return 0; }

			public int Visit(BlockExpression e)
			{
				T(e.LeftBraceToken);
				PrintAll(e.Expressions);
				T(e.RightBraceToken);
				return 0;
			}

			public int Visit(CallExpression e)
			{
				Print(e.FunctionExpression);
				T(e.Token);
				// Same interleaving as array literals. An implicit argument prints nothing, but a
				// comma stored for it still prints.
				for (int i = 0; i < e.Arguments.Count; i++)
				{
					Print(e.Arguments[i]);
					if (i < e.CommaTokens.Count)
						T(e.CommaTokens[i]);
				}
				T(e.EndToken);
				return 0;
			}

			public int Visit(MacroExpression e)
			{
				T(e.Token);
				T(e.ConfigToken);
				T(e.ColonToken);
				T(e.NameToken);
				// A macro's body is stored as raw tokens and is replayed exactly as stored.
				foreach (Token t in e.BodyTokens)
					T(t);
				return 0;
			}

			public int Visit(PostfixOperatorExpression e) { Print(e.Left); T(e.Token); return 0; }
			public int Visit(PrefixOperatorExpression e) { T(e.Token); Print(e.Right); return 0; }

			public int Visit(ScriptExpression e)
			{
				// Brace tokens may be null, and then only the statements print.
				T(e.LeftBraceToken);
				PrintAll(e.Expressions);
				T(e.RightBraceToken);
				// The end of the script keeps the whitespace and comments after the last statement.
				if (e.Token?.Type == TokenType.EndOfStream)
					T(e.Token);
				return 0;
			}

			public int Visit(TernaryExpression e)
			{
				// The order is condition, ?, then-branch, colon, else-branch.
				Print(e.Conditional);
				T(e.Token);
				Print(e.Then);
				T(e.ColonToken);
				Print(e.Else);
				return 0;
			}
		}
	}
}
