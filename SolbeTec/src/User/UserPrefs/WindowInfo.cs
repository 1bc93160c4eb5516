/*
 * Records where a GUI window sits: its measured edges and size and, when it lives inside a
 * DockTabPanel, enough about that panel's dock and tab to put it back. All of this round-trips
 * through one XML element. The capturing constructor walks the window's parent chain to find the
 * panel and its DockContainer. SaveLayout writes dock attributes only when a dock was found and
 * nests a DockContainerInfo element for floating docks, and LoadLayout reads both back.
 */
using System;
using System.Globalization;
using System.Xml;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;

namespace SolbeTec.User.UserPrefs
{
    /// <summary>
    /// Where a window was, saved into a layout file: its edges and size, its desktop, and when
    /// it sat in a dock, which dock (type, the floating dock's own info), which tab of it (index,
    /// layout id, titles), its place in the tab's list and its share of the tab's length.
    /// </summary>
    public class WindowInfo
    {
        /// <summary>
        /// Shared by SaveLayout and LoadLayout; LoadLayout only accepts, or searches for, an
        /// element with this name.
        /// </summary>
        private readonly string xmlNodeName;

        public GUIMeasurement left;
        public GUIMeasurement right;
        public GUIMeasurement top;
        public GUIMeasurement bottom;
        public GUIMeasurement width;
        public GUIMeasurement height;
        /// <summary>
        /// -1 means no desktop; a window also keeps -1 when neither the WindowManager nor
        /// _defaultDesktop supplies one.
        /// </summary>
        public int desktop = -1;

        public eDockContainerType dock_type = eDockContainerType.eNone;
        /// <summary>
        /// Only filled for eFloating docks, either from the live dock or from a child element at
        /// load.
        /// </summary>
        public DockContainerInfo floatingDockInfo;
        public int dock_tab_index = -1;
        public LayoutID dock_tab_id;
        public string dock_tab_name;
        public string dock_tab_localise_name;
        public string[] dock_tab_localise_args;
        /// <summary>
        /// Stays -1 until the window, or one of its ancestors below the panel, is found in the
        /// panel's DockedGadgets.
        /// </summary>
        public int dock_list_index = -1;
        public float dock_proportion;

        /// <summary>
        /// Constructor to use when deserializing (then LoadLayout).
        /// </summary>
        public WindowInfo(string _xmlNodeName = "Window")
        {
            xmlNodeName = _xmlNodeName;
        }

        /// <summary>
        /// Takes the window's place now. _withDock also records the dock it sits in; a window on
        /// no known desktop is put down as on _defaultDesktop.
        /// </summary>
        public WindowInfo(GUIBase _window, string _xmlNodeName = "Window", bool _withDock = true, int _defaultDesktop = -1)
            : this(_xmlNodeName)
        {
            left = _window.Left;
            right = _window.Right;
            top = _window.Top;
            bottom = _window.Bottom;
            width = _window.Width;
            height = _window.Height;
            // With no WindowManager, the ?. and ?? yield -1; any negative result is replaced by
            // _defaultDesktop below.
            desktop = GUIBase.WindowManager?.FindContainingDesktop(_window) ?? -1;
            if (desktop < 0)
                desktop = _defaultDesktop;

            if (!_withDock)
                return;
            DockTabPanel panel = null;
            // Climbs from the direct parent and stops at the first DockTabPanel, so the nearest
            // enclosing panel is used.
            for (GUIBase g = _window.parent; g != null && panel == null; g = g.parent)
                panel = g as DockTabPanel;
            // Without a panel, or with a panel that has no ParentDock, the dock fields keep their
            // defaults and dock_type stays eNone, which makes SaveLayout skip every dock
            // attribute.
            if (panel?.ParentDock == null)
                return;

            DockContainer dock = panel.ParentDock;
            dock_type = dock.DockType;
            if (dock_type == eDockContainerType.eFloating)
                floatingDockInfo = new DockContainerInfo(dock);
            dock_tab_index = panel.TabIndex;
            TabItem tab = panel.TabItem;
            dock_tab_id = tab?.LayoutID;
            dock_tab_name = tab?.Label;
            dock_tab_localise_name = tab?.LocalisedLabel;
            dock_tab_localise_args = tab?.LocalisationArguments;
            var docked = panel.DockedGadgets;
            for (int i = 0; i < docked.Count; i++)
            {
                // Walks up from the window to just below the panel, so a docked gadget that
                // contains the window also counts: if the window sits inside docked[2], the index
                // is 2. When several match, the last index wins.
                for (GUIBase g = _window; g != null && g != panel; g = g.parent)
                {
                    if (g == docked[i])
                        dock_list_index = i;
                }
            }
            float length = dock.DockOrientation == eDockOrientation.Horizontal ? panel.RelativeContentRect.w : panel.RelativeContentRect.h;
            float size = dock.DockOrientation == eDockOrientation.Horizontal ? _window.RelativeContentRect.w : _window.RelativeContentRect.h;
            // The window's share of the panel along the dock's axis: horizontal docks compare
            // widths, others compare heights. A 200-wide window in an 800-wide panel gives 0.25; a
            // panel of zero length gives 0 instead of dividing by zero.
            dock_proportion = length > 0 ? size / length : 0f;
        }

