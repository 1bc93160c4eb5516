using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GameMakerLanguageServer.Services;
using GameMakerLanguageServer.Utility;
using MediatR;
using DalroMex.Feather;
using DalroMex.Feather.GML;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Visitors;
using DalroMex.Feather.GML.Rewriting;
using DalroMex.Feather.Rule.Compiler;
using DalroMex.Feather.Utility;
using OmniSharp.Extensions.LanguageServer.Protocol;
using OmniSharp.Extensions.LanguageServer.Protocol.Client.Capabilities;
using OmniSharp.Extensions.LanguageServer.Protocol.Document;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using OmniSharp.Extensions.LanguageServer.Protocol.Server;
using OmniSharp.Extensions.LanguageServer.Protocol.Server.Capabilities;
using Position = OmniSharp.Extensions.LanguageServer.Protocol.Models.Position;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using SolbeTec.Plugins.MiscPlugins.Feather.Utility;

namespace GameMakerLanguageServer.Handlers;

public sealed class HoverHandler : HoverHandlerBase
{
    private readonly GMProjectService gmProjectService;
    private readonly FeatherService feather;
    private readonly ILanguageServerConfiguration config;
    private readonly ILanguageServerFacade facade;

    /// <summary>
    /// These stacks are static and shared by every call. Each push must be matched by a pop on the
    /// same path, or later tooltips would get the wrong indentation or false "..." results.
    /// </summary>
    private static readonly Stack<ResourceContext> PrettyPrintStack = new Stack<ResourceContext>();
    private static readonly Stack<string?> PrettyPrintFunctionStack = new Stack<string?>();

    private static readonly HashSet<string> ColorFunctionNames = new HashSet<string>
    {
        "make_colour_rgb",
        "make_color_rgb",
        "make_color_hsv",
        "make_colour_hsv",
        "merge_colour",
        "merge_color"
    };

    public HoverHandler(GMProjectService gmProjectService, FeatherService feather, ILanguageServerConfiguration config, ILanguageServerFacade facade)
    {
        this.gmProjectService = gmProjectService;
        this.feather = feather;
        this.config = config;
        this.facade = facade;
    }

