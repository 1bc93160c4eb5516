/*
 * Lets the user mark tiles of a child tile layer as taking their value from the parent layer's
 * tiles, or remove that mark, by dragging a square brush with the left or right button. Writing
 * happens in MouseOver; MouseDown and MouseUp only raise the use events. The PaintingMap setter
 * groups each stroke into one undo action: it opens the action on the first written cell. The
 * action is closed when a move arrives with no button held or when the tool is selected or
 * deselected. Preview tints every cell the map reports as inherited and shows the values the brush
 * would write.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using SolbeTec.Plugins.RoomEditor.TileEditing;

using drawing = System.Drawing;

namespace SolbeTec.Plugins.RoomEditor.Tools.TileBrushes
{
    public class RoomEditor_TileInheritanceTool : IRoomEditor_TileTool
    {
        public IRoomEditor_TileTool.OnToolUseDelegate OnBeginUse { get; set; }
        public IRoomEditor_TileTool.OnToolUseDelegate OnEndUse { get; set; }

        public static string ToolButton_LayoutID
        {
            get => "tile_inheritance";
        }

        /// <summary>
        /// Map whose undo action is currently open, or null; it is changed only through
        /// PaintingMap.
        /// </summary>
        private TileMap m_paintingMap = null;
        /// <summary>
        /// Supplies the brush size; when it is null, a size of 1 is used.
        /// </summary>
        private IRoomEditor_TileEditingTool m_editingTool;



        //Interface implementation
        #region IRoomEditor_TileTool Implementation

        public string KeyboardShortcut
        {
            get { return "Select Tile Inheritance Tool"; }
        }

		protected TileMap PaintingMap
        {
            set
            {
                // Setting the same map again does nothing, so repeated writes in one stroke share
                // a single undo action.
                if (value != m_paintingMap)
                {
					if (m_paintingMap != null)
					{
						RoomEditorModule.EndTileMapUndoAction(m_paintingMap);
					}

					m_paintingMap = value;

                    if (m_paintingMap != null)
                    {
						RoomEditorModule.StartTileMapUndoAction(m_paintingMap, "Tile Inheritance Editing", null);
					}
                }
            }
        }

        public eTileToolPriority Priority
        {
            get { return eTileToolPriority.Med; }
        }
        public string ToolType
        {
            get { return "Painting"; }
        }
        public string ButtonStyle
        {
            get { return "room_tool_tile_paintinheritance"; }
        }
        public string ButtonLayoutID {
			get { return ToolButton_LayoutID; }
        }
        public bool RoomEditorOnly
        {
            get { return true; }
        }
        public bool IsDefaultBrushTool { get {return false;} }
        public bool UsesSelectedBrush { get {return false;} }
        public bool UsesSelectedBrushSize
        {
            get { return true; }
        }
        public bool DeselectToolOnEscape { get {return true;} }
        public bool OneShot { get { return false; } }
        public void ToolSelected(IRoomEditor_TileEditingTool _owner)
        {
			m_editingTool = _owner;

			PaintingMap = null;
		}
        public void ToolDeselected()
        {
			PaintingMap = null;
		}

        public bool MouseDown(TileMap _map, IRoomEditor_TileBrush _brush, GMRTileLayer _layer, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
        {
            OnBeginUse?.Invoke(this);

            return false;
		}
        public bool MouseUp(TileMap _map, IRoomEditor_TileBrush _brush, GMRTileLayer _layer, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
        {
            OnEndUse?.Invoke(this);

            return false;
		}
		public bool MouseOver(TileMap _map, IRoomEditor_TileBrush _brush, GMRTileLayer _layer, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
        {
            bool result = false;
			// Only a layer whose parent is a tile layer with tiles is handled; otherwise nothing
			// is written and any open undo action is left open.
			GMRTileLayer parentLayer = _layer?.parent as GMRTileLayer;

			if (_layer != null && parentLayer != null && parentLayer.tiles != null)
			{
				bool paint = _buttons.HasFlag(eMouseButtons.Left);
				bool erase = !paint && _buttons.HasFlag(eMouseButtons.Right);

                if (paint || erase)
                {
					int mapWidth = _map.Width;
					int mapHeight = _map.Height;
					int brushOffsetX;
					int brushOffsetY;
					// The brush is a square centred on the cursor: size 3 gives offset 1 and
					// covers coord-1 to coord+1, and size 4 gives offset 2 and covers coord-2 to
					// coord+1.
					int brushSize = m_editingTool?.BrushSize ?? 1;

					brushOffsetX = (int)Math.Floor(brushSize * 0.5f);
					brushOffsetY = brushOffsetX;
					
					int brushStartX = _coord.x - brushOffsetX;
					int brushStartY = _coord.y - brushOffsetY;

					for (int brushX = brushStartX; brushX < brushStartX + brushSize; ++brushX)
					{
						for (int brushY = brushStartY; brushY < brushStartY + brushSize; ++brushY)
						{
							// Cells outside the map are skipped, so near an edge only part of the
							// brush is written; the result is true if any cell was written.
							if (TileBrush.ValidTileCoord(brushX, brushY, mapWidth, mapHeight))
							{
								result = true;

                                // The undo action is opened only once a cell is actually written.
                                PaintingMap = _map;
								_map[brushX, brushY] = SetInheritedTileValue(erase, brushX, brushY, _layer.tiles, parentLayer.tiles);
							}
						}
					}
                }
                else
                {
					// A move with no button held closes the stroke's undo action; MouseUp leaves
					// it open.
					PaintingMap = null;
                }
			}
			
            return result;
		}
        public void Preview( ref uint[,] _previewMap, ref ipoint _previewStart,
                        ref Colour[,] _overlayMap, ref ipoint _overlayStart,
                        IRoomEditor_TileBrush _brush, GMRTileLayer _layer, TileMap _tiles, ipoint _maxdim,
                        GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
        {
			GMRTileLayer parentLayer = _layer?.parent as GMRTileLayer;

			if (_layer != null && parentLayer != null && parentLayer.tiles != null)
			{
				// A fresh overlay covering the whole area is built on every call.
				_overlayMap = new Colour[_maxdim.x, _maxdim.y];

				Colour overlayColour = RoomEditorModule.RoomEditorSettings.TileInheritanceColour;

				//Overlay - Show other inherited tiles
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
					// Right counts as erase only when left isn't also held, matching MouseOver.
					bool erase = !_buttons.HasFlag(eMouseButtons.Left) && _buttons.HasFlag(eMouseButtons.Right);


					if (erase)
					{
						// A null colour clears the overlay under the brush while erasing.
						overlayColour = null;
					}

					int brushSize = m_editingTool?.BrushSize ?? 1;
					_previewMap = new uint[brushSize, brushSize];

					_previewStart = (ipoint)_coord.Clone();

					int brushOffsetX;
					int brushOffsetY;

					brushOffsetX = (int)Math.Floor(brushSize * 0.5f);
					brushOffsetY = brushOffsetX;
					
					_previewStart.x -= brushOffsetX;
					_previewStart.y -= brushOffsetY;

					ipoint brushPoint = new ipoint();

					for (int brushX = 0; brushX < brushSize; ++brushX)
					{
						for (int brushY = 0; brushY < brushSize; ++brushY)
						{
							brushPoint.x = _previewStart.x + brushX;
							brushPoint.y = _previewStart.y + brushY;

							if (TileBrush.ValidTileCoord(brushPoint.x, brushPoint.y, _maxdim.x, _maxdim.y))
							{
								// Cells the map won't let be edited preview their current value;
								// the others preview what MouseOver would write, computed from
								// _tiles rather than the layer's own tiles.
								_previewMap[brushX, brushY] = (!_tiles.CanEdit(brushPoint.x, brushPoint.y)) ? _tiles[brushPoint.x, brushPoint.y] : SetInheritedTileValue(erase, brushPoint.x, brushPoint.y, _tiles, parentLayer.tiles);
							
								_overlayMap[brushPoint.x, brushPoint.y] = overlayColour;
							}
						}
					}
                }
			}
        }
        public bool OneShotActivated(TileMap _map, IRoomEditor_TileBrush _brush, GMRTileLayer _layer)
        {
            return false;
        }
        public bool KeyboardShortcutActivated(TileMap _map, IRoomEditor_TileBrush _brush, GMRTileLayer _layer, ipoint _coord)
        {
			return false;
        }

		#endregion IRoomEditor_TileTool Implementation

		/// <summary>
		/// Returns the value to store rather than writing it. Callers must ensure the coordinates
		/// are not negative, since only the parent map's upper bounds are tested here.
		/// </summary>
		protected uint SetInheritedTileValue(bool _erase, int _coordX, int _coordY, TileMap _map, TileMap _parentMap)
		{
			if (_erase)
			{
				return TileBrush.EraseTile(_map[_coordX, _coordY], 0, 0x80000000u);
			}
			else
			{
				// Child cells beyond the parent map get the constant alone, for example column 12
				// when the parent is 10 wide.
				if (_coordX >= _parentMap.Width || _coordY >= _parentMap.Height)
				{
					return (0x80000000u);
				}
				else
				{
					return (0x80000000u | _parentMap[_coordX, _coordY]);
				}
			}
		}

    }
}
