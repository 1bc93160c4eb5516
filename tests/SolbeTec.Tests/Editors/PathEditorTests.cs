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
	}
}
