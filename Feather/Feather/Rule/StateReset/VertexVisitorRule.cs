/*
 * Checks that vertex_begin and vertex_end calls pair up, and that per-vertex writers such as
 * vertex_position appear only between them. The open begin call is held in Source. A second begin
 * raises GM2008 and replaces it. An end with nothing open, or on inconsistent paths, raises
 * GM2009. A stray writer raises GM2010. A begin still open at LintResult is reported as GM2011,
 * with a fix appending vertex_end() when paths are consistent.
 */
using System.Collections.Generic;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Visitors;
using DalroMex.Feather.Rule.Rewriting;
using DalroMex.Feather.GML.Rewriting;

namespace DalroMex.Feather.Rule.StateReset;

[GmlVisitor]
internal sealed class VertexVisitorRule : SemanticContextualVisitor
{
    /// <summary>
    /// Writers valid only between vertex_begin and vertex_end; matched by exact name.
    /// </summary>
    private static readonly HashSet<string> InnerFunctions =
        new()
        {
            "vertex_colour", "vertex_color", "vertex_normal", "vertex_position", "vertex_position_3d", "vertex_argb",
            "vertex_texcoord", "vertex_float1", "vertex_float2", "vertex_float3", "vertex_float4", "vertex_ubyte4"
        };

    public VertexVisitorRule(ResourceContext context) : base(context)
    {
    }

    public override int Visit(ScriptExpression expression)
    {
        // Skipped only when all four related codes are set to Ignore.
        if (FeatherRuntime.Settings.LintRule.GM2011 == LintType.Ignore &&
            FeatherRuntime.Settings.LintRule.GM2010 == LintType.Ignore &&
            FeatherRuntime.Settings.LintRule.GM2009 == LintType.Ignore &&
            FeatherRuntime.Settings.LintRule.GM2008 == LintType.Ignore)
            return 0;

        return base.Visit(expression);
    }

    protected override void LintResult()
    {
        Token token = Source?.StartToken;
        if (token == null) return;

        Context.RaiseLintMessage(token: token, code: "GM2011");

        // The quick fix is withheld on inconsistent paths, although GM2011 is still raised.
        if (!InconsistentCodePaths)
            Context.RaiseQuickFix(token: token, name: "Close Vertex Block",
                method: () => FeatherRuntime.Rewriter.ApplyTo(Context, AppendExpressionRewriter.AtEnd(AstBuilder.Build(@"
vertex_end();", resource: token.Resource))));
    }

    public override int Visit(CallExpression expression)
    {
        // Without braces, the first else binds to the inner Source check, so both assignments
        // belong to vertex_begin, and the following else-if attaches to this outer if.
        if (expression.Function == "vertex_begin")
            if (Source != null)
            {
                Context.RaiseLintMessage(token: expression.FunctionToken, code: "GM2008");

                Source = expression;
            }
            else
                Source = expression;
        else if (expression.Function == "vertex_end")
        {
            // Source is cleared whenever a block was open, but the end is accepted silently only
            // if code paths are also consistent.
            var emitError = true;
            if (Source != null)
            {
                if (!InconsistentCodePaths) emitError = false;
                Source = null;
            }

            if (emitError) Context.RaiseLintMessage(token: expression.FunctionToken, code: "GM2009");
        }
        else if (InnerFunctions.Contains(expression.Function))
        {
            // A writer passes only inside an open block on consistent paths; otherwise GM2010 is
            // raised with the function name.
            if (Source == null || InconsistentCodePaths)
            {
                Context.RaiseLintMessage(expression.FunctionToken, "GM2010",
                    expression.Function);
            }
        }

        return base.Visit(expression);
    }
}
