using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using DalroMex.Feather.GML;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Parser.Visitors;
using DalroMex.Feather.Rule.Compiler;
using DalroMex.Feather.Utility;
using SolbeTec.Resources;
using LS = DalroMex.Feather.GML.LanguageSpec;

namespace DalroMex.Feather
{
	/// <summary>
	/// Implements a dependency walker for parsed GML expressions.
	/// </summary>
	public sealed class DependencyWalker
	{
		/// <summary>
		/// Keyed by context; each context has exactly one Dependency node, so edges between nodes
		/// stay valid when the same context is added again.
		/// </summary>
		private readonly Dictionary<ResourceContext, Dependency> dependencies;
		private readonly FeatherProject project;
		/// <summary>
		/// Set by Add and cleared by ReparseDirtyContexts; every query calls the reparse, so it
		/// only pays for parsing when something was added since the last query.
		/// </summary>
		private bool anyDependencyDirty;

		/// <summary>
		/// Instantiates a new <see cref="DependencyWalker"/> object.
		/// </summary>
		/// <param name="project">The <see cref="FeatherProject"/> to target.</param>
		public DependencyWalker(FeatherProject project)
		{
			if (project is null) {
				throw new ArgumentNullException(nameof(project));
			}
			// The global context is always tracked, so identifiers that resolve to globals always
			// have a node to link to.
			dependencies = new Dictionary<ResourceContext, Dependency> {
				[project.Global] = new Dependency(project.Global, this),
			};
			this.project = project;
			anyDependencyDirty = false;
		}

		/// <summary>
		/// Adds a known <see cref="ResourceContext"/> to be tracked and visited by the dependency walker.
		/// </summary>
		/// <param name="context">The context to be added.</param>
		public void Add(ResourceContext context)
		{
			// Check if this context is already being tracked.
			if (!dependencies.TryGetValue(context, out Dependency dependency)) {
				dependency = new Dependency(context, this);
			} else {
				// An existing node is marked dirty rather than replaced, so edges that other nodes
				// hold to it stay valid; its own edge lists are not cleared here.
				dependency.Reset();
			}
			dependencies[context] = dependency;
			anyDependencyDirty = true;
		}

		/// <summary>
		/// Adds a known <see cref="IReadOnlyList{T}"/> of <see cref="ResourceContext"/> to be tracked and visited by the dependency walker.
		/// </summary>
		/// <param name="targetContexts">The contexts to be added.</param>
		public void AddRange(IReadOnlyList<ResourceContext> targetContexts)
		{
			for (int i = 0; i < targetContexts.Count; i++) {
				Add(targetContexts[i]);
			}
		}

		/// <summary>
		/// Removes a known <see cref="ResourceContext"/> from the dependency walker.
		/// </summary>
		/// <param name="context">The context to be removed.</param>
		public void Remove(ResourceContext context)
		{
			// Only the map entry is removed. Other nodes may still hold this node in their edge
			// lists and variable traces.
			dependencies.Remove(context);
		}

		/// <summary>
		/// Resolves all contexts that link (depend or reference) to the provided context.<br/>
		/// If the provided context was not found, this method returns an empty <see cref="List{T}"/>.
		/// </summary>
		/// <param name="target">The context to trace.</param>
		/// <param name="includeDependencies">Whether or not to include the contexts that this context depends on.</param>
		/// <param name="includeReferences">Whether or not to include the contexts that depend on this context.</param>
		public List<ResourceContext> ResolveLinksTo(ResourceContext target, bool includeReferences, bool includeDependencies)
		{
			if (target is null) {
				throw new ArgumentNullException(nameof(target));
			}
			// Reparse first so the traversal sees edges from any contexts added since the last
			// query.
			ReparseDirtyContexts();
			List<ResourceContext> links = new List<ResourceContext>();
			// Visited is keyed by node, not context. The target itself is never marked, so it can
			// appear in the result if a cycle leads back to it.
			HashSet<Dependency> visited = new HashSet<Dependency>();
			Stack<ResourceContext> stack = new Stack<ResourceContext>(4);
			// The stack gives depth-first order, but each node is added to links when it is first
			// discovered, not when it is popped.
			stack.Push(target);
			// Preorder traversal from target context.
			while (stack.Count > 0) {
				var current = stack.Pop();
				// Contexts with no node (for example removed ones) are skipped rather than treated
				// as errors.
				if (dependencies.TryGetValue(current, out Dependency dep)) {
					if (includeReferences) {
						foreach (var link in dep.References) {
							if (!visited.Contains(link)) {
								links.Add(link.Context);
								stack.Push(link.Context);
								visited.Add(link);
							}
						}
					}
					if (includeDependencies) {
						foreach (var link in dep.Dependencies) {
							if (!visited.Contains(link)) {
								links.Add(link.Context);
								stack.Push(link.Context);
								visited.Add(link);
							}
						}
					}
				}
			}
			return links;
		}

		/// <summary>
		/// Resolves a dependency order <see cref="List{T}"/> for the contexts being tracked by the dependency walker.
		/// </summary>
		public List<ResourceContext> ResolveDependencyOrder()
		{
			// The values are copied before reparsing. ReparseDirtyContexts only changes edges, not
			// the set of nodes, so this list stays complete.
			List<Dependency> nodes = dependencies.Values.ToList();
			List<ResourceContext> stack = new List<ResourceContext>(nodes.Count);
			ReparseDirtyContexts();
			// The Visited flags are shared with TopologicalSort and left set by earlier sorts, so
			// they must be cleared before each full sort.
			for (int i = 0; i < nodes.Count; i++) {
				nodes[i].Visited = false;
			}
			// Every unvisited node starts a new depth-first walk, so contexts with no edges still
			// appear exactly once.
			for (int i = 0; i < nodes.Count; i++) {
				var dependency = nodes[i];
				if (!dependency.Visited) {
					TopologicalSort(dependency, stack);
				}
			}
			// The result is in post-order: each context follows everything it depends on. For
			// example, if A depends on B and B depends on C, the result is C, B, A.
			return stack;
		}

