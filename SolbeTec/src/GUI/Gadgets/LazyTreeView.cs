using System;
using System.Collections.Generic;

namespace SolbeTec.GUI.Gadgets
{
    //---------------------------------------------------------------------------
    /// <summary>
    /// One entry of a LazyTreeView's data: its children, its parent and, once shown, its node.
    /// </summary>
    public class TreeDataNode
    {
        public List<TreeDataNode> Nodes { get; private set; }
        public TreeDataNode ParentNode { get; internal set; }
        /// <summary>The node that shows this entry; null until its parent is expanded.</summary>
        public LazyTreeViewNode GuiNode { get; internal set; }

        internal void Add(TreeDataNode _node)
        {
            Nodes ??= new List<TreeDataNode>();
            _node.ParentNode = this;
            Nodes.Add(_node);
        }
    }

    //---------------------------------------------------------------------------
    /// <summary>
    /// The node a LazyTreeView makes for a TreeDataNode (through CreateNodeFunc).
    /// </summary>
    public class LazyTreeViewNode : TreeViewNode
    {
        public TreeDataNode DataNode { get; internal set; }
    }

    //---------------------------------------------------------------------------
    /// <summary>
    /// A tree view over a tree of TreeDataNodes that makes a data node's node (with CreateNodeFunc)
    /// only when it is to be seen: the root's children at once, the others when their parent is
    /// expanded.
    /// </summary>
    public class LazyTreeView : TreeView
    {
        public Func<TreeDataNode, LazyTreeViewNode> CreateNodeFunc { get; set; }
        public TreeDataNode RootDataNode { get; private set; } = new TreeDataNode();

        //---------------------------------------------------------------------------
        public void AddDataNode(TreeDataNode _node, TreeDataNode _parent)
        {
            _parent ??= RootDataNode;
            _parent.Add(_node);
            if (_parent == RootDataNode)
                CreateGuiNode(_node, null);
            else if (_parent.GuiNode != null)
            {
                _parent.GuiNode.HideExpandCollapse = false;
                if (_parent.GuiNode.Expanded)
                    CreateGuiNode(_node, _parent.GuiNode);
            }
        }

        //---------------------------------------------------------------------------
        public void RemoveDataNode(TreeDataNode _node)
        {
            _node.ParentNode?.Nodes?.Remove(_node);
            _node.ParentNode = null;
            if (_node.GuiNode != null)
                RemoveNode(_node.GuiNode);
            _node.GuiNode = null;
        }

        //---------------------------------------------------------------------------
        public new void RemoveAllNodes()
        {
            base.RemoveAllNodes();
            RootDataNode = new TreeDataNode();
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Selects _node, expanding its parents first so that it has a node to select.
        /// </summary>
        public void SelectDataNode(TreeDataNode _node, bool _clearSelection, bool _throwEvents)
        {
            var path = new Stack<TreeDataNode>();
            for (var p = _node.ParentNode; p != null && p != RootDataNode; p = p.ParentNode)
                path.Push(p);
            while (path.Count > 0)
                path.Pop().GuiNode?.Expand();
            if (_node.GuiNode != null)
                SelectNode(_node.GuiNode, _clearSelection, _throwEvents, true);
        }

        //---------------------------------------------------------------------------
        private void CreateGuiNode(TreeDataNode _node, TreeViewNode _parent)
        {
            LazyTreeViewNode gui = CreateNodeFunc?.Invoke(_node);
            if (gui == null)
                return;
            gui.DataNode = _node;
            _node.GuiNode = gui;
            gui.OnExpand.DoEveryTime(_self =>
            {
                if (_node.Nodes == null)
                    return;
                foreach (var child in _node.Nodes)
                {
                    if (child.GuiNode == null)
                        CreateGuiNode(child, gui);
                }
            });
            AddNode(gui, _parent);
        }
    }
}
