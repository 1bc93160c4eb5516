/*
 * Implements a collapsible titled panel. The constructor loads the TitlePanelContents layout into
 * this grid and binds its collapse button, menu button, title label and content cell by name. The
 * collapse button toggles grid row 1 between a zero-height absolute row and its saved layout,
 * saving and restoring MinHeight along with it. While collapsed, flow is switched off for the
 * row's gadgets. OnExpandCollapse is raised after each switch, with true for expanded and false
 * for collapsed.
 */
using System.Collections.Generic;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Core.Utils;

namespace SolbeTec.Plugins.CorePlugins.ImageEditor.Gadgets
{
    public class TitlePanel : Grid
    {
        public delegate void ExpandCollapseCallback(bool _bExpanded);

        /// <summary>
        /// Scroll panel found under the name content_cell in the loaded layout.
        /// </summary>
        public ScrollPanel ContentCell;

        private Button m_collapseButton;
        private Button m_menuButton;
        private Label m_label;

        private GridLayout m_expandedGridLayout;
        private GUIAlignmentInput m_expandedMinHeight;
        private eGUIAlignmentFlags m_heightFlags;
        /// <summary>
        /// Holds only the row-1 gadgets whose flow this panel switched off, so expanding re-enables
        /// exactly those.
        /// </summary>
        private List<GUIBase> m_collapsedGadgets;

        private const string kCollapsedButtonIcon = "Dock\\dock_item_arrowR.png";
        private const string kExpandedButtonIcon = "Dock\\dock_item_arrowD.png";

        /// <summary>
        /// False after construction, so the first click collapses the panel.
        /// </summary>
        private bool m_bCollapsed;

        public WeakEvent<ExpandCollapseCallback> OnExpandCollapse;

        public string LocaliseTitle
        {
            get { return m_label.LocalisationCaption; }
            set { m_label.LocalisationCaption = value; }
        }

        public TitlePanel(IWindowInterface _iwin, IContextMenuProvider _menuProvider = null, string _style = "title_panel_style")
        {
            StyleName = _style;

            // Must run before the FindGadget calls, which look up children that this layout
            // creates.
            _iwin.AddLayout(this, LayoutManager.RetrieveLayoutID("TitlePanelContents"));

            m_collapseButton = FindGadget<Button>("collapse_button");
            m_collapseButton.OnButtonClick += CollapseButtonClick;
            m_menuButton = FindGadget<Button>("menu_button");
            // Without a provider the menu button stays disabled; with one, each click asks the
            // provider for its current context menu and opens it at the pointer if one is
            // returned.
            if (_menuProvider != null)
            {
                m_menuButton.ToolTipLocalisationCaption = _menuProvider.MenuToolTip;
                m_menuButton.OnButtonClick += () =>
                {
                    ContextMenu cm = _menuProvider.ContextMenu;
                    if (cm != null)
                    {
                        cm.ActivateMenuAtMousePos(this, false);
                    }
                };
            }
            else
            {
                m_menuButton.RequestDisabled = true;
            }
            m_label = FindGadget<Label>("label_title");

            ContentCell = FindGadget<ScrollPanel>("content_cell");
        }

        private void CollapseButtonClick()
        {
            // Row 1 is the collapsible row; its layout is read before any change so that it can be
            // cloned.
            GridLayout expandedGridLayout = GridRowLayout[1];

            if (!m_bCollapsed)
            {
                // Find gadgets in all columns
                m_collapsedGadgets = new List<GUIBase>();
                for (int i = 0; i < NumColumns; ++i)
                {
                    // Gadgets whose flow is already off are neither changed nor recorded.
                    this[i, 1].FindGadgets(ref m_collapsedGadgets, (GUIBase g) =>
                    {
                        if (g.AcceptsFlow)
                        {
                            g.AcceptsFlow = false;
                            return true;
                        }
                        return false;
                    });
                }
                // A clone is stored because the row's layout entry is replaced just below.
                m_expandedGridLayout = expandedGridLayout.Clone();
                m_expandedMinHeight = MinHeight;
                m_heightFlags = HeightFlags;
                // Zero height in absolute mode hides the row; MinHeight is cleared as well so it
                // cannot hold the panel open.
                GridRowLayout[1] = new GridLayout(0.0f, eGridLayoutMode.eLAYOUT_Absolute);
                MinHeight = null;
                DirtyLayout();
                m_bCollapsed = true;
                m_collapseButton.Icon = kCollapsedButtonIcon;
                if (OnExpandCollapse != null)
                    OnExpandCollapse.Throw(false);
            }
            else
            {
                // Puts back the clone saved at collapse time, then restores the earlier MinHeight.
                GridRowLayout[1] = m_expandedGridLayout;

                MinHeight = m_expandedMinHeight;
                DirtyLayout();
                m_bCollapsed = false;
                m_collapseButton.Icon = kExpandedButtonIcon;

                if (m_collapsedGadgets != null)
                {
                    foreach (GUIBase g in m_collapsedGadgets)
                    {
                        g.AcceptsFlow = true;
                    }
                }
                if (OnExpandCollapse != null)
                    OnExpandCollapse.Throw(true);
            }
        }
    }
}
