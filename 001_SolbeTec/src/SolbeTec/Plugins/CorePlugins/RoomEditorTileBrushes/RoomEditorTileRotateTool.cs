/*
 * Tile rotation built on RoomEditorTileBitTool, configured here through ExtraBitMask,
 * UndoActionName and BitValue. PaintTile advances the three bits under 0x70000000 along a fixed
 * cycle. ManipulateBrush builds a new brush with width and height swapped. It moves each used tile
 * to its new position and passes it through PaintTile.
 */
using SolbeTec.Core;
using SolbeTec.Resources;
using SolbeTec.Core.Utils;
using SolbeTec.Plugins.CorePlugins.RoomEditorTools;
using SolbeTec.Plugins.CorePlugins.RoomEditorTileBrushes;

namespace SolbeTec.Plugins.CorePlugins.RoomEditorTileBrushes
{
    public class RoomEditorTileRotateTool : RoomEditorTileBitTool, IRoomEditorTileTool
    {
        public static string KeyboardShortcut { get { return "Z"; } }

        protected override uint ExtraBitMask { get { return 0; } }
        protected override string UndoActionName { get { return "Rotate Tiles"; } }

        #region IRoomEditorTileTool Implementation
        public eTileToolPriority Priority { get { return eTileToolPriority.High; } }

        public string ButtonStyle { get { return "room_tool_tile_rotate"; } }
        public string ButtonLayoutID { get { return "tile_rotate"; } }

        override protected uint PaintTile(uint _current)
        {
            uint mask = 0x70000000u;
            uint rotBits = (_current & mask);

          // The switch forms two four-step cycles of the top hex digit, 0→4→3→7→0 and 2→6→1→5→2.
          // Four applications return a tile to its starting bits, and every possible masked value
          // has a case.
          switch (rotBits)
          {
              case 0x00000000u:
                  rotBits = 0x40000000u;
                  break;
              case 0x40000000u:
                  rotBits = 0x30000000u;
                  break;
              case 0x20000000u:
                  rotBits = 0x60000000u;
                  break;
              case 0x10000000u:
                  rotBits = 0x50000000u;
                  break;
              case 0x30000000u:
                  rotBits = 0x70000000u;
                  break;
              case 0x50000000u:
                  rotBits = 0x20000000u;
                  break;
              case 0x60000000u:
                  rotBits = 0x10000000u;
                  break;
              case 0x70000000u:
                  rotBits = 0;
                  break;
          }

          // Passes the new bits with a mask that also covers 0x80000000, so that bit is written
          // along with the three cycled ones.
          return TileBrush.PaintTile(_current, rotBits, 0x80000000u | mask);
        }

        protected override uint BitValue(uint _tileValue)
        {
            return 0;
        }

        protected override TileBrush ManipulateBrush(TileBrush _brush)
        {
            int width = _brush.Width;
            int height = _brush.Height;

            // The result is height by width, and cell (x,y) moves to (height-1-y, x). For a brush
            // 2 wide and 3 high, cell (1,0) lands at (2,1) in the new 3-by-2 brush.
            TileBrush new_brush = new TileBrush(height, width);

            int dest_mirror_index = height - 1;

            for (int x = 0; x < width; ++x)
            {
                for (int y = 0; y < height; ++y)
                {
                    // Unused cells are not copied, so they stay as a newly created TileBrush
                    // leaves them.
                    if (_brush.IsTileUsed(x, y))
                    {
                        new_brush[dest_mirror_index - y, x] = PaintTile(_brush[x, y]);
                    }
                }
            }

            return new_brush;
        }
        #endregion
    }
}
