/*
 * Keeps the loaded GameMaker projects in step with the client's workspace folders. It sends added
 * folders to GMProjectService.AddWorkspace and removed ones to RemoveWorkspace. It advertises
 * workspace-folder support so that the client sends these notifications.
 */
using GameMakerLanguageServer;
using MediatR;
using Microsoft.Extensions.Logging;
using OmniSharp.Extensions.LanguageServer.Protocol.Client.Capabilities;
using OmniSharp.Extensions.LanguageServer.Protocol.Document;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using OmniSharp.Extensions.LanguageServer.Protocol.Workspace;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GameMakerLanguageServer
{
    public class WorkspaceChangeHandler : DidChangeWorkspaceFoldersHandlerBase
    {
        private GMProjectService gmProjectService;
        private readonly DocumentSelector docSelector;


        public WorkspaceChangeHandler(ILogger<CompletionHandler> logger, GMProjectService gmProjectService)
        {
            this.gmProjectService = gmProjectService;
            docSelector = new DocumentSelector(
                new DocumentFilter { Pattern = "**/*.gml" }
            );
        }

        public override async Task<Unit> Handle(DidChangeWorkspaceFoldersParams request, CancellationToken cancellationToken)
        {
            // All added folders are loaded at once, and the handler waits for every load to finish
            // before it handles removals. If any load faults, the exception ends the handler
            // before any removal runs.
            await Task.WhenAll(request.Event.Added.Select(w => gmProjectService.AddWorkspace(w.Uri.ToUri()))).ConfigureAwait(false);

            // Removals run one at a time, without awaiting, after all additions.
            foreach (var folder in request.Event.Removed)
            {
                gmProjectService.RemoveWorkspace(folder.Uri.ToUri());
            }

            return Unit.Value;
        }

        /// <summary>
        /// Supported = true is what tells the client to send workspace-folder change notifications.
        /// </summary>
        protected override DidChangeWorkspaceFolderRegistrationOptions CreateRegistrationOptions(ClientCapabilities clientCapabilities) => new DidChangeWorkspaceFolderRegistrationOptions()
        {
            Supported = true
        };
    }
}
