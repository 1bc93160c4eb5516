using System;
using System.Linq;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GoTo;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins;
using SolbeTec.Plugins.MiscPlugins;
using SolbeTec.Resources;
using SolbeTec.Tests.GoTo;
using SolbeTec.Tests.GUI;
using SolbeTec.Tests.TextEditor;
using Xunit;
using TextEditorPanel = SolbeTec.GUI.Gadgets.TextEditor.TextEditorPanel;

namespace SolbeTec.Tests.MiscPlugins
{
	/// <summary>MiscPlugins' small IDE windows, opened from their commands from the skin's layouts.</summary>
	[Collection("CoreOS SDL")]
	public class IdeWindowsTests
	{
		/// <summary>Frames of the main loop until _done, for at most 10 seconds.</summary>
		private static void Pump(Func<bool> _done)
		{
			var manager = SolbeTec.IDE.WindowManager;
			for (int i = 0; i < 500 && !_done(); i++)
			{
				manager.Tick();
				manager.PreProcess(TimeSpan.FromMilliseconds(20));
				manager.PostInput();
				manager.UpdateLayout(1280, 1024);
				manager.PostLayout();
				manager.Process(TimeSpan.FromMilliseconds(20));
				SolbeTec.FileAPI.FileSystem.Tick(false);
				System.Threading.Thread.Sleep(20);
			}
			Assert.True(_done(), "did not happen");
		}

		/// <summary>The open window holding the named gadget.</summary>
		private static Window Holding<T>(string _name) where T : GUIBase
		{
			var manager = SolbeTec.IDE.WindowManager;
			return manager.Desktops.Select(manager.GetDesktopDetails).SelectMany(_d => _d.OnTopWindowList.Concat(_d.WindowList)).OfType<Window>()
				.FirstOrDefault(_w => !_w.Closing && !_w.Destroyed && _w.FindGadget<T>(_name) != null);
		}

		// Go to (MiscPlugins' GoToTypeModule, made as its command makes it): the name typed finds the resource, and Enter opens
		// it in its editor.
		[Fact]
		public void GoToFindsAResourceByNameAndOpensIt()
		{
			using var ide = new IdeBundles();
			using var project = new IdeProject();
			// the asset types MiscPlugins describes (here a script opens with a test's command), then the drivers and
			// their switches, as IDE.Initialise makes them; only resources searched
			var metas = new[] { typeof(GMScript), typeof(GMObject), typeof(GMSprite) }.Select(_t => (ResourceMetaData)SerialiseInfo.GetMetaData(_t.Name)).ToArray();
			var before = metas.Select(_m => _m.GetUserData<IDEAssetData>()).ToArray();
			foreach (var meta in metas)
				meta.SetUserData(new IDEAssetData(meta, "ResourceTree_" + meta.name, null, meta == metas[0] ? "goto_test_open" : null) { singularName = "ResourceTree_" + meta.name });
			// made anew: a driver reads the asset types' names at its first search, and ones an earlier start made read that start's
			GoToManager.Free();
			GoToManager.Initialise();
			GoToManager.InitialisePreferences();
			foreach (string pref in new[] { GoToPreferences.PrefDriverUserFunctions, GoToPreferences.PrefDriverPreferences,
				GoToPreferences.PrefDriverRedefineKeys, GoToPreferences.PrefDriverGameOptions })
				PreferencesManager.Set(pref, false);
			PreferencesManager.Set(GoToPreferences.PrefDriverResources, true);

			// what the script's editor command is handed
			object opened = null;
			long editor = Command.add(new Action<System.Collections.Generic.List<ResourceBase>>(_list => opened = _list.Single()), "goto_test_open", "goto_test_open", "");
			GoToTypeModule goTo = null;
			try
			{
				goTo = MarketplaceTests.Module<GoToTypeModule>();
				Window window = Holding<TextBox>("textbox");
				KeyboardManager.Initialise();
				SdlKeys.Type("scr_player_move");
				var list = window.FindGadget<ListBox>("listbox");
				Pump(() => list.ItemCount == 1);
				// Enter in the query box picks the first row
				SdlKeys.Press(global::Core.CoreOS.Input.Key.Enter, global::Core.CoreOS.Input.Scancode.Return);

				Assert.Same(project.Project.FindResourceByName("scr_player_move"), opened);
				Assert.True(window.Closing || window.Destroyed);
			}
			finally
			{
				Command.remove(editor);
				// as the resource editor manager disposes a module it deactivates
				goTo?.Dispose();
				GoToManager.Free();
				for (int i = 0; i < metas.Length; i++)
					metas[i].SetUserData(before[i]);
			}
		}

