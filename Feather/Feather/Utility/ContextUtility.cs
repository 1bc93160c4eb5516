/*
 * Works out what a GML identifier path at a cursor refers to. It first dives through nested scope
 * captures to find the local, self and other contexts at the position. It then splits the path
 * into segments, expanding project macros, and walks them in order. The first segment is looked up
 * against built-ins, functions, enums, locals, statics, globals, resources and extensions. Each
 * later segment is looked up as a member, with self moved to the previous result's type context.
 * GetVariableUnderCursor chains these steps for an editor view.
 */
using DalroMex.Feather;
using DalroMex.Feather.GML;
using static DalroMex.Feather.GML.LanguageSpec;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Rewriting;
using DalroMex.Feather.GUI.Intellisense;
using DalroMex.Feather.Rule.Compiler;
using DalroMex.Feather.Utility;

using System;
using System.Collections.Generic;
using System.Linq;

using SolbeTec.Resources;

namespace SolbeTec.Plugins.MiscPlugins.Feather.Utility;

/// <summary>Provides helper code for resolving contextual data.</summary>
public static class ContextUtility
{

	public static GmlVariable GetVariableUnderCursor(FendaRen.DocumentView view)
	{
		if (view is null) { throw new ArgumentNullException(nameof(view)); }
		FendaRen.Document doc = view.GetDocument();
		FendaRen.CursorPos cursorPos = view.CursorPos;

		// The subresource's context is preferred over the resource's; with no loaded project the
		// lookup yields null and the method returns null.
		ResourceContext? context = FeatherModule.Instance.Project?.Contexts[doc.Subresource ?? doc.Resource];
		if (context is null)
			return null;

		(string path, _, _) = DocumentUtility.GetIdentifierPathAtCursor(doc, cursorPos.Line, cursorPos.Column);
		ResolveContextAtPosition(context, cursorPos, out context, out ResourceContext selfContext, out ResourceContext otherContext);
		(GmlVariable variable, _, _) = ResolveVariableFromPath(path, context, selfContext, otherContext, false);
		return variable;
	}

	/// <summary>
	/// Starts from the target context and repeatedly asks the current local context for the scope
	/// capture at the cursor. Each capture moves local, self and other inward, and the loop stops
	/// once a capture's local equals the context it came from or no capture exists. If the first
	/// query finds nothing, self and other stay null.
	/// </summary>
	public static void ResolveContextAtPosition(ResourceContext targetContext, FendaRen.CursorPos cursorPos, out ResourceContext localContext, out ResourceContext selfContext, out ResourceContext otherContext)
	{
		localContext = targetContext;
		selfContext = null;
		otherContext = null;
		IntellisenseContext.ScopeCapture scopeCapture;
		bool ommitDive;
		do
		{
			scopeCapture = localContext.Meta.Intellisense.GetScopeAtCursorPos(cursorPos);
			if (scopeCapture is null)
				break;

			ommitDive = localContext == scopeCapture.Local;
			localContext = scopeCapture.Local;
			selfContext = scopeCapture.Self;
			otherContext = scopeCapture.Other;
		} while (!ommitDive);
	}

	/// <summary>
	/// As above, at a line and column given as numbers (the language server's positions).
	/// </summary>
	public static void ResolveContextAtPosition(ResourceContext targetContext, int line, int column, ref ResourceContext localContext, ref ResourceContext selfContext, ref ResourceContext otherContext)
	{
		// The incoming ref values are never read; all three are overwritten by the out overload.
		ResolveContextAtPosition(targetContext, new FendaRen.CursorPos { Line = line, Column = column }, out localContext, out selfContext, out otherContext);
	}

