using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;
using Core.CoreOS.Input;
using Core.CSUtils.Debug;
using Core.CoreOS.System;

namespace SolbeTec.Plugins.CorePlugins.RoomEditor
{
  abstract class LayerView<LayerType, FolderType> : TreeView where LayerType : ResourceBase where FolderType : LayerType
  {
    //Command Constants
    public const string CreateLayerNodeContents = "create_layer_node_contents";
    public const string LayersSelected = "layers_selected";
    public const string SelectLayers = "select_layers";
    public const string DeleteLayers = "delete_layers";
    public const string RenameSelectedLayer = "rename_selected_layer";

    public delegate void SelectNodes(ResourceBase _ownerObject, ResourceList<LayerType> _layers, LayerType _scrollToLayer);

    /// <summary> The identifiers of the commands registered by this layer view. </summary>
    protected List<long> m_commandIds;
    //////////////////////////////////////////////////////////////////////////
    // Public Properties
    //////////////////////////////////////////////////////////////////////////
    /// <summary> Gets a value indicating whether this object ignore bound property change. </summary>
    /// <value> True if ignore bound property change, false if not. </value>
    public bool IgnoreBoundPropertyChange { get; protected set; }

    /// <summary>
    /// Gets or sets a value indicating whether to store the expansion state of this layer view's nodes.
    /// </summary>
    /// <value>
    /// True if the view should store the expansion state, false if not.
    /// </value>
    public bool StoreExpansionState { get; set; } = true;

    //////////////////////////////////////////////////////////////////////////
    /// <summary> Constructor. </summary>
    public LayerView()
    {
      StyleName = "layer_view";

      // Handlers are wired before InitialiseCommands runs, and that virtual call runs during base
      // construction, before any derived constructor body.
      OnNodeDropped += LayerView_NodeDropped;
      OnKeyDown += LayerView_KeyDown;
      OnSelectedNodesChanged += LayerView_SelectionChanged;

      InitialiseCommands();
    }

    /// <summary>
    /// Destroys the gadget.
    /// </summary>
    override public void Destroy()
    {
      // Command ids are released on destroy; m_commandIds stays null when a subclass registers
      // none.
      if (m_commandIds != null)
      {
        foreach (long commandId in m_commandIds)
          Command.remove(commandId);
      }

      base.Destroy();
    }
    //////////////////////////////////////////////////////////////////////////
    // Protected Functions
    //////////////////////////////////////////////////////////////////////////
    /// <summary> Initialise commands. </summary>
    protected virtual void InitialiseCommands()
    {
    }

    /// <summary>
    /// Sets from bound property.
    /// </summary>
    /// <param name="_propertyValue">The property value.</param>
    protected override void SetFromBoundProperty(object _propertyValue)
    {
      // Set by UpdateLayerList while it writes the tree back to the model, so the resulting
      // property change does not tear down and rebuild the nodes mid-update.
      if (IgnoreBoundPropertyChange)
        return;

      //Get all nodes that will be removed
      List<TreeViewNode> removeList = new List<TreeViewNode>();
      // Snapshot of every existing node, all depths, taken before removal so the expansion state
      // can still be read from them.
      RetrieveAllSubNodes(RootNode, removeList);

      //Style the root node to match this layer view
      RootNode.StyleName = StyleName + "_node";

      // Convert parameter types
      ResourceList<LayerType> layerList = _propertyValue as ResourceList<LayerType>;

      // Store expansion state
      if (StoreExpansionState && OwnerModule is RoomEditorModule roomEditorModule)
      {
        // Collapsed ids are rebuilt from scratch on each refresh, so a layer that was deleted or
        // expanded drops out of the set.
        roomEditorModule.CollapsedLayers.Clear();
        foreach (TreeViewNode node in removeList)
        {
          if (!node.Expanded && (node.Tag as GMRLayer) != null)
            roomEditorModule.CollapsedLayers.Add((node.Tag as GMRLayer).id);
        }
      }

      // Old nodes are removed before the new ones are built, so the selection fix-up inside
      // RemoveNodes only sees the old tree.
      RemoveNodes(removeList);
      LayerView_OnSetFromBoundProperty(layerList);

      //Update so we have the correct positions immediately
      EarlyUpdateGadget(this);

      // A null or wrongly typed property value, or a missing owner module, leaves the tree empty
      // apart from the root.
      if (layerList != null)
      {
        IModule ownerModule = OwnerModule;
        if (ownerModule != null)
          AddLayerNodes(layerList, RootNode, ownerModule, new List<TreeViewNode>());
      }

      DirtyLayout();
    }

