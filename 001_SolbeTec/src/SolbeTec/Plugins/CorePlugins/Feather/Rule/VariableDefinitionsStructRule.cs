/*
 * Lints the struct literal passed to instance_create_depth and instance_create_layer calls. When
 * the fourth argument names an object resource and the fifth is a struct literal, every key that
 * is neither a visible built-in variable nor one of the object's properties gets a GM2064 message.
 * Each such key also gets quick fixes that add the properties and re-parse the context. The
 * visitor hook only filters calls and hands every call back to the base visitor, and the checker
 * does the object lookup, matching and reporting.
 */
using DalroMex.Feather;
using DalroMex.Feather.GML;
using DalroMex.Feather.GML.LanguageSpec;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Visitors;
using DalroMex.Feather.GUI.Intellisense;
using DalroMex.Feather.Rule;
using DalroMex.Feather.Rule.Compiler;
using DalroMex.Feather.Utility;

using System.Collections.Generic;
using System.Linq;

using SolbeTec.GUI.Gadgets;

namespace SolbeTec.Plugins.CorePlugins.Feather.Rule;

// Unhandled:
// - instance_create_*() by string in arg1, id in arg3, or internal code paths

///<summary>Checks for missing instance variable definitions in instance_create_depth or instance_create_layer calls.</summary>
[GmlVisitor]
public sealed class VariableDefinitionsStructRule : ContextualVisitor
{
	public VariableDefinitionsStructRule(ResourceContext context)
		: base(context)
	{ }

	public override int Visit(CallExpression expression)
	{
		if (expression.Function == "instance_create_depth" || expression.Function == "instance_create_layer")
		{
			// ElementAtOrDefault yields null for a shorter argument list, so calls with fewer than
			// five arguments, or with a non-identifier object or non-literal struct, fail the
			// pattern and are skipped.
			if (expression.Arguments.ElementAtOrDefault(3) is IdentifierExpression objectIdentExpr
				&& expression.Arguments.ElementAtOrDefault(4) is StructLiteralExpression varStructExpr)
			{
				MarkIfViolating(objectIdentExpr, varStructExpr);
			}
		}
		// Runs for every call, matched or not, so arguments and nested calls are still visited.
		return base.Visit(expression);
	}

	private void MarkIfViolating(IdentifierExpression identExpr, StructLiteralExpression varStructExpr)
	{
		if (identExpr is null || varStructExpr is null)
			return;

		// A name that does not resolve to an object resource gives null, and nothing is reported.
		var gmObject = (SolbeTec.Resources.GMObject)SolbeTec.Resources.ProjectInfo.Current.FindResourceByName(identExpr.Value, typeof(SolbeTec.Resources.GMObject));
		if (gmObject is null)
			return;

		List<StructLiteralExpression.Definition> missing = null;
		int enumLen = varStructExpr.Definitions.Count;
		for (int i = 0; i < enumLen; i++)
		{
			StructLiteralExpression.Definition definition = varStructExpr.Definitions[i];
			bool exists = false;

			// A key counts as defined when it is a built-in spec variable that is visible in the
			// object's context, so keys like built-ins need no property.
			if (Spec.IsVariableVisibleIn(definition.Key, Context.Project.Contexts[gmObject], null) && Spec.TryGetVariable(definition.Key, out GMLSpecVariable _))
			{
				exists = true;
			}

			for (int j = 0; !exists && j < gmObject.properties.Count; j++)
			{
				SolbeTec.Resources.GMObjectProperty property = gmObject.properties[j];
				if (property.varName == definition.Key)
				{
					exists = true;
					break;
				}
			}

			if (!exists)
			{
				// The list is created only on the first missing key, sized to the struct's
				// definition count.
				missing ??= new(varStructExpr.Definitions.Count);
				missing.Add(definition);
			}
		}

		if (missing is null)
			return;

		int missingLen = missing.Count;
		for (int i = 0; i < missingLen; i++)
		{
			StructLiteralExpression.Definition definition = missing[i];
			Context.RaiseLintMessage(definition.KeyToken, "GM2064", definition.Key);
			// Adds just this key as a property, using the struct's value for it, then re-parses so
			// the lint result is refreshed.
			Context.RaiseQuickFix(definition.KeyToken, "Add missing Variable Definition '" + definition.Key + "'", new ButtonClick(() =>
			{
				ObjectUtility.AddNewProperty(gmObject, definition.Key, definition.Value);
				FeatherModule.Instance.ParseContext(Context);
			}), "10_Ungrouped");

			if (missing.Count > 0)
			{
				// Captures the whole missing list, adds every entry and re-parses only once at the
				// end.
				Context.RaiseQuickFix(definition.KeyToken, "Add all missing Variable Definitions to '" + gmObject.name + "'", new ButtonClick(() =>
				{
					for (int j = 0; j < missingLen; j++)
					{
						StructLiteralExpression.Definition def = missing[j];
						ObjectUtility.AddNewProperty(gmObject, def.Key, def.Value);
					}
					FeatherModule.Instance.ParseContext(Context);
				}), "10_Ungrouped");
			}
		}
	}
}
