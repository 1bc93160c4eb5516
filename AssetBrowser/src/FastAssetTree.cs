/*
 * Shows project resources and quick-access groups as a scrollable tree that supports selection,
 * expand and collapse, in-place rename, filtering and drag-and-drop. Project, settings and browser
 * events mostly just set dirty flags (m_bRebuildTree, m_bRebuildView, m_bUpdateGadgets), and
 * OnPreProcess consumes them once per frame in a fixed order: rebuild filtered trees, flatten the
 * hierarchy into m_viewList with the active sort delegate, apply pending selections, scroll, then
 * refit the row gadgets. Only the rows inside the visible window get an FAssetTreeNode gadget, and
 * those gadgets are recycled through m_nodePool whenever the view or the scroll position changes.
 * Expansion state is kept as sets of node keys: a default set, a separate set while a filter is
 * active, and a quick-access set in the main tree. ClientRender paints row backgrounds,
 * highlights, drop indicators and tree lines underneath the gadgets.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.SourceControl;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Radio;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using SolbeTec.Graphics;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Plugins.AssetBrowser.Gadgets;
using SolbeTec.Inspector;
using global::Core.CoreOS.Input;
using global::Core.CoreOS.System;
using global::Graphics;

namespace SolbeTec.Plugins.AssetBrowser;


/// <summary>
/// ScrollPanel whose scroll extent comes from the row count of m_viewList times RowHeight rather
/// than from child gadgets, because it only ever holds gadgets for the rows currently on screen.
/// </summary>
public class FastAssetTree : ScrollPanel
{
    /// <summary>
    /// Chooses what the tree shows: Default shows the project hierarchy with an optional
    /// quick-access header, while each other value roots the tree at one quick-access group picked
    /// in BuildQuickAccess. Values outside the listed cases fall into that switch's default branch.
    /// </summary>
    public enum eType
    {
        None = -1,
        Default = 0,
        Favourites = 1,
        Filters = 2,
        Recent = 3,
        RoomOrder = 4,
        RoomInheritance = 5,
        Tags = 6,
        Prefabs = 7,
    }


    /// <summary>
    /// Static, so it applies to every tree; passed to each node's SetFromViewItem when its row is
    /// filled in.
    /// </summary>
    public static bool ms_showSortWeight = false;
    /// <summary>
    /// Scaled pixel height of one row, computed as m_defaultRowHeight * TreeScaleFactor rounded to
    /// the nearest integer. All scroll, visibility and gadget placement maths multiplies or divides
    /// by it, so it must stay positive.
    /// </summary>
    public int RowHeight;

    /// <summary>
    /// Unscaled row height measured from a temporary node in UpdateMeasurements. OnTreeScaleChanged
    /// rescales from this value rather than from RowHeight, so repeated zoom changes don't compound
    /// rounding errors.
    /// </summary>
    private int m_defaultRowHeight = 22;

    [CSS("searchmatch_colour", "controls the colour of the highlight behind a search match item")]
    public Colour SearchMatchColour { get; set; } = new Colour(0xFF393F20);
    [CSS("folder_icon_colour", "default folder icon colour")]
    public Colour DefaultFolderIconColour { get; set; } = new Colour(0xFF535353);
    [CSS("icon_colour", "default  icon colour")]
    public Colour IconColour { get; set; } = Colour.White;
    [CSS("expand_arrow_colour", "default  icon colour")]
    public Colour ExpandArrowColour { get; set; } = Colour.White;
    [CSS("override_icon_colour", "override icon colour")]
    public Colour OverrideIconColour { get; set; } = new Colour(0xFF66B2FF);


    /// <summary>
    /// Static and shared by every tree instance: maps a resource to the user-chosen tint written by
    /// SetSelectedNodeColour. ClientRender reads it and also walks a row's parents so children can
    /// inherit a faded version.
    /// </summary>
    private static Dictionary<ResourceBase, Colour> m_nodeColours = new Dictionary<ResourceBase, Colour>();

    /// <summary>
    /// Flattened, display-ordered list of visible rows. Each entry carries Depth and Parent, and a
    /// node's visible descendants always follow it contiguously with greater Depth; CollapseNode
    /// relies on this to find where a subtree ends.
    /// </summary>
    internal List<ViewItem> m_viewList = new List<ViewItem>();
    /// <summary>
    /// Expansion keys for non-resource (NodeKey) rows of the Default tree. Keeping them apart from
    /// the resource sets means switching between filtered and unfiltered views doesn't reset the
    /// quick-access groups.
    /// </summary>
    private HashSet<object> m_quickAccessExpandMap = new HashSet<object>();

    /// <summary>
    /// Expansion keys used while no filter is active; m_currentExpandMap points here by default.
    /// </summary>
    private HashSet<object> m_defaultExpandMap = new HashSet<object>();
    /// <summary>
    /// One-shot set of keys whose whole subtree is forced open on the next view build.
    /// AddChildNodesGeneric reads it and both view builders set it back to null afterwards, so a
    /// request lasts for exactly one build.
    /// </summary>
    private HashSet<object> m_expandChildMap;
    /// <summary>
    /// Expansion keys used while a filter is active. It is cleared when leaving filter mode and
    /// when a filter change requests auto-expansion.
    /// </summary>
    private HashSet<object> m_filterExpandMap = new HashSet<object>();
    /// <summary>
    /// Points at either m_defaultExpandMap or m_filterExpandMap. RebuildTree swaps it, so code that
    /// expands resource rows must go through this reference or SetNodeKeyExpanded to affect the set
    /// currently in use.
    /// </summary>
    private HashSet<object> m_currentExpandMap;
    /// <summary>
    /// Set by OnSortFilterChanged when a new filter should open every matching branch. RebuildTree
    /// consumes and clears it on the next filtered rebuild.
    /// </summary>
    private bool m_bExpandFiltered;

    /// <summary>
    /// Detached row gadgets waiting for reuse. UpdateGadgets moves every child gadget here and then
    /// pops from the end for each visible row. Destroy destroys the pooled nodes and sets the list
    /// to null.
    /// </summary>
    private List<FAssetTreeNode> m_nodePool = new List<FAssetTreeNode>();

    delegate IEnumerable<ViewItem> ViewItemSortDelegate(IEnumerable<ViewItem> _in);
    /// <summary>
    /// Current ordering applied to sibling rows; SetSortFunction picks it from the sort type and
    /// the folders-first setting.
    /// </summary>
    private ViewItemSortDelegate m_viewItemSortFunc;

    private AssetBrowserModule m_assetBrowser;
    /// <summary>
    /// The textures are reloaded by the SCMCleanIcon and SCMDirtyIcon setters whenever their style
    /// path changes; the paths are kept so unchanged values don't reload.
    /// </summary>
    private TextureRef m_scmCleanIcon;
    private string m_scmCleanIconPath;
    private TextureRef m_scmDirtyIcon;
    private string m_scmDirtyIconPath;
    internal AssetTreeContextMenu AssetContextMenu;
    private SortFilterParams m_sortFilter;
    private eType m_treeType = eType.Default;
    private GUIBase m_infoPanel;
    private GUIBase m_searchEmptyPanel;
    private GUIBase m_noResourcesPanel;
    /// <summary>
    /// Horizontal indent per depth level before scaling; both UpdateGadgets and ClientRender
    /// multiply it by TreeScaleFactor.
    /// </summary>
    private GUIMeasurement ChildIndent = GUIMeasurement.DpiPixels(20);
    public float TreeScaleFactor = 1;
    public bool DrawTreeLines { get; set; } = true;


    [CSS("folder_bg_colour", "expanded folder bg colour")]
    public Colour FolderBGColour { get; set; } = new Colour(0x80605850);
    [CSS("folder_child_bg_colour", "expanded folder child bg colour")]
    public Colour FolderChildBGColour { get; set; } = new Colour(0x40605850);

    /// <summary>
    /// Last content height seen by the layout handler. -1 makes the next layout look like a change,
    /// so gadgets refresh and the info panel is resized; RebuildTree resets it to -1.
    /// </summary>
    private float m_panelContentHeight = -1;

    /// <summary>
    /// Kept so Destroy can unregister; m_registration_ScrollToDragGadget exists only between
    /// GlobalBeginDrag and GlobalEndDrag.
    /// </summary>
    private SystemWeakEventRegistration<PreProcessEvent> m_registration_OnPreProcess;
    private SystemWeakEventRegistration<PostInputEvent> m_registration_ScrollToDragGadget;

    /// <summary>
    /// Dirty flags consumed in OnPreProcess. A tree rebuild also rebuilds the view; a view rebuild
    /// re-flattens m_viewList from the current data; a gadget update only refits the visible rows.
    /// </summary>
    private bool m_bRebuildTree;
    private bool m_bRebuildView;
    /// <summary>
    /// Resources added since the last frame. ProcessAddedResources and SelectAddedResources use
    /// them, and SelectAddedResources clears the list every frame whether or not anything was
    /// selected.
    /// </summary>
    private List<ResourceBase> m_addedResources = new List<ResourceBase>();
    /// <summary>
    /// Resources that MatchesFilter accepts regardless of the filter, so a newly added or
    /// just-renamed item doesn't vanish from a filtered view. Cleared whenever the filter itself
    /// changes.
    /// </summary>
    private HashSet<ResourceBase> m_filterExemptResources = new HashSet<ResourceBase>();
    /// <summary>
    /// Keys that DoUnfilteredSearch matched; ClientRender paints them with SearchMatchColour.
    /// </summary>
    private HashSet<NodeKey> m_searchMatchKeyMap = new HashSet<NodeKey>();

    /// <summary>
    /// Deferred selection requests set by the public Select methods and applied in OnPreProcess
    /// after the view list has been rebuilt.
    /// </summary>
    private bool m_bScrollToSelectedNode;
    private AssetBrowserModule.FilterDef m_selectFilter;
    private bool m_bSelectForRename;
    private bool m_bSelectNewResources;
    private object m_selectNodeKey;
    private object m_selectParentKey;
    private bool m_bClearSelection;
    private QuickAccessNode m_quickAccessRoot;
    /// <summary>
    /// Index in m_viewList where the main resource rows begin, after any quick-access rows.
    /// ItemCount subtracts it, and ExpandNode and CollapseNode shift it when they insert or remove
    /// rows above it.
    /// </summary>
    private int m_itemCountStart = 0;

    /// <summary>
    /// Roots of the filtered copies of the hierarchy built by BuildFilteredTree,
    /// BuildFilteredFavourites and BuildFilteredPrefabs.
    /// </summary>
    private FilterNode m_rootFilterNode;
    private FilterNode m_rootFavouritesFilterNode;
    private FilterNode m_rootPrefabsFilterNode;



    private bool m_bUpdateGadgets;
    /// <summary>
    /// Row currently showing an in-place edit box. UpdateGadgets ends the edit if that gadget gets
    /// recycled for a different row.
    /// </summary>
    private FAssetTreeNode m_renamingNode;
    /// <summary>
    /// Static, so a drop onto a different tree instance still sees the keys; holds the keys dragged
    /// from a tree in display order and is null when no tree-originated drag is running.
    /// </summary>
    private static List<object> m_draggedNodes;
    /// <summary>
    /// Keys of all selected rows. The keys are either a ResourceBase or a NodeKey.
    /// </summary>
    private HashSet<object> m_selectedNodes = new HashSet<object>();
    /// <summary>
    /// Primary selected key, normally the most recently added; scrolling, rename and range
    /// selection start from it.
    /// </summary>
    private object m_selectedNode;
    private ViewItem m_selectedViewItem;
    private List<IDataNode> m_selectedDataNodes = new();
    private IList<object> m_selectedDataObjects = new List<object>(8);
    /// <summary>
    /// Whether MouseUp performs selection. Pressing on an already-selected row sets it, so the
    /// press doesn't collapse a multi-selection that is about to be dragged; SelectNode and
    /// OnBeginDrag clear it.
    /// </summary>
    private bool m_selectNodeOnMouseUp = true;

    private bool m_bNodeDragging;
    private FAssetTreeNode m_dropTargetNode;
    private FAssetTreeNode m_osDnDTargetNode;
    private bool m_bRootDropTarget;
    public enum eDropLocation
    {
        Above = -1,
        Into = 0,
        Below = 1,
    }
    /// <summary>
    /// Where the pending drop lands relative to DropTargetNode; NodeDragGadgetOver sets it and the
    /// drop and render code read it.
    /// </summary>
    private FastAssetTree.eDropLocation m_dropLocation;
    /// <summary>
    /// Seconds the drag has hovered over one collapsed row; past one second NodeDragGadgetOver
    /// expands it. Entering a node or changing the OS drag target resets it.
    /// </summary>
    private float m_nodeHoverTime;
    private FAssetTreeNode m_mouseOverNode;
    /// <summary>
    /// Drop handler used when dropping on empty panel space in RoomOrder and RoomInheritance trees;
    /// when set, it replaces the container-based move logic.
    /// </summary>
    private HandleDroppedNodesDel m_rootDropHandler;
    private GUIBase m_customiseOrDuplicateDialog;


    IWindowInterface WindowInterface => m_assetBrowser.Ide.WindowManager;
    public AssetBrowserModule AssetBrowser => m_assetBrowser;
    /// <summary>
    /// True for a non-default primary tree, which then filters its own quick-access group (see
    /// GetFilteredFavourites and GetFilteredPrefabs) instead of showing the unfiltered list.
    /// </summary>
    public bool FilterQuickAccess { get; private set; }
    private bool IsPrimaryTree { get; set; } = false;

    /// <summary>
    /// colour of tree node lines
    /// </summary>
    [CSS("node_line_colour", "colour of tree node lines")] public Colour NodeLineColour { get; set; }

    /// <summary>
    /// controls the colour of the highlight behind the selected gadget
    /// </summary>
    [CSS("selection_colour", "controls the colour of the highlight behind the selected gadget")] public Colour HighlightColour { get; set; }

    /// <summary>
    /// controls the colour of the highlight behind the gadget the dragged gadget is currently over
    /// </summary>
    [CSS("drop_target_colour", "controls the colour of the highlight behind the gadget the dragged gadget is currently over")] public Colour DropTargetColour { get; set; }

    /// <summary>
    /// controls the colour of the visual drop indicator
    /// </summary>
    [CSS("drop_indicator_colour", "controls the colour of the visual drop indicator")] public Colour InverseDropTarget { get; set; }


    /// <summary>
    /// The speed with which to scroll when dragging a gadget
    /// </summary>
    [CSS("drag_scroll_speed", "The speed with which to scroll when dragging a gadget")] public float DragScrollSpeed { get; set; }

    /// <summary>
    /// background colour of root quick access node
    /// </summary>
    [CSS("qa_root_colour", "background colour of root quick access node")] public Colour QuickAccessRootColour { get; set; }

    /// <summary>
    /// background colour of child quick access nodes
    /// </summary>
    [CSS("qa_child_colour", "background colour of child quick access nodes")] public Colour QuickAccessChildColour { get; set; }

    /// <summary>
    /// alternate background colour of child quick access nodes
    /// </summary>
    [CSS("qa_striped_background", "alternate background colour of child quick access nodes")] public bool QuickAccessStripedBG { get; set; }

    /// <summary>
    /// colour of quick access area separator
    /// </summary>
    [CSS("qa_separator_colour", "colour of quick access area separator")] public Colour QuickAccessSeparatorColour { get; set; }

    /// <summary>
    /// margin between quick access area and main tree
    /// </summary>
    [CSS("qa_margin", "margin between quick access area and main tree")] public GUIMeasurement QuickAccessMargin { get; set; }


    /// <summary>
    /// Setting the same path again is a no-op; a new path disposes the previous texture before
    /// loading the resolved one.
    /// </summary>
    [CSS("scm_clean_icon")]
    public string SCMCleanIcon
    {
        get => m_scmCleanIconPath;
        set
        {
            if (m_scmCleanIconPath == value)
                return;
            m_scmCleanIconPath = value;
            m_scmCleanIcon?.Dispose();
            m_scmCleanIcon = TextureManager.Load(GUIStyle.ResolveGUIPath(value));
        }
    }

    [CSS("scm_dirty_icon")]
    public string SCMDirtyIcon
    {
        get => m_scmDirtyIconPath;
        set
        {
            if (m_scmDirtyIconPath == value)
                return;
            m_scmDirtyIconPath = value;
            m_scmDirtyIcon?.Dispose();
            m_scmDirtyIcon = TextureManager.Load(GUIStyle.ResolveGUIPath(value));
        }
    }

    public ResourceBase RootResource { get; set; }

    public IResourceContainer RootContainer => RootResource as IResourceContainer;
    /// <summary>
    /// Assigning a different params object re-selects the sort delegate and subscribes
    /// OnSortFilterChanged to that object's change event.
    /// </summary>
    private SortFilterParams SortFilter
    {
        get => m_sortFilter;
        set
        {
            if (value != m_sortFilter)
            {
                m_sortFilter = value;
                SetSortFunction(m_sortFilter);
                m_sortFilter.OnSortFilterChanged.DoEveryTime(OnSortFilterChanged);
            }
        }
    }

    public eType TreeType => m_treeType;

    /// <summary>
    /// Unscaled width of the left strip that counts as a drop onto the root rather than onto a row;
    /// RootDropMargin scales it.
    /// </summary>
    private static float m_rootDropMargin = 15;
    /// <summary>
    /// Fraction of a folder row's height at the top (and, mirrored, at the bottom) that means Above
    /// or Below; the middle 40% means Into.
    /// </summary>
    private static float kDropAbove = 0.3f;
    /// <summary>
    /// Derived from the row count rather than from child gadgets, because only visible rows have
    /// gadgets. Example: 100 rows at 22 px plus a 6 px margin gives 2206, plus the info panel
    /// height when one is shown.
    /// </summary>
    public override rect TotalScrollAreaRect
    {
        get
        {
            // Map height of row set + margin(s)
            int height = m_viewList.Count * RowHeight + (int)Math.Ceiling(QuickAccessMargin.ToPixels(this));
            if (m_infoPanel != null)
            {
                height += (int)m_infoPanel.Height.ToPixels(this);
            }
            return new rect(0, 0, RelativeContentRect.w, height);
        }
    }

    private bool m_bAllowDragToRoot = true;
    public bool AllowCreateAsset => RootContainer != null;
    public bool AllowTypeFilter => m_treeType != eType.RoomInheritance && m_treeType != eType.RoomOrder;
    public bool AllowDragToRoot => RootContainer != null && m_bAllowDragToRoot;
    public bool ShowSCMStatus { get; private set; }

    /// <summary>
    /// Counts main-tree rows only. Example: 8 quick-access rows followed by 20 resource rows gives
    /// m_itemCountStart 8, Count 28 and ItemCount 20.
    /// </summary>
    public int ItemCount => Math.Max(m_viewList.Count - m_itemCountStart, 0);
    public int SelectedCount => m_selectedNodes.Count;

    /// <summary>
    /// Sets style defaults, subscribes to project, window, drag, settings and language events,
    /// builds the quick-access roots and performs the first RebuildTree. Trees of type Default
    /// receive settings changes; RoomInheritance starts fully expanded.
    /// </summary>
    public FastAssetTree(AssetBrowserModule _assetBrowser, eType _treeType = eType.Default, bool _bIsPrimaryTree = true)
    {
        ScrollPanelFlags = eScrollPanelFlags.VerticalScroll;
        OnClientRender.DoEveryTime(ClientRender);

        m_currentExpandMap = m_defaultExpandMap;
        NodeLineColour = new Colour(0xFF404040);
        HighlightColour = Colour.LightBlue;
        DropTargetColour = Colour.Blue;
        InverseDropTarget = Colour.HALFALPHA_White;
        QuickAccessRootColour = new Colour(0xFF414141);
        QuickAccessChildColour = new Colour(0xFF363636);
        QuickAccessSeparatorColour = new Colour(0xFF161616);
        QuickAccessMargin = GUIMeasurement.DpiPixels(6);
        DragScrollSpeed = 0.2f;
        StyleName = "fasset_tree_style";
        m_assetBrowser = _assetBrowser;
        m_assetBrowser.OnZoomChanged.DoEveryTime(OnTreeScaleChanged);
        RootResource = m_assetBrowser.RootResource;
        SortFilter = m_assetBrowser.SortFilterParams;
        DrawTreeLines = AssetBrowserModule.Preferences.showTreeLines;
        IsPrimaryTree = _bIsPrimaryTree;
        m_treeType = _treeType;
        // A non-default primary tree filters its own quick-access group with the shared
        // sort/filter params.
        if (_treeType != eType.Default && _bIsPrimaryTree)
        {
            FilterQuickAccess = true;
        }
        // Only Default and Favourites trees keep the project root; for the others RootContainer
        // becomes null, which turns off AllowCreateAsset and AllowDragToRoot.
        if (_treeType != eType.Default && _treeType != eType.Favourites)
            RootResource = null;
        AssetContextMenu = new AssetTreeContextMenu(_assetBrowser, this);
        // Row height must be known before any view list is built or the layout handler sizes
        // anything.
        UpdateMeasurements();
        BuildQuickAccess();
        if (_treeType == eType.Default || FilterQuickAccess)
        {
            InitInfoPanels();
        }

        // Register for layout event so we can track when our height changes and adjust the info panel sizing
        OnLayoutUpdate.DoEveryTime((bool _updated, rect _contentArea, rect _clipArea) =>
        {
            UpdateMeasurements();
            if (_contentArea.h != m_panelContentHeight)
            {
                m_panelContentHeight = _contentArea.h;
                m_bUpdateGadgets = true;
                if (m_infoPanel != null && m_infoPanel.Top != null)
                {
                    float yTop = m_infoPanel.Top.ToPixels(m_infoPanel);
                    // The info panel fills the space left below its top, minus 2 px, but never
                    // shrinks below the designed height stored as MinHeight in InitInfoPanels.
                    // Example: clip height 400 with top at 300 gives 98.
                    float infoHeight = Math.Max(_clipArea.h - yTop - 2, m_infoPanel.MinHeight.ToPixels(m_infoPanel));
                    m_infoPanel.Height = GUIMeasurement.NativePixels(infoHeight);
                }
            }
        });

        // The visible window moves on scroll, so the row gadgets are refitted immediately instead
        // of waiting for the next frame.
        OnScroll.DoEveryTime((eGUIDirection _scrollDirection, float _scrollValue) =>
        {
            UpdateGadgets();
            EarlyUpdateGadget(this, false, true);
        });

        // OS file drops on empty panel space import into the current project; drops on a row are
        // handled by the node's own OnOSDnd in AttachNodeEvents.
        base.OnOSDnd.DoEveryTime((eOSDndEventType _type, float _mx, float _my, IReadOnlyList<string> _files) =>
        {
            switch (_type)
            {
                default:
                    break;

                case eOSDndEventType.Enter:
                    osDnDTargetNode = null;
                    break;

                case eOSDndEventType.Drop:
                    OSDragAndDrop.HandleDroppedProjectFiles(_files, ProjectInfo.Current);
                    osDnDTargetNode = null;
                    break;

                case eOSDndEventType.Leave:
                    osDnDTargetNode = null;
                    break;
            }
        });

        m_registration_OnPreProcess = WindowManager.OnPreProcess.DoEveryTime(OnPreProcess);
        WindowManager.OnBeginDrag.DoEveryTime(GlobalBeginDrag);
        WindowManager.OnEndDrag.DoEveryTime(GlobalEndDrag);

        // Only have primary tree receive changed settings
        if (_treeType == eType.Default)
        {
            AssetBrowserModule.OnSettingsChanged.DoEveryTime(OnSettingsChanged);
        }

        Language.OnLanguageUpdated.DoEveryTime(OnLanguageUpdated);

        AttachTreeEvents(this);
        m_assetBrowser.Project.OnResourceAdded += OnProjectResourceAdded;
        m_assetBrowser.Project.OnResourceRemoved += OnProjectResourceRemoved;
        m_assetBrowser.Project.StartWatchingForChange(OnProjectResourceChanged);
        var options = m_assetBrowser.Project.GetOptions<GMMainOptions>();
        options?.StartWatchingForChange(OnMainOptionsChanged, "option_sci_usesci");
        ShowSCMStatus = SourceControl.IsActive();

        // The room inheritance tree opens every level on its first build.
        var expandAll = _treeType == eType.RoomInheritance;
        switch (_treeType)
        {
            case eType.RoomOrder:
                // Room order trees rebuild when the project's room order list changes.
                m_assetBrowser.Project.StartWatchingForChange((_sender, _propertyName) =>
                {
                    RebuildTree();
                }, "RoomOrderNodes");
                break;
        }

        Skin.OnSkinReload.DoEveryTime(OnSkinReload); // Bit heavy handed just to redraw icons for QA nodes which are ResourceBases


        // When the root is the project, the main tree starts with the NodeKey(null, 1) row open; 1
        // is the id BuildQuickAccess gives the quick-access root, and SetNodeKeyExpanded puts this
        // non-resource key in the quick-access set.
        if (m_treeType == eType.Default)
        {
            if (RootResource is GMProject)
            {
                SetNodeKeyExpanded(new NodeKey(null, 1), true);
            }
        }
        RebuildTree(expandAll);
    }

    /// <summary>
    /// Builds a throwaway node only to ask it for its natural height, then derives the scaled
    /// RowHeight from it. Example: 22 px at factor 1.5 gives (int)(33 + 0.5) = 33.
    /// </summary>
    private void UpdateMeasurements()
    {
        // Create temp node to pass to StoreDefaultGadgetDimensions to check the height
        FAssetTreeNode tempnode = new FAssetTreeNode(this);
        int defaultRowHeight = tempnode.StoreDefaultGadgetDimensions();
        int rowHeight = (int)(defaultRowHeight * TreeScaleFactor + 0.5f);
        m_defaultRowHeight = defaultRowHeight;
        RowHeight = rowHeight;
    }

    private void OnSkinReload()
    {
        m_bUpdateGadgets = true;
    }

    private void OnLanguageUpdated()
    {
        m_bRebuildView = true;
    }

    /// <summary>
    /// Removes the handlers registered in the constructor and in BuildQuickAccess so static events
    /// stop calling into a destroyed tree, then releases the info panels, context menu, pooled
    /// gadgets and icon textures.
    /// </summary>
    public override void Destroy()
    {
        base.Destroy();
        m_registration_OnPreProcess?.Remove();
        m_registration_ScrollToDragGadget?.Remove();
        WindowManager.OnBeginDrag.Remove(GlobalBeginDrag);
        WindowManager.OnEndDrag.Remove(GlobalEndDrag);
        AssetBrowserModule.OnFavouritesChanged.Remove(OnFavouritesChanged);
        AssetBrowserModule.OnRecentItemsChanged.Remove(OnRecentItemsChanged);
        AssetBrowserModule.OnSavedFiltersChanged.Remove(OnSavedFiltersChanged);
        TagsManager.OnTagsUpdated.Remove(OnTagsUpdated);
        AssetBrowserModule.OnRedrawTrees.Remove(OnRedrawTrees);
        AssetBrowserModule.OnSettingsChanged.Remove(OnSettingsChanged);
        Language.OnLanguageUpdated.Remove(OnLanguageUpdated);
        Skin.OnSkinReload.Remove(OnSkinReload);
        // Project handlers are only detached when a project is still set.
        if (m_assetBrowser.Project != null)
        {
            m_assetBrowser.Project.OnResourceAdded -= OnProjectResourceAdded;
            m_assetBrowser.Project.OnResourceRemoved -= OnProjectResourceRemoved;
            m_assetBrowser.Project.StopWatchingForChange(OnProjectResourceChanged);
            var options = m_assetBrowser.Project.GetOptions<GMMainOptions>();
            options?.StopWatchingForChange(OnMainOptionsChanged, "option_sci_usesci");
        }
        m_searchEmptyPanel?.Destroy();
        m_searchEmptyPanel = null;
        m_noResourcesPanel?.Destroy();
        m_noResourcesPanel = null;
        AssetContextMenu?.Destroy();

        if (m_nodePool != null)
        {
            foreach (var child in m_nodePool)
            {
                child.Destroy();
            }

            m_nodePool = null;
        }
        m_scmCleanIcon?.Dispose();
        m_scmDirtyIcon?.Dispose();
    }

    /// <summary>
    /// Only acts for the Default tree. Toggling the quick-access preference rebuilds or removes the
    /// header, which invalidates quick-access expansion and selection; the default sort preferences
    /// are copied into the shared params.
    /// </summary>
    private void OnSettingsChanged(List<string> _changed)
    {
        if (m_treeType == eType.Default)
        {
            AssetBrowserSettings settings = AssetBrowserModule.Preferences;
            bool isAdded = m_quickAccessRoot != null;
            if (settings.showQuickAccess != isAdded)
            {
                BuildQuickAccess(settings.showQuickAccess);
                m_bRebuildView = true;
                m_quickAccessExpandMap.Clear();
                ClearSelectedNodes();
            }
            if (settings.defaultSortOrder != m_sortFilter.SortType)
            {
                m_sortFilter.SortType = settings.defaultSortOrder;
            }
            if (settings.defaultSortFoldersFirst != m_sortFilter.FoldersFirst)
            {
                m_sortFilter.FoldersFirst = settings.defaultSortFoldersFirst;
            }
        }
    }

    /// <summary>
    /// Selects the provided filter definition
    /// </summary>
    /// <param name="_filter"></param>
    public void SelectFilter(AssetBrowserModule.FilterDef _filter, bool _rename)
    {
        m_selectFilter = _filter;
        m_bSelectForRename = _rename;
    }

    /// <summary>
    /// Selects newly added resources on the next update.
    /// </summary>
    public void SelectNewResources(bool bSelectForRename, object parentKey)
    {
        m_bSelectNewResources = true;
        m_bSelectForRename = bSelectForRename;
        m_selectParentKey = parentKey;
    }

    /// <summary>
    /// Deferred: SelectAddedResources selects the last row with this key, adding to the selection
    /// unless _bClearSelection is set.
    /// </summary>
    internal void SelectNodeKey(object _key, bool _bSelectForRename, bool _bClearSelection)
    {
        m_selectNodeKey = _key;
        m_bSelectForRename = _bSelectForRename;
        m_bClearSelection = _bClearSelection;
    }

    public void ScrollToSelectedNode()
    {
        m_bScrollToSelectedNode = true;
    }

    /// <summary>
    /// This is called when a resource is added to the Project struct. We don't perform any tree 
    /// operations here, we wait until next update, since multiple resources may be added at the
    /// same time. We keep a list so we can select those nodes afterwards.
    /// </summary>
    /// <param name="_resId"></param>
    private void OnProjectResourceAdded(ResourceBase _resId)
    {
        // Check for any change to folder hierarchy & rebuild tree next update
        if (RootResource == null || RootResource == m_assetBrowser.Project || ResourceInRootHeirarchy(_resId))
        {
            m_bRebuildTree = true;
            m_addedResources.Add(_resId);
        }
    }

    /// <summary>
    /// Walks the parent chain upward and stops at null. The resource itself is not compared, so
    /// passing the root resource returns false.
    /// </summary>
    private bool ResourceInRootHeirarchy(ResourceBase _resId)
    {
        ResourceBase parent = _resId.parent;
        while (parent != null)
        {
            if (parent == RootResource) return true;
            parent = parent.parent;
        }
        return false;
    }

    private void OnMainOptionsChanged(object _sender, string _propertyName)
    {
        if (_sender is GMMainOptions && _propertyName == "option_sci_usesci")
        {
            ShowSCMStatus = SourceControl.IsActive();
            RequireRender = true;
        }
    }

    /// <summary>
    /// A removed resource is also taken out of favourites and recent items so those groups don't
    /// keep stale entries.
    /// </summary>
    private void OnProjectResourceRemoved(ResourceBase _resId)
    {
        // Check for any change to folder hierarchy & rebuild tree next update
        m_bRebuildTree = true;
        m_assetBrowser.SetFavourite(_resId, false);
        m_assetBrowser.RemoveRecentItem(_resId);
    }

    /// <summary>
    /// Routes property changes to the cheapest refresh: SCM state only redraws, custom sort order
    /// rebuilds the view, naming and hierarchy changes rebuild the tree, icon changes refit
    /// gadgets.
    /// </summary>
    private void OnProjectResourceChanged(object _sender, string _propertyName)
    {
        if (!(_sender is ResourceBase))
            return;

        if (_propertyName == "isSerialising") return; // isSerialising will always be true for any resource when prefs are loaded in OnOpenProject - ignore changes from this

        if (_propertyName == "SCMState")
        {
            RequireRender = true;
        }
        else if (_propertyName == "sortOrder" && m_sortFilter.SortType == eSortType.Custom)
        {
            // A node has changed sort order while we're sorting with a custom property
            m_bRebuildView = true;
        }
        else if (_propertyName == "name" || _propertyName == "parent" || (_propertyName == "parentRoom" && m_treeType == eType.RoomInheritance || _propertyName == "RoomOrder"))
        {
            // Check for any change to folder hierarchy & rebuild tree next update
            m_bRebuildTree = true;
        }
        else if (_propertyName == "iconPath")
        {
            // Just update the icon
            m_bUpdateGadgets = true;
        }
        else if (_propertyName == "ghostStatus")
        {
            // Ghost status changes affect the prefabs group, so the tree is rebuilt when that
            // group can be showing.
            m_bUpdateGadgets = true;
            // Check for any change to folder hierarchy & rebuild tree next update
            if (m_quickAccessRoot != null || m_treeType == eType.Prefabs)
                m_bRebuildTree = true;
        }
    }

    private void OnRedrawTrees()
    {
        // Some resource displays change when favourites are updated...
        RequireRender = true;
    }
    /// <summary>
    /// In a filtered Favourites tree the filtered copy is built from the favourites list, so it has
    /// to be rebuilt, not just re-flattened.
    /// </summary>
    private void OnFavouritesChanged()
    {
        m_bRebuildView = true;
        if (m_treeType == eType.Favourites && SortFilter.IsFiltered)
        {
            m_bRebuildTree = true;
        }
    }

    private void OnRecentItemsChanged()
    {
        m_bRebuildView = true;
    }

    private void OnSavedFiltersChanged()
    {
        m_bRebuildView = true;
    }

    private void OnTagsUpdated()
    {
        m_bRebuildView = true;
    }

    /// <summary>
    /// Builds the two info panels from named layouts: one with create and import buttons for an
    /// empty project, one for a filter with no results. Each panel's designed height becomes its
    /// MinHeight.
    /// </summary>
    private void InitInfoPanels()
    {
        // Info panel is displayed when tree is empty - find the layout
        var windowLayouts = WindowInterface.CreateLayout("EmptyTreePanel");
        var panelWindow = windowLayouts[0] as GUIBase;
        Button btnCreate = panelWindow.FindGadget<Button>("button_create");
        Button btnImport = panelWindow.FindGadget<Button>("button_import");
        m_noResourcesPanel = panelWindow;
        m_noResourcesPanel.MinHeight = m_noResourcesPanel.Height;
        btnCreate.OnButtonClick.DoEveryTime(() =>
        {
            // Create resource
            CreateAssetWindow.ShowWindow(m_assetBrowser);
        });

        btnImport.OnButtonClick.DoEveryTime(() =>
        {
            // Import resource
            ResourcesHelper.OpenBrowserToImportFromYY(null);
        });

        windowLayouts = WindowInterface.CreateLayout("SearchEmptyPanel");
        m_searchEmptyPanel = windowLayouts[0] as GUIBase;
        m_searchEmptyPanel.MinHeight = m_searchEmptyPanel.Height;


    }
    /// <summary>
    /// Creates every quick-access group each call, then keeps the root that matches this tree type
    /// and subscribes to the change events of the groups it shows. The Default tree nests all
    /// groups under one header when the preference allows, and unsubscribes and drops the header
    /// otherwise.
    /// </summary>
    private void BuildQuickAccess(bool _showQuickAccess = true)
    {
        string iconFont = "asset_browser_icon_font";

        var recentsRoot = new QARecentNode(m_assetBrowser, this, "AssetBrowser_Recent", new IconTTF(iconFont, "AB_icon_recently_opened"), 2);
        var favsRoot = new QAFavouritesNode(m_assetBrowser, this, "AssetBrowser_Favourites", new IconTTF(iconFont, "AB_icon_favourites"), 3)
        {
            bSortChildren = true
        };
        var roomOrderRoot = new QARoomOrderRoot(m_assetBrowser, this, "AssetBrowser_RoomOrder", new IconTTF(iconFont, "AB_icon_room_order"), 4);
        var filtersRoot = new QASavedFiltersRoot(m_assetBrowser, "AssetBrowser_SavedFilters", new IconTTF(iconFont, "AB_icon_search"), 6);
        var tagRoot = new QATagRoot(m_assetBrowser, "AssetBrowser_Tags", new IconTTF(iconFont, "AB_icon_tagged"), 8);
        var optionsRoot = new QAOptionsRoot(m_assetBrowser, "AssetBrowser_GameOptions", "IDE_Toolbar/icon_IDE_gamesettings.png", 11);
        var prefabsRoot = new QAPrefabsRoot(m_assetBrowser, this, "AssetBrowser_QAPrefabs", new IconTTF("prefablibrary_icon_font", "icon_override-arrow"), 13)
        {
            bSortChildren = true
        };

        // The default branch handles Default and any type without its own case.
        switch (m_treeType)
        {
            default:
                if (AssetBrowserModule.Preferences.showQuickAccess)
                {
                    var quickAccessRoot = new QuickAccessNode("AssetBrowser_QuickAccess", new IconTTF(iconFont, "AB_icon_quick_access"), 1)
                    {
                        IconColour = Colour.Yellow
                    };
                    quickAccessRoot.Children = new List<object>
                    {
                        recentsRoot,
                        favsRoot,
                        roomOrderRoot,
                        filtersRoot,
                        tagRoot,
                        optionsRoot,
                        prefabsRoot
                    };
                    m_quickAccessRoot = quickAccessRoot;
                    AssetBrowserModule.OnFavouritesChanged.DoEveryTime(OnFavouritesChanged);
                    AssetBrowserModule.OnRecentItemsChanged.DoEveryTime(OnRecentItemsChanged);
                    AssetBrowserModule.OnSavedFiltersChanged.DoEveryTime(OnSavedFiltersChanged);
                    TagsManager.OnTagsUpdated.DoEveryTime(OnTagsUpdated);
                }
                else
                {
                    AssetBrowserModule.OnFavouritesChanged.Remove(OnFavouritesChanged);
                    AssetBrowserModule.OnRecentItemsChanged.Remove(OnRecentItemsChanged);
                    AssetBrowserModule.OnSavedFiltersChanged.Remove(OnSavedFiltersChanged);
                    TagsManager.OnTagsUpdated.Remove(OnTagsUpdated);
                    m_quickAccessRoot = null;
                }
                break;

            case eType.Recent:
                m_quickAccessRoot = recentsRoot;
                AssetBrowserModule.OnRecentItemsChanged.DoEveryTime(OnRecentItemsChanged);
                break;

            case eType.Favourites:
                m_quickAccessRoot = favsRoot;
                AssetBrowserModule.OnFavouritesChanged.DoEveryTime(OnFavouritesChanged);
                break;

            case eType.Tags:
                m_quickAccessRoot = tagRoot;
                TagsManager.OnTagsUpdated.DoEveryTime(OnTagsUpdated);
                break;

            case eType.Filters:
                m_quickAccessRoot = filtersRoot;
                AssetBrowserModule.OnSavedFiltersChanged.DoEveryTime(OnSavedFiltersChanged);
                break;

            case eType.RoomOrder:
                m_quickAccessRoot = roomOrderRoot;
                // Room trees install a handler for drops on empty panel space.
                m_rootDropHandler = QARoomOrderChild.RootDropHandler;
                break;

            case eType.RoomInheritance:
                m_quickAccessRoot = new QARoomInheritanceNode(null);
                m_rootDropHandler = QARoomInheritanceNode.RootDropHandler;
                break;

            case eType.Prefabs:
                m_quickAccessRoot = prefabsRoot;
                break;
        }
        AssetBrowserModule.OnRedrawTrees.DoEveryTime(OnRedrawTrees);
    }

    /// <summary>
    /// Secondary trees keep their size. The factor is clamped at 0.25: 150% gives 1.5 and a 22 px
    /// row becomes 33; 10% clamps to 0.25 and gives (int)(5.5 + 0.5) = 6.
    /// </summary>
    private void OnTreeScaleChanged(float _scalePercent)
    {
        if (!IsPrimaryTree)
        {
            // Filter wells must not auto resize
            return;
        }
        float newFactor = Math.Max(.25f, _scalePercent / 100);
        if (newFactor != TreeScaleFactor)
        {
            TreeScaleFactor = newFactor;
            RowHeight = (int)(m_defaultRowHeight * newFactor + 0.5f);
            m_bUpdateGadgets = true;

        }
    }

    /// <summary>
    /// The Enumerable ordering calls used here are stable, so equal names keep their input order.
    /// </summary>
    private static IEnumerable<ViewItem> A_to_Z(IEnumerable<ViewItem> _in)
    {
        return _in.OrderBy(_item => _item.Name);
    }

    private static IEnumerable<ViewItem> Z_to_A(IEnumerable<ViewItem> _in)
    {
        return _in.OrderByDescending(_item => _item.Name);
    }

    /// <summary>
    /// Ordering by !IsFolder puts false, meaning folders, first, because false sorts before true;
    /// names then order within each group.
    /// </summary>
    private static IEnumerable<ViewItem> AtoZFoldersFirst(IEnumerable<ViewItem> _in)
    {
        return _in.OrderBy(_item => !_item.IsFolder).ThenBy(_item => _item.Name);
    }

    private static IEnumerable<ViewItem> ZtoAFoldersFirst(IEnumerable<ViewItem> _in)
    {
        return _in.OrderBy(_item => !_item.IsFolder).ThenByDescending(_item => _item.Name);
    }
    /// <summary>
    /// Orders by each resource's stored sortOrder, the order used for Custom sort and any sort type
    /// without its own case.
    /// </summary>
    private static IEnumerable<ViewItem> CustomSortFunc(IEnumerable<ViewItem> _in)
    {
        return _in.OrderBy(_item => _item.ResId.sortOrder);
    }

    /// <summary>
    /// A filter change rebuilds the filtered tree and drops the filter exemptions; a sort-only
    /// change just re-flattens. Both end by scrolling the selection back into view.
    /// </summary>
    private void OnSortFilterChanged(bool _sortChanged, bool _filterChanged)
    {
        Console.WriteLine("Filter:search={0} types={1} tags={2}", m_sortFilter.SearchTerm, string.Join(",", m_sortFilter.Types), m_sortFilter.TagString);
        if (_sortChanged)
        {
            SetSortFunction(m_sortFilter);
        }
        if (_filterChanged)
        {
            // Trigger a tree rebuild
            m_bRebuildTree = true;
            m_filterExemptResources.Clear();
            // When auto-expansion is on, the filter set starts empty and RebuildTree opens every
            // matching branch.
            if (AssetBrowserModule.Preferences.expandOnFilterChange && SortFilter.IsFiltered)
            {
                m_filterExpandMap.Clear();
                m_bExpandFiltered = true;
            }
        }
        else if (_sortChanged)
        {
            // Only need to rebuild the view list
            m_bRebuildView = true;
        }
        // Scroll to selected node after sort
        m_bScrollToSelectedNode = true;
    }

    /// <summary>
    /// AtoZ and ZtoA each have a folders-first variant; every other sort type uses sortOrder.
    /// </summary>
    private void SetSortFunction(SortFilterParams _prms)
    {
        switch (_prms.SortType)
        {
            case eSortType.AtoZ:
                if (_prms.FoldersFirst)
                {
                    m_viewItemSortFunc = AtoZFoldersFirst;
                }
                else
                {
                    m_viewItemSortFunc = A_to_Z;
                }
                break;

            case eSortType.ZtoA:
                if (_prms.FoldersFirst)
                {
                    m_viewItemSortFunc = ZtoAFoldersFirst;
                }
                else
                {
                    m_viewItemSortFunc = Z_to_A;
                }
                break;
            default:
                m_viewItemSortFunc = CustomSortFunc;
                break;
        }
    }

    /// <summary>
    /// Expanding clears the current set first and lets BuildViewList re-add a key for every node it
    /// opens, so the set ends up matching the new view.
    /// </summary>
    public void RebuildTreeView(bool _expandTree = false, bool _expandQA = false)
    {
        if (_expandTree)
        {
            m_currentExpandMap.Clear();
        }
        BuildViewList(_expandTree, _expandQA);
    }

    /// <summary>
    /// Filtered Default, Favourites and Prefabs trees rebuild their filter copy and switch to the
    /// filter set. Leaving filter mode switches back while m_viewList still holds the old filtered
    /// rows, so SetExpandParents can open the selected row's ancestors in the default set. Room
    /// inheritance nodes are regenerated each time.
    /// </summary>
    private void RebuildTree(bool _bExpandAll = false)
    {
        m_panelContentHeight = -1;
        bool bExpandFull = _bExpandAll;
        if ((m_treeType == eType.Default || m_treeType == eType.Favourites || m_treeType == eType.Prefabs) && SortFilter.IsFiltered)
        {
            bExpandFull |= m_bExpandFiltered;
            m_bExpandFiltered = false;
            m_currentExpandMap = m_filterExpandMap;
            switch (m_treeType)
            {
                case eType.Default:
                    BuildFilteredTree();
                    break;
                case eType.Favourites:
                    BuildFilteredFavourites();
                    break;
                case eType.Prefabs:
                    BuildFilteredPrefabs();
                    break;
            }
        }
        else if (m_currentExpandMap != m_defaultExpandMap)
        {
            m_filterExpandMap.Clear();
            m_currentExpandMap = m_defaultExpandMap;
            SetExpandParents(SelectedNode);
        }
        else if (m_treeType == eType.RoomInheritance)
        {
            BuildRoomInheritanceTree();
        }
        BuildViewList(bExpandFull);

        m_bRebuildTree = false;
        // Reselect any nodes that still exist (could have been selected by user or automatic selection of added resources or selectnode event from OrderMap)
        HashSet<object> prevSelection = new HashSet<object>(m_selectedNodes);
        m_selectedNodes.Clear();
        foreach (ViewItem item in m_viewList)
        {
            if (prevSelection.Contains(item.Key))
            {
                m_selectedNodes.Add(item.Key);
            }
        }
        if (ResIdFromKey(m_selectedNode)?.State == ResourceState.Destroyed)
            m_selectedNode = null;
    }

    /// <summary>
    /// Looks the key up in the current m_viewList and adds every ancestor's key to the active
    /// expansion set; a key with no row does nothing.
    /// </summary>
    private void SetExpandParents(object _nodeKey)
    {
        if (_nodeKey == null)
            return;
        int viewListIndex = m_viewList.FindIndex((_item) => _nodeKey.Equals(_item.Key));
        if (viewListIndex >= 0)
        {
            ViewItem current = m_viewList[viewListIndex].Parent;
            while (current != null)
            {
                m_currentExpandMap.Add(current.Key);
                current = current.Parent;
            }
        }

    }

    /// <summary>
    /// Picks the container for the new resource: the row itself if it is a container, otherwise its
    /// parent, with target set to null when that parent isn't a resource. Afterwards the new
    /// resource is selected for rename under parentViewItem.
    /// </summary>
    public void AddNewResource(IDEAssetData _resType, ViewItem viewItem, bool _showScriptPrefDialog = true)
    {
        ViewItem parentViewItem = null;
        ResourceBase target = viewItem?.ResId;
        if (viewItem != null)
        {
            if (viewItem.IsContainer)
            {
                parentViewItem = viewItem;
            }
            else
            {
                parentViewItem = viewItem.Parent;
                if (parentViewItem?.ResId == null)
                    target = null;
            }
        }
        if (_showScriptPrefDialog)
        {
            IDE.ScriptLangSelect.ShowDialog(() =>
            {
                if (AssetHelper.AddNewResource(m_assetBrowser, target, _resType) != null)
                {
                    SelectNewResources(true, parentViewItem?.Key);
                }
            }, _resType.type);
        }
        else
        {
            if (AssetHelper.AddNewResource(m_assetBrowser, target, _resType) != null)
            {
                SelectNewResources(true, parentViewItem?.Key);
            }
        }
    }

    /// <summary>
    /// Search that highlights rather than filters, used only by room trees; other trees get null.
    /// An empty term clears the highlights and returns an empty list; otherwise matches are
    /// collected and their ancestors expanded through BuildSearch.
    /// </summary>
    internal List<NodeKey> DoUnfilteredSearch(string _searchTerm)
    {
        if (m_quickAccessRoot == null || m_treeType != eType.RoomInheritance && m_treeType != eType.RoomOrder)
            return null;
        var searchMatchNodeKeys = new List<NodeKey>();
        if (String.IsNullOrEmpty(_searchTerm))
        {
            m_searchMatchKeyMap.Clear();
            RequireRender = true;
            return searchMatchNodeKeys;
        }
        var children = m_quickAccessRoot.GetChildren();
        foreach (var child in children)
        {
            BuildSearch(child as QuickAccessNode, _searchTerm, searchMatchNodeKeys);
        }
        m_searchMatchKeyMap = new HashSet<NodeKey>(searchMatchNodeKeys);
        m_bRebuildView = true;
        return searchMatchNodeKeys;
    }

    /// <summary>
    /// Room order children also carry their GMRoomOrderNode in the key, so keys built here equal
    /// the keys of those rows.
    /// </summary>
    private NodeKey MakeQANodeKey(QuickAccessNode _node)
    {
        NodeKey key;
        if (_node is QARoomOrderChild qaro)
        {
            key = new RoomOrderNodeKey(_node.ResourceId(), _node.GetId(), qaro.RoomOrderNode);
        }
        else
        {
            key = new NodeKey(_node.ResourceId(), _node.GetId());
        }

        return key;
    }

    /// <summary>
    /// Depth-first, case-insensitive substring match on each name. A node is expanded when any
    /// descendant matches, so its matches become visible; matching itself does not expand it.
    /// Returns true when the node or any descendant matched.
    /// </summary>
    private bool BuildSearch(QuickAccessNode _node, string _searchTerm, List<NodeKey> _searchMatchNodeKeys)
    {
        bool match = false;
        string nodeName = _node.GetName();
        if (nodeName != null && nodeName.IndexOf(_searchTerm, StringComparison.OrdinalIgnoreCase) >= 0)
        {
            match |= true;
            _searchMatchNodeKeys.Add(MakeQANodeKey(_node));
        }

        var children = _node.GetChildren();
        if (children != null)
        {
            bool childMatch = false;
            foreach (var child in children)
            {
                childMatch |= BuildSearch(child as QuickAccessNode, _searchTerm, _searchMatchNodeKeys);
            }
            if (childMatch)
            {
                m_currentExpandMap.Add(MakeQANodeKey(_node));
                match |= childMatch;
            }
        }
        return match;
    }
    /// <summary>
    /// For keys with id 5, walks the GMRoomOrderNode parents and opens each as a room order key;
    /// for id 10, walks parentRoom and opens each room key. The view is rebuilt only if some key
    /// was newly added.
    /// </summary>
    internal void ExpandParentNodes(NodeKey _nodeKey)
    {
        bool bUpdate = false;

        if (_nodeKey.Id == 5)
        {
            GMRoomOrderNode currentOrderNode = RoomOrderNodeFromKey(_nodeKey)?.parent;
            while (currentOrderNode != null)
            {
                var roomOrderNodeKey = new RoomOrderNodeKey(currentOrderNode.roomId, 5, currentOrderNode);
                bUpdate |= SetNodeKeyExpanded(roomOrderNodeKey, true);
                currentOrderNode = currentOrderNode.parent;
            }
        }
        else if (_nodeKey.Id == 10)
        {
            GMRoom currentRoom = (_nodeKey.Resource as GMRoom)?.parentRoom;
            while (currentRoom != null)
            {
                var nodeKey = new NodeKey(currentRoom, 10);
                bUpdate |= SetNodeKeyExpanded(nodeKey, true);
                currentRoom = currentRoom.parentRoom;
            }
        }
        if (bUpdate)
        {
            m_bRebuildView = true;
        }
    }

    public ViewItem SelectedViewItem => m_selectedViewItem;
    public HashSet<object> SelectedNodes => m_selectedNodes;
    public object SelectedNode => m_selectedNode;

    /// <summary>
    /// Resource-backed selections only; pure quick-access keys give null from ResIdFromKey and are
    /// filtered out.
    /// </summary>
    public List<ResourceBase> SelectedAssets => SelectedNodes.Select((_item) => ResIdFromKey(_item)).Where((_item) => _item != null).ToList();
    public ResourceBase SelectedAsset => ResIdFromKey(SelectedNode);
    public List<QuickAccessNode> SelectedQANodes => m_selectedDataNodes.Select((_dataNode) => _dataNode as QuickAccessNode).Where((_item) => _item != null).ToList();
    /// <summary>
    /// The most recently added data node, or null when the latest one isn't a QuickAccessNode.
    /// </summary>
    public QuickAccessNode SelectedQANode => m_selectedDataNodes.Any() ? m_selectedDataNodes.Last() as QuickAccessNode : null;
    public List<GMRoomOrderNode> SelectedRoomOrderNodes => SelectedNodes.Select((_key) => RoomOrderNodeFromKey(_key)).Where((_node) => _node != null).ToList();
    /// <summary>
    /// Row keys are either the ResourceBase itself or a NodeKey wrapping a resource and an id; any
    /// other object yields null.
    /// </summary>
    public static ResourceBase ResIdFromKey(object _nodeKey)
    {
        if (_nodeKey is ResourceBase)
            return (ResourceBase)_nodeKey;
        if (_nodeKey is NodeKey)
            return ((NodeKey)_nodeKey).Resource;
        return null;
    }
    public static int NodeIdFromKey(object _nodeKey)
    {
        if (_nodeKey is NodeKey)
            return ((NodeKey)_nodeKey).Id;
        return 0;
    }

    public static eCustomNodeId NodeTypeFromKey(object _nodeKey)
    {
        if (_nodeKey is NodeKey)
            return ((NodeKey)_nodeKey).NodeType;
        return eCustomNodeId.Default;
    }
    public static GMRoomOrderNode RoomOrderNodeFromKey(object _nodeKey)
    {
        if (_nodeKey is RoomOrderNodeKey)
            return ((RoomOrderNodeKey)_nodeKey).RoomOrderNode;
        return null;
    }
    public static Dictionary<ResourceBase, Colour> NodeColours { get => m_nodeColours; set => m_nodeColours = value; }
    /// <summary>
    /// Linear scan of the visible gadgets, comparing keys by reference. It returns null when the
    /// selected row is scrolled out of view, since only visible rows have gadgets.
    /// </summary>
    internal FAssetTreeNode SelectedNodeGadget
    {
        get
        {
            if (m_selectedNode != null)
            {
                foreach (GUIBase gadget in ChildGadgets)
                {
                    FAssetTreeNode node = gadget as FAssetTreeNode;
                    if (node != null && node.NodeKey == m_selectedNode)
                    {
                        return node;
                    }
                }
            }
            return null;
        }
    }
    /// <summary>
    /// Built from visible gadgets only, so selected rows that are scrolled off screen are not
    /// included.
    /// </summary>
    public List<ViewItem> SelectedViewItems
    {
        get
        {
            List<ViewItem> selected = new List<ViewItem>();
            if (SelectedNodes.Any())
            {
                foreach (GUIBase gadget in ChildGadgets)
                {
                    FAssetTreeNode node = gadget as FAssetTreeNode;
                    if (node != null && m_selectedNodes.Contains(node.NodeKey))
                    {
                        selected.Add(node.ViewItem);
                    }
                }
            }
            return selected;
        }
    }

    /// <summary>
    /// The setters request a redraw only on a real change; changing the OS drag target also
    /// restarts the hover-to-expand timer.
    /// </summary>
    private FAssetTreeNode DropTargetNode { get => m_dropTargetNode; set { if (m_dropTargetNode != value) { RequireRender = true; m_dropTargetNode = value; } } }
    private FAssetTreeNode osDnDTargetNode { get => m_osDnDTargetNode; set { if (value != m_osDnDTargetNode) { m_osDnDTargetNode = value; m_nodeHoverTime = 0; } } }
    private bool RootDropTarget { get => m_bRootDropTarget; set { if (m_bRootDropTarget != value) { m_bRootDropTarget = value; RequireRender = true; } } }

    /// <summary>
    /// Moving the hover hides the previous node's hover icon and shows the new one's, for nodes
    /// that use hover icons.
    /// </summary>
    private FAssetTreeNode MouseOverNode
    {
        get => m_mouseOverNode;
        set
        {
            if (value != m_mouseOverNode)
            {
                if (m_mouseOverNode != null && m_mouseOverNode.ShowIconOnHover)
                {
                    m_mouseOverNode.ShowHoverIcon(false);
                }
                if (value != null && value.ShowIconOnHover)
                {
                    value.ShowHoverIcon(true);
                }
                m_mouseOverNode = value;
            }
        }
    }

    internal List<object> ViewSortSelectedNodes()
    {
        return ViewSortNodes(SelectedNodes);
    }
    /// <summary>
    /// Returns the keys in display order, e.g. {C, A} with rows A, B, C gives [A, C]. With two or
    /// more keys, those without a visible row are dropped; zero or one key is returned as is.
    /// </summary>
    internal List<object> ViewSortNodes(IEnumerable<object> _nodeKeys)
    {
        if (_nodeKeys.Count() <= 1)
            return _nodeKeys.ToList();
        List<object> sorted = new List<object>();
        HashSet<object> searchNodes = new HashSet<object>(_nodeKeys);
        foreach (ViewItem item in m_viewList)
        {
            if (searchNodes.Contains(item.Key))
            {
                sorted.Add(item.Key);
            }
        }
        return sorted;
    }
    /// <summary>
    /// Called once per newly created gadget. The handlers read _node.ViewItem when the event fires,
    /// so a recycled gadget acts for whichever row it currently shows.
    /// </summary>
    private void AttachNodeEvents(FAssetTreeNode _node)
    {
        _node.OnMouseLeftDoubleClick.DoEveryTime((float _mx, float _my, eMouseButtons _buttons) =>
        {
            NodeDoubleClick(_node);
        });

        _node.OnMouseDown.DoEveryTime((float _mx, float _my, eMouseButtons _buttons) =>
        {

            // Pressing on a row that is already selected defers selection to mouse up, so a drag
            // can start with the whole selection; a right press always selects immediately.
            if (_buttons != eMouseButtons.Right && SelectedNodes.Contains(_node.NodeKey))
            {
                // Drag node in current selection
                m_selectNodeOnMouseUp = true;
            }
            else
            {
                SelectNode(_node, _buttons);
            }
            // Only a plain left press, with neither right nor middle reported, toggles
            // quick-access groups flagged ExpandOnClick.
            if ((_buttons & (eMouseButtons.Left | eMouseButtons.Right | eMouseButtons.Middle)) == eMouseButtons.Left)
            {
                Console.WriteLine("mousedown:" + _node.LabelCaption);
                QuickAccessNode qa = _node.ViewItem.DataObj as QuickAccessNode;
                if (qa != null && qa.ExpandOnClick)
                    NodeExpandCollapse(_node);
            }
        });

        _node.OnMouseUp.DoEveryTime((float _mx, float _my, eMouseButtons _buttons) =>
        {
            if (m_selectNodeOnMouseUp)
            {
                SelectNode(_node, _buttons);
            }

            if ((_buttons & eMouseButtons.Right) == 0 && ((long)_node.SysFlags & 2L) != 0)
            {
                m_selectedNode = _node.NodeKey;
                m_selectedViewItem = _node.ViewItem;
                AssetContextMenu.ShowMenu(_node);
            }
            // The inspector is updated after a click but not at the end of a drag; the flag is
            // then reset for the next press.
            if (m_bNodeDragging == false)
            {
                InspectSelectedResources();
            }
            m_bNodeDragging = false;

        });

        _node.OnMouseSlowLeftDoubleClick.DoEveryTime((float _mx, float _my, eMouseButtons _buttons) =>
        {
            AssetContextMenu.MenuRename();
        });

        // A node's IconClickAction, if set, takes the place of expand/collapse for its expand
        // gadget.
        _node.m_expandGadget.OnMouseDown.DoEveryTime((float _mousex, float _mousey, eMouseButtons _buttons) =>
        {
            if (_node.IconClickAction != null)
            {
                _node.IconClickAction(m_assetBrowser);
                return;
            }
            NodeExpandCollapse(_node);
        });

        _node.OnFocusAccept.DoEveryTime(() =>
        {
            AcceptFlow(_node);
        });
        _node.OnKeyDown.DoEveryTime((key, scannode, mods, _bRepeat) => NodeKeyDown(_node, key));

        _node.OnWillAcceptDragGadget.DoEveryTime((List<GUIBase> _g, float _mx, float _my) =>
        {
            return NodeWillAcceptDragGadget(_node, _g);
        });
        _node.OnGadgetDropped.DoEveryTime((List<GUIBase> _g, float _mx, float _my) =>
        {
            NodeReceiveDroppedGadgets(_node, _g);
        });
        _node.OnDragOver.DoEveryTime((List<GUIBase> _g, float _mx, float _my) =>
        {
            NodeDragGadgetOver(_node, _g, _mx, _my);
        });
        _node.OnDragEnter.DoEveryTime((List<GUIBase> _g, float _mx, float _my) =>
        {
            m_nodeHoverTime = 0;
        });
        // Records the drag in display order and adds one placeholder gadget per other dragged key,
        // tagged with its resource, so tag-based drop logic such as the prefab path sees every
        // dragged resource.
        _node.OnBeginDrag.DoEveryTime((List<GUIBase> _list) =>
        {
            m_selectNodeOnMouseUp = false;
            m_draggedNodes = ViewSortSelectedNodes();
            m_bNodeDragging = true;
            IEnumerable<object> dragFollowers = m_draggedNodes.Where((_key) => _key != _node.NodeKey);
            _list.AddRange(dragFollowers.Select((_key) => new GUIBase() { Tag = ResIdFromKey(_key) }));
        });
        _node.OnOSDnd.DoEveryTime((eOSDndEventType _type, float _mx, float _my, IReadOnlyList<string> _files) =>
        {
            switch (_type)
            {
                default:
                    break;

                case eOSDndEventType.Enter:
                    osDnDTargetNode = _node;
                    break;

                // OS files dropped on a row go into that row's folder, or into the folder
                // containing the row's resource.
                case eOSDndEventType.Drop:
                    {
                        var resource = _node.ViewItem.ResId;
                        GMFolder folder = resource as GMFolder;
                        if (folder == null)
                        {
                            folder = resource?.parent as GMFolder;
                        }
                        OSDragAndDrop.HandleDroppedProjectFiles(_files, folder);
                        osDnDTargetNode = null;
                    }
                    break;

                case eOSDndEventType.Leave:
                    osDnDTargetNode = null;
                    break;
            }
        });

        // Reuses the drag-over logic with no gadgets so hovering OS files still auto-expands
        // folders; returning null supplies no different target.
        _node.OnPreviewOsDropTarget.DoEveryTime((float _mx, float _my) =>
        {
            NodeDragGadgetOver(_node, null, _mx, _my);
            return null;
        });
    }
    /// <summary>
    /// Example: 15 at factor 1.5 gives a 22.5 px root strip.
    /// </summary>
    private float RootDropMargin { get => m_rootDropMargin * TreeScaleFactor; }
    /// <summary>
    /// Handlers for the panel itself, where a null node means the root: dropping on empty space
    /// targets the root container or handler, and pressing on empty space clears the selection.
    /// </summary>
    private void AttachTreeEvents(GUIBase _panel)
    {
        _panel.OnWillAcceptDragGadget.DoEveryTime((List<GUIBase> _g, float _mx, float _my) =>
        {
            return NodeWillAcceptDragGadget(null, _g);
        });
        _panel.OnGadgetDropped.DoEveryTime((List<GUIBase> _g, float _mx, float _my) =>
        {
            NodeReceiveDroppedGadgets(null, _g);
        });
        _panel.OnMouseDown.DoEveryTime((float _mx, float _my, eMouseButtons _buttons) =>
        {
            ClearSelectedNodes();
        });
        _panel.OnPreviewDropTarget.DoEveryTime((List<GUIBase> _gadgets, float _mousex, float _mousey) =>
        {
            // Outside the left margin strip the row under the cursor becomes the target; inside
            // the strip or below the last row the panel itself is returned, giving a root drop.
            Layout.ConvertRelativePositionToChildSpace(_mousex, _mousey, out _mousex, out _mousey);
            if (_mousex >= this.RelativeClipRect.x + RootDropMargin && _mousex <= this.RelativeClipRect.right)
            {
                foreach (GUIBase gadget in ChildGadgets)
                {
                    rect r = gadget.RelativeContentRect;
                    if (_mousey >= r.top && _mousey <= r.bottom)
                        return gadget;
                }
            }
            return this;
        });
        _panel.OnDragOver.DoEveryTime((List<GUIBase> _g, float _mx, float _my) =>
        {
            RootDropTarget = true;
        });
        _panel.OnMouseUp.DoEveryTime((float _mx, float _my, eMouseButtons _buttons) =>
        {
            if ((_buttons & eMouseButtons.Right) == 0 && ((long)_panel.SysFlags & 2L) != 0)
            {
                AssetContextMenu.ShowMenu(_panel);
            }
        });
    }
    private bool NodeKeyDown(FAssetTreeNode _node, Key _key)
    {
        return NodeFlowArrowKeys(_node, _key);
    }

    /// <summary>
    /// Enter on a row makes sure it is selected, acts like a double click, then keeps keyboard
    /// focus on the selection.
    /// </summary>
    private void AcceptFlow(FAssetTreeNode _node)
    {
        if (!m_selectedNodes.Contains(_node.NodeKey))
        {
            AddSelectedNode(_node.ViewItem);
        }
        NodeDoubleClick(_node);
        MoveFlowToSelectedNode();
    }

    /// <summary>
    /// Deferred to the next pre-process so the move happens after the view rebuild and gadget refit
    /// caused by the key press.
    /// </summary>
    private void MoveFlowToSelectedNode()
    {
        WindowManager.OnPreProcess.DoOnce((TimeSpan _delta) =>
        {
            FAssetTreeNode gadget = SelectedNodeGadget;
            if (gadget != null)
            {
                WindowInterface.MoveFlowTo(gadget, true);
            }
        });
    }

    /// <summary>
    /// Right opens a closed parent and Left closes an open one. Otherwise Up and Down move one row,
    /// clamped to the list; Right on an open or childless row moves down; Left jumps to the parent
    /// row or to row 0. Example: Up on row 0 stays on 0.
    /// </summary>
    private bool NodeFlowArrowKeys(FAssetTreeNode _node, Key _key)
    {
        if (_node.ViewItem.HasChildren)
        {
            if (_key == Key.Right && !IsNodeExpanded(_node.ViewItem))
            {
                ExpandNode(_node.ViewItem);
                MoveFlowToSelectedNode();
                return true;
            }
            if (_key == Key.Left && IsNodeExpanded(_node.ViewItem))
            {
                CollapseNode(_node.ViewItem);
                MoveFlowToSelectedNode();
                return true;
            }
        }
        if (_key == Key.Up)
        {
            int index = m_viewList.IndexOf(_node.ViewItem);
            if (index >= 0)
            {
                SelectNodeIndex(Math.Max(index - 1, 0));
                MoveFlowToSelectedNode();
            }
            return true;
        }
        else if (_key == Key.Down || _key == Key.Right)
        {
            int index = m_viewList.IndexOf(_node.ViewItem);
            if (index >= 0)
            {
                SelectNodeIndex(Math.Min(index + 1, m_viewList.Count - 1));
                MoveFlowToSelectedNode();
            }
            return true;
        }
        else if (_key == Key.Left)
        {
            int index = 0;
            if (_node.ViewItem.Parent != null)
            {
                index = m_viewList.IndexOf(_node.ViewItem.Parent);
            }
            SelectNodeIndex(index);
            MoveFlowToSelectedNode();
            return true;
        }
        return false;
    }

    // NODE EVENT ACTIONS

    private void NodeIcon_MouseUp(FAssetTreeNode _node, float _mousex, float _mousey, eMouseButtons _buttons)
    {
        if ((_buttons & eMouseButtons.Right) == 0 && ((long)_node.SysFlags & 2L) != 0 && this.CanShowColourPicker())
        {
            var prmsPos = new point(WindowManager.MouseX, WindowManager.MouseY);
            m_assetBrowser.ColourPicker.ShowPickerWindow(prmsPos, this);
        }
    }

    /// <summary>
    /// True when the selection contains any resource or any quick-access node that allows icon
    /// colouring.
    /// </summary>
    public bool CanShowColourPicker()
    {
        var assets = SelectedAssets;
        var qaNodes = SelectedQANodes.Where(_qaNode => _qaNode.CanColourIcon()).ToList();
        if (assets.Any() || qaNodes.Any())
            return true;
        return false;
    }
    
    /// <summary>
    /// Resources get a tint at half the chosen alpha, but at least 32: alpha 255 gives 127 and
    /// alpha 40 gives 32. Alpha 0 removes the tint. The project resource is skipped, and
    /// quick-access nodes take the colour unchanged as their icon colour.
    /// </summary>
    public void SetSelectedNodeColour(Colour _colour)
    {
        //Assets
        var assets = SelectedAssets;

        //For Quick Access Nodes
        var qaNodes = SelectedQANodes.Where(_qaNode => _qaNode.CanColourIcon()).ToList();


        int overallAlpha = Math.Max(32, (int)(_colour.alpha * 0.5f));

        //Assets
        foreach (var asset in assets)
        {
            if (!(asset is GMProject))
            {
                if (_colour.alpha == 0)
                    m_nodeColours.Remove(asset);
                else
                    m_nodeColours[asset] = new Colour(_colour.red, _colour.green, _colour.blue, overallAlpha);
            }
        }

        //Quick Access Nodes
        foreach (var qaNode in qaNodes)
        {
            qaNode.IconColour = _colour.alpha == 0 ? null : new Colour(_colour);
        }
        RequireRender = true;
    }
    /// <summary>
    /// Containers toggle, except quick-access groups flagged ExpandOnClick, which mouse down
    /// already toggled; leaf rows go to the context menu's double-click action.
    /// </summary>
    private void NodeDoubleClick(FAssetTreeNode _node)
    {
        if (_node.ViewItem.IsContainer)
        {
            var qaNode = _node.ViewItem.DataObj as QuickAccessNode;
            if (qaNode == null || !qaNode.ExpandOnClick)
                NodeExpandCollapse(_node);
        }
        else
        {
            AssetContextMenu.DoubleClickNode(_node.ViewItem);
        }

    }

    private bool AllowResourceMove(object _nodeKey)
    {
        return true;
    }

    /// <summary>
    /// Drag payloads from elsewhere are recognised by gadget Tags that are resources inside a
    /// prefab project.
    /// </summary>
    private List<ResourceBase> ResourcesSelectedByGadgetTags(List<GUIBase> _gadgets) =>
        _gadgets.Select(g => g.Tag).OfType<ResourceBase>().Where(res => res.IsInPrefabProject()).ToList();

    /// <summary>
    /// Accepted only when the cursor is over empty space or a folder row, and at least one tagged
    /// resource can be customised or duplicated.
    /// </summary>
    private bool IsDragFromPrefabLibraryToAssetBrowser(List<GUIBase> _gadgets)
    {
        var resourcesSelectedByGadgetsTags = ResourcesSelectedByGadgetTags(_gadgets);

        if (!resourcesSelectedByGadgetsTags.Any())
            return false;

        var targetNode = MouseOverNode;
        if (targetNode != null && !(targetNode.ViewItem.ResId is GMFolder))
            return false;

        var draggedResourcesAreSuitableForCustomisation = resourcesSelectedByGadgetsTags.Any(GMProject.ResourceIsSuitableForCustomisation);
        var draggedResourcesAreSuitableForDuplication = resourcesSelectedByGadgetsTags.Any(GMProject.ResourceIsSuitableForDuplication);

        return draggedResourcesAreSuitableForCustomisation || draggedResourcesAreSuitableForDuplication;
    }

    /// <summary>
    /// Checked in order: prefab-library payloads; no tree drag; dropping a row onto itself; the
    /// target node's own drop handler, called with false to only ask; the root handler. Otherwise
    /// the target container must not be any dragged resource or one of its descendants, e.g.
    /// dragging folder A onto A/B walks B, then A, and refuses.
    /// </summary>
    private bool NodeWillAcceptDragGadget(FAssetTreeNode _targetNode, List<GUIBase> _gadgets)
    {
        if (IsDragFromPrefabLibraryToAssetBrowser(_gadgets))
            return true;

        if (m_draggedNodes == null)
            return false;
        if (_targetNode != null && m_draggedNodes.Any((_nodeKey) => _nodeKey == _targetNode.ViewItem.Key))
            return false;

        if (_targetNode != null)
        {
            HandleDroppedNodesDel dropHandler = (_targetNode.ViewItem.DataObj as IDataNode)?.DroppedNodesHandler();
            if (dropHandler != null)
            {
                return dropHandler(m_draggedNodes, false, m_dropLocation);
            }
        }
        else if (m_rootDropHandler != null)
        {
            return m_rootDropHandler(m_draggedNodes, false, eDropLocation.Into);
        }

        ViewItem _targetViewItem = null;

        IResourceContainer targetContainer = GetTargetContainer(_targetNode, out _targetViewItem, eDropLocation.Into);
        if (targetContainer != null)
        {
            var draggedResources = m_draggedNodes.Select((_key) => ResIdFromKey(_key)).Where((_resId) => _resId != null);
            ResourceBase containerResource = targetContainer as ResourceBase;
            while (containerResource != null)
            {
                if (draggedResources.Contains(containerResource))
                    return false;
                containerResource = containerResource.parent;
            }
            return true;
        }
        return false;

    }

    /// <summary>
    /// Into a container row uses that row; otherwise the row's parent container is used. Top-level
    /// rows without a parent fall back to the root container when root drops are allowed, and a
    /// parent that isn't a usable container gives null. Example: dropping Above a sprite in folder
    /// F targets F.
    /// </summary>
    private IResourceContainer GetTargetContainer(FAssetTreeNode _destNode, out ViewItem _targetViewItem, eDropLocation _dropLocation = eDropLocation.Into)
    {
        IResourceContainer container = AllowDragToRoot ? RootContainer : null;
        ViewItem targetViewItem = null;
        if (_destNode != null && _destNode.ViewItem.ResId != null)
        {
            var resContainer = _destNode.ViewItem.ResId as IResourceContainer;
            if (resContainer != null && resContainer.ContainsChildren() && _dropLocation == eDropLocation.Into)
            {
                container = resContainer;
                targetViewItem = _destNode.ViewItem;
            }
            else
            {
                var parentViewItem = _destNode.ViewItem.Parent;
                var parentContainer = parentViewItem?.ResId as IResourceContainer;
                if (parentContainer != null && parentContainer.ContainsChildren())
                {
                    container = parentContainer;
                    targetViewItem = parentViewItem;
                }
                else if (parentViewItem != null)
                {
                    // DnD restricted because target parent is not-a-container or can't receive sub-folders:
                    container = null;
                }
            }
        }
        _targetViewItem = targetViewItem;
        return container;
    }
    /// <summary>
    /// Reuses the added-resources path so moved resources are selected, with their destination
    /// opened, on the next frame.
    /// </summary>
    internal void ReselectNodes(IEnumerable<ResourceBase> _resList, object _nodeKey, bool _selectForRename = false)
    {
        SelectNewResources(_selectForRename, _nodeKey);
        m_addedResources = _resList.ToList();
    }

    /// <summary>
    /// Modal-style choice between customising and duplicating: the two radio buttons are kept
    /// exclusive by hand, OK runs the chosen action, and closing the project destroys the window
    /// after layout unless it has already closed.
    /// </summary>
    private Window ShowCustomiseOrDuplicateDialog(Action doCustomise, Action doDuplicate)
    {
        var windowLayouts = WindowInterface.CreateLayout("ABCustomiseOrDuplicateDialog");
        Window window = windowLayouts[0] as Window;
        Button okButton = window.FindGadget<Button>("ok_button");
        Button cancelButton = window.FindGadget<Button>("cancel_button");
        var buttonCustomise = window.FindGadget<RadioButton>("checkbox_customise");
        var buttonDuplicate = window.FindGadget<RadioButton>("checkbox_duplicate");
        buttonCustomise.Selected = true;
        buttonCustomise.OnSelected.DoEveryTime(() =>
        {
            buttonDuplicate.Selected = false;
        });
        buttonDuplicate.OnSelected.DoEveryTime(() =>
        {
            buttonCustomise.Selected = false;
        });
        cancelButton.OnButtonClick.DoEveryTime(() =>
        {
            window.Close();
        });
        okButton.OnButtonClick.DoEveryTime(() =>
        {
            if (buttonCustomise.Selected)
                doCustomise();
            else if (buttonDuplicate.Selected)
                doDuplicate();
            window.Close();
        });

        window.CloseAnimation = null;
        IDE.WindowManager.AddWindow(window, false);
        IDE.WindowManager.SetFocus(window);

        Action onProjectClosed = () =>
        {
            WindowManager.OnPostLayout.DoOnce(() =>
            {
                if (!window.Destroyed)
                    window.Destroy();
            });
        };
        IDE.OnProjectClosed.DoOnce(onProjectClosed);
        window.OnCloseComplete.DoOnce(() =>
        {
            IDE.OnProjectClosed.Remove(onProjectClosed);
        });

        return window;
    }
    /// <summary>
    /// Prefab-library payloads are customised or duplicated into the target folder; tree drags go
    /// to the target's drop handler, the root handler, or the container move logic.
    /// </summary>
    private void NodeReceiveDroppedGadgets(FAssetTreeNode _node, List<GUIBase> _gadgets)
    {
        if (m_draggedNodes == null)
        {
            if (IsDragFromPrefabLibraryToAssetBrowser(_gadgets))
            {
                var resourcesSelectedByGadgetsTags = ResourcesSelectedByGadgetTags(_gadgets);

                if (!resourcesSelectedByGadgetsTags.Any())
                    return;

                // Stays empty when dropped on empty space or on a row that isn't a folder.
                var targetFolderPath = "";
                if (_node != null)
                {
                    var folder = _node.ViewItem.DataObj as GMFolder;
                    if (folder != null)
                        targetFolderPath = folder.GetPath();
                }

                //allow one dialog at a time
                m_customiseOrDuplicateDialog?.Destroy();
                m_customiseOrDuplicateDialog = null;

                // Maps every resource to the same destination folder path, the argument shape both
                // commands take.
                var CustomisePrefabResources = (IEnumerable<ResourceBase> resources) => resources
                    .ToDictionary(res => res, res => targetFolderPath);


                var resourceSuitableForCustomisation = resourcesSelectedByGadgetsTags.Where(GMProject.ResourceIsSuitableForCustomisation);
                var resourcesSuitableForDuplication = resourcesSelectedByGadgetsTags.Where(GMProject.ResourceIsSuitableForDuplication);

                //allow user to choose
                if (resourceSuitableForCustomisation.Any()
                    && resourcesSuitableForDuplication.Any()
                    && resourcesSelectedByGadgetsTags.Count() == resourceSuitableForCustomisation.Count()
                    && resourceSuitableForCustomisation.Count() == resourcesSuitableForDuplication.Count())
                {
                    m_customiseOrDuplicateDialog = ShowCustomiseOrDuplicateDialog(
                        () => Command.execute("ghost_customise_prefab_resources", CustomisePrefabResources(resourceSuitableForCustomisation), ProjectInfo.Current),
                        () =>
                        {
                            var windowIntf = new WindowInterface(IDE.WindowManager, null);
                            Command.execute("duplicate_prefab_resources", CustomisePrefabResources(resourcesSuitableForDuplication), windowIntf);
                        }
                    );
                    m_customiseOrDuplicateDialog.OnDestroyed.DoOnce((_) => m_customiseOrDuplicateDialog = null);
                }
                else if (resourcesSelectedByGadgetsTags.Count() == resourceSuitableForCustomisation.Count() && resourcesSuitableForDuplication.Count() == 0)
                {
                    Command.execute("ghost_customise_prefab_resources", CustomisePrefabResources(resourceSuitableForCustomisation), ProjectInfo.Current);
                }
                else if (resourcesSelectedByGadgetsTags.Count() == resourcesSuitableForDuplication.Count() && resourceSuitableForCustomisation.Count() == 0)
                {
                    var windowIntf = new WindowInterface(IDE.WindowManager, null);
                    Command.execute("duplicate_prefab_resources", CustomisePrefabResources(resourcesSuitableForDuplication), windowIntf);
                }
                else
                {
                    m_customiseOrDuplicateDialog = MessageDialog.ShowWarning("AssetBrowser_CustOrDup_CannotDoDialogTitle", "AssetBrowser_CustOrDup_CannotDo");
                    m_customiseOrDuplicateDialog.OnDestroyed.DoOnce((_) => m_customiseOrDuplicateDialog = null);
                }

                return;
            }
        }

        if (m_draggedNodes != null)
        {
            ViewItem _targetViewItem = null;

            if (_node != null)
            {
                // Calling the handler with true performs the drop; on success the target row is
                // opened so the result is visible.
                HandleDroppedNodesDel dropHandler = (_node.ViewItem.DataObj as IDataNode)?.DroppedNodesHandler();
                if (dropHandler != null)
                {
                    if (dropHandler(m_draggedNodes, true, m_dropLocation))
                    {
                        SetNodeExpanded(_node.ViewItem, true);
                    }
                    return;
                }
            }
            else if (m_rootDropHandler != null)
            {
                m_rootDropHandler(m_draggedNodes, true, eDropLocation.Into);
                return;
            }

            IResourceContainer targetContainer = null;
            {
                targetContainer = GetTargetContainer(_node, out _targetViewItem, m_dropLocation);
                if (targetContainer != null)
                {
                    IEnumerable<ResourceBase> moveList = m_draggedNodes.Where((_key) => AllowResourceMove(_key)).Select((_key) => ResIdFromKey(_key)).Where((_resId) => _resId != null);
                    // Duplicate folder names are checked before anything moves, so a rejected drop
                    // leaves every resource in place.
                    if (!ValidateFolderMove(moveList, targetContainer))
                    {
                        return;
                    }
                    // Below drops are applied in reverse, so that with each insert going directly
                    // after the target the final order matches the dragged order.
                    if (m_dropLocation == eDropLocation.Below)
                    {
                        moveList = moveList.Reverse();
                    }
                    foreach (ResourceBase resId in moveList)
                    {
                        // Under name sorting, a drop into the resource's current parent is a
                        // no-op; Custom sort always moves so it can reorder within the same
                        // container.
                        if (m_sortFilter.SortType == eSortType.Custom || resId.parent != targetContainer)
                        {
                            int insertPos = -1;
                            if (_node != null && m_dropLocation != eDropLocation.Into && m_sortFilter.SortType == eSortType.Custom)
                            {
                                ResourceBase targetResource = _node.ViewItem.ResId;
                                if (targetResource != null)
                                {
                                    // Above inserts at the target's sortOrder and Below just after
                                    // it, e.g. target sortOrder 4 gives 4 or 5; Into keeps -1.
                                    insertPos = m_dropLocation == eDropLocation.Above ? targetResource.sortOrder : targetResource.sortOrder + 1;
                                }
                            }
                            Console.WriteLine($"Drop:{resId.name} to {(targetContainer is ResourceBase ? ((ResourceBase)(object)targetContainer).name: "?")}: at insertPos:{insertPos}");
                            ProjectManager.MoveResource(resId, targetContainer, insertPos);
                        }
                    }
                    if (moveList.Any())
                    {
                        // Dropping onto the root of a Favourites tree also marks the moved
                        // resources as favourites.
                        if (targetContainer == RootContainer && m_treeType == eType.Favourites)
                        {
                            foreach (ResourceBase resId in moveList)
                                m_assetBrowser.SetFavourite(resId, true);
                        }
                        // Select resource after drag - this may involve expanding the hierarchy to make the resource visible
                        ReselectNodes(moveList, _targetViewItem?.Key);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Rejects the move, with a warning, if a moved folder would sit next to an existing child
    /// folder of the same name. Folders already inside the target are ignored, so reordering within
    /// one parent passes.
    /// </summary>
    private bool ValidateFolderMove(IEnumerable<ResourceBase> _moveList, IResourceContainer _targetCon)
    {
        var foldersToMove = ContainerSorting.FoldersOnly(_moveList);
        foldersToMove = foldersToMove.Where((_folderId) => _folderId.parent != _targetCon);
        if (!foldersToMove.Any())
            return true;
        var targetChildFolders = _targetCon.GetResources(ContainerSorting.FoldersOnly, false);
        if (!targetChildFolders.Any())
            return true;
        var targetNames = targetChildFolders.Select((_resId) => _resId.name).ToList();
        foreach (var res in foldersToMove)
        {
            if (res is GMFolder folder && targetNames.Contains(folder.name))
            {
                MessageDialog.ShowWarning("Validation_Error", "InvalidMove_DuplicateChildName", new[] { folder.name }, true, "cloud.AssetBrowser.Confirm Dialogs.duplicateFolderMove");
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Auto-expands collapsed parents after one second of hover, then works out the drop location
    /// from the cursor's position within the row when reordering is allowed.
    /// </summary>
    private void NodeDragGadgetOver(FAssetTreeNode _node, List<GUIBase> _gadgets, float _mx, float _my)
    {
        if (_node.ViewItem.HasChildren && !IsNodeExpanded(_node.ViewItem))
        {
            m_nodeHoverTime += (float)IDE.DeltaTime.TotalSeconds;
            if (m_nodeHoverTime > 1.0f)
            {
                ExpandNode(_node.ViewItem);
            }
        }
        if (_gadgets == null || !NodeWillAcceptDragGadget(_node, _gadgets))
        {
            return;
        }

        bool isFolder = _node.ViewItem.IsFolder;
        // Drop will reorder (Custom sort only) onto any node, eg into a style or into a folder (at arbitrary index), above or below the target node
        bool bReorderEnabled = _node.AllowReorder;

        if (m_sortFilter.SortType == eSortType.Custom)
        {
            var nodeId = NodeTypeFromKey(_node.NodeKey);
            var parentFolder = _node.ViewItem.Parent?.ResId as GMFolder;
            if (nodeId == eCustomNodeId.Default || parentFolder != null)
                bReorderEnabled = true;
        }
        m_dropLocation = FastAssetTree.eDropLocation.Into;

        float roomHeight = _node.AbsoluteClipRect.h;
        float localPosition = (WindowManager.MouseY - _node.AbsoluteClipRect.y) / roomHeight;

        // Folders split 30/40/30 into Above/Into/Below; other rows split at half, so they never
        // get Into. Example: 22 px folder row, cursor 5 px down gives 0.23, which means Above.
        if (bReorderEnabled)
        {
            float above = isFolder ? kDropAbove : 0.5f;
            float below = isFolder ? 1 - kDropAbove : 0.5f;
            if (localPosition <= above)
            {
                m_dropLocation = FastAssetTree.eDropLocation.Above;
            }
            else if (localPosition >= below)
            {
                m_dropLocation = FastAssetTree.eDropLocation.Below;
            }
        }
        DropTargetNode = _node;
    }

    /// <summary>
    /// Edge auto-scroll runs only while a drag is in progress.
    /// </summary>
    private void GlobalBeginDrag(List<GUIBase> _draggadgets)
    {
        m_registration_ScrollToDragGadget = WindowManager.OnPostInput.DoEveryTime(ScrollToDragGadget);
    }

    /// <summary>
    /// Ends auto-scroll and forgets the dragged keys for every tree, since m_draggedNodes is
    /// static.
    /// </summary>
    private void GlobalEndDrag(List<GUIBase> _draggadgets, bool _accepted)
    {
        m_registration_ScrollToDragGadget?.Remove();

        m_nodeHoverTime = 0;
        m_draggedNodes = null;
    }

    /// <summary>
    /// While the cursor is inside the panel and within two wheel increments of the top or bottom
    /// edge, the panel scrolls by DragScrollSpeed on each input frame.
    /// </summary>
    private void ScrollToDragGadget()
    {
        ScrollBar vBar = ScrollBars[0];
        if (vBar == null || vBar.Disabled)
        {
            return;
        }

        if (!AbsoluteMouseInputRect.Contains(WindowManager.MouseX, WindowManager.MouseY))
        {
            return;
        }

        float mouseY = Layout.ConvertScreenSpaceValueToRelative(WindowManager.MouseY);

        if (mouseY > AbsoluteContentRect.bottom - (vBar.WheelIncrement * 2))
        {
            MouseWheel(-DragScrollSpeed, -DragScrollSpeed, 0, 0, eMouseButtons.None);
        }
        else if (mouseY < AbsoluteContentRect.top + (vBar.WheelIncrement * 2))
        {
            MouseWheel(DragScrollSpeed, DragScrollSpeed, 0, 0, eMouseButtons.None);
        }
    }

    /// <summary>
    /// A resource without a visible row gives index -1, which SelectNodeIndex ignores.
    /// </summary>
    public void SelectResourceNode(ResourceBase _resId)
    {
        if (_resId == null)
            return;
        int index = m_viewList.FindIndex((_item) => _item.ResId == _resId);

        SelectNodeIndex(index, false);
        m_bScrollToSelectedNode = true;
    }

    /// <summary>
    /// The row may not exist yet, so every ancestor up to the root is opened and the key selected
    /// directly; the view rebuild and scroll happen on the next frame.
    /// </summary>
    public void SelectMainTreeResourceNode(ResourceBase _resId)
    {
        if (_resId == null)
            return;
        ClearSelectedNodes();
        ResourceBase selectPath = _resId;
        while (selectPath != null && selectPath != RootResource)
        {
            SetNodeKeyExpanded(selectPath, true);
            selectPath = selectPath.parent;
        }
        m_selectedNodes.Add(_resId);
        m_selectedNode = _resId;
        m_bRebuildView = true;
        m_bScrollToSelectedNode = true;
    }

    public void SelectAllNodes()
    {
        ClearSelectedNodes();
        foreach (ViewItem item in m_viewList)
        {
            AddSelectedNode(item, false);
        }
        InspectSelectedResources();

    }

    /// <summary>
    /// Out-of-range indices are ignored. Optionally replaces the selection, scrolls the row into
    /// view and updates the inspector.
    /// </summary>
    private void SelectNodeIndex(int _viewIndex, bool _scrollToNode = true, bool _addToSelection = false, bool _inspect = true)
    {
        if (_viewIndex < 0 || _viewIndex >= m_viewList.Count)
            return;
        ViewItem item = m_viewList[_viewIndex];

        if (!_addToSelection)
            ClearSelectedNodes();
        AddSelectedNode(item);
        if (_scrollToNode)
            ScrollToViewIndex(_viewIndex);
        if (_inspect)
            InspectSelectedResources();
        RequireRender = true;
    }

    /// <summary>
    /// Scrolls only when the row lies outside the visible window. Example: RowHeight 22, index 50,
    /// scroll 0, clip 400 gives bottom 1122 &gt; 400, so the target is 1122 + 22 - 400 = 744,
    /// clamped to the scroll range; centring instead adds half a page of rows, about 9 for a 400 px
    /// panel.
    /// </summary>
    private void ScrollToViewIndex(int _viewIndex, bool _bCentre = false)
    {
        float yPos = _viewIndex * RowHeight;
        float yPosBot = yPos + RowHeight;
        float scrollPos = VerticalScrollValue;
        float scrollPosBott = scrollPos + AbsoluteClipRect.h;

        int nodesToCentre = (int)(RelativeContentRect.h / RowHeight) / 2;
        if (yPos < scrollPos)
        {
            if (_bCentre)
            {
                yPos = Math.Max(yPos - (nodesToCentre * RowHeight), 0);
            }
            Scroll(eGUIDirection.Vertical, yPos);
        }
        else if (yPosBot > scrollPosBott)
        {
            if (_bCentre)
            {
                yPosBot += (nodesToCentre * RowHeight);
            }
            else
            {
                yPosBot += RowHeight;
            }
            yPosBot -= AbsoluteClipRect.h;
            yPosBot = Math.Min(yPosBot, TotalScrollAreaRect.h - AbsoluteClipRect.h);
            yPosBot = Math.Max(yPosBot, 0);
            Scroll(eGUIDirection.Vertical, yPosBot);
        }
    }

    /// <summary>
    /// Scrolls with centring and returns the row, or null when the key has no row.
    /// </summary>
    public ViewItem ScrollToNode(object _nodeKey)
    {
        int viewListIndex = m_viewList.FindIndex((_item) => _nodeKey.Equals(_item.Key));
        if (viewListIndex >= 0)
        {
            ScrollToViewIndex(viewListIndex, true);
            return m_viewList[viewListIndex];
        }
        return null;
    }

    /// <summary>
    /// The added row always becomes the primary selection; duplicate data objects and data nodes
    /// are not added twice.
    /// </summary>
    private void AddSelectedNode(ViewItem _viewItem, bool _clearSelection = false)
    {
        // If clearSelection is true, removes all selected nodes before selecting new node

        if (_clearSelection)
            ClearSelectedNodes();
        m_selectedNodes.Add(_viewItem.Key);
        if (!m_selectedDataObjects.Contains(_viewItem.DataObj))
        {
            m_selectedDataObjects.Add(_viewItem.DataObj);
        }
        m_selectedNode = _viewItem.Key;
        m_selectedViewItem = _viewItem;
        IDataNode dataNode = _viewItem.DataObj as IDataNode;
        if (dataNode != null && !m_selectedDataNodes.Contains(dataNode))
        {
            m_selectedDataNodes.Add(dataNode);
        }
        RequireRender = true;
    }

    private void InspectSelectedResources()
    {
        var resources = m_selectedNodes.Select(_key => ResIdFromKey(_key)).Where(_res => _res != null);
        if (resources.Any())
            InspectorManager.InspectMultiple(resources);
    }

    /// <summary>
    /// If the primary key is removed, an arbitrary remaining key becomes primary, since a HashSet
    /// has no order.
    /// </summary>
    private void RemoveSelectedNode(ViewItem _viewItem)
    {
        m_selectedNodes.Remove(_viewItem.Key);
        m_selectedDataObjects.Remove(_viewItem.DataObj);

        IDataNode dataNode = _viewItem.DataObj as IDataNode;
        if (dataNode != null)
        {
            m_selectedDataNodes.Remove(dataNode);
        }

        if (_viewItem.Key == m_selectedNode)
        {
            m_selectedNode = m_selectedNodes.Any() ? m_selectedNodes.First() : null;
        }
        if (m_selectedViewItem == _viewItem)
        {
            m_selectedViewItem = null;
        }
        RequireRender = true;
    }

    private void ClearSelectedNodes()
    {
        m_selectedNodes.Clear();
        m_selectedNode = null;
        m_selectedViewItem = null;
        m_selectedDataNodes.Clear();
        m_selectedDataObjects.Clear();
        RequireRender = true;
    }

    /// <summary>
    /// Selects every row between the two keys inclusive, comparing keys by reference. Example: from
    /// index 7 to 3 selects 3 to 6 and then 7, so the anchor stays primary.
    /// </summary>
    private void SelectNodeRange(object _fromKey, object _toKey, bool _clearSelection)
    {
        if (_fromKey == null || _toKey == null)
            return;
        if (_clearSelection)
            ClearSelectedNodes();

        int fromIndex = m_viewList.FindIndex((_item) => _item.Key == _fromKey);
        int toIndex = m_viewList.FindIndex((_item) => _item.Key == _toKey);
        if (fromIndex >= 0 && toIndex >= 0)
        {
            int lowIndex = Math.Min(fromIndex, toIndex);
            int count = Math.Abs(toIndex - fromIndex) + 1;

            // Select the 'from' node last so it stays the primary selection
            for (int i = lowIndex; i < lowIndex + count; i++)
            {
                if (i != fromIndex)
                {
                    AddSelectedNode(m_viewList[i], false);
                }
            }
            AddSelectedNode(m_viewList[fromIndex], false);
        }
        RequireRender = true;
    }

    /// <summary>
    /// Range (optionally adding), toggle, or single selection driven by the hotkeys; a right click
    /// on a row that is already selected keeps the selection for the context menu.
    /// </summary>
    private void SelectNode(FAssetTreeNode _node, eMouseButtons _buttons)
    {
        bool bMultiple = Hotkey.IsHeld("Select Multiple");
        bool bRange = Hotkey.IsHeld("Select Range");
        // Delay node selection to handle dragging existing selection
        m_selectNodeOnMouseUp = false;
        if (!SelectedNodes.Any())
        {
            AddSelectedNode(_node.ViewItem, true);
            return;
        }

        if (bRange)
        {
            SelectNodeRange(SelectedNode, _node.NodeKey, !bMultiple);
        }
        else if (bMultiple)
        {
            if (m_selectedNodes.Contains(_node.NodeKey))
            {
                RemoveSelectedNode(_node.ViewItem);
                return;
            }
            AddSelectedNode(_node.ViewItem);
        }
        else
        {
            bool bClearSelection = true;
            if ((_buttons & eMouseButtons.Right) != 0 && SelectedNodes.Contains(_node.NodeKey))
            {
                bClearSelection = false;
            }
            if (bClearSelection)
                AddSelectedNode(_node.ViewItem, true);
        }
    }

    private void NodeExpandCollapse(FAssetTreeNode _node)
    {
        if (IsNodeExpanded(_node.ViewItem))
        {
            CollapseNode(_node.ViewItem);
        }
        else
        {
            ExpandNode(_node.ViewItem);
        }
    }

    /// <summary>
    /// Splices the children in directly after the row instead of rebuilding the whole view. Passing
    /// a known index skips the IndexOf search.
    /// </summary>
    private void ExpandNode(ViewItem _item, int _viewItemIndex = -1)
    {
        // if _viewItemIndex is passed in (cos we know it already) then we can use it directly
        // otherwise we need to do it the slow way
        if (!_item.HasChildren || IsNodeExpanded(_item))
            return;
        int viewItemIndex = (_viewItemIndex < 0) ? m_viewList.IndexOf(_item) : _viewItemIndex;
        if (viewItemIndex >= 0)
        {
            SetNodeExpanded(_item, true);
            List<ViewItem> children = new List<ViewItem>();
            AddChildNodesGeneric(_item, _item.Depth + 1, children);
            m_viewList.InsertRange(viewItemIndex + 1, children);
            m_bUpdateGadgets = true;
            if (viewItemIndex < m_itemCountStart)
                m_itemCountStart += children.Count;
        }
    }

    /// <summary>
    /// Removes the contiguous block of deeper rows after the item. Example: item at index 3, depth
    /// 1, rows 4 and 5 at depth 2, row 6 at depth 1 gives i = 6 and removeCount 2.
    /// </summary>
    private void CollapseNode(ViewItem _item)
    {
        if (!IsNodeExpanded(_item))
            return;
        int viewItemIndex = m_viewList.IndexOf(_item);
        if (viewItemIndex >= 0)
        {
            SetNodeExpanded(_item, false);
            int depth = _item.Depth;
            int i = viewItemIndex;
            // find next item at same level (or less)
            do
            {
                ++i;
            }
            while (i < m_viewList.Count && m_viewList[i].Depth > depth);
            int removeCount = i - viewItemIndex - 1;
            if (removeCount > 0)
            {
                m_viewList.RemoveRange(viewItemIndex + 1, removeCount);
                m_bUpdateGadgets = true;
                if (viewItemIndex < m_itemCountStart)
                    m_itemCountStart -= removeCount;
            }
        }
    }
    /// <summary>
    /// Forces the whole subtree open on the next view build only; the key is ignored if it was
    /// already requested.
    /// </summary>
    public void ExpandChildren(ViewItem _item)
    {
        //not persistent
        if (m_expandChildMap == null)
        {
            m_expandChildMap = new HashSet<object>();
        }
        if (m_expandChildMap.Add(_item.Key))
        {
            m_bRebuildView = true;
        }
    }

    private void RefreshNode(ViewItem _item)
    {
        if (!IsNodeExpanded(_item))
        {
            return;
        }
        int viewItemIndex = m_viewList.IndexOf(_item);
        if (viewItemIndex >= 0)
        {
            int rebuildIndex = viewItemIndex;
            int depth = _item.Depth;
            // find next item at same level (or less)
            do
            {
                ++rebuildIndex;
            }
            while (rebuildIndex < m_viewList.Count && m_viewList[rebuildIndex].Depth > depth);
            int removeCount = rebuildIndex - viewItemIndex - 1;
            if (removeCount > 0)
            {
                m_viewList.RemoveRange(viewItemIndex + 1, removeCount);
            }
            List<ViewItem> children = new List<ViewItem>();
            AddChildNodesGeneric(_item, _item.Depth + 1, children);
            if (children.Any())
            {
                m_viewList.InsertRange(viewItemIndex + 1, children);
            }
            m_bUpdateGadgets = true;
        }
    }

    /// <summary>
    /// Collapse clears the chosen expansion sets and rebuilds; expand rebuilds with the expand
    /// flags, reopening every node in the chosen areas.
    /// </summary>
    public void ExpandCollapseAll(bool _expand, bool _mainTree, bool _quickAccess)
    {
        if (!_expand)
        {
            if (_mainTree)
                m_currentExpandMap.Clear();
            if (_quickAccess)
                m_quickAccessExpandMap.Clear();
            RebuildTreeView();
            return;
        }

        RebuildTreeView(_mainTree, _quickAccess);
    }

    private void SetNodeExpanded(ViewItem _item, bool _expanded)
    {
        object nodeKey = _item.Key;
        SetNodeKeyExpanded(nodeKey, _expanded);
    }
    /// <summary>
    /// Returns whether the set changed. In the Default tree non-resource keys go to the
    /// quick-access set; otherwise the active default or filter set is used.
    /// </summary>
    internal bool SetNodeKeyExpanded(Object nodeKey, bool _expanded)
    {
        var expandMap = (m_treeType == eType.Default && !(nodeKey is ResourceBase)) ? m_quickAccessExpandMap : m_currentExpandMap;
        if (_expanded)
            return expandMap.Add(nodeKey);
        return expandMap.Remove(nodeKey);
    }
    public bool IsNodeExpanded(ViewItem _item)
    {
        object nodeKey = _item.Key;
        return IsNodeKeyExpanded(nodeKey);
    }
    private bool IsNodeKeyExpanded(Object nodeKey)
    {
        var expandMap = (m_treeType == eType.Default && !(nodeKey is ResourceBase)) ? m_quickAccessExpandMap : m_currentExpandMap;
        return expandMap.Contains(nodeKey);
    }

    /// <summary>
    /// Recursively appends the item's visible descendants to _viewList in display order, setting
    /// Depth, Parent and LastChild. Children are listed only when the item is expanded, and a
    /// forced expand propagates down the whole subtree.
    /// </summary>
    private void AddChildNodesGeneric(ViewItem _item, int _depth, List<ViewItem> _viewList, bool _bExpandChildren = false)
    {
        IEnumerable children = ChildrenGetter(_item.DataObj);
        if (children != null)
        {
            // If we get here then we know this item has children
            _item.HasChildren = true;

            if (m_expandChildMap != null && m_expandChildMap.Contains(_item.Key)) _bExpandChildren = true;

            if (_bExpandChildren)
                SetNodeExpanded(_item, true);
            if (IsNodeExpanded(_item))
            {
                var ieDataNode = _item.DataObj as IDataNode;
                var isFavHeader = ieDataNode is QAFavouritesNode;
                List<ViewItem> _children = new List<ViewItem>();
                int childIndex = 0;
                foreach (var child in children)
                {
                    var qachild = child as QuickAccessNode;
                    // Non quick-access children inherit their parent's id. Favourites children get
                    // an id made from that id and their position, so each favourite row has a
                    // distinct id.
                    int childId = qachild != null ? qachild.GetId() : _item.Id;
                    if (isFavHeader)
                    {
                        childId = NodeKey.MakeNodeId(childId, ++childIndex);
                    }
                    _children.Add(new ViewItem(child, childId));
                }
                // A data node may opt out of sorting; resources, which aren't data nodes, are
                // always sorted.
                bool bSortChildren = ieDataNode?.SortChildren() ?? true;
                var vChildren = _children as IEnumerable<ViewItem>;
                if (bSortChildren)
                {
                    var sortfunc = m_viewItemSortFunc;
                    // Under Custom sort, quick-access groups still sort by name with folders
                    // first.
                    if (_item.DataObj is QuickAccessNode && m_sortFilter.SortType == eSortType.Custom)
                        sortfunc = AtoZFoldersFirst; // Sort QuickAccessGroups (sort order changes in resource action)
                    vChildren = sortfunc(_children);
                }
                foreach (var child in vChildren)
                {
                    // Check if the asset has it's own children as well
                    child.Depth = _depth;
                    child.Parent = _item;
                    _viewList.Add(child);
                    AddChildNodesGeneric(child, _depth + 1, _viewList, _bExpandChildren);
                }
                // Marks the final sibling in display order so ClientRender stops the vertical tree
                // line at it.
                if (vChildren.Any())
                {
                    vChildren.Last().LastChild = true;
                }
            }
        }
    }

    /// <summary>
    /// Rebuilds m_viewList from scratch: the quick-access header, then the sorted top-level
    /// resources with their expanded descendants. It picks the info panel to show and schedules a
    /// retry if the data changed during the walk.
    /// </summary>
    private void BuildViewList(bool _bExpandTree = false, bool _bExpandQA = false)
    {
        m_viewList.Clear();
        m_selectedViewItem = null;
        m_bUpdateGadgets = true;
        m_bRebuildView = false;
        m_itemCountStart = 0;

        if (m_treeType != eType.Default)
        {
            BuildQAViewList(_bExpandTree | _bExpandQA);
            return;
        }

        Console.WriteLine("Rebuilding view list:{0}", m_assetBrowser.RootResource.name);
        IEnumerable resourceList;

        // Filtered views walk the filter copy built by BuildFilteredTree instead of the live
        // container.
        if (m_sortFilter.IsFiltered)
        {
            resourceList = m_rootFilterNode?.Children;
        }
        else
        {
            resourceList = RootContainer.GetResources(ContainerSorting.PrimaryResOrFolder, false);
        }

        List<ViewItem> mainList = new List<ViewItem>();
        if (resourceList != null)
        {
            foreach (object res in resourceList)
            {
                mainList.Add(new ViewItem(res, 0));
            }
        }
        IEnumerable<ViewItem> vChildren = m_viewItemSortFunc(mainList);
        // The info panel shows when there are no top-level rows: the search-empty panel while
        // filtered, otherwise the create/import panel.
        bool bShowInfoPanel = !mainList.Any();

        bool bFilterProblem = false;

        ViewItem vRoot;

        int rootNodeDepth = 0;
        if (m_quickAccessRoot != null)
        {
            int nodeId = m_quickAccessRoot.GetId();
            vRoot = new ViewItem(m_quickAccessRoot, nodeId);
            m_viewList.Add(vRoot);
            try
            {
                AddChildNodesGeneric(vRoot, rootNodeDepth + 1, m_viewList, _bExpandQA);
            }
            catch (InvalidOperationException)
            {
                bFilterProblem = true;
            }
        }
        // Everything added so far belongs to the quick-access header, so the main-tree rows start
        // here.
        m_itemCountStart = m_viewList.Count;

        foreach (var child in vChildren)
        {
            m_viewList.Add(child);
            try
            {
                AddChildNodesGeneric(child, rootNodeDepth + 1, m_viewList, _bExpandTree);
            }
            catch (InvalidOperationException)
            {
                // Will happen if the list is filtering by something like tags, and during the recursion,
                // something triggers the list to look at the item that is currently being iterated.
                // This means the list was modified during the recursion.  In this case, just abandon
                // what we are doing,and allow the view list to be rebuilt in the next tick frame
                bFilterProblem = true;
                break;
            }
        }
        if (mainList.Any())
        {
            mainList.Last().LastChild = true;
        }
        GUIBase panel = null;
        if (bShowInfoPanel)
            panel = m_sortFilter.IsFiltered ? m_searchEmptyPanel : m_noResourcesPanel;
        m_infoPanel = panel;
        m_expandChildMap = null;   //not persistent
        // After a concurrent modification the partial list is kept and a full rebuild is tried
        // once more after layout, unless the tree has been destroyed.
        if (bFilterProblem)
        {
            Log.WriteLine(eLog.Spam, "Contention detected while building Asset Browser tree view list, deferring refresh");
            WindowManager.OnPostLayout.DoOnce(() =>
            {
                if (!Destroyed)
                {
                    BuildViewList(_bExpandTree, _bExpandQA);
                }
            });
        }
    }
    /// <summary>
    /// The group root itself gets no row: it is marked expanded and its children appear at depth 0.
    /// </summary>
    private void BuildQAViewList(bool _bExpandAll = false)
    {
        Console.WriteLine("Rebuilding QAViewList:{0}", m_treeType.ToString());
        int nodeId = m_quickAccessRoot.GetId();
        ViewItem vRoot = new ViewItem(m_quickAccessRoot, nodeId);
        SetNodeExpanded(vRoot, true);
        AddChildNodesGeneric(vRoot, 0, m_viewList, _bExpandAll);
        m_expandChildMap = null;   //not persistent
        if (!m_viewList.Any() && m_sortFilter.IsFiltered)
        {
            // Display a filter empty panel if filtering
            m_infoPanel = m_searchEmptyPanel;
            return;
        }
        m_infoPanel = null;
    }

    /// <summary>
    /// Null means no children. An empty resource container also gives null, so AddChildNodesGeneric
    /// doesn't mark it as having children.
    /// </summary>
    internal static IEnumerable ChildrenGetter(object _dataObj)
    {
        var resId = _dataObj as ResourceBase;
        if (resId != null)
        {
            IResourceContainer container = resId as IResourceContainer;
            if (container != null && container.ContainsChildren())
            {
                var children = container.GetResources(ContainerSorting.None, false);
                if (!children.Any())
                    return null;
                return children;
            }
        }
        else if (_dataObj is IDataNode dataNode)
        {
            return dataNode.GetChildren();
        }
        return null;
    }

    public static string NameGetter(object _dataObj)
    {
        var resId = _dataObj as ResourceBase;
        if (resId != null)
        {
            return resId.name;
        }
        else if (_dataObj is IDataNode dataNode)
        {
            return dataNode.GetName();
        }
        return "";
    }

    internal static string IconPathGetter(object _dataObj)
    {
        var resId = _dataObj as ResourceBase;
        if (resId != null)
        {
            return ResourcesHelper.GetResourceIcon(resId);
        }
        else if (_dataObj is IDataNode dataNode)
        {
            return dataNode.GetIconPath();
        }
        return "";
    }

    /// <summary>
    /// Two passes: BuildFilterList records every matching resource plus each ancestor of one, then
    /// BuildFilteredTree copies the hierarchy keeping only recorded resources. The root is added by
    /// hand so the copy has a starting node.
    /// </summary>
    private void BuildFilteredTree()
    {
        Console.WriteLine("Rebuilding filtered tree:{0}", m_assetBrowser.RootResource.name);
        var resources = RootContainer.GetResources(ContainerSorting.PrimaryResOrFolder, false);
        var resMap = new Dictionary<ResourceBase, bool>();
        foreach (var res in resources)
        {
            BuildFilterList(res, SortFilter, resMap);
        }

        m_rootFilterNode = null;
        resMap.Add(RootResource, false);
        BuildFilteredTree(RootResource, resMap, null);
    }
    /// <summary>
    /// Unfiltered or non-filtering trees get the live favourites list, with null for an empty list;
    /// otherwise the filtered copy from BuildFilteredFavourites.
    /// </summary>
    public IEnumerable GetFilteredFavourites()
    {
        if (!FilterQuickAccess || !SortFilter.IsFiltered)
        {
            var list = m_assetBrowser.GetFavourites();
            return list.Any() ? list : null;
        }
        return m_rootFavouritesFilterNode.Children;
    }
    private void BuildFilteredFavourites()
    {
        var favs = m_assetBrowser.GetFavourites();
        var resMap = new Dictionary<ResourceBase, bool>();
        foreach (var fav in favs)
        {
            BuildFilterList(fav, SortFilter, resMap);
        }
        var _root = new FilterNode(null);
        _root.Children = new List<FilterNode>();
        m_rootFavouritesFilterNode = _root;
        foreach (var fav in favs)
        {
            BuildFilteredTree(fav, resMap, _root.Children);
        }
    }
    /// <summary>
    /// Every project resource whose id reports IsGhost.
    /// </summary>
    private IEnumerable<ResourceBase> AllGhostResources =>
        from kvp in m_assetBrowser.Project.resources
        where kvp.id.IsGhost()
        select kvp.id;

    public IEnumerable GetFilteredPrefabs()
    {
        if (!FilterQuickAccess || !SortFilter.IsFiltered)
        {
            var list = AllGhostResources;
            return list.Any() ? list : null;
        }
        return m_rootPrefabsFilterNode?.Children;
    }
    /// <summary>
    /// Same two-pass build as BuildFilteredFavourites, starting from every ghost resource.
    /// </summary>
    private void BuildFilteredPrefabs()
    {
        var prefabs = AllGhostResources;
        var resMap = new Dictionary<ResourceBase, bool>();
        foreach (var prefab in prefabs)
        {
            BuildFilterList(prefab, SortFilter, resMap);
        }
        var _root = new FilterNode(null);
        _root.Children = new List<FilterNode>();
        m_rootPrefabsFilterNode = _root;
        foreach (var prefab in prefabs)
        {
            BuildFilteredTree(prefab, resMap, _root.Children);
        }
    }
    /// <summary>
    /// Recreates the filtered hierarchy under _resId, skipping resources absent from the map and
    /// any children under them. The root resource becomes m_rootFilterNode instead of being added
    /// to _nodes.
    /// </summary>
    private void BuildFilteredTree(ResourceBase _resId, Dictionary<ResourceBase, bool> _resMap, List<FilterNode> _nodes)
    {
        bool expanded;
        if (_resMap.TryGetValue(_resId, out expanded))
        {
            FilterNode newNode = null;
            if (_resId != RootResource)
            {
                newNode = new FilterNode(_resId);
                _nodes.Add(newNode);
            }
            else
            {
                newNode = new FilterNode(null);
                m_rootFilterNode = newNode;
            }
            // Stash any sub-nodes locally
            List<FilterNode> children = new List<FilterNode>();

            IResourceContainer container = _resId as IResourceContainer;
            if (container != null && container.ContainsChildren())
            {
                // Get children unsorted - we sort them later when we rebuild the view
                var resources = container.GetResources(ContainerSorting.None, false);
                foreach (var res in resources)
                {
                    BuildFilteredTree(res, _resMap, children);
                }
            }

            if (children.Any())
            {
                newNode.Children = new List<FilterNode>(children.Count);
                foreach (var context in children)
                {
                    newNode.Children.Add(context);
                }
            }
        }
    }
    /// <summary>
    /// Visits every descendant even when the resource itself matches. Returns true when the
    /// resource or any descendant matches; the stored value says whether a descendant matched.
    /// Example: a folder holding sprite "player" with term "pla" stores true for the folder and
    /// false for the sprite.
    /// </summary>
    private bool BuildFilterList(ResourceBase _resId, SortFilterParams _params, Dictionary<ResourceBase, bool> _map)
    {
        bool matchFilter = false;
        if (MatchesFilter(_resId, _params))
        {
            matchFilter = true;
        }

        bool containerExpanded = false;

        IResourceContainer container = _resId as IResourceContainer;
        if (container != null && container.ContainsChildren())
        {
            // Get children unsorted - we sort them later when we rebuild the view
            var resources = container.GetResources(ContainerSorting.None, false);
            foreach (var res in resources)
            {
                containerExpanded |= BuildFilterList(res, _params, _map);
            }
        }
        matchFilter |= containerExpanded;
        if (matchFilter)
        {
            _map[_resId] = containerExpanded;
        }
        return matchFilter;
    }

    /// <summary>
    /// Criteria are ANDed: name substring (case-insensitive), at least one listed tag, and an exact
    /// type match, so subclasses of a listed type don't match. Exempt resources always pass.
    /// </summary>
    private bool MatchesFilter(ResourceBase _resId, SortFilterParams _params)
    {
        if (m_filterExemptResources.Contains(_resId))
        {
            // Always display an exempt resource
            return true;
        }
        if (!String.IsNullOrEmpty(_params.SearchTerm))
        {
            if (_resId.name == null || _resId.name.IndexOf(_params.SearchTerm, StringComparison.OrdinalIgnoreCase) < 0)
            {
                return false;
            }
        }
        if (_params.TagList.Any())
        {
            bool tagsMatch = false;
            foreach (var tag in _resId.tags)
            {
                if (_params.TagList.Contains(tag))
                {
                    tagsMatch = true;
                    break;
                }
            }
            if (!tagsMatch)
                return false;
        }
        if (_params.Types.Any())
        {
            // Folders are already merged into Types
            bool typeMatch = false;
            Type nodeType = _resId.GetType();
            foreach (var type in _params.Types)
            {
                if (type == nodeType)
                {
                    typeMatch = true;
                    break;
                }
            }
            if (!typeMatch)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Applies the current filter to a caller-supplied list without touching the tree.
    /// </summary>
    public List<ResourceBase> FilterResourceList(List<ResourceBase> _resList)
    {
        return _resList.Where(_resId => MatchesFilter(_resId, SortFilter)).ToList();
    }

    /// <summary>
    /// Regenerates the whole inheritance tree: rooms without a parent go under the group root, and
    /// the others are nested under a node for their parent room. nodeMap makes sure a room's node
    /// is shared, whether it was first created as a parent or as a child.
    /// </summary>
    private void BuildRoomInheritanceTree()
    {
        GMProject theProject = m_assetBrowser.Project;
        ContainerSortDelegate roomsOnly = delegate (IEnumerable<ResourceBase> _resources)
        {
            return _resources.Where(_resId => _resId is GMRoom);
        };
        var matchingRooms = theProject.GetResources(roomsOnly, true);

        Dictionary<ResourceBase, QuickAccessNode> nodeMap = new Dictionary<ResourceBase, QuickAccessNode>();

        // Clear all children - currently we do the whole tree on every update
        m_quickAccessRoot.Children = new List<object>();

        foreach (GMRoom roomResource in matchingRooms)
        {
            GMRoom currentRoom = roomResource;
            GMRoom parentRoom = currentRoom.parentRoom;
            QuickAccessNode parentNode = null;
            if (parentRoom == null)
            {
                parentNode = m_quickAccessRoot;
            }
            else if (!nodeMap.TryGetValue(parentRoom, out parentNode))
            {
                parentNode = new QARoomInheritanceNode(currentRoom.parentRoom);
                nodeMap[parentRoom] = parentNode;
            }

            QuickAccessNode inherit = null;
            if (!nodeMap.TryGetValue(roomResource, out inherit))
            {
                inherit = new QARoomInheritanceNode(roomResource);
                nodeMap[roomResource] = inherit;
            }

            if (parentNode.Children == null)
            {
                parentNode.Children = new List<object>();
            }
            parentNode.Children.Add(inherit);

        }
    }

    internal void RefreshGadgets()
    {
        m_bUpdateGadgets = true;
    }
    /// <summary>
    /// Checks the panel first, then scans only the visible row gadgets.
    /// </summary>
    private FAssetTreeNode FindMouseOverNode()
    {
        int mx = WindowManager.MouseX;
        int my = WindowManager.MouseY;
        if (WindowManager.MouseIsOverGadget(this, mx, my))
        {
            foreach (GUIBase gadget in ChildGadgets)
            {
                FAssetTreeNode node = gadget as FAssetTreeNode;
                if (node != null && WindowManager.MouseIsOverGadget(node, mx, my))
                {
                    return node;
                }
            }
        }
        return null;
    }
    /// <summary>
    /// The per-frame driver; the order matters because selection needs the rebuilt view, scrolling
    /// needs the selection, and rename needs the refitted gadgets.
    /// </summary>
    private void OnPreProcess(TimeSpan _delta)
    {

        DropTargetNode = osDnDTargetNode;
        RootDropTarget = false;

        MouseOverNode = FindMouseOverNode();

        // Forces open NodeKey ids 1 and 6, the ids BuildQuickAccess gives the quick-access root
        // and the saved-filters group, so the filter row to select exists after this frame's
        // rebuild.
        if (m_selectFilter != null)
        {
            // Force filing hierarchy to expand
            m_bRebuildView |= m_quickAccessExpandMap.Add(new NodeKey(null, 1));
            m_bRebuildView |= m_quickAccessExpandMap.Add(new NodeKey(null, 6));
        }

        if (m_bSelectNewResources && m_addedResources.Any())
        {
            ProcessAddedResources();
        }

        if (m_bRebuildTree)
        {
            RebuildTree();
        }
        else if (m_bRebuildView)
        {
            BuildViewList();
        }

        SelectAddedResources();

        // Scroll BEFORE updating gadgets, since we're about to linear scan the gadgets to scroll!
        if (m_bScrollToSelectedNode)
        {
            if (SelectedNode != null)
            {
                m_selectedViewItem = ScrollToNode(SelectedNode);
            }
            m_bScrollToSelectedNode = false;
        }

        if (m_bUpdateGadgets)
        {
            m_bUpdateGadgets = false;
            UpdateGadgets();
        }

        if (m_selectFilter != null)
        {
            // Filter rows are keyed by an id built from 7 and the filter's own Id.
            NodeKey filterKey = new NodeKey(null, NodeKey.MakeNodeId(7, m_selectFilter.Id));
            int filterIndex = m_viewList.FindIndex((_item) => filterKey.Equals(_item.Key));
            if (filterIndex >= 0)
            {
                SelectNodeIndex(filterIndex, true, false, false);
            }
            m_selectFilter = null;
        }

        // Runs after UpdateGadgets so SelectedNodeGadget can find the selected row's gadget.
        if (m_bSelectForRename)
        {
            RenameNode(SelectedNodeGadget);
            m_bSelectForRename = false;
        }
    }


    /// <summary>
    /// Only resources and quick-access nodes with a rename delegate can be renamed. Resource
    /// renames go through the undo manager; other nodes call their delegate. Focus returns to the
    /// row if the edit box still had it.
    /// </summary>
    public void RenameNode(FAssetTreeNode _node)
    {
        if (_node == null)
            return;
        ResourceBase resId = ResIdFromKey(_node.NodeKey);
        QuickAccessNode qaNode = _node.ViewItem.DataObj as QuickAccessNode;
        if (resId == null && qaNode?.RenameDelegate() == null)
            return;

        // Exempts the resource so that renaming it to a non-matching name doesn't make it
        // disappear mid-edit.
        if (m_sortFilter.IsFiltered && resId != null)
        {
            m_filterExemptResources.Add(resId);
        }

        _node.EditLabelInPlace();
        TextBox editbox = _node.LabelEditTextBox;
        if (editbox != null)
        {
            m_renamingNode = _node;
            string original = editbox.Text;

            // Register for complete event so we can detect a name change
            editbox.OnInputComplete.DoOnce((_output) =>
            {
                if (_output != original)
                {
                    if (resId != null)
                    {
                        UndoManager.SetContext(m_assetBrowser);
                        UndoManager.DoUndoableAction("Rename " + resId.GetType().Name + " from " + resId.name + " to " + _output, resId,
                         () =>
                             {
                                 resId.name = _output;
                             });
                        ScrollToSelectedNode();
                    }
                    else
                    {
                        qaNode?.RenameDelegate()?.Invoke(_output);
                    }

                    m_bUpdateGadgets = true;
                }
                bool hadFocus = WindowInterface.ActiveGadget == editbox;
                m_renamingNode = null;
                if (hadFocus)
                {
                    WindowInterface.SetFocus(_node);
                }
            });
        }
    }

    /// <summary>
    /// Exempts new resources from the filter, opens the requested parent, and adds the resources to
    /// favourites or recents when they were created under those groups or in those trees. Room
    /// inheritance trees also open each new room's parent.
    /// </summary>
    private void ProcessAddedResources()
    {
        // ...but we may have targeted a filter that we haven't actually selected (and which may not even be expanded so our new resource isn't
        // actually visible yet). In such a case we want to make sure that's it's parent structure is expanded and the resource is visible, else you
        // add a resource and it doesn't appear at all, not even in tree below, so that's confusing.

        foreach (var item in m_addedResources)
        {
            m_filterExemptResources.Add(item);
        }

        bool bSelectFavourites = false;
        bool bSelectRecentItems = false;

        if (m_selectParentKey != null)
        {
            // Non-resource keys in the Default tree live in the quick-access set, matching
            // SetNodeKeyExpanded.
            var dictToJiggle = (m_treeType == eType.Default && !(m_selectParentKey is ResourceBase)) ? m_quickAccessExpandMap : m_currentExpandMap;
            dictToJiggle.Add(m_selectParentKey);

            m_bRebuildView = true;

            if (m_selectParentKey is NodeKey selectParent)
            {
                // Ids 3 and 2 are the ones BuildQuickAccess gives the favourites and recent
                // groups.
                if (selectParent.Id == 3)
                {
                    bSelectFavourites = true;
                }
                else if (selectParent.Id == 2)
                {
                    bSelectRecentItems = true;
                }
            }
        }
        else if (m_treeType == eType.Favourites)
        {
            bSelectFavourites = true;
        }
        else if (m_treeType == eType.Recent)
        {
            bSelectRecentItems = true;
        }
        if (bSelectRecentItems || bSelectFavourites)
        {
            foreach (ResourceBase resId in m_addedResources)
            {
                if (bSelectFavourites)
                {
                    m_assetBrowser.SetFavourite(resId, true);
                }
                else if (bSelectRecentItems)
                {
                    m_assetBrowser.AddRecentItem(resId);
                }
            }
        }

        if (m_treeType == eType.RoomInheritance)
        {
            // when new room added to room inheritance, expand the parent node tree
            foreach (var nodeRes in m_addedResources)
            {
                GMRoom roomRes = nodeRes as GMRoom;
                if (roomRes != null && roomRes.parentRoom != null)
                {
                    var nodeKey = new NodeKey(roomRes.parentRoom, 10);
                    m_currentExpandMap.Add(nodeKey);
                }
            }
        }
    }


    /// <summary>
    /// Selects each added resource, scrolling only for the last. With a parent key the search
    /// starts at the parent's row; otherwise FindLastIndex prefers the main-tree row over any
    /// quick-access copy, since quick-access rows come first.
    /// </summary>
    private void SelectAddedResources()
    {
        if (m_bSelectNewResources)
        {
            m_bSelectNewResources = false;
            ClearSelectedNodes();
            m_bScrollToSelectedNode = false;
            for (int i = 0; i < m_addedResources.Count; i++)
            {
                int viewListIndex = -1;
                ResourceBase resId = m_addedResources[i];
                int parentIndex = -1;
                if (m_selectParentKey != null)
                {
                    parentIndex = m_viewList.FindIndex((_item) => m_selectParentKey.Equals(_item.Key));
                    if (parentIndex < 0)
                        parentIndex = 0;
                    viewListIndex = m_viewList.FindIndex(parentIndex, _item => _item.ResId == resId);
                }
                else
                {
                    viewListIndex = m_viewList.FindLastIndex((_item) => _item.ResId == resId);
                }
                if (viewListIndex >= 0)
                {
                    SelectNodeIndex(viewListIndex, i == m_addedResources.Count - 1, true, true);
                }

            }
        }
        // Cleared every frame so stale additions never get selected later.
        m_addedResources.Clear();
        if (m_selectNodeKey != null)
        {
            int viewListIndex = m_viewList.FindLastIndex((_item) => _item.Key.Equals(m_selectNodeKey));
            if (viewListIndex >= 0)
            {
                SelectNodeIndex(viewListIndex, true, !m_bClearSelection, true);
            }
            m_selectNodeKey = null;
        }
    }


    private bool IsQuickAccessKey(object key) => key is NodeKey;

    /// <summary>
    /// Returns every row gadget to the pool, then refills one gadget per visible row starting at
    /// the first row under the scroll position. Example: clip 400 at 22 px gives 18 + 2 = 20
    /// gadgets; a scroll of 230 starts at row 10 with top 220.
    /// </summary>
    private void UpdateGadgets()
    {
        // Update the gadgets associated with each visible node in the vew list.

        // First unlink and address any children, since we're going to add them back in shortly
        GUIBase activeGadget = WindowInterface.ActiveGadget;
        ViewItem selectFocusItem = null;
        ViewItem renamingItem = m_renamingNode != null ? m_renamingNode.ViewItem : null;

        List<TextureRef> oldIcons = new List<TextureRef>();

        while (ChildGadgets.Count > 0)
        {
            FAssetTreeNode node = ChildGadgets.Last() as FAssetTreeNode;
            ChildGadgets.Last().RemoveFromParent();
            if (node != null)
            {
                m_nodePool.Add(node);
                // Remembers which row had keyboard focus so focus can follow it to whichever
                // gadget shows that row after refitting.
                if (node == activeGadget)
                    selectFocusItem = node.ViewItem;
            }
        }

        int nodesVisible = (int)(RelativeContentRect.h / RowHeight) + 2; // +1 for floats + 1 to ensure complete coverage during scrolling
        int firstNode = (int)(VerticalScrollValue / RowHeight);
        // Calculate the top offset when scrolled down
        float yPos = firstNode * RowHeight;
        GUIMeasurement indent = (ChildIndent * TreeScaleFactor);
        ViewItem lastItem = null;
        for (int i = 0; i < nodesVisible; i++)
        {
            int dataItem = i + firstNode;
            if (dataItem < 0 || dataItem >= m_viewList.Count)
                continue;

            ViewItem item = m_viewList[dataItem];
            var qa = item.DataObj as QuickAccessNode;
            GUIMeasurement newIndent = indent * item.Depth;

            FAssetTreeNode node;
            if (m_nodePool.Count > 0)
            {
                node = m_nodePool.Last();
                m_nodePool.RemoveAt(m_nodePool.Count - 1);
            }
            else
            {
                node = new FAssetTreeNode(this);
                AttachNodeEvents(node);
            }

            node.ApplyTreeScaleFactor();
            node.SetFromViewItem(item, ms_showSortWeight);
            node.AllowDrag = qa == null || qa.AllowDrag;
            node.AllowReorder = qa != null && qa.AllowReorder;

            node.ViewItem = item;
            node.Tag = item.ResId;
            node.SetExpandCollapseIcon(item);
            node.SetResourceIcon(item, TreeScaleFactor);
            // Adds the quick-access margin once, at the first top-level resource row that follows
            // a quick-access row.
            if (item.Depth == 0 && !IsQuickAccessKey(item.Key))
            {
                if (IsQuickAccessKey(lastItem?.Key))
                {
                    yPos += QuickAccessMargin.value;
                }

            }

            node.Top = GUIMeasurement.NativePixels(yPos);
            node.Indent = newIndent;
            AddChildGadget(node);
            if (item == selectFocusItem)
            {
                WindowInterface.SetFocus(node);
            }
            yPos += RowHeight;
            lastItem = item;
        }
        // The edited row's gadget now shows a different row, so the edit is completed and
        // forgotten.
        if (m_renamingNode != null && renamingItem != m_renamingNode.ViewItem)
        {
            m_renamingNode.ThrowLabelEditBoxInputComplete();
            m_renamingNode = null;
        }

        // The info panel sits below the last placed row and fills the rest of the visible height,
        // but never shrinks below its MinHeight.
        if (m_infoPanel != null)
        {
            float infoPosition = yPos + (int)Math.Ceiling(QuickAccessMargin.ToPixels(this));
            m_infoPanel.Top = GUIMeasurement.NativePixels(infoPosition);
            float infoHeight = Math.Max(RelativeClipRect.h - infoPosition - 2, m_infoPanel.MinHeight.ToPixels(m_infoPanel));
            m_infoPanel.Height = GUIMeasurement.NativePixels(infoHeight);
            AddChildGadget(m_infoPanel);
        }
        foreach( TextureRef tr in oldIcons )
        {
            tr.Dispose();
        }
    }

    private Colour GetFolderBGColour(ResourceBase _res, ViewItem _item)
    {
        if ((_res is GMFolder) && _item != null && IsNodeExpanded(_item))
        {
            return DefaultFolderIconColour;
        }
        return null;
    }

    /// <summary>
    /// Paints behind each visible row: tint or folder background, quick-access background and
    /// separator, icon colour, selection or search highlight, drop indicator and tree lines; then
    /// the root drop strip.
    /// </summary>
    private void ClientRender(TimeSpan _deltatime, rect _contentArea)
    {
        bool applyQAColours = AssetBrowserModule.Preferences.applyQAColours;
        bool groupColourOverride = AssetBrowserModule.Preferences.groupColourOverride;
        float treeIndent = (float)Math.Ceiling(ChildIndent.ToPixels(this) * TreeScaleFactor);
        float bottomQACells = -1;
        Colour previousBGColour = null;
        int gadgetCount = ChildGadgets.Count;
        for (int i = 0; i < gadgetCount; ++i)
        {
            FAssetTreeNode node = ChildGadgets[i] as FAssetTreeNode;
            if (node == null)
                continue;
            int top = (int)node.RelativeContentRect.top;
            int height = (int)node.RelativeContentRect.h;
            ViewItem vi = node.ViewItem;
            var qaNode = vi.DataObj as QuickAccessNode;
            var resource = vi.ResId;
            Colour bgColour = null;

            if (resource != null)
            {
                // Goal here is for colour of root node to override, unless override is true, otherwise node colout (or child node colour) overrides parent
                if (!(m_nodeColours.TryGetValue(resource, out bgColour)) || groupColourOverride)
                {
                    resource = resource.parent;
                    while (resource != null)
                    {
                        Colour parentColour;
                        if (m_nodeColours.TryGetValue(resource, out parentColour))
                        {
                            bgColour = new Colour(parentColour);
                            bgColour.alphaf *= 0.40F;
                            if (!groupColourOverride)
                            {
                                break;
                            }
                        }
                        resource = resource.parent;
                    }
                }
                // Untinted rows inside a folder, and open folders with children, get the default
                // folder backgrounds.
                if (bgColour == null)
                {
                    if (vi.Parent?.ResId is GMFolder)
                    {
                        bgColour = FolderChildBGColour;

                    }
                    else if ((vi.ResId is GMFolder && vi.HasChildren && IsNodeExpanded(vi)))
                    {
                        bgColour = FolderBGColour;
                    }
                }
            }

            // Draw QA root nodes background
            var useQaBackground = true;
            // Quick-access rows always draw their own background; when striping, every odd row by
            // position (top / height) is drawn black. Example: top 44 and height 22 gives row 2,
            // which keeps the normal colour.
            if (IsQuickAccessKey(vi.Key))
            {
                useQaBackground = applyQAColours;
                Colour qaBackColour = (qaNode == m_quickAccessRoot) ? QuickAccessRootColour : QuickAccessChildColour;
                if (QuickAccessStripedBG && (top / height & 0x01) != 0)
                {
                    qaBackColour = Colour.NOALPHA_Black;
                }
                Scene.DrawQuad(_contentArea.x, top, _contentArea.w, height, qaBackColour);
                bottomQACells = top + height;
            }
            else if (bottomQACells >= 0)
            {
                Scene.DrawLine(_contentArea.x - 1, bottomQACells + 2, _contentArea.w + 2, (bottomQACells + 2), 1, QuickAccessSeparatorColour);
                bottomQACells = -1;
            }

            // Draw standard node colour background if any
            if (bgColour != null && useQaBackground)
            {
                // Adjacent rows with different colours leave a 1 px gap so the two bands stay
                // distinct.
                int blendMod = 0;
                if (previousBGColour != null && previousBGColour.NOALPHA_Value != bgColour.NOALPHA_Value)
                    blendMod = 1;
                // Position mapped here to allow winow layout Top calculations to avoid having to subtract AbsoluteContentRect.y...
                Scene.DrawQuad(_contentArea.x, top + blendMod, _contentArea.w, height - blendMod, bgColour);
            }
            previousBGColour = bgColour;

            // An explicit quick-access icon colour wins; otherwise tinted folders use the opaque
            // tint and other rows use the style colours.
            Colour fieldlColour = qaNode?.IconColour;

            if (fieldlColour == null)
            {
                bool isFolder = vi.IsFolder;

                if (bgColour != null && useQaBackground && isFolder)
                    fieldlColour = new Colour(bgColour.redf, bgColour.greenf, bgColour.bluef, 1f);
                else
                    fieldlColour = isFolder ? (QuickAccessStripedBG ? IconColour : DefaultFolderIconColour) : (node.m_icon.ShowingImage ? Colour.White : IconColour);
            }

            if (node.m_icon.ContentColour.Value != fieldlColour.Value)
            {
                node.m_icon.ContentColour = fieldlColour;
            }
            Colour selectColour = null;
            if (m_searchMatchKeyMap.Contains<object>(vi.Key))
            {
                selectColour = SearchMatchColour;
            }

            // Selection covers the full row; a search match is drawn 1 px shorter at the top.
            bool highlight = m_selectedNodes.Contains(vi.Key);
            // Draw selected node highlight
            if (highlight || (selectColour != null))
            {
                float xHPos = _contentArea.x;
                float highlightTop = top;
                float hightlightWidth = _contentArea.w;
                float highlightHeight = height;
                if (!highlight)
                {
                    highlightTop += 1;
                    highlightHeight -= 1;
                }

                Colour hColour = highlight ? HighlightColour : selectColour;
                Scene.DrawQuad(xHPos, highlightTop, hightlightWidth, highlightHeight, hColour);

            }


            // Draw visual drop indicator
            if (DropTargetNode != null && DropTargetNode.NodeKey == vi.Key)
            {
                if (m_dropLocation == eDropLocation.Into)
                {
                    Scene.DrawQuad(_contentArea.x + 1, top + 1, _contentArea.w - 2, height - 2, new[] { DropTargetColour, InverseDropTarget, InverseDropTarget, DropTargetColour });
                }
                else if (m_dropLocation == eDropLocation.Below)
                {
                    Scene.DrawQuad(_contentArea.x + 1, top + 1, _contentArea.w - 2, height - 2, new[] { InverseDropTarget, InverseDropTarget, DropTargetColour, DropTargetColour });
                }
                else // eDropLocation.Above
                {
                    Scene.DrawQuad(_contentArea.x + 1, top + 1, _contentArea.w - 2, height - 2, new[] { DropTargetColour, DropTargetColour, InverseDropTarget, InverseDropTarget });
                }
            }

            // For each depth from the row's own up to 1, draws that ancestor's vertical line: full
            // height normally, half height at a last child's own level, and nothing at an ancestor
            // level that is a last child; a horizontal stub joins the row to its own line.
            if (DrawTreeLines)
            {
                var line = new PrimitiveBuilder<VertexFormatXYC>(ePrimType.TriList, 100, "FastAssetTree.ClientRender");
                ViewItem parent = vi;
                Colour lineColour = this.NodeLineColour;
                // At least 1 px, scaled by DPI and zoom and floored; halfWidth centres it on the
                // indent column.
                float lineWidth = (float)Math.Floor(Math.Max(1, 2 * DPIPixelToScreenConversion * TreeScaleFactor));
                float halfWidth = (float)Math.Ceiling(lineWidth / 2);


                for (int depth = vi.Depth; depth >= 1; --depth)
                {
                    float xPos = depth * treeIndent - treeIndent * 0.5f;
                    int lineHeight = height;
                    if (parent.LastChild)
                    {
                        if (depth == vi.Depth)
                        {
                            lineHeight = height / 2;
                        }
                        else
                        {
                            lineHeight = 0;
                        }
                    }
                    if (lineHeight > 0)
                    {
                        Scene.DrawQuad(xPos - halfWidth, top, lineWidth, lineHeight, lineColour, line);
                    }

                    if (depth == vi.Depth)
                    {
                        // Always draw horizontal from child node
                        float yPosNode = top + (height / 2);
                        Scene.DrawQuad(xPos - halfWidth, yPosNode - halfWidth, treeIndent * 0.5f, lineWidth, lineColour, line);
                    }
                    parent = parent.Parent;
                }
                line.End(true);
            }
        }
        // While dragging over empty space, the left margin strip is shaded to show a root drop.
        if (RootDropTarget)
        {
            float dropMargin = RootDropMargin;
            Scene.DrawQuad(_contentArea.x, _contentArea.y + Layout.ClipOffsetY, dropMargin, _contentArea.h, new[] { DropTargetColour, InverseDropTarget, InverseDropTarget, DropTargetColour });
        }
    }

    private void DrawLine(PrimitiveBuilder<VertexFormatXYC> _builder, Colour _colour, float x0, float y0, float x1, float y1)
    {
        _builder.AddXYC(x0, y0, _colour);
        _builder.AddXYC(x1, y1, _colour);
    }
}
