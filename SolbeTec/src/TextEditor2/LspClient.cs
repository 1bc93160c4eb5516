/*
 * Every request takes a new id, parks a completion source in m_pending and is written under
 * m_writeLock. The background ReadLoop started by Initialize parses each framed reply, and
 * Dispatch completes the matching source. Typed requests convert the result token with the shared
 * serializer, and a missing or JSON null result becomes default. Documents are tracked by path,
 * with a version that starts at 1 on open and rises on each change. Initialize must run before any
 * request, since it starts the reader and fills Capabilities, which several methods consult.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OmniSharp.Extensions.LanguageServer.Protocol;
using OmniSharp.Extensions.LanguageServer.Protocol.Client.Capabilities;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using OmniSharp.Extensions.LanguageServer.Protocol.Serialization;
using OmniSharp.Extensions.LanguageServer.Protocol.Server.Capabilities;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.TextEditor2.TextMate;

namespace SolbeTec.TextEditor2
{
	/// <summary>
	/// Talks JSON-RPC (LSP framing: a Content-Length header, then the body) to the server a
	/// language provider starts. Requests wait for the answer with their id; requests the server
	/// makes are answered with a null result; published diagnostics are handed to the language manager
	/// on the main thread, other notifications are dropped.
	/// </summary>
	public sealed partial class LspClient
	{
		readonly ILanguageProvider m_provider;
		/// <summary>
		/// Maps each request id to the source its caller awaits; Dispatch removes and completes
		/// entries, and Shutdown cancels whatever is left.
		/// </summary>
		readonly ConcurrentDictionary<long, TaskCompletionSource<JToken>> m_pending = new ConcurrentDictionary<long, TaskCompletionSource<JToken>>();
		/// <summary>
		/// Holds the last version sent for each tracked path, used to number didChange
		/// notifications.
		/// </summary>
		readonly Dictionary<string, int> m_versions = new Dictionary<string, int>();
		/// <summary>
		/// Serialises writes, so the header and body of one message are never split by another
		/// message's bytes.
		/// </summary>
		readonly SemaphoreSlim m_writeLock = new SemaphoreSlim(1, 1);
		/// <summary>
		/// One serializer is used for both sending and reading, so the LSP model types map to the
		/// protocol's wire names.
		/// </summary>
		readonly JsonSerializer m_serializer = new LspSerializer(ClientVersion.Lsp3).JsonSerializer;
		/// <summary>
		/// Raised with Interlocked.Increment, so ids start at 1 and stay unique across threads.
		/// </summary>
		long m_nextId;
		/// <summary>
		/// Lets Provider_Exited tell a requested stop from an unexpected exit.
		/// </summary>
		bool m_shuttingDown;

		public WeakEvent<Action<LspClient>> OnUnexpectedExit { get; } = new WeakEvent<Action<LspClient>>();

		public LspConfig LspConfig => m_provider.Config;
		public string ProviderRootDir => m_provider.RootDir;
		/// <summary>
		/// Empty, never null, when the provider has no config or no scopes.
		/// </summary>
		public IReadOnlyList<string> GrammarScopes => (IReadOnlyList<string>)m_provider.Config?.Scopes ?? Array.Empty<string>();
		public bool IsInitialized { get; private set; }
		public ServerCapabilities Capabilities { get; private set; }
		public WorkspaceFolder OpenWorkspace { get; private set; }

		public TextDocumentSyncKind ServerSyncKind
		{
			get
			{
				var sync = Capabilities?.TextDocumentSync;
				if (sync == null)
					return TextDocumentSyncKind.None;
				// The sync setting may come as options or as a bare kind; with options, their
				// change kind is used.
				return sync.HasOptions ? sync.Options.Change : sync.Kind;
			}
		}

		public LspClient(ILanguageProvider provider)
		{
			m_provider = provider;
		}

		/// <summary>
		/// Starts the server and runs the initialize handshake (initialize, then initialized).
		/// </summary>
		public async Task Initialize()
		{
			// Cleared so that, after an earlier Shutdown, an exit of the newly started server
			// raises OnUnexpectedExit again.
			m_shuttingDown = false;
			m_provider.Initialize();
			m_provider.Exited += Provider_Exited;
			// The reader must be running before the first request, or the initialize reply would
			// never be received; its task is not awaited.
			_ = Task.Run(ReadLoop);

			// The workspace is the provider's root directory, or the process's current directory
			// when there is none.
			OpenWorkspace = new WorkspaceFolder { Name = LspConfig?.Name ?? "", Uri = DocumentUri.FromFileSystemPath(ProviderRootDir ?? Directory.GetCurrentDirectory()) };
			var initialize = new InitializeParams
			{
				ProcessId = Environment.ProcessId,
				RootUri = OpenWorkspace.Uri,
				// the token types and modifiers the server's legend takes (without them it offers no semantic tokens)
				Capabilities = new ClientCapabilities { TextDocument = new TextDocumentClientCapabilities { SemanticTokens = new SemanticTokensCapability { TokenTypes = new Container<SemanticTokenType>(SemanticTokenType.Defaults), TokenModifiers = new Container<SemanticTokenModifier>(SemanticTokenModifier.Defaults) } } },
				WorkspaceFolders = new Container<WorkspaceFolder>(OpenWorkspace),
				// the linter on or off, as the user chose for code editor 2
				InitializationOptions = new JObject { ["Feather"] = new JObject { ["Enabled"] = PreferencesManager.Get<bool>("cloud.Feather Settings.Enabled", true) } },
			};
			JToken result = await Request("initialize", initialize).ConfigureAwait(false);
			// A reply without capabilities still leaves a non-null, empty ServerCapabilities, so
			// the checks elsewhere see no features instead of failing.
			Capabilities = result?["capabilities"]?.ToObject<ServerCapabilities>(m_serializer) ?? new ServerCapabilities();
			await Notify("initialized", new InitializedParams()).ConfigureAwait(false);
			// Set only after initialized is sent; Shutdown reads it to decide whether to talk to
			// the server at all.
			IsInitialized = true;
		}

		/// <summary>
		/// Asks the server to shut down and exit, then stops the provider.
		/// </summary>
		public async Task Shutdown()
		{
			m_shuttingDown = true;
			try
			{
				if (IsInitialized)
				{
					// The shutdown reply is awaited for at most 2 seconds. A timeout or an LSP
					// error lands in the catch and is only logged, and in that case the exit
					// notification is not sent.
					await Request("shutdown", null).WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
					await Notify("exit", null).ConfigureAwait(false);
				}
			}
			catch (Exception e)
			{
				Log.WriteLine(eLog.Developer, "LSP shutdown - " + e.Message);
			}
			IsInitialized = false;
			// Unsubscribed before the provider stops, so the stop never reaches Provider_Exited.
			m_provider.Exited -= Provider_Exited;
			m_provider.Shutdown();
			// Callers still waiting get a cancellation instead of waiting forever for replies the
			// reader will no longer deliver.
			foreach (var pending in m_pending.Values)
				pending.TrySetCanceled();
			m_pending.Clear();
		}

		public Task WaitForExitAsync() => m_provider.WaitForExitAsync();

		/// <summary>
		/// A capability the server lists among its experimental ones (the server's serializer may
		/// camel-case the names, so case is ignored).
		/// </summary>
		public bool HasCapability(string name) => Capabilities?.Experimental?.Keys.Any(key => string.Equals(key, name, StringComparison.OrdinalIgnoreCase)) == true;

		/// <summary>
		/// This is an exact, case-sensitive match against the commands the server listed.
		/// </summary>
		public bool HasCommand(string command) => Capabilities?.ExecuteCommandProvider?.Commands?.Contains(command) == true;

		public void OpenDocument(string path, string text, string languageId)
		{
			// Opening resets the version to 1, even for a path that was already tracked.
			m_versions[path] = 1;
			// The send is fire and forget: the returned task is discarded, so a failed write is
			// not seen here.
			_ = Notify("textDocument/didOpen", new DidOpenTextDocumentParams
			{
				TextDocument = new TextDocumentItem { Uri = DocumentUri.FromFileSystemPath(path), LanguageId = languageId, Version = 1, Text = text },
			});
		}

		/// <summary>
		/// A start line of -1 sends the whole text; otherwise the range is replaced by text.
		/// </summary>
		public void ChangeDocument(string path, int startLine, int startColumn, int endLine, int endColumn, string text)
		{
			// An untracked path reads as 0 and so sends version 1, while a path opened at 1 sends
			// 2 on its first change.
			m_versions.TryGetValue(path, out int version);
			m_versions[path] = ++version;
			// Without a range, the server takes the text as the document's full new content.
			var change = startLine < 0
				? new TextDocumentContentChangeEvent { Text = text }
				: new TextDocumentContentChangeEvent { Text = text, Range = new OmniSharp.Extensions.LanguageServer.Protocol.Models.Range(startLine, startColumn, endLine, endColumn) };
			_ = Notify("textDocument/didChange", new DidChangeTextDocumentParams
			{
				TextDocument = new OptionalVersionedTextDocumentIdentifier { Uri = DocumentUri.FromFileSystemPath(path), Version = version },
				ContentChanges = new Container<TextDocumentContentChangeEvent>(change),
			});
		}

		public void CloseDocument(string path)
		{
			// Dropping the entry means a later change for this path starts again from version 1.
			m_versions.Remove(path);
			_ = Notify("textDocument/didClose", new DidCloseTextDocumentParams { TextDocument = new TextDocumentIdentifier(DocumentUri.FromFileSystemPath(path)) });
		}

		public Task<Container<FoldingRange>> AsyncRequestFoldingRange(string path, CancellationToken cancel)
			=> Request<Container<FoldingRange>>("textDocument/foldingRange", new FoldingRangeRequestParam { TextDocument = Document(path) }, cancel);

		public Task<Container<SymbolInformationOrDocumentSymbol>> AsyncRequestDocumentSymbols(string path, CancellationToken cancel)
			=> Request<Container<SymbolInformationOrDocumentSymbol>>("textDocument/documentSymbol", new DocumentSymbolParams { TextDocument = Document(path) }, cancel);

		/// <summary>
		/// Formatting always asks for tabs with a width of 4.
		/// </summary>
		public Task<TextEditContainer> AsyncRequestDocumentFormatting(string path)
			=> Request<TextEditContainer>("textDocument/formatting", new DocumentFormattingParams { TextDocument = Document(path), Options = new FormattingOptions { TabSize = 4, InsertSpaces = false } }, CancellationToken.None);

		public Task<Hover> AsyncRequestHover(string path, int line, int column, CancellationToken cancel)
			=> Request<Hover>("textDocument/hover", new HoverParams { TextDocument = Document(path), Position = new Position(line, column) }, cancel);

		/// <summary>
		/// The first place the server names, or null.
		/// </summary>
		public async Task<DocumentDefinitionLink> AsyncRequestDefinition(string path, int line, int column)
		{
			var found = await Request<LocationOrLocationLinks>("textDocument/definition", new DefinitionParams { TextDocument = Document(path), Position = new Position(line, column) }, CancellationToken.None).ConfigureAwait(false);
			var first = found?.FirstOrDefault();
			if (first == null)
				return null;
			// A plain Location gives its range, and a LocationLink gives its selection range.
			// Either way, only the start line and the start and end columns are kept.
			if (first.IsLocation)
				return new DocumentDefinitionLink(first.Location.Uri.GetFileSystemPath(), first.Location.Range.Start.Line, first.Location.Range.Start.Character, first.Location.Range.End.Character);
			var link = first.LocationLink;
			return new DocumentDefinitionLink(link.TargetUri.GetFileSystemPath(), link.TargetSelectionRange.Start.Line, link.TargetSelectionRange.Start.Character, link.TargetSelectionRange.End.Character);
		}

		/// <summary>
		/// With retrigger, the request asks for more items from an incomplete list; otherwise it
		/// counts as explicitly invoked.
		/// </summary>
		public Task<CompletionList> AsyncRequestCodeCompletion(string path, int line, int column, string word = null, bool retrigger = false, CancellationToken cancel = default)
			=> Request<CompletionList>("textDocument/completion", new CompletionParams
			{
				TextDocument = Document(path),
				Position = new Position(line, column),
				Context = new CompletionContext { TriggerKind = retrigger ? CompletionTriggerKind.TriggerForIncompleteCompletions : CompletionTriggerKind.Invoked },
			}, cancel);

		/// <summary>
		/// Asks the server to fill in the rest of a completion item (its detail and documentation).
		/// </summary>
		public Task<CompletionItem> ResolveCompletionItem(CompletionItem item)
			=> Request<CompletionItem>("completionItem/resolve", item, CancellationToken.None);

		public Task<WorkspaceEdit> AsyncRequestRenameIdentifier(string path, int line, int column, string newName)
			=> Request<WorkspaceEdit>("textDocument/rename", new RenameParams { TextDocument = Document(path), Position = new Position(line, column), NewName = newName }, CancellationToken.None);

		public async Task<IEnumerable<SymbolInformation>> AsyncRequestWorkspaceSymbols(string query)
		{
			var found = await Request<Container<SymbolInformation>>("workspace/symbol", new WorkspaceSymbolParams { Query = query }, CancellationToken.None).ConfigureAwait(false);
			// A null answer becomes an empty sequence, never null.
			return (IEnumerable<SymbolInformation>)found ?? Array.Empty<SymbolInformation>();
		}

		public Task ExecuteCommand(Command command)
		{
			if (command == null)
				return Task.CompletedTask;
			return Request<JToken>("workspace/executeCommand", new ExecuteCommandParams { Command = command.Name, Arguments = command.Arguments }, CancellationToken.None);
		}

		public async Task<IReadOnlyList<TmTokenLine>> AsyncRequestTokensFull(string path, CancellationToken cancel)
		{
			var tokens = await Request<SemanticTokens>("textDocument/semanticTokens/full", new SemanticTokensParams { TextDocument = Document(path) }, cancel).ConfigureAwait(false);
			return ToTokenLines(tokens, 0);
		}

		public async Task<IReadOnlyList<TmTokenLine>> AsyncRequestTokensRange(string path, int fromLine, int toLine, CancellationToken cancel)
		{
			var tokens = await Request<SemanticTokens>("textDocument/semanticTokens/range", new SemanticTokensRangeParams
			{
				TextDocument = Document(path),
				Range = new OmniSharp.Extensions.LanguageServer.Protocol.Models.Range(fromLine, 0, toLine, 0),
			}, cancel).ConfigureAwait(false);
			// Range results count from fromLine, so the first entry of the returned list is that
			// line.
			return ToTokenLines(tokens, fromLine);
		}

		/// <summary>
		/// Decodes the server's relative token data (line delta, start delta, length, type,
		/// modifiers) into one token line per document line from firstLine on; a token's scope is
		/// the root, its type's name from the legend and then its modifiers' names.
		/// </summary>
		IReadOnlyList<TmTokenLine> ToTokenLines(SemanticTokens tokens, int firstLine)
		{
			if (tokens == null)
				return null;
			var legend = Capabilities?.SemanticTokensProvider?.Legend;
			var types = legend?.TokenTypes?.Select(t => t.ToString()).ToList() ?? new List<string>();
			var modifiers = legend?.TokenModifiers?.Select(t => t.ToString()).ToList() ?? new List<string>();
			var lines = new List<TmTokenLine>();
			var data = tokens.Data;
			int line = firstLine, start = 0;
			// Entries come in groups of five, and a trailing incomplete group is ignored.
			for (int i = 0; i + 4 < data.Length; i += 5)
			{
				// The start delta is relative to the previous token only on the same line; on a
				// new line it counts from column 0.
				if (data[i] != 0)
					start = 0;
				line += data[i];
				start += data[i + 1];
				while (lines.Count <= line - firstLine)
					lines.Add(new TmTokenLine());
				// The root scope is the config's first scope, or source; a type index past the
				// legend puts null in the scope list.
				var scope = new List<string> { LspConfig?.Scopes?.FirstOrDefault() ?? "source", data[i + 3] < types.Count ? types[data[i + 3]] : null };
				for (int bit = 0; bit < modifiers.Count; bit++)
					if ((data[i + 4] & (1 << bit)) != 0)
						scope.Add(modifiers[bit]);
				lines[line - firstLine].Add(new TmToken { StartIndex = start, EndIndex = start + data[i + 2], Scope = scope });
			}
			return lines;
		}

		static TextDocumentIdentifier Document(string path) => new TextDocumentIdentifier(DocumentUri.FromFileSystemPath(path));

		async Task<T> Request<T>(string method, object parameters, CancellationToken cancel)
		{
			// The token ends only this wait: no cancel message reaches the server, and a late
			// answer is still removed from m_pending by Dispatch.
			JToken result = await Request(method, parameters).WaitAsync(cancel).ConfigureAwait(false);
			return result == null || result.Type == JTokenType.Null ? default : result.ToObject<T>(m_serializer);
		}

		void Provider_Exited(object sender, EventArgs e)
		{
			// Any exit leaves the client uninitialized, but the event fires only when Shutdown did
			// not ask for the exit.
			IsInitialized = false;
			if (!m_shuttingDown)
				OnUnexpectedExit.Throw(this);
		}

		async Task<JToken> Request(string method, object parameters)
		{
			long id = Interlocked.Increment(ref m_nextId);
			// Continuations run asynchronously, so completing this source from Dispatch never runs
			// the caller's code on the reader's thread, where it would stall reading.
			var answer = new TaskCompletionSource<JToken>(TaskCreationOptions.RunContinuationsAsynchronously);
			// Registered before sending, so even a fast reply always finds its entry.
			m_pending[id] = answer;
			var message = new JObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method };
			// Null parameters leave out params altogether, as the shutdown request does.
			if (parameters != null)
				message["params"] = JToken.FromObject(parameters, m_serializer);
			await Send(message).ConfigureAwait(false);
			return await answer.Task.ConfigureAwait(false);
		}

		Task Notify(string method, object parameters)
		{
			var message = new JObject { ["jsonrpc"] = "2.0", ["method"] = method };
			if (parameters != null)
				message["params"] = JToken.FromObject(parameters, m_serializer);
			return Send(message);
		}

		async Task Send(JObject message)
		{
			// Content-Length counts UTF-8 bytes, not characters: a body of 9 characters containing
			// one é is 10 bytes.
			byte[] body = Encoding.UTF8.GetBytes(message.ToString(Formatting.None));
			byte[] header = Encoding.ASCII.GetBytes($"Content-Length: {body.Length}\r\n\r\n");
			Stream stream = m_provider.ServerIn;
			await m_writeLock.WaitAsync().ConfigureAwait(false);
			try
			{
				await stream.WriteAsync(header).ConfigureAwait(false);
				await stream.WriteAsync(body).ConfigureAwait(false);
				await stream.FlushAsync().ConfigureAwait(false);
			}
			finally
			{
				m_writeLock.Release();
			}
		}

		async Task ReadLoop()
		{
			Stream stream = m_provider.ClientOut;
			try
			{
				// A closed or broken stream ends reading without an error; requests still pending
				// stay so until they are cancelled or Shutdown clears them.
				while (true)
				{
					int length = -1;
					string line;
					// Header lines are read up to the blank line that ends the header; null means
					// the stream ended, which stops the loop quietly.
					while ((line = await ReadHeaderLine(stream).ConfigureAwait(false)) != "")
					{
						if (line == null)
							return;
						if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
							length = int.Parse(line.Substring(15).Trim());
					}
					byte[] body = new byte[length];
					// Exactly length bytes are read, so the next read starts at the next message's
					// header.
					await stream.ReadExactlyAsync(body).ConfigureAwait(false);
					Dispatch(JObject.Parse(Encoding.UTF8.GetString(body)));
				}
			}
			catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is EndOfStreamException)
			{
			}
		}

		void Dispatch(JObject message)
		{
			// A method field marks a message from the server: with an id it is a request, and
			// without one it is a notification.
			JToken id = message["id"];
			if (message["method"] != null)
			{
				// A request from the server: answered with a null result.
				if (id != null)
					_ = Send(new JObject { ["jsonrpc"] = "2.0", ["id"] = id.DeepClone(), ["result"] = JValue.CreateNull() });
				else if ((string)message["method"] == "textDocument/publishDiagnostics")
				{
					// Diagnostics are converted here on the reader's thread, then handed to the
					// language manager later on the main thread.
					var published = message["params"].ToObject<PublishDiagnosticsParams>(m_serializer);
					string file = published.Uri.GetFileSystemPath();
					GUI.WindowManager.DoLaterOnMainThread(() => LanguageManager.DispatchPublishDiagnostics(file, published.Diagnostics.Select(d => new DocumentDiagnostic(d, file)).ToList()));
				}
				return;
			}
			// Replies without an id, or with an id no longer pending, such as after Shutdown
			// cleared the table, are dropped.
			if (id == null || !m_pending.TryRemove(id.Value<long>(), out var answer))
				return;
			// An error reply faults the caller's task with the server's code and message;
			// otherwise the result token, possibly JSON null, is handed back.
			if (message["error"] is JObject error)
				answer.TrySetException(new InvalidOperationException($"LSP error {error["code"]}: {error["message"]}"));
			else
				answer.TrySetResult(message["result"]);
		}

		static async Task<string> ReadHeaderLine(Stream stream)
		{
			var line = new StringBuilder();
			// Reads one byte at a time, so nothing past the blank header line is taken from the
			// stream before the body read needs it.
			byte[] one = new byte[1];
			while (true)
			{
				if (await stream.ReadAsync(one).ConfigureAwait(false) == 0)
					return null;
				// Each byte becomes a char directly, which is enough for an ASCII header, and a
				// trailing carriage return is trimmed.
				if (one[0] == '\n')
					return line.ToString().TrimEnd('\r');
				line.Append((char)one[0]);
			}
		}
	}
}
