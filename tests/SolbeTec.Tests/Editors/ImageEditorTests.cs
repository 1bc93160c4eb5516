using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Core.CoreOS.FileAPI;
using Core.CoreOS.Graphics;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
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
	/// The image editor plugin loaded by the plugin manager beside the IDE's skin and strings,
	/// opened by its open command on a sprite of an opened project, and its first frame painted.
	/// </summary>
	[Collection("CoreOS SDL")]
	public class ImageEditorTests
	{
		/// <summary>The image editor opened through its command on the project's sprite spr_enemy (given a layer, or with
		/// _savedLayer its frame and layer saved before), its first frame loaded, on a desktop of its own.</summary>
		private static void InImageEditor(Action<GuiDesk, IdeProject, GMSprite, dynamic> _test, bool _savedLayer = false)
		{
			using var desk = new GuiDesk();
			IdeProject.SetUpIde();
			EditorPlugin.Run(() =>
			{
				DesktopPreferences.InitialisePreferences();
				int desktop = desk.Manager.AddDesktopEmpty(0, 0, 1024, 768, "image editor", WindowState.Normal, true).DesktopId;
				int master = global::SolbeTec.IDE.MasterDesktopID;
				global::SolbeTec.IDE.MasterDesktopID = desktop;
				// IDE.Initialise's shortcut manager (the tools read held hotkeys), once per process
				if (SolbeTec.KeyboardShortcuts.KeyboardShortcutManager.CurrentCombo == null)
					SolbeTec.KeyboardShortcuts.KeyboardShortcutManager.Initialize();
				Command.execute("ide_loaded");
				using var project = new IdeProject(_spriteLayer: _savedLayer);
				var sprite = (GMSprite)project.Project.FindResourceByName("spr_enemy");
				SolbeTec.Tests.IDE.IdeSetUp.ScanResources();
				// the layer a sprite made in the IDE has (the project's sprite file lists none)
				if (!_savedLayer)
					sprite.adapter<GMSpriteAdapter>().AddLayer();
				// the plugin's own copy of its assembly: its types reached by name
				dynamic editor = Command.execute("open_image_editor", sprite);
				Assert.NotNull(editor);
				// the undo context, as the IDE's undo set-up gives it to the focused editor tab
				SolbeTec.Core.Utils.UndoManager.SetContext((object)editor);
				// the frames load in the background; the editor's per-frame process ends its loading
				Assert.True(SpinWait.SpinUntil(() =>
				{
					SolbeTec.FileAPI.FileSystem.Tick(false);
					return (bool)editor.ImageManager.IsLoaded();
				}, 30000), "frames did not load");
				WindowManager.OnProcess.Throw(TimeSpan.FromMilliseconds(16));
				Assert.True(SpinWait.SpinUntil(() =>
				{
					SolbeTec.FileAPI.FileSystem.Tick(false);
					return editor.ImageManager.GetFrame(0)?.GetLayerBitmap(0) != null;
				}, 30000), "the first frame's layer did not load");
				_test(desk, project, sprite, editor);
				// its tab closed, as the user leaves it (its per-frame process would go on in later tests)
				Command.execute("close_image_editor");
				SolbeTec.Core.Utils.UndoManager.SetContext(null);
				desk.Manager.CloseDesktop(desktop);
				global::SolbeTec.IDE.MasterDesktopID = master;
			}, ("Skin", "SolbeTecSkin"), ("Languages", "SolbeTecLanguages"), ("Alice", "Alice"), ("ImageEditor", "ImageEditor"));
		}

		// An image larger than the canvas dropped on the editor's image area asks how to fit it in
		// the import image dialog.
		[Fact]
		public void AnImageLargerThanTheCanvasDroppedOnTheEditorOpensTheImportDialog()
		{
			InImageEditor((desk, project, sprite, editor) =>
			{
				string png = System.IO.Path.Combine(project.Dir, "big.png");
				System.IO.File.WriteAllBytes(png, TelvoTia.GetBinaryPNG((uint)sprite.width + 8, (uint)sprite.height + 8, new uint[(sprite.width + 8) * (sprite.height + 8)]));
				GUIBase root = (GUIBase)editor.LayerView.m_tree;
				while (root.parent != null)
					root = root.parent;
				root.FindGadget("image_cell").OnOSDnd.Throw(global::Core.CoreOS.System.eOSDndEventType.Drop, 0f, 0f, (IReadOnlyList<string>)new List<string> { png });
				Window dialog = null;
				// the dialog the editor hosts in its window
				var active = ((object)editor).GetType().GetField("m_activeDialog", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
				Assert.True(SpinWait.SpinUntil(() => { SolbeTec.FileAPI.FileSystem.Tick(false); dialog = (Window)active.GetValue(editor); return dialog?.GetType().Name == "ImportImageDialog"; }, 10000), "no import dialog");
				Assert.NotNull(dialog.FindGadget<SolbeTec.GUI.Gadgets.Radio.RadioButton>("scale_radio"));
				dialog.FindGadget<Button>("button_cancel").OnButtonClick.Throw();
				Assert.True(dialog.Closing);
			});
		}

		// Two pictures dropped on the layers panel's tree, one larger than the canvas and one
		// smaller, with the import dialog's grow-canvas choice: the smaller one's layer has it
		// centred in the grown canvas.
		[Fact]
		public void ASmallerPictureImportedAsALayerWithTheGrownCanvasIsCentredInIt()
		{
			InImageEditor((desk, project, sprite, editor) =>
			{
				// IDE.Initialise's keyboard state (the frame gallery reads held keys)
				KeyboardManager.Initialise();
				int w = sprite.width + 8, h = sprite.height + 8;
				string big = System.IO.Path.Combine(project.Dir, "big.png"), small = System.IO.Path.Combine(project.Dir, "small.png");
				System.IO.File.WriteAllBytes(big, TelvoTia.GetBinaryPNG((uint)w, (uint)h, Enumerable.Repeat(0xFF0000FFu, w * h).ToArray()));
				System.IO.File.WriteAllBytes(small, TelvoTia.GetBinaryPNG(2, 2, Enumerable.Repeat(0xFFFF0000u, 4).ToArray()));
				var files = new List<string> { big, small };
				((GUIBase)editor.LayerView.m_tree).OnOSDnd.Throw(global::Core.CoreOS.System.eOSDndEventType.Drop, 0f, 0f, (IReadOnlyList<string>)files);
				Window dialog = null;
				var active = ((object)editor).GetType().GetField("m_activeDialog", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
				Assert.True(SpinWait.SpinUntil(() => { SolbeTec.FileAPI.FileSystem.Tick(false); dialog = (Window)active.GetValue(editor); return dialog?.GetType().Name == "ImportImageDialog"; }, 10000), "no import dialog");
				dialog.FindGadget<SolbeTec.GUI.Gadgets.Radio.RadioButton>("radiobutton_resizecanvas", true).OnButtonClick.Throw();
				dialog.FindGadget<SolbeTec.GUI.Gadgets.Radio.RadioButton>("crop_radio", true).OnButtonClick.Throw();
				dialog.FindGadget<Button>("button_ok", true).OnButtonClick.Throw();
				Assert.Equal((w, h), (sprite.width, sprite.height));
				dynamic bitmap = null;
				Assert.True(SpinWait.SpinUntil(() =>
				{
					SolbeTec.FileAPI.FileSystem.Tick(false);
					WindowManager.OnProcess.Throw(TimeSpan.FromMilliseconds(16));
					bitmap = editor.ImageManager.GetFrame(0)?.GetLayerBitmap((int)editor.ImageManager.GetImageData().GetLayerIndex(sprite.layers.Single(_l => _l.displayName == "small")));
					return bitmap != null;
				}, 30000), "the small picture did not load");
				Assert.Equal((w, h), ((int)bitmap.Width, (int)bitmap.Height));
				uint[] pixels = (uint[])bitmap.Data;
				int cx = (w - 2) / 2, cy = (h - 2) / 2;
				Assert.Equal(0xFFFF0000u, pixels[cy * w + cx]);
				Assert.Equal(0xFFFF0000u, pixels[(cy + 1) * w + cx + 1]);
				Assert.Equal(0u, pixels[(cy - 1) * w + cx - 1]);
			});
		}

		// A pencil stroke drawn with the mouse through the window manager on a saved sprite reaches the layer and
		// frame PNGs the project's save writes.
		[Fact]
		public void APencilStrokeDrawnWithTheMouseIsSavedInTheLayerAndFramePngs()
		{
			InImageEditor((desk, project, sprite, editor) =>
			{
				// a frame of the main loop: layout, then the frame's processing (where the editor hands its drawing on)
				void Frame()
				{
					desk.Manager.UpdateLayout(1024, 768);
					desk.Manager.PreProcess(TimeSpan.FromMilliseconds(16));
					desk.Manager.Process(TimeSpan.FromMilliseconds(16));
				}
				// IDE.Initialise's keyboard state (the frame gallery reads held keys)
				KeyboardManager.Initialise();
				Frame();
				GUIBase root = (GUIBase)editor.LayerView.m_tree;
				while (root.parent != null)
					root = root.parent;
				var found = new List<GUIBase>();
				root.FindGadgets(ref found, _g => _g is Button && _g.Tag?.GetType().Name == "PaintbrushTool");
				((Button)found.First()).OnButtonClick.Throw();
				var panels = new List<GUIBase>();
				root.FindGadgets(ref panels, _g => _g.GetType().Name == "PaintPanel");
				GUIBase canvas = panels.First(), image = (GUIBase)((dynamic)canvas).m_image;
				// the desktop's mouse at an image pixel's centre
				void Mouse(int _px, int _py, eMouseButtons _buttons)
				{
					float scale = canvas.Layout.ClipScale;
					rect r = image.AbsoluteContentRect;
					desk.Manager.HandleMouse((int)(r.x + (_px + 0.5f) * scale), (int)(r.y + (_py + 0.5f) * scale), _buttons);
					Frame();
				}
				// along the middle row
				int y = sprite.height / 2, at = y * sprite.width + 1;
				Mouse(0, y, eMouseButtons.None);
				Mouse(0, y, eMouseButtons.Left);
				Mouse(3, y, eMouseButtons.Left);
				Mouse(3, y, eMouseButtons.None);
				dynamic bitmap = editor.ImageManager.GetFrame(0).GetLayerBitmap(0);
				uint ink = (uint)bitmap.Data[at];
				// not the saved green
				Assert.NotEqual(0xFF00FF00u, ink);

				// the project's save (its end comes back on the main loop's tick)
				bool? saved = null;
				SolbeTec.IDE.SaveProjectIncremental((_ok, _) => saved = _ok);
				SpinWait.SpinUntil(() => { desk.Manager.Tick(); return saved != null; }, TimeSpan.FromSeconds(30));
				Assert.True(saved);
				GMSpriteFrame frame = sprite.frames[0];
				string layerPng = frame.adapter<GMSpriteFrameAdapter>().GetLayerPath(sprite.layers[0]);
				Assert.Equal(ink, TelvoTia.FromFilename(layerPng).GetPixelsUint()[at]);
				Assert.Equal(ink, TelvoTia.FromFilename(frame.GetFullCompositePath()).GetPixelsUint()[at]);
			}, true);
		}

		// With the frame strip's small button set showing play, a click on its function button
		// plays and leaves the loop button showing the looping the strip has.
		[Fact]
		public void TheSmallPlayButtonLeavesTheLoopButtonShowingTheLooping()
		{
			InImageEditor((desk, project, sprite, editor) =>
			{
				object gallery = editor.Gallery;
				System.Reflection.FieldInfo F(string _n) => typeof(SolbeTec.GUI.Gadgets.Sprite.ImageGallery).GetField(_n, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
				var function = (Button)F("m_miniFunctionButton").GetValue(gallery);
				var loop = (Button)F("m_buttonLoop").GetValue(gallery);
				// the loop button clicked on to a looping mode
				for (int i = 0; i < 3 && !loop.Pressed; i++)
					loop.OnButtonClick.Throw();
				Assert.True(loop.Pressed);
				// play chosen for the small set, and its function button clicked (its click, then its release)
				((Button[])F("m_miniToggleButtons").GetValue(gallery))[2].OnButtonClick.Throw();
				function.OnButtonClick.Throw();
				function.OnMouseUp.Throw(0f, 0f, eMouseButtons.None);
				Assert.True((bool)editor.Gallery.IsAnimPlaying());
				Assert.True(loop.Pressed);
				function.OnButtonClick.Throw();
			});
		}

		// A right click on the layers panel's tree below its layer opens the layer menu; its Add layer entry adds a layer
		// and closes the menu.
		[Fact]
		public void TheLayerMenusAddLayerEntryAddsALayer()
		{
			InImageEditor((desk, project, sprite, editor) =>
			{
				KeyboardManager.Initialise();
				WindowManager manager = desk.Manager;
				for (int i = 0; i < 8; i++) { manager.UpdateLayout(1024, 768); manager.PostLayout(); }
				TreeViewNode node = null;
				TreeView.VisitNodes((TreeViewNode)editor.LayerView.m_tree.RootNode, _n => node ??= _n.Tag is GMImageLayer ? _n : null);
				// the tool panels' scroll panel scrolled to the layers panel (the panels above it take their contents' height)
				GUIBase layers = node;
				while (layers.GetType().Name != "TitlePanel")
					layers = layers.parent;
				((ScrollPanel)layers.parent.parent).ScrollIntoView(layers);
				for (int i = 0; i < 4; i++) { manager.UpdateLayout(1024, 768); manager.PostLayout(); }
				rect r = node.AbsoluteContentRect;
				foreach (eMouseButtons buttons in new[] { eMouseButtons.None, eMouseButtons.Right, eMouseButtons.None })
				{
					manager.HandleMouse((int)(r.x + r.w / 2), (int)(r.y + r.h + 10), buttons);
					manager.UpdateLayout(1024, 768);
					manager.PreProcess(TimeSpan.FromMilliseconds(16));
					manager.Process(TimeSpan.FromMilliseconds(16));
				}
				ContextMenu menu = manager.Desktops.SelectMany(_d => manager.GetDesktopDetails(_d).OnTopWindowList).OfType<ContextMenu>().Single(_m => _m.IsActive);
				int count = sprite.layers.Count;
				RoomEditorTests.Click(menu.Entries.Single(_e => _e.LabelGadget?.Caption == "Add layer"));
				Assert.Equal(count + 1, sprite.layers.Count);
				Assert.False(menu.IsActive);
			});
		}

		// A right click on the second layer's row opens the layer menu on that layer; its Delete layer entry deletes it.
		[Fact]
		public void TheLayerMenuOpenedOnASecondLayersRowDeletesThatLayer()
		{
			InImageEditor((desk, project, sprite, editor) =>
			{
				KeyboardManager.Initialise();
				WindowManager manager = desk.Manager;
				void Frames(int _n) { for (int i = 0; i < _n; i++) { manager.UpdateLayout(1024, 768); manager.PreProcess(TimeSpan.FromMilliseconds(16)); manager.Process(TimeSpan.FromMilliseconds(16)); manager.PostLayout(); } }
				// a second layer, by the panel's add layer button (it goes above and is selected)
				((Button)((object)editor.LayerView).GetType().GetField("m_addLayerButton", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(editor.LayerView)).OnButtonClick.Throw();
				Frames(8);
				var nodes = new List<TreeViewNode>();
				TreeView.VisitNodes((TreeViewNode)editor.LayerView.m_tree.RootNode, _n => { if (_n.Tag is GMImageLayer) nodes.Add(_n); });
				TreeViewNode node = nodes[1];
				var layer = (GMImageLayer)node.Tag;
				GUIBase layers = node;
				while (layers.GetType().Name != "TitlePanel")
					layers = layers.parent;
				((ScrollPanel)layers.parent.parent).ScrollIntoView(layers);
				Frames(4);
				rect r = node.AbsoluteContentRect;
				foreach (eMouseButtons buttons in new[] { eMouseButtons.None, eMouseButtons.Right, eMouseButtons.None })
				{
					manager.HandleMouse((int)(r.x + r.w / 2), (int)(r.y + r.h / 2), buttons);
					Frames(1);
				}
				ContextMenu menu = manager.Desktops.SelectMany(_d => manager.GetDesktopDetails(_d).OnTopWindowList).OfType<ContextMenu>().Single(_m => _m.IsActive);
				RoomEditorTests.Click(menu.Entries.Single(_e => _e.LabelGadget?.Caption == "Delete layer"));
				Assert.Single(sprite.layers);
				Assert.DoesNotContain(layer, sprite.layers);
			});
		}

		[Fact]
		public void StrokeSelectionFillLayerAndUndoInTheImageEditor()
		{
			InImageEditor((desk, project, sprite, editor) =>
			{
				// a frame: its layout, then its update (which runs what the editor left for it)
				void Frame()
				{
					desk.Manager.UpdateLayout(1024, 768);
					WindowManager.OnPreProcess.Throw(TimeSpan.FromMilliseconds(16));
				}
				Frame();
				GUIBase root = (GUIBase)editor.LayerView.m_tree;
				while (root.parent != null)
					root = root.parent;
				var found = new List<GUIBase>();
				root.FindGadgets(ref found, _g => _g is Button);
				var panels = new List<GUIBase>();
				root.FindGadgets(ref panels, _g => _g.GetType().Name == "PaintPanel");
				GUIBase canvas = panels.First();
				Button ToolButton(string _tool) => found.OfType<Button>().First(_b => _b.Tag?.GetType().Name == _tool);
				// a pixel of the sprite's own layer (a layer added later goes above it)
				GMImageLayer first = sprite.layers[0];
				Func<int, int, uint> pixel = (_x, _y) =>
				{
					dynamic bitmap = editor.ImageManager.GetFrame(0).GetLayerBitmap((int)editor.ImageManager.GetImageData().GetLayerIndex(first));
					return (uint)bitmap.Data[_y * (int)bitmap.Width + _x];
				};
				// the canvas's mouse at an image pixel's centre, where the fitted view shows the image
				GUIBase image = (GUIBase)((dynamic)canvas).m_image;
				void Mouse(MouseCallback _event, float _px, float _py, eMouseButtons _buttons)
				{
					float scale = canvas.Layout.ClipScale;
					rect at = image.AbsoluteContentRect, view = canvas.AbsoluteContentRect;
					_event(at.x - view.x + (_px + 0.5f) * scale, at.y - view.y + (_py + 0.5f) * scale, _buttons);
				}
				void Drag(int _x0, int _y0, int _x1, int _y1)
				{
					Mouse((_x, _y, _b) => canvas.OnMouseOver.Throw(_x, _y, _b), _x0, _y0, eMouseButtons.None);
					Mouse((_x, _y, _b) => canvas.OnMouseDown.Throw(_x, _y, _b), _x0, _y0, eMouseButtons.Left);
					Mouse((_x, _y, _b) => canvas.OnMouseOver.Throw(_x, _y, _b), _x1, _y1, eMouseButtons.Left);
					Mouse((_x, _y, _b) => canvas.OnMouseUp.Throw(_x, _y, _b), _x1, _y1, eMouseButtons.None);
					Frame();
				}

				// a pencil stroke along the top row
				uint blank = pixel(1, 0);
				ToolButton("PaintbrushTool").OnButtonClick.Throw();
				Drag(0, 0, 3, 0);
				uint ink = pixel(1, 0);
				Assert.NotEqual(blank, ink);
				Assert.Equal(ink, pixel(3, 0));

				// its first two pixels selected by a mouse drag (the dragged rectangle), moved two rows down by the
				// editor's command, then dragged two pixels right by the mouse from inside the selection
				ToolButton("SelectRectTool").OnButtonClick.Throw();
				Drag(0, 0, 1, 0);
				dynamic region = editor.SelectionMaskRegion;
				Assert.Equal((0, 0, 2, 1), ((int)region.x, (int)region.y, (int)region.w, (int)region.h));
				Command.execute("move_selection_down");
				Command.execute("move_selection_down");
				Assert.Equal(new[] { blank, blank, ink, ink, ink }, new[] { pixel(0, 0), pixel(1, 0), pixel(2, 0), pixel(0, 2), pixel(1, 2) });
				Drag(0, 2, 2, 2);
				Assert.Equal(new[] { blank, blank, ink, ink }, new[] { pixel(0, 2), pixel(1, 2), pixel(2, 2), pixel(3, 2) });

				// the whole frame selected, and a fill from the bottom-right corner takes the stroke's colour
				Command.execute("select_all");
				dynamic size = editor.ImageManager.GetFrame(0).GetLayerBitmap(0);
				int bx = (int)size.Width - 1, by = (int)size.Height - 1;
				ToolButton("FillTool").OnButtonClick.Throw();
				Drag(bx, by, bx, by);
				Assert.Equal(ink, pixel(bx, by));

				// a layer added through the layers panel, hidden by its node's check box
				int layers = sprite.layers.Count;
				root.FindGadget<Button>("button_add_layer").OnButtonClick.Throw();
				Frame();
				Assert.Equal(layers + 1, sprite.layers.Count);
				GMImageLayer added = (GMImageLayer)editor.LayerView.SelectedLayer;
				Assert.Contains(added, sprite.layers);
				TreeViewNode node = null;
				TreeView.VisitNodes((TreeViewNode)editor.LayerView.m_tree.RootNode, _n => { if (_n.Tag == added) node = _n; });
				node.FindGadget<CheckBox>("layer_visible_check", true).Checked = false;
				Assert.False(added.visible);

				// undo takes the layer back off, then the fill
				UndoManager.UndoLastAction();
				Frame();
				Assert.Equal(layers, sprite.layers.Count);
				UndoManager.UndoLastAction();
				Frame();
				Assert.Equal(blank, pixel(bx, by));
				Assert.Equal(ink, pixel(2, 2));

			});
		}

		// The fill tool's button, clicked with the mouse where the toolbox lays it out (its panel scrolled to it),
		// becomes the current tool: a click on the canvas then fills the blank layer.
		[Fact]
		public void AClickOnTheFillToolsButtonFillsTheLayerOnTheNextCanvasClick()
		{
			InImageEditor((desk, project, sprite, editor) =>
			{
				void Frame()
				{
					desk.Manager.UpdateLayout(1024, 768);
					desk.Manager.PostLayout();
					desk.Manager.PreProcess(TimeSpan.FromMilliseconds(16));
					desk.Manager.Process(TimeSpan.FromMilliseconds(16));
				}
				void Click(float _x, float _y)
				{
					foreach (eMouseButtons buttons in new[] { eMouseButtons.None, eMouseButtons.Left, eMouseButtons.None })
					{
						desk.Manager.HandleMouse((int)_x, (int)_y, buttons);
						Frame();
					}
				}
				KeyboardManager.Initialise();
				for (int i = 0; i < 8; i++) Frame();
				GUIBase root = (GUIBase)editor.LayerView.m_tree;
				while (root.parent != null)
					root = root.parent;
				var found = new List<GUIBase>();
				root.FindGadgets(ref found, _g => _g is Button && _g.Tag?.GetType().Name == "FillTool");
				GUIBase fill = found.Single();
				// the tool panels' scroll panel scrolled to the toolbox's title panel
				GUIBase toolbox = fill;
				while (toolbox.GetType().Name != "TitlePanel")
					toolbox = toolbox.parent;
				((ScrollPanel)toolbox.parent.parent).ScrollIntoView(toolbox);
				for (int i = 0; i < 4; i++) Frame();
				rect at = fill.AbsoluteContentRect;
				Click(at.x + at.w / 2, at.y + at.h / 2);

				var panels = new List<GUIBase>();
				root.FindGadgets(ref panels, _g => _g.GetType().Name == "PaintPanel");
				GUIBase canvas = panels.First(), image = (GUIBase)((dynamic)canvas).m_image;
				dynamic bitmap = editor.ImageManager.GetFrame(0).GetLayerBitmap(0);
				int last = sprite.width * sprite.height - 1;
				uint blank = (uint)bitmap.Data[last];
				float scale = canvas.Layout.ClipScale;
				rect r = image.AbsoluteContentRect;
				Click(r.x + 0.5f * scale, r.y + 0.5f * scale);
				Assert.NotEqual(blank, (uint)bitmap.Data[last]);
			});
		}

		// A fill whose mouse release lands outside the image fills nothing; the next click inside the image then
		// fills from its own pixel, not from the abandoned press.
		[Fact]
		public void AFillReleasedOutsideTheImageLeavesTheNextClickToFillFromItsOwnPixel()
		{
			InImageEditor((desk, project, sprite, editor) =>
			{
				void Frame()
				{
					desk.Manager.UpdateLayout(1024, 768);
					WindowManager.OnPreProcess.Throw(TimeSpan.FromMilliseconds(16));
				}
				Frame();
				GUIBase root = (GUIBase)editor.LayerView.m_tree;
				while (root.parent != null)
					root = root.parent;
				var found = new List<GUIBase>();
				root.FindGadgets(ref found, _g => _g is Button);
				var panels = new List<GUIBase>();
				root.FindGadgets(ref panels, _g => _g.GetType().Name == "PaintPanel");
				GUIBase canvas = panels.First(), image = (GUIBase)((dynamic)canvas).m_image;
				Button ToolButton(string _tool) => found.OfType<Button>().First(_b => _b.Tag?.GetType().Name == _tool);
				dynamic bitmap = editor.ImageManager.GetFrame(0).GetLayerBitmap(0);
				int w = (int)bitmap.Width, h = (int)bitmap.Height, mid = h / 2;
				Func<int, int, uint> pixel = (_x, _y) => (uint)bitmap.Data[_y * w + _x];
				void Mouse(MouseCallback _event, float _px, float _py, eMouseButtons _buttons)
				{
					float scale = canvas.Layout.ClipScale;
					rect at = image.AbsoluteContentRect, view = canvas.AbsoluteContentRect;
					_event(at.x - view.x + (_px + 0.5f) * scale, at.y - view.y + (_py + 0.5f) * scale, _buttons);
				}
				void Drag(int _x0, int _y0, int _x1, int _y1)
				{
					Mouse((_x, _y, _b) => canvas.OnMouseOver.Throw(_x, _y, _b), _x0, _y0, eMouseButtons.None);
					Mouse((_x, _y, _b) => canvas.OnMouseDown.Throw(_x, _y, _b), _x0, _y0, eMouseButtons.Left);
					Mouse((_x, _y, _b) => canvas.OnMouseOver.Throw(_x, _y, _b), _x1, _y1, eMouseButtons.Left);
					Mouse((_x, _y, _b) => canvas.OnMouseUp.Throw(_x, _y, _b), _x1, _y1, eMouseButtons.None);
					Frame();
				}

				// a pencil line across the middle row splits the blank layer into a top and a bottom part
				uint blank = pixel(0, 0);
				ToolButton("PaintbrushTool").OnButtonClick.Throw();
				Drag(0, mid, w - 1, mid);
				uint ink = pixel(w - 1, mid);
				Assert.NotEqual(blank, ink);

				// a fill pressed in the top part and released below the image, then a click in the bottom part
				ToolButton("FillTool").OnButtonClick.Throw();
				Drag(1, 1, 1, h + 4);
				Assert.Equal(blank, pixel(1, 1));
				Drag(1, h - 2, 1, h - 2);
				Assert.Equal(ink, pixel(1, h - 2));
				Assert.Equal(blank, pixel(1, 1));
			});
		}

		// A colour remover press released outside the image removes nothing; the next click inside the image then
		// removes its own pixel's colour, not the abandoned press's.
		[Fact]
		public void AColourRemoverReleasedOutsideTheImageLeavesTheNextClickToRemoveItsOwnColour()
		{
			InImageEditor((desk, project, sprite, editor) =>
			{
				void Frame()
				{
					desk.Manager.UpdateLayout(1024, 768);
					WindowManager.OnPreProcess.Throw(TimeSpan.FromMilliseconds(16));
				}
				Frame();
				GUIBase root = (GUIBase)editor.LayerView.m_tree;
				while (root.parent != null)
					root = root.parent;
				var found = new List<GUIBase>();
				root.FindGadgets(ref found, _g => _g is Button);
				var panels = new List<GUIBase>();
				root.FindGadgets(ref panels, _g => _g.GetType().Name == "PaintPanel");
				GUIBase canvas = panels.First(), image = (GUIBase)((dynamic)canvas).m_image;
				Button ToolButton(string _tool) => found.OfType<Button>().First(_b => _b.Tag?.GetType().Name == _tool);
				dynamic bitmap = editor.ImageManager.GetFrame(0).GetLayerBitmap(0);
				int w = (int)bitmap.Width, h = (int)bitmap.Height, mid = h / 2;
				Func<int, int, uint> pixel = (_x, _y) => (uint)bitmap.Data[_y * w + _x];
				void Mouse(MouseCallback _event, float _px, float _py, eMouseButtons _buttons)
				{
					float scale = canvas.Layout.ClipScale;
					rect at = image.AbsoluteContentRect, view = canvas.AbsoluteContentRect;
					_event(at.x - view.x + (_px + 0.5f) * scale, at.y - view.y + (_py + 0.5f) * scale, _buttons);
				}
				void Drag(int _x0, int _y0, int _x1, int _y1)
				{
					Mouse((_x, _y, _b) => canvas.OnMouseOver.Throw(_x, _y, _b), _x0, _y0, eMouseButtons.None);
					Mouse((_x, _y, _b) => canvas.OnMouseDown.Throw(_x, _y, _b), _x0, _y0, eMouseButtons.Left);
					Mouse((_x, _y, _b) => canvas.OnMouseOver.Throw(_x, _y, _b), _x1, _y1, eMouseButtons.Left);
					Mouse((_x, _y, _b) => canvas.OnMouseUp.Throw(_x, _y, _b), _x1, _y1, eMouseButtons.None);
					Frame();
				}

				// a pencil line across the middle row on the blank layer
				uint blank = pixel(0, 0);
				ToolButton("PaintbrushTool").OnButtonClick.Throw();
				Drag(0, mid, w - 1, mid);
				Assert.NotEqual(blank, pixel(w - 1, mid));

				// the remover pressed on a blank pixel and released below the image, then a click on the line
				ToolButton("ColourRemover").OnButtonClick.Throw();
				Drag(1, 1, 1, h + 4);
				Drag(w - 1, mid, w - 1, mid);
				Assert.Equal(0u, pixel(w - 1, mid));
			});
		}
	}
}