    public override async Task<Hover?> Handle(HoverParams request, CancellationToken cancellationToken)
    {
        var resource = gmProjectService.ResolveResourceViaUri(request.TextDocument.Uri);
        if (resource is null)
            return null;

        if (feather.Project is null)
            return null;

        // Get context
        var context = feather.Project.Contexts[resource];
        if (context is null)
            return null;

        var position = request.Position;
        var cursorLine = position.Line;
        var cursorColumn = position.Character;

        // Get the expression under the cursor
        context.GetExpressionAtPosition(cursorLine, cursorColumn, out var currentLine, out var quoteChar, out var escapedIndex);
        if (string.IsNullOrWhiteSpace(currentLine))
            return null;

        // Hex colour constants get their own tooltip
        if (currentLine.StartsWith("#"))
            return await CreateColorConstantTooltip(currentLine);

        // Resolve possible context chain from *cursor* position
        ResourceContext? selfContext = default;
        ResourceContext? otherContext = default;
        // The context is passed by ref and may be replaced by a narrower context at the cursor,
        // together with the self and other contexts.
        ContextUtility.ResolveContextAtPosition(context, cursorLine, cursorColumn, ref context, ref selfContext, ref otherContext);

        // Try to resolve definition for the current item
        var (v, variableDebugPrefix, contextAccessor) = ContextUtility.ResolveVariableFromPath(currentLine, context, selfContext, otherContext, false);

        // If variable, create a function or variable signature
        if (v is not null)
        {
            // Built-in functions are checked first, then extension functions; only when both fail
            // is the variable's own context used as a user-defined function.
            if (v.Type.Type == eGmlType.Function)
            {
                // Check to see if this is a valid function
                if (v.Type.Specifier is not null)
                {
                    if (LanguageSpec.Spec.TryGetFunction(v.Type.Specifier, out var function))
                    {
                        return await CreateFunctionTooltip(function.Name!, function.Parameters.Select(x => new FunctionParameter(x.Name, x.Type, x.Optional, null, x.Description)).ToList(), function.ReturnType, function.Description, function.Deprecated, false, null, context, request.Position);
                    }
                    else if (context.Project.ExtensionFunctions.TryGetValue(v.Type.Specifier, out var options))
                    {
                        var doc = options.Documentation;
                        var @params = new List<FunctionParameter>(options.Parameters.Count);
                        var returnType = doc?.ReturnType.Type;
                        // A documented return type that holds exactly one type, or no
                        // documentation at all, is replaced by the function's declared or inferred
                        // return type.
                        if (returnType is null || returnType.Count == 1)
                            returnType = options.ReturnType;
                        for (var i = 0; i < options.Parameters.Count; i++)
                        {
                            var defaultType = options.Parameters[i];
                            if (doc is not null && i < doc.Parameters.Count)
                            {
                                var param = doc.Parameters[i];
                                var gmlType = param.Type;
                                // A documented parameter typed only as undefined falls back to the
                                // extension's declared parameter type.
                                if (gmlType.IsOnly(eGmlType.Undefined))
                                    gmlType = defaultType;
                                @params.Add(new FunctionParameter(param.Name, gmlType, param.IsOptional, param.Default, param.Description));
                            }
                            else
                            {
                                // Undocumented extension parameters are named from 1 (arg1, arg2,
                                // and so on). Unnamed parameters in the signature printer are
                                // numbered from 0 instead.
                                @params.Add(new FunctionParameter($"arg{i + 1}", defaultType, false, null, ""));
                            }
                        }
                        return await CreateFunctionTooltip(options.Function.name, @params, returnType, doc?.Description ?? options.Function.help, doc?.Deprecated ?? false, false, null, context, request.Position);
                    }
                }

                // If it's user defined
                var meta = v.Type.Context;
                var documentation = meta.Meta.Documentation;
                var functionParams = new List<FunctionParameter>(meta.Meta.Parameters.Count);
                var fnReturnType = documentation.ReturnType.Type;
                // The same rule applies as for extensions: a single documented return type gives
                // way to the function's own return type.
                if (fnReturnType.Count == 1)
                    fnReturnType = meta.Meta.ReturnType;
                for (var i = 0; i < meta.Meta.Parameters.Count; i++)
                {
                    var param = meta.Meta.Parameters[i];
                    if (i < documentation.Parameters.Count)
                    {
                        var doc = documentation.Parameters[i];
                        var gmlType = doc.Type;
                        // A documentation type of only undefined is treated as unspecified, so the
                        // parsed parameter type is used.
                        if (gmlType.IsOnly(eGmlType.Undefined))
                            gmlType = param.Type;
                        // A parameter is optional if either the code or its documentation marks it
                        // so.
                        functionParams.Add(new FunctionParameter(doc.Name, gmlType, param.IsOptional || doc.IsOptional, doc.Default, doc.Description));
                    }
                    else
                    {
                        functionParams.Add(new FunctionParameter(param.Name, param.Type, param.IsOptional, null, null));
                    }
                }
                return await CreateFunctionTooltip(v.Identifier ?? meta.Name, functionParams, fnReturnType, documentation.Description, documentation.Deprecated, meta.Meta.IsConstructor, meta.CallingContext?.Name, context, request.Position);
            }
            else if (v.Type.Type == eGmlType.Asset)
            {
                // Check if this is an asset
                var asset = ProjectInfo.Current.FindResourceByName(v.Identifier, null);
                // Only these asset kinds get an asset tooltip; any other resource falls through to
                // the plain variable tooltip at the end.
                if (asset is GMSound or GMShader or GMFont or GMObject or GMSprite)
                    return await CreateAssetTooltip(asset);
            }
            else if (v.Type == GmlType.Instance)
            {
                // First, find the asset that was entered as the runtime type
                if (v.Type.Context is not null)
                {
                    // Only an object asset matching the instance's runtime type is shown;
                    // otherwise the variable itself is described.
                    var asset = ProjectInfo.Current.FindResourceByName(v.Type.Context.Name, null) as GMObject;
                    if (asset is not null)
                    {
                        return await CreateAssetTooltip(asset);
                    }
                }

                // Otherwise, fall back to just creating a tooltip about the variable
                return await CreateVariableTooltip(v, variableDebugPrefix);
            }
            else if (context.Project.Macros.TryGetValue(currentLine, out var macro))
            {
                return await CreateMacroTooltip(macro);
            }
            else if (v.Identifier != "self" && v.Identifier != "other" && v.Identifier != "global" && LanguageSpec.Spec.TryGetConstant(v.Identifier, out var constant))
            {
                return await CreateConstantTooltip(constant);
            }
            else if (LanguageSpec.Spec.IsVariableVisibleIn(v.Identifier, v.Context, v.Context) && !LanguageSpec.Spec.IsArgumentLiteral(v.Identifier) && LanguageSpec.Spec.TryGetVariable(v.Identifier, out var spec))
            {
                return await CreateVariableTooltip(spec);
            }
            else if (v.Context.Type == ContextType.Enum)
            {
                // Enum members are shown without the debug prefix.
                return await CreateVariableTooltip(v, null);
            }

            return await CreateVariableTooltip(v, variableDebugPrefix);
        }
        else if (context.Project.Macros.TryGetValue(currentLine, out var macro))
        {
            return await CreateMacroTooltip(macro);
        }

        return null;
    }