		/// <summary>
		/// Resolves a dependency order <see cref="List{T}"/> for the contexts that are linked to the provided context.<br/>
		/// If the provided target was not found, this method returns <see langword="null"/>.
		/// </summary>
		/// <param name="target">The context to base the dependency order from.</param>
		public List<ResourceContext> ResolveDependencyOrderFor(ResourceContext target)
		{
			if (target is null) {
				throw new ArgumentNullException(nameof(target));
			}
			ReparseDirtyContexts();
			// All flags are cleared, not just those in the subset, because the sort can walk from
			// the subset into any node through Dependencies.
			foreach (var dependency in dependencies.Values) {
				dependency.Visited = false;
			}
			// Assume the contexts will not all be dependencies of target.
			var contexts = ResolveLinksTo(target, true, false);
			contexts.Add(target);
			// Get a subset of contexts from the provided target.
			var nodes = contexts.Select(x => {
				// Linked contexts with no node are dropped by the Where that follows.
				dependencies.TryGetValue(x, out Dependency value);
				return value;
			}).Where(x => x != null).ToList();
			// Set up stack.
			var stack = new List<ResourceContext>(nodes.Count);
			// Walk tree.
			for (int i = 0; i < nodes.Count; i++) {
				var dependency = nodes[i];
				if (!dependency.Visited) {
					TopologicalSort(dependency, stack);
				}
			}
			// Remove unrelated contexts.
			int index = stack.IndexOf(target);
			// If the target is not tracked it never reaches the sort, so null is returned instead
			// of a list.
			if (index == -1) {
				return null;
			}
			// Everything before the target is dropped, which includes the target's own
			// dependencies. For example, the order C, B, T, R with target T becomes T, R.
			stack.RemoveRange(0, index);
			return stack;
		}

		// This is a topological sort written by avoiding storage in method state.
		private static void TopologicalSort(Dependency context, ICollection<ResourceContext> stack)
		{
			// The node is marked before it recurses, so a cycle ends at the first node visited
			// again instead of looping forever.
			context.Visited = true;
			// Visit all child elements.
			for (int i = 0; i < context.Dependencies.Count; i++) {
				var dependency = context.Dependencies[i];
				if (!dependency.Visited) {
					TopologicalSort(dependency, stack);
				}
			}
			// Add context to stack.
			stack.Add(context.Context);
		}

		private void ReparseDirtyContexts()
		{
			if (!anyDependencyDirty) {
				return;
			}
			// Two passes over the same nodes; the order of the passes matters.
			var nodes = dependencies.Values;
			// First visit all top level expressions so that we resolve all local variables first.
			foreach (var context in nodes) {
				if (context.IsDirty) {
					// In the first pass only the top-level compiler runs, so locals declared in
					// any dirty context are known before any visitor looks them up.
					var compiler = new GmlCompilerTopLevel(context.Context);
					context.Context.Visit(compiler);
				}
			}
			// Then visit all expressions so that we can correctly keep track of them.
			foreach (var context in nodes) {
				if (context.IsDirty) {
					// The second pass builds edges. The Visitor reads variables that the first
					// pass recorded, even those across contexts.
					var visitor = new Visitor(this, context);
					context.Context.Visit(visitor);
					// The node is marked clean only after its visit, so a visit that throws leaves
					// it dirty for the next query.
					context.IsDirty = false;
				}
			}
			anyDependencyDirty = false;
		}

		/// <summary>
		/// Used to debug an item resolved by the <see cref="DependencyWalker"/>.
		/// </summary>
		[DebuggerDisplay("{Context}")]
		public sealed class Dependency
		{
			/// <summary>
			/// Scratch flag used by the topological sorts. Its value only means something during a
			/// sort.
			/// </summary>
			public bool Visited;
			/// <summary>
			/// Tracks, per variable owned by this context, which contexts write it and which read
			/// it. These traces are how edges cross between contexts through shared variables.
			/// </summary>
			private readonly Dictionary<GmlVariable, VariableTrace> variables;
			private readonly DependencyWalker walker;

			/// <summary>
			/// Gets or sets whether or not the dependency has been altered.
			/// </summary>
			public bool IsDirty { get; set; }
			/// <summary>
			/// Gets the <see cref="ResourceContext"/> for the dependency.
			/// </summary>
			public ResourceContext Context { get; }
			/// <summary>
			/// Gets a list of contexts that this dependency depends on.
			/// </summary>
			public List<Dependency> Dependencies { get; }
			/// <summary>
			/// Gets a list of contexts that depend on this dependency.
			/// </summary>
			public List<Dependency> References { get; }
			/// <summary>
			/// Gets a list of contexts that this dependency depends on.
			/// </summary>
			public HashSet<Dependency> DependenciesHash { get; }
			/// <summary>
			/// Gets a list of contexts that depend on this dependency.
			/// </summary>
			public HashSet<Dependency> ReferencesHash { get; }

			/// <summary>
			/// Initializes a new <see cref="Dependency"/> object.
			/// </summary>
			/// <param name="context">The <see cref="ResourceContext"/> to track.</param>
			/// <param name="walker">The dependency walker to register to.</param>
			public Dependency(ResourceContext context, DependencyWalker walker)
			{
				Context = context;
				IsDirty = true;
				Visited = false;
				Dependencies = new List<Dependency>();
				References = new List<Dependency>();
				DependenciesHash = new HashSet<Dependency>();
				ReferencesHash = new HashSet<Dependency>();
				variables = new Dictionary<GmlVariable, VariableTrace>();
				this.walker = walker;
			}

			public void Reset()
			{
				// Only the flag is reset; the edge lists and variable traces are kept.
				IsDirty = true;
			}

			/// <summary>
			/// Adds a known dependency to the provided <see cref="ResourceContext"/>.
			/// </summary>
			/// <param name="context">The dependency context to add.</param>
			public void AddDependency(ResourceContext context)
			{
				// Null contexts, untracked contexts, duplicate edges and self-edges are all
				// ignored, so callers can pass unresolved results without checking them.
				if (context is null) {
					return;
				}
				// Try getting the appropriate dependency backing for 'context'.
				if (!walker.dependencies.TryGetValue(context, out Dependency target) ||
					DependenciesHash.Contains(target) ||
					ReferenceEquals(target, this)) {
					return;
				}
				// If the target already depends on this dependency, then we need to remove it to avoid a cycle.
				if (target.DependenciesHash.Contains(this)) {
					// If the target is a function, then we just remove the invalid dependency.
					if (target.Context.Type == ContextType.Function) {
						// Only the target's Dependencies side is removed here; this node's
						// References entries are left alone.
						target.Dependencies.Remove(this);
						target.DependenciesHash.Remove(this);
					} else {
						// If the target is not a function, then we're ignoring the dependency.
						return;
					}
				}
				// Each list is kept alongside its hash set: the list gives a stable order for the
				// sorts and the set gives fast membership tests.
				Dependencies.Add(target);
				DependenciesHash.Add(target);
				if (!target.ReferencesHash.Contains(this)) {
					target.References.Add(this);
					target.ReferencesHash.Add(this);
				}
			}

			/// <summary>
			/// Attempts to add a <see cref="GmlVariable"/> as a dependency or reference.
			/// </summary>
			/// <param name="variable">The variable to try resolving from.</param>
			/// <param name="isAssignment">Whether or not the provided variable is an assignment.</param>
			public void AddDependency(GmlVariable variable, bool isAssignment)
			{
				// Here the current context is this node itself.
				AddDependency(variable, this, isAssignment);
			}

