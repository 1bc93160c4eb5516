using System;
using System.IO;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.Tests.CorePluginsTests;
using SolbeTec.Tests.Editors;
using SolbeTec.Tests.GoTo;
using SolbeTec.Tests.GUI;
using SolbeTec.Tests.IDE;
using Xunit;

namespace SolbeTec.Tests.MiscPlugins
{
	/// <summary>
	/// The project's windows MiscPlugins opens from its commands, with the plugin loaded by the plugin
	/// manager (as MiscPluginLoadTests sets it up) and a project open.
	/// </summary>
	[Collection("CoreOS SDL")]
	public class ProjectJobsTests
	{
		/// <summary>The desktop the windows open on, with the plugin loaded and a project open.</summary>
		internal sealed class Misc
		{
			public GuiDesk Desk;
			public DesktopDetails Details;
			public IdeProject Project;
			public string Dir;

			/// <summary>Frames of the main loop until _done, for at most 20 seconds.</summary>
			public void Pump(Func<bool> _done)
			{
				for (int i = 0; i < 1000 && !_done(); i++)
					Frame();
				Assert.True(_done(), "did not happen");
			}

			/// <summary>A frame of the main loop: queued calls, pre-process, layout, post-layout, process, the file system's tick.</summary>
			public void Frame()
			{
				Desk.Manager.Tick();
				Desk.Manager.PreProcess(TimeSpan.FromMilliseconds(20));
				Desk.Manager.UpdateLayout(1024, 768);
				Desk.Manager.PostLayout();
				Desk.Manager.Process(TimeSpan.FromMilliseconds(20));
				SolbeTec.FileAPI.FileSystem.Tick(false);
				Command.execute("ide_tick");
				global::System.Threading.Thread.Sleep(10);
			}

			/// <summary>A press and release on _gadget, near its top left.</summary>
			public void Click(GUIBase _gadget)
			{
				Frame();
				Frame();
				foreach (eMouseButtons buttons in new[] { eMouseButtons.None, eMouseButtons.Left, eMouseButtons.None })
				{
					rect r = _gadget.AbsoluteContentRect;
					Desk.Manager.HandleMouse((int)(r.x + Math.Min(r.w / 2, 10)), (int)(r.y + Math.Min(r.h / 2, 10)), buttons);
					Frame();
				}
			}

			/// <summary>The named gadget in the desktop's windows or its current workspace.</summary>
			public T Find<T>(string _name) where T : GUIBase =>
				Details.WindowList.Concat(Details.OnTopWindowList).Append(Desk.Manager.GetWorkspaceArea(Desk.Manager.CurrentWorkspace)).Where(_w => _w != null).Select(_w => _w is T self && self.LayoutID?.ToString() == _name ? self : _w.FindGadget<T>(_name)).FirstOrDefault(_g => _g != null);
		}

		internal static void WithMisc(Action<Misc> _test, Action _setUp = null)
		{
			var misc = new Misc { Dir = IdeSetUp.Start("misc-project-") };
			PreferencesManager.InitialiseUser(misc.Dir, "someone@example.invalid");
			GuiDesk.StartRenderer();
			SolbeTec.Graphics.DesktopPreferences.InitialisePreferences();
			using var desk = new GuiDesk();
			misc.Desk = desk;
			var current = SolbeTec.Graphics.DesktopManager.Current;
			int master = SolbeTec.IDE.MasterDesktopID;
			// the skin's frames and desktop chrome (the workspaces), and this part's windows
			var files = new System.Collections.Generic.List<string>();
			foreach ((string part, string layout) in new[] { ("ide", "DesktopChrome"), ("MiscProject", "config_editor_layout") })
				if (LayoutManager.RetrieveLayoutID(layout) == null)
				{
					files.Add(Path.Combine(PluginManagerLoadTests.IdeOutput, "Plugins", "Skin", "Dark", "Layouts", part + ".xml"));
					LayoutManager.RegisterLayoutFile(files[^1]);
				}
			misc.Details = desk.Manager.AddDesktopEmpty(0, 0, 1024, 768, "misc project", global::Core.CoreOS.Graphics.WindowState.Normal, true);
			SolbeTec.IDE.MasterDesktopID = misc.Details.DesktopId;
			try
			{
				EditorPlugin.Run(() => { MacroExpansion.Add("html5_runner_path", Path.Combine(misc.Dir, "scripts.html5.zip")); _setUp?.Invoke(); }, () =>
				{
					using var project = new IdeProject();
					misc.Project = project;
					// the project has no options files: the IDE adds the missing ones (main and the desktop's)
					ProjectManager.AddOptionsToProject(project.Project);
					Command.GetCommands()["ide_loaded"].Single(function => function.description == "scan for resources").method.Call();
					_test(misc);
				}, ("MiscPlugins", "MiscPlugins"));
			}
			finally
			{
				SolbeTec.IDE.MasterDesktopID = master;
				desk.Manager.CloseDesktop(misc.Details.DesktopId);
				SolbeTec.Graphics.DesktopManager.Current = current;
				files.ForEach(LayoutManager.UnregisterLayoutFile);
			}
		}

