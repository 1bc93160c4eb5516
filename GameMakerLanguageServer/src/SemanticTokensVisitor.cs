/*
 * Walks a parsed GML syntax tree within a resource context and pushes a semantic token into a
 * shared SemanticTokensBuilder for each identifier it can classify. Classification checks built-in
 * language names, then project enums, macros, functions, resources, parameters and locals, and the
 * first match wins. Dotted access is handled specially. For Enum.Member and global.name, the
 * right-hand side is visited with a temporary field set, which changes how its identifier is
 * classified, and the field is cleared afterwards.
 */
using System;

using SolbeTec.Resources;

using DalroMex.Feather;
using DalroMex.Feather.GML;
using DalroMex.Feather.Rule.Compiler;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;
using DalroMex.Feather.GML.Parser.Expressions;

using OmniSharp.Extensions.LanguageServer.Protocol.Document;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;

namespace GameMakerLanguageServer;

internal class SemanticTokensVisitor : ContextualVisitor {
    protected readonly SemanticTokensBuilder Builder;

    public SemanticTokensVisitor(ResourceContext ctx, SemanticTokensBuilder builder) : base(ctx) {
        Builder = builder;
    }

    protected void Push(Token tok, SemanticInfo info) {
        Builder.Push(tok.Line - 1, tok.Column - 1, tok.Value.Length, info.Type, info.Modifiers);
    }

    public override int Visit(IdentifierExpression e) {
        if (GetTokenKind(e.Token) is { } info) {
            Push(e.Token, info);
        }

        return 0;
    }

    private static readonly SemanticTokenModifier[] StaticModifier = new[] { SemanticTokenModifier.Static };
    private static readonly SemanticTokenModifier[] NoModifiers = Array.Empty<SemanticTokenModifier>();

    /// <summary>
    /// Name of the enum on the left of the dot being visited; it is non-null only while the
    /// right-hand side of that dot is visited.
    /// </summary>
    private string currentEnumClass;
    /// <summary>
    /// Set to the project's global context only while the right side of global.name is visited.
    /// While it is non-null, local-variable classification is skipped, so in global.count a local
    /// also named count is not coloured as a variable.
    /// </summary>
    private ResourceContext identifierContext = null;

    /// <summary>
    /// Returns null when no token should be emitted. The order of checks sets precedence, so a name
    /// that is both a macro and a local is coloured as a macro.
    /// </summary>
    protected SemanticInfo? GetTokenKind(Token token) {
        if (token is null) throw new ArgumentNullException(nameof(token));
        if (token.Value == null) return null;

        if (LanguageSpec.Spec.TryGetFunction(token.Value, out GMLSpecFunction f2)) {
            return new SemanticInfo(SemanticTokenType.Function, NoModifiers);
        }

        if (LanguageSpec.Spec.TryGetConstant(token.Value, out GMLSpecConstant c)) {
            return new SemanticInfo(SemanticTokenType.Enum, NoModifiers);
        }

        if (LanguageSpec.Spec.TryGetEnumeration(token.Value, out GMLSpecEnumeration e)) {
            return null;
        }

        if (Context.Project.Enums.ContainsKey(token.Value)) {
            return new SemanticInfo(SemanticTokenType.Enum, NoModifiers);
        }

        // Inside an enum access, any name not caught above becomes an enum member when the enum
        // belongs to the project, and gets no token when the enum is built in. This runs before
        // the macro and local checks, so those never apply to the member.
        if (currentEnumClass != null) {
            if (LanguageSpec.Spec.TryGetEnumeration(currentEnumClass, out GMLSpecEnumeration ie)) {
                return null;
            }
            else {
                return new SemanticInfo(SemanticTokenType.EnumMember, NoModifiers);
            }
        }

        if (Context.Project.Macros.ContainsKey(token.Value)) {
            return new SemanticInfo(SemanticTokenType.Macro, NoModifiers);
        }

        if (Context.Type == ContextType.Function) {
            if (Context.Meta.IsConstructor && Context.Meta.InstanceVariables.TryGetValue(token.Value, out GmlVariable var)) {
                if (var.Type == eGmlType.Function) {
                    return new SemanticInfo(SemanticTokenType.Function, NoModifiers);
                }
            }
        }

        if (Context.Project.Contexts.TryGetFunction(token.Value, out ResourceContext ctx)) {
            return new SemanticInfo(ctx.Meta.IsConstructor ? SemanticTokenType.Class : SemanticTokenType.Function, NoModifiers);
        }

        if (ProjectInfo.Current.FindResourceByName(token.Value) != null) {
            return new SemanticInfo(SemanticTokenType.Variable, StaticModifier);
        }

        if (Context.Type == ContextType.Function) {
            bool contains = false;

            for (int i = 0; i < Context.Meta.Parameters.Count; i++) {
                if (Context.Meta.Parameters[i].Name == token.Value) {
                    contains = true;
                    break;
                }
            }
            if (contains) {
                return new SemanticInfo(SemanticTokenType.Parameter, NoModifiers);
            }
        }

        // The variable must belong to this exact context, not merely be listed in its metadata.
        if (identifierContext == null && Context.Meta.LocalVariables.TryGetValue(token.Value, out GmlVariable x) && x.Context == Context) {
            return new SemanticInfo(SemanticTokenType.Variable, NoModifiers);
        }

        return null;
    }
    public override int Visit(FunctionExpression expression) {
        expression.Body.Accept(this);
        return 0;
    }

    //handle dotting
    public override int Visit(BinaryOperatorExpression expression) {
        if (expression.Operator == TokenType.Dot) {
            //handle dotting to targeted context
            if (expression.Left is IdentifierExpression iex) {
                if (Context.Project.Enums.ContainsKey(iex.Value) || LanguageSpec.Spec.TryGetEnumeration(iex.Value, out GMLSpecEnumeration g)) {
                    expression.Left.Accept(this);
                    currentEnumClass = iex.Value;
                    expression.Right.Accept(this);
                    currentEnumClass = null;
                }
                else if (iex.Value == "global") {
                    expression.Left.Accept(this);
                    identifierContext = Context.Project.Global;
                    expression.Right.Accept(this);
                    identifierContext = null;
                }
                else {
                    return base.Visit(expression);
                }
                return 0;
            }
        }
        return base.Visit(expression);
    }
}
