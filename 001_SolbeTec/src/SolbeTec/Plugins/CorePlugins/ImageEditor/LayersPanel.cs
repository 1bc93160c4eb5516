/*
 * Drives the layers panel of an image editor: it binds a layer tree, add/folder/delete buttons,
 * all-lock and all-visible checkboxes and a right-click menu to one sprite resource, and turns
 * user actions into undoable edits of that sprite's layer hierarchy and per-frame bitmaps. Call
 * order matters: Initialise looks up the gadgets, then SetResource supplies the sprite, and only
 * after that can the button, menu and merge handlers run. Tree selection is mirrored into
 * SelectedLayer and SelectedLayerIndex, and a change of index is announced through
 * OnLayerSelected. Layers are addressed in three ways: by tree node, by id, and by position in the
 * adapter's flat layer list, which is also used to index the per-frame layer bitmaps.
 */
using Core.CoreOS.System;
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Sprite;
using SolbeTec.GUI.Layout;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.Plugins.CorePlugins.ImageEditor.Data;
using SolbeTec.Plugins.CorePlugins.ImageEditor.Gadgets;
using SolbeTec.Plugins.CorePlugins.ImageEditor.Tools;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.CorePlugins.ImageEditor
{
	/// <summary>
	/// Set of controls for manipulating and displaying the layer tree for the image editor
	/// Responsible for:
	///		Layer selection
	///		Layer add/delete
	///		Layer visibility and lock toggle buttons
	///		Layer tree display
	///		User interaction with tree
	/// </summary>
	internal class LayersPanel
	{
		#region Private vars

		/// <summary>
		/// Flat index among leaf layers of the current selection; -1 means nothing is selected, and
		/// IsSelectedLayerLockedOrHidden relies on that.
		/// </summary>
		private int m_selectedLayerIndex = -1;
		/// <summary>
		/// Last state pushed to the lock and visibility toggles, so EnableLockVisible only walks
		/// the tree when the state actually flips.
		/// </summary>
		private bool m_bLockVisibleEnabled = true;

		#endregion

		#region Public properties

		/// <summary>
		/// Index of the selected leaf layer in the flat list, or -1; only code inside this class
		/// can set it.
		/// </summary>
		public int SelectedLayerIndex
		{
			get
			{
				return m_selectedLayerIndex;
			}
			// Listeners are told only when the value changes, so setting the same index twice
			// raises OnLayerSelected once.
			private set
			{
				if (m_selectedLayerIndex != value)
				{
					m_selectedLayerIndex = value;

					if (OnLayerSelected != null)
						OnLayerSelected.Throw(m_selectedLayerIndex);
				}
			}
		}
		/// <summary>
		/// Frame picked in the gallery, or null after the gallery reports -1.
		/// </summary>
		private GMSpriteFrame CurrentFrame
		{
			get;
			set;
		}
		/// <summary>
		/// Layer object behind the selected node; it can be a folder layer, unlike
		/// SelectedLayerIndex, which ignores folders.
		/// </summary>
		public GMImageLayer SelectedLayer
		{
			get;
			set;
		}

		#endregion

		#region Private vars

		/// <summary>
		/// Owning editor module, which supplies the window manager, gallery, toolbox, image manager
		/// and importer.
		/// </summary>
		private ImageEditorModule						m_editor;

		private Button									m_addLayerButton;
		private Button									m_addFolderButton;
		private Button									m_deleteLayerButton;
		private ImageEditor_LayerVisibilityCheckbox		m_toggleVisibleAllButton;
		private ImageEditor_LayerLockedCheckbox			m_toggleLockAllButton;

		private ComboBox								m_blendCombo;

		public ImageLayerTreeView						m_tree;

		/// <summary>
		/// Sprite being edited; stays null until SetResource gets a sprite, and most handlers
		/// dereference it.
		/// </summary>
		private GMSprite								m_resource;

		/// <summary>
		/// Only one properties window is kept open; opening another closes this one first.
		/// </summary>
		private Window									m_layerPropertiesDialog;			// layer properties editor open box

		#endregion

		#region Public vars

		/// <summary>
		/// Built from the "ImageEditor_LayerContextMenu" layout; its first gadget is taken as the
		/// menu.
		/// </summary>
		public ContextMenu								m_layerContextMenu;					// context menu for layers

		private MenuEntry								m_mergeDown_menuEntry;				// merge layer down context menu button
		private MenuEntry								m_mergeAll_menuEntry;				// merge all layers menu button
		private MenuEntry								m_mergeGroup_menuEntry;				// merge group button
		private MenuEntry								m_deleteLayer_menuEntry;			// delete layer menu entry
		private MenuEntry								m_duplicateLayer_menuEntry;			// duplicate layer menu entry
		private MenuEntry								_editLayerPropertiesMenuEntry;		// menu entry to view/edit layer properties

		/// <summary>
		/// Raised with the new flat leaf index each time SelectedLayerIndex changes.
		/// </summary>
		public WeakEvent<LayerSelectedCallback>			OnLayerSelected;

		#endregion

		/// <summary>
		/// Minimum panel height, and also the free-space threshold that decides the tool stack
		/// resize mode.
		/// </summary>
		private const int kMinLayerPanelHeight		= 150;
		/// <summary>
		/// Minimum height given to the panel once the tool stack switches to Resizable.
		/// </summary>
		private const int kDefaultLayerPanelHeight	= 300;

		/// <summary>
		/// Construct the layers panel class
		/// </summary>
		public LayersPanel(ImageEditorModule _module)
		{
			// Save reference to parent imageeditor window
			m_editor = _module;
		}

		/// <summary>
		/// False when nothing is selected; otherwise the image data is asked about the layer at the
		/// selected flat index.
		/// </summary>
		public bool IsSelectedLayerLockedOrHidden()
		{
			return m_selectedLayerIndex >= 0 && m_editor.ImageManager.GetImageData().GetLayerLockedOrHidden(m_selectedLayerIndex);
		}

		/// <summary>
		/// Initialise the layers panel with relevant data
		/// </summary>
		public void Initialise(GUIBase _parent, Toolbox _toolbox)
		{
			// Creates a titled panel from the "ImageEditor_LayersPanel" layout and adds it to the
			// toolbox before any gadget lookups, because the gadgets below are found inside that
			// panel's content.
			IWindowInterface windowMan = m_editor.ModulePackage.WindowManager;

			var panel = new TitlePanel(windowMan, null, "last_title_panel_style");
			panel.LocaliseTitle = "ImageEditor_LayerPanelTitle";
			windowMan.AddLayout(panel.ContentCell, LayoutManager.RetrieveLayoutID("ImageEditor_LayersPanel"));
			_toolbox.AddToolPanel(panel);

			GUIBase panelParent					= panel;
			ScrollPanel scrollPanel				= _toolbox.ToolPanelContainer;
			StackPanel toolPanelStack			= _toolbox.ToolPanelStack;
			// On each layout pass the free height left below the panel's content top decides the
			// resize mode. For example, with 600 of content height and the panel starting at 500,
			// 100 is below 150, so the panel gets a minimum of 300 and the stack becomes
			// Resizable.
			panel.OnLayoutUpdate				+= (bool _updated, rect _contentArea, rect _clipArea) =>
			{
				// Only resize tool stack if over a certain size
				if (scrollPanel.RelativeContentRect.h - _contentArea.top < kMinLayerPanelHeight)
				{
					// Layer panel is now big; resize tool stack
					if (toolPanelStack.ResizeMode != eStackPanelResizeMode.Resizable)
					{
						// The mode checks keep each branch from reapplying the same minimum height
						// and mode on every layout pass.
						panel.MinHeight = new GUIAlignmentInput(kDefaultLayerPanelHeight, eGUIAlignmentMode.Fixed, true);
						toolPanelStack.ResizeMode = eStackPanelResizeMode.Resizable;
					}
				}
				else
				{
					// Layer panel is small; extend tool stack
					if (toolPanelStack.ResizeMode != eStackPanelResizeMode.ResizeExtender)
					{
						// With 150 or more of room left, the panel's minimum drops back to 150 and
						// the stack extends to fill the space instead.
						panel.MinHeight = new GUIAlignmentInput(kMinLayerPanelHeight, eGUIAlignmentMode.Fixed, true);
						toolPanelStack.ResizeMode = eStackPanelResizeMode.ResizeExtender;
					}
				}
			};

			// Init all the buttons
			m_addLayerButton					= panelParent.FindGadget<Button>("button_add_layer");
			// The add, add-folder and delete buttons share their handlers with the matching
			// context menu entries.
			m_addLayerButton.OnButtonClick		+= AddLayerClick;
			m_addFolderButton					= panelParent.FindGadget<Button>("button_add_folder");
			m_addFolderButton.OnButtonClick		+= AddFolderClick;
			m_deleteLayerButton					= panelParent.FindGadget<Button>("button_delete_layer");
			m_deleteLayerButton.OnButtonClick	+= DeleteLayerClick;

			m_toggleVisibleAllButton			= panelParent.FindGadget<ImageEditor_LayerVisibilityCheckbox>("all_visible_checkbox");
			m_toggleLockAllButton				= panelParent.FindGadget<ImageEditor_LayerLockedCheckbox>("all_locked_checkbox");
			// Both header checkboxes get a back-reference to this panel.
			m_toggleVisibleAllButton.LayersPanel	= m_toggleLockAllButton.LayersPanel	= this;

			m_blendCombo						= panelParent.FindGadget<ComboBox>("layer_blend_combo");

			// Export the treeview control
			m_tree								= panelParent.FindGadget<ImageLayerTreeView>("layers_tree");
			// The tree needs the owning panel, the module and the window manager; multi-select is
			// what lets delete, duplicate and merge work on several nodes at once.
			m_tree.OwnerPanel					= this;
			m_tree.Module						= m_editor;
			m_tree.WindowMan					= m_editor.ModulePackage.WindowManager;
			m_tree.MultiSelect					= true;

			// Selection callback to ensure the panel is updated when no selection is taken
			m_tree.OnSelectedNodesChanged		+= _nodes =>
			{
				// If there's no selection, revert to previous selection
				if (_nodes.Count == 0)
				{
					// When the tree's selection becomes empty, the last known layer is reselected
					// by id, or flat index 0 is used if there was none, so the panel always keeps
					// a selection.
					if (SelectedLayer != null)
						SetSelectedLayer(SelectedLayer.id);
					else
						SetSelectedLayer(0);
				}
			};

			// Init the context menu
			InitContextMenu();

			// Gallery frame changes drive CurrentFrame and the layer icons.
			m_editor.Gallery.OnFrameSelected += OnFrameSelected;
		}
		
		/// <summary>
		/// While the active tool has an uncommitted operation, the lock and visibility toggles are
		/// turned off; they come back once CommitWaiting returns false. Nothing changes when no
		/// tool is active.
		/// </summary>
		public void Process()
		{
			IImageEditorTool tool = m_editor.ToolBox.ActiveTool;

			if(tool != null)
				EnableLockVisible (!tool.CommitWaiting ());
		}

		/// <summary>
		/// Sets the Deactivated flag on both header checkboxes and on each node's visibility and
		/// lock checkboxes.
		/// </summary>
		public void EnableLockVisible(bool _bEnable)
		{
			if (_bEnable != m_bLockVisibleEnabled)
			{
				m_bLockVisibleEnabled = _bEnable;

				m_toggleLockAllButton.Deactivated = !_bEnable;
				m_toggleVisibleAllButton.Deactivated = !_bEnable;

				// Nodes that lack either checkbox, such as ones with a different layout, are
				// skipped for that checkbox only.
				TreeView.VisitNodes(m_tree.RootNode, delegate (TreeViewNode _node) 
				{
					var vis = _node.FindGadget<CheckBox>("layer_visible_check");
					var lck = _node.FindGadget<CheckBox>("layer_lock_check");
					if (vis != null)
						vis.Deactivated = !_bEnable;

					if (lck != null)
						lck.Deactivated = !_bEnable;
				});
			}
		}

		/// <summary>
		/// Imports files as new layers. The target folder comes from the node under an OS
		/// drag-and-drop if there is one, otherwise from the selected layer; either way it is null
		/// unless that layer is a folder.
		/// </summary>
		public void ImportLayerImages(IReadOnlyList<string> _filenames)
		{
			m_editor.ImageImporter.LayerFolder = (m_tree.OSDndTargetNode == null)
				? GetSelectedLayer() as GMImageFolderLayer
				: m_tree.OSDndTargetNode.Tag as GMImageFolderLayer;

			// Only the index part of the insertion point is used here; the folder was already
			// chosen above.
			m_editor.ImageImporter.LayerIndex = GetInsertionPoint(m_tree.OSDndTargetNode).index;

			m_editor.ImageImporter.ImportImageFiles(_filenames, true);
		}

		/// <summary>
		/// Empty or null file lists are ignored, and only the Dropped event imports anything.
		/// </summary>
		private void OnOsDndEvent(eOSDndEventType _type, float _mousex, float _mousey, IReadOnlyList<string> _filenames)
		{
			if (_filenames == null || !_filenames.Any())
				return;

			if (_type == eOSDndEventType.Dropped)
				ImportLayerImages(_filenames);
		}

		/// <summary>
		/// Callback applied to each layer visited by DoLayerFunc.
		/// </summary>
		private delegate void LayerAction(GMImageLayer _layer);
		public delegate void LayerSelectedCallback(int _layerIndex);
		/// <summary>
		/// Bit flags telling DoLayerFunc whether to visit leaf layers, folder layers, or both.
		/// </summary>
		private enum eLayerFlag
		{
			None	= 0x00,
			Leaf	= 0x01,
			Group	= 0x02,
		}
		/// <summary>
		/// Walks the whole layer tree of the current sprite.
		/// </summary>
		private void DoLayerFunc(LayerAction _func, eLayerFlag _flags)
		{
			DoLayerFunc(m_resource.layers, _func, _flags);
		}

		/// <summary>
		/// Depth-first walk where a folder is passed to the callback before its children. With both
		/// flags on a tree [A, F[B, C], D], the order is A, F, B, C, D; with Leaf only it is A, B,
		/// C, D.
		/// </summary>
		private void DoLayerFunc(IReadOnlyList<GMImageLayer> _list, LayerAction _func, eLayerFlag _flags)
		{
			if (_list == null)
				return;

			foreach (var layer in _list)
			{
				// A layer counts as a folder when it is a GMImageFolderLayer; every other layer is
				// a leaf.
				GMImageFolderLayer group = layer as GMImageFolderLayer;

				if (group != null)
				{
					if ((_flags & eLayerFlag.Group) != 0)
						_func(group);

					// Children are visited even when Group is off, so a Leaf-only walk still
					// reaches leaves nested in folders.
					if (group.layers != null)
						DoLayerFunc(group.layers, _func, _flags);
				}
				else if ((_flags & eLayerFlag.Leaf) != 0)
					_func(layer);
			}
		}

		/// <summary>
		/// Initialise the context menu used when RMB clicked
		/// </summary>
		private void InitContextMenu()
		{
			// Builds the menu and wires each entry; only the entries whose state changes later are
			// kept in fields.
			IWindowInterface windowMan = m_editor.ModulePackage.WindowManager;

			List<IGadget> gadgets = windowMan.CreateLayout("ImageEditor_LayerContextMenu");

			// Find all the menu items we need to do stuff with
			m_layerContextMenu = gadgets[0] as ContextMenu;
			// Properties, delete, duplicate and the three merge entries are enabled or relabelled
			// each time the menu opens.
			_editLayerPropertiesMenuEntry = InitMenuEntry("menu_edit_properties", ShowSelectedLayerProperties);
			InitMenuEntry("menu_add_layer", AddLayerClick);
			InitMenuEntry("menu_add_folder", AddFolderClick);
			m_deleteLayer_menuEntry = InitMenuEntry("menu_delete_layer", DeleteLayerClick);
			m_duplicateLayer_menuEntry = InitMenuEntry("menu_duplicate_layer", DuplicateLayerClick);
			m_mergeDown_menuEntry = InitMenuEntry("menu_merge_down", MergeSelectedLayers);
			m_mergeAll_menuEntry = InitMenuEntry("menu_flatten_image", MergeAllLayers);
			m_mergeGroup_menuEntry = InitMenuEntry("menu_merge_group", MergeGroup);
			
			// Menu state change callback for enabling/disabling entries
			m_layerContextMenu.OnActiveStateChange += LayerContextMenu_ActiveStateChange;
		}

		/// <summary>
		/// Returns null when the layout has no entry with that id, and in that case no handler is
		/// attached.
		/// </summary>
		private MenuEntry InitMenuEntry(string _menuEntryId, ButtonClick _callback)
		{
			MenuEntry result = m_layerContextMenu.RetrieveEntry(_menuEntryId);
			if (result != null)
				result.OnButtonClick += _callback;

			return result;
		}

		/// <summary>
		/// Runs when the menu opens and recomputes entry labels and enabled states from the current
		/// selection; closing the menu does nothing.
		/// </summary>
		private void LayerContextMenu_ActiveStateChange(bool _bActive)
		{
			if (_bActive)
			{
				int layerCount = LayerCount;

				// Flattening needs at least two layers in the adapter's flat count.
				m_mergeAll_menuEntry.Active = (layerCount > 1);

				bool hasLeafLayers = false;

				// The group-based checks use the tree's primary selected node only, not the whole
				// multi-selection.
				var group = GetSelectedLayer() as GMImageFolderLayer;
				if (group != null)
				{
					var layerList = group.layers;
					if (layerList != null)
					{
						// Merge-group is offered only if the folder holds at least one leaf
						// somewhere below it; a folder holding only empty subfolders gives false.
						List<GMImageLayer> leafList = FindAllChildLeafLayers(layerList);
						hasLeafLayers = (leafList.Count > 0);
					}

					m_deleteLayer_menuEntry.LocalisedLabel = "ImageEditor_DeleteGroup";
				}
				else
				{
					m_deleteLayer_menuEntry.LocalisedLabel = "ImageEditor_DeleteLayer";
				}

				// The properties window edits leaf layers only, so it is disabled for folders.
				_editLayerPropertiesMenuEntry.Active = (group == null);
				m_mergeGroup_menuEntry.Active = hasLeafLayers;

				List<TreeViewNode> selectedNodes = m_tree.SelectedNodes;
				int selectedCount = 0;
				TreeViewNode singleNode = null;
				// Counts selected leaf nodes and remembers the last one; folder nodes and nodes
				// without a layer tag are not counted.
				foreach (TreeViewNode node in selectedNodes)
				{
					GMImageLayer layer = node.Tag as GMImageLayer;
					GMImageFolderLayer layerGroup = node.Tag as GMImageFolderLayer;

					if (layer != null && layerGroup == null)
					{
						++selectedCount;
						singleNode = node;
					}
				}

				// With several nodes selected the entry becomes "merge selected" and needs two or
				// more leaves; selecting two folders leaves it disabled.
				if (selectedNodes.Count > 1)
				{
					m_mergeDown_menuEntry.LocalisedLabel = "ImageEditor_MergeSelectedLayers";
					m_mergeDown_menuEntry.Active = selectedCount > 1;
				}
				else
				{
					// With one node selected it is "merge down", enabled only when a non-folder
					// sibling follows the selected leaf.
					m_mergeDown_menuEntry.LocalisedLabel = "ImageEditor_MergeLayerDown";
					bool active = false;
					if (singleNode != null)
					{
						active = FindNextLeafLayerNode(singleNode) != null;
					}
					m_mergeDown_menuEntry.Active = active;
				}

				// Duplicate works on leaves only, so one selected leaf is enough to enable it.
				m_duplicateLayer_menuEntry.Active = selectedCount > 0;
			}
		}

		/// <summary>
		/// Assign a new resource to be edited, refreshing the lists of layers in the imageset
		/// </summary>
		public void SetResource(IdReference _id)
		{
			// Resources that are not sprites are ignored, leaving the earlier binding in place.
			var sprite = _id.resource as GMSprite;
			if(sprite==null)
				return;

			// Must be stored before SetSelectedLayer below, which reads the flat layer list
			// through it.
			m_resource = sprite;

			// Bind tree to the resource
			m_tree.BindModelObject(sprite);

			// Bind the lock and visibility buttons to the resource
			m_toggleLockAllButton.BindModelObject(sprite);
			// The header toggles are bound to the whole sprite.
			m_toggleVisibleAllButton.BindModelObject(sprite);
			
			// Bind the context menu to the treeview
			m_layerContextMenu.AttachToGadget(m_tree);

			// Preselect the top level node always
			SetSelectedLayer(0);
		}

		/// <summary>
		/// Registers a post-layout handler that sets layer icons for the gallery's current frame.
		/// It unregisters itself only once the gallery exists, so it keeps firing on later layouts
		/// until then.
		/// </summary>
		public void OnTreeRebuilt()
		{
			WindowManager.OnPostLayout += () =>
			{
				if (m_editor.Gallery != null)
				{
					SetLayerIcons(m_editor.Gallery.SelectedFrame);
					WindowManager.OnPostLayout.RemoveThis();
				}
			};

			// Reselects the node already selected, without callbacks, forcing or scrolling; if
			// that leaves nothing selected, the first root node is used, and the cached index and
			// layer are then refreshed.
			if (m_tree.Nodes.Count > 0)
			{
				// Try to preserve the existing tree selection
				m_tree.SelectNode(m_tree.SelectedNode, false /* don't invoke callback */, false /* don't force */, false /* no reveal */);
				if (m_tree.SelectedNode == null)
					m_tree.SelectNode(m_tree.Nodes[0], false /* don't invoke callback */, false /* don't force */, false /* no reveal */);

				UpdateSelectedLayerIndex();
			}
		}

		/// <summary>
		/// A tree update can shift flat positions, so the cached index is recomputed.
		/// </summary>
		public void OnTreeUpdated()
		{
			UpdateSelectedLayerIndex();
		}

		/// <summary>
		/// Find out which layer is currently selected
		/// </summary>
		public GMImageLayer GetSelectedLayer()
		{
			// Null when nothing is selected or the node's tag is not a layer; folders are returned
			// as well.
			GMImageLayer layer = null;

			TreeViewNode node = m_tree.SelectedNode;
			if (node != null)
				layer = node.Tag as GMImageLayer;

			return layer;
		}

		/// <summary>
		/// Folders have no properties window, so they are skipped.
		/// </summary>
		private void ShowSelectedLayerProperties()
		{
			GMImageLayer selectedLayer = GetSelectedLayer();
			if (selectedLayer != null && !(selectedLayer is GMImageFolderLayer))
				ShowLayerPropertiesDialog(selectedLayer);
		}

		internal void ShowLayerPropertiesDialog(GMImageLayer _imgLayer)
		{
			// Closes any window opened earlier so only one stays open.
			if (m_layerPropertiesDialog != null)
				m_layerPropertiesDialog.Close(eWindowCloseReason.Code);

			// Takes the first gadget of the "ImageLayerPropertiesWindow" layout as the window,
			// binds it to the layer, adds it to the editor window and focuses it.
			var layerProps = m_editor.ModulePackage.WindowManager.CreateLayout("ImageLayerPropertiesWindow").First() as Window;
			layerProps.BindModelObject(_imgLayer);
			m_editor.EditorWindow.AddWindow(layerProps);
			m_editor.ModulePackage.WindowManager.SetFocus(layerProps, true, false, true);

			m_layerPropertiesDialog = layerProps;

			// Initialise the slider and remember it if it exists
			var opacitySlider = layerProps.FindGadget<Slider>("opacity_slider");
			// The slider starts at the layer's opacity and writes back only when a drag completes,
			// not while it moves.
			if (opacitySlider != null)
			{
				opacitySlider.SliderValue = _imgLayer.opacity;
				opacitySlider.OnSliderChangeComplete += _newValue => _imgLayer.opacity = _newValue;
			}
		}

		/// <summary>
		/// Refresh layer icons in tree
		/// </summary>
		private void OnFrameSelected(int _frameIndex)
		{
			// -1 means no frame is selected; icons are left as they are.
			if (_frameIndex == -1)
			{
				CurrentFrame = null;
				return;
			}

			// Indexes the sprite's frames directly, so the index must be valid for
			// m_resource.frames.
			CurrentFrame = m_resource.frames[_frameIndex];

			SetLayerIcons(_frameIndex);
		}

		/// <summary>
		/// Puts each leaf layer's bitmap for the frame on its tree icon. Flat position i is also
		/// used as the frame's layer index, so the flat list order has to match the frame's layer
		/// order.
		/// </summary>
		private void SetLayerIcons(int _frameIndex)
		{
			var frame = m_editor.ImageManager.GetFrame(_frameIndex);
			if (frame == null)
				return;

			// For each flat layer, the matching node is found by id among childless nodes only, so
			// a folder node never matches.
			List<GMImageLayer> layerList = m_resource.adapter<GMSpriteAdapter>().GetFlatLayerList();
			for (int i = 0; i < layerList.Count; ++i)
			{
				GMImageLayer layerView = layerList[i];
				var node = m_tree.FindNode(_node =>
				{
					if (_node.Nodes == null || _node.Nodes.Count == 0)
					{
						GMImageLayer layer = _node.Tag as GMImageLayer;
						if (layer != null && layer.id == layerView.id)
							return true;
					}
					return false;
				});

				// Destroyed nodes left over from a rebuild are skipped.
				if (node != null && !node.Destroyed)
				{
					var icon = node.FindGadget<GalleryFrame>("layer_icon");
					if (icon != null)
					{
						ImageLayer imgLayer = frame.GetLayer(i);

						// Empty layers leave the icon as it was instead of clearing it.
						if (imgLayer != null && !imgLayer.IsEmpty)
							icon.SetTexture(new TextureRef(imgLayer.m_texture?.GetActualTexture()));
					}
				}
			}
		}

		/// <summary>
		/// Returns -1 for null, or for a folder when folders are excluded. A layer that is not in
		/// the flat list gives 0, not -1, so callers cannot tell it apart from the first layer.
		/// </summary>
		private int GetLayerIndex(GMImageLayer _layer, bool _includeFolders)
		{
			if (_layer == null || (!_includeFolders && _layer is GMImageFolderLayer))
				return -1;

			// Whether folders occupy slots changes the numbering: in [A, F[B]], B is at 1 without
			// folders and at 2 with them.
			List<GMImageLayer> flatList = m_resource.adapter<GMSpriteAdapter>().GetFlatLayerList(_includeFolders);
			int index = 0;

			// The returned list should be identical in size to the layers list. But just to be safe...
			if (flatList != null)
			{
				int foundIndex = flatList.IndexOf(_layer);
				if (foundIndex >= 0)
					index = foundIndex;
			}

			return index;
		}

		/// <summary>
		/// Node form; -1 when there is no node or its tag is not a layer.
		/// </summary>
		private int GetLayerIndex(TreeViewNode _node, bool _includeFolders)
		{
			int index = -1;

			if (_node != null)
			{
				GMImageLayer layer = _node.Tag as GMImageLayer;
				if (layer != null)
				{
					index = GetLayerIndex(layer, _includeFolders);
				}
			}

			return index;
		}

		/// <summary>
		/// Uses the tree's primary selected node only.
		/// </summary>
		private int GetSelectedLayerIndex(bool _includeFolders)
		{
			return GetLayerIndex(m_tree.SelectedNode, _includeFolders);
		}

		/// <summary>
		/// Searches the whole tree for the node whose layer has this id; null if none.
		/// </summary>
		private TreeViewNode FindLayerNode(IdReference _layerModelId)
		{
			return m_tree.FindNode(_node =>
			{
				var layer = _node.Tag as GMImageLayer;
				return layer != null && layer.id == _layerModelId;
			});
		}

		/// <summary>
		/// Proxy layer selection to select the parent spot
		/// </summary>
		public void SetSelectedLayer(IdReference _layerId)
		{
			// Selects with callbacks on and forced, so selection listeners run even when the node
			// was already selected.
			TreeViewNode node = FindLayerNode(_layerId);
			if (node != null)
				m_tree.SelectNode(node, true, true, false);
		}

		/// <summary>
		/// Out-of-range indices, including -1, fall back to the first root node rather than
		/// clearing the selection.
		/// </summary>
		private void SetSelectedLayer(int _layerIndex)
		{
			// Index 2 with three flat layers selects the third one by id; index 5 selects the
			// first root node.
			List<GMImageLayer> layerList = m_resource.adapter<GMSpriteAdapter>().GetFlatLayerList();

			if (_layerIndex >= 0 && _layerIndex < layerList.Count)
				SetSelectedLayer(layerList[_layerIndex].id);
			else
			{
				// Preselect the top level node always
				List<TreeViewNode> nodes = m_tree.Nodes;
				if (nodes.Count > 0)
					m_tree.SelectNode(nodes[0], true, true, false);
			}
		}

		/// <summary>
		/// Recomputes both cached values from the tree; a selected folder gives an index of -1,
		/// while SelectedLayer still holds the folder.
		/// </summary>
		private void UpdateSelectedLayerIndex()
		{
			int index = GetSelectedLayerIndex(false);
			SelectedLayerIndex = index;
			SelectedLayer = (m_tree.SelectedNode == null) ? null : (m_tree.SelectedNode.Tag as GMImageLayer);
		}

		/// <summary>
		/// Called with a layer picked in the tree; null is ignored. A folder here sets
		/// SelectedLayer and an index of -1.
		/// </summary>
		public void LayerNodeSelected(GMImageLayer _layer)
		{
			if(_layer != null)
			{
				SelectedLayer = _layer;
				int index = GetLayerIndex(_layer, false);
				SelectedLayerIndex = index;
			}
		}

		private void RemoveLayerFromParent(GMImageLayer _layer)
		{
			// Removal goes through the sprite adapter, which finds the layer's parent itself.
			m_resource.adapter<GMSpriteAdapter>().RemoveLayer(_layer);
		}

		/// <summary>
		/// Insertion or lookup point: the id of the parent, which is either the sprite or a folder
		/// layer, and a position in that parent's layer list.
		/// </summary>
		public class CResourceParentIndex
		{
			public IdReference	parent;
			public int			index;

			public CResourceParentIndex(IdReference _parent, int _index)
			{
				parent = _parent;
				index = _index;
			}
		}

		/// <summary>
		/// Depth-first search for the list that holds the layer, returning that list's owner and
		/// the index in it. Only sprite and folder ids have layer lists; any other id type, or a
		/// layer that is not found, gives null.
		/// </summary>
		private CResourceParentIndex FindLayerObjectParent(IdReference _resId, GMImageLayer _layerObj)
		{
			ResourceList<GMImageLayer> layerList = null;

			if (_resId.type == typeof (GMSprite))
				layerList = ((GMSprite)_resId.resource).layers;
			else 
			if (_resId.type == typeof (GMImageFolderLayer))
				layerList = ((GMImageFolderLayer)_resId.resource).layers;

			if (layerList != null)
			{
				for (int index = 0; index < layerList.Count; ++index)
				{
					// Layers are compared by reference, so the object must be the one held in the
					// list.
					if (layerList[index] == _layerObj)
						return new CResourceParentIndex(_resId, index);

					var subgroup = layerList[index] as GMImageFolderLayer;
					if (subgroup != null)
					{
						// Recurses through the folder's id, which the type check above accepts as
						// a folder.
						var result = FindLayerObjectParent(subgroup.id, _layerObj);
						if (result != null)
							return result;
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Find the layer and the index within the list for where the next layer should be inserted
		/// </summary>
		public CResourceParentIndex GetInsertionPoint(TreeViewNode _override = null)
		{
			// A folder target gives (folder, -1); a leaf gives its parent and its own index; no
			// selection gives (null, -1), so callers always get an object back.
			CResourceParentIndex result = null;
			// An override node that is not a folder is ignored and the selected layer is used
			// instead.
			GMImageFolderLayer selectedLayerGroup = (_override != null) ? (_override.Tag as GMImageFolderLayer) : (GetSelectedLayer() as GMImageFolderLayer);

			if (selectedLayerGroup == null)
			{
				GMImageLayer selectedLayer = GetSelectedLayer();
				// For a top-level leaf at index 3 the result is (sprite id, 3).
				if (selectedLayer != null)
					result = FindLayerObjectParent(m_resource.id, selectedLayer);
			}
			else
			{
				result = new CResourceParentIndex(selectedLayerGroup.id, -1);
			}

			return result ?? new CResourceParentIndex(null, -1);
		}

		/// <summary>
		/// Picks the first "Layer N" or "Layer Group N" name not used by a layer of the same kind,
		/// starting at 1. With "Layer 1" and "Layer 2" present, the result is "Layer 3"; folder
		/// names never block leaf names, and the other way round.
		/// </summary>
		private string MakeNewLayerName(bool _bLayerGroup)
		{
			int suffix = 1;

			// Make a list of all the layers in the resource, in a flat fashion
			List<string> existingNames = (from _layer in m_resource.adapter<GMSpriteAdapter>().GetFlatLayerList(true) where (_layer is GMImageFolderLayer) == _bLayerGroup select _layer.displayName).ToList();
			// The search stops at suffix 1000, and the last name tried is returned whether or not
			// it was free.
			string basename = (_bLayerGroup) ? "Layer Group" : "Layer";
			string newname = basename;

			// If a new layer is called "Layer N" but "Layer N" already exists, the new layer is now "Layer N + 1".
			// We repeat this until the created new name doesn't exist in the layer list
			do
			{
				newname = string.Format("{0} {1}", basename, suffix);
				if (!existingNames.Contains(newname))
					break;

				++suffix;
			} while (suffix < 1000);

			return newname;
		}

		#region Button Callbacks

		/// <summary>
		/// Add a new layer
		/// </summary>
		private void AddLayerClick()
		{
			// The new layer goes where GetInsertionPoint says: inside a selected folder, or beside
			// the selected leaf in its parent.
			CResourceParentIndex parent = GetInsertionPoint();
			GMImageFolderLayer parentLayer = parent?.parent?.resource as GMImageFolderLayer;

			// The folder or sprite being changed, plus the frames and top-level layers, are passed
			// to the undo manager for this action.
			List<object> relevantObjects = new List<object>{parentLayer ?? (object)(m_resource), m_resource.frames, m_resource.layers};
			UndoManager.DoUndoableAction
				(
				"Layer added",
				relevantObjects,
				delegate
				{
					String name = MakeNewLayerName(false);
					// A parent that is the sprite itself is not a folder, so the adapter is given
					// null for top-level inserts.
					GMImageLayer newLayer = m_resource.adapter<GMSpriteAdapter>().AddLayer(parent?.parent?.resource as GMImageFolderLayer, parent.index);
					newLayer.displayName = name;

					SetSelectedLayer(newLayer.id);
				},
				null
			);
		}

		/// <summary>
		/// Add a new layer folder
		/// </summary>
		private void AddFolderClick()
		{
			// Same placement rules as AddLayerClick, creating a folder named from the folder
			// sequence.
			CResourceParentIndex parent = GetInsertionPoint();
			GMImageFolderLayer parentLayer = parent?.parent?.resource as GMImageFolderLayer;

			// Only the parent container is given to the undo manager here, without the frames
			// list.
			object relevantObject = parentLayer ?? (object) m_resource;

			// Undo action for adding folder
			UndoManager.DoUndoableAction
			(
				"Folder added",
				relevantObject,
				delegate
				{
					String name = MakeNewLayerName(true);
					GMImageLayer newLayer = m_resource.adapter<GMSpriteAdapter>().AddLayerFolder(parent?.parent?.resource as GMImageFolderLayer, parent.index);
					newLayer.displayName = name;

					SetSelectedLayer(newLayer.id);
				},
				null
			);
		}
		
		/// <summary>
		/// Delete the currently selected layer
		/// </summary>
		public void DeleteLayerClick()
		{
			// The flat index, counted with folders, is taken before deleting and is used
			// afterwards to choose what to select.
			int oldLayerIndex = GetSelectedLayerIndex(true);
			// Every selected node is deleted, not only the primary one.
			List<TreeViewNode> nodes = m_tree.SelectedNodes;
			if (nodes == null || nodes.Count == 0)
				return;

			DeleteLayerNodes(nodes, oldLayerIndex);
		}

		/// <summary>
		/// Refuses a delete that would remove every leaf layer. A folder adds all its nested leaves
		/// to the count and a leaf adds one; with three leaves in total, deleting a folder of two
		/// plus the other leaf gives 3, which is not below 3, so a message dialog is shown instead.
		/// </summary>
		private void DeleteLayerNodes(List<TreeViewNode> _nodes, int _index)
		{
			// A folder with no leaves adds nothing, so deleting it is allowed while leaves remain.
			int layerCount = 0;
			foreach (TreeViewNode node in _nodes)
			{
				GMImageFolderLayer group = node.Tag as GMImageFolderLayer;
				if (group != null)
				{
					// Selecting a folder adds the number of leaves inside that folder to the
					// running total.
					if (group.layers != null)
						layerCount += FindAllChildLeafLayers(group.layers).Count;
				}
				else
				{
					++layerCount;
				}
			}

			// Check we're not leaving with zero layers
			if (layerCount < LayerCount)
			{
				// Layers and their parent folders are gathered before the undo action so its undo
				// snapshot covers each container that changes.
				List<TreeViewNode> deleteList = new List<TreeViewNode>(_nodes);
				List<GMImageLayer> removeList = new List<GMImageLayer>();
				List<object> relevantObjects = new List<object>{m_resource, m_resource.frames};

				foreach (TreeViewNode node in deleteList)
				{
					GMImageLayer layer = node.Tag as GMImageLayer;
					// Expects every selected node's layer to be found under the sprite, since the
					// result is dereferenced without a check.
					GMImageLayer parentLayer = FindLayerObjectParent(m_resource.id, layer).parent.resource as GMImageLayer;
					removeList.Add(layer);
					if (parentLayer != null)
						relevantObjects.Add(parentLayer);
				}

				// Undo action for the delete, so the layer can return
				UndoManager.DoUndoableAction
					(
						"Layer deleted",
						relevantObjects,
						delegate
						{
							// Nodes are turned into layer objects first, so removal does not
							// depend on the tree while it is being rebuilt.
							foreach (GMImageLayer layer in removeList)
								RemoveLayerFromParent(layer);
						},
						null
					);

				// Reselect a new list (if the current one has changed/is empty)
				SetSelectedLayer(_index);
			}
			else
			{
				// Can't allow this; there must always be one layer
				SolbeTec.GUI.Gadgets.ConfirmDialog.ShowDialog(
					"MessageDialog",			/* Standard message dialog layout */
					null /* no callback */,
					"ImageEditor_LayerLayerDeleteMessage",	/* You can't delete the last layer! */
					"ImageEditor_LastLayerDeleteTitle",		/* Delete layer */
					null /* no override image */,
					true /* show OK */,
					-1 /* no time limit */,
					null /* no standard buttons replacements */,
					false /* no checkbox */
					);
			}
		}

		/// <summary>
		/// Deletes one layer by id through the same rules as the button, including the last-layer
		/// guard; unknown ids are ignored.
		/// </summary>
		public void DeleteLayer(IdReference _id)
		{
			TreeViewNode node = FindLayerNode(_id);
			if (node == null)
				return;

			// The index counts folders, as in DeleteLayerClick.
			int oldLayerIndex = GetLayerIndex(node, true);
			DeleteLayerNodes(new List<TreeViewNode> { node }, oldLayerIndex);
		}

		/// <summary>
		/// Finds the first following sibling that is not a folder. Nodes without a parent or that
		/// are last in their parent give null, and leaves inside a following folder are not
		/// considered.
		/// </summary>
		private TreeViewNode FindNextLeafLayerNode(TreeViewNode _node)
		{
			if (_node == null)
				return null;

			TreeViewNode parent = _node.ParentNode;
			if (parent == null)
				return null;

			// For siblings [A, F, B] and node A, F is skipped and B is returned.
			int nodeIndex = parent.Nodes.IndexOf(_node);
			if (nodeIndex < 0 || nodeIndex >= parent.Nodes.Count - 1)
				return null;

			TreeViewNode next = null;
			// A sibling whose tag is not a layer also counts as a non-folder here.
			for (int i = nodeIndex + 1; i < parent.Nodes.Count; ++i)
			{
				var test = (parent.Nodes[i].Tag as GMImageLayer) as GMImageFolderLayer;
				if (test == null)
				{
					next = parent.Nodes[i];
					break;
				}
			}
			return next;
		}

		/// <summary>
		/// Collects all leaves below a list in depth-first order, without the folders.
		/// </summary>
		private List<GMImageLayer> FindAllChildLeafLayers(IReadOnlyList<GMImageLayer> _layerList)
		{
			List<GMImageLayer> leafList = new List<GMImageLayer>();
			DoLayerFunc(_layerList, delegate (GMImageLayer _layer) { leafList.Add(_layer); }, eLayerFlag.Leaf);
			return leafList;
		}

		/// <summary>
		/// Collects every layer of the sprite, folders included, each folder listed before its
		/// contents.
		/// </summary>
		public List<GMImageLayer> FindAllLayers()
		{
			List<GMImageLayer> layerList = new List<GMImageLayer>();
			DoLayerFunc(m_resource.layers, delegate (GMImageLayer _layer) { layerList.Add(_layer); }, eLayerFlag.Leaf | eLayerFlag.Group);
			return layerList;
		}

		/// <summary>
		/// Collects the selected leaf layers; folder nodes are skipped, and nothing happens if no
		/// leaves are selected.
		/// </summary>
		private void DuplicateLayerClick()
		{
			List<GMImageLayer> dupeList = new List<GMImageLayer>();
			foreach(var node in m_tree.SelectedNodes)
			{
				GUIBase gui = node;
				GMImageLayer source = gui.Tag as GMImageLayer;
				GMImageFolderLayer folder = gui.Tag as GMImageFolderLayer;
				if(source!=null && folder==null)
					dupeList.Add(source);
			}

			if (dupeList.Count > 0)
				DuplicateLayers(dupeList);
		}

		/// <summary>
		/// Copies each layer's bitmaps into a new layer named "&lt;name&gt; (2)", placed at the
		/// source's index in the source's parent.
		/// </summary>
		private void DuplicateLayers(List<GMImageLayer> _layers)
		{
			// The image data is captured once, outside the undoable delegate.
			ImageData imageData = m_editor.ImageManager.GetImageData();

			List<object> relevantObjects = new List<object>();
			// The sprite, its frames and each source's parent folder are passed to the undo
			// manager for this action.
			relevantObjects.Add(m_resource);
			relevantObjects.Add(m_resource.frames);

			foreach (GMImageLayer layer in _layers)
			{
				// The parent lookup assumes each layer is still under the sprite.
				GMImageLayer folder = FindLayerObjectParent(m_resource.id, layer).parent.resource as GMImageLayer;
				if (folder != null)
					relevantObjects.Add(folder);
			}

			// Undo action for the duplicate operation
			UndoManager.DoUndoableAction
				(
					"Duplicate layers",
					relevantObjects,
					delegate
					{
						// The parent and index are looked up again for each layer because earlier
						// inserts move positions in shared lists.
						foreach (GMImageLayer layer in _layers)
						{
							// Name the duplicate
							string newLayerName = string.Format("{0} (2)", layer.displayName);
							CResourceParentIndex parent = FindLayerObjectParent(m_resource.id, layer);
							// A top-level source has the sprite as parent, which gives null here
							// and so a top-level insert.
							GMImageLayer dupLayer = m_resource.adapter<GMSpriteAdapter>().AddLayer(parent.parent.resource as GMImageFolderLayer, parent.index);
							dupLayer.displayName = newLayerName;

							// The source's flat leaf index is read after the new layer is
							// inserted; an index of -1 becomes 0.
							int srcLayer = Math.Max(0, GetLayerIndex(layer, false));

							// Set the bitmaps for each frame of the layer
							for (int frameIndex = 0; frameIndex < imageData.FrameCount; ++frameIndex)
							{
								ImageFrame frame = imageData.Frames[frameIndex];

								// Every frame gets its own copy of the source layer's bitmap, so
								// the two layers can then be edited apart.
								Bitmap32 duplicateBitmap = imageData.DuplicateLayerBitmaps(frame, srcLayer);
								imageData.SetNewLayerBitmaps
								(
									frame,
									dupLayer,
									duplicateBitmap
								);
							}
						}
					}, null
				);

			// Select the first duplicate in the list
			SetSelectedLayer(_layers[0].id);
		}

		/// <summary>
		/// One selected node falls back to merge-down; otherwise all selected leaves are merged
		/// into one new layer.
		/// </summary>
		private void MergeSelectedLayers()
		{
			List<TreeViewNode> selectedNodes = m_tree.SelectedNodes;
			if (selectedNodes.Count == 1)
			{
				// Degenerate case, merge just the selected into the 1 layer below
				MergeSelectedLayerDown();
				// This return keeps merge-down from also running the multi-layer path.
				return;
			}

			List<GMImageLayer> layers = new List<GMImageLayer>();
			foreach (TreeViewNode node in selectedNodes)
			{
				GUIBase gui = node;
				// Folders in the selection are ignored rather than expanded.
				if (gui.Tag is GMImageFolderLayer)
					continue;

				GMImageLayer layer = gui.Tag as GMImageLayer;
				if (layer != null)
				{
					layers.Add(layer);
				}
			}

			// Fewer than two leaves means there is nothing to merge.
			if (layers.Count < 2)
				return;

			// The sprite, its frames and each leaf's parent folder are passed to the undo manager
			// for this action.
			List<object> relevantResources = new List<object>();
			relevantResources.Add(m_resource);
			relevantResources.Add(m_resource.frames);
			foreach (GMImageLayer layer in layers)
			{
				GMImageLayer folder = FindLayerObjectParent(m_resource.id, layer).parent.resource as GMImageLayer;
				if (folder != null)
					relevantResources.Add(folder);
			}

			// List of indexes to merge
			List<int> indexList = new List<int>();
			// Layers whose flat index is -1 are dropped, which can bring the count below two
			// again.
			foreach (GMImageLayer layer in layers)
			{
				int index = GetLayerIndex(layer, false);
				if (index >= 0)
					indexList.Add(index);
			}

			if (indexList.Count < 2)
				return;

			// Sorting ascending makes the first entry the lowest flat index. Selected indices 4
			// and 1 become [1, 4], and flat layer 1 becomes the top layer.
			indexList.Sort();

			// The merged layer takes the top layer's name and its place in its parent.
			GMImageLayer topLayer = m_resource.adapter<GMSpriteAdapter>().GetFlatLayerList()[indexList[0]];

			// Pre-calculate the bitmap for each frame
			ImageData imageData = m_editor.ImageManager.GetImageData();
			// Merged bitmaps are built before the undo action, from the current layer order, one
			// per frame.
			List<Bitmap32> mergeBitmap = imageData.MergeLayers(indexList);

			// Without a parent for the top layer there is nowhere to insert, so the merge is
			// dropped.
			CResourceParentIndex parentIndex = FindLayerObjectParent(m_resource.id, topLayer);
			if (parentIndex == null)
				return;

			// Undo action for the merge operation
			UndoManager.DoUndoableAction
				(
					"Merge layers",
					relevantResources,
					delegate
					{
						// The new layer is inserted at the top layer's index before the sources
						// are removed, so it ends up in that slot.
						GMImageLayer mergedLayer = m_resource.adapter<GMSpriteAdapter>().AddLayer(parentIndex.parent.resource as GMImageFolderLayer, parentIndex.index);
						mergedLayer.displayName = topLayer.displayName;

						// mergeBitmap must hold at least FrameCount entries, one per frame.
						for (int frameIndex = 0; frameIndex < imageData.FrameCount; ++frameIndex)
						{
							ImageFrame frame = imageData.Frames[frameIndex];
							imageData.SetNewLayerBitmaps
								(
									frame,
									mergedLayer,
									mergeBitmap[frameIndex]
								);
						}

						// All source layers are removed after the merged layer is in place.
						foreach (GMImageLayer layer in layers)
							RemoveLayerFromParent(layer);

						SetSelectedLayer(mergedLayer.id);
					}, null
				);
		}

		/// <summary>
		/// Merges the bitmaps of the selected layer down into the one below it
		/// </summary>
		private void MergeSelectedLayerDown()
		{
			// Merges the primary selected leaf with the next leaf sibling below it; it does
			// nothing for folders, for a missing selection, or for a layer with no leaf after it.
			TreeViewNode currSelectedNode = m_tree.SelectedNode;
			if (currSelectedNode == null)
				return;

			GMImageLayer selectedLayer = currSelectedNode.Tag as GMImageLayer;
			if (selectedLayer is GMImageFolderLayer)
				return;

			// Locating the next leaf node
			TreeViewNode nextNode = FindNextLeafLayerNode(currSelectedNode);
			if (nextNode == null)
				return;

			GMImageLayer nextLayer = nextNode.Tag as GMImageLayer;
			if (nextLayer == null)
				return;

			// Pre-calculating
			ImageData imageData = m_editor.ImageManager.GetImageData();
			// The insertion point comes from the selection, so the merged layer lands in the
			// selected layer's parent, at its index.
			CResourceParentIndex parent = GetInsertionPoint();
			GMImageFolderLayer parentLayer = parent?.parent?.resource as GMImageFolderLayer;

			// The parent container and the frames are passed to the undo manager for this action.
			List<object> relevantObjects = new List<object>{parentLayer ?? (object)(m_resource), m_resource.frames};
			
			// Undo action for the merge down operation
			UndoManager.DoUndoableAction
				(
					"Merge layer down",
					relevantObjects,
					delegate
					{
						// Name the merged layer
						string newLayerName = string.Format("{0} (2)", selectedLayer.displayName);

						// Flat indices are computed inside the action, so they match the order at
						// the time it runs; -1 becomes 0.
						int selIndex = Math.Max(0, GetLayerIndex(selectedLayer, false));
						int nxtIndex = Math.Max(0, GetLayerIndex(nextLayer, false));

						// The flat list is read before AddLayer, so its entries still point at the
						// two source layers after the insert.
						List<GMImageLayer> flatLayerList = m_resource.adapter<GMSpriteAdapter>().GetFlatLayerList();
						// Both indices are clamped to the list's last slot.
						int selFlatIndex = Math.Min(Math.Max(0, selIndex), flatLayerList.Count - 1);
						int nxtFlatIndex = Math.Min(nxtIndex, flatLayerList.Count - 1);

						// The merged layer is named "<selected name> (2)".
						GMImageLayer mergedLayer = m_resource.adapter<GMSpriteAdapter>().AddLayer(parent.parent.resource as GMImageFolderLayer, parent.index);
						mergedLayer.displayName = newLayerName;

						// The selected layer is the first entry and the one below it is the
						// second.
						GMImageLayer[] mergeArray = new GMImageLayer[2] { flatLayerList[selFlatIndex], flatLayerList[nxtFlatIndex] };
						// Bitmaps are merged inside the action, after the new layer has been
						// added.
						List<Bitmap32> mergeBitmap = imageData.MergeLayers(mergeArray);

						for (int frameIndex = 0; frameIndex < imageData.FrameCount; ++frameIndex)
						{
							ImageFrame frame = imageData.Frames[frameIndex];
							imageData.SetNewLayerBitmaps
								(
									frame,
									mergedLayer,
									mergeBitmap[frameIndex]
								);
						}

						// Only delete the two layers if the merge was successful.
						// If all frames are generated OK
						if (FindLayerObjectParent(m_resource.id, mergedLayer) != null)
						{
							// The two sources are removed only when the merged layer can be found
							// under the sprite.
							RemoveLayerFromParent(flatLayerList[selFlatIndex]);
							RemoveLayerFromParent(flatLayerList[nxtFlatIndex]);
						}

						// The merged layer is selected by id once the action finishes.
						SetSelectedLayer(mergedLayer.id);
					}, null
				);
		}

		/// <summary>
		/// Flattens every leaf layer into one new top-level layer named "default" and then removes
		/// every other top-level entry.
		/// </summary>
		private void MergeAllLayers()
		{
			Log.WriteLine(eLog.Default, "Merge all Layers...");

			// Ensure the data structure lines up exactly
			ImageData imageData = m_editor.ImageManager.GetImageData();
			// The sprite and its frames are passed to the undo manager for this action.
			List<object> relevantObjects = new List<object>{m_resource, m_resource.frames};

			// Undo action for the merge operation
			UndoManager.DoUndoableAction
				(
					"Merge all",
					relevantObjects,
					delegate
					{
						// The flat list is taken before the merged layer exists, so the merge
						// indices 0..n-1 cover only the original leaves.
						List<GMImageLayer> flatList = m_resource.adapter<GMSpriteAdapter>().GetFlatLayerList();
						GMSpriteAdapter adapter = m_resource.adapter<GMSpriteAdapter>();

						if (adapter != null)
						{
							// With four leaves the merge list is [0, 1, 2, 3].
							List<int> mergeList = Enumerable.ToList(Enumerable.Range(0, flatList.Count));

							// Create a layer that contains everything
							GMImageLayer mergedLayer = adapter.AddLayer();
							mergedLayer.displayName = "default";
							// Merging runs after the new layer is added, using indices from the
							// list taken earlier.
							List<Bitmap32> mergedBitmap = imageData.MergeLayers(mergeList);

							// This loop counts frames from the sprite, where the other merges use
							// the image data's frame count.
							for (int frameIndex = 0; frameIndex < m_resource.frames.Count; ++frameIndex)
							{
								ImageFrame frame = imageData.Frames[frameIndex];
								imageData.SetNewLayerBitmaps
									(
										frame,
										mergedLayer,
										mergedBitmap[frameIndex]
									);
							}

							// Remove everything else except the new RGB layer
							List<GMImageLayer> removeList = Enumerable.ToList(m_resource.layers);
							// The list is copied from the top-level layers and the merged layer is
							// taken out of it, so it survives the removal loop.
							removeList.Remove(mergedLayer);

							foreach (GMImageLayer layer in removeList)
								RemoveLayerFromParent(layer);

							// The merged layer is selected by id once the action finishes.
							SetSelectedLayer(mergedLayer.id);
						}
					}, null
				);
		}

		/// <summary>
		/// Replaces a folder with one layer merged from all the leaves below it, placed at the
		/// folder's position in its parent.
		/// </summary>
		private void MergeGroup()
		{
			// Reads the tree's primary selected node; a non-folder selection returns without
			// changes.
			TreeViewNode node = m_tree.SelectedNode;
			GMImageFolderLayer group = node.Tag as GMImageFolderLayer;
			if (group == null)
				return;
			
			// Ensure the data structure lines up exactly
			ImageData imageData = m_editor.ImageManager.GetImageData();

			// A folder with no leaves below it is left as it is.
			List<GMImageLayer> mergeList = FindAllChildLeafLayers(group.layers);
			if (mergeList.Count < 1)
				return;

			// The folder's own parent and index are where the merged layer is inserted.
			CResourceParentIndex parent = FindLayerObjectParent(m_resource.id, group);
			GMImageFolderLayer parentLayer = parent?.parent?.resource as GMImageFolderLayer;
			// The folder's parent container and the frames are passed to the undo manager for this
			// action.
			List<object> relevantObjects = new List<object>{parentLayer ?? (object) m_resource, m_resource.frames};

			// Undo action for the merge operation
			UndoManager.DoUndoableAction
				(
					"Merge group",
					relevantObjects,
					delegate
					{
						// Create a layer that contains everything
						GMImageLayer mergedLayer = m_resource.adapter<GMSpriteAdapter>().AddLayer(parent.parent.resource as GMImageFolderLayer, parent.index);
						// The merged layer takes the name field of the last leaf in depth-first
						// order, not its display name.
						mergedLayer.displayName = mergeList[mergeList.Count - 1].name;
						// Unlike the other merges, this one passes layer objects to the image
						// manager, and it does so inside the action.
						List<Bitmap32> mergedBitmap = m_editor.ImageManager.MergeLayers(mergeList);

						// mergedBitmap must hold one entry per frame.
						for (int frameIndex = 0; frameIndex < imageData.FrameCount; ++frameIndex)
						{
							ImageFrame frame = imageData.Frames[frameIndex];
							imageData.SetNewLayerBitmaps
								(
									frame,
									mergedLayer,
									mergedBitmap[frameIndex]
								);
						}

						// Remove the old layer group folder
						RemoveLayerFromParent(group);

						// The folder and everything under it have just been removed through the
						// adapter, and the merged layer is selected by id.
						SetSelectedLayer(mergedLayer.id);
					}, null
				);
		}
		#endregion

		/// <summary>
		/// Enables the treeview's activeedit mode to allow an existing label to be edited via double-click
		/// </summary>
		public void RenameSelectedLayer()
		{
			// Renaming can occur on existing nodes only. Otherwise a new name is generated when relevant.
			TreeViewNode node = m_tree.SelectedNode;
			// Only an existing selected node can be renamed; nothing happens otherwise.
			if (node != null)
			{
				// Starts in-place editing of the node's "layer_name" label when the node has one.
				var label = node.FindGadget<Label>("layer_name");
				if (label != null)
					label.EditLabelInPlace(true);
			}
		}

		/// <summary>
		/// Layer count from the sprite adapter, used by the flatten menu check and the last-layer
		/// guard; m_resource must be set.
		/// </summary>
		private int LayerCount
		{
			get
			{
				return m_resource.adapter<GMSpriteAdapter>().flatLayerCount;
			}
		}
	}
}
