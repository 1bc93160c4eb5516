/*
 * Reports GM2003 when a shader_set is not followed later in the walk by a shader_reset, and offers
 * a fix that appends shader_reset() to the script. Source holds the latest shader_set and is
 * cleared by shader_reset; LintResult reads it after the walk.
 */
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Visitors;
using DalroMex.Feather.Rule.Rewriting;
using DalroMex.Feather.GML.Rewriting;

namespace DalroMex.Feather.Rule.StateReset;

/// <summary>
/// Only tracks the latest shader_set with no later shader_reset; code paths are not checked.
/// </summary>
[GmlVisitor]
internal sealed class ShaderResetRule : SemanticContextualVisitor
{
    public ShaderResetRule(ResourceContext context) : base(context)
    {
    }

    protected override void LintResult()
    {
        Token token = Source?.StartToken;
        if (token == null) return;

        Context.RaiseLintMessage(token: token, code: "GM2003");
        // The fix is raised every time the message is, with no check of code paths.
        Context.RaiseQuickFix(token: token, name: "Reset Shader",
            method: () => FeatherRuntime.Rewriter.ApplyTo(Context, AppendExpressionRewriter.AtEnd(AstBuilder.Build(@"
shader_reset();", resource: token.Resource))));
    }

    public override int Visit(ScriptExpression expression)
    {
        if (FeatherRuntime.Settings.LintRule.GM2003 == LintType.Ignore)
            return 0;

        return base.Visit(expression);
    }

    /// <summary>
    /// For example, shader_set(a); shader_reset(); shader_set(b) leaves Source at the second set,
    /// which is then reported.
    /// </summary>
    public override int Visit(CallExpression expression)
    {
        // A second shader_set without a reset simply moves the reported location.
        if (expression.Function == "shader_set")
            Source = expression;
        else if (expression.Function == "shader_reset") Source = null;

        return base.Visit(expression);
    }
}
