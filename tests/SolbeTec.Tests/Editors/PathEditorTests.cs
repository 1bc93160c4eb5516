using System;
using Core.CoreOS.Input;
using SolbeTec.Core.Utils;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins;
using SolbeTec.Plugins.CommonPluginFunctionality;
using SolbeTec.Resources;
using SolbeTec.Tests.GUI;
using Xunit;

namespace SolbeTec.Tests.Editors
{
	/// <summary>
	/// The path editor plugin loaded by the plugin manager, opened on a path by its create command,
	/// and its path edited through the editor's commands.
	/// </summary>
	[Collection("CoreOS SDL")]
	public class PathEditorTests
	{
		[Fact]
		public void PointsEditedInThePathEditorChangeThePath()
		{
			using var desk = new GuiDesk();
			EditorPlugin.Run(() =>
			{
				var path = new GMPath { name = "path_edited" };
				path.points = new ResourceList<PathPoint> { new PathPoint(0, 0, 100), new PathPoint(64, 0, 50), new PathPoint(64, 32, 100) };

				var module = Command.execute("open_path_editor", (IReadOnlyList<ResourceBase>)new List<ResourceBase> { path });
				Assert.IsAssignableFrom<IPathEditorModule>(module);
				var window = Assert.IsType<Window>(desk.Manager.ActiveWindow ?? desk.Manager.ActiveGadget?.GetParentWindow());
				var found = new List<GUIBase>();
				window.FindGadgets(typeof(PathSplineEditor), found);
				var spline = Assert.IsType<PathSplineEditor>(Assert.Single(found));

				List<GUIBase> XBoxes()
				{
					var boxes = new List<GUIBase>();
					window.FindGadgets(ref boxes, _g => _g.LayoutID?.Name == "pointitem_editable_x");
					return boxes;
				}
				var kept = XBoxes();
				spline.SelectPoint(1);
				Command.execute("delete_points");
				Assert.Equal(new[] { (0f, 0f), (64f, 32f) }, path.points.Select(_p => (_p.x, _p.y)));
				// the first point keeps its row (an edit in it is not lost)
				Assert.Same(kept[0], XBoxes()[0]);

				Command.execute("mirror_path");
				Assert.Equal(new[] { 64f, 0f }, path.points.Select(_p => _p.x));
				window.Close(eWindowCloseReason.Cancel);
			});
		}
			// Two quick left clicks far apart on the path's canvas add a point at each (not the second taken as a
		// double click, which scrolls the view to it).
		[Fact]
		public void TwoQuickClicksFarApartOnTheCanvasAddTwoPointsWhereTheyWereClicked()
		{
			using var desk = new GuiDesk();
			EditorPlugin.Run(() =>
			{
				// IDE.Initialise's shortcut manager (the canvas reads held hotkeys), once per process
				if (SolbeTec.KeyboardShortcuts.KeyboardShortcutManager.CurrentCombo == null)
					SolbeTec.KeyboardShortcuts.KeyboardShortcutManager.Initialize();
				global::SolbeTec.IDE.MasterDesktopID = desk.Manager.AddDesktopEmpty(0, 0, 1280, 800, "path editor", global::Core.CoreOS.Graphics.WindowState.Normal, true).DesktopId;
				var path = new GMPath { name = "path_clicked" };
				Command.execute("open_path_editor", (IReadOnlyList<ResourceBase>)new List<ResourceBase> { path });
				var window = Assert.IsType<Window>(desk.Manager.ActiveWindow ?? desk.Manager.ActiveGadget?.GetParentWindow());
				// the editor's window on the desktop (in the IDE its workspace tab lays it out)
				desk.Manager.AddWindow(window);
				desk.Manager.UpdateLayout(1280, 800);
				var found = new List<GUIBase>();
				window.FindGadgets(typeof(PathSplineEditor), found);
				var spline = Assert.IsType<PathSplineEditor>(Assert.Single(found));
				rect r = spline.AbsoluteContentRect;

				var clicked = new List<(float, float)>();
				foreach (var (x, y) in new[] { (r.x + 60, r.y + 60), (r.x + 260, r.y + 60) })
				{
					spline.Layout.ConvertScreenPositionToRelative(x, y, out float rx, out float ry);
					spline.Layout.ConvertRelativePositionToChildSpace(rx, ry, out float cx, out float cy);
					clicked.Add((cx, cy));
					foreach (var buttons in new[] { eMouseButtons.None, eMouseButtons.Left, eMouseButtons.None })
						desk.Manager.HandleMouse((int)x, (int)y, buttons);
				}

				Assert.Equal(2, path.points.Count);
				for (int i = 0; i < 2; i++)
				{
					Assert.InRange(path.points[i].x, clicked[i].Item1 - 16, clicked[i].Item1 + 16);
					Assert.InRange(path.points[i].y, clicked[i].Item2 - 16, clicked[i].Item2 + 16);
				}
				window.Close(eWindowCloseReason.Cancel);
			});
		}

