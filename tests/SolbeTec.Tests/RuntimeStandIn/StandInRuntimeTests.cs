using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using FendaRen;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.FileAPI;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Resources;
using SolbeTec.Runtime;
using SolbeTec.GUI;
using SolbeTec.Plugins;
using SolbeTec.Tests.CorePluginsTests;
using SolbeTec.Tests.FendaRen;
using SolbeTec.Tests.GoTo;
using SolbeTec.Tests.IDE;
using SolbeTec.TextEditor;
using SolbeTec.User;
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
		internal static readonly string StubRuntime = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "stubs", "runtime"));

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

		/// <summary>A project folder with one script per entry (name, code), as the build tool reads it.</summary>
		private string Project(params (string name, string code)[] _scripts)
		{
			string project = Path.Combine(m_dir, "Game");
			foreach (var (name, code) in _scripts)
			{
				Directory.CreateDirectory(Path.Combine(project, "scripts", name));
				File.WriteAllText(Path.Combine(project, "scripts", name, name + ".gml"), code);
			}
			return project;
		}

		/// <summary>
		/// The build file and command line the build's WriteToBuildFile writes (its environment's
		/// keys as CreateDefaultEnvironment and a run fill them), then the build tool run as it runs it.
		/// </summary>
		private CmdProcess BuildTool(string _project, string _command)
		{
			var env = new Dictionary<string, string>
			{
				{ "targetFile", "" }, { "debug", "False" }, { "config", "Default" },
				{ "outputFolder", Path.Combine(m_dir, "temp", "Game_0_VM") }, { "projectName", "Game" },
				{ "projectDir", _project }, { "projectPath", Path.Combine(_project, "Game.yyp") },
				{ "tempFolder", Path.Combine(m_dir, "temp") }, { "runtimeLocation", MacroExpansion.Expand("${runtimeLocation}") },
				{ "compile_output_file_name", Path.Combine(m_dir, "temp", "Game_0_VM", "Game.win") },
			};
			string buildFile = Path.Combine(m_dir, "temp", "build.bff");
			Directory.CreateDirectory(Path.GetDirectoryName(buildFile));
			File.WriteAllText(buildFile, JsonHelper.SerializeObject(env, true, true));
			var process = new CmdProcess(MacroExpansion.Expand("${igor_path}"), string.Format("-j={2} {3} -options=\"{0}\" {1} -- " + _command, buildFile, "-q", 8, ""),
				eOutputStream.Error | eOutputStream.Important, false);
			process.Run();
			return process;
		}

		[Fact]
		public void TheActiveRuntimeIsTheListedInstalledOneAndItsBuildToolReportsUnbalancedBrackets()
		{
			ActivateStandIn();
			// the build tool's path as the signed configuration names it, under the active runtime
			MacroExpansion.Add("igor_path", "${runtimeLocation}/bin/Igor");

			Assert.Equal(new Version(1, 0, 0, 0), RuntimeEntry.Active.Version);
			Assert.Equal(Path.Combine(StubRuntime, "runtime-1.0.0.0"), MacroExpansion.Expand("${runtimeLocation}"));

			string project = Project(("scr_ok", "function scr_ok() {\n\treturn 1;\n}\n"), ("scr_broken", "function scr_broken() {\n\tvar a = max(1, 2;\n}\n"));
			CmdProcess run = BuildTool(project, "Linux Run");

			Assert.Equal(1, run.ExitCode);
			// the compile errors panel reads "Error : <script>(<line from 0>) : <message>"
			Assert.Contains("Error : gml_GlobalScript_scr_broken(1) : missing closing bracket for \"(\"", run.StdoutLines);
			Assert.DoesNotContain(run.StdoutLines, line => line.Contains("scr_ok"));
			Assert.DoesNotContain("Igor complete.", run.StdoutLines);

			File.WriteAllText(Path.Combine(project, "scripts", "scr_broken", "scr_broken.gml"), "function scr_broken() {\n\tvar a = max(1, 2);\n}\n");
			run = BuildTool(project, "Linux Run");

			Assert.Equal(0, run.ExitCode);
			Assert.Equal("Igor complete.", run.StdoutLines.Last());
			Assert.True(File.Exists(Path.Combine(m_dir, "temp", "Game_0_VM", "Game.win")));

			CmdProcess clean = BuildTool(project, "Linux Clean");

			Assert.Equal(0, clean.ExitCode);
			Assert.False(Directory.Exists(Path.Combine(m_dir, "temp", "Game_0_VM")));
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
			var output = new List<string>();
			StudioConsoleWriteDelegate heard = (_type, _stream, _key, _text) => { lock (output) output.Add(_text as string); };
			StudioConsole.OnWrite.DoEveryTime(heard);
			var done = new ManualResetEventSlim();
			bool? succeeded = null;
			try
			{
				// what the import command hands the project tool
				ProjectManager.CallProjectTool("PROJECT SAVE SOURCE=\"" + gmx + "\" DESTINATION=\"" + destination + "\"", _success =>
				{
					succeeded = _success;
					done.Set();
				}, false);
				Assert.True(done.Wait(TimeSpan.FromSeconds(20)));
			}
			finally
			{
				StudioConsole.OnWrite.Remove(heard);
				ProjectTool.EnsureResourceTypesListFileDeleted();
			}

			Assert.False(succeeded);
			Assert.False(File.Exists(destination));
			lock (output)
			{
				Assert.Contains(output, line => line != null && line.StartsWith("Resource types: {"));
				Assert.Contains(output, line => line != null && line.Contains("cannot convert the older project " + gmx));
			}
		}

		[Fact]
		public void TheLinterKnowsTheSpecsBuiltInFunctions()
		{
			var features = typeof(SolbeTec.IDE).GetField("DefaultFeaturesEnabled", BindingFlags.NonPublic | BindingFlags.Static);
			PluginManagerLoadTests.FromFolder(PluginManagerLoadTests.IdeOutput, () =>
			{
				// what the signed configuration and the start give: the linter's feature, the platform
				// table, the unlicensed offline user the login tests use, the first code editor (the linter hooks it)
				MacroExpansion.Add("feature_flags_enable", "intellisense");
				features.SetValue(null, null);
				global::A.RuntimeTargets.Initialize();
				SolbeTec.IDE.UserManager.A(new User.User("42", "someone", null, "someone@example.invalid", true, null, null, null, null, null, null));
				Language.Initialise();
				PreferencesManager.Register(typeof(GMLPreferences));
				SolbeTec.GUI.Styles.StyleManager.Initialise();
				TextEditorManager.Initialise();
				ActivateStandIn();
				dynamic linter = null;
				IdeProject project = null;
				try
				{
					Assert.True(PluginManager.LoadPlugins(out string error), error);
					Command.execute("feather_module");
					linter = PluginManager.ResourceEditorManager.ActiveModules.Keys.Single(module => module.GetType().FullName == "DalroMex.Feather.FeatherModule");
					project = new IdeProject("function player_jump(_height)\n{\n\treturn point_distance(0, 0, _height);\n}\n");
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
					var messages = new List<string>();
					foreach (dynamic context in linter.Project.Contexts)
						foreach (dynamic message in context.Messages)
							messages.Add((string)message.Code + " " + (string)message.Content);
					// point_distance takes four arguments
					Assert.Contains(messages, message => message.StartsWith("GM1020 ") && message.Contains("point_distance"));
				}
				finally
				{
					if (linter != null)
					{
						// the linter's parse thread runs while it has a project
						try { ((Task)((object)linter).GetType().GetMethod("CloseFeatherProject", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(linter, null)).Wait(TimeSpan.FromSeconds(10)); }
						catch (AggregateException) { }
						PluginManager.ResourceEditorManager.DeactivateModule(((object)linter).GetType(), linter);
					}
					project?.Dispose();
					SolbeTec.IDE.UserManager.A((User.User)null);
					features.SetValue(null, null);
					TextEditorManager.Quit();
					PreferencesManager.OnLoaded.ClearListeners();
				}
			});
		}
	}
}
