/*
 * Shows project resources and quick-access entries as a scrollable tree that only creates gadgets
 * for the rows on screen. Project, settings and filter events only set dirty flags. OnPreProcess
 * consumes them once per frame in a fixed order: rebuild the filter structures, flatten the
 * expanded tree into m_viewList (each entry with depth and parent), apply pending selection and
 * scrolling, then rebind pooled FAssetTreeNode gadgets to the visible slice. ClientRender then
 * draws group colours, highlights, drop indicators and tree lines over those rows. Expansion and
 * selection are held in hash sets of node keys: IdReference for main-tree rows and NodeKey for
 * quick-access rows. Drag and drop resolves a target container from the hovered row and moves
 * resources through ProjectManager.
 */
using SolbeTec.GUI.Gadgets;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using SolbeTec.Resources;
using SolbeTec.GUI.Drawing;
using SolbeTec.GUI;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Styles;
using SolbeTec.Inspector;
using SolbeTec.Inspector.Gadgets;
using SolbeTec.GUI.Dialogs;
using SolbeTec.Dialogs;
using SolbeTec.Core.Utils.IO;
using SolbeTec.Graphics;
using Graphics;
using CoreResources;
using Core.CoreOS.Input;

namespace SolbeTec.Plugins.CorePlugins.AssetBrowser
{
    /// <summary>
    /// Every row has the same height, RowHeight, so a vertical scroll offset maps directly to an
    /// index in m_viewList, apart from the quick-access margin.
    /// </summary>
    class FastAssetTree : ScrollPanel
    {
        /// <summary>
        /// Static, so it affects every tree; when set, UpdateGadgets appends " :" and the
        /// resource's sortOrder to the caption of each resource row.
        /// </summary>
        public static bool ms_showSortWeight = false;
        /// <summary>
        /// Expanded tree flattened in display order, quick-access rows first. BuildViewList refills
        /// it, and ExpandNode, CollapseNode and RefreshNode splice child ranges in or out of it
        /// directly.
        /// </summary>
        internal List<ViewItem> m_viewList = new List<ViewItem>();

        /// <summary>
        /// Replaced in the constructor by the height measured from a probe node; RowHeight is this
        /// value scaled by the zoom factor.
        /// </summary>
        private int m_defaultRowHeight = 22;
        public int RowHeight;
        /// <summary>
        /// Points at either m_defaultExpandMap or m_filterExpandMap. RebuildTree swaps them when
        /// filtering starts or stops, so expansions made while filtered do not overwrite the
        /// unfiltered ones.
        /// </summary>
        HashSet<object> m_currentExpandMap;
        /// <summary>
        /// One-shot set of keys whose whole subtree is expanded on the next view build;
        /// ExpandChildren fills it and BuildViewList or BuildQAViewList nulls it afterwards.
        /// </summary>
        HashSet<object> m_expandChildMap;
        /// <summary>
        /// Used only by Default trees, and only for keys that are not IdReference (quick-access
        /// rows); see SetNodeKeyExpanded.
        /// </summary>
        HashSet<object> m_quickAccessExpandMap = new HashSet<object>();
        HashSet<object> m_defaultExpandMap = new HashSet<object>();
        HashSet<object> m_filterExpandMap = new HashSet<object>();

        /// <summary>
        /// Detached row gadgets kept for reuse by UpdateGadgets; Destroy destroys them and sets the
        /// list to null.
        /// </summary>
        List<FAssetTreeNode> m_nodePool = new List<FAssetTreeNode>();
        bool m_bExpandAll = false;

        /// <summary>
        /// Zoom factor applied to row height, indent, icons and the root drop margin;
        /// OnTreeScaleChanged keeps it at 0.25 or above.
        /// </summary>
        public float TreeScaleFactor = 1f;

        [CSS( "searchmatch_colour", "controls the colour of the highlight behind a search match item", eCSSMode.MODE_SELECTABLE_ANY )]
        public Colour SearchMatchColour { get; set; } = new Colour( 0xFF393F20 );
        [CSS( "folder_icon_colour", "default folder icon colour", eCSSMode.MODE_SELECTABLE_ANY )]
        public Colour DefaultFolderIconColour { get; set; } = new Colour( 0xFF535353 );
        [CSS( "icon_colour", "default  icon colour", eCSSMode.MODE_SELECTABLE_ANY )]
        public Colour IconColour { get; set; } = Colour.White;

        [CSS( "expand_arrow_colour", "default  icon colour", eCSSMode.MODE_SELECTABLE_ANY )]
        public Colour ExpandArrowColour { get; set; } = Colour.White;
        public bool DrawTreeLines { get; set; } = true;

        [CSS( "folder_bg_colour", "expanded folder bg colour", eCSSMode.MODE_SELECTABLE_ANY )]
        public Colour FolderBGColour { get; set; } = new Colour( 0x80605850 );
        [CSS( "folder_child_bg_colour", "expanded folder child bg colour", eCSSMode.MODE_SELECTABLE_ANY )]
        public Colour FolderChildBGColour { get; set; } = new Colour( 0x40605850 );


        /// <summary>
        /// Sort step applied to the ViewItem lists of one sibling level; SetSortFunction picks the
        /// implementation.
        /// </summary>
        delegate IEnumerable<ViewItem> ViewItemSortDelegate( IEnumerable<ViewItem> _in );
        IWindowInterface WindowInterface { get { return m_assetBrowser.Ide.WindowManager; } }

        public AssetBrowserModule AssetBrowser { get { return m_assetBrowser; } }
        AssetBrowserModule m_assetBrowser;
        /// <summary>
        /// Set by the constructor for primary trees of any type other than Default;
        /// GetFilteredFavourites uses it to decide whether the search filter applies to favourites.
        /// </summary>
        public bool FilterQuickAccess { get; private set; }


        /// <summary>
        /// Indent per depth level before scaling; ClientRender also uses it as the column width for
        /// tree lines.
        /// </summary>
        GUIAlignmentInput ChildIndent = new GUIAlignmentInput( 20, eGUIAlignmentMode.FIXED_PIXELS, true );

        Colour NodeLineColour;

        /// <summary>
        /// Starts at -1 so that the first layout pass always counts as a height change and
        /// schedules a gadget rebuild.
        /// </summary>
        float m_panelContentHeight = -1;
        bool m_bAllowDragToRoot = true;
        TextureRef m_scmCleanIcon;
        string m_scmCleanIconPath;
        TextureRef m_scmDirtyIcon;
        string m_scmDirtyIconPath;
        internal AssetTreeContextMenu AssetContextMenu;
        SortFilterParams m_sortFilter;
        ViewItemSortDelegate m_viewItemSortFunc;
        eType m_treeType = eType.Default;

        /// <summary>
        /// Whichever empty-state panel is placed below the rows (no resources, or no search
        /// matches), or null when rows exist.
        /// </summary>
        GUIBase m_infoPanel;
        GUIBase m_searchEmptyPanel;
        GUIBase m_noResourcesPanel;

        /// <summary>
        /// Only the primary tree reacts to zoom changes in OnTreeScaleChanged.
        /// </summary>
        bool IsPrimaryTree { get; set; }


        /// <summary>
        /// m_bRebuildTree recomputes filter structures and then the view; m_bRebuildView only
        /// re-flattens the view. OnPreProcess consumes both.
        /// </summary>
        bool m_bRebuildTree, m_bRebuildView;
        bool m_bScrollToSelectedNode;


        /// <summary>
        /// Resources reported as added since the last preprocess. SelectAddedResources clears the
        /// list on every call, whether or not they are selected.
        /// </summary>
        List<IdReference> m_addedResources = new List<IdReference>();
        bool m_bUpdateGadgets = false;

        /// <summary>
        /// Row whose label is being edited in place; UpdateGadgets checks whether it still shows
        /// the same item after rebinding.
        /// </summary>
        FAssetTreeNode m_renamingNode;

        /// <summary>
        /// Pending selection requests. Callers set these fields, and OnPreProcess and
        /// SelectAddedResources apply them after the view has been rebuilt.
        /// </summary>
        AssetBrowserModule.FilterDef m_selectFilter;
        bool m_bSelectForRename, m_bSelectNewResources;
        object m_selectNodeKey;
        object m_selectParentKey;
        bool m_bClearSelection;
        /// <summary>
        /// Resources that pass MatchesFilter whatever the filter says, so new or renamed items stay
        /// visible while a filter is active; cleared whenever the filter itself changes.
        /// </summary>
        HashSet<IdReference> m_filterExemptResources = new HashSet<IdReference>();
        Dictionary<IdReference, QuickAccessNode> m_raoNodeMap;
        QuickAccessNode m_quickAccessRoot = null;
        /// <summary>
        /// Index of the first main-tree row after the quick-access rows; ItemCount subtracts it,
        /// and expand and collapse adjust it when they change rows above it.
        /// </summary>
        int m_itemCountStart = 0;
        /// <summary>
        /// Root of the filtered hierarchy built by BuildFilteredTree; while filtering,
        /// BuildViewList takes its Children as the top-level rows.
        /// </summary>
        FilterNode m_rootFilterNode = null;
        FilterNode m_rootFavouritesFilterNode = null;

        /// <summary>
        /// Keys of quick-access nodes matching DoUnfilteredSearch; ClientRender draws them with
        /// SearchMatchColour instead of filtering them out.
        /// </summary>
        HashSet<NodeKey> m_searchMatchKeyMap = new HashSet<NodeKey>();

        /// <summary>
        /// Set when the left button goes down on an already selected row, so selection is decided
        /// on mouse up; OnBeginDrag and SelectNode clear it, so dragging a multi-selection does not
        /// collapse it to one row.
        /// </summary>
        bool m_selectNodeOnMouseUp = true;
        /// <summary>
        /// Static, so a tree receiving a drop sees keys dragged from any tree instance; filled in a
        /// row's OnBeginDrag and cleared in GlobalEndDrag.
        /// </summary>
        static List<object> m_draggedNodes;
        /// <summary>
        /// Selected keys; m_selectedNode is the primary one, normally the most recently added.
        /// </summary>
        HashSet<object> m_selectedNodes = new HashSet<object>();
        object m_selectedNode;
        /// <summary>
        /// IDataNode objects of the selection; SelectedQANodes and SelectedQANode read from it.
        /// </summary>
        private List<IDataNode> m_selectedDataNodes = new List<IDataNode>();

        private List<object> m_selectedDataObjects = new List<object>( 8 );

        ViewItem m_selectedViewItem;

        [CSS( "selection_colour", "controls the colour of the highlight behind the selected gadget", eCSSMode.MODE_SELECTABLE_ANY )]
        public Colour HighlightColour { get; set; }
        [CSS( "drop_target_colour", "controls the colour of the highlight behind the gadget the dragged gadget is currently over", eCSSMode.MODE_SELECTABLE_ANY )]
        public Colour DropTargetColour { get; set; }
        [CSS( "drop_indicator_colour", "controls the colour of the visual drop indicator", eCSSMode.MODE_SELECTABLE_ANY )]
        public Colour InverseDropTarget { get; set; }
        [CSS( "drag_scroll_speed", "The speed with which to scroll when dragging a gadget", eCSSMode.MODE_SELECTABLE_ANY )]
        public float DragScrollSpeed { get; set; }

        /// <summary>
        /// Row drawn with the drop indicator; OnPreProcess resets it every frame to the OS
        /// drag-and-drop target before node drag handlers set it again.
        /// </summary>
        FAssetTreeNode m_dropTargetNode = null;
        FAssetTreeNode m_osDnDTargetNode = null;
        bool m_bRootDropTarget = false;
        eDropLocation m_dropLocation;
        /// <summary>
        /// Seconds the pointer has dragged over a collapsed row; above one second
        /// NodeDragGadgetOver expands it.
        /// </summary>
        float m_nodeHoverTime = 0;
        FAssetTreeNode m_mouseOverNode = null;
        /// <summary>
        /// Drop handler for drops on empty panel space, set only for room order and room
        /// inheritance trees.
        /// </summary>
        HandleDroppedNodesDel m_rootDropHandler;

        [CSS( "qa_root_colour", "background colour of root quick access node", eCSSMode.MODE_SELECTABLE_ANY )]
        public Colour QuickAccessRootColour { get; set; }
        [CSS( "qa_child_colour", "background colour of child quick access nodes", eCSSMode.MODE_SELECTABLE_ANY )]
        public Colour QuickAccessChildColour { get; set; }
        [CSS( "qa_striped_background", "alternate background colour of child quick access nodes", eCSSMode.MODE_SELECTABLE_ANY )]
        public bool QuickAccessStripedBG { get; set; }
        [CSS( "qa_separator_colour", "colour of quick access area separator", eCSSMode.MODE_SELECTABLE_ANY )]
        public Colour QuickAccessSeparatorColour { get; set; }
        [CSS( "qa_margin", "margin between quick access area and main tree", eCSSMode.MODE_SELECTABLE_ANY )]
        public GUIAlignmentInput QuickAccessMargin { get; set; }
        [CSS( "scm_clean_icon", "", eCSSMode.MODE_SELECTABLE_ANY )]
        public string SCMCleanIcon
        {
            // Path of the icon drawn for clean source-control state; the setter loads the texture.
            get { return m_scmCleanIconPath; }
            set
            {
                // Setting the same path again returns early, so the texture is neither disposed
                // nor reloaded.
                if ( m_scmCleanIconPath == value )
                    return;

                m_scmCleanIconPath = value;
                // Releases the previous texture reference before loading the new one, so each
                // change holds at most one.
                if ( m_scmCleanIcon != null )
                    m_scmCleanIcon.Dispose();
                m_scmCleanIcon = TextureManager.Load( GUIStyle.ResolveGUIPath( value ) );
            }
        }
        [CSS( "scm_dirty_icon", "", eCSSMode.MODE_SELECTABLE_ANY )]
        public string SCMDirtyIcon
        {
            get { return m_scmDirtyIconPath; }
            set
            {
                // Same early return as the clean icon: an unchanged path keeps the loaded texture.
                if ( m_scmDirtyIconPath == value )
                    return;

                m_scmDirtyIconPath = value;
                if ( m_scmDirtyIcon != null )
                    m_scmDirtyIcon.Dispose();
                m_scmDirtyIcon = TextureManager.Load( GUIStyle.ResolveGUIPath( value ) );
            }
        }


        public IdReference RootResource { get; set; }
        /// <summary>
        /// Null when there is no root resource or its resource is not a container;
        /// AllowCreateAsset, AllowDragToRoot and the unfiltered BuildViewList depend on it.
        /// </summary>
        public IResourceContainer RootContainer { get { return RootResource?.resource as IResourceContainer; } }

        SortFilterParams SortFilter
        {
            get { return m_sortFilter; }
            set 
            {
                // Only a different params object is taken: the sort function is chosen at once and
                // the change handler is subscribed on the new object.
                if ( value != m_sortFilter )
                {
                    m_sortFilter = value;
                    SetSortFunction( m_sortFilter );
                    m_sortFilter.OnSortFilterChanged += OnSortFilterChanged;
                }
            }
        }

        public override rect TotalScrollAreaRect
        {
            get
            {
                // Height covers every flattened row plus the quick-access gap rounded up, for
                // example 100 rows of 22 pixels with a 6 pixel margin gives 2206.
                int height = m_viewList.Count * RowHeight + (int)Math.Ceiling( QuickAccessMargin.value );

                // The empty-state panel adds its current height so it can be scrolled into view
                // below the rows.
                if ( m_infoPanel != null )
                    height += (int)m_infoPanel.Height.value;

                return new rect( 0, 0, RelativeContentRect.w, height, false );
            }
        }

        public eType TreeType
        {
            get { return m_treeType; }
        }

        public bool AllowCreateAsset
        {
            get { return RootContainer != null; }
        }

        public bool AllowTypeFilter
        {
            // Room trees are built from room relationships rather than resource types, so the type
            // filter is not offered for them.
            get { return m_treeType != eType.RoomInheritance && m_treeType != eType.RoomOrder; }
        }

        public bool AllowDragToRoot
        {
            // Needs both a root container to receive the item and the local permission flag.
            get { return RootContainer != null && m_bAllowDragToRoot; }
        }

        public bool ShowSCMStatus
        {
            get { return AssetBrowserModule.ShowSCMStatus; }
        }