        //---------------------------------------------------------------------------
        public XmlElement SaveLayout(XmlDocument _xmlDoc, XmlElement _currentNode)
        {
            XmlElement node = _xmlDoc.CreateElement(xmlNodeName);
            _currentNode.AppendChild(node);

            node.SetAttribute("left", GUIMeasurement.ToString(left));
            node.SetAttribute("right", GUIMeasurement.ToString(right));
            node.SetAttribute("top", GUIMeasurement.ToString(top));
            node.SetAttribute("bottom", GUIMeasurement.ToString(bottom));
            node.SetAttribute("width", GUIMeasurement.ToString(width));
            node.SetAttribute("height", GUIMeasurement.ToString(height));
            node.SetAttribute("desktop", desktop.ToString(CultureInfo.InvariantCulture));

            // Dock attributes, including the floating dock's child element, are written only for a
            // docked window.
            if (dock_type != eDockContainerType.eNone)
            {
                node.SetAttribute("dock_type", dock_type.ToString());
                node.SetAttribute("dock_tab_index", dock_tab_index.ToString(CultureInfo.InvariantCulture));
                node.SetAttribute("dock_list_index", dock_list_index.ToString(CultureInfo.InvariantCulture));
                // Invariant culture keeps the decimal point readable by LoadLayout's invariant
                // float.TryParse in any locale.
                node.SetAttribute("dock_proportion", dock_proportion.ToString(CultureInfo.InvariantCulture));
                // Null fields are left out, so on load they keep whatever the instance held.
                if (dock_tab_id != null)
                    node.SetAttribute("dock_tab_id", dock_tab_id.Name);
                if (dock_tab_name != null)
                    node.SetAttribute("dock_tab_name", dock_tab_name);
                if (dock_tab_localise_name != null)
                    node.SetAttribute("dock_tab_localise_name", dock_tab_localise_name);
                // Arguments are joined with the same control character LoadLayout splits on; an
                // empty array writes an empty attribute, which reads back as one empty string.
                if (dock_tab_localise_args != null)
                    node.SetAttribute("dock_tab_localise_args", string.Join("\u001f", dock_tab_localise_args));
                floatingDockInfo?.SaveLayout(_xmlDoc, node);
            }
            return node;
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Reads a node SaveLayout wrote, or the node it wrote into (the one the save was handed);
        /// a node of another name leaves everything as it is and gives null.
        /// </summary>
        public XmlNode LoadLayout(XmlNode _currentNode)
        {
            // SelectSingleNode takes the first direct child with that name; any later ones are
            // ignored.
            if (_currentNode != null && _currentNode.Name != xmlNodeName)
                _currentNode = _currentNode.SelectSingleNode(xmlNodeName);
            if (_currentNode == null || _currentNode.Name != xmlNodeName)
                return null;

            // Unknown attributes are skipped; a failed int or float parse leaves 0 in the field.
            foreach (XmlAttribute attr in _currentNode.Attributes)
            {
                string v = attr.Value;
                switch (attr.Name)
                {
                    case "left": left = GUIMeasurement.Parse(v); break;
                    case "right": right = GUIMeasurement.Parse(v); break;
                    case "top": top = GUIMeasurement.Parse(v); break;
                    case "bottom": bottom = GUIMeasurement.Parse(v); break;
                    case "width": width = GUIMeasurement.Parse(v); break;
                    case "height": height = GUIMeasurement.Parse(v); break;
                    case "desktop": int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out desktop); break;
                    case "dock_type": Enum.TryParse(v, out dock_type); break;
                    case "dock_tab_index": int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out dock_tab_index); break;
                    case "dock_list_index": int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out dock_list_index); break;
                    case "dock_proportion": float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out dock_proportion); break;
                    // Rebuilt from the Name that SaveLayout wrote.
                    case "dock_tab_id": dock_tab_id = new LayoutID(v); break;
                    case "dock_tab_name": dock_tab_name = v; break;
                    case "dock_tab_localise_name": dock_tab_localise_name = v; break;
                    case "dock_tab_localise_args": dock_tab_localise_args = v.Split('\u001f'); break;
                }
            }

            // Every child is offered to a fresh DockContainerInfo, and each one its LoadLayout
            // accepts replaces floatingDockInfo. The last accepted child wins, and when none is
            // accepted the field is left unchanged.
            foreach (XmlNode child in _currentNode.ChildNodes)
            {
                var info = new DockContainerInfo();
                if (info.LoadLayout(child) != null)
                    floatingDockInfo = info;
            }
            return _currentNode;
        }
    }
}
