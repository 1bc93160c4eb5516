/*
 * Draws a straight line of brush stamps from the drag start to the current cell, relying on the
 * base class for input, undo and preview handling. Draw works out how many stamps to place and how
 * far apart they are. It then passes the bounding area to the init callback and reports each
 * stamp's top-left cell through the draw callback.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;

using drawing = System.Drawing;

namespace SolbeTec.Plugins.RoomEditor.Tools.TileBrushes
{
    public class RoomEditor_TileLineTool : RoomEditorTilePrimitiveTool, IRoomEditor_TileTool
    {
        //Interface implementation
        #region IRoomEditor_TileTool Implementation

        public string KeyboardShortcut
        {
            get { return ("RoomEditor.SelectLineTool"); }
        }
        public virtual eTileToolPriority Priority
        {
            get { return eTileToolPriority.High; }
        }
        public virtual string ToolType
        {
            get { return "Painting"; }
        }
        public virtual string ButtonStyle
        {
            get { return ("room_tool_tile_line"); }
        }
        public virtual string ButtonLayoutID
        {
            get { return ("tile_line"); }
        }
        #endregion IRoomEditor_TileTool Implementation

        public RoomEditor_TileLineTool()
        {
            // The base MouseUp uses this as the undo action's description.
            m_UndoActionDescription = "Tile Line";
        }
        
        protected override void Draw(ipoint _start, ipoint _end, IRoomEditor_TileBrush _brush,
                                        GMTileSet _tileset, bool _snap,
                                        DrawInitAction _initAction, DrawCoordAction _drawAction)
        {
			int brushWidth = _brush.Width;
			int brushHeight = _brush.Height;

			int x = _end.x - _start.x;
			int y = _end.y - _start.y;
			int dx = Math.Sign(x);
			int dy = Math.Sign(y);

			// The signs are kept in dx and dy so the rest works on distances and reapplies the
			// direction for each stamp.
			x = Math.Abs(x);
			y = Math.Abs(y);

			int steps = 0;

			// With snap on, the line is forced horizontal, vertical or diagonal: distances are
			// compared in pixels, and an axis shorter than half the longer one becomes 0;
			// otherwise it equals the longer. With 16x16 tiles and a 1x1 brush, a drag of (5, 2)
			// becomes 80 by 0 pixels, which gives 6 stamps along a row.
			if (_snap)
			{
				int tileWidth = _tileset.tileWidth;
				int tileHeight = _tileset.tileHeight;
				int scaledBrushWidth = tileWidth * brushWidth;
				int scaledBrushHeight = tileHeight * brushHeight;

				x *= tileWidth;
				y *= tileHeight;

				int max = Math.Max(x, y);

				x = (x < max * 0.5f) ? 0 : max;
				y = (y < max * 0.5f) ? 0 : max;

				float xBrushes = (float)x / (float)scaledBrushWidth;
				float yBrushes = (float)y / (float)scaledBrushHeight;

				// The + 1 and the do-while give at least one stamp, so start equal to end draws a
				// single stamp.
				steps = (int)Math.Round(Math.Max(xBrushes, yBrushes)) + 1;

				if (xBrushes > yBrushes)
				{
                    x = steps * scaledBrushWidth;

					//Try and fit other dimension
                    if (y > 0)
                    {
						y = x;
					}
				}
				else
				{
					y = steps * scaledBrushHeight;

					//Try and fit other dimension
					if (x > 0)
					{
						x = y;
					}
				}

				//Remapping to preserve tile size of 1
				x /= tileWidth;
				y /= tileHeight;
			}
			else
            {
				float xBrushes = (float)x / (float)brushWidth;
                float yBrushes = (float)y / (float)brushHeight;
				
				// Example: a 2x2 brush dragged by (6, 2) spans 3 and 1 brush lengths, which gives
				// 4 stamps, and x is stretched to 8 cells.
				steps = (int)Math.Round(Math.Max(xBrushes, yBrushes)) + 1;

                if (xBrushes >= yBrushes)
                {
                    x = steps * brushWidth;
                }

				if (yBrushes >= xBrushes)
                {
                    y = steps * brushHeight;
                }
            }

			// Capping the per-stamp step at the brush size keeps consecutive stamps no more than a
			// brush apart. In the example above the steps are 2 and 0.75, placing stamps at
			// offsets (0,0), (2,0), (4,1) and (6,2).
			float widthPerDraw = Math.Min(brushWidth, (float)(x + 1) / (float)Math.Max(1, steps));
			float heightPerDraw = Math.Min(brushHeight, (float)(y + 1) / (float)Math.Max(1, steps));

			int currentStep = 0;

			// One point is reused for every stamp; the base MouseUp callback changes it, which is
			// harmless because both fields are set afresh each step.
			ipoint tempPoint = new ipoint();

            //Initialise preview
            if (_initAction != null)
            {
                // The area is the line's extent plus one brush, starting at the lesser of the
                // start and the far end; in the example it is 10 by 4 cells at the start.
                _initAction(x + brushWidth, y + brushHeight, Math.Min(_start.x, _start.x + (x * dx)), Math.Min(_start.y, _start.y + (y * dy)));
            }

			do
            {
                int floatX = (int)Math.Floor((double)(widthPerDraw * currentStep)) * dx;
                int floatY = (int)Math.Floor((double)(heightPerDraw * currentStep)) * dy;

				tempPoint.x = _start.x + floatX;
				tempPoint.y = _start.y + floatY;

				_drawAction(tempPoint);
			}
			while (++currentStep < steps);
        }
        
        public override bool MouseDown(TileMap _map, IRoomEditor_TileBrush _brush, GMRTileLayer _layer,
                                        GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
        {
            // OnBeginUse is raised before the base records the anchor, even when no drag begins.
            OnBeginUse?.Invoke(this);

            return base.MouseDown(_map, _brush, _layer, _tileset, _coord, _buttons);
		}
        public override bool MouseUp(TileMap _map, IRoomEditor_TileBrush _brush, GMRTileLayer _layer,
                                        GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
        {
			OnEndUse?.Invoke(this);

			return base.MouseUp(_map, _brush, _layer, _tileset, _coord, _buttons);
		}
    }
}
