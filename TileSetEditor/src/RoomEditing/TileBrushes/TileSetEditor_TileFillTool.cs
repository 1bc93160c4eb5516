/*
 * Flood-fills the four-way connected region that matches the clicked tile, tiling the selected
 * brush outward from the click point. FillTiles searches a copy of the map surrounded by sentinel
 * cells, then calls a FillAction for each tile it reached. MouseDown uses that action to paint
 * through the brush inside one undo action, and Preview uses it to build a preview map. The
 * working arrays are static, so all instances share them and reuse them between calls.
 */
using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using System.Collections.Generic;
using System.Runtime;
using System.Runtime.CompilerServices;
using System;
using SolbeTec.GUI;

namespace SolbeTec.Plugins.TileSetEditor.RoomEditing.TileBrushes
{
	public class TileSetEditor_TileFillTool : ITileSetEditor_TileTool
	{
		protected string m_UndoActionDescription;
		
		public virtual eTileToolPriority Priority
		{
			get { return eTileToolPriority.High; }
		}
		
		public virtual string ToolType
		{
			get { return "Painting"; }
		}
		
		public virtual string ButtonStyle
		{
			get { return "room_tool_tile_fill"; }
		}
		
		public virtual string ButtonLayoutID
		{
			get { return "tile_fill"; }
		}
		
		public virtual bool RoomEditorOnly
		{
			get { return false; }
		}
		
		public bool IsDefaultBrushTool
		{
			get { return true; }
		}
		
		public virtual bool UsesSelectedBrush
		{
			get { return true; }
		}

		public virtual bool UsesSelectedBrushSize
		{
			get { return false; }
		}

		public virtual bool DeselectToolOnEscape
		{
			get { return true; }
		}
		
		public virtual bool OneShot
		{
			get { return false; }
		}
		
		public string HotkeyName
		{
			get { return "Select Fill Tool"; }
		}
		
		public TileSetEditor_TileFillTool()
		{
			m_UndoActionDescription = "Tile Fill";
		}
		
		public virtual void ToolSelected(ITileSetEditor_TileEditingTool _owner)
		{ }
		
		public void ToolDeselected()
		{ }
		
