/*
 * Walks a parsed GML script tree and appends one semantic-token entry to a shared list for each
 * identifier, macro and declaration it classifies. Each entry holds a zero-based line, column,
 * length, token type and modifiers. While walking, it also infers a GmlType for each expression,
 * so later dereferences, with-blocks and calls know which resource context to search for names. A
 * stack of resource contexts supplies "self" (top) and "other" (next); with-blocks and dot
 * dereferences push and pop it. Nesting counters change how identifiers resolve and what indexed
 * accesses yield. Named nested functions are walked by a fresh visitor over their own context that
 * writes into the same list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using DalroMex.Feather;
using DalroMex.Feather.GML;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Parser.Visitors;
using DalroMex.Feather.GUI.Intellisense;
using DalroMex.Feather.Multiplatform;
using DalroMex.Feather.Rule.Compiler;

using OmniSharp.Extensions.JsonRpc;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using Range = OmniSharp.Extensions.LanguageServer.Protocol.Models.Range;

using SolbeTec.Resources;

using SemanticTokenType = OmniSharp.Extensions.LanguageServer.Protocol.Models.SemanticTokenType;

namespace GameMakerLanguageServer.Handlers;

/// <summary>
/// Statement visits return null and expression visits return the inferred type, so callers either
/// discard results or test them for null before use.
/// </summary>
internal sealed class SemanticTokensVisitor : IExpressionVisitor<GmlType>
{
    #region -- Modifiers --

    /// <summary>
    /// Modifier sets are built once and reused by every Push call rather than allocating a new
    /// array per token.
    /// </summary>
    private static readonly SemanticTokenModifier[] StaticModifier = { SemanticTokenModifier.Static };

    private static readonly SemanticTokenModifier[] GlobalModifier = { GmlSemanticTokenModifier.Global };

    private static readonly SemanticTokenModifier[] DeprecatedModifier = { SemanticTokenModifier.Deprecated };

    /// <summary>
    /// DefaultLibrary marks names that come from the built-in language spec rather than from the
    /// project.
    /// </summary>
    private static readonly SemanticTokenModifier[] SpecVariableModifier = { SemanticTokenModifier.DefaultLibrary };

    /// <summary>
    /// Built-in names flagged deprecated in the spec carry both modifiers at once.
    /// </summary>
    private static readonly SemanticTokenModifier[] DeprecatedSpecVariableModifier =
        { SemanticTokenModifier.DefaultLibrary, SemanticTokenModifier.Deprecated };

    /// <summary>
    /// Used whenever a token needs no modifier, so every Push call still passes a non-null array.
    /// </summary>
    private static readonly SemanticTokenModifier[] NoModifiers = Array.Empty<SemanticTokenModifier>();

    #endregion

    /// <summary>
    /// Depth of expression-position visits: conditions, initializers, call arguments, right-hand
    /// sides and index expressions. While above zero, AccessorExpression reduces a collection to
    /// its element type.
    /// </summary>
    private int conditionalStack;
    /// <summary>
    /// Above zero only while the right side of a dot is visited. Local, built-in constant and
    /// function, enum, global, asset and extension lookups are then skipped, so in a.b the name b
    /// resolves against the pushed context's members.
    /// </summary>
    private int derefStack;
    /// <summary>
    /// Above zero while a new expression's callee is visited. CallExpression then requires a
    /// constructor and returns a struct type, and it lowers the count while visiting arguments so
    /// calls nested in the arguments are not treated as constructions.
    /// </summary>
    private int newStack;
    /// <summary>
    /// Above zero inside a with body; unresolved identifiers there are typed ArgumentIdentity
    /// instead of Undefined.
    /// </summary>
    private int withStack;

    /// <summary>
    /// Name of the variable currently receiving a function value. Visit(FunctionExpression) builds
    /// its lookup key from it instead of the function's own name, e.g. foo = function() {} is
    /// looked up as "foo". It is cleared after each declaration or assignment, and it is saved and
    /// cleared around call arguments and struct literals.
    /// </summary>
    private string? currentVarDeclIdent;

    /// <summary>
    /// Requested client line range; null means every statement is visited.
    /// </summary>
    private readonly OmniSharp.Extensions.LanguageServer.Protocol.Models.Range range;

    private readonly CancellationToken cancellationToken;

    /// <summary>
    /// The top of the stack is the current self context and the element beneath it is other; with
    /// and dereference visits push onto it and must pop in the same visit.
    /// </summary>
    private readonly Stack<ResourceContext> contextStack;
    private readonly Stack<FunctionExpression> inheritanceStack;
    private bool diveInheritanceOneShot;

    /// <summary>
    /// Output list, also handed to the visitors created for nested named functions, so all tokens
    /// for one request collect here in visit order.
    /// </summary>
    private readonly List<TokenInfo> builder;

    /// <summary>
    /// The resource whose code is being walked; LocalContext returns the same object.
    /// </summary>
    public ResourceContext Context { get; }
    public ResourceContext LocalContext => Context;
    /// <summary>
    /// Stack.Peek throws on an empty stack, so this is valid only after Visit(ScriptExpression) or
    /// the root function visit has pushed a context.
    /// </summary>
    public ResourceContext SelfContext => contextStack.Peek();
    /// <summary>
    /// Null when only one context is on the stack, e.g. at the top level of a non-collision script.
    /// </summary>
    public ResourceContext? OtherContext => contextStack.Skip(1).FirstOrDefault();
    /// <summary>
    /// Set only when the root function of the context is visited, from the context's own
    /// CallingContext.
    /// </summary>
    public ResourceContext? CallingContext { get; private set; }

    /// <summary>
    /// Locals always come from the walked resource, while instance and static variables follow
    /// SelfContext, so with-blocks and dereferences change which members are found.
    /// </summary>
    public Dictionary<string, GmlVariable> LocalVariables => LocalContext.Meta.LocalVariables;

    [System.Diagnostics.DebuggerDisplay("{Values}")]
    public Dictionary<string, GmlVariable> InstanceVariables => SelfContext.Meta.InstanceVariables;

    public Dictionary<string, GmlVariable> StaticVariables => SelfContext.Meta.StaticVariables;

    private bool IsConditional => conditionalStack > 0;

    private bool IsDereferencing => derefStack > 0;

    private bool InNewExpression => newStack > 0;

    private bool InWithContext => withStack > 0;

    /// <summary>
    /// The builder argument is required; range may be null. Both stacks start empty, so one of the
    /// two root visits must seed contextStack before anything reads SelfContext.
    /// </summary>
    public SemanticTokensVisitor(ResourceContext context, List<TokenInfo> builder, OmniSharp.Extensions.LanguageServer.Protocol.Models.Range? range, CancellationToken cancellationToken)
    {
        Context = context;
        this.builder = builder ?? throw new ArgumentNullException(nameof(builder));

        this.range = range;
        this.cancellationToken = cancellationToken;

        contextStack = new Stack<ResourceContext>(8);
        inheritanceStack = new Stack<FunctionExpression>(8);
    }

    /// <summary>
    /// Entry point for a whole script: rebuilds the context stack for the kind of container this
    /// code lives in, then visits each top-level statement inside the requested range.
    /// </summary>
    public GmlType? Visit(ScriptExpression expression)
    {
        // Clearing drops contexts left by any earlier visit, so self and other are derived only
        // from this container.
        contextStack.Clear();

        // For a collision event, the collided-with object is pushed first, so it sits under self
        // and becomes OtherContext. Example: obj_A colliding with obj_B gives stack [B], then A is
        // pushed by the event branch below, so self is A and other is B.
        if (Context.Container is GMEvent e && e.eventType == (int)EventType.Collision && e.collisionObjectId != null && Context.Project.Contexts.TryGetObject(e.collisionObjectId, out ResourceContext? root))
        {
            contextStack.Push(root);
        }

        // Room instance creation code runs as the placed instance's object; when that object has
        // no context, the code's own context stands in as self.
        if (Context.Container is GMRInstance inst && inst.ObjectResource != null)
        {
            if (Context.Project.Contexts.TryGetObject(inst.ObjectResource, out ResourceContext? drainer))
            {
                contextStack.Push(drainer);
            }
            else
            {
                contextStack.Push(Context);
            }
        }
        else if (Context.Container is GMEvent && Context.Project.Contexts.TryGetObjectFromEvent(Context, out ResourceContext? drain))
        {
            contextStack.Push(drain);
        }
        else if (Context.Type == ContextType.Global)
        {
            contextStack.Push(Context.Project.Global);
        }
        else
        {
            contextStack.Push(Context);
        }

        if (SelfContext == null)
        {
            System.Diagnostics.Debugger.Break();
        }

        IReadOnlyList<Expression> exprs = expression.Expressions;
        int count = exprs.Count;
        // Each statement is checked against the range before visiting, and cancellation is tested
        // per visited statement, so a cancelled request stops between statements with
        // OperationCanceledException.
        for (int i = 0; i < count; i++)
        {
            Expression item = exprs[i];
            if (IsExpressionInRange(item))
            {
                cancellationToken.ThrowIfCancellationRequested();

                item.Accept(this);
            }
        }

        return null;
    }

    /// <summary>
    /// Handles both the root function of a context, which resets state and walks the body, and a
    /// function nested inside other code, which is highlighted and handed to a separate visitor.
    /// </summary>
    public GmlType Visit(FunctionExpression expression)
    {
        // Only the context's root function takes this branch; it recomputes self from scratch and
        // leaves the stack for the body.
        if (Context.RootExpression == expression)
        {
            contextStack.Clear();

            CallingContext = Context.CallingContext;

            // Climbs parent contexts to find self. It stops at an anonymous instance, at a
            // constructor, or at a context with no parent, and a ConditionEvent context jumps to
            // its owning object. Example: a function nested in a ConditionEvent context ends with
            // that event's object as self.
            ResourceContext anchor = Context;
            while (anchor != null)
            {
                ResourceContext? up = anchor.ParentContext;
                if (anchor.Type == ContextType.AnonymousInstance ||
                    (anchor.Type == ContextType.ScriptStruct && anchor.Meta.IsConstructor) ||
                    up == null)
                {
                    break;
                }
                else if (anchor.Type == ContextType.ConditionEvent && Context.Project.Contexts.TryGetObjectFromEvent(anchor, out ResourceContext? anchor2))
                {
                    anchor = anchor2;
                }
                else
                {
                    anchor = up;
                }
            }

            contextStack.Push(anchor);

            // Parameter names are pushed as variables, and default-value initializers are visited
            // so names used inside them are highlighted too.
            for (int i = 0; i < expression.Parameters.Count; i++)
            {
                FunctionExpression.Parameter arg = expression.Parameters[i];

                Push(arg.Token, SemanticTokenType.Variable);
                arg.Initializer?.Accept(this);
            }

            // Constructor inheritance: the base constructor call is visited with the parent
            // context as self, where a Create event parent is replaced by its object. That context
            // is popped again so the body sees the original self.
            if (expression.Base != null)
            {
                if (SelfContext.ParentContext != null)
                {
                    ResourceContext baseContext = SelfContext.ParentContext;
                    if (baseContext.Container is GMEvent evt && evt.eventType == (int)EventType.Create && Context.Project.Contexts.TryGetObjectFromEvent(baseContext, out ResourceContext? drain))
                    {
                        contextStack.Push(drain);
                    }
                    else
                    {
                        contextStack.Push(baseContext);
                    }
                    expression.Base.FunctionExpression.Accept<GmlType>(this);
                    contextStack.Pop();
                }

                // Base-call arguments are visited after the pop, so their names resolve against
                // this function's self rather than the parent's.
                for (int i = 0; i < expression.Base.Arguments.Count; i++)
                {
                    Expression arg = expression.Base.Arguments[i];

                    arg.Accept<GmlType>(this);
                }
            }

            // The root function's type is never used by callers, hence the null-forgiving null.
            expression.Body.Accept(this);
            return null!;
        }

        // A nested function: its name token is pushed here, and Push ignores a null identifier, so
        // an anonymous function adds nothing at this step.
        Push(expression.Identifier, SemanticTokenType.Function);

        // Key used to find the function's own context. Inside a struct it is owner + "$$" + name,
        // e.g. a struct named Vec with add = function() {} gives "Vec$$add". In a ConditionEvent
        // it is object name, '_', the event's short name, "$$" and the name. Elsewhere it is the
        // bare name.
        string lookupKey;
        if (Context.Type == ContextType.ScriptStruct)
        {
            lookupKey = (inheritanceStack.Count > 0 ? inheritanceStack.Peek().FunctionName : Context.Name) + "$$";
            lookupKey += currentVarDeclIdent ?? expression.FunctionName;
        }
        else if (Context.Type == ContextType.ConditionEvent && Context.Project.Contexts.TryGetObjectFromEvent(Context, out ResourceContext? drain))
        {
            lookupKey = drain.Name + '_' + EventNames.GetShortName((GMEvent)Context.Container, out string _, out string _) + "$$";
            lookupKey += currentVarDeclIdent ?? expression.FunctionName;
        }
        else
        {
            lookupKey = currentVarDeclIdent ?? expression.FunctionName;
        }

        // An unknown function still reports Script, but without a context, so CallExpression
        // treats calls to it as taking any arguments and returning Any.
        if (!Context.Project.Contexts.TryGetFunction(lookupKey, out ResourceContext? acquired))
        {
            return new GmlType(eGmlType.Script);
        }

        if (acquired != null)
        {
            // The nested function's tokens are produced by a new visitor bound to that function's
            // context; it shares the output list, range and cancellation token, and it seeds its
            // own context stack.
            SemanticTokensVisitor visitor = new SemanticTokensVisitor(acquired, builder, range, cancellationToken);

            _ = acquired.Visit(visitor);
        }

        // Carrying the found context lets declarations mark the name deprecated and lets calls
        // read parameter and return types.
        return new GmlType(eGmlType.Script, acquired);
    }

    public GmlType Visit(NewExpression expression)
    {
        // The counter is raised only around the callee, so CallExpression knows it is
        // constructing; it restores the count itself while visiting arguments.
        newStack++;
        GmlType result = expression.FunctionExpression.Accept(this);
        newStack--;

        return result;
    }

    public GmlType? Visit(DeleteExpression expression)
    {
        // The deleted operand is visited in expression position so indexed accesses inside it
        // reduce to element types.
        conditionalStack++;
        expression.Expression.Accept(this);
        conditionalStack--;

        return null;
    }

    /// <summary>
    /// The try, catch and finally blocks are statement lists, so no nesting counter is raised
    /// around them.
    /// </summary>
    public GmlType? Visit(TryCatchFinallyExpression expression)
    {
        expression.Try.Accept(this);
        expression.Catch?.Accept(this);
        expression.Finally?.Accept(this);

        return null;
    }

    public GmlType? Visit(ThrowExpression expression)
    {
        conditionalStack++;
        expression.Expression.Accept(this);
        conditionalStack--;

        return null;
    }

    public GmlType? Visit(SwitchExpression expression)
    {
        // The switch value and every case label are visited at conditional depth; case bodies run
        // at the enclosing depth.
        conditionalStack++;
        expression.Conditional.Accept(this);
        conditionalStack--;

        for (int i = 0; i < expression.Branches.Count; i++)
        {
            SwitchExpression.Branch branch = expression.Branches[i];

            for (int j = 0; j < branch.Conditionals.Count; j++)
            {
                SwitchExpression.BranchConditional cond = branch.Conditionals[j];
                // A default label carries no expression, so only real case labels are visited.
                if (cond.CaseToken.Type != TokenType.Default)
                {
                    conditionalStack++;
                    cond.Expression.Accept(this);
                    conditionalStack--;
                }
            }

            branch.Body.Accept(this);
        }

        return null;
    }

    /// <summary>
    /// Declarations: the modifier comes from the declaration kind, and each name is pushed after
    /// its initializer has been visited.
    /// </summary>
    public GmlType? Visit(VarExpression expression)
    {
        SemanticTokenModifier[] varMod;
        if (expression.Type == VarExpression.VarDeclType.Global)
        {
            varMod = GlobalModifier;
        }
        else if (expression.Type == VarExpression.VarDeclType.Static)
        {
            varMod = StaticModifier;
        }
        else
        {
            varMod = NoModifiers;
        }

        IReadOnlyList<VarExpression.Declaration> exprs = expression.Declarations;
        int count = exprs.Count;
        for (int i = 0; i < count; i++)
        {
            VarExpression.Declaration item = exprs[i];

            GmlType? assignment;
            if (item.Initializer != null)
            {
                // Recording the variable name lets Visit(FunctionExpression) find the function's
                // context under the variable's name.
                if (item.Initializer is FunctionExpression)
                {
                    currentVarDeclIdent = item.Name;
                }

                conditionalStack++;
                assignment = item.Initializer?.Accept(this);
                conditionalStack--;
            }
            else
            {
                assignment = null;
            }

            // A name holding a function value is highlighted as a function, and is deprecated when
            // the function's documentation says so. Other names get the variable modifier chosen
            // above, e.g. static x = 1 pushes x as a static variable.
            if (assignment != null && assignment.Type == eGmlType.Script)
            {
                Push(item.Token, SemanticTokenType.Function, assignment.Context?.Meta.Documentation.Deprecated == true ? DeprecatedModifier : NoModifiers);
            }
            else
            {
                Push(item.Token, SemanticTokenType.Variable, varMod);
            }

            // Cleared after every declaration so the next one in the same statement does not reuse
            // the name.
            currentVarDeclIdent = null;
        }

        return null;
    }

    public GmlType? Visit(WhileExpression expression)
    {
        // The loop condition is visited at conditional depth; the body is visited at the enclosing
        // depth.
        conditionalStack++;
        expression.Conditional.Accept(this);
        conditionalStack--;
        expression.Body.Accept(this);

        return null;
    }

    /// <summary>
    /// Visits the body of a with-block with the captured value as self and the previous self as
    /// other. Example: self obj_A, then with (obj_B) gives self obj_B and other obj_A.
    /// </summary>
    public GmlType? Visit(WithExpression expression)
    {
        conditionalStack++;
        GmlType from = expression.Capture.Accept(this);
        conditionalStack--;
        // Only structs, instances, object assets, template arguments, Any and the all keyword can
        // be iterated by with; any other captured type raises lint message GM1049 over the
        // capture's tokens.
        if (!(from.Type == eGmlType.AnonStruct ||
            from.Type == eGmlType.GameObject ||
            from.Type == eGmlType.Any ||
            from.Type == eGmlType.ObjectAsset ||
            from.Type == eGmlType.TemplateArgument ||
            from == GmlType.AllConstant))
        {
            Context.RaiseLintMessage(expression.Capture.StartToken, expression.Capture.EndToken, "GM1049");
        }

        // The context pushed for the body comes from the capture's own context when it has one. An
        // untyped instance gets a placeholder anonymous instance, and a contextless struct gets an
        // anonymous struct named from the with token's line and column.
        if (from?.Context != null)
        {
            contextStack.Push(from.Context);
        }
        else if (from == GmlType.Instance)
        {
            contextStack.Push(new ResourceContext(ContextType.AnonymousInstance, null, Context.Project, "$$anon_object$$"));
        }
        else if (from?.Type == eGmlType.AnonStruct)
        {
            contextStack.Push(new ResourceContext(ContextType.AnonymousStruct, Context, Context.Container, Context.Project, $"anon_struct_{expression.Token.Line}_{expression.Token.Column}"));
        }
        else
        {
            contextStack.Push(new ResourceContext(ContextType.AnonymousInstance, null, Context.Project, "$$anon_object$$"));
        }

        // Records the body's scope with local, self and other contexts so intellisense can later
        // resolve names inside it.
        Context.Meta.Intellisense.MarkScope(expression.Body, Context, SelfContext, OtherContext);

        // The with counter is raised only for the body, and the pushed context is popped after it
        // so the outer self is restored.
        withStack++;
        expression.Body.Accept(this);
        withStack--;
        contextStack.Pop();

        return null;
    }

    /// <summary>
    /// Infers a call's result type from the callee's signature and the argument types, refining
    /// template return types from the arguments.
    /// </summary>
    public GmlType? Visit(CallExpression expression)
    {
        conditionalStack++;
        // The callee is visited in expression position; a statement-like callee yields null and
        // the call is typed Undefined.
        GmlType sig = expression.FunctionExpression.Accept(this);
        conditionalStack--;

        if (sig == null)
        {
            return GmlType.Undefined;
        }

        IList<GmlCompositeType>? args;
        bool isVarArg = false;
        GmlType ret;
        ResourceContext? func = null;
        // A project function with a known context: parameter types and return type come from its
        // metadata. The call is variadic if any parameter is, and a new on a non-constructor
        // yields Undefined.
        if ((sig.Type == eGmlType.Script || sig == GmlType.ScriptAsset) && sig.Context != null)
        {
            ContextMetadata meta = sig.Context.Meta;
            if (InNewExpression && !meta.IsConstructor)
            {
                return GmlType.Undefined;
            }

            args = new GmlCompositeType[meta.Parameters.Count];
            for (int i = 0; i < meta.Parameters.Count; i++)
            {
                ContextMetadata.NamedParameter p = meta.Parameters[i];
                args[i] = p.Type;
                isVarArg |= p.IsVarArg;
            }

            ret = meta.ReturnType;
            func = meta.Context;
        }
        else if (sig.Type == eGmlType.Script && sig.Specifier != null && LanguageSpec.Spec.TryGetFunction(sig.Specifier, out GMLSpecFunction? specFun))
        {
            args = new GmlCompositeType[specFun.Parameters.Count];
            for (int i = 0; i < specFun.Parameters.Count; i++)
            {
                GMLSpecFunctionParameter p = specFun.Parameters[i];
                args[i] = p.ToRuntimeType();
            }
            isVarArg = specFun.MaxArguments == -1;
            ret = specFun.GetReturnRuntimeType();
        }
        else if (sig.Type == eGmlType.Script && sig.Specifier != null && Context.Project.ExtensionFunctions.TryGetValue(sig.Specifier, out GMExtensionFunctionContext? extFun))
        {
            if (extFun.Documentation == null)
            {
                isVarArg = extFun.IsVarArg;
            }
            else
            {
                isVarArg = true;
            }

            args = new GmlCompositeType[extFun.Parameters.Count];
            for (int i = 0; i < extFun.Parameters.Count; i++)
            {
                GmlCompositeType p = extFun.Parameters[i];
                args[i] = p;
            }
            ret = extFun.ReturnType;
        }
        else if (sig.Type == eGmlType.Script || sig.Type == eGmlType.Any)
        {
            args = null;
            ret = eGmlType.Any;
            isVarArg = true;
        }
        else if (sig.Type == eGmlType.TemplateArgument || sig.Type == eGmlType.AllAny || sig.Type == eGmlType.None)
        {
            args = null;
            ret = eGmlType.Any;
            isVarArg = true;
        }
        else
        {
            return eGmlType.AllAny;
        }

        // Under new, the result is the constructor's struct type. Without a known constructor
        // context, a fresh anonymous struct named from the call token's line and column is used.
        bool constructing = InNewExpression;
        if (constructing)
        {
            if (func != null)
            {
                ret = new GmlType(eGmlType.AnonStruct, func.Name, func);
            }
            else
            {
                ResourceContext anon = new ResourceContext(ContextType.AnonymousStruct, Context, Context.Container, Context.Project, $"anon_struct_{expression.Token.Line}_{expression.Token.Column}");
                ret = new GmlType(eGmlType.AnonStruct, anon.Name, anon);
            }
        }

        conditionalStack++;

        // Lowering the new counter and clearing the pending variable name while visiting arguments
        // keeps nested calls and function literals in the arguments from being treated as
        // constructions or named after the assigned variable. Both values are restored after the
        // loop.
        if (constructing) { newStack--; }
        string? temp = currentVarDeclIdent;
        currentVarDeclIdent = null;

        // preWorking keeps the declared return type to choose how arguments refine it; working is
        // the refined result.
        GmlType preWorking = ret, working = ret;

        IReadOnlyList<Expression> exprs = expression.Arguments;
        int count = exprs.Count;
        for (int i = 0; i < count; i++)
        {
            Expression item = exprs[i];
            // Parameter type for position i. Extra arguments to a variadic function use
            // ArgumentIdentity, and extra arguments to a fixed-arity function get null.
            GmlCompositeType? arg = args != null && i < args.Count ? args[i] : null;
            if (arg == null && isVarArg)
            {
                arg = GmlCompositeType.ArgumentIdentity;
            }

            GmlType rhs = item.Accept(this);
            if (rhs == null)
            {
                continue;
            }

            // A function returning Instance that takes an object-asset parameter and is passed an
            // object asset returns an instance of that object's context.
            if (preWorking == GmlType.Instance &&
               arg != null &&
               arg.Any(GmlType.ObjectAsset) &&
               rhs == GmlType.ObjectAsset)
            {
                working = new GmlType(eGmlType.GameObject, "Instance", rhs.Context);
            }

            // Template returns: the first argument with a template or unknown parameter fixes the
            // type, and an array template wraps it as an array of that type. A later argument not
            // comparable at runtime with it widens to Any. Example: first argument Real makes
            // working Real; an incomparable later argument makes it Any.
            if (preWorking == eGmlType.TemplateArgument || preWorking == GmlType.ArrayArgIdentity)
            {
                if (arg == null || arg.IsOnly(eGmlType.TemplateArgument))
                {
                    if (working == GmlType.ArrayArgIdentity)
                    {
                        working = new GmlType(eGmlType.Array, rhs, Context);
                    }
                    else if (working == eGmlType.TemplateArgument)
                    {
                        working = rhs;
                    }
                    else if (!GmlType.IsLegallyComparableAtRuntime(default(TokenType), working, rhs))
                    {
                        working = eGmlType.Any;
                    }
                }
                else if (arg.IsOnly(eGmlType.TemplateBasis))
                {
                    string? known = (item as IdentifierExpression)?.Value;
                    if (LanguageSpec.Spec.TryGetConstant(known, out GMLSpecConstant? mat))
                    {
                        working = mat.BackingType;
                    }
                }
                else if (arg.Types.Count == 1 && GmlType.IsCollectionType(arg.Types[0]) && GmlType.IsCollectionType(rhs))
                {
                    working = rhs.ElementType ?? eGmlType.Any;
                }
            }
        }

        // An array template that no argument resolved falls back to a plain array.
        if (working == GmlType.ArrayArgIdentity)
        {
            working = eGmlType.Array;
        }

        currentVarDeclIdent = temp;
        if (constructing) { newStack++; }

        conditionalStack--;

        return working;
    }

    /// <summary>
    /// Resolves a name by trying sources in a fixed order; the first match pushes the token and
    /// returns, so earlier sources shadow later ones.
    /// </summary>
    public GmlType Visit(IdentifierExpression expression)
    {
        Token token = expression.Token;

        // For a name produced by macro expansion, the macro reference token is pushed, so the
        // highlight lands on the macro name.
        if (token.MacroReference != null)
        {
            Push(token.MacroReference, SemanticTokenType.Macro);
            return GmlType.Any;
        }

        // Built-in variables visible in this self and local context come first, and this check
        // runs even after a dot.
        if (LanguageSpec.Spec.IsVariableVisibleIn(expression.Value, SelfContext, LocalContext) && LanguageSpec.Spec.TryGetVariable(expression.Value, out GMLSpecVariable? specVar))
        {
            Push(token, SemanticTokenType.Variable, specVar.Deprecated ? DeprecatedSpecVariableModifier : SpecVariableModifier);
            // A name the spec treats as an argument literal also registers a parameter on this
            // context and takes that parameter's type.
            if (LanguageSpec.Spec.IsArgumentLiteral(expression.Value))
            {
                ContextMetadata.NamedParameter? arg = Context.Meta.AddParameter(expression.Token);
                if (arg != null)
                {
                    return arg.Type.AsSingleOrDefault(eGmlType.Any);
                }
            }

            GmlType resultType;
            // id inside an anonymous instance, for self or for the calling context, becomes an
            // instance typed by that context.
            if (expression.Value == "id" && SelfContext.Type == ContextType.AnonymousInstance)
            {
                resultType = new GmlType(eGmlType.GameObject, "Instance", SelfContext);
            }
            else if (expression.Value == "id" && CallingContext?.Type == ContextType.AnonymousInstance)
            {
                resultType = new GmlType(eGmlType.GameObject, "Instance", CallingContext);
            }
            else
            {
                resultType = specVar.ToRuntimeType();
            }

            return resultType;
        }

        // Built-in constants; self, other and global are further given context-bearing types so
        // dereferencing them finds members.
        if (!IsDereferencing && LanguageSpec.Spec.TryGetConstant(expression.Value, out GMLSpecConstant? specConst))
        {
            Push(token, GmlSemanticTokenType.Constant, specConst.Deprecated ? DeprecatedModifier : NoModifiers);

            if (expression.Value == "self")
            {
                GmlType resultType;
                if (SelfContext.Type == ContextType.ScriptStruct)
                {
                    // A struct self is either a constructor or nested in one, so its parent is
                    // checked. A constructor gives that struct type, a ConditionEvent parent gives
                    // an instance, and otherwise the struct has no context.
                    ResourceContext functioned = SelfContext.Meta.IsConstructor ? SelfContext : SelfContext.ParentContext!;
                    if (functioned.Meta.IsConstructor)
                    {
                        resultType = new GmlType(eGmlType.AnonStruct, functioned.Name, functioned);
                    }
                    else if (functioned.Type == ContextType.ConditionEvent)
                    {
                        resultType = new GmlType(eGmlType.GameObject, "Instance", SelfContext);
                    }
                    else
                    {
                        resultType = eGmlType.AnonStruct;
                    }
                }
                else
                {
                    resultType = new GmlType(eGmlType.GameObject, "Instance", SelfContext);
                }

                return resultType;
            }

            if (expression.Value == "other")
            {
                // OtherContext may be null, which gives an instance type without a context.
                return new GmlType(eGmlType.GameObject, "Instance", OtherContext);
            }

            if (expression.Value == "global")
            {
                return new GmlType(eGmlType.AnonStruct, Context.Project.Global);
            }

            return specConst.ToRuntimeType();
        }

        if (!IsDereferencing && LanguageSpec.Spec.TryGetFunction(expression.Value, out GMLSpecFunction? specFun))
        {
            Push(token, SemanticTokenType.Function, specFun.Deprecated ? DeprecatedModifier : NoModifiers);
            // Built-in functions carry their name as specifier, which CallExpression uses to look
            // up the spec signature.
            return new GmlType(eGmlType.Script, expression.Value);
        }

        if (!IsDereferencing &&
            Context.Project.Contexts.TryGetNamedFunction(expression.Value, out ResourceContext? targetFunc))
        {
            Push(token, SemanticTokenType.Function, targetFunc.Meta.Documentation.Deprecated ? DeprecatedModifier : NoModifiers);
            return new GmlType(eGmlType.Script, targetFunc);
        }

        if (!IsDereferencing && LanguageSpec.Spec.TryGetEnumeration(expression.Value, out GMLSpecEnumeration? specEnu))
        {
            Push(token, SemanticTokenType.Enum, specEnu.Deprecated ? DeprecatedModifier : NoModifiers);
            return specEnu.ToGmlType(Context);
        }

        // User enums are typed as structs over the enum's context, so dereferencing Enum.Member
        // pushes that context and finds the member among its instance variables.
        if (!IsDereferencing && Context.Project.Enums.TryGetValue(expression.Value, out ResourceContext? userEnu))
        {
            Push(token, SemanticTokenType.Enum, userEnu.Meta.Documentation.Deprecated ? DeprecatedModifier : NoModifiers);
            return new GmlType(eGmlType.AnonStruct, userEnu);
        }

        // Locals holding functions are highlighted as functions, deprecated if documented so;
        // others are plain variables.
        if (!IsDereferencing && LocalVariables.TryGetValue(expression.Value, out GmlVariable? local))
        {
            if (local.Type == eGmlType.Script)
            {
                Push(token, SemanticTokenType.Function, local.Type.Context?.Meta.Documentation.Deprecated == true ? DeprecatedModifier : NoModifiers);
            }
            else
            {
                Push(token, SemanticTokenType.Variable);
            }

            return local.Type;
        }

        // Instance variables of self are checked even after a dot; inside an enum context they are
        // enum members, otherwise properties.
        if (InstanceVariables.TryGetValue(expression.Value, out GmlVariable? instance))
        {
            if (instance.Type == eGmlType.Script)
            {
                Push(token, SemanticTokenType.Function, instance.Type.Context?.Meta.Documentation.Deprecated == true ? DeprecatedModifier : NoModifiers);
            }
            else
            {
                Push(token, SelfContext.Type == ContextType.Enum ? SemanticTokenType.EnumMember : SemanticTokenType.Property);
            }

            return instance.Type;
        }

        // Static variables of self: after a dot they are searched only when self is an anonymous
        // struct or instance, or a constructor.
        if ((!IsDereferencing || SelfContext?.Type == ContextType.AnonymousStruct || SelfContext?.Type == ContextType.AnonymousInstance ||
            (SelfContext?.Type == ContextType.ScriptStruct && SelfContext.Meta.IsConstructor)) &&
            StaticVariables.TryGetValue(expression.Value, out GmlVariable? staticSelf))
        {
            if (staticSelf.Type == eGmlType.Script)
            {
                Push(token, SemanticTokenType.Function, staticSelf.Type.Context?.Meta.Documentation.Deprecated == true ? DeprecatedModifier : NoModifiers);
            }
            else
            {
                Push(token, SemanticTokenType.Variable, StaticModifier);
            }

            return staticSelf.Type;
        }

        // The calling context's statics follow the same dereference rule; its instance variables
        // below are searched even after a dot.
        if ((!IsDereferencing || CallingContext?.Type == ContextType.AnonymousStruct || CallingContext?.Type == ContextType.AnonymousInstance ||
            (CallingContext?.Type == ContextType.ScriptStruct && CallingContext.Meta.IsConstructor)) &&
            CallingContext != null && CallingContext.Meta.StaticVariables.TryGetValue(expression.Value, out GmlVariable? staticCaller))
        {
            Push(token, SemanticTokenType.Variable, StaticModifier);
            return staticCaller.Type;
        }

        if (CallingContext != null && CallingContext.Meta.InstanceVariables.TryGetValue(expression.Value, out GmlVariable? caller))
        {
            Push(token, SemanticTokenType.Property);
            return caller.Type;
        }

        // Names declared in the project's global context are highlighted with the Global modifier.
        if (!IsDereferencing && Context.Project.Global.Meta.LocalVariables.TryGetValue(expression.Value, out GmlVariable? global))
        {
            Push(token, SemanticTokenType.Variable, GmlSemanticTokenModifier.Global);
            return global.Type;
        }

        // Asset names are highlighted as types. A placed room instance gives an instance of its
        // object, an object gives its context (null if none), and other assets use their indexed
        // context. An extension asset gives null and continues to the extension checks.
        if (!IsDereferencing && SolbeTec.Resources.ProjectInfo.Current.FindResourceByName(expression.Value) is ResourceBase res)
        {
            Push(token, SemanticTokenType.Type);
            GmlType? resultType;
            if (res is GMRInstance roomInstance)
            {
                Context.Project.Contexts.TryGetObject(roomInstance.objectId, out ResourceContext? instanceObject);
                resultType = new GmlType(eGmlType.GameObject, "Instance", instanceObject);
            }
            else if (res.GetType() != typeof(SolbeTec.Resources.GMExtension))
            {
                ResourceContext? resourceContext;
                if (res.GetType() == typeof(SolbeTec.Resources.GMObject))
                {
                    Context.Project.Contexts.TryGetObject(res, out resourceContext);
                }
                else
                {
                    resourceContext = Context.Project.Contexts[res];
                }

                resultType = new GmlType(eGmlType.ObjectAsset, res.resourceType, resourceContext);
            }
            else
            {
                resultType = null;
            }

            if (resultType != null)
            {
                return resultType;
            }
        }

        // Extension constants become Any-typed constants; extension functions become Script types
        // named for the function. ext stays null when only the function lookup matched.
        if (!IsDereferencing && (Context.Project.ExtensionConstants.TryGetValue(expression.Value, out GMExtensionConstant? ext) ||
            Context.Project.ExtensionFunctions.TryGetValue(expression.Value, out GMExtensionFunctionContext? _)))
        {
            Push(token, ext != null ? GmlSemanticTokenType.Constant : SemanticTokenType.Function, Array.Empty<SemanticTokenModifier>());
            return ext != null ? GmlType.Any : new GmlType(eGmlType.Script, expression.Value);
        }

        // An unresolved name is highlighted as a plain variable. Inside with-blocks, in struct
        // code without a caller, and in global self it is typed ArgumentIdentity; elsewhere it is
        // Undefined.
        Push(token, SemanticTokenType.Variable);

        if (InWithContext ||
            Context.Type == ContextType.ScriptStruct && CallingContext == null ||
            SelfContext == Context.Project.Global)
        {
            return GmlType.ArgumentIdentity;
        }

        return GmlType.Undefined;
    }

#pragma warning disable CA1801, IDE0060
    public GmlType? Visit(MacroExpression expression) => null;
#pragma warning restore CA1801, IDE0060

    /// <summary>
    /// Keys are pushed as properties and values are visited at conditional depth. The pending
    /// variable name is suspended so a function value is not looked up under the assigned
    /// variable's name.
    /// </summary>
    public GmlType? Visit(StructLiteralExpression expression)
    {
        string? temp = currentVarDeclIdent;
        currentVarDeclIdent = null;

        IReadOnlyList<StructLiteralExpression.Definition> exprs = expression.Definitions;
        int count = exprs.Count;
        for (int i = 0; i < count; i++)
        {
            StructLiteralExpression.Definition sdef = exprs[i];

            Push(sdef.KeyToken, SemanticTokenType.Property);

            conditionalStack++;
            sdef.Value?.Accept(this);
            conditionalStack--;
        }

        currentVarDeclIdent = temp;

        // The struct's context is found by the name built from the literal token's line and
        // column, among anonymous-struct scopes already recorded for intellisense; if none
        // matches, the struct type has no context.
        string scopeService = $"anon_struct_{expression.Token.Line}_{expression.Token.Column}";
        ResourceContext? grab = null;
        List<IntellisenseContext.ScopeCapture> scopes = Context.Meta.Intellisense.Scopes;
        for (int i = 0; i < scopes.Count; ++i)
        {
            IntellisenseContext.ScopeCapture capture = scopes[i];
            if (capture.Local is ResourceContext localRc
                && localRc.Type == ContextType.AnonymousStruct
                && localRc.Name == scopeService)
            {
                grab = capture.Local;
                break;
            }
        }

        return new GmlType(eGmlType.AnonStruct, grab);
    }

    public GmlType? Visit(BreakExpression expression) => null;

    public GmlType? Visit(ContinueExpression expression) => null;

    /// <summary>
    /// The body is visited before the condition, and only the condition runs at conditional depth.
    /// </summary>
    public GmlType? Visit(DoUntilExpression expression)
    {
        expression.Body.Accept(this);
        conditionalStack++;
        expression.Conditional.Accept(this);
        conditionalStack--;

        return null;
    }

    public GmlType? Visit(ExitExpression expression) => null;

    public GmlType? Visit(ForExpression expression)
    {
        // Only the initializer is visited at conditional depth; the condition, body and step run
        // at the enclosing depth.
        conditionalStack++;
        expression.Initializer?.Accept(this);
        conditionalStack--;
        expression.Conditional?.Accept(this);
        expression.Body.Accept(this);
        expression.Statement?.Accept(this);

        return null;
    }

    public GmlType? Visit(IfExpression expression)
    {
        // The condition is visited at conditional depth; the then and else branches run at the
        // enclosing depth.
        conditionalStack++;
        expression.Conditional.Accept(this);
        conditionalStack--;
        expression.Then.Accept(this);
        expression.Else?.Accept(this);

        return null;
    }

    public GmlType? Visit(RepeatExpression expression)
    {
        conditionalStack++;
        expression.Conditional.Accept(this);
        conditionalStack--;
        expression.Body.Accept(this);

        return null;
    }

    public GmlType? Visit(ReturnExpression expression)
    {
        // The returned value is visited in expression position; a bare return has no body.
        conditionalStack++;
        expression.Body?.Accept(this);
        conditionalStack--;

        return null;
    }

    /// <summary>
    /// Only the member names are pushed here; the enum's own name token is not.
    /// </summary>
    public GmlType? Visit(EnumExpression expression)
    {
        for (int i = 0; i < expression.Declarations.Count; i++)
        {
            EnumExpression.Declaration decl = expression.Declarations[i];

            Push(decl.IdentifierToken, SemanticTokenType.EnumMember);
        }

        return null;
    }

#pragma warning disable CA1801, IDE0060
    public GmlType? Visit(EmptyExpression expression) => null;
#pragma warning restore CA1801, IDE0060

    /// <summary>
    /// Typed indexed access such as list, map, grid or struct accessors: containers yield their
    /// element type in expression position, and struct or instance access yields Undefined or Any.
    /// </summary>
    public GmlType Visit(AccessorExpression expression)
    {
        conditionalStack++;
        GmlType result = expression.Left.Accept(this);
        conditionalStack--;

        bool isDSAccess = result.Type == eGmlType.AnonStruct || result == GmlType.Instance;
        // In expression position a non-struct container becomes its element type, or
        // TemplateArgument when that is unknown; a null result also becomes TemplateArgument.
        if (result != eGmlType.Any && result != eGmlType.TemplateArgument && !isDSAccess && IsConditional)
        {
            result = result.ElementType ?? eGmlType.TemplateArgument;
        }

        if (!isDSAccess)
        {
            if (IsConditional && GmlType.IsCollectionType(result))
            {
                result = result.ElementType!;
            }

            if (result == null)
            {
                result = eGmlType.TemplateArgument;
            }
        }

        conditionalStack++;
        expression.IndexX.Accept(this);

        // A struct or instance accessed with a literal key, numeric keys formatted with "G", on a
        // known context gives Undefined; otherwise Any. Example: s[$ "hp"] on a struct with a
        // context gives Undefined.
        if (isDSAccess)
        {
            string? name = (expression.IndexX as NumberExpression)?.Value.ToString("G") ?? (expression.IndexX as StringExpression)?.Value;
            if (!string.IsNullOrEmpty(name) && result.Context != null)
            {
                result = GmlType.Undefined;
            }
            else
            {
                result = GmlType.Any;
            }
        }

        // The second index is used by two-dimensional accessors; both indices are visited at
        // conditional depth.
        expression.IndexY?.Accept(this);
        conditionalStack--;

        return result;
    }

    public GmlType Visit(ArrayExpression expression)
    {
        GmlType? result = null;
        bool spoofing;
        // argument[n] is typed from the parameter registered as "argument" + n, e.g. argument[2]
        // reads "argument2". A non-literal index interpolates null, giving "argument".
        if ((expression.Left as IdentifierExpression)?.Value == "argument")
        {
            int? index = (int?)(expression.IndexX as NumberExpression)?.Value;
            result = Context.Meta.GetParameterViaIdentifier($"argument{index}")?.Type.AsSingleOrDefault(GmlType.Any);
            spoofing = true;
        }
        else
        {
            spoofing = false;
        }

        if (result == null)
        {
            result = expression.Left.Accept(this);
        }

        conditionalStack++;

        // Visiting an index replaces result with that index's type, and the second index overrides
        // the first.
        if (expression.IndexX != null)
        {
            result = expression.IndexX.Accept(this);
        }

        if (expression.IndexY != null)
        {
            result = expression.IndexY.Accept(this);
        }

        conditionalStack--;
        // An ordinary array access left without a type becomes ArgumentIdentity; the argument form
        // may stay null.
        if (!spoofing && result == null)
        {
            result = GmlType.ArgumentIdentity;
        }

        return result!;
    }

    /// <summary>
    /// The element type is the first element's type, and any element differing from it makes it
    /// Any. Example: [1, 2] is an array of Real, [1, "a"] an array of Any, and [] has a null
    /// element type.
    /// </summary>
    public GmlType Visit(ArrayLiteralExpression expression)
    {
        GmlType? result = null;

        IReadOnlyList<Expression> exprs = expression.Expressions;
        int count = exprs.Count;
        for (int i = 0; i < count; i++)
        {
            Expression item = exprs[i];

            GmlType member = item.Accept(this);
            if (result == null)
            {
                result = member;
            }
            else if (result.Type != eGmlType.Any && result != member)
            {
                result = GmlType.Any;
            }
        }

        return new GmlType(eGmlType.Array, result, Context);
    }

    public GmlType Visit(BinaryOperatorExpression expression)
    {
        GmlType finalType = GmlType.Undefined;
        TokenType? op = expression.Operator;
        // The operator selects which sides are visited, at what depth, and what type results;
        // operators not listed here throw.
        switch (op)
        {
            case TokenType.Assign:
                // A plain assignment records the target name so a function on the right is looked
                // up under it; the right side is visited at conditional depth.
                if (expression.Left is IdentifierExpression iex)
                {
                    currentVarDeclIdent = iex.Value;
                }

                expression.Left.Accept(this);
                conditionalStack++;
                GmlType rhs = expression.Right.Accept(this);
                conditionalStack--;
                currentVarDeclIdent = null;

                // check if we are writing a function to a variable AFTER setting up the function.
                // doing it in reverse would overwrite the parameter tokens with the function name.
                if (rhs != null && rhs == eGmlType.Script)
                {
                    if (expression.Left is IdentifierExpression ident)
                    {
                        Push(ident.Token, SemanticTokenType.Function, rhs.Context?.Meta.Documentation.Deprecated == true ? DeprecatedModifier : NoModifiers);
                    }
                }

                break;
            // Bitwise operators only visit both sides; their type stays Undefined.
            case TokenType.BitwiseAnd:
            case TokenType.BitwiseOr:
            case TokenType.BitwiseXor:
            case TokenType.BitwiseNot:
            case TokenType.BitShiftLeft:
            case TokenType.BitShiftRight:
            case TokenType.Assign_BitwiseOr:
            case TokenType.Assign_BitwiseXor:
            case TokenType.Assign_BitwiseAnd:
            case TokenType.Assign_BitShiftLeft:
            case TokenType.Assign_BitShiftRight:
                _ = expression.Left.Accept(this);
                _ = expression.Right.Accept(this);
                break;
            // Comparisons and logical operators are always typed Bool.
            case TokenType.Equal:
            case TokenType.NotEqual:
            case TokenType.GreaterThanOrEqual:
            case TokenType.GreaterThan:
            case TokenType.LessThanOrEqual:
            case TokenType.LessThan:
            case TokenType.ConditionalAnd:
            case TokenType.ConditionalOr:
            case TokenType.Xor:
                _ = expression.Left.Accept(this);
                _ = expression.Right.Accept(this);
                finalType = GmlType.Bool;
                break;
            // Arithmetic and compound assignment; when the left side is an indexed collection
            // access, the collection's element type is first refined from the right side.
            case TokenType.Plus:
            case TokenType.Minus:
            case TokenType.Multiply:
            case TokenType.Divide:
            case TokenType.Modulo:
            case TokenType.IntegerDivide:
            case TokenType.NullCoalescence:
            case TokenType.Assign_Plus:
            case TokenType.Assign_Minus:
            case TokenType.Assign_Multiply:
            case TokenType.Assign_Divide:
                GmlType lhs = expression.Left.Accept(this);
                GmlType rhsOp = expression.Right.Accept(this);

                if (GmlType.IsCollectionType(lhs) && IsCollectionOperation(expression.Left))
                {
                    if (!(expression.Left is IdentifierExpression lhsIdent && lhsIdent.Value == "argument"))
                    {
                        // A collection still typed as a template takes the kind named by its
                        // accessor, and an accessor naming no collection becomes Any.
                        if (lhs == eGmlType.TemplateArgument)
                        {
                            lhs = GetTypeForCollectionExpression(expression.Left);
                        }

                        if (lhs != null)
                        {
                            // An unknown element type adopts the right side's type, and a
                            // conflicting one becomes Any. A matching one yields the element type.
                            // Example: arr[0] + 1 on an array of Any stays Any, while an untyped
                            // array takes Real.
                            if (lhs.ElementType == null || lhs.ElementType == eGmlType.AllAny || lhs.ElementType == eGmlType.TemplateArgument)
                            {
                                lhs = new GmlType(lhs, rhsOp);
                            }
                            else if (lhs.ElementType != eGmlType.Any && lhs.ElementType != rhsOp)
                            {
                                lhs = new GmlType(lhs, (GmlType)eGmlType.Any);
                            }
                            else
                            {
                                lhs = lhs.ElementType ?? (GmlType)eGmlType.AllAny;
                            }
                        }
                        else
                        {
                            lhs = eGmlType.Any;
                        }
                    }
                }

                finalType = GmlType.GetTypeForBinaryOperation(expression.Operator, lhs, rhsOp);
                break;
            case TokenType.Dereference:
                {
                    // The left side is visited first so its context is known. With a context, or
                    // with a right side that is not a bare name, the right side is visited with
                    // that context, or the current self, pushed as self and the dereference
                    // counter raised.
                    GmlType left = expression.Left.Accept(this);

                    ResourceContext? caller = left?.Context;
                    if (caller != null || !(expression.Right is IdentifierExpression))
                    {
                        derefStack++;
                        contextStack.Push(caller ?? SelfContext);
                        finalType = expression.Right.Accept(this);
                        contextStack.Pop();
                        derefStack--;
                    }
                    else
                    {
                        // A bare name after an unknown left side is not visited, so it gets no
                        // token, and the result is Any.
                        finalType = GmlType.Any;
                    }
                    break;
                }
            default:
                throw new InvalidOperationException($"INTERNAL FEATHER ERROR -- BINOP {expression.Token} NOT IMPLEMENTED");
        }

        return finalType;
    }

    /// <summary>
    /// Same range filtering and per-statement cancellation check as the top-level script loop.
    /// </summary>
    public GmlType? Visit(BlockExpression expression)
    {
        IReadOnlyList<Expression> exprs = expression.Expressions;
        int count = exprs.Count;
        for (int i = 0; i < count; i++)
        {
            Expression item = exprs[i];
            if (IsExpressionInRange(item))
            {
                cancellationToken.ThrowIfCancellationRequested();

                item.Accept(this);
            }
        }

        return null;
    }

#pragma warning disable CA1801, IDE0060
    public GmlType Visit(BooleanExpression expression) => GmlType.Bool;

    public GmlType Visit(StringExpression expression)
    {
        // A macro-expanded string pushes the macro name; a template string visits each embedded
        // expression so names inside it are highlighted.
        if (expression.Token.MacroReference != null)
        {
            Push(expression.Token.MacroReference, SemanticTokenType.Macro);
            return GmlType.String;
        }

        if (expression.IsTemplate)
        {
            for (int i = 0; i < expression.TemplateExpressions.Count; i++)
            {
                _ = expression.TemplateExpressions[i].Accept(this);
            }
        }
        return GmlType.String;
    }
#pragma warning restore CA1801, IDE0060

    /// <summary>
    /// The condition runs at conditional depth; both branches are visited, but the result is the
    /// then-branch type.
    /// </summary>
    public GmlType? Visit(TernaryExpression expression)
    {
        conditionalStack++;
        expression.Conditional.Accept(this);
        conditionalStack--;
        GmlType? left = expression.Then.Accept(this);
        expression.Else.Accept(this);

        return left;
    }

#pragma warning disable CA1801, IDE0060
    public GmlType? Visit(EndOfScriptExpression expression) => null;

    public GmlType? Visit(NumberExpression expression)
    {
        // A number from a macro pushes the macro name token; either way the type is Real.
        if (expression.Token.MacroReference != null)
        {
            Push(expression.Token.MacroReference, SemanticTokenType.Macro);
            return GmlType.Real;
        }

        return GmlType.Real;
    }
#pragma warning restore CA1801, IDE0060

    public GmlType? Visit(PostfixOperatorExpression expression)
    {
        return expression.Left.Accept(this);
    }

    public GmlType Visit(PrefixOperatorExpression expression)
    {
        GmlType result = expression.Right.Accept(this);

        // '-' operator on a literal number is reduced to dynamic
        // -1 is a real literal but -mouse_y is not
        if (expression.Operation == TokenType.Minus && expression.Right is NumberExpression)
        {
            result = GmlType.ArgumentIdentity;
        }

        return result;
    }

    /// <summary>
    /// Null expressions and a null range count as in range, so every statement is visited when no
    /// range was requested.
    /// </summary>
    private bool IsExpressionInRange(Expression? expr)
    {
        if (expr == null || range == null)
        {
            return true;
        }

        Token start = expr.StartToken;
        Token end = expr.EndToken;
        // Client ranges are zero-based while tokens are one-based, hence the "- 1". A statement is
        // visited when any of its lines overlaps the requested lines.
        return range.Start.Line <= end.Line - 1 &&
           range.End.Line >= start.Line - 1;
    }

    /// <summary>
    /// Converts one-based token positions to the zero-based form clients expect. Length is the
    /// token text's length, or 1 when the text is null, and a null token is silently skipped.
    /// </summary>
    private void Push(Token token, SemanticTokenType? tokenType, params SemanticTokenModifier[] tokenModifiers)
    {
        if (token == null)
        {
            return;
        }

        // "line: int, column: int, length: int, encodedTokenType: int, encodedTokenModifiers: int"
        builder.Add(new TokenInfo(token.Line - 1, token.Column - 1, token.Value?.Length ?? 1, tokenType, tokenModifiers));
    }

    /// <summary>
    /// True for both indexed forms, which lets arithmetic refine a collection's element type from
    /// the assigned value.
    /// </summary>
    private static bool IsCollectionOperation(Expression expr)
    {
        return expr is AccessorExpression || expr is ArrayExpression;
    }

    /// <summary>
    /// Maps an indexed expression to the collection it implies: plain arrays and array accessors
    /// give Array, and list, map and grid accessors give their ds types. Other accessor kinds give
    /// null, which the arithmetic case turns into Any.
    /// </summary>
    private static GmlType? GetTypeForCollectionExpression(Expression expr)
    {
        if (expr is ArrayExpression)
        {
            return eGmlType.Array;
        }

        if (expr is AccessorExpression aex)
        {
            switch (aex.Type)
            {
                case TokenType.Accessor_Array:
                    return eGmlType.Array;
                case TokenType.Accessor_List:
                    return GmlType.DsList;
                case TokenType.Accessor_Map:
                    return GmlType.DsMap;
                case TokenType.Accessor_Grid:
                    return GmlType.DsGrid;
            }
        }

        return null;
    }
}
