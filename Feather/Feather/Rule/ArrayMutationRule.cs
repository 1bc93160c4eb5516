/*
 * Reports GM2038 on local arrays that are written through a plain index inside a script or
 * function, where the variable is never read elsewhere in that body, and offers two quick fixes.
 * Each script or function visit pushes a Scope, walks the body, marks every recorded write whose
 * variable identifier never reached that scope's ReturnedVariables set, and then pops the Scope.
 * Assignment visits raise AssignmentStack only while the target side is walked, and index visits
 * raise IndexerStack while indices are walked. These two counters are how array writes are told
 * apart from plain reads. Both entry visits do nothing when the rule is set to Ignore or the
 * project's copy-on-write option is off.
 */
using SolbeTec.GUI.Gadgets;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Parser.Visitors;
using DalroMex.Feather.GML.Rewriting;
using DalroMex.Feather.Rule.Compiler;
using DalroMex.Feather.Rule.Rewriting;
using System;
using System.Collections.Generic;
using SolbeTec.Resources;

namespace DalroMex.Feather.Rule
{
    /// <summary>
    /// Detects local arrays that are mutated by assignment but never returned
    /// </summary>
    [GmlVisitor]
    public sealed class ArrayMutationRule : ContextualVisitor
    {
        /// <summary>
        /// Per-body tracking state, kept on a stack so that an enclosing script's records stay
        /// apart from those of nested functions.
        /// </summary>
        private sealed class Scope
        {
            public ResourceContext Context { get; }

            /// <summary>
            /// Qualifying array writes paired with the variable they resolved to, reported only
            /// after the whole body is walked, once all reads are known.
            /// </summary>
            public List<Tuple<GmlVariable, ArrayExpression>> OffendingReferences { get; }

            /// <summary>
            /// Identifiers that were returned, or read outside an assignment target; any such read
            /// clears a recorded write for that identifier.
            /// </summary>
            public HashSet<string> ReturnedVariables { get; }

            /// <summary>
            /// Nonzero while the left side of an assignment operator is being walked; each nested
            /// assignment adds one.
            /// </summary>
            public int AssignmentStack { get; set; } = 0;

            /// <summary>
            /// Nonzero while index expressions are walked, so arrays nested inside another array's
            /// brackets are never recorded.
            /// </summary>
            public int IndexerStack { get; set; } = 0;

            public Scope(ResourceContext context)
            {
                if (context == null) throw new ArgumentNullException(nameof(context));

                this.Context = context;

                OffendingReferences = new List<Tuple<GmlVariable, ArrayExpression>>();
                ReturnedVariables = new HashSet<string>();

                this.AssignmentStack = 0;
                this.IndexerStack = 0;
            }
        }

        /// <summary>
        /// Current peeks the innermost Scope, so any visit that reaches Current needs a script or
        /// function visit to have pushed first.
        /// </summary>
        private readonly Stack<Scope> scopes;

        private Scope Current => scopes.Peek();

        public ArrayMutationRule(ResourceContext context) : base(context)
        {
            scopes = new Stack<Scope>();
        }

        public override int Visit(ArrayExpression expression)
        {
            // A write is recorded only when the array resolves and sits directly on an assignment
            // target (AssignmentStack above zero, IndexerStack zero). It must also be a local of
            // this visitor's context, the scope must not be an event, and the parent list for this
            // context's name must exist and not hold exactly one entry. For a[i] = 5, a[i] arrives
            // with AssignmentStack 1 and IndexerStack 0; in b[a[0]] = 1, the inner a[0] arrives
            // with IndexerStack 1 and is skipped.
            GmlVariable arrVar = ResolveVariable(expression.Left);

            if (arrVar != null && Current.AssignmentStack > 0 && Current.IndexerStack == 0 &&
                Context.Meta.LocalVariables.ContainsKey(arrVar.Identifier) &&
                Current.Context.Type != ContextType.Event &&
                Context.Project.FunctionParentContexts.TryGetValue(Context.Name, out var parents) &&
                parents.Count != 1)
            {
                Current.OffendingReferences.Add(new Tuple<GmlVariable, ArrayExpression>(arrVar, expression));
            }

            // The array name is walked while AssignmentStack is still raised, so a written array's
            // identifier is not counted as a read.
            expression.Left.Accept(this);
            // AssignmentStack stays raised here too, so identifiers inside a target's brackets,
            // such as i in a[i] = 5, are not added to ReturnedVariables.
            Current.IndexerStack += 1;
            expression.IndexX?.Accept(this);
            expression.IndexY?.Accept(this);
            Current.IndexerStack -= 1;
            return 0;
        }