        /// <summary>
        /// Order in the constructor matters: the sort filter must be set before the first
        /// RebuildTree so a sort function exists, RowHeight must be measured before gadgets are
        /// laid out, and m_currentExpandMap must be assigned before any SetNodeKeyExpanded call.
        /// </summary>
        public FastAssetTree( AssetBrowserModule _assetBrowser, eType _treeType = eType.Default, bool _bIsPrimaryTree = true )
        {
            ScrollPanelFlags = eScrollPanelFlags.CONTENT_MATCH_WIDTH;
            OnClientRender += this.ClientRender;

            m_currentExpandMap = m_defaultExpandMap;

            NodeLineColour = new Colour( 0xFF404040 );
            HighlightColour = Colour.LightBlue;
            DropTargetColour = Colour.Blue;
            InverseDropTarget = Colour.HALFALPHA_White;

            QuickAccessRootColour = new Colour( 0xFF414141 );
            QuickAccessChildColour = new Colour( 0xFF363636 );
            QuickAccessSeparatorColour = new Colour( 0xFF161616 );
            QuickAccessMargin = new GUIAlignmentInput( 6, eGUIAlignmentMode.FIXED_PIXELS, true );

            DragScrollSpeed = 0.2f;

            StyleName = "fasset_tree_style";


            m_assetBrowser = _assetBrowser;
            m_assetBrowser.OnZoomChanged += OnTreeScaleChanged;
            RootResource = m_assetBrowser.RootResource;
            SortFilter = m_assetBrowser.SortFilterParams;

            DrawTreeLines = AssetBrowserModule.Preferences.showTreeLines;

            IsPrimaryTree = _bIsPrimaryTree;
            m_treeType = _treeType;
            // Non-default primary trees apply the search filter to their quick-access content, for
            // example filtered favourites.
            if ( _treeType != eType.Default && _bIsPrimaryTree )
                FilterQuickAccess = true;

            // Parent resource lists are filtered in
            if ( _treeType != eType.Default && _treeType != eType.Favourites )
                RootResource = null;

            AssetContextMenu = new AssetTreeContextMenu( _assetBrowser, this );

            // A throwaway node measures the default row height, which becomes the unscaled base
            // for RowHeight.
            FAssetTreeNode testChild = new FAssetTreeNode( this );
            m_defaultRowHeight = testChild.StoreDefaultGadgetDimensions();
            RowHeight = m_defaultRowHeight;

            BuildQuickAccess( true );

            // Empty-state panels exist only for the Default tree and for filtered quick-access
            // trees; other trees leave both fields null.
            if ( _treeType == eType.Default || FilterQuickAccess )
                InitInfoPanels();

            #region Attach Events
            // Only a change in content height triggers a gadget rebuild, because the number of
            // visible rows depends on it. The info panel is stretched to fill the space left below
            // its top, but never shrinks below its MinHeight.
            OnLayoutUpdate += ( bool _updated, rect _contentArea, rect _clipArea ) =>
            {
                if ( _contentArea.h != m_panelContentHeight )
                {
                    m_panelContentHeight = _contentArea.h;
                    m_bUpdateGadgets = true;

                    if ( m_infoPanel != null && m_infoPanel.Top != null )
                    {
                        float top = m_infoPanel.Top.value;
                        float infoHeight = Math.Max( _clipArea.h - top - 2, m_infoPanel.MinHeight.value );
                        m_infoPanel.Height = new GUIAlignmentInput( infoHeight, eGUIAlignmentMode.FIXED_PIXELS, false );
                    }
                }
            };
            // Rebinds the rows at once rather than on the next preprocess, so the visible slice
            // matches the new offset in the same frame.
            OnScroll += ( eGUIDirection _scrollDirection, float _scrollValue ) =>
            {
                UpdateGadgets();
                EarlyUpdateGadget( this, false, true );
            };
            // OS file drops over empty panel space clear the target container before importing;
            // each event type also resets the OS drag target row.
            OnOSDnd += ( global::Core.CoreOS.System.eOSDndEventType _type, float _mx, float _my, IReadOnlyList<string> _files ) =>
            {
                switch ( _type )
                {
                    case global::Core.CoreOS.System.eOSDndEventType.FRAME:
                        osDnDTargetNode = null;
                        break;

                    case global::Core.CoreOS.System.eOSDndEventType.DROP:
                        OSDragAndDrop.TargetContainer = null;
                        OSDragAndDrop.HandleDroppedProjectFiles( _files );
                        osDnDTargetNode = null;
                        break;

                    case global::Core.CoreOS.System.eOSDndEventType.EXIT:
                        osDnDTargetNode = null;
                        break;
                }
            };

            // These global handlers outlive the panel unless Destroy removes them.
            WindowManager.OnPreProcess += OnPreProcess;
            WindowManager.OnBeginDrag += GlobalBeginDrag;
            WindowManager.OnEndDrag += GlobalEndDrag;
            #endregion


            if ( _treeType == eType.Default )
                AssetBrowserModule.OnSettingsChanged += OnSettingsChanged;

            Language.OnChange += OnLanguageChanged;
            AttachTreeEvents( this );

            m_assetBrowser.Project.OnResourceAdded += OnProjectResourceAdded;
            m_assetBrowser.Project.OnResourceRemoved += OnProjectResourceRemoved;
            m_assetBrowser.Project.StartWatchingForChange( OnProjectResourceChanged );

            // Room inheritance trees start with every node expanded.
            bool bExpandAll = _treeType == eType.RoomInheritance;

            if ( _treeType == eType.RoomOrder )
            {
                // Room order trees also rebuild when the project's room order list changes.
                m_assetBrowser.Project.StartWatchingForChange( ( _sender, _propertyName ) =>
                {
                    RebuildTree( false );
                }, "RoomOrderNodes" );
            }

            // Expand Root
            if ( m_treeType == eType.Default && RootResource.resource is GMProject )
            {
                SetNodeKeyExpanded( new NodeKey( null, (int)eCustomNodeId.QuickAccess ), true );
            }

            RebuildTree( bExpandAll );
        }

        void OnLanguageChanged( string _language )
        {
            // Captions come from localised names, so only the view needs rebuilding, not the
            // filter structures.
            m_bRebuildView = true;
        }

        /// <summary>
        /// Removes every handler the constructor and BuildQuickAccess attached, including the drag
        /// auto-scroll hook in case a drag is still in progress, then destroys pooled gadgets and
        /// icon textures.
        /// </summary>
        public override void Destroy()
        {
            base.Destroy();

            WindowManager.OnPreProcess -= OnPreProcess;
            WindowManager.OnPostInput -= ScrollToDragGadget;
            WindowManager.OnBeginDrag -= GlobalBeginDrag;
            WindowManager.OnEndDrag -= GlobalEndDrag;

            AssetBrowserModule.OnFavouritesChanged -= OnFavouritesChanged;
            AssetBrowserModule.OnRecentItemsChanged -= OnRecentItemsChanged;
            AssetBrowserModule.OnSavedFiltersChanged -= OnSavedFiltersChanged;
            Resources.TagsManager.OnTagsUpdated -= OnTagsUpdated;
            AssetBrowserModule.OnRedrawTrees -= OnRedrawTrees;
            AssetBrowserModule.OnSettingsChanged -= OnSettingsChanged;

            Language.OnChange -= OnLanguageChanged;

            if ( m_assetBrowser.Project != null )
            {
                m_assetBrowser.Project.OnResourceAdded -= OnProjectResourceAdded;
                m_assetBrowser.Project.OnResourceRemoved -= OnProjectResourceRemoved;
                m_assetBrowser.Project.StopWatchingForChange( OnProjectResourceChanged );
            }


            m_searchEmptyPanel?.Destroy();
            m_searchEmptyPanel = null;
            m_noResourcesPanel?.Destroy();
            m_noResourcesPanel = null;

            AssetContextMenu?.Destroy();

            if ( m_nodePool != null )
            {
                foreach ( FAssetTreeNode node in m_nodePool )
                    node.Destroy();
                m_nodePool = null;
            }

            m_scmCleanIcon?.Dispose();
            m_scmDirtyIcon?.Dispose();
        }

        void OnSettingsChanged( List<string> _changed )
        {
            // Only Default trees react, and only when the showQuickAccess preference no longer
            // matches whether a quick-access root exists.
            if ( m_treeType == eType.Default )
            {
                AssetBrowserSettings prefs = AssetBrowserModule.Preferences;
                bool bHasQA = m_quickAccessRoot != null;

                if ( prefs.showQuickAccess != bHasQA )
                {
                    BuildQuickAccess( prefs.showQuickAccess );
                    m_bRebuildView = true;
                    // The old quick-access expansions and the selection may refer to nodes that no
                    // longer exist, so both are discarded.
                    m_quickAccessExpandMap.Clear();

                    ClearSelectedNodes();
                }
            }
        }

        /// <summary>
        /// Deferred: OnPreProcess expands the quick-access and Filters headers, then selects the
        /// row whose key is made from the SavedFilter id and the filter's Id.
        /// </summary>
        public void SelectFilter( AssetBrowserModule.FilterDef _filter, bool _rename )
        {
            m_selectFilter = _filter;
            m_bSelectForRename = _rename;
        }

        /// <summary>
        /// Deferred: the next preprocess selects the resources queued by OnProjectResourceAdded,
        /// optionally starting a rename, and searches for them below parentKey.
        /// </summary>
        public void SelectNewResources( bool bSelectForRename, object parentKey )
        {
            m_bSelectNewResources = true;
            m_bSelectForRename = bSelectForRename;
            m_selectParentKey = parentKey;
        }

        /// <summary>
        /// Deferred: SelectAddedResources selects the last row with this key, adding to the current
        /// selection unless _bClearSelection is set.
        /// </summary>
        internal void SelectNodeKey( object _key, bool _bSelectForRename, bool _bClearSelection )
        {
            m_selectNodeKey = _key;
            m_bSelectForRename = _bSelectForRename;
            m_bClearSelection = _bClearSelection;
        }

        public void ScrollToSelectedNode()
        {
            m_bScrollToSelectedNode = true;
        }

        void OnProjectResourceAdded( IdReference _resId )
        {
            // Queued only when the tree shows no particular root, shows the whole project, or the
            // new resource sits below the root.
            if ( RootResource == null || RootResource.resource == m_assetBrowser.Project
                || ResourceInRootHeirarchy( _resId ) )
            {
                m_bRebuildTree = true;
                m_addedResources.Add( _resId );
            }
        }

        /// <summary>
        /// Walks the parent chain starting at the resource's parent, so the root itself does not
        /// count as inside its own hierarchy.
        /// </summary>
        bool ResourceInRootHeirarchy( IdReference _resId )
        {
            for ( IdReference resId = _resId.parent; resId != null; resId = resId.parent )
            {
                if ( resId == RootResource )
                    return true;
            }

            return false;
        }

        void OnProjectResourceRemoved( IdReference _resId )
        {
            // Removal always forces a full rebuild and also drops the resource from favourites and
            // recent items.
            m_bRebuildTree = true;

            m_assetBrowser.SetFavourite( _resId, false );
            m_assetBrowser.RemoveRecentItem( _resId );
        }

        void OnProjectResourceChanged( object _sender, string _propertyName )
        {
            if ( _propertyName == "isSerialising" )
                return; // ignore

            // sortOrder changes only affect display under custom sorting, where a view rebuild
            // reorders the rows.
            if ( _propertyName == "sortOrder" && m_sortFilter.SortType == eSortType.Custom )
            {
                m_bRebuildView = true;
            }
            else if ( _propertyName == "name" || _propertyName == "parent" || ( _propertyName == "parentRoom" && m_treeType == eType.RoomInheritance )
                || _propertyName == "RoomOrder" )
            {
                m_bRebuildTree = true;
            }
            else if ( _propertyName == "iconPath" )
            {
                // An icon change only needs the visible gadgets rebound.
                m_bUpdateGadgets = true;
            }
        }

        private void OnRedrawTrees()
        {
            RequireRender = true;
        }

        void OnFavouritesChanged()
        {
            m_bRebuildView = true;

            // We need to rebuild in this case since we might remove an item from the favourites node but its still somewhere in the tree
            if ( m_treeType == eType.Favourites && SortFilter.IsFiltered )
                m_bRebuildTree = true;
        }

        void OnRecentItemsChanged()
        {
            m_bRebuildView = true;
        }

        void OnSavedFiltersChanged()
        {
            m_bRebuildView = true;
        }

        void OnTagsUpdated()
        {
            m_bRebuildView = true;
        }

        /// <summary>
        /// Builds both empty-state panels from named layouts. Each MinHeight is copied from the
        /// designed height, so later stretching never shrinks a panel below it.
        /// </summary>
        void InitInfoPanels()
        {
            var gadgets = WindowInterface.CreateLayout( "EmptyTreePanel" );
            GUIBase panel0 = gadgets[0] as GUIBase;

            Button createButton = panel0.FindGadget<Button>( "button_create", true );
            Button importButton = panel0.FindGadget<Button>( "button_import", true );

            m_noResourcesPanel = panel0;
            m_noResourcesPanel.MinHeight = new GUIAlignmentInput( m_noResourcesPanel.Height );

            createButton.OnButtonClick += () =>
            {
                Gadgets.CreateAssetWindow.ShowWindow( m_assetBrowser );
            };

            importButton.OnButtonClick += () =>
            {
                ResourcesHelper.OpenBrowserToImportFromYY( null );
            };


            gadgets = WindowInterface.CreateLayout( "SearchEmptyPanel" );
            m_searchEmptyPanel = gadgets[0] as GUIBase;

            m_searchEmptyPanel.MinHeight = new GUIAlignmentInput( m_searchEmptyPanel.Height );
        }

        /// <summary>
        /// Constructs every quick-access header, keeps the one that matches the tree type as the
        /// root, and subscribes to the events that refresh it. A Default tree gets a combined root
        /// holding six headers when the preference is on; otherwise it unsubscribes and has no
        /// quick-access root.
        /// </summary>
        void BuildQuickAccess( bool _showQuickAccess = true )
        {
            const string kIconFontPath = "asset_browser_icon_font";

            QARecentNode qaRecent = new QARecentNode( m_assetBrowser, this, "AssetBrowser_Recent", new IconTTF( kIconFontPath, "AB_icon_recently_opened" ), (int)eCustomNodeId.RecentHeader );
            QAFavouritesNode qaFavourites = new QAFavouritesNode( m_assetBrowser, this, "AssetBrowser_Favourites", new IconTTF( kIconFontPath, "AB_icon_favourites" ), (int)eCustomNodeId.FavouritesHeader );
            qaFavourites.bSortChildren = true;
            QARoomOrderRoot qaRoomOrder = new QARoomOrderRoot( m_assetBrowser, this, "AssetBrowser_RoomOrder", new IconTTF( kIconFontPath, "AB_icon_room_order" ), (int)eCustomNodeId.RoomOrderHeader );
            QASavedFiltersRoot qaSavedFilters = new QASavedFiltersRoot( m_assetBrowser, "AssetBrowser_SavedFilters", new IconTTF( kIconFontPath, "AB_icon_search" ), (int)eCustomNodeId.Filters );
            QATagRoot qaTags = new QATagRoot( m_assetBrowser, "AssetBrowser_Tags", new IconTTF( kIconFontPath, "AB_icon_tagged" ), (int)eCustomNodeId.TagHeader );
            QAOptionsRoot qaOptions = new QAOptionsRoot( m_assetBrowser, "AssetBrowser_GameOptions", "IDE_Toolbar/icon_IDE_gamesettings.png", (int)eCustomNodeId.OptionsHeader );

            switch ( m_treeType )
            {
                case eType.Recent:
                    m_quickAccessRoot = qaRecent;
                    AssetBrowserModule.OnRecentItemsChanged += OnRecentItemsChanged;
                    break;

                case eType.Favourites:
                    m_quickAccessRoot = qaFavourites;
                    AssetBrowserModule.OnFavouritesChanged += OnFavouritesChanged;
                    break;

                case eType.Tags:
                    m_quickAccessRoot = qaTags;
                    TagsManager.OnTagsUpdated += OnTagsUpdated;
                    break;

                case eType.Filters:
                    m_quickAccessRoot = qaSavedFilters;
                    AssetBrowserModule.OnSavedFiltersChanged += OnSavedFiltersChanged;
                    break;

                case eType.RoomOrder:
                    m_quickAccessRoot = qaRoomOrder;
                    m_rootDropHandler = QARoomOrderChild.RootDropHandler;
                    break;

                case eType.RoomInheritance:
                    // Its children are filled by BuildRoomInheritanceTree on each rebuild.
                    m_quickAccessRoot = new QARoomInheritanceNode( null );
                    m_rootDropHandler = QARoomInheritanceNode.RootDropHandler;
                    break;

                default:
                    if ( AssetBrowserModule.Preferences.showQuickAccess )
                    {
                        QuickAccessNode rootNode = new QuickAccessNode( "AssetBrowser_QuickAccess", new IconTTF( kIconFontPath, "AB_icon_quick_access" ), (int)eCustomNodeId.QuickAccess );
                        rootNode.IconColour = Colour.Yellow;
                        rootNode.Children = new List<object>();

                        rootNode.Children.Add( qaRecent );
                        rootNode.Children.Add( qaFavourites );
                        rootNode.Children.Add( qaRoomOrder );

                        rootNode.Children.Add( qaSavedFilters );
                        rootNode.Children.Add( qaTags );
                        rootNode.Children.Add( qaOptions );

                        m_quickAccessRoot = rootNode;
                        AssetBrowserModule.OnFavouritesChanged += OnFavouritesChanged;
                        AssetBrowserModule.OnRecentItemsChanged += OnRecentItemsChanged;
                        AssetBrowserModule.OnSavedFiltersChanged += OnSavedFiltersChanged;
                        TagsManager.OnTagsUpdated += OnTagsUpdated;
                    }
                    else
                    {
                        AssetBrowserModule.OnFavouritesChanged -= OnFavouritesChanged;
                        AssetBrowserModule.OnRecentItemsChanged -= OnRecentItemsChanged;
                        AssetBrowserModule.OnSavedFiltersChanged -= OnSavedFiltersChanged;
                        TagsManager.OnTagsUpdated -= OnTagsUpdated;

                        m_quickAccessRoot = null;
                    }

                    break;
            }


            AssetBrowserModule.OnRedrawTrees += OnRedrawTrees;
        }

