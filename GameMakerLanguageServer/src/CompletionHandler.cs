/*
 * Answers LSP completion requests for .gml files by passing the cursor position to
 * FeatherService2. It converts the client's zero-based position to the one-based line and column
 * that the service expects. Completion items are sent back unchanged when the client asks to
 * resolve them.
 */
using GameMakerLanguageServer;
using Microsoft.Extensions.Logging;
using OmniSharp.Extensions.LanguageServer.Protocol.Client.Capabilities;
using OmniSharp.Extensions.LanguageServer.Protocol.Document;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using System.Threading;
using System.Threading.Tasks;

namespace GameMakerLanguageServer
{
    public class CompletionHandler : CompletionHandlerBase
    {
        FeatherService2 feather;
        private readonly DocumentSelector docSelector;


        public CompletionHandler(ILogger<CompletionHandler> logger, FeatherService2 feather)
        {
            this.feather = feather;
            docSelector = new DocumentSelector(
                new DocumentFilter { Pattern = "**/*.gml" }
            );
        }

        /// <summary>
        /// Completion-item resolve adds nothing, so the client gets back the same item it sent.
        /// </summary>
        public override Task<CompletionItem> Handle(CompletionItem request, CancellationToken cancellationToken)
        {
            return Task.FromResult(request);
        }

        public override async Task<CompletionList?> Handle(CompletionParams request, CancellationToken cancellationToken)
        {
            var uri = request.TextDocument.Uri.ToUri();
            var line = (int)request.Position.Line + 1;
            var col = (int)request.Position.Character + 1;

            var completions = feather.RequestCodeCompletions(uri, line, col);
            // Whatever the service returns is cast straight to a CompletionList.
            return (CompletionList)completions;
        }

        protected override CompletionRegistrationOptions CreateRegistrationOptions(CompletionCapability capability, ClientCapabilities clientCapabilities) => new CompletionRegistrationOptions
        {
            DocumentSelector = docSelector,
            TriggerCharacters = new Container<string>(".", " "),

        };
    }
}
