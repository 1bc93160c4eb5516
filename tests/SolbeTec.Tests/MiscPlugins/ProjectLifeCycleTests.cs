using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using Core.CoreOS.Input;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.Tests.GUI;
using SolbeTec.User.UserPrefs;
using Xunit;

namespace SolbeTec.Tests.MiscPlugins
{
	/// <summary>
	/// The project opened, saved, exported, imported and closed as the IDE's start, frames, shortcuts and
	/// commands drive it, with MiscPlugins loaded (ProjectJobsTests' set-up).
	/// </summary>
	[Collection("CoreOS SDL")]
	public class ProjectLifeCycleTests
	{
		/// <summary>The project layout kept as the IDE's start keeps it (ProjectLayout.Initialise), for _test.</summary>
		internal static void WithProjectLayout(Action _test)
		{
			ProjectLayout.Initialise(SolbeTec.IDE.WindowManager);
			try { _test(); }
			finally
			{
				Type layout = typeof(ProjectLayout);
				SolbeTec.IDE.OnProjectLoaded.Remove((Action)Delegate.CreateDelegate(typeof(Action), layout.GetMethod("Load", BindingFlags.NonPublic | BindingFlags.Static)));
				SolbeTec.IDE.OnProjectCloseBegin.RemoveTarget(layout.GetNestedType("<>c", BindingFlags.NonPublic).GetField("<>9").GetValue(null));
			}
		}

		/// <summary>Frames of the IDE's main loop (the window manager's passes, the IDE's tick, "ide_tick") until _done, for at most 20 seconds.</summary>
		internal static void Pump(Func<bool> _done)
		{
			var manager = SolbeTec.IDE.WindowManager;
			MethodInfo tick = typeof(SolbeTec.IDE).GetMethod("Tick", BindingFlags.NonPublic | BindingFlags.Static, Type.EmptyTypes);
			for (int i = 0; i < 1000 && !_done(); i++)
			{
				manager.Tick();
				manager.PreProcess(TimeSpan.FromMilliseconds(20));
				manager.PostInput();
				manager.UpdateLayout(1024, 768);
				manager.PostLayout();
				manager.Process(TimeSpan.FromMilliseconds(20));
				tick.Invoke(null, null);
				Command.execute("ide_tick");
				System.Threading.Thread.Sleep(10);
			}
			Assert.True(_done(), "did not happen");
		}

		/// <summary>The IDE's project shortcuts (Save, Save As, Export Project) as its start registers them once the bundles load, for _test.</summary>
		internal static void WithProjectShortcuts(Action _test)
		{
			var shortcuts = new[] { ("Save", "atb"), ("Save As", "atc"), ("Export Project", "atd") }.Select(_s => new GlobalShortcut(_s.Item1,
				(Action)Delegate.CreateDelegate(typeof(Action), typeof(SolbeTec.IDE).GetMethod(_s.Item2, BindingFlags.NonPublic | BindingFlags.Static)))).ToList();
			shortcuts.ForEach(KeyboardShortcutManager.RegisterShortcut);
			try { _test(); }
			finally { shortcuts.ForEach(_s => KeyboardShortcutManager.UnregisterShortcut(_s)); }
		}

		/// <summary>
		/// Ctrl+S as the user presses it: once a save still running (one a Duplicate started) has ended, as the project
		/// refuses a save that overlaps it; then frames until a save has succeeded and none runs.
		/// </summary>
		internal static void CtrlS()
		{
			Pump(() => !ProjectInfo.Current.isSaving);
			bool saved = false;
			SolbeTec.IDE.ProjectSavedEvent heard = (_success, _e) => saved |= _success;
			SolbeTec.IDE.OnProjectSaved.DoEveryTime(heard);
			try
			{
				WithProjectShortcuts(() => SdlKeys.Press(Key.S, Scancode.S, KeyModifiers.LeftControl));
				Pump(() => saved && !ProjectInfo.Current.isSaving);
			}
			finally { SolbeTec.IDE.OnProjectSaved.Remove(heard); }
		}

		private static bool Active(string _module) => PluginManager.ResourceEditorManager.ActiveModules.Keys.Any(_m => _m.GetType().Name == _module);

