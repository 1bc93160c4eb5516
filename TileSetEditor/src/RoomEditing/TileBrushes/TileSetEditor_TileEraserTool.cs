/*
 * Erases a square of tiles, sized by the owner's brush size, under the cursor while the left
 * button is held or a key-triggered erase is active. The PaintingMap setter turns a whole stroke
 * into one undo action: the first erased tile opens it, and releasing the button, changing map or
 * deselecting closes it. MouseDown only records the undo context used when that action starts.
 */
using System;
using Core.CoreOS.Input;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using SolbeTec.GUI;

namespace SolbeTec.Plugins.TileSetEditor.RoomEditing.TileBrushes
{
	public class TileSetEditor_TileEraserTool : ITileSetEditor_TileTool
	{
		/// <summary>
		/// Keeps erasing without the mouse button; MouseOver clears it as soon as Left Control is
		/// no longer held.
		/// </summary>
		protected bool m_triggeredByKey;
		private TileMap m_undoContext;
		
		private ITileSetEditor_TileEditingTool m_editingTool;

		private TileMap m_paintingMap;
		/// <summary>
		/// Assigning the map that is already set does nothing, so repeated assignments during a
		/// drag keep the same undo action open; null ends it.
		/// </summary>
		protected TileMap PaintingMap
		{
			set
			{
				if (value != m_paintingMap)
				{
					if (m_paintingMap != null)
					{
						TileSetEditorModule.EndTileMapUndoAction(m_paintingMap);
					}
					m_paintingMap = value;
					if (m_paintingMap != null)
					{
						TileSetEditorModule.StartTileMapUndoAction(m_paintingMap, "Tile Erasing", m_undoContext);
					}
				}
			}
		}
		
		public eTileToolPriority Priority
		{
			get { return eTileToolPriority.High; }
		}
		
		public string ToolType
		{
			get { return "Painting"; }
		}
		
		public string ButtonStyle
		{
			get { return "room_tool_tile_eraser"; }
		}
		
		public string ButtonLayoutID
		{
			get { return "tile_eraser"; }
		}
		
		public bool RoomEditorOnly
		{
			get { return false; }
		}
		
		public bool IsDefaultBrushTool
		{
			get { return false; }
		}
		
		public bool UsesSelectedBrush
		{
			get { return false; }
		}

		public bool UsesSelectedBrushSize
		{
			get { return true; }
		}
		
		public bool DeselectToolOnEscape
		{
			get { return true; }
		}
		
		public bool OneShot
		{
			get { return false; }
		}
		
		public string HotkeyName
		{
			get { return "Select Erase Tool"; }
		}
		
		public void ToolSelected(ITileSetEditor_TileEditingTool _owner)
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
		
		public bool MouseDown(TileMap _map, ITileSetEditor_TileBrush _brush, GMRTileLayer _layer, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
		{
			m_undoContext = _layer == null ? _map : null;
			return false;
		}

		public bool MouseUp(TileMap _map, ITileSetEditor_TileBrush _brush, GMRTileLayer _layer, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
		{
			return false;
		}

		public bool MouseOver(TileMap _map, ITileSetEditor_TileBrush _brush, GMRTileLayer _layer, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
		{
			bool used = false;

			if (m_triggeredByKey && !KeyboardManager.IsKeyDown(Key.LeftControl))
			{
				m_triggeredByKey = false;
			}

			int width = _map.Width;
			int height = _map.Height;
			// Centres the square on the cursor: size 3 gives offset 1 and covers cursor - 1 to
			// cursor + 1, while size 4 gives offset 2 and covers cursor - 2 to cursor + 1.
			int brushSize = m_editingTool != null ? m_editingTool.BrushSize : 1;
			int offset = (int)Math.Floor(brushSize * 0.5);
			int x = _coord.x - offset;
			int y = _coord.y - offset;
			if ((_buttons & eMouseButtons.Left) != 0 || m_triggeredByKey)
			{
				for (int yy = y; yy < y + brushSize; ++yy)
				{
					for (int xx = x; xx < x + brushSize; ++xx)
					{
						if (TileBrush.ValidTileCoord(xx, yy, width, height))
						{
							used = true;
							PaintingMap = _map;
							_map[xx, yy] = 0;
						}
					}
				}
				// Reassigning Tiles to itself runs its setter before the change is announced; this
				// happens even when no tile fell inside the map.
				_map.Tiles = _map.Tiles;
				_map.Throw_Change("MouseOver");
			}
			else
			{
				PaintingMap = null;
			}
			
			// Reports the event as used when anything was erased or the square at least overlaps
			// the map.
			return used || ValidCoord(x, y, width, height, brushSize);
		}

		public void Preview(ref uint[,] _previewMap, ref ipoint _previewStart, ref Colour[,] _overlayMap, ref ipoint _overlayStart, ITileSetEditor_TileBrush _brush, GMRTileLayer _layer, TileMap _tiles, ipoint _maxdim, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
		{
			if (_coord != null)
			{
				if (TileBrush.ValidTileCoord(_coord.x, _coord.y, _maxdim.x, _maxdim.y))
				{
					if (_tiles.CanEdit(_coord.x, _coord.y))
					{
						int brushSize = m_editingTool != null ? m_editingTool.BrushSize : 1;
						_previewMap = new uint[brushSize, brushSize];
						_previewStart = (ipoint)_coord.Clone();
						// The preview is an all-zero square placed with the same centring offset
						// as MouseOver.
						int offset = (int)Math.Floor((float)(m_editingTool != null ? m_editingTool.BrushSize : 1) * 0.5f);
						_previewStart.x -= offset;
						_previewStart.y -= offset;
					}
				}
			}
		}
		
		public virtual bool OneShotActivated(TileMap _map, ITileSetEditor_TileBrush _brush, GMRTileLayer _layer)
		{ return false; }
		
		public bool KeyboardShortcutActivated(TileMap _map, ITileSetEditor_TileBrush _brush, GMRTileLayer _layer, ipoint _coord)
		{ return false; }
		
		/// <summary>
		/// True when a square of _brushSize starting at (_x, _y) overlaps the map, e.g. x = -2 with
		/// size 3 still reaches column 0.
		/// </summary>
		protected bool ValidCoord(int _x, int _y, int _mapWidth, int _mapHeight, int _brushSize)
		{
			return _x + _brushSize > 0 && _x < _mapWidth && _y + _brushSize > 0 && _y < _mapHeight; 
		}
	}

}
