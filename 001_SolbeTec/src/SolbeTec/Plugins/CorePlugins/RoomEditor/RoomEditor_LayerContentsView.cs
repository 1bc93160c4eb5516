/*
 * Shows the items of a room layer, or of a whole room, as a flat tree of nodes and keeps the tree,
 * the bound item list and the selection in step. When the bound property is set, nodes are reused
 * or created by index, and each item in the list is watched so that its node's margin colour,
 * selectability and tooltip refresh when it changes. Reordering by drag and drop, and deleting by
 * key or command, go through the undo manager and then rebuild the bound list from the node order,
 * deleting any item that lost its node. Two commands are registered at construction and removed in
 * Destroy, and selection is broadcast to the owning room editor module through a command. Derived
 * views only supply the source name shown in each tooltip.
 */
using System;
using System.Collections.Generic;
using Core.CoreOS.Input;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;
using SolbeTec.GUI.Styles;
using System.Linq;
using Core.CoreOS.System;

namespace SolbeTec.Plugins.CorePlugins.RoomEditor
{
    /// <summary>
    /// Very base tree view class for the contents of a given layer
    /// </summary>
    abstract class LayerContentsView<T> : TreeView where T : GMRItem
    {
        // Source bound contents list in a room object
        protected ResourceList<T> m_boundList;

        /// <summary>
        /// Supplies the first tooltip argument for an item's node; derived views return an empty
        /// string when there is no source.
        /// </summary>
        protected abstract string GetSourceInfo(T _item);

        [CSS("inherit_item_colour", "Colour for when the item is inheriting item settings", eCSSMode.Normal)]
        public Colour InheritColour { get; set; }

        [CSS("has_parent_colour", "Colour for when the item has a parent but is not inheriting item settings", eCSSMode.Normal)]
        public Colour ParentColour { get; set; }

        /// <summary>
        /// The layout loaded for the contents of the node
        /// </summary>
        [CSS("node_layout", "The layout to load for the contents of a node", eCSSMode.Normal)]
        public string NodeLayout { get; set; }

        /// <summary>
        /// Ids returned by Command.add for this view's two commands, kept so Destroy can unregister
        /// exactly those.
        /// </summary>
        private List<long> m_commandIds;

        /// <summary>
        /// Retrieves the bound contents - overridable for ease of implementation when deriving
        /// </summary>
        protected ResourceList<T> BoundContents
        {
            get
            {
                // The bound property may hold the items directly or as id references; the second
                // case builds a new list from the referenced resources, dropping any that are not
                // of type T.
                ResourceList<T> listGadget = RetrieveBoundProperty() as ResourceList<T>;
                if (listGadget == null)
                {
                    var idList = RetrieveBoundProperty() as ResourceList<IdReference>;
                    if (idList != null)
                        listGadget = idList.Select(x => x.resource).OfType<T>().ToResourceList();
                }
                return listGadget;
            }
        }

        protected GMRLayer BoundLayer { get { return BoundObject as GMRLayer; } }
        protected GMRoom BoundRoom { get { return BoundObject as GMRoom; } }
        /// <summary>
        /// Editing is allowed for a room-bound view, or for a layer-bound view whose layer
        /// hierarchy is not frozen; a view bound to neither is not editable.
        /// </summary>
        protected bool EditEnabled
        {
            get
            {
                var layer = BoundLayer;
                return (BoundRoom != null || (layer != null && !layer.hierarchyFrozen));
            }
        }
        protected RoomEditorModule OwnerModule
        {
            get
            {
                Window parent = GetParentWindow();
                return parent == null ? null : parent.Owner as RoomEditorModule;
            }
        }

        /// <summary>
        /// Sets the bound contents list, watching the new items for changes and no longer watching the old ones
        /// </summary>
        protected ResourceList<T> BoundList
        {
            set
            {
                // With either list null, every item of the other side counts as added or removed;
                // with both set only the difference is touched, e.g. old {A,B} and new {B,C} start
                // watching C and stop watching A, leaving B subscribed once.
                IEnumerable<T> removedItems  = m_boundList;
                IEnumerable<T> addedItems    = value;
                if (value != null && m_boundList != null)
                {
                    addedItems      = value.Except(m_boundList);
                    removedItems    = m_boundList.Except(value);
                }

                if (addedItems != null)
                {
                    foreach (var item in addedItems)
                        item.StartWatchingForChange(LayerContentsView_ItemChanged, null);
                }

                if (removedItems != null)
                {
                    foreach (var item in removedItems)
                        item.StopWatchingForChange(LayerContentsView_ItemChanged, null);
                }

                m_boundList = value;
            }
        }

