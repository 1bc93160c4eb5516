/*
 * Shows a tree of nodes in a scroll panel. The tree is built from TreeViewNode gadgets under a
 * root node whose own row is hidden, and each node stacks its row above an indented panel of child
 * nodes, so depth shows as nested insets. Adding, moving and removing nodes go through TreeView,
 * which calls TreeViewNode.AddNode and RemoveNode and then marks the layout dirty. The selection
 * is the tree's m_selected list, mirrored in each node's flag through SetSelected; a row click
 * finds its tree by walking ParentNode up to the root. For drag and drop, OnDragOver records the
 * row under the mouse and its Y, and OnGadgetDropped uses GetDropLocation and
 * FindDroppedGadgetParentAndIndex to choose a parent and index, then moves nodes through
 * ReceiveDroppedGadgets, PreNodeTransfer and MoveNode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Layout;

namespace SolbeTec.GUI.Gadgets
{
    //---------------------------------------------------------------------------
    /// <summary>
    /// A scrolling tree of nodes under a hidden root. Clicking a node selects it (with Control,
    /// adds it to the selection when MultiSelect is on); clicking its expand button or double
    /// clicking it (with ExpandOnDoubleClick) shows or hides its children.
    /// </summary>
    public class TreeView : ScrollPanel
    //---------------------------------------------------------------------------
    {
        public WeakEventStruct<NodeSelectedCallback> OnNodeSelected = new WeakEventStruct<NodeSelectedCallback>();
        public WeakEventStruct<NodeSelectedCallback> OnNodeSelectedFlowAccept = new WeakEventStruct<NodeSelectedCallback>();
        public WeakEventStruct<NodesSelectedCallback> OnSelectedNodesChanged = new WeakEventStruct<NodesSelectedCallback>();
        public WeakEventStruct<NodeDroppedCallback> OnNodeDropped = new WeakEventStruct<NodeDroppedCallback>();
        public WeakEventStruct<NodeReceivedDroppedCallback> OnNodeDropCompleted = new WeakEventStruct<NodeReceivedDroppedCallback>();

        /// <summary>
        /// Nodes in the order they were selected; the last one is SelectedNode. Callers of
        /// SelectedNodes get this live list, not a copy.
        /// </summary>
        private readonly List<TreeViewNode> m_selected = new List<TreeViewNode>();

        public TreeViewNode RootNode { get; private set; }
        public bool MultiSelect { get; set; }
        public bool StartExpanded { get; set; }
        public bool AcceptDraggedNodes { get; set; } = true;
        public bool ClearSelectionOnEmptyClick { get; set; } = true;
        public bool ShowTreeLines { get; set; }
        public bool HideTreeLinesAtRoot { get; set; }
        public float TreeNodeScale { get; set; } = 1.0f;
        public string NodeStyleName { get; set; } = "treeViewNode";
        /// <summary>Whether the arrow keys on a node expand (Right) and collapse (Left) it.</summary>
        public bool AcceptFlowArrowKeys { get; set; } = true;

        /// <summary>Whether the root node's own row shows above the top-level nodes (hidden by default).</summary>
        public bool ShowRootNode
        {
            // The root's row is disabled in SetRootOf, so this reads false until it is set.
            get { return !RootNode.NodeRow.RequestDisabled; }
            set { RootNode.NodeRow.RequestDisabled = !value; }
        }
        /// <summary>The node under the mouse while gadgets are dragged over the tree, else null.</summary>
        public TreeViewNode DropTargetNode { get; protected set; }
        public Colour DropTargetColour { get; set; } = new Colour(64, 128, 255, 64);
        public Colour InverseDropTarget { get; set; } = new Colour(64, 128, 255, 255);
        /// <summary>Thrown for each dropped gadget that is not a node, with where it would go.</summary>
        public WeakEventStruct<Action<GUIBase, TreeViewNode, int>> OnReceiveDroppedGadget = new WeakEventStruct<Action<GUIBase, TreeViewNode, int>>();
        /// <summary>
        /// Mouse Y on the desktop from the last OnDragOver, which GetDropLocation compares with the
        /// row bounds when the gadget is dropped.
        /// </summary>
        private float m_dragMouseY;

        //---------------------------------------------------------------------------
        public TreeView()
            : base("tree_view")
        {
            // The root must be expanded, or IsNodeShown would count every top-level node as hidden
            // and their panels would stay disabled.
            RootNode = new TreeViewNode("tree_root", "");
            RootNode.HideExpandCollapse = true;
            RootNode.SetRootOf(this);
            RootNode.Expanded = true;
            RootNode.Left = GUIMeasurement.ZeroNativePixels;
            RootNode.Top = GUIMeasurement.ZeroNativePixels;
            RootNode.Right = GUIMeasurement.ZeroNativePixels;
            // This reaches the AddChildGadget override below, which passes RootNode to the base
            // instead of nesting it under itself.
            AddChildGadget(RootNode);
            OnMouseDown.DoEveryTime((_x, _y, _b) =>
            {
                // Applies to presses that reach the tree's own handler; a press on a row selects
                // through RowMouseDown.
                if (ClearSelectionOnEmptyClick)
                    ClearSelectedNodes();
            });
            // Whether anything may be dragged in depends only on AcceptDraggedNodes; which node it
            // lands on is decided at drop time.
            OnWillAcceptDragGadget.DoEveryTime((_g, _x, _y) => AcceptDraggedNodes);
            OnDragOver.DoEveryTime((_g, _x, _y) =>
            {
                // the window manager's position is relative to the tree; the rows' rects are on the desktop
                float x = _x - RelativeContentRect.x + AbsoluteContentRect.x, y = m_dragMouseY = _y - RelativeContentRect.y + AbsoluteContentRect.y;
                TreeViewNode over = null;
                // VisitNodes goes parents first, so when more than one shown row contains the
                // point, the one visited last wins; rows inside collapsed branches are skipped.
                VisitNodes(RootNode, _n => { if (_n != RootNode && IsNodeShown(_n) && _n.NodeRow?.AbsoluteContentRect?.Contains(x, y) == true) over = _n; });
                DropTargetNode = over;
                RequireRender = true;
            });
            OnDragLeave.DoEveryTime((_g, _x, _y) => { DropTargetNode = null; RequireRender = true; });
            OnGadgetDropped.DoEveryTime((_g, _x, _y) =>
            {
                // The target is read and then cleared first, so the drop highlight is gone
                // whatever happens next.
                TreeViewNode target = DropTargetNode;
                DropTargetNode = null;
                TreeViewNode preceding = null, succeeding = null;
                if (target != null)
                {
                    var siblings = (target.ParentNode ?? RootNode).Nodes;
                    // Example: a target at index 0 of three siblings gets no preceding node and
                    // siblings[1] as succeeding; a target missing from the list gives -1 and
                    // leaves both null.
                    int at = siblings.IndexOf(target);
                    preceding = at > 0 ? siblings[at - 1] : null;
                    succeeding = at >= 0 && at + 1 < siblings.Count ? siblings[at + 1] : null;
                }
                // The place is worked out from the first dropped gadget only, and every gadget
                // goes to that same parent and index.
                FindDroppedGadgetParentAndIndex(_g.FirstOrDefault(), target, preceding, succeeding, out TreeViewNode parent, out int index);
                if (parent == null)
                    return;
                // Gadgets that are not nodes are not added to the tree; listeners of
                // OnReceiveDroppedGadget decide what to do with them.
                foreach (var gadget in _g.Where(_d => !(_d is TreeViewNode)))
                    OnReceiveDroppedGadget.Throw(gadget, parent, index);
                var nodes = _g.OfType<TreeViewNode>().ToList<GUIBase>();
                if (nodes.Count > 0)
                    ReceiveDroppedGadgets(nodes, parent, (ref TreeViewNode _p, ref int _i, TreeViewNode _t) => { _i = index; });
                RequireRender = true;
            });
        }

        private static bool IsNodeShown(TreeViewNode _node)
        {
            // A node counts as shown only if every ancestor is expanded; the node's own Expanded
            // state does not matter.
            for (var p = _node.ParentNode; p != null; p = p.ParentNode)
            {
                if (!p.Expanded)
                    return false;
            }
            return true;
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Where a drop on _node goes, from the last drag position over its row: the top quarter
        /// is above it, the bottom quarter below it, the rest into it (as each is allowed).
        /// </summary>
        public void GetDropLocation(TreeViewNode _node, out bool _added, out bool _above, out bool _below)
        {
            _added = _above = _below = false;
            // A node without a row, or whose row has no rect, leaves all three outputs false.
            rect r = _node?.NodeRow?.AbsoluteContentRect;
            if (r == null)
                return;
            // Example: a row from 100 to 120 gives a quarter of 5, so Y 103 is above, Y 117 below,
            // and Y 110 into the node; if the node refuses drops into it, Y 110 falls back to
            // below.
            float quarter = r.h * 0.25f;
            if (_node.CanDropAbove && m_dragMouseY < r.top + quarter)
                _above = true;
            else if (_node.CanDropBelow && m_dragMouseY > r.bottom - quarter)
                _below = true;
            else if (_node.CanDropInto)
                _added = true;
            else if (_node.CanDropBelow)
                _below = true;
        }

        #region Nodes
        //---------------------------------------------------------------------------
        public List<TreeViewNode> Nodes => RootNode.Nodes;
        public List<TreeViewNode> SelectedNodes => m_selected;

        /// <summary>Setting it selects that node alone and throws no events: its callers throw OnSelectedNodesChanged themselves.</summary>
        public TreeViewNode SelectedNode
        {
            // The most recently selected node, or null when nothing is selected.
            get { return m_selected.Count > 0 ? m_selected[m_selected.Count - 1] : null; }
            // Null clears the selection.
            set { SelectNode(value, true, false); }
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Adds _node under _parent (the root when null), at _index (the end when -1).
        /// </summary>
        public TreeViewNode AddNode(TreeViewNode _node, TreeViewNode _parent = null, int _index = -1)
        {
            AddNode_Internal(_node, _parent, _index);
            return _node;
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Adds a plain node holding _content under _parent (the root when null).
        /// </summary>
        public TreeViewNode AddNode(GUIBase _content, TreeViewNode _parent = null, int _index = -1)
        {
            // The new node uses the default node type and panel style, not NodeStyleName.
            return AddNode(new TreeViewNode(_content, "treeViewNode", "treeviewnode_panel"), _parent, _index);
        }

        //---------------------------------------------------------------------------
        protected void AddNode_Internal(TreeViewNode _node, TreeViewNode _parent, int _index = -1)
        {
            (_parent ?? RootNode).AddNode(_node, _index);
            // StartExpanded opens each node as it is added, not nodes that are already in the
            // tree.
            if (StartExpanded)
                _node.Expanded = true;
            RequestUpdateTreeLayout();
        }

        //---------------------------------------------------------------------------
        public void RemoveNode(TreeViewNode _node)
        {
            if (_node == null)
                return;
            // The node and every node below it leave the selection before removal, without
            // throwing OnSelectedNodesChanged.
            VisitNodes(_node, _n => m_selected.Remove(_n));
            // A node with no parent, such as the root, is not detached; the default RemoveNode
            // also destroys the node.
            _node.ParentNode?.RemoveNode(_node);
            RequestUpdateTreeLayout();
        }

        //---------------------------------------------------------------------------
        public void RemoveAllNodes()
        {
            m_selected.Clear();
            RootNode.RemoveAllNodes(true);
            RequestUpdateTreeLayout();
        }

        //---------------------------------------------------------------------------
        public void MoveNode(TreeViewNode _node, TreeViewNode _newParent, int _index)
        {
            // Only moving a node into itself is refused here; drops check the deeper cases with
            // IsValidDropTarget before calling this.
            if (_node == null || _node == _newParent)
                return;
            // The node is detached without being destroyed, so it can be added again at once; a
            // null parent means the root.
            _node.ParentNode?.RemoveNode(_node, false);
            (_newParent ?? RootNode).AddNode(_node, _index);
            RequestUpdateTreeLayout();
        }

        //---------------------------------------------------------------------------
        /// <summary>Moves _node _direction places among its siblings (negative: up), within their bounds.</summary>
        public void ShiftNode(TreeViewNode _node, int _direction)
        {
            var parent = _node?.ParentNode;
            if (parent == null)
                return;
            // The index is kept inside the sibling list. Example: with [A, B, C], shifting A by +1
            // gives 1; A is taken out, leaving [B, C], and put in at 1, giving [B, A, C]. Shifting
            // A by -1 clamps to 0 and leaves it where it is.
            int index = Math.Clamp(parent.Nodes.IndexOf(_node) + _direction, 0, parent.Nodes.Count - 1);
            MoveNode(_node, parent, index);
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Set after nodes were moved in the Nodes lists themselves: each node's panel is made to
        /// show its Nodes again, in their order.
        /// </summary>
        protected bool m_updateNodes
        {
            // Reading it always gives false, and assigning false does nothing; only assigning true
            // rebuilds the panels.
            get => false;
            set
            {
                if (!value)
                    return;
                VisitNodes(RootNode, _n =>
                {
                    // Child nodes shown in a panel but no longer in that node's Nodes are taken
                    // off first; the list is copied because removal changes ChildGadgets.
                    foreach (var shown in _n.NodePanel.ChildGadgets.OfType<TreeViewNode>().Where(_c => !_n.Nodes.Contains(_c)).ToList())
                        _n.NodePanel.RemoveGadget(shown);
                    for (int i = 0; i < _n.Nodes.Count; i++)
                    {
                        // Parent links are set again from the lists, since the lists were changed
                        // directly.
                        _n.Nodes[i].ParentNode = _n;
                        // Only nodes not already at position i in the panel are added at i.
                        if (_n.NodePanel.ChildGadgets.IndexOf(_n.Nodes[i]) != i)
                            _n.NodePanel.AddChildGadget(_n.Nodes[i], i);
                    }
                });
                RequestUpdateTreeLayout();
            }
        }

        /// <summary>Whether the gadgets dragged over the tree now may be dropped, as last worked out.</summary>
        protected bool m_CanAcceptCurrentGadgets;

        //---------------------------------------------------------------------------
        public bool NodeExists(TreeViewNode _node, TreeViewNode _from = null)
        {
            // Finds nodes only at or below _from, the root by default; the root itself never
            // matches.
            return FindNode(_n => _n == _node, _from) != null;
        }

        //---------------------------------------------------------------------------
        public TreeViewNode FindNode(TreeViewNode _from, Func<TreeViewNode, bool> _match) => FindNode(_match, _from);

        public TreeViewNode FindNode(Func<TreeViewNode, bool> _match, TreeViewNode _from = null)
        {
            TreeViewNode found = null;
            VisitNodes(_from ?? RootNode, _n =>
            {
                // After the first match, _match is no longer called, but the visit still runs to
                // the end; the result is the first match in parent-first order.
                if (found == null && _n != RootNode && _match(_n))
                    found = _n;
            });
            return found;
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Calls _visit for _node and every node below it, parents before children.
        /// </summary>
        public static void VisitNodes(TreeViewNode _node, Action<TreeViewNode> _visit)
        {
            if (_node == null)
                return;
            _visit(_node);
            // The children are copied after _visit runs on the node, so _visit may change that
            // node's own Nodes list and the loop walks the changed list.
            foreach (var child in _node.Nodes.ToList())
                VisitNodes(child, _visit);
        }

        //---------------------------------------------------------------------------
        public void RequestUpdateTreeLayout()
        {
            // Both the root and the scroll panel are marked dirty so their sizes are worked out
            // again.
            RootNode.DirtyLayout();
            DirtyLayout();
            RequireRender = true;
        }

        //---------------------------------------------------------------------------
        public void ScrollToNode(TreeViewNode _node)
        {
            if (_node == null)
                return;
            // Every ancestor, the root included, is opened first so the node is laid out and
            // visible before scrolling.
            for (var p = _node.ParentNode; p != null; p = p.ParentNode)
                p.Expanded = true;
            ScrollIntoView(_node);
        }
        #endregion

        #region Selection
        //---------------------------------------------------------------------------
        /// <summary>
        /// Selects _node; unless _clearSelection is false the other nodes are unselected first.
        /// With _throwEvents, OnNodeSelected and OnSelectedNodesChanged are thrown.
        /// </summary>
        public void SelectNode(TreeViewNode _node, bool _clearSelection = true, bool _throwEvents = true, bool _scrollTo = false)
        {
            // A node that cannot be selected leaves the selection unchanged, even when
            // _clearSelection is true.
            if (_node != null && !_node.Selectable)
                return;
            if (_clearSelection)
            {
                // Unselected nodes get their flag cleared so their rows redraw.
                foreach (var n in m_selected)
                    n.SetSelected(false);
                m_selected.Clear();
            }
            // A node that is already selected is not added twice. A null _node with
            // _clearSelection just empties the selection.
            if (_node != null && !m_selected.Contains(_node))
            {
                m_selected.Add(_node);
                _node.SetSelected(true);
            }
            // Scrolling with a null node does nothing, because ScrollToNode returns early.
            if (_scrollTo)
                ScrollToNode(_node);
            RequireRender = true;
            if (_throwEvents)
            {
                // OnNodeSelected is not thrown for null, but OnSelectedNodesChanged always is,
                // with a copy of the list so listeners cannot change m_selected.
                if (_node != null)
                    OnNodeSelected.Throw(_node);
                OnSelectedNodesChanged.Throw(m_selected.ToList());
            }
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Selection from a click: Control toggles the node in a multi-selection.
        /// </summary>
        public void SelectNode(TreeViewNode _node, eMouseButtons _buttons)
        {
            // Control only adds to the selection when MultiSelect is on; otherwise a Control-click
            // selects the node alone.
            if (MultiSelect && _buttons.HasFlag(eMouseButtons.ControlMod))
            {
                // Control-clicking a selected node unselects it and throws only
                // OnSelectedNodesChanged.
                if (m_selected.Contains(_node))
                {
                    m_selected.Remove(_node);
                    _node.SetSelected(false);
                    OnSelectedNodesChanged.Throw(m_selected.ToList());
                    return;
                }
                // Adds the node without clearing the others and throws both events.
                SelectNode(_node, false);
                return;
            }
            SelectNode(_node, true);
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Takes _node out of the selection, leaving the other selected nodes.
        /// </summary>
        public void RemoveSelectedNode(TreeViewNode _node)
        {
            // A node that was not selected throws nothing.
            if (_node == null || !m_selected.Remove(_node))
                return;
            _node.SetSelected(false);
            RequireRender = true;
            OnSelectedNodesChanged.Throw(m_selected.ToList());
        }

        //---------------------------------------------------------------------------
        public void ClearSelectedNodes()
        {
            // An empty selection throws nothing, so repeated clears send a single event.
            if (m_selected.Count == 0)
                return;
            foreach (var n in m_selected)
                n.SetSelected(false);
            m_selected.Clear();
            RequireRender = true;
            OnSelectedNodesChanged.Throw(m_selected.ToList());
        }
        #endregion

        #region Dropping
        //---------------------------------------------------------------------------
        protected virtual bool NodeWillAcceptDragGadget(TreeViewNode _node, List<GUIBase> _gadgets)
        {
            // Gadgets that are not nodes never block a drop; each dragged node must not be the
            // target or one of its ancestors.
            return AcceptDraggedNodes && _node != null && _node.CanDropInto && _gadgets.All(_g => !(_g is TreeViewNode n) || IsValidDropTarget(n, _node));
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Where a gadget dropped on _dropTargetNode (null: below the last node) goes, from the last
        /// drag position; _preceeding and _succeeding are the target's siblings. A null _parent refuses it.
        /// </summary>
        protected virtual void FindDroppedGadgetParentAndIndex(GUIBase _dropped, TreeViewNode _dropTargetNode, TreeViewNode _preceeding, TreeViewNode _succeeding, out TreeViewNode _parent, out int _index)
        {
            // Without a target the drop goes to the end of the root's nodes.
            _parent = RootNode;
            _index = RootNode.Nodes.Count;
            if (_dropTargetNode == null)
                return;
            GetDropLocation(_dropTargetNode, out bool added, out bool above, out bool below);
            // Example: dropped below the third of four siblings (index 2), the parent is the
            // target's parent and the index is 3; dropped into it, the index is the target's child
            // count, so it lands last.
            _parent = added ? _dropTargetNode : (_dropTargetNode.ParentNode ?? RootNode);
            // If GetDropLocation returned nothing at all, the index is the target's own, the same
            // as above.
            _index = added ? _dropTargetNode.Nodes.Count : _parent.Nodes.IndexOf(_dropTargetNode) + (below ? 1 : 0);
        }

        //---------------------------------------------------------------------------
        /// <summary>Files dropped from the desktop onto _targetNode (null: the tree itself).</summary>
        protected virtual void ReceiveDroppedFiles(IReadOnlyList<string> _fileNames, TreeViewNode _targetNode)
        {
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// A node cannot be dropped onto itself or below itself.
        /// </summary>
        public virtual bool IsValidDropTarget(TreeViewNode _dragged, TreeViewNode _target)
        {
            // Walks up from the target; meeting the dragged node means the target is the dragged
            // node or lies inside it.
            for (var p = _target; p != null; p = p.ParentNode)
            {
                if (p == _dragged)
                    return false;
            }
            return true;
        }

        //---------------------------------------------------------------------------
        public virtual void ReceiveDroppedGadgets(List<GUIBase> _gadgets, TreeViewNode _target, NodePreDropVerification _verify)
        {
            // The parent is recomputed from _target and the last drag position; _verify can still
            // change parent and index before anything moves.
            FindDroppedGadgetParentAndIndex(_gadgets.FirstOrDefault(), _target, null, null, out var parent, out int index);
            if (parent == null)
                return;
            _verify?.Invoke(ref parent, ref index, _target);
            foreach (var node in _gadgets.OfType<TreeViewNode>())
            {
                // Nodes that would end up inside themselves are skipped, and the rest still move.
                if (!IsValidDropTarget(node, parent))
                    continue;
                // The old parent is read now, since the move replaces it.
                var oldParent = node.ParentNode;
                PreNodeTransfer(node, parent, () =>
                {
                    // Each moved node takes the next index, so several dropped nodes land together
                    // in their given order.
                    MoveNode(node, parent, index++);
                    // The events report the index the node was put at, one less than the
                    // incremented counter.
                    OnNodeDropped.Throw(node, oldParent, parent, index - 1);
                    OnNodeDropCompleted.Throw(node, parent, index - 1);
                });
            }
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Runs before a dropped node moves; _nodeTransferOp does the move, so an override that
        /// returns without calling base cancels it.
        /// </summary>
        protected virtual void PreNodeTransfer(TreeViewNode _transferNode, TreeViewNode _destNode, Action _nodeTransferOp)
        {
            // The base runs the move at once; the parameter names are a hint for overrides.
            _nodeTransferOp();
        }
        #endregion

        #region IGadget
        // nodes given in the tree's layout go under its root
        public override void AddChildGadget(GUIBase _gadget, int _index = -1)
        {
            // The root goes to the scroll panel itself, and every other node goes under the root,
            // which keeps RootNode the only direct node child.
            if (_gadget is TreeViewNode node && node != RootNode)
                AddNode(node, null, _index);
            else
                base.AddChildGadget(_gadget, _index);
        }

        /// <summary>
        /// Saving is left to LayoutManager's basic routine.
        /// </summary>
        public override XmlElement Save(XmlElement _parentNode, XmlDocument _document)
        {
            return LayoutManager.BasicSave(this, _parentNode, _document);
        }
        #endregion
    }

    //---------------------------------------------------------------------------
    /// <summary>
    /// A node of a tree: a row (expand button and the node's gadgets) above a panel of child
    /// nodes, indented, which shows only while the node is expanded.
    /// </summary>
    public class TreeViewNode : StackPanel
    //---------------------------------------------------------------------------
    {
        public WeakEventStruct<TreeViewNodeChanged> OnExpand = new WeakEventStruct<TreeViewNodeChanged>();
        public WeakEventStruct<TreeViewNodeChanged> OnCollapse = new WeakEventStruct<TreeViewNodeChanged>();
        public WeakEventStruct<TreeViewNodeGadgetAdded> OnNodeGadgetAdded = new WeakEventStruct<TreeViewNodeGadgetAdded>();

        /// <summary>
        /// Child nodes in display order, kept in step with NodePanel by AddNode and RemoveNode.
        /// </summary>
        private readonly List<TreeViewNode> m_nodes = new List<TreeViewNode>();
        /// <summary>
        /// Set only on the root, through SetRootOf; ParentTreeView reads it from the top node.
        /// </summary>
        private TreeView m_rootOf;
        /// <summary>
        /// Starts false, to match NodePanel starting disabled.
        /// </summary>
        private bool m_expanded;
        private bool m_selected;

        public StackPanel NodeRow { get; private set; }
        public StackPanel NodePanel { get; private set; }
        public Button ExpandCollapseNode { get; private set; }
        public TreeViewNode ParentNode { get; set; }
        public bool Selectable { get; set; } = true;
        public bool CanDropInto { get; set; } = true;
        public bool CanDropAbove { get; set; } = true;
        public bool CanDropBelow { get; set; } = true;
        public bool AddDraggedNodesAsSibling { get; set; }
        public bool ExpandOnDoubleClick { get; set; } = true;
        public float ExpandCollapseNodeSize { get; set; } = 16.0f;
        /// <summary>
        /// Read only once, in the constructor, to indent NodePanel, so each nesting level adds
        /// another inset; setting it later does not move an existing panel.
        /// </summary>
        public GUIAlignmentInput DefaultInsetMargin { get; set; } = new GUIAlignmentInput(16.0f, eGUIAlignmentMode.Pixel, true);
        public GUIAlignmentInput TreeLineInsetMargin { get; set; }
        public bool IsSelected => m_selected;

        //---------------------------------------------------------------------------
        public TreeViewNode()
            : this("treeViewNode", "treeviewnode_panel")
        {
        }

        //---------------------------------------------------------------------------
        public TreeViewNode(GUIBase _content, string _type, string _panelStyle)
            : this(_type, _panelStyle)
        {
            // A null content leaves the row holding just the expand button.
            if (_content != null)
                NodeAddGadget(_content);
        }

        //---------------------------------------------------------------------------
        public TreeViewNode(string _type, string _panelStyle)
            : base(_type, "")
        {
            // The node is full width and grows in height to fit its row and its child panel.
            ResizeMode = eStackPanelResizeMode.ResizeHeight;
            Width = GUIMeasurement.OneHundredPercent;

            NodeRow = new StackPanel("tree_node_row", _panelStyle);
            NodeRow.StackOrder = eStackOrder.LeftToRight;
            NodeRow.ResizeMode = eStackPanelResizeMode.ResizeAll;
            NodeRow.Left = GUIMeasurement.ZeroNativePixels;
            // The row takes the node's clicks: a press selects the node through RowMouseDown.
            NodeRow.HandleMouseEvents = true;
            NodeRow.OnMouseDown.DoEveryTime(RowMouseDown);
            // the row takes the node's clicks: its releases are the node's too (a menu attached to the node opens on them)
            NodeRow.OnMouseUp.DoEveryTime((_x, _y, _b) => OnMouseUp.Throw(_x, _y, _b));
            NodeRow.OnMouseLeftDoubleClick.DoEveryTime((_x, _y, _b) =>
            {
                // A double click toggles only nodes that have children, but it is always passed on
                // to the node's own listeners.
                if (ExpandOnDoubleClick && m_nodes.Count > 0)
                    Expanded = !Expanded;
                OnMouseLeftDoubleClick.Throw(_x, _y, _b);
            });
            // The base is called directly because this class's override would treat a node as a
            // child; the row is added first, so it stacks above the panel.
            base.AddChildGadget(NodeRow, -1);

            ExpandCollapseNode = new Button(eButtonFlags.None, "tree_node_expand");
            // ExpandCollapseNodeSize is read only here, so changing it later does not resize the
            // button.
            ExpandCollapseNode.Width = GUIMeasurement.DpiPixels(ExpandCollapseNodeSize);
            ExpandCollapseNode.Height = GUIMeasurement.DpiPixels(ExpandCollapseNodeSize);
            // The button toggles for nodes without children as well, although UpdateExpandButton
            // deactivates it then.
            ExpandCollapseNode.OnButtonClick.DoEveryTime(() => Expanded = !Expanded);
            NodeRow.AddChildGadget(ExpandCollapseNode);

            NodePanel = new StackPanel("tree_node_children", "");
            NodePanel.ResizeMode = eStackPanelResizeMode.ResizeHeight;
            NodePanel.Left = DefaultInsetMargin;
            NodePanel.Right = GUIMeasurement.ZeroNativePixels;
            // Children are hidden until Expanded is set.
            NodePanel.RequestDisabled = true;
            base.AddChildGadget(NodePanel, -1);
            // Sets the button's deactivated state and its collapsed style for the empty node.
            UpdateExpandButton();
        }

        //---------------------------------------------------------------------------
        internal void SetRootOf(TreeView _tree)
        {
            m_rootOf = _tree;
            // Hiding the root's row is what makes ShowRootNode false by default.
            NodeRow.RequestDisabled = true;
        }

        //---------------------------------------------------------------------------
        public TreeView ParentTreeView
        {
            get
            {
                // Only the top node holds the tree, so a node whose chain does not reach a root
                // given to a tree yields null.
                var node = this;
                while (node.ParentNode != null)
                    node = node.ParentNode;
                return node.m_rootOf;
            }
        }

        //---------------------------------------------------------------------------
        public List<TreeViewNode> Nodes => m_nodes;

        public bool HideExpandCollapse
        {
            get { return ExpandCollapseNode.RequestDisabled; }
            set { ExpandCollapseNode.RequestDisabled = value; }
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Puts a gadget in the node's row, after the expand button.
        /// </summary>
        public void NodeAddGadget(GUIBase _gadget, int _index = -1)
        {
            // Position 0 is the expand button, so _index 0 puts the gadget at 1; a negative index
            // appends.
            NodeRow.AddChildGadget(_gadget, _index < 0 ? -1 : _index + 1);
            OnNodeGadgetAdded.Throw(_gadget);
        }

        // nodes given in a node's layout go under it
        public override void AddChildGadget(GUIBase _gadget, int _index = -1)
        {
            // Nodes from a node's layout go through AddNode, so they are listed in Nodes as well
            // as shown in NodePanel.
            if (_gadget is TreeViewNode node) AddNode(node, _index); else base.AddChildGadget(_gadget, _index);
        }

        //---------------------------------------------------------------------------
        public void AddNode(TreeViewNode _node, int _index = -1)
        {
            // Null, or the node itself, is ignored; a node already under another parent is not
            // removed from there, which MoveNode does first.
            if (_node == null || _node == this)
                return;
            // An index out of range appends. Example: with 3 children, an index of 7 becomes 3.
            if (_index < 0 || _index > m_nodes.Count)
                _index = m_nodes.Count;
            m_nodes.Insert(_index, _node);
            _node.ParentNode = this;
            // The same index is used in the list and the panel, so the two orders stay in step;
            // the tree's layout is left for TreeView to mark dirty.
            NodePanel.AddChildGadget(_node, _index);
            UpdateExpandButton();
        }

        //---------------------------------------------------------------------------
        public void RemoveNode(TreeViewNode _node, bool _destroy = true)
        {
            // A node that is not a child is ignored.
            if (!m_nodes.Remove(_node))
                return;
            NodePanel.RemoveGadget(_node);
            // The parent link is cleared before any destroy, so a node kept for a move starts out
            // detached.
            _node.ParentNode = null;
            if (_destroy)
                _node.Destroy();
            UpdateExpandButton();
        }

        //---------------------------------------------------------------------------
        public void RemoveAllNodes(bool _destroy)
        {
            // The list is copied because RemoveNode changes m_nodes.
            foreach (var node in m_nodes.ToList())
                RemoveNode(node, _destroy);
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Shows (true) or hides the child nodes.
        /// </summary>
        public bool Expanded
        {
            get { return m_expanded; }
            set
            {
                // Setting the value it already has throws no event.
                if (m_expanded == value)
                    return;
                m_expanded = value;
                // The panel, the button style and the layout all change before OnExpand or
                // OnCollapse, so listeners see the new state; a node outside a tree only lays
                // itself out again.
                NodePanel.RequestDisabled = !value;
                UpdateExpandButton();
                DirtyLayout();
                ParentTreeView?.RequestUpdateTreeLayout();
                if (value)
                    OnExpand.Throw(this);
                else
                    OnCollapse.Throw(this);
            }
        }

        /// <summary>
        /// Expand and Collapse are shorthands for the property.
        /// </summary>
        public void Expand() => Expanded = true;
        public void Collapse() => Expanded = false;

        //---------------------------------------------------------------------------
        /// <summary>
        /// Keys on the node (or its expand thumb) with the focus: Right expands, Left collapses.
        /// </summary>
        public bool Flow_OnKeyDown(global::Core.CoreOS.Input.Key _key, global::Core.CoreOS.Input.Scancode _scanCode, global::Core.CoreOS.Input.KeyModifiers _modifiers, bool _repeat)
        {
            // A node outside a tree has no setting to read, so it still takes the arrow keys.
            if (ParentTreeView?.AcceptFlowArrowKeys == false)
                return false;
            // Right on an expanded node, or Left on a collapsed one, returns false so the key is
            // left to others; a node without children can still be expanded.
            if (_key == global::Core.CoreOS.Input.Key.Right && !Expanded)
            {
                Expand();
                return true;
            }
            if (_key == global::Core.CoreOS.Input.Key.Left && Expanded)
            {
                Collapse();
                return true;
            }
            return false;
        }

        /// <summary>
        /// The flow accept key on the node toggles it open or shut.
        /// </summary>
        public void AcceptFlow()
        {
            // The accept key toggles even when the node has no children.
            Expanded = !Expanded;
        }

        //---------------------------------------------------------------------------
        private void UpdateExpandButton()
        {
            // Returns while the expand button is not yet created.
            if (ExpandCollapseNode == null)
                return;
            // The button is deactivated exactly while the node has no children.
            ExpandCollapseNode.Deactivated = m_nodes.Count == 0;
            SetExpandCollapseStyle();
        }

        //---------------------------------------------------------------------------
        private string m_expandCollapseStyleName = "tree_node_expand";

        /// <summary>
        /// The name is a stem, and SetExpandCollapseStyle adds the state to it.
        /// </summary>
        public void SetExpandCollapseStyleName(string _styleName)
        {
            m_expandCollapseStyleName = _styleName;
            SetExpandCollapseStyle();
        }

        public void SetExpandCollapseStyle()
        {
            // An empty stem leaves the button's style as it is.
            if (string.IsNullOrEmpty(m_expandCollapseStyleName))
                return;
            // Example: the default stem gives "tree_node_expand_expanded" or
            // "tree_node_expand_collapsed".
            ExpandCollapseNode.StyleName = m_expandCollapseStyleName + (m_expanded ? "_expanded" : "_collapsed");
        }

        //---------------------------------------------------------------------------
        internal void SetSelected(bool _selected)
        {
            // Only the flag and the row's redraw change; m_selected is kept by TreeView, which is
            // the only class meant to call this.
            m_selected = _selected;
            NodeRow.RequireRender = true;
        }

        //---------------------------------------------------------------------------
        private void RowMouseDown(float _mx, float _my, eMouseButtons _buttons)
        {
            // A node outside a tree ignores presses; in a tree, the buttons decide between a
            // single selection and a Control toggle.
            ParentTreeView?.SelectNode(this, _buttons);
        }
    }
}
