using System.IO.Pipelines;

using GameMakerLanguageServer.Handlers;
using GameMakerLanguageServer.Services;
using Microsoft.Extensions.DependencyInjection;
using OmniSharp.Extensions.LanguageServer.Server;

namespace GameMakerLanguageServer;

/// <summary>
/// The GML language server as the program runs it: LSP over the given input and output, started
/// at construction; the client's initialize request completes its start-up.
/// </summary>
public sealed class GmlLanguageServer
{
	/// <summary>
	/// The underlying language server.
	/// </summary>
	private readonly LanguageServer server;

	/// <summary>
	/// Completes once the client's initialize request has been answered.
	/// </summary>
	private readonly Task initialized;

	public GmlLanguageServer(PipeReader input, PipeWriter output)
	{
		server = LanguageServer.PreInit(options => options
			.WithInput(input)
			.WithOutput(output)
			.WithServices(services => services
				.AddSingleton<GMProjectService>()
				.AddSingleton<FeatherService>()
				.AddSingleton<LanguageService>()
				.AddSingleton<CompletionHandler>())
			.WithHandler<TextDocumentHandler>()
			.WithHandler<ConfigurationHandler>()
			.WithHandler<WorkspaceChangeHandler>()
			.WithHandler<DidChangeWatchedFilesHandler>()
			.WithHandler<DidCreateFileHandler>()
			.WithHandler<DidDeleteFileHandler>()
			.WithHandler<DidRenameFileHandler>()
			.WithHandler<CompletionHandler>()
			.WithHandler<HoverHandler>()
			.WithHandler<DefinitionHandler>()
			.WithHandler<RenameHandler>()
			.WithHandler<CodeActionHandler>()
			.WithHandler<ExecuteCommandHandler>()
			.WithHandler<DocumentSymbolHandler>()
			.WithHandler<WorkspaceSymbolsHandler>()
			.WithHandler<FoldingRangeHandler>()
			.WithHandler<SemanticTokensHandler>()
			// Feather subscribes to the project service's events, so it starts first; the project
			// named by the workspace folders is then loaded.
			.OnInitialize(async (languageServer, request, cancellationToken) =>
			{
				languageServer.GetRequiredService<FeatherService>().Initialize(languageServer, ClientConfiguration.FromWire(request));
				await languageServer.GetRequiredService<GMProjectService>().Initialize(languageServer, request);
			}));

		initialized = server.Initialize(CancellationToken.None);
	}

	/// <summary>
	/// Waits until the client has shut the server down and told it to exit.
	/// </summary>
	public async Task WaitForExitAsync()
	{
		await initialized;
		await server.WaitForExit;
	}
}
