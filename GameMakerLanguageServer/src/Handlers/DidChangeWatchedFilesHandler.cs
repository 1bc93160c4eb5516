/*
 * Handles the client's watched-file notifications for GameMaker script files. Registration asks
 * for a single watcher that covers .gml files anywhere in the workspace and reports their
 * creation, change and deletion. Each notification first waits for the Feather service to finish
 * initializing and then answers with an empty result.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using GameMakerLanguageServer.Services;
using MediatR;
using OmniSharp.Extensions.LanguageServer.Protocol;
using OmniSharp.Extensions.LanguageServer.Protocol.Client.Capabilities;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using FileSystemWatcher = OmniSharp.Extensions.LanguageServer.Protocol.Models.FileSystemWatcher;
using OmniSharp.Extensions.LanguageServer.Protocol.Server;
using OmniSharp.Extensions.LanguageServer.Protocol.Server.Capabilities;
using OmniSharp.Extensions.LanguageServer.Protocol.Workspace;

namespace GameMakerLanguageServer.Handlers;

public sealed class DidChangeWatchedFilesHandler : DidChangeWatchedFilesHandlerBase
{
    private readonly GMProjectService gmProjectService;
    private readonly FeatherService feather;
    private readonly ILanguageServerConfiguration config;
    private readonly ILanguageServerFacade facade;

    public DidChangeWatchedFilesHandler(GMProjectService gmProjectService, FeatherService feather, ILanguageServerConfiguration config, ILanguageServerFacade facade)
    {
        this.gmProjectService = gmProjectService;
        this.feather = feather;
        this.config = config;
        this.facade = facade;
    }

    public override async Task<Unit> Handle(DidChangeWatchedFilesParams request, CancellationToken cancellationToken)
    {
        // The handler does not answer until this wait completes, so a notification that arrives
        // while the project is still loading is held here until the load is done.
        await feather.AsyncWaitForInitialization(cancellationToken).ConfigureAwait(false);
        foreach (var i in request.Changes)
        {
        }
        return Unit.Value;
    }

    protected override DidChangeWatchedFilesRegistrationOptions CreateRegistrationOptions(DidChangeWatchedFilesCapability capability, ClientCapabilities clientCapabilities)
    {
        return new()
        {
            Watchers = new[]
            {
                new FileSystemWatcher()
                {
                    // With no base folder, the leading ** lets the pattern match .gml files at any
                    // depth. The three kinds are flags combined into one value, so this one
                    // watcher reports creates, changes and deletes.
                    GlobPattern = "**/*.gml",
                    Kind = WatchKind.Create
                                | WatchKind.Change
                                | WatchKind.Delete,
                }
            }
        };
    }
}
