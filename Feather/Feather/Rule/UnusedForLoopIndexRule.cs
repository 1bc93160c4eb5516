/*
 * Flags `for` loops whose loop variable, declared or assigned in the initializer, is never read
 * where it counts, and offers a quick fix that turns such a loop into `repeat`.
 * Visit(ForExpression) sets mode flags while the initializer, condition and step are visited, so
 * the assignment and var visitors record candidate names in trackedIndices and the identifier
 * visitor marks them used. After the whole script is walked, Visit(ScriptExpression) raises GM2004
 * for each entry still unused. The nested Rewriter then converts the loop whose token was
 * recorded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Parser.Visitors;
using DalroMex.Feather.GML.Rewriting;
using SolbeTec.GUI.Gadgets;

namespace DalroMex.Feather.Rule;

[GmlVisitor]
internal sealed class UnusedForLoopIndexRule : ContextualVisitor
{
    /// <summary>
    /// True only while a loop initializer is visited; it makes assignments and var declarations
    /// register tracked names.
    /// </summary>
    private bool trackIdentifiers;
    /// <summary>
    /// True while a loop condition is visited, so a `&amp;&amp;` or `||` there can switch on
    /// stupidHack.
    /// </summary>
    private bool inForConditional;
    /// <summary>
    /// Set while the operands of a `&amp;&amp;` or `||` in a loop condition are visited, so
    /// identifiers there count as uses even if they are in ignoredIdentifiers.
    /// </summary>
    private bool stupidHack;
    /// <summary>
    /// Token of the loop being visited; new entries store it so the message and quick fix point at
    /// that loop.
    /// </summary>
    private Token lastForStatementToken;
    /// <summary>
    /// Names from the current initializer; reads of them in the condition and step do not count, so
    /// `i &lt; n` and `i++` alone leave `i` unused.
    /// </summary>
    private readonly HashSet<string> ignoredIdentifiers;
    private readonly List<TrackedIndex> trackedIndices;

    public UnusedForLoopIndexRule(ResourceContext context) : base(context)
    {
        this.trackIdentifiers = false;
        this.inForConditional = false;
        this.lastForStatementToken = null;

        this.ignoredIdentifiers = new HashSet<string>();
        this.trackedIndices = new List<TrackedIndex>();
    }
        
    public override int Visit(ScriptExpression expression)
    {
        if (FeatherRuntime.Settings.LintRule.GM2004 == LintType.Ignore)
            return 0;
            
        base.Visit(expression);
            
        foreach (TrackedIndex trackedIndex in trackedIndices)
        {
            if (trackedIndex.Used)
                continue;
                
            // One message and one quick fix per unused entry; the lambda captures the entry, so
            // the fix rewrites the loop its token identifies.
            Context.RaiseLintMessage(trackedIndex.AssociatedStatement, "GM2004");
            Context.RaiseQuickFix(trackedIndex.AssociatedStatement, "Change 'for' statement to 'repeat' statement", 
                () =>
                {
                    FeatherRuntime.Rewriter.ApplyTo(Context, new Rewriter(trackedIndex.AssociatedStatement), true, true);
                }, "10_Ungrouped");
        }
            
        return 0;
    }
        
    public override int Visit(ForExpression expression)
    {
        this.lastForStatementToken = expression.Token;
        this.trackIdentifiers = true;
            
        if(expression.Initializer != null)
            expression.Initializer.Accept(this);
            
        this.trackIdentifiers = false;
            
            
        this.inForConditional = true;

        if (expression.Conditional != null)
            expression.Conditional.Accept(this);

        this.inForConditional = false;


        if (expression.Statement != null)
            expression.Statement.Accept(this);
        
        // Clearing here, after the step and before the body, makes reads inside the body count;
        // for example, `a[i] = 0` marks `i` used.
        this.ignoredIdentifiers.Clear();
        expression.Body.Accept(this);
            
        return 0;                
    }
        
    public override int Visit(BinaryOperatorExpression expression)
    {
        if (this.inForConditional)
        {
            if (expression.Operator == TokenType.ConditionalAnd || expression.Operator == TokenType.ConditionalOr)
            {
                stupidHack = true;
                base.Visit(expression);
                stupidHack = false;
                    
                return 0;
            }
        }
            
        if (!this.trackIdentifiers)
            return base.Visit(expression);
            
        if (expression.Operator == TokenType.Assign)
        {
            // A name already tracked anywhere in this script is not added again, so later loops
            // that reuse it share the first entry and its token.
            if (expression.Left is IdentifierExpression ident && this.trackedIndices.All(x => x.Name != ident.Value))
            {
                this.trackedIndices.Add(new TrackedIndex(ident.Value, this.lastForStatementToken));
                this.ignoredIdentifiers.Add(ident.Value);
            }
        }

        return base.Visit(expression);
    }
        
    public override int Visit(VarExpression expression)
    {
        foreach (var decl in expression.Declarations)
        {
            if (this.trackIdentifiers && this.trackedIndices.All(x => x.Name != decl.Name))
            {
                this.trackedIndices.Add(new TrackedIndex(decl.Name, this.lastForStatementToken));
                this.ignoredIdentifiers.Add(decl.Name);
            }

            // Initializers are still visited, so identifiers read inside them can mark other
            // tracked names as used.
            decl.Initializer?.Accept(this);
        }

        return 0;
    }
        
    public override int Visit(IdentifierExpression expression)
    {
        if (stupidHack || !this.ignoredIdentifiers.Contains(expression.Value))
        {
            // Names are matched by string only, and the first entry with that name is marked.
            if (this.trackedIndices.FirstOrDefault(x => x.Name == expression.Value) is TrackedIndex res)
                res.Used = true;
        }
            
        return base.Visit(expression);
    }

    private sealed class TrackedIndex
    {
        public string Name { get; private set; }
        public Token AssociatedStatement { get; private set; }
        public bool Used { get; set; }

        public TrackedIndex(string name, Token associatedStatement)
        {
            this.Name = name;
            this.AssociatedStatement = associatedStatement;

            this.Used = false;
        }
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

        public override Expression Visit(ForExpression expression)
        {
            // Only the loop whose token equals the recorded one is replaced; all others go to the
            // base visitor.
            if (!Equals(expression.Token, this.targetToken))
                return base.Visit(expression);

            // Only a loop counting up by one from 0 while 'i < n' runs n times, so the right
            // operand 'n' becomes the repeat count; any other loop is left as it is.
            Expression actualConditional = expression.Conditional;

            if (actualConditional is not BinaryOperatorExpression { Operator: TokenType.LesserThan } op ||
                expression.Initializer is not (VarExpression { Declarations: [{ Initializer: NumberExpression { Value: 0 } }] } or BinaryOperatorExpression { Right: NumberExpression { Value: 0 } }) ||
                expression.Statement is not (PostfixOperatorExpression { Operation: TokenType.Increment } or PrefixOperatorExpression { Operation: TokenType.Increment }))
                return base.Visit(expression);
            actualConditional = op.Right;

            // For `for (var i = 0; i < 10; i++) {…}`, the template gets `10` as NewConditional
            // plus the loop's body, giving `repeat (10){…}`.
            return AstBuilder.BuildFrom("repeat ({NewConditional}){Body}", expression, new Dictionary<string, Expression>
            {
                {"NewConditional", actualConditional},
            });
        }
    }
}
