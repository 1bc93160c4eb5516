/*
 * Configures a dock splitter in the horizontal direction, so its collapse and expand resize
 * entries of the grid's column layout, and gives it horizontal style names.
 */
using System.Xml;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;

namespace SolbeTec.GUI.Gadgets;

public class RowDockSplitter : DockSplitter, IGadget
{
    public RowDockSplitter()
        : base(eGUIDirection.Horizontal, "horizontal_dock_splitter")
    {
        m_image.StyleName = "horizontal_dock_splitter_image";

        // Only the expanded style assignment refreshes the icon, because a new splitter starts
        // expanded; UpdateIconStyle then appends the anchor suffix.
        IconCollapsedStyle = "horizontal_dock_splitter_image_collapsed";
        IconExpandedStyle = "horizontal_dock_splitter_image_expanded";
    }

    public void Load(XmlElement _node)
    {
        LayoutManager.BasicLoad<RowDockSplitter>(this, _node);
    }

    public void AddLayout(XmlElement _node, LayoutInstanceID _instance)
    {
        LayoutManager.BasicAddLayout<RowDockSplitter>(this, _node, _instance, true);
    }
}