        public override int Visit(AccessorExpression expression)
        {
            expression.Left.Accept(this);
            Current.IndexerStack += 1;
            expression.IndexX.Accept(this);
            expression.IndexY?.Accept(this);
            Current.IndexerStack -= 1;
            return 0;
        }

        public override int Visit(ReturnExpression expression)
        {
            // Returning an identifier, or a binary expression ending in one, adds that variable's
            // identifier, which shields its recorded writes.
            GmlVariable var = ResolveVariable(expression.Body);
            if (var != null)
            {
                Current.ReturnedVariables.Add(var.Identifier);
            }

            return base.Visit(expression);
        }

        public override int Visit(IdentifierExpression expression)
        {
            GmlVariable var = ResolveVariable(expression);
            // A read outside any assignment target counts as a use.
            if (var != null && Current.AssignmentStack == 0)
            {
                Current.ReturnedVariables.Add(var.Identifier);
            }

            return 0;
        }

        public override int Visit(BinaryOperatorExpression expression)
        {
            // amt is 1 for plain and compound assignment tokens and 0 for every other operator;
            // the right side is walked after the decrement, so its identifiers count as reads.
            int amt = expression.Token.Type is TokenType.Assign or TokenType.AddAssign or TokenType.SubAssign or TokenType.MulAssign or TokenType.DivAssign or TokenType.ModAssign or TokenType.BitLeftShiftAssign or TokenType.BitRightShiftAssign or TokenType.BitOrAssign or TokenType.BitAndAssign or TokenType.BitXorAssign ? 1 : 0;
            Current.AssignmentStack += amt;

            expression.Left.Accept(this);

            Current.AssignmentStack -= amt;

            expression.Right.Accept(this);
            return 0;
        }

        public override int Visit(ScriptExpression expression)
        {
            // Returning early skips the whole subtree, so no nested function is visited either.
            if (FeatherRuntime.Settings.LintRule.GM2038 == LintType.Ignore)
            {
                return 0;
            }
            if (!ProjectInfo.Current.GetOptions<GMMainOptions>().option_copy_on_write_enabled)
            {
                return 0;
            }

            scopes.Push(new Scope(Context));

            int ret = base.Visit(expression);

            // Filtering waits for the full walk, so a read placed after the write still clears it.
            foreach (var offendingRef in Current.OffendingReferences)
            {
                if (!Current.ReturnedVariables.Contains(offendingRef.Item1.Identifier))
                {
                    Mark(offendingRef.Item2);
                }
            }

            scopes.Pop();

            return ret;
        }

        public override int Visit(FunctionExpression expression)
        {
            if (FeatherRuntime.Settings.LintRule.GM2038 == LintType.Ignore)
            {
                return 0;
            }
            if (!ProjectInfo.Current.GetOptions<GMMainOptions>().option_copy_on_write_enabled)
            {
                return 0;
            }

            // A function without its own context is skipped along with its body; otherwise its
            // Scope carries that function's context, which ResolveVariable and Mark then use.
            if (!Context.Project.Contexts.TryGetFunction(expression.FunctionName, out var ctx))
            {
                return 0;
            }

            scopes.Push(new Scope(ctx));

            int ret = base.Visit(expression);

            foreach (var offendingRef in Current.OffendingReferences)
            {
                if (!Current.ReturnedVariables.Contains(offendingRef.Item1.Identifier))
                {
                    Mark(offendingRef.Item2);
                }
            }

            scopes.Pop();

            return ret;
        }

