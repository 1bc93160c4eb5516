/*
 * Keeps the image editor's layer tree and a sprite's layer list in step, in both directions. When
 * the bound property changes, the base view rebuilds nodes through AddLayerNodes, which reuses old
 * nodes by their Tag and builds new ones from window layouts; folders are then expanded and the
 * owner panel is told. Drags, deletions and shifts go the other way: UpdateLayerList reads the
 * tree back into folder and sprite layer lists. IgnoreBoundPropertyChange is raised during those
 * writes, and during undo or redo of a drop, so the view does not rebuild from half-written lists.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Styles;
using Core.CoreOS.Input;
using Core.CoreOS.Graphics;
using SolbeTec.GUI.Utils;
using SolbeTec.Plugins.CorePlugins.RoomEditor;
using SolbeTec.GUI.GUIElements;
using FontStyle = SolbeTec.GUI.GUIElements.YYFontStyle;
using Graphics = Core.CoreOS.Graphics.Graphics;

namespace SolbeTec.Plugins.CorePlugins.ImageEditor
{
	///////////////////////////////////////////////////////////////////////////
	// Class ImageLayerTreeView

	internal class ImageLayerTreeView : LayerView<GMImageLayer, GMImageFolderLayer>
	{
		///////////////////////////////////////////////////////////////////////
		// Properties

		public IWindowInterface WindowMan { get; set; }

		public LayersPanel OwnerPanel { get; set; }

		public IModule Module { get; set; }

		public ImageDataManager ImageData { get; set; }

		protected override IModule OwnerModule { get { return Module; } }


		///////////////////////////////////////////////////////////////////////
		// Methods

		public ImageLayerTreeView()
		{
			// Both handlers use OwnerPanel and WindowMan, so those properties must be set before
			// the first selection or drop happens.
			OnNodeSelected += LayerView_NodeSelected;
			OnNodeDropCompleted += NodeDropCompleted;
		}

		protected override void SetFromBoundProperty(object _propertyValue)
		{
			// The flag is raised while this view is writing layer lists itself or while a drop is
			// being undone or redone; rebuilding then would read incomplete lists.
			if (IgnoreBoundPropertyChange)
			{
				return;
			}

			base.SetFromBoundProperty(_propertyValue);

			// Expand all folders.
			TreeView.VisitNodes(RootNode, delegate(TreeViewNode _node)
			{
				if (_node.Tag is GMImageFolderLayer)
				{
					_node.Expanded = true;
				}
			});

			OwnerPanel.OnTreeRebuilt();
		}

		///////////////////////////////////////////////////////////////////////
		private void NodeDropCompleted(List<TreeViewNode> _movedNodes)
		{
			// The undo action recorded for the drop gets begin and complete hooks, so undo and
			// redo suppress rebuilds while they run and refresh the tree once at the end. If no
			// action is returned, nothing is hooked.
			UndoAction undoAction = UndoManager.GetAction(LayerNodeDroppedAction());
			if (undoAction != null)
			{
				undoAction.OnRedoActionBegin += LayerUndoRedoBegin;
				undoAction.OnRedoActionComplete += LayerUndoRedoEnd;
				undoAction.OnUndoActionBegin += LayerUndoRedoBegin;
				undoAction.OnUndoActionComplete += LayerUndoRedoEnd;
			}
		}

		///////////////////////////////////////////////////////////////////////
		protected override void LayerView_NodeDropped(TreeViewNode _gadgetDropped, TreeViewNode _oldParent, TreeViewNode _newParent, int _newIndex)
		{

		}

		private void LayerUndoRedoBegin()
		{
			IgnoreBoundPropertyChange = true;

		}

		private void LayerUndoRedoEnd()
		{
			IgnoreBoundPropertyChange = false;
			GMSprite image = BoundObject as GMSprite;
			if (image != null)
			{
				// The self-assignment goes through the layers setter after the flag is cleared, so
				// any change notification it raises reaches SetFromBoundProperty and rebuilds the
				// tree.
				image.layers = image.layers;
			}
		}

		///////////////////////////////////////////////////////////////////////
		protected override void AddLayerNodes(ResourceList<GMImageLayer> _layers, TreeViewNode _parent, IModule _ownerModule, List<TreeViewNode> _oldNodes)
		{
			foreach (GMImageLayer layer in _layers)
			{
				//Check if the node already exists before attempting to create a new one.//
				var node = _oldNodes.FirstOrDefault(x => x.Tag == layer);

				// A matched node that has a parent is moved under the new parent and taken out of
				// _oldNodes, so no later layer can claim it. A match without a parent falls
				// through and a fresh node is built.
				if (node != null && node.ParentNode != null)
				{
					node.ParentNode.RemoveNode(node);
					_parent.Nodes.Add(node);
					node.ParentNode = _parent;
					_oldNodes.Remove(node);
					m_updateNodes = true;
				}
				else
				{
					bool isFolder = layer is GMImageFolderLayer;
					// Folders and plain layers use different layouts; only the first element the
					// layout returns becomes the node's content.
					String windowStyle = isFolder ? "ImageEditor_LayerGroupNode" : "ImageEditor_LayerNode2";

					GUIBase layerNodeLayout = WindowMan.CreateLayout(windowStyle)[0] as GUIBase;
					node = base.AddNode(layerNodeLayout, _parent, -1);
					if (node != null)
					{
						node.StyleName = "layer_view_node";
						node.NodePanel.StyleName = "layer_view_node_panel";

						node.Tag = layer;
						layerNodeLayout.BindModelObject(layer);
						Label label = node.FindGadget("layer_name", true) as Label;
						if (label != null)
						{
							// A slow double-click anywhere on the node is forwarded to the name
							// label's handler.
							node.OnMouseSlowLeftDoubleClick += label.MouseSlowLeftDoubleClick;
						}
						node.OnKeyDown += LayerView_KeyDown;

						//////////////////////////////////////////
						if (!isFolder)
						{
							GUIBase icon = node.FindGadget("layer_icon", true);
							if (icon != null)
							{
								icon.OnMouseLeftDoubleClick += (_mousex, _mousey, _buttons) => OwnerPanel.ShowLayerPropertiesDialog(layer);
								icon.HandleMouseEvents = false;
							}
							// Double-clicking a plain layer node opens the properties dialog for
							// that layer.
							node.OnMouseLeftDoubleClick += (float _mousex, float _mousey, SolbeTec.Core.Utils.eMouseButtons _buttons) => OwnerPanel.ShowLayerPropertiesDialog(layer);
							node.AddDraggedNodesAsSibling = true;
						}
						else
						{
							// Folders accept drops only into themselves, never above or below, and
							// dragged nodes become their children.
							node.AddDraggedNodesAsSibling = false;
							node.CanDropInto = true;
							node.CanDropBelow = false;
							node.CanDropAbove = false;
						}

						OwnerPanel.m_layerContextMenu.AttachToGadget(node);
					}
				}

				if (node != null)
				{
					// For a plain layer the cast gives null; only a non-null result leads to
					// recursion. The same _oldNodes list is passed down, so nodes can be reused at
					// any depth.
					ResourceList<GMImageLayer> subLayers = RetrieveSubLayers(layer as GMImageFolderLayer);
					if (subLayers != null)
					{
						AddLayerNodes(subLayers, node, _ownerModule, _oldNodes);
					}
				}
			}
		}

		///////////////////////////////////////////////////////////////////////
		protected override void ReceiveDroppedFiles(IReadOnlyList<string> _fileNames, TreeViewNode _targetNode)
		{
		}


		///////////////////////////////////////////////////////////////////////
		// Drag & Drop

		protected void PreProcessDroppedGadgets(List<GUIBase> _droppedGadgets)
		{
			// Gathers the child layers of every dropped folder, then keeps only dropped nodes
			// whose layer is not among them. Example: dragging folder F, its child A and layer B
			// keeps F and B, so A moves once, inside F. Gadgets that are not tree nodes, or have
			// no layer tag, are dropped.
			HashSet<GMImageLayer> folderLayerNodes = new HashSet<GMImageLayer>();
			foreach (GUIBase gadget in _droppedGadgets)
			{
				TreeViewNode node = gadget as TreeViewNode;
				if (node != null)
				{
					GMImageFolderLayer nodeFolder = node.Tag as GMImageFolderLayer;
					if (nodeFolder != null)
					{
						List<GMImageLayer> layers = nodeFolder.adapter<GMImageFolderLayerAdapter>().GetChildLayers();
						if (layers != null)
						{
							folderLayerNodes.UnionWith(layers);
						}
					}
				}
			}

			List<GUIBase> newGadgets = new List<GUIBase>();
			foreach (GUIBase gadget in _droppedGadgets)
			{
				TreeViewNode node = gadget as TreeViewNode;
				if (node != null)
				{
					GMImageLayer layer = node.Tag as GMImageLayer;
					if (layer != null && !folderLayerNodes.Contains(layer))
					{
						newGadgets.Add(gadget);
					}
				}
			}

			// The caller's list is changed in place because the same list is then handed to the
			// base class.
			_droppedGadgets.Clear();
			_droppedGadgets.AddRange(newGadgets);
		}

		protected override void ReceiveDroppedGadgets(List<GUIBase> _droppedGadgets, TreeViewNode _targetNode, NodePreDropVerification _preHandleVerification = null)
		{
			PreProcessDroppedGadgets(_droppedGadgets);
			base.ReceiveDroppedGadgets(_droppedGadgets, _targetNode, _preHandleVerification);
		}

		protected override void UpdateLayerList()
		{
			// Raised so the writes to folder lists below do not rebuild the tree mid-update.
			IgnoreBoundPropertyChange = true;

			ResourceList<GMImageLayer> orphans = new ResourceList<GMImageLayer>();
			Dictionary<GMImageFolderLayer, ResourceList<GMImageLayer>> treeNodes = new Dictionary<GMImageFolderLayer, ResourceList<GMImageLayer>>();

			RetrieveAllLayers(BoundLayers, orphans);
			var infoLayers = UpdateLayerList(RootNode, orphans, treeNodes);
			foreach (var folder in treeNodes)
			{
				folder.Key.layers = folder.Value;
			}

			// Whatever is still in the orphan list after the tree walk is deleted.
			foreach (GMImageLayer layer in orphans)
			{
				layer.Delete();
			}

			// Cleared before the sprite's root list is set, so that assignment can rebuild the
			// tree.
			IgnoreBoundPropertyChange = false;

			// Rebuild the root.
			GMSprite image = BoundObject as GMSprite;
			if (image != null)
			{
				image.layers = infoLayers;
			}

			OwnerPanel.OnTreeUpdated();
		}

		protected override bool LayerView_KeyDown(Key _key, uint _scanCode, KeyModifiers _modifiers, bool _repeat)
		{
			// Keys are not handled here; false leaves them to other handlers.
			return false;
		}


		///////////////////////////////////////////////////////////////////////
		// Deletion/shifting/templates

		public void DeleteNode(TreeViewNode _node)
		{
			if (_node != null)
			{
				// Null is ignored. After the node is removed, the selection is cleared and the
				// tree is written back to the layer lists.
				RemoveNode(_node);
				ClearSelectedNodes();
				UpdateLayerList();
			}
		}

		/// <summary>
		/// Shifts a given node in the tree in a given direction.
		/// </summary>
		/// <param name="_node">The node to shift.</param>
		/// <param name="_direction">The direction to shift the node in.</param>
		public void ShiftTreeNode(TreeViewNode _node, int _direction)
		{
			if (_node != null)
			{
				// Shifting only moves the tree node; UpdateLayerList then carries the new order
				// into the layer lists.
				ShiftNode(_node, _direction);
				UpdateLayerList();
			}
		}




		///////////////////////////////////////////////////////////////////////
		protected void LayerView_NodeSelected(TreeViewNode _selectedNode)
		{
			// A null selection still reaches the panel as a null layer, but focus is set only when
			// a node exists.
			GMImageLayer layer = _selectedNode != null ? _selectedNode.Tag as GMImageLayer : null;

			OwnerPanel.LayerNodeSelected(layer);

			if (_selectedNode != null)
			{
				WindowMan.SetFocus(_selectedNode, true);
			}
		}
	}
}