		/// <summary>_test with the plugin's program-flow module made by its "ide_loaded" function (its file dialogs answer _file); the modules it starts go after.</summary>
		private static void WithProgramFlow(string _file, Action _test)
		{
			var before = PluginManager.ResourceEditorManager.ActiveModules.Keys.ToList();
			try
			{
				ProjectJobsTests.WithPickedFile(_file, () =>
				{
					var create = Command.GetCommands()["ide_loaded"].Single(_f => _f.description == "Create the program flow dialogs module");
					typeof(Command).GetMethod("CreateModule", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { create, new object[0], null });
					_test();
				});
			}
			finally
			{
				foreach (var module in PluginManager.ResourceEditorManager.ActiveModules.Keys.Except(before).ToList())
					PluginManager.ResourceEditorManager.DeactivateModule(module.GetType(), module);
			}
		}

		// Ctrl+Shift+S saves the project whole into the folder picked; Ctrl+Shift+E exports it into the archive picked.
		[Fact]
		public void SaveAsAndExportFromTheirShortcutsWriteTheProjectElsewhereAndToAnArchive()
		{
			ProjectJobsTests.WithMisc(misc =>
			{
				string copy = Path.Combine(misc.Dir, "saved", "Copy");
				WithProgramFlow(copy, () => WithProjectShortcuts(() =>
				{
					SdlKeys.Press(Key.S, Scancode.S, KeyModifiers.LeftControl | KeyModifiers.LeftShift);
					Pump(() => File.Exists(Path.Combine(copy, "Copy.yyp")) && !SolbeTec.IDE.InputBlocked);
					Assert.Equal(SolbeTec.Tests.GoTo.IdeProject.ScriptCode, File.ReadAllText(Path.Combine(copy, "scripts", "scr_player_move", "scr_player_move.gml")));

					string yyz = Path.Combine(misc.Dir, "Game.yyz");
					ProjectJobsTests.WithPickedFile(yyz, () => SdlKeys.Press(Key.E, Scancode.E, KeyModifiers.LeftControl | KeyModifiers.LeftShift));
					Pump(() => !Active("YYZExporterModule") && File.Exists(yyz));
					using ZipArchive zip = ZipFile.OpenRead(yyz);
					Assert.Contains(zip.Entries, _e => _e.FullName == "scripts/scr_player_move/scr_player_move.gml");
				}));
			});
		}

		// A bug package with the project (create_bug_package, Yes to including it) is written to the zip picked, and
		// afterwards a right click on the workspace still opens its menu (the input blocked for the save is let through).
		[Fact]
		public void ABugPackageWithTheProjectLeavesTheWorkspaceTakingClicks()
		{
			ProjectJobsTests.WithMisc(misc =>
			{
				// the log IDE.Initialise starts (the package takes a copy of it)
				ILog logger = Log.Logger;
				Log.Initialise("ui");
				string zip = Path.Combine(misc.Dir, "bug.zip");
				try
				{
					WithProgramFlow(zip, () =>
					{
						// the workspace an open project shows
						misc.Desk.Manager.OpenLocalisedWorkspaceTab("Workspace_TabTitle");
						Command.execute("create_bug_package");
						ConfirmDialog include = null;
						Pump(() => (include = misc.Details.OnTopWindowList.Concat(misc.Details.WindowList).OfType<ConfirmDialog>().FirstOrDefault(_d => !_d.Closing)) != null);
						misc.Click(include.Button_Yes);
						// (the package's end: its zip written and input let through again)
						Pump(() => File.Exists(zip) && !SolbeTec.IDE.InputBlocked);
						using (ZipArchive archive = ZipFile.OpenRead(zip))
							Assert.Contains(archive.Entries, _e => _e.FullName.EndsWith(".yyz"));

						var workspace = misc.Desk.Manager.GetWorkspaceArea(misc.Desk.Manager.CurrentWorkspace);
						var r = workspace.AbsoluteContentRect;
						foreach (var buttons in new[] { SolbeTec.Core.Utils.eMouseButtons.None, SolbeTec.Core.Utils.eMouseButtons.Right, SolbeTec.Core.Utils.eMouseButtons.None })
						{
							misc.Desk.Manager.HandleMouse((int)(r.x + r.w / 2), (int)(r.y + r.h / 2), buttons);
							misc.Frame();
						}
						Assert.Contains(misc.Details.OnTopWindowList.Concat(misc.Details.WindowList), _w => _w is SolbeTec.GUI.Gadgets.ContextMenu && !_w.Destroyed);
					});
				}
				finally
				{
					Log.Logger = logger;
				}
			});
		}