			/// <summary>
			/// Attempts to add a <see cref="GmlVariable"/> as a dependency or reference.
			/// </summary>
			/// <param name="variable">The variable to try resolving from.</param>
			/// <param name="current">The correct dependency to resolve the dependency for.</param>
			/// <param name="isAssignment">Whether or not the provided variable is an assignment.</param>
			public void AddDependency(GmlVariable variable, Dependency current, bool isAssignment)
			{
				if (variable is null) {
					return;
				}
				// A variable owned by the current context creates no edge and no trace.
				if (ReferenceEquals(variable.Context, current.Context)) {
					return;
				}
				// Using a variable always makes the current context depend on the variable's
				// owning context.
				AddDependency(variable.Context);
				// Try getting the variable definition from 'dependency.variables'.
				if (!walker.dependencies.TryGetValue(variable.Context, out Dependency context)) {
					return;
				}
				// The trace lives on the owner's node, so readers and writers in different
				// contexts meet at the same place.
				if (!context.variables.TryGetValue(variable, out VariableTrace trace)) {
					trace = new VariableTrace();
					context.variables.Add(variable, trace);
				}
				// If the provided variable is an assignment, then we want to tie dependencies to that variable.
				// however, we won't want to update any references we may have.
				if (isAssignment) {
					foreach (var reference in trace.References) {
						// Each earlier reader now depends on the current writer.
						reference.AddDependency(current.Context);
					}
					if (!trace.Dependencies.Contains(current)) {
						trace.Dependencies.Add(current);
					}
				} else {
					// Otherwise, if this is a variable read, then we want to store the dependency through tracking the variable.
					foreach (var dependency in trace.Dependencies) {
						// The current reader depends on every earlier writer.
						current.AddDependency(dependency.Context);
					}
					if (!trace.References.Contains(current)) {
						trace.References.Add(current);
					}
				}
			}

			/// <summary>
			/// Removes a known dependency from this dependency.
			/// </summary>
			/// <param name="dependency">The dependency to remove.</param>
			public void RemoveDependency(Dependency dependency)
			{
				if (dependency is null || ReferenceEquals(dependency, this)) {
					return;
				}
				Dependencies.Remove(dependency);
				DependenciesHash.Remove(dependency);
			}

			/// <summary>
			/// Implements a means to track variables within a dependency.
			/// </summary>
			public sealed class VariableTrace
			{
				/// <summary>
				/// Gets the dependencies for the variable.
				/// </summary>
				public List<Dependency> Dependencies { get; }
				/// <summary>
				/// Gets the references for the variable.
				/// </summary>
				public List<Dependency> References { get; }

				public VariableTrace()
				{
					Dependencies = new List<Dependency>();
					References = new List<Dependency>();
				}
			}
		}

		// This visitor exists to actually resolve the dependency order for the program.
		private sealed class Visitor : ContextualVisitor
		{
			/// <summary>
			/// Event type codes compared against GMEvent.eventType. Their values are used as given.
			/// </summary>
			private const int CreateEventType = 0;
			private const int CollisionEventType = 4;
			private const int OtherEventType = 7;

			/// <summary>
			/// These counters are nesting depths, not booleans, so nested expressions restore the
			/// right state when they return.
			/// </summary>
			private int assignmentStack = 0;
			private int conditionalStack = 0;
			private int derefStack = 0;
			private int newStack = 0;
			// This is a special case used for constructor based closures.
			private string currentVarDeclIdent = null;

			private readonly DependencyWalker walker;
			private readonly Stack<Dependency> contextStack;
			private readonly Stack<GmlVariable> variableStack;
			/// <summary>
			/// All edges found during this visit are recorded on this node, whatever the current
			/// self context is.
			/// </summary>
			private Dependency LocalContext { get; }
			/// <summary>
			/// The top of contextStack is the self scope and the next entry is other. SelfContext
			/// throws if the stack is empty, so one entry is always pushed before any expression is
			/// visited.
			/// </summary>
			private Dependency SelfContext => contextStack.Peek();
			private Dependency OtherContext => contextStack.Skip(1).FirstOrDefault();
			private ResourceContext CallingContext { get; set; }
			private bool IsAssignment => assignmentStack > 0;
			private bool IsConditional => conditionalStack > 0;
			private bool IsDereferencing => derefStack > 0;
			private bool InNewExpression => newStack > 0;

			/// <summary>
			/// Initializes a new <see cref="Visitor"/> object.
			/// </summary>
			/// <param name="walker">The <see cref="DependencyWalker"/> to target.</param>
			/// <param name="dependency">The <see cref="Dependency"/> to backstop.</param>
			public Visitor(DependencyWalker walker, Dependency dependency) : base(dependency.Context)
			{
				LocalContext = dependency;
				this.walker = walker;
				contextStack = new Stack<Dependency>(4);
				variableStack = new Stack<GmlVariable>(4);

				assignmentStack = 0;
				conditionalStack = 0;
				derefStack = 0;
			}

			#region Top Level

