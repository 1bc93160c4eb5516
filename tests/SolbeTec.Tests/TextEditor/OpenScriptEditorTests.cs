using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Core.CoreOS.Input;
using FendaRen;
using FendaRen.Input;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.Tests.CorePluginsTests;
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

		[Fact]
		public void Code_editor_1_opens_a_script_coloured_and_types_undoes_and_completes_in_it()
		{
			using var desk = new GuiDesk();
			string prefs = Path.Combine(Path.GetTempPath(), "ce1-prefs-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(prefs);
			IdeProject.SetUpIde();
			PreferencesManager.Initialise(prefs);
			// the editors' preferences, as the IDE's start registers them
			PreferencesManager.Register(typeof(SolbeTec.TextEditor.Preferences.CodeEditorSettings));
			PreferencesManager.Register(typeof(SolbeTec.TextEditor.Preferences.DialogCodeEditorPrefs));
			PreferencesManager.Register(typeof(GMLPreferences));
			// the code editor reads its keyword and name lists from beside the program
			string cwd = Directory.GetCurrentDirectory();
			Directory.SetCurrentDirectory(PluginManagerLoadTests.IdeOutput);
			try { TextEditorManager.Initialise(); }
			finally { Directory.SetCurrentDirectory(cwd); }
			// the user's preferences load: with code editor 2 off, code editor 1 installs its commands
			PreferencesManager.InitialiseUser(prefs, "salt");
			// the keys as the hotkey bundle gives them
			var keys = new HotkeyCollection("Code editor 1 tests",
				new Hotkey("Undo", "Undo", new[] { new HotkeyCombo(Key.Z, KeyModifiers.LeftControl) }),
				new Hotkey("Code Complete", "Code Complete", new[] { new HotkeyCombo(Key.Space, KeyModifiers.LeftControl) }));
			bool added = KeyboardShortcutManager.AddHotkeyCollection(keys);
			// the skin's window frames, as its bundle gives them
			string frames = Path.Combine(PluginManagerLoadTests.IdeOutput, "Plugins", "Skin", "Dark", "Layouts", "ide.xml");
			bool framed = SolbeTec.GUI.Layout.LayoutManager.RetrieveLayoutID("BasicWindowFrame") == null;
			if (framed)
				SolbeTec.GUI.Layout.LayoutManager.RegisterLayoutFile(frames);
			using var project = new IdeProject();
			try
			{
				var until = DateTime.UtcNow.AddSeconds(10);
				while (!TextEditorManager.CodeDef.GetUserFunctions().Any(f => f.Value.m_functions?.ContainsKey("player_jump") == true) && DateTime.UtcNow < until)
				{
					Command.execute("ide_tick");
					System.Threading.Thread.Sleep(20);
				}
				var script = (GMScript)project.Project.FindResourceByName("scr_player_move");

				Command.execute("open_script_editor", new List<ResourceBase> { script });

				var tab = Assert.IsType<TextDocumentTabItem>(Assert.Single(DocumentTabItem.FindAllDocumentTabs(script)));
				DocumentView view = tab.GetDocument();
				Document doc = view.GetDocument();
				// the main loop's file system tick hands the script's text in
				System.Threading.SpinWait.SpinUntil(() => { SolbeTec.FileAPI.FileSystem.Tick(false); return doc.GetText().Length > 0; }, TimeSpan.FromSeconds(10));
				Assert.Equal(IdeProject.ScriptCode, doc.GetText());
				// coloured by the GML definition: "function" is a keyword
				Assert.Equal(global::FendaRen.Config.eColourType.Keyword, doc.GetDataForLine(0).colourSpans.First(span => span.span.Start == 0).type);

				view.SetCursorToPosition(1, 2);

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
			finally
			{
				if (framed)
					SolbeTec.GUI.Layout.LayoutManager.UnregisterLayoutFile(frames);
				if (added)
					KeyboardShortcutManager.RemoveHotkeyCollection(keys);
				// the first editor's settings switched the code publisher on
				SolbeTec.Resources.CodePublisher.SetActive(false);
				TextEditorManager.Quit();
				PreferencesManager.OnLoaded.ClearListeners();
				Directory.Delete(prefs, true);
			}
		}
	}
}