        public LayerContentsView() : base()
        {
            NodeLayout              = "RoomEditor_ItemNode";
            OnNodeDropped           += LayerContentsView_NodeDropped;
            OnKeyDown               += LayerContentsView_KeyDown;
            OnSelectedNodesChanged  += LayerContentsView_SelectionChanged;
            InitialiseCommands();
        }

        public override void Destroy()
        {
            // Setting null unsubscribes every watched item, so the handler no longer fires for
            // items after the view is gone.
            BoundList = null;
            RemoveCommands();
            base.Destroy();
        }

        /// <summary>
        /// Converts the incoming property to a list of T the same way as BoundContents, builds the
        /// nodes from it, and only then rewatches the items.
        /// </summary>
        protected override void SetFromBoundProperty(object _propertyValue)
        {
            // tree view is automatically expanded, don't show expand/collapse image
            RootNode.StyleName = StyleName + "_node";

            // Setup the source tree list view nodes from the source list in the room layer 
            ResourceList<T> contents = _propertyValue as ResourceList<T>;
            if (contents == null)
            {
                var idList = _propertyValue as ResourceList<IdReference>;
                if (idList != null)
                    contents = idList.Select(x => x.resource).OfType<T>().ToResourceList();                
            }

            if (contents != null)
            {
                AddContentNodes(contents);
                DirtyLayout();
                BoundList = contents;
            }
        }

        /// <summary>
        /// Rebuilds the nodes so that node i shows item i, reusing existing nodes by position and
        /// creating the rest from NodeLayout. The selection is emptied first and stored as items,
        /// then reapplied to whichever node ends up holding each item.
        /// </summary>
        private void AddContentNodes(ResourceList<T> _contents)
        {
            // Remember the currently selected tags, so we can restore them after we've finished
            HashSet<T> selected = new HashSet<T>();
            while (SelectedNodes.Count > 0)
            {
                selected.Add(SelectedNodes[SelectedNodes.Count - 1].Tag as T);
                SelectedNodes.RemoveAt(SelectedNodes.Count - 1);
            }

            // The old node count is taken before nodes are added so the trailing-removal loop
            // knows which nodes were left over.
            int nodeCount   = Nodes.Count;
            int index       = 0;
            for (; index < _contents.Count; ++index)
            {
                // Create a node for each of the items
                var contentItem     = _contents[index];
                TreeViewNode node;
                if (index < nodeCount)
                {
                    // We can use an existing node
                    node                = Nodes[index];
                    m_updateNodes       = true;
                }
                else
                {
                    var elements = OwnerModule.IDEPackage.WindowManager.CreateLayout(NodeLayout);
                    // When the layout cannot be created the item is skipped and gets no node.
                    if (elements == null || elements.Count == 0)
                    {
                        YYDebug.MissingLayout(NodeLayout, "AddContentNodes", "c:\\hudson\\ZeusBase\\ZeusGreen\\SolbeTec\\IDE\\Plugins\\CorePlugins\\RoomEditor\\RoomEditor_LayerContentsView.cs", 188);
                        continue;
                    }

                    // Need a new node
                    var contentsNode    = new RoomEditor_LayerContentsNode();
                    AddNode(contentsNode);
                    foreach (var gui in elements)
                        contentsNode.NodeAddGadget(gui);
                    // Initialise runs after the layout gadgets are added to the node.
                    contentsNode.Initialise();
                    contentsNode.StyleName              = StyleName + "_node";
                    contentsNode.SetExpandCollapseStyleName(NodeStyleName);
                    // The lambda captures this new node so a double click reports the node that
                    // was clicked.
                    contentsNode.OnMouseLeftDoubleClick += (_mx, _my, _buttons) => LayerContents_DoubleClickNode(contentsNode, _mx, _my, _buttons);
                    contentsNode.OnKeyDown              += LayerContentsView_KeyDown;
                    node                                = contentsNode;
                }
                // The tag is what selection, deletion and list rebuilding use to map a node back
                // to its item.
                node.Tag            = contentItem;
                node.BindModelObject(contentItem);
                SetNodeProperties(node, contentItem);

                // Restore this node's selection, as appropriate
                if (selected.Contains(contentItem))
                    SelectedNodes.Add(node);
            }

            // Remove any nodes still in the tree no longer relevant
            while (nodeCount-- > index)
            {
                var node = Nodes[nodeCount];
                RemoveNode(node);
            }

            // Check to see if our current selections have disappeared...
            if (selected.Count != SelectedNodes.Count)
            {
                if (!SelectedNodes.Contains(SelectedNode))
                    SelectedNode    = SelectedNodes.Count > 0 ? SelectedNodes[0] : null;

                if (OnSelectedNodesChanged != null)
                    OnSelectedNodesChanged(SelectedNodes);
            }
        }

