/*
 * Auto-tiling paint tool: the base pen tool stamps the brush, then this code rewrites the stamped
 * cells and their neighbours so that edges and corners take matching entries from the owner's
 * current auto-tile set. Set_AutoTileSetValues caches that set on selection, mouse down and
 * preview (the tile array, the filled and empty values, and a tile-index-to-position lookup), and
 * clears it on mouse up. MouseMove and Preview each build an eAutoTileState grid for the brush
 * footprint and pass it to AutoTileArea, which visits each used brush cell and its eight
 * neighbours. 47-tile sets are resolved from an 8-neighbour bitmask through m_tileLookup. 16-tile
 * transitional sets build a 4-bit corner value from neighbouring tiles through m_bitSwitchLookup.
 * Preview writes only into a padded copy of the area, while painting writes into TileMap.Tiles and
 * raises a change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Controls.Core;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.Plugins.CorePlugins.RoomEditorTileBrushes;
using SolbeTec.Plugins.CorePlugins.RoomEditorTools;
using SolbeTec.Plugins.CorePlugins.TileSetEditor;
using SolbeTec.Resources;
using SolbeTec.Resources.StateModel.UndoRedo;

namespace SolbeTec.Plugins.CorePlugins.RoomEditor.Tools.TileBrushes
{
    /// <summary>
    /// Goes through the brush and checks the surrounding areas.
    /// 
    /// If the brush is within the layer bounds then:
    ///     - The surrounding sections are updated to match the incoming edges
    ///     - The middle section is kept the same
    /// 
    /// If the brush is NOT within the layer bounds (so it's over an edge) then:
    ///     - The middle section is updated to remove straight/convex joins (blends incoming edges)
    /// </summary>
    internal class RoomEditorAutoTileTool : RoomEditorTilePenTool
    {
        /// <summary>
        /// The static property is hidden with new, so code that reads it through this type gets "A"
        /// rather than the base tool's value.
        /// </summary>
        public static new string KeyboardShortcut { get { return "A"; } }
        public override SolbeTec.Plugins.CorePlugins.RoomEditorTools.eTileToolPriority Priority
        {
            get { return SolbeTec.Plugins.CorePlugins.RoomEditorTools.eTileToolPriority.Med; }
        }
        
        public override string ToolType
        {
            get { return "Painting"; }
        }

        public override string ButtonStyle
        {
            get { return "room_tool_tile_autotiling"; }
        }
        
        public override string ButtonLayoutID
        {
            get { return "tile_autotile"; }
        }

        public override bool RoomEditorOnly
        {
            get { return false; }
        }

        public override bool IsDefaultBrushTool
        {
            get { return false; }
        }

        public override bool UsesSelectedBrush
        {
            get { return true; }
        }

        public override bool DeselectToolOnEscape
        {
            get { return true; }
        }

        public override bool OneShot
        {
            get { return false; }
        }
        
        private const int BrushEdgePadding = 1;
        /// <summary>
        /// Preview extends its area by this many tiles before the brush's left and top edges and
        /// past its right and bottom edges, so the rewritten neighbours are visible. On a layer
        /// this padding is clipped to the map.
        /// </summary>
        private const int BrushPreviewEdgePadding = 2;

        /// <summary>
        /// Tile values copied from the owner's current auto-tile set. It is null until
        /// Set_AutoTileSetValues loads a set, and null again after mouse up. The results of
        /// m_tileLookup and m_transitionTileLookup are indexes into this array.
        /// </summary>
        private uint[] m_autoTileSet = null;
        /// <summary>
        /// When true, cells that cannot be edited or lie outside the map are not counted as filled
        /// neighbours, and area edges are not auto-filled.
        /// </summary>
        private bool m_closededge = false;
        /// <summary>
        /// Chooses between the transitional branch and the 47-tile branch. None makes MouseMove and
        /// Preview fall back to the plain pen behaviour.
        /// </summary>
        private eAutoTileType m_autoTileSetType = eAutoTileType.None;
        /// <summary>
        /// First entry of the set. It is what a cell with every neighbour present resolves to, and
        /// it is also what Preview writes for brush tiles found in the set.
        /// </summary>
        private uint m_filledTileValue = 0;
        /// <summary>
        /// Last entry of the set. The transitional MouseMove branch writes it when painting with
        /// the right button.
        /// </summary>
        private uint m_emptyTileValue = 0;
        /// <summary>
        /// Indexed by TileMap.GetTileIndex of a tile value, it holds that tile's 1-based position
        /// in m_autoTileSet, or 0 when the tile is not in the set. For example, if the third entry
        /// has index 12, then entry 12 holds 3. Index 0 is never filled.
        /// </summary>
        private uint[] m_tileValueLookup = null;
        /// <summary>
        /// True while working on a layer. Only then are map edges treated as hard limits: preview
        /// is clipped, area edges are auto-filled, and diagonal samples are pulled back inside the
        /// map. Only when it is false may the map grow.
        /// </summary>
        private bool m_bMapIsBoundToLayer = false;
        
        public RoomEditorAutoTileTool() 
        {
            m_UndoActionDescription = "Auto Tiling";
        }

        public override void ToolSelected(ITileEditingTool _owner)
        {
            base.ToolSelected(_owner);
            // Rebuilds the cache only if the set's tile list differs from the one already cached.
            Set_AutoTileSetValues();
        }

        public override bool MouseDown(TileMap _map, IRoomEditorTileBrush _brush, GMRTileLayer _layer, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
        {
            // Refreshes at the start of every stroke, because MouseUp clears the cache.
            Set_AutoTileSetValues();

            // Without a layer the undo context is the map being painted; with a layer it is null.
            m_undoContext = (_layer == null) ? (object)_map : null;
            m_bMapIsBoundToLayer = (_layer != null);

            return false;
        }

        public override bool MouseUp(TileMap _map, IRoomEditorTileBrush _brush, GMRTileLayer _layer, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
        {
            // Dropping the cache means the next refresh finds no array to compare against, so the
            // lookup table is always rebuilt after a stroke.
            Set_AutoTileSetValues(true);
            return false;
        }

        public override bool MouseMove(TileMap _map, IRoomEditorTileBrush _brush, GMRTileLayer _layer, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
        {
            // Without a usable set, this tool behaves like the plain pen tool.
            if (m_autoTileSet != null && m_autoTileSetType != eAutoTileType.None)
            {
                // The left button sets remove, which selects the filled value and the map-growing
                // path below.
                bool remove = _buttons.HasFlag(eMouseButtons.Left);

                // Auto-tiling reruns only when the brush lands on a new grid position, so holding
                // the mouse still does not repaint.
                ipoint brushCoord = ConvertCoord(_coord, remove, _brush.Width, _brush.Height);

                if (!brushCoord.Equals(m_lastPaintPos))
                {
                    // The base pen paints first. Everything below reads the m_lastPaintPos it
                    // leaves and runs only if it reports a paint.
                    if (base.MouseMove(_map, _brush, _layer, _tileset, _coord, _buttons))
                    {
                        // True only for the right button without the left, since the left button
                        // makes remove true.
                        bool useMiddleTile = !remove && _buttons.HasFlag(eMouseButtons.Right);
                        m_bMapIsBoundToLayer = (_layer != null);

                        // If this is the first paint from the mouse down position, we need to includde the current
                        //  position in the brush additions
                        if (m_lastPaintPos != null)
                        {
                            // Each becomes 1 when the paint position sits on column or row 0, so
                            // the map grows by one tile on that side.
                            int extraX = 0;
                            int extraY = 0;

                            // Local copies that must be re-read whenever AdjustToZero may have
                            // resized the map.
                            uint[,] mapTiles = _map.Tiles;
                            int width = _map.Width;
                            int height = _map.Height;

                            int brushWidth = _brush.Width;
                            int brushHeight = _brush.Height;

                            eAutoTileState[,] brushTileIsInAutoTileSet;

                            // Transition tiles relate to the peripheral area of the inside paint area. Since they
                            //  can only cover the edge of transition, the affected tiles (2/3/4) are the
                            //  same size as the paint tile area, and lie on the same axis.
                            // The left/top most tiles are incorrect and need addressing from the
                            //  brush pattern that was used to paint from the mouse down to up point ...
                            if (m_autoTileSetType == eAutoTileType.Transitional_16_Tiles)
                            {
                                // Only worry about this if it's a remove. If it's an add we're not concerned about how
                                //  it joins with the surrounding tiles.
                                // Also if we're over an area bounded by a map layer, we don't care about the bounding areas ...
                                if (remove && !m_bMapIsBoundToLayer)
                                {
                                    // If we're on the mouse down position (top left as we haven't moved yet), we need to
                                    //  step make the tile to evaluate one row and column larger to include it in the 
                                    //  auto-paint lookup for the corners and edges
                                    extraX = ((m_lastPaintPos.x != 0) ? 0 : 1);
                                    extraY = ((m_lastPaintPos.y != 0) ? 0 : 1);

                                    // If we did need to move it, the paint position must be moved up and left
                                    //  do this first ...
                                    GridAdjust.x += Math.Min(m_lastPaintPos.x - extraX, 0);
                                    // Example: a last paint at (0, 4) gives extraX 1 and extraY 0,
                                    // so GridAdjust.x changes by Math.Min(-1, 0) = -1 and
                                    // GridAdjust.y by Math.Min(4, 0) = 0.
                                    GridAdjust.y += Math.Min(m_lastPaintPos.y - extraY, 0);

                                    // Adjust the grid to include this area
                                    _map.AdjustToZero(m_lastPaintPos.x - 1, m_lastPaintPos.y - 1, brushWidth + 2, brushHeight + 2);

                                    // Get the new map values
                                    mapTiles = _map.Tiles;
                                    width = _map.Width;
                                    height = _map.Height;

                                    // The paint position will have changed if the map grew in either dimension
                                    //  so adjust the values correctly before trying to paint
                                    m_lastPaintPos.x += extraX;
                                    // After the map has grown on the left or top, the same tiles
                                    // sit one index further in, so the paint position is shifted
                                    // to match.
                                    m_lastPaintPos.y += extraY;
                                    // Keeps the mouse-down position equal to the shifted paint
                                    // position for the rest of the stroke.
                                    m_mouseDownPos = m_lastPaintPos;
                                }

                                // brushTileIsInAutoTileSet details two values from the passed paint and the mouse down position
                                //  - eAutoTileState.NotSet    : the paint was not applied to that position from that start position (i.e. paint was smaller)
                                //  - eAutoTileState.SetPresent: the paint was applied to that position and it had an auto-tile value
                                //  - eAutoTileState.SetNotPresent: the paint was applied to that position but the target tile was not in the auto-tile set
                                brushTileIsInAutoTileSet = CreateTileStatesLookup(brushWidth, brushHeight, m_lastPaintPos.x, m_lastPaintPos.y, mapTiles, width, height);

                                // nextX and nextY track map coordinates alongside brushX and
                                // brushY, starting at the paint position.
                                int nextX = m_lastPaintPos.x;
                                int nextY;
                                // Removing writes the filled value; a right-button paint writes
                                // the empty value.
                                uint fillValue = ((remove) ? m_filledTileValue : m_emptyTileValue);

                                for (int brushX = 0; brushX < brushWidth; brushX++)
                                {
                                    nextY = m_lastPaintPos.y;

                                    for (int brushY = 0; brushY < brushHeight; brushY++)
                                    {
                                        // Skips unused brush cells and any cell outside the
                                        // current map bounds.
                                        if (_brush.IsTileUsed(brushX, brushY) && nextX >= 0 && nextX < width && nextY >= 0 && nextY < height)
                                        {
                                            // With the right button every used cell is
                                            // overwritten. With the left button only cells that
                                            // already held a set tile are overwritten;
                                            // SetNotPresent and NotSet cells keep the pen's
                                            // result.
                                            if (useMiddleTile || (remove && brushTileIsInAutoTileSet[brushX, brushY] == eAutoTileState.SetPresent))
                                            {
                                                mapTiles[nextX, nextY] = fillValue;
                                                // Marking the cell SetPresent keeps AutoTileArea
                                                // from skipping it.
                                                brushTileIsInAutoTileSet[brushX, brushY] = eAutoTileState.SetPresent;
                                            }
                                        }

                                        nextY++;
                                    }

                                    nextX++;
                                }
                            }
                            // 47 tile sets use the middle tile for the central area
                            else
                            {
                                // In the 47-tile branch no tiles are written here. The state grid
                                // simply reflects what the base pen left on the map.
                                brushTileIsInAutoTileSet = CreateTileStatesLookup(brushWidth, brushHeight, m_lastPaintPos.x, m_lastPaintPos.y, mapTiles, width, height);
                                
                                // Marking every used cell SetPresent stops AutoTileArea from
                                // skipping them, so their neighbourhoods are re-evaluated even
                                // where the pen put a tile that is not in the set.
                                if (useMiddleTile)
                                {
                                    // Paint a full completion area ...
                                    for (int x = 0; x < _brush.Width; x++)
                                    {
                                        for (int y = 0; y < _brush.Height; y++)
                                        {
                                            if (_brush.IsTileUsed(x, y))
                                            {
                                                brushTileIsInAutoTileSet[x, y] = eAutoTileState.SetPresent;
                                            }
                                        }
                                    }
                                }
                            }

                            // Do the tile calculations
                            AutoTilePaintedArea(_map, _brush, brushTileIsInAutoTileSet);
                        }

                        // Reports a paint even on the first move, when m_lastPaintPos was null and
                        // no auto-tiling ran.
                        return true;
                    }
                }
            }
            else
            {
                return base.MouseMove(_map, _brush, _layer, _tileset, _coord, _buttons);
            }

            // Reached when the brush position is unchanged or the base pen declined to paint.
            return false;
        }

        public override void Preview(ref uint[,] _previewMap, ref ipoint _previewStart, ref Colour[,] _overlayMap, ref ipoint _overlayStart, IRoomEditorTileBrush _brush, GMRTileLayer _layer, TileMap _tiles, ipoint _maxdim, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
        {
            // Preview can run before any mouse down, so it loads the set itself.
            Set_AutoTileSetValues();

            // Only work in preview if we have an autotile set to work with ...
            if (m_autoTileSet != null && m_autoTileSetType != eAutoTileType.None)
            {
                // Computes nothing while a mouse button is held. In that case the ref outputs are
                // left as they were passed in.
                if (_coord != null && _brush != null && _brush.Valid && !(_buttons.HasFlag(eMouseButtons.Left) || _buttons.HasFlag(eMouseButtons.Right)))
                {
                    m_bMapIsBoundToLayer = (_layer != null);

                    // Have to ensure that the brush is seen to have the 'border' of the tile set around it ...
                    int brushWidth = _brush.Width;
                    int brushHeight = _brush.Height;

                    // Always converted as a remove, whatever button state painting would later
                    // use.
                    _previewStart = ConvertCoord(_coord, true, brushWidth, brushHeight);
                    int brushStartX = _previewStart.x;
                    int brushStartY = _previewStart.y;
                    // Exclusive end of the brush plus trailing padding, in map coordinates.
                    int brushEndX = brushStartX + brushWidth + BrushPreviewEdgePadding;
                    int brushEndY = brushStartY + brushHeight + BrushPreviewEdgePadding;

                    _previewStart.x -= BrushPreviewEdgePadding;
                    _previewStart.y -= BrushPreviewEdgePadding;

                    // On a layer the preview cannot extend past the map. _maxdim serves as the map
                    // size.
                    if (m_bMapIsBoundToLayer)
                    {
                        _previewStart.x = Math.Max(0, _previewStart.x);
                        _previewStart.y = Math.Max(0, _previewStart.y);
                        brushEndX = Math.Min(_maxdim.x, brushEndX);
                        brushEndY = Math.Min(_maxdim.y, brushEndY);
                    }

                    // adjMin is where the brush starts inside the preview and adjMax is the
                    // preview size. Example: a 3x3 brush at (5,5) gives previewStart (3,3) and end
                    // (10,10), so adjMin is 2 and the preview is 7x7. On a layer at (0,0) the
                    // start clamps to 0, making adjMin 0 and the preview 5x5.
                    int adjMinX = brushStartX - _previewStart.x;
                    int adjMinY = brushStartY - _previewStart.y;
                    int adjMaxX = brushEndX - _previewStart.x;
                    int adjMaxY = brushEndY - _previewStart.y;

                    // The clipped area is empty, so no preview is shown.
                    if (adjMaxX <= 0 || adjMaxY <= 0)
                    {
                        _previewStart = null;
                        return;
                    }

                    _previewMap = new uint[adjMaxX, adjMaxY];
                    
                    // Exclusive end of the brush in preview coordinates.
                    int brushTileX = adjMinX + brushWidth;
                    int brushTileY = adjMinY + brushHeight;

                    ipoint avMapPosition = new ipoint(0, 0);
                    int mapWidth = _maxdim.x;
                    int mapHeight = _maxdim.y;
                    int previewX = _previewStart.x;
                    // x and y run in brush-relative coordinates, so they equal the brush column
                    // and row when i and j reach adjMin.
                    int x = -adjMinX;
                    int y;
                    
                    uint val;

                    // Starts as all NotSet; only used cells that can be edited get a state below.
                    eAutoTileState[,] brushTileIsInAutoTileSet = new eAutoTileState[_brush.Width, _brush.Height];

                    int tileValueLookupLength = m_tileValueLookup.Length;
                    bool usesBrushTiles = false;

                    for (int i = 0; i < adjMaxX; i++)
                    {
                        avMapPosition.x = x;
                        int previewY = _previewStart.y;
                        y = -adjMinY;

                        for (int j = 0; j < adjMaxY; j++)
                        {
                            // Start by assuming the map tile is the current tile to avoid map boundary errors
                            val = ((previewX >= 0 && previewY >= 0 && previewX < mapWidth && previewY < mapHeight) ? _tiles[previewX, previewY] : 0);

                            // Get the brush values if this is where we actually want to draw ...
                            if (i >= adjMinX && i < brushTileX && j >= adjMinY && j < brushTileY && _brush.IsTileUsed(x, y) && _tiles.CanEdit(previewX, previewY))
                            {
                                usesBrushTiles = true;                            
                                avMapPosition.y = y;

                                // PreviewTile receives the brush-relative position and the
                                // underlying tile value.
                                uint tileIndex = TileMap.GetTileIndex(_brush.PreviewTile(avMapPosition, val));

                                // Any brush tile from the set is previewed as the filled tile, and
                                // the rewrite below then turns it into the correct edge or corner.
                                if (tileIndex < tileValueLookupLength && m_tileValueLookup[tileIndex] != 0)
                                {
                                    _previewMap[i, j] = m_filledTileValue;
                                    brushTileIsInAutoTileSet[x, y] = eAutoTileState.SetPresent;
                                }
                                else
                                {
                                    // A tile outside the set is written as its bare index, and its
                                    // state stops AutoTileArea from working around it.
                                    _previewMap[i, j] = tileIndex;
                                    brushTileIsInAutoTileSet[x, y] = eAutoTileState.SetNotPresent;
                                }
                            }
                            else
                            {
                                // Cells outside the brush keep the map's tile, so the rewrite can
                                // read the real neighbours.
                                _previewMap[i, j] = val;
                            }

                            previewY++;
                            y++;
                        }

                        previewX++;
                        x++;
                    }

                    // Bail if the brush doesnt use any of the brush provided tiles, so it does nothing
                    if (!usesBrushTiles)
                    {
                        // Nulling both outputs tells the caller there is nothing to draw.
                        _previewMap = null;
                        _previewStart = null;
                        return;
                    }

                    // The area is the preview grid, with the brush at offset adjMin. Map lookups
                    // start at the brush's map position.
                    AutoTileArea(_previewMap, _brush, adjMinX, adjMinY, _tiles, brushStartX, brushStartY, brushTileIsInAutoTileSet);
                }
            }
            else
            {
                base.Preview(ref _previewMap, ref _previewStart, ref _overlayMap, ref _overlayStart, _brush, _layer, _tiles, _maxdim, _tileset, _coord, _buttons);
            }
            return;
        }

        public void AutoTilePaintedArea(TileMap _map, IRoomEditorTileBrush _brush, eAutoTileState[,] _brushTileIsInAutoTileSet)
        {
            // The area is the map itself, so the brush offset and the map origin are the same
            // point.
            int startPositionX = m_lastPaintPos.x;
            int startPositionY = m_lastPaintPos.y;

            AutoTileArea(_map.Tiles, _brush, startPositionX, startPositionY, _map, startPositionX, startPositionY, _brushTileIsInAutoTileSet);
            
            // Raised once after the whole area has been rewritten.
            _map.Throw_Change("AutoTilePaintedArea");
        }

        /// <summary>
        /// For each used brush cell, visits the cell and its eight neighbours in checkOrder. In
        /// 47-tile mode it recomputes every neighbour that holds a set tile. In transitional mode
        /// it recomputes only neighbours outside the brush's present cells, leaving the brush's own
        /// present cells as painted. Writes go to _areaTiles, while CanEdit checks and edge
        /// handling use _tileMap coordinates offset by _mapStartPosition.
        /// </summary>
        public void AutoTileArea(uint[,] _areaTiles, IRoomEditorTileBrush _brush, int _brushStartOffsetX, int _brushStartOffsetY, TileMap _tileMap, int _mapStartPositionX, int _mapStartPositionY, eAutoTileState[,] _brushTileIsInAutoTileSet)
        {
            int areaWidth = _areaTiles.GetLength(0);
            int areaHeight = _areaTiles.GetLength(1);

            uint[,] mapTiles = _tileMap.Tiles;
            int mapWidth     = mapTiles.GetLength(0);
            int mapHeight    = mapTiles.GetLength(1);

            int brushWidth  = _brush.Width;
            int brushHeight = _brush.Height;

            // Presence is taken from the area's contents before any rewrite. The 47-tile branch
            // never updates it, so every neighbour test sees the pre-rewrite state.
            eAutoTileState[,] areaTilesState = CreateTileStatesLookup(areaWidth, areaHeight, 0, 0, _areaTiles, areaWidth, areaHeight);

            // Used only in 47-tile mode, where each area cell is then evaluated at most once per
            // call.
            bool[,] alreadyUpdatedTiles  = new bool[areaWidth, areaHeight];

            int tilePositionX;
            int tilePositionY;

            int mapTilePositionX;
            int mapTilePositionY;

            int relativeX;
            int relativeY;

            int checkOrder_Length = checkOrder.Length;

            ipoint relativeMapOffsetPosition = new ipoint(0, 0);

            bool ignoreTransitions;

            bool bruteForceAllTiles = (m_autoTileSetType == eAutoTileType.Regular_47_Tiles);

            for (int brushX = 0; brushX < brushWidth; brushX++)
            {
                for (int brushY = 0; brushY < brushHeight; brushY++)
                {
                    // Skip any tile that's not used in the brush.
                    if (!_brush.IsTileUsed(brushX, brushY))
                        continue;

                    // Order is centre, then up, down, left, right, then the four diagonals.
                    for (int i = 0; i < checkOrder_Length; i++)
                    {
                        relativeMapOffsetPosition = checkOrder[i];

                        tilePositionX = _brushStartOffsetX + brushX;
                        tilePositionY = _brushStartOffsetY + brushY;

                        if (tilePositionX < 0 || tilePositionX >= areaWidth || tilePositionY < 0 || tilePositionY >= areaHeight)
                            continue;
                    
                        // Only SetNotPresent brush cells are skipped; NotSet cells are still
                        // processed.
                        if (_brushTileIsInAutoTileSet[brushX, brushY] == eAutoTileState.SetNotPresent)
                            continue;

                        // Position of the visited cell inside the area.
                        int mapX = tilePositionX + relativeMapOffsetPosition.x;
                        int mapY = tilePositionY + relativeMapOffsetPosition.y;

                        // The same cell in map coordinates, used for CanEdit and edge handling.
                        mapTilePositionX = _mapStartPositionX + relativeMapOffsetPosition.x + brushX;
                        mapTilePositionY = _mapStartPositionY + relativeMapOffsetPosition.y + brushY;

                        if (mapX < 0 || mapX >= areaWidth || mapY < 0 || mapY >= areaHeight || alreadyUpdatedTiles[mapX, mapY])
                            continue;
                    
                        // Is it in bounds?
                        relativeX = mapX - _brushStartOffsetX;
                        // Position of the visited cell relative to the brush, used to tell brush
                        // cells from surrounding ones.
                        relativeY = mapY - _brushStartOffsetY;
                            
                        if (_tileMap.CanEdit(mapTilePositionX, mapTilePositionY))
                        {
                            if (bruteForceAllTiles)
                            {
                                // Cells without a set tile are left as they are, but they still
                                // count as visited.
                                if (areaTilesState[mapX, mapY] == eAutoTileState.SetPresent)
                                {
                                    UpdateTileValue_Full(_areaTiles, mapX, mapY, _tileMap, mapTilePositionX, mapTilePositionY, areaTilesState);
                                }
                                    
                                alreadyUpdatedTiles[mapX, mapY] = true;
                            }
                            else
                            {
                                // In transitional mode the visited cell is rewritten only if it
                                // lies outside the brush, is unused, or was not marked SetPresent.
                                ignoreTransitions = false;

                                if (relativeX < 0 || relativeX >= brushWidth || relativeY < 0 || relativeY >= brushHeight)
                                {
                                    ignoreTransitions = true;
                                }
                                else if (!_brush.IsTileUsed(relativeX, relativeY))
                                {
                                    ignoreTransitions = true;
                                }
                                else if (_brushTileIsInAutoTileSet[relativeX, relativeY] != eAutoTileState.SetPresent)
                                {
                                    ignoreTransitions = true;
                                }

                                if (ignoreTransitions)
                                {
                                    // The checkOrder offset is passed as the direction from the
                                    // brush cell to the visited cell, so the samples taken depend
                                    // on whether the visited cell is an edge neighbour or a
                                    // diagonal neighbour.
                                    UpdateTileValue_Transition(_areaTiles, mapX, mapY, areaWidth, areaHeight, _tileMap, mapTilePositionX, mapTilePositionY, mapWidth, mapHeight, relativeMapOffsetPosition.x, relativeMapOffsetPosition.y, areaTilesState);
                                    // The rewritten cell now holds a set tile, so later samples
                                    // read it through the lookup. A cell may be rewritten again
                                    // when reached from another brush cell.
                                    areaTilesState[mapX, mapY] = eAutoTileState.SetPresent;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns a grid sized to the area. Each entry is SetPresent when the matching map cell
        /// holds a tile whose lookup entry is non-zero, SetNotPresent when it holds any other tile,
        /// and NotSet when the cell lies outside the map.
        /// </summary>
        private eAutoTileState[,] CreateTileStatesLookup(int _areaWidth, int _areaHeight, int _areaStartOffsetX, int _areaStartOffsetY, uint[,] _mapTiles, int _mapWidth, int _mapHeight)
        {
            int areaX;
            int areaY;

            eAutoTileState[,] osLookup = new eAutoTileState[_areaWidth, _areaHeight];

            int tileValueLookupLength = m_tileValueLookup.Length;

            // The first counter indexes the first (x) dimension of the result, while areaX walks
            // the map column.
            for (areaY = 0, areaX = _areaStartOffsetX; areaY < _areaWidth; areaY++, areaX++)
            {
                for (int j = 0, k = _areaStartOffsetY; j < _areaHeight; j++, k++)
                {
                    if (areaX >= 0 && areaX < _mapWidth && k >= 0 && k < _mapHeight)
                    {
                        uint tileIndex = TileMap.GetTileIndex(_mapTiles[areaX, k]);
                        osLookup[areaY, j] = ((tileIndex < tileValueLookupLength && m_tileValueLookup[tileIndex] > 0) ? eAutoTileState.SetPresent : eAutoTileState.SetNotPresent);
                    }
                    else
                    {
                        osLookup[areaY, j] = eAutoTileState.NotSet;
                    }
                }
            }

            return osLookup;
        }

        private void Set_AutoTileSetValues(bool clearValues = false)
        {
            // Resets everything except m_bMapIsBoundToLayer.
            if (clearValues == true)
            {
                m_autoTileSet         = null;
                m_closededge          = false;
                m_autoTileSetType     = eAutoTileType.None;
                m_filledTileValue     = 0;
                m_emptyTileValue      = 0;
                m_tileValueLookup     = null;

                return;
            }

            // Grab any tileset changes ...
            GMAutoTileSet autoTiles = m_owner.CurrentAutoTileSet;
            // With no current set the cached values are kept, and only closed_edge is not
            // refreshed.
            if (autoTiles != null)
            {
                m_closededge = autoTiles.closed_edge;
                List<uint> tiles = autoTiles.tiles;

                // Compare these now
                int tileCount = tiles.Count;
                // The cache counts as unchanged only if both the count and every value match.
                bool sameArea = (m_autoTileSet != null ? (tileCount == m_autoTileSet.Length) : false);

                for (int i = 0; sameArea && i < tileCount; i++)
                {
                    sameArea = (tiles[i] == m_autoTileSet[i]);
                }

                if (!sameArea)
                {
                    m_autoTileSet = tiles.ToArray();
                    // Read only on a rebuild, so a type change alone with an identical tile list
                    // is not picked up.
                    m_autoTileSetType = (eAutoTileType)autoTiles.GetAutoTileType();         // Gather the type to save cycles

                    // Get the set length and the filled/empty values
                    int autoTileSetLength = m_autoTileSet.Length;

                    m_filledTileValue = m_autoTileSet[0];
                    m_emptyTileValue = m_autoTileSet[autoTileSetLength - 1];

                    // Generate a lookup table that will let us do a quick
                    //  lookup to see if any given tile is in the autotile set ...
                    int tileSetTileLimit = m_owner.TotalTileSetTiles;
                    // Sized to the tileset's tile count, so any tile index at or beyond that count
                    // reads as not in the set.
                    m_tileValueLookup = new uint[tileSetTileLimit];

                    // Store each tile's 1-based position in the set, keyed by its tile index ...
                    uint originAdjustedTileValue;
                    for (uint i = 0; i < autoTileSetLength; i++)
                    {
                        originAdjustedTileValue = TileMap.GetTileIndex(m_autoTileSet[i]);

                        // Index 0 and out-of-range indexes are never recorded. If the set holds a
                        // tile twice, the later position wins.
                        if (originAdjustedTileValue > 0 && originAdjustedTileValue < tileSetTileLimit)
                        {
                            m_tileValueLookup[originAdjustedTileValue] = (i + 1);
                        }
                    }
                }
            }
        }

        public override bool KeyboardShortcutActivated(TileMap _map, IRoomEditorTileBrush _brush, GMRTileLayer _layer, ipoint _coord)
        {
            // Activation succeeds only if the coordinate lies on the map, and only then does this
            // become the map being painted.
            bool ret = (_coord.x >= 0 && _coord.x < _map.Width && _coord.y >= 0 && _coord.y < _map.Height);
            if(ret == true)
                PaintingMap = _map;

            return ret;
        }

        /// <summary>
        /// One bit copy: the neighbour's SourceBitMask bit is written into this tile's
        /// TargetBitMask bit.
        /// </summary>
        internal struct bitSwitch
        {
            public byte TargetBitMask;
            public byte SourceBitMask;
        }

        /// <summary>
        /// Nine entries indexed by (dx + 1) + (dy + 1) * 3 for a neighbour direction, with the
        /// centre (index 4) empty. Each entry copies the neighbour's bit for a corner it shares
        /// with this tile. Taking 0x1, 0x2, 0x4 and 0x8 as top-left, top-right, bottom-left and
        /// bottom-right, the up-left neighbour's 0x8 becomes this tile's 0x1.
        /// </summary>
        private static readonly List<bitSwitch[]> m_bitSwitchLookup = new List<bitSwitch[]>(9)
        {
            /*  0 1 2     1 2
             *  3 X 4 ==  3 X
             *  5 6 7     4 6 */
            new bitSwitch[] { new bitSwitch { TargetBitMask = 0x1, SourceBitMask = 0x8 } },

            /*  0 1 2     1 0
             *  3 X 4 ==  3 X
             *  5 6 7     0 1 */
            new bitSwitch[] { new bitSwitch { TargetBitMask = 0x1, SourceBitMask = 0x4 }, new bitSwitch { TargetBitMask = 0x2, SourceBitMask = 0x8 } },

            /*  0 1 2     0 3
             *  3 X 4 ==  3 X
             *  5 6 7     4 6 */
            new bitSwitch[] { new bitSwitch { TargetBitMask = 0x2, SourceBitMask = 0x4 } },

            /*  0 1 2     1 2
             *  3 X 4 ==  1 X
             *  5 6 7     0 0 */
            new bitSwitch[] { new bitSwitch { TargetBitMask = 0x1, SourceBitMask = 0x2 }, new bitSwitch { TargetBitMask = 0x4, SourceBitMask = 0x8 } },

            /*  0 1 2     x x
             *  3 X 4 ==  x X
             *  5 6 7     x x */
            new bitSwitch[] { },

            /*  0 1 2     0 0
             *  3 X 4 ==  2 X
             *  5 6 7     3 4 */
            new bitSwitch[] { new bitSwitch { TargetBitMask = 0x2, SourceBitMask = 0x1 }, new bitSwitch { TargetBitMask = 0x8, SourceBitMask = 0x4 } },

            /*  0 1 2     0 4
             *  3 X 4 ==  3 X
             *  5 6 7     0 2 */
            new bitSwitch[] { new bitSwitch { TargetBitMask = 0x4, SourceBitMask = 0x2 } },

            /*  0 1 2     0 3
             *  3 X 4 ==  3 X
             *  5 6 7     0 0 */
            new bitSwitch[] { new bitSwitch { TargetBitMask = 0x4, SourceBitMask = 0x1 }, new bitSwitch { TargetBitMask = 0x8, SourceBitMask = 0x2 } },

            /*  0 1 2     0 0
             *  3 X 4 ==  3 X
             *  5 6 7     3 1 */
            new bitSwitch[] { new bitSwitch { TargetBitMask = 0x8, SourceBitMask = 0x1 } }
        };

        /// <summary>
        /// Maps k to 15 - k. It turns a set position into a corner value and a corner value back
        /// into a set position.
        /// </summary>
        private static readonly int[] m_transitionTileLookup = new int[16] { 15, 14, 13, 12, 11, 10, 9, 8, 7, 6, 5, 4, 3, 2, 1, 0 };
        /// <summary>
        /// Bit number for each neighbour, indexed [dy + 1, dx + 1]: top row 0, 1, 2; left 3; right
        /// 4; bottom row 5, 6, 7. The centre entry is never used.
        /// </summary>
        private int[,] bitfieldLookup = new int[3, 3] { { 0, 1, 2 }, { 3, 0, 4 }, { 5, 6, 7 } };
        /// <summary>
        /// Offsets from a brush cell to the cells AutoTileArea visits: centre, then edge
        /// neighbours, then diagonals.
        /// </summary>
        private ipoint[] checkOrder = new ipoint[]
        {
            new ipoint(0, 0),
            new ipoint(0, -1),
            new ipoint(0, 1),
            new ipoint(-1, 0),
            new ipoint(1, 0),
            new ipoint(-1, -1),
            new ipoint(1, -1),
            new ipoint(-1, 1),
            new ipoint(1, 1)
        };
        /// <summary>
        /// Indexed by the 8-bit neighbour mask from UpdateTileValue_Full, it gives a position in a
        /// 47-entry set. Example: all neighbours present gives 255, which maps to 0, the filled
        /// tile; no neighbours gives 0, which maps to 46, the last entry.
        /// </summary>
        private static readonly int[] m_tileLookup = new int[256]
        {
            // 0-15
            46, 46, 44, 44, 46, 46, 44, 44, 45, 45, 39, 38, 45, 45, 39, 38,
            43, 43, 41, 41, 43, 43, 40, 40, 33, 33, 31, 30, 33, 33, 29, 28,
            46, 46, 44, 44, 46, 46, 44, 44, 45, 45, 39, 38, 45, 45, 39, 38,
            43, 43, 41, 41, 43, 43, 40, 40, 33, 33, 31, 30, 33, 33, 29, 28,
            42, 42, 32, 32, 42, 42, 32, 32, 37, 37, 27, 25, 37, 37, 27, 25,
            35, 35, 19, 19, 35, 35, 18, 18, 23, 23, 15, 14, 23, 23, 13, 12,
            42, 42, 32, 32, 42, 42, 32, 32, 36, 36, 26, 24, 36, 36, 26, 24,
            35, 35, 19, 19, 35, 35, 18, 18, 21, 21,  7,  6, 21, 21,  5,  4,
            46, 46, 44, 44, 46, 46, 44, 44, 45, 45, 39, 38, 45, 45, 39, 38,
            43, 43, 41, 41, 43, 43, 40, 40, 33, 33, 31, 30, 33, 33, 29, 28,
            46, 46, 44, 44, 46, 46, 44, 44, 45, 45, 39, 38, 45, 45, 39, 38,
            43, 43, 41, 41, 43, 43, 40, 40, 33, 33, 31, 30, 33, 33, 29, 28,
            42, 42, 32, 32, 42, 42, 32, 32, 37, 37, 27, 25, 37, 37, 27, 25,
            34, 34, 17, 17, 34, 34, 16, 16, 22, 22, 11, 10, 22, 22,  9,  8,
            42, 42, 32, 32, 42, 42, 32, 32, 36, 36, 26, 24, 36, 36, 26, 24,
            34, 34, 17, 17, 34, 34, 16, 16, 20, 20,  3,  2, 20, 20,  1,  0
        };
               
        /// <summary>
        /// Builds the neighbour mask for one area cell and replaces it with the matching set tile.
        /// Cells on the area border have no neighbour on that side, and the mask bits for that side
        /// stay clear unless AutoFillEdges sets them.
        /// </summary>
        private void UpdateTileValue_Full(uint[,] _tiles, int _tilePositionX, int _tilePositionY, TileMap _mapTiles, int _mapTilePositionX, int _mapTilePositionY, eAutoTileState[,] _mapTileIsInAutoTileSet)
        {
            int tilesWidth = _tiles.GetLength(0);
            int tilesHeight = _tiles.GetLength(1);

            if (_tilePositionX < 0 || _tilePositionX >= tilesWidth || _tilePositionY < 0 || _tilePositionY >= tilesHeight)
            {
                return;
            }

            int tilePositionValue = 0;

            // Each flag is true when a neighbour exists inside the area on that side.
            bool isBoundL = (_tilePositionX > 0);
            bool isBoundR = (_tilePositionX + 1 < tilesWidth);
            bool isBoundU = (_tilePositionY > 0);
            bool isBoundD = (_tilePositionY + 1 < tilesHeight);

            int minOffsetX = (isBoundL ? -1 : 0);
            int maxOffsetX = (isBoundR ? 1 : 0);
            int minOffsetY = (isBoundU ? -1 : 0);
            int maxOffsetY = (isBoundD ? 1 : 0);

            for (int offsetY = minOffsetY; offsetY <= maxOffsetY; offsetY++)
            {
                for (int offsetX = minOffsetX; offsetX <= maxOffsetX; offsetX++)
                {
                    if (offsetX == 0 && offsetY == 0)
                    {
                        continue;
                    }

                    int finalX = _tilePositionX + offsetX;
                    int finalY = _tilePositionY + offsetY;

                    // A neighbour counts as filled when it is present in the set, or when it
                    // cannot be edited in the map and closed edge is off.
                    if ((!m_closededge && !_mapTiles.CanEdit(_mapTilePositionX + offsetX, _mapTilePositionY + offsetY)) || _mapTileIsInAutoTileSet[finalX, finalY] == eAutoTileState.SetPresent)
                    {
                        int shiftBits = CalculateBitshift(offsetX, offsetY);
                        int shiftValue = (1 << shiftBits);

                        tilePositionValue = (tilePositionValue | shiftValue);
                    }
                }
            }

            // On a layer without closed edge, every side that runs off the area is treated as
            // filled, so tiles meet the area border without an outline.
            if (!m_closededge && m_bMapIsBoundToLayer)
            {
                AutoFillEdges(!isBoundL, !isBoundR, !isBoundU, !isBoundD, ref tilePositionValue);
            }

            // The mask picks a set position through m_tileLookup; the cell receives that entry's
            // tile value.
            _tiles[_tilePositionX, _tilePositionY] = m_autoTileSet[m_tileLookup[tilePositionValue]];
        }

        /// <summary>
        /// Builds a 4-bit corner value for one cell from four samples and writes m_autoTileSet[15 -
        /// value]. For an edge-neighbour direction such as (0, -1), the samples are the cells below
        /// and above, which together set all four bits through table entries 7 and 1. For a
        /// diagonal direction, the four diagonals each set one bit. A (0, 0) direction always hits
        /// the empty entry 4, leaving the value 0.
        /// </summary>
        private void UpdateTileValue_Transition(uint[,] _tiles, int _tilePositionX, int _tilePositionY, int _tileWidth, int _tileHeight, TileMap _mapTiles, int _mapTilePositionX, int _mapTilePositionY, int _mapWidth, int _mapHeight, int _differenceX, int _differenceY, eAutoTileState[,] _mapTileIsInAutoTileSet)
        {
            int tileByte = 0;

            bitSwitch[] currentBitSwitch;
            
            int differenceX; 
            int differenceY;

            int finalMapPositionX;
            int finalMapPositionY;
            int finalTilePositionX;
            int finalTilePositionY;
            
            int currentVal;

            int lookUpPos;

            for (int offsetX = -1; offsetX <= 1; offsetX+=2)
            {
                for (int offsetY = -1; offsetY <= 1; offsetY+=2)
                {
                    // Mirrors the direction on each axis; the four sign combinations give the four
                    // samples.
                    differenceX = (_differenceX * offsetX);
                    differenceY = (_differenceY * offsetY);

                    // Bind those values if the calculated map positions do not work ...
                    SetOffsetAmount(_mapWidth, _mapHeight, _mapTilePositionX, _mapTilePositionY, ref differenceX, ref differenceY);
                                        
                    // Sample position in map coordinates, possibly adjusted by SetOffsetAmount.
                    finalMapPositionX = _mapTilePositionX + differenceX;
                    finalMapPositionY = _mapTilePositionY + differenceY;
                    finalTilePositionX = _tilePositionX + differenceX;
                    finalTilePositionY = _tilePositionY + differenceY;
                    
                    // differenceX/Y are each -1, 0 or 1, so this indexes the 3x3 bit switch table
                    lookUpPos = ((differenceX + 1) + ((differenceY + 1) * 3));
                    // Picks which corner bits this sample supplies.
                    currentBitSwitch = m_bitSwitchLookup[lookUpPos];

                    currentVal = GetTileValue(_tiles, finalTilePositionX, finalTilePositionY, _tileWidth, _tileHeight,
                                              _mapTiles, finalMapPositionX, finalMapPositionY, _mapWidth, _mapHeight, _mapTileIsInAutoTileSet);

                    // Later copies to the same bit override earlier ones.
                    for (int i = 0; i < currentBitSwitch.Length; i++)
                    {
                        SetBitFromValue(ref tileByte, currentBitSwitch[i].TargetBitMask, currentVal, currentBitSwitch[i].SourceBitMask);
                    }
                }
            }

            // Example: all four corners set gives 15, which maps to m_autoTileSet[0], the filled
            // tile; no corners gives m_autoTileSet[15].
            _tiles[_tilePositionX, _tilePositionY] = m_autoTileSet[m_transitionTileLookup[tileByte]];
        }

        /// <summary>
        /// Only for diagonal samples on a layer, from a cell inside the map: clamps the sample into
        /// the map. If one axis is unchanged, the clamped offsets are used. Example: at map x 0
        /// with offset (-1, -1) and y 5 in a 10-high map, the offset becomes (0, -1), sampling the
        /// cell above. At (0, 0) both axes clamp, so the offsets are kept.
        /// </summary>
        private void SetOffsetAmount(int _mapWidth, int _mapHeight, int _mapTilePositionX, int _mapTilePositionY, ref int _offsetX, ref int _offsetY)
        {
            if (!m_bMapIsBoundToLayer || _offsetX == 0 || _offsetY == 0 || _mapTilePositionX < 0 || _mapTilePositionX >= _mapWidth || _mapTilePositionY < 0 || _mapTilePositionY >= _mapHeight)
            {
                return;
            }

            int checkMapPositionX = _mapTilePositionX + _offsetX;
            int checkMapPositionY = _mapTilePositionY + _offsetY;

            int newOffsetX = MathHelper.Clamp(checkMapPositionX, 0, _mapWidth - 1) - _mapTilePositionX;
            int newOffsetY = MathHelper.Clamp(checkMapPositionY, 0, _mapHeight - 1) - _mapTilePositionY;

            // If both axes needed clamping, the original offsets are kept and the sample falls
            // outside the map.
            if (newOffsetX == _offsetX || newOffsetY == _offsetY)
            {
                _offsetX = newOffsetX;
                _offsetY = newOffsetY;
            }
        }

        /// <summary>
        /// Returns the corner bits a neighbour contributes. A set tile at 1-based position p gives
        /// 15 - (p - 1), so the filled tile gives 15 and a non-set tile gives 0. Neighbours off the
        /// edge or not editable give 15, or 0 with closed edge.
        /// </summary>
        private int GetTileValue(uint[,] _tiles, int _tilesPositionX, int _tilesPositionY, int _tileWidth, int _tileHeight, TileMap _mapTiles, int _mapPositionX, int _mapPositionY, int _mapWidth, int _mapHeight, eAutoTileState[,] _mapTileIsInAutoTileSet)
        {
            bool isInMapBoundary = (_mapPositionX >= 0 && _mapPositionX < _mapWidth && _mapPositionY >= 0 && _mapPositionY < _mapHeight);   

            // Editable map cells, and cells outside the map when not on a layer, are read from the
            // area.
            if ((isInMapBoundary && _mapTiles.CanEdit(_mapPositionX, _mapPositionY)) || (!isInMapBoundary && !m_bMapIsBoundToLayer))
            {
                // A sample outside the area defaults to the set length. For a 16-entry set this
                // gives m_transitionTileLookup[15], which is 0.
                uint tileAutoTileIndex = (uint)m_autoTileSet.Length;

                if (_tilesPositionX >= 0 && _tilesPositionX < _tileWidth && _tilesPositionY >= 0 && _tilesPositionY < _tileHeight)
                {
                    tileAutoTileIndex = (uint)((_mapTileIsInAutoTileSet[_tilesPositionX, _tilesPositionY] == eAutoTileState.SetPresent) ? m_tileValueLookup[TileMap.GetTileIndex(_tiles[_tilesPositionX, _tilesPositionY])] : 0);
                }

                if (tileAutoTileIndex > 0)
                {
                    return m_transitionTileLookup[tileAutoTileIndex - 1];
                }

                return 0;
            }
            else if (!m_closededge)
            {
                // Non-editable or out-of-map cells on a layer count as fully set unless closed
                // edge is on.
                return m_transitionTileLookup[0];
            }

            return 0;
        }

        private void SetBitFromValue(ref int _value, byte _targetBitMask, int _sourceValue, byte _sourceBitMask)
        {
            bool flag = ((_sourceValue & _sourceBitMask) != 0);
            byte bLookup = _targetBitMask;

            // Sets or clears only the target bit. The cast to byte keeps the value within 0–255.
            _value = (byte)(flag ? (_value | bLookup) : (_value & ~bLookup));
        }

        
        private int CalculateBitshift(int _relativeX, int _relativeY)
        {
            YYDebug.Assert(_relativeX >= -1 && _relativeX <= 1 && _relativeY >= -1 && _relativeY <= 1,    "Passed values are outside of the expected limits");

            // Offsets must be -1, 0 or 1. (0, 0) returns 0, the same as the up-left neighbour, so
            // callers skip the centre.
            return bitfieldLookup[_relativeY + 1, _relativeX + 1];
        }

        /// <summary>
        /// Each true side sets the three mask bits on that side of the cell: left 0, 3, 5; right 2,
        /// 4, 7; top 0, 1, 2; bottom 5, 6, 7.
        /// </summary>
        private void AutoFillEdges(bool _fillLeft, bool _fillRight, bool _fillTop, bool _fillBottom, ref int tilePositionValue)
        {
            if (_fillLeft)
            {
                AutoFillArea(-1, -1, -1, 1, ref tilePositionValue);
            }

            if (_fillRight)
            {
                AutoFillArea(1, 1, -1, 1, ref tilePositionValue);
            }

            if (_fillTop)
            {
                AutoFillArea(-1, 1, -1, -1, ref tilePositionValue);
            }

            if (_fillBottom)
            {
                AutoFillArea(-1, 1, 1, 1, ref tilePositionValue);
            }
        }

        /// <summary>
        /// ORs in the bit for every offset in the inclusive rectangle. The rectangles passed here
        /// never include the centre.
        /// </summary>
        private void AutoFillArea(int _startX, int _endX, int _startY, int _endY, ref int tilePositionValue)
        {
            for (int x = _startX; x <= _endX; x++)
            {
                for (int y = _startY; y <= _endY; y++)
                {
                    int bitShift = CalculateBitshift(x, y);
                    int bitValue = (1 << bitShift);

                    tilePositionValue = (tilePositionValue | bitValue);
                }
            }
        }
        
        /// <summary>
        /// NotSet is 0, so newly allocated state grids start as NotSet.
        /// </summary>
        public enum eAutoTileState
        {
            NotSet = 0,
            SetPresent = 1,
            SetNotPresent = 2
        }
    }
}
