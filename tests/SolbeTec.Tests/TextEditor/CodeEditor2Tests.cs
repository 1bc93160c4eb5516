using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Core.CoreOS.Input;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using Graphics.Text;
using SolbeTec.GUI.Gadgets.TextEditor2;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.Tests.GoTo;
using SolbeTec.Tests.GUI;
using SolbeTec.TextEditor2.TextMate;
using SolbeTec.Utils;
using Xunit;

namespace SolbeTec.Tests.TextEditor
{
	[Collection("CoreOS SDL")]
	public class CodeEditor2Tests
	{
		private const string Theme = @"<?xml version=""1.0"" encoding=""UTF-8""?>
<plist version=""1.0""><dict><key>name</key><string>Tests Plain</string><key>settings</key><array>
<dict><key>settings</key><dict><key>background</key><string>#1E1E1E</string><key>foreground</key><string>#DDDDDD</string></dict></dict>
</array></dict></plist>";

		/// <summary>The code editor set up as at start-up, once per process.</summary>
		internal static void SetUpCodeEditor(string _dir)
		{
			if (TextEditorPanel.IsInitialized)
				return;
			HbFontManager.Initialize();
			HbFontManager.SetDefaultFont("DejaVu Sans");
			// the built-in themes are data files the repository lacks: a plain theme stands as the default
			string theme = Path.Combine(_dir, "plain.tmTheme");
			File.WriteAllText(theme, Theme);
			// the user's themes are looked for under the user's folder
			MacroExpansion.Add("user_directory", _dir);
			typeof(TextMateThemeManager).GetProperty(nameof(TextMateThemeManager.Default)).SetValue(null, TextMateTheme.FromFile(theme));
			TextEditorPanel.Initialize();
			Command.execute("onPluginsLoaded");
			// a change of user reloads the user's themes from disk; other tests change the user while
			// there is no file system, which the program never does
			SolbeTec.IDE.OnUserChanged.Remove(TextMateThemeManager.Refresh);
		}

		/// <summary>The language servers a test started shut down and dropped, as the IDE's exit leaves none for the next test's start.</summary>
		private static void StopLanguageServers()
		{
			SolbeTec.TextEditor2.LanguageManager.ShutdownAllClients().Wait(TimeSpan.FromSeconds(20));
			((System.Collections.IDictionary)typeof(SolbeTec.TextEditor2.LanguageManager).GetField("Clients", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null)).Clear();
		}

		/// <summary>The bookmark module, as the resource editor manager installs it when ScriptEditor2 makes it.</summary>
		internal static SolbeTec.Plugins.ScriptEditor2.BookmarkManager InstallBookmarkManager(GuiDesk _desk)
		{
			var bookmarks = new SolbeTec.Plugins.ScriptEditor2.BookmarkManager();
			bookmarks.Initialise(new ModulePackage(new SolbeTec.GUI.WindowInterface(_desk.Manager, bookmarks), Array.Empty<object>()));
			SolbeTec.IDE.BookmarkManager = bookmarks;
			return bookmarks;
		}

