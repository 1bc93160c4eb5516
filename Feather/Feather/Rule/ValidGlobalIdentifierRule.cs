/*
 * Reports 'global' used directly as the target of a with statement under GM2021 and offers to
 * replace it with '(all)'. During the walk, one counter is raised only while a with capture is
 * visited, and another while inside any dot expression. An identifier named 'global' is marked
 * only when the first counter is non-zero and the second is zero. So 'with (global)' is flagged,
 * while 'with (global.obj)' is not.
 */
using System;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Parser.Visitors;
using DalroMex.Feather.GML.Rewriting;
using SolbeTec.GUI.Gadgets;

namespace DalroMex.Feather.Rule;

/// <summary>
/// Flags a bare 'global' used as a with target, offering to replace it with 'all'.
/// </summary>
[GmlVisitor]
internal sealed class ValidGlobalIdentifierRule : ContextualVisitor
{
    private int withCaptureStack;
    private int dotStack;
    
    private bool InWithCapture => this.withCaptureStack > 0;
    private bool InDereference => this.dotStack > 0;
    
    public ValidGlobalIdentifierRule(ResourceContext context) : base(context)
    {
    }

    public override int Visit(ScriptExpression expression)
    {
        if (FeatherRuntime.Settings.LintRule.GM2021 == LintType.Ignore)
            return 0;
            
        return base.Visit(expression);
    }
        
    /// <summary>
    /// Every binary operator passes through here, but only the dot operator changes the count.
    /// </summary>
    public override int Visit(BinaryOperatorExpression expression)
    {
        // Counts dot operators so 'global' as part of 'global.x' inside the capture is not
        // flagged.
        this.dotStack += expression.Operator == TokenType.Dot ? 1 : 0;
        base.Visit(expression);
        // Subtracting the same amount restores the outer count; the method returns 0 rather than
        // the base result.
        this.dotStack -= expression.Operator == TokenType.Dot ? 1 : 0;

        return 0;
    }
    
    public override int Visit(WithExpression expression)
    {
        this.withCaptureStack++;

        expression.Capture.Accept(this);
            
        // Only the capture is checked; 'global' in the body is left alone.
        this.withCaptureStack--;
            
        expression.Body.Accept(this);

        return 0;
    }
        
    public override int Visit(IdentifierExpression expression)
    {
        if (this.InWithCapture && !this.InDereference && expression.Value == "global")
            this.Mark(expression.Token);

        return base.Visit(expression);
    }

    /// <summary>
    /// Raises the message at the token and defers the rewrite to the quick fix lambda, which runs
    /// only when the fix is chosen.
    /// </summary>
    private void Mark(Token token)
    {
        if (token == null)
            throw new ArgumentNullException(nameof(token));
            
        this.Context.RaiseLintMessage(token, "GM2021");
        this.Context.RaiseQuickFix(token, "Replace with 'all'", 
            () =>
            {
                FeatherRuntime.Rewriter.ApplyTo(Context, new Rewriter(token), true, true);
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

        public override Expression Visit(IdentifierExpression expression)
        {
            // Parenthesised so the replacement stays a single expression wherever 'global'
            // appeared.
            if (Equals(expression.Token, this.targetToken))
                return AstBuilder.BuildFrom("(all)", expression, null);

            // Every other identifier goes to the default rewrite unchanged.
            return base.Visit(expression);
        }
    }
}
