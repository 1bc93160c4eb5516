/*
 * Drag-paint tool that flags tiles of a layer as inherited from its parent tile layer. Painting
 * happens in MouseOver while the left or right button is held. Each cell of a square of the
 * owner's brush size, centred on the cursor, either gets the inheritance bit plus the parent's
 * tile (left) or has the flag erased (right). The PaintingMap setter keeps one undo action open
 * for the whole stroke and ends it when the buttons are released or the tool is selected or
 * deselected. Preview tints every inherited tile and shows the values the brush square would
 * write.
 */
using System;

using SolbeTec.Core.Utils;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.TileSetEditor.RoomEditing.TileBrushes
{
    public class TileSetEditor_TileInheritanceTool : ITileSetEditor_TileTool
    {
        /// <summary>
        /// High bit of a tile value; when painting, the remaining bits carry the parent's tile.
        /// </summary>
        private const uint TILE_INHERITED = 0x80000000u;

        private TileMap m_paintingMap = null;
        /// <summary>
        /// Owner given in ToolSelected; its BrushSize sets the square size, and 1 is used while it
        /// is null.
        /// </summary>
        private ITileSetEditor_TileEditingTool m_editingTool = null;

        public static string ToolButton_LayoutID { get { return "tile_inheritance"; } }
        #region ITileSetEditor_TileTool implementation

        protected TileMap PaintingMap
        {
            set
            {
                // Assigning the same map again keeps the current undo action open, so a stroke
                // spread over many MouseOver calls becomes one undo step.
                if (value != m_paintingMap)
                {
                    if (m_paintingMap != null)
                    {
                        // Closes the previous map's action before switching.
                        TileSetEditorModule.EndTileMapUndoAction(m_paintingMap);
                    }

                    //Start new paint action
                    m_paintingMap = value;
                    if (m_paintingMap != null)
                    {
                        TileSetEditorModule.StartTileMapUndoAction(m_paintingMap, "Tile Inheritance Editing", null);
                    }
                }
            }
        }
        public eTileToolPriority Priority { get { return eTileToolPriority.Med; } }
        public string ToolType { get { return "Painting"; } }
        public string ButtonStyle { get { return "room_tool_tile_paintinheritance"; } }
        public string ButtonLayoutID { get { return ToolButton_LayoutID; } }
        public bool RoomEditorOnly { get { return true; } }
        /// <summary>
        /// The default is the currently selected tool if no other is active
        /// </summary>
        public bool IsDefaultBrushTool { get { return false; } }
        public bool UsesSelectedBrush { get { return false; } }
        public bool UsesSelectedBrushSize { get { return true; } }
        public bool DeselectToolOnEscape { get { return true; } }
        public bool OneShot { get { return false; } }
        public string HotkeyName { get { return "Select Tile Inheritance Tool"; } }

        public void ToolSelected(ITileSetEditor_TileEditingTool _owner)
        {
            m_editingTool = _owner;
            // Closes any stroke left open from before.
            PaintingMap = null;
        }

        public void ToolDeselected()
        {
            PaintingMap = null;
        }

        //no-op, one click action
        public bool MouseDown(TileMap _map, ITileSetEditor_TileBrush _brush, GMRTileLayer _layer, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
        {
            return false;
        }

        //no-op, one click action
        public bool MouseUp(TileMap _map, ITileSetEditor_TileBrush _brush, GMRTileLayer _layer, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
        {
            return false;
        }

        public bool MouseOver(TileMap _map, ITileSetEditor_TileBrush _brush, GMRTileLayer _layer, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
        {
            bool ret = false;

            // Only layers whose parent is a tile layer with tiles can inherit; otherwise nothing
            // is painted and any open stroke stays as it is.
            GMRTileLayer parent = _layer != null ? _layer.parent as GMRTileLayer : null;
            if (_layer != null && parent != null && parent.tiles != null)
            {
                // Left wins over right when both are held.
                bool paint = ((int)_buttons & (int)eMouseButtons.Left) != 0;
                bool erase = !paint && (((int)_buttons & (int)eMouseButtons.Right) != 0);
                if (paint || erase)
                {
                    int mapWidth = _map.Width;
                    int mapHeight = _map.Height;
                    int widthheight = m_editingTool != null ? m_editingTool.BrushSize : 1;
                    // Example: size 3 at (10,10) covers 9..11 on both axes; size 4 covers 8..11.
                    int halfBS = (int)Math.Floor(widthheight * 0.5f);

                    int iStartX = _coord.x - halfBS;
                    int iStartY = _coord.y - halfBS;
                    for (int i = iStartX; i < iStartX + widthheight; i++)
                    {
                        for (int j = iStartY; j < iStartY + widthheight; j++)
                        {
                            // Cells outside the map are skipped, and the undo action starts only
                            // once a cell is actually written.
                            if (TileBrush.ValidTileCoord(i, j, mapWidth, mapHeight))
                            {
                                ret = true;
                                PaintingMap = _map;

                                _map[i, j] = SetInheritedTileValue(erase, i, j, _layer.tiles, parent.tiles);
                            }
                        }
                    }
                }
                else
                {
                    // Releasing the buttons ends the stroke's undo action.
                    PaintingMap = null;
                }
            }

            return ret;
        }

        public void Preview(ref uint[,] _previewMap, ref ipoint _previewStart, ref Colour[,] _overlayMap, ref ipoint _overlayStart, ITileSetEditor_TileBrush _brush, GMRTileLayer _layer, TileMap _tiles, ipoint _maxdim, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
        {
            GMRTileLayer parentLayer = _layer != null ? _layer.parent as GMRTileLayer : null;
            if (_layer != null && parentLayer != null && parentLayer.tiles != null)
            {
                // The overlay spans the whole _maxdim area and is freshly allocated on each call.
                _overlayMap = new Colour[_maxdim.x, _maxdim.y];
                
                Colour realCol = new Colour("#800000ff");
                for (int i = 0; i < _maxdim.x; i++)
                {
                    for (int j = 0; j < _maxdim.y; j++)
                    {
                        if (_tiles.IsTileInherited(i, j))
                        {
                            _overlayMap[i, j] = realCol;
                        }
                    }
                }
                // Without a cursor coordinate only the inherited-tile tint is shown.
                if (_coord != null)
                {
                    bool erase = !((_buttons & eMouseButtons.Left) != 0) && (((int)_buttons & (int)eMouseButtons.Right) != 0);
                    if (erase)
                    {
                        // In erase mode the square's overlay cells are set to null, which clears
                        // the tint there.
                        realCol = null;
                    }

                    int widthheight = m_editingTool != null ? m_editingTool.BrushSize : 1;
                    _previewMap = new uint[widthheight, widthheight];
                    // Cloned so that shifting the corner does not move the caller's cursor point.
                    _previewStart = _coord.Clone() as ipoint;

                    widthheight = m_editingTool != null ? m_editingTool.BrushSize : 1;
                    int halfBS = (int)Math.Floor(widthheight * 0.5f);
                    _previewStart.x -= halfBS;
                    _previewStart.y -= halfBS;
                    ipoint coord = new ipoint();

                    for (int i = 0; i < widthheight; i++)
                    {
                        for (int j = 0; j < widthheight; j++)
                        {
                            coord.x = _previewStart.x + i;
                            coord.y = _previewStart.y + j;
                            if (TileBrush.ValidTileCoord(coord.x, coord.y, _maxdim.x, _maxdim.y))
                            {
                                // Non-editable cells preview their current value unchanged.
                                _previewMap[i, j] = _tiles.CanEdit(coord.x, coord.y) ? SetInheritedTileValue(erase, coord.x, coord.y, _tiles, parentLayer.tiles) : _tiles[coord.x, coord.y];

                                _overlayMap[coord.x, coord.y] = realCol;
                            }
                        }
                    }
                }
            }
        }

        public bool OneShotActivated(TileMap _map, ITileSetEditor_TileBrush _brush, GMRTileLayer _layer)
        {
            return false;
        }

        public bool KeyboardShortcutActivated(TileMap _map, ITileSetEditor_TileBrush _brush, GMRTileLayer _layer, ipoint _coord)
        {
            return false;
        }

        #endregion

        protected uint SetInheritedTileValue(bool _erase, int _coordX, int _coordY, TileMap _map, TileMap _parentMap)
        {
            if (_erase)
            {
                // Erasing leaves the removal of the flag to TileBrush.EraseTile, which gets the
                // current tile as input.
                return TileBrush.EraseTile(_map[_coordX, _coordY], 0, TILE_INHERITED);
            }
            else
            {
                // Only the right and bottom edges are checked, since callers have already limited
                // coordinates to non-negative values inside the child map.
                if (_coordX >= _parentMap.Width || _coordY >= _parentMap.Height)
                {
                    // Beyond the parent's extent the tile is flagged but carries no parent tile
                    // bits.
                    return TILE_INHERITED;
                }
                else
                {
                    // Example: parent tile 5 gives 0x80000005.
                    return TILE_INHERITED | _parentMap[_coordX, _coordY];
                }
            }

        }
    }
}
