using System.IO.Pipelines;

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
			.WithOutput(output));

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
