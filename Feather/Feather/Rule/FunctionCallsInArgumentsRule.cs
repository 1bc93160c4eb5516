using System.Linq;
using DalroMex.Feather.Config;
using DalroMex.Feather.GML;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.Rule
{
    /// <remarks>
    /// GM2023 | Function calls within other function calls may cause unintended behaviour.
    /// </remarks>
    [GmlVisitor]
    internal sealed class FunctionCallsInArgumentsRule : ContextualVisitor
    {
        public FunctionCallsInArgumentsRule(ResourceContext context)
            : base(context)
        {
        }

        public override int Visit(ScriptExpression expression)
        {
            if (FeatherRuntime.Settings.LintRule.GM2023 == LintType.Ignore)
                return default;

            return base.Visit(expression);
        }

        public override int Visit(CallExpression expression)
        {
            if (expression.Arguments.Count > 1)
            {
                // Despite its name, true means no impure call has been seen yet; it turns false
                // after the first one.
                var seenFirstImpure = true;
                // Only arguments that are themselves direct calls count; calls nested deeper
                // inside an argument are not inspected.
                foreach (var argument in expression.Arguments.OfType<CallExpression>().ToList())
                {
                    // Unknown functions count as impure, so unresolved calls can trigger the
                    // warning.
                    var pure = false; // If we don't know, assume it's not
                    if (LanguageSpec.Spec.TryGetFunction(argument.Function, out var d)) // Check for built-in function
                        pure = d.Pure;
                    // A user function overrides a built-in of the same name, since it is checked
                    // second.
                    if (Context.Project.Contexts.TryGetFunction(argument.Function, out var f)) // Check for user defined function
                        pure = f.Meta.Documentation.Pure;

                    if (!pure)
                    {
                        // This is an impure function, so evaluation order could be very relevant
                        if (!seenFirstImpure) // Is this the first impure function call?
                            Context.RaiseLintMessage(argument.FunctionToken, "GM2023");
                        seenFirstImpure = false;
                    }
                }
            }

            // Continues into the arguments so nested calls are checked against their own argument
            // lists.
            return base.Visit(expression);
        }
    }
}
