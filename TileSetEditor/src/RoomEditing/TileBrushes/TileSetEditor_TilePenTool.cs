/*
 * Lets the user stamp the selected tile brush onto a TileMap while dragging with the left button,
 * or erase with the right button. MouseOver turns the pointer position into a brush origin through
 * ConvertCoord, which centres the brush on the first stamp and then snaps later stamps to a
 * brush-sized grid anchored at that first stamp. It then either clips the brush to the map or
 * adjusts the map, and calls the brush's PaintMap. Every change of painting map goes through the
 * PaintingMap setter, which closes and opens undo actions, so one stroke on one map forms a single
 * undo step. Preview builds the hover image shown while the left button is up.
 */
using System;

using SolbeTec.Core.Utils;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.TileSetEditor.RoomEditing.TileBrushes
{
    public class TileSetEditor_TilePenTool : ITileSetEditor_TileTool
    {
        protected ITileSetEditor_TileEditingTool m_owner;
        #region Persistent State
            protected ipoint m_mouseDownPos;    // Because the RoomEditor used to be inaccurate, we need to record where the mouse started the paint in order to predict it for subsequent paints
            /// <summary>
            /// Converted origin of the last stamp; a MouseOver that lands on the same origin
            /// returns false without painting again, and null lets the next position paint.
            /// </summary>
            protected ipoint m_lastPaintPos;
            private TileBrush m_eraseBrush;     // If we right-click when we have no brush selected, automatically select an eraser brush, unselect when we release the button
            /// <summary>
            /// Set when MouseOver swaps in m_eraseBrush, so DeselectEraseBrush runs once the paint
            /// attempt in that same call is done.
            /// </summary>
            private bool m_eraseBrushUsed;
        #endregion


        #region Undo Block Management
            /// <summary>
            /// The map passed to MouseDown when it had no layer, otherwise null; handed to
            /// StartTileMapUndoAction each time a new painting map is set.
            /// </summary>
            protected TileMap m_undoContext;
            protected string m_UndoActionDescription;

            private TileMap m_paintingMap;
            /// <summary>
            /// Write-only: assigning the map already in use does nothing, so the stamps of one
            /// stroke share an undo action. Assigning a different map or null ends the open action
            /// first, and a non-null map starts a new one with the current description and
            /// m_undoContext, so MouseDown must set the context before the first stamp.
            /// </summary>
            protected virtual TileMap PaintingMap
            {
                set
                {
                    // If the map is changing, finish off the previous undo action
                    if (value != m_paintingMap)
                    {
                        // First, finish off any outstanding undo action
                        if (m_paintingMap != null)
                            TileSetEditorModule.EndTileMapUndoAction(m_paintingMap);

                        // Set the new painting map
                        m_paintingMap = value;

                        // Reset the adjustment
                        GridAdjust = new ipoint();

                        // Start a new undo action
                        if (m_paintingMap != null)
                            TileSetEditorModule.StartTileMapUndoAction(m_paintingMap, m_UndoActionDescription, m_undoContext);
                    }
                }
            }
        #endregion
        public virtual eTileToolPriority Priority
        {
            get
            {
                return eTileToolPriority.Max;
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
                return "room_tool_tile_pen";
            }
        }
        public virtual string ButtonLayoutID
        {
            get
            {
                return "tile_pen";
            }
        }
        public virtual bool RoomEditorOnly
        {
            get
            {
                return false;
            }
        }
        public virtual bool IsDefaultBrushTool
        {
            get
            {
                return true;
            }
        }
        public virtual bool UsesSelectedBrush
        {
            get
            {
                return true;
            }
        }
        public virtual bool UsesSelectedBrushSize
        {
            get
            {
                return true;
            }
        }
        public virtual bool DeselectToolOnEscape
        {
            get { return false; }
        }
        public virtual bool OneShot
        {
            get { return false; }
        }
        public virtual string HotkeyName { get { return "Select Paintbrush Tool"; } }

        /// <summary>
        /// Running sum of the negative parts of stamp origins painted on a map with no layer and no
        /// edit mask; reset to zero whenever PaintingMap changes.
        /// </summary>
        protected ipoint GridAdjust = new ipoint();

        public TileSetEditor_TilePenTool()
        {
            // A one-cell brush whose only cell holds 1, swapped in by MouseOver when the right
            // button is used with no valid brush.
            m_eraseBrush = new TileBrush(1, 1);
            m_eraseBrush[0, 0] = 1u;
            m_UndoActionDescription = "Tile Painting";
        }
        #region Tool Control

        public virtual void ToolSelected(ITileSetEditor_TileEditingTool _owner)
        {
            m_owner = _owner;
            m_mouseDownPos = null;
            m_lastPaintPos = null;
            // Clearing PaintingMap also ends any undo action still open from earlier painting.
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

        #endregion

        #region Input

        public virtual bool MouseDown(TileMap _map, ITileSetEditor_TileBrush _brush, GMRTileLayer _layer, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
        {
            // Undo actions for this stroke carry the map as context only when no layer is given.
            m_undoContext = (_layer == null) ? _map : null;
            return false;
        }
        public virtual bool MouseUp(TileMap _map, ITileSetEditor_TileBrush _brush, GMRTileLayer _layer, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
        {
            return false;
        }

        /// <summary>
        /// Returns false when there is no brush or when the converted origin equals the last
        /// stamp's; otherwise true, including when no button is held, in which case the stroke
        /// state and undo action are cleared.
        /// </summary>
        public virtual bool MouseOver(TileMap _map, ITileSetEditor_TileBrush _brush, GMRTileLayer _layer, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
        {
            if (_brush != null)
            {
                bool paint = _buttons.HasFlag(eMouseButtons.Left);
                // Left takes precedence: with both buttons held the call paints rather than
                // erases.
                bool erase = !paint && _buttons.HasFlag(eMouseButtons.Right);

                // bodge for if the user right-clicks without selecting a brush.
                if (erase && !_brush.Valid)
                {
                    _brush.BrushSelected(m_eraseBrush, _layer);
                    m_eraseBrushUsed = true;
                }
                int brushWidth = _brush.Width;
                int brushHeight = _brush.Height;
                // Original behaviour
                if (_brush.Valid && (paint || erase))
                {
                    // Adjust the coordinate if we're drag-painting with multiple-use brushes
                    ipoint coord = ConvertCoord(_coord, paint, brushWidth, brushHeight);
                    // The first converted origin of a stroke becomes the grid anchor for
                    // ConvertCoord; later calls keep it.
                    m_mouseDownPos = m_mouseDownPos ?? (ipoint)coord.Clone();
                    if (m_lastPaintPos == null || !coord.Equals(m_lastPaintPos))
                    {
                        bool validCoord = ValidCoord(coord, _map.Width, _map.Height, brushWidth, brushHeight);
                        // With a layer or edit mask the map is not adjusted and the brush is
                        // clipped instead. Example: coord (-1,2), 3x3 brush, 10x10 map gives
                        // origin (0,2) and a region starting at brush column 1, 2 columns wide and
                        // 3 rows high.
                        if (_layer != null || _map.EditMask != null)
                        {
                            if (validCoord)
                            {
                                PaintingMap = _map;

                                int origin2XOffset = Math.Max(0, -coord.x);
                                int origin2YOffset = Math.Max(0, -coord.y);
                                ipoint origin2 = new ipoint(Math.Max(0, coord.x), Math.Max(0, coord.y));
                                irect region2 = new irect(origin2XOffset, origin2YOffset, Math.Min(brushWidth - origin2XOffset, _map.Width - origin2.x), Math.Min(brushHeight - origin2YOffset, _map.Height - origin2.y), true);
                                _brush.PaintMap(_map, origin2, region2, _buttons, true);
                                m_lastPaintPos = coord;
                            }
                            else
                            {
                                m_lastPaintPos = null;
                            }
                        }
                        else if (paint || validCoord)
                        {
                            // Without a layer or edit mask, painting goes ahead even when the
                            // brush lies wholly outside the map, while erasing needs overlap.
                            PaintingMap = _map;
                            if (paint)
                            {
                                // Grid adjust, to keep tile grid matching brush
                                GridAdjust.x += Math.Min(coord.x, 0);
                                GridAdjust.y += Math.Min(coord.y, 0);
                                // GridAdjust takes only negative components: coord (-2,3) adds -2
                                // to x and nothing to y. AdjustToZero receives the unclipped
                                // origin and the brush size.
                                _map.AdjustToZero(coord.x, coord.y, brushWidth, brushHeight);
                            }
                            // Make the origin positive if it isn't already by adjusting the origin and painting a subregion of the brush
                            ipoint origin = new ipoint(Math.Max(0, coord.x), Math.Max(0, coord.y));
                            irect region = new irect(0, 0, Math.Min(brushWidth, _map.Width - origin.x), Math.Min(brushHeight, _map.Height - origin.y), true);

                            if (erase)
                            {
                                // For erase, left and top are raised to at least half the brush
                                // size minus the raw pointer coordinate; a 3-wide brush at raw x 0
                                // gives left 1.
                                region = new irect(Math.Max(region.left, (int)(brushWidth * 0.5f) - _coord.x), Math.Max(region.top, (int)(brushHeight * 0.5f) - _coord.y), region.right, region.bottom, false);
                            }

                            _brush.PaintMap(_map, origin, region, _buttons, true);
                            // Both positions are reset to the clamped origin, so later drag stamps
                            // snap to a grid anchored there rather than at the first stamp.
                            m_lastPaintPos = origin;
                            m_mouseDownPos = origin;
                        }
                        else
                        {
                            m_lastPaintPos = null;
                        }

                        // The temporary eraser is dropped after one paint attempt, so each
                        // right-button MouseOver with no brush selects it again.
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
                        return false;
                    }
                }
                else
                {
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
            return true;
        }

        /// <summary>
        /// Leaves the ref arguments untouched without a valid brush and position or while the left
        /// button is held, so ConvertCoord here always centres the brush. Used cells on editable
        /// positions show the brush's preview over the tile beneath; other cells show that tile, or
        /// 0 outside _maxdim.
        /// </summary>
        public virtual void Preview(ref uint[,] _previewMap, ref ipoint _previewStart, ref Colour[,] _overlayMap, ref ipoint _overlayStart, ITileSetEditor_TileBrush _brush, GMRTileLayer _layer, TileMap _tiles, ipoint _maxdim, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
        {
            if (_coord != null && _brush != null && _brush.Valid && !_buttons.HasFlag(eMouseButtons.Left))
            {
                int brushWidth = _brush.Width;
                int brushHeight = _brush.Height;
                _previewMap = new uint[brushWidth, brushHeight];
                _previewStart = ConvertCoord(_coord, _buttons.HasFlag(eMouseButtons.Left), brushWidth, brushHeight);
                for (int x = 0; x < brushWidth; x++)
                {
                    for (int y = 0; y < brushHeight; y++)
                    {
                        int xval = x + _previewStart.x;
                        int yval = y + _previewStart.y;
                        uint undertile = (uint)(xval >= 0 && yval >= 0 && xval < _maxdim.x && yval < _maxdim.y ? _tiles[xval, yval] : 0u);
                        if (_brush.IsTileUsed(x, y) && _tiles.CanEdit(xval, yval))
                        {
                            _previewMap[x, y] = (uint)_brush.PreviewTile(new ipoint(x, y), undertile);
                        }
                        else
                        {
                            _previewMap[x, y] = undertile;
                        }
                    }
                }
            }
        }
        public virtual bool OneShotActivated(TileMap _map, ITileSetEditor_TileBrush _brush, GMRTileLayer _layer)
        {
            return false;
        }
        public virtual bool KeyboardShortcutActivated(TileMap _map, ITileSetEditor_TileBrush _brush, GMRTileLayer _layer, ipoint _coord)
        {
            return false;
        }

        #endregion
        #region Utility
        /// <summary>
        /// True when the brush rectangle overlaps the map by at least one cell: x = -3 with a
        /// 3-wide brush gives 0, so false, while x = -2 passes.
        /// </summary>
        protected bool ValidCoord(ipoint _coord, int _mapWidth, int _mapHeight, int _brushWidth, int _brushHeight)
        {
            return
                _coord.x + _brushWidth > 0 &&
                _coord.x < _mapWidth &&
                _coord.y + _brushHeight > 0 &&
                _coord.y < _mapHeight;
        }
        /// <summary>
        /// Before a stroke is anchored, or when not painting, the brush is centred: a 3-wide brush
        /// at x 5 gives 4. While painting, the origin snaps back to the nearest brush-sized step
        /// from m_mouseDownPos; C# % keeps the dividend's sign, so negative remainders get one
        /// brush size added. Example: anchor 4, width 3, pointer 2 gives -2 + 3 = 1, origin 1.
        /// </summary>
        protected ipoint ConvertCoord(ipoint _coord, bool _paint, int _brushWidth, int _brushHeight)
        {
            ipoint adjustedCoord = (ipoint)_coord.Clone();
            if (m_mouseDownPos == null || !_paint)
            {
                // updated for the new editor
                // it now corresponds to the center of the top-left tile
                // rather than the corner of the top-left tile
                adjustedCoord.x -= (int)Math.Floor(_brushWidth * 0.5f);
                adjustedCoord.y -= (int)Math.Floor(_brushHeight * 0.5f);
            }
            else if (_paint)
            {
                int x = (adjustedCoord.x - m_mouseDownPos.x) % _brushWidth;
                int y = (adjustedCoord.y - m_mouseDownPos.y) % _brushHeight;
                if (x < 0)
                    x += _brushWidth;
                if (y < 0)
                    y += _brushHeight;

                adjustedCoord.x -= x;
                adjustedCoord.y -= y;
            }
            return adjustedCoord;
        }
        protected void DeselectEraseBrush(ITileSetEditor_TileBrush _brush)
        {
            _brush.BrushDeselected();
            m_eraseBrushUsed = false;
        }
        #endregion
    }
}
