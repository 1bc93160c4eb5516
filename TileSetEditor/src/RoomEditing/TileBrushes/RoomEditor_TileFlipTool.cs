/*
 * Flips a brush vertically: each used cell moves from second index y to height - 1 - y and passes
 * through PaintTile. The base class applies this to the brush, to the mask selection, or to a
 * single tile.
 */
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using SolbeTec.GUI;

namespace SolbeTec.Plugins.TileSetEditor.RoomEditing.TileBrushes
{
	public class RoomEditor_TileFlipTool : RoomEditorTileBitTool, ITileSetEditor_TileTool
	{
		protected override uint ExtraBitMask { get { return 0x80000000u; } }
		protected override string UndoActionName { get { return "Flip Tiles"; } }

		public eTileToolPriority Priority
		{
			get { return eTileToolPriority.High; }
		}
		
		public string ButtonStyle
		{
			get { return "room_tool_tile_flip"; }
		}

		public string ButtonLayoutID
		{
			get { return "tile_flip"; }
		}

		public string HotkeyName
		{
			get { return "Select Flip Tool"; }
		}
		
		/// <summary>
		/// Picks one of two bits depending on whether the tile is rotated; the mirror tool makes
		/// the opposite choice.
		/// </summary>
		protected override uint BitValue(uint _tileValue)
		{
			return TileMap.IsTileRotated(_tileValue) ? 0x10000000u : 0x20000000u;
		}

		protected override TileBrush ManipulateBrush(TileBrush _brush)
		{
			int width = _brush.Width;
			int height = _brush.Height;
			TileBrush tempBrush = new TileBrush(width, height);
			int mirrorX = height - 1;

			for (int yy = 0; yy < width; ++yy)
			{
				for (int xx = 0; xx < height; ++xx)
				{
					if (_brush.IsTileUsed(yy, xx))
					{
						tempBrush[yy, mirrorX - xx] = PaintTile(_brush[yy, xx]);
					}
				}
			}
			return tempBrush;
		}		
	}
}
