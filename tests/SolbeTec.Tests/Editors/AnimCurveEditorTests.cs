using System.Collections.Generic;
using System.Linq;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.Tests.GoTo;
using SolbeTec.Tests.GUI;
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
	}
}