        /// <summary>
        /// Sets the node's margin colour by priority: inheriting settings wins, then having a
        /// parent item, otherwise black. Ignored items cannot be selected, and the tooltip key
        /// depends on whether the item has a root parent.
        /// </summary>
        protected void SetNodeProperties(TreeViewNode _node, T _item)
        {
            if (_item.inheritItemSettings)
                _node.NodePanel.MarginColour    = InheritColour;
            else if (_item.inheritedItem != null)
                _node.NodePanel.MarginColour    = ParentColour;
            else
                _node.NodePanel.MarginColour    = Colour.NOALPHA_Black;

            _node.Selectable                    = !_item.ignore;
            var rootParent                      = _item.adapter<GMRItemAdapter>()?.RootParentItemInfo();
            _node.ToolTipLocalisationCaption    = string.IsNullOrEmpty(rootParent) ? @"RoomEditor_NoParentItemToolTip" : @"RoomEditor_ItemToolTip";
            // Tooltip arguments are, in order, source name, x, y and root parent info, which may
            // be null when there is no adapter.
            _node.ToolTipLocalisationArguments  = new string[] { (GetSourceInfo(_item)), _item.x.ToString(), _item.y.ToString(), rootParent };
        }

        /// <summary>
        /// Finds the node for an item by reference comparison of the tag and refreshes it; nothing
        /// happens for a null item or one without a node.
        /// </summary>
        protected void SetNodeProperties(T _item)
        {
            if (_item != null)
            {
                var node    = Nodes.FirstOrDefault(x => x.Tag == _item);
                if (node != null)
                    SetNodeProperties(node, _item);
            }
        }

        //
        // Commands
        //
        private void InitialiseCommands()
        {
            // The delegates are only used to get MethodInfo for registration, with this view
            // passed as the target instance.
            SelectContentsNodes selectSelectedContentsNodesDelegate = SelectContentsNode;
            DeleteContentsNodes selectDeleteContentsNodesDelegate   = DeleteContentsNodes;
            m_commandIds  = new List<long>(2);
            m_commandIds.Add(Command.add(selectSelectedContentsNodesDelegate.Method, this, "select_contents", "", "scroll to and select the tree view node associated with the given layer", "function"));
            m_commandIds.Add(Command.add(selectDeleteContentsNodesDelegate.Method, this, "delete_selected_contents", "", "delete the currently selected tree view nodes and their associated items", "function"));
        }

        private void RemoveCommands()
        {
            foreach (var cID in m_commandIds)
            {
                Command.remove(cID);
            }
        }

