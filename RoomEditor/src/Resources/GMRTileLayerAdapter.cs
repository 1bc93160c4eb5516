/*
 * Keeps a tile layer's tile map sized to cover its room. It watches the layer for changes to the
 * tileset or tile size, and the owning room for Width and Height changes, and both routes call
 * UpdateMapSize. Finalise subscribes to the owner room, so room changes are seen only after it has
 * run; Deleted unsubscribes. UpdateMapSize shrinks or grows the map, flags new cells, refreshes
 * inheritance from a parent tile layer, and records undo and redo snapshots when an undo action is
 * being created.
 */
using System;
using System.Linq;
using SolbeTec.Core.Utils;

namespace SolbeTec.Resources
{
    /// <summary>
    /// Resource object for a tile layer in the room editor
    /// </summary>
    public class GMRTileLayerAdapter : GMRLayerAdapter
    {
        #region --- Fields ---

        /// <summary>
        /// This is the room subscribed to in Finalise, kept so that Deleted unsubscribes from that
        /// same room.
        /// </summary>
        private GMRoom m_ownerRoom;

        #endregion

        #region --- Events ---

        #region --- Construction ---

        /// <summary>
        /// Constructor
        /// </summary>
        public GMRTileLayerAdapter( ResourceBase _res )
            : base( _res )
        {
            (Resource as GMRTileLayer).StartWatchingForChange( Self_OnChanged );
        }

        /// <summary>
        /// Layer is now set up and ready
        /// </summary>
        public override void Finalise()
        {
            var layer = Resource as GMRTileLayer;
            m_ownerRoom = layer.OwnerRoom;
            if ( m_ownerRoom != null )
                m_ownerRoom.StartWatchingForChange( OwnerRoom_OnChanged );
        }

        /// <summary>
        /// Stop watching the room
        /// </summary>
        public override void Deleted()
        {
            base.Deleted();

            if ( m_ownerRoom != null )
                m_ownerRoom.StopWatchingForChange( OwnerRoom_OnChanged );
        }
        #endregion

        #region --- Utils ---

        /// <summary>
        /// Check if the tiles in the map need resizing
        /// </summary>
        public void UpdateMapSize()
        {
            var layer = Resource as GMRTileLayer;
            TileMap tiles = layer.tiles;
            GMTileSet tileset = layer.tilesetId;
            GMRoom room = layer.OwnerRoom;

            if ( tiles != null && tileset != null && room != null )
            {
                // Resizing is skipped entirely while the room is processing inheritance.
                if ( room.ProcessingInheritFrom )
                    return;

                var parent = layer.parent as GMRTileLayer;

                int tileW = tileset.tileWidth;
                int tileH = tileset.tileHeight;

                // Tile counts round up so that partial tiles at the room edge are covered: a
                // 100-pixel room with 32-pixel tiles gives ceil(3.125) = 4 columns. A tile size of
                // zero or less yields 0.
                int width = tileW <= 0 ? 0 : (int)Math.Ceiling( (float)room.roomSettings.Width / tileW );
                int height = tileH <= 0 ? 0 : (int)Math.Ceiling( (float)room.roomSettings.Height / tileH );

                // The map is snapshotted before any change and restored on undo.
                var undodata = (uint[,])tiles.Tiles.Clone();

                bool changed = false;
                // Shrinking keeps the top-left region, and Min limits the cut to the axis that is
                // too large. For example, a 10x5 map with a 8x7 target becomes 8x5 here, and the
                // missing rows are added below.
                if ( width < tiles.Width || height < tiles.Height )
                {
                    tiles.ResizeMap( 0, 0, 0, 0, Math.Min( width, tiles.Width ), Math.Min( height, tiles.Height ) );
                    changed = true;
                }
                // The sizes are read after the shrink so that the grow steps add only the
                // shortfall.
                var w = tiles.Width;
                var h = tiles.Height;

                if ( width > w )
                {
                    // Every cell in the new columns gets 0x80000000 ORed in. The row step below
                    // spans the full new width, so the corner block is flagged as well.
                    tiles.AddColumns( width - w, false );
                    var tileData = tiles.Tiles;
                    for ( int e = w; e < width; ++e )
                    {
                        for ( int i = 0; i < tiles.Height; ++i )
                            tileData[e, i] |= 0x80000000u;
                    }
                    changed = true;
                }

                if ( height > h )
                {
                    tiles.AddRows( height - h, false );
                    var tileData = tiles.Tiles;
                    for ( int i = h; i < height; ++i )
                    {
                        for ( int j = 0; j < tiles.Width; ++j )
                            tileData[j, i] |= 0x80000000u;
                    }
                    changed = true;
                }

                // This runs whether or not the size changed, so the layer re-syncs with a parent
                // tile layer on every call.
                if ( parent != null )
                    tiles.UpdateInheritance( parent.tiles );

                if ( changed )
                {

                    // Undo and redo restores are attached only while an action is being created.
                    // Otherwise the resize is not recorded, but the change is still thrown.
                    var act = UndoManager.CurrentAction;
                    if ( act != null && act.ActionState == eUndoActionState.Creating )
                    {
                        var redodata = (uint[,])tiles.Tiles.Clone();
                        act.OnUndoActionComplete.DoEveryTime( () => tiles.Restore( undodata, null ) );
                        act.OnRedoActionComplete.DoEveryTime( () => tiles.Restore( redodata, null ) );
                    }

                    tiles.Throw_Change( "UpdateMapSize", null, true );
                }
            }
        }

        /// <summary>
        /// Event the resource and self
        /// </summary>
        void Self_OnChanged( Object _sender, string _propertyName )
        {
            // A new tileset or new tile dimensions change the column and row counts computed in
            // UpdateMapSize.
            if ( _propertyName == "tilesetId" || _propertyName == "tilesetView.tileWidth" || _propertyName == "tilesetView.tileHeight" )
            {
                UpdateMapSize();
            }
        }

        /// <summary>
        /// Room and settings events
        /// </summary>
        private void OwnerRoom_OnChanged( Object _sender, string _propertyName )
        {
            // Only Width or Height changes coming from the room or its settings trigger a resize.
            if ( _sender is GMRoom || _sender is GMRoomSettings )
            {
                if ( _propertyName == "Width" || _propertyName == "Height" )
                {
                    UpdateMapSize();
                }
            }
        }

        #endregion

        #endregion
    }
}
