using System.Collections.Generic;
using System.Linq;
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
		private const string Layers = @"{ ""resourceType"": ""GMRInstanceLayer"", ""resourceVersion"": ""1.0"", ""name"": ""Instances"", ""depth"": 0, ""visible"": true, ""instances"": [], ""layers"": [] }";

		private static void InRoomEditor(System.Action<IdeProject, GMRoom, object> _test)
		{
			using var desk = new GuiDesk();
			IdeProject.SetUpIde();
			EditorPlugin.Run(() =>
			{
				using var project = new IdeProject(Layers);
				var room = (GMRoom)project.Project.FindResourceByName("rm_edit");
				object module = Command.execute("open_room_editor", (IReadOnlyList<ResourceBase>)new List<ResourceBase> { room });
				Assert.NotNull(module);
				_test(project, room, module);
			}, ("Skin", "SolbeTecSkin"), ("Languages", "SolbeTecLanguages"), ("RoomEditor", "RoomEditor"));
		}

		[Fact]
		public void AnInstanceAddedInTheRoomEditorIsSavedInTheRoomFile()
		{
			InRoomEditor((_project, _room, _module) =>
			{
			});
		}
	}
}
