using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.Plugins.RoomEditor.TileEditing;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.RoomEditor.Tools.TileBrushes
{
    /// <summary>
    /// Auto tile tool
    ///
    ///  BIT    VALUE
    ///   0       1
    ///   1       2
    ///   2       4
    ///   3       8
    ///
    /// ARRANGMENTS
    ///                   (3,+1)
    /// (1,-1)  (2,-1)  (3,-1)  (2,-1)  (1,-1)
    ///  1*2 |*2 |  1 |    |*4 |*8    | 
    ///      |    |*4  |    |   |*4*8  
    /// (0,0)|(0,0)| *0*| N/A|(2,0)|(2,0)
    ///      |    |*2  |    |*1 |*1*2 
    /// (3,+1)|*2 |  4 |    |*8 |  8   
    ///           (2,+1)          (3,+1)
    /// </summary>
    internal class RoomEditor_AutoTileTool : RoomEditor_TilePenTool
    {
        #region Fields

        /// <summary>
        /// A padding of this amount is applied to the edges of a brush area to make sure that the edges of it are updated when painting/previewing
        /// </summary>
        private const int BrushEdgePadding = 1;

        /// <summary>
        /// See above, but applied to when a preview is being performed instead
        /// </summary>
        private const int BrushPreviewEdgePadding = 2;

        /// <summary>
        /// The tiles that make up the autotile (of length 48)
        /// </summary>
        private uint[] m_autoTileSet;

        /// <summary>
        /// True if autotiling should close off edges at the limits of the map rather than using the next tile set along
        /// </summary>
        private bool m_closededge;

        /// <summary>
        /// The type of the autotileset where applicable
        /// </summary>
        private eAutoTileType m_autoTileSetType;

        /// <summary>
        /// The value of a layer tile which must be set to use the autotile set
        /// </summary>
        private uint m_filledTileValue;

        /// <summary>
        /// The value of the layer tile used to close off the autotile set
        /// </summary>
        private uint m_emptyTileValue;

        /// <summary>
        /// A lookup of every tile in the tileset to whether they are contained within the autotile set.
        /// Valid ranges are 0 (not contained) and 1 (is contained)
        /// </summary>
        private uint[] m_tileValueLookup;

        /// <summary>
        /// Indicates whether the map being painted to is bound to the layer (i.e. false if the painting is being performed on a brush)
        /// </summary>
        private bool m_bMapIsBoundToLayer;

        /// <summary>
        /// The bit index used for each neighbour position, indexed by [relativeY + 1, relativeX + 1]
        /// </summary>
        private int[,] bitfieldLookup = new int[,]
        {
            { 0, 1, 2 },
            { 3, 0, 4 },
            { 5, 6, 7 }
        };

        /// <summary>
        /// The order in which a painted tile and its neighbours are checked when autotiling an area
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
        /// Used to express the values required to make two tiles match when doing a transition. This is used at parts of
        /// the transition plate where two adjacent tiles should be set to what they are already, but indirectly force the
        /// diagonal tile to update as well.
        /// </summary>
        internal struct bitSwitch
        {
            public byte TargetBitMask;
            public byte SourceBitMask;
        }

        /// <summary>
        /// Typesafe way of representing the state of a location relative to the auto tile set
        /// </summary>
        public enum eAutoTileState
        {
            NotSet = 0,
            SetPresent = 1,
            SetNotPresent = 2
        }

        #endregion

        #region Properties

        public override string KeyboardShortcut
        {
            get { return "Select Auto Tile Tool"; }
        }

        public override eTileToolPriority Priority
        {
            get { return eTileToolPriority.Med; }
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

        #endregion

        #region Constructors

        public RoomEditor_AutoTileTool()
            : base()
        {
            m_UndoActionDescription = "Auto Tiling";
        }

        #endregion

        #region Static Fields (Lookups)

        #region BitSwithings (Diagonal Transition Tiles)

        /// <summary>
        /// Nine entries in row-major order over offsets (-1..1, -1..1), indexed by offset x + 1 +
        /// (offset y + 1) * 3. Each entry lists which bit of the neighbour's transition value
        /// (SourceBitMask) is copied into which bit of this tile's value (TargetBitMask). The bits
        /// 1, 2, 4, 8 stand for the four corners, as in the table above the class.
        /// </summary>
        private static readonly List<bitSwitch[]> m_bitSwitchLookup = new List<bitSwitch[]>(9)
        {
            /* -1,-1*/
            new bitSwitch[]
            {
                new bitSwitch()
                {
                    TargetBitMask = 1,
                    SourceBitMask = 8
                }
            },
            /* 0,1 -1 */
            new bitSwitch[]
            {
                new bitSwitch()
                {
                    TargetBitMask = 1,
                    SourceBitMask = 4
                },
                new bitSwitch()
                {
                    TargetBitMask = 2,
                    SourceBitMask = 8
                }
            },
            /* 1,-1*/
            new bitSwitch[]
            {
                new bitSwitch()
                {
                    TargetBitMask = 2,
                    SourceBitMask = 4
                }
            },
            /* -1,0*/
            new bitSwitch[]
            {
                new bitSwitch()
                {
                    TargetBitMask = 1,
                    SourceBitMask = 2
                },
                new bitSwitch()
                {
                    TargetBitMask = 4,
                    SourceBitMask = 8
                }
            },
            /* 0,0*/
            new bitSwitch[] { },
            /* 1,0*/
            new bitSwitch[]
            {
                new bitSwitch()
                {
                    TargetBitMask = 2,
                    SourceBitMask = 1
                },
                new bitSwitch()
                {
                    TargetBitMask = 4<<1,
                    SourceBitMask = 1<<2
                }
            },
            /* -1, 1*/
            new bitSwitch[]
            {
                new bitSwitch()
                {
                    TargetBitMask = 4,
                    SourceBitMask = 2
                }
            },
            /* 0,1 1*/
            new bitSwitch[]
            {
                new bitSwitch()
                {
                    TargetBitMask = 4,
                    SourceBitMask = 1
                },
                new bitSwitch()
                {
                    TargetBitMask=8,
                    SourceBitMask = 2
                }
            },
            /* 1,1*/
            new bitSwitch[]
            {
                new bitSwitch()
                {
                    TargetBitMask = 8,
                    SourceBitMask = 1
                }
            }
        };
        #endregion

        #region Transition Tile Lookup

        /// <summary>
        /// This is a lookup of which tiles in an autotile transition set represent the resultant diagonal (2) tiles when
        /// the value of the tile position's neighbours make it a corner (see above for more information). (16 tiles)
        /// </summary>
        private static readonly int[] m_transitionTileLookup = new int[]
        {
            15, 14, 13, 12, 11, 10, 09, 08, 07, 06, 05, 04, 03, 02, 01, 00
        };

        #endregion

        #region Autotile Lookup

        /// <summary>
        /// This is a lookup of which autotile set tile we'll need to apply depending on the values of the neighbours.
        /// </summary>
        private static readonly int[] m_tileLookup = new int[]
        {
            /* FIRST HALF OF BLOCK*/
            46, 46, 44, 44, 46, 46, 44, 44, 45, 45, 39, 38, 45, 45, 39, 38,
            43, 43, 41, 41, 43, 43, 40, 40, 33, 33, 31, 30, 33, 33, 29, 28,
            46, 46, 44, 44, 46, 46, 44, 44, 45, 45, 39, 38, 45, 45, 39, 38,
            43, 43, 41, 41, 43, 43, 40, 40, 33, 33, 31, 30, 33, 33, 29, 28,
            42, 42, 32, 32, 42, 42, 32, 32, 37, 37, 27, 25, 37, 37, 27, 25,
            35, 35, 19, 19, 35, 35, 18, 18, 23, 23, 15, 14, 23, 23, 13, 12,
            42, 42, 32, 32, 42, 42, 32, 32, 36, 36, 26, 24, 36, 36, 26, 24,
            35, 35, 19, 19, 35, 35, 18, 18, 21, 21, 7, 6, 21, 21, 5, 4,

            /* SECOND HALF OF BLOCK*/
            46, 46, 44, 44, 46, 46, 44, 44, 45, 45, 39, 38, 45, 45, 39, 38,
            43, 43, 41, 41, 43, 43, 40, 40, 33, 33, 31, 30, 33, 33, 29, 28,
            46, 46, 44, 44, 46, 46, 44, 44, 45, 45, 39, 38, 45, 45, 39, 38,
            43, 43, 41, 41, 43, 43, 40, 40, 33, 33, 31, 30, 33, 33, 29, 28,
            42, 42, 32, 32, 42, 42, 32, 32, 37, 37, 27, 25, 37, 37, 27, 25,
            34, 34, 17, 17, 34, 34, 16, 16, 22, 22, 11, 10, 22, 22, 09, 08,
            42, 42, 32, 32, 42, 42, 32, 32, 36, 36, 26, 24, 36, 36, 26, 24,
            34, 34, 17, 17, 34, 34, 16, 16, 20, 20, 03, 02, 20, 20, 01, 00
        };

        #endregion

        #endregion

        #region Methods

        public override void ToolSelected(IRoomEditor_TileEditingTool _owner)
        {
            base.ToolSelected(_owner);
            Set_AutoTileSetValues();
        }

        public override bool MouseDown(TileMap _map,
                                       IRoomEditor_TileBrush _brush,
                                       GMRTileLayer _layer,
                                       GMTileSet _tileset,
                                       ipoint _coord,
                                       eMouseButtons _buttons)
        {
            Set_AutoTileSetValues();

            // Only unbound maps (brush painting) take the map as the undo context.
            m_undoContext = _layer == null ? _map : null;
            m_bMapIsBoundToLayer = (_layer != null);

            OnBeginUse?.Invoke(this);
            return false;
        }

        public override bool MouseUp(TileMap _map,
                                     IRoomEditor_TileBrush _brush,
                                     GMRTileLayer _layer,
                                     GMTileSet _tileset,
                                     ipoint _coord,
                                     eMouseButtons _buttons)
        {
            // Clearing the cached set on release makes the next use reload it from the owner's
            // current selection.
            Set_AutoTileSetValues(true);

            OnEndUse?.Invoke(this);
            return false;
        }

        public override bool MouseOver(TileMap _map,
                                       IRoomEditor_TileBrush _brush,
                                       GMRTileLayer _layer,
                                       GMTileSet _tileset,
                                       ipoint _coord,
                                       eMouseButtons _buttons)
        {
            // The standard type, or no set selected, falls back to the plain pen.
            if (m_autoTileSet != null && m_autoTileSetType != eAutoTileType.Full)
            {
                bool isLeftMouseButtonPressed = _buttons.HasFlag(eMouseButtons.Left);

                // A repeated event on the same converted cell does no work, which keeps a held
                // drag from repainting the same cell over and over.
                if (!ConvertCoord(_coord, isLeftMouseButtonPressed, _brush.Width, _brush.Height).Equals(m_lastPaintPos))
                {
                    if (base.MouseOver(_map, _brush, _layer, _tileset, _coord, _buttons))
                    {
                        // A middle click, only while the left button is up, forces painting with
                        // the empty value, erasing without checking what already lies under the
                        // brush.
                        bool forcePaint = (isLeftMouseButtonPressed == false) && _buttons.HasFlag(eMouseButtons.Middle);
                        m_bMapIsBoundToLayer = (_layer != null);

                        if (m_lastPaintPos != null)
                        {
                            int offsetX = 0;
                            int offsetY = 0;

                            uint[,] tiles = _map.Tiles;
                            int tileMapWidth = _map.Width;
                            int tileMapHeight = _map.Height;

                            int brushWidth = _brush.Width;
                            int brushHeight = _brush.Height;

                            eAutoTileState[,] outerPaintedTiles = null;

                            if (m_autoTileSetType == eAutoTileType.Transition)
                            {
                                // In the case that we are left clicking on the tilemap itself and reach a new edge of the tilemap, we can't
                                // paint the tiles that would need to be painted (this only applies for wang-based sets) so we need to adjust the
                                // layer and add a bit of space to be able to fit in the last bits.
                                if (isLeftMouseButtonPressed)
                                {
                                    // Determine whether it's needed and in which direction.
                                    if (!m_bMapIsBoundToLayer)
                                    {
                                        // On an unbound map, a stroke at column or row 0 shifts
                                        // the content by one so that a one-tile margin exists
                                        // before the edge for the wang transition pieces.
                                        offsetX = (m_lastPaintPos.x == 0) ? 1 : 0;
                                        offsetY = (m_lastPaintPos.y == 0) ? 1 : 0;

                                        GridAdjust.x += Math.Min(m_lastPaintPos.x - offsetX, 0);
                                        GridAdjust.y += Math.Min(m_lastPaintPos.y - offsetY, 0);

                                        // Grows the map so the brush plus its preview padding (1
                                        // tile on each side) fits; it is then re-read, since the
                                        // array and size may have changed.
                                        _map.AdjustToZero(m_lastPaintPos.x - BrushPreviewEdgePadding / 2,
                                                          m_lastPaintPos.y - BrushPreviewEdgePadding / 2,
                                                          brushWidth + BrushPreviewEdgePadding,
                                                          brushHeight + BrushPreviewEdgePadding);

                                        // Get the new values and adjust the paint position
                                        tiles = _map.Tiles;
                                        tileMapWidth = _map.Width;
                                        tileMapHeight = _map.Height;

                                        m_lastPaintPos.x += offsetX;
                                        m_lastPaintPos.y += offsetY;

                                        // The mouse-down position moves along with the shift, so
                                        // later coordinates stay in step with the content.
                                        m_mouseDownPos = m_lastPaintPos;
                                    }
                                }

                                // Create a lookup of the tiles being placed and determine whether they are in the autotile set
                                outerPaintedTiles = CreateTileStatesLookup(brushWidth,
                                                                           brushHeight,
                                                                           m_lastPaintPos.x,
                                                                           m_lastPaintPos.y,
                                                                           _map.Tiles,
                                                                           tileMapWidth,
                                                                           tileMapHeight
                                                                          );

                                int index_x = m_lastPaintPos.x;
                                int index_y;
                                // Left paints with the first set entry; otherwise the last entry
                                // (the empty piece) is used.
                                uint fillValue = isLeftMouseButtonPressed ? m_filledTileValue : m_emptyTileValue;

                                for (int _bx = 0; _bx < brushWidth; ++_bx)
                                {
                                    index_y = m_lastPaintPos.y;
                                    for (int _by = 0; _by < brushHeight; ++_by)
                                    {
                                        if (_brush.IsTileUsed(_bx, _by)
                                            && index_x >= 0 && index_x < tileMapWidth
                                            && index_y >= 0 && index_y < tileMapHeight)
                                        {
                                            // A left drag writes the fill value only over tiles
                                            // already in the autotile set; a forced middle click
                                            // writes the empty value everywhere the brush covers.
                                            if (forcePaint || (isLeftMouseButtonPressed && outerPaintedTiles[_bx, _by] == eAutoTileState.SetPresent))
                                            {
                                                tiles[index_x, index_y] = fillValue;
                                                outerPaintedTiles[_bx, _by] = eAutoTileState.SetPresent;
                                            }
                                        }
                                        index_y += 1;
                                    }
                                    index_x += 1;
                                }
                            }
                            else
                            {
                                outerPaintedTiles = CreateTileStatesLookup(brushWidth,
                                                                           brushHeight,
                                                                           m_lastPaintPos.x,
                                                                           m_lastPaintPos.y,
                                                                           tiles,
                                                                           tileMapWidth,
                                                                           tileMapHeight);

                                // Where transitions are involved the entire map will need updating, so set the area to update to the
                                // entire brush being painted.
                                if (forcePaint)
                                {
                                    // Forcing marks every used brush cell, so AutoTileArea
                                    // processes the whole brush and not only cells that were
                                    // already in the set.
                                    for (int _bx = 0; _bx < _brush.Width; ++_bx)
                                    {
                                        for (int _by = 0; _by < _brush.Height; ++_by)
                                        {
                                            if (_brush.IsTileUsed(_bx, _by))
                                            {
                                                outerPaintedTiles[_bx, _by] = eAutoTileState.SetPresent;
                                            }
                                        }
                                    }
                                }
                            }

                            // Update the tilemap starting from the last paint position and affecting the neighbours as well
                            AutoTilePaintedArea(_map,
                                                _brush,
                                                outerPaintedTiles);
                        }

                        return true;
                    }
                }
            }
            else
            {
                return base.MouseOver(_map, _brush, _layer, _tileset, _coord, _buttons);
            }
            return false;
        }

        public override void Preview(ref uint[,] _previewMap,
                                     ref ipoint _previewStart,
                                     ref Colour[,] _overlayMap,
                                     ref ipoint _overlayStart,
                                     IRoomEditor_TileBrush _brush,
                                     GMRTileLayer _layer,
                                     TileMap _tiles,
                                     ipoint _maxdim,
                                     GMTileSet _tileset,
                                     ipoint _coord,
                                     eMouseButtons _buttons)
        {
            Set_AutoTileSetValues();

            if (m_autoTileSet != null && m_autoTileSetType != eAutoTileType.Full)
            {
                if (_coord != null && _brush != null && _brush.Valid
                    && !_buttons.HasFlag(eMouseButtons.Left)
                    && !_buttons.HasFlag(eMouseButtons.Middle))
                {
                    m_bMapIsBoundToLayer = (_layer != null);

                    int brushWidth = _brush.Width;
                    int brushHeight = _brush.Height;

                    // The converted brush origin on the map; it is kept in brushMapStart before
                    // the padding shifts _previewStart.
                    _previewStart = ConvertCoord(_coord, true, brushWidth, brushHeight);

                    int brushMapStartX = _previewStart.x;
                    int brushMapStartY = _previewStart.y;
                    // The preview covers the brush plus BrushPreviewEdgePadding tiles on every
                    // side, so transition pieces two tiles out also appear. Example: a 3x3 brush
                    // at (10,10) previews (8,8) up to, but not including, (15,15), a 7x7 area.
                    int previewEndX = brushMapStartX + brushWidth + BrushPreviewEdgePadding;
                    int previewEndY = brushMapStartY + brushHeight + BrushPreviewEdgePadding;

                    // Pad the preview area so that the neighbours of the brush are updated as well
                    _previewStart.x -= BrushPreviewEdgePadding;
                    _previewStart.y -= BrushPreviewEdgePadding;

                    // A bound layer clips the preview to the map, which can leave it empty. An
                    // unbound map keeps the full padded area, with positions off the map read as
                    // tile 0.
                    if (m_bMapIsBoundToLayer)
                    {
                        _previewStart.x = Math.Max(0, _previewStart.x);
                        _previewStart.y = Math.Max(0, _previewStart.y);
                        previewEndX = Math.Min(_maxdim.x, previewEndX);
                        previewEndY = Math.Min(_maxdim.y, previewEndY);
                    }

                    int brushStartOffsetX = brushMapStartX - _previewStart.x;
                    int brushStartOffsetY = brushMapStartY - _previewStart.y;
                    int previewWidth = previewEndX - _previewStart.x;
                    int previewHeight = previewEndY - _previewStart.y;

                    if (previewWidth <= 0 || previewHeight <= 0)
                    {
                        _previewStart = null;
                        return;
                    }

                    _previewMap = new uint[previewWidth, previewHeight];

                    int brushEndX = brushStartOffsetX + brushWidth;
                    int brushEndY = brushStartOffsetY + brushHeight;

                    ipoint brushPosition = new ipoint(0, 0);
                    int mapWidth = _maxdim.x;
                    int mapHeight = _maxdim.y;

                    eAutoTileState[,] brushTileStates = new eAutoTileState[_brush.Width, _brush.Height];
                    int tileValueLookupCount = m_tileValueLookup.Length;
                    bool anyTilePreviewed = false;

                    for (int _px = 0, mapX = _previewStart.x, brushX = -brushStartOffsetX; _px < previewWidth; ++_px, ++mapX, ++brushX)
                    {
                        brushPosition.x = brushX;

                        for (int _py = 0, mapY = _previewStart.y, brushY = -brushStartOffsetY; _py < previewHeight; ++_py, ++mapY, ++brushY)
                        {
                            uint mapTile = (mapX >= 0 && mapY >= 0 && mapX < mapWidth && mapY < mapHeight)
                                           ? _tiles[mapX, mapY]
                                           : 0;

                            if (_px >= brushStartOffsetX && _px < brushEndX
                                && _py >= brushStartOffsetY && _py < brushEndY
                                && _brush.IsTileUsed(brushX, brushY)
                                && _tiles.CanEdit(mapX, mapY))
                            {
                                anyTilePreviewed = true;
                                brushPosition.y = brushY;

                                uint tileIndex = TileMap.GetTileIndex(_brush.PreviewTile(brushPosition, mapTile));

                                // Brush tiles that are part of the set preview as the fill piece
                                // so that autotiling can replace them; other tiles preview as
                                // their raw index.
                                if (tileIndex < tileValueLookupCount && m_tileValueLookup[tileIndex] != 0)
                                {
                                    _previewMap[_px, _py] = m_filledTileValue;
                                    brushTileStates[brushX, brushY] = eAutoTileState.SetPresent;
                                }
                                else
                                {
                                    _previewMap[_px, _py] = tileIndex;
                                    brushTileStates[brushX, brushY] = eAutoTileState.SetNotPresent;
                                }
                            }
                            else
                            {
                                _previewMap[_px, _py] = mapTile;
                            }
                        }
                    }

                    // When nothing under the brush is editable, there is nothing to show.
                    if (!anyTilePreviewed)
                    {
                        _previewMap = null;
                        _previewStart = null;
                        return;
                    }

                    AutoTileArea(_previewMap,
                                 _brush,
                                 brushStartOffsetX,
                                 brushStartOffsetY,
                                 _tiles,
                                 brushMapStartX,
                                 brushMapStartY,
                                 brushTileStates);
                }
            }
            else
            {
                base.Preview(ref _previewMap, ref _previewStart, ref _overlayMap, ref _overlayStart, _brush, _layer, _tiles, _maxdim, _tileset, _coord, _buttons);
            }
        }

        /// <summary>
        /// Update the given map with the tiles in the area given by the brush, starting from the last paint position
        /// </summary>
        /// <param name="_map">The tilemap being painted to</param>
        /// <param name="_brush">The brush currently being used which may or may not be valid</param>
        /// <param name="_brushTileIsInAutoTileSet">A true/false as to whether each position of the brush can have a tile set using the current autotileset or not</param>
        public void AutoTilePaintedArea(TileMap _map,
                                        IRoomEditor_TileBrush _brush,
                                        eAutoTileState[,] _brushTileIsInAutoTileSet)
        {
            // Painting works in place on the map: the area is the whole tile array, so the area
            // offset and the map offset are the same.
            int brushStartOffsetX = m_lastPaintPos.x;
            int brushStartOffsetY = m_lastPaintPos.y;

            AutoTileArea(_map.Tiles,
                         _brush,
                         brushStartOffsetX,
                         brushStartOffsetY,
                         _map,
                         brushStartOffsetX,
                         brushStartOffsetY,
                         _brushTileIsInAutoTileSet);

            // Raised once after the whole area is updated, not for every tile.
            _map.Throw_Change();
        }

        /// <summary>
        /// Update the given map with the tiles in the area given by the brush
        ///
        /// It is expected that the brush will pad the painted/previewed area by the required amount needed (1 on each side
        /// for painting, 2 on each side for previewing). This will be done by the MouseOver function above and when
        /// preview map data is generated.
        /// </summary>
        /// <param name="_areaTiles">The two-dimensional area of tiles that represent the preview area being updated</param>
        /// <param name="_brush">The brush currently being used which may or may not be valid</param>
        /// <param name="_brushStartOffsetX">The brush's 'starting' offset from the preview area's start<para /> For example, a value of -2 means that the drawn tiles begin 2 pixels before the preview area begins on the horizontal axis. (e.g. drawX < 0 always true for autotiling)</param>
        /// <param name="_brushStartOffsetY">The brush's 'starting' offset from the preview area's start<para /> For example, a value of -2 means that the drawn tiles begin 2 pixels before the preview area begins on the vertical axis. (e.g. drawY < 0 always true for autotiling)</param>
        /// <param name="_tileMap">The tilemap from where the _mapTilePositionX and _mapTilePositionY come which applies to</param>
        /// <param name="_mapStartPositionX">The starting X position on the tilemap of the preview data<para /> For example, a value of 8 means that the actual start of the preview data compared to the tilemap positions starts pixel 8 in on the horizontal axis.</param>
        /// <param name="_mapStartPositionY">The starting Y position on the tilemap of the preview data<para /> For example, a value of 4 means that the actual start of the preview data compared to the tilemap positions starts pixel 4 in on the vertical axis.</param>
        /// <param name="_brushTileIsInAutoTileSet">A true/false as to whether this position on the <paramref name="_areaTiles"/> can have a tile set using the current autotileset or not</param>
        public void AutoTileArea(uint[,] _areaTiles,
                                 IRoomEditor_TileBrush _brush,
                                 int _brushStartOffsetX,
                                 int _brushStartOffsetY,
                                 TileMap _tileMap,
                                 int _mapStartPositionX,
                                 int _mapStartPositionY,
                                 eAutoTileState[,] _brushTileIsInAutoTileSet)
        {
            //   The preview area starts at _bx,_by and covers (_brushWidth,_brushHeight) within the preview area (_areaTiles, which is _w x _h in size)
            //   The map area starts at m,n (accessed via _tiles.operator[m,n]* as the starting point of the preview area in the world)
            //   The brush area starts at 0,0 in the preview area, and goes to brush size width in the X axis, and brush height in the y axis.
            //
            //   W - The width of the preview area
            //   H - The height of the preview area
            //
            //   M - The width of the tilemap
            //   N - The height of the tilemap
            //
            //   m - The bounded index of the left position within the preview area relative to the total tilemap
            //   n - The bounded index of the top position within the preview area relative to the total tilemap
            //
            //   Brush width  - The index of the width of the brush being used (limited to a minimum of 1)
            //   Brush height - The index of the height of the brush being used (limited to a minimum of 1)
            //
            //   bx - The starting point of the preview area for the brush (typically = -brushwidth, can be outside of the preview area)
            //   by - The starting point of the preview area for the brush (typically = -brushheight, can be outside of the preview area)
            //
            //      0   c         C         W
            //    0 +-----+---------+---------+
            //      |   bx,by       |         |
            //      |     +---------|         |
            //      | r,s |         |         |
            //    c +-----+  Prev   |         |
            //      |     |   Area  |         |
            //      |     |         |         |
            //    C +-----+---------+         |
            //      |     |         |         |
            //      |     |         |    Map  |
            //      |     |         |   Area  |
            //      |     |         |         |
            //    c +-----+-----+---+---------+
            //      |     |     |   |         |
            //      |     |     |   |         |
            //      |     |     |   |         |
            //      |     +-----+   |         |
            //    H | q,p           |         |
            //      |               |         |
            //      |               |         |
            //      |               |         |
            //      |               |         |
            //      +---+-----------+---------+
            //      0   m           M
            //
            //                      _areaTiles[r,s] - position of tile in area corresponding to map position of q,p
            //                      tiles  [q,p] - tile position being given by neighbour
            //                      tiles  [a,b] - the current tile being updated, where a,b is bx to bx+_brushWidth, by to by+_brushHeight within _a_areaTiles[bx,by] -> _a_areaTiles[r,s]

            int _areaWidth = _areaTiles.GetLength(0);
            int _areaHeight = _areaTiles.GetLength(1);

            uint[,] mapTiles = _tileMap.Tiles;
            int tilemapWidth = mapTiles.GetLength(0);
            int tilemapHeight = mapTiles.GetLength(1);

            int brushWidth = _brush.Width;
            int brushHeight = _brush.Height;

            eAutoTileState[,] areaTilePaintedState = CreateTileStatesLookup(_areaWidth,
                                                                            _areaHeight,
                                                                            0,
                                                                            0,
                                                                            _areaTiles,
                                                                            _areaWidth,
                                                                            _areaHeight);

            // Stops a tile shared by several brush cells from being recomputed more than once, so
            // one brush cell's result is not overwritten by another's. It is set only in the
            // full-update branch; transition updates instead mark the tile as SetPresent.
            bool[,] previouslyUpdatedAreaTiles = new bool[_areaWidth, _areaHeight];

            int index_r, index_s, index_q, index_p, brushIndex_a, brushIndex_b;

            int checkOrderCount = checkOrder.Length;
            ipoint offsetApplied = new ipoint(0, 0);

            bool isDiagonal;
            // Eight-tile-compact sets recompute each painted tile from its eight neighbours; other
            // types (such as wang) update only the neighbours outside the painted area, through
            // the 16-piece transition set.
            bool updateAllTiles = (m_autoTileSetType == eAutoTileType.Transition);

            for (int _brushX = 0; _brushX < brushWidth; ++_brushX)
            {
                for (int _brushY = 0; _brushY < brushHeight; ++_brushY)
                {
                    if (_brush.IsTileUsed(_brushX, _brushY))
                    {
                        // checkOrder visits the painted tile first, then its straight neighbours,
                        // then its diagonals, so in full-update mode the painted tile takes its
                        // piece before its neighbours are done.
                        for (int _checkIndex = 0; _checkIndex < checkOrderCount; ++_checkIndex)
                        {
                            offsetApplied = checkOrder[_checkIndex];

                            index_r = _brushStartOffsetX + _brushX;
                            index_s = _brushStartOffsetY + _brushY;

                            // If the position on the preview area is actually within the preview area ..AND.. the position is the set we are changing
                            if (index_r >= 0 && index_r < _areaWidth
                                && index_s >= 0 && index_s < _areaHeight
                                && _brushTileIsInAutoTileSet[_brushX, _brushY] != eAutoTileState.SetNotPresent
                               )
                            {
                                index_q = index_r + offsetApplied.x;
                                index_p = index_s + offsetApplied.y;

                                // The map coordinate comes from the brush cell plus the offset, so
                                // it stays right even when the area starts at a different origin
                                // (preview padding).
                                int offsetTileMapIndexX = _mapStartPositionX + offsetApplied.x + _brushX;
                                int offsetTileMapIndexY = _mapStartPositionY + offsetApplied.y + _brushY;

                                // If the position being adjusted on the tileMap is actually within the preview area (only need the upper bounds of the preview as both are leftbound zero)
                                if (index_q >= 0 && index_q < _areaWidth
                                    && index_p >= 0 && index_p < _areaHeight
                                    && previouslyUpdatedAreaTiles[index_q, index_p] == false
                                   )
                                {
                                    brushIndex_a = index_q - _brushStartOffsetX;
                                    brushIndex_b = index_p - _brushStartOffsetY;

                                    if (_tileMap.CanEdit(offsetTileMapIndexX, offsetTileMapIndexY))
                                    {
                                        if (updateAllTiles)
                                        {
                                            if (areaTilePaintedState[index_q, index_p] == eAutoTileState.SetPresent)
                                            {
                                                UpdateTileValue_Full(_areaTiles,
                                                                     index_q,
                                                                     index_p,
                                                                     _tileMap,
                                                                     offsetTileMapIndexX,
                                                                     offsetTileMapIndexY,
                                                                     areaTilePaintedState
                                                                    );
                                            }
                                            previouslyUpdatedAreaTiles[index_q, index_p] = true;
                                        }
                                        else
                                        {
                                            isDiagonal = false;
                                            // A neighbour outside the brush, or not being painted
                                            // with the set, is a transition tile that blends into
                                            // the painted area; painted cells inside the brush
                                            // keep the fill value.
                                            if (brushIndex_a < 0 || brushIndex_a >= brushWidth || brushIndex_b < 0 || brushIndex_b >= brushHeight)
                                            {
                                                isDiagonal = true;
                                            }
                                            else if (!_brush.IsTileUsed(brushIndex_a, brushIndex_b))
                                            {
                                                isDiagonal = true;
                                            }
                                            else if (_brushTileIsInAutoTileSet[brushIndex_a, brushIndex_b] != eAutoTileState.SetPresent)
                                            {
                                                isDiagonal = true;
                                            }

                                            if (isDiagonal)
                                            {
                                                UpdateTileValue_Transition(_areaTiles,
                                                                           index_q,
                                                                           index_p,
                                                                           _areaWidth,
                                                                           _areaHeight,
                                                                           _tileMap,
                                                                           offsetTileMapIndexX,
                                                                           offsetTileMapIndexY,
                                                                           tilemapWidth,
                                                                           tilemapHeight,
                                                                           offsetApplied.x,
                                                                           offsetApplied.y,
                                                                           areaTilePaintedState
                                                                          );
                                                // Once a neighbour gets a transition piece, it
                                                // counts as present, so later checks that read it
                                                // see the updated state.
                                                areaTilePaintedState[index_q, index_p] = eAutoTileState.SetPresent;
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
        /// Creates a lookup as to which tiles in the map space have been set to tiles in the autotile set and vice versa
        /// </summary>
        /// <param name="_areaWidth">The width of the painted/previewed area being checked</param>
        /// <param name="_areaHeight">The height of the painted/previewed area being checked</param>
        /// <param name="_areaStartOffsetX">The starting point along the X axis of the painted/previewed area which is applied to every location when retrieving a tile from the tilemap</param>
        /// <param name="_areaStartOffsetY">The starting point along the Y axis of the painted/previewed area which is applied to every location when retrieving a tile from the tilemap</param>
        /// <param name="_mapTiles">The two dimensional T_MAP data of all the tiles on the map</param>
        /// <param name="_mapWidth">The width of the tilemap</param>
        /// <param name="_mapHeight">The height of the tilemap</param>
        /// <returns></returns>
        private eAutoTileState[,] CreateTileStatesLookup(int _areaWidth,
                                                         int _areaHeight,
                                                         int _areaStartOffsetX,
                                                         int _areaStartOffsetY,
                                                         uint[,] _mapTiles,
                                                         int _mapWidth,
                                                         int _mapHeight)
        {
            eAutoTileState[,] tileStateLookup = new eAutoTileState[_areaWidth, _areaHeight];

            int tileValueLookupCount = m_tileValueLookup.Length;

            for (int _x = 0, tilePositionX = _areaStartOffsetX; _x < _areaWidth; ++_x, ++tilePositionX)
            {
                for (int _y = 0, tilePositionY = _areaStartOffsetY; _y < _areaHeight; ++_y, ++tilePositionY)
                {
                    if (tilePositionX >= 0 && tilePositionX < _mapWidth
                        && tilePositionY >= 0 && tilePositionY < _mapHeight)
                    {
                        uint tileIndex = TileMap.GetTileIndex(_mapTiles[tilePositionX, tilePositionY]);
                        // Positions inside the map become SetPresent or SetNotPresent; positions
                        // outside it stay NotSet. Callers treat NotSet differently from
                        // SetNotPresent, for example AutoTileArea still processes a brush tile
                        // whose state is NotSet.
                        tileStateLookup[_x, _y] = ((tileIndex < tileValueLookupCount && m_tileValueLookup[tileIndex] > 0)
                                                   ? eAutoTileState.SetPresent
                                                   : eAutoTileState.SetNotPresent);
                    }
                    else
                    {
                        tileStateLookup[_x, _y] = eAutoTileState.NotSet;
                    }
                }
            }

            return tileStateLookup;
        }

        /// <summary>
        /// Updates the various auto tile tool values to match the currently selected tileset.
        /// </summary>
        /// <param name="clearValues">If true, clears all the values related to the auto tile tool, otherwise sets them to the currently selected auto tile set's values.</param>
        private void Set_AutoTileSetValues(bool clearValues = false)
        {
            if (clearValues)
            {
                m_autoTileSet = null;
                m_closededge = false;
                m_autoTileSetType = eAutoTileType.Full;
                m_filledTileValue = 0;
                m_emptyTileValue = 0;
                m_tileValueLookup = null;
            }
            else
            {
                GMAutoTileSet currentAutoTileSet = m_owner.CurrentAutoTileSet;
                if (currentAutoTileSet != null)
                {
                    m_closededge = currentAutoTileSet.closed_edge;

                    List<uint> newTileSet = currentAutoTileSet.tiles;
                    int newTileSetCount = newTileSet.Count;

                    // Rebuilding is skipped only when the new tile list matches the cached one
                    // exactly, in length and in every value. A null cache, or any difference,
                    // forces a rebuild of the type, fill values and lookup.
                    bool replaceTileSet = (m_autoTileSet != null) ?
                                              (newTileSetCount == m_autoTileSet.Length) :
                                              false;

                    // This is an inline form of a list comparison without calling LINQ functions.
                    for (int _t = 0; replaceTileSet && _t < newTileSetCount; ++_t)
                    {
                        replaceTileSet = (newTileSet[_t] == m_autoTileSet[_t]);
                    }

                    if (replaceTileSet == false)
                    {
                        m_autoTileSet = newTileSet.ToArray();
                        m_autoTileSetType = currentAutoTileSet.GetAutoTileType();

                        int _setSize = m_autoTileSet.Length;

                        // The first set entry is the piece used to fill and the last is the piece
                        // used to close off or erase. This fails on an empty tile list.
                        m_filledTileValue = m_autoTileSet[0];
                        m_emptyTileValue = m_autoTileSet[_setSize - 1];

                        int _tileCount = m_owner.TotalTileSetTiles;
                        // Sized to every tile in the tileset, so it can be indexed directly by
                        // tile index; callers still range-check before reading.
                        m_tileValueLookup = new uint[_tileCount];

                        for (uint _s = 0; _s < _setSize; ++_s)
                        {
                            uint _lookUpIndex = TileMap.GetTileIndex(m_autoTileSet[_s]);
                            // _lookUpIndex is unsigned, so ">= 0" always holds; the upper bound
                            // skips set tiles whose index lies past the current tileset.
                            if (_lookUpIndex >= 0 && _lookUpIndex < _tileCount)
                            {
                                // This is to make sure that empty doesn't always enter as a tile that exists in the autotile set
                                if (_lookUpIndex > 0 || _s == 0)
                                {
                                    // Each lookup slot stores the tile's position in the set plus
                                    // one, so 0 means "not in the set", and GetTileValue subtracts
                                    // the 1 again. When a tile value appears more than once, the
                                    // last position wins.
                                    m_tileValueLookup[_lookUpIndex] = _s + 1;
                                }
                            }
                        }
                    }
                }
            }
        }

        public override bool KeyboardShortcutActivated(TileMap _map,
                                                       IRoomEditor_TileBrush _brush,
                                                       GMRTileLayer _layer,
                                                       ipoint _coord)
        {
            // The shortcut works only with the cursor on the map; off the map no painting target
            // is set.
            bool isPositionValid = _coord.x >= 0 && _coord.x < _map.Width && _coord.y >= 0 && _coord.y < _map.Height;

            if (isPositionValid)
            {
                PaintingMap = _map;
            }

            return isPositionValid;
        }

        /// <summary>
        /// Performs the equivalent of a full tile adjust
        /// </summary>
        /// <param name="_tiles">The area tiles to adjust</param>
        /// <param name="_tilePositionX">The starting X on the _tiles horizontal axis</param>
        /// <param name="_tilePositionY">The starting Y on the _tiles vertical axis</param>
        /// <param name="_mapTiles">The full tilemap data being used for the autotiling</param>
        /// <param name="_mapTilePositionX">The starting X on the _tileMap horizontal axis</param>
        /// <param name="_mapTilePositionY">The starting Y on the _tileMap vertical axis</param>
        /// <param name="_mapTileIsInAutoTileSet">The data as to whether a tilemap position is from the autotile set or not - saves constant recalculations of the position</param>
        private void UpdateTileValue_Full(uint[,] _tiles,
                                          int _tilePositionX,
                                          int _tilePositionY,
                                          TileMap _mapTiles,
                                          int _mapTilePositionX,
                                          int _mapTilePositionY,
                                          eAutoTileState[,] _mapTileIsInAutoTileSet)
        {
            int tilesWidth = _tiles.GetLength(0);
            int tilesHeight = _tiles.GetLength(1);

            if (_tilePositionX >= 0 && _tilePositionX < tilesWidth
                && _tilePositionY >= 0 && _tilePositionY < tilesHeight)
            {
                int tilePositionValue = 0;

                // Despite the names, each flag is true when a neighbour exists on that side inside
                // the area, which is why AutoFillEdges receives them negated.
                bool _onLeftEdge = (_tilePositionX > 0);
                bool _onRightEdge = (_tilePositionX + 1 < tilesWidth);
                bool _onTopEdge = (_tilePositionY > 0);
                bool _onBottomEdge = (_tilePositionY + 1 < tilesHeight);

                int _startX = _onLeftEdge ? -1 : 0;
                int _endX = _onRightEdge ? 1 : 0;
                int _startY = _onTopEdge ? -1 : 0;
                int _endY = _onBottomEdge ? 1 : 0;

                for (int _y = _startY; _y <= _endY; ++_y)
                {
                    for (int _x = _startX; _x <= _endX; ++_x)
                    {
                        if (_x != 0 || _y != 0)
                        {
                            int index_x = _tilePositionX + _x;
                            int index_y = _tilePositionY + _y;

                            // With open edges, a neighbour that cannot be edited counts as filled,
                            // so a region ends without a border piece where it runs off the
                            // editable area; with closed edges only real autotile neighbours set a
                            // bit.
                            if ((!m_closededge && (!_mapTiles.CanEdit(_mapTilePositionX + _x, _mapTilePositionY + _y)))
                                || (_mapTileIsInAutoTileSet[index_x, index_y] == eAutoTileState.SetPresent))
                            {
                                // Only the eight neighbours reach this point, so
                                // CalculateBitshift's -1..1 rule is always met here.
                                int bitShiftIndex = CalculateBitshift(_x, _y);
                                int shiftValue = 1 << (bitShiftIndex);
                                tilePositionValue |= shiftValue;
                            }
                        }
                    }
                }

                // On a layer-bound map with open edges, neighbours past the edges of the area
                // count as filled, so tiles at the border join onto what lies beyond rather than
                // closing off.
                if (!m_closededge && m_bMapIsBoundToLayer)
                {
                    AutoFillEdges(!_onLeftEdge, !_onRightEdge, !_onTopEdge, !_onBottomEdge, ref tilePositionValue);
                }

                // tilePositionValue is an 8-bit neighbour mask (0..255), and m_tileLookup holds
                // 256 entries that reduce it to one of the 47 pieces (0..46); that piece index is
                // then read from m_autoTileSet, so the set needs at least 47 entries.
                _tiles[_tilePositionX, _tilePositionY] = m_autoTileSet[m_tileLookup[tilePositionValue]];
            }
        }

        /// <summary>
        /// Performs the equivalent of a transitional tile adjust
        /// </summary>
        /// <param name="_tiles">The area tiles to adjust</param>
        /// <param name="_tilePositionX">The starting X on the _tiles horizontal axis</param>
        /// <param name="_tilePositionY">The starting Y on the _tiles vertical axis</param>
        /// <param name="_tileWidth">The width of the _tiles area</param>
        /// <param name="_tileHeight">The height of the _tiles area</param>
        /// <param name="_mapTiles">The full tilemap data being used for the autotiling</param>
        /// <param name="_mapTilePositionX">The starting X on the _tileMap horizontal axis</param>
        /// <param name="_mapTilePositionY">The starting Y on the _tileMap vertical axis</param>
        /// <param name="_mapWidth">The width of the _tileMap</param>
        /// <param name="_mapHeight">The height of the _tileMap</param>
        /// <param name="_differenceX">The X offset amount which tells us which diagonal to update</param>
        /// <param name="_differenceY">The Y offset amount which tells us which diagonal to update</param>
        /// <param name="_mapTileIsInAutoTileSet">The data as to whether a tilemap position is from the autotile set or not - saves constant recalculations of the position</param>
        private void UpdateTileValue_Transition(uint[,] _tiles,
                                                int _tilePositionX,
                                                int _tilePositionY,
                                                int _tileWidth,
                                                int _tileHeight,
                                                TileMap _mapTiles,
                                                int _mapTilePositionX,
                                                int _mapTilePositionY,
                                                int _mapWidth,
                                                int _mapHeight,
                                                int _differenceX,
                                                int _differenceY,
                                                eAutoTileState[,] _mapTileIsInAutoTileSet)
        {
            int tilePositionValue = 0;

            const int _min2 = -1,
                      _max2 = 1;

            // Only the four diagonal sign combinations (+/-1, +/-1) are visited. Multiplying them
            // by the difference turns a straight difference such as (1,0) into (1,-1) and (1,1),
            // while a diagonal difference yields the corner and its opposite.
            for (int x = _min2; x <= _max2; x += 2)
            {
                for (int y = _min2; y <= _max2; y += 2)
                {
                    int offset_x = _differenceX * x;
                    int offset_y = _differenceY * y;

                    SetOffsetAmount(_mapWidth, _mapHeight, _mapTilePositionX, _mapTilePositionY, ref offset_x, ref offset_y);

                    int offsetTileMapPositionX = _mapTilePositionX + offset_x;
                    int offsetTileMapPositionY = _mapTilePositionY + offset_y;

                    int offsetTilesPositionX = _tilePositionX + offset_x;
                    int offsetTilesPositionY = _tilePositionY + offset_y;

                    // The offset after SetOffsetAmount is -1..1 on each axis, which maps to a
                    // row-major index 0..8 in m_bitSwitchLookup. Example: offset (1,-1) gives 1 +
                    // 1 + 0 * 3 = 2, the "1,-1" entry; the centre (0,0) gives 4, whose empty array
                    // contributes no bits.
                    int lookupIndex = offset_x + 1 + (offset_y + 1) * 3;
                    bitSwitch[] bitSwitches = m_bitSwitchLookup[lookupIndex];

                    int tileValue = GetTileValue(_tiles,
                                                 offsetTilesPositionX,
                                                 offsetTilesPositionY,
                                                 _tileWidth,
                                                 _tileHeight,
                                                 _mapTiles,
                                                 offsetTileMapPositionX,
                                                 offsetTileMapPositionY,
                                                 _mapWidth,
                                                 _mapHeight,
                                                 _mapTileIsInAutoTileSet);

                    // Every switch copies one bit of the neighbour's 4-bit transition value into
                    // one bit of this tile's value, and a later switch overwrites the same target
                    // bit. The result stays in 0..15, so it can index m_transitionTileLookup.
                    for (int _switchIndex = 0; _switchIndex < bitSwitches.Length; ++_switchIndex)
                    {
                        SetBitFromValue(ref tilePositionValue,
                                        bitSwitches[_switchIndex].TargetBitMask,
                                        tileValue,
                                        bitSwitches[_switchIndex].SourceBitMask);
                    }
                }
            }

            // The 4-bit value runs through the reversed 16-entry table. Example: value 0 picks set
            // entry 15, value 15 picks entry 0.
            _tiles[_tilePositionX, _tilePositionY] = m_autoTileSet[m_transitionTileLookup[tilePositionValue]];
        }

        /// <summary>
        /// Sets an amount of offset for the transition calculation to use.
        /// </summary>
        /// <param name="_mapWidth">The width of the tilemap</param>
        /// <param name="_mapHeight">The height of the tilemap</param>
        /// <param name="_mapTilePositionX">The tilemap's horizontal position</param>
        /// <param name="_mapTilePositionY">The tilemap's vertical position</param>
        /// <param name="_offsetX">The horizontal offset amount to use (can change if using bounded layers)</param>
        /// <param name="_offsetY">The vertical offset amount to use (can change if using bounded layers)</param>
        private void SetOffsetAmount(int _mapWidth,
                                     int _mapHeight,
                                     int _mapTilePositionX,
                                     int _mapTilePositionY,
                                     ref int _offsetX,
                                     ref int _offsetY)
        {
            // if we are using a bounded layer, we need to adjust the offset to be the closer side
            if (m_bMapIsBoundToLayer && _offsetX != 0 && _offsetY != 0 && _mapTilePositionX >= 0 && _mapTilePositionX < _mapWidth && _mapTilePositionY >= 0 && _mapTilePositionY < _mapHeight)
            {
                int _originalOffsetX = _mapTilePositionX + _offsetX;
                int _originalOffsetY = _mapTilePositionY + _offsetY;

                // The clamp pulls a diagonal neighbour back onto the map. The clamped offset is
                // used only when just one axis was clamped; when both axes fall off the map (a
                // corner), the original diagonal offset is kept.
                int _offsetWidth = MathHelper.Clamp(_originalOffsetX, 0, _mapWidth - 1) - _mapTilePositionX;
                int _offsetHeight = MathHelper.Clamp(_originalOffsetY, 0, _mapHeight - 1) - _mapTilePositionY;

                if (_offsetWidth == _offsetX || _offsetHeight == _offsetY)
                {
                    _offsetX = _offsetWidth;
                    _offsetY = _offsetHeight;
                }
            }
        }

        /// <summary>
        /// Begins the process required to get the locational tile's value in the 16 tile autotile transition list.
        ///
        /// Rather than checking the tile values in the tilemap, we can check the same relative position in the tiles area given.
        /// </summary>
        /// <param name="_tiles">The map data of the tiles being changed</param>
        /// <param name="_tilesPositionX">The tile area binding X position on the map (should already relativise any changes needs on the map data being passed in)</param>
        /// <param name="_tilesPositionY">The tile area binding Y position on the map (should already relativise any changes needs on the map data being passed in)</param>
        /// <param name="_tileWidth">The tile area width</param>
        /// <param name="_tileHeight">The tile area height</param>
        /// <param name="_mapTiles">The full tilemap data being used to get the correct values from</param>
        /// <param name="_mapPositionX">The tilemap binding X position being accessed</param>
        /// <param name="_mapPositionY">The tilemap binding Y position being accessed</param>
        /// <param name="_mapWidth">The tilemap width</param>
        /// <param name="_mapHeight">The tilemap height</param>
        /// <returns>A tile position value meaning which tile to use for when doing an autotile with transitions</returns>
        private int GetTileValue(uint[,] _tiles,
                                 int _tilesPositionX,
                                 int _tilesPositionY,
                                 int _tileWidth,
                                 int _tileHeight,
                                 TileMap _mapTiles,
                                 int _mapPositionX,
                                 int _mapPositionY,
                                 int _mapWidth,
                                 int _mapHeight,
                                 eAutoTileState[,] _mapTileIsInAutoTileSet)
        {
            bool mapPositionInRange = (_mapPositionX >= 0 && _mapPositionX < _mapWidth && _mapPositionY >= 0 && _mapPositionY < _mapHeight);

            // Editable in-range tiles are read from the area; positions off an unbound map count
            // as readable too, so painting on a brush is not clipped by its bounds.
            if (((mapPositionInRange && _mapTiles.CanEdit(_mapPositionX, _mapPositionY)) || (mapPositionInRange == false && m_bMapIsBoundToLayer == false)))
            {
                // The default is the set length rather than 0, so an in-range map tile that lies
                // outside the area still counts as a fully present transition tile. This works
                // only while the set length is at most 16; a longer set would index past the
                // 16-entry table.
                uint tileIndex = (uint)m_autoTileSet.Length;

                if (_tilesPositionX >= 0 && _tilesPositionX < _tileWidth && _tilesPositionY >= 0 && _tilesPositionY < _tileHeight)
                {
                    tileIndex = (uint)((_mapTileIsInAutoTileSet[_tilesPositionX, _tilesPositionY] == eAutoTileState.SetPresent)
                                       ? m_tileValueLookup[TileMap.GetTileIndex(_tiles[_tilesPositionX, _tilesPositionY])]
                                       : 0);
                }

                // Only variations of the tile which exist will be changed in any case
                if (tileIndex > 0)
                {
                    // tileIndex is m_tileValueLookup's stored position + 1, so subtracting 1 gives
                    // the tile's place in the set, which the reversed table turns into a 4-bit
                    // corner value. Example: the set's first entry has lookup value 1, gives
                    // transition index 15, and so has all four corners set. This relies on the
                    // transition set having at least 16 entries.
                    return m_transitionTileLookup[tileIndex - 1];
                }
            }
            else if (!m_closededge)
            {
                // With open edges, a non-editable or out-of-bounds position on a bound map acts as
                // fully filled (all corner bits), so transitions run on past the edge.
                return m_transitionTileLookup[0];
            }
            return 0;
        }

        /// <summary>
        /// Sets a bit of a given value with the _sourceValue (0 or 1), and the provided masks
        /// </summary>
        /// <param name="_value">The value to set which will be changed with the 1 or 0 value provided</param>
        /// <param name="_targetBitMask">The bitmask the value needs to affect</param>
        /// <param name="_sourceValue">The 0 or 1 value to set the _value as from the _sourceBitMask</param>
        /// <param name="_sourceBitMask">The masi on the source value to get and set the bit with</param>
        private void SetBitFromValue(ref int _value, byte _targetBitMask, int _sourceValue, byte _sourceBitMask)
        {
            // A multi-bit source mask counts as set when any of its bits is set.
            bool _isSet = ((_sourceValue & _sourceBitMask) != 0);
            byte _value_bitmask = _targetBitMask;

            // Copies one source bit into the target mask: it is set if any source-mask bit is set,
            // and cleared otherwise.
            _value = (_isSet) ? (_value | _value_bitmask) : (_value & (~_value_bitmask));
        }

        /// <summary>
        /// Used to get the bitshift amount required to get a position 0-8
        /// </summary>
        /// <param name="_relativeX">Value must be between -1 and 1 - The X position index to use which is relative to the check position</param>
        /// <param name="_relativeY">Value must be between -1 and 1 - The Y position index to use which is relative to the check position</param>
        private int CalculateBitshift(int _relativeX, int _relativeY)
        {
            YYDebug.Assert(_relativeX >= -1 && _relativeX <= 1 && _relativeY >= -1 && _relativeY <= 1, "Passed values are outside of the expected limits");

            // Index [row, column] as [y + 1, x + 1]. Example: x = -1, y = 0 reads [1,0] = 3, the
            // left neighbour. The centre (0,0) would also read 0, the same as top-left, which is
            // why UpdateTileValue_Full skips it before calling here.
            return bitfieldLookup[_relativeY + 1, _relativeX + 1];
        }

        /// <summary>
        /// Used to check if a position needs to update its neighbour's tiles
        /// </summary>
        /// <param name="_fillLeft">True if the tile is on the left edge</param>
        /// <param name="_fillRight">True if the tile is on the right edge</param>
        /// <param name="_fillTop">True if the tile is on the top edge</param>
        /// <param name="_fillBottom">True if the tile is on the bottom edge</param>
        /// <param name="tilePositionValue">A reference to the tilePositionValue at hand</param>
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
        /// <para>Updates the tileset position to say that a tile exists whether or not is actually does</para>
        /// <seealso cref="AutoFillEdges"/>
        /// </summary>
        /// <param name="_startX">The X to start at</param>
        /// <param name="_endX">The X to end at (inclusive)</param>
        /// <param name="_startY">The Y to start at</param>
        /// <param name="_endY">The Y to end at (inclusive)</param>
        /// <param name="tilePositionValue">A reference to the tilePositionValue at hand</param>
        private void AutoFillArea(int _startX, int _endX, int _startY, int _endY, ref int tilePositionValue)
        {
            // Inclusive ranges, so a side fill sets three bits. Example: the left side (-1,-1..1)
            // sets bits 0, 3, 5.
            for (int _bx = _startX; _bx <= _endX; ++_bx)
            {
                for (int _by = _startY; _by <= _endY; ++_by)
                {
                    int bitShiftIndex = CalculateBitshift(_bx, _by);
                    int shiftValue = 1 << bitShiftIndex;
                    tilePositionValue |= shiftValue;
                }
            }
        }

        #endregion
    }
}
