/*
 * Stamps the selected brush into a tile map: a left-drag paints and a right-drag erases the
 * brush's footprint. If a right-drag starts with no valid brush, a 1x1 brush is selected for that
 * move only and deselected afterwards. ConvertCoord centres the brush on the cursor for a fresh
 * position and snaps a left-drag to brush-sized steps from the drag's anchor, so repeated stamps
 * line up edge to edge. MouseMove skips an origin equal to the last one painted and clips the
 * brush to the map. A map with neither a layer nor an edit mask takes a separate branch that calls
 * AdjustToZero while left-dragging. The PaintingMap setter groups each drag into one undo action
 * described by m_UndoActionDescription.
 */
using System;
using System.Linq;
using SolbeTec.Core;
using SolbeTec.GUI;
using SolbeTec.Resources;
using SolbeTec.Core.Utils;
using SolbeTec.Core.FileSystem;
using SolbeTec.Plugins.CorePlugins.RoomEditorTools;
using Core.CoreOS.Input;
using SolbeTec.Plugins.CorePlugins.TileSetEditor;

namespace SolbeTec.Plugins.CorePlugins.RoomEditorTileBrushes
{
    // Painting with a clone brush basically just wraps TileBrush and maps its interface to IRoomEditorTileTool
    public class RoomEditorTilePenTool : IRoomEditorTileTool
    {
        public static string KeyboardShortcut { get { return "D"; } }

        protected ITileEditingTool m_owner;

        /// <summary>
        /// Anchor of the current drag, in brush-origin coordinates. It is null between drags,
        /// pinned on the first painted move, and read by ConvertCoord to snap later stamps.
        /// </summary>
        protected ipoint m_mouseDownPos;
        /// <summary>
        /// Last brush origin painted. A move that converts to the same origin paints nothing and
        /// returns false, so a stamp is never repeated in place.
        /// </summary>
        protected ipoint m_lastPaintPos;

        /// <summary>
        /// A 1x1 brush holding tile value 1. It is swapped in for a right-drag when the selected
        /// brush isn't valid.
        /// </summary>
        TileBrush m_eraseBrush;
        /// <summary>
        /// True while m_eraseBrush is selected on the caller's brush. DeselectEraseBrush resets it
        /// before the same MouseMove returns.
        /// </summary>
        bool      m_eraseBrushUsed;

        /// <summary>
        /// The map itself when MouseDown had no layer, and null otherwise. It is passed when an
        /// undo action starts.
        /// </summary>
        protected TileMap m_undoContext;

        protected ipoint GridAdjust = new ipoint();

        /// <summary>
        /// Besides closing and opening undo actions like the other tools, every change of target
        /// resets GridAdjust to zero.
        /// </summary>
        protected virtual TileMap PaintingMap
        {
            set
            {
                if (value != m_paintingMap)
                {
                    if (m_paintingMap != null && m_paintingMap != null)
                    {
                        RoomEditorModule.EndTileMapUndoAction(m_paintingMap);
                    }
                    m_paintingMap = value;
                    GridAdjust = new ipoint();
                    if (m_paintingMap != null)
                    {
                        RoomEditorModule.StartTileMapUndoAction(m_paintingMap, m_UndoActionDescription, m_undoContext);
                    }
                }
            }
        }

        protected string m_UndoActionDescription;

        TileMap m_paintingMap;

        public RoomEditorTilePenTool()
        {
            m_eraseBrush = new TileBrush(1, 1);
            m_eraseBrush[0, 0] = 1u;

            m_UndoActionDescription = "Tile Painting";
        }

        #region IRoomEditorTileTool

        public virtual eTileToolPriority Priority { get { return eTileToolPriority.Max; } }
        public virtual string ToolType { get { return "Painting"; } }

        public virtual string ButtonStyle { get { return "room_tool_tile_pen"; } }

        public virtual string ButtonLayoutID { get { return "tile_pen"; } }
        public virtual bool RoomEditorOnly { get { return false; } }

        public virtual bool IsDefaultBrushTool { get { return true; } }
        public virtual bool UsesSelectedBrush { get { return true; } }
        public virtual bool UsesSelectedBrushSize { get { return true; } }
        public virtual bool DeselectToolOnEscape { get { return false; } }

        public virtual bool OneShot { get { return false; } }

        public virtual void ToolSelected(ITileEditingTool _owner)
        {
            m_owner = _owner;
            m_mouseDownPos = null;
            m_lastPaintPos = null;
            PaintingMap = null;
            m_undoContext = null;
        }

        public void ToolDeselected()
        {
            m_mouseDownPos = null;
            m_lastPaintPos = null;
            PaintingMap = null;
            m_undoContext = null;
        }

