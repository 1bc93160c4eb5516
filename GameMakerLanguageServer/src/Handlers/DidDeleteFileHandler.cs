/*
 * Passes deleted GameMaker script files on to the project service. Registration asks the client to
 * send these notifications only for files, not folders, whose paths match .gml with case ignored.
 * Each notification waits for the Feather service to finish initializing. It then hands the URI of
 * every deleted file to the project service, one call per file in the order the client listed
 * them.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using GameMakerLanguageServer.Services;
using MediatR;
using OmniSharp.Extensions.LanguageServer.Protocol;
using OmniSharp.Extensions.LanguageServer.Protocol.Client.Capabilities;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using OmniSharp.Extensions.LanguageServer.Protocol.Server;
using OmniSharp.Extensions.LanguageServer.Protocol.Server.Capabilities;
using OmniSharp.Extensions.LanguageServer.Protocol.Workspace;

namespace GameMakerLanguageServer.Handlers;

public sealed class DidDeleteFileHandler : DidDeleteFileHandlerBase
{
    private readonly GMProjectService gmProjectService;
    private readonly FeatherService feather;
    private readonly ILanguageServerConfiguration config;
    private readonly ILanguageServerFacade facade;

    public DidDeleteFileHandler(GMProjectService gmProjectService, FeatherService feather, ILanguageServerConfiguration config, ILanguageServerFacade facade)
    {
        this.gmProjectService = gmProjectService;
        this.feather = feather;
        this.config = config;
        this.facade = facade;
    }

    public override async Task<Unit> Handle(DidDeleteFileParams request, CancellationToken cancellationToken)
    {
        // The loop runs only after this wait completes, so the project service never gets a
        // deleted file while initialization is still in progress.
        await feather.AsyncWaitForInitialization(cancellationToken).ConfigureAwait(false);
        foreach (var i in request.Files)
        {
            gmProjectService.OnFileDeleted(i.Uri);
        }
        return Unit.Value;
    }

    protected override DidDeleteFileRegistrationOptions CreateRegistrationOptions(FileOperationsWorkspaceClientCapabilities capability, ClientCapabilities clientCapabilities)
    {
        return new()
        {
            Filters = new[]
            {
                new FileOperationFilter()
                {
                    // IgnoreCase lets a name such as Script.GML match as well. Matches = File
                    // keeps folder deletions out of the notification.
                    Pattern = new FileOperationPattern()
                    {
                        Glob = "**/*.gml",
                        Matches = FileOperationPatternKind.File,
                        Options = new FileOperationPatternOptions()
                        {
                            IgnoreCase = true
                        }
                    }
                }
            }
        };
    }
}