		// The config editor's create button adds a configuration under the default one; a value set
		// while it is active is its own, the default keeps its value.
		[Fact]
		public void AConfigurationAddedHasItsOwnValue()
		{
			WithMisc(misc =>
			{
				Command.execute("open_config_editor");
				misc.Pump(() => misc.Find<Button>("create") != null);
				var create = misc.Find<Button>("create");
				misc.Pump(() => !create.Deactivated);
				misc.Click(create);

				GMProject project = misc.Project.Project;
				Assert.Contains("NewConfig1", project.GetConfigNames(project.configs.name));
				var options = project.Options.OfType<GMLinuxOptions>().Single();
				options.option_linux_display_name = "Game";
				// a double click on a node makes its configuration the active one
				var tree = misc.Find<TreeView>("tree");
				void Activate(string _config)
				{
					var node = tree.FindNode(_n => (_n.Tag as string) == _config);
					tree.SelectNode(node);
					node.OnMouseLeftDoubleClick.Throw(0f, 0f, eMouseButtons.Left);
					Assert.Equal(_config, project.config);
				}
				Activate("NewConfig1");
				options.option_linux_display_name = "Own";

				Assert.Equal("Own", options.option_linux_display_name);
				Activate(project.configs.name);
				Assert.Equal("Game", options.option_linux_display_name);
			});
		}
	
		// A file put in the project's datafiles folder is found by the included files' watcher,
		// added to the project and listed in the included files editor.
		[Fact]
		public void AnIncludedFileAddedIsListed()
		{
			WithMisc(misc =>
			{
				Command.execute("open_included_files_editor");
				misc.Pump(() => misc.Find<GUIBase>("tree_cell") != null);
				misc.Frame();

				File.WriteAllText(Path.Combine(misc.Project.Dir, "datafiles", "readme.txt"), "hello");
				misc.Pump(() => misc.Project.Project.IncludedFiles.Any(_f => _f.name == "readme.txt"));

				var labels = new System.Collections.Generic.List<GUIBase>();
				misc.Pump(() => { labels.Clear(); misc.Find<GUIBase>("tree_cell").FindGadgets(typeof(Label), labels); return labels.Any(_l => ((Label)_l).Caption == "readme.txt"); });
				Assert.Equal("datafiles", misc.Project.Project.IncludedFiles.Single().filePath);
			});
		}
	
		// A preference changed on its page of the preferences window is saved with OK and read back
		// from the user's preferences file.
		[Fact]
		public void APreferenceChangedInThePreferencesWindowIsSavedAndReadBack()
		{
			WithMisc(misc =>
			{
				const string name = "cloud.Start Page.ShowSetupWizard";
				MacroExpansion.Add("user_directory", misc.Dir);
				bool was = PreferencesManager.Get<bool>(name);
				Command.execute("open_preferences_tree", name);
				var boxes = new System.Collections.Generic.List<GUIBase>();
				misc.Pump(() => { boxes.Clear(); misc.Find<GUIBase>("settings_content_grid")?.FindGadgets(typeof(CheckBox), boxes, true, true); return boxes.Count > 0; });
				var box = (CheckBox)boxes.Single(_b => ((CheckBox)_b).LocalisedLabel == "startscreen_pref_showSetupWizard");
				Assert.Equal(was, box.Checked);

				misc.Click(box);
				misc.Click(misc.Find<Button>("pref_ok_button"));

				try
				{
					Assert.Equal(!was, PreferencesManager.Get<bool>(name));
					string saved = Directory.GetFiles(misc.Dir, "*", SearchOption.AllDirectories).Select(File.ReadAllText).Single(_t => _t.Contains("ShowSetupWizard"));
					Assert.Contains((!was).ToString().ToLowerInvariant(), saved.Substring(saved.IndexOf("ShowSetupWizard")).Split('\n')[0].ToLowerInvariant());
				}
				finally { PreferencesManager.Set(name, was); }
			});
		}
	
		// The desktop platform's game options: a value changed in their window is saved with OK
		// into the project's options file and read back from it.
		[Fact]
		public void GameOptionsChangedForTheDesktopPlatformAreSavedAndReadBack()
		{
			WithMisc(misc =>
			{
				var options = misc.Project.Project.Options.OfType<GMLinuxOptions>().Single();
				// the workspace the options window opens in
				misc.Desk.Manager.OpenLocalisedWorkspaceTab("Game_Options");
				Command.execute("open_options_editor", (System.Collections.Generic.IReadOnlyList<ResourceBase>)new ResourceBase[] { options });
				var labels = new System.Collections.Generic.List<GUIBase>();
				misc.Pump(() => { labels.Clear(); misc.Find<GUIBase>("settings_content_grid")?.FindGadgets(typeof(Label), labels, true, true); return labels.Any(_l => ((Label)_l).LocalisationCaption == "ggs_displayname"); });
				var box = labels.First(_l => ((Label)_l).LocalisationCaption == "ggs_displayname").parent.FindGadget<TextBox>("setting_value");

				box.Text = "Linux Game";
				misc.Click(misc.Find<Button>("pref_ok_button"));

				Assert.Equal("Linux Game", options.option_linux_display_name);
				string file = Path.Combine(misc.Project.Dir, "options", "linux", "options_linux.yy");
				misc.Pump(() => File.Exists(file) && File.ReadAllText(file).Contains("Linux Game"));
				Assert.Equal("Linux Game", ((GMLinuxOptions)GMOptionsBase.CreateFromFile(misc.Project.Dir, "options/linux/options_linux.yy")).option_linux_display_name);
			});
		}
	}
}
