/*
 * Shows a two-tab window over the project's rooms, one tab holding a room-order tree and the other
 * a room-inheritance tree, with a search bar and arrange buttons above them. ShowWindow builds the
 * window, and Init wires every button and text event to the currently active tree. Both tabs share
 * one main panel, which SwitchTab moves into the selected tab; it also swaps in the matching tree
 * and resets the search. A typed term goes through UpdateSearch and UpdateSearchIndex, which store
 * the matches, the position and the current key in shared fields. SearchNextPrev then steps
 * through those stored matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;

using SolbeTec.Graphics;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.AssetBrowser.Gadgets
{
    /// <summary>
    /// Instances are meant to be built through ShowWindow, which runs Init to create and register
    /// the window.
    /// </summary>
    internal class RoomManagerWindow
    {
        private AssetBrowserModule m_assetBrowser = null;
        private Window m_window = null;
        private FastAssetTree m_roomOrderTree = null;
        private FastAssetTree m_roomInheritanceTree = null;
        /// <summary>
        /// Always one of the two trees once SwitchTab has run; the arrange buttons and all
        /// searching act on it.
        /// </summary>
        private FastAssetTree m_activeTree = null;
        private TabControl m_tabControl = null;
        /// <summary>
        /// A single panel holding the search bar, tree cell and arrange cell, reparented into
        /// whichever tab is selected.
        /// </summary>
        private Grid m_mainPanel = null;
        private TabItem m_roomOrderTab = null;
        private TabItem m_roomInTab = null;
        private GUIBase m_treeContainer = null;
        private GUIBase m_arrangeContainer = null;
        private GUIBase m_arrangePanel = null;
        private TextBox m_searchbox = null;
        private Label m_searchCountLabel = null;
        /// <summary>
        /// Zero-based position within m_searchMatchKeys; it is kept in range by the wrap-around in
        /// SearchNextPrev.
        /// </summary>
        private int m_searchIndex = 0;
        private List<NodeKey> m_searchMatchKeys = null;
        /// <summary>
        /// Remembers the selected match so that a rebuilt match list can keep the same node
        /// selected.
        /// </summary>
        private NodeKey m_currentSearchKey = null;

        private IWindowInterface WindowInterface
        {
            get { return m_assetBrowser.Ide.WindowManager; }
        }

        public Window Window
        {
            get { return m_window; }
        }

        public FastAssetTree ActiveTree
        {
            get { return m_activeTree; }
        }

        public static RoomManagerWindow ShowWindow(AssetBrowserModule _module, ResourceBase _selectResource)
        {
            RoomManagerWindow result = new RoomManagerWindow();
            result.Init(_module, _selectResource);
            return result;
        }

        private void Init(AssetBrowserModule _module, ResourceBase _selectResource)
        {
            m_assetBrowser = _module;
            // Initialises the window
            IGadget gadget = WindowInterface.CreateLayout("RoomManagerWindow2")[0];
            m_window = gadget as Window;
            GUIBase iconContainer = m_window.FindGadget("icon_cell", true);
            // The icon cell is optional; without it no icon is added.
            if(iconContainer != null)
            {
                Image image = new Image();
                image.StyleName = "room_order_icon";
                iconContainer.AddChildGadget(image);
            }
            WindowInterface.AddWindow(m_window);
            WindowInterface.SetFocus(m_window);
            
            // Create tab control for the main editor body
            TabControl tabControl = new TabControl("text_editor_control", "text_editor_control", true);
            m_window.ClientPanel.AddChildGadget(tabControl);
            tabControl.Left = GUIMeasurement.NativePixels(0.0f);
            tabControl.CloseAllTabs();
            tabControl.StyleName = "code_tab_control";
            tabControl.TabItemStyle = "ab_code_tab_item";
            tabControl.TabContainer.StyleName = "code_tab_container";
            tabControl.FocusStroke.StyleName = "code_tab_stroke_frame";
            // Masks off the low three bits of the flags and leaves every other flag as it was.
            tabControl.TabControlFlags = tabControl.TabControlFlags & ~(eTabControlFlags)7;
            m_tabControl = tabControl;

            // Initialises the main panel
            gadget = WindowInterface.CreateLayout("RoomManagerPanel")[0];
            m_mainPanel = gadget as Grid;
            m_treeContainer = m_mainPanel.FindGadget("tree_cell", true);
            m_arrangeContainer = m_mainPanel.FindGadget("arrange_cell", true);
            m_arrangePanel = m_arrangeContainer.FindGadget("arrange_stack", true);
            m_searchbox = m_mainPanel.FindGadget<TextBox>("search_text", true);
            Button searchCancel = m_searchbox.FindGadget<Button>("search_cancel", true);
            Image searchIcon = m_searchbox.FindGadget<Image>("search_icon", true);
            m_searchCountLabel = m_mainPanel.FindGadget<Label>("search_count_label", true);
            Button searchPrev = m_mainPanel.FindGadget<Button>("search_prev", true);
            Button searchNext = m_mainPanel.FindGadget<Button>("search_next", true);
            // The layout's original text offset is captured here so it can be restored when the
            // box is emptied.
            GUIMeasurement searchOffset = m_searchbox.TextHorizontalOffset;
            // This immediate handler only toggles between the search icon and the cancel button;
            // the search itself runs on the delayed event below.
            m_searchbox.OnTextChanged.DoEveryTime((string _value) => 
            {
                if (!String.IsNullOrEmpty(_value))
                {
                    searchIcon.RequestDisabled = true;
                    searchCancel.RequestDisabled = false;
                    m_searchbox.TextHorizontalOffset = GUIMeasurement.NativePixels(0.0f); // Shrink icon
                }
                else
                {
                    searchIcon.RequestDisabled = false;
                    searchCancel.RequestDisabled = true;
                    m_searchbox.TextHorizontalOffset = searchOffset;
                }
            });
            searchCancel.RequestDisabled = true;
            // Clearing runs the search at once instead of waiting for the delay. A later delayed
            // event with the same empty term is skipped by UpdateSearch.
            searchCancel.OnButtonClick.DoEveryTime(() => 
            {
                m_searchbox.Text = String.Empty;
                UpdateSearch(m_searchbox.Text);
            });
            // Keystrokes are coalesced, so the search runs once typing pauses for this delay
            // rather than on every key.
            m_searchbox.DelayTime = 250.0f;
            m_searchbox.OnDelayedTextChanged.DoEveryTime((string _value) => 
            {
                UpdateSearch(_value);
            });
            searchPrev.OnButtonClick.DoEveryTime(() =>
            {
                SearchNextPrev(false);
            });
            searchNext.OnButtonClick.DoEveryTime(() =>
            {
                SearchNextPrev(true);
            });
            
            Button buttonUp = m_mainPanel.FindGadget<Button>("button_up", true);
            Button buttonDown = m_mainPanel.FindGadget<Button>("button_down", true);
            Button buttonBottom = m_mainPanel.FindGadget<Button>("button_bottom", true);
            Button buttonTop = m_mainPanel.FindGadget<Button>("button_top", true);
            Button buttonGroup = m_mainPanel.FindGadget<Button>("button_group", true);
            // Each arrange button forwards to the context-menu action of whichever tree is active
            // when it is clicked.
            buttonUp.OnButtonClick.DoEveryTime(() =>
            {
                m_activeTree.AssetContextMenu.Menu_ArrangeUp();
            });
            buttonDown.OnButtonClick.DoEveryTime(() =>
            {
                m_activeTree.AssetContextMenu.Menu_ArrangeDown();
            });
            buttonTop.OnButtonClick.DoEveryTime(() =>
            {
                m_activeTree.AssetContextMenu.Menu_ArrangeTop();
            });
            buttonBottom.OnButtonClick.DoEveryTime(() =>
            {
                m_activeTree.AssetContextMenu.Menu_ArrangeBottom();
            });
            buttonGroup.OnButtonClick.DoEveryTime(() =>
            {
                m_activeTree.AssetContextMenu.MenuAddRoomOrderGroup();
            });

            // Create the room trees
            m_roomOrderTree = new FastAssetTree(_module, FastAssetTree.eType.RoomOrder, false);
            m_roomInheritanceTree = new FastAssetTree(_module, FastAssetTree.eType.RoomInheritance, false);
            m_roomOrderTree.QuickAccessStripedBG = m_roomInheritanceTree.QuickAccessStripedBG = true;
                
            m_roomOrderTab = InitTabCell(m_roomOrderTree, "AssetBrowser_RoomOrder");
            m_roomInTab = InitTabCell(m_roomInheritanceTree, "AssetBrowser_RoomInheritance");
            
            // SwitchTab runs a forced empty search, which fills m_searchMatchKeys so the label
            // update below has a list to count.
            SwitchTab(m_roomOrderTab);
            UpdateSearchCountLabel();

            m_tabControl.ActivateTab(m_roomOrderTab);
            m_activeTree.SelectResourceNode(_selectResource);
            
            // The handler is attached only after the first tab was applied by hand through
            // SwitchTab above.
            m_tabControl.OnTabSelected.DoEveryTime((TabControl _control, TabItem _tabItem) =>
            {
                SwitchTab(_tabItem);
            });
        }
        
        private void SwitchTab(TabItem _tab)
        {
            // Detaches the previous tree; on the first call there is none.
            m_activeTree?.RemoveFromParent();
            if (_tab == m_roomOrderTab)
            {
                m_activeTree = m_roomOrderTree;
                // Arranging is offered only for room order; the inheritance tab drops the arrange
                // panel.
                m_arrangeContainer.AddChildGadget(m_arrangePanel);
            }
            else
            {
                m_activeTree = m_roomInheritanceTree;
                m_arrangePanel.RemoveFromParent();
            }
            _tab.AddChildGadget(m_mainPanel);
            m_treeContainer.AddChildGadget(m_activeTree);
            // Forcing the search makes it rerun against the newly active tree even though the term
            // is unchanged. Clearing the text afterwards then sends an empty term that
            // UpdateSearch skips.
            UpdateSearch(String.Empty, true);
            m_searchbox.Text = String.Empty;
        }
        
        private TabItem InitTabCell(FastAssetTree _tree, string _locCaption)
        {
            TabItem tabItem = m_tabControl.AddTab();
            tabItem.LocalisedLabel = _locCaption;
            tabItem.TabPanel.StyleName = "dock_tab_control_client_panel";
            return tabItem;
        }
        
        /// <summary>
        /// The last term searched, compared in UpdateSearch to skip repeats.
        /// </summary>
        private string m_searchTerm = String.Empty;
        private void UpdateSearch(string _searchTerm, bool _bForceUpdate = false)
        {
            // No search is possible before a tree is active.
            if (m_activeTree == null) { return; }
            if (!_bForceUpdate && _searchTerm == m_searchTerm) { return; }
            m_searchTerm = _searchTerm;
            m_searchMatchKeys = m_activeTree.DoUnfilteredSearch(_searchTerm);
            // With no matches the position and current key are reset, so the label reads 0/0.
            if(m_searchMatchKeys.Count == 0)
            {
                m_searchIndex = 0;
                m_currentSearchKey = null;
                UpdateSearchCountLabel();
                return;
            }
            // Sort
            if (m_activeTree == m_roomInheritanceTree)
            {
                // For the inheritance tree, the matches are put into view order on the next
                // window-manager pre-process pass. Results that are not NodeKey are dropped, and
                // only after that is the index updated. The room-order list is used exactly as
                // returned.
                WindowManager.OnPreProcess.DoOnce((TimeSpan a) => 
                {
                    List<object> sortedNodeKeys = m_activeTree.ViewSortNodes(m_searchMatchKeys);
                    m_searchMatchKeys = sortedNodeKeys.Select((object _key) => _key as NodeKey).Where((NodeKey _key) => _key != null).ToList();
                    UpdateSearchIndex();
                });
            }
            else
            {
                UpdateSearchIndex();
            }
        }

        private void UpdateSearchIndex()
        {
            // The previously selected node keeps its selection if it still matches; otherwise the
            // first match is chosen. For example, with current key B and new matches [B, D] the
            // index becomes 0. With no current key the existing index is kept, which is zero after
            // any empty search.
            if (m_currentSearchKey != null)
            {
                int searchIndex = m_searchMatchKeys.IndexOf(m_currentSearchKey);
                if (searchIndex != -1)
                {
                    m_searchIndex = searchIndex;
                }
                else
                {
                    m_searchIndex = 0;
                }
            }
            m_currentSearchKey = m_currentSearchKey = m_searchMatchKeys[m_searchIndex];
            m_activeTree.SelectNodeKey(m_currentSearchKey, false, true);
            UpdateSearchCountLabel();
        }

        private void UpdateSearchCountLabel()
        {
            // The label is one-based, so index 2 of 5 matches shows "3/5". An empty list shows
            // "0/0" at half opacity.
            int currIndex = (m_searchMatchKeys == null || m_searchMatchKeys.Count == 0) ? 0 : m_searchIndex + 1;
            m_searchCountLabel.Caption = $"{currIndex}/{m_searchMatchKeys.Count}";
            m_searchCountLabel.ContentColour.alphaf = m_searchMatchKeys.Count == 0 ? 0.5f : 1.0f;
        }
        
        private void SearchNextPrev(bool _bNext)
        {
            // Stepping does nothing when there are no matches.
            if(m_searchMatchKeys == null || !m_searchMatchKeys.Any()) { return; }
            int size = m_searchMatchKeys.Count;
            m_searchIndex += _bNext ? 1 : -1;
            // Adding size before the modulo keeps the index non-negative. With 4 matches, going
            // back from 0 gives (-1 + 4) % 4 = 3, and going forward from 3 gives (4 + 4) % 4 = 0.
            m_searchIndex = (m_searchIndex + size) % size; // Wrap-around
            UpdateSearchCountLabel();
            
            m_currentSearchKey = m_searchMatchKeys[m_searchIndex];
            m_activeTree.SelectNodeKey(m_currentSearchKey, false, true);
            // The ancestors of the match are expanded so the selected node is visible;
            // UpdateSearchIndex selects without doing this.
            m_activeTree.ExpandParentNodes(m_currentSearchKey);
        }
    }
}
