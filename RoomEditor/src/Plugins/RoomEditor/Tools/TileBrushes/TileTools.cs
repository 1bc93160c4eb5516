/*
 * Tile-editing tools for room editor tile maps: a wrapper that paints or erases with the selected
 * brush, flip and mirror tools that toggle per-tile bits and reorder a brush or masked selection,
 * an eraser that clears a square under the cursor, and a flood fill that repeats the brush over a
 * connected region. The owning editor calls ToolSelected first, then the mouse handlers, Preview,
 * OneShotActivated or KeyboardShortcutActivated. Each map edit is wrapped in a
 * RoomEditorModule.StartTileMapUndoAction / EndTileMapUndoAction pair. The fill tool keeps static
 * buffers shared by all instances and reallocates them only when the map size changes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.Plugins.RoomEditor.TileEditing;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.RoomEditor.Tools.TileBrushes
{
	/// <summary>
	/// Wraps a TileBrush held in m_brush. Width, Height and Valid report 0 or false while no brush
	/// is held. PreviewTile, PaintMap and IsTileUsed dereference m_brush directly, so they need a
	/// brush set through UpdateBrush or BrushSelected first.
	/// </summary>
	public class RoomEditor_PaintBrush : IRoomEditor_TileBrush
	{
		protected TileBrush m_brush;

		public eTileToolPriority Priority
		{
			get
			{
				return eTileToolPriority.Max;
			}
		}

		public string KeyboardShortcut
		{
			get
			{
				return string.Empty;
			}
		}

		public string ButtonStyle
		{
			get
			{
				return "room_tool_tile_brush";
			}
		}

		public int Width
		{
			get
			{
				if (m_brush == null)
				{
					return 0;
				}
				return m_brush.Width;
			}
		}

		public int Height
		{
			get
			{
				if (m_brush == null)
				{
					return 0;
				}
				return m_brush.Height;
			}
		}

		public bool Valid
		{
			get
			{
				return m_brush != null && m_brush.Valid;
			}
		}

		/// <summary>
		/// The bound layer is ignored; only the brush reference is stored, exactly as in
		/// BrushSelected.
		/// </summary>
		public void UpdateBrush(TileBrush _displayselection, GMRLayer _boundlayer)
		{
			m_brush = _displayselection;
		}

		public void BrushSelected(TileBrush _displayselection, GMRLayer _boundlayer)
		{
			m_brush = _displayselection;
		}

		public void BrushDeselected()
		{
			m_brush = null;
		}

		/// <summary>
		/// Combines the brush cell at _source with the existing tile through TileBrush.PaintTile,
		/// limited by the brush Mask, and returns the result without writing to any map.
		/// </summary>
		public uint PreviewTile(ipoint _source, uint _current)
		{
			return TileBrush.PaintTile(_current, m_brush[_source.x, _source.y], m_brush.Mask);
		}

		/// <summary>
		/// The left button paints the _source rectangle of the brush at _dest; any other button
		/// combination erases that same rectangle. Callers that batch many cells pass _throwChange
		/// false and raise the change themselves.
		/// </summary>
		public void PaintMap(TileMap _map, ipoint _dest, irect _source, eMouseButtons _buttons, bool _throwChange = true)
		{
			if (_buttons.HasFlag(eMouseButtons.Left))
			{
				m_brush.Paint(_map, _dest.x, _dest.y, _source.x, _source.y, _source.w, _source.h, _throwChange);
			}
			else
			{
				m_brush.Erase(_map, _dest.x, _dest.y, _source.x, _source.y, _source.w, _source.h, _throwChange);
			}
		}

		public bool IsTileUsed(int _x, int _y)
		{
			return m_brush.IsTileUsed(_x, _y);
		}
	}

	/// <summary>
	/// Shared base for one-shot bit tools (flip and mirror). Subclasses supply the bit to toggle
	/// per tile, an extra mask and a brush rearrangement. The tool acts on the selected brush, on
	/// the masked selection, or on the single tile under the cursor.
	/// </summary>
	public abstract class RoomEditorTileBitTool
	{
		/// <summary>
		/// Set in ToolSelected when the selected brush was transformed. While it is true,
		/// OneShotActivated and KeyboardShortcutActivated leave the map unchanged.
		/// </summary>
		private bool m_editedBrush;

		private IRoomEditor_TileEditingTool m_owner;

		public string ToolType
		{
			get
			{
				return "Transform";
			}
		}

		public bool RoomEditorOnly
		{
			get
			{
				return false;
			}
		}

		public bool IsDefaultBrushTool
		{
			get
			{
				return false;
			}
		}

		public bool UsesSelectedBrush
		{
			get
			{
				return false;
			}
		}

		public bool UsesSelectedBrushSize
		{
			get
			{
				return false;
			}
		}

		public bool DeselectToolOnEscape
		{
			get
			{
				return true;
			}
		}

		public bool OneShot
		{
			get
			{
				return true;
			}
		}

		protected abstract uint ExtraBitMask { get; }
		protected abstract string UndoActionName { get; }

		/// <summary>
		/// If a brush selection exists and the owner's SelectedTileTool uses the selected brush,
		/// the brush is rearranged through ManipulateBrush and handed back through SelectBrush, so
		/// choosing this tool transforms the brush rather than the map.
		/// </summary>
		public void ToolSelected(IRoomEditor_TileEditingTool _owner)
		{
			m_owner = _owner;
			TileBrush brushSelection = _owner.BrushSelection;
			m_editedBrush = (brushSelection != null) && _owner.SelectedTileTool.UsesSelectedBrush;
			if (m_editedBrush)
			{
				_owner.SelectBrush(ManipulateBrush(brushSelection), false, null);
			}
		}

		public void ToolDeselected()
		{
		}

		public bool MouseDown(TileMap _map, IRoomEditor_TileBrush _brush, GMRTileLayer _layer, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
		{
			return false;
		}

		public bool MouseUp(TileMap _map, IRoomEditor_TileBrush _brush, GMRTileLayer _layer, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
		{
			return false;
		}

		public bool MouseOver(TileMap _map, IRoomEditor_TileBrush _brush, GMRTileLayer _layer, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
		{
			return false;
		}

		/// <summary>
		/// Highlights only the single tile under the cursor, and only when it lies inside _maxdim
		/// and the map allows editing there; otherwise the overlay outputs are left untouched.
		/// </summary>
		public void Preview(ref uint[,] _previewMap, ref ipoint _previewStart, ref Colour[,] _overlayMap, ref ipoint _overlayStart, IRoomEditor_TileBrush _brush, GMRTileLayer _layer, TileMap _tiles, ipoint _maxdim, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
		{
			if (_coord != null && TileBrush.ValidTileCoord(_coord.x, _coord.y, _maxdim.x, _maxdim.y) && _tiles.CanEdit(_coord.x, _coord.y))
			{
				_overlayMap = new Colour[1, 1] { { RoomEditorModule.RoomEditorSettings.TileHighlightColour } };
				_overlayStart = _coord;
			}
		}

		/// <summary>
		/// Acts only when the map has an EditMask and the brush was not edited on selection. The
		/// masked area is lifted out, transformed and pasted back centred on the same point, all
		/// inside one undo action. Returns true only in that case.
		/// </summary>
		public bool OneShotActivated(TileMap _map, IRoomEditor_TileBrush _brush, GMRTileLayer _layer)
		{
			bool result = false;
			if (!m_editedBrush && _map.EditMask != null)
			{
				RoomEditorModule.StartTileMapUndoAction(_map, UndoActionName ?? "Tile Editing", (_layer == null) ? _map : null);
				// The mask selection is detached during the operation and reassigned at the end,
				// after it has been re-read from the map and transformed.
				TileBrush tileBrush = m_owner.MaskSelection;
				m_owner.MaskSelection = null;
				tileBrush.UpdateSelectionFromMap(_map, _changeSelection: false, _importNumbers: false, _clearImportedNumbers: false, null);
				// ShrinkBrush returns the brush's start position in map coordinates, and that area
				// is erased before the transformed copy is pasted.
				tileBrush.ShrinkBrush(out var _startx, out var _starty);
				int width = tileBrush.Width;
				int height = tileBrush.Height;
				tileBrush.Erase(_map, _startx, _starty, 0, 0, width, height);
				// Keeps the centre fixed: a 4-wide selection at x 10 has centre 12; if the
				// transformed width is also 4, it is placed back at 12 - 2 = 10.
				_startx += (int)Math.Floor((float)width * 0.5f);
				_starty += (int)Math.Floor((float)height * 0.5f);
				tileBrush = ManipulateBrush(tileBrush);
				width = tileBrush.Width;
				height = tileBrush.Height;
				_startx -= (int)Math.Floor((float)width * 0.5f);
				_starty -= (int)Math.Floor((float)height * 0.5f);
				int sourceX = 0;
				int sourceY = 0;
				// With no layer the map is asked to grow through AdjustToZero, and the start is
				// clamped to zero.
				if (_layer == null)
				{
					new ipoint(Math.Min(0, _startx), Math.Min(0, _starty));
					_map.AdjustToZero(_startx, _starty, width, height);
					_startx = Math.Max(0, _startx);
					_starty = Math.Max(0, _starty);
				}
				else
				{
					// With a layer the map size is fixed, so the paste rectangle is clipped. A
					// negative start moves the brush read offset instead: start -2, width 5
					// becomes sourceX 2, width 3, start 0.
					if (_startx + width > _map.Width)
					{
						width = _map.Width - _startx;
					}
					if (_starty + height > _map.Height)
					{
						height = _map.Height - _starty;
					}
					if (_startx < 0)
					{
						sourceX -= _startx;
						width += _startx;
						_startx = 0;
					}
					if (_starty < 0)
					{
						sourceY -= _starty;
						height += _starty;
						_starty = 0;
					}
				}
				tileBrush.Paint(_map, _startx, _starty, sourceX, sourceY, width, height);
				// The brush receives the paste origin before it is stored back as the mask
				// selection.
				tileBrush.AddColumns(_startx);
				tileBrush.AddRows(_starty);
				m_owner.MaskSelection = tileBrush;
				RoomEditorModule.EndTileMapUndoAction(_map);
				result = true;
			}
			return result;
		}

		/// <summary>
		/// Used when there is no mask selection and the brush was not edited: toggles the tool's
		/// bit on the one tile at _coord in its own undo action. Returns whether _coord was inside
		/// the map.
		/// </summary>
		public bool KeyboardShortcutActivated(TileMap _map, IRoomEditor_TileBrush _brush, GMRTileLayer _layer, ipoint _coord)
		{
			bool inMap = false;
			if (!m_editedBrush && _map.EditMask == null)
			{
				inMap = _coord.x >= 0 && _coord.x < _map.Width && _coord.y >= 0 && _coord.y < _map.Height;
				if (inMap)
				{
					RoomEditorModule.StartTileMapUndoAction(_map, UndoActionName ?? "Tile Editing", (_layer == null) ? _map : null);
					_map[_coord.x, _coord.y] = PaintTile(_map[_coord.x, _coord.y]);
					RoomEditorModule.EndTileMapUndoAction(_map);
				}
			}
			return inMap;
		}

		/// <summary>
		/// If the bit chosen for this tile is already set, it is erased, otherwise it is painted.
		/// In both cases the operation is limited to ExtraBitMask plus that bit.
		/// </summary>
		protected virtual uint PaintTile(uint _current)
		{
			uint bitValue = BitValue(_current);
			if (TileMap.CheckBits(_current, bitValue))
			{
				return TileBrush.EraseTile(_current, bitValue, ExtraBitMask | bitValue);
			}
			return TileBrush.PaintTile(_current, bitValue, ExtraBitMask | bitValue);
		}

		/// <summary>
		/// Picks which bit to toggle for a given tile value; the flip and mirror tools choose
		/// between the same two constants in opposite order, depending on whether the tile is
		/// rotated.
		/// </summary>
		protected abstract uint BitValue(uint _paintValue);

		/// <summary>
		/// Returns a rearranged copy of the brush; subclasses also pass each used tile through
		/// PaintTile.
		/// </summary>
		protected abstract TileBrush ManipulateBrush(TileBrush _brush);
	}

	public class RoomEditor_TileFlipTool : RoomEditorTileBitTool, IRoomEditor_TileTool
	{
		protected override uint ExtraBitMask
		{
			get
			{
				return 2147483648u;
			}
		}

		protected override string UndoActionName
		{
			get
			{
				return "Flip Tiles";
			}
		}

		public string KeyboardShortcut
		{
			get
			{
				return "RoomEditor.SelectFlipTool";
			}
		}

		public eTileToolPriority Priority
		{
			get
			{
				return eTileToolPriority.High;
			}
		}

		public string ButtonStyle
		{
			get
			{
				return "room_tool_tile_flip";
			}
		}

		public string ButtonLayoutID
		{
			get
			{
				return "tile_flip";
			}
		}

		public IRoomEditor_TileTool.OnToolUseDelegate OnBeginUse { get; set; }

		public IRoomEditor_TileTool.OnToolUseDelegate OnEndUse { get; set; }

		/// <summary>
		/// Unrotated tiles get the first constant and rotated tiles the second; the mirror tool
		/// uses the reverse order.
		/// </summary>
		protected override uint BitValue(uint _tileValue)
		{
			if (!TileMap.IsTileRotated(_tileValue))
			{
				return 536870912u;
			}
			return 268435456u;
		}

		/// <summary>
		/// Builds a same-size brush with the rows reversed: with height 3, row 0 goes to row 2 and
		/// row 1 stays. Unused source cells are skipped, so they remain as a new TileBrush starts
		/// them.
		/// </summary>
		protected override TileBrush ManipulateBrush(TileBrush _brush)
		{
			int width = _brush.Width;
			int height = _brush.Height;
			TileBrush tileBrush = new TileBrush(width, height);
			int lastRow = height - 1;
			for (int i = 0; i < width; i++)
			{
				for (int j = 0; j < height; j++)
				{
					if (_brush.IsTileUsed(i, j))
					{
						tileBrush[i, lastRow - j] = PaintTile(_brush[i, j]);
					}
				}
			}
			return tileBrush;
		}
	}

	public class RoomEditor_TileMirrorTool : RoomEditorTileBitTool, IRoomEditor_TileTool
	{
		protected override uint ExtraBitMask
		{
			get
			{
				return 2147483648u;
			}
		}

		protected override string UndoActionName
		{
			get
			{
				return "Mirror Tiles";
			}
		}

		public string KeyboardShortcut
		{
			get
			{
				return "RoomEditor.SelectMirrorTool";
			}
		}

		public eTileToolPriority Priority
		{
			get
			{
				return eTileToolPriority.High;
			}
		}

		public string ButtonStyle
		{
			get
			{
				return "room_tool_tile_mirror";
			}
		}

		public string ButtonLayoutID
		{
			get
			{
				return "tile_mirror";
			}
		}

		public IRoomEditor_TileTool.OnToolUseDelegate OnBeginUse { get; set; }

		public IRoomEditor_TileTool.OnToolUseDelegate OnEndUse { get; set; }

		/// <summary>
		/// Reverses the flip tool's choice: unrotated tiles get the second constant and rotated
		/// tiles the first.
		/// </summary>
		protected override uint BitValue(uint _tileValue)
		{
			if (!TileMap.IsTileRotated(_tileValue))
			{
				return 268435456u;
			}
			return 536870912u;
		}

		/// <summary>
		/// Same as the flip tool but reverses columns: with width 4, column 0 goes to 3 and column
		/// 1 goes to 2, each used tile passing through PaintTile.
		/// </summary>
		protected override TileBrush ManipulateBrush(TileBrush _brush)
		{
			int width = _brush.Width;
			int height = _brush.Height;
			TileBrush tileBrush = new TileBrush(width, height);
			int lastColumn = width - 1;
			for (int i = 0; i < width; i++)
			{
				for (int j = 0; j < height; j++)
				{
					if (_brush.IsTileUsed(i, j))
					{
						tileBrush[lastColumn - i, j] = PaintTile(_brush[i, j]);
					}
				}
			}
			return tileBrush;
		}
	}

	public class RoomEditor_TileEraserTool : IRoomEditor_TileTool
	{
		/// <summary>
		/// While true, MouseOver erases without a mouse button; it is cleared on selection,
		/// deselection, and as soon as Space is no longer held.
		/// </summary>
		protected bool m_triggeredByKey;

		/// <summary>
		/// Set in MouseDown to the map when there is no layer, otherwise null, and passed as the
		/// context of each undo action the eraser opens.
		/// </summary>
		private TileMap m_undoContext;

		private IRoomEditor_TileEditingTool m_editingTool;

		/// <summary>
		/// The map whose undo action is currently open, or null when none is open.
		/// </summary>
		private TileMap m_paintingMap;

		public string KeyboardShortcut
		{
			get
			{
				return "RoomEditor.SelectEraseTool";
			}
		}

		/// <summary>
		/// Assigning a different map closes the open undo action and opens one for the new map,
		/// while reassigning the same map does nothing. This way a drag across many MouseOver calls
		/// forms a single undo step, and assigning null closes it.
		/// </summary>
		protected TileMap PaintingMap
		{
			set
			{
				if (value != m_paintingMap)
				{
					if (m_paintingMap != null)
					{
						RoomEditorModule.EndTileMapUndoAction(m_paintingMap);
					}
					m_paintingMap = value;
					if (m_paintingMap != null)
					{
						RoomEditorModule.StartTileMapUndoAction(m_paintingMap, "Tile Erasing", m_undoContext);
					}
				}
			}
		}

		public eTileToolPriority Priority
		{
			get
			{
				return eTileToolPriority.High;
			}
		}

		public string ToolType
		{
			get
			{
				return "Painting";
			}
		}

		public string ButtonStyle
		{
			get
			{
				return "room_tool_tile_eraser";
			}
		}

		public string ButtonLayoutID
		{
			get
			{
				return "tile_eraser";
			}
		}

		public bool RoomEditorOnly
		{
			get
			{
				return false;
			}
		}

		public bool IsDefaultBrushTool
		{
			get
			{
				return false;
			}
		}

		public bool UsesSelectedBrush
		{
			get
			{
				return false;
			}
		}

		public bool UsesSelectedBrushSize
		{
			get
			{
				return true;
			}
		}

		public bool DeselectToolOnEscape
		{
			get
			{
				return true;
			}
		}

		public bool OneShot
		{
			get
			{
				return false;
			}
		}

		public IRoomEditor_TileTool.OnToolUseDelegate OnBeginUse { get; set; }

		public IRoomEditor_TileTool.OnToolUseDelegate OnEndUse { get; set; }

		/// <summary>
		/// Clearing PaintingMap here and in ToolDeselected closes any undo action left open by an
		/// unfinished drag.
		/// </summary>
		public void ToolSelected(IRoomEditor_TileEditingTool _owner)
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

		public bool MouseDown(TileMap _map, IRoomEditor_TileBrush _brush, GMRTileLayer _layer, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
		{
			m_undoContext = ((_layer == null) ? _map : null);
			OnBeginUse?.Invoke(this);
			return false;
		}

		public bool MouseUp(TileMap _map, IRoomEditor_TileBrush _brush, GMRTileLayer _layer, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
		{
			OnEndUse?.Invoke(this);
			return false;
		}

		/// <summary>
		/// Erases a brushSize square centred on the cursor while the left button is down or
		/// key-triggered erasing is active. With size 3 at x 5 it covers 4 to 6; with size 4 it
		/// covers 3 to 6. Cells outside the map are skipped.
		/// </summary>
		public bool MouseOver(TileMap _map, IRoomEditor_TileBrush _brush, GMRTileLayer _layer, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
		{
			bool erased = false;
			if (m_triggeredByKey && !KeyboardManager.IsKeyDown(global::Core.CoreOS.Input.Key.Space))
			{
				m_triggeredByKey = false;
			}
			int width = _map.Width;
			int height = _map.Height;
			int brushSize = ((m_editingTool != null) ? m_editingTool.BrushSize : 1);
			int halfSize = (int)Math.Floor((double)brushSize * 0.5);
			int startX = _coord.x - halfSize;
			int startY = _coord.y - halfSize;
			if (_buttons.HasFlag(eMouseButtons.Left) || m_triggeredByKey)
			{
				for (int i = startX; i < startX + brushSize; i++)
				{
					for (int j = startY; j < startY + brushSize; j++)
					{
						if (TileBrush.ValidTileCoord(i, j, width, height))
						{
							erased = true;
							// The undo action opens only once a cell is actually cleared, so a
							// drag entirely off the map records nothing.
							PaintingMap = _map;
							_map[i, j] = 0u;
						}
					}
				}
				// Reassigns Tiles through its own setter and raises a change once per call, not
				// per cell.
				_map.Tiles = _map.Tiles;
				_map.Throw_Change("MouseOver");
			}
			else
			{
				// With no button held and no key trigger, any open undo action is closed.
				PaintingMap = null;
			}
			// Returns true after erasing; otherwise returns whether the brush square overlaps the
			// map at all.
			if (!erased)
			{
				return ValidCoord(startX, startY, width, height, brushSize);
			}
			return true;
		}

		/// <summary>
		/// Produces a zeroed brushSize square as preview, shifted back by half the size so it lines
		/// up with the square MouseOver erases.
		/// </summary>
		public void Preview(ref uint[,] _previewMap, ref ipoint _previewStart, ref Colour[,] _overlayMap, ref ipoint _overlayStart, IRoomEditor_TileBrush _brush, GMRTileLayer _layer, TileMap _tiles, ipoint _maxdim, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
		{
			if (_coord != null && TileBrush.ValidTileCoord(_coord.x, _coord.y, _maxdim.x, _maxdim.y) && _tiles.CanEdit(_coord.x, _coord.y))
			{
				int brushSize = ((m_editingTool != null) ? m_editingTool.BrushSize : 1);
				_previewMap = new uint[brushSize, brushSize];
				_previewStart = (ipoint)_coord.Clone();
				int halfSize = (int)Math.Floor((float)((m_editingTool != null) ? m_editingTool.BrushSize : 1) * 0.5);
				_previewStart.x -= halfSize;
				_previewStart.y -= halfSize;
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

		/// <summary>
		/// Overlap test for a square of side _brushSize starting at (_x, _y): x -2 with size 3
		/// still overlaps column 0, since -2 + 3 &gt; 0.
		/// </summary>
		protected bool ValidCoord(int _x, int _y, int _mapWidth, int _mapHeight, int _brushSize)
		{
			if (_x + _brushSize > 0 && _x < _mapWidth && _y + _brushSize > 0)
			{
				return _y < _mapHeight;
			}
			return false;
		}
	}

	/// <summary>
	/// Flood fill that repeats the selected brush over the connected region of tiles sharing the
	/// start tile's index. MouseDown applies it, and Preview shows the result on a copy of the map.
	/// </summary>
	public class RoomEditor_TileFillTool : IRoomEditor_TileTool
	{
		public delegate void FillAction(int _x, int _y);

		/// <summary>
		/// Name of the undo action opened by MouseDown; the constructor sets it to "Tile Fill".
		/// </summary>
		protected string m_UndoActionDescription;

		/// <summary>
		/// Static buffers reused by all instances; they are reallocated only when the map size
		/// differs from the last call.
		/// </summary>
		private static uint[,] ms_expandedMap = new uint[0, 0];

		private static byte[,] ms_usedTiles = new byte[0, 0];

		private static uint[,] ms_previewMap = new uint[0, 0];

		public string KeyboardShortcut
		{
			get
			{
				return "RoomEditor.SelectFillTool";
			}
		}

		public virtual eTileToolPriority Priority
		{
			get
			{
				return eTileToolPriority.High;
			}
		}

		public virtual string ToolType
		{
			get
			{
				return "Painting";
			}
		}

		public virtual string ButtonStyle
		{
			get
			{
				return "room_tool_tile_fill";
			}
		}

		public virtual string ButtonLayoutID
		{
			get
			{
				return "tile_fill";
			}
		}

		public virtual bool RoomEditorOnly
		{
			get
			{
				return false;
			}
		}

		public bool IsDefaultBrushTool
		{
			get
			{
				return true;
			}
		}

		public virtual bool UsesSelectedBrush
		{
			get
			{
				return true;
			}
		}

		public virtual bool UsesSelectedBrushSize
		{
			get
			{
				return false;
			}
		}

		public virtual bool DeselectToolOnEscape
		{
			get
			{
				return true;
			}
		}

		public virtual bool OneShot
		{
			get
			{
				return false;
			}
		}

		public IRoomEditor_TileTool.OnToolUseDelegate OnBeginUse { get; set; }

		public IRoomEditor_TileTool.OnToolUseDelegate OnEndUse { get; set; }

		public RoomEditor_TileFillTool()
		{
			m_UndoActionDescription = "Tile Fill";
		}

		public virtual void ToolSelected(IRoomEditor_TileEditingTool _owner)
		{
		}

		public void ToolDeselected()
		{
		}

		/// <summary>
		/// On a left press with a valid brush, fills from _coord inside one undo action and raises
		/// a single change afterwards. It returns true and fires OnBeginUse even when _coord lies
		/// outside the map, in which case nothing is painted.
		/// </summary>
		public virtual bool MouseDown(TileMap _map, IRoomEditor_TileBrush _brush, GMRTileLayer _layer, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
		{
			if (_buttons.HasFlag(eMouseButtons.Left) && _brush != null && _brush.Valid)
			{
				int width = _map.Width;
				int height = _map.Height;
				if (ValidCoord(_coord, width, height))
				{
					int brushWidth = _brush.Width;
					int brushHeight = _brush.Height;
					irect source = new irect(0, 0, 1, 1, _widthHeight: true);
					ipoint dest = new ipoint(0, 0);
					RoomEditorModule.StartTileMapUndoAction(_map, m_UndoActionDescription, (_layer == null) ? _map : null);
					FillTiles(_coord, _map, _layer, delegate(int _x, int _y)
					{
						dest.x = _x;
						dest.y = _y;
						// Tiles the brush anchored at the clicked cell. The modulo can be negative
						// left of or above it, so the brush size is added: clicked x 5, brush
						// width 3, cell x 3 gives -2 % 3 = -2, then 1.
						source.x = (dest.x - _coord.x) % brushWidth;
						source.y = (dest.y - _coord.y) % brushHeight;
						if (source.x < 0)
						{
							source.x += brushWidth;
						}
						if (source.y < 0)
						{
							source.y += brushHeight;
						}
						_brush.PaintMap(_map, dest, source, eMouseButtons.Left, _throwChange: false);
					});
					_map.Tiles = _map.Tiles;
					_map.Throw_Change("MouseDown");
					RoomEditorModule.EndTileMapUndoAction(_map);
				}
				OnBeginUse?.Invoke(this);
				return true;
			}
			return false;
		}

		public virtual bool MouseUp(TileMap _map, IRoomEditor_TileBrush _brush, GMRTileLayer _layer, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
		{
			OnEndUse?.Invoke(this);
			return false;
		}

		public virtual bool MouseOver(TileMap _map, IRoomEditor_TileBrush _brush, GMRTileLayer _layer, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
		{
			if (_brush != null && _brush.Valid)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Copies the map into the shared ms_previewMap and applies PreviewTile to every filled
		/// cell that can be edited. _previewMap is set to that shared array, so the next Preview
		/// call overwrites its contents.
		/// </summary>
		public virtual void Preview(ref uint[,] _previewMap, ref ipoint _previewStart, ref Colour[,] _overlayMap, ref ipoint _overlayStart, IRoomEditor_TileBrush _brush, GMRTileLayer _layer, TileMap _tiles, ipoint _maxdim, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
		{
			if (_coord != null && _brush != null && _brush.Valid)
			{
				int mapWidth = _tiles.Width;
				int mapHeight = _tiles.Height;
				if (ValidCoord(_coord, mapWidth, mapHeight) && _tiles.CanEdit(_coord.x, _coord.y))
				{
					int width = _brush.Width;
					int height = _brush.Height;
					if (ms_previewMap.GetLength(0) != mapWidth || ms_previewMap.GetLength(1) != mapHeight)
					{
						// On a size change the map array is cloned to get a buffer of the new
						// size; otherwise the existing buffer is overwritten in place.
						ms_previewMap = (uint[,])_tiles.Tiles.Clone();
					}
					else
					{
						Array.Copy(_tiles.Tiles, ms_previewMap, mapWidth * mapHeight);
					}
					ipoint source = new ipoint();
					_previewMap = ms_previewMap;
					_previewStart = new ipoint(0, 0);
					FillTiles(_coord, _tiles, _layer, delegate(int _x, int _y)
					{
						if (_tiles.CanEdit(_x, _y))
						{
							source.x = (_x - _coord.x) % width;
							source.y = (_y - _coord.y) % height;
							if (source.x < 0)
							{
								source.x = width + source.x;
							}
							if (source.y < 0)
							{
								source.y = height + source.y;
							}
							ms_previewMap[_x, _y] = _brush.PreviewTile(source, ms_previewMap[_x, _y]);
						}
					});
				}
			}
		}

		public virtual bool OneShotActivated(TileMap _map, IRoomEditor_TileBrush _brush, GMRTileLayer _layer)
		{
			return false;
		}

		public virtual bool KeyboardShortcutActivated(TileMap _map, IRoomEditor_TileBrush _brush, GMRTileLayer _layer, ipoint _coord)
		{
			return false;
		}

		/// <summary>
		/// Strict bounds test: both coordinates must lie in 0 to size - 1.
		/// </summary>
		protected bool ValidCoord(ipoint _coord, int _mapWidth, int _mapHeight)
		{
			if (_coord.x >= 0 && _coord.x < _mapWidth && _coord.y >= 0)
			{
				return _coord.y < _mapHeight;
			}
			return false;
		}

		/// <summary>
		/// Marks and pushes a cell if its value equals the fill value and it has not been visited.
		/// The position is packed with x in the low 16 bits and y shifted left by 16. Returns
		/// whether the cell was queued.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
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

		/// <summary>
		/// Runs an iterative four-way flood fill over a copy of the map surrounded by a one-cell
		/// border, then calls _fillAction once for each filled cell in map coordinates, in
		/// column-major order.
		/// </summary>
		protected void FillTiles(ipoint _start, TileMap _map, GMRTileLayer _layer, FillAction _fillAction)
		{
			int width = _map.Width;
			int height = _map.Height;
			// The stack starts with room for half the cells plus one.
			Stack<int> stack = new Stack<int>((width * height >> 1) + 1);
			uint[,] tiles = _map.Tiles;
			int expandedWidth = width + 2;
			int expandedHeight = height + 2;
			if (ms_expandedMap.GetLength(0) != expandedWidth || ms_expandedMap.GetLength(1) != expandedHeight)
			{
				ms_expandedMap = new uint[width + 2, height + 2];
			}
			if (ms_usedTiles.GetLength(0) != expandedWidth || ms_usedTiles.GetLength(1) != expandedHeight)
			{
				ms_usedTiles = new byte[width + 2, height + 2];
			}
			else
			{
				Array.Clear(ms_usedTiles, 0, expandedWidth * expandedHeight);
			}
			int expandedX = 1;
			for (int i = 0; i < width; i++)
			{
				int expandedY = 1;
				for (int j = 0; j < height; j++)
				{
					// Interior cells hold TileMap.GetTileIndex of each tile, so matching uses
					// those values rather than raw tile values. Map cell (i, j) sits at expanded
					// cell (i + 1, j + 1).
					ms_expandedMap[expandedX, expandedY] = TileMap.GetTileIndex(tiles[i, j]);
					expandedY++;
				}
				expandedX++;
			}
			// The border is set to uint.MaxValue so that, unless the fill value equals it,
			// neighbour checks from edge cells stop there without bounds tests.
			for (int k = 0; k < width + 2; k++)
			{
				ms_expandedMap[k, 0] = uint.MaxValue;
				ms_expandedMap[k, height + 1] = uint.MaxValue;
			}
			for (int l = 1; l < height + 1; l++)
			{
				ms_expandedMap[0, l] = uint.MaxValue;
				ms_expandedMap[width + 1, l] = uint.MaxValue;
			}
			uint testvalue = ms_expandedMap[_start.x + 1, _start.y + 1];
			ProcessTile(testvalue, _start.x + 1, _start.y + 1, stack, ms_usedTiles, ms_expandedMap);
			while (stack.Count > 0)
			{
				// Each popped cell pushes its left, right, upper and lower neighbours in turn: the
				// x offsets -1 then +1, then y offsets -1 then +1 around the unpacked cell.
				int packed = stack.Pop();
				int checkX = (packed & 0xFFFF) - 1;
				int checkY = packed >> 16;
				ProcessTile(testvalue, checkX, checkY, stack, ms_usedTiles, ms_expandedMap);
				checkX += 2;
				ProcessTile(testvalue, checkX, checkY, stack, ms_usedTiles, ms_expandedMap);
				checkX--;
				checkY--;
				ProcessTile(testvalue, checkX, checkY, stack, ms_usedTiles, ms_expandedMap);
				checkY += 2;
				ProcessTile(testvalue, checkX, checkY, stack, ms_usedTiles, ms_expandedMap);
			}
			// For a map with no layer, a fill of index 0 whose region reaches any edge row or
			// column returns without calling _fillAction, so nothing is filled.
			if (_layer == null && testvalue == 0)
			{
				for (int m = 1; m <= width; m++)
				{
					if (ms_usedTiles[m, 1] > 0 || ms_usedTiles[m, height] > 0)
					{
						return;
					}
				}
				for (int n = 1; n <= height; n++)
				{
					if (ms_usedTiles[1, n] > 0 || ms_usedTiles[width, n] > 0)
					{
						return;
					}
				}
			}
			// Only cells marked during the flood are passed on, converted back from expanded
			// coordinates by subtracting one.
			expandedX = 1;
			for (int tileX = 0; tileX < width; tileX++)
			{
				int expandedY = 1;
				for (int tileY = 0; tileY < height; tileY++)
				{
					if (ms_usedTiles[expandedX, expandedY] > 0)
					{
						_fillAction(tileX, tileY);
					}
					expandedY++;
				}
				expandedX++;
			}
		}
	}
}