    protected void RemoveNodes(List<TreeViewNode> _removeList)
    {
      //Remove all the nodes from the selection list and then update
      bool selectionChanged = false;
      foreach (TreeViewNode node in _removeList)
      {
        RemoveNode(node);
        // Removed nodes also leave the selection; the change event below only fires if at least
        // one of them was selected.
        selectionChanged |= SelectedNodes.Remove(node);
      }

      //If the selection state of the tree has changed
      if (selectionChanged)
      {
        //Check if the selected node still exists
        if (SelectedNode != null && !SelectedNodes.Contains(SelectedNode))
        {
          // If any nodes are still selected, substitute one as the selected node
          if (SelectedNodes.Count > 0)
          {
            // The primary selection moves to a surviving selected node, otherwise to the first
            // top-level node, so the view keeps a selection whenever nodes remain.
            SelectedNode = SelectedNodes[0];
          }
          // Find a node to select, and select it
          else if (Nodes.Count > 0)
          {
            SelectedNode = Nodes[0];
            SelectedNodes.Add(Nodes[0]);
          }
          // If no nodes can be selected, nothing is selected
          else
          {
            SelectedNode = null;
          }
        }

        if (OnSelectedNodesChanged != null)
        {
          OnSelectedNodesChanged.Throw(new object[] { SelectedNodes });
        }
      }
    }

    /// <summary> Method to retrieve all the subnodes of a given node. </summary>
    /// <param name="_node">  The Node. </param>
    /// <param name="_nodeList"> List of nodes. </param>
    protected void RetrieveAllSubNodes(TreeViewNode _node, List<TreeViewNode> _nodeList)
    {
      // Pre-order collection: a node's direct children come before their own descendants.
      _nodeList.AddRange(_node.Nodes);
      foreach (TreeViewNode node in _node.Nodes)
        RetrieveAllSubNodes(node, _nodeList);
    }

    /// <summary>
    /// Layers the view on set from bound property.
    /// </summary>
    /// <param name="_layers">The layers.</param>
    protected virtual void LayerView_OnSetFromBoundProperty(ResourceList<LayerType> _layers)
    {
    }
    /// <summary>
    /// Adds the layer nodes.
    /// </summary>
    /// <param name="_layers">The layers.</param>
    /// <param name="_parent">The parent.</param>
    /// <param name="_ownerModule">The owner module.</param>
    /// <param name="_oldNodes">The old node list.</param>
    protected abstract void AddLayerNodes(ResourceList<LayerType> _layers, TreeViewNode _parent, IModule _ownerModule, List<TreeViewNode> _oldNodes);

    /// <summary>
    /// Binds the model object.
    /// </summary>
    /// <param name="_obj">The object.</param>
    public override void BindModelObject(IChangeable _obj)
    {
      if (!String.IsNullOrEmpty(BindPropertyName))
        BindObjectProperty(_obj);
    }

    /// <summary>
    /// Retrieves the currently bound layer list.
    /// </summary>
    /// <value>The bound layers.</value>
    protected IList<LayerType> BoundLayers
    {
      get
      {
        return
          m_bindProperty == null ?
                                 null :
                                 m_bindProperty.GetMethod.Invoke(BoundObject, null) as IList<LayerType>;
      }
    }
    /// <summary>
    /// Nodes the will accept drag gadget.
    /// </summary>
    /// <param name="_node">The node.</param>
    /// <param name="_gadgets">The gadgets.</param>
    /// <returns><c>true</c> if will accept gadget, <c>false</c> otherwise.</returns>
    protected override bool NodeWillAcceptDragGadget(TreeViewNode _node, List<GUIBase> _gadgets)
    {
      // Only the first dragged gadget decides whether the drop is accepted; the result is kept for
      // later drag handling.
      m_CanAcceptCurrentGadgets = IsValidDropTarget(_gadgets[0] as TreeViewNode, _node);
      return m_CanAcceptCurrentGadgets;
    }

