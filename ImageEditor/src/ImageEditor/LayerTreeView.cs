/*
 * Shows a sprite's image layers as a tree of nodes and keeps the tree and the sprite's layers list
 * in step both ways. When the bound layers change, SetFromBoundProperty rebuilds the nodes through
 * AddLayerNodes, which reuses nodes already showing a layer, then expands every folder node and
 * notifies OwnerPanel. When the user drops, deletes or shifts nodes, UpdateLayerList turns the
 * node order back into layer lists, deletes layers that have left the tree, and assigns the result
 * to the sprite. The shared IgnoreBoundPropertyChange flag makes SetFromBoundProperty return early
 * while it is set, covering UpdateLayerList's intermediate changes and undo/redo replays of a
 * drop. Two checkbox classes toggle hierarchyVisible and hierarchyLocked through each layer's
 * GMImageLayerAdapter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Core.CoreOS.Input;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Plugins;
using SolbeTec.Plugins.ImageEditor.RoomEditing;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.ImageEditor
{
    /// <summary>
    /// LayersPanel must be assigned before the base class reads AllLayers; it is dereferenced
    /// without a null check.
    /// </summary>
    class ImageEditor_LayerVisibilityCheckbox: LayerPropertyCheckbox<GMImageLayer>
    {
        public LayersPanel LayersPanel;

        protected override List<GMImageLayer> AllLayers => LayersPanel.FindAllLayers();

        /// <summary>
        /// Names the same adapter property that UpdateProperty writes and IsActive reads.
        /// </summary>
        protected override string PropertyName => "hierarchyVisible";

        protected override void UpdateProperty(GMImageLayer _layer, bool _checked)
        {
            _layer.adapter<GMImageLayerAdapter>().hierarchyVisible = _checked;
        }

        protected override bool IsActive(GMImageLayer _layer)
        {
            return _layer.adapter<GMImageLayerAdapter>().hierarchyVisible;
        }
    }

    /// <summary>
    /// Same pattern as the visibility checkbox, applied to the lock flag; LayersPanel must likewise
    /// be set before AllLayers is read.
    /// </summary>
    class ImageEditor_LayerLockedCheckbox : LayerPropertyCheckbox<GMImageLayer>
    {
        public LayersPanel LayersPanel;

        protected override List<GMImageLayer> AllLayers => LayersPanel.FindAllLayers();

        protected override string PropertyName => "hierarchyLocked";

        protected override void UpdateProperty(GMImageLayer _layer, bool _checked)
        {
            _layer.adapter<GMImageLayerAdapter>().hierarchyLocked = _checked;
        }

        protected override bool IsActive(GMImageLayer _layer)
        {
            return _layer.adapter<GMImageLayerAdapter>().hierarchyLocked;
        }
    }
    /// <summary>
    /// WindowMan and OwnerPanel are used without null checks when nodes are built and selected, so
    /// both must be set before the tree is bound or a node selected.
    /// </summary>
    public class ImageLayerTreeView : LayerView<GMImageLayer, GMImageFolderLayer>
    {
        protected override IProvideIDE OwnerModule => Module;

        public IWindowInterface WindowMan { get; set; }
        public LayersPanel OwnerPanel { get; set; }

        public IProvideIDE Module { get; set; }

        public ImageDataManager ImageData { get; set; }

        public ImageLayerTreeView()
        {
            OnNodeSelected.DoEveryTime(LayerView_NodeSelected);

            // A completed drop arrives as one node, so it is wrapped in a single-item list for
            // NodeDropCompleted.
            OnNodeDropCompleted.DoEveryTime((_node, _parent, _index) => NodeDropCompleted(new List<TreeViewNode> { _node }));
        }

        /// <summary>
        /// Returning early while the flag is set stops the tree from being rebuilt under
        /// UpdateLayerList or an undo/redo of a drop that is still changing layers.
        /// </summary>
        protected override void SetFromBoundProperty(object _propertyValue)
        {
            if (IgnoreBoundPropertyChange)
            {
                return;
            }

			base.SetFromBoundProperty(_propertyValue);

            // Expand all group layer nodes
            TreeView.VisitNodes(RootNode, _node =>
            {
                if (_node.Tag is GMImageFolderLayer)
                {
                    _node.Expanded = true;
                }
            });

            // Runs after the folders are expanded, so the panel sees the finished tree.
            OwnerPanel.OnTreeRebuilt();
        }

        /// <summary>
        /// Hooks begin and complete on both the undo and redo sides of the drop's action, so every
        /// replay sets the flag first and clears it afterwards; when no action is found, nothing is
        /// hooked.
        /// </summary>
        private void NodeDropCompleted(List<TreeViewNode> _movedNodes)
        {
            UndoAction undoAction = UndoManager.GetAction(LayerNodeDroppedAction());
            if (undoAction is not null)
            {
                undoAction.OnRedoActionBegin.DoEveryTime(LayerUndoRedoBegin);
                undoAction.OnRedoActionComplete.DoEveryTime(LayerUndoRedoEnd);

                undoAction.OnUndoActionBegin.DoEveryTime(LayerUndoRedoBegin);
                undoAction.OnUndoActionComplete.DoEveryTime(LayerUndoRedoEnd);
            }
        }

        protected override void LayerView_NodeDropped(
            TreeViewNode _gadgetDropped,
            TreeViewNode _oldParent,
            TreeViewNode _newParent,
            int _newIndex)
        {
        }

        private void LayerUndoRedoBegin()
        {
            IgnoreBoundPropertyChange = true;
        }

        /// <summary>
        /// Assigning sprite.layers to itself after the flag is cleared runs the layers setter
        /// again, so a rebuild skipped during the replay can take place now.
        /// </summary>
        private void LayerUndoRedoEnd()
        {
            IgnoreBoundPropertyChange = false;
            if (BoundObject is GMSprite sprite)
            {
                sprite.layers = sprite.layers;
            }
        }

        /// <summary>
        /// A node is reused when its Tag is the same layer object and it still has a parent: it is
        /// moved under _parent and taken out of _oldNodes so it cannot match twice. A matching node
        /// with no parent is not reused, and a new node is built from a layout instead. Reused or
        /// new, the method then recurses into the layer's sub-layers.
        /// </summary>
        protected override void AddLayerNodes(ResourceList<GMImageLayer> _layers, TreeViewNode _parent, IProvideIDE _ownerModule, List<TreeViewNode> _oldNodes)
        {
            foreach (GMImageLayer layer in _layers)
            {
                TreeViewNode node = _oldNodes.FirstOrDefault(x => x.Tag == layer);
                if ((node is not null) && (node.ParentNode is not null)) // Already exists, just move it.
                {
                    node.ParentNode.RemoveNode(node);
                    
                    _parent.Nodes.Add(node);
                    node.ParentNode = _parent;

                    _oldNodes.Remove(node);
                    m_updateNodes = true;
                }
                else
                {
                    bool isGroup = layer is GMImageFolderLayer;

                    string layerLayoutName = isGroup ? "ImageEditor_LayerGroupNode" : "ImageEditor_LayerNode2";

                    // The first gadget of the created layout becomes the node's content, and the
                    // layer is bound to it further down.
                    GUIBase adapterAccess = WindowMan.CreateLayout(layerLayoutName)[0] as GUIBase;

                    node = AddNode(adapterAccess, _parent);

                    if (node is not null)
                    {
                        node.StyleName = "layer_view_node";
                        node.NodePanel.StyleName = "layer_view_node_panel";
                        node.Tag = layer;

                        adapterAccess.BindModelObject(layer);

                        Label label = node.FindGadget("layer_name", true) as Label;
                        if (label is not null)
                        {
                            // Forwards the node's slow double-click to the layer_name label's own
                            // handler.
                            node.OnMouseSlowLeftDoubleClick.DoEveryTime(label.MouseSlowLeftDoubleClick);
                        }

                        node.OnKeyDown.DoEveryTime(LayerView_KeyDown);

                        // Only non-group layers get the properties dialog on double-click, through
                        // both the icon and the node itself.
                        if (!isGroup)
                        {
                            // Open Properties dialog when image is double-clicked.
                            GUIBase imagePanel = node.FindGadget("layer_icon", true);
                            if (imagePanel is not null)
                            {
                                imagePanel.OnMouseLeftDoubleClick.DoEveryTime((_mousex, _mousey, _buttons) =>
                                {
                                    OwnerPanel.ShowLayerPropertiesDialog(layer);
                                });

                                imagePanel.HandleMouseEvents = false;
                            }

                            node.OnMouseLeftDoubleClick.DoEveryTime((_mousex, _mousey, _buttons) =>
                            {
                                OwnerPanel.ShowLayerPropertiesDialog(layer);
                            });

                            // Items dragged over this node can be dropped as a sibling,
                            // This node itself cannot be dropped as a sibling.
                            node.AddDraggedNodesAsSibling = true;
                        }
                        else
                        {
                            // Group nodes accept drops only into themselves, never above or below.
                            node.AddDraggedNodesAsSibling = false;
                            node.CanDropInto = true;
                            node.CanDropBelow = false;
                            node.CanDropAbove = false;
                        }

                        OwnerPanel.m_layerContextMenu.AttachToGadget(node, true);
                    }
                }

                if (node is not null)
                {
                    // For a non-folder layer the cast yields null; a null result from
                    // RetrieveSubLayers ends the recursion for that node.
                    ResourceList<GMImageLayer> childLayers = RetrieveSubLayers(layer as GMImageFolderLayer);
                    if (childLayers is not null)
                    {
                        AddLayerNodes(childLayers, node, _ownerModule, _oldNodes);
                    }
                }
            }
        }

        protected override void ReceiveDroppedFiles(IReadOnlyList<string> _fileNames, TreeViewNode _targetNode)
        {
        }

        // Prevent dropping layers that are children of a group layer already selected.
        protected void PreProcessDroppedGadgets(List<GUIBase> _droppedGadgets)
        {
            HashSet<GMImageLayer> layersToDrag = new HashSet<GMImageLayer>();
            // Pick out folder layers and record their child layers so we can exclude
            // child layers of folders that are already selected.
            
            foreach (var gadget in _droppedGadgets)
            {
                TreeViewNode node = gadget as TreeViewNode;
                if (node is not null)
                {
                    GMImageFolderLayer folderLayer = node.Tag as GMImageFolderLayer;
                    if (folderLayer != null)
                    {
                        List<GMImageLayer> childLayers = folderLayer.GetChildLayers();
                        if (childLayers is not null)
                        {
                            layersToDrag.UnionWith(childLayers);
                        }
                    }
                }
            }

            List<GUIBase> preProcessedGadgets = new List<GUIBase>();
            foreach (var gadget in _droppedGadgets)
            {
                TreeViewNode node = gadget as TreeViewNode;
                if (node is not null)
                {
                    GMImageLayer imageLayer = node.Tag as GMImageLayer;
                    if ((imageLayer is not null) && !layersToDrag.Contains(imageLayer))
                    {
                        preProcessedGadgets.Add(gadget);
                    }
                }
            }

            _droppedGadgets.Clear();
            _droppedGadgets.AddRange(preProcessedGadgets);
        }

        public override void ReceiveDroppedGadgets(List<GUIBase> _droppedGadgets, TreeViewNode _targetNode,
            NodePreDropVerification _preHandleVerification = null)
        {
            // Filtering has to happen before the base class handles the drop.
            PreProcessDroppedGadgets(_droppedGadgets);
            base.ReceiveDroppedGadgets(_droppedGadgets, _targetNode, _preHandleVerification);
        }

        /// <summary>
        /// Flattens every current layer into allOldLayers, then rebuilds the lists from the node
        /// order, gathering each folder's children into folderLayersToChildLayers.
        /// </summary>
        protected override void UpdateLayerList()
        {
            IgnoreBoundPropertyChange = true;

            ResourceList<GMImageLayer> allOldLayers = new ResourceList<GMImageLayer>();
            Dictionary<GMImageFolderLayer, ResourceList<GMImageLayer>> folderLayersToChildLayers =
                new Dictionary<GMImageFolderLayer, ResourceList<GMImageLayer>>();

            // Retrieve all child layers within each group layer
            RetrieveAllLayers(BoundLayers, allOldLayers);

            ResourceList<GMImageLayer> newList = UpdateLayerList(this.RootNode, allOldLayers, folderLayersToChildLayers);

            foreach (var kvp in folderLayersToChildLayers)
            {
                var folderLayer = kvp.Key;
                var foundChildLayers = kvp.Value;

                // Folder children are written while the flag is still set, so these changes do not
                // rebuild the tree partway through.
                folderLayer.layers = foundChildLayers;
            }

            foreach (GMImageLayer oldLayer in allOldLayers)
            {
                // Layers still listed after the walk are the ones no longer in the tree, for
                // example after DeleteNode, and are deleted.
                oldLayer.Delete();
            }

            IgnoreBoundPropertyChange = false;

            // Assign the new list -after- the group layers have been sorted.
            if (BoundObject is GMSprite sprite)
            {
                sprite.layers = newList;
            }

            OwnerPanel.OnTreeUpdated();
        }
		
        protected override bool LayerView_KeyDown(Key _key, Scancode _scanCode, KeyModifiers _modifiers, bool _repeat)
        {
            return false;
        }

        /// <summary>
        /// Null is ignored; otherwise the selection is cleared and the layer lists are rebuilt so
        /// the removed layer gets deleted.
        /// </summary>
        public void DeleteNode(TreeViewNode _node)
        {
            if (_node is not null)
            {
                RemoveNode(_node);
                ClearSelectedNodes();
                UpdateLayerList();
            }
        }

        public void ShiftTreeNode(TreeViewNode _node, int _direction)
        {
            if (_node is not null)
            {
                // The node moves first and the layer lists are rebuilt afterwards, so the sprite's
                // order follows the tree's new order.
                ShiftNode(_node, _direction);
                UpdateLayerList();
            }
        }

        protected void LayerView_NodeSelected(TreeViewNode _selectedNode)
        {
            // A null node, or a node whose Tag is not a layer, passes null to OwnerPanel.
            GMImageLayer layer = (_selectedNode is not null) ? _selectedNode.Tag as GMImageLayer : null;

            OwnerPanel.LayerNodeSelected(layer);

            if (_selectedNode is not null)
            {
                // We need focus to be in the tree view for undo/redo events
                // related to the tree view to be processed.
                WindowMan.SetFocus(_selectedNode, true);
            }
        }
    }
}
