/*
 * Answers go-to-definition requests on .gml files. The answer does not depend on the request.
 */
using OmniSharp.Extensions.LanguageServer.Protocol;
using OmniSharp.Extensions.LanguageServer.Protocol.Client.Capabilities;
using OmniSharp.Extensions.LanguageServer.Protocol.Document;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using System.Threading;
using System.Threading.Tasks;

namespace GameMakerLanguageServer
{
    #nullable enable
    public sealed class DefinitionHandler : DefinitionHandlerBase
    {
        protected override DefinitionRegistrationOptions CreateRegistrationOptions(DefinitionCapability capability, ClientCapabilities clientCapabilities) =>
            new DefinitionRegistrationOptions
            {
                DocumentSelector = new DocumentSelector(
                    new DocumentFilter { Pattern = "**/*.gml" }
                ),
            };

        public override Task<LocationOrLocationLinks?> Handle(DefinitionParams request, CancellationToken cancellationToken)
        {
            var links = new LocationOrLocationLinks(
                new LocationOrLocationLink(new LocationLink() { TargetUri = "help://array_map", TargetRange = new Range(0, 0, 0, 6) })

            );

            return Task.FromResult<LocationOrLocationLinks?>(
                links
            );
        }
    }
    #nullable disable
}
