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
	}
}
