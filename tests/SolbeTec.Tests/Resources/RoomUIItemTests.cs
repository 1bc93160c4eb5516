using SolbeTec.Resources;
using Xunit;

namespace SolbeTec.Tests.Resources
{
	/// <summary>
	/// Room text items: the origin point the room editor draws and moves them by, and a change of
	/// an item's flex properties reaching the item's watchers (the room editor's UI layout listens there).
	/// </summary>
	public class RoomUIItemTests
	{
		[Theory]
		[InlineData(eOrigin.TopLeft, 0f, 0f)]
		[InlineData(eOrigin.MiddleCentre, 50f, 20f)]
		[InlineData(eOrigin.BottomRight, 100f, 40f)]
		[InlineData(eOrigin.Custom, 0f, 0f)]
		public void TextItemOriginFallsWhereItsAnchorSays(eOrigin _origin, float _x, float _y)
		{
			var text = new GMRTextItem { origin = _origin };
			text.GetOriginPos(100f, 40f, out float x, out float y);
			Assert.Equal((_x, _y), (x, y));
		}

		[Fact]
		public void FlexPropertyChangeReachesTheItem()
		{
			var item = new GMRInstance { flexProperties = new InstanceFlexProps() };
			string changed = null;
			((IChangeable)item).StartWatchingForChange((_sender, _property) => changed = _property, null);
			item.flexProperties.stretchWidth = true;
			Assert.Equal(nameof(InstanceFlexProps.stretchWidth), changed);
		}
	}
}
