/*
 * Raises GM2018 on `var` declarations without an initializer inside loop or with bodies, with a
 * quick fix that adds `= undefined`. loopStack counts how many such bodies enclose the current
 * node. Each loop visit raises it only around the body, so conditions, for initializers and steps,
 * and with targets are visited at the outer depth. The nested Rewriter rebuilds the containing var
 * statement, giving the flagged declaration an initializer.
 */
using System;
using System.Collections.Generic;
using SolbeTec.GUI.Gadgets;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Rewriting;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.Rule
{
	[GmlVisitor]
	internal sealed class PotentiallyDangerousVariableDeclarationRule : ContextualVisitor
	{
		/// <summary>
		/// Nesting depth of loop and with bodies; zero outside all of them.
		/// </summary>
		private int loopStack;

		private bool InLoopBody
		{
			get { return loopStack > 0; }
		}

		public PotentiallyDangerousVariableDeclarationRule(ResourceContext context) : base(context)
		{}

		public override int Visit(ScriptExpression expression)
		{
			if (FeatherRuntime.Settings.LintRule.GM2018 == LintType.Ignore)
				return 0;

			return base.Visit(expression);
		}

		public override int Visit(DoUntilExpression expression)
		{
			loopStack++;
			expression.Body.Accept(this);
			loopStack--;
			// The until condition is visited after the depth is restored, so it counts as outside
			// the loop.
			expression.Conditional.Accept(this);
			return base.Visit(expression);
		}

		public override int Visit(ForExpression expression)
		{
			// Visited before the depth is raised, so `for (var i; ...)` in the initializer is not
			// flagged.
			if (expression.Initializer != null)
				expression.Initializer.Accept(this);
			if (expression.Conditional != null)
				expression.Conditional.Accept(this);
			if (expression.Statement != null)
				expression.Statement.Accept(this);

			loopStack++;
			expression.Body.Accept(this);
			loopStack--;
			return 0;
		}

		public override int Visit(RepeatExpression expression)
		{
			expression.Conditional.Accept(this);

			loopStack++;
			expression.Body.Accept(this);
			loopStack--;
			return 0;
		}

		public override int Visit(WhileExpression expression)
		{
			expression.Conditional.Accept(this);

			loopStack++;
			expression.Body.Accept(this);
			loopStack--;
			return 0;
		}

		/// <summary>
		/// With bodies are treated like loop bodies.
		/// </summary>
		public override int Visit(WithExpression expression)
		{
			expression.Capture.Accept(this);

			loopStack++;
			expression.Body.Accept(this);
			loopStack--;
			return 0;
		}

		public override int Visit(VarExpression expression)
		{
			if (!InLoopBody)
				return base.Visit(expression);
			
			foreach (var decl in expression.Declarations)
			{
				// Only declarations without an initializer are flagged; in `var a, b = 1;` only a
				// is flagged.
				if (decl.Initializer == null)
					Mark(decl.Token);
			}

			return base.Visit(expression);
		}

		private void Mark(Token token)
		{
			Context.RaiseLintMessage(token, "GM2018");
			Context.RaiseQuickFix(token, "Fix potentially dangerous variable declaration", () =>
			{
				var rewriter = new Rewriter(token);
				FeatherRuntime.Rewriter.ApplyTo(Context, rewriter, true, true);
			}, "10_Ungrouped");
		}

		private sealed class Rewriter : RewriteVisitor
		{
			private readonly Token targetToken;

			public Rewriter(Token targetToken)
			{
				if (targetToken == null)
					throw new ArgumentNullException(nameof(targetToken));
				this.targetToken = targetToken;
			}

			public override Expression Visit(VarExpression expression)
			{
				// Every declaration is copied, and only the one whose token matches the target is
				// replaced.
				var newList = new List<VarExpression.Declaration>(expression.Declarations.Count);
				foreach (var decl in expression.Declarations)
				{
					if (!Equals(decl.Token, targetToken))
					{
						newList.Add(new VarExpression.Declaration(decl.Token, decl.AssignmentToken, decl.Initializer, decl.CommaToken));
						continue;
					}

					// The `=` token and the initializer come from parsing a small snippet, while
					// the original name and trailing comma are kept. So `var a` becomes `var a =
					// undefined`.
					var newAst = AstBuilder.Build("var _ = undefined", expression.Token.Resource);
					var newDecl = ((VarExpression)((BlockExpression)newAst).Expressions[0]).Declarations[0];
					newList.Add(new VarExpression.Declaration(decl.Token, newDecl.AssignmentToken, newDecl.Initializer, decl.CommaToken));
				}
				return new VarExpression(expression, newList);
			}
		}
	}
}
