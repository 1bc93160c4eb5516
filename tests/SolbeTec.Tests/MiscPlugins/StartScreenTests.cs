using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using Core.CoreOS.Input;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.Tests.CorePluginsTests;
using Xunit;

namespace SolbeTec.Tests.MiscPlugins
{
	/// <summary>
	/// The IDE's core modules as the program starts them: every listed bundle loaded by the plugin
	/// manager, then "ide_loaded" (the start screen, the program-flow dialogs, help, the plugin list...).
	/// </summary>
	[Collection("CoreOS SDL")]
	public class StartScreenTests
	{
		/// <summary>_test after the plugins load and "ide_loaded" has run; the modules it made go again after.</summary>
		internal static void IdeLoaded(Action _test)
		{
			PluginManagerLoadTests.FromFolder(PluginManagerLoadTests.IdeOutput, () =>
			{
				// the file dialogs Program.Main registers for Linux
				global::Core.CoreOS.FileAPI.NativeFileAPI.OpenFileDialog ??= new global::Core.CoreOS.FileAPI.OpenFileDialog_Linux();
				global::Core.CoreOS.FileAPI.NativeFileAPI.SaveFileDialog ??= new global::Core.CoreOS.FileAPI.SaveFileDialog_Linux();
				// the code editor core behind every text box, which Initialise starts before the splash
				using var codeEditor = PluginManagerLoadTests.StartCodeEditor();
				Assert.True(PluginManager.LoadPlugins(out string error), error);
				var before = PluginManager.ResourceEditorManager.ActiveModules.Keys.ToList();
				// the installed runtime the signed-in account's runtime step makes active (the linter reads its language spec)
				var runtime = SolbeTec.Runtime.RuntimeEntry.Active;
				SolbeTec.Tests.RuntimeStandIn.StandInRuntimeTests.ActivateStandIn();
				global::A.RuntimeTargets.Initialize();
				try
				{
					// the IDE's own "ide_loaded" scan, added in Initialise before any plugin's
					SolbeTec.Tests.IDE.IdeSetUp.ScanResources();
					Command.execute("ide_loaded");
					_test();
				}
				finally
				{
					foreach (var module in PluginManager.ResourceEditorManager.ActiveModules.Keys.Except(before).ToList())
						PluginManager.ResourceEditorManager.DeactivateModule(module.GetType(), module);
					SolbeTec.Runtime.RuntimeEntry.Active = runtime;
				}
			});
		}

		/// <summary>Frames of the main loop until _done, for at most 20 seconds.</summary>
		private static void Pump(Func<bool> _done)
		{
			for (int i = 0; i < 1000 && !_done(); i++)
				Frame();
			Assert.True(_done(), "did not happen");
		}

		/// <summary>A frame of the main loop.</summary>
		private static void Frame()
		{
			var manager = SolbeTec.IDE.WindowManager;
			manager.Tick();
			manager.PreProcess(TimeSpan.FromMilliseconds(20));
			manager.PostInput();
			// (the start page, tall enough to keep its panels)
			manager.UpdateLayout(1280, 1080);
			manager.PostLayout();
			manager.Process(TimeSpan.FromMilliseconds(20));
			SolbeTec.FileAPI.FileSystem.Tick(false);
			Command.execute("ide_tick");
			System.Threading.Thread.Sleep(10);
		}

		/// <summary>A left click on the middle of _gadget through the window manager, a frame after each move.</summary>
		private static void Click(GUIBase _gadget)
		{
			Frame();
			rect r = _gadget.AbsoluteContentRect;
			foreach (var buttons in new[] { eMouseButtons.None, eMouseButtons.Left, eMouseButtons.None })
			{
				SolbeTec.IDE.WindowManager.HandleMouse((int)(r.x + r.w / 2), (int)(r.y + r.h / 2), buttons);
				Frame();
			}
		}

		[Fact]
		public void TheStartScreenOpensWhenTheIdeHasLoaded()
		{
			IdeLoaded(() =>
			{
				Assert.Contains(PluginManager.ResourceEditorManager.ActiveModules.Keys, module => module.GetType().Name == "StartScreenModule");
			});
		}

