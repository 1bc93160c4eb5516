/*
 * Builds a room manager window with two tabs, one for a room order tree and one for a room
 * inheritance tree, which share one main panel holding a search box and arrange buttons. Init
 * loads the window and panel layouts, wires the search and arrange controls, creates both trees
 * and opens the room order tab. SwitchTab moves the shared panel into the chosen tab, swaps which
 * tree sits in the tree cell and resets the search. UpdateSearch stores the active tree's matches,
 * UpdateSearchIndex and SearchNextPrev pick the current match and select it, and
 * UpdateSearchCountLabel shows the position as current/total.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.CorePlugins.AssetBrowser.Gadgets
{
    internal class RoomManagerWindow
    {
        //////////////////////////////////////////////////////////////////////////

        // members

        private AssetBrowserModule m_assetBrowser;

        private Window m_window;
        private FastAssetTree m_roomOrderTree;
        private FastAssetTree m_roomInheritanceTree;
        /// <summary>
        /// Whichever of the two trees is attached to the tree cell; search and the arrange buttons
        /// act on it.
        /// </summary>
        private FastAssetTree m_activeTree;
        private TabControl m_tabControl;
        private Grid m_mainPanel;
        private TabItem m_roomOrderTab;
        private TabItem m_roomInTab;
        private GUIBase m_treeContainer;
        private GUIBase m_arrangeContainer;
        private GUIBase m_arrangePanel;

        // search members
        TextBox m_searchbox;
        Label m_searchCountLabel;
        /// <summary>
        /// Zero-based position of the current match in m_searchMatchKeys.
        /// </summary>
        int m_searchIndex;
        /// <summary>
        /// Last term searched, compared in UpdateSearch to skip repeating the same search.
        /// </summary>
        string m_searchTerm = String.Empty;
        List<NodeKey> m_searchMatchKeys; // filtered results
        NodeKey m_currentSearchKey; // current key being selected/previewed

        //////////////////////////////////////////////////////////////////////////

        // properties

        private GUI.IWindowInterface WindowInterface { get { return m_assetBrowser.Ide.WindowManager; } }

        public Window Window { get { return m_window; } }

        public FastAssetTree ActiveTree { get { return m_activeTree; } }

        //////////////////////////////////////////////////////////////////////////

        // public


        public static RoomManagerWindow ShowWindow(AssetBrowserModule _module, IdReference _selectResource)
        {
            // Factory that builds the window and shows it straight away through Init.
            RoomManagerWindow win = new RoomManagerWindow();
            win.Init(_module, _selectResource);
            return win;
        }

        private void Init(AssetBrowserModule _module, IdReference _selectResource)
        {
            m_assetBrowser = _module;

            // The first element of the created layout is taken as the window itself.
            var layout = WindowInterface.CreateLayout("RoomManagerWindow2");
            m_window = layout[0] as Window;

            // Add an icon here before adding the window to the window mgr.
            var iconCell = m_window.FindGadget("icon_cell", true);
            if (iconCell != null)
            {
                var icon = new Image();
                icon.StyleName = "room_order_icon";
                iconCell.AddChildGadget(icon);
            }

            WindowInterface.AddWindow(m_window);
            WindowInterface.SetFocus(m_window);

            //////////////////////////////////////////////////////////////////////////

            // text editor control
            var codeControl = new TabControl("text_editor_control", "text_editor_control", true);
            // All tab content lives inside this tab control, which fills the window's client
            // panel.
            m_window.ClientPanel.AddChildGadget(codeControl);
            codeControl.Left = new GUIAlignmentInput(0.0f, eGUIAlignmentMode.PIXEL);
            // Clears any existing tabs so that only the two added by InitTabCell remain.
            codeControl.CloseAllTabs();
            codeControl.StyleName = "code_tab_control";
            codeControl.TabItemStyle = "ab_code_tab_item";
            codeControl.TabContainer.StyleName = "code_tab_container";
            codeControl.FocusStroke.StyleName = "code_tab_stroke_frame";   // stops border highlight for when control has focus
            {
                // TabControlFlags are marked as flags (They allow you to bitwise |-OR them together).
                // Clear the three lowest flags.
                codeControl.TabControlFlags = (eTabControlFlags)((long)codeControl.TabControlFlags & ~7L);
            }

            //////////////////////////////////////////////////////////////////////////

            // fast asset trees, one for each tab
            m_tabControl = codeControl;

            //////////////////////////////////////////////////////////////////////////


            // main panel
            layout = WindowInterface.CreateLayout("RoomManagerPanel");
            // One panel is shared by both tabs; SwitchTab reparents it into whichever tab is
            // selected.
            m_mainPanel = layout[0] as Grid;

            // tree container
            m_treeContainer = m_mainPanel.FindGadget("tree_cell", true);
            m_arrangeContainer  = m_mainPanel.FindGadget("arrange_cell", true);
            m_arrangePanel = m_arrangeContainer.FindGadget("arrange_stack", true);

            m_searchbox = m_mainPanel.FindGadget<TextBox>("search_text", true);
            var searchCancel = m_searchbox.FindGadget<Button>("search_cancel", true);
            var searchIcon = m_searchbox.FindGadget<Image>("search_icon", true);
            m_searchCountLabel = m_mainPanel.FindGadget<Label>("search_count_label", true);
            var searchPrev = m_mainPanel.FindGadget<Button>("search_prev", true);
            var searchNext = m_mainPanel.FindGadget<Button>("search_next", true);

            // Keeps the layout's original text offset so it can be restored once the box is empty
            // again.
            var searchOffset = new GUIAlignmentInput(m_searchbox.TextHorizontalOffset);
            m_searchbox.OnTextChanged += (_value) =>
            {
                if (!String.IsNullOrEmpty(_value))
                {
                    // hide the magnifying glass and slide text across
                    searchIcon.RequestDisabled = true;
                    searchCancel.RequestDisabled = false;

                    m_searchbox.TextHorizontalOffset = new GUIAlignmentInput(0, eGUIAlignmentMode.PIXEL);
                    return;
                }

                searchIcon.RequestDisabled = false;
                searchCancel.RequestDisabled = true;
                m_searchbox.TextHorizontalOffset = searchOffset;
            };

            searchCancel.RequestDisabled = true;
            // Clearing the text and searching straight away gives an immediate reset without
            // waiting for the delayed text event.
            searchCancel.OnButtonClick += () => 
            {
                m_searchbox.Text = string.Empty;
                UpdateSearch(m_searchbox.Text);
            };

            // load delay
            m_searchbox.DelayTime = 250;
            // Typing only starts a search when the delayed event fires, not on every keystroke.
            m_searchbox.OnDelayedTextChanged += (_value) =>
            {
                UpdateSearch(_value);
            };

            searchPrev.OnButtonClick += () =>
            {
                SearchNextPrev(false);
            };
            searchNext.OnButtonClick += () =>
            {
                SearchNextPrev(true);
            };

            // arrangeUp
            var buttonUp = m_mainPanel.FindGadget<Button>("button_up", true);
            var buttonDown = m_mainPanel.FindGadget<Button>("button_down", true);
            var buttonBottom = m_mainPanel.FindGadget<Button>("button_bottom", true);
            var buttonTop = m_mainPanel.FindGadget<Button>("button_top", true);
            var buttonGroup = m_mainPanel.FindGadget<Button>("button_group", true);

            // The arrange buttons forward to the active tree's context menu actions, but SwitchTab
            // only shows them while the room order tab is active.
            buttonUp.OnButtonClick += () =>
            {
                m_activeTree.AssetContextMenu.Menu_ArrangeUp();
            };
            buttonDown.OnButtonClick += () =>
            {
                m_activeTree.AssetContextMenu.Menu_ArrangeDown();
            };
            buttonTop.OnButtonClick += () =>
            {
                m_activeTree.AssetContextMenu.Menu_ArrangeTop();
            };
            buttonBottom.OnButtonClick += () =>
            {
                m_activeTree.AssetContextMenu.Menu_ArrangeBottom();
            };
            buttonGroup.OnButtonClick += () =>
            {
                m_activeTree.AssetContextMenu.MenuAddRoomOrderGroup();
            };

            //////////////////////////////////////////////////////////////////////////

            m_roomOrderTree = new FastAssetTree(_module, FastAssetTree.eType.RoomOrder, false);
            m_roomInheritanceTree = new FastAssetTree(_module, FastAssetTree.eType.RoomInheritance, false);
            // The chained assignment turns on the striped background for both trees.
            m_roomOrderTree.QuickAccessStripedBG = m_roomInheritanceTree.QuickAccessStripedBG = true;

            m_roomOrderTab = InitTabCell(m_roomOrderTree, "AssetBrowser_RoomOrder");
            m_roomInTab = InitTabCell(m_roomInheritanceTree, "AssetBrowser_RoomInheritance");
            // Sets m_activeTree and runs a forced empty search, so m_searchMatchKeys is filled
            // before the count label reads it.
            SwitchTab(m_roomOrderTab);
            UpdateSearchCountLabel();

            m_tabControl.ActivateTab(m_roomOrderTab);

            // select the first resource (if provided) in the tree
            m_activeTree.SelectResourceNode(_selectResource);
            // The handler is attached after the first ActivateTab call, so that call does not run
            // SwitchTab a second time.
            m_tabControl.OnTabSelected += (TabControl _control, TabItem _tabItem) =>
                {
                    SwitchTab(_tabItem);
                };
        }

        private void SwitchTab(TabItem _tab)
        {
            // Detaches the previous tree so that only one tree occupies the tree cell at a time.
            m_activeTree?.RemoveFromParent();

            if (_tab == m_roomOrderTab)
            {
                m_activeTree = m_roomOrderTree;
                m_arrangeContainer.AddChildGadget(m_arrangePanel);
            }
            else
            {
                m_activeTree = m_roomInheritanceTree;
                m_arrangePanel.RemoveFromParent();
            }

            // Moves the shared main panel into the newly selected tab.
            _tab.AddChildGadget(m_mainPanel, true);
            m_treeContainer.AddChildGadget(m_activeTree);

            // Forced because the new tree needs its own results even when the term has not
            // changed. The text box is cleared afterwards, so a later delayed event with the same
            // empty term returns early.
            UpdateSearch(string.Empty, true);
            m_searchbox.Text = string.Empty;
        }

        /// <summary>
        /// Adds a tab with a localised caption and the dock panel style; the tree itself is
        /// attached later by SwitchTab.
        /// </summary>
        private TabItem InitTabCell(FastAssetTree _tree, string _locCaption)
        {
            var page = m_tabControl.AddTab();
            page.LocalisedLabel = _locCaption;
            page.TabPanel.StyleName = "dock_tab_control_client_panel";

            return page;
        }

        private void UpdateSearch(string _searchTerm, bool _bForceUpdate = false)
        {
            if (m_activeTree == null) return;

            // Unforced calls with the same term as last time do nothing.
            if (!_bForceUpdate && _searchTerm == m_searchTerm) return;

            // We need to keep track of what the search term is for the filter.
            // Because for heirraricy order the filter gets shifted and new results appear.
            // And we don't want to change the results.
            m_searchTerm = _searchTerm;
            m_searchMatchKeys = m_activeTree.DoUnfilteredSearch(_searchTerm);
            // With no matches, the position and current key are reset, so the label reads 0/0 and
            // is dimmed.
            if (m_searchMatchKeys.Count == 0)
            {
                m_searchIndex = 0;
                m_currentSearchKey = null;

                UpdateSearchCountLabel();
            }
            else
            {
                // We don't want to reshift search results when doing an up or down search.
                // But shift when searching with text.
                if (m_activeTree == m_roomInheritanceTree)
                {
                    // only needed for heirarchy
                    WindowManager.OnPreProcess += (TimeSpan _elapsed) =>
                    {
                        WindowManager.OnPreProcess.RemoveThis();
                        var shiftedKeys = m_activeTree.ViewSortNodes(m_searchMatchKeys);
                        m_searchMatchKeys = shiftedKeys.Select(_key => _key as NodeKey).Where(_key => _key != null).ToList();
                        UpdateSearchIndex();
                    };
                }
                else
                {
                    UpdateSearchIndex();
                }
            }
        }

        /// <summary>
        /// Picks which match to select. It keeps the previously selected key's new position if that
        /// key is still among the matches, otherwise it falls back to the first match.
        /// </summary>
        private void UpdateSearchIndex()
        {
            // With no current key, the earlier index is left as it stands.
            if (m_currentSearchKey != null)
            {
                int index = m_searchMatchKeys.IndexOf(m_currentSearchKey);
                if (index != -1)
                {
                    // Search pattern matches selected item, so remember the selected item.
                    m_searchIndex = index;
                }
                else
                {
                    m_searchIndex = 0;
                }
            }

            // Select key and notify change search index
            m_currentSearchKey = m_currentSearchKey = m_searchMatchKeys[m_searchIndex];
            // Unlike SearchNextPrev, this does not expand parent nodes.
            m_activeTree.SelectNodeKey(m_currentSearchKey, false, true);

            UpdateSearchCountLabel();
        }

        private void UpdateSearchCountLabel()
        {
            // Shown as a one-based position, so index 2 of 5 matches reads "3/5".
            int currSearchCount = (m_searchMatchKeys == null || m_searchMatchKeys.Count == 0) ? 0 : m_searchIndex + 1;
            m_searchCountLabel.Caption = $"{currSearchCount}/{m_searchMatchKeys.Count}";
            // Half alpha dims the label when there are no matches.
            m_searchCountLabel.ContentColour.alphaf = (m_searchMatchKeys.Count == 0) ? 0.5f : 1.0f;
        }

        private void SearchNextPrev(bool _bNext)
        {
            // Without matches there is nothing to step through.
            if (m_searchMatchKeys == null || !m_searchMatchKeys.Any()) return;

            int count = m_searchMatchKeys.Count;
            m_searchIndex += _bNext ? 1 : -1;
            // Wraps in both directions. With 5 matches, stepping back from 0 gives (-1 + 5) % 5 =
            // 4, and stepping forward from 4 gives (5 + 5) % 5 = 0.
            m_searchIndex = (m_searchIndex + count) % count;
            UpdateSearchCountLabel();

            // Select and expand search match
            m_currentSearchKey = m_searchMatchKeys[m_searchIndex];
            m_activeTree.SelectNodeKey(m_currentSearchKey, false, true);
            // Expanding the ancestors keeps the selected match visible in the tree.
            m_activeTree.ExpandParentNodes(m_currentSearchKey);
        }
    }
}
