/*
 * Detects `if (x == undefined) x = value;`, raises GM2061 over the whole if statement, and offers
 * to rewrite it as `x ??= value`. Visit(IfExpression) matches the pattern step by step and falls
 * back to the normal walk on any mismatch. The nested Rewriter finds the matched if by its token
 * and replaces it with a nullish-coalescing assignment built from the original left and right
 * expressions.
 */
using System;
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
	internal sealed class NullishCoalesceFoldRule : ContextualVisitor
	{
		public NullishCoalesceFoldRule(ResourceContext context) : base(context)
		{}

		public override int Visit(ScriptExpression expression)
		{
			// With GM2061 set to Ignore, the whole script is skipped.
			if (FeatherRuntime.Settings.LintRule.GM2061 == LintType.Ignore)
				return 0;

			return base.Visit(expression);
		}

		public override int Visit(IfExpression expression)
		{
			// empty block expression (count == 0) pass
			// non-block expression fail
			// otherwise pass
			if (expression.Else != null
				&& !(expression.Else is BlockExpression block && block.Expressions.Count == 0))
			{
				return base.Visit(expression);
			}

			// Is the condition in the form of [Identifier == undefined]?
			if (!(expression.Conditional is BinaryOperatorExpression conditional)
				|| (conditional.Operator != TokenType.EqualTo && conditional.Operator != TokenType.Assign))
			{
				return base.Visit(expression);
			}

			// Is the body in the form of Identifier = expression
			BinaryOperatorExpression binopExpr = expression.Then as BinaryOperatorExpression;
			if (binopExpr == null)
			{
				// handle "{ ... }" bodies
				if (expression.Then is BlockExpression thenBlock && thenBlock.Expressions.Count == 1)
					binopExpr = thenBlock.Expressions[0] as BinaryOperatorExpression;
			}

			// Pattern did not match? Skip.
			if (binopExpr is null || binopExpr.Operator != TokenType.Assign)
				return base.Visit(expression);

			// Determine if the conditional Identifier == body Identifier
			var conditionalVal = conditional.Left as IdentifierExpression;
			var assignmentLHS = binopExpr.Left as IdentifierExpression;
			// Requires exactly identifier == undefined, with the same identifier on the left of
			// the assignment. `undefined == x` or `a.b == undefined` do not match.
			if (!(conditional.Right is IdentifierExpression rhs) || rhs.Value != "undefined"
				|| conditionalVal == null || assignmentLHS == null
				|| conditionalVal.Value != assignmentLHS.Value)
			{
				return base.Visit(expression);
			}

			Context.RaiseLintMessage(expression.StartToken, expression.EndToken, "GM2061");
			Context.RaiseQuickFix(expression.StartToken, expression.EndToken, "Change 'if' statement to '??=' statement", () =>
			{
				var rewriter = new Rewriter(expression.Token, binopExpr.Left, binopExpr.Right);
				FeatherRuntime.Rewriter.ApplyTo(Context, rewriter, true, true);
			}, "10_Ungrouped");

			return base.Visit(expression);
		}

		private sealed class Rewriter : RewriteVisitor
		{
			/// <summary>
			/// Token of the if statement to replace; every other if is walked unchanged.
			/// </summary>
			private readonly Token targetToken;
			private readonly Expression lhsExpression;
			private readonly Expression rhsExpression;

			public Rewriter(Token targetToken, Expression lhsExpression, Expression rhsExpression)
			{
				if (targetToken == null)
					throw new ArgumentNullException(nameof(targetToken));
				this.targetToken = targetToken;
				this.lhsExpression = lhsExpression;
				this.rhsExpression = rhsExpression;
			}

			public override Expression Visit(IfExpression expression)
			{
				// Ignore if it's not the expression in question
				if (!Equals(expression.Token, targetToken))
					return base.Visit(expression);

				// Store whitespace in temp variable, for now
				var wsTemp = lhsExpression.Token.Whitespace;

				// Assign the "if" statement's whitespace to the beginning on the lhs now
				lhsExpression.StartToken.Whitespace = targetToken.Whitespace;

				// The operator and the terminating semicolon both reuse the if token's source
				// position, and the semicolon has no leading whitespace.
				return new BinaryOperatorExpression(
					token: new Token(TokenType.NullishCoalesceAssign, "??=", wsTemp, targetToken.Resource,
						targetToken.Line, targetToken.Column, targetToken.Position),
					left: lhsExpression,
					op: TokenType.NullishCoalesceAssign,
					right: rhsExpression)
				{
					TerminatingSemicolon = new Token(TokenType.Semicolon, ";", string.Empty, targetToken.Resource, targetToken.Line, targetToken.Column, targetToken.Position)
				};
			}
		}
	}
}
