/*
 * Keeps a tree view in step with a list of dope-sheet models, mapping each model's track resource
 * to one tree node and each node to the gadget shown in it. Setting Items or ReadOnly rebuilds the
 * tree, unless a drop is being applied. Rebuild walks the models depth first, reusing, moving or
 * creating nodes, then removes nodes whose resource was not reached. A "Children" change on a
 * model rebuilds only that model's subtree. Drags are vetted in PreNodeTransfer and applied to the
 * models in NodeDropped. After structure or expansion changes, the flattened list of visible
 * models is recomputed and passed to OnChanged listeners.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet;

public class DopeSheetHierarchyPanel : TreeView
{
    private bool m_readOnly;
    /// <summary>
    /// Set while a drop is applied to the models, so the Items setter and model property changes do
    /// not rebuild the tree the tree view has already rearranged.
    /// </summary>
    private bool m_ignoreRebuild;
    private IList<IDopeSheetModel> m_items;

    /// <summary>
    /// Resources reached during the current Rebuild pass; a mapped resource missing from this list
    /// afterwards is stale and its node is removed.
    /// </summary>
    private IList<ResourceBase> m_currentItems;
    /// <summary>
    /// Suppresses the per-node visibility update while ToggleExpandCollapseAll changes many nodes,
    /// so the list is computed once at the end.
    /// </summary>
    private bool m_ignoreExpandCollapse;
    protected bool m_bHideKeyEditors;

    public IDictionary<GMBaseTrack, TreeViewNode> NodeMap => m_nodeMap;

    internal IList<IDopeSheetModel> Items
    {
        get => m_items;
        set
        {
            m_items = value;
            if (!m_ignoreRebuild)
            {
                Rebuild();
            }
        }
    }

    public bool ReadOnly
    {
        get => m_readOnly;
        set
        {
            if (value == m_readOnly) { return; }

            m_readOnly = value;
            if (!m_ignoreRebuild)
            {
                Rebuild();
            }
        }
    }

    /// <summary>
    /// Keyed by track resource rather than by model, so a new model object for the same resource
    /// reuses the existing node.
    /// </summary>
    protected readonly IDictionary<GMBaseTrack, TreeViewNode> m_nodeMap =
        new Dictionary<GMBaseTrack, TreeViewNode>();

    protected readonly IDictionary<TreeViewNode, GUIBase> m_nodeToHierarchyItemMap =
        new Dictionary<TreeViewNode, GUIBase>();

    /// <summary>
    /// Models in display order: each node's model, followed by its children only when that node is
    /// expanded. Replaced rather than cleared on each update.
    /// </summary>
    public List<IDopeSheetModel> VisibleItems = new List<IDopeSheetModel>();

    public WeakEventStruct<DopeSheetHierarchyChanged> OnChanged = new();

    public DopeSheetHierarchyPanel()
    {
        UseRenderTarget = true;
        Type = "dope_sheet_hierarchy_panel";

        Top = new GUIAlignmentInput(1, eGUIAlignmentMode.Pixel, false);
        Left = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel, false);
        Right = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel, false);
        Bottom = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel, false);
        ContentColour = Colour.NOALPHA_Black;
        ShowTreeLines = true;

        StyleName = "dope_sheet_hierarchy";
        AcceptFlowArrowKeys = false;

        RootNode.TreeLineInsetMargin = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel, false);
        RootNode.DefaultInsetMargin = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel, false);

        OnNodeDropped.DoEveryTime(NodeDropped);
    }

    /// <summary>
    /// Calls Expand or Collapse only when the node is not already in that state; a track with no
    /// node is ignored.
    /// </summary>
    internal void ExpandTrackHierarchyItem(GMBaseTrack _track, bool _expand)
    {
        m_nodeMap.TryGetValue(_track, out var node);
        if (node == null) { return; }

        if (_expand && !node.Expanded)
        {
            node.Expand();
        }
        else if (!_expand && node.Expanded)
        {
            node.Collapse();
        }
    }

    /// <summary>
    /// If any top-level node is expanded, every node collapses; otherwise every node expands.
    /// Returns true when it expanded.
    /// </summary>
    public bool ToggleExpandCollapseAll()
    {
        var bAnyExpanded = HasExpandedNodes();

        m_ignoreExpandCollapse = true;

        SetNodesExpand(Nodes, !bAnyExpanded);

        m_ignoreExpandCollapse = false;

        UpdateVisibleItems();

        return !bAnyExpanded;
    }

    /// <summary>
    /// Looks only at top-level nodes, so an expanded child under a collapsed parent does not count.
    /// </summary>
    public bool HasExpandedNodes() => Nodes.Any(i => i.Expanded);

    private void SetNodesExpand(IList<TreeViewNode> _nodes, bool _expand)
    {
        foreach (var node in _nodes)
        {
            node.Expanded = _expand;

            if (node.Nodes.Count != 0)
            {
                SetNodesExpand(node.Nodes, _expand);
            }
        }
    }

    public bool IsTrackExpanded(IDopeSheetModel _track)
    {
        m_nodeMap.TryGetValue(_track.Resource, out var node);
        if (node == null) { return false; }

        return node.Expanded;
    }

    public void ExpandTrack(IDopeSheetModel _track, bool _expand)
    {
        m_nodeMap.TryGetValue(_track.Resource, out var node);
        if (node == null) { return; }
        SetNodeExpand(node, _expand);
    }

    /// <summary>
    /// Expanding also expands every ancestor so the node can be seen; collapsing touches only this
    /// node. Example: expanding a grandchild also expands its parent and the top-level node.
    /// </summary>
    private void SetNodeExpand(TreeViewNode _node, bool _expand)
    {
        _node.Expanded = _expand;

        if (_expand && _node.ParentNode != null)
        {
            SetNodeExpand(_node.ParentNode, _expand);
        }
    }

    public void ScrollToTrack(IDopeSheetModel _track)
    {
        m_nodeMap.TryGetValue(_track.Resource, out var node);
        if (node != null)
        {
            ScrollToNode(node);
        }
    }

    public virtual void ShowContextMenu(GUIBase _selectedHierarchyNode)
    {
        ContextMenu?.ActivateMenuAtMousePos(this, false);
    }

    public void ShowItemInHierarchy(GMBaseTrack _res)
    {
        if (!m_nodeMap.TryGetValue(_res, out var node)) { return; }
        SelectNode(node, true, true, false);
    }

    /// <summary>
    /// Tracks with no node are ignored; a false _select removes the node from the selection
    /// instead.
    /// </summary>
    public void SelectNode(GMBaseTrack _model, bool _select, bool _additive)
    {
        if (!m_nodeMap.TryGetValue(_model, out var node)) { return; }

        if (_select)
        {
            SelectNode(node, false, false, _additive);
        }
        else
        {
            RemoveSelectedNode(node);
        }
    }

    /// <summary>
    /// Applies a finished drop to the models. Three cases: moved to the root from another parent
    /// (SetParent, if the model allows root), moved into a different model (AcceptChild, if
    /// accepted), or kept under the same parent (MoveItem).
    /// </summary>
    private void NodeDropped(TreeViewNode _gadgetdropped, TreeViewNode _oldparent, TreeViewNode _newparent, int _newindex)
    {
        if (ReadOnly) { return; }
        m_ignoreRebuild = true;

        var srcmodel = (IDopeSheetModel)_gadgetdropped.Tag;
        var dstmodel = _newparent.Tag as IDopeSheetModel;

        var track = dstmodel?.Resource;

        var moveIndex = _newindex;
        if (track != null)
        {
            // For a model destination, the node index is converted by that track's adapter into
            // the index the track uses; for a root destination the node index is used as is.
            moveIndex = track.adapter<GMTrackAdapter>().nodeToTrackIndex(_newindex);
        }

        if (dstmodel == null && _oldparent != _newparent)
        {
            if (srcmodel.AllowReorderToRoot)
            {
                srcmodel.SetParent(null, _newindex);
            }
        }
        else
        {
            if (dstmodel != null && _oldparent != _newparent)
            {
                if (dstmodel.WillAcceptAsChild(srcmodel))
                {
                    dstmodel.AcceptChild(srcmodel, moveIndex);
                }
            }
            else
            {
                // Same parent, including root to root: the model is reordered in place.
                srcmodel.MoveItem(moveIndex);
            }
        }

        UpdateVisibleItems();

        m_ignoreRebuild = false;
    }

    /// <summary>
    /// The transfer only goes ahead by calling the base; each early return leaves it undone. It
    /// needs an editable panel, a destination, a reorderable source, root permission when the
    /// destination is the root, and a destination that is the root, accepts the child, or shares a
    /// parent type with the source.
    /// </summary>
    protected override void PreNodeTransfer(TreeViewNode _transferNode, TreeViewNode _destNode, Action _nodeTransferOp)
    {
        if (ReadOnly) { return; }
        if (_destNode == null) { return; }

        var srcmodel = (IDopeSheetModel)_transferNode.Tag;
        var dstmodel = _destNode.Tag as IDopeSheetModel;

        if (!srcmodel.AllowReorder) { return; }
        if ((dstmodel == null) && !srcmodel.AllowReorderToRoot) { return; }

        if (dstmodel == null || dstmodel.WillAcceptAsChild(srcmodel) || CanReorderWithinParentType(srcmodel, dstmodel))
        {
            base.PreNodeTransfer(_transferNode, _destNode, _nodeTransferOp);
        }
    }

    /// <summary>
    /// Example: two tracks whose parents have the same resourceType may be reordered next to each
    /// other even though the destination does not accept children.
    /// </summary>
    private bool CanReorderWithinParentType(IDopeSheetModel src, IDopeSheetModel dst)
    {
        if (!src.AllowReorderWithinParentType || !dst.AllowReorderWithinParentType) { return false; }

        // A top-level model has no Parent, so there is no parent type to compare.
        if (dst.Parent == null || src.Parent == null) { return false; }

        var dstParent = dst.Parent.Resource;
        var srcParent = src.Parent.Resource;

        if (dstParent.resourceType != srcParent.resourceType) { return false; }

        return true;
    }

    /// <summary>
    /// Does nothing when the state is unchanged; otherwise walks every model recursively, and only
    /// SequenceTrackModel gadgets have key editors to toggle.
    /// </summary>
    public void HideKeyEditors(bool _bHide = true)
    {
        if (m_bHideKeyEditors == _bHide) { return; }

        m_bHideKeyEditors = _bHide;

        for (var i = 0; i < m_items.Count; ++i)
        {
            HideKeyEditors(m_items[i], _bHide);
        }
    }

    private void HideKeyEditors(IDopeSheetModel _node, bool _bHide)
    {
        (_node as SequenceTrackModel)?.HierarchyGadget?.HideKeyEditor(_bHide);

        if (_node.HasChildren)
        {
            foreach (var child in _node.Children)
            {
                HideKeyEditors(child, _bHide);
            }
        }
    }

    /// <summary>
    /// With null Items, every node is removed and listeners get an empty list. With no _root, all
    /// models are walked from the root; with a _root, only that subtree is walked and it keeps its
    /// place among its siblings.
    /// </summary>
    private void Rebuild(IDopeSheetModel _root = null)
    {
        RequireRender = true;

        m_currentItems = new List<ResourceBase>();

        TreeViewNode parent = null;
        if (m_items == null)
        {
            foreach (var pair in m_nodeMap.ToList())
            {
                RemoveModel(pair.Key, pair.Value);
            }

            VisibleItems = new List<IDopeSheetModel>();

            m_nodeToHierarchyItemMap.Clear();

            OnChanged.Throw(VisibleItems);

            return;
        }

        if (_root == null)
        {
            for (var i = 0; i < m_items.Count; ++i)
            {
                AddChildNodes(m_items[i], RootNode, i);
            }
        }
        else
        {
            // Falls back to the root when the model is top level or its parent has no node.
            if (_root.Parent == null || !m_nodeMap.TryGetValue(_root.Parent.Resource, out var parentNode))
            {
                parentNode = RootNode;
            }

            // The rebuilt model must already have a node, or the dictionary indexer throws
            // KeyNotFoundException.
            parent = m_nodeMap[_root.Resource];
            // The node's current position is passed on so AddChildNodes leaves it where it is.
            var index = parentNode.Nodes.IndexOf(parent);

            AddChildNodes(_root, parentNode, index);
        }

        // Iterates a copy because RemoveModel removes entries from m_nodeMap.
        foreach (var pair in m_nodeMap.ToList())
        {
            if (!m_currentItems.Contains(pair.Key))
            {
                var node = pair.Value;
                // In a partial rebuild, unvisited nodes elsewhere are not stale, so only those
                // found under the rebuilt node are removed.
                if (parent == null || FindNode(parent, _childNode => _childNode == node) != null)
                {
                    RemoveModel(pair.Key, pair.Value);
                }
            }
        }

        UpdateVisibleItems();
    }

    /// <summary>
    /// Removes children first, depth first, then drops this node from both maps and the tree and
    /// unsubscribes from its model. The child list is copied because removal changes it.
    /// </summary>
    private void RemoveModel(GMBaseTrack key, TreeViewNode value)
    {
        foreach (var child in value.Nodes.ToList())
        {
            RemoveModel(((IDopeSheetModel)child.Tag).Resource, child);
        }

        m_nodeToHierarchyItemMap.Remove(value);
        RemoveNode(value);
        m_nodeMap.Remove(key);
        ((IDopeSheetModel)value.Tag).PropertyChanged.Remove(ModelPropertyChanged);
    }

    private void UpdateVisibleItems()
    {
        VisibleItems = new List<IDopeSheetModel>();

        RecurseVisibility(Nodes);

        if (OnChanged.HasListeners)
        {
            OnChanged.Throw(VisibleItems);
        }

        DirtyLayout();
    }

    protected virtual GUIBase CreateHierarchyItem(IDopeSheetModel _node)
    {
        return _node.CreateHierarchyGadget();
    }

    /// <summary>
    /// Records the gadget against its node so GetHierarchyItemFromNode and the context menu can
    /// find it.
    /// </summary>
    protected virtual TreeViewNode CreateTreeViewNode(IDopeSheetModel _node, TreeViewNode _parent, int _index)
    {
        var newNode = CreateHierarchyItem(_node);
        var treeNode = AddNode(newNode, _parent, _index);

        m_nodeToHierarchyItemMap.Add(treeNode, newNode);

        return treeNode;
    }

    protected GUIBase GetHierarchyItemFromNode(TreeViewNode _node)
    {
        if (_node == null)
        {
            return null;
        }

        return !m_nodeToHierarchyItemMap.ContainsKey(_node) ? null : m_nodeToHierarchyItemMap[_node];
    }

    /// <summary>
    /// Reuses an existing node for the resource, moving it if its parent or position differs, or
    /// creates and wires a new one; then recurses into children.
    /// </summary>
    private void AddChildNodes(IDopeSheetModel _node, TreeViewNode _parent, int _index)
    {
        TreeViewNode treeNode;

        // ReadOnly is pushed to each model on every pass, for new and reused nodes alike.
        _node.IsReadOnly = ReadOnly;

        if (!m_nodeMap.TryGetValue(_node.Resource, out treeNode))
        {
            treeNode = CreateTreeViewNode(_node, _parent, _index);

            treeNode.HandleMouseEvents = !ReadOnly;
            treeNode.AllowDrag = !ReadOnly && _node.AllowReorder;
            // Mouse handling and dragging are refreshed on every pass below, so a ReadOnly change
            // also reaches reused nodes.
            treeNode.AddDraggedNodesAsSibling = _node.AllowChildren || _node.AllowReorderWithinParentType;
            treeNode.CanDropInto = _node.AllowChildren;

            var parentModel = _parent.Tag as IDopeSheetModel;
            // Children of a model that does not allow children cannot take drops above or below
            // them.
            if (parentModel != null && !parentModel.AllowChildren)
            {
                treeNode.CanDropAbove = treeNode.CanDropBelow = false;
            }

            treeNode.NodePanel.StyleName = "dope_sheet_hierarchy_node_panel";
            treeNode.NodePanel.Height = new GUIAlignmentInput(_node.TrackHeight);
            treeNode.Tag = _node;

            // Handlers are registered once, at creation, since the node is reused by later
            // rebuilds.
            treeNode.OnIsPickWhipTarget.DoEveryTime(_node.IsPickWhipTarget);
            treeNode.OnPickWhipDropped.DoEveryTime(_node.PickWhipDropped);
            treeNode.OnExpand.DoEveryTime(NodeExpandedOrCollapsed);
            treeNode.OnCollapse.DoEveryTime(NodeExpandedOrCollapsed);
            treeNode.OnMouseUp.DoEveryTime(
                (_mx, _my, _b) =>
                    {
                        if (ReadOnly) { return; }

                        // Only a right-button release opens the context menu.
                        if ((treeNode.SysFlags & eSystemFlags.Mouse_Right) == eSystemFlags.Mouse_Right)
                        {
                            m_nodeToHierarchyItemMap.TryGetValue(treeNode, out var selectedGadget);

                            ShowContextMenu(selectedGadget);
                        }
                    }
            );
            treeNode.OnWillAcceptDragGadget.DoEveryTime(
                (_gadgets, _mx, _my) => TestTreeNodeDragGadget(_node, _gadgets, _mx, _my));

            _node.PropertyChanged.DoEveryTime(ModelPropertyChanged);

            m_nodeMap.Add(_node.Resource, treeNode);
        }
        else if (treeNode.ParentNode != _parent)
        {
            MoveNode(treeNode, _parent ?? RootNode, _index);
        }
        else if (treeNode.ParentNode.Nodes.IndexOf(treeNode) != _index)
        {
            MoveNode(treeNode, treeNode.ParentNode, _index);
        }

        treeNode.HandleMouseEvents = !ReadOnly;
        treeNode.AllowDrag = !ReadOnly && _node.AllowReorder;

        m_currentItems.Add(_node.Resource);

        if (_node.HasChildren)
        {
            // The index counts only non-creation children, so creation tracks get no node and take
            // no slot.
            var i = 0;
            foreach (var child in _node.Children)
            {
                if (!child.IsCreationTrack)
                {
                    AddChildNodes(child, treeNode, i++);
                }
            }
        }
    }

    /// <summary>
    /// Gadgets tagged with a resource are skipped; the first one tagged with a model decides, by
    /// whether this node allows children. With none, the drag is refused.
    /// </summary>
    protected virtual bool TestTreeNodeDragGadget(IDopeSheetModel _node, List<GUIBase> _gadgets, float _mx, float _my)
    {
        if (ReadOnly) { return false; }

        if (_gadgets == null) { return false; }

        foreach (var gadget in _gadgets)
        {
            if (gadget.Tag is ResourceBase)
                continue;

            if (gadget.Tag is IDopeSheetModel)
            {
                return _node.AllowChildren;
            }
        }

        return false;
    }

    /// <summary>
    /// Ignored while a drop is applied. "Children" rebuilds the sender's subtree; "TrackHeight"
    /// resizes its node panel.
    /// </summary>
    private void ModelPropertyChanged(object _sender, PropertyChangedEventArgs _e)
    {
        if (m_ignoreRebuild) { return; }

        if (_e.PropertyName == "Children")
        {
            var parent = (IDopeSheetModel)_sender;
            Rebuild(parent);
        }
        else if (_e.PropertyName == "TrackHeight")
        {
            if (m_nodeMap.TryGetValue(((IDopeSheetModel)_sender).Resource, out var node))
            {
                var height = ((IDopeSheetModel)_sender).TrackHeight;
                node.NodePanel.Height = new GUIAlignmentInput(height);
            }
        }
    }

    /// <summary>
    /// Skipped during ToggleExpandCollapseAll, which updates once itself.
    /// </summary>
    private void NodeExpandedOrCollapsed(TreeViewNode _self)
    {
        if (m_ignoreExpandCollapse) { return; }

        UpdateVisibleItems();
    }

    /// <summary>
    /// Depth first, so a parent precedes its children, matching the tree's top-to-bottom order.
    /// </summary>
    private void RecurseVisibility(IEnumerable<TreeViewNode> _nodes)
    {
        foreach (var treeViewNode in _nodes)
        {
            var model = (IDopeSheetModel)treeViewNode.Tag;
            VisibleItems.Add(model);

            if (treeViewNode.Expanded)
            {
                RecurseVisibility(treeViewNode.Nodes);
            }
        }
    }

    /// <summary>
    /// Unsubscribes from every mapped model before the base teardown.
    /// </summary>
    public override void Destroy()
    {
        foreach (var pair in m_nodeMap)
        {
            ((IDopeSheetModel)pair.Value.Tag).PropertyChanged.Remove(ModelPropertyChanged);
        }

        base.Destroy();
    }
}
