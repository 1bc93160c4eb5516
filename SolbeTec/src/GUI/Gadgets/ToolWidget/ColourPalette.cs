/*
 * Shows a set of colours as square cells placed left to right, wrapping onto new rows when the
 * palette is narrow, and reports the cell the user clicks. SetColours rebuilds the cells, and each
 * cell's mouse-down handler calls SelectCell for that cell. SelectCell moves the highlight and
 * throws OnColourChange with a copy of the colour. PlaceCells works out the cell positions from
 * the palette's current width, and runs after each rebuild and after each layout update.
 */
using System.Collections.Generic;
using SolbeTec.Core.Utils;

namespace SolbeTec.GUI.Gadgets.ToolWidget
{
    //---------------------------------------------------------------------------
    /// <summary>
    /// A row of colour cells (wrapping onto more rows when the gadget is narrow). Clicking a
    /// cell makes its colour the selection, highlights it and throws OnColourChange.
    /// ColourSelection is null until a cell is chosen.
    /// </summary>
    public class ColourPalette : GUIBase, IGadget
    //---------------------------------------------------------------------------
    {
        /// <summary>
        /// Listeners receive a new Colour built from the cell's colour, not the cell's own
        /// instance.
        /// </summary>
        public WeakEventStruct<ColourChanged> OnColourChange = new WeakEventStruct<ColourChanged>();

        /// <summary>
        /// Cells in the order the colours were given; this order is also the order they are placed
        /// in, row by row.
        /// </summary>
        private readonly List<ColourPaletteCell> m_cells = new List<ColourPaletteCell>();
        /// <summary>
        /// The highlighted cell, or null until a cell is clicked and again after SetColours.
        /// </summary>
        private ColourPaletteCell m_selected;

        /// <summary>
        /// Given in DPI pixels; PlaceCells multiplies it by DPIPixelToScreenConversion to get
        /// screen pixels.
        /// </summary>
        [Styles.CSS("cell_size", "width and height of a colour cell", Styles.eCSSMode.Style)]
        public float CellSizeDpiPx { get; set; } = 16f;

        /// <summary>
        /// Returns the selected cell's own Colour object, so it is null while nothing is selected.
        /// </summary>
        public Colour ColourSelection => m_selected?.Colour;

        //---------------------------------------------------------------------------
        public ColourPalette()
            : base("colour_palette")
        {
            HandleMouseEvents = true;
            // The default palette of ten colours, which SetColours replaces.
            SetColours(new[] { Colour.White, Colour.Black, Colour.Gray, Colour.Red, Colour.Orange, Colour.Yellow, Colour.Green, Colour.Cyan, Colour.Blue, Colour.DarkBlue });
            // Positions are worked out again on every layout update, so the number of cells per
            // row follows the palette's width.
            OnLayoutUpdate.DoEveryTime((_u, _c, _cl) => PlaceCells());
        }

        //---------------------------------------------------------------------------
        public void SetColours(IEnumerable<Colour> _colours)
        {
            // Old cells are taken off the gadget before the list is cleared, and the selection is
            // dropped without throwing OnColourChange; an empty sequence leaves the palette with
            // no cells.
            foreach (var cell in m_cells)
                RemoveGadget(cell);
            m_cells.Clear();
            m_selected = null;
            foreach (var colour in _colours)
            {
                var cell = new ColourPaletteCell(colour);
                cell.HandleMouseEvents = true;
                // The lambda captures this iteration's cell, so each cell selects itself.
                cell.OnMouseDown.DoEveryTime((_x, _y, _b) => SelectCell(cell));
                m_cells.Add(cell);
                AddGadget(cell);
            }
            PlaceCells();
        }

        //---------------------------------------------------------------------------
        private void SelectCell(ColourPaletteCell _cell)
        {
            // Only one cell is highlighted at a time. Clicking the cell that is already selected
            // sets its highlight again and still throws the event.
            if (m_selected != null)
                m_selected.Highlight = null;
            m_selected = _cell;
            _cell.Highlight = new Styles.GUIStyle { StyleName = "colour_palette_highlight" };
            RequireRender = true;
            // The colour copy is only made when someone is listening.
            if (OnColourChange.HasListeners)
                OnColourChange.Throw(new Colour(_cell.Colour));
        }

        //---------------------------------------------------------------------------
        private void PlaceCells()
        {
            // Example: with a cell size of 16, a conversion of 1.5 and a palette 100 pixels wide,
            // size is 24 and perRow is 4, so cell 5 goes to column 1, row 1, at (24, 24).
            float size = CellSizeDpiPx * DPIPixelToScreenConversion;
            // A palette narrower than one cell, or a size that is zero or less, still gives one
            // cell per row rather than dividing by zero or getting zero columns.
            int perRow = System.Math.Max(1, size > 0 ? (int)(RelativeContentRect.w / size) : 1);
            for (int i = 0; i < m_cells.Count; i++)
            {
                var left = GUIMeasurement.NativePixels((i % perRow) * size);
                var top = GUIMeasurement.NativePixels((i / perRow) * size);
                var cell = m_cells[i];
                // Cells whose place has not changed are not touched, so a layout update with the
                // same width sets nothing.
                if (cell.Left != left || cell.Top != top)
                {
                    cell.Left = left;
                    cell.Top = top;
                    cell.Width = GUIMeasurement.NativePixels(size);
                    cell.Height = GUIMeasurement.NativePixels(size);
                }
            }
        }

        //---------------------------------------------------------------------------
        public void Load(System.Xml.XmlElement _node) => SolbeTec.GUI.Layout.LayoutManager.BasicLoad(this, _node);
        /// <summary>
        /// Loading and extra layouts use LayoutManager's basic routines; saving goes through
        /// SaveGadget.
        /// </summary>
        public void AddLayout(System.Xml.XmlElement _node, SolbeTec.GUI.Layout.LayoutInstanceID _layout) => SolbeTec.GUI.Layout.LayoutManager.BasicAddLayout(this, _node, _layout, true);
        public System.Xml.XmlElement Save(System.Xml.XmlElement _parentNode, System.Xml.XmlDocument _document) => SolbeTec.GUI.Layout.LayoutManager.SaveGadget(this, _parentNode, _document);
    }
}
