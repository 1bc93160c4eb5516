using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Core.CoreOS.Input;
using FendaRen;
using FendaRen.Input;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.DnD.Arguments;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.Tests.GoTo;
using SolbeTec.Tests.GUI;
using SolbeTec.TextEditor;
using SolbeTec.Utils;
using Xunit;

namespace SolbeTec.Tests.TextEditor
{
	/// <summary>
	/// A script opened through the command every opener of a script calls (open_script_editor) while
	/// code editor 2 is off (with it on: PluginManagerLoadTests).
	/// </summary>
	[Collection("CoreOS SDL")]
	public class OpenScriptEditorTests
	{
		/// <summary>Keys as the first editor's panel hands them on (TextEditorInputHelper).</summary>
		private static void Keys(DocumentView _view, params KeyPressEvent[] _keys)
		{
			var input = new InputState();
			input.KeyEvents.AddRange(_keys);
			TextEditorManager.ProcessInput(_view, input);
		}

		// a preference the user changed and saved is read back as their settings load at the sign-in, where
		// code editor 1 installs its open command: the script opens in a window of the saved width
		[Fact]
		public void A_saved_preference_is_read_back_at_the_sign_in_and_code_editor_1_opens_scripts()
		{
			using var ide = new IdeBundles();
			string user = Directory.CreateTempSubdirectory("solbetec-user-").FullName;
			PreferencesManager.Set("cloud.Text Editors.DefaultWindowWidth", 640);
			PreferencesManager.Save(user);
			Assert.True(System.Threading.SpinWait.SpinUntil(() => { SolbeTec.FileAPI.FileSystem.Tick(false); return File.Exists(Path.Combine(user, "cloud_settings.json")); }, 10000));
			PreferencesManager.Reset("cloud.Text Editors.DefaultWindowWidth");
			Assert.Equal(800, PreferencesManager.Get<int>("cloud.Text Editors.DefaultWindowWidth"));

			using var editor = new CodeEditor1(ide, user);

			Assert.Equal(640, PreferencesManager.Get<int>("cloud.Text Editors.DefaultWindowWidth"));
			ide.Layout();
			Assert.Equal($"{640 * GUILayout.DPIPixelToScreenConversion}px", editor.Open("scr_player_move").GetParentWindow().Width.ToString());
		}

