using SolbeTec.Core.Utils;
using SolbeTec.Plugins.ImageEditor.Data;
using Xunit;

namespace SolbeTec.Tests.ImageEditor
{
	public class Bitmap32FillTests
	{
		const uint White = 0xffffffff;
		const uint NearWhite = 0xfff8f8f8;
		const uint Black = 0xff000000;
		const uint Red = 0xff0000ff;

		// The fill tool's flood fill: spreads over pixels within the tolerance of the start pixel
		// and stops at a wall of another colour.
		[Fact]
		public void ColourFillStopsAtWallAndTakesNearColoursWithinTolerance()
		{
			var bitmap = new Bitmap32(new Colour(White), 5, 3);
			for (int y = 0; y < 3; y++)
				bitmap.Data[2 + y * 5] = Black;
			bitmap.Data[1 + 1 * 5] = NearWhite;

			bitmap.ColourFill(new ipoint(0, 0), new Colour(Red), new Bitmap32.ToleranceSettings(16, false), false, null);

			for (int y = 0; y < 3; y++)
			{
				Assert.Equal(Red, bitmap.Data[0 + y * 5]);
				Assert.Equal(Red, bitmap.Data[1 + y * 5]);
				Assert.Equal(Black, bitmap.Data[2 + y * 5]);
				Assert.Equal(White, bitmap.Data[3 + y * 5]);
			}
		}

		// A soft brush stroke: stamps overlapping on one pixel reach the brush's alpha and no more.
		[Fact]
		public void DrawLineWithAlphaMaskDoesNotBuildUpOverlappingStamps()
		{
			var canvas = new Bitmap32(4, 1);
			var brush = new Bitmap32(new Colour(0x800000ffu), 3, 1);

			canvas.DrawLine(new ipoint(1, 0), new ipoint(2, 0), brush, new Bitmap8(4, 1), null);

			Assert.Equal(0x800000ffu, canvas.Data[1]);
			Assert.Equal(0x800000ffu, canvas.Data[2]);
		}
	}
}