		// the help command starts the program's help server on 127.0.0.1 over the installed manual and opens its page
		[Fact]
		public void TheHelpCommandOpensTheHelpPageThroughTheLocalHelpServer()
		{
			IdeLoaded(() =>
			{
				// the help preferences' defaults (the general settings Initialise registers): the installed English
				// manual; the user's choice of a free port to serve it on
				var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
				probe.Start();
				int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
				probe.Stop();
				PreferencesManager.Set("machine.General Settings.Help.WebServerPort", port);
				object help = PluginManager.ResourceEditorManager.ActiveModules.Keys.Single(module => module.GetType().Name == "HelpModule");
				// the manual, installed where the module looks for it
				string manual = (string)help.GetType().GetMethod("GetManualZipFile", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(help, new object[] { null });
				Directory.CreateDirectory(Path.GetDirectoryName(manual));
				using (ZipArchive zip = ZipFile.Open(manual, ZipArchiveMode.Create))
					foreach ((string name, string text) in new[] { ("index.htm", "<html>manual</html>"), ("helpdocs_keywords.json", "{}"), ("helpdocs_tags.json", "{}") })
						using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
							writer.Write(text);
				FieldInfo server = help.GetType().GetField("m_webServer", BindingFlags.NonPublic | BindingFlags.Static);
				try
				{
					Command.execute("show_ide_help", "");

					using var http = new HttpClient();
					Assert.Equal("<html>manual</html>", http.GetStringAsync($"http://127.0.0.1:{port}/index.htm").Result);
				}
				finally
				{
					((SolbeTec.Core.Utils.yyWebServer)server.GetValue(null))?.DoShutdown();
					server.SetValue(null, null);
				}
			});
		}

		// with the preferred help port taken by another program, the help command serves the manual on the next free
		// port and sends the browser (xdg-open, here a stand-in on PATH that records its argument) to that port
		[Fact]
		public void WithTheHelpPortTakenTheHelpCommandSendsTheBrowserToThePortItServesOn()
		{
			IdeLoaded(() =>
			{
				var taken = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
				taken.Start();
				PreferencesManager.Set("machine.General Settings.Help.WebServerPort", ((System.Net.IPEndPoint)taken.LocalEndpoint).Port);
				object help = PluginManager.ResourceEditorManager.ActiveModules.Keys.Single(module => module.GetType().Name == "HelpModule");
				string manual = (string)help.GetType().GetMethod("GetManualZipFile", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(help, new object[] { null });
				Directory.CreateDirectory(Path.GetDirectoryName(manual));
				using (ZipArchive zip = ZipFile.Open(manual, ZipArchiveMode.Create))
					foreach ((string name, string text) in new[] { ("index.htm", "<html>manual</html>"), ("helpdocs_keywords.json", "{}"), ("helpdocs_tags.json", "{}") })
						using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
							writer.Write(text);
				string bin = Directory.CreateTempSubdirectory("browser").FullName, opened = Path.Combine(bin, "url");
				File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\nprintf '%s' \"$1\" > '{opened}'\n");
				File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
				string path = Environment.GetEnvironmentVariable("PATH");
				Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
				FieldInfo server = help.GetType().GetField("m_webServer", BindingFlags.NonPublic | BindingFlags.Static);
				try
				{
					Command.execute("show_ide_help", "");

					for (int i = 0; i < 100 && !File.Exists(opened); i++)
						System.Threading.Thread.Sleep(50);
					string url = File.ReadAllText(opened);
					using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
					Assert.Equal("<html>manual</html>", http.GetStringAsync(new Uri(url).GetLeftPart(UriPartial.Path)).Result);
				}
				finally
				{
					Environment.SetEnvironmentVariable("PATH", path);
					taken.Stop();
					((SolbeTec.Core.Utils.yyWebServer)server.GetValue(null))?.DoShutdown();
					server.SetValue(null, null);
					Directory.Delete(bin, true);
				}
			});
		}

		// a project opened as the start screen opens one names the project macros: its icon cache goes to the folder named after it
		[Fact]
		public void AnOpenedProjectsCacheFolderIsNamedAfterIt()
		{
			IdeLoaded(() =>
			{
				string dir = Path.Combine(MacroExpansion.Expand("${system_directory}"), "Opened"), yyp = Path.Combine(dir, "Opened.yyp"), cache = Path.Combine(dir, "Cache");
				Directory.CreateDirectory(dir);
				File.WriteAllText(yyp, @"{ ""resourceType"": ""GMProject"", ""resourceVersion"": ""1.6"", ""name"": ""Opened"", ""resources"": [], ""Options"": [], ""isEcma"": false,
  ""configs"": { ""name"": ""Default"", ""children"": [] }, ""RoomOrderNodes"": [], ""Folders"": [], ""AudioGroups"": [], ""TextureGroups"": [], ""IncludedFiles"": [], ""MetaData"": { ""IDEVersion"": ""1.0"" } }");
				// the IDE's cache folder (a macro the start registers)
				bool had = MacroExpansion.GetMacros().TryGetValue("ide_cache_directory", out string before);
				MacroExpansion.Add("ide_cache_directory", cache);
				try
				{
					SolbeTec.IDE.OpenProject(yyp, false);
					Pump(() => SolbeTec.IDE.IsProjectLoadingComplete);

					Assert.Equal(yyp, MacroExpansion.Expand("${project_full_filename}"));
					Assert.Single(Directory.GetDirectories(cache), folder => Path.GetFileName(folder).StartsWith("Opened_") && Directory.Exists(Path.Combine(folder, "Icons")));
				}
				finally
				{
					SolbeTec.IDE.CloseProjectImmediate();
					if (had)
						MacroExpansion.Add("ide_cache_directory", before);
					else
						MacroExpansion.Remove("ide_cache_directory");
				}
			});
		}

		// a project whose object links to a sprite it lacks asks first; answered Yes, it finishes opening
		[Fact]
		public void AProjectWithAMissingLinkAsksAndOpensOnYes()
		{
			IdeLoaded(() =>
			{
				string dir = Path.Combine(MacroExpansion.Expand("${system_directory}"), "Broken"), yyp = Path.Combine(dir, "Broken.yyp");
				Directory.CreateDirectory(Path.Combine(dir, "objects", "obj_a"));
				File.WriteAllText(yyp, @"{ ""resourceType"": ""GMProject"", ""resourceVersion"": ""1.6"", ""name"": ""Broken"", ""resources"": [ { ""id"": { ""name"": ""obj_a"", ""path"": ""objects/obj_a/obj_a.yy"" }, ""order"": 0 } ],
  ""Options"": [], ""isEcma"": false, ""configs"": { ""name"": ""Default"", ""children"": [] }, ""RoomOrderNodes"": [], ""Folders"": [], ""AudioGroups"": [], ""TextureGroups"": [], ""IncludedFiles"": [], ""MetaData"": { ""IDEVersion"": ""1.0"" } }");
				File.WriteAllText(Path.Combine(dir, "objects", "obj_a", "obj_a.yy"), @"{ ""resourceType"": ""GMObject"", ""resourceVersion"": ""1.0"", ""name"": ""obj_a"",
  ""spriteId"": { ""name"": ""spr_gone"", ""path"": ""sprites/spr_gone/spr_gone.yy"" }, ""visible"": true, ""eventList"": [], ""properties"": [], ""overriddenProperties"": [], ""physicsShapePoints"": [],
  ""parent"": { ""name"": ""Broken"", ""path"": ""Broken.yyp"" } }");
				try
				{
					SolbeTec.IDE.OpenProject(yyp, null);
					ConfirmDialog asked = null;
					Pump(() => (asked = SolbeTec.IDE.WindowManager.Desktops.Select(SolbeTec.IDE.WindowManager.GetDesktopDetails).SelectMany(_d => _d.OnTopWindowList.Concat(_d.WindowList)).OfType<ConfirmDialog>().FirstOrDefault(_d => !_d.Closing)) != null);
					Assert.Equal("1 links to other resources could not be found. Open the project without them?", asked.MessageLabel.Caption);
					Assert.False(SolbeTec.IDE.IsProjectLoadingComplete);

					asked.Button_Yes.ClickButton();
					Pump(() => SolbeTec.IDE.IsProjectLoadingComplete);
					Assert.Equal(yyp, ProjectManager.Current.pathToYYP);
				}
				finally
				{
					SolbeTec.IDE.CloseProjectImmediate();
				}
			});
		}

		// a project made from the blank template, saved and opened again twice, lists each options file once
		[Fact]
		public void ANewProjectSavedAndReopenedTwiceListsEachOptionsFileOnce()
		{
			IdeLoaded(() =>
			{
				string dir = Path.Combine(MacroExpansion.Expand("${system_directory}"), "Twice"), yyp = Path.Combine(dir, "new_blank.yyp");
				ZipFile.ExtractToDirectory(Path.Combine(PluginManagerLoadTests.IdeOutput, "ProjectTemplates", "new_blank", "new_blank.yyz"), dir, true);
				try
				{
					for (int i = 0; i < 3; i++)
					{
						SolbeTec.IDE.CloseProjectImmediate();
						SolbeTec.IDE.OpenProject(yyp, false);
						Pump(() => SolbeTec.IDE.IsProjectLoadingComplete);
						var names = ProjectManager.Current.Options.Select(_o => _o.name).ToList();
						Assert.Equal(names.Distinct(), names);
						bool? saved = null;
						SolbeTec.IDE.SaveProjectIncremental(_ok => saved = _ok);
						Pump(() => saved != null);
					}
				}
				finally
				{
					SolbeTec.IDE.CloseProjectImmediate();
				}
			});
		}

		// New on the start screen, the blank game and its blank template, a name typed, then Create (clicked):
		// the project made from the template opens, and is first in the recent projects
		[Fact]
		public void ANewProjectFromTheBlankTemplateOpensAndIsListedInRecentProjects()
		{
			NewBlankProject((root, projects) =>
			{
				// the name box (its text selected and a name typed over it; the location box holds the user's projects folder), Create
				Type(root.FindGadget<TextBox>("name_textbox"), "Blank");
				Assert.Equal(projects, root.FindGadget<FileInputGadget>("location_browse").TextBox.Text);
				Click(root.FindGadget<Button>("go_button"));

				string yyp = Path.Combine(projects, "Blank", "Blank.yyp");
				Pump(() => ProjectManager.Current?.pathToYYP == yyp && SolbeTec.IDE.IsProjectLoadingComplete);
				Assert.True(File.Exists(Path.Combine(projects, "Blank", "options", "main", "options_main.yy")));
				// first in the recent projects the start page lists
				Assert.Equal(yyp, RecentProjects.List[0].Path);
			});
		}

		// a folder typed into the new project's location box (clicked, its text selected, typed over) is where Create makes it
		[Fact]
		public void ANewProjectIsMadeInTheFolderTypedIntoItsLocationBox()
		{
			NewBlankProject((root, projects) =>
			{
				string folder = Path.Combine(Path.GetDirectoryName(projects), "Typed");
				Directory.CreateDirectory(folder);
				Type(root.FindGadget<FileInputGadget>("location_browse").TextBox, folder);
				Type(root.FindGadget<TextBox>("name_textbox"), "Here");
				Click(root.FindGadget<Button>("go_button"));

				string yyp = Path.Combine(folder, "Here", "Here.yyp");
				Pump(() => ProjectManager.Current?.pathToYYP == yyp && SolbeTec.IDE.IsProjectLoadingComplete);
				Assert.True(File.Exists(yyp));
			});
		}

		// New on the start screen when the user's template projects folder is not there: the new-project panel still
		// opens on the blank template
		[Fact]
		public void NewOpensItsPanelWhenTheTemplateProjectsFolderIsMissing()
		{
			NewBlankProject((root, projects) => Assert.NotNull(root.FindGadget<Button>("go_button")), "${my_projects_directory}/NoTemplates");
		}

		/// <summary>A click on _box, its text selected (Ctrl+A) and _text typed over it, through the window manager.</summary>
		private static void Type(GUIBase _box, string _text)
		{
			Click(_box);
			SolbeTec.Tests.GUI.SdlKeys.Press(Key.A, Scancode.A, KeyModifiers.LeftControl);
			SolbeTec.Tests.GUI.SdlKeys.Type(_text);
			Frame();
		}

		/// <summary>
		/// New on the start screen, then the game type and its blank template clicked through the window manager; _test
		/// is handed the new-project panel and the user's projects folder. The project opened and the recent projects go after.
		/// </summary>
		private static void NewBlankProject(Action<GUIBase, string> _test, string _templates = "${my_projects_directory}/Templates")
		{
			IdeLoaded(() =>
			{
				// the folders the IDE's macros name: the user's projects (with its templates folder), the
				// program's (where the blank templates ship), temporary files, caches and the user's local files
				string dir = MacroExpansion.Expand("${system_directory}"), projects = Path.Combine(dir, "Projects"), exe = MacroExpansion.Expand("${exe_path}");
				var macros = new[] { ("my_projects_directory", projects), ("my_template_projects_directory", _templates), ("exe_path", PluginManagerLoadTests.IdeOutput),
					("temp_directory", dir + "/Temp"), ("ide_cache_directory", dir + "/Cache"), ("local_directory", dir + "/Local") };
				foreach ((string name, string value) in macros)
					MacroExpansion.Add(name, value);
				Directory.CreateDirectory(Path.Combine(projects, "Templates"));
				// the recent projects the sign-in reads
				RecentProjects.Load();
				// IDE.Initialise's shortcut manager (a text box reads held hotkeys), once per process
				if (SolbeTec.KeyboardShortcuts.KeyboardShortcutManager.CurrentCombo == null)
					SolbeTec.KeyboardShortcuts.KeyboardShortcutManager.Initialize();
				var flags = BindingFlags.NonPublic | BindingFlags.Instance;
				object start = PluginManager.ResourceEditorManager.ActiveModules.Keys.Single(module => module.GetType().Name == "StartScreenModule");
				try
				{
					var tour = ((GUIBase)start.GetType().GetField("m_rootGrid", flags).GetValue(start)).FindGadget("button_new");
					((Button)tour.GetType().GetField("m_button").GetValue(tour)).OnButtonClick.Throw();
					object panel = start.GetType().GetField("m_newProjectPanel", flags).GetValue(start);
					var root = (GUIBase)panel.GetType().GetField("RootPanel").GetValue(panel);
					// clicks through the window manager: the game type, its blank template
					Click(root.FindGadget("new_template_stack").ChildGadgets.OfType<Button>().First());
					Click(root.FindGadget("template_stack").ChildGadgets.OfType<Button>().First());
					_test(root, projects);
				}
				finally
				{
					SolbeTec.IDE.CloseProjectImmediate();
					// the recent projects go back to unread, their project-loaded listener with them
					typeof(SolbeTec.IDE.ProjectLoadedEvent).GetField("m_withMessage", flags).GetValue(SolbeTec.IDE.OnProjectLoaded).GetType().GetMethod("RemoveTarget")
						.Invoke(typeof(SolbeTec.IDE.ProjectLoadedEvent).GetField("m_withMessage", flags).GetValue(SolbeTec.IDE.OnProjectLoaded), new[] { typeof(RecentProjects).GetNestedType("<>c", BindingFlags.NonPublic).GetField("<>9").GetValue(null) });
					typeof(RecentProjects).GetField("ms_listening", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
					typeof(RecentProjects).GetProperty("HasLoaded").SetValue(null, false);
					((System.Collections.IList)typeof(RecentProjects).GetField("ms_list", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
					foreach ((string name, string value) in macros)
						MacroExpansion.Remove(name);
					MacroExpansion.Add("exe_path", exe);
				}
			});
		}
	}
}