		[Fact]
		public void Typing_into_a_script_and_undoing_gives_its_text_back()
		{
			using var desk = new GuiDesk();
			IdeProject.SetUpIde();
			using var project = new IdeProject();
			string prefs = Path.Combine(project.Dir, "prefs");
			Directory.CreateDirectory(prefs);
			PreferencesManager.Initialise(prefs);
			SetUpCodeEditor(project.Dir);
			// the undo key, as the editor's hotkey file gives it
			var undo = new HotkeyCollection("Code editor tests", new Hotkey("Undo", "Undo", new[] { new HotkeyCombo(Key.Z, KeyModifiers.LeftControl) }));
			bool added = KeyboardShortcutManager.AddHotkeyCollection(undo);
			IBookmarkManager installed = SolbeTec.IDE.BookmarkManager;
			var bookmarks = InstallBookmarkManager(desk);
			var script = (GMScript)project.Project.FindResourceByName("scr_player_move");
			var preview = new DocumentPreviewWindow(script, script);
			try
			{
				desk.Window(preview, 300, 200);
				var panel = preview.GetPanelForAsset<TextEditorPanel>(script);
				Assert.NotNull(panel);
				// a click in the text gives it the focus
				desk.Click(panel);
				Assert.Same(panel, desk.Manager.ActiveGadget);
				Assert.Equal(IdeProject.ScriptCode, panel.Document.Lines.ToString());

				panel.Cursor.Set(2, 1, SolbeTec.TextEditor2.eCursorMode.Line);
				// a bookmark on the cursor's line is listed for the script
				bookmarks.SetBookmark1();
				Assert.Equal(2, Assert.Single(bookmarks.GetDocument2Bookmarks(script)).Line);
				SdlKeys.Type("jump();");
				Assert.Equal("function player_jump(_height)\n{\n\tjump();return _height * 2;\n}\n", panel.Document.Lines.ToString());
				Assert.Equal((2, 8), (panel.Cursor.Line, panel.Cursor.Column));

				// Ctrl+Z
				SdlKeys.Press(Key.Z, Scancode.Z, KeyModifiers.LeftControl);
				Assert.Equal(IdeProject.ScriptCode, panel.Document.Lines.ToString());
				Assert.Equal((2, 1), (panel.Cursor.Line, panel.Cursor.Column));
			}
			finally
			{
				preview.Destroy();
				SolbeTec.IDE.BookmarkManager = installed;
				if (added)
					KeyboardShortcutManager.RemoveHotkeyCollection(undo);
				KeyboardShortcutManager.ClearState();
			}
		}

		/// <summary>A brace typed before text splits the line and indents the text after it one level past the brace's line.</summary>
		[Fact]
		public void A_brace_typed_before_text_indents_it_past_its_line()
		{
			using var desk = new GuiDesk();
			IdeProject.SetUpIde();
			using var project = new IdeProject();
			string prefs = Path.Combine(project.Dir, "prefs");
			Directory.CreateDirectory(prefs);
			PreferencesManager.Initialise(prefs);
			SetUpCodeEditor(project.Dir);
			IBookmarkManager installed = SolbeTec.IDE.BookmarkManager;
			InstallBookmarkManager(desk);
			var script = (GMScript)project.Project.FindResourceByName("scr_player_move");
			var preview = new DocumentPreviewWindow(script, script);
			try
			{
				desk.Window(preview, 300, 200);
				var panel = preview.GetPanelForAsset<TextEditorPanel>(script);
				desk.Click(panel);
				// before "_height" on "\treturn _height * 2;", whose line above ("{") is one level out
				panel.Cursor.Set(2, panel.Document.Lines[2].Visual.CharacterIndexToColumn(8), SolbeTec.TextEditor2.eCursorMode.Line);
				SdlKeys.Type("{");
				// two indent levels (the editor's default of four spaces each)
				Assert.Equal("function player_jump(_height)\n{\n\treturn {\n        _height * 2;\n}\n", panel.Document.Lines.ToString());
				Assert.Equal((3, 8), (panel.Cursor.Line, panel.Cursor.Column));
			}
			finally
			{
				preview.Destroy();
				SolbeTec.IDE.BookmarkManager = installed;
			}
		}

