using System.Linq;
using System.Text;
using Newtonsoft.Json;
using SolbeTec.Resources;
using Xunit;
using static SolbeTec.Core.Utils.Yoga;

namespace SolbeTec.Tests.Resources
{
	/// <summary>
	/// The project UI's tree as the room editor builds it: folders, UI layers and flex panels are written to the
	/// file and read back with their layout values, and a hidden or locked node hides or locks what is under it.
	/// </summary>
	public class RoomUIFlexTests
	{
		public RoomUIFlexTests()
		{
			// as the program has them by the time a room is edited: the file functions, the resource kinds (ide_loaded's scan)
			FileIO.SetDefaultFileFunctions();
			ResourceInfo.FindAllResources();
		}

		[Fact]
		public void FlexPanelTreeIsSavedAndReadBack()
		{
			var ui = new GMRoomUI { name = "RoomUI" };
			var folder = new GMRUIFolder { name = "Menus" };
			var layer = new GMRUILayer { name = "Main", flexDirection = YGFlexDirection.YGFlexDirectionRow };
			var panel = new GMRFlexPanel { name = "FlexPanel", width = new FlexValue(200f), height = new FlexValue(50f, eYGUnit.Percent), positionType = YGPositionType.YGPositionTypeAbsolute, clipContent = true };
			var item = new GMRInstance { name = "inst_button" };
			item.CreateItemFlexProperties();
			item.flexProperties.tileH = true;
			Assert.True(panel.AddResource(item));
			Assert.True(layer.AddResource(panel));
			Assert.True(folder.AddResource(layer));
			Assert.True(ui.AddResource(folder));

			string json = Encoding.UTF8.GetString(global::SolbeTec.Resources.YYPSerialiser.Code.ToJsonUtf8FileImage(ui));
			var back = JsonConvert.DeserializeObject<GMRoomUI>(json, JSONSerialiseInfo.DefaultSettings);

			var backLayer = Assert.IsType<GMRUILayer>(Assert.IsType<GMRUIFolder>(back.children.Single()).children.Single());
			Assert.Equal(YGFlexDirection.YGFlexDirectionRow, backLayer.flexDirection);
			var backPanel = Assert.IsType<GMRFlexPanel>(backLayer.children.Single());
			Assert.Equal((200f, eYGUnit.Point), (backPanel.width.value, backPanel.width.unit));
			Assert.Equal((50f, eYGUnit.Percent), (backPanel.height.value, backPanel.height.unit));
			Assert.Equal(YGPositionType.YGPositionTypeAbsolute, backPanel.positionType);
			Assert.True(backPanel.clipContent);
			Assert.True(Assert.IsType<GMRInstance>(backPanel.children.Single()).flexProperties.tileH);
		}

		[Fact]
		public void HiddenOrLockedFolderHidesAndLocksTheLayersInIt()
		{
			var ui = new GMRoomUI();
			var folder = new GMRUIFolder();
			var layer = new GMRUILayer();
			folder.AddResource(layer);
			ui.AddResource(folder);

			Assert.True(layer.IsVisible);
			folder.visible = false;
			Assert.False(layer.IsVisible);
			Assert.True(layer.GetVisibleState(out bool hiddenAbove));
			Assert.True(hiddenAbove);

			Assert.False(layer.IsLocked);
			ui.locked = true;
			Assert.True(layer.IsLocked);
			Assert.False(layer.GetLockedState(out bool lockedAbove));
			Assert.True(lockedAbove);
		}

		[Fact]
		public void FoldersTakeLayersButNotItems()
		{
			var folder = new GMRUIFolder();
			Assert.True(folder.AcceptsChildType(typeof(GMRUILayer)));
			Assert.False(folder.AcceptsChildType(typeof(GMRInstance)));
			Assert.True(new GMRFlexPanel().AcceptsChildType(typeof(GMRInstance)));
		}
	}
}
