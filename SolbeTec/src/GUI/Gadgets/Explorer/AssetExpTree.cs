using System.Collections.Generic;
using System.Linq;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Explorer
{
    public class AssetExpTree : DataTree<AssetTreeNode>
    {
        private List<AssetTreeNode> m_nodes;
        private Dictionary<ListViewItem, AssetTreeNode> m_treeNodeMap;

        // ReSharper disable once ConvertToAutoPropertyWithPrivateSetter
        private GMProject mProject;

        private GMProject Project
        {
            get => mProject;
            set
            {
                // Unhooks the old project before hooking the new one, so a tree never listens to a
                // project it no longer shows and never gets the callback twice.
                if (value != mProject)
                {
                    if (mProject != null)
                        mProject.StopWatchingForChange(Project_IconPathChanged, "iconPath");
                    mProject = value;
                    if (mProject != null)
                        mProject.StartWatchingForChange(Project_IconPathChanged, "iconPath");
                }
            }
        }

        /// <summary>
        /// Any icon path change on the project redraws every row, since a node's icon can fall back
        /// to the project's resource icons.
        /// </summary>
        private void Project_IconPathChanged(object _sender, string _property) => RefreshGadgets();

        public AssetExpTree()
        {
            CreateNodeGadget = _node => new NodeGadget();
            UpdateNodeGadget = (_g, _node) => ((NodeGadget)_g).Update(_node);
            GetNodeChildren = (_node) => _node.Children;

            SortItems = SortFunc;
            FilterFunction = FilterFunc;

            // default settings
            RowHeightDPI = 18.0f;
            ChildIndent = GUIMeasurement.DpiPixels(10.0f);
            DrawTreeLines = false;
            KeyNavigation = false;
            ShowDefaultContextMenuItems = false;
            UseHorizontalScroll = true;
            LeftClickExpand = true;

            // The setter registers the icon path watcher, so the tree must be given to Destroy to
            // drop it again.
            Project = ProjectInfo.Current; // hook ups Project_IconPathChanged
        }

        public override void Destroy()
        {
            base.Destroy();
            // Setting the project to null unhooks the watcher; without it the project would keep
            // calling into a destroyed tree.
            Project = null;
        }

        private string m_searchFilterText;

        public string SearchFilterText
        {
            set
            {
                // Only a real change re-filters; an empty or null text switches filtering off
                // instead of matching everything.
                if (m_searchFilterText != value)
                {
                    m_searchFilterText = value;
                    UpdateFilter(!string.IsNullOrEmpty(m_searchFilterText));
                }
            }
            get => m_searchFilterText;
        }

        /// <summary>
        /// Folders come before other items (false sorts before true), then items sort by name
        /// within each group.
        /// </summary>
        private  IEnumerable<AssetTreeNode> SortFunc(IEnumerable<AssetTreeNode> _in)
        {
            return from _item in _in
            orderby !_item.IsFolder // false goes first
                    , _item.Name
                select _item;
        }

        /// <summary>
        /// Only called while filtering is on, so the search text is never null or empty here;
        /// matching ignores case.
        /// </summary>
        private bool FilterFunc(object userNotesObject, AssetTreeNode _node, ref uint _parentFlags)
        {
            return _node.Name.Contains(m_searchFilterText, System.StringComparison.OrdinalIgnoreCase);
        }

        private class NodeGadget : StackPanel
        {
            public Label mLabel;
            public Image mIcon;

            public NodeGadget()
            {
                StackOrder = eStackOrder.LeftToRight;
                StackFlags = eStackFlags.FullSizeInternalPanel;
                ResizeMode = eStackPanelResizeMode.ResizeWidth;

                mLabel = new Label { StyleName = "resource_label" };

                mIcon = new Image { StyleName = "assetexp_treeicon" };

                AddChildGadget(mIcon);
                AddChildGadget(mLabel);
            }

            public void Update(AssetTreeNode _node)
            {
                mLabel.Caption = _node.Name;
                // A node's own image path takes priority; the resource icon is only the fallback.
                mIcon.FontImagePath = _node.ImagePath ?? _node.Resource.GetResourceIcon();
                // Icons without a font glyph are bitmaps and are stretched to fit with their
                // aspect kept; font icons are just centred.
                if (mIcon.FontIcon == null)
                {
                    mIcon.ImageFlags = eImageFlags.Stretch | eImageFlags.Centre | eImageFlags.KeepAspectRatio;
                }
                else
                {
                    mIcon.ImageFlags = eImageFlags.Centre;
                }
            }
        }

        /// <summary>
        /// Build nodes from an existing list view items
        /// This function is currently being used by AssetResourceTree.cs (Find function)
        /// </summary>
        /// <param name="_items"></param>
        /// <returns>A dictionary of ListViewItem - AssetTreeNode</returns>
        public IDictionary<ListViewItem, AssetTreeNode> BuildNodesFromListView(IList<ListViewItem> _items)
        {
            // Both collections start fresh, so a call replaces the previous tree and map.
            m_nodes = new List<AssetTreeNode>();
            m_treeNodeMap = new Dictionary<ListViewItem, AssetTreeNode>();

            BuildNodesFromListViewItems(_items, null);

            // Turning sorting off keeps the nodes in the list view's order; it stays off for later
            // builds on this tree too.
            SortItems = null; // no sorting

            // this calls the refresheGadgets indirectly 
            // We do not need to call the OToggleGadget on the root prior to calling this function since it will
            // be done within the RefreshGadgets function call.
            SourceList = m_nodes;  // exec inside RefreshGadgets()

            // The map lets a caller find the tree node that belongs to a list item it already
            // holds.
            return m_treeNodeMap;
        }

        /// <summary>
        /// Select & expand the passed tree node item.
        /// This function is currently being used by AssetResourceTree.cs (Find function)
        /// </summary>
        /// <param name="_node">The node to select.</param>
        /// <param name="_expand">Whether the tree should be expanded/collapsed to show the target tree node</param>
        public void SelectNode(AssetTreeNode _node, bool _expand)
        {
            // A null node is ignored, so a missed lookup in the returned map does nothing.
            if (_node == null)
                return;

            if (_expand)
                ExpandNode(_node);

            // expand all the parents for the _node
            for (AssetTreeNode parent = _node.ParentNode; parent != null; parent = parent.ParentNode)
                ExpandNode(parent);

            NodeToSelect = _node;
        }

        // Converts the list view items into asset tree nodes.
        private void BuildNodesFromListViewItems(IList<ListViewItem> _items, AssetTreeNode _parentNode)
        {
            foreach (ListViewItem item in _items)
            {
                AssetTreeNode node = new AssetTreeNode(item);
                // The same list item seen twice keeps only its last node in the map.
                m_treeNodeMap[item] = node;

                if (_parentNode == null)
                    m_nodes.Add(node);
                else
                    _parentNode.AddChildNode(node);

                // Group items are built as branches by recursing into their children under the new
                // node.
                if (item.IsGroup)  // Child node
                    BuildNodesFromListViewItems(item.Children, node);
            }
        }

        public void BuildNodes(ResourceListViewParams _params)
        {
            ResourcesHelper.ResourceFilter resourceFilter = new ResourcesHelper.ResourceFilter(_params);

            // The flat resource list sets the top level; containers are walked below for their
            // children.
            List<ResourceBase> resources = ProjectManager.Current.GetResources(ContainerSorting.None, false).ToList();
            HashSet<ResourceBase> resSet = ResourcesHelper.BuildFilteredResourceSet(resources, resourceFilter.FilterFunc);

            m_nodes = new List<AssetTreeNode>();
            BuildNodes(resources, null, resSet);
            SourceList = m_nodes;
        }

        // Filter nodes based on the source parameter. (Same as building the treeview list states)
        private void BuildNodes(IEnumerable<ResourceBase> _resources, AssetTreeNode _parentNode, HashSet<ResourceBase> _resSet)
        {
            foreach (ResourceBase item in _resources)
            {
                // A resource outside the filtered set is skipped with its whole subtree, so the
                // set has to include the parent folders of any match for those to show.
                if (_resSet.Contains(item))
                {
                    AssetTreeNode node = new AssetTreeNode(item);

                    if (_parentNode == null)
                        m_nodes.Add(node);
                    else
                        _parentNode.AddChildNode(node);

                    // Only containers that actually hold children become folders; an empty
                    // container shows as a plain node.
                    if ((item is IResourceContainer  container) && container.ContainsChildren())
                    {
                        node.IsFolder = true;
                        IEnumerable<ResourceBase> children = container.GetResources(ContainerSorting.None, false);
                        BuildNodes(children, node, _resSet);
                    }
                }
            }
        }
    }
}