			public override int Visit(ScriptExpression expression)
			{
				// Need to reset variable state so that we don't accidentally visit invalid variable expressions.
				variableStack.Clear();
				contextStack.Clear();
				var gmEvent = Context.Container as GMEvent;
				// Do special case for event collision.
				if (gmEvent is not null &&
					gmEvent.eventType == CollisionEventType &&
					gmEvent.collisionObjectId is not null &&
					Context.Project.Contexts.TryGetObject(gmEvent.collisionObjectId, out ResourceContext collisionObject)) {
					// For a collision event, the collision object is pushed first, so it becomes
					// other once self is pushed above it.
					contextStack.Push(walker.dependencies[collisionObject]);
				}
				// Let's check to see if this is an instance scope 'script expression'
				if (Context.Container is GMRInstance instance) {
					// Continue if the object resource is valid.
					if (Context.Project.Contexts.TryGetObject(instance.ObjectResource, out ResourceContext obj)) {
						contextStack.Push(walker.dependencies[obj]);
					} else {
						// Fallback to current context.
						contextStack.Push(walker.dependencies[Context]);
					}
				} else {
					// Push instance object if we're parsing an object context or if we're an event to object.
					if (gmEvent is not null &&
						Context.Project.Contexts.TryGetObjectFromEvent(Context, out ResourceContext obj)) {
						contextStack.Push(walker.dependencies[obj]);
					} else {
						contextStack.Push(walker.dependencies[Context]);
					}
				}

				// If we're an object event, we want to resolve it to the parent object if possible
				// We also want to resolve it to any ancestor dependencies
				if (gmEvent is not null && Context.Type == ContextType.Event) {
					// Events record edges to object contexts or their create events, which makes
					// them sort after the object's initialisation.
					bool shouldAddSelf;
					if (gmEvent.eventType == CreateEventType) {
						// Create event: add the parent object first since it is the most important base case.
						// Then add all other "partial" ancestors.
						if (Context.Project.Contexts.TryGetObjectFromEvent(Context, out ResourceContext parentObject)) {
							// A create event depends on its owning object and, through the parent
							// object id, on the parent's create event, or on the parent object if
							// it has none.
							LocalContext.AddDependency(parentObject);
						}
						var parentObj = (GMObject)gmEvent.parent;
						if (Context.Project.Contexts.TryGetObject(parentObj.parentObjectId, out ResourceContext ancestorObject)) {
							LocalContext.AddDependency(Context.Project.Contexts.TryGetEvent(ancestorObject.Container, CreateEventType, null, out ResourceContext ancestorObject_CretEvent) ? ancestorObject_CretEvent : ancestorObject);
						}
						shouldAddSelf = false;
					} else if (gmEvent.eventType == CollisionEventType) {
						// Collision event: add the other collision object as a dependency.
						LocalContext.AddDependency(Context.Project.Contexts.FirstOrDefault(x => ReferenceEquals(x.Container, gmEvent.collisionObjectId)));
						shouldAddSelf = true;
					} else {
						shouldAddSelf = true;
					}
					if (shouldAddSelf && Context.Project.Contexts.TryGetObjectFromEvent(Context, out ResourceContext self)) {
						// Other events depend on their own object's create event, falling back to
						// the object itself.
						LocalContext.AddDependency(Context.Project.Contexts.TryGetEvent(self.Container, CreateEventType, null, out ResourceContext self_CretEvent) ? self_CretEvent : self);
					}
				} else if (Context.Type == ContextType.Object) {
					// Otherwise, if we are referring to an object with a parent, we want to make sure that we
					// initialized after everything else.
					var gmObject = Context.Container as GMObject;
					if (gmObject is not null && gmObject.parentObjectId is not null) {
						// push parent object as dependency
						if (!Context.Project.Contexts.TryGetEvent(Context.Container, CreateEventType, null, out ResourceContext parentObject_CretEvent) &&
							Context.Project.Contexts.TryGetObject(gmObject.parentObjectId, out ResourceContext parentObject)) {
							LocalContext.AddDependency(parentObject);
						}
					}
				}
				for (int i = 0; i < expression.Expressions.Count; i++) {
					var expr = expression.Expressions[i];
					expr.Accept(this);
				}
				return 0;
			}

			public override int Visit(FunctionExpression expression)
			{
				// Only the function that is this context's root sets up a scope. Nested function
				// literals are only linked by name below.
				if (ReferenceEquals(Context.RootExpression, expression)) {
					CallingContext = Context.CallingContext;
					// Traverse to parent object of function if able to.
					var ctx = Context;
					// The walk climbs through event contexts to their object, and stops at an
					// object, a constructor or the top of the chain. That result becomes self for
					// the function body.
					while (ctx != null) {
						var parent = ctx.ParentContext;
						if (ctx.Type == ContextType.Object ||
							ctx.Type == ContextType.Function && ctx.Meta.IsConstructor ||
							parent == null) {
							break;
						}
						if (ctx.Type == ContextType.Event &&
							Context.Project.Contexts.TryGetObjectFromEvent(ctx, out ResourceContext eventParent)) {
							ctx = eventParent;
						} else {
							ctx = parent;
						}
					}
					contextStack.Push(walker.dependencies[ctx ?? Context]);
					// Get base constructors
					if (expression.Base != null && SelfContext.Context.ParentContext is not null) {
						// The base constructor call is resolved with the parent scope pushed as
						// self, and popped again right after, so the body still sees the
						// function's own self.
						var parent = SelfContext.Context.ParentContext;
						if (parent.Container is GMEvent gmEvent &&
							gmEvent.eventType == CreateEventType &&
							Context.Project.Contexts.TryGetObjectFromEvent(parent, out ResourceContext obj)) {
							contextStack.Push(walker.dependencies[obj]);
						} else {
							contextStack.Push(walker.dependencies[parent]);
						}
						var baseConstructor = AcceptVar(expression.Base.FunctionExpression);
						contextStack.Pop();
						var baseResource = baseConstructor?.Context;
						LocalContext.AddDependency(baseResource);
					}
					expression.Body.Accept(this);
					return 0;
				}
				string name;
				if (Context.Type == ContextType.Function) {
					// Nested functions are looked up by generated names. For example, function g
					// declared in function f is "f$$g". A function in an object event uses "obj_"
					// + the event's short name + "$$g". A var or assigned name takes priority over
					// the literal's own name.
					name = Context.Name + "$$";
					name += currentVarDeclIdent ?? expression.FunctionName;
				} else if (Context.Type == ContextType.Event &&
					Context.Project.Contexts.TryGetObjectFromEvent(Context, out ResourceContext parent)) {
					var safeEventName = EventNames.GetShortName((GMEvent)Context.Container, out _, out _);
					name = parent.Name + "_" + safeEventName + "$$";
					name += currentVarDeclIdent ?? expression.FunctionName;
				} else {
					name = currentVarDeclIdent ?? expression.FunctionName;
				}
				if (Context.Project.Contexts.TryGetFunction(name, out ResourceContext func) &&
					walker.dependencies.TryGetValue(func, out Dependency func_Dependency)) {
					// The nested function depends on the context that declares it.
					func_Dependency.AddDependency(LocalContext.Context);
				}
				return 0;
			}

			#endregion

			#region Any Statement

			public override int Visit(DeleteExpression expression)
			{
				// Raising conditionalStack marks reads made inside the operand.
				conditionalStack++;
				var current = AcceptVar(expression.Expression);
				LocalContext.AddDependency(current, false);
				conditionalStack--;
				return 0;
			}

			public override int Visit(TryCatchFinallyExpression expression)
			{
				AcceptVar(expression.Try);
				if (expression.Catch is not null) {
					AcceptVar(expression.Catch);
				}
				AcceptVar(expression.Finally);
				return 0;
			}

			public override int Visit(ThrowExpression expression)
			{
				conditionalStack++;
				var current = AcceptVar(expression.Expression);
				LocalContext.AddDependency(current, false);
				conditionalStack--;
				return 0;
			}

			#endregion

			#region Loop Statements

			public override int Visit(DoUntilExpression expression)
			{
				AcceptVar(expression.Body);
				var current = AcceptVar(expression.Conditional);
				LocalContext.AddDependency(current, false);
				return 0;
			}

