/*
 * Warns with GM2007 when a `var` statement without a semicolon is directly followed by an
 * expression that has a left parenthesis token, and offers a quick fix that appends `;`. Visits of
 * unbraced single-expression blocks carry previousVar from one block to the next. A brace at
 * either end of a block resets it, so the pair must be adjacent. Mark raises the message and
 * registers a fix that applies the nested Rewriter to the var statement with the matching token.
 */
using System;
using System.Linq;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Parser.Visitors;
using DalroMex.Feather.GML.Rewriting;
using SolbeTec.GUI.Gadgets;

namespace DalroMex.Feather.Rule;

[GmlVisitor]
internal sealed class VarStatementValidatorRule : ContextualVisitor
{
    /// <summary>
    /// The `var` statement from the last unbraced single-expression block, or null.
    /// </summary>
    private VarExpression previousVar;

    public VarStatementValidatorRule(ResourceContext context) : base(context)
    {
        this.previousVar = null;
    }

    public override int Visit(ScriptExpression expression)
    {
        if (FeatherRuntime.Settings.LintRule.GM2007 == LintType.Ignore)
            return 0;
            
        return base.Visit(expression);
    }

    public override int Visit(BlockExpression expression)
    {
        if (expression.LeftBraceToken != null)
        {
            this.previousVar = null;
        }
        else
        {
            var exprs = expression.Expressions;

            if (exprs.Count == 1)
            {
                Expression last = exprs[0];

                if (last is VarExpression currentVar)
                {
                    this.previousVar = currentVar;
                }
                else
                {
                    // Flags the earlier var only when it lacks `;` and the current expression has
                    // a left parenthesis token; either way the pairing ends below.
                    if (this.previousVar != null 
                        && !this.previousVar.IsSemicolonTerminated 
                        && last.LeftParenToken != null)
                    {
                        Mark(this.previousVar);
                    }

                    this.previousVar = null;
                }
            }
        }

        int result = base.Visit(expression);

        if (expression.RightBraceToken != null)
            this.previousVar = null;

        return result;
    }

    private void Mark(VarExpression expression)
    {
        var actual = expression.Declarations.LastOrDefault();
        // The range runs from the statement's start token to the last declaration's token, or to
        // null when there are no declarations.
        this.Context.RaiseLintMessage(expression.StartToken, actual?.Token, "GM2007");
        this.Context.RaiseQuickFix(expression.StartToken, actual?.Token, "Append ';' to end of var statement", 
            () =>
            {
                FeatherRuntime.Rewriter.ApplyTo(Context, new Rewriter(expression.Token), true, true);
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
            // Only the statement whose token matched when the message was raised gets the
            // semicolon; other var statements go to the base visitor.
            if (!Equals(expression.Token, this.targetToken))
                return base.Visit(expression);

            Expression rep = base.Visit(expression);
            // The new semicolon token reuses the resource of the rebuilt node's token.
            rep.TerminatingSemicolon = new Token(TokenType.Semicolon, ";", "", rep.Token.Resource, 0, 0, 0);

            return rep;
        }
    }
}
