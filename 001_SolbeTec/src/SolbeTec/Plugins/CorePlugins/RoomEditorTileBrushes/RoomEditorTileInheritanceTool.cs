/*
 * Sets or clears an inherited flag on the tiles of a layer whose parent resource is also a tile
 * layer with tile data. A left-drag writes INHERITED_BIT combined with the parent layer's tile at
 * the same position into a BrushSize square around the cursor. A right-drag with no left button
 * removes that bit from the current value. Preview tints every inherited tile with the configured
 * colour and also shows the result under the brush square. The PaintingMap setter groups each drag
 * into one undo action.
 */
using System;
using SolbeTec.Core;
using SolbeTec.Resources;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.Plugins.CorePlugins.TileSetEditor;
using SolbeTec.Plugins.CorePlugins.RoomEditorTools;
using SolbeTec.Plugins.CorePlugins.RoomEditorTileBrushes;
using Core.CoreOS.Input;

namespace SolbeTec.Plugins.CorePlugins.RoomEditorTileBrushes
{
    public class RoomEditorTileInheritanceTool : IRoomEditorTileTool
    {
        /// <summary>
        /// Top bit of a tile value. Set mode ORs it in, and erase mode passes it as the mask to
        /// TileBrush.EraseTile.
        /// </summary>
        const uint INHERITED_BIT = 0x80000000u;

        public static string ToolButton_LayoutID { get { return "tile_inheritance"; } }

        public static string KeyboardShortcut { get { return "I"; } }

        /// <summary>
        /// Same single-undo-action setter as the eraser tool, except the action always starts with
        /// a null context.
        /// </summary>
        protected TileMap PaintingMap
        {
            set
            {
                if (value != m_paintingMap)
                {
                    if (m_paintingMap != null) { RoomEditorModule.EndTileMapUndoAction(m_paintingMap); }
                    m_paintingMap = value;
                    if (m_paintingMap != null) { RoomEditorModule.StartTileMapUndoAction(m_paintingMap, "Tile Inheritance Editing", null); }
                }
            }
        }

        TileMap m_paintingMap;

        ITileEditingTool m_editingTool;

        #region IRoomEditorTileTool Implementation

        public eTileToolPriority Priority { get { return eTileToolPriority.Med; } }
        public string ToolType { get { return "Painting"; } }

        public string ButtonStyle { get { return "room_tool_tile_paintinheritance"; } }

        public string ButtonLayoutID { get { return ToolButton_LayoutID; } }
        public bool RoomEditorOnly { get { return true; } }

        public bool IsDefaultBrushTool { get { return false; } }
        public bool UsesSelectedBrush { get { return false; } }
        public bool UsesSelectedBrushSize { get { return true; } }
        public bool DeselectToolOnEscape { get { return true; } }

        public bool OneShot { get { return false; } }

        public void ToolSelected(ITileEditingTool _owner)
        {
            m_editingTool = _owner;
            PaintingMap = null;
        }

        public void ToolDeselected()
        {
            PaintingMap = null;
        }

