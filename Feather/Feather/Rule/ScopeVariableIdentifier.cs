/*
 * Offers scope-changing quick fixes without raising lint messages. An initialized `var`
 * declaration can become an instance variable assignment, and an assignment to a known instance
 * variable can become a local `var`. ScopeVariableIdentifier finds the candidates, and Mark
 * registers a fix that runs ScopeVariable over the context. That rewriter acts only on the node
 * whose token equals the captured one and returns all others unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.GUI.Gadgets;
using DalroMex.Feather.GML;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Visitors;
using DalroMex.Feather.GML.Rewriting;
using DalroMex.Feather.GML.Parser.Expressions.Statements;

namespace DalroMex.Feather.Rule
{
	[GmlVisitor]
	internal sealed class ScopeVariableIdentifier : ContextualVisitor
	{
		public ScopeVariableIdentifier(ResourceContext context) : base(context)
		{ }

		public override int Visit(VarExpression expression)
		{
			foreach (var decl in expression.Declarations)
			{
				// Declarations without an initializer get no offer.
				if (decl.Initializer == null)
					continue;

				Mark(decl.Token, "Scope as instance variable");
			}

			return base.Visit(expression);
		}

		public override int Visit(BinaryOperatorExpression expression)
		{
			if (expression.Operator == TokenType.Assign)
			{
				var identExpr = expression.Left as IdentifierExpression;
				// Built-in names are skipped, and the name must be recorded as an instance
				// variable in this context's metadata.
				if (identExpr != null && !LanguageSpec.Spec.IsBuiltInIdentifier(identExpr.Value)
					&& Context.Meta.InstanceVariables.ContainsKey(identExpr.Value))
				{
					Mark(identExpr.Token, "Scope as local variable");
				}
			}

			return base.Visit(expression);
		}

		private void Mark(Token token, string message)
		{
			Context.RaiseQuickFix(token, message, () =>
			{
				var rewriter = new ScopeVariable(token);
				FeatherRuntime.Rewriter.ApplyTo(Context, rewriter, true, true);
			}, "10_Ungrouped");
		}
	}

	/// <summary>
	/// Rewrites a "var" declaration into an instance variable assignment, or an identifier into a "var" declaration.
	/// </summary>
	internal sealed class ScopeVariable : RewriteVisitor
	{
		private readonly Token toScope;

		public ScopeVariable(Token toScope)
		{
			if (toScope == null)
				throw new ArgumentNullException(nameof(toScope));
			this.toScope = toScope;
		}

		public override Expression Visit(VarExpression expression)
		{
			var decl = expression.Declarations.FirstOrDefault(x => Equals(x.Token, toScope));
			if (decl == null)
				return expression;

			// The `=` token gets one space of leading whitespace and the declaration's position.
			var assign = new Token(TokenType.Assign, "=", " ", decl.Token.Resource, decl.Token.Line,
				decl.Token.Column, decl.Token.Position);
			// The name takes the `var` keyword's whitespace, so the assignment starts where the
			// statement did.
			var id = new Token(decl.Token)
			{
				Whitespace = expression.Token.Whitespace
			};

			// The var statement's paren, brace and semicolon tokens carry over to the assignment.
			var rebuiltDecl = new BinaryOperatorExpression(
				token: assign,
				left: new IdentifierExpression(id),
				op: TokenType.Assign,
				right: decl.Initializer
			)
			{
				LeftParenToken = expression.LeftParenToken,
				RightParenToken = expression.RightParenToken,
				LeftBraceToken = expression.LeftBraceToken,
				RightBraceToken = expression.RightBraceToken,
				TerminatingSemicolon = expression.TerminatingSemicolon
			};

			// Hopefully right away, there's only one declaration, which makes life simple
			if (expression.Declarations.Count == 1)
				return rebuiltDecl;

			// Find the position of the declaration
			int clusterIndex = 0;
			// Finds the target's index. For `var a = 1, b = 2, c = 3` with b as the target,
			// clusterIndex is 1.
			foreach (var _ in expression.Declarations)
			{
				if (_.Equals(decl))
					break;
				clusterIndex++;
			}

			var returnBlock = new List<Expression>();

			// Build before
			int addPos = 0;
			List<VarExpression.Declaration> varsBefore = expression.Declarations.Take(clusterIndex).ToList();
			// Declarations before the target stay a var statement, and the last of them loses its
			// comma, giving `var a = 1`.
			if ((addPos = varsBefore.Count) > 0)
			{
				var last = varsBefore[addPos - 1];
				varsBefore[addPos - 1] = new VarExpression.Declaration(last.Token, last.AssignmentToken,
					last.Initializer, null);
				returnBlock.Add(new VarExpression(expression, varsBefore));
			}

			// Add expression
			returnBlock.Add(rebuiltDecl);

			// Build after
			List<VarExpression.Declaration> varsAfter = expression.Declarations.Skip(clusterIndex + 1).ToList();
			// Declarations after the target form another var statement whose first name gets one
			// space, giving `var c = 3`. The parts come back as one block, in order: `var a = 1`,
			// `b = 2`, `var c = 3`.
			if ((addPos = varsAfter.Count) > 0)
			{
				var first = varsAfter[0];
				varsAfter[0] = new VarExpression.Declaration(new Token(first.Token)
				{
					Whitespace = " "
				}, first.AssignmentToken, first.Initializer, first.CommaToken);
				returnBlock.Add(new VarExpression(expression, varsAfter));
			}

			return new BlockExpression(expression.Token, returnBlock);
		}

		public override Expression Visit(IdentifierExpression expression)
		{
			if (!Equals(expression.Token, toScope))
				return expression;

			// Replaces the matched identifier with `var name` and no initializer. The keyword
			// takes the identifier's whitespace and position, and the name gets one space.
			return new VarExpression(
				new Token(TokenType.Var, "var", expression.Token.Whitespace, expression.Token.Resource, expression.Token.Line, expression.Token.Column, expression.Token.Position),
				new List<VarExpression.Declaration>()
				{
					new VarExpression.Declaration(new Token(expression.Token)
					{
						Whitespace = " "
					}, null, null, null)
				});
		}
	}
}
