/*
 * Draws a drag ghost that follows the mouse while a node window is being reordered: a copy of the
 * node's texture tinted with ColorOverlay, plus a TargetOverlay strip showing where the node would
 * land. On each WindowManager process tick it maps the screen mouse into the workspace's child
 * space and moves by the mouse delta. Once it is more than MinMoveDistance from where it started,
 * it searches the workspace nodes for the nearest valid target and drop zone. When built with the
 * reorder flag, a mouse-up without the left button raises the node window's OnNodeCompleteReorder
 * with chain, index, zone and position. Destroy unhooks the process handler, clears the node's
 * IsReordering flag and disposes the texture.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.DnD.Definitions;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Styles;
using SolbeTec.Plugins.MiscPlugins.DnD.Utils;

namespace SolbeTec.Plugins.MiscPlugins.DnD.Gadgets
{
    class DnDNodeReorderGhost : GUIBase
    {
        #region Class members

        /// <summary>
        /// Texture reference built from the source window's actual texture in the constructor and
        /// disposed in Destroy.
        /// </summary>
        private readonly TextureRef          m_nodeTexture;
        /// <summary>
        /// Last mouse position, in workspace child space, at which movement was applied. It is null
        /// until the first process tick, which only records it. Each axis updates only when that
        /// axis moves more than one pixel, so smaller movements accumulate instead of being lost.
        /// </summary>
        private          point               m_prePos;
        /// <summary>
        /// Ghost position captured on the first tick and used to measure how far the drag has
        /// travelled.
        /// </summary>
        private          point               m_startPos;
        private          DnDNodeWindow       m_target;
        /// <summary>
        /// Set only when the reorder flag is on; target searching runs only under the same flag, so
        /// it never reads this while it is null.
        /// </summary>
        private readonly IList<DnDNodeWindow> m_windows;
        private          eDropZone           m_dropZone;
        private readonly DnDModule           m_module;

        #endregion

        #region BindingFields

        public readonly DnDNodeWindow NodeWindow;

        #endregion

        #region CSS Fields

        [CSS( "color_overlay", "the overlay color" )]
        public Colour ColorOverlay { get; set; }
        [CSS( "min_distance", "minimum distance before selecting a new location" )]
        public int    MinMoveDistance { get; set; }
        [CSS( "target_overlay", "the target zone overlay color" )]
        public Colour TargetOverlay { get; set; }
        [CSS( "drop_zone_size", "the height of the drop zone" )]
        public GUIAlignmentInput DropZoneSize { get; set; }

        #endregion

        #region Properties

        /// <summary>
        /// Pixel offset added to Left at construction and subtracted again from the position
        /// reported in EndOperation.
        /// </summary>
        public float HorOffset { get; set; }

        #endregion

        #region Construction & Destruction

        private readonly eActionType m_actionType;
        private readonly bool        m_throwCompleteReorder;
        public DnDNodeReorderGhost( DnDModule _module, DnDNodeWindow _window, bool _throwCompleteReorder = true )
        {
            // Compared squared in Ghost_OnProcess, so with 33 the ghost must move more than 33
            // pixels (squared distance 1089) from its start before any target is picked.
            MinMoveDistance = 33;

            StyleName = "dnd_node_window_ghost";

            m_module     = _module;
            NodeWindow   = _window;
            HorOffset    = _window.AddInputOffset;
            m_actionType = _window.Node.ActionType;
            m_throwCompleteReorder = _throwCompleteReorder;

            //  Initialize texture
            m_nodeTexture = new( _window.GetTexture().GetActualTexture() );

            //  Setup shape
            Left   = new GUIAlignmentInput( GUILayout.CalculateValue( _window.Left, 0, 0, 1 ) + HorOffset, eGUIAlignmentMode.Pixel );
            Top    = new GUIAlignmentInput( _window.Top );
            Width  = new GUIAlignmentInput( _window.Width );
            Height = new GUIAlignmentInput( _window.Height );

            HandleMouseEvents = true;
            
            // The process handler is registered on the shared WindowManager rather than on this
            // gadget, which is why Destroy removes it explicitly.
            OnRender.DoEveryTime( Ghost_Render );
            WindowManager.OnProcess.DoEveryTime( Ghost_OnProcess );

            if (m_throwCompleteReorder)
            {
                m_windows = _module.Workspace.AllNodes;
                OnMouseUp.DoEveryTime( Ghost_OnMouseUp );
            }
        }

        /// <summary>
        /// A mouse-up whose button state no longer includes the left button finishes the drag;
        /// releases that still report the left button are ignored.
        /// </summary>
        private void Ghost_OnMouseUp( float _mousex, float _mousey, eMouseButtons _buttons )
        {
            if (!_buttons.HasFlag( eMouseButtons.Left ))
            {
                EndOperation();
            }
        }

        public void EndOperation( bool _doNothing = false )
        {
            // Without the reorder flag, or when the caller asks to do nothing, no event is raised
            // at all.
            if (!m_throwCompleteReorder || _doNothing) return;

            if (NodeWindow != null && !NodeWindow.Destroyed && NodeWindow.OnNodeCompleteReorder.HasListeners )
            {
                var chain = NodeWindow.ParentChain;
                int index;

                // Worked cases. If the target sits at ChainIndex 3 with zone Above, the node goes
                // to index 3 of the target's parent chain. If the target has a chain and the zone
                // is Inside with 4 nodes, index 4 appends to that chain's end. With no target,
                // index is -1 in the node's own parent chain.
                if (m_target != null)
                {
                    index = m_target.ChainIndex;
                    chain = m_target.ParentChain;

                    if (m_target.HasChain && m_dropZone == eDropZone.Inside)
                    {
                        index = m_target.NodeChain.Nodes.Count;
                        chain = m_target.NodeChain;
                    }
                }
                else index = -1;

                // Removes HorOffset so listeners get the position without the constructor's added
                // offset.
                var relativePos = new point( Left.value - HorOffset, Top.value);

                NodeWindow.OnNodeCompleteReorder.Throw(
                                                       NodeWindow,
                                                       new object[] {
                                                       chain,
                                                       index,
                                                       m_dropZone,
                                                       relativePos }
                                                      );
            }
        }

        #endregion

        #region GUI Events

        private void Ghost_OnProcess( TimeSpan _delta )
        {
            var mouse = DesktopManager.PointToClient( m_module.Package.WindowManager.FindContainingDesktop( this ), DesktopManager.ScreenMouse );
            float mouseX = mouse.x;
            float mouseY = mouse.y;

            //  Convert into parents local space (node workspace)
            FocusParent.Layout.ConvertScreenPositionToRelative( mouseX, mouseY, out mouseX, out mouseY );
            FocusParent.Layout.ConvertRelativePositionToChildSpace( mouseX, mouseY, out mouseX, out mouseY );
            
            if (m_prePos == null)
            {
                m_prePos = new point( mouseX, mouseY );
                m_startPos = RelativeContentRect.position;
                return;
            }

            var deltaX = mouseX - m_prePos.x;
            var deltaY = mouseY - m_prePos.y;
            var valueChanged = false;

            // Deltas of one pixel or less in either direction are treated as no movement on that
            // axis.
            if (deltaX > 1 || deltaX < -1)
            {
                Left = new GUIAlignmentInput( Left.value + deltaX, eGUIAlignmentMode.Pixel );
                m_prePos.x = mouseX;

                RequireRender = true;
                valueChanged = true;
            }

            if (deltaY > 1 || deltaY < -1)
            {
                Top = new GUIAlignmentInput( Top.value + deltaY, eGUIAlignmentMode.Pixel );
                m_prePos.y = mouseY;

                RequireRender = true;
                valueChanged = true;
            }

            if (valueChanged && m_throwCompleteReorder)
            {
                // Before the threshold is passed the target and zone are cleared, so a short
                // wobble never shows a highlight or reports a target.
                if (m_startPos.DistanceSquared( RelativeContentRect.position ) > MinMoveDistance * MinMoveDistance)
                {
                    m_target = FindTargetNode( mouseX, mouseY );
                }
                else
                {
                    m_target = null;
                    m_dropZone = eDropZone.None;
                }
            }
        }
        
        private void Ghost_Render( TimeSpan _deltatime, rect _contentarea )
        {
            //  Render drop zone
            if (m_target != null)
            {
                // Above draws a strip of DropZoneSize height just over the target; Below starts at
                // the target's bottom minus its drop shadow plus 2; Inside draws a vertical strip
                // along the target's right edge.
                switch (m_dropZone)
                {
                case eDropZone.Above:
                    Scene.DrawQuad( m_target.Left.value, m_target.Top.value - DropZoneSize.value, m_target.Width.value, DropZoneSize.value, TargetOverlay );
                    break;

                case eDropZone.Below:
                    Scene.DrawQuad( m_target.Left.value, m_target.Top.value + m_target.Height.value - m_target.DropshadowOffset + 2, m_target.Width.value, DropZoneSize.value, TargetOverlay );
                    break;

                case eDropZone.Inside:
                    Scene.DrawQuad( m_target.Left.value + m_target.Width.value, m_target.Top.value, DropZoneSize.value, m_target.Height.value - m_target.DropshadowOffset + 2, TargetOverlay );
                    break;
                }
            }

            //  Render background
            Scene.DrawTexturedQuad( m_nodeTexture, new point( Left.value, Top.value ), ColorOverlay, false );
        }

        #endregion
        
        #region Methods

        /// <summary>
        /// A node whose content rect contains the point and that yields a zone wins at once.
        /// Otherwise the node with the smallest weighted squared distance and a valid zone wins,
        /// and m_dropZone is left holding that node's zone.
        /// </summary>
        private DnDNodeWindow FindTargetNode( float _mousex, float _mousey )
        {
            DnDNodeWindow node = null;
            var distance = double.MaxValue;

            m_dropZone = eDropZone.None;

            var pt = new point( _mousex, _mousey );

            for (var i = 0; i < m_windows.Count; i++)
            {
                var window = m_windows[i];
            
                var extendedArea = ExtendDropArea( new rect( window.RelativeContentRect ), window );
                var factor = 1f;
                
                //  Basic case: check if we drop into specific zone of another node (not for reordering nodes)
                if (!window.IsReordering)
                {
                    if (!window.IsReordering && window.RelativeContentRect.Contains(pt))
                    {
                        var zone = GetDropZone( extendedArea, pt, i );
                        if (zone != eDropZone.None)
                        {
                            m_dropZone = zone;
                            return window;
                        }
                    }

                    // Nodes whose extended area contains the point get their distance weighted by
                    // 0.66, so a squared distance of 300 counts as 198 against unweighted
                    // neighbours.
                    if (extendedArea.Contains( pt )) factor = 0.66f;
                }

                //  Find the closest node to move next to            
                var dist = DnDHelper.GetSqrDistanceToNode( pt, window ) * factor;
                
                if (dist < distance)
                {
                    var dropZone = GetDropZone( extendedArea, pt, i );
                    if (dropZone != eDropZone.None)
                    {
                        m_dropZone = dropZone;
                        // A window that is itself reordering can still be the closest; it then
                        // nulls the result, so dropping nearest the dragged node yields no target.
                        node = window.IsReordering ? null : window;
                        distance = dist;
                    }
                }
            }

            return m_dropZone == eDropZone.None ? null : node;
        }
        
        /// <summary>
        /// Inside wins when allowed and the point is clear of the top and bottom bands of
        /// DropZoneSize, and either it is right of the area's centre or neither Above nor Below is
        /// allowed. Otherwise the upper half gives Above, and anything else gives Below if allowed.
        /// </summary>
        private eDropZone GetDropZone( rect _area, point _pt, int _index )
        {
            var checkAbove = ValidateDropZone( eDropZone.Above, _index );
            var checkInside = ValidateDropZone( eDropZone.Inside, _index );
            var checkBelow = ValidateDropZone( eDropZone.Below, _index );
            var closeness = DropZoneSize.value;
                
            if (checkInside)
            {
                if (!checkAbove || _pt.y > _area.top + closeness)
                {
                    if (!checkBelow || _pt.y < _area.bottom - closeness)
                    {
                        if (!checkAbove && !checkBelow || _pt.x > _area.Centre().x)
                        {
                            return eDropZone.Inside;
                        }
                    }
                }
            }

            if (checkAbove && _pt.y < _area.top + _area.h * 0.5f)
            {
                return eDropZone.Above;
            }

            if (checkBelow)
            {
                return eDropZone.Below;
            }
            

            return eDropZone.None;
        }

        /// <summary>
        /// Inside needs the window to have a chain. A reordering window refuses Above and Inside
        /// except at index 0, and refuses Below and Inside except at the last index. Every zone
        /// must also pass DnDHelper.IsValidInsertion.
        /// </summary>
        private bool ValidateDropZone( eDropZone _dropZone, int _index )
        {
            var window = m_windows[_index];

            if (_dropZone == eDropZone.Inside && !window.HasChain) return false;
            
            if (_dropZone == eDropZone.Above || _dropZone == eDropZone.Inside)
            {
                if (_index > 0 && window.IsReordering) return false;
            }

            if (_dropZone == eDropZone.Below || _dropZone == eDropZone.Inside)
            {
                if (_index < m_windows.Count - 1 &&
                    window.IsReordering) return false;
            }

            if (!DnDHelper.IsValidInsertion( NodeWindow, NodeWindow.Node.ActionType, window, _dropZone )) return false;

            return true;
        }

        /// <summary>
        /// Grows the rect by DropZoneSize above and below, and to the right for chained nodes. With
        /// size 10, y=100 h=40 becomes y=90 h=60, and the width grows by 10 when HasChain.
        /// </summary>
        private rect ExtendDropArea( rect _area, DnDNodeWindow _window )
        {
            _area.y -= DropZoneSize.value;
            _area.h +=  DropZoneSize.value * 2;

            if (_window.HasChain) _area.w += DropZoneSize.value;

            return _area;
        }
        
        #endregion

        #region Class overrides

        /// <summary>
        /// Clearing IsReordering lets the dragged node be treated as an ordinary target again in
        /// later drags.
        /// </summary>
        public override void Destroy()
        {
            base.Destroy();
            
            WindowManager.OnProcess.Remove( Ghost_OnProcess );
        
            NodeWindow.IsReordering = false;

            m_nodeTexture.Dispose();
        }

        #endregion
    }
}
