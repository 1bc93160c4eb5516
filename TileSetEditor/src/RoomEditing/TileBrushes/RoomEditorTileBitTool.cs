/*
 * Implements one-shot tools that transform the selection and change a tile bit, with subclasses
 * supplying the bit choice, the extra mask, the brush transform and the undo name. ToolSelected
 * either transforms the current brush at once, when the active tool paints with a selected brush,
 * or records that it did not. m_editedBrush then decides whether a later OneShotActivated call
 * transforms the masked area on the map, or a keyboard shortcut changes the single tile under the
 * cursor.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using SolbeTec.GUI;

namespace SolbeTec.Plugins.TileSetEditor.RoomEditing.TileBrushes
{
	public abstract class RoomEditorTileBitTool
	{
		/// <summary>
		/// Set by ToolSelected when the owner's brush was already transformed; both map-editing
		/// paths then do nothing and return false.
		/// </summary>
		private bool m_editedBrush;
		private ITileSetEditor_TileEditingTool m_owner;

		protected abstract uint ExtraBitMask { get; }
		protected abstract string UndoActionName { get; }
		protected abstract TileBrush ManipulateBrush(TileBrush _brush);
		protected abstract uint BitValue(uint _paintValue);		
		
		public string ToolType
		{
			get { return "Transform"; }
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
			get { return true; }
		}
		
		public bool OneShot
		{
			get { return true; }
		}
		
		/// <summary>
		/// The transformed brush goes back through SelectBrush, so the painting tool stamps the
		/// flipped or mirrored version next.
		/// </summary>
		public void ToolSelected(ITileSetEditor_TileEditingTool _owner)
		{
			m_owner = _owner;
			TileBrush tempBrush = _owner.BrushSelection;
			m_editedBrush = (tempBrush != null && _owner.SelectedTileTool.UsesSelectedBrush);
			if (m_editedBrush)
			{
				_owner.SelectBrush(ManipulateBrush(tempBrush), false);
			}
		}
		
		public void ToolDeselected() { }

		public bool MouseDown(TileMap _map, ITileSetEditor_TileBrush _brush, GMRTileLayer _layer, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
		{
			return false;
		}

		public bool MouseUp(TileMap _map, ITileSetEditor_TileBrush _brush, GMRTileLayer _layer, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
		{
			return false;
		}

		public bool MouseOver(TileMap _map, ITileSetEditor_TileBrush _brush, GMRTileLayer _layer, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
		{
			return false;
		}

		/// <summary>
		/// Highlights only the cursor tile, and only when it lies inside _maxdim and is editable;
		/// otherwise the overlay references stay unchanged.
		/// </summary>
		public void Preview(ref uint[,] _previewMap, ref ipoint _previewStart, ref Colour[,] _overlayMap, ref ipoint _overlayStart, ITileSetEditor_TileBrush _brush, GMRTileLayer _layer, TileMap _tiles, ipoint _maxdim, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
		{
			if (_coord != null)
			{
				if (TileBrush.ValidTileCoord(_coord.x, _coord.y, _maxdim.x, _maxdim.y))
				{
					if (_tiles.CanEdit(_coord.x, _coord.y))
					{
						_overlayMap = new Colour[1, 1] { { (Colour)"#80ff8080" } };
						_overlayStart = _coord;
					}
				}
			}
		}
		
		/// <summary>
		/// Runs inside one undo action: the masked tiles are erased, the trimmed mask is
		/// transformed about its centre and painted back, and the brush is stored again as the mask
		/// selection.
		/// </summary>
		public bool OneShotActivated(TileMap _map, ITileSetEditor_TileBrush _brush, GMRTileLayer _layer)
		{
			bool handled = false;

			if (!m_editedBrush && _map.EditMask != null)
			{
				TileSetEditorModule.StartTileMapUndoAction(_map, UndoActionName ?? "Tile Editing", _layer == null ? _map : null);

				// LM-1076: We're selecting the mask so it can be transformed/etc. Once we're done, 
				//          clear the selection so the user does not become confused why their selection is still active.
				TileBrush mask = m_owner.MaskSelection;
				m_owner.MaskSelection = null;
				mask.UpdateSelectionFromMap(_map);

				int maskMinX, maskMinY;
				// ShrinkBrush trims the mask to its used bounds and reports where that box starts
				// on the map.
				mask.ShrinkBrush(out maskMinX, out maskMinY);
				int maskWidth = mask.Width;
				int maskHeight = mask.Height;

				mask.Erase(_map, maskMinX, maskMinY, 0, 0, maskWidth, maskHeight);
				// Turns the start into the box centre, e.g. start 4 and width 3 give 4 + 1 = 5;
				// subtracting the new half width below brings an unchanged width 3 back to 5 - 1 =
				// 4.
				maskMinX += (int)Math.Floor(maskWidth * 0.5f);
				maskMinY += (int)Math.Floor(maskHeight * 0.5f);

				mask = ManipulateBrush(mask);

				// LM-1082: If our transformed mask has a different size, try to keep it centered.
				maskWidth = mask.Width;
				maskHeight = mask.Height;
				maskMinX -= (int)Math.Floor(maskWidth * 0.5f);
				maskMinY -= (int)Math.Floor(maskHeight * 0.5f);

				// Use different destination/source origins when pasting near the edge of the map, to make sure we
				// create the mask at the right position.
				int destOffX = 0;
				int destOffY = 0;

				if (_layer == null)
				{
					_map.AdjustToZero(maskMinX, maskMinY, maskWidth, maskHeight);
					maskMinX = Math.Max(0, maskMinX);
					maskMinY = Math.Max(0, maskMinY);
				}
				else
				{
					// Clips to the map, e.g. a box at x = -2 with width 5 becomes x = 0 and width
					// 3, with offset 2 passed to Paint.
					if (maskMinX + maskWidth > _map.Width)
					{
						maskWidth = _map.Width - maskMinX;
					}

					if (maskMinY + maskHeight > _map.Height)
					{
						maskHeight = _map.Height - maskMinY;
					}

					if (maskMinX < 0)
					{
						destOffX -= maskMinX;
						maskWidth += maskMinX;
						maskMinX = 0;
					}

					if (maskMinY < 0)
					{
						destOffY -= maskMinY;
						maskHeight += maskMinY;
						maskMinY = 0;
					}
				}

				mask.Paint(_map, maskMinX, maskMinY, destOffX, destOffY, maskWidth, maskHeight);
				// The paint position passed here matches the offset ShrinkBrush removed, before
				// the brush is restored as the mask selection.
				mask.AddColumns(maskMinX);
				mask.AddRows(maskMinY);
				m_owner.MaskSelection = mask;

				TileSetEditorModule.EndTileMapUndoAction(_map);
				handled = true;
			}
			
			return handled;
		}
		
		/// <summary>
		/// Returns false without opening an undo action when _coord lies outside the map.
		/// </summary>
		public bool KeyboardShortcutActivated(TileMap _map, ITileSetEditor_TileBrush _brush, GMRTileLayer _layer, ipoint _coord)
		{
			bool handled = false;
			if (!m_editedBrush && _map.EditMask == null)
			{
				handled = _coord.x >= 0 && _coord.x < _map.Width && _coord.y >= 0 && _coord.y < _map.Height;
				if (handled)
				{
					TileSetEditorModule.StartTileMapUndoAction(_map, UndoActionName ?? "Tile Editing", _layer == null ? _map : null);
					_map[_coord.x, _coord.y] = PaintTile(_map[_coord.x, _coord.y]);
					TileSetEditorModule.EndTileMapUndoAction(_map);
				}
			}
			return handled;
		}

		/// <summary>
		/// Paints the subclass's bit when CheckBits reports it unset, and erases it otherwise;
		/// ExtraBitMask is always added to the mask.
		/// </summary>
		protected virtual uint PaintTile(uint _current)
		{
			uint bitValue = BitValue(_current);
			if (!TileMap.CheckBits(_current, bitValue))
			{				
				return TileBrush.PaintTile(_current, bitValue, ExtraBitMask | bitValue);
			}
			else
			{
				return TileBrush.EraseTile(_current, bitValue, ExtraBitMask | bitValue);
			}
		}
	}

}
