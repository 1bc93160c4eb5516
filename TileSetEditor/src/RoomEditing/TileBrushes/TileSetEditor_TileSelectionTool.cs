using SolbeTec.Resources;
using System.Runtime.CompilerServices;
using SolbeTec.Core.Utils;

namespace SolbeTec.Plugins.TileSetEditor.RoomEditing.TileBrushes
{
    /// <summary>
    /// Tool that selects a tile selection from a tile-map.
    /// </summary>
    public class TileSetEditor_TileSelectionTool : ITileSetEditor_TileTool
    {
        /// <summary>
        /// Reference to the owner of this tool.
        /// </summary>
        protected ITileSetEditor_TileEditingTool m_owner = null;
        /// <summary>
        /// Brush of the tile-map that is selected from a tile-map to be pasted elsewhere in a world.
        /// </summary>
        protected TileBrush m_brush = null;
        /// <summary>
        /// Backup copy of original brush selection.
        /// Gets set on MouseDown and null'ed on MouseUp.
        /// </summary>
        protected TileBrush m_origbrush = null;
        /// <summary>
        /// Original user input location in the tile-map. 
        /// </summary>
        protected ipoint m_brushcoord = null;
        /// <summary>
        /// Backup copy of the original user input location, to return to the origin.
        /// Gets set on MouseDown and null'ed on MouseUp.
        /// </summary>
        protected ipoint m_origbrushcoord = null;
        /// <summary>
        /// Backup copy of the mouse position on tile-map.
        /// Gets set on MouseDown and null'ed on MouseUp.
        /// </summary>
        protected ipoint m_mousedowncoord = null;
        /// <summary>
        /// Value indicating whether this tool has Macro Editing mode active.
        /// </summary>
        protected bool m_isMacroSelectionMode = false;
        /// <summary>
        /// Map of tiles already added to the macro selection. 
        /// </summary>
        private byte[,] m_usedTiles = null;
        /// <summary>
        /// Stack of tiles still to be checked during a macro selection flood fill. 
        /// </summary>
        private System.Collections.Generic.Stack<int> m_toCheckStack = null;
        /// <summary>
        /// Copy of the tile-map with an empty one-tile border around it. 
        /// </summary>
        private uint[,] m_expandedMap = null;

        /// <summary>
        /// High tier. Max is declared first in eTileToolPriority, so High is the second-highest
        /// tier.
        /// </summary>
        public eTileToolPriority Priority { get { return eTileToolPriority.High; } }
        public string ToolType { get { return "Painting"; } }
        public string ButtonStyle { get { return "room_tool_tile_select"; } }
        public string ButtonLayoutID { get { return "tile_select"; } }
        public bool RoomEditorOnly { get { return false; } }
        public bool IsDefaultBrushTool { get { return false; } }
        /// <summary>
        /// The tool builds its own selection from the tile map, so it uses neither the selected
        /// brush nor the brush size.
        /// </summary>
        public bool UsesSelectedBrush { get { return false; } }
        public bool UsesSelectedBrushSize { get { return false; } }
        public bool DeselectToolOnEscape { get { return false; } }
        public bool OneShot { get { return false; } }
        /// <summary>
        /// Same text as HotkeyNames.SelectTileSelectionTool. Keep the two identical.
        /// </summary>
        public string HotkeyName { get { return "Select Tile Selection Tool"; } }


