using SolbeTec.Core.Utils;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.Tests.GoTo;
using SolbeTec.Tests.GUI;
using SolbeTec.KeyboardShortcuts;
using Core.CoreOS.Input;
using Xunit;

namespace SolbeTec.Tests.Editors
{
	/// <summary>
	/// The animation curve editor plugin loaded by the plugin manager, opened on a curve of an open
	/// project by its create command: the channel it starts the curve with gets its points' values
	/// through the editor's point boxes, and the curve is read between them.
	/// </summary>
	[Collection("CoreOS SDL")]
	public class AnimCurveEditorTests
	{
		[Fact]
		public void APointValueTypedInTheCurveEditorIsInterpolatedBetweenTheChannelsPoints()
		{
			using var desk = new GuiDesk();
			EditorPlugin.Run(() =>
			{
				using var project = new IdeProject();
				SolbeTec.Tests.IDE.IdeSetUp.ScanResources();
				var curve = new GMAnimCurve { name = "curve_speed", function = eAnimCurveType.Linear };
				Assert.True(project.Project.AddResourceToProject(curve, project.Project, true, true));
				Command.execute("open_anim_curve_editor", (IReadOnlyList<ResourceBase>)new List<ResourceBase> { curve });
				var window = Assert.IsType<Window>(desk.Manager.ActiveWindow ?? desk.Manager.ActiveGadget?.GetParentWindow());

				var channel = Assert.Single(curve.channels);
				var boxes = new List<GUIBase>();
				window.FindGadgets(ref boxes, _g => _g.LayoutID?.Name == "vtext");
				Assert.Equal(channel.points.Count, boxes.Count);
				var last = Assert.IsType<TextBox>(boxes.Last());
				last.Text = "10";
				last.OnTextUpdated.Throw(last.Text);

				Assert.Equal(10f, channel.points.Last().y);
				Assert.Equal(5f, channel.adapter<GMAnimCurveChannelAdapter>().GetGraphValue(0.5f), 3);
				window.Close(eWindowCloseReason.Cancel);
			}, ("AnimCurveEditor", "AnimCurveEditor"), ("Alice", "Alice"));
		}