	public static List<IntellisenseContext.ScopeCapture> LastCaptureDive = new List<IntellisenseContext.ScopeCapture>();
	/// <summary>
	/// Returns the resolved variable, a declaration prefix ("var ", "static ", "globalvar ",
	/// "global." or empty) and whether any segment after the first was processed. A null variable
	/// means the path could not be resolved.
	/// </summary>
	public static (GmlVariable Variable, string Prefix, bool MacroExpanded) ResolveVariableFromPath(
		string fullPath,
		ResourceContext localContext,
		ResourceContext selfContext,
		ResourceContext otherContext,
		bool ignoreTrailingIdent)
	{
		// Taken from the original local context, which the loop never replaces, so every segment
		// checks the same caller.
		ResourceContext callingContext = localContext.CallingContext;

		// Null here means macro expansion hit a cycle.
		IReadOnlyList<string> identParts = MacroExpandExpression(fullPath, localContext.Project);
		if (identParts is null)
			return (null, null, false);

		// Drops the last segment when asked, e.g. "a.b.c" with ignoreTrailingIdent resolves only
		// "a" and "b".
		int endIndex = ignoreTrailingIdent ? Math.Max(0, identParts.Count - 1) : identParts.Count;

		bool macroExpanded = false;
		GmlVariable variable = null;
		string prefix = "";

		for (int i = 0; i < endIndex; i++)
		{
			string part = identParts[i];
			// True for every segment after the first, so the first-segment-only lookups below
			// (constants, functions, enums, locals, resources) are skipped for member accesses.
			// Self then becomes the previous variable's type context, e.g. for "obj.x" the "x"
			// lookup runs in obj's context, and the old self becomes other.
			macroExpanded = i > 0;
			if (macroExpanded)
			{
				otherContext = selfContext;
				selfContext = variable?.Type?.Context ?? selfContext;
			}

			// An empty segment, as from the trailing dot in "a.", stops the walk and keeps the
			// previous segment's variable.
			if (String.IsNullOrEmpty(part))
				break;

			var localVars = localContext.Meta.LocalVariables;
			var instanceVars = selfContext?.Meta.InstanceVariables;

			// Index segments arrive as "]" from SplitExpression; the variable becomes a copy typed
			// as the element type, and a non-indexable type ends with null.
			if (part[part.Length - 1] == ']' && variable is not null)
			{
				if (variable.Type?.ElementType is not null)
				{
					variable = new(variable) { Type = variable.Type.ElementType };
				}
				else
				{
					variable = null;
					break;
				}
				continue;
			}
			else if (part[part.Length - 1] == ')' && variable is not null)
			{
				var varType = variable.Type;
				if (varType.Type == eGmlType.Function || varType == GmlType.ScriptAsset)
				{
					if (varType.Context is not null)
					{
						variable = new(variable) { Type = varType.Context.Meta.ReturnType };
						continue;
					}
				}
				variable = null;
				break;
			}
			else if (Spec.IsVariableVisibleIn(part, selfContext, localContext) && Spec.TryGetVariable(part, out GMLSpecVariable specVariable))
			{
				GmlType type;
				// Argument literal names bound to a named parameter take that parameter's type, or
				// Any when the parameter type is not single.
				if (Spec.IsArgumentLiteral(part) && localContext.Meta.GetParameterViaIdentifier(part) is ContextMetadata.NamedParameter param)
				{
					type = param.Type.AsSingleOrDefault(eGmlType.Any);
				}
				else if (part == "id" && selfContext?.Type == ContextType.Object)
				{
					type = new(eGmlType.Id, "Instance", selfContext);
				}
				else if (part == "id" && callingContext?.Type == ContextType.Object)
				{
					type = new(eGmlType.Id, "Instance", callingContext);
				}
				else
				{
					type = specVariable.ToRuntimeType();
				}

				variable = new(specVariable.Name, type, selfContext);
			}
			else if (!macroExpanded && Spec.TryGetConstant(part, out GMLSpecConstant specConstant))
			{
				GmlType type;
				if (part == "self")
				{
					if (selfContext?.Type == ContextType.Function)
					{
						ResourceContext functionContext = selfContext.Meta.IsConstructor ? selfContext : selfContext.ParentContext;
						if (functionContext.Meta.IsConstructor)
						{
							type = new(eGmlType.Struct, functionContext.Name, functionContext);
						}
						else if (functionContext.Type == ContextType.Event)
						{
							// Events are always on instances
							type = new(eGmlType.Id, "Instance", functionContext);
						}
						else
						{
							type = eGmlType.Struct;
						}
					}
					else
					{
						type = new(eGmlType.Id, "Instance", selfContext);
					}
				}
				else if (part == "other")
				{
					type = new(eGmlType.Id, "Instance", otherContext);
				}
				else if (part == "global")
				{
					type = new(eGmlType.Struct, localContext.Project.Global);
				}
				else
				{
					type = specConstant.ToRuntimeType();
				}
				variable = new(specConstant.Name, type, selfContext);
			}
			else if (!macroExpanded && Spec.TryGetFunction(part, out GMLSpecFunction _))
			{
				GmlType type = new(eGmlType.Function, part);
				variable = new(part, type, selfContext);
			}
			else if (!macroExpanded && localContext.Project.Contexts.TryGetNamedFunction(part, out ResourceContext namedFuncContext))
			{
				GmlType type = new(eGmlType.Function, namedFuncContext);
				// Carries the function's declaration token on the variable.
				variable = new(part, type, selfContext) { Token = namedFuncContext.DeclarationToken };
			}
			else if (!macroExpanded && Spec.TryGetEnumeration(part, out GMLSpecEnumeration specEnum))
			{
				GmlType type = specEnum.ToGmlType(localContext);
				variable = new GmlVariable(part, type, type.Context);
			}
			else if (!macroExpanded && localContext.Project.Enums.TryGetValue(part, out ResourceContext enumContext))
			{
				// A project enum resolves to a struct typed by the enum's own context, which is
				// also its self context.
				variable = new(part, new GmlType(eGmlType.Struct, enumContext), enumContext);
			}
			else if (!macroExpanded && localVars.TryGetValue(part, out var localVar))
			{
				variable = localVar;
				prefix = "var ";
			}
			else if (instanceVars is not null && instanceVars.TryGetValue(part, out var instVar))
			{
				variable = instVar;
			}
			else if ((!macroExpanded || selfContext?.Type is ContextType.Event or ContextType.Script or ContextType.Object)
				&& selfContext is not null
				&& selfContext.Meta.StaticVariables.TryGetValue(part, out var staticVarSelf))
			{
				variable = staticVarSelf;
				prefix = "static ";
			}
			else if ((!macroExpanded || callingContext?.Type is ContextType.Script or ContextType.Object)
				&& callingContext is not null
				&& callingContext.Meta.StaticVariables.TryGetValue(part, out var staticVarCalling))
			{
				variable = staticVarCalling;
				prefix = "static ";
			}
			else if (callingContext is not null && callingContext.Meta.InstanceVariables.TryGetValue(part, out var callerVar))
			{
				variable = callerVar;
			}
			else if (!macroExpanded && localContext.Project.Global.Meta.LocalVariables.TryGetValue(part, out GmlVariable globalVarContent))
			{
				variable = globalVarContent;
				prefix = "globalvar ";
			}
			else
			{
				// Room instances resolve to an instance typed by their object's context.
				// Extensions get no type and fall through to the extension checks. Objects are
				// matched through TryGetObject and other assets through the context indexer.
				if (!macroExpanded && SolbeTec.Resources.ProjectInfo.Current.FindResourceByName(part, null) is SolbeTec.Resources.ResourceBase res)
				{
					GmlType varType;
					ResourceContext resContext;
					if (res.GetType() == typeof(SolbeTec.Resources.GMRInstance))
					{
						localContext.Project.Contexts.TryGetObject(((SolbeTec.Resources.GMRInstance)res).objectId, out resContext);
						varType = new(eGmlType.Id, "Instance", resContext);
					}
					else if (res.GetType() == typeof(SolbeTec.Resources.GMExtension))
					{
						varType = null;
					}
					else
					{
						if (res.GetType() == typeof(GMObject))
							localContext.Project.Contexts.TryGetObject(res, out resContext);
						else
							resContext = localContext.Project.Contexts[res];
						varType = new(eGmlType.Asset, res.resourceType, resContext);
					}

					if (varType != null)
					{
						variable = new(res.name, varType, localContext);
						continue;
					}
				}

				if (!macroExpanded && localContext.Project.ExtensionConstants.TryGetValue(part, out GMExtensionConstant extConst))
				{
					var type = eGmlType.Any;
					variable = new(extConst.name, type, selfContext);
				}
				else if (!macroExpanded && localContext.Project.ExtensionFunctions.ContainsKey(part))
				{
					GmlType type = new(eGmlType.Function, part);
					variable = new(part, type, selfContext);
				}
				else if (localContext.Type == ContextType.Function
					&& callingContext is null
					|| (selfContext) == localContext.Project.Global
					|| macroExpanded && variable is not null && (variable.Type == eGmlType.Any || variable.Type == eGmlType.ArgumentIdentity))
				{
					variable = new(part, eGmlType.Any, selfContext);
				}
				else
				{
					variable = null;
					break;
				}
			}
		}

		// After member access the earlier prefix is replaced: "global." when the final self is the
		// project global context, otherwise empty.
		if (macroExpanded)
			prefix = selfContext == FeatherModule.Instance.Project.Global ? "global." : "";

		return (variable, prefix, macroExpanded);
	}
	/// <summary>
	/// Open set used while outside brackets; the close sets are used while inside "[" or "(".
	/// </summary>
	private static readonly char[] CharTokenOpenBrackets = new char[] { '.', '[', '(' };
	private static readonly char[] CharTokenCloseSquare = new char[] { ']' };
	private static readonly char[] CharTokenCloseParen = new char[] { ')' };
	/// <summary>
	/// Splits the path, and any segment naming a project macro is replaced in place by the split of
	/// its trimmed, reprinted expansion. If macro M reprints as "obj.x", the path "M.y" becomes
	/// "obj", "x", "y". Returns null when expansion finds a cycle.
	/// </summary>
	public static IReadOnlyList<string> MacroExpandExpression(string path, FeatherProject project)
	{
		IReadOnlyList<string> split = SplitExpression(path);
		if (split.Count == 0)
			return split;

		for (int i = 0; i < split.Count; i++)
		{
			string item = split[i];

			if (project.Macros.TryGetValue(item, out GmlMacro macro))
			{
				IReadOnlyList<Token> tokens = YieldMacro(macro, project);
				if (tokens is null)
					return null;

				string macroExpansion = ReprintBuilder.Build(tokens).Trim();

				var expandedSplit = new List<string>(split.Count + macro.BodyTokens.Count);
				expandedSplit.AddRange(split);
				expandedSplit.RemoveAt(i);
				expandedSplit.InsertRange(i, SplitExpression(macroExpansion));
				split = expandedSplit;
				// The counter is reset so scanning resumes from index 1 of the spliced list.
				i = 0;
			}
		}
		return split;
	}

