using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using Xunit;

namespace SolbeTec.Tests.GUI
{
	/// <summary>Gadgets built from a layout's XML, found by their layout ids and placed by a layout pass.</summary>
	[Collection("CoreOS SDL")]
	public class GadgetLayoutTests
	{
		private const string Layouts =
			"<Layout layout_name='GuiTest_Buttons'>" +
			"<StackPanel layout_id='column' left='10px' top='20px' right='10px' spacing='5px' resize_mode='ResizeHeight'>" +
			"<ChildGadgets><Button layout_id='ok' width='80px' height='30px'/><Button layout_id='wide' width='50%' height='30px'/></ChildGadgets>" +
			"</StackPanel>" +
			"</Layout>";

		[Fact]
		public void LayoutFromXmlBuildsNamedGadgets()
		{
			using var desk = new GuiDesk();
			desk.RegisterLayouts(Layouts);

			var gadgets = LayoutManager.CreateLayout("GuiTest_Buttons");

			var column = Assert.IsType<StackPanel>(Assert.Single(gadgets));
			Assert.Equal("column", column.LayoutID.Name);
			Assert.IsType<Button>(column.FindGadget("ok"));
			Assert.Same(column.StackedGadgets[1], column.FindGadget("wide"));
			Assert.Null(column.FindGadget("missing"));
			Assert.Null(LayoutManager.CreateLayout("GuiTest_NoSuchLayout"));
		}

		[Fact]
		public void LayoutPassPlacesGadgetsForTheWindowSize()
		{
			using var desk = new GuiDesk();
			desk.RegisterLayouts(Layouts);
			var column = (StackPanel)LayoutManager.CreateLayout("GuiTest_Buttons").Single();
			desk.Window(column, 300, 200);
			// the next frame: the panel takes the height of its stack
			desk.Layout();

			rect ok = column.FindGadget("ok").AbsoluteContentRect;
			rect wide = column.FindGadget("wide").AbsoluteContentRect;
			// the panel is 280 wide (anchored 10 in from each side); a gadget with no side anchor is centred in it
			Assert.Equal((110f, 20f, 80f, 30f), (ok.x, ok.y, ok.w, ok.h));
			// stacked under the first after the spacing, half the panel wide
			Assert.Equal((80f, 55f, 140f), (wide.x, wide.y, wide.w));
			Assert.Equal(65f, column.AbsoluteContentRect.h);
		}

		[Fact]
		public void ALayoutNamingAnotherTakesInItsGadgets()
		{
			using var desk = new GuiDesk();
			desk.RegisterLayouts(Layouts +
				"<Layout layout_name='GuiTest_Dialog'><StackPanel layout_id='dialog'>" +
				"<ChildGadgets><Label layout_id='title' caption='Title'/><Layout layout_name='GuiTest_Buttons'/></ChildGadgets>" +
				"</StackPanel></Layout>");

			var dialog = (StackPanel)LayoutManager.CreateLayout("GuiTest_Dialog").Single();

			Assert.Equal(new[] { "title", "column" }, dialog.StackedGadgets.Select(_g => _g.LayoutID.Name));
			Assert.IsType<Button>(dialog.FindGadget("ok"));
			// the dialog remembers the layout it took in (so saving it writes the reference back)
			Assert.Equal("GuiTest_Buttons", Assert.Single(dialog.SubLayouts).LayoutID.Name);
		}

		[Fact]
		public void AnEmptyGridLayoutSavedReadsBackEmpty()
		{
			// as a snappable container saves its rows and reads them back
			string saved = GridLayout.ArrayToString(new GridLayout[0]);

			Assert.Empty(GridLayout.StyleStringToArray(saved));
		}

		[Fact]
		public void AnAnimatedImageStyleWithoutASizeLeavesTheImageStill()
		{
			using var desk = new GuiDesk();
			string file = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "guitest_anim_" + System.Guid.NewGuid().ToString("N") + ".json");
			System.IO.File.WriteAllText(file, "{ \"guitest_anim\": { \"animated_image\": { \"image\": \"strip.png\", \"row\": 4, \"total\": 4 } } }");
			try
			{
				SolbeTec.GUI.Styles.StyleManager.Load(file).wait();
				var image = new Image();

				SolbeTec.GUI.Styles.StyleManager.Set(image, "guitest_anim");

				// no frame size: not a strip to animate
				Assert.Null(image.AnimatedImagePath);
			}
			finally
			{
				SolbeTec.GUI.Styles.StyleManager.Unload(file).wait();
				System.IO.File.Delete(file);
			}
		}
	}
}
