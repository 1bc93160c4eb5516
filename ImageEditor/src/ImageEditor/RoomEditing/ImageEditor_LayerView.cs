/*
 * Shows a room's layer hierarchy as a tree and keeps it in step with the room's layers. When the
 * bound layer list is set, the view subscribes to each layer's change events, so inheritance
 * changes recolour the matching node. Nodes are built recursively from the layers and their sub
 * layers. Nodes already on screen are reused and moved, and new ones are built from gadgets
 * returned by a command. Deletes and drags that touch a layer with a frozen hierarchy are refused
 * with a warning. Otherwise the tree order is written back to the room through its adapter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Core;
using Core.CoreOS.System;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.ImageEditor.RoomEditing
{
	// TreeView for displaying Room Layer hierarchy
	class ImageEditor_LayerView : LayerView<GMRLayer, GMRLayer>
	{
		/// <summary>
		/// The plain base layer type marks folder layers. It is compared by exact type, so
		/// subclasses never count as folders.
		/// </summary>
		private static readonly Type BasicFolderType = typeof(GMRLayer);
		[CSS("inherit_sublayers_colour","Colour for when the layer is inheriting sub layers")]
		public Colour InheritColour { get; set; }
		[CSS("has_parent_colour","Colour for when the layer has a parent but is not inheriting sub layers")]
		public Colour ParentColour { get; set; }
		[CSS("background_icon","icon for background layers")]
		public String BackgroundIcon { get; set; }
		[CSS("instance_icon","icon for instance layers")]
		public String InstanceIcon { get; set; }
		[CSS("asset_icon","icon for asset layers")]
		public String AssetIcon { get; set; }
		[CSS("tile_icon","icon for tile layers")]
		public String TileIcon { get; set; }
		[CSS("path_icon","icon for path layers")]
		public String PathIcon { get; set; }
		[CSS("effect_icon","icon for filter/effect layers")]
		public String EffectIcon { get; set; }
		[CSS("folder_icon","icon for folder layers")]
		public String FolderIcon { get; set; }
		
		public GMRoom BoundRoom { get { return BoundObject as GMRoom; } }
		
		protected ResourceList<GMRLayer> m_boundList;
		/// <summary>
		/// Subscriptions are changed only for the difference between the lists. For example, old
		/// {A,B} and new {B,C} subscribes C and unsubscribes A, and B is left alone so it is not
		/// subscribed twice. When either side is null, the whole other list counts as added or
		/// removed, so setting null unsubscribes every watched layer.
		/// </summary>
		protected ResourceList<GMRLayer> BoundList {
			set {
				IEnumerable<GMRLayer> addedLayers   = value;
				IEnumerable<GMRLayer> removedLayers = m_boundList;
				if ( value != null && m_boundList != null ) {
					addedLayers   = value.Except(m_boundList);
					removedLayers = m_boundList.Except(value); 
				}
				if ( addedLayers != null ) {
					foreach ( GMRLayer added in addedLayers ) {
						added.StartWatchingForChange(LayerView_LayerChanged);
					}
				}
				if ( removedLayers != null ) {
					foreach ( GMRLayer removed in removedLayers ) {
						removed.StopWatchingForChange(LayerView_LayerChanged);		
					}
				}
				m_boundList = value;
			}
		}
		/////////////////////////////////////////////////
		public ImageEditor_LayerView()
		{
			StyleName = "room_layer_view";
		}
		
		/////////////////////////////////////////////////
		public override void Destroy()
		{
			// Drops every layer change subscription before the base teardown runs.
			BoundList = null;
			base.Destroy();
		}
		
		/////////////////////////////////////////////////
		protected override void InitialiseCommands()
		{
			SelectNodes selnodesFunc = SelectLayerNodes;
			DeleteNodes delnodesFunc = DeleteLayerNodes;
			RenameLayer renameFunc   = RenameSelectedLayerNode;
			
			// Registers three commands on this view and keeps their ids in m_commandIds.
			m_commandIds = new List<long>(3);
			m_commandIds.Add(Command.add(selnodesFunc.Method, this, SelectLayers, "",  "scroll to and select the tree view node associated with the given layer", "function"));
			m_commandIds.Add(Command.add(delnodesFunc.Method, this, DeleteLayers, "",  "delete the given layers", "function"));
			m_commandIds.Add(Command.add(renameFunc.Method,   this, RenameSelectedLayer, "", "rename the selected layer", "function"));
		}
		
		/////////////////////////////////////////////////
		protected override void LayerView_OnSetFromBoundProperty(ResourceList<GMRLayer> _layers)
		{
			// Assigning a fresh list makes the BoundList setter compare it with the previous one
			// and update the subscriptions.
			var layers = new ResourceList<GMRLayer>();
			RetrieveAllLayers(_layers, layers);
			BoundList = layers;
		}
		
		/////////////////////////////////////////////////
		protected void LayerView_LayerChanged(object _sender, string _property)
		{
			// update colours based on changed style
			if ( _property == "inheritSubLayers" || _property == "inheritedLayer" ) {
				// A sender that is not a layer gives null, and SetNodeColour ignores null.
				SetNodeColour(_sender as GMRLayer);
			}
		}
		
		/////////////////////////////////////////////////
		protected override void AddLayerNodes(ResourceList<GMRLayer> _layers, TreeViewNode _parent, IProvideIDE _ownerModule, List<TreeViewNode> _oldNodes)
		{
			// For each layer, the node whose Tag is the same layer instance is reused when one
			// exists. The node is taken out of _oldNodes so it cannot be claimed twice. The same
			// pass then recurses into the layer's sub layers, using this node as their parent.
			foreach ( GMRLayer layer in _layers ) {
				TreeViewNode node = _oldNodes.FirstOrDefault( x => ReferenceEquals(x.Tag, layer));
				// A matching node that has no parent takes the else branch with node already set.
				// Its new content gadgets are then appended to that node instead of starting a new
				// one.
				if ( node != null && node.ParentNode != null ) {
					node.ParentNode.RemoveNode(node);
					_parent.Nodes.Add(node);
					node.ParentNode = _parent;
					_oldNodes.Remove(node);
				
					foreach ( var gadget in node.NodePanel.StackedGadgets ) {
						if ( ReferenceEquals(gadget.BoundObject, layer) == false ) {
							gadget.BindModelObject(layer);
						}
					}
					// Records that a node was moved.
					m_updateNodes = true;
				}else {
					// The first returned gadget creates the node and the rest are appended to it.
					// Each gadget is bound to the layer.
					var contents = Command.execute_object(CreateLayerNodeContents, _ownerModule, layer) as List<IGadget>;
					if ( contents != null ) {
						foreach ( var gadget in contents ) {
							var guiGadget = gadget as GUIBase;
							if ( node == null ) { 
								node = AddNode(guiGadget, _parent, -1);
								node.StyleName            = StyleName + "_node";
								node.NodePanel.StyleName  = StyleName + "_node_panel";
							}else {
								node.NodeAddGadget(guiGadget, -1);
							}
							guiGadget.BindModelObject(layer);
						}
					}
					
					if ( node != null ) {
						var labelGadget = node.FindGadget<Label>("layer_editlabel", true);
						if ( labelGadget != null ) {
							node.Expanded = true;
							// A double click toggles expansion and opens layer properties through
							// the owner of the parent window. A slow double click starts an
							// in-place rename.
							node.OnMouseLeftDoubleClick.DoEveryTime(delegate(float _mx, float _y, eMouseButtons _butt) {
								node.Expanded = !node.Expanded;
								var window = GetParentWindow();
								if ( window != null && window.Owner != null ) {
									Command.execute_object("open_layer_properties", window.Owner);
								}
							});
							node.OnMouseSlowLeftDoubleClick.DoEveryTime( delegate(float _mx, float _my, eMouseButtons _butt) {
								labelGadget.EditLabelInPlace(true);
							});
							if ( labelGadget.ContextMenu != null ) {
								labelGadget.ContextMenu.AttachToGadget(node);
							}
						}
						var iconGadget = node.FindGadget<Image>("layer_icon", true);
						if ( iconGadget != null ) { 
							// The icon is chosen by runtime type name, and unknown types get "".
							iconGadget.ImagePath = GetLayerImagePath(layer.GetType().Name);
						}
						// A folder only accepts drops into itself, never above or below it.
						if ( layer.GetType().Name == "GMRLayer" ) {
							node.CanDropInto  = true;
							node.CanDropBelow = false;
							node.CanDropAbove = false;
						}
						node.OnKeyDown.DoEveryTime(LayerView_KeyDown);
						node.Tag = layer;
						SetNodeColour(node, layer);
					}
				}
				
				if ( node != null ) {
					// Non-folder layers add dragged nodes beside themselves, and folders take them
					// as children.
					node.AddDraggedNodesAsSibling = (layer.GetType() != BasicFolderType);
					var subLayers = RetrieveSubLayers(layer);
					if ( subLayers != null ) {
						AddLayerNodes(subLayers, node, _ownerModule, _oldNodes);
					}
				}
			}
		}
		
		/////////////////////////////////////////////////
		protected string GetLayerImagePath(string _layertype)
		{
			// Matches the short type name, so a subclass of a listed layer type with another name
			// falls to the default "".
			switch (_layertype) {
				case nameof(GMRInstanceLayer)	:
					return InstanceIcon;
				case nameof(GMRBackgroundLayer)	:
					return BackgroundIcon;
				case nameof(GMRTileLayer)		:
					return TileIcon;
				case nameof(GMRAssetLayer)		:
					return AssetIcon;
				case nameof(GMRPathLayer)		:
					return PathIcon;
				case nameof(GMREffectLayer):
					return EffectIcon;
				case nameof(GMRLayer):
					return FolderIcon;
				default							:
					return "";
			}
		}
		
		/////////////////////////////////////////////////
		protected void SetNodeColour(GMRLayer _layer)
		{
			if ( _layer != null ) {
				// Searches every TreeViewNode gadget on each call and colours the first one tagged
				// with this exact layer.
				var nodes = new List<GUIBase>();
				FindGadgets(typeof(TreeViewNode), nodes, true, false, true);
				var node = nodes.FirstOrDefault((x) => ReferenceEquals(x.Tag, _layer)) as TreeViewNode;
				if ( node != null ) {
					SetNodeColour(node, _layer);
				}
			}
		}
		
		/////////////////////////////////////////////////
		protected void SetNodeColour(TreeViewNode _node, GMRLayer _layer)
		{
			// The margin colour is black when the layer has no inheritedLayer. It is InheritColour
			// when it also inherits settings, and ParentColour when it has a parent layer but does
			// not inherit.
			if ( _layer.inheritedLayer != null ) {
				if ( _layer.inheritLayerSettings ) { 
					_node.NodePanel.MarginColour = InheritColour;
				}else {
					_node.NodePanel.MarginColour = ParentColour;
				}
			}else {
				_node.NodePanel.MarginColour = Colour.NOALPHA_Black;
			}
		}
		
		/////////////////////////////////////////////////
		protected override void UpdateLayerList()
		{
			var room = BoundRoom;
			if ( room != null ) {
                // While an undo action is still being recorded, hooks are added so that
                // updatingLayers stays true during every undo or redo replay and is reset when
                // each replay completes.
                UndoAction ua = UndoManager.CurrentAction;
                if(ua != null && ua.ActionState == eUndoActionState.Creating)
                {
                    ua.OnUndoActionBegin.DoEveryTime(new Action(() => 
                    {
                        room.adapter<GMRoomAdapter>().updatingLayers = true;
                    }));
                    ua.OnRedoActionBegin.DoEveryTime(new Action(() =>
                    {
                        room.adapter<GMRoomAdapter>().updatingLayers = true;
                    }));
                    ua.OnUndoActionComplete.DoEveryTime(new Action(() =>
                    {
                        room.adapter<GMRoomAdapter>().updatingLayers = false;
                    }));
                    ua.OnRedoActionComplete.DoEveryTime(new Action(() =>
                    {
                        room.adapter<GMRoomAdapter>().updatingLayers = false;
                    }));
                }

                // Collects the current layers and rebuilds the layer list from the tree order.
                // UpdateLayerList fills parentLayerMap along the way. The adapter applies the
                // result, and then each layer in roomLayers is deleted.
                var roomLayers     = new ResourceList<GMRLayer>();
				var parentLayerMap = new Dictionary<GMRLayer, ResourceList<GMRLayer>>();
				RetrieveAllLayers(BoundLayers, roomLayers);
				var newLayers = UpdateLayerList(RootNode, roomLayers, parentLayerMap);
				room.adapter<GMRoomAdapter>().UpdateLayers(newLayers, parentLayerMap);
				foreach ( GMRLayer layer in roomLayers ) {
					layer.Delete();
				}
            }
		}
		
		/////////////////////////////////////////////////
		protected override void DeleteLayerNodes(List<TreeViewNode> _nodes)
		{
			// Gathers the names of selected layers with a frozen hierarchy. It also adds frozen
			// sub layers that are not themselves selected, for example a frozen child C of a
			// selected folder that is not in the selection. Names can repeat.
			List<string> frozenLayers = new List<string>();
			foreach ( TreeViewNode node in _nodes ) {
				GMRLayer GmLayer = node.Tag as GMRLayer;
				if ( GmLayer != null ) {
					if ( GmLayer.hierarchyFrozen ) {
						frozenLayers.Add(GmLayer.name);
					}
					foreach ( var subLayer in GMRoom.RetrieveAllSubLayers(GmLayer.layers) ) {
						if ( _nodes.FindIndex(_x => ReferenceEquals(_x.Tag, subLayer)) == -1 && subLayer.hierarchyFrozen ) {
							frozenLayers.Add(subLayer.name);
						}
					}	
				}
			}
			int errorCount = frozenLayers.Count;
			if ( errorCount > 0 ) {
				bool         multiple = (errorCount > 1);
				// Joins the names with ", ", so ["A","B"] gives "A, B". More than one name selects
				// the plural message key. Nothing is deleted while the warning is shown.
				var   layerList	      = frozenLayers[0];
				if ( multiple ) {
					 foreach ( var layer in frozenLayers.Skip(1) ) {
					 	layerList = layerList + ", " +layer;
					 }
				}
				ValidationHelper.WarningDialog = MessageDialog.ShowWarning(
				(multiple ? "Validation_Error"	 : "Validation_Error"),
				(multiple ? "Validation_LayersFrozen" : "Validation_LayerFrozen"),	new string[] { layerList }, true, "cloud.Room Editor.Confirm Dialogs.LayerFrozenConfirm", -1);
			}else {
				int childRooms = GMRoom.RetrieveAllChildRooms(BoundRoom, false).Count;
				var undoList = new List<ResourceBase>{BoundRoom};
				undoList.AddRange(GMRoom.RetrieveAllSubLayers(BoundRoom.layers));
			}
		}
		
		/////////////////////////////////////////////////
		override protected void LayerView_SelectionChanged(List<TreeViewNode> _selectedNodes)
		{
			base.LayerView_SelectionChanged(_selectedNodes);
		}
		
		/////////////////////////////////////////////////
		protected void RenameSelectedLayerNode(ResourceBase _ownerObject)
		{
			// Acts only when the command targets this view's bound object. It needs exactly one
			// selected node, and any other count plays the error sound.
			if ( _ownerObject == BoundObject ) {
				if ( SelectedNodes != null && SelectedNodes.Count == 1 ) {
					var labelGadget = SelectedNode.FindGadget<Label>("layer_editlabel", true);
					if ( labelGadget != null ) {
						labelGadget.EditLabelInPlace(true);
					}
				}else {
					SystemErrorSound.Play();
				}
			}
		}
		
		public override bool IsValidDropTarget(TreeViewNode _dropNode, TreeViewNode _targetNode)
		{
			// A drop is valid only when the node is not null, the base check passes, and the node
			// exists in this view.
			if ( _dropNode == null ) return false;
			if ( base.IsValidDropTarget(_dropNode, _targetNode) == false ) return false;
			if ( NodeExists(_dropNode) == false ) return false;
			return true;
		}
		
		protected void PreProcessDroppedGadgets(List<GUIBase> _droppedGadgets)
		{
			// Removes dropped nodes whose layer is a direct child of another dropped layer,
			// because those move with their parent. For example, dropping folder F together with
			// its child C keeps only F. Gadgets that are not layer-tagged tree nodes are also
			// removed.
			var preRemove = new HashSet<GMRLayer>();
			// get attached layers that will get removed automatically
			foreach ( var cGadget in _droppedGadgets ) {
				var node = cGadget as TreeViewNode;
				if ( node != null ) {
					GMRLayer gmLayer = node.Tag as GMRLayer;
					if ( gmLayer != null ) {
						ResourceList<GMRLayer> layers = gmLayer.layers;
						if ( layers != null ) {
							preRemove.UnionWith(layers);
						}
					}
				}
			}
			var filteredGadgets = new List<GUIBase>();
			foreach ( var cGadget in _droppedGadgets ) {
				var node = cGadget as TreeViewNode;
				if ( node != null ) {
					GMRLayer gmLayer = node.Tag as GMRLayer;
					if ( gmLayer != null && !(preRemove.Contains(gmLayer))) {
						filteredGadgets.Add(cGadget);
					}
				}
			}
			// The list is filtered in place, so the caller's list is the one passed on to the base
			// drop.
			_droppedGadgets.Clear();
			_droppedGadgets.AddRange(filteredGadgets);
		}

		/////////////////////////////////////////////////
		public override void ReceiveDroppedGadgets(List<GUIBase> _droppedGadgets, TreeViewNode _targetNode, NodePreDropVerification _preHandleVerification = null)
		{
			// Collects the distinct names of frozen parent layers that the dragged layers would
			// leave. If there are any, a warning is shown and the drop is not passed on.
			List<string> frozenLayers = new List<string>();
			foreach ( var cGadget in _droppedGadgets ) {
				TreeViewNode node = cGadget as TreeViewNode;
				if ( node != null ) {
					GMRLayer gmLayer = node.Tag as GMRLayer;
					if ( gmLayer != null ) {
						GMRLayer parentLayer = gmLayer.parent as GMRLayer;
						if ( parentLayer != null && !frozenLayers.Contains(parentLayer.name) && parentLayer.hierarchyFrozen) {
							frozenLayers.Add(parentLayer.name);
						}
					}
				}
			}
			int errorCount = frozenLayers.Count;
			if ( errorCount > 0 ) {
				bool         multiple = (errorCount > 1);
				var   layerList	      = frozenLayers[0];
				if ( multiple ) {
					 foreach ( var layer in frozenLayers.Skip(1) ) {
					 	layerList = layerList + ", " +layer;
					 }
				}
				ValidationHelper.WarningDialog = MessageDialog.ShowWarning(
				(multiple ? "Validation_Error"	 : "Validation_Error"),
				(multiple ? "Validation_LayersFrozen" : "Validation_LayerFrozen"),	new string[] { layerList }, true, "cloud.Room Editor.Confirm Dialogs.LayerFrozenConfirm", -1);
			}else {
				PreProcessDroppedGadgets(_droppedGadgets);
				base.ReceiveDroppedGadgets(_droppedGadgets, _targetNode, _preHandleVerification);
			}
		}
		
		/////////////////////////////////////////////////
		protected override void FindDroppedGadgetParentAndIndex(GUIBase _dropped, TreeViewNode _dropTargetNode, TreeViewNode _preceeding, TreeViewNode _succeeding, out TreeViewNode _parent, out int _index)
		{
			base.FindDroppedGadgetParentAndIndex(_dropped, _dropTargetNode, _preceeding, _succeeding, out _parent, out _index);
			// Once the base has picked a target, a parent with a frozen hierarchy is rejected. The
			// parent is set to null and the index to -1, and a warning names that layer.
			if ( _parent != null ) {
				GMRLayer parentLayer = _parent.Tag as GMRLayer;
				if ( parentLayer != null && parentLayer.hierarchyFrozen ) {
					_parent = null;
					_index = -1;
					ValidationHelper.WarningDialog = MessageDialog.ShowWarning("Validation_Error", "Validation_LayerFrozen", new string[] { parentLayer.name }, true, "cloud.Room Editor.Confirm Dialogs.LayerFrozenConfirm", -1);
				}
			}
		}
	}
}
