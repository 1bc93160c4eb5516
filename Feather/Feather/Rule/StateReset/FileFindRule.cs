/*
 * Checks that file_find_first searches are closed with file_find_close, and that file_find_next is
 * used only while a search is open. The open call is kept in Source. A second first raises GM2031
 * and becomes the new Source. A close with nothing open, or on inconsistent paths, raises GM2032.
 * A stray next raises GM2033. A search still open when LintResult runs is reported as GM2034, with
 * no quick fix.
 */
using System.Collections.Generic;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.Rule.StateReset;

[GmlVisitor]
internal sealed class FileFindRule : SemanticContextualVisitor
{
    private static readonly HashSet<string> InnerFunctions = new() { "file_find_next" };

    public FileFindRule(ResourceContext context) : base(context)
    {
    }

    protected override void LintResult()
    {
        Token token = Source?.StartToken;
        if (token == null) return;

        Context.RaiseLintMessage(token: token, code: "GM2034");
    }

    public override int Visit(ScriptExpression expression)
    {
        // Skipped only when all four related codes are set to Ignore.
        if (FeatherRuntime.Settings.LintRule.GM2034 == LintType.Ignore &&
            FeatherRuntime.Settings.LintRule.GM2031 == LintType.Ignore &&
            FeatherRuntime.Settings.LintRule.GM2032 == LintType.Ignore &&
            FeatherRuntime.Settings.LintRule.GM2033 == LintType.Ignore)
            return 0;

        return base.Visit(expression);
    }

    public override int Visit(CallExpression expression)
    {
        if (expression.Function == "file_find_first")
        {
            if (Source != null)
            {
                Context.RaiseLintMessage(token: expression.FunctionToken, code: "GM2031");
                Source = expression;
            }
            else
                Source = expression;
        }
        else if (expression.Function == "file_find_close")
        {
            bool emitError = true;
            // Close clears Source whenever a search is open; the error is silenced only if code
            // paths are also consistent.
            if (Source != null)
            {
                if (!InconsistentCodePaths) emitError = false;
                Source = null;
            }

            if (emitError) Context.RaiseLintMessage(token: expression.FunctionToken, code: "GM2032");
        }
        else if (InnerFunctions.Contains(expression.Function))
        {
            // Outside an open search, or on inconsistent paths, GM2033 names the function.
            if (Source == null || InconsistentCodePaths)
            {
                Context.RaiseLintMessage(expression.FunctionToken, "GM2033",
                    expression.Function);
            }
        }

        return base.Visit(expression);
    }
}
