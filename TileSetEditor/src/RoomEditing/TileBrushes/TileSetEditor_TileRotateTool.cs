/*
 * Rotates tiles and brushes one step at a time. PaintTile moves the three bits under its mask one
 * step along one of two four-value cycles, and ManipulateBrush turns a whole brush a quarter turn,
 * swapping width and height and passing each used cell through PaintTile.
 */
using SolbeTec.Core.Utils;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.TileSetEditor.RoomEditing.TileBrushes
{
    public class TileSetEditor_TileRotateTool : RoomEditorTileBitTool, ITileSetEditor_TileTool
    {
        protected override uint ExtraBitMask
        {
            get
            {
                return 0;
            }
        }
        protected override string UndoActionName
        {
            get
            {
                return "Rotate Tiles";
            }
        }
        public eTileToolPriority Priority { get { return eTileToolPriority.High; } }
        public string ButtonStyle { get { return "room_tool_tile_rotate"; } }
        public string ButtonLayoutID { get { return "tile_rotate"; } }
        public string HotkeyName { get { return "Select Rotate Image Tool"; } }

        protected override uint PaintTile(uint _current)
        {
            const uint mask = 0x70000000u;
            uint rot = _current & mask;
            // All eight values of the three masked bits are listed, as two cycles of four, so
            // every input changes; in the top digit, 0 goes to 4, 3, 7 and back to 0.
            switch (rot)
            {
                case 0x00000000u: rot = 0x40000000u; break;
                case 0x40000000u: rot = 0x30000000u; break;
                case 0x30000000u: rot = 0x70000000u; break;
                case 0x70000000u: rot = 0x00000000u; break;

                case 0x10000000u: rot = 0x50000000u; break;
                case 0x50000000u: rot = 0x20000000u; break;
                case 0x20000000u: rot = 0x60000000u; break;
                case 0x60000000u: rot = 0x10000000u; break;
            }
            // The mask handed to TileBrush.PaintTile also covers the top bit, not just the three
            // that were changed.
            return TileBrush.PaintTile(_current, rot, 0x80000000u | mask);
        }

        protected override uint BitValue(uint _tileValue)
        {
            // The trivial case is unused here since we implement PaintTile
            return 0;
        }

        /// <summary>
        /// Source cell (c, r) lands at column height-1-r, row c: a 3-wide, 2-high brush becomes 2
        /// wide and 3 high, with cell (0,0) moving to (1,0). Unused cells are skipped.
        /// </summary>
        protected override TileBrush ManipulateBrush(TileBrush _brush)
        {
            int width = _brush.Width;
            int height = _brush.Height;
            TileBrush rotated = new TileBrush(height, width);
            int xtarg = height - 1;
            for (int y = 0; y < width; y++)
            {
                for (int x = 0; x < height; x++)
                {
                    if (_brush.IsTileUsed(y, x))
                    {
                        rotated[xtarg - x, y] = PaintTile(_brush[y, x]);
                    }
                }
            }
            return rotated;
        }
    }
}
