/*
 * Builds the asset browser's filter popup and keeps the browser's sort and filter settings in step
 * with it. ShowWindow creates a FilterMenu, runs Init and then places the window. Init loads the
 * popup frame layout, stacks the sort, asset-type and tag checkboxes, and wires each checkbox so
 * that it writes straight into m_filter. The two static flags carry the expanded or collapsed
 * state of each section from one popup to the next. After layout, the window height is
 * recalculated so the whole stack fits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Plugins.CorePlugins.AssetBrowser.Gadgets;
using SolbeTec.Resources;
using SolbeTec.GUI;
using SolbeTec.GUI.DataBind;
using SolbeTec.GUI.Events;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;

namespace SolbeTec.Plugins.CorePlugins.AssetBrowser.Gadgets
{
    class FilterMenu
    {
        /// <summary>
        /// Resolves through m_assetBrowser, so it can only be used once Init has assigned the
        /// module.
        /// </summary>
        private IWindowInterface WindowInterface
        {
            get
            {
                return m_assetBrowser.Ide.WindowManager;
            }
        }
        private AssetBrowserModule m_assetBrowser;
        private PopupWindow m_window;
        private StackPanel m_stack;
        private ScrollPanel m_clientPanel;

        private Colour m_highlightColour = new Colour(0xFF584D47);

        /// <summary>
        /// Static, so the state outlives each popup. The section headers read these flags when they
        /// are created, and the OnFocus handler writes them back when the window loses focus.
        /// </summary>
        private static bool m_bTypesExpanded = true;
        private static bool m_bTagsExpanded = true;
        private CollapseHeader m_typeHeader;
        private CollapseHeader m_tagHeader;
        /// <summary>
        /// Obtained from the module's SortFilterParams in Init; every checkbox callback reads or
        /// assigns its SortType, FoldersFirst, Types and TagList.
        /// </summary>
        private SortFilterParams m_filter;

        /// <summary>
        /// Given in DPI-independent units and scaled by GUILayout.DPIPixelToScreenConversion when
        /// applied in Init.
        /// </summary>
        private const float kFilterMenuWidth = 210f;

        public static SolbeTec.GUI.Gadgets.Window ShowWindow(AssetBrowserModule _module, point _location)
        {
            // Init must run before positioning, because it sets the window's Width and Height, and
            // Left is computed from that width.
            var filter = new FilterMenu();
            filter.Init(_module);

            var window = filter.m_window;

            // Caps the popup so its bottom stays 10 pixels above the bottom of the window manager
            // area; for example, a height of 1080 and y = 300 give a MaxHeight of 770.
            var height = WindowManager.Height - _location.y - 10;
            window.MaxHeight = new GUIAlignmentInput(height, eGUIAlignmentMode.kGUIAlignmentModePixel);
            // Puts the popup's right edge at the requested point; for example, x = 800 with a
            // width of 210 gives Left = 590.
            window.Left = new GUIAlignmentInput(_location.x - window.Width.value, eGUIAlignmentMode.kGUIAlignmentModePixel);
            window.Top = new GUIAlignmentInput(_location.y, eGUIAlignmentMode.kGUIAlignmentModePixel);
            window.ActivatePopup();
            return filter.m_window;
        }

        private void Init(AssetBrowserModule _module)
        {
            m_assetBrowser = _module;
            m_filter = m_assetBrowser.SortFilterParams;

            m_window = new PopupWindow();
            m_window.StyleName = "ab_drop_shadow";
            m_window.DestroyOnClose = true;

            // Takes the first root gadget of the "ABPopupFrame" layout; the FindGadget calls below
            // depend on the gadget names defined in that layout.
            var layout = WindowInterface.CreateLayout("ABPopupFrame");
            var popupframe = layout[0] as GUIBase;

            var titlebar = popupframe.FindGadget<TitleBar>("title_bar");
            titlebar.LocaliseTitle = "AssetBrowser_Filters";
            
            var window_client_panel = popupframe.FindGadget<GUI.Gadgets.ScrollPanel>("client_panel");
            window_client_panel.ScrollPanelFlags = eScrollPanelFlags.kFlagVScrollAlwaysOn | eScrollPanelFlags.kFlagHScrollNever;
            popupframe.FindGadget<GUI.Gadgets.Button>("close_button").RequestDisabled = true;

            m_window.AddChildGadget(popupframe, true);
            m_window.ClientPanel = window_client_panel;
            
            m_clientPanel = window_client_panel;

            // Decides whether the asset-type section is built at all; the clear button's handler
            // also captures it, because allTypesCheck and typeChecks stay null when it is false.
            bool bTypeFilter = m_assetBrowser.AssetTree.AllowTypeFilter;

            var types = AssetHelper.GetResourceTypes();
            var tags = TagsManager.AllTags.ToList();

            // create stack panel

            m_stack = new StackPanel();
            m_stack.ResizeMode = eStackPanelResizeMode.kModeTight;
            m_stack.StackOrder = eStackOrder.kControlsVertical;
            m_stack.Top  = new GUIAlignmentInput(0f, eGUIAlignmentMode.kGUIAlignmentModePixel);
            m_stack.Left = new GUIAlignmentInput(0f, eGUIAlignmentMode.kGUIAlignmentModePixel);
            m_stack.HandleMouseEvents = false;

            // add items

            var clearButton = new Button();
            clearButton.LocalisedLabel = "AssetBrowser_ClearFilters";
            clearButton.StyleName = "ab_filtermenu_button";
            m_stack.AddChildGadget(clearButton);

            // sorted options

            AddSeparator();
            // Each initial checked state comes from the current SortType, so exactly one of the
            // three sort boxes starts checked.
            var sortCustom = AddCheckBox("AssetBrowser_SortCustom", m_stack);
            sortCustom.Checked = m_filter.SortType == eSortType.Custom;

            var sortAZ = AddCheckBox("AssetBrowser_SortAZ", m_stack);
            sortAZ.Checked = m_filter.SortType == eSortType.AtoZ;

            var sortZA = AddCheckBox("AssetBrowser_SortZA", m_stack);
            sortZA.Checked = m_filter.SortType == eSortType.ZtoA;

            var foldersFirst = AddCheckBox("AssetBrowser_SortGroupFirst", m_stack);

            // The three sort handlers act as a radio group: checking one unchecks the other two,
            // and unchecking the active one re-checks it, so one sort option always stays
            // selected. Folders-first is enabled for A to Z and Z to A only.
            sortAZ.OnUpdated += delegate(bool _checked)
            {
                if (_checked)
                {
                    m_filter.SortType = eSortType.AtoZ;
                    sortZA.SetChecked(false);
                    sortCustom.SetChecked(false);
                    foldersFirst.Deactivated = false;
                }
                else
                {
                    sortAZ.SetChecked(true);
                }
            };
            sortZA.OnUpdated += delegate(bool _checked)
            {
                if (_checked)
                {
                    m_filter.SortType = eSortType.ZtoA;
                    sortAZ.SetChecked(false);
                    sortCustom.SetChecked(false);
                    foldersFirst.Deactivated = false;
                }
                else
                {
                    sortZA.SetChecked(true);
                }
            };
            sortCustom.OnUpdated += delegate(bool _checked)
            {
                if (_checked)
                {
                    m_filter.SortType = eSortType.Custom;
                    sortAZ.SetChecked(false);
                    sortZA.SetChecked(false);
                    foldersFirst.Deactivated = true;
                }
                else
                {
                    sortCustom.SetChecked(true);
                }
            };

            foldersFirst.Checked = m_filter.FoldersFirst;
            // Folders-first is disabled under the Custom sort, which matches what the sortCustom
            // handler does.
            foldersFirst.Deactivated = m_filter.SortType == eSortType.Custom;
            foldersFirst.OnValueChanged += delegate
            {
                m_filter.FoldersFirst = foldersFirst.Checked;
            };

            // add asset type options

            CheckBox allTypesCheck = null;
            List<CheckBox> typeChecks = null;

            if (bTypeFilter)
            {
                m_typeHeader = new CollapseHeader("AssetBrowser_AssetType", m_stack, WindowInterface);
                m_typeHeader.Expanded = m_bTypesExpanded;
                var typestack = m_typeHeader.Stack;

                allTypesCheck = AddCheckBox("AssetBrowser_AllTypes", typestack);
                // An empty Types list means no type restriction, so "All types" starts checked
                // exactly when no type is selected.
                allTypesCheck.Checked = !m_filter.Types.Any();

                typeChecks = new List<CheckBox>(types.Count);
                foreach (var d in types)
                {
                    var cbAsset = new CheckBox();
                    cbAsset.LocalisedLabel = d.localisedName;
                    cbAsset.StyleName = "ab_filtermenu_checkbox";

                    // The Tag holds the resource Type, which lets the change handler rebuild the
                    // filter from the checkboxes alone.
                    cbAsset.Tag = d.type;
                    cbAsset.Checked = m_filter.Types.Contains(d.type);

                    AddRowGadget(cbAsset, typestack);
                    typeChecks.Add(cbAsset);

                    // Rebuilds the whole Types list from every type checkbox and assigns a new
                    // list, rather than adding or removing one entry. For example, with two boxes
                    // checked, Types becomes a list of those two Types and "All types" is
                    // unchecked; with none checked, it becomes empty and "All types" is
                    // re-checked.
                    cbAsset.OnValueChanged += delegate
                    {
                        bool bCheckedAny = typeChecks.Any(_cb => _cb.Checked);
                        allTypesCheck.SetChecked(!bCheckedAny);

                        var newfilter = new List<Type>();
                        foreach (var cb in typeChecks)
                        {
                            if (cb.Checked)
                                newfilter.Add((Type)cb.Tag);
                        }

                        m_filter.Types = newfilter;
                    };
                }

                // Checking "All types" clears each type box and sets an empty list. An attempt to
                // uncheck it is reverted, since "no type" and "all types" are the same filter.
                allTypesCheck.OnValueChanged += delegate
                {
                    if (allTypesCheck.Checked)
                    {
                        foreach (var cb in typeChecks) { cb.SetChecked(false); }
                        m_filter.Types = new List<Type>();
                    }
                    else
                    {
                        allTypesCheck.SetChecked(true);
                    }
                };
            } // end type filter

            // add tags options
            m_tagHeader = new CollapseHeader("AssetBrowser_Tags", m_stack, WindowInterface);
            m_tagHeader.Expanded = m_bTagsExpanded;
            var tagstack = m_tagHeader.Stack;

            // Sorted with the default string comparison, so the tag rows appear alphabetically.
            tags.Sort();
            var tagChecks = new List<CheckBox>(tags.Count);
            foreach (var t in tags)
            {
                var tag = new CheckBox(t);
                tag.StyleName = "ab_filtermenu_checkbox";
                tag.Checked = m_filter.TagList.Contains(t);
                tag.Tag = t;
                AddRowGadget(tag, tagstack);
                tagChecks.Add(tag);

                // As with types, every change rebuilds TagList from all the tag checkboxes in
                // display order.
                tag.OnValueChanged += delegate
                {
                    var newfilter = new List<string>();
                    foreach (var cb in tagChecks)
                    {
                        if (cb.Checked)
                            newfilter.Add((string)cb.Tag);
                    }
                    m_filter.TagList = newfilter;
                };
            }
    
            // Resets the checkbox states first and then calls ResetFilter on the shared
            // parameters. The type controls are only touched when the type section exists.
            clearButton.OnButtonClick += delegate
            {
                if (bTypeFilter)
                {
                    allTypesCheck.SetChecked(true);
                    foreach (var cb in typeChecks) { cb.SetChecked(false); }
                }
                foreach (var cb in tagChecks) { cb.SetChecked(false); }

                m_filter.ResetFilter();
            };
            window_client_panel.AddChildGadget(m_stack);

            // using a tag here as a ref to 'this' to keep it alive while firing off callbacks and avoid using member variables
            m_window.Tag = this;
            // Runs layout before the rects below are read, so RelativeClipRect and
            // RelativeContentRect hold current sizes.
            m_window.UpdateLayout();

            // compensate the window size for the height difference between the content and clip area
            var height2 = m_window.Height.value - window_client_panel.RelativeClipRect.h + m_stack.RelativeContentRect.h + 2;
            m_window.Height = new GUIAlignmentInput(height2, eGUIAlignmentMode.kGUIAlignmentModePixel);
            m_window.Width = new GUIAlignmentInput(kFilterMenuWidth * GUILayout.DPIPixelToScreenConversion, eGUIAlignmentMode.kGUIAlignmentModePixel);

            // then recalculates the size of the stack panel

            m_stack.OnPostLayoutUpdate += StackLayoutUpdate;

            m_window.OnFocus += delegate(bool _focused)
            {
                if (!_focused)
                {
                    if (m_typeHeader != null)
                        m_bTypesExpanded = m_typeHeader.Expanded;
                    if (m_tagHeader != null)
                        m_bTagsExpanded = m_tagHeader.Expanded;
                }
            };
        }

        /// <summary>
        /// Applies the same height formula as Init, but only when the layout pass reports an
        /// update. It assigns the height and relays out only when the height actually differs, so a
        /// pass that gives the same height does no further work.
        /// </summary>
        void StackLayoutUpdate(bool _updated, rect _contentArea, rect _clipArea)
        {
            if (_updated)
            {
                // resize window size to a minimum height that won't clip all the stack contents
                var height = m_window.Height.value - m_clientPanel.RelativeClipRect.h + m_stack.RelativeContentRect.h + 2;

                var newheight = new GUIAlignmentInput(height, eGUIAlignmentMode.kGUIAlignmentModePixel);
                if (newheight.value != m_window.Height.value)
                {
                    m_window.Height = newheight;
                    m_window.UpdateLayout();
                }
            }
        }
                
        /// <summary>
        /// Returns the gadget it was given, so a caller can add a gadget and keep using it in one
        /// expression.
        /// </summary>
        private GUIBase AddRowGadget(GUIBase _g, GUIBase _parent)
        {
            _parent.AddChildGadget(_g);
            return _g;
        }

        private void AddLabel(string _locCaption, GUIBase _parent)
        {
            var l = new Label();
            l.LocalisationCaption = _locCaption;
            l.StyleName = "ab_filtermenu_label";
            AddRowGadget(l, _parent);
        }

        /// <summary>
        /// Always appends to the main stack, never inside a collapsible section.
        /// </summary>
        private void AddSeparator()
        {
            var sep = new HorizontalSeparator();
            sep.StyleName = "ab_filtermenu_separator";
            AddRowGadget(sep, m_stack);
        }

        private CheckBox AddCheckBox(string _locCaption, GUIBase _parent)
        {
            var c = new CheckBox();
            c.LocalisedLabel = _locCaption;
            c.StyleName = "ab_filtermenu_checkbox";
            AddRowGadget(c, _parent);
            return c;
        }
        
        /// <summary>
        /// A clickable header from the "CollapseHeader" layout plus its own StackPanel, which sits
        /// directly after the header in the parent stack. Collapsing removes that stack from the
        /// parent, and expanding inserts it again right after the header.
        /// </summary>
        private class CollapseHeader
        {
            public GUIBase HeaderPanel;
            public Label Label;
            public Button Button;
            public StackPanel Stack;

            StackPanel m_parentStack;
                                    
            const string kCollapsedButtonIcon = "Dock\\dock_item_arrowR.png";
            const string kExpandedButtonIcon = "Dock\\dock_item_arrowD.png";

            /// <summary>
            /// Changes the state and the gadgets only when the value differs, so setting it to the
            /// current value, such as true on a new header, does nothing.
            /// </summary>
            public bool Expanded
            {
                get { return m_bExpanded; }

                set
                {
                    if (value != m_bExpanded)
                    {
                        m_bExpanded = !m_bExpanded;
                        ExpandCollapse();
                    }
                }
            }

            /// <summary>
            /// Starts true because the constructor adds Stack to the container, so the initial
            /// state matches a section that is already showing.
            /// </summary>
            private bool m_bExpanded = true;

            public CollapseHeader(string _title, StackPanel _container, IWindowInterface _iwin)
            {
                var layout = _iwin.CreateLayout("CollapseHeader");
                var cHeader = layout[0] as GUIBase;

                Label = cHeader.FindGadget<Label>("label_title");
                // The label and the button ignore the mouse, leaving click handling to
                // HeaderPanel's OnMouseDown.
                Label.HandleMouseEvents = false;

                Button = cHeader.FindGadget<Button>("collapse_button");
                Button.HandleMouseEvents = false;

                Stack = new StackPanel();
                Stack.ResizeMode = eStackPanelResizeMode.kModeTight;
                Stack.StackOrder = eStackOrder.kControlsVertical;
                Stack.Left = new GUIAlignmentInput(0f, eGUIAlignmentMode.kGUIAlignmentModePixel);
                Stack.Top = new GUIAlignmentInput(0f, eGUIAlignmentMode.kGUIAlignmentModePixel);
                Stack.HandleMouseEvents = false;

                HeaderPanel = cHeader;
                HeaderPanel.HandleMouseEvents = true;

                Label.LocalisationCaption = _title;

                // The header is added before its stack, which is the order that ExpandCollapse
                // restores when it reinserts the stack.
                _container.AddChildGadget(cHeader);
                _container.AddChildGadget(Stack);

                m_parentStack = _container;

                // Only a left-button press toggles the section; other buttons are ignored.
                HeaderPanel.OnMouseDown += delegate(float _mousex, float _mousey, eMouseButtons _buttons)
                {
                    if (_buttons.HasFlag(eMouseButtons.Left))
                        Expanded = !Expanded;
                    
                    return;
                };
            }

            private void ExpandCollapse()
            {
                Button.Icon = Expanded ? kExpandedButtonIcon : kCollapsedButtonIcon;

                if (Expanded)
                {
                    // Inserts the stack at the header's index plus one rather than at the end,
                    // because later gadgets, such as the tags header after the type section, must
                    // stay below it.
                    var index = m_parentStack.StackedGadgets.IndexOf(HeaderPanel) + 1;
                    m_parentStack.AddChildGadget(Stack, index);
                }
                else
                {
                    Stack.RemoveFromParent();
                }
            }
        }
    }
}