		// Save As into another folder moves the IDE onto the copy: its file macros and the window's title name it.
		[Fact]
		public void SaveAsToAnotherFolderNamesTheNewProject()
		{
			ProjectJobsTests.WithMisc(misc =>
			{
				string moved = Path.Combine(misc.Dir, "moved", "Moved");
				WithProgramFlow(moved, () =>
				{
					Command.execute("menu_save_project_as");
					Pump(() => File.Exists(Path.Combine(moved, "Moved.yyp")) && !SolbeTec.IDE.InputBlocked);
					Assert.Equal(Path.Combine(moved, "Moved.yyp"), MacroExpansion.Expand("${project_full_filename}"));
					Assert.StartsWith("Moved - ", SolbeTec.Graphics.DesktopManager.Get(SolbeTec.Graphics.DesktopManager.PrimaryDesktop).Title);
				});
			});
		}

		// A project with no options files, changed by the options its open adds and saved, reopens with every file its project file links.
		[Fact]
		public void AProjectWithNoOptionsFilesSavedReopensWithNoMissingLinks()
		{
			ProjectJobsTests.WithMisc(misc =>
			{
				CtrlS();
				string yyp = ProjectInfo.GetProjectPath(ProjectInfo.Current);
				SolbeTec.IDE.CloseProject();
				SolbeTec.IDE.OpenProject(yyp, false);
				Pump(() => SolbeTec.IDE.IsProjectLoadingComplete);
				Assert.Null(typeof(ProjectManager).GetField("LoadFailureDialog", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
			});
		}

		// An archive of a project in the current format, imported, is opened with input let through again.
		[Fact]
		public void AnArchiveInTheCurrentFormatImportedLeavesInputUnblocked()
		{
			ProjectJobsTests.WithMisc(misc =>
			{
				// the project's folder archived, its project file in the current format
				string yyz = Path.Combine(misc.Dir, "Current.yyz");
				using (ZipArchive zip = ZipFile.Open(yyz, ZipArchiveMode.Create))
					foreach (string file in Directory.GetFiles(misc.Project.Dir, "*", SearchOption.AllDirectories))
					{
						string name = Path.GetRelativePath(misc.Project.Dir, file).Replace('\\', '/');
						using var writer = new StreamWriter(zip.CreateEntry(name).Open());
						string text = File.ReadAllText(file);
						writer.Write(name == "Game.yyp" ? text.Replace("\"name\": \"Game\",", "\"%Name\": \"Game\", \"name\": \"Game\",") : text);
					}
				string imported = Path.Combine(misc.Dir, "imported", "Current", "Current.yyp");
				WithProgramFlow(Path.Combine(misc.Dir, "imported", "Current"), () => WithProjectLayout(() =>
				{
					Command.execute("import_specific_project_dialog", yyz);
					Pump(() => !Active("YYZImporterModule") && ProjectInfo.GetProjectPath(ProjectInfo.Current) == imported && SolbeTec.IDE.IsProjectLoadingComplete);
					Pump(() => !SolbeTec.IDE.InputBlocked);
				}));
			});
		}

		// A script's file changed on disk while the project is open is listed in the dialog offering to reload it.
		[Fact]
		public void AScriptChangedOnDiskIsOfferedForReload()
		{
			ProjectJobsTests.WithMisc(misc =>
			{
				// the file watcher as the user's preferences turn it on
				bool watching = ProjectInfo.EnableFileWatcher;
				ProjectInfo.EnableFileWatcher = true;
				try
				{
					string yyp = ProjectInfo.GetProjectPath(ProjectInfo.Current);
					SolbeTec.IDE.CloseProject();
					SolbeTec.IDE.OpenProject(yyp, false);
					Pump(() => SolbeTec.IDE.IsProjectLoadingComplete);
					System.Threading.Thread.Sleep(2500);
					File.AppendAllText(Path.Combine(misc.Project.Dir, "scripts", "scr_player_move", "scr_player_move.gml"), "// changed\n");
					var dialog = typeof(ProjectManager).GetField("ModificationsDialog", BindingFlags.NonPublic | BindingFlags.Static);
					Pump(() => dialog.GetValue(null) != null);
					var labels = new System.Collections.Generic.List<SolbeTec.GUI.GUIBase>();
					Pump(() => { labels.Clear(); ((ConfirmDialog)dialog.GetValue(null)).FindGadget<ListBox>("reload_files")?.FindGadgets(typeof(Label), labels, true, true); return labels.Count > 0; });
					Assert.Equal("scr_player_move", ((Label)Assert.Single(labels)).Caption);
					((ConfirmDialog)dialog.GetValue(null)).Close();
				}
				finally { ProjectInfo.EnableFileWatcher = watching; }
			});
		}
	}
}
