/*
 * Adapts a selected TileBrush to the brush interface that the painting tools call. It keeps the
 * brush handed over on selection or update, reports zero size when none is held, and forwards
 * previewing and painting to it.
 */
using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using SolbeTec.GUI;
using Core.CoreOS.Input;

namespace SolbeTec.Plugins.TileSetEditor.RoomEditing.TileBrushes
{
	public class TileSetEditor_PaintBrush : ITileSetEditor_TileBrush
	{
		protected TileBrush             m_brush;
		
		public eTileToolPriority Priority
		{
			get { return eTileToolPriority.Max; }
		}
		
		public string ButtonStyle
		{
			get { return "room_tool_tile_brush"; }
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
			get { return m_brush != null && m_brush.Valid; }
		}
		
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
		/// Combines the brush tile at _source with the current value using the brush's Mask; like
		/// PaintMap and IsTileUsed, it expects a brush to be held.
		/// </summary>
		public uint PreviewTile(ipoint _source, uint _current)
		{
			return TileBrush.PaintTile(_current, m_brush[_source.x, _source.y], m_brush.Mask);
		}
	
		/// <summary>
		/// Any button combination without the left button erases instead of painting. _throwChange
		/// is passed through so callers such as the fill tool can announce the change once
		/// afterwards.
		/// </summary>
		public void PaintMap(TileMap _map, ipoint _dest, irect _source, eMouseButtons _buttons, bool _throwChange = true)
		{
			if ((_buttons & eMouseButtons.Left) == 0)
			{
				m_brush.Erase(_map, _dest.x, _dest.y, _source.x, _source.y, _source.w, _source.h, _throwChange);
			}
			else
			{
				m_brush.Paint(_map, _dest.x, _dest.y, _source.x, _source.y, _source.w, _source.h, _throwChange);
			}
		}
		
		public bool IsTileUsed(int _x, int _y)
		{
			return m_brush.IsTileUsed(_x, _y);
		}
	}
}
