using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Core.CoreOS.Input;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.Tests.GoTo;
using SolbeTec.Tests.GUI;
using SolbeTec.Utils;
using Xunit;
using static SolbeTec.Tests.MiscPlugins.ProjectLifeCycleTests;

namespace SolbeTec.Tests.Editors
{
	/// <summary>
	/// The timeline editor plugin loaded by the plugin manager, opened on a timeline of an open
	/// project by its create command; moments added through its command get code in the editors they
	/// open, and the timeline is saved with them.
	/// </summary>
	[Collection("CoreOS SDL")]
	public class TimelineEditorTests
	{
		[Fact]
		public void TwoMomentsAddedInTheTimelineEditorAreSavedWithTheirCode()
		{
			using var desk = new GuiDesk();
			EditorPlugin.Run(() =>
			{
				// the preferences' load, which gives the code editor its settings and save hooks
				SolbeTec.Core.Utils.Preferences.PreferencesManager.OnLoaded.Throw();
				using var project = new IdeProject();
				// the adapters again (the project's set-up scanned the resource kinds afresh); the moments'
				// code adapter is the object editor's
				SolbeTec.Tests.IDE.IdeSetUp.ScanResources();
				// the project's choice of script type, so adding a moment asks nothing
				project.Project.defaultScriptType = eDefaultScriptType.GML;
				var timeline = new GMTimeline { name = "tl_waves", momentList = new ResourceList<GMMoment>() };
				Assert.True(project.Project.AddResourceToProject(timeline, project.Project, true, true));
				Command.execute("open_timeline_editor", (IReadOnlyList<ResourceBase>)new List<ResourceBase> { timeline });
				var window = Assert.IsType<Window>(desk.Manager.ActiveWindow ?? desk.Manager.ActiveGadget?.GetParentWindow());
				var moments = window.FindGadget<ListBox>("list_box_moments");

				Command.execute("add_moment");
				Command.execute("add_moment");
				Assert.Equal(new[] { 0, 1 }, timeline.momentList.Select(_m => _m.moment));
				Assert.Equal(2, moments.ItemCount);
				// the new moments' code, as typed into the code editors they opened in
				foreach (GMMoment moment in timeline.momentList)
				{
					string file = moment.evnt.GetFullCodePath();
					Assert.True(DocumentHelper.IsDocumentInMemory(file), file);
					DocumentHelper.UpdateDocument(file, $"spawn_wave({moment.moment});\n");
				}

				// the timeline saved alone writes its moments' code
				SolbeTec.IDE.SaveSelectedResources(new List<ResourceBase> { timeline });
				string dir = Path.Combine(project.Dir, "timelines", "tl_waves");
				Assert.Equal("spawn_wave(1);\n", File.ReadAllText(Path.Combine(dir, "moment_1.gml")));

				var done = new ManualResetEventSlim();
				bool ok = false;
				project.Project.FullSave(_r => { ok = true; done.Set(); }, (_r, _p) => { }, _r => done.Set());
				Assert.True(done.Wait(TimeSpan.FromSeconds(30)) && ok, "save failed");
				Assert.Contains("\"moment\":1", File.ReadAllText(Path.Combine(dir, "tl_waves.yy")).Replace(" ", ""));
				Assert.Equal("spawn_wave(1);\n", DocumentHelper.GetDocumentText(Path.Combine(dir, "moment_1.gml")));
				window.Close(eWindowCloseReason.Cancel);
				// the code publisher the load switched on goes off with the test
				CodePublisher.SetActive(false);
			}, ("TimelineEditor", "TimelineEditor"), ("ObjectEditor", "ObjectEditor"));
		}

		/// <summary>A frame of the main loop (the window manager's passes, the file system's and source control's finished requests).</summary>
		private static void Frame(GuiDesk _desk)
		{
			_desk.Manager.Tick();
			_desk.Manager.PreProcess(TimeSpan.FromMilliseconds(20));
			_desk.Manager.PostInput();
			_desk.Manager.UpdateLayout(1280, 800);
			_desk.Manager.PostLayout();
			_desk.Manager.Process(TimeSpan.FromMilliseconds(20));
			SolbeTec.FileAPI.FileSystem.Tick(false);
			SolbeTec.Core.Utils.SourceControl.SourceControl.Tick();
		}

		/// <summary>A press and release of _buttons on the middle of _gadget, a frame after each.</summary>
		private static void Click(GuiDesk _desk, GUIBase _gadget, eMouseButtons _buttons = eMouseButtons.Left)
		{
			foreach (eMouseButtons buttons in new[] { eMouseButtons.None, _buttons, eMouseButtons.None })
			{
				rect r = _gadget.AbsoluteContentRect;
				_desk.Manager.HandleMouse((int)(r.x + r.w / 2), (int)(r.y + r.h / 2), buttons);
				Frame(_desk);
			}
		}

		/// <summary>A right click on _on and a click on the entry _entry of the menu it opens, which closes.</summary>
		private static void MenuPick(GuiDesk _desk, GUIBase _on, string _entry)
		{
			Click(_desk, _on, eMouseButtons.Right);
			ContextMenu menu = _desk.Manager.Desktops.SelectMany(_d => _desk.Manager.GetDesktopDetails(_d).OnTopWindowList).OfType<ContextMenu>().Single(_m => _m.IsActive);
			Click(_desk, menu.RetrieveEntry(_entry));
			Assert.False(menu.IsActive);
		}

