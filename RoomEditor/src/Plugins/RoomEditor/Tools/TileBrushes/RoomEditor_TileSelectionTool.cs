/*
 * Selects a region of tiles on a tile map and publishes it as the owner's MaskSelection. While the
 * left button is held, MouseOver drags a rectangle out from the press point. The Add Selection and
 * Remove Selection hotkeys merge into or cut from the selection present at the press. A plain
 * click on a null layer outside macro mode instead flood-fills the 4-connected run of non-zero
 * tiles through GetMacroSelection. m_brush holds the selected cells and m_brushcoord their
 * top-left map cell. The tool keeps them in step with the owner's mask through UpdateSelection,
 * which ToolSelected subscribes to OnMaskSelected and ToolDeselected removes.
 */
using System;
using SolbeTec.Plugins.RoomEditor.TileEditing;
using SolbeTec.Resources;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Core.Utils;

namespace SolbeTec.Plugins.RoomEditor.Tools.TileBrushes
{
	public class RoomEditor_TileSelectionTool : IRoomEditor_TileTool
	{
		#region Member Variables

		protected IRoomEditor_TileEditingTool	m_owner			= null;

		/// <summary>
		/// m_origbrush and m_origbrushcoord snapshot the selection at the press, so each MouseOver
		/// rebuilds from that state instead of adding up changes from earlier moves.
		/// </summary>
		protected TileBrush						m_brush			= null;
		protected TileBrush						m_origbrush		= null;

		protected ipoint						m_brushcoord	= null;
		protected ipoint						m_origbrushcoord= null;

		protected ipoint						m_mousedowncoord= null;

		protected bool							m_isMacroSelectionMode = false;

		/// <summary>
		/// Scratch buffers for the flood fill, sized to the map plus a one-cell border; they exist
		/// only while GetMacroSelection runs.
		/// </summary>
		private byte[,]							m_usedTiles = null;
		private System.Collections.Generic.Stack<int> m_toCheckStack = null;

		private uint[,]							m_expandedMap = null;

		#endregion

		#region IRoomEditor_TileTool Implementation

		public IRoomEditor_TileTool.OnToolUseDelegate	OnBeginUse	{ get; set; }
		public IRoomEditor_TileTool.OnToolUseDelegate	OnEndUse	{ get; set; }

		public string KeyboardShortcut
		{
			get { return "Select Tile Selection Tool"; }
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
			get { return "room_tool_tile_select"; }
		}

		public string ButtonLayoutID
		{
			get { return "tile_select"; }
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
			get { return false; }
		}

		public bool DeselectToolOnEscape
		{
			get { return false; }
		}

		public bool OneShot
		{
			get { return false; }
		}
		
		public void ToolSelected( IRoomEditor_TileEditingTool _owner )
		{
			// When switching owners, the handler is removed from the old owner before subscribing
			// to the new one. The selection is then synced from the new owner's current mask.
			if (_owner != m_owner)
			{
				if (m_owner != null) ToolDeselected();
				m_owner = _owner;
				m_owner.OnMaskSelected.DoEveryTime(new MaskSelected(UpdateSelection));
				UpdateSelection(m_owner.MaskSelection);
			}
		}

		public void ToolDeselected()
		{
			m_brushcoord = null;
			m_brush = null;
			if (m_owner != null) m_owner.OnMaskSelected.Remove(new MaskSelected(UpdateSelection));
			m_owner = null;
		}