        public virtual bool MouseDown(TileMap _map, IRoomEditorTileBrush _brush, GMRTileLayer _layer, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
        {
            // Must run before the MouseMove that opens the undo action, because the setter reads
            // m_undoContext when the action starts.
            m_undoContext = (_layer == null) ? _map : null;

            return false;
        }

        public virtual bool MouseUp(TileMap _map, IRoomEditorTileBrush _brush, GMRTileLayer _layer, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
        {
            return false;
        }
        public virtual bool MouseMove(TileMap _map, IRoomEditorTileBrush _brush, GMRTileLayer _layer, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
        {
            if (_brush != null)
            {
                // Left paints. Right alone erases, because the brush's PaintMap treats any button
                // state without Left as erase.
                bool erase_mode = _buttons.HasFlag(eMouseButtons.Left);
                bool red_erase_mode = !erase_mode && _buttons.HasFlag(eMouseButtons.Right);

                if (red_erase_mode && !_brush.Valid)
                {
                    _brush.BrushSelected(m_eraseBrush, _layer);
                    m_eraseBrushUsed = true;
                }

                int brushWidth = _brush.Width;
                int brushHeight = _brush.Height;

                if (_brush.Valid && (erase_mode || red_erase_mode))
                {
                    // erase_mode is passed as _paint, so only a left-drag snaps to the drag grid,
                    // and a right-drag always centres the brush on the cursor.
                    ipoint convertedCoords = ConvertCoord(_coord, erase_mode, brushWidth, brushHeight);

                    m_mouseDownPos = (m_mouseDownPos == null) ? (ipoint)convertedCoords.Clone() : m_mouseDownPos;

                    if (m_lastPaintPos == null || !convertedCoords.Equals(m_lastPaintPos))
                    {
                        bool valid = ValidCoord(convertedCoords, _map.Width, _map.Height, brushWidth, brushHeight);

                        // Maps bound to a layer or carrying an edit mask are clipped to their
                        // current size. Maps with neither take the branch below.
                        if (_layer != null || _map.EditMask != null)
                        {
                            if (valid)
                            {
                                PaintingMap = _map;
                                // Clipping example: origin (-1,2) with a 3x3 brush on a 10x10 map
                                // gives starts (1,0), offset (0,2) and size 2x3, so brush columns
                                // 1..2 land on map columns 0..1.
                                int paint_x_start = Math.Max(0, -convertedCoords.x);
                                int paint_y_start = Math.Max(0, -convertedCoords.y);

                                ipoint paint_offset = new ipoint(Math.Max(0, convertedCoords.x), Math.Max(0, convertedCoords.y));
                                irect paint_rect = new irect(paint_x_start, paint_y_start, Math.Min(brushWidth - paint_x_start, _map.Width - paint_offset.x), Math.Min(brushHeight - paint_y_start, _map.Height - paint_offset.y));

                                _brush.PaintMap(_map, paint_offset, paint_rect, _buttons);
                                m_lastPaintPos = convertedCoords;
                            }
                            else
                            {
                                // An off-map origin clears the last position, so moving back to
                                // the previous spot paints again.
                                m_lastPaintPos = null;
                            }
                        }
                        else
                        {
                            // A left-drag paints even when the origin lies off the map, after
                            // AdjustToZero. A right-drag needs the brush to overlap the map.
                            if (erase_mode || valid)
                            {
                                PaintingMap = _map;
                                if (erase_mode)
                                {
                                    // Adds the negative parts of the origin. Positive parts add
                                    // nothing.
                                    GridAdjust.x += Math.Min(convertedCoords.x, 0);
                                    GridAdjust.y += Math.Min(convertedCoords.y, 0);

                                    _map.AdjustToZero(convertedCoords.x, convertedCoords.y, brushWidth, brushHeight);
                                }

                                // The origin is clamped at 0, and the rectangle starts at brush
                                // cell (0,0) with its size cut at the map's right and bottom
                                // edges.
                                ipoint paint_offset = new ipoint(Math.Max(0, convertedCoords.x), Math.Max(0, convertedCoords.y));
                                irect paint_rect = new irect(
                                  0, 0,
                                  Math.Min(brushWidth, _map.Width - paint_offset.x),
                                  Math.Min(brushHeight, _map.Height - paint_offset.y)
                                );
                                if (red_erase_mode)
                                {
                                    // In erase mode the left and top are raised to half the brush
                                    // size minus the cursor. For a brush 3 wide at cursor x 0 this
                                    // gives max(0, 1-0) = 1, so brush column 0 is skipped.
                                    paint_rect = new irect(Math.Max(paint_rect.left, (int)(brushWidth * 0.5f) - _coord.x), Math.Max(paint_rect.top, (int)(brushHeight * 0.5f) - _coord.y), paint_rect.right, paint_rect.bottom, false);
                                }

                                _brush.PaintMap(_map, paint_offset, paint_rect, _buttons);
                                // Both positions take the clamped offset rather than the converted
                                // origin, so the next left-drag snaps relative to where the stamp
                                // actually landed.
                                m_lastPaintPos = paint_offset;
                                m_mouseDownPos = paint_offset;
                            }
                            else
                            {
                                m_lastPaintPos = null;
                            }
                        }

                        // The temporary 1x1 brush is released after every move, whether or not it
                        // painted.
                        if (m_eraseBrushUsed)
                        {
                            DeselectEraseBrush(_brush);
                        }
                    }
                    else
                    {
                        if (m_eraseBrushUsed)
                        {
                            DeselectEraseBrush(_brush);
                        }
                        // Same origin as the last stamp: nothing is painted and the method returns
                        // false.
                        return false;
                    }
                }
                else
                {
                    // Without a valid brush or a painting button, the undo action closes and the
                    // drag anchor and last position are forgotten.
                    PaintingMap = null;
                    m_mouseDownPos = null;
                    m_lastPaintPos = null;
                }
            }
            else
            {
                PaintingMap = null;
                m_mouseDownPos = null;
                m_lastPaintPos = null;
                return false;
            }
            // Reaching here returns true even when an off-map origin painted nothing.
            return true;
        }

        public virtual void Preview(ref uint[,] _previewMap, ref ipoint _previewStart, ref Colour[,] _overlayMap, ref ipoint _overlayStart, IRoomEditorTileBrush _brush, GMRTileLayer _layer, TileMap _tiles, ipoint _maxdim, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
        {
            // No preview is produced while the left button is down.
            if (_coord != null && _brush != null && _brush.Valid && !_buttons.HasFlag(eMouseButtons.Left))
            {
                int brushWidth = _brush.Width;
                int brushHeight = _brush.Height;

                _previewMap = new uint[brushWidth, brushHeight];
                // Left is excluded above, so ConvertCoord always centres the brush here.
                _previewStart = ConvertCoord(_coord, _buttons.HasFlag(eMouseButtons.Left), brushWidth, brushHeight);

                for (int x = 0; x < brushWidth; ++x)
                {
                    for (int y = 0; y < brushHeight; ++y)
                    {
                        int tilePosW = x + _previewStart.x;
                        int tilePosH = y + _previewStart.y;

                        // Cells outside _maxdim are read as 0.
                        uint currentTileValue = (tilePosW >= 0 && tilePosH >= 0 && tilePosW < _maxdim.x && tilePosH < _maxdim.y) ? _tiles[tilePosW, tilePosH] : 0;
                        // Only cells the brush uses and the map allows editing show the brushed
                        // result. Every other cell shows its current value.
                        if (_brush.IsTileUsed(x, y) && _tiles.CanEdit(tilePosW, tilePosH))
                        {
                            _previewMap[x, y] = _brush.PreviewTile(new ipoint(x, y), currentTileValue);
                        }
                        else
                        {
                            _previewMap[x, y] = currentTileValue;
                        }
                    }
                }
            }
        }

        public virtual bool OneShotActivated(TileMap _map, IRoomEditorTileBrush _brush, GMRTileLayer _layer)
        {
            return false;
        }

        public virtual bool KeyboardShortcutActivated(TileMap _map, IRoomEditorTileBrush _brush, GMRTileLayer _layer, ipoint _coord)
        {
            return false;
        }
        #endregion

        /// <summary>
        /// Overlap test for the brush rectangle. With width 3, an x of -2 passes (-2+3 = 1 &gt; 0)
        /// and an x of -3 does not.
        /// </summary>
        protected bool ValidCoord(ipoint _coord, int _mapWidth, int _mapHeight, int _brushWidth, int _brushHeight)
        {
            // Make sure that at least some of the brush is within the bounds of the map
            return _coord.x + _brushWidth > 0 && _coord.x < _mapWidth
                && _coord.y + _brushHeight > 0 && _coord.y < _mapHeight;
        }

        /// <summary>
        /// A fresh position, or any call with _paint false, subtracts half the brush size: a 3x2
        /// brush at (5,5) starts at (4,4). Otherwise the origin moves back to the nearest
        /// brush-sized step from m_mouseDownPos. For example, with a 3x2 brush, anchor (4,4) and
        /// cursor (9,3): difX = 5%3 = 2 and difY = -1%2 = -1, which becomes 1, giving (7,2).
        /// </summary>
        protected ipoint ConvertCoord(ipoint _coord, bool _paint, int _brushWidth, int _brushHeight)
        {
            ipoint new_coord = (ipoint)_coord.Clone();

            // When clicking in the map, paint the tile in the centre of the brush.
            // BUT if we're dragging it, paint it from the position it was last put.

            if (m_mouseDownPos == null || !_paint)
            {
                // Select from centre
                new_coord.x -= (int)Math.Floor((float)_brushWidth * 0.5f);
                new_coord.y -= (int)Math.Floor((float)_brushHeight * 0.5f);
            }
            else if (_paint)
            {
                // The C# remainder takes the sign of the left operand, so negative differences are
                // lifted into range just below.
                int difX = (new_coord.x - m_mouseDownPos.x) % _brushWidth;
                int difY = (new_coord.y - m_mouseDownPos.y) % _brushHeight;
                if (difX < 0)
                {
                    difX += _brushWidth;
                }
                if (difY < 0)
                {
                    difY += _brushHeight;
                }
                new_coord.x -= difX;
                new_coord.y -= difY;
            }

            return new_coord;
        }

        /// <summary>
        /// Always called in pairs with a BrushSelected of m_eraseBrush, so the flag and the
        /// caller's selection stay in step.
        /// </summary>
        protected void DeselectEraseBrush(IRoomEditorTileBrush _brush)
        {
            _brush.BrushDeselected();
            m_eraseBrushUsed = false;
        }
    }
}
