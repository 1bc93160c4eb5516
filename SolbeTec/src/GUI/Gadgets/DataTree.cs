using System;
using System.Collections.Generic;
using System.Linq;
using Core.CoreOS.Input;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Styles;
using SolbeTec.GUI.Layout;
using Key = Core.CoreOS.Input.Key;
using SolbeTec.Graphics;
using static SolbeTec.IDE;
using SolbeTec.KeyboardShortcuts;
using GUIBase = SolbeTec.GUI.GUIBase;

namespace SolbeTec.GUI.Gadgets
{
    public class DataTree<T> : ScrollPanel
    where T : class
    {
		///////////////////////////////////////////////////////////////////////////////////////////////////////////

		public DataTree() : base()
		{
            // The active expand map switches between the unfiltered and filtered maps in
            // BuildViewList. Each map keeps its own state, so clearing a filter restores what the
            // user had expanded.
            m_expandMap = m_unfilteredExpandMap;

			LayoutID = new LayoutID("datatree");

            StyleName = "datatree_default_style";
            Top       = GUIMeasurement.DpiPixels(0);
            Left      = GUIMeasurement.DpiPixels(0);

            ScrollPanelFlags = eScrollPanelFlags.VerticalScroll;

            // Register for events
            OnClientRender.DoEveryTime( ClientRender );

			m_registration_OnPreProcess = WindowManager.OnPreProcess.DoEveryTime( OnPreProcess );

			OnLayoutUpdate.DoEveryTime( LayoutUpdate );

            OnScroll.DoEveryTime( (eGUIDirection _scrollDirection, float _scrollValue) =>
            {
                // Scrolling changes which rows are visible, so gadgets are rebuilt straight away
                // rather than on the next frame.
                UpdateGadgets();
                
                // a parent without its own clip needs to be updated when this tree scrolls.
                if( parent != null && parent.Clip == null )
				{
                    parent.EarlyUpdateGadget(this, false, true);
				}
			});

			HandleMouseEvents = true;
			OnMouseDown.DoEveryTime( OnPanelMouseDown );
			OnMouseUp.DoEveryTime( OnPanelMouseUp );
            OnMouseLeftDoubleClick.DoEveryTime( OnPanelLeftDoubleClick );
		}


		///////////////////////////////////////////////////////////////////////////////////////////////////////////

		public override void Destroy()
		{
			base.Destroy();

			// OnEndDrag was only subscribed when reordering was on. Removing it here also covers
			// trees that never enabled it.
			WindowManager.OnEndDrag.Remove( GlobalEndDrag );

            OnSelectionChanged.ClearListeners();
            OnSelectedByKey.ClearListeners();
            OnNodeDoubleClicked.ClearListeners();
            OnNodeMouseUp.ClearListeners();
            OnNodeMouseDown.ClearListeners();

            m_registration_OnPreProcess?.Remove();

            mContextMenu?.Destroy();

            // Pooled gadgets are detached from the tree, so base.Destroy does not reach them and
            // they are destroyed here.
            if( m_gadgetPool != null )
            {
                foreach( var node in m_gadgetPool )
				{
                    node.Destroy();
				}
			}
		}


		///////////////////////////////////////////////////////////////////////////////////////////////////////////

		public override rect TotalScrollAreaRect
		{
			get
			{
				// The scroll extent comes only from the row count times the fixed row height.
				// Gadgets exist only for visible rows, so the panel cannot measure them. For
				// example, 100 rows at 22 pixels give 2200.
				float height = m_viewList.Count * RowHeight;
				float width = RelativeClipRect.w;

                if( m_UseHorizontalScroll )
				{
                    width = m_contentWidth;
				}

                return new rect(0, 0, width, height);
			}
		}

		/// <summary>The source list of top level items to be displayed</summary>
		public IList<T> SourceList
		{
			get { return m_sourceList; }
			set
			{
				// A new list in an auto-expanding tree starts with all nodes marked. Reassigning
				// the same list, or any list otherwise, collapses everything. UpdateSourceList
				// skips this and keeps expand state.
				var update = StartExpanded && value != null && (object)value != (object)m_sourceList;
				
				m_sourceList = value;

				if (update)
					m_expandMap.MarkAll();
				else
					m_expandMap.ClearAllMarks();

				BuildViewList();
			}
		}

		// treat the tree as a view; use this call to update the contents of the tree.
		// use this when you don't want the SourceList to get dirty marked. 
		public void UpdateSourceList(IList<T> _list)
		{
			m_sourceList = _list;
			BuildViewList();
		}

		/// <summary>
		/// Refresh dynamically created gadgets on all visible rows.  This does not change the row order or make any changes to the
		/// current expand collapse state.
		/// This should be used if external code is adding or removing gadgets in the tree but would like to avoid calling ExpandAll etc...
		/// as this will trigger scrolling.
		/// </summary>
		public void RefreshGadgets()
		{
			m_bUpdateGadgets = true;
		}


		public void RequestRefresh()
		{
			m_bRebuildView = true;
		}

		private IList<T> m_sourceList = null;

		[CSS("expand_icon_style", "style to use for expanded node icon", eCSSMode.Style)]
		public string ExpandedIconStyle { get; set; } = "datatree_expanded_icon";

		[CSS("collapsed_icon_style", "style to use for collapsed node icon", eCSSMode.Style)]
		public string CollapsedIconStyle { get; set; } = "datatree_collapsed_icon";

		[CSS("row_height", "fixed row height in dpi pixels", eCSSMode.Style)]
		public float RowHeightDPI { get; set; } = 22;
		private float RowHeight
		{
			get
			{
				return RowHeightDPI * DPIPixelToScreenConversion;
			}
		}

		[CSS("drop_target_colour", "controls the colour of the highlight behind the gadget the dragged gadget is currently over", eCSSMode.Style)]
		public Colour DropTargetColour { get; set; }

		[CSS("drop_indicator_colour", "controls the colour of the visual drop indicator", eCSSMode.Style)]
		public Colour InverseDropTarget { get; set; }

		[CSS("selection_colour", "selection colour", eCSSMode.Style)]
		public Colour SelectionColour { get; set; } = new Colour(0xAAA08070);

		[CSS("mouseover_colour", "row mouse over colour", eCSSMode.Style)]
		public Colour MouseOverColour { get; set; }

		[CSS("node_line_colour", "node line colour", eCSSMode.Style)]
		public Colour NodeLineColour { get; set; } = new Colour(0xFF404040);

		public bool DrawTreeLines { get; set; } = true;

        public bool DoubleClickToggleExpand { get; set; } = true;

		public bool KeyNavigation = true;

        /// <summary>
        /// First time mouse is moved over a new item it becomes the mouse over item and on this frame
        /// its mouse over colour is drawn, thereafter each frame the mouse over item will be refreshed
        /// and the colour drawn.
        /// </summary>
        public T MouseOverItem
		{
			get { return mMouseOverItem; }
			private set
			{
				if( (object)value != (object)mMouseOverItem)
				{
					mMouseOverItem = value;
					RequireRender = true;
				}
			}
		}

		/// <summary>
		/// Set this to cause the colour to be drawn behind item indefinitely, until it is set to something else or null.
		/// </summary>
		public T HighlightedItem
		{
			get { return mHighlightedItem; }
			set
			{
				if( (object)value != (object)mHighlightedItem )
				{
					mHighlightedItem = value;
					RequireRender = true;
				}
			}
		}

		/// <summary>Allow to select more than one item in the tree at one time</summary>
		public bool MultiSelect { get; set; } = false;

		/// <summary>Enable expand/collapse of tree node with single left mouse click anywhere on the node</summary>
		public bool LeftClickExpand { get; set; } = false;

        public bool StartExpanded { get; set; } = false;

        public bool AllowReorder
        {
			// if this is true then you will be able to drag nodes and reorder them - you should
			// properly set the NodeAcceptsSiblings, NodeAcceptsChildren, NodeReceiveDraggedItems call backs.
			// if you set them, but not this member, you will not get them called presumably.

			// For legacy usage, this also allows to drag and drop resources from one tree to another.
			get { return mAllowReorder; }
            set
            {
				if( value != mAllowReorder )
				{
					mAllowReorder = value;
					AttachPanelDragHandlers(value);
				}
            }
        }

		/// <summary>If this is set then the tree will be given a horizontal scroll bar so that nodes can have their
		/// contents rect be wider than the tree clip rect. It is up to you to make the tree node gadgets have the appropriate widths</summary>
		public bool UseHorizontalScroll
		{
			get { return m_UseHorizontalScroll; }
			set
            {
				if( value != m_UseHorizontalScroll )
                {
					m_UseHorizontalScroll = value;
					SetHorizontalScroll(value);
                }
            }
		}

        /// <summary>
        /// This is the root node into which the filter can pipe all search results into.
        /// If not set (null) it will not appear.
        /// </summary>
        public T AllSearchResultsNode { get; set; } = null;

		/// <summary>
		/// If set, leaf nodes will not be displayed, and the tree will behave as if leaf nodes never existed.
		/// Note that nodes that have become leaf nodes (all of their children are removed) will be hidden
		/// when the view is rebuilt.
		/// </summary>
		public bool HideLeafNodes
        {
			get { return mHideLeafNodes; }
			set
            {
				if( value != mHideLeafNodes )
                {
					mHideLeafNodes = value;
					m_bRebuildView = true;
                }
            }
        }

		/// <summary>Count of items that are in view list</summary>
		public int ItemCount
		{
			get
			{
				// might need to disambiguate from the count of items in the tree if we keep items in the tree that aren't in viewlist.
				return m_viewList.Count;
			}
		}

		/// <summary>
		/// Removes marks from every node in the respective filtered and unfiltered info containers when shouldRemove returns true.
		/// </summary>
		/// <param name="_shouldRemove">Returns true for items that should be removed from the expand maps</param>
		public void TrimExpandMap(Predicate<object> _shouldRemove)
		{
			m_unfilteredExpandMap.Trim(_shouldRemove);
			m_filteredExpandMap.Trim(_shouldRemove);
		}

		/// <summary>The dragged list is available on a drop, or beginning of a drag (if this datatree started it)</summary>
		public List<object> DraggedItems
		{
			get { return m_draggedNodes; }
		}

		/// <summary>The nodegadget you want to display the dragged gadget is currently over</summary>
		private NodeGadget DropTargetNode
		{
			get { return m_dropTargetNode; }
			set
			{
				if( m_dropTargetNode != value )
				{
					RequireRender = true;
					m_dropTargetNode = value;
				}
			}
		}

		/// <summary>The item the dragged gadget is currently over</summary>
		public T DropTargetItem => DropTargetNode?.Item;

		/// <summary>
		/// Specific logic required when true for accepting items - since the root can be an acceptor of items for child insertion.
		/// </summary>
		private bool RootDropTarget
		{
			get { return m_bRootDropTarget; }
			set
			{
				if( m_bRootDropTarget != value)
				{
					m_bRootDropTarget = value;
					RequireRender = true;
				}
			}
		}

		/// <summary>
		/// Attempt to highlight root entries as drop targets for root items. Because whilst you can drag an item into the tree, the tree
		/// had no opportunity to highlight drag targets on the main background of the tree as you do so.
		/// </summary>
		private float RootDropMargin
		{
			get { return 15; }
		}

		/// <summary>The action to perform to generate per tree gadgets displayed for each item in the tree</summary>
		public CreateNodeGadgetDel CreateNodeGadget = (item) =>
		{
			throw new Exception( "CreateNodeGadget method must be supplied" );
		};

		/// <summary>The action to perform to update the viz of a gadget when it is recycled</summary>
		public UpdateNodeGadgetDel UpdateNodeGadget = ( g, item ) =>
		{
			throw new Exception( "UpdateNodeGadget method must be supplied" );
		};

		/// <summary>This function should return the list of child T's to display under T</summary>
		public GetChildrenDel GetNodeChildren = ( item ) =>
        {
            throw new Exception( "GetNodeChildren method must be supplied" );
        };

		/// <summary>Return a list of all selected items in the tree converted back to the type of T</summary>
		public List<T> SelectedItems
		{
			get
			{
				// Keys that are not of type T are dropped from this list, so it can be shorter
				// than SelectedItemsMap.
				return m_selectedNodes.Select( _key => _key as T).Where( _item => _item != null ).ToList();
			}
		}

		/// <summary>
		/// Get the selected node keys. ensure you just look at the keys. the key of a node is a T, but may be filtered due to re-sorting etc..
		/// </summary>
		public HashSet<object> SelectedItemsMap
        {
            get { return m_selectedNodes; }
        }

		/// <summary>
        /// If multi-select is enabled, this will return the first selected item (or null if nothing is selected)
        /// </summary>
        public T SelectedNode
        {
			get { return SelectedItems.FirstOrDefault(); }
		}

		/// <summary>
		/// The node to select. Use this when requesting to select the nodes - as the tree will need to perform its next select operation *after*
		/// it has built its view list (because we are doing a system that supports a pattern of expanding tree nodes to find the target node).
		/// </summary>
		public T NodeToSelect
		{
			get { return m_nodeToSelect; }
			set
			{
				m_nodeToSelect = value;
				// The setter always replaces the whole selection at the next rebuild.
				// SelectAndScrollToNode overrides this flag afterwards to allow adding.
				m_selectSingleNode = true;
				m_bRebuildView = true;
			}
		}
		/// <summary>
		/// Returns true if specifed item is in the view list
		/// </summary>
		public bool IsItemInViewList(T item)
		{
			ViewItem vi = m_viewList.FirstOrDefault(_vi => { return _vi.Item == item; });
			return vi != null;
		}

		//////////////////////////////////////////////////////////////////////////////////////////
		private List<ViewItem> m_viewList = new List<ViewItem>();
		private List<NodeGadget> m_gadgetPool = new List<NodeGadget>( 20 );

		/// <summary>
		/// Derived from the user's chosen items to expand or collapse. Some mapping method need to be adopted to determine
		/// which items exist within the tree, but are not expanded. For example, the filtering of the asset tree might cause
		/// entire subtrees to disappear. But a store of the item expanded state needs to persist, such that when the tree is
		/// unfiltered the states remain as when the user left it.
		/// </summary>
		private ItemCheckmarkContainer<object> m_expandMap;
        private ItemCheckmarkContainer<object> m_unfilteredExpandMap = new ItemCheckmarkContainer<object>();
        private ItemCheckmarkContainer<object> m_filteredExpandMap = new ItemCheckmarkContainer<object>();


        private bool               m_bUpdateGadgets = false;
		private bool               m_bRebuildView = false;
		private float              m_panelContentHeight = -1f;
		private float              m_contentWidth; // The content width, only valid when horizontal scrolling is on.
		private List<T>            m_itemsOpenedThisTime;
		private HashSet<object>    m_selectedNodes = new HashSet<object>();
		private SystemWeakEventRegistration<PreProcessEvent> m_registration_OnPreProcess;

        // Invoked when the context menu goes to be built, in case owner wants to explicitly specify the contextmenu to use for custom entry selections etc...
        public GetContextMenuDel GetContextMenu = null;

		/// <summary>True by default, this will show a standard set of operations on the tree like expand all, select all...</summary>
		public bool ShowDefaultContextMenuItems { get; set; } = true;
        ////////////// Some delegates that need to be overridden in child classes


        // sort the given items according to selector
        public delegate IEnumerable<T> SortItemsDel( IEnumerable<T> items );
        public SortItemsDel SortItems = null;


        //////////////////////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Returns true if the tree is currently filtered.
        /// controls the behaviour of how we use m_filterNodes, and whether to perform filtering or straight building of the tree.
        /// </summary>
		public bool IsFiltered {
            get { 

                return m_filterNodes != null; 
            }
        }
        // this is a hierarchical tree of items that need to be displayed by the treeview - this is useful because the 'filter' action could 
        // remove necessary parent items from the existing tree structure, and there was no obvious way to extend the tagging system 
        // to incorporate a 'need this node too' sentinel value.
        private List<FilterNode> m_filterNodes = null;
        private class FilterNode
        {
            public T                Item;        // need this to get back the gadget that created this item.
            public List<FilterNode> Children;

            public FilterNode( T _item )
            {
                Item = _item;
            }
            public void AddChild( FilterNode node )
            {
                if( Children == null )
                    Children = new List<FilterNode>();
                Children.Add( node );
            }
        };    


		///////////////////////////////////////////////////////////////////////////////////////////////////////////

		/// <summary>
		/// A function to determine whether parent items should be displayed given the filter text etc...
		/// userNotesObject is an arbitrary userobject that contains whatever filter parameters your filter function will need..
		/// </summary>
		public delegate bool FilterItemDel( object userNotesObject, T _item, ref uint _parentFlags );

        // called once when a filtered tree is about to be rebuilt. returns an arbitrary userNotesObject
        // of some kind that is to be passed in to Items passed to FilterItemDel below. Return null to not use it.
        public Func<object> StartFilterTreeFunction;

		// Return true if the given item _item should appear in the tree given the filter.
		// use the OR of _parentFlags | thisitems flags to set the _parentFlags for your 
		// childitems tree parents.
        public FilterItemDel FilterFunction;

		/// <summary>
		/// Called from the 'this' datatree when a source item is received into the tree via drag drop
		/// </summary>
		public delegate void NodeReceiveDraggedItemsDel( T _node, List<object> _items, eDropLocation _dropLocation );
		public NodeReceiveDraggedItemsDel NodeReceiveDraggedItems;

        public delegate bool NodeAcceptDel( T _node, IEnumerable<T> _draggedNodes );
		/// <summary>
		/// This function is called by the DataTree whose nodes are the _draggedNodes
		/// and if it returns true, then the tree under the mouse as determined in OnDragOver will call
		/// NodeReceiveDraggedItems to determine what the recipient tree wants to do with those items.
		/// </summary>
		/// <param name="_target">The item under the mouse as the drag target</param>
		/// <param name="_draggedNodes">The items currenting being dragged around</param>
		public NodeAcceptDel NodeAcceptsChildren = ( _target, _items ) =>
		{
			return false;
		};

		/// <summary>
		/// This function is called by the DataTree whose nodes are the _draggedNodes
		/// and if it returns true, then the tree under the mouse as determined in OnDragOver will call
		/// NodeReceiveDraggedItems to determine what the recipient tree wants to do with those items.
		/// </summary>
		/// <param name="_target">The item under the mouse as the drag target</param>
		/// <param name="_draggedNodes">The items currenting being dragged around</param>
		public NodeAcceptDel NodeAcceptsSiblings = ( _target, _items ) =>
		{
			return false;
		};
		
		private List<object> m_draggedNodes = null;
		private bool m_bNodeDragging = false;
		private float m_nodeHoverTime = 0;
		private static float kDropAbove = 0.3f; // 0 - 1. Above this we will highlight the tree node as a sibling drop target. if you are below the band then you will be highlighted for adding as a child
		private eDropLocation m_dropLocation = eDropLocation.Into;
		private NodeGadget m_dropTargetNode = null;
		private bool m_bRootDropTarget = false;
		private T m_nodeToSelect;
		private bool m_selectSingleNode;
		private bool m_selectNodeOnMouseUp;
		private object m_lastSelectedNodeKey;
		// events
		public WeakEventStruct<SelectionChangedEvent> OnSelectionChanged = new WeakEventStruct<SelectionChangedEvent>();
		public WeakEventStruct<KeySelectionEvent> OnSelectedByKey = new WeakEventStruct<KeySelectionEvent>();
		public WeakEventStruct<NodeDoubleClickedEvent> OnNodeDoubleClicked = new WeakEventStruct<NodeDoubleClickedEvent>();
        public WeakEventStruct<NodeMouseEvent> OnNodeMouseUp = new WeakEventStruct<NodeMouseEvent>();
        public WeakEventStruct<NodeMouseEvent> OnNodeMouseDown = new WeakEventStruct<NodeMouseEvent>();

		public delegate void SelectionChangedEvent( List<T> _selectedNodes );

		public delegate void KeySelectionEvent(T _item);

		public delegate void NodeDoubleClickedEvent(T _item);

		public delegate void NodeMouseEvent(T item, eMouseButtons _buttons);
        
        public bool EnterKeySimulatesMouseDown { get; set; } = false;

		/////////////////////////////////////////////////////////////////////////////////
		private class ViewItem
		{
            public ViewItem( T _item )
            {
                Item = _item;
            }
            public ViewItem( FilterNode _fnode )
            {
                FilterNode = _fnode;
                Item = _fnode.Item;
            }
            public T      Item;
            public bool   LastChild;
            public bool   HasChildren;
			public int    Depth;
            public ViewItem ParentNode;
			public object Key
            {
                get { return Item; }
            }
			public float  ContentWidth; // only maintained if horizontal scroll is on. Records the max width of the node gadget.
            public FilterNode ///< relevant only for filtered trees: the datatree hierarchy needs to bridge the structural difference between hiding nodes in a filtered tree, while maintianing the original data structure.
                              /// for example if the original structure was: a: { c {d,e}, f: {g, h} } . Filtering with ab would hide d,e,f,h ... the tree displayed should still
                              /// reflect the original structure, but just missing entire subbranches.
                              FilterNode;
		};

		/////////////////////////////////////////////////////////////////////////////////
		
		private void SetHorizontalScroll( bool _set )
		{
			if( _set )
				ScrollPanelFlags |= eScrollPanelFlags.HorizontalScroll;
			else
				ScrollPanelFlags &= ~eScrollPanelFlags.HorizontalScroll;
		}
		private void UpdateHScrollContentWidth()
		{
			foreach( GUIBase item in ChildGadgets )
			{
				NodeGadget g = item as NodeGadget;
				if( g != null )
                {
					// The measured width includes the left offset and a 2 dpi pixel margin. The
					// tree-wide width only grows here and is reset by BuildViewList.
					g.ViewItem.ContentWidth = g.RelativeContentRect.w + g.RelativeContentRect.left + 2 * DPIPixelToScreenConversion;

					m_contentWidth = Math.Max( m_contentWidth, g.ViewItem.ContentWidth );
				}
			}
		}

		private void LayoutUpdate( bool _updated, rect _contentArea, rect _clipArea )
		{
			// The gadget set depends on the content height through the number of visible rows, so
			// any height change forces a refresh.
			if (_contentArea.h != m_panelContentHeight)
			{
				m_panelContentHeight = _contentArea.h;
				m_bUpdateGadgets = true;
			}
		}

		virtual protected void OnPreProcess(TimeSpan _delta)
		{
			// set the drag and drop variables early in case user decides to draw before left/right panel update
			DropTargetNode = null;
			RootDropTarget = false;

			// A rebuild always sets m_bUpdateGadgets, so the gadget pass after it picks up the new
			// list in the same frame.
			if( m_bRebuildView )
				BuildViewList();

			if( m_bUpdateGadgets )
				UpdateGadgets();

            // mouse over items.
			// if this tree is hidden, actually we need to still update the mouse over item.
			// due to the vagaries of code, depending as this does on laid out gadgets to calcuate the actual mouse over item, but a user requesting the mouse
			// over item in postprocess, it needs to be current in post process!

			// BUT DISABLE IF MOUSE BUTTONS ARE DOWN.
			{
				// The hover item is frozen while any mouse button is held, so a press or drag
				// keeps the row it started on. It is also only tracked when a mouse over colour is
				// set.
				if( MouseOverColour != null && ( WindowManager.MouseButtons & ( eMouseButtons.Left | eMouseButtons.Right | eMouseButtons.Middle ) ) == 0 )
				{
					float x = WindowManager.MouseX - AbsoluteClipRect.x;
					float y = WindowManager.MouseY - AbsoluteClipRect.y;
					T newitem = default(T);

					// There is no lower bound check on y against the clip height. Rows past the
					// bottom are rejected by the index range test instead.
					bool inpanel = x >= 0 && x < RelativeClipRect.w && y >= 0;
					if( inpanel )
					{
						float yoffset = -VerticalScrollValue;

						// Worked numbers: with a scroll of 100, 22 pixel rows and the mouse 30
						// pixels below the clip top, (30 + 100) / 22 = 5, which is view index 5.
						// This maps straight into m_viewList, so it works even when the tree is
						// hidden and no gadgets are laid out.
						int idx       = (int)( ( y - yoffset ) / RowHeight ); // assumes constant tree item height
						if( idx >= 0 && idx < m_viewList.Count )
						{
							var viewItem = m_viewList[idx];
							newitem      = viewItem.Item;
						}
					}

					MouseOverItem = newitem;
				}
			}
		}

        public void UpdateFilter( bool _filter )
        {
            if (_filter)
            {
                RebuildFilteredTree();
            }
            else
            {
                m_filterNodes = null;
            }
            BuildViewList(); // we can either set filtered to false, or rebuild the pre-filtered set.
        }
        /// This function will create a tree of FilterNode's that can be visited to build the complete list of viewItems to be displayed.
        /// The filter is used to determine what items pass the filter. This builds a smaller list of viewItems. This function also perserves
        /// the heirarchy of the source tree - it works by building up the tree of items passing the filter via descendant extra logic.
        /// The need for the filter tree is to ensure that the heirarchy of the viewItems shown matches that of the source tree - even while some items have been
        /// filtered out due to the filter routine.
        private void RebuildFilteredTree()
        {
            // start a filter operation with an arbitrary userobject thay will get passed back to us as
            // we build the filter viewItems.
            object filterFunctionUserObject = StartFilterTreeFunction != null ? StartFilterTreeFunction() : null;
            
            bool BuildFilterList(T _item, HashSet<T> _map, uint _parentFlags)
            {
                bool show = FilterFunction( filterFunctionUserObject, _item, ref _parentFlags );

                var childrenShow = false;
                var children = GetNodeChildren(_item);
                // The whole subtree is visited even after the node itself passes, because every
                // matching descendant must be recorded in the set.
                if (children?.Any() == true)
                {
                    foreach (var child in children)
                        childrenShow |= BuildFilterList(child, _map, _parentFlags);
                }

                // A parent is kept whenever any descendant passes, so matches stay reachable
                // through their ancestors. The flags are passed by value, so a node's flag changes
                // reach only its own subtree, never its siblings.
                show |= childrenShow;
                ///////
                if (show)
					_map.Add( _item );

                return show;
            }

            HashSet<T> itemMap = new HashSet<T>();

            uint parentFlags = 0;
            foreach( var item in m_sourceList )
			{
                BuildFilterList(item, itemMap,parentFlags);
			}


            m_filterNodes = new List<FilterNode>();

            // always expand all when a filter is applied.
            m_filteredExpandMap.MarkAll();

            BuildFilterNodes( m_sourceList, null, itemMap);
        }

        /// Given m_filterNodes and m_sourceList (our original tree structure) this function will build a new tree of FilterNode's that preserve the original 
        /// heirarchy of the SourceList, but which is a tree that needs to be parsed to build the m_viewItem based nodes used to render the tree.
        private void BuildFilterNodes(IEnumerable<T> _items, FilterNode _parentNode, HashSet<T>_itemSet )
        {
            // Order and structure come from the source tree. The set only decides membership, so
            // the filtered tree keeps the original hierarchy and sorting.
            var selectedItems = _items.Where(_item => _itemSet.Contains(_item));
            var sortedItems = SortItems != null ? SortItems(selectedItems) : selectedItems;

            foreach ( var item in sortedItems)
            {
                var children = GetNodeChildren(item);
                // In the filtered tree only a null child list counts as a leaf. An empty list is
                // still treated as a node.
                if (HideLeafNodes && children == null)
                    continue;

                var parentNode = new FilterNode( item );
                if ( _parentNode == null )  // build root node list.
                    m_filterNodes.Add( parentNode );
                else             // recursively build bushy children
                    _parentNode.AddChild( parentNode );
                
                if (children?.Any() == true)
                {
                    BuildFilterNodes(children, parentNode, _itemSet );
                }   
            }
        }

        /// <summary>
        ///   Builds List<ViewItem> m_viewList either from the source list or, when filtered, from the FilterNodes.
        ///    expand states are irrelevenat to the filtered stage, as they are default states when dealing with filters. E.g. expand all.
        /// </summary>
        private void BuildViewList()
        {
			// will only be important when we are horizontalscrolling and we need to reconstruct the view list:
			// this map is used to perserve column widths (param contentWidth in individual viewitems) until we rebuild the gadgets. otherwise 
			// the contentwidth would be recalculated as the columns shrink.
			Dictionary<object, float> viewItemContentWidths = null;

            // Known content widths are carried across the rebuild by item, so the horizontal
            // extent does not shrink before the new gadgets are measured.
            if (m_UseHorizontalScroll)
            {
                viewItemContentWidths = new Dictionary<object, float>();
				foreach( var existingItem in m_viewList )
				{
					if( existingItem.ContentWidth != 0 )
						viewItemContentWidths[ existingItem.Key ] = existingItem.ContentWidth;
				}
            }
			
			m_viewList.Clear();

			m_bUpdateGadgets = true;
			m_bRebuildView = false;


			ViewItem viewItem = null;
            int depth = 0;

            if (!IsFiltered)
            {
                m_expandMap = m_unfilteredExpandMap;
                var items = SourceList;
                var sortedItems = SortItems != null ? SortItems(items) : items;
				if( sortedItems != null )
				{
					foreach(var item in sortedItems)
					{
						viewItem = new ViewItem(item);

						m_viewList.Add(viewItem);
						AddChildNodes(viewItem, depth + 1);
					}
				}
				// Only the last root gets LastChild. viewItem holds the last root added because
				// children are added through their own locals.
				if( viewItem != null )
					viewItem.LastChild = true;
			}
            else
            {
                m_expandMap = m_filteredExpandMap;

                var filterRoots = m_filterNodes;

                /// we now have a tree of filterNodes that are the only items to appear in the tree view. 
                /// we can build the m_viewList like normal (below).
                if( AllSearchResultsNode != null )
					m_viewList.Add( new ViewItem( AllSearchResultsNode ) );

                foreach( var item in filterRoots )
                {
                    viewItem = new ViewItem(item);

                    m_viewList.Add(viewItem);
                    AddChildNodesFiltered(viewItem, depth + 1);
                }
            }

			// The width is rebuilt only from carried-over rows. Rows new to the view add theirs
			// once UpdateHScrollContentWidth measures them after layout.
			m_contentWidth = 0; // will be set below
			if( m_UseHorizontalScroll )
			{
				foreach( var viewItem2 in m_viewList )
				{
					if( viewItemContentWidths.TryGetValue( viewItem2.Key, out float contentWidth ) )
					{
						viewItem2.ContentWidth = contentWidth;
						m_contentWidth = Math.Max( m_contentWidth, contentWidth );
					}
				}
			}

            // Update scroll position once potentially new items have been added
			if( m_itemsOpenedThisTime != null )
			{
				// Max picks the opened item lowest in the view. Items no longer in the view give
				// -1 and are skipped by the check below.
				int lastOpenedItemIndex = m_itemsOpenedThisTime.Select( item => { return GetIndexOfNode( item ); } ).Max();
				m_itemsOpenedThisTime = null;

				if( lastOpenedItemIndex >= 0 )
				{
					ScrollViewAfterExpansion( lastOpenedItemIndex );
				}
			}

			// restore selection from prior to refresh.
			if( NodeToSelect != null )
			{
				// When SelectNodes throws an event, client code can call SelectNodes to try and manipuate the values in the selected nodes
				// However, since we're within a SelectNodes call currently, we will subsequently overwrite the values that they set.
				// So, to try and avoid this, only throw an event if the event has actually 'changed'
				var oldSelection = m_selectedNodes.ToHashSet();

				// m_selectSingleNode is true when the request came from the NodeToSelect setter,
				// and comes from _clearCurrent when it came from SelectAndScrollToNode. A
				// single-select tree always replaces.
				if( m_selectSingleNode || MultiSelect == false )
				{
					m_selectedNodes.Clear();
				}

				m_selectedNodes.Add(m_nodeToSelect);

				ScrollToNode(m_nodeToSelect);
				m_nodeToSelect = null;

				if( oldSelection.SetEquals( m_selectedNodes ) == false )
					ThrowSelectionChanged();
			}

			// remove anything from the treeview which is no longer visible. this could happen due to collapsing a treeview node which
			// contains/is a selected item.
			if( m_selectedNodes.Any() )
			{
				var previouslySelectedNodeCount = m_selectedNodes.Count();
				var itemsInViewList = new HashSet<object>(m_viewList.Select(_viewItem => _viewItem.Item));
				m_selectedNodes.IntersectWith( itemsInViewList );

				if( m_selectedNodes.Count() != previouslySelectedNodeCount )
					ThrowSelectionChanged();
			}
		}

        /// <summary>
        /// Given the item index into the view list (not item index, since item index is most meaningful when presenting items
        /// v. their original structure)
        /// This method uses the index as a reference for the last expanded item and presents it and the
        /// last child underneath it in view.
        /// </summary>
        /// <param name="nodeIndexExpanded">Specifies the view item index to expand</param>
		private void ScrollViewAfterExpansion(int nodeIndexExpanded)
		{
			// This scrolls to the last visible descendant first and then back to the node. If the
			// expansion fits, both are in view. If not, the expanded node stays in view.
			int lastChildIndex = FindLastExpandedChildIndex(nodeIndexExpanded);

			// Scroll to the last child
			ScrollToViewIndex(lastChildIndex);

            // Scroll back to the node that was expanded (could be too far down if viewing the last row).
            ScrollToViewIndex(nodeIndexExpanded);
		}

        /// <summary>
        /// Returns true if the node with the given key is expanded.
        /// </summary>
        public bool IsNodeExpanded(object _key)
        {
            return m_expandMap.IsMarked(_key);
        }

		/// <summary>
		/// Given a node, query it wrt hideleafnodes, produce a list of elements.
		/// </summary>
		/// <param name="_node"></param>
		/// <returns></returns>
		IEnumerable<T> GetDisplayedNodeChildren( T _node )
        {
	        var result = GetNodeChildren(_node);
	        if (HideLeafNodes)
	        {
				if (result == null)
					return null;
				// A child is hidden only when its own children are null. Children that return an
				// empty list stay visible. GetNodeChildren runs again for every child each time.
				return result.Where( _childNode => {
					var children = GetNodeChildren?.Invoke( _childNode );
					return children != null;
				} );
	        }
	        return result;
        }

		private void AddChildNodes(ViewItem _node, int depth)
		{
            var children = GetDisplayedNodeChildren(_node.Item); // hide leafnodes..
			// HasChildren reflects the displayed children, so with HideLeafNodes a node whose
			// children are all leaves shows no expand icon.
			_node.HasChildren = children != null && children.Any();

			if (!_node.HasChildren)
				return;
			if (m_expandMap.IsMarked( _node.Key ))
			{
				var sortedChildren = SortItems != null ? SortItems(children) : children;
				ViewItem lastChildNode = null;
				foreach(var childItem in sortedChildren)
				{
					lastChildNode = new ViewItem( childItem );
					lastChildNode.Depth = depth;
                    lastChildNode.ParentNode = _node;

					m_viewList.Add(lastChildNode);

					AddChildNodes(lastChildNode, depth+1);
				}
				if (lastChildNode != null)
					lastChildNode.LastChild = true;
			}
		}
        /// Almost the same as AddChildNodes but difference is the Filtered tree, not the source tree.
        /// The FilterTree hide leaf nodes and sorting order are already taken into account, so we don't need to do that check
        /// here based on whether filtered or not.
        private void AddChildNodesFiltered(ViewItem _node, int depth)
        {
            var children = _node.FilterNode.Children;
            if (children?.Any() == true) // remember this is for _filterNodes.Children.
            {
                _node.HasChildren = true;

                if (m_expandMap.IsMarked(_node.Key))
                {
                    ViewItem lastChildNode = null;
                    foreach (var childItem in children)
                    {
                        lastChildNode = new ViewItem(childItem);
                        lastChildNode.Depth = depth;
                        lastChildNode.ParentNode = _node;

                        m_viewList.Add(lastChildNode);

                        AddChildNodesFiltered(lastChildNode, depth + 1);
                    }
                    if (lastChildNode != null)
                        lastChildNode.LastChild = true;
                }
            }
        }
        

		///<summary>method that attempts to reuse the existing visible views in the current scroll clip space</summary>
		private void UpdateGadgets()
		{
			m_bUpdateGadgets = false;

			Dictionary<T, NodeGadget> oldGadgets = new Dictionary<T, NodeGadget>();

			// recycle all the existing realised but hidden gadgets
			while (ChildGadgets.Count > 0)
			{
				var nextGadget = ChildGadgets.Last() as NodeGadget;
				if (nextGadget != null )
				{
					nextGadget.RemoveFromParent();
					oldGadgets[ nextGadget.ViewItem.Item ] = nextGadget;
				}
			}

			float rowh = RowHeight;
			rect viewRect = RelativeClipRect;

			// Worked numbers: a 100 pixel clip with 22 pixel rows gives (int)(100 / 22) + 2 = 6
			// rows. The extra two cover a partly shown row at the top and one at the bottom. A
			// zero or negative clip or row height creates no gadgets.
			int numVisibleRows = (viewRect.h > 0 && rowh > 0) ? (int)(viewRect.h / rowh) + 2 : 0;
			float yOffset = -VerticalScrollValue;
			// The first row to realise is the one under the top of the scrolled view. For example,
			// a scroll value of 50 with 22 pixel rows gives index 2, placed at y = 44. That row is
			// partly hidden above the clip.
			int visStartIndex = (int)( -yOffset / rowh );

			float yv = visStartIndex * rowh;

			GUIMeasurement measure = GUIMeasurement.NativePixels(rowh);

			// margin determined by style
			float indentWidth = ChildIndent.ToPixels( this );

			// add gadgets to fill in empty clip space.
			for (int i=0; i < numVisibleRows; ++i)
			{
				int index = i  + visStartIndex;
				if (index >= 0 && index < m_viewList.Count)
				{
					ViewItem viewItem = m_viewList[index];

					T item = viewItem.Item;
					float marginLeft = viewItem.Depth * indentWidth;

					NodeGadget nodeGadget;
					// An item that was already on screen keeps its own gadget, so its content
					// gadget state follows the item across scrolls. Only items that are new to the
					// view take a pooled or freshly created gadget.
					if( oldGadgets.TryGetValue( item, out nodeGadget ) )
					{
						// reuse old gadget.
						oldGadgets.Remove(item);
					}
					else
					{
						// recycle or create new gadget
						if (m_gadgetPool.Any())
						{
							// Pooled gadgets were built for other items by CreateNodeGadget.
							// UpdateNodeGadget below is the only thing that repoints their content
							// at the new item, so it must fully restate the content for any item.
							nodeGadget = m_gadgetPool.Last();
							m_gadgetPool.RemoveAt(m_gadgetPool.Count-1);
						}
						else
						{
							GUIBase gadget = CreateNodeGadget(item);
							// Without horizontal scrolling, content gadgets are stretched to the
							// tree width. With it, they keep their own widths so the widest row
							// can set the scroll extent.
							if( !UseHorizontalScroll )
							{
								gadget.Width = GUIMeasurement.OneHundredPercent;
								gadget.WidthFlags = eGUIAlignmentFlags.ScaleToFit;
							}
							nodeGadget = new NodeGadget(this, gadget);

							// Handlers are attached only when a gadget is created. Pooled gadgets
							// keep them, so they read the current row through nodeGadget.ViewItem
							// rather than capturing an item.
							AttachNodeEvents(nodeGadget);
						}
					}

					// The view item must be set before UpdateNodeGadget runs, so the expand icon
					// and NodeKey reflect the row being shown.
					nodeGadget.Update(viewItem);
					UpdateNodeGadget(nodeGadget.ContentGadget, item);
					nodeGadget.Top = GUIMeasurement.NativePixels( yv );
					nodeGadget.Height = measure;
					nodeGadget.m_expandIcon.MarginLeft = GUIMeasurement.NativePixels(marginLeft);
					nodeGadget.m_expandIcon.Width = measure;
					nodeGadget.m_expandIcon.Height = measure;

					// A row can be dragged if its content allows dragging or the tree allows
					// reordering. It is restated on every reuse because pooled gadgets carry the
					// previous item's flag.
					nodeGadget.AllowDrag = nodeGadget.ContentGadget.AllowDrag || AllowReorder;
					// The content gadget's Tag is copied up so drags that start from the row carry
					// it. NodeWillAcceptDragGadget reads the Tag to recover dragged items.
					nodeGadget.Tag = nodeGadget.ContentGadget.Tag;

					// Gadgets are appended in row order. GetNodeAtMousePos relies on
					// ChildGadgets[i] being the i-th visible row.
					AddChildGadget(nodeGadget, -1);

					yv += rowh;
				}
			}

			// stuff no longer coming to view
			foreach (var kvp in oldGadgets)
			{
				m_gadgetPool.Add(kvp.Value);
			}

			// Update the 'ContentWidth's so that our horizontal scroll bars look appropriate.
			if( m_UseHorizontalScroll )
			{
				// Content widths can only be measured after layout has sized the new gadgets, so
				// the measurement is deferred to the next post-layout pass.
				OnPostLayoutUpdate.DoOnce( (_updated, _contentArea, _clipArea) =>
				{
					UpdateHScrollContentWidth();
				});
			}
		}

        private const float kScrollWidthMargin = 2;

		///<summary>called when a new node is selected. the parent filters will be opened to the node, that node will be scrolled to the
		/// required place and the gadget created if necessary and populated with data</summary>
		public void SelectAndScrollToNode(T _node, bool _clearCurrent = true)
		{
			// if the viewlist is rebuilding then we can't select this node because it doesn't exist in the tree.
			// set the target node and next time the viewlist is rebuilt, we can select it.
			if (m_bRebuildView)
			{
				NodeToSelect = _node;
				m_selectSingleNode = _clearCurrent;
				return;
			}

			if (_clearCurrent || !MultiSelect)
				m_selectedNodes.Clear();

			m_selectedNodes.Add(_node);

            ScrollToNode(_node);

			ThrowSelectionChanged();
		}

        /// <summary>
        /// Deselect the node in the tree. Doesn't scroll to it.
        /// </summary>
        /// <param name="_node"></param>
        public void DeselectNode( T _node)
        {
            if (m_selectedNodes.Remove( _node ))
			{
				RequireRender = true;
				ThrowSelectionChanged();
			}
		}

        /// <summary>
        /// Ensures that the specified node is *the only* selected node in the tree, your other calls to
        /// select could add any number of items.
        /// </summary>
        public void SelectSingleNodeOnly( T _node )
		{
			if (m_selectedNodes.Count == 1 && m_selectedNodes.Contains(_node))
				return;
			
			m_selectedNodes.Clear();
			m_selectedNodes.Add(_node);

			ThrowSelectionChanged();
		}

		/// <summary>
		/// Clears the current selection given a list of nodes to select
		/// </summary>
		public void SelectNodes( IEnumerable<T> nodes, bool _clearCurrent = true )
		{
            if (_clearCurrent)
			    m_selectedNodes.Clear();
			foreach(var item in nodes)
			{
				m_selectedNodes.Add(item);
			}

			m_lastSelectedNodeKey = null;
			RequireRender = true;

            ThrowSelectionChanged();
		}


		/// <summary>
		/// Expands the given node.
		/// </summary>
		/// <param name="_node"></param>
		public void ExpandNode(T _node)
		{
			if (!m_expandMap.IsMarked(_node))
			{
				// only expands when there are children!
				var children = GetNodeChildren(_node);
				if( children == null || !children.Any() )
					return;

				m_expandMap.MarkItem(_node);
				m_bRebuildView = true;
			}
		}

		/// <summary>
		/// Expands the node. this is called when left clicking the node
		/// </summary>
		/// <param name="_nodeGadget"></param>
		private void ExpandNodeGadget(NodeGadget _nodeGadget)
		{
			var viewItem = _nodeGadget.ViewItem;
			if (!m_expandMap.IsMarked(viewItem.Key))
			{
				// only expands when there are children!
				var children = GetNodeChildren(viewItem.Item);
				if( children == null || !children.Any() )
					return;

				m_expandMap.MarkItem(viewItem.Key);

				if( m_itemsOpenedThisTime == null )
					m_itemsOpenedThisTime = new List<T>();
				m_itemsOpenedThisTime.Add( viewItem.Item );

				m_bRebuildView = true;
			}
		}

		/// <summary>
		/// Returns the index of the last expanded node using the specifed node as the starting point
		/// </summary>
		private int FindLastExpandedChildIndex(int index)
		{
			if (index < 0 || index >= m_viewList.Count)
			{
				throw new ArgumentOutOfRangeException("index", "Index is out of range.");
			}

			int depth = m_viewList[index].Depth;

			// Traverse forward to find the last child node
			int currentIndex = index + 1;
			// Descendants follow a node contiguously with greater depth. The first row at the same
			// or a lower depth ends the subtree. A node with no visible children returns its own
			// index.
			while (currentIndex < m_viewList.Count && m_viewList[currentIndex].Depth > depth)
			{
				currentIndex++;
			}

			// The last child node is at currentIndex - 1
			return currentIndex - 1;
		}

		public void ExpandSelectedChildren()
		{
			if (m_selectedNodes.Any())
			{
				foreach (var node in m_selectedNodes)
				{
					// The cast assumes every selected key is a T. Keys come from view items, which
					// hold T.
					MarkAllExpandableDescendantsAsExpanded((T)node);
				}

				m_bRebuildView = true;
			}
		}

		/// <summary>
		/// Mark all the specific nodes, rooted at this one, for expansion
		/// </summary>
		private void MarkAllExpandableDescendantsAsExpanded(T rootNode)
		{
			void recurse(T node)
			{
				var children = GetDisplayedNodeChildren(node);
				if (children == null || !children.Any())
					return;

				// only expand nodes that have children.
				m_expandMap.MarkItem(node);

				foreach (var child in children)
					recurse(child);
			}

			if( m_itemsOpenedThisTime == null )
				m_itemsOpenedThisTime = new List<T>();
			m_itemsOpenedThisTime.Add( rootNode );

			// recursively expand child nodes, starting from the root node.
			recurse(rootNode);
		}

		/// <summary>
		/// Returns true if *anything* recursively parented to the selected nodes can be expanded
		/// </summary>
		/// <returns></returns>
		public bool IsThereAnythingExpandableInSelection()
		{
			foreach (var node in m_selectedNodes)
			{
				if (IsAnythingExpandableInSubtree((T)node))
					return true;
			}
			return false;
		}


		/// <summary>
		/// Returns true if anything in the node hierarchy in this subtree is expandable, that is, it has children and not expanded.
		/// </summary>
		private bool IsAnythingExpandableInSubtree(T rootNode)
		{
			var anythingExpandable = false;
			void recurse(T node)
			{
				var children = GetDisplayedNodeChildren(node);
				if (children == null || !children.Any())
					return;

				// The first unexpanded node with children ends the search. A collapsed parent's
				// hidden descendants are not examined.
				if (!m_expandMap.IsMarked(node))
				{
					anythingExpandable = true;
					return;
				}

				foreach (var child in children)
				{
					// recursively check child nodes, starting from the root node.
					recurse(child);

					if (anythingExpandable)
						return;
				}
			}
			recurse(rootNode);

			return anythingExpandable;
		}

		/// <summary>
		/// Collapses all nodes in the tree and resets the view list
		/// </summary>
		public void CollapseAll()
		{
			m_expandMap.ClearAllMarks();

			BuildViewList();
		}

        /// <summary>
        /// Programatically collapses just the single given node.
        /// </summary>
        public void CollapseNode(T _node)
        {
            if (m_expandMap.IsMarked(_node))
            {
                m_expandMap.RemoveMarkForItem(_node);
                m_bRebuildView = true;
            }
        }

		/// <summary>
		/// Collapses the node. this is called when left clicking the node
		/// </summary>
		/// <param name="_nodeGadget"></param>
		private void CollapseNodeGadget(NodeGadget _nodeGadget)
		{
			var viewItem = _nodeGadget.ViewItem;
			if (m_expandMap.IsMarked(viewItem.Key))
			{
				m_expandMap.RemoveMarkForItem(viewItem.Key);
				m_bRebuildView = true;
			}
		}

		/// <summary>
		/// Returns true if *anything* parented to the selected nodes can be collapsed
		/// </summary>
		/// <returns></returns>
		public bool IsThereAnythingToCollapseInSelection()
		{
			foreach( var node in m_selectedNodes)
			{
				if (IsThereAnythingToCollapseInSubtree((T)node))
					return true;
			}
			return false;
		}

		/// <summary>
		/// Returns true if they is something expanded in the selected set somewhere in the hierarchy
		/// </summary>
		private bool IsThereAnythingToCollapseInSubtree(T rootNode)
		{
			var anythingCollapsible = false;
			void recurse(T node)
			{
				var children = GetDisplayedNodeChildren(node);
				if (children == null || !children.Any())
					return;

				if (m_expandMap.IsMarked(node))
				{
					anythingCollapsible = true;
					return;
				}

				foreach (var child in children)
				{
					// recursively check child nodes, starting from the root node.
					recurse(child);

					if (anythingCollapsible)
						return;
				}
			}
			recurse(rootNode);
			return anythingCollapsible;
		}

		/// <summary>
		/// Collapse the selected, and all child paths from them
		/// </summary>
		public void CollapseSelectedChildren()
		{
			if (m_selectedNodes.Any())
			{
				foreach (var node in m_selectedNodes)
				{
					EnsureSubTreeRemovedFromExpandMap((T)node);
				}

				m_bRebuildView = true;
			}
		}


		/// <summary>
		/// Collapse *everything* rooted to this subtree. So the tree nodes are strictly removed, it is not
		/// a case of the tree nodes being expanded but not visible.
		/// </summary>
		private void EnsureSubTreeRemovedFromExpandMap(T rootNode)
		{
			void recurse(T node)
			{
				// Marks are removed even on nodes without children, so stale marks left by MarkAll
				// are cleared as well.
				m_expandMap.RemoveMarkForItem(node);

				var children = GetDisplayedNodeChildren(node);
				if (children == null || !children.Any())
					return;

				foreach (var child in children)
				{
					recurse(child);
				}
			}
			recurse(rootNode);
		}


		/// <summary>
		/// Clears the current selection in the tree view
		/// </summary>
		public void ClearSelectedNodes()
		{
			if( _ClearSelectedNodes() )
				ThrowSelectionChanged();
		}

		/// <summary>
		/// Selects all nodes in the tree
		/// </summary>
		public void SelectAllNodes()
		{
            m_selectedNodes.Clear();

			// Only rows in the current view are selected, not collapsed descendants. The event
			// fires even when the selection was empty and stays empty.
			if (m_viewList.Any())
			{
				foreach (ViewItem item in m_viewList)
				{
                    m_selectedNodes.Add(item.Key);
				}

				m_lastSelectedNodeKey = null;
				RequireRender = true;
			}

			ThrowSelectionChanged();
		}


		private void NodeMouseDown(NodeGadget nodeGadget, eMouseButtons _buttons)
		{
            void legacyHandling()
            {
                // Legacy handling: a left click on an already-selected row in multi-select defers
                // the reselect to mouse up. Dragging a multi-selection then keeps all of it. A
                // right click always selects immediately.
                if (MultiSelect == false || _buttons == eMouseButtons.Right || !m_selectedNodes.Contains(nodeGadget.NodeKey))
                {
                    // only choose a single node when multi select is not enabled or the node under the mouse is not already selected.
                    SelectNode(nodeGadget, _buttons);
                }
                else
                {
                    // If you are clicking on a node that has already been selected, don't de-select all other nodes just yet.  You have to wait
                    // until the mouse button is released
                    m_selectNodeOnMouseUp = true;
                }
            }

            void newHandling()
            {
                m_selectNodeOnMouseUp = false;
                SelectNode(nodeGadget, _buttons);
            }

            if (NodeMouseDownHandling == DataTree.eNodeMouseDownHandling.Legacy)
            {
                legacyHandling();
            }
            else if (NodeMouseDownHandling == DataTree.eNodeMouseDownHandling.New)
            {
                newHandling();
            }
            else
            {
                throw new Exception("Unrecognised NodeMouseDownHandling property value");
            }

			// If this allows it: 
			if (LeftClickExpand && _buttons.HasFlag(eMouseButtons.Left))
			{
				if (nodeGadget.ViewItem.HasChildren)
				{
					ExpandNodeGadget(nodeGadget);
				}
			}

			OnNodeMouseDown.Throw(nodeGadget.ViewItem.Item, _buttons);
		}

		private void NodeMouseUp(NodeGadget nodeGadget, eMouseButtons _buttons)
		{
			// The deferred selection from a legacy mouse down is applied here, unless a drag start
			// has cleared the flag.
			if (m_selectNodeOnMouseUp)
			{
				SelectNode(nodeGadget, _buttons);
			}

            // The context menu opens on release. It needs the right button to be released now and
            // the gadget's system flags to show the press began with the right button.
            if ((_buttons & eMouseButtons.Right) == 0 && (nodeGadget.SysFlags & eSystemFlags.Mouse_Right) != 0)
            {
                ShowContextMenu(nodeGadget);
            }

            OnNodeMouseUp.Throw(nodeGadget.ViewItem.Item, _buttons);
		}


        ContextMenu mContextMenu;
        private void ShowContextMenu( GUIBase _focusParent )
        {
            var result = GetContextMenu?.Invoke(SelectedItems);
            if (result == null)
            {
                // The default menu is rebuilt on each opening, so its entries' deactivated states
                // follow the current selection and expand state.
                if( ShowDefaultContextMenuItems )
                {
                    mContextMenu?.Destroy();
                    mContextMenu = new ContextMenu();

                    AddContextMenuItems( mContextMenu );
                }
                result = mContextMenu;
            }
            else if (ShowDefaultContextMenuItems && result.RetrieveEntry("DataTree_ExpandAll") == null)
            {
                AddContextMenuItems(result);
            }

            result?.ActivateMenuAtMousePos(_focusParent, false);
        }
        private void AddContextMenuItems(ContextMenu _menu)
        {
            if (_menu.Entries.Any())
                _menu.AddSeparator();

            _menu.AddLocalisedEntry("AssetBrowser_ExpandChildren", ExpandSelectedChildren).Deactivated = !IsThereAnythingExpandableInSelection();
            _menu.AddLocalisedEntry("AssetBrowser_CollapseChildren", CollapseSelectedChildren).Deactivated = !IsThereAnythingToCollapseInSelection();
            _menu.AddLocalisedEntry("ResourceTree_ExpandAll", ExpandAll).LayoutID = new LayoutID("DataTree_ExpandAll");
            _menu.AddLocalisedEntry("ResourceTree_CollapseAll", CollapseAll);
            if (MultiSelect)
            {
                // Select all is offered only for multi-select trees.
                _menu.AddLocalisedEntry("TextEditor_SelectAll", null, "Select All", SelectAllNodes);
            }
        }
		/// <summary>
		/// Expands all nodes in the tree
		/// </summary>
		public void ExpandAll()
		{
			m_expandMap.MarkAll();
			m_bRebuildView = true;
		}

		private NodeGadget SelectedNodeGadget
        {
            get
            {
                if( m_lastSelectedNodeKey != null )
				{
                    foreach( var g in this.ChildGadgets)
					{
                        var nodeGadget = g as NodeGadget;
                        if( nodeGadget != null && nodeGadget.NodeKey == m_lastSelectedNodeKey )
						{
                            return nodeGadget;
						}
					}
				}
                return null;
            }
        }


        /// <summary>
        /// Given the item, return the content gadget created to display the thing.
        /// </summary>
        public GUIBase GetContentGadgetForItem( T _item)
        {
            return GetNodeGadgetForItem( _item )?.ContentGadget;
        }

        NodeGadget GetNodeGadgetForItem( T _item )
        { 
            if( _item == null )
                return null;

            return ChildGadgets.OfType<NodeGadget>().FirstOrDefault( _g => _g.Item == _item );
        }


		/// <summary>
		/// Return true here to consume the keypress (so it doesn't propagate to other handlers)
		/// </summary>
		private bool NodeKeyDown(NodeGadget _nodeGadget, Key _key) 
		{
            // With this option, Return on a parent toggles its expansion. On a leaf it raises the
            // node mouse down event as a left click without changing selection.
            if( EnterKeySimulatesMouseDown && _key == Key.Enter )
            {
                if( _nodeGadget.ViewItem.HasChildren )
				{
                    ToggleNodeExpandCollapseState( _nodeGadget );
                    MoveFlowToSelectedNode();
				}
                else
                {
                    OnNodeMouseDown.Throw(_nodeGadget.ViewItem.Item, eMouseButtons.Left );
				}

                return true;
            }

			if (_nodeGadget.ViewItem.HasChildren)
			{
				// Right on a collapsed parent expands it. Right on an expanded parent or a leaf
				// falls through to move down a row, like Down.
				if (_key == Key.Right && !m_expandMap.IsMarked(_nodeGadget.NodeKey) )
				{
					ExpandNodeGadget(_nodeGadget);

                    MoveFlowToSelectedNode();
                    
                    return true;
				}
				// Left on an expanded parent collapses it. Otherwise Left moves to the parent row,
				// or to the first row at the root.
				if (_key == Key.Left && m_expandMap.IsMarked(_nodeGadget.NodeKey) )
				{
					CollapseNodeGadget(_nodeGadget);
                    MoveFlowToSelectedNode();
					return true;
				}
			}
			if (_key == Key.Up)
			{
				int myviewitemindex = m_viewList.IndexOf(_nodeGadget.ViewItem);
				if( myviewitemindex >= 0 )
				{
					// Up and Down clamp at the ends of the list and reselect the same row rather
					// than wrapping.
					var targetviewitemindex = Math.Max( myviewitemindex - 1, 0 );
					T newitem = SelectNodeIndex(targetviewitemindex) as T;

                    MoveFlowToSelectedNode();

					if( newitem != null )
					{
						OnSelectedByKey.Throw(newitem);
					}
				}
				return true;
			}
			if (_key == Key.Down || _key == Key.Right)
			{
				int myviewitemindex = m_viewList.IndexOf(_nodeGadget.ViewItem);
				if( myviewitemindex >= 0 )
				{
					var targetviewitemindex = Math.Min( myviewitemindex + 1, m_viewList.Count - 1);
					T newitem = SelectNodeIndex(targetviewitemindex) as T;

					MoveFlowToSelectedNode();

					if( newitem != null )
					{
						OnSelectedByKey.Throw( newitem );
					}
				}
				return true;
			}
			if( _key == Key.Left )
			{
				// return key arrow
				int targetviewitemindex = 0;
				if( _nodeGadget.ViewItem.ParentNode != null )
                    targetviewitemindex = m_viewList.IndexOf(_nodeGadget.ViewItem.ParentNode);

				T newitem = SelectNodeIndex(targetviewitemindex) as T;

				MoveFlowToSelectedNode();

				if( newitem != null )
				{
					OnSelectedByKey.Throw(newitem);
				}
				
				return true;
			}

			return false;
		}

        
        /// <summary>
        /// Called when focus is accepted on a node gadget.
        /// </summary>
        private void AcceptFlow(NodeGadget _node)
        {
            var key = _node.NodeKey;
			// Focusing a row adds it to the selection without clearing others. The anchor only
			// moves when the row was not already selected.
			if (!m_selectedNodes.Contains(key))
			{
				AddSelectedNode(key);
			}

            MoveFlowToSelectedNode();
		}

        private void MoveFlowToSelectedNode()
        {
            // Focus follows the anchor's gadget. If the anchor row is not realised after
            // scrolling, focus stays where it was.
            var selectedNodeGadget = SelectedNodeGadget;
            if (selectedNodeGadget != null)
            {
                IDE.WindowManager.MoveFlowTo(selectedNodeGadget, true);
            }
        }

        
		private object SelectNodeIndex(int _viewIndex, bool _scrollToNode = true, bool _addToSelection = false) 
		{
			if (_viewIndex < 0 || _viewIndex >= m_viewList.Count)
				return null;

			ViewItem viewItem = m_viewList[_viewIndex];

			if (!_addToSelection)
				_ClearSelectedNodes();
			AddSelectedNode(viewItem.Key);
            
			ThrowSelectionChanged();

            if( _scrollToNode )
			    ScrollToViewIndex(_viewIndex);

			RequireRender = true;

			return viewItem.Key;
		}


		// Scroll the list to ensure that the specific node is in view.
		public void ScrollToNode(T _node)
		{
			int viewindex = GetIndexOfNode(_node);
			if( viewindex >= 0 )
			{
				ScrollToViewIndex(viewindex, true);
			}
		}

		public int GetIndexOfNode(T _node)
		{
			return m_viewList.FindIndex( _vitem => _vitem.Item == _node);
		}

		private void ScrollToViewIndex(int _viewIndex, bool _bCentre = false)
		{
			// clamp desired node
			float rowh = RowHeight;
			float target = _viewIndex * rowh;
			float targetbottom = target + rowh;

			// work out visible range
			float top = VerticalScrollValue;
			float clipheight = AbsoluteClipRect.h;

            if (clipheight <= 0)
                return;

			// if there is a horizontal scroll bar then the total bottom will be limited because the scroll bar is taking up some area..
			var hscroll = ScrollBars[ 1 ];
			if( hscroll != null && !hscroll.Disabled )
			{
				clipheight -= hscroll.RelativeContentRect.h;
			}

			float bottom = top + clipheight;

			// halfClip is half the number of whole rows that fit. For example, 200 / 22 gives 9
			// rows, so halfClip is 4 and a centred target sits about four rows from the edge.
			int halfClip = (int)(RelativeClipRect.h / RowHeight) / 2;

			// A row already fully visible causes no scroll. Rows above scroll to the top edge, and
			// rows below scroll so they sit at the bottom edge.
			if (target < top)
			{
				if (_bCentre)
				{
					target = Math.Max(target - (halfClip * RowHeight), 0);
				}

				Scroll(eGUIDirection.Vertical, target);
			}
			else if (targetbottom > bottom)
			{
				if (_bCentre)
				{
					targetbottom += halfClip * RowHeight;
				}

				targetbottom -= clipheight;

				// clamp so it doesn't exceed total number of nodes
				targetbottom = Math.Min(targetbottom, TotalScrollAreaRect.h - clipheight);
				targetbottom = Math.Max(targetbottom, 0);
				Scroll(eGUIDirection.Vertical, targetbottom);
			}
		}

        //////////////////////////////////////////////////////////////////////////////////////////////////

        private void ThrowSelectionChanged()
        {
            OnSelectionChanged.Throw(SelectedItems);
        }
        

        // Called to determine how to process a selection.
        public DataTree.eNodeMouseDownHandling NodeMouseDownHandling { get; set; } = DataTree.eNodeMouseDownHandling.Legacy;

	private void SelectNode(NodeGadget _node, eMouseButtons _buttons)
        {
            object key = _node.NodeKey;
            
            if (!MultiSelect)
            {
                // In single-select mode a click on the already selected row changes nothing and
                // raises no event. Other buttons are ignored.
                if (_buttons.HasFlag(eMouseButtons.Left) || _buttons.HasFlag(eMouseButtons.Right))
                {
                    if (!m_selectedNodes.Contains(key))
                    {
                        AddSelectedNode(key, true);

                        ThrowSelectionChanged();
                    }
                }

                return;
            }
            
            // The hotkey is checked by its registered name, so the modifier that toggles selection
            // follows the keyboard shortcut preferences.
            bool multipleSelection = Hotkey.IsPressed("Select Multiple" );

			// default to no operation on Mouse up
			m_selectNodeOnMouseUp = false;
			if( !m_selectedNodes.Any() )  // With nothing selected, just add a selection
			{
				AddSelectedNode( key, true );
			}
			else if( ( _buttons & eMouseButtons.ShiftMod ) != 0  ) // Select range
			{
				SelectNodeRange( m_lastSelectedNodeKey, key, !multipleSelection );
			}
			else if (multipleSelection) // Toggle - shift or ctrl held down while clicking (but only if multi select is enabled)
			{
				ToggleNodeSelection( key );
			}
            else  // the 'normal' click case
            {
                bool clearSelection = true;
                // A right click on a row that is already selected keeps the rest of the selection,
                // so the context menu acts on all of it.
                if ((_buttons & eMouseButtons.Right) != 0 && m_selectedNodes.Contains(key))
                    clearSelection = false;

                if( clearSelection )
                    AddSelectedNode( key, true );
			}
            ThrowSelectionChanged();
        }

        private void ToggleNodeSelection( object nodeKey )
        {
            if (m_selectedNodes.Contains(nodeKey))
            {
                RemoveSelectedNode(nodeKey);
            }
            else
            {
                AddSelectedNode(nodeKey);
            }

        }

        
        private void AddSelectedNode(object _nodeKey, bool _clearSelection = false)
        {
            if (_clearSelection)
                m_selectedNodes.Clear();
            m_selectedNodes.Add(_nodeKey);
            m_lastSelectedNodeKey = _nodeKey;
            RequireRender = true;
        }

        private void RemoveSelectedNode(object _nodeKey)
        {
            m_selectedNodes.Remove(_nodeKey);
            if (_nodeKey == m_lastSelectedNodeKey)
            {
                // When the anchor is removed, some other selected item becomes the anchor. HashSet
                // order decides which one, so this is not necessarily the previous anchor.
                m_lastSelectedNodeKey = m_selectedNodes.Any() ? m_selectedNodes.First() : null;
            }
            RequireRender = true;
        }

		/// <summary>
		/// Clears the selections on the gadgets. Returns true if there was a stale selected node to clear.
		/// </summary>
        private bool _ClearSelectedNodes()
        {
			bool wasselected = false;
			if( m_selectedNodes.Any() )
			{
				m_selectedNodes.Clear();
				m_lastSelectedNodeKey = null;
                // Clearing the selection also cancels a selection that was waiting for the next
                // rebuild.
                m_nodeToSelect = null;
				RequireRender = true;
				wasselected = true;
			}
			return wasselected;
		}


		/// <summary>
		/// Selects a range of nodes between the node that was last selected and the given one
		/// </summary>
		private void SelectNodeRange( object _fromKey, object _toKey, bool _clearSelection )
		{
            if ( _fromKey == null || _toKey == null )
				return;

			if ( _clearSelection )
				m_selectedNodes.Clear();

			// Both ends are found by Equals on the key. If either end is not in the current view
			// list, such as a collapsed anchor, nothing is added, although a cleared selection
			// stays cleared.
			var idx1 = m_viewList.FindIndex( _item => _fromKey.Equals( _item.Key ) );
			var idx2 = m_viewList.FindIndex( _item => _toKey.Equals( _item.Key ) );

			if ( idx1 >= 0 && idx2 >= 0 )
			{
				// Work out the start.
				int start = Math.Min( idx1, idx2 );
				// Worked numbers: anchor at index 7 and click at index 3 give start 3 and range 5,
				// selecting 3 to 7. The anchor stays at 7 so further shift clicks extend from it.
				int range = Math.Abs( idx2 - idx1 ) + 1;

				// we start our selection at the index of the min
				// it know works for both ranges going up and down
				for ( var i = start; i < start + range; ++i )
				{
					m_selectedNodes.Add( m_viewList[i].Key );	
				}

				// our last selected node should be the node we originally started from
				m_lastSelectedNodeKey = _fromKey;
			}

			RequireRender = true;
		}
		/// <summary>
		/// Because the gadgets are recycled, we have to intercept a node double click and work out what item was double clicked given its index into the viewlist
		/// </summary>
		private void NodeDoubleClick(NodeGadget _nodeGadget)
		{
            if (_nodeGadget.ViewItem.HasChildren && DoubleClickToggleExpand)
            {
                ToggleNodeExpandCollapseState(_nodeGadget);
            }
				
			OnNodeDoubleClicked.Throw(_nodeGadget.ViewItem.Item);
		}

		/// <summary>
		/// Expands the node if collapsed and vica-versa
		/// </summary>
		/// <param name="_nodeGadget"></param>
		private void ToggleNodeExpandCollapseState(NodeGadget _nodeGadget)
		{
			if (m_expandMap.IsMarked( _nodeGadget.NodeKey ))
			{
				CollapseNodeGadget(_nodeGadget);
			}
			else
			{
				ExpandNodeGadget(_nodeGadget);
			}
		}

		private void ClientRender(TimeSpan _deltatime, rect _contentArea)
		{
            int numChildren = ChildGadgets.Count;

            PrimitiveBuilder<VertexFormatXYC> primBuilder = null;

            for (int i = 0; i < numChildren; ++i)
            {
                NodeGadget nodeGadget = ChildGadgets[i] as NodeGadget;
				if( nodeGadget != null )
				{
					// Rows are drawn from the laid-out gadget positions, so the overlays match
					// what is on screen after scrolling.
					int y = (int)nodeGadget.RelativeContentRect.top;
					int h = (int)nodeGadget.RelativeContentRect.h;

					var viewItem = nodeGadget.ViewItem;
					
					if( m_selectedNodes.Contains(viewItem.Key) )
					{
						Scene.DrawQuad( _contentArea.x + HorizontalScrollValue, y, _contentArea.w, h, SelectionColour );
					}

					// The drop highlight replaces the hover highlight on the same row. Its
					// gradient corner order shows Into, Below or Above.
					if( DropTargetNode != null && DropTargetNode.NodeKey == viewItem.Key ) // make sure gadgets don't change from underneath us
					{
						if( m_dropLocation == eDropLocation.Into )
						{
							Scene.DrawQuad( _contentArea.x + 1, y + 1, _contentArea.w-2, h-2, new Colour[] { DropTargetColour, InverseDropTarget, InverseDropTarget, DropTargetColour } );
						}
						else if( m_dropLocation == eDropLocation.Below )
						{
							Scene.DrawQuad( _contentArea.x + 1, y + 1, _contentArea.w-2, h-2, new Colour[] { InverseDropTarget, InverseDropTarget, DropTargetColour, DropTargetColour } );
						}
						else
						{
							Scene.DrawQuad( _contentArea.x + 1, y + 1, _contentArea.w-2, h-2, new Colour[] { DropTargetColour, DropTargetColour, InverseDropTarget, InverseDropTarget } );
						}
					}
					else
					{
						// A hovered row takes precedence over the persistent highlighted item. The
						// highlight shows only while nothing is hovered.
						var mouseOverItemIdentity = MouseOverItem ?? HighlightedItem;
						if( mouseOverItemIdentity != null && mouseOverItemIdentity == viewItem.Key ) // make sure gadgets don't change from underneath us
						{
							Scene.DrawQuad(  _contentArea.x + 1, y + 1, _contentArea.w-2, h-2, MouseOverColour);
						}
					}

					// If tree view lines are enabled draw them
					if (DrawTreeLines)
					{
						if (primBuilder == null)
							primBuilder = new PrimitiveBuilder<VertexFormatXYC>(ePrimType.LineList, 100, "DataTree.ClientRender");

						// The indent width determines how many lines we should draw in for this row..
						float indentWidth = ChildIndent.ToPixels(this);  
						ViewItem columnItem = viewItem;  
                        // iterate up the tree drawing the individual node lines.
						for( int j=viewItem.Depth; j >= 1; --j )
						{
							// given the node depth, we need to draw nodes from that depth all the way up to depth 1. which is the no parent
							// case, depth 0.
							float x = j * indentWidth - indentWidth * 0.5f;
							int lineHeight = h;

							// A last child's own column stops at mid-row to form an elbow. A last
							// child ancestor's column is drawn with no length, since nothing
							// follows below it.
							if( columnItem.LastChild )
							{
                                // if we are the lastchild of the current viewItem and we are processing our own depth, we draw a lesser vertical line, so that our children
                                // nodes have the expand/collapse gadget directly followed by its gadget icon, which is the parent of any possible children.
								if( j == viewItem.Depth )
								{
									lineHeight = h/2;
								}
								else
								{
									lineHeight = 0;
								}
							}
							
                            if( lineHeight > 0)
							DrawLine(primBuilder, NodeLineColour, x, y, x, y + lineHeight);
							
							if( j == viewItem.Depth )
							{
                                float tainted_y = y + h/2;
								// draw the node depth connector
								DrawLine(primBuilder, NodeLineColour, x, tainted_y, x + indentWidth * 0.5f, tainted_y);
							}

							columnItem = columnItem.ParentNode;
						}
					}
				}
            }

            primBuilder?.End(true);

            if( RootDropTarget )
			{
				float m = RootDropMargin * DPIPixelToScreenConversion;
				// The root drop marker is a strip down the left edge, RootDropMargin dpi pixels
				// wide. It is offset by the layout clip so it stays on screen when scrolled.
				Scene.DrawQuad( _contentArea.x, _contentArea.y + Layout.ClipOffsetY, m, _contentArea.h, new Colour[] { DropTargetColour, InverseDropTarget, InverseDropTarget, DropTargetColour } );
			}
		}

		private void DrawLine(PrimitiveBuilder<VertexFormatXYC> _builder, Colour _colour, float x0, float y0, float x1, float y1)
		{
			_builder.AddXYC( x0, y0, _colour);
			_builder.AddXYC( x1, y1, _colour);
		}

        private void OnPanelMouseDown(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            var nodeGadget = GetNodeAtMousePos(_mousex, _mousey);
            if( nodeGadget != null )
			{
                if (KeyNavigation)
                {
                    IDE.WindowManager.SetFocus(nodeGadget, true);
                }
                NodeMouseDown(nodeGadget, _buttons);
                return;
			}
            
            if( _ClearSelectedNodes() )
			{
				ThrowSelectionChanged();
			}
		}

        private void OnPanelMouseUp( float _mousex, float _mousey, eMouseButtons _buttons )
		{
            var nodeGadget = GetNodeAtMousePos(_mousex, _mousey);
            if( nodeGadget != null )
            {
                NodeMouseUp( nodeGadget, _buttons );
            }

            // The same release test at panel level. A click on empty space opens the menu against
            // the tree itself. A click on a row anchors it to that row's gadget.
            if (((_buttons & eMouseButtons.Right) == 0) && (SysFlags & eSystemFlags.Mouse_Right) != 0)
            {
                GUIBase parent = nodeGadget == null ? this : nodeGadget;
                ShowContextMenu( parent );
            }
            
		}

		private void OnPanelLeftDoubleClick(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			var nodeGadget = GetNodeAtMousePos(_mousex, _mousey);
			if( nodeGadget != null )
				NodeDoubleClick( nodeGadget );
		}


		private NodeGadget GetNodeAtMousePos(float _mousex, float _mousey)
		{
            if (ChildGadgets.Any())
            {
				// The first child is the topmost realised row. Its Top is measured in content
				// space, so subtracting the scroll gives its position in the clip. The row under
				// the mouse is then an offset from that first row, not an absolute view index.
				float relativeToClipY = ChildGadgets.First().Top.ToPixels( this ) - VerticalScrollValue;

                // Worked numbers: if the first realised row sits at -6 in the clip and rows are 22
                // high, a mouse y of 40 gives (40 + 6) / 22 = 2, which is the third realised
                // child.
                int idx = (int)( ( _mousey - relativeToClipY ) / RowHeight );		// assumes constant tree item height
                if (idx >= 0 && idx < ChildGadgets.Count)
                {
                    return ChildGadgets[idx] as NodeGadget;
                }
            }
			return null;
		}

		/// <summary>
		/// Attaches handlers to a node gadget
		/// </summary>
		/// <param name="nodeGadget"></param>
		private void AttachNodeEvents(NodeGadget nodeGadget)
		{
            // Clicking on the expand or collapse icon
            nodeGadget.m_expandIcon.OnMouseDown.DoEveryTime( ( _mousex, _mousey, _buttons ) => {
                ToggleNodeExpandCollapseState( nodeGadget );
            } );


			// There is no harm in registering the node gadgets we create and handing them out as part of CreateNodeGadget, to the reciepient of the tree nodes.
			// consider if ResourceTree hands out the 'ResourceEditor' class which is a stack panel containing e.g. a ResourceName gadget and a popupselector panel of criteria too...
			// then they would have to register with the outer container for the mouse down events. maintaining 'cheap' mouse down events on the node gadget of the datatree allows
			// the datatree to work out which node the event occured over - regardless of which gadget the mouse was clicked on.
            nodeGadget.OnMouseDown.DoEveryTime( ( _mousex, _mousey, _buttons ) => {
                NodeMouseDown( nodeGadget, _buttons );
            } );

            nodeGadget.OnMouseUp.DoEveryTime( ( _mousex, _mousey, _buttons ) => {
                NodeMouseUp( nodeGadget, _buttons );
            } );

            nodeGadget.OnMouseLeftDoubleClick.DoEveryTime( ( _mousex, _mousey, _buttons ) => {
                NodeDoubleClick( nodeGadget );
            } );

			if( KeyNavigation )
			{
				nodeGadget.OnKeyDown.DoEveryTime( ( _key, _scancode, _modifiers, _repeat ) => {
					 return NodeKeyDown( nodeGadget, _key );
                } );
                nodeGadget.OnFocusAccept.DoEveryTime( () => AcceptFlow( nodeGadget ) );
            }

			// Drag handlers are attached only to gadgets created while reordering is on. Gadgets
			// already pooled keep their earlier setup.
			if (AllowReorder)
            {
                nodeGadget.AllowDrag = true;

                nodeGadget.OnWillAcceptDragGadget.DoEveryTime(( _g, _mx, _my ) =>
                {
                    return NodeWillAcceptDragGadget(nodeGadget, _g);
                });

                nodeGadget.OnGadgetDropped.DoEveryTime( ( _g, _mx, _my ) =>
                {
                    NodeReceiveDroppedGadgets(nodeGadget, _g);
                }  );

				nodeGadget.OnDragOver.DoEveryTime( ( _g, _mx, _my ) =>
				{
					NodeDragGadgetOver(nodeGadget, _g, _mx, _my);
				} );

				nodeGadget.OnDragEnter.DoEveryTime( ( _g, _mx, _my ) => { m_nodeHoverTime = 0; } );
				nodeGadget.OnBeginDrag.DoEveryTime( ( _list ) =>
				{
                    m_selectNodeOnMouseUp = false;
					// The dragged set is the whole selection at drag start, not only the row under
					// the mouse. The pending mouse-up reselect is cancelled so the drag does not
					// collapse the selection.
					m_draggedNodes = m_selectedNodes.ToList();
					m_bNodeDragging = true;
				} );
			}
		}

		/// <summary>
		/// Calls the target node handler to ask if the tree curently has the items that are currently being dragged around selected, whether it would accept
		/// them.
		/// </summary>
		/// <param name="_targetNode"></param>
		/// <param name="_gadgets"></param>
		/// <returns></returns>
		private bool NodeWillAcceptDragGadget(NodeGadget _targetNode, List<GUIBase> _gadgets)
		{
			if (m_draggedNodes == null)
				m_draggedNodes = _gadgets.Select(_g => (_g == null) ? null : _g.Tag).Where(_item => _item != null).ToList();

			if (m_draggedNodes == null || !m_draggedNodes.Any())
				return false;

			// if the target window is itself then always fail
			if (_targetNode != null && m_draggedNodes.Any(_nodeKey => _nodeKey == _targetNode.NodeKey))
				return false;

            // Only dragged objects of type T reach the accept callbacks. Other tagged objects are
            // filtered out here but stay in m_draggedNodes for NodeReceiveDraggedItems.
            var draggedTypedItems = m_draggedNodes.OfType<T>();

			// the above 'test' determines whether we can fetch the T's we are dragging out of the gadgets. If we cant, we dont support the drag data.
			// if we can, then allow the callback to accept.
			if (NodeAcceptsChildren(_targetNode?.Item, draggedTypedItems))
				return true;

			if (NodeAcceptsSiblings(_targetNode?.Item, draggedTypedItems))
				return true;

			return false;
		}

		/// <summary>
		/// Called by Panel or stack gadget base for the DataTree's NodeGadgets, while the drag is actively occuring
		/// </summary>
        private void NodeDragGadgetOver(NodeGadget _node, List<GUIBase> _gadgets, float _mx, float _my)
		{
			// Auto expand nodes after hover - - we can't expand node else we will screw up the layout of the tree *while* the mouse is over the node and it 
			// will become a bit inconsistent. we need to set a var watching for the the mouse staying over the node for a period and then expand it.
			if (_node.ViewItem.HasChildren && !IsNodeExpanded(_node.NodeKey) )
			{
				// add drag hover time 
				m_nodeHoverTime += (float)IDE.DeltaTime.TotalSeconds;

				// After a period of keeping the mouse over the drag target tree node, expand it.
				if (m_nodeHoverTime > 1)
				{
					// target expand
					ExpandNode(_node.ViewItem.Item);
				}
			}

            // You can only highlight something as a drag target if it will accept one of the sets of draggedNodes.
			if (_gadgets != null && NodeWillAcceptDragGadget(_node, _gadgets))
			{
                var draggedTypedItems = m_draggedNodes.OfType<T>();

                var acceptsChildren = NodeAcceptsChildren(_node.Item, draggedTypedItems);
                var acceptsSiblings = NodeAcceptsSiblings(_node.Item, draggedTypedItems);

				// always hover over nodes, but set what mode we are in so we know what should happen when we drop - unlike before, we don't
				// highlight a specific above / below drag target in advance.
				m_dropLocation = eDropLocation.Into;

				if( acceptsSiblings )
				{
					// determine whether we are hovering in the top or bottom band of the node, or whether we should just drop into that node
					float height = _node.AbsoluteClipRect.h;
					// relY is the mouse position within the hovered row as a fraction from 0 at
					// the top to 1 at the bottom.
					float relY = (WindowManager.MouseY - _node.AbsoluteClipRect.y) / height;

                    // Supporting Always accepted siblings (e.g. nodeAcceptsChildren returns false all the time )
                    float kDropAboveScaled = acceptsChildren ? kDropAbove : 0.5f;
                    float kDropBelowScaled = acceptsChildren ? 1.0f - kDropAbove : 0.5f;
                    if (relY <= kDropAboveScaled)
                    {
                        m_dropLocation = eDropLocation.Above;
                    }
                    else if (relY >= kDropBelowScaled)
                    {
                        m_dropLocation = eDropLocation.Below;
                    }
				}
                
                
				DropTargetNode = _node;
			}
		}

		/// <summary>
		/// Called by DataTree's nodeGadgets when all mouse buttons are released
		/// </summary>
		private void NodeReceiveDroppedGadgets(NodeGadget _node, List<GUIBase> _gadgets)
		{
			if (m_draggedNodes == null)
				return;

			// A drop on the panel background (null node) always means Into the root, whatever
			// location was last computed over a node.
			var dropLoc = _node != null ? m_dropLocation : eDropLocation.Into;

			NodeReceiveDraggedItems(_node?.Item, m_draggedNodes, dropLoc);
		}
		
		/// <summary>
		/// Clears the drag and drop session.
		/// </summary>
		/// <param name="_draggadgets"></param>
		/// <param name="_accepted"></param>
		private void GlobalEndDrag(List<GUIBase> _draggadgets, bool _accepted)
		{
			// finished drag and drop, revert to normal
			m_nodeHoverTime = 0;
			m_draggedNodes = null;
		}

		/// <summary>
		/// This drag and drop handler on the root panel allows dropping items into the tree that have been dragged away from the tree. If you don't want elements to be dragged from the tree, then you can set the tree node
		/// gadgets to have dragging disabled using <see cref="GUIBase.AllowDrag"/>. 
		/// </summary>
		/// <param name="_dragGadgets"></param>
		/// <returns></returns>
		private bool Panel_WillAcceptDragGadget(List<GUIBase> _dragGadgets, float _mx, float _my)
		{
			if (!AllowReorder)
				return false;
            
			return NodeWillAcceptDragGadget(null, _dragGadgets);
		}

		/// <summary>
		/// Called when the panel has been dropped on by the datatree's node gadgets
		/// </summary>
		private void Panel_OnGadgetDropped(List<GUIBase> _dragGadgets, float _mousex, float _mousey)
		{
			if (!AllowReorder)
				return;

            // _dragGadgets is an arbitrary list of the kind used by anyone trying to drag and drop with the main mechanism.
            // the list can be queried to ask for whether specific drag content will be accepted by the recipient.
			NodeReceiveDroppedGadgets(null, _dragGadgets);
		}

		/// <summary>
		/// Called when the panel has a drag gadget over it - sets the variable used by the Client Render call to draw the drag drop hightlight on
		/// the lhs of the tree above the expand icons.
		/// </summary>
		private void Panel_OnDragOver(List<GUIBase> _dragGadgets, float _mousex, float _mousey)
		{
			if (!AllowReorder)
				return;

			RootDropTarget = true;
		}

		private void AttachPanelDragHandlers(bool _attach)
		{
			if( _attach )
			{
				WindowManager.OnEndDrag.DoEveryTime( GlobalEndDrag );

				OnWillAcceptDragGadget.DoEveryTime( Panel_WillAcceptDragGadget );
				OnGadgetDropped.DoEveryTime( Panel_OnGadgetDropped );
				OnDragOver.DoEveryTime( Panel_OnDragOver );
			}
			else
			{
				WindowManager.OnEndDrag.Remove( GlobalEndDrag );

				OnWillAcceptDragGadget.Remove( Panel_WillAcceptDragGadget );
				OnGadgetDropped.Remove( Panel_OnGadgetDropped );
				OnDragOver.Remove( Panel_OnDragOver );
			}
		}

		/// <summary>If this is set then the tree will be given a horizontal scroll bar so that nodes can have their
		/// contents rect be wider than the tree clip rect. It is up to you to make the tree node gadgets have the appropriate widths</summary>
		private bool m_UseHorizontalScroll = false;
		private bool mAllowReorder;
		private bool mHideLeafNodes;

		private class NodeGadget : StackPanel
		{
			private DataTree<T> OwnerTree = null;

            public GUIBase ContentGadget { get; private set; }
            public object NodeKey { get { return ViewItem.Key; } }
            public T Item { get { return ViewItem.Item; } }
            public Image m_expandIcon;
			
            public DataTree<T>.ViewItem ViewItem;

			public NodeGadget(DataTree<T> _owner, GUIBase _contentGadget)
			{
				OwnerTree = _owner;

				ContentGadget = _contentGadget;
				StackOrder = eStackOrder.LeftToRight;
				if( OwnerTree.UseHorizontalScroll )
					ResizeMode = eStackPanelResizeMode.ResizeWidth;

				StackFlags = eStackFlags.FullSizeInternalPanel;

				// we could have set these members, rather than calling AddChildGadget, however we still want the right method to get called on these gadgets so
				// they are fully initialised - e.g. Panel gadget's added as children of the stack get recentered according to stack rules
				Left = GUIMeasurement.ZeroNativePixels;

				m_expandIcon = new Image();

				AddChildGadget(m_expandIcon, -1);
				AddChildGadget(ContentGadget, -1);

				HandleMouseEvents = true;

				m_expandIcon.HandleMouseEvents = true;
			}

			public void Update(DataTree<T>.ViewItem _node)
			{
				ViewItem = _node;

				if (_node.HasChildren)
				{
					// The expand icon is restyled on every reuse, because a recycled gadget may
					// still show the previous item's state.
					var expanded = OwnerTree.IsNodeExpanded(_node.Key);
					var icon = expanded ? OwnerTree.ExpandedIconStyle : OwnerTree.CollapsedIconStyle;

					// reassign icon since node might have been recycled and may assume a different state
					m_expandIcon.RequestDisabled = false;
					m_expandIcon.StyleName = icon;
					m_expandIcon.HandleMouseEvents = true;
				}
				else
				{
					// while this node will never become expanded, the icon must remain in place so the generated content gadget continues to be
					// indented by the same value
					m_expandIcon.StyleName = "datatree_hidden_icon";
					m_expandIcon.HandleMouseEvents = false;
				}
			}
		}
		#region mostly autocomplete props members stuff

		// Defines tree item indent in pixels.
		protected GUIMeasurement ChildIndent = GUIMeasurement.DpiPixels(20);


        #endregion
        private T mMouseOverItem;
        private T mHighlightedItem;

		public delegate GUIBase CreateNodeGadgetDel(T _item);

		public delegate void UpdateNodeGadgetDel(GUIBase _g, T _item);

		public delegate IEnumerable<T> GetChildrenDel(T _item);

		// This method can provide a ContextMenu as part of the node selection operation.
		public delegate ContextMenu GetContextMenuDel( List<T> _selectedItems );
	}
}
