/*
 * Produces semantic tokens for GML scripts for full, delta and range requests. Tokenize waits for
 * Feather to initialize and load the project, maps the document URI to a resource and its context,
 * then lets SemanticTokensProvider push tokens into the builder. The builder is committed only
 * when every lookup succeeds. Token indexes follow the legend taken from the server's advertised
 * capabilities, which the registration options build from the client's own token types and
 * modifiers.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GameMakerLanguageServer.Services;
using OmniSharp.Extensions.LanguageServer.Protocol.Client.Capabilities;
using OmniSharp.Extensions.LanguageServer.Protocol.Document;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using Range = OmniSharp.Extensions.LanguageServer.Protocol.Models.Range;
using OmniSharp.Extensions.LanguageServer.Protocol.Server;
using OmniSharp.Extensions.LanguageServer.Protocol.Server.Capabilities;
using DalroMex.Feather;
using DalroMex.Feather.GML.Parser.Visitors;
using DalroMex.Feather.Rule.Compiler;

namespace GameMakerLanguageServer.Handlers;

public sealed class SemanticTokensHandler : SemanticTokensHandlerBase
{
    private readonly GMProjectService gmProjectService;
    private readonly FeatherService feather;
    private readonly ILanguageServerConfiguration config;
    private readonly ILanguageServerFacade facade;

    public SemanticTokensHandler(GMProjectService gmProjectService, FeatherService feather, ILanguageServerConfiguration config,
        ILanguageServerFacade facade)
    {
        this.gmProjectService = gmProjectService;
        this.feather = feather;
        this.config = config;
        this.facade = facade;
    }

    protected override async Task Tokenize(SemanticTokensBuilder builder, ITextDocumentIdentifierParams identifier, CancellationToken cancellationToken)
    {
        await feather.AsyncWaitForInitialization(cancellationToken).ConfigureAwait(false);
        // Waiting for the project load as well means tokens are computed against a loaded project;
        // if no project exists afterwards, no tokens are produced.
        await feather.AsyncWaitForProjectLoaded(cancellationToken).ConfigureAwait(false);

        if (feather.Project == null)
            return;

        // A null range means the whole document; only range requests arrive as
        // SemanticTokensRangeParams, so full and delta requests leave it null.
        Range? range = null;

        if (identifier is SemanticTokensRangeParams p)
            range = p.Range;

        var resource = gmProjectService.ResolveResourceViaUri(identifier.TextDocument.Uri);
        if (resource == null)
            return;

        ResourceContext? context = feather.Project.Contexts[resource];
        if (context == null)
            return;

        // The visitor pushes the tokens in the order of the script, as the builder needs them.
        SemanticTokensProvider.Populate(context, range, builder);

        // Commit stores the pushed tokens in the document the builder belongs to; the early
        // returns above skip it, leaving the response empty.
        builder.Commit();
    }

    protected override Task<SemanticTokensDocument> GetSemanticTokensDocument(ITextDocumentIdentifierParams @params, CancellationToken cancellationToken)
    {
        // Prefers the legend the server actually advertised and falls back to the one in this
        // handler's registration options.
        var legend = facade.Client.ServerSettings.Capabilities.SemanticTokensProvider?.Legend ?? RegistrationOptions.Legend;
        return Task.FromResult(new SemanticTokensDocument(legend));
    }

    /// <summary>
    /// The legend copies the client's token types and modifiers, so indexes match the client's
    /// order; Delta enables delta requests and Range enables range requests that reach Tokenize
    /// with a range.
    /// </summary>
    protected override SemanticTokensRegistrationOptions CreateRegistrationOptions(SemanticTokensCapability capability, ClientCapabilities clientCapabilities)
    {
        return new()
        {
            DocumentSelector = new TextDocumentSelector(
                new TextDocumentFilter
                {
                    Pattern = "**/*.gml"
                }
            ),
            Legend = new SemanticTokensLegend
            {
                TokenModifiers = capability.TokenModifiers,
                TokenTypes = capability.TokenTypes
            },
            Full = new SemanticTokensCapabilityRequestFull
            {
                Delta = true
            },
            Range = true,
        };
    }
}
