using System;
using SolbeTec.Core.Utils;
using SolbeTec.Plugins.RoomEditor.TileEditing;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.RoomEditor.Tools.TileBrushes
{
	/// <summary>
	/// Paints the brush along the mouse path, or erases with a one-tile brush when the right button
	/// is held and no valid brush is selected. Each stretch of painting on one map is a single undo
	/// action.
	/// </summary>
	public class RoomEditor_TilePenTool : IRoomEditor_TileTool
	{
		/// <summary>
		/// Shortcut string for the action to use this Tool.
		/// </summary>
		public virtual string KeyboardShortcut
		{
			get { return "RoomEditor.SelectPaintbrushTool"; }
		}

		/// <summary>
		/// Reference to the map we're currently painting on.
		/// (should be the same as _map: used for defered MouseUp events).
		/// </summary>
		protected virtual TileMap PaintingMap
		{
			// Changing the map closes the undo action on the old map before opening one on the new
			// map, so a stroke never records into two maps. Setting the same map again does
			// nothing, so repeated mouse moves extend one undo action.
			set
			{
				if (value != m_paintingMap)
				{
					if (m_paintingMap != null && m_paintingMap != null)
						RoomEditorModule.EndTileMapUndoAction(m_paintingMap);
					m_paintingMap = value;
					// GridAdjust sums how far the map grew to the left and top during this stroke,
					// so it starts again from zero with each new painting map.
					GridAdjust = new ipoint();
					if (m_paintingMap != null)
						RoomEditorModule.StartTileMapUndoAction(m_paintingMap, m_UndoActionDescription, m_undoContext);
				}
			}
		}

		/// <summary>
		/// Get the priority of this tool.
		/// </summary>
		public virtual eTileToolPriority Priority
		{
			get { return eTileToolPriority.Max; }
		}

		/// <summary>
		/// The Tool type.
		/// </summary>
		public virtual string ToolType
		{
			get { return "Painting"; }
		}

		/// <summary>
		/// Get the Tool's Button's style colour.
		/// </summary>
		public virtual string ButtonStyle
		{
			get { return "room_tool_tile_pen"; }
		}

		/// <summary>
		/// Gets the ID for the button layout, which a Tool must have if it is to be used in the Editor toolbar.
		/// </summary>
		public virtual string ButtonLayoutID
		{
			get { return "tile_pen"; }
		}

		/// <summary>
		/// Whether this tool is only available inside the Room Editor.
		/// </summary>
		public virtual bool RoomEditorOnly
		{
			get { return false; }
		}

		/// <summary>
		/// True if tool is the default brush Tool.
		/// </summary>
		public virtual bool IsDefaultBrushTool
		{
			get { return true; }
		}

		/// <summary>
		/// Whether this tool uses the brush from the Layer.
		/// </summary>
		public virtual bool UsesSelectedBrush
		{
			get { return true; }
		}

		/// <summary>
		/// Whether this tool uses the brush size from the Layer.
		/// </summary>
		public virtual bool UsesSelectedBrushSize
		{
			get { return true; }
		}

		/// <summary>
		/// Whether the tool is deselected when Escape is pressed.
		/// </summary>
		public virtual bool DeselectToolOnEscape
		{
			get { return false; }
		}

		/// <summary>
		/// Whether this tool acts once when selected rather than being used with the mouse.
		/// </summary>
		public virtual bool OneShot
		{
			get { return false; }
		}

		/// <summary>
		/// The Tool has been selected.
		/// </summary>
		/// <param name="_owner">The Tile Editing Tool which owns this Tool.</param>
		public virtual void ToolSelected(IRoomEditor_TileEditingTool _owner)
		{
			m_owner = _owner;
			m_mouseDownPos = null;
			m_lastPaintPos = null;
			PaintingMap = null;
			m_undoContext = null;
		}

		/// <summary>
		/// The Tool has been deselected.
		/// </summary>
		public void ToolDeselected()
		{
			m_mouseDownPos = null;
			m_lastPaintPos = null;
			PaintingMap = null;
			m_undoContext = null;
		}

		/// <summary>
		/// The mouse has been pressed down.
		/// </summary>
		/// <param name="_map">The map being edited.</param>
		/// <param name="_brush">The brush to paint with (brush post edit since it's preview info will already have been applied).</param>
		/// <param name="_layer">The tile layer we're editing within.</param>
		/// <param name="_coord">The point the mouse was pressed at.</param>
		/// <param name="_buttons">Which mouse buttons have been pressed.</param>
		/// <param name="_tileset">The tileset.</param>
		/// <returns>Whether the tiles should be refreshed.</returns>
		public virtual bool MouseDown(TileMap _map, IRoomEditor_TileBrush _brush, GMRTileLayer _layer, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
		{
			// A null layer means painting straight into a map. The map then becomes the undo
			// context, and the next StartTileMapUndoAction call receives it.
			m_undoContext = _layer == null ? _map : null;
			OnBeginUse?.Invoke(this);
			return false;
		}

		/// <summary>
		/// The mouse has been released.
		/// </summary>
		/// <param name="_map">The map being edited.</param>
		/// <param name="_brush">The brush to paint with (brush post edit since it's preview info will already have been applied).</param>
		/// <param name="_layer">The tile layer we're editing within.</param>
		/// <param name="_tileset">The tileset.</param>
		/// <param name="_coord">The point the mouse was released at.</param>
		/// <param name="_buttons">Which mouse buttons have been pressed.</param>
		/// <returns>Whether the tiles should be refreshed.</returns>
		public virtual bool MouseUp(TileMap _map, IRoomEditor_TileBrush _brush, GMRTileLayer _layer, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
		{
			OnEndUse?.Invoke(this);
			return false;
		}

		/// <summary>
		/// The mouse has been moved over a point in the editing grid.
		/// </summary>
		/// <param name="_brush">The brush to paint with.</param>
		/// <param name="_layer">The tile layer we're editing within.</param>
		/// <param name="_map">The map being edited.</param>
		/// <param name="_coord">The point the mouse is over.</param>
		/// <param name="_buttons">Which mouse buttons have been pressed.</param>
		/// <param name="_tileset">The tileset.</param>
		/// <returns>Whether the tiles should be refreshed.</returns>
		public virtual bool MouseOver(TileMap _map, IRoomEditor_TileBrush _brush, GMRTileLayer _layer, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
		{
			if (_brush != null)
			{
				bool paint = _buttons.HasFlag(eMouseButtons.Left);
				// If both buttons are held, the left button wins and the stroke paints.
				bool erase = !paint && _buttons.HasFlag(eMouseButtons.Right);
				if (erase && !_brush.Valid)
				{
					// The erase brush is selected only for this move and is dropped again before
					// the method returns, so the user's empty brush stays empty between moves.
					_brush.BrushSelected(m_eraseBrush, _layer);
					m_eraseBrushUsed = true;
				}
				int brushWidth = _brush.Width;
				int brushHeight = _brush.Height;
				if (_brush.Valid && (paint | erase))
				{
					ipoint coord = ConvertCoord(_coord, paint, brushWidth, brushHeight);
					// The first painted cell of a stroke becomes the anchor. ConvertCoord snaps
					// later positions to whole brush steps from this anchor.
					m_mouseDownPos = m_mouseDownPos ?? (ipoint)coord.Clone();
					// Repeated moves inside the same snapped cell are ignored. Without this check,
					// every mouse move would repaint the same spot.
					if (m_lastPaintPos == null || !coord.Equals(m_lastPaintPos))
					{
						bool validPaintCoords = ValidCoord(coord, _map.Width, _map.Height, brushWidth, brushHeight);
						// With a layer or an edit mask the map has a fixed size. The brush is
						// clipped to the map and never grows it.
						if (_layer != null || _map.EditMask != null)
						{
							if (validPaintCoords)
							{
								PaintingMap = _map;
								// These are the number of brush columns and rows that lie off the
								// map's left and top edges, and so are skipped. For example,
								// coord.x = -2 with a 5-wide brush on a 10-wide map gives bounds x
								// 2..5, painted at map x 0.
								int xRightMostOff = Math.Max(0, -coord.x);
								int yBottomMostOff = Math.Max(0, -coord.y);
								ipoint pos = new ipoint(Math.Max(0, coord.x), Math.Max(0, coord.y));
								irect bounds = new irect(xRightMostOff, yBottomMostOff,
									Math.Min(brushWidth - xRightMostOff, _map.Width - pos.x),
									Math.Min(brushHeight - yBottomMostOff, _map.Height - pos.y), true);
								_brush.PaintMap(_map, pos, bounds, _buttons, true);
								m_lastPaintPos = coord;
							}
							else
								m_lastPaintPos = null;
						}
						else if (paint | validPaintCoords)
						{
							PaintingMap = _map;

							// if map isn't big enough to BOTH
							// 1) Have the point at 0
							// 2) Have topLeftmost point of the current mouse-pos+brush at 0
							// resize to fit those limits

							if (paint)
							{
								// A negative coord means the map is about to grow left or up by
								// that amount, so the stroke's total shift is recorded here before
								// AdjustToZero moves the tiles.
								GridAdjust.x += Math.Min(coord.x, 0);
								GridAdjust.y += Math.Min(coord.y, 0);

								_map.AdjustToZero(coord.x, coord.y, brushWidth, brushHeight);
							}

							ipoint pos = new ipoint(Math.Max(0, coord.x), Math.Max(0, coord.y));
							irect bounds = new irect(0, 0,
								Math.Min(brushWidth, _map.Width - pos.x),
								Math.Min(brushHeight, _map.Height - pos.y), true);

							// if we're erasing, rightmost/bottomost positioning differs
							if (erase)
								bounds = new irect(Math.Max(bounds.left, (int)(brushWidth * 0.5f) - _coord.x), Math.Max(bounds.top, (int)(brushHeight * 0.5f) - _coord.y),
									bounds.right, bounds.bottom, false);

							_brush.PaintMap(_map, pos, bounds, _buttons, true);
							// After growing, the stored positions are the clamped map position, so
							// the anchor lines up with the map's new origin.
							m_lastPaintPos = pos;
							m_mouseDownPos = pos;
						}
						else
							m_lastPaintPos = null;
						// Drop the temporary erase brush on every path that selected it, including
						// the no-change path below.
						if (m_eraseBrushUsed)
							DeselectEraseBrush(_brush);
					}
					else
					{
						if (m_eraseBrushUsed)
							DeselectEraseBrush(_brush);
						return false;
					}
				}
				else
				{
					// With no button held, or no usable brush, the stroke ends. Clearing
					// PaintingMap closes its undo action.
					PaintingMap = null;
					m_mouseDownPos = null;
					m_lastPaintPos = null;
				}
			}
			else
			{
				PaintingMap = null;
				m_mouseDownPos = null;
				m_lastPaintPos = null;
				return false;
			}
			return true;
		}

		/// <summary>
		/// Build the preview of what the brush would paint at the current mouse position.
		/// </summary>
		/// <param name="_previewMap">The map post-insert preview - intended to be drawn over the top of the map..</param>
		/// <param name="_previewStart">The start position of the overlay map.</param>
		/// <param name="_overlayMap">If we need to use the preview map to do our own drawing, we can use an overlay (which will acts exactly as though we'd made an edit) rather than having to modify the main map.</param>
		/// <param name="_overlayStart">The position at which we insert our overlay.</param>
		/// <param name="_brush">The brush to paint with.</param>
		/// <param name="_layer">The tile layer we're editing in.</param>
		/// <param name="_tiles">The tile map being edited.</param>
		/// <param name="_maxdim">The maximum size we can use for the preview array.</param>
		/// <param name="_tileset">The tileset to draw with.</param>
		/// <param name="_coord">The current mouse over point (or null).</param>
		/// <param name="_buttons">Which mouse buttons are pressed.</param>
		public virtual void Preview(ref uint[,] _previewMap, ref ipoint _previewStart, ref Colour[,] _overlayMap, ref ipoint _overlayStart, IRoomEditor_TileBrush _brush, GMRTileLayer _layer, TileMap _tiles, ipoint _maxdim, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
		{
			// Only the hover preview is drawn. While the left button is held, the painted tiles
			// are already on the map.
			if (_coord != null && _brush != null && _brush.Valid && !_buttons.HasFlag(eMouseButtons.Left))
			{
				int brushWidth = _brush.Width;
				int brushHeight = _brush.Height;
				_previewMap = new uint[brushWidth, brushHeight];
				_previewStart = ConvertCoord(_coord, _buttons.HasFlag(eMouseButtons.Left), brushWidth, brushHeight);

				for (int x = 0; x < brushWidth; x++)
					for (int y = 0; y < brushHeight; y++)
					{
						int xx = x + _previewStart.x, yy = y + _previewStart.y;

						// Cells outside _maxdim read as tile 0 rather than indexing off the map.
						uint tile = (uint)(xx >= 0 && yy >= 0 && xx < _maxdim.x && yy < _maxdim.y ? _tiles[xx, yy] : 0);
						if (_brush.IsTileUsed(x, y) && _tiles.CanEdit(xx, yy))
							_previewMap[x, y] = _brush.PreviewTile(new ipoint(x, y), tile);
						else
							_previewMap[x, y] = tile;
					}
			}
		}

		/// <summary>
		/// The tool has been activated as a one-shot action.
		/// </summary>
		/// <param name="_map">The map being edited.</param>
		/// <param name="_brush">The brush to paint with.</param>
		/// <param name="_layer">The tile layer we're editing within.</param>
		/// <returns>Whether anything was done.</returns>
		public virtual bool OneShotActivated(TileMap _map, IRoomEditor_TileBrush _brush, GMRTileLayer _layer)
		{
			return false;
		}

		/// <summary>
		/// Handle a keyboard short-cut on the tool-bar.
		/// </summary>
		/// <param name="_map">The map being edited.</param>
		/// <param name="_brush">The brush to paint with (brush post edit since it's preview info will already have been applied).</param>
		/// <param name="_layer">The tile layer we're editing within.</param>
		/// <param name="_coord">The point the mouse was pressed at.</param>
		/// <returns>Whether the Map needs updating.</returns>
		public virtual bool KeyboardShortcutActivated(TileMap _map, IRoomEditor_TileBrush _brush, GMRTileLayer _layer, ipoint _coord)
		{
			return false;
		}

		/// <summary>
		/// Check if a mouse coordinate is valid.
		/// </summary>
		/// <param name="_coord">The mouse coordinate.</param>
		/// <param name="_mapWidth">The width of the tile map being edited.</param>
		/// <param name="_mapHeight">The height of the tile map being edited.</param>
		/// <param name="_brushWidth">The width of the brush being painted with.</param>
		/// <param name="_brushHeight">The height of the brush being painted with.</param>
		/// <returns>Whether the coordinate is valid.</returns>
		protected bool ValidCoord(ipoint _coord, int _mapWidth, int _mapHeight, int _brushWidth, int _brushHeight)
		{
			// True when the brush rectangle placed at _coord overlaps the map by at least one
			// tile.
			return _coord.x + _brushWidth > 0 && _coord.x < _mapWidth && _coord.y + _brushHeight > 0 && _coord.y < _mapHeight;
		}

		/// <summary>
		/// Convert a mouse coordinate to a tile-map coordinate.
		/// </summary>
		/// <param name="_coord">The mouse coordinate to convert.</param>
		/// <param name="_paint">Whether we're painting instead of erasing.</param>
		/// <param name="_brushWidth">The width of the brush being painted with.</param>
		/// <param name="_brushHeight">The height of the brush being painted with.</param>
		/// <returns>The tile-map coordinate.</returns>
		protected ipoint ConvertCoord(ipoint _coord, bool _paint, int _brushWidth, int _brushHeight)
		{
			ipoint ret = (ipoint)_coord.Clone();
			// Hovering or erasing centres the brush on the mouse. A 3-wide brush at x = 10 starts
			// at x 9.
			if (m_mouseDownPos == null || !_paint)
			{
				ret.x -= (int)Math.Floor((float)_brushWidth * 0.5);
				ret.y -= (int)Math.Floor((float)_brushHeight * 0.5);
			}
			else if (_paint)
			{
				// While painting, the position snaps back to the nearest whole brush step from the
				// anchor. The modulo is made non-negative so that dragging left or up also snaps
				// toward lower coordinates. For example, anchor 4 with width 3 maps x = 2 to 1.
				int xOff = (ret.x - m_mouseDownPos.x) % _brushWidth;
				int yOff = (ret.y - m_mouseDownPos.y) % _brushHeight;
				if (xOff < 0)
					xOff += _brushWidth;
				if (yOff < 0)
					yOff += _brushHeight;
				ret.x -= xOff;
				ret.y -= yOff;
			}
			return ret;
		}

		/// <summary>
		/// Deselect the eraser brush (used for painting with blank tiles).
		/// </summary>
		/// <param name="_brush">The brush to deselect the eraser from.</param>
		protected void DeselectEraseBrush(IRoomEditor_TileBrush _brush)
		{
			_brush.BrushDeselected();
			m_eraseBrushUsed = false;
		}

		protected ipoint GridAdjust = new ipoint();

		protected IRoomEditor_TileEditingTool m_owner = null;
		protected ipoint m_mouseDownPos = null;
		protected ipoint m_lastPaintPos = null;
		private TileBrush m_eraseBrush = null;
		private bool m_eraseBrushUsed = false;
		protected TileMap m_undoContext = null;
		protected string m_UndoActionDescription;
		/// <summary>
		/// Reference to the map we're currently painting on.
		/// (should be the same as _map: used for defered MouseUp events).
		/// </summary>
		private TileMap m_paintingMap = null;

		public RoomEditor_TilePenTool()
		{
			// A one-tile brush holding tile value 1, used for right-button erasing.
			m_eraseBrush = new TileBrush(1, 1);
			m_eraseBrush[0, 0] = 1;

			m_UndoActionDescription = "Tile Painting";
		}

		/// <summary>
		/// Invoked when use of the tool begins.
		/// </summary>
		public IRoomEditor_TileTool.OnToolUseDelegate OnBeginUse { get; set; }

		/// <summary>
		/// Invoked when use of the tool ends.
		/// </summary>
		public IRoomEditor_TileTool.OnToolUseDelegate OnEndUse { get; set; }

	}// RoomEditor_TilePenTool
}
