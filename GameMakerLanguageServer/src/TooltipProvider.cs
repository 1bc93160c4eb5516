/*
 * Builds LSP hover text for the word under the cursor in a GML source buffer. RequestToolTip first
 * extracts the hovered string, a dotted path such as player.hp. It then narrows the resource's
 * context to the cursor position and resolves the path to a variable. The label is chosen by the
 * variable's type: function, resource, instance or other, and for the last it tries macros,
 * built-in constants and built-in variables. When no variable resolves, only a macro label is
 * possible; each label is a single markup string such as "(variable) hp: type" built by
 * CreateHover.
 */
using System;
using System.Text.RegularExpressions;

using DalroMex.Feather;
using DalroMex.Feather.GML;
using DalroMex.Feather.GML.Rewriting;
using DalroMex.Feather.Rule;
using DalroMex.Feather.Rule.Compiler;

using OmniSharp.Extensions.LanguageServer.Protocol.Models;

using SolbeTec.Plugins.MiscPlugins.Feather.Utility;
using SolbeTec.Resources;

namespace GameMakerLanguageServer;

public sealed class TooltipProvider {
    private Hover CreateHover(string contents) {
        return new Hover {
            Contents = new MarkedStringsOrMarkupContent(contents)
        };
    }
    private Hover CreateColourConstantTooltip(string constant) {
        return CreateHover($"(color) {constant}");
    }

    private Hover CreateFunctionTooltip(GMLSpecFunction f, ResourceContext ctx, int line, int col) {
        return CreateHover($"(function) {f.Name}: {ctx.Type}");
    }

    private Hover CreateFunctionTooltip(GMExtensionFunctionContext f, ResourceContext ctx, int line, int col) {
        return CreateHover($"(function) {f.Function.name}: {ctx.Type}");
    }

    private Hover CreateFunctionTooltip(ResourceContext ctx, string identifier) {
        return CreateHover($"(function) {identifier}: {ctx.Type}");
    }

    private Hover CreateVariableTooltip(GmlVariable v) {
        return CreateHover($"(variable) {v.Identifier}: {v.Type}");
    }

    private Hover CreateVariableTooltip(GmlVariable v, string targetVarContext) {
        return CreateHover($"(variable) {v.Identifier}: {v.Type}");
    }

    private Hover CreateVariableTooltip(GMLSpecVariable v) {
        return CreateHover($"(variable) {v.Name}: {v.Type}");
    }

    private Hover CreateConstantTooltip(GMLSpecConstant c) {
        return CreateHover($"(constant) {c.Name}: {c.Type}");
    }

    private Hover CreateMacroTooltip(string sig) {
        return CreateHover($"(macro) {sig}");
    }

    /// <summary>
    /// The typed resource helpers below all delegate here, so every resource shows its name and
    /// resource type.
    /// </summary>
    private Hover CreateResourceTooltip(ResourceBase res) {
        return CreateHover($"(resource) {res.name}: {res.resourceType}");
    }

    private Hover CreateSoundTooltip(GMSound res) {
        return CreateResourceTooltip(res);
    }

    private Hover CreateShaderTooltip(GMShader res) {
        return CreateResourceTooltip(res);
    }

    private Hover CreateFontTooltip(GMFont res) {
        return CreateResourceTooltip(res);
    }

    private Hover CreateObjectTooltip(GMObject res) {
        return CreateResourceTooltip(res);
    }

    private Hover CreateSpriteTooltip(GMSprite res) {
        return CreateResourceTooltip(res);
    }

    //Here incase I later change my mind about the construct of hovering words. 
    private Regex BackwardsRegex = new Regex(@"[\w\.]+", RegexOptions.Compiled);
    /// <summary>
    /// Unlike the backward pattern, this one allows no dot, so the path comes from the left of the
    /// cursor and only the rest of the current word from the right.
    /// </summary>
    private Regex ForwardsRegex = new Regex(@"[\w]+", RegexOptions.Compiled);

    /// <summary>
    /// Takes a 1-based line and column and returns the hovered path, or an empty string when the
    /// line or column lies outside the source.
    /// </summary>
    private string GetHoveredString(string source, int line, int column) {
        SourceRange? bounds = DocumentBuffer.GetLineBounds(source, line - 1);
        if (bounds != null) {
            SourceRange b = (SourceRange)bounds;
            int? offset = b.OffsetInto(column - 1);

            if (offset != null) {
                int o = (int)offset;

                // The left part is reversed so that a match at index 0 is the run ending at the
                // cursor. For "x = player.hp;" with the offset at the h, the left part gives
                // ".reyalp", which is reversed back to "player.", and the right part adds "hp",
                // giving "player.hp".
                string firstBuffer = source[b.Start..o].ReverseString();
                string secondBuffer = source[o..b.End];

                string result = "";

                Match bMatch = BackwardsRegex.Match(firstBuffer);
                if (bMatch.Success && bMatch.Index is 0) {
                    result = bMatch.Value.ReverseString();
                }

                Match fMatch = ForwardsRegex.Match(secondBuffer);
                if (fMatch.Success && fMatch.Index is 0) {
                    result += fMatch.Value;
                }

                return result;
            }
        }
        return "";
    }

