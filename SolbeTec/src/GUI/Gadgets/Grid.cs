/*
 * Lays out child gadgets in cells of rows and columns. There is one GridLayout per column and per
 * row, and one cell gadget per place in a flat row-by-row list. Every structural change (insert,
 * remove, move, or replacing the layout arrays) must keep GridCells, the two layout arrays, and
 * the span and splitter records in step. On each layout, GridLayoutUpdate sizes the tracks (fixed
 * and auto sizes first, then shares of what is left), hides cells covered by spans, and places
 * every visible cell in native pixels. A post-layout pass asks for another layout when an auto
 * track's content changed. GridSplitter finds its grid among its parents and, while dragged,
 * writes a pixel size into a neighbouring track's GridLayout. Cells are saved and read back as
 * Cell elements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;

namespace SolbeTec.GUI.Gadgets
{
    //---------------------------------------------------------------------------
    /// <summary>
    /// Places its children in cells of rows and columns. Each column width and row height is a
    /// GridLayout: pixels, DPI pixels, a percentage of the grid, "auto" (the largest child in it)
    /// or a share of what is left ("1*", "2*"). There is one cell gadget per place, in GridCells
    /// row by row; a child is added to a cell (row, column) and a cell may span several rows and
    /// columns (CellSpanGadgets).
    /// </summary>
    public class Grid : GUIBase, IGadget
    //---------------------------------------------------------------------------
    {
        //---------------------------------------------------------------------------
        public class CellSpanInfo
        {
            public ipoint cellLocation;     // x = column, y = row
            public ipoint spanSize;         // x = columns, y = rows
            /// <summary>
            /// For a span record, this is the cell gadget, which AutoTrackSize and SaveGridContents
            /// use to match it. For a splitter record, it is the splitter itself.
            /// </summary>
            public GUIBase gadget;
        }

        /// <summary>
        /// One cell gadget per place, row by row: the cell of (row, column) is at
        /// row * NumColumns + column.
        /// </summary>
        public List<GUIBase> GridCells { get; } = new List<GUIBase>();
        /// <summary>
        /// One record per cell that spans more than one place, keyed by its top-left location.
        /// Cells that cover one place have no record.
        /// </summary>
        public List<CellSpanInfo> CellSpanGadgets { get; } = new List<CellSpanInfo>();
        /// <summary>
        /// Splitter records, kept apart from spans, but shifted and dropped together with them when
        /// tracks change.
        /// </summary>
        public List<CellSpanInfo> GridSplitters { get; } = new List<CellSpanInfo>();

        /// <summary>
        /// InitGrid always leaves at least one column, but may leave zero rows, in which case there
        /// are no cells.
        /// </summary>
        private GridLayout[] m_columnLayout = new GridLayout[] { new GridLayout() };
        private GridLayout[] m_rowLayout = new GridLayout[] { new GridLayout() };
        /// <summary>
        /// Filled by GridLayoutUpdate and empty before the first layout, so ColumnPixels and
        /// RowPixels have length 0 until then.
        /// </summary>
        private float[] m_columnPixels = Array.Empty<float>();
        private float[] m_rowPixels = Array.Empty<float>();

        public eGridResizeMode GridResizeMode { get; set; }
        public GUIMeasurement ColumnSpacing { get; set; }
        [CSS("row_spacing", "gap between rows", eCSSMode.Layout)]
        public GUIMeasurement RowSpacing { get; set; }
        public Colour CellFocusFill { get; set; }

        //---------------------------------------------------------------------------
        public Grid()
            : this(1, 1, "grid")
        {
        }

        //---------------------------------------------------------------------------
        public Grid(string _type, string _styleName)
            : this(1, 1, _type)
        {
            if (!string.IsNullOrEmpty(_styleName))
                StyleName = _styleName;
        }

        //---------------------------------------------------------------------------
        public Grid(int cols, int rows, string styleName)
            : base(styleName)
        {
            // The grid is set up before the layout handlers are hooked, so the first layout
            // already sees the tracks.
            InitGrid(cols, rows, styleName);
            OnLayoutUpdate.DoEveryTime(GridLayoutUpdate);
            OnPostLayoutUpdate.DoEveryTime(GridPostLayoutUpdate);
        }

        //---------------------------------------------------------------------------
        public void InitGrid(int _columns, int _rows, string _type)
        {
            Type = _type;
            // Column count is raised to at least 1, while row count may be 0.
            m_columnLayout = Enumerable.Range(0, Math.Max(1, _columns)).Select(_ => new GridLayout()).ToArray();
            m_rowLayout = Enumerable.Range(0, Math.Max(0, _rows)).Select(_ => new GridLayout()).ToArray();
            EnsureCells();
            DirtyLayout();
        }

        #region Rows and columns
        //---------------------------------------------------------------------------
        [CSS("columns", "width of each column: px, dpi_px, %, auto or *")]
        public GridLayout[] GridColumnLayout
        {
            get { return m_columnLayout; }
            // Null becomes one default track. EnsureCells only adds or drops cells at the end of
            // the list, so cells keep their index but not their place. In a 2 by 2 grid given
            // three columns, the cell at index 2 (row 1, column 0) becomes row 0, column 2.
            set { m_columnLayout = value ?? new GridLayout[] { new GridLayout() }; EnsureCells(); UpdateGridSize(); DirtyLayout(); }
        }

        [CSS("rows", "height of each row: px, dpi_px, %, auto or *", eCSSMode.Layout)]
        public GridLayout[] GridRowLayout
        {
            get { return m_rowLayout; }
            set { m_rowLayout = value ?? new GridLayout[] { new GridLayout() }; EnsureCells(); UpdateGridSize(); DirtyLayout(); }
        }

        /// <summary>
        /// Counts come from the layout arrays, so they change only when those arrays are replaced.
        /// </summary>
        public int NumColumns => m_columnLayout.Length;
        public int NumRows => m_rowLayout.Length;


        //---------------------------------------------------------------------------
        public void InsertColumn(int _index, GridLayout _layout)
        {
            // Clamped to 0..NumColumns, so an index past the end appends a column.
            _index = Math.Clamp(_index, 0, NumColumns);
            var list = m_columnLayout.ToList();
            list.Insert(_index, _layout ?? new GridLayout());
            // The old column count is captured while NumColumns still reports it. Going from the
            // last row back keeps earlier indices valid. With 3 columns, 2 rows and _index 1,
            // cells are inserted at 4 and then at 1, leaving row 1's new cell at 5 = 1 * 4 + 1.
            int columns = NumColumns;
            for (int row = NumRows - 1; row >= 0; --row)
                InsertCell(row * columns + _index);
            // Spans and splitters starting at or right of the new column move one to the right;
            // their sizes do not change.
            ShiftSpans(_c => _c.x >= _index, 1, 0);
            m_columnLayout = list.ToArray();
            UpdateGridSize();
            DirtyLayout();
        }

        //---------------------------------------------------------------------------
        public void InsertRow(int _index, GridLayout _layout)
        {
            _index = Math.Clamp(_index, 0, NumRows);
            var list = m_rowLayout.ToList();
            list.Insert(_index, _layout ?? new GridLayout());
            // Runs once per column. Every new cell goes to the start of the new row and pushes the
            // one added before it to the right. NumColumns does not change here.
            for (int col = NumColumns - 1; col >= 0; --col)
                InsertCell(_index * NumColumns);
            ShiftSpans(_c => _c.y >= _index, 0, 1);
            m_rowLayout = list.ToArray();
            UpdateGridSize();
            DirtyLayout();
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Removes a column (the last one when no index is given) and the cells that start in it.
        /// </summary>
        public void RemoveColumn(int _index = -1)
        {
            // Nothing to remove when there are no columns.
            if (NumColumns == 0)
                return;
            // An index out of range means the last column.
            if (_index < 0 || _index >= NumColumns)
                _index = NumColumns - 1;
            int columns = NumColumns;
            // Uses the old column count and removes from the last row back, so earlier indices do
            // not move. With 3 columns and 2 rows, removing column 1 removes index 4 and then
            // index 1. The cells and the gadgets in them are destroyed.
            for (int row = NumRows - 1; row >= 0; --row)
                RemoveCellAt(row * columns + _index);
            // Records that start in the removed column are dropped; those to the right move one
            // left.
            DropSpans(_c => _c.x == _index);
            ShiftSpans(_c => _c.x > _index, -1, 0);
            var list = m_columnLayout.ToList();
            list.RemoveAt(_index);
            m_columnLayout = list.ToArray();
            UpdateGridSize();
            DirtyLayout();
        }

        //---------------------------------------------------------------------------
        public void RemoveRow(int _index = -1)
        {
            if (NumRows == 0)
                return;
            if (_index < 0 || _index >= NumRows)
                _index = NumRows - 1;
            // A row's cells are contiguous. Removing from the last column back keeps the remaining
            // indices of that row valid.
            for (int col = NumColumns - 1; col >= 0; --col)
                RemoveCellAt(_index * NumColumns + col);
            DropSpans(_c => _c.y == _index);
            ShiftSpans(_c => _c.y > _index, 0, -1);
            var list = m_rowLayout.ToList();
            list.RemoveAt(_index);
            m_rowLayout = list.ToArray();
            UpdateGridSize();
            DirtyLayout();
        }

        //---------------------------------------------------------------------------
        public void MoveColumn(int _from, int _to)
        {
            // A move to the same place or any index out of range does nothing.
            if (_from == _to || _from < 0 || _to < 0 || _from >= NumColumns || _to >= NumColumns)
                return;
            var list = m_columnLayout.ToList();
            var layout = list[_from];
            list.RemoveAt(_from);
            list.Insert(_to, layout);
            int columns = NumColumns;
            // The row length stays the same, so after removal row * columns + _to is still the
            // right slot. With 4 columns, moving 0 to 2 in row 1 removes index 4 and inserts at 6,
            // giving [b1 b2 b0 b3].
            for (int row = 0; row < NumRows; ++row)
            {
                var cell = GridCells[row * columns + _from];
                GridCells.RemoveAt(row * columns + _from);
                GridCells.Insert(row * columns + _to, cell);
            }
            // Start columns are remapped to match. For a move from 0 to 2, column 0 becomes 2, 1
            // becomes 0, 2 becomes 1, and 3 stays.
            foreach (var c in CellSpanGadgets.Concat(GridSplitters))
            {
                int x = c.cellLocation.x;
                if (x == _from)
                    x = _to;
                else if (_from < _to && x > _from && x <= _to)
                    --x;
                else if (_from > _to && x >= _to && x < _from)
                    ++x;
                c.cellLocation = new ipoint(x, c.cellLocation.y);
            }
            m_columnLayout = list.ToArray();
            DirtyLayout();
        }
        #endregion

        #region Cells
        //---------------------------------------------------------------------------
        private GUIBase NewCell()
        {
            // a cell is a scroll panel that scrolls only where its grid asks (the AI assistant's code box scrolls its cell sideways)
            var cell = new ScrollPanel("grid_cell") { ScrollPanelFlags = eScrollPanelFlags.None };
            // The cell takes no mouse events itself and is attached to the grid, not clipped among
            // its children.
            cell.HandleMouseEvents = false;
            AddGadget(cell);
            return cell;
        }

        private void InsertCell(int _at)
        {
            // Clamped, so an index past the end appends.
            GridCells.Insert(Math.Clamp(_at, 0, GridCells.Count), NewCell());
        }

        private void RemoveCellAt(int _at)
        {
            // Out-of-range indices are ignored. The cell is taken out of the list, detached and
            // destroyed.
            if (_at < 0 || _at >= GridCells.Count)
                return;
            var cell = GridCells[_at];
            GridCells.RemoveAt(_at);
            base.RemoveGadget(cell);
            cell.Destroy();
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Makes or drops cells so there is one per place (after the track arrays were replaced).
        /// </summary>
        private void EnsureCells()
        {
            // The count is matched only at the end of the list, growing or shrinking there.
            int wanted = NumRows * NumColumns;
            while (GridCells.Count < wanted)
                GridCells.Add(NewCell());
            while (GridCells.Count > wanted)
                RemoveCellAt(GridCells.Count - 1);
            // Records whose start no longer lies in the grid are dropped.
            DropSpans(_c => _c.x >= NumColumns || _c.y >= NumRows);
        }

        /// <summary>
        /// Moves the start location of every matching span and splitter record; span sizes are left
        /// as they are.
        /// </summary>
        private void ShiftSpans(Func<ipoint, bool> _which, int _dx, int _dy)
        {
            foreach (var c in CellSpanGadgets.Concat(GridSplitters).Where(_c => _which(_c.cellLocation)))
                c.cellLocation = new ipoint(c.cellLocation.x + _dx, c.cellLocation.y + _dy);
        }

        private void DropSpans(Func<ipoint, bool> _which)
        {
            CellSpanGadgets.RemoveAll(_c => _which(_c.cellLocation));
            GridSplitters.RemoveAll(_c => _which(_c.cellLocation));
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Puts _gadget into the cell at (_row, _column), which then spans _rowSpan rows and
        /// _columnSpan columns.
        /// </summary>
        public void AddChildGadget(GUIBase _gadget, int _row, int _column, int _rowSpan = 1, int _columnSpan = 1)
        {
            // Out-of-range places return without adding the gadget. The span is recorded before
            // the child goes into the cell.
            var cell = RetrieveGridCell(_row, _column);
            if (cell == null)
                return;
            SetCellSpan(_row, _column, _rowSpan, _columnSpan);
            cell.AddChildGadget(_gadget);
            DirtyLayout();
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// As AddChildGadget, but into the cell's attached gadgets rather than its clipped ones.
        /// </summary>
        public void AddGadget(GUIBase _gadget, int _row, int _column, int _rowSpan = 1, int _columnSpan = 1, int _index = -1)
        {
            // _index is passed to the cell's AddGadget as is.
            var cell = RetrieveGridCell(_row, _column);
            if (cell == null)
                return;
            SetCellSpan(_row, _column, _rowSpan, _columnSpan);
            cell.AddGadget(_gadget, _index);
            DirtyLayout();
        }

        //---------------------------------------------------------------------------
        private void SetCellSpan(int _row, int _column, int _rowSpan, int _columnSpan)
        {
            var info = CellSpanGadgets.FirstOrDefault(_c => _c.cellLocation.x == _column && _c.cellLocation.y == _row);
            // A 1 by 1 request removes any span record, so adding with the default spans into a
            // spanning cell shrinks it back to one place.
            if (_rowSpan <= 1 && _columnSpan <= 1)
            {
                if (info != null)
                    CellSpanGadgets.Remove(info);
                return;
            }
            if (info == null)
            {
                // The record holds the cell gadget, which AutoTrackSize and SaveGridContents look
                // up.
                info = new CellSpanInfo { cellLocation = new ipoint(_column, _row), gadget = RetrieveGridCell(_row, _column) };
                CellSpanGadgets.Add(info);
            }
            // When one span is above 1, the other is stored as at least 1.
            info.spanSize = new ipoint(Math.Max(1, _columnSpan), Math.Max(1, _rowSpan));
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Called when the cells change; a derived grid restyles its cells here.
        /// </summary>
        protected virtual void UpdateGridSize()
        {
        }

        //---------------------------------------------------------------------------
        public GUIBase RetrieveGridCell(int _row, int _column)
        {
            // Gives null outside the grid.
            if (_row < 0 || _column < 0 || _row >= NumRows || _column >= NumColumns)
                return null;
            int index = _row * NumColumns + _column;
            // Also null when the list holds fewer cells than the tracks call for.
            return index < GridCells.Count ? GridCells[index] : null;
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// The cell at a column and row; setting puts the gadget in that cell in place of what the
        /// cell held.
        /// </summary>
        public GUIBase this[int _column, int _row]
        {
            // Arguments here are column then row, the reverse of RetrieveGridCell.
            get => RetrieveGridCell(_row, _column);
            set
            {
                GUIBase cell = RetrieveGridCell(_row, _column);
                if (cell == null)
                    return;
                // A copy is iterated because children are removed during the loop. Only clipped
                // children go; gadgets attached through AddGadget stay. A null value leaves the
                // cell empty.
                foreach (GUIBase child in cell.ChildGadgets.ToList())
                    cell.RemoveGadget(child);
                if (value != null)
                    cell.AddChildGadget(value);
            }
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// The column (x) and row (y) of the cell holding _gadget (or, with _recurse, one of its
        /// parents), or (-1, -1).
        /// </summary>
        public ipoint GadgetGridLocation(GUIBase _gadget, bool _recurse = true)
        {
            // Walks up the parents until this grid. At each step, the gadget and its parent are
            // both tried as cells, so a direct child of a cell is found at once. Index 7 with 3
            // columns gives (1, 2). Without _recurse, only the gadget and its direct parent are
            // tried.
            for (var g = _gadget; g != null && g != this; g = _recurse ? g.parent : null)
            {
                int index = GridCells.IndexOf(g);
                if (index < 0 && g.parent != null)
                    index = GridCells.IndexOf(g.parent);
                if (index >= 0 && NumColumns > 0)
                    return new ipoint(index % NumColumns, index / NumColumns);
            }
            return new ipoint(-1, -1);
        }
        #endregion

        #region Splitters
        /// <summary>
        /// The width of a splitter's row or column, which layouts leave free between the cells.
        /// </summary>
        [Styles.CSS("splitter_thickness", "width of a splitter row or column", Styles.eCSSMode.Style)]
        public GUIMeasurement SplitterThickness { get; set; } = GUIMeasurement.DpiPixels(4);

        //---------------------------------------------------------------------------
        /// <summary>
        /// Adds a splitter in its own row or column: dragging it resizes the tracks either side.
        /// </summary>
        public GridSplitter AddSplitter(eGUIDirection _direction, int _row, int _column, int _rowSpan = 1, int _columnSpan = 1)
        {
            // The style type is chosen by direction.
            var splitter = new GridSplitter(_direction, _direction == eGUIDirection.Vertical ? "vertical_grid_splitter" : "horizontal_grid_splitter");
            AddSplitter(splitter, _row, _column, _rowSpan, _columnSpan);
            return splitter;
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// As AddSplitter, with a dock splitter (which can collapse the panel on its anchored side).
        /// </summary>
        public DockSplitter AddDockSplitter(eGUIDirection _direction, int _row, int _column, int _rowSpan = 1, int _columnSpan = 1)
        {
            var splitter = new DockSplitter(_direction);
            AddSplitter(splitter, _row, _column, _rowSpan, _columnSpan);
            return splitter;
        }

        //---------------------------------------------------------------------------
        public void AddSplitter(GridSplitter _splitter, int _row, int _column, int _rowSpan = 1, int _columnSpan = 1)
        {
            // The splitter fills its cell, whatever the cell's size.
            _splitter.Left = GUIMeasurement.ZeroNativePixels;
            _splitter.Top = GUIMeasurement.ZeroNativePixels;
            _splitter.Width = GUIMeasurement.OneHundredPercent;
            _splitter.Height = GUIMeasurement.OneHundredPercent;
            // Goes through AddChildGadget, which records any span, and then gets its own splitter
            // record.
            AddChildGadget(_splitter, _row, _column, _rowSpan, _columnSpan);
            GridSplitters.Add(new CellSpanInfo { cellLocation = new ipoint(_column, _row), spanSize = new ipoint(Math.Max(1, _columnSpan), Math.Max(1, _rowSpan)), gadget = _splitter });
        }

        //---------------------------------------------------------------------------
        public void RemoveSplitter(GridSplitter _splitter)
        {
            // Drops the record, detaches and destroys the splitter, and lays the grid out again.
            GridSplitters.RemoveAll(_c => _c.gadget == _splitter);
            _splitter.RemoveFromParent();
            _splitter.Destroy();
            DirtyLayout();
        }

        //---------------------------------------------------------------------------
        public void RemoveSplitters()
        {
            // A copy is iterated because RemoveSplitter changes the list. The cast holds because
            // every splitter record is made by AddSplitter from a GridSplitter.
            foreach (var info in GridSplitters.ToList())
                RemoveSplitter((GridSplitter)info.gadget);
        }

        //---------------------------------------------------------------------------
        public GridSplitter FindSplitter(int _row, int _column)
        {
            // Matches only a splitter whose record starts exactly at that place.
            return GridSplitters.FirstOrDefault(_c => _c.cellLocation.x == _column && _c.cellLocation.y == _row)?.gadget as GridSplitter;
        }

        //---------------------------------------------------------------------------
        public ipoint SplitterGridLocation(GridSplitter _splitter)
        {
            var info = GridSplitters.FirstOrDefault(_c => _c.gadget == _splitter);
            // Uses the record's place when the splitter has one; otherwise the place is found by
            // walking its parents.
            return info != null ? new ipoint(info.cellLocation.x, info.cellLocation.y) : GadgetGridLocation(_splitter, true);
        }
        #endregion

        #region Layout
        //---------------------------------------------------------------------------
        /// <summary>
        /// Current size in screen pixels of each column and row, from the last layout.
        /// </summary>
        public float[] ColumnPixels => m_columnPixels;
        /// <summary>
        /// Same arrays that layout writes, not copies; callers that keep them should copy.
        /// </summary>
        public float[] RowPixels => m_rowPixels;

        /// <summary>
        /// The height of the rows, a "*" row as high as the tallest gadget its cells hold (a grid with
        /// no height of its own has none to share out; a scroll panel with none is as high as what it
        /// holds), from the last layout.
        /// </summary>
        public float ContentHeight => Enumerable.Range(0, Math.Min(NumRows, m_rowPixels.Length)).Sum(_r => m_rowLayout[_r]?.mode != eGridLayoutMode.RemainderProportion ? m_rowPixels[_r]
            : GridCells.Skip(_r * NumColumns).Take(NumColumns).SelectMany(_c => _c.Gadgets.Concat(_c.ChildGadgets)).Where(_g => !_g.Disabled)
                .Select(_g => _g is ScrollPanel && _g.Height == null
                    ? _g.ChildGadgets.Where(_h => !_h.Disabled).Select(_h => (_h.Top?.ToPixels(_h) ?? 0) + _h.Layout.GetRelativeAreaRect((int)eGUIArea.Margin).h).DefaultIfEmpty(0).Max()
                    : _g.Layout.GetRelativeAreaRect((int)eGUIArea.Margin).h).DefaultIfEmpty(0).Max())
            + (RowSpacing?.ToPixels(RelativeContentRect.h, this) ?? 0) * Math.Max(0, NumRows - 1);

        //---------------------------------------------------------------------------
        public static float CalculatePercentage(float _value, float _total)
        {
            // Gives 0 for a zero total instead of dividing. 25 of 200 gives 12.5.
            return _total == 0 ? 0 : (_value / _total) * 100.0f;
        }

        //---------------------------------------------------------------------------
        private void GridLayoutUpdate(bool _updated, rect _contentArea, rect _clipArea)
        {
            // Spacing is measured against the content width or height.
            float colSpacing = ColumnSpacing?.ToPixels(_contentArea.w, this) ?? 0;
            float rowSpacing = RowSpacing?.ToPixels(_contentArea.h, this) ?? 0;
            // n tracks have n - 1 gaps. A 300 wide content area with 3 columns and a spacing of 10
            // leaves 280 for the columns.
            m_columnPixels = SizeTracks(m_columnLayout, _contentArea.w - colSpacing * Math.Max(0, NumColumns - 1), true);
            m_rowPixels = SizeTracks(m_rowLayout, _contentArea.h - rowSpacing * Math.Max(0, NumRows - 1), false);

            // A cell covered by another cell's span is hidden; a spanning cell covers its tracks.
            var covered = new HashSet<int>();
            foreach (var info in CellSpanGadgets)
            {
                // Each span covers its rectangle, clipped to the grid, except its own cell. A span
                // at column 1, row 0 of size 2 by 2 in 3 columns covers indices 2, 4 and 5.
                for (int r = info.cellLocation.y; r < Math.Min(info.cellLocation.y + info.spanSize.y, NumRows); ++r)
                    for (int c = info.cellLocation.x; c < Math.Min(info.cellLocation.x + info.spanSize.x, NumColumns); ++c)
                        if (r != info.cellLocation.y || c != info.cellLocation.x)
                            covered.Add(r * NumColumns + c);
            }
            for (int index = 0; index < GridCells.Count && index < NumRows * NumColumns; ++index)
            {
                int row = index / NumColumns;
                int col = index % NumColumns;
                var cell = GridCells[index];
                bool hidden = covered.Contains(index);
                // Covered cells are disabled and others enabled; the property is written only when
                // it differs.
                if (cell.RequestDisabled != hidden)
                    cell.RequestDisabled = hidden;
                // Hidden cells keep their last position and size.
                if (hidden)
                    continue;
                var span = CellSpanGadgets.FirstOrDefault(_c => _c.cellLocation.x == col && _c.cellLocation.y == row);
                int colEnd = Math.Min(col + (span?.spanSize.x ?? 1), NumColumns);
                int rowEnd = Math.Min(row + (span?.spanSize.y ?? 1), NumRows);
                float x = 0, y = 0, w = 0, h = 0;
                // x adds a width and a gap for each earlier column; w adds the spanned widths and
                // the gaps between them. With widths [100, 80, 120], a spacing of 10 and a cell at
                // column 1 spanning 2, x is 110 and w is 210.
                for (int i = 0; i < col; ++i) x += m_columnPixels[i] + colSpacing;
                for (int i = 0; i < row; ++i) y += m_rowPixels[i] + rowSpacing;
                for (int i = col; i < colEnd; ++i) w += m_columnPixels[i] + (i > col ? colSpacing : 0);
                for (int i = row; i < rowEnd; ++i) h += m_rowPixels[i] + (i > row ? rowSpacing : 0);
                SetCellArea(cell, x, y, w, h);
            }

            // ResizeGridHeight: the grid is as high as its rows (laid out at that height in the next pass)
            if (GridResizeMode == eGridResizeMode.ResizeGridHeight)
            {
                // Sets the grid's height to the sum of its rows and gaps. When that dirtied the
                // layout, one more layout is queued for after this one.
                var height = GUIMeasurement.NativePixels(m_rowPixels.Sum() + rowSpacing * Math.Max(0, NumRows - 1));
                if (Height != height) Height = height;
                if (Layout.DirtyLayout)
                    WindowManager.OnPostLayout.DoOnce(() => DirtyLayout());
            }
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// An auto track takes the size its gadgets have once they are laid out (after the grid): the
        /// grid is laid out again when one of them changed.
        /// </summary>
        private void GridPostLayoutUpdate(bool _updated, rect _contentArea, rect _clipArea)
        {
            // Compares each auto track's size from its gadgets' current layout with the size just
            // used. Exact float equality is used, and layout repeats until they agree.
            bool changed = false;
            for (int i = 0; i < m_rowPixels.Length && i < NumRows; ++i)
                changed |= m_rowLayout[i]?.mode == eGridLayoutMode.Auto && AutoTrackSize(i, false) != m_rowPixels[i];
            for (int i = 0; i < m_columnPixels.Length && i < NumColumns; ++i)
                changed |= m_columnLayout[i]?.mode == eGridLayoutMode.Auto && AutoTrackSize(i, true) != m_columnPixels[i];
            if (changed)
                WindowManager.OnPostLayout.DoOnce(() => DirtyLayout());
        }

        //---------------------------------------------------------------------------
        private static void SetCellArea(GUIBase _cell, float _x, float _y, float _w, float _h)
        {
            // Negative sizes are clamped to 0. Each property is written only when it changes.
            var left = GUIMeasurement.NativePixels(_x);
            var top = GUIMeasurement.NativePixels(_y);
            var width = GUIMeasurement.NativePixels(Math.Max(0, _w));
            var height = GUIMeasurement.NativePixels(Math.Max(0, _h));
            if (_cell.Left != left) _cell.Left = left;
            if (_cell.Top != top) _cell.Top = top;
            if (_cell.Width != width) _cell.Width = width;
            if (_cell.Height != height) _cell.Height = height;
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Fixed sizes first (pixels, percentages, auto = largest child in the track), then the
        /// space left is shared out between the "*" tracks in proportion to their values.
        /// </summary>
        private float[] SizeTracks(GridLayout[] _layout, float _total, bool _columns)
        {
            // With a total of 300 and tracks [100 px, 1*, 2*], 100 is used and 200 is left: the 1*
            // track gets about 66.7 and the 2* track about 133.3.
            var sizes = new float[_layout.Length];
            float used = 0, shares = 0;
            for (int i = 0; i < _layout.Length; ++i)
            {
                // A null track is read as a default GridLayout in this pass, but the second pass
                // skips nulls, so a null track never gets a share.
                var l = _layout[i] ?? new GridLayout();
                switch (l.mode)
                {
                    case eGridLayoutMode.Pixel:
                    case eGridLayoutMode.DpiPixel:
                    case eGridLayoutMode.Percentage:
                        // Percentages are taken of _total, which is already reduced by the gaps.
                        sizes[i] = l.ToPixels(this, _total);
                        used += sizes[i];
                        break;
                    case eGridLayoutMode.Auto:
                        sizes[i] = AutoTrackSize(i, _columns);
                        used += sizes[i];
                        break;
                    case eGridLayoutMode.RemainderProportion:
                        shares += l.value;
                        break;
                }
            }
            // Clamped at 0, so when fixed tracks overflow, "*" tracks get 0 before their minimum
            // is applied.
            float left = Math.Max(0, _total - used);
            for (int i = 0; i < _layout.Length; ++i)
            {
                var l = _layout[i];
                if (l != null && l.mode == eGridLayoutMode.RemainderProportion && shares > 0)
                {
                    float size = left * l.value / shares;
                    // sizeConstraints[0] is a minimum and sizeConstraints[1], when above 0, a
                    // maximum. They are applied after sharing, so the sum can go over the total.
                    if (l.sizeConstraints.Length >= 1) size = Math.Max(size, l.sizeConstraints[0]);
                    if (l.sizeConstraints.Length >= 2 && l.sizeConstraints[1] > 0) size = Math.Min(size, l.sizeConstraints[1]);
                    sizes[i] = size;
                }
            }
            return sizes;
        }

        //---------------------------------------------------------------------------
        private float AutoTrackSize(int _index, bool _columns)
        {
            // An empty track, or one whose cells are all skipped, has size 0.
            float size = 0;
            for (int i = 0; i < GridCells.Count && i < NumRows * NumColumns; ++i)
            {
                // Selects cells by their column or row index in the flat list.
                int at = _columns ? i % NumColumns : i / NumColumns;
                if (at != _index)
                    continue;
                var span = CellSpanGadgets.FirstOrDefault(_c => _c.gadget == GridCells[i]);
                // Cells spanning more than one track in this direction do not size it.
                if (span != null && (_columns ? span.spanSize.x : span.spanSize.y) != 1)
                    continue;
                // Disabled cells are skipped, which includes cells hidden under a span.
                if (GridCells[i].Disabled)
                    continue;
                size = Math.Max(size, NaturalSize(GridCells[i], _columns));
            }
            return size;
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// The size an auto track gives a gadget: the extent of its children (one held by its far edge
        /// only: its size and that offset) plus its own edges (for a label or button, its own size),
        /// from the last layout.
        /// </summary>
        private float NaturalSize(GUIBase _gadget, bool _width)
        {
            // The size is taken from the last layout of each enabled child, whether clipped or
            // attached.
            float size = 0;
            foreach (var child in _gadget.Gadgets.Concat(_gadget.ChildGadgets))
            {
                if (child.Disabled)
                    continue;
                var r = child.Layout.GetRelativeAreaRect((int)eGUIArea.Margin);
                // a child held only by its far edge (right or bottom) needs its own size and that offset
                GUIMeasurement near = _width ? child.Left : child.Top, far = _width ? child.Right : child.Bottom;
                // A child 50 wide with only Right set to 8 needs 58; any other child needs its
                // right edge.
                float extent = near == null && far != null ? (_width ? r.w : r.h) + far.ToPixels(child) : (_width ? r.right : r.bottom);
                size = Math.Max(size, extent);
            }
            var own = _gadget.Layout.GetRelativeAreaRect((int)eGUIArea.Margin);
            var content = _gadget.Layout.GetRelativeAreaRect((int)eGUIArea.Content);
            // Edges are the margin size minus the content size, such as padding and border.
            float edges = _width ? own.w - content.w : own.h - content.h;
            // Labels and buttons are at least their own size.
            return Math.Max(size + Math.Max(0, edges), _gadget is Label || _gadget is Button ? (_width ? own.w : own.h) : 0);
        }
        #endregion

        #region IGadget
        //---------------------------------------------------------------------------
        public virtual void Load(XmlElement _node)
        {
            LayoutManager.BasicLoad(this, _node);
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Besides the usual lists, reads "Cell" elements: row, column, rowspan and columnspan
        /// attributes, with the gadgets of the cell inside.
        /// </summary>
        public virtual void AddLayout(XmlElement _node, LayoutInstanceID _layout = null)
        {
            // After the usual lists, each Cell element is read and its gadgets are created into
            // that place.
            LayoutManager.BasicAddLayout(this, _node, _layout, true);
            foreach (XmlElement cellNode in _node.ChildNodes.OfType<XmlElement>().Where(_e => _e.Name == "Cell"))
            {
                // Missing or non-numeric attributes give row 0, column 0 and spans of 1.
                int row = ReadInt(cellNode, "row", 0);
                int col = ReadInt(cellNode, "column", 0);
                int rowSpan = ReadInt(cellNode, "rowspan", 1);
                int colSpan = ReadInt(cellNode, "columnspan", 1);
                foreach (GUIBase g in LayoutManager.CreateGadgets(this, cellNode, _layout).OfType<GUIBase>())
                {
                    // Splitters go through AddSplitter, so they get a splitter record as well.
                    if (g is GridSplitter splitter)
                        AddSplitter(splitter, row, col, rowSpan, colSpan);
                    else
                        AddChildGadget(g, row, col, rowSpan, colSpan);
                }
            }
        }

        //---------------------------------------------------------------------------
        private static int ReadInt(XmlElement _node, string _name, int _default)
        {
            // Any attribute that does not parse gives the default.
            return int.TryParse(_node.GetAttribute(_name), out int v) ? v : _default;
        }

        //---------------------------------------------------------------------------
        public virtual XmlElement Save(XmlElement _parentNode, XmlDocument _document)
        {
            // Attributes and contents are split, so a derived grid can save its node and then its
            // cells with an ignore list.
            XmlElement node = SaveGridAttributes(_parentNode, _document);
            SaveGridContents(node, _document);
            return node;
        }

        /// <summary>
        /// Saves the grid's own node (its attributes) under _parentNode.
        /// </summary>
        protected XmlElement SaveGridAttributes(XmlElement _parentNode, XmlDocument _document)
        {
            return LayoutManager.SaveGadget(this, _parentNode, _document);
        }

        /// <summary>
        /// Saves the contents of each cell into a Cell node under _node, leaving out _ignoreList.
        /// </summary>
        protected void SaveGridContents(XmlElement _node, XmlDocument _document, List<GUIBase> _ignoreList = null)
        {
            XmlElement node = _node;
            // NumColumns must be above 0 to turn an index back into row and column.
            for (int index = 0; index < GridCells.Count && NumColumns > 0; ++index)
            {
                var cell = GridCells[index];
                // Only clipped children that are IGadget are saved; attached gadgets are not.
                // Cells with none of them are left out.
                var children = cell.ChildGadgets.Where(_c => _ignoreList == null || !_ignoreList.Contains(_c)).OfType<IGadget>().ToList();
                if (children.Count == 0)
                    continue;
                // The span is found by the cell gadget, the same link SetCellSpan records.
                var span = CellSpanGadgets.FirstOrDefault(_c => _c.gadget == cell);
                XmlElement cellNode = _document.CreateElement("Cell");
                // The row, column and span attributes match what AddLayout reads back.
                cellNode.SetAttribute("row", (index / NumColumns).ToString());
                cellNode.SetAttribute("column", (index % NumColumns).ToString());
                cellNode.SetAttribute("rowspan", (span?.spanSize.y ?? 1).ToString());
                cellNode.SetAttribute("columnspan", (span?.spanSize.x ?? 1).ToString());
                foreach (var child in children)
                    child.Save(cellNode, _document);
                node.AppendChild(cellNode);
            }
        }
        #endregion
    }

    //---------------------------------------------------------------------------
    /// <summary>
    /// A bar in its own grid row or column; dragging it moves the boundary between the tracks
    /// either side of it (SplitterFlags says which of them change size).
    /// </summary>
    public class GridSplitter : GUIBase, IGadget
    //---------------------------------------------------------------------------
    {
        public WeakEventStruct<EmptyCallback> OnSplitterMoved = new WeakEventStruct<EmptyCallback>();
        public WeakEventStruct<Action<bool>> OnSplitterCollapsedPanel = new WeakEventStruct<Action<bool>>();
        public WeakEventStruct<Action<bool>> OnSplitterExpandedPanel = new WeakEventStruct<Action<bool>>();

        protected int m_cursorID = -1;
        /// <summary>
        /// Null while not dragging; IsDragging tests it.
        /// </summary>
        private point m_dragStart;
        /// <summary>
        /// Track sizes copied at drag start, so each move is measured from the start and small
        /// moves do not add up.
        /// </summary>
        private float[] m_dragStartSizes;

        public eGUIDirection SplitterDirection { get; private set; }
        /// <summary>
        /// ResizeFirst by default: the track before the splitter changes size.
        /// </summary>
        public eGridSplitterFlags SplitterFlags { get; set; } = eGridSplitterFlags.ResizeFirst;
        public GUIMeasurement MinSplitterSize { get; set; }
        /// <summary>MinSplitterSize in native pixels.</summary>
        public float MinPixelSize { get => MinSplitterSize?.ToPixels(this) ?? 0; set => MinSplitterSize = GUIMeasurement.NativePixels(value); }

        [CSSFlags(eCSSFlags.StyleNameRecurse)]
        public GUIStyle MouseOver { get; private set; } = new GUIStyle();

        public bool IsDragging => m_dragStart != null;

        //---------------------------------------------------------------------------
        public GridSplitter(eGUIDirection _direction, string _type)
            : base(_type)
        {
            SplitterDirection = _direction;
            HandleMouseEvents = true;
            // Only the left button starts a drag; any button release ends it.
            OnMouseDown.DoEveryTime((_mx, _my, _buttons) =>
            {
                if (_buttons.HasFlag(eMouseButtons.Left))
                    BeginDragging(_mx, _my);
            });
            OnMouseMove.DoEveryTime((_mx, _my, _buttons) =>
            {
                if (IsDragging)
                    DragTo(_mx, _my);
            });
            OnMouseUp.DoEveryTime((_mx, _my, _buttons) => EndDragging());
        }

        //---------------------------------------------------------------------------
        public Grid Grid
        {
            get
            {
                // The nearest Grid above, since the splitter sits inside a cell gadget of its
                // grid.
                for (var g = parent; g != null; g = g.parent)
                {
                    if (g is Grid grid)
                        return grid;
                }
                return null;
            }
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// The layout array the splitter moves in (columns for a vertical bar, rows for a
        /// horizontal one), the track it controls and the track on its other side.
        /// </summary>
        protected void GetSplitterInfo(Grid _grid, out GridLayout[] _layout, out int _control, out int _opposing)
        {
            // The splitter's own track lies between the two it moves. In column 2, before is 1 and
            // after is 3. In column 0, before clamps to 0, the splitter's own column.
            ipoint at = _grid.SplitterGridLocation(this);
            bool columns = SplitterDirection == eGUIDirection.Vertical;
            // The array is the grid's own, not a copy, so DragTo writes the grid's tracks in
            // place.
            _layout = columns ? _grid.GridColumnLayout : _grid.GridRowLayout;
            int index = columns ? at.x : at.y;
            int before = Math.Max(0, index - 1);
            int after = Math.Min(_layout.Length - 1, index + 1);
            if (SplitterFlags == eGridSplitterFlags.ResizeLast)
            {
                _control = after;
                _opposing = before;
            }
            else
            {
                _control = before;
                _opposing = after;
            }
        }

        //---------------------------------------------------------------------------
        public void BeginDragging(float _mx, float _my)
        {
            var grid = Grid;
            if (grid == null)
                return;
            // The pointer and a copy of the last layout's track pixels are the base for every
            // later move.
            m_dragStart = new point(_mx, _my);
            m_dragStartSizes = (SplitterDirection == eGUIDirection.Vertical ? grid.ColumnPixels : grid.RowPixels).ToArray();
            WindowManager.SetActiveGadget(this, true, false, false);
        }

        //---------------------------------------------------------------------------
        private void DragTo(float _mx, float _my)
        {
            var grid = Grid;
            if (grid == null || m_dragStartSizes == null)
                return;
            GetSplitterInfo(grid, out GridLayout[] layout, out int control, out int opposing);
            // Nothing happens when both tracks clamp to the same index or the start sizes lack
            // them.
            if (control == opposing || control >= m_dragStartSizes.Length || opposing >= m_dragStartSizes.Length)
                return;
            float delta = SplitterDirection == eGUIDirection.Vertical ? _mx - m_dragStart.x : _my - m_dragStart.y;
            // Negated when the controlled track lies after the splitter, so dragging toward it
            // shrinks it.
            if (control > opposing)
                delta = -delta;
            float min = MinSplitterSize?.ToPixels(this) ?? 0;
            float total = m_dragStartSizes[control] + m_dragStartSizes[opposing];
            // Starting from control 200 and opposing 100, with a minimum of 20 and a delta of +50,
            // the result is clamp(250, 20, 280) = 250. In ResizeBoth, the opposing track gets 50.
            float controlSize = Math.Clamp(m_dragStartSizes[control] + delta, min, Math.Max(min, total - min));
            // A "*" track becomes fixed native pixels; pixel tracks keep their unit and others
            // become native pixels.
            layout[control] = layout[control].mode == eGridLayoutMode.RemainderProportion ? GridLayout.NativePixels(controlSize) : layout[control].WithPixelsMeasurementOrPixels(controlSize, this);
            // The opposing track is written only in ResizeBoth and when it is not "*". A "*"
            // opposing track takes what is left at layout.
            if (SplitterFlags == eGridSplitterFlags.ResizeBoth && layout[opposing].mode != eGridLayoutMode.RemainderProportion)
                layout[opposing] = layout[opposing].WithPixelsMeasurementOrPixels(total - controlSize, this);
            grid.DirtyLayout();
            OnSplitterMoved.Throw();
        }

        //---------------------------------------------------------------------------
        public void EndDragging()
        {
            // Clears both drag fields, so moves stop resizing until the next left press.
            m_dragStart = null;
            m_dragStartSizes = null;
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Asks the grid to lay out again, as after a move.
        /// </summary>
        public void Nudge()
        {
            // Lets listeners react as after a drag, without changing any track.
            Grid?.DirtyLayout();
            OnSplitterMoved.Throw();
        }

        #region IGadget
        public virtual void Load(XmlElement _node)
        {
            LayoutManager.BasicLoad(this, _node);
        }

        public virtual void AddLayout(XmlElement _node, LayoutInstanceID _layout = null)
        {
            LayoutManager.BasicAddLayout(this, _node, _layout, true);
        }

        public virtual XmlElement Save(XmlElement _parentNode, XmlDocument _document)
        {
            return SaveAttributes(_parentNode, _document);
        }

        protected virtual XmlElement SaveAttributes(XmlElement _parentNode, XmlDocument _document)
        {
            XmlElement node = LayoutManager.SaveGadget(this, _parentNode, _document);
            // The direction is saved as the enum name.
            node.SetAttribute("direction", SplitterDirection.ToString());
            return node;
        }
        #endregion
    }

    internal static class GridLayoutPixelExtensions
    {
        /// <summary>
        /// The same measurement in the layout's own unit where it has one; as pixels otherwise.
        /// </summary>
        public static GridLayout WithPixelsMeasurementOrPixels(this GridLayout _layout, float _pixels, GUIBase _dpiSource)
        {
            // Pixel and DPI pixel tracks keep their unit; percentage, auto and "*" tracks become
            // native pixels.
            if (_layout.mode == eGridLayoutMode.Pixel || _layout.mode == eGridLayoutMode.DpiPixel)
                return _layout.WithPixelsMeasurement(_pixels, _dpiSource);
            return GridLayout.NativePixels(_pixels);
        }
    }
}
