using System.Collections.Generic;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.Tests.GUI;
using Xunit;

namespace SolbeTec.Tests.Editors
{
	/// <summary>
	/// The tile-set editor plugin loaded by the plugin manager, opened on a tile set's animation
	/// window by its create command, and an animation made there as the window's gadgets make it.
	/// </summary>
	[Collection("CoreOS SDL")]
	public class TileSetEditorTests
	{
		[Fact]
		public void AnAnimationMadeInTheEditorIsAddedToTheTileSet()
		{
			using var desk = new GuiDesk();
			EditorPlugin.Run(() =>
			{
				var tileSet = new GMTileSet { name = "ts_edited", tile_count = 16 };

				Command.execute("open_tileset_editor", (IReadOnlyList<ResourceBase>)new List<ResourceBase> { tileSet }, null, null, "Animation");
				var window = Assert.IsType<Window>(desk.Manager.ActiveWindow ?? desk.Manager.ActiveGadget?.GetParentWindow());
				// the plugin's own types live in its load context: reached by name
				dynamic animations = window.FindGadget("animation_panel");

				// the add button, then a frame count picked in the new entry, then two tiles clicked
				animations.AddNewAnimation();
				ComboBox frameCount = animations.SelectedAnim.FramesComboBox;
				frameCount.ValueFromString("2");
				frameCount.OnValueChanged.Throw("2");
				animations.MouseUpTile(3u);
				animations.MouseUpTile(5u);

				var animation = Assert.Single(tileSet.tileAnimationFrames);
				Assert.Equal(new uint[] { 3, 5 }, animation.frames);
				Assert.Equal((3u, 5u, 7u), (tileSet.tileAnimation[3, 0], tileSet.tileAnimation[3, 1], tileSet.tileAnimation[7, 1]));
				window.Close(eWindowCloseReason.Cancel);
			});
		}
	}
}
