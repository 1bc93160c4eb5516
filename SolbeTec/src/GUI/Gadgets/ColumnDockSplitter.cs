/*
 * Configures a dock splitter in the vertical direction, so its collapse and expand resize entries
 * of the grid's row layout, and gives it vertical style names.
 */
using System.Xml;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;

namespace SolbeTec.GUI.Gadgets;

public class ColumnDockSplitter : DockSplitter, IGadget
{
    public ColumnDockSplitter()
        : base(eGUIDirection.Vertical, "vertical_dock_splitter")
    {
        m_image.StyleName = "vertical_dock_splitter_image";

        // Only the expanded style assignment refreshes the icon, because a new splitter starts
        // expanded; UpdateIconStyle then appends the anchor suffix.
        IconCollapsedStyle = "vertical_dock_splitter_image_collapsed";
        IconExpandedStyle = "vertical_dock_splitter_image_expanded";
    }

    public void Load(XmlElement _node)
    {
        LayoutManager.BasicLoad<ColumnDockSplitter>(this, _node);
    }

    public void AddLayout(XmlElement _node, LayoutInstanceID _instance)
    {
        LayoutManager.BasicAddLayout<ColumnDockSplitter>(this, _node, _instance, true);
    }
}
