/*
 * Defines two grid splitter gadgets that differ only in the direction and name string they pass to
 * GridSplitter. Both hand XML loading and per-instance layout to the shared LayoutManager helpers.
 */
using System.Xml;
using SolbeTec.GUI.Layout;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets
{
    public class ColumnSplitter : GridSplitter, IGadget
    {
        public ColumnSplitter() : base(eGUIDirection.Vertical, "vertical_grid_splitter")
        {
        }

        public void Load(XmlElement _node)
        {
            // The type argument is this concrete class, so the helper works with ColumnSplitter
            // rather than the base type.
            LayoutManager.BasicLoad<ColumnSplitter>(this, _node);
        }

        public void AddLayout(XmlElement _node, LayoutInstanceID _instance)
        {
            LayoutManager.BasicAddLayout<ColumnSplitter>(this, _node, _instance, true);
        }
    }

    public class RowSplitter : GridSplitter, IGadget
    {
        /// <summary>
        /// Mirrors ColumnSplitter, but with the horizontal direction and its own name string.
        /// </summary>
        public RowSplitter() : base(eGUIDirection.Horizontal, "horizontal_grid_splitter")
        {
        }

        public void Load(XmlElement _node)
        {
            LayoutManager.BasicLoad<RowSplitter>(this, _node);
        }

        public void AddLayout(XmlElement _node, LayoutInstanceID _instance)
        {
            LayoutManager.BasicAddLayout<RowSplitter>(this, _node, _instance, true);
        }
    }
}