        void OnTreeScaleChanged( float _scalePercent )
        {
            if ( !IsPrimaryTree )
                return;

            // Converts a percentage to a factor with a floor of 0.25, so 10% gives 0.25 and 150%
            // gives 1.5.
            float newScale = Math.Max( 0.25f, _scalePercent / 100.0f );
            if ( newScale != TreeScaleFactor )
            {
                TreeScaleFactor = newScale;
                // Rounds to the nearest whole pixel, for example 22 at 125% is 27.5 plus 0.5,
                // truncated to 28.
                RowHeight = (int)( m_defaultRowHeight * newScale + 0.5f ); // Pixel alignment here causes discrepancies!

                m_bUpdateGadgets = true;
            }
        }

        void OnSortFilterChanged( bool _sortChanged, bool _filterChanged )
        {
            // Logs the current search term, types and tags each time the sort or filter changes.
            Console.WriteLine( "Filter:search={0} types={1} tags={2}", m_sortFilter.SearchTerm, string.Join( ",", m_sortFilter.Types ), m_sortFilter.TagString );

            if ( _sortChanged )
                SetSortFunction( m_sortFilter );

            // A filter change needs a full rebuild and voids the exemptions; a sort-only change
            // just re-flattens.
            if ( _filterChanged )
            {
                m_bRebuildTree = true;

                m_filterExemptResources.Clear();
            }
            else if ( _sortChanged )
                m_bRebuildView = true;

            // Results are regrouped after a change, so the next preprocess scrolls the selected
            // row back into view.
            m_bScrollToSelectedNode = true; // our item probably isn't on the first page
        }

        /// <summary>
        /// A to Z and Z to A can each put folders first; every other sort type orders siblings by
        /// the resource's sortOrder.
        /// </summary>
        void SetSortFunction( SortFilterParams _prms )
        {
            switch ( _prms.SortType )
            {
                case eSortType.AtoZ:
                    if ( _prms.FoldersFirst )
                        m_viewItemSortFunc = AtoZFoldersFirst;
                    else
                        m_viewItemSortFunc = A_to_Z;
                    break;

                case eSortType.ZtoA:
                    if ( _prms.FoldersFirst )
                        m_viewItemSortFunc = ZtoAFoldersFirst;
                    else
                        m_viewItemSortFunc = Z_to_A;
                    break;

                default:
                    m_viewItemSortFunc = CustomSortFunc;
                    break;
            }
        }

        public void RebuildTreeView( bool _expandTree = false, bool _expandQA = false )
        {
            // Expanding clears the map first; BuildViewList then re-adds every node it visits,
            // because the expand flag propagates down the recursion.
            if ( _expandTree )
                m_currentExpandMap.Clear();

            BuildViewList( _expandTree, _expandQA );
        }

        void RebuildTree( bool _bExpandAll = false )
        {
            bool bExpandAll = _bExpandAll;
            // Only Default and Favourites trees are filtered by rebuilding structure; room
            // inheritance rebuilds its hierarchy; other types only re-flatten.
            if ( m_treeType == eType.Default || m_treeType == eType.Favourites )
            {
                if ( SortFilter.IsFiltered )
                {
                    // Filtered results use a separate expansion set, so the unfiltered expansion
                    // state is left alone while filtering.
                    m_currentExpandMap = m_filterExpandMap;

                    if ( m_treeType == eType.Default )
                        BuildFilteredTree();
                    else if ( m_treeType == eType.Favourites )
                        BuildFilteredFavourites();

                    // Auto-expand on filter follows the preference, except while new resources are
                    // waiting to be selected.
                    if ( !m_bSelectNewResources )
                        bExpandAll = AssetBrowserModule.Preferences.expandOnFilterChange;
                }
                else 
                {
                    if ( m_currentExpandMap != m_defaultExpandMap )
                    {
                        // Leaving filtering discards the filtered expansions, but first expands in
                        // the default set every ancestor of the selected row, using the view list
                        // still built from the filtered tree.
                        m_filterExpandMap.Clear();
                        m_currentExpandMap = m_defaultExpandMap;

                        SetExpandParents( SelectedNode );
                    }
                }
            }
            else if ( m_treeType == eType.RoomInheritance )
                BuildRoomInheritanceTree();

            BuildViewList( bExpandAll );
            m_bRebuildTree = false;

            // Refresh the selected nodes
            HashSet<object> oldNodes = new HashSet<object>( m_selectedNodes );
            m_selectedNodes.Clear();
            foreach ( var viewItem in m_viewList )
            {
                if ( oldNodes.Contains( viewItem.Key ) )
                    m_selectedNodes.Add( viewItem.Key );
            }
        }

        /// <summary>
        /// Static, so group colours set in one tree show in every tree; keyed by resource and
        /// written by SetSelectedNodeColour.
        /// </summary>
        static Dictionary<IdReference, Colour> m_nodeColours = new Dictionary<IdReference, Colour>();

        /// <summary>
        /// Adds every ancestor of the given row to the current expansion set; does nothing if the
        /// key is not in the current view.
        /// </summary>
        void SetExpandParents( object _nodeKey )
        {
            if ( _nodeKey == null )
                return;

            int viewIndex = m_viewList.FindIndex( _item => _nodeKey.Equals( _item.Key ) );
            if ( viewIndex >= 0 )
            {
                for ( ViewItem item = m_viewList[viewIndex].Parent; item != null; item = item.Parent )
                {
                    m_currentExpandMap.Add( item.Key ); 
                }
            }
        }

        #region Resource sort/filter
        static IEnumerable<ViewItem> A_to_Z( IEnumerable<ViewItem> _in )
        {
            // OrderBy is stable, so items with equal names keep their incoming order.
            return _in.OrderBy( _item => _item.Name );
        }

        static IEnumerable<ViewItem> Z_to_A( IEnumerable<ViewItem> _in )
        {
            return _in.OrderByDescending( _item => _item.Name );
        }

        static IEnumerable<ViewItem> AtoZFoldersFirst( IEnumerable<ViewItem> _in )
        {
            // Ordering by !IsFolder puts folders first, because false sorts before true.
            return _in.OrderBy( _item => !_item.IsFolder )
                        .ThenBy( _item => _item.Name );
        }

        static IEnumerable<ViewItem> ZtoAFoldersFirst( IEnumerable<ViewItem> _in )
        {
            return _in.OrderBy( _item => !_item.IsFolder )
                        .ThenByDescending( _item => _item.Name );
        }

        static IEnumerable<ViewItem> CustomSortFunc( IEnumerable<ViewItem> _in )
        {
            // Orders by the resource's stored sortOrder; it reads ResId.resource, so every item
            // sorted with it needs a resource.
            return _in.OrderBy( _item => _item.ResId.resource.sortOrder );
        }

        #endregion

        #region Speciality filter predicates for container getter

        /// <summary>
        /// Drops audio groups, texture groups and included files from the unfiltered top level of
        /// the Default tree.
        /// </summary>
        static IEnumerable<IdReference> AudioTexGroupFilter( IEnumerable<IdReference> _in )
        {
            return _in.Where( _resId =>
            {
                ResourceBase res = _resId;
                return !( res is GMAudioGroup || res is GMTextureGroup || res is GMIncludedFile );
            } );
        }
        #endregion

        public int ItemCount
        {
            // Counts main-tree rows only, excluding the quick-access rows; never negative.
            get { return Math.Max( m_viewList.Count - m_itemCountStart, 0 ); }
        }

        public int SelectedCount
        {
            get { return m_selectedNodes.Count; }
        }

        /// <summary>
        /// Resets the flat list and the view flags, then lays out the quick-access root and its
        /// expanded descendants, records m_itemCountStart, and appends the sorted top-level
        /// resources with their expanded descendants. Trees other than Default delegate to
        /// BuildQAViewList.
        /// </summary>
        void BuildViewList( bool _bExpandTree = false, bool _bExpandQA = false )
        {
            m_viewList.Clear();
            m_selectedViewItem = null;
            m_bUpdateGadgets = true;
            m_bRebuildView = false;
            m_itemCountStart = 0;

            if ( m_treeType != eType.Default )
            {
                BuildQAViewList( _bExpandTree || _bExpandQA );
                return;
            }

            Console.WriteLine( "Rebuilding view list:{0}", m_assetBrowser.RootResource.name );

            IEnumerable externalChildren;
            // While filtering, the top level comes from the filtered hierarchy; otherwise it is
            // the root container's resources without the excluded group types.
            if ( m_sortFilter.IsFiltered )
                externalChildren = m_rootFilterNode?.Children;
            else
                externalChildren = RootContainer.GetResources( AudioTexGroupFilter );


            List<ViewItem> viewItems = new List<ViewItem>();
            if ( externalChildren != null )
            {
                foreach ( object child in externalChildren )
                {
                    viewItems.Add( new ViewItem( child, 0 ) );
                }
            }

            // The sort is lazy LINQ and only runs when the loop below enumerates it.
            IEnumerable<ViewItem> sortedList = m_viewItemSortFunc( viewItems );

            bool bEmpty = !viewItems.Any();
            int depth = 0;

            if ( m_quickAccessRoot != null )
            {
                int qaId = m_quickAccessRoot.GetId();
                ViewItem qaItem = new ViewItem( m_quickAccessRoot, qaId );

                m_viewList.Add( qaItem );
                AddChildNodesGeneric( qaItem, depth + 1, m_viewList, _bExpandQA );
            }
            // Rows before this index belong to quick access; ExpandNode and CollapseNode keep it
            // in step.
            m_itemCountStart = m_viewList.Count;

            foreach ( ViewItem item in sortedList )
            {
                m_viewList.Add( item );
                AddChildNodesGeneric( item, depth + 1, m_viewList, _bExpandTree );
            }

            if ( viewItems.Any() )
                viewItems.Last().LastChild = true;

            GUIBase infoPanel = null;
            // The search-empty panel is shown when the filter left nothing, and the no-resources
            // panel when the project itself has no top-level items.
            if ( bEmpty )
                infoPanel = ( m_sortFilter.IsFiltered ) ? m_searchEmptyPanel : m_noResourcesPanel;



            // We are bolting the infopanel on here since quite often its size will change
            // and we want to force a total rebuild when this happens
            m_infoPanel = infoPanel;
            // Subtree expansion requests are one-shot and discarded once the view is built.
            m_expandChildMap = null;
        }


        /// <summary>
        /// The quick-access root is not a row here: it is forced expanded and its children become
        /// the depth-0 rows.
        /// </summary>
        void BuildQAViewList( bool _bExpandAll = false )
        {
            Console.WriteLine( "Rebuilding QAViewList:{0}", m_treeType.ToString() );

            int qaId = m_quickAccessRoot.GetId();
            ViewItem item = new ViewItem( m_quickAccessRoot, qaId );

            SetNodeExpanded( item, true );
            AddChildNodesGeneric( item, 0, m_viewList, _bExpandAll );

            m_expandChildMap = null;

            // Info panel rebuild
            if ( !m_viewList.Any() && m_sortFilter.IsFiltered )
                m_infoPanel = m_searchEmptyPanel;
            else
                m_infoPanel = null;
        }

        /// <summary>
        /// Recursive flattening step. A node counts as having children whenever ChildrenGetter
        /// returns non-null, but its children are added only if its key is expanded. An expand
        /// request turns on expansion for every descendant it reaches, and children are appended
        /// depth-first after their parent.
        /// </summary>
        void AddChildNodesGeneric( ViewItem _item, int _depth, List<ViewItem> _viewList, bool _bExpandChildren = false )
        {
            IEnumerable childEnum = ChildrenGetter( _item.DataObj );
            if ( childEnum != null )
            {
                _item.HasChildren = true;
                // A pending ExpandChildren request for this key forces its whole subtree open.
                if ( m_expandChildMap != null && m_expandChildMap.Contains( _item.Key ) )
                    _bExpandChildren = true;

                if ( _bExpandChildren )
                    SetNodeExpanded( _item, true );

                if ( IsNodeExpanded( _item ) )
                {
                    // Build the children
                    IDataNode dataNode = _item.DataObj as IDataNode;
                    bool bFavouriteNode = dataNode is QAFavouritesNode;

                    List<ViewItem> childItems = new List<ViewItem>();
                    int favourteResIndex = 0;
                    foreach ( var child in childEnum )
                    {
                        QuickAccessNode qaNode = child as QuickAccessNode;
                        // Quick-access children carry their own id; other children, such as
                        // resources under a header, inherit the parent row's id.
                        int qaId = qaNode != null ? qaNode.GetId() : _item.Id;

                        if ( bFavouriteNode )
                        {
                            // Favourites children get an id combined from the header id and a
                            // running index starting at 1, so each favourites row has its own key,
                            // separate from the same resource's main-tree row.
                            qaId = NodeKey.MakeNodeId( qaId, ++favourteResIndex );
                        }

                        childItems.Add( new ViewItem( child, qaId ) );
                    }

                    // Data nodes can opt out of sorting; resource children, which are not data
                    // nodes, are always sorted.
                    bool bSortChildren = dataNode?.SortChildren() ?? true;
                    IEnumerable<ViewItem> sortedList = childItems;

                    if ( bSortChildren )
                    {
                        ViewItemSortDelegate sortFunc = m_viewItemSortFunc;

                        // Under custom sorting, children of quick-access nodes are ordered A to Z
                        // with folders first instead of by sortOrder.
                        if ( dataNode is QuickAccessNode && m_sortFilter.SortType == eSortType.Custom )
                        {
                            sortFunc = AtoZFoldersFirst;
                        }

                        sortedList = sortFunc( childItems );
                    }

                    foreach ( ViewItem child in sortedList )
                    {
                        child.Depth = _depth;
                        child.Parent = _item;

                        _viewList.Add( child );

                        AddChildNodesGeneric( child, _depth + 1, _viewList, _bExpandChildren );
                    }

                    // LastChild marks where ClientRender stops the vertical tree line for this
                    // level.
                    if ( sortedList.Any() )
                        sortedList.Last().LastChild = true;
                }
            }
        }

        /// <summary>
        /// Returns null for leaves and for containers that report children but yield none, so no
        /// expand arrow appears. Data nodes supply their own child list.
        /// </summary>
        internal static IEnumerable ChildrenGetter( object _dataObj )
        {
            IdReference resId;

            if ( ( resId = _dataObj as IdReference ) != null )
            {
                IResourceContainer resCon = resId.resource as IResourceContainer;
                if ( resCon != null && resCon.ContainsChildren() )
                {
                    IEnumerable<IdReference> children = resCon.GetResources( ContainerSorting.None );

                    if ( !children.Any() )
                        return null;

                    return children;
                }
            }
            else
            {
                IDataNode dataNode = _dataObj as IDataNode;
                if ( dataNode != null )
                    return dataNode.GetChildren();
            }

            return null;
        }

        public static string NameGetter( object _dataObj )
        {
            IdReference resId;

            if ( ( resId = _dataObj as IdReference ) != null )
                return resId.name;
            else
            {
                IDataNode dataNode;
                if ( ( dataNode = _dataObj as IDataNode ) != null )
                    return dataNode.GetName();
            }

            // Objects that are neither resources nor data nodes have no name and show an empty
            // caption.
            return string.Empty;
        }

        internal static string IconPathGetter( object _dataObj )
        {
            IdReference resId;

            if ( ( resId = _dataObj as IdReference ) != null )
                return ResourcesHelper.GetResourceIcon( resId );
            else
            {
                IDataNode dataNode;
                if ( ( dataNode = _dataObj as IDataNode ) != null )
                    return dataNode.GetIconPath();
            }

            return string.Empty;
        }

