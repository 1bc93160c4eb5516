using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.Tests.CorePluginsTests;
using Xunit;

namespace SolbeTec.Tests.MiscPlugins
{
	/// <summary>The Developer menu's Undo History, with an internal developer's licence, MiscPlugins loaded and a project open.</summary>
	[Collection("CoreOS SDL")]
	public class UndoHistoryTests
	{
		// Undo History (open_undo_history) lists a resource's rename; its undo button undoes it and redo redoes it;
		// its save button writes the stack to the file the save dialog answers, and its load button reads it back
		// pointing at the renamed script again.
		[Fact]
		public void UndoHistoryListsARenameUndoesRedoesSavesAndLoadsIt()
		{
			ProjectJobsTests.WithMisc(misc =>
			{
				string layouts = Path.Combine(PluginManagerLoadTests.IdeOutput, "Plugins", "Skin", "Dark", "Layouts", "MiscUndo.xml");
				LayoutManager.RegisterLayoutFile(layouts);
				try
				{
					ResourceBase script = misc.Project.Project.FindResourceByName("scr_player_move");
					script.name = "scr_renamed";
					Command.execute("open_undo_history");
					misc.Pump(() => misc.Find<Button>("undo_button") != null);
					string[] Listed() => misc.Find<StackPanel>("actions_panel").ChildGadgets.OfType<Label>().Select(_l => _l.Caption).ToArray();
					Assert.Equal(new[] { "Modified name on scr_renamed" }, Listed());

					misc.Click(misc.Find<Button>("undo_button"));
					Assert.Equal("scr_player_move", script.name);
					misc.Click(misc.Find<Button>("redo_button"));
					Assert.Equal("scr_renamed", script.name);

					string file = Path.Combine(misc.Dir, "history.undo");
					ProjectJobsTests.WithPickedFile(file, () =>
					{
						misc.Click(misc.Find<Button>("save_button"));
						Assert.True(File.Exists(file));
						// a second rename is listed beside the first and undone; the stack read back holds the first alone,
						// names its script and undoes it
						script.name = "scr_again";
						misc.Pump(() => Listed().Length == 2);
						misc.Click(misc.Find<Button>("undo_button"));
						misc.Click(misc.Find<Button>("load_button"));
						misc.Pump(() => Listed().Length == 1);
						Assert.Equal(new[] { "Modified name on scr_renamed" }, Listed());
						misc.Click(misc.Find<Button>("undo_button"));
						Assert.Equal("scr_player_move", script.name);
					});
				}
				finally
				{
					LayoutManager.UnregisterLayoutFile(layouts);
				}
			}, _beforePlugins: () =>
			{
				// the user's licence names an internal developer (the sign-in would have given it), as MiscPlugin reads it while it loads
				var licence = typeof(SolbeTec.User.User).GetProperty("License", BindingFlags.NonPublic | BindingFlags.Instance);
				licence.SetValue(SolbeTec.IDE.UserManager.LoggedInUser, new Licensing.UserLicense(new Dictionary<string, string> { ["components"] = "debug.internal" }, true));
			});
		}
	}
}
