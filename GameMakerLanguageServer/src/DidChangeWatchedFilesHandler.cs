/*
 * Asks the client to watch .gml files and forwards each reported file event to FeatherService2 by
 * URI.
 */
using GameMakerLanguageServer;
using MediatR;
using OmniSharp.Extensions.LanguageServer.Protocol.Client.Capabilities;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using OmniSharp.Extensions.LanguageServer.Protocol.Workspace;
using System.Threading;
using System.Threading.Tasks;

namespace GameMakerLanguageServer
{
    class DidChangeWatchedFilesHandler : DidChangeWatchedFilesHandlerBase
    {
        FeatherService2 feather;

        public DidChangeWatchedFilesHandler(FeatherService2 feather)
        {
            this.feather = feather;
        }

        public override Task<Unit> Handle(DidChangeWatchedFilesParams request, CancellationToken cancellationToken)
        {
            // A batch may hold several changes, and each one is forwarded in order. Only the URI
            // is passed, so the service is not told whether the file was created, changed or
            // deleted.
            foreach (var change in request.Changes)
            {
                feather.HandleFileChange(change.Uri.ToUri());

            }
            return Unit.Task;
        }

        protected override DidChangeWatchedFilesRegistrationOptions CreateRegistrationOptions(DidChangeWatchedFilesCapability capability, ClientCapabilities clientCapabilities) =>
        new DidChangeWatchedFilesRegistrationOptions()
        {
            Watchers = new Container<FileSystemWatcher>(
                new FileSystemWatcher()
                {
                    GlobPattern = "**/*.gml",
                    Kind = WatchKind.Create | WatchKind.Change | WatchKind.Delete,
                }
            )
        };
    }
}
