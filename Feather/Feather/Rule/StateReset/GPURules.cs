/*
 * Each GPU setting rule watches one gpu_set_* call and, after the walk, reports its code when the
 * last tracked call left that setting off its default, then offers a quick fix that appends the
 * default call to the end of the script. GpuStateRuleBase holds the code and fix text, skips the
 * walk when the code is ignored, and tracks push/pop depth through SetRange and RangeEquals, which
 * gates MatchArguments. Each subclass only names its function and default ArgSpecs, then calls
 * base.Visit, so push/pop handling runs after its own check. GpuStackRule is separate: it checks
 * push/pop balance over all calls and suggests either a pop or a push.
 */
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Visitors;
using DalroMex.Feather.Rule.Rewriting;
using DalroMex.Feather.GML.Rewriting;
using static DalroMex.Feather.GML.Parser.Evaluator;

namespace DalroMex.Feather.Rule.StateReset;

/// <summary>
/// Base for GPU settings; changes made inside a push/pop pair are ignored because the pop restores
/// them.
/// </summary>
internal abstract class GpuStateRuleBase : SemanticContextualVisitor
{
    /// <summary>
    /// The same code is both raised by LintResult and looked up in the lint settings to decide
    /// whether to walk at all.
    /// </summary>
    private readonly string errorCode;
    /// <summary>
    /// A GML statement appended as the fix; a null value keeps the message but drops the fix.
    /// </summary>
    private readonly string quickFix;

    public GpuStateRuleBase(ResourceContext context, string code, string fix) : base(context)
    {
        errorCode = code;
        quickFix = fix;
    }

    /// <summary>
    /// Returning 0 without calling base.Visit skips the walk, so no call in the script sets Source.
    /// </summary>
    public override int Visit(ScriptExpression expression)
    {
        if (FeatherRuntime.Settings.LintRule.Get(code: errorCode).Type == LintType.Ignore)
            return 0;

        return base.Visit(expression);
    }