        #region Filtering
        /// <summary>
        /// Two passes. BuildFilterList marks every resource that matches or has a matching
        /// descendant. BuildFilteredTree then walks down from the root through marked entries only
        /// and builds the FilterNode hierarchy that BuildViewList shows.
        /// </summary>
        void BuildFilteredTree()
        {
            Console.WriteLine( "Rebuilding filtered tree:{0}", m_assetBrowser.RootResource.name );

            // Get resources at the top level
            IEnumerable<IdReference> children = RootContainer.GetResources( AudioTexGroupFilter );

            // Full container heirarchy
            Dictionary<IdReference, bool> searchList = new Dictionary<IdReference, bool>();

            // Build the master resource map
            foreach ( IdReference resId in children )
            {
                BuildFilterList( resId, SortFilter, searchList );
            }

            // Add root
            m_rootFilterNode = null;
            // The root never matches by itself, so it is added by hand to let the second pass
            // start from it.
            searchList.Add( RootResource, false );

            m_filterExpandMap.Clear();
            BuildFilteredTree( RootResource, searchList, null );
        }

        public IEnumerable GetFilteredFavourites()
        {
            // Unfiltered, or in a tree that does not filter quick access, favourites come straight
            // from the browser, with null for an empty list so no expand arrow is shown.
            if ( !FilterQuickAccess || !SortFilter.IsFiltered )
            {
                List<IdReference> resFav = m_assetBrowser.GetFavourites();
                return resFav.Any() ? resFav : null;
            }

            return m_rootFavouritesFilterNode.Children;
        }

        /// <summary>
        /// Same two passes as the main tree, but each favourite is its own starting point; a
        /// favourite with no match in itself or below it is left out.
        /// </summary>
        void BuildFilteredFavourites()
        {
            List<IdReference> resFav = m_assetBrowser.GetFavourites();
            Dictionary<IdReference, bool> searchList = new Dictionary<IdReference, bool>();

            foreach ( IdReference resId in resFav )
                BuildFilterList( resId, SortFilter, searchList );

            FilterNode rootNode = new FilterNode( null );
            rootNode.Children = new List<FilterNode>();

            m_rootFavouritesFilterNode = rootNode;
            m_filterExpandMap.Clear();

            foreach ( IdReference resId in resFav )
                BuildFilteredTree( resId, searchList, rootNode.Children );
        }

        /// <summary>
        /// Creates a node only for resources present in the map and recurses into container
        /// children. The root becomes m_rootFilterNode instead of being added to a list. A node's
        /// Children is assigned only when at least one child passed.
        /// </summary>
        void BuildFilteredTree( IdReference _resId, Dictionary<IdReference, bool> _resMap, List<FilterNode> _nodes )
        {
            bool bInclusion = false;
            if ( _resMap.TryGetValue( _resId, out bInclusion ) )
            {
                FilterNode node = null;
                if ( _resId != RootResource )
                {
                    node = new FilterNode( _resId );
                    _nodes.Add( node );
                }
                else
                {
                    node = new FilterNode( null );
                    m_rootFilterNode = node;
                }


                List<FilterNode> childNodes = new List<FilterNode>();
                IResourceContainer resCon = _resId.resource as IResourceContainer;
                if ( resCon != null && resCon.ContainsChildren() )
                {
                    IEnumerable<IdReference> children = resCon.GetResources( ContainerSorting.None );

                    foreach ( IdReference childResId in children )
                    {
                        BuildFilteredTree( childResId, _resMap, childNodes );
                    }
                }

                if ( childNodes.Any() )
                {
                    node.Children = new List<FilterNode>( childNodes.Count );
                    foreach ( FilterNode child in childNodes )
                        node.Children.Add( child );
                }
            }
        }

        /// <summary>
        /// Post-order walk that visits every descendant, since |= does not short-circuit. A
        /// resource is recorded when it matches or any descendant does, and the stored value says
        /// whether a descendant caused it. For example, searching "player": spr_player is stored
        /// false and its non-matching folder is stored true.
        /// </summary>
        bool BuildFilterList( IdReference _resId, SortFilterParams _params, Dictionary<IdReference, bool> _map )
        {
            bool bInclude = false;

            if ( MatchesFilter( _resId, _params ) )
                bInclude = true;

            bool bChildInclude = false;
            IResourceContainer resCon = _resId.resource as IResourceContainer;
            if ( resCon != null && resCon.ContainsChildren() )
            {
                IEnumerable<IdReference> children = resCon.GetResources( ContainerSorting.None );
                foreach ( IdReference childResId in children )
                    bChildInclude |= BuildFilterList( childResId, _params, _map );
            }
            bInclude |= bChildInclude;

            if ( bInclude )
                _map[_resId] = bChildInclude;

            return bInclude;
        }

        /// <summary>
        /// All criteria must pass: a case-insensitive substring of the name, at least one tag from
        /// the tag list, and a listed type. An empty criterion passes, and exempt resources pass
        /// outright.
        /// </summary>
        bool MatchesFilter( IdReference _resId, SortFilterParams _params )
        {
            if ( m_filterExemptResources.Contains( _resId ) )
                return true;

            if ( !string.IsNullOrEmpty( _params.SearchTerm ) )
            {
                if ( _resId.name == null || _resId.name.IndexOf( _params.SearchTerm, StringComparison.OrdinalIgnoreCase ) < 0 )
                    return false;
            }

            if ( _params.TagList.Any() )
            {
                bool bFound = false;

                foreach ( string resTag in _resId.tags )
                {
                    if ( _params.TagList.Contains( resTag ) )
                    {
                        bFound = true;
                        break;
                    }
                }

                if ( !bFound )
                    return false;
            }

            if ( _params.Types.Any() && !_params.Types.Contains( _resId.type ) )
                return false;

            return true;
        }

        public List<IdReference> FilterResourceList( List<IdReference> _resList )
        {
            // Filter the array using the current filter options
            return _resList.Where( _resId => MatchesFilter( _resId, SortFilter ) ).ToList();
        }
        #endregion
        
        /// <summary>
        /// Rebuilds the room inheritance hierarchy from every room in the project. Nodes are
        /// created on demand in nodeMap, so a child listed before its parent still attaches to the
        /// same parent node. Rooms without a parentRoom hang directly under the quick-access root.
        /// </summary>
        void BuildRoomInheritanceTree()
        {
            GMProject project = m_assetBrowser.Project;
            ContainerSortDelegate _filter = ( IEnumerable<IdReference> _resources ) =>
            {
                return _resources.Where( _resId => _resId.resource is GMRoom );
            };
            IEnumerable<IdReference> roomResources = project.GetResources( _filter, true );

            Dictionary<IdReference, QuickAccessNode> nodeMap = new Dictionary<IdReference, QuickAccessNode>();
            m_quickAccessRoot.Children = new List<object>();

            foreach ( IdReference roomResId in roomResources )
            {
                GMRoom room = roomResId.resource as GMRoom;
                IdReference parentRoomResId = room.parentRoom;

                QuickAccessNode parentNode = null;
                if ( parentRoomResId == null )
                    parentNode = m_quickAccessRoot;
                else
                {
                    if ( !nodeMap.TryGetValue( parentRoomResId, out parentNode ) )
                    {
                        parentNode = new QARoomInheritanceNode( room.parentRoom );
                        nodeMap[room.parentRoom] = parentNode;
                    }
                }

                QuickAccessNode roomNode = null;
                if ( !nodeMap.TryGetValue( roomResId, out roomNode ) )
                {
                    roomNode = new QARoomInheritanceNode( roomResId );
                    nodeMap[roomResId] = roomNode;
                }

                if ( parentNode.Children == null )
                    parentNode.Children = new List<object>();
                parentNode.Children.Add( roomNode );
            }
        }

        /// <summary>
        /// Checks rows only while the pointer is over the panel; returns the first row gadget under
        /// it, or null.
        /// </summary>
        FAssetTreeNode FindMouseOverNode()
        {
            int mx = WindowManager.MouseX;
            int my = WindowManager.MouseY;
            if ( WindowManager.MouseIsOverGadget( this, mx, my ) )
            {
                foreach ( GUIBase gadget in ChildGadgets )
                {
                    FAssetTreeNode node = gadget as FAssetTreeNode;
                    if ( node != null )
                    {
                        if ( WindowManager.MouseIsOverGadget( node, mx, my ) )
                            return node;
                    }
                }
            }

            return null;
        }

        void OnPreProcess( TimeSpan _delta )
        {
            // Drop highlight and root-drop flag are reset every frame; drag handlers raised later
            // in the frame set them again while a drag continues.
            DropTargetNode = osDnDTargetNode;
            RootDropTarget = false;

            MouseOverNode = FindMouseOverNode();

            if ( m_selectFilter != null )
            {
                // HashSet.Add returns true only for a new key, so the view is rebuilt only if a
                // header was actually collapsed.
                m_bRebuildView |= m_quickAccessExpandMap.Add( new NodeKey( null, (int)eCustomNodeId.QuickAccess ) );
                m_bRebuildView |= m_quickAccessExpandMap.Add( new NodeKey( null, (int)eCustomNodeId.Filters ) );
            }

            // Added resources are exempted and their parent expanded before the rebuild, so the
            // rebuilt view already contains their rows.
            if ( m_bSelectNewResources && m_addedResources.Any() )
            {
                ProcessAddedResources();
            }

            if ( m_bRebuildTree )
                RebuildTree();
            else if ( m_bRebuildView )
                BuildViewList();

            // Selection runs after the rebuild so the indices found refer to the new view list.
            SelectAddedResources();

            if ( m_bScrollToSelectedNode )
            {
                if ( SelectedNode != null )
                    m_selectedViewItem = ScrollToNode( SelectedNode );

                m_bScrollToSelectedNode = false;
            }

            // Update gadgets after we process selection state (use new positions rather than the old ones;
            // its sensible to do it after rebuiding the tree too)
            if ( m_bUpdateGadgets )
            {
                m_bUpdateGadgets = false;
                UpdateGadgets();
            }

            if ( m_selectFilter != null )
            {
                NodeKey nodeKey = new NodeKey( null, NodeKey.MakeNodeId( (int)eCustomNodeId.SavedFilter, m_selectFilter.Id ) );
                int viewIndex = m_viewList.FindIndex( _item => nodeKey.Equals( _item.Key ) );
                if ( viewIndex >= 0 )
                {
                    SelectNodeIndex( viewIndex, true, false );
                }

                m_selectFilter = null;
            }

            if ( m_bSelectForRename )
            {
                // Runs last, after gadgets were rebound, so the selected row has a gadget if it is
                // on screen.
                RenameNode( SelectedNodeGadget );
                m_bSelectForRename = false;
            }
        }

        /// <summary>
        /// Starts in-place editing of a row's label. Resource rows rename the resource;
        /// quick-access rows can only be renamed when their RenameDelegate returns a handler. Under
        /// an active filter the resource is exempted so it stays visible while its name no longer
        /// matches.
        /// </summary>
        public void RenameNode( FAssetTreeNode _node )
        {
            if ( _node == null )
                return;

            IdReference resId = ResIdFromKey( _node.NodeKey );
            QuickAccessNode qaNode = _node.ViewItem.DataObj as QuickAccessNode;

            if ( resId == null )
            {
                // Rename delegate is a small oneshot function delegate
                if ( qaNode?.RenameDelegate() == null )
                    return;
            }

            if ( m_sortFilter.IsFiltered && resId != null )
            {
                // Show new folder in its current state, without having to clear the filter
                m_filterExemptResources.Add( resId );
            }

            _node.m_label.EditLabelInPlace( true );

            TextBox textBox = _node.m_label.EditBox as TextBox;
            if ( textBox != null )
            {
                m_renamingNode = _node;
                string original = textBox.Text;

                textBox.OnInputComplete += ( _output ) =>
                {
                    // Unchanged text does nothing; either way the rename state ends and focus
                    // returns to the row.
                    if ( _output != original )
                    {
                        if ( resId != null )
                        {
                            resId.resource.name = _output;
                            ScrollToSelectedNode();
                        }
                        else
                        {
                            qaNode?.RenameDelegate()?.Invoke( _output );
                        }
                    }

                    m_renamingNode = null;
                    m_bUpdateGadgets = true;
                    WindowInterface.SetFocus( _node, false, false, false );
                };
            }
        }


        /// <summary>
        /// Prepares newly added resources before the rebuild: exempts them from the filter, expands
        /// the parent they were added under, adds them to favourites or recent items when the
        /// parent is that header or the tree is that type, and expands parent rooms in room
        /// inheritance trees.
        /// </summary>
        void ProcessAddedResources()
        {
            foreach ( IdReference newRes in m_addedResources )
            {
                m_filterExemptResources.Add( newRes );
            }

            bool bFavouriteResources = false;
            bool bRecentResources = false;

            // Expand the selected parent node
            // If its not selected, decide whether favourite or recent
            if ( m_selectParentKey != null )
            {
                object key = m_selectParentKey;
                // Picks the expansion set by the same rule as SetNodeKeyExpanded.
                HashSet<object> expandMap = ( m_treeType != eType.Default || key is IdReference ) ? m_currentExpandMap : m_quickAccessExpandMap;

                expandMap.Add( key );
                m_bRebuildView = true;

                NodeKey nodeKey = m_selectParentKey as NodeKey;
                if ( nodeKey != null )
                {
                    if ( nodeKey.Id == (int)eCustomNodeId.FavouritesHeader )
                        bFavouriteResources = true;
                    else if ( nodeKey.Id == (int)eCustomNodeId.RecentHeader )
                        bRecentResources = true;
                }
            }
            else if ( m_treeType == eType.Favourites )
                bFavouriteResources = true;
            else if ( m_treeType == eType.Recent )
                bRecentResources = true;

            // Make it a favourite
            if ( bRecentResources || bFavouriteResources )
            {
                foreach ( IdReference resId in m_addedResources )
                {
                    if ( bFavouriteResources )
                        m_assetBrowser.SetFavourite( resId, true );
                    else if ( bRecentResources )
                        m_assetBrowser.AddRecentItem( resId );
                }
            }

            if ( m_treeType == eType.RoomInheritance )
            {
                foreach ( IdReference resId in m_addedResources )
                {
                    GMRoom room = resId.resource as GMRoom;
                    if ( room != null && room.parentRoom != null )
                    {
                        NodeKey pkey = new NodeKey( room.parentRoom, (int)eCustomNodeId.RoomInheritanceHeader );
                        m_currentExpandMap.Add( pkey );
                    }
                }
            }
        }

        /// <summary>
        /// Reselects the resources queued by ProcessAddedResources, accumulating them, and scrolls
        /// only to the last. With a parent key the search starts at the parent's row, so the copy
        /// under that parent is chosen; without one the last occurrence is chosen. Then applies any
        /// pending SelectNodeKey request.
        /// </summary>
        void SelectAddedResources()
        {
            if ( m_bSelectNewResources )
            {
                m_bSelectNewResources = false;
                ClearSelectedNodes();
                m_bScrollToSelectedNode = false;

                // Reselect newly added nodes
                for ( int i = 0; i < m_addedResources.Count; ++i )
                {
                    int viewIndex = -1;
                    IdReference resId = m_addedResources[i];

                    int parentViewIndex = -1;
                    if ( m_selectParentKey != null )
                    {
                        parentViewIndex = m_viewList.FindIndex( _item => m_selectParentKey.Equals( _item.Key ) );
                        if ( parentViewIndex < 0 )
                            parentViewIndex = 0;

                        viewIndex = m_viewList.FindIndex( parentViewIndex, _item => _item.ResId == resId );
                    }
                    else
                    {
                        viewIndex = m_viewList.FindLastIndex( _item => _item.ResId == resId );
                    }

                    if ( viewIndex >= 0 )
                        SelectNodeIndex( viewIndex, i == m_addedResources.Count - 1, true );
                }
            }

            m_addedResources.Clear();

            if ( m_selectNodeKey != null )
            {
                int viewIndex = m_viewList.FindLastIndex( _item => _item.Key.Equals( m_selectNodeKey ) );

                if ( viewIndex >= 0 )
                    SelectNodeIndex( viewIndex, true, !m_bClearSelection );
                m_selectNodeKey = null;
            }
        }

        /// <summary>
        /// Main-tree rows use IdReference keys and quick-access rows use NodeKey; null is not a
        /// quick-access key.
        /// </summary>
        bool IsQuickAccessKey( object key )
        {
            return key is NodeKey;
        }

