/*
 * Takes the client's text sync notifications for .gml files and passes them to FeatherService2,
 * then publishes the diagnostics that service raises. Sync is registered as incremental, so change
 * notifications carry ranged edits that UpdateScriptBuffer applies to the existing buffer. Open
 * creates or replaces the buffer, and close drops it and disposes any configuration scoped to that
 * document. Each call into the service queues a reparse, and the diagnostics it yields come back
 * later through PublishDiagnostics.
 */
using MediatR;
using Microsoft.Extensions.Logging;
using OmniSharp.Extensions.LanguageServer.Protocol;
using OmniSharp.Extensions.LanguageServer.Protocol.Client.Capabilities;
using OmniSharp.Extensions.LanguageServer.Protocol.Document;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using OmniSharp.Extensions.LanguageServer.Protocol.Server;
using OmniSharp.Extensions.LanguageServer.Protocol.Server.Capabilities;

namespace GameMakerLanguageServer;

public class TextDocumentHandler : TextDocumentSyncHandlerBase
{
	/// <summary>
	/// Gets the Text Sync Kind
	/// </summary>
	private TextDocumentSyncKind Change { get; } = TextDocumentSyncKind.Incremental;
	private readonly FeatherService2 feather;
	private readonly ILanguageServerConfiguration config;
	private readonly ILanguageServerFacade facade;

	private readonly DocumentSelector docSelector;

	public TextDocumentHandler(ILogger<TextDocumentHandler> logger, FeatherService2 feather, ILanguageServerConfiguration config, ILanguageServerFacade facade)
	{
		this.config = config;
		this.feather = feather;
		this.facade = facade;
		docSelector = new DocumentSelector(
			// Only dealing with local documents, not untitled ones
			new DocumentFilter()
			{
				Pattern = "**/*.gml",
			}
		);
		// This subscription supplies the handler the service invokes after each context is parsed.
		feather.OnProjectDiagnostics += PublishDiagnostics;
	}

	public override TextDocumentAttributes GetTextDocumentAttributes(DocumentUri uri) =>
		new(uri, "gml");

	public override async Task<Unit> Handle(DidChangeTextDocumentParams notification, CancellationToken token)
	{
		var uri = notification.TextDocument.Uri.ToUri();
		// Ranged edits only apply to a buffer created by an earlier open notification.
		feather.UpdateScriptBuffer(uri, notification.ContentChanges);
		return Unit.Value;
	}

	public override async Task<Unit> Handle(DidOpenTextDocumentParams notification, CancellationToken token)
	{
		var uri = notification.TextDocument.Uri.ToUri();
			var text = notification.TextDocument.Text;
		feather.OpenScriptBuffer(uri, text);
		return Unit.Value;
	}

	public override async Task<Unit> Handle(DidCloseTextDocumentParams notification, CancellationToken token)
	{
		var docUri = notification.TextDocument.Uri;
		feather.DeleteScriptBuffer(docUri.ToUri());

		// Disposes any configuration scoped to the closed document along with its buffer.
		if (config.TryGetScopedConfiguration(docUri, out var existing))
		{
			existing.Dispose();
		}

		return Unit.Value;
	}

	/// <summary>
	/// Saving triggers nothing; the change and open notifications already keep the buffer current.
	/// </summary>
	public override Task<Unit> Handle(DidSaveTextDocumentParams notification, CancellationToken token)
	{
		return Unit.Task;
	}

	protected override TextDocumentSyncRegistrationOptions CreateRegistrationOptions(
		SynchronizationCapability capability, ClientCapabilities clientCapabilities) =>
		new()
		{
			DocumentSelector = docSelector,
			Change = Change,
			Save = new SaveOptions() { IncludeText = true }
		};

	/// <summary>
	/// Replaces all diagnostics the client shows for that URI with the list from the event.
	/// </summary>
	private void PublishDiagnostics(DiagnosticUpdateEvent e)
	{
		facade.TextDocument.PublishDiagnostics(new PublishDiagnosticsParams()
		{
			Diagnostics = e.Diagnostics,
			Uri = e.Uri
		});
	}
}
