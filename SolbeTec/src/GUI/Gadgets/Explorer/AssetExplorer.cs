/*
 * Shows a popup window that browses assets in two linked views: a tree of folders on one side and
 * a list of items on the other, plus an optional title bar that shows how many items the filter
 * leaves. Init loads the layout, wires the tree, list and search box together and registers the
 * zoom commands and cleanup handlers. Picking a folder in the tree sets the list's item set, and
 * moving through the list re-selects the matching tree node through m_treeNodeMap. Picking a plain
 * item raises OnItemSelected and deactivates the popup, or opens a delete context menu on right
 * click when a resource callback was given. Item size, tree split and window size are kept in
 * static fields, so the next explorer opens as the last one was left.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.Core;
using SolbeTec.Graphics;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using SolbeTec.Plugins;


namespace SolbeTec.GUI.Gadgets.Explorer
{
    /// <summary>
    /// The window closes itself through ProcessFocus when focus moves elsewhere. It is destroyed on
    /// close, so each opening builds a new instance, and only the static m_persistent fields carry
    /// over between instances.
    /// </summary>
    public class AssetExplorer : PopupWindow
    {
        // delegates
        public delegate void ItemSelected(ListViewItem _item);
        public delegate void ItemSetChanged(IList<ListViewItem> _items);

        // make persistent between instances
        private static uint m_persistentItemSize;
        /// <summary>
        /// A value of -1 means no split has been recorded yet. Init seeds it from the grid's first
        /// column, deactivation updates it, and ActivateAt applies it only when it is not -1.
        /// </summary>
        private static float m_persistentTreeSplit = -1;
        /// <summary>
        /// Null until the first Init stores the window's starting size. ActivateAt uses it as the
        /// size whenever the caller passes no size.
        /// </summary>
        private static GUIMeasurementPoint m_persistentSize = null;

        // main
        private Grid m_mainGrid;  // main grid housing other things (splits etc.)
        /// <summary>
        /// Created in code and placed into the layout's "treeview_cell", while the list view comes
        /// from the layout itself.
        /// </summary>
        private AssetExpTree m_treeView;
        private ListView m_listView;
        private AssetExplorerChrome m_chrome;
        private ContextMenu m_itemContextMenu;
        private Grid m_container;
        private long m_zoomInCommand;
        private long m_zoomOutCommand;

        private ConfirmDialog m_confirmDialog;

        // When the user does a right click on an item, we show a context menu. This stores the item so that it can be accessed when the user clicks on a context menu item
        private ListViewItem m_contextMenuItem;

        // Is the window in the process of closing?
        private bool m_bDestroying = false;
        /// <summary>
        /// Should we perform context menu action on right click for the resource?
        /// If yes, also set context menu in ShowResourceContextMenu
        /// </summary>
        private bool RightClickContext { get { return ( ShowResourceContextMenu != null ); } }

        private Func<ResourceBase, bool> ShowResourceContextMenu
        {
            get;
            set;
        }

        private bool HasTreeView { get {  return true; } }
        private bool HasListView { get { return true; } }

        private SystemWeakEventRegistration<PostInputEvent> m_registration_ProcessFocus;

        #region ActivateOffset
        [CSS("pos_offset_y", "the y-offset to apply when activating the explorer window", eCSSMode.Style)]
        public int ActivateOffsetY
        {
            get;
            set;
        }
        [CSS("pos_offset_x", "the x-offset to apply when activating the explorer window", eCSSMode.Style)]
        public int ActivateOffsetX
        {
            get;
            set;
        }
        #endregion

        #region Chrome Passthrough
        [CSS("localise_arguments", "an array of string parameters to be formatted into the localisation string", eCSSMode.Style)]
        public string[] LocalisationArguments
        {
            get { return m_chrome.LocalisationArguments; }
            set { m_chrome.LocalisationArguments = value; }
        }

        public string FilterIconStyle
        {
            get { return m_chrome?.FilterIconStyle; }
            set
            {
                if ( m_chrome != null )
                {
                    m_chrome.FilterIconStyle = value;
                }
            }
        }

        public bool FilterLabelVisible
        {
            get { return m_chrome?.FilterLabelVisible ?? false; }
            set
            {
                if ( m_chrome != null )
                {
                    m_chrome.FilterLabelVisible = value;
                }
            }
        }

        public string FilterLabelCaption
        {
            get { return m_chrome?.FilterLabelCaption; }
            set
            {
                if ( m_chrome != null )
                {
                    m_chrome.FilterLabelCaption = value;
                }
            }
        }

        public int FilterLabelTotalCount
        {
            get { return m_chrome?.FilterLabelTotalCount ?? 0; }
            set
            {
                if ( m_chrome != null )
                {
                    m_chrome.FilterLabelTotalCount = value;
                }
            }
        }

        public int FilterLabelFilteredCount
        {
            get { return m_chrome?.FilterLabelFilteredCount ?? 0; }
            set
            {
                if ( m_chrome != null )
                {
                    m_chrome.FilterLabelFilteredCount = value;
                }
            }
        }
        #endregion

        /// <summary>
        /// Maps each list view item to the tree node built for it. WindowStateChanged fills it, and
        /// ListViewItemsChanged uses it to find the tree node for the list's current parent item.
        /// </summary>
        private IDictionary<ListViewItem, AssetTreeNode> m_treeNodeMap = new Dictionary<ListViewItem, AssetTreeNode>();

        // event handling
        public WeakEventStruct<ItemSelected> OnItemSelected = new WeakEventStruct<ItemSelected>();
        public WeakEventStruct<ItemSetChanged> OnItemSetChanged = new WeakEventStruct<ItemSetChanged>();

        /// <summary>
        /// The context menu exists only when a resource callback is given. RightClickContext checks
        /// the same callback, so every path that opens the menu has a menu to open.
        /// </summary>
        public AssetExplorer(IProvideIDE _owner, string _localisedTitle, string[] _locArgs = null, Func<ResourceBase, bool> _showContextMenu = null)
        {
            if ( _showContextMenu != null )
            {
                m_itemContextMenu = new ContextMenu();
                m_itemContextMenu.AddLocalisedEntry("Button_Delete", Menu_ItemDelete);
                ShowResourceContextMenu = _showContextMenu;
            }

            Init(_localisedTitle, _locArgs, _owner);
        }

        /// <summary>
        /// The setter stops watching the old project's "iconPath" before watching the new one. It
        /// returns early when the value is unchanged, so the handler is never subscribed twice.
        /// Destroy sets this to null to remove the subscription.
        /// </summary>
        private GMProject Project
        {
            get { return mProject; }
            set
            {
                if ( value == mProject )
                {
                    return;
                }

                if ( mProject != null )
                {
                    mProject.StopWatchingForChange(Project_IconPathChanged, "iconPath");
                }

                mProject = value;

                if ( mProject != null )
                {
                    mProject.StartWatchingForChange(Project_IconPathChanged, "iconPath");
                }
            }
        }
        private GMProject mProject;

        /// <summary>
        /// A change to the project's icon path only marks the list view to be drawn again, so items
        /// pick up the new icons on the next render.
        /// </summary>
        private void Project_IconPathChanged(object _sender, string _property)
        {
            if ( m_listView != null )
            {
                m_listView.RequireRender = true;
            }
        }

        /// <summary>
        /// The layout must be added first, because every FindGadget call below searches the gadgets
        /// it creates. The chrome and the search box are optional and are only hooked up when their
        /// cells exist in the layout.
        /// </summary>
        private void Init(string _localisedTitle, string[] _locArgs, IProvideIDE _owner)
        {
            Type = "listview_explorer";
            StyleName = "listviewexplorer";
            Owner = _owner;
            DestroyOnClose = true;
            LayoutManager.AddLayout(this, LayoutManager.RetrieveLayoutID("AssetExplorer"));

            GUIBase cellT = FindGadget("treeview_cell", true);
            m_treeView = new AssetExpTree();
            m_treeView.StyleName = "assetexp_tree";
            cellT.AddChildGadget(m_treeView);

            m_listView = FindGadget<ListView>("listview", true);
            m_listView.CaptionAsTooltip = true;

            m_container = FindGadget<Grid>("grid", true);
            if (m_container != null)
            {
                m_mainGrid = m_container.FindGadget<Grid>("main_grid", true);

                // The chrome title bar is created only when the layout has a "cell_chrome" gadget.
                // This is why the Filter passthrough properties check m_chrome for null.
                if (m_container.FindGadget("cell_chrome", true) != null)
                {
                    m_chrome = new AssetExplorerChrome(this, _localisedTitle, _locArgs, "AssetExplorer_FilterCaptionGeneric");
                    m_container.AddChildGadget(m_chrome, 0, 0);
                }

                // find search box and tell the list view
                TextBox searchbox = m_container.FindGadget<TextBox>("search_box", true);
                if (searchbox != null)
                {
                    m_listView.SearchBox = searchbox;
                }
            }

            // Both HasListView and HasTreeView always return true, so these handlers are always
            // registered.
            if ( HasListView )
            {
                m_listView.OnSelectedSingle.DoEveryTime(OnSelectionChanged);
                m_listView.OnItemSetChanged.DoEveryTime(ListViewItemsChanged);
            }

            if ( HasTreeView )
            {
                // Only the first selected node is passed on. An empty selection, such as after
                // ClearSelectedNodes, does nothing.
                m_treeView.OnSelectionChanged.DoEveryTime(_selected =>
                {
                    AssetTreeNode first = _selected.FirstOrDefault();
                    if ( first != null )
                    {
                        TreeViewSelectedNode(first);
                    }
                });

                // wire up text search changed to clear tree selections
                m_listView.OnSearchTextChanged.DoEveryTime((_searchText) =>
                {
                    // Typing a search term clears the tree selection, so the list shows search
                    // results instead of one folder's contents. The term is passed to the tree in
                    // every case, including when it is empty.
                    if ( !string.IsNullOrEmpty(_searchText) )
                    {
                        m_treeView.ClearSelectedNodes();
                    }
                    m_treeView.SearchFilterText = _searchText;
                });
            }

            // if we have a persistent item size set, use it
            if ( m_persistentItemSize == 0 && HasListView )
            {
                // A persisted size of 0 means no explorer has stored one yet, so the list view's
                // current size becomes the starting value.
                m_persistentItemSize = m_listView.ItemSize;
            }
            // Seeds the persisted split from the layout's first column on the first run, while it
            // still holds the -1 sentinel.
            if ( m_persistentTreeSplit == -1f && m_mainGrid != null )
            {
                // Seeds the split from the first column's layout value, as stored on deactivation.
                m_persistentTreeSplit = m_mainGrid.GridColumnLayout[0].value;
            }

            if ( m_persistentSize == null )
            {
                m_persistentSize = new GUIMeasurementPoint(Width, Height);
            }

            // Activation and deactivation go through WindowStateChanged. Deactivation is where the
            // sizes and split are saved for the next explorer.
            OnActiveStateChange.DoEveryTime(WindowStateChanged);

            #region Register Default Commands
            // Checks for Ctrl + MouseWheel
            OnMouseWheel.DoEveryTime(OnMouseWheelEvent);
            // The returned command ids are kept so the OnDestroyed handler below can remove
            // exactly these commands.
            m_zoomInCommand = Command.add(ZoomIn, "asset_explorer_zoom_in", "", "zoom in");
            m_zoomOutCommand = Command.add(ZoomOut, "asset_explorer_zoom_out", "", "zoom out");

            // Runs once on destruction and undoes the registrations made here, so the removed
            // commands no longer call into a dead window.
            OnDestroyed.DoOnce(_gadget =>
            {
                Command.remove(m_zoomInCommand);
                Command.remove(m_zoomOutCommand);
                OnMouseWheel.Remove(OnMouseWheelEvent);
                OnActiveStateChange.Remove(WindowStateChanged);
            });
            #endregion

            // Closing on focus loss is handled by ProcessFocus instead, which runs after every
            // input pass. It can then ignore the explorer's own context menu, confirm dialog and
            // child windows.
            CloseOnFocusLost = false;
            m_registration_ProcessFocus = WindowManager.OnPostInput.DoEveryTime(ProcessFocus);

            // Assigning through the property starts watching the current project's icon path.
            Project = ProjectInfo.Current;
        }

        /// <summary>
        /// Runs after each input pass and destroys the explorer when another window becomes active.
        /// </summary>
        private void ProcessFocus()
        {
            GUIBase w = IDE.WindowManager.ActiveWindow;
            if ( w != null )
            {
                // The explorer stays open while the active window is the explorer itself, its item
                // context menu, its confirm dialog, or any window whose FocusParent is the
                // explorer.
                if ( w != this && w != m_itemContextMenu && w != m_confirmDialog && w.FocusParent != this )
                {
                    // When TestCanClose is set, it can veto the close. Without it, losing focus
                    // always destroys the window.
                    if ( TestCanClose == null || TestCanClose() )
                    {
                        // lost focus, so close window
                        Destroy();
                    }
                }
            }
        }

        /// <summary>
        /// Handles the context menu's Delete entry. It acts on the item stored by
        /// ShowItemContextMenu and does nothing if that item has no ResourceBase tag.
        /// </summary>
        private void Menu_ItemDelete()
        {
            ResourceBase selectedRes = m_contextMenuItem?.Tag as ResourceBase;
            if ( selectedRes == null )
            {
                return;
            }

            // Any earlier confirm dialog is destroyed first, so only one is open at a time.
            m_confirmDialog?.Destroy();

            // The callback given to DeleteResource destroys the explorer, unless it has already
            // been destroyed.
            m_confirmDialog = ResourcesHelper.DeleteResource(selectedRes, () =>
            {
                if ( !Destroyed )
                {
                    Destroy();
                }
            });

            // The dialog's FocusParent is set to the explorer, so ProcessFocus does not close the
            // explorer while the dialog has focus.
            if ( m_confirmDialog != null )
            {
                m_confirmDialog.FocusParent = this;
                IDE.WindowManager.AddWindow(m_confirmDialog, false);
                IDE.WindowManager.SetFocus(m_confirmDialog);

                // The identity check means a dialog that was replaced by a newer one cannot clear
                // the newer reference when it is destroyed. Focus returns to the explorer only if
                // it is still alive.
                m_confirmDialog.OnDestroyed.DoEveryTime(_g =>
                {
                    if ( _g == m_confirmDialog )
                    {
                        m_confirmDialog = null;
                        if ( !Destroyed )
                        {
                            IDE.WindowManager.SetFocus(this);
                        }
                    }
                });
            }
        }

        private void WindowStateChanged(bool _state)
        {
            if ( _state )
            {
                // focus the search box
                if ( HasListView )
                {
                    // Focusing the search box waits until after the next layout pass, and is
                    // skipped if the window was destroyed in the meantime.
                    WindowManager.OnPostLayout.DoOnce(() =>
                    {
                        if ( !Destroyed )
                        {
                            m_listView.SetFocusToSearch();
                        }
                    });
                }
                // The tree is built from the list's root items only while it has no SourceList.
                // ClearItems resets SourceList to null, so the next activation builds the tree
                // again.
                if ( HasTreeView && m_treeView.SourceList == null )
                {
                    // map tree nodes to list view items
                    m_treeNodeMap = m_treeView.BuildNodesFromListView(m_listView.RootItems);
                }
            }
            else
            {
                // store last item size for next time
                if ( HasListView )
                {
                    // On deactivation the item size, the tree split and the window size are saved
                    // into the static fields, for the next explorer's Init and ActivateAt.
                    m_persistentItemSize = m_listView.ItemSize;
                }
                if ( m_mainGrid != null )
                {
                    m_persistentTreeSplit = m_mainGrid.GridColumnLayout[0].value;
                }

                // persist the final size
                m_persistentSize = new GUIMeasurementPoint(Width, Height);
            }
        }

        // Mouse wheel resize the item size.
        private bool OnMouseWheelEvent(float _wheelDelta, float _wheelValue, float _wheelDeltaX, float _wheelValueX, eMouseButtons _buttons)
        {
            // The wheel changes the item size when the modifier flag is set, or when the
            // CtrlMouseWheelZoom preference is off, in which case any wheel movement zooms.
            // Returning true means the wheel event was consumed.
            if ( HasListView )
            {
                if ( _buttons.HasFlag(eMouseButtons.Keyboard_Modifier) || !Desktop.Preferences.CtrlMouseWheelZoom )
                {
                    uint itemSize = m_listView.ItemSize;
                    // For example, ItemSize 64 with a wheel delta of +1 gives 65, which is then
                    // clamped to the range from MinSize to MaxSize. The sum is a float, so a
                    // negative result is clamped to MinSize before the cast back to uint.
                    m_listView.ItemSize = (uint)MathHelper.Clamp(itemSize + _wheelDelta, m_listView.MinSize, m_listView.MaxSize);
                    return true;
                }
            }
            return false;
        }

        public void ZoomIn()
        {
            // The modifier flag is passed so the command zooms even when the Ctrl-wheel preference
            // is on and no key is held.
            OnMouseWheelEvent(1, 0, 0, 0, eMouseButtons.Keyboard_Modifier);
        }

        public void ZoomOut()
        {
            OnMouseWheelEvent(-1, 0, 0, 0, eMouseButtons.Keyboard_Modifier);
        }

        // only TreeView should be able to call this
        private void TreeViewSelectedNode(AssetTreeNode _node)
        {
            // A folder node expands and puts its item into the list, while a leaf node behaves
            // like a click on its list view item.
            if ( _node == null )
            {
                return;
            }

            ListViewItem item = _node.ListViewItem;

            if ( _node.IsFolder )
            {
                m_treeView.ExpandNode(_node);
                if ( m_listView != null )
                {
                    m_listView.SetItemSet(item);
                }
            }
            else
            {
                // The item's own OnSelected event fires before the explorer decides between the
                // context menu and a normal selection.
                item.OnSelected.Throw();

                // if we have a right click, show the context menu
                if ( WindowManager.MouseButtons.HasFlag(eMouseButtons.Right) && RightClickContext )
                {
                    // With the right mouse button held and a resource callback set, the node opens
                    // the context menu instead of selecting.
                    ShowItemContextMenu(item);
                }
                else
                {
                    // default
                    OnSelectionChanged(item);
                }
            }
        }

        /// <summary>
        /// Group items are ignored. The item is stored for Menu_ItemDelete before the callback
        /// runs, and the menu opens only when the callback returns true for the item's resource.
        /// </summary>
        private void ShowItemContextMenu(ListViewItem _item)
        {
            if ( _item == null || _item.IsGroup )
            {
                return;
            }

            m_contextMenuItem = _item;

            ResourceBase resBase = _item.Tag as ResourceBase;

            if ( resBase != null )
            {
                if ( ShowResourceContextMenu?.Invoke(resBase) == true )
                {
                    m_itemContextMenu.ActivateMenuAtMousePos(this);
                }
            }
        }

        /// <summary>
        /// Keeps the tree in step with the list view when the list shows a different set of items.
        /// Listeners get the new items first, and then the tree selection is changed to match.
        /// </summary>
        private void ListViewItemsChanged(ListViewItem _parent, IList<ListViewItem> _items)
        {
            if ( OnItemSetChanged.HasListeners )
            {
                OnItemSetChanged.Throw(_items);
            }

            if ( !HasTreeView )
            {
                return;
            }

            AssetTreeNode lastNode = m_treeView.SelectedNode;
            // A null parent means the list is at its root. The current node is collapsed and the
            // tree selection is cleared.
            if ( _parent == null )
            {
                // if on the current node, collapse first
                if ( lastNode != null )
                {
                    m_treeView.CollapseNode(lastNode);
                }

                // no parent = no tree node selected
                m_treeView.ClearSelectedNodes();
            }
            else
            {
                // select the node corresponding to the list view item
                AssetTreeNode node;
                if ( m_treeNodeMap != null && m_treeNodeMap.TryGetValue(_parent, out node) && node != null )
                {
                    // if I am closing the node I was on, close it
                    if ( lastNode?.ParentNode == node )
                    {
                        // Moving up from a child folder to its parent collapses the child node
                        // that was selected before the parent node is selected.
                        m_treeView.CollapseNode(lastNode);
                    }

                    // Items with no entry in the map, or mapped to null, leave the tree selection
                    // unchanged.
                    m_treeView.SelectNode(node, false);
                }
            }
        }

        /// <summary>
        /// Group items never count as a selection. A right-clicked item with a resource callback
        /// opens the menu instead.
        /// </summary>
        private void OnSelectionChanged(ListViewItem _item)
        {
            if ( _item == null || _item.IsGroup )
            {
                return;
            }

            if ( RightClickContext && _item.SysFlags.HasFlag(eSystemFlags.Mouse_Right) )
            {
                // context menu instead of selection change
                ShowItemContextMenu(_item);
            }
            else
            {
                if ( OnItemSelected.HasListeners )
                {
                    OnItemSelected.Throw(_item);
                }
                // Closing the popup waits until after the current input pass, so the selection
                // finishes being handled first.
                WindowManager.OnPostInput.DoOnce(DeactivatePopup);
            }
        }

        /// <summary>
        /// The extra gadget goes into the container grid's cell (1, 0), below the chrome in cell
        /// (0, 0). This assumes the layout provided the "grid" container.
        /// </summary>
        public void SetExtraGUI(GUIBase _guibase)
        {
            m_container.AddChildGadget(_guibase, 1, 0);
        }

        public void ClearItems()
        {
            if ( HasListView )
            {
                m_listView.ClearItems();
            }

            if ( HasTreeView )
            {
                // Clearing SourceList makes the next activation build the tree again from the
                // list's root items.
                m_treeView.SourceList = null;
            }
        }

        /// <summary>
        /// Moves the requested position by the style offsets, restores the persisted split and item
        /// size, then activates with the persisted size when the caller gives none.
        /// </summary>
        public override void ActivateAt(point _location, point _size, bool _takefocus = true, bool _favourLeft = false, int _desktop = -1, bool _favourAbove = false)
        {
            // activation offset
            if ( WindowManager.Width < Width.ToPixels(this) + _location.x + ActivateOffsetX )
            {
                // If shifting right would push the window past the screen edge, it shifts left
                // instead. For example, with a screen width of 1920, a window width of 400, x at
                // 1600 and an offset of 20, the total is 2020, which is over 1920, so x becomes
                // 1580.
                _location.x -= ActivateOffsetX;
            }
            else
            {
                _location.x += ActivateOffsetX;
            }
            if ( WindowManager.Height > Height.ToPixels(this) + _location.y + ActivateOffsetY )
            {
                _location.y -= ActivateOffsetY;
            }
            else
            {
                _location.y += ActivateOffsetY;
            }

            // Update the split
            if ( m_persistentTreeSplit != -1f && m_mainGrid != null )
            {
                // The tree column gets the saved split as a percentage, and the list column takes
                // the remaining space.
                m_mainGrid.GridColumnLayout[0] = new GridLayout(m_persistentTreeSplit, eGridLayoutMode.Percentage);
                m_mainGrid.GridColumnLayout[1] = new GridLayout(1, eGridLayoutMode.RemainderProportion);
            }

            if ( HasListView )
            {
                // The persisted item size is applied before base activation, so the first layout
                // already uses it.
                m_listView.ItemSize = m_persistentItemSize;
            }
            base.ActivateAt(_location, _size ?? m_persistentSize.ToPoint(0, 0, this), _takefocus, _favourLeft, _desktop, false);
        }

        public override void Destroy()
        {
            m_registration_ProcessFocus?.Remove();
            m_itemContextMenu?.Destroy();
            // This flag must be set before base.Destroy, so RemoveGadget calls made during
            // teardown go to the window itself rather than the list view.
            m_bDestroying = true;
            // Setting the project to null stops watching the project's icon path.
            Project = null;
            base.Destroy();
        }

        /// <summary>
        /// Favour the listview as the container for the children.
        /// </summary>
        /// <param name="_gadget">_gadget.</param>
        /// <param name="_index">_index.</param>
        public override void AddChildGadget(GUIBase _gadget, int _index = -1)
        {
            // Children added through this path go into the list view, never into the window
            // itself.
            if (HasListView)
            {
                m_listView.AddChildGadget(_gadget, _index);
            }
        }

        /// <summary>
        /// Favour the listview for gadget removals.
        /// If the explicit list was empty, still give it a chance
        /// </summary>
        /// <returns><c>true</c>, if gadget was removed, <c>false</c> otherwise.</returns>
        /// <param name="_gadget">_gadget.</param>
        public override bool RemoveGadget(GUIBase _gadget)
        {
            // During destruction, gadgets are removed from the window's own children, bypassing
            // the list view.
            if (m_bDestroying == true)
            {
                // On destroying, always remove from this list as the ListView will not have halted deletion
                return base.RemoveGadget(_gadget);
            }
            if (HasListView)
            {
                return m_listView.RemoveGadget(_gadget);
            }
            return base.RemoveGadget(_gadget);
        }

        /// <summary>
        /// Passes the child gadget on to the indexed overload.
        /// </summary>
        /// <param name="_gadget"></param>
        /// <param name="_window_panel"></param>
        public override void AddChildGadget(GUIBase _gadget, bool _window_panel = true)
        {
            // Sends the gadget to the list view, and ignores the _window_panel flag.
            AddChildGadget(_gadget, -1);
        }

        /// <summary>
        /// Layout children go through base.AddChildGadget, so they land in the window itself
        /// instead of being redirected into the list view by the overrides above.
        /// </summary>
        public override void AddLayout(XmlElement _node, LayoutInstanceID _layout)
        {
            LayoutManager.BasicAddLayout(this, _node, _layout);

            // get children
            LayoutManager.AddGadgets(this, _node, _layout, delegate (GUIBase _base)
            {
                base.AddChildGadget(_base, true);
            });
        }

        public override XmlElement Save(XmlElement _parentNode, XmlDocument _document)
        {
            // to avoid saving this redundant element again, save contents into here
            XmlElement thisNode = LayoutManager.SaveGadget(this, _parentNode, _document);
            // The children are saved under _parentNode rather than under thisNode.
            LayoutManager.SaveContents(this, _parentNode, _document, ChildGadgets);
            return thisNode;
        }
    }
}