    protected override HoverRegistrationOptions CreateRegistrationOptions(HoverCapability capability, ClientCapabilities clientCapabilities) => new HoverRegistrationOptions()
    {
        DocumentSelector = new TextDocumentSelector(new TextDocumentFilter()
        {
            Pattern = "**/*.gml"
        })
    };

    /// <summary>
    /// Create a hover from the given contents
    /// </summary>
    private static Task<Hover?> CreateHover(string contents) => Task.FromResult<Hover?>(new Hover()
    {
        Contents = new MarkedStringsOrMarkupContent(new MarkupContent()
        {
            Kind = MarkupKind.Markdown,
            Value = contents
        })
    });

    private async Task<Hover?> CreateColorConstantTooltip(string constant)
    {
        if (constant is null)
            throw new ArgumentNullException(nameof(constant));

        // Disallow some directives
        if (constant.Length < 6 || constant == "#endregion" || constant == "#region" || constant == "#macro")
            return null;

        return await CreateHover(constant);
    }

    /// <summary>
    /// Create a tooltip for a user or GML-defined function
    /// </summary>
    /// <param name="name">The name of the function</param>
    /// <param name="parameters">The function's parameters with their documentation</param>
    /// <param name="returnType">The function's return type</param>
    private async Task<Hover?> CreateFunctionTooltip(string name, IReadOnlyList<FunctionParameter> parameters, GmlCompositeType returnType, string? description, bool deprecated, bool constructor, string? callContext, ResourceContext? context, Position cursorPos)
    {
        var sb = new StringBuilder(128);

        // Write function signature
        var sig = PrettyPrintFunctionSignature(name, parameters, returnType, constructor);

        // Write main content into the hover tooltip in markdown specification, somewhat like this
        // #### Func(Args)
        // ---
        // Some description

        sb.AppendLine("```feather");
        sb.AppendLine(sig);
        sb.AppendLine("```");

        // Write deprecation notice
        if (deprecated)
        {
            sb.AppendLine();
            sb.AppendLine("---");
            sb.AppendLine("*This is deprecated, its usage is discouraged!*");
        }

        // Write call context if it exists
        if (!string.IsNullOrEmpty(callContext))
        {
            sb.AppendLine();
            sb.AppendLine("---");
            sb.AppendLine($"**@self** {callContext}");
        }

        // Write description if it exists
        if (!string.IsNullOrWhiteSpace(description))
        {
            sb.AppendLine();
            sb.AppendLine("---");
            sb.AppendLine(description);
        }

        // Start writing additional param docs
        AppendParameterDescriptionBlock(sb, parameters);

        // Check if the item is a color function, and if so show the resulting color as well
        if (context is not null && ColorFunctionNames.Contains(name))
        {
            // The finder walks the whole context looking for the call under the cursor; the name
            // check above avoids this walk for non-colour functions.
            var finder = new FindCallExpressionVisitor(context, cursorPos);
            context.Visit(finder);
            if (finder.ResultHexValue is not null)
            {
                sb.AppendLine();
                sb.AppendLine(finder.ResultHexValue);
            }
        }

        return await CreateHover(sb.ToString());
    }

