/*
 * Checks image loading and the strip helpers. A PNG written by TelvoTia.GetBinaryPNG reads back
 * through ImageRef with the same size and pixel values, and strip file names give frame counts
 * that must divide the width.
 */
using System.IO;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.Resources;
using Xunit;

namespace SolbeTec.Tests.CoreUtils
{
	public class ImageTests
	{
		[Fact]
		public void PngFileLoadsIntoAnImageRefWithItsPixels()
		{
			uint[] pixels = { 0xFF0000FFu, 0xFF00FF00u, 0xFFFF0000u, 0x80FFFFFFu, 0x00000000u, 0xFF123456u };
			string file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".png");
			File.WriteAllBytes(file, TelvoTia.GetBinaryPNG(3, 2, pixels));

			// ImageRef reads through FileIO's hooks, which point here at the real disk.
			FileIO.onFileExists = File.Exists;
			FileIO.onReadDataFile = File.ReadAllBytes;
			var image = new ImageRef(file);
			Assert.True(image.Load(file));

			Assert.Equal(3, image.width);
			Assert.Equal(2, image.height);
			Assert.Equal(pixels, image.ReadRaw);
			File.Delete(file);
		}

		[Fact]
		public void StripNamesGiveFrameCountsAndStripsSplitIntoFrames()
		{
			// "strip4" with a width of 64 gives 4 frames of 16 pixels each; a width of 62 does not
			// divide by 4.
			Assert.Equal(FrameCountResult.OK, TelvoTiaUtils.GetStripFrameCount("walk_strip4.png", 64, out int frames));
			Assert.Equal(4, frames);
			Assert.Equal(FrameCountResult.InvalidImageSize, TelvoTiaUtils.GetStripFrameCount("walk_strip4.png", 62, out _));

			var strip = new TelvoTia(4, 1, new uint[] { 1, 2, 3, 4 });
			// A 4-by-1 strip split in 2 gives frames of 2 pixels each, and the second frame holds
			// 3 and 4.
			var split = TelvoTiaUtils.SplitStripImage(strip, 2);
			Assert.Equal(2, split.Count);
			Assert.Equal(new uint[] { 3, 4 }, split[1].GetPixelsUint(0));
		}
	}
}
