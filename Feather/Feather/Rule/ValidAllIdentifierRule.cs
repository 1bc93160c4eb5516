/*
 * Reports each 'all.member' access under GM2020 and offers one of three rewrites, chosen by where
 * the access sits. While walking the script, the visitor counts the with statements and assignment
 * right sides that enclose the current node. Each dot expression whose left operand is the
 * identifier 'all' is passed to one of the three Mark methods. Each Mark method raises the message
 * at the 'all' token and registers a quick fix. When the fix is chosen, it applies a rewriter that
 * finds that same token in the tree and replaces its node.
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
/// Flags 'all.x' and offers a fix that depends on context: drop 'all' inside a with, use 'global'
/// on an assignment's right side, otherwise wrap in with(all).
/// </summary>
[GmlVisitor]
internal sealed class ValidAllIdentifierRule : ContextualVisitor
{
    /// <summary>
    /// Counters rather than flags so nested assignments and with statements restore the outer state
    /// on exit.
    /// </summary>
    private int assignmentStack;
    private int withStack;

    private bool InAssignment => this.assignmentStack > 0;
    private bool InWithStatement => this.withStack > 0;
    
    public ValidAllIdentifierRule(ResourceContext context) : base(context)
    {
    }

    public override int Visit(ScriptExpression expression)
    {
        // When GM2020 is set to ignore, the walk is skipped, so no Mark method runs and no quick
        // fix is offered.
        if (FeatherRuntime.Settings.LintRule.GM2020 == LintType.Ignore)
            return 0;
            
        return base.Visit(expression);
    }
        
    public override int Visit(WithExpression expression)
    {
        // The count stays raised for both the capture and the body, so 'all.x' in either place is
        // treated as inside a with.
        this.withStack++;
            
        expression.Capture.Accept(this);
        expression.Body.Accept(this);
            
        this.withStack--;

        return 0;
    }

    public override int Visit(BinaryOperatorExpression expression)
    {
        if (expression.Operator == TokenType.Assign)
        {
            // The left side is visited before the counter is raised, so 'all.x = ...' on the left
            // is handled as outside an assignment.
            expression.Left.Accept(this);

            // For 'a = all.x', the access below is visited with the count at 1, so outside a with
            // it is offered 'global' rather than wrapping.
            this.assignmentStack++;
            expression.Right.Accept(this);
            this.assignmentStack--;

            // Returns without base.Visit because both operands have already been visited above.
            return 0;
        }

        if (expression.Operator != TokenType.Dot)
            return base.Visit(expression);

        // Only a dot whose left operand is the bare identifier 'all' is matched, and that
        // identifier's token is what each rewriter later searches for.
        if (expression.Left is IdentifierExpression left && left.Value == "all")
        {
            // Order matters: being inside a with wins over being inside an assignment.
            if (this.InWithStatement)
                this.MarkForRemoval(left.Token);
            else if (this.InAssignment)
                this.MarkForRewriteAsGlobal(left.Token);
            else
                this.MarkForWrapping(left.Token);
        }

        // The walk continues into both operands after marking, so dot expressions nested deeper
        // are checked too.
        return base.Visit(expression);
    }

    /// <summary>
    /// Used when 'all.member' is neither inside a with nor on an assignment's right side. The token
    /// is captured by the lambda, so the rewrite is built only when the fix is chosen.
    /// </summary>
    private void MarkForWrapping(Token token)
    {
        if (token == null)
            throw new ArgumentNullException(nameof(token));

        Context.RaiseLintMessage(token, "GM2020");
        Context.RaiseQuickFix(token, "Wrap in with(all)", 
            () =>
            {
                FeatherRuntime.Rewriter.ApplyTo(Context, new WrapRewriter(token), true, true);
            }, "10_Ungrouped");
    }
        
    /// <summary>
    /// Used inside a with, where the 'all.' prefix is dropped and only the member remains.
    /// </summary>
    private void MarkForRemoval(Token token)
    {
        if (token == null)
            throw new ArgumentNullException(nameof(token));
            
        Context.RaiseLintMessage(token, "GM2020");
        Context.RaiseQuickFix(token, "Remove usage of all", 
            () =>
            {
                FeatherRuntime.Rewriter.ApplyTo(Context, new RemoveRewriter(token), true, true);
            }, "10_Ungrouped");
    }

    /// <summary>
    /// Used on an assignment's right side outside any with; only the 'all' identifier is swapped,
    /// and the member is kept.
    /// </summary>
    private void MarkForRewriteAsGlobal(Token token)
    {
        if (token == null)
            throw new ArgumentNullException(nameof(token));

        Context.RaiseLintMessage(token, "GM2020");
        Context.RaiseQuickFix(token, "Replace with 'global'",
            () =>
            {
                FeatherRuntime.Rewriter.ApplyTo(Context, new ReplaceWithGlobalRewriter(token), true, true);
            }, "10_Ungrouped");
    }
        
    private sealed class WrapRewriter : RewriteVisitor
    {
        private readonly Token targetToken;

        /// <summary>
        /// A null token is rejected here, so a rewrite never runs without a token to match.
        /// </summary>
        public WrapRewriter(Token targetToken)
        {
            if (targetToken == null)
                throw new ArgumentNullException(nameof(targetToken));

            this.targetToken = targetToken;
        }

        public override Expression Visit(BinaryOperatorExpression expression)
        {
            // Only dot expressions can hold the 'all.member' form; every other node goes to the
            // default rewrite.
            if (expression.Operator != TokenType.Dot)
                return base.Visit(expression);

            if (expression.Left is IdentifierExpression left && Equals(left.Token, this.targetToken))
            {
                // The new with statement takes over the leading whitespace of 'all' so the
                // rewritten line keeps its indentation.
                Expression resultExpr = AstBuilder.BuildFrom("with(all) {Right}", expression, null);
                resultExpr.Token.Whitespace = resultExpr.Token.Whitespace.Insert(0, left.Token.Whitespace);
                    
                return resultExpr;
            }

            return base.Visit(expression);
        }
    }

    private sealed class RemoveRewriter : RewriteVisitor
    {
        private readonly Token targetToken;

        public RemoveRewriter(Token targetToken)
        {
            if (targetToken == null)
                throw new ArgumentNullException(nameof(targetToken));

            this.targetToken = targetToken;
        }

        public override Expression Visit(BinaryOperatorExpression expression)
        {
            if (expression.Operator != TokenType.Dot)
                return base.Visit(expression);

            // For example, 'all.x' becomes 'x'.
            if (expression.Left is IdentifierExpression left && Equals(left.Token, this.targetToken))
            {
                // The member takes the place of 'all.member', so it inherits the whitespace that
                // preceded 'all'.
                expression.Right.Token.Whitespace = expression.Left.Token.Whitespace;
                return expression.Right;
            }

            return base.Visit(expression);
        }
    }

    private sealed class ReplaceWithGlobalRewriter : RewriteVisitor
    {
        private readonly Token targetToken;

        public ReplaceWithGlobalRewriter(Token targetToken)
        {
            if (targetToken == null)
                throw new ArgumentNullException(nameof(targetToken));

            this.targetToken = targetToken;
        }

        public override Expression Visit(IdentifierExpression expression)
        {
            // Only the matched identifier is replaced, so 'all.x' becomes 'global.x' and the dot
            // expression around it stays.
            if (Equals(expression.Token, this.targetToken))
                return AstBuilder.BuildFrom("global", expression, null);

            return base.Visit(expression);
        }
    }
}
