/*
 * Shows a list-valued property of a bound resource as a flat tree with one node per entry, each
 * built from a named GUI layout. Binding a tile layer binds its tile set instead. When the
 * property changes, existing nodes are matched to entries by Tag and reordered, new nodes are
 * built, and unmatched ones are dropped. When the library is editable, a drag-and-drop reorder
 * writes the node order back to the property as one undoable action. Any entry that no longer has
 * a node is then deleted. Subclasses override only the layout name and the undo label.
 */
using System.Collections.Generic;
using System.Linq;

using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.RoomEditor.TileEditing
{
    public class RoomEditor_TileEditing_Library<T> : TreeView where T : ResourceBase
    {
        #region Gadget Styling
        
        /// <summary>
        /// Style switch. It enables in-place label renaming, label context menus on nodes and drag
        /// reordering. When false, label context menus are destroyed.
        /// </summary>
        [CSS("editable", "whether the library is editable")]
        public bool Editable
        {
            get;
            set;
        }
        
        #endregion

        #region Internals

        /// <summary>
        /// Name of the layout created for each new node; WindowManager builds it through Module.
        /// </summary>
        protected virtual string LibraryNodeLayout
        {
            get { return "TileEditing_LibraryNode"; }
        }
        
        protected virtual string ReorderUndoAction
        {
            get { return "Reorder Library"; }
        }
        
        /// <summary>
        /// Follows the parent window's Owner to a RoomEditorModule and returns its IDEPackage; null
        /// when there is no window or the owner is some other type.
        /// </summary>
        protected ModulePackage Module
        {
            get
            {
                Window wind = GetParentWindow();
                if (wind != null)
                {
                    RoomEditorModule mod = wind.Owner as RoomEditorModule;
                    if (mod != null)
                        return mod.IDEPackage;
                }
                
                return null;
            }
        }
        
        #endregion
        
        #region GUI
        
        /// <summary>
        /// Every node drop goes through Library_NodeDropped, which only acts when the library is
        /// editable.
        /// </summary>
        public RoomEditor_TileEditing_Library()
        {
            OnNodeDropped.DoEveryTime(Library_NodeDropped);
        }

        /// <summary>
        /// A tile layer is swapped for its tile set, so the bound property is read from the tile
        /// set; a layer without a tile set unbinds the library. Binding only happens when
        /// BindPropertyName has been set.
        /// </summary>
        public override void BindModelObject(IChangeable _obj)
        {
            GMRTileLayer tileLayer = _obj as GMRTileLayer;
            if (tileLayer != null)
            {
                if (tileLayer.tilesetId != null)
                    _obj = tileLayer.tilesetId;
                else
                    _obj = null;
            }
            
            if (_obj != null)
            {
                if (!string.IsNullOrEmpty(BindPropertyName))
                    BindObjectProperty(_obj);
            }
            else
            {
                UnbindModelObject();
            }
        }

        /// <summary>
        /// Any value that is not an IList of T clears the tree. Otherwise the current nodes are
        /// copied as removal candidates, and AddLibraryNodes takes each reused node off that list.
        /// Whatever remains is removed.
        /// </summary>
        protected override void SetFromBoundProperty(object _propertyValue)
        {
            IList<T> contents = _propertyValue as IList<T>;
            
            if (contents == null)
            {
                RemoveAllNodes();
                DirtyLayout();
                return;
            }
            
            List<TreeViewNode> oldNodes = new List<TreeViewNode>(Nodes);
            
            ((GUIStyle)RootNode).StyleName = StyleName + "_node";
            
            // First add / update nodes for the tile sets
            AddLibraryNodes(contents, oldNodes);
            
            // Now remove old nodes
            bool modified = false;
            // Removed nodes are also dropped from the selection. If that changed the selection,
            // SelectedNode moves to the first node still selected (or null) and listeners are
            // told.
            foreach (TreeViewNode node in oldNodes)
            {
                RemoveNode(node);
                modified |= SelectedNodes.Remove(node);
            }
            
            if (modified)
            {
                if (!SelectedNodes.Contains(SelectedNode))
                    SelectedNode = SelectedNodes.Count > 0 ? SelectedNodes[0] : null;
                
                if (OnSelectedNodesChanged.HasListeners)
                    OnSelectedNodesChanged.Throw(SelectedNodes);
            }
            
            DirtyLayout();
        }
        
        /// <summary>
        /// Walks the entries in order so the tree ends up in the same order as the list. Nodes are
        /// found by reference equality of Tag to the entry.
        /// </summary>
        protected void AddLibraryNodes(IList<T> _contents, List<TreeViewNode> _oldNodes)
        {
            if (_contents == null)
                return;
            
            foreach (T entry in _contents)
            {
                TreeViewNode node = _oldNodes.FirstOrDefault(_x => _x.Tag == entry);
                // A node already in the tree is taken out and appended at the end of its parent.
                // Doing this for every entry in sequence rebuilds the list order. Its gadgets are
                // rebound only where they point at a different object.
                if (node != null && node.ParentNode != null)
                {
                    TreeViewNode nodeParent = node.ParentNode;
                    nodeParent.RemoveNode(node);
                    nodeParent.Nodes.Add(node);      // Add() just adds the node to the end of the list, which is what we want here
                    node.ParentNode = nodeParent;
                    _oldNodes.Remove(node);
                    
                    foreach (GUIBase gadget in node.NodePanel.StackedGadgets)
                    {
                        if (gadget.BoundObject != entry)
                            gadget.BindModelObject(entry);
                    }
                    
                    RequestUpdateTreeLayout();
                }
                else
                {
                    // No match, or a match with no parent. A node is built from the layout, and a
                    // fresh node is created only when none matched. If the layout is null or
                    // empty, an unmatched entry gets no node.
                    List<IGadget> layout = Module.WindowManager.CreateLayout(LibraryNodeLayout);
                    if (layout != null && layout.Count > 0)
                    {
                        if (node == null)
                        {
                            node = new TreeViewNode();
                            node.SetExpandCollapseStyleName(NodeStyleName);
                            AddNode_Internal(node, null);
                        }
                        
                        foreach (GUIBase child in layout)
                        {
                            Label label = child as Label;
                            if (label != null)
                            {
                                // A slow double-click on the node starts editing this label in
                                // place; RenameSelectedNode relies on this handler.
                                if (Editable)
                                {
                                    node.OnMouseSlowLeftDoubleClick.DoEveryTime(
                                        (float _x, float _y, eMouseButtons _b) =>
                                        {
                                            label.EditLabelInPlace(true);
                                        }
                                    );
                                    
                                    if (label.ContextMenu != null)
                                        label.ContextMenu.AttachToGadget(node, true);
                                }
                                else if (label.ContextMenu != null)
                                {
                                    label.ContextMenu.Destroy();
                                    label.ContextMenu = null;
                                }
                            }
                            
                            node.NodeAddGadget(child);
                        }
                    }
                    
                    // Tag is what later lookups, reordering and UpdateLibrary use to map a node
                    // back to its entry.
                    if (node != null)
                    {
                        node.BindModelObject(entry);
                        ((GUIStyle)node).StyleName = StyleName + "_node";
                        node.Tag = entry;
                    }
                }
            }
        }
        
        /// <summary>
        /// Runs after any drop. The whole write-back runs inside one undoable action on
        /// BoundObject, labelled by ReorderUndoAction.
        /// </summary>
        protected void Library_NodeDropped(TreeViewNode _gadgetDropped, TreeViewNode _oldParent, TreeViewNode _newParent, int _newIndex)
        {
            if (Editable)
            {
                UndoManager.DoUndoableAction(ReorderUndoAction, BoundObject, () => { UpdateLibrary(); });
            }
        }
        
        /// <summary>
        /// Rebuilds the property from node Tags in tree order. Nodes whose Tag is not a T are
        /// skipped.
        /// </summary>
        protected void UpdateLibrary()
        {
            IList<T> oldContents = RetrieveBoundProperty() as IList<T>;
            List<T> editedContents = new List<T>();
            
            // Built new list from the nodes
            TreeViewNode selectedNode;
            foreach (TreeViewNode node in Nodes)
            {
                T entry = node.Tag as T;
                if (entry != null)
                    editedContents.Add(entry);
            }
            
            // Except is evaluated lazily, so this set is worked out in the loop below, after the
            // new list has been stored. It holds entries of the list read above with no node left.
            IEnumerable<T> toRemove = oldContents.Except(editedContents);
            
            selectedNode = SelectedNode;
            
            ResourceList<T> newContents = new ResourceList<T>(editedContents);
            
            // Storing the new list happens before the deletes run, and may rebuild the tree and
            // move the selection. The selection captured above is restored afterwards.
            SetBoundProperty(newContents);
            
            foreach (T entry in toRemove)
            {
                entry.Delete();
            }
            
            if (SelectedNode != selectedNode)
                SelectNode(selectedNode, false, false, false);
        }
        
        /// <summary>
        /// Selects the node whose Tag is this exact instance. A null or unknown entry clears the
        /// selection.
        /// </summary>
        public void SelectNode(T _entry)
        {
            TreeViewNode node = _entry != null ? Nodes.FirstOrDefault((_node) => { return _node.Tag == _entry; }) : null;
            
            if (node != null)
                SelectNode(node, false, true, false);
            else
                ClearSelectedNodes();
        }
        
        /// <summary>
        /// Same lookup for a base-typed resource; only Tags that are a T can match.
        /// </summary>
        public void SelectNode(ResourceBase _entry)
        {
            TreeViewNode node = _entry != null ? Nodes.FirstOrDefault((_node) => 
            { 
                T t = _node.Tag as T;
                return t != null && t == _entry; 
            }) : null;
            
            if (node != null)
                SelectNode(node, false, true, false);
            else
                ClearSelectedNodes();
        }
        
        /// <summary>
        /// Fakes a slow double-click on the selected node, which starts the in-place label edit
        /// hooked up for editable libraries.
        /// </summary>
        public void RenameSelectedNode()
        {
            if (SelectedNode != null)
                SelectedNode.MouseSlowLeftDoubleClick(0.0f, 0.0f, 0);
        }
        
        #endregion
    }
}
