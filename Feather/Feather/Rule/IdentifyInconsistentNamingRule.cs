/*
 * Checks identifiers in GML code against the configured naming rules and offers a project-wide
 * rename to a conforming name. The visitors pick out variable declarations, identifiers, enum
 * names and members, macro names, and function parameters and names, and pass each token to
 * MarkIfViolating. ResolveRuleFor chooses the naming rule by what the name refers to.
 * currentEnumClass is set while enum members are visited so that they resolve to the enum-member
 * rule. The whole walk is skipped when GM2017 is set to Ignore.
 */
using System;
using System.Linq;
using DalroMex.Feather.Config;
using DalroMex.Feather.GML;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Parser.Visitors;
using DalroMex.Feather.GML.Rewriting;
using DalroMex.Feather.Rule.Compiler;
using DalroMex.Feather.Rule.Rewriting;
using SolbeTec.Resources;
using static DalroMex.Feather.ContextMetadata;

namespace DalroMex.Feather.Rule
{
    /// <remarks>
    /// GM2017 | Detects naming conventions of events and code.
    /// </remarks>
    [GmlVisitor]
    internal sealed class IdentifyInconsistentNamingRule : ContextualVisitor
    {
        /// <summary>
        /// Name of the enum whose members are being visited, or null outside one; ResolveRuleFor
        /// reads it.
        /// </summary>
        private string? currentEnumClass;

        public IdentifyInconsistentNamingRule(ResourceContext context)
            : base(context)
        {
            currentEnumClass = null;
        }

        public override int Visit(ScriptExpression expression)
        {
            if (FeatherRuntime.Settings.LintRule.GM2017 == LintType.Ignore)
                return default;

            return base.Visit(expression);
        }

        public override int Visit(VarExpression expression)
        {
            for (var i = 0; i < expression.Declarations.Count; i++)
            {
                var decl = expression.Declarations[i];
                MarkIfViolating(decl.Token);
                // Declarations are handled here and base is not called, so each declared name is
                // marked once and only the initializer is walked further.
                decl.Initializer?.Accept(this);
            }
            return default;
        }

        public override int Visit(IdentifierExpression expression)
        {
            MarkIfViolating(expression.Token);
            return base.Visit(expression);
        }

        public override int Visit(EnumExpression expression)
        {
            MarkIfViolating(expression.NameToken);
            // This is set after the enum name itself is marked, so only the members resolve to the
            // enum-member rule; it is cleared once they are done.
            currentEnumClass = expression.Name;
            for (var i = 0; i < expression.Declarations.Count; i++)
            {
                var field = expression.Declarations[i];
                MarkIfViolating(field.IdentifierToken);
            }
            currentEnumClass = null;
            return default;
        }

        public override int Visit(FunctionExpression expression)
        {
            // The root function's parameters and body are checked; a nested function expression
            // only has its name checked, and its body is not walked.
            if (Context.RootExpression == expression)
            {
                for (var i = 0; i < expression.Parameters.Count; i++)
                {
                    var parameter = expression.Parameters[i];
                    MarkIfViolating(parameter.Token);
                }
                expression.Body.Accept(this);
            }
            else
            {
                MarkIfViolating(expression.Identifier);
            }
            return default;
        }

        public override int Visit(CallExpression expression)
        {
            // Only the arguments are walked; the called function's name is not passed to
            // MarkIfViolating from here.
            for (var i = 0; i < expression.Arguments.Count; i++)
            {
                var arg = expression.Arguments[i];
                arg.Accept(this);
            }
            return default;
        }

        public override int Visit(BinaryOperatorExpression expression)
        {
            if (expression.Operator == TokenType.Dot)
            {
                if (expression.Left is IdentifierExpression leftExpr)
                {
                    // For Enum.Member, the left side is checked as usual and the right side is
                    // visited with currentEnumClass set. A member of a built-in enum then gets no
                    // rule, and a project enum member gets the enum-member rule.
                    if (Context.Project.Enums.ContainsKey(leftExpr.Value) || LanguageSpec.Spec.TryGetEnumeration(leftExpr.Value, out _))
                    {
                        expression.Left.Accept(this);
                        currentEnumClass = leftExpr.Value;
                        expression.Right.Accept(this);
                        currentEnumClass = null;
                        return default;
                    }
                }
            }
            return base.Visit(expression);
        }

        public override int Visit(MacroExpression expression)
        {
            MarkIfViolating(expression.NameToken);
            return default;
        }

