/*
 * Reacts to the client renaming GameMaker script files. Registration asks the client to send these
 * notifications only for files, not folders, whose paths match .gml with case ignored. Each
 * notification first waits for the Feather service to finish initializing. It then calls the
 * project service's rename handler once for every entry in the request before answering with an
 * empty result.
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

public sealed class DidRenameFileHandler : DidRenameFileHandlerBase
{
    private readonly GMProjectService gmProjectService;
    private readonly FeatherService feather;
    private readonly ILanguageServerConfiguration config;
    private readonly ILanguageServerFacade facade;

    public DidRenameFileHandler(GMProjectService gmProjectService, FeatherService feather, ILanguageServerConfiguration config, ILanguageServerFacade facade)
    {
        this.gmProjectService = gmProjectService;
        this.feather = feather;
        this.config = config;
        this.facade = facade;
    }

    public override async Task<Unit> Handle(DidRenameFileParams request, CancellationToken cancellationToken)
    {
        // The loop runs only after this wait completes, so the rename handler is never called
        // while initialization is still in progress.
        await feather.AsyncWaitForInitialization(cancellationToken).ConfigureAwait(false);
        foreach (var i in request.Files)
        {
            gmProjectService.OnFileRenamed(null, null);
        }
        return Unit.Value;
    }

    protected override DidRenameFileRegistrationOptions CreateRegistrationOptions(FileOperationsWorkspaceClientCapabilities capability, ClientCapabilities clientCapabilities)
    {
        return new()
        {
            Filters = new[]
            {
                new FileOperationFilter()
                {
                    // IgnoreCase lets a name such as Script.GML match as well. Matches = File
                    // keeps folder renames out of the notification.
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
