using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using CorePlugins.LoadingErrors;
using SolbeTec.Plugins;
using SolbeTec.Tests.IDE;
using Xunit;
using SolbeTec.TextEditor2.TextMate;
using TextEditor2Panel = SolbeTec.GUI.Gadgets.TextEditor2.TextEditorPanel;
using CoreApi = CorePlugins.CorePlugins;
using LoadWarnings = CorePlugins.PluginWarningHandler;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Resources;
using SolbeTec.Tests.GoTo;
using SolbeTec.Tests.GUI;

namespace SolbeTec.Tests.CorePluginsTests
{
	/// <summary>
	/// The program's own plugin start: from the IDE's output folder as working directory,
	/// PluginManager.Initialise then LoadPlugins, as the splash phase calls them, over the bundles
	/// the build wrote there.
	/// </summary>
	[Collection("CoreOS SDL")]
	public class PluginManagerLoadTests
	{
		internal static readonly string IdeOutput = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..",
			"SolbeTec", "bin", new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net10.0"));

		/// <summary>Bundles the build writes for the IDE, whatever else the lists name.</summary>
		private static readonly string[] BuiltBundles = { "SolbeTecHotkeys", "Feather", "SourceControlGit", "ExamplePlugin", "ImageEditor", "AssetBrowser", "ScriptEditor2" };

		private static string SafeModeFile => Path.Combine(SolbeTec.Core.Utils.MacroExpansion.Expand("${system_directory}"), "Plugins", "plugin_safe_mode");

		private static IEnumerable<string> Listed(string list) =>
			JsonNode.Parse(File.ReadAllText(list)).AsArray().Select(entry => (string)entry["Name"]);

		private static bool Ships(string bundle) =>
			Directory.EnumerateFiles("Plugins", bundle + ".gmplugin", SearchOption.AllDirectories).Any();

