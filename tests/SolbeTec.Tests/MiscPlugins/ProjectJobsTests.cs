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
using TormeViaChoice = SolbeTec.Plugins.MiscPlugins.Build.Preferences.TormeViaPackageChoice;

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

			/// <summary>A frame of the main loop: queued calls, pre-process, post-input, layout, post-layout, process, the file system's tick.</summary>
			public void Frame()
			{
				Desk.Manager.Tick();
				Desk.Manager.PreProcess(TimeSpan.FromMilliseconds(20));
				Desk.Manager.PostInput();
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

		/// <param name="_roomLayers">when given, the project also holds a room with these layers</param>
		/// <param name="_beforeLoad">when given, run with the user signed in and the desktop up, before the project loads</param>
		/// <param name="_beforePlugins">when given, run with the user signed in, before the plugins load</param>
		internal static void WithMisc(Action<Misc> _test, string _roomLayers = null, Action _beforeLoad = null, Action _beforePlugins = null)
		{
			var misc = new Misc { Dir = IdeSetUp.Start("misc-project-") };
			using var signedIn = IdeSetUp.SignedIn(misc.Dir);
			GuiDesk.StartRenderer();
			SolbeTec.Graphics.DesktopPreferences.InitialisePreferences();
			using var desk = new GuiDesk();
			misc.Desk = desk;
			var current = SolbeTec.Graphics.DesktopManager.Current;
			int master = SolbeTec.IDE.MasterDesktopID;
			// the skin's frames and desktop chrome (the workspaces), this part's windows, its output panel and its extension editor
			var files = new System.Collections.Generic.List<string>();
			foreach ((string part, string layout) in new[] { ("ide", "DesktopChrome"), ("MiscProject", "config_editor_layout"), ("MiscDebug", "OutputPanel"), ("MiscExtensions", "ExtensionMainProperties") })
				if (LayoutManager.RetrieveLayoutID(layout) == null)
				{
					files.Add(Path.Combine(PluginManagerLoadTests.IdeOutput, "Plugins", "Skin", "Dark", "Layouts", part + ".xml"));
					LayoutManager.RegisterLayoutFile(files[^1]);
				}
			misc.Details = desk.Manager.AddDesktopEmpty(0, 0, 1024, 768, "misc project", global::Core.CoreOS.Graphics.WindowState.Normal, true);
			SolbeTec.IDE.MasterDesktopID = misc.Details.DesktopId;
			try
			{
				EditorPlugin.Run(() => { MacroExpansion.Add("html5_runner_path", Path.Combine(misc.Dir, "scripts.html5.zip")); _beforePlugins?.Invoke(); }, () =>
				{
					_beforeLoad?.Invoke();
					using var project = new IdeProject(_roomLayers: _roomLayers);
					misc.Project = project;
					// the project has no options files: the IDE adds the missing ones (main and the desktop's)
					ProjectManager.AddOptionsToProject(project.Project);
					Command.GetCommands()["ide_loaded"].Single(function => function.description == "scan for resources").method.Call();
					try { _test(misc); }
					finally
					{
						// frames for what the last ones deferred (a build's end from its own thread too); then the
						// windows close as the project's closing closes them (their places leave the project layout)
						for (int i = 0; i < 5; i++)
							misc.Frame();
						Command.execute("close_project_layout");
						misc.Frame();
					}
				}, ("MiscPlugins", "MiscPlugins"), ("Languages", "SolbeTecLanguages"));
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
	
		// Two configurations added by the config editor's create button (each name taken by Enter): some
		// frames later each name is inside the tree (its icon, resource_icon in the skin, no longer fills
		// the row the row is sized to), and a double click on the second one's name makes it the active one.
		[Fact]
		public void ASecondConfigurationDoubleClickedByItsNameIsActive()
		{
			WithMisc(misc =>
			{
				LoadSkinStyles();
				Command.execute("open_config_editor");
				misc.Pump(() => misc.Find<Button>("create") != null);
				var create = misc.Find<Button>("create");
				misc.Pump(() => !create.Deactivated);
				foreach (var _ in new[] { 1, 2 })
				{
					misc.Click(create);
					PreferencesWindowTests.Press(misc, global::Core.CoreOS.Input.Key.Enter, global::Core.CoreOS.Input.Scancode.Return);
				}
				for (int i = 0; i < 10; i++)
					misc.Frame();

				var tree = misc.Find<TreeView>("tree");
				Label Name(string _config) => tree.FindNode(_n => (_n.Tag as string) == _config).NodeRow.FindGadget<Label>("name_label");
				foreach (string config in new[] { "NewConfig1", "NewConfig2" })
				{
					rect name = Name(config).AbsoluteContentRect, inside = tree.AbsoluteContentRect;
					Assert.True(name.x >= inside.x && name.right <= inside.right && name.y >= inside.y && name.bottom <= inside.bottom, config);
					Assert.True(name.x < inside.x + 100, $"{config} at {name.x} in a tree from {inside.x}"); // rows start at the tree's left, inset by depth
				}
				misc.Click(Name("NewConfig2"));
				misc.Click(Name("NewConfig2"));
				Assert.Equal("NewConfig2", misc.Project.Project.config);
			});
		}

		// A file put in the project's datafiles folder is found by the included files' watcher,
		// added to the project and listed in the included files editor, its name and row inside the tree
		// some frames later (its icon takes its size from the skin, its row its icon's and name's width).
		[Fact]
		public void AnIncludedFileAddedIsListed()
		{
			WithMisc(misc =>
			{
				LoadSkinStyles();
				Command.execute("open_included_files_editor");
				misc.Pump(() => misc.Find<GUIBase>("tree_cell") != null);
				misc.Frame();

				File.WriteAllText(Path.Combine(misc.Project.Dir, "datafiles", "readme.txt"), "hello");
				misc.Pump(() => misc.Project.Project.IncludedFiles.Any(_f => _f.name == "readme.txt"));

				var labels = new System.Collections.Generic.List<GUIBase>();
				misc.Pump(() => { labels.Clear(); misc.Find<GUIBase>("tree_cell").FindGadgets(typeof(Label), labels); return labels.Any(_l => ((Label)_l).Caption == "readme.txt"); });
				Assert.Equal("datafiles", misc.Project.Project.IncludedFiles.Single().filePath);
				for (int i = 0; i < 10; i++)
					misc.Frame();
				rect row = labels.Single(_l => ((Label)_l).Caption == "readme.txt").parent.parent.AbsoluteContentRect, inside = misc.Find<GUIBase>("tree_cell").AbsoluteContentRect;
				Assert.True(row.x >= inside.x && row.right <= inside.right && row.y >= inside.y && row.bottom <= inside.bottom);
			});
		}

		// A project with a file in its datafiles folder is saved (Ctrl+S): its project file lists the
		// file, and the project reopens with it.
		[Fact]
		public void AProjectWithAnIncludedFileIsSavedAndReopensWithIt()
		{
			WithMisc(misc =>
			{
				File.WriteAllText(Path.Combine(misc.Project.Dir, "datafiles", "readme.txt"), "hello");
				misc.Pump(() => misc.Project.Project.IncludedFiles.Any(_f => _f.name == "readme.txt"));
				ProjectLifeCycleTests.CtrlS();
				string yyp = ProjectInfo.GetProjectPath(ProjectInfo.Current);
				Assert.Contains("\"readme.txt\"", File.ReadAllText(yyp));

				SolbeTec.IDE.CloseProject();
				SolbeTec.IDE.OpenProject(yyp, false);
				ProjectLifeCycleTests.Pump(() => SolbeTec.IDE.IsProjectLoadingComplete);
				Assert.Equal("readme.txt", Assert.Single(ProjectInfo.Current.IncludedFiles).name);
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

		// An integer preference's row, with the plugin's settings gadgets registered, is a number box holding its value.
		[Fact]
		public void AnIntegerPreferenceIsShownOnItsPageAsANumberBox()
		{
			WithMisc(misc =>
			{
				const string name = "machine.General Settings.Input.UnmaximiseDragDist";
				Command.execute("open_preferences_tree", name);
				var boxes = new System.Collections.Generic.List<GUIBase>();
				misc.Pump(() => { boxes.Clear(); misc.Find<GUIBase>("settings_content_grid")?.FindGadgets(typeof(NumericTextBox), boxes, true, true); return boxes.Count > 0; });
				Assert.Contains(boxes, _b => ((NumericTextBox)_b).Text == PreferencesManager.Get<int>(name).ToString());
				misc.Click(misc.Find<Button>("pref_ok_button"));
			});
		}

		// A page holding a slider row (the sprite editor's SWF quality) builds, its slider over the preference's range.
		[Fact]
		public void APreferencesPageWithASliderRowBuilds()
		{
			WithMisc(misc =>
			{
				Command.execute("open_preferences_tree", "cloud.Sprite Editor.NewSpriteSWFQuality");
				var sliders = new System.Collections.Generic.List<GUIBase>();
				misc.Pump(() => { sliders.Clear(); misc.Find<GUIBase>("settings_content_grid")?.FindGadgets(typeof(Slider), sliders, true, true); return sliders.Count > 0; });
				Assert.Contains(sliders, _s => ((Slider)_s).MinValue == 1 && ((Slider)_s).MaxValue == 100);
				misc.Click(misc.Find<Button>("pref_ok_button"));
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

		/// <summary>Every style file of the skin, as the skin's bundle loads them, and IDE.Initialise's shortcut manager (a text box asks it for the held keys).</summary>
		internal static void LoadSkinStyles()
		{
			foreach (string file in Directory.GetFiles(Path.Combine(PluginManagerLoadTests.IdeOutput, "Plugins", "Skin", "Dark", "Styles"), "*.json"))
				SolbeTec.GUI.Styles.StyleManager.Load(file).wait();
			if (SolbeTec.KeyboardShortcuts.KeyboardShortcutManager.CurrentCombo == null)
				SolbeTec.KeyboardShortcuts.KeyboardShortcutManager.Initialize();
		}

		/// <summary>The options' window opened by its command on _options, with the skin's styles.</summary>
		internal static void OpenOptions(Misc _misc, GMOptionsBase _options)
		{
			LoadSkinStyles();
			_misc.Desk.Manager.OpenLocalisedWorkspaceTab("Game_Options");
			Command.execute("open_options_editor", (System.Collections.Generic.IReadOnlyList<ResourceBase>)new ResourceBase[] { _options });
		}

		/// <summary>The label or check box of the shown page's row described by _caption, once it is laid out.</summary>
		private static GUIBase OptionsRow(Misc _misc, string _caption)
		{
			var rows = new System.Collections.Generic.List<GUIBase>();
			_misc.Pump(() => { rows.Clear(); _misc.Find<GUIBase>("settings_content_grid")?.FindGadgets(ref rows, _g => _g is CheckBox c ? c.LocalisedLabel == _caption : _g is Label l && !(l.parent is CheckBox) && l.LocalisationCaption == _caption); return rows.Count == 1 && rows[0].AbsoluteContentRect.w > 0; });
			return rows[0];
		}

		// The main options open from their command: an author typed into its row and OK is saved in
		// the options file; a game speed of 0 is brought up to the row's range (1 to 99999).
		[Fact]
		public void TheMainOptionsOpenAndSaveTheAuthorAndRefuseAGameSpeedOfZero()
		{
			WithMisc(misc =>
			{
				var options = misc.Project.Project.Options.OfType<GMMainOptions>().Single();
				OpenOptions(misc, options);
				var author = OptionsRow(misc, "ggs_author").parent.FindGadget<TextBox>("setting_value");
				var speed = OptionsRow(misc, "ggs_game_speed").parent.FindGadget<NumericTextBox>("setting_value");
				PreferencesWindowTests.Type(misc, author, "Ada");
				PreferencesWindowTests.Type(misc, speed, "0");
				PreferencesWindowTests.Press(misc, global::Core.CoreOS.Input.Key.Enter, global::Core.CoreOS.Input.Scancode.Return);
				misc.Click(misc.Find<Button>("pref_ok_button"));

				Assert.Equal("Ada", options.option_author);
				Assert.Equal(1, options.option_game_speed);
				string file = Path.Combine(misc.Project.Dir, "options", "main", "options_main.yy");
				misc.Pump(() => File.Exists(file) && File.ReadAllText(file).Contains("Ada"));
			});
		}

		/// <summary>A click on the options window's page _page in its navigation tree.</summary>
		internal static void ClickPage(Misc _misc, string _page)
		{
			var names = new System.Collections.Generic.List<GUIBase>();
			_misc.Find<TreeView>("settings_tree").FindGadgets(ref names, _g => _g is Label l && l.LayoutID?.ToString() == "Name" && (l.Caption == _page || l.LocalisationCaption == _page));
			_misc.Click(names.Single());
		}

		// The Linux Graphics page opens with its rows (its texture page size a string); Start
		// Fullscreen clicked with the mouse and OK is saved.
		[Fact]
		public void TheLinuxGraphicsPageOpensAndStartFullscreenClickedIsSaved()
		{
			WithMisc(misc =>
			{
				var options = misc.Project.Project.Options.OfType<GMLinuxOptions>().Single();
				OpenOptions(misc, options);
				OptionsRow(misc, "ggs_displayname");
				ClickPage(misc, "Graphics");
				bool was = options.option_linux_start_fullscreen;
				misc.Click(OptionsRow(misc, "ggs_start_fullscreen"));
				misc.Click(misc.Find<Button>("pref_ok_button"));

				Assert.Equal(!was, options.option_linux_start_fullscreen);
				misc.Pump(() => (GMOptionsBase.CreateFromFile(misc.Project.Dir, "options/linux/options_linux.yy") as GMLinuxOptions)?.option_linux_start_fullscreen == !was);
			});
		}

		// On the Linux Images page, the Use Splash Screen check box (below the splash screen's path
		// row) clicked with the mouse and OK is saved.
		[Fact]
		public void TheLinuxUseSplashScreenClickedIsSaved()
		{
			WithMisc(misc =>
			{
				var options = misc.Project.Project.Options.OfType<GMLinuxOptions>().Single();
				OpenOptions(misc, options);
				OptionsRow(misc, "ggs_displayname");
				ClickPage(misc, "Images");
				bool was = options.option_linux_display_splash;
				misc.Click(OptionsRow(misc, "ggs_use_splash_screen"));
				misc.Click(misc.Find<Button>("pref_ok_button"));

				Assert.Equal(!was, options.option_linux_display_splash);
				misc.Pump(() => (GMOptionsBase.CreateFromFile(misc.Project.Dir, "options/linux/options_linux.yy") as GMLinuxOptions)?.option_linux_display_splash == !was);
			});
		}

		/// <summary>The file dialogs the program's file system makes: the user picks File.</summary>
		private sealed class PickedFile : global::Core.CoreOS.FileAPI.IOpenFileDialog, global::Core.CoreOS.FileAPI.ISaveFileDialog
		{
			public static string File;
			public string InitialDirectory { get; set; }
			public string FileName { get; set; }
			public string MessageString { get; set; }
			public bool MultiSelect { get; set; }
			public bool SelectFolder { get; set; }
			public string Title { get; set; }
			public bool AppsAsFolder { get; set; }
			public bool ShowNewFolder { get; set; }
			public Func<string> FindInitialDirectoryStrategy { get; set; }
			public System.Collections.Generic.List<Tuple<string, string>> Filters { get; set; } = new System.Collections.Generic.List<Tuple<string, string>>();
			public void ShowDialog(global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete, global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror) => _oncomplete(File, null);
		}

		/// <summary>Runs _test with the file dialogs answering PickedFile.File.</summary>
		internal static void WithPickedFile(string _file, Action _test)
		{
			var open = global::Core.CoreOS.FileAPI.NativeFileAPI.OpenFileDialog;
			var save = global::Core.CoreOS.FileAPI.NativeFileAPI.SaveFileDialog;
			PickedFile.File = _file;
			global::Core.CoreOS.FileAPI.NativeFileAPI.OpenFileDialog = new PickedFile();
			global::Core.CoreOS.FileAPI.NativeFileAPI.SaveFileDialog = new PickedFile();
			try { _test(); }
			finally
			{
				global::Core.CoreOS.FileAPI.NativeFileAPI.OpenFileDialog = open;
				global::Core.CoreOS.FileAPI.NativeFileAPI.SaveFileDialog = save;
			}
		}

		// The project layout saved to a file keeps the open config editor and where it stood;
		// loaded back after its windows closed, it reopens the editor there.
		[Fact]
		public void TheProjectLayoutIsSavedAndRestored()
		{
			WithMisc(misc =>
			{
				// the plugin's "ide_loaded" function that creates the project layout module, as that command runs it
				var create = Command.GetCommands()["ide_loaded"].Single(_f => _f.description == "Create the project layout management module");
				typeof(Command).GetMethod("CreateModule", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, new object[] { create, new object[0], null });
				Command.execute("open_config_editor");
				misc.Pump(() => misc.Find<Button>("create") != null);
				var editor = misc.Find<Button>("create").GetParentWindow();
				editor.Left = new GUIAlignmentInput(120f, eGUIAlignmentMode.Pixel);
				editor.Top = new GUIAlignmentInput(80f, eGUIAlignmentMode.Pixel);
				misc.Frame();

				WithPickedFile(Path.Combine(misc.Dir, "layout.xml"), () =>
				{
					Command.execute("save_project_layout");
					Command.execute("close_project_layout");
					misc.Pump(() => misc.Find<Button>("create") == null);

					Command.execute("load_project_layout");
				});

				// the editor reopened, placed where it stood
				var restored = misc.Find<Button>("create").GetParentWindow();
				Assert.NotSame(editor, restored);
				Assert.Equal(("120px", "80px", "320dpi_px"), (GUIMeasurement.ToString(restored.Left), GUIMeasurement.ToString(restored.Top), GUIMeasurement.ToString(restored.Width)));
			});
		}

		/// <summary>
		/// The runtime base folder (a macro of the signed configuration) and the account code's
		/// runtime step, as after a sign-in (tests/SolbeTec.Tests/RuntimeStandIn); the build tool as
		/// the signed configuration names it, the folders the IDE's start names, and the desktop
		/// platform's default icon in the base project the install ships.
		/// </summary>
		private static void SetUpBuild(Misc misc)
		{
			MacroExpansion.Add("runtimeBaseLocation", Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "stubs", "runtime")));
			typeof(SolbeTec.IDE).GetProperty("Runtimes").SetValue(null, new System.Collections.Generic.List<SolbeTec.Runtime.RuntimeEntry>());
			global::A.UserAccountManager man = SolbeTec.IDE.UserManager;
			man.bqu.State = SolbeTec.User.eLoginState.RuntimeRSSDownloaded;
			man.E();
			MacroExpansion.Add("igor_path", "${runtimeLocation}/bin/Igor");
			foreach (string folder in new[] { "temp_directory", "asset_compiler_cache_directory" })
				MacroExpansion.Add(folder, Path.Combine(misc.Dir, folder));
			MacroExpansion.Add("base_options_dir", Path.Combine(misc.Dir, "BaseProject", "options"));
			string icon = Path.Combine(misc.Dir, "BaseProject", "options", "linux", "icons", "64.png");
			Directory.CreateDirectory(Path.GetDirectoryName(icon));
			File.WriteAllBytes(icon, TelvoTia.GetBinaryPNG(64, 64, Enumerable.Repeat(0xFF0000FFu, 64 * 64).ToArray()));
		}

		// package_program for TormeVia reads the remembered package choice under its registered key:
		// a remembered wallpaper mod, which this desktop does not offer, is forgotten (asked again
		// next time) and a game package is made, its upload window offering the game's page.
		[Fact]
		public void TormeViaPackagingReadsTheRememberedChoiceAndMakesTheGamePackage()
		{
			WithMisc(misc =>
			{
				SetUpBuild(misc);
				// the signed-in user's licence, which lists the platform (the sign-in would have given it)
				var user = SolbeTec.IDE.UserManager.LoggedInUser;
				var licence = typeof(SolbeTec.User.User).GetProperty("License", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
				object before = licence.GetValue(user);
				licence.SetValue(user, new Licensing.UserLicense(new System.Collections.Generic.Dictionary<string, string> { ["components"] = "tormevia" }, true));
				// its game options, which the IDE adds to a project for a licensed platform
				ProjectManager.AddOptionsToProject(misc.Project.Project);
				const string choice = "machine.Platform Settings.tormevia.default_packaging_choice";
				SolbeTec.User.TargetManager.SetTarget("tormevia", null, null);
				try
				{
					PreferencesManager.Set(choice, TormeViaChoice.TormeViaPackage_Wallpaper);
					Command.execute("package_program");
					misc.Pump(() => misc.Find<Button>("view_on_web_button") != null);
					Assert.Equal("tormevia_view_on_web", misc.Find<Button>("view_on_web_button").LocalisedLabel);
					Assert.Equal(TormeViaChoice.TormeViaPackage_Show, PreferencesManager.Get<TormeViaChoice>(choice));
					misc.Find<Button>("view_on_web_button").GetParentWindow().Close(eWindowCloseReason.Cancel);
				}
				finally
				{
					SolbeTec.User.TargetManager.SetTarget(SolbeTec.User.TargetManager.TestPlatform_Actual, null, null);
					licence.SetValue(user, before);
					SolbeTec.Runtime.RuntimeEntry.Active = null;
				}
			}, "");
		}

		// run_program hands the project to the active runtime's build tool (the stand-in) and the
		// output shows its lines and the result; clean_program has it remove the build output.
		[Fact]
		public void RunAndCleanCallTheBuildToolAndShowItsOutputAndResult()
		{
			WithMisc(misc =>
			{
				SetUpBuild(misc);
				var lines = new System.Collections.Generic.List<string>();
				StudioConsoleWriteDelegate heard = (_type, _stream, _key, _text) => { if (_stream.HasFlag(eOutputStream.Output)) lock (lines) lines.Add(_text as string); };
				StudioConsole.OnWrite.DoEveryTime(heard);
				try
				{
					Command.execute("run_program");
					misc.Pump(() => { lock (lines) return lines.Contains(SolbeTec.Plugins.MiscPlugins.Build.RunProgram.RUN_COMPLETE) || lines.Contains(SolbeTec.Plugins.MiscPlugins.Build.RunProgram.RUN_FAILED); });

					// the tool was handed the project and wrote the game where the build's output goes
					Assert.Contains("Loading project " + misc.Project.Dir, lines);
					Assert.Equal(new[] { "Igor complete.", SolbeTec.Plugins.MiscPlugins.Build.RunProgram.RUN_COMPLETE }, lines.TakeLast(2));
					string game = lines.Single(_l => _l.StartsWith("Writing output ")).Substring("Writing output ".Length);
					Assert.True(File.Exists(game));

					// a clean (each build draws its own output folder) has the tool clean the output
					lines.Clear();
					Command.execute("clean_program");
					misc.Pump(() => { lock (lines) return lines.Contains("Igor complete."); });
					misc.Pump(() => SolbeTec.Plugins.MiscPlugins.Build.Common.BuildActive == SolbeTec.Plugins.MiscPlugins.Build.eBuildType.Nothing);
					Assert.Equal("---------- CLEANING ----------", lines[0]);
					Assert.StartsWith("Cleaning Linux output folder " + Path.Combine(misc.Dir, "temp_directory", "Game_"), lines[1]);
				}
				finally
				{
					StudioConsole.OnWrite.Remove(heard);
					SolbeTec.Runtime.RuntimeEntry.Active = null;
				}
			}, "");
		}

		// A run whose script does not compile: the build tool's error line opens the compile errors
		// window by itself, its row naming the script, the line and the error.
		[Fact]
		public void ABuildWithAFaultyScriptOpensTheCompileErrorsWindowWithTheError()
		{
			WithMisc(misc =>
			{
				SetUpBuild(misc);
				// the module the plugin's show command makes (its window is the module's own)
				var bf = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static;
				var module = (Type)Command.GetCommands()["show_compile_errors"].Last().payload;
				try
				{
					File.WriteAllText(Path.Combine(misc.Project.Dir, "scripts", "scr_player_move", "scr_player_move.gml"), "function player_jump(_height)\n{\n\treturn max(_height, 2;\n}\n");
					Command.execute("run_program");
					var labels = new System.Collections.Generic.List<GUIBase>();
					misc.Pump(() => { labels.Clear(); (module.GetField("ms_window", bf).GetValue(null) as Window)?.FindGadgets(typeof(Label), labels); return labels.Any(_l => ((Label)_l).Caption.Contains("scr_player_move")); });
					Assert.Equal("Compile Errors", ((Window)module.GetField("ms_window", bf).GetValue(null)).Title);
					Assert.Contains(labels, _l => ((Label)_l).Caption.StartsWith("Script: scr_player_move at line 3 : missing closing bracket"));
				}
				finally
				{
					SolbeTec.Runtime.RuntimeEntry.Active = null;
				}
			}, "");
		}
	}
}
