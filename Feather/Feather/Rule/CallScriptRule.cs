/*
 * Reports GM2039 where a script resource is called by name as if it were a function, or is passed
 * by name to script_execute or script_execute_ext. A name counts as a script only when the project
 * has no function context of that name and the resource found under it is a GMScript. The whole
 * walk is skipped when the rule is set to Ignore.
 */
using SolbeTec.GUI.Gadgets;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Visitors;
using System.Linq;
using SolbeTec.Resources;

namespace DalroMex.Feather.Rule
{
    /// <summary>
    /// Detects usages of calling scripts with brackets
    /// </summary>
    [GmlVisitor]
    public sealed class CallScriptRule : ContextualVisitor
    {

        public CallScriptRule(ResourceContext context) : base(context)
        {

        }

        public override int Visit(ScriptExpression expression)
        {
            if (FeatherRuntime.Settings.LintRule.GM2039 == LintType.Ignore)
            {
                return 0;
            }

            return base.Visit(expression);
        }

        public override int Visit(CallExpression expression)
        {
            string func = expression.Function;

            if (func == "script_execute" || func == "script_execute_ext")
            {
                // For the execute calls, only a bare identifier in first position is checked, and
                // that identifier's token is the one marked.
                if (expression.Arguments.FirstOrDefault() is IdentifierExpression id &&
                    CheckNameIsScript(id.Value))
                {
                    Mark(id.Token);
                }
            }
            else if (CheckNameIsScript(func))
            {
                Mark(expression.FunctionToken);
            }

            return base.Visit(expression);
        }

        private void Mark(GML.Lexer.Token token)
        {
            Context.RaiseLintMessage(token, "GM2039");
        }

        private bool CheckNameIsScript(string name)
        {
            return !Context.Project.Contexts.TryGetFunction(name, out _) && ProjectInfo.Current.FindResourceByName(name) is GMScript;
        }
    }
}
