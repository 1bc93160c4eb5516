using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Core.CoreOS.FileAPI;
using Core.CoreOS.Graphics;
using Core.CoreOS.Input;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.Tests.GoTo;
using SolbeTec.Tests.GUI;
using Xunit;

namespace SolbeTec.Tests.Editors
{
	/// <summary>
	/// The sprite editor plugin loaded by the plugin manager beside the IDE's skin and strings, opened
	/// by its open command on a sprite of an opened project, and the sprite edited there.
	/// </summary>
	[Collection("CoreOS SDL")]
	public class SpriteEditorTests
	{
		const uint Red = 0xff0000ff, Green = 0xff00ff00, Blue = 0xffff0000;

		/// <summary>The open window of type T on the current desktop (a dialog the editor opened).</summary>
		internal static T Top<T>(GuiDesk _desk) where T : Window
		{
			var details = _desk.Manager.GetDesktopDetails(WindowManager.CurrentDesktopID);
			return details.OnTopWindowList.Concat(details.WindowList).OfType<T>().Last(_d => !_d.Closing);
		}

		/// <summary>The sprite editor opened through its command on the project's sprite spr_enemy, on a desktop of its own (_chrome: a full desktop, its workspace holding the editor).</summary>
		private static void InSpriteEditor(Action<GuiDesk, IdeProject, GMSprite, dynamic, Window> _test, bool _chrome = false)
		{
			using var desk = new GuiDesk();
			IdeProject.SetUpIde();
			EditorPlugin.Run(() =>
			{
				// the desktop the editor's dialogs open on
				DesktopPreferences.InitialisePreferences();
				int desktop = _chrome ? desk.Manager.AddDesktop(0, 0, 1024, 768, "sprite editor") : desk.Manager.AddDesktopEmpty(0, 0, 1024, 768, "sprite editor", WindowState.Normal, true).DesktopId;
				// (with the chrome, a frame's post-layout gives its workspace, where the editor is laid out)
				if (_chrome)
					desk.Manager.PostLayout();
				int master = global::SolbeTec.IDE.MasterDesktopID;
				global::SolbeTec.IDE.MasterDesktopID = desktop;
				Command.execute("ide_loaded");
				using var project = new IdeProject();
				var sprite = (GMSprite)project.Project.FindResourceByName("spr_enemy");
				// the project's load scans the resource types afresh: the plugin's adapters again
				SolbeTec.Tests.IDE.IdeSetUp.ScanResources();
				dynamic module = Command.execute("open_sprite_editor", (IReadOnlyList<ResourceBase>)new List<ResourceBase> { sprite });
				Assert.NotNull(module);
				var window = Assert.IsType<Window>(desk.Manager.ActiveWindow ?? desk.Manager.ActiveGadget?.GetParentWindow());
				_test(desk, project, sprite, module, window);
				window.Close(eWindowCloseReason.Cancel);
				desk.Manager.CloseDesktop(desktop);
				global::SolbeTec.IDE.MasterDesktopID = master;
			}, ("Skin", "SolbeTecSkin"), ("Languages", "SolbeTecLanguages"), ("Alice", "Alice"), ("ImageEditor", "ImageEditor"));
		}

