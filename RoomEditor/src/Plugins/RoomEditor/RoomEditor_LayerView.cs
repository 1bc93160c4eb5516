/*
 * Shows a room's layers as a tree of nodes and keeps that tree and the room's layer data in step.
 * When layers arrive from the bound property, every layer gets a change watcher, and the nodes are
 * rebuilt recursively, reusing old nodes where they match. When the tree changes, the layer list
 * is rebuilt from it and written back through the room's adapter, with guards against feedback
 * loops from undo and redo. Deleting and dropping layers are blocked with a warning if a frozen
 * hierarchy is involved, and deleting asks for confirmation when child rooms exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Inspector;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.RoomEditor;

public class RoomEditor_LayerView : LayerView<GMRLayer, GMRLayer>
{
    /// <summary>
    /// Compared by exact type, so only a plain GMRLayer counts as a folder here; any subclass such
    /// as a tile or instance layer does not match.
    /// </summary>
    private static readonly Type BasicFolderType = typeof(GMRLayer);

    /// <summary>
    /// Holds the collected set of layers that currently have LayerView_LayerChanged attached; it is
    /// written only through the BoundList setter.
    /// </summary>
    protected ResourceList<GMRLayer> m_boundList;

    /// <summary>
    /// Margin colours that SetNodeColour picks from, depending on a layer's inheritance state.
    /// </summary>
    [CSS("inherit_sublayers_colour", "Colour for when the layer is inheriting sub layers", eCSSMode.Style)]
    public Colour InheritColour { get; set; }

    [CSS("has_parent_colour", "Colour for when the layer has a parent but is not inheriting sub layers", eCSSMode.Style)]
    public Colour ParentColour { get; set; }

    /// <summary>
    /// Icon paths chosen by GetLayerImagePath from the layer's runtime type name.
    /// </summary>
    [CSS("background_icon", "icon for background layers", eCSSMode.Style)]
    public string BackgroundIcon { get; set; }

    [CSS("instance_icon", "icon for instance layers", eCSSMode.Style)]
    public string InstanceIcon { get; set; }

    [CSS("asset_icon", "icon for asset layers", eCSSMode.Style)]
    public string AssetIcon { get; set; }

    [CSS("tile_icon", "icon for tile layers", eCSSMode.Style)]
    public string TileIcon { get; set; }

    [CSS("path_icon", "icon for path layers", eCSSMode.Style)]
    public string PathIcon { get; set; }

    [CSS("effect_icon", "icon for filter/effect layers", eCSSMode.Style)]
    public string EffectIcon { get; set; }

    [CSS("folder_icon", "icon for folder layers", eCSSMode.Style)]
    public string FolderIcon { get; set; }

    public GMRoom BoundRoom => BoundObject as GMRoom;

    protected RoomEditorModule OwnerRoomEditorModule => OwnerModule as RoomEditorModule;

    /// <summary>
    /// The setter attaches and detaches change watchers by diffing the old list against the new
    /// one, so a layer present in both is not subscribed twice.
    /// </summary>
    protected ResourceList<GMRLayer> BoundList
    {
        set
        {
            IEnumerable<GMRLayer> removedLayers = m_boundList;
            IEnumerable<GMRLayer> addedLayers = value;
            // When both lists exist, only the differences are touched; for example, old {A,B} and
            // new {B,C} start watching C and stop watching A, leaving B alone. If the old list is
            // null, every new layer is added; if the new one is null, every old layer is removed.
            if (value != null && m_boundList != null)
            {
                addedLayers = value.Except(m_boundList);
                removedLayers = m_boundList.Except(value);
            }

            if (addedLayers != null)
            {
                foreach (GMRLayer layer in addedLayers)
                {
                    layer.StartWatchingForChange(LayerView_LayerChanged);
                }
            }

            if (removedLayers != null)
            {
                foreach (GMRLayer layer in removedLayers)
                {
                    layer.StopWatchingForChange(LayerView_LayerChanged);
                }
            }

            // Stored only after the watchers are updated, so the next assignment diffs against
            // this list.
            m_boundList = value;
        }
    }

    public RoomEditor_LayerView()
    {
        StyleName = "room_layer_view";
        OnSelectedNodesChanged.DoEveryTime(LayerView_OnUserSelectedNode);
        // A single dropped node is wrapped in a one-item list for NodeDropCompleted.
        OnNodeDropCompleted.DoEveryTime((_node, _parent, _index) => NodeDropCompleted(new List<TreeViewNode> { _node }));
    }

    private void LayerView_OnUserSelectedNode(List<TreeViewNode> _selectedNodes)
    {
        // Reads the view's SelectedNodes rather than the argument; null nodes and nodes whose Tag
        // is not a layer are skipped, so an empty selection inspects an empty list.
        IEnumerable<object> layers = SelectedNodes.Select(_node => (_node?.Tag) as GMRLayer).Where(_layer => _layer != null).ToList();
        InspectorManager.InspectMultiple(layers);
    }

    /// <summary>
    /// Opens the inspector on the first selected layer, or on null when none is selected.
    /// </summary>
    public void OpenInspector() => InspectorManager.OpenInspector(SelectedNodes.Select(_node => (_node?.Tag) as GMRLayer).Where(_layer => _layer != null).FirstOrDefault());

    public override void Destroy()
    {
        // Assigning null runs the setter's removal path, which detaches the change watcher from
        // every watched layer before the base teardown.
        BoundList = null;
        base.Destroy();
    }

    protected override void InitialiseCommands()
    {
        // The delegates exist so their MethodInfo can be registered with Command.add, each paired
        // with this view and a handler; the returned IDs are kept in m_commandIds.
        SelectNodes selectDelegate = SelectLayerNodes;
        DeleteNodes deleteDelegate = DeleteLayerNodes;
        RenameLayer renameDelegate = RenameSelectedLayerNode;

        m_commandIds = new List<long>(3);
        m_commandIds.Add(Command.add(selectDelegate.Method, this, SelectLayers, "", "scroll to and select the tree view node associated with the given layer", "function"));
        m_commandIds.Add(Command.add(deleteDelegate.Method, this, DeleteLayers, "", "delete the given layers", "function"));
        m_commandIds.Add(Command.add(renameDelegate.Method, this, RenameSelectedLayer, "", "rename the selected layer", "function"));
    }

    protected override void LayerView_OnSetFromBoundProperty(ResourceList<GMRLayer> _layers)
    {
        // The layers are gathered into a new list, and assigning it to BoundList updates which
        // layers are watched.
        ResourceList<GMRLayer> newBoundList = new ResourceList<GMRLayer>();
        RetrieveAllLayers(_layers, newBoundList);
        BoundList = newBoundList;
    }

    protected void LayerView_LayerChanged(object _sender, string _property)
    {
        if (_sender is GMRLayer)
        {
            // Only changes to the inheritance properties affect the margin colour, so every other
            // property change is ignored.
            if (_property == "inheritedLayer" || _property == "inheritLayerSettings")
                SetNodeColour(_sender as GMRLayer);
        }
    }

    /// <summary>
    /// For each layer, a matching old node is reused and moved under _parent; otherwise node
    /// contents are built from scratch. Either way, the method then recurses into the layer's sub
    /// layers with the same _oldNodes list.
    /// </summary>
    protected override void AddLayerNodes(ResourceList<GMRLayer> _layers, TreeViewNode _parent, IProvideIDE _ownerModule, List<TreeViewNode> _oldNodes)
    {
        RoomEditorModule module = _ownerModule as RoomEditorModule;
        foreach (GMRLayer layer in _layers)
        {
            // Old nodes are matched by reference equality between their Tag and the layer.
            TreeViewNode node = _oldNodes.FirstOrDefault(x => (x.Tag == layer));

            // An old node with no parent is not moved. It falls to the else branch, where the
            // freshly built gadgets are appended to that existing node instead of starting a new
            // one.
            if (node != null && node.ParentNode != null)
            {
                node.ParentNode.RemoveNode(node);
                _parent.Nodes.Add(node);
                node.ParentNode = _parent;
                // Taking the node out of _oldNodes stops a later layer from claiming it again.
                _oldNodes.Remove(node);

                //bit of a tricky situation here - we need to be sure that gadgets in the node are pointing at the same
                //model object. They should even if nodes have been re-arranged, but not guaranteed. In the case that
                //the gadget is pointing at an incorrect bound object we need to re-bind it.
                foreach (GUIBase gadget in node.NodePanel.StackedGadgets)
                {
                    if (gadget.BoundObject != layer)
                        gadget.BindModelObject(layer);
                }

                RequestUpdateTreeLayout();
            }
            else
            {
                // Node contents come from running the CreateLayerNodeContents command on the owner
                // module; if the result is not a List<IGadget>, no gadgets are added, and a new
                // layer gets no node.
                List<IGadget> nodeGadgets = Command.execute_object(CreateLayerNodeContents, _ownerModule, new object[] { layer }) as List<IGadget>;

                if (nodeGadgets != null)
                {
                    foreach (GUIBase gadget in nodeGadgets)
                    {
                        // The first gadget creates the node and sets its styles, and each later
                        // gadget is appended to it. Every gadget is then bound to the layer.
                        if (node == null)
                        {
                            node = AddNode(gadget, _parent);
                            node.StyleName = StyleName + "_node";
                            node.NodePanel.StyleName = StyleName + "_node_panel";
                        }
                        else
                            node.NodeAddGadget(gadget);

                        gadget.BindModelObject(layer);
                    }
                }

                if (node != null)
                {
                    // Expansion state, the double-click handlers and the context menu are wired
                    // only when the node contains a label named layer_editlabel. A layer listed in
                    // the module's CollapsedLayers starts collapsed, and with no module or list
                    // the node starts expanded.
                    Label label = node.FindGadget<Label>("layer_editlabel");
                    if (label != null)
                    {
                        if (module != null && module.CollapsedLayers != null)
                            node.Expanded = !module.CollapsedLayers.Contains(layer);
                        else
                            node.Expanded = true;

                        // A quick double click toggles expansion, while a slow double click starts
                        // editing the label in place.
                        node.OnMouseLeftDoubleClick.DoEveryTime((float _mx, float _y, eMouseButtons _butt) =>
                        {
                            node.Expanded = !node.Expanded;
                        });

                        node.OnMouseSlowLeftDoubleClick.DoEveryTime((float _mx, float _my, eMouseButtons _butt) =>
                        {
                            label.EditLabelInPlace(true);
                        });

                        if (label.ContextMenu != null)
                            label.ContextMenu.AttachToGadget(node);
                    }

                    SolbeTec.GUI.Gadgets.Image icon = node.FindGadget<SolbeTec.GUI.Gadgets.Image>("layer_icon");
                    if (icon != null)
                        icon.ImagePath = GetLayerImagePath(layer.GetType().Name);

                    // Only a plain folder layer, matched by type name, accepts drops into itself,
                    // and it refuses drops above or below. This runs for newly built nodes only.
                    if (layer.GetType().Name == "GMRLayer")
                    {
                        node.CanDropInto = true;
                        node.CanDropBelow = false;
                        node.CanDropAbove = false;
                    }

                    node.OnKeyDown.DoEveryTime(LayerView_KeyDown);
                    node.Tag = layer;
                    SetNodeColour(node, layer);
                }
            }

            if (node != null)
            {
                // This is set on both reused and new nodes: any layer that is not exactly a folder
                // has dragged nodes added as its siblings.
                node.AddDraggedNodesAsSibling = (layer.GetType() != BasicFolderType);

                // Recursion shares _oldNodes, so a node reused deep in the tree is removed from it
                // for all later layers.
                ResourceList<GMRLayer> subLayers = RetrieveSubLayers(layer);

                if (subLayers != null)
                {
                    AddLayerNodes(subLayers, node, _ownerModule, _oldNodes);
                }
            }
        }
    }

    /// <summary>
    /// Matching is on the exact runtime type name, so any type not listed, including a renamed
    /// subclass, gets an empty path.
    /// </summary>
    protected string GetLayerImagePath(string _layertype)
    {
        string path;
        switch (_layertype)
        {
            case "GMRInstanceLayer":
                path = InstanceIcon;
                break;
            case "GMRBackgroundLayer":
                path = BackgroundIcon;
                break;
            case "GMRTileLayer":
                path = TileIcon;
                break;
            case "GMRAssetLayer":
                path = AssetIcon;
                break;
            case "GMRPathLayer":
                path = PathIcon;
                break;
            case "GMREffectLayer":
                path = EffectIcon;
                break;
            case "GMRLayer":
                path = FolderIcon;
                break;
            default:
                path = "";
                break;
        }
        return path;
    }

    /// <summary>
    /// Searches every TreeViewNode gadget for the one tagged with this layer. It does nothing if
    /// the layer is null or has no node.
    /// </summary>
    protected void SetNodeColour(GMRLayer _layer)
    {
        if (_layer != null)
        {
            List<GUIBase> allNodes = new List<GUIBase>();
            FindGadgets(typeof(TreeViewNode), allNodes);
            TreeViewNode node = allNodes.FirstOrDefault(x => x.Tag == _layer) as TreeViewNode;
            if (node != null)
            {
                SetNodeColour(node, _layer);
            }
        }
    }

    /// <summary>
    /// With an inherited layer, the margin is InheritColour when inheritLayerSettings is true and
    /// ParentColour otherwise; with no inherited layer it is Colour.NOALPHA_Black.
    /// </summary>
    protected void SetNodeColour(TreeViewNode _node, GMRLayer _layer)
    {
        if (_layer.inheritedLayer != null)
        {
            _node.NodePanel.MarginColour = _layer.inheritLayerSettings ? InheritColour : (ParentColour);
        }
        else
        {
            _node.NodePanel.MarginColour = Colour.NOALPHA_Black;
        }
    }

    protected override void UpdateLayerList()
    {
        // Set around the write-back so the room's change notifications are not handled as a new
        // bound value while this method is running.
        IgnoreBoundPropertyChange = true;

        //there should be an undo action about to be happen that is (SHOULD BE) the very origin of this update call.
        //Because undo actions buffer their properties when created before they have complete executed it means that
        //in any or all of the undo/redo actions the properties of the room may not be changed on the callback method for
        //notify following - if it were we would trigger a huge modal recursive storm by setting layers then notifying
        //the gui which reloads the gui and re-initialises and resets the layer lists. Therefore we add callbacks to the
        //current undo action to ensure this doesn't happen. The conceivable alternative would be to have a dependency
        //on the layer list within the room. This might work, but would have to be quite explicit or else we have loops
        //we didn't expect because different layers are dependent on layers above/below them.
        GMRoom room = BoundRoom;
        if (room != null)
        {
            UndoAction action = UndoManager.CurrentAction;
            // The hooks are attached only while the current undo action is still being created.
            // Replaying that action later then raises updatingLayers on begin and lowers it on
            // completion, for both undo and redo.
            if (action != null && action.ActionState == eUndoActionState.Creating)
            {
                Action r = (() => room.adapter<GMRoomAdapter>().updatingLayers = true);
                Action r2 = (() => room.adapter<GMRoomAdapter>().updatingLayers = false);
                //we don't need to do undo/redo we just want to stop it from causing this loop
                action.OnUndoActionBegin.DoEveryTime(r);
                action.OnRedoActionBegin.DoEveryTime(r);
                action.OnUndoActionComplete.DoEveryTime(r2);
                action.OnRedoActionComplete.DoEveryTime(r2);
            }

            // The existing layers are gathered first, the tree is walked to build the new list and
            // the sub-layer map, and the adapter receives both. Only after that is each layer
            // still in oldLayers deleted.
            ResourceList<GMRLayer> oldLayers = new ResourceList<GMRLayer>();
            Dictionary<GMRLayer, ResourceList<GMRLayer>> subLayers = new Dictionary<GMRLayer, ResourceList<GMRLayer>>();
            RetrieveAllLayers(BoundLayers, oldLayers);
            ResourceList<GMRLayer> layers = UpdateLayerList(RootNode, oldLayers, subLayers);

            room.adapter<GMRoomAdapter>().UpdateLayers(layers, subLayers);

            foreach (GMRLayer layer in oldLayers)
            {
                layer.Delete();
            }
        }

        IgnoreBoundPropertyChange = false;
    }

    /// <summary>
    /// A selected frozen layer always blocks deletion. A frozen sub layer blocks only when it is
    /// not itself selected; for example, deleting folder F while its frozen child C is not selected
    /// warns about C.
    /// </summary>
    protected override void DeleteLayerNodes(List<TreeViewNode> _nodes)
    {
        List<string> frozenparents = new List<string>();
        foreach (TreeViewNode nodeselected in _nodes)
        {
            GMRLayer layer = (nodeselected.Tag as GMRLayer);
            if (layer != null)
            {
                if (layer.hierarchyFrozen)
                {
                    frozenparents.Add(layer.name);
                }
                List<GMRLayer> allsublayers = GMRoom.RetrieveAllSubLayers(layer.layers);
                foreach (GMRLayer sublayer in allsublayers)
                {
                    if (_nodes.FindIndex(_x => _x.Tag == sublayer) == -1)
                    {
                        if (sublayer.hierarchyFrozen == true)
                        {
                            frozenparents.Add(sublayer.name);
                        }
                    }
                }
            }
        }
        // Names are joined with ", ", so ["A","B"] becomes "A, B", and the plural message key is
        // used when there is more than one.
        int count = frozenparents.Count;
        if (count > 0)
        {
            bool plural = count > 1;
            string namestoDisplay = frozenparents[0];
            if (plural)
            {
                foreach (string name in frozenparents.Skip(1))
                {
                    namestoDisplay += ", " + name;
                }
            }
            ValidationHelper.WarningDialog = MessageDialog.ShowWarning("Validation_Error", plural ? "Validation_LayersFrozen" : "Validation_LayerFrozen", new string[] { namestoDisplay }, true, "cloud.Room Editor.Confirm Dialogs.LayerFrozenConfirm", -1);
        }
        else
        {
            //get all the child rooms

            List<GMRoom> children = GMRoom.RetrieveAllChildRooms(BoundRoom, false);
            // The room and all its layers are the undo controllers. Child rooms and their layers
            // are appended only after the user confirms.
            bool hasChildren = children.Count > 0;

            List<ResourceBase> controllers = new List<ResourceBase>();
            controllers.Add(BoundRoom);
            controllers.AddRange(GMRoom.RetrieveAllSubLayers(BoundRoom.layers));

            RoomEditorModule module = OwnerRoomEditorModule;
            if (module != null)
            {
                // Cancel does nothing. Any other result refocuses this view and records an
                // undoable action. The nodes are actually deleted only for Yes, or for No when
                // child rooms exist.
                ConfirmDialog.ConfirmDialogResult result = (_result =>
                {
                    if (_result == ConfirmDialog.eResult.Cancel)
                        return;

                    module.IDEPackage.WindowManager.SetFocus(this);

                    foreach (GMRoom child in children)
                    {
                        controllers.Add(child);
                        controllers.AddRange(GMRoom.RetrieveAllSubLayers(child.layers));
                    }

                    UndoManager.DoUndoableAction("Delete Room Layer(s)", controllers, () =>
                    {
                        if (_result == ConfirmDialog.eResult.Yes || (hasChildren && _result == ConfirmDialog.eResult.No))
                            base.DeleteLayerNodes(_nodes);
                    });
                });
                {
                    // With child rooms, a confirm dialog is built and the callback runs later;
                    // without them, the callback runs at once with Yes.
                    if (hasChildren)
                    {
                        List<string> dialogMessage = new List<string>();

                        //set up multi-state message regarding just the parent
                        string title = "RoomEditor_ParentItemDeleteWarning";
                        string body1 = "RoomEditor_ConfirmDeleteParentLayers";
                        string help = "cloud.Room Editor.Confirm Dialogs.parentRoomLayerDeleteConfirm";

                        //add all the child room names in the dialog message
                        dialogMessage.Add(' ' + RoomEditorModule.CreateNameListString(children));

                        //create the list of layernames to be deleted
                        string body2 = "\n";
                        foreach (TreeViewNode node in _nodes)
                        {
                            if (node.Tag is GMRLayer layer)
                            {
                                body2 += layer.name + ", ";
                            }
                        }

                        //trim the body2 string and add it to the dialog message
                        body2 = body2.TrimEnd(new char[] { ',', ' ' });
                        dialogMessage.Add(body2);

                        ConfirmDialog confirmd = RoomEditorModule.CreateConfirmDeleteDialog(title, result, body1, dialogMessage, help);

                        // The dialog stays attached to the module until a selection change clears
                        // it.
                        module.ActionConfirmDialog = confirmd;
                    }
                    else
                    {
                        result.Invoke(ConfirmDialog.eResult.Yes);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Any selection change drops a pending delete confirmation before the base handler runs.
    /// </summary>
    protected override void LayerView_SelectionChanged(List<TreeViewNode> _selectedNodes)
    {
        RoomEditorModule module = OwnerRoomEditorModule;

        if (module != null)
        {
            //user has selected something, remove the room delete dialog
            module.ActionConfirmDialog = null;
        }
        base.LayerView_SelectionChanged(_selectedNodes);
    }

    /// <summary>
    /// Acts only when the request targets this view's bound room. With exactly one node selected it
    /// starts editing that node's label; with zero or several selected it plays the system error
    /// sound.
    /// </summary>
    protected void RenameSelectedLayerNode(ResourceBase _ownerObject)
    {
        if (_ownerObject == BoundObject)
        {
            if (SelectedNodes != null && SelectedNodes.Count == 1)
            {
                Label label = SelectedNode.FindGadget<Label>("layer_editlabel");
                if (label != null)
                {
                    label.EditLabelInPlace(true);
                    return;
                }
            }
            else
            {
                global::Core.CoreOS.System.SystemErrorSound.Play();
            }
        }
    }

    public override bool IsValidDropTarget(TreeViewNode _dropNode, TreeViewNode _targetNode)
    {
        if (_dropNode == null)
            return false;
        // A drop is refused if there is no dropped node, if the base rules reject it, or if the
        // dropped node is not in this tree.
        if (!base.IsValidDropTarget(_dropNode, _targetNode))
            return false;
        if (!NodeExists(_dropNode, null))
            return false;

        return true;
    }

    //Remove any dropped nodes that are children of other dropped nodes
    protected void PreProcessDroppedGadgets(List<GUIBase> _droppedGadgets)
    {
        HashSet<GMRLayer> sublayers = new HashSet<GMRLayer>();

        //First collect the sub layers, at any depth, of every dropped layer
        foreach (GUIBase dropped in _droppedGadgets)
        {
            if (dropped is TreeViewNode treeviewnode)
            {
                if (treeviewnode.Tag is GMRLayer droppedLayer)
                {
                    ResourceList<GMRLayer> layers = (droppedLayer.layers);
                    if (layers != null)
                    {
                        sublayers.UnionWith(GMRoom.RetrieveAllSubLayers(layers));
                    }
                }
            }
        }

        List<GUIBase> filteredgadgets = new List<GUIBase>();
        //Second remove any gadgets that are a member of a selected parent group
        foreach (GUIBase dropped in _droppedGadgets)
        {
            if (dropped is TreeViewNode treeviewnode)
            {
                if (treeviewnode.Tag is GMRLayer droppedLayer)
                {
                    if (!sublayers.Contains(droppedLayer))
                        filteredgadgets.Add(dropped);
                }
            }
        }
        // The caller's list is changed in place. Non-layer gadgets are removed too, and dropping
        // folder F with its child C keeps only F, so C moves with its parent.
        _droppedGadgets.Clear();
        _droppedGadgets.AddRange(filteredgadgets);
    }

    public override void ReceiveDroppedGadgets(List<GUIBase> _droppedGadgets, TreeViewNode _targetNode, NodePreDropVerification _preHandleVerification = null)
    {
        // Collects the distinct names of frozen direct parents of the dragged layers; any such
        // parent cancels the whole drop with one warning.
        List<string> frozenparents = new List<string>();

        foreach (GUIBase dropped in _droppedGadgets)
        {
            if (dropped is TreeViewNode treeviewnode)
            {
                if (treeviewnode.Tag is GMRLayer layer)
                {
                    if (layer.parent is GMRLayer parentlayer)
                    {
                        if (parentlayer.hierarchyFrozen)
                        {
                            if (!frozenparents.Contains(parentlayer.name))
                                frozenparents.Add(parentlayer.name);
                        }
                    }
                }
            }
        }
        int count = frozenparents.Count;
        if (count > 0)
        {
            bool plural = count > 1;
            string namestoDisplay = frozenparents[0];
            if (plural)
            {
                foreach (string name in frozenparents.Skip(1))
                {
                    namestoDisplay += ", " + name;
                }
            }
            ValidationHelper.WarningDialog = MessageDialog.ShowWarning("Validation_Error", plural ? "Validation_LayersFrozen" : "Validation_LayerFrozen", new string[] { namestoDisplay }, true, "cloud.Room Editor.Confirm Dialogs.LayerFrozenConfirm", -1);
        }
        else
        {
            // The list is filtered only once no frozen parent was found, and then it is handed to
            // the base drop handling.
            PreProcessDroppedGadgets(_droppedGadgets);
            base.ReceiveDroppedGadgets(_droppedGadgets, _targetNode, _preHandleVerification);
        }
    }

    protected override void FindDroppedGadgetParentAndIndex(GUIBase _dropped, TreeViewNode _dropTargetNode, TreeViewNode _preceeding, TreeViewNode _succeeding, out TreeViewNode _parent, out int _index)
    {
        base.FindDroppedGadgetParentAndIndex(_dropped, _dropTargetNode, _preceeding, _succeeding, out _parent, out _index);

        // If the computed destination parent is frozen, the destination is cleared to a null
        // parent and index -1, and a warning names that layer. Only the immediate parent is
        // checked.
        if (_parent != null)
        {
            GMRLayer layer = _parent.Tag as GMRLayer;
            if (layer != null)
            {
                if (layer.hierarchyFrozen)
                {
                    _parent = null;
                    _index = -1;
                    ValidationHelper.WarningDialog = MessageDialog.ShowWarning("Validation_Error", "Validation_LayerFrozen", new string[] { layer.name }, true, "cloud.Room Editor.Confirm Dialogs.LayerFrozenConfirm", -1);
                }
            }
        }
    }
}
