/*
 * Lays out gadgets side by side in a single auto-height row, one column per gadget, with every
 * column sharing the width equally. It starts with one column, and the grid height is resized to
 * fit its content. m_first makes the first insert reuse that initial column and every later insert
 * append a new one. For example, the third insert leaves three columns and places the element in
 * column 2.
 */
namespace SolbeTec.GUI.Gadgets.Inspector
{
    public class SameLinePanel : Grid
    {
        private bool m_first;

        public SameLinePanel() : base()
        {
            // Settings
            Width = GUIMeasurement.Percentage(100);
            Height = GUIMeasurement.NativePixels(0);
            GridRowLayout = new[] { new GridLayout(1.0f, eGridLayoutMode.Auto), };
            GridColumnLayout = new[] { new GridLayout(1.0f, eGridLayoutMode.RemainderProportion), };
            GridResizeMode = eGridResizeMode.ResizeGridHeight;

            m_first = true;
            StyleName = "inspector_same_line_grid";
        }

        public void InsertChildGadget( GUIBase element )
        {
            // Every inserted element is restyled, overwriting any style it already had.
            element.StyleName = "inspector_panel_same_line_child";

            if (!m_first)
                InsertColumn(NumColumns, new GridLayout(1.0f, eGridLayoutMode.RemainderProportion));
            AddChildGadget(element, 0, NumColumns - 1, 1, 1);
            m_first = false;
        }
    }
}
