/*
 * Checks calls that pass a bare identifier to a built-in function parameter typed as an asset. If
 * the name resolves to nothing, or to a value of the wrong type, it raises GM1046 with a quick fix
 * that creates the asset. A stack of resource contexts tracks whose variables count as "self".
 * Visit(ScriptExpression) seeds the stack from the container: instance creation code, an object
 * event, or the resource itself. Function and with visits push further contexts, and call checks
 * read the top entry. In collision events the collided object is pushed first, so it sits just
 * under "self".
 */
using System;
using System.Linq;
using System.Collections.Generic;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;
using SolbeTec.Core.Utils.Preferences;
using DalroMex.Feather.GML;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Parser.Visitors;
using DalroMex.Feather.Rule.Compiler;

namespace DalroMex.Feather.Rule
{
	internal sealed class NonExistentResourceReferenceRule : ContextualVisitor
	{
		/// <summary>
		/// The top entry is the current "self" context. Only Visit(WithExpression) pops what it
		/// pushes.
		/// </summary>
		private readonly Stack<ResourceContext> contextStack;

		private ResourceContext SelfContext
		{
			get { return contextStack.Peek(); }
		}

		private ResourceContext OtherContext
		{
			// Returns the entry just below the top, or null when the stack holds a single context.
			get { return contextStack.Skip(1).FirstOrDefault(); }
		}

		/// <summary>
		/// Set only while visiting a root function whose parent is not a function. It holds the
		/// function or object named by the documentation context or, failing that, by the
		/// function's single recorded parent. Its instance variables then also count as known
		/// names.
		/// </summary>
		private ResourceContext CallingContext
		{
			get; set;
		}

		public NonExistentResourceReferenceRule(ResourceContext context) : base(context)
		{
			contextStack = new Stack<ResourceContext>();
		}

		public override int Visit(ScriptExpression expression)
		{
			// With GM1046 set to Ignore, the whole script is skipped and no call is checked.
			if (FeatherRuntime.Settings.LintRule.GM1046 == LintType.Ignore)
				return 0;

			var ev = Context.Container as GMEvent;
			// Pushed before the "self" context below, so OtherContext later resolves to the
			// collided object.
			if (ev != null && ev.eventType == GMEvent.EV_COLLISION && ev.collisionObjectId != null && Context.Project.Contexts.TryGetObject(ev.collisionObjectId, out var collisionContext))
			{
				// Accessing a collision event... 'other' is the collided object.
				contextStack.Push(collisionContext);
			}

			var ic = Context.Container as GMRInstance;
			// In instance creation code, "self" is the instance's object, or the resource itself
			// when that object has no context.
			if (ic?.ObjectResource != null)
			{
				if (Context.Project.Contexts.TryGetObject(ic.ObjectResource, out var objectContext))
				{
					// Accessing a variable in an instance context...
					contextStack.Push(objectContext);
				}
				else
				{
					contextStack.Push(Context);
				}
			}
			else if (ev != null && Context.Project.Contexts.TryGetObjectFromEvent(Context, out var objectResource))
			{
				// Accessing a variable in event context that is not an instance creation context...
				contextStack.Push(objectResource);
			}
			else
			{
				contextStack.Push(Context);
			}

			return base.Visit(expression);
		}

