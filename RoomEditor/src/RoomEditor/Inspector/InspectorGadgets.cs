/*
 * Inspector panels that list the items of one room layer, either its asset graphics or its
 * instances, and keep the list's selection in step with the room editor's selection in both
 * directions. The shared base panel subscribes to room selection changes, registers Cut, Copy and
 * Paste hotkeys that act on the layer's room, and resolves the target layer whenever it is bound
 * or retargeted. Each subclass wraps a list box and, on retargeting, hands it the layer and pulls
 * the room's current selection into it. The list boxes watch the layer for property changes, run
 * reorder and delete as undoable actions, and answer inspector searches. RoomItemGadget draws one
 * row: an export checkbox, an icon, and the names of the referenced resource and of the item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Inspector;
using SolbeTec.Resources;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Inspector;
using SolbeTec.GUI.Layout;
using SolbeTec.Plugins;
using SolbeTec.Plugins.RoomEditor;
using SolbeTec.KeyboardShortcuts;

namespace RoomEditor.Inspector
{
    /// <summary>
    /// This is the base class gadget for Room layer lists.
    /// </summary>
    class InspectorLayerItemList : CollapsibleInspectorPanel
    {
        /// <summary>
        /// The single layer this panel shows; null unless exactly one inspectable target is set.
        /// </summary>
        protected GMRLayer LayerRes;
        /// <summary>
        /// Set while a selection is being pushed to or pulled from the room editor, so that
        /// selection events raised during that work return early instead of echoing back.
        /// </summary>
        protected bool m_bIgnoreSelectionChange;

        public IProvideIDE ModuleOwner { get; private set; }

        /// <summary>
        /// Shortcuts registered in the constructor and unregistered in Destroy; only those whose
        /// hotkey was found are kept.
        /// </summary>
        private Shortcut[] m_shortcuts;

        public InspectorLayerItemList()
        {
            AllowInspectableBinding = true;

            // Paired with the Remove call in Destroy.
            RoomEditorModule.OnRoomSelectionChange.DoEveryTime(RoomSelectionChangeEvent);
            m_shortcuts = AddShortcuts();
        }

        public override void Destroy()
        {
            RoomEditorModule.OnRoomSelectionChange.Remove(RoomSelectionChangeEvent);

            // Saves this panel's height in the shared static before the base teardown runs, so the
            // next list panel created starts at this size.
            m_initialHeight = ExpandedHeight;

            RemoveShortcuts(m_shortcuts);

             m_shortcuts= null;

            base.Destroy();
        }

        public override void BindInspectable(InspectableAttribute _inspectable, bool _recurse=true)
        {
            base.BindInspectable(_inspectable, _recurse);

            // The owner module is looked up here, after the base binding runs, and undoable list
            // edits use it.
            ModuleOwner = FindOwnerModule();

            SetTargetLayer();
        }

        public override void SetInspectableTargets(IEnumerable<object> _objects, bool _recurse = true)
        {
            base.SetInspectableTargets(_objects, _recurse);

            SetTargetLayer();
        }

        /// <summary>
        /// The body is empty and the base method is not called, so these panels do no coalescing
        /// across several targets.
        /// </summary>
        public override void CoalesceInspectables(object[] _objects, bool _recurse = true)
        {
        }

        protected virtual void SetTargetLayer()
        {
            // With zero targets, several targets, or a target that is not a GMRLayer, LayerRes
            // becomes null and the list shows nothing.
            LayerRes = (InspectableInvocationTargets != null && InspectableInvocationTargets.Count == 1) ? InspectableInvocationTargets.First() as GMRLayer : null;
        }

        /// <summary>
        /// Opens the room editor on the item's room with that item passed in the fourth argument;
        /// items with no owner room or with ignore set are skipped.
        /// </summary>
        protected void SelectRoomItem(GMRItem _item)
        {
            GMRoom room = _item.OwnerRoom;
            if (room != null && !_item.ignore)
            {
                // Inspection is suppressed before the command so that opening the editor does not
                // retarget this inspector.
                InspectorManager.SuppressInspect();
                Command.execute("open_room_editor", new object[] { new List<ResourceBase> { room }, null, null, new List<GMRItem> { _item } });
            }
        }

        /// <summary>
        /// Handler for room-editor selection changes; only changes for the room that owns this
        /// panel's layer are applied, and a null room never matches.
        /// </summary>
        protected void RoomSelectionChangeEvent(GMRoom _ownerRoom, List<ResourceBase> _selections)
        {
            if (m_bIgnoreSelectionChange)
            {
                return;
            }

            GMRoom room = LayerRes?.OwnerRoom;
            if (_ownerRoom != null && _ownerRoom == room)
            {
                SetSelectedItems(_selections);
            }
        }

        /// <summary>
        /// Subclasses override this to select the matching rows in their list box.
        /// </summary>
        protected virtual void SetSelectedItems(List<ResourceBase> _selections)
        {
        }

        /// <summary>
        /// Called after the layer changes, so a freshly targeted list starts with the room editor's
        /// existing selection. Nothing happens with no layer or when the module reports no
        /// selection.
        /// </summary>
        protected void SetInitialSelection()
        {
            GMRoom room = LayerRes?.OwnerRoom;
            if (room != null)
            {
                List<ResourceBase> selectedItems = RoomEditorModule.GetSelectedItems(room);
                if (selectedItems != null)
                {
                    SetSelectedItems(selectedItems);
                }
            }
        }

        /// <summary>
        /// Builds up to three shortcuts; a hotkey missing from the shortcut manager gives null from
        /// AddShortcut and is dropped, so the array can hold fewer than three entries.
        /// </summary>
        private Shortcut[] AddShortcuts()
        {
            List<Shortcut> shortcuts = new List<Shortcut>();

            Hotkey hotkeyCut = KeyboardShortcutManager.GetHotkeyByName("Cut");
            shortcuts.Add(AddShortcut(hotkeyCut, () => DoRoomEditorAction(Cut), "Cut"));

            Hotkey hotkeyCopy = KeyboardShortcutManager.GetHotkeyByName("Copy");
            shortcuts.Add(AddShortcut(hotkeyCopy, () => DoRoomEditorAction(Copy), "Copy"));

            Hotkey hotkeyPaste = KeyboardShortcutManager.GetHotkeyByName("Paste");
            shortcuts.Add(AddShortcut(hotkeyPaste, () => DoRoomEditorAction(Paste), "Paste"));

            shortcuts.RemoveAll(shortcut => shortcut == null);
            return shortcuts.ToArray();
        }

        /// <summary>
        /// Tolerates a null array; a shortcut the manager fails to unregister is logged as
        /// critical, and the loop goes on to the rest.
        /// </summary>
        private void RemoveShortcuts(Shortcut[] shortcuts)
        {
            if (shortcuts == null)
            {
                return;
            }

            foreach (Shortcut shortcut in shortcuts)
            {
                if (!KeyboardShortcutManager.UnregisterShortcut(shortcut))
                {
                    Log.WriteLine(eLog.Critical, $"Error removing shortcut from {nameof(InspectorLayerItemList)}");
                }
            }
        }

        /// <summary>
        /// Runs the given room-editor action through the module for this layer's room; without a
        /// layer or owner room the hotkey does nothing.
        /// </summary>
        private void DoRoomEditorAction(Action<RoomEditorModule> action)
        {
            GMRoom room = LayerRes?.OwnerRoom;
            if (room != null)
            {
                RoomEditorModule.ExecuteShortcutCmd(room, action);
            }
        }

        private void Cut(RoomEditorModule roomEditor) => roomEditor.CutSelection();
        private void Copy(RoomEditorModule roomEditor) => roomEditor.CopySelection();
        private void Paste(RoomEditorModule roomEditor) => roomEditor.PasteSelection();

        #region Resizing

        /// <summary>
        /// Shared by every list panel: starts at -1, is written in Destroy and is passed to
        /// SetResizable by the subclass constructors.
        /// </summary>
        protected static float m_initialHeight = -1;

        /// <summary>
        /// Gets a <see cref="GadgetShortcut"/> from a <see cref="Hotkey"/>.
        /// </summary>
        /// <param name="hotkey">The hotkey to get a shortcut from.</param>
        /// <param name="action">An action to perform when the hotkey is pressed.</param>
        /// <param name="hotkeyName">The name of the hotkey. Used for logging purpused.</param>
        /// <returns>A gadget shortcut, otherwise null</returns>
        private Shortcut AddShortcut(Hotkey hotkey, Action action, string hotkeyName)
        {
            // A missing hotkey or action is logged and gives null, which AddShortcuts filters out.
            if (hotkey == null)
            {
                Log.WriteLine(eLog.Critical, $"Error registering shortcut '{hotkeyName}' in {nameof(InspectorLayerItemList)} - Hotkey not found");
                return null;
            }

            if (action == null)
            {
                Log.WriteLine(eLog.Critical, $"Error registering shortcut '{hotkeyName}' in {nameof(InspectorLayerItemList)} - Action is required");
                return null;
            }

            // The shortcut is tied to this gadget and to ModuleOwner as it stands when this runs,
            // and is registered right away.
            GadgetShortcut shortcut = new GadgetShortcut(hotkey.Name, action, this, ModuleOwner);
            KeyboardShortcutManager.RegisterShortcut(shortcut);
            return shortcut;
        }

        #endregion Resizing
    }

    /// <summary>
    /// Inspector gadget that handle the listing of assets in a room layer
    /// </summary>
    class InspectorLayerAssetsList : InspectorLayerItemList
    {
        AssetsListBox m_assetsListBox;

        public InspectorLayerAssetsList()
        {
            // The panel and list box are tied both ways: the list box keeps this panel to reach
            // ModuleOwner for undo.
            m_assetsListBox = new AssetsListBox(this);
            SetResizable(m_assetsListBox, m_initialHeight);

            // Double-clicking a row opens that item in the room editor.
            m_assetsListBox.OnItemDoubleClicked += (_item, _g, _pos) => SelectRoomItem(_item);
            m_assetsListBox.OnSelectionChanged += OnSelectionChanged;
        }

        protected override void SetTargetLayer()
        {
            base.SetTargetLayer();

            // A layer that is not an asset layer gives null here, which clears the list box.
            GMRAssetLayer layer = this.LayerRes as GMRAssetLayer;

            m_assetsListBox.SetSourceLayer(layer);

            // Must follow SetSourceLayer so the rows exist before the selection is applied to
            // them.
            SetInitialSelection();
        }

        public override bool Deactivated
        {
            get { return base.Deactivated; }
            set
            {
                // Only a real change is applied; it sets the list's editability and the export
                // checkbox of each row gadget, skipping null row gadgets.
                if (m_deactivated != value)
                {
                    m_deactivated = value;
                    m_assetsListBox.Editable = !value;
                    foreach (RoomItemGadget g in m_assetsListBox.ItemGadgets)
                    {
                        g?.SetEditable(!m_deactivated);
                    }
                }
            }
        }

        protected override void SetSelectedItems(List<ResourceBase> _selections)
        {
            m_bIgnoreSelectionChange = true;

            // Only GMRItem entries of the room selection are forwarded; any other resource types
            // are dropped.
            IEnumerable<GMRItem> items = _selections.Where(_s => _s is GMRItem).Select(_s => (GMRItem)_s);
            m_assetsListBox.SelectItems(items);

            m_bIgnoreSelectionChange = false;
        }

        /// <summary>
        /// Handler for the list box's own selection changes, which forwards them to the room editor
        /// for the layer's room; a null selection or a panel without a room is ignored.
        /// </summary>
        private void OnSelectionChanged(List<GMRItem> _selections)
        {
            if (m_bIgnoreSelectionChange)
            {
                return;
            }

            GMRoom room = LayerRes?.OwnerRoom;
            if (room != null && _selections != null)
            {
                List<ResourceBase> selections = _selections.Select(_s => (ResourceBase)_s).ToList();

                // Suppressed so that changing the room selection does not retarget the inspector
                // away from this panel.
                InspectorManager.SuppressInspect();

                // Raised around the call so any room selection event fired back into
                // RoomSelectionChangeEvent returns early.
                m_bIgnoreSelectionChange = true;
                RoomEditorModule.SetSelectedItems(room, selections);
                m_bIgnoreSelectionChange = false;
            }
        }
    }

    /// <summary>
    /// Inspector gadget that handle the listing of instance in a room layer
    /// </summary>
    class InspectorLayerInstancesList : InspectorLayerItemList
    {
        InstancesListBox m_listBox;

        public InspectorLayerInstancesList()
        {
            m_listBox = new InstancesListBox(this);
            SetResizable(m_listBox, m_initialHeight);

            m_listBox.OnItemDoubleClicked += (_item, _g, _pos) => SelectRoomItem(_item);
            m_listBox.OnSelectionChanged += OnSelectionChanged;
        }

        protected override void SetTargetLayer()
        {
            base.SetTargetLayer();

            // A layer that is not an instance layer gives null here, which clears the list box.
            GMRInstanceLayer layer = this.LayerRes as GMRInstanceLayer;

            m_listBox.SetSourceLayer(layer);

            // Must follow SetSourceLayer so the rows exist before the selection is applied to
            // them.
            SetInitialSelection();
        }

        public override bool Deactivated
        {
            get { return base.Deactivated; }
            set
            {
                // Only a real change is applied; it sets the list's editability and the export
                // checkbox of each row gadget, skipping null row gadgets.
                if (m_deactivated != value)
                {
                    m_deactivated = value;
                    m_listBox.Editable = !value;
                    foreach (RoomItemGadget g in m_listBox.ItemGadgets)
                    {
                        g?.SetEditable(!m_deactivated);
                    }
                }
            }
        }

        protected override void SetSelectedItems(List<ResourceBase> _selections)
        {
            m_bIgnoreSelectionChange = true;

            // Only GMRInstance entries are forwarded, so other selected room items are not shown
            // as selected here.
            IEnumerable<GMRInstance> instances = _selections.Where(_s => _s is GMRInstance).Select(_s => (GMRInstance)_s);
            m_listBox.SelectItems(instances);

            m_bIgnoreSelectionChange = false;
        }

        /// <summary>
        /// Handler for the list box's own selection changes, forwarded to the room editor; a null
        /// selection or a missing room is ignored.
        /// </summary>
        private void OnSelectionChanged(List<GMRInstance> _selections)
        {
            if (m_bIgnoreSelectionChange)
            {
                return;
            }

            GMRoom room = LayerRes?.OwnerRoom;
            if (room != null && _selections != null)
            {
                List<ResourceBase> selections = _selections.Select(_s => (ResourceBase)_s).ToList();

                InspectorManager.SuppressInspect();

                // Raised around the call so any room selection event fired back into
                // RoomSelectionChangeEvent returns early.
                m_bIgnoreSelectionChange = true;
                RoomEditorModule.SetSelectedItems(room, selections);
                m_bIgnoreSelectionChange = false;
            }
        }
    }

    /// <summary>
    /// Columns definition for the asset list box.
    /// </summary>
    class AssetsListBox : DataListBox<GMRItem>, IInspectorSearchableEx
    {
        private InspectorLayerItemList m_owner;
        private GMRAssetLayer m_layer;
        /// <summary>
        /// Moves the change watcher from the old layer to the new one; the old watcher is stopped
        /// first, and assigning the same layer again does nothing, so a handler is never added
        /// twice.
        /// </summary>
        private GMRAssetLayer Layer
        {
            get { return m_layer; }
            set
            {
                if (value != m_layer)
                {
                    if (m_layer != null)
                    {
                        m_layer.StopWatchingForChange(Layer_Changed);
                    }
                    m_layer = value;
                    if (m_layer != null)
                    {
                        m_layer.StartWatchingForChange(Layer_Changed);
                    }
                }
            }
        }

        public AssetsListBox(InspectorLayerItemList _owner)
        {
            m_owner = _owner;
            this.StyleName = "ins_roomitemlist_style";
        }

        public override void Destroy()
        {
            // Clearing the layer stops its change watcher so the layer no longer calls into this
            // destroyed list.
            this.Layer = null;
            base.Destroy();
        }

        /// <summary>
        /// Replacing the layer's assets list, as reorder and delete do, rebinds SourceList to the
        /// new list object. A renamed item or any sender's spriteId change only requests a redraw
        /// of the rows.
        /// </summary>
        void Layer_Changed(object _sender, string _property)
        {
            if (_sender == Layer && _property == "assets")
            {
                this.SourceList = Layer.assets;
            }
            else if (_sender is GMRItem && _property == "name")
            {
                RequestRefresh();
            }
            else if (_property == "spriteId")
            {
                RequestRefresh();
            }
        }

        protected override bool AllowMultiSelect() { return true; }
        protected override bool AllowReorder() { return true; }
        /// <summary>
        /// Row height is the gadget height scaled for DPI and rounded up, e.g. 22 at a factor of
        /// 1.25 gives 27.5, so 28.
        /// </summary>
        protected override int RowHeight() { return (int)Math.Ceiling(RoomItemGadget.kHeight * GUILayout.DPIPixelToScreenConversion); }

        /// <summary>
        /// The new order replaces the layer's assets as a fresh ResourceList inside an undoable
        /// action on the layer, which then raises the assets change that rebinds this list.
        /// </summary>
        protected override void OnReorder(IList<GMRItem> _newOrder)
        {
            UndoManager.DoUndoableAction(
                "Re-order layer assets",
                Layer,
                () =>
                {
                    Layer.assets = new ResourceList<GMRItem>(_newOrder);
                },
                m_owner.ModuleOwner);
        }

        /// <summary>
        /// Rebuilds the assets without the deleted items and then deletes each item, all in one
        /// undoable step; e.g. assets [a, b, c] with [b] deleted become [a, c]. Except also
        /// collapses duplicate entries.
        /// </summary>
        protected override void OnDelete(IList<GMRItem> _deleteList)
        {
            UndoManager.DoUndoableAction(
                "Delete layer instances",
                Layer,
                () =>
                {
                    IEnumerable<GMRItem> newOrder = Layer.assets.Except(_deleteList);
                    Layer.assets = new ResourceList<GMRItem>(newOrder);

                    foreach (GMRItem item in _deleteList)
                    {
                        item.Delete();
                    }
                },
                m_owner.ModuleOwner);
        }

        /// <summary>
        /// Every row uses the same gadget type; InitItemGadget fills it with the item.
        /// </summary>
        protected override GUIBase CreateItemGadget(GMRItem _item)
        {
            return new RoomItemGadget();
        }

        /// <summary>
        /// Rows that are not RoomItemGadget, or have no item, are left as they are; the checkbox
        /// takes the list's current editability.
        /// </summary>
        protected override void InitItemGadget(GUIBase _gadget, GMRItem _item)
        {
            RoomItemGadget gadget = _gadget as RoomItemGadget;
            if (gadget == null || _item == null)
                return;

            gadget.Setup(_item);
            gadget.SetEditable(this.Editable);
        }

        /// <summary>
        /// A null layer clears both the watcher and the rows.
        /// </summary>
        public void SetSourceLayer(GMRAssetLayer _layer)
        {
            Layer = _layer;
            this.SourceList = _layer?.assets;
        }

        public IEnumerable<InspectorSearchElement> SearchElements
        {
            get { return null; }
        }

        /// <summary>
        /// Case-insensitive substring match on the item name, and failing that on the name of its
        /// sprite or sequence; e.g. searching "tree" finds an item named "bg" that uses sprite
        /// "spr_Tree". An empty search string matches every item, and with no source list the
        /// result is empty.
        /// </summary>
        public IEnumerable<object> FindMatches(string _searchFor)
        {
            List<GMRItem> items = new List<GMRItem>();
            if (SourceList == null)
                return items;
            foreach (GMRItem item in SourceList)
            {
                if (item.name.IndexOf(_searchFor, StringComparison.OrdinalIgnoreCase) != -1)
                {
                    items.Add(item);
                }
                else
                {
                    string spriteOrSequenceName = null;
                    if (item is GMRSpriteGraphic)
                    {
                        spriteOrSequenceName = ((GMRSpriteGraphic)item).spriteId?.name;
                    }
                    else if (item is GMRSequenceGraphic)
                    {
                        spriteOrSequenceName = ((GMRSequenceGraphic)item).sequenceId?.name;
                    }

                    if (spriteOrSequenceName != null && spriteOrSequenceName.IndexOf(_searchFor, StringComparison.OrdinalIgnoreCase) != -1)
                    {
                        items.Add(item);
                    }
                }
            }
            return items;
        }

        /// <summary>
        /// Selects the matched row; matches of any other type are ignored.
        /// </summary>
        public void ShowSearchMatch(object _match)
        {
            GMRItem item = _match as GMRItem;
            if (item != null)
                this.SelectItem(item);
        }
    }

    /// <summary>
    /// Columns definition for the instance list box.
    /// </summary>
    class InstancesListBox : DataListBox<GMRInstance>, IInspectorSearchableEx
    {
        private InspectorLayerItemList m_owner;
        private GMRInstanceLayer m_layer;
        /// <summary>
        /// Moves the change watcher from the old layer to the new one; the old watcher is stopped
        /// first, and assigning the same layer again does nothing.
        /// </summary>
        private GMRInstanceLayer Layer
        {
            get { return m_layer; }
            set
            {
                if (value != m_layer)
                {
                    if (m_layer != null)
                    {
                        m_layer.StopWatchingForChange(Layer_Changed);
                    }
                    m_layer = value;
                    if (m_layer != null)
                    {
                        m_layer.StartWatchingForChange(Layer_Changed);
                    }
                }
            }
        }

        public InstancesListBox(InspectorLayerItemList _owner)
        {
            m_owner = _owner;
            this.StyleName = "ins_roomitemlist_style";
        }

        public override void Destroy()
        {
            // Clearing the layer stops its change watcher so the layer no longer calls into this
            // destroyed list.
            this.Layer = null;
            base.Destroy();
        }

        /// <summary>
        /// Replacing the layer's instances list rebinds SourceList to the new list object; a
        /// renamed item or any sender's objectId change only requests a redraw.
        /// </summary>
        void Layer_Changed(object _sender, string _property)
        {
            if (_sender == Layer && _property == "instances")
            {
                this.SourceList = Layer.instances;
            }
            else if (_sender is GMRItem && _property == "name")
            {
                RequestRefresh();
            }
            else if (_property == "objectId")
            {
                RequestRefresh();
            }
        }

        protected override bool AllowMultiSelect() { return true; }
        protected override int RowHeight() { return (int)Math.Ceiling(RoomItemGadget.kHeight * GUILayout.DPIPixelToScreenConversion); }

        protected override bool AllowReorder() { return true; }

        /// <summary>
        /// The new order replaces the layer's instances as a fresh ResourceList inside an undoable
        /// action, which raises the instances change that rebinds this list.
        /// </summary>
        protected override void OnReorder(IList<GMRInstance> _newOrder)
        {
            UndoManager.DoUndoableAction(
                "Re-order layer instances",
                Layer,
                () =>
                {
                    Layer.instances = new ResourceList<GMRInstance>(_newOrder);
                },
                m_owner.ModuleOwner);
        }

        /// <summary>
        /// Rebuilds the instances without the deleted ones and then deletes each of them, as one
        /// undoable step; Except also collapses duplicate entries.
        /// </summary>
        protected override void OnDelete(IList<GMRInstance> _deleteList)
        {
            UndoManager.DoUndoableAction(
                "Delete layer instances",
                Layer,
                () =>
                {
                    IEnumerable<GMRInstance> newOrder = Layer.instances.Except(_deleteList);
                    Layer.instances = new ResourceList<GMRInstance>(newOrder);

                    foreach (GMRInstance item in _deleteList)
                    {
                        item.Delete();
                    }
                },
                m_owner.ModuleOwner);
        }

        protected override GUIBase CreateItemGadget(GMRInstance _item)
        {
            return new RoomItemGadget();
        }

        /// <summary>
        /// Rows that are not RoomItemGadget, or have no instance, are left as they are; the
        /// checkbox takes the list's current editability.
        /// </summary>
        protected override void InitItemGadget(GUIBase _gadget, GMRInstance _item)
        {
            RoomItemGadget gadget = _gadget as RoomItemGadget;
            if (gadget == null || _item == null)
                return;

            gadget.Setup(_item);
            gadget.SetEditable(this.Editable);
        }

        public void SetSourceLayer(GMRInstanceLayer _layer)
        {
            Layer = _layer;
            this.SourceList = _layer?.instances;
        }

        public IEnumerable<InspectorSearchElement> SearchElements
        {
            get { return null; }
        }

        /// <summary>
        /// Case-insensitive substring match on the instance name, and failing that on its object's
        /// name; an empty search string matches every instance, and with no source list the result
        /// is empty.
        /// </summary>
        public IEnumerable<object> FindMatches(string _searchFor)
        {
            List<GMRInstance> items = new List<GMRInstance>();
            if (SourceList == null)
                return items;
            foreach (GMRInstance item in SourceList)
            {
                if (item.name.IndexOf(_searchFor, StringComparison.OrdinalIgnoreCase) != -1)
                {
                    items.Add(item);
                }
                else
                {
                    string objectName = item.objectId?.name;
                    if (objectName != null && objectName.IndexOf(_searchFor, StringComparison.OrdinalIgnoreCase) != -1)
                    {
                        items.Add(item);
                    }
                }
            }
            return items;
        }

        /// <summary>
        /// Selects the matched row; matches of any other type are ignored.
        /// </summary>
        public void ShowSearchMatch(object _match)
        {
            GMRInstance item = _match as GMRInstance;
            if (item != null)
                this.SelectItem(item);
        }
    }

    /// <summary>
    /// Definition of the columns for an instance list.
    /// </summary>
    class RoomItemGadget : Grid
    {
        public RoomItemGadget()
        {
            //properties
            GridColumnLayout = new GridLayout[] { new GridLayout( 24, eGridLayoutMode.Pixel, true),       //< Export checkbox
                                                  new GridLayout( 24, eGridLayoutMode.Pixel, true),       //< Icon
                                                  new GridLayout( 1,  eGridLayoutMode.RemainderProportion, false),     //< First label
                                                  new GridLayout( 1,  eGridLayoutMode.RemainderProportion, false) };   //< Second label

            //initial layout
            LayoutManager.AddLayout(this, LayoutManager.RetrieveLayoutID("Inspector_LayerItemContent"));

            // These lookups must follow AddLayout, since the child gadgets are found by name in
            // the loaded layout.
            m_exportCheck = FindGadget<CheckBox>("export_check");
            m_icon = FindGadget<Image>("icon");
            m_name1 = FindGadget<Label>("name1");
            m_name2 = FindGadget<Label>("name2");

            // Fixed pixel height taken from kHeight, which the list boxes also scale for their row
            // height.
            Height = new GUIAlignmentInput(kHeight, eGUIAlignmentMode.Pixel);
        }

        /// <summary>
        /// Fills the row from an item: the icon and first label come from the resource the item
        /// refers to, chosen by subtype, and the second label is the item's own name.
        /// </summary>
        internal void Setup(GMRItem _item)
        {
            if (_item == null)
                return;

            // The export checkbox takes the item itself as its model object.
            m_exportCheck.BindModelObject(_item);

            ResourceBase otherRes = null;
            if (_item is GMRSpriteGraphic)
            {
                otherRes = ((GMRSpriteGraphic)_item).spriteId;
            }
            else if (_item is GMRSequenceGraphic)
            {
                otherRes = ((GMRSequenceGraphic)_item).sequenceId;
            }
            else if (_item is GMRInstance)
            {
                otherRes = ((GMRInstance)_item).objectId;
            }
            else if (_item is GMRParticleSystem)
            {
                otherRes = ((GMRParticleSystem)_item).particleSystemId;
            }

            // Item types outside the four checked keep a null resource here; when no icon is
            // returned the default icon is used.
            string icon = ResourcesHelper.GetResourceIcon(otherRes);
            if (string.IsNullOrEmpty(icon))
            {
                icon = @"ResourceIcons/icon_default.png";
            }

            m_icon.FontImagePath = icon;
            // Empty when the item refers to no resource.
            m_name1.Caption = otherRes?.name;
            m_name2.Caption = _item.name;
        }

        /// <summary>
        /// Only the export checkbox's mouse handling is switched; the labels and icon are not
        /// affected.
        /// </summary>
        internal void SetEditable(bool _canEdit)
        {
            m_exportCheck.HandleMouseEvents = _canEdit;
        }

        CheckBox m_exportCheck;
        Image m_icon;
        Label m_name1;
        Label m_name2;

        /// <summary>
        /// Row height in pixels before DPI scaling, shared with both list boxes' RowHeight.
        /// </summary>
        public static int kHeight = 22;
    }
}