        private void Mark(ArrayExpression arrayExpr)
        {
            if (arrayExpr == null) throw new ArgumentNullException(nameof(arrayExpr));

            Token startToken = arrayExpr.Left.StartToken;
            Token endToken = arrayExpr.EndToken;

            // The button callbacks run after this Scope has been popped, so they cannot read
            // Current.
            ResourceContext cc = Current.Context; // local var for passing to lambda

            Context.RaiseLintMessage(startToken, endToken, "GM2038");
            // The first fix rewrites this array write into accessor form.
            Context.RaiseQuickFix(startToken, endToken, "Mutate via accessor", new ButtonClick(() =>
            {
                FeatherRuntime.Rewriter.ApplyTo(cc, new MutateViaAccessorRewriter(arrayExpr));
            }));

            Context.RaiseQuickFix(startToken, endToken, "Return array at end of script", new ButtonClick(() =>
            {
                // The second fix fills the template with the array's left expression, so arr gives
                // return arr;, and appends it at the end of the captured context.
                Expression ast = AstBuilder.BuildFrom("return {Ident};", arrayExpr, new Dictionary<string, Expression>
                {
                    ["Ident"] = arrayExpr.Left
                });

                FeatherRuntime.Rewriter.ApplyTo(cc, AppendExpressionRewriter.AtEnd(ast));
            }));
        }

        private GmlVariable ResolveVariable(Expression expression)
        {
            // Names in IntrinsicArrays never resolve. In an event, the owning object's instance
            // variables are searched first; after that, the scope context's instance variables are
            // searched, then its locals.
            if (expression is IdentifierExpression id &&
                !IntrinsicArrays.Contains(id.Value))
            {
                if (Current.Context.Type == ContextType.Event &&
                    Current.Context.Project.Contexts.TryGetObjectFromEvent(Current.Context, out var contextObj) &&
                    contextObj.Meta.InstanceVariables.TryGetValue(id.Value, out var instanceVar))
                {
                    return instanceVar;
                }
                else if (Current.Context.Meta.InstanceVariables.TryGetValue(id.Value, out var existInstVar) ||
                         Current.Context.Meta.LocalVariables.TryGetValue(id.Value, out existInstVar))
                {
                    return existInstVar;
                }
                else
                {
                    return null;
                }
            }
            else if (expression is BinaryOperatorExpression binOp &&
                     binOp.Right is IdentifierExpression rightId)
            {
                if (Current.Context.Type == ContextType.Event &&
                    Current.Context.Project.Contexts.TryGetObjectFromEvent(Current.Context, out var contextObj) &&
                    contextObj.Meta.InstanceVariables.TryGetValue(rightId.Value, out var instanceVar))
                {
                    return instanceVar;
                }
                else if (Current.Context.Meta.InstanceVariables.TryGetValue(rightId.Value, out var existInstVar) ||
                        Current.Context.Meta.LocalVariables.TryGetValue(rightId.Value, out existInstVar))
                {
                    return existInstVar;
                }
                else
                {
                    return null;
                }
            }

            return null;
        }

        private static readonly HashSet<string> IntrinsicArrays = new HashSet<string>
        {
            "alarm", "argument", "view_camera", "view_visible", "view_xport", "view_yport", "view_wport", "view_hport", "view_surface_id"
        };

        /// <summary>
        /// Replaces the single marked array write with an accessor expression and leaves the rest
        /// of the tree to the base rewriter.
        /// </summary>
        private sealed class MutateViaAccessorRewriter : RewriteVisitor
        {
            private readonly ArrayExpression targetExpr;

            public MutateViaAccessorRewriter(ArrayExpression targetExpr)
            {
                if (targetExpr == null) throw new ArgumentNullException(nameof(targetExpr));

                this.targetExpr = targetExpr;
            }

            public override Expression Visit(ArrayExpression expression)
            {
                // The target is matched by hash code; every other array expression passes through
                // unchanged.
                if (expression.GetHashCode() != targetExpr.GetHashCode())
                {
                    return base.Visit(expression);
                }

                // A space is prepended to the index so it does not sit against the new [@ token,
                // which turns a[i] into a[@ i].
                expression.IndexX.Token.Whitespace = $"{expression.IndexX.Token.Whitespace} ";
                Token token = expression.Token;
                // The new opening token takes the old token's resource and position; the name,
                // indices, comma and closing token are carried over.
                return new AccessorExpression(
                     new Token(TokenType.AccessorArray, "[@", "", token.Resource, token.Line, token.Column, token.Position),
                     expression.EndToken,
                     expression.Left,
                     TokenType.AccessorArray,
                     expression.IndexX,
                     expression.IndexY,
                     expression.IndexXCommaToken
                );
            }
        }
    }
}
