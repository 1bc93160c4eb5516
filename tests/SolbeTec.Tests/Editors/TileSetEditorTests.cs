using System.Collections.Generic;
using Core.CoreOS.Input;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.GUI.Gadgets.Resources;
using SolbeTec.Tests.GoTo;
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

		// Opened as the asset browser opens a tile set (its default editor command, no window named), the
		// editor shows its properties with the sprite selector; 0 typed as the tile width is clamped to the
		// model's range.
		[Fact]
		public void TheEditorOpenedFromTheAssetBrowserShowsItsPropertiesAndKeepsTheTileWidthInRange()
		{
			using var desk = new GuiDesk();
			EditorPlugin.Run(() =>
			{
				using var project = new IdeProject(_tileSet: true);
				SolbeTec.Tests.IDE.IdeSetUp.ScanResources();
				if (SolbeTec.KeyboardShortcuts.KeyboardShortcutManager.CurrentCombo == null)
					SolbeTec.KeyboardShortcuts.KeyboardShortcutManager.Initialize();
				var tileSet = (GMTileSet)project.Project.FindResourceByName("ts_tiles");
				// the texture group rows' layout, which the skin keeps with the sprite editor's
				string items = System.IO.Path.Combine(SolbeTec.Tests.CorePluginsTests.PluginManagerLoadTests.IdeOutput, "Plugins", "Skin", "Dark", "Layouts", "ImageEditor.xml");
				SolbeTec.GUI.Layout.LayoutManager.RegisterLayoutFile(items);

				// (ResourcesHelper.OpenResourceEditors' call of the tile set's editor command)
				Command.execute("open_tileset_editor", new List<ResourceBase> { tileSet }, null, null, null);
				// the editor's properties window, opened with it: its button brings it to the front
				var main = Assert.IsType<Window>(desk.Manager.ActiveWindow);
				desk.Manager.AddWindow(main);
				desk.Layout();
				desk.Click(main.FindGadget<Button>("tileset_properties", true));
				var window = Assert.IsType<Window>(desk.Manager.ActiveWindow);
				Assert.NotNull(window.FindGadget<ResourceButton>("sprite_select_button", true));
				var width = window.FindGadget<NumericTextBox>("tile_width", true);

				desk.Manager.AddWindow(window);
				window.Left = window.Top = GUIMeasurement.NativePixels(0);
				desk.Layout();
				// a frame's post-input before the typing: what an earlier test's editor queued for it (a focus) runs now
				desk.Manager.PostInput();
				desk.Click(width);
				SdlKeys.Press(Key.A, Scancode.A, KeyModifiers.LeftControl);
				SdlKeys.Type("0");
				desk.Manager.PostInput();
				SdlKeys.Press(Key.Enter, Scancode.Return);

				Assert.Equal(1, tileSet.tileWidth);
				window.Close(eWindowCloseReason.Cancel);
				SolbeTec.GUI.Layout.LayoutManager.UnregisterLayoutFile(items);
			});
		}
	}
}
