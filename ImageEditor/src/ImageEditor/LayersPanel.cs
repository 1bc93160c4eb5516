/*
 * Drives the image editor's layer panel: a tree of sprite layers and layer folders, its toolbar
 * buttons, and a context menu for adding, deleting, duplicating and merging layers. Initialise
 * must run before SetResource, because SetResource uses the tree, the lock and visibility
 * checkboxes and the context menu that Initialise looks up. Every change to the layer hierarchy
 * goes through the sprite adapter inside an UndoManager action, and the selection is then moved
 * onto the affected layer. Two index spaces are in use: the flat list of leaf layers, which is
 * what SelectedLayerIndex and the image data use, and the flat list that also counts folders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Core.CoreOS.System;
using SolbeTec.Graphics;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Sprite;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using SolbeTec.Plugins.ImageEditor.Data;
using SolbeTec.Plugins.ImageEditor.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.Plugins.ImageEditor.Tools;


namespace SolbeTec.Plugins.ImageEditor
{
	public class LayersPanel
	{
		/// <summary>
		/// -1 means no leaf layer is selected; a selected folder also yields -1, because
		/// UpdateSelectedLayerIndex leaves folders out of the count.
		/// </summary>
		private int m_selectedLayerIndex = -1;
		public int SelectedLayerIndex
		{
			get { return m_selectedLayerIndex; }
			private set
			{
				// OnLayerSelected is raised only when the index actually changes, so assigning the
				// same index twice fires no second event.
				if (m_selectedLayerIndex != value)
				{
					m_selectedLayerIndex = value;
					if (OnLayerSelected.HasListeners)
					{
						OnLayerSelected.Throw(m_selectedLayerIndex);
					}
				}
			}
		}

		/// <summary>
		/// This is the frame we're currently editing
		/// </summary>
		private GMSpriteFrame CurrentFrame
		{
			get;
			set;
		}
		/// <summary>
		/// This is the layer we're currently editing, if any selected. Will be null if none are selected
		/// </summary>
		public GMImageLayer SelectedLayer
		{
			get;
			set;
		}
		/// <summary>
		/// The image editor module reference.
		/// </summary>
		ImageEditorModule m_editor;
		Button m_addLayerButton;
		Button m_addFolderButton;
		Button m_deleteLayerButton;
		ImageEditor_LayerVisibilityCheckbox m_toggleVisibleAllButton;
		ImageEditor_LayerLockedCheckbox m_toggleLockAllButton;
		ComboBox m_blendCombo;
		public ImageLayerTreeView m_tree;
		private GMSprite m_resource;
		private Window m_layerPropertiesDialog;
		public ContextMenu m_layerContextMenu;
		private MenuEntry m_mergeDown_menuEntry;
		private MenuEntry m_mergeAll_menuEntry;
		private MenuEntry m_mergeGroup_menuEntry;
		private MenuEntry m_deleteLayer_menuEntry;
		private MenuEntry m_duplicateLayer_menuEntry;
		private MenuEntry _editLayerPropertiesMenuEntry;

		/// <summary>
		/// Returns true if the selected layer is locked or hidden.
		/// </summary>
		public bool IsSelectedLayerLockedOrHidden()
		{
			return (m_selectedLayerIndex >= 0 && m_editor.ImageManager.GetImageData().GetLayerLockedOrHidden(m_selectedLayerIndex));
		}
		/// <summary>
		/// Flat layer count reported by the sprite adapter; it is used to enable Flatten Image and
		/// to refuse deleting every layer.
		/// </summary>
		private int LayerCount
		{
			get
			{
				return m_resource.adapter<GMSpriteAdapter>().flatLayerCount;
			}
		}


		/// <summary>
		/// Remembers the last state given to EnableLockVisible, so repeated calls with the same
		/// value do not walk the tree again.
		/// </summary>
		bool m_bLockVisibleEnabled = true;
		/// <summary>
		/// Listeners receive the new flat leaf index; OnDestroyed clears them when the panel is
		/// torn down.
		/// </summary>
		public WeakEventStruct<LayerSelectedCallback> OnLayerSelected = new WeakEventStruct<LayerSelectedCallback>();
		public delegate void LayerSelectedCallback(int _layerIndex);

		public LayersPanel(ImageEditorModule _module)
		{
			m_editor = _module;
		}

		/// <summary>
		/// Heights in unscaled pixels that are passed through GUIMeasurement.DpiPixels; 150 is the
		/// switching threshold and the minimum height, and 300 is the height used once the stack
		/// resizes every panel.
		/// </summary>
		const int kMinLayerPanelHeight = 150;
		const int kDefaultLayerPanelHeight = 300;
		/// <summary>
		/// The panel for all the layers. Currently within the left panel, just below the toolbar.
		/// </summary>
		public void Initialise(GUIBase _parent, Toolbox _toolbox)
		{
			//find the template
			IWindowInterface wm = m_editor.ModulePackage.WindowManager;
			TitlePanel titlePanel = new TitlePanel(wm, null, "last_title_panel_style");
			titlePanel.LocaliseTitle = "ImageEditor_LayerPanelTitle";

			wm.AddLayout(titlePanel.ContentCell, LayoutManager.RetrieveLayoutID("ImageEditor_LayersPanel"));

			_toolbox.AddToolPanel(titlePanel);

			GUIBase base_content = titlePanel;
			ScrollPanel scrollPanel = _toolbox.ToolPanelContainer;
			StackPanel toolPanelStack = _toolbox.ToolPanelStack;
			//add buttons
			m_addLayerButton = base_content.FindGadget<Button>("button_add_layer");
			m_addLayerButton.OnButtonClick.DoEveryTime(AddLayerClick);
			m_addFolderButton = base_content.FindGadget<Button>("button_add_folder");
			m_addFolderButton.OnButtonClick.DoEveryTime(AddFolderClick);
			m_deleteLayerButton = base_content.FindGadget<Button>("button_delete_layer");
			m_deleteLayerButton.OnButtonClick.DoEveryTime(DeleteLayerClick);
			m_toggleVisibleAllButton = base_content.FindGadget<ImageEditor_LayerVisibilityCheckbox>("all_visible_checkbox");
			m_toggleLockAllButton = base_content.FindGadget<ImageEditor_LayerLockedCheckbox>("all_locked_checkbox");

			m_toggleVisibleAllButton.LayersPanel = this;
			m_toggleLockAllButton.LayersPanel = this;

			//combo boxes
			m_blendCombo = base_content.FindGadget<ComboBox>("layer_blend_combo");


			//layers tree
			m_tree = base_content.FindGadget<ImageLayerTreeView>("layers_tree");
			m_tree.OwnerPanel = this;
			m_tree.Module = m_editor;
			m_tree.WindowMan = m_editor.ModulePackage.WindowManager;
			m_tree.MultiSelect = true;
			m_tree.OnOSDnd.DoEveryTime(OnOsDndEvent);
			// Keeps a selection at all times: an empty selection is replaced by the last selected
			// layer or, if there is none, by flat leaf layer 0.
			m_tree.OnSelectedNodesChanged.DoEveryTime( (List<TreeViewNode> _nodes) =>
				{
					if (_nodes.Count == 0)
					{
						if (SelectedLayer != null)
						{
							// reselect the current one
							SetSelectedLayer(SelectedLayer);
						}
						else
						{
							// reselect index 0
							SetSelectedLayer(0);
						}
					}
				});

			InitContextMenu();

			m_editor.Gallery.OnFrameSelected.DoEveryTime(OnFrameSelected);

			titlePanel.OnDestroyed.DoEveryTime((GUIBase _g) =>
			{
				OnDestroyed();
			});

			// The size check is queued two post-layout passes after the update. It then compares
			// the space left below this panel's top with the minimum height. Example: a content
			// height of 400 with the panel top at 300 leaves 100, which is below 150, so the panel
			// gets a 300 DPI-scaled minimum and the stack switches to ResizeAll. The mode guards
			// stop the same values from being set again on every layout.
			titlePanel.OnLayoutUpdate.DoEveryTime((bool _updated, rect _contentArea, rect _clipArea) =>
			{
				WindowManager.OnPostLayout.DoOnce(()=>
				{
					WindowManager.OnPostLayout.DoOnce(()=>
					{
						if (scrollPanel.RelativeContentRect.h - _contentArea.top < kMinLayerPanelHeight)
						{
							if (toolPanelStack.ResizeMode != eStackPanelResizeMode.ResizeAll)
							{
								titlePanel.MinHeight = GUIMeasurement.DpiPixels(kDefaultLayerPanelHeight);
								toolPanelStack.ResizeMode = eStackPanelResizeMode.ResizeAll;
							}
						}
						else
						{
							if (toolPanelStack.ResizeMode != eStackPanelResizeMode.None)
							{
								titlePanel.MinHeight = GUIMeasurement.DpiPixels(kMinLayerPanelHeight);
								toolPanelStack.ResizeMode = eStackPanelResizeMode.None;
							}
						}
					});
				});
			});
		}

		private void OnDestroyed()
		{
			m_layerContextMenu?.Destroy();

			OnLayerSelected.ClearListeners();
		}

		/// <summary>
		/// Used to have the layers tool panel locked and visible settings disabled while adding a vector.
		/// </summary>
		public void Process()
		{
			IImageEditorTool _tool = m_editor.ToolBox.ActiveTool;
			if (_tool != null)
			{
				this.EnableLockVisible(!_tool.CommitWaiting());
			}
		}

		public void EnableLockVisible(bool _bEnable)
		{
			if (_bEnable != m_bLockVisibleEnabled)
			{
				m_bLockVisibleEnabled = _bEnable;
				m_toggleLockAllButton.Deactivated = !_bEnable;
				m_toggleVisibleAllButton.Deactivated = !_bEnable;
				// Also deactivates the per-node visibility and lock checkboxes, skipping nodes
				// whose template lacks them.
				TreeView.VisitNodes(m_tree.RootNode, delegate (TreeViewNode _node) {
					CheckBox _visibleCheck = _node.FindGadget<CheckBox>("layer_visible_check");
					CheckBox _lockCheck = _node.FindGadget<CheckBox>("layer_lock_check");
					if (_visibleCheck != null)
					{
						_visibleCheck.Deactivated = !_bEnable;
					}
					if (_lockCheck != null)
					{
						_lockCheck.Deactivated = !_bEnable;
					}
				});
			}
		}

		public void ImportLayerImages(IReadOnlyList<string> _filenames)
		{
			// Images go into the folder under the drop point, or into the selected folder when
			// there is no drop target; a non-folder target leaves LayerFolder null. The index
			// comes from the same target through GetInsertionPoint.
			m_editor.ImageImporter.LayerFolder = (m_tree.DropTargetNode == null) ? GetSelectedLayer() as GMImageFolderLayer : m_tree.DropTargetNode.Tag as GMImageFolderLayer;
			m_editor.ImageImporter.LayerIndex = this.GetInsertionPoint(m_tree.DropTargetNode).index;
			m_editor.ImageImporter.ImportImageFiles(_filenames, true);
		}

		private void OnOsDndEvent(eOSDndEventType _type, float _mousex, float _mousey, IReadOnlyList<string> _filenames)
		{
			// Drag events with no files are ignored, and only the final Drop event imports; enter
			// and move events do nothing.
			if (_filenames == null || !_filenames.Any()) return;
			if (_type == eOSDndEventType.Drop) {
				ImportLayerImages(_filenames);
			}
		}

		private delegate void LayerAction(GMImageLayer _layer);

		/// <summary>
		/// Bit flags so that DoLayerFunc can visit leaves, folders or both in a single walk.
		/// </summary>
		private enum eLayerFlag
		{
			None = 0,
			Leaf = (1 << 0),
			Group = (1 << 1),
		}

		private void DoLayerFunc(LayerAction _func, eLayerFlag _flags)
		{
			DoLayerFunc(m_resource.layers, _func, _flags);
		}

		/// <summary>
		/// Walks the tree depth-first in list order. A folder is passed to the callback only when
		/// the Group flag is set, but its children are always visited. Non-folder layers are passed
		/// only when the Leaf flag is set.
		/// </summary>
		private void DoLayerFunc(IReadOnlyList<GMImageLayer> _list, LayerAction _func, eLayerFlag _flags)
		{
			if (_list == null) return;

			foreach (var layer in _list)
			{
				GMImageFolderLayer _folder = layer as GMImageFolderLayer;
				if (_folder != null)
				{
					if ((_flags & eLayerFlag.Group) != 0)
					{
						_func(_folder);
					}
					if (_folder.layers != null)
					{
						DoLayerFunc(_folder.layers, _func, _flags);
					}
				}
				else if ((_flags & eLayerFlag.Leaf) != 0)
				{
					_func(layer);
				}
			}
		}


		private void InitContextMenu()
		{
			// The first gadget of the created layout is taken as the context menu; each entry id
			// below must exist in that layout for its handler to be wired.
			List<IGadget> contextMenu = m_editor.ModulePackage.WindowManager.CreateLayout("ImageEditor_LayerContextMenu");
			m_layerContextMenu = contextMenu[0] as ContextMenu;

			_editLayerPropertiesMenuEntry = InitMenuEntry("menu_edit_properties", ShowSelectedLayerProperties);
			InitMenuEntry("menu_add_layer", AddLayerClick);
			InitMenuEntry("menu_add_folder", AddFolderClick);
			m_deleteLayer_menuEntry = InitMenuEntry("menu_delete_layer", DeleteLayerClick);
			m_duplicateLayer_menuEntry = InitMenuEntry("menu_duplicate_layer", DuplicateLayerClick);
			m_mergeDown_menuEntry = InitMenuEntry("menu_merge_down", MergeSelectedLayers);
			m_mergeAll_menuEntry = InitMenuEntry("menu_flatten_image", MergeAllLayers);
			m_mergeGroup_menuEntry = InitMenuEntry("menu_merge_group", MergeGroup);
			m_layerContextMenu.OnActiveStateChange.DoEveryTime(LayerContextMenu_ActiveStateChange);
		}

		/// <summary>
		/// A missing entry is returned as null and no handler is attached, but the handler fields
		/// used when the menu opens are dereferenced without a check.
		/// </summary>
		private MenuEntry InitMenuEntry(string _menuEntryId, ButtonClick _callback)
		{
			MenuEntry _menuEntry = m_layerContextMenu.RetrieveEntry(_menuEntryId);
			if (_menuEntry != null)
			{
				_menuEntry.OnButtonClick.DoEveryTime(_callback);
			}
			return _menuEntry;
		}

		/// <summary>
		/// Recomputes the enabled state and labels each time the menu opens, so they always reflect
		/// the current selection and hierarchy.
		/// </summary>
		private void LayerContextMenu_ActiveStateChange(bool _bActive)
		{
			if (_bActive)
			{
				int _layerCount = LayerCount;
				m_mergeAll_menuEntry.Active = (_layerCount > 1);
				bool isGroupLayerNode = false;
				GMImageFolderLayer groupLayer = GetSelectedLayer() as GMImageFolderLayer;
				if (groupLayer != null)
				{
					// allow merging the group only if there are layers to merge
					if (groupLayer.layers != null)
					{
						// Merge Group is offered only when the folder has at least one leaf
						// descendant, even one nested in sub-folders; an empty folder or a folder
						// holding only folders disables it.
						List<GMImageLayer> _children = FindAllChildLeafLayers(groupLayer.layers);
						isGroupLayerNode = (_children.Count > 0);
					}
					m_deleteLayer_menuEntry.LocalisedLabel = "ImageEditor_DeleteGroup";
				}
				else
				{
					m_deleteLayer_menuEntry.LocalisedLabel = "ImageEditor_DeleteLayer";
				}
				_editLayerPropertiesMenuEntry.Active = groupLayer == null;
				m_mergeGroup_menuEntry.Active = isGroupLayerNode;

				int _selectionCount = 0;
				List<TreeViewNode> selectedNodes = m_tree.SelectedNodes;
				TreeViewNode singleNode = null;
				// Counts only selected leaf layers and keeps the last one found; a selection made
				// of folders leaves the count at 0 and singleNode null.
				foreach (TreeViewNode _node in selectedNodes)
				{
					GMImageLayer n = _node.Tag as GMImageLayer;
					GMImageFolderLayer f = _node.Tag as GMImageFolderLayer;
					if (n != null && f == null)
					{
						_selectionCount++;
						singleNode = _node;
					}
				}
				// With several nodes selected the entry merges the selection and needs at least
				// two leaf layers. With one node it merges down and needs a later non-folder
				// sibling in the same parent node.
				if (selectedNodes.Count > 1)
				{
					m_mergeDown_menuEntry.LocalisedLabel = "ImageEditor_MergeSelectedLayers";
					m_mergeDown_menuEntry.Active = (_selectionCount > 1);
				}
				else
				{
					m_mergeDown_menuEntry.LocalisedLabel = "ImageEditor_MergeLayerDown";
					bool _foundCanMergeDown = false;
					if (singleNode != null)
					{
						TreeViewNode _nextNode = FindNextLeafLayerNode(singleNode);
						_foundCanMergeDown = _nextNode != null;
					}
					m_mergeDown_menuEntry.Active = _foundCanMergeDown;
				}
				m_duplicateLayer_menuEntry.Active = (_selectionCount > 0);
			}
		}

		/// <summary>
		/// This is called whenever a new resource is loaded in the editor
		/// </summary>
		/// <param name="_id"></param>
		public void SetResource(ResourceBase _id)
		{
			// Resources that are not sprites are ignored and leave the panel bound to the previous
			// sprite.
			GMSprite _sprite = _id as GMSprite;
			if (_sprite == null) return;

			m_resource = _sprite;

			m_tree.BindModelObject(_sprite);

			m_toggleLockAllButton.BindModelObject(_sprite);
			m_toggleVisibleAllButton.BindModelObject(_sprite);
			m_layerContextMenu.AttachToGadget(m_tree, true);
			// Starts on flat leaf layer 0, or on the first top-level node when the sprite has no
			// leaf layers.
			SetSelectedLayer(0);
		}

		/// <summary>
		/// Called when the layer hierarchy is rebuilt - after this a selection should exist
		/// </summary>
		public void OnTreeRebuilt()
		{
			// Icons are refreshed after the next layout, once the rebuilt nodes and their icon
			// gadgets exist.
			WindowManager.OnPostLayout.DoOnce( () =>
			{
				if (m_editor.Gallery != null)
				{
					SetLayerIcons(m_editor.Gallery.SelectedFrame);
				}
			});

			if (m_tree.Nodes.Count > 0)
			{
				// Reselects the previously selected node in the rebuilt tree; if that leaves
				// nothing selected, the first top-level node is selected so the index can be
				// updated.
				m_tree.SelectNode(m_tree.SelectedNode, false, false);
				if (m_tree.SelectedNode == null)
				{
					m_tree.SelectNode(m_tree.Nodes[0], false, false);
				}
				UpdateSelectedLayerIndex();
			}
		}
		public void OnTreeUpdated()
		{
			UpdateSelectedLayerIndex();
		}
		private void RemoveLayerFromParent(GMImageLayer _layer)
		{
			m_resource.adapter<GMSpriteAdapter>().RemoveLayer(_layer);
		}

		/// <summary>
		/// Returns the currently selected layer
		/// </summary>
		/// <returns></returns>
		public GMImageLayer GetSelectedLayer()
		{
			GMImageLayer _img = null;
			TreeViewNode _node = m_tree.SelectedNode;
			if (_node != null)
			{
				_img = _node.Tag as GMImageLayer;
			}
			return _img;
		}

		private void ShowSelectedLayerProperties()
		{
			GMImageLayer _layer = this.GetSelectedLayer();
			// Folders have no properties dialog, so the call does nothing for them.
			if (_layer != null && !(_layer is GMImageFolderLayer))
			{
				this.ShowLayerPropertiesDialog(_layer);
			}
		}


		/// <summary>
		/// This pops up the dialog that allows users to change the selected layers locked, hidden and opacity settings
		/// </summary>
		internal void ShowLayerPropertiesDialog(GMImageLayer _imgLayer)
		{
			// Closes any dialog that is already open, so only one properties window exists at a
			// time.
			if (m_layerPropertiesDialog != null)
			{
				m_layerPropertiesDialog.Close();
			}
			Window _window = m_editor.ModulePackage.WindowManager.CreateLayout("ImageLayerPropertiesWindow")[0] as Window;
			_window.BindModelObject(_imgLayer);
			m_editor.EditorWindow.AddWindow(_window);
			m_editor.ModulePackage.WindowManager.SetFocus(_window, true);
			m_layerPropertiesDialog = _window;

			//setup the properties
			Slider _slider = _window.FindGadget<Slider>("opacity_slider");
			if (_slider != null)
			{
				_slider.SliderValue = _imgLayer.opacity;
				// Opacity is written to the layer only when the slider drag completes, not on
				// every intermediate value.
				_slider.OnSliderChangeComplete.DoEveryTime(delegate(float _newValue)
				{
					_imgLayer.opacity = _newValue;
				});
			}
		}

		private void OnFrameSelected(int _frameIndex)
		{
			// -1 means no frame is selected; the icons are then left as they are.
			if (_frameIndex == -1)
			{
				CurrentFrame = null;
			}
			else
			{
				CurrentFrame = m_resource.frames[_frameIndex];
				SetLayerIcons(_frameIndex);
			}
		}

		/// <summary>
		/// Update the layer icons to match the current image for the selected frame.
		/// </summary>
		/// <param name="_frameIndex"></param>
		private void SetLayerIcons(int _frameIndex)
		{
			ImageFrame _frame = m_editor.ImageManager.GetFrame(_frameIndex);
			if (_frame == null)
			{
				return;
			}
			// The position i in the flat leaf list is used as the layer index into the frame, so
			// both orders must match for the right thumbnail to appear on each node.
			List<GMImageLayer> _flatlayers = m_resource.adapter<GMSpriteAdapter>().GetFlatLayerList(false);
			for (int _ilayer = 0; _ilayer < _flatlayers.Count; _ilayer++)
			{
				GMImageLayer layerView = _flatlayers[_ilayer];
				// Each layer is matched by reference to a node that has no child nodes, so folder
				// nodes never receive a thumbnail.
				TreeViewNode _node = m_tree.FindNode( (TreeViewNode _node) =>
				{
					if (_node.Nodes == null || _node.Nodes.Count == 0)
					{
						GMImageLayer n = _node.Tag as GMImageLayer;
						if (n != null) {
							if (n == layerView)
								return true;
						}
					}
					return false;
				});
				if (_node != null && ! _node.Destroyed) {
					// find icon widget
					GalleryFrame _iconWidget = _node.FindGadget<GalleryFrame>("layer_icon");
					if (_iconWidget != null)
					{
						ImageLayer _layer = _frame.GetLayer(_ilayer);
						if (_layer != null && _layer.m_texture != null) {
							// get the thumbnail image for the current layer for the selected frame
							_iconWidget.SetTexture(new TextureRef(_layer.m_texture?.GetActualTexture()));
						}
					}
				}
			}
		}

		/// <summary>
		/// Return an index that is valid for operations on layers
		/// </summary>
		private int GetLayerIndex(GMImageLayer _layer, bool _includeFolders)
		{
			// Returns -1 for null, and for a folder when folders are excluded. A layer that is not
			// found in the list yields 0 rather than -1.
			if (_layer == null || _includeFolders == false && _layer is GMImageFolderLayer)
				return -1;

			List<GMImageLayer> _layers = _includeFolders ? m_resource.adapter<GMSpriteAdapter>().GetFlatLayerList(true) : m_resource.adapter<GMSpriteAdapter>().GetFlatLayerList(false);
			int _layerIndex = 0;
			if (_layers != null)
			{
				int _indexOfId = _layers.IndexOf(_layer);
				if (_indexOfId >= 0)
				{
					_layerIndex = _indexOfId;
				}
			}
			return _layerIndex;
		}
		/// <summary>
		/// Bridges a tree node to its index; a null node or a Tag that is not a layer gives -1.
		/// </summary>
		private int GetLayerIndex(TreeViewNode _node, bool _includeFolders)
		{
			int _layerIndex = -1;
			if (_node != null)
			{
				GMImageLayer _layer = _node.Tag as GMImageLayer;
				if (_layer != null)
				{
					_layerIndex = GetLayerIndex(_layer, _includeFolders);
				}
			}
			return _layerIndex;
		}

		private int GetSelectedLayerIndex(bool _includeFolders)
		{
			return GetLayerIndex(m_tree.SelectedNode, _includeFolders);
		}

		/// <summary>
		/// Matches by reference equality against each node's Tag.
		/// </summary>
		private TreeViewNode FindLayerNode(GMImageLayer _layerModelId)
		{
			return m_tree.FindNode( (TreeViewNode _node) =>
			{
				GMImageLayer _layer = _node.Tag as GMImageLayer;
				return (_layer != null && _layer == _layerModelId);
			});
		}

		/// <summary>
		/// Set the next selected layer
		/// </summary>
		/// <param name="_layerId"></param>
		public void SetSelectedLayer(GMImageLayer _layerId)
		{
			TreeViewNode _node = FindLayerNode(_layerId);
			if (_node != null)
			{
				m_tree.SelectNode(_node, true);
			}
		}

		/// <summary>
		/// The index is a position in the flat leaf list. Out of range, including -1, it falls back
		/// to the first top-level node, which may be a folder.
		/// </summary>
		private void SetSelectedLayer(int _layerIndex)
		{
			List<GMImageLayer> _layers = m_resource.adapter<GMSpriteAdapter>().GetFlatLayerList(false);
			if (_layerIndex >= 0 && _layerIndex < _layers.Count)
			{
				SetSelectedLayer(_layers[_layerIndex]);
			}
			else
			{
				List<TreeViewNode> _topNodes = m_tree.Nodes;
				if (_topNodes.Count > 0)
				{
					m_tree.SelectNode(_topNodes[0], true);
				}
			}
		}

		private void UpdateSelectedLayerIndex()
		{
			// The index leaves folders out, while SelectedLayer keeps the node's Tag, so a
			// selected folder gives index -1 with a non-null SelectedLayer.
			int _layer = GetSelectedLayerIndex(false);
			SelectedLayerIndex = _layer;
			SelectedLayer = m_tree.SelectedNode == null ? null : m_tree.SelectedNode.Tag as GMImageLayer;
		}

		/// <summary>
		/// A null layer is ignored so the current selection stays as it is.
		/// </summary>
		public void LayerNodeSelected(GMImageLayer _layer)
		{
			if (_layer != null)
			{
				SelectedLayer = _layer;
				int _index = GetLayerIndex(_layer, false);
				SelectedLayerIndex = _index;
			}
		}

		/// <summary>
		/// Depth-first search that returns the list owner (the sprite or a folder) and the layer's
		/// position in that owner's own list, not a flat index; null when the layer is absent.
		/// </summary>
		internal CResourceParentIndex FindLayerObjectParent(ResourceBase _res, GMImageLayer _layerObj)
		{
			ResourceList<GMImageLayer> _list = (_res as GMSprite)?.layers ?? (_res as GMImageFolderLayer).layers;
			if (_list != null)
			{
				for (int _itl = 0; _itl < _list.Count; _itl++)
				{
					if (_list[_itl] == _layerObj) {
						return new CResourceParentIndex(_res, _itl);
					}
					GMImageFolderLayer _flist = _list[_itl] as GMImageFolderLayer;
					if (_flist != null)
					{
						CResourceParentIndex _index = FindLayerObjectParent(_flist, _layerObj);
						if (_index != null)
						{
							return _index;
						}
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Pairs a container with a child position; (null, -1) is used when no container is known.
		/// </summary>
		public class CResourceParentIndex
		{
			public ResourceBase parent;
			public int index;
			public CResourceParentIndex(ResourceBase _parent, int _index) { parent = _parent; index = _index; }
		}
		/// <summary>
		/// Find where to add a layer or folder. If a folder is selected then add the layer to the end of the folder.
		/// </summary>
		public CResourceParentIndex GetInsertionPoint(TreeViewNode _override = null)
		{
			CResourceParentIndex _dropParentIndex = null;
			// With an override node only that node's folder is used; otherwise the selected folder
			// is used. When neither is a folder, the selected layer's parent and index are used
			// instead.
			GMImageFolderLayer _selectedFolder = (_override != null)? _override.Tag as GMImageFolderLayer : this.GetSelectedLayer() as GMImageFolderLayer;
			if (_selectedFolder == null)
			{
				GMImageLayer _selectedLayer = this.GetSelectedLayer();
				if (_selectedLayer != null)
				{
					_dropParentIndex = FindLayerObjectParent(m_resource, _selectedLayer);
				}
			}
			else
			{
				// the parent is the selected folder
				_dropParentIndex = new CResourceParentIndex(_selectedFolder, -1);
			}
			// Never returns null, so callers can read index directly.
			return _dropParentIndex ?? new CResourceParentIndex(null, -1);
		}

		/// <summary>
		/// Return a new layer or folder name that is unique amongst siblings
		/// </summary>
		/// <param name="_bLayerGroup"></param>
		/// <returns></returns>
		private string MakeNewLayerName(bool _bLayerGroup)
		{
			int _newLayerNumber = 1;

			// Names are compared across the whole sprite, not only among siblings, and only
			// against items of the same kind, so a group called "Layer 1" does not block a layer
			// called "Layer 1".
			var _allLayers = from _layer in m_resource.adapter<GMSpriteAdapter>().GetFlatLayerList(true)
							 where (_layer is GMImageFolderLayer) == _bLayerGroup
							 select _layer.displayName;
			List<string> _layerNameList = _allLayers.ToList();

			string _layerNoun = _bLayerGroup? "Layer Group" : "Layer";
			string _layerName = _layerNoun;
			// Example: with "Layer 1" and "Layer 2" taken, numbers 1 and 2 are tried and "Layer 3"
			// is returned. Numbers run from 1 to 999; if all are taken, the loop stops and the
			// last tried name is returned.
			do {
				_layerName = $"{_layerNoun} {_newLayerNumber}";
				if (_layerNameList.Contains(_layerName) == false)
				{
					break;
				}
				else
				{
					_newLayerNumber++;
				}
			} while (_newLayerNumber < 1000);
			return _layerName;
		}

		/// <summary>
		/// Handler for Add layer button
		/// </summary>
		private void AddLayerClick()
		{
			// find where in the tree we have to put it
			CResourceParentIndex _parentIndex = GetInsertionPoint(null);
			GMImageFolderLayer _newHierarchyObject = _parentIndex?.parent as GMImageFolderLayer;
			var _undoData = new List<object>();
			// The undo snapshot covers the target folder, or the sprite when adding at top level,
			// plus the frames and the top-level layer list that AddLayer may change.
			_undoData.Add((object)_newHierarchyObject ?? m_resource);
			_undoData.Add(m_resource.frames);
			_undoData.Add(m_resource.layers);

			// The name is chosen and the layer added inside the action, so undo removes both and
			// the new layer becomes the selection.
			UndoManager.DoUndoableAction("Layer added", _undoData,
				() =>
				{
					string layerName = MakeNewLayerName(false);
					GMImageLayer _newLayer = m_resource.adapter<GMSpriteAdapter>().AddLayer(_parentIndex?.parent as GMImageFolderLayer, _parentIndex.index);
					_newLayer.displayName = layerName;
					SetSelectedLayer(_newLayer);
				});
		}

		/// <summary>
		/// Handler for Add folder button
		/// </summary>
		private void AddFolderClick()
		{
			// add the layer folder to the currently selected folder or to the point of current selection
			CResourceParentIndex _parentIndex = GetInsertionPoint(null);
			// Only the target container is captured here, unlike adding a layer, which also
			// captures frames and the layer list.
			object _undoData = (object)(_parentIndex?.parent as GMImageFolderLayer) ?? m_resource;
			UndoManager.DoUndoableAction("Folder added", _undoData,
				() =>
				{
					string _newLayerName = MakeNewLayerName(true);
					GMImageLayer _newGroupLayer = m_resource.adapter<GMSpriteAdapter>().AddLayerFolder(_parentIndex?.parent as GMImageFolderLayer, _parentIndex.index);
					_newGroupLayer.displayName = _newLayerName;
					SetSelectedLayer(_newGroupLayer);
				});
		}

		/// <summary>
		/// Handler for delete layer button
		/// </summary>
		public void DeleteLayerClick()
		{
			// The index is taken before removal and counts folders; after deletion
			// SetSelectedLayer reads it as a position in the leaf-only list, and past the end it
			// falls back to the first top-level node.
			int _layerIndex = GetSelectedLayerIndex(true);
			List<TreeViewNode> selected = m_tree.SelectedNodes;
			if (selected == null || selected.Count == 0)
			{
				return;
			}
			DeleteLayerNodes(selected, _layerIndex);
		}

		private void DeleteLayerNodes(List<TreeViewNode> _nodes, int _index)
		{
			// A set, so a leaf that is selected directly and also lies inside a selected folder is
			// counted once.
			HashSet<GMImageLayer> _nodesForRemove = new HashSet<GMImageLayer>();
			foreach (TreeViewNode _node in _nodes)
			{
				GMImageLayer _layer = _node.Tag as GMImageLayer;
				GMImageFolderLayer _folder = _node.Tag as GMImageFolderLayer;
				if (_folder != null)
				{
					// collapse the child layers down
					if (_folder.layers != null)
					{
						List<GMImageLayer> _allChildren = FindAllChildLeafLayers(_folder.layers);
						_nodesForRemove.UnionWith(_allChildren);
					}
				}
				else
				{
					// delete just this layer; further down is code to remove from parent layers' lists
					_nodesForRemove.Add(_layer);
				}
			}

			// check that this wasn't the last layer across all nodes (even from locked groups)
			if (_nodesForRemove.Count() < LayerCount)
			{
				List<TreeViewNode> _parentNodes = new List<TreeViewNode>(_nodes);
				List<GMImageLayer> removeList = new List<GMImageLayer>();
				var undoData = new List<object>();
				undoData.Add(m_resource);
				undoData.Add(m_resource.frames);
				// The selected nodes themselves are removed (a folder as a whole), and each
				// non-root parent is added to the undo snapshot so its child list can be restored.
				foreach (TreeViewNode _node in _parentNodes)
				{
					GMImageLayer _layerObj = _node.Tag as GMImageLayer;
					GMImageLayer _layerparent = FindLayerObjectParent(m_resource, _layerObj).parent as GMImageLayer;
					removeList.Add(_layerObj);
					if (_layerparent != null)
					{
						undoData.Add(_layerparent);
					}
				}
				UndoManager.DoUndoableAction("Layer deleted", undoData,
					() =>
					{
						foreach (var _layerObj in removeList)
						{
							RemoveLayerFromParent(_layerObj);
						}
					});
				SetSelectedLayer(_index);
			}
			else
			{
				// we cant delete the final layer
				ConfirmDialog.ShowDialog("MessageDialog", null, "ImageEditor_LayerLayerDeleteMessage", "ImageEditor_LastLayerDeleteTitle");
			}
		}

		public void DeleteLayer(GMImageLayer _id)
		{
			TreeViewNode _node = FindLayerNode(_id);
			if (_node == null) return;

			int _index = GetLayerIndex(_node, true);
			DeleteLayerNodes(new List<TreeViewNode>() { _node }, _index);
		}

		/// <summary>
		/// Find the next non-group layer node after the indicated node within the same group.
		/// </summary>
		/// <param name="_node">A tree node in the layer panel</param>
		/// <returns>The node in the same group after the indicated node</returns>
		private TreeViewNode FindNextLeafLayerNode(TreeViewNode _node)
		{
			// Returns null for a null node, a node without a parent node, or the last child.
			// Folder siblings are skipped, and the search stays within the parent's direct
			// children.
			if (_node == null) {
				return null;
			}
			var _parentNode = _node.ParentNode;
			if (_parentNode == null) {
				return null;
			}

			int _childIndex = _parentNode.Nodes.IndexOf(_node);
			if (_childIndex < 0 || _childIndex >= _parentNode.Nodes.Count - 1) {
				return null;
			}

			TreeViewNode _nextNode = null;
			// childIndex is the index of _node.
			for (int _ichild = (_childIndex + 1); _ichild < _parentNode.Nodes.Count; _ichild++)
			{
				if (!(_parentNode.Nodes[_ichild].Tag as GMImageLayer is GMImageFolderLayer))
				{
					_nextNode = _parentNode.Nodes[_ichild];
					break;
				}
			}
			return _nextNode;
		}

		/// <summary>
		/// Return from _layerList all of the non-group leaf-node layers, in the same order as they appear
		/// in the hierarchy from front to back.
		/// </summary>
		/// <param name="_layerList"></param>
		/// <returns></returns>
		private List<GMImageLayer> FindAllChildLeafLayers(IReadOnlyList<GMImageLayer> _layerList)
		{
			// Collects only leaf layers, depth-first, so layers in nested folders are included.
			List<GMImageLayer> leafList = new List<GMImageLayer>();
			DoLayerFunc(_layerList, (GMImageLayer _layer) =>
			{
				leafList.Add(_layer);
			}, eLayerFlag.Leaf);
			return leafList;
		}

		/// <summary>
		/// Return all of the layers and layer groups of the sprite, in the same order as they appear
		/// in the hierarchy from front to back.
		/// </summary>
		/// <returns></returns>
		public List<GMImageLayer> FindAllLayers()
		{
			// Folders come before their contents in the result because DoLayerFunc calls back for
			// a folder before it recurses into it.
			List<GMImageLayer> layerList = new List<GMImageLayer>();
			DoLayerFunc(m_resource.layers, (GMImageLayer _layer) =>
			{
				layerList.Add(_layer);
			}, eLayerFlag.Leaf | eLayerFlag.Group);
			return layerList;
		}

		/// <summary>
		/// Handler for duplicate layer button
		/// </summary>
		internal void DuplicateLayerClick()
		{
			List<GMImageLayer> _layers = new List<GMImageLayer>();
			// Folders in the selection are skipped; only leaf layers are duplicated.
			foreach (TreeViewNode _node in m_tree.SelectedNodes)
			{
				GMImageLayer _layer = _node.Tag as GMImageLayer;
				GMImageFolderLayer _folder = _node.Tag as GMImageFolderLayer;
				if (_layer != null && _folder == null)
				{
					_layers.Add(_layer);
				}
			}
			if (_layers.Count > 0)
			{
				DuplicateLayers(_layers);
			}
		}

		private void DuplicateLayers(List<GMImageLayer> _layers)
		{
			ImageData _dataLayers = m_editor.ImageManager.GetImageData();
			var undoList = new List<object>();
			undoList.Add(m_resource);
			undoList.Add(m_resource.frames);
			foreach (GMImageLayer _id in _layers)
			{
				// Every non-root parent is captured for undo, along with the sprite and its
				// frames.
				GMImageLayer _parent = FindLayerObjectParent(m_resource, _id).parent as GMImageLayer;
				if (_parent != null)
				{
					undoList.Add(_parent);
				}
			}

			UndoManager.DoUndoableAction("Duplicate layers", undoList,
				() =>
				{
					foreach (GMImageLayer _id in _layers)
					{
						// Each copy is named "<name> (2)", is added at the source layer's own
						// position in its parent, and receives copies of the source layer's
						// bitmaps for every frame.
						string _newLayerName = string.Format("{0} (2)", _id.displayName);
						CResourceParentIndex _parentIndex = FindLayerObjectParent(m_resource, _id);
						GMImageLayer _newImageLayer = m_resource.adapter<GMSpriteAdapter>().AddLayer(_parentIndex.parent as GMImageFolderLayer, _parentIndex.index);
						_newImageLayer.displayName = _newLayerName;
						int _sourcelayer = Math.Max(0, GetLayerIndex(_id, false));
						for (int _f = 0; _f < _dataLayers.FrameCount; _f++)
						{
							ImageFrame _frame = _dataLayers.Frames[_f];
							var _surface = _dataLayers.DuplicateLayerBitmaps(_frame, _sourcelayer);
							_dataLayers.SetNewLayerBitmaps(_frame, _newImageLayer, _surface);
						}
					}
				});
			// After duplication the multi-selection is cleared and the first source layer, not a
			// copy, is reselected.
			m_tree.SelectedNodes.Clear();
			this.SetSelectedLayer(_layers[0]);
		}

		private void MergeSelectedLayers()
		{
			List<TreeViewNode> selectedNodes = m_tree.SelectedNodes;
			// A single selected node is handled as a merge down instead.
			if (selectedNodes.Count == 1)
			{
				MergeSelectedLayerDown();
				return;
			}

			var layerList = new List<GMImageLayer>();

			foreach (TreeViewNode _node in selectedNodes)
			{
				GMImageLayer _layer = _node.Tag as GMImageLayer;
				GMImageFolderLayer _folder = _node.Tag as GMImageFolderLayer;
				if (_folder == null && _layer != null)
				{
					layerList.Add(_layer);
				}
			}
			if (layerList.Count < 2)
			{
				return;
			}

			var undoData = new List<object>();
			undoData.Add(m_resource);
			undoData.Add(m_resource.frames);
			foreach (GMImageLayer _id in layerList)
			{
				GMImageLayer _parent = FindLayerObjectParent(m_resource, _id).parent as GMImageLayer;
				if (_parent != null)
				{
					undoData.Add(_parent);
				}
			}

			// get indexes of each layer, sort in ascending order. 
			List<int> layerIndexes = new List<int>();
			foreach (GMImageLayer _id in layerList)
			{
				int _index = this.GetLayerIndex(_id, false);
				if (_index >= 0)
				{
					layerIndexes.Add(_index);
				}
			}
			if (layerIndexes.Count < 2)
			{
				return;
			}
			layerIndexes.Sort();

			// get the bottom and topmost layers: lowest and highest indexes
			var flatLayers = m_resource.adapter<GMSpriteAdapter>().GetFlatLayerList(false);
			int belowIndex = layerIndexes.First();
			int aboveIndex = layerIndexes.Last();
			if (belowIndex >= flatLayers.Count || aboveIndex >= flatLayers.Count)
			{
				return;
			}
			// The merged layer goes into the parent slot of the lowest-index layer and takes the
			// name of the highest-index layer; in the example, flat layer 1's slot and flat layer
			// 4's name.
			GMImageLayer abovelayer = flatLayers[belowIndex];
			GMImageLayer bottomLayer = flatLayers[aboveIndex];

			ImageData _dataLayers = m_editor.ImageManager.GetImageData();
			// get and hold the new pixels in local memory while undo action is set up
			var mergeBitmap = _dataLayers.MergeLayers(layerIndexes);
			CResourceParentIndex parentIndex = FindLayerObjectParent(m_resource, abovelayer);
			if (parentIndex == null)
			{
				return;
			}

			UndoManager.DoUndoableAction("Merge layers", undoData,
				() =>
				{
					GMImageLayer _unifiedLayer = m_resource.adapter<GMSpriteAdapter>().AddLayer(parentIndex.parent as GMImageFolderLayer, parentIndex.index);
					_unifiedLayer.displayName = bottomLayer.displayName;
					// Update once for each frame
					for (int _f = 0; _f < _dataLayers.FrameCount; _f++)
					{
						ImageFrame _frame = _dataLayers.Frames[_f];
						_dataLayers.SetNewLayerBitmaps(_frame, _unifiedLayer, mergeBitmap[_f]);
					}
					// All source layers are removed only after the merged layer has received its
					// bitmaps, inside the same undo action.
					foreach (GMImageLayer _id in layerList)
					{
						RemoveLayerFromParent(_id);
					}

					SetSelectedLayer(_unifiedLayer);
				});
		}

		private void MergeSelectedLayerDown()
		{
			TreeViewNode _node = m_tree.SelectedNode;
			if (_node == null)
			{
				return;
			}
			GMImageLayer selectedLayer = _node.Tag as GMImageLayer;
			// Merging down starts only from a leaf layer that has a later leaf sibling in the same
			// parent node.
			if (selectedLayer is GMImageFolderLayer)
			{
				return;
			}

			TreeViewNode _supNode = FindNextLeafLayerNode(_node);
			if (_supNode == null)
			{
				return;
			}
			GMImageLayer nextLayer = _supNode.Tag as GMImageLayer;
			if (nextLayer == null)
			{
				return;
			}

			ImageData _data = m_editor.ImageManager.GetImageData();
			// The composite layer is placed at the selected layer's position in its parent, taken
			// from the current selection.
			CResourceParentIndex _resParentIndex = GetInsertionPoint(null);
			GMImageFolderLayer _hierarchyObject = _resParentIndex?.parent as GMImageFolderLayer;
			var undoData = new List<object>();
			undoData.Add((object)_hierarchyObject ?? m_resource);
			undoData.Add(m_resource.frames);
			UndoManager.DoUndoableAction("Merge layer down", undoData,
				() =>
				{
					string _compositeLayerName = nextLayer.displayName;
					// Indices are clamped to the range 0 to count-1 before use; a layer that is
					// not found counts as index 0.
					int _selectedLayerIndex = Math.Max(0, GetLayerIndex(selectedLayer, false));
					int _nextLayerIndex = Math.Max(0, GetLayerIndex(nextLayer, false));

					List<GMImageLayer> _flatLayers = m_resource.adapter<GMSpriteAdapter>().GetFlatLayerList(false);
					int _selectedIx = Math.Min(Math.Max(0, _selectedLayerIndex), _flatLayers.Count - 1);
					int _nextIx = Math.Min(_nextLayerIndex, _flatLayers.Count - 1);

					// _hierarchyObject may be null if inserting directly to the bottom of the sprite while in another folder.
					GMImageLayer _compositeLayer = m_resource.adapter<GMSpriteAdapter>().AddLayer(_resParentIndex.parent as GMImageFolderLayer, _resParentIndex.index);
					// The composite keeps the lower layer's name.
					_compositeLayer.displayName = _compositeLayerName;

					var mergeList = new GMImageLayer[] { _flatLayers[_selectedIx], _flatLayers[_nextIx] };
					var mergeBitmaps = _data.MergeLayers(mergeList);
					for (int _f = 0; _f < _data.FrameCount; _f++)
					{
						ImageFrame _frame = _data.Frames[_f];
						_data.SetNewLayerBitmaps(_frame, _compositeLayer, mergeBitmaps[_f]);
					}
					var _folder = FindLayerObjectParent(m_resource, _compositeLayer);
					// The two source layers are removed only when the new composite can be found
					// in the hierarchy.
					if (_folder != null)
					{
						RemoveLayerFromParent(_flatLayers[_selectedIx]);
						RemoveLayerFromParent(_flatLayers[_nextIx]);
					}
					SetSelectedLayer(_compositeLayer);
				});
		}

		private void MergeAllLayers()
		{
			Log.WriteLine(eLog.Default, "Merge all Layers...");

			ImageData _data = m_editor.ImageManager.GetImageData();
			var undoData = new List<object>() { m_resource, m_resource.frames };
			UndoManager.DoUndoableAction("Merge all", undoData,
				() =>
				{
					// The flat list is read before the merge layer is added, so indices 0 to n-1
					// cover only the existing leaf layers and not the new empty one.
					List<GMImageLayer> layers = m_resource.adapter<GMSpriteAdapter>().GetFlatLayerList(false);
					List<int> allIndexes = Enumerable.Range(0, layers.Count).ToList();
					// AddLayer with no arguments; the result is then named "default".
					GMImageLayer _merge = m_resource.adapter<GMSpriteAdapter>().AddLayer();
					_merge.displayName = "default";
		
					var _mergeBitmaps = _data.MergeLayers(allIndexes);
					for (int _f = 0; _f < m_resource.frames.Count; _f++)
					{
						ImageFrame _frame = _data.Frames[_f];
						_data.SetNewLayerBitmaps(_frame, _merge, _mergeBitmaps[_f]);
					}
		
					// Copies the top-level list so that removal does not modify the collection
					// being iterated. Every top-level entry except the new layer is removed,
					// including folders.
					var _removeList = m_resource.layers.ToList();
					_removeList.Remove(_merge);
					foreach (GMImageLayer _layer in _removeList)
					{
						RemoveLayerFromParent(_layer);
					}
					this.SetSelectedLayer(_merge);
				});
		}

		/// <summary>
		/// Flatten the layer group. Then all of the layers in the group become single images within the group.
		/// The rest of the layers are not merged. Any layers that were placed beneath the topmost layer will remain.
		/// Invisible layers are not merged but remain in their original position.
		/// </summary>
		private void MergeGroup()
		{
			TreeViewNode _node = m_tree.SelectedNode;
			GMImageFolderLayer _group = _node.Tag as GMImageFolderLayer;
			if (_group == null)
			{
				return;
			}

			ImageData _data = m_editor.ImageManager.GetImageData();
			List<GMImageLayer> mergeList = FindAllChildLeafLayers(_group.layers);
			if (mergeList.Count < 1)
			{
				return;
			}
			// The merged layer replaces the group at the group's own position in its parent; the
			// group is removed as a whole afterwards.
			CResourceParentIndex _parentIndex = this.FindLayerObjectParent(m_resource, _group);

			var _undoList = new List<object>();
			_undoList.Add((object)(_parentIndex?.parent as GMImageFolderLayer) ?? m_resource);
			_undoList.Add(m_resource.frames);

			UndoManager.DoUndoableAction("Merge group", _undoList,
				() =>
				{
					GMImageLayer _newLayer = m_resource.adapter<GMSpriteAdapter>().AddLayer(_parentIndex.parent as GMImageFolderLayer, _parentIndex.index);
					// The merged layer takes the name of the last leaf in hierarchy order.
					_newLayer.displayName = mergeList.Last().displayName;

					// The per-frame bitmaps come from the image manager rather than from the
					// ImageData, and are indexed by frame below.
					List<Bitmap32> _mergeBitmaps = m_editor.ImageManager.MergeLayers(mergeList);
					for (int _f = 0; _f < _data.FrameCount; _f++)
					{
						ImageFrame _frame = _data.Frames[_f];
						_data.SetNewLayerBitmaps(_frame, _newLayer, _mergeBitmaps[_f]);
					}

					RemoveLayerFromParent(_group);
					SetSelectedLayer(_newLayer);
				});
		}

		/// <summary>
		/// Start the layer renaming process
		/// </summary>
		public void RenameSelectedLayer()
		{
			TreeViewNode _node = m_tree.SelectedNode;
			if (_node != null)
			{
				GMImageLayer _layer = GetSelectedLayer();
				// find the label gadget
				Label _label = _node.FindGadget<Label>("layer_name");
				if (_label != null)
				{
					_label.EditLabelInPlace();
				}
			}
		}
	}
}
