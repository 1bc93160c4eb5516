/*
 * Provides the shared drag-to-draw behaviour for shape tools that stamp a tile brush repeatedly
 * between two points. MouseDown records the anchor, MouseOver tracks the current cell, and MouseUp
 * hands both to the subclass's Draw. Draw reports each stamp position through a callback, which
 * paints the brush into the map inside one undo action. Preview runs the same Draw with two
 * different callbacks: one copies the covered tiles into a buffer and the other overlays the brush
 * on it. Positions are stored already shifted so the brush is centred on the cursor, and all drag
 * state is cleared after every MouseUp.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using SolbeTec.Plugins.RoomEditor.TileEditing;

using drawing = System.Drawing;

namespace SolbeTec.Plugins.RoomEditor.Tools.TileBrushes
{
    //Base class for primitive draw tools such as lines
    public abstract class RoomEditorTilePrimitiveTool
    {
        public IRoomEditor_TileTool.OnToolUseDelegate OnBeginUse { get; set; }
        public IRoomEditor_TileTool.OnToolUseDelegate OnEndUse { get; set; }

        /// <summary>
        /// Preview buffer shared by every instance of every subclass; it is reallocated only when
        /// the requested size changes, so an array handed back from Preview is overwritten in place
        /// by the next preview of the same size.
        /// </summary>
        private static uint[,] ms_previewMap = new uint[0, 0];

        /// <summary>
        /// Preview's coordinate callback indexes into the buffer and origin set up here, so Draw
        /// must call this before any DrawCoordAction when it is given.
        /// </summary>
        public delegate void DrawInitAction(int _totalWidth, int _totalHeight, int _minX, int _minY);
        /// <summary>
        /// The line tool passes the same point object for every stamp, and MouseUp's callback
        /// changes its fields.
        /// </summary>
        public delegate void DrawCoordAction(ipoint _coord);

        /// <summary>
        /// Both positions are already offset by ConvertCoord; m_mouseDownPos stays null until a
        /// press with a valid brush and a left or right button.
        /// </summary>
        protected ipoint m_mouseDownPos = null;
        protected ipoint m_mouseCurPos = null;

        private TileBrush m_eraseBrush;
		/// <summary>
		/// Set when MouseDown had to select the one-cell erase brush because no valid brush was
		/// chosen, so MouseUp deselects it again.
		/// </summary>
		private bool m_eraseBrushUsed = false;

        /// <summary>
        /// At most one is true during a drag; when both buttons are held, left wins and the drag
        /// paints.
        /// </summary>
        protected bool m_paint = false;
        protected bool m_erase = false;

        protected string m_UndoActionDescription = null;

        protected abstract void Draw(ipoint _start, ipoint _end, IRoomEditor_TileBrush _brush,
                                         GMTileSet _tileset, bool _snap,
                                         DrawInitAction _initAction, DrawCoordAction _drawAction);

        public virtual bool RoomEditorOnly { get { return false; } }
        public virtual bool IsDefaultBrushTool { get {return true;} }
		public virtual bool UsesSelectedBrush { get{ return true; } }
        public virtual bool UsesSelectedBrushSize { get{ return true; } }
        public virtual bool DeselectToolOnEscape { get {return true;} }
        public virtual bool OneShot { get { return false; } }

        public RoomEditorTilePrimitiveTool()
        {
			m_eraseBrush = new TileBrush(1, 1);
			m_eraseBrush[0, 0] = 1;
        }

        public virtual void ToolSelected(IRoomEditor_TileEditingTool _owner)
        {
			m_mouseDownPos = null;
            m_mouseCurPos = null;
        }
        public void ToolDeselected()
        {
			m_mouseDownPos = null;
            m_mouseCurPos = null;
        }

        public virtual bool MouseDown(TileMap _map, IRoomEditor_TileBrush _brush, GMRTileLayer _layer, 
            GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
        {
            // Only the first press of a drag sets the anchor; further presses are ignored until
            // MouseUp clears it.
            if (m_mouseDownPos == null)
            {
                m_paint = _buttons.HasFlag(eMouseButtons.Left);
                m_erase = !m_paint && _buttons.HasFlag(eMouseButtons.Right);


                // Right-click erase works with no brush chosen by temporarily selecting the
                // one-cell erase brush.
                if (m_erase && !_brush.Valid)
                {
					_brush.BrushSelected(m_eraseBrush, _layer);
					m_eraseBrushUsed = true;
				}

                if (_brush.Valid)
                {
                    if (m_paint || m_erase)
                    {
						int brushWidth = _brush.Width;
						int brushHeight = _brush.Height;

						// If the brush is still invalid or neither button is held, the anchor
						// stays null and the later MouseUp draws nothing.
						m_mouseDownPos = ConvertCoord(_coord, brushWidth, brushHeight);
					}
                }
            }

            return false;
		}
        public virtual bool MouseUp(TileMap _map, IRoomEditor_TileBrush _brush, GMRTileLayer _layer, 
            GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
        {
            bool result = false;

            // A drag also needs at least one MouseOver with a valid brush, since only that sets
            // m_mouseCurPos.
            if (m_mouseDownPos != null && m_mouseCurPos != null)
            {
				result = true;

				RoomEditorModule.StartTileMapUndoAction(_map, m_UndoActionDescription, _layer == null ? _map : null);

                int brushWidth = _brush.Width;
                int brushHeight = _brush.Height;

                ipoint gridAdjust = new ipoint();

                // Holding Control passes snap = true to Draw; no init callback is given because
                // painting needs no preview buffer.
                Draw(m_mouseDownPos, m_mouseCurPos, _brush, _tileset, (_buttons & eMouseButtons.ControlMod) != 0, null, (ipoint _drawcoord) =>
                {
                    // A stamp is valid when its rectangle overlaps the map at all, so a 3-wide
                    // brush at x = -2 still counts because it covers column 0.
                    bool drawcoordvalid = ValidCoord(_drawcoord, _map.Width, _map.Height, brushWidth, brushHeight);

                    // With a layer or an edit mask, stamps are clipped to the map and stamps
                    // wholly outside are skipped, so AdjustToZero is never called.
                    if (_layer != null || _map.EditMask != null)
                    {
						if (drawcoordvalid)
						{
                            // Example: a 3x3 brush at (-1, 2) on a 10x10 map gives offset (1, 0)
                            // and drawStart (0, 2). The brush is then painted from its second
                            // column, at most 2 columns and 3 rows wide.
                            int offsetX = Math.Max(0, -_drawcoord.x);
                            int offsetY = Math.Max(0, -_drawcoord.y);

                            ipoint drawStart = new ipoint(Math.Max(0, _drawcoord.x), Math.Max(0, _drawcoord.y));
                        
							irect brushRect = new irect(
                                offsetX,
                                offsetY,
								Math.Min(brushWidth - offsetX, _map.Width - drawStart.x),
								Math.Min(brushHeight - offsetY, _map.Height - drawStart.y), true);
							
							_brush.PaintMap(_map, drawStart, brushRect, m_paint ? eMouseButtons.Left : eMouseButtons.Right, false);
						}
                    }
                    else if (m_paint || drawcoordvalid)
                    {
                        if (m_paint)
                        {
							// gridAdjust holds the running minimum of the coordinates seen so far,
							// never above zero. Each coordinate is expressed relative to the
							// previous minimum for AdjustToZero, then relative to the new one.
							// Trace: a first x of -3 passes -3 to AdjustToZero and ends at 0 with
							// gridAdjust -3; a later x of -1 becomes 2, and gridAdjust stays -3.
							int adjustedGridAdjustX = Math.Min(_drawcoord.x, gridAdjust.x);
							int adjustedGridAdjustY = Math.Min(_drawcoord.y, gridAdjust.y);

							_drawcoord.x -= gridAdjust.x;
							_drawcoord.y -= gridAdjust.y;

							_map.AdjustToZero(_drawcoord.x, _drawcoord.y, brushWidth, brushHeight);

							_drawcoord.x -= adjustedGridAdjustX - gridAdjust.x;
							_drawcoord.y -= adjustedGridAdjustY - gridAdjust.y;

							gridAdjust.x = adjustedGridAdjustX;
							gridAdjust.y = adjustedGridAdjustY;
						}

						// Clamping the start to zero and limiting the rectangle to the map's
						// remaining width and height keeps it from reaching past the right or
						// bottom edge.
						ipoint drawStart = new ipoint(Math.Max(0, _drawcoord.x), Math.Max(0, _drawcoord.y));

						irect brushRect = new irect(0, 0,
                            Math.Min(brushWidth, _map.Width - drawStart.x),
                            Math.Min(brushHeight, _map.Height - drawStart.y), true);

                        if (m_erase)
                        {
                            // Erase trims the brush rectangle by the part lying left of or above
                            // the map.
                            brushRect = new irect(Math.Max(brushRect.left, -_drawcoord.x),
                                                    Math.Max(brushRect.top, -_drawcoord.y),
                                                    brushRect.right, brushRect.bottom, false);
                        }

						_brush.PaintMap(_map, drawStart, brushRect, m_paint ? eMouseButtons.Left : eMouseButtons.Right, false);
					}
                });

				_map.Tiles = _map.Tiles;	//Track tile changes

				RoomEditorModule.EndTileMapUndoAction(_map);
            }

            // Runs whether or not anything was drawn, so a fallback erase brush never stays
            // selected after release.
            if (m_eraseBrushUsed)
            {
				DeselectEraseBrush(_brush);
            }

            // The drag ends here even when nothing was drawn; the result is true only when a shape
            // was drawn inside an undo action.
            m_mouseDownPos = null;
			m_mouseCurPos = null;
            m_paint = false;
            m_erase = false;

            return result;
		}
        public virtual bool MouseOver(TileMap _map, IRoomEditor_TileBrush _brush, GMRTileLayer _layer, 
            GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
        {
			if (_brush != null && _brush.Valid)
			{
				int brushWidth = _brush.Width;
				int brushHeight = _brush.Height;

                // Tracked whether or not a button is held, so Preview can show the brush under the
                // cursor before a drag starts.
                m_mouseCurPos = ConvertCoord(_coord, brushWidth, brushHeight);

                return true;
            }

            return false;
		}
        public virtual void Preview(ref uint[,] _previewMap, ref ipoint _previewStart,
                        ref Colour[,] _overlayMap, ref ipoint _overlayStart,
                        IRoomEditor_TileBrush _brush, GMRTileLayer _layer, TileMap _tiles, ipoint _maxdim,
                        GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
        {
			// Nothing is previewed until MouseOver has stored a current position with a valid
			// brush.
			if (_coord != null && m_mouseCurPos != null && _brush != null && _brush.Valid)
            {
                int brushWidth = _brush.Width;
                int brushHeight = _brush.Height;

				_previewMap = new uint[brushWidth, brushHeight];

				uint[,] previewMap = null;
				ipoint previewStart = null;

				// Before a press, the start falls back to the current position, so Draw gets start
				// equal to end and previews a single stamp.
				Draw(m_mouseDownPos ?? m_mouseCurPos, m_mouseCurPos, _brush, _tileset, (_buttons & eMouseButtons.ControlMod) != 0,

                    delegate(int _totalWidth, int _totalHeight, int _minX, int _minY) 
                    {
                        // Reuses the shared buffer when its size matches, then fills it with the
                        // existing tiles of the covered area, using 0 for cells outside _maxdim.
                        if (ms_previewMap.GetLength(0) != _totalWidth || 
                            ms_previewMap.GetLength(1) != _totalHeight)
                        {
							ms_previewMap = new uint[_totalWidth, _totalHeight];
						}

                        previewMap = ms_previewMap;
                        previewStart = new ipoint(_minX, _minY);

						for (int previewX = 0; previewX < _totalWidth; ++previewX)
						{
                            for (int previewY = 0; previewY < _totalHeight; ++previewY)
                            {
                                int mapX = previewX + _minX;
                                int mapY = previewY + _minY;

                                previewMap[previewX, previewY] = (uint)(((mapX >= 0 && mapY >= 0 && mapX < _maxdim.x && mapY < _maxdim.y)) ? _tiles[mapX, mapY] : 0);
                            }
						}
					},

					delegate(ipoint _drawcoord)
                    {
						for (int brushx = 0; brushx < brushWidth; ++brushx)
						{
                            for (int brushy = 0; brushy < brushHeight; ++brushy)
                            {
								int xpos = brushx + _drawcoord.x;
								int ypos = brushy + _drawcoord.y;

                                // Only cells the brush uses and the map allows editing are
                                // changed: erasing shows 0, and painting asks the brush what the
                                // cell would become from its current preview value.
                                if (_brush.IsTileUsed(brushx, brushy) &&
                                    _tiles.CanEdit(xpos, ypos))
                                {
									int adjustedx = xpos - previewStart.x;
									int adjustedy = ypos - previewStart.y;

									previewMap[adjustedx, adjustedy] = m_erase? 0 : _brush.PreviewTile(new ipoint(brushx, brushy), previewMap[adjustedx, adjustedy]);
								}
							}
						}
					});

				// The caller receives the shared buffer, which replaces the brush-sized array
				// assigned above.
				_previewMap = previewMap;
				_previewStart = previewStart;
			}
		}
        public virtual bool OneShotActivated(TileMap _map, IRoomEditor_TileBrush _brush, GMRTileLayer _layer)
        {
            return false;
        }
        public virtual bool KeyboardShortcutActivated(TileMap _map, IRoomEditor_TileBrush _brush, GMRTileLayer _layer, ipoint _coord)
        {

            return false;
        }

        protected bool ValidCoord(ipoint _coord, int _mapWidth, int _mapHeight, int _brushWidth, int _brushHeight)
        {
			// The right and bottom tests use the corner alone, because a corner left of or above
			// the far edge already overlaps on that side.
			return ((_coord.x + _brushWidth) > 0 && _coord.x < _mapWidth && (_coord.y + _brushHeight) > 0 && _coord.y < _mapHeight);
        }

        protected ipoint ConvertCoord(ipoint _coord, int _brushWidth, int _brushHeight)
        {
            // The point is cloned so the caller's point is left unchanged. A 3-wide brush shifts x
            // by 1 and a 4-wide brush by 2, so (10, 5) with a 4x3 brush becomes (8, 4).
            ipoint result = (ipoint)_coord.Clone();

			result.x -= (int)Math.Floor(_brushWidth * 0.5f);
			result.y -= (int)Math.Floor(_brushHeight * 0.5f);

			return result;
		}

        protected void DeselectEraseBrush(IRoomEditor_TileBrush _brush)
		{
			_brush.BrushDeselected();
			m_eraseBrushUsed = false;
		}
	}
}
