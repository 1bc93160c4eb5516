/*
 * Finds DejaVu Sans through HbFontManager and checks measuring and HarfBuzz shaping on it: widths
 * grow with longer text and scale with point size, ligatures form only when asked, and Hebrew
 * letters come back reversed.
 */
using System.Linq;
using Graphics.Text;
using SharpFont;
using SolbeTec.Graphics;
using Xunit;

namespace SolbeTec.Tests.Graphics
{
	public class FontTests
	{
		/// <summary>
		/// Runs once before the first test in the class, because every font lookup below goes
		/// through the manager.
		/// </summary>
		static FontTests()
		{
			HbFontManager.Initialize();
		}

		private static HbFontFace DejaVu()
		{
			HbFontFace face = HbFontManager.GetFont("DejaVu Sans", StyleFlags.None);
			Assert.NotNull(face);
			return face;
		}

		[Fact]
		public void TrueTypeFontIsFoundAndMeasuresText()
		{
			HbFontFace face = DejaVu();
			face.MeasureString("Hello", 12, new Dpi(96), out float hello, out float height);
			face.MeasureString("Hello, world", 12, new Dpi(96), out float longer, out _);
			face.MeasureString("Hello", 24, new Dpi(96), out float bigger, out _);
			Assert.InRange(hello, 20f, 60f);
			Assert.True(longer > hello);
			// From 12 to 24 points at the same 96 DPI the width should double, within one decimal
			// place.
			Assert.Equal(hello * 2, bigger, 1);
			Assert.InRange(height, 12, 25);
		}

		[Fact]
		public void HarfBuzzShapesLigaturesAndRightToLeftRuns()
		{
			HbFontFace face = DejaVu();
			Assert.Equal(3, face.Shape("ffi", 12, new Dpi(96), false).Count);
			Assert.True(face.Shape("ffi", 12, new Dpi(96), true).Count < 3);
			// Hebrew comes out in display order: the last letter first.
			var hebrew = face.Shape("\u05D0\u05D1\u05D2", 12, new Dpi(96), true);
			Assert.Equal(new[] { 2, 1, 0 }, hebrew.Select(_g => _g.Cluster));
			// Glyph index 0 is a font's missing-glyph slot, so each Hebrew letter must map to a
			// real glyph.
			Assert.All(hebrew, _g => Assert.NotEqual(0u, _g.Index));
		}
	}
}