		[Fact]
		public void FramesStripOriginAndMaskEditedInTheSpriteEditorAreSaved()
		{
			InSpriteEditor((desk, project, sprite, module, window) =>
			{

				// a strip of three 16x16 cells, imported from a PNG through the strip dialog
				string png = Path.Combine(project.Dir, "strip.png");
				var pixels = new uint[48 * 16];
				for (int i = 0; i < pixels.Length; i++)
					pixels[i] = new[] { Red, Green, Blue }[i % 48 / 16];
				File.WriteAllBytes(png, TelvoTia.GetBinaryPNG(48, 16, pixels));
				module.DoImportStrip(png);
				Top<ConfirmDialog>(desk).Button_Yes.OnButtonClick.Throw();
				var strip = Top<StripImportDialog>(desk);
				strip.FindGadget<NumericTextBox>("NumFrames", true).Value = 3;
				strip.FindGadget<NumericTextBox>("FramesPerRow", true).Value = 3;
				strip.FindGadget<NumericTextBox>("FrameWidth", true).Value = 16;
				strip.Accept();
				// (the import saves the sprite, whose images are then read from its files again)
				Func<uint[]> colours = () => sprite.frames.Select(_f => _f.GetCompositeImage().adapter<GMSpriteBitmapAdapter>().GetPixels()[0]).ToArray();
				Assert.Equal(new[] { Red, Green, Blue }, colours());

				// a frame added, the first dragged behind the second, the last deleted
				Command.execute("add_sprite_frame");
				Assert.Equal(4, sprite.frames.Count);
				var found = new List<GUIBase>();
				window.FindGadgets(typeof(SpriteDopeSheet), found);
				var dopesheet = (SpriteDopeSheet)Assert.Single(found);
				var keys = dopesheet.Items[0].Keyframes;
				keys[0].Key = 1;
				keys[1].Key = 0;
				keys[0].OnMoved.Throw(keys[0], 1, false);
				Assert.Equal(new[] { Green, Red, Blue }, colours().Take(3));
				dopesheet.SelectKeys(new[] { dopesheet.Items[0].Keyframes.Last() });
				Command.execute("delete_frames");
				Top<ConfirmDialog>(desk).Button_Yes.OnButtonClick.Throw();
				Assert.Equal(3, sprite.frames.Count);

				// the origin typed in, the collision mask made an ellipse
				window.FindGadget<NumericTextBox>("textbox_xorig").ValueFromString("5");
				Assert.Equal(5, sprite.xorigin);
				var kinds = window.FindGadget<ComboBox>("combo_collisiontype");
				kinds.SelectionListBox.SelectSingleGadget(kinds.FindGadget("ellipse"));
				Assert.Equal(eSpriteColKind.Ellipse, sprite.collisionKind);

				var done = new ManualResetEventSlim();
				bool ok = false;
				project.Project.FullSave(_r => { ok = true; done.Set(); }, (_r, _p) => { }, _r => done.Set());
				Assert.True(done.Wait(TimeSpan.FromSeconds(30)) && ok, "save failed");
				string yy = File.ReadAllText(Path.Combine(project.Dir, "sprites", "spr_enemy", "spr_enemy.yy"));
				Assert.Contains("\"xorigin\": 5", yy);
				Assert.Contains("\"collisionKind\": 2", yy);
				Assert.Equal(3, sprite.frames.Select(_f => _f.name).Count(_n => yy.Contains(_n)));
			});
		}

		// An import refused as an unknown image format gives the sprite back to the file watcher, so
		// later changes to its files on disk are seen again.
		[Fact]
		public void ARefusedImportLeavesTheSpriteWatched()
		{
			InSpriteEditor((desk, project, sprite, module, window) =>
			{
				var watcher = project.Project.Watcher;
				watcher.IgnoreToleranceMs = 1;
				string png = Path.Combine(project.Dir, "broken.png");
				File.WriteAllText(png, "not an image");
				Assert.False(sprite.adapter<GMSpriteAdapter>().ImportImageFiles(new[] { png }));
				Assert.True(SpinWait.SpinUntil(() => { lock (watcher.GetIgnoredResources()) return !watcher.GetIgnoredResources().Contains(sprite); }, 5000), "the sprite stays ignored by the file watcher");
			});
		}

		[Fact]
		public void ResizeDialogScalesTheSpriteAndTheNineSlicePanelEnablesNineSlicing()
		{
			InSpriteEditor((desk, project, sprite, module, window) =>
			{
				int width = sprite.width, height = sprite.height;

				// the editor's resize button opens the dialog; its scale doubles the width (the aspect kept)
				window.FindGadget<Button>("btn_resize").OnButtonClick.Throw();
				var dialog = Top<Window>(desk);
				var scale = dialog.FindGadget<ScrollPanel>("scrollpanel_scale");
				Assert.NotNull(scale);
				scale.FindGadget<NumericTextBox>("width_textbox").ValueFromString((width * 2).ToString());
				dialog.FindGadget<Button>("btn_apply").OnButtonClick.Throw();
				Assert.Equal((width * 2, height * 2), (sprite.width, sprite.height));
				Assert.True(dialog.Closing || dialog.Destroyed);

				// restoring the nine-slice panel shows the nine-slice canvas beside the preview; its box enables nine-slicing
				var nineSlice = window.FindGadget<Window>("nslice_settings_window");
				nineSlice.Minimize(false, true);
				var canvases = new List<GUIBase>();
				window.FindGadget<Grid>("sprite_preview_grid").FindGadgets(ref canvases, _g => _g.GetType().Name == "SequenceCanvas");
				Assert.Equal(2, canvases.Count);
				nineSlice.FindGadget<CheckBox>("ns_enabled_checkbox").Checked = true;
				Assert.True(sprite.nineSlice.enabled);
			});
		}

