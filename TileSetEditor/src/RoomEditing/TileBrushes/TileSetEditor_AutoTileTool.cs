using System;
using System.Collections.Generic;
using System.Linq;

using SolbeTec.Core.Utils;
using SolbeTec.Resources;


namespace SolbeTec.Plugins.TileSetEditor.RoomEditing.TileBrushes;
internal class TileSetEditor_AutoTileTool : TileSetEditor_TilePenTool
{
    private const int BrushEdgePadding = 1;
    /// <summary>
    /// The preview buffer reaches this many cells past each side of the brush. With 2, every
    /// neighbour AutoTileArea updates (brush ±1) and every cell a Full mask reads (±1 again) lies
    /// inside the buffer. So a buffer border only matches a real edge when the buffer has been
    /// clamped to the layer.
    /// </summary>
    private const int BrushPreviewEdgePadding = 2;

    #region Properties
    /// <summary>
    /// Fixed settings the editor reads to place and drive the tool: medium priority, grouped with
    /// painting tools, uses the selected brush, stays active between strokes because it is not
    /// one-shot, and is deselected by Escape.
    /// </summary>
    override public eTileToolPriority Priority
    {
        get
        {
            return eTileToolPriority.Med;
        }
    }

    override public string ToolType
    {
        get { return "Painting"; }
    }

    override public string ButtonStyle
    {
        get { return "room_tool_tile_autotiling"; }
    }

    override public string ButtonLayoutID
    {
        get { return "tile_autotile"; }
    }

    override public bool RoomEditorOnly
    {
        get { return false; }
    }

    override public bool IsDefaultBrushTool
    {
        get { return false; }
    }

    override public bool UsesSelectedBrush
    {
        get { return true; }
    }

    override public bool DeselectToolOnEscape
    {
        get { return true; }
    }

    override public bool OneShot
    {
        get { return false; }
    }

    override public string HotkeyName
    {
        get { return "Select Auto Tile Tool"; }
    }
    #endregion
    /// <summary>
    /// Copy of the current auto tile set's tile values, indexed by position in the set; null means
    /// no set is cached and the tool behaves as a plain pen.
    /// </summary>
    private uint[] m_autoTileSet;
    /// <summary>
    /// Copied from the set's closed_edge; when false, non-editable or out-of-layer cells count as
    /// set members in both Full and Transition evaluation.
    /// </summary>
    private bool m_closededge;
    /// <summary>
    /// Chooses the Full or Transition evaluation path in MouseOver and AutoTileArea; None sends
    /// painting and preview to the base pen tool.
    /// </summary>
    private eAutoTileType m_autoTileSetType;
    /// <summary>
    /// The set's first entry, written into brush cells that hold set tiles before they are
    /// auto-tiled.
    /// </summary>
    private uint m_filledTileValue;
    /// <summary>
    /// The set's last entry, written by Transition erasing.
    /// </summary>
    private uint m_emptyTileValue;
    /// <summary>
    /// Sized to the tile set's total tile count; a zero entry means that tile index is not part of
    /// the auto tile set.
    /// </summary>
    private uint[] m_tileValueLookup;

    /// <summary>
    /// True if the tile selection is fixed (Tile Set or Tile Set Editor Window), false if it's not fixed (Room Editor)
    /// </summary>
    private bool m_bMapIsBoundToLayer;

    public TileSetEditor_AutoTileTool()
    {
        m_UndoActionDescription = "Auto Tiling";
    }

    /// <summary>
    /// Loads the owner's current set as soon as the tool becomes active, so the cached values exist
    /// before the first click.
    /// </summary>
    public override void ToolSelected(ITileSetEditor_TileEditingTool _owner)
    {
        base.ToolSelected(_owner);
        Set_AutoTileSetValues();
    }