    /// <summary>
    /// Is the tree node a valid drop target for the gadget
    /// </summary>
    /// <param name="_dropNode">The gadget being dropped</param>
    /// <param name="_targetNode">The current target node to drop the tree node into</param>
    /// <returns>True if valid, false otherwise</returns>
    protected bool BaseIsValidDropTarget(TreeViewNode _dropNode, TreeViewNode _targetNode)
    {
      return base.IsValidDropTarget(_dropNode, _targetNode);
    }

    /// <summary>
    /// Method used to populate a provided list with all layer nodes
    /// </summary>
    /// <param name="_layers"></param>
    /// <param name="_allLayers"></param>
    protected void RetrieveAllLayers(IList<LayerType> _layers, ResourceList<LayerType> _allLayers)
    {
      _allLayers.AddRange(_layers);
      foreach (LayerType layer in _layers)
      {
        // Non-folders pass a null folder, and RetrieveSubLayers then returns null, so only folders
        // recurse.
        ResourceList<LayerType> sublayers = RetrieveSubLayers(layer as FolderType);
        if (sublayers != null)
          RetrieveAllLayers(sublayers, _allLayers);
      }
    }
    /// <summary>
    /// Performs the on layer nodes dropped action.
    /// </summary>
    protected Guid LayerNodeDroppedAction()
    {
      //Record the layer object layout into an undo stack
      //We need to sacrifice memory to do this, but due to the amount of drag drops that the
      //undo system can do, it should be okay
      ResourceList<LayerType> allLayers = new ResourceList<LayerType>();
      // Snapshots every layer at every depth plus the owning object, so undo can restore both the
      // nesting and the top-level order after a reorder.
      RetrieveAllLayers(BoundLayers, allLayers);

      ResourceList<ResourceBase> undoObjects = new ResourceList<ResourceBase>();
      undoObjects.AddRange(allLayers);

      // The TreeView prefers to work with ResourceBases
      undoObjects.Add(BoundObject as ResourceBase);

      //Record the layer state and then update
      return UndoManager.DoUndoableAction("Re-order Layers", undoObjects, () => UpdateLayerList());
    }

    /// <summary>
    /// Method to call when the currently selected Node has been changed
    /// </summary>
    /// <param name="_gadgetDropped">The node being dropped</param>
    /// <param name="_oldParent">The old node parent</param>
    /// <param name="_newParent">The new node parent</param>
    /// <param name="_newIndex">The drop index of the item</param>
    protected virtual void LayerView_NodeDropped(TreeViewNode _gadgetDropped, TreeViewNode _oldParent, TreeViewNode _newParent, int _newIndex)
    {
      LayerNodeDroppedAction();
    }

    ///<Summary> Method to call when the currently selected nodes has been changed. <para/>
    ///<param name="_selectedNodes"> A list of all currently selected nodes. </param>
    ///</summary>
    protected virtual void LayerView_SelectionChanged(List<TreeViewNode> _selectedNodes)
    {
      IModule ownerModule = OwnerModule;
      if (ownerModule != null)
      {
        // Nodes without a layer tag become null entries in the list passed with the command.
        Command.execute_object(LayersSelected, ownerModule, new ResourceList<LayerType>(_selectedNodes.ConvertAll<LayerType>(x => x?.Tag as LayerType)));
      }
    }

    /// <summary>
    /// Handles a key press, deleting the selected layers when Delete is pressed.
    /// </summary>
    /// <param name="_key">The key pressed.</param>
    /// <param name="_scanCode">The scan code.</param>
    /// <param name="_modifiers">The active key modifiers.</param>
    /// <param name="_repeat">Whether this is a repeated key press.</param>
    /// <returns><c>true</c> if the key was handled; otherwise, <c>false</c>.</returns>
    protected virtual bool LayerView_KeyDown(Key _key, uint _scanCode, KeyModifiers _modifiers, bool _repeat)
    {
      // Delete with Ctrl held is left alone except on Mac, where the modifier check is skipped.
      if (_key == Key.Delete && (Platform.OSType == OS_Type.Mac || (_modifiers & KeyModifiers.CONTROL_BOTH) == 0))
      {
        // Copied because RemoveNodes edits SelectedNodes while the loop runs.
        DeleteLayerNodes(new List<TreeViewNode>(SelectedNodes));
        return true;
      }

      return false;
    }

