/*
 * Mirrors a bound list of layers as a tree of nodes, each tagged with its layer. Folder layers
 * hold nested sub-layers and appear as child nodes. When the bound property changes, the view can
 * record which nodes are collapsed, then drops every node and has the subclass rebuild them
 * through AddLayerNodes. Drops, the Delete key and outside delete or select requests change the
 * nodes first, and the subclass then writes the node order back to the model through
 * UpdateLayerList. A drop registers an undoable re-order over every layer plus the bound object,
 * and while that action undoes or redoes, rebuilding from the bound property is switched off.
 */
using System.Collections.Generic;
using System;
using System.Runtime.CompilerServices;
using Core.CoreOS.Input;
using Core.CoreOS.System;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.GUI;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.RoomEditor
{
  /// <summary>
  /// FolderType derives from LayerType, so a folder is itself a layer that can also hold
  /// sub-layers.
  /// </summary>
  public abstract class LayerView<LayerType, FolderType> : TreeView 
    where LayerType : ResourceBase
    where FolderType : LayerType
  {
    public delegate void RenameLayer(ResourceBase _ownerObject);
    /// <summary>
    /// The signature matches the public DeleteLayerNodes(ResourceBase, ResourceList) method below.
    /// </summary>
    public delegate void DeleteNodes(ResourceBase _ownerObject, ResourceList<LayerType> _layers);
    /// <summary>
    /// The signature matches SelectLayerNodes below.
    /// </summary>
    public delegate void SelectNodes(ResourceBase _ownerObject, ResourceList<LayerType> _layers, LayerType _scrollToLayer);

    public const string CreateLayerNodeContents = "create_layer_node_contents";
    /// <summary>
    /// The command name that LayerView_SelectionChanged executes on the owning module.
    /// </summary>
    public const string LayersSelected = "layers_selected";
    public const string SelectLayers = "select_layers";
    public const string DeleteLayers = "delete_layers";

    public const string RenameSelectedLayer = "rename_selected_layer";

    /// <summary>
    /// When true, each rebuild copies the collapsed layers into the room editor's CollapsedLayers
    /// before the old nodes are removed.
    /// </summary>
    public bool StoreExpansionState { get; set; } = true;
    /// <summary>
    /// True only between an undo/redo begin and its completion, so SetFromBoundProperty returns
    /// early meanwhile.
    /// </summary>
    public bool IgnoreBoundPropertyChange { get; protected set; } = false;
    /// <summary>
    /// Destroy removes these ids from Command; null means there is nothing to remove.
    /// </summary>
    protected List<long> m_commandIds = null;

    public LayerView()
    {
      StyleName = "layer_view";
      OnNodeDropped.DoEveryTime(LayerView_NodeDropped);
      OnKeyDown.DoEveryTime(LayerView_KeyDown);
      OnSelectedNodesChanged.DoEveryTime(LayerView_SelectionChanged);

      // InitialiseCommands is virtual, so a subclass override runs here before the subclass
      // constructor body.
      InitialiseCommands();
    }

    public override void Destroy()
    {
      if (m_commandIds != null)
      {
        foreach (var id in m_commandIds)
        {
          Command.remove(id);
        }
      }

      base.Destroy();
    }

    protected virtual void InitialiseCommands()
    {
    }

    protected override void SetFromBoundProperty(object _propertyValue)
    {
      if (IgnoreBoundPropertyChange)
      {
        return;
      }

      // The nodes are collected once, before anything changes, so one list serves both the
      // collapse capture and the removal.
      var allNodes = new List<TreeViewNode>();
      RetrieveAllSubNodes(RootNode, allNodes);

      RootNode.StyleName = string.Format("{0}_node", StyleName);

      // If the value is not a ResourceList<LayerType>, this is null: the old nodes are still
      // removed but none are added back.
      var allLayers = _propertyValue as ResourceList<LayerType>;

      if (StoreExpansionState)
      {
        var roomEditor = OwnerModule as RoomEditorModule;
        if (roomEditor != null)
        {
          // Clearing first means the set reflects only this tree. Only tags that are GMRLayer are
          // recorded.
          roomEditor.CollapsedLayers.Clear();
          foreach (var node in allNodes)
          {
            if (!node.Expanded)
            {
              var layer = node.Tag as GMRLayer;
              if (layer != null)
              {
                roomEditor.CollapsedLayers.Add(layer);
              }
            }
          }
        }
      }

      // Removing nodes can fire OnSelectedNodesChanged, which executes the LayersSelected command.
      RemoveNodes(allNodes);

      LayerView_OnSetFromBoundProperty(allLayers);

      // Make sure no layouts get screwed up from events triggered above.
      EarlyUpdateGadget(this, true, true);

      if (allLayers != null)
      {
        var ownerModule = OwnerModule;
        if (ownerModule != null)
        {
          AddLayerNodes(allLayers, RootNode, ownerModule, new List<TreeViewNode>());
        }
      }

      DirtyLayout();
    }

    /// <summary>
    /// Repairs the selection after removal. If a removed node was the SelectedNode, the first
    /// remaining selected node takes its place. If none remain selected, Nodes[0] is selected. If
    /// the tree is empty, the selection becomes null. The change event fires only if some removed
    /// node was selected.
    /// </summary>
    protected void RemoveNodes(List<TreeViewNode> _removeList)
    {
      bool nodesWereRemoved = false;
      foreach (var node in _removeList)
      {
        RemoveNode(node);
        nodesWereRemoved |= SelectedNodes.Remove(node);
      }

      if (nodesWereRemoved)
      {
        if (SelectedNode != null && !SelectedNodes.Contains(SelectedNode))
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

        if (OnSelectedNodesChanged.HasListeners)
          OnSelectedNodesChanged.Throw(SelectedNodes);
      }
    }

    /// <summary>
    /// Direct children are added before any grandchildren. For example, root {A{A1}, B} yields A,
    /// B, A1.
    /// </summary>
    protected void RetrieveAllSubNodes(TreeViewNode _node, List<TreeViewNode> _nodeList)
    {
      _nodeList.AddRange(_node.Nodes);
      foreach (var node in _node.Nodes)
      {
        RetrieveAllSubNodes(node, _nodeList);
      }
    }

    protected virtual void LayerView_OnSetFromBoundProperty(ResourceList<LayerType> _layers)
    {
    }

    public override void BindModelObject(IChangeable _obj)
    {
      if (!string.IsNullOrEmpty(BindPropertyName))
      {
        BindObjectProperty(_obj);
      }
    }

    bool m_CanAcceptCurrentGadgets;

    protected override bool NodeWillAcceptDragGadget(TreeViewNode _node, List<GUIBase> _gadgets)
    {
      // Only the first dragged gadget is checked. If it is not a TreeViewNode, null is passed as
      // the drop node.
      m_CanAcceptCurrentGadgets = IsValidDropTarget(_gadgets[0] as TreeViewNode, _node);
      return m_CanAcceptCurrentGadgets;
    }

    /// <summary>
    /// Lets subclasses that override IsValidDropTarget still apply the base TreeView rule.
    /// </summary>
    protected bool BaseIsValidDropTarget(TreeViewNode _dropNode, TreeViewNode _targetNode)
    {
      return base.IsValidDropTarget(_dropNode, _targetNode);
    }

    /// <summary>
    /// Snapshots every layer, nested ones included, plus the bound object, so undo can restore the
    /// order across folders. UpdateLayerList is run as the action.
    /// </summary>
    protected Guid LayerNodeDroppedAction()
    {
      // Record all layers so it'll be easy to restore
      var allLayers = new ResourceList<LayerType>();
      RetrieveAllLayers(BoundLayers, allLayers);

      var allData = new ResourceList<ResourceBase>();
      allData.AddRange(allLayers);
      allData.Add(BoundObject as ResourceBase);

      return UndoManager.DoUndoableAction("Re-order Layers", allData, UpdateLayerList);
    }

    protected virtual void LayerView_NodeDropped(TreeViewNode _gadgetDropped, TreeViewNode _oldParent, TreeViewNode _newParent, int _newIndex)
    {
    }

    /// <summary>
    /// Subclasses call this after moving nodes. The undo/redo hooks stop the view from rebuilding
    /// itself while the model is restored.
    /// </summary>
    protected void NodeDropCompleted(List<TreeViewNode> _movedNodes)
    {
      var action = UndoManager.GetAction(LayerNodeDroppedAction());
      if (action != null)
      {
        action.OnRedoActionBegin.DoEveryTime(LayerUndoRedoBegin);
        action.OnRedoActionComplete.DoEveryTime(LayerUndoRedoEnd);
        action.OnUndoActionBegin.DoEveryTime(LayerUndoRedoBegin);
        action.OnUndoActionComplete.DoEveryTime(LayerUndoRedoEnd);
      }
    }

    private void LayerUndoRedoBegin()
    {
      IgnoreBoundPropertyChange = true;
    }

    private void LayerUndoRedoEnd()
    {
      IgnoreBoundPropertyChange = false;
    }

    protected virtual void LayerView_SelectionChanged(List<TreeViewNode> _selectedNodes)
    {
      var ownerModule = OwnerModule;
      if (ownerModule != null)
      {
        Command.execute_object(LayersSelected, ownerModule, new ResourceList<LayerType>(_selectedNodes.ConvertAll<LayerType>(x => x == null ? null : x.Tag as LayerType)));
      }
    }

    protected virtual bool LayerView_KeyDown(Key _key, Scancode _scanCode, KeyModifiers _modifiers, bool _repeat)
    {
      if (_key == Key.Delete)
      {
        // On macOS any modifiers are allowed; elsewhere the key only acts when neither Control nor
        // Alt is held. SelectedNodes is copied because RemoveNodes changes it while iterating.
        if (global::Core.CoreOS.System.Platform.OSType == OSType.MacOS || (_modifiers & (KeyModifiers.Control | KeyModifiers.Alt)) == KeyModifiers.None)
        {
          DeleteLayerNodes(new List<TreeViewNode>(SelectedNodes));
          return true;
        }
      }

      return false;
    }

    
    /// <summary>
    /// Removes the nodes, then rebuilds the model from the nodes that remain.
    /// </summary>
    protected virtual void DeleteLayerNodes(List<TreeViewNode> _nodes)
    {
      RemoveNodes(_nodes);
      UpdateLayerList();
    }

    /// <summary>
    /// Ignored unless the request targets the bound object. A null _layers means the current
    /// selection, and an empty match does nothing.
    /// </summary>
    public void DeleteLayerNodes(ResourceBase _ownerObject, ResourceList<LayerType> _layers)
    {
      if (_ownerObject == BoundObject)
      {
        var nodesForDeletion = new List<TreeViewNode>();
        if (_layers != null)
        {
          GetLayerNodes(_layers, nodesForDeletion);
        }
        else
        {
          nodesForDeletion.AddRange(SelectedNodes);
        }
        if (nodesForDeletion.Count > 0)
        {
          DeleteLayerNodes(nodesForDeletion);
        }
      }
    }

    protected virtual ResourceList<LayerType> RetrieveSubLayers(FolderType _folder)
    {
      // Reads a "layers" member at run time. A non-folder layer casts to null here, so the result
      // is null and recursion stops.
      return ((dynamic)_folder)?.layers;
    }

    protected virtual void SetSubLayers(FolderType _folder, ResourceList<LayerType> _sublayers, Dictionary<FolderType, ResourceList<LayerType>> _changes)
    {
      if (_folder != null)
      {
        // Only folders whose sub-list really changed are recorded. Dictionary.Add throws if the
        // same folder is recorded twice.
        if (!ResourcesHelper.CompareResourcePropertyValue((ResourceList<LayerType>)((dynamic)_folder).layers, _sublayers))
        {
          _changes.Add(_folder, _sublayers);
        }
      }
    }

    /// <summary>
    /// Adds each level in order, then descends into each folder. For example, [F{x}, L] gives F, L,
    /// x.
    /// </summary>
    protected void RetrieveAllLayers(IList<LayerType> _layers, ResourceList<LayerType> _allLayers)
    {
      _allLayers.AddRange(_layers);

      foreach (var layer in _layers)
      {
        var subLayers = RetrieveSubLayers(layer as FolderType);
        if (subLayers != null)
        {
          RetrieveAllLayers(subLayers, _allLayers);
        }
      }
    }

    /// <summary>
    /// Builds the list in node order and removes each visited layer from _curList, so what is left
    /// there afterwards is the layers no longer in the tree. For example, _curList [a, b, c] with
    /// nodes a, c leaves b.
    /// </summary>
    protected ResourceList<LayerType> UpdateLayerList(TreeViewNode _node, ResourceList<LayerType> _curList, Dictionary<FolderType, ResourceList<LayerType>> _changes)
    {
      var newList = new ResourceList<LayerType>();

      foreach (var node in _node.Nodes)
      {
        var layer = node.Tag as LayerType;
        if (layer != null)
        {
          newList.Add(layer);
          _curList.Remove(layer);

          var folder = layer as FolderType;
          if (folder != null)
          {
            SetSubLayers(folder, UpdateLayerList(node, _curList, _changes), _changes);
          }
        }
      }

      return newList;
    }

    public void SelectLayerNodes(ResourceBase _ownerObject, ResourceList<LayerType> _layers, LayerType _scrollToLayer)
    {
      if (_ownerObject == BoundObject)
      {
        // The selection is cleared even when _layers matches nothing.
        ClearSelectedNodes();
        foreach (var layer in _layers)
        {
          if (layer != null)
          {
            // The view scrolls only to the node whose layer equals _scrollToLayer.
            SelectLayerFromNodes(layer, Nodes, _scrollToLayer == layer);
          }
        }
      }
    }

    /// <summary>
    /// Defaults to RootNode and searches every depth, so a match inside a folder is still found.
    /// </summary>
    public void GetLayerNodes(ResourceList<LayerType> _layers, List<TreeViewNode> _nodes, TreeViewNode _rootNode = null)
    {
      if (_rootNode == null)
      {
        _rootNode = RootNode;
      }

      foreach (var node in _rootNode.Nodes)
      {
        if (_layers.Contains(node.Tag as LayerType))
        {
          _nodes.Add(node);
        }
        GetLayerNodes(_layers, _nodes, node);
      }
    }

    protected void SelectLayerFromNodes(LayerType _layer, List<TreeViewNode> _nodes, bool _scrollToLayer)
    {
      foreach (var node in _nodes)
      {
        if (node.Tag == _layer)
        {
          SelectNode(node, true, _scrollToLayer, true);
          // This return leaves only the current level; the caller's loop goes on through the
          // remaining siblings.
          return;
        }

        SelectLayerFromNodes(_layer, node.Nodes, _scrollToLayer);
      }
    }

    protected abstract void AddLayerNodes(ResourceList<LayerType> _layers, TreeViewNode _parent, IProvideIDE _ownerModule, List<TreeViewNode> _oldNodes);
    protected abstract void UpdateLayerList();

    protected System.Collections.Generic.IList<LayerType> BoundLayers
    {
      get
      {
        if (m_bindProperty != null)
        {
          // Reads the bound property through its reflected getter. The result is null when it is
          // not an IList<LayerType>.
          return m_bindProperty.GetMethod.Invoke(BoundObject, null) as IList<LayerType>;
        }

        return null;
      }
    }

    protected virtual IProvideIDE OwnerModule
    {
      get
      {
        var window = GetParentWindow();
        if (window == null)
        {
          return null;
        }

        // Null when the view has no parent window or the window's owner is not an IProvideIDE. In
        // that case selection commands and rebuilds are skipped.
        return window.Owner as IProvideIDE;
      }
    }
  }
}
