/*
 * Checks that an LspClient starts a language server and exchanges initialize with it, first
 * against an in-process server on pipes, then against a real server process launched through
 * dotnet. The constructor gives each test instance its own preferences directory before any client
 * exists. Each test awaits initialization under a timeout, checks the state the client derived
 * from the server's reply, and then shuts the client down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipelines;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using OmniSharp.Extensions.LanguageServer.Protocol.Server.Capabilities;
using OmniSharp.Extensions.LanguageServer.Server;
using SolbeTec.TextEditor2;
using Xunit;

namespace SolbeTec.Tests.TextEditor
{
	public class LspClientTests
	{
		/// <summary>The user's preferences, loaded before any editor talks to a server (the client reads the linter's switch).</summary>
		public LspClientTests()
		{
			// A fresh GUID-named directory keeps each test's preferences apart from every other
			// run's.
			string prefs = Path.Combine(Path.GetTempPath(), "lsp-client-prefs-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(prefs);
			SolbeTec.Core.Utils.Preferences.PreferencesManager.Initialise(prefs);
		}

		/// <summary>
		/// Stand-in for a language server's process: a server of the served LSP library on the
		/// other end of two pipes.
		/// </summary>
		sealed class PipeProvider : ILanguageProvider
		{
			/// <summary>
			/// The client writes into m_toServer, which the server reads; the server writes into
			/// m_toClient, which the client reads through ClientOut.
			/// </summary>
			readonly Pipe m_toServer = new Pipe(), m_toClient = new Pipe();
			public Task<LanguageServer> Server;
			public bool ShutdownCalled;

			public Stream ClientOut => m_toClient.Reader.AsStream();
			public Stream ServerIn { get; private set; }
			public LspConfig Config { get; } = new LspConfig { Name = "stand-in", Scopes = new List<string> { "source.gml" } };
			public string RootDir => Path.GetTempPath();
			/// <summary>
			/// This stays false until Initialize assigns Server.
			/// </summary>
			public bool IsRunning => Server != null;
			/// <summary>
			/// Handlers are discarded, so this provider never reports an exit.
			/// </summary>
			public event EventHandler Exited { add { } remove { } }

			public void Initialize()
			{
				// ServerIn is null until Initialize runs, so the client must call Initialize
				// before writing.
				ServerIn = m_toServer.Writer.AsStream();
				Server = LanguageServer.From(o => o
					.WithInput(m_toServer.Reader)
					.WithOutput(m_toClient.Writer)
					.OnInitialized((server, request, response, ct) =>
					{
						// Full sync and the RenameIdentifier experimental flag are the values the
						// first test expects back from the client.
						response.Capabilities.TextDocumentSync = new TextDocumentSync(TextDocumentSyncKind.Full);
						response.Capabilities.Experimental = new Dictionary<string, JToken> { ["RenameIdentifier"] = true };
						return Task.CompletedTask;
					}));
			}

			/// <summary>
			/// Only records the call, so the test can check that the client's shutdown reached the
			/// provider.
			/// </summary>
			public void Shutdown() => ShutdownCalled = true;
			public Task WaitForExitAsync() => Task.CompletedTask;
		}

		[Fact]
		public async Task The_client_starts_its_server_and_exchanges_initialize()
		{
			var provider = new PipeProvider();
			var client = new LspClient(provider);

			// The timeouts make a stalled handshake fail the test instead of hanging it.
			await client.Initialize().WaitAsync(TimeSpan.FromSeconds(20));
			await provider.Server.WaitAsync(TimeSpan.FromSeconds(20));

			Assert.True(client.IsInitialized);
			Assert.Equal(TextDocumentSyncKind.Full, client.ServerSyncKind);
			Assert.True(client.HasCapability("RenameIdentifier"));
			Assert.False(client.HasCapability("InsertJsDoc"));
			Assert.Equal(new[] { "source.gml" }, client.GrammarScopes);

			await client.Shutdown().WaitAsync(TimeSpan.FromSeconds(20));
			Assert.False(client.IsInitialized);
			Assert.True(provider.ShutdownCalled);
		}

		[Fact]
		public async Task The_client_starts_the_language_server_process_and_exchanges_initialize()
		{
			// the configuration as a language's lsp file gives it: the program, and its file among the paths
			var root = new DirectoryInfo(AppContext.BaseDirectory);
			while (!File.Exists(Path.Combine(root.FullName, "SolbeTec.sln"))) root = root.Parent;
			// Takes the configuration folder name from the output path, e.g. bin/Debug/net10.0
			// gives Debug, so the server DLL is looked up in the same configuration.
			string build = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
			var config = new LspConfig
			{
				Name = "gml", Scopes = new List<string> { "source.gml" }, Path = "dotnet", Args = "\"${Path:0}\"",
				Paths = new[] { Path.Combine(root.FullName, "GameMakerLanguageServer", "bin", build, "net10.0", "GameMakerLanguageServer.dll") },
				LogLevel = Microsoft.Extensions.Logging.LogLevel.None,
			};
			// Args contains a ${Path:0} macro, so macro expansion is set up first when it is not
			// ready yet.
			if (!SolbeTec.Core.Utils.MacroExpansion.IsReady())
				SolbeTec.Core.Utils.MacroExpansion.Initialise();
			var provider = new ProcessLanguageServer(config, Path.GetTempPath());
			var client = new LspClient(provider);
			try
			{
				// started from a thread that ends straight after, as the language manager starts the clients after its first
				await Task.Factory.StartNew(client.Initialize, TaskCreationOptions.LongRunning).Unwrap().WaitAsync(TimeSpan.FromSeconds(30));
				Assert.True(provider.IsRunning);
				Assert.True(client.IsInitialized);
			}
			finally
			{
				await client.Shutdown().WaitAsync(TimeSpan.FromSeconds(20));
			}
			// After Shutdown, the process provider must no longer report a running server.
			Assert.False(provider.IsRunning);
		}
	}
}
