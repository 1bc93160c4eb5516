using SolbeTec.Core.Utils;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.RoomEditor.Tools.TileBrushes
{
    /// <summary>
    /// Interface for brush style functionality in the room editor
    /// </summary>
    public interface IRoomEditor_TileBrush
    {
        #region --- Members ---

        /// <summary>
        /// Get the "priority" of the brush
        /// </summary>
        eTileToolPriority Priority { get; }

        /// <summary>
        /// Get the CSS style class for the button
        /// </summary>
        string ButtonStyle { get; }

        #endregion

        #region --- Properties ---
        /// <summary>
        /// Get the width of the brush in tiles
        /// </summary>
        int Width { get; }

        /// <summary>
        /// Get the height of the brush
        /// </summary>
        int Height { get; }

        /// <summary>
        /// Whether the brush is valid to paint / preview
        /// </summary>
        bool Valid { get; }

        /// <summary>
        /// Get the keyboard shortcut for the brush
        /// </summary>
        string KeyboardShortcut { get; }

        #endregion

        #region --- methods ---

        /// <summary>
        /// Called on mouse move methods to update the source brush method. No other side effects should be made available
        /// </summary>
        void UpdateBrush( TileBrush _displayselection, GMRLayer _boundlayer );

        /// <summary>
        /// Called when the brush is selected
        /// </summary>
        void BrushSelected( TileBrush _displayselection, GMRLayer _boundlayer );

        /// <summary>
        /// Called when the brush is deselected
        /// </summary>
        void BrushDeselected();

        /// <summary>
        /// Get the tile to preview on the map when the brush is active.
        /// </summary>
        uint PreviewTile( ipoint _source, uint _current );

        /// <summary>
        /// Called when the brush is requested to paint the brush to the map
        /// </summary>
        void PaintMap( TileMap _map, ipoint _dest, irect _source, eMouseButtons _buttons, bool _throwChange = true );

        #endregion

        #region --- Utils ---

        /// <summary>
        /// Helper function to determine whether the selected tile is used by the brush
        /// </summary>
        bool IsTileUsed( int _x, int _y );

        #endregion
    }
}
