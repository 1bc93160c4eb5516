/*
 * Runs the linter behind the language server and keeps its results current. Initialize wires
 * document activators, settings and providers, and hooks project load and close. Opening a project
 * starts one background thread that drains a queue of contexts to parse, woken by an
 * AutoResetEvent. Editor notifications update in-memory buffers and call HandleFileChange, which
 * queues the affected context; after each context parses, its errors go out through
 * OnProjectDiagnostics. Closing sets Project to null, which ends the thread's loop, and open and
 * close both wait for the old thread to exit before the queue fields are replaced.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using DalroMex.Feather;
using DalroMex.Feather.Config;
using OmniSharp.Extensions.LanguageServer.Protocol;
using OmniSharp.Extensions.LanguageServer.Protocol.Document;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using OmniSharp.Extensions.LanguageServer.Protocol.Server;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using SolbeTec.IDE.WorkSpaces;
using SolbeTec.Parse.Meta;
using GML = DalroMex.Feather.GML;
using MacroExpansion = SolbeTec.Core.Utils.MacroExpansion;
using Range = OmniSharp.Extensions.LanguageServer.Protocol.Models.Range;

namespace GameMakerLanguageServer;

public sealed class FeatherService2 : IFeatherRuntime
{
	private Thread? bgThread;
	private ConcurrentQueue<ResourceContext>? parseQueue;
	private AutoResetEvent? bgSemaphore;
	/// <summary>
	/// Null means no whole-project parse is pending; a value is the mandatory flag later passed to
	/// Project.Parse.
	/// </summary>
	private bool? reparseProject;

	/// <summary>
	/// Text of the documents open in the editor, keyed by resource; the first activator builds a
	/// LiveDocument from it.
	/// </summary>
	private Dictionary<ResourceBase, DocumentBuffer>? documents;
	private ResourceManager? resources;
	private ILanguageServer? languageServer;
	private ClientConfiguration? clientConfig;

	public FeatherProject? Project { get; private set; }
	public FeatherSettings? Settings { get; private set; }

	IFeatherSettings IFeatherRuntime.Settings => Settings!;
	public IFeatherRewriteEngine Rewriter { get; }
		
	public CompletionsProvider? CodeCompletion { get; private set; }
	public TooltipProvider? Tooltips { get; private set; }

	public bool IsEnabled => true;

	public delegate void ProjectLoadedDelegate();
	public event ProjectLoadedDelegate? OnProjectLoaded;

	public delegate void ProjectClosedDelegate();
	public event ProjectClosedDelegate? OnProjectClosed;

	public delegate void ProjectDiagnosticsDelegate(DiagnosticUpdateEvent e);
	public event ProjectDiagnosticsDelegate? OnProjectDiagnostics;
		
	public void Initialize(ILanguageServer server, InitializeParams initializeParams)
	{
		// Every other member dereferences these fields with the null-forgiving operator, so
		// Initialize must run first.
		languageServer = server ?? throw new ArgumentNullException(nameof(server));
		clientConfig = ClientConfiguration.FromWire(initializeParams);
		FeatherRuntime.Initialize(this);
			
		resources = new ResourceManager();
		documents = new Dictionary<ResourceBase, DocumentBuffer>();
			
		// Returns null for a resource with no open buffer; the activator below always builds a
		// BackgroundDocument instead.
		DocumentHandler.AddActivator(r =>
		{
			resources.Register(r);
			if (documents.TryGetValue(r, out var buffer))
			{
				return new LiveDocument(r, buffer);
			}

			return null;
		});
		DocumentHandler.AddActivator(r =>
		{
			resources.Register(r);
			return new BackgroundDocument(r, resources);
		});

		// Settings come from the client configuration before the language spec is synced, since
		// the sync reads the same configuration.
		Settings = FeatherSettings.LoadFromClientConfig(clientConfig);
		SyncLanguageSpecWithRuntime();

		CodeCompletion = new CompletionsProvider(clientConfig);
		Tooltips = new TooltipProvider();

		var projService = server.GetRequiredService<GMProjectService>();
		// Project load and close drive OpenFeatherProject and CloseFeatherProject through the two
		// handlers below.
		projService.OnProjectLoaded.DoEveryTime(IDE_OnProjectLoaded);
		projService.OnProjectClosed.DoEveryTime(IDE_OnProjectClosed);

		// Re-parse entire project when language compatibility is changed
		GML.LanguageSpec.OnSpecChanged += Feather_OnSpecChanged;
	}

	private void SyncLanguageSpecWithRuntime()
	{
		GML.LanguageSpec.SyncLanguageSpecWithRuntime(clientConfig!.RuntimeDirectory, clientConfig.RuntimeVersion, clientConfig.Platforms);
	}

	/// <summary>
	/// Runs on the background thread until Project becomes null. An exception from one pass is
	/// discarded and the loop waits for the next signal.
	/// </summary>
	private void HandleParseQueue()
	{
		while (Project != null)
		{
			try
			{
				// Blocks until ParseProject, ParseContext or DelayUntilBgThreadTerminated calls
				// Set.
				bgSemaphore!.WaitOne();

				// Check for entire project re-parse
				var reparse = reparseProject;
				reparseProject = null;
				// A whole-project parse covers every context, so the individual requests queued so
				// far are dropped.
				if (reparse.HasValue)
				{
					Project.Parse(reparse.Value);
					parseQueue!.Clear();
				}

				// Process individual context parse requests
				while (parseQueue!.TryDequeue(out var context))
				{
					HandleParseQueue_ParseContext(context);
				}
			}
			catch
			{
			}
		}

		// With these fields null, ParseProject and ParseContext do nothing until a new project
		// starts a thread.
		bgThread = null;
		bgSemaphore = null;
		parseQueue = null;
	}

	public async Task ReloadFeatherProject()
	{
		await CloseFeatherProject();
		await OpenFeatherProject();
	}

	private async Task OpenFeatherProject()
	{
		// The old thread must be gone before its queue, event and thread fields are overwritten
		// below.
		await DelayUntilBgThreadTerminated();

		var timer = Stopwatch.StartNew();
		ResourceManager.ProjectDirectory = MacroExpansion.Expand("${project_dir}");
		Project = await FeatherProject.FromCurrentProject();

		if (Project != null)
		{
			// Raised on the background thread after each context parses, sending the container's
			// script path with its current errors.
			Project.OnContextParsed += (rc) =>
			{
				OnProjectDiagnostics!.Invoke(new DiagnosticUpdateEvent(resources!.ResolveScriptPath(rc.Container), GetErrors(rc.Container)));
			};
			Project.OnParseAllComplete += (s) =>
			{
			};
			OnProjectLoaded?.Invoke();

			// Start the background thread
			reparseProject = null;
			// The queue and event exist before the thread starts, because HandleParseQueue
			// dereferences both at once.
			parseQueue = new ConcurrentQueue<ResourceContext>();
			bgSemaphore = new AutoResetEvent(false);
			bgThread = new Thread(HandleParseQueue) { IsBackground = true };
			bgThread.Start();

			timer.Stop();
			// The time covers loading the project, not the background parses that follow.
			StudioConsole.WriteLine("Feather finished analyzing project in {0}ms", timer.ElapsedMilliseconds);
		}
	}

	private async Task CloseFeatherProject()
	{
		if (Project == null)
		{
			return;
		}

		// Clearing Project first makes the loop condition fail as soon as the woken thread
		// finishes its pass.
		ResourceManager.ProjectDirectory = null;
		Project = null;

		await DelayUntilBgThreadTerminated();

		OnProjectClosed?.Invoke();
	}

	/// <summary>
	/// Wait for an existing background thread to stop before allowing execution to continue.
	/// </summary>
	private async Task DelayUntilBgThreadTerminated()
	{
		// Copied to a local because the thread sets bgThread to null as it exits.
		var thread = bgThread;
		if (thread != null && thread.IsAlive)
		{
			// Pending work is cleared so that the wake-up below does no parsing and the thread
			// reaches its loop check quickly.
			reparseProject = null;
			parseQueue?.Clear();
			bgSemaphore?.Set();
			while (thread.IsAlive)
			{
				// Polls once a millisecond until the thread has exited.
				await Task.Delay(1);
			}
		}
	}

	/// <summary>
	/// An async void event handler; if opening fails, the exception is logged and the half-opened
	/// project is closed.
	/// </summary>
	private async void IDE_OnProjectLoaded()
	{
		try
		{
			await OpenFeatherProject();
		}
		catch (Exception ex)
		{
			YYDebug.PrintException("Feather Init Exception", ex);
			await CloseFeatherProject();
		}
	}

	private async void IDE_OnProjectClosed()
	{
		await CloseFeatherProject();
			
	}

	/// <summary>
	/// Event handler for when the language spec changes.
	/// </summary>
	private void Feather_OnSpecChanged(object? sender, EventArgs e)
	{
		ParseProject(true);
	}

	/// <summary>
	/// Marks the project to be parsed. This will cause the project to 
	/// be parse if its not already parsed.
	/// </summary>
	public void ParseProject(bool mandatory)
	{
		// With no project or no running thread, the request is ignored.
		if (Project == null || parseQueue == null)
		{
			return;
		}

		// Passing true forces a parse; the flag is handed unchanged to Project.Parse on the
		// background thread.
		reparseProject = mandatory;
		bgSemaphore!.Set();
	}

	public void ParseContext(ResourceContext context)
	{
		if (context == null)
		{
			throw new ArgumentNullException(nameof(context));
		}

		if (parseQueue == null)
		{
			return;
		}
			
		// Contains scans the queue, so a context that is already waiting is not queued twice.
		if (!parseQueue.Contains(context))
		{
			parseQueue.Enqueue(context);
		}
		bgSemaphore!.Set();
	}

	private void HandleParseQueue_ParseContext(ResourceContext context)
	{
		if (context == null)
		{
			throw new ArgumentNullException(nameof(context));
		}
			
		// Starts the list of contexts to re-register and recompile with the changed context
		// itself.
		var dependants = new List<ResourceContext> { context };
		Project!.Contexts.Rediscover(dependants);

		// Depth-first walk that adds every function context reachable through Meta.Functions,
		// starting from the changed one.
		var stack = new Stack<ResourceContext>();
		stack.Push(context);
		while (stack.Count > 0)
		{
			var c = stack.Pop();
			foreach (var fn in c.Meta.Functions)
			{
				dependants.Add(fn);
				stack.Push(fn);
			}
		}

		// Establish which scripts needs recompilation
		Project.Dependencies.AddRange(dependants);
		// The dependency graph learns of these contexts before it yields the order in which to
		// parse them.
		var parseOrder = Project.Dependencies.ResolveDependencyOrderFor(context);

		// Recompile any script which has changed
		var maxReparses = context.Type == ContextType.Object ? 100 : int.MaxValue;
		var reparsedSelf = false;
		for (var i = 0; i < parseOrder.Count && i < maxReparses; i++)
		{
			var c = parseOrder[i];
			c.Parse();
			reparsedSelf |= c == context;
		}
		// Parses the changed context itself when the limit cut it off or the order did not include
		// it.
		if (!reparsedSelf)
		{
			context.Parse();
		}
	}

	/// <summary>
	/// A no-operation function provided to meet the requirement of the runtime interface.
	/// </summary>
	public void SetAnalysisProgress(float progress) { }

	public void HACK_FileCache_Remove(ResourceBase resource)
	{
		resources!.Remove(resource);
	}

	/// <summary>
	/// Asset creation is not supported; the request is only logged.
	/// </summary>
	public void HACK_CreateAsset(string assetType, string name)
	{
		DebugLsp.WriteLine(LogLevel.Warning, $"IGNORED HACK_CreateAsset: {assetType}, {name}");
	}

	public void HACK_OpenSearchResult(ResourceBase resource, ResourceBase subresource)
	{
		DebugLsp.WriteLine(LogLevel.Warning, "IGNORED HACK_OpenSearchResult");
	}

	public void HACK_MessageHighlighter_ResetCursorTracking(ResourceContext resourceContext) { }

	/// <summary>
	/// Returns the key unchanged rather than a translated string.
	/// </summary>
	public string HACK_Language_GetString(string key)
	{
		return key;
	}

	/// <summary>
	/// This is called when a change to a resource may require its
	/// resource context to be re-parsed.
	/// </summary>
	public void HandleFileChange(Uri scriptUri)
	{
		// Runs only for a known script that has a context in the loaded project.
		if (Project == null)
			return;

		var script = resources!.TryGet(scriptUri);
		if (script == null)
			return;

		var context = Project.Contexts[script];
		if (context == null)
			return;

		// Drops the cached resource entry before queuing the parse; both activators register a
		// resource again when they build a document for it.
		resources!.Remove(script);
		ParseContext(context);
	}

	public void PopulateSemanticTokens(Uri scriptUri, Range range, SemanticTokensBuilder builder)
	{
		if (Project == null) return;

		var script = resources!.TryGet(scriptUri);
		if (script != null)
		{
			// Tokens come from the script's context as last parsed, not from the unparsed buffer.
			SemanticTokensProvider.Populate(Project.Contexts[script], range, builder);
		}
		else
		{
			DebugLsp.WriteLine(LogLevel.Debug, $"Ignored semantic token request for unknown document {scriptUri}");
		}
	}

	/// <summary>
	/// Changes are applied in order; a ranged change replaces text between zero-based line and
	/// character positions, and one without a range replaces the whole text.
	/// </summary>
	public void UpdateScriptBuffer(Uri scriptUri, IEnumerable<TextDocumentContentChangeEvent> changes)
	{
		var res = resources!.TryGet(scriptUri);
		if (res != null)
		{
			if (documents!.TryGetValue(res, out var buffer))
			{
				// Update buffer content
				foreach (var change in changes)
				{
					var range = change.Range;
					if (range != null)
					{
						var start = new SourcePos(range.Start.Line, range.Start.Character);
						var end = new SourcePos(range.End.Line, range.End.Character);
						buffer.UpdateContent(change.Text, start, end);
					}
					else
					{
						buffer.UpdateContent(change.Text);
					}
				}
						
				HandleFileChange(scriptUri);
			}
			else
			{
				// Without an open buffer there is nothing to apply ranged edits to, so no parse is
				// queued.
				DebugLsp.WriteLine(LogLevel.Error, $"Can't create new document {scriptUri} with incremental update");
			}
		}
	}

	/// <summary>
	/// URIs that map to no resource are ignored; otherwise the buffer is created or overwritten,
	/// then the context is reparsed.
	/// </summary>
	public void OpenScriptBuffer(Uri scriptUri, string content)
	{
		var res = resources!.TryGet(scriptUri);
		if (res == null)
		{
			return;
		}
			
		if (documents!.TryGetValue(res, out var buffer))
		{
			// Update buffer content
			buffer.UpdateContent(content);
		}
		else
		{
			documents[res] = new DocumentBuffer(res, content);
		}

		HandleFileChange(scriptUri);
	}

	/// <summary>
	/// After the buffer is dropped, the reparse no longer sees the editor's text.
	/// </summary>
	public void DeleteScriptBuffer(Uri scriptUri)
	{
		var res = resources!.TryGet(scriptUri);
		if (res != null)
		{
			documents!.Remove(res);
			HandleFileChange(scriptUri);
		}
	}
		
	/// <summary>
	/// Converts the context's lint messages into LSP diagnostics; returns null when no project is
	/// loaded.
	/// </summary>
	public List<Diagnostic>? GetErrors(ResourceBase res)
	{
		if (Project == null) return null;

		var diagList = new List<Diagnostic>();

		var context = Project.Contexts[res];

		foreach (var obj in context.Messages)
		{
			// Feather messages show as hints, below errors and warnings.
			var severity = obj.Type switch
			{
				LintType.Error => DiagnosticSeverity.Error,
				LintType.Warn => DiagnosticSeverity.Warning,
				LintType.Feather => DiagnosticSeverity.Hint,

				// All other messages carry no severity
				_ => (DiagnosticSeverity?)null
			};

			// Skip messages without a severity or a position
			if (severity is not { } severityUnwrapped || obj.StartToken is not { } startToken)
				continue;
				
			// If no end line, the token is on one line
			var endToken = obj.EndToken ?? startToken;
			// End column is the end token's column plus its text length, which is the column after
			// its last character.
			var endCharInLine = endToken.Column + (endToken.Value?.Length ?? 0);
			var diagnostic = new Diagnostic
			{
				Message = obj.Content!,
				Severity = severityUnwrapped,
				Range = new Range(startToken.Line - 1, startToken.Column - 1, endToken.Line - 1, endCharInLine - 1)
			};
			diagList.Add(diagnostic);
		}

		return diagList;
	}

	/// <summary>
	/// Completions work only on open buffers; any other URI gets an empty list.
	/// </summary>
	public List<CompletionItem>? RequestCodeCompletions(Uri uri, int line, int column)
	{
		var script = resources!.TryGet(uri);
		if (script != null && documents!.TryGetValue(script, out var buffer))
		{
			return CodeCompletion!.RequestCodeCompletions(script, buffer.GetContent(), line, column);
		}

		return new List<CompletionItem>();
	}

	/// <summary>
	/// Returns null for a URI without an open buffer, so no hover is shown.
	/// </summary>
	public Hover? RequestTooltip(Uri uri, int line, int column)
	{
		var script = resources!.TryGet(uri);
		if (script != null && documents!.TryGetValue(script, out var buffer))
		{
			return Tooltips!.RequestToolTip(script, buffer.GetContent(), line, column);
		}

		return null;
	}
}