        // "select_contents"
        // _selectedLayers may be null if scrolling to a contained item
        // _selectedContents may not be in this layer
        public void SelectContentsNode(ResourceList<GMRLayer> _selectedLayers, List<ResourceBase> _selectedContents, ResourceBase _scrollToSelection)
        {
            if ((BoundRoom != null || (_selectedLayers != null && _selectedLayers.Contains(BoundLayer))))
            {
                if (OwnerModule != null)
                    OwnerModule.ActionConfirmDialog = null;

                // The selection handler is detached while the selection is changed here so this
                // update is not broadcast back as a new selection.
                OnSelectedNodesChanged -= LayerContentsView_SelectionChanged;

                var matchedNodes    = new List<TreeViewNode>();
                TreeViewNode scrollToNode = null;
                foreach (var node in Nodes)
                {
                    if (_selectedContents.Contains(node.Tag))
                    {
                        matchedNodes.Add(node);
                        if (_scrollToSelection == node.Tag)
                            scrollToNode = node;
                    }
                }

                // The selection is rebuilt only if the matched nodes differ from the current ones
                // as a set; otherwise it is left alone and, if asked, only scrolled to.
                if (matchedNodes.Count != SelectedNodes.Count || matchedNodes.Except(SelectedNodes).Any())
                {
                    ClearSelectedNodes();
                    foreach (var node in Nodes)
                    {
                        if (_selectedContents.Contains(node.Tag))
                            SelectNode(node, false, _scrollToSelection == node.Tag);
                    }
                }
                else if (scrollToNode != null)
                {
                    ScrollToNode(scrollToNode);
                }

                // Reattached on every path through this block, so the handler is never left off.
                OnSelectedNodesChanged += LayerContentsView_SelectionChanged;
            }
        }

        // "delete_selected_contents"
        public void DeleteContentsNodes(GMRLayer _layer)
        {
            // Each view receives the command, so only the view bound to the given layer acts on
            // it.
            if (BoundLayer != null && _layer == BoundLayer)
            {
                // Can't edit if the bound layer is frozen for the hierarchy
                if (!EditEnabled)
                {
                    ValidationHelper.WarningDialog = MessageDialog.ShowWarning("Validation_Error",
                                                                                "Validation_ItemOwnerLayerFrozen",
                                                                                new string[] { _layer.name },
                                                                                true,
                                                                                "cloud.Room Editor.Confirm Dialogs.ItemOwnerLayerFrozenConfirm");
                    return;
                }

                // Cannot delete items that are frozen
                const char nameSeparator    = ',';
                List<string> frozenItems    = new List<string>();
                foreach (var node in SelectedNodes)
                {
                    var item    = node.Tag as GMRItem;
                    if (item != null && item.frozen)
                        frozenItems.Add(item.name);
                }
                int count   = frozenItems.Count;
                if (count > 0)
                {
                    bool plural     = (count > 1);
                    string joined   = frozenItems[0];
                    if (plural)
                    {
                        foreach (var str in frozenItems.Skip(1))
                        {
                            joined  += nameSeparator + " " + str;
                        }
                    }
                    ValidationHelper.WarningDialog = MessageDialog.ShowWarning("Validation_Error",
                                                                                plural ? "Validation_ItemsFrozen" : "Validation_ItemFrozen",
                                                                                new string[] { joined },
                                                                                true,
                                                                                "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm");
                    return;
                }

                // Only allow deletion if we have this  type at least
                var deleteNodes = (from x in SelectedNodes where x.Tag is T select x).ToList();
                if (deleteNodes.Count > 0)
                {
                    var module  = OwnerModule;
                    var wm      = module?.IDEPackage.WindowManager;
                    if (wm != null)
                    {
                        // Determine if we_need to show the delete child items dialog
                        var children    = module.RoomResource.RetrieveAllChildRooms(false);
                        bool hasChildren= (children.Count > 0);
                        var action      = new ConfirmDialog.ConfirmDialogResult((_result) =>
                        {
                            if (_result == ConfirmDialog.eResult.YES || _result == ConfirmDialog.eResult.YESTOALL)
                            {
                                // The undo state covers the room, this layer and every layer of
                                // each child room, since inheritance may be removed in them.
                                List<ResourceBase> elementUndoStates = new List<ResourceBase>() { module.RoomResource, BoundLayer };
                                foreach (var room in children)
                                    elementUndoStates.AddRange(room.layers.RetrieveAllSubLayers());

                                wm.SetFocus(this);
                                UndoManager.DoUndoableAction("Delete room item(s)", elementUndoStates, () =>
                                {
                                    // With YES, items are removed without touching child rooms;
                                    // only YESTOALL reaches the unlinking below, and only when
                                    // child rooms exist.
                                    if (_result != ConfirmDialog.eResult.YES)
                                    {
                                        if (!hasChildren)
                                            return;

                                        var items = deleteNodes.ConvertAll
                                        (
                                            x => x.Tag is GMRItem ? (GMRItem)x.Tag : null
                                        );
                                        // First the child rooms' items that follow a deleted item
                                        // are unlinked from it, keeping what they show.
                                        foreach (var room in children)
                                            foreach (var item in room.AllItems())
                                                if (item.inheritedItem != null && items.Contains(item.inheritedItem))
                                                    item.RemoveInheritance();
                                    }

                                    // Then remove this item
                                    foreach (var node in deleteNodes)
                                        RemoveNode(node);

                                    ClearSelectedNodes();
                                    UpdateLayerContentsList();
                                });
                            }
                        });

                        if (hasChildren)
                        {
                            List<string> names  = new List<string>();
                            string title        = @"RoomEditor_ParentItemDeleteWarning";
                            string message      = @"RoomEditor_ConfirmDeleteParentItems";
                            string helpRef      = @"cloud.Room Editor.Confirm Dialogs.parentRoomItemDeleteConfirm";
                            names.Add(" " + RoomEditorModule.CreateNameListString(children));
                            // Names are built as "\nA, B, " and trimmed to "\nA, B" before being
                            // added as the second argument.
                            string childItems   = "\n";
                            foreach (var node in deleteNodes)
                            {
                                if (node.Tag is T)
                                    childItems  += (node.Tag as GMRItem).name + ", ";
                            }
                            childItems          = childItems.TrimEnd(',', ' ');
                            names.Add(childItems);

                            var dialog          = RoomEditorModule.CreateConfirmDeleteDialog(title, action, message, names, helpRef);
                            // The dialog is stored on the module; its result runs the same action
                            // used without child rooms.
                            module.ActionConfirmDialog     = dialog;
                        }
                        else
                            action(ConfirmDialog.eResult.YES);
                    }
                }
            }
        }