        /// <summary>
        /// Detaches every child gadget, including the info panel, and pools the row gadgets, then
        /// binds one pooled or new gadget per visible row. Extra TextureRef holds keep icon
        /// textures loaded while gadgets are rebound and are released at the end.
        /// </summary>
        void UpdateGadgets()
        {
            GUIBase oldFocus = WindowInterface.ActiveGadget;
            ViewItem focusReplacement = null;
            ViewItem renamingNode = m_renamingNode != null ? m_renamingNode.ViewItem : null;

            List<TextureRef> iconTextures = new List<TextureRef>();

            while ( ChildGadgets.Count > 0 )
            {
                FAssetTreeNode node = ChildGadgets.Last() as FAssetTreeNode;
                ChildGadgets.Last().RemoveFromParent();

                if ( node != null )
                {
                    m_nodePool.Add( node );

                    // Remembers which item had focus so the gadget that shows it after rebinding
                    // can take focus back.
                    if ( node == oldFocus )
                        focusReplacement = node.ViewItem;

                    Texture tex = node.m_icon.ImageTexture;
                    if ( tex != null )
                        iconTextures.Add( new TextureRef( tex ) );
                }
            }

            // Visible rows plus two to cover partial rows at top and bottom. For example, 300
            // pixels at RowHeight 22 gives 13 + 2 = 15, and a scroll offset of 100 starts at row 4
            // with top 88.
            int numNodes = (int)( RelativeContentRect.h / RowHeight ) + 2;
            int startNode = (int)( VerticalScrollValue / RowHeight );
            float itemTop = startNode * RowHeight;
            float indent = (float)Math.Ceiling( ChildIndent.value * TreeScaleFactor );

            ViewItem lastItem = null;
            for ( int i = 0; i < numNodes; ++i )
            {
                int viewIndex = i + startNode;
                if ( viewIndex < 0 || viewIndex >= m_viewList.Count )
                    continue;

                ViewItem viewItem = m_viewList[viewIndex];
                QuickAccessNode qaNode = viewItem.DataObj as QuickAccessNode;

                float nodeIndent = viewItem.Depth * indent;
                FAssetTreeNode node;

                // Use a pooled node or create a new node
                if ( m_nodePool.Count > 0 )
                {
                    node = m_nodePool.Last();
                    m_nodePool.RemoveAt( m_nodePool.Count - 1 );
                }
                else
                {
                    node = new FAssetTreeNode( this );

                    // Events attached
                    AttachNodeEvents( node );
                }

                node.ApplyScaleFactor( TreeScaleFactor );

                // Refresh the display
                if ( ms_showSortWeight && viewItem.ResId != null )
                    node.m_label.Caption = viewItem.Name + " :" + viewItem.ResId.resource.sortOrder;
                else
                    node.m_label.Caption = viewItem.Name;

                // Resource rows are draggable but not reorderable by default; quick-access nodes
                // decide both for themselves.
                node.AllowDrag = qaNode != null ? qaNode.AllowDrag : true;
                node.AllowReorder = qaNode != null ? qaNode.AllowReorder : false;
                node.ViewItem = viewItem;
                node.Tag = viewItem.ResId;
                node.SetExpandCollapseIcon( viewItem );

                // Apply texture
                node.SetResourceIcon( viewItem, TreeScaleFactor );

                // Leave a gap between the quick access area and the main tree
                if ( viewItem.Depth == 0 && !IsQuickAccessKey( viewItem.Key ) )
                {
                    if ( IsQuickAccessKey( lastItem?.Key ) )
                        itemTop += QuickAccessMargin.value;
                }

                node.Top = new GUIAlignmentInput( itemTop, eGUIAlignmentMode.FIXED_PIXELS, false );
                node.Indent = nodeIndent;

                // Propogate gadgets to node, and apply all fixup and events
                AddChildGadget( node );

                if ( viewItem == focusReplacement )
                    WindowInterface.SetFocus( node, false, false, true );

                itemTop += RowHeight;
                lastItem = viewItem;
            }

            // If the renamed gadget now shows a different item, the edit is completed with its
            // current text so the rename is not lost.
            if ( m_renamingNode != null && renamingNode != m_renamingNode.ViewItem )
            {
                // Column switched without us know about it
                TextBox textBox = m_renamingNode.m_label.EditBox as TextBox;
                if ( textBox != null )
                    textBox.OnInputComplete.Throw( textBox.Text );
                m_renamingNode = null;
            }

            if ( m_infoPanel != null )
            {
                // The panel sits below the last bound row, after the margin rounded up, and
                // stretches to the bottom of the clip area, but no lower than its MinHeight.
                float qaMargin = (int)Math.Ceiling( QuickAccessMargin.value );
                float infoTop = itemTop + qaMargin;

                m_infoPanel.Top = new GUIAlignmentInput( infoTop, eGUIAlignmentMode.FIXED_PIXELS, false );

                float infoHeight = Math.Max( RelativeClipRect.h - infoTop - 2, m_infoPanel.MinHeight.value );
                m_infoPanel.Height = new GUIAlignmentInput( infoHeight, eGUIAlignmentMode.FIXED_PIXELS, false );

                AddChildGadget( m_infoPanel );
            }

            // Remove reference
            foreach ( TextureRef tex in iconTextures )
                tex.Dispose();
        }


        /// <summary>
        /// Returns the folder icon colour for expanded folder rows, and null for everything else.
        /// </summary>
        Colour GetFolderBGColour( IdReference _resId, ViewItem _item )
        {
            if ( _resId.resource is GMFolder && _item != null )
            {
                if ( IsNodeExpanded( _item ) )
                    return DefaultFolderIconColour;
            }

            return null;
        }

        /// <summary>
        /// Width of the left strip that targets the root during drags, scaled with zoom.
        /// </summary>
        float RootDropMargin { get { return m_rootDropMargin * TreeScaleFactor; } }
        static float m_rootDropMargin = 15;
        /// <summary>
        /// Fraction of a folder row's height at each edge that counts as above or below; the middle
        /// counts as into.
        /// </summary>
        static float kDropAbove = 0.3f;

        /// <summary>
        /// Draws each bound row's background layers, icon colour, source-control icon, selection or
        /// search highlight, drop indicator and tree lines, then the root drop strip.
        /// </summary>
        void ClientRender( TimeSpan _deltatime, rect _contentArea )
        {
            bool applyQAColours = AssetBrowserModule.Preferences.applyQAColours;
            bool bGroupOverride = AssetBrowserModule.Preferences.groupColourOverride;

            // Draw QA terminator
            float lastQABottom = -1;

            // Get scm icon offset
            int indentHeight = (int)Math.Ceiling( ChildIndent.value * TreeScaleFactor );
            float scmIconOffset = 0.0f;
            // While the vertical scrollbar is enabled, the source-control icon is shifted left by
            // its width.
            if ( ShowSCMStatus )
            {
                ScrollBar vScrollBar = ScrollBars[0];

                if ( vScrollBar != null && !vScrollBar.Disabled )
                    scmIconOffset = vScrollBar.RelativeContentRect.w;
            }

            Colour groupColour = null;
            Colour lastItemColor = groupColour;
            int numChildItems = ChildGadgets.Count;
            for ( int i = 0; i < numChildItems; ++i )
            {
                FAssetTreeNode node = ChildGadgets[i] as FAssetTreeNode;
                if ( node != null )
                {
                    int y = (int)node.RelativeContentRect.top;
                    int h = (int)node.RelativeContentRect.h;

                    ViewItem viewItem = node.ViewItem;
                    QuickAccessNode qaNode = viewItem.DataObj as QuickAccessNode;

                    IdReference resId = viewItem.ResId;

                    // color check order: Child > Parent > resource, group
                    // so for example, a child's custom color will be used over its parent's color
                    groupColour = null;
                    if ( resId != null )
                    {
                        if ( !m_nodeColours.TryGetValue( resId, out groupColour ) || bGroupOverride )
                        {
                            resId = resId.parent;

                            for ( ; resId != null; resId = resId.parent )
                            {
                                if ( m_nodeColours.TryGetValue( resId, out Colour parentColour ) )
                                {
                                    groupColour = new Colour( parentColour );
                                    groupColour.alphaf *= 0.4f;

                                    if ( !bGroupOverride )
                                        break;
                                }
                            }
                        }


                        // Uncoloured rows inside a folder, and expanded folders with children, get
                        // the fixed folder backgrounds.
                        if ( groupColour == null )
                        {
                            if ( viewItem.Parent?.ResId?.resource is GMFolder )
                            {
                                groupColour = FolderChildBGColour;
                            }
                            else if ( viewItem.ResId?.resource is GMFolder && viewItem.HasChildren && IsNodeExpanded( viewItem ) )
                            {
                                groupColour = FolderBGColour;
                            }
                        }
                    }

                    bool bForceNodeBGColour = true;

                    // Quick-access rows always get their background, but group colours are applied
                    // over them only when the preference allows it.
                    if ( IsQuickAccessKey( viewItem.Key ) )
                    {
                        bForceNodeBGColour = applyQAColours;

                        Colour bgColour = ( qaNode == m_quickAccessRoot ) ? QuickAccessRootColour : QuickAccessChildColour;

                        // Striping depends on the row's y position, so every other screen slot is
                        // drawn black.
                        if ( QuickAccessStripedBG && ( ( y / h ) & 1 ) != 0 )
                            bgColour = Colour.NOALPHA_Black;

                        Scene.DrawQuad( _contentArea.x, y, _contentArea.w, h, bgColour );

                        lastQABottom = y + h;
                    }
                    else if ( lastQABottom >= 0 )
                    {
                        Scene.DrawLine( _contentArea.x - 1, lastQABottom + 2, _contentArea.w + 2, lastQABottom + 2, 1, QuickAccessSeparatorColour );
                        lastQABottom = -1;
                    }


                    {
                        Colour colourToApply = groupColour;
                        if ( colourToApply != null && bForceNodeBGColour )
                        {
                            // When adjacent coloured rows differ in RGB, the lower one starts a
                            // pixel down, leaving a one-pixel seam between colour groups.
                            int yitemCorrection = 0;
                            if ( lastItemColor != null && lastItemColor.NOALPHA_Value != colourToApply.NOALPHA_Value )
                            {
                                yitemCorrection = 1;
                            }
                            Scene.DrawQuad( _contentArea.x, y + yitemCorrection, _contentArea.w, h - yitemCorrection, colourToApply );
                        }
                        lastItemColor = colourToApply;
                    }   


                    // Icon colour
                    Colour iconColour = qaNode?.IconColour;
                    // A quick-access node's own icon colour wins; coloured folder rows use the
                    // group colour at full alpha; other rows fall back to the style colours.
                    if ( iconColour == null )
                    {
                        bool bFolderItem = viewItem.IsFolder;

                        if ( groupColour != null && bForceNodeBGColour && bFolderItem )
                        {
                            if ( bGroupOverride )
                                iconColour = new Colour( groupColour.redf, groupColour.greenf, groupColour.bluef, 1.0f );
                            else
                                iconColour = new Colour( groupColour.redf, groupColour.greenf, groupColour.bluef, 1.0f );
                        }
                        else
                        {
                            iconColour = bFolderItem ? ( ( QuickAccessStripedBG ) ? IconColour : DefaultFolderIconColour ) : ( node.m_icon.FontIcon != null ? IconColour : Colour.White );
                        }
                    }

                    // Assigns only when the value differs, to avoid needless updates of the icon
                    // gadget.
                    if ( node.m_icon.ContentColour.Value != iconColour.Value )
                        node.m_icon.ContentColour = iconColour;

                    if ( ShowSCMStatus )
                    {
                        ResourceBase res = viewItem.ResId?.resource;

                        if ( res != null )
                        {
                            TextureRef icon = null;

                            if ( res.SCMState == ResourceSCMState.Clean )
                                icon = m_scmCleanIcon;
                            else if ( res.SCMState == ResourceSCMState.Dirty )
                                icon = m_scmDirtyIcon;

                            if ( icon != null )
                            {
                                // Square icon sized from the texture height scaled for DPI, capped
                                // at the row height, centred vertically and placed against the
                                // right edge.
                                float iconWidth = Math.Min( icon.height * GUILayout.DPIPixelToScreenConversion, h );
                                float iconCentre = y + ( h - iconWidth ) * 0.5f;
                                rect iconRect = new rect( _contentArea.right - iconWidth - scmIconOffset, iconCentre, iconWidth, iconWidth, true );

                                Scene.DrawTexturedQuadRegion( icon, iconRect, new rect( 0, 0, icon.width, icon.height, false ) );
                            }
                        }
                    }


                    // Highlight search matches
                    bool bSearchMatch = m_searchMatchKeyMap.Contains<object>( viewItem.Key );
                    bool bSelected = m_selectedNodes.Contains( viewItem.Key );
                    if ( bSelected || bSearchMatch )
                    {
                        float x = _contentArea.x;
                        float xx = y;
                        float yw = _contentArea.w;
                        float hh = h;

                        // Search matches without selection are drawn one pixel shorter and lower
                        // than the selection highlight.
                        if ( !bSelected )
                        {
                            // Push in a pixel
                            xx += 1;
                            hh -= 1;
                        }

                        Colour highlightCol = bSelected ? HighlightColour : SearchMatchColour;

                        Scene.DrawQuad( x, xx, yw, hh, highlightCol );
                    }

                    // Highlight drop targets
                    if ( DropTargetNode != null
                        && DropTargetNode.NodeKey == viewItem.Key )
                    {
                        // Into, Below and Above each use a different placement of the two drop
                        // colours, so the indicator shows where the drop will land.
                        if ( m_dropLocation == eDropLocation.Into )
                        {
                            Scene.DrawQuad( _contentArea.x + 1, y + 1, _contentArea.w - 2, h - 2, new Colour[] { DropTargetColour, InverseDropTarget, InverseDropTarget, DropTargetColour } );
                        }
                        else if ( m_dropLocation == eDropLocation.Below )
                        {
                            Scene.DrawQuad( _contentArea.x + 1, y + 1, _contentArea.w - 2, h - 2, new Colour[] { InverseDropTarget, InverseDropTarget, DropTargetColour, DropTargetColour } );
                        }
                        else
                        {
                            Scene.DrawQuad( _contentArea.x + 1, y + 1, _contentArea.w - 2, h - 2, new Colour[] { DropTargetColour, DropTargetColour, InverseDropTarget, InverseDropTarget } );
                        }
                    }

                    // For each depth from the row's own level up to 1, walking up parents, draws a
                    // vertical line at the middle of that indent column. The line is full height,
                    // half height at the row's own level when it is the last child, and omitted
                    // above an ancestor that was a last child. For example, with indent 20 a depth
                    // 2 row uses x = 30 and x = 10.
                    if ( DrawTreeLines )
                    {
                        // Tree lines (from root)
                        PrimitiveBuilder builder = new PrimitiveBuilder( ePrimType.LineList, null, VertexFormat.Standard2D_NoTexture, 100, "FastAssetTree.ClientRender" );

                        ViewItem item = viewItem;
                        for ( int depth = viewItem.Depth; depth >= 1; --depth )
                        {
                            float x = depth * indentHeight - indentHeight * 0.5f;
                            int length = h;

                            if ( item.LastChild )
                            {
                                if ( depth == viewItem.Depth )
                                    length = h / 2;
                                else
                                    length = 0;
                            }

                            if ( length > 0 )
                                DrawLine( builder, NodeLineColour, x, y, x, y + length );

                            if ( depth == viewItem.Depth )
                            {
                                float horzCentre = y + h / 2;
                                DrawLine( builder, NodeLineColour, x, horzCentre, x + indentHeight * 0.5f, horzCentre );
                            }

                            item = item.Parent;
                        }

                        builder.End( true );
                    }
                }
            }


            // Root drop margin
            if ( RootDropTarget )
            {
                float margin = RootDropMargin;

                Scene.DrawQuad( _contentArea.x, _contentArea.y + Layout.ClipOffsetY, margin, _contentArea.h, new Colour[] { DropTargetColour, InverseDropTarget, InverseDropTarget, DropTargetColour } );
            }
        }

        /// <summary>
        /// LineList takes vertices in pairs, each with a colour, so one call adds one segment.
        /// </summary>
        void DrawLine( PrimitiveBuilder _builder, Colour _colour, float x0, float y0, float x1, float y1 )
        {
            _builder.Position( x0, y0 );
            _builder.Colour( _colour );

            _builder.Position( x1, y1 );
            _builder.Colour( _colour );
        }

