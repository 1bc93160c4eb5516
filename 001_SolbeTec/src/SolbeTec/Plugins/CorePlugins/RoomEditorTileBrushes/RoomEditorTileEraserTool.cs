/*
 * A tile eraser that sets every tile in a BrushSize square around the cursor to 0 while the left
 * button is held or while a key-triggered erase is active. MouseDown only records the undo
 * context, and MouseMove does the clearing. The PaintingMap setter groups each drag into one undo
 * action: the first cleared tile opens an action on the map, and releasing the button, selecting
 * the tool or deselecting it closes the action.
 */
using System;
using SolbeTec.Core;
using SolbeTec.GUI;
using SolbeTec.Resources;
using SolbeTec.Core.Utils;
using SolbeTec.Plugins.CorePlugins.RoomEditorTools;
using SolbeTec.Plugins.CorePlugins.TileSetEditor;
using Core.CoreOS.Input;

namespace SolbeTec.Plugins.CorePlugins.RoomEditorTileBrushes
{
    public class RoomEditorTileEraserTool : IRoomEditorTileTool
    {
        public static string KeyboardShortcut { get { return "E"; } }

        /// <summary>
        /// Write-only property. Changing the target ends the undo action on the old map and starts
        /// one on the new map. Setting the same map on every move of a drag keeps one action open,
        /// and setting null closes it.
        /// </summary>
        protected TileMap PaintingMap
        {
            set
            {
                if (value != m_paintingMap)
                {
                    if (m_paintingMap != null) { RoomEditorModule.EndTileMapUndoAction(m_paintingMap); }
                    m_paintingMap = value;
                    if (m_paintingMap != null) { RoomEditorModule.StartTileMapUndoAction(m_paintingMap, "Tile Erasing", m_undoContext); }
                }
            }
        }

        /// <summary>
        /// While true, MouseMove erases without the left button. It is cleared as soon as the E key
        /// is no longer held.
        /// </summary>
        protected bool m_triggeredByKey;
        /// <summary>
        /// Handed to StartTileMapUndoAction. MouseDown sets it to the map when no layer is given
        /// and to null otherwise.
        /// </summary>
        TileMap m_undoContext;

        TileMap m_paintingMap;

        /// <summary>
        /// The owner given to ToolSelected, which supplies BrushSize. A size of 1 is used while it
        /// is null.
        /// </summary>
        ITileEditingTool m_editingTool;

        #region IRoomEditorTileTool Implementation
        public eTileToolPriority Priority { get { return eTileToolPriority.High; } }
        public string ToolType { get { return "Painting"; } }

        public string ButtonStyle { get { return "room_tool_tile_eraser"; } }

        public string ButtonLayoutID { get { return "tile_eraser"; } }
        public bool RoomEditorOnly { get { return false; } }

        public bool IsDefaultBrushTool { get { return false; } }
        public bool UsesSelectedBrush { get { return false; } }
        public bool UsesSelectedBrushSize { get { return true; } }
        public bool DeselectToolOnEscape { get { return true; } }

        public bool OneShot { get { return false; } }

        public void ToolSelected(ITileEditingTool _owner)
        {
            m_triggeredByKey = false;
            m_editingTool = _owner;
            PaintingMap = null;
        }

        public void ToolDeselected()
        {
            m_triggeredByKey = false;
            PaintingMap = null;
        }

        public bool MouseDown(TileMap _map, IRoomEditorTileBrush _brush, GMRTileLayer _layer, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
        {
            m_undoContext = (_layer == null) ? _map : null;

            return false;
        }

        public bool MouseUp(TileMap _map, IRoomEditorTileBrush _brush, GMRTileLayer _layer, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
        {
            return false;
        }
        public bool MouseMove(TileMap _map, IRoomEditorTileBrush _brush, GMRTileLayer _layer, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
        {
            bool valid = false;

            // A key-triggered erase lasts only while the E key stays down.
            if (m_triggeredByKey && !KeyboardManager.IsKeyDown(Key.KEY_E))
            {
                m_triggeredByKey = false;
            }

            int width = _map.Width;
            int height = _map.Height;

            int brushSize = (m_editingTool != null) ? m_editingTool.BrushSize : 1;
            // Moves the square's start so the cursor falls near its middle. For example, size 3
            // gives a half of 1, so cursor x 5 clears 4..6. Size 4 gives a half of 2, so it clears
            // 3..6: two tiles before the cursor and one after it.
            int brushSizeHalfFloor = (int)Math.Floor(brushSize * 0.5f);
            int xStart = _coord.x - brushSizeHalfFloor;
            int yStart = _coord.y - brushSizeHalfFloor;

            if (_buttons.HasFlag(eMouseButtons.Left) || m_triggeredByKey)
            {
                for (int x = xStart; x < xStart + brushSize; ++x)
                {
                    for (int y = yStart; y < yStart + brushSize; ++y)
                    {
                        // Cells outside the map are skipped, so a square hanging over an edge
                        // clears only the part inside.
                        if (TileBrush.ValidTileCoord(x, y, width, height))
                        {
                            valid = true;
                            // The undo action opens only when a tile is really cleared, so a drag
                            // wholly off the map opens none.
                            PaintingMap = _map;
                            _map[x, y] = 0;
                        }
                    }
                }
            }
            else
            {
                // With no button held and no key trigger, the open undo action is closed.
                PaintingMap = null;
            }

            // Returns true when anything was erased, or when any part of the square overlaps the
            // map even with nothing pressed.
            return valid || ValidCoord(xStart, yStart, width, height, brushSize);
        }

        public void Preview(ref uint[,] _previewMap, ref ipoint _previewStart, ref Colour[,] _overlayMap, ref ipoint _overlayStart, IRoomEditorTileBrush _brush, GMRTileLayer _layer, TileMap _tiles, ipoint _maxdim, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
        {
            // Sets the preview outputs only when the cursor tile lies inside the map and is
            // editable, and leaves them untouched otherwise. The preview is a zero-filled square
            // with the same top-left offset that MouseMove uses.
            if (_coord != null && TileBrush.ValidTileCoord(_coord.x, _coord.y, _maxdim.x, _maxdim.y) && _tiles.CanEdit(_coord.x, _coord.y))
            {
                int brushSize = (m_editingTool != null) ? m_editingTool.BrushSize : 1;
                _previewMap = new uint[brushSize, brushSize];
                _previewStart = (ipoint)_coord.Clone();
                int brushSize_HalfFloor = (int)Math.Floor(brushSize * 0.5f);
                _previewStart.x -= brushSize_HalfFloor;
                _previewStart.y -= brushSize_HalfFloor;
            }
        }

        public virtual bool OneShotActivated(TileMap _map, IRoomEditorTileBrush _brush, GMRTileLayer _layer)
        {
            return false;
        }

        public bool KeyboardShortcutActivated(TileMap _map, IRoomEditorTileBrush _brush, GMRTileLayer _layer, ipoint _coord)
        {
            return false;
        }
    #endregion

        /// <summary>
        /// Overlap test for the square whose top-left is (_x,_y). With size 3, a start of -2 passes
        /// (-2+3 = 1 &gt; 0), so the square still reaches column 0. A start of -3 fails.
        /// </summary>
        protected bool ValidCoord(int _x, int _y, int _mapWidth, int _mapHeight, int _brushSize)
        {
            // Make sure that at least some of the brush is within the bounds of the map
            return _x + _brushSize > 0 && _x < _mapWidth
                && _y + _brushSize > 0 && _y < _mapHeight;
        }
    }
}
