/*
 * Gathers ranked completion items for the cursor position while walking a parsed GML expression
 * tree. When the cursor sits inside an argument of a call to a function known to the language
 * spec, locals, spec functions, variables, constants and project assets matching that parameter's
 * type are added to the shared collection, and SuppressStatic is raised. Identifiers and known
 * calls push their resolved types onto a stack as they are visited.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalroMex.Feather.GML;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Visitors;
using DalroMex.Feather.Rule.Compiler;
using SolbeTec.Resources;
using FendaRen;

namespace DalroMex.Feather.GUI.Intellisense;

internal sealed class ContextualIntellisenseVisitor : ContextualVisitor {
    /// <summary>
    /// Receives the resolved type of each identifier and known call the visitor reaches.
    /// </summary>
    private readonly Stack<GmlType> typeStack = new();
    private readonly Document doc;
    /// <summary>
    /// Once set by an argument match it stays true; the private setter is only used here.
    /// </summary>
    public bool SuppressStatic { get; private set; }

    private readonly RankedCodeCompItemCollection items;
    private readonly IReadOnlyList<CodeCompItem> languageDefinition;
    private readonly CursorPos cursorPos;

    public ContextualIntellisenseVisitor(ResourceContext context, Document doc, RankedCodeCompItemCollection items, IReadOnlyList<CodeCompItem> languageDefinition) : base(context) {
        SuppressStatic = false;

        this.doc                = doc ?? throw new ArgumentNullException(nameof(doc));
        this.items              = items ?? throw new ArgumentNullException(nameof(items));
        this.languageDefinition = languageDefinition ?? throw new ArgumentNullException(nameof(languageDefinition));
        cursorPos               = new CursorPos(doc.Views[0].CursorPos);
        cursorPos.Line++;
    }

    public override int Visit(CallExpression expression) {
        // Calls to functions unknown to the spec skip argument matching and push no type.
        if (!LanguageSpec.Spec.TryGetFunction(expression.Function, out GMLSpecFunction? func)) {
            return base.Visit(expression);
        }

        for (int i = 0; i < expression.Arguments.Count; i++) {
            Expression arg = expression.Arguments[i];
            // Arguments past the declared parameter count get no suggestions, and the break stops
            // at the first argument holding the cursor.
            if (IsCursorIn(arg.StartToken, arg.EndToken) && i < func.Parameters.Count) {
                foreach (GmlType type in func.Parameters[i].ToRuntimeType().Types) {
                    ProvideForRuntimeType(type);
                }

                SuppressStatic = true;
                break;
            }
        }

        typeStack.Push(func.GetReturnRuntimeType());
        return base.Visit(expression);
    }

    public override int Visit(IdentifierExpression expression) {
        // Lookups run in a fixed order and the first hit wins: spec variables, spec constants,
        // instance variables, then locals. Unresolved names push nothing, and base is never
        // visited.
        if (LanguageSpec.Spec.TryGetVariable(expression.Value, out GMLSpecVariable? var)) {
            typeStack.Push(var.ToRuntimeType());
            return 0;
        }

        if (LanguageSpec.Spec.TryGetConstant(expression.Value, out GMLSpecConstant? cons)) {
            typeStack.Push(cons.ToRuntimeType());
            return 0;
        }

        // Instance variables are consulted only when the current container is an event.
        if (Context.Container is GMEvent && Context.Meta.InstanceVariables.TryGetValue(expression.Value, out GmlVariable? globalVar)) {
            typeStack.Push(globalVar.Type);
            return 0;
        }

        if (Context.Meta.LocalVariables.TryGetValue(expression.Value, out GmlVariable? localVar)) {
            typeStack.Push(localVar.Type);
            return 0;
        }

        return 0;
    }

    /// <summary>
    /// Every group is added at rank 1; static Equals makes a null entry type simply unequal to the
    /// checked type.
    /// </summary>
    private void ProvideForRuntimeType(GmlType type) {
        if (type == null) {
            throw new ArgumentNullException(nameof(type));
        }

        // Get local variables that match the type
        items.AddRange(
            Context.Meta.LocalVariables.Values
                .Where(def => Equals(def.Type, type))
                .Select(def => def.ToCodeCompItem()),
            1
        );

        // Get functions and variables that match the type
        items.AddRange(
            LanguageSpec.Spec.Functions
                .Where(def => Equals(def.GetReturnRuntimeType(), type))
                .Select(GMLSpecFunction.ToCodeCompItem),
            1
        );

        items.AddRange(
            LanguageSpec.Spec.Variables
                .Where(def => Equals(def.ToRuntimeType(), type))
                .Select(GMLSpecVariable.ToCodeCompItem),
            1
        );

        //Constants
        items.AddRange(
            LanguageSpec.Spec.Constants
                .Where(def => Equals(def.ToRuntimeType(), type))
                .Select(GMLSpecConstant.ToCodeCompItem),
            1
        );

        // Asset Types
        if (type.Type == eGmlType.Asset) {
            // Assets match when their resource type string equals the type's specifier.
            string paramType = type.Specifier;
            items.AddRange(
                ProjectInfo.Current.GetProjectResources(ContainerSorting.None, true).Where(def => def.resourceType == paramType)
                    .Select(def => new CodeCompItem(FendaRen.Config.eSymbolType.eNone, def.name, "", def.resourceType)),
                1
            );
        }
    }

    /// <summary>
    /// Inclusive at both ends on one line: a token at column 10 with value abc matches columns 10
    /// through 13, and a null value matches column 10 only.
    /// </summary>
    private bool IsCursorIn(GML.Lexer.Token token) {
        if (cursorPos.Line != token.Line) {
            return false;
        }

        int tokenLength = token.Value == null ? 0 : token.Value.Length;
        return !(cursorPos.Column < token.Column) && !(cursorPos.Column > token.Column + tokenLength);
    }

    /// <summary>
    /// The start bound allows one column before the start token, so with start column 5 a cursor at
    /// column 4 still matches; the end bound adds the end token's length.
    /// </summary>
    private bool IsCursorIn(GML.Lexer.Token startToken, GML.Lexer.Token endToken) {
        if (cursorPos.Line < startToken.Line || cursorPos.Line > endToken.Line) {
            return false;
        }

        int tokenLength = endToken.Value == null ? 0 : endToken.Value.Length;
        return !(cursorPos.Column + 1 < startToken.Column) && !(cursorPos.Column > endToken.Column + tokenLength);
    }
}
