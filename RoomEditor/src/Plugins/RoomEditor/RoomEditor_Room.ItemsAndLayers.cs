/*
 * Keyboard handling, deletion, selection bounds, transform permissions and gadget rebuilding for
 * the room canvas. Deleting goes DeleteSelectedItems, then DeleteRoomItems, then
 * RetrieveOwnerLayers to group items by their layer, then RemoveItemsFromLayers inside an undoable
 * action. A confirmation dialog appears only when child rooms inherit from the bound room.
 * UpdateProperties rebuilds the layer gadget tree and then the view gadgets from BoundRoom, so the
 * canvas mirrors the room model. The selection list m_selections feeds the bounds helpers,
 * preference refresh and SelectionUpdatedCommand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoomEditor;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using static SolbeTec.IDE;
using SolbeTec.Core.Utils;
using SolbeTec.Inspector;
using SolbeTec.Resources;
using SolbeTec.Plugins.RoomEditor.Tools;
using Core.CoreOS.Input;
using Core.CoreOS.System;
using static SolbeTec.Plugins.RoomEditor.RoomEditorModule;

namespace SolbeTec.Plugins.RoomEditor
{
    public partial class RoomEditor_Room : PanArea, ISmartGuideClient
    {
        /// <summary>
        /// Returns true when the key was consumed. External listeners get first chance, and a
        /// listener returning true stops the built-in handling.
        /// </summary>
        protected bool Room_KeyDown(Key _key, Scancode _scanCode, KeyModifiers _modifiers, bool _repeat) {
            if (OnRoomKeyDown.HasListeners) {
                object result = OnRoomKeyDown.Throw(_key, _scanCode, _modifiers, _repeat);
                if (result != null && (bool)result) return true;
            }

            switch (_key) {
                case Key.BackSpace:
                case Key.Delete: // Cmd+BackSpace is Mac's delete shortcut (since the Mac Delete key is just Backspace)
                    // Delete only acts when Backspace was pressed, the platform is macOS, or
                    // Control is not held. So Ctrl+Delete on Windows or Linux does nothing here.
                    bool _deleteShortcut = _key == Key.BackSpace ||
                                          global::Core.CoreOS.System.Platform.OSType == OSType.MacOS ||
                                          ((_modifiers & KeyModifiers.Control) == 0);
                    
                    var _uiManager = OwnerModule?.RoomUIMan;
                    // With the UI folder selected, the key goes to the UI manager instead and the
                    // method falls through to return false.
                    if (IsUIFolderSelected && _uiManager != null) {
                        _uiManager.RoomCanvas_DeleteKey();
                    }
                    else if (m_selections.Count > 0 & _deleteShortcut) {
                        DeleteSelectedItems();
                        return true;
                    }
                    break;
                case Key.Escape:
                    _uiManager = OwnerModule?.RoomUIMan;
                    if (IsUIFolderSelected && _uiManager != null) {
                        _uiManager.RoomCanvas_EscapeKey();
                    }

                    // Runs even after the UI manager handled Escape, so the room selection is
                    // always cleared and the key consumed.
                    ClearSelectedItems(true);
                    return true;
                
                // Arrow Keys.
                case Key.Right:
                case Key.Left:
                case Key.Down:
                case Key.Up:
                    // Left gives (-1, 0) and Up gives (0, -1), so screen y grows downward. Each
                    // press nudges the selection by one unit.
                    float _x = _key == Key.Left ? -1.0f : (_key == Key.Right)? 1.0f : 0.0f;
                    float _y = _key == Key.Up ? -1.0f : (_key == Key.Down)? 1.0f : 0.0f;
                    
                    MoveSelection(_x, _y);
                    return true;
            }

            return false;
        }

        private void Room_PreferencesUpdated(RoomEditorSettings _settings) {
            // Regular selections take the select colours, while the properties list uses the
            // properties colours. UpdateProperties(false) reapplies them to the gadget.
            foreach (RoomEditor_SelectedItem _selection in m_selections) {
                _selection.EditableColour = _settings.SelectColour;
                _selection.FrozenColour = _settings.SelectLockedColour;
                _selection.UpdateProperties(false);
            }
            foreach (RoomEditor_SelectedItem _selection in m_properties) {
                _selection.EditableColour = _settings.PropertiesColour;
                _selection.FrozenColour = _settings.PropertiesLockedColour;
                _selection.UpdateProperties(false);
            }
            
            InitSmartGuides(_settings.SmartGuidePrefs);

            if (m_showUINodes != null)
                m_showUINodes.Pressed = _settings.UIShowNodeOutlines;

            RequireRender = true;
        }

        protected void DeleteSelectedItems() {
            // Selection gadgets whose Tag is not a room item are dropped before deletion.
            List<GMRItem> selection = m_selections.ConvertAll(x => x.Tag as GMRItem).Where(x => x != null).ToList();
            DeleteRoomItems(selection);
        }

        /// <summary>
        /// Only returns true when the delete ran synchronously. When the parent-room dialog is
        /// shown, the deletion happens later in the dialog callback.
        /// </summary>
        internal bool DeleteRoomItems(List<GMRItem> selection) {
            bool didDelete = false;
            GMRoom room = BoundRoom;
            if (room == null) return false;
            if (selection.Count <= 0) return false;
            // GetEditableItems(selection, true) must succeed, otherwise nothing is deleted.
            if (!GetEditableItems(selection, true)) return false;
            
            var instances = selection.ConvertAll(x => x as GMRInstance).Where(x => x != null).ToList();
            var assets = selection.Where(x => !(x is GMRInstance)).ToList();
            // RetrieveOwnerLayers strips items on frozen or locked layers from instances and
            // assets. The count check below therefore fails if every selected item was frozen.
            var deleteItems = RetrieveOwnerLayers(room, instances, assets, true);
            
            if (instances.Count <= 0 && assets.Count <= 0)
                return false;
            
            EndAllMouseActions();
            // Child rooms that inherit from the bound room. Their presence decides between asking
            // the user and deleting immediately.
            var children = GMRoom.RetrieveAllChildRooms(BoundRoom, true);
            bool hasChildren = children.Count > 0;
            
            // Receives the dialog result. It is also called directly with Yes when there are no
            // child rooms.
            ConfirmDialog.ConfirmDialogResult _confirm = (_result) => {
                if (_result == ConfirmDialog.eResult.Cancel)
                    return;
                
                // Delete the items from their layers and then the project so they get re-added when the action undos
                // Capture the assets to be deleted.
                var targetResources = new List<ResourceBase>();
                // A set, so a room that owns several deleted items is registered once with the
                // undo system.
                var parentRooms = new HashSet<ResourceBase>();

                var deletedItems = deleteItems.SelectMany(_kvp => _kvp.Value).ToList();
                // Every deleted item, its owning room and any inheriting child items are passed to
                // DoUndoableAction so undo can restore them all.
                targetResources.AddRange(deletedItems);
                var parents = deletedItems.Select(_item => _item.parent);
                parentRooms.UnionWith(parents);
                
                List<GMRItem> childItems = new List<GMRItem>();
                if (hasChildren) {
                    var deletedItemsHash = deletedItems.ToHashSet();

                    foreach (var _child in children) {
                        // Find child items that override the deleted parents
                        foreach (var _childItem in _child.AllItems()) {
                            // A child item is affected when its inheritedItemId points at one of
                            // the items being deleted.
                            if (_childItem.inheritedItemId != null && deletedItemsHash.Contains(_childItem.inheritedItemId)) {
                                childItems.Add(_childItem);
                            }
                        }
                    }

                    targetResources.AddRange(childItems);
                    var childParents = childItems.Select(_childItem => _childItem.parent);
                    parentRooms.UnionWith(childParents);
                }
                
                targetResources.AddRange(parentRooms);
                WindowInterface.SetFocus(this, true, false, false);
                // The bound room is ignored by the project watcher only while the undoable action
                // runs and is unignored straight after.
                BoundRoom?.project?.Watcher?.IgnoreResource(BoundRoom);
                UndoManager.DoUndoableAction("Delete room item(s)", targetResources, () => {
                    // For a result other than Yes, nothing is deleted when there are no children.
                    // Otherwise child items lose inheritance first, except that No keeps it for
                    // children whose inheritItemSettings is true. After that, removal proceeds for
                    // every non-Cancel result.
                    if (_result != ConfirmDialog.eResult.Yes) {
                        if (!hasChildren) return;

                        bool _retain = _result == ConfirmDialog.eResult.No;
                        foreach (var _child in childItems)
                            if (!_retain || _child.inheritItemSettings == false)
                                // remove inheritance for the child items
                                _child.RemoveInheritance();
                    }

                    var removals = new List<GMRItem>();
                    // removals collects only items actually taken out of a layer, so Delete is
                    // never called on an item the layer did not hold.
                    RemoveItemsFromLayers(deleteItems, removals);

                    foreach (var _removal in removals)
                        _removal.Delete();
                    didDelete = true;
                });
                BoundRoom?.project?.Watcher?.UnignoreResource(BoundRoom);
            };

            if (hasChildren) {
                List<string> _messages = new List<string>();
                string _topMessage = "RoomEditor_ParentItemDeleteWarning";
                string _title = "RoomEditor_ConfirmDeleteParentItems";
                string _docLink = "cloud.Room Editor.Confirm Dialogs.parentRoomItemDeleteConfirm";

                // Dialog text: the names of the inheriting child rooms, then the deleted instances
                // and assets. The two lists are joined by ", " only when both are non-empty.
                _messages.Add(" " + CreateNameListString(children));
                string _assetDeletions = "\n" + CreateNameListString(instances);
                if (instances.Count > 0 && assets.Count > 0)
                    _assetDeletions += ", ";
                _assetDeletions += CreateNameListString(assets);
                _messages.Add(_assetDeletions);
                
                var _dialog = CreateConfirmDeleteDialog(_topMessage, _confirm, _title, _messages, _docLink);
                // The dialog is stored on the module, which then owns it. The _confirm callback
                // runs when the user answers.
                OwnerModule.ActionConfirmDialog = _dialog;
            } else {
                _confirm(ConfirmDialog.eResult.Yes);
            }
            
            return didDelete;
        }

        /// <summary>
        /// Maps each layer, including nested sub-layers, to the selected items it contains. With
        /// _ignoreFrozen, items on hierarchy-frozen or locked layers are left out and also removed
        /// from the caller's _instances and _assets lists, so the caller's lists are mutated.
        /// </summary>
        public static Dictionary<GMRLayer, List<GMRItem>> RetrieveOwnerLayers(GMRoom _room, List<GMRInstance> _instances, List<GMRItem> _assets, bool _ignoreFrozen) {
            var _kvpList = new Dictionary<GMRLayer, List<GMRItem>>();
            var _layers = GMRoom.RetrieveAllSubLayers(_room.layers);
            List<GMRInstance> _ignoredInstances = new List<GMRInstance>();
            List<GMRItem> _ignoredAssets = new List<GMRItem>();
            foreach (var _layer in _layers) {
                if (_layer is GMRInstanceLayer _instanceLayer && _instanceLayer.instances != null) {
                    foreach (var _instance in _instances) {
                        if (_instanceLayer.instances.Contains(_instance)) {
                            // The item is recorded for removal afterwards rather than removed
                            // here, because the _instances list is being iterated.
                            if (_ignoreFrozen && (_instanceLayer.hierarchyFrozen ||
                                                  _instanceLayer.adapter<GMRLayerAdapter>().locked)) {
                                _ignoredInstances.Add(_instance);
                                continue;
                            }
                            if (!_kvpList.ContainsKey(_layer))
                                _kvpList[_layer] = new List<GMRItem>();
                            _kvpList[_layer].Add(_instance);
                        }
                    }
                } else if (_layer is GMRAssetLayer _assetLayer && _assetLayer.assets != null) {
                    foreach (var _asset in _assets) {
                        if (_assetLayer.assets.Contains(_asset)) {
                            if (_ignoreFrozen && (_assetLayer.hierarchyFrozen ||
                                                  _assetLayer.adapter<GMRLayerAdapter>().locked)) {
                                _ignoredAssets.Add(_asset);
                                continue;
                            }
                            if (!_kvpList.ContainsKey(_layer))
                                _kvpList[_layer] = new List<GMRItem>();
                            _kvpList[_layer].Add(_asset);
                        }
                    }
                } 
            }
            // Removal from the caller's lists happens only after the scan, so the iteration over
            // them stays valid.
            foreach (var _instance in _ignoredInstances)
            {
                _instances.Remove(_instance);
            }
            foreach (var _asset in _ignoredAssets)
            {
                _assets.Remove(_asset);
            }
            return _kvpList;
        }

        protected void RemoveItemsFromLayers(Dictionary<GMRLayer, List<GMRItem>> _deleteItems, List<GMRItem> _removals) {
            foreach (var _kvp in _deleteItems) {
                var layer = _kvp.Key;
                // A layer frozen or locked after RetrieveOwnerLayers ran is still skipped at
                // removal time.
                if (layer.hierarchyFrozen || layer.adapter<GMRLayerAdapter>().locked) continue; // keep items in the frozen layers
                if (layer is GMRInstanceLayer _instLay) {
                    var _instances = _instLay.instances;
                    foreach (var _instance in _kvp.Value)
                        if (_instance is GMRInstance _inst && _instances.Remove(_inst))
                            _removals.Add(_instance);
                    // The edited list is assigned back through the property rather than left as an
                    // in-place change.
                    _instLay.instances = _instances;
                } else if (layer is GMRAssetLayer _assetLay) {
                    var _assetItems = _assetLay.assets;
                    foreach (var _assetItem in _kvp.Value)
                        if (_assetItems.Remove(_assetItem))
                            _removals.Add(_assetItem);
                    _assetLay.assets = _assetItems;
                }
            }
        }

        /// <summary>
        /// Runs after a layout pass. When the layout changed, the direct-child overlay gadgets
        /// refresh their properties.
        /// </summary>
        protected void InternalContainer_LayoutUpdated(bool _updated, rect _content, rect _clip) {
            if (_updated) {
                var _gadgets = new List<GUIBase>();
                FindGadgets(typeof(RoomEditor_OverlayGadget), _gadgets, false);
                foreach (var _gadget in _gadgets) ((RoomEditor_OverlayGadget) _gadget).UpdateProperties(true);
            }
        }

        protected rect GetSelectedBounds(eGUIArea _boundsArea, bool _includeFrozen = false) {
            // Stored as left, top, right, bottom, starting at opposite extremes so the first
            // item's edges replace the sentinels.
            float[] _bounds = { float.MaxValue, float.MaxValue, float.MinValue, float.MinValue };
            // An empty rect is returned when CalculateBounds reports no bounds.
            if (GUILayout.CalculateBounds((_includeFrozen? m_selections.ToList() : m_selections.Where(SelectedItemIsEditable).ToList()), _boundsArea, _bounds)) {
                return new rect(_bounds[0], _bounds[1], _bounds[2], _bounds[3]);
            } else {
                return new rect();
            }
        }

        protected rect GetSelectedLocalBounds(bool _includeFrozen = false) {
            // Same left, top, right, bottom layout as GetSelectedBounds, but built from each
            // item's local axis-aligned bounds.
            float[] _bounds = { float.MaxValue, float.MaxValue, float.MinValue, float.MinValue };
            List<RoomEditor_SelectedItem> _itemList = _includeFrozen? m_selections : m_selections.Where(SelectedItemIsEditable).ToList();
            bool _hasSize = false;
            foreach(RoomEditor_SelectedItem _item in _itemList) {
                rect _axisBounds = _item.LocalAxisAlignedBounds;
                // Items with zero width or height are skipped. For example, items (0,0)-(10,10)
                // and (5,-2)-(20,8) give left 0, top -2, right 20, bottom 10.
                if (_axisBounds.w > 0 && _axisBounds.h > 0) {
                    _hasSize = true;
                    _bounds[1] = Math.Min(_axisBounds.top, _bounds[1]);
                    _bounds[0] = Math.Min(_axisBounds.left, _bounds[0]);
                    _bounds[3] = Math.Max(_axisBounds.bottom, _bounds[3]);
                    _bounds[2] = Math.Max(_axisBounds.right, _bounds[2]);
                }
            }
            // When no item had a positive size, an empty rect is returned instead of the sentinel
            // values.
            if (!_hasSize) {
                return new rect();
            } else {
                return new rect(_bounds[0], _bounds[1], _bounds[2], _bounds[3]);
            }
        }

        protected bool SelectedItemIsEditable(GUIBase _gadget) {
            return _gadget.Tag switch {
                GMRItem _item => true,
                _ => true
            };
        }

        /// <summary>
        /// True when at least one of ScaleX, ScaleY or Rotate is permitted for the gadget's item.
        /// </summary>
        protected bool SelectedItemCanScaleRotate(GUIBase _gadget) {
            var transformInteractions = ItemAllowedInteractions(_gadget.Tag as GMRItem);
            return (transformInteractions & (eTransformInteractions.ScaleX | eTransformInteractions.ScaleY |
                                             eTransformInteractions.Rotate)) != 0;
        }
        
        protected eTransformInteractions SelectedItemAllowedInteractions(GUIBase _gadget) {
            return ItemAllowedInteractions(_gadget.Tag as GMRItem);
        }
        
        // Flexed objects should have allowed interactions restricted.
        public static RoomEditor_Room.eTransformInteractions ItemAllowedInteractions(GMRItem _item) {
            // Items that are null, or gadgets whose Tag is not a room item, allow no transform at
            // all.
            if (_item == null) return eTransformInteractions.None;
            var transformInteractions = eTransformInteractions.All;
            // Sequence graphics lose both scale axes and keep the other interactions.
            if (_item is GMRSequenceGraphic)
                transformInteractions &= ~((eTransformInteractions.ScaleX | eTransformInteractions.ScaleY) | eTransformInteractions.ScaleX | eTransformInteractions.ScaleY);
            var flexProps = _item?.flexProperties;
            if (flexProps != null) {
                bool _isSprite = _item is GMRSpriteGraphic;
                // Check if there is no tiling in the direction.
                bool _xStretch = flexProps.stretchWidth || (flexProps.tileH && _isSprite);
                bool _yStretch = flexProps.stretchHeight || (flexProps.tileV && _isSprite);
                if (_yStretch) 
                    transformInteractions &= ~(eTransformInteractions.ScaleY | (eTransformInteractions.ScaleX | eTransformInteractions.ScaleY));
                if (_xStretch) 
                    transformInteractions &= ~(eTransformInteractions.ScaleX | (eTransformInteractions.ScaleX | eTransformInteractions.ScaleY));
                if (flexProps.keepAspect && (_xStretch || _yStretch))
                    transformInteractions &= ~(eTransformInteractions.ScaleX | eTransformInteractions.ScaleY);
            }
            return transformInteractions;
        }

        protected void UpdateProperties(bool _initialBind = false) {
            // Nothing is rebuilt once the container is destroyed, but the room views are still
            // refreshed below.
            if (!InternalContainer.Destroyed) {
                var _room = BoundRoom;
                if (_room != null) {
                    // The container is sized to the room's pixel dimensions. With no bound room,
                    // an empty layer list is passed, which destroys all layer gadgets.
                    InternalContainer.Width  = new GUIMeasurement(_room.roomSettings.Width,  eGUIMeasurementMode.Pixel);
                    InternalContainer.Height = new GUIMeasurement(_room.roomSettings.Height, eGUIMeasurementMode.Pixel);
                }
                CreateLayers(InternalContainer, _room != null ? _room.layers : new ResourceList<GMRLayer>());
                // The grid is re-added after the layers are rebuilt.
                InternalContainer.AddGadget(RoomGrid);
                // The zoom-to-fit waits for the next layout update so it uses the new container
                // size, and it runs only once.
                if (_initialBind) OnLayoutUpdate.DoOnce((_updated, _content, _clip) => {ZoomCentreFit(true); });
            }
            
            UpdateRoomViews();
        }

        /// <summary>
        /// Only direct children of _gadget are searched when _recurse is false, which is how
        /// CreateLayers keeps each nesting level separate.
        /// </summary>
        protected List<GUIBase> FindLayerGadgets(GUIBase _gadget, bool _recurse) {
            List<GUIBase> _gadgets = new List<GUIBase>();
            _gadget.FindGadgets(typeof(RoomEditor_Layer), _gadgets, _recurse, false);
            return _gadgets;
        }

        internal List<RoomEditor_Layer> GetLayerGadgets() {
            return RoomLayerGadgets;
        }
        
        /// <summary>
        /// Destroys gadgets whose layer is gone, reuses gadgets whose layer remains and creates the
        /// rest. It then recurses into sub-layers with the layer gadget as parent.
        /// </summary>
        protected void CreateLayers(GUIBase _gadget, ResourceList<GMRLayer> _layers) {
            var _gadgets = FindLayerGadgets(_gadget, false);
            
            foreach (var _layerGadget in _gadgets) {
                // Find the layers to delete
                if (_layers.Contains(((RoomEditor_Layer)_layerGadget).BoundLayer) == false) {
                    _layerGadget.Destroy();
                }
            }

            for (int i = 0; i < _layers.Count; ++i) {
                // Do we need to create a gadget for this layer?
                var layer = _layers[i];
                var _layerGadget = _gadgets.FirstOrDefault(x => ((RoomEditor_Layer)x).BoundLayer == layer);
                if (_layerGadget == null) {
                    _layerGadget = new RoomEditor_Layer(this, RoomTools);
                    _layerGadget.BindModelObject(layer);
                }

                // Each layer gadget is added at index 0 in list order, so the last layer in
                // _layers ends up at index 0.
                _gadget.AddGadget(_layerGadget, 0);
                
                if (layer.layers != null)
                    CreateLayers(_layerGadget, layer.layers);
            }
        }
        
        protected void UpdateRoomViews() {
            var _room = BoundRoom;
            // An empty list is passed when there is no room, views are disabled or ShowViews is
            // off, which removes every view gadget.
            CreateViews(_room != null && _room.viewSettings.enableViews && ShowViews
                ? _room.views
                : new ResourceList<GMRView>());
        }

        protected void CreateViews(IReadOnlyList<GMRView> _views) {
            // Add view gadgets where needed
            var _gadgets = new List<GUIBase>();
            FindGadgets(typeof(RoomEditor_View), _gadgets, true);

            // The gadget count is grown or shrunk to match the view count. Surplus gadgets are
            // destroyed from the end.
            while (_views.Count > _gadgets.Count) {
                RoomEditor_View _viewGadget = new RoomEditor_View();
                AddGadget(_viewGadget, 0);
                _gadgets.Add(_viewGadget);
            }

            // Remove any extraneous view gadgets
            while (_views.Count < _gadgets.Count) {
                int _index = _gadgets.Count - 1;
                _gadgets[_index].Destroy();
                _gadgets.RemoveAt(_index);
            }

            // View order may have changed
            for (int i = 0; i < _views.Count; ++i) {
                // Gadgets are matched to views by position, so only gadgets whose view changed at
                // that index are rebound.
                if (((RoomEditor_View)_gadgets[i]).BoundView != _views[i]) {
                    _gadgets[i].UnbindModelObject();
                    _gadgets[i].BindModelObject(_views[i]);
                }
            }

            // The draw container is re-added at index 0 after the view gadgets are placed.
            this.AddGadget(m_drawContainer, 0);
        }
        
        protected RoomEditor_SelectedItem CreateSelectedItem(ResourceBase _item, RoomEditorModule _roomModule) {
            // Create the object
            GMRInstance _itemAsInstance = _item as GMRInstance;
            GMRGraphic _itemAsGraphic = _item as GMRGraphic;
            GMRSpriteGraphic _itemAsSpriteGraphic = _item as GMRSpriteGraphic;
            GMRSequenceGraphic _itemAsSequenceGraphic = _item as GMRSequenceGraphic;
            GMRParticleSystem _itemAsParticleSystem = _item as GMRParticleSystem;
            GMRTextItem _itemAsTextItem = _item as GMRTextItem;

            RoomEditor_SelectedItem _gadget = null;
            // The first matching type wins. An unmatched item type yields a null gadget.
            if (_itemAsInstance != null) {
                _gadget = new RoomEditor_SelectedInstance();
            } else if (_itemAsGraphic != null) {
                _gadget = new RoomEditor_SelectedGraphic();
            } else if (_itemAsSpriteGraphic != null) {
                _gadget = new RoomEditor_SelectedSpriteGraphic();
            } else if (_itemAsSequenceGraphic != null) {
                _gadget = new RoomEditor_SelectedSequenceGraphic();
            } else if (_itemAsParticleSystem != null) {
                _gadget = new RoomEditor_SelectedParticleSystemGraphic();
            } else if (_itemAsTextItem != null) {
                // TryGetValue leaves _value null when the text item has no gadget in the map, and
                // the selection gadget is then built with null.
                RoomItemHelper.TextItemGadgetMap.TryGetValue(_itemAsTextItem, out TextItemGadget _value);
                _gadget = new RoomEditor_SelectedTextItem(_value);
            }
            if (_gadget != null) {
                _gadget.RoomModule = _roomModule;
                ZoomWidget.AddGadgetToParentBefore(_gadget);
                _gadget.BindModelObject(_item);
                _gadget.Tag = _item;
                // Binding can destroy the gadget, and a null return tells the caller no selection
                // was made.
                if (_gadget.Destroyed) _gadget = null;
            }

            return _gadget;
        }
        
        public void SelectionUpdatedCommand(ResourceBase _mostRecentlyAdded, bool _suppressInspect = false) {
            // The tags of m_selections are passed as resources to the select_contents command,
            // along with the selected layers and the most recently added item.
            List<ResourceBase> _res = m_selections.ConvertAll(x => x.Tag as ResourceBase);
            Command.execute("select_contents", SelectedLayers, _res, _mostRecentlyAdded);
            if (!_suppressInspect)
                InspectorManager.InspectMultiple(m_selections.Select(o => o.Tag as ResourceBase));
            OnItemSelectionChange.Throw(BoundRoom, _res);
        }

    }
}