		/// <summary>The editor opened by its command, its window on the desktop, on a timeline tl_waves of two moments (steps 0
		/// and 1, added by its command, their steps kept by Enter) whose code wave_0(); and wave_1(); Ctrl+S has saved.</summary>
		private static void InTimeline(Action<GuiDesk, GMTimeline, ListBox, string> _test)
		{
			using var desk = new GuiDesk();
			IdeProject.SetUpIde();
			if (SolbeTec.KeyboardShortcuts.KeyboardShortcutManager.CurrentCombo == null)
				SolbeTec.KeyboardShortcuts.KeyboardShortcutManager.Initialize();
			EditorPlugin.Run(() =>
			{
				SolbeTec.Core.Utils.Preferences.PreferencesManager.OnLoaded.Throw();
				using var project = new IdeProject();
				SolbeTec.Tests.IDE.IdeSetUp.ScanResources();
				project.Project.defaultScriptType = eDefaultScriptType.GML;
				var timeline = new GMTimeline { name = "tl_waves", momentList = new ResourceList<GMMoment>() };
				Assert.True(project.Project.AddResourceToProject(timeline, project.Project, true, true));
				Command.execute("open_timeline_editor", (IReadOnlyList<ResourceBase>)new List<ResourceBase> { timeline });
				var window = Assert.IsType<Window>(desk.Manager.ActiveWindow ?? desk.Manager.ActiveGadget?.GetParentWindow());
				desk.Manager.AddWindow(window);
				Frame(desk);
				foreach (int step in new[] { 0, 1 })
				{
					Command.execute("add_moment");
					SdlKeys.Press(Key.Enter, Scancode.Return);
					DocumentHelper.UpdateDocument(timeline.momentList[step].evnt.GetFullCodePath(), $"wave_{step}();\n");
				}
				CtrlS();
				_test(desk, timeline, window.FindGadget<ListBox>("list_box_moments"), Path.Combine(project.Dir, "timelines", "tl_waves"));
				window.Close(eWindowCloseReason.Cancel);
				CodePublisher.SetActive(false);
			}, ("Skin", "SolbeTecSkin"), ("Languages", "SolbeTecLanguages"), ("TimelineEditor", "TimelineEditor"), ("ObjectEditor", "ObjectEditor"));
		}

		// A saved moment's step changed from its menu (right click, Change, the step typed, Enter): its code file moves to the
		// new step's and Ctrl+S saves the timeline with it.
		[Fact]
		public void ASavedMomentsStepChangedFromItsMenuTakesItsCodeFileAlong()
		{
			InTimeline((desk, timeline, moments, dir) =>
			{
				MenuPick(desk, moments.Items[0], "entry_change_moment");
				SdlKeys.Type("9");
				Frame(desk);
				SdlKeys.Press(Key.Enter, Scancode.Return);
				Pump(() => !File.Exists(Path.Combine(dir, "moment_0.gml")) && File.Exists(Path.Combine(dir, "moment_9.gml")));
				CtrlS();
				Assert.Equal(new[] { 1, 9 }, timeline.momentList.Select(_m => _m.moment));
				Assert.Equal("wave_0();\n", File.ReadAllText(Path.Combine(dir, "moment_9.gml")));
				Assert.Contains("\"moment\":9", File.ReadAllText(Path.Combine(dir, "tl_waves.yy")).Replace(" ", ""));
				// (no file of the old step is left behind)
				Pump(() => true);
				Assert.False(File.Exists(Path.Combine(dir, "moment_0.gml")));
			});
		}

		// Two moments picked by a click and a Ctrl+click and merged from the second's menu (its right click keeps both picked),
		// Yes: one moment is left, holding both codes.
		[Fact]
		public void TwoMomentsCtrlClickedAndMergedFromTheMenuBecomeOne()
		{
			InTimeline((desk, timeline, moments, dir) =>
			{
				Click(desk, moments.Items[0]);
				Click(desk, moments.Items[1], eMouseButtons.Left | eMouseButtons.ControlMod);
				MenuPick(desk, moments.Items[1], "entry_merge");
				Click(desk, SpriteEditorTests.Top<ConfirmDialog>(desk).Button_Yes);
				Pump(() => timeline.momentList.Count == 1);
				CtrlS();
				Assert.Equal("wave_0();\n\nwave_1();\n", File.ReadAllText(Path.Combine(dir, "moment_0.gml")));
				Assert.False(File.Exists(Path.Combine(dir, "moment_1.gml")));
			});
		}

		// Select All from the menu picks every moment, and Remove on the menu then removes them all.
		[Fact]
		public void SelectAllThenRemoveFromTheMenuRemovesEveryMoment()
		{
			InTimeline((desk, timeline, moments, dir) =>
			{
				MenuPick(desk, moments.Items[0], "entry_selectall");
				MenuPick(desk, moments.Items[0], "entry_remove");
				Assert.Empty(timeline.momentList);
				Assert.Equal(0, moments.ItemCount);
			});
		}
	}
}
