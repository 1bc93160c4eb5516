/*
 * Connects the Feather analysis runtime to the language server: it loads a Feather project when
 * the IDE project opens, parses contexts on a background thread, and publishes lint messages as
 * LSP diagnostics. ParseProject and ParseContext only record work in reparseProject or parseQueue
 * and signal bgSemaphore. The thread started by OpenFeatherProject does the parsing and runs until
 * Project becomes null. Closing nulls Project, wakes the thread and waits for it to exit.
 * Diagnostics from the first load are buffered briefly, then sent as each context is parsed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GameMakerLanguageServer.Utility;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using DalroMex.Feather;
using DalroMex.Feather.Config;
using DalroMex.Feather.GML;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.Utility;
using DalroMex.Feather.GML.Rewriting;
using OmniSharp.Extensions.LanguageServer.Protocol;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using OmniSharp.Extensions.LanguageServer.Protocol.Server;
using OmniSharp.Extensions.LanguageServer.Protocol.Server.WorkDone;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using Log = SolbeTec.Core.Utils.Log;

namespace GameMakerLanguageServer.Services;

public sealed class FeatherService : IFeatherRuntime {
    public event ProjectLoadedDelegate OnProjectLoaded;
    public delegate void               ProjectLoadedDelegate();

    public event ProjectClosedDelegate OnProjectClosed;
    public delegate void               ProjectClosedDelegate();

    public event ProjectDiagnosticsDelegate OnProjectDiagnostics;
    public delegate void                    ProjectDiagnosticsDelegate(DiagnosticUpdateEvent e);

    ///////////////////////////////////////
    // Internal Variables
    private Thread               bgThread;
    /// <summary>
    /// Contexts waiting for an individual parse; ParseContext adds a context only if it is not
    /// already waiting.
    /// </summary>
    private ConcurrentQueue<ResourceContext>    parseQueue;
    /// <summary>
    /// Auto-reset, so several requests made before the thread wakes cause one wake-up, after which
    /// the thread drains everything queued.
    /// </summary>
    private AutoResetEvent       bgSemaphore;
    /// <summary>
    /// null means no whole-project parse is requested; otherwise the value is the mandatory flag
    /// passed to Project.Parse.
    /// </summary>
    private bool?                reparseProject;
    private GMProjectService     gmProjectService;
    private ILanguageServer      languageServer;
    private ClientConfiguration  clientConfig;
    /// <summary>
    /// Base URI against which each diagnostic file path is resolved.
    /// </summary>
    private static readonly Uri FileUri = new Uri("file://");

    private bool                 isInitialized;
    private IWorkDoneObserver    progressObserver;

    public FeatherProject Project { get; private set; }

    public FeatherSettings Settings { get; private set; }

    IFeatherSettings IFeatherRuntime.Settings => Settings;

    public IFeatherRewriteEngine Rewriter { get; } = new FeatherRewriteEngine();

    public bool IsEnabled => true;
    
    ///////////////////////////////////////
    // Initialization 
    public void Initialize(ILanguageServer server, ClientConfiguration clientConfig) {
        this.languageServer = server     ?? throw new ArgumentNullException(nameof(server));
        this.clientConfig   = clientConfig ?? throw new ArgumentNullException(nameof(clientConfig));
        
        // Feather setup
        FeatherRuntime.Initialize(this);
        Settings = clientConfig.Feather;
        LanguageSpec.SyncLanguageSpecWithRuntime(
            clientConfig.RuntimeDirectory,
            clientConfig.RuntimeVersion,
            clientConfig.Platforms
        );
        // Register dependencies
        gmProjectService = server.GetRequiredService<GMProjectService>();
        // The documents the client has open are the live ones; the rest are read from their files.
        DocumentHandler.AddActivator(r => gmProjectService.GetDocument(r) is { } buffer ? new LiveDocument(r, buffer) : null);
        DocumentHandler.AddActivator(InactiveDocumentHandler.TryCreate);
        
        gmProjectService.OnProjectLoaded.DoEveryTime(IDE_OnProjectLoaded);
        gmProjectService.OnProjectClosed.DoEveryTime(IDE_OnProjectClosed);
        
        // Register events
        LanguageSpec.OnSpecChanged += Feather_OnSpecChanged;
        
        // Finalize
        isInitialized = true;
    }

    /// <summary>
    /// The language spec is re-synced only when runtime directory, version and platforms are all
    /// present. A changed lint or naming rule triggers a mandatory reparse; a changed strict-types
    /// mode rebuilds the whole project instead, which makes the reparse unnecessary. Settings holds
    /// the new values before either happens.
    /// </summary>
    public async Task OnConfigChanged(ClientConfiguration clientConfig) {
        ///////////////////////////////////////
        // Update LanguageSpec
        if (clientConfig.RuntimeVersion != null && clientConfig.RuntimeDirectory != null && clientConfig.Platforms != null) {
            LanguageSpec.SyncLanguageSpecWithRuntime(
                clientConfig.RuntimeDirectory,
                clientConfig.RuntimeVersion,
                clientConfig.Platforms
            );
        }
        
        ///////////////////////////////////////
        // Handle config changes
        if (clientConfig.Feather == null) return;
        
        var lintRuleChanged   = clientConfig.Feather.LintRule   != Settings.LintRule || clientConfig.Feather.NamingRule != Settings.NamingRule;
        var typeModeChanged   = clientConfig.Feather.UseStrictTypes   != Settings.UseStrictTypes;

        Settings = clientConfig.Feather;
        if (typeModeChanged) { // Recreate project
            try { 
                await ReloadFeatherProject();
            } catch (Exception e) {
                // Reload failures are written to the console instead of reaching the caller.
                StudioConsole.WriteLine("Error in FeatherProject.Parse: " + e);
            }
            lintRuleChanged = false; // No need to reparse after reloading whole project
        }
        if (Project != null && lintRuleChanged) {
            ParseProject(true);
        }
    }
    
    ///////////////////////////////////////
    // Initialization - Background Thread
    private void HandleParseQueue() {
        // The loop exits once Project is null; DelayUntilBgThreadTerminated sets the semaphore so
        // a thread blocked in WaitOne reaches this check.
        while (Project != null) {
            // Exceptions from parsing are swallowed so the thread keeps serving later requests.
            try {
                bgSemaphore.WaitOne();
                // The request is read and cleared before parsing, so a request made during
                // Project.Parse causes another full parse on the next wake-up.
                var reparse = reparseProject;
                reparseProject = null;
                if (reparse != null) {
                    Project    .Parse(reparse.Value);
                    // A full parse covers every context, so individually queued contexts are
                    // dropped.
                    parseQueue .Clear();
                }
                while (parseQueue.TryDequeue(out var ctx)) {
                    HandleParseQueue_ParseContext(ctx);
                }
            } catch {
            }
        }

        // Nulling these after the loop turns ParseProject and ParseContext into no-ops until a new
        // project opens.
        bgThread   = null;
        bgSemaphore = null;
        parseQueue = null;
    }
    
    ///////////////////////////////////////
    // Public API Methods
    public async Task ReloadFeatherProject() {
        // Close waits for the old background thread to stop before Open starts a new one.
        await CloseFeatherProject();
        await OpenFeatherProject();
    }
    
    private async Task OpenFeatherProject() {
        // Waits for any earlier background thread to exit before the fields below are replaced.
        await DelayUntilBgThreadTerminated();
        
        var timer = Stopwatch.StartNew();
        // Set before loading; PushDiagnostics publishes nothing while this is null.
        InactiveDocumentHandler.ProjectDirectory = MacroExpansion.Expand("${project_dir}");

        Project = await FeatherProject.FromCurrentProject();
        if (Project == null) {
            PushDiagnostics();
            return;
        }
        
        // Register events
        Project.OnContextParsed              += PushDiagnostics;
        // OnContextParsed reports one context at a time; a finished full parse pushes the whole
        // project again.
        Project.OnParseAllComplete           += _ => PushDiagnostics();

        // Initial Setup
        PushDiagnostics();
        OnProjectLoaded?.Invoke();
        
        // Initialize Background Parsing Stuff
        reparseProject = null;
        parseQueue = new ConcurrentQueue<ResourceContext>();
        bgSemaphore  = new AutoResetEvent(false);
        bgThread   = new Thread(HandleParseQueue) { IsBackground = true };
        bgThread.Start();
        
        timer.Stop();
        StudioConsole.WriteLine("Feather finished analyzing project in {0}ms", timer.ElapsedMilliseconds);
        
        // Send over pending diagnostics, after some time
        _ = Task.Factory.StartNew(
            async () => {
                // diagnosticsPending is non-null only until this first flush, so later project
                // loads skip this task.
                if (diagnosticsPending == null) return;
                await Task.Delay(500);
                // The list is detached before sending, so PushDiagnostics sends directly from now
                // on instead of appending.
                var diagnostics = diagnosticsPending;
                diagnosticsPending = null;
                foreach (var e in diagnostics) {
                    OnProjectDiagnostics.Invoke(e);
                }
            },
            TaskCreationOptions.LongRunning
        );
    }

    private async Task CloseFeatherProject() {
        if (Project == null) return;
        // Cleared first, so diagnostic pushes are skipped while closing.
        InactiveDocumentHandler.ProjectDirectory = null;
        // A null Project is what makes the background loop exit once it is woken.
        Project = null;
        await DelayUntilBgThreadTerminated();
        PushDiagnostics();
        OnProjectClosed?.Invoke();
    }

    private async Task DelayUntilBgThreadTerminated() {
        var thread = bgThread;
        if (thread != null && thread.IsAlive) {
            // Pending work is dropped so the woken thread goes straight back to its Project check
            // instead of parsing.
            reparseProject = null;
            parseQueue?.Clear();
            bgSemaphore?.Set();
            while (thread.IsAlive) {
                // Polls every millisecond until the thread has exited.
                await Task.Delay(1);
            }
        }
    }

    ///////////////////////////////////////
    // Private API Methods
    private async void IDE_OnProjectLoaded() {
        // Nothing awaits this async void handler, so failures are caught here and the project is
        // closed again.
        try {
            await OpenFeatherProject();
        } catch (Exception e) {
            YYDebug.PrintException("Feather Init Exception", e);
            await CloseFeatherProject();
        }
    }

    private async void IDE_OnProjectClosed() {
        await CloseFeatherProject();
    }

    private void Feather_OnSpecChanged(object sender, System.EventArgs e) {
        ParseProject(true);
    }

    public void ParseProject(bool mandatory) {
        // Ignored before the background thread is set up or after it has shut down.
        if (Project == null || parseQueue == null) return;
        // A later call overwrites an earlier one the thread has not read yet; ParseProject(false)
        // after ParseProject(true) leaves only false.
        reparseProject = mandatory;
        bgSemaphore.Set();
    }

    public void ParseContext(ResourceContext context) {
        if (context == null) throw new ArgumentNullException(nameof(context));
        if (parseQueue == null) return;
        // Contains scans the queue so a waiting context is not added twice; the semaphore is set
        // either way.
        if (!parseQueue.Contains(context)) {
            parseQueue.Enqueue(context);
        }
        bgSemaphore.Set();
    }
    
    private void HandleParseQueue_ParseContext(ResourceContext context) {
        if (context == null) throw new ArgumentNullException(nameof(context));

        // The context and every function nested under it, found depth-first through
        // Meta.Functions, are registered and parsed together.
        var contextsToParse = new List<ResourceContext> { context };

        Project.Contexts.Rediscover(contextsToParse);

        var search = new Stack<ResourceContext>();
        search.Push(context);
        while (search.Count > 0) {
            foreach (var f in search.Pop().Meta.Functions) {
                contextsToParse.Add(f);
                search.Push(f);
            }
        }

        Project.Dependencies.AddRange(contextsToParse);
        var dependencyOrder = Project.Dependencies.ResolveDependencyOrderFor(context);
        // Event contexts parse at most the first 100 entries of the dependency order. If the
        // context itself lies past that limit, for example at index 120, or is missing from the
        // order, the check below parses it on its own afterwards.
        var depth = context.Type == ContextType.Event ? 100 : int.MaxValue;
        var allParsed = false;
        for (var i = 0; i < dependencyOrder.Count && i < depth; i++) {
            var ctx = dependencyOrder[i];
            ctx.Parse(true);
            allParsed = allParsed || ctx == context;
        }
        if (!allParsed) {
            context.Parse(true);
        }
    }

    //////////////////////////////////////
    // Progress Reporting
    public void SetAnalysisProgress(float progress, string title) {
        // The observer is created lazily on the first report, with a localized title that falls
        // back to the ProgressBar_Feather_ParseProject key; .Result blocks until the client has
        // created it.
        if (progressObserver == null) {
            var progressToken = new WorkDoneProgressBegin() { Title = HACK_Language_GetString(title ?? "ProgressBar_Feather_ParseProject") };
            progressObserver = languageServer.WorkDoneManager.Create(progressToken).Result;
        }
        // 0.5 reports 50 percent; the cast truncates, so 0.999 reports 99.
        progressObserver.OnNext(new WorkDoneProgressReport() { Percentage = (int)(progress * 100) });
        // Reaching 1 ends and disposes the report, so the next call starts a new one with its own
        // title.
        if (progress >= 1) {
            progressObserver.OnCompleted();
            progressObserver.Dispose();
            progressObserver = null;
        }
    }
    
    ///////////////////////////////////////
    // Diagnostics
    private List<DiagnosticUpdateEvent> diagnosticsPending = new();
    
    private void PushDiagnostics() {
        if (Project == null) return;
        foreach (var context in Project.Contexts) {
            if (!context.OwnsScript) continue;
            PushDiagnostics(context);
        }
    }
    
    private void PushDiagnostics(ResourceContext context) {
        // A null project directory means no project is open, so nothing is published.
        if (InactiveDocumentHandler.ProjectDirectory == null) return;
        if (!context.OwnsScript) return;
        
        // Calculate Path
        string actualPath;
        // Event code is a file under the event's directory; other containers get their code path
        // from ResourceManager, and those without one publish nothing.
        if (context.Container is GMEvent ev) {
            actualPath = FileIO.PathCombine(
                ev.GetDirectory() ?? "",
                ev.GetCodePath() ?? ""
            );
        } else {
            // The code file of a script, room or instance (the resource's own path is its .yy).
            actualPath = ResourceManager.GetScriptPath(context.Container);
            if (actualPath == null) return;
        }
        // The relative code path is anchored at the project directory before it becomes a URI.
        actualPath = RalvoVel.Combine(
            InactiveDocumentHandler.ProjectDirectory,
            actualPath
        );
        
        // Publish Diagnostics
        var diagnostics = new List<Diagnostic>();
        CollectDiagnostics(diagnostics, context);
        var e = new DiagnosticUpdateEvent(new Uri(FileUri, actualPath), diagnostics);
        if (diagnosticsPending != null) {
            diagnosticsPending.Add(e);
        } else {
            OnProjectDiagnostics.Invoke(e);
        }
    }
    
    /// <summary>
    /// Appends to result rather than replacing it, and recurses into nested functions so a
    /// document's diagnostics include theirs.
    /// </summary>
    public List<Diagnostic> CollectDiagnostics(List<Diagnostic> result, ResourceContext context) {
        for (var i = 0; i < context.Messages.Count; i++) {
            var msg = context.Messages[i];
            // Ignored messages are never published; any type other than Error, Warn or Suggestion
            // is sent with a null severity.
            if (msg.Type == LintType.Ignore) continue;
            if (msg.StartToken == null) continue; // Shouldn't happen, but best to be safe.
            var end = msg.EndToken ?? msg.StartToken;
            var endCol = end.Column + (end.Value?.Length ?? 0);
            result.Add(new Diagnostic {
                Code     = msg.Code,
                Message  = msg.Content,
                Severity = msg.Type switch {
                    LintType.Error      => DiagnosticSeverity.Error,
                    LintType.Warn       => DiagnosticSeverity.Warning,
                    LintType.Suggestion => DiagnosticSeverity.Hint,
                    _                   => null
                },
                Range = new OmniSharp.Extensions.LanguageServer.Protocol.Models.Range(
                    msg.StartToken.Line - 1,
                    msg.StartToken.Column - 1,
                    end.Line              - 1,
                    endCol                - 1
                )
            });
        }

        for (var i = 0; i < context.Meta.Functions.Count; i++) {
            CollectDiagnostics(result, context.Meta.Functions[i]);
        }

        return result;
    }

    //////////////////////////////////////
    // Workspace Awaitable States
    public async Task AsyncWaitForInitialization(CancellationToken cancellationToken) {
        // Polls every 5 ms; Task.Yield keeps the method asynchronous once it has to wait, and
        // cancellation ends the wait with an exception from Task.Delay.
        if (isInitialized) return;
        await Task.Yield();
        while (!isInitialized) {
            await Task.Delay(5, cancellationToken);
        }
    }

    /// <summary>
    /// Same polling as above, until OpenFeatherProject has assigned Project.
    /// </summary>
    public async Task AsyncWaitForProjectLoaded(CancellationToken cancellationToken) {
        if (Project != null) return;
        await Task.Yield();
        while (Project == null) {
            await Task.Delay(5, cancellationToken);
        }
    }


    ///////////////////////////////////////
    // Hack Adapters
    public void HACK_FileCache_Remove(ResourceBase resource) {
        // Passes straight through to FileCache.Remove.
        FileCache.Remove(resource);
    }
    public void HACK_CreateAsset(string assetType, string name) {
        // Asset creation is not carried out here; the request is only logged as a warning.
        DebugLsp.WriteLine(LogLevel.Warning, "IGNORED HACK_CreateAsset: " + assetType + ", " + name);
    }
    public void HACK_OpenSearchResult(ResourceBase resource, ResourceBase subresource) {
        // Opening a search result is likewise only logged.
        DebugLsp.WriteLine(LogLevel.Warning, "IGNORED HACK_OpenSearchResult");
    }
    public void HACK_MessageHighlighter_ResetCursorTracking(ResourceContext resourceContext) {
    }
    public void HACK_LintMessageModule_Refresh(bool uiOnly) {
        // The messages go out as diagnostics as each context is parsed.
    }

    public string HACK_Language_GetString(string key) {
        // Looks the key up through Language.GetString; SetAnalysisProgress uses it for progress
        // titles.
        return Language.GetString(key);
    }
}
