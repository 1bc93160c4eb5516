/*
 * Keeps the project service's copy of each open GML document in step with the editor's open,
 * change and close notifications, and sends Feather's diagnostics back to the client. Every
 * notification handler first waits for Feather to finish initializing and for the project to
 * finish loading, so no document is touched while the project is still being built. A change
 * reaches Feather only when the URI resolves to a project resource that has a parse context.
 * Diagnostics go the other way: Feather raises an event, and the handler forwards it as a publish
 * request.
 */
using System;
using System.Diagnostics.CodeAnalysis;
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

using DalroMex.Feather;

using SolbeTec.Resources;

namespace GameMakerLanguageServer.Handlers;

#pragma warning disable CS0612
public sealed class TextDocumentHandler : TextDocumentSyncHandlerBase
{
    private readonly GMProjectService gmProjectService;
    private readonly FeatherService feather;

    private readonly ILanguageServerConfiguration config;
    private readonly ILanguageServerFacade facade;

    public TextDocumentHandler(GMProjectService gmProjectService, FeatherService feather, ILanguageServerConfiguration config, ILanguageServerFacade facade)
    {
        this.gmProjectService = gmProjectService;
        this.feather = feather;

        this.config = config;
        this.facade = facade;

        // Subscribing in the constructor means diagnostics are published from Feather's event, not
        // from any request handler here.
        feather.OnProjectDiagnostics += PublishDiagnostics;
    }

    public override async Task<Unit> Handle(DidOpenTextDocumentParams notification, CancellationToken token)
    {
        // Wait for Language Server to Work!
        await feather.AsyncWaitForInitialization(token).ConfigureAwait(false);
        // Waiting for the project to load, not just for initialization, keeps documents opened at
        // startup from racing the project load.
        await feather.AsyncWaitForProjectLoaded(token).ConfigureAwait(false);

        DocumentUri uri = notification.TextDocument.Uri;
        // The full text given at open is stored, so later lookups do not need to read the file
        // from disk.
        gmProjectService.OpenDocument(uri, notification.TextDocument.Text);

        return Unit.Value;
    }
    public override async Task<Unit> Handle(DidCloseTextDocumentParams notification, CancellationToken token)
    {
        // Wait for Language Server to Work!
        await feather.AsyncWaitForInitialization(token).ConfigureAwait(false);
        await feather.AsyncWaitForProjectLoaded(token).ConfigureAwait(false);

        DocumentUri uri = notification.TextDocument.Uri;
        gmProjectService.CloseDocument(uri);

        // If a per-document configuration scope was made for this URI, closing the document
        // disposes it.
        if (config.TryGetScopedConfiguration(uri, out var s))
        {
            s.Dispose();
        }
        return Unit.Value;
    }
    public override async Task<Unit> Handle(DidChangeTextDocumentParams notification, CancellationToken token)
    {
        // Wait for Language Server to Work!
        await feather.AsyncWaitForInitialization(token).ConfigureAwait(false);
        await feather.AsyncWaitForProjectLoaded(token).ConfigureAwait(false);

        DocumentUri uri = notification.TextDocument.Uri;
        // Null for files the project service cannot map to a resource, such as files outside any
        // loaded workspace, and those changes are ignored.
        ResourceBase? resource = gmProjectService.ResolveResourceViaUri(uri);

        // only
        // 1) when resource has valid URI lookup in LS
        // 2) It's not an out of "workspace" file
        if (resource != null)
        {
            gmProjectService.UpdateDocument(resource, notification.ContentChanges);
            // The context lookup comes after UpdateDocument, so a reparse sees the new text.
            ResourceContext context = feather.Project.Contexts[resource];
            // A resource without a parse context is updated but not reparsed.
            if (context != null)
            {
                // For file saves we may want to run a *full* parse at that time, and run this.
                feather.ParseContext(context);
            }
        }
        return Unit.Value;
    }

    public override async Task<Unit> Handle(DidSaveTextDocumentParams notification, CancellationToken token)
    {
        // Wait for Language Server to Work!
        await feather.AsyncWaitForInitialization(token).ConfigureAwait(false);
        await feather.AsyncWaitForProjectLoaded(token).ConfigureAwait(false);

        // Saving only waits for readiness; the saved text is handled through change notifications
        // instead.
        return Unit.Value;
    }
    public override TextDocumentAttributes GetTextDocumentAttributes(DocumentUri uri)
    {
        // Every document this handler serves is tagged with the language id "gml".
        return new TextDocumentAttributes(uri, "gml");
    }

    /// <summary>
    /// With Full sync, each change notification carries the whole document text, not ranged edits;
    /// the selector limits sync to files ending in .gml.
    /// </summary>
    protected override TextDocumentSyncRegistrationOptions CreateRegistrationOptions(
        TextSynchronizationCapability capability,
        ClientCapabilities clientCapabilities) => new TextDocumentSyncRegistrationOptions()
        {
            DocumentSelector = new TextDocumentSelector(
                new TextDocumentFilter()
                {
                    Pattern = "**/*.gml"
                }
            ),
            Change = TextDocumentSyncKind.Full,
            Save = new SaveOptions()
            {
                IncludeText = true
            }
        };

    /// <summary>
    /// Publishes the diagnostics of a document.
    /// </summary>
    private void PublishDiagnostics(DiagnosticUpdateEvent e)
    {
        // Each event's diagnostics replace the client's list for that URI, so an empty list clears
        // earlier diagnostics.
        facade.TextDocument.PublishDiagnostics(new PublishDiagnosticsParams()
        {
            Diagnostics = new Container<Diagnostic>(e.Diagnostics),
            Uri = e.Uri,
        });
    }
}