			public override int Visit(ForExpression expression)
			{
				var current = AcceptVar(expression.Initializer);
				LocalContext.AddDependency(current, false);
				current = AcceptVar(expression.Conditional);
				LocalContext.AddDependency(current, false);

				current = AcceptVar(expression.Body);
				LocalContext.AddDependency(current, false);
				current = AcceptVar(expression.Statement);
				LocalContext.AddDependency(current, false);

				return 0;
			}

			public override int Visit(IfExpression expression)
			{
				var current = AcceptVar(expression.Conditional);
				LocalContext.AddDependency(current, false);

				current = AcceptVar(expression.Then);
				LocalContext.AddDependency(current, false);
				current = AcceptVar(expression.Else);
				LocalContext.AddDependency(current, false);

				return 0;
			}

			public override int Visit(RepeatExpression expression)
			{
				var current = AcceptVar(expression.Conditional);
				LocalContext.AddDependency(current, false);
				current = AcceptVar(expression.Body);
				LocalContext.AddDependency(current, false);

				return 0;
			}

			public override int Visit(ReturnExpression expression)
			{
				if (expression.Body is not null) {
					var current = AcceptVar(expression.Body);
					LocalContext.AddDependency(current, false);
				}
				return 0;
			}

			public override int Visit(SwitchExpression expression)
			{
				var current = AcceptVar(expression.Conditional);
				LocalContext.AddDependency(current, false);

				for (int i = 0; i < expression.Branches.Count; i++) {
					var branch = expression.Branches[i];
					for (int j = 0; j < branch.Conditionals.Count; j++) {
						var conditional = branch.Conditionals[j];
						// A default case has no expression to visit.
						if (conditional.CaseToken.Type == TokenType.Default) {
							continue;
						}
						current = AcceptVar(conditional.Expression);
						LocalContext.AddDependency(current, false);
					}
					current = AcceptVar(branch.Body);
					LocalContext.AddDependency(current, false);
				}
				return 0;
			}

			public override int Visit(VarExpression expression)
			{
				for (int i = 0; i < expression.Declarations.Count; i++) {
					var declaration = expression.Declarations[i];
					if (declaration.Name is null) {
						continue;
					}
					if (declaration.Initializer is not null) {
						// Only function initialisers take the declared name. The name is cleared
						// after every declaration, so it never leaks into the next one.
						if (declaration.Initializer is FunctionExpression) {
							currentVarDeclIdent = declaration.Name;
						}
						var current = AcceptVar(declaration.Initializer);
						LocalContext.AddDependency(current, false);
					}
					currentVarDeclIdent = null;
				}
				return 0;
			}

			public override int Visit(WhileExpression expression)
			{
				var current = AcceptVar(expression.Conditional);
				LocalContext.AddDependency(current, false);
				current = AcceptVar(expression.Body);
				LocalContext.AddDependency(current, false);

				return 0;
			}

			public override int Visit(WithExpression expression)
			{
				var current = AcceptVar(expression.Capture);
				LocalContext.AddDependency(current, false);

				// A with target of known type becomes self for the body and depends on that type's
				// create event, or on the type itself.
				bool hasInstance = current?.Type.Context is not null;
				if (hasInstance) {
					if (Context.Project.Contexts.TryGetEvent(current.Type.Context.Container, CreateEventType, null, out ResourceContext instance)) {
						// Resolve to event.
						LocalContext.AddDependency(instance);
					} else {
						// Resolve to context.
						LocalContext.AddDependency(current.Type.Context);
					}
					// Push dependency to instance.
					if (walker.dependencies.TryGetValue(current.Type.Context, out Dependency instanceDependency)) {
						contextStack.Push(instanceDependency);
					} else {
						// If the type has no node, nothing is pushed, and the later Pop is skipped
						// to keep the stack balanced.
						hasInstance = false;
					}
				}
				current = AcceptVar(expression.Body);
				LocalContext.AddDependency(current, false);
				if (hasInstance) {
					// Pop self-dependency
					contextStack.Pop();
				}

				return 0;
			}

			#endregion

			#region Any Expression

			public override int Visit(TernaryExpression expression)
			{
				var current = AcceptVar(expression.Conditional);
				LocalContext.AddDependency(current, false);
				current = AcceptVar(expression.Then);
				LocalContext.AddDependency(current, false);
				current = AcceptVar(expression.Else);
				LocalContext.AddDependency(current, false);

				return 0;
			}

			public override int Visit(BlockExpression expression)
			{
				for (int i = 0; i < expression.Expressions.Count; i++) {
					AcceptVar(expression.Expressions[i]);
				}
				return 0;
			}

			public override int Visit(BinaryOperatorExpression expression)
			{
				switch (expression.Operator) {
					// We want to take the assignment form:
					// `x = a + b`
					// and turn it into
					// `x ~ a + b`
					// This is so that:
					// `x = $return_value` -> `x ~ a + b`
					case TokenType.Assign or
					TokenType.AddAssign or TokenType.SubAssign or TokenType.MulAssign or TokenType.DivAssign or
					TokenType.ModAssign or TokenType.BitLeftShiftAssign or TokenType.BitRightShiftAssign or
					TokenType.NullishCoalesceAssign or TokenType.BitOrAssign or TokenType.BitAndAssign or
					TokenType.BitXorAssign: {
							// In a plain assignment to an identifier, the name is kept so that a
							// function literal on the right resolves under that name.
							if (expression.Operator == TokenType.Assign &&
								expression.Left is IdentifierExpression ident) {
								currentVarDeclIdent = ident.Value;
							}
							assignmentStack++;
							var left = AcceptVar(expression.Left);
							// The left side is recorded as a write and the right side as a read,
							// so readers of the left variable come to depend on what the right
							// side reads.
							LocalContext.AddDependency(left, LocalContext, true);
							conditionalStack++;
							var right = AcceptVar(expression.Right);
							LocalContext.AddDependency(right, LocalContext, false);
							conditionalStack--;
							assignmentStack--;
							currentVarDeclIdent = null;
							break;
						}

					case TokenType.EqualTo or
					TokenType.NotEqualTo or
					TokenType.GreaterThan or TokenType.GreaterThanOrEqual or
					TokenType.LesserThan or TokenType.LesserThanOrEqual or
					TokenType.ConditionalAnd or TokenType.ConditionalOr: {
							// For comparisons assignmentStack is raised as well, but both sides
							// are recorded as reads.
							assignmentStack++;
							var left = AcceptVar(expression.Left);
							LocalContext.AddDependency(left, LocalContext, false);
							conditionalStack++;
							var right = AcceptVar(expression.Right);
							LocalContext.AddDependency(right, LocalContext, false);
							conditionalStack--;
							assignmentStack--;
							break;
						}

					case TokenType.Add or TokenType.Subtract or TokenType.Multiply or TokenType.Divide or TokenType.Modulo or
					TokenType.BitLeftShift or TokenType.BitRightShift or TokenType.NullishCoalesce or
					TokenType.BitAnd or TokenType.BitOr or TokenType.BitXor: {
							var left = AcceptVar(expression.Left);
							LocalContext.AddDependency(left, LocalContext, false);
							conditionalStack++;
							var right = AcceptVar(expression.Right);
							LocalContext.AddDependency(right, LocalContext, false);
							conditionalStack--;
							break;
						}

					case TokenType.Dot: {
							var left = AcceptVar(expression.Left);
							bool isVarDeref = expression.Right is IdentifierExpression;
							GmlVariable right;
							// If the left side has a known context, members are looked up with
							// that context as self. Otherwise a non-identifier right side is
							// resolved against the current self.
							if (left?.Type.Context is not null || !isVarDeref) {
								derefStack++;
								if (left?.Type.Context is not null &&
									walker.dependencies.TryGetValue(left.Type.Context, out Dependency leftContext)) {
									contextStack.Push(leftContext);
								} else {
									contextStack.Push(SelfContext);
								}
								right = AcceptVar(expression.Right);
								contextStack.Pop();
								derefStack--;
							} else {
								// Value is guaranteed to be an identifier because of the prior check.
								var id = (expression.Right as IdentifierExpression).Value;
								// A member of an untyped value becomes an untyped variable bound
								// to the current self.
								right = new GmlVariable(
									id,
									(GmlType)eGmlType.Any,
									SelfContext.Context
								);
							}
							// The member is pushed only when both sides resolved, so the whole
							// expression leaves at most one entry on the stack.
							if (left is not null && right is not null) {
								variableStack.Push(right);
							}
							break;
						}
				}
				return 0;
			}

