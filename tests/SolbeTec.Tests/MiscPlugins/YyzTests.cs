using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.SourceControl;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using Xunit;

namespace SolbeTec.Tests.MiscPlugins
{
	/// <summary>The project exported to an archive and imported back, through MiscPlugins' commands.</summary>
	[Collection("CoreOS SDL")]
	public class YyzTests
	{
		private static bool Active(string _module) => PluginManager.ResourceEditorManager.ActiveModules.Keys.Any(_m => _m.GetType().Name == _module);

		// The export writes the project, saved whole into a temporary folder, into the archive; the
		// import unpacks it into a new project folder and opens it with the same resources.
		[Fact]
		public void AProjectExportedToYyzIsImportedBackWithTheSameResources() => ExportAndImport(false);

		// An import into a folder that already holds a project (the import replaces it) asks first; after Yes it goes on as above.
		[Fact]
		public void AnImportIntoAFolderWithAProjectGoesOnAfterYes() => ExportAndImport(true);

		/// <param name="_besideAProject">the folder imported into holds a project: the question it asks is answered Yes</param>
		private static void ExportAndImport(bool _besideAProject)
		{
			ProjectJobsTests.WithMisc(misc =>
			{
				var before = PluginManager.ResourceEditorManager.ActiveModules.Keys.ToList();
				try { ExportAndImport(misc, _besideAProject); }
				finally
				{
					foreach (var module in PluginManager.ResourceEditorManager.ActiveModules.Keys.Except(before).ToList())
						PluginManager.ResourceEditorManager.DeactivateModule(module.GetType(), module);
				}
			});
		}

		/// <summary>The project exported by the export menu's command, its save dialog answering _yyz; the exporter's log lines.</summary>
		private static string Export(ProjectJobsTests.Misc misc, string _yyz)
		{
			TextWriter console = Console.Out;
			var log = new StringWriter();
			Console.SetOut(log);
			try
			{
				ProjectJobsTests.WithPickedFile(_yyz, () =>
				{
					// the plugin's "ide_loaded" function that creates the program-flow module (it answers save_project
					// and the import commands; its file dialogs are made here)
					var create = Command.GetCommands()["ide_loaded"].Single(_f => _f.description == "Create the program flow dialogs module");
					typeof(Command).GetMethod("CreateModule", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { create, new object[0], null });
					Command.execute("menu_export_yyz_project");
				});
				misc.Pump(() => !Active("YYZExporterModule"));
			}
			finally { Console.SetOut(console); }
			return log.ToString();
		}

		/// <summary>A source-control plugin whose project is under source control.</summary>
		public class ActiveSourceControl : DispatchProxy
		{
			protected override object Invoke(MethodInfo _method, object[] _args) => _method.Name == "isActive";
		}

		// An export whose save dialog gives no file name is refused; source control, paused for the
		// export, is active again.
		[Fact]
		public void AnExportWithNoFileNameIsRefusedAndSourceControlIsActiveAgain()
		{
			ProjectJobsTests.WithMisc(misc =>
			{
				SourceControl.InitialiseSourceControlPlugin(DispatchProxy.Create<ISourceControl, ActiveSourceControl>(), null);
				try
				{
					Export(misc, "");
					var refused = misc.Details.OnTopWindowList.Concat(misc.Details.WindowList).OfType<MessageDialog>().Single(_d => !_d.Closing);
					refused.Close();
					Assert.True(SourceControl.IsActive());
				}
				finally { SourceControl.InitialiseSourceControlPlugin(null, null); }
			});
		}

		private static void ExportAndImport(ProjectJobsTests.Misc misc, bool _besideAProject)
		{
			string[] names = misc.Project.Project.resources.Select(_r => _r.id.name).OrderBy(_n => _n).ToArray();
			string yyz = Path.Combine(misc.Dir, "Game.yyz");
			// the archive written, and its folder handed to the desktop's opener, with no failure logged
			string log = Export(misc, yyz);
			Assert.Contains("YYZ Export: Compressing", log);
			Assert.DoesNotContain("YYZ Export: Compression failed", log);
			using (ZipArchive zip = ZipFile.OpenRead(yyz))
				Assert.Subset(zip.Entries.Select(_e => _e.FullName).ToHashSet(), new[] { "Game.yyp", "scripts/scr_player_move/scr_player_move.gml" }.ToHashSet());

			// the project tool as the IDE's start readies it, set to the runtime stand-in's (the import hands
			// it a project not in the current format)
			string temp = MacroExpansion.Expand("${temp_directory}");
			MacroExpansion.Add("temp_directory", Path.Combine(misc.Dir, "temp"));
			ProjectTool.Initialize();
			ProjectTool.EnsureResourceTypesListFileCreated();
			PreferencesManager.Set(ProjectToolPrefs.LocationOverrideName, Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "stubs", "runtime", "runtime-1.0.0.0", "bin", "ProjectTool")));
			try
			{
				if (_besideAProject)
				{
					Directory.CreateDirectory(Path.Combine(misc.Dir, "imported", "Back"));
					File.WriteAllText(Path.Combine(misc.Dir, "imported", "Back", "Other.yyp"), "{}");
				}
				ProjectJobsTests.WithPickedFile(Path.Combine(misc.Dir, "imported", "Back"), () => Command.execute("import_specific_project_dialog", yyz));
				if (_besideAProject)
				{
					ConfirmDialog asked = null;
					misc.Pump(() => (asked = misc.Details.OnTopWindowList.Concat(misc.Details.WindowList).OfType<ConfirmDialog>().FirstOrDefault(_d => !_d.Closing)) != null);
					misc.Click(asked.Button_Yes);
				}
				misc.Pump(() => !Active("YYZImporterModule") && ProjectInfo.Current != null && ProjectInfo.Current != misc.Project.Project && SolbeTec.IDE.IsProjectLoadingComplete);
				Assert.Equal(Path.Combine(misc.Dir, "imported", "Back", "Back.yyp"), ProjectInfo.GetProjectPath(ProjectInfo.Current));
				Assert.Equal(names, ProjectInfo.Current.resources.Select(_r => _r.id.name).OrderBy(_n => _n));
				Assert.True(File.Exists(Path.Combine(misc.Dir, "imported", "Back", "scripts", "scr_player_move", "scr_player_move.gml")));
			}
			finally
			{
				ProjectTool.EnsureResourceTypesListFileDeleted();
				MacroExpansion.Add("temp_directory", temp);
				// the start's preference hooks go with this test (the next preferences load would run them)
				PreferencesManager.OnLoaded.Remove((PreferencesManager.PreferenceLoadedEvent)Delegate.CreateDelegate(typeof(PreferencesManager.PreferenceLoadedEvent), typeof(ProjectToolPrefs).GetMethod("UpdateProjectToolPath", BindingFlags.NonPublic | BindingFlags.Static)));
				PreferencesManager.OnChange.Remove((PreferencesManager.PreferenceChangeEvent)Delegate.CreateDelegate(typeof(PreferencesManager.PreferenceChangeEvent), typeof(ProjectToolPrefs).GetMethod("OnPreferencesUpdated", BindingFlags.NonPublic | BindingFlags.Static)));
			}
		}
	}
}