		// Check identifier arguments passed to asset-typed parameters
		public override int Visit(CallExpression expression)
		{
			if (!LanguageSpec.Spec.TryGetFunction(expression.Function, out var function))
				return base.Visit(expression);

			// Walks parameters and arguments pairwise and stops at the shorter list, so arguments
			// past the last declared parameter are not checked.
			for (int i = 0; i < function.Parameters.Count && i < expression.Arguments.Count; i++)
			{
				var gmlType = function.Parameters[i].ToRuntimeType();

				if (!(expression.Arguments[i] is IdentifierExpression))
					continue;

				// Try to get the 'asset resource' from the type information
				if (!gmlType.TryGetType(eGmlType.Asset, out var resourceType))
					continue;
				var argIdent = (IdentifierExpression)expression.Arguments[i];

				// Try and get the type of this arg from local or global variables, or from function names and constants
				var invalidArg = false;
				GmlType argumentType;
				// Lookup order is: instance or local variables of "self", instance variables of
				// the calling context, built-in variables, built-in constants, project functions,
				// built-in functions, then any project resource by name. The first match gives the
				// argument's type.
				if (SelfContext.Meta.InstanceVariables.TryGetValue(argIdent.Value, out var localInstVar) ||
					SelfContext.Meta.LocalVariables.TryGetValue(argIdent.Value, out localInstVar) ||
					(CallingContext != null && CallingContext.Meta.InstanceVariables.TryGetValue(argIdent.Value,
						out localInstVar)))
				{
					argumentType = localInstVar.Type;
				}
				else if (LanguageSpec.Spec.TryGetVariable(argIdent.Value, out var globalVar))
				{
					argumentType = globalVar.ToRuntimeType();
				}
				else if (LanguageSpec.Spec.TryGetConstant(argIdent.Value, out var constant))
				{
					argumentType = constant.ToRuntimeType();
				}
				else if (SelfContext.Project.Contexts.TryGetNamedFunction(argIdent.Value, out var otherFunction))
				{
					argumentType = new GmlType(eGmlType.Function, otherFunction);
				}
				else if (LanguageSpec.Spec.TryGetFunction(argIdent.Value, out var anotherFunction))
				{
					argumentType = new GmlType(eGmlType.Function, anotherFunction.Name);
				}
				else if (ProjectInfo.Current.FindResourceByName(argIdent.Value, null) is var r && r != null)
				{
					argumentType = new GmlType(eGmlType.Asset, r.resourceType);
				}
				else
				{
					// A name found nowhere is always reported.
					invalidArg = true;
					argumentType = null;
				}

				// Arguments typed as argument identity or Any are accepted without comparison.
				if (argumentType == eGmlType.ArgumentIdentity || argumentType == eGmlType.Any)
					continue;

				// Check argument type against function parameter
				if (argumentType != null && !gmlType.Any(argumentType))
					invalidArg = true;

				// If no global or local variable, Alert the user of the type found which is incorrect
				if (invalidArg && resourceType.Type == eGmlType.Asset)
				{
					Context.RaiseLintMessage(argIdent.Token, "GM1046", resourceType.Specifier, argIdent.Value);
					// The quick fix creates an asset of the parameter's kind, named after the
					// argument.
					Context.RaiseQuickFix(argIdent.Token, $"Create {resourceType.Specifier} '{argIdent.Value}'", () =>
					{
						FeatherRuntime.HACK_CreateAsset(resourceType.Specifier, argIdent.Value);
					}, "10_Ungrouped");
				}
			}

			return base.Visit(expression);
		}

		// Handle nested functions and constructors
		public override int Visit(FunctionExpression expression)
		{
			// Only the root function of this context is handled; nested function expressions
			// return 0 without visiting their bodies.
			if (Context.RootExpression != expression)
				return 0;
			if (FeatherRuntime.Settings.LintRule.GM1046 == LintType.Ignore)
				return 0;

			// A function nested directly in another function gets no calling context.
			if (Context.ParentContext.Type != ContextType.Function)
			{
				string typeName = Context.Meta.Documentation.Context;
				if (typeName == null && Context.Project.FunctionParentContexts.TryGetValue(Context.Name, out var parents) &&
					parents.Count == 1)
				{
					typeName = parents.First();
				}

				if (typeName != null && (Context.Project.Contexts.TryGetFunction(typeName, out var otherContext) ||
										 Context.Project.Contexts.TryGetObject(typeName, out otherContext)))
				{
					CallingContext = otherContext;
				}
			}

			// "Self" becomes the parent constructor, the object that owns the parent event, or
			// otherwise this context.
			if (Context.ParentContext.Type == ContextType.Function && Context.ParentContext.Meta.IsConstructor)
				contextStack.Push(Context.ParentContext);
			else if (Context.ParentContext.Type == ContextType.Event && Context.Project.Contexts.TryGetObjectFromEvent(Context.ParentContext, out var objectContext))
				contextStack.Push(objectContext);
			else
				contextStack.Push(Context);

			// The body is visited directly and 0 is returned, bypassing the base handling of the
			// function expression.
			expression.Body.Accept(this);
			return 0;
		}

		// Handle 'with' statements
		public override int Visit(WithExpression expression)
		{
			// Only a with whose target is a plain identifier naming an object is followed. Its
			// body is checked with that object as "self", and the push is undone afterwards. Any
			// other with, body included, is skipped.
			if (expression.Capture is IdentifierExpression ident
				&& Context.Project.Contexts.TryGetObject(ident.Value, out var context))
			{
				contextStack.Push(context);
				var result = base.Visit(expression);
				contextStack.Pop();
				return result;
			}

			return 0;
		}
	}
}
