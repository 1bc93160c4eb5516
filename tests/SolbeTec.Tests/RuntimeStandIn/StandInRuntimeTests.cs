using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Resources;
using SolbeTec.Runtime;
using SolbeTec.Plugins;
using SolbeTec.Tests.CorePluginsTests;
using SolbeTec.Tests.GoTo;
using SolbeTec.Tests.IDE;
using SolbeTec.TextEditor;
using SolbeTec.User;
using SolbeTec.Utils;
using Xunit;

namespace SolbeTec.Tests.RuntimeStandIn
{
	/// <summary>
	/// The installed runtime the IDE builds with and converts projects through, found as the program
	/// finds it: the runtime base folder (a macro of the signed configuration) holds the runtime list
	/// and the runtime's folder, and the account code's runtime step makes the installed one active,
	/// which sets ${runtimeLocation}. No one signs in: the tests start at that step.
	/// </summary>
	[Collection("CoreOS SDL")]
	public class StandInRuntimeTests : IDisposable
	{
		private static readonly string StubRuntime = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "stubs", "runtime"));

		private readonly string m_dir = IdeSetUp.Start("runtime-standin-");

		public void Dispose()
		{
			RuntimeEntry.Active = null;
			try { Directory.Delete(m_dir, true); } catch (IOException) { }
		}

		/// <summary>
		/// The runtime base folder as the signed configuration gives it, then the account code's
		/// step that picks the runtime from the runtime list (as it runs after a sign-in).
		/// </summary>
		internal static void ActivateStandIn()
		{
			MacroExpansion.Add("runtimeBaseLocation", StubRuntime);
			// IDE.Initialise makes the runtime list before the account code fills it
			typeof(SolbeTec.IDE).GetProperty("Runtimes").SetValue(null, new List<RuntimeEntry>());
			RuntimeEntry.Active = null;
			global::A.UserAccountManager man = SolbeTec.IDE.UserManager;
			man.bqu.State = eLoginState.RuntimeRSSDownloaded;
			man.E();
		}

		private static readonly Assembly MiscPlugins = typeof(SolbeTec.Plugins.MiscPlugins.ProgramFlowDialogs).Assembly;

		private static object CallMisc(string _type, string _method, params object[] _args) =>
			MiscPlugins.GetType("SolbeTec.Plugins.MiscPlugins." + _type).GetMethod(_method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, _args);

		/// <summary>
		/// A build step as the build's modules hand it on (RunLinux, CleanProgram): the build
		/// environment with the output file, written to the build file, and the build tool run on it
		/// (Common.WriteToBuildFile); gives the tool's exit code and its lines on the build output.
		/// </summary>
		private static (int exit, List<string> lines) BuildStep(string _command, string _targetFile = null)
		{
			var env = (Dictionary<string, string>)CallMisc("Build.Common", "CreateDefaultEnvironment", "VM");
			env["compile_output_file_name"] = Path.Combine((string)CallMisc("Build.Common", "DestFolder", "VM"), "Game.win");
			// a package step names the package the user chose (PackageProgram.DoLinuxPackageBuild)
			if (_targetFile != null)
				env["targetFile"] = _targetFile;
			var lines = new List<string>();
			StudioConsoleWriteDelegate heard = (_type, _stream, _key, _text) => { if (_stream.HasFlag(eOutputStream.Output)) lock (lines) lines.Add(_text as string); };
			StudioConsole.OnWrite.DoEveryTime(heard);
			int exit = int.MinValue;
			var done = new ManualResetEventSlim();
			CmdProcess.OnCmdCompletion completed = _code => { exit = _code; done.Set(); };
			try
			{
				CallMisc("Build.Common", "WriteToBuildFile", env, _command, completed, true);
				// the main loop's file system tick runs the writes' callbacks
				Assert.True(SpinWait.SpinUntil(() => { SolbeTec.FileAPI.FileSystem.Tick(false); return done.IsSet; }, TimeSpan.FromSeconds(30)));
			}
			finally { StudioConsole.OnWrite.Remove(heard); }
			lock (lines) return (exit, lines.ToList());
		}

		[Fact]
		public void TheActiveRuntimesBuildToolReportsAnUnbalancedBracketWithScriptAndLinePackagesStopsAndCleans()
		{
			ActivateStandIn();
			Assert.Equal(new Version(1, 0, 0, 0), RuntimeEntry.Active.Version);
			Assert.Equal(Path.Combine(StubRuntime, "runtime-1.0.0.0"), MacroExpansion.Expand("${runtimeLocation}"));
			// the build tool's path as the signed configuration names it, under the active runtime, and
			// the folders the IDE's start names
			MacroExpansion.Add("igor_path", "${runtimeLocation}/bin/Igor");
			foreach (string folder in new[] { "temp_directory", "asset_compiler_cache_directory", "user_directory" })
				MacroExpansion.Add(folder, Path.Combine(m_dir, folder));
			IdeProject.SetUpIde();
			using var project = new IdeProject("function player_jump(_height)\n{\n\treturn max(_height, 2;\n}\n");
			string output = (string)CallMisc("Build.Common", "DestFolder", "VM");

			var (exit, lines) = BuildStep("Linux Run");

			Assert.NotEqual(0, exit);
			string error = Assert.Single(lines, line => line.StartsWith("Error : "));
			// what the compile errors panel reads from the line: the script and the line (counted from 0)
			var result = (SearchReplace.Result)CallMisc("ErrorParsing.CommonErrorParsing", "ParseCompileError", error);
			Assert.Same(project.Project.FindResourceByName("scr_player_move"), result.resource);
			Assert.Equal(2, result.lineNum);
			Assert.DoesNotContain("Igor complete.", lines);

			// brackets in a string and in comments are not the code's
			File.WriteAllText(Path.Combine(project.Dir, "scripts", "scr_player_move", "scr_player_move.gml"), "function player_jump(_height)\n{\n\tshow_debug_message(\"(:\"); // )\n\t/* { */ return max(_height, 2);\n}\n");
			(exit, lines) = BuildStep("Linux Run");

			Assert.Equal(0, exit);
			Assert.Equal("Igor complete.", lines.Last());
			Assert.True(File.Exists(Path.Combine(output, "Game.win")));

			// a stop: no game runs, so nothing is built
			File.Delete(Path.Combine(output, "Game.win"));
			(exit, lines) = BuildStep("Linux Stop");
			Assert.Equal(0, exit);
			Assert.Equal("Stopping Linux: no game is running", Assert.Single(lines));
			Assert.False(File.Exists(Path.Combine(output, "Game.win")));

			// a package is written where the user chose, a zip of the build
			string package = Path.Combine(m_dir, "chosen", "Game.zip");
			Directory.CreateDirectory(Path.GetDirectoryName(package));
			(exit, lines) = BuildStep("Linux Package", package);
			Assert.Equal(0, exit);
			using (var zip = System.IO.Compression.ZipFile.OpenRead(package))
				Assert.NotEmpty(zip.Entries);

			(exit, _) = BuildStep("Linux Clean");

			Assert.Equal(0, exit);
			Assert.False(Directory.Exists(output));
		}

		[Fact]
		public void AnOlderProjectsImportIsRefusedByTheProjectTool()
		{
			ActivateStandIn();
			MacroExpansion.Add("temp_directory", Path.Combine(m_dir, "temp"));
			// the IDE's start: the project tool's preferences, then the resource types list it hands the tool
			ProjectTool.Initialize();
			ProjectTool.EnsureResourceTypesListFileCreated();
			PreferencesManager.Set(ProjectToolPrefs.LocationOverrideName, MacroExpansion.Expand("${runtimeLocation}/bin/ProjectTool"));
			string gmx = Path.Combine(m_dir, "Old", "Old.project.gmx");
			Directory.CreateDirectory(Path.GetDirectoryName(gmx));
			File.WriteAllText(gmx, "<assets><scripts name=\"scripts\"/></assets>");
			string destination = Path.Combine(m_dir, "New", "Old.yyp");
			var done = new ManualResetEventSlim();
			(bool started, int exit, System.Collections.Immutable.ImmutableArray<string> output) result = default;
			try
			{
				// what the import command hands the project tool (ProjectManager.CallProjectTool, whose
				// failure path then offers a project tool upgrade and shows the conversion failed)
				ProjectTool.Run("PROJECT SAVE SOURCE=\"" + gmx + "\" DESTINATION=\"" + destination + "\"", (_started, _exit, _output) =>
				{
					result = (_started, _exit, _output);
					done.Set();
				});
				Assert.True(done.Wait(TimeSpan.FromSeconds(20)));
			}
			finally
			{
				ProjectTool.EnsureResourceTypesListFileDeleted();
				// the start's preference hooks go with this test (the next preferences load would run them)
				PreferencesManager.OnLoaded.Remove((PreferencesManager.PreferenceLoadedEvent)Delegate.CreateDelegate(typeof(PreferencesManager.PreferenceLoadedEvent), typeof(ProjectToolPrefs).GetMethod("UpdateProjectToolPath", BindingFlags.NonPublic | BindingFlags.Static)));
				PreferencesManager.OnChange.Remove((PreferencesManager.PreferenceChangeEvent)Delegate.CreateDelegate(typeof(PreferencesManager.PreferenceChangeEvent), typeof(ProjectToolPrefs).GetMethod("OnPreferencesUpdated", BindingFlags.NonPublic | BindingFlags.Static)));
			}

			Assert.True(result.started);
			Assert.Equal(1, result.exit);
			Assert.False(File.Exists(destination));
			// the tool's output, which the IDE shows in its project tool output
			Assert.Contains(result.output, line => line.StartsWith("Resource types: {"));
			Assert.Contains(result.output, line => line.Contains("cannot convert the older project " + gmx));
		}

		/// <summary>
		/// The linter's module as the IDE starts it, then the project _open makes (disposing what it hands
		/// back closes it), turned on and linted as its settings handler reopens it; _test gets the module.
		/// </summary>
		private static void InLinter(Func<SolbeTec.Tests.GUI.GuiDesk, (IdeProject project, IDisposable owner)> _open, Action<dynamic, IdeProject> _test)
		{
			// the window manager and the master desktop, as IDE.Initialise makes them (the linter shows its
			// progress and its panel there)
			using var desk = new SolbeTec.Tests.GUI.GuiDesk();
			var desktop = SolbeTec.Graphics.DesktopManager.Current;
			SolbeTec.Graphics.DesktopPreferences.InitialisePreferences();
			// IDE.Initialise's shortcut manager (a text box reads the pressed hotkeys), once per process
			if (SolbeTec.KeyboardShortcuts.KeyboardShortcutManager.CurrentCombo == null)
				SolbeTec.KeyboardShortcuts.KeyboardShortcutManager.Initialize();
			int master = desk.Manager.AddDesktopEmpty(0, 0, 1024, 768, "linter", global::Core.CoreOS.Graphics.WindowState.Normal, true).DesktopId;
			var features = typeof(SolbeTec.IDE).GetField("DefaultFeaturesEnabled", BindingFlags.NonPublic | BindingFlags.Static);
			PluginManagerLoadTests.FromFolder(PluginManagerLoadTests.IdeOutput, () =>
			{
				Assert.True(PluginManager.LoadPlugins(out string error), error);
				// what the signed configuration and the start give: the linter's feature, the platform
				// table, the unlicensed offline user the login tests use, the first code editor (the linter hooks it)
				MacroExpansion.Add("feature_flags_enable", "intellisense");
				features.SetValue(null, null);
				global::A.RuntimeTargets.Initialize();
				SolbeTec.IDE.UserManager.A(new User.User("42", "someone", null, "someone@example.invalid", true, null, null, null, null, null, null));
				Language.Initialise();
				PreferencesManager.Register(typeof(SolbeTec.TextEditor.Preferences.CodeEditorSettings));
				PreferencesManager.Register(typeof(SolbeTec.TextEditor.Preferences.DialogCodeEditorPrefs));
				PreferencesManager.Register(typeof(GMLPreferences));
				SolbeTec.GUI.Styles.StyleManager.Initialise();
				TextEditorManager.Initialise();
				ActivateStandIn();
				dynamic linter = null;
				IDisposable owner = null;
				try
				{
					Command.execute("feather_module");
					linter = PluginManager.ResourceEditorManager.ActiveModules.Keys.Single(module => module.GetType().FullName == "DalroMex.Feather.FeatherModule");
					(IdeProject project, owner) = _open(desk);
					// the script type's IDE data, which the resource plugin attaches as the IDE loads
					var meta = (ResourceMetaData)SerialiseInfo.GetMetaData(nameof(GMScript));
					if (meta.GetUserData<IDEAssetData>() == null)
						meta.SetUserData(new IDEAssetData(meta, "ResourceTree_GMScript", null, null));
					// every project has its main options
					project.Project.Options.Add(new GMMainOptions());

					// the linter turned on, and the project reopened as its settings handler does (which first
					// relabels the main menu, absent here): it lints the project
					linter.Settings.Enabled = true;
					((Task)linter.ReloadFeatherProject()).Wait(TimeSpan.FromSeconds(30));
					_test(linter, project);
				}
				finally
				{
					if (linter != null)
					{
						// the linter's parse thread runs while it has a project
						try { ((Task)((object)linter).GetType().GetMethod("CloseFeatherProject", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(linter, null)).Wait(TimeSpan.FromSeconds(10)); }
						catch (AggregateException) { }
						// its closing steps on the main loop's pre-process pass (code editor 1 gets its own completion back)
						SolbeTec.GUI.WindowManager.OnPreProcess.Throw(TimeSpan.Zero);
						PluginManager.ResourceEditorManager.DeactivateModule(((object)linter).GetType(), linter);
						// the linter hears every later project load for the program's life
						SolbeTec.IDE.OnProjectLoaded.Remove((Action)Delegate.CreateDelegate(typeof(Action), (object)linter, ((object)linter).GetType().GetMethod("IDE_OnProjectLoaded", BindingFlags.NonPublic | BindingFlags.Instance)));
					}
					owner?.Dispose();
					SolbeTec.IDE.UserManager.A((User.User)null);
					MacroExpansion.Remove("feature_flags_enable");
					features.SetValue(null, null);
					desk.Manager.CloseDesktop(master);
					SolbeTec.Graphics.DesktopManager.Current = desktop;
					TextEditorManager.Quit();
					PreferencesManager.OnLoaded.ClearListeners();
				}
			});
		}

		[Fact]
		public void TheLinterKnowsTheSpecsBuiltInFunctions()
		{
			InLinter(_ => { var made = new IdeProject("function player_jump(_height)\n{\n\treturn point_distance(0, 0, _height);\n}\n"); return (made, made); }, (linter, project) =>
			{
				var messages = new List<string>();
				foreach (dynamic context in linter.Project.Contexts)
					foreach (dynamic message in context.Messages)
						messages.Add((string)message.Code + " " + (string)message.Content);
				// point_distance takes four arguments
				Assert.Contains(messages, message => message.StartsWith("GM1020 ") && message.Contains("point_distance"));

				// code editor 1, handed the linter's completion as the project loaded (on the main loop's
				// pre-process pass), offers the spec's function
				var script = (GMScript)project.Project.FindResourceByName("scr_player_move");
				var view = TextEditorManager.RequestDocumentView(script.GetFullScriptPath(), script, null, "var d = point_d", new DocumentSettings(PreferencesManager.Get<SolbeTec.TextEditor.Preferences.CodeEditorSettings>()), false);
				view.SetCursorToEnd();
				// (the linter's parse runs on its own thread: frames go on until the completion comes)
				System.Threading.SpinWait.SpinUntil(() =>
				{
					SolbeTec.GUI.WindowManager.OnPreProcess.Throw(TimeSpan.Zero);
					global::FendaRen.CodeEditor.CodeCompletion.RequestCodeCompletion(view);
					return global::FendaRen.CodeEditor.CodeCompletion.GetCurrentCodeCompletions(view)?.Items != null;
				}, TimeSpan.FromSeconds(10));
				Assert.Contains(global::FendaRen.CodeEditor.CodeCompletion.GetCurrentCodeCompletions(view).Items, item => item.Name == "point_distance");
			});
		}

		// The linter's "change 'for' to 'repeat'" quick fixes, each run as its menu entry runs it (the last first), rewrite
		// a loop counting up by one from 0 while i < n as repeat (n), and leave a loop of another count as it is.
		[Fact]
		public void TheRepeatQuickFixRewritesOnlyALoopThatCountsUpFromZero()
		{
			InLinter(_ => { var made = new IdeProject("for (var i = 0; i < 3; i++) x++;\nfor (var j = 0; j <= 3; j++) y++;\n"); return (made, made); }, (linter, project) =>
			{
				var fixes = new List<dynamic>();
				foreach (dynamic context in linter.Project.Contexts)
					foreach (dynamic fix in context.QuickFixes)
						if ((string)fix.Description == "Change 'for' statement to 'repeat' statement")
							fixes.Insert(0, fix);
				Assert.Equal(2, fixes.Count);
				fixes.ForEach(fix => fix.Action());
				string code = File.ReadAllText(Path.Combine(project.Dir, "scripts", "scr_player_move", "scr_player_move.gml"));
				Assert.Matches(@"^repeat \( ?3\) x\+\+;\nfor \(var j = 0; j <= 3; j\+\+\) y\+\+;\n$", code);
			});
		}

		[Fact]
		public void RenamingAFunctionThroughTheLintersCommandRenamesItInBothScripts()
		{
			SolbeTec.Tests.TextEditor.CodeEditor1 editor = null;
			InLinter(_desk => { editor = new SolbeTec.Tests.TextEditor.CodeEditor1(_desk, _otherScript: "player_jump(3);\n"); return (editor.Project, editor); }, (linter, project) =>
			{
				// the linter's panel opened on the main loop's pre-process pass; the call in the other script, opened
				// in code editor 1 with the cursor at the start of the name (the script's first column)
				SolbeTec.GUI.WindowManager.OnPreProcess.Throw(TimeSpan.Zero);
				var view = editor.Open("scr_other").GetDocument();
				view.SetCursorToPosition(0, 0);
				// (the linter parses an opened script again on its own thread: it is let finish, as the user's pause would)
				Func<string, object> field = _name => ((object)linter).GetType().GetField(_name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(linter);
				Assert.True(System.Threading.SpinWait.SpinUntil(() => ((System.Collections.ICollection)field("parseQueue")).Count == 0
					&& ((System.Threading.Thread)field("bgThread")).ThreadState.HasFlag(System.Threading.ThreadState.WaitSleepJoin), TimeSpan.FromSeconds(10)));

				Command.execute("rename_identifier");

				// the linter's rename window, its field focused with the old name selected: the new name typed, then Enter
				var desk = SolbeTec.IDE.WindowManager;
				var window = (SolbeTec.GUI.Gadgets.Window)desk.ActiveWindow;
				Assert.Equal("ApplyRefactorWindow", window.GetType().Name);
				SolbeTec.Tests.GUI.SdlKeys.Type("player_leap");
				// (the field's editor takes the keys on the frame's post-input pass)
				desk.PostInput();
				SolbeTec.Tests.GUI.SdlKeys.Press(global::Core.CoreOS.Input.Key.Enter, global::Core.CoreOS.Input.Scancode.Return);

				Assert.True(window.Closing);
				// the open script's document and the other script's file; then the save writes the open one
				Assert.Equal("player_leap(3);\n", view.GetDocument().GetText());
				string declaration = Path.Combine(project.Dir, "scripts", "scr_player_move", "scr_player_move.gml");
				Assert.Equal("function player_leap(_height)\n{\n\treturn _height * 2;\n}\n", File.ReadAllText(declaration));
				SolbeTec.Tests.MiscPlugins.ProjectLifeCycleTests.CtrlS();
				Assert.Equal("player_leap(3);\n", File.ReadAllText(Path.Combine(project.Dir, "scripts", "scr_other", "scr_other.gml")));
			});
		}
	}
}