		/// <summary>With the indent mode "Keep", Enter at a line's end starts the new line at that line's indent.</summary>
		[Fact]
		public void Enter_in_keep_indent_mode_keeps_the_lines_indent()
		{
			using var desk = new GuiDesk();
			IdeProject.SetUpIde();
			using var project = new IdeProject();
			string prefs = Path.Combine(project.Dir, "prefs");
			Directory.CreateDirectory(prefs);
			PreferencesManager.Initialise(prefs);
			SetUpCodeEditor(project.Dir);
			// the line break key, as the editor's hotkey file gives it
			var lineBreak = new HotkeyCollection("Code editor tests", new Hotkey("LineBreak", "LineBreak", new[] { new HotkeyCombo(Key.Enter, KeyModifiers.None) }));
			bool added = KeyboardShortcutManager.AddHotkeyCollection(lineBreak);
			// the bookmark manager the documents report their edits to (left uninitialised: the first one initialised stays the only one)
			IBookmarkManager installed = SolbeTec.IDE.BookmarkManager;
			SolbeTec.IDE.BookmarkManager = new SolbeTec.Plugins.ScriptEditor2.BookmarkManager();
			var indentMode = TextEditorPanel.Options.IndentMode;
			TextEditorPanel.Options.IndentMode = SolbeTec.TextEditor2.eIndentMode.Keep;
			var script = (GMScript)project.Project.FindResourceByName("scr_player_move");
			var preview = new DocumentPreviewWindow(script, script);
			try
			{
				desk.Window(preview, 300, 200);
				var panel = preview.GetPanelForAsset<TextEditorPanel>(script);
				desk.Click(panel);
				// at the end of "\treturn _height * 2;", one indent level deep
				panel.Cursor.Set(2, panel.Document.Lines[2].Visual.Columns, SolbeTec.TextEditor2.eCursorMode.Line);
				SdlKeys.Press(Key.Enter, Scancode.Return);
				// one indent level (the editor's default of four spaces)
				Assert.Equal("function player_jump(_height)\n{\n\treturn _height * 2;\n    \n}\n", panel.Document.Lines.ToString());
				Assert.Equal((3, 4), (panel.Cursor.Line, panel.Cursor.Column));
			}
			finally
			{
				preview.Destroy();
				SolbeTec.IDE.BookmarkManager = installed;
				TextEditorPanel.Options.IndentMode = indentMode;
				if (added)
					KeyboardShortcutManager.RemoveHotkeyCollection(lineBreak);
				KeyboardShortcutManager.ClearState();
			}
		}

		/// <summary>Delete at the end of the script's last line, which holds text, has no line to join: it changes nothing and leaves the saved script unmodified.</summary>
		[Fact]
		public void Delete_at_the_end_of_the_last_line_leaves_the_script_unmodified()
		{
			using var desk = new GuiDesk();
			IdeProject.SetUpIde();
			using var project = new IdeProject();
			string prefs = Path.Combine(project.Dir, "prefs");
			Directory.CreateDirectory(prefs);
			PreferencesManager.Initialise(prefs);
			SetUpCodeEditor(project.Dir);
			// the delete key, as the editor's hotkey file gives it
			var delete = new HotkeyCollection("Code editor tests", new Hotkey("TE2_Delete", "TE2_Delete", new[] { new HotkeyCombo(Key.Delete, KeyModifiers.None) }));
			bool added = KeyboardShortcutManager.AddHotkeyCollection(delete);
			// the bookmark manager the documents report their edits to (left uninitialised: the first one initialised stays the only one)
			IBookmarkManager installed = SolbeTec.IDE.BookmarkManager;
			SolbeTec.IDE.BookmarkManager = new SolbeTec.Plugins.ScriptEditor2.BookmarkManager();
			var script = (GMScript)project.Project.FindResourceByName("scr_player_move");
			var preview = new DocumentPreviewWindow(script, script);
			try
			{
				desk.Window(preview, 300, 200);
				var panel = preview.GetPanelForAsset<TextEditorPanel>(script);
				desk.Click(panel);
				// text typed on the empty line after "}", the script's last, and the script saved
				panel.Cursor.Set(4, 0, SolbeTec.TextEditor2.eCursorMode.Line);
				SdlKeys.Type("x");
				Assert.True(SolbeTec.TextEditor2.DocumentManager.SaveCodeFile(panel.Document.SourceFile, false, false));
				SdlKeys.Press(Key.Delete, Scancode.Delete);
				Assert.Equal(IdeProject.ScriptCode + "x", panel.Document.Lines.ToString());
				Assert.Equal((4, 1), (panel.Cursor.Line, panel.Cursor.Column));
				Assert.False(panel.Document.Lines.Modified);
			}
			finally
			{
				preview.Destroy();
				SolbeTec.IDE.BookmarkManager = installed;
				if (added)
					KeyboardShortcutManager.RemoveHotkeyCollection(delete);
				KeyboardShortcutManager.ClearState();
			}
		}