        public bool MouseDown(TileMap _map, IRoomEditorTileBrush _brush, GMRTileLayer _layer, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
        {
            return false;
        }

        public bool MouseUp(TileMap _map, IRoomEditorTileBrush _brush, GMRTileLayer _layer, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
        {
            return false;
        }

        public bool MouseMove(TileMap _map, IRoomEditorTileBrush _brush, GMRTileLayer _layer, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
        {
            bool valid = false;

            // The tool acts only when the layer's parent resource is a tile layer with tiles.
            // Otherwise it returns false and leaves the undo state as it was.
            GMRTileLayer rLayer = _layer?.parent?.resource as GMRTileLayer;
            if (_layer != null && rLayer != null && rLayer.tiles != null)
            {
                // Left (erase_mode) sets the inherited flag, and right without left
                // (red_erase_mode) clears it. If both buttons are held, left wins.
                bool erase_mode = _buttons.HasFlag(eMouseButtons.Left);
                bool red_erase_mode = !erase_mode && _buttons.HasFlag(eMouseButtons.Right);
                if (erase_mode || red_erase_mode)
                {
                    int width = _map.Width;
                    int height = _map.Height;

                    int brushSize = (m_editingTool != null) ? m_editingTool.BrushSize : 1;
                    // Centres the square on the cursor in the same way as the eraser. For example,
                    // size 3 at x 7 covers 6..8.
                    int brushSizeHalfFloor = (int)Math.Floor(brushSize * 0.5f);
                    int xStart = _coord.x - brushSizeHalfFloor;
                    int yStart = _coord.y - brushSizeHalfFloor;

                    for (int x = xStart; x < xStart + brushSize; ++x)
                    {
                        for (int y = yStart; y < yStart + brushSize; ++y)
                        {
                            if (TileBrush.ValidTileCoord(x, y, width, height))
                            {
                                valid = true;
                                PaintingMap = _map;
                                // In clear mode the current value is read from _layer.tiles. In
                                // set mode it is built from the parent layer's tile at the same
                                // coordinates.
                                _map[x, y] = SetInheritedTileValue(red_erase_mode, x, y, _layer.tiles, rLayer.tiles);
                            }
                        }
                    }
                }
                else
                {
                    // With neither button held, the undo action of the drag is closed.
                    PaintingMap = null;
                }
            }

            // Unlike the eraser, this returns true only when at least one tile inside the map was
            // written.
            return valid;
        }

        public void Preview(ref uint[,] _previewMap, ref ipoint _previewStart, ref Colour[,] _overlayMap, ref ipoint _overlayStart, IRoomEditorTileBrush _brush, GMRTileLayer _layer, TileMap _tiles, ipoint _maxdim, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
        {
            GMRTileLayer parentLayer = _layer?.parent?.resource as GMRTileLayer;
            if (_layer != null && parentLayer != null && parentLayer.tiles != null)
            {
                // Rebuilt on every call to cover the full _maxdim extent. Inherited tiles get the
                // setting's colour, and all other cells stay null.
                _overlayMap = new Colour[_maxdim.x, _maxdim.y];
                Colour overlayColour = RoomEditorModule.RoomEditorSettings.TileInheritanceColour;

                for (int x = 0; x < _maxdim.x; ++x)
                {
                    for (int y = 0; y < _maxdim.y; ++y)
                    {
                        if (_tiles.IsTileInherited(x, y))
                        {
                            _overlayMap[x, y] = overlayColour;
                        }
                    }
                }

                if (_coord != null)
                {
                    bool red_erase_mode = !_buttons.HasFlag(eMouseButtons.Left) && _buttons.HasFlag(eMouseButtons.Right);

                    if (red_erase_mode)
                    {
                        // In clear mode the brush square's overlay cells are set to null, so those
                        // tiles show untinted, as they will look after the flag is removed.
                        overlayColour = null;
                    }

                    int brushSize = (m_editingTool != null) ? m_editingTool.BrushSize : 1;
                    _previewMap = new uint[brushSize, brushSize];
                    _previewStart = (ipoint)_coord.Clone();
                    // The half offset is 0 with no owner, which matches the size-1 fallback
                    // because floor(0.5) is 0.
                    int brushSize_HalfFloor = m_editingTool != null ? (int)Math.Floor(m_editingTool.BrushSize * 0.5f) : 0;
                    _previewStart.x -= brushSize_HalfFloor;
                    _previewStart.y -= brushSize_HalfFloor;

                    ipoint curTilePos = new ipoint();

                    for (int x = 0; x < brushSize; ++x)
                    {
                        for (int y = 0; y < brushSize; ++y)
                        {
                            curTilePos.x = _previewStart.x + x;
                            curTilePos.y = _previewStart.y + y;

                            if (TileBrush.ValidTileCoord(curTilePos.x, curTilePos.y, _maxdim.x, _maxdim.y))
                            {
                                // Editable cells preview the value a drag would write, computed
                                // against _tiles. Cells that can't be edited show their current
                                // value unchanged.
                                _previewMap[x, y] = _tiles.CanEdit(curTilePos.x, curTilePos.y) ? SetInheritedTileValue(red_erase_mode, curTilePos.x, curTilePos.y, _tiles, parentLayer.tiles) : _tiles[curTilePos.x, curTilePos.y];
                                _overlayMap[curTilePos.x, curTilePos.y] = overlayColour;
                            }
                        }
                    }
                }
            }
        }

        public bool OneShotActivated(TileMap _map, IRoomEditorTileBrush _brush, GMRTileLayer _layer)
        {
            return false;
        }

        public bool KeyboardShortcutActivated(TileMap _map, IRoomEditorTileBrush _brush, GMRTileLayer _layer, ipoint _coord)
        {
            return false;
        }
        #endregion

        /// <summary>
        /// Erase mode clears the flag by calling EraseTile with value 0 and INHERITED_BIT as the
        /// mask. In set mode, coordinates past the parent's width or height get the bare flag. For
        /// example, with a parent 10 wide, x 12 yields INHERITED_BIT alone. Only the upper bounds
        /// are checked here, because callers pass only coordinates accepted by
        /// TileBrush.ValidTileCoord.
        /// </summary>
        protected uint SetInheritedTileValue(bool _erase, int _coordX, int _coordY, TileMap _map, TileMap _parentMap)
        {
            if (_erase)
            {
                return TileBrush.EraseTile(_map[_coordX, _coordY], 0u, INHERITED_BIT);
            }
            if (_coordX >= _parentMap.Width || _coordY >= _parentMap.Height)
            {
                return INHERITED_BIT;
            }
            return INHERITED_BIT | _parentMap[_coordX, _coordY];
        }
    }
}