    /// <summary>
    /// Deletes the layer nodes.
    /// </summary>
    /// <param name="_nodes">The nodes.</param>
    protected virtual void DeleteLayerNodes(List<TreeViewNode> _nodes)
    {
      RemoveNodes(_nodes);
      UpdateLayerList();
    }

    public delegate void DeleteNodes(ResourceBase _ownerObject, ResourceList<LayerType> _layers);
    public void DeleteLayerNodes(ResourceBase _ownerObject, ResourceList<LayerType> _layers)
    {
      // Requests for a different owner are ignored, so several views can share this command. A
      // null layer list deletes the current selection.
      if (_ownerObject == (ResourceBase)BoundObject)
      {
        List<TreeViewNode> removeList = new List<TreeViewNode>();

        //Find the nodes we wish to delete
        if (_layers != null)
          GetLayerNodes(_layers, removeList);
        else
          removeList.AddRange(SelectedNodes);

        if (removeList.Count > 0)
          DeleteLayerNodes(removeList);
      }
    }

    /// <summary>
    /// Retrieves the sub layers within the layed folder.
    /// </summary>
    /// <param name="_folder">The layered folder.</param>
    /// <returns>The folder containing the sub layers, or null if they don't exist.</returns>
    protected virtual ResourceList<LayerType> RetrieveSubLayers(FolderType _folder)
    {
      // Uses a dynamic call, so any folder type with a layers member works; a null folder yields
      // null.
      return ((dynamic)_folder)?.layers;
    }

    /// <summary>
    /// Sets the sublayer data within a given layer folder.
    /// </summary>
    /// <param name="_folder">The folder.</param>
    /// <param name="_sublayers">The list of sublayers within this folder.</param>
    /// <param name="_changes"> The changes. </param>
    protected virtual void SetSubLayers(FolderType _folder, ResourceList<LayerType> _sublayers, Dictionary<FolderType, ResourceList<LayerType>> _changes)
    {
      if (_folder != null)
      {
        // To avoid overwriting valid sub-layers when using multiselect, list all updates separately
        if (!ResourcesHelper.CompareResourcePropertyValue((ResourceList<LayerType>)((dynamic)_folder).layers, _sublayers))
        {
          // Changes are queued instead of applied, so a folder's current layers stay intact while
          // the rest of the tree is still being walked, as in a multi-select drag.
          _changes.Add(_folder, _sublayers);
        }
      }
    }
    /// <summary>
    /// Updates the layer list by the latest node hierarchy.
    /// </summary>
    protected virtual void UpdateLayerList()
    {
      // Every layer still in allLayers after the walk has no node any more and is deleted below.
      IgnoreBoundPropertyChange = true;

      //Get a list of all the layers
      ResourceList<LayerType> allLayers = new ResourceList<LayerType>();
      Dictionary<FolderType, ResourceList<LayerType>> changeDictionary = new Dictionary<FolderType, ResourceList<LayerType>>();
      // The folder writes come after the full tree walk and before the deletions, so folder
      // contents are read unchanged during the walk.
      RetrieveAllLayers(BoundLayers, allLayers);

      //Update the layer list
      ResourceList<LayerType> newLayerList = UpdateLayerList(RootNode, allLayers, changeDictionary);

      // Update sub-layers
      foreach (var pair in changeDictionary)
      {
        var folder = pair.Key;
        ((dynamic)folder).layers = pair.Value;
      }

      //Remove any still existing layers from the collection that
      //are no longer imported
      foreach (LayerType resource in allLayers)
        resource.Delete();

      // Cleared before SetBoundProperty so the write-back is the only bound change that reaches
      // the tree once the update is done.
      IgnoreBoundPropertyChange = false;
      SetBoundProperty(newLayerList);
    }

