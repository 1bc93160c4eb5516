using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Core.CoreOS.Input;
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
  { ""resourceType"": ""GMRPathLayer"", ""resourceVersion"": ""1.0"", ""name"": ""Path"", ""depth"": 100, ""visible"": true, ""pathId"": null, ""colour"": 4278190335, ""layers"": [] },
  { ""resourceType"": ""GMRBackgroundLayer"", ""resourceVersion"": ""1.0"", ""name"": ""Background"", ""depth"": 200, ""visible"": true, ""spriteId"": null, ""colour"": 4294967295, ""layers"": [] }";

		private static bool ms_undoFollowsFocus;

		private static void InRoomEditor(Action<IdeProject, GMRoom, object> _test)
		{
			using var desk = new GuiDesk();
			IdeProject.SetUpIde();
			// IDE.Initialise's undo set-up: the undo context follows the window focus
			if (!ms_undoFollowsFocus)
				SolbeTec.Core.Utils.UndoManager.Initialise();
			ms_undoFollowsFocus = true;
			EditorPlugin.Run(() =>
			{
				// the splash screen's "ide_loaded", on which the room editor registers its layer tools
				Command.execute("ide_loaded");
				using var project = new IdeProject(_roomLayers: Layers);
				var room = (GMRoom)project.Project.FindResourceByName("rm_edit");
				object module = Command.execute("open_room_editor", (IReadOnlyList<ResourceBase>)new List<ResourceBase> { room });
				Assert.NotNull(module);
				_test(project, room, module);
				// a frame's input pass, on which the editor's panels take the selected layer
				desk.Manager.PostInput();
			}, ("Skin", "SolbeTecSkin"), ("Languages", "SolbeTecLanguages"), ("RoomEditor", "RoomEditor"));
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

		private static string SavedRoom(IdeProject _project)
		{
			var done = new ManualResetEventSlim();
			bool ok = false;
			_project.Project.FullSave(_r => { ok = true; done.Set(); }, (_r, _p) => { }, _r => done.Set());
			Assert.True(done.Wait(TimeSpan.FromSeconds(30)) && ok, "save failed");
			return File.ReadAllText(Path.Combine(_project.Dir, "rooms", "rm_edit", "rm_edit.yy"));
		}

		private static void Undo(IdeProject _project) => _project.Project.ProjectUndo.Undo(SolbeTec.Core.Utils.UndoManager.GetParentContext());

		private static void Drop(GUIBase _target, ResourceBase _resource, float _x, float _y)
			=> _target.OnGadgetDropped.Throw(new List<GUIBase> { new Label { Tag = _resource } }, _x, _y);

		[Fact]
		public void ResourcesDroppedOnLayersAreSavedInTheRoomFile()
		{
			InRoomEditor((_project, _room, _module) =>
			{
				// an object on the instance layer makes an instance there
				var layer = (GMRInstanceLayer)_room.layers.Single(_l => _l.name == "Instances");
				Drop(LayerContents(_module, layer), _project.Project.FindResourceByName("obj_player"), 64f, 32f);
				GMRInstance instance = Assert.Single(layer.instances);
				Assert.Equal((64f, 32f), (instance.x, instance.y));

				// a sprite on the background layer is its sprite
				var background = (GMRBackgroundLayer)_room.layers.Single(_l => _l.name == "Background");
				var sprite = (GMSprite)_project.Project.FindResourceByName("spr_enemy");
				sprite.sequence = new GMSequence { playbackSpeed = 15 };
				Drop(LayerContents(_module, background), sprite, 0f, 0f);
				Assert.Same(sprite, background.spriteId);

				string yy = SavedRoom(_project);
				Assert.Contains("\"obj_player\"", yy);
				Assert.Contains("\"" + instance.name + "\"", yy);
				Assert.Contains("\"spr_enemy\"", yy);
			});
		}

		[Fact]
		public void AnInstancePlacedIsMovedAndDeletedWithUndo()
		{
			InRoomEditor((_project, _room, _module) =>
			{
				var layer = (GMRInstanceLayer)_room.layers.Single(_l => _l.name == "Instances");
				Drop(LayerContents(_module, layer), _project.Project.FindResourceByName("obj_player"), 64f, 32f);
				GMRInstance instance = Assert.Single(layer.instances);
				dynamic area = ((dynamic)_module).RoomEditArea;
				area.SelectItems(new List<ResourceBase> { instance });

				// the arrow key's command moves the selection a grid step
				Command.execute("move_selection_right");
				Assert.True(instance.x > 64f);
				Undo(_project);
				Assert.Equal(64f, instance.x);

				// the delete key takes it off the layer; undone, it is back
				((GUIBase)area).OnKeyDown.Throw(Key.Delete, Scancode.Delete, KeyModifiers.None, false);
				Assert.Empty(layer.instances);
				Undo(_project);
				Assert.Equal("obj_player", Assert.Single(layer.instances).objectId.name);
			});
		}

		[Fact]
		public void APathDroppedOnTheSelectedPathLayerIsItsPath()
		{
			InRoomEditor((_project, _room, _module) =>
			{
				var layer = (GMRPathLayer)_room.layers.Single(_l => _l.name == "Path");
				Command.execute("select_layers", _room, new ResourceList<GMRLayer> { layer }, layer);
				Assert.Same(layer, Assert.Single((IEnumerable<GMRLayer>)((dynamic)_module).RoomEditArea.SelectedLayers));
				var path = new GMPath { name = "path_walk" };
				Drop(LayerContents(_module, layer), path, 0f, 0f);
				Assert.Same(path, layer.pathId);
			});
		}
	}
}