		public bool MouseDown(TileMap _map, IRoomEditor_TileBrush _brush, GMRTileLayer _layer, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
		{
			// A press on a different map than the one the mask belongs to discards the old
			// selection first.
			CheckTileMap(_map);

			if ((_buttons & eMouseButtons.Right) != 0)
			{
				ClearSelection();
			}

			OnBeginUse?.Invoke(this);
			return false;
		}

		public bool MouseUp(TileMap _map, IRoomEditor_TileBrush _brush, GMRTileLayer _layer, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
		{
			if (m_owner != null)
			if (!m_owner.MacroEditingModeActive)
			{
				// Outside macro mode, a release that leaves no valid selection also clears the
				// owner's brush by calling SelectBrush(null).
				if (m_brush == null || !m_brush.Valid)
				{
					m_owner.SelectBrush(null);
				}
			}

			OnEndUse?.Invoke(this);
			return false;
		}
		
		public bool MouseOver(TileMap _map, IRoomEditor_TileBrush _brush, GMRTileLayer _layer, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
		{
			// True unless the left button is held without the right one; releasing ends the drag
			// and drops the press snapshot.
			if ((_buttons & (eMouseButtons.Left | eMouseButtons.Right)) != eMouseButtons.Left)
			{
				m_mousedowncoord	= null;
				m_origbrush			= null;
				m_origbrushcoord	= null;
				return true;
			}

			CheckTileMap(_map);

			// Check for a click on a tileset or macro selection

			bool isclick = (_layer == null) && !m_owner.MacroEditingModeActive
					&& !Hotkey.IsPressed("Add Selection")
					&& !Hotkey.IsPressed("Remove Selection");			

			// The first move of a drag records the press cell and snapshots the selection as it
			// was then.
			if (m_mousedowncoord == null)
			{
				m_mousedowncoord	= _coord;
				m_origbrush			= (m_brush != null) ? new TileBrush(m_brush) : null;
				m_origbrushcoord	= (m_brushcoord != null) ? (ipoint)m_brushcoord.Clone() : null;
			}

			m_brush		= (m_origbrush != null) ? new TileBrush(m_origbrush) : null;
			m_brushcoord= (m_origbrushcoord != null) ? (ipoint)m_origbrushcoord.Clone() : null;

			TileBrush newbrush;

			if (!isclick)
			{
				// The rectangle spans the press cell and the current cell, clamped to the map; it
				// is null when the drag lies wholly off the map.
				irect rect = GetSelectionRect(_coord, m_mousedowncoord, new ipoint(_map.Width, _map.Height));
				if (rect != null)
				{
					// Check for subtracting from the brush

					bool removeselection = Hotkey.IsPressed("Remove Selection");

					// A plain drag, or Add with nothing selected yet, starts a new brush covering
					// exactly the rectangle.
					if (!removeselection && (!Hotkey.IsPressed("Add Selection") || m_brush == null))
					{
						m_brush = new TileBrush(rect.w, rect.h);
						m_brushcoord = new ipoint(rect.x, rect.y);
					}

					// Deal with multiple tiles

					if (m_brush != null)
					{
						for (int x = rect.left; x < rect.right; x++)
						{
							for (int y = rect.top; y < rect.bottom; y++)
							{
								// Offsets into the brush. When adding, they go negative where the
								// rectangle reaches left of or above the existing brush; the
								// origin is then moved by that amount and the index clamped to 0
								// for InheritTile.
								int tx = x - m_brushcoord.x;
								int ty = y - m_brushcoord.y;

								if (removeselection)
								{
									if (tx >= 0 && tx < m_brush.Width && ty >= 0 && ty < m_brush.Height)
									if (m_brush.IsTileUsed(tx, ty))
									{
										m_brush.ClearTile(tx, ty);
									}
								}
								else
								{
									m_brush[tx, ty] = _map[x, y];

									if (tx < 0)
									{
										m_brushcoord.x += tx;
										tx = 0;
									}
									if (ty < 0)
									{
										m_brushcoord.y += ty;
										ty = 0;
									}
									m_brush.InheritTile(tx, ty);
								}
							}
						}

						if (removeselection)
						{
							// Trims empty edges after a cut and moves the origin by the trimmed
							// amount; a brush with nothing left becomes null.
							m_brush.ShrinkBrush(out int shrinkx, out int shrinky);
							m_brushcoord.x += shrinkx;
							m_brushcoord.y += shrinky;

							if (!m_brush.Valid)
							{
								m_brush = null;
							}
						}
					}
				}

				newbrush = (m_brush != null) ? new TileBrush(m_brush) : null;

				if (newbrush != null)
				{
					// The published mask carries the origin as leading columns and rows, which
					// matches UpdateSelection placing any incoming mask at (0,0).
					if (m_brushcoord.x > 0) newbrush.AddColumns(m_brushcoord.x);
					if (m_brushcoord.y > 0) newbrush.AddRows(m_brushcoord.y);
				}
			}
			else
			{
				// Clicking on a cell that is already selected keeps the current fill, so holding
				// the button over it does not refill on every move.
				if (m_brush != null && m_brushcoord != null
					&& _coord.x - m_brushcoord.x >= 0 && _coord.x - m_brushcoord.x < m_brush.Width
					&& _coord.y - m_brushcoord.y >= 0 && _coord.y - m_brushcoord.y < m_brush.Height
					&& m_brush.IsTileUsed(_coord.x - m_brushcoord.x, _coord.y - m_brushcoord.y))
				{
					return true;
				}

				ClearSelection();

				// GetMacroSelection sets m_brushcoord itself, which the padding below uses before
				// the origin is reset to (0,0).
				m_brush			= GetMacroSelection(_coord, _map);
				newbrush		= m_brush;

				if (newbrush != null)
				{
					if (m_brushcoord.x > 0) newbrush.AddColumns(m_brushcoord.x);
					if (m_brushcoord.y > 0) newbrush.AddRows(m_brushcoord.y);
					m_brushcoord = new ipoint(0,0);
				}
			}

			// Don't trigger the brush editor

			m_owner.OnMaskSelected.Remove(new MaskSelected(UpdateSelection));
			// UpdateSelection is detached around this assignment, so if it raises OnMaskSelected
			// the tool's own m_brush and m_brushcoord are not replaced by the padded copy.
			m_owner.MaskSelection = newbrush;
			m_owner.OnMaskSelected.DoEveryTime(new MaskSelected(UpdateSelection));
						
			return true;
		}

		private void CheckTileMap(TileMap _map)
		{
			// The mask belongs to a single map, so switching maps clears it.
			if (m_owner.MaskSelectionTileMap != _map)
			{
				m_owner.MaskSelectionTileMap = _map;
				ClearSelection();
			}
		}

		public void ClearSelection()
		{
			m_mousedowncoord	= null;
			m_origbrush			= null;
			m_origbrushcoord	= null;

			m_brush				= null;
			m_brushcoord		= null;
			m_owner.MaskSelection = null;
		}

		public void Preview(ref uint[,] _previewMap, ref ipoint _previewStart, ref Colour[,] _overlayMap, ref ipoint _overlayStart, IRoomEditor_TileBrush _brush, GMRTileLayer _layer, TileMap _tiles, ipoint _maxdim, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
		{
			bool validcoord = (_coord != null) && TileBrush.ValidTileCoord(_coord.x, _coord.y, _maxdim.x, _maxdim.y);
			// The selection is drawn only on the map it was taken from.
			bool validbrush = m_brush != null && m_brushcoord != null && m_owner.MaskSelectionTileMap == _tiles;

			if (validbrush && validcoord)
			{
				// The overlay covers both the brush bounds and the cursor cell. Example: brush 2x2
				// at (4,4) and cursor (1,5) give start (1,4) and a 5x2 overlay.
				int left	= Math.Min(m_brushcoord.x, _coord.x);
				int top		= Math.Min(m_brushcoord.y, _coord.y);
				int right	= Math.Max(m_brushcoord.x + m_brush.Width, _coord.x + 1);
				int bottom	= Math.Max(m_brushcoord.y + m_brush.Height, _coord.y + 1);

				_overlayStart			= new ipoint(left, top);
				_overlayMap				= new Colour[right - left, bottom - top];
			}
			else if (validbrush)
			{
				_overlayStart			= m_brushcoord;
				_overlayMap				= new Colour[m_brush.Width, m_brush.Height];
			}
			else if (validcoord)
			{
				_overlayStart			= _coord;
				_overlayMap				= new Colour[1, 1];
			}

			if (validbrush)
			{
				for (int x = 0; x < m_brush.Width; x++)
				{
					for (int y = 0; y < m_brush.Height; y++)
					{
						if (m_brush.IsTileUsed(x, y))
						{
							int xx = x + m_brushcoord.x;
							int yy = y + m_brushcoord.y;

							// Selected cells outside the map bounds are skipped.
							if (xx >= 0 && yy >= 0 && xx < _maxdim.x && yy < _maxdim.y)
							{
								_overlayMap[xx - _overlayStart.x, yy - _overlayStart.y] = RoomEditorModule.RoomEditorSettings.TileSelectionColour;
							}
						}
					}
				}
			}

			if (validcoord)
			{
				// Painted after the selection, so the cursor cell shows the highlight colour even
				// when it is selected.
				_overlayMap[_coord.x - _overlayStart.x, _coord.y - _overlayStart.y] = RoomEditorModule.RoomEditorSettings.TileHighlightColour;
			}
		}

		public virtual bool OneShotActivated(TileMap _map, IRoomEditor_TileBrush _brush, GMRTileLayer _layer)
		{
			return false;
		}

		public bool KeyboardShortcutActivated(TileMap _map, IRoomEditor_TileBrush _brush, GMRTileLayer _layer, ipoint _coord)
		{
			return false;
		}

		#endregion

		#region Implementation

		protected irect GetSelectionRect(ipoint _a, ipoint _b, ipoint _maxdim)
		{
			int left = Math.Min(_a.x, _b.x);
			int right = Math.Max(_a.x, _b.x);

			// Null only when both x values are past the right edge or both are negative, and
			// likewise for y. Example: a=(5,2), b=(3,4) in a 10x10 map gives columns 3..5 and rows
			// 2..4, with right=6 and bottom=5 exclusive.
			if (left < _maxdim.x || right < _maxdim.x)
			{
				if (left >= 0 || right >= 0)
				{
					int top = Math.Min(_a.y, _b.y);
					int bottom = Math.Max(_a.y, _b.y);

					if (top < _maxdim.y || bottom < _maxdim.y)
					{
						if (top >= 0 || bottom >= 0)
						{
							left	= Math.Max(0, left);
							right	= Math.Min(_maxdim.x, right + 1);
							top		= Math.Max(0, top);
							bottom	= Math.Min(_maxdim.y, bottom + 1);

							return new irect(left, top, right, bottom);
						}
					}
				}
			}

			return null;
		}

		protected TileBrush GetMacroSelection(ipoint _start, TileMap _map)
		{
			// Check the tile

			int width = _map.Width;
			int height = _map.Height;
			if (_start.x < 0 || _start.x >= width || _start.y < 0 || _start.y >= height) return null;
			// A click outside the map or on an empty (zero) tile selects nothing.
			if (_map[_start.x, _start.y] == 0u) return null;

			m_toCheckStack = new System.Collections.Generic.Stack<int>(((width * height) >> 1) + 1);

			// Assign the tile

			uint[,] tmcoords = _map.Tiles;

			// The copy sits inside a border of zeros, one cell wide, so neighbours of edge cells
			// can be read without bounds checks; cell (x,y) of the map is (x+1,y+1) here.
			m_expandedMap = new uint[width + 2, height + 2];
			m_usedTiles = new byte[width + 2, height + 2];

			int xPos = 1;

			for (int x = 0; x < width; x++)
			{
				int yPos = 1;

				for (int y = 0; y < height; y++)
				{
					m_expandedMap[xPos, yPos] = tmcoords[x, y];
					
					yPos++;
				}

				xPos++;
			}

			// Process neighbouring tiles

			MacroSelection_ProcessTile(_start.x + 1, _start.y + 1);

			int minCX = _start.x + 1;
			int maxCX = _start.x + 1;

			int minCY = _start.y + 1;
			int maxCY = _start.y + 1;
			
			while (m_toCheckStack.Count > 0)
			{
				int packedCoord	= m_toCheckStack.Pop();
				
				// Coordinates are packed as x | y<<16. The -1 moves to the left neighbour first,
				// then +2 gives the right one and the steps after that give the cells above and
				// below. Each bound only needs checking in its own direction.
				int coordX		= (packedCoord & 65535) - 1;
				int coordY		= (packedCoord >> 16);

				if (MacroSelection_ProcessTile(coordX, coordY))
				{
					if (coordX < minCX) minCX = coordX;
				}

				coordX += 2;
				if (MacroSelection_ProcessTile(coordX, coordY))
				{
					if (coordX > maxCX) maxCX = coordX;
				}

				coordX--;
				coordY--;
				if (MacroSelection_ProcessTile(coordX, coordY))
				{
					if (coordY < minCY) minCY = coordY;
				}

				coordY += 2;
				if (MacroSelection_ProcessTile(coordX, coordY))
				{
					if (coordY > maxCY) maxCY = coordY;
				}

			}

			// Turns the inclusive maxima into exclusive ends. Example: a lone tile at map (3,4)
			// gives expanded min=max=(4,5), a 1x1 brush, and m_brushcoord (3,4) after the -1
			// below.
			maxCX++;
			maxCY++;

			// Create a new brush from used tiles

			int finalWidth	= maxCX - minCX;
			int finalHeight	= maxCY - minCY;

			TileBrush newbrush = new TileBrush(finalWidth, finalHeight);

			for (int yp = minCY, y = 0; y < finalHeight; y++)
			{
				for (int xp = minCX, x = 0; x < finalWidth; x++)
				{
					if (m_usedTiles[xp, yp] != 0)
					{
						newbrush[x, y] = m_expandedMap[xp, yp];
					}
					xp++;
				}
				yp++;
			}

			// Cleanup

			m_brushcoord = new ipoint(minCX - 1, minCY - 1);

			m_usedTiles = null;
			m_toCheckStack = null;
			m_expandedMap = null;

			return newbrush;
		}

		[System.Runtime.CompilerServices.MethodImpl( System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining )]
		protected bool MacroSelection_ProcessTile(int _xPos, int _yPos)
		{
			// A cell is queued at most once: it must be non-zero and not yet marked, and marking
			// it before the push stops revisits.
			if (m_expandedMap[_xPos, _yPos] > 0 && m_usedTiles[_xPos, _yPos] == 0)
			{
				m_usedTiles[_xPos, _yPos] = (byte)1;
				m_toCheckStack.Push(_xPos | (_yPos << 16));
				return true;
			}

			return false;
		}

		protected void UpdateSelection(TileBrush _selection)
		{
			// Incoming masks are taken as laid out from the map origin, so the origin is (0,0).
			m_brush = (_selection != null) ? new TileBrush(_selection) : null;
			m_brushcoord = (m_brush != null) ? new ipoint(0, 0) : null;
		}

		#endregion
	}
}