        /// <summary>
        /// Adds a resource into the given row when it is a container, or into its parent otherwise.
        /// When the parent is not a resource row, null is passed as the target. On success the new
        /// item is selected for rename under the parent's key on the next preprocess.
        /// </summary>
        public IdReference AddNewResource( IDEAssetData _resType, ViewItem viewItem )
        {
            ViewItem parentItem = null;
            IdReference resId = viewItem?.ResId;

            if ( viewItem != null )
            {
                if ( viewItem.IsContainer )
                {
                    parentItem = viewItem;
                }
                else
                {
                    // Get parent container
                    parentItem = viewItem.Parent;

                    if ( parentItem?.ResId == null )
                        resId = null;
                }
            }

            IdReference newResId = AssetHelper.AddNewResource( m_assetBrowser, resId, _resType );

            if ( newResId != null )
            {
                SelectNewResources( true, parentItem != null ? parentItem.Key : null );
            }

            return newResId;
        }

        #region Search/filter
        /// <summary>
        /// Room trees only, otherwise null: finds quick-access nodes whose name contains the term,
        /// records their keys for highlighting and expands their ancestors. An empty term clears
        /// the highlights and returns an empty list.
        /// </summary>
        internal List<NodeKey> DoUnfilteredSearch( string _searchTerm )
        {
            if ( m_quickAccessRoot == null || ( m_treeType != eType.RoomInheritance && m_treeType != eType.RoomOrder ) )
                return null;

            List<NodeKey> searchKeyList = new List<NodeKey>();

            if ( string.IsNullOrEmpty( _searchTerm ) )
            {
                m_searchMatchKeyMap.Clear();
                RequireRender = true;
                return searchKeyList;
            }

            foreach ( object child in m_quickAccessRoot.GetChildren() )
            {
                BuildSearch( child as QuickAccessNode, _searchTerm, searchKeyList );
            }

            m_searchMatchKeyMap = new HashSet<NodeKey>( searchKeyList );
            m_bRebuildView = true;

            return searchKeyList;
        }

        /// <summary>
        /// Builds the same kind of key that ClientRender compares with ViewItem.Key; room order
        /// children carry their room-order node as well.
        /// </summary>
        NodeKey MakeQANodeKey( QuickAccessNode _node )
        {
            NodeKey nodeKey;

            if ( _node is QARoomOrderChild )
            {
                nodeKey = new RoomOrderNodeKey( _node.ResourceId(), _node.GetId(), ( (QARoomOrderChild)_node ).RoomOrderNode );
            }
            else
            {
                nodeKey = new NodeKey( _node.ResourceId(), _node.GetId() );
            }

            return nodeKey;
        }

        /// <summary>
        /// Depth-first; returns true when the node or any descendant matches. Every descendant is
        /// visited, and each node with a matching descendant is expanded in the current set.
        /// </summary>
        bool BuildSearch( QuickAccessNode _node, string _searchTerm, List<NodeKey> _searchMatchNodeKeys )
        {
            bool bResult = false;

            string name = _node.GetName();
            if ( name != null && name.IndexOf( _searchTerm, StringComparison.OrdinalIgnoreCase ) >= 0 )
            {
                bResult = true;
                _searchMatchNodeKeys.Add( MakeQANodeKey( _node ) );
            }

            IEnumerable children = _node.GetChildren();
            if ( children != null )
            {
                bool bChildResult = false;

                foreach ( var child in children )
                {
                    bChildResult |= BuildSearch( child as QuickAccessNode, _searchTerm, _searchMatchNodeKeys );
                }

                if ( bChildResult )
                {
                    m_currentExpandMap.Add( MakeQANodeKey( _node ) );
                }

                bResult |= bChildResult;
            }

            return bResult;
        }
        #endregion

        /// <summary>
        /// Expands the ancestors of a room order node or of a room in the inheritance chain; the
        /// view is rebuilt only when at least one key was newly expanded.
        /// </summary>
        internal void ExpandParentNodes( NodeKey _nodeKey )
        {
            bool bUpdated = false;
            if ( _nodeKey.Id == (int)eCustomNodeId.RoomOrderNode )
            {
                GMRoomOrderNode parent = RoomOrderNodeFromKey( _nodeKey )?.parent;

                for ( ; parent != null; parent = parent.parent )
                {
                    RoomOrderNodeKey pkey = new RoomOrderNodeKey( parent.roomId, (int)eCustomNodeId.RoomOrderNode, parent );
                    bUpdated |= SetNodeKeyExpanded( pkey, true );
                }
            }
            else if ( _nodeKey.Id == (int)eCustomNodeId.RoomInheritanceHeader )
            {
                IdReference resId = ( _nodeKey.ResId?.resource as GMRoom )?.parentRoom;
                for ( ; resId != null; resId = ( resId.resource as GMRoom )?.parentRoom )
                {
                    NodeKey pkey = new NodeKey( resId, (int)eCustomNodeId.RoomInheritanceHeader );
                    bUpdated |= SetNodeKeyExpanded( pkey, true );
                }
            }

            if ( bUpdated )
                m_bRebuildView = true;
        }

        public ViewItem SelectedViewItem
        {
            get { return m_selectedViewItem; }
        }

        public HashSet<object> SelectedNodes
        {
            get { return m_selectedNodes; }
        }

        public object SelectedNode
        {
            get { return m_selectedNode; }
        }

        public List<IdReference> SelectedAssets
        {
            get
            {
                // Quick-access keys without a resource give null and are skipped.
                return SelectedNodes.Select( _item => ResIdFromKey( _item ) ).Where( _item => _item != null ).ToList();
            }
        }

        public IdReference SelectedAsset
        {
            get
            {
                return ResIdFromKey( SelectedNode );
            }
        }

        public List<QuickAccessNode> SelectedQANodes
        {
            get
            {
                return m_selectedDataNodes.Select( _dataNode => _dataNode as QuickAccessNode ).Where( _item => _item != null ).ToList();
            }
        }

        public QuickAccessNode SelectedQANode
        {
            get
            {
                if ( !m_selectedDataNodes.Any() )
                    return null;

                // The most recently added data node, or null when that node is not a quick-access
                // node.
                return m_selectedDataNodes.Last() as QuickAccessNode;
            }
        }

        public List<GMRoomOrderNode> SelectedRoomOrderNodes
        {
            get
            {
                return SelectedNodes.Select( _key => RoomOrderNodeFromKey( _key ) ).Where( _node => _node != null ).ToList();
            }
        }

        /// <summary>
        /// Main-tree keys are resources themselves; quick-access keys carry one in ResId; any other
        /// object gives null.
        /// </summary>
        public static IdReference ResIdFromKey( object _nodeKey )
        {
            if ( _nodeKey is IdReference )
                return (IdReference)_nodeKey;
            else if ( _nodeKey is NodeKey )
                return ( (NodeKey)_nodeKey ).ResId;

            return null;
        }

        public static int NodeIdFromKey( object _nodeKey )
        {
            if ( _nodeKey is NodeKey )
                return ( (NodeKey)_nodeKey ).Id;

            return 0;
        }

        public static eCustomNodeId NodeTypeFromKey( object _nodeKey )
        {
            if ( _nodeKey is NodeKey )
                return ( (NodeKey)_nodeKey ).NodeType;

            return eCustomNodeId.Default;
        }

        public static GMRoomOrderNode RoomOrderNodeFromKey( object _nodeKey )
        {
            if ( _nodeKey is RoomOrderNodeKey )
                return ( (RoomOrderNodeKey)_nodeKey ).RoomOrderNode;

            return null;
        }

        public static Dictionary<IdReference,Colour> NodeColours { get => m_nodeColours; set => m_nodeColours = value; }

