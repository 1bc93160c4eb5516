/*
 * Fills a rectangle between a drag start and end with a grid of repeated brush stamps, stepping by
 * the brush size in the drag's direction. Draw works out the stamp counts and reports the total
 * size and top-left corner through the optional init callback. It then calls the draw callback
 * once for each stamp origin.
 */
using System;

using SolbeTec.Core.Utils;
using SolbeTec.Plugins.TileSetEditor.RoomEditing;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.TileSetEditor.RoomEditing.TileBrushes
{
    public class TileSetEditor_TileRectTool : RoomEditorTilePrimitiveTool, ITileSetEditor_TileTool
    {
        public virtual eTileToolPriority Priority
        {
            get
            {
                return eTileToolPriority.High;
            }
        }
        public virtual string ToolType
        {
            get
            {
                return "Painting";
            }
        }
        public virtual string ButtonStyle
        {
            get
            {
                return "room_tool_tile_rect";
            }
        }
        public virtual string ButtonLayoutID
        {
            get
            {
                return "tile_rect";
            }
        }
        public string HotkeyName { get { return "Select Tile Rect Tool"; } }

        public TileSetEditor_TileRectTool()
        {
            // Sets the inherited undo description to this tool's label.
            m_UndoActionDescription = "Tile Rectangle";
        }

        protected override void Draw(ipoint _start, ipoint _end, ITileSetEditor_TileBrush _brush, GMTileSet _tileset, bool _snap, DrawInitAction _initAction, DrawCoordAction _drawAction)
        {
            int brushWidth = _brush.Width;
            int brushHeight = _brush.Height;

            int xdiff = _end.x - _start.x;
            int ydiff = _end.y - _start.y;

            int xsign = xdiff < 0 ? -1 : 1;
            int ysign = ydiff < 0 ? -1 : 1;

            xdiff = Math.Abs(xdiff);
            ydiff = Math.Abs(ydiff);

            int xcount = 0;
            int ycount = 0;

            // Snapping works in pixels: each drag distance is rounded up to a whole multiple, at
            // least one, of the LCM of the brush's pixel width and height, and the larger one is
            // used on both axes. Example: 16x16 tiles and a 2x1 brush give 32 and 16, LCM 32; a 3
            // by 1 tile drag becomes 64 and 32, so xcount 3 and ycount 5.
            if (_snap)
            {
                int tileWidth = _tileset.tileWidth;
                int tileHeight = _tileset.tileHeight;
                int brushXWidth = tileWidth * brushWidth;
                int brushYHeight = tileHeight * brushHeight;

                int lcm = LowestCommonMultiple(brushXWidth, brushYHeight);
                xdiff = Math.Max(1, (int)(Math.Ceiling((float)(xdiff * tileWidth) / (float)lcm))) * lcm;
                ydiff = Math.Max(1, (int)(Math.Ceiling((float)(ydiff * tileHeight) / (float)lcm))) * lcm;

                int maxDiff = Math.Max(xdiff, ydiff);
                xcount = (maxDiff / brushXWidth) + 1;
                ycount = (maxDiff / brushYHeight) + 1;
            }
            else
            {
                // The drag in tiles is rounded to whole brushes, plus the starting stamp: 5 tiles
                // with a 3-wide brush gives round(1.67) + 1 = 3.
                xcount = (int)Math.Round((float)xdiff / brushWidth) + 1;
                ycount = (int)Math.Round((float)ydiff / brushHeight) + 1;
            }
            
            ipoint start = new ipoint();

            if (_initAction != null)
            {
                // The corner is the smaller of the start and the last stamp origin on each axis: a
                // leftward drag of 3 stamps of width 2 from x 10 reports x 6.
                _initAction((xcount * brushWidth), (ycount * brushHeight), Math.Min(_start.x, _start.x + (xcount - 1) * brushWidth * xsign), Math.Min(_start.y, _start.y + (ycount - 1) * brushHeight * ysign));
            }

            for (int x = 0; x < xcount; x++)
            {
                for (int y = 0; y < ycount; y++)
                {
                    int xoff = brushWidth * x * xsign;
                    int yoff = brushHeight * y * ysign;
                    start.x = _start.x + xoff;
                    start.y = _start.y + yoff;
                    // The same ipoint instance is passed on every call and changed afterwards.
                    _drawAction(start);
                }
            }
        }

        /// <summary>
        /// Euclid's algorithm: gcd(32,16) makes b 32 % 16 = 0 after one pass and returns 16.
        /// </summary>
        protected int GreatestCommonDivisor(int a, int b)
        {
            while (b != 0)
            {
                int t = b;
                b = a % t;
                a = t;
            }
            return a;
        }
        protected int LowestCommonMultiple(int a, int b)
        {
            // Example: 32 * 16 / 16 = 32.
            return (a * b) / GreatestCommonDivisor(a, b);
        }
    }
}