			public override int Visit(CallExpression expression)
			{
				int funcCoerceSafeIndex = -1;
				ResourceContext funcContext = null;
				conditionalStack++;
				var fnVar = AcceptVar(expression.FunctionExpression);
				LocalContext.AddDependency(fnVar, LocalContext, false);
				conditionalStack--;
				// A call whose target leaves nothing on the variable stack also pushes no return
				// value.
				if (fnVar is null) {
					return 0;
				}

				string fnName = fnVar?.Identifier ?? "<unknown>";
				GmlType fnReturnType;
				var fnType = fnVar.Type;

				// This is a function reference call:
				//     `myVariable(...)` where `myVariable = function(){...}`
				if ((fnType == eGmlType.Function ||
					fnType == GmlType.ScriptAsset) &&
					fnType.Context is not null) {
					funcContext = fnType.Context;
					fnReturnType = funcContext.Meta.ReturnType;
					fnName = fnType.Context.Name;
				}
				// This is a built-in function call.
				// Gets the return type and passthrough argument index from the pre-parsed spec.
				else if (fnType.Type == eGmlType.Function && fnType.Specifier is not null) {
					if (LS.Spec.TryGetFunction(fnType.Specifier, out GMLSpecFunction spec)) {
						// If several parameters have Coerce set, the last one wins. The argument
						// at that index is later recorded as a write instead of a read.
						for (int j = 0; j < spec.Parameters.Count; j++) {
							if (spec.Parameters[j].Coerce) {
								funcCoerceSafeIndex = j;
							}
						}
						fnReturnType = spec.GetReturnRuntimeType();
					} else {
						fnReturnType = (GmlType)eGmlType.Undefined;
					}

					// Support for 'event_inherited', 'event_perform' and 'event_user'.
					if (Context.Container is GMEvent currEvent &&
						currEvent.eventType == CreateEventType) {
						GMEvent resolvedEvent = null;
						GMObjectAdapter parentObject = currEvent.parent.adapter<GMObjectAdapter>();
						// event_inherited
						if (fnType.Specifier == "event_inherited") {
							resolvedEvent = parentObject.FindInheritedEvent(currEvent, out GMObject _);
						}
						// event_perform
						else if (fnType.Specifier == "event_perform" && expression.Arguments.Count >= 2) {
							resolvedEvent = ObjectUtility.EventFromExpressions(expression.Arguments[0], expression.Arguments[1]);
						}
						// event_user
						else if (fnType.Specifier == "event_user" && expression.Arguments.Count >= 1) {
							double? eventNumber = (expression.Arguments[0] as NumberExpression)?.Value;
							if (eventNumber.HasValue) {
								// For event_user, the argument is offset by 10 within the
								// OtherEventType events. For example, event_user(2) looks up event
								// number 12. If it is missing, the inherited event is used
								// instead.
								resolvedEvent = parentObject.FindEvent(OtherEventType, (int)eventNumber.Value + 10, null);
								if (resolvedEvent is null) {
									resolvedEvent = parentObject.FindInheritedEvent(currEvent, out GMObject _);
								}
							}
						}
						// If we were able to find a resolved event, we want to pull in the object as a dependency
						if (resolvedEvent is not null) {
							var eventContext = Context.Project.Contexts[resolvedEvent];
							if (eventContext is not null) {
								// The called event's owning object becomes the call target, so the
								// caller depends on it.
								Context.Project.Contexts.TryGetObjectFromEvent(eventContext, out funcContext);
							}
						}
					}
				}
				// The call target could not be resolved.
				else {
					fnReturnType = (GmlType)eGmlType.Undefined;
				}
				var isNew = InNewExpression;
				// If we are constructing a struct, we link its type to the constructor context when possible.
				if (isNew) {
					if (funcContext is not null) {
						// We were able to resolve a context from this constructor.
						// We can just link the resource to it.
						fnReturnType = new GmlType(eGmlType.Struct, fnName, funcContext);
					} else {
						// At this point, we instantiate a new context that we can just link the type to.
						var constructorContext = new ResourceContext(
							ContextType.Struct,
							Context,
							Context.Container,
							Context.Project,
							$"anon_struct_{expression.Token.Line}_{expression.Token.Column}"
						);
						fnReturnType = new GmlType(eGmlType.Struct, fnName, constructorContext);
					}
					// In all cases, we reset the func context to make sure that we don't link members to the constructor.
					funcContext = null;
				}
				// We need to check if we're in a closure or an anonymous function for dependency resolution.
				if (funcContext != null &&
					!ReferenceEquals(Context, funcContext)) {
					// We need to remove our pre-existing member variables.
					if (walker.dependencies.TryGetValue(funcContext, out Dependency depFuncCtx)) {
						// The callee's edge to this context is removed before this context is made
						// to depend on the callee, so the two do not form a cycle.
						depFuncCtx.RemoveDependency(LocalContext);
					}
					// Next, we want to add a dependency for this function.
					LocalContext.AddDependency(funcContext);
					// Get the context that called this context (if applicable):
					// Note: We need to use the parent object for functions.
					ResourceContext ownerFnContext;
					if (Context.Type == ContextType.Function) {
						ownerFnContext = Context;
					} else {
						Context.Project.Contexts.TryGetObjectFromEvent(Context, out ownerFnContext);
					}
					// We want to make sure that the caller has knowledge about the new context.
					// We also want to make sure we resolve it based off of the contexts!
					if (ownerFnContext is not null) {
						// The callee's instance variables are copied into the owning function or
						// object, but only where the name is not already there, so existing
						// entries are kept.
						foreach (var member in funcContext.Meta.InstanceVariables.Values) {
							if (!ownerFnContext.Meta.InstanceVariables.ContainsKey(member.Identifier)) {
								var newMem = new GmlVariable(member);
								ownerFnContext.Meta.InstanceVariables[member.Identifier] = newMem;
							}
						}
					}
				}

				conditionalStack++;
				if (isNew) {
					// 'fnVar' won't be a function expression.
					newStack--;
				}
				for (int i = 0; i < expression.Arguments.Count; i++) {
					var arg = expression.Arguments[i];
					var current = AcceptVar(arg);
					LocalContext.AddDependency(current, LocalContext, i == funcCoerceSafeIndex);
				}
				if (isNew) {
					newStack++;
				}
				conditionalStack--;
				// The call's result is pushed as a synthetic variable carrying the return type.
				// Later dot accesses and with blocks can then follow the returned struct's
				// context.
				variableStack.Push(new GmlVariable("$$return_value$$", fnReturnType, Context));

				return 0;
			}