		/// <summary>Carets put at every match of a selection (Ctrl+Alt+Left) each indent at their own match when Tab is pressed.</summary>
		[Fact]
		public void Tab_with_carets_at_every_match_indents_at_each_match()
		{
			using var desk = new GuiDesk();
			IdeProject.SetUpIde();
			using var project = new IdeProject();
			string prefs = Path.Combine(project.Dir, "prefs");
			Directory.CreateDirectory(prefs);
			PreferencesManager.Initialise(prefs);
			SetUpCodeEditor(project.Dir);
			// the indent key, as the editor's hotkey file gives it
			var indent = new HotkeyCollection("Code editor tests", new Hotkey("TE2_Indent", "TE2_Indent", new[] { new HotkeyCombo(Key.Tab, KeyModifiers.None) }));
			bool added = KeyboardShortcutManager.AddHotkeyCollection(indent);
			// the bookmark manager the documents report their edits to (left uninitialised: the first one initialised stays the only one)
			IBookmarkManager installed = SolbeTec.IDE.BookmarkManager;
			SolbeTec.IDE.BookmarkManager = new SolbeTec.Plugins.ScriptEditor2.BookmarkManager();
			var script = (GMScript)project.Project.FindResourceByName("scr_player_move");
			var preview = new DocumentPreviewWindow(script, script);
			try
			{
				desk.Window(preview, 300, 200);
				var panel = preview.GetPanelForAsset<TextEditorPanel>(script);
				desk.Click(panel);
				// the first "h" of "_height" on "function player_jump(_height)" selected
				var visual = panel.Document.Lines[0].Visual;
				panel.Selection.Set(0, visual.CharacterIndexToColumn(22), 0, visual.CharacterIndexToColumn(23));
				panel.Cursor.Set(0, visual.CharacterIndexToColumn(23));
				// a caret before every "h": two on line 0, two on line 2
				SdlKeys.Press(Key.Left, Scancode.Left, KeyModifiers.LeftControl | KeyModifiers.LeftAlt);
				Assert.Equal(3, panel.Cursor.Children.Count);
				SdlKeys.Press(Key.Tab, Scancode.Tab);
				Assert.Equal("function player_jump(_    heig    ht)\n{\n\treturn _    heig    ht * 2;\n}\n", panel.Document.Lines.ToString());
			}
			finally
			{
				preview.Destroy();
				SolbeTec.IDE.BookmarkManager = installed;
				if (added)
					KeyboardShortcutManager.RemoveHotkeyCollection(indent);
				KeyboardShortcutManager.ClearState();
			}
		}

