/*
 * Lints draw-state setters that are changed away from a default and not set back.
 * DrawStateRuleBase holds one lint code and an optional reset statement. Each sealed subclass
 * watches its own setter and passes an ArgSpec describing the default to MatchArguments. A
 * non-matching call becomes Source and a later matching call clears it, so LintResult reports
 * whatever Source remains and offers a fix that appends the reset statement.
 */
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Visitors;
using DalroMex.Feather.Rule.Rewriting;
using DalroMex.Feather.GML.Rewriting;
using static DalroMex.Feather.GML.Parser.Evaluator;

namespace DalroMex.Feather.Rule.StateReset;

internal abstract class DrawStateRuleBase : SemanticContextualVisitor
{
    /// <summary>
    /// Lint code used both for the Ignore check and for the message raised by LintResult.
    /// </summary>
    private readonly string errorCode;
    /// <summary>
    /// GML statement appended by the quick fix; when it is null, no fix is offered.
    /// </summary>
    private readonly string quickFix;

    public DrawStateRuleBase(ResourceContext context, string code, string fix) : base(context)
    {
        errorCode = code;
        quickFix = fix;
    }

    public override int Visit(ScriptExpression expression)
    {
        // Only this rule's own code decides whether the script is walked at all.
        if (FeatherRuntime.Settings.LintRule.Get(code: errorCode).Type == LintType.Ignore)
            return 0;

        return base.Visit(expression);
    }

    protected void MatchArguments(CallExpression expression, params ArgSpec[] argSpecs)
    {
        // ExpectArguments gives a nullable result. False means a non-default value, and the call
        // is kept as Source. True and null both clear Source. Only the latest setter counts: set
        // red, set white, set red leaves the third call as Source.
        switch (ExpectArguments(expression, argSpecs))
        {
            case false:
                Source = expression;
                break;
            case true:
                Source = null;
                break;
            default:
                Source = null;
                break;
        }
    }

    protected override void LintResult()
    {
        Token token = Source?.StartToken;
        if (token == null) return;

        Context.RaiseLintMessage(token: token, code: errorCode);

        // The fix text is prefixed with a newline before it is parsed and appended at the end of
        // the script.
        if (quickFix != null)
            Context.RaiseQuickFix(token: token, name: "Reset Draw Setting",
                method: () => FeatherRuntime.Rewriter.ApplyTo(Context, AppendExpressionRewriter.AtEnd(AstBuilder.Build(@"
" + quickFix, resource: token.Resource))));
    }
}

[GmlVisitor]
internal sealed class DrawSetColourRule : DrawStateRuleBase
{
    public DrawSetColourRule(ResourceContext context) : base(context, "GM2062", "draw_set_colour(c_white);")
    {
    }

    public override int Visit(CallExpression expression)
    {
        switch (expression.Function)
        {
            case "draw_set_colour":
            case "draw_set_color":
                // Both spellings feed the same Source, so a change made with one spelling is
                // cleared by a reset made with the other.
                MatchArguments(expression, new ArgSpec(value: "c_white", allowDefault: true));
                break;
        }

        return base.Visit(expression);
    }
}

[GmlVisitor]
internal sealed class DrawSetAlphaRule : DrawStateRuleBase
{
    public DrawSetAlphaRule(ResourceContext context) : base(context, "GM2063", "draw_set_alpha(1);")
    {
    }

    public override int Visit(CallExpression expression)
    {
        if (expression.Function == "draw_set_alpha")
            MatchArguments(expression, new ArgSpec(value: 1d));

        return base.Visit(expression);
    }
}

[GmlVisitor]
internal sealed class DrawSetVAlignRule : DrawStateRuleBase
{
    public DrawSetVAlignRule(ResourceContext context) : base(context, "GM2019", "draw_set_valign(fa_top);")
    {
    }

    public override int Visit(CallExpression expression)
    {
        // Default is fa_top, the same value the quick fix writes back.
        if (expression.Function == "draw_set_valign")
            MatchArguments(expression, new ArgSpec(value: "fa_top", allowDefault: true));

        return base.Visit(expression);
    }
}

[GmlVisitor]
internal sealed class DrawSetHAlignRule : DrawStateRuleBase
{
    public DrawSetHAlignRule(ResourceContext context) : base(context, "GM2026", "draw_set_halign(fa_left);")
    {
    }

    public override int Visit(CallExpression expression)
    {
        // Default is fa_left, the same value the quick fix writes back.
        if (expression.Function == "draw_set_halign")
            MatchArguments(expression, new ArgSpec(value: "fa_left", allowDefault: true));

        return base.Visit(expression);
    }
}