    /// <summary>
    /// Create a tooltip for a GML variable (or any other variable)
    /// </summary>
    /// <param name="gmlVar">The variable to create a tooltip for</param>
    /// <param name="prefix">
    /// A prefix to the variable to show in the tooltip. 
    /// This should be the variable that would have to be typed to reach this one,
    /// so if this particular variable was <code>Object.var</code> with context Object,
    /// the prefix should be <code>Object.</code>.
    /// </param>
    private async Task<Hover?> CreateVariableTooltip(GmlVariable gmlVar, string? prefix)
    {
        var sb = new StringBuilder(128);

        var docs = gmlVar.Type.Context?.Meta?.Documentation;
        var type = PrettyTypeName(gmlVar.Type);
        // A null prefix concatenates as empty, so the identifier alone is shown.
        var identifier = prefix + gmlVar.Identifier;

        if (!string.IsNullOrWhiteSpace(identifier))
            type = identifier + ": " + type;

        sb.AppendLine("```feather");
        sb.AppendLine(type);
        sb.AppendLine("```");

        // Write deprecation notice
        if (docs?.Deprecated == true)
        {
            sb.AppendLine();
            sb.AppendLine("---");
            sb.AppendLine("*This is deprecated, its usage is discouraged!*");
        }

        // Write call context if it exists
        var callContext = gmlVar.Type.Context?.CallingContext;
        if (callContext is not null)
        {
            sb.AppendLine();
            sb.AppendLine("---");
            sb.AppendLine($"**@self** {callContext.Name}");
        }

        // Write description if it exists
        if (!string.IsNullOrWhiteSpace(docs?.Description))
        {
            sb.AppendLine();
            sb.AppendLine("---");
            sb.AppendLine(docs.Description);
        }

        return await CreateHover(sb.ToString());
    }

    /// <summary>
    /// Create a hover from a gml spec variable
    /// </summary>
    private async Task<Hover?> CreateVariableTooltip(GMLSpecVariable specVar)
    {
        var sb = new StringBuilder(128);

        var type = PrettyTypeName(specVar.Type);
        var identifier = specVar.Name;
        if (!string.IsNullOrWhiteSpace(identifier))
            type = identifier + ": " + type;

        sb.AppendLine("```feather");
        sb.AppendLine(type);
        sb.AppendLine("```");

        // Write deprecation notice
        if (specVar.Deprecated)
        {
            sb.AppendLine();
            sb.AppendLine("---");
            sb.AppendLine("*This is deprecated, its usage is discouraged!*");
        }

        // Write description if it exists
        if (!string.IsNullOrWhiteSpace(specVar.Description))
        {
            sb.AppendLine();
            sb.AppendLine("---");
            sb.AppendLine(specVar.Description);
        }

        return await CreateHover(sb.ToString());
    }

    /// <summary>
    /// Create a hover from a GML Spec constant value
    /// </summary>
    private async Task<Hover?> CreateConstantTooltip(GMLSpecConstant gmlConst)
    {
        // Literal constants get no tooltip
        switch (gmlConst.Name) {
            // Literal constants get no tooltip at all.
            case "true":
            case "false":
            case "undefined":
                return null;
        }

        var sb = new StringBuilder(128);

        // The constant's runtime type is shown without its name.
        var type = PrettyTypeName(gmlConst.ToRuntimeType());

        sb.AppendLine("```feather");
        sb.AppendLine(type);
        sb.AppendLine("```");
        sb.AppendLine();

        // Write deprecation notice
        if (gmlConst.Deprecated)
        {
            sb.AppendLine();
            sb.AppendLine("---");
            sb.AppendLine("*This is deprecated, its usage is discouraged!*");
        }

        // Write description if it exists
        if (!string.IsNullOrWhiteSpace(gmlConst.Description))
        {
            sb.AppendLine();
            sb.AppendLine("---");
            sb.AppendLine(gmlConst.Description);
        }

        return await CreateHover(sb.ToString());
    }

