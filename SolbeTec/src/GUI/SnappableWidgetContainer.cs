/*
 * Lays out keyed snappable widgets on a grid around a centre cell that holds the non-snappable
 * widgets. Each snappable widget docks left, right, top or bottom, optionally with a DockSplitter,
 * or floats in its own desktop window. RebuildLayout clears the grid and rebuilds it from current
 * orientations whenever widgets are added or an orientation changes, unless m_ignoreLayoutChange
 * is set. WidgetsInfo holds per-widget splitter, hidden state and last floating bounds, and a
 * SnappableDesktopId of -1 means no open window. Layout, orientations and floating bounds can be
 * saved to and restored from XML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using SolbeTec.Resources;
using SolbeTec.Plugins;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Graphics;


namespace SolbeTec.GUI
{
    /// <summary>
    /// Container for snappable widgets.
    /// </summary>
    public class SnappableWidgetContainer : Grid
    {
        /// <summary>
        /// Attribute and element names shared by SaveProjectLayout and LoadProjectLayout; changing
        /// them makes previously saved layouts unreadable.
        /// </summary>
        const string LAYOUT_KEY_GRID_ROW = "grid_rowlayout";
        const string LAYOUT_KEY_GRID_COL = "grid_columnlayout";
        const string LAYOUT_KEY_WIDGETS = "SnappableWidgets";
        const string LAYOUT_KEY_WIDGET = "Widget";
        const string LAYOUT_KEY_WIDGET_ID = "Id";
        const string LAYOUT_KEY_WIDGET_ORIENTATION = "Orientation";
        const string LAYOUT_KEY_WINDOW_X = "WindowX";
        const string LAYOUT_KEY_WINDOW_Y = "WindowY";
        const string LAYOUT_KEY_WINDOW_W = "WindowW";
        const string LAYOUT_KEY_WINDOW_H = "WindowH";

        /// <summary>
        /// Keyed by the id passed to AddSnappableWidget; the same id is what a saved layout uses to
        /// find the widget again on load.
        /// </summary>
        public Dictionary<string, ISnappableWidget> SnappableWidgets { get; private set; } = new Dictionary<string, ISnappableWidget>();
        /// <summary>
        /// Entries are created lazily by RebuildLayout and never removed here; ShowHideWidget and
        /// the collapse pass in LoadProjectLayout skip widgets that have no entry yet.
        /// </summary>
        private Dictionary<ISnappableWidget, WidgetInfo> WidgetsInfo = new Dictionary<ISnappableWidget, WidgetInfo>();
        /// <summary>
        /// All of these are placed in the single centre cell on every rebuild, so they share it.
        /// </summary>
        public List<GUIBase> OtherWidgets { get; private set; } = new List<GUIBase>();

        private ModulePackage m_module;

        /// <summary>
        /// Gadget whose focus brings floating windows forward and which receives focus when a
        /// floating window is focused; when null neither happens.
        /// </summary>
        private GUIBase m_focusGadget;
        /// <summary>
        /// Set while LoadProjectLayout applies saved orientations so that each change does not
        /// trigger its own RebuildLayout; one rebuild follows at the end.
        /// </summary>
        private bool m_ignoreLayoutChange = false;
        /// <summary>
        /// Bounds of a floating desktop; the defaults match the fallback size ShowFloatingDesktop
        /// uses when the widget has no measured size.
        /// </summary>
        private class FloatingWindowInfo
        {
            public int X = 0;
            public int Y = 0;
            public int W = 1024;
            public int H = 768;
        }
        private class WidgetInfo
        {
            /// <summary>
            /// Splitter assigned by the last rebuild; null for floating widgets or when
            /// UseSplitters is false, in which case hiding a docked widget only sets Hidden.
            /// </summary>
            public DockSplitter splitter = null;
            public bool Hidden = false;
            public bool wasCollapsed = false; // this is for Hide()...was this collapsed when hidden?
            /// <summary>
            /// Bounds captured when the floating window last closed; reapplied when the widget is
            /// shown again, and saved when no window is open.
            /// </summary>
            public FloatingWindowInfo FloatingDeskPos; // floating desktop
        }

        /// <summary>
        /// Read only by RebuildLayout, so a change takes effect on the next rebuild.
        /// </summary>
        public bool UseSplitters { get; set; } = true;

        public SnappableWidgetContainer(ModulePackage _ide, GUIBase _focusGadget, string _styleName = "snappable_widget_container")
            : base("SnappableWidgetContainer", _styleName)
        {
            m_module = _ide;
            m_focusGadget = _focusGadget;
            // Subscribes to the focus gadget's focus events; Destroy removes this subscription.
            Init();
        }

        private void Init()
        {
            if (m_focusGadget != null)
                m_focusGadget.OnFocus.DoEveryTime(OnFocusChanged);
        }

        /// <summary>
        /// On gaining focus, every widget floating in an open desktop has its window restored from
        /// minimised and brought to the front; losing focus does nothing.
        /// </summary>
        private void OnFocusChanged(bool _focus)
        {
            if (_focus)
            {
                // Pop up any floating desktops
                foreach (var widget in this.SnappableWidgets.Values)
                {
                    if (widget.SnappableOrientation == eSnappableWidgetOrientation.Floating && widget.SnappableDesktopId != -1)
                    {
                        var desktop = SolbeTec.Graphics.DesktopManager.Get(widget.SnappableDesktopId);
                        if (desktop != null)
                        {
                            if (desktop.WindowState == global::Core.CoreOS.Graphics.WindowState.Minimized)
                                desktop.WindowState = global::Core.CoreOS.Graphics.WindowState.Normal;
                            Graphics.DesktopManager.BringToFront(widget.SnappableDesktopId);
                        }
                    }
                }
            }
        }

        public void AddSnappableWidget(ISnappableWidget _widget, string _id)
        {
            // Dictionary.Add throws if the id is already registered, so each id can be added only
            // once.
            this.SnappableWidgets.Add(_id, _widget);
            _widget.SnappableContainer = this;

            // Orientation changes rebuild the whole grid, because moving a widget to another side
            // changes the row and column counts.
            _widget.OnSnappableOrientationChanged.DoEveryTime(
                (eSnappableWidgetOrientation a) =>
                {
                    if (!m_ignoreLayoutChange)
                        RebuildLayout();
                }
            );

            // Show/hide requests need no rebuild; they collapse the splitter or close the floating
            // window instead.
            _widget.OnSnappableToggleDisplay.DoEveryTime(
                (bool _show, bool _animate) =>
                {
                    ShowHideWidget(_widget, _show, _animate);
                }
            );

            if (!m_ignoreLayoutChange)
                RebuildLayout();
        }

        /// <summary>
        /// Shows or hides a widget without changing its orientation. Floating widgets have their
        /// window closed, or reopened at the bounds recorded when it closed. Docked widgets have
        /// their splitter collapsed and disabled; on show it is expanded again only if it was not
        /// already collapsed before hiding, so a panel the user collapsed stays collapsed.
        /// </summary>
        private void ShowHideWidget(ISnappableWidget _widget, bool _show, bool _animate)
        {
            WidgetInfo info;
            // WidgetInfo exists only after a RebuildLayout has seen the widget, so earlier
            // requests are dropped without updating Hidden.
            if (!WidgetsInfo.TryGetValue(_widget, out info))
                return;

            if (_widget.SnappableOrientation == eSnappableWidgetOrientation.Floating)
            {
                if (_show)
                {
                    ShowFloatingDesktop(_widget);
                    // The recorded bounds replace the default placement ShowFloatingDesktop chose;
                    // when a window was already open, ShowFloatingDesktop returns it and the
                    // bounds are applied to it as well.
                    if (info.FloatingDeskPos != null)
                    {
                        var desktop = DesktopManager.Get(_widget.SnappableDesktopId);
                        if (desktop != null)
                        {
                            desktop.SetPosition(info.FloatingDeskPos.X, info.FloatingDeskPos.Y);
                            desktop.SetSize(info.FloatingDeskPos.W, info.FloatingDeskPos.H);
                        }
                    }
                }
                else
                {
                    (_widget as GUIBase).RemoveFromParent();
                    // CloseFloatingDesktop records the window bounds into FloatingDeskPos before
                    // the deferred close, so a later show can reopen it in the same place.
                    CloseFloatingDesktop(_widget);
                }
            }
            else if (info.splitter != null)
            {
                if (_show)
                {
                    // Restore from collapsed, unless it was collapsed when hidden
                    if (!info.wasCollapsed)
                        info.splitter.Expand();
                    info.splitter.RequestDisabled = false;
                }
                else
                {
                    // Remembered so that showing again does not expand a panel that was already
                    // collapsed.
                    info.wasCollapsed = info.splitter.IsCollapsed;
                    info.splitter.Collapse();
                    info.splitter.RequestDisabled = true;
                }
            }
            // SaveProjectLayout reads Hidden and skips saving grid sizes while any widget is
            // hidden.
            info.Hidden = !_show;
        }

        public void AddNonSnappableWidget(GUIBase _otherWidget)
        {
            this.OtherWidgets.Add(_otherWidget);
            if (!m_ignoreLayoutChange)
                RebuildLayout();
        }

        /// <summary>
        /// Empties the grid: detaches docked and non-snappable widgets, drops the splitters and
        /// removes all rows and columns. Widgets floating in an open desktop stay in that desktop's
        /// panel, so a rebuild does not pull them out of their windows.
        /// </summary>
        private void ResetGridLayout()
        {
            // remove existing child gadgets
            foreach (var widget in this.SnappableWidgets.Values)
            {
                if (widget.SnappableOrientation != eSnappableWidgetOrientation.Floating || widget.SnappableDesktopId == -1)
                {
                    var g = widget as GUIBase;
                    if (g != null)
                        g.RemoveFromParent();
                }
            }

            foreach (var widget in this.OtherWidgets)
                widget.RemoveFromParent();

            RemoveSplitters();

            while (this.NumRows > 0)
                this.RemoveRow(0);

            while (this.NumColumns > 0)
                this.RemoveColumn(0);
        }

        /// <summary>
        /// Rebuilds the grid layout based on snappable/non-snappable widgets.
        /// </summary>
        public void RebuildLayout()
        {
            // Rebuilding from scratch replaces the current row and column sizes with fresh
            // layouts; LoadProjectLayout reapplies saved sizes after calling this.
            ResetGridLayout();

            // add rows & columns
            int numColumns = 1;
            // numRows counts grid columns and numColumns counts grid rows: one for the centre plus
            // one per docked side. For example, left and top docks give two columns and two rows.
            int numRows = 1;

            // Only the first widget found for each side decides whether that side exists and
            // supplies its size; dictionary enumeration order decides which is first.
            var widgetLeft = SnappableWidgets.Values.FirstOrDefault((w) => { return w.SnappableOrientation == eSnappableWidgetOrientation.Left; });
            var widgetRight = SnappableWidgets.Values.FirstOrDefault((w) => { return w.SnappableOrientation == eSnappableWidgetOrientation.Right; });
            var widgetTop = SnappableWidgets.Values.FirstOrDefault((w) => { return w.SnappableOrientation == eSnappableWidgetOrientation.Top; });
            var widgetBottom = SnappableWidgets.Values.FirstOrDefault((w) => { return w.SnappableOrientation == eSnappableWidgetOrientation.Bottom; });
            var hasLeftWidget = widgetLeft != null;
            var hasRightWidget = widgetRight != null;
            var hasTopWidget = widgetTop != null;
            var hasBottomWidget= widgetBottom != null;

            if (hasLeftWidget)
                ++numRows;
            if (hasRightWidget)
                ++numRows;
            if (hasTopWidget)
                ++numColumns;
            if (hasBottomWidget)
                ++numColumns;

            // Build column / row layouts
            GridLayout[] columnLayouts = Enumerable.Repeat(
                new GridLayout(1, eGridLayoutMode.RemainderProportion),
                numRows).ToArray();
            GridLayout[] rowLayouts = Enumerable.Repeat(
                new GridLayout(1, eGridLayoutMode.RemainderProportion),
                numColumns).ToArray();
            // Enumerable.Repeat fills every slot with one shared GridLayout instance; a docked
            // widget's own SnappableGridLayout, when set, replaces the outermost slot on its side,
            // while the centre keeps the shared remainder-proportion entry.
            if (widgetLeft?.SnappableGridLayout != null)
                columnLayouts[0] = widgetLeft.SnappableGridLayout;
            if (widgetRight?.SnappableGridLayout != null)
                columnLayouts[columnLayouts.Length - 1] = widgetRight.SnappableGridLayout;
            if (widgetTop?.SnappableGridLayout != null)
                rowLayouts[0] = widgetTop.SnappableGridLayout;
            if (widgetBottom?.SnappableGridLayout != null)
                rowLayouts[rowLayouts.Length - 1] = widgetBottom.SnappableGridLayout;

            // Set the actual layouts
            for (int c = 0; c < numRows; ++c)
                this.InsertColumn(c, columnLayouts[c]);

            // Row 0 is the top dock when there is one and the last row the bottom dock, mirroring
            // the column order above.
            for (int r = 0; r < numColumns; ++r)
                this.InsertRow(r, rowLayouts[r]);

            // add the splitters after the row/col config is set up - splitters count as part of the row/col

            DockSplitter leftSplitter = null;
            // These stay null when UseSplitters is false or the side is empty; below they are
            // copied into each widget's WidgetInfo.
            DockSplitter rightSplitter = null;
            DockSplitter topSplitter = null;
            DockSplitter bottomSplitter = null;
            if (UseSplitters)
            {
                // The left splitter sits in column 1, and the right splitter in column 2 when
                // there is a left dock or column 1 otherwise; both span every row. Top and bottom
                // splitters follow the same pattern across rows and span every column.
                if (hasLeftWidget)
                {
                    leftSplitter = this.AddDockSplitter(eGUIDirection.Vertical, 0, 1, numColumns, 1); // always after the left widget, on the left of the main item
                    // Left and top splitters are anchored to and resize the first slot, right and
                    // bottom ones the last slot, matching where those docks are placed.
                    leftSplitter.Anchor = eDockSplitterAnchor.First;
                    leftSplitter.SplitterFlags = eGridSplitterFlags.ResizeFirst;
                }
                if (hasRightWidget)
                {
                    rightSplitter = this.AddDockSplitter(eGUIDirection.Vertical, 0, hasLeftWidget ? 2 : 1, numColumns, 1);
                    rightSplitter.Anchor = eDockSplitterAnchor.Last;
                    rightSplitter.SplitterFlags = eGridSplitterFlags.ResizeLast;
                }
                if (hasTopWidget)
                {
                    topSplitter = this.AddDockSplitter(eGUIDirection.Horizontal, 1, 0, 1, numRows);
                    topSplitter.Anchor = eDockSplitterAnchor.First;
                    topSplitter.SplitterFlags = eGridSplitterFlags.ResizeFirst;
                }
                if (hasBottomWidget)
                {
                    bottomSplitter = this.AddDockSplitter(eGUIDirection.Horizontal, hasTopWidget ? 2 : 1, 0, 1, numRows);
                    bottomSplitter.Anchor = eDockSplitterAnchor.Last;
                    bottomSplitter.SplitterFlags = eGridSplitterFlags.ResizeLast;
                }
            }

            // insert child gadgets
            foreach (var widget in this.SnappableWidgets.Values)
            {
                var gwidget = widget as GUIBase;
                if (gwidget != null)
                {
                    WidgetInfo info;
                    // Created the first time a rebuild sees the widget and then reused, so Hidden,
                    // wasCollapsed and saved floating bounds survive rebuilds; only the splitter
                    // reference is replaced.
                    if (!WidgetsInfo.TryGetValue(widget, out info))
                    {
                        info = new WidgetInfo();
                        WidgetsInfo[widget] = info;
                    }
                    // add to grid according to layout
                    switch (widget.SnappableOrientation)
                    {
                        case eSnappableWidgetOrientation.Left:
                            // Left and right docks span every row in the first or last column; top
                            // and bottom docks span every column in the first or last row.
                            this.AddChildGadget(gwidget, 0, 0, numColumns, 1);
                            info.splitter = leftSplitter;
                            break;

                        case eSnappableWidgetOrientation.Right:
                            this.AddChildGadget(gwidget, 0, numRows - 1, numColumns, 1);
                            info.splitter = rightSplitter;
                            break;

                        case eSnappableWidgetOrientation.Top:
                            this.AddChildGadget(gwidget, 0, 0, 1, numRows);
                            info.splitter = topSplitter;
                            break;

                        case eSnappableWidgetOrientation.Bottom:
                            this.AddChildGadget(gwidget, numColumns - 1, 0, 1, numRows);
                            info.splitter = bottomSplitter;
                            break;

                        case eSnappableWidgetOrientation.Floating:
                            // Only add if no other window is displaying us
                            ShowFloatingDesktop(widget);
                            info.splitter = null;
                            break;
                    }

                    // A widget that was floating and now docks has its window closed on the next
                    // pre-process pass, and its bounds are kept for the next time it floats.
                    if (widget.SnappableOrientation != eSnappableWidgetOrientation.Floating
                        && widget.SnappableDesktopId != -1)
                    {
                        // Not floating any more - close the it from its floating dock
                        CloseFloatingDesktop(widget);
                    }
                }
            }

            // Add 'other' non-snappable widgets in right place according to what's snappable
            int centreRow = 0;
            // The centre cell comes after the left and top docks; right and bottom docks come
            // after it and do not shift it. With only a right dock, the centre is row 0, column 0.
            int centreColumn = 0;
            if (hasLeftWidget)
                centreColumn = 1;
            if (hasTopWidget)
                centreRow = 1;
            foreach (var widget in OtherWidgets)
                AddChildGadget(widget, centreRow, centreColumn, 1, 1);

            DirtyLayout();
            RequireRender = true;
        }

        /// <summary>
        /// Opens a desktop window for a floating widget, or returns the one already open. The
        /// window takes the widget's content size and the container's global position (or
        /// atPosition), converted from pixels to points by dividing by the scale factor: at a
        /// factor of 2, a 1024-pixel-wide widget opens 512 points wide. The widget moves into the
        /// window's stack panel and its desktop id is recorded. Returns null if the new window
        /// cannot be looked up.
        /// </summary>
        private Desktop ShowFloatingDesktop(ISnappableWidget snappable, ipoint atPosition = null)
        {
            var gwidget = snappable as GUIBase;

            if (snappable.SnappableDesktopId != -1)
                return Graphics.DesktopManager.Get(snappable.SnappableDesktopId);

            // Must properly update the widget to allow correct sizes if there's a split container (e.g one widget takes up all space)
            if (gwidget.parent != null)
                gwidget.parent.EarlyUpdateChildGadget(gwidget);
            int contentW = (int)gwidget.RelativeContentRect.w;
            int contentH = (int)gwidget.RelativeContentRect.h;
            if (contentW == 0 || contentH == 0)
            {
                // something's gone wrong, so use default/previous size which should look about right
                contentW = 1024;
                contentH = 768;
            }

            // Create a new popout window
            ipoint adjustedGlobalPos = atPosition != null ? atPosition : GlobalPosition;
            string title = IDE.FormatWindowTitle(snappable.SnappableDesktopTitle);
            float scalef = Desktop.PointsToPixelsScaleFactor;
            var desktop = m_module.WindowManager.AddDesktopEmpty((int)(adjustedGlobalPos.x / scalef), (int)(adjustedGlobalPos.y / scalef),
                (int)(contentW / scalef), (int)(contentH / scalef), title, global::Core.CoreOS.Graphics.WindowState.Normal, true);

            // Add widget's infos as child
            desktop.stackPanel.AddChildGadget(gwidget);
            // From here on the widget counts as floating in an open window: ResetGridLayout leaves
            // it alone and further calls return this desktop.
            snappable.SnappableDesktopId = desktop.DesktopId;

            // Be notified when the dialog CLOSES so we know the window state
            var obj = SolbeTec.Graphics.DesktopManager.Get(desktop.DesktopId);
            if (obj != null)
            {
                // When the window closes while the widget is still floating, its orientation is
                // reset to its default; the Destroyed check keeps this from acting on a torn-down
                // container.
                obj.Closing.DoEveryTime((object _sender, System.ComponentModel.CancelEventArgs _e) =>
                {
                    if (this.Destroyed)
                        return;
                    // Reset to default if closed
                    if (snappable.SnappableOrientation == eSnappableWidgetOrientation.Floating)
                        snappable.SnappableOrientation = snappable.SnappableOrientationDefault;
                }
                );
                if(m_focusGadget != null)
                {
                    // Focusing the floating window passes focus to m_focusGadget and pans to it,
                    // unless it is already the active gadget.
                    obj.FocusedChanged += (object _sender, bool isFocused) =>
                    {
                        if (isFocused && m_module.WindowManager.ActiveGadget != m_focusGadget)
                        {
                            m_module.WindowManager.SetFocus(m_focusGadget, true, false, false);
                            m_module.WindowManager.PanToGadget(m_focusGadget);
                        }
                    };
                }
            }
            return obj;
        }

        /// <summary>
        /// Closes a widget's floating window on the next pre-process pass rather than at once,
        /// first recording its bounds in WidgetInfo for ShowHideWidget and SaveProjectLayout. The
        /// id is checked again inside the callback because the window may have been closed in the
        /// meantime; it is reset to -1 once closed.
        /// </summary>
        private void CloseFloatingDesktop(ISnappableWidget snappable)
        {
            if (snappable.SnappableDesktopId == -1)
                return; // not displayed

            WindowManager.OnPreProcess.DoOnce((System.TimeSpan _a) => { 
                if(snappable.SnappableDesktopId != -1)
                {
                    var obj = SolbeTec.Graphics.DesktopManager.Get(snappable.SnappableDesktopId);

                    WidgetInfo info;
                    if (obj != null && WidgetsInfo.TryGetValue(snappable, out info))
                    {
                        info.FloatingDeskPos = new FloatingWindowInfo()
                        {
                            X = obj.X,
                            Y = obj.Y,
                            W = obj.Width,
                            H = obj.Height
                        };
                    }

                    m_module.WindowManager.CloseDesktop(snappable.SnappableDesktopId);
                    snappable.SnappableDesktopId = -1;
                }
            });
        }

        #region Loading and Saving
        /// <summary>
        /// Writes an element named _name under _node, holding the grid sizes and one Widget element
        /// per snappable widget with its id and orientation. Floating widgets also get bounds,
        /// taken from the open window or, when none is open, from the last recorded close; a
        /// floating widget with neither gets no bounds.
        /// </summary>
        public void SaveProjectLayout(XmlDocument _xmlDoc, XmlElement _node, string _name)
        {
            var nodeeLayout = _xmlDoc.CreateElement(_name);
            _node.AppendChild(nodeeLayout);

            // don't save grid information if any widgets are hidden - cannot assume the closures will actually be reopened after a load
            if (!WidgetsInfo.Any((_winfo) => { return _winfo.Value.Hidden; }))
            {
                nodeeLayout.SetAttribute(LAYOUT_KEY_GRID_ROW, GridLayout.ArrayToString(this.GridRowLayout));
                nodeeLayout.SetAttribute(LAYOUT_KEY_GRID_COL, GridLayout.ArrayToString(this.GridColumnLayout));
            }
            

            var nodeWidgets = _xmlDoc.CreateElement(LAYOUT_KEY_WIDGETS);
            nodeeLayout.AppendChild(nodeWidgets);
            foreach (var KVP in SnappableWidgets)
            {
                var widget = KVP.Value;
                var nodeWidget = _xmlDoc.CreateElement(LAYOUT_KEY_WIDGET);
                nodeWidgets.AppendChild(nodeWidget);

                nodeWidget.SetAttribute(LAYOUT_KEY_WIDGET_ID, KVP.Key);
                nodeWidget.SetAttribute(LAYOUT_KEY_WIDGET_ORIENTATION, widget.SnappableOrientation.ToString());

                if (widget.SnappableOrientation == eSnappableWidgetOrientation.Floating)
                {
                    var wdsk = widget.SnappableDesktopId != -1 ? Graphics.DesktopManager.Get(widget.SnappableDesktopId) : null;
                    FloatingWindowInfo floatwincoords = null;
                    if (wdsk != null)
                    {
                        floatwincoords = new FloatingWindowInfo() { X = wdsk.X, Y = wdsk.Y, W = wdsk.Width, H = wdsk.Height };
                    }
                    else
                    {
                        WidgetInfo info;
                        if (WidgetsInfo.TryGetValue(widget, out info))
                            floatwincoords = info.FloatingDeskPos;
                    }
                    if (floatwincoords != null)
                    {
                        // floating window
                        nodeWidget.SetAttribute(LAYOUT_KEY_WINDOW_X, floatwincoords.X.ToString());
                        nodeWidget.SetAttribute(LAYOUT_KEY_WINDOW_Y, floatwincoords.Y.ToString());
                        nodeWidget.SetAttribute(LAYOUT_KEY_WINDOW_W, floatwincoords.W.ToString());
                        nodeWidget.SetAttribute(LAYOUT_KEY_WINDOW_H, floatwincoords.H.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Restores what SaveProjectLayout wrote, so widgets must be registered before loading.
        /// Orientations are applied with rebuilds suppressed, then one RebuildLayout runs, then
        /// window bounds and saved grid sizes are applied, and finally docks whose saved size is
        /// zero are collapsed. Returns without changes if there is no widgets element.
        /// </summary>
        public void LoadProjectLayout(XmlNode _node)
        {
            var nodeWidgets = _node.SelectSingleNode(LAYOUT_KEY_WIDGETS);
            if (nodeWidgets == null)
                return;

            m_ignoreLayoutChange = true;

            Dictionary<ISnappableWidget, FloatingWindowInfo> FloatingWindows 
                = new Dictionary<ISnappableWidget, FloatingWindowInfo>();

            foreach (XmlNode nodeWidget in nodeWidgets)
            {
                // Entries missing an id, or naming a widget that was never registered, are
                // skipped.
                var idattr = nodeWidget.Attributes.GetNamedItem(LAYOUT_KEY_WIDGET_ID) as XmlAttribute;
                if (idattr != null && SnappableWidgets.ContainsKey(idattr.Value))
                {
                    var widget = SnappableWidgets[idattr.Value];
                    var attrOrientation = nodeWidget.Attributes.GetNamedItem(LAYOUT_KEY_WIDGET_ORIENTATION) as XmlAttribute;
                    if (attrOrientation != null)
                    {
                        eSnappableWidgetOrientation orientation;
                        try
                        {
                            Enum.TryParse(attrOrientation.Value, out orientation);
                        }
                        catch (System.Exception)
                        {
                            orientation = widget.SnappableOrientationDefault;
                        }
                        widget.SnappableOrientation = orientation;
                    }

                    if (widget.SnappableOrientation == eSnappableWidgetOrientation.Floating)
                    {
                        var attrWindowX = nodeWidget.Attributes.GetNamedItem(LAYOUT_KEY_WINDOW_X) as XmlAttribute;
                        var attrWindowY = nodeWidget.Attributes.GetNamedItem(LAYOUT_KEY_WINDOW_Y) as XmlAttribute;
                        var attrWindowW = nodeWidget.Attributes.GetNamedItem(LAYOUT_KEY_WINDOW_W) as XmlAttribute;
                        var attrWindowH = nodeWidget.Attributes.GetNamedItem(LAYOUT_KEY_WINDOW_H) as XmlAttribute;
                        // Bounds are used only when all four attributes exist; a value that fails
                        // to parse becomes 0.
                        if (attrWindowX != null && attrWindowY != null && attrWindowW != null && attrWindowH != null)
                        {
                            var info = new FloatingWindowInfo();
                            int.TryParse(attrWindowX.Value, out info.X);
                            int.TryParse(attrWindowY.Value, out info.Y);
                            int.TryParse(attrWindowW.Value, out info.W);
                            int.TryParse(attrWindowH.Value, out info.H);
                            // A layout that lists the same id twice as floating makes this Add
                            // throw.
                            FloatingWindows.Add(widget, info);
                        }
                    }
                }
            }
            // Cleared before the rebuild so that later orientation changes rebuild the layout
            // again.
            m_ignoreLayoutChange = false;

            RebuildLayout();

            // Do the window position after rebuilding, for obvious reasons:
            if (FloatingWindows.Count > 0)
            {
                foreach (var FloatingWindow in FloatingWindows)
                {
                    // RebuildLayout opened the windows through ShowFloatingDesktop, so these ids
                    // point at open windows; the saved bounds override the default placement.
                    var obj = SolbeTec.Graphics.DesktopManager.Get(FloatingWindow.Key.SnappableDesktopId);
                    if (obj != null)
                    {
                        obj.SetPosition(FloatingWindow.Value.X, FloatingWindow.Value.Y);
                        obj.SetSize(FloatingWindow.Value.W, FloatingWindow.Value.H);
                    }
                }
            }

            // Sizes need to be reset *after* the splitters were attached and the layout created.
            var columnLayouts = TryParseGridLayoutFromNode(_node, LAYOUT_KEY_GRID_ROW, this.GridRowLayout);
            if (columnLayouts != null)
                this.GridRowLayout = columnLayouts;
            
            var rowLayouts = TryParseGridLayoutFromNode(_node, LAYOUT_KEY_GRID_COL, this.GridColumnLayout);
            if (rowLayouts != null)
                this.GridColumnLayout = rowLayouts;

            // If the size is now zero (because of how we just assigned it) we need to collapse this widget
            foreach (var widget in this.SnappableWidgets.Values)
            {
                WidgetInfo info;
                if (WidgetsInfo.TryGetValue(widget, out info))
                {
                    GridLayout widgetGridLayout = null;
                    // RebuildLayout always inserts at least one row and one column, so First and
                    // Last have an element; floating widgets leave widgetGridLayout null and are
                    // skipped.
                    switch (widget.SnappableOrientation)
                    {
                        case eSnappableWidgetOrientation.Left:
                            widgetGridLayout = GridColumnLayout.First();
                            break;
                        case eSnappableWidgetOrientation.Right:
                            widgetGridLayout = GridColumnLayout.Last();
                            break;
                        case eSnappableWidgetOrientation.Top:
                            widgetGridLayout = GridRowLayout.First();
                            break;
                        case eSnappableWidgetOrientation.Bottom:
                            widgetGridLayout = GridRowLayout.Last();
                            break;
                    }
                    if (widgetGridLayout != null)
                    {
                        if (widgetGridLayout.value == 0f)
                        {
                            // need to collapse
                            if (info.splitter != null)
                            {
                                info.splitter.Collapse();
                                // m_restore is what the splitter expands back to; it is set to the
                                // widget's own layout, or to one remainder-proportion share,
                                // because the current size is zero.
                                info.splitter.m_restore = widget.SnappableGridLayout != null ? widget.SnappableGridLayout : new GridLayout(1, eGridLayoutMode.RemainderProportion);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads a saved size list from _attribute and fits it to the current slot count: saved
        /// entries fill the first slots, extra saved entries are dropped, and missing ones keep the
        /// existing layout. With three existing slots and two saved, the result is saved0, saved1,
        /// existing2. Returns null when the attribute is missing or parses to nothing, which leaves
        /// the grid unchanged.
        /// </summary>
        GridLayout[] TryParseGridLayoutFromNode(XmlNode _node, string _attribute, GridLayout[] _existingLayout)
        {
            var attr_rowLayout = _node.Attributes.GetNamedItem(_attribute) as XmlAttribute;
            if (attr_rowLayout == null)
                return null;
            var newLayout = GridLayout.StyleStringToArray(attr_rowLayout.Value);
            if (newLayout == null || newLayout.Length == 0)
                return null;
            // Merge with existing in case there were more/less lines than before
            var retval = new GridLayout[_existingLayout.Length];
            for (int i = 0; i < _existingLayout.Length; ++i)
            {
                if (newLayout.Length > i)
                    retval[i] = newLayout[i];
                else
                    retval[i] = _existingLayout[i];
            }
            return retval;
        }
        #endregion

        /// <summary>
        /// Closes open floating windows immediately rather than through the deferred
        /// CloseFloatingDesktop path, and stops listening to the focus gadget, before the base
        /// teardown.
        /// </summary>
        public override void Destroy()
        {
            if (m_focusGadget != null)
                m_focusGadget.OnFocus.Remove(OnFocusChanged);
            foreach (var KVP in SnappableWidgets)
            {
                var widget = KVP.Value;
                // snappable desktop widget
                if (widget.SnappableOrientation == eSnappableWidgetOrientation.Floating
                    && widget.SnappableDesktopId != -1)
                {
                    m_module.WindowManager.CloseDesktop(widget.SnappableDesktopId);
                    widget.SnappableDesktopId = -1;
                }
            }
            base.Destroy();
        }
    }
}
