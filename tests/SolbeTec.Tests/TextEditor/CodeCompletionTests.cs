using System;
using System.IO;
using System.Linq;
using FendaRen;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.TextEditor;
using SolbeTec.Tests.FendaRen;
using SolbeTec.Tests.GoTo;
using Xunit;

namespace SolbeTec.Tests.TextEditor
{
	[Collection("CoreOS SDL")]
	public class CodeCompletionTests
	{
		private static readonly string IdeOutput = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..",
			"SolbeTec", "bin", new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net10.0"));

		[Fact]
		public void Completion_offers_a_function_the_project_defines()
		{
			string prefs = Path.Combine(Path.GetTempPath(), "completion-prefs-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(prefs);
			IdeProject.SetUpIde();
			PreferencesManager.Initialise(prefs);
			PreferencesManager.Register(typeof(GMLPreferences));
			SolbeTec.GUI.Styles.StyleManager.Initialise();
			// the code editor reads its keyword and name lists from beside the program
			string cwd = Directory.GetCurrentDirectory();
			Directory.SetCurrentDirectory(IdeOutput);
			try
			{
				TextEditorManager.Initialise();
			}
			finally
			{
				Directory.SetCurrentDirectory(cwd);
			}
			// the first code editor's settings switch the code publisher on (the second editor is off)
			SolbeTec.Resources.CodePublisher.SetActive(true);
			using var project = new IdeProject();
			try
			{
				var until = DateTime.UtcNow.AddSeconds(10);
				while (!TextEditorManager.CodeDef.GetUserFunctions().Any(f => f.Value.m_functions?.ContainsKey("player_jump") == true) && DateTime.UtcNow < until)
				{
					// the main loop's tick
					SolbeTec.Plugins.Command.execute("ide_tick");
					System.Threading.Thread.Sleep(20);
				}
				Assert.Contains("player_jump", TextEditorManager.CodeDef.GetUserFunctions().SelectMany(f => f.Value.m_functions.Keys));

				// a script open in the editor on the GML definition: typing part of the name, then asking to complete
				var host = new EditorHost();
				Document doc = host.Editor.AddDocument("scr_b.gml", null, null, "", host, TextEditorManager.CodeDef);
				DocumentView view = host.Editor.AddDocumentView(doc, null);
				host.Editor.ActiveView = view;
				host.Type("var y = player_j");
				// the GML definition colours the language's keywords as the shipped list gives them
				var spans = doc.GetDataForLine(0).colourSpans;
				Assert.Equal(global::FendaRen.Config.eColourType.Keyword, spans.First(span => span.span.Start == 0).type);
				CodeEditor.CodeCompletion.RequestCodeCompletion(view);
				var items = CodeEditor.CodeCompletion.GetCurrentCodeCompletions(view).Items;
				int index = items.FindIndex(i => i.Name == "player_jump");
				Assert.True(index >= 0);
				host.Editor.SelectCodeCompletion(index, true);
				Assert.Equal("var y = player_jump", doc.GetText());
			}
			finally
			{
				SolbeTec.Resources.CodePublisher.SetActive(false);
				TextEditorManager.Quit();
				// the editors' waits for the user's preferences go with them
				PreferencesManager.OnLoaded.ClearListeners();
				Directory.Delete(prefs, true);
			}
		}
	}
}
