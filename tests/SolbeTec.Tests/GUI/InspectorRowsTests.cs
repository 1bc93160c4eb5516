using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Inspector;
using SolbeTec.Inspector;
using Xunit;

namespace SolbeTec.Tests.GUI
{
	/// <summary>The inspector's rows, made from the [Inspectable] members of the object it shows.</summary>
	[Collection("CoreOS SDL")]
	public class InspectorRowsTests
	{
		public class Lamp
		{
			[Inspectable("Lamp_On")]
			public bool On { get; set; } = true;

			[Inspectable("Lamp_Caption")]
			public string Caption { get; set; } = "desk";

			public int Hidden { get; set; }
		}

		[Fact]
		public void InspectorBuildsARowPerInspectableMemberBoundToIt()
		{
			using var desk = new GuiDesk();
			// the skin's layout for a boolean member (there is none here for a string)
			desk.RegisterLayouts("<Layout layout_name='Inspector_Boolean'><InspectorCheckbox bind_inspector='true'/></Layout>");
			InspectorLayout.Initialise();
			var lamp = new Lamp();
			var rows = new StackPanel();

			InspectorLayout.GenerateChildLayout(lamp, rows, null);

			Assert.Equal(2, rows.StackedGadgets.Count);
			var on = Assert.IsType<InspectorCheckbox>(rows.StackedGadgets[0]);
			Assert.True(on.Checked);
			// a member whose type has no layout gets the error row
			Assert.IsType<ErrorInspectorPanel>(rows.StackedGadgets[1]);

			// the row follows the member it shows when the inspector refreshes
			lamp.On = false;
			InspectorManager.UpdateInspector();
			desk.Manager.PostInput();
			Assert.False(on.Checked);
		}

		public class Label
		{
			[Inspectable("Label_Anchor", CustomLayout = "Test_Anchor")]
			public SolbeTec.Resources.eOrigin Anchor { get; set; }
		}

		[Fact]
		public void AnAnchorRowGetsItsOwnLookBackOnceTheSelectedItemsAgreeAgain()
		{
			using var desk = new GuiDesk();
			// the skin's layout for a UI item's anchor
			desk.RegisterLayouts("<Layout layout_name='Test_Anchor'><LabeledInspectorPanel left='0px' right='0px' height='72dpi_px'><InspectorUIAnchor width='72dpi_px' height='72dpi_px' bind_inspector='true'/></LabeledInspectorPanel></Layout>");
			InspectorLayout.Initialise();
			var first = new Label();
			var second = new Label { Anchor = SolbeTec.Resources.eOrigin.BottomRight };
			var rows = new StackPanel();
			InspectorLayout.GenerateChildLayout(first, rows, null);
			var found = new System.Collections.Generic.List<SolbeTec.GUI.GUIBase>();
			rows.FindGadgets(ref found, _g => _g is SolbeTec.GUI.Gadgets.Inspector.RoomUI.InspectorUIAnchor);
			var anchor = Assert.Single(found);
			string own = anchor.StyleName;

			// both items selected: their anchors differ, then the second is set to the first's
			InspectorLayout.Coalesce(rows, new object[] { second });
			Assert.Equal("button_inspector_differing", anchor.StyleName);
			second.Anchor = first.Anchor;
			InspectorManager.UpdateInspector();
			desk.Manager.PostInput();
			Assert.Equal(own, anchor.StyleName);
		}
	}
}
