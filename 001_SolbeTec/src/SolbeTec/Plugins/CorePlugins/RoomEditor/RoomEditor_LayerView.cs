/*
 * Shows a room's layers as a tree and keeps that tree and the room's layers in step. AddLayerNodes
 * builds one node per layer, recursing into sub-layers. It reuses nodes whose Tag already holds
 * the layer, sets each node's icon, drop rules and margin colour, and wires its mouse and key
 * handlers. UpdateLayerList goes the other way and pushes the tree's order back into the room
 * through its GMRoomAdapter. When the bound property is set, the BoundList setter subscribes
 * LayerView_LayerChanged on each layer, so inheritance changes recolour the matching node. Destroy
 * clears that list. Deletes and drops are refused when they touch a layer whose hierarchy is
 * frozen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Core.CoreOS.System;
using Core.Graphics;
using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.CorePlugins.RoomEditor
{
	///<summary>Room editor tree view for editing GMRLayers</summary>
	internal class RoomEditor_LayerView : LayerView<GMRLayer, GMRLayer>
	///<side>IDE</side>
	{
		/// <summary>
		/// Only an exact GMRLayer counts as a folder here; the comparison uses the runtime type, so
		/// a subclass does not match.
		/// </summary>
		private static readonly Type BasicFolderType = typeof (GMRLayer);
		
		/// <summary>
		/// The layers that currently have LayerView_LayerChanged subscribed. It is null before the
		/// first bind and after Destroy.
		/// </summary>
		protected ResourceList<GMRLayer> m_boundList = null;
		
		
		[CSS("inherit_sublayers_colour", "Colour for when the layer is inheriting sub layers")]
		public Colour InheritColour { get; set; }
		
		[CSS("has_parent_colour", "Colour for when the layer has a parent but is not inheriting sub layers")]
		public Colour ParentColour { get; set; }
		
		[CSS("background_icon", "icon for background layers")]
		public string BackgroundIcon { get; set; }
		
		[CSS("instance_icon", "icon for instance layers")]
		public string InstanceIcon { get; set; }
		
		[CSS("asset_icon", "icon for asset layers")]
		public string AssetIcon { get; set; }
		
		[CSS("tile_icon", "icon for tile layers")]
		public string TileIcon { get; set; }
		
		[CSS("path_icon", "icon for path layers")]
		public string PathIcon { get; set; }
		
		[CSS("effect_icon", "icon for filter/effect layers")]
		public string EffectIcon { get; set; }
		
		[CSS("folder_icon", "icon for folder layers")]
		public string FolderIcon { get; set; }
		
		public GMRoom BoundRoom
		{
			get {return BoundObject as GMRoom; }
		}
		
		
		protected RoomEditorModule OwnerRoomEditorModule
		{
			get {return OwnerModule as RoomEditorModule; }
		}
		
		protected ResourceList<GMRLayer> BoundList
		{
			set
			{
				// Only the difference between the old and new lists is subscribed or unsubscribed.
				// For example, going from {A,B} to {B,C} starts watching C, stops watching A and
				// leaves B alone, so B is never subscribed twice. If either list is null, the
				// whole other list is added or removed.
				IEnumerable<GMRLayer> removed = m_boundList;
				IEnumerable<GMRLayer> added = value;
				if (value != null && m_boundList != null)
				{
					added = value.Except (m_boundList);
					removed = m_boundList.Except (value);
				}
				
				if (added != null)
				{
					foreach (GMRLayer layer in added)
					{
						layer.StartWatchingForChange (LayerView_LayerChanged);
					}
				}
				if (removed != null)
				{
					foreach (GMRLayer layer in removed)
					{
						layer.StopWatchingForChange (LayerView_LayerChanged);
					}
				}
				
				m_boundList = value;
			}
		}
		
		public RoomEditor_LayerView ()
		{
			StyleName = "room_layer_view";
		}
		
		public override void Destroy ()
		{
			// Assigning null unsubscribes every bound layer before the base teardown, so layer
			// changes no longer reach this view.
			BoundList = null;
			base.Destroy ();
		}
		
		
		protected override void InitialiseCommands ()
		{
			SelectNodes select_nodes = SelectLayerNodes;
			DeleteNodes delete_nodes = DeleteLayerNodes;
			RenameLayer rln = RenameSelectedLayerNode;
			
			// Registers three commands with this view as their owner. Their ids are kept in
			// m_commandIds.
			m_commandIds = new List<long> (3);
			m_commandIds.Add (Command.add (select_nodes, this, SelectLayers, "", "scroll to and select the tree view node associated with the given layer", "function"));
			m_commandIds.Add (Command.add (delete_nodes, this, DeleteLayers, "", "delete the given layers", "function"));
			m_commandIds.Add (Command.add (rln, this, RenameSelectedLayer, "", "rename the selected layer", "function"));
		}
		
		protected override void LayerView_OnSetFromBoundProperty (ResourceList<GMRLayer> _layers)
		{
			// A new list is built on each call, so the setter's diff compares separate list
			// instances by their layer contents.
			ResourceList<GMRLayer> all_layers = new ResourceList<GMRLayer> ();
			RetrieveAllLayers (_layers, all_layers);
			BoundList = all_layers;
		}
		
		protected void LayerView_LayerChanged (object _sender, string _property)
		{
			// Margin colour depends on inheritance, so other property changes leave the node
			// untouched.
			if (_property == "inheritSubLayers" || _property == "inheritedLayer")
			{
				SetNodeColour (_sender as GMRLayer);
			}
		}
		
		
		protected override void AddLayerNodes (ResourceList<GMRLayer> _layers, TreeViewNode _parent, IModule _ownerModule, List<TreeViewNode> _oldNodes)
		{
			RoomEditorModule rem = _ownerModule as RoomEditorModule;
			
			foreach (GMRLayer layer in _layers)
			{
				TreeViewNode node = _oldNodes.FirstOrDefault (x=>x.Tag == layer);
				
				//recycle node if one exists
				if (node != null && node.ParentNode != null)
				{
					// for us since the node has a parent its for a particular layer, so we need to move it to the root node
					node.ParentNode.RemoveNode (node);
					// The node is taken out of _oldNodes once moved, so a later layer or a
					// recursive call cannot claim it again.
					_parent.Nodes.Add (node);
					node.ParentNode = _parent;
					_oldNodes.Remove (node);
					
					// Gadgets in the reused panel may still be bound to a different object, so
					// each one is rebound to this layer.
					foreach (GUIBase gadget in node.NodePanel.StackedGadgets)
					{
						if (gadget.BoundObject != layer)
						{
							gadget.BindModelObject (layer);
						}
					}
					
					// always rebuild the sub-layer nodes because the child layers
					// it holds may have changed while we weren't looking
					m_updateNodes = true;
				}
				// otherwise create a new node
				else
				{
					//check this because it can return null
					List<IGadget> view_contents = Command.execute_object (CreateLayerNodeContents, _ownerModule, layer) as List<IGadget>;
					// The first gadget returned creates the node and sets its styles. Any later
					// gadgets are stacked into the same node panel, and every gadget is bound to
					// the layer.
					if (view_contents != null)
					{
						foreach (GUIBase contents_root in view_contents)
						{
							if (node == null)
							{
								node = AddNode (contents_root, _parent);
								node.StyleName = StyleName + "_node";
								node.NodePanel.StyleName = StyleName + "_node_panel";
							}
							else
							{
								node.NodeAddGadget (contents_root);
							}
							
							contents_root.BindModelObject (layer);
						}
					}
					
					if (node != null)
					{
						// handle editable name label
						Label edit_label = node.FindGadget<Label> ("layer_editlabel", true);
						if (edit_label != null)
						{
							// The node starts expanded unless the module lists this layer id as
							// collapsed. With no module or no list, it is always expanded.
							if (rem != null && rem.CollapsedLayers != null)
							{
								node.Expanded = !rem.CollapsedLayers.Contains (layer.id);
							}
							else
							{
								node.Expanded = true;
							}
							
							// Double-click toggles expansion and also asks the window's owner to
							// open the layer properties.
							node.OnMouseLeftDoubleClick += (float _mx, float _y, eMouseButtons _butt) =>
							{
								node.Expanded = !node.Expanded;
								
								// open the props window with us also
								Window win = GetParentWindow ();
								if (win != null && win.Owner != null)
								{									
									Command.execute_object ("open_layer_properties", win.Owner);
								}	
							};	
							
							// A slow double-click starts an in-place rename of the layer name
							// label.
							node.OnMouseSlowLeftDoubleClick += (float _mx, float _my, eMouseButtons _butt) =>
							{
								edit_label.EditLabelInPlace (true);
							};
							
							if (edit_label.ContextMenu != null)
							{
								// Attaching the label's context menu to the node makes it
								// available anywhere on the row.
								edit_label.ContextMenu.AttachToGadget (node, true);
							}
						}
						// and also for the icon
						Image icon = node.FindGadget<Image> ("layer_icon", true);
						if (icon != null)
						{
							// The icon is chosen by the layer's runtime type name;
							// GetLayerImagePath maps it to the matching CSS icon.
							icon.ImagePath = GetLayerImagePath (layer.GetType ().Name);
						}
						
						// Folder layers accept drops only into themselves, never above or below.
						if (layer.GetType ().Name == "GMRLayer")
						{
							node.CanDropInto = true;
							node.CanDropBelow = false;
							node.CanDropAbove = false;
						}
						
						node.OnKeyDown += LayerView_KeyDown;
						node.Tag = layer;
						SetNodeColour (node, layer);
					}
				}
				
				if (node != null)
				{
					// dragged nodes are added as children of a folder node, and as siblings of any other node
					node.AddDraggedNodesAsSibling = layer.GetType () != BasicFolderType;
					
					// also add the sub-layers nodes
					ResourceList<GMRLayer> sublayers = RetrieveSubLayers (layer);
					if (sublayers != null)
					{
						// The recursion shares the same _oldNodes, so sub-layer nodes are reused
						// too and end up under this node.
						AddLayerNodes (sublayers, node, _ownerModule, _oldNodes);
					}
				}
			}
		}
		
		protected string GetLayerImagePath (string _layertype)
		{
			switch (_layertype)
			{
				// any of these changes needs to be also reflected in RoomEditorModule.OpenLayerProperties()
				case "GMRInstanceLayer": return InstanceIcon;
				case "GMRBackgroundLayer": return BackgroundIcon;
				case "GMRTileLayer": return TileIcon;
				case "GMRAssetLayer":  return AssetIcon;
				case "GMRPathLayer":  return PathIcon;
				case "GMREffectLayer":  return EffectIcon;
				case "GMRLayer":  return FolderIcon;
			}
			
			// Any unlisted type name gets an empty image path.
			return "";
		}
		
		
		protected void SetNodeColour (GMRLayer _layer)
		{
			if (_layer != null)
			{
				var node_gadgets = new List<GUIBase> ();
				// Searches every TreeViewNode under this view and takes the first whose Tag is
				// this layer. If no node matches, nothing changes.
				FindGadgets (typeof (TreeViewNode), node_gadgets, true, false, true);
				TreeViewNode node = node_gadgets.FirstOrDefault (x => x.Tag == _layer) as TreeViewNode;
				if (node != null)
				{
					SetNodeColour (node, _layer);
				}
			}
		}
		
		protected void SetNodeColour (TreeViewNode _node, GMRLayer _layer)
		{
			// Layers that inherit from another layer get InheritColour as their margin; all others
			// get opaque black.
			if (_layer.inheritedLayer != null)
			{
				_node.NodePanel.MarginColour = InheritColour;
			}
			else
			{
				_node.NodePanel.MarginColour = Colour.NOALPHA_Black;
			}
		}
		
		
		protected override void UpdateLayerList ()
		{
			GMRoom room = BoundRoom;
			if (room != null)
			{
				// only trigger the resource's updated events when all other changes
				// have been made, this ensures we have limited the number of adapted related messages
				UndoAction action = UndoManager.CurrentAction;
				// The hooks only go on an undo action that is still being built. Later undo and
				// redo of that action then set updatingLayers to true before replaying and back to
				// false once it completes.
				if (action != null && action.ActionState == eUndoActionState.BUILDING)
				{
					Action pre_action = () =>
					{
						room.adapter<GMRoomAdapter>().updatingLayers = true;
					};
					Action post_action = () =>
					{
						room.adapter<GMRoomAdapter>().updatingLayers = false;
					};
					
					action.OnUndoActionBegin += pre_action;
					action.OnRedoActionBegin += pre_action;
					action.OnUndoActionComplete += post_action;
					action.OnRedoActionComplete += post_action;
				}
				
				
				// folder_map is filled by the UpdateLayerList overload as it walks the tree from
				// RootNode, and is passed on together with the updated list.
				ResourceList<GMRLayer> root_list = new ResourceList<GMRLayer> ();
				Dictionary<GMRLayer, ResourceList<GMRLayer>> folder_map = new Dictionary<GMRLayer, ResourceList<GMRLayer>> ();
				
				// get the current set of top level layers
				RetrieveAllLayers (BoundLayers, root_list);
				// update the layers from the layer view
				ResourceList<GMRLayer> updated_list = UpdateLayerList (RootNode, root_list, folder_map);
				
				// now update the room with the new layer set
				room.adapter<GMRoomAdapter> ().UpdateLayers (updated_list, folder_map);
				
				// cleanly delete all the layers from the comparison ResourceList so they dont remove their child resources
				// otherwise those that were used to update the room control will get deleted as well, despite being still referenced by the undo system
				foreach (GMRLayer layer in root_list)
				{
					layer.Delete ();
				}
			}
		}
		
		
		protected override void DeleteLayerNodes (List<TreeViewNode> _nodes)
		{
			// don't allow deletion of any frozen layers
			List<string> frozenLayers = new List<string> ();
			// Collects the frozen layers among those selected, plus any frozen descendant that is
			// not itself selected.
			foreach (TreeViewNode node in _nodes)
			{
				GMRLayer layer = node.Tag as GMRLayer;
				if (layer != null) 
				{
					if (layer.hierarchyFrozen) 
					{
						frozenLayers.Add (layer.name);
					}
					foreach (GMRLayer sublayer in (layer.layers as IReadOnlyList<GMRLayer>).RetrieveAllSubLayers ()) 
					{
						if (_nodes.FindIndex (_x => _x.Tag == sublayer) == -1 && sublayer.hierarchyFrozen)
						{
							frozenLayers.Add (sublayer.name);
						}
					}
				}
			}
			
			// help the user out here, so they know why their deletion was prevented
			int fCount = frozenLayers.Count;
			if (fCount > 0) 
			{
				bool many = fCount > 1;
				string layers = frozenLayers [0];
				if (many) 
				{
					foreach (string name in frozenLayers.Skip (1))
					{
						layers += ", " + name;
					}
				}
				ValidationHelper.WarningDialog = MessageDialog.ShowWarning
					("Validation_Error", many ? "Validation_LayersFrozen" : "Validation_LayerFrozen", new string[]{layers},
					true, "cloud.Room Editor.Confirm Dialogs.LayerFrozenConfirm", -1);
				// A single frozen layer cancels the whole deletion; no other layers are removed.
				return;
			}
			
				
			// The room and all of its layers are handed to the undo manager as the resources that
			// the action changes.
			List<GMRoom> children = BoundRoom.RetrieveAllChildRooms (false);
			bool hasChildren = children.Count > 0;
			List<ResourceBase> controllers = new List<ResourceBase> ();
			
			controllers.Add (BoundRoom);
			controllers.AddRange (BoundRoom.layers.RetrieveAllSubLayers ());
			
			RoomEditorModule ownerModule = OwnerRoomEditorModule;
			if (ownerModule != null)
			{
				ConfirmDialog.ConfirmDialogResult confirmCB = (result) =>
				{
					if (result != ConfirmDialog.eResult.FALSE)
					{
						// to ensure focus remains on us after the confirm dialog dismisses
						ownerModule.IDEPackage.WindowManager.SetFocus (this, true, false, true);
						
						// Child rooms and their layers join the undo set only once the user has
						// confirmed.
						foreach (GMRoom child in children)
						{
							controllers.Add (child);
							controllers.AddRange (child.layers.RetrieveAllSubLayers ());
						}
						UndoManager.DoUndoableAction ("Delete Room Layer(s)", controllers, () =>
						{
							// Without child rooms the callback is only ever called with YES. With
							// child rooms, any result other than FALSE deletes the nodes.
							if (result == ConfirmDialog.eResult.YES || hasChildren)
							{
								base.DeleteLayerNodes (_nodes);
							}
						});
					}
				};
				
				if (hasChildren)
				{
					// do dialog here
					List<string> tokens = new List<string> ();
					string primaryString = "RoomEditor_ParentItemDeleteWarning";
					string secondaryString = "RoomEditor_ConfirmDeleteParentLayers";
					string cookieTag = "cloud.Room Editor.Confirm Dialogs.parentRoomLayerDeleteConfirm";
					
					// Tokens are the child room names with a leading space, then the layer names
					// on a new line. For example, nodes for A and B give "\nA, B" once TrimEnd
					// strips the trailing ", ".
					tokens.Add (" " + RoomEditorModule.CreateNameListString (children));
					string nodeList = "\n";
					foreach (TreeViewNode node in _nodes)
					{
						if (node.Tag is GMRLayer)
						{
							nodeList += ((GMRLayer)node.Tag).name + ", ";
						}
					}
					nodeList = nodeList.TrimEnd (',', ' ');
					tokens.Add (nodeList);
					
					ConfirmDialog cd = RoomEditorModule.CreateConfirmDeleteDialog (primaryString, confirmCB, secondaryString, tokens, cookieTag); 
					// The dialog is stored on the module; a selection change in this view clears
					// it.
					ownerModule.ActionConfirmDialog = cd;
				}
				else
				{
					confirmCB (ConfirmDialog.eResult.YES);
				}
			}
		}
		
		
		protected override void LayerView_SelectionChanged (List<TreeViewNode> _selectedNodes)
		{
			RoomEditorModule rlm = OwnerRoomEditorModule;
			if (rlm != null)
			{
				// Changing the selection discards any pending confirm dialog, so it cannot act on
				// a stale selection.
				rlm.ActionConfirmDialog = null;
			}
			
			base.LayerView_SelectionChanged (_selectedNodes);
		}
		
		protected void RenameSelectedLayerNode (ResourceBase _ownerObject)
		{
			// Acts only when the command targets this view's bound room, and needs exactly one
			// selected node; otherwise the error sound plays.
			if (_ownerObject == BoundObject)
			{
				if (SelectedNodes != null && SelectedNodes.Count == 1)
				{
					Label edit_label = SelectedNode.FindGadget<Label> ("layer_editlabel", true);
					if (edit_label != null)
					{
						edit_label.EditLabelInPlace (true);
					}
				}
				else
				{
					SystemErrorSound.Play ();
				}
			}
		}
		
		protected override bool IsValidDropTarget (TreeViewNode _dropNode, TreeViewNode _targetNode)
		{
			if (_dropNode == null)
			{
				return false;
			}
			if (!base.IsValidDropTarget (_dropNode, _targetNode))
			{
				return false;
			}
			if (!NodeExists (_dropNode, null))
			{
				return false;
			}
			
			return true;
		}
		
		protected void PreProcessDroppedGadgets (List<GUIBase> _droppedGadgets)
		{
			// Gathers every layer that sits in the layers collection of a dragged layer.
			HashSet<GMRLayer> allLayersReferenced = new HashSet<GMRLayer> ();
			foreach (GUIBase gadget in _droppedGadgets)
			{
				TreeViewNode node = gadget as TreeViewNode;
				if (node != null)
				{
					GMRLayer layer = node.Tag as GMRLayer;
					if (layer != null)
					{
						var layers = layer.layers;
						if (layers != null) 
						{
							allLayersReferenced.UnionWith (layers);
						}
					}
				}
			}
			
			List<GUIBase> preprocesed = new List<GUIBase> ();
			foreach (GUIBase gadget in _droppedGadgets)
			{
				TreeViewNode node = gadget as TreeViewNode;
				if (node != null)
				{
					GMRLayer layer = node.Tag as GMRLayer;
					// A dragged layer inside another dragged layer is dropped from the list. For
					// example, dragging folder F together with its child L keeps only F, and L
					// moves with it. Non-node gadgets and nodes without a layer are removed as
					// well.
					if (layer != null && !allLayersReferenced.Contains (layer))
					{
						preprocesed.Add (gadget);
					}
				}
			}
			
			_droppedGadgets.Clear ();
			_droppedGadgets.AddRange (preprocesed);
		}
		
		protected override void ReceiveDroppedGadgets (List<GUIBase> _droppedGadgets, TreeViewNode _targetNode, NodePreDropVerification _preHandleVerification = null)
		{
			// Blocks moving layers out of a frozen parent. Each frozen parent is listed once,
			// however many of its children are dragged.
			List<string> frozenLayers = new List<string> ();
			foreach (GUIBase gadget in _droppedGadgets)
			{
				TreeViewNode node = gadget as TreeViewNode;
				if (node != null)
				{
					GMRLayer layer = node.Tag as GMRLayer;
					if (layer != null)
					{
						GMRLayer parent_layer = layer.parent.resource as GMRLayer;
						if (parent_layer != null && !frozenLayers.Contains (parent_layer.name) && parent_layer.hierarchyFrozen)
						{
							frozenLayers.Add (parent_layer.name);
						}
					}
				}
			}
			
			int fCount = frozenLayers.Count;
			if (fCount > 0) 
			{
				bool many = fCount > 1;
				string layers = frozenLayers [0];
				if (many) 
				{
					foreach (string name in frozenLayers.Skip (1))
					{
						layers += ", " + name;
					}
				}
				ValidationHelper.WarningDialog = MessageDialog.ShowWarning
					("Validation_Error", many ? "Validation_LayersFrozen" : "Validation_LayerFrozen", new string[]{layers},
					true, "cloud.Room Editor.Confirm Dialogs.LayerFrozenConfirm", -1);
				return;
			}	
				
			// Filtering runs only after the frozen check has passed, and it edits the list that
			// the base class then receives.
			PreProcessDroppedGadgets (_droppedGadgets);
			base.ReceiveDroppedGadgets (_droppedGadgets, _targetNode, _preHandleVerification);
		}
		
		protected override void FindDroppedGadgetParentAndIndex (GUIBase _dropped, TreeViewNode _dropTargetNode, TreeViewNode _preceeding,
			TreeViewNode _succeeding, out TreeViewNode _parent, out int _index)
		{
			base.FindDroppedGadgetParentAndIndex (_dropped, _dropTargetNode, _preceeding, _succeeding, out _parent, out _index);
			
			// After the base works out the target, a frozen parent layer clears the result to null
			// and -1 and shows the frozen-layer warning.
			if (_parent != null) 
			{
				GMRLayer parent_layer = _parent.Tag as GMRLayer;
				if (parent_layer != null && parent_layer.hierarchyFrozen) 
				{
					_parent = null;
					_index = -1;
					
					ValidationHelper.WarningDialog = MessageDialog.ShowWarning
						("Validation_Error", "Validation_LayerFrozen", new string[]{parent_layer.name},
						true, "cloud.Room Editor.Confirm Dialogs.LayerFrozenConfirm", -1);
				}
			}
		}
	}
}