    /// <summary>
    /// Updates the layer list.
    /// </summary>
    /// <param name="_node">The node to search within.</param>
    /// <param name="_curList">All the currently existing layers.</param>
    /// <param name="_changes">A list of folders to update at the end of the update phase.</param>
    /// <returns>A ResourceList of all valid layers.</returns>
    protected ResourceList<LayerType> UpdateLayerList(TreeViewNode _node, ResourceList<LayerType> _curList, Dictionary<FolderType, ResourceList<LayerType>> _changes)
    {
      ResourceList<LayerType> newLayers = new ResourceList<LayerType>();

      foreach (TreeViewNode child in _node.Nodes)
      {
        // Tree order becomes model order; untagged nodes and their subtrees are skipped.
        LayerType layer = child.Tag as LayerType;
        if (layer != null)
        {
          //Add the layer to the list and remove it from the old list,
          //so we don't delete it afterwards
          newLayers.Add(layer);

          //Note: If we don't do this, it's possible to duplicate layers
          //by dragging the layer node onto one of its own sublayers.
          _curList.Remove(layer);

          // Recursion depth follows the node nesting, and each folder gets exactly the layers of
          // its child nodes.
          FolderType folder = layer as FolderType;
          if (folder != null)
            SetSubLayers(folder, UpdateLayerList(child, _curList, _changes), _changes);
        }
      }
      return newLayers;
    }

    /// <summary>
    /// Selects the layer nodes.
    /// </summary>
    /// <param name="_ownerObject">The owner object.</param>
    /// <param name="_layers">The layers.</param>
    /// <param name="_scrollToLayer">The layer to scroll to.</param>
    public void SelectLayerNodes(ResourceBase _ownerObject, ResourceList<LayerType> _layers, LayerType _scrollToLayer)
    {
      if (_ownerObject == (ResourceBase)BoundObject)
      {
        // /!\ Yup, that's 2 potential loops through the list of all nodes /!\ //
        // /!\ Enough of those and our variety package will carry Lag /!\ //

        // We need to clear the selection before selecting new nodes.
        ClearSelectedNodes();

        // A null _layers list would throw here; null entries are skipped. Only the layer equal to
        // _scrollToLayer scrolls into view.
        foreach (LayerType layer in _layers)
          if (layer != null)
          {
            SelectLayerFromNodes(layer, Nodes, _scrollToLayer == layer);
          }
      }
    }

    /// <summary>
    /// Gets the tree nodes for the nodes contained in the given layer list
    /// </summary>
    /// <param name="_layers">The layers to gather the nodes for</param>
    /// <param name="_nodes">The returned tree nodes to be populated</param>
    /// <param name="_rootNode">The root node to iterate through</param>
    public void GetLayerNodes(ResourceList<LayerType> _layers, List<TreeViewNode> _nodes, TreeViewNode _rootNode = null)
    {
      if (_rootNode == null)
      {
        _rootNode = RootNode;
      }

      // Searches the whole subtree; nodes whose tag is in _layers are added in pre-order.
      foreach (TreeViewNode node in _rootNode.Nodes)
      {
        //Add all nodes contained in the given layer list
        if (_layers.Contains(node.Tag))
          _nodes.Add(node);

        GetLayerNodes(_layers, _nodes, node);
      }
    }

    /// <summary>
    /// Selects a layer from a group of nodes.
    /// </summary>
    /// <param name="_layer">The layer object to look for.</param>
    /// <param name="_nodes">The list of nodes to search within.</param>
    protected void SelectLayerFromNodes(LayerType _layer, List<TreeViewNode> _nodes, bool _scrollToLayer)
    {
      foreach (TreeViewNode node in _nodes)
      {
        if (node.Tag == _layer)
        {
          // Stops at the first matching node in this list only; outer recursion levels keep
          // scanning their siblings.
          SelectNode(node, true, _scrollToLayer, true);
          return;
        }

        SelectLayerFromNodes(_layer, node.Nodes, _scrollToLayer);
      }
    }

    /// <summary>
    /// Rename the currently selected node
    /// </summary>
    /// <param name="_ownerObject">The owner module of this layer view</param>
    public delegate void RenameLayer(ResourceBase _ownerObject);

    /// <summary>
    /// Retrieves the module owning the window this layer view exists in.
    /// </summary>
    /// <value>The module that this layer view exists in, or null if not found.</value>
    protected virtual IModule OwnerModule
    {
      get
      {
        Window window = GetParentWindow();
        // Null when there is no parent window or its owner is not an IModule.
        return window?.Owner as IModule;
      }
    }
  }
}