		/// <summary>A script saved, undone past its save and edited anew stays modified when an undo reaches the saved step count again.</summary>
		[Fact]
		public void Edits_after_undoing_past_a_save_keep_the_script_modified()
		{
			using var desk = new GuiDesk();
			IdeProject.SetUpIde();
			using var project = new IdeProject();
			string prefs = Path.Combine(project.Dir, "prefs");
			Directory.CreateDirectory(prefs);
			PreferencesManager.Initialise(prefs);
			SetUpCodeEditor(project.Dir);
			// the undo and indent keys, as the editor's hotkey file gives them
			var keys = new HotkeyCollection("Code editor tests",
				new Hotkey("Undo", "Undo", new[] { new HotkeyCombo(Key.Z, KeyModifiers.LeftControl) }),
				new Hotkey("TE2_Indent", "TE2_Indent", new[] { new HotkeyCombo(Key.Tab, KeyModifiers.None) }));
			bool added = KeyboardShortcutManager.AddHotkeyCollection(keys);
			// the bookmark manager the documents report their edits to (left uninitialised: the first one initialised stays the only one)
			IBookmarkManager installed = SolbeTec.IDE.BookmarkManager;
			SolbeTec.IDE.BookmarkManager = new SolbeTec.Plugins.ScriptEditor2.BookmarkManager();
			var script = (GMScript)project.Project.FindResourceByName("scr_player_move");
			var preview = new DocumentPreviewWindow(script, script);
			try
			{
				desk.Window(preview, 300, 200);
				var panel = preview.GetPanelForAsset<TextEditorPanel>(script);
				desk.Click(panel);
				panel.Cursor.Set(2, 1, SolbeTec.TextEditor2.eCursorMode.Line);
				// two indents, then the script saved
				SdlKeys.Press(Key.Tab, Scancode.Tab);
				SdlKeys.Press(Key.Tab, Scancode.Tab);
				// saved as SaveHelper has the second editor save code files
				Assert.True(SolbeTec.TextEditor2.DocumentManager.SaveCodeFile(panel.Document.SourceFile, false, false));
				string saved = panel.Document.Lines.ToString();
				// both indents undone, then a letter and two indents
				SdlKeys.Press(Key.Z, Scancode.Z, KeyModifiers.LeftControl);
				SdlKeys.Press(Key.Z, Scancode.Z, KeyModifiers.LeftControl);
				Assert.Equal(IdeProject.ScriptCode, panel.Document.Lines.ToString());
				SdlKeys.Type("x");
				SdlKeys.Press(Key.Tab, Scancode.Tab);
				SdlKeys.Press(Key.Tab, Scancode.Tab);
				// the last indent undone: as many steps as at the save, but other text
				SdlKeys.Press(Key.Z, Scancode.Z, KeyModifiers.LeftControl);
				Assert.NotEqual(saved, panel.Document.Lines.ToString());
				Assert.True(panel.Document.Lines.Modified);
			}
			finally
			{
				preview.Destroy();
				SolbeTec.IDE.BookmarkManager = installed;
				if (added)
					KeyboardShortcutManager.RemoveHotkeyCollection(keys);
				KeyboardShortcutManager.ClearState();
			}
		}

		/// <summary>The cursor moved three steps left from inside a word lands in the word before it, as a completion shorter than the typed text moves it.</summary>
		[Fact]
		public void The_cursor_moved_left_into_an_earlier_word_lands_there()
		{
			using var desk = new GuiDesk();
			IdeProject.SetUpIde();
			using var project = new IdeProject();
			string prefs = Path.Combine(project.Dir, "prefs");
			Directory.CreateDirectory(prefs);
			PreferencesManager.Initialise(prefs);
			SetUpCodeEditor(project.Dir);
			// the bookmark manager the documents report their edits to (left uninitialised: the first one initialised stays the only one)
			IBookmarkManager installed = SolbeTec.IDE.BookmarkManager;
			SolbeTec.IDE.BookmarkManager = new SolbeTec.Plugins.ScriptEditor2.BookmarkManager();
			var script = (GMScript)project.Project.FindResourceByName("scr_player_move");
			var preview = new DocumentPreviewWindow(script, script);
			try
			{
				desk.Window(preview, 300, 200);
				var panel = preview.GetPanelForAsset<TextEditorPanel>(script);
				desk.Click(panel);
				// after the "_" of "_height" on "\treturn _height * 2;" (its words in spans of their own), three steps left is
				// before the "n" of "return"
				var visual = panel.Document.Lines[2].Visual;
				panel.Cursor.Set(2, visual.CharacterIndexToColumn(9), SolbeTec.TextEditor2.eCursorMode.Line);
				panel.Cursor.Move(0, -3);
				Assert.Equal((2, visual.CharacterIndexToColumn(6)), (panel.Cursor.Line, panel.Cursor.Column));
			}
			finally
			{
				preview.Destroy();
				SolbeTec.IDE.BookmarkManager = installed;
			}
		}

