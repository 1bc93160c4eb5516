using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;

namespace SolbeTec.GUI.Gadgets
{
    public delegate void TabControlTabCallback(TabControl _control, TabItem _tab);

    //---------------------------------------------------------------------------
    /// <summary>
    /// A row of tabs over a client area: each tab (TabItem) is a button with a panel; picking a
    /// tab shows its panel in the client area and hides the others.
    /// </summary>
    public class TabControl : GUIBase, IGadget
    //---------------------------------------------------------------------------
    {
        public WeakEventStruct<TabControlTabCallback> OnTabSelected = new WeakEventStruct<TabControlTabCallback>();
        public WeakEventStruct<TabControlTabCallback> OnTabGainFocus = new WeakEventStruct<TabControlTabCallback>();
        public WeakEventStruct<TabControlTabCallback> OnTabAdded = new WeakEventStruct<TabControlTabCallback>();
        public WeakEventStruct<TabControlTabCallback> OnUserTabAdded = new WeakEventStruct<TabControlTabCallback>();
        public WeakEventStruct<TabControlTabCallback> OnTabRemove = new WeakEventStruct<TabControlTabCallback>();

        protected List<TabItem> m_tabs = new List<TabItem>();
        protected Button m_addTab;
        private eTabControlFlags m_flags;

        public StackPanel TabContainer { get; private set; }
        public GUIBase ClientPanel { get; private set; }
        /// <summary>
        /// The cell (column, row) of the control's client area: below the row of tabs.
        /// </summary>
        public ipoint ClientPanelGridCell { get; } = new ipoint(0, 1);
        /// <summary>
        /// The gadget in a cell: the client area for ClientPanelGridCell, else null.
        /// </summary>
        public GUIBase this[int _column, int _row] => (_column == ClientPanelGridCell.x && _row == ClientPanelGridCell.y) ? ClientPanel : null;
        public GUIBase FocusStroke { get; private set; }
        public TabItem ActiveTab { get; private set; }
        public string TabItemStyle { get; set; }
        public bool IsWorkspaceTabControl { get; set; }

        [CSS("tab_height", "height of the row of tabs", eCSSMode.Layout)]
        public float TabHeight { get; set; } = 24.0f;

        //---------------------------------------------------------------------------
        public TabControl()
            : this("tab_control", "tab_control", true)
        {
        }

        //---------------------------------------------------------------------------
        public TabControl(string _type, string _styleName, bool _createContainers)
            : base(_type)
        {
            if (!string.IsNullOrEmpty(_styleName))
                StyleName = _styleName;

            TabContainer = new StackPanel("tab_container", "");
            TabContainer.StackOrder = eStackOrder.LeftToRight;
            TabContainer.Left = GUIMeasurement.ZeroNativePixels;
            TabContainer.Top = GUIMeasurement.ZeroNativePixels;
            TabContainer.Right = GUIMeasurement.ZeroNativePixels;
            TabContainer.Height = GUIMeasurement.DpiPixels(TabHeight);
            AddGadget(TabContainer);

            ClientPanel = new GUIBase("tab_client_area");
            ClientPanel.HandleMouseEvents = false;
            ClientPanel.Left = GUIMeasurement.ZeroNativePixels;
            ClientPanel.Top = GUIMeasurement.DpiPixels(TabHeight);
            ClientPanel.Right = GUIMeasurement.ZeroNativePixels;
            ClientPanel.Bottom = GUIMeasurement.ZeroNativePixels;
            AddGadget(ClientPanel);

            FocusStroke = new GUIBase("tab_focus_stroke");
            FocusStroke.HandleMouseEvents = false;
        }

        //---------------------------------------------------------------------------
        public eTabControlFlags TabControlFlags
        {
            get { return m_flags; }
            set
            {
                m_flags = value;
                if (value.HasFlag(eTabControlFlags.AddButton) && m_addTab == null)
                {
                    m_addTab = new Button(eButtonFlags.None, "tab_add_button");
                    m_addTab.OnButtonClick.DoEveryTime(() =>
                    {
                        var tab = AddTab();
                        OnUserTabAdded.Throw(this, tab);
                    });
                    TabContainer.AddChildGadget(m_addTab);
                }
                else if (!value.HasFlag(eTabControlFlags.AddButton) && m_addTab != null)
                {
                    TabContainer.RemoveGadget(m_addTab);
                    m_addTab.Destroy();
                    m_addTab = null;
                }
            }
        }

        #region Tabs
        //---------------------------------------------------------------------------
        public int TabCount => m_tabs.Count;
        public IReadOnlyList<TabItem> TabItems => m_tabs;
        public TabItem this[int _index] => GetTab(_index);

        public TabItem GetTab(int _index) => (_index >= 0 && _index < m_tabs.Count) ? m_tabs[_index] : null;
        public int TabIndex(TabItem _tab) => m_tabs.IndexOf(_tab);

        //---------------------------------------------------------------------------
        public TabItem AddTab()
        {
            var tab = new TabItem();
            AddTab(tab);
            return tab;
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Adds a tab at the end (before the add button); the first tab added is shown.
        /// </summary>
        public virtual void AddTab(TabItem _tab, int _index = -1)
        {
            if (_tab == null || m_tabs.Contains(_tab))
                return;
            if (_index < 0 || _index > m_tabs.Count)
                _index = m_tabs.Count;
            m_tabs.Insert(_index, _tab);
            _tab.TabControlGadget = this;
            if (!string.IsNullOrEmpty(TabItemStyle))
                _tab.StyleName = TabItemStyle;
            TabContainer.AddChildGadget(_tab, _index);
            _tab.TabPanel.RequestDisabled = true;
            ClientPanel.AddGadget(_tab.TabPanel);
            OnTabAdded.Throw(this, _tab);
            if (ActiveTab == null)
                ActivateTab(_tab);
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Shows _tab's panel and marks its button pressed; the other tabs are hidden.
        /// </summary>
        /// <summary>
        /// Shows the document tab of a resource: the one this control has for it, or a new
        /// content tab added at the end, which holds the second code editor on the resource's text
        /// when that editor is on, else the first one on a note's text (the text tab of this set is not built: its frame is a
        /// prototype, see the README).
        /// </summary>
        public Documents2.DocumentTabItem OpenDocumentTab2(SolbeTec.Resources.ResourceBase _resource)
        {
            var tab = m_tabs.OfType<Documents2.DocumentTabItem>().FirstOrDefault(_t => _t.AssociatedResource == _resource);
            if (tab == null)
            {
                tab = new Documents2.ContentDocumentTabItem(_resource);
                if (TextEditor2.TextEditorPanel.IsEnabled && _resource is SolbeTec.Resources.IProvideText)
                    tab.TabPanel.AddChildGadget(new TextEditor2.DocumentPreviewWindow(_resource, _resource) { Left = GUIMeasurement.ZeroNativePixels, Top = GUIMeasurement.ZeroNativePixels, Right = GUIMeasurement.ZeroNativePixels, Bottom = GUIMeasurement.ZeroNativePixels });
                else if (!TextEditor2.TextEditorPanel.IsEnabled && _resource is SolbeTec.Resources.GMNotes notes)
                    tab.TabPanel.AddChildGadget(Documents.TextDocumentTabs.TextEditorOn(notes, SolbeTec.Resources.ResourceFilePaths.GetFullNotesPath(notes)));
                AddTab(tab);
            }
            ActivateTab(tab);
            return tab;
        }

        //---------------------------------------------------------------------------
        public void ActivateTab(TabItem _tab)
        {
            if (_tab == null || !m_tabs.Contains(_tab))
                return;
            bool changed = ActiveTab != _tab;
            ActiveTab = _tab;
            _tab.ActiveTimestamp = DateTime.Now;
            foreach (var tab in m_tabs)
            {
                bool active = tab == _tab;
                tab.Pressed = active;
                tab.TabPanel.RequestDisabled = !active;
            }
            ClientPanel.DirtyLayout();
            RequireRender = true;
            if (changed)
                OnTabSelected.Throw(this, _tab);
            if (HasFocus || _tab.HasFocus)
                OnTabGainFocus.Throw(this, _tab);
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Takes a tab out (and destroys it); the tab beside it is shown if it was the active one.
        /// </summary>
        public virtual void CloseTab(TabItem _tab)
        {
            int index = m_tabs.IndexOf(_tab);
            if (index < 0)
                return;
            OnTabRemove.Throw(this, _tab);
            RemoveTabInternal(_tab);
            _tab.Destroy();
            _tab.TabPanel.Destroy();
            if (ActiveTab == _tab)
            {
                ActiveTab = null;
                if (m_tabs.Count > 0)
                    ActivateTab(m_tabs[Math.Min(index, m_tabs.Count - 1)]);
            }
        }

        public void CloseTab(int _index)
        {
            var tab = GetTab(_index);
            if (tab != null)
                CloseTab(tab);
        }

        public void CloseAllTabs(params TabItem[] _except)
        {
            foreach (var tab in m_tabs.ToList())
            {
                if (_except == null || !_except.Contains(tab))
                    CloseTab(tab);
            }
        }

        //---------------------------------------------------------------------------
        private void RemoveTabInternal(TabItem _tab)
        {
            m_tabs.Remove(_tab);
            TabContainer.RemoveGadget(_tab);
            ClientPanel.RemoveGadget(_tab.TabPanel);
            _tab.TabControlGadget = null;
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Whether the frame showing the control has the focus is drawn.
        /// </summary>
        public bool AllowRenderFocusFrame { get; set; } = true;

        /// <summary>
        /// Shows or removes the close button of every tab.
        /// </summary>
        public void EnableCloseButton(bool _enable)
        {
            foreach (TabItem tab in m_tabs)
                tab.EnableCloseButton(_enable);
        }

        /// <summary>
        /// Moves every tab to _target, in order, keeping the active one active there.
        /// </summary>
        public void TransferAllTabs(TabControl _target)
        {
            TabItem active = ActiveTab;
            foreach (TabItem tab in m_tabs.ToList())
                TransferTab(tab, _target, tab == active);
        }

        /// <summary>
        /// Adds and shows a tab with the rendered markdown of a notes resource.
        /// </summary>
        public Documents2.MarkdownPreviewTabItem AddMarkdownPreviewTab(SolbeTec.Resources.GMNotes _notes)
        {
            var tab = new Documents2.MarkdownPreviewTabItem(_notes);
            AddTab(tab);
            ActivateTab(tab);
            return tab;
        }

        /// <summary>
        /// Tab controls bind no keys of their own; the windows holding them do.
        /// </summary>
        public static void InitialiseGlobalKeyBindings()
        {
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// As TransferTab, then makes it the target's active tab when _activate.
        /// </summary>
        public void TransferTab(TabItem _tab, TabControl _target, bool _activate)
        {
            TransferTab(_tab, _target);
            if (_activate && _target != null)
                _target.ActivateTab(_tab);
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Moves a tab (with its panel) to another tab control, shown there.
        /// </summary>
        public void TransferTab(TabItem _tab, TabControl _target, int _index = -1)
        {
            if (_target == null || _target == this || !m_tabs.Contains(_tab))
                return;
            bool wasActive = ActiveTab == _tab;
            int index = m_tabs.IndexOf(_tab);
            OnTabRemove.Throw(this, _tab);
            RemoveTabInternal(_tab);
            if (wasActive)
            {
                ActiveTab = null;
                if (m_tabs.Count > 0)
                    ActivateTab(m_tabs[Math.Min(index, m_tabs.Count - 1)]);
            }
            _target.AddTab(_tab, _index);
            _target.ActivateTab(_tab);
        }

        //---------------------------------------------------------------------------
        public void MoveTabIndex(int _from, int _to)
        {
            var tab = GetTab(_from);
            if (tab == null || _to < 0 || _to >= m_tabs.Count || _from == _to)
                return;
            m_tabs.RemoveAt(_from);
            m_tabs.Insert(_to, tab);
            TabContainer.AddChildGadget(tab, _to);
        }
        #endregion

        #region IGadget
        public virtual void Load(XmlElement _node)
        {
            LayoutManager.BasicLoad(this, _node);
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Tabs in a layout are TabItem elements under "Tabs"; their own children fill the panel.
        /// </summary>
        public virtual void AddLayout(XmlElement _node, LayoutInstanceID _layout)
        {
            LayoutManager.BasicAddLayout(this, _node, _layout, true);
            foreach (XmlElement tabs in _node.ChildNodes.OfType<XmlElement>().Where(_e => _e.Name == "Tabs"))
            {
                foreach (var tab in LayoutManager.CreateGadgets(this, tabs, _layout).OfType<TabItem>())
                    AddTab(tab);
            }
        }

        public virtual XmlElement Save(XmlElement _parentNode, XmlDocument _document)
        {
            XmlElement node = LayoutManager.SaveGadget(this, _parentNode, _document);
            XmlElement tabs = _document.CreateElement("Tabs");
            foreach (var tab in m_tabs)
                tab.Save(tabs, _document);
            node.AppendChild(tabs);
            return node;
        }
        #endregion
    }

    //---------------------------------------------------------------------------
    /// <summary>
    /// One tab: a button in the tab row with a panel (TabPanel) that the tab control shows while
    /// the tab is active. Children added to a tab go into its panel.
    /// </summary>
    public class TabItem : Button
    //---------------------------------------------------------------------------
    {
        public WeakEventStruct<EmptyCallback> OnTabClosing = new WeakEventStruct<EmptyCallback>();
        public WeakEventStruct<PreviewCloseDelegate> OnPreviewClose = new WeakEventStruct<PreviewCloseDelegate>();

        public GUIBase TabPanel { get; set; }
        public TabControl TabControlGadget { get; set; }
        public bool AllowEditTitle { get; set; }
        public bool IgnoreLayoutSerialization { get; set; }
        public bool UserEdited { get; set; }
        public bool DragReceiveEvents { get; set; }
        /// <summary>The resource an editor shows in this tab (SetResource, which also makes it the tab's Tag), else null.</summary>
        public SolbeTec.Resources.ResourceBase Resource { get; private set; }
        public void SetResource(SolbeTec.Resources.ResourceBase _resource) { Resource = _resource; Tag = _resource; }
        /// <summary>
        /// True while this tab is the gadget being dragged.
        /// </summary>
        public bool Dragging => WindowManager?.DragGadget == this;
        /// <summary>
        /// When the tab was last made its control's active tab.
        /// </summary>
        public DateTime ActiveTimestamp { get; internal set; }

        public TabItem()
            : base(eButtonFlags.ToggleButton, "tab_item")
        {
            // a tab's own width in the row of tabs (with none it would fill the row)
            Width = GUIMeasurement.DpiPixels(120);
            CreateTabPanel(true);
            OnButtonDown.DoEveryTime(() => ActivateTab());
            // a click on the active tab (a toggle) keeps it shown pressed
            OnButtonUp.DoEveryTime(() => ActivateTab());
            OnMouseLeftDoubleClick.DoEveryTime((_x, _y, _b) =>
            {
                if (AllowEditTitle)
                    EditTabTitle();
            });
        }

        //---------------------------------------------------------------------------
        public Label LabelGadget => m_label;

        //---------------------------------------------------------------------------
        protected virtual void CreateTabPanel(bool _fill)
        {
            TabPanel = new ScrollPanel("tab_panel") { ScrollPanelFlags = eScrollPanelFlags.None };
            TabPanel.HandleMouseEvents = false;
            if (_fill)
            {
                TabPanel.Left = GUIMeasurement.ZeroNativePixels;
                TabPanel.Top = GUIMeasurement.ZeroNativePixels;
                TabPanel.Right = GUIMeasurement.ZeroNativePixels;
                TabPanel.Bottom = GUIMeasurement.ZeroNativePixels;
            }
        }

        //---------------------------------------------------------------------------
        /// <summary>The layout's child gadgets go into the tab's page; its label and icon stay on the button.</summary>
        public override void AddLayout(XmlElement _node, LayoutInstanceID _instance)
        {
            int own = ChildGadgets.Count;
            base.AddLayout(_node, _instance);
            foreach (GUIBase gadget in ChildGadgets.Skip(own).ToList())
                TabPanel.AddChildGadget(gadget);
        }

        //---------------------------------------------------------------------------
        public void AddChildGadget(GUIBase _gadget, bool _inPanel = true)
        {
            if (_inPanel)
                TabPanel.AddChildGadget(_gadget);
            else
                base.AddChildGadget(_gadget);
        }

        //---------------------------------------------------------------------------
        public void AddWindow(GUIBase _window, bool _inPanel)
        {
            AddChildGadget(_window, _inPanel);
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Called when the tab was dropped at the screen position _x,_y into a new control: the
        /// tab is laid out at once in its place there (no slide from the drop point is drawn).
        /// </summary>
        public void AnimateOffset(int _x, int _y)
        {
            DirtyLayout();
        }

        //---------------------------------------------------------------------------
        public void ActivateTab()
        {
            TabControlGadget?.ActivateTab(this);
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Closes the tab unless a listener of OnPreviewClose refuses.
        /// </summary>
        public virtual void CloseTab()
        {
            if (OnPreviewClose.HasListeners)
            {
                var refused = OnPreviewClose.ThrowInterrupt(_r => _r is bool b && !b, eWindowCloseReason.Cancel);
                if (refused is bool ok && !ok)
                    return;
            }
            OnTabClosing.Throw();
            TabControlGadget?.CloseTab(this);
        }

        //---------------------------------------------------------------------------
        private Button m_closeButton;

        /// <summary>
        /// Shows or removes the small button at the tab's right end that closes it (as CloseTab).
        /// </summary>
        public void EnableCloseButton(bool _enable)
        {
            if (_enable && m_closeButton == null)
            {
                m_closeButton = new Button(eButtonFlags.None, "tab_close_button");
                m_closeButton.Right = GUIMeasurement.ZeroNativePixels;
                m_closeButton.Top = GUIMeasurement.ZeroNativePixels;
                m_closeButton.Bottom = GUIMeasurement.ZeroNativePixels;
                m_closeButton.Width = GUIMeasurement.DpiPixels(16);
                m_closeButton.OnButtonClick.DoEveryTime(CloseTab);
                AddGadget(m_closeButton);
            }
            else if (!_enable && m_closeButton != null)
            {
                RemoveGadget(m_closeButton);
                m_closeButton.Destroy();
                m_closeButton = null;
            }
        }

        //---------------------------------------------------------------------------
        public void EditTabTitle()
        {
            if (m_label == null)
                return;
            m_label.OnEditComplete.DoOnce((_new, _old) =>
            {
                Label = _new;
                UserEdited = true;
            });
            m_label.EditLabelInPlace(true);
        }
    }
}
