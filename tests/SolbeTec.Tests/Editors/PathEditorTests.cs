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

				spline.SelectPoint(1);
				Command.execute("delete_points");
				Assert.Equal(new[] { (0f, 0f), (64f, 32f) }, path.points.Select(_p => (_p.x, _p.y)));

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
	}
}
