/*
 * Drives the search and replace dialog over a test project of two scripts, using the IdeBundles
 * and IdeProject helpers. Each button press is followed by pumping the IDE until SearchReplace
 * reports ready. One test checks Find All's match count and the files on disk after a confirmed
 * Replace All. The other checks that Replace Selected, pressed once Find Next has gone past the
 * last match and the wrap prompt is open, changes nothing. Both tests close the dialog window in
 * finally.
 */
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins;
using SolbeTec.Plugins.MiscPlugins;
using SolbeTec.Tests.GoTo;
using SolbeTec.Tests.GUI;
using SolbeTec.Utils;
using Xunit;

namespace SolbeTec.Tests.MiscPlugins
{
	/// <summary>The search and replace dialog as the program makes it, over an open project of two scripts.</summary>
	[Collection("CoreOS SDL")]
	public class SearchReplaceTests
	{
		// Find All finds the word in both scripts; Replace All, once confirmed, writes the
		// replacement into both.
		[Fact]
		public void FindAllFindsTheWordInBothScriptsAndReplaceAllChangesBoth()
		{
			// Both helpers are disposed when the test ends. The second script calls player_jump
			// once, and the first is expected to define it.
			using var ide = new IdeBundles();
			using var project = new IdeProject(_otherScript: "player_jump(4);\n");
			var dialog = new SearchReplaceDialog();
			dialog.Initialise(new ModulePackage(new WindowInterface(SolbeTec.IDE.WindowManager, dialog), null));
			// The dialog's window is found among both the normal and the on-top windows by its
			// SearchTextbox gadget.
			var window = ide.Details.WindowList.Concat(ide.Details.OnTopWindowList).Single(_w => _w.FindGadget<ComboBox>("SearchTextbox") != null);
			try
			{
				((TextBox)window.FindGadget<ComboBox>("SearchTextbox").DisplayGadget).Text = "player_jump";
				((TextBox)window.FindGadget<ComboBox>("ReplaceTextbox").DisplayGadget).Text = "hero_jump";

				// Find All works in the background, so the IDE is pumped until the search is
				// ready. The match list is then read from the private static m_SearchList by
				// reflection.
				window.FindGadget<Button>("FindAllButton").OnButtonClick.Throw();
				MarketplaceTests.Pump(ide, () => SearchReplace.Ready());
				var found = (IList)typeof(SearchReplaceDialog).GetField("m_SearchList", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
				Assert.Equal(2, found.Count);

				// Replace All asks for confirmation; Layout lets the confirm dialog appear, and
				// its Yes button is pressed.
				window.FindGadget<Button>("ReplaceAllButton").OnButtonClick.Throw();
				ide.Layout();
				ide.Details.OnTopWindowList.Concat(ide.Details.WindowList).OfType<ConfirmDialog>().Single(_d => !_d.Closing).Button_Yes.OnButtonClick.Throw();
				string first = Path.Combine(project.Dir, "scripts", "scr_player_move", "scr_player_move.gml");
				string other = Path.Combine(project.Dir, "scripts", "scr_other", "scr_other.gml");
				// The wait also requires hero_jump to be on disk, so the asserts read text that
				// has already been written.
				MarketplaceTests.Pump(ide, () => SearchReplace.Ready() && File.ReadAllText(other).Contains("hero_jump"));

				Assert.Equal("hero_jump(4);\n", File.ReadAllText(other));
				Assert.Contains("function hero_jump(_height)", File.ReadAllText(first));
			}
			finally
			{
				((Window)window).Close(eWindowCloseReason.Cancel);
			}
		}

		// Find Next pressed past the last match (the wrap prompt left unanswered), then Replace Selected:
		// nothing is replaced and nothing throws.
		[Fact]
		public void ReplaceSelectedPastTheLastMatchWithTheWrapPromptOpenReplacesNothing()
		{
			using var ide = new IdeBundles();
			using var project = new IdeProject(_otherScript: "player_jump(4);\n");
			var dialog = new SearchReplaceDialog();
			dialog.Initialise(new ModulePackage(new WindowInterface(SolbeTec.IDE.WindowManager, dialog), null));
			var window = ide.Details.WindowList.Concat(ide.Details.OnTopWindowList).Single(_w => _w.FindGadget<ComboBox>("SearchTextbox") != null);
			ConfirmDialog prompt = null;
			try
			{
				((TextBox)window.FindGadget<ComboBox>("SearchTextbox").DisplayGadget).Text = "player_jump";
				((TextBox)window.FindGadget<ComboBox>("ReplaceTextbox").DisplayGadget).Text = "hero_jump";
				// The first Find Next is pumped until ready. Further presses step through the
				// matches until a confirm dialog that is not closing, the wrap prompt, shows up,
				// giving up after ten presses.
				window.FindGadget<Button>("FindNextButton").OnButtonClick.Throw();
				MarketplaceTests.Pump(ide, () => SearchReplace.Ready());
				for (int i = 0; i < 10 && prompt == null; i++)
				{
					window.FindGadget<Button>("FindNextButton").OnButtonClick.Throw();
					ide.Layout();
					prompt = ide.Details.OnTopWindowList.Concat(ide.Details.WindowList).OfType<ConfirmDialog>().FirstOrDefault(_d => !_d.Closing);
				}
				Assert.NotNull(prompt);

				// With the prompt still open and no current match, Replace Selected leaves the
				// file unchanged.
				window.FindGadget<Button>("ReplaceSelectedButton").OnButtonClick.Throw();
				Assert.Equal("player_jump(4);\n", File.ReadAllText(Path.Combine(project.Dir, "scripts", "scr_other", "scr_other.gml")));
			}
			finally
			{
				// Answering No in finally means the prompt is never left open, even if an assert
				// fails.
				prompt?.Button_No.OnButtonClick.Throw();
				((Window)window).Close(eWindowCloseReason.Cancel);
			}
		}
	}
}
