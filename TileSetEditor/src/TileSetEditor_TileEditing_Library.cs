/*
 * A tree view that shows a bound list of resources as one root-level node per entry, building each
 * node's gadgets from a named layout. SetFromBoundProperty keeps the tree in step with the list:
 * it reuses any node whose Tag is the same entry object, moves nodes into list order and removes
 * the rest. When the user drags a node, Library_NodeDropped runs UpdateLibrary as an undoable
 * action. UpdateLibrary writes the tree order back to the bound property as a new list and deletes
 * entries that are no longer present.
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

namespace SolbeTec.Plugins.TileSetEditor;

public class TileSetEditor_TileEditing_Library<T> : TreeView where T : ResourceBase
{
	[CSS("editable", "whether the library is editable", default(eCSSMode))]
	public bool Editable { get; set; }

	protected virtual string LibraryNodeLayout => "TileEditing_LibraryNode";
	protected virtual string ReorderUndoAction => "Reorder Library";

	/// <summary>
	/// Non-null only when the parent window is owned by a TileSetEditorModule; AddLibraryNodes uses
	/// it to build the gadgets for new nodes.
	/// </summary>
	protected ModulePackage Module
	{
		get
		{
			var root = GetParentWindow();
			if (root != null)
				if (root.Owner is TileSetEditorModule module)
					return module.IDEPackage;
			return null;
		}
	}

	public TileSetEditor_TileEditing_Library() => OnNodeDropped.DoEveryTime(Library_NodeDropped);

	public override void BindModelObject(IChangeable _obj)
	{
		// A tile layer is replaced by its tile set, so a layer without a tile set unbinds the
		// library.
		if (_obj is GMRTileLayer layer)
			if (layer.tilesetId != null)
				_obj = layer.tilesetId;
			else
				_obj = null;

		if (_obj != null)
		{
			// A non-null object with no property name set is not bound at all.
			if (!string.IsNullOrEmpty(BindPropertyName))
				BindObjectProperty(_obj);
		}
		else // bind object is null
			UnbindModelObject();
	}

	protected override void SetFromBoundProperty(object _propertyValue)
	{
		// Any value that is not a list of T, null included, clears the tree.
		if (_propertyValue is not IList<T> library)
		{
			RemoveAllNodes();
			DirtyLayout();
			return;
		}

		// Snapshot of the current nodes; AddLibraryNodes takes out each node it reuses, so
		// whatever is left afterwards is stale and gets removed.
		List<TreeViewNode> oldNodes = new(Nodes);

		RootNode.StyleName = StyleName + "_node";
		AddLibraryNodes(library, oldNodes);

		var selectionModified = false;
		foreach (var node in oldNodes)
		{
			RemoveNode(node);
			selectionModified |= SelectedNodes.Remove(node);
		}

		// If stale nodes were selected, the primary selection falls back to the first remaining
		// selected node or to null, and listeners get the new selection.
		if (selectionModified)
		{
			if (!SelectedNodes.Contains(SelectedNode))
				SelectedNode = SelectedNodes.Count > 0 ? SelectedNodes[0] : null;
			if (OnSelectedNodesChanged.HasListeners)
				OnSelectedNodesChanged.Throw((object)SelectedNodes);
		}

		DirtyLayout();
	}

	protected void AddLibraryNodes(IList<T> _contents, List<TreeViewNode> _oldNodes)
	{
		if (_contents == null)
			return;

		foreach (var entry in _contents)
		{
			// Nodes are matched to entries by reference identity of the model object stored in
			// Tag.
			var node = _oldNodes.FirstOrDefault(x => x.Tag == entry);
			if (node is
			    {ParentNode: not null} // must have been matured previously, this is a sort of 'cached' node based on model object identity
			)
			{
				// 'rehome' the node
				var parent = node.ParentNode;
				// Removing and re-adding moves the node to the end, so the children end up in list
				// order: list [B, A] with nodes [A, B] moves B to give [A, B], then A to give [B,
				// A].
				parent.RemoveNode(node);
				parent.Nodes.Add(node);
				node.ParentNode = parent;
				_oldNodes.Remove(node);

				// attempt to rebind gadgets that may be interested in the new model object
				foreach (var gadget in node.NodePanel.StackedGadgets)
					if (gadget.BoundObject != entry)
						gadget.BindModelObject(entry);

				RequestUpdateTreeLayout();
			}
			else // need to create new node
			{
				// New gadgets are built only for entries without a reusable node; if the layout
				// yields none, no gadgets are added.
				var gadgets = Module.WindowManager.CreateLayout(LibraryNodeLayout);
				if (gadgets is {Count: > 0})
				{
					// A snapshot node that has no parent is filled with the new gadgets; otherwise
					// a fresh root-level node is created.
					if (node == null)
					{
						node = new();
						node.SetExpandCollapseStyleName(NodeStyleName);
						AddNode_Internal(node, null);
					}

					foreach (GUIBase newGadget in gadgets)
					{
						if (newGadget is Label label)
						{
							// Editable libraries rename through a slow double-click on the label
							// and hand the label's context menu to the node; read-only libraries
							// destroy that menu.
							if (Editable)
							{
								node.OnMouseSlowLeftDoubleClick.DoEveryTime((_x, _y, _b) => label.EditLabelInPlace(true));
								if (label.ContextMenu != null)
									label.ContextMenu.AttachToGadget(node);
							}
							else if (label.ContextMenu != null)
							{
								label.ContextMenu.Destroy();
								label.ContextMenu = null;
							}
						}

						node.NodeAddGadget(newGadget);
					}
				}

				// With no matching node and an empty layout, the entry ends up with no node.
				if (node != null)
				{
					node.BindModelObject(entry);
					node.StyleName = StyleName + "_node";
					node.Tag = entry;
				}
			}
		}
	}

	protected void Library_NodeDropped(SolbeTec.GUI.Gadgets.TreeViewNode _gadgetDropped, SolbeTec.GUI.Gadgets.TreeViewNode _oldParent, SolbeTec.GUI.Gadgets.TreeViewNode _newParent, int _newIndex)
	{
		// Drops change the bound list only when Editable is set; the change is recorded under
		// ReorderUndoAction against BoundObject.
		if (Editable)
			UndoManager.DoUndoableAction(ReorderUndoAction, BoundObject, () => UpdateLibrary());
	}

	protected void UpdateLibrary()
	{
		var oldLibrary = RetrieveBoundProperty() as IList<T>;
		var newLibrary = new List<T>();

		// The new order comes from the tree's nodes, keeping only those tagged with a T.
		foreach (var node in Nodes)
			if (node.Tag is T entry)
				newLibrary.Add(entry);

		// Except is evaluated lazily, so this comparison runs when the loop below enumerates it,
		// after the property has been replaced.
		var removedEntries = oldLibrary.Except(newLibrary);

		// update bound property
		// play it safe and make sure no other node gets selected when updating the property
		var selected = SelectedNode;

		var newProperty = new ResourceList<T>(newLibrary);
		SetBoundProperty(newProperty);

		foreach (var removedEntry in removedEntries)
			removedEntry.Delete();

		if (SelectedNode != selected)
			SelectNode(selected, false, false, false);
	}

	public void SelectNode(T _entry)
	{
		// Looks the entry up by reference; a null or unmatched entry clears the selection.
		var node = _entry != null ? Nodes.FirstOrDefault(_node => _node.Tag == _entry) : null;
		if (node != null)
			SelectNode(node, false, true, false);
		else
			ClearSelectedNodes();
	}

	public void SelectNode(ResourceBase _entry)
	{
		// Accepts any resource but matches only nodes tagged with a T equal to it.
		var node = _entry != null ? Nodes.FirstOrDefault(_node => _node.Tag is T entry && entry == _entry) : null;
		if (node != null)
			SelectNode(node, false, true, false);
		else
			ClearSelectedNodes();
	}

	public void RenameSelectedNode()
	{
		// Simulates the slow double-click, which starts in-place label editing only where
		// AddLibraryNodes hooked it up for an editable library.
		if (SelectedNode != null)
			SelectedNode.MouseSlowLeftDoubleClick(0, 0, 0);
	}
}