    public Hover? RequestToolTip(ResourceBase resource, string source, int line, int column) {
        string? tip = GetHoveredString(source, line, column);
        if (tip.StartsWith("#")) {
            return CreateColourConstantTooltip(tip);
        }

        // Returns no tooltip when there is no project or no context for this resource. The call
        // below may rebind currentContext to the context at the cursor and set the static and
        // constructor contexts through its ref arguments.
        ResourceContext? currentContext = FeatherRuntime.Project?.Contexts[resource];
        if (currentContext == null) return null;
        ResourceContext @static = null;
        ResourceContext constructor = null;
        ContextUtility.ResolveContextAtPosition(currentContext, line, column, ref currentContext, ref @static, ref constructor);

        var (variable, targetVarContext, hasSelfRef) = ContextUtility.ResolveVariableFromPath(tip, currentContext, @static, constructor);
        if (variable != null) {
            if (variable.Type.Type == eGmlType.Function) {
                // A function variable without a specifier drops to the general variable tooltip at
                // the end. With a specifier, built-in functions win over extension functions, and
                // both win over the project function context.
                if (variable.Type.Specifier != null) {
                    if (LanguageSpec.Spec.TryGetFunction(variable.Type.Specifier, out GMLSpecFunction fi)) {
                        return CreateFunctionTooltip(fi, currentContext, line, column);
                    }
                    if (currentContext.Project.ExtensionFunctions.TryGetValue(variable.Type.Specifier, out GMExtensionFunctionContext fe)) {
                        return CreateFunctionTooltip(fe, currentContext, line, column);
                    }
                    return CreateFunctionTooltip(variable.Type.Context, variable.Identifier);
                }
            }
            else if (variable.Type.Type == eGmlType.Resource) {
                //We're pretty much done. We'll never jump anywhere but the resource - we already know what it is
                var res = ProjectInfo.Current.FindResourceByName(variable.Identifier);
                // If no resource has that name, control falls through to the variable tooltip at
                // the end.
                if (res != null) {
                    return res switch {
                        GMSound sound => CreateSoundTooltip(sound),
                        GMShader shader => CreateShaderTooltip(shader),
                        GMFont font => CreateFontTooltip(font),
                        GMObject obj => CreateObjectTooltip(obj),
                        GMSprite sprite => CreateSpriteTooltip(sprite),
                        _ => CreateResourceTooltip(res)
                    };
                }
            }
            else if (variable.Type == GmlType.Instance) {//Got to the point where we can start unpacking stuff
                if (variable.Type.Context != null) {//Skip self refs, also provides more leeway later on for other instance ref kinds
                    var instanceResource = ProjectInfo.Current.FindResourceByName(variable.Type.Context.Name);
                    if (instanceResource is GMObject obj) return CreateObjectTooltip(obj);
                }
                // Instances whose context is not a GMObject resource, and self references, show as
                // plain variables.
                return CreateVariableTooltip(variable);
            }
            else {
                //Try find macros
                if (currentContext.Project.Macros.TryGetValue(tip, out var macro)) {
                    //Must be a macro call
                    string sig = ReprintBuilder.Build(macro.BodyTokens);
                    return CreateMacroTooltip($"#macro {tip} {sig}");
                }

                //Not a macro. Maybe a constant?
                if (variable.Identifier != "self" && variable.Identifier != "other" && variable.Identifier != "global" && LanguageSpec.Spec.TryGetConstant(variable.Identifier, out GMLSpecConstant constant)) {
                    return CreateConstantTooltip(constant);
                }

                // Argument literals are excluded here and fall through to the later checks.
                if (LanguageSpec.Spec.IsVariableVisibleIn(variable.Identifier, variable.Context, variable.Context) && !LanguageSpec.Spec.IsArgumentLiteral(variable.Identifier)) {
                    if (LanguageSpec.Spec.TryGetVariable(variable.Identifier, out GMLSpecVariable std)) {
                        return CreateVariableTooltip(std);
                    }
                }

                if (variable.Context.Type == ContextType.SequenceEvent) {
                    return CreateVariableTooltip(variable);
                }
            }

            // Shared fallback for every typed branch that found nothing more specific.
            return CreateVariableTooltip(variable, targetVarContext);
        }

        //Check macros last, so that things that are shadowing a macro in code hold priority
        if (currentContext.Project.Macros.TryGetValue(tip, out var macro1)) {
            //Definitely a macro call. Generate signature
            string sig = ReprintBuilder.Build(macro1.BodyTokens);
            // When hovering MAX under "#macro MAX 10" with no resolved variable, sig is the
            // reprinted body, giving a label like "(macro) #macro MAX 10".
            return CreateMacroTooltip($"#macro {tip} {sig}");
        }

        return null;
    }
}
