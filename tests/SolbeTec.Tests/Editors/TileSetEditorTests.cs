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
			/// <summary>
		/// The tile set editor opened on the test project's ts_tiles as the asset browser opens it, with the
		/// undo context the IDE gives the focused editor; _test gets its main window and the tile set.
		/// </summary>
		private static void InEditor(GuiDesk _desk, System.Action<IdeProject, Window, GMTileSet> _test)
		{
			EditorPlugin.Run(() =>
			{
				// the splash screen's "ide_loaded", on which the editor registers its tools
				SolbeTec.Graphics.DesktopPreferences.InitialisePreferences();
				Command.execute("ide_loaded");
				using var project = new IdeProject(_tileSet: true);
				var tileSet = (GMTileSet)project.Project.FindResourceByName("ts_tiles");
				string items = System.IO.Path.Combine(SolbeTec.Tests.CorePluginsTests.PluginManagerLoadTests.IdeOutput, "Plugins", "Skin", "Dark", "Layouts", "ImageEditor.xml");
				SolbeTec.GUI.Layout.LayoutManager.RegisterLayoutFile(items);
				SolbeTec.GUI.Styles.StyleManager.Load(System.IO.Path.Combine(SolbeTec.Tests.CorePluginsTests.PluginManagerLoadTests.IdeOutput, "Plugins", "Skin", "Dark", "Styles", "TileSetEditor.json")).wait();
				try
				{
					Command.execute("open_tileset_editor", new List<ResourceBase> { tileSet }, null, null, null);
					var main = Assert.IsType<Window>(_desk.Manager.ActiveWindow);
					SolbeTec.Core.Utils.UndoManager.SetContext(System.Linq.Enumerable.First(PluginManager.ResourceEditorManager.ActiveModules.Keys, _m => _m.GetType().Name == "TileSetEditorModule"));
					_desk.Manager.AddWindow(main);
					_desk.Layout();
					_test(project, main, tileSet);
				}
				finally
				{
					SolbeTec.Core.Utils.UndoManager.SetContext(null);
					SolbeTec.GUI.Layout.LayoutManager.UnregisterLayoutFile(items);
				}
			});
		}

		/// <summary>The window _button of the main window opens, on the desk, placed so that _gadget's top left is at (40, 40) of the small desk.</summary>
		private static Window OpenAt(GuiDesk _desk, Window _main, string _button, string _gadget)
		{
			_desk.Click(_main.FindGadget<Button>(_button, true));
			var window = Assert.IsType<Window>(_desk.Manager.ActiveWindow);
			Assert.NotSame(_main, window);
			_desk.Manager.AddWindow(window);
			_desk.Layout();
			Show(_desk, window, window.FindGadget<GUIBase>(_gadget, true));
			return window;
		}

		// a click held over a frame (whose mouse tick tells the gadget the button is down), once the window's layout settled
		private static void HeldClick(GuiDesk _desk, GUIBase _gadget, int _x, int _y)
		{
			for (int i = 0; i < 20; i++)
				_desk.Layout();
			int x = (int)_gadget.AbsoluteContentRect.x + _x, y = (int)_gadget.AbsoluteContentRect.y + _y;
			foreach (var buttons in new[] { SolbeTec.Core.Utils.eMouseButtons.None, SolbeTec.Core.Utils.eMouseButtons.Left, SolbeTec.Core.Utils.eMouseButtons.Left, SolbeTec.Core.Utils.eMouseButtons.None })
			{
				_desk.Manager.HandleMouse(x, y, buttons);
				_desk.Layout();
			}
			// the mouse moves on, as a user's does after a click (the auto tile tool ends its stroke's undo on the next cell)
			_desk.Manager.HandleMouse(x + 16, y + 16, SolbeTec.Core.Utils.eMouseButtons.None);
			_desk.Layout();
		}

		private static void Show(GuiDesk _desk, Window _window, GUIBase _gadget)
		{
			SolbeTec.Core.Utils.rect w = _window.AbsoluteContentRect, g = _gadget.AbsoluteContentRect;
			_window.Left = GUIMeasurement.NativePixels(w.x - g.x + 40);
			_window.Top = GUIMeasurement.NativePixels(w.y - g.y + 40);
			_desk.Layout();
		}

		// The auto tile window opened from its button: the add button makes a full set, a click on its third
		// slot picks it and a click on the second tile of the tile display puts that tile there; Ctrl+S writes
		// it into the tile set's .yy.
		[Fact]
		public void AnAutoTileSetMadeByClicksInItsWindowIsSaved()
		{
			using var desk = new GuiDesk();
			InEditor(desk, (project, main, tileSet) =>
			{
				// tiles 8 wide: the display (whose texture the desk never loads, 16 wide) holds two
				tileSet.tileWidth = 8;
				var window = OpenAt(desk, main, "tileset_autotile", "add_fullautotileset_button");
				desk.Click(window.FindGadget<Button>("add_fullautotileset_button", true));
				var set = Assert.Single(tileSet.autoTileSets);

				// (the slots are 32 pixels and a 5 pixel border apart)
				var list = window.FindGadget<StackPanel>("autotileset_list", true);
				Show(desk, window, list);
				desk.Click(list.AbsoluteContentRect.x + 2 * 37 + 16, list.AbsoluteContentRect.y + 16);
				var display = window.FindGadget<GUIBase>("tile_display_panel", true);
				Show(desk, window, display);
				desk.Click(display.AbsoluteContentRect.x + 12, display.AbsoluteContentRect.y + 4);
				Assert.Equal(new uint[] { 0, 0, 1, 0 }, set.tiles.GetRange(0, 4));

				SolbeTec.Tests.MiscPlugins.ProjectLifeCycleTests.CtrlS();
				var saved = Newtonsoft.Json.Linq.JObject.Parse(System.IO.File.ReadAllText(System.IO.Path.Combine(project.Dir, "tilesets", "ts_tiles", "ts_tiles.yy")));
				Assert.Equal(1, (int)saved["autoTileSets"][0]["tiles"][2]);
			});
		}

		// The brush builder opened from its button shows its tools' buttons under its brush settings, inside the
		// window; a click on the fill tool's picks it (the brush settings show its icon).
		[Fact]
		public void TheBrushBuildersFillToolButtonPicksTheFillTool()
		{
			using var desk = new GuiDesk();
			InEditor(desk, (project, main, tileSet) =>
			{
				var window = OpenAt(desk, main, "tileset_scratchpad", "control_panel");
				var fill = window.FindGadget<Button>("tile_fill", true);
				Assert.True(window.AbsoluteContentRect.Contains(fill.AbsoluteContentRect));

				desk.Click(fill);

				Assert.Equal("room_tool_tile_fill", window.FindGadget<Image>("tool_display", true).StyleName);
			});
		}

		// In the brush builder a click on the second tile of the tile picker picks it, and a click on the brush
		// canvas paints it there.
		[Fact]
		public void ATilePickedInTheBrushBuilderIsPaintedIntoTheBrush()
		{
			using var desk = new GuiDesk();
			InEditor(desk, (project, main, tileSet) =>
			{
				if (SolbeTec.KeyboardShortcuts.KeyboardShortcutManager.CurrentCombo == null)
					SolbeTec.KeyboardShortcuts.KeyboardShortcutManager.Initialize();
				var window = OpenAt(desk, main, "tileset_scratchpad", "tile_display_panel");
				// the frames' file system ticks until the tile set's picture is loaded
				string png = System.IO.Path.Combine(project.Dir, "sprites", "spr_tiles", "f0.png");
				Assert.True(System.Threading.SpinWait.SpinUntil(() => { SolbeTec.FileAPI.FileSystem.Tick(false); return SolbeTec.Core.Utils.ImageManager.Find(png)?.IsLoaded == true; }, 5000));
				// the second tile (16x16 tiles from the picker's top left), then the brush canvas's first cell
				HeldClick(desk, window.FindGadget<GUIBase>("tile_display_panel", true), 24, 8);
				var canvas = window.FindGadget<GUIBase>("tileset_editor_macro_page_display", true);
				Show(desk, window, canvas);
				HeldClick(desk, canvas, 8, 8);

				Assert.Equal(1u, tileSet.macroPageTiles.GetTileIndex(0, 0));
			});
		}

		// In the brush builder, a brush size of 35 (its slider dragged there), then a 16-tile-wide brush dragged out in the
		// tile picker: the larger brush allows at most 32 (512 tiles across), so the size box, the slider and the brush take 32.
		[Fact]
		public void AWiderBrushPickedInTheBrushBuilderBringsTheBrushSizeWithinItsNewMaximum()
		{
			using var desk = new GuiDesk();
			InEditor(desk, (project, main, tileSet) =>
			{
				if (SolbeTec.KeyboardShortcuts.KeyboardShortcutManager.CurrentCombo == null)
					SolbeTec.KeyboardShortcuts.KeyboardShortcutManager.Initialize();
				// tiles 2 wide: the 32-wide picture holds sixteen in a row
				tileSet.tileWidth = 2;
				var window = OpenAt(desk, main, "tileset_scratchpad", "tile_display_panel");
				string png = System.IO.Path.Combine(project.Dir, "sprites", "spr_tiles", "f0.png");
				Assert.True(System.Threading.SpinWait.SpinUntil(() => { SolbeTec.FileAPI.FileSystem.Tick(false); return SolbeTec.Core.Utils.ImageManager.Find(png)?.IsLoaded == true; }, 5000));
				var box = window.FindGadget<NumericTextBox>("brush_size_textbox", true);
				var slider = window.FindGadget<Slider>("brush_size_slider", true);
				var found = new List<GUIBase>();
				window.FindGadgets(ref found, _g => _g.GetType().Name == "TileSetEditor_TileEditing_BrushSettings");
				dynamic settings = Assert.Single(found);
				slider.SliderValue = 35;
				Assert.Equal(35, (int)settings.EditingTool.BrushSize);

				// a drag from the first tile to the sixteenth
				var display = window.FindGadget<GUIBase>("tile_display_panel", true);
				for (int i = 0; i < 20; i++)
					desk.Layout();
				int x = (int)display.AbsoluteContentRect.x, y = (int)display.AbsoluteContentRect.y + 8;
				foreach (var (mx, buttons) in new[] { (x + 1, SolbeTec.Core.Utils.eMouseButtons.None), (x + 1, SolbeTec.Core.Utils.eMouseButtons.Left), (x + 16, SolbeTec.Core.Utils.eMouseButtons.Left), (x + 31, SolbeTec.Core.Utils.eMouseButtons.Left), (x + 31, SolbeTec.Core.Utils.eMouseButtons.None) })
				{
					desk.Manager.HandleMouse(mx, y, buttons);
					desk.Layout();
				}
				Assert.Equal(16, (int)settings.EditingTool.BrushSelection.Width);

				Assert.Equal(32f, box.MaxValue);
				Assert.Equal(32f, box.Value);
				Assert.Equal(32f, slider.SliderValue);
				Assert.Equal(32, (int)settings.EditingTool.BrushSize);
			});
		}

		// An animation picked in the brush builder's animation library, the brush builder then closed: a frame count
		// picked for it in the animation window lengthens it, and the next tile picked fills the new frame.
		[Fact]
		public void AnAnimationPickedInAClosedBrushBuilderTakesANewFrameCount()
		{
			using var desk = new GuiDesk();
			InEditor(desk, (project, main, tileSet) =>
			{
				tileSet.tileAnimationFrames.Add(new GMTileAnimation { name = "animation_1", frames = new List<uint> { 1, 2 }, parent = tileSet });
				var builder = OpenAt(desk, main, "tileset_scratchpad", "animation_library");
				desk.Click(Assert.Single(builder.FindGadget<TreeView>("animation_library", true).Nodes).NodeRow);
				builder.Close(eWindowCloseReason.Cancel);

				var window = OpenAt(desk, main, "tileset_animation", "frame_selection");
				var frameCount = window.FindGadget<ComboBox>("frame_selection", true);
				frameCount.ValueFromString("3");
				frameCount.OnValueChanged.Throw("3");

				// the next tile clicked fills the new, empty frame
				dynamic animations = window.FindGadget("animation_panel");
				animations.MouseUpTile(7u);

				Assert.Equal(new uint[] { 1, 2, 7 }, tileSet.tileAnimationFrames[0].frames);
			});
		}

		// With an auto tile set made in its window (tile 1 in every slot; the auto tile window closed), the brush builder's
		// auto tile library shows it: a click on it there picks it as the brush, and a click on the brush canvas paints it.
		[Fact]
		public void AnAutoTileSetPickedInTheBrushBuildersLibraryIsPaintedIntoTheBrush()
		{
			using var desk = new GuiDesk();
			InEditor(desk, (project, main, tileSet) =>
			{
				tileSet.tileWidth = 8;
				var tiles = OpenAt(desk, main, "tileset_autotile", "add_fullautotileset_button");
				desk.Click(tiles.FindGadget<Button>("add_fullautotileset_button", true));
				var list = tiles.FindGadget<StackPanel>("autotileset_list", true);
				Show(desk, tiles, list);
				desk.Click(list.AbsoluteContentRect.x + 16, list.AbsoluteContentRect.y + 16);
				var display = tiles.FindGadget<GUIBase>("tile_display_panel", true);
				Show(desk, tiles, display);
				// tile 1 into each of its 47 slots (each placed tile moves on to the next slot)
				for (int i = 0; i < 47; i++)
					desk.Click(display.AbsoluteContentRect.x + 12, display.AbsoluteContentRect.y + 4);
				tiles.Close(eWindowCloseReason.Cancel);

				var window = OpenAt(desk, main, "tileset_scratchpad", "autotile_library");
				var library = window.FindGadget<TreeView>("autotile_library", true);
				desk.Click(Assert.Single(library.Nodes).NodeRow);
				var canvas = window.FindGadget<GUIBase>("tileset_editor_macro_page_display", true);
				Show(desk, window, canvas);
				HeldClick(desk, canvas, 4, 4);

				Assert.Equal(1u, tileSet.macroPageTiles.GetTileIndex(0, 0));
			});
		}
	}
}
