using SolbeTec.Core.Utils;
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
	}
}
