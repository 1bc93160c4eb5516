using System.Collections.Generic;
using System.Linq;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.Tests.GUI;
using Xunit;

namespace SolbeTec.Tests.Editors
{
	/// <summary>
	/// The room editor plugin loaded by the plugin manager and opened on a room by its create command.
	/// </summary>
	[Collection("CoreOS SDL")]
	public class RoomEditorTests
	{
		private static GMRoom NewRoom()
		{
			var room = new GMRoom { name = "rm_edited" };
			room.layers.Add(new GMRInstanceLayer { name = "Instances" });
			room.layers.Add(new GMRBackgroundLayer { name = "Background" });
			return room;
		}

		[Fact]
		public void OpensOnARoom()
		{
			using var desk = new GuiDesk();
			using var plugin = new EditorPlugin("RoomEditor", desk);
			var room = NewRoom();

			var module = Command.execute("open_room_editor", (IReadOnlyList<ResourceBase>)new List<ResourceBase> { room });

			var editor = Assert.IsAssignableFrom<IResourceEditor>(module);
			Assert.Same(room, editor.GetResourceIds().Single());
		}
	}
}