    private Task<Hover?> CreateMacroTooltip(GmlMacro macro)
    {
        // The macro body is rebuilt from its tokens, not copied from the source text.
        return CreateHover($"```gml\n#macro {macro.NameToken.Value} {ReprintBuilder.Build(macro.BodyTokens)}\n```");
    }

    /// <summary>
    /// A tooltip for a GMS asset
    /// </summary>
    private Task<Hover?> CreateAssetTooltip(ResourceBase asset)
    {
        var sb = new StringBuilder(128);

        sb.AppendLine("```feather");
        sb.AppendLine($"{asset.name}: Asset.{asset.resourceType}");
        sb.AppendLine("```");
        sb.AppendLine();

        sb.AppendLine($"@{asset.name}");

        return CreateHover(sb.ToString());
    }

    /// <summary>
    /// Append a parameter description block for functions and scripts
    /// </summary>
    private void AppendParameterDescriptionBlock(StringBuilder sb, IReadOnlyList<FunctionParameter> parameters)
    {
        // Compact tooltips leave out the parameter table entirely.
        if (FeatherRuntime.Settings.CompactTooltips)
            return;

        // Collect the params that have a description
        var @params = parameters.Where(param => !string.IsNullOrWhiteSpace(param.Description)).ToList();

        // No descriptions?
        if (@params.Count == 0)
            return;

        // The separator is added only when content already exists above the table.
        if (sb.Length > 0)
        {
            sb.AppendLine();
            sb.AppendLine("---");
        }

        // Write descriptions
        sb.AppendLine("| | |");
        sb.AppendLine("|-|-|");

        foreach (var param in @params)
            sb.AppendLine($"|`{param.Name}`|{param.Description}|");

        sb.AppendLine();
    }

    /// <summary>
    /// Write a new-line character and pad according to the pretty printer's indent stack
    /// </summary>
    private static void PrettyPrintWriteNewLine(StringBuilder sb)
    {
        sb.AppendLine();
        // Indentation is two spaces per entry on the pretty-print stack.
        sb.Append(new string(' ', PrettyPrintStack.Count * 2));
    }

