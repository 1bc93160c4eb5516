/*
 * Turns a tree of row objects into a stack of row gadgets, one per visible row, and rebuilds the
 * whole stack whenever the roots, the columns or the open state change. Rebuild clears the stack
 * and walks the roots depth first through AddRows, going into an object's children only when its
 * key is in the open set, so m_rows is always in display order and each row carries its depth.
 * Mouse handlers on each row gadget record the selected object and raise click events with the row
 * index and the column under the pointer. Key presses are passed to OnCellKeyPressed for the
 * selected object. An edit reuses the cell's label and writes the typed text back through the
 * column's AspectPutter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using Core.CoreOS.Input;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Layout;

namespace SolbeTec.GUI.Gadgets.DataGrid
{
    //---------------------------------------------------------------------------
    /// <summary>
    /// A tree of objects shown as rows of columns: each column reads its cell from the row's
    /// object (AspectGetter), rows with children (ChildrenGetter, CanExpandGetter) open and close,
    /// and their open state survives a rebuild through the row's key (KeyNameGetter). Cells can
    /// be edited in place when their column has an AspectPutter.
    /// </summary>
    public class DataGrid : ScrollPanel
    //---------------------------------------------------------------------------
    {
        public delegate IList ChildrenGetterDelegate(object _rowObject);
        public delegate string KeyNameGetterDelegate(object _rowObject);
        public delegate bool CanExpandGetterDelegate(object _rowObject);
        public delegate void CellClickDelegate(CellClickEventArgs _args);
        public delegate void CellEditDelegate(CellEditEventArgs _args);
        public delegate bool CellKeyPressedDelegate(object _rowObject, Key _key);

        public WeakEventStruct<CellClickDelegate> OnCellClick = new WeakEventStruct<CellClickDelegate>();
        public WeakEventStruct<CellClickDelegate> OnCellDoubleClick = new WeakEventStruct<CellClickDelegate>();
        public WeakEventStruct<CellEditDelegate> OnCellEditStarting = new WeakEventStruct<CellEditDelegate>();
        public WeakEventStruct<CellKeyPressedDelegate> OnCellKeyPressed = new WeakEventStruct<CellKeyPressedDelegate>();

        /// <summary>
        /// A shown object with its tree depth and its gadget. An index into m_rows is the row index
        /// used by the click and edit events, ToggleExpandRow and EditCell.
        /// </summary>
        private class Row
        {
            public object Object;
            public int Depth;
            public TableRow Gadget;
        }

        private readonly List<DataGridColumn> m_columns = new List<DataGridColumn>();
        private readonly List<Row> m_rows = new List<Row>();
        /// <summary>
        /// Keys of the open rows. The set outlives Rebuild, so an object stays open across rebuilds
        /// while its key stays the same. Keys of objects no longer shown are never removed.
        /// </summary>
        private readonly HashSet<string> m_expanded = new HashSet<string>();
        private readonly StackPanel m_stack;
        private IList m_rootObjects;
        private string m_disabledCaption;
        private Label m_disabledLabel;
        /// <summary>
        /// Object of the last row clicked. Rebuild does not clear it, so key presses keep going to
        /// it after the rows are made again.
        /// </summary>
        private object m_selected;

        public ChildrenGetterDelegate ChildrenGetter { get; set; }
        public KeyNameGetterDelegate KeyNameGetter { get; set; }
        public CanExpandGetterDelegate CanExpandGetter { get; set; }

        /// <summary>
        /// Indent of one tree level, in DPI pixels.
        /// </summary>
        public float IndentWidth { get; set; } = 16.0f;

        //---------------------------------------------------------------------------
        public DataGrid()
            : base("data_grid")
        {
            m_stack = new StackPanel("data_grid_rows", "");
            // The stack grows in height with its rows and is pinned left, top and right, so it
            // spans the panel's width and the panel scrolls it vertically.
            m_stack.ResizeMode = eStackPanelResizeMode.ResizeHeight;
            m_stack.Left = GUIMeasurement.ZeroNativePixels;
            m_stack.Top = GUIMeasurement.ZeroNativePixels;
            m_stack.Right = GUIMeasurement.ZeroNativePixels;
            // The stack takes no mouse events itself; each row gadget handles its own.
            m_stack.HandleMouseEvents = false;
            AddChildGadget(m_stack);
            OnKeyDown.DoEveryTime((Key _key, Scancode _sc, KeyModifiers _mod, bool _repeat) =>
            {
                // Without a selection or a listener, the key is reported as not handled.
                if (m_selected == null || !OnCellKeyPressed.HasListeners)
                    return false;
                // The predicate counts a listener's result as handled only when it is a bool true.
                // The key is reported handled only when the returned result is true.
                var handled = OnCellKeyPressed.ThrowInterrupt(_r => _r is bool b && b, m_selected, _key);
                return handled is bool h && h;
            });
        }

        #region Contents
        //---------------------------------------------------------------------------
        public IList RootObjects
        {
            get { return m_rootObjects; }
            // The list is kept by reference, so later changes to it show only after another
            // Rebuild.
            set { m_rootObjects = value; Rebuild(); }
        }

        //---------------------------------------------------------------------------
        public void SetColumns(List<DataGridColumn> _columns)
        {
            m_columns.Clear();
            m_columns.AddRange(_columns);
            Rebuild();
        }

        /// <summary>
        /// An index out of range gives null, which CellText and EditCell treat as no column.
        /// </summary>
        public DataGridColumn GetColumn(int _index) => (_index >= 0 && _index < m_columns.Count) ? m_columns[_index] : null;

        //---------------------------------------------------------------------------
        /// <summary>
        /// While set, the grid shows this caption (a localisation key) instead of its rows.
        /// </summary>
        public string DisabledCaption
        {
            get { return m_disabledCaption; }
            set
            {
                m_disabledCaption = value;
                // Null or empty removes the label and lets the rows show again.
                if (string.IsNullOrEmpty(value))
                {
                    m_disabledLabel?.RemoveFromParent();
                    m_disabledLabel?.Destroy();
                    m_disabledLabel = null;
                    m_stack.RequestDisabled = false;
                    return;
                }
                // The label is made once and reused; later captions only change its text.
                if (m_disabledLabel == null)
                {
                    m_disabledLabel = new Label();
                    AddGadget(m_disabledLabel);
                }
                m_disabledLabel.LocalisationCaption = value;
                m_stack.RequestDisabled = true;
            }
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Makes the rows again from the root objects, opening the rows that were open.
        /// </summary>
        public void Rebuild(bool _keepScroll = true)
        {
            // Read before the rows are removed, so the old position can be restored once the stack
            // is filled again.
            float scroll = VerticalScrollValue;
            m_stack.RemoveStackedGadgets(true);
            m_rows.Clear();
            if (m_rootObjects != null)
            {
                foreach (var obj in m_rootObjects)
                    AddRows(obj, 0);
            }
            if (_keepScroll)
                ScrollTo(eGUIDirection.Vertical, scroll);
            RequireRender = true;
        }

        //---------------------------------------------------------------------------
        private void AddRows(object _obj, int _depth)
        {
            // Depth first, with a parent's row added before its children's rows, which keeps
            // m_rows in display order. Children are asked for only when the object is open.
            var row = new Row { Object = _obj, Depth = _depth };
            row.Gadget = MakeRowGadget(row);
            m_rows.Add(row);
            m_stack.AddChildGadget(row.Gadget);
            if (IsExpanded(_obj))
            {
                var children = ChildrenGetter?.Invoke(_obj);
                if (children != null)
                {
                    foreach (var child in children)
                        AddRows(child, _depth + 1);
                }
            }
        }

        //---------------------------------------------------------------------------
        private TableRow MakeRowGadget(Row _row)
        {
            // There is always at least one cell, so a grid with no columns shows each object's
            // ToString: CellText falls back to it when GetColumn returns null.
            var cells = new GUIBase[Math.Max(1, m_columns.Count)];
            for (int c = 0; c < cells.Length; ++c)
            {
                var label = new Label(CellText(_row.Object, c));
                label.AutoEllipsis = true;
                if (c == 0)
                    label.MarginLeft = GUIMeasurement.DpiPixels(_row.Depth * IndentWidth + (CanExpand(_row.Object) ? 0 : IndentWidth));
                cells[c] = label;
            }
            var gadget = new TableRow(cells);
            gadget.Width = GUIMeasurement.OneHundredPercent;
            gadget.HandleMouseEvents = true;
            // Each handler captures its own Row. Rebuild makes new gadgets, so stale rows go away
            // together with their handlers.
            gadget.OnMouseDown.DoEveryTime((_x, _y, _b) => CellMouse(_row, _x, _b, false));
            gadget.OnMouseLeftDoubleClick.DoEveryTime((_x, _y, _b) => CellMouse(_row, _x, _b, true));
            return gadget;
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// The cell's text: the column's text view if it has one, else its aspect formatted.
        /// </summary>
        private string CellText(object _obj, int _column)
        {
            var column = GetColumn(_column);
            if (column == null)
                return _obj?.ToString() ?? string.Empty;
            string text = null;
            // A TextViewGetter that returns false falls through to the aspect path below.
            if (column.TextViewGetter != null && column.TextViewGetter(_obj, ref text))
                return text ?? string.Empty;
            // Without an AspectGetter, the row object itself is the aspect.
            object aspect = column.AspectGetter != null ? column.AspectGetter(_obj) : _obj;
            if (column.AspectToStringConverter != null)
                return column.AspectToStringConverter(column.AspectToStringFormat, aspect) ?? string.Empty;
            // The format is used only for IFormattable aspects and the invariant culture. For
            // example, "0.00" on 3.14159 gives "3.14".
            if (!string.IsNullOrEmpty(column.AspectToStringFormat) && aspect is IFormattable formattable)
                return formattable.ToString(column.AspectToStringFormat, CultureInfo.InvariantCulture);
            return aspect?.ToString() ?? string.Empty;
        }

        //---------------------------------------------------------------------------
        private int ColumnAt(Row _row, float _x)
        {
            // The pointer x is checked against each cell's content rect. A point in the spacing or
            // past the last cell gives column 0.
            for (int c = 0; c < _row.Gadget.NumColumns; ++c)
            {
                var cell = _row.Gadget.RetrieveGridCell(0, c);
                if (cell != null && _x >= cell.RelativeContentRect.x && _x < cell.RelativeContentRect.right)
                    return c;
            }
            return 0;
        }

        //---------------------------------------------------------------------------
        private void CellMouse(Row _row, float _x, eMouseButtons _buttons, bool _double)
        {
            // The selection is set before the events, so listeners and later key presses already
            // see the clicked object.
            m_selected = _row.Object;
            var args = new CellClickEventArgs(m_rows.IndexOf(_row), ColumnAt(_row, _x), _row.Object) { MouseButtons = _buttons };
            if (_double)
                OnCellDoubleClick.Throw(args);
            else
                OnCellClick.Throw(args);
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Reads the cells of the rows showing _obj again.
        /// </summary>
        public void RefreshObject(object _obj)
        {
            // Equals is used, so every row showing an equal object is updated, including one
            // object listed under several parents. Only cell text is re-read; indent, open state
            // and children are not.
            foreach (var row in m_rows.Where(_r => Equals(_r.Object, _obj)))
            {
                for (int c = 0; c < m_columns.Count; ++c)
                {
                    if (row.Gadget.RetrieveGridCell(0, c)?.Gadgets.FirstOrDefault() is Label label)
                        label.Caption = CellText(_obj, c);
                }
            }
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// The objects above _obj in the tree, nearest first.
        /// </summary>
        public IList GetParents(object _obj)
        {
            var parents = new List<object>();
            int index = m_rows.FindIndex(_r => Equals(_r.Object, _obj));
            if (index < 0)
                return parents;
            int depth = m_rows[index].Depth;
            // Walks back from the first row showing _obj. Each earlier row with a smaller depth is
            // the nearest ancestor at that level. For depths [0,1,2,1,2] and _obj at index 4,
            // index 3 is taken (depth 1), then index 0 (depth 0), and the loop stops. Only rows
            // now shown are searched, so an object that is not shown gets an empty list.
            for (int i = index - 1; i >= 0 && depth > 0; --i)
            {
                if (m_rows[i].Depth < depth)
                {
                    parents.Add(m_rows[i].Object);
                    depth = m_rows[i].Depth;
                }
            }
            return parents;
        }
        #endregion

        #region Expanding
        //---------------------------------------------------------------------------
        private string KeyOf(object _obj) => KeyNameGetter?.Invoke(_obj) ?? _obj?.GetHashCode().ToString(CultureInfo.InvariantCulture);
        /// <summary>
        /// Without a CanExpandGetter, children are fetched just to count them. This runs for each
        /// row when its gadget is made and again in AddRows.
        /// </summary>
        private bool CanExpand(object _obj) => CanExpandGetter != null ? CanExpandGetter(_obj) : (ChildrenGetter?.Invoke(_obj)?.Count ?? 0) > 0;
        /// <summary>
        /// Keys come from KeyOf: KeyNameGetter, or else the object's hash code as invariant text,
        /// so two objects with equal hashes share an open state.
        /// </summary>
        private bool IsExpanded(object _obj) => CanExpand(_obj) && m_expanded.Contains(KeyOf(_obj));

        //---------------------------------------------------------------------------
        public void ToggleExpandRow(int _rowIndex)
        {
            if (_rowIndex < 0 || _rowIndex >= m_rows.Count)
                return;
            var obj = m_rows[_rowIndex].Object;
            if (!CanExpand(obj))
                return;
            string key = KeyOf(obj);
            // Remove returns false when the key was absent, so a single call flips the state. The
            // full Rebuild that follows keeps the scroll position.
            if (!m_expanded.Remove(key))
                m_expanded.Add(key);
            Rebuild();
        }
        #endregion

        #region Editing
        //---------------------------------------------------------------------------
        /// <summary>
        /// Opens the cell for typing when its column can store a value and no listener of
        /// OnCellEditStarting cancels; the text typed is given to the column's AspectPutter.
        /// </summary>
        public void EditCell(int _rowIndex, int _column, bool _selectAll)
        {
            if (_rowIndex < 0 || _rowIndex >= m_rows.Count)
                return;
            var column = GetColumn(_column);
            if (column?.AspectPutter == null)
                return;
            var row = m_rows[_rowIndex];
            // Value carries the current aspect for listeners, which may set Cancel.
            var args = new CellEditEventArgs(_rowIndex, _column, row.Object) { Value = column.AspectGetter?.Invoke(row.Object) };
            OnCellEditStarting.Throw(args);
            if (args.Cancel)
                return;
            // The editor is the first gadget in the cell; when that is not a label, no edit
            // starts.
            if (!(row.Gadget.RetrieveGridCell(0, _column)?.Gadgets.FirstOrDefault() is Label label))
                return;
            // DoOnce registers a single handler for this edit. The new text goes to the
            // AspectPutter, then every row showing the object is read again.
            label.OnEditComplete.DoOnce((_new, _old) =>
            {
                column.AspectPutter(row.Object, _new);
                RefreshObject(row.Object);
            });
            label.EditLabelInPlace(_selectAll);
        }
        #endregion

        #region IGadget
        public override XmlElement Save(XmlElement _parentNode, XmlDocument _document)
        {
            // Only the basic attributes are written; columns, roots and getters are set in code.
            return LayoutManager.BasicSave(this, _parentNode, _document);
        }
        #endregion
    }
}
