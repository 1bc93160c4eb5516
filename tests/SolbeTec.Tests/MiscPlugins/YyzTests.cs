using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using SolbeTec.Core.Utils;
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
		public void AProjectExportedToYyzIsImportedBackWithTheSameResources()
		{
			ProjectJobsTests.WithMisc(misc =>
			{
				var before = PluginManager.ResourceEditorManager.ActiveModules.Keys.ToList();
				try { ExportAndImport(misc); }
				finally
				{
					foreach (var module in PluginManager.ResourceEditorManager.ActiveModules.Keys.Except(before).ToList())
						PluginManager.ResourceEditorManager.DeactivateModule(module.GetType(), module);
				}
			});
		}

		private static void ExportAndImport(ProjectJobsTests.Misc misc)
		{
			string[] names = misc.Project.Project.resources.Select(_r => _r.id.name).OrderBy(_n => _n).ToArray();
			string yyz = Path.Combine(misc.Dir, "Game.yyz");
			ProjectJobsTests.WithPickedFile(yyz, () =>
			{
				// the plugin's "ide_loaded" function that creates the program-flow module (it answers save_project
				// and the import commands; its file dialogs are made here)
				var create = Command.GetCommands()["ide_loaded"].Single(_f => _f.description == "Create the program flow dialogs module");
				typeof(Command).GetMethod("CreateModule", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { create, new object[0], null });
				Command.execute("menu_export_yyz_project");
			});
			misc.Pump(() => !Active("YYZExporterModule"));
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
				ProjectJobsTests.WithPickedFile(Path.Combine(misc.Dir, "imported", "Back"), () => Command.execute("import_specific_project_dialog", yyz));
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