    /// <summary>
    /// Create a types string for a function signature, and recursively pretty print the signatures of any
    /// inline functions.
    /// </summary>
    /// <param name="name">The name of the function</param>
    /// <param name="parameters">The parameters list. This will override documentation source found in the context and should contain names and descriptions</param>
    /// <param name="returnType">The return type of the function, which will override the documentation source</param>
    /// <param name="constructor">Whether this function is a constructor and should display as such</param>
    private static string PrettyPrintFunctionSignature(string? name, IReadOnlyList<FunctionParameter> parameters, GmlCompositeType returnType, bool constructor = false)
    {
        // Avoid endless recursion on self-referencing signatures
        if (PrettyPrintFunctionStack.Contains(name))
            return "...";

        var sb = new StringBuilder(80);

        if (string.IsNullOrWhiteSpace(name))
        {
            sb.Append("Function");
        }
        else
        {
            // Strip self function inside struct
            var index = name.LastIndexOf('$');
            if (index != -1)
            {
                index += 1;
                name = name[index..];
            }

            sb.Append("function ");
            sb.Append(name);
        }

        sb.Append('(');

        PrettyPrintFunctionStack.Push(name);
        // The null entry adds one indentation level for parameters, so nested signatures indent
        // two more spaces per level. It is popped before the closing parenthesis so the
        // parenthesis lines up with the outer level.
        PrettyPrintStack.Push(null); // This gets used in type enum/struct printer

        var containsNewLine = false;
        var pieces = new string?[parameters.Count];
        var lineLength = name?.Length ?? 0;
        var typeStringBuilder = new StringBuilder(128);
        for (var i = 0; i < parameters.Count; i++)
        {
            typeStringBuilder.Clear();

            var param = parameters[i];
            var paramName = param.Name;
            if (string.IsNullOrWhiteSpace(paramName))
                paramName = $"argument{i}";

            if (param.Optional)
                typeStringBuilder.Append('[');

            typeStringBuilder.Append(paramName);
            typeStringBuilder.Append(": ");
            typeStringBuilder.Append(string.Join(" OR ", param.Type.Types.Select(x => PrettyTypeName(x))));

            if (!string.IsNullOrWhiteSpace(param.Default))
            {
                typeStringBuilder.Append(" = ");
                typeStringBuilder.Append(param.Default);
            }

            if (param.Optional)
                typeStringBuilder.Append(']');

            var type = typeStringBuilder.ToString();

            // The running width starts at the name's length, and each parameter's width is added
            // only while the total is still under 75. The first parameter reached after the total
            // hits 75 switches the whole list to one parameter per line. For example, with a name
            // of 10 and parameters of 40 and 30, the total is 80 when the third parameter is
            // reached, so every parameter goes on its own line.
            if (lineLength < 75)
            {
                lineLength += type.Length;
            }
            else
            {
                containsNewLine = true;
            }

            if (!containsNewLine)
            {
                // A parameter whose type already spans several lines, such as an inline struct,
                // also forces the one-per-line layout. Otherwise the nested lines would sit
                // mid-line.
                if (type.Contains('\n') || type.Contains('\r'))
                    containsNewLine = true;
            }

            pieces[i] = type;
        }

        for (var j = 0; j < pieces.Length; ++j)
        {
            if (containsNewLine)
                PrettyPrintWriteNewLine(sb);

            sb.Append(pieces[j]);
            if (j < pieces.Length - 1)
            {
                sb.Append(", ");
            }
        }

        PrettyPrintStack.Pop(); // Contextual stack

        if (containsNewLine)
            PrettyPrintWriteNewLine(sb);

        sb.Append(')');

        if (constructor)
        {
            sb.Append(" constructor");
        }
        else
        {
            sb.Append(" -> ");
            sb.Append(string.Join(" OR ", returnType.Types.Select(x => PrettyTypeName(x))));
        }

        // The name is popped only after the return type is printed, so a return type that refers
        // back to this function also prints "...".
        PrettyPrintFunctionStack.Pop();

        return sb.ToString();
    }

    /// <summary>
    /// Pretty print an enum type
    /// </summary>
    private static void PrettyTypeEnum(StringBuilder sb, ResourceContext context)
    {
        var members = context.Meta.InstanceVariables.Values;
        var maxLineWidth = 75;
        // The width starts at the maximum, so the first member always begins on a fresh indented
        // line. Each member then adds its length plus 2 for the ", " separator, and a member that
        // would reach 75 starts a new line.
        var currentLineWidth = maxLineWidth;

        sb.Append("Enum {");

        if (members.Count > 0)
        {
            PrettyPrintStack.Push(context);
            foreach (var member in members)
            {
                if (currentLineWidth + member.Identifier!.Length >= maxLineWidth)
                {
                    PrettyPrintWriteNewLine(sb);
                    currentLineWidth = 0;
                }

                sb.Append(member.Identifier);
                sb.Append(", ");
                currentLineWidth += member.Identifier.Length + 2;
            }
            PrettyPrintStack.Pop();
            PrettyPrintWriteNewLine(sb);
        }
        else
        {
            sb.Append(' ');
        }

        sb.Append('}');
    }

