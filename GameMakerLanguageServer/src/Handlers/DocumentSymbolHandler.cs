/*
 * Builds the outline of symbols for a .gml document. The request's URI is resolved to a project
 * resource, and that resource's analysed context in the Feather project supplies its functions and
 * its instance, local and static variables. Each of these becomes a DocumentSymbol whose range
 * comes from its token through the ToRange extension below. When a piece is missing (no loaded
 * project, no resource for the URI, or no context), the handler returns one shared empty result
 * instead of failing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GameMakerLanguageServer.Services;
using MediatR;
using DalroMex.Feather;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.Rule.Compiler;
using OmniSharp.Extensions.LanguageServer.Protocol;
using OmniSharp.Extensions.LanguageServer.Protocol.Client;
using OmniSharp.Extensions.LanguageServer.Protocol.Client.Capabilities;
using OmniSharp.Extensions.LanguageServer.Protocol.Document;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using Range = OmniSharp.Extensions.LanguageServer.Protocol.Models.Range;
using OmniSharp.Extensions.LanguageServer.Protocol.Server;
using OmniSharp.Extensions.LanguageServer.Protocol.Server.Capabilities;
using SolbeTec.Resources;

namespace GameMakerLanguageServer.Handlers;

public static class TokenExtensions
{
    public static Range ToRange(this Token token)
    {
        if (token == null)
        {
            return null;
        }

        return new(token.Line - 1, token.Column - 1, token.Line - 1, token.Column - 1 + (token.Value?.Length ?? 0));
    }
}

public sealed class DocumentSymbolHandler : DocumentSymbolHandlerBase
{
    private readonly GMProjectService gmProjectService;
    private readonly FeatherService feather;
    private readonly ILanguageServerConfiguration config;
    private readonly ILanguageServerFacade facade;
    /// <summary>
    /// This one instance is returned for every empty answer, so no new container is allocated each
    /// time.
    /// </summary>
    private static readonly SymbolInformationOrDocumentSymbolContainer EmptySymbols = new();

    public DocumentSymbolHandler(GMProjectService gmProjectService, FeatherService feather, ILanguageServerConfiguration config, ILanguageServerFacade facade)
    {
        this.gmProjectService = gmProjectService;
        this.feather = feather;
        this.config = config;
        this.facade = facade;
    }

    public override async Task<SymbolInformationOrDocumentSymbolContainer> Handle(DocumentSymbolParams request, CancellationToken cancellationToken)
    {
        await feather.AsyncWaitForInitialization(cancellationToken).ConfigureAwait(false);

        if (feather.Project == null)
        {
            return EmptySymbols;
        }

        ResourceBase resource = gmProjectService.ResolveResourceViaUri(request.TextDocument.Uri);
        if (resource == null)
        {
            return EmptySymbols;
        }
        ResourceContext? ctx = feather.Project.Contexts[resource];
        if (ctx == null)
        {
            return EmptySymbols;
        }

        List<SymbolInformationOrDocumentSymbol> items = new();
        // Functions without a declaration token are skipped. The declaration token's range is used
        // both as the full range and as the selection range.
        items.AddRange(ctx.Meta.Functions
            .Where(x => x.DeclarationToken != null)
            .Select(x => new SymbolInformationOrDocumentSymbol(new DocumentSymbol()
            {
                Name = x.Name,
                Kind = SymbolKind.Function,
                Deprecated = x.Meta.Documentation.Deprecated,
                Range = x.DeclarationToken.ToRange(),
                SelectionRange = x.DeclarationToken.ToRange()
            })));
        // Instance variables are reported as properties, while local and static variables are
        // reported as plain variables. A variable that has no usable token comes back null and is
        // filtered out.
        items.AddRange(ctx.Meta.InstanceVariables.Values
            .Select(x => GmlVariableToDocumentSymbol(x, SymbolKind.Property))
            .Where(x => x != null));
        items.AddRange(ctx.Meta.LocalVariables.Values
            .Select(x => GmlVariableToDocumentSymbol(x, SymbolKind.Variable))
            .Where(x => x != null));
        items.AddRange(ctx.Meta.StaticVariables.Values
            .Select(x => GmlVariableToDocumentSymbol(x, SymbolKind.Variable))
            .Where(x => x != null));

        return SymbolInformationOrDocumentSymbolContainer.From(items);
    }

    protected override DocumentSymbolRegistrationOptions CreateRegistrationOptions(DocumentSymbolCapability capability, ClientCapabilities clientCapabilities)
    {
        return new()
        {
            DocumentSelector = new TextDocumentSelector(
                new TextDocumentFilter
                {
                    Pattern = "**/*.gml"
                }
            )
        };
    }

    /// <summary>
    /// Uses the variable's own token when it has one. Otherwise, if the variable's type is a
    /// function that carries a context, it falls back to that function's declaration token, so
    /// function-valued variables still get a position. Any other variable without a token returns
    /// null for the caller to drop.
    /// </summary>
    private SymbolInformationOrDocumentSymbol? GmlVariableToDocumentSymbol(GmlVariable variable, SymbolKind symbolKind)
    {
        Token? token = variable.Token;
        if (token == null && variable.Type == eGmlType.Function && variable.Type.Context != null)
        {
            token = variable.Type.Context.DeclarationToken;
        }
        if (token == null)
        {
            return null;
        }
        Range range = token.ToRange();
        return new SymbolInformationOrDocumentSymbol(new DocumentSymbol()
        {
            Name = variable.Identifier,
            Kind = symbolKind,
            Range = range,
            SelectionRange = range
        });
    }
}
