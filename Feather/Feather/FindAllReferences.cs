/*
 * Finds every token in the current runtime project that refers to a given GML variable.
 * SearchForVariable runs a private visitor over each resource context, gathers the tokens it
 * matches and removes duplicates. The visitor resolves each name to a GmlVariable and pushes it on
 * a variable stack. AcceptAndCaptureVariable pops whatever a subexpression pushed and records that
 * subexpression's end token when the popped variable matches the target by identifier and context.
 * A second stack holds contexts: its top is what "self" means and the entry below it is "other",
 * so in a dot access the right-hand name is looked up in the left-hand value's context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Parser.Visitors;
using DalroMex.Feather.Rule.Compiler;
using SolbeTec.Resources;
using GMLSpec = DalroMex.Feather.GML.LanguageSpec;
using Expression = DalroMex.Feather.GML.Parser.Expressions.Expression;

namespace DalroMex.Feather
{
    public sealed class FindAllReferences
    {
        /// <summary>
        /// Throws on a null target. Returns an empty list when no project is loaded or the target
        /// has no context, since matching compares contexts. Duplicates can arise: an assignment's
        /// right side is walked twice, so a match inside it is added twice. Distinct collapses
        /// these using Token's equality.
        /// </summary>
        public static IReadOnlyList<Token> SearchForVariable(GmlVariable target)
        {
            if (target == null) throw new ArgumentNullException(nameof(target));
            var project = FeatherRuntime.Project;
            if (project == null || target.Context == null) return new List<Token>();

            var references = new List<Token>();
            foreach (var context in project.Contexts)
            {
                // A fresh visitor for each context keeps stacks, counters and results from one
                // context out of the next.
                var visitor = new FindAllReferencesVisitor(context, target);
                context.Visit(visitor);
                references.AddRange(visitor.Results);
            }

            return references.Distinct().ToList();
        }



        /// <summary>
        /// Every Visit override returns 0. The work is done through side effects on Results and the
        /// two stacks.
        /// </summary>
        private sealed class FindAllReferencesVisitor : ContextualVisitor
        {
            private readonly GmlVariable target;
            /// <summary>
            /// These three are counters rather than flags so nested constructs can each raise and
            /// lower them. Each increment is matched by a decrement once the operand has been
            /// walked.
            /// </summary>
            private int assignmentStack;
            private int conditionalStack;
            private int derefStack;

            /// <summary>
            /// The top entry is the self context and the next one down is the other context. The 4
            /// passed to the constructor is only the initial capacity.
            /// </summary>
            private readonly Stack<ResourceContext> contextStack;
            /// <summary>
            /// Each identifier visit pushes at most one variable. A dot expression replaces its
            /// operands with the member variable. AcceptAndCaptureVariable pops only what was
            /// pushed during its own call.
            /// </summary>
            private readonly Stack<GmlVariable> variableStack;

            public List<Token> Results { get; }
            /// <summary>
            /// Stack.Peek throws on an empty stack. Anything that resolves names needs
            /// Visit(ScriptExpression) or Visit(FunctionExpression) to have pushed a context first.
            /// </summary>
            private ResourceContext SelfContext => contextStack.Peek();
            /// <summary>
            /// Null when only one context is on the stack, for example in a script with no second
            /// context pushed.
            /// </summary>
            private ResourceContext OtherContext => contextStack.Skip(1).FirstOrDefault();
            public ResourceContext CallingContext { get; private set; }
            private bool IsAssignment => assignmentStack > 0;
            private bool IsConditional => conditionalStack > 0;
            private bool IsDereferencing => derefStack > 0;

            public FindAllReferencesVisitor(ResourceContext context, GmlVariable target) : base(context)
            {
                this.target = target ?? throw new ArgumentNullException(nameof(target));
                contextStack = new Stack<ResourceContext>(4);
                variableStack = new Stack<GmlVariable>();
                assignmentStack = 0;
                conditionalStack = 0;
                derefStack = 0;
                Results = new List<Token>();
            }

            /// <summary>
            /// Clears both stacks so self and other come only from this script's container. For an
            /// event of type 4 that has a collisionObjectId, that object's context is pushed first
            /// so it ends up below self and serves as OtherContext. Self is then chosen in this
            /// order: a room instance's object context, falling back to this context when no such
            /// object exists; the object that owns an event; otherwise this context.
            /// </summary>
            public override int Visit(ScriptExpression expression)
            {
                variableStack.Clear();
                contextStack.Clear();
                var evt = Context.Container as GMEvent;
                if (evt != null && evt.eventType == 4 && evt.collisionObjectId != null)
                {
                    if (Context.Project.Contexts.TryGetObject(evt.collisionObjectId, out var collisionEvtContext))
                    {
                        contextStack.Push(collisionEvtContext);
                    }
                }
                if (Context.Container is GMRInstance instance)
                {
                    if (Context.Project.Contexts.TryGetObject(instance.ObjectResource, out var instanceContext))
                    {
                        contextStack.Push(instanceContext);
                    }
                    else
                    {
                        contextStack.Push(Context);
                    }
                }
                else if (evt != null && Context.Project.Contexts.TryGetObjectFromEvent(Context, out var eventContext))
                {
                    contextStack.Push(eventContext);
                }
                else
                {
                    contextStack.Push(Context);
                }

                // Top-level expressions are visited directly, without capture or a match check at
                // this level.
                foreach (var expr in expression.Expressions)
                {
                    expr.Accept(this);
                }

                return 0;
            }

            /// <summary>
            /// Only the context's own root function is walked. Any other function expression
            /// returns without visiting its parameters or body. Self becomes the parent context
            /// when the parent is a constructor function, the owning object when the parent is an
            /// event, and otherwise this context. This push lands on top of anything already on the
            /// stack and is never popped.
            /// </summary>
            public override int Visit(FunctionExpression expression)
            {
                if (Context.RootExpression == expression)
                {
                    CallingContext = Context.CallingContext;
                    if (Context.ParentContext.Type == ContextType.Function && Context.ParentContext.Meta.IsConstructor)
                    {
                        contextStack.Push(Context.ParentContext);
                    }
                    else if (Context.ParentContext.Type == ContextType.Event &&
                             Context.Project.Contexts.TryGetObjectFromEvent(Context.ParentContext, out var objContext))
                    {
                        contextStack.Push(objContext);
                    }
                    else
                    {
                        contextStack.Push(Context);
                    }

                    foreach (var param in expression.Parameters)
                    {
                        // A parameter name counts as a reference only when the function's context
                        // equals the target's context, so a same-named parameter in another
                        // function is ignored.
                        if (ContextIsEqual(Context, target.Context))
                        {
                            if (param.Name == target.Identifier)
                            {
                                Results.Add(param.Token);
                            }
                        }

                        // A default value is walked like any expression, so names used in it are
                        // resolved and checked.
                        AcceptAndCaptureVariable(param.Initializer, true);
                    }

                    expression.Body.Accept(this);
                    // The function's own name token is added when the function is named and the
                    // target is a function-typed variable whose type context is this context.
                    if (!expression.IsAnonymous &&
                        target.Type == eGmlType.Function &&
                        ContextIsEqual(target.Type.Context, Context))
                    {
                        Results.Add(expression.Identifier);
                    }
                }

                return 0;
            }

            /// <summary>
            /// A declared name matches under the same rule as parameters: the same identifier and
            /// this context equal to the target's context. Each initializer is walked after its
            /// name is checked.
            /// </summary>
            public override int Visit(VarExpression expression)
            {
                foreach (var declaration in expression.Declarations)
                {
                    if (declaration.Name == target.Identifier && ContextIsEqual(Context, target.Context))
                    {
                        Results.Add(declaration.Token);
                    }

                    AcceptAndCaptureVariable(declaration.Initializer, true);
                }

                return 0;
            }

            /// <summary>
            /// The operator decides how operands are walked. Operators not listed in the switch are
            /// not descended into, so names inside them are never checked.
            /// </summary>
            public override int Visit(BinaryOperatorExpression expression)
            {
                switch (expression.Operator)
                {
                    case TokenType.Assign:
                    case TokenType.AddAssign:
                    case TokenType.SubAssign:
                    case TokenType.MulAssign:
                    case TokenType.DivAssign:
                    case TokenType.ModAssign:
                    case TokenType.BitLeftShiftAssign:
                    case TokenType.BitRightShiftAssign:
                    case TokenType.NullishCoalesceAssign:
                    case TokenType.BitOrAssign:
                    case TokenType.BitAndAssign:
                    case TokenType.BitXorAssign:
                        // The left operand is the assigned name and is checked as a reference. The
                        // right side is walked twice, first without the top-level check and then
                        // with it. Any match nested inside it is therefore recorded on both walks.
                        assignmentStack++;
                        AcceptAndCaptureVariable(expression.Left, true);
                        conditionalStack++;
                        AcceptAndCaptureVariable(expression.Right, false);
                        AcceptAndCaptureVariable(expression.Right, true);
                        conditionalStack--;
                        assignmentStack--;
                        break;
                    case TokenType.EqualTo:
                    case TokenType.NotEqualTo:
                    case TokenType.GreaterThan:
                    case TokenType.GreaterThanOrEqual:
                    case TokenType.LesserThan:
                    case TokenType.LesserThanOrEqual:
                    case TokenType.ConditionalAnd:
                    case TokenType.ConditionalOr:
                        // Comparisons and logical operators walk each side once, and both sides
                        // are checked.
                        assignmentStack++;
                        AcceptAndCaptureVariable(expression.Left, true);
                        conditionalStack++;
                        AcceptAndCaptureVariable(expression.Right, true);
                        conditionalStack--;
                        assignmentStack--;
                        break;
                    case TokenType.Add:
                    case TokenType.Subtract:
                    case TokenType.Multiply:
                    case TokenType.Divide:
                    case TokenType.Modulo:
                    case TokenType.BitLeftShift:
                    case TokenType.BitRightShift:
                    case TokenType.NullishCoalesce:
                    case TokenType.BitAnd:
                    case TokenType.BitOr:
                    case TokenType.BitXor:
                        // Arithmetic and bitwise operators check both sides without raising the
                        // assignment counter.
                        AcceptAndCaptureVariable(expression.Left, true);
                        conditionalStack++;
                        AcceptAndCaptureVariable(expression.Right, true);
                        conditionalStack--;
                        break;
                    case TokenType.Dot:
                        // The left side is checked only when it is a bare identifier. In `a.b` the
                        // name `a` is checked, but in `f().b` the call is walked without checking
                        // its result. Its variable still supplies the context for the right-hand
                        // lookup.
                        var ctxVar = AcceptAndCaptureVariable(expression.Left, expression.Left is IdentifierExpression);
                        ++derefStack;
                        // The right name is resolved with self temporarily set to the left value's
                        // type context, falling back to the current self when there is no left
                        // variable or its type has no context. For example, in `other.x` the left
                        // name resolves to an instance typed with OtherContext, so `x` is looked
                        // up among that context's instance variables. While derefStack is raised,
                        // the lookups that are skipped during dereferencing are not tried.
                        contextStack.Push(ctxVar?.Type.Context ?? SelfContext);
                        var right = AcceptAndCaptureVariable(expression.Right, true);
                        contextStack.Pop();
                        --derefStack;
                        // The inner capture already popped and checked the member. Pushing it
                        // again lets the enclosing capture treat `a.b` as the variable `b`, which
                        // nested dots such as `a.b.c` rely on.
                        variableStack.Push(right);
                        break;
                }

                return 0;
            }

            public override int Visit(IdentifierExpression expression)
            {
                // Built-in variables are tried even while dereferencing, so `obj.x` resolves `x`
                // as the built-in when it is visible in this context. Argument literals skip this
                // branch. `id` is typed as an instance of the current self context.
                if (GMLSpec.Spec.IsVariableVisibleIn(expression.Value, Context, null) &&
                    GMLSpec.Spec.TryGetVariable(expression.Value, out var builtInVar) &&
                    !GMLSpec.Spec.IsArgumentLiteral(expression.Value))
                {
                    GmlType type;
                    if (expression.Value == "id")
                    {
                        type = new GmlType(eGmlType.Id, "Instance", SelfContext);
                    }
                    else
                    {
                        type = builtInVar.ToRuntimeType();
                    }

                    variableStack.Push(new GmlVariable(builtInVar.Name, type, SelfContext));
                    return 0;
                }

                // Constants are skipped after a dot, so a member that happens to share a
                // constant's name is resolved as a member.
                if (!IsDereferencing && GMLSpec.Spec.TryGetConstant(expression.Value, out var constant))
                {
                    GmlType type;
                    if (expression.Value == "self")
                    {
                        // Inside a function, a constructor function is its own struct, and any
                        // other function uses its parent. The result depends on what that context
                        // is: a constructor gives a struct type named after it, an event gives an
                        // instance of self, and anything else gives an untyped struct.
                        if (SelfContext.Type == ContextType.Function)
                        {
                            var parentContext =
                                SelfContext.Meta.IsConstructor ? SelfContext : SelfContext.ParentContext;
                            if (parentContext.Meta.IsConstructor)
                            {
                                type = new GmlType(eGmlType.Struct, parentContext.Name, parentContext);
                            }
                            else if (parentContext.Type == ContextType.Event)
                            {
                                // methods can actually be bound to self which is why we get this.
                                type = new GmlType(eGmlType.Id, "Instance", SelfContext);
                            }
                            else
                            {
                                type = eGmlType.Struct;
                            }
                        }
                        else
                        {
                            type = new GmlType(eGmlType.Id, "Instance", SelfContext);
                        }
                    }
                    else if (expression.Value == "other")
                    {
                        // This may carry a null context when only one context is on the stack.
                        type = new GmlType(eGmlType.Id, "Instance", OtherContext);
                    }
                    else if (expression.Value == "global")
                    {
                        // Typed as a struct over the project's global context, so `global.x` looks
                        // `x` up among that context's instance variables.
                        type = new GmlType(eGmlType.Struct, Context.Project.Global);
                    }
                    else
                    {
                        type = constant.ToRuntimeType();
                    }

                    variableStack.Push(new GmlVariable(constant.Name, type, SelfContext));
                    return 0;
                }

                if (!IsDereferencing && GMLSpec.Spec.TryGetFunction(expression.Value, out var function))
                {
                    // Built-in functions get a function type without a context.
                    var type = new GmlType(eGmlType.Function, expression.Value);
                    variableStack.Push(new GmlVariable(expression.Value, type, SelfContext));
                    return 0;
                }

                // Named functions known to the project get a function type whose context is the
                // function's own context.
                if (!IsDereferencing && Context.Project.Contexts.TryGetNamedFunction(expression.Value, out var evtContext))
                {
                    var type = new GmlType(eGmlType.Function, evtContext);
                    variableStack.Push(new GmlVariable(expression.Value, type, SelfContext));
                    return 0;
                }
                
                // Macros are matched even after a dot, and the macro's context becomes the
                // variable's context.
                if (Context.Project.Macros.TryGetValue(expression.Value, out var macro))
                {
                    variableStack.Push(new GmlVariable(expression.Value, macro.Context));
                    return 0;
                }

                // The enum's context is both the type context and the variable context. In
                // `E.member`, the dot therefore resolves `member` inside the enum's context.
                if (!IsDereferencing && Context.Project.Enums.TryGetValue(expression.Value, out var structCtx))
                {
                    variableStack.Push(new GmlVariable(expression.Value,
                        new GmlType(eGmlType.Struct, structCtx), structCtx));
                    return 0;
                }

                // Locals belong to the current self context and are never matched after a dot.
                if (!IsDereferencing && SelfContext.Meta.LocalVariables.TryGetValue(expression.Value, out var localVar))
                {
                    variableStack.Push(localVar);
                    return 0;
                }

                // After a dot, self is the left value's context, so this is where members such as
                // `inst.x` are found.
                if (SelfContext.Meta.InstanceVariables.TryGetValue(expression.Value, out var instanceVar))
                {
                    variableStack.Push(instanceVar);
                    return 0;
                }

                // Instance variables of the context that calls this function are tried next, so a
                // function can reach its caller's instance variables.
                if (CallingContext != null &&
                    CallingContext.Meta.InstanceVariables.TryGetValue(expression.Value, out var callingInstanceVar))
                {
                    variableStack.Push(callingInstanceVar);
                    return 0;
                }

                if (!IsDereferencing && Context.Project.Global.Meta.LocalVariables.TryGetValue(expression.Value,
                        out var globalVar))
                {
                    variableStack.Push(globalVar);
                    return 0;
                }

                // Names that match project resources are typed from the resource. A room instance
                // becomes an Instance whose context is its object's context, which stays null if
                // the lookup fails. Other resources become Asset types when they have a context. A
                // resource without a context returns without pushing anything, so its capture
                // yields null.
                if (!IsDereferencing)
                {
                    var resource = ProjectInfo.Current.FindResourceByName(expression.Value, null);
                    if (resource != null)
                    {
                        GmlType type;
                        if (resource.GetType() == typeof(GMRInstance))
                        {
                            Context.Project.Contexts.TryGetObject(((GMRInstance)resource).objectId, out var ctx);
                            type = new GmlType(eGmlType.Id, "Instance", ctx);
                        }
                        else if (Context.Project.Contexts.TryGetObject(resource, out var ctx))
                        {
                            if (resource.GetType() == typeof(GMObject))
                            {
                                Context.Project.Contexts.TryGetObject(resource, out ctx);
                            }

                            type = new GmlType(eGmlType.Asset, resource.resourceType, ctx);
                        }
                        else
                        {
                            return 0;
                        }

                        variableStack.Push(new GmlVariable(resource.name, type, Context));
                        return 0;
                    }
                }

                // An unresolved name becomes a variable in the current Context. Two unresolved
                // uses of the same name in one context therefore match each other and a target
                // built the same way.
                variableStack.Push(new GmlVariable(expression.Value, Context));
                return 0;
            }

            /// <summary>
            /// The callee and each argument are captured and checked as references.
            /// </summary>
            public override int Visit(CallExpression expression)
            {
                AcceptAndCaptureVariable(expression.FunctionExpression, true);
                for (int i = 0; i < expression.Arguments.Count; i++)
                {
                    AcceptAndCaptureVariable(expression.Arguments[i], true);
                }

                return 0;
            }

            public override int Visit(NewExpression expression)
            {
                // Only the constructor expression is captured.
                AcceptAndCaptureVariable(expression.FunctionExpression, true);
                return 0;
            }

            public override int Visit(DeleteExpression expression)
            {
                AcceptAndCaptureVariable(expression.Expression, true);
                return 0;
            }

            /// <summary>
            /// Catch and Finally are optional. All three blocks are visited directly, without
            /// capture.
            /// </summary>
            public override int Visit(TryCatchFinallyExpression expression)
            {
                expression.Try.Accept(this);
                expression.Catch?.Accept(this);
                expression.Finally?.Accept(this);

                return 0;
            }

            public override int Visit(ThrowExpression expression)
            {
                AcceptAndCaptureVariable(expression.Expression, true);
                return 0;
            }

            public override int Visit(StructLiteralExpression expression)
            {
                string contextName =
                    $"anon_struct_{expression.Token.Line}_{expression.Token.Column}";

                for (int i = 0; i < expression.Definitions.Count; i++)
                {
                    var definition = expression.Definitions[i];
                    if (definition.Key == target.Identifier &&
                        target.Context.Type == ContextType.Struct &&
                        target.Context.Name == contextName)
                    {
                        Results.Add(definition.KeyToken);
                    }

                    AcceptAndCaptureVariable(definition.Value, true);
                }

                return 0;
            }

            /// <summary>
            /// Break, continue and exit carry no names and push nothing.
            /// </summary>
            public override int Visit(BreakExpression expression)
            {
                return 0;
            }

            public override int Visit(ContinueExpression expression)
            {
                return 0;
            }

            /// <summary>
            /// The body is walked before the condition, following source order.
            /// </summary>
            public override int Visit(DoUntilExpression expression)
            {
                expression.Body.Accept(this);
                AcceptAndCaptureVariable(expression.Conditional, true);
                return 0;
            }

            public override int Visit(ExitExpression expression)
            {
                return 0;
            }

            /// <summary>
            /// Parts are walked in the order initializer, condition, body, step. Null parts are
            /// skipped by the capture's null check.
            /// </summary>
            public override int Visit(ForExpression expression)
            {
                AcceptAndCaptureVariable(expression.Initializer, true);
                AcceptAndCaptureVariable(expression.Conditional, true);
                AcceptAndCaptureVariable(expression.Body, true);
                AcceptAndCaptureVariable(expression.Statement, true);
                return 0;
            }

            public override int Visit(IfExpression expression)
            {
                AcceptAndCaptureVariable(expression.Conditional, true);
                AcceptAndCaptureVariable(expression.Then, true);
                AcceptAndCaptureVariable(expression.Else, true);
                return 0;
            }

            public override int Visit(RepeatExpression expression)
            {
                AcceptAndCaptureVariable(expression.Conditional, true);
                AcceptAndCaptureVariable(expression.Body, true);
                return 0;
            }

            public override int Visit(ReturnExpression expression)
            {
                AcceptAndCaptureVariable(expression.Body, true);
                return 0;
            }

            /// <summary>
            /// A default case has no expression to walk. The other case labels are checked as
            /// references before each branch body.
            /// </summary>
            public override int Visit(SwitchExpression expression)
            {
                AcceptAndCaptureVariable(expression.Conditional, true);
                for (int i = 0; i < expression.Branches.Count; i++)
                {
                    var branch = expression.Branches[i];
                    for (int j = 0; j < branch.Conditionals.Count; j++)
                    {
                        var conditional = branch.Conditionals[j];
                        if (conditional.CaseToken.Type != TokenType.Default)
                        {
                            AcceptAndCaptureVariable(conditional.Expression, true);
                        }
                    }

                    AcceptAndCaptureVariable(branch.Body, true);
                }

                return 0;
            }

            public override int Visit(WhileExpression expression)
            {
                AcceptAndCaptureVariable(expression.Conditional, true);
                AcceptAndCaptureVariable(expression.Body, true);
                return 0;
            }

            /// <summary>
            /// The capture expression is checked and then the body is walked. The context stack is
            /// left as it is, so names in the body resolve against the enclosing self.
            /// </summary>
            public override int Visit(WithExpression expression)
            {
                AcceptAndCaptureVariable(expression.Capture, true);
                AcceptAndCaptureVariable(expression.Body, true);
                return 0;
            }

            /// <summary>
            /// Enum declarations are left to the base visitor.
            /// </summary>
            public override int Visit(EnumExpression expression)
            {
                return base.Visit(expression);
            }

            /// <summary>
            /// IndexY is optional. A null index makes the capture return null without visiting
            /// anything.
            /// </summary>
            public override int Visit(AccessorExpression expression)
            {
                AcceptAndCaptureVariable(expression.Left, true);
                AcceptAndCaptureVariable(expression.IndexX, true);
                AcceptAndCaptureVariable(expression.IndexY, true);
                return 0;
            }

            public override int Visit(ArrayExpression expression)
            {
                AcceptAndCaptureVariable(expression.Left, true);
                AcceptAndCaptureVariable(expression.IndexX, true);
                AcceptAndCaptureVariable(expression.IndexY, true);
                return 0;
            }

            /// <summary>
            /// Each element is captured on its own, so an element that is just the target name is
            /// recorded.
            /// </summary>
            public override int Visit(ArrayLiteralExpression expression)
            {
                for (int i = 0; i < expression.Expressions.Count; i++)
                {
                    AcceptAndCaptureVariable(expression.Expressions[i], true);
                }

                return 0;
            }

            public override int Visit(BlockExpression expression)
            {
                for (int i = 0; i < expression.Expressions.Count; i++)
                {
                    expression.Expressions[i].Accept(this);
                }

                return 0;
            }

            /// <summary>
            /// Literals push nothing, so a capture around them yields null.
            /// </summary>
            public override int Visit(BooleanExpression expression)
            {
                return 0;
            }

            public override int Visit(MacroExpression expression)
            {
                return 0;
            }

            public override int Visit(NumberExpression expression)
            {
                return 0;
            }

            /// <summary>
            /// The operand of ++ or -- is checked as a reference.
            /// </summary>
            public override int Visit(PostfixOperatorExpression expression)
            {
                AcceptAndCaptureVariable(expression.Left, true);
                return 0;
            }

            public override int Visit(PrefixOperatorExpression expression)
            {
                AcceptAndCaptureVariable(expression.Right, true);
                return 0;
            }

            public override int Visit(StringExpression expression)
            {
                return 0;
            }

            /// <summary>
            /// The condition and both branches are each captured and checked.
            /// </summary>
            public override int Visit(TernaryExpression expression)
            {
                AcceptAndCaptureVariable(expression.Conditional, true);
                AcceptAndCaptureVariable(expression.Then, true);
                AcceptAndCaptureVariable(expression.Else, true);
                return 0;
            }

            public override int Visit(EndOfScriptExpression expression)
            {
                return 0;
            }

            /// <summary>
            /// Returns null for a null expression. Comparing the stack count before and after the
            /// visit makes the pop happen only when this visit pushed something. For example, with
            /// two variables already stacked, an identifier raises the count to three and is
            /// popped. An if statement leaves the count at two, so the capture returns null and
            /// does not take a variable belonging to an outer expression. On a match, the recorded
            /// token is the expression's end token.
            /// </summary>
            private GmlVariable AcceptAndCaptureVariable(Expression expr, bool trackAsReference)
            {
                if (expr == null) return null;
                var stackLength = variableStack.Count;
                expr.Accept(this);
                var variable = variableStack.Count > 0 && variableStack.Count != stackLength
                    ? variableStack.Pop()
                    : null;
                if (trackAsReference && VarIsEqual(variable, target))
                {
                    Results.Add(expr.EndToken);
                }

                return variable;
            }

            /// <summary>
            /// False when the left side is null. Otherwise two variables match if they are the same
            /// object, or if they have the same identifier and equal contexts.
            /// </summary>
            private static bool VarIsEqual(GmlVariable lhs, GmlVariable rhs)
            {
                if (lhs == null) return false;
                if ((object)lhs == rhs) return true;
                return lhs.Identifier == rhs.Identifier && ContextIsEqual(lhs.Context, rhs.Context);
            }

            /// <summary>
            /// False when the left side is null. Otherwise two contexts match if they are the same
            /// object, or if their types and names are equal and they share the same container
            /// object by reference.
            /// </summary>
            private static bool ContextIsEqual(ResourceContext lhs, ResourceContext rhs)
            {
                if (lhs == null) return false;
                if ((object)lhs == rhs) return true;

                return lhs.Type == rhs.Type &&
                       (object)lhs.Container == rhs.Container &&
                       lhs.Name == rhs.Name;
            }
        }
    }
}
