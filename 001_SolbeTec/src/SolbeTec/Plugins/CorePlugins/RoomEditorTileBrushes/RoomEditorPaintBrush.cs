/*
 * Adapts a TileBrush to the IRoomEditorTileBrush interface used by the room editor tools.
 * BrushSelected or UpdateBrush sets the wrapped brush, and BrushDeselected clears it. Width,
 * Height and Valid report 0 or false while no brush is held. PreviewTile, PaintMap and IsTileUsed
 * read the brush directly, so callers test Valid first, as the pen tool's MouseMove and Preview
 * do.
 */
using SolbeTec.Resources;
using SolbeTec.GUI;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using Core.CoreOS.Input;
using SolbeTec.Plugins.CorePlugins.RoomEditorTools;

namespace SolbeTec.Plugins.CorePlugins.RoomEditorTileBrushes
{
    // Painting with a brush (just wraps TileBrush functions in IRoomEditorTileBrush interface)
    public class RoomEditorPaintBrush : IRoomEditorTileBrush
    {
        public static string KeyboardShortcut { get { return "B"; } }

        protected TileBrush m_brush;

        #region IRoomEditorTileBrush Implementation

        public eTileToolPriority Priority { get { return eTileToolPriority.Max; } }

        public string ButtonStyle { get { return "room_tool_tile_brush"; } }

        public int Width { get { return (m_brush == null) ? 0 : m_brush.Width; } }
        public int Height { get { return (m_brush == null) ? 0 : m_brush.Height; } }
        public bool Valid { get { return m_brush != null && m_brush.Valid; } }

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

        public uint PreviewTile(ipoint _source, uint _current)
        {
            // Merges the brush cell at _source into the existing tile value through the brush
            // mask, so the preview shows the value a paint would produce.
            return TileBrush.PaintTile(_current, m_brush[_source.x, _source.y], m_brush.Mask);
        }

        public void PaintMap(TileMap _map, ipoint _dest, irect _source, Core.Utils.eMouseButtons _buttons)
        {
            // Any button state without the Left flag, such as a right-drag, erases the brush
            // footprint instead of painting it.
            if (!_buttons.HasFlag(Core.Utils.eMouseButtons.Left))
            {
                m_brush.Erase(_map, _dest.x, _dest.y, _source.x, _source.y, _source.w, _source.h);
                return;
            }

            // Both calls take the same clipped source rectangle and destination, so the caller's
            // clipping applies to painting and erasing alike.
            m_brush.Paint(_map, _dest.x, _dest.y, _source.x, _source.y, _source.w, _source.h);
        }

#endregion

        public bool IsTileUsed(int _x, int _y)
        {
            return m_brush.IsTileUsed(_x, _y);
        }
    }
}
