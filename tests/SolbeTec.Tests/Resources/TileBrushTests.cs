/*
 * Exercises TileBrush and TileMap together. A brush marks cells with InheritTile, takes them from
 * a map, shrinks to their bounds and paints them back. The map's edit mask limits which cells
 * painting changes, and a parent map fills cells flagged with InheritBit.
 */
using SolbeTec.Resources;
using Xunit;

namespace SolbeTec.Tests.Resources
{
	/// <summary>
	/// The room editor's tile brushes: a selection cut from a map, trimmed and painted back
	/// elsewhere; painting held to the map's edit mask; a brush grown by writing left of it.
	/// </summary>
	public class TileBrushTests
	{
		[Fact]
		public void SelectionIsCutTrimmedAndPaintedElsewhere()
		{
			var map = new TileMap(4, 4);
			map[1, 1] = 5; map[2, 1] = 6;
			var selection = new TileBrush(4, 4);
			selection.InheritTile(1, 1); selection.InheritTile(2, 1);

			// With the 4x4 brush marking cells (1,1) and (2,1), shrinking gives x=1, y=1 and a 2x1
			// brush that holds 5, 6.
			selection.UpdateSelectionFromMap(map, true, true, true, null);
			selection.ShrinkBrush(out int x, out int y);
			selection.Paint(map, 0, 3, 0, 0, selection.Width, selection.Height);

			Assert.Equal((1, 1, 2, 1), (x, y, selection.Width, selection.Height));
			Assert.Equal("5, 6", selection.GetTileIndicesString());
			// The source cells now read 0 and (0,3), (1,3) hold 5 and 6, so the selection was cut,
			// not copied.
			Assert.Equal(new uint[] { 0, 0, 5, 6 }, new[] { map[1, 1], map[2, 1], map[0, 3], map[1, 3] });
		}

		[Fact]
		public void PaintingKeepsToTheEditMask()
		{
			// The mask is indexed [x, y]: column 0 is locked and column 1 editable, so only
			// map[1,0] takes the 7.
			var map = new TileMap(2, 1) { EditMask = new bool[,] { { false }, { true } } };
			var brush = new TileBrush(2, 1);
			brush[0, 0] = 7; brush[1, 0] = 7;
			brush.InheritTile(0, 0); brush.InheritTile(1, 0);

			brush.Paint(map, 0, 0, 0, 0, 2, 1);

			Assert.Equal((0u, 7u), (map[0, 0], map[1, 0]));
		}

		[Fact]
		public void WritingLeftOfTheBrushGrowsIt()
		{
			var brush = new TileBrush(1, 1);
			brush.SetTileIndex(0, 0, 3);
			brush.InheritTile(0, 0);

			// Writing at x = -1 grows the brush to 2x1 and shifts the old tile right, so the new
			// tile sits at (0,0) and the indices read "4, 3".
			brush.SetTileIndex(-1, 0, 4);
			brush.InheritTile(0, 0);

			Assert.Equal((2, 1), (brush.Width, brush.Height));
			Assert.Equal("4, 3", brush.GetTileIndicesString());
		}
		[Fact]
		public void CroppedLayerMapKeepsItsOriginAndInheritedTilesFollowTheParent()
		{
			var parent = new TileMap(3, 1);
			parent[2, 0] = 9;
			var map = new TileMap(4, 1);
			map[0, 0] = 4; map[2, 0] = TileMap.InheritBit;

			// The map is cropped from 4 to 3 wide at the origin. The cell at x=2 keeps InheritBit,
			// and UpdateInheritance gives it the parent's 9.
			map.ResizeMap(0, 0, 0, 0, 3, 1);
			map.UpdateInheritance(parent);

			Assert.Equal(3, map.Width);
			Assert.Equal(new uint[] { 4, 0, TileMap.InheritBit | 9 }, new[] { map[0, 0], map[1, 0], map[2, 0] });
		}
	}
}
