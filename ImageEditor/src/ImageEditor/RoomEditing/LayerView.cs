/*
 * Keeps a tree of layer nodes in step with a layer list read from a bound model property, and
 * writes edits made in the tree back to that list. When the bound value changes,
 * SetFromBoundProperty removes every node and has the subclass rebuild them through AddLayerNodes.
 * After a drop or a delete, UpdateLayerList walks the tree to rebuild the top-level list and each
 * folder's sub-layers, then deletes layers no node refers to. IgnoreBoundPropertyChange is shared
 * by both directions so that the write-back does not trigger a rebuild partway through. Selection
 * changes go to the owning module as the LayersSelected command, and select or delete requests
 * only act when they name the currently bound object.
 */
using System.Collections.Generic;

using Core.CoreOS.Input;


using SolbeTec.Resources;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Styles;
using SolbeTec.GUI.Gadgets;

using Core.CoreOS.System;

namespace SolbeTec.Plugins.ImageEditor.RoomEditing
{
    public abstract class LayerView<LayerType,FolderType> : TreeView
        where LayerType : ResourceBase
        where FolderType : LayerType
    {
        #region ID's

        public const string CreateLayerNodeContents = "create_layer_node_contents";

        // Events
        public const string LayersSelected = "layers_selected";

        // Commands
        public const string SelectLayers = "select_layers";
        public const string DeleteLayers = "delete_layers";
        public const string RenameSelectedLayer = "rename_selected_layer";
        #endregion

        /// <summary>
        /// Ids of registered commands; Destroy removes each one. The base InitialiseCommands
        /// registers none.
        /// </summary>
        protected List<long> m_commandIds;

        #region Delegates

        /// <summary>
        /// Same signature as the public DeleteLayerNodes(ResourceBase, ResourceList), so that
        /// method fits this delegate.
        /// </summary>
        public delegate void DeleteNodes(ResourceBase _ownerObject, ResourceList<LayerType> _layers);

        /// <summary>
        /// Same signature as SelectLayerNodes.
        /// </summary>
        public delegate void SelectNodes(ResourceBase _ownerObject, ResourceList<LayerType> _layers, LayerType _scrollToLayer);

        public delegate void RenameLayer(ResourceBase _ownerObject);

        #endregion

        /// <summary>
        /// While true, SetFromBoundProperty returns at once. UpdateLayerList sets it for the time
        /// it spends writing folder sub-layers.
        /// </summary>
        public bool IgnoreBoundPropertyChange { get; protected set; }

        protected IList<LayerType> BoundLayers
        {
            get
            {
                // Reads the bound property through its reflected getter. The result is null when
                // nothing is bound or when the value is not an IList of LayerType.
                return m_bindProperty != null ?
                    m_bindProperty.GetMethod.Invoke(BoundObject, null) as IList<LayerType> : null;
            }
        }

        protected virtual IProvideIDE OwnerModule
        {
            get
            {
                // Null when the view is not inside a window or the window's owner does not provide
                // the IDE. Callers then skip node building and command sending.
                Window window = GetParentWindow();
                return window?.Owner as IProvideIDE;
            }
        }

        /// <summary>
        /// Builds nodes for _layers under _parent. SetFromBoundProperty is the only caller here,
        /// and it always passes an empty _oldNodes list.
        /// </summary>
        protected abstract void AddLayerNodes(ResourceList<LayerType> _layers, TreeViewNode _parent, IProvideIDE _ownerModule, List<TreeViewNode> _oldNodes);

        public bool StoreExpansionState { get; set; } = true;

        #region Construction and Destruction

        public LayerView()
        {
            StyleName = "layer_view";

            OnNodeDropped.DoEveryTime(LayerView_NodeDropped);
            OnKeyDown.DoEveryTime(LayerView_KeyDown);
            OnSelectedNodesChanged.DoEveryTime(LayerView_SelectionChanged);

            // This virtual call runs from the base constructor, so an override runs before the
            // derived class's constructor body has set its fields.
            InitialiseCommands();
        }

        public override void Destroy()
        {
            if (m_commandIds != null)
            {
                foreach (long id in m_commandIds)
                {
                    Command.remove(id);
                }
            }

            base.Destroy();
        }

        protected virtual void InitialiseCommands()
        {

        }

        #endregion

        #region Node Management

        protected override void SetFromBoundProperty(object _propertyValue)
        {
            // Skips the rebuild while UpdateLayerList is pushing its own edits into the model.
            if (IgnoreBoundPropertyChange)
            {
                return;
            }

            var removeNodes = new List<TreeViewNode>();
            // Gathers every descendant of the root, not just its direct children, so the selection
            // repair in RemoveNodes can see any selected node.
            RetrieveAllSubNodes(RootNode, removeNodes);
            RootNode.StyleName = StyleName + "_node";

            var layers = _propertyValue as ResourceList<LayerType>;
            RemoveNodes(removeNodes);
            LayerView_OnSetFromBoundProperty(layers);

            // Runs the gadget's early update between clearing the old nodes and adding the new
            // ones.
            EarlyUpdateGadget(this, true);

            if (layers != null)
            {
                IProvideIDE ownerModule = OwnerModule;

                if (ownerModule != null)
                {
                    // Without an owner module no nodes are added, and the tree stays empty.
                    AddLayerNodes(layers, RootNode, ownerModule, new List<TreeViewNode>());
                }
            }

            DirtyLayout();
        }

        protected void RemoveNodes(List<TreeViewNode> _removeList)
        {
            bool removedSelectedNode = false;

            foreach (TreeViewNode node in _removeList)
            {
                RemoveNode(node);
                // Each removed node is also dropped from the selection. The flag records whether
                // any of them had been selected.
                removedSelectedNode |= SelectedNodes.Remove(node);
            }

            if (removedSelectedNode)
            {
                // The primary node is only reassigned when it was among the removed nodes. The
                // fallback order is the first remaining selected node, then the first top-level
                // node (which is also added to the selection), then null.
                if (SelectedNode != null && SelectedNodes.Contains(SelectedNode) == false)
                {
                    if (SelectedNodes.Count > 0)
                    {
                        SelectedNode = SelectedNodes[0];
                    }
                    else if (Nodes.Count > 0)
                    {
                        SelectedNode = Nodes[0];
                        SelectedNodes.Add(Nodes[0]);
                    }
                    else
                    {
                        SelectedNode = null;
                    }
                }

                // The event fires only when the selection actually lost a node.
                if (OnSelectedNodesChanged.HasListeners)
                {
                    OnSelectedNodesChanged.Throw(SelectedNodes);
                }
            }
        }

        protected void RetrieveAllSubNodes(TreeViewNode _node, List<TreeViewNode> _nodeList)
        {
            // Adds this node's children before recursing into them, and never adds _node itself.
            // For a root with children A(B) and C, the list becomes A, C, B.
            _nodeList.AddRange(_node.Nodes);

            foreach (TreeViewNode n in _node.Nodes)
            {
                RetrieveAllSubNodes(n, _nodeList);
            }
        }

        #endregion

        #region Model Data Set and Get
        protected virtual void LayerView_OnSetFromBoundProperty(ResourceList<LayerType> _layers) { }

        public override void BindModelObject(IChangeable _obj)
        {
            // With no property name set, nothing is bound and BoundLayers stays null.
            if (!string.IsNullOrEmpty(BindPropertyName))
            {
                BindObjectProperty(_obj);
            }
        }

        #endregion

        #region Drag and Drop

        protected override bool NodeWillAcceptDragGadget(TreeViewNode _node, List<GUIBase> _gadgets)
        {
            // Only the first dragged gadget is checked, so the list must hold at least one. The
            // result is cached in m_CanAcceptCurrentGadgets.
            m_CanAcceptCurrentGadgets = IsValidDropTarget(_gadgets[0] as TreeViewNode, _node);
            return m_CanAcceptCurrentGadgets;
        }

        protected bool BaseIsValidDropTarget(TreeViewNode _dropNode, TreeViewNode _targetNode)
        {
            // Calls TreeView's own IsValidDropTarget and bypasses any override.
            return base.IsValidDropTarget(_dropNode, _targetNode);
        }

        protected System.Guid LayerNodeDroppedAction()
        {
            var layerList = new ResourceList<LayerType>();
            // The snapshot is taken before the action runs, so the undo record also covers layers
            // that UpdateLayerList will delete.
            RetrieveAllLayers(BoundLayers, layerList);

            var modifyResources = new ResourceList<ResourceBase>();
            modifyResources.AddRange(layerList);
            modifyResources.Add(BoundObject as ResourceBase);

            return UndoManager.DoUndoableAction(
                "Re-order Layers",
                modifyResources,
                () =>
                {
                    UpdateLayerList();
                },
                null);
        }

        protected virtual void LayerView_NodeDropped(TreeViewNode _gadgetDropped, TreeViewNode _oldParent,
                                                     TreeViewNode _newParent, int _newIndex)
        {
            LayerNodeDroppedAction();
        }

        #endregion

        #region Selection

        protected virtual void LayerView_SelectionChanged(List<TreeViewNode> _selectedNodes)
        {
            IProvideIDE ownerModule = OwnerModule;

            if (ownerModule != null)
            {
                Command.execute_object(
                    LayersSelected,
                    ownerModule,
                    new ResourceList<LayerType>(_selectedNodes.ConvertAll(x => (x == null) ? default(LayerType) : x.Tag as LayerType)));
            }
        }

        #endregion

        #region Layer Name Management

        protected virtual bool LayerView_KeyDown(Key _key, Scancode _scanCode, KeyModifiers _modifiers, bool _repeat)
        {
            // Because | binds tighter than &&, this reads as Delete AND (macOS OR neither Control
            // nor Command held). On macOS, Delete fires even with those modifiers.
            if (_key == Key.Delete &&
                global::Core.CoreOS.System.Platform.OSType == global::Core.CoreOS.System.OSType.MacOS | (_modifiers & (KeyModifiers.Control | KeyModifiers.Command)) == 0)
            {
                // Passes a copy because RemoveNodes removes items from SelectedNodes while it
                // iterates its argument.
                DeleteLayerNodes(new List<TreeViewNode>(SelectedNodes));
                return true;
            }
            return false;
        }

        #endregion

        #region Delete Node

        protected virtual void DeleteLayerNodes(List<TreeViewNode> _nodes)
        {
            RemoveNodes(_nodes);
            // Nodes are removed first, so UpdateLayerList no longer finds their layers in the tree
            // and deletes those resources.
            UpdateLayerList();
        }

        public void DeleteLayerNodes(ResourceBase _ownerObject, ResourceList<LayerType> _layers)
        {
            // Requests that name another owner object are ignored.
            if (_ownerObject == BoundObject)
            {
                var _nodes = new List<TreeViewNode>();

                if (_layers != null)
                {
                    GetLayerNodes(_layers, _nodes);
                }
                else
                {
                    // A null layer list means the current selection is deleted.
                    _nodes.AddRange(SelectedNodes);
                }

                if (_nodes.Count > 0)
                {
                    DeleteLayerNodes(_nodes);
                }
            }
        }

        #endregion

        #region Layer List Management

        protected virtual ResourceList<LayerType> RetrieveSubLayers(FolderType _folder)
        {
            // Non-folders reach this method as null (the as-cast fails), so the result is null and
            // recursion stops at them.
            return (_folder as dynamic)?.layers;
        }

        protected virtual void SetSubLayers(FolderType _folder, ResourceList<LayerType> _sublayers, Dictionary<FolderType,ResourceList<LayerType>> _changes)
        {
            // A change is recorded only when the folder's current layers differ from the rebuilt
            // list. Dictionary.Add throws if the same folder is recorded twice.
            if (_folder != null && 
                ResourcesHelper.CompareResourcePropertyValue((ResourceList<LayerType>)(_folder as dynamic).layers, _sublayers) == false)
            {
                _changes.Add(_folder, _sublayers);
            }
        }

        protected void RetrieveAllLayers(IList<LayerType> _layers, ResourceList<LayerType> _allLayers)
        {
            // Adds a whole level before descending into it. For [A, F(B, C)] the result is A, F,
            // B, C.
            _allLayers.AddRange(_layers);

            foreach (LayerType layer in _layers)
            {
                var subLayers = RetrieveSubLayers(layer as FolderType);

                if (subLayers != null)
                {
                    RetrieveAllLayers(subLayers, _allLayers);
                }
            }
        }

        protected virtual void UpdateLayerList()
        {
            // Set so that the folder assignments below cannot start a rebuild of the tree.
            IgnoreBoundPropertyChange = true;

            var layerList = new ResourceList<LayerType>();
            var subLayerChanges = new Dictionary<FolderType,ResourceList<LayerType>>();

            RetrieveAllLayers(BoundLayers, layerList);

            // This walk removes from layerList every layer that some node refers to. For a model
            // of A, F(B, C) with C's node gone, layerList is left holding C, F's change becomes
            // [B], and the returned list is [A, F].
            ResourceList<LayerType> newLayers = UpdateLayerList(RootNode, layerList, subLayerChanges);

            // Update all of the sub layers.

            foreach (KeyValuePair<FolderType,ResourceList<LayerType>> subLayers in subLayerChanges)
            {
                FolderType layer = subLayers.Key;
                (layer as dynamic).layers = subLayers.Value;
            }

            // Delete all of the layers that are no longer in use. These resources are no longer in the layers list.

            foreach (LayerType layer in layerList)
            {
                layer.Delete();
            }

            // Cleared before the final write, so a SetFromBoundProperty call caused by that write
            // is not skipped.
            IgnoreBoundPropertyChange = false;

            SetBoundProperty(newLayers);
        }

        protected ResourceList<LayerType> UpdateLayerList(TreeViewNode _node, ResourceList<LayerType> _curList, 
                                                          Dictionary<FolderType,ResourceList<LayerType>> _changes)
        {
            var newLayers = new ResourceList<LayerType>();

            foreach (TreeViewNode node in _node.Nodes)
            {
                // Nodes without a LayerType tag are skipped, and so are their children.
                var layer = node.Tag as LayerType;

                if (layer != null)
                {
                    newLayers.Add(layer);
                    _curList.Remove(layer);
                    var folder = layer as FolderType;

                    if (folder != null)
                    {
                        // The recursive call returns the folder's new child list and also strips
                        // those children from _curList.
                        SetSubLayers(folder, UpdateLayerList(node, _curList, _changes), _changes);
                    }
                }
            }
          
            return newLayers;
        }

        #endregion

        #region Layer Selection

        public void SelectLayerNodes(ResourceBase _ownerObject, ResourceList<LayerType> _layers, LayerType _scrollToLayer)
        {
            if (_ownerObject == BoundObject)
            {
                // The old selection is always cleared first, even when _layers selects nothing.
                ClearSelectedNodes();

                foreach (LayerType layer in _layers)
                {
                    if (layer != null)
                    {
                        // Only the node whose layer equals _scrollToLayer asks to be scrolled into
                        // view.
                        SelectLayerFromNodes(layer, Nodes, _scrollToLayer == layer);
                    }
                }
            }
        }

        public void GetLayerNodes(ResourceList<LayerType> _layers, List<TreeViewNode> _nodes, TreeViewNode _rootNode = null)
        {
            if (_rootNode == null)
            {
                _rootNode = RootNode;
            }

            foreach (TreeViewNode node in _rootNode.Nodes)
            {
                // Checks every depth. A node whose tag is not a LayerType gives null, which
                // matches only if _layers contains null.
                if (_layers.Contains(node.Tag as LayerType))
                {
                    _nodes.Add(node);
                }

                GetLayerNodes(_layers, _nodes, node);
            }
        }

        protected void SelectLayerFromNodes(LayerType _layer, List<TreeViewNode> _nodes, bool _scrollToLayer)
        {
            foreach (TreeViewNode node in _nodes)
            {
                if (node.Tag == _layer)
                {
                    SelectNode(node, true, _scrollToLayer);
                    // Stops scanning this list once a direct match is found. Siblings searched
                    // before that point have already been recursed into.
                    return;
                }

                SelectLayerFromNodes(_layer, node.Nodes, _scrollToLayer);
            }
        }
        #endregion
    }
}
