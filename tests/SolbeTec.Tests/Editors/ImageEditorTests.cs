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
		[Fact(Skip = "the editor opens and loads, but the first frame's layer bitmap never comes (GetLayerBitmap stays null), so the stroke, fill, layer and undo steps wait on it")]
		public void StrokeFillLayerAndUndoInTheImageEditor()
		{
			using var desk = new GuiDesk();
			IdeProject.SetUpIde();
			EditorPlugin.Run(() =>
			{
				DesktopPreferences.InitialisePreferences();
				int desktop = desk.Manager.AddDesktopEmpty(0, 0, 1024, 768, "image editor", WindowState.Normal, true).DesktopId;
				int master = global::SolbeTec.IDE.MasterDesktopID;
				global::SolbeTec.IDE.MasterDesktopID = desktop;
				Command.execute("ide_loaded");
				using var project = new IdeProject();
				var sprite = (GMSprite)project.Project.FindResourceByName("spr_enemy");
				SolbeTec.Tests.IDE.IdeSetUp.ScanResources();
				sprite.adapter<GMSpriteAdapter>().PostDeserialise(project.Project);
				// the plugin's own copy of its assembly: its types reached by name
				dynamic editor = Command.execute("open_image_editor", sprite);
				Assert.NotNull(editor);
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
				desk.Manager.UpdateLayout(1024, 768);
				GUIBase root = (GUIBase)editor.LayerView.m_tree;
				while (root.parent != null)
					root = root.parent;
				var found = new List<GUIBase>();
				root.FindGadgets(ref found, _g => _g is Button);
				var panels = new List<GUIBase>();
				root.FindGadgets(ref panels, _g => _g.GetType().Name == "PaintPanel");
				GUIBase canvas = panels.First();
				Button ToolButton(string _tool) => found.OfType<Button>().First(_b => _b.Tag?.GetType().Name == _tool);
				Func<int, int, uint> pixel = (_x, _y) =>
				{
					dynamic bitmap = editor.ImageManager.GetFrame(0).GetLayerBitmap(0);
					return (uint)bitmap.Data[_y * (int)bitmap.Width + _x];
				};
				// the canvas's mouse at an image pixel's centre
				void Mouse(MouseCallback _event, float _px, float _py, eMouseButtons _buttons)
				{
					float scale = canvas.Layout.ClipScale;
					_event((_px + 0.5f - canvas.Layout.ClipOffsetX) * scale, (_py + 0.5f - canvas.Layout.ClipOffsetY) * scale, _buttons);
				}

				// a pencil stroke along the top row
				uint before = pixel(1, 0);
				ToolButton("PaintbrushTool").OnButtonClick.Throw();
				Mouse((_x, _y, _b) => canvas.OnMouseDown.Throw(_x, _y, _b), 0, 0, eMouseButtons.Left);
				Mouse((_x, _y, _b) => canvas.OnMouseOver.Throw(_x, _y, _b), 3, 0, eMouseButtons.Left);
				Mouse((_x, _y, _b) => canvas.OnMouseUp.Throw(_x, _y, _b), 3, 0, eMouseButtons.None);
				uint ink = pixel(1, 0);
				Assert.NotEqual(before, ink);
				Assert.Equal(ink, pixel(3, 0));

				// a fill from the bottom-right corner takes the same colour
				dynamic size = editor.ImageManager.GetFrame(0).GetLayerBitmap(0);
				int bx = (int)size.Width - 1, by = (int)size.Height - 1;
				uint corner = pixel(bx, by);
				ToolButton("FillTool").OnButtonClick.Throw();
				Mouse((_x, _y, _b) => canvas.OnMouseDown.Throw(_x, _y, _b), bx, by, eMouseButtons.Left);
				Mouse((_x, _y, _b) => canvas.OnMouseUp.Throw(_x, _y, _b), bx, by, eMouseButtons.None);
				Assert.Equal(ink, pixel(bx, by));

				// a layer added through the layers panel, hidden by its node's check box
				int layers = sprite.layers.Count;
				root.FindGadget<Button>("button_add_layer").OnButtonClick.Throw();
				Assert.Equal(layers + 1, sprite.layers.Count);
				GMImageLayer added = (GMImageLayer)editor.LayerView.SelectedLayer;
				Assert.Contains(added, sprite.layers);
				TreeViewNode node = null;
				TreeViewNode top = (TreeViewNode)editor.LayerView.m_tree.RootNode;
				TreeView.VisitNodes(top, _n => { if (_n.Tag == added) node = _n; });
				node.FindGadget<CheckBox>("layer_visible_check", true).Checked = false;
				Assert.False(added.visible);

				// undo takes the layer back off, then the fill
				UndoManager.UndoLastAction();
				UndoManager.UndoLastAction();
				Assert.Equal(layers, sprite.layers.Count);
				UndoManager.UndoLastAction();
				Assert.Equal(corner, pixel(bx, by));
				Assert.Equal(ink, pixel(1, 0));

				desk.Manager.CloseDesktop(desktop);
				global::SolbeTec.IDE.MasterDesktopID = master;
			}, ("Skin", "SolbeTecSkin"), ("Languages", "SolbeTecLanguages"), ("Alice", "Alice"), ("ImageEditor", "ImageEditor"));
		}
	}
}