        /// <summary>
        /// Called when this tool is selected; starts listening for mask selection changes.
        /// </summary>
        /// <param name="_owner"> Owner of TileSetEditorTile Editor Tools. </param>
        public void ToolSelected(ITileSetEditor_TileEditingTool _owner)
        {
            m_owner = _owner;
            // Keeps m_brush in step with mask selections made elsewhere. The handler is detached
            // again in ToolDeselected.
            m_owner.OnMaskSelected.DoEveryTime(new MaskSelected(UpdateSelection));
            // Picks up any selection that already exists when the tool is chosen.
            UpdateSelection(m_owner.MaskSelection);
        }
        /// <summary>
        /// Called when this tool is deselected; stops listening for mask selection changes.
        /// </summary>
        public void ToolDeselected()
        {
            m_brushcoord = null;
            m_brush = null;
            if ( m_owner != null )
            {
                // A new delegate over the same method and instance as the one attached in
                // ToolSelected.
                m_owner.OnMaskSelected.Remove(new MaskSelected(UpdateSelection));
            }
            m_owner = null;
        }
        /// <summary>
        /// Function called on a mouse event over a tile-map if this tool is activated.
        /// On a right mouse press clear the current brush selection.
        /// </summary>
        /// <param name="_map">The tilemap this brush has been passed into.</param>
        /// <param name="_brush">The brush being passed in.</param>
        /// <param name="_layer">The tilemap layer this brush is attached to.</param>
        /// <param name="_tileset">The gmTileSet this tilemap pairs up with.</param>
        /// <param name="_coord">The coordinate of the mouse in the tile map.</param>
        /// <param name="_buttons">The buttons pressed during the call.</param>
        public bool MouseDown(SolbeTec.Resources.TileMap _map, ITileSetEditor_TileBrush _brush, SolbeTec.Resources.GMRTileLayer _layer, SolbeTec.Resources.GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
        {
            // Check if event called from a different tile-map to internally saved
            CheckTileMap(_map);
            // Right mouse button clears the current selection
            if ((_buttons & eMouseButtons.Right) != 0)
            {
                // CheckTileMap above has already cleared the selection if the map changed. This
                // clears it on the current map too.
                ClearSelection();
            }
            return false;
        }
        
        /// <summary>
        /// Clears the selected brush on mouse release when there is no valid selection.
        /// </summary>
        /// <param name="_map">The tilemap this brush has been passed into.</param>
        /// <param name="_brush">The brush being passed in.</param>
        /// <param name="_layer">The tilemap layer this brush is attached to.</param>
        /// <param name="_tileset">The gmTileSet this tilemap pairs up with.</param>
        /// <param name="_coord">The coordinate of the mouse in the tile map.</param>
        /// <param name="_buttons">The buttons pressed during the call.</param>
        public bool MouseUp(SolbeTec.Resources.TileMap _map, ITileSetEditor_TileBrush _brush, SolbeTec.Resources.GMRTileLayer _layer, SolbeTec.Resources.GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
        {
            // Deselect the brush if there is no valid selection
            if ( m_owner != null && ! m_owner.MacroEditingModeActive ) {
                // Only outside macro editing mode: releasing with no selection, or with one that
                // erasing left invalid, clears the owner's selected brush.
                if (m_brush == null || !m_brush.Valid) {
                    m_owner.SelectBrush(null);
                }
            }
            return false;
        }

        /// <summary>
        /// Set the origin and base-rect for creating a selection for a tile-map with the left-button.
        /// </summary>
        /// <param name="_map">The tilemap this brush has been passed into.</param>
        /// <param name="_brush">The brush being passed in.</param>
        /// <param name="_layer">The tilemap layer this brush is attached to.</param>
        /// <param name="_tileset">The gmTileSet this tilemap pairs up with.</param>
        /// <param name="_coord">The coordinate of the mouse in the tile map.</param>
        /// <param name="_buttons">The buttons pressed during the call.</param>
        public bool MouseOver(TileMap _map, ITileSetEditor_TileBrush _brush, GMRTileLayer _layer, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons) {
            // The drag proceeds only while left is held alone. Left plus right, or no left, goes
            // to the reset branch below.
            if ((_buttons & (eMouseButtons.Left | eMouseButtons.Right)) == eMouseButtons.Left) {
                CheckTileMap(_map);

                // With no layer and macro editing off, a click flood-fills the connected tiles
                // instead of dragging a rectangle. Both branches require m_owner to be set, that
                // is, the tool to be selected.
                bool iscurrentlysinglemode = (_layer == null) && !m_owner.MacroEditingModeActive;

                // First move of a drag: records the anchor and snapshots the selection as it was
                // before the drag.
                if (m_mousedowncoord == null) {
                    m_mousedowncoord = _coord;
                    m_origbrush = (m_brush != null) ? new TileBrush(m_brush) : null;
                    m_origbrushcoord = (m_brushcoord != null) ? (ipoint)m_brushcoord.Clone() : null;
                }

                // Create a new brush to make sure we don't have left-dragging problems with the origin.
                m_brush = (m_origbrush != null) ? new TileBrush(m_origbrush) : null;
                // Every move rebuilds from the snapshot, so shrinking the drag rectangle removes
                // tiles that a larger rectangle added earlier in the same drag.
                m_brushcoord = (m_origbrushcoord != null) ? (ipoint)m_origbrushcoord.Clone() : null;

                TileBrush newbrush;

                if (!iscurrentlysinglemode) {
                    // Rectangle between the anchor and the current mouse, clipped to the map. It
                    // is null when the drag lies wholly off one side.
                    irect brushselectionrect = GetSelectionRect(_coord, m_mousedowncoord, new ipoint(_map.Width, _map.Height));
                    if (brushselectionrect != null) {
                        // The HOVER flag turns the drag into erasing tiles from the existing
                        // selection.
                        bool erasemode = _buttons.HasFlag(eMouseButtons.Hover);

                        // If not erasing, and not adding to an existing selection, start a new selection.
                        if (!erasemode) {
                            // Without "Select Multiple" held, or with nothing selected yet, the
                            // rectangle replaces the selection. Otherwise its tiles are added to
                            // the existing brush.
                            if (!KeyboardShortcuts.Hotkey.IsPressed("Select Multiple") || m_brush == null) {
                                m_brush = new TileBrush(brushselectionrect.w, brushselectionrect.h);
                                m_brushcoord = new ipoint(brushselectionrect.x, brushselectionrect.y);
                            }
                        }

                        if (m_brush != null) {

                            for (int brushselectionx = brushselectionrect.left; brushselectionx < brushselectionrect.right; brushselectionx++) {
                                for (int brushselectiony = brushselectionrect.top; brushselectiony < brushselectionrect.bottom; brushselectiony++) {
                                    // Brush-local indices. They are negative where the rectangle
                                    // reaches left of or above the existing brush.
                                    int brushx = brushselectionx - m_brushcoord.x;
                                    int brushy = brushselectiony - m_brushcoord.y;

                                    if (erasemode) {
                                        // Erasing only touches cells that lie inside the brush and
                                        // hold a tile.
                                        if (brushx >= 0 && brushx < m_brush.Width && brushy >= 0 && brushy < m_brush.Height && m_brush.IsTileUsed(brushx, brushy)) {
                                            m_brush.ClearTile(brushx, brushy);
                                        }
                                    }
                                    else {
                                        m_brush[brushx, brushy] = _map[brushselectionx, brushselectiony];

                                        // Move brush origin alongside edges as needed.
                                        if (brushx < 0) {
                                            // Moves the origin so this cell becomes column 0, and
                                            // later cells are measured from the new origin.
                                            // Example: origin x 5 and rectangle left 3 give brushx
                                            // -2, so the origin becomes 3.
                                            m_brushcoord.x += brushx;
                                            brushx = 0;

                                        }
                                        if (brushy < 0) {
                                            m_brushcoord.y += brushy;
                                            brushy = 0;
                                        }

                                        // Inherit the tile when not in deselect mode
                                        m_brush.InheritTile(brushx, brushy, false);
                                    }
                                }
                            }

                            if (erasemode) {
                                int shiftx, shifty;
                                // Trims the emptied edges. The shifts move the origin so the
                                // remaining tiles keep their map positions.
                                m_brush.ShrinkBrush(out shiftx, out shifty);
                                m_brushcoord.x += shiftx;
                                m_brushcoord.y += shifty;

                                // Erasing every tile leaves no selection.
                                if (!m_brush.Valid) {
                                    m_brush = null;
                                }
                            }
                        }
                    }

                    // The padding below goes on a copy, so m_brush keeps its tight size and
                    // m_brushcoord stays valid for it.
                    newbrush = (m_brush != null) ? new TileBrush(m_brush) : null;

                    // Pad out to the edges of the canvas if our origin is outside the bounds, to prevent repeating themselves
                    if (newbrush != null) {
                        // Padding by the origin offset makes the mask start at map (0,0), which is
                        // where UpdateSelection places incoming masks. Example: origin (3,2) adds
                        // 3 columns and 2 rows.
                        if (m_brushcoord.x > 0) {
                            newbrush.AddColumns(m_brushcoord.x, true);
                        }
                        if (m_brushcoord.y > 0) {
                            newbrush.AddRows(m_brushcoord.y, true);
                        }
                    }
                } else {
                    // Map coordinates are compared with brush indices directly. This holds because
                    // a flood-fill selection is padded to the map origin and its coordinate is set
                    // to (0,0).
                    if (m_brush != null && _coord.x >= 0 && _coord.x < m_brush.Width && _coord.y >= 0 && _coord.y < m_brush.Height && m_brush.IsTileUsed(_coord.x, _coord.y)) {
                        // Do not interact with layers as this drag session started inside the selection.
                        return true;
                    }
                    // Also drops the drag anchor and the owner's mask before the new fill.
                    ClearSelection();

                    // GetMacroSelection also sets m_brushcoord to the fill's top-left, and the
                    // padding below reads it. When it returns null, m_brushcoord stays null from
                    // ClearSelection.
                    m_brush = GetMacroSelection(_coord, _map);
                    newbrush = m_brush;

                    // Pad out to the edges of the canvas if our origin is outside the bounds, to prevent repeating themselves
                    if (newbrush != null) {
                        if (m_brushcoord.x > 0) {
                            newbrush.AddColumns(m_brushcoord.x, true);
                        }
                        if (m_brushcoord.y > 0) {
                            newbrush.AddRows(m_brushcoord.y, true);
                        }

                        // Don't worry about right- and bottom-edges as they don't have any adverse effects
                        m_brushcoord = new ipoint(0, 0);
                    }
                }

                // The handler is detached while the mask is set. Any OnMaskSelected raised by the
                // set then cannot replace m_brush and m_brushcoord with the padded copy at (0,0).
                m_owner.OnMaskSelected.Remove(new MaskSelected(UpdateSelection));
                m_owner.MaskSelection = newbrush;
                m_owner.OnMaskSelected.DoEveryTime(new MaskSelected(UpdateSelection));
            }
            else {
                // Any other button state ends the drag. The next left drag takes a fresh anchor
                // and snapshot.
                m_mousedowncoord = null;
                m_origbrush = null;
                m_origbrushcoord = null;
            }

            return true;
        }
        
        /// <summary>
        /// Ensures that the selected brush is selected from the correct tile page
        /// </summary>
        /// <param name="_map">The til page to check against</param>
        private void CheckTileMap(SolbeTec.Resources.TileMap _map) {
            // Reference comparison. A selection belongs to one tile map, so moving to another map
            // drops it.
            if ( m_owner.MaskSelectionTileMap != _map ) {
                m_owner.MaskSelectionTileMap = _map;
                ClearSelection();
            }
        }
        /// <summary>
        /// Clears the current selection and the saved mouse-down state.
        /// </summary>
        public void ClearSelection() {
            m_mousedowncoord = null;
            m_origbrush = null;
            m_origbrushcoord = null;
            m_brush = null;
            m_brushcoord = null;
            // Requires m_owner to be set.
            m_owner.MaskSelection = null;
        }

        /// <summary>
        /// When tile selection brush active, preview the selected brush in the overlay map.
        /// </summary>
        /// <param name="_previewMap">The preview map tile-page to adjust as needed.</param>
        /// <param name="_previewStart">The origin of the tile-page preview.</param>
        /// <param name="_overlayMap">Optional pass-through overlay map for highlighted brush areas.</param>
        /// <param name="_overlayStart">Optional pass-through overlay origin.</param>
        /// <param name="_brush">The tile set being passed in.</param>
        /// <param name="_layer">The tilemap layer being edited.</param>
        /// <param name="_tiles">The tile map being previewed.</param>
        /// <param name="_maxdim">The dimensions of the tile map.</param>
        /// <param name="_coord">The coordinate of the mouse in the tile map.</param>
        /// <param name="_buttons">The buttons pressed during the call.</param>
        public void Preview(ref uint[,] _previewMap, ref ipoint _previewStart, ref Colour[,] _overlayMap, ref ipoint _overlayStart, 
            ITileSetEditor_TileBrush _brush, GMRTileLayer _layer, SolbeTec.Resources.TileMap _tiles, 
            ipoint _maxdim, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
        {
            // When there is neither a selection on this map nor a valid mouse coordinate, the
            // overlay arguments are left as passed in.
            bool validcoord = (_coord != null) && TileBrush.ValidTileCoord(_coord.x, _coord.y, _maxdim.x, _maxdim.y);
            // The selection is drawn only on the map it was taken from.
            bool valid = (m_brush != null) && (m_brushcoord != null) && (m_owner.MaskSelectionTileMap == _tiles);
            // Expand preview to prevent gaps for mouse-over selections
            if (valid && validcoord) {
                // One overlay covers the bounding box of the selection and the hovered tile.
                // Example: a 4 by 2 brush at (2,3) with the mouse at (8,1) gives start (2,1) and
                // size 7 by 4.
                int minx = System.Math.Min(m_brushcoord.x, _coord.x);
                int miny = System.Math.Min(m_brushcoord.y, _coord.y);
                int maxx = System.Math.Max(m_brushcoord.x + m_brush.Width, _coord.x + 1);
                int maxy = System.Math.Max(m_brushcoord.y + m_brush.Height, _coord.y + 1);

                _overlayStart = new ipoint(minx, miny);
                _overlayMap = new Colour[maxx - minx, maxy - miny];
            } else if (valid) {
                _overlayStart = m_brushcoord;
                _overlayMap = new Colour[m_brush.Width, m_brush.Height];
            } else if (validcoord) {
                _overlayStart = _coord;
                _overlayMap = new Colour[1, 1];
            }

            // Draw brush selection layout
            if (valid) {
                for (int brushx = 0; brushx < m_brush.Width; brushx++) {
                    for (int brushy = 0; brushy < m_brush.Height; brushy++) {
                        if (m_brush.IsTileUsed(brushx, brushy)) {
                            int tilex = brushx + m_brushcoord.x;
                            int tiley = brushy + m_brushcoord.y;
                            // Cells of the padding or off the map are skipped.
                            if (tilex >= 0 && tiley >= 0 && tilex < _maxdim.x && tiley < _maxdim.y) {
                                _overlayMap[tilex - _overlayStart.x, tiley - _overlayStart.y] = new Colour("#80ff0000");
                            }
                        }
                    }
                }
            }
            // Mouse-over highlight for single tile-size
            if (validcoord) {
                // Drawn last, so on a shared cell the hover colour wins over the selection colour.
                _overlayMap[_coord.x - _overlayStart.x, _coord.y - _overlayStart.y] = new Colour("#80ff8080");
            }
        }
        /// <summary>
        /// This tool is not a one-shot activation tool
        /// </summary>
        public virtual bool OneShotActivated(SolbeTec.Resources.TileMap _map, ITileSetEditor_TileBrush _brush, SolbeTec.Resources.GMRTileLayer _layer)
        {
            return false;
        }
        /// <summary>
        /// This tool is not a keyboard shortcut activation tool
        /// </summary>
        public bool KeyboardShortcutActivated(SolbeTec.Resources.TileMap _map, ITileSetEditor_TileBrush _brush, SolbeTec.Resources.GMRTileLayer _layer, ipoint _coord)
        {
            return false;
        }
        /// <summary>
        /// Returns an integer rectangle from 2 input coordinates
        /// </summary>
        /// <param name="_a">First coordinate</param>
        /// <param name="_b">Second coordinate</param>
        /// <param name="_maxdim">Maximum boundary of the selection</param>
        protected irect GetSelectionRect(ipoint _a, ipoint _b, ipoint _maxdim) {
            // Null when both corners lie off the same side of the map. Otherwise the rectangle is
            // clamped to the map. Example: corners (-3,2) and (4,5) on a 10 by 10 map give x 0 to
            // 5 and y 2 to 6.
            int minx = System.Math.Min(_a.x, _b.x);
            int maxx = System.Math.Max(_a.x, _b.x);
            if (minx < 0 && maxx < 0 || minx >= _maxdim.x && maxx >= _maxdim.x) {
                return null;
            }
            int miny = System.Math.Min(_a.y, _b.y);
            int maxy = System.Math.Max(_a.y, _b.y);
            if (miny < 0 && maxy < 0 || miny >= _maxdim.y && maxy >= _maxdim.y) {
                return null;
            }
            minx = System.Math.Max(0, minx);
            // The +1 turns the inclusive drag corner into an exclusive edge.
            maxx = System.Math.Min(_maxdim.x, maxx + 1);
            miny = System.Math.Max(0, miny);
            maxy = System.Math.Min(_maxdim.y, maxy + 1);

            return new irect(minx, miny, maxx, maxy, false);
        }

        /// <summary>
        /// Flood-fill selection based on adjacent tiles that are also shared in the same original tile page.
        /// </summary>
        /// <param name="_start">Start point of the tile page to process the fill </param>
        /// <param name="_map">Start map of tiles to process using _start point</param>
        protected TileBrush GetMacroSelection(ipoint _start, SolbeTec.Resources.TileMap _map) {
            int width = _map.Width;
            int height = _map.Height;
            // An off-map start or an empty start tile (value 0) selects nothing, and m_brushcoord
            // is then left unchanged.
            if (_start.x < 0 || _start.x >= width || _start.y < 0 || _start.y >= height || _map[_start.x, _start.y] == 0u) {
                return null;
            }

            // Working buffers for the flood fill, with an empty border around the map
            m_toCheckStack = new System.Collections.Generic.Stack<int>(((width * height) >> 1) + 1); // About half of the map-tiles, probably enough to not have to reallocate

            uint[,] input = _map.Tiles;
            // A one-tile border of zeros lets the ±1 neighbour checks run without bounds tests.
            // Border cells count as empty, so the fill stops there.
            m_expandedMap = new uint[width + 2, height + 2];
            m_usedTiles = new byte[width + 2, height + 2];

            int halfwidth = 1;
            int halfheight;

            for (int x = 0; x < width; x++) {
                halfheight = 1;
                for (int y = 0; y < height; y++) {
                    m_expandedMap[halfwidth, halfheight] = input[x, y];
                    halfheight++;
                }
                halfwidth++;
            }

            // Expanded coordinates are map coordinates plus 1.
            MacroSelection_ProcessTile(_start.x + 1, _start.y + 1);

            int minused = _start.x + 1;
            int maxused = _start.x + 1;
            int miny = _start.y + 1;
            int maxy = _start.y + 1;

            int xpos;
            int ypos;
            
            while (m_toCheckStack.Count > 0) {
                int coord = m_toCheckStack.Pop();
                // Packed with x in the low 16 bits and y above, so x must fit in 16 bits. The -1
                // goes straight to the left neighbour. Example: (5,3) is pushed as 196613 and
                // decodes to x 4, y 3.
                xpos = (coord & ((1 << 16) - 1))- 1;
                ypos = (coord >> 16);
                // Visits the four edge neighbours: left, right, up and down, with no diagonals.
                // The bounds grow only for newly marked tiles.
                if (MacroSelection_ProcessTile(xpos, ypos) && xpos < minused) {
                    minused = xpos;
                }
                xpos += 2;
                if (MacroSelection_ProcessTile(xpos, ypos) && xpos > maxused) {
                    maxused = xpos;
                }
                xpos--;
                ypos--;
                if (MacroSelection_ProcessTile(xpos, ypos) && ypos < miny) {
                    miny = ypos;
                }
                ypos += 2;
                if (MacroSelection_ProcessTile(xpos, ypos) && ypos > maxy) {
                    maxy = ypos;
                }
            }

            // Makes the max bounds exclusive.
            maxused++;
            maxy++;

            int selwidth = maxused - minused;
            int selheight = maxy - miny;
            // This local shadows the field. The caller sets the field from the return value.
            TileBrush m_brush = new TileBrush(selwidth, selheight);

            for (int y = 0; y < selheight; y++) {
                for (int x = 0; x < selwidth; x++) {
                    if (m_usedTiles[x + minused, y + miny] != 0) {
                        m_brush[x, y] = m_expandedMap[x + minused, y + miny];
                    }
                }
            }

            // Removes the border offset to get back to map coordinates.
            m_brushcoord = new ipoint(minused - 1, miny - 1);

            // The buffers live only for one fill.
            m_usedTiles = null;
            m_toCheckStack = null;
            m_expandedMap = null;

            return m_brush;
        }
        /// <summary>
        /// Marks a non-empty, unvisited tile as used and queues it for checking.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected bool MacroSelection_ProcessTile(int _xPos, int _yPos) {
            // Marking before pushing keeps each tile on the stack at most once, so the stack never
            // holds more entries than there are tiles.
            if (m_expandedMap[_xPos, _yPos] > 0u && m_usedTiles[_xPos, _yPos] == 0u) {
                m_usedTiles[_xPos, _yPos] = (byte)1u;
                m_toCheckStack.Push(_xPos + (_yPos << 16));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Updates the brush
        /// </summary>
        /// <param name="_selection"> the user highlighted selection to be used. </param>
        protected void UpdateSelection(TileBrush _selection) {
            // Copied so later edits to m_brush do not change the owner's mask. It is placed at
            // (0,0) because masks are anchored at the map origin.
            m_brush = (_selection != null) ? new TileBrush(_selection) : null;
            m_brushcoord = (m_brush != null) ? new ipoint(0, 0) : null;
        }

    }
}
