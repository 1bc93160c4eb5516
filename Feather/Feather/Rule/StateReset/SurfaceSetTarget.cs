/*
 * Reports surface_set_target calls that are left without a matching surface_reset_target. Source
 * keeps the first set call, and SetRange is told +1 for each set and -1 for each reset. Source is
 * dropped as soon as RangeEquals(0) holds. LintResult raises GM2046 on inconsistent paths;
 * otherwise it raises GM2005, with a fix appending surface_reset_target(), when
 * RangeGreaterThan(0).
 */
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Visitors;
using DalroMex.Feather.Rule.Rewriting;
using DalroMex.Feather.GML.Rewriting;

namespace DalroMex.Feather.Rule.StateReset;

[GmlVisitor]
internal sealed class SurfaceSetTarget : SemanticContextualVisitor
{
    public SurfaceSetTarget(ResourceContext context) : base(context)
    {
    }

    protected override void LintResult()
    {
        Token token = Source?.StartToken;
        if (token == null) return;

        // Returning early here means GM2046 and GM2005 are never raised together.
        if (InconsistentCodePaths)
        {
            Context.RaiseLintMessage(token: token, code: "GM2046");
            return;
        }

        if (RangeGreaterThan(0))
        {
            Context.RaiseLintMessage(token: token, code: "GM2005");
            Context.RaiseQuickFix(token: token, name: "Reset Surface",
                method: () => FeatherRuntime.Rewriter.ApplyTo(Context, AppendExpressionRewriter.AtEnd(AstBuilder.Build(@"
surface_reset_target();", resource: token.Resource))));
        }
    }

    public override int Visit(ScriptExpression expression)
    {
        if (FeatherRuntime.Settings.LintRule.GM2005 == LintType.Ignore &&
            FeatherRuntime.Settings.LintRule.GM2046 == LintType.Ignore)
            return 0;

        return base.Visit(expression);
    }

    public override int Visit(CallExpression expression)
    {
        if (expression.Function == "surface_set_target" || expression.Function == "surface_set_target_ext")
        {
            // ??= keeps the earliest set call as Source while later set calls only change the
            // range.
            Source ??= expression;

            SetRange(1);
        }
        else if (expression.Function == "surface_reset_target")
        {
            SetRange(-1);
        }

        // This check runs after every call, not only after set and reset calls.
        if (RangeEquals(0))
            Source = null;

        return base.Visit(expression);
    }
}