    /// <summary>
    /// Pretty print a struct type
    /// </summary>
    private static void PrettyTypeStruct(StringBuilder sb, ResourceContext context)
    {
        // Check if structs are currently being printed
        if (PrettyPrintStack.Contains(context))
        {
            sb.Append("...");
            return;
        }

        // Determine max struct fields from settings
        var maxItems = FeatherRuntime.Settings.MaxStructFieldCount;

        // The global context has too many members to list, so hide all of them
        if (context == FeatherRuntime.Project!.Global)
        {
            // The global context always hides every member, whatever the setting.
            maxItems = 0;
        }

        var members = context.Meta.InstanceVariables.Values;
        var count = members.Count;

        // A negative setting means no limit, so every field is listed.
        if (maxItems < 0)
            maxItems = count;

        sb.Append("Struct {");

        if (count > 0)
        {
            var omittedInline = false;
            PrettyPrintStack.Push(context);
            var i = 0;
            foreach (var member in members)
            {
                if (i >= maxItems)
                {
                    if (i == 0)
                        omittedInline = true;

                    if (omittedInline)
                    {
                        sb.Append(' ');
                    }
                    else
                    {
                        PrettyPrintWriteNewLine(sb);
                    }

                    sb.Append("/* ");
                    sb.Append(count - maxItems);
                    sb.Append(" field(s) omitted */");
                    break;
                }

                PrettyPrintWriteNewLine(sb);
                sb.Append(member.Identifier);
                sb.Append(": ");
                sb.Append(PrettyTypeName(member.Type));
                sb.Append(',');
                i++;
            }
            PrettyPrintStack.Pop();

            if (omittedInline)
            {
                sb.Append(' ');
            }
            else
            {
                PrettyPrintWriteNewLine(sb);
            }
        }
        else
        {
            sb.Append(' ');
        }

        sb.Append('}');
    }

    /// <summary>
    /// Creates a slightly-pretty-printed variant of a type
    /// </summary>
    private static string? PrettyTypeName(GmlType type, string? name = null)
    {
        // A null type yields null, which appends nothing to the callers' builders.
        if (type is null)
            return null;

        var sb = new StringBuilder(128);

        // Check if struct type and user defined, we'll need to print it and it's sub fields
        if (type.Type == eGmlType.Struct && type.Specifier is null && type.Context is not null)
        {
            if (type.Context.Type == ContextType.Enum)
            {
                PrettyTypeEnum(sb, type.Context);
            }
            else
            {
                PrettyTypeStruct(sb, type.Context);
            }
        }
        else if (type.Type == eGmlType.Function && type.Specifier is null && type.Context is not null)
        {
            var meta = type.Context.Meta;
            var functionParams = new List<FunctionParameter>(meta.Parameters.Count);
            var returnType = meta.Documentation.ReturnType.Type;
            if (returnType is null || returnType.Count == 1)
                returnType = meta.ReturnType;
            var constructor = meta.IsConstructor;
            for (var i = 0; i < meta.Parameters.Count; i++)
            {
                var parameter = meta.Parameters[i];
                if (i < meta.Documentation.Parameters.Count)
                {
                    var doc = meta.Documentation.Parameters[i];
                    // Here the parameter's own type and display name are always used; the
                    // documentation supplies only optionality, default and description.
                    functionParams.Add(new FunctionParameter(parameter.DisplayName, parameter.Type, parameter.IsOptional || doc.IsOptional, doc.Default, doc.Description));
                }
                else
                {
                    functionParams.Add(new FunctionParameter(parameter.Name, parameter.Type, parameter.IsOptional, null, null));
                }
            }
            sb.Append(PrettyPrintFunctionSignature(name, functionParams, returnType, constructor));
        }
        else
        {
            // All other types fall back to their own string form.
            sb.Append(type);
        }

        return sb.ToString();
    }

    /// <summary>
    /// A function parameter together with its documentation
    /// </summary>
    private sealed class FunctionParameter
    {
        public string? Name { get; }
        public GmlCompositeType Type { get; }
        public bool Optional { get; }
        public string? Default { get; }
        public string? Description { get; }

        public FunctionParameter(string? name, GmlCompositeType type, bool optional, string? defaultValue, string? description)
        {
            Name = name;
            Type = type;
            Optional = optional;
            Default = defaultValue;
            Description = description;
        }
    }

