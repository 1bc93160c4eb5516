/*
 * Handles the room editor's layer panel: buttons that add, delete, rename and duplicate layers,
 * creating and deleting the project's room UI folder, and placing the editor's tool windows in
 * docks. Its static helpers share one set of windows across all room editors through static fields
 * such as ms_activeModule, ms_layerWindow, ms_instanceCreationWindow, ms_uiFolderTree and
 * ms_uiFolderPanel. Button handlers act on whichever module is active at click time, not on the
 * module that existed when the button was wired. The update methods rebind those shared windows to
 * a module's room, so they are called again when the bound module changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using SolbeTec.Core;
using SolbeTec.Core.Utils;

using SolbeTec.GUI;
using SolbeTec.GUI.Styles;
using SolbeTec.GUI.Gadgets;
using SolbeTec.User;
using SolbeTec.Resources;
using SolbeTec.Inspector;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Utility;

using CorePlugins.Attributes;

namespace SolbeTec.Plugins.RoomEditor
{
	public partial class RoomEditorModule : IProvideIDE, IDisposable, IShortcutContext, IResourceEditor
	{
		// Add a prefab's UI layers to the module's RoomUI (create one if needed)
		internal static void AddPrefabUILayers(List<GMRUILayer> prefabUILayers)
        {
			// An empty list returns before any dialog is shown, so nothing is created for a prefab
			// without UI layers.
			if (!prefabUILayers.Any()) { return; }

			var gmRoomUI = RoomUIMan.ProjectRoomUI;
			// With no room UI yet, the layers are added only inside the dialog callback, after the
			// user picks OK and the UI was created; on Cancel or a failed creation they are
			// dropped.
			if (gmRoomUI is null)
            {
				// Ask the user if they want to convert the first room to a room with a UI layer folder
				ConfirmDialog.ShowDialog("OKCancelDialog", delegate (ConfirmDialog.eResult result) {
					if (result != ConfirmDialog.eResult.eOK) { return; }
					gmRoomUI = CreateRoomUI();
					if (gmRoomUI is null) { return; }
					foreach (var uiLayer in prefabUILayers)
					{
						gmRoomUI.AddSetPrefabLayer(uiLayer);
					}
				}, "RoomEditor_ConfirmCreateUIFolder");
			}
			else
            {
				foreach (var uiLayer in prefabUILayers)
				{
					// always add new UI layers on top of the layer stack
					gmRoomUI.AddSetPrefabLayer(uiLayer);
				}
			}
		}

		/// <summary>
		/// Chooses which panel the snap container shows, in priority order: the room UI panel, then
		/// the instance panel, then the default from settings. Nothing happens without an active
		/// module.
		/// </summary>
		private static void UpdateSnappablePanel()
		{
			if (ms_activeModule == null) { return; }

			bool showUI = IsUIFolderSelected;
			bool showInstance = false;
			if (showUI)
            {
				// always show UI panel if UI folder is selected
				showInstance = false;
			}
			else
			{
				RoomEditor_LayerView layerview = (ms_layerWindow)?.FindGadget<RoomEditor_LayerView>("layers_view");
				if (layerview != null)
				{
					IEnumerable<GMRLayer> selectedLayers = layerview.SelectedNodes.Select(delegate (TreeViewNode _node) { return _node.Tag as GMRLayer; });
					// The instance panel needs exactly one layer: with two selected layers this
					// yields null and the instance case is skipped.
					GMRLayer singleSelectedLayer = selectedLayers.Count() == 1 ? selectedLayers.First() : null;
					if (singleSelectedLayer is GMRAssetLayer || singleSelectedLayer is GMRInstanceLayer)
					{
						// show instance panel if single selected layer is an instance/asset layer
						showInstance = true;
					}
				}
            }

			// If the UI folder is selected but the module has no RoomUIMan, this falls through to
			// the default branch, because showInstance stays false.
			if (showUI && ms_activeModule.RoomUIMan != null) { ms_activeModule.SnapContainer.ShowContent(true, ms_activeModule.RoomUIPanel); }
			else if (showInstance) { ms_activeModule.SnapContainer.ShowContent(true, ms_activeModule.InstancePanel); }
			else
			{
				bool defaultVisibility = RoomEditorSettings.UIPanelKeepVisible;
				ms_activeModule.SnapContainer.ShowContent(defaultVisibility);
			}
		}

		void OnInspectorMultiSelectionChange(List<Object> _targets)
		{
			// Only interested in a single selected target that is a GMRLayer
			if (_targets.Count != 1) { return; }

			GMRLayer targetLayer = _targets[0] as GMRLayer;
			// Layers of other rooms are ignored, so an inspector shared between editors cannot
			// point this module's panel at a foreign room.
			if (targetLayer is not null && targetLayer.OwnerRoom == RoomId)
			{
				// Instance & Asset layers are only supposed to be selectable with the rubberband tool.
				// So if a layer is inspected through the inspector panel, we show the instance panel for it even if we are with the mouse tool 
				// to make sure the panel still visible.
				// If another tool than the rubberband tool is used, this will disappear as soon as something else than a GMRlayer gets selected.
				if (targetLayer is GMRAssetLayer || targetLayer is GMRInstanceLayer)
				{
					InstancePanel.SourceLayer = targetLayer;
					SnapContainer.ShowContent(true, InstancePanel);
                }
			}
		}

		static Window CreateInstanceCreationOrderWindow(RoomEditorModule _bindModule, bool _addWindow = true, IWindowInterface _iwin = null, GMRoom _room = null)
		{
			// A bound module overrides any window interface and room passed in, taking both from
			// its own window manager and room.
			if (_bindModule != null)
			{
				_iwin = _bindModule.IDEPackage?.WindowManager;
				_room = _bindModule.RoomId;
			}

			List<IGadget> gadgets = _iwin?.CreateLayout("RoomEditor_InstanceCreationOrder");

			if (gadgets != null && gadgets[0] is Window)
			{
				// The window is kept in a static field, so only one instance-creation-order window
				// exists across all modules.
				ms_instanceCreationWindow = (Window)gadgets[0];

				ms_instanceCreationWindow.OnDestroyed.DoEveryTime(delegate (GUIBase _sender)
				{
					// Clears the field only when the destroyed window is still the current one, so
					// the destruction of an older window cannot null out a newer one.
					if (_sender == ms_instanceCreationWindow) { ms_instanceCreationWindow = null; }
				});

				ms_instanceCreationUIButtons = ms_instanceCreationWindow.FindGadget("ui_shift_buttons");
				Button btnToUIUp = ms_instanceCreationUIButtons.FindGadget<Button>("shift_ui_up");
				Button btnToUIDown = ms_instanceCreationUIButtons.FindGadget<Button>("shift_ui_down");
				// Up moves the UI instance by -1 and down by +1 in the creation order, always for
				// the module active when clicked.
				btnToUIUp.OnButtonClick.DoEveryTime(delegate() { ms_activeModule?.EditUIInstanceCreationOrder(-1); });
                btnToUIDown.OnButtonClick.DoEveryTime(delegate () { ms_activeModule?.EditUIInstanceCreationOrder(1); });

                UpdateInstanceCreationOrderWindow(_bindModule, _iwin, _room);

				if (_addWindow && _iwin != null)
				{
					_iwin.AddWindow(ms_instanceCreationWindow);
				}
			}

			// Returns the static field, which holds the previous window, or null, when the layout
			// did not produce a Window.
			return ms_instanceCreationWindow;
		}

		public void AddWindow(Window _window, XmlElement _xml)
		{
			// A window with saved layout XML goes through AddWindows as a one-entry dictionary, so
			// it gets the same dock and proportion restoration as a batch.
			if (_xml != null)
			{
				var windows = new Dictionary<Window, XmlElement>();
				windows.Add(_window, _xml);
				AddWindows(windows);
			}
			else
			{
				AddWindowDefault(_window);
			}
		}

		public void AddWindows(Dictionary<Window, XmlElement> _windows)
		{
			// remove any current room control windows.
			IEnumerable<GUIBase> oldwins = this.GetRoomWindows().Except(_windows.Keys);
			// Records the cell proportion of each docked room window that is not being re-added,
			// so its size can be reapplied once new windows change the dock.
			var docked_props = new Dictionary<GUIBase, float>();
			foreach (var oldwin in oldwins)
			{
				if (oldwin.Docked)
				{
					int tab, pos, list;
					IDockContainer dock = IDEPackage.WindowManager.FindContainingDock(oldwin, out tab, out pos, out list);
					if (dock != null)
					{
						docked_props.Add(oldwin, dock.GetCellProportion(tab, pos));
					}
				}
			}
			Dictionary<GUIBase, float> new_docked_props = new Dictionary<GUIBase, float>();
			foreach (var kvp in _windows)
			{
				Window win = kvp.Key;
				XmlElement xml = kvp.Value;
				// Windows with saved XML get their stored bounds, then are either docked into the
				// saved dock type and tab or added as loose windows on the saved desktop.
				if (xml != null)
				{
					var winfo = new WindowInfo(xml.Name);
					winfo.LoadLayout(xml);
					win.Top = winfo.top;
					win.Bottom = winfo.bottom;
					win.Left = winfo.left;
					win.Right = winfo.right;
					win.Width = winfo.width;
					win.Height = winfo.height;
					if (winfo.dock_type != eDockContainerType.None)
					{
						// Non-floating docks are looked up with an empty Guid; a floating dock
						// that no longer exists is recreated from its saved info.
						Guid floatid = winfo.floatingDockInfo != null ? winfo.floatingDockInfo.id : Guid.Empty;
						IDockContainer dock = IDEPackage.WindowManager.GetDock(winfo.dock_type, winfo.desktop, floatid);
						if (dock == null && winfo.floatingDockInfo != null)
						{
							dock = IDEPackage.WindowManager.CreateFloatingDock(winfo.floatingDockInfo, winfo.desktop);
						}
						if (dock != null)
						{
							int tabIndex = winfo.dock_tab_index;
							// A saved tab index past the current tab count creates the saved tab
							// before docking.
							if (tabIndex >= dock.GetTabCount())
							{
								dock.CreateTab(winfo.dock_tab_name, winfo.dock_tab_localise_name, winfo.dock_tab_localise_args, winfo.dock_tab_id);
							}
							dock.DockGadget(win, tabIndex, RoomEditorWindowsActive, winfo.dock_list_index, RoomEditorWindowsActive);
							// Only positive saved proportions are queued; zero or negative ones
							// keep whatever size the dock assigns.
							if (winfo.dock_proportion > 0)
							{
								new_docked_props.Add(win, winfo.dock_proportion);
							}
						}
					}
					else
					{
						IDEPackage.WindowManager.AddWindow(win, false, false, winfo.desktop);
					}
				}
				else
				{
					AddWindowDefault(win, -1);
				}
			}

			// handling dock proportions is rather more complicated than I'd expect because handling the order of operation is really picky
			// and very docking container type specific
			List<ProportionInfo> prop_infos = new();

			// for new docked windows, see if we have docking proportion information to use.
			foreach (var kvp in new_docked_props)
			{
				int tab, pos, list;
				IDockContainer dock = IDEPackage.WindowManager.FindContainingDock(kvp.Key, out tab, out pos, out list);
				if (dock != null)
				{
					// The first window found in a given dock and tab starts that group; later
					// windows in the same tab add to it.
					ProportionInfo nfo = prop_infos.Find((ProportionInfo _x) => { return _x.dock == dock && _x.Tab == tab; });
					if (nfo == null)
					{
						nfo = new ProportionInfo();
						nfo.Tab = tab;
						nfo.dock = dock;
						nfo.Proportions = new();
						prop_infos.Add(nfo);
					}
					nfo.Proportions.Add(pos, kvp.Value);
				}
			}

			// for existing windows, see if we have proportion information that can be preserved and reused.
			foreach (var kvp in docked_props)
			{
				int tab, pos, list;
				IDockContainer dock = IDEPackage.WindowManager.FindContainingDock(kvp.Key, out tab, out pos, out list);
				if (dock != null)
				{
					ProportionInfo nfo = prop_infos.Find((ProportionInfo _x) => { return _x.dock == dock && _x.Tab == tab; });
					// Existing windows only join groups a new window already started, so a tab
					// holding no new windows keeps its proportions untouched.
					if (nfo != null)
					{
						nfo.Proportions.Add(pos, kvp.Value);
					}
				}
			}

			// and for each dock tab we are interested in set all the proportion information together at once
			foreach (var nfo in prop_infos)
			{
				nfo.dock.SetCellProportions(nfo.Tab, nfo.Proportions);
			}
		}

		void AddWindowDefault(Window _window, int _index = -1)
		{
			IDockContainer dock;
			// A window whose Right is set goes to the horizontal dock, any other window to the
			// vertical dock.
			eDockContainerType dtype = _window.Right != null ? eDockContainerType.Horizontal : eDockContainerType.Vertical;
			dock = IDEPackage.WindowManager.GetDock(dtype);

			int tab = dock.FindDockTab("room_editor_tab");
			// The room editor tab is created on first use and reused afterwards.
			if (tab < 0)
			{
				tab = dock.CreateTab("RoomEditor_DockTab", "room_editor_tab");
			}
			dock.DockGadget(_window, tab, RoomEditorWindowsActive, _index, RoomEditorWindowsActive);
		}

		static void UpdateInstanceCreationOrderWindow(RoomEditorModule _bindModule, IWindowInterface _iwin = null, GMRoom _room = null)
		{
			if (ms_instanceCreationWindow != null)
			{
				// An explicit room takes precedence over the bound module's room; the window
				// manager comes from the module when there is one.
				var loadRoom = _room ?? _bindModule?.RoomId;
				IWindowInterface iwin = (_bindModule != null ? _bindModule.IDEPackage.WindowManager : _iwin);
				if (loadRoom != null)
				{
					if (_bindModule?.RoomTab != null)
					{
						ms_instanceCreationWindow.LinkedWorkspace = _bindModule.RoomTab;
					}
					if (iwin != null)
					{
						iwin.SetOwner(ms_instanceCreationWindow);
					}
					ms_instanceCreationWindow.UnbindModelObject();
					ms_instanceCreationWindow.BindModelObject(loadRoom);
				}
				// A floating window is disabled while room editor windows are inactive; a docked
				// one stays enabled.
				ms_instanceCreationWindow.RequestDisabled = (!ms_instanceCreationWindow.Docked && !RoomEditorWindowsActive);
				ms_instanceCreationWindow.WindowTitleBar.LocalisationArguments = new string[] { loadRoom != null ? loadRoom.name : "" };

				// The UI shift buttons are usable only when the project has a room UI and the
				// window shows the project's first room; e.g. a second room keeps them disabled.
				bool availableForUI = loadRoom != null && RoomUIMan.ProjectHasRoomUI && loadRoom == loadRoom.project.FirstRoom;
                if (ms_instanceCreationUIButtons != null) { ms_instanceCreationUIButtons.RequestDisabled = !availableForUI; }
            }
		}

		static void UpdateLayersWindow(RoomEditorModule _bindModule, RoomEditorModule _currModule = null)
		{
			if (ms_layerWindow != null)
			{
				ms_layerWindow.LinkedWorkspace = _bindModule.RoomTab;
				_bindModule.IDEPackage.WindowManager.SetOwner(ms_layerWindow);

				GMRoom room = _bindModule.RoomId;

				RoomEditor_LayerView layerview = null;
				// When switching from another module, the collapsed layers of the outgoing
				// module's tree are saved into that module before the tree is rebound.
				if (_currModule?.RoomId != null && _currModule != _bindModule)
				{
					layerview = ms_layerWindow.FindGadget<RoomEditor_LayerView>("layers_view");
					if (layerview != null)
					{
						_currModule.CollapsedLayers.Clear();
						TreeView.VisitNodes(layerview.RootNode, delegate (TreeViewNode _node)
						{
							if (!_node.Expanded)
							{
								var layer = _node.Tag as GMRLayer;
								if (layer != null) { _currModule.CollapsedLayers.Add(layer); }
							}
						});

						// Expansion storing is turned off while the tree is rebound, so the
						// rebuild does not overwrite saved state, and turned back on at the end.
						layerview.StoreExpansionState = false;
					}
				}

				if (room != null)
				{
					// The selection is read before unbinding so that it can be reapplied to the
					// freshly bound tree through the select_layers command.
					ResourceList<GMRLayer> selectedLayers = _bindModule.RoomEditArea.SelectedLayers;
					ms_layerWindow.UnbindModelObject();
					ms_layerWindow.BindModelObject(room);

					ms_uiFolderTree?.BindModelObject(RoomUIMan.ProjectRoomUI);

					if (selectedLayers != null && selectedLayers.Count > 0)
					{
						Command.execute("select_layers", new object[] { room, selectedLayers, null });
					}

					if (ms_uiFolderTree is not null)
                    {
						// The UI folder tree's selection follows the bound module's own flag
						// rather than carrying over from the previous module.
						if (_bindModule.m_bUIFolderSelected) { SelectUIFolder(); }
						else { ms_uiFolderTree.ClearSelectedNodes(); }
                    }
				}

				if (layerview != null)
				{
					layerview.StoreExpansionState = true;
				}

				ms_layerWindow.RequestDisabled = (!ms_layerWindow.Docked && !RoomEditorWindowsActive);
				ms_layerWindow.WindowTitleBar.LocalisationArguments = new string[] { room != null ? room.name : "" };
			}
		}

		static GMRLayer RetrieveContextMenuActivatedLayer(ContextMenu _menu)
		{
			TreeViewNode selectedNode = RetrieveContextMenuActivatedNode(_menu);
			if (selectedNode == null) { return null; }
			return selectedNode.Tag as GMRLayer;
		}

		static TreeViewNode RetrieveContextMenuActivatedNode(ContextMenu _menu)
		{
			TreeViewNode selectedNode = null;
			if (_menu != null)
			{
				GUIBase parent = _menu.FocusParent;
				// Walks up the focus parents from the menu to the nearest tree node; a null menu
				// or a chain without a tree node gives null.
				while (selectedNode == null && parent != null)
				{
					selectedNode = parent as TreeViewNode;
					parent = parent.FocusParent;
				}
			}
			return selectedNode;
		}

		static void InitAddLayerButton<T>(string _layoutid, string _defaultName, GUIBase _ownerWindow, bool _addInsideLayer, bool _addInsideFolder, string _hotkeyName, bool _enabled = true) where T : GMRLayer, new()
		{
			Button addLayerButton = _ownerWindow.FindGadget<Button>(_layoutid);
			if (addLayerButton != null)
			{
				// A disabled button still gets its hotkey and click handler; only the Deactivated
				// flag differs.
				if (!_enabled)
				{
					addLayerButton.Deactivated = true;
				}
				addLayerButton.HotkeyName = _hotkeyName;
				addLayerButton.OnButtonClick.DoEveryTime(delegate ()
				{
					AddLayer<T>(_defaultName, _ownerWindow, _addInsideLayer, _addInsideFolder);
				});
			}
		}

		internal static void AddUILayer()
		{
			var gmRoomUI = RoomUIMan.ProjectRoomUI;
			// Creates the room UI on demand, then returns if that fails, so the panel is only
			// asked for a new layer once a UI exists.
			if (gmRoomUI is null)
				gmRoomUI = CreateRoomUI();
			if (gmRoomUI is null) { return; }

			SelectUIFolder();
			ms_activeModule.RoomUIPanel.AddNewLayer(typeof(GMRUILayer), gmRoomUI);
		}

		internal static GMRoomUI CreateRoomUI()
		{
			var gmRoomUI = RoomUIMan.CreateGMRoomUI();

			// The UI folder tree is rebound and re-enabled only if it or its panel was disabled,
			// meaning no room UI existed until now.
			if (ms_uiFolderTree != null && (ms_uiFolderTree.RequestDisabled || ms_uiFolderPanel.RequestDisabled))
			{
				ms_uiFolderPanel.RequestDisabled = false;
				ms_uiFolderTree.BindModelObject(gmRoomUI);
				SelectUIFolder();
			}

			// The new room UI is returned even when the folder tree needed no rebinding.
			return gmRoomUI;
		}

		internal static void AddLayer<T>(string _defaultName, GUIBase _ownerWindow, bool _addInsideLayer, bool _addInsideFolder) where T : GMRLayer, new()
		{
			if (ms_activeModule != null)
			{
				GMRoom roomResource = ms_activeModule.RoomId;
				Object owner = roomResource;
				ResourceList<GMRLayer> layers = roomResource.layers;
				GMRLayer addtolayer = null;
				// A layer targeted through a context menu becomes the parent, and the new layer
				// goes at index 0 of its children.
				if (_addInsideLayer)
				{
					addtolayer = RetrieveContextMenuActivatedLayer(_ownerWindow as ContextMenu);
				}
				int insertIndex = 0;
				if (addtolayer != null)
				{
					owner = addtolayer;
					layers = addtolayer.layers;
				}
				else
				{
					ResourceList<GMRLayer> selectedlayers = ms_activeModule.RoomEditArea.SelectedLayers;
					if (selectedlayers != null && selectedlayers.Count > 0)
					{
						// Picks the first selected layer in the order RetrieveAllSubLayers walks
						// the room, not the order of the selection.
						GMRLayer firstlayer = GMRoom.RetrieveAllSubLayers(layers).Where(delegate (GMRLayer _x) { return selectedlayers.Contains(_x); }).FirstOrDefault();
						if (firstlayer != null)
						{
							// Only an exact GMRLayer counts as a folder; subclasses such as asset
							// or instance layers make the new layer a sibling instead.
							if (_addInsideFolder && firstlayer.GetType() == typeof(GMRLayer))
							{
								owner = firstlayer;
								addtolayer = firstlayer;
								layers = firstlayer.layers;
								insertIndex = 0;
							}
							else
							{
								GMRLayer parentlayer = firstlayer.parent as GMRLayer;
								if (parentlayer != null)
								{
									owner = parentlayer;
									addtolayer = parentlayer;
									layers = parentlayer.layers;
								}
								// The new layer is inserted at the selected layer's index in the
								// same list, placing it ahead of that layer.
								insertIndex = layers.IndexOf(firstlayer);
							}
						}
					}
				}
				if (layers != null)
				{
					// The whole addition, naming, insertion and selection, runs as one undoable
					// action owned by the parent room or layer.
					UndoManager.DoUndoableAction("Add Room Layer", owner, delegate () {
						T newlayer = new T();

						List<GMRLayer> alllayers = GMRoom.RetrieveAllSubLayers(roomResource.layers);
						int ctrSuffix = 1;
						foreach (GMRLayer checklayer in alllayers)
						{
							int suffixNum;
							// Finds the highest numeric suffix on names with this prefix across
							// all nesting levels; e.g. with prefix "Layer" and existing Layer3 and
							// Layer7, ctrSuffix becomes 8. Names like a bare "Layer" or "LayerB"
							// fail the parse and are skipped.
							if (checklayer.name.StartsWith(_defaultName) && int.TryParse(checklayer.name.Remove(0, _defaultName.Length), out suffixNum))
							{
								ctrSuffix = Math.Max(suffixNum + 1, ctrSuffix);
							}
						}
						string uniqueName = _defaultName + ctrSuffix.ToString();
						// If the name is still rejected by validation the suffix keeps rising,
						// e.g. from Layer8 to Layer9.
						while (!ResourceValidation.IsValidRoomLayerName(newlayer, uniqueName, roomResource))
						{
							ctrSuffix++;
							uniqueName = _defaultName + ctrSuffix.ToString();
						}
						newlayer.name = uniqueName;
						layers.Insert(insertIndex, newlayer);
						// The list is assigned back to its owner after the insert so the owner
						// holds the list with the new layer in it.
						if (addtolayer != null)
						{
							newlayer.parent = addtolayer;
							addtolayer.layers = layers;
						}
						else
						{
							newlayer.parent = roomResource;
							roomResource.layers = layers;
						}
						newlayer.Finalise();
						Command.execute("select_layers", new object[]
						{
							roomResource,
							new ResourceList<GMRLayer>
							{
								newlayer
							},
							newlayer
						});
						// Focus moves to the layer window, or the owner window when none exists,
						// before the rename starts, so the in-place edit receives input.
						ms_activeModule.IDEPackage.WindowManager.SetFocus(ms_layerWindow ?? _ownerWindow, true, false, false);
						InspectorManager.InspectMultiple(new ResourceList<GMRLayer>
						{
							newlayer
						});
						ms_activeModule.RenameSelectedLayer();
					});
				}
			}
		}

		static void InitDeleteLayerButton(string _layoutid, GUIBase _ownerWindow)
		{
			Button button = _ownerWindow.FindGadget<Button>(_layoutid);
			if (button != null)
			{
                // Warn if we are attempting to delete a room layer
                button.OnButtonClick.DoEveryTime(delegate ()
				{
					// A layer targeted by the context menu takes priority; without one, all layers
					// selected in the edit area are deleted.
					GMRLayer contextMenuLayer = RetrieveContextMenuActivatedLayer(_ownerWindow as ContextMenu);
					ResourceList<GMRLayer> layers;
					if (contextMenuLayer == null)
					{
						layers = ms_activeModule.RoomEditArea.SelectedLayers;
					}
					else
					{
						layers = new ResourceList<GMRLayer>();
						layers.Add(contextMenuLayer);
					}
					DeleteLayers(layers);
				});
				button.HotkeyName = "Delete";
			}
		}

		private static void ShowDeleteRoomUIConfirmDialog()
		{
			ConfirmDialog.ShowDialog("OKCancelDialog", delegate (ConfirmDialog.eResult result)
			{
                if (result == ConfirmDialog.eResult.eOK)
                {
					// The room UI is deleted only when the user confirms with OK.
					DeleteRoomUI();
                }
			}, "RoomEditor_DeleteUIFolderWarning", null, null, true, -1, null, true, null);
		}
		internal static void DeleteRoomUI()
        {
			GMRoomUI gmRoomUI = RoomUIMan.ProjectRoomUI;
			if (gmRoomUI is not null)
			{
				// The tree is cleared and its panel disabled even when no room UI existed.
				gmRoomUI.RemoveResourceFromProject();
			}
			ms_uiFolderTree.ClearSelectedNodes();
			ms_uiFolderTree.UnbindModelObject();
			ms_uiFolderPanel.RequestDisabled = true;
		}

		private static void DeleteLayers(ResourceList<GMRLayer> layers)
		{
			// An empty layer list with an enabled UI folder panel that has selected nodes is
			// treated as a request to delete the whole room UI, which has its own confirmation.
			if (!layers.Any() && ms_uiFolderTree != null && !ms_uiFolderPanel.RequestDisabled	// deletion request via hotkey should only go to selected layer, not UI layer
				&& ms_uiFolderTree.SelectedNodes.Any())					// nothing selected = probably first UI layer creation via hotkey which also only has a single selection
			{
				ShowDeleteRoomUIConfirmDialog();
				return;
			}

			MessageDialog.ShowYesNoDialog("RoomEditor_DeleteLayerWarning", delegate ()
			{
				if (ms_activeModule != null)
				{
					// The room comes from the module active when the user confirms, while the
					// layers were captured when the button was clicked.
					Command.execute("delete_layers", new object[] { ms_activeModule.RoomId, layers });
				}
			}, null, "", "cloud.Room Editor.Confirm Dialogs.layerDeleteConfirm", null);
		}

		static void InitRenameLayerButton(string _layoutid, GUIBase _ownerWindow)
		{
			Button renameLayerButton = _ownerWindow.FindGadget<Button>(_layoutid);
			if (renameLayerButton != null)
			{
				renameLayerButton.OnButtonClick.DoEveryTime(delegate ()
				{
					TreeViewNode selectedNode = RetrieveContextMenuActivatedNode(_ownerWindow as ContextMenu);
					if (selectedNode != null)
                    {
						// Renaming starts an in-place edit of the node's label; nodes without that
						// label are left alone.
						Label editLabel = selectedNode.FindGadget<Label>("layer_editlabel");
						if (editLabel != null)
                        {
							editLabel.EditLabelInPlace(true);
                        }
                    }
				});
			}
		}

		static void InitDuplicateLayerButton(string _layoutid, GUIBase _ownerGadget)
		{
			Button dupeLayerButton = _ownerGadget.FindGadget<Button>(_layoutid);
			if (dupeLayerButton != null)
			{
				dupeLayerButton.OnButtonClick.DoEveryTime(delegate ()
				{
					GMRLayer contextMenuLayer = RetrieveContextMenuActivatedLayer(_ownerGadget as ContextMenu);
					// Duplication acts only on a layer reached through a context menu, so a click
					// with no menu target does nothing.
					if (ms_activeModule != null && contextMenuLayer != null)
					{
						DuplicateLayer(ms_activeModule.RoomId, contextMenuLayer);
					}
				});
			}
		}
	}
}
