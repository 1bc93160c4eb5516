using System;
using System.Linq;
using System.Reflection;
using Core.CoreOS.Graphics;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.Plugins;
using SolbeTec.Plugins.MiscPlugins;
using SolbeTec.Tests.GUI;
using SolbeTec.Tests.TextEditor;
using SolbeTec.TextEditor;
using Xunit;
using TextEditorPanel = SolbeTec.GUI.Gadgets.TextEditor.TextEditorPanel;

namespace SolbeTec.Tests.MiscPlugins
{
	/// <summary>Code editor 1's gutter with MiscPlugins' breakpoint gutter plugin, and the breakpoint manager's list.</summary>
	[Collection("CoreOS SDL")]
	public class BreakpointListTests
	{
		/// <summary>
		/// _test with code editor 1 on the project, MiscPlugins' gutter plugins in its gutter, and the breakpoint manager
		/// made as the resource editor manager makes it (its toggle command bound to it) with its window shown; _click
		/// toggles a breakpoint on a line of an open script's tab by a click in its breakpoint column.
		/// </summary>
		private static void WithBreakpoints(Action<IdeBundles, CodeEditor1, BreakpointManager, Action<TextDocumentTabItem, int>> _test)
		{
			using var ide = new IdeBundles();
			using var editor = new CodeEditor1(ide);
			// MiscPlugins' gutter plugins (bookmarks, breakpoints, line numbers), as the code editor takes a loaded plugin's
			var gutters = typeof(BreakpointGutterPlugin).Assembly.DefinedTypes.Where(_t => _t.GetInterface(nameof(IGutterPlugin)) != null)
				.Select(_t => (IGutterPlugin)Activator.CreateInstance(_t)).ToList();
			var manager = new BreakpointManager();
			var toggle = typeof(BreakpointManager).GetMethod(nameof(BreakpointManager.ToggleBreakpoint));
			var function = toggle.GetCustomAttribute<global::CorePlugins.Attributes.PluginFunction>();
			long command = Command.add(new SolbeTec.Plugins.Attributes.Function(function.name, function.command, function.description, "function") { method = new MethodContainer(toggle) }, manager);
			try
			{
				// as MiscPlugins' Initialise registers its preferences
				BreakpointManager.InitialisePreferences();
				TextEditorManager.GutterPlugins.AddRange(gutters);
				typeof(TextEditorManager).GetMethod("SortGutterPlugins", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
				manager.Initialise(new ModulePackage(new WindowInterface(ide.Desk.Manager, manager), Array.Empty<object>()));
				// a frame of the IDE first, as the main loop runs before the user opens the window (the docks take their
				// default sizes after the first layout)
				ide.Layout();
				manager.ShowBreakpointsWindow();
				ide.Layout();
				_test(ide, editor, manager, (tab, line) =>
				{
					var panel = (TextEditorPanel)tab.TabPanel;
					tab.GetDocument().SetCursorToPosition(0, line);
					// a frame: laid out, then drawn (the gutter's plugins size its columns as it is drawn)
					ide.Layout();
					ide.Details.ForceRender = true;
					Assert.True(SolbeTec.IDE.DisplayDesktop(ide.Details.DesktopId));

					var area = (rect)typeof(TextEditorPanel).GetField("m_breakpointGutterArea", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(panel);
					panel.CursorPosToClipPos(0, line, out int _, out int y);
					float height = (float)typeof(TextEditorPanel).GetProperty("LineHeight", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(panel);
					rect box = panel.AbsoluteClipRect;
					foreach (eMouseButtons buttons in new[] { eMouseButtons.None, eMouseButtons.Left, eMouseButtons.None })
					{
						ide.Desk.Manager.HandleMouse((int)(box.x + (area.left + 40 + area.right + 24) / 2), (int)(box.y + y + height / 2), buttons);
						ide.Layout();
					}
					ide.Desk.Manager.PreProcess(TimeSpan.Zero);
				});
			}
			finally
			{
				TextEditorManager.GutterPlugins.RemoveAll(gutters.Contains);
				Command.remove(command);
				manager.Dispose();
				typeof(BreakpointManager).GetProperty(nameof(BreakpointManager.Instance)).SetValue(null, null);
				WindowManager.OnPreProcess.RemoveTarget(manager);
				SolbeTec.Core.Utils.Language.OnLanguageUpdated.RemoveTarget(manager);
				SolbeTec.Core.Utils.Preferences.PreferencesManager.OnChange.RemoveTarget(manager);
			}
		}

		private static GUIBase Window(BreakpointManager _manager) => (GUIBase)typeof(BreakpointManager).GetField("m_window", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_manager);

		// a click in the breakpoint column on the caret's line toggles a breakpoint there, which the list shows
		[Fact]
		public void ABreakpointToggledInTheGutterIsListed()
		{
			WithBreakpoints((ide, editor, manager, click) =>
			{
				click(editor.Open("scr_player_move"), 1);
				Assert.Equal("scr_player_move (line 2)", Window(manager).FindGadget<Label>("bp_label").Caption);
			});
		}

		// two breakpoints are listed one under the other, a click on the second selects it and Delete removes it
		[Fact]
		public void TwoBreakpointsAreListedOneUnderTheOtherAndTheSecondClickedIsDeleted()
		{
			WithBreakpoints((ide, editor, manager, click) =>
			{
				var tab = editor.Open("scr_player_move");
				click(tab, 0);
				click(tab, 2);
				var labels = new System.Collections.Generic.List<GUIBase>();
				Window(manager).FindGadgets(typeof(Label), labels);
				labels = labels.Distinct().Where(_l => !_l.Destroyed && _l.LayoutID?.ToString() == "bp_label").ToList();
				Assert.Equal(new[] { "scr_player_move (line 1)", "scr_player_move (line 3)" }, labels.Select(_l => ((Label)_l).Caption));

				ide.Click(labels[1]);
				Assert.True(labels[1].AbsoluteContentRect.y >= labels[0].AbsoluteContentRect.y + labels[0].AbsoluteContentRect.h);
				// the row clicked is the row selected (the panel picks rows by their height)
				Assert.Same(labels[1].parent, typeof(BreakpointManager).GetField("m_selectedItem", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(manager));
				// Delete removes it (the row clicked has the focus), and the list keeps the first
				SdlKeys.Press(global::Core.CoreOS.Input.Key.Delete, global::Core.CoreOS.Input.Scancode.Delete);
				ide.Desk.Manager.PreProcess(TimeSpan.Zero);
				labels.Clear();
				Window(manager).FindGadgets(typeof(Label), labels);
				Assert.Equal(new[] { "scr_player_move (line 1)" }, labels.Distinct().Where(_l => !_l.Destroyed && _l.LayoutID?.ToString() == "bp_label").Select(_l => ((Label)_l).Caption));
			});
		}

		// a breakpoint on a script the user deletes (as the asset tree's Delete deletes it) leaves the list at the next frame
		[Fact]
		public void ABreakpointOnADeletedScriptLeavesTheList()
		{
			WithBreakpoints((ide, editor, manager, click) =>
			{
				click(editor.Open("scr_player_move"), 1);
				Assert.Equal("scr_player_move (line 2)", Window(manager).FindGadget<Label>("bp_label").Caption);
				editor.Project.Project.FindResourceByName("scr_player_move").Delete();
				ide.Desk.Manager.PreProcess(TimeSpan.Zero);
				ide.Layout();
				var labels = new System.Collections.Generic.List<GUIBase>();
				Window(manager).FindGadgets(typeof(Label), labels);
				Assert.DoesNotContain(labels.Distinct(), _l => !_l.Destroyed && _l.LayoutID?.ToString() == "bp_label");
			});
		}
	}
}
