/*
 * A tree view for picking resources for a package, built to work as one of a pair of sibling
 * trees. A dragged node is accepted only if the sibling tree already holds it. A drop does not
 * move nodes here; it only runs the callback given to InitDragDrop. SetAddedResources recolours
 * every node label to show whether that node, or anything beneath it, is in the given set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.MiscPlugins.MarketplacePackage {
    internal class ResourceSelectorTreeView : TreeView {
        private ResourceSelectorTreeView m_SiblingTree = null;
        public LayoutID LabelLayoutId = new LayoutID("_label_");

        private Action m_OnReceiveDroppedGadgetAction = null;

        public ResourceSelectorTreeView() : base() {
        }

        /// <summary>
        /// Must be called before any drag reaches this tree. NodeWillAcceptDragGadget reads the
        /// sibling tree without a null check.
        /// </summary>
        public void InitDragDrop(ResourceSelectorTreeView _siblingTree, Action _onGadgetsDropped) {
            m_SiblingTree = _siblingTree;
            m_OnReceiveDroppedGadgetAction = _onGadgetsDropped;
        }
        /// <summary>
        /// The base check runs first. Then every dragged TreeViewNode must already exist in the
        /// sibling tree. Gadgets that are not tree nodes are not checked.
        /// </summary>
        protected override bool NodeWillAcceptDragGadget(TreeViewNode _node, List<GUIBase> _gadgets) { 
            bool willAccept = base.NodeWillAcceptDragGadget(_node, _gadgets);

            if (willAccept) {
                foreach (GUIBase gadget in _gadgets) {
                    if (gadget is TreeViewNode node) {
                        if (!m_SiblingTree.NodeExists(node)) {
                            willAccept = false;
                            break;
                        }
                    }
                }
            }

            return willAccept;
        } 

        /// <summary>
        /// The dropped gadgets, the target node and the verification callback are all ignored. The
        /// owner is expected to rebuild the trees in its callback.
        /// </summary>
        public override void ReceiveDroppedGadgets(List<GUIBase> _droppedGadgets, TreeViewNode _targetNode, NodePreDropVerification _preHandleVerification = null) {
            if (m_OnReceiveDroppedGadgetAction != null) {
                m_OnReceiveDroppedGadgetAction();
            }
        }

        internal void SetAddedResources(HashSet<ResourceBase> _resourcesSet) {
            foreach (TreeViewNode node in RootNode.Nodes) {
                UpdateNodeLabels(node, _resourcesSet);
            }
        }

        /// <summary>
        /// Post-order walk. A node counts as added if its own non-folder resource is in the set, or
        /// if any descendant counts. For example, a folder holding one listed sprite takes the
        /// ResourceAdded colour. A folder on its own is never added.
        /// </summary>
        private bool UpdateNodeLabels(TreeViewNode n, HashSet<ResourceBase> _resourcesSet) {
            ResourceBase resource = n.Tag as ResourceBase;

            bool isResourceAdded = resource != null && !(resource is GMFolder) && _resourcesSet.Contains(resource);

            foreach (TreeViewNode node in n.Nodes) {
                // The recursive call sits on the right side of a non-short-circuit |=, so every
                // child is still visited and recoloured after a match has been found.
                isResourceAdded |= UpdateNodeLabels(node, _resourcesSet);
            }

            Label label = n.FindGadget<Label>(LabelLayoutId.Name, true);
            if (label != null) {
                label.ContentColour = isResourceAdded ? ResColours.ResourceAdded : ResColours.ResourceNotAdded;
            }

            return isResourceAdded;
        }

        public class SelectionColours {
            /// <summary>
            /// Hard-coded colours act as fallbacks. StyleManager.Set can then replace them from the
            /// marketplace tree-node style.
            /// </summary>
            public SelectionColours() {
                ResourceAdded = Colour.LightGray;
                ResourceNotAdded = Colour.Black;

                // Apply style from CSS file
                StyleManager.Set(this, "gadget_treenode_marketplace");
            }

            [CSS("resource_added", " Colour of an added resource in the package tree")]
            public Colour ResourceAdded { get; set; }

            [CSS("resource_not_added", " Colour of a resource that has NOT been added in the package tree")]
            public Colour ResourceNotAdded { get; set; }
        }

        /// <summary>
        /// Each tree gets its own colour instance, built when the tree is constructed.
        /// </summary>
        SelectionColours ResColours = new SelectionColours();
    }
}
