/*
 * Base for tools that stamp the selected brush along a shape dragged between two mouse positions.
 * MouseDown records the brush-centred start and whether the drag paints (left button) or erases
 * (right button), and MouseOver keeps updating the current position. MouseUp asks the subclass's
 * Draw for every brush origin between the two positions and paints the brush at each one inside a
 * single undo action. Preview runs the same Draw with an init callback that copies the covered
 * area of the map into a shared buffer, then stamps brush tiles into that buffer. The stored
 * positions must be cleared between drags, which ToolSelected, ToolDeselected and MouseUp each do.
 */
using System;
using System.Linq;

using SolbeTec.Core.Utils;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.TileSetEditor.RoomEditing.TileBrushes
{
    public abstract class RoomEditorTilePrimitiveTool
    {
        //tile map to use when drawing previews
        private static uint[,] ms_previewMap = new uint[0, 0];
        /// <summary>
        /// Null means no drag is in progress; MouseDown only starts a new drag while this is null.
        /// </summary>
        protected ipoint m_mouseDownPos = null;
        /// <summary>
        /// Set by MouseOver; MouseUp draws nothing unless both this and the down position are set.
        /// </summary>
        protected ipoint m_mouseCurPos = null;
        /// <summary>
        /// One-tile brush swapped in for right-button erasing when no valid brush is selected.
        /// </summary>
        private TileBrush m_eraseBrush;
        /// <summary>
        /// Records that MouseDown selected the erase brush, so MouseUp deselects it again.
        /// </summary>
        private bool m_eraseBrushUsed = false;
        protected bool m_paint = false;
        protected bool m_erase = false;
        /// <summary>
        /// Label for the undo action that MouseUp opens; subclasses set it in their constructors.
        /// </summary>
        protected string m_UndoActionDescription;

        /// <summary>
        /// Receives the top-left tile at which one copy of the brush is placed.
        /// </summary>
        public delegate void DrawCoordAction(ipoint _coord);
        public delegate void DrawInitAction(int _totalWidth, int _totalHeight, int _minX, int _minY);

        //Required methods

        //start = top left corner, end = bottom right corner, initAction will be called once before


        /// <summary>
        /// Draws a shape. _drawAction will be called for each tile in the screen that needs to be drawn.
        /// </summary>
        protected abstract void Draw(ipoint _start, ipoint _end, ITileSetEditor_TileBrush _brush, GMTileSet _tileset, bool _snap, DrawInitAction _initAction, DrawCoordAction _drawAction);

        //Default return values of Required methods
        public virtual bool RoomEditorOnly { get { return false; } }
        /// <summary>
        /// The default is the currently selected brush if no other is active
        /// </summary>
        public virtual bool IsDefaultBrushTool { get { return true; } }
        public virtual bool UsesSelectedBrush { get { return true; } }
        public virtual bool UsesSelectedBrushSize { get { return true; } }
        public virtual bool DeselectToolOnEscape { get { return true; } }
        public virtual bool OneShot { get { return false; } }

        public RoomEditorTilePrimitiveTool()
        {
            // Builds the 1x1 erase brush once, with its only cell set to 1.
            m_eraseBrush = new TileBrush(1, 1);
            m_eraseBrush[0, 0] = 1;
        }

        public virtual void ToolSelected(ITileSetEditor_TileEditingTool _owner)
        {
            // Drops any half-finished drag so the newly selected tool starts with no positions.
            m_mouseDownPos = null;
            m_mouseCurPos = null;
        }

        public void ToolDeselected()
        {
            m_mouseDownPos = null;
            m_mouseCurPos = null;
        }

        public virtual bool MouseDown(TileMap _map, ITileSetEditor_TileBrush _brush, GMRTileLayer _layer, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
        {
            // Ignored while a drag is active, so pressing a second button mid-drag does not
            // restart it.
            if (m_mouseDownPos == null)
            {
                // Left takes precedence: with both buttons held the drag paints, and erase is
                // chosen only for right without left.
                m_paint = ((_buttons & eMouseButtons.Left) != 0);
                m_erase = !m_paint && ((_buttons & eMouseButtons.Right) != 0);
                if (m_erase)
                {
                    // Erasing with no usable brush falls back to the 1x1 erase brush.
                    if (!_brush.Valid)
                    {
                        _brush.BrushSelected(m_eraseBrush, _layer);
                        m_eraseBrushUsed = true;
                    }
                }

                if (_brush.Valid)
                {
                    if (m_paint || m_erase)
                    {
                        int widthheight = _brush.Width;
                        int heightheight = _brush.Height;
                        // Stores the brush's top-left corner rather than the cursor tile, so the
                        // brush is centred on the clicked tile.
                        m_mouseDownPos = ConvertCoord(_coord, widthheight, heightheight);
                    }
                }
            }

            // Reports false even when a drag starts.
            return false;
        }

        public virtual bool MouseUp(TileMap _map, ITileSetEditor_TileBrush _brush, GMRTileLayer _layer, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
        {
            bool ret = false;
            // Both positions are needed; the current one comes from MouseOver.
            if (m_mouseDownPos != null && m_mouseCurPos != null)
            {
                ret = true;

                // When no layer is given, the map itself is passed as the third argument. All
                // painting below is grouped into this one undo action, which is closed after Draw
                // returns.
                TileSetEditorModule.StartTileMapUndoAction(_map, m_UndoActionDescription, _layer == null ? _map : null);

                int brushWidth = _brush.Width;
                int brushHeight = _brush.Height;

                ipoint gridAdjust = new ipoint();
                // The control modifier turns on snapping in Draw. gridAdjust starts at (0,0) and
                // persists across the callbacks of this one Draw.
                Draw(m_mouseDownPos, m_mouseCurPos, _brush, _tileset, ((int)_buttons & (int)eMouseButtons.ControlMod) != 0, null, (ipoint _drawcoord) =>
                {
                    // True when any part of the brush placed at this origin overlaps the map.
                    bool valid = ValidCoord(_drawcoord, _map.Width, _map.Height, brushWidth, brushHeight);
                    // With a layer or an edit mask, only placements that overlap the map are
                    // painted, clipped to the map.
                    if (_layer != null || _map.EditMask != null)
                    {
                        if (valid)
                        {
                            // Example: origin x = -2, brush width 5, map width 10 gives offset 2,
                            // painting point x 0 and a clipped width of min(3, 10) = 3.
                            int x1offset = Math.Max(0, -_drawcoord.x);
                            int y1offset = Math.Max(0, -_drawcoord.y);

                            ipoint paintingPoint = new ipoint(Math.Max(0, _drawcoord.x), Math.Max(0, _drawcoord.y));
                            irect rectangle = new irect(x1offset, y1offset, Math.Min(brushWidth - x1offset, _map.Width - paintingPoint.x), Math.Min(brushHeight - y1offset, _map.Height - paintingPoint.y), true);
                            _brush.PaintMap(_map, paintingPoint, rectangle, m_paint ? eMouseButtons.Left : eMouseButtons.Right, true);
                        }
                    }
                    else
                    {
                        // Without a layer or mask, painting proceeds even when the brush lies off
                        // the map, while erasing still needs overlap.
                        if (m_paint || valid)
                        {
                            if (m_paint)
                            {
                                // Rebases each origin to the smallest origin reached so far, a
                                // minimum that never exceeds 0; each origin ends as its value
                                // minus that minimum. Example: origins -3, then -1, then -5 end as
                                // 0, 2 and 0, with gridAdjust moving to -3 and then -5.
                                int minx = Math.Min(_drawcoord.x, gridAdjust.x);
                                int miny = Math.Min(_drawcoord.y, gridAdjust.y);

                                // AdjustToZero gets the origin relative to the previous
                                // gridAdjust; only afterwards is it made relative to the new
                                // minimum.
                                _drawcoord.x -= gridAdjust.x;
                                _drawcoord.y -= gridAdjust.y;
                                _map.AdjustToZero(_drawcoord.x, _drawcoord.y, brushWidth, brushHeight);

                                _drawcoord.x -= minx - gridAdjust.x;
                                _drawcoord.y -= miny - gridAdjust.y;
                                gridAdjust.x = minx;
                                gridAdjust.y = miny;
                            }

                            // Negative origins are clamped to 0 for the paint position.
                            ipoint paintingPoint = new ipoint(Math.Max(0, _drawcoord.x), Math.Max(0, _drawcoord.y));
                            irect rectangle = new irect(0, 0, Math.Min(brushWidth, _map.Width - paintingPoint.x), Math.Min(brushHeight, _map.Height - paintingPoint.y), true);

                            //Erase needs to erase relative to the top left corner of the brush
                            if (m_erase)
                            {
                                // Clips erase by the part of the brush lying left of or above
                                // the map.
                                rectangle = new irect(Math.Max(rectangle.left, -_drawcoord.x), Math.Max(rectangle.top, -_drawcoord.y), rectangle.right, rectangle.bottom, false);
                            }

                            _brush.PaintMap(_map, paintingPoint, rectangle, m_paint ? eMouseButtons.Left : eMouseButtons.Right, true);
                        }
                    }
                });

                // Closes the undo action opened above even if Draw produced no coordinates.
                TileSetEditorModule.EndTileMapUndoAction(_map);
            }

            // Runs even when nothing was drawn, so the fallback erase brush never outlives the
            // button press.
            if (m_eraseBrushUsed)
            {
                DeselectEraseBrush(_brush);
            }

            // Resets the drag so the next MouseDown can start a new one.
            m_mouseDownPos = null;
            m_mouseCurPos = null;
            m_paint = false;
            m_erase = false;

            // True only when a shape was committed.
            return ret;
        }

        public virtual bool MouseOver(TileMap _map, ITileSetEditor_TileBrush _brush, GMRTileLayer _layer, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
        {
            if (_brush != null)
            {
                if (_brush.Valid )
                {
                    int widthheight = _brush.Width;
                    int heightheight = _brush.Height;
                    // Tracks the brush-centred top-left under the cursor. Without a valid brush
                    // this returns false and keeps the old position.
                    m_mouseCurPos = ConvertCoord(_coord, widthheight, heightheight);
                    return true;
                }
            }
            
            return false;
        }

        public virtual void Preview(ref uint[,] _previewMap, ref ipoint _previewStart, ref Colour[,] _overlayMap, ref ipoint _overlayStart, ITileSetEditor_TileBrush _brush, GMRTileLayer _layer, TileMap _tiles, ipoint _maxdim, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
        {
            // Needs a hover position from MouseOver. Before a drag starts, Draw gets the same
            // point as both start and end.
            if (_coord != null && m_mouseCurPos != null && _brush != null && _brush.Valid == true)
            {
                int brushWidth = _brush.Width;
                int brushHeight = _brush.Height;

                _previewMap = new uint[brushWidth, brushHeight];
                uint[,] previewMap = null;
                ipoint previewStart = null;
                Draw(m_mouseDownPos != null ? m_mouseDownPos : m_mouseCurPos, m_mouseCurPos, _brush, _tileset, ((int)_buttons & (int)eMouseButtons.ControlMod) != 0, (int _totalWidth, int _totalHeight, int _minX, int _minY) =>
                {
                    // Reuses the static buffer when its size matches the area Draw reports.
                    if (ms_previewMap.GetLength(0) != _totalWidth || ms_previewMap.GetLength(1) != _totalHeight)
                    {
                        ms_previewMap = new uint[_totalWidth, _totalHeight];
                    }
                    previewMap = ms_previewMap;
                    previewStart = new ipoint(_minX, _minY);

                    for (int i = 0; i < _totalWidth; i++)
                    {
                        for (int j = 0; j < _totalHeight; j++)
                        {
                            int coordX = i + _minX;
                            int coordY = j + _minY;
                            // Cells outside 0.._maxdim read as 0, so the previewed shape may
                            // extend past the map.
                            previewMap[i, j] = (uint)(coordX >= 0 && coordY >= 0 && coordX < _maxdim.x && coordY < _maxdim.y ? _tiles[coordX, coordY] : 0);
                        }
                    }
                }, (ipoint _drawcoord) =>
                {
                    for (int i = 0; i < brushWidth; i++)
                    {
                        for (int j = 0; j < brushHeight; j++)
                        {
                            int coordX = i + _drawcoord.x;
                            int coordY = j + _drawcoord.y;

                            // Cells that are empty in the brush or not editable keep the value
                            // copied from the map.
                            if (_brush.IsTileUsed(i, j) && _tiles.CanEdit(coordX, coordY))
                            {
                                // Converts map coordinates to indices into the buffer, whose
                                // corner previewStart was set by the init callback.
                                int previewX = coordX - previewStart.x;
                                int previewY = coordY - previewStart.y;
                                // Erasing previews as 0; painting lets the brush combine its tile
                                // with the value underneath.
                                previewMap[previewX, previewY] = m_erase ? 0 : _brush.PreviewTile(new ipoint(i, j), previewMap[previewX, previewY]);
                            }
                        }
                    }
                });

                // The caller receives the shared buffer and its map-space corner.
                _previewMap = previewMap;
                _previewStart = previewStart;
            }
        }

        public virtual bool OneShotActivated(TileMap _map, ITileSetEditor_TileBrush _brush, GMRTileLayer _layer)
        {
            //do nothing
            return false;
        }

        public virtual bool KeyboardShortcutActivated(TileMap _map, ITileSetEditor_TileBrush _brush, GMRTileLayer _layer, ipoint _coord)
        {
            //do nothing
            return false;
        }

        protected bool ValidCoord(ipoint _coord, int _mapWidth, int _mapHeight, int _brushWidth, int _brushHeight)
        {
            // Example: brush width 3 at x = -2 overlaps because -2 + 3 > 0; at x = -3 the brush
            // ends just before column 0 and is rejected.
            return _coord.x + _brushWidth > 0 && _coord.x < _mapWidth && _coord.y + _brushHeight > 0 && _coord.y < _mapHeight;
        }

        protected ipoint ConvertCoord(ipoint _coord, int _brushWidth, int _brushHeight)
        {
            // Works on a clone so the caller's point is not changed. Width 3 shifts x by 1 and
            // width 4 by 2, so an even brush reaches one tile further left of the cursor than
            // right.
            ipoint ret = _coord.Clone() as ipoint;
            ret.x -= (int)Math.Floor((_brushWidth * 0.5f));
            ret.y -= (int)Math.Floor((_brushHeight * 0.5f));

            return ret;
        }

        protected void DeselectEraseBrush(ITileSetEditor_TileBrush _brush)
        {
            // Also clears the flag, so MouseUp does not deselect a second time.
            _brush.BrushDeselected();
            m_eraseBrushUsed = false;
        }
    }
}