		/// <summary>A selection dragged with the mouse to an earlier place on its own line moves there, the rest of the line kept.</summary>
		[Fact]
		public void A_selection_dragged_left_on_its_line_moves_there()
		{
			using var desk = new GuiDesk();
			IdeProject.SetUpIde();
			using var project = new IdeProject();
			string prefs = Path.Combine(project.Dir, "prefs");
			Directory.CreateDirectory(prefs);
			PreferencesManager.Initialise(prefs);
			SetUpCodeEditor(project.Dir);
			IBookmarkManager installed = SolbeTec.IDE.BookmarkManager;
			InstallBookmarkManager(desk);
			var script = (GMScript)project.Project.FindResourceByName("scr_player_move");
			var preview = new DocumentPreviewWindow(script, script);
			try
			{
				desk.Window(preview, 300, 200);
				var panel = preview.GetPanelForAsset<TextEditorPanel>(script);
				desk.Click(panel);
				// "_height" on "\treturn _height * 2;" selected
				var visual = panel.Document.Lines[2].Visual;
				panel.Selection.Set(2, visual.CharacterIndexToColumn(8), 2, visual.CharacterIndexToColumn(15));
				panel.Cursor.Set(2, visual.CharacterIndexToColumn(15));
				// past the double-click time of the focusing click
				System.Threading.Thread.Sleep(300);
				// pressed in the selection, dropped before "return"
				panel.LineColumnToXy(2, visual.CharacterIndexToColumn(10), out float fromX, out float fromY);
				panel.LineColumnToXy(2, visual.CharacterIndexToColumn(1), out float toX, out float toY);
				rect clip = panel.AbsoluteClipRect;
				float half = panel.LineHeight / 2f;
				desk.Manager.HandleMouse((int)(clip.x + fromX), (int)(clip.y + fromY + half), eMouseButtons.None);
				desk.Manager.HandleMouse((int)(clip.x + fromX), (int)(clip.y + fromY + half), eMouseButtons.Left);
				desk.Layout();
				desk.Manager.HandleMouse((int)(clip.x + toX), (int)(clip.y + toY + half), eMouseButtons.Left);
				desk.Layout();
				desk.Manager.HandleMouse((int)(clip.x + toX), (int)(clip.y + toY + half), eMouseButtons.None);
				desk.Layout();
				Assert.Equal("function player_jump(_height)\n{\n\t_heightreturn  * 2;\n}\n", panel.Document.Lines.ToString());
			}
			finally
			{
				preview.Destroy();
				SolbeTec.IDE.BookmarkManager = installed;
			}
		}

