/*
 * Answers go-to-definition for GML documents by resolving the expression under the cursor to a
 * variable in the Feather project and turning it into a single location link. After waiting for
 * Feather initialization and finding the document's resource and context, it narrows the context
 * to the one at the cursor, then resolves the expression path within it. The link target depends
 * on the kind of variable: an asset's hosted file, a help URI for a symbol with no source token, a
 * constructor's documentation URL, or the exact source span of the defining token. Anything
 * unresolved yields the shared empty result.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using GameMakerLanguageServer.Services;
using DalroMex.Feather;
using DalroMex.Feather.Rule.Compiler;
using OmniSharp.Extensions.LanguageServer.Protocol;
using OmniSharp.Extensions.LanguageServer.Protocol.Client.Capabilities;
using OmniSharp.Extensions.LanguageServer.Protocol.Document;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using Range = OmniSharp.Extensions.LanguageServer.Protocol.Models.Range;
using OmniSharp.Extensions.LanguageServer.Protocol.Server;
using SolbeTec.Plugins.MiscPlugins.Feather.Utility;
using SolbeTec.Resources;

namespace GameMakerLanguageServer.Handlers
{
    public sealed class DefinitionHandler : DefinitionHandlerBase
    {
        private static readonly LocationOrLocationLinks EmptyLinks = new LocationOrLocationLinks();

        private readonly GMProjectService gmProjectService;
        private readonly FeatherService feather;
        private readonly ILanguageServerConfiguration config;
        private readonly ILanguageServerFacade facade;

        public DefinitionHandler(GMProjectService gmProjectService, FeatherService feather, ILanguageServerConfiguration config, ILanguageServerFacade facade)
        {
            this.gmProjectService = gmProjectService;
            this.feather = feather;
            this.config = config;
            this.facade = facade;
        }

        public override async Task<LocationOrLocationLinks> Handle(DefinitionParams request, CancellationToken cancellationToken)
        {
            await feather.AsyncWaitForInitialization(cancellationToken).ConfigureAwait(false);

            if (feather.Project == null)
            {
                return EmptyLinks;
            }

            var resource = gmProjectService.ResolveResourceViaUri(request.TextDocument.Uri);
            if (resource == null)
            {
                return EmptyLinks;
            }

            var context = feather.Project.Contexts[resource];
            if (context == null)
            {
                return EmptyLinks;
            }

            var requestedPos = request.Position;

            int fromLine = requestedPos.Line;
            int fromColumn = requestedPos.Character;
            context.GetExpressionAtPosition((int)fromLine, (int)fromColumn, out var expr, out _, out _);
            if (string.IsNullOrWhiteSpace(expr))
            {
                return EmptyLinks;
            }

            // resolve the context at the position
            ResourceContext assocInst = null;
            ResourceContext assocObject = null;
            ContextUtility.ResolveContextAtPosition(context, fromLine, fromColumn, ref context, ref assocInst,
                ref assocObject);

            var result = ContextUtility.ResolveVariableFromPath(expr, context, assocInst, assocObject, false).Variable;
            if (result != null)
            {
                var token = result.Token;
                LocationLink? link;
                // Assets link to the resource's hosted file with no range; an asset name that is
                // not found in the current project gives no result.
                if (result.Type.Type == eGmlType.Asset)
                {
                    var res = ProjectInfo.Current.FindResourceByName(result.Identifier);
                    if (res == null)
                    {
                        return EmptyLinks;
                    }

                    link = new LocationLink()
                    {
                        TargetUri = res.GetHostedFilePath(),
                    };
                }
                else if (token == null)
                {
                    // Without a token there is no source position, so the link points at a help
                    // URI built from the identifier.
                    link = new LocationLink
                    {
                        TargetUri = $"help://{result.Identifier}",
                    };
                }
                else
                {
                    // IsConstructor == true can only hold when Context is non-null, which is why
                    // this branch can read Context without the null-conditional operator. The
                    // documentation URL is trimmed before use.
                    if (result.Type.Type == eGmlType.Function && result.Type.Context?.Meta.IsConstructor == true && !string.IsNullOrEmpty(result.Type.Context?.Meta.Documentation.Url))
                    {
                        link = new LocationLink
                        {
                            TargetUri = result.Type.Context.Meta.Documentation.Url.Trim(),
                        };
                    }
                    else
                    {
                        var position = new Position(token.Line - 1, token.Column - 1);
                        link = new LocationLink
                        {
                            TargetUri = gmProjectService.GetDocumentPath(token.Resource),
                            TargetRange = new Range(position.Line, position.Character,
                                position.Line, position.Character + result.Identifier.Length),
                        };
                    }
                }

                return LocationOrLocationLinks.From(link);
            }

            return EmptyLinks;
        }

        /// <summary>
        /// Registers definition support for *.gml files only.
        /// </summary>
        protected override DefinitionRegistrationOptions CreateRegistrationOptions(DefinitionCapability capability, ClientCapabilities clientCapabilities)
        {
            return new DefinitionRegistrationOptions()
            {
                DocumentSelector = new TextDocumentSelector(
                    new TextDocumentFilter()
                    {
                        Pattern = "**/*.gml",
                    }
                ),
            };
        }
    }
}
