/*
 * Converts a saved action list from the Data folder to script text with the action libraries
 * loaded, inside a GUI desk and a temporary IDE set-up. The text editor and preferences are set up
 * first and torn down in the finally block, so later tests in the collection start without them.
 */
using System.IO;
using System.Runtime.CompilerServices;
using SolbeTec.DnD;
using SolbeTec.Tests.GUI;
using Xunit;

namespace SolbeTec.Tests.DnD
{
	[Collection("CoreOS SDL")]
	public class DnDConversionTests
	{
		/// <summary>
		/// CallerFilePath fills the parameter with this source file's path at compile time, so Data
		/// is found beside the file whatever the working directory is.
		/// </summary>
		private static string DataDir([CallerFilePath] string _here = "") => Path.Combine(Path.GetDirectoryName(_here), "Data");

		[Fact]
		public void ConvertsASavedActionListToCode()
		{
			using (var desk = new GuiDesk())
			{
				string dir = SolbeTec.Tests.IDE.IdeSetUp.Start("solbetec-dnd-");
				// the nodes' text inputs are views of the IDE's code editor
				SolbeTec.Core.Utils.Preferences.PreferencesManager.Register(typeof(SolbeTec.TextEditor.GMLPreferences));
				SolbeTec.TextEditor.TextEditorManager.Initialise();
				try
				{
					DnDManager.LoadLibraries(Path.Combine(DataDir(), "Libs"));
					string code = null;
					// The converted text arrives only through the callback; if it is never called,
					// code stays null and the assertion fails.
					DnDManager.ConvertDocument(Path.Combine(DataDir(), "actions.gml"), eDnDConversionFlags.ToCleanScript, _text => code = _text, false, true, true);
					// the third action is disabled: it gives no code
					Assert.Equal("score = 10;\n\nlives = 3;", code);
				}
				finally
				{
					SolbeTec.TextEditor.TextEditorManager.Quit();
					SolbeTec.Core.Utils.Preferences.PreferencesManager.OnLoaded.ClearListeners();
					Directory.Delete(dir, true);
				}
			}
		}
	}
}