		// A right click on a Bezier curve's graph opens the curve library, which lists the curve
		// types with the curve's own selected.
		[Fact]
		public void ARightClickOnABezierCurvesGraphOpensTheCurveLibrary()
		{
			using var desk = new GuiDesk();
			EditorPlugin.Run(() =>
			{
				using var project = new IdeProject();
				SolbeTec.Tests.IDE.IdeSetUp.ScanResources();
				// IDE.Initialise's shortcut manager (the graph reads held hotkeys), once per process
				if (SolbeTec.KeyboardShortcuts.KeyboardShortcutManager.CurrentCombo == null)
					SolbeTec.KeyboardShortcuts.KeyboardShortcutManager.Initialize();
				// the desktop the editor opens on
				int desktop = desk.Manager.AddDesktopEmpty(0, 0, 320, 240, "curve editor", global::Core.CoreOS.Graphics.WindowState.Normal, true).DesktopId;
				int master = global::SolbeTec.IDE.MasterDesktopID;
				global::SolbeTec.IDE.MasterDesktopID = desktop;
				var curve = new GMAnimCurve { name = "curve_ease", function = eAnimCurveType.Bezier2D };
				Assert.True(project.Project.AddResourceToProject(curve, project.Project, true, true));
				object module = Command.execute("open_anim_curve_editor", (IReadOnlyList<ResourceBase>)new List<ResourceBase> { curve });
				var window = Assert.IsType<Window>(desk.Manager.ActiveWindow ?? desk.Manager.ActiveGadget?.GetParentWindow());

				// the editor's window laid out on the desktop (in the IDE its workspace tab lays it out),
				// and a right click on its graph
				desk.Manager.AddWindow(window);
				desk.Layout();
				desk.Click(window.FindGadget<PanArea>("pan_area"), eMouseButtons.Right);
				// the frame's post-layout calls, which the layouts left
				desk.Manager.PostLayout();
				var library = (GUIBase)module.GetType().GetField("m_libraryWindow", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(module);
				var types = library.FindGadget<ListBox>("list_curve_type");
				Assert.Equal(new[] { "Linear", "CentripetalCatmullRom", "Bezier2D" }.Select(_t => "ListBoxEnum_eAnimCurveType_" + _t), types.Items.Select(_i => _i.FindGadget<Label>("label").LocalisationCaption));
				Assert.Equal((int)eAnimCurveType.Bezier2D, types.GetListItemIndex(Assert.Single(types.GadgetSelections)));
				library.Destroy();
				window.Close(eWindowCloseReason.Cancel);
				desk.Manager.CloseDesktop(desktop);
				global::SolbeTec.IDE.MasterDesktopID = master;
			}, ("AnimCurveEditor", "AnimCurveEditor"), ("Alice", "Alice"));
		}
			// A channel added by the editor's Add Curve hotkey (bound to a key, as the keys page binds it) while the
		// editor is open is listed, takes a point where the mouse presses on its line, and Set Range opens its popup.
		[Fact]
		public void AChannelAddedInTheOpenEditorIsListedAndTakesAPointByMouseAndSetRangeOpensItsPopup()
		{
			using var desk = new GuiDesk();
			EditorPlugin.Run(() =>
			{
				using var project = new IdeProject();
				SolbeTec.Tests.IDE.IdeSetUp.ScanResources();
				if (KeyboardShortcutManager.CurrentCombo == null)
					KeyboardShortcutManager.Initialize();
				global::SolbeTec.IDE.MasterDesktopID = desk.Manager.AddDesktopEmpty(0, 0, 1280, 800, "curve editor", global::Core.CoreOS.Graphics.WindowState.Normal, true).DesktopId;
				// a rising channel from 0 to 1
				var curve = new GMAnimCurve { name = "curve_rise", function = eAnimCurveType.Linear };
				var rising = new GMAnimCurveChannel { name = "rise", points = new ResourceList<CurvePoint> { new CurvePoint(0, 0), new CurvePoint(1, 1) } };
				curve.AddChannel(rising);
				Assert.True(project.Project.AddResourceToProject(curve, project.Project, true, true));
				object module = Command.execute("open_anim_curve_editor", (IReadOnlyList<ResourceBase>)new List<ResourceBase> { curve });
				var window = Assert.IsType<Window>(desk.Manager.ActiveWindow ?? desk.Manager.ActiveGadget?.GetParentWindow());
				desk.Manager.AddWindow(window);
				Frame(desk);
				var pan = window.FindGadget<PanArea>("pan_area");
				Click(desk, pan, 0.25f, 0.1f);

				// Add Curve bound to F7 and pressed with the graph in focus: the new (flat) channel is listed
				var hotkey = KeyboardShortcutManager.GetHotkeyByName("Add Curve");
				KeyboardShortcutManager.RemapHotkey(hotkey, new HotkeyCombo(Key.F7, KeyModifiers.None));
				try
				{
					KeyboardShortcutManager.ClearState();
					KeyboardShortcutManager.KeyDown(Key.F7, KeyModifiers.None, false);
					KeyboardShortcutManager.ExecuteShortcut(desk.Manager.ActiveGadget, Key.F7, KeyModifiers.None);
					KeyboardShortcutManager.KeyUp(Key.F7, KeyModifiers.None);
				}
				finally
				{
					KeyboardShortcutManager.RemapHotkey(hotkey, null);
				}
				Frame(desk);
				var added = Assert.Single(curve.channels.Where(_c => _c != rising));
				var items = new List<GUIBase>();
				window.FindGadgets(ref items, _g => _g.GetType().Name == "ChannelItem");
				Assert.Contains(added.name, items.Select(_i => _i.FindGadget<Label>("name_label", true)?.Caption));

				// the mouse over the new channel's line at x 0.75 (where the rising one is at 0.75) and pressed there
				Click(desk, pan, 0.75f, 0f, module);
				Assert.Equal(3, added.points.Count);
				Assert.Equal(0.75f, added.points[1].x, 2);
				Assert.Equal(2, rising.points.Count);

				// Set Range's button opens the range popup
				var range = window.FindGadget<Button>("range_button");
				Click(desk, range, 0.5f, 0.5f);
				Assert.Contains(desk.Manager.GetDesktopDetails(WindowManager.CurrentDesktopID).WindowList.Concat(desk.Manager.GetDesktopDetails(WindowManager.CurrentDesktopID).OnTopWindowList), _w => _w.FindGadget("upper_text", true) != null);
				window.Close(eWindowCloseReason.Cancel);
			}, ("AnimCurveEditor", "AnimCurveEditor"), ("Alice", "Alice"));
		}

		// A curve selected for inspection shows its channels in the inspector (made as the IDE makes it), and a click on
		// the inspector's add button adds a channel to the curve.
		[Fact]
		public void TheInspectorsAddButtonAddsAChannelToTheSelectedCurve()
		{
			using var desk = new GuiDesk();
			EditorPlugin.Run(() =>
			{
				using var project = new IdeProject();
				global::SolbeTec.IDE.MasterDesktopID = desk.Manager.AddDesktopEmpty(0, 0, 1280, 800, "inspector", global::Core.CoreOS.Graphics.WindowState.Normal, true).DesktopId;
				var curve = new GMAnimCurve { name = "curve_fade", function = eAnimCurveType.Linear };
				Assert.True(project.Project.AddResourceToProject(curve, project.Project, true, true));
				int channels = curve.channels.Count;
				using var gadgets = SolbeTec.Tests.MiscPlugins.MarketplaceTests.RegisterPluginGadgets();
				SolbeTec.Inspector.InspectorLayout.Initialise();
				var module = new SolbeTec.Plugins.MiscPlugins.Inspector.InspectorModule();
				// the selection an earlier test left, dropped as the IDE drops it when a project closes
				var dropSelection = typeof(SolbeTec.Inspector.InspectorManager).GetMethod("OnProjectClosed", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
				try
				{
					dropSelection.Invoke(null, null);
					module.Initialise(new ModulePackage(new WindowInterface(desk.Manager, module), null));
					SolbeTec.Inspector.InspectorManager.InspectSingle(curve);
					// (the rows' heights, set in one layout pass, place them in the next)
					Frame(desk);
					Frame(desk);
					Click(desk, module.m_inspectorPanel.FindGadget<Button>("btn_add_curve", true), 0.5f, 0.5f);

					Assert.Equal(channels + 1, curve.channels.Count);
				}
				finally
				{
					module.Dispose();
					dropSelection.Invoke(null, null);
				}
			}, ("AnimCurveEditor", "AnimCurveEditor"), ("Alice", "Alice"));
		}

		// A click on a preset of the curve library (opened by a right click on a Bezier curve's line) puts the preset
		// between the segment's points.
		[Fact]
		public void AClickOnALibraryPresetPutsItOnTheCurvesSegment()
		{
			using var desk = new GuiDesk();
			EditorPlugin.Run(() =>
			{
				using var project = new IdeProject();
				SolbeTec.Tests.IDE.IdeSetUp.ScanResources();
				if (KeyboardShortcutManager.CurrentCombo == null)
					KeyboardShortcutManager.Initialize();
				global::SolbeTec.IDE.MasterDesktopID = desk.Manager.AddDesktopEmpty(0, 0, 1280, 800, "curve editor", global::Core.CoreOS.Graphics.WindowState.Normal, true).DesktopId;
				// the library the editor reads beside the program, one preset through (0.5, 0.9)
				System.IO.File.WriteAllText("animcurve_library.json", "{\"curves\":[{\"name\":\"rise\",\"points\":[{\"x\":0,\"y\":0},{\"x\":0.5,\"y\":0.9},{\"x\":1,\"y\":1}]}]}");
				var curve = new GMAnimCurve { name = "curve_lib", function = eAnimCurveType.Bezier2D };
				var rising = new GMAnimCurveChannel { name = "rise", points = new ResourceList<CurvePoint> { new CurvePoint(0, 0), new CurvePoint(1, 1) } };
				curve.AddChannel(rising);
				Assert.True(project.Project.AddResourceToProject(curve, project.Project, true, true));
				object module = Command.execute("open_anim_curve_editor", (IReadOnlyList<ResourceBase>)new List<ResourceBase> { curve });
				var window = Assert.IsType<Window>(desk.Manager.ActiveWindow ?? desk.Manager.ActiveGadget?.GetParentWindow());
				desk.Manager.AddWindow(window);
				Frame(desk);
				Click(desk, window.FindGadget<PanArea>("pan_area"), 0.5f, 0.5f, module, eMouseButtons.Right);
				var library = (GUIBase)module.GetType().GetField("m_libraryWindow", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(module);
				Frame(desk);

				Click(desk, library.FindGadget<ListBox>("list_presets").Items.Last(), 0.5f, 0.5f);
				Assert.Equal(new[] { 0f, 0.5f, 1f }, rising.points.Select(_p => _p.x));
				Assert.Equal(0.9f, rising.points[1].y, 3);
				library.Destroy();
				window.Close(eWindowCloseReason.Cancel);
				System.IO.File.Delete("animcurve_library.json");
			}, ("AnimCurveEditor", "AnimCurveEditor"), ("Alice", "Alice"));
		}

		// A click on a channel's trash button, confirmed in its dialog, deletes the channel.
		[Fact]
		public void AChannelsTrashButtonConfirmedDeletesTheChannel()
		{
			using var desk = new GuiDesk();
			EditorPlugin.Run(() =>
			{
				using var project = new IdeProject();
				SolbeTec.Tests.IDE.IdeSetUp.ScanResources();
				global::SolbeTec.IDE.MasterDesktopID = desk.Manager.AddDesktopEmpty(0, 0, 1280, 800, "curve editor", global::Core.CoreOS.Graphics.WindowState.Normal, true).DesktopId;
				var curve = new GMAnimCurve { name = "curve_two", function = eAnimCurveType.Linear };
				var kept = new GMAnimCurveChannel { name = "a", points = new ResourceList<CurvePoint> { new CurvePoint(0, 0), new CurvePoint(1, 1) } };
				var trashed = new GMAnimCurveChannel { name = "b", points = new ResourceList<CurvePoint> { new CurvePoint(0, 1), new CurvePoint(1, 0) } };
				curve.AddChannel(kept);
				curve.AddChannel(trashed);
				Assert.True(project.Project.AddResourceToProject(curve, project.Project, true, true));
				Command.execute("open_anim_curve_editor", (IReadOnlyList<ResourceBase>)new List<ResourceBase> { curve });
				var window = Assert.IsType<Window>(desk.Manager.ActiveWindow ?? desk.Manager.ActiveGadget?.GetParentWindow());
				desk.Manager.AddWindow(window);
				// (the rows' heights, set in one layout pass, place them in the next)
				Frame(desk);
				Frame(desk);
				var items = new List<GUIBase>();
				window.FindGadgets(ref items, _g => _g.GetType().Name == "ChannelItem");
				Click(desk, items.Single(_i => _i.FindGadget<Label>("name_label", true).Caption == "b").FindGadget<Button>("trash_button", true), 0.5f, 0.5f);
				// (the dialog laid out in a frame) its OK
				Frame(desk);
				Click(desk, SpriteEditorTests.Top<ConfirmDialog>(desk).Button_Yes, 0.5f, 0.5f);

				Assert.Equal(new[] { kept }, curve.channels);
				window.Close(eWindowCloseReason.Cancel);
			}, ("AnimCurveEditor", "AnimCurveEditor"), ("Alice", "Alice"));
		}

		// A click on the graph toolbar's add curve button adds a channel to the curve.
		[Fact]
		public void AClickOnTheToolbarsAddCurveButtonAddsAChannel()
		{
			using var desk = new GuiDesk();
			EditorPlugin.Run(() =>
			{
				using var project = new IdeProject();
				SolbeTec.Tests.IDE.IdeSetUp.ScanResources();
				global::SolbeTec.IDE.MasterDesktopID = desk.Manager.AddDesktopEmpty(0, 0, 1280, 800, "curve editor", global::Core.CoreOS.Graphics.WindowState.Normal, true).DesktopId;
				var curve = new GMAnimCurve { name = "curve_add", function = eAnimCurveType.Linear };
				curve.AddChannel(new GMAnimCurveChannel { name = "rise", points = new ResourceList<CurvePoint> { new CurvePoint(0, 0), new CurvePoint(1, 1) } });
				Assert.True(project.Project.AddResourceToProject(curve, project.Project, true, true));
				Command.execute("open_anim_curve_editor", (IReadOnlyList<ResourceBase>)new List<ResourceBase> { curve });
				var window = Assert.IsType<Window>(desk.Manager.ActiveWindow ?? desk.Manager.ActiveGadget?.GetParentWindow());
				desk.Manager.AddWindow(window);
				Frame(desk);
				// (the window's frame, laid out in one pass, places its content in the next)
				Frame(desk);
				Click(desk, window.FindGadget<Button>("add_curve", true), 0.5f, 0.5f);

				Assert.Equal(2, curve.channels.Count);
				window.Close(eWindowCloseReason.Cancel);
			}, ("AnimCurveEditor", "AnimCurveEditor"), ("Alice", "Alice"));
		}

		// A click on a new curve's last point box (each point a row under the channel's) puts the focus in that box.
		[Fact]
		public void AClickOnTheLastPointsBoxFocusesIt()
		{
			using var desk = new GuiDesk();
			EditorPlugin.Run(() =>
			{
				using var project = new IdeProject();
				SolbeTec.Tests.IDE.IdeSetUp.ScanResources();
				if (KeyboardShortcutManager.CurrentCombo == null)
					KeyboardShortcutManager.Initialize();
				global::SolbeTec.IDE.MasterDesktopID = desk.Manager.AddDesktopEmpty(0, 0, 1280, 800, "curve editor", global::Core.CoreOS.Graphics.WindowState.Normal, true).DesktopId;
				var curve = new GMAnimCurve { name = "curve_pts", function = eAnimCurveType.Linear };
				Assert.True(project.Project.AddResourceToProject(curve, project.Project, true, true));
				Command.execute("open_anim_curve_editor", (IReadOnlyList<ResourceBase>)new List<ResourceBase> { curve });
				var window = Assert.IsType<Window>(desk.Manager.ActiveWindow ?? desk.Manager.ActiveGadget?.GetParentWindow());
				desk.Manager.AddWindow(window);
				Frame(desk);
				Frame(desk);
				var boxes = new List<GUIBase>();
				window.FindGadgets(ref boxes, _g => _g.LayoutID?.Name == "vtext");
				Assert.Equal(2, boxes.Count);
				Click(desk, boxes.Last(), 0.5f, 0.5f);

				Assert.Same(boxes.Last(), desk.Manager.ActiveGadget);
				window.Close(eWindowCloseReason.Cancel);
			}, ("AnimCurveEditor", "AnimCurveEditor"), ("Alice", "Alice"));
		}

		private static void Frame(GuiDesk _desk)
		{
			_desk.Manager.UpdateLayout(1280, 800);
			_desk.Manager.PostLayout();
		}

		// a move to, press and release at a point of _gadget: a fraction of its content, or with _module the graph
		// point (x, y) of the curve editor's graph
		private static void Click(GuiDesk _desk, GUIBase _gadget, float _x, float _y, object _module = null, eMouseButtons _button = eMouseButtons.Left)
		{
			rect r = _gadget.AbsoluteContentRect;
			int x = (int)(r.x + r.w * _x), y = (int)(r.y + r.h * _y);
			if (_module != null)
			{
				var args = new object[] { _x, _y, 0f, 0f };
				_module.GetType().GetMethod("CurveToGraph", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(_module, args);
				x = (int)(r.x + (float)args[2] - _gadget.RelativeContentRect.x);
				y = (int)(r.y + (float)args[3] - _gadget.RelativeContentRect.y);
			}
			foreach (var buttons in new[] { eMouseButtons.None, _button, eMouseButtons.None })
			{
				_desk.Manager.HandleMouse(x, y, buttons);
				Frame(_desk);
			}
		}
	}
}