        /// <summary>
        /// Searches only the bound gadgets, so it returns null when the selected row is scrolled
        /// out of view.
        /// </summary>
        public FAssetTreeNode SelectedNodeGadget
        {
            get
            {
                if ( m_selectedNode != null )
                {
                    foreach ( GUIBase gadget in ChildGadgets )
                    {
                        FAssetTreeNode node = gadget as FAssetTreeNode;
                        if ( node != null && node.NodeKey == m_selectedNode )
                            return node;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Also limited to bound gadgets: selected rows that are off screen are not included.
        /// </summary>
        public List<ViewItem> SelectedViewItems
        {
            get
            {
                List<ViewItem> Viewitems = new List<ViewItem>();
                if ( m_selectedNodes.Any() )
                {
                    foreach ( GUIBase gadget in ChildGadgets )
                    {
                        FAssetTreeNode node = gadget as FAssetTreeNode;

                        if ( node != null && m_selectedNodes.Contains( node.NodeKey ) )
                            Viewitems.Add( node.ViewItem );
                    }
                }
                return Viewitems;
            }
        }

        FAssetTreeNode DropTargetNode
        {
            get { return m_dropTargetNode; }
            set
            {
                // A redraw is requested only when the target actually changes.
                if ( m_dropTargetNode != value )
                {
                    RequireRender = true;
                    m_dropTargetNode = value;
                }
            }
        }

        FAssetTreeNode osDnDTargetNode
        {
            get
            {   return m_osDnDTargetNode;    }
            set
            {
                // A new OS drag target restarts the hover timer used for auto-expansion.
                if ( value != m_osDnDTargetNode )
                {
                    m_osDnDTargetNode = value;
                    m_nodeHoverTime = 0;
                }
            }
        }

        bool RootDropTarget
        {
            get { return m_bRootDropTarget; }
            set
            {
                if ( m_bRootDropTarget != value )
                {
                    m_bRootDropTarget = value;
                    RequireRender = true;
                }
            }
        }

        FAssetTreeNode MouseOverNode
        {
            get { return m_mouseOverNode; }
            set
            {
                // Moves the hover icon from the previous row to the new one, for rows that show
                // it.
                if ( value != m_mouseOverNode )
                {
                    if ( m_mouseOverNode != null && m_mouseOverNode.ShowIconOnHover )
                        m_mouseOverNode.ShowHoverIcon( false );

                    if ( value != null && value.ShowIconOnHover )
                        value.ShowHoverIcon( true );

                    m_mouseOverNode = value;
                }
            }
        }


        internal List<object> ViewSortSelectedNodes()
        {
            return ViewSortNodes( SelectedNodes );
        }

        /// <summary>
        /// Returns keys in display order; keys not in the view are dropped, except that zero or one
        /// key is returned unchanged.
        /// </summary>
        internal List<object> ViewSortNodes( IEnumerable<object> _nodeKeys )
        {
            if ( _nodeKeys.Count() <= 1 )
                return _nodeKeys.ToList();

            List<object> viewSortedNodes = new List<object>();

            HashSet<object> lookup = new HashSet<object>( _nodeKeys );
            foreach ( ViewItem item in m_viewList )
            {
                if ( lookup.Contains( item.Key ) )
                    viewSortedNodes.Add( item.Key );
            }
            return viewSortedNodes;
        }

        #region Node events
        /// <summary>
        /// Attached once per gadget when it is created. Gadgets are reused for different rows, so
        /// every handler reads the node's current ViewItem and NodeKey when it runs.
        /// </summary>
        void AttachNodeEvents( FAssetTreeNode _node )
        {
            _node.OnMouseLeftDoubleClick += ( float _mx, float _my, eMouseButtons _buttons ) =>
            {
                NodeDoubleClick( _node );
            };

            _node.OnMouseDown += ( float _mx, float _my, eMouseButtons _buttons ) =>
            {
                // Right-click or a press on an unselected row selects now; a left press on a
                // selected row waits for mouse up so a multi-selection can be dragged.
                if ( _buttons == eMouseButtons.Right || !SelectedNodes.Contains( _node.NodeKey ) )
                    SelectNode( _node, _buttons );
                else
                    m_selectNodeOnMouseUp = true;

                if ( ( _buttons & eMouseButtons.Left ) != 0 )
                {
                    Console.WriteLine( "mousedown:" + _node.m_label.Caption );

                    // Call child click events
                    QuickAccessNode qaNode = _node.ViewItem.DataObj as QuickAccessNode;
                    // Quick-access nodes with ExpandOnClick toggle on a single left press.
                    if ( qaNode != null && qaNode.ExpandOnClick )
                    {
                        NodeExpandCollapse( _node );
                    }
                }
            };

            _node.OnMouseUp += ( float _mx, float _my, eMouseButtons _buttons ) =>
            {
                if ( m_selectNodeOnMouseUp )
                    SelectNode( _node, _buttons );

                // Check if we are insides of the dedicated icon zone
                if ( WindowManager.MouseIsOverGadget( _node.m_icon, WindowManager.MouseX, WindowManager.MouseY ) )
                {
                    NodeIcon_MouseUp( _node, _mx, _my, _buttons );
                    return;
                }

                // Node context menu
                if ( ( _buttons & eMouseButtons.Right ) == 0 && ( _node.SysFlags & eGUIFlags.SHOW_CONTEXT_MENU ) != 0 )
                {
                    m_selectedNode = _node.NodeKey;
                    m_selectedViewItem = _node.ViewItem;
                    AssetContextMenu.ShowMenu( _node );
                }
            };

            _node.OnMouseSlowLeftDoubleClick += ( float _mx, float _my, eMouseButtons _buttons ) =>
            {
                AssetContextMenu.MenuRename();
            };

            _node.m_expandGadget.OnMouseDown += ( float _mousex, float _mousey, eMouseButtons _buttons ) =>
            {
                // A node's IconClickAction, when set, replaces expand and collapse on the arrow
                // gadget.
                if ( _node.IconClickAction != null )
                    _node.IconClickAction( m_assetBrowser );
                else
                    NodeExpandCollapse( _node );
            };

            _node.OnKeyDown += ( Key _key, uint _scancode, KeyModifiers _modifiers, bool _repeat ) =>
            {
                return NodeKeyDown( _node, _key );
            };

            _node.OnWillAcceptDragGadget += ( List < GUIBase > _g, float _mx, float _my ) =>
            {
                return NodeWillAcceptDragGadget( _node, _g );
            };

            _node.OnGadgetDropped += ( List<GUIBase> _g, float _mx, float _my ) =>
            {
                NodeReceiveDroppedGadgets( _node, _g );
            };

            _node.OnDragOver += ( List<GUIBase> _g, float _mx, float _my ) =>
            {
                NodeDragGadgetOver( _node, _g, _mx, _my );
            };

            _node.OnDragEnter += ( List<GUIBase> _g, float _mx, float _my ) =>
            {
                m_nodeHoverTime = 0;
            };

            _node.OnBeginDrag += ( List<GUIBase> _list ) =>
            {
                m_selectNodeOnMouseUp = false;
                // Captures the whole selection in display order. Placeholder gadgets tagged with
                // each other selected resource are appended, so receivers outside the tree see
                // every item.
                m_draggedNodes = ViewSortSelectedNodes();

                IEnumerable<object> rest = m_draggedNodes.Where( _key => _key != _node.NodeKey );
                _list.AddRange( rest.Select( _key => new GUIBase() { Tag = ResIdFromKey( _key ) } ) );
            };

            _node.OnOSDnd += ( global::Core.CoreOS.System.eOSDndEventType _type, float _mx, float _my, IReadOnlyList<string> _files ) =>
            {
                switch ( _type )
                {
                    case global::Core.CoreOS.System.eOSDndEventType.FRAME:
                        osDnDTargetNode = _node;
                        break;

                    case global::Core.CoreOS.System.eOSDndEventType.DROP:
                        // An OS file drop goes into the row's folder, or into the folder that
                        // contains the row.
                        ResourceBase res = _node.ViewItem.ResId?.resource;
                        GMFolder folder = res as GMFolder;
                        if ( folder == null )
                            folder = res?.parent?.resource as GMFolder;

                        OSDragAndDrop.TargetContainer = folder;
                        OSDragAndDrop.HandleDroppedProjectFiles( _files );
                        osDnDTargetNode = null;
                        break;

                    case global::Core.CoreOS.System.eOSDndEventType.EXIT:
                        osDnDTargetNode = null;
                        break;
                }
            };

            _node.OnPreviewOsDropTarget += ( float _mx, float _my ) =>
            {
                // With null gadgets only the hover auto-expand runs; the drop highlight comes from
                // the OS target picked up in OnPreProcess.
                NodeDragGadgetOver( _node, null, _mx, _my );
                return null;
            };
        }

        /// <summary>
        /// Panel-level handlers pass a null node, which means the root container.
        /// </summary>
        void AttachTreeEvents( GUIBase _panel )
        {
            _panel.OnWillAcceptDragGadget += ( List<GUIBase> _g, float _mx, float _my ) =>
            {
                return NodeWillAcceptDragGadget( null, _g );
            };
            _panel.OnGadgetDropped += ( List<GUIBase> _g, float _mx, float _my ) =>
            {
                NodeReceiveDroppedGadgets( null, _g );
            };
            _panel.OnMouseDown += ( float _mx, float _my, eMouseButtons _buttons ) =>
            {
                ClearSelectedNodes();
            };
            _panel.OnPreviewDropTarget += ( List<GUIBase> _gadgets, float _mousex, float _mousey ) =>
            {
                // The strip left of RootDropMargin, and any point not over a row, resolves to the
                // panel itself, which means a root drop; otherwise the row under the pointer
                // vertically is the target.
                Layout.ConvertRelativePositionToChildSpace( _mousex, _mousey, out _mousex, out _mousey );

                if ( _mousex >= RelativeClipRect.x + RootDropMargin && _mousex <= RelativeClipRect.right )
                {
                    foreach ( GUIBase child in ChildGadgets )
                    {
                        rect _crect = child.RelativeContentRect;
                        if ( _mousey >= _crect.top && _mousey <= _crect.bottom )
                        {
                            return child;
                        }
                    }
                }
                return this;
            };
            _panel.OnDragOver += ( List < GUIBase > _g, float _mx, float _my ) =>
            {
                // Cleared at the start of each preprocess, so it stays set only while the drag
                // continues over the panel.
                RootDropTarget = true;
            };

            _panel.OnMouseUp += ( float _mx, float _my, eMouseButtons _buttons ) =>
            {
                if ( ( _buttons & eMouseButtons.Right ) == 0 && ( _panel.SysFlags & eGUIFlags.SHOW_CONTEXT_MENU ) != 0 )
                {
                    AssetContextMenu.ShowMenu( _panel );
                }
            };
        }

        bool NodeKeyDown( FAssetTreeNode _node, Key _key )
        {
            // Accept keys select the row if needed and activate it like a double-click, then stop
            // the event.
            if ( WindowManager.FlowAcceptKey.Contains( _key ) )
            {
                if ( !m_selectedNodes.Contains( _node.NodeKey ) )
                    AddSelectedNode( _node.ViewItem, false, true );

                NodeDoubleClick( _node ); // activate node

                MoveFlowToSelectedNode();
                return true; // stop event propagation
            }

            return NodeFlowArrowKeys( _node, _key );
        }

        void MoveFlowToSelectedNode()
        {
            // One-shot handler that removes itself; it runs next preprocess, after layout, so
            // MoveFlowTo sees positioned gadgets.
            WindowManager.OnPreProcess += ( TimeSpan _delta ) =>
            {
                WindowManager.OnPreProcess.RemoveThis();

                FAssetTreeNode selectedNode = SelectedNodeGadget; // important this happens in preprocess, since MoveFlowTo needs all gadgets to have been layed out
                if ( selectedNode != null )
                    WindowInterface.MoveFlowTo( selectedNode, true );
            };
        }

        bool NodeFlowArrowKeys( FAssetTreeNode _node, Key _key )
        {
            // Right expands a collapsed row and Left collapses an expanded one. Otherwise Right
            // falls through to moving down, into the first child, and Left moves to the parent
            // row.
            if ( _node.ViewItem.HasChildren )
            {
                if ( _key == Key.Right )
                {
                    if ( !IsNodeExpanded( _node.ViewItem ) )
                    {
                        ExpandNode( _node.ViewItem );
                        MoveFlowToSelectedNode();
                        return true; // stop event propagation
                    }
                }
                else if ( _key == Key.Left )
                {
                    if ( IsNodeExpanded( _node.ViewItem ) )
                    {
                        CollapseNode( _node.ViewItem );
                        MoveFlowToSelectedNode();
                        return true; // stop event propagation
                    }
                }
            }


            // Select previous item
            if ( _key == Key.KEY_UP )
            {
                int viewIndex = m_viewList.IndexOf( _node.ViewItem );
                if ( viewIndex >= 0 )
                {
                    SelectNodeIndex( Math.Max( viewIndex - 1, 0 ), true );
                    MoveFlowToSelectedNode();
                }

                return true;
            }
            else if ( _key == Key.KEY_DOWN || _key == Key.Right )
            {
                int viewIndex = m_viewList.IndexOf( _node.ViewItem );
                if ( viewIndex >= 0 )
                {
                    SelectNodeIndex( Math.Min( viewIndex + 1, m_viewList.Count - 1 ), true );
                    MoveFlowToSelectedNode();
                }

                return true;
            }
            else if ( _key == Key.Left )
            {
                // A row without a parent moves to row 0.
                int viewIndex = 0;
                if ( _node.ViewItem.Parent != null )
                    viewIndex = m_viewList.IndexOf( _node.ViewItem.Parent );

                SelectNodeIndex( viewIndex, true );
                MoveFlowToSelectedNode();

                return true;
            }

            return false;
        }

        void NodeIcon_MouseUp( FAssetTreeNode _node, float _mousex, float _mousey, eMouseButtons _buttons )
        {
            FAssetTreeNode node = _node;
            // A mouse up on the icon opens the colour picker at the pointer when the context-menu
            // flag is set, the right button is not reported, and something colourable is selected.
            if ( ( _buttons & eMouseButtons.Right ) == 0 && ( node.SysFlags & eGUIFlags.SHOW_CONTEXT_MENU ) != 0 && CanShowColourPicker() )
            {
                Core.Utils.point point = new Core.Utils.point( WindowManager.MouseX, WindowManager.MouseY );
                m_assetBrowser.ColourPicker.ShowPickerWindow( point, this );
            }
        }

        public bool CanShowColourPicker()
        {
            List<IdReference> resIdList = SelectedAssets;
            IEnumerable<QuickAccessNode> qaNodeCol = SelectedQANodes.Where( _qaNode => _qaNode.CanColourIcon() );

            if ( resIdList.Any() || qaNodeCol.Any() )
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Stores group colours for the selected resources, skipping the project itself. Alpha is
        /// halved with a floor of 0x30, so 255 becomes 127 and 64 becomes 48; alpha 0 removes the
        /// colour. Colourable quick-access nodes get the full colour as their icon colour.
        /// </summary>
        public void SetSelectedNodeColour( Colour _colour )
        {
            List<IdReference> resIdList = SelectedAssets;
            IEnumerable<QuickAccessNode> qaNodeCol = SelectedQANodes.Where( _qaNode => _qaNode.CanColourIcon() );
            int alpha = Math.Max( 0x30, (int)( _colour.alpha * 0.5f ) );

            // Apply it to resources
            foreach ( IdReference resId in resIdList )
            {
                if ( resId.resource is GMProject )
                    continue;

                if ( _colour.alpha == 0 )
                {
                    m_nodeColours.Remove( resId );
                }
                else
                {
                    // Just store the rgb for the group colour
                    m_nodeColours[resId] = new Colour( _colour.red, _colour.green, _colour.blue, alpha );
                }
            }

            // Apply it to QA nodes
            foreach ( QuickAccessNode qaNode in qaNodeCol )
            {
                qaNode.IconColour = ( _colour.alpha == 0 ) ? null : new Colour( _colour );
            }

            RequireRender = true;
        }

        void NodeDoubleClick( FAssetTreeNode _node )
        {
            // Containers toggle on double-click unless they already toggle on single click; leaves
            // go to the context menu's double-click action.
            if ( _node.ViewItem.IsContainer )
            {
                QuickAccessNode qaNode = _node.ViewItem.DataObj as QuickAccessNode;
                if ( qaNode == null || !qaNode.ExpandOnClick )
                    NodeExpandCollapse( _node );
            }
            else
                AssetContextMenu.DoubleClickNode( _node.ViewItem );
        }

        bool AllowResourceMove( object _nodeKey )
        {
            return true;
        }

        /// <summary>
        /// Rejects drops onto a dragged row. A target's own drop handler, or the root handler for
        /// panel drops, decides first. Otherwise the drop needs a target container that is neither
        /// a dragged item nor inside one; this is checked by walking up from the container, so
        /// dropping a folder into its own subfolder fails.
        /// </summary>
        bool NodeWillAcceptDragGadget( FAssetTreeNode _targetNode, List<GUIBase> _gadgets )
        {
            if ( m_draggedNodes == null )
                return false;


            // We can't drag onto the original node
            if ( _targetNode != null && m_draggedNodes.Any( _nodeKey => _nodeKey == _targetNode.ViewItem.Key ) )
                return false;

            if ( _targetNode != null )
            {
                // Second check for drag and drop targets that define a dropped nodes handler
                HandleDroppedNodesDel droppedNodes = ( _targetNode.ViewItem.DataObj as IDataNode )?.DroppedNodesHandler();
                if ( droppedNodes != null )
                    return droppedNodes( m_draggedNodes, false, m_dropLocation );
            }
            else
            {
                if ( m_rootDropHandler != null )
                {
                    return m_rootDropHandler( m_draggedNodes, false, eDropLocation.Into );
                }
            }

            ViewItem targetItem = null;
            IResourceContainer targetCon = GetTargetContainer( _targetNode, ref targetItem );

            if ( targetCon != null )
            {
                IEnumerable<IdReference> resIdList = m_draggedNodes.Select( _key => ResIdFromKey( _key ) ).Where( _resId => _resId != null );

                // Can't drop onto own children!
                for ( IdReference parentResId = ( ( targetCon as ResourceBase )?.id ); parentResId != null; parentResId = parentResId.parent )
                {
                    if ( resIdList.Contains( parentResId ) )
                        return false;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Starts from the root container when root drops are allowed. A container row with
        /// children takes an Into drop; otherwise the row's parent container is used. A parent row
        /// that is not a resource container, such as a quick-access header, gives null and cancels
        /// the drop.
        /// </summary>
        IResourceContainer GetTargetContainer( FAssetTreeNode _destNode, ref ViewItem _targetViewItem, eDropLocation _dropLocation = eDropLocation.Into )
        {
            IResourceContainer targetCon = AllowDragToRoot ? RootContainer : null;
            ViewItem targetItem = null;

            if ( _destNode != null && _destNode.ViewItem.ResId != null )
            {
                // Different container types may define their own logic here
                IResourceContainer resCon = _destNode.ViewItem.ResId.resource as IResourceContainer;

                // Into container
                if ( resCon != null && resCon.ContainsChildren() && _dropLocation == eDropLocation.Into )
                {
                    targetCon = resCon;
                    targetItem = _destNode.ViewItem;
                }
                else
                {
                    // Into or above/below a sibling
                    ViewItem parentItem = _destNode.ViewItem.Parent;
                    resCon = parentItem?.ResId?.resource as IResourceContainer;

                    if ( resCon != null && resCon.ContainsChildren() )
                    {
                        targetCon = resCon;
                        targetItem = parentItem;
                    }
                    else if ( parentItem != null )
                    {
                        // Drop here to cancel
                        targetCon = null;
                    }
                }
            }

            _targetViewItem = targetItem;

            return targetCon;
        }

        internal void ReselectNodes( IEnumerable<IdReference> _resList, object _nodeKey, bool _selectForRename = false )
        {
            // Selection is restored through the added-resources path on the next preprocess, under
            // the target's key.
            SelectNewResources( _selectForRename, _nodeKey ); // This momentarily clears the selection
            m_addedResources = _resList.ToList();
        }

        /// <summary>
        /// Lets data-node handlers and the root handler consume the drop first. Otherwise moves
        /// each dragged resource into the resolved container, at a sortOrder position next to the
        /// target row for custom-sorted Above and Below drops. Any move is cancelled when a moved
        /// folder's name already exists in the target.
        /// </summary>
        void NodeReceiveDroppedGadgets( FAssetTreeNode _node, List<GUIBase> _gadgets )
        {
            if ( m_draggedNodes != null )
            {
                // Check for drag and drop targets that define a dropped nodes handler
                if ( _node != null )
                {
                    HandleDroppedNodesDel droppedNodes = ( _node.ViewItem.DataObj as IDataNode )?.DroppedNodesHandler();

                    if ( droppedNodes != null )
                    {
                        bool expand = droppedNodes( m_draggedNodes, true, m_dropLocation );
                        if ( expand )
                            SetNodeExpanded( _node.ViewItem, true );

                        return;
                    }
                }
                else
                {
                    if ( m_rootDropHandler != null )
                    {
                        m_rootDropHandler( m_draggedNodes, true, eDropLocation.Into );
                        return;
                    }
                }

                ViewItem targetItem = null;
                IResourceContainer targetCon = null;
                targetCon = GetTargetContainer( _node, ref targetItem, m_dropLocation );
                if ( targetCon != null )
                {
                    IEnumerable<IdReference> resIdList = m_draggedNodes
                                                            .Where( _key => AllowResourceMove( _key ) )
                                                            .Select( _key => ResIdFromKey( _key ) )
                                                            .Where( _resId => _resId != null );
                    if ( !ValidateFolderMove( resIdList, targetCon ) )
                        return; // Cancel drag due to duplicate folder names

                    // Every item gets the same insert position just after the target, so the list
                    // is processed in reverse for Below drops.
                    if ( m_dropLocation == eDropLocation.Below )
                        resIdList = resIdList.Reverse();

                    // Drag and drop
                    foreach ( IdReference resId in resIdList )
                    {
                        // Nothing to do
                        if ( m_sortFilter.SortType != eSortType.Custom )
                        {
                            if ( resId.parent?.resource == targetCon )
                                continue;
                        }

                        // Above and below don't appear to work in a filtered list
                        int insertPos = -1;
                        if ( _node != null && m_dropLocation != eDropLocation.Into  && m_sortFilter.SortType == eSortType.Custom )
                        {
                            ResourceBase targetResource = _node.ViewItem.ResId?.resource;

                            if ( targetResource != null )
                            {
                                insertPos = m_dropLocation == eDropLocation.Above ? targetResource.sortOrder : targetResource.sortOrder + 1;
                            }
                        }

                        Console.WriteLine( "Drop:{0} to {1}: at insertPos:{2}", resId.name, ( targetCon as ResourceBase )?.name ?? "?", insertPos );

                        // This is synchronous so this line could remove and destroy _node from the tree
                        ProjectManager.MoveResource( resId, targetCon, insertPos );
                    }

                    if ( resIdList.Any() )
                    {
                        // Dropping onto the root of a favourites tree also marks each moved
                        // resource as a favourite.
                        if ( targetCon == RootContainer && m_treeType == eType.Favourites )
                        {
                            // Utter hack
                            foreach ( IdReference resId in resIdList )
                            {
                                m_assetBrowser.SetFavourite( resId, true );
                            }
                        }

                        ReselectNodes( resIdList, targetItem != null ? targetItem.Key : null );
                    }
                }
            }
        }

        /// <summary>
        /// Checks only folders that actually change parent; if any has the name of a folder already
        /// in the target, a warning is shown and the whole move is refused.
        /// </summary>
        bool ValidateFolderMove( IEnumerable<IdReference> _moveList, IResourceContainer _targetCon )
        {
            IEnumerable<IdReference> folderList = ContainerSorting.FoldersOnly( _moveList );

            folderList = folderList.Where( _folderId => _folderId.parent?.resource != _targetCon );
            if ( !folderList.Any() )
                return true;

            IEnumerable<IdReference> existingFolderList = _targetCon.GetResources( ContainerSorting.FoldersOnly );

            if ( !existingFolderList.Any() )
                return true;

            List<string> folderNameList = existingFolderList.Select( _resId => _resId.name ).ToList();

            foreach ( IdReference moveId in folderList )
            {
                GMFolder moveFolder = moveId.resource as GMFolder;

                if ( moveFolder != null && folderNameList.Contains( moveFolder.name ) )
                {
                    // Validate cancel
                    MessageDialog.ShowWarning( "Validation_Error", "InvalidMove_DuplicateChildName", new string[] { moveFolder.name }, true, "cloud.AssetBrowser.Confirm Dialogs.duplicateFolderMove" );

                    return false;
                }
            }

            return true;
        }

        void NodeDragGadgetOver( FAssetTreeNode _node, List<GUIBase> _gadgets, float _mx, float _my )
        {
            // Expand collapsed containers
            if ( _node.ViewItem.HasChildren && !IsNodeExpanded( _node.ViewItem ) )
            {
                m_nodeHoverTime += (float)IDE.DeltaTime.TotalSeconds;
                if ( m_nodeHoverTime > 1.0f )
                {
                    ExpandNode( _node.ViewItem );
                }
            }

            if ( _gadgets != null && NodeWillAcceptDragGadget( _node, _gadgets ) )
            {
                bool bFolderNode = _node.ViewItem.IsFolder;

                // Sorted lists only accept above/below drops into folders
                bool bAcceptProjectOrderDrop = _node.AllowReorder;

                // Under custom sorting, plain resource rows and rows inside folders also accept
                // above and below drops.
                if ( m_sortFilter.SortType == eSortType.Custom )
                {
                    eCustomNodeId nodeId = NodeTypeFromKey( _node.NodeKey );
                    GMFolder parentFolder = _node.ViewItem.Parent?.ResId?.resource as GMFolder;

                    if ( nodeId == eCustomNodeId.Default || parentFolder != null )
                    {
                        bAcceptProjectOrderDrop = true;
                    }
                }

                m_dropLocation = eDropLocation.Into;

                // Compute drop location
                if ( bAcceptProjectOrderDrop )
                {
                    // Position within the row as a fraction of its height. Folders with 22 pixel
                    // rows: 5 px gives 0.23, Above; 11 px gives 0.5, Into; 18 px gives 0.82,
                    // Below. Other rows split at 0.5, and exactly half counts as Above.
                    float height = _node.AbsoluteClipRect.h;
                    float relPos = ( WindowManager.MouseY - _node.AbsoluteClipRect.y ) / height;

                    float topDrop = bFolderNode ? kDropAbove : 0.5f;
                    float bottomDrop = bFolderNode ? 1.0f - kDropAbove : 0.5f;

                    if ( relPos <= topDrop )
                        m_dropLocation = eDropLocation.Above;
                    else if ( relPos >= bottomDrop )
                        m_dropLocation = eDropLocation.Below;
                }

                DropTargetNode = _node;
            }
        }

        void GlobalBeginDrag( List<GUIBase> _draggadgets )
        {
            // Auto-scroll runs after input only while some drag is active anywhere in the window
            // manager.
            WindowManager.OnPostInput += ScrollToDragGadget;
        }

        void GlobalEndDrag( List<GUIBase> _draggadgets, bool _accepted )
        {
            WindowManager.OnPostInput -= ScrollToDragGadget;
            // Ending any drag clears the shared dragged-key list and the hover timer.
            m_nodeHoverTime = 0;
            m_draggedNodes = null;
        }

        /// <summary>
        /// Scrolls when the pointer is within two wheel increments of the bottom or top edge; a
        /// negative wheel amount scrolls down.
        /// </summary>
        void ScrollToDragGadget()
        {
            ScrollBar vScrollBar = ScrollBars[0];
            if ( vScrollBar == null || vScrollBar.Disabled )
                return;

            if ( !AbsoluteMouseInputRect.Contains( WindowManager.MouseX, WindowManager.MouseY ) )
                return;

            float my = Layout.ConvertScreenSpaceValueToRelative( WindowManager.MouseY );
            if ( my > AbsoluteContentRect.bottom - vScrollBar.WheelIncrement * 2 )
                MouseWheel( -DragScrollSpeed, -DragScrollSpeed, 0, 0, eMouseButtons.None );
            else if ( my < AbsoluteContentRect.top + vScrollBar.WheelIncrement * 2 )
                MouseWheel( DragScrollSpeed, DragScrollSpeed, 0, 0, eMouseButtons.None );
        }

        #endregion

        public void SelectResourceNode( IdReference _resId )
        {
            if ( _resId == null )
                return;

            // Takes the first row for the resource; when none exists the index is -1 and
            // SelectNodeIndex ignores it.
            int viewIndex = m_viewList.FindIndex( _item => _item.ResId == _resId );
            SelectNodeIndex( viewIndex, false, false );

            ScrollToSelectedNode();
        }

        /// <summary>
        /// Expands the resource and every ancestor below the root, so its own children show too.
        /// The selection is set directly; the view rebuild and the scroll happen next preprocess.
        /// </summary>
        public void SelectMainTreeResourceNode( IdReference _resId )
        {
            if ( _resId == null )
                return;

            ClearSelectedNodes();

            for ( IdReference resId = _resId; resId != null && resId != RootResource; resId = resId.parent )
            {
                SetNodeKeyExpanded( resId, true );
            }

            m_selectedNodes.Add( _resId );
            m_selectedNode = _resId;

            m_bRebuildView = true;
            m_bScrollToSelectedNode = true;
        }

        public void SelectAllNodes()
        {
            ClearSelectedNodes();
            // Selects only rows in the view, so descendants of collapsed rows are not included.
            foreach ( ViewItem viewItem in m_viewList )
                AddSelectedNode( viewItem, false, false );
            InspectSelectedResources();
        }

        /// <summary>
        /// Out-of-range indices are ignored; without _addToSelection the previous selection is
        /// cleared first.
        /// </summary>
        private void SelectNodeIndex( int _viewIndex, bool _scrollToNode = true, bool _addToSelection = false )
        {
            if ( _viewIndex < 0 || _viewIndex >= m_viewList.Count )
                return;

            ViewItem viewItem = m_viewList[_viewIndex];

            if ( !_addToSelection )
                ClearSelectedNodes();

            AddSelectedNode( viewItem, false );

            if ( _scrollToNode )
                ScrollToViewIndex( _viewIndex );

            RequireRender = true;
        }

        /// <summary>
        /// Scrolls only when the row is outside the visible range. Non-centred, a row below scrolls
        /// so one extra row shows under it; centred, it adds half a page. The result is clamped to
        /// the scroll range. For example, row 50 at RowHeight 22 with a 300 pixel view from 0
        /// scrolls to 1144 - 300 = 844.
        /// </summary>
        private void ScrollToViewIndex( int _viewIndex, bool _bCentre = false )
        {
            float top = _viewIndex * RowHeight;
            float bottom = top + RowHeight;

            float svTop = VerticalScrollValue;
            float svBottom = svTop + AbsoluteClipRect.h;
            int numNodesPerPage = (int)( RelativeContentRect.h / RowHeight ) / 2;

            if ( top < svTop )
            {
                if ( _bCentre )
                    top = Math.Max( top - numNodesPerPage * RowHeight, 0 );

                Scroll( eGUIDirection.VERTICAL, top );
            }
            else if ( bottom > svBottom )
            {
                if ( _bCentre )
                    bottom += numNodesPerPage * RowHeight;
                else
                    bottom += RowHeight;

                bottom -= AbsoluteClipRect.h;
                bottom = Math.Min( bottom, TotalScrollAreaRect.h - AbsoluteClipRect.h );
                bottom = Math.Max( bottom, 0 );

                Scroll( eGUIDirection.VERTICAL, bottom );
            }
        }

        public ViewItem ScrollToNode( object _nodeKey )
        {
            // Centres the row and returns its ViewItem, or null when the key is not in the view.
            int viewIndex = m_viewList.FindIndex( _item => _nodeKey.Equals( _item.Key ) );
            if ( viewIndex >= 0 )
            {
                // Centre the scroll amount
                ScrollToViewIndex( viewIndex, true );
                return m_viewList[viewIndex];
            }

            return null;
        }

        /// <summary>
        /// Sets ignore duplicates; the added item always becomes the primary selection and selected
        /// view item.
        /// </summary>
        void AddSelectedNode( ViewItem _viewItem, bool _clearSelection = false, bool _sendToInspector = true )
        {
            if ( _clearSelection )
                ClearSelectedNodes();

            m_selectedNodes.Add( _viewItem.Key );
            if ( !m_selectedDataObjects.Contains( _viewItem.DataObj ) )
                m_selectedDataObjects.Add( _viewItem.DataObj );

            m_selectedNode = _viewItem.Key;
            m_selectedViewItem = _viewItem;

            IDataNode dataNode = _viewItem.DataObj as IDataNode;
            if ( dataNode != null && !m_selectedDataNodes.Contains( dataNode ) )
                m_selectedDataNodes.Add( dataNode );

            RequireRender = true;

            if ( _sendToInspector )
                InspectSelectedResources();
        }

        void InspectSelectedResources()
        {
            // Quick-access keys without a resource are skipped; with no resources selected the
            // inspector is left unchanged.
            IEnumerable<ResourceBase> resList = m_selectedNodes.Select( _key => ResIdFromKey( _key )?.resource )
                                                        .Where( _res => _res != null );
            if ( resList.Any() )
            {
                InspectorManager.InspectMultiple( resList, resList.First().name );
            }
        }

        void RemoveSelectedNode( ViewItem _viewItem )
        {
            m_selectedNodes.Remove( _viewItem.Key );
            m_selectedDataObjects.Remove( _viewItem.DataObj );

            IDataNode dataNode = _viewItem.DataObj as IDataNode;
            if ( dataNode != null )
                m_selectedDataNodes.Remove( dataNode );

            if ( _viewItem.Key == m_selectedNode )
            {
                // The new primary key is First() of the hash set, whose order the set does not
                // define.
                m_selectedNode = m_selectedNodes.Any() ? m_selectedNodes.First() : null;
            }

            if ( m_selectedViewItem == _viewItem )
                m_selectedViewItem = null;

            RequireRender = true;
        }

        void ClearSelectedNodes()
        {
            m_selectedNodes.Clear();
            m_selectedNode = null;
            m_selectedViewItem = null;
            m_selectedDataNodes.Clear();
            m_selectedDataObjects.Clear();

            RequireRender = true;
        }

        /// <summary>
        /// Selects the inclusive range between the two rows, adding the from row last so it stays
        /// primary. Does nothing for null keys, and adds nothing when either key is missing from
        /// the view.
        /// </summary>
        void SelectNodeRange( object _fromKey, object _toKey, bool _clearSelection )
        {
            if ( _fromKey == null || _toKey == null )
                return;

            if ( _clearSelection )
                ClearSelectedNodes();

            int fromIndex = m_viewList.FindIndex( _item => _item.Key == _fromKey );
            int toIndex = m_viewList.FindIndex( _item => _item.Key == _toKey );

            if ( fromIndex >= 0 && toIndex >= 0 )
            {
                int lowIndex = Math.Min( fromIndex, toIndex );
                int numItems = Math.Abs( toIndex - fromIndex ) + 1;

                for ( int i = lowIndex; i < ( lowIndex + numItems ); ++i )
                {
                    if ( i != fromIndex ) // Force last selection to be current selection
                        AddSelectedNode( m_viewList[i], false, false );
                }

                AddSelectedNode( m_viewList[fromIndex], false, false );
            }

            InspectSelectedResources();
            RequireRender = true;
        }

        void SelectNode( FAssetTreeNode _node, eMouseButtons _buttons )
        {
            // Shift toggles single rows in the selection, and the middle button selects a range
            // from the primary row. Right-clicking a row that is already selected keeps the
            // multi-selection for the context menu.
            bool bRangeSelect = LaptopCompatibility.IsKeyDown( eModifierKey.SHIFT );

            m_selectNodeOnMouseUp = false;

            if ( !m_selectedNodes.Any() )
            {
                AddSelectedNode( _node.ViewItem, true, true );
            }
            else if ( ( _buttons & eMouseButtons.Middle ) != 0 )
            {
                SelectNodeRange( SelectedNode, _node.NodeKey, !bRangeSelect );
            }
            else if ( bRangeSelect )
            {
                if ( m_selectedNodes.Contains( _node.NodeKey ) )
                    RemoveSelectedNode( _node.ViewItem );
                else
                    AddSelectedNode( _node.ViewItem );
            }
            else
            {
                bool selectNode = true;

                if ( ( _buttons & eMouseButtons.Right ) != 0 )
                {
                    // Clicking on a selected node displays a multiple node context menu
                    if ( SelectedNodes.Contains( _node.NodeKey ) )
                        selectNode = false;
                }

                if ( selectNode )
                    AddSelectedNode( _node.ViewItem, true, true );
            }
        }

        void NodeExpandCollapse( FAssetTreeNode _node )
        {
            if ( IsNodeExpanded( _node.ViewItem ) )
                CollapseNode( _node.ViewItem );
            else
                ExpandNode( _node.ViewItem );
        }

        /// <summary>
        /// Inserts the new child rows in place instead of rebuilding the whole list; when the node
        /// is in the quick-access area, m_itemCountStart moves down by the number inserted.
        /// </summary>
        void ExpandNode( ViewItem _item, int _viewItemIndex = -1 )
        {
            if ( !_item.HasChildren || IsNodeExpanded( _item ) )
                return;


            int viewIndex = ( _viewItemIndex < 0 ) ? m_viewList.IndexOf( _item ) : _viewItemIndex;
            if ( viewIndex >= 0 )
            {
                SetNodeExpanded( _item, true );

                List<ViewItem> childList = new List<ViewItem>();
                AddChildNodesGeneric( _item, _item.Depth + 1, childList );

                m_viewList.InsertRange( viewIndex + 1, childList );

                m_bUpdateGadgets = true;

                if ( viewIndex < m_itemCountStart )
                    m_itemCountStart += childList.Count;
            }
        }

        void CollapseNode( ViewItem _item )
        {
            if ( !IsNodeExpanded( _item ) )
                return;

            int viewIndex = m_viewList.IndexOf( _item );
            if ( viewIndex >= 0 )
            {
                SetNodeExpanded( _item, false );

                int depth = _item.Depth;
                int idx = viewIndex;
                // Scans forward while rows are deeper than the collapsed node. For example, a node
                // at index 10 with depth-2 rows at 11 to 13 and a depth-1 row at 14 stops at 14
                // and removes 3 rows.
                do
                {
                    int tmpIdx = idx + 1;
                    idx = tmpIdx;
                } while ( idx < m_viewList.Count && m_viewList[idx].Depth > depth );


                int childCount = idx - viewIndex - 1;
                if ( childCount > 0 )
                {
                    m_viewList.RemoveRange( viewIndex + 1, childCount );

                    m_bUpdateGadgets = true;

                    if ( viewIndex < m_itemCountStart )
                        m_itemCountStart -= childCount;
                }
            }
        }

        /// <summary>
        /// The next view build expands the item's whole subtree; a key that was already queued
        /// triggers no extra rebuild.
        /// </summary>
        public void ExpandChildren( ViewItem _item )
        {
            if ( m_expandChildMap == null )
                m_expandChildMap = new HashSet<object>();

            if ( m_expandChildMap.Add( _item.Key ) )
                m_bRebuildView = true;
        }

        /// <summary>
        /// Replaces an expanded node's descendant rows with freshly generated ones, for example
        /// after its children changed.
        /// </summary>
        void RefreshNode( ViewItem _item )
        {
            if ( !IsNodeExpanded( _item ) )
                return;

            int viewIndex = m_viewList.IndexOf( _item );
            if ( viewIndex >= 0 )
            {
                // Remove children
                int depth = _item.Depth;
                int idx = viewIndex;
                int tmpIdx = 0;
                do { tmpIdx = idx + 1; idx = tmpIdx; } while ( idx < m_viewList.Count && m_viewList[idx].Depth > depth );

                int childCount = idx - viewIndex - 1;
                if ( childCount > 0 )
                    m_viewList.RemoveRange( viewIndex + 1, childCount );

                // Regenerate children
                List<ViewItem> childList = new List<ViewItem>();
                AddChildNodesGeneric( _item, _item.Depth + 1, childList );

                if ( childList.Any() )
                    m_viewList.InsertRange( viewIndex + 1, childList );

                m_bUpdateGadgets = true;
            }
        }

        public void ExpandCollapseAll( bool _expand, bool _mainTree, bool _quickAccess )
        {
            // Collapse clears the chosen expansion sets and rebuilds; expand rebuilds with the
            // expand flags, which mark every visited node as expanded.
            if ( _expand == false )
            {
                if ( _mainTree )
                    m_currentExpandMap.Clear();

                if ( _quickAccess )
                    m_quickAccessExpandMap.Clear();

                RebuildTreeView();
            }
            else
            {
                RebuildTreeView( _mainTree, _quickAccess );
            }
        }

        void SetNodeExpanded( ViewItem _item, bool _expanded )
        {
            object nodeKey = _item.Key;
            SetNodeKeyExpanded( nodeKey, _expanded );
        }

        /// <summary>
        /// Non-default trees and resource keys use the current set; quick-access keys in the
        /// Default tree use the quick-access set. Returns whether the set changed.
        /// </summary>
        internal bool SetNodeKeyExpanded( object nodeKey, bool _expanded )
        {
            HashSet<object> map = ( m_treeType != eType.Default || nodeKey is IdReference ) ?
                m_currentExpandMap : m_quickAccessExpandMap;

            if ( _expanded )
                return map.Add( nodeKey );

            return map.Remove( nodeKey );
        }

        public bool IsNodeExpanded( ViewItem _item )
        {
            object nodeKey = _item.Key;

            return IsNodeKeyExpanded( nodeKey );
        }

        private bool IsNodeKeyExpanded( object nodeKey )
        {
            return ( m_treeType != eType.Default || nodeKey is IdReference ) ?
                m_currentExpandMap.Contains( nodeKey ) : m_quickAccessExpandMap.Contains( nodeKey );
        }


        /// <summary>
        /// Kind of content a tree instance shows; chosen at construction.
        /// </summary>
        public enum eType
        {
            None = -1,
            Default,
            Favourites,
            Filters,
            Recent,
            RoomOrder,
            RoomInheritance,
            Tags,
        };

        /// <summary>
        /// Above is -1, Into 0 and Below 1, matching the drop-location logic in NodeDragGadgetOver.
        /// </summary>
        public enum eDropLocation
        {
            Above = -1,
            Into,
            Below
        }
    }
}