		/// <summary>_path opened in the editor, its window on a desktop of the IDE's size, after the frames it settles over; its canvas.</summary>
		private static (Window, PathSplineEditor) OnDesktop(GuiDesk _desk, GMPath _path)
		{
			if (SolbeTec.KeyboardShortcuts.KeyboardShortcutManager.CurrentCombo == null)
				SolbeTec.KeyboardShortcuts.KeyboardShortcutManager.Initialize();
			global::SolbeTec.IDE.MasterDesktopID = _desk.Manager.AddDesktopEmpty(0, 0, 1280, 800, "path editor", global::Core.CoreOS.Graphics.WindowState.Normal, true).DesktopId;
			Command.execute("open_path_editor", (IReadOnlyList<ResourceBase>)new List<ResourceBase> { _path });
			var window = Assert.IsType<Window>(_desk.Manager.ActiveWindow ?? _desk.Manager.ActiveGadget?.GetParentWindow());
			_desk.Manager.AddWindow(window);
			var found = new List<GUIBase>();
			window.FindGadgets(typeof(PathSplineEditor), found);
			var watch = System.Diagnostics.Stopwatch.StartNew();
			while (watch.ElapsedMilliseconds < 500)
				Frame(_desk);
			return (window, Assert.IsType<PathSplineEditor>(Assert.Single(found)));
		}

		/// <summary>A frame of the IDE's loop: queued work, pre-process, post-input, layout, post-layout.</summary>
		private static void Frame(GuiDesk _desk)
		{
			_desk.Manager.Tick();
			_desk.Manager.PreProcess(TimeSpan.FromMilliseconds(16));
			_desk.Manager.PostInput();
			_desk.Manager.UpdateLayout(1280, 800);
			_desk.Manager.PostLayout();
		}

		/// <summary>A press and release of the left button near the top left of _gadget, a frame after each.</summary>
		private static void Click(GuiDesk _desk, GUIBase _gadget)
		{
			foreach (var buttons in new[] { eMouseButtons.None, eMouseButtons.Left, eMouseButtons.None })
			{
				rect r = _gadget.AbsoluteContentRect;
				_desk.Manager.HandleMouse((int)r.x + 4, (int)r.y + 4, buttons);
				Frame(_desk);
			}
		}

		// The zoom widget's zoom-in button on the path's canvas, clicked, zooms the canvas in (its
		// buttons stand in a row within the widget).
		[Fact]
		public void TheZoomWidgetsZoomInButtonClickedZoomsThePathsCanvasIn()
		{
			using var desk = new GuiDesk();
			EditorPlugin.Run(() =>
			{
				var (window, spline) = OnDesktop(desk, new GMPath { name = "path_zoomed" });
				float zoom = spline.Zoom;
				Click(desk, spline.ZoomWidget.ZoomInButton);
				Assert.True(spline.Zoom > zoom, $"{zoom} -> {spline.Zoom}");
				window.Close(eWindowCloseReason.Cancel);
			});
		}

		// The grid settings, opened from the zoom widget's grid drop-down: a width typed into them
		// (clicked, typed, Enter) is the canvas's grid width.
		[Fact]
		public void AGridWidthTypedIntoTheGridSettingsIsThePathCanvasGrid()
		{
			using var desk = new GuiDesk();
			EditorPlugin.Run(() =>
			{
				var (window, spline) = OnDesktop(desk, new GMPath { name = "path_grid" });
				Click(desk, (GUIBase)spline.ZoomWidget.GridToggleButton.Tag);
				Click(desk, spline.ZoomWidget.GridSettingsGadget.GridSizeX);
				SdlKeys.Press(Key.A, Scancode.A, KeyModifiers.LeftControl);
				SdlKeys.Type("16");
				Frame(desk);
				SdlKeys.Press(Key.Enter, Scancode.Return);
				Frame(desk);
				Assert.Equal(16, spline.GridX);
				window.Close(eWindowCloseReason.Cancel);
			});
		}
	}
}
