/*
 * Loads and unloads projects as the client adds or removes workspace folders. It waits only for
 * Feather to initialize, then starts loading every added folder at once and waits for all of them
 * before it drops the removed folders.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using GameMakerLanguageServer.Services;

using MediatR;

using OmniSharp.Extensions.LanguageServer.Protocol;
using OmniSharp.Extensions.LanguageServer.Protocol.Client.Capabilities;
using OmniSharp.Extensions.LanguageServer.Protocol.Document;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using OmniSharp.Extensions.LanguageServer.Protocol.Server;
using OmniSharp.Extensions.LanguageServer.Protocol.Server.Capabilities;
using OmniSharp.Extensions.LanguageServer.Protocol.Workspace;

namespace GameMakerLanguageServer.Handlers;

#pragma warning disable CS0612
public sealed class WorkspaceChangeHandler : DidChangeWorkspaceFoldersHandlerBase
{
    private readonly GMProjectService gmProjectService;
    private readonly FeatherService feather;

    private readonly ILanguageServerConfiguration config;
    private readonly ILanguageServerFacade facade;

    /// <summary>
    /// The configuration and facade are kept but not used by the code here.
    /// </summary>
    public WorkspaceChangeHandler(GMProjectService gmProjectService, FeatherService feather, ILanguageServerConfiguration config, ILanguageServerFacade facade)
    {
        this.gmProjectService = gmProjectService;
        this.feather = feather;

        this.config = config;
        this.facade = facade;
    }

    /// <summary>
    /// Unlike the document handlers, this one does not wait for a project to load, because adding
    /// workspaces is what loads projects.
    /// </summary>
    public override async Task<Unit> Handle(DidChangeWorkspaceFoldersParams request, CancellationToken cancellationToken)
    {
        // Wait for Language Server to Work!
        // This means we don't try rushing to load a project while feather is busting on other threads with it's own stuff.
        await feather.AsyncWaitForInitialization(cancellationToken).ConfigureAwait(false);

        // One task is started per added folder and WhenAll awaits them together; if any task
        // fails, the whole notification fails before the removals run.
        await Task.WhenAll(
            request.Event.Added.Select(w => gmProjectService.AddWorkspace(w.Uri.ToUri()))
        ).ConfigureAwait(false);

        // Removals run one at a time after all additions finish.
        foreach (WorkspaceFolder w in request.Event.Removed)
        {
            gmProjectService.RemoveWorkspace(w.Uri.ToUri());
        }

        return Unit.Value;
    }
    /// <summary>
    /// Setting Supported tells the client that this server accepts workspace folder change
    /// notifications.
    /// </summary>
    protected override DidChangeWorkspaceFolderRegistrationOptions CreateRegistrationOptions(
        ClientCapabilities clientCapabilities) =>
        new DidChangeWorkspaceFolderRegistrationOptions()
        {
            Supported = true
        };
}