        private void MarkIfViolating(Token token)
        {
            string? oldIdent = token?.Value;

            // Empty names, built-in identifiers and names on the block list are never reported.
            if (string.IsNullOrEmpty(oldIdent) || LanguageSpec.Spec.IsBuiltInIdentifier(oldIdent))
                return;

            if (FeatherRuntime.Settings.NamingRule.IsNameBlocked(oldIdent))
                return;

            NamingRule? rule = ResolveRuleFor(token);
            if (rule is null || rule.Validate(oldIdent))
                return;

            // The suggested name is computed now, but the rename runs only when the quick fix is
            // applied, rewriting every occurrence through the global rewriter.
            string newIdent = rule.FixIdentConformity(oldIdent);
            Context.RaiseQuickFix(token, $"Rename to '{newIdent}'", delegate
            {
                GmlVariable variable = new(oldIdent, Context);
                FeatherRuntime.Rewriter.ApplyToAll(new RenameIdentifierRewriter(variable, newIdent));
            });


            Context.RaiseLintMessage(token, "GM2017", newIdent);
        }

        private NamingRule? ResolveRuleFor(Token token)
        {
            if (token is null)
                throw new ArgumentNullException(nameof(token));
            if (token.Value is null)
                return null;

            // check if used as a builtin enum
            if (LanguageSpec.Spec.TryGetEnumeration(token.Value, out _))
                return null;

            // Inside an enum the enum decides: members of built-in enums are left alone, and any
            // other member gets the enum-member rule regardless of the checks below.
            if (currentEnumClass is not null)
            {
                if (LanguageSpec.Spec.TryGetEnumeration(currentEnumClass, out _))
                    return null;
                return FeatherRuntime.Settings.NamingRule.EnumMember;
            }

            // The checks below run in order and the first match wins; for example, a name that is
            // both a macro and a resource gets the macro rule.
            if (Context.Project.Enums.ContainsKey(token.Value))
                return FeatherRuntime.Settings.NamingRule.Enum;

            if (Context.Project.Macros.ContainsKey(token.Value))
                return FeatherRuntime.Settings.NamingRule.Macro;

            // Instance variables of a constructor function are held to the Function naming rule
            // rather than the instance-variable rule.
            if (Context.Type == ContextType.Function && Context.Meta.IsConstructor && Context.Meta.InstanceVariables.ContainsKey(token.Value))
                return FeatherRuntime.Settings.NamingRule.Function;

            if (Context.Project.Contexts.TryGetFunction(token.Value, out var context))
            {
                if (!context.Meta.IsConstructor)
                    return FeatherRuntime.Settings.NamingRule.Function;
                else
                    return FeatherRuntime.Settings.NamingRule.ConstructorFunction;
            }

            // Resources are matched by name and mapped by type; any type not listed falls back to
            // OtherResource.
            var resource = ProjectInfo.Current.FindResourceByName(token.Value);
            if (resource is not null)
            {
                return resource switch
                {
                    GMSprite => FeatherRuntime.Settings.NamingRule.Sprite,
                    GMTileSet => FeatherRuntime.Settings.NamingRule.TileSet,
                    GMSound => FeatherRuntime.Settings.NamingRule.Sound,
                    GMPath => FeatherRuntime.Settings.NamingRule.Path,
                    GMScript => FeatherRuntime.Settings.NamingRule.Script,
                    GMShader => FeatherRuntime.Settings.NamingRule.Shader,
                    GMFont => FeatherRuntime.Settings.NamingRule.Font,
                    GMTimeline => FeatherRuntime.Settings.NamingRule.Timeline,
                    GMObject => FeatherRuntime.Settings.NamingRule.Object,
                    GMRoom => FeatherRuntime.Settings.NamingRule.Room,
                    GMAnimCurve => FeatherRuntime.Settings.NamingRule.AnimationCurve,
                    GMSequence => FeatherRuntime.Settings.NamingRule.Sequence,
                    _ => FeatherRuntime.Settings.NamingRule.OtherResource
                };
            }

            if (Context.Type == ContextType.Function && Context.Meta.Parameters.Any(x => x.Name == token.Value))
                return FeatherRuntime.Settings.NamingRule.ParamVariable;

            // A local counts only when declared in this same context; anything still unmatched is
            // treated as an instance variable.
            if (Context.Meta.LocalVariables.TryGetValue(token.Value, out var variable) && variable.Context == Context)
                return FeatherRuntime.Settings.NamingRule.LocalVariable;

            return FeatherRuntime.Settings.NamingRule.InstanceVariable;
        }
    }
}