	/// <summary>
	/// Splits on dots, and skips bracket contents while keeping each closing bracket as the start
	/// of the next segment. For example, "a.b" gives "a", "b", "a[i].b" gives "a", "]", "b", and
	/// "f(x)" gives "f", ")". The result always holds at least one segment.
	/// </summary>
	private static IReadOnlyList<string> SplitExpression(string value)
	{
		var split = new List<string>(4);

		char[] matchChars = CharTokenOpenBrackets;
		bool string_mode = true;
		int lastIndex = 0;

		string str;
		// Text is added only in string mode, so the characters between an opening bracket and its
		// closer are never emitted.
		int match = value.IndexOfAny(matchChars);
		while (match != -1)
		{
			if (string_mode)
			{
				// [x].y()[z]
				str = value[lastIndex..match];
				split.Add(str);
			}

			char opening = value[match];
			switch (opening)
			{
				case '.':
				case ']':
				case ')':
					matchChars = CharTokenOpenBrackets;
					string_mode = true;
					break;
				case '[':
					matchChars = CharTokenCloseSquare;
					string_mode = false;
					break;
				case '(':
					matchChars = CharTokenCloseParen;
					string_mode = false;
					break;
			}

			// expression splits must treat `.` as a separator rather than including it in string values
			// this alters how identifier resolution works later in the process
			lastIndex = match;
			if (lastIndex < value.Length && value[lastIndex] == '.')
				lastIndex++;

			// Searching from match + 1 keeps the found character out of the next search.
			match = value.IndexOfAny(matchChars, match + 1);
		}

		if (lastIndex < value.Length && value[lastIndex] == '.')
			lastIndex++;

		// The remainder after the last match, possibly empty, is always added as the final
		// segment.
		str = value[lastIndex..value.Length];
		split.Add(str);
		return split;
	}

	/// <summary>
	/// Flattens a macro body into tokens, replacing each token whose Type is 0 and whose value
	/// names a macro with that macro's own flattened tokens. seenMacros holds only the chain
	/// currently being expanded: a name already in it returns null for a cycle. Removing the name
	/// after expansion lets the same macro appear again in a sibling position.
	/// </summary>
	private static IReadOnlyList<Token> YieldMacro(GmlMacro macro, FeatherProject project, HashSet<string>? seenMacros = null)
	{
		var yield = new List<Token>(macro.BodyTokens.Count);
		foreach (Token bodyToken in macro.BodyTokens)
		{
			if (bodyToken.Type != 0 || !project.Macros.TryGetValue(bodyToken.Value, out GmlMacro subMacro))
			{
				yield.Add(bodyToken);
				continue;
			}

			if (seenMacros is null)
				seenMacros = new();

			if (!seenMacros.Add(bodyToken.Value))
				return null;

			IReadOnlyList<Token> subMacroTokens = YieldMacro(subMacro, project, seenMacros);
			if (subMacroTokens is null)
				return null;

			yield.AddRange(subMacroTokens);
			seenMacros.Remove(bodyToken.Value);
		}
		return yield;
	}
}
