using Core.CoreOS.Graphics;
using Core.CoreOS.Library;
using Graphics.Text;
using SolbeTec.Graphics;
using Xunit;

namespace SolbeTec.Tests.Graphics
{
	/// <summary>Fonts drawn through textures need a desktop (a window and its renderer).</summary>
	[Collection("CoreOS SDL")]
	public class FontPageTests
	{
		private static readonly object ms_lock = new object();

		private static void EnsureScene()
		{
			lock (ms_lock)
			{
				if (DesktopManager.Current == null)
				{
					// as the IDE starts: the handle manager's idle action, then the scene
					UserIdleTimeActionManager.Init(() => 0);
					WeakReferenceUpdateManager.Init();
					Scene.Initialise();
					DesktopManager.Current = new Desktop(0, 0, 320, 240, "font pages", WindowState.Normal);
				}
			}
		}

		[Fact]
		public void GlyphsOfAFontArePackedIntoATexturePage()
		{
			EnsureScene();
			FontTTF font = FontManager.GetFont("DejaVu Sans", 16);
			Assert.Equal("DejaVu Sans", font.FamilyName);
			FontTTFforDPI dpiFont = font.FindByDPI(new Dpi(96));

			CachedGlyph a = dpiFont.GetGlyph('A');
			CachedGlyph w = dpiFont.GetGlyph('W');
			Assert.Same(a.slot.TexturePage, w.slot.TexturePage);
			Assert.NotEqual(a.slot.loc, w.slot.loc);
			int page = a.slot.TexturePage.width;
			Assert.True(page >= 256 && (page & (page - 1)) == 0);
			Assert.InRange(a.uv[0].x, 0f, 1f);
			Assert.True(a.uv[1].x > a.uv[0].x && a.uv[1].y > a.uv[0].y);

			Assert.True(dpiFont.GetWidth("WWW") > dpiFont.GetWidth("iii"));
			Assert.InRange(dpiFont.FontHeight, 16, 40);
		}

		[Fact]
		public void ACharacterOutsideTheBasicPlaneIsMeasuredAsOneGlyph()
		{
			EnsureScene();
			FontTTFforDPI dpiFont = FontManager.GetFont("DejaVu Sans", 16).FindByDPI(new Dpi(96));

			// U+1D400 (mathematical bold capital A) is in the font and is written as two UTF-16 halves
			CachedGlyph boldA = dpiFont.GetGlyph(0x1D400u);
			Assert.NotNull(boldA);
			Assert.Equal(boldA.advance, dpiFont.GetWidth("\U0001D400"));
		}

		[Fact]
		public void AFullGlyphPageGrowsAndKeepsItsSlots()
		{
			EnsureScene();
			var pages = new HbFontManager.FontTexturePageManager();
			HbFontManager.FontTexturePageSlot first = pages.AllocateSlot(20, 20, 12);
			HbFontManager.FontTexturePage page = first.Page;
			Assert.Equal(256, page.Size);
			float firstU = first.VX;
			// a slot that is collected goes back on its page's free list, so all are held
			var held = new System.Collections.Generic.List<HbFontManager.FontTexturePageSlot> { first };
			for (int i = 0; i < 200 && page.Size == 256; i++)
			{
				held.Add(pages.AllocateSlot(20, 20, 12));
				Assert.Same(page, held[^1].Page);
			}
			Assert.Equal(512, page.Size);
			// the first slot stays where it was, so its UVs halve
			Assert.Equal(firstU / 2, first.VX, 4);
			// rows above the old bottom edge continue to the right of the old page
			Assert.True(pages.AllocateSlot(20, 20, 12).X >= 256);
			System.GC.KeepAlive(held);
			// a glyph larger than any slot size gets none
			Assert.Null(pages.AllocateSlot(5000, 20, 12));
		}

		[Fact]
		public void AFreedSlotTooSmallForAGlyphIsNotReused()
		{
			EnsureScene();
			var pages = new HbFontManager.FontTexturePageManager();
			HbFontManager.FontTexturePageSlot small = pages.AllocateSlot(4, 4, 12);
			small.Dispose();

			// a glyph of the same point size, so the same page
			HbFontManager.FontTexturePageSlot big = pages.AllocateSlot(12, 12, 12);
			Assert.Same(small.Page, big.Page);
			Assert.Equal(12f, big.W);
			Assert.Equal(12f, big.H);
		}
	}
}
