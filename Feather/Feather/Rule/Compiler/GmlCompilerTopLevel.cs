/*
 * Walks a parsed GML code block and records what it declares into the metadata of resource
 * contexts: local, instance, static and global variables, function parameters, enums, and which
 * contexts call which functions. The constructor first picks the "self" context that instance
 * variables are written to. Nested function expressions are not walked here. Their context is
 * pushed on functionStack, and the assignment, var, struct, call and new visitors pop it after
 * visiting a right-hand side, which ties the function to its variable. currentVarDeclIdent carries
 * the name being assigned so a nested function can be found under its generated name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Parser.Visitors;
using DalroMex.Feather.GUI.Intellisense;
using DalroMex.Feather.Utility;
using SolbeTec.Resources;
using System.Linq;

namespace DalroMex.Feather.Rule.Compiler
{
    /// <summary>
    /// A visitor that collects the metadata for a given GML code block and stores it in the context
    /// </summary>
    public sealed class GmlCompilerTopLevel : ContextualVisitor
    {
        public ResourceContext LocalContext => Context;
        /// <summary>
        /// Context that receives instance and static variables. It differs from Context for a
        /// function nested in a constructor, for instance and event code of an object, and for
        /// scripts, which use the project global.
        /// </summary>
        public ResourceContext SelfContext { get; }
        public Dictionary<string, GmlVariable> LocalVariables => LocalContext.Meta.LocalVariables;
        public Dictionary<string, GmlVariable> InstanceVariables => SelfContext.Meta.InstanceVariables;
        public Dictionary<string, GmlVariable> StaticVariables => SelfContext.Meta.StaticVariables;

        /// <summary>
        /// Name of the variable whose right-hand side is being visited, or null.
        /// Visit(FunctionExpression) uses it to build the lookup name of a nested function, so
        /// every visitor that sets it clears or restores it afterwards.
        /// </summary>
        private string currentVarDeclIdent = null;

        /// <summary>
        /// Contexts of nested functions found while visiting a right-hand side. Callers compare
        /// Count before and after the visit to tell whether a function was pushed, then pop it.
        /// </summary>
        private readonly Stack<ResourceContext> functionStack;

        public GmlCompilerTopLevel(ResourceContext context) : base(context)
        {
            this.functionStack = new Stack<ResourceContext>(4);

            if (Context.Type == ContextType.Function)
            {
                // A function declared inside a constructor shares the constructor's instance and
                // static variables.
                if (Context.ParentContext.Type == ContextType.Function && Context.ParentContext.Meta.IsConstructor)
                {
                    SelfContext = Context.ParentContext;
                }
                else
                {
                    SelfContext = Context;
                }
            }
            else if (Context.Container is GMRInstance instance && instance.ObjectResource is { } obj)
            {
                // An instance placed in a room writes to its object's context when that object has
                // one registered; otherwise it falls back to its own context.
                if (Context.Project.Contexts.TryGetObject(obj, out var ctx))
                {
                    SelfContext = ctx;
                }
                else
                {
                    SelfContext = Context;
                }
            }
            else if (Context.Container is GMEvent && Context.Project.Contexts.TryGetObjectFromEvent(Context, out var ctx2))
            {
                SelfContext = ctx2;
            }
            else if (Context.Type == ContextType.Script)
            {
                SelfContext = Context.Project.Global;
            }
            else
            {
                SelfContext = Context;
            }
        }

        public override int Visit(ScriptExpression expression)
        {
            if (Context.Container is GMEvent potentialEvent
                && potentialEvent.eventType == 0
                && Context.Project.Contexts.TryGetObjectFromEvent(Context, out var evtContext))
            {
                // Reset this before we call it, since the object context still processes the events under it even if it's
                // not necessarily running this exact event pass
                evtContext.Meta.Reset();
            }

            // The metadata is rebuilt from scratch on each pass. ApplyJsDoc runs only after the
            // walk has filled it.
            Context.Meta.Reset();
            base.Visit(expression);
            Context.Meta.ApplyJsDoc();
            return 0;
        }

        public override int Visit(FunctionExpression expression)
        {
            // Only the context's own root function collects parameters and walks its body. Any
            // other function expression met here is nested, and it is only registered and pushed.
            if (Context.RootExpression == expression)
            {
                Context.Meta.Reset();

                // Reuses whitespace stored with earlier documentation if there is any; otherwise
                // it uses the leading whitespace of the function's start token.
                Context.Meta.Documentation = JsDocParser.Parse(Context.Meta.Documentation?.WhitespaceSource ?? expression.StartToken.Whitespace, expression.StartToken, Context.Project);

                for (int i = 0; i < expression.Parameters.Count; ++i)
                {
                    var param = expression.Parameters[i];
                    // Documentation parameters are matched by position, so paramDoc is null when
                    // fewer are documented than declared.
                    var paramDoc = Context.Meta.Documentation.Parameters.ElementAtOrDefault(i);
                    // A parameter whose name is already among the locals raises GM1059, but it is
                    // still added.
                    if (Context.Meta.LocalVariables.ContainsKey(param.Name))
                    {
                        Context.RaiseLintMessage(param.Token, "GM1059", param.Name);
                    }
                    var gmParam = Context.Meta.AddParameter(param.Token);
                    if (param.Initializer != null)
                    {
                        gmParam.Initializer = param.Initializer;
                        GmlType decld = null;
                        // Only a literal default gives a declared type; for example `b = 5` gives
                        // Real. Any other initializer leaves decld null and skips the checks
                        // below.
                        if (param.Initializer is NumberExpression)
                        {
                            decld = eGmlType.Real;
                        }
                        else if (param.Initializer is StringExpression)
                        {
                            decld = eGmlType.String;
                        }
                        else if (param.Initializer is BooleanExpression)
                        {
                            decld = eGmlType.Bool;
                        }
                        else if (param.Initializer is ArrayExpression)
                        {
                            decld = eGmlType.Array;
                        }
                        else if (param.Initializer is FunctionExpression)
                        {
                            decld = eGmlType.Function;
                        }
                        else if (gmParam.Initializer is IdentifierExpression idE && idE.Value == "undefined")
                        {
                            gmParam.IsOptional = true;
                            decld = null;
                        }

                        if (decld != null)
                        {
                            // The local's type is overwritten only while the parameter's type is
                            // exactly the single placeholder ArgumentIdentity. A composite of
                            // several types maps to Any here and is left alone.
                            if (gmParam.Type.AsSingleOrDefault(eGmlType.Any) == eGmlType.ArgumentIdentity)
                            {
                                gmParam.Local.Type = decld;
                            }

                            // GM1045 is raised when no documented type for this parameter equals
                            // the inferred one; for example, documented String with default 5.
                            if (paramDoc != null && !paramDoc.Type.Any(decld))
                            {
                                Context.RaiseLintMessage(param.Token, param.Initializer.EndToken, "GM1045", decld, paramDoc.Type);
                            }
                        }
                    }
                }

                // For a constructor with a base, the base constructor's instance and static
                // variables are copied into this self context. Copies keep later type changes from
                // reaching the base, and same-named entries are overwritten.
                if (expression.Base is { } @base && Context.Project.Contexts.TryGetFunction(@base.Function, out var baseCtx))
                {
                    foreach (var kv in baseCtx.Meta.InstanceVariables.Values)
                    {
                        InstanceVariables[kv.Identifier] = new GmlVariable(kv);
                    }

                    foreach (var kv in baseCtx.Meta.StaticVariables.Values)
                    {
                        StaticVariables[kv.Identifier] = new GmlVariable(kv);
                    }
                }

                Context.Meta.ApplyJsDoc();

                Context.Meta.IsConstructor = expression.IsConstructor;
                Context.Meta.IsAnonymous = expression.IsAnonymous;
                // The walk of the body happens only on this root path.
                return base.Visit(expression);
            }

            // The nested function's registered name is rebuilt here. In function "foo", `bar =
            // function(){}` gives "foo$$bar". In an event, the owner object's name, "_" and the
            // event's short name come first. In a script, the bare name is used.
            string functionName;
            if (Context.Type == ContextType.Function)
            {
                functionName = Context.Name + "$$";
                functionName += currentVarDeclIdent ?? expression.FunctionName;
            }
            else if (Context.Type == ContextType.Event && Context.Project.Contexts.TryGetObjectFromEvent(Context, out var owner))
            {
                functionName = owner.Name + "_" + EventNames.GetShortName((GMEvent)Context.Container, out _, out _) + "$$";
                functionName += currentVarDeclIdent ?? expression.FunctionName;
            }
            else
            {
                functionName = currentVarDeclIdent ?? expression.FunctionName;
            }

            // An unknown name breaks into an attached debugger and returns without pushing, so the
            // caller sees an unchanged stack count.
            if (!Context.Project.Contexts.TryGetFunction(functionName, out var ctx))
            {
                if (Debugger.IsAttached)
                {
                    Debugger.Break();
                }
                return 0;
            }

            // Named functions declared inside a function or event become Function-typed instance
            // variables of self, unless that name already exists.
            if (!expression.IsAnonymous)
            {
                if (Context.Type == ContextType.Function || Context.Type == ContextType.Event)
                {
                    if (!InstanceVariables.ContainsKey(expression.FunctionName))
                    {
                        InstanceVariables.Add(expression.FunctionName, new GmlVariable(expression.FunctionName, new GmlType(eGmlType.Function, ctx), Context) { Token = expression.Identifier });
                    }
                }
            }

            // Documentation is taken from the function keyword only when no assignment is in
            // progress. Otherwise the assigning visitor parses it from the statement start.
            if (currentVarDeclIdent == null)
            {
                ctx.Meta.Documentation = JsDocParser.Parse(expression.Token.Whitespace, Context.Project);
            }

            // The pushed context is popped by whichever visitor started this right-hand side.
            // Setting RootExpression lets that context's own pass take the root path.
            this.functionStack.Push(ctx);
            ctx.RootExpression = expression;

            return 0;
        }

        public override int Visit(BinaryOperatorExpression expression)
        {
            // Only plain assignments are handled here; every other operator falls through to the
            // base visitor.
            if (expression.Operator == TokenType.Assign)
            {
                var variables = InstanceVariables;
                GmlVariable existingVar = null;
                var isGlobal = false;

                // `global.x = ...` writes to the project global's instance variables. A new name
                // starts as Undefined and is recorded as a global of this context.
                if (expression.Left is BinaryOperatorExpression { Operator: TokenType.Dot, Left: IdentifierExpression { Value: "global" } left, Right: IdentifierExpression memberExpr })
                {
                    isGlobal = true;
                    var member = memberExpr.Value;
                    if (!Context.Project.Global.Meta.InstanceVariables.TryGetValue(member, out existingVar))
                    {
                        existingVar = new GmlVariable(member, eGmlType.Undefined, Context.Project.Global);
                        Context.Project.Global.Meta.InstanceVariables.Add(member, existingVar);
                        Context.Meta.AddGlobal(existingVar.Identifier);
                    }
                }
                else if (expression.Left is IdentifierExpression id)
                {
                    // A plain name is looked up in globalvar declarations first, then in this
                    // context's locals, then in self's instance variables. Only if all miss does
                    // it become a new instance variable of self.
                    this.currentVarDeclIdent = id.Value;
                    Context.Project.Global.Meta.LocalVariables.TryGetValue(id.Value, out existingVar);
                    if (existingVar is null)
                    {
                        LocalVariables.TryGetValue(id.Value, out existingVar);
                    }

                    if (existingVar is null)
                    {
                        variables.TryGetValue(id.Value, out existingVar);
                    }

                    if (existingVar is null)
                    {
                        existingVar = new GmlVariable(id.Value, eGmlType.Undefined, Context);
                        variables.Add(id.Value, existingVar);
                    }
                }

                // Any other left-hand form leaves existingVar null, so its right-hand side is not
                // walked here.
                if (existingVar is not null && expression.Right is { } right)
                {
                    int preCount = this.functionStack.Count;
                    right.Accept(this);
                    // A grown stack means the right-hand side was a function expression; its
                    // context is popped and typed onto the variable.
                    var funcRoot = preCount == this.functionStack.Count || this.functionStack.Count <= 0
                        ? null
                        : this.functionStack.Pop();

                    if (funcRoot is not null)
                    {
                        existingVar.Type = new GmlType(eGmlType.Function, funcRoot);
                        // This replaces any documentation set from the function keyword with the
                        // comment above the whole assignment.
                        funcRoot.Meta.Documentation = JsDocParser.Parse(expression.StartToken.Whitespace, Context.Project);
                    }

                    // For a global, when the priority of the variable's context minus this
                    // context's is positive, the name is dropped from that context's globals list.
                    // The global entry is then replaced by a copy.
                    if (isGlobal
                        && IntellisenseContext.GetContextPriority(existingVar.Context.Type) -
                        IntellisenseContext.GetContextPriority(Context.Type) > 0)
                    {
                        existingVar.Context.Meta.RemoveGlobal(existingVar.Identifier);
                        existingVar = new GmlVariable(existingVar);
                        Context.Project.Global.Meta.InstanceVariables[existingVar.Identifier] = existingVar;
                    }
                }

                // Cleared so later function expressions are not named after this variable.
                this.currentVarDeclIdent = null;
                return 0;
            }

            return base.Visit(expression);
        }

        public override int Visit(VarExpression expression)
        {
            Dictionary<string, GmlVariable> variables;
            // `globalvar` goes to the global's locals, and `static` goes to LocalContext's
            // statics, not SelfContext's. Plain `var` goes to this context's locals.
            if (expression.Type == VarExpression.VarDeclType.Global)
            {
                variables = Context.Project.Global.Meta.LocalVariables;
            }
            else if (expression.Type == VarExpression.VarDeclType.Static)
            {
                variables = LocalContext.Meta.StaticVariables;
            }
            else
            {
                variables = LocalVariables;
            }

            for (int i = 0; i < expression.Declarations.Count; ++i)
            {
                var decl = expression.Declarations[i];
                if (decl.Name is null)
                {
                    continue;
                }

                var name = decl.Name;

                var @var = new GmlVariable(name, eGmlType.Undefined, Context);
                // A redeclaration replaces the earlier entry with a fresh Undefined variable.
                variables[name] = @var;

                if (decl.Initializer is { } init)
                {
                    // The name is set only for function initializers, so a nested function is
                    // looked up under the declared name.
                    if (init is FunctionExpression)
                        this.currentVarDeclIdent = name;

                    int preCount = this.functionStack.Count;
                    init.Accept(this);
                    var funcRoot = preCount == this.functionStack.Count || this.functionStack.Count <= 0
                        ? null
                        : this.functionStack.Pop();

                    if (funcRoot is not null)
                    {
                        @var.Type = new GmlType(eGmlType.Function, funcRoot);
                        funcRoot.Meta.Documentation = JsDocParser.Parse(expression.StartToken.Whitespace, Context.Project);
                    }
                }

                if (expression.Type == VarExpression.VarDeclType.Global)
                {
                    // A globalvar removes same-named instance variables from every project
                    // context, so the name resolves to the global.
                    for (int j = 0; j < Context.Project.Contexts.Count; ++j)
                    {
                        Context.Project.Contexts[j].Meta.InstanceVariables.Remove(decl.Name);
                    }
                }

                // Cleared for each declaration, so the next one starts without a name.
                this.currentVarDeclIdent = null;
            }

            return 0;
        }

        public override int Visit(ArrayExpression expression)
        {
            // `argument[n]` registers a positional parameter. A literal index is truncated, so
            // argument[2.0] gives 2; any other index gives null.
            if (expression.Left is IdentifierExpression { Value: "argument" } argumentExpr)
            {
                int? index;
                if ((double?)(expression.IndexX as NumberExpression)?.Value is { } rawIndex)
                {
                    index = (int)rawIndex;
                }
                else
                {
                    index = null;
                }

                this.Context.Meta.AddParameter(argumentExpr.Token, index);
            }
            else
            {
                expression.Left.Accept(this);
            }

            expression.IndexX?.Accept(this);
            expression.IndexY?.Accept(this);

            return 0;
        }

        /// <summary>
        /// Function values inside a struct literal keep their own names because the outer
        /// assignment name is cleared. The outer name is restored afterwards. Their documentation
        /// comes from the key's whitespace, and they are not attached to any variable.
        /// </summary>
        public override int Visit(StructLiteralExpression expression)
        {
            var prevDeclIdent = this.currentVarDeclIdent;
            this.currentVarDeclIdent = null;
            for (int i = 0; i < expression.Definitions.Count; ++i)
            {
                var def = expression.Definitions[i];

                int preCount = this.functionStack.Count;
                def.Value.Accept(this);
                var funcRoot = preCount == this.functionStack.Count || this.functionStack.Count <= 0
                    ? null
                    : this.functionStack.Pop();

                if (funcRoot is not null)
                {
                    funcRoot.Meta.Documentation = JsDocParser.Parse(def.KeyToken.Whitespace, Context.Project);
                }
            }

            this.currentVarDeclIdent = prevDeclIdent;
            return 0;
        }

        public override int Visit(EnumExpression expression)
        {
            var resultDecl = Context.Meta.AddEnum(expression.Name);
            // A null result raises GM1006, and the members are not recorded.
            if (resultDecl is null)
            {
                Context.RaiseLintMessage(expression.Token, expression.NameToken, "GM1006", expression.Name);
                return base.Visit(expression);
            }

            var ordinal = 0;
            var type = new GmlType(eGmlType.Real, resultDecl);
            for (int i = 0; i < expression.Declarations.Count; ++i)
            {
                var decl = expression.Declarations[i];
                if (decl.Identifier == null)
                {
                    continue;
                }

                if (decl.Initializer is { } init)
                {
                    init.Accept(this);
                    switch (init)
                    {
                        case NumberExpression num:
                        {
                            ordinal = (int)num.Value;
                            break;
                        }
                        // A reference to another member of the same enum, such as `E.a`, is
                        // accepted as an initializer.
                        case BinaryOperatorExpression
                        {
                            Operator: TokenType.Dot,
                            Left: IdentifierExpression { Value: var left },
                            Right: IdentifierExpression { Value: var right }
                        } when left == resultDecl.Name && resultDecl.Meta.InstanceVariables.TryGetValue(right, out _):
                        {
                            // This is fine; the BinaryOperatorExpression is treated the same as an explicit number assignment
                            break;
                        }
                        default:
                        {
                            // Any other initializer raises GM1003, and the member is skipped.
                            Context.RaiseLintMessage(decl.IdentifierToken, init.EndToken, "GM1003");
                            continue;
                        }
                    }
                }

                // A duplicate member raises GM1004 but still overwrites the entry.
                if (resultDecl.Meta.InstanceVariables.ContainsKey(decl.Identifier))
                {
                    Context.RaiseLintMessage(decl.IdentifierToken, "GM1004", decl.Identifier, expression.Name);
                }

                // Every member is typed Real and tagged with the enum's context.
                resultDecl.Meta.InstanceVariables[decl.Identifier] = new GmlVariable(decl.Identifier, type, resultDecl);
                ++ordinal;
            }

            return base.Visit(expression);
        }

        public override int Visit(CallExpression expression)
        {
            ResourceContext funcContext = null;
            var functionName = expression.Function;
            // Records the caller of a known function in FunctionParentContexts. The caller is the
            // event's owning object's name when in an event, and the context's name otherwise.
            if (Context.Project.Contexts.TryGetFunction(functionName, out funcContext))
            {
                if (!Context.Project.FunctionParentContexts.TryGetValue(functionName, out var parents))
                {
                    parents = new HashSet<string>();
                    Context.Project.FunctionParentContexts.Add(functionName, parents);
                }

                if (Context.Type == ContextType.Event)
                {
                    if (Context.Project.Contexts.TryGetObjectFromEvent(Context, out var owner))
                    {
                        parents.Add(owner.Name);
                    }
                }
                else
                {
                    parents.Add(Context.Name);
                }
            }
            else if (expression.Function == "event_inherited"
                     && Context.Container is GMEvent { eventType: 0 } evt
                     && evt.parent.adapter<GMObjectAdapter>().FindInheritedEvent(evt, out _) is { } inherited
                     && Context.Project.Contexts[inherited] is { } baseCtx
                     && Context.Project.Contexts.TryGetObjectFromEvent(baseCtx, out funcContext))
            {
            }

            // Instance variables of the callee, or of the parent object, are copied into the
            // caller's target where absent. The target is the function itself, a script's self
            // context, or the event's owner. When the target is the project global, each copied
            // name is also recorded as a global of this context.
            if (funcContext is not null && this.Context != funcContext)
            {
                ResourceContext target;
                if (Context.Type == ContextType.Function)
                {
                    target = Context;
                }
                else if (Context.Type == ContextType.Script)
                {
                    target = this.SelfContext;
                }
                else if (!Context.Project.Contexts.TryGetObjectFromEvent(Context, out target))
                {
                    // Do nothing
                }

                if (target is not null)
                {
                    foreach (var kv in funcContext.Meta.InstanceVariables.Values)
                    {
                        if (!target.Meta.InstanceVariables.ContainsKey(kv.Identifier))
                        {
                            target.Meta.InstanceVariables[kv.Identifier] = new GmlVariable(kv);
                            if (target == Context.Project.Global)
                            {
                                this.Context.Meta.AddGlobal(kv.Identifier);
                            }
                        }
                    }
                }
            }

            // Arguments are visited with no assignment name. Any function contexts they push are
            // popped and discarded, so they are not attributed to an enclosing assignment.
            int preCount = this.functionStack.Count;
            var prevDeclIdent = this.currentVarDeclIdent;
            this.currentVarDeclIdent = null;
            base.Visit(expression);
            this.currentVarDeclIdent = prevDeclIdent;
            while (this.functionStack.Count > preCount)
            {
                this.functionStack.Pop();
            }
            return 0;
        }

        public override int Visit(NewExpression expression)
        {
            // Same pattern as calls, except that at most one pushed context is popped.
            int preCount = this.functionStack.Count;
            var prevDeclIdent = this.currentVarDeclIdent;
            this.currentVarDeclIdent = null;
            expression.FunctionExpression.Accept(this);
            this.currentVarDeclIdent = prevDeclIdent;
            if (preCount != this.functionStack.Count && this.functionStack.Count > 0)
            {
                this.functionStack.Pop();
            }
            return 0;
        }
    }
}