    /// <summary>
    /// A visitor which will find the first call expression at the given position
    /// </summary>
    private class FindCallExpressionVisitor : ContextualVisitor
    {
        private Colour? result;
        private readonly Position cursorPosition;
        /// <summary>
        /// Each channel is printed as two uppercase hex digits. For example, (255, 128, 0) gives
        /// "#FF8000". It stays null when no supported call with literal arguments was found.
        /// </summary>
        public string? ResultHexValue => result is null ? null : $"#{result.red:X2}{result.green:X2}{result.blue:X2}";

        public FindCallExpressionVisitor(ResourceContext context, Position cursorPosition) : base(context)
        {
            this.cursorPosition = cursorPosition;
        }

        public override int Visit(CallExpression expression)
        {
            var func = expression.FunctionToken;
            // Token lines are 1-based and LSP positions are 0-based, so the cursor line is shifted
            // by one before comparing.
            if (func.Line == cursorPosition.Line + 1)
            {
                var funcColStart = func.Column + 1; // Tokens are 1-indexed as the language server doesn't support column zero
                var funcColEnd = funcColStart + func.Value.Length;
                // The end bound is inclusive, so a cursor sitting just after the last character of
                // the function name still matches. For a name of length 15 starting at column 4,
                // columns 5 to 20 match after the shift.
                if (cursorPosition.Character + 1 >= funcColStart && cursorPosition.Character + 1 <= funcColEnd)
                {
                    ParseColor(expression);
                    // Returning without calling base stops the walk into this call's arguments, so
                    // a colour call nested in the arguments is never picked up once the outer call
                    // matches.
                    return 0;
                }
            }

            return base.Visit(expression);
        }

        public override int Visit(BlockExpression expression)
        {
            // Blocks start after their open bracket and end after their close brackets.
            // When walking a block, we should ignore any block expression that we don't intersect with.

            // Virtual blocks are rendered before the first token on a line, so we want to check the start token,
            // However, regular blocks are rendered after their open bracket, so we'll use the token before.
            var token = expression.StartToken ?? expression.EndToken;
            // Any block whose first token lies on a line after the cursor cannot contain it, so it
            // is skipped entirely. Blocks that start before the cursor are still walked, even if
            // they end before it.
            if (token is not null && token.Line > cursorPosition.Line + 1)
            {
                // The block is past our cursor and doesn't intersect it at all
                return 0;
            }
            return base.Visit(expression);
        }

        private void ParseColor(CallExpression expression)
        {
            var args = expression.Arguments;
            if (args is null)
                return;

            // merge_colour and merge_color are in ColorFunctionNames but have no case here, so
            // they never produce a hex value.
            switch (expression.Function)
            {
                case "make_colour_rgb":
                case "make_color_rgb":
                {
                    var r = args.ElementAtOrDefault(0) as NumberExpression;
                    var g = args.ElementAtOrDefault(1) as NumberExpression;
                    var b = args.ElementAtOrDefault(2) as NumberExpression;
                    if (r is null || g is null || b is null)
                        break;

                    // A colour is produced only when all three arguments are number literals;
                    // variables or expressions leave the result null. The cast truncates, so 12.7
                    // becomes 12. Alpha is always 255.
                    result = new Colour((int)r.Value, (int)g.Value, (int)b.Value, 255);
                    break;
                }

                case "make_colour_hsv":
                case "make_color_hsv":
                {
                    var h = args.ElementAtOrDefault(0) as NumberExpression;
                    var s = args.ElementAtOrDefault(1) as NumberExpression;
                    var v = args.ElementAtOrDefault(2) as NumberExpression;
                    if (h is null || s is null || v is null)
                        break;

                    // HSV components are passed as floats with alpha 1, and only the RGB channels
                    // of the conversion are kept.
                    var rgb = ColourHelper.HsvToRgb((float)h.Value, (float)s.Value, (float)v.Value, 1f);
                    result = new Colour(rgb.red, rgb.green, rgb.blue, 255);
                    break;
                }
            }
        }
    }
}
