using System;
using System.IO;
using System.IO.Pipelines;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.DependencyInjection;

using OmniSharp.Extensions.LanguageServer.Server;

namespace GameMakerLanguageServer;

/// <summary>
/// Implements the GML language server.
/// </summary>
public sealed class GmlServer
{
    /// <summary>
    /// The underlying language server.
    /// </summary>
    private LanguageServer server;

    /// <summary>
    /// The stream the server writes results to.
    /// </summary>
    public Stream ClientOut { get; private set; }

    /// <summary>
    /// The stream the server is fed input from.
    /// </summary>
    public Stream ServerIn { get; private set; }

    /// <summary>
    /// Initializes the language server.
    /// </summary>
    public void Initialize()
    {
        // Initialize may run only once; a second call throws instead of replacing the running
        // server.
        if (server is not null)
        {
            throw new InvalidOperationException();
        }

        PipeOptions serverOptions = new(useSynchronizationContext: true);
        // Two pipes cross over: the server reads serverPipe and writes clientPipe, so the host
        // writes ServerIn and reads ClientOut.
        Pipe clientPipe = new(serverOptions);
        Pipe serverPipe = new(serverOptions);

        server = LanguageServer.PreInit(options => options
            .WithInput(serverPipe.Reader)
            .WithOutput(clientPipe.Writer)
            .WithHandler<TextDocumentHandler>()
            .WithHandler<HoverHandler>()
            .WithHandler<SemanticTokensHandler>()
            .WithServices(x => x.AddSingleton<FeatherAnalyzer>(_ => new())));

        // Initialization is abandoned if the client handshake does not finish within 30 seconds.
        CancellationTokenSource source = new();
        source.CancelAfter(TimeSpan.FromSeconds(30));
        server.Initialize(source.Token);

        // Streams are exposed only after initialization, so both stay null until Initialize
        // returns.
        ClientOut = clientPipe.Reader.AsStream(false);
        ServerIn = serverPipe.Writer.AsStream(false);
    }

    /// <summary>
    /// Waits until the language server exits.
    /// </summary>
    public Task WaitForExitAsync()
    {
        // Calling this before Initialize throws.
        if (server is null)
        {
            throw new InvalidOperationException();
        }

        return server.WaitForExit;
    }

    /// <summary>
    /// Forcefully shuts down the language server.
    /// </summary>
    public void ForcefulShutdown()
    {
        server.ForcefulShutdown();
    }
}
