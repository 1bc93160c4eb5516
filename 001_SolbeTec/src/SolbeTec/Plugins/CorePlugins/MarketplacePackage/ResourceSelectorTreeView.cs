/*
 * Tree view for picking resources into a marketplace package. A drop is accepted only when every
 * dragged tree node also exists in a paired sibling tree, and the drop itself is handed to a
 * callback instead of moving any nodes. SetAddedResources recolours labels recursively, so a node
 * shows as added when it, or any descendant, is a non-folder resource in the given set.
 * InitDragDrop has to run before a drag is checked, because the sibling tree is dereferenced while
 * deciding acceptance.
 */
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using SolbeTec.Utils.Threading;

namespace SolbeTec.Plugins.CorePlugins.MarketplacePackage
{
    internal class ResourceSelectorTreeView : TreeView
    {
        public class SelectionColours
        {
            [CSS("resource_added", " Colour of an added resource in the package tree")]
            public Colour ResourceAdded
            {
                get;
                set;
            }

            [CSS("resource_not_added", " Colour of a resource that has NOT been added in the package tree")]
            public Colour ResourceNotAdded
            {
                get;
                set;
            }
            
            public SelectionColours()
            {
                ResourceAdded = Colour.LightGray;
                ResourceNotAdded = Colour.Black;
                StyleManager.Set(this, "gadget_treenode_marketplace");
            }
        }
        private ResourceSelectorTreeView m_SiblingTree;
        private System.Action m_OnReceiveDroppedGadgetAction;

        public void InitDragDrop(ResourceSelectorTreeView _siblingTree, System.Action _onGadgetsDropped)
        {
            m_SiblingTree = _siblingTree;
            m_OnReceiveDroppedGadgetAction = _onGadgetsDropped;
        }
            
        protected override bool NodeWillAcceptDragGadget(TreeViewNode _node, List<GUIBase> _gadgets)
        {
            // The base rules are checked first, so the sibling check can only narrow acceptance.
            bool canAccept = base.NodeWillAcceptDragGadget(_node, _gadgets);

            if (canAccept)
            {
                foreach (GUIBase _gadget1 in _gadgets)
                {
                    TreeViewNode node = _gadget1 as TreeViewNode;
                    // Gadgets that are not tree nodes are skipped, but a single node missing from
                    // the sibling tree rejects the whole drop.
                    if (node != null && !m_SiblingTree.NodeExists(node, null))
                    {
                        canAccept = false;
                        break;
                    }
                }
            }

            return canAccept;
        }

        protected override void ReceiveDroppedGadgets(List<GUIBase> _droppedGadgets, TreeViewNode _targetNode, NodePreDropVerification _preHandleVerification = null)
        {
            // The dropped gadgets and the target node are ignored. Only the callback runs, and
            // nothing happens if none was set.
            if (m_OnReceiveDroppedGadgetAction != null)
            {
                m_OnReceiveDroppedGadgetAction.Invoke();
            }
        }
        
        internal void SetAddedResources(HashSet<ResourceBase> _resourcesSet)
        {
            // The root node is never recoloured itself. Each top-level subtree is walked instead.
            foreach(var node in RootNode.Nodes)
            {
                UpdateNodeLabels(node, _resourcesSet);
            }
        }

        SelectionColours ResColours = new SelectionColours();
        
        private bool UpdateNodeLabels(TreeViewNode n,HashSet<ResourceBase> _resourcesSet)
        {
            var res = n.Tag as ResourceBase;
            // A folder never counts as added by itself, only through a descendant. For example, a
            // folder holding one added script gets the added colour.
            bool containsResource = res!=null && !(res is GMFolder) && _resourcesSet.Contains(res);
            foreach (var child in n.Nodes)
            {
                // The children are visited before this node's label is set, and |= does not
                // short-circuit, so every descendant is recoloured even after a match is found.
                containsResource|=UpdateNodeLabels(child,_resourcesSet);
            }

            // A node without a label gadget is still traversed and still reports its result to its
            // parent.
            var label = n.FindGadget<Label>(LabelLayoutId.Name, true);
            if (label != null)
            {
                label.ContentColour = containsResource ?  ResColours.ResourceAdded : ResColours.ResourceNotAdded;
            }
            return containsResource;
        }
        public LayoutID LabelLayoutId = new LayoutID("_label_");
    }
}