        /// <summary>
        /// Binds only when a property name is set; an unnamed view is left unbound.
        /// </summary>
        public override void BindModelObject(IChangeable _obj)
        {
            if (!string.IsNullOrEmpty(BindPropertyName))
                BindObjectProperty(_obj);
        }

        protected void LayerContentsView_ItemChanged(object _sender, string _property)
        {
            // Only properties shown in the node refresh it; any property containing ".name" is
            // included so renamed sources update the tooltip.
            if (_property == "inheritItemSettings" || _property == "inheritedItem" || _property == "ignore" || _property == "x" || _property == "y" || _property == "objectId" || _property == "spriteId" || _property.Contains(".name"))
            {
                SetNodeProperties(_sender as T);
            }
        }

        protected override void ReceiveDroppedGadgets(List<GUIBase> _droppedGadgets, TreeViewNode _targetNode, NodePreDropVerification _preHandleVerifiction = null)
        {
            // If the hierarchy of the bound layer is frozen, disallow the drop
            if (!EditEnabled && BoundLayer != null)
            {
                ValidationHelper.WarningDialog = MessageDialog.ShowWarning("Validation_Error",
                                                                            "Validation_ItemOwnerLayerFrozen",
                                                                            new string[] { BoundLayer.name },
                                                                            true,
                                                                            "cloud.Room Editor.Confirm Dialogs.ItemOwnerLayerFrozenConfirm");
            }
            else
                base.ReceiveDroppedGadgets(_droppedGadgets, _targetNode, _preHandleVerifiction);
        }

        protected void LayerContentsView_NodeDropped(TreeViewNode _gadgetDropped, TreeViewNode _oldParent, TreeViewNode _newParent, int _newIndex)
        {
            // The reorder has already happened in the tree; the undoable action records the bound
            // object and writes the new node order back as the list.
            UndoManager.DoUndoableAction("Re-order Items", BoundObject, () => UpdateLayerContentsList());
        }