		// Help: About (the open_about_box method of MiscPlugins' HelpMenu) shows the box, filled in.
		[Fact]
		public void TheAboutBoxOpensFromItsCommand()
		{
			using var ide = new IdeBundles();
			// the session timer Initialise starts (the box shows the time used)
			var timers = typeof(SolbeTec.IDE).GetProperty("RunTimers");
			timers.SetValue(null, timers.GetValue(null) ?? new RunTimer());
			// the offline user start-up signs in (as the plugin-load tests set it up)
			var user = SolbeTec.IDE.UserManager.GetCurrentUser();
			SolbeTec.IDE.UserManager.A(new SolbeTec.User.User("42", "someone", null, "someone@example.invalid", true, null, null, null, null, null, null));
			try
			{
				MarketplaceTests.Module<HelpMenu>().DisplayAboutBox();
				Window box = Holding<Label>("aboutbox_username");
				Assert.Equal("Not signed in", box.FindGadget<Label>("aboutbox_username").Caption);
				Assert.Equal("Credits", box.FindGadget<LinkLabel>("aboutbox_credits").Caption);
				box.Close();
				Pump(() => box.Destroyed);
			}
			finally { SolbeTec.IDE.UserManager.A(user); }
		}

		// Search in script over the open script: the word typed is found, the editor's selection on it.
		[Fact]
		public void SearchInScriptFindsAWordInTheOpenScript()
		{
			using var ide = new IdeBundles();
			using var editor = new CodeEditor1(ide);
			var tab = editor.Open("scr_player_move");
			var panel = (TextEditorPanel)tab.TabPanel;
			ide.Layout();
			ide.Desk.Manager.SetFocus(panel);
			var search = new SearchInScript();
			search.Initialise(new ModulePackage(new WindowInterface(ide.Desk.Manager, search), null));
			try
			{
				var bar = panel.FindGadget<ComboBox>("search");
				((TextBox)bar.DisplayGadget).Text = "_height";
				Assert.Equal(("_height", 0), (tab.GetDocument().GetSelectedText(), tab.GetDocument().CursorPos.Line));
				panel.FindGadget<Button>("next").OnButtonClick.Throw();
				Assert.Equal(("_height", 2), (tab.GetDocument().GetSelectedText(), tab.GetDocument().CursorPos.Line));
			}
			finally
			{
				panel.FindGadget<CloseButton>("close")?.OnButtonClick.Throw();
				search.Dispose();
			}
		}

		// Search in script, find previous from a line with no match: the nearest match above is chosen, not the last one in the script.
		[Fact]
		public void SearchInScriptFindPreviousFromALineWithoutAMatchGoesToTheNearestMatchAbove()
		{
			using var ide = new IdeBundles();
			using var editor = new CodeEditor1(ide.Desk, null, "zed = 1;\nx = 2;\nzed = 3;\nx = 4;\nzed = 5;\n");
			var tab = editor.Open("scr_other");
			var panel = (TextEditorPanel)tab.TabPanel;
			ide.Layout();
			ide.Desk.Manager.SetFocus(panel);
			var search = new SearchInScript();
			search.Initialise(new ModulePackage(new WindowInterface(ide.Desk.Manager, search), null));
			try
			{
				var bar = panel.FindGadget<ComboBox>("search");
				((TextBox)bar.DisplayGadget).Text = "zed";
				tab.GetDocument().SetCursorToPosition(0, 3);
				panel.FindGadget<Button>("prev").OnButtonClick.Throw();
				Assert.Equal(("zed", 2), (tab.GetDocument().GetSelectedText(), tab.GetDocument().CursorPos.Line));
			}
			finally
			{
				panel.FindGadget<CloseButton>("close")?.OnButtonClick.Throw();
				search.Dispose();
			}
		}

