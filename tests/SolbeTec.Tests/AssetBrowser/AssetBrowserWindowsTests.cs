using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Core.CoreOS.Graphics;
using SolbeTec.Graphics;
using Core.CoreOS.Input;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.Tests.Editors;
using SolbeTec.Tests.GoTo;
using SolbeTec.Tests.GUI;
using Xunit;

namespace SolbeTec.Tests.AssetBrowser
{
	/// <summary>
	/// The asset browser's own windows (create asset, room manager), opened from the loaded browser on an opened project.
	/// </summary>
	[Collection("CoreOS SDL")]
	public class AssetBrowserWindowsTests
	{
		/// <summary>The browser opened by its command on a project, then _test(desk, module, project, frame): a frame's
		/// update, on which the tree takes in what was added and selects it.</summary>
		internal static void Browser(Action<GuiDesk, dynamic, IdeProject, Action> _test, params (string folder, string name)[] _bundles) => Browser(_test, () => new IdeProject(), _bundles);

		/// <param name="_project">makes the project opened (an IdeProject holding what the test needs)</param>
		internal static void Browser(Action<GuiDesk, dynamic, IdeProject, Action> _test, Func<IdeProject> _project, params (string folder, string name)[] _bundles)
		{
			using var desk = new GuiDesk();
			IdeProject.SetUpIde();
			EditorPlugin.Run(() =>
			{
				DesktopPreferences.InitialisePreferences();
				int desktop = desk.Manager.AddDesktopEmpty(0, 0, 1024, 768, "asset browser", WindowState.Normal, true).DesktopId;
				int master = global::SolbeTec.IDE.MasterDesktopID;
				global::SolbeTec.IDE.MasterDesktopID = desktop;
				TagsManager.Initialise();
				// IDE.Initialise's shortcut manager (the grid items read held hotkeys), once per process
				if (SolbeTec.KeyboardShortcuts.KeyboardShortcutManager.CurrentCombo == null)
					SolbeTec.KeyboardShortcuts.KeyboardShortcutManager.Initialize();
				Command.execute("ide_loaded");
				using var project = _project();
				SolbeTec.Tests.IDE.IdeSetUp.ScanResources();
				foreach ((Type type, string name) in new[] { (typeof(GMFolder), "RT_Unknown"), (typeof(GMScript), "ResourceTree_Scripts"), (typeof(GMRoom), "ResourceTree_Rooms"), (typeof(GMSprite), "ResourceTree_Sprites") })
				{
					var meta = (ResourceMetaData)SerialiseInfo.GetMetaData(type.Name);
					meta.SetUserData(new IDEAssetData(meta, name, null, null) { singularName = name + "_Singular" });
				}
				dynamic module = Command.execute("open_asset_browser", (object)null);
				_test(desk, module, project, (Action)(() => { WindowManager.OnPreProcess.Throw(TimeSpan.FromMilliseconds(16)); desk.Layout(); }));
				// the browser's tree goes with its window (it would go on answering frames after the project)
				((GUIBase)module.Window)?.Destroy();
				desk.Manager.CloseDesktop(desktop);
				global::SolbeTec.IDE.MasterDesktopID = master;
			}, new[] { ("Skin", "SolbeTecSkin"), ("Languages", "SolbeTecLanguages"), ("AssetBrowser", "AssetBrowser") }.Concat(_bundles).ToArray());
		}

		/// <summary>The browser's row of _res (its group opened by a selection elsewhere, as the tree reveals an asset).</summary>
		private static GUIBase Row(dynamic _module, ResourceBase _res, Action _frame)
		{
			_module.AssetTree.SelectResourceNode(_res);
			_frame();
			_module.AssetTree.SelectResourceNode(ProjectInfo.Current.FindResourceByName("spr_enemy", typeof(GMSprite)));
			_frame();
			var rows = new List<GUIBase>();
			((GUIBase)_module.AssetTree).FindGadgets(ref rows, _g => _g.GetType().Name == "FAssetTreeNode" && (object)((dynamic)_g).ViewItem?.ResId == _res);
			return rows.Single();
		}

		private static ContextMenu Menu(GuiDesk _desk) => _desk.Manager.GetDesktopDetails(WindowManager.CurrentDesktopID).OnTopWindowList.OfType<ContextMenu>().LastOrDefault();

		/// <summary>A click on _gadget laid out on the whole desktop (a long menu or a dialog reaches past the desk's 320x240).</summary>
		private static void Click(GuiDesk _desk, Func<GUIBase> _gadget)
		{
			_desk.Manager.UpdateLayout(1024, 768);
			rect r = _gadget().AbsoluteContentRect;
			foreach (eMouseButtons buttons in new[] { eMouseButtons.None, eMouseButtons.Left, eMouseButtons.None })
			{
				_desk.Manager.HandleMouse((int)(r.x + r.w / 2), (int)(r.y + r.h / 2), buttons);
				_desk.Manager.UpdateLayout(1024, 768);
			}
		}