    // Capture the current auto tile set when the mouse is pressed
    public override bool MouseDown(TileMap _map, ITileSetEditor_TileBrush _brush, GMRTileLayer _layer, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
    {
        // MouseUp clears the cache, so it is reloaded here at the start of every stroke; without
        // this, MouseOver would fall back to the plain pen.
        Set_AutoTileSetValues();
        // The map itself is the undo context only when painting without a layer; with a layer the
        // context is left null.
        m_undoContext = (_layer == null ? _map : null);

        m_bMapIsBoundToLayer = _layer != null;
        return false;
    }

    public override bool MouseUp(TileMap _map, ITileSetEditor_TileBrush _brush, GMRTileLayer _layer, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
    {
        // Clears every cached value; the next MouseDown, Preview or ToolSelected reloads them, so
        // a set changed between strokes is picked up.
        Set_AutoTileSetValues(true);
        return false;
    }

    // Paint on a mouse over
    public override bool MouseOver(TileMap _map, ITileSetEditor_TileBrush _brush, GMRTileLayer _layer, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
    {
        // With no cached set or a None type, the tool paints exactly like the base pen.
        if (m_autoTileSet == null || m_autoTileSetType == eAutoTileType.None)
        {
            return base.MouseOver(_map, _brush, _layer, _tileset, _coord, _buttons);
        }
        bool bIsPainting = _buttons.HasFlag(eMouseButtons.Left);
        // ConvertCoord gives the brush start cell for the cursor; if it equals the last painted
        // position the cursor has not moved to a new cell, so nothing is repainted.
        if (ConvertCoord(_coord, bIsPainting, _brush.Width, _brush.Height).Equals(m_lastPaintPos))
        {
            return false;
        }

        // The base pen tool paints first; if it reports no change, auto-tiling is skipped.
        if (!base.MouseOver(_map, _brush, _layer, _tileset, _coord, _buttons))
        {
            return false;
        }

        // Right-drag without the left button erases; holding both buttons counts as painting.
        bool bPaintEmpty = !bIsPainting && _buttons.HasFlag(eMouseButtons.Right);
        m_bMapIsBoundToLayer = _layer != null;

        // m_lastPaintPos is used as the brush start in the map; when it is null nothing is
        // auto-tiled but the method still returns true.
        if (m_lastPaintPos != null)
        {
            int fillOffsetX = 0;
            int fillOffsetY = 0;

            uint[,] tilemap = _map.Tiles;
            int tilemapWidth = _map.Width;
            int tilemapHeight = _map.Height;

            int brushW = _brush.Width;
            int brushH = _brush.Height;

            eAutoTileState[,] brushTileIsInAutoTileSet;

            if (m_autoTileSetType == eAutoTileType.Transition)
            {
                // Only Transition painting on a map without a layer grows the map. Example: last
                // paint x of 0 gives fillOffsetX 1 and GridAdjust.x changes by min(0-1,0) = -1; x
                // of -3 gives offset 0 and a change of -3; x of 4 leaves GridAdjust.x unchanged.
                // AdjustToZero is then given the brush area plus a one-cell border.
                if (bIsPainting && !m_bMapIsBoundToLayer)
                {
                    //Adjustments
                    fillOffsetX = m_lastPaintPos.x == 0 ? 1 : 0;
                    fillOffsetY = m_lastPaintPos.y == 0 ? 1 : 0;

                    GridAdjust.x = GridAdjust.x + Math.Min(m_lastPaintPos.x - fillOffsetX, 0);
                    GridAdjust.y = GridAdjust.y + Math.Min(m_lastPaintPos.y - fillOffsetY, 0);

                    _map.AdjustToZero(m_lastPaintPos.x - 1, m_lastPaintPos.y - 1, brushW + 2, brushH + 2);

                    // Tiles, Width and Height are read again after AdjustToZero so the loops below
                    // use the map as it is after the adjustment.
                    tilemap = _map.Tiles;
                    tilemapWidth = _map.Width;
                    tilemapHeight = _map.Height;
                    // fillOffsetX + 1 -- standard brush padding, + 1 again to remove the border that begins as empty, same with below
                    m_lastPaintPos.x += fillOffsetX;
                    m_lastPaintPos.y += fillOffsetY;
                    // The mouse-down position is set to the same shifted point.
                    m_mouseDownPos = m_lastPaintPos;
                }

                // Brush-sized states read from the map at the possibly shifted paint position.
                brushTileIsInAutoTileSet = CreateTileStatesLookup(brushW, brushH, m_lastPaintPos.x, m_lastPaintPos.y, _map.Tiles, tilemapWidth, tilemapHeight);

                // Painting writes the set's first entry and erasing its last entry.
                uint fillValue = bIsPainting ? m_filledTileValue : m_emptyTileValue;

                int x = m_lastPaintPos.x;
                // Despite the names, the outer loop walks brush columns (advancing x) and the
                // inner loop brush rows (advancing y); the brush and state arrays are indexed
                // [column, row] consistently.
                for (int y_offset = 0; y_offset < brushW; y_offset++)
                {
                    int y = m_lastPaintPos.y;
                    for (int x_offset = 0; x_offset < brushH; x_offset++)
                    {
                        if (_brush.IsTileUsed(y_offset, x_offset) && x>=0 && x < tilemapWidth && y>=0 && y<tilemapHeight)
                        {
                            //Right clicking
                            if(bPaintEmpty || (bIsPainting && brushTileIsInAutoTileSet[y_offset, x_offset] == eAutoTileState.SetPresent))
                            {
                                tilemap[x, y] = fillValue;
                                brushTileIsInAutoTileSet[y_offset, x_offset] = eAutoTileState.SetPresent;
                            }
                        }
                        y++;
                    }
                    x++;
                }
            } 
            else
            {
                // Full mode reads the states straight from the map as the base pen left it.
                brushTileIsInAutoTileSet = CreateTileStatesLookup(brushW, brushH, m_lastPaintPos.x, m_lastPaintPos.y, tilemap, tilemapWidth, tilemapHeight);

                if (bPaintEmpty)
                {
                    // If we are erasing, we are covering all tiles covered by the brush despite whether it actually evaluates to an empty space
                    for (int x_offset = 0; x_offset < _brush.Width; x_offset++)
                    {
                        for (int y_offset = 0; y_offset < _brush.Height; y_offset++)
                        {
                            if (_brush.IsTileUsed(x_offset, y_offset))
                            {
                                brushTileIsInAutoTileSet[x_offset, y_offset] = eAutoTileState.SetPresent; //A tile that won't respect a set tile
                            }
                        }
                    }
                }
            }

            // Re-tiles the brush area and its neighbours in the map and raises the change
            // notification.
            AutoTilePaintedArea(_map, _brush, brushTileIsInAutoTileSet);
        }
        return true;
    }

    // Copy the region of tiles behind the brush (plus padding), place the brush into it and auto tile the copy
    public override void Preview(ref uint[,] _previewMap, ref ipoint _previewStart, ref Colour[,] _overlayMap, ref ipoint _overlayStart, ITileSetEditor_TileBrush _brush, GMRTileLayer _layer, TileMap _tiles, ipoint _maxdim, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
    {
        // Reloaded on every preview so a set chosen since the last stroke shows immediately.
        Set_AutoTileSetValues();
        if (m_autoTileSet == null || m_autoTileSetType == eAutoTileType.None)
        {
            base.Preview(ref _previewMap, ref _previewStart, ref _overlayMap, ref _overlayStart, _brush, _layer, _tiles, _maxdim, _tileset, _coord, _buttons);
            return;
        }

        // No preview while a mouse button is held, since MouseOver is then painting the real map.
        if (_coord == null || _brush == null || !_brush.Valid || _buttons.HasFlag(eMouseButtons.Left) || _buttons.HasFlag(eMouseButtons.Right))
        {
            return;
        }

        m_bMapIsBoundToLayer = _layer != null;

        int brushWidth = _brush.Width;
        int brushHeight = _brush.Height;

        _previewStart = ConvertCoord(_coord, true, brushWidth, brushHeight);
        int brushStartX = _previewStart.x;
        int brushStartY = _previewStart.y;
        // End coordinates are exclusive. Example: a 3x2 brush starting at (5,4) gives a buffer
        // from (3,2) to (10,8), 7x6 cells, with the brush at offset (2,2).
        int previewEndX = brushStartX + brushWidth + BrushPreviewEdgePadding;
        int previewEndY = brushStartY + brushHeight + BrushPreviewEdgePadding;

        _previewStart.x -= BrushPreviewEdgePadding;
        _previewStart.y -= BrushPreviewEdgePadding;

        // On a layer the buffer is clamped to the map; a brush starting at (1,1) then yields a
        // buffer start of (0,0) and a brush offset of (1,1).
        if (m_bMapIsBoundToLayer)
        {
            _previewStart.x = Math.Max(0, _previewStart.x);
            _previewStart.y = Math.Max(0, _previewStart.y);
            previewEndX = Math.Min(_maxdim.x, previewEndX);
            previewEndY = Math.Min(_maxdim.y, previewEndY);
        }

        int brushOffsetX = brushStartX - _previewStart.x;
        int brushOffsetY = brushStartY - _previewStart.y;
        int previewWidth = previewEndX - _previewStart.x;
        int previewHeight = previewEndY - _previewStart.y;

        // An empty buffer means nothing is drawn; the start is nulled to say so.
        if (previewWidth <= 0 || previewHeight <= 0)
        {
            _previewStart = null;
            return;
        }

        _previewMap = new uint[previewWidth, previewHeight];

        int brushEndX = brushOffsetX + brushWidth;
        int brushEndY = brushOffsetY + brushHeight;

        ipoint brushPosition = new ipoint(0, 0);
        int mapWidth = _maxdim.x;
        int mapHeight = _maxdim.y;

        // Brush cells that are not used keep the default NotSet state.
        eAutoTileState[,] brushTileIsInAutoTileSet = new eAutoTileState[_brush.Width, _brush.Height];
        int autoTileSetSize = m_tileValueLookup.Length;
        bool anyTileUsed = false;

        for (int i = 0, mapX = _previewStart.x, brushX = -brushOffsetX; i < previewWidth; i++, mapX++, brushX++)
        {
            brushPosition.x = brushX;
            for (int j = 0, mapY = _previewStart.y, brushY = -brushOffsetY; j < previewHeight; j++, mapY++, brushY++)
            {
                // Cells outside _maxdim read as tile 0.
                uint existingTile = (mapX >= 0 && mapY >= 0 && mapX < mapWidth && mapY < mapHeight) ? _tiles[mapX, mapY] : 0;

                // Only used, editable brush cells are replaced with the brush's preview tile;
                // every other cell copies the map.
                if (i >= brushOffsetX && i < brushEndX && j >= brushOffsetY && j < brushEndY && _brush.IsTileUsed(brushX, brushY) && _tiles.CanEdit(mapX, mapY))
                {
                    anyTileUsed = true;
                    brushPosition.y = brushY;
                    uint tileIndex = TileMap.GetTileIndex(_brush.PreviewTile(brushPosition, existingTile));

                    // A brush tile from the set is shown as the set's first entry and marked
                    // SetPresent; any other tile is kept as its index and marked SetNotPresent, so
                    // AutoTileArea skips its neighbours.
                    if (tileIndex < autoTileSetSize && m_tileValueLookup[tileIndex] != 0)
                    {
                        _previewMap[i, j] = m_filledTileValue;
                        brushTileIsInAutoTileSet[brushX, brushY] = eAutoTileState.SetPresent;
                    }
                    else
                    {
                        _previewMap[i, j] = tileIndex;
                        brushTileIsInAutoTileSet[brushX, brushY] = eAutoTileState.SetNotPresent;
                    }
                }
                else
                {
                    _previewMap[i, j] = existingTile;
                }
            }
        }

        // If the brush placed nothing editable, no preview is returned.
        if (!anyTileUsed)
        {
            _previewMap = null;
            _previewStart = null;
            return;
        }

        // The buffer is auto-tiled with the brush offset as buffer coordinates and the brush start
        // as map coordinates, so editability and edge checks use the real map.
        AutoTileArea(_previewMap, _brush, brushOffsetX, brushOffsetY, _tiles, brushStartX, brushStartY, brushTileIsInAutoTileSet);
    }

    /// <summary>
    /// Maps a neighbour at [dy+1, dx+1] to its bit in the Full mask: top row 0,1,2, left 3, right
    /// 4, bottom row 5,6,7; the centre entry is never used.
    /// </summary>
    private int[,] bitfieldLookup = new int[,] {
            {0, 1, 2},
            {3, 0, 4},
            {5, 6, 7}
    };
    /// <summary>
    /// The nine offsets AutoTileArea visits around each used brush cell: the cell itself first,
    /// then the four orthogonal neighbours, then the four diagonals.
    /// </summary>
    private ipoint[] checkOrder = new ipoint[]
    {
        new ipoint(0,0), //centre
        new ipoint(0,-1), //above
        new ipoint(0,1), //below
        new ipoint(-1,0), //left
        new ipoint(1,0), //right
        new ipoint(-1,-1), //topleft
        new ipoint(1,-1), //topright
        new ipoint(-1,1), //bottomleft
        new ipoint(1,1) //bottomright
    };

    /// <summary>
    /// This version will loop through every tile in the brush, and evaluate it against the existing tileset
    /// 
    /// The order of operations is:
    /// First pass: to identify which tiles in the brush are part of the tileset, as well as compensate for the blank padding in the first island pass
    /// 
    /// Second pass: iteratively go through all the tiles around the brush (neighbouring tiles) and check if they are part of the existing tileset, and if they are, go through their neighbouring tiles
    ///             to check if they need to be bitmasked also.
    ///             "isInTileSet" is used to early exit on where a tile has already been evaluated and ignore in-brush tiles
    /// </summary>
    public void AutoTilePaintedArea(TileMap _map, ITileSetEditor_TileBrush _brush, eAutoTileState[,] _brushTileIsInAutoTileSet)
    {
        // The area here is the whole map, so the paint position serves both as the brush offset
        // into the area and as the map start.
        int xOffset = m_lastPaintPos.x;
        int yOffset = m_lastPaintPos.y;

        AutoTileArea(_map.Tiles, _brush, xOffset, yOffset, _map, xOffset, yOffset, _brushTileIsInAutoTileSet);
        _map.Throw_Change("AutoTilePaintedArea", null, true);
    }

    /// <summary>
    /// Visits each used brush cell whose state is not SetNotPresent, and each checkOrder offset
    /// around it, and recomputes editable neighbours inside the area. _areaTiles is written in
    /// place; area and map coordinates differ by (map start - brush offset), which is zero for the
    /// painted map and the buffer origin for previews.
    /// </summary>
    public void AutoTileArea(
    uint[,] _areaTiles,
    ITileSetEditor_TileBrush _brush,
    int _brushStartOffsetX,
    int _brushStartOffsetY,
    TileMap _tileMap,
    int _mapStartPositionX,
    int _mapStartPositionY,
    eAutoTileState[,] _brushTileIsInAutoTileSet)
    {
        int areaWidth = _areaTiles.GetLength(0);
        int areaHeight = _areaTiles.GetLength(1);
        uint[,] mapTiles = _tileMap.Tiles;
        int mapWidth = mapTiles.GetLength(0);
        int mapHeight = mapTiles.GetLength(1);
        int brushWidth = _brush.Width;
        int brushHeight = _brush.Height;

        // Despite its name, isInAutoTileSet is a visited mask: Full mode sets it after a cell's
        // first evaluation so each neighbour is recomputed once. Transition mode never sets it, so
        // a cell can be recomputed once per brush cell and direction that reaches it.
        bool[,] isInAutoTileSet;


        // States for the entire area, read once before any cell is rewritten.
        eAutoTileState[,] mapTileIsInAutoTileSet = CreateTileStatesLookup(areaWidth, areaHeight, 0,0,_areaTiles, areaWidth, areaHeight);

        //Create a copy of all the tiles neighbouring the brushtiles
        isInAutoTileSet = new bool[areaWidth, areaHeight];

        int posX, posY;

        int checkOrderLength = checkOrder.Length;

        ipoint offset = new ipoint(0, 0);
        //Control loop for the checking order list, runs brushWidth * brushHeight * checkOrder Count
        bool isNonTransitionalTransition = m_autoTileSetType == eAutoTileType.Full;
        // The Full type takes the mask path; every other type reaching here takes the Transition
        // path.
        for (int relativeBrushX = 0; relativeBrushX < brushWidth; relativeBrushX++)
        {
            for (int relativeBrushY = 0; relativeBrushY < brushHeight; relativeBrushY++)
            {
                if (_brush.IsTileUsed(relativeBrushX, relativeBrushY))
                {
                    for (int j = 0; j < checkOrderLength; j++)
                    {
                        //before running checks on other tiles, perform mask on the desired tile
                        offset = checkOrder[j];

                        posX = _brushStartOffsetX + relativeBrushX;
                        posY = _brushStartOffsetY + relativeBrushY;

                        //The check order array is used to control the order of checks
                        //Keep in mind the painted tiles can also be at the edge,
                        if (posX >= 0 && posX < areaWidth && posY >= 0 && posY < areaHeight && _brushTileIsInAutoTileSet[relativeBrushX, relativeBrushY] != eAutoTileState.SetNotPresent)
                        {
                            int neighbourAreaPositionX = posX + offset.x;
                            int neighbourAreaPositionY = posY + offset.y;

                            // Map coordinates of the same neighbour, used for CanEdit and edge
                            // tests.
                            int neighbourMapPositionX = _mapStartPositionX + offset.x + relativeBrushX;
                            int neighbourMapPositionY = _mapStartPositionY + offset.y + relativeBrushY;

                            if (neighbourAreaPositionX >= 0 && neighbourAreaPositionX < areaWidth && neighbourAreaPositionY >= 0 && neighbourAreaPositionY < areaHeight && !isInAutoTileSet[neighbourAreaPositionX, neighbourAreaPositionY])
                            {
                                //The check to see if a tile is part of the Brush requires adding the offset again --- It's not worth optimisation as it's a very small amount of checks
                                var relativeNeighbourBrushX = neighbourAreaPositionX - _brushStartOffsetX;
                                var relativeNeighbourBrushY = neighbourAreaPositionY - _brushStartOffsetY;

                                // Cells the map does not allow editing are left untouched.
                                if (_tileMap.CanEdit(neighbourMapPositionX, neighbourMapPositionY))
                                {
                                    if (isNonTransitionalTransition)
                                    {
                                        // In Full mode only cells that are set members are
                                        // recomputed from their mask.
                                        if (mapTileIsInAutoTileSet[neighbourAreaPositionX, neighbourAreaPositionY] == eAutoTileState.SetPresent)
                                        {
                                            UpdateTileValue_Full(_areaTiles, neighbourAreaPositionX, neighbourAreaPositionY, _tileMap, neighbourMapPositionX, neighbourMapPositionY, mapTileIsInAutoTileSet);
                                        }
                                        isInAutoTileSet[neighbourAreaPositionX, neighbourAreaPositionY] = true;
                                    }
                                    else
                                    {
                                        bool updateNeighbour = false;
                                        // In Transition mode every neighbour is recomputed unless
                                        // it is a used brush cell holding a set tile, which keeps
                                        // the value already written.
                                        if (relativeNeighbourBrushX < 0 || relativeNeighbourBrushX >= brushWidth || relativeNeighbourBrushY < 0 || relativeNeighbourBrushY >= brushHeight)
                                        {
                                            //Check for island bounds
                                            updateNeighbour = true;
                                        }
                                        else if (!_brush.IsTileUsed(relativeNeighbourBrushX, relativeNeighbourBrushY))
                                        {
                                            //Check for brush bounds
                                            updateNeighbour = true;
                                        }
                                        else if (_brushTileIsInAutoTileSet[relativeNeighbourBrushX, relativeNeighbourBrushY] != eAutoTileState.SetPresent)
                                        {
                                            //Check if brush tile is valid for existing tileset
                                            updateNeighbour = true;
                                        }

                                        if (updateNeighbour)
                                        {
                                            // The checkOrder offset is passed as the direction
                                            // from the brush cell to this neighbour; it decides
                                            // which cells are sampled.
                                            UpdateTileValue_Transition(_areaTiles, neighbourAreaPositionX, neighbourAreaPositionY, areaWidth, areaHeight, _tileMap, neighbourMapPositionX, neighbourMapPositionY, mapWidth, mapHeight, offset.x, offset.y, mapTileIsInAutoTileSet);
                                            // Marked as a set member so later evaluations in this
                                            // pass count it as one.
                                            mapTileIsInAutoTileSet[neighbourAreaPositionX, neighbourAreaPositionY] = eAutoTileState.SetPresent;
                                        }

                                        
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Builds a state per cell of an area whose top-left sits at the given offset in _mapTiles.
    /// Example: a 2x2 area at (-1,0) marks column 0 NotSet and reads column 1 from map x = 0.
    /// </summary>
    private eAutoTileState[,] CreateTileStatesLookup(
        int _areaWidth, int _areaHeight,
        int _areaStartOffsetX, int _areaStartOffsetY,
        uint[,] _mapTiles, int _mapWidth, int _mapHeight
        )
    {
        eAutoTileState[,] tiles = new eAutoTileState[_areaWidth, _areaHeight];

        int autoTileSetSize = m_tileValueLookup.Length;

        for (int i = 0, x = _areaStartOffsetX; i < _areaWidth; i++, x++)
        {
            for (int j = 0, y = _areaStartOffsetY; j < _areaHeight; j++, y++)
            {
                if (x >= 0 && x < _mapWidth && y >= 0 && y < _mapHeight)
                {
                    uint tileIndex = TileMap.GetTileIndex(_mapTiles[x, y]);

                    // A cell is a member when its tile index is within the lookup and maps to a
                    // non-zero entry.
                    tiles[i, j] = ((tileIndex < autoTileSetSize) && (m_tileValueLookup[tileIndex] > 0))
                        ? eAutoTileState.SetPresent
                        :  eAutoTileState.SetNotPresent;
                } else
                {
                    tiles[i, j] = eAutoTileState.NotSet;
                }
                
            }
        }

        return tiles;
    }

    private void Set_AutoTileSetValues(bool clearValues = false)
    {
        if (clearValues)
        {
            m_autoTileSet = null;
            m_closededge = false;
            m_autoTileSetType = eAutoTileType.None;
            m_filledTileValue = 0;
            m_emptyTileValue = 0;
            m_tileValueLookup = null;

            return;
        }

        GMAutoTileSet autotileset = m_owner.CurrentAutoTileSet;
        if (autotileset != null)
        {
            m_closededge = autotileset.closed_edge;
            var tilesList = autotileset.tiles;
            var source_size = tilesList.Count;

            // The arrays are rebuilt only when the set's tile list differs in length or in any
            // value from the cached copy.
            bool doUpdate = m_autoTileSet == null ? false : source_size == m_autoTileSet.Length;
            for (int i = 0; doUpdate && i < source_size; i++)
            {
                doUpdate = tilesList[i] == m_autoTileSet[i];
            }

            if (!doUpdate)
            {
                m_autoTileSet = tilesList.ToArray();
                m_autoTileSetType = autotileset.GetAutoTileType();

                int autoTileSetCount = m_autoTileSet.Length;
                // Position 0 becomes the fill value and the last position the erase value.
                m_filledTileValue = m_autoTileSet[0];
                m_emptyTileValue = m_autoTileSet[autoTileSetCount - 1];

                // The reverse lookup covers every tile in the owner's tile set, so the state
                // builders can index it by any in-range tile index.
                int tileSetCount = (int)m_owner.TotalTileSetTiles;
                //Array index is the tile value, data of each cell is the index in the auto tile set +1
                m_tileValueLookup = new uint[tileSetCount];
                uint tileValue;
                for (uint i = 0; i < autoTileSetCount; i++)
                {
                    tileValue = TileMap.GetTileIndex(m_autoTileSet[i]);

                    if (tileValue >= 0 && tileValue < tileSetCount)
                    {
                        // Tile index 0 is recorded only when it is the first entry. When a tile
                        // index appears more than once, the later position overwrites the earlier
                        // one.
                        if (tileValue > 0 || i == 0)
                        {
                            m_tileValueLookup[tileValue] = i + 1;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// The shortcut takes effect only when the coordinate lies inside the map, and then makes that
    /// map the painting target.
    /// </summary>
    public override bool KeyboardShortcutActivated(TileMap _map, ITileSetEditor_TileBrush _brush, GMRTileLayer _layer, ipoint _coord)
    {
        bool inBounds = _coord.x >= 0
            && _coord.x < _map.Width
            && _coord.y >= 0
            && _coord.y < _map.Height;

        if (inBounds)
        {
            PaintingMap = _map;
        }

        return inBounds;
    }

    /// <summary>
    /// Rewrites one cell of a Full set from its 8-bit neighbour mask. Example: only the cells above
    /// (bit 1, value 2) and to the left (bit 3, value 8) are set members, so the mask is 10,
    /// m_tileLookup[10] is 39 and the cell becomes m_autoTileSet[39].
    /// </summary>
    private void UpdateTileValue_Full(uint[,] _tiles, int _tilePositionX, int _tilePositionY, TileMap _mapTiles, int _mapTilePositionX, int _mapTilePositionY, eAutoTileState[,] _mapTileIsInAutoTileSet)
    {
        //Step 1: Calculate the bit field value
        int tileWidth = _tiles.GetLength(0);
        int tileHeight = _tiles.GetLength(1);

        //Sentry
        if (_tilePositionX < 0 || _tilePositionX >= tileWidth || _tilePositionY < 0 || _tilePositionY >= tileHeight)
        {
            return;
        }

        int tilePositionValue = 0;

        // Neighbours outside the area are not read; the loop ranges shrink to 0 on those sides.
        bool checkLeft = _tilePositionX > 0;
        bool checkRight = _tilePositionX + 1 < tileWidth;
        bool checkTop = _tilePositionY > 0;
        bool checkBottom = _tilePositionY + 1 < tileHeight;

        int x_start = checkLeft ? -1 : 0;
        int x_end = checkRight ? 1 : 0;

        int y_start = checkTop ? -1 : 0;
        int y_end = checkBottom ? 1 : 0;

        for (int y = y_start; y <= y_end; y++)
        {
            for (int x = x_start; x <= x_end; x++)
            {

                //Skip the current tile
                if (x == 0 && y == 0)
                {
                    continue;
                }

                int tile_x = _tilePositionX + x;
                int tile_y = _tilePositionY + y;

                // The && binds before ||, so a neighbour sets its bit when it is a set member, or
                // when edges are open and the map cell there is not editable.
                if (!m_closededge && !_mapTiles.CanEdit(_mapTilePositionX + x, _mapTilePositionY + y) || _mapTileIsInAutoTileSet[tile_x, tile_y] == eAutoTileState.SetPresent)
                {
                    int mapIndex = CalculateBitshift(x, y);
                    int shifted = 1 << mapIndex;
                    tilePositionValue |= shifted;
                }
            }
        }

        //If the brush is at the edge of the tile map, check bitmask from grid index.
        if (!m_closededge && m_bMapIsBoundToLayer)
        {
            AutoFillEdges(!checkLeft, !checkRight, !checkTop, !checkBottom, ref tilePositionValue);
        }

        // m_tileLookup turns the 0..255 mask into a position from 0 to 46 in the set.
        _tiles[_tilePositionX, _tilePositionY] = m_autoTileSet[m_tileLookup[tilePositionValue]];
    }

    /// <summary>
    /// Nine entries indexed by (dx+1)+(dy+1)*3 for a sampled neighbour at offset (dx,dy). Each
    /// entry copies bits from that neighbour's 4-bit value into the cell's value; the centre entry
    /// at index 4 is empty. Example: the neighbour at (1,0), index 5, supplies target bit 2 from
    /// its bit 1 and target bit 8 from its bit 4.
    /// </summary>
    static readonly List<bitSwitch[]> m_bitSwitchLookup = new List<bitSwitch[]>(9)
    {
        new bitSwitch[]
        {
            new bitSwitch()
            {
                TargetBitMask=1,
                SourceBitMask=8,
            }
        },
        new bitSwitch[] {
            new bitSwitch()
            {
                TargetBitMask=1,
                SourceBitMask=4,
            },
            new bitSwitch()
            {
                TargetBitMask=2,
                SourceBitMask=8,
            }
         },
        new bitSwitch[]
        {
            new bitSwitch()
            {
                TargetBitMask=2,
                SourceBitMask=4,
            }
        },
                new bitSwitch [] {
            new bitSwitch()
            {
                TargetBitMask=1,
                SourceBitMask=2,
            },
            new bitSwitch()
            {
                TargetBitMask=4,
                SourceBitMask=8,
            }
         },
        new bitSwitch[] { },
        new bitSwitch [] {
            new bitSwitch()
            {
                TargetBitMask=2,
                SourceBitMask=1,
            },
            new bitSwitch()
            {
                TargetBitMask=8,
                SourceBitMask=4,
            }
         },
        new bitSwitch[]
        {
            new bitSwitch()
            {
                TargetBitMask=4,
                SourceBitMask=2,
            }
        },
                new bitSwitch [] {
            new bitSwitch()
            {
                TargetBitMask=4,
                SourceBitMask=1,
            },
            new bitSwitch()
            {
                TargetBitMask=8,
                SourceBitMask=2,
            }
         },
        new bitSwitch[]
        {
            new bitSwitch()
            {
                TargetBitMask=8,
                SourceBitMask=1,
            }
        }
    };

    /// <summary>
    /// One bit copy: the single bit SourceBitMask selects in the neighbour's value is written to
    /// the bit TargetBitMask selects in the cell's value.
    /// </summary>
    internal struct bitSwitch
    {
        public byte TargetBitMask;
        public byte SourceBitMask;
    }
    /// <summary>
    /// Element i holds 15 - i, reversing a 4-bit value. GetTileValue uses it to turn a set position
    /// into corner bits; UpdateTileValue_Transition uses it to turn the assembled bits back into a
    /// set position.
    /// </summary>
    static readonly int[] m_transitionTileLookup = new int[]
    {
        //The order goes TL, TR, BL, BR
        //The graph's default is to figure out what corners to cut out
        //The bit field will determine the corners to cut out
        15, 14, 13, 12, 
         11, 10, 09, 08, 
         07, 06, 05, 04, 
         03, 02, 01, 00
    };

    /// <summary>
    /// 256 entries indexed by the Full neighbour mask; each value is a position in m_autoTileSet,
    /// from 0 to 46.
    /// </summary>
    static readonly int[] m_tileLookup = new int[]
    {
        46, 46, 44, 44, 46, 46, 44, 44, 45, 45, 39, 38, 45, 45, 39, 38, 43, 43, 41, 41, 43, 43, 40, 40, 33, 33, 31, 30, 33, 33, 29, 28,
        46, 46, 44, 44, 46, 46, 44, 44, 45, 45, 39, 38, 45, 45, 39, 38, 43, 43, 41, 41, 43, 43, 40, 40, 33, 33, 31, 30, 33, 33, 29, 28,
        42, 42, 32, 32, 42, 42, 32, 32, 37, 37, 27, 25, 37, 37, 27, 25, 35, 35, 19, 19, 35, 35, 18, 18, 23, 23, 15, 14, 23, 23, 13, 12,
        42, 42, 32, 32, 42, 42, 32, 32, 36, 36, 26, 24, 36, 36, 26, 24, 35, 35, 19, 19, 35, 35, 18, 18, 21, 21, 7, 6, 21, 21, 5, 4,
        46, 46, 44, 44, 46, 46, 44, 44, 45, 45, 39, 38, 45, 45, 39, 38, 43, 43, 41, 41, 43, 43, 40, 40, 33, 33, 31, 30, 33, 33, 29, 28,
        46, 46, 44, 44, 46, 46, 44, 44, 45, 45, 39, 38, 45, 45, 39, 38, 43, 43, 41, 41, 43, 43, 40, 40, 33, 33, 31, 30, 33, 33, 29, 28,
        42, 42, 32, 32, 42, 42, 32, 32, 37, 37, 27, 25, 37, 37, 27, 25, 34, 34, 17, 17, 34, 34, 16, 16, 22, 22, 11, 10, 22, 22, 9, 8,
        42, 42, 32, 32, 42, 42, 32, 32, 36, 36, 26, 24, 36, 36, 26, 24, 34, 34, 17, 17, 34, 34, 16, 16, 20, 20, 3, 2, 20, 20, 1, 0
    };

    /// <summary>
    /// NotSet marks cells outside the map in CreateTileStatesLookup and is the default for new
    /// arrays; SetPresent and SetNotPresent record whether the cell holds a set tile.
    /// </summary>
    public enum eAutoTileState
    {
        NotSet = 0,
        SetPresent = 1,
        SetNotPresent = 2,
    }


    /// <summary>
    /// Rebuilds one Transition cell from four samples. For each of the four sign pairs the
    /// direction is multiplied by the signs. Direction (1,0) samples left and right, (0,-1) samples
    /// below and above, a diagonal direction samples all four diagonals, and (0,0) samples only the
    /// centre, which contributes no bits.
    /// </summary>
    private void UpdateTileValue_Transition(uint[,] _tiles, int _tilePositionX, int _tilePositionY, int _tileWidth, int _tileHeight, TileMap _mapTiles, int _mapTilePositionX, int _mapTilePositionY, int _mapWidth, int _mapHeight, int _differenceX, int _differenceY, eAutoTileState[,] _mapTileIsInAutoTileSet)
    {
        int blankValue = 0;

        for (int offsetX = -1; offsetX <= 1; offsetX+=2)
        {
            for (int offsetY = -1; offsetY <= 1; offsetY+=2)
            {
                int traverseX = _differenceX * offsetX;
                int traverseY = _differenceY * offsetY;

                //This bit field is calculated between here to ensure it applies the proper offset for when it is close to the edge

                //Early-exit conditional to check if the layer is actually resized correctly.
                SetOffsetAmount(_mapWidth, _mapHeight, _mapTilePositionX, _mapTilePositionY, ref traverseX, ref traverseY);
                
                // Map and buffer positions of the sampled neighbour, offset by the same amount.
                int mapX = _mapTilePositionX + traverseX;
                int mapY = _mapTilePositionY + traverseY;

                int tilesX = _tilePositionX + traverseX;
                int tilesY = _tilePositionY + traverseY;

                //We use a shift method to calculate the proper bit index
                int dictionaryIndex = traverseX+1 + (traverseY+1)*3;
                // Example: a sample at (-1,1) gives index 0+2*3 = 6, whose entry copies the
                // neighbour's bit 2 into the cell's bit 4.
                var results = m_bitSwitchLookup[dictionaryIndex];

                
                // The neighbour's 4-bit value; its bits are copied into blankValue using the
                // switches for this offset.
                int value = GetTileValue(_tiles, tilesX, tilesY, _tileWidth, _tileHeight, _mapTiles, mapX, mapY, _mapWidth, _mapHeight, _mapTileIsInAutoTileSet);
                for (int i = 0; i < results.Length; i++)
                {
                    //The value'' bits will be set from the tile value's bits
                    SetBitFromValue(ref blankValue, results[i].TargetBitMask, value, results[i].SourceBitMask);
                }

            }
        }
        // Example: bits 1010 (10) give m_transitionTileLookup[10] = 5, so the cell becomes
        // m_autoTileSet[5].
        _tiles[_tilePositionX, _tilePositionY] = m_autoTileSet[m_transitionTileLookup[blankValue]];
    }


    /// <summary>
    /// Set the offset bounds to keep the evaluated tile within the bounds of the layer
    /// </summary>
    private void SetOffsetAmount(int _mapWidth, int _mapHeight, int _mapTilePositionX, int _mapTilePositionY, ref int _offsetX, ref int _offsetY)
    {
        // Without a layer the map has no fixed bounds, so samples are never redirected.
        if (!m_bMapIsBoundToLayer)
        {
            return;
        }

        // Only diagonal samples are adjusted.
        if (_offsetX == 0 || _offsetY == 0) //Sentry
        {
            return;
        }

        if (_mapTilePositionX < 0 || _mapTilePositionX >= _mapWidth || _mapTilePositionY < 0 || _mapTilePositionY >= _mapHeight)
        {
            return;
        }

        int offsetMapPositionX = _mapTilePositionX + _offsetX;
        int offsetMapPositionY = _mapTilePositionY + _offsetY;

        // Each offset is recomputed so the sample falls inside the map.
        int xOffset = (MathHelper.Clamp(offsetMapPositionX, 0, _mapWidth - 1) - _mapTilePositionX);
        int yOffset = (MathHelper.Clamp(offsetMapPositionY, 0, _mapHeight - 1) - _mapTilePositionY);

        // If exactly one axis was clamped, the diagonal sample becomes an orthogonal one. Example:
        // cell (0,5), offset (-1,-1) in a 10x10 map gives (0,-1), the cell above. At a corner both
        // axes clamp, neither matches, and the original offset is kept.
        if (xOffset == _offsetX || yOffset == _offsetY)
        {
            _offsetX = xOffset;
            _offsetY = yOffset;
        }
    }

    /// <summary>
    /// Returns the 4-bit value a sampled cell contributes: from its set position when it is inside
    /// the buffer, a fixed value for out-of-layer or non-editable cells, and 0 for cells not in the
    /// set.
    /// </summary>
    private int GetTileValue(
        uint[,] _tiles, int _tilesPositionX, int _tilesPositionY, 
        int _tileWidth, int _tileHeight, 
        TileMap _mapTiles, int _mapPositionX, int _mapPositionY, 
        int _mapWidth, int _mapHeight, 
        eAutoTileState[,] _mapTileIsInAutoTileSet)
    {

        bool isWithinBounds = _mapPositionX >= 0 && _mapPositionX < _mapWidth && _mapPositionY >= 0 && _mapPositionY < _mapHeight;

        //Only check the layer if it exists (copy and paste autotiles doesn't use this) 
        if (isWithinBounds && _mapTiles.CanEdit(_mapPositionX, _mapPositionY) || !isWithinBounds && !m_bMapIsBoundToLayer)
        {
            // Cells outside the buffer default to the set's length, so they read as the set's last
            // position.
            uint tileValue = (uint)m_autoTileSet.Length;

            //Get the value of the tile if it's in the tile set
            if (_tilesPositionX >= 0 && _tilesPositionX < _tileWidth && _tilesPositionY >= 0 && _tilesPositionY < _tileHeight)
            {
                // Members give their set position plus one; non-members give 0, which returns 0
                // below.
                tileValue = (uint)(_mapTileIsInAutoTileSet[_tilesPositionX, _tilesPositionY] == eAutoTileState.SetPresent
                    ? m_tileValueLookup[TileMap.GetTileIndex(_tiles[_tilesPositionX, _tilesPositionY])]
                    : 0);
            }

            //The first tile has a blank value, so reduce by 1
            if (tileValue > 0)
            {
                // Example: the set's first entry reads 1 and returns m_transitionTileLookup[0] =
                // 15, all four bits set.
                return m_transitionTileLookup[tileValue - 1];
            }
        } else
        {
            //Return a blank value if this tile is out of range of the layer
            return m_closededge ? 0 : m_transitionTileLookup[0];
        }
        
        return 0;
    }


    /// <summary>
    /// Takes the value of the source bit and copies it over to the target bit
    /// </summary>
    private void SetBitFromValue(ref int _value, byte _targetBitMask, int _sourceValue, byte _sourceBitMask)
    {
        bool bitValue = (_sourceValue & _sourceBitMask) != 0;
        bool isSet = bitValue;

        byte targetValue = (byte)(_targetBitMask);
        // The result is cast to byte; all four target masks fit in the low four bits.
        _value = (byte)(isSet ? (_value | targetValue) : (_value & (~targetValue)));
    }

    private int CalculateBitshift(int _relativeX, int _relativeY)
    {
        // Offsets outside -1..1 would index past the 3x3 table.
        YYDebug.Assert(_relativeX >= -1 && _relativeX <= 1 && _relativeY >= -1 && _relativeY <= 1, "Passed values are outside of the expected limits");

        return bitfieldLookup[_relativeY + 1, _relativeX + 1];
    }


    /// <summary>
    /// Fills the bits for each side marked as lying on the area edge; sides overlap, so a corner
    /// cell's shared corner bit is set by both.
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
    

    //Operates on a +1 offset to the centre position
    private void AutoFillArea(int _startX, int _endX, int _startY, int _endY, ref int tilePositionValue)
    {
        // Sets the bit of every offset in the inclusive range. Example: the left strip from
        // (-1,-1) to (-1,1) sets bits 0, 3 and 5, adding 1|8|32 = 41 to the mask.
        for (int relativeBlockX = _startX; relativeBlockX <= _endX; relativeBlockX++)
        {
            for (int relativeBlockY = _startY; relativeBlockY <= _endY; relativeBlockY++)
            {
                int neighbourBitshiftIndex = CalculateBitshift(relativeBlockX, relativeBlockY);
                int checkedBitshift = (1 << neighbourBitshiftIndex);
                tilePositionValue = tilePositionValue | checkedBitshift;
            }
        }
    }
}
