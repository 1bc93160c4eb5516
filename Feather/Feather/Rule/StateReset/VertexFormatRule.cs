/*
 * Checks that vertex_format_begin and vertex_format_end calls pair up, and that attribute adders
 * appear only inside a format block. The open begin call is held in Source. A second begin raises
 * GM2012 and replaces it. An end with nothing open, or on inconsistent paths, raises GM2013. An
 * adder outside a block raises GM2014. A begin still open at LintResult is reported as GM2015,
 * with a fix that appends vertex_format_end() when paths are consistent.
 */
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Visitors;
using DalroMex.Feather.Rule.Rewriting;
using DalroMex.Feather.GML.Rewriting;

namespace DalroMex.Feather.Rule.StateReset;

[GmlVisitor]
internal sealed class VertexFormatRule : SemanticContextualVisitor
{
    public VertexFormatRule(ResourceContext context) : base(context)
    {
    }

    protected override void LintResult()
    {
        Token token = Source?.StartToken;
        if (token == null) return;

        Context.RaiseLintMessage(token: token, code: "GM2015");

        if (!InconsistentCodePaths)
            Context.RaiseQuickFix(token: token, name: "Close Vertex Format Block",
                method: () => FeatherRuntime.Rewriter.ApplyTo(Context, AppendExpressionRewriter.AtEnd(AstBuilder.Build(@"
vertex_format_end();", resource: token.Resource))));
    }

    public override int Visit(ScriptExpression expression)
    {
        // The walk is skipped only when GM2014 and GM2015 are both Ignore, and GM2012 and GM2013
        // can be raised only during that walk.
        if (FeatherRuntime.Settings.LintRule.GM2014 == LintType.Ignore &&
            FeatherRuntime.Settings.LintRule.GM2015 == LintType.Ignore)
            return 0;

        return base.Visit(expression);
    }

    public override int Visit(CallExpression expression)
    {
        if (expression.Function == "vertex_format_begin")
        {
            // Both branches make the newest begin the Source, so after begin, begin the second
            // call is the one a later end closes.
            if (Source != null)
            {
                Context.RaiseLintMessage(token: expression.FunctionToken, code: "GM2012");
                Source = expression;
            }
            else
                Source = expression;
        }
        else if (expression.Function == "vertex_format_end")
        {
            // Source is cleared whenever a block was open, but the end is accepted silently only
            // if code paths are also consistent.
            bool emitError = true;
            if (Source != null)
            {
                if (!InconsistentCodePaths) emitError = false;
                Source = null;
            }

            if (emitError) Context.RaiseLintMessage(token: expression.FunctionToken, code: "GM2013");
        }
        else if (expression.Function == "vertex_format_add_colour" || expression.Function == "vertex_format_add_color" ||
                 expression.Function == "vertex_format_add_position" || expression.Function == "vertex_format_add_position_3d" ||
                 expression.Function == "vertex_format_add_textcoord" || expression.Function == "vertex_format_add_normal" ||
                 expression.Function == "vertex_format_add_custom")
        {
            // An adder passes only inside an open block on consistent paths; otherwise GM2014 is
            // raised with the function name.
            if (Source == null || InconsistentCodePaths)
            {
                Context.RaiseLintMessage(expression.FunctionToken, "GM2014",
                    expression.Function);
            }
        }

        return base.Visit(expression);
    }
}
