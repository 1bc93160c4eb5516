/*
 * Shows a list of dope-sheet models as a tree of nodes and keeps the two in step. Setting Items or
 * ReadOnly calls Rebuild, which walks the models through AddChildNodes to create, move or
 * reconfigure nodes, then removes every mapped node whose track resource was not reached in that
 * pass. m_nodeMap (track resource to node) and m_nodeToHierarchyItemMap (node to row gadget) are
 * the shared state; each node's Tag holds its model. Expanding, collapsing, rebuilding and
 * dropping all end in UpdateVisibleItems, which recomputes VisibleItems and raises OnChanged.
 * Drags are gated in PreNodeTransfer and applied to the models in NodeDropped, with
 * m_ignoreRebuild holding back model-driven rebuilds meanwhile.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using SolbeTec.Core.Settings;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet.Events;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet.Keyframes;
using SolbeTec.GUI.Interfaces;
using SolbeTec.GUI.Keyboard;
using SolbeTec.GUI.Mouse;
using SolbeTec.GUI.Mouse.DragData;
using SolbeTec.GUI.Styles;
using SolbeTec.GUI.UndoRedo;
using SolbeTec.Project;
using SolbeTec.Resources;
using SolbeTec.Resources.Behaviors;
using SolbeTec.Tools;

namespace SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet
{
    public class DopeSheetHierarchyPanel : TreeView
    {
        /// <summary>
        /// When true, nodes ignore mouse events, dragging is off, and drops and context menus do
        /// nothing.
        /// </summary>
        private bool m_readOnly;
        /// <summary>
        /// Set only while NodeDropped applies a drop, so the Items and ReadOnly setters and
        /// "Children" property changes do not rebuild the tree mid-drop.
        /// </summary>
        private bool m_ignoreRebuild;
        /// <summary>
        /// Top-level models; a null list makes Rebuild remove every node.
        /// </summary>
        private IList<IDopeSheetModel> m_items;
		/// <summary>
		/// Resources reached during the current Rebuild pass; mapped resources missing from it are
		/// removed at the end of the pass.
		/// </summary>
		private IList<ResourceBase> m_currentItems;

        /// <summary>
        /// Exposes the live dictionary itself, so callers see later rebuilds.
        /// </summary>
        public IDictionary<GMBaseTrack, TreeViewNode> NodeMap { get { return m_nodeMap; } }

        internal IList<IDopeSheetModel> Items
        {
            get { return m_items; }
            set
            {
                m_items = value;

	            // Unlike ReadOnly, there is no equality check here, so assigning the same list
	            // still rebuilds.
	            if( !m_ignoreRebuild )
                	Rebuild( null );
            }
        }

        public bool ReadOnly 
        {
            get { return m_readOnly; }
            set
            {
                if( value == m_readOnly )
                    return;

                m_readOnly = value;

                if( !m_ignoreRebuild )
                    Rebuild( null );
            }
        }

	    /// <summary>
	    /// One node per track resource. If a resource is reached twice in one pass, the existing
	    /// node is reused and moved to the later position.
	    /// </summary>
	    protected readonly IDictionary<GMBaseTrack, TreeViewNode> m_nodeMap = new Dictionary<GMBaseTrack, SolbeTec.GUI.TreeViewNode>();
        /// <summary>
        /// Filled in CreateTreeViewNode; used to hand the row gadget to ShowContextMenu and
        /// GetHierarchyItemFromNode.
        /// </summary>
        protected readonly IDictionary<TreeViewNode,GUIBase> m_nodeToHierarchyItemMap = new Dictionary<TreeViewNode, GUIBase>();

        /// <summary>
        /// Replaced with a new list on every update, so a caller holding an old reference keeps a
        /// stale list.
        /// </summary>
        public List<IDopeSheetModel> VisibleItems = new List<IDopeSheetModel>();

        public WeakEventStruct<DopeSheetHierarchyChanged> OnChanged = new WeakEventStruct<DopeSheetHierarchyChanged>();

        public DopeSheetHierarchyPanel()
        {
            UseRenderTarget = true;
            Type = "dope_sheet_hierarchy_panel";
            
            Top = GUIMeasurement.DpiPixels( 1.0f );

            Left = GUIMeasurement.NativePixels( 0.0f );
            Right = GUIMeasurement.NativePixels( 0.0f );
            Bottom = GUIMeasurement.NativePixels( 0.0f );

            ContentColour = Colour.NOALPHA_Black;
            ShowTreeLines = true;

            StyleName = "dope_sheet_hierarchy";
            AcceptFlowArrowKeys = false;

            RootNode.TreeLineInsetMargin = GUIMeasurement.NativePixels( 0.0f );
            RootNode.DefaultInsetMargin = GUIMeasurement.NativePixels( 0.0f );

            // Model changes for a finished drag are applied in NodeDropped.
            OnNodeDropped.DoEveryTime( NodeDropped );
        }

        /// <summary>
        /// Changes only this node, not its ancestors (compare ExpandTrack). A track with no node is
        /// ignored, and a node already in the wanted state is left untouched.
        /// </summary>
        internal void ExpandTrackHierarchyItem( GMBaseTrack _track, bool _expand )
        {
            TreeViewNode node;
            m_nodeMap.TryGetValue( _track, out node );

            if( node == null )
                return;

            if( _expand && !node.Expanded )
            {
                node.Expand();
            }
            else if( !_expand && node.Expanded )
            {
                node.Collapse();
            }
        }

        /// <summary>
        /// If any top-level node is expanded, every node at every depth is collapsed; otherwise
        /// every node is expanded. With one of two top-level nodes open, all close and false is
        /// returned. The flag keeps NodeExpandedOrCollapsed from recomputing per node, so
        /// VisibleItems is rebuilt once at the end.
        /// </summary>
        public bool ToggleExpandCollapseAll()
        {
            bool expandedState = HasExpandedNodes();

            m_ignoreExpandCollapse = true;
            SetNodesExpand( Nodes, !expandedState );
            m_ignoreExpandCollapse = false;

            UpdateVisibleItems();

            return !expandedState;
        }

        /// <summary>
        /// Looks only at top-level nodes; an expanded node under a collapsed top-level node does
        /// not count.
        /// </summary>
        public bool HasExpandedNodes()
        {
            return Nodes.Any( i => i.Expanded );
        }

        private void SetNodesExpand(IList<TreeViewNode> _nodes, bool _expand)
        {
            foreach( var node in _nodes )
            {
                node.Expanded = _expand;

                if( node.Nodes.Count > 0 )
                    SetNodesExpand( node.Nodes, _expand );
            }
        }

        public bool IsTrackExpanded( IDopeSheetModel _track )
        {
            TreeViewNode node;
            m_nodeMap.TryGetValue( _track.Resource, out node );

            if( node == null )
                return false;

            return node.Expanded;
        }

        public void ExpandTrack( IDopeSheetModel _track, bool _expand )
        {
            TreeViewNode node;
            m_nodeMap.TryGetValue( _track.Resource, out node );

            if( node == null )
                return;

            SetNodeExpand( node, _expand );
        }

        /// <summary>
        /// Expanding walks up through every parent so the node becomes visible; collapsing affects
        /// only this node.
        /// </summary>
        private void SetNodeExpand( TreeViewNode _node, bool _expand )
        {
            _node.Expanded = _expand;

            if( !_expand || _node.ParentNode == null )
                return;

            SetNodeExpand( _node.ParentNode, _expand );
        }

        public void ScrollToTrack( IDopeSheetModel _track )
        {
            TreeViewNode node;
            m_nodeMap.TryGetValue( _track.Resource, out node );

            if( node != null )
                ScrollToNode( node );
        }

        /// <summary>
        /// The base version ignores the gadget and only opens ContextMenu, if one is set, at the
        /// mouse.
        /// </summary>
        public virtual void ShowContextMenu( GUIBase _selectedHierarchyNode )
        {
            if( ContextMenu == null )
                return;

            ContextMenu.ActivateMenuAtMousePos( this, false );
        }

        /// <summary>
        /// Does nothing for a track that has no node.
        /// </summary>
        public void ShowItemInHierarchy( GMBaseTrack _res )
        {
            TreeViewNode node;
            if( !m_nodeMap.TryGetValue( _res, out node ) )
                return;

            SelectNode( node, true, true, false );
        }

        /// <summary>
        /// With _select false the node is only removed from the selection; _additive applies only
        /// when selecting.
        /// </summary>
        public void SelectNode( GMBaseTrack _model, bool _select, bool _additive )
        {
            TreeViewNode res;

            if( !m_nodeMap.TryGetValue( _model, out res ) )
                return;

            if( _select )
            {
            	SelectNode( res, false, false, _additive );
            }
            else
            {
	            RemoveSelectedNode( res );
            }
        }

        /// <summary>
        /// Three cases: moved to the root, allowed only with AllowReorderToRoot and using the raw
        /// tree index; moved under a different model, allowed only if it accepts the child; or
        /// reordered within the same parent. When the destination is a model, its track adapter
        /// turns the tree index into a track index for the last two cases.
        /// </summary>
        private void NodeDropped( TreeViewNode _gadgetdropped, TreeViewNode _oldparent, TreeViewNode _newparent, int _newindex )
        {
            if( ReadOnly )
                return;

            // Keeps the model's "Children" notifications from starting Rebuild while the drop is
            // applied; visible items are recomputed once below.
            m_ignoreRebuild = true;

            var src = (IDopeSheetModel)_gadgetdropped.Tag;
            var dst = _newparent.Tag as IDopeSheetModel;

            var dstRes = dst == null ? null : dst.Resource;
            int resIndex = _newindex;

            if( dstRes != null )
            {
                resIndex = dstRes.adapter<GMTrackAdapter>().nodeToTrackIndex(_newindex);
            }

            if( dst == null && _oldparent != _newparent )
            {
                if( src.AllowReorderToRoot )
                    src.SetParent( null, _newindex );
            }
            else if( dst != null && _oldparent != _newparent )
            {
                if( dst.WillAcceptAsChild( src ) )
                    dst.AcceptChild( src, resIndex );
            }
            else
            {
                src.MoveItem( resIndex );
            }

            UpdateVisibleItems();

            m_ignoreRebuild = false;
        }

	    /// <summary>
	    /// Calling the base method lets the transfer go ahead; returning early blocks it. The
	    /// dragged model must allow reordering, a root destination needs AllowReorderToRoot, and a
	    /// model destination must accept the child or qualify under CanReorderWithinParentType.
	    /// </summary>
	    protected override void PreNodeTransfer( TreeViewNode _transferNode, TreeViewNode _destNode, System.Action _nodeTransferOp )
        {
            if( ReadOnly )
                return;

            if( _destNode == null )
                return;

            var transferTag = (IDopeSheetModel)_transferNode.Tag;
            var destTag = _destNode.Tag as IDopeSheetModel;

            if( !transferTag.AllowReorder || ( destTag == null && !transferTag.AllowReorderToRoot ) )
                return;

            if( destTag == null || destTag.WillAcceptAsChild( transferTag ) || CanReorderWithinParentType( transferTag, destTag ) )
                base.PreNodeTransfer( _transferNode, _destNode, _nodeTransferOp );
        }

        /// <summary>
        /// Both models must allow this, both must have a parent, and the parents' resources must
        /// share a resourceType. Two tracks under different parents of the same resource type
        /// therefore pass, even if the destination will not take children.
        /// </summary>
        private bool CanReorderWithinParentType( IDopeSheetModel src, IDopeSheetModel dst )
        {
            if( !src.AllowReorderWithinParentType || !dst.AllowReorderWithinParentType )
                return false;

            // A top-level model has no Parent, so there is no parent type to compare.
            if( src.Parent == null || dst.Parent == null )
                return false;

            var srcParent = src.Parent.Resource;
            var dstParent = dst.Parent.Resource;

            if( srcParent.resourceType != dstParent.resourceType )
                return false;
            
            return true;
        }

        /// <summary>
        /// Returns at once when the state is unchanged; otherwise walks every model tree from
        /// m_items.
        /// </summary>
        public void HideKeyEditors( bool _bHide = true )
        {
            if( m_bHideKeyEditors == _bHide )
            {
                return;
            }

            m_bHideKeyEditors = _bHide;

            for( int i = 0; i < m_items.Count; i++ )
            {
                HideKeyEditors( m_items[i], _bHide );
            }
        }

        /// <summary>
        /// Only SequenceTrackModel rows with a gadget change, but the walk goes on through the
        /// children of every model.
        /// </summary>
        void HideKeyEditors( IDopeSheetModel _node, bool _bHide )
        {
            var track = _node as SequenceTrackModel;
            track?.HierarchyGadget?.HideKeyEditor( _bHide );

            if( _node.HasChildren )
            {
                foreach( var child in _node.Children )
                {
                    HideKeyEditors( child, _bHide );
                }
            }
        }

        protected bool m_bHideKeyEditors;

		/// <summary>
		/// Three modes: a null m_items removes everything; a null _root re-syncs every top-level
		/// model at its list index; a given _root re-syncs only its subtree at its node's current
		/// index under its parent node, or under RootNode. In that last mode _root must already
		/// have a node.
		/// </summary>
		private void Rebuild( IDopeSheetModel _root = null )
        {
            RequireRender = true;
			
			// A new list per pass, so only resources reached now count as current.
			m_currentItems = new List< ResourceBase >();

            TreeViewNode node = null;

            if( m_items == null )
            {
                // Copied with ToList because RemoveModel removes entries from m_nodeMap while it
                // runs.
                foreach( var child in m_nodeMap.ToList() )
                {
                    RemoveModel( child.Key, child.Value );
                }

                VisibleItems = new List<IDopeSheetModel>();
                m_nodeToHierarchyItemMap.Clear();

                // Raised even without listeners, unlike in UpdateVisibleItems, and layout is not
                // dirtied on this path.
                OnChanged.Throw( VisibleItems );
                return;
            }
            else if( _root == null )
            {
                for( int i = 0; i < m_items.Count; ++i )
                {
                    AddChildNodes( m_items[i], RootNode, i );
                }
            }
            else
            {
                TreeViewNode root;

                if( _root.Parent == null || !m_nodeMap.TryGetValue( _root.Parent.Resource, out root ) )
                    root = RootNode;

                node = m_nodeMap[ _root.Resource ];
                int rootIndex = root.Nodes.IndexOf( node );

                AddChildNodes( _root, root, rootIndex );
            }

            // In subtree mode, resources outside the subtree were not visited, so only stale
            // entries whose node lies under the _root node are removed. For example, rebuilding
            // track A leaves unrelated track X in place.
            foreach( var child in m_nodeMap.ToList() )
            {
				if( !m_currentItems.Contains( child.Key ) )
				{
					var treeNode = child.Value;

					if( node != null && FindNode( node, _childNode => _childNode == treeNode ) == null )
						continue;

					RemoveModel( child.Key, child.Value );
				}
            }

            UpdateVisibleItems();
        }

        /// <summary>
        /// Removes children depth-first before the node itself; the child list is copied first
        /// because the recursive calls remove nodes. Both maps lose the entry and the model's
        /// handler is unsubscribed.
        /// </summary>
        private void RemoveModel( GMBaseTrack key, TreeViewNode value )
        {
            var children = value.Nodes.ToList();

            foreach( var childNode in children )
            {
                RemoveModel( ((IDopeSheetModel)childNode.Tag).Resource, childNode );
            }

            m_nodeToHierarchyItemMap.Remove( value );
            RemoveNode( value );
            
            m_nodeMap.Remove( key );
            ((IDopeSheetModel)value.Tag).PropertyChanged.Remove( ModelPropertyChanged );
        }

        /// <summary>
        /// Depth-first, parents before children. A collapsed node is listed but its children are
        /// not: A (expanded, children B and C) then D (collapsed, child E) gives [A, B, C, D].
        /// </summary>
        private void UpdateVisibleItems()
        {
            VisibleItems = new List<IDopeSheetModel>();
            RecurseVisibility( Nodes );

            if ( OnChanged.HasListeners )
                OnChanged.Throw( VisibleItems );

            DirtyLayout();
        }
        
        /// <summary>
        /// Subclasses can supply a different row gadget for a model.
        /// </summary>
        protected virtual GUIBase CreateHierarchyItem( IDopeSheetModel _node )
        {
            return _node.CreateHierarchyGadget();
        }

        /// <summary>
        /// Inserts the gadget at the given index under the parent and records the node-to-gadget
        /// mapping that context menus use.
        /// </summary>
        protected virtual TreeViewNode CreateTreeViewNode( IDopeSheetModel _node, TreeViewNode _parent, int _index )
        {
            var gadget = CreateHierarchyItem( _node );
            var node = AddNode( gadget, _parent, _index );

            m_nodeToHierarchyItemMap.Add(node,gadget);

            return node;
        }

        /// <summary>
        /// Returns null both for a null node and for a node created without a gadget mapping.
        /// </summary>
        protected GUIBase GetHierarchyItemFromNode( TreeViewNode _node )
        {
            if( _node == null )
                return null;

            if( !m_nodeToHierarchyItemMap.ContainsKey( _node ) )
                return null;

            return m_nodeToHierarchyItemMap[ _node ];
        }

        /// <summary>
        /// Set during ToggleExpandCollapseAll so per-node expand and collapse events do not each
        /// recompute VisibleItems.
        /// </summary>
        private bool m_ignoreExpandCollapse;

        /// <summary>
        /// The model's IsReadOnly follows the panel on every pass. New nodes get full setup;
        /// existing ones are only moved into place and have mouse handling and dragging refreshed.
        /// </summary>
        private void AddChildNodes( IDopeSheetModel _node, TreeViewNode _parent, int _index )
        {
            TreeViewNode treeNode;
            _node.IsReadOnly = ReadOnly;

            // Node settings such as drag and drop flags and handlers are applied when the node is
            // created; mouse handling and dragging are refreshed for an existing node as well.
            if( !m_nodeMap.TryGetValue( _node.Resource, out treeNode ) )
            {
                treeNode = CreateTreeViewNode( _node, _parent, _index );
                treeNode.HandleMouseEvents = !ReadOnly;
                treeNode.AllowDrag = !ReadOnly && _node.AllowReorder;
                treeNode.AddDraggedNodesAsSibling = _node.AllowChildren || _node.AllowReorderWithinParentType;
                treeNode.CanDropInto = _node.AllowChildren;

                var nodeParentHierarchyItem = _parent.Tag as IDopeSheetModel;
                if( nodeParentHierarchyItem != null && !nodeParentHierarchyItem.AllowChildren )
                {
                    // Under a parent whose model takes no children, nothing may be dropped beside
                    // this node.
                    treeNode.CanDropAbove = treeNode.CanDropBelow = false;
                }

                treeNode.NodePanel.StyleName = "dope_sheet_hierarchy_node_panel";
                treeNode.NodePanel.Height = _node.TrackHeight;

                treeNode.Tag = _node;

                treeNode.OnIsPickWhipTarget.DoEveryTime( _node.IsPickWhipTarget );
                treeNode.OnPickWhipDropped.DoEveryTime( _node.PickWhipDropped );

                treeNode.OnExpand.DoEveryTime( NodeExpandedOrCollapsed );
                treeNode.OnCollapse.DoEveryTime( NodeExpandedOrCollapsed );

                // Captures treeNode, so each handler refers to its own node.
                treeNode.OnMouseUp.DoEveryTime( (_mx,_my,_b) =>
                {
                    if( ReadOnly )
                        return;

                    if( treeNode.SysFlags.HasFlag( GadgetSystemFlags.SHOW_CONTEXT_MENU ) )
                    {
                        GUIBase _gadget;
                        m_nodeToHierarchyItemMap.TryGetValue( treeNode, out _gadget );
                        ShowContextMenu( _gadget );
                    }
                } );

                treeNode.OnWillAcceptDragGadget.DoEveryTime( (_gadgets,_mx,_my) => TestTreeNodeDragGadget( _node, _gadgets, _mx, _my ) );

                // Subscribed once, when the node is created; removed in RemoveModel and Destroy.
                _node.PropertyChanged.DoEveryTime( ModelPropertyChanged );

                m_nodeMap.Add( _node.Resource, treeNode );
            }
            else
            {
                if( treeNode.ParentNode != _parent )
                {
                    MoveNode( treeNode, _parent ?? RootNode, _index );
                }
                else if( treeNode.ParentNode.Nodes.IndexOf( treeNode ) != _index )
                {
                    MoveNode( treeNode, treeNode.ParentNode, _index );
                }

                treeNode.HandleMouseEvents = !ReadOnly;
                treeNode.AllowDrag = !ReadOnly && _node.AllowReorder;
            }

            // Marks the resource as current so the removal pass in Rebuild keeps its node.
            m_currentItems.Add( _node.Resource );

            if( _node.HasChildren )
            {
                // Counts only children that get nodes, so creation tracks leave no gaps: children
                // [X, creation, Y] place X at 0 and Y at 1. Creation tracks are never marked
                // current, so any node mapped to one is removed.
                int childIndex = 0;
                foreach( var child in _node.Children )
                {
                    if( child.IsCreationTrack )
                        continue;

                    AddChildNodes( child, treeNode, childIndex++ );
                }
            }
        }

        /// <summary>
        /// The first dragged gadget whose Tag is a model but not a ResourceBase decides the result
        /// through this node's AllowChildren; with no such gadget the drag is refused.
        /// </summary>
        protected virtual bool TestTreeNodeDragGadget( IDopeSheetModel _node, List<GUIBase> _gadgets, float _mx, float _my )
        {
            if ( ReadOnly )
                return false;

            if ( _gadgets == null )
                return false;

            for ( int i = 0; i < _gadgets.Count; i++ )
            {
                var child = _gadgets[ i ];

                if ( !( child.Tag is ResourceBase ) && child.Tag is IDopeSheetModel )
                {
                    return _node.AllowChildren;
                }
            }

            return false;
        }

        /// <summary>
        /// "Children" rebuilds the sender's subtree and "TrackHeight" resizes its row; other
        /// property names are ignored.
        /// </summary>
        private void ModelPropertyChanged( object _sender, PropertyChangedEventArgs _e )
        {
            if( m_ignoreRebuild )
                return;

            if( _e.PropertyName == "Children" )
            {
                var node = ( IDopeSheetModel ) _sender;

                Rebuild( node );
            }
            else if ( _e.PropertyName == "TrackHeight" )
            {
                TreeViewNode treeNode;
                if ( m_nodeMap.TryGetValue( ( ( IDopeSheetModel ) _sender ).Resource, out treeNode ) )
                {
                    var trackHeightMeasurement = ( ( IDopeSheetModel ) _sender ).TrackHeight;
                    treeNode.NodePanel.Height = trackHeightMeasurement;
                }
            }
        }

        private void NodeExpandedOrCollapsed( TreeViewNode _self )
        {
            if( m_ignoreExpandCollapse )
                return;

            UpdateVisibleItems();
        }

        /// <summary>
        /// Each node's Tag must hold a model, or the cast fails.
        /// </summary>
        private void RecurseVisibility( IEnumerable<TreeViewNode> _nodes )
        {
            foreach( var child in _nodes )
            {
                var model = (IDopeSheetModel)child.Tag;

                VisibleItems.Add( model );

                if( child.Expanded )
                    RecurseVisibility( child.Nodes );
            }
        }

        /// <summary>
        /// Unsubscribes from every mapped model first, so the models stop calling back into the
        /// destroyed panel.
        /// </summary>
        public override void Destroy()
        {
            foreach( var item in m_nodeMap )
                ( (IDopeSheetModel)item.Value.Tag ).PropertyChanged.Remove( ModelPropertyChanged );

            base.Destroy();
        }
    }
}
