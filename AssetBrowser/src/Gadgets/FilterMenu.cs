/*
 * Builds a popup menu that edits the asset browser's sort and filter settings. The settings are a
 * set of sort choices, a folders-first toggle, optional asset-type checkboxes and tag checkboxes.
 * ShowWindow creates an instance, runs Init to build the gadgets and wire their handlers, and then
 * places the popup. Every handler writes directly to the object taken from the module's
 * SortFilterParams, so changes apply while the menu is open. CollapseHeader sections show or hide
 * their rows by inserting or removing a child stack, and their expanded state is copied to static
 * fields when the window loses focus so the next popup reopens the same way. A post-layout
 * callback keeps the window height matched to the content height.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;


namespace SolbeTec.Plugins.AssetBrowser.Gadgets
{
    internal class FilterMenu
    {
        /// <summary>
        /// Width before DPI scaling; Init multiplies it by the window's DPI conversion factor.
        /// </summary>
        private const float kFilterMenuWidth = 210.0f;

        /// <summary>
        /// Static, so the sections' expanded state outlives each popup instance; it is only written
        /// back when the window loses focus.
        /// </summary>
        private static bool m_bTypesExpanded = true;
        private static bool m_bTagsExpanded = true;


        /// <summary>
        /// A clickable header row built from the "CollapseHeader" layout, followed by a stack that
        /// holds the section's rows; collapsing detaches that stack and expanding reinserts it just
        /// below the header.
        /// </summary>
        private class CollapseHeader
        {
            public GUIBase HeaderPanel;
            public Label Label;
            public Button Button;
            public StackPanel Stack;

            /// <summary>
            /// Kept so ExpandCollapse can find the header's position and reinsert Stack there.
            /// </summary>
            private StackPanel m_parentStack;

            /// <summary>
            /// Starts true because the constructor adds Stack to the parent right away, so the
            /// initial state matches what is shown.
            /// </summary>
            private bool m_bExpanded = true;
            /// <summary>
            /// The setter acts only on a real change, so assigning the current value never inserts
            /// Stack a second time or changes the icon.
            /// </summary>
            public bool Expanded { get { return m_bExpanded; } set { if (value != m_bExpanded) { m_bExpanded = !m_bExpanded; ExpandCollapse(); } } }
            private const string kCollapsedButtonIcon = "Dock\\dock_item_arrowR.png";
            private const string kExpandedButtonIcon = "Dock\\dock_item_arrowD.png";

            public CollapseHeader(string _title, StackPanel _container, IWindowInterface _iwin)
            {
                var layoutGroup = _iwin.CreateLayout("CollapseHeader");

                // Assumes the layout's first element is the header row; the title label and
                // collapse button are looked up inside it.
                GUIBase headerRow = layoutGroup[0] as GUIBase;
                this.Label = headerRow.FindGadget<Label>("label_title", true);
                // The label and button ignore the mouse, which leaves the header panel's
                // mouse-down handler to do the toggling.
                Label.HandleMouseEvents = false;

                this.Button = headerRow.FindGadget<Button>("collapse_button", true);
                Button.HandleMouseEvents = false;

                this.Stack = new StackPanel();
                this.Stack.ResizeMode = eStackPanelResizeMode.ResizeAll;
                this.Stack.StackOrder = eStackOrder.TopToBottom;
                this.Stack.Left = GUIMeasurement.NativePixels(0.0f);
                this.Stack.Top = GUIMeasurement.NativePixels(0.0f);
                this.Stack.HandleMouseEvents = false;


                HeaderPanel = headerRow;
                HeaderPanel.HandleMouseEvents = true;
                Label.LocalisationCaption = _title;
                // Header first, then Stack, which is the expanded order that ExpandCollapse
                // restores.
                _container.AddChildGadget(headerRow, -1);
                _container.AddChildGadget(Stack, -1);
                m_parentStack = _container;


                HeaderPanel.OnMouseDown.DoEveryTime((_mousex, _mousey, _buttons) => 
                {
                    // HasFlag is true whenever the left button is among the pressed buttons, even
                    // if others are held too.
                    if (_buttons.HasFlag(eMouseButtons.Left))
                    {
                        Expanded = !Expanded;
                    }

                });
            }

            private void ExpandCollapse()
            {
                Button.Icon = (Expanded) ? kExpandedButtonIcon : kCollapsedButtonIcon;

                if (Expanded)
                {
                    // Inserting at header index + 1 puts the rows directly under their own header
                    // even when other sections follow; for example, a header at index 4 gets its
                    // stack at 5.
                    int index = m_parentStack.StackedGadgets.IndexOf(HeaderPanel) + 1;
                    m_parentStack.AddChildGadget(Stack, index);
                }
                else
                {
                    // Only detaches the stack; its child rows stay in it, so expanding again
                    // restores them.
                    Stack.RemoveFromParent();
                }
            }
        }


        private Colour m_highlightColour = new Colour(4283977031);

        private AssetBrowserModule m_assetBrowser;
        private PopupWindow m_window;
        private StackPanel m_stack;
        private ScrollPanel m_clientPanel;

        private CollapseHeader m_typeHeader;
        private CollapseHeader m_tagHeader;

        private SortFilterParams m_filter;


        private IWindowInterface WindowInterface { get { return m_assetBrowser.Ide.WindowManager; } }


        /// <summary>
        /// Init must run first because it fixes the width that the left position is computed from.
        /// </summary>
        public static Window ShowWindow(AssetBrowserModule _module, point _location)
        {
            FilterMenu filter = new FilterMenu();
            filter.Init(_module);

            PopupWindow win = filter.m_window;

            // Limits the popup to the space below the anchor, less 10; for example, a height of
            // 800 and y = 300 give a maximum of 490.
            float height = IDE.WindowManager.Height - _location.y - 10;
			win.MaxHeight = GUIMeasurement.NativePixels(height);
            // Subtracting the width aligns the popup's right edge with the anchor's x.
            win.Left = GUIMeasurement.NativePixels(_location.x - win.Width.ToPixels(win));
            win.Top = GUIMeasurement.NativePixels(_location.y);
            win.ActivatePopup(true, -1);
            return filter.m_window;
        }

        private void Init(AssetBrowserModule _module)
        {
            m_assetBrowser = _module;
            m_filter = m_assetBrowser.SortFilterParams;

            m_window = new PopupWindow();
            m_window.StyleName = "ab_drop_shadow";
            m_window.DestroyOnClose = true;


            //--------------------------------------------------------
            //Create from GUI MLayout:
            var layout = WindowInterface.CreateLayout("ABPopupFrame");

            // The layout's first element is the frame gadget holding the title bar, close button
            // and scroll panel.
            var iGadget = layout[0] as GUIBase;

            // set title and close button
            iGadget.FindGadget<TitleBar>("title_bar", true).LocaliseTitle = "AssetBrowser_Filters";

            var panel = iGadget.FindGadget<ScrollPanel>("client_panel", true);
            panel.ScrollPanelFlags = eScrollPanelFlags.VerticalScroll | eScrollPanelFlags.HorizontalScroll;

            var closeButton = iGadget.FindGadget<Button>("close_button", true);
            closeButton.RequestDisabled = true;

            m_window.AddChildGadget(iGadget, true);
            m_window.ClientPanel = panel;
            m_clientPanel = panel;

            // The asset-type section exists only when the asset tree allows type filtering;
            // otherwise allTypesCheck, typeChecks and m_typeHeader stay null, and the clear
            // handler checks the same flag.
            bool bTypeFilter = m_assetBrowser.AssetTree.AllowTypeFilter;
            var assetTypes = AssetHelper.GetResourceTypes();
            List<String> tagsList =  TagsManager.AllTags.ToList();

            //Building list:
            m_stack = new StackPanel();
            m_stack.ResizeMode = eStackPanelResizeMode.ResizeAll;
            m_stack.StackOrder = eStackOrder.TopToBottom;
            m_stack.Top = GUIMeasurement.NativePixels(0.0f);
            m_stack.Left = GUIMeasurement.NativePixels(0.0f);
            m_stack.HandleMouseEvents = false;


            var clearButton = new Button();
            clearButton.LocalisedLabel = "AssetBrowser_ClearFilters";
            clearButton.StyleName = "ab_filtermenu_button";
            m_stack.AddChildGadget(clearButton);

            AddSeparator();

            // The three sort checkboxes act as one choice: each is checked from the current
            // SortType, and the handlers below keep exactly one ticked.
            var sortCustom = AddCheckBox("AssetBrowser_SortCustom", m_stack);
            sortCustom.Checked = (m_filter.SortType == eSortType.Custom);
            var sortAZ = AddCheckBox("AssetBrowser_SortAZ", m_stack);
            sortAZ.Checked = (m_filter.SortType == eSortType.AtoZ);
            var sortZA = AddCheckBox("AssetBrowser_SortZA", m_stack);
            sortZA.Checked = (m_filter.SortType == eSortType.ZtoA);
            var foldersFirst = AddCheckBox("AssetBrowser_SortGroupFirst", m_stack);

            // Ticking sets the sort type and unticks the other two; unticking the active choice
            // re-ticks it, so the sort can't be left unset.
            sortAZ.OnUpdated.DoEveryTime((_checked) =>
            {
                if (_checked) 
                { 
                    m_filter.SortType = eSortType.AtoZ; 
                    sortZA.SetChecked(false); 
                    sortCustom.SetChecked(false);
                    foldersFirst.Deactivated = false;
                }
                else { sortAZ.SetChecked(true); }
            });

            sortZA.OnUpdated.DoEveryTime((_checked) =>
            {
                if (_checked) 
                { 
                    m_filter.SortType = eSortType.ZtoA; 
                    sortAZ.SetChecked(false); 
                    sortCustom.SetChecked(false);
                    foldersFirst.Deactivated = false;
                }
                else { sortZA.SetChecked(true); }
            });

            // Custom sort deactivates folders-first, and the other two sorts reactivate it.
            sortCustom.OnUpdated.DoEveryTime((_checked) =>
            {
                if (_checked) 
                { 
                    m_filter.SortType = eSortType.Custom; 
                    sortAZ.SetChecked(false); 
                    sortZA.SetChecked(false);
                    foldersFirst.Deactivated = true;
                }
                else { sortCustom.SetChecked(true); }
            });

            foldersFirst.Checked = m_filter.FoldersFirst;
            // Matches the deactivated state to the sort type already in the filter, before any
            // handler runs.
            foldersFirst.Deactivated = (m_filter.SortType == eSortType.Custom);
            foldersFirst.OnValueChanged.DoEveryTime((_value) => 
            {
                // Reads Checked from the checkbox itself rather than using the event value.
                m_filter.FoldersFirst = foldersFirst.Checked;
            });


            //Asset Types
            CheckBox allTypesCheck = null;
            // Declared outside the if block so the clear button's handler can reach them.
            List<CheckBox> typeChecks = null;
            StackPanel stack;
            if (bTypeFilter)
            {
                m_typeHeader = new CollapseHeader("AssetBrowser_AssetType", m_stack, WindowInterface);
                m_typeHeader.Expanded = m_bTypesExpanded;
                stack = m_typeHeader.Stack;


                allTypesCheck = AddCheckBox("AssetBrowser_AllTypes", stack);
                // An empty Types list is treated as "all types", so "All types" starts ticked only
                // when no type is selected.
                allTypesCheck.Checked = !m_filter.Types.Any();
                typeChecks = new List<CheckBox>(assetTypes.Count);

                foreach(var assetData in assetTypes)
                {
                    var check = new CheckBox();
                    check.LocalisedLabel = assetData.localisedName;
                    check.StyleName = "ab_filtermenu_checkbox";
                    // The Type is kept in Tag so the handler can rebuild the filter list from the
                    // checkboxes.
                    check.Tag = assetData.type;
                    check.Checked = m_filter.Types.Contains(assetData.type);
                    AddRowGadget(check, stack);
                    typeChecks.Add(check);

                    // Rebuilds the whole Types list from every type checkbox on each change; "All
                    // types" is ticked exactly when none are. For example, unticking the last
                    // selected type ticks "All types" and sets Types to an empty list.
                    check.OnValueChanged.DoEveryTime((_value) => 
                    { 
                        bool anyChecked = typeChecks.Any(_cb => _cb.Checked);
                        allTypesCheck.SetChecked(!anyChecked);

                        List<Type> typesList = new List<Type>();
                        foreach(var ch in typeChecks)
                        {
                            if (ch.Checked)
                            {
                                typesList.Add((Type)ch.Tag);
                            }
                        }
                        m_filter.Types = typesList;
                    });
                }


                // Ticking "All types" unticks each type and empties the list; unticking it
                // directly re-ticks it, so it only goes off when a specific type is ticked.
                allTypesCheck.OnValueChanged.DoEveryTime((_value) =>
                {
                    if (allTypesCheck.Checked)
                    {
                        foreach(var ch in typeChecks)
                        {
                            ch.SetChecked(false);
                        }
                        m_filter.Types = new List<Type>();
                    }
                    else
                    {
                        allTypesCheck.SetChecked(true);  
                    }
                });
            }


            //Tags
            m_tagHeader = new CollapseHeader("AssetBrowser_Tags", m_stack, WindowInterface);
            m_tagHeader.Expanded = m_bTagsExpanded;
            stack = m_tagHeader.Stack;

            // Sorted with the default string comparer, so both the rows and the rebuilt TagList
            // follow that order.
            tagsList.Sort();
            List<CheckBox> tagChecks = new List<CheckBox>(tagsList.Count);;

            foreach (var tag in tagsList)
            {
                // The caption is the raw tag text, not a localisation key.
                var check = new CheckBox(tag);
                check.StyleName = "ab_filtermenu_checkbox";
                check.Checked = m_filter.TagList.Contains(tag);
                check.Tag = tag;
                AddRowGadget(check, stack);
                tagChecks.Add(check);

                // Like the type handler, rebuilds TagList from all tag checkboxes rather than
                // adding or removing a single tag.
                check.OnValueChanged.DoEveryTime((_value) => 
                { 
                    List<string> tagsList = new List<string>();
                    foreach(var ch in tagChecks)
                    {
                        if (ch.Checked)
                        {
                            tagsList.Add((string)ch.Tag);
                        }
                    }
                    m_filter.TagList = tagsList;
                });
            }

            // Resets the visible checkboxes first and then the filter itself; type boxes are
            // touched only when that section was built.
            clearButton.OnButtonClick.DoEveryTime(() =>
            {
                if (bTypeFilter)
                {
                    allTypesCheck.SetChecked(true);
                    foreach(CheckBox tc in typeChecks)
                    {
                        tc.SetChecked(false);
                    }
                }

                foreach(CheckBox cb in tagChecks)
                {
                    cb.SetChecked(false);
                }

                m_filter.ResetFilter();
            });


            panel.AddChildGadget(m_stack);
            // Makes the window refer back to this menu instance.
            m_window.Tag = this;

            // Fixed width scaled by the DPI conversion factor, set before the first layout so the rows take the menu's width.
            m_window.Width = new GUIMeasurement(kFilterMenuWidth * m_window.DPIPixelToScreenConversion, eGUIMeasurementMode.Pixel);
            // Layout runs once here so the clip and content rectangles read below are measured at
            // the final width.
            m_window.UpdateLayout();

            // Window height minus the panel's visible height plus the full stack height (+2) sizes
            // the window to show every row. For example, 300 - 250 + (400 + 2) gives 452.
            float winH = (m_window.Height.ToPixels(m_window) - panel.RelativeClipRect.h) + (m_stack.RelativeContentRect.h + 2.0f);
            m_window.Height = new GUIMeasurement(winH, eGUIMeasurementMode.Pixel);

            // Re-sizes the window after later layouts, such as when a section is expanded or
            // collapsed.
            m_stack.OnPostLayoutUpdate.DoEveryTime(StackLayoutUpdate);

            // Saves the expanded states on focus loss; the type header is null when type filtering
            // is off.
            m_window.OnFocus.DoEveryTime(_focused => 
            {
                if (!_focused)
                {
                    if (m_typeHeader != null)
                    {
                        m_bTypesExpanded = m_typeHeader.Expanded;
                    }
                    if (m_tagHeader != null)
                    {
                        m_bTagsExpanded = m_tagHeader.Expanded;
                    }
                }
            });
        }

        /// <summary>
        /// Uses the same height formula as Init, but sets the height and re-runs layout only when
        /// the pixel height actually changes, so once the size settles a layout pass does not
        /// trigger another one.
        /// </summary>
        private void StackLayoutUpdate(bool _updated, rect _contentArea, rect _clipArea)
        {
            if (_updated)
            {
                //only interested in height
                float winH = (m_window.Height.ToPixels(m_window) - m_clientPanel.RelativeClipRect.h) + (m_stack.RelativeContentRect.h + 2.0f);
                GUIMeasurement newWinH = new GUIMeasurement(winH, eGUIMeasurementMode.Pixel);
                if (newWinH.ToPixels(m_window) != m_window.Height.ToPixels(m_window))
                {
                    m_window.Height = newWinH;
                    m_window.UpdateLayout();
                }
            }
        }


        #region Building

        /// <summary>
        /// Appends the gadget as the parent's last child and returns it unchanged.
        /// </summary>
        private GUIBase AddRowGadget(GUIBase _g, GUIBase _parent)
        {
            _parent.AddChildGadget(_g);
            return _g;
        }

        private void AddLabel(string _locCaption, GUIBase _parent)
        {
            var label = new Label();
            label.LocalisationCaption = _locCaption;
            label.StyleName = "ab_filtermenu_label";

            AddRowGadget(label, _parent);
        }
        /// <summary>
        /// Separators always go into the top-level stack, never into a section.
        /// </summary>
        private void AddSeparator()
        {
            var separator = new HorizontalSeparator();
            separator.StyleName = "ab_filtermenu_separator";

            AddRowGadget(separator, m_stack);
        }
        /// <summary>
        /// Adds a checkbox with the menu's checkbox style to the end of the given parent and
        /// returns it so the caller can set its state and handlers.
        /// </summary>
        private CheckBox AddCheckBox(string _locCaption, GUIBase _parent)
        {
            CheckBox cbox = new CheckBox();
            cbox.LocalisedLabel = _locCaption;
            cbox.StyleName = "ab_filtermenu_checkbox";

            AddRowGadget(cbox, _parent);

            return cbox;
        }

        #endregion
    }
}