			public override int Visit(AccessorExpression expression)
			{
				var current = AcceptVar(expression.Left);
				LocalContext.AddDependency(current, false);
				current = AcceptVar(expression.IndexX);
				LocalContext.AddDependency(current, false);
				if (expression.IndexY is not null) {
					current = AcceptVar(expression.IndexY);
					LocalContext.AddDependency(current, false);
				}
				return 0;
			}

			public override int Visit(ArrayExpression expression)
			{
				var current = AcceptVar(expression.Left);
				LocalContext.AddDependency(current, false);
				current = AcceptVar(expression.IndexX);
				LocalContext.AddDependency(current, false);
				current = AcceptVar(expression.IndexY);
				LocalContext.AddDependency(current, false);
				return 0;
			}

			public override int Visit(PostfixOperatorExpression expression)
			{
				var current = AcceptVar(expression.Left);
				LocalContext.AddDependency(current, false);
				return 0;
			}

			public override int Visit(PrefixOperatorExpression expression)
			{
				var current = AcceptVar(expression.Right);
				LocalContext.AddDependency(current, false);
				return 0;
			}

			public override int Visit(IdentifierExpression expression)
			{
				// First we want to check any variable definitions.
				// Self or local vars should take precedence over anything else.
				if (LS.Spec.IsVariableVisibleIn(expression.Value, SelfContext.Context, null) &&
					LS.Spec.TryGetVariable(expression.Value, out GMLSpecVariable specVar) &&
					!LS.Spec.IsArgumentLiteral(expression.Value)) {
					GmlType varType;
					// The id variable is typed as an instance of the self object, or otherwise of
					// the calling object.
					if (expression.Value == "id" &&
						SelfContext.Context.Type == ContextType.Object) {
						varType = new GmlType(eGmlType.Id, "Instance", SelfContext.Context);
					} else if (expression.Value == "id" &&
						CallingContext?.Type == ContextType.Object) {
						varType = new GmlType(eGmlType.Id, "Instance", CallingContext);
					} else {
						varType = specVar.ToRuntimeType();
					}
					variableStack.Push(new GmlVariable(
						specVar.Name,
						varType,
						SelfContext.Context
					));
					return 0;
				}
				// Check for our constants.
				if (!IsDereferencing && LS.Spec.TryGetConstant(expression.Value, out GMLSpecConstant specCt)) {
					GmlType type;
					// Inside a function, self refers to the constructor's struct, or to an
					// instance if the function sits in an event, or otherwise to an untyped
					// struct.
					if(expression.Value == "self" && SelfContext.Context.Type == ContextType.Function) {
						var innerObj = 
							SelfContext.Context.Meta.IsConstructor
							? SelfContext.Context
							: SelfContext.Context.ParentContext;
						// If the parent context is a constructor, then we treat self as a typed context.
						if (innerObj?.Meta.IsConstructor == true) {
							type = new GmlType(eGmlType.Struct, innerObj.Name, innerObj);
						} else if (innerObj?.Type == ContextType.Event) {
							// If this function is contained inside an event, then we want to return the event's
							// type since events can only be instances.
							type = new GmlType(eGmlType.Id, "Instance", SelfContext.Context);
						} else {
							// Otherwise, we should treat it as a struct.
							type = (GmlType)eGmlType.Struct;
						}
					} else if (expression.Value == "self") {
						// Otherwise, if we're in an instance, then we return the parent context.
						type = new GmlType(eGmlType.Id, "Instance", SelfContext.Context);
					} else if (expression.Value == "other") {
						// Other may be null when only one scope is on the stack.
						type = new GmlType(eGmlType.Id, "Instance", OtherContext?.Context);
					} else if (expression.Value == "global") {
						type = new GmlType(eGmlType.Struct, Context.Project.Global);
					} else {
						type = specCt.ToRuntimeType();
					}
					variableStack.Push(new GmlVariable(
						specCt.Name,
						type,
						SelfContext.Context
					));

					return 0;
				}
				// Check for our function names.
				// A function name cannot be derefenced, so we don't push an instance onto it.
				if (!IsDereferencing && LS.Spec.TryGetFunction(expression.Value, out _)) {
					var type = new GmlType(eGmlType.Function, expression.Value);
					variableStack.Push(new GmlVariable(
						expression.Value,
						type,
						SelfContext.Context
					));
					return 0;
				}
				// Check for named functions.
				// These are not dereferenceable.
				if (!IsDereferencing && Context.Project.Contexts.TryGetNamedFunction(expression.Value, out ResourceContext namedFn)) {
					var type = new GmlType(eGmlType.Function, namedFn);
					variableStack.Push(new GmlVariable(
						expression.Value,
						type,
						SelfContext.Context
					));
					return 0;
				}
				// Check for macros.
				if (Context.Project.Macros.TryGetValue(expression.Value, out GmlMacro macro)) {
					variableStack.Push(new GmlVariable(expression.Value,
						macro.Context
						// No point in storing the type. We just use the context.
						// In terms of references, we link back to this expression.
					));
					// Macros are always "equal" to their value. Track as self-reference.
					SelfContext.AddDependency(macro.Context);
					return 0;
				}
				// Check for our enumerations.
				// Enums cannot be dereferenced. We don't push an instance binding.
				if (!IsDereferencing && LS.Spec.TryGetEnumeration(expression.Value, out GMLSpecEnumeration specEnum)) {
					var type = specEnum.ToGmlType(Context);
					variableStack.Push(new GmlVariable(
						expression.Value,
						type,
						type.Context
					));
					return 0;
				}
				// Check for enums from xml definitions.
				// Enums cannot be dereferenced. We don't push an instance binding.
				if (!IsDereferencing &&
					Context.Project.Enums.TryGetValue(expression.Value, out ResourceContext resEnum)) {
					var type = new GmlType(eGmlType.Struct, resEnum);
					variableStack.Push(new GmlVariable(
						expression.Value,
						type,
						resEnum
					));
					return 0;
				}
				// Check any local variables.
				// This will be from the current context.
				if (!IsDereferencing &&
					Context.Meta.LocalVariables.TryGetValue(expression.Value, out GmlVariable variable)) {
					variableStack.Push(variable);
					return 0;
				}
				// Check any instance variables.
				// This will be from the current context or parent object.
				if (SelfContext.Context.Meta.InstanceVariables.TryGetValue(expression.Value, out variable)) {
					variableStack.Push(variable);
					return 0;
				}
				// Check for static local variables.
				// This will *only* be from the current context.
				if ((!IsDereferencing ||
					SelfContext?.Context.Type is ContextType.Function or ContextType.Struct ||
						(SelfContext?.Context is not null &&
							SelfContext.Context.Type == ContextType.Function &&
							SelfContext.Context.Meta.IsConstructor)) &&
					SelfContext.Context.Meta.StaticVariables.TryGetValue(expression.Value, out variable)) {
					variableStack.Push(variable);
					return 0;
				}
				// Check for static local variables in the calling context.
				// This will *only* be from the calling context.
				if ((!IsDereferencing ||
					CallingContext?.Type is ContextType.Function or ContextType.Struct ||
						(CallingContext is not null &&
							CallingContext.Type == ContextType.Function &&
							CallingContext.Meta.IsConstructor)) &&
					CallingContext is not null &&
					CallingContext.Meta.StaticVariables.TryGetValue(expression.Value, out variable)) {
					variableStack.Push(variable);
					return 0;
				}
				// Check any instance variables.
				// This will be from the calling context.
				if (CallingContext is not null &&
					CallingContext.Meta.InstanceVariables.TryGetValue(expression.Value, out variable)) {
					variableStack.Push(variable);
					return 0;
				}
				// Check any global variables.
				// These values will always be accessible no matter what.
				if (!IsDereferencing && Context.Project.Global.Meta.LocalVariables.TryGetValue(expression.Value, out variable)) {
					variableStack.Push(variable);
					return 0;
				}
				// Check any IDE name-based resources.
				if (!IsDereferencing) {
					var res = ProjectInfo.Current.FindResourceByName(expression.Value, null);
					if (res is not null) {
						GmlType type;
						// Instances are special, because they map to an object type.
						if (res.GetType() == typeof(GMRInstance)) {
							Context.Project.Contexts.TryGetObject(((GMRInstance)res).objectId, out ResourceContext obj);
							type = new GmlType(eGmlType.Id, "Instance", obj);
							LocalContext.AddDependency(obj);
						} else {
							if (Context.Project.Contexts.TryGetObject(res, out ResourceContext obj)) {
								if (res.GetType() == typeof(GMObject) && Context.Project.Contexts.TryGetObject(res, out obj)) {
									// In the case of objects, we want to resolve to the create event if it exists.
									//
									// Objects *can* be resolved without their create event earlier than they should.
									// However, using this expression as a "guard", you can add a faux-dependency for the
									// value to resolve after the object definition so that you don't have to put any
									// define statement at the top of your file. You are still required to define the object
									// somewhere or else it won't resolve your dependency when you need it later.
									if (Context.Project.Contexts.TryGetEvent(obj.Container, CreateEventType, null, out ResourceContext resolved)) {
										LocalContext.AddDependency(resolved);
									} else {
										LocalContext.AddDependency(obj);
									}
								} else {
									LocalContext.AddDependency(obj);
								}
								type = new GmlType(eGmlType.Asset, res.resourceType, obj);
							} else {
								// We cannot resolve anything.
								// Return without pushing any dependencies.
								return 0;
							}
						}
						variableStack.Push(new GmlVariable(res.name, type, Context));
						return 0;
					}
				}
				// Push as generic variable.
				variableStack.Push(new GmlVariable(expression.Value, Context));
				return 0;
			}

