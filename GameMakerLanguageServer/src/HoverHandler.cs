/*
 * Answers LSP hover requests on .gml files by asking FeatherService2 for a tooltip at the cursor.
 * It turns the client's zero-based position into one-based values before the call.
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
    public class HoverHandler : HoverHandlerBase
    {
        FeatherService2 feather;
        private readonly DocumentSelector docSelector;


        public HoverHandler(ILogger<CompletionHandler> logger, FeatherService2 feather)
        {
            this.feather = feather;
            docSelector = new DocumentSelector(
                new DocumentFilter { Pattern = "**/*.gml" }
            );
        }

        public override async Task<Hover?> Handle(HoverParams request, CancellationToken cancellationToken)
        {
            var uri = request.TextDocument.Uri.ToUri();
            // Shifted by one like the line, so character 0 becomes column 1.
            var line = (int)request.Position.Line + 1;
            var col = (int)request.Position.Character + 1;
            // The service's Hover is returned as is, so a null result shows no hover to the
            // client.
            return feather.RequestTooltip(uri, line, col);
        }

        protected override HoverRegistrationOptions CreateRegistrationOptions(HoverCapability capability, ClientCapabilities clientCapabilities) => new HoverRegistrationOptions
        {
            DocumentSelector = docSelector
        };
    }
}