		[Fact]
		public void Code_editor_1_opens_a_script_coloured_and_types_undoes_completes_and_bookmarks_in_it()
		{
			// the skin, language and hotkey bundles, code editor 1's core and the master desktop with its chrome
			using var ide = new IdeBundles();
			using var editor = new CodeEditor1(ide);
			{
				ide.Layout();
				var tab = editor.Open("scr_player_move");
				// in an editor window of the default size (org_settings.json beside the program)
				var window = tab.GetParentWindow();
				float conv = GUILayout.DPIPixelToScreenConversion;
				Assert.Equal(($"{800 * conv}px", $"{600 * conv}px"), (window.Width.ToString(), window.Height.ToString()));
				var script = (GMScript)editor.Project.Project.FindResourceByName("scr_player_move");
				DocumentView view = tab.GetDocument();
				Document doc = view.GetDocument();
				Assert.Equal(IdeProject.ScriptCode, doc.GetText());
				// coloured by the GML definition: "function" is a keyword
				Assert.Equal(global::FendaRen.Config.eColourType.Keyword, doc.GetDataForLine(0).colourSpans.First(span => span.span.Start == 0).type);

				view.SetCursorToPosition(1, 2);
				// a bookmark on the cursor's line is listed for the script (the manager as the resource editor manager makes it)
				typeof(SolbeTec.Plugins.ScriptEditor2.BookmarkManager).GetField("ms_instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
				var bookmarks = new SolbeTec.Plugins.ScriptEditor2.BookmarkManager();
				bookmarks.Initialise(new ModulePackage(new SolbeTec.GUI.WindowInterface(ide.Desk.Manager, bookmarks), Array.Empty<object>()));
				bookmarks.SetBookmark1();
				Assert.Equal(2, Assert.Single(bookmarks.GetDocumentBookmarks(script))._line);

				Keys(view, "var y = player_j".Select(c => new KeyPressEvent(c)).ToArray());
				Assert.Equal("function player_jump(_height)\n{\n\tvar y = player_jreturn _height * 2;\n}\n", doc.GetText());
				Keys(view, new KeyPressEvent(Key.Space, 0, KeyModifiers.LeftControl));
				var items = CodeEditor.CodeCompletion.GetCurrentCodeCompletions(view).Items;
				Assert.Contains(items, item => item.Name == "player_jump");

				// Ctrl+Z takes the typing back a word at a time
				for (int i = 0; i < 5 && doc.GetText() != IdeProject.ScriptCode; i++)
					Keys(view, new KeyPressEvent(Key.Z, 0, KeyModifiers.LeftControl));
				Assert.Equal(IdeProject.ScriptCode, doc.GetText());
			}
		}

		// Ctrl+S after typing writes the script (the save writes changed resources only)
		[Fact]
		public void Ctrl_S_after_typing_in_code_editor_1_writes_the_script()
		{
			using var ide = new IdeBundles();
			using var editor = new CodeEditor1(ide);
			DocumentView view = editor.Open("scr_player_move").GetDocument();
			Keys(view, "var x = 1; ".Select(c => new KeyPressEvent(c)).ToArray());
			SolbeTec.Tests.MiscPlugins.ProjectLifeCycleTests.CtrlS();
			Assert.Equal("var x = 1; " + IdeProject.ScriptCode, File.ReadAllText(Path.Combine(editor.Project.Dir, "scripts", "scr_player_move", "scr_player_move.gml")));
		}

		// a script's file written under its open editor (as the room, timeline and object editors write code files): the
		// writer's refresh command, with the path in its project form, gives the editor the file's text
		[Fact]
		public void A_refreshed_document_shows_its_file_s_new_text()
		{
			using var ide = new IdeBundles();
			using var editor = new CodeEditor1(ide);
			Document doc = editor.Open("scr_player_move").GetDocument().GetDocument();
			string file = ((GMScript)editor.Project.Project.FindResourceByName("scr_player_move")).GetFullScriptPath();
			File.WriteAllText(file, "function player_run() {}\n");

			Command.execute("ce_refresh_document", SolbeTec.Core.Utils.MacroExpansion.Collapse("${project_dir}", file));

			Assert.Equal("function player_run() {}\n", doc.GetText());
		}

		// a script changed on disk under code editor 1, the reload question the file watcher raises answered Yes: the
		// editor shows the file's new text, and Ctrl+S keeps it
		[Fact]
		public void A_script_reloaded_from_disk_shows_its_new_text_in_code_editor_1_and_Ctrl_S_keeps_it()
		{
			using var ide = new IdeBundles();
			using var editor = new CodeEditor1(ide);
			bool watching = ProjectInfo.EnableFileWatcher;
			ProjectInfo.EnableFileWatcher = true;
			try
			{
				// the project opened as the IDE opens one, its file watcher on
				string yyp = ProjectInfo.GetProjectPath(ProjectInfo.Current);
				// the IDE's first desktop, whose title the open sets to the project's name, titled as the IDE's start titles it
				SolbeTec.Graphics.DesktopManager.Get(-1).Title = (string)typeof(SolbeTec.IDE).GetProperty("StartPageWindowTitle", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
				SolbeTec.IDE.CloseProject();
				SolbeTec.IDE.OpenProject(yyp, false);
				SolbeTec.Tests.MiscPlugins.ProjectLifeCycleTests.Pump(() => SolbeTec.IDE.IsProjectLoadingComplete);
				Document doc = editor.Open("scr_player_move").GetDocument().GetDocument();
				System.Threading.Thread.Sleep(2500);
				string file = Path.Combine(editor.Project.Dir, "scripts", "scr_player_move", "scr_player_move.gml");
				File.WriteAllText(file, "function player_run() {}\n");
				var dialog = typeof(ProjectManager).GetField("ModificationsDialog", BindingFlags.NonPublic | BindingFlags.Static);
				SolbeTec.Tests.MiscPlugins.ProjectLifeCycleTests.Pump(() => ((SolbeTec.GUI.Gadgets.ConfirmDialog)dialog.GetValue(null))?.Button_Yes != null);
				ide.Click(((SolbeTec.GUI.Gadgets.ConfirmDialog)dialog.GetValue(null)).Button_Yes);
				SolbeTec.Tests.MiscPlugins.ProjectLifeCycleTests.Pump(() => doc.GetText() == "function player_run() {}\n");

				SolbeTec.Tests.MiscPlugins.ProjectLifeCycleTests.CtrlS();
				Assert.Equal("function player_run() {}\n", File.ReadAllText(file));
			}
			finally { ProjectInfo.EnableFileWatcher = watching; }
		}

		// closing the project closes code editor 1's script tabs, as it closes the other editors' windows
		[Fact]
		public void Closing_the_project_closes_code_editor_1_s_script_tabs()
		{
			using var ide = new IdeBundles();
			using var editor = new CodeEditor1(ide);
			var tab = editor.Open("scr_player_move");
			SolbeTec.IDE.CloseProject();
			Assert.True(tab.Destroyed);
		}
	}
}
