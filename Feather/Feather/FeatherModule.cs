/*
 * Hooks the Feather linter into the IDE. Initialise sets the singleton, loads settings, builds a
 * timer for live edits and subscribes to project, document and spec events. Opening a project
 * builds a FeatherProject and starts one background thread. That thread waits on an
 * AutoResetEvent, then runs either a full project parse or every queued per-resource parse.
 * ParseProject and ParseContext only record a request and signal that event. Closing clears
 * Project, which ends the thread's loop, and waits for the thread to exit before raising
 * OnProjectClosed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DalroMex.Feather.Config;
using DalroMex.Feather.GML;
using DalroMex.Feather.GUI;
using DalroMex.Feather.GUI.Gadgets;
using DalroMex.Feather.GUI.Gutter;
using DalroMex.Feather.GUI.Intellisense;
using DalroMex.Feather.GUI.Windows;
using DalroMex.Feather.Rule.Compiler;
using DalroMex.Feather.Rule.Rewriting;
using DalroMex.Feather.GML.Rewriting;
using SolbeTec.Resources;
using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.Plugins;
using SolbeTec.Plugins.Attributes;
using SolbeTec.TextEditor;
using SolbeTec.Timers;
using SolbeTec.Utils;
using FendaRen;

namespace DalroMex.Feather
{
	[global::CorePlugins.Attributes.Module("Feather", "The Feather code linter")]
	public sealed class FeatherModule : IProvideIDE, IDisposable, IFeatherRuntime
	{
		public delegate void ProjectClosedDelegate();

		public delegate void ProjectLoadedDelegate();

		/// <summary>
		/// Set only by Initialise, which throws on a second call, so it holds the first initialised
		/// module.
		/// </summary>
		public static FeatherModule Instance { get; private set; }

		public FeatherModule()
		{
		}
		
		/// <summary>
		/// Called when a project has been opened.
		/// </summary>
		public event ProjectLoadedDelegate OnProjectLoaded;

		/// <summary>
		/// Called when the current project is closed.
		/// </summary>
		public event ProjectClosedDelegate OnProjectClosed;
		
		public ModulePackage Ide { get; private set; } = null;
		public IntellisenseManager Intellisense { get; private set; } = null;
		/// <summary>
		/// Stored in InactiveDocumentHandler's static property, so script path resolution there
		/// uses the folder set on project open; it is null after a project closes.
		/// </summary>
		public string ProjectDirectory { get => InactiveDocumentHandler.ProjectDirectory; private set => InactiveDocumentHandler.ProjectDirectory = value; }
		public FeatherProject Project { get; private set; } = null;
		public FeatherSettings Settings { get; private set; } = null;
		IFeatherSettings IFeatherRuntime.Settings => Settings;
		public IFeatherRewriteEngine Rewriter { get; } = new RewriteEngine();

		/// <summary>
		/// ModulePackage that represents interface with the IDE
		/// </summary>
		public ModulePackage Package { get; private set; } = null;

		/// <summary>
		/// Each document change stores the changed view in Tag and restarts this timer. Its
		/// duration comes from DocumentParseDelayMs and is updated when that setting changes.
		/// </summary>
		private DranoTor liveParseTimer;

		/// <summary>
		/// Initialises the module with the package that represents the IDE.
		/// </summary>
		/// <param name="ide">The package that represents the IDE</param>
		public void Initialise(ModulePackage ide)
		{
			if (Instance != null) {
				throw new InvalidOperationException("Feather Module has already been initialized");
			}

			Instance = this;
			FeatherRuntime.Initialize(this);

			// Package and Ide hold the same object.
			Package = ide ?? throw new ArgumentNullException(nameof(ide));
			Ide = ide;

			UiDispatcher.Initialize();

			this.Settings = FeatherSettings.LoadFromPreferences();
			this.Settings.OnChange += this.FeatherSettings_OnChange;
			
			// When Feather is enabled, the IDE's own syntax-error gutter plugin and module are
			// switched off; the same call runs again with the new value whenever the Enabled
			// setting changes.
			if (this.Settings.Enabled)
			{
				this.DisableEvdaRenSyntaxErrors(true);
			}
			
			LanguageSpec.Initialize();
			
			this.Intellisense = new IntellisenseManager();
			this.Intellisense.Initialize();
			
			this.liveParseTimer = new DranoTor(false, Settings.DocumentParseDelayMs, null);
			this.liveParseTimer.OnElapse += () => {
				// The context is looked up by subresource first, falling back to the resource.
				// With no open project the lookup gives null and nothing is parsed. Tag is cleared
				// so a later elapse with no new edit does nothing.
				var doc = (this.liveParseTimer.Tag as DocumentView)?.GetDocument();
				if (doc != null) {
					ResourceContext context = this.Project?.Contexts[doc.Subresource ?? doc.Resource];
					if (context != null)
					{
						this.ParseContext(context);
					}

					this.liveParseTimer.Tag = null;
				}
			};

			IDE.OnProjectLoaded += IDE_OnProjectLoaded;
			IDE.OnProjectClosed += IDE_OnProjectClosed;

			TextEditorManager.TheCodeEditor.OnDocumentAdded += this.HandleOnDocumentAdded;
			
			LanguageSpec.OnSpecChanged += Feather_OnSpecChanged;
		}

		/// <summary>
		/// These four fields are shared between the UI side and the parse thread.
		/// OpenFeatherProject creates them, and the thread sets three of them back to null when it
		/// exits. A null reparseProject means no full parse is pending; otherwise its value is
		/// passed to Project.Parse as the mandatory flag.
		/// </summary>
		private AutoResetEvent bgSemaphore;
		private ConcurrentQueue<ResourceContext> parseQueue;
		private Thread bgThread = null;
		private bool? reparseProject = null;

		/// <summary>
		/// The loop runs while Project is non-null. CloseFeatherProject nulls Project, and
		/// DelayUntilBgThreadTerminated then sets the event so WaitOne returns and the condition is
		/// checked again.
		/// </summary>
		private void HandleParseQueue()
		{
			while (Project != null) {
				// An exception ends only the current pass; the loop goes back to waiting for the
				// next signal.
				try {
					LintMessageModule.Instance.RefreshUi();
					
					// handle parse queue
					this.bgSemaphore.WaitOne();
					// The flag is read and then cleared. A ParseProject call arriving after the
					// read sets it again and signals, so that request is handled on the next pass.
					var reparse = this.reparseProject;
					this.reparseProject = null;
					if (reparse != null) {
						this.Project.Parse(reparse.Value);
						this.parseQueue.Clear(); // clear queue as it'll be reparsed anyways with the full project parse
					}

					// The whole queue is drained on each wake. Several Set calls made before
					// WaitOne therefore need only one wake.
					while (parseQueue.TryDequeue(out var context)) {
						this.HandleParseQueue_ParseContext(context);
					}
				} catch {
					
				}
			}

			// After these are nulled, ParseContext and ParseProject return without doing anything
			// until the next project opens.
			this.bgThread = null;
			this.bgSemaphore = null;
			this.parseQueue = null;
		}
		public async Task ReloadFeatherProject()
		{
			// Closing first waits for the old parse thread to end, so the new queue and event are
			// never shared with it.
			await this.CloseFeatherProject();
			await this.OpenFeatherProject();
		}

		private async Task OpenFeatherProject()
		{
			// Stops any thread left over from an earlier project before its fields are replaced
			// below.
			await this.DelayUntilBgThreadTerminated();

			Stopwatch timer = Stopwatch.StartNew();
			this.ProjectDirectory = MacroExpansion.Expand("${project_dir}");
			this.Project = await FeatherProject.FromCurrentProject();

			// With no FeatherProject the lint window is closed and no thread is started. Project
			// stays null, so ParseProject and the reference and rename commands return early.
			if (this.Project == null) {
				LintMessageModule.Instance?.Close();
				return;
			}
			
			
			// The queue, event and thread are created on the UI dispatcher after the
			// OnProjectLoaded handlers run. The logged time also covers building the project
			// above.
			UiDispatcher.Invoke(() => {
				Command.execute("feather_lint_messages_show");

				this.OnProjectLoaded?.Invoke();
				
				this.reparseProject = null;
				this.parseQueue = new ConcurrentQueue<ResourceContext>();
				this.bgSemaphore = new AutoResetEvent(false);
				
				this.bgThread = new Thread(this.HandleParseQueue) { IsBackground = true };
				this.bgThread.Start();

				timer.Stop();
				StudioConsole.WriteLine("Feather finished analyzing project in {0}ms", timer.ElapsedMilliseconds);
			});
		}

		private async Task CloseFeatherProject()
		{
			if (this.Project == null) {
				return;
			}

			// Clearing Project before the wait is what makes the parse thread's loop condition
			// false.
			this.ProjectDirectory = null;
			this.Project = null;

			await this.DelayUntilBgThreadTerminated();
			
			LintMessageModule.Instance.Refresh();
			UiDispatcher.Invoke(() => {
				this.OnProjectClosed?.Invoke();
			});
		}

		// makes sure any sort of parsing operations are stopped
		private async Task DelayUntilBgThreadTerminated()
		{
			// bgThread is copied first because the thread sets the field to null as it exits.
			// Pending work is dropped and the event is set to wake the thread from WaitOne; then
			// this polls every millisecond until the thread has exited.
			var thread = bgThread;
			if (thread != null && thread.IsAlive) {
				this.reparseProject = null;
				this.parseQueue?.Clear();
				this.bgSemaphore?.Set();
				while (thread.IsAlive) {
					await Task.Delay(1);
				}

				LintMessageModule.Instance.RefreshUi();
			}
		}

		private async void IDE_OnProjectLoaded()
		{
			Command.execute("feather_lint_messages_initialized");
			// This handler is async void, so a failure while opening is printed here and the
			// partly opened project is closed.
			try {
				await this.OpenFeatherProject();
			} catch (Exception x) {
				SolbeTec.Core.Utils.YYDebug.PrintException("Feather Init Exception", x);
				await this.CloseFeatherProject();
			}
		}

		private async void IDE_OnProjectClosed()
		{
			await this.CloseFeatherProject();
		}

		private void HandleOnDocumentAdded(Document doc)
		{
			// Every added document gets the change handler. It is parsed at once when it maps to a
			// context in the open project.
			doc.OnDocumentChanged += HandleOnDocumentChanged;
			ResourceContext context = this.Project?.Contexts[doc.Subresource ?? doc.Resource];
			if (context != null) {
				this.ParseContext(context);
			}
		}

		/// <summary>
		/// Changed property names are matched with Contains, except UseStrictTypes, which must
		/// match exactly. For example, a Message Severity change alone reparses and then refreshes
		/// highlighting. If Enabled changes together with a Highlighting key, only the reload runs,
		/// because it drops both later flags.
		/// </summary>
		private async void FeatherSettings_OnChange(object sender, IReadOnlyList<string> changed)
		{
			bool parseProject = false;
			bool reloadFeatherProject = false;
			bool refreshHighlighting = false;
			
			foreach (var property in changed) {
				parseProject = parseProject || property.Contains("cloud.Feather Settings.Message Severity") || property.Contains("cloud.Feather Settings.Naming Rules");
				reloadFeatherProject = reloadFeatherProject || property.Contains("cloud.Feather Settings.Enabled") || property == "cloud.Feather Settings.UseStrictTypes";
				refreshHighlighting = refreshHighlighting || property.Contains("cloud.Feather Settings.Highlighting");

				if (property == "cloud.Feather Settings.DocumentParseDelayMs") {
					this.liveParseTimer.Duration = this.Settings.DocumentParseDelayMs;
				}
				else if (property == "cloud.Feather Settings.Enabled")
				{
					this.DisableEvdaRenSyntaxErrors(this.Settings.Enabled);
				}
			}
			
			if (reloadFeatherProject) {
				await this.ReloadFeatherProject();
				parseProject = false;
				refreshHighlighting = false;
			}

			if (this.Project != null && parseProject) {
				// This parse runs directly on this handler's thread, not through the background
				// queue.
				this.Project.Parse(mandatory: true);
				refreshHighlighting = true;
			}

			if (this.Project != null && refreshHighlighting) {
				LintMessageModule.Instance.Refresh();
				MessageHighlighter.Refresh(true);
			}
		}

		private void Feather_OnSpecChanged(object sender, EventArgs e)
		{
			// A changed language spec triggers a full mandatory parse, also without the queue.
			this.Project?.Parse(true);
		}

		private void HandleOnCursorMoved(DocumentView docView, CursorMovedArgs args)
		{
			if (docView == null || args == null) {
				return;
			}
			MessageHighlighter.HandleOnCursorMoved(docView, args);
		}

		private void HandleOnSelectionChanged(DocumentView docView)
		{
			if (docView == null) {
				return;
			}
			MessageHighlighter.HandleOnSelectionChanged(docView);
		}

		private void HandleOnDocumentChanged(DocumentView docView)
		{
			if (docView == null) {
				return;
			}
			// Removing each handler before adding it keeps one subscription per view, even though
			// this runs on every change.
			docView.OnCursorMoved -= HandleOnCursorMoved;
			docView.OnCursorMoved += HandleOnCursorMoved;
			docView.OnSelectionChanged -= HandleOnSelectionChanged;
			docView.OnSelectionChanged += HandleOnSelectionChanged;
			// Tag is overwritten, so only the most recently changed view is parsed when the timer
			// elapses.
			this.liveParseTimer.Tag = docView;
			this.liveParseTimer.Reset();
			this.liveParseTimer.Start();
		}
		
		public bool IsEnabled => IDE.IsFeatureEnabled("intellisense", false) && this.Settings.Enabled && LanguageSpec.Spec.IsValidSpec;

		/// <summary>
		/// Does nothing until the parse thread is set up. Several calls before the thread wakes
		/// leave only the last mandatory value.
		/// </summary>
		public void ParseProject(bool mandatory) {
			if (this.Project == null || this.parseQueue == null) {
				return;
			}
			this.reparseProject = mandatory;
			this.bgSemaphore.Set();
		}
		
		public void ParseContext(ResourceContext context) {
			if (context == null) {
				throw new ArgumentNullException(nameof(context));
			}
			if (this.parseQueue == null) {
				return;
			}
			
			// Contains scans the queue, so a context already waiting is not queued twice; the
			// event is still set.
			if (!this.parseQueue.Contains(context)) {
				this.parseQueue.Enqueue(context);
			}
			this.bgSemaphore.Set();
		}

		private void HandleParseQueue_ParseContext(ResourceContext context) {
			if (context == null) {
				throw new ArgumentNullException(nameof(context));
			}
			// The context and all its nested function contexts, found depth-first through
			// Meta.Functions, are added to the project's dependencies. ResolveDependencyOrderFor
			// then gives the list to parse in order.
			var activeContexts = new List<ResourceContext> { context };

			// find all children of original context to get them parsed before the main context
			// this fixes problems where new global vars are declared in creation code and used in later code.
			// otherwise it would complain that the var doesn't exist
			this.Project.Contexts.Rediscover(activeContexts);
			var stack = new Stack<ResourceContext>();
			stack.Push(context);
			while (stack.Count > 0) {
				var scontext = stack.Pop();
				foreach (var fn in scontext.Meta.Functions) {
					activeContexts.Add(fn);
					stack.Push(fn);
				}
			}

			this.Project.Dependencies.AddRange(activeContexts);
			List<ResourceContext> dependencies = this.Project.Dependencies.ResolveDependencyOrderFor(context);

			// An event context parses at most 100 dependencies; other types have no cap. For
			// example, if an event has 250 dependencies, the first 100 are parsed, and if the
			// context itself was not among them, it is parsed afterwards below.
			int maxParse = context.Type == ContextType.Event ? 100 : Int32.MaxValue; // om nom nom (nom 100 contexts in a row)
			bool parsedContext = false;
			for (int i = 0; i < dependencies.Count && i < maxParse; ++i) {
				ResourceContext dependency = dependencies[i];
				dependency.Parse(true);
				parsedContext = parsedContext || dependency == context;
			}

			if (!parsedContext) {
				context.Parse(true);
			}
		}
		
		public void SetAnalysisProgress(float progress, string title)
		{
			// Runs on the UI dispatcher. A progress of 1.0 or more completes the bar with that
			// title; anything less updates it.
			UiDispatcher.Invoke(() =>
			{
				if (progress >= 1.0f)
				{
					Ide.WindowManager.CompleteProgressBar(title);
				}
				else
				{
					Ide.WindowManager.UpdateProgressBar(title, progress);
				}
			});
		}

		/// <summary>
		/// These HACK members pass calls through to the IDE-side helpers they name.
		/// </summary>
		public void HACK_FileCache_Remove(ResourceBase resource) => FileCache.Remove(resource);

		public void HACK_CreateAsset(string assetType, string name)
		{
			var newResource = ResourcesHelper.CreateNewResource(IDEAssetData.GetData(assetType).type, name, null, true);
			// The new resource's editor opens only if creation succeeded and the
			// AlwaysOpenNewResources preference is true.
			if (newResource != null && SolbeTec.Core.Utils.Preferences.PreferencesManager.Get("cloud.General Settings.AlwaysOpenNewResources", false))
				ResourcesHelper.OpenResourceEditor(newResource, null);
		}

		public void HACK_OpenSearchResult(ResourceBase resource, ResourceBase subresource)
		{
			// The search-result command is queued on the UI dispatcher with the given resource and
			// subresource.
			UiDispatcher.Enqueue(delegate
			{
				Command.execute("highlight_event_search_result", new SolbeTec.Utils.SearchReplace.Result
				{
					resource = resource,
					subresource = subresource,
					charNum = 0,
					lineNum = -1
				});
			});
		}

		public void HACK_MessageHighlighter_ResetCursorTracking(ResourceContext resourceContext) => MessageHighlighter.ResetCursorTracking(resourceContext);

		public void HACK_LintMessageModule_Refresh(bool uiOnly)
		{
			if (uiOnly)
				LintMessageModule.Instance.RefreshUi();
			else
				LintMessageModule.Instance.Refresh();
		}

		public string HACK_Language_GetString(string key) => Language.GetString(key);

		private DocumentView GetActiveDocumentView()
		{
			// Gives null unless the active window is a document window whose active tab holds a
			// text editor panel.
			return ((Ide.WindowManager.ActiveWindow as SolbeTec.GUI.Gadgets.Documents2.DocumentWindow)?.GetActiveTabControl()?.ActiveTab?.TabPanel as SolbeTec.GUI.Gadgets.TextEditor.TextEditorPanel)?.DocumentView;
		}

		/// <summary>
		/// Jumps to the next occurrence of a given part of the codebase
		/// </summary>
		[global::CorePlugins.Attributes.PluginFunction("enumerate_references", "", "Enumerate through all references of a variable", "command")]
		[InputDefault("F3", Level = eInputLevel.Local)]
		public void EnumerateReferences()
		{
			if (this.Project == null) {
				return;
			}

			var docView = GetActiveDocumentView();
			if (docView == null) {
				return;
			}

			var variable = SolbeTec.Plugins.MiscPlugins.Feather.Utility.ContextUtility.GetVariableUnderCursor(docView);
			if (variable != null) {
				// A new search runs only when no occurrences gadget is open or it targets another
				// variable. Otherwise repeated presses step through the existing results. With no
				// variable under the cursor, an open gadget still advances.
				if (OccurrencesGadget.Active == null || !object.Equals(OccurrencesGadget.Active.Target, variable)) {
					var results = FindAllReferences.SearchForVariable(variable);
					if (results.Count > 0) {
						OccurrencesGadget.Open(variable, results);
					}
				}
			}

			if (OccurrencesGadget.Active != null) {
				OccurrencesGadget.Active.GotoNext();
			}
		}

		/// <summary>
		/// Prints all references to the variable under the cursor to the search output window.
		/// </summary>
		[global::CorePlugins.Attributes.PluginFunction("find_all_references", "", "Prints all references to a variable to the Search Output window", "command")]
		[InputDefault("SHIFT+F3", Level = eInputLevel.Local)]
		public void OutputFindAllReferences()
		{
			if (this.Project == null) {
				return;
			}

			var docView = GetActiveDocumentView();
			if (docView == null) {
				return;
			}

			var variable = SolbeTec.Plugins.MiscPlugins.Feather.Utility.ContextUtility.GetVariableUnderCursor(docView);
			if (variable == null) {
				return;
			}
			// The results are printed even when the list is empty.
			var childrenReferences = FindAllReferences.SearchForVariable(variable);
			OccurrencesListWindow.PrintSearchResults(childrenReferences);
		}

		[global::CorePlugins.Attributes.PluginFunction("rename_identifier", "", "Renames an identifier", "command")]
		[SolbeTec.Plugins.Attributes.InputDefault("CTRL+SHIFT+R", Level = eInputLevel.Local)]
		public void HandleRenameVariableIdentifier()
		{
			if (this.Project == null) {
				return;
			}

			var docView = GetActiveDocumentView();
			if (docView == null) {
				return;
			}

			GmlVariable var = SolbeTec.Plugins.MiscPlugins.Feather.Utility.ContextUtility.GetVariableUnderCursor(docView);
			if (var == null) {
				return;
			}

			// Unrenameable identifiers get a warning built from localisation keys, and no refactor
			// window opens.
			if (!RenameIdentifierRewriter.IsIdentifierRenameable(var.Identifier, var.Context)) {
				SolbeTec.GUI.Gadgets.MessageDialog.ShowWarning("Feather_RefactorCannotRenameDialog_Title", "Feather_RefactorCannotRenameDialog_Content");
				return;
			}
			
			ApplyRefactorWindow.Show(var);
		}

		[global::CorePlugins.Attributes.PluginFunction("show_feather_messages", "show_syntax_errors", "Show Feather Messages", "command")]
		public void ShowFeatherErrors() {
			Command.execute("feather_lint_messages_show");
		}

		void DisableEvdaRenSyntaxErrors(bool _disable) {
			TextEditorManager.DisableGutterPlugin("SyntaxErrorsGutterPlugin", _disable);
			PluginManager.DisablePlugin("SyntaxErrorsModule", _disable);
			// Turning the IDE's syntax errors back on shows their window only while a Feather
			// project is open. The menu entry's label follows whichever view is active.
			if (!_disable && Project != null) {
				Command.execute("show_syntax_errors");	
			}
			
			var entry = this.Package.WindowManager.GetDesktopDetails().MasterMenuBar.FindGadget<MenuEntry>("bar_views_syntax_errors");
			if (entry != null) {
				entry.LocalisedLabel = _disable ? "Feather_LintMessages_Title" : "Views_Menu_SyntaxErrors";
			}
		}

		#region IDisposable Methods

		/// <summary>
		/// Called when the plugin is about to be unloaded, a chance to clean up any game resources the plugin is using.
		/// </summary>
		public void Dispose()
		{
		}

		#endregion
	}
}