			public override int Visit(StructLiteralExpression expression)
			{
				// The pending name is saved and cleared, so function literals inside a struct
				// literal are not named after the outer assignment.
				var oldShouldTrack = currentVarDeclIdent;
				currentVarDeclIdent = null;
				foreach (var definition in expression.Definitions) {
					if (definition.Key is null || definition.Value is null) {
						continue;
					}
					var current = AcceptVar(definition.Value);
					LocalContext.AddDependency(current, false);
				}

				currentVarDeclIdent = oldShouldTrack;
				return 0;
			}

			public override int Visit(ArrayLiteralExpression expression)
			{
				for (int i = 0; i < expression.Expressions.Count; i++) {
					var expr = expression.Expressions[i];
					var current = AcceptVar(expr);
					LocalContext.AddDependency(current, false);
				}
				return 0;
			}

			public override int Visit(NewExpression expression)
			{
				var oldShouldTrack = currentVarDeclIdent;
				currentVarDeclIdent = null;
				// newStack marks the call being visited as a constructor call. It is lowered again
				// for that call's arguments.
				newStack++;

				expression.FunctionExpression.Accept(this);

				newStack--;
				currentVarDeclIdent = oldShouldTrack;

				// If the constructor resolved to a struct type with a context, this context
				// depends on it.
				var current = variableStack.Count > 0 ? variableStack.Peek() : null;
				if (current is not null &&
					current.Type.Type == eGmlType.Struct &&
					current.Type.Context is not null) {
					LocalContext.AddDependency(current.Type.Context);
				}

				return 0;
			}

			#endregion

			#region Variable Helpers

			[DebuggerStepThrough]
			private GmlVariable AcceptVar(Expression expr)
			{
				if (expr is null) {
					return null;
				}
				// Only the newest entry is taken, and only if the visit pushed something. Any
				// extra entries pushed during the visit stay on the stack, and null means nothing
				// was produced.
				int count = variableStack.Count;
				expr.Accept(this);
				return variableStack.Count > 0 && variableStack.Count != count ?
					variableStack.Pop() :
					null;
			}

			#endregion
		}
	}
}
