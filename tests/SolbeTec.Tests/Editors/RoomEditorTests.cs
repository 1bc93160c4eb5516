using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Core.CoreOS.Input;
using SolbeTec.Core.Utils;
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
	/// The room editor plugin loaded by the plugin manager beside the IDE's skin and strings, opened by
	/// its open command on a room of an opened project, and the room edited there.
	/// </summary>
	[Collection("CoreOS SDL")]
	public class RoomEditorTests
	{
		private const string Layers = @"{ ""resourceType"": ""GMRInstanceLayer"", ""resourceVersion"": ""1.0"", ""name"": ""Instances"", ""depth"": 0, ""visible"": true, ""instances"": [], ""layers"": [] },
  { ""resourceType"": ""GMRAssetLayer"", ""resourceVersion"": ""1.0"", ""name"": ""Assets"", ""depth"": 50, ""visible"": true, ""assets"": [], ""layers"": [] },
  { ""resourceType"": ""GMRPathLayer"", ""resourceVersion"": ""1.0"", ""name"": ""Path"", ""depth"": 100, ""visible"": true, ""pathId"": null, ""colour"": 4278190335, ""layers"": [] },
  { ""resourceType"": ""GMRBackgroundLayer"", ""resourceVersion"": ""1.0"", ""name"": ""Background"", ""depth"": 200, ""visible"": true, ""spriteId"": null, ""colour"": 4294967295, ""layers"": [] }";

		private const string TileLayer = @"{ ""resourceType"": ""GMRTileLayer"", ""resourceVersion"": ""1.1"", ""name"": ""Tiles"", ""depth"": 300, ""visible"": true, ""x"": 0, ""y"": 0,
  ""tilesetId"": { ""name"": ""ts_tiles"", ""path"": ""tilesets/ts_tiles/ts_tiles.yy"" }, ""tiles"": { ""SerialiseWidth"": 40, ""SerialiseHeight"": 30, ""TileSerialiseData"": [] }, ""layers"": [] }";

		private static bool ms_ideInitialised;

		private static void InRoomEditor(Action<IdeProject, GMRoom, object> _test, bool _tiles = false) => InRoomEditor((_desk, _project, _room, _module) => _test(_project, _room, _module), _tiles);

		/// <param name="_frame">a frame's post-layout before the room opens, as the IDE's first frame gives (its docks then take their widths)</param>
		/// <param name="_layers">the room's layers (its .yy's layers array) when not the usual ones</param>
		/// <param name="_wide">the room opens on a 1024x768 desktop of its own, the master one (its chrome's docks beside the room)</param>
		/// <param name="_playerProperties">obj_player's variables (its .yy's properties array)</param>
		private static void InRoomEditor(Action<GuiDesk, IdeProject, GMRoom, object> _test, bool _tiles = false, bool _browser = false, string _filterDef = null, bool _frame = false, string _layers = null, bool _wide = false, string _playerProperties = null)
		{
			using var desk = new GuiDesk();
			IdeProject.SetUpIde();
			// IDE.Initialise's shortcut set-up
			if (!ms_ideInitialised)
				SolbeTec.KeyboardShortcuts.KeyboardShortcutManager.Initialize();
			ms_ideInitialised = true;
			try
			{
				InRoomEditor(desk, _test, _tiles, _browser, _filterDef, _frame, _layers, _wide, _playerProperties);
			}
			finally
			{
				// the editor's undo focus goes with it
				SolbeTec.Core.Utils.UndoManager.SetContext(null);
			}
		}

		private static void InRoomEditor(GuiDesk _desk, Action<GuiDesk, IdeProject, GMRoom, object> _test, bool _tiles, bool _browser, string _filterDef, bool _frame, string _layers, bool _wide, string _playerProperties)
		{
			EditorPlugin.Run(() =>
			{
				// IDE.Initialise's desktop preferences, then the splash screen's "ide_loaded", on which the
				// room editor registers its layer tools
				SolbeTec.Graphics.DesktopPreferences.InitialisePreferences();
				Command.execute("ide_loaded");
				if (_wide)
					SolbeTec.IDE.MasterDesktopID = _desk.Manager.AddDesktop(0, 0, 1024, 768, "room editor");
				if (_frame)
					_desk.Manager.PostLayout();
				using var project = new IdeProject(_roomLayers: _layers ?? (_tiles ? Layers + ",\n  " + TileLayer : Layers), _tileSet: _tiles, _filterDef: _filterDef, _playerProperties: _playerProperties);
				var room = (GMRoom)project.Project.FindResourceByName("rm_edit");
				object module = Command.execute("open_room_editor", (IReadOnlyList<ResourceBase>)new List<ResourceBase> { room });
				Assert.NotNull(module);
				// the undo context, as the IDE's undo set-up gives it to the focused room tab's editor
				SolbeTec.Core.Utils.UndoManager.SetContext(module);
				try
				{
					_test(_desk, project, room, module);
					// a frame's input pass, on which the editor's panels take the selected layer
					_desk.Manager.PostInput();
				}
				finally
				{
					// its tab closed, as the user leaves it (its panels would go on taking frames in later tests)
					Command.execute("close_room_editor");
				}
			}, new[] { ("Skin", "SolbeTecSkin"), ("Languages", "SolbeTecLanguages"), ("RoomEditor", "RoomEditor") }
				// the tile set's adapter comes with the tile set editor plugin
				.Concat(_tiles ? new[] { ("TileSetEditor", "TileSetEditor") } : new (string, string)[0])
				.Concat(_browser ? new[] { ("AssetBrowser", "AssetBrowser") } : new (string, string)[0]).ToArray());
		}

		/// <summary>The editable contents of the room edit area's gadget for _layer (the plugin's types are reached by name).</summary>
		private static GUIBase LayerContents(object _module, GMRLayer _layer)
		{
			var found = new List<GUIBase>();
			GUIBase area = ((dynamic)_module).RoomEditArea;
			area.FindGadgets(_module.GetType().Assembly.GetType("SolbeTec.Plugins.RoomEditor.RoomEditor_Layer"), found);
			GUIBase gadget = found.Single(_g => _g.GetType().GetProperty("BoundLayer").GetValue(_g) == _layer);
			return (GUIBase)gadget.GetType().GetMethod("GetEditableLayerContents").Invoke(gadget, null);
		}

		/// <summary>The project saved, then loaded again from its folder (not made the current one); its rm_edit.</summary>
		private static GMRoom SavedAndLoadedBack(IdeProject _project)
		{
			var done = new ManualResetEventSlim();
			bool ok = false;
			_project.Project.FullSave(_r => { ok = true; done.Set(); }, (_r, _p) => { }, _r => done.Set());
			Assert.True(done.Wait(TimeSpan.FromSeconds(30)) && ok, "save failed");
			done.Reset();
			GMProject loaded = null;
			Assert.True(ProjectInfo.LoadProject(Path.Combine(_project.Dir, "Game.yyp"), false, _r => { loaded = _r as GMProject; done.Set(); }, (_r, _p) => { }, _r => done.Set()));
			Assert.True(done.Wait(TimeSpan.FromSeconds(30)) && loaded != null, "load failed");
			Assert.True(SpinWait.SpinUntil(() => ProjectInfo.Loading == null, 5000));
			return (GMRoom)loaded.FindResourceByName("rm_edit");
		}

		/// <summary>The layer window's tree of the room's layers.</summary>
		private static TreeView LayersView(object _module)
			=> ((GUIBase)_module.GetType().GetField("ms_layerWindow", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).FindGadget<TreeView>("layers_view");

		/// <summary>A method of one of the plugin's own (non-public) types.</summary>
		private static object Call(object _target, string _method, params object[] _args)
			=> _target.GetType().GetMethod(_method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(_target, _args);

		private static void Undo(IdeProject _project) => _project.Project.ProjectUndo.Undo(SolbeTec.Core.Utils.UndoManager.GetParentContext());

		/// <summary>_layer selected, and _resource dragged with the mouse onto the room near its edit area's top left.</summary>
		private static void Drop(GuiDesk _desk, GMRoom _room, object _module, GMRLayer _layer, ResourceBase _resource)
		{
			Command.execute("select_layers", _room, new ResourceList<GMRLayer> { _layer }, _layer);
			_desk.Layout();
			rect room = ((GUIBase)((dynamic)_module).RoomEditArea).AbsoluteContentRect;
			_desk.DragTag(_resource, room.x + 40, room.y + 10);
		}

		/// <summary>A frame as the IDE's loop runs it on the current desktop: queued work, pre-process, post-input, layout, post-layout, animations.</summary>
		private static void Frame(GuiDesk _desk)
		{
			_desk.Manager.Tick();
			_desk.Manager.PreProcess(TimeSpan.FromMilliseconds(16));
			_desk.Manager.PostInput();
			_desk.Manager.UpdateLayout();
			_desk.Manager.PostLayout();
			SolbeTec.GUI.Animation.AnimationManager.Tick();
		}

		/// <summary>A press and release of the left button on the middle of _gadget, a frame after each.</summary>
		private static void Click(GuiDesk _desk, GUIBase _gadget)
		{
			foreach (eMouseButtons buttons in new[] { eMouseButtons.None, eMouseButtons.Left, eMouseButtons.None })
			{
				rect r = _gadget.AbsoluteContentRect;
				_desk.Manager.HandleMouse((int)(r.x + r.w / 2), (int)(r.y + r.h / 2), buttons);
				Frame(_desk);
			}
		}

		/// <summary>A key pressed, a frame after it.</summary>
		private static void Press(GuiDesk _desk, Key _key, Scancode _scancode, KeyModifiers _modifiers = KeyModifiers.None)
		{
			SdlKeys.Press(_key, _scancode, _modifiers);
			Frame(_desk);
		}

		/// <summary>_text typed, a frame after it.</summary>
		private static void Type(GuiDesk _desk, string _text)
		{
			SdlKeys.Type(_text);
			Frame(_desk);
		}

		[Fact]
		public void ResourcesDroppedOnLayersAreSavedAndLoadedBack()
		{
			InRoomEditor((_desk, _project, _room, _module) =>
			{
				// an object on the instance layer makes an instance there
				var layer = (GMRInstanceLayer)_room.layers.Single(_l => _l.name == "Instances");
				Drop(_desk, _room, _module, layer, _project.Project.FindResourceByName("obj_player"));
				GMRInstance instance = Assert.Single(layer.instances);

				// a sprite on the background layer is its sprite
				var background = (GMRBackgroundLayer)_room.layers.Single(_l => _l.name == "Background");
				var sprite = (GMSprite)_project.Project.FindResourceByName("spr_enemy");
				sprite.sequence = new GMSequence { playbackSpeed = 15 };
				Drop(_desk, _room, _module, background, sprite);
				Assert.Same(sprite, background.spriteId);

				// saved, and loaded back from its files, the room has the same layers and items
				GMRoom loaded = SavedAndLoadedBack(_project);
				Assert.Equal(_room.layers.Select(_l => (_l.GetType(), _l.name)), loaded.layers.Select(_l => (_l.GetType(), _l.name)));
				GMRInstance back = Assert.Single(((GMRInstanceLayer)loaded.layers.Single(_l => _l.name == "Instances")).instances);
				Assert.Equal((instance.name, "obj_player", instance.x, instance.y), (back.name, back.objectId.name, back.x, back.y));
				Assert.Equal("spr_enemy", ((GMRBackgroundLayer)loaded.layers.Single(_l => _l.name == "Background")).spriteId.name);
			});
		}

		[Fact]
		public void AnObjectDraggedFromTheAssetBrowserOntoTheInstanceLayerMakesAnInstance()
		{
			InRoomEditor((_desk, _project, _room, _module) =>
			{
				var layer = (GMRInstanceLayer)_room.layers.Single(_l => _l.name == "Instances");
				Command.execute("select_layers", _room, new ResourceList<GMRLayer> { layer }, layer);
				// the asset browser, opened by its command (its tag tree reads the tags manager)
				TagsManager.Initialise();
				dynamic browser = Command.execute("open_asset_browser", (object)null);
				// its window moved beside the room, as the user would
				var window = (GUIBase)browser.Window;
				window.Left = GUIMeasurement.NativePixels(160);
				window.Top = GUIMeasurement.NativePixels(0);
				window.Width = GUIMeasurement.NativePixels(160);
				window.Height = GUIMeasurement.NativePixels(240);
				browser.AssetTree.SelectResourceNode(_project.Project.FindResourceByName("obj_player"));
				WindowManager.OnPreProcess.Throw(TimeSpan.FromMilliseconds(16));
				_desk.Layout();
				_desk.Layout();
				var pool = new List<GUIBase>();
				((GUIBase)browser.AssetTree).FindGadgets(ref pool, _g => _g.GetType().Name == "FAssetTreeNode");
				GUIBase row = pool.Single(_n => ((dynamic)_n).ViewItem?.ResId?.name == "obj_player");

				// its row dragged with the mouse onto the room makes an instance on the selected layer
				rect room = ((GUIBase)((dynamic)_module).RoomEditArea).AbsoluteContentRect;
				_desk.Drag(row, room.x + 40, room.y + 10);
				Assert.Equal("obj_player", Assert.Single(layer.instances).objectId.name);
			}, _browser: true);
		}

		// A sprite dragged by mouse onto the room with its asset layer selected is placed on that layer.
		[Fact]
		public void ASpriteDraggedOntoTheAssetLayerIsPlacedOnIt()
		{
			InRoomEditor((_desk, _project, _room, _module) =>
			{
				var layer = (GMRAssetLayer)_room.layers.Single(_l => _l.name == "Assets");
				var sprite = (GMSprite)_project.Project.FindResourceByName("spr_enemy");
				sprite.sequence = new GMSequence { playbackSpeed = 15 };
				Drop(_desk, _room, _module, layer, sprite);
				Assert.Same(sprite, Assert.IsType<GMRSpriteGraphic>(Assert.Single(layer.assets)).spriteId);
			});
		}

		[Fact]
		public void AnInstancePlacedIsMovedAndDeletedWithUndo()
		{
			InRoomEditor((_desk, _project, _room, _module) =>
			{
				var layer = (GMRInstanceLayer)_room.layers.Single(_l => _l.name == "Instances");
				Drop(_desk, _room, _module, layer, _project.Project.FindResourceByName("obj_player"));
				GMRInstance instance = Assert.Single(layer.instances);
				dynamic area = ((dynamic)_module).RoomEditArea;
				area.SelectItems(new List<ResourceBase> { instance });

				// the arrow key's command moves the selection a grid step
				float x = instance.x;
				Command.execute("move_selection_right");
				Assert.True(instance.x > x);
				Undo(_project);
				Assert.Equal(x, instance.x);

				// the delete key takes it off the layer; undone, it is back
				((GUIBase)area).OnKeyDown.Throw(Key.Delete, Scancode.Delete, KeyModifiers.None, false);
				Assert.Empty(layer.instances);
				Undo(_project);
				Assert.Equal("obj_player", Assert.Single(layer.instances).objectId.name);
			});
		}

		// The instance's properties window opens on the room (fitted to its tab); its creation code
		// button, clicked, brings the code window into the room's view, and code typed there is
		// written as the project saves.
		[Fact]
		public void TheCreationCodeButtonsWindowIsInViewAndTakesTypedCode()
		{
			InRoomEditor((_desk, _project, _room, _module) =>
			{
				// the preferences' load, which sets code editor 1 up; new code is code
				SolbeTec.Core.Utils.Preferences.PreferencesManager.OnLoaded.Throw();
				_project.Project.defaultScriptType = eDefaultScriptType.GML;
				var layer = (GMRInstanceLayer)_room.layers.Single(_l => _l.name == "Instances");
				Drop(_desk, _room, _module, layer, _project.Project.FindResourceByName("obj_player"));
				GMRInstance instance = Assert.Single(layer.instances);
				var area = (GUIBase)((dynamic)_module).RoomEditArea;

				Command.execute("open_item_properties", new List<ResourceBase> { instance });
				Frame(_desk);
				Window properties = area.FindGadget<Window>("instance_properties", true);
				var layout = ((GUIBase)area).Layout;
				Click(_desk, properties.FindGadget<Button>("instance_creationcode", true));
				// the room's zoom is reset, then it pans to the code window (its animation's frames):
				// half-way through its 250 ms the view stands part-way, at the end it stands at the end
				point start = new point(layout.ClipOffsetX, layout.ClipOffsetY);
				var watch = System.Diagnostics.Stopwatch.StartNew();
				while (watch.ElapsedMilliseconds < 125)
					Frame(_desk);
				point mid = new point(layout.ClipOffsetX, layout.ClipOffsetY);
				while (watch.ElapsedMilliseconds < 500)
					Frame(_desk);
				point end = new point(layout.ClipOffsetX, layout.ClipOffsetY);
				Assert.True(!mid.Equals(start) && !mid.Equals(end), $"{start} {mid} {end}");
				Assert.InRange(mid.x, Math.Min(start.x, end.x), Math.Max(start.x, end.x));
				Assert.InRange(mid.y, Math.Min(start.y, end.y), Math.Max(start.y, end.y));
				var tab = (SolbeTec.GUI.Gadgets.Documents.TextDocumentTabItem)area.FindGadget<SolbeTec.GUI.Gadgets.Documents.DocumentTabItem>("text_editor_tab", true);
				rect view = area.AbsoluteClipRect, code = tab.GetParentWindow().AbsoluteContentRect;
				Assert.True(code.x >= view.x && code.y >= view.y && code.right <= view.right && code.bottom <= view.bottom);

				Click(_desk, tab.TabPanel);
				Type(_desk, "hp = 3;");
				SolbeTec.Tests.MiscPlugins.ProjectLifeCycleTests.CtrlS();
				Assert.Equal("hp = 3;", File.ReadAllText(Path.Combine(_project.Dir, "rooms", "rm_edit", $"InstanceCreationCode_{instance.name}.gml")));
				CodePublisher.SetActive(false);
			}, _wide: true);
		}

		// The command a search result runs to open an instance's creation code opens it, for an
		// instance the room was loaded with as for one placed since: its code window comes up in
		// the room.
		[Fact]
		public void TheOpenInstanceCodeCommandOpensALoadedAndAPlacedInstancesCode()
		{
			string layers = Layers.Replace(@"""instances"": []", @"""instances"": [ { ""resourceType"": ""GMRInstance"", ""resourceVersion"": ""1.0"", ""name"": ""inst_hen"",
    ""objectId"": { ""name"": ""obj_player"", ""path"": ""objects/obj_player/obj_player.yy"" }, ""x"": 320.0, ""y"": 240.0, ""properties"": [] } ]");
			InRoomEditor((_desk, _project, _room, _module) =>
			{
				// the preferences' load, which sets code editor 1 up; new code is code
				SolbeTec.Core.Utils.Preferences.PreferencesManager.OnLoaded.Throw();
				_project.Project.defaultScriptType = eDefaultScriptType.GML;
				var layer = (GMRInstanceLayer)_room.layers.Single(_l => _l.name == "Instances");
				GMRInstance hen = Assert.Single(layer.instances);
				Drop(_desk, _room, _module, layer, _project.Project.FindResourceByName("obj_player"));
				GMRInstance cow = layer.instances.Single(_i => _i != hen);
				var area = (GUIBase)((dynamic)_module).RoomEditArea;
				int opened = 0;
				foreach (GMRInstance instance in new[] { hen, cow })
				{
					Command.execute_object("open_instance_code", _module, instance);
					Frame(_desk);
					var code = new List<GUIBase>();
					area.FindGadgets(ref code, _g => _g is SolbeTec.GUI.Gadgets.Documents2.DocumentWindow && _g.LayoutID?.Name == "instance_code_window");
					Assert.Equal(++opened, code.Count);
				}
				CodePublisher.SetActive(false);
			}, _layers: layers, _wide: true);
		}

		// In a project opened with a saved room, an instance placed anew and given a loaded
		// instance's name in its name box (typed, Enter) keeps its own.
		[Fact]
		public void ANewInstanceGivenALoadedInstancesNameIsRefused()
		{
			string layers = Layers.Replace(@"""instances"": []", @"""instances"": [ { ""resourceType"": ""GMRInstance"", ""resourceVersion"": ""1.0"", ""name"": ""inst_hen"",
    ""objectId"": { ""name"": ""obj_player"", ""path"": ""objects/obj_player/obj_player.yy"" }, ""x"": 320.0, ""y"": 240.0, ""properties"": [] } ]");
			InRoomEditor((_desk, _project, _room, _module) =>
			{
				var layer = (GMRInstanceLayer)_room.layers.Single(_l => _l.name == "Instances");
				Assert.Equal("inst_hen", Assert.Single(layer.instances).name);
				Drop(_desk, _room, _module, layer, _project.Project.FindResourceByName("obj_player"));
				GMRInstance cow = layer.instances.Single(_i => _i.name != "inst_hen");
				string cowName = cow.name;

				Command.execute("open_item_properties", new List<ResourceBase> { cow });
				var boxes = new List<GUIBase>();
				((GUIBase)((dynamic)_module).RoomEditArea).FindGadgets(typeof(TextBox), boxes, true, true);
				var name = (TextBox)boxes.Single(_b => _b.BindPropertyName == "name" && ((TextBox)_b).Text == cowName);
				for (int i = 0; i < 3; i++)
					Frame(_desk);
				Click(_desk, name);
				Press(_desk, Key.A, Scancode.A, KeyModifiers.LeftControl);
				Type(_desk, "inst_hen");
				Press(_desk, Key.Enter, Scancode.Return);
				Assert.Equal(cowName, cow.name);
				Assert.Equal("inst_hen", layer.instances.Count(_i => _i.name == "inst_hen") == 1 ? "inst_hen" : null);
			}, _layers: layers, _wide: true);
		}

		[Fact]
		public void AnInstancePlacedIsListedWithItsObjectsName()
		{
			InRoomEditor((_desk, _project, _room, _module) =>
			{
				var layer = (GMRInstanceLayer)_room.layers.Single(_l => _l.name == "Instances");
				Drop(_desk, _room, _module, layer, _project.Project.FindResourceByName("obj_player"));
				// the layer selected, the instance panel lists its items; the next frames lay its rows out
				Command.execute("select_layers", _room, new ResourceList<GMRLayer> { layer }, layer);
				var panel = (GUIBase)_module.GetType().GetField("InstancePanel", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_module);
				for (int i = 0; i < 3; i++)
				{
					WindowManager.OnPreProcess.Throw(TimeSpan.FromMilliseconds(16));
					SolbeTec.IDE.WindowManager.PostInput();
					SolbeTec.IDE.WindowManager.UpdateLayout(320, 240);
				}
				Assert.Single(layer.instances);
				var labels = new List<GUIBase>();
				panel.FindGadgets(typeof(Label), labels);
				Assert.Contains(labels, _l => ((Label)_l).Caption == "obj_player");
			});
		}

		[Fact]
		public void ALayerNameRefusedLeavesTheLabelShowingTheLayersName()
		{
			InRoomEditor((_project, _room, _module) =>
			{
				Command.execute("open_layer_view");
				var layer = _room.layers.Single(_l => _l.name == "Instances");
				Command.execute("select_layers", _room, new ResourceList<GMRLayer> { layer }, layer);
				Command.execute("rename_selected_layer", _room);
				Label label = LayersView(_module).Nodes.Single(_n => _n.Tag == layer).FindGadget<Label>("layer_editlabel");
				// a blank name is refused by the layer
				label.EditBox.Text = " ";
				label.EditBox.OnInputComplete.Throw(" ");
				Assert.Equal(("Instances", "Instances"), (layer.name, label.Caption));
			});
		}

		[Fact]
		public void ALayerAddedIsRenamedReorderedAndHidden()
		{
			InRoomEditor((_desk, _project, _room, _module) =>
			{
				Command.execute("open_layer_view");
				TreeView view = LayersView(_module);

				// the layer panel's menu adds an instance layer on top
				view.ContextMenu.FindGadget<Button>("add_root_instance").OnButtonClick.Throw();
				GMRLayer added = _room.layers[0];
				Assert.Equal((typeof(GMRInstanceLayer), "Instances_1"), (added.GetType(), added.name));

				// selected, its node's label is edited in place
				Command.execute("select_layers", _room, new ResourceList<GMRLayer> { added }, added);
				Command.execute("rename_selected_layer", _room);
				TreeViewNode node = view.Nodes.Single(_n => _n.Tag == added);
				Label label = node.FindGadget<Label>("layer_editlabel");
				label.EditBox.Text = "Enemies";
				label.EditBox.OnInputComplete.Throw("Enemies");
				Assert.Equal("Enemies", added.name);

				// the background's node dragged with the mouse onto the top of its node's row goes above it
				WindowManager manager = SolbeTec.IDE.WindowManager;
				// frames of the IDE, in which the tree's nested rows take their heights (a level a frame)
				for (int i = 0; i < 8; i++) { manager.UpdateLayout(1024, 768); manager.PostLayout(); }
				rect from = view.Nodes[^1].NodeRow.AbsoluteContentRect, row = node.NodeRow.AbsoluteContentRect;
				foreach (var (x, y, buttons) in new[] { (from.x + 8, from.y + from.h / 2, eMouseButtons.None), (from.x + 8, from.y + from.h / 2, eMouseButtons.Left),
					(row.x + 8, row.y + 1, eMouseButtons.Left), (row.x + 8, row.y + 1, eMouseButtons.None) })
				{
					manager.HandleMouse((int)x, (int)y, buttons);
					manager.UpdateLayout(1024, 768);
					manager.PostLayout();
				}
				Assert.Equal(new[] { "Background", "Enemies" }, _room.layers.Take(2).Select(_l => _l.name));

				// and its visibility box hides it
				CheckBox visible = node.FindGadget<CheckBox>("layer_visible");
				Assert.True(visible.Checked);
				visible.MouseUpEvent(0f, 0f, eMouseButtons.Left);
				Assert.False(added.visible);
			}, _frame: true);
		}

		// A right click on the layer panel's empty foot opens its menu of labelled one-line entries; a click on the second,
		// Add Background Layer, adds a background layer (not the first entry's instance layer) and closes the menu.
		[Fact]
		public void TheLayerPanelsMenuSecondEntryAddsABackgroundLayer()
		{
			InRoomEditor((_desk, _project, _room, _module) =>
			{
				Command.execute("open_layer_view");
				TreeView view = LayersView(_module);
				WindowManager manager = SolbeTec.IDE.WindowManager;
				for (int i = 0; i < 8; i++) { manager.UpdateLayout(1024, 768); manager.PostLayout(); }
				rect r = view.AbsoluteContentRect;
				foreach (eMouseButtons buttons in new[] { eMouseButtons.None, eMouseButtons.Right, eMouseButtons.None })
				{
					manager.HandleMouse((int)(r.x + r.w / 2), (int)(r.y + r.h - 4), buttons);
					manager.UpdateLayout(1024, 768);
					manager.PostLayout();
				}
				ContextMenu menu = manager.Desktops.SelectMany(_d => manager.GetDesktopDetails(_d).OnTopWindowList).OfType<ContextMenu>().Single(_m => _m.IsActive);
				MenuEntry[] entries = menu.Entries.ToArray();
				Assert.Equal(new[] { "Add Instance Layer", "Add Background Layer" }, entries.Take(2).Select(_e => _e.LabelGadget?.Caption));
				Assert.All(entries, _e => Assert.InRange(_e.AbsoluteContentRect.h, 1, 40));
				int count = _room.layers.Count;
				Click(entries[1]);
				Assert.Equal((count + 1, typeof(GMRBackgroundLayer)), (_room.layers.Count, _room.layers[0].GetType()));
				Assert.False(menu.IsActive);
			}, _frame: true);
		}

		/// <summary>A press and release of the left button on the middle of _gadget, through the window manager.</summary>
		internal static void Click(GUIBase _gadget)
		{
			WindowManager manager = SolbeTec.IDE.WindowManager;
			manager.UpdateLayout(1024, 768);
			rect r = _gadget.AbsoluteContentRect;
			foreach (eMouseButtons buttons in new[] { eMouseButtons.None, eMouseButtons.Left, eMouseButtons.None })
			{
				manager.HandleMouse((int)(r.x + r.w / 2), (int)(r.y + r.h / 2), buttons);
				manager.UpdateLayout(1024, 768);
				manager.PostLayout();
			}
		}

		// The layer window's add button opens the add-layer grid at the mouse; its instance layer
		// button adds an instance layer on top.
		[Fact]
		public void TheAddLayerGridAddsALayer()
		{
			InRoomEditor((_project, _room, _module) =>
			{
				Command.execute("open_layer_view");
				var layers = (GUIBase)_module.GetType().GetField("ms_layerWindow", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
				// the window's add button, pressed with the mouse over the room (the grid opens at the mouse)
				SolbeTec.IDE.WindowManager.HandleMouse(100, 100, eMouseButtons.None);
				layers.FindGadget<Button>("add_layer_button").OnButtonClick.Throw();
				var desktop = SolbeTec.IDE.WindowManager.GetDesktopDetails(WindowManager.CurrentDesktopID);
				var grid = desktop.OnTopWindowList.Concat(desktop.WindowList).OfType<PopupWindow>().Single(_w => _w.GetType().Name == "RoomEditor_CreateLayerWindow");
				var labels = new List<GUIBase>();
				grid.FindGadgets(typeof(Label), labels);
				Click(labels.Single(_l => ((Label)_l).LocalisationCaption == "RoomEdLayer_Instance").parent);
				Assert.Equal((typeof(GMRInstanceLayer), "Instances_1"), (_room.layers[0].GetType(), _room.layers[0].name));
				Assert.True(grid.Closing || grid.parent == null);
			});
		}

		[Fact]
		public void AUILayersFlexPanelGivenASizeIsFollowedByItsChild()
		{
			InRoomEditor((_project, _room, _module) =>
			{
				// the layer panel's menu makes the project's room UI with a UI layer (its manager finds the
				// room's desktop among the program's desktops)
				SolbeTec.IDE.WindowManager.AddDesktopEmpty(0, 0, 320, 240, "room ui");
				Command.execute("open_layer_view");
				LayersView(_module).ContextMenu.FindGadget<Button>("add_root_uilayer").OnButtonClick.Throw();
				var ui = (GMRoomUI)_project.Project.GetResourcesByType<GMRoomUI>().Single();
				GMRUILayer layer = Assert.Single(ui.GetUILayers());

				// the UI panel's "add flex panel" into the layer, then into that panel
				object uiPanel = Call(_module, "get_RoomUIPanel");
				var panel = (GMRFlexPanel)Call(uiPanel, "AddNewLayer", typeof(GMRFlexPanel), layer);
				var child = (GMRFlexPanel)Call(uiPanel, "AddNewLayer", typeof(GMRFlexPanel), panel);
				// the layout the editor keeps (its tick lays the layers out again after a change)
				object layout = _module.GetType().Assembly.GetType("SolbeTec.Plugins.RoomEditor.YogaNodeManager").GetProperty("Instance").GetValue(null);
				float ChildWidth()
				{
					Call(layout, "Refresh");
					return ((rect)Call(layout, "GetNodeRect", child, layer, Call(_module, "get_DesktopId"))).w;
				}
				ChildWidth();
				child.width = new FlexValue(50f, eYGUnit.Percent);
				panel.width = new FlexValue(200f);
				Assert.Equal(100f, ChildWidth());
				panel.width = new FlexValue(300f);
				Assert.Equal(150f, ChildWidth());
			});
		}

		[Fact]
		public void ClosingTheRoomTabClosesTheRoom()
		{
			InRoomEditor((_project, _room, _module) =>
			{
				TabItem tab = ((dynamic)_module).RoomTab;
				Command.execute("close_room_editor");
				Assert.Null(tab.TabControlGadget);
				var open = (System.Collections.IDictionary)_module.GetType().GetField("OpenRooms", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
				Assert.False(open.Contains(_room));
			});
		}

		[Fact]
		public void APathDroppedOnTheSelectedPathLayerIsItsPath()
		{
			InRoomEditor((_desk, _project, _room, _module) =>
			{
				var layer = (GMRPathLayer)_room.layers.Single(_l => _l.name == "Path");
				Command.execute("select_layers", _room, new ResourceList<GMRLayer> { layer }, layer);
				Assert.Same(layer, Assert.Single((IEnumerable<GMRLayer>)((dynamic)_module).RoomEditArea.SelectedLayers));
				var path = new GMPath { name = "path_walk" };
				Drop(_desk, _room, _module, layer, path);
				Assert.Same(path, layer.pathId);
			});
		}
			[Fact]
		public void ATilePaintedWithTheBrushIsErased()
		{
			InRoomEditor((_project, _room, _module) =>
			{
				var layer = (GMRTileLayer)_room.layers.Single(_l => _l.name == "Tiles");
				// the selected tile layer opens the tile window, where the second tile is picked in its display
				Command.execute("select_layers", _room, new ResourceList<GMRLayer> { layer }, layer);
				Assert.Equal("ts_tiles", layer.tilesetId.name);
				GUIBase tiles = LayerContents(_module, layer);
				dynamic editing = tiles.GetType().GetProperty("EditingTool").GetValue(tiles);
				var window = (GUIBase)_module.GetType().Assembly.GetType("SolbeTec.Plugins.RoomEditor.Tools.RoomEditor_TileEditing")
					.GetField("ms_tileWindow", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
				// docked beside the room (a dock's new tab keeps its panel in the tab's page)
				Assert.NotNull(SolbeTec.IDE.WindowManager.FindContainingDock(window, out _, out _, out _));
				var display = window.FindGadget<PanArea>("display_panel");
				// the tab's layout children are in its page, not on its 24 px button
				Assert.Same(window.FindGadget<TabItem>("standard_tab").TabPanel, display.parent);
				// the display (bound to the layer's tile set) takes tiles once the tile set's sprite has loaded
				Assert.True(SpinWait.SpinUntil(() =>
				{
					SolbeTec.FileAPI.FileSystem.Tick(false);
					return (bool)display.GetType().GetProperty("ValidTextures", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(display);
				}, 10000), "the display holds no loaded tile set");
				// a click on the second tile as the display shows it (16x16 tiles from its top left, unzoomed)
				display.OnMouseDown.Throw(24f, 8f, eMouseButtons.Left);
				display.OnMouseOver.Throw(24f, 8f, eMouseButtons.Left);
				display.OnMouseUp.Throw(24f, 8f, eMouseButtons.None);
				display.OnMouseOver.Throw(24f, 8f, eMouseButtons.None);

				// the brush (the default tool) paints where the left button is held on the layer
				void Stroke()
				{
					tiles.OnEnter.Throw(40f, 20f, eMouseButtons.None);
					tiles.OnMouseDown.Throw(40f, 20f, eMouseButtons.Left);
					tiles.OnMouseOver.Throw(40f, 20f, eMouseButtons.Left);
					tiles.OnMouseUp.Throw(40f, 20f, eMouseButtons.None);
					tiles.OnMouseOver.Throw(40f, 20f, eMouseButtons.None);
				}
				Stroke();
				Assert.Equal(1u, layer.tiles.GetTileIndex(2, 1));

				// the eraser's tool button, then the same stroke clears it
				Button eraser = ((List<Button>)editing.ButtonInstances).Single(_b => _b.LayoutID?.Name == "tile_eraser");
				eraser.OnButtonStateChange.Throw(true);
				Stroke();
				Assert.Equal(0u, layer.tiles[2, 1]);
			}, _tiles: true);
		}
		// Layers of two rooms opened together from the inspector (its edit button hands them to the
		// layers' extension): the open room selects only its own layer, and the other room's layer
		// is left for its own room to open.
		[Fact]
		public void LayersOfTwoRoomsOpenedFromTheInspectorSelectEachOnlyInItsOwnRoom()
		{
			InRoomEditor((_desk, _project, _room, _module) =>
			{
				using var gadgets = SolbeTec.Tests.MiscPlugins.MarketplaceTests.RegisterPluginGadgets();
				// the inspector's extensions, as the IDE's start-up loads them (the room editor's among them)
				SolbeTec.Inspector.InspectorAssetExtManager.Initialise();
				Command.execute("LoadAssetExtensions");
				var layer = _room.layers.Single(_l => _l.name == "Instances");
				var other = new GMRoom { name = "rm_other" };
				var otherLayer = new GMRInstanceLayer { name = "Instances" };
				other.layers.Add(otherLayer);
				other.PostDeserialise(_project.Project);

				var targets = new List<ResourceBase> { layer, otherLayer };
				SolbeTec.Inspector.InspectorAssetExtManager.GetExtension(typeof(GMRInstanceLayer)).OpenResourceEditors(ref targets);
				Assert.Same(layer, Assert.Single((IEnumerable<GMRLayer>)((dynamic)_module).RoomEditArea.SelectedLayers));
				Assert.Same(otherLayer, Assert.Single(targets));
			});
		}

		// Instances of two rooms opened together from the inspector: the other room's instance is
		// left for its own room to open.
		[Fact]
		public void InstancesOfTwoRoomsOpenedFromTheInspectorLeaveTheOtherRoomsInstance()
		{
			InRoomEditor((_desk, _project, _room, _module) =>
			{
				using var gadgets = SolbeTec.Tests.MiscPlugins.MarketplaceTests.RegisterPluginGadgets();
				SolbeTec.Inspector.InspectorAssetExtManager.Initialise();
				Command.execute("LoadAssetExtensions");
				var layer = (GMRInstanceLayer)_room.layers.Single(_l => _l.name == "Instances");
				Drop(_desk, _room, _module, layer, _project.Project.FindResourceByName("obj_player"));
				GMRInstance placed = Assert.Single(layer.instances);
				var other = new GMRoom { name = "rm_other" };
				var otherLayer = new GMRInstanceLayer { name = "Instances" };
				var otherInstance = new GMRInstance { name = "inst_other" };
				otherLayer.instances.Add(otherInstance);
				other.layers.Add(otherLayer);
				other.PostDeserialise(_project.Project);

				var targets = new List<ResourceBase> { placed, otherInstance };
				SolbeTec.Inspector.InspectorAssetExtManager.GetExtension(typeof(GMRInstance)).OpenResourceEditors(ref targets);
				Assert.Same(otherInstance, Assert.Single(targets));
			});
		}

			[Fact]
		public void TheUIInstancesAreShiftedInTheCreationOrder()
		{
			InRoomEditor((_desk, _project, _room, _module) =>
			{
				// a room instance, and an instance on the project room UI's layer, in that order
				SolbeTec.IDE.WindowManager.AddDesktopEmpty(0, 0, 320, 240, "room ui");
				Command.execute("open_layer_view");
				LayersView(_module).ContextMenu.FindGadget<Button>("add_root_uilayer").OnButtonClick.Throw();
				GMRUILayer uiLayer = Assert.Single(((GMRoomUI)_project.Project.GetResourcesByType<GMRoomUI>().Single()).GetUILayers());
				var layer = (GMRInstanceLayer)_room.layers.Single(_l => _l.name == "Instances");
				Drop(_desk, _room, _module, layer, _project.Project.FindResourceByName("obj_player"));
				GMRInstance placed = Assert.Single(layer.instances);
				var onUI = new GMRInstance { name = "inst_ui" };
				uiLayer.AddResource(onUI);
				_room.instanceCreationOrder = new ResourceList<GMRInstance> { placed, onUI };

				// the creation order window's "shift up" moves the UI's instances to the start, "shift down" to the end
				Window window = ((dynamic)_module).OpenInstanceCreationOrder();
				window.FindGadget<Button>("shift_ui_up", true).OnButtonClick.Throw();
				Assert.Equal(new[] { onUI, placed }, _room.instanceCreationOrder);
				window.FindGadget<Button>("shift_ui_down", true).OnButtonClick.Throw();
				Assert.Equal(new[] { placed, onUI }, _room.instanceCreationOrder);
			});
		}
	

		// A project whose included files define a room effect (datafiles/filterdef.json, here a filter with no
		// parameters) lists it, once opened, in the effect types the inspector shows for a layer selected in the room editor.
		[Fact]
		public void AnEffectTheProjectDefinesIsListedForALayerSelectedInTheRoomEditor()
		{
			InRoomEditor((_desk, _project, _room, _module) =>
			{
				SolbeTec.Tests.MiscPlugins.MarketplaceTests.RegisterPluginGadgets();
				SolbeTec.Inspector.InspectorLayout.Initialise();
				var inspector = SolbeTec.Tests.MiscPlugins.MarketplaceTests.Module<SolbeTec.Plugins.MiscPlugins.Inspector.InspectorModule>();
				try
				{
					Command.execute("open_layer_view");
					var layer = _room.layers.Single(_l => _l.name == "Instances");
					Click(LayersView(_module).Nodes.Single(_n => _n.Tag == layer).NodeRow);
					var types = new List<GUIBase>();
					inspector.m_inspectorPanel.FindGadgets(typeof(SolbeTec.GUI.Gadgets.Inspector.Room.InspectorLayerEffectType), types, true, true);
					Assert.Contains(((ComboBox)Assert.Single(types)).SelectionListBox.Items, _i => ((Label)_i).Caption == "Tint");
				}
				finally
				{
					inspector.Dispose();
				}
			}, _filterDef: @"{ ""name"": ""tint"", ""displayname"": ""Tint"", ""type"": ""filter"", ""parameters"": [] }");
		}

		// The inspector the room editor opens beside the room (docked in the left dock) shows the
		// room's settings on a click on the room's tab; a width typed into its box and Enable Views
		// clicked are the room's, and saved with it.
		[Fact]
		public void ARoomWidthTypedIntoTheInspectorAndEnableViewsClickedReachTheRoom()
		{
			InRoomEditor((_desk, _project, _room, _module) =>
			{
				using var gadgets = SolbeTec.Tests.MiscPlugins.MarketplaceTests.RegisterPluginGadgets();
				SolbeTec.Inspector.InspectorLayout.Initialise();
				// the inspector's extensions, as the IDE's start-up loads them (the room editor's among them)
				SolbeTec.Inspector.InspectorAssetExtManager.Initialise();
				Command.execute("LoadAssetExtensions");
				// the inspector as the room editor's open_inspector makes it: the room, docked left in the second tab
				var inspector = new SolbeTec.Plugins.MiscPlugins.Inspector.InspectorModule();
				inspector.Initialise(new ModulePackage(new WindowInterface(SolbeTec.IDE.WindowManager, inspector),
					new object[] { new List<ResourceBase> { _room }, false, default(eDockContainerType), 1 }));
				try
				{
					Click(_desk, (TabItem)((dynamic)_module).RoomTab);
					for (int i = 0; i < 5; i++)
						Frame(_desk);
					// the room's Settings and Views categories, opened by a click on their headers (at once: their animation runs on frame times)
					var categories = new List<GUIBase>();
					inspector.m_inspectorPanel.FindGadgets(typeof(SolbeTec.GUI.Gadgets.Inspector.InspectorCategoryPanel), categories, true, true);
					SolbeTec.GUI.Gadgets.Inspector.InspectorCategoryPanel Category(string _caption)
						=> categories.Cast<SolbeTec.GUI.Gadgets.Inspector.InspectorCategoryPanel>().Single(_c => _c.HeaderLabel.Caption == _caption);
					SolbeTec.Core.Utils.Preferences.PreferencesManager.Set("cloud.General Settings.Disable Animations", true);
					try
					{
						Click(_desk, Category("Settings").HeaderLabel);
						var boxes = new List<GUIBase>();
						Category("Settings").FindGadgets(typeof(NumericTextBox), boxes, true, true);
						var width = (NumericTextBox)boxes.First(_b => ((NumericTextBox)_b).Text == "640");
						Click(_desk, width.TextBox);
						Press(_desk, Key.A, Scancode.A, KeyModifiers.LeftControl);
						Type(_desk, "800");
						Press(_desk, Key.Enter, Scancode.Return);
						Assert.Equal(800, _room.roomSettings.Width);

						Click(_desk, Category("Views").HeaderLabel);
						var checks = new List<GUIBase>();
						Category("Views").FindGadgets(typeof(SolbeTec.GUI.Gadgets.Inspector.InspectorCheckbox), checks, true, true);
						// Enable Views, the first of its check boxes
						Click(_desk, checks[0]);
						Assert.True(_room.viewSettings.enableViews);
					}
					finally
					{
						SolbeTec.Core.Utils.Preferences.PreferencesManager.Set("cloud.General Settings.Disable Animations", false);
					}
					Assert.Equal(800, SavedAndLoadedBack(_project).roomSettings.Width);
				}
				finally
				{
					inspector.Dispose();
				}
			}, _frame: true, _wide: true);
		}

		// An instance of an object with a variable, clicked in the room, lists the variable in the
		// inspector's Variables; its override button clicked and a value typed into its box are
		// the instance's, saved in the room's .yy.
		[Fact]
		public void AnInstancesVariableOverriddenInTheInspectorIsSavedWithTheRoom()
		{
			InRoomEditor((_desk, _project, _room, _module) =>
			{
				using var gadgets = SolbeTec.Tests.MiscPlugins.MarketplaceTests.RegisterPluginGadgets();
				SolbeTec.Inspector.InspectorLayout.Initialise();
				SolbeTec.Inspector.InspectorAssetExtManager.Initialise();
				Command.execute("LoadAssetExtensions");
				var inspector = new SolbeTec.Plugins.MiscPlugins.Inspector.InspectorModule();
				inspector.Initialise(new ModulePackage(new WindowInterface(SolbeTec.IDE.WindowManager, inspector),
					new object[] { new List<ResourceBase> { _room }, false, default(eDockContainerType), 1 }));
				SolbeTec.Core.Utils.Preferences.PreferencesManager.Set("cloud.General Settings.Disable Animations", true);
				try
				{
					for (int i = 0; i < 5; i++)
						Frame(_desk);
					// the instance, under the middle of the room's view, clicked there
					var area = (GUIBase)((dynamic)_module).RoomEditArea;
					rect view = area.AbsoluteContentRect;
					area.Layout.ConvertScreenPositionToRelative(view.x + view.w / 2, view.y + view.h / 2, out float x, out float y);
					area.Layout.ConvertRelativePositionToChildSpace(x, y, out x, out y);
					GMRInstance instance = ((GMRInstanceLayer)_room.layers.Single(_l => _l.name == "Instances")).instances[0];
					(instance.x, instance.y) = (x - 4, y - 4);
					Frame(_desk);
					Click(_desk, area);
					var found = new List<GUIBase>();
					inspector.m_inspectorPanel.FindGadgets(typeof(SolbeTec.GUI.Gadgets.Inspector.InspectorCategoryPanel), found, true, true);
					var variables = found.Cast<SolbeTec.GUI.Gadgets.Inspector.InspectorCategoryPanel>().Single(_c => _c.HeaderLabel.Caption == "Variables");
					Click(_desk, variables.HeaderLabel);
					var labels = new List<GUIBase>();
					variables.FindGadgets(typeof(Label), labels, true, true);
					Assert.Contains(labels, _l => ((Label)_l).Caption == "speed");
					Click(_desk, variables.FindGadget<Button>("override_button", true));
					Click(_desk, variables.FindGadget<NumericTextBox>("input", true).TextBox);
					Press(_desk, Key.A, Scancode.A, KeyModifiers.LeftControl);
					Type(_desk, "7.5");
					Press(_desk, Key.Enter, Scancode.Return);
					// saved, and loaded back from the room's .yy, the instance holds the override
					GMOverriddenProperty saved = Assert.Single(((GMRInstanceLayer)SavedAndLoadedBack(_project).layers.Single(_l => _l.name == "Instances")).instances[0].properties);
					Assert.Equal(("speed", "7.5"), (saved.varName, saved.value));
				}
				finally
				{
					SolbeTec.Core.Utils.Preferences.PreferencesManager.Set("cloud.General Settings.Disable Animations", false);
					inspector.Dispose();
				}
			}, _frame: true, _wide: true, _layers: Layers.Replace(@"""instances"": []", @"""instances"": [ { ""resourceType"": ""GMRInstance"", ""resourceVersion"": ""1.0"", ""name"": ""inst_hen"",
    ""objectId"": { ""name"": ""obj_player"", ""path"": ""objects/obj_player/obj_player.yy"" }, ""x"": 0.0, ""y"": 0.0, ""properties"": [] } ]"),
			_playerProperties: @"{ ""resourceType"": ""GMObjectProperty"", ""resourceVersion"": ""1.0"", ""name"": ""speed"", ""varType"": 0, ""value"": ""1"",
  ""rangeEnabled"": false, ""rangeMin"": 0.0, ""rangeMax"": 10.0, ""listItems"": [], ""multiselect"": false, ""filters"": [] }");
		}

		// The project closed with the room's editor open closes the editor, its place kept in the
		// project's layout; opened again, the project reopens the room's editor once the layout is restored.
		[Fact]
		public void ARoomOpenAsTheProjectClosesClosesWithItAndReopensWithIt()
		{
			InRoomEditor((_project, _room, _module) =>
			{
				var open = (System.Collections.IDictionary)_module.GetType().GetField("OpenRooms", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
				MacroExpansion.Add("local_directory", Path.Combine(_project.Dir, "local"));
				SolbeTec.Tests.MiscPlugins.ProjectLifeCycleTests.WithProjectLayout(() =>
				{
					SolbeTec.IDE.CloseProject();
					Assert.Empty(open);

					// the workspace the IDE always has open
					SolbeTec.IDE.WindowManager.OpenLocalisedWorkspaceTab("Workspace_TabTitle");
					SolbeTec.IDE.OpenProject(Path.Combine(_project.Dir, "Game.yyp"), false);
					SolbeTec.Tests.MiscPlugins.ProjectLifeCycleTests.Pump(() => open.Count > 0);
					Assert.Equal("rm_edit", Assert.Single(open.Keys.Cast<GMRoom>()).name);
				});
			});
		}

		// The room tab's status labels: the mouse moved over the room shows where it is in the room, and the
		// selected instance layer its hint.
		[Fact]
		public void TheStatusLabelsShowTheMousePositionInTheRoomAndTheSelectedLayer()
		{
			InRoomEditor((_desk, _project, _room, _module) =>
			{
				var layer = _room.layers.Single(_l => _l.name == "Instances");
				Command.execute("select_layers", _room, new ResourceList<GMRLayer> { layer }, layer);
				_desk.Layout();
				GUIBase tab = ((TabItem)((dynamic)_module).RoomTab).TabPanel;
				GUIBase area = ((dynamic)_module).RoomEditArea;
				string At(float _x)
				{
					area.OnMouseMove.Throw(_x, 20f, eMouseButtons.None);
					_desk.Layout();
					_desk.Manager.PostLayout();
					return tab.FindGadget<Label>("mouse_pos", true).Caption;
				}
				string first = At(20), second = At(60);
				Assert.Matches(@"^x: -?\d+ y: -?\d+$", first);
				Assert.NotEqual(first, second);
				Assert.Matches(@"^x: -?\d+ y: -?\d+$", tab.FindGadget<Label>("mouse_grid_pos", true).Caption);
				Assert.Equal("Instance Layer Status", tab.FindGadget<Label>("layer_info", true).Caption);
			});
		}

		// The zoom widget's grid settings, opened from its grid button's drop-down: a width typed into them is
		// the selected layer's grid width.
		[Fact]
		public void AGridWidthTypedIntoTheZoomWidgetsGridSettingsIsTheLayersGrid()
		{
			InRoomEditor((_desk, _project, _room, _module) =>
			{
				var layer = _room.layers.Single(_l => _l.name == "Instances");
				Command.execute("select_layers", _room, new ResourceList<GMRLayer> { layer }, layer);
				_desk.Layout();
				var zoom = (SolbeTec.GUI.Gadgets.ToolWidget.ZoomWidget)((dynamic)_module).RoomEditArea.ZoomWidget;
				((ToggleButton)zoom.GridToggleButton.Tag).OnButtonStateChange.Throw(true);
				var settings = zoom.GridSettingsGadget;
				Assert.NotNull(settings.ColourPalette);
				Assert.NotNull(settings.SnapToGrid);
				// the text as typed into the width box
				settings.GridSizeX.TextBox.Text = "48";
				Assert.Equal(48, layer.gridX);
			});
		}
	}
}