		/// <summary>
		/// Returns true whenever the left button is down with a valid brush, even when the click is
		/// outside the map and nothing is painted.
		/// </summary>
		public virtual bool MouseDown(TileMap _map, ITileSetEditor_TileBrush _brush, GMRTileLayer _layer, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
		{
			if ((_buttons & eMouseButtons.Left) != 0 && _brush != null && _brush.Valid)
			{
				int mapWidth = _map.Width;
				int mapHeight = _map.Height;
				
				if (ValidCoord(_coord, mapWidth, mapHeight))
				{
					int brushWidth = _brush.Width;
					int brushHeight = _brush.Height;
					
					irect source = new irect(0, 0, 1, 1, true);
					ipoint dest = new ipoint(0, 0);
					TileSetEditorModule.StartTileMapUndoAction(_map, m_UndoActionDescription, _layer == null ? _map : null);
					
					this.FillTiles(
						_coord,
						_map, _layer,
						(int _x, int _y) =>
						{
							dest.x = _x;
							dest.y = _y;
							// Wraps the offset from the click into the brush so the clicked tile
							// uses cell 0, e.g. width 3, click x 5, tile x 3 gives -2 % 3 = -2,
							// corrected to 1.
							source.x = (dest.x - _coord.x) % brushWidth;
							source.y = (dest.y - _coord.y) % brushHeight;
							if (source.x < 0) source.x += brushWidth;
							if (source.y < 0) source.y += brushHeight;
							// Passes false so the change is announced once below, after every tile
							// is filled.
							_brush.PaintMap(_map, dest, source, eMouseButtons.Left, false);
						}
					);
					
					_map.Tiles = _map.Tiles;
					_map.Throw_Change("MouseDown");
					TileSetEditorModule.EndTileMapUndoAction(_map);
				}
				
				return true;
			}
			return false;
		}
		
		public virtual bool MouseUp(TileMap _map, ITileSetEditor_TileBrush _brush, GMRTileLayer _layer, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
		{
			return false; 
		}

		public virtual bool MouseOver(TileMap _map, ITileSetEditor_TileBrush _brush, GMRTileLayer _layer, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
		{
			if (_brush != null && _brush.Valid)
			{
				return true;
			}
			return false;
		}
		
		/// <summary>
		/// Fills a copy of the map and hands it back as a whole-map preview starting at (0, 0);
		/// tiles that cannot be edited keep their current value.
		/// </summary>
		public virtual void Preview(ref uint[,] _previewMap, ref ipoint _previewStart, ref Colour[,] _overlayMap, ref ipoint _overlayStart, ITileSetEditor_TileBrush _brush, GMRTileLayer _layer, TileMap _tiles, ipoint _maxdim, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
		{
			if (_coord != null && _brush != null && _brush.Valid)
			{
				int mapWidth = _tiles.Width;
				int mapHeight = _tiles.Height;
				
				if (ValidCoord(_coord, mapWidth, mapHeight) && _tiles.CanEdit(_coord.x, _coord.y))
				{
					int brushWidth = _brush.Width;
					int brushHeight = _brush.Height;
					
					// Reuses the shared array when its size matches and clones the tiles
					// otherwise, so the caller receives the same shared array each time.
					if (ms_previewMap.GetLength(0) != mapWidth || ms_previewMap.GetLength(1) != mapHeight)
					{
						ms_previewMap = (uint[,])_tiles.Tiles.Clone();
					}
					else
					{
						Array.Copy(_tiles.Tiles, ms_previewMap, mapWidth * mapHeight); 
					}
					
					ipoint source = new ipoint();
					_previewMap = ms_previewMap;
					_previewStart = new ipoint(0, 0);
					
					this.FillTiles(
						_coord,
						_tiles, _layer,
						(int _x, int _y) =>
						{
							if (_tiles.CanEdit(_x, _y))
							{
								source.x = (_x - _coord.x) % brushWidth;
								source.y = (_y - _coord.y) % brushHeight;
								if (source.x < 0) source.x = brushWidth + source.x;
								if (source.y < 0) source.y = brushHeight + source.y;
								ms_previewMap[_x, _y] = _brush.PreviewTile(source, ms_previewMap[_x, _y]);
							}
						}
					);
				}
			}
		}
		
		public virtual bool OneShotActivated(TileMap _map, ITileSetEditor_TileBrush _brush, GMRTileLayer _layer)
		{ return false; }
		
		public virtual bool KeyboardShortcutActivated(TileMap _map, ITileSetEditor_TileBrush _brush, GMRTileLayer _layer, ipoint _coord)
		{ return false; }
		
		protected bool ValidCoord(ipoint _coord, int _mapWidth, int _mapHeight)
		{
			return _coord.x >= 0 && _coord.x < _mapWidth && _coord.y >= 0 && _coord.y < _mapHeight; 
		}
		
		/// <summary>
		/// Marks and pushes a cell only when it holds the fill value and is unvisited, so each cell
		/// enters the stack at most once. The position is packed with x in the low 16 bits and y
		/// above them.
		/// </summary>
		[MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
		protected bool ProcessTile(uint _testvalue, int _xPos, int _yPos, Stack<int> _checkStack, byte[,] _usedTiles, uint[,] _map)
		{
			if (_map[_xPos, _yPos] == _testvalue && _usedTiles[_xPos, _yPos] == 0)
			{
				_usedTiles[_xPos, _yPos] = 1;
				_checkStack.Push(_xPos | (_yPos << 16));
				return true;
			}
			return false;
		}
		
		public delegate void FillAction(int _x, int _y);
		
		/// <summary>
		/// Calls _fillAction with map coordinates for every reached tile. When there is no layer
		/// and the start value is 0, it calls nothing if the region touches any map edge.
		/// </summary>
		protected void FillTiles(ipoint _start, TileMap _map, GMRTileLayer _layer, FillAction _fillAction)
		{
			int mapWidth = _map.Width;
			int mapHeight = _map.Height;
			
			// Half the tile count plus one only sets the initial capacity; the stack grows when
			// needed.
			Stack<int> checkStack = new Stack<int>((mapWidth * mapHeight >> 1) + 1);
			
			uint[,] maps = _map.Tiles;

			int expandedWidth = mapWidth + 2;
			int expandedHeight = mapHeight + 2;
			if (ms_expandedMap.GetLength(0) != expandedWidth || ms_expandedMap.GetLength(1) != expandedHeight)
			{
				ms_expandedMap = new uint[expandedWidth, expandedHeight];
			}
			
			if (ms_usedTiles.GetLength(0) != expandedWidth || ms_usedTiles.GetLength(1) != expandedHeight)
			{
				ms_usedTiles = new byte[expandedWidth, expandedHeight];
			}
			else
			{
				Array.Clear(ms_usedTiles, 0, expandedWidth * expandedHeight);
			}
			
			// The map is expanded with a border so no range checks are needed per tile tested.
			
			int yy, xx = 1;
			for (int loopX = 0; loopX < mapWidth; ++loopX)
			{
				yy = 1;
				for (int loopY = 0; loopY < mapHeight; ++loopY)
				{
					// Stores GetTileIndex of each tile one cell in from every side, so map (0, 0)
					// becomes expanded (1, 1); regions are matched on these values, not on raw
					// tile values.
					ms_expandedMap[xx, yy] = TileMap.GetTileIndex(maps[loopX, loopY]);
					++yy;
				}
				++xx;
			}
			
			int loop;
			for (loop = 0; loop < mapWidth + 2; ++loop)
			{
				// Border cells hold uint.MaxValue, which stops the flood at the edge as long as no
				// stored value equals it.
				ms_expandedMap[loop, 0] = uint.MaxValue;
				ms_expandedMap[loop, mapHeight + 1] = uint.MaxValue;
			}
			
			for (loop = 1; loop < mapHeight + 1; ++loop)
			{
				ms_expandedMap[0, loop] = uint.MaxValue;
				ms_expandedMap[mapWidth + 1, loop] = uint.MaxValue;
			}
			
			uint testvalue = ms_expandedMap[_start.x + 1, _start.y + 1];
			
			this.ProcessTile(testvalue, _start.x + 1, _start.y + 1, checkStack, ms_usedTiles, ms_expandedMap);
			int workX, workY;
			
			int data;
			while (checkStack.Count > 0)
			{
				data = checkStack.Pop();
				// Subtracting 1 makes the first test the left neighbour; the steps below then test
				// right, above and below.
				workX = (data & 0xffff) - 1;
				workY = data >> 16;
				
				// No point doing range checks any more since our map is now expanded with a border all
				// the way around to avoid going out of range.
				
				this.ProcessTile(testvalue, workX, workY, checkStack, ms_usedTiles, ms_expandedMap);
				
				workX += 2;
				this.ProcessTile(testvalue, workX, workY, checkStack, ms_usedTiles, ms_expandedMap);
				
				--workX;
				--workY;
				this.ProcessTile(testvalue, workX, workY, checkStack, ms_usedTiles, ms_expandedMap);
				
				workY += 2;
				this.ProcessTile(testvalue, workX, workY, checkStack, ms_usedTiles, ms_expandedMap);
			}

			int checkX, checkY;
			// A used cell in expanded row or column 1, mapWidth or mapHeight means the region
			// reaches the map edge, and the fill is abandoned.
			if (_layer == null && testvalue == 0)
			{
				for (checkX = 1; checkX <= mapWidth; checkX++)
				{
					if (ms_usedTiles[checkX, 1] > 0 || ms_usedTiles[checkX, mapHeight] > 0)
					{
						return;
					}
				}
				
				for (checkY = 1; checkY <= mapHeight; checkY++)
				{
					if (ms_usedTiles[1, checkY] > 0 || ms_usedTiles[mapWidth, checkY] > 0)
					{
						return;
					}
				}
			}
			
			
			xx = 1;
			for (int loopX = 0; loopX < mapWidth; ++loopX)
			{
				yy = 1;
				for (int loopY = 0; loopY < mapHeight; ++loopY)
				{
					// Expanded (xx, yy) corresponds to map (loopX, loopY).
					if (ms_usedTiles[xx, yy] > 0)
					{						
						_fillAction(loopX, loopY);
					}
					
					++yy;
				}
				
				++xx;
			}
		}
		
		/// <summary>
		/// These arrays are resized on demand to the map size plus a one-cell border and kept
		/// between fills; ms_usedTiles is cleared at the start of each fill.
		/// </summary>
		private static uint[,] ms_expandedMap = new uint[0, 0];
		private static byte[,] ms_usedTiles = new byte[0, 0];
		private static uint[,] ms_previewMap = new uint[0, 0];
	}

}