    protected void MatchArguments(CallExpression expression, params ArgSpec[] argSpecs)
    {
        // Only calls at stack depth zero are tracked; a depth above zero means a later pop undoes
        // the change.
        if (!RangeEquals(0)) return;

        // For example, gpu_set_texfilter(true) against the spec false gives false and becomes
        // Source, and a later gpu_set_texfilter(false) gives true and clears it.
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

    /// <summary>
    /// Push and pop change depth for every subclass; each subclass's own setting check ran before
    /// this override is reached.
    /// </summary>
    public override int Visit(CallExpression expression)
    {
        switch (expression.Function)
        {
            // With push, gpu_set_fog(true, c_red, 0, 1), pop, the fog call is seen at depth 1 and
            // is not tracked.
            case "gpu_push_state":
                SetRange(1);
                break;
            case "gpu_pop_state":
                // A pop at depth zero discards any tracked change, since the pop restores the
                // pushed state, which may predate it.
                if (RangeEquals(0))
                    Source = null;

                // Range is adjusted after the depth test so the pop is judged at its own depth.
                SetRange(-1);
                break;
        }

        return base.Visit(expression);
    }

    /// <summary>
    /// Source is non-null here only when the last depth-zero call that changed the setting left it
    /// off its default and nothing cleared it afterwards.
    /// </summary>
    protected override void LintResult()
    {
        Token token = Source?.StartToken;
        if (token == null) return;

        Context.RaiseLintMessage(token: token, code: errorCode);

        if (quickFix != null)
            Context.RaiseQuickFix(token: token, name: "Reset GPU Setting",
                method: () => FeatherRuntime.Rewriter.ApplyTo(Context, AppendExpressionRewriter.AtEnd(AstBuilder.Build(@"
" + quickFix, resource: token.Resource))));
    }
}

[GmlVisitor]
internal sealed class GpuSetBlendEnableRule : GpuStateRuleBase
{
    /// <summary>
    /// The default is true, so gpu_set_blendenable(false) at depth zero with no later true call is
    /// reported as GM2048.
    /// </summary>
    public GpuSetBlendEnableRule(ResourceContext context) : base(context, "GM2048",
        "gpu_set_blendenable(true);")
    {
    }

    public override int Visit(CallExpression expression)
    {
        if (expression.Function == "gpu_set_blendenable")
            MatchArguments(expression, new ArgSpec(value: true));

        return base.Visit(expression);
    }
}

[GmlVisitor]
internal sealed class GpuSetZFuncRule : GpuStateRuleBase
{
    /// <summary>
    /// Unlike the boolean rules, this spec sets allowDefault, so it compares against the constant
    /// name cmpfunc_lessequal.
    /// </summary>
    public GpuSetZFuncRule(ResourceContext context) : base(context, "GM2049", "gpu_set_zfunc(cmpfunc_lessequal);")
    {
    }

    public override int Visit(CallExpression expression)
    {
        if (expression.Function == "gpu_set_zfunc")
            MatchArguments(expression, new ArgSpec(value: "cmpfunc_lessequal", allowDefault: true));

        return base.Visit(expression);
    }
}

[GmlVisitor]
internal sealed class GpuSetFogRule : GpuStateRuleBase
{
    /// <summary>
    /// The fix restores all four fog arguments in one appended call.
    /// </summary>
    public GpuSetFogRule(ResourceContext context) : base(context, "GM2050", "gpu_set_fog(false, c_black, 0, 1);")
    {
    }

    public override int Visit(CallExpression expression)
    {
        // Four specs are checked, one per argument; numeric defaults are given as double literals.
        if (expression.Function == "gpu_set_fog")
            MatchArguments(expression, new ArgSpec(value: false), new ArgSpec(value: "c_black", allowDefault: true),
                new ArgSpec(value: 0d), new ArgSpec(value: 1d));

        return base.Visit(expression);
    }
}

[GmlVisitor]
internal sealed class GpuSetCullModeRule : GpuStateRuleBase
{
    public GpuSetCullModeRule(ResourceContext context) : base(context, "GM2051", "gpu_set_cullmode(cull_noculling);")
    {
    }

    public override int Visit(CallExpression expression)
    {
        if (expression.Function == "gpu_set_cullmode")
            MatchArguments(expression, new ArgSpec(value: "cull_noculling", allowDefault: true));

        return base.Visit(expression);
    }
}

[GmlVisitor]
internal sealed class GpuSetBlendModeRule : GpuStateRuleBase
{
    public GpuSetBlendModeRule(ResourceContext context) : base(context, "GM2000", "gpu_set_blendmode(bm_normal);")
    {
    }

    public override int Visit(CallExpression expression)
    {
        if (expression.Function == "gpu_set_blendmode")
            MatchArguments(expression, new ArgSpec(value: "bm_normal", allowDefault: true));

        return base.Visit(expression);
    }
}

[GmlVisitor]
internal sealed class GpuSetColourWriteEnableRule : GpuStateRuleBase
{
    /// <summary>
    /// All four channel flags default to true, and the fix re-enables all four.
    /// </summary>
    public GpuSetColourWriteEnableRule(ResourceContext context) : base(context, "GM2052",
        "gpu_set_colourwriteenable(true, true, true, true);")
    {
    }

    public override int Visit(CallExpression expression)
    {
        if (expression.Function == "gpu_set_colourwriteenable")
            MatchArguments(expression, new ArgSpec(value: true), new ArgSpec(value: true), new ArgSpec(value: true),
                new ArgSpec(value: true));

        return base.Visit(expression);
    }
}

[GmlVisitor]
internal sealed class GpuSetAlphaTestRule : GpuStateRuleBase
{
    public GpuSetAlphaTestRule(ResourceContext context) : base(context, "GM2053",
        "gpu_set_alphatestenable(false);")
    {
    }

    public override int Visit(CallExpression expression)
    {
        if (expression.Function == "gpu_set_alphatestenable")
            MatchArguments(expression, new ArgSpec(value: false));

        return base.Visit(expression);
    }
}

[GmlVisitor]
internal sealed class GpuSetAlphaTestRefRule : GpuStateRuleBase
{
    /// <summary>
    /// The reference value's default is the number 0, written as 0d in the spec below.
    /// </summary>
    public GpuSetAlphaTestRefRule(ResourceContext context) : base(context, "GM2054", "gpu_set_alphatestref(0);")
    {
    }

    public override int Visit(CallExpression expression)
    {
        if (expression.Function == "gpu_set_alphatestref")
            MatchArguments(expression, new ArgSpec(value: 0d));

        return base.Visit(expression);
    }
}

[GmlVisitor]
internal sealed class GpuSetTexFilterRule : GpuStateRuleBase
{
    public GpuSetTexFilterRule(ResourceContext context) : base(context, "GM2055", "gpu_set_texfilter(false);")
    {
    }

    public override int Visit(CallExpression expression)
    {
        if (expression.Function == "gpu_set_texfilter")
            MatchArguments(expression, new ArgSpec(value: false));

        return base.Visit(expression);
    }
}

[GmlVisitor]
internal sealed class GpuSetTexRepeatRule : GpuStateRuleBase
{
    public GpuSetTexRepeatRule(ResourceContext context) : base(context, "GM2056", "gpu_set_texrepeat(false);")
    {
    }

    public override int Visit(CallExpression expression)
    {
        if (expression.Function == "gpu_set_texrepeat")
            MatchArguments(expression, new ArgSpec(value: false));

        return base.Visit(expression);
    }
}

/// <summary>
/// Checks push/pop balance; Source is the last call made while depth is non-zero.
/// </summary>
[GmlVisitor]
internal sealed class GpuStackRule : SemanticContextualVisitor
{
    /// <summary>
    /// This rule has no Visit(ScriptExpression) override, so it walks the script whatever the lint
    /// settings say.
    /// </summary>
    public GpuStackRule(ResourceContext context) : base(context)
    {
    }

    /// <summary>
    /// For example, with push followed by draw_sprite, depth is 1 after each call and Source ends
    /// as the draw_sprite call; a later pop brings depth back to 0 and clears it.
    /// </summary>
    public override int Visit(CallExpression expression)
    {
        switch (expression.Function)
        {
            case "gpu_push_state":
                SetRange(1);
                break;
            case "gpu_pop_state":
                SetRange(-1);
                break;
        }

        // Runs for every call, so any call at depth zero clears Source and any call at non-zero
        // depth becomes the reported one.
        if (RangeEquals(0))
            Source = null;
        else
            Source = expression;

        return base.Visit(expression);
    }

    /// <summary>
    /// For example, a script that is only a pop ends at depth -1 with Source set to that pop call,
    /// so GM2041 is raised along with the push fix.
    /// </summary>
    protected override void LintResult()
    {
        Token token = Source?.StartToken;
        if (token == null) return;

        // When depth differs by path, the message is reported without a fix, since no single
        // appended call balances every path.
        if (InconsistentCodePaths)
        {
            Context.RaiseLintMessage(token: token, code: "GM2042");
            return;
        }

        string quickFix;
        // Depth above zero needs a pop; below zero means more pops than pushes, so a push is
        // suggested.
        if (RangeGreaterThan(0))
        {
            quickFix = "gpu_pop_state();";
            Context.RaiseLintMessage(token: token, code: "GM2035");
        }
        else
        {
            quickFix = "gpu_push_state();";
            Context.RaiseLintMessage(token: token, code: "GM2041");
        }

        // The chosen statement is appended at the end of the script, not at the reported token.
        Context.RaiseQuickFix(token: token, name: "Reset GPU Stack",
            method: () => FeatherRuntime.Rewriter.ApplyTo(Context, AppendExpressionRewriter.AtEnd(AstBuilder.Build(@"
" + quickFix, resource: token.Resource))));
    }
}
