/*
 * Renames one identifier across a GML syntax tree: variables, functions, scripts, enum names and
 * members, struct literal keys, macros and assets that resolve to the same target as the `old`
 * variable get `newIdent`. DidModifyAst is set when anything changes. Scope is tracked by a stack
 * of self contexts, where the top is self and the one below is other, plus LocalContext and
 * CallingContext; these are swapped when entering functions, `with` bodies and dot accesses. A
 * visited expression reports what it resolved to by pushing a GmlVariable on variableStack, and
 * AcceptVar pops it only if the stack grew. Visit(ScriptExpression) must be the entry point,
 * because it clears and seeds the context stack. The static IsIdentifierRenameable check is
 * separate.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using DalroMex.Feather.GML;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.Rule.Compiler;
using DalroMex.Feather.Utility;

using SolbeTec.Resources;

namespace DalroMex.Feather.Rule.Rewriting {
	public sealed class RenameIdentifierRewriter : DalroMex.Feather.GML.Rewriting.RewriteVisitor {
		private int assignmentStack = 0;
		private int conditionalStack = 0;
		private int derefStack = 0;
		private int newStack = 0;
		/// <summary>
		/// Name of the variable currently being declared or plainly assigned.
		/// Visit(FunctionExpression) uses it instead of the function's own name, so `f = function()
		/// {}` is looked up as `f`.
		/// </summary>
		private string currentVarDeclIdent = null;
		/// <summary>
		/// Set when a `var` declaration of the old name is renamed.
		/// </summary>
		private bool isLocal = false;

		/// <summary>
		/// The top entry is the current self. The entry below it is other, so the order of pushes
		/// matters.
		/// </summary>
		private readonly Stack<ResourceContext> contextStack = new Stack<ResourceContext>(8);
		/// <summary>
		/// Result channel between visits. Visit(IdentifierExpression), Visit(CallExpression) and
		/// the dot case push onto it, and AcceptVar pops from it.
		/// </summary>
		private readonly Stack<GmlVariable> variableStack = new Stack<GmlVariable>(4);
		/// <summary>
		/// The target of the rename. Its Identifier, Context and Type are all compared when
		/// deciding whether a reference matches.
		/// </summary>
		private readonly GmlVariable old;
		private readonly string newIdent;

		public ResourceContext Context {
			get {
				return this.CurrentContext;
			}
		}
		public ResourceContext LocalContext { get; private set; }
		public ResourceContext SelfContext {
			get {
				return this.contextStack.Peek();
			}
		}
		/// <summary>
		/// Returns null when only one context is on the stack, for example outside collision events
		/// and `with` or dot scopes.
		/// </summary>
		public ResourceContext OtherContext {
			get {
				return this.contextStack.Skip(1).FirstOrDefault();
			}
		}
		/// <summary>
		/// Replaced by the function context's own CallingContext while a function body is visited,
		/// and restored afterwards.
		/// </summary>
		public ResourceContext CallingContext { get; private set; }
		public Dictionary<string, GmlVariable> LocalVariables {
			get {
				return this.LocalContext.Meta.LocalVariables;
			}
		}
		public Dictionary<string, GmlVariable> InstanceVariables {
			get {
				return this.SelfContext.Meta.InstanceVariables;
			}
		}
		public Dictionary<string, GmlVariable> StaticVariables {
			get {
				return this.SelfContext.Meta.StaticVariables;
			}
		}
		/// <summary>
		/// Starts empty. ResolveIdentifierVariable consults it as a fallback when an asset name is
		/// not found in the project.
		/// </summary>
		public Dictionary<string, ResourceBase> RenamedAssets { get; }
		private bool IsAssignment {
			get {
				return this.assignmentStack > 0;
			}
		}
		private bool IsConditional {
			get {
				return this.conditionalStack > 0;
			}
		}
		private bool IsDereferencing {
			get {
				return this.derefStack > 0;
			}
		}
		private bool InNewExpression {
			get {
				return this.newStack > 0;
			}
		}

		/// <summary>
		/// Both arguments are required and throw ArgumentNullException when null.
		/// </summary>
		public RenameIdentifierRewriter (GmlVariable oldVariable, string newIdent) {
			this.DidModifyAst = false;
			this.old = oldVariable ?? throw new ArgumentNullException(nameof(oldVariable));
			this.newIdent = newIdent ?? throw new ArgumentNullException(nameof(newIdent));
			this.RenamedAssets = new Dictionary<string, ResourceBase>();
		}

		public override Expression Visit (ScriptExpression expression) {
			// Resets scope so that each script walk starts from a fresh self/other pair.
			this.contextStack.Clear();

			// If it's a collision event, push the object to push the context to the stack.
			if (this.Context.Container is GMEvent ev && ev.eventType == 4 && ev.collisionObjectId != null && this.Context.Project.Contexts.TryGetObject(ev.collisionObjectId, out ResourceContext collisionObj)) {
				this.contextStack.Push(collisionObj);
			}

			// If it's an object, push the context to the stack.
			if (this.Context.Container is GMRInstance inst && inst.ObjectResource != null) {
				if (this.Context.Project.Contexts.TryGetObject(inst.ObjectResource, out ResourceContext obj)) {
					this.contextStack.Push(obj);
				} else {
					this.contextStack.Push(this.Context);
				}
			} else if ((this.Context.Container is GMEvent) && this.Context.Project.Contexts.TryGetObjectFromEvent(this.Context, out ResourceContext eventObj)) {
				this.contextStack.Push(eventObj);
			} else if (this.Context.Type == ContextType.Script) {
				this.contextStack.Push(this.Context.Project.Global);
			} else {
				this.contextStack.Push(this.Context);
			}

			this.LocalContext = this.Context;

			// If it's a script, update the name.
			if (this.old.Type == GmlType.ScriptAsset && ProjectInfo.Current.FindResourceByName(this.old.Identifier, null) is ResourceBase script) {
				script.name = this.newIdent;
				this.DidModifyAst = true;
			}

			for (int i = 0; i < expression.Expressions.Count; i++) {
				expression.Expressions[i].Accept(this);
			}

			this.contextStack.Pop();
			return expression;
		}

		/// <summary>
		/// Builds the key under which the function context is registered. Inside a function, `bar`
		/// becomes "foo$$bar" when the enclosing function is `foo`. Inside an event, the key is the
		/// object name, "_", the event's short name, "$$" and then the name. Elsewhere the bare
		/// name is used. A pending variable name replaces the function's own name.
		/// </summary>
		public override Expression Visit (FunctionExpression expression) {
			string name;
			if (this.SelfContext.Type == ContextType.Function) {
				name = this.SelfContext.Name + "$$";
				name += (this.currentVarDeclIdent ?? expression.FunctionName);
			} else if (this.Context.Type == ContextType.Event && this.Context.Project.Contexts.TryGetObjectFromEvent(this.Context, out ResourceContext eventObj)) {
				name = eventObj.Name + "_" + EventNames.GetShortName((GMEvent)this.Context.Container, out _, out _) + "$$";
				name += (this.currentVarDeclIdent ?? expression.FunctionName);
			} else {
				name = this.currentVarDeclIdent ?? expression.FunctionName;
			}

			// Without a registered function context nothing is renamed and the body is not
			// visited.
			if (!this.Context.Project.Contexts.TryGetFunction(name, out ResourceContext funcContext)) {
				return expression;
			}

			// Functions are different. We have to look for the parent object, not context.
			ResourceContext ctx = funcContext;
			while (ctx != null) {
				ResourceContext parent = ctx.ParentContext;
				if (ctx.Type == ContextType.Object || (ctx.Type == ContextType.Function && ctx.Meta.IsConstructor) ||
					parent is null || (ctx.Type == ContextType.Function && parent.Type == ContextType.Script)) {
					break;
				}
				if (ctx.Type == ContextType.Event && this.Context.Project.Contexts.TryGetObjectFromEvent(ctx, out ResourceContext eventCtx)) {
					ctx = eventCtx;
				} else {
					ctx = parent;
				}
			}

			// Do the renaming.
			if (expression.FunctionName == this.old.Identifier
				&& (this.LocalContext == this.old.Context || (this.old.Type.Type == eGmlType.Function && this.old.Type.Context == funcContext))) {
				expression.Identifier.Value = this.newIdent;
				this.DidModifyAst = true;
			}

			// Go through subexpressions with the given context.
			ResourceContext caller = this.CallingContext;
			ResourceContext local = this.LocalContext;
			this.CallingContext = funcContext.CallingContext;
			this.LocalContext = funcContext;
			this.contextStack.Push(ctx);
			expression.Body?.Accept(this);
			expression.Base?.Accept(this);
			this.contextStack.Pop();
			this.LocalContext = local;
			this.CallingContext = caller;

			return expression;
		}

		public override Expression Visit (DeleteExpression expression) {
			// The conditional counter is raised only around the deleted operand.
			this.conditionalStack++;
			this.AcceptVar(expression.Expression);
			this.conditionalStack--;
			return expression;
		}

		public override Expression Visit (TryCatchFinallyExpression expression) {
			this.AcceptVar(expression.Try);
			if (expression.Catch != null) {
				this.AcceptVar(expression.Catch);
			}
			this.AcceptVar(expression.Finally);
			return expression;
		}

		public override Expression Visit (ThrowExpression expression) {
			this.conditionalStack++;
			this.AcceptVar(expression.Expression);
			this.conditionalStack--;
			return expression;
		}

		public override Expression Visit (DoUntilExpression expression) {
			this.AcceptVar(expression.Body);
			this.AcceptVar(expression.Conditional);
			return expression;
		}

		public override Expression Visit (ForExpression expression) {
			this.AcceptVar(expression.Initializer);
			this.AcceptVar(expression.Conditional);
			this.AcceptVar(expression.Body);
			this.AcceptVar(expression.Statement);
			return expression;
		}

		public override Expression Visit (IfExpression expression) {
			this.AcceptVar(expression.Conditional);
			this.AcceptVar(expression.Then);
			this.AcceptVar(expression.Else);
			return expression;
		}

		public override Expression Visit (RepeatExpression expression) {
			this.AcceptVar(expression.Conditional);
			this.AcceptVar(expression.Body);
			return expression;
		}

		public override Expression Visit (ReturnExpression expression) {
			if (expression.Body != null) {
				this.AcceptVar(expression.Body);
			}
			return expression;
		}

		public override Expression Visit (SwitchExpression expression) {
			this.AcceptVar(expression.Conditional);
			for (int i = 0; i < expression.Branches.Count; i++) {
				SwitchExpression.Branch branch = expression.Branches[i];
				for (int j = 0; j < branch.Conditionals.Count; j++) {
					SwitchExpression.BranchConditional cond = branch.Conditionals[j];
					// A `default` label has no expression to visit.
					if (cond.CaseToken.Type != TokenType.Default) {
						this.AcceptVar(cond.Expression);
					}
				}
				this.AcceptVar(branch.Body);
			}
			return expression;
		}

		/// <summary>
		/// Renames declarations only when the walk's local scope is the old variable's context.
		/// </summary>
		public override Expression Visit (VarExpression expression) {
			string prev = this.currentVarDeclIdent;
			for (int i = 0; i < expression.Declarations.Count; i++) {
				VarExpression.Declaration decl = expression.Declarations[i];
				if (decl.Name != null) {
					// The name is captured before renaming, so a function initializer is still
					// looked up under its original name rather than the new one.
					string declName = decl.Name;
					if (this.LocalContext == this.old.Context && decl.Name == this.old.Identifier) {
						decl.Name = this.newIdent;
						this.DidModifyAst = true;
						this.isLocal = true;
					}

					if (decl.Initializer != null) {
						if (decl.Initializer is FunctionExpression) {
							this.currentVarDeclIdent = declName;
						}

						decl.Initializer.Accept(this);
					}
					// Restored for each declaration so a later declaration in the same `var` does
					// not inherit the name.
					this.currentVarDeclIdent = prev;
				}
			}
			return expression;
		}

		public override Expression Visit (WhileExpression expression) {
			this.AcceptVar(expression.Conditional);
			this.AcceptVar(expression.Body);
			return expression;
		}

		/// <summary>
		/// When the capture resolves to a typed context, such as an object asset, that context
		/// becomes self for the body. The previous self becomes other. For example, in `with
		/// (obj_enemy) hp = 0;`, `hp` is looked up in obj_enemy's instance variables.
		/// </summary>
		public override Expression Visit (WithExpression expression) {
			GmlVariable capType = this.AcceptVar(expression.Capture);
			bool push = capType?.Type.Context != null;
			if (push) {
				this.contextStack.Push(capType.Type.Context);
			}
			this.AcceptVar(expression.Body);
			if (push) {
				this.contextStack.Pop();
			}
			return expression;
		}

		public override Expression Visit (TernaryExpression expression) {
			this.AcceptVar(expression.Conditional);
			this.AcceptVar(expression.Then);
			this.AcceptVar(expression.Else);
			return expression;
		}

		public override Expression Visit (BlockExpression expression) {
			for (int i = 0; i < expression.Expressions.Count; i++) {
				this.AcceptVar(expression.Expressions[i]);
			}
			return expression;
		}

		public override Expression Visit (BinaryOperatorExpression expression) {
			TokenType type = expression.Operator;
			switch (type) {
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
				case TokenType.BitXorAssign: {
					string prev = this.currentVarDeclIdent;
					// Only plain `=` with an identifier on the left names a function initializer.
					// Compound assignments keep the outer name.
					if (type == TokenType.Assign && expression.Left is IdentifierExpression identLeft) {
						this.currentVarDeclIdent = identLeft.Value;
					}
					this.assignmentStack++;
					this.AcceptVar(expression.Left);
					this.conditionalStack++;
					this.AcceptVar(expression.Right);
					this.conditionalStack--;
					this.assignmentStack--;
					this.currentVarDeclIdent = prev;
					break;
				}
				case TokenType.EqualTo:
				case TokenType.NotEqualTo:
				case TokenType.GreaterThan:
				case TokenType.GreaterThanOrEqual:
				case TokenType.LesserThan:
				case TokenType.LesserThanOrEqual:
				case TokenType.ConditionalAnd:
				case TokenType.ConditionalOr:
					this.assignmentStack++;
					this.AcceptVar(expression.Left);
					this.conditionalStack++;
					this.AcceptVar(expression.Right);
					this.conditionalStack--;
					this.assignmentStack--;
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
					this.AcceptVar(expression.Left);
					this.conditionalStack++;
					this.AcceptVar(expression.Right);
					this.conditionalStack--;
					break;
				// Member access. The left side is resolved first. If it has a type context, the
				// right side is resolved with that context as self and with dereferencing on,
				// which skips locals, globals, constants and functions. In `other.hp`, `other`
				// yields OtherContext and `hp` is then found among its instance variables.
				case TokenType.Dot: {
					GmlVariable left = this.AcceptVar(expression.Left);
					IdentifierExpression right = expression.Right as IdentifierExpression;
					GmlVariable rightVar;
					// When the right side is not an identifier, it is still visited, using the
					// current self.
					if (left?.Type.Context != null || right == null) {
						this.derefStack++;
						if (left?.Type.Context is not null) {
							this.contextStack.Push(left.Type.Context);
						} else {
							this.contextStack.Push(this.SelfContext);
						}
						rightVar = this.AcceptVar(expression.Right);
						this.contextStack.Pop();
						this.derefStack--;
					} else {
						// Try to identify what that thing actually is
						rightVar = new GmlVariable(right.Value, new GmlType(eGmlType.Any), this.SelfContext);
					}

					// A result is reported only when both sides resolved, so chained accesses see
					// nothing after an unresolved link.
					if (left != null && rightVar != null) {
						this.variableStack.Push(rightVar);
					}
					break;
				}
			}
			return expression;
		}

		public override Expression Visit (CallExpression expression) {
			ResourceContext ctx = null;

			this.conditionalStack++;
			// Resolves the callee. An unresolved callee ends the visit without visiting the
			// arguments or pushing a result.
			GmlVariable func = this.AcceptVar(expression.FunctionExpression);
			this.conditionalStack--;

			if (func == null) {
				return expression;
			}

			string funcName = func?.Identifier ?? "<unknown>";
			GmlType retType = func.Type;
			// User functions and scripts carry their context. The call's result type is the
			// context's declared return type, and the call is renamed only when that exact context
			// is old's context.
			if (((retType == eGmlType.Function || retType == GmlType.ScriptAsset) && retType.Context != null)) {
				ctx = retType.Context;
				retType = ctx.Meta.ReturnType;
				funcName = ctx.Name;

				// It's a function. Check for renaming.
				if (funcName == this.old.Identifier && ctx == this.old.Context) {
					expression.Function = this.newIdent;
					this.DidModifyAst = true;
				}
			} else if (retType.Type == eGmlType.Function && retType.Specifier != null) {
				// Get the return type
				if (GML.LanguageSpec.Spec.TryGetFunction(retType.Specifier, out GMLSpecFunction entry)) {
					retType = entry.GetReturnRuntimeType();
				} else {
					retType = GmlType.Undefined;
				}

				// If it's variable-related, get the variable type.
				if (this.Context.Container is GMEvent ctxEvent && ctxEvent.eventType == 0) {
					GMEvent ev = null;
					GMObjectAdapter objAdapter = ((ResourceBase)ctxEvent).parent.adapter<GMObjectAdapter>();
					if (retType.Specifier == "event_inherited") {
						// event_inherited()
						ev = objAdapter.FindInheritedEvent(ctxEvent, out _);
					} else if (retType.Specifier == "event_perform" && expression.Arguments.Count >= 2) {
						// event_perform(ev_create, 0)
						ev = ObjectUtility.EventFromExpressions(expression.Arguments[0], expression.Arguments[1]);
					} else if (retType.Specifier == "event_user" && expression.Arguments.Count >= 1) {
						// event_user(0)
						if ((expression.Arguments[0] as NumberExpression)?.Value is double evIdx) {
							ev = objAdapter.FindEvent(7, (int)evIdx + 10, null);
							if (ev == null) {
								ev = objAdapter.FindInheritedEvent(ctxEvent, out _);
							}
						}
					}

					if (ev != null && this.Context.Project.Contexts[ev] is ResourceContext evCtx) {
						this.Context.Project.Contexts.TryGetObjectFromEvent(evCtx, out ctx);
					}
				}
			} else {
				retType = GmlType.Undefined;
			}

			bool inNew = this.InNewExpression;
			if (inNew) {
				if (ctx != null) {
					retType = new GmlType(eGmlType.Struct, funcName, ctx);
				} else {
					ResourceContext fauxContext = new ResourceContext(ContextType.Struct, this.Context, this.Context.Container, this.Context.Project, $"anon_struct_{expression.Token.Line}_{expression.Token.Column}");
					retType = new GmlType(eGmlType.Struct, funcName, fauxContext);
				}
			}

			this.conditionalStack++;

			// Function name link already handled.
			if (inNew) {
				this.newStack--;
			}
			for (int i = 0; i < expression.Arguments.Count; i++) {
				Expression expr = expression.Arguments[i];
				this.AcceptVar(expr);
			}
			if (inNew) {
				this.newStack++;
			}
			this.conditionalStack--;

			// Reports the return type under a placeholder name, so an enclosing dot or `with` can
			// scope on it.
			this.variableStack.Push(new GmlVariable("$$return_value$$", retType, this.Context));

			return expression;
		}

		public override Expression Visit (AccessorExpression expression) {
			this.AcceptVar(expression.Left);
			this.AcceptVar(expression.IndexX);
			if (expression.IndexY != null) {
				this.AcceptVar(expression.IndexY);
			}
			return expression;
		}

		public override Expression Visit (ArrayExpression expression) {
			this.AcceptVar(expression.Left);
			this.AcceptVar(expression.IndexX);
			this.AcceptVar(expression.IndexY);
			return expression;
		}

		public override Expression Visit (PostfixOperatorExpression expression) {
			this.AcceptVar(expression.Left);
			return expression;
		}

		public override Expression Visit (PrefixOperatorExpression expression) {
			this.AcceptVar(expression.Right);
			return expression;
		}

		/// <summary>
		/// Always pushes a result, so AcceptVar on an identifier never returns null.
		/// </summary>
		public override Expression Visit (IdentifierExpression expression) {
			GmlVariable type = this.ResolveIdentifierVariable(expression);

			// A match needs the same name and either the same context, or a function-typed `old`
			// whose own context equals the resolved variable's context.
			if (type.Identifier == this.old.Identifier && (type.Context == this.old.Context || (this.old.Type.Type == eGmlType.Function && this.old.Type.Context == type.Context))) {
				expression.Value = this.newIdent;
				this.DidModifyAst = true;
			}

			this.variableStack.Push(type);
			return expression;
		}

		/// <summary>
		/// Lookup order decides shadowing. It checks built-in variables, constants, built-in
		/// functions, scripts and enums, then locals, instance and static variables, the calling
		/// context's static and instance variables, globals, assets and extension names, and
		/// finally an untyped fallback. While dereferencing, only member-style lookups stay active.
		/// </summary>
		private GmlVariable ResolveIdentifierVariable (IdentifierExpression expression) {
			// Can be a GML variable?
			if (GML.LanguageSpec.Spec.IsVariableVisibleIn(expression.Value, this.SelfContext) && GML.LanguageSpec.Spec.TryGetVariable(expression.Value, out GMLSpecVariable gmlVar)) {
				// Argument literals register a named parameter in the current context's metadata
				// and resolve to its local variable. If no parameter is returned, the normal
				// built-in handling follows.
				if (GML.LanguageSpec.Spec.IsArgumentLiteral(expression.Value)) {
					// Allows metadata collection to properly detect function arguments.
					ContextMetadata.NamedParameter param = this.Context.Meta.AddParameter(expression.Token);
					if (param != null) {
						return param.Local;
					}
				}

				GmlType varType;
				// Handle "id" not being the same as "self" in object contexts.
				if (expression.Value == "id" && this.SelfContext.Type == ContextType.Object) {
					varType = new GmlType(eGmlType.Id, "Instance", this.SelfContext);
				} else if (expression.Value == "id" && this.CallingContext?.Type == ContextType.Object) {
					varType = new GmlType(eGmlType.Id, "Instance", this.CallingContext);
				} else {
					varType = gmlVar.ToRuntimeType();
				}

				return new GmlVariable(gmlVar.Name, varType, this.SelfContext);
			}

			// GML constant?
			if (!this.IsDereferencing && GML.LanguageSpec.Spec.TryGetConstant(expression.Value, out GMLSpecConstant gmlConstant)) {
				GmlType constType;
				// In a function, `self` is the constructor itself, or else the local scope's
				// parent. A constructor scope gives a struct of it, an event scope gives an
				// instance, and anything else gives an untyped struct.
				if (expression.Value == "self") {
					if (this.SelfContext.Type == ContextType.Function) {
						ResourceContext scope = this.SelfContext.Meta.IsConstructor ? this.SelfContext : this.LocalContext.ParentContext;
						if (scope.Meta.IsConstructor) {
							constType = new GmlType(eGmlType.Struct, scope.Name, scope);
						} else if (scope.Type == ContextType.Event) {
							constType = new GmlType(eGmlType.Id, "Instance", this.SelfContext);
						} else {
							constType = eGmlType.Struct;
						}
					} else {
						constType = new GmlType(eGmlType.Id, "Instance", this.SelfContext);
					}
				} else if (expression.Value == "other") {
					constType = new GmlType(eGmlType.Id, "Instance", this.OtherContext);
				} else if (expression.Value == "global") {
					constType = new GmlType(eGmlType.Struct, this.Context.Project.Global);
				} else {
					constType = gmlConstant.ToRuntimeType();
				}
				return new GmlVariable(gmlConstant.Name, constType, this.SelfContext);
			}

			// GML function?
			if (!this.IsDereferencing && GML.LanguageSpec.Spec.TryGetFunction(expression.Value, out _)) {
				GmlType funcType = new GmlType(eGmlType.Function, expression.Value);
				return new GmlVariable(expression.Value, funcType, this.SelfContext);
			}

			// Script?
			if (!this.IsDereferencing && this.Context.Project.Contexts.TryGetNamedFunction(expression.Value, out ResourceContext scriptCtx)) {
				GmlType funcType = new GmlType(eGmlType.Function, scriptCtx);
				return new GmlVariable(expression.Value, funcType, this.SelfContext);
			}

			// Enum?
			if (!this.IsDereferencing && this.Context.Project.Enums.TryGetValue(expression.Value, out ResourceContext e)) {
				GmlType enumStruct = new GmlType(eGmlType.Struct, e);
				// An enum resolves with the enum's own context. This matches the checks in
				// Visit(EnumExpression) for renaming the enum name.
				return new GmlVariable(expression.Value, enumStruct, e);
			}

			// Local variable?
			if (!this.IsDereferencing && this.LocalVariables.TryGetValue(expression.Value, out GmlVariable localVar)) {
				return localVar;
			}

			// Instance variable?
			if (this.InstanceVariables.TryGetValue(expression.Value, out GmlVariable instVar)) {
				return instVar;
			}

			// Static variable?
			if ((!this.IsDereferencing || this.SelfContext?.Type is ContextType.Struct or ContextType.Object || (this.SelfContext?.Type == ContextType.Function && this.SelfContext.Meta.IsConstructor))
				&& this.StaticVariables.TryGetValue(expression.Value, out instVar))
			{
				return instVar;
			}

			// Static variable from other context?
			if ((!this.IsDereferencing || this.CallingContext?.Type is ContextType.Struct or ContextType.Object || (this.CallingContext?.Type == ContextType.Function && this.CallingContext.Meta.IsConstructor))
				&& this.CallingContext != null && this.CallingContext.Meta.StaticVariables.TryGetValue(expression.Value, out instVar))
			{
				return instVar;
			}

			// Instance variable from other context?
			if (this.CallingContext != null && this.CallingContext.Meta.InstanceVariables.TryGetValue(expression.Value, out instVar)) {
				return instVar;
			}

			// Global variable?
			if (!this.IsDereferencing && this.Context.Project.Global.Meta.LocalVariables.TryGetValue(expression.Value, out GmlVariable globVar)) {
				return globVar;
			}

			// Any resource?
			if (!this.IsDereferencing && ((ProjectInfo.Current.FindResourceByName(expression.Value, null) is ResourceBase asset) || this.RenamedAssets.TryGetValue(expression.Value, out asset))) {
				GmlType assetType = null;
				ResourceContext ctx = null;
				if (asset is GMRInstance inst) {
					// Instances may be referenced by identifier in GMS2. We have to handle this specially.
					this.Context.Project.Contexts.TryGetObject(inst.objectId, out ctx);
					assetType = new GmlType(eGmlType.Id, "Instance", ctx);
				} else if (asset.GetType() != typeof(GMExtension)) {
					if (asset.GetType() == typeof(GMObject))
						this.Context.Project.Contexts.TryGetObject(asset, out ctx);
					else ctx = this.Context.Project.Contexts[asset];
					assetType = new GmlType(eGmlType.Asset, asset.resourceType, ctx);
				}

				if (assetType != null) {
					// The variable carries old's context, so an asset with the old name passes the
					// context test in Visit(IdentifierExpression).
					return new GmlVariable(expression.Value, assetType, this.old.Context);
				}
			}

			// Extension constant?
			if (!this.IsDereferencing && this.Context.Project.ExtensionConstants.TryGetValue(expression.Value, out GMExtensionConstant extConst)) {
				// No way of knowing the return type, as of YYC.
				const eGmlType RETURN_TYPE = eGmlType.Any;
				return new GmlVariable(((ResourceBase)extConst).name, RETURN_TYPE, this.SelfContext);
			}

			// Extension function?
			if (!this.IsDereferencing && this.Context.Project.ExtensionFunctions.ContainsKey(expression.Value)) {
				// No way of knowing the return type, as of YYC.
				GmlType funcType = new GmlType(eGmlType.Function, expression.Value);
				return new GmlVariable(expression.Value, funcType, this.SelfContext);
			}

			// An unresolved identifier is attributed to the current context.
			return new GmlVariable(expression.Value, this.Context);
		}

		public override Expression Visit (StructLiteralExpression expression) {
			string fauxName = $"anon_struct_{expression.Token.Line}_{expression.Token.Column}";
			string prev = this.currentVarDeclIdent;
			// Cleared so that a function value inside the literal is not named after the outer
			// assignment.
			this.currentVarDeclIdent = null;
			foreach (StructLiteralExpression.Definition def in expression.Definitions) {
				if (def.Key != null && def.Value != null) {
					// Keys are renamed only when `old` belongs to the anonymous struct built from
					// this literal's position. Definitions missing a key or a value are skipped
					// entirely.
					if (def.Key == this.old.Identifier && this.old.Context.Type == ContextType.Struct && this.old.Context.Name == fauxName) {
						def.Key = this.newIdent;
						this.DidModifyAst = true;
					}
					this.AcceptVar(def.Value);
				}
			}
			this.currentVarDeclIdent = prev;
			return expression;
		}

		public override Expression Visit (ArrayLiteralExpression expression) {
			for (int i = 0; i < expression.Expressions.Count; i++) {
				Expression expr = expression.Expressions[i];
				this.AcceptVar(expr);
			}
			return expression;
		}

		/// <summary>
		/// Raises the new counter around the callee, so Visit(CallExpression) types the result as a
		/// struct.
		/// </summary>
		public override Expression Visit (NewExpression expression) {
			string prev = this.currentVarDeclIdent;
			this.currentVarDeclIdent = null;
			this.newStack++;
			expression.FunctionExpression.Accept(this);
			this.newStack--;
			this.currentVarDeclIdent = prev;
			return expression;
		}

		public override Expression Visit (MacroExpression expression) {
			// Macros match by name alone, with no context check.
			if (expression.Name == this.old.Identifier) {
				expression.Name = this.newIdent;
				this.DidModifyAst = true;
			}
			return expression;
		}

		public override Expression Visit (EnumExpression expression) {
			// Enums not registered in the project are left untouched, including their
			// initializers.
			if (!this.Context.Project.Enums.TryGetValue(expression.Name, out ResourceContext ctx)) {
				return expression;
			}

			// The enum name is renamed when `old` is the enum's struct-typed variable. Members are
			// renamed when `old` lives in the enum's context.
			if (this.old.Identifier == expression.Name && this.old.Type.Type == eGmlType.Struct && this.old.Type.Context == ctx) {
				expression.Name = this.newIdent;
				this.DidModifyAst = true;
			}

			for (int i = 0; i < expression.Declarations.Count; i++) {
				EnumExpression.Declaration decl = expression.Declarations[i];

				if (this.old.Context == ctx && this.old.Identifier == decl.Identifier) {
					decl.Identifier = this.newIdent;
					this.DidModifyAst = true;
				}

				decl.Initializer?.Accept(this);
			}
			return expression;
		}

		/// <summary>
		/// Visits a child and returns what it reported. With a count of 3 before and 4 after, the
		/// top is popped and returned. If the count is unchanged, it returns null. A null
		/// expression is not visited.
		/// </summary>
		[System.Diagnostics.DebuggerStepThrough]
		private GmlVariable AcceptVar (Expression expr) {
			if (expr is null) {
				return null;
			}

			int count = this.variableStack.Count;
			expr.Accept(this);
			return this.variableStack.Count > 0 && this.variableStack.Count != count ? this.variableStack.Pop() : null;
		}

		/// <summary>
		/// Decides whether `ident` can be renamed from `localContext`. A null name throws. Any
		/// project resource with that name is renameable. Without a local context, everything else
		/// is rejected.
		/// </summary>
		public static bool IsIdentifierRenameable (string ident, ResourceContext localContext) {
			if (ident == null)
				throw new ArgumentNullException(nameof(ident));

			// Check project resources first, this is the fastest check.
			if (ProjectInfo.Current.FindResourceByName(ident, null) is not null) {
				return true;
			}

			if (localContext == null) {
				return false;
			}

			FeatherProject project = localContext.Project;

			// Funtions
			if (project.Contexts.TryGetFunction(ident, out ResourceContext funcCtx) && !funcCtx.Meta.IsAnonymous) {
				// It's a function in the global scope, i.e. a script
				if (funcCtx.ParentContext.Type != ContextType.Function) {
					return true;
				}
				// For now, we just check if it's a local function.
				return funcCtx.ParentContext == localContext;
			}

			// GML variables
			ResourceContext selfCtx;
			// Self is chosen the same way as in Visit(ScriptExpression), except that no collision
			// object is considered.
			if (localContext.Container is GMRInstance inst && inst.ObjectResource != null) {
				if (project.Contexts.TryGetObject(inst.ObjectResource, out ResourceContext obj)) {
					selfCtx = obj;
				} else {
					selfCtx = localContext;
				}
			} else if ((localContext.Container is GMEvent) && project.Contexts.TryGetObjectFromEvent(localContext, out ResourceContext eventObj)) {
				selfCtx = eventObj;
			} else if (localContext.Type == ContextType.Script) {
				selfCtx = project.Global;
			} else {
				selfCtx = localContext;
			}

			// Built-in variables visible in that self are never renameable.
			if (GML.LanguageSpec.Spec.IsVariableVisibleIn(ident, selfCtx) && GML.LanguageSpec.Spec.TryGetVariable(ident, out _)) {
				return false;
			}
			// Known instance, local or static variables, macros, globals and enums are renameable.
			// Any other name is not.
			if (selfCtx.Meta.InstanceVariables.ContainsKey(ident)
				|| localContext.Meta.LocalVariables.ContainsKey(ident)
				|| localContext.Meta.StaticVariables.ContainsKey(ident)
				|| project.Macros.ContainsKey(ident)
				|| project.Global.Meta.LocalVariables.ContainsKey(ident)
				|| project.Enums.ContainsKey(ident))
				return true;

			return false;
		}
	}
}