        protected void LayerContentsView_SelectionChanged(List<TreeViewNode> _selectedNodes)
        {
            var module = OwnerModule;
            if (module != null)
            {
                module.ActionConfirmDialog = null;

                // Null nodes map to null tags, so the list keeps the same length and order as the
                // selection.
                List<ResourceBase> selectedTags = _selectedNodes.ConvertAll
                (
                    x => x == null ? null : x.Tag as ResourceBase
                );

                Command.execute_object("layer_contents_selected", module, selectedTags);
            }
        }

        protected bool LayerContentsView_KeyDown(Key _key, uint _scanCode, KeyModifiers _modifiers, bool _repeat)
        {
            if (_key == Key.DEL || _key == Key.BackSpace)
            {
                // Backspace always deletes; Delete does so unless Alt is held, except when
                // Platform.OSType is 1, where Delete always deletes. Returning true marks the key
                // as handled.
                if (_key == Key.BackSpace || Platform.OSType == 1 || (_modifiers & KeyModifiers.altKeyDown) == 0)
                {
                    DeleteContentsNodes(BoundLayer);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Handle double click action on an item node
        /// </summary>
        protected void LayerContents_DoubleClickNode(TreeViewNode _node, float _mousex, float _mousey, eMouseButtons _buttons)
        {
            // The clicked node only gates the action; properties open for every selected node with
            // a resource tag.
            if (_node.Selectable)
            {
                var module  = OwnerModule;
                if (module != null)
                {
                    var Properties      = SelectedNodes.ConvertAll
                                        (
                                            x => x.Tag as ResourceBase
                                        ).Where
                                        (
                                            x => x != null
                                        ).ToList();
                    if (Properties.Count > 0)
                        Command.execute_object("open_item_properties", module, Properties);
                }
            }
        }

        /// <summary>
        /// Rebuilds the bound list from node order, so it is the single point that commits
        /// reordering and deletion back to the model.
        /// </summary>
        protected void UpdateLayerContentsList()
        {
            ResourceList<T> existing        = BoundContents;
            ResourceList<T> newList         = new ResourceList<T>();

            // Determine the set that's changed
            foreach (var node in Nodes)
            {
                T nodeItem  = node.Tag as T;
                if (nodeItem != null)
                    newList.Add(nodeItem);
            }
            // Items in the previous list with no node left are those to delete; the previous list
            // is captured before the property is replaced.
            var missing     = existing.Except(newList);

            // Set the new, consistent list as the existing one
            if (m_bindProperty.PropertyType == typeof(ResourceList<IdReference>))
            {
                ResourceList<IdReference> idList    = new ResourceList<IdReference>(newList.Select(_res => _res.id));
                SetBoundProperty(idList);
            }
            else
                SetBoundProperty(newList);

            // Delete the items that were removed
            foreach (var item in missing)
                item.Delete();
        }
    }

    /// <summary>
    /// Tree view for the list of instances in a layer
    /// </summary>
    class RoomEditor_LayerInstancesView : LayerContentsView<GMRInstance>
    {
        protected override string GetSourceInfo(GMRInstance _item)
        {
            // An instance's source is its object's name, or empty when it has no object.
            return _item.objectId != null ? _item.objectId.name : "";
        }
    }

    /// <summary>
    /// Tree view for the list of graphics in a layer
    /// </summary>
    class RoomEditor_LayerGraphicsView : LayerContentsView<GMRItem>
    {
        protected override string GetSourceInfo(GMRItem _item)
        {
            // Checks run in order and the first match wins: sprite graphic, then sequence graphic,
            // then any other graphic; other item types give an empty string.
            GMSprite sprite                = null;
            var spriteGraphic              = _item as GMRSpriteGraphic;
            if (spriteGraphic != null)
                sprite                      = spriteGraphic.spriteId.resource as GMSprite;
            else
            {
                var sequenceGraphic         = _item as GMRSequenceGraphic;
                if (sequenceGraphic != null)
                    return sequenceGraphic.sequenceId != null ? sequenceGraphic.sequenceId.name : "";
                var graphic                 = _item as GMRGraphic;
                if (graphic != null)
                    sprite                  = graphic.spriteId.resource as GMSprite;
            }

            return sprite == null ? "" : sprite.name;
        }
    }
}
