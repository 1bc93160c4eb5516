/*
 * Line tool built on the primitive-tool base: Draw spreads brush stamps evenly from the drag start
 * to its end and passes each stamp's origin to the draw callback. With snapping, the line is
 * forced to horizontal, vertical or diagonal in pixel space, and its length is rounded to whole
 * brushes.
 */
using System;
using System.Linq;

using SolbeTec.Core.Utils;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.TileSetEditor.RoomEditing.TileBrushes
{
    public class TileSetEditor_TileLineTool : RoomEditorTilePrimitiveTool, ITileSetEditor_TileTool
    {
        #region ITileSetEditor_TileTool implementation
        public virtual eTileToolPriority Priority { get { return eTileToolPriority.High; } }
        public virtual string ToolType { get { return "Painting"; } }
        public virtual string ButtonStyle { get { return "room_tool_tile_line"; } }
        public virtual string ButtonLayoutID { get { return "tile_line"; } }
        public string HotkeyName { get { return "Select Line Tool"; } }

        public TileSetEditor_TileLineTool()
        {
            // Used as the undo label when a line is committed.
            m_UndoActionDescription = "Tile Line";
        }
        #endregion

        protected override void Draw(SolbeTec.Core.Utils.ipoint _start, SolbeTec.Core.Utils.ipoint _end, ITileSetEditor_TileBrush _brush, GMTileSet _tileset, bool _snap, DrawInitAction _initAction, DrawCoordAction _drawAction)
        {
            int brushWidth = _brush.Width;
            int brushHeight = _brush.Height;

            int width = _end.x - _start.x;
            int height = _end.y - _start.y;

            // The signs keep the direction, while the lengths below work on absolute values.
            int dirX = Math.Sign(width);
            int dirY = Math.Sign(height);

            width = Math.Abs(width);
            height = Math.Abs(height);

            int desiredLength = 0;

            if (_snap)
            {
                int tileWidth = _tileset.tileWidth;
                int tileHeight = _tileset.tileHeight;
                
                int brushPixelWidth = tileWidth * brushWidth;
                int brushPixelHeight = tileHeight * brushHeight;

                width *= tileWidth;
                height *= tileHeight;

                int maxDim = Math.Max(width, height);
                // An axis shorter than half the longer one is dropped; otherwise it is set equal
                // to the longer one, giving a horizontal, vertical or 45-degree line in pixels.
                width = width < maxDim * 0.5f? 0 : maxDim;
                height = height < maxDim * 0.5f? 0 : maxDim;

                float brushesWidth = (float)width / brushPixelWidth;
                float brushesHeight = (float)height / brushPixelHeight;
            
                // Number of stamps: the longer run measured in brushes, rounded, plus one for the
                // starting stamp.
                desiredLength = (int)Math.Round(Math.Max(brushesWidth, brushesHeight))+1;

                //round it up to the bushWidth and the brushHeight
                if (brushesWidth > brushesHeight)
                {
                    // Rounds the dominant axis to a whole number of brushes and keeps a diagonal's
                    // other axis equal to it in pixels.
                    width = desiredLength * brushPixelWidth;
                    if (height > 0)
                    {
                        height = width;
                    }
                }
                else
                {
                    height = desiredLength * brushPixelHeight;
                    if (width > 0)
                    {
                        width = height;
                    }
                }

                // Converts back to tiles; integer division drops any partial tile.
                width /= tileWidth;
                height /= tileHeight;
            }
            else
            {
                float brushesWidth = ((float)width / brushWidth);
                float brushesHeight = ((float)height / brushHeight);
            
                // Example: start (0,0), end (7,2), 2x2 brush: 3.5 and 1 brushes; Math.Round gives
                // 4, so there are 5 stamps, width becomes 10 and height stays 2.
                desiredLength = (int)Math.Round(Math.Max(brushesWidth, brushesHeight))+1;

                // When both ratios are equal, both axes are extended.
                if (brushesWidth >= brushesHeight)
                {
                    width = desiredLength * brushWidth;
                }
                if (brushesHeight >= brushesWidth)
                {
                    height = desiredLength * brushHeight;
                }
            }

            //tiles per segment
            float tilesPerSegmentX = Math.Min(brushWidth, (float)(width+1) / Math.Max(1,desiredLength));
            // The per-stamp step is capped at the brush size, so consecutive stamps touch or
            // overlap. In the example X steps min(2, 11/5) = 2 and Y steps min(2, 3/5) = 0.6,
            // giving origins (0,0), (2,0), (4,1), (6,1), (8,2).
            float tilesPerSegmentY = Math.Min(brushHeight, (float)(height+1) / Math.Max(1, desiredLength));

            int i = 0;

            // One point object is reused for every callback, so callbacks must not keep a
            // reference to it.
            ipoint drawCoord = new ipoint();
            if (_initAction != null)
            {
                // Reports the bounding box of all stamps: the line's extent plus one brush, with
                // the corner on whichever side the line runs toward.
                _initAction(width + brushWidth, height + brushHeight, Math.Min(_start.x, _start.x + (width * dirX)), Math.Min(_start.y, _start.y + (height * dirY)));
            }
            // A do-while, so at least one stamp is drawn even for a zero-length drag.
            do
            {
                int dx = (int)Math.Floor(tilesPerSegmentX * i) * dirX;
                int dy = (int)Math.Floor(tilesPerSegmentY * i) * dirY;
                
                drawCoord.x = _start.x + dx;
                drawCoord.y = _start.y + dy;
                
                _drawAction(drawCoord);

                ++i;
            } while (i < desiredLength);
        }
    }
}