		[Fact]
		public void ThePlayHotkeyPlaysTheSpritesFrames()
		{
			InSpriteEditor((desk, project, sprite, module, window) =>
			{
				Command.execute("add_sprite_frame");
				Command.execute("add_sprite_frame");
				var found = new List<GUIBase>();
				window.FindGadgets(typeof(SpriteDopeSheet), found);
				var dopesheet = (SpriteDopeSheet)Assert.Single(found);
				dopesheet.SetSequenceHead(0f, true);

				// Space as the keyboard manager passes it on: the shortcut state, the focused gadget, then the shortcuts
				GUIBase focus = desk.Manager.ActiveGadget;
				KeyboardShortcutManager.ClearState();
				KeyboardShortcutManager.KeyDown(Key.Space, KeyModifiers.None, false);
				if (focus == null || !focus.KeyDown(Key.Space, Scancode.Space, KeyModifiers.None, false))
					KeyboardShortcutManager.ExecuteShortcut(focus, Key.Space, KeyModifiers.None);
				KeyboardShortcutManager.KeyUp(Key.Space, KeyModifiers.None);
				Assert.True(dopesheet.IsSequencePlaying);

				// the frames' process passes move the head on through the frames
				for (int i = 0; i < 5; i++)
					desk.Manager.Process(TimeSpan.FromMilliseconds(50));
				Assert.True(dopesheet.SequenceDisplayHead > 0f);
			});
		}

		// The collision window, minimised as the editor opens, restored shows the
		// collision mask over the sprite (its preview check box ticked); minimised again, it hides it.
		[Fact]
		public void TheCollisionWindowRestoredShowsTheMaskAndMinimisedHidesIt()
		{
			InSpriteEditor((desk, project, sprite, module, window) =>
			{
				var collision = window.FindGadget<Window>("collision_window", true);
				var preview = window.FindGadget<CheckBox>("checkbox_preview_colmask", true);
				object mask = ((object)module).GetType().GetField("m_maskAddon", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(module);
				bool Shown() => (bool)mask.GetType().GetProperty("Enabled").GetValue(mask);
				Assert.True(collision.Minimized);
				Assert.False(Shown());
				collision.Minimize(false);
				Assert.True(SpinWait.SpinUntil(() => { SolbeTec.GUI.Animation.AnimationManager.Tick(); return preview.Checked; }, 5000));
				Assert.True(Shown());
				collision.Minimize(true);
				Assert.False(Shown());
			});
		}

		// The collision mask's mode list, opened by a click, reads Automatic, Full Image, Manual (its labels' strings are found).
		[Fact]
		public void TheCollisionModeListOpenedByAClickIsLabelled()
		{
			InSpriteEditor((desk, project, sprite, module, window) =>
			{
				// the frames before the click lay the editor out in its workspace
				for (int i = 0; i < 6; i++) { desk.Manager.UpdateLayout(1024, 768); desk.Manager.PostLayout(); }
				var modes = window.FindGadget<ComboBox>("combo_colmode", true);
				RoomEditorTests.Click(modes);
				var labels = new List<GUIBase>();
				modes.SelectionListBox.FindGadgets(ref labels, _g => _g is Label);
				Assert.Equal(new[] { "Automatic", "Full Image", "Manual" }, labels.Select(_l => ((Label)_l).Caption));
			}, _chrome: true);
		}
	}
}
