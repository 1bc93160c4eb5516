/*
 * Checks that draw_primitive_begin and draw_primitive_end calls pair up in a GML script, and that
 * vertex calls fall between them. Source holds the begin call that is currently open. A second
 * begin raises GM2027 and replaces Source. An end with nothing open, or on inconsistent code
 * paths, raises GM2028. A draw_vertex* call outside a block raises GM2029. If a Source is left for
 * LintResult, it is reported as GM2030.
 */
using System.Collections.Generic;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Visitors;
using DalroMex.Feather.GML.Rewriting;
using DalroMex.Feather.Rule.Rewriting;

namespace DalroMex.Feather.Rule.StateReset;

[GmlVisitor]
internal sealed class DrawPrimitiveRule : SemanticContextualVisitor
{
    /// <summary>
    /// Vertex calls that are valid only between a begin and its matching end; the default string
    /// comparer matches names exactly, including case.
    /// </summary>
    private static readonly HashSet<string> InnerFunctions =
        new() { "draw_vertex", "draw_vertex_colour", "draw_vertex_color", "draw_vertex_texture", "draw_vertex_texture_colour", "draw_vertex_texture_color" };

    public DrawPrimitiveRule(ResourceContext context) : base(context)
    {
    }

    protected override void LintResult()
    {
        Token token = Source?.StartToken;
        if (token == null) return;

        Context.RaiseLintMessage(token: token, code: "GM2030");

        // The fix is offered only when code paths are consistent; it parses a single
        // draw_primitive_end() statement and appends it at the end of the script through the
        // rewriter.
        if (!InconsistentCodePaths)
            Context.RaiseQuickFix(token: token, name: "Close Primitive Block",
                method: () => FeatherRuntime.Rewriter.ApplyTo(Context, AppendExpressionRewriter.AtEnd(AstBuilder.Build(@"
draw_primitive_end();", resource: token.Resource))));
    }

    public override int Visit(ScriptExpression expression)
    {
        // The script is skipped with 0 only when all three codes checked here are set to Ignore;
        // if any one is active, the full walk runs.
        if (FeatherRuntime.Settings.LintRule.GM2030 == LintType.Ignore &&
            FeatherRuntime.Settings.LintRule.GM2027 == LintType.Ignore &&
            FeatherRuntime.Settings.LintRule.GM2028 == LintType.Ignore)
            return 0;

        return base.Visit(expression);
    }

    public override int Visit(CallExpression expression)
    {
        if (expression.Function == "draw_primitive_begin" ||
           expression.Function == "draw_primitive_begin_texture")
        {
            // Both branches make the newest begin the Source. After begin, begin, end: GM2027
            // fires at the second call's function token, and the end then closes that second call.
            if (Source != null)
            {
                Context.RaiseLintMessage(token: expression.FunctionToken, code: "GM2027");
                Source = expression;
            }
            else
                Source = expression;
        }
        else if (expression.Function == "draw_primitive_end")
        {
            // Source is cleared whenever a block was open, but the end is accepted silently only
            // if code paths are also consistent.
            bool emitError = true;
            if (Source != null)
            {
                if (!InconsistentCodePaths) emitError = false;
                Source = null;
            }

            if (emitError) Context.RaiseLintMessage(token: expression.FunctionToken, code: "GM2028");
        }
        else if (InnerFunctions.Contains(expression.Function))
        {
            // A vertex call passes only inside an open block on consistent paths; otherwise GM2029
            // is raised with the function name as its argument.
            if (Source == null || InconsistentCodePaths)
            {
                Context.RaiseLintMessage(expression.FunctionToken, "GM2029",
                    expression.Function);
            }
        }

        return base.Visit(expression);
    }
}