		// The project layout saved with the browser open: its window closed and the layout loaded back, as the
		// load-layout command loads it, the browser reopens.
		[Fact]
		public void TheBrowserInTheSavedProjectLayoutReopensWhenTheLayoutIsLoaded()
		{
			Browser((desk, module, project, frame) =>
			{
				var browsers = (System.Collections.IList)((object)module).GetType().GetField("ms_moduleInstances", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
				int count = browsers.Count;
				string file = Path.Combine(project.Dir, "layout.xml");
				SolbeTec.User.UserPrefs.ProjectLayout.SaveAtPath(file);
				((Window)module.Window).Close(eWindowCloseReason.Cancel);
				Assert.Equal(count - 1, browsers.Count);

				SolbeTec.User.UserPrefs.ProjectLayout.LoadLayoutFile(file);
				Assert.Equal(count, browsers.Count);
				((GUIBase)((dynamic)browsers[count - 1]).Window).Destroy();
			});
		}

		[Fact]
		public void AClickOnARowSelectsItAndARightClickOpensItsMenu()
		{
			Browser((desk, module, project, frame) =>
			{
				frame();
				var script = project.Project.FindResourceByName("scr_player_move", typeof(GMScript));
				desk.Click(Row(module, script, frame));
				Assert.Equal(new[] { script }, ((List<ResourceBase>)module.AssetTree.SelectedAssets).ToArray());
				Assert.Null(Menu(desk));
				desk.Click(Row(module, script, frame), eMouseButtons.Right);
				Assert.NotNull(Menu(desk).RetrieveEntry("ResourceNode_Delete"));
			});
		}

		// Duplicate on an object's row (its menu starts a save), then Delete on it and OK: after the project's save (Ctrl+S)
		// the object's files are gone and the .yyp no longer lists it
		[Fact]
		public void ADeletedAssetsFilesAreGoneAfterTheSaveAlsoAfterADuplicate()
		{
			Browser((desk, module, project, frame) =>
			{
				frame();
				var obj = project.Project.FindResourceByName("obj_player", typeof(GMObject));
				desk.Click(Row(module, obj, frame), eMouseButtons.Right);
				Click(desk, () => Menu(desk).RetrieveEntry("ResourceNode_Duplicate"));
				Assert.NotNull(project.Project.FindResourceByName("obj_player_1", typeof(GMObject)));
				desk.Click(Row(module, obj, frame), eMouseButtons.Right);
				Click(desk, () => Menu(desk).RetrieveEntry("ResourceNode_Delete"));
				Click(desk, () => SpriteEditorTests.Top<ConfirmDialog>(desk).Button_Yes);
				SolbeTec.Tests.MiscPlugins.ProjectLifeCycleTests.CtrlS();
				Assert.DoesNotContain("obj_player\"", File.ReadAllText(Path.Combine(project.Dir, "Game.yyp")));
				Assert.False(Directory.Exists(Path.Combine(project.Dir, "objects", "obj_player")));
			});
		}

		// Create → Object on a row's menu, the asset types as the IDE's misc plugin registers them as the IDE loads: an
		// object named by the object type's singular name
		[Fact]
		public void CreateObjectOnARowsMenuMakesAnObjectNamedByItsSingularName()
		{
			// the file dialogs Program.Main registers for Linux (the plugin's program-flow module takes them)
			global::Core.CoreOS.FileAPI.NativeFileAPI.OpenFileDialog ??= new global::Core.CoreOS.FileAPI.OpenFileDialog_Linux();
			global::Core.CoreOS.FileAPI.NativeFileAPI.SaveFileDialog ??= new global::Core.CoreOS.FileAPI.SaveFileDialog_Linux();
			Browser((desk, module, project, frame) =>
			{
				// the start page the plugin opened over the desktop closes as the IDE begins to open a project; the asset
				// types the plugin registers, again over the scan the test's project load made after it
				global::SolbeTec.IDE.OnProjectLoadBegun.Throw();
				Command.GetCommands()["ide_loaded"].Single(_f => _f.description == "scan for resources").method.Call();
				frame();
				desk.Click(Row(module, project.Project.FindResourceByName("obj_player", typeof(GMObject)), frame), eMouseButtons.Right);
				Click(desk, () => Menu(desk).RetrieveEntry("AssetBrowser_Create"));
				Click(desk, () => Menu(desk).RetrieveEntry("ResourceTree_Objects_Singular"));
				Assert.NotNull(project.Project.FindResourceByName("Object", typeof(GMObject)));
				// the plugin's modules go with the test
				foreach (var misc in PluginManager.ResourceEditorManager.ActiveModules.Keys.Where(_m => _m.GetType().Assembly.GetName().Name == "MiscPlugins").ToList())
					PluginManager.ResourceEditorManager.DeactivateModule(misc.GetType(), misc);
			}, ("MiscPlugins", "MiscPlugins"));
		}

		// a bitmap editor chosen on the preferences' External Editors page (a script that records its argument) is the
		// program Open in External Editor on a sprite's row runs, on the sprite's image
		[Fact]
		public void OpenInExternalEditorRunsTheBitmapEditorChosenInThePreferences()
		{
			OpenInExternalEditor("external_editor_bitmap", "machine.General Settings.Paths.External Editors.Bitmap_Editor", false, 1, (sprite, runs) =>
				Assert.Equal(MacroExpansion.Expand(sprite.frames[0].adapter<GMSpriteFrameAdapter>().GetAssociatedFilePath(eSpriteAssociatedFile.Png)[0]), runs[0]));
		}

		// a Spine sprite's editor chosen on the same page is the program its Open in External Editor runs: first to make a
		// Spine project of the sprite's json, then on that project
		[Fact]
		public void OpenInExternalEditorRunsTheSpineEditorChosenInThePreferences()
		{
			OpenInExternalEditor("external_editor_spine", "machine.General Settings.Paths.External Editors.Spine_Editor", true, 2, (sprite, runs) =>
			{
				string json = MacroExpansion.Expand(sprite.frames[0].adapter<GMSpriteFrameAdapter>().GetAssociatedFilePath(eSpriteAssociatedFile.Json)[0]);
				string spineProject = Path.Combine(MacroExpansion.Expand("${temp_directory}"), "f0", "f0.spine");
				Assert.Contains("-i " + json + " -o " + spineProject, runs[0]);
				Assert.Equal(spineProject, runs[1]);
			});
		}

		/// <summary>An editor (a script writing each run's arguments as a line) typed in the _label row of the preferences'
		/// External Editors page and OK, then Open in External Editor on spr_enemy's row (a Spine sprite when _spine);
		/// _check(sprite, the lines) once _runs runs have written theirs.</summary>
		private static void OpenInExternalEditor(string _label, string _key, bool _spine, int _runs, Action<GMSprite, string[]> _check)
		{
			string dir = Directory.CreateTempSubdirectory("external-editor-").FullName;
			string editor = Path.Combine(dir, "editor.sh"), opened = Path.Combine(dir, "opened.txt");
			File.WriteAllText(editor, "#!/bin/sh\nprintf '%s\\n' \"$*\" >> '" + opened + "'\n");
			File.SetUnixFileMode(editor, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
			// the file dialogs Program.Main registers for Linux (the plugin's program-flow module takes them)
			global::Core.CoreOS.FileAPI.NativeFileAPI.OpenFileDialog ??= new global::Core.CoreOS.FileAPI.OpenFileDialog_Linux();
			global::Core.CoreOS.FileAPI.NativeFileAPI.SaveFileDialog ??= new global::Core.CoreOS.FileAPI.SaveFileDialog_Linux();
			Browser((desk, module, project, frame) =>
			{
				// a frame of the main loop on the whole desktop
				void Frame()
				{
					desk.Manager.Tick();
					desk.Manager.PreProcess(TimeSpan.FromMilliseconds(20));
					desk.Manager.PostInput();
					desk.Manager.UpdateLayout(1024, 768);
					desk.Manager.PostLayout();
					desk.Manager.Process(TimeSpan.FromMilliseconds(20));
					Command.execute("ide_tick");
				}
				T Find<T>(Func<T, bool> _which) where T : GUIBase
				{
					var found = new List<GUIBase>();
					foreach (var window in desk.Manager.GetDesktopDetails(WindowManager.CurrentDesktopID).WindowList)
						window.FindGadgets(ref found, _g => _g is T t && _which(t));
					return found.Cast<T>().FirstOrDefault(_g => _g.AbsoluteContentRect.w > 0);
				}
				string[] Runs() => File.Exists(opened) ? File.ReadAllLines(opened) : new string[0];
				try
				{
					// the start page the plugin opened over the desktop closes as the IDE begins to open a project
					global::SolbeTec.IDE.OnProjectLoadBegun.Throw();
					Command.execute("open_prefs_tree", "machine.General Settings.Paths.External Editors");
					TextBox path = null;
					for (int i = 0; i < 200 && path == null; i++)
					{
						Frame();
						path = Find<Label>(_l => _l.LocalisationCaption == _label)?.parent.FindGadget<TextBox>("setting_value");
					}
					Click(desk, () => path);
					SdlKeys.Type(editor);
					Frame();
					Click(desk, () => Find<Button>(_b => _b.LayoutID?.ToString() == "pref_ok_button"));
					Assert.Equal(editor, SolbeTec.Core.Utils.Preferences.PreferencesManager.Get<string>(_key));

					var sprite = (GMSprite)project.Project.FindResourceByName("spr_enemy", typeof(GMSprite));
					desk.Click(Row(module, sprite, frame), eMouseButtons.Right);
					Click(desk, () => Menu(desk).RetrieveEntry("ResourceNode_OpenInExternalEditor"));
					for (int i = 0; i < 500 && Runs().Length < _runs; i++)
					{
						Frame();
						System.Threading.Thread.Sleep(10);
					}
					_check(sprite, Runs());
				}
				finally
				{
					SolbeTec.Core.Utils.Preferences.PreferencesManager.Set(_key, "");
					// the warning shown as the editor opens
					foreach (var dialog in desk.Manager.GetDesktopDetails(WindowManager.CurrentDesktopID).WindowList.OfType<MessageDialog>().ToList())
						dialog.Close();
					Frame();
					foreach (var misc in PluginManager.ResourceEditorManager.ActiveModules.Keys.Where(_m => _m.GetType().Assembly.GetName().Name == "MiscPlugins").ToList())
						PluginManager.ResourceEditorManager.DeactivateModule(misc.GetType(), misc);
					Directory.Delete(dir, true);
				}
			}, () => new IdeProject(_spriteLayer: !_spine, _spine: _spine), ("MiscPlugins", "MiscPlugins"), ("Alice", "Alice"), ("ImageEditor", "ImageEditor"));
		}

		/// <summary>The browser over a project holding a shader, with the misc plugin (whose module answers its editor command);
		/// the modules the plugin started go after the test.</summary>
		private static void ShaderBrowser(Action<GuiDesk, dynamic, IdeProject, Action> _test)
		{
			// the file dialogs Program.Main registers for Linux (the plugin's program-flow module takes them)
			global::Core.CoreOS.FileAPI.NativeFileAPI.OpenFileDialog ??= new global::Core.CoreOS.FileAPI.OpenFileDialog_Linux();
			global::Core.CoreOS.FileAPI.NativeFileAPI.SaveFileDialog ??= new global::Core.CoreOS.FileAPI.SaveFileDialog_Linux();
			Browser((desk, module, project, frame) =>
			{
				try { _test(desk, module, project, frame); }
				finally
				{
					foreach (var misc in PluginManager.ResourceEditorManager.ActiveModules.Keys.Where(_m => _m.GetType().Assembly.GetName().Name == "MiscPlugins").ToList())
						PluginManager.ResourceEditorManager.DeactivateModule(misc.GetType(), misc);
				}
			}, () => new IdeProject(_shader: true), ("MiscPlugins", "MiscPlugins"));
		}

		/// <summary>The project's shader double-clicked in the browser (its asset type's editor command, as the misc plugin
		/// registers them as the IDE loads).</summary>
		private static GMShader DoubleClickShader(GuiDesk _desk, dynamic _module, IdeProject _project, Action _frame)
		{
			// the start page the plugin opened over the desktop closes as the IDE begins to open a project; the asset
			// types the plugin registers, again over the scan the test's project load made after it
			global::SolbeTec.IDE.OnProjectLoadBegun.Throw();
			Command.GetCommands()["ide_loaded"].Single(_f => _f.description == "scan for resources").method.Call();
			_frame();
			var shader = (GMShader)_project.Project.FindResourceByName("sh_tint", typeof(GMShader));
			var row = Row(_module, shader, _frame);
			_desk.Click(row);
			_desk.Click(row);
			return shader;
		}

		// a shader double-clicked in the browser opens its vertex and fragment tabs in code editor 1 (as the user's
		// preferences load it); a line typed in the fragment tab is in the .fsh after Ctrl+S, the .vsh as it was
		[Fact]
		public void AShaderDoubleClickedOpensItsTabsAndALineTypedInItsFragmentTabIsSavedByCtrlS()
		{
			ShaderBrowser((desk, module, project, frame) =>
			{
				using var editor = new SolbeTec.Tests.TextEditor.CodeEditor1(desk, null, null, project);
				GMShader shader = DoubleClickShader(desk, module, project, frame);
				// the vertex tab, and the fragment tab (clicked, then its editor), each on its file
				var vertex = Assert.IsType<TextDocumentTabItem>(DocumentTabItem.FindDocumentTab(shader, eDocumentType.VertexShader));
				var fragment = Assert.IsType<TextDocumentTabItem>(DocumentTabItem.FindDocumentTab(shader, eDocumentType.FragmentShader));
				Assert.Equal((IdeProject.VertexCode, IdeProject.FragmentCode), (vertex.GetDocument().GetDocument().GetText(), fragment.GetDocument().GetDocument().GetText()));
				Click(desk, () => fragment);
				Click(desk, () => fragment.TabPanel);
				TypeAndSave(project);
			});
		}

		// a shader whose fragment tab was closed, double-clicked again, gets its fragment tab back beside its vertex tab (before,
		// a second vertex tab was added and the fragment never opened)
		[Fact]
		public void AShaderWithItsFragmentTabClosedDoubleClickedAgainReopensItsFragmentTab()
		{
			ShaderBrowser((desk, module, project, frame) =>
			{
				using var editor = new SolbeTec.Tests.TextEditor.CodeEditor1(desk, null, null, project);
				GMShader shader = DoubleClickShader(desk, module, project, frame);
				DocumentTabItem.FindDocumentTab(shader, eDocumentType.FragmentShader).CloseTab();
				frame();
				desk.Manager.SetFocus((GUIBase)module.Window);
				GUIBase row = Row(module, shader, frame);
				desk.Click(row);
				desk.Click(row);
				Assert.Single(DocumentTabItem.FindAllDocumentTabs(shader, eDocumentType.VertexShader));
				Assert.Single(DocumentTabItem.FindAllDocumentTabs(shader, eDocumentType.FragmentShader));
			});
		}

		/// <summary>A line typed where the focus is (the editor takes its keys at the frame's input step), then Ctrl+S: the
		/// shader's .fsh holds the line, its .vsh is as it was.</summary>
		private static void TypeAndSave(IdeProject _project)
		{
			SdlKeys.Type("// tint");
			SdlKeys.Press(Key.Enter, Scancode.Return);
			global::SolbeTec.IDE.WindowManager.PostInput();
			SolbeTec.Tests.MiscPlugins.ProjectLifeCycleTests.CtrlS();
			string dir = Path.Combine(_project.Dir, "shaders", "sh_tint");
			Assert.Equal("// tint\n" + IdeProject.FragmentCode, File.ReadAllText(Path.Combine(dir, "sh_tint.fsh")));
			Assert.Equal(IdeProject.VertexCode, File.ReadAllText(Path.Combine(dir, "sh_tint.vsh")));
		}

		/// <summary>ShaderBrowser with code editor 2 on (its preference read at start) and the IDE's workspace open, then
		/// _test(desk, module, project, frame); the windows of the shader's tabs and what the editor's start made go after.</summary>
		private static void CodeEditor2ShaderBrowser(Action<GuiDesk, dynamic, IdeProject, Action> _test)
		{
			ShaderBrowser((desk, module, project, frame) =>
			{
				// set up as at start, its grammars found beside the program (by the file system's tick); the grammars and the
				// bookmark manager it adds go after the test (a later start of the editor adds its own)
				var grammars = (List<SolbeTec.TextEditor2.TextMate.TextMateGrammar>)typeof(SolbeTec.TextEditor2.TextMate.TextMateGrammarManager).GetField("grammars", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
				var made = typeof(SolbeTec.Plugins.ScriptEditor2.BookmarkManager).GetField("ms_instance", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
				(int grammarCount, object madeBefore) = (grammars.Count, made.GetValue(null));
				string cwd = Directory.GetCurrentDirectory();
				Directory.SetCurrentDirectory(AppContext.BaseDirectory);
				SolbeTec.Tests.TextEditor.CodeEditor2Tests.SetUpCodeEditor(project.Dir);
				System.Threading.SpinWait.SpinUntil(() => { SolbeTec.FileAPI.FileSystem.Tick(false); return SolbeTec.TextEditor2.TextMate.TextMateGrammarManager.Empty != null; }, TimeSpan.FromSeconds(10));
				Directory.SetCurrentDirectory(cwd);
				var options = SolbeTec.GUI.Gadgets.TextEditor2.TextEditorPanel.Options;
				(bool enabled, var save, var bookmarks, var scrollBar) = (SolbeTec.GUI.Gadgets.TextEditor2.TextEditorPanel.IsEnabled, SaveHelper.SaveCodeCallback, global::SolbeTec.IDE.BookmarkManager, options.VerticalScrollBarMode);
				// its scroll bar a plain bar, as the user may set it (the minimap draws into a frame the tests lack)
				options.VerticalScrollBarMode = SolbeTec.TextEditor2.eScrollBarMode.Bar;
				// as its start turns it on: its documents saved by the save, its bookmarks kept as ide_loaded makes them
				SolbeTec.GUI.Gadgets.TextEditor2.TextEditorPanel.IsEnabled = true;
				SaveHelper.SaveCodeCallback = SolbeTec.TextEditor2.DocumentManager.SaveCodeFile;
				SolbeTec.Tests.TextEditor.CodeEditor2Tests.InstallBookmarkManager(desk);
				// the IDE's workspace, which editor windows open in
				desk.Manager.OpenLocalisedWorkspaceTab("Workspace_TabTitle");
				try { _test(desk, module, project, frame); }
				finally
				{
					// the frame's post-layout step, which runs the editors' pending refreshes (else a later test's frame runs them)
					desk.Manager.PostLayout();
					foreach (GUIBase window in SolbeTec.GUI.Gadgets.Documents2.DocumentTabItem.FindAllDocumentTabs(project.Project.FindResourceByName("sh_tint", typeof(GMShader))).Select(_t => _t.GetParentWindow()).Distinct().ToList())
						window?.Destroy();
					(SolbeTec.GUI.Gadgets.TextEditor2.TextEditorPanel.IsEnabled, SaveHelper.SaveCodeCallback, global::SolbeTec.IDE.BookmarkManager, options.VerticalScrollBarMode) = (enabled, save, bookmarks, scrollBar);
					grammars.RemoveRange(grammarCount, grammars.Count - grammarCount);
					made.SetValue(null, madeBefore);
				}
			});
		}

		// with code editor 2 on, a double-clicked shader opens in its tab on the shader, which holds both files, and no
		// code editor 1 tab; a line typed in the fragment's editor is saved by Ctrl+S
		[Fact]
		public void WithCodeEditor2OnAShaderDoubleClickedOpensInItAndALineTypedInItsFragmentIsSavedByCtrlS()
		{
			CodeEditor2ShaderBrowser((desk, module, project, frame) =>
			{
				GMShader shader = DoubleClickShader(desk, module, project, frame);
				Assert.Empty(DocumentTabItem.FindAllDocumentTabs(shader));
				var tab = Assert.Single(SolbeTec.GUI.Gadgets.Documents2.DocumentTabItem.FindAllDocumentTabs(shader));
				var panels = new List<GUIBase>();
				tab.TabPanel.FindGadgets(ref panels, _g => _g is SolbeTec.GUI.Gadgets.TextEditor2.TextEditorPanel);
				// the fragment's editor (below the vertex's in the window) given the focus, as a click on it gives it
				desk.Manager.SetFocus(panels.Cast<SolbeTec.GUI.Gadgets.TextEditor2.TextEditorPanel>().Single(_p => _p.Document.Lines.ToString() == IdeProject.FragmentCode), true);
				TypeAndSave(project);
			});
		}

		// with code editor 2 on, a shader open in its tab double-clicked again in the browser brings that tab: no second one
		[Fact]
		public void WithCodeEditor2OnAnOpenShaderDoubleClickedAgainKeepsItsOneTab()
		{
			CodeEditor2ShaderBrowser((desk, module, project, frame) =>
			{
				GMShader shader = DoubleClickShader(desk, module, project, frame);
				var tab = Assert.Single(SolbeTec.GUI.Gadgets.Documents2.DocumentTabItem.FindAllDocumentTabs(shader));
				// the browser brought back over the workspace (as a click on it brings it), its row double-clicked again
				desk.Manager.SetFocus((GUIBase)module.Window);
				GUIBase row = Row(module, shader, frame);
				desk.Click(row);
				desk.Click(row);
				Assert.Same(tab, Assert.Single(SolbeTec.GUI.Gadgets.Documents2.DocumentTabItem.FindAllDocumentTabs(shader)));
			});
		}

		// a shader open in its tabs dragged (as the browser's row carries it) onto their window: its fragment tab is brought, no tab added
		[Fact]
		public void AnOpenShaderDroppedOnItsWindowAddsNoTabs()
		{
			ShaderBrowser((desk, module, project, frame) =>
			{
				using var editor = new SolbeTec.Tests.TextEditor.CodeEditor1(desk, null, null, project);
				GMShader shader = DoubleClickShader(desk, module, project, frame);
				var vertex = DocumentTabItem.FindDocumentTab(shader, eDocumentType.VertexShader);
				var fragment = DocumentTabItem.FindDocumentTab(shader, eDocumentType.FragmentShader);
				vertex.ActivateTab();
				// the shader carried as the browser's row carries it (DragTag), dragged over the whole desktop (the window
				// reaches past the desk's 320x240) onto the vertex tab's editor
				GUIBase carrier = desk.Window(null, 16, 16);
				carrier.Tag = shader;
				carrier.AllowDrag = true;
				desk.Manager.UpdateLayout(1024, 768);
				rect to = vertex.TabPanel.AbsoluteContentRect;
				foreach ((float x, float y, eMouseButtons buttons) in new[] { (8f, 8f, eMouseButtons.None), (8f, 8f, eMouseButtons.Left), (to.x + 10, to.y + 10, eMouseButtons.Left), (to.x + 10, to.y + 10, eMouseButtons.None) })
				{
					desk.Manager.HandleMouse((int)x, (int)y, buttons);
					desk.Manager.UpdateLayout(1024, 768);
				}
				Assert.Equal(new[] { vertex, fragment }, DocumentTabItem.FindAllDocumentTabs(shader).OrderBy(_t => _t == fragment).ToArray());
				Assert.Same(fragment, fragment.TabControlGadget.ActiveTab);
			});
		}

		[Fact]
		public void AScriptPickedInTheCreateAssetWindowIsCreatedInTheProject()
		{
			Browser((desk, module, project, frame) =>
			{
				// the project's scripts are code (else the script language is asked first)
				ProjectInfo.Current.defaultScriptType = eDefaultScriptType.GML;
				var before = ResourcesHelper.RetrieveResourceListByType<GMScript>().ToList();
				((Window)module.Window).FindGadget<Button>("button_add").OnButtonClick.Throw();
				frame();
				var window = SpriteEditorTests.Top<PopupWindow>(desk);
				Assert.Equal("CreateAssetWindow", window.GetType().Name);
				// the grid view (the preference's default): the script type's item clicked
				var item = window.FindGadget<StackPanel>("wrap_panel").ChildGadgets.First(_g => ((IDEAssetData)_g.Tag).type == typeof(GMScript));
				item.OnMouseDown.Throw(4f, 4f, eMouseButtons.Left);
				window.FindGadget<Button>("create_button").OnButtonClick.Throw();
				frame();
				var created = Assert.Single(ResourcesHelper.RetrieveResourceListByType<GMScript>().Except(before));
				Assert.Same(created, project.Project.FindResourceByName(created.name, typeof(GMScript)));
				Assert.True(window.Destroyed);
			});
		}

		// a script picked in the grid view, then the view switched to the list and back: nothing is picked any more, so Create makes no script
		[Fact]
		public void AScriptPickedBeforeTheViewIsSwitchedAndBackIsNotCreated()
		{
			Browser((desk, module, project, frame) =>
			{
				ProjectInfo.Current.defaultScriptType = eDefaultScriptType.GML;
				var before = ResourcesHelper.RetrieveResourceListByType<GMScript>().ToList();
				((Window)module.Window).FindGadget<Button>("button_add").OnButtonClick.Throw();
				frame();
				var window = SpriteEditorTests.Top<PopupWindow>(desk);
				var item = window.FindGadget<StackPanel>("wrap_panel").ChildGadgets.First(_g => ((IDEAssetData)_g.Tag).type == typeof(GMScript));
				item.OnMouseDown.Throw(4f, 4f, eMouseButtons.Left);
				foreach (string style in new[] { "ab_listview_icon", "ab_gridview_icon" })
				{
					var buttons = new List<GUIBase>();
					window.FindGadgets(ref buttons, _g => _g is Button && _g.StyleName == style);
					((Button)buttons.Single()).OnButtonClick.Throw();
					frame();
				}
				window.FindGadget<Button>("create_button").OnButtonClick.Throw();
				frame();
				Assert.Empty(ResourcesHelper.RetrieveResourceListByType<GMScript>().Except(before));
			});
		}

		// the browser's sort button opens its filter menu; a click on the Scripts check box's label (beside its box) ticks it,
		// and the browser lists only the project's scripts
		[Fact]
		public void ScriptsTickedByItsLabelInTheFilterMenuLeavesOnlyScriptsInTheBrowser()
		{
			Browser((desk, module, project, frame) =>
			{
				frame();
				Click(desk, () => ((Window)module.Window).FindGadget<ToggleButton>("button_sort"));
				var menu = desk.Manager.GetDesktopDetails(WindowManager.CurrentDesktopID).OnTopWindowList.OfType<PopupWindow>().Last();
				var boxes = new List<GUIBase>();
				menu.FindGadgets(ref boxes, _g => _g is CheckBox c && c.LocalisedLabel == "ResourceTree_Scripts");
				var scripts = (CheckBox)boxes.Single();
				Assert.True(scripts.LabelGadget.AbsoluteContentRect.x >= scripts.Icon.AbsoluteContentRect.right);
				Click(desk, () => scripts.LabelGadget);
				Assert.True(scripts.Checked);
				frame();
				var rows = new List<GUIBase>();
				((GUIBase)module.AssetTree).FindGadgets(ref rows, _g => _g.GetType().Name == "FAssetTreeNode" && ((dynamic)_g).ViewItem?.ResId is ResourceBase);
				Assert.Equal(ResourcesHelper.RetrieveResourceListByType<GMScript>().OrderBy(_s => _s.name), rows.Select(_r => (ResourceBase)((dynamic)_r).ViewItem.ResId).OrderBy(_s => _s.name));
			});
		}

		// the same menu's Scripts row ticked by a click on its box (the frame fills the menu's window, so the box lies inside it), and the browser lists only scripts
		[Fact]
		public void ScriptsTickedByItsBoxInTheFilterMenuFiltersTheBrowser()
		{
			Browser((desk, module, project, frame) =>
			{
				frame();
				Click(desk, () => ((Window)module.Window).FindGadget<ToggleButton>("button_sort"));
				var menu = desk.Manager.GetDesktopDetails(WindowManager.CurrentDesktopID).OnTopWindowList.OfType<PopupWindow>().Last();
				var boxes = new List<GUIBase>();
				menu.FindGadgets(ref boxes, _g => _g is CheckBox c && c.LocalisedLabel == "ResourceTree_Scripts");
				Click(desk, () => ((CheckBox)boxes.Single()).Icon);
				Assert.True(((CheckBox)boxes.Single()).Checked);
				frame();
				var rows = new List<GUIBase>();
				((GUIBase)module.AssetTree).FindGadgets(ref rows, _g => _g.GetType().Name == "FAssetTreeNode" && ((dynamic)_g).ViewItem?.ResId is ResourceBase);
				Assert.NotEmpty(rows);
				Assert.All(rows, _r => Assert.IsType<GMScript>(((dynamic)_r).ViewItem.ResId));
			});
		}

		[Fact]
		public void TheRoomManagerOpenedFromTheBrowserMenuMovesARoomUpTheProjectsRoomOrder()
		{
			Browser((desk, module, project, frame) =>
			{
				// two rooms, made in the browser
				for (int i = 0; i < 2; ++i)
					module.AssetTree.AddNewResource(IDEAssetData.GetData<GMRoom>(), null, false);
				frame();
				List<GMRoom> order = project.Project.RoomOrder;
				Assert.Equal(2, order.Count);

				// the browser's menu button, and the room manager's entry on its menu
				((Window)module.Window).FindGadget<Button>("button_menu").OnMouseDown.Throw(4f, 4f, eMouseButtons.Left);
				var menu = desk.Manager.GetDesktopDetails(WindowManager.CurrentDesktopID).OnTopWindowList.OfType<ContextMenu>().Last();
				menu.RetrieveEntry("AssetBrowser_RoomManager").OnButtonClick.Throw();
				frame();
				var window = SpriteEditorTests.Top<Window>(desk);
				dynamic tree = window.FindGadget("tree_cell").ChildGadgets.Single();
				tree.SelectResourceNode(order[1]);
				frame();
				window.FindGadget<Button>("button_up").OnButtonClick.Throw();
				frame();
				Assert.Equal(new[] { order[1], order[0] }, project.Project.RoomOrder);
			});
		}

		[Fact]
		public void ATagTypedInTheTagEditorIsOnTheAssetOnceItCloses()
		{
			Browser((desk, module, project, frame) =>
			{
				// the code editor's settings as the preferences' load makes them (the tag box's code completion reads them)
				var settings = SolbeTec.TextEditor.TextEditorManager.m_defaultEditorSettings;
				SolbeTec.TextEditor.TextEditorManager.m_defaultEditorSettings ??= new SolbeTec.TextEditor.DocumentSettings(SolbeTec.Core.Utils.Preferences.PreferencesManager.Get<SolbeTec.TextEditor.Preferences.CodeEditorSettings>());
				var script = (GMScript)project.Project.FindResourceByName("scr_player_move", typeof(GMScript));
				module.AssetTree.SelectResourceNode(script);
				frame();
				// the script's row right-clicked (its release, with the press the window manager keeps on it), and the menu's tag entry
				var rows = new List<GUIBase>();
				((GUIBase)module.AssetTree).FindGadgets(ref rows, _g => _g.GetType().Name == "FAssetTreeNode" && (object)((dynamic)_g).ViewItem?.ResId == script);
				rows.Single().SysFlags |= eSystemFlags.Mouse_Right;
				rows.Single().OnMouseUp.Throw(4f, 4f, eMouseButtons.None);
				var menu = desk.Manager.GetDesktopDetails(WindowManager.CurrentDesktopID).OnTopWindowList.OfType<ContextMenu>().Last();
				menu.RetrieveEntry("AssetBrowser_EditTags").OnButtonClick.Throw();
				var window = SpriteEditorTests.Top<Window>(desk);
				var edit = (TextBox)window.FindGadget<StackPanel>("tag_stack").StackedGadgets.Last();
				// a font the machine has (the skin's default font is set at start)
				edit.FontName = "DejaVu Sans";
				edit.Text = "enemy";
				edit.OnKeyDown.Throw(Key.Enter, Scancode.Return, KeyModifiers.None, false);
				Assert.DoesNotContain("enemy", script.tags ?? new List<string>());
				window.Close();
				frame();
				Assert.True(window.Destroyed);
				Assert.Contains("enemy", script.tags);
				SolbeTec.TextEditor.TextEditorManager.m_defaultEditorSettings = settings;
			});
		}
	}
}