		// Search in script open in two scripts: F3 typed in the second script's bar goes to its next match (the
		// shortcuts were only the first bar's).
		[Fact]
		public void SearchInScriptOpenInTwoScriptsFindsNextWithF3InTheSecond()
		{
			using var ide = new IdeBundles();
			using var editor = new CodeEditor1(ide.Desk, null, "zed = 1;\nzed = 2;\n");
			if (SolbeTec.KeyboardShortcuts.KeyboardShortcutManager.CurrentCombo == null)
				SolbeTec.KeyboardShortcuts.KeyboardShortcutManager.Initialize();
			var searches = new[] { new SearchInScript(), new SearchInScript() };
			var panels = new TextEditorPanel[2];
			SolbeTec.GUI.Gadgets.Documents.TextDocumentTabItem tab = null;
			try
			{
				for (int i = 0; i < 2; i++)
				{
					tab = editor.Open(i == 0 ? "scr_player_move" : "scr_other");
					panels[i] = (TextEditorPanel)tab.TabPanel;
					ide.Layout();
					ide.Desk.Manager.SetFocus(panels[i]);
					searches[i].Initialise(new ModulePackage(new WindowInterface(ide.Desk.Manager, searches[i]), null));
				}
				var box = (TextBox)panels[1].FindGadget<ComboBox>("search").DisplayGadget;
				box.Text = "zed";
				Assert.Equal(0, tab.GetDocument().CursorPos.Line);
				ide.Layout();
				ide.Desk.Manager.SetFocus(box);
				SdlKeys.Press(global::Core.CoreOS.Input.Key.F3, global::Core.CoreOS.Input.Scancode.F3);
				Assert.Equal(("zed", 1), (tab.GetDocument().GetSelectedText(), tab.GetDocument().CursorPos.Line));
			}
			finally
			{
				foreach (var panel in panels)
					panel?.FindGadget<CloseButton>("close")?.OnButtonClick.Throw();
				foreach (var search in searches)
					search.Dispose();
			}
		}

		// The workspace overview (its hotkey holds Alt) over two open scripts: it stays open while Alt is held, the scripts' tabs
		// carry their names, and Alt let go brings the row chosen (the tab active before) into view.
		[Fact]
		public void TheWorkspaceOverviewStaysOpenWhileAltIsHeldAndAltLetGoShowsTheRowChosen()
		{
			using var ide = new IdeBundles();
			using var editor = new CodeEditor1(ide.Desk, null, "x = 1;\n");
			var first = editor.Open("scr_player_move");
			var second = editor.Open("scr_other");
			Assert.Equal(new[] { "scr_player_move.gml", "scr_other.gml" }, new[] { first.Label, second.Label });
			Pump(() => second.TabControlGadget.ActiveTab == second);
			KeyboardManager.Initialise();
			SdlKeys.Send(true, global::Core.CoreOS.Input.Key.LeftAlt, global::Core.CoreOS.Input.Scancode.LeftAlt, global::Core.CoreOS.Input.KeyModifiers.LeftAlt);
			WorkspaceOverviewModule overview = null;
			try
			{
				overview = MarketplaceTests.Module<WorkspaceOverviewModule>();
				Window window = Holding<ListBox>("listbox_active");
				for (int i = 0; i < 3; i++)
				{
					ide.Layout();
					ide.Desk.Manager.PreProcess(TimeSpan.FromMilliseconds(20));
				}
				Assert.False(window.Closing || window.Destroyed);
				// its rows (the scripts' windows) name the scripts
				Assert.Equal(new[] { "scr_other", "scr_player_move" }, window.FindGadget<ListBox>("listbox_active").Items.Select(_row => _row.FindGadget<Label>("caption").Caption).OrderBy(_c => _c));

				SdlKeys.Send(false, global::Core.CoreOS.Input.Key.LeftAlt, global::Core.CoreOS.Input.Scancode.LeftAlt);
				ide.Desk.Manager.PreProcess(TimeSpan.FromMilliseconds(20));
				Assert.True(window.Closing || window.Destroyed);
				Assert.Same(first, first.TabControlGadget.ActiveTab);
			}
			finally
			{
				KeyboardManager.Clear();
				if (overview != null)
					WindowManager.OnPreProcess.RemoveTarget(overview);
				overview?.Dispose();
			}
		}
	}
}
