/*
 * Lists the items on a single room layer inside a collapsible inspector panel.
 * InspectorLayerItemList resolves its bound inspectable to one GMRLayer and hands it to a
 * subclass, which passes it on to its list box. InspectorLayerAssetsList shows asset layers
 * through AssetsListBox, and InspectorLayerInstancesList shows instance layers through
 * InstancesListBox. Each list box watches its layer, reloads when the item list property changes,
 * and turns reorder and delete into undoable actions under the panel's module. Rows are
 * RoomItemGadget grids, and double-clicking one opens the room editor at that item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Layout;
using SolbeTec.Inspector;
using SolbeTec.Plugins;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Inspector.Room {
    class InspectorLayerItemList : CollapsibleInspectorPanel {
        /// <summary>
        /// Found when the inspectable is bound; the list boxes pass it to UndoManager so their
        /// edits are recorded under that module.
        /// </summary>
        public IModule ModuleOwner { get; private set; }

        /// <summary>
        /// The single target layer, or null when there are zero or several targets or the target is
        /// not a GMRLayer.
        /// </summary>
        protected GMRLayer LayerRes;

        public InspectorLayerItemList()
            : base() {
            AllowInspectableBinding = true;
        }

        /// <summary>
        /// ModuleOwner is set before SetTargetLayer runs, so subclasses see it already filled.
        /// </summary>
        public override void BindInspectable(InspectableAttribute _inspectable, bool _recurse = true) {
            base.BindInspectable(_inspectable, _recurse);
            ModuleOwner = FindOwnerModule();
            SetTargetLayer();
        }

        /// <summary>
        /// Retargeting re-resolves the layer, so the list follows the new selection.
        /// </summary>
        public override void SetInspectableTargets(IEnumerable<object> _objects, bool _recurse = true) {
            base.SetInspectableTargets(_objects, _recurse);
            SetTargetLayer();
        }

        public override void CoalesceInspectables(object[] _objects, bool _recurse = true) {
            // Don't coalesce, since we want to keep a reference to our single target
        }

        /// <summary>
        /// Exactly one target is needed. With two selected layers, for example, LayerRes becomes
        /// null and the subclasses clear their list.
        /// </summary>
        protected virtual void SetTargetLayer() {
            GMRLayer layer = null;
            if (InspectableInvocationTargets != null && InspectableInvocationTargets.Count == 1) {
                layer = InspectableInvocationTargets.First() as GMRLayer;
            }
            LayerRes = layer;
        }

        /// <summary>
        /// Items whose OwnerRoom is null are ignored. Otherwise inspecting is suppressed and
        /// open_room_editor opens the room, with this item passed in the last list.
        /// </summary>
        protected void SelectRoomItem(GMRItem _item) {
            GMRoom room = _item.OwnerRoom;
            if (room != null) {
                InspectorManager.SuppressInspect();
                Command.execute("open_room_editor", new List<IdReference> { room.id }, null, null, new List<GMRItem> { _item });
            }
        }
    }

    [SmartAssembly.Attributes.DoNotObfuscateTypeAttribute]
    class InspectorLayerAssetsList : InspectorLayerItemList {
        AssetsListBox m_assetsListBox;

        /// <summary>
        /// Double-clicking a row forwards its item to SelectRoomItem.
        /// </summary>
        public InspectorLayerAssetsList() : base() {
            m_assetsListBox = new AssetsListBox(this);
            AddChildGadget(m_assetsListBox);
            m_assetsListBox.OnItemDoubleClicked += (_item, _gadget, _pos) => SelectRoomItem(_item);
        }

        /// <summary>
        /// A layer that is not a GMRAssetLayer arrives as null, which empties the list box.
        /// </summary>
        protected override void SetTargetLayer() {
            base.SetTargetLayer();

            GMRAssetLayer assetLayer = LayerRes as GMRAssetLayer;
            m_assetsListBox.SetSourceLayer(assetLayer);
        }
    }

    class InspectorLayerInstancesList : InspectorLayerItemList {
        InstancesListBox m_listBox;

        public InspectorLayerInstancesList() : base() {
            m_listBox = new InstancesListBox(this);
            AddChildGadget(m_listBox);
            m_listBox.OnItemDoubleClicked += (_item, _gadget, _pos) => SelectRoomItem(_item);
        }

        /// <summary>
        /// A layer that is not a GMRInstanceLayer arrives as null, which empties the list box.
        /// </summary>
        protected override void SetTargetLayer() {
            base.SetTargetLayer();

            GMRInstanceLayer instLayer = LayerRes as GMRInstanceLayer;
            m_listBox.SetSourceLayer(instLayer);
        }
    }

    class AssetsListBox : DataListBox<GMRItem>, IInspectorSearchableEx {
        /// <summary>
        /// Supplies ModuleOwner for the undoable actions.
        /// </summary>
        InspectorLayerItemList m_owner;
        GMRAssetLayer m_layer;
        /// <summary>
        /// Moves the change watch from the old layer to the new one; reassigning the same layer
        /// changes nothing.
        /// </summary>
        GMRAssetLayer Layer {
            get { return m_layer; }
            set {
                if (value != m_layer) {
                    if (m_layer != null) {
                        m_layer.StopWatchingForChange(Layer_Changed);
                    }
                    m_layer = value;
                    if (null != m_layer) {
                        m_layer.StartWatchingForChange(Layer_Changed);
                    }
                }
            }
        }

        public AssetsListBox(InspectorLayerItemList _owner) : base() {
            m_owner = _owner;
            AllowMultiSelect = true;
            AllowReorder = true;
            StyleName = "ins_roomitemlist_style";
        }

        /// <summary>
        /// Dropping the layer here ends the watch before teardown.
        /// </summary>
        public override void Destroy() {
            Layer = null;
            base.Destroy();
        }

        /// <summary>
        /// An assets change on the watched layer reloads the rows. A name change from any GMRItem,
        /// or a spriteId change from any sender, only refreshes them.
        /// </summary>
        private void Layer_Changed(object _sender, string _property) {
            if (_sender == Layer && _property == "assets") {
                SourceList = Layer.assets;
            }
            else if ((_sender is GMRItem && _property == "name") || _property == "spriteId") {
                RequestRefresh();
            }
        }

        /// <summary>
        /// Uses the fixed RoomItemGadget height, with no DPI scaling.
        /// </summary>
        protected override int RowHeight() {
            return RoomItemGadget.kHeight;
        }

        /// <summary>
        /// Stores the dragged order as a fresh ResourceList inside an undoable action recorded
        /// against Layer and the owner's module.
        /// </summary>
        protected override void OnReorder(IList<GMRItem> _newOrder) {
            UndoManager.DoUndoableAction("Re-order layer assets", Layer, () => {
                Layer.assets = new ResourceList<GMRItem>(_newOrder);
            }, m_owner.ModuleOwner);
        }

        /// <summary>
        /// Builds the remaining list with Except, which also collapses duplicate entries, and
        /// assigns it. It then deletes each removed item, all within one undoable action, and
        /// reports true without checking the outcome.
        /// </summary>
        protected override bool OnDelete(IList<GMRItem> _deleteList) {
            UndoManager.DoUndoableAction("Delete layer instances", Layer, () => {
                var newList = Layer.assets.Except(_deleteList);
                Layer.assets = new ResourceList<GMRItem>(newList);
                foreach (var item in _deleteList) {
                    item.Delete();
                }
            }, m_owner.ModuleOwner);
            return true;
        }

        protected override GUIBase CreateItemGadget() {
            return new RoomItemGadget();
        }

        /// <summary>
        /// Skips rows of another gadget type and null items.
        /// </summary>
        protected override void InitItemGadget(GUIBase _gadget, GMRItem _item, bool _itemNewThisTime) {
            RoomItemGadget gadget = _gadget as RoomItemGadget;
            if (gadget == null || _item == null) {
                return;
            }
            gadget.Setup(_item);
        }

        /// <summary>
        /// Passing null stops watching and clears the rows.
        /// </summary>
        public void SetSourceLayer(GMRAssetLayer _layer) {
            Layer = _layer;
            SourceList = _layer?.assets;
        }
        #region IInspectorSearchable Members

        /// <summary>
        /// No search elements are offered; matching goes through FindMatches.
        /// </summary>
        public IEnumerable<InspectorSearchElement> SearchElements {
            get {
                return null;
            }
        }

        /// <summary>
        /// Matches case-insensitively on the item name, then on the name of the referenced sprite
        /// or sequence. Searching "tree" finds an item named "bg_1" whose sprite is "spr_Tree". An
        /// empty search string matches every item, and a missing source list gives an empty result.
        /// </summary>
        public IEnumerable<object> FindMatches(string _searchFor) {
            var matches = new List<GMRItem>();

            if (SourceList == null) {
                return matches;
            }
            foreach (var layerItem in SourceList) {
                if (layerItem.name.IndexOf(_searchFor, StringComparison.OrdinalIgnoreCase) != -1) {
                    matches.Add(layerItem);
                }
                else {
                    string itemId = null;
                    if (layerItem is GMRSpriteGraphic) {
                        itemId = ((GMRSpriteGraphic)layerItem).spriteId?.name;
                    }
                    else if (layerItem is GMRSequenceGraphic) {
                        itemId = ((GMRSequenceGraphic)layerItem).sequenceId?.name;
                    }

                    if (itemId != null && itemId.IndexOf(_searchFor, StringComparison.OrdinalIgnoreCase) != -1) {
                        matches.Add(layerItem);
                    }
                }
            }

            return matches;
        }

        /// <summary>
        /// Anything other than a GMRItem is ignored.
        /// </summary>
        public void ShowSearchMatch(object _match) {
            GMRItem layerInst = _match as GMRItem;
            if (layerInst != null) {
                SelectItem(layerInst);
            }
        }

        #endregion
    }

    /// <summary>
    /// Follows the same flow as AssetsListBox, for the instances of an instance layer.
    /// </summary>
    class InstancesListBox : DataListBox<GMRInstance>, IInspectorSearchableEx {
        InspectorLayerItemList m_owner;
        GMRInstanceLayer m_layer;
        GMRInstanceLayer Layer {
            get { return m_layer; }
            set {
                if (value != m_layer) {
                    if (m_layer != null) {
                        m_layer.StopWatchingForChange(Layer_Changed);
                    }
                    m_layer = value;
                    if (null != m_layer) {
                        m_layer.StartWatchingForChange(Layer_Changed);
                    }
                }
            }
        }

        public InstancesListBox(InspectorLayerItemList _owner) : base() {
            m_owner = _owner;
            AllowMultiSelect = true;
            AllowReorder = true;
            StyleName = "ins_roomitemlist_style";
        }

        public override void Destroy() {
            Layer = null;
            base.Destroy();
        }

        /// <summary>
        /// An instances change on the watched layer reloads the rows. A name change from a GMRItem,
        /// or an objectId change from any sender, only refreshes them.
        /// </summary>
        private void Layer_Changed(object _sender, string _property) {
            if (_sender == Layer && _property == "instances") {
                SourceList = Layer.instances;
            }
            else if ((_sender is GMRItem && _property == "name") || _property == "objectId") {
                RequestRefresh();
            }
        }

        protected override int RowHeight() {
            return RoomItemGadget.kHeight;
        }

        /// <summary>
        /// Stores the dragged order as a fresh ResourceList within an undoable action.
        /// </summary>
        protected override void OnReorder(IList<GMRInstance> _newOrder) {
            UndoManager.DoUndoableAction("Re-order layer instances", Layer, () => {
                Layer.instances = new ResourceList<GMRInstance>(_newOrder);
            }, m_owner.ModuleOwner);
        }

        /// <summary>
        /// Keeps the instances not chosen, via Except, and assigns them. It then deletes each
        /// removed instance, all inside one undoable action.
        /// </summary>
        protected override bool OnDelete(IList<GMRInstance> _deleteList) {
            UndoManager.DoUndoableAction("Delete layer instances", Layer, () => {
                var newList = Layer.instances.Except(_deleteList);
                Layer.instances = new ResourceList<GMRInstance>(newList);
                foreach (var item in _deleteList) {
                    item.Delete();
                }
            }, m_owner.ModuleOwner);
            return true;
        }

        protected override GUIBase CreateItemGadget() {
            return new RoomItemGadget();
        }

        protected override void InitItemGadget(GUIBase _gadget, GMRInstance _item, bool _itemNewThisTime) {
            RoomItemGadget gadget = _gadget as RoomItemGadget;
            if (gadget == null || _item == null) {
                return;
            }
            gadget.Setup(_item);
        }

        public void SetSourceLayer(GMRInstanceLayer _layer) {
            Layer = _layer;
            SourceList = _layer?.instances;
        }

        #region IInspectorSearchable Members

        public IEnumerable<InspectorSearchElement> SearchElements {
            get {
                return null;
            }
        }

        /// <summary>
        /// Matches case-insensitively on the instance name or, failing that, on its object's name.
        /// For example, instance "inst_4" of object "obj_Enemy" matches "enemy".
        /// </summary>
        public IEnumerable<object> FindMatches(string _searchFor) {
            var matches = new List<GMRInstance>();

            if (SourceList == null) {
                return matches;
            }
            foreach (var layerInst in SourceList) {
                if (layerInst.name.IndexOf(_searchFor, StringComparison.OrdinalIgnoreCase) != -1) {
                    matches.Add(layerInst);
                }
                else {
                    string objType = layerInst.objectId?.name;
                    if (objType != null && objType.IndexOf(_searchFor, StringComparison.OrdinalIgnoreCase) != -1) {
                        matches.Add(layerInst);
                    }
                }
            }

            return matches;
        }

        public void ShowSearchMatch(object _match) {
            GMRInstance layerInst = _match as GMRInstance;
            if (layerInst != null) {
                SelectItem(layerInst);
            }
        }

        #endregion
    }

    /// <summary>
    /// Row gadget used by both list boxes.
    /// </summary>
    class RoomItemGadget : Grid {
        /// <summary>
        /// Row height in pixels, used for the gadget's own height and for RowHeight in both list
        /// boxes.
        /// </summary>
        public static int kHeight = 22;

        CheckBox m_exportCheck;
        Image m_icon;
        Label m_name1;
        Label m_name2;

        public RoomItemGadget() {
            // Four columns: two fixed 24 pixel cells, then two that split the remaining width
            // equally.
            GridColumnLayout = new GridLayout[] { new GridLayout(24.0f, eGridLayoutMode.Pixel, true), new GridLayout(24.0f, eGridLayoutMode.Pixel, true), new GridLayout(1.0f, eGridLayoutMode.RemainderProportion, false), new GridLayout(1.0f, eGridLayoutMode.RemainderProportion, false) };
            LayoutManager.AddLayout(this, LayoutManager.RetrieveLayoutID("Inspector_LayerItemContent"));

            m_exportCheck = FindGadget<CheckBox>("export_check", true);
            m_icon = FindGadget<Image>("icon", true);
            m_name1 = FindGadget<Label>("name1", true);
            m_name2 = FindGadget<Label>("name2", true);
            Height = new GUIAlignmentInput(kHeight, eGUIAlignmentMode.Pixel, true);
        }

        /// <summary>
        /// Binds the export checkbox to the item. It then picks the referenced resource from
        /// spriteId, sequenceId or objectId by subtype; any other item type leaves objRef null.
        /// </summary>
        internal void Setup(GMRItem _item) {
            if (_item == null) {
                return;
            }
            m_exportCheck.BindModelObject(_item);
            ResourceBase objRef = null;
            if (_item is GMRSpriteGraphic) {
                objRef = ((GMRSpriteGraphic)_item).spriteId;
            }
            else if (_item is GMRSequenceGraphic) {
                objRef = ((GMRSequenceGraphic)_item).sequenceId;
            }
            else if (_item is GMRInstance) {
                objRef = ((GMRInstance)_item).objectId;
            }

            string iconFilename = ResourcesHelper.GetResourceIcon(objRef);
            // Falls back to the default icon when no icon file name comes back.
            if (string.IsNullOrEmpty(iconFilename)) {
                iconFilename = "ResourceIcons/icon_default.png";
            }

            m_icon.FontImagePath = iconFilename;
            // The first label shows the referenced resource's name and the second the item's own
            // name.
            m_name1.Caption = objRef?.name;
            m_name2.Caption = _item.name;
        }
    }
    /// <summary>
    /// Edits a 0 or 1 value through two radio buttons and reports each change to the inspector as
    /// text.
    /// </summary>
    [SmartAssembly.Attributes.DoNotObfuscateTypeAttribute]
    class InspectorPathLayerKind : Grid, IInspectorInputGadget, IInspectorSearchable {
        Radio.RadioButton[] m_rbuttons = new Radio.RadioButton[2];
        Label m_radioLabel;

        /// <summary>
        /// Starts at -1, so the first assignment always differs and raises OnValueChanged.
        /// </summary>
        int m_value = -1;
        /// <summary>
        /// Selects the matching button and notifies listeners with the text form. Values other than
        /// 0 or 1 leave both buttons unselected. Both buttons must already be found by
        /// ThisLayoutCreated.
        /// </summary>
        int Value {
            get { return m_value; }
            set {
                if (value != m_value) {
                    m_value = value;
                    m_rbuttons[0].Selected = m_value == 0;
                    m_rbuttons[1].Selected = m_value == 1;
                    OnValueChanged.Throw(ValueToString());
                }
            }
        }

        public InspectorPathLayerKind() {
            AllowInspectableBinding = true;
            OnLayoutCreated += ThisLayoutCreated;
        }

        /// <summary>
        /// Runs once the layout exists, because the radio buttons and label are looked up from it.
        /// Selecting a button then sets Value to 0 or 1.
        /// </summary>
        void ThisLayoutCreated() {
            OnLayoutCreated.RemoveThis();
            m_rbuttons[0] = this.FindGadget<Radio.RadioButton>("radio1", true);
            m_rbuttons[1] = this.FindGadget<Radio.RadioButton>("radio2", true);
            m_radioLabel = this.FindGadget<Label>("radio_label", true);

            m_rbuttons[0].OnSelected += () => {
                Value = 0;
            };

            m_rbuttons[1].OnSelected += () => {
                Value = 1;
            };
        }

        #region IInspectorInputGadget Members

        public bool HookOnValueChanged {
            get {
                return true;
            }
        }

        public eInspectorCoalesceState CurrentState { get; protected set; }

        public bool IsLengthyInputOperation {
            get {
                return false;
            }
        }

        private WeakEventStruct<InputValueChanged> m_backing_OnValueChanged = new WeakEventStruct<InputValueChanged>();
        public ref WeakEventStruct<InputValueChanged> OnValueChanged => ref m_backing_OnValueChanged;
        public bool BlockShiftShortcuts => false;

        /// <summary>
        /// The Differing state tints both buttons and adds the differing tooltip; every other state
        /// restores white and clears the tooltip.
        /// </summary>
        public void ChangeInspectorState(eInspectorCoalesceState _state) {
            CurrentState = _state;
            Colour col = Colour.White;
            string tooltip = null;

            if (_state == eInspectorCoalesceState.Differing) {
                col = new Colour(4282633727);
                tooltip = "InspectorGadget_Coalescing_Differ_Tooltip";
            }

            m_rbuttons[0].IconGadget.ContentColour = m_rbuttons[1].IconGadget.ContentColour = col;
            m_rbuttons[0].ToolTipLocalisationCaption = m_rbuttons[1].ToolTipLocalisationCaption = tooltip;
        }

        /// <summary>
        /// Text that does not parse leaves i at 0, so "abc" selects the first button.
        /// </summary>
        public void ValueFromString(string _value) {
            int i = 0;
            Int32.TryParse(_value, out i);
            Value = i;
        }

        public string ValueToString() {
            return Value.ToString();
        }

        #endregion

        #region IInspectorSearchable Members

        /// <summary>
        /// Exposes the radio label's caption so inspector search can find this gadget.
        /// </summary>
        public IEnumerable<InspectorSearchElement> SearchElements {
            get {
                InspectorSearchElement el = new InspectorSearchElement(m_radioLabel, m_radioLabel.Caption, null);
                return new List<InspectorSearchElement>() { el };
            }
        }

        #endregion
    }
}
