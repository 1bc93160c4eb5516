/*
 * Serves LSP semantic tokens for .gml files, for both full-document and range requests. Each path
 * creates a SemanticTokensBuilder from a SemanticTokensDocument, and FeatherService2 fills it for
 * the document URI. A range request passes its range on to the service, while a full-document
 * tokenize passes null so that the whole file is covered. The legend fixes how token types and
 * modifiers become indices in the encoded result.
 */
using GameMakerLanguageServer;
using Microsoft.Extensions.Logging;
using OmniSharp.Extensions.LanguageServer.Protocol.Client.Capabilities;
using OmniSharp.Extensions.LanguageServer.Protocol.Document;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using OmniSharp.Extensions.LanguageServer.Protocol.Server;
using System.Threading;
using System.Threading.Tasks;

namespace GameMakerLanguageServer
{
    public class SemanticTokensHandler : SemanticTokensHandlerBase
    {
        private readonly DocumentSelector docSelector;
        private readonly ILanguageServerFacade facade;
        private readonly FeatherService2 feather;

        public SemanticTokensHandler(ILogger<SemanticTokensHandler> logger, ILanguageServerFacade facade, FeatherService2 feather)
        {
            this.facade = facade;
            this.feather = feather;
            docSelector = new DocumentSelector(
                new DocumentFilter { Pattern = "**/*.gml" }
            );
        }

        /// <summary>
        /// A fresh document and builder are made for each range request, so no state carries over
        /// between calls. The tokens are committed only after the service has pushed them all.
        /// </summary>
        public override async System.Threading.Tasks.Task<SemanticTokens> Handle(SemanticTokensRangeParams request, CancellationToken cancellationToken)
        {
            var builder = (await GetSemanticTokensDocument(request, cancellationToken).ConfigureAwait(false)).Create();
            var uri = request.TextDocument.Uri.ToUri();
            feather.PopulateSemanticTokens(uri, request.Range, builder);
            return builder.Commit().GetSemanticTokens();
        }

        protected override async System.Threading.Tasks.Task Tokenize(SemanticTokensBuilder builder, ITextDocumentIdentifierParams identifier, CancellationToken cancellationToken)
        {
            var uri = identifier.TextDocument.Uri.ToUri();
            // A null range tells the service to cover the whole file.
            feather.PopulateSemanticTokens(uri, null, builder);
        }

        protected override System.Threading.Tasks.Task<SemanticTokensDocument> GetSemanticTokensDocument(ITextDocumentIdentifierParams @params, CancellationToken cancellationToken)
        {
            // The legend the client already holds from the server capabilities is preferred. The
            // registration legend is used only when none was sent.
            return System.Threading.Tasks.Task.FromResult(
                new SemanticTokensDocument(
                    facade.Client.ServerSettings.Capabilities.SemanticTokensProvider?.Legend ?? RegistrationOptions.Legend
                )
            );
        }

        /// <summary>
        /// The legend echoes the token types and modifiers the client declared. Full-document
        /// requests with delta support and range requests are both advertised.
        /// </summary>
        protected override SemanticTokensRegistrationOptions CreateRegistrationOptions(SemanticTokensCapability capability, ClientCapabilities clientCapabilities) => new SemanticTokensRegistrationOptions
        {
            DocumentSelector = docSelector,
            Legend = new SemanticTokensLegend
            {
                TokenModifiers = capability.TokenModifiers,
                TokenTypes = capability.TokenTypes
            },
            Full = new SemanticTokensCapabilityRequestFull()
            {
                Delta = true
            },
            Range = true
        };
    }
}