		/// <summary>
		/// Runs _test in _folder after the plugin manager's start-up, then puts back what it
		/// changes for the whole process: working directory, command bus, loader hooks, licence
		/// hook, loaded bundles and the warnings they left.
		/// </summary>
		internal static void FromFolder(string _folder, Action _test)
		{
			// the display and the style table come before the plugins (the image editor makes
			// textures and takes styles as it starts), as in IDE.Initialise
			if (global::SolbeTec.Graphics.DesktopManager.Current == null)
			{
				global::Core.CoreOS.Library.UserIdleTimeActionManager.Init(() => 0);
				global::Core.CoreOS.Library.WeakReferenceUpdateManager.Init();
				SolbeTec.Graphics.Scene.Initialise();
				global::SolbeTec.Graphics.DesktopManager.Current = new global::SolbeTec.Graphics.Desktop(0, 0, 320, 240, "plugin load tests", global::Core.CoreOS.Graphics.WindowState.Normal);
			}
			if (typeof(SolbeTec.GUI.Styles.StyleManager).GetField("Styles", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null) == null)
				SolbeTec.GUI.Styles.StyleManager.Initialise();
			string system = IdeSetUp.Start("plugin_load_");
			// the signed-in (offline, unlicensed) user and their preferences, whose salt reads the password preferences a
			// plugin registers (MiscPlugins' platforms)
			var signedIn = IdeSetUp.SignedIn(system);
			// a macro of the signed configuration (MiscPlugins checks the HTML5 runner's path it names)
			SolbeTec.Core.Utils.MacroExpansion.Add("html5_runner_path", Path.Combine(system, "scripts.html5.zip"));
			// the style table, which the IDE's Initialise reads in before plugins load (the room editor's settings take styles)
			if (typeof(SolbeTec.GUI.Styles.StyleManager).GetField("Styles", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null) == null)
				SolbeTec.GUI.Styles.StyleManager.Initialise();
			// the renderer and the desktop, made before the splash loads plugins (code editor 2 starts with its plugin)
			SolbeTec.Tests.GUI.GuiDesk.StartRenderer();
			// the window manager and the master desktop Initialise makes before the splash (the skin's bundle gives it its chrome)
			var desk = new GuiDesk();
			var desktop = SolbeTec.Graphics.DesktopManager.Current;
			SolbeTec.Graphics.DesktopPreferences.InitialisePreferences();
			if (desk.Manager.GetDesktopDetails(SolbeTec.IDE.MasterDesktopID) == null)
				SolbeTec.IDE.MasterDesktopID = desk.Manager.AddDesktopEmpty(0, 0, 1024, 768, "master", global::Core.CoreOS.Graphics.WindowState.Normal, true).DesktopId;
			// the first desktop has the start page's title Initialise gives it (an opened project's name replaces its first part)
			if (SolbeTec.Graphics.DesktopManager.Get(SolbeTec.Graphics.DesktopManager.PrimaryDesktop) is { } primary)
				primary.Title = SolbeTec.IDE.FormatWindowTitle(SolbeTec.Core.Utils.Language.GetString("StartPage_Title"));
			string cwd = Directory.GetCurrentDirectory();
			var commandFields = new[] { "ms_Commands", "ms_Functions" }.Select(name => typeof(Command).GetField(name, BindingFlags.NonPublic | BindingFlags.Static)).ToList();
			var commands = commandFields.Select(field => field.GetValue(null)).ToList();
			System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(CoreApi).TypeHandle);
			var hooks = global::CorePlugins.Loading.PluginLoaderManager.PluginLoaders
				.SelectMany(loader => loader.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
					.Where(field => typeof(Delegate).IsAssignableFrom(field.FieldType))
					.Select(field => (loader, field, value: field.GetValue(loader)))).ToList();
			// the gadgets a plugin's assembly registers stay registered after it unloads
			var registries = new[] { (typeof(SolbeTec.GUI.Gadgets.Settings.SettingsGadgetFactory), "m_classGadgets"), (typeof(SolbeTec.GUI.Gadgets.Settings.SettingsGadgetFactory), "m_prefGadgets"), (typeof(SolbeTec.GUI.Layout.LayoutManager), "ms_gadgetFactory") }
				.Select(registry => (System.Collections.IDictionary)registry.Item1.GetField(registry.Item2, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null))
				.Select(registry => (registry, keys: registry.Keys.Cast<object>().ToList())).ToList();
			var bundles = CoreApi.AllPluginBundles.ToList();
			var loaded = bundles.Where(bundle => bundle.IsLoaded).ToList();
			// code editor 2 starts with its plugin, once per plugin load: its components collected by an earlier start wait aside
			var codeEditor2Components = (List<Type>)typeof(SolbeTec.GUI.Gadgets.TextEditor2.TextEditorPanel).GetField("ComponentTypes", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
			var components = codeEditor2Components.ToList();
			codeEditor2Components.Clear();
			// the package manager's listeners (code editor 2's language servers and grammars, added as it starts), as they were
			// before: left, each later install would start one language server per earlier start, racing each other
			object Listeners(FieldInfo _event) => _event.FieldType.GetField("m_event", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_event.GetValue(null));
			var packageEvents = typeof(SolbeTec.Packages.PackageManagerEvents).GetFields(BindingFlags.Public | BindingFlags.Static).Where(_f => _f.FieldType.Name.StartsWith("WeakEventStruct"))
				.Select(_f => (field: _f, listeners: Listeners(_f) is { } weak ? weak.GetType().GetField("m_listeners", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(weak) : null)).ToList();
			int warnings = LoadWarnings.AllWarningsAndErrors.Count;
			var assemblies = AppDomain.CurrentDomain.GetAssemblies().ToList();
			Directory.SetCurrentDirectory(_folder);
			try
			{
				PluginManager.Initialise();
				_test();
			}
			finally
			{
				Directory.SetCurrentDirectory(cwd);
				signedIn.Dispose();
				codeEditor2Components.Clear();
				codeEditor2Components.AddRange(components);
				foreach (var (field, listeners) in packageEvents)
					if (Listeners(field) is { } weak)
						weak.GetType().GetField("m_listeners", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(weak, listeners);
				var added = CoreApi.AllPluginBundles.Where(bundle => !bundles.Any(before => ReferenceEquals(before, bundle))).ToList();
				// (a bundle an earlier start left known but unloaded is loaded again by this one's lists)
				foreach (var bundle in CoreApi.AllPluginBundles.Where(bundle => bundle.IsLoaded && !loaded.Contains(bundle)).ToList())
				{
					CoreApi.UnloadPluginBundle(bundle);
				}
				CoreApi.AllPluginBundles.RemoveAll(bundle => added.Any(ours => ReferenceEquals(ours, bundle)));
				registries.ForEach(registry => registry.registry.Keys.Cast<object>().Except(registry.keys).ToList().ForEach(registry.registry.Remove));
				hooks.ForEach(hook => hook.field.SetValue(hook.loader, hook.value));
				commandFields.ForEach(field => field.SetValue(null, commands[commandFields.IndexOf(field)]));
				SolbeTec.IDE.OnLicenseChanged.Remove((Action)Delegate.CreateDelegate(typeof(Action),
					typeof(PluginManager).GetMethod("UpdateFeatureFlags", BindingFlags.NonPublic | BindingFlags.Static)));
				LoadWarnings.AllWarningsAndErrors.RemoveRange(warnings, LoadWarnings.AllWarningsAndErrors.Count - warnings);
				// the IDE's project and user events' listeners in the plugins' assemblies this start loaded (each into its
				// plugin's own load context, loaded anew by the next start) go with them (left, each later project load would
				// run every earlier start's, each included files watcher watching its folder)
				var ours = AppDomain.CurrentDomain.GetAssemblies().Except(assemblies)
					.Where(_a => System.Runtime.Loader.AssemblyLoadContext.GetLoadContext(_a) != System.Runtime.Loader.AssemblyLoadContext.Default).ToHashSet();
				foreach (FieldInfo field in typeof(SolbeTec.IDE).GetFields(BindingFlags.Public | BindingFlags.Static))
					foreach (object weak in field.FieldType.Name.StartsWith("WeakEventStruct") ? new[] { field.GetValue(null) }
						: field.FieldType == typeof(SolbeTec.IDE.ProjectLoadedEvent) ? new[] { "m_plain", "m_withMessage" }.Select(_f => field.FieldType.GetField(_f, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(field.GetValue(null))) : Array.Empty<object>())
						if (weak.GetType().GetField("m_event", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(weak) is { } weakEvent)
							DropListeners(weakEvent, ours);
				// the compile errors panel's frame and console listeners (added as its plugin starts) go with the plugin
				foreach (Type errors in AppDomain.CurrentDomain.GetAssemblies().Except(assemblies).Select(_a => _a.GetType("SolbeTec.Plugins.MiscPlugins.ErrorParsing.CompileErrorsModule")).Where(_t => _t != null))
				{
					SolbeTec.GUI.WindowManager.OnPreProcess.Remove((SolbeTec.GUI.PreProcessEvent)Delegate.CreateDelegate(typeof(SolbeTec.GUI.PreProcessEvent), errors.GetMethod("ProcessErrors", BindingFlags.NonPublic | BindingFlags.Static)));
					SolbeTec.Core.Utils.StudioConsole.OnWrite.Remove((SolbeTec.Core.Utils.StudioConsoleWriteDelegate)Delegate.CreateDelegate(typeof(SolbeTec.Core.Utils.StudioConsoleWriteDelegate), errors.GetMethod("Write", BindingFlags.NonPublic | BindingFlags.Static)));
				}
				// the target bars the skin's chromes gave the desktops go with its bundle (left, they would go on turning
				// later tests' targets to the ones they list)
				foreach (int id in desk.Manager.Desktops)
				{
					var bars = new List<SolbeTec.GUI.GUIBase>();
					desk.Manager.GetDesktopDetails(id)?.Chrome?.MasterToolbar?.FindGadgets(typeof(SolbeTec.GUI.Gadgets.TargetSelectButton), bars);
					bars.ForEach(_bar => _bar.Destroy());
				}
				desk.Dispose();
				SolbeTec.Graphics.DesktopManager.Current = desktop;
			}
		}

		// a weak event's listeners less those whose method is in one of the given assemblies
		static void DropListeners(object _weakEvent, HashSet<Assembly> _assemblies)
		{
			FieldInfo field = _weakEvent.GetType().GetField("m_listeners", BindingFlags.NonPublic | BindingFlags.Instance);
			if (field.GetValue(_weakEvent) is not System.Collections.IList listeners)
				return;
			Type listener = field.FieldType.GetGenericArguments()[0];
			FieldInfo del = listener.GetField("WeakDel");
			var kept = listeners.Cast<object>().Where(_l => !_assemblies.Contains(((MethodInfo)del.GetValue(_l).GetType().GetField("Method").GetValue(del.GetValue(_l))).Module.Assembly)).ToList();
			var array = Array.CreateInstance(listener, kept.Count);
			for (int i = 0; i < kept.Count; i++) array.SetValue(kept[i], i);
			field.SetValue(_weakEvent, kept.Count == 0 ? null : Activator.CreateInstance(field.FieldType, array));
		}

		/// <summary>
		/// The code editor core behind every text box (its preferences registered), which the IDE's Initialise starts
		/// before the splash loads plugins; disposing stops it and drops its preference listeners and the gutter plugins it took
		/// from the loaded plugins (its "onPluginsLoaded").
		/// </summary>
		internal static IDisposable StartCodeEditor()
		{
			foreach (Type prefs in new[] { typeof(SolbeTec.User.UserPrefs.GeneralSettings), typeof(SolbeTec.TextEditor.GMLPreferences), typeof(SolbeTec.TextEditor.Preferences.CodeEditorSettings), typeof(SolbeTec.TextEditor.Preferences.DialogCodeEditorPrefs) })
				PreferencesManager.Register(prefs);
			SolbeTec.TextEditor.TextEditorManager.Initialise();
			var gutters = SolbeTec.TextEditor.TextEditorManager.GutterPlugins.ToList();
			return new IdeSetUp.Undo(() => { SolbeTec.TextEditor.TextEditorManager.Quit(); PreferencesManager.OnLoaded.ClearListeners(); SolbeTec.TextEditor.TextEditorManager.GutterPlugins.RemoveAll(_g => !gutters.Contains(_g)); });
		}

		/// <summary>
		/// The lists and bundles of the output folder, and code editor 2's themes and languages (its plugin's start reads
		/// them from the working folder), in a temp folder a test may change.
		/// </summary>
		private static string CopyOfOutput()
		{
			string copy = Path.Combine(Path.GetTempPath(), "plugin_output_" + Guid.NewGuid().ToString("N"));
			foreach (string file in Directory.EnumerateFiles(IdeOutput, "*.json").Concat(new[] { "Plugins", "TextEditor2" }.SelectMany(_folder => Directory.EnumerateFiles(Path.Combine(IdeOutput, _folder), "*", SearchOption.AllDirectories))))
			{
				string target = Path.Combine(copy, Path.GetRelativePath(IdeOutput, file));
				Directory.CreateDirectory(Path.GetDirectoryName(target));
				File.Copy(file, target);
			}
			return copy;
		}

		[Fact]
		public void LoadsEveryListedBundleAndPutsTheirCommandsOnTheBus()
		{
			FromFolder(IdeOutput, () =>
			{
				int errors = LoadWarnings.Errors.Count;
				bool told = false;
				PluginManager.BundlesLoadedDelegate onLoaded = () => told = true;
				PluginManager.OnBundlesLoadedForFirstTime.DoOnce(onLoaded);

				Assert.True(PluginManager.LoadPlugins(out string error), error);

				Assert.True(told);
				Assert.Equal("", error);
				Assert.Equal(errors, LoadWarnings.Errors.Count);
				Assert.False(File.Exists(SafeModeFile));
				var shipped = Listed("plugin-loaders.json").Concat(Listed("plugins.json")).Where(Ships).ToList();
				Assert.Subset(shipped.ToHashSet(), BuiltBundles.ToHashSet());
				Assert.Subset(PluginManager.LoadedBundles.Select(bundle => bundle.Name).ToHashSet(), shipped.ToHashSet());
				var bus = Command.GetCommands();
				var editors = PluginManager.ResourceEditorManager.ResourceEditors.Where(editor => shipped.Contains(editor.Plugin.ParentBundle.Name)).ToList();
				Assert.Subset(editors.Select(editor => editor.Plugin.ParentBundle.Name).ToHashSet(), new HashSet<string> { "ExamplePlugin", "Feather", "SourceControlGit", "ImageEditor", "AssetBrowser", "ScriptEditor2" });
				Assert.All(editors.SelectMany(editor => editor.PluginCommands), command => Assert.Contains(command.Function.name, bus.Keys));
			});
		}

		// A user's plugin list whose bundle needs a plugin no bundle gives fails the dependency check: the start
		// falls back to the install's list and the IDE comes up with its plugins.
		[Fact]
		public void AUserListFailingItsDependencyCheckFallsBackToTheInstallsPlugins()
		{
			string bundle = Path.GetDirectoryName(TestBundle.Write("UserBundle", dependsOn: "NoSuchPlugin"));
			FromFolder(IdeOutput, () =>
			{
				string user = Path.Combine(SolbeTec.Core.Utils.MacroExpansion.Expand("${system_directory}"), "Plugins");
				Directory.CreateDirectory(Path.Combine(user, "UserBundle"));
				foreach (string file in Directory.EnumerateFiles(bundle))
					File.Copy(file, Path.Combine(user, "UserBundle", Path.GetFileName(file)));
				File.WriteAllText(Path.Combine(user, "plugins.json"), "[ { \"Name\": \"UserBundle\", \"Author\": \"tests\", \"Version\": \"1.2.0\" } ]");

				Assert.True(PluginManager.LoadPlugins(out string error), error);

				Assert.Equal("SplashScreen_PluginLoadFailedFallback", error);
				Assert.Contains(PluginManager.LoadedBundles, _b => _b.Name == "SourceControlGit");
				Assert.DoesNotContain(PluginManager.LoadedBundles, _b => _b.Name == "UserBundle");
			});
		}

		[Fact]
		public void TheLintersModuleIsCreatedWhenTheIdeHasLoaded()
		{
			FromFolder(IdeOutput, () =>
			{
				Assert.True(PluginManager.LoadPlugins(out string error), error);

				Assert.Contains(Command.GetCommands()["ide_loaded"], function => function.name == "feather_module");
				try
				{
					Command.execute("feather_module");
				}
				catch (NullReferenceException)
				{
					// the module's own start goes on to the active runtime's language spec, which needs an installed runtime
				}

				var modules = PluginManager.ResourceEditorManager.ActiveModules.Keys.ToList();
				var linter = Assert.Single(modules, module => module.GetType().FullName == "DalroMex.Feather.FeatherModule");
				Assert.NotNull(linter.Package);
				PluginManager.ResourceEditorManager.DeactivateModule(linter.GetType(), linter);
			});
		}

		[Fact]
		public void ABundleWhoseAssemblyChangedAfterSigningIsRefusedAndTheNextStartIsSafe()
		{
			string copy = CopyOfOutput();
			File.AppendAllText(Path.Combine(copy, "Plugins", "ExamplePlugin", "ExamplePlugin.dll"), "changed");

			FromFolder(copy, () =>
			{
				Assert.False(PluginManager.LoadPlugins(out string error));

				Assert.Equal("SplashScreen_PluginSafeLoadFailed", error);
				Assert.Contains(LoadWarnings.Errors, e => e is AssemblyNotSignedError signed && signed.Metadata.ParentPlugin.ParentBundle.Name == "ExamplePlugin");
				Assert.DoesNotContain(PluginManager.LoadedBundles, bundle => bundle.Name == "ExamplePlugin");
				Assert.Equal("MinimumStartup", File.ReadAllText(SafeModeFile));

				PluginManager.LoadPlugins(out _);

				Assert.Equal(PluginManager.eStartupLoad.MinimumStartup, PluginManager.StartupLoadMode);
				Assert.False(File.Exists(SafeModeFile));
			});
		}

		[Fact]
		public void ALicenceChangeUnloadsABundleWhoseFeatureIsOff()
		{
			string copy = CopyOfOutput();
			string path = Path.Combine(copy, "Plugins", "ExamplePlugin", "ExamplePlugin.gmplugin");
			var json = JsonNode.Parse(File.ReadAllText(path)).AsObject();
			json["feature_flag"] = "plugin-load-tests";
			TestBundle.Sign(json);
			File.WriteAllText(path, json.ToJsonString());
			var enabled = CoreApi.FeatureFlagsEnable.Keys.ToList();
			var disabled = CoreApi.FeatureFlagsDisable.Keys.ToList();
			bool developer = CoreApi.IsInternalDeveloper;

			FromFolder(copy, () =>
			{
				try
				{
					Assert.True(PluginManager.LoadPlugins(out string error), error);
					Assert.True(Command.CommandLicensed("47_tile_generator"));

					CoreApi.UpdateFeatureFlags(new List<string>(), new List<string>(), false);

					Assert.DoesNotContain(PluginManager.LoadedBundles, bundle => bundle.Name == "ExamplePlugin");
					Assert.Contains(PluginManager.LoadedBundles, bundle => bundle.Name == "SourceControlGit");
					Assert.False(Command.CommandLicensed("47_tile_generator"));
				}
				finally
				{
					CoreApi.UpdateFeatureFlags(enabled, disabled, developer);
				}
			});
		}

		[Fact]
		public void CodeEditor2StartsWithItsPluginOnItsFlagAndTheBookmarkManagerComesOnIdeLoaded()
		{
			var enabled = CoreApi.FeatureFlagsEnable.Keys.ToList();
			var disabled = CoreApi.FeatureFlagsDisable.Keys.ToList();
			bool developer = CoreApi.IsInternalDeveloper;

			FromFolder(IdeOutput, () =>
			{
				try
				{
					// the test's own call: the feature the licence would give, and the user's choice of editor
					CoreApi.UpdateFeatureFlags(new List<string> { "code-editor" }, new List<string>(), false);
					SolbeTec.Core.Utils.Preferences.PreferencesManager.Set("cloud.Code Editor 2.Enabled", true);

					Assert.True(PluginManager.LoadPlugins(out string error), error);

					Assert.Contains(PluginManager.LoadedBundles, bundle => bundle.Name == "ScriptEditor2");
					Assert.True(TextEditor2Panel.IsEnabled);
					// the default theme, found by the name the code looks up
					Assert.Equal("Dark.tmTheme", Path.GetFileName(TextMateThemeManager.Default.Path));
					var grammar = TextMateGrammarManager.GetAllViaFileExtension("scr_player.gml").Single();
					var lines = grammar.Tokenizer.TokenizeMultiLine("var s = \"a\"; // b\nreturn 0x1F + 2.5;");
					string Scope(int line, int index) => lines[line].Last(t => t.StartIndex <= index && index < t.EndIndex).Scope.Last();
					Assert.Equal(new[] { "keyword.control.gml", "string.quoted.double.gml", "comment.line.double-slash.gml" }, new[] { Scope(0, 0), Scope(0, 8), Scope(0, 13) });
					Assert.Equal(new[] { "keyword.control.gml", "constant.numeric.gml", "constant.numeric.gml" }, new[] { Scope(1, 0), Scope(1, 7), Scope(1, 14) });

					// ide_loaded makes the bookmark manager, which the resource editor manager installs
					Command.execute("open_bookmark_manager");
					var bookmarks = Assert.Single(PluginManager.ResourceEditorManager.ActiveModules.Keys, module => module.GetType().Name == "BookmarkManager");
					Assert.Same(bookmarks, SolbeTec.IDE.BookmarkManager);
					PluginManager.ResourceEditorManager.DeactivateModule(bookmarks.GetType(), bookmarks);
					Assert.Null(SolbeTec.IDE.BookmarkManager);
				}
				finally
				{
					SolbeTec.Core.Utils.Preferences.PreferencesManager.Set("cloud.Code Editor 2.Enabled", false);
					CoreApi.UpdateFeatureFlags(enabled, disabled, developer);
				}
			});
		}

		[Fact]
		public void Code_editor_2_on_its_flag_opens_a_script_through_its_plugins_command_coloured_editable_bookmarked_and_saved()
		{
			var enabled = CoreApi.FeatureFlagsEnable.Keys.ToList();
			var disabled = CoreApi.FeatureFlagsDisable.Keys.ToList();
			bool developer = CoreApi.IsInternalDeveloper;
			var saveCode = SaveHelper.SaveCodeCallback;
			using var desk = new GuiDesk();
			FromFolder(IdeOutput, () =>
			{
				using var codeEditor = StartCodeEditor();
				IdeProject project = null;
				SolbeTec.GUI.GUIBase editorWindow = null, editor = null;
				try
				{
					// the fonts, as the IDE's start finds them before plugins load
					if (global::Graphics.Text.HbFontManager.DefaultFace == null)
					{
						global::Graphics.Text.HbFontManager.Initialize();
						global::Graphics.Text.HbFontManager.SetDefaultFont("DejaVu Sans");
					}
					// the test's own call: the feature the licence would give, and the user's choice of editor
					CoreApi.UpdateFeatureFlags(new List<string> { "code-editor" }, new List<string>(), false);
					PreferencesManager.Set("cloud.Code Editor 2.Enabled", true);
					Assert.True(PluginManager.LoadPlugins(out string error), error);
					// the code editor's ide_loaded steps: its components collected, the bookmark manager made
					Command.execute("onPluginsLoaded");
					Command.execute("open_bookmark_manager");
					IdeProject.SetUpIde();
					project = new IdeProject();
					var script = (GMScript)project.Project.FindResourceByName("scr_player_move");

					Command.execute("open_script_editor", new List<ResourceBase> { script });

					var tab = Assert.Single(SolbeTec.GUI.Gadgets.Documents2.DocumentTabItem.FindAllDocumentTabs(script));
					editorWindow = tab.GetParentWindow();
					var preview = Assert.IsType<SolbeTec.GUI.Gadgets.TextEditor2.DocumentPreviewWindow>(Assert.Single(tab.TabPanel.ChildGadgets));
					editor = preview;
					var panel = preview.GetPanelForAsset<SolbeTec.GUI.Gadgets.TextEditor2.TextEditorPanel>(script);
					Assert.Equal(IdeProject.ScriptCode, panel.Document.Lines.ToString());
					// its tokens coloured by the GML grammar
					Assert.Equal("keyword.control.gml", panel.Document.Lines[0].FullTokens[0].Scope.Last());

					desk.Manager.SetFocus(panel, true);
					panel.Cursor.Set(2, 1, SolbeTec.TextEditor2.eCursorMode.Line);
					// a bookmark on the cursor's line is listed for the script
					Command.execute("set_bookmark_1");
					Assert.Equal(2, Assert.Single(SolbeTec.IDE.BookmarkManager.GetDocument2Bookmarks(script)).Line);
					SolbeTec.Tests.GUI.SdlKeys.Type("jump();");
					Assert.Equal("function player_jump(_height)\n{\n\tjump();return _height * 2;\n}\n", panel.Document.Lines.ToString());

					// the project saved as the program saves it: the script's file holds the edit
					bool? saved = null;
					SolbeTec.IDE.SaveProjectIncremental((_ok, _) => saved = _ok);
					// (its end comes back on the main loop's tick)
					System.Threading.SpinWait.SpinUntil(() => { desk.Manager.Tick(); return saved != null; }, TimeSpan.FromSeconds(30));
					Assert.True(saved);
					Assert.Equal(panel.Document.Lines.ToString(), File.ReadAllText(script.GetFullScriptPath()));
				}
				finally
				{
					// the editor window goes with the test, and the focus its opening queued for the next frame's
					// post-input and the minimap refresh its typing queued for its post-layout run here (there is no
					// frame to draw it into)
					desk.Manager.PostInput();
					try { desk.Manager.PostLayout(); } catch (InvalidOperationException) { }
					editor?.Destroy();
					editorWindow?.Destroy();
					project?.Dispose();
					SaveHelper.SaveCodeCallback = saveCode;
					PreferencesManager.Set("cloud.Code Editor 2.Enabled", false);
					CoreApi.UpdateFeatureFlags(enabled, disabled, developer);
				}
			});
		}
	}
}
