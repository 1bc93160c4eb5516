/*
 * Shows a resource tree that colours each node's label by whether its resource, or any resource
 * below it, is in a given set. It also restricts drag and drop to nodes of a sibling tree.
 * InitDragDrop must be called before a drag carrying tree nodes reaches NodeWillAcceptDragGadget,
 * because that check reads the sibling tree. A drop then only runs the supplied callback, leaving
 * all handling to the caller.
 */
using SolbeTec.Core.Utils;
using System;
using System.Collections.Generic;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets
{
    public class ResourceSelectorTreeView : TreeView
    {
        private ResourceSelectorTreeView       m_SiblingTree;
        private Action                         m_OnReceiveDroppedGadgetAction;
        public  Dictionary<object, TreeViewNode> m_nodeMap;

        public LayoutID LabelLayoutId = new LayoutID("_label_");
        public LayoutID IconLayoutID  = new LayoutID("_icon_");

        public void InitDragDrop(ResourceSelectorTreeView _siblingTree, Action _onGadgetsDropped)
        {
            m_SiblingTree                  = _siblingTree;
            m_OnReceiveDroppedGadgetAction = _onGadgetsDropped;
        }

        protected override bool NodeWillAcceptDragGadget(TreeViewNode _node, List<GUIBase> _gadgets)
        {
            bool willAccept = base.NodeWillAcceptDragGadget(_node, _gadgets);
            if (willAccept)
            {
                // check the type of the gadget being dropped matches the type of the node
                foreach (GUIBase dg in _gadgets)
                {
                    TreeViewNode dn = dg as TreeViewNode;
                    // A dragged node is refused unless the sibling tree contains it. Dragged
                    // gadgets that aren't tree nodes are not checked.
                    if (dn != null && !m_SiblingTree.NodeExists(dn))
                    {
                        willAccept = false;
                        break;
                    }
                }
            }
            return willAccept;
        }

        public override void ReceiveDroppedGadgets(List<GUIBase> _droppedGadgets, TreeViewNode _targetNode,
                                                      NodePreDropVerification _preHandleVerification = null)
        {
            // The dropped gadgets and target node are ignored here, and the base handling is not
            // called.
            if (m_OnReceiveDroppedGadgetAction != null)
            {
                m_OnReceiveDroppedGadgetAction();
            }
        }

        /// <summary>
        /// The root node itself is not coloured; each top-level subtree is walked recursively.
        /// </summary>
        public void SetAddedResources(HashSet<ResourceBase> _resourcesSet)
        {
            foreach (TreeViewNode n in RootNode.Nodes)
            {
                UpdateNodeLabels(n, _resourcesSet);
            }
        }

        private bool UpdateNodeLabels(TreeViewNode n, HashSet<ResourceBase> _resourcesSet)
        {
            ResourceBase nodeResource = n.Tag as ResourceBase;

            // Folders never count as added themselves. They are marked only through their
            // descendants.
            bool containsAdded = nodeResource != null && nodeResource is not GMFolder &&
                                 _resourcesSet.Contains(nodeResource);

            foreach (TreeViewNode child in n.Nodes)
            {
                // The |= operator still calls UpdateNodeLabels on every child after a match, so
                // the whole subtree is recoloured. For example, a folder holding one added sprite
                // gets the added colour, and so does the sprite.
                containsAdded |= UpdateNodeLabels(child, _resourcesSet);
            }

            Label label = n.FindGadget<Label>(LabelLayoutId.Name); // check for name
            if (label != null)
            {
                label.ContentColour = containsAdded ? ResColours.ResourceAdded : ResColours.ResourceNotAdded;
            }

            return containsAdded;
        }

        private SelectionColours ResColours = new SelectionColours();

        public class SelectionColours
        {
            [CSS("resource_added", " Colour of an added resource in the package tree")]
            public Colour ResourceAdded { get; set; }

            [CSS("resource_not_added", " Colour of a resource that has NOT been added in the package tree")]
            public Colour ResourceNotAdded { get; set; }

            public SelectionColours()
            {
                ResourceAdded    = Colour.LightGray;
                ResourceNotAdded = Colour.Black;
                // The defaults set above are in place before the named style is applied.
                StyleManager.Set(this, "gadget_treenode_marketplace");
            }
        }
    }
}
