/*
 * An overlay gadget that keeps its position and size in step with the pan and zoom of a parent
 * room, and rescales the floating workspace areas it holds. When it is given a PanArea parent, it
 * moves its zoom and scroll handlers from the old parent to the new one. Each of those events
 * calls UpdateProperties, and a call also runs once after the new parent's next layout.
 * UpdateProperties places the gadget from the room's offset and scale. When the scale differs from
 * m_prevScale, it also rescales every FloatingWorkspaceArea it finds. m_prevScale is the scale
 * those areas were last adjusted for.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Containers;
using SolbeTec.GUI.Styles;

namespace SolbeTec.Plugins.RoomEditor
{
    public class RoomEditor_OverlayGadget : GUIBase
    {
        /// <summary>
        /// Null whenever the parent is not a RoomEditor_Room.
        /// </summary>
        protected  RoomEditor_Room            ParentRoom                   { get { return parent as RoomEditor_Room; } }

        /// <summary>
        /// Starts at 1 so the first zoom away from 1 rescales chains that were laid out unscaled.
        /// </summary>
        protected float                         m_prevScale                     = 1.0f;

        public RoomEditor_OverlayGadget( string _type ) : base( _type )
        {
            OnSetParent.DoEveryTime(OverlayGadget_OnSetParent);
        }

        private void OverlayGadget_OnZoom( float _zoom )
        {
            UpdateProperties( false );
        }

        private void OverlayGadget_OnScroll( eGUIDirection _direction, float _value )
        {
            UpdateProperties( false );
        }

        private void OverlayGadget_OnSetParent( GUIBase _newparent )
        {
            PanArea prevParentAsTile = (parent as PanArea);
            PanArea newParentAsTile = (_newparent as PanArea);
            // Handlers are removed from the previous PanArea so that its zoom and scroll no longer
            // move this gadget.
            if ( prevParentAsTile != null )
            {
                prevParentAsTile.OnZoom.Remove(OverlayGadget_OnZoom);
                prevParentAsTile.OnScroll.Remove(OverlayGadget_OnScroll);
            }

            if (newParentAsTile != null )
            {
                newParentAsTile.OnZoom.DoEveryTime(OverlayGadget_OnZoom);
                newParentAsTile.OnScroll.DoEveryTime(OverlayGadget_OnScroll);

                // Placement is refreshed once after the new parent's next layout pass, with
                // _layoutUpdate set to true.
                newParentAsTile.OnLayoutUpdate.DoOnce( (bool _updated, rect content, rect clip) => UpdateProperties(true) );
            }
        }

        protected void GetRoomGadgetAdjustment(out float _offsetX, out float _offsetY, out float _scale)
        {
            var roomGadget = ParentRoom;
            // Without a room parent, the defaults are scale 1 and offset 0, which leave the gadget
            // at the origin.
            _scale      = 1.0f;
            _offsetX    = 0.0f;
            _offsetY    = 0.0f;
            if (roomGadget != null)
            {
                rect renderArea         = roomGadget.InternalContainer.RenderRect;
                _scale                  = roomGadget.Layout.ClipScale;
                // The offset is the room's render rect position minus its clip offset.
                _offsetX                = renderArea.x - roomGadget.Layout.ClipOffsetX;
                _offsetY                = renderArea.y - roomGadget.Layout.ClipOffsetY;
            }
        }

        public virtual void UpdateProperties( bool _layoutUpdate )
        {
            float   scale;
            float   offsetx;
            float   offsety;

            GetRoomGadgetAdjustment(out offsetx, out offsety, out scale );

            // Position is offset times scale, and the size is one scaled unit. For example, offset
            // 10 at scale 2 gives Left 20 px and Width 2 px.
            Left    = new GUIMeasurement( offsetx * scale, eGUIMeasurementMode.Pixel );
            Top     = new GUIMeasurement( offsety * scale, eGUIMeasurementMode.Pixel );
            Width   = new GUIMeasurement( scale, eGUIMeasurementMode.Pixel );
            Height  = new GUIMeasurement( scale, eGUIMeasurementMode.Pixel );

            // Chains are treated as having a 1x1 base size, matching the size set above.
            UpdatePropertiesChains( 1.0f, 1.0f, scale );
        }

        protected  void    UpdatePropertiesChains( float _w, float _h, float _scale )
        {
            // Floating areas are only touched when the scale changes, and m_prevScale is updated
            // after all of them are adjusted.
            if( m_prevScale != _scale )
            {
                List<GUIBase>     floatingWindowAreas           = new List<GUIBase>();
                FindGadgets( typeof(FloatingWorkspaceArea), floatingWindowAreas );

                foreach( FloatingWorkspaceArea chain in floatingWindowAreas )
                {
                    UpdatePropertiesChain( chain, _w, _h, _scale, m_prevScale );
                }

                m_prevScale = _scale;
            }
        }

        // Floating workspaces position come from an alignment relative to the parent PanArea. So
        // we need to adjust those values to lead to the same effective position.
        protected  void    UpdatePropertiesChain( FloatingWorkspaceArea _chainArea, float _w, float _h, float _newscale, float _prevScale )
        {
            // The ratio of new to old scale. For example, 2 / 1 = 2.
            float   panTileToWindowScale                    = _newscale / _prevScale;
            // Alignment values in other modes are first converted to native pixels against the
            // previous scaled size, so they can be multiplied below.
            if( _chainArea.Left.mode != eGUIMeasurementMode.Pixel )
            {
                _chainArea.Left                             = GUIMeasurement.NativePixels( _chainArea.Left.ToPixels( _w * _prevScale, this )      );
            }
            if( _chainArea.MarginLeft.mode != eGUIMeasurementMode.Pixel )
            {
                _chainArea.MarginLeft                       = GUIMeasurement.NativePixels( _chainArea.MarginLeft.ToPixels( _w * _prevScale, this ) );
            }
            if( _chainArea.Top.mode != eGUIMeasurementMode.Pixel )
            {
                _chainArea.Top                              = GUIMeasurement.NativePixels( _chainArea.Top.ToPixels( _h * _prevScale, this )  );
            }

            // The chain's clip scale is capped at 1. scaleInverse is the ratio of the new clip
            // scale to the old one. For example, with a new scale of 2 and an old clip scale of
            // 0.5, scale is 1 and scaleInverse is 2.
            float       scale                               = Math.Min( _newscale, 1.0f );
            float       scaleInverse                        = scale / _chainArea.Layout.ClipScale;

            _chainArea.Layout.ClipScale                     = scale;

            // We need to find the distance to the window content from the transform reference to compensate it during update
            float       windowOffsetX                       = 0.0f;
            float       windowOffsetY                       = 0.0f;
            // The window offset stays 0 unless the chain's root is a Window. In that case it is
            // the distance from the area's relative content origin to the window content.
            Window      window                              = _chainArea.Chain.GetChainRoot( 0 ) as Window;
            if( window != null )
            {
                point   refPos                              = window.AbsoluteContentRect.position;

                _chainArea.Layout.ConvertScreenPositionToRelative( refPos.x, refPos.y, out windowOffsetX, out windowOffsetY );
                windowOffsetX                              -= _chainArea.RelativeContentRect.left;
                windowOffsetY                              -= _chainArea.RelativeContentRect.top;
            }

            _chainArea.Left                                 = AdjustChainAlignmentInput( _chainArea.Left,       windowOffsetX, panTileToWindowScale, scaleInverse );
            _chainArea.Top                                  = AdjustChainAlignmentInput( _chainArea.Top,        windowOffsetY, panTileToWindowScale, scaleInverse );
            _chainArea.MarginLeft                           = AdjustChainAlignmentInput( _chainArea.MarginLeft, 0.0f,           panTileToWindowScale, scaleInverse );
        }

        protected GUIMeasurement AdjustChainAlignmentInput( GUIMeasurement _input, float _windowOffset, float _scaleConversion, float _clipScaleConversion )
        {
            // A missing measurement is passed through unchanged.
            if( _input == null )
                return null;
            
            // For example, input 100 px, offset 10, conversion 2 and clip ratio 1 give (100 + 10)
            // * 2 - 10 * 1 = 210.
            return _input.WithValue
            (
                (_input.ToPixels( this ) + _windowOffset) * _scaleConversion - _windowOffset * _clipScaleConversion
            );
        }

        public void AddPropertiesChain( FloatingWorkspaceArea _chain )
        {
            AddGadget( _chain );

            // A chain added while the parent is already zoomed is scaled from 1 to the parent's
            // clip scale. m_prevScale is not changed here.
            float           panTileScale                    = parent != null ? ((GUIBase)parent).Layout.ClipScale : 1.0f;
            if( panTileScale != 1.0f )
            {
                UpdatePropertiesChain( _chain, 1.0f, 1.0f, panTileScale, 1.0f );
            }
        }
    }
}
