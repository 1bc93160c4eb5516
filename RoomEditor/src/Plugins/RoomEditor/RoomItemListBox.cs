/*
 * Shows the items of one room layer, either an asset layer or an instance layer, as list rows,
 * each drawn by a nested row gadget with an ignore checkbox, an icon and two name labels.
 * Assigning Layer swaps the change subscription and rebuilds the source list, and Layer_Changed
 * rebuilds it again or redraws rows as the layer or its items report changes. Selection is
 * mirrored both ways between this list and the room edit area, with m_bIgnoreSelectionChange
 * stopping each side from echoing the other. The constructor registers shortcuts and event
 * handlers that Destroy removes again, and Destroy also clears Layer so the layer stops notifying
 * this list.
 */
using Core.CoreOS.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Inspector;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using static SolbeTec.IDE;
using SolbeTec.Inspector;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.RoomEditor
{
    class RoomItemListBox : DataListBox<GMRItem>
    {
        /// <summary>
        /// Only asset and instance layers are kept; any other layer type is stored as null, which
        /// clears the list and adds no watcher. Assigning the current layer again does nothing. The
        /// old layer is unsubscribed before the field changes, and the new one is subscribed only
        /// after the selection has been synced from the room.
        /// </summary>
        public GMRLayer Layer { 
            get { return m_sourceLayer; } 
            set {
                if(value != m_sourceLayer) {
                    if(m_sourceLayer != null) {
                        m_sourceLayer.StopWatchingForChange(Layer_Changed);
                    }
                    m_sourceLayer = (value as GMRAssetLayer != null || value as GMRInstanceLayer != null)
                        ?  value
                        : null;
                    if(AssetLayer != null) {
                        this.SourceList = AssetLayer.assets;
                    } else if(InstanceLayer != null) {
                        // Instance layers hold a typed instance list, so a new List<GMRItem> is
                        // built from it; that list is a snapshot and is rebuilt in Layer_Changed,
                        // while an asset layer's assets list is used as it is.
                        this.SourceList = InstanceLayer.instances.OfType<GMRItem>().ToList();
                    } else {
                        this.SourceList = null;
                    }
                    if(m_sourceLayer != null) {
                        SetSelectedItemsFromRoom();
                        m_sourceLayer.StartWatchingForChange(Layer_Changed);
                    }
                }
            }
        }
        /// <summary>
        /// Both of these are null when no layer is set, and they are the tests that decide how
        /// SourceList, reordering and Layer_Changed treat the layer.
        /// </summary>
        GMRInstanceLayer InstanceLayer { get { return Layer as GMRInstanceLayer; } }
        GMRAssetLayer AssetLayer { get { return Layer as GMRAssetLayer; } }

        GMRLayer m_sourceLayer;

        RoomEditorModule RoomEditor;
        /// <summary>
        /// Passed to the undo manager as the context for the reorder action in OnReorder.
        /// </summary>
        IProvideIDE UndoContext { get { return RoomEditor; } }

        /// <summary>
        /// One list row; the list creates it in CreateItemGadget and then rebinds it to items
        /// through InitItemGadget, so any per-item state here has to be reset on each bind.
        /// </summary>
        class RoomItemGadget : Grid
        {
            public RoomItemGadget(RoomItemListBox _owner)
            {
                LayoutID = new LayoutID("RoomItemGadget");

                m_owner = _owner;

                // Five columns: two fixed 22 DPI-pixel columns, a proportional column given 92 and
                // 250 DPI pixels converted to screen units, a 4 DPI-pixel spacer and a remainder
                // column.
                this.GridColumnLayout = new []{
                    GridLayout.DpiPixels(22),
                    GridLayout.DpiPixels(22),
                    GridLayout.RemainderProportion(1, new[] { 92 * DPIPixelToScreenConversion, 250 * DPIPixelToScreenConversion }), 
                    GridLayout.DpiPixels(4),
                    GridLayout.RemainderProportion(1),
                };

                LayoutManager.AddLayout(this, LayoutManager.RetrieveLayoutID("Inspector_LayerItemContent"));
                m_exportCheck		= FindGadget<CheckBox>("export_check", true);
                m_icon				= FindGadget<CachedResourceImage>("icon", true);
                m_name1				= FindGadget<Label>("name1", true);
                m_name2				= FindGadget<Label>("name2", true);                
                m_ghostCustomisedIconCell = FindGadget("ghost_customised_icon_cell", true);

                // Uses the same kHeight that RowHeight converts for the list, so the gadget and
                // the row it sits in have the same height.
                Height = GUIMeasurement.DpiPixels(kHeight);

                // The icon asks for its path when it needs one; GetRoomItemIconPath reads m_item
                // rather than its argument, so the path follows whichever item the row is bound to
                // at that moment.
                m_icon.IconPathGetter = GetRoomItemIconPath;
                m_icon.ImageFlags = SolbeTec.Graphics.Scene.eImageStretchAndAlignment.CentrePreservingAspect;
                m_icon.Filter = RendererTextureFlags.Linear | RendererTextureFlags.Linear;

                // Pressing the checkbox on an unselected row selects that row and focuses it
                // first, so the loop over selected items in the update handler below includes this
                // item.
                m_exportCheck.OnMouseDown.DoEveryTime((_mx, _my, _buttons) =>
                {
                    if(!m_owner.IsItemSelected(m_item))
                    {
                        m_owner.SelectItem(m_item);
                        WindowManager.SetFocus(this, true);
                    }
                });
                // The new state is written to this row's item and to every selected item, so one
                // click sets ignore on a whole multi-selection. Rows are then redrawn, and the
                // room selection is rebuilt because UpdateRoomSelection leaves ignored items out
                // of the room.
                m_exportCheck.OnUpdated.DoEveryTime((_checked) =>
                {
                    m_item.ignore = _checked;

                    foreach(GMRItem selecteditem in m_owner.SelectedItems)
                    {
                        selecteditem.ignore = _checked;
                    }

                    m_owner.RequestUpdateGadgets();
                    m_owner.UpdateRoomSelection();
                });

                // With item "inst_a" referencing resource "obj_b", the tooltip reads "inst_a :
                // obj_b"; with no resource the null concatenates as empty text, giving "inst_a :
                // ".
                OnEnter.DoEveryTime((_x, _y, _buttons) =>
                {
                    // Only show tooltip if the text is truncated
                    if(m_name1.IsEllipsed || m_name2.IsEllipsed)
                    {
                        ResourceBase resource = m_item.GetReferencedResource();

                        ToolTipCaption = m_item.name + " : " + (resource != null ? resource.name : null);
                    }
                    else
                    {
                        ToolTipCaption = null;
                    }
                });
            }

            /// <summary>
            /// Called every time the row is bound to an item; a null item returns early and leaves
            /// the previous binding and captions in place.
            /// </summary>
            internal void InitItemGadget(GMRItem _item, bool _itemNewThisTime)
            {
                if(_item == null)
                {
                    return;
                }

                // Get a reference to the item, so the context menu knows about it
                m_item = _item;

                ResourceBase resource = _item.GetReferencedResource();

                // The icon needs to be told what we're wanting
                m_icon.DataSourceObj = _item;

                // AssetNameFirst decides which label shows the resource name. The label that shows
                // the resource name takes the resource's colour style and the other keeps the
                // default style; for example, with AssetNameFirst true, name1 shows the resource
                // name in its style and name2 shows the item name in "label_default_colour".
                if(m_owner.AssetNameFirst)
                {
                    m_name1.Caption = resource != null ? resource.name : null;
                    m_name2.Caption = _item.name;
                }
                else
                {
                    m_name1.Caption = _item.name;
                    m_name2.Caption = resource != null ? resource.name : null;
                }
                m_exportCheck.SetChecked(_item.ignore);

                // If this is a ghost, or a replacement, display information in the colour to indicate this.
                string colour_style = resource != null ? resource.ColourStyle() : null;
                // Falls back to the default style both when there is no resource and when the
                // resource returns no style.
                colour_style = colour_style ?? "label_default_colour";

                m_name1.StyleName = !m_owner.AssetNameFirst ? "label_default_colour" : colour_style;
                m_name2.StyleName =  m_owner.AssetNameFirst ? "label_default_colour" : colour_style;

                // The ghost icon is created once, the first time the row shows a ghost resource,
                // and destroyed when the reused row is rebound to an item that is not a ghost, so
                // it never carries over to the wrong item.
                if(resource?.IsGhost() ?? false)
                { 
                    if(m_ghostCustomisedIcon == null)
                    {
                        m_ghostCustomisedIcon = new Image() { StyleName = "ghost_customised_icon" };
                        m_ghostCustomisedIcon.HandleMouseEvents = false;

                        m_ghostCustomisedIcon.MarginRight = null;
                        m_ghostCustomisedIconCell.AddChildGadget(m_ghostCustomisedIcon);
                    }
                }
                else
                {
                    if(m_ghostCustomisedIcon != null)
                    {
                        m_ghostCustomisedIcon.Destroy();
                        m_ghostCustomisedIcon = null;
                    }
                }
            }

            /// <summary>
            /// Returns an empty path when the referenced resource is missing or has no icon. For an
            /// instance with a preview sprite, the icon is instead the composite image of one
            /// sprite frame, and an empty result from either source falls back to the default icon
            /// file.
            /// </summary>
            string GetRoomItemIconPath(object _item)
            {
                string fullPath = m_item.GetReferencedResource()?.GetResourceIcon();

                if(fullPath == null)
                {
                    return string.Empty;
                }

                //Handle the preview sprite specifically, we bodge a full path in to it
                var instance = m_item as GMRInstance;
                if(instance != null && instance.SpriteResource != null)
                {
                    //Make sure the frame will be valid in the next step!
                    int frameNum = (int)instance.imageIndex % instance.SpriteResource.frames.Count;
                    fullPath = instance.SpriteResource.frames[frameNum].GetFullCompositePath();
                }

                if(string.IsNullOrEmpty(fullPath))
                {
                    fullPath = "ResourceIcons/icon_default.png";
                }

                return fullPath;
            }

            /// <summary>
            /// Only the checkbox stops taking mouse input; the row itself still handles selection
            /// and double clicks.
            /// </summary>
            internal void SetEditable(bool _canEdit)
            {
                m_exportCheck.HandleMouseEvents = _canEdit;
            }

            /// <summary>
            /// Row height in DPI pixels, read both by the row gadget and by RowHeight.
            /// </summary>
            public static int kHeight = 22;

            CheckBox m_exportCheck;
            CachedResourceImage m_icon;
            Label m_name1;
            Label m_name2;
            SolbeTec.GUI.Gadgets.Image m_ghostCustomisedIcon;
            GUIBase m_ghostCustomisedIconCell;

            RoomItemListBox m_owner;
            GMRItem m_item;
        }

        /// <summary>
        /// Enables multi-select and drag reordering, registers keyboard shortcuts and keeps them
        /// for Destroy, subscribes to the room's selection changes and to the shared asset-name
        /// setting, and routes double clicks and context menus to this class.
        /// </summary>
        public RoomItemListBox(RoomEditorModule _roomEditor) : base(false)
        {
            RoomEditor = _roomEditor;

            AllowMultiSelect = true;
            AllowReorder = true;

            m_shortcuts = AddShortcuts();

            // If the module or its edit area is missing, no subscription is made, and only
            // list-side selection changes will be handled.
            RoomEditor?.RoomEditArea?.OnItemSelectionChange.DoEveryTime(OnRoomSelectionChange);

            OnSelectionChanged += OnListBoxSelectionChanged;
            OnItemDoubleClicked += (_item, _g, _pos) =>
            { 
                ShowItemProperties(_item);
            };

            GetContextMenu = GetItemContextMenu;

            // This static event is removed again in Destroy, so a destroyed list stops being asked
            // to redraw its rows.
            RoomEditorModule.OnShowAssetNamesFirstChanged.DoEveryTime(ShowAssetNamesFirstChange);
        }

        void ShowAssetNamesFirstChange(bool _showAssetNamesFirst)
        {
            RequestUpdateGadgets();
        }

        /// <summary>
        /// Undoes each subscription made in the constructor. Clearing Layer goes through its
        /// setter, which stops watching the current layer before the base class is destroyed.
        /// </summary>
        public override void Destroy()
        {
            RoomEditorModule.OnShowAssetNamesFirstChanged.Remove(ShowAssetNamesFirstChange);

            RemoveShortcuts(m_shortcuts);
            m_shortcuts = null;

            mContextMenu?.Destroy();

            RoomEditor?.RoomEditArea?.OnItemSelectionChange.Remove(OnRoomSelectionChange);

            Layer = null; 

            base.Destroy();
        }

        /// <summary>
        /// Backed by a static setting on RoomEditorModule, so changing it here changes it for every
        /// list that reads it.
        /// </summary>
        bool AssetNameFirst
        {
            get
            {
                return RoomEditorModule.ShowAssetNamesFirst;
            }
            set
            {
                RoomEditorModule.ShowAssetNamesFirst = value;
            }
        }

        /// <summary>
        /// The menu is rebuilt on each request, and the previous one is destroyed first. Item
        /// entries appear only when something is selected, and Rename is active only for a single
        /// selection. Paste is offered even for an empty selection and is enabled by whether the
        /// room can paste into this layer. The last entry is labelled with the opposite of the
        /// current name order and flips it.
        /// </summary>
        ContextMenu GetItemContextMenu(List<GMRItem> _selectedItems)
        {
            mContextMenu?.Destroy();
            mContextMenu = new ContextMenu();

            GMRItem item = _selectedItems.FirstOrDefault();

            if(item != null)
            {
                mContextMenu.AddLocalisedEntry("ResourceNode_OpenProperties", () => { ShowItemProperties(item); });
                mContextMenu.AddLocalisedEntry("RoomEditor_RenameInstance", string.Empty, "Rename", () => { ShowItemProperties(item, true); }).Active = _selectedItems.Count == 1;

                mContextMenu.AddLocalisedEntry("ContextMenu_Cut", string.Empty, "Cut", RoomEditor_Cut);
                mContextMenu.AddLocalisedEntry("ContextMenu_Copy", string.Empty, "Copy", RoomEditor_Copy);
            }

            mContextMenu.AddLocalisedEntry("ContextMenu_Paste", string.Empty, "Paste", RoomEditor_Paste).Active = RoomEditor_Room.IsPasteAvailable(m_sourceLayer);

            if(item != null)
            {
                mContextMenu.AddLocalisedEntry("ResourceNode_Delete", string.Empty, "Delete", () => { OnDelete(_selectedItems); });
                mContextMenu.AddLocalisedEntry("ResourceNode_Duplicate", string.Empty, "RoomEditor.Duplicate", () => { CMenu_DuplicateItems(_selectedItems); });
            }

            mContextMenu.AddSeparator();

            string toggleNameTypeKey = AssetNameFirst ? "RoomEditor_InstanceNameFirst" : "RoomEditor_AssetNameFirst";
            mContextMenu.AddLocalisedEntry(toggleNameTypeKey, () => { AssetNameFirst = !AssetNameFirst; });
            return mContextMenu;
        }

        /// <summary>
        /// Duplicates by copying the list's current selection and pasting it, which puts the copies
        /// after the last selected item, as RoomEditor_Paste works out.
        /// </summary>
        void CMenu_DuplicateItems(List<GMRItem> items)
        {
            RoomEditor_Copy();
            RoomEditor_Paste();
        }

        /// <summary>
        /// The sender is either a layer or an item. For the watched layer, "assets" and "instances"
        /// changes both rebuild SourceList from whichever list the layer type holds, and changes on
        /// any other layer are ignored. For an item, only property names ending in "name", "Id" or
        /// "iconPath", or "previewSprite" on an instance, redraw the rows.
        /// </summary>
        void Layer_Changed(object _sender, string _property)
        {
            GMRLayer tl = _sender as GMRLayer;
            if(tl != null)
            {
                if(tl == Layer)
                {
                    switch(_property)
                    {
                        case "assets":
                            {
                                if(AssetLayer != null)
                                {
                                    this.SourceList = AssetLayer.assets;
                                }
                                else if(InstanceLayer != null)
                                {
                                    this.SourceList = InstanceLayer.instances.Cast<GMRItem>().ToList();
                                }
                                break;
                            }
                        case "instances":
                            {
                                if(AssetLayer != null)
                                {
                                    this.SourceList = AssetLayer.assets;
                                }
                                else if(InstanceLayer != null)
                                {
                                    this.SourceList = InstanceLayer.instances.Cast<GMRItem>().ToList();
                                }
                                break;
                            }
                    }
                }
            }
            else
            {
                GMRItem item = _sender as GMRItem;
                if(item != null)
                {
                    // EndsWith here is case-sensitive, so "name" matches but "displayName" does
                    // not. Because && binds tighter than ||, the previewSprite test applies only
                    // to GMRInstance senders.
                    if(_property.EndsWith("name") || _property.EndsWith("Id") || _property.EndsWith("iconPath") || _sender is GMRInstance && _property == "previewSprite")
                    {
                        RequestUpdateGadgets();
                    }
                }
            }
        }

        /// <summary>
        /// Opens the item's properties window. When selectName is set, it searches the window for
        /// the text box bound to the item's name property, so the rename can start at once; nothing
        /// more happens if no window opens or no such box is found.
        /// </summary>
        void ShowItemProperties(GMRItem _item, bool selectName = false)
        {
            Window window = RoomEditor.RoomEditArea.OpenItemProperties(_item, true, true);

            if (selectName)
            {
                TextBox nameTextBox = null;

                window?.TraverseGadgets(_g => 
                {
                    if (_g is TextBox && _g.BindPropertyName == nameof(_item.name))
                    {
                        nameTextBox = (TextBox)_g;
                        // Returning false ends the traversal at the first matching text box.
                        return false;
                    }
                    return true;
                }, true);

                if(nameTextBox != null)
                {
                    WindowManager.SetFocus(nameTextBox, true);
                    nameTextBox.SelectAll();
                }
            }
        }

        /// <summary>
        /// The new list selection is the room's selected items that belong to this layer, plus the
        /// items already selected here that are marked ignore. Ignored items are never passed to
        /// the room in UpdateRoomSelection, so this keeps them selected in the list. The flag stops
        /// OnListBoxSelectionChanged from pushing this selection back to the room while it is being
        /// applied.
        /// </summary>
        void SetSelectedItemsFromRoom()
        {
            if(m_sourceLayer == null)
            {
                return;
            }

            m_bIgnoreSelectionChange = true;
            var itemsFromRoom = RoomEditor.RoomEditArea.GetSelectedItems().OfType<GMRItem>().Where(_item => _item.OwnerLayer == m_sourceLayer);
            var ignoredItems = SelectedItems.Where(_item => _item.ignore);
            var newlySelectedItems = itemsFromRoom.Concat(ignoredItems);

            SelectItems(newlySelectedItems);

            m_bIgnoreSelectionChange = false;
        }

        /// <summary>
        /// Skipped while this list is itself setting the selection, so a change that started here
        /// is not read back.
        /// </summary>
        void OnRoomSelectionChange(GMRoom _room, List<ResourceBase> selecteditems)
        {
            if(m_bIgnoreSelectionChange)
            {
                return;
            }

            SetSelectedItemsFromRoom();
        }

        void OnListBoxSelectionChanged(List<GMRItem> _selection)
        {
            if(m_bIgnoreSelectionChange)
            {
                return;
            }

            UpdateRoomSelection();
        }

        /// <summary>
        /// The room receives only items not marked ignore, while the inspector receives the whole
        /// selection; with A and an ignored B selected, the room selects A and the inspector shows
        /// both A and B.
        /// </summary>
        void UpdateRoomSelection()
        {
            List<GMRItem> selection = SelectedItems;

            var validSelection = selection.Where(_item => !_item.ignore);
            RoomEditor.RoomEditArea.SelectItems(validSelection, true);

            InspectorManager.InspectMultiple(selection);
        }

        protected override GUIBase CreateItemGadget()
        {
            return new RoomItemGadget(this);
        }
            
        protected override void InitItemGadget(GUIBase _gadget, GMRItem _item, bool _itemNewThisTime)
        {
            (_gadget as RoomItemGadget)?.InitItemGadget(_item, _itemNewThisTime);
        }

        /// <summary>
        /// Rounds up after DPI scaling, so 22 DPI pixels at a 1.25 conversion gives 27.5, which
        /// becomes 28.
        /// </summary>
        protected override int RowHeight()
        { 
            return (int)System.Math.Ceiling(RoomItemGadget.kHeight * DPIPixelToScreenConversion);
        }

        /// <summary>
        /// The new order replaces the layer's list wholesale inside one undoable action. For an
        /// instance layer, OfType keeps only GMRInstance entries from the new order.
        /// </summary>
        protected override void OnReorder(IList<GMRItem> _newOrder)
        {
            UndoManager.DoUndoableAction("Re-order layer assets", Layer, () =>
            {
                if(InstanceLayer != null)
                {
                    var instances = _newOrder.OfType<GMRInstance>();
                    InstanceLayer.instances = new ResourceList<GMRInstance>(instances);
                }
                else if(AssetLayer != null)
                {
                    AssetLayer.assets = new ResourceList<GMRItem>(_newOrder);
                }
            }, 
            UndoContext
            );
        }

        /// <summary>
        /// Deletion goes through the room edit area, and its result is returned to the base list.
        /// </summary>
        protected override bool OnDelete(IList<GMRItem> _deleteList)
        {
            return RoomEditor.RoomEditArea.DeleteRoomItems(_deleteList.ToList());
        }

        /// <summary>
        /// An empty or null search term returns the items unfiltered. Otherwise an item is kept
        /// when its own name or its referenced resource's name contains the term, ignoring case, so
        /// "play" matches a resource named "obj_Player".
        /// </summary>
        protected override IEnumerable<GMRItem> SortFilterItems(IEnumerable<GMRItem> _in)
        {
            if(string.IsNullOrEmpty(m_searchTerm))
            {
                return _in;
            }

            return _in.Where(x =>
            {
                return x.name.Contains(m_searchTerm, StringComparison.OrdinalIgnoreCase)
                    || (x.GetReferencedResource()?.name?.Contains(m_searchTerm, StringComparison.OrdinalIgnoreCase) ?? false);
            }
            );
        }

        /// <summary>
        /// Setting a different term requests a refresh of the list; setting the same term again
        /// does nothing.
        /// </summary>
        public string SearchTerm
        {
            get
            {
                return m_searchTerm;
            }

            set
            {
                if(value != m_searchTerm)
                {
                    m_searchTerm = value;
                    RequestRefresh();
                }
            }
        }
        string m_searchTerm;

        ContextMenu mContextMenu;

        /// <summary>
        /// True only while SetSelectedItemsFromRoom applies a selection, so both selection handlers
        /// ignore the changes it causes.
        /// </summary>
        bool m_bIgnoreSelectionChange = false;

        #region Shortcuts

        /// <summary>
        /// Seven shortcuts are requested. RegisterShortcut returns null for one it cannot register,
        /// and those nulls are dropped so the array holds only registered shortcuts for
        /// RemoveShortcuts to undo later.
        /// </summary>
        private Shortcut[] AddShortcuts()
        {
            var shortcuts = new List<Shortcut>()
            {
                RegisterShortcut("Cut", RoomEditor_Cut),
                RegisterShortcut("Copy", RoomEditor_Copy),
                RegisterShortcut("Paste", RoomEditor_Paste),
                RegisterShortcut("Delete", Shortcut_Delete),
                RegisterShortcut("RoomEditor.Duplicate", Shortcut_Duplicate),
                RegisterShortcut("Select All", Shortcut_SelectAll),
                RegisterShortcut("Rename", Shortcut_Rename),
            };

            shortcuts.RemoveAll(shortcut => shortcut == null);
            return shortcuts.ToArray();
        }

        /// <summary>
        /// A null array is accepted because Destroy clears m_shortcuts. A shortcut that fails to
        /// unregister is logged, and the loop goes on to the rest.
        /// </summary>
        private void RemoveShortcuts(Shortcut[] shortcuts)
        {
            if(shortcuts == null)
            {
                return;
            }

            foreach(Shortcut shortcut in shortcuts)
            {
                if(!KeyboardShortcutManager.UnregisterShortcut(shortcut))
                {
                    Log.WriteLine(eLog.Critical, "Error removing shortcut from RoomItemListBox");
                }
            }
        }

        /// <summary>
        /// Runs the action through the module only when the current layer belongs to a GMRoom; with
        /// no layer or another owner type, it does nothing.
        /// </summary>
        private void DoRoomEditorAction(Action<RoomEditorModule> action)
        {
            if(Layer?.OwnerRoom is GMRoom gmRoom)
            {
                RoomEditorModule.ExecuteShortcutCmd(gmRoom, action);
            }
        } 
        #endregion

        #region Cut/Copy/Paste

        private void RoomEditor_Cut()
        {
            RoomEditor.RoomEditArea.CutRoomItems(SelectedItems);
        }

        private void RoomEditor_Copy()
        {
            RoomEditor.RoomEditArea.CopyRoomItems(SelectedItems, true);
        }

        /// <summary>
        /// Pastes into the current layer right after the last entry of SelectedItems; if that entry
        /// sits at index 2 of SourceList, the paste index is 3. With nothing selected, or the item
        /// not found in SourceList, -1 is passed to PasteSelection unchanged.
        /// </summary>
        private void RoomEditor_Paste()
        {
            if(m_sourceLayer != null)
            {
                // If the user has asked to paste, find the last selected item, and paste after it
                int pasteIndex = -1;
                if(SelectedItems?.LastOrDefault() is GMRItem lastSelected)
                {
                    pasteIndex = SourceList.IndexOf(lastSelected);
                    if(pasteIndex != -1)
                    {
                        ++pasteIndex;
                    }
                }

                RoomEditor.RoomEditArea.PasteSelection(m_sourceLayer, pasteIndex);
            }
        }

        #endregion

        #region Shortcut Handlers

        /// <summary>
        /// Does nothing when the selection is empty, so OnDelete is only called with at least one
        /// item.
        /// </summary>
        void Shortcut_Delete()
        {
            List<GMRItem> selection = SelectedItems;
            if(selection.Any())
            {
                OnDelete(selection);
            }
        }

        void Shortcut_SelectAll()
        {
            SelectAll();
        }

        void Shortcut_Duplicate()
        {
            CMenu_DuplicateItems(SelectedItems);
        }

        /// <summary>
        /// Only the first selected item is renamed, through its properties window with the name
        /// field focused and its text selected.
        /// </summary>
        void Shortcut_Rename()
        {
            GMRItem item = SelectedItems.FirstOrDefault();

            if(item != null)
            {
                ShowItemProperties(item, true);
            }
        }

        #endregion

        void OnItemDoubleClick(GMRItem _item, GUIBase _g, point _pos)
        { 
            ShowItemProperties(_item);
        }

        #region Private Methods

        /// <summary>
        /// Returns null and logs an error when no action is given. Otherwise the shortcut is tied
        /// to this gadget and the room editor module, registered at once, and returned so it can be
        /// unregistered later.
        /// </summary>
        private Shortcut RegisterShortcut(string hotkeyName, Action action)
        {
            if(action == null)
            {
                Log.WriteLine(eLog.Critical, $"Error registering shortcut '{hotkeyName}' in {"RoomItemListBox"} - Action is required");
                return null;
            }

            Shortcut shortcut = new GadgetShortcut(hotkeyName, action, this, RoomEditor);
            KeyboardShortcutManager.RegisterShortcut(shortcut);
            return shortcut;
        }

        #endregion

        /// <summary>
        /// Filled in the constructor and set to null in Destroy once the shortcuts are
        /// unregistered.
        /// </summary>
        Shortcut[] m_shortcuts;
    }
}