		/// <summary>
		/// The linter's faults at the top level and inside a function show; once the script is open, an edit moves the
		/// function's fault with its text and the server's semantic tokens reach the edited line, and mending it removes it.
		/// </summary>
		[Fact]
		public void A_script_the_linter_flags_shows_its_diagnostic()
		{
			using var desk = new GuiDesk();
			IdeProject.SetUpIde();
			using var project = new IdeProject("function drift_step(_speed)\n{\n\tvar d = _speed / 0 + drift_step(0);\n\treturn d;\n}\nbreak;\n");
			Directory.CreateDirectory(Path.Combine(project.Dir, "options", "main"));
			File.WriteAllText(Path.Combine(project.Dir, "options", "main", "options_main.yy"), @"{ ""resourceType"": ""GMMainOptions"", ""resourceVersion"": ""1.4"", ""name"": ""Main"" }");
			string prefs = Path.Combine(project.Dir, "prefs");
			Directory.CreateDirectory(prefs);
			PreferencesManager.Initialise(prefs);
			SetUpCodeEditor(project.Dir);
			// the language server a package installs: its lsp file under the package's folder (which lies in the project)
			var root = new DirectoryInfo(AppContext.BaseDirectory);
			while (!File.Exists(Path.Combine(root.FullName, "SolbeTec.sln"))) root = root.Parent;
			string server = Path.Combine(root.FullName, "GameMakerLanguageServer", "bin", new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net10.0", "GameMakerLanguageServer.dll");
			string package = Path.Combine(project.Dir, "packages", "gml");
			Directory.CreateDirectory(package);
			File.WriteAllText(Path.Combine(package, "gml.lspConfig"), Newtonsoft.Json.JsonConvert.SerializeObject(new { Name = "gml", Scopes = new[] { "source.gml" }, Type = "Process", Path = "dotnet", Args = "\"${Path:0}\"", Paths = new[] { server }, LogLevel = "None" }));
			var script = (GMScript)project.Project.FindResourceByName("scr_player_move");
			IBookmarkManager installed = SolbeTec.IDE.BookmarkManager;
			InstallBookmarkManager(desk);
			// IDE.Initialise's keyboard state (code completion reads a held Ctrl as a space is typed)
			SolbeTec.GUI.KeyboardManager.Initialise();
			// the program's main thread has no synchronisation context: the editor's work that follows an edit (its
			// requests to the server) runs on as in the program, unawaited by the test's end
			System.Threading.SynchronizationContext.SetSynchronizationContext(null);
			DocumentPreviewWindow preview = null;
			try
			{
				SolbeTec.Packages.PackageManagerEvents.OnPackageManagerInstallComplete.Throw(Path.Combine(project.Dir, "packages"), "gml");
				List<SolbeTec.TextEditor2.DocumentDiagnostic> shown = null;
				SolbeTec.TextEditor2.DocumentDiagnostic Shown(string _code) => shown.Find(d => d.Code == _code);
				bool Until(Func<bool> _done) => System.Threading.SpinWait.SpinUntil(() => { desk.Manager.Tick(); return SolbeTec.TextEditor2.LanguageManager.Diagnostics.TryGetValue(script, out shown) && _done(); }, TimeSpan.FromSeconds(60));
				// break outside a loop and the division by zero in the function, on their lines (as the diagnostics component draws them)
				Assert.True(Until(() => Shown("GM1000")?.StartLine == 5 && Shown("GM1015")?.StartLine == 2));
				int column = Shown("GM1015").StartColumn;

				// the script opened in the editor (which gives the server its text), and a space typed before the function's statement
				preview = new DocumentPreviewWindow(script, script);
				desk.Window(preview, 300, 200);
				var panel = preview.GetPanelForAsset<TextEditorPanel>(script);
				desk.Click(panel);
				panel.Cursor.Set(2, 1, SolbeTec.TextEditor2.eCursorMode.Line);
				SdlKeys.Type(" ");
				Assert.True(Until(() => Shown("GM1015")?.StartColumn == column + 1 && Shown("GM1000") != null));
				// the server's semantic tokens, as the editor keeps them for the line: the call of drift_step is a function
				Assert.True(System.Threading.SpinWait.SpinUntil(() => panel.Document.Lines[2].SmTokens?.Exists(t => t.StartIndex == 23 && t.Scope[1] == "function") == true, TimeSpan.FromSeconds(60)));

				// "/ 0" mended to "/ 20": the top level's fault stays
				panel.Cursor.Set(2, 19, SolbeTec.TextEditor2.eCursorMode.Line);
				SdlKeys.Type("2");
				Assert.Equal("function drift_step(_speed)\n{\n\t var d = _speed / 20 + drift_step(0);\n\treturn d;\n}\nbreak;\n", panel.Document.Lines.ToString());
				Assert.True(Until(() => Shown("GM1015") == null && Shown("GM1000")?.StartLine == 5));
			}
			finally
			{
				preview?.Destroy();
				SolbeTec.IDE.BookmarkManager = installed;
				StopLanguageServers();
			}
		}

		/// <summary>
		/// The diagnostics window (MiscPlugins' module, its show_diagnostics command) opened after the language server's report
		/// lists the script's problems and counts them by severity.
		/// </summary>
		[Fact]
		public void The_diagnostics_window_opened_after_the_servers_report_lists_its_problems()
		{
			using var ide = new IdeBundles();
			using var project = new IdeProject("function drift_step(_speed)\n{\n\tvar d = _speed / 0;\n\treturn d;\n}\nbreak;\n");
			Directory.CreateDirectory(Path.Combine(project.Dir, "options", "main"));
			File.WriteAllText(Path.Combine(project.Dir, "options", "main", "options_main.yy"), @"{ ""resourceType"": ""GMMainOptions"", ""resourceVersion"": ""1.4"", ""name"": ""Main"" }");
			string prefs = Path.Combine(project.Dir, "prefs");
			Directory.CreateDirectory(prefs);
			PreferencesManager.Initialise(prefs);
			SetUpCodeEditor(project.Dir);
			var root = new DirectoryInfo(AppContext.BaseDirectory);
			while (!File.Exists(Path.Combine(root.FullName, "SolbeTec.sln"))) root = root.Parent;
			string server = Path.Combine(root.FullName, "GameMakerLanguageServer", "bin", new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net10.0", "GameMakerLanguageServer.dll");
			string package = Path.Combine(project.Dir, "packages", "gml");
			Directory.CreateDirectory(package);
			File.WriteAllText(Path.Combine(package, "gml.lspConfig"), Newtonsoft.Json.JsonConvert.SerializeObject(new { Name = "gml", Scopes = new[] { "source.gml" }, Type = "Process", Path = "dotnet", Args = "\"${Path:0}\"", Paths = new[] { server }, LogLevel = "None" }));
			var script = (GMScript)project.Project.FindResourceByName("scr_player_move");
			System.Threading.SynchronizationContext.SetSynchronizationContext(null);
			SolbeTec.Plugins.MiscPlugins.DiagnosticsModule module = null;
			// code editor 2 on, as its preference turns it on at start
			bool enabled = TextEditorPanel.IsEnabled;
			TextEditorPanel.IsEnabled = true;
			try
			{
				SolbeTec.Packages.PackageManagerEvents.OnPackageManagerInstallComplete.Throw(Path.Combine(project.Dir, "packages"), "gml");
				List<SolbeTec.TextEditor2.DocumentDiagnostic> shown = null;
				Assert.True(System.Threading.SpinWait.SpinUntil(() => { ide.Desk.Manager.Tick(); return SolbeTec.TextEditor2.LanguageManager.Diagnostics.TryGetValue(script, out shown)
					&& shown.Exists(d => d.Code == "GM1000") && shown.Exists(d => d.Code == "GM1015"); }, TimeSpan.FromSeconds(60)));

				module = SolbeTec.Tests.MiscPlugins.MarketplaceTests.Module<SolbeTec.Plugins.MiscPlugins.DiagnosticsModule>();
				Command.execute("show_diagnostics");
				for (int i = 0; i < 3; i++)
				{
					ide.Desk.Manager.PreProcess(TimeSpan.FromMilliseconds(20));
					ide.Layout();
				}
				var window = (SolbeTec.GUI.Gadgets.Window)typeof(SolbeTec.Plugins.MiscPlugins.DiagnosticsModule).GetField("window", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
				var list = (SolbeTec.Plugins.MiscPlugins.DiagnosticsListBox)typeof(SolbeTec.Plugins.MiscPlugins.DiagnosticsModule).GetField("diagnosticsListBox", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
				var listed = (List<SolbeTec.TextEditor2.DocumentDiagnostic>)typeof(SolbeTec.Plugins.MiscPlugins.DiagnosticsListBox).GetField("diagnostics", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(list);
				Assert.Contains(listed, d => d.Code == "GM1000");
				Assert.Contains(listed, d => d.Code == "GM1015");
				int Count(SolbeTec.TextEditor2.DocumentDiagnosticSeverity _severity) => SolbeTec.TextEditor2.LanguageManager.Diagnostics.Values.Sum(_l => _l.Count(d => d.Severity == _severity));
				Assert.Equal(new[] { Count(SolbeTec.TextEditor2.DocumentDiagnosticSeverity.Error) + " Errors", Count(SolbeTec.TextEditor2.DocumentDiagnosticSeverity.Warn) + " Warnings" },
					new[] { window.FindGadget<SolbeTec.GUI.Gadgets.ToggleButton>("ButtonErrorsFilter").Label, window.FindGadget<SolbeTec.GUI.Gadgets.ToggleButton>("ButtonWarningsFilter").Label });
			}
			finally
			{
				if (module != null)
				{
					Command.execute("close_diagnostics");
					foreach (string command in new[] { "show_diagnostics", "close_diagnostics" })
						foreach (var function in Command.GetCommands().GetValueOrDefault(command, new List<SolbeTec.Plugins.Attributes.Function>()).Where(_f => _f.method?.Object == module).ToList())
							Command.remove(function.ID);
					typeof(SolbeTec.Plugins.MiscPlugins.DiagnosticsModule).GetProperty("Instance").SetValue(null, null);
				}
				TextEditorPanel.IsEnabled = enabled;
				StopLanguageServers();
			}
		}
	}
}
